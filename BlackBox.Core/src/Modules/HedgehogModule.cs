/*
 * Runs the hedgehog step on one device through native interop, reporting state changes through
 * Progress and the end of the run through Complete. Start wires the native callbacks, resets the
 * two continue flags, merges settings (including whether a remove message is shown) and starts the
 * native run with progress and completion callbacks. Each native state change is reported at
 * progress 0.5. Continue is called twice: the first call moves the native run to Processing, and
 * the second releases OnComplete, which after a ShowRemoveMessage progress at 0.9 waits before
 * clearing callbacks and raising Complete. Abort ends the run, or reports failure if none is
 * running, and cuts that wait short.
 */
using BlackBox.Core.AppSettings;
using BlackBox.Core.Services;
using Durian.Interop;
using Durian.Interop.Hedgehog;
using Durian.Interop.TouchScreen;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace BlackBox.Core.Modules
{
    public class HedgehogModule : IContinueModule, IModule, IReportModuleExecutionProgress
    {
        private DurianErrorHandler errorHandler;

        /// <summary>
        /// Set by the first Continue, which also switched the native state to Processing; reset by
        /// Start.
        /// </summary>
        private bool continueToProcess = false;

        /// <summary>
        /// Set by the second and later Continue calls; OnComplete polls it while the remove message
        /// is shown; reset by Start.
        /// </summary>
        private bool continueToFinish = false;

        /// <summary>
        /// True from a successful native start until the completion callback arrives; tells Abort
        /// whether a native run needs ending.
        /// </summary>
        private bool isRunning = false;

        private ExceptionCallback OnExceptionCallback;

        private CompletedCallback completedCallbacks;

        private ProgressCallback progressCallbacks;

        private IDevice device;

        private ILogService logger;

        private ApplicationSetting appSettings;

        private IPackageService packageService;

        private CompleteCallback OnCompleteCallback;

        private HedgehogProgressCallback OnProgressCallback;

        private MessageCallback OnMessageCallback;

        private FileCallback OnFileCallback;

        /// <summary>
        /// Loaded from the settings' bRemoveMessage on each Start and cleared by Abort; while true,
        /// OnComplete shows the remove message and waits, and clearing it during that wait makes
        /// OnComplete return early.
        /// </summary>
        private bool removeMessage = true;

        public event CompletedCallback Complete
        {
            add
            {
                // Compare-and-swap retry loop, the same as for Progress below, so concurrent
                // subscriptions are not lost.
                CompletedCallback completedCallback = this.completedCallbacks;
                CompletedCallback completedCallback2;
                do
                {
                    completedCallback2 = completedCallback;
                    CompletedCallback value2 = (CompletedCallback)Delegate.Combine(completedCallback2, value);
                    completedCallback = System.Threading.Interlocked.CompareExchange<CompletedCallback>(ref this.completedCallbacks, value2, completedCallback2);
                }
                while (completedCallback != completedCallback2);
            }
            remove
            {
                CompletedCallback completedCallback = this.completedCallbacks;
                CompletedCallback completedCallback2;
                do
                {
                    completedCallback2 = completedCallback;
                    CompletedCallback value2 = (CompletedCallback)Delegate.Remove(completedCallback2, value);
                    completedCallback = System.Threading.Interlocked.CompareExchange<CompletedCallback>(ref this.completedCallbacks, value2, completedCallback2);
                }
                while (completedCallback != completedCallback2);
            }
        }

        public event ProgressCallback Progress
        {
            add
            {
                // Combine onto a snapshot and install it only if the field is unchanged; otherwise
                // retry with the value another thread stored.
                ProgressCallback progressCallback = this.progressCallbacks;
                ProgressCallback progressCallback2;
                do
                {
                    progressCallback2 = progressCallback;
                    ProgressCallback value2 = (ProgressCallback)Delegate.Combine(progressCallback2, value);
                    progressCallback = System.Threading.Interlocked.CompareExchange<ProgressCallback>(ref this.progressCallbacks, value2, progressCallback2);
                }
                while (progressCallback != progressCallback2);
            }
            remove
            {
                // Same loop using Delegate.Remove; an unknown handler leaves the list as it is.
                ProgressCallback progressCallback = this.progressCallbacks;
                ProgressCallback progressCallback2;
                do
                {
                    progressCallback2 = progressCallback;
                    ProgressCallback value2 = (ProgressCallback)Delegate.Remove(progressCallback2, value);
                    progressCallback = System.Threading.Interlocked.CompareExchange<ProgressCallback>(ref this.progressCallbacks, value2, progressCallback2);
                }
                while (progressCallback != progressCallback2);
            }
        }

        public IDevice Device
        {
            get
            {
                return this.device;
            }
            set
            {
                this.device = value;
            }
        }

        public ILogService Logger
        {
            get
            {
                return this.logger;
            }
            set
            {
                this.logger = value;
            }
        }

        public ApplicationSetting AppSettings
        {
            get
            {
                return this.appSettings;
            }
            set
            {
                this.appSettings = value;
            }
        }

        public IPackageService Package
        {
            get
            {
                return this.packageService;
            }
            set
            {
                this.packageService = value;
            }
        }

        /// <summary>
        /// Nulls the native console, debug, file and exception callbacks and removes this module's
        /// handlers from the delegate fields; the completion and progress delegates are handed over
        /// only in the start call, so they are just removed here.
        /// </summary>
        private void ClearCallbacks()
        {
            HedgehogInterop.NWHedgehog_SetOnConsoleCallback(null);
            HedgehogInterop.NWHedgehog_SetOnDebugCallback(null);
            HedgehogInterop.NWHedgehog_SetOnFileCallback(null);
            HedgehogInterop.NWHedgehog_SetOnExceptionCallback(null);
            this.OnCompleteCallback = (CompleteCallback)Delegate.Remove(this.OnCompleteCallback, new CompleteCallback(this.OnComplete));
            this.OnProgressCallback = (HedgehogProgressCallback)Delegate.Remove(this.OnProgressCallback, new HedgehogProgressCallback(this.OnProgress));
            this.OnMessageCallback = (MessageCallback)Delegate.Remove(this.OnMessageCallback, new MessageCallback(this.OnMessage));
            this.OnFileCallback = (FileCallback)Delegate.Remove(this.OnFileCallback, new FileCallback(this.OnFile));
            // errorHandler exists only after the first Start.
            if (this.errorHandler != null)
            {
                this.OnExceptionCallback = (ExceptionCallback)Delegate.Remove(this.OnExceptionCallback, new ExceptionCallback(this.errorHandler.OnDurianError));
            }
        }

        public bool Start()
        {
            this.errorHandler = new DurianErrorHandler(this.packageService);
            this.OnExceptionCallback = (ExceptionCallback)Delegate.Combine(this.OnExceptionCallback, new ExceptionCallback(this.errorHandler.OnDurianError));
            this.OnCompleteCallback = (CompleteCallback)Delegate.Combine(this.OnCompleteCallback, new CompleteCallback(this.OnComplete));
            this.OnProgressCallback = (HedgehogProgressCallback)Delegate.Combine(this.OnProgressCallback, new HedgehogProgressCallback(this.OnProgress));
            this.OnMessageCallback = (MessageCallback)Delegate.Combine(this.OnMessageCallback, new MessageCallback(this.OnMessage));
            this.OnFileCallback = (FileCallback)Delegate.Combine(this.OnFileCallback, new FileCallback(this.OnFile));
            HedgehogInterop.NWHedgehog_SetOnExceptionCallback(this.OnExceptionCallback);
            HedgehogInterop.NWHedgehog_SetOnConsoleCallback(this.OnMessageCallback);
            // Console and debug output share the one handler that writes to the log.
            HedgehogInterop.NWHedgehog_SetOnDebugCallback(this.OnMessageCallback);
            HedgehogInterop.NWHedgehog_SetOnFileCallback(this.OnFileCallback);
            // Reset so that a new run needs two Continue calls again.
            this.continueToProcess = false;
            this.continueToFinish = false;
            // Also refreshes removeMessage, which undoes any earlier Abort.
            this.UpdateSettings();
            if (HedgehogInterop.NWHedgehog_Start(this.device.Id, this.OnProgressCallback, this.OnCompleteCallback))
            {
                this.isRunning = true;
                this.logger.Log("HedgehogModule - Module started.");
                return true;
            }
            // Undoes the registrations; no Complete is raised on a failed start.
            this.ClearCallbacks();
            this.logger.Log("HedgehogeModule - Module failed to start.");
            return false;
        }

        public void Abort()
        {
            // Cleared first so that an OnComplete already waiting for continueToFinish leaves its
            // loop and returns.
            this.removeMessage = false;
            this.logger.Log("HedgehogModule - Aborted.");
            // If running, ask native code to end the run; if not, report failure with a null
            // message. Callbacks are cleared in both cases.
            if (this.isRunning)
            {
                HedgehogInterop.NWHedgehog_End(this.device.Id);
            }
            else
            {
                this.RaiseComplete(false, null);
            }
            this.ClearCallbacks();
        }

        private void RaiseComplete(bool success, string msg)
        {
            // A local copy means a concurrent unsubscribe cannot null the field between the check
            // and the call.
            CompletedCallback completedCallback = this.completedCallbacks;
            if (completedCallback != null)
            {
                completedCallback(this.device, success, msg);
            }
        }

        /// <summary>
        /// Handles native completion for this device; calls for other device ids are ignored.
        /// </summary>
        private void OnComplete(uint deviceId, uint eError, DurianParam[] errorBuffer, uint errorBufferSize)
        {
            if (deviceId == this.device.Id)
            {
                // Cleared at once, before any waiting, so an Abort during the wait takes the
                // native end path.
                this.isRunning = false;
                if (this.removeMessage)
                {
                    this.logger.Log("HedgehogModule - Progress: ShowRemoveMessage 0.9");
                    this.RaiseProgress("ShowRemoveMessage", 0.9, "");
                    // Blocks the thread that delivered the completion callback, polling every 10
                    // ms, until a second Continue sets continueToFinish; if Abort clears
                    // removeMessage meanwhile, the method returns without raising Complete, and
                    // Abort clears the callbacks itself.
                    while (!this.continueToFinish)
                    {
                        if (!this.removeMessage)
                        {
                            return;
                        }
                        Thread.Sleep(10);
                    }
                }
                this.logger.Log("HedgehogModule - Module complete.");
                this.ClearCallbacks();
                // Zero means success; otherwise, e.g., code 7 yields "Hedgehog Error 7" plus the
                // text TaskCommon.CreateErrorCode builds from the error buffer.
                if (eError == 0U)
                {
                    this.RaiseComplete(true, null);
                }
                else
                {
                    string msg = "Hedgehog Error " + Convert.ToString(eError) + TaskCommon.CreateErrorCode(errorBuffer, errorBufferSize);
                    this.RaiseComplete(false, msg);
                }
            }
        }

        private void OnMessage(IntPtr messagePtr, int length)
        {
            // length counts UTF-16 characters, not bytes.
            string message = Marshal.PtrToStringUni(messagePtr, length);
            this.logger.Log("HedgehogModule - {0}", message);
        }

        /// <summary>
        /// Each native state change for this device is reported under the state's enum name with a
        /// fixed progress of 0.5.
        /// </summary>
        private void OnProgress(uint deviceId, HedgehogState hedgehogState)
        {
            if (deviceId == this.device.Id)
            {
                this.logger.Log("HedgehogModule - Progress: {0} 0.5", hedgehogState.ToString());
                this.RaiseProgress(hedgehogState.ToString(), 0.5, "");
            }
        }

        private void RaiseProgress(string state, double progress, string msg)
        {
            // The local copy guards against a concurrent unsubscribe between the check and the
            // call.
            ProgressCallback progressCallback = this.progressCallbacks;
            if (progressCallback != null)
            {
                progressCallback(this.device, state, progress, msg);
            }
        }

        /// <summary>
        /// Decodes the name, extension and content buffers and stores the content as a new
        /// text/plain package entry.
        /// </summary>
        private void OnFile(IntPtr filenamePtr, int filenameLength, IntPtr extensionPtr, int extensionLength, IntPtr bufferPtr, int bufferLength)
        {
            string filename = Marshal.PtrToStringUni(filenamePtr, filenameLength);
            string extension = Marshal.PtrToStringUni(extensionPtr, extensionLength);
            string content = Marshal.PtrToStringUni(bufferPtr, bufferLength);
            try
            {
                // Disposing the writer flushes the content and closes the entry stream.
                using (StreamWriter streamWriter = new StreamWriter(this.packageService.CreateAndIncrement(filename, extension, "text/plain").GetStream()))
                {
                    streamWriter.Write(content);
                }
                this.logger.Log("HedgehogModule - {0}.{1} saved", filename, extension);
            }
            catch (ObjectDisposedException ex)
            {
                // A closed package is logged with its stack trace rather than thrown into native
                // code; other exceptions propagate.
                this.Logger.Log("HedgehogModule - {0}.{1} could not be saved. NWZ file already closed.", filename, extension);
                this.Logger.Log(ex.StackTrace);
            }
        }

        /// <summary>
        /// Works in two steps: the first call after Start switches the native run to Processing,
        /// and any later call sets continueToFinish, which lets a waiting OnComplete go on. For
        /// example, Continue then Continue first changes the state and then releases the wait.
        /// </summary>
        public void Continue()
        {
            if (!this.continueToProcess)
            {
                HedgehogInterop.NWHedgehog_ChangeState(this.device.Id, HedgehogState.Processing);
                this.continueToProcess = true;
                return;
            }
            this.continueToFinish = true;
        }

        /// <summary>
        /// Reads the native defaults, overlays the "Hedgehog" settings section, keeps
        /// bRemoveMessage for OnComplete and writes the merged settings back.
        /// </summary>
        private void UpdateSettings()
        {
            HedgehogSettings hedgehogSettings = default(HedgehogSettings);
            // The 30-entry pin coordinate array is allocated before the struct is measured and
            // marshalled to native code.
            hedgehogSettings.afPinCoords = new FloatCoordinate[30];
            // size is passed by ref to the get call, which may change it; that same value then
            // goes to the set call.
            uint size = (uint)Marshal.SizeOf(hedgehogSettings);
            HedgehogInterop.NWHedgehog_GetSettings(ref hedgehogSettings, ref size);
            hedgehogSettings = (HedgehogSettings)TaskCommon.UpdateSettingsFromFile(hedgehogSettings, this.appSettings, this.Logger, "Hedgehog");
            this.removeMessage = hedgehogSettings.bRemoveMessage;
            HedgehogInterop.NWHedgehog_SetSettings(ref hedgehogSettings, size);
        }
    }
}
