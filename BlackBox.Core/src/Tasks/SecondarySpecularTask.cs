/*
 * Runs the secondary-specular native module on the current device and turns its outcome into a
 * task result. Execute hooks the module's exception, console, debug and file callbacks, applies
 * settings, and starts it without blocking. The module then reports back through OnComplete: error
 * code 0 passes, 2 aborts and any other code fails with the decoded error text. Abort and timeout
 * only ask the module to end with a code, so the result still arrives through OnComplete.
 * Callbacks are cleared when the run fails to start or when the module reports completion for this
 * device.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BlackBox.Core.AppSettings;
using BlackBox.Core.Services;
using Durian.Interop;
using Durian.Interop.SecondarySpecular;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    class SecondarySpecularTask : AbstractTask
    {
        /// <summary>
        /// Created per run from the package service; its handler receives native exception reports.
        /// </summary>
        private DurianErrorHandler errorHandler;

        /// <summary>
        /// Delegates are held in fields so the objects passed to native code stay referenced while
        /// it may call them.
        /// </summary>
        private ExceptionCallback OnExceptionCallback;

        private ApplicationSetting appSettings;
        private IPackageService packageService;

        // Fixed wait time indicating the test expected to be aborted mannually.
        private int nTimeOut;

        private string name;

        public CompleteCallback OnCompleteCallback;

        private MessageCallback OnMessageCallback;
        private FileCallback OnFileCallback;

        public SecondarySpecularTask(string name, int runLimit)
            : base(name, runLimit)
        {
            this.name = name;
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
        /// Clears the native registrations by passing null for each callback, after detaching the
        /// local handlers.
        /// </summary>
        private void ClearCallbacks()
        {
            TimeOut -= OnTimeOut;

            OnCompleteCallback -= OnComplete;

            OnMessageCallback -= OnMessage;
            OnFileCallback -= OnFile;

            OnExceptionCallback -= errorHandler.OnDurianError;

            SecondarySpecularInterop.NWSecondarySpecular_SetOnConsoleCallback(null);
            SecondarySpecularInterop.NWSecondarySpecular_SetOnDebugCallback(null);
            SecondarySpecularInterop.NWSecondarySpecular_SetOnFileCallback(null);
            SecondarySpecularInterop.NWSecondarySpecular_SetOnExceptionCallback(null);
        }

        protected override void Execute()
        {
            this.appSettings = (Context["model"] as Model).AppSettings;
            this.packageService = Context["package"] as IPackageService;

            // The exception handler must exist before OnExceptionCallback subscribes to it.
            errorHandler = new DurianErrorHandler(packageService);

            OnExceptionCallback += errorHandler.OnDurianError;

            OnCompleteCallback += OnComplete;

            OnMessageCallback += OnMessage;
            OnFileCallback += OnFile;

            TimeOut += OnTimeOut;

            // All callbacks are registered before settings are applied and the module starts, so
            // no early output is missed.
            SecondarySpecularInterop.NWSecondarySpecular_SetOnExceptionCallback(OnExceptionCallback);

            SecondarySpecularInterop.NWSecondarySpecular_SetOnConsoleCallback(OnMessageCallback);
            SecondarySpecularInterop.NWSecondarySpecular_SetOnDebugCallback(OnMessageCallback);
            SecondarySpecularInterop.NWSecondarySpecular_SetOnFileCallback(OnFileCallback);

            UpdateSettings();
            // A start timeout of -1 is passed, so the run is expected to end through the module
            // itself or an abort.
            nTimeOut = -1;
            RaiseStartEvent(nTimeOut);

            // Non-blocking function call, use OnCompleteCallback() instead.
            if (!SecondarySpecularInterop.NWSecondarySpecular_Start(Device.Id, OnCompleteCallback))
            {
                Logger.Log("SecondarySpecularTask - Task failed to start.");

                // On a failed start no completion callback will come, so cleanup and the FAILED
                // result happen here.
                ClearCallbacks();
                RaiseCompletedEvent(TaskResult.FAILED, null);
            }
        }

        public override void Abort()
        {
            Logger.Log("SecondarySpecularTask - Aborted.");
            // End code 2 matches the ABORTED branch in OnComplete, so the abort is reported there.
            SecondarySpecularInterop.NWSecondarySpecular_End(Device.Id, 2u);
        }

        /// <summary>
        /// Ignores completions for other devices; the result is raised first and callbacks are
        /// cleared afterwards.
        /// </summary>
        private void OnComplete(uint deviceId, uint eError, DurianParam[] errorBuffer, uint errorBufferSize)
        {
            if (deviceId == Device.Id)
            {
                Logger.Log("SecondarySpecularTask - Module complete.");

                if (eError == 0u)
                {
                    RaiseCompletedEvent(TaskResult.PASSED, null);
                }
                else if (eError == 2u)
                {
                    RaiseCompletedEvent(TaskResult.ABORTED, null);
                }
                else
                {
                    // Any code other than 0 or 2, including the 50 sent on timeout, is reported as
                    // FAILED with the code and decoded error buffer.
                    string reason = "SecondarySpecularTask Error " + Convert.ToString(eError) + TaskCommon.CreateErrorCode(errorBuffer, errorBufferSize);
                    RaiseCompletedEvent(TaskResult.FAILED, reason);
                }

                ClearCallbacks();
            }
        }

        private void OnMessage(IntPtr messagePtr, int length)
        {
            // length counts UTF-16 characters, not bytes.
            string str = Marshal.PtrToStringUni(messagePtr, length);

            Logger.Log("SecondarySpecularTask - {0}", new Object[] { str });
        }

        /// <summary>
        /// Decodes the three UTF-16 strings and writes the buffer into the package as a text file
        /// named filename.extension.
        /// </summary>
        private void OnFile(IntPtr filenamePtr, int filenameLength, IntPtr extensionPtr, int extensionLength, IntPtr bufferPtr, int bufferLength)
        {
            string filename = Marshal.PtrToStringUni(filenamePtr, filenameLength);
            string extension = Marshal.PtrToStringUni(extensionPtr, extensionLength);
            string buffer = Marshal.PtrToStringUni(bufferPtr, bufferLength);

            try
            {
                using (var writer = new StreamWriter(packageService.CreateAndIncrement(filename, extension, "text/plain").GetStream()))
                {
                    writer.Write(buffer);
                }

                Logger.Log("SecondarySpecularTask - {0}.{1} saved", new Object[] { filename, extension });
            }
            catch (ObjectDisposedException ex)
            {
                // A closed package throws ObjectDisposedException; it is logged and the module
                // keeps running.
                Logger.Log("SecondarySpecularTask - {0}.{1} could not be saved. NWZ file already closed.", new object[] { filename, extension });
                Logger.Log(ex.StackTrace);
            }
        }

        /// <summary>
        /// Reads the module's current settings, overlays values from the file keyed by the task
        /// name without spaces, and writes them back with the same struct size.
        /// </summary>
        private void UpdateSettings()
        {
            SecondarySpecularSettings secondarySpecularSettings = default(SecondarySpecularSettings);
            uint settings_size = (uint)Marshal.SizeOf(secondarySpecularSettings);
            
            // Init settings from default test.mdl.
            SecondarySpecularInterop.NWSecondarySpecular_GetSettings(ref secondarySpecularSettings, ref settings_size);

            secondarySpecularSettings = (SecondarySpecularSettings)TaskCommon.UpdateSettingsFromFile(secondarySpecularSettings, appSettings, Logger, name.Replace(" ", ""));

            SecondarySpecularInterop.NWSecondarySpecular_SetSettings(ref secondarySpecularSettings, settings_size);
        }

        private void OnTimeOut(object sender, EventArgs e)
        {
            // Ends the module with code 50, which OnComplete reports as a failure.
            SecondarySpecularInterop.NWSecondarySpecular_End(Device.Id, 50u);
        }
    }
}
