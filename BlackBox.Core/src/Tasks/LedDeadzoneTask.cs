/*
 * Runs the native LED dead-zone test module for one device as an asynchronous task. Execute wires
 * managed delegates into the native module, pushes the merged settings and starts the module,
 * which later reports back through those delegates. Console and debug text go to the logger, and
 * each file the module emits is written as a text entry through the package service. The
 * completion callback maps the native error code to PASSED, ABORTED or FAILED. Abort and the
 * timeout handler both end the module with their own error code, which comes back through that
 * same completion path.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using BlackBox.Core.AppSettings;
using BlackBox.Core.Services;
using Durian.Interop;
using Durian.Interop.Deadzone;
using TScreen = Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    public sealed class LedDeadzoneTask : AbstractTask
    {
        /// <summary>
        /// Created fresh in every Execute from the package service, and ClearCallbacks unsubscribes
        /// its handler, so ClearCallbacks must only run after Execute has set this field.
        /// </summary>
        private DurianErrorHandler errorHandler;
        /// <summary>
        /// The delegates given to native code are kept in fields so they stay referenced while the
        /// module may still call them. A delegate held only by native code could be collected by
        /// the garbage collector.
        /// </summary>
        private ExceptionCallback OnExceptionCallback;

        private ApplicationSetting appSettings;
        private IPackageService packageService;

        /// <summary>
        /// Unlike the other delegates, this one is passed directly to NWLedDeadzone_Start rather
        /// than registered through a setter.
        /// </summary>
        public CompleteCallback OnCompleteCallback;
        private TScreen.MessageCallback OnMessageCallback;
        private TScreen.FileCallback OnFileCallback;

        /// <summary>
        /// Filled by UpdateSettings before the module starts; its nTimeOut is also the timeout
        /// passed to RaiseStartEvent.
        /// </summary>
        private LedDeadzoneSettings settings;

        public LedDeadzoneTask(string name, int runLimit) : base(name, runLimit) { }

        public ApplicationSetting AppSettings
        {
            set { appSettings = value; }
            get { return appSettings; }
        }
        public IPackageService PackageService
        {
            set { packageService = value; }
            get { return packageService; }
        }

        /// <summary>
        /// Runs when the module completes and when it fails to start. Without it, the += in the
        /// next Execute would stack a second copy of each handler, and native code would keep
        /// pointers to the old delegates.
        /// </summary>
        private void ClearCallbacks()
        {
            TimeOut -= OnTimeOut;
            OnCompleteCallback -= OnComplete;
            OnMessageCallback -= OnMessage;
            OnFileCallback -= OnFile;
            OnExceptionCallback -= errorHandler.OnDurianError;
            LedDeadzoneInterop.NWLedDeadzone_SetOnConsoleCallback(null);
            LedDeadzoneInterop.NWLedDeadzone_SetOnDebugCallback(null);
            LedDeadzoneInterop.NWLedDeadzone_SetOnFileCallback(null);
            LedDeadzoneInterop.NWLedDeadzone_SetOnExceptionCallback(null);
        }

        // Required overrides

        protected override void Execute()
        {
            // Both values are taken from the task context on every run, so anything assigned
            // earlier through the AppSettings or PackageService properties is overwritten here.
            appSettings = (Context["model"] as Model).AppSettings;
            packageService = Context["package"] as IPackageService;
            errorHandler = new DurianErrorHandler(packageService);
            OnExceptionCallback += errorHandler.OnDurianError;
            OnCompleteCallback += OnComplete;
            OnMessageCallback += OnMessage;
            OnFileCallback += OnFile;
            TimeOut += OnTimeOut;

            // Native callbacks are registered before Start so that no exception, console, debug or
            // file output is missed. Console and debug output share one handler.
            LedDeadzoneInterop.NWLedDeadzone_SetOnExceptionCallback(OnExceptionCallback);
            LedDeadzoneInterop.NWLedDeadzone_SetOnConsoleCallback(OnMessageCallback);
            LedDeadzoneInterop.NWLedDeadzone_SetOnDebugCallback(OnMessageCallback);
            LedDeadzoneInterop.NWLedDeadzone_SetOnFileCallback(OnFileCallback);

            // Must run before Start, because the settings are pushed into the module with
            // NWLedDeadzone_SetSettings.
            UpdateSettings();

            RaiseStartEvent(settings.nTimeOut);
            if (LedDeadzoneInterop.NWLedDeadzone_Start(Device.Id, OnCompleteCallback))
            {
                Logger.Log("LedDeadzoneTask - Module started.");
            }
            else
            {
                Logger.Log("LedDeadzoneTask - Module failed to start.");
                // This path clears the callbacks and reports failure itself, because the module
                // did not start.
                ClearCallbacks();
                RaiseCompletedEvent(TaskResult.FAILED);
            }
        }

        public override void Abort()
        {
            Logger.Log("LedDeadzoneTask - Aborted.");
            // Only asks the module to end with TS_ABORTED. The task result is raised when
            // OnComplete receives that code.
            LedDeadzoneInterop.NWLedDeadzone_End(Device.Id, (uint)TouchScreenError.TS_ABORTED);
        }


        /// <summary>
        /// Only a call for this task's device finishes the task; calls carrying another device id
        /// are ignored. Example: after OnTimeOut, eError is TS_TIMEOUT, which falls through to the
        /// last branch and fails with "LedDeadzone Error " plus the numeric code and the text built
        /// from the error buffer.
        /// </summary>
        private void OnComplete(uint deviceId, uint eError, TScreen.DurianParam[] errorBuffer, uint errorBufferSize)
        {
            if (deviceId == Device.Id)
            {
                Logger.Log("LedDeadzoneTask - Module complete.");

                ClearCallbacks();

                if (eError == (uint)TouchScreenError.TS_TOUCHSCREEN_OK)
                {
                    RaiseCompletedEvent(TaskResult.PASSED);
                }
                else if (eError == (uint)TouchScreenError.TS_ABORTED)
                {
                    RaiseCompletedEvent(TaskResult.ABORTED);
                }
                else
                {
                    string error = "LedDeadzone Error " + Convert.ToString(eError) + TaskCommon.CreateErrorCode(errorBuffer, errorBufferSize);
                    RaiseCompletedEvent(TaskResult.FAILED, error);
                }
            }
        }

        private void OnMessage(IntPtr messagePtr, int length)
        {
            // The length is a count of UTF-16 characters, which is what PtrToStringUni expects.
            string message = Marshal.PtrToStringUni(messagePtr, length);
            Logger.Log("LedDeadzoneTask - {0}", message);
        }

        /// <summary>
        /// The filename, extension and contents each arrive as a UTF-16 pointer and length pair.
        /// They are copied into managed strings before the package entry is created.
        /// </summary>
        private void OnFile(IntPtr filenamePtr, int filenameLength,
                            IntPtr extensionPtr, int extensionLength,
                            IntPtr bufferPtr, int bufferLength)
        {
            string filename = Marshal.PtrToStringUni(filenamePtr, filenameLength);
            string extension = Marshal.PtrToStringUni(extensionPtr, extensionLength);
            string buffer = Marshal.PtrToStringUni(bufferPtr, bufferLength);

            // Only ObjectDisposedException is caught. In that case the file is dropped and logged,
            // and the task result is unaffected.
            try
            {
                using (StreamWriter sw = new StreamWriter(packageService.CreateAndIncrement(filename, extension, "text/plain").GetStream()))
                {
                    sw.Write(buffer);
                }
                Logger.Log("LedDeadzoneTask - {0}.{1} saved", filename, extension);
            }
            catch (ObjectDisposedException ode)
            {
                Logger.Log("LedDeadzoneTask - {0}.{1} could not be saved. NWZ file already closed.", filename, extension);
                Logger.Log(ode.StackTrace);
            }
        }

        /// <summary>
        /// Starts from the module's own defaults, then applies the context camera mask, then
        /// applies values from the application settings under "LedDeadzone". Each later layer takes
        /// precedence over the earlier ones. The same marshalled size is passed to both native
        /// calls.
        /// </summary>
        private void UpdateSettings()
        {
            settings = new LedDeadzoneSettings();
            uint size = (uint)Marshal.SizeOf(settings);
            LedDeadzoneInterop.NWLedDeadzone_GetSettings(ref settings, ref size);

            // A zero mask in the context leaves the module's default nCamMask untouched.
            if (Context.CamMask != 0)
            {
                settings.nCamMask = Context.CamMask;
            }

            settings = (LedDeadzoneSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, Logger, "LedDeadzone");

            LedDeadzoneInterop.NWLedDeadzone_SetSettings(ref settings, size);
        }

        private void OnTimeOut(object sender, EventArgs e)
        {
            // Ends the module with TS_TIMEOUT, which OnComplete reports as FAILED.
            LedDeadzoneInterop.NWLedDeadzone_End(Device.Id, (uint)TouchScreenError.TS_TIMEOUT);
        }
    }
}
