/*
 * Runs the double-arc linearise step on one device through native interop and reports how it ended
 * through the Complete event. Start creates an error handler and wires the module's message, file,
 * exception and completion handlers into native callbacks. It then pushes settings merged from the
 * application settings and asks native code to start for the device id. From then on, messages go
 * to the log, files are written into the package, and the completion call clears the callbacks and
 * raises Complete with a success flag and error text. Abort either ends the native run or, if none
 * is running, reports failure at once.
 */
using BlackBox.Core.AppSettings;
using BlackBox.Core.Services;
using Durian.Interop;
using Durian.Interop.DoubleArcLinearise;
using Durian.Interop.TouchScreen;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BlackBox.Core.Modules
{
    public class DoubleArcLineariseModule : IModule
    {
        /// <summary>
        /// Created anew by each Start; its OnDurianError is the native exception callback, and
        /// ClearCallbacks only detaches it once it exists.
        /// </summary>
        private DurianErrorHandler errorHandler;

        /// <summary>
        /// The delegate fields below hold the instances handed to native code, keeping them
        /// referenced while native code may call them; ClearCallbacks removes this module's
        /// handlers from them.
        /// </summary>
        private ExceptionCallback OnExceptionCallback;

        /// <summary>
        /// Subscribers of Complete; RaiseComplete reads this once into a local before calling it.
        /// </summary>
        private CompletedCallback completedCallbacks;

        private IDevice device;

        private ILogService logger;

        private ApplicationSetting appSettings;

        private IPackageService packageService;

        private CompleteCallback OnCompleteCallback;

        private MessageCallback OnMessageCallback;

        private FileCallback OnFileCallback;

        /// <summary>
        /// Set only after a successful native start and cleared by OnComplete; decides whether
        /// Abort must end a native run or report failure itself.
        /// </summary>
        private bool isRunning = false;

        public event CompletedCallback Complete
        {
            add
            {
                // Lock-free subscribe: combine onto a snapshot and swap it in only if the field
                // still holds that snapshot, otherwise retry with the newer value, so concurrent
                // adds or removes are not lost.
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
                // Same compare-and-swap retry as add, using Delegate.Remove; removing a handler
                // that is not subscribed leaves the list unchanged.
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
        /// Detaches the native console, debug, file and exception callbacks by passing null, then
        /// removes this module's handlers from the delegate fields; a new delegate built from the
        /// same method and target equals the one added, so Remove finds it.
        /// </summary>
        private void ClearCallbacks()
        {
            DoubleArcLineariseInterop.NWDoubleArcLinearise_SetOnConsoleCallback(null);
            DoubleArcLineariseInterop.NWDoubleArcLinearise_SetOnDebugCallback(null);
            DoubleArcLineariseInterop.NWDoubleArcLinearise_SetOnFileCallback(null);
            DoubleArcLineariseInterop.NWDoubleArcLinearise_SetOnExceptionCallback(null);
            this.OnCompleteCallback = (CompleteCallback)Delegate.Remove(this.OnCompleteCallback, new CompleteCallback(this.OnComplete));
            this.OnMessageCallback = (MessageCallback)Delegate.Remove(this.OnMessageCallback, new MessageCallback(this.OnMessage));
            this.OnFileCallback = (FileCallback)Delegate.Remove(this.OnFileCallback, new FileCallback(this.OnFile));
            // errorHandler is null until Start has run, and its method cannot be referenced before
            // then.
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
            this.OnMessageCallback = (MessageCallback)Delegate.Combine(this.OnMessageCallback, new MessageCallback(this.OnMessage));
            this.OnFileCallback = (FileCallback)Delegate.Combine(this.OnFileCallback, new FileCallback(this.OnFile));
            DoubleArcLineariseInterop.NWDoubleArcLinearise_SetOnExceptionCallback(this.OnExceptionCallback);
            // Console and debug output share one handler, so both end up in the log.
            DoubleArcLineariseInterop.NWDoubleArcLinearise_SetOnConsoleCallback(this.OnMessageCallback);
            DoubleArcLineariseInterop.NWDoubleArcLinearise_SetOnDebugCallback(this.OnMessageCallback);
            DoubleArcLineariseInterop.NWDoubleArcLinearise_SetOnFileCallback(this.OnFileCallback);
            // Settings are pushed before NWDoubleArcLinearise_Start so the run uses the merged
            // values.
            this.UpdateSettings();
            // The completion callback is passed with the start call rather than through a setter;
            // isRunning becomes true only if this call returns true.
            if (DoubleArcLineariseInterop.NWDoubleArcLinearise_Start(this.device.Id, this.OnCompleteCallback))
            {
                this.logger.Log("DoubleArcLineariseModule - Module started.");
                this.isRunning = true;
                return true;
            }
            // On failure the registrations just made are undone and no Complete event is raised;
            // the caller sees only false.
            this.ClearCallbacks();
            this.logger.Log("DoubleArcLineariseModule - Module failed to start.");
            return false;
        }

        public void Abort()
        {
            this.logger.Log("DoubleArcLineariseModule - Aborted.");
            // When running, this only asks native code to end the run and leaves callback cleanup
            // and the Complete event to OnComplete when the completion callback arrives.
            if (this.isRunning)
            {
                DoubleArcLineariseInterop.NWDoubleArcLinearise_End(this.device.Id);
            }
            else
            {
                // Nothing is running, so no native completion will come; failure with a null
                // message is reported here and the callbacks are cleared.
                this.RaiseComplete(false, null);
                this.ClearCallbacks();
            }
        }

        private void RaiseComplete(bool success, string msg)
        {
            // Copying to a local first means a concurrent unsubscribe cannot turn the field null
            // between the check and the call.
            CompletedCallback completedCallback = this.completedCallbacks;
            if (completedCallback != null)
            {
                completedCallback(this.device, success, msg);
            }
        }

        private void OnComplete(uint deviceId, uint p_eError, DurianParam[] p_pErrorBuffer, uint p_nErrorBufferSize)
        {
            // Completion calls for other device ids are ignored.
            if (deviceId == this.device.Id)
            {
                this.logger.Log("DoubleArcLineariseModule - Module complete.");
                this.ClearCallbacks();
                // Zero means success; any other code becomes the message, e.g. code 5 gives
                // "Double Arc Linearise Error 5" followed by the text TaskCommon.CreateErrorCode
                // builds from the error buffer.
                if (p_eError == 0U)
                {
                    this.RaiseComplete(true, null);
                }
                else
                {
                    string msg = "Double Arc Linearise Error " + Convert.ToString(p_eError) + TaskCommon.CreateErrorCode(p_pErrorBuffer, p_nErrorBufferSize);
                    this.RaiseComplete(false, msg);
                }
                // isRunning is cleared only after the Complete subscribers have run.
                this.isRunning = false;
            }
        }

        private void OnMessage(IntPtr messagePtr, int length)
        {
            // length counts UTF-16 characters, not bytes.
            string message = Marshal.PtrToStringUni(messagePtr, length);
            this.logger.Log("DoubleArcLineariseModule - {0}", message);
        }

        /// <summary>
        /// Turns the three native buffers into strings and saves the content as a text/plain entry
        /// in the package under the given name and extension.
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
                this.logger.Log("DoubleArcLineariseModule - {0}.{1} saved", filename, extension);
            }
            catch (ObjectDisposedException ex)
            {
                // A package that is already closed is logged with its stack trace rather than
                // thrown back into native code; other exceptions are not caught here.
                this.Logger.Log("DoubleArcLineariseModule - {0}.{1} could not be saved. NWZ file already closed.", filename, extension);
                this.Logger.Log(ex.StackTrace);
            }
        }

        /// <summary>
        /// Reads the native defaults into a default struct, overlays values from the
        /// "DoubleArcLinearise" settings section via TaskCommon.UpdateSettingsFromFile, and writes
        /// the result back.
        /// </summary>
        private void UpdateSettings()
        {
            DoubleArcLineariseSettings doubleArcLineariseSettings = default(DoubleArcLineariseSettings);
            // size starts as the marshalled struct size and is passed by ref, so the get call may
            // change it; that same value is then passed to the set call.
            uint size = (uint)Marshal.SizeOf(doubleArcLineariseSettings);
            DoubleArcLineariseInterop.NWDoubleArcLinearise_GetSettings(ref doubleArcLineariseSettings, ref size);
            doubleArcLineariseSettings = (DoubleArcLineariseSettings)TaskCommon.UpdateSettingsFromFile(doubleArcLineariseSettings, this.appSettings, this.Logger, "DoubleArcLinearise");
            DoubleArcLineariseInterop.NWDoubleArcLinearise_SetSettings(ref doubleArcLineariseSettings, size);
        }
    }
}
