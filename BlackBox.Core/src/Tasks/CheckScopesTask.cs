/*
 * Runs the native CheckScopes module against the device and turns its asynchronous result into a
 * task outcome. Execute registers managed delegates with the module for exceptions, console and
 * debug messages, files and completion. It then loads settings, optionally overrides the device's
 * camera count, and starts the module. Output files arrive through OnFile and are written into the
 * package. OnComplete restores the camera count, maps the module's error code to PASSED, ABORTED
 * or FAILED, and clears the callbacks. Abort and OnTimeOut end the module with codes 2 and 50 but
 * raise no completion event themselves.
 */
using System;
using System.Linq;
using Durian.Interop.TouchScreen;
using Durian.Interop.CheckScopes;
using System.Runtime;
using System.Runtime.InteropServices;
using BlackBox.Core.AppSettings;
using System.IO;
using BlackBox.Core.Services;
using Durian.Interop;
using TouchScreen = Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    class CheckScopesTask : AbstractTask
    {
        /// <summary>
        /// Created in Execute from the package service; ClearCallbacks builds a delegate from it,
        /// so ClearCallbacks must not run before Execute has set it.
        /// </summary>
        private DurianErrorHandler errorHandler;
        private ExceptionCallback OnExceptionCallback;
        private ApplicationSetting appSettings;
        private IPackageService packageService;
        /// <summary>
        /// Module timeout read back from the merged CheckScopes settings and passed to
        /// RaiseStartEvent.
        /// </summary>
        private int nTimeOut;

        private string name;
        private CheckScopesTaskSettings checkScopesTaskSettings;
        // camera count on the device before this task changed it
        private byte orgNumberOfCameras;

        public BlackBox.Core.AppSettings.ApplicationSetting AppSettings
        {
            get { return appSettings; }
            set { appSettings = value; }
        }

        public BlackBox.Core.Services.IPackageService PackageService
        {
            get { return packageService; }
            set { packageService = value; }
        }

        /// <summary>
        /// Delegate instance passed to NWCheckScopes_Start; keeping it in a field keeps it
        /// reachable while the native module may call it.
        /// </summary>
        public CompleteCallback OnCompleteCallback;
        private TouchScreen.MessageCallback OnMessageCallback;
        private TouchScreen.FileCallback OnFileCallback;

        public CheckScopesTask(string name, int runLimit) : base(name, runLimit)
		{
            this.name = name;
		}

        private void ClearCallbacks() {
            TimeOut -= OnTimeOut;
            OnCompleteCallback -= OnComplete;
            OnMessageCallback -= OnMessage;
            OnFileCallback -= OnFile;
            OnExceptionCallback -= errorHandler.OnDurianError;

            // Each native callback is set to null, so the module stops calling into this task once
            // it has finished.
            CheckScopesInterop.NWCheckScopes_SetOnConsoleCallback(null);
            CheckScopesInterop.NWCheckScopes_SetOnDebugCallback(null);
            CheckScopesInterop.NWCheckScopes_SetOnFileCallback(null);
            CheckScopesInterop.NWCheckScopes_SetOnExceptionCallback(null);
        }

		protected override void Execute()
        {
            // get settings from context
            appSettings = (Context["model"] as Model).AppSettings;
            packageService = Context["package"] as IPackageService;
            errorHandler = new DurianErrorHandler(packageService);

            // set callbacks
            OnExceptionCallback += errorHandler.OnDurianError;
            OnCompleteCallback += OnComplete;
            OnMessageCallback += OnMessage;
            OnFileCallback += OnFile;
            TimeOut += OnTimeOut;

            CheckScopesInterop.NWCheckScopes_SetOnExceptionCallback(OnExceptionCallback);
            // Console and debug output share one handler, so both end up in the task log.
            CheckScopesInterop.NWCheckScopes_SetOnConsoleCallback(OnMessageCallback);
            CheckScopesInterop.NWCheckScopes_SetOnDebugCallback(OnMessageCallback);
            CheckScopesInterop.NWCheckScopes_SetOnFileCallback(OnFileCallback);


            UpdateSettings();

            // A count of 0 means none was configured, and the device's camera count is left
            // untouched; every restore below is skipped by the same test.
            if (checkScopesTaskSettings.numberOfCameras != 0)
            {
                // The current count is saved first so that OnComplete, Abort or a failed start can
                // put it back.
                TouchScreenInterop.NW_GetSetting8(Device.Id, false, 
                    ParentNode.QA_TEST_BMARK, ChildNode.CAMERA_COUNT, out orgNumberOfCameras);
                TouchScreenInterop.NW_SetSetting8(Device.Id, false, 
                    ParentNode.QA_TEST_BMARK, ChildNode.CAMERA_COUNT, checkScopesTaskSettings.numberOfCameras);
            }

            // Start is raised with the module's configured timeout rather than -1.
            RaiseStartEvent(nTimeOut);
            // If the module fails to start, the task restores the count, detaches the callbacks
            // and fails here itself.
            if (!CheckScopesInterop.NWCheckScopes_Start(Device.Id, OnCompleteCallback))
            {
                Logger.Log("CheckScopesTask - Module failed to start.");
                if (checkScopesTaskSettings.numberOfCameras != 0)
                {
                    TouchScreenInterop.NW_SetSetting8(Device.Id, false,
                        ParentNode.QA_TEST_BMARK, ChildNode.CAMERA_COUNT, orgNumberOfCameras);
                }
                ClearCallbacks();
                RaiseCompletedEvent(TaskResult.FAILED, null);
            }
        
        }

        public override void Abort() {
            if (checkScopesTaskSettings.numberOfCameras != 0)
            {
                TouchScreenInterop.NW_SetSetting8(Device.Id, false,
                    ParentNode.QA_TEST_BMARK, ChildNode.CAMERA_COUNT, orgNumberOfCameras);
            }
            Logger.Log("CheckScopesTask - Aborted.");
            // Code 2 is the one OnComplete maps to ABORTED.
            CheckScopesInterop.NWCheckScopes_End(Device.Id, 2);
        }

        private void OnComplete(uint deviceId, uint eError, DurianParam[] errorBuffer, uint errorBufferSize)
        {
            // Replies for other devices are ignored, leaving the callbacks and the camera count in
            // place.
            if (deviceId == Device.Id)
            {
                if (checkScopesTaskSettings.numberOfCameras != 0)
                {
                    TouchScreenInterop.NW_SetSetting8(Device.Id, false,
                        ParentNode.QA_TEST_BMARK, ChildNode.CAMERA_COUNT, orgNumberOfCameras);
                }
                Logger.Log("CheckScopesTask - Module complete.");
                // Any other code, such as the 50 that OnTimeOut ends with, falls to the FAILED
                // branch with the error buffer's text appended.
                if (eError == 0) {
                    RaiseCompletedEvent(TaskResult.PASSED, null);
                } else if (eError == 2) {
                    RaiseCompletedEvent(TaskResult.ABORTED, null);
                }
                else
                {
                    string message = "CheckScopesTask Error " + Convert.ToString(eError) + 
                        TaskCommon.CreateErrorCode(errorBuffer, errorBufferSize);
                    RaiseCompletedEvent(TaskResult.FAILED, message);
                }
                ClearCallbacks();
            }
        }

        private void OnMessage(IntPtr messagePtr,int length)
        {
            // The length is a count of UTF-16 characters, not bytes.
            string text = Marshal.PtrToStringUni(messagePtr, length);
            Logger.Log("CheckScopesTask - {0}", text);
        }

        private void OnFile(IntPtr filenamePtr, 
            int filenameLength, 
            IntPtr extensionPtr, 
            int extensionLength, 
            IntPtr bufferPtr, 
            int bufferLength) {

            string filename = Marshal.PtrToStringUni(filenamePtr, filenameLength);
            string extension = Marshal.PtrToStringUni(extensionPtr, extensionLength);
            string text = Marshal.PtrToStringUni(bufferPtr, bufferLength);

            try
            {
                // Each file's text is written into a new text/plain package entry, and the writer
                // is disposed before success is logged.
                using (StreamWriter sw = new StreamWriter(packageService.CreateAndIncrement(filename, extension, "text/plain").GetStream()))
                {
                    sw.Write(text);
                }
                Logger.Log("CheckScopesTask - {0}.{1} saved", filename, extension);
            }
            catch (ObjectDisposedException e)
            {
                // A file reported after the package is closed is logged and dropped rather than
                // failing the task; other exceptions still propagate.
                Logger.Log("CheckScopesTask - {0}.{1} could not be saved. NWZ file already closed.", filename, extension);
                Logger.Log(e.StackTrace);
            }
        }
        
        private void UpdateSettings() {
            // default settings
            checkScopesTaskSettings = new CheckScopesTaskSettings();
            // The default of 0 keeps the camera count unchanged unless the "CheckScopesTask"
            // section sets it.
            checkScopesTaskSettings.numberOfCameras = 0;

            checkScopesTaskSettings = (CheckScopesTaskSettings)TaskCommon.UpdateSettingsFromFile(checkScopesTaskSettings, appSettings, Logger, "CheckScopesTask");

            // initialise Durian.Interop.CheckScopes settings
            CheckScopesSettings settings = new CheckScopesSettings();
            uint nSettingsSize = (uint)Marshal.SizeOf(settings);
            // Reads the module's current settings first, so fields missing from the configuration
            // keep the module's own values.
            CheckScopesInterop.NWCheckScopes_GetSettings(ref settings, ref nSettingsSize);

            // Module settings come from a section keyed by the task name without spaces, separate
            // from the fixed "CheckScopesTask" section read above.
            settings = (CheckScopesSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, Logger, name.Replace(" ", ""));

            nTimeOut = settings.nTimeOut;

            // Writes the merged settings back, using the size reported by GetSettings.
            CheckScopesInterop.NWCheckScopes_SetSettings(ref settings, nSettingsSize);
        }

        // private event handlers

        private void OnTimeOut(object sender, EventArgs e)
        {
            // Code 50 is neither 0 nor 2, so if the module reports it through OnComplete, the task
            // fails.
            CheckScopesInterop.NWCheckScopes_End(Device.Id, 50);
        }

        private struct CheckScopesTaskSettings
        {
            public byte numberOfCameras;
        };

    }
}
