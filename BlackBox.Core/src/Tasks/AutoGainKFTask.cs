/*
 * Runs the native auto-gain module on the current device and turns its callbacks into task
 * results, log lines and files in the results package. Execute reads the model and the package
 * from the context, registers the callbacks, pushes the merged settings and then starts the
 * module. After that, everything happens on the module's callbacks: OnMessage logs text, OnFile
 * saves output, and OnComplete clears all callbacks and reports the result. Abort only asks the
 * module to end; the outcome still arrives through OnComplete.
 */
using System;
using BlackBox.Core.AppSettings;
using BlackBox.Core.Services;
using Durian.Interop;
using Durian.Interop.AutoGainKF;
using Durian.Interop.TouchScreen;
using System.Runtime.InteropServices;

namespace BlackBox.Core.Tasks
{
    public sealed class AutoGainKFTask : AbstractTask
    {
        /// <summary>
        /// The delegate fields keep references to the callbacks handed to native code for as long
        /// as the module may call them.
        /// </summary>
        private DurianErrorHandler errorHandler;
        private ExceptionCallback OnExceptionCallback;
        private ApplicationSetting appSettings;
        private IPackageService packageService;
        public Durian.Interop.CompleteCallback OnCompleteCallback;
        private MessageCallback OnMessageCallback;
        private FileCallback OnFileCallback;

        public AutoGainKFTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }

        public ApplicationSetting AppSettings
        {
            get { return appSettings; }
            set { appSettings = value; }
        }

        public IPackageService PackageService
        {
            get { return packageService; }
            set { packageService = value; }
        }

        /// <summary>
        /// Detaches the handlers and sets every native callback to null, so the module stops
        /// calling into this task. It uses errorHandler, so it must run only after Execute has set
        /// it.
        /// </summary>
        private void ClearCallbacks()
        {
            OnCompleteCallback -= OnComplete;
            OnMessageCallback -= OnMessage;
            OnFileCallback -= OnFile;
            OnExceptionCallback -= errorHandler.OnDurianError;

            AutoGainKFInterop.NWAutoGainKF_SetOnConsoleCallback(null);
            AutoGainKFInterop.NWAutoGainKF_SetOnDebugCallback(null);
            AutoGainKFInterop.NWAutoGainKF_SetOnFileCallback(null);
            AutoGainKFInterop.NWAutoGainKF_SetOnExceptionCallback(null);
        }

        protected override void Execute()
        {
            // The context must already hold a Model and a package service, because model is
            // dereferenced with no null check.
            Model model = Context["model"] as Model;
            appSettings = model.AppSettings;
            
            packageService = Context["package"] as IPackageService;

            errorHandler = new DurianErrorHandler(packageService);
            OnExceptionCallback += errorHandler.OnDurianError;
            OnCompleteCallback += OnComplete;
            OnMessageCallback += OnMessage;
            OnFileCallback += OnFile;

            AutoGainKFInterop.NWAutoGainKF_SetOnExceptionCallback(OnExceptionCallback);
            AutoGainKFInterop.NWAutoGainKF_SetOnConsoleCallback(OnMessageCallback);
            // Console and debug output share one delegate, so both go to the same log.
            AutoGainKFInterop.NWAutoGainKF_SetOnDebugCallback(OnMessageCallback);
            AutoGainKFInterop.NWAutoGainKF_SetOnFileCallback(OnFileCallback);

            // The settings reach the module before it starts, so the run uses them.
            UpdateSettings();

            RaiseStartEvent(-1);

            if (AutoGainKFInterop.NWAutoGainKF_Start(Device.Id, OnCompleteCallback))
            {
                Logger.Log("AutoGainKFTask - Module started.");
            }
            else
            {
                Logger.Log("AutoGainKFTask - Module failed to start.");
                ClearCallbacks();
                RaiseCompletedEvent(TaskResult.FAILED);
            }
        }

        public override void Abort()
        {
            Logger.Log("AutoGainKFTask - Aborted.");
            AutoGainKFInterop.NWAutoGainKF_End(Device.Id);
        }

        private void OnComplete(uint deviceId, uint eError, DurianParam[] errorBuffer, uint errorBufferSize)
        {
            // Completion callbacks for other device ids are ignored.
            if (deviceId == Device.Id)
            {
                Logger.Log("AutoGainKFTask - Module complete.");
                ClearCallbacks();

                if (eError == 0)
                {
                    RaiseCompletedEvent(TaskResult.PASSED);
                }
                else if (eError == 2)
                {
                    // Was aborted.
                    RaiseCompletedEvent(TaskResult.ABORTED);
                }
                else
                {
                    // The failure text is the error number followed by the code built from the
                    // module's error buffer.
                    string msg = "AutoGainKF Error " + Convert.ToString(eError) +
                                 TaskCommon.CreateErrorCode(errorBuffer, errorBufferSize);
                    RaiseCompletedEvent(TaskResult.FAILED, msg);
                }
            }
        }

        private void OnMessage(IntPtr messagePtr, int length)
        {
            // The length is taken as a count of UTF-16 characters, not bytes.
            string message = Marshal.PtrToStringUni(messagePtr, length);

            Logger.Log("AutoGainKFTask - {0}", message);
        }

        private void OnFile(IntPtr filenamePtr, int filenameLength, IntPtr extensionPtr, int extensionLength, IntPtr bufferPtr, int bufferLength)
        {
           
            string filename = Marshal.PtrToStringUni(filenamePtr, filenameLength);
            string extension = Marshal.PtrToStringUni(extensionPtr, extensionLength);
            string result = Marshal.PtrToStringUni(bufferPtr, bufferLength);

            try
            {
                // Each file gets a new package entry built from its name and extension; disposing
                // the writer flushes the text and closes the entry's stream.
                using (
                    var writer =
                        new System.IO.StreamWriter(
                            packageService.CreateAndIncrement(filename, extension, "text/plain").GetStream()))
                {
                    writer.Write(result);
                }

                Logger.Log("AutoGainKFTask - {0}.{1} saved", filename, extension);
            }
            catch (ObjectDisposedException exception)
            {
                Logger.Log("AutoGainKFTask - {0}.{1} could not be saved. NWZ file already closed.", filename, extension);
                Logger.Log(exception.StackTrace);
            }
        }

        private void UpdateSettings()
        {
            AutoGainKFSettings settings = new AutoGainKFSettings();
            // The struct size is passed in and out of GetSettings and then reused for SetSettings.
            uint size = (uint)Marshal.SizeOf(settings);    
            AutoGainKFInterop.NWAutoGainKF_GetSettings(ref settings, ref size);

            // A zero mask in the context keeps the module's own mask.
            if (Context.CamMask != 0)
            {
                settings.nCamMask = Context.CamMask;
            }

            // This runs after the mask override, so its changes are the last ones before
            // SetSettings.
            settings = (AutoGainKFSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, Logger, "AutoGainKF");

            AutoGainKFInterop.NWAutoGainKF_SetSettings(ref settings, size);
        }
    }
}
