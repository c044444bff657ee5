/*
 * The automatic camera calibration of the device, run as a native job like the simple autocam
 * module: the job's console, debug, file and exception callbacks are set, its settings are read
 * from the task's section, and OnComplete ends the run (0 passes, 2 is an abort, any other error
 * fails). OnComplete is virtual so that a derived task can act when the job ends.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BlackBox.Core.Services;
using Durian.Interop;
using Durian.Interop.AutoCam;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    #region public class AutoCamTask : AbstractTask
    public class AutoCamTask : AbstractTask
    {
        private DurianErrorHandler errorHandler;
        private IPackageService packageService;
        private ExceptionCallback OnExceptionCallback;
        private CompleteCallback OnCompleteCallback;
        private MessageCallback OnMessageCallback;
        private FileCallback OnFileCallback;

        public AutoCamTask(string name, int runLimit) : base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            packageService = Context["package"] as IPackageService;
            errorHandler = new DurianErrorHandler(packageService);

            // Bound to the virtual method, so that a derived task's OnComplete runs.
            OnExceptionCallback = errorHandler.OnDurianError;
            OnCompleteCallback = OnComplete;
            OnMessageCallback = OnMessage;
            OnFileCallback = OnFile;

            SimpleAutoCamInterop.NWSimpleAutoCam_SetOnExceptionCallback(OnExceptionCallback);
            SimpleAutoCamInterop.NWSimpleAutoCam_SetOnConsoleCallback(OnMessageCallback);
            SimpleAutoCamInterop.NWSimpleAutoCam_SetOnDebugCallback(OnMessageCallback);
            SimpleAutoCamInterop.NWSimpleAutoCam_SetOnFileCallback(OnFileCallback);

            UpdateSettings();

            RaiseStartEvent(-1);
            if (!SimpleAutoCamInterop.NWSimpleAutoCam_Start(Device.Id, OnCompleteCallback))
            {
                Logger.Log("AutoCamTask - Module failed to start.");
                ClearCallbacks();
                RaiseCompletedEvent(TaskResult.FAILED, null);
            }
        }

        /// <summary>
        /// Ends the native job; if it does not complete the run meanwhile, the run ends ABORTED here.
        /// </summary>
        public override void Abort()
        {
            Logger.Log("AutoCamTask - Aborted.");
            SimpleAutoCamInterop.NWSimpleAutoCam_End(Device.Id);
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }

        protected virtual void OnComplete(uint deviceId, uint eError, DurianParam[] errorBuffer, uint errorBufferSize)
        {
            if (deviceId == Device.Id)
            {
                Logger.Log("AutoCamTask - Module complete.");
                ClearCallbacks();
                if (eError == 0)
                {
                    RaiseCompletedEvent(TaskResult.PASSED, null);
                }
                else if (eError == 2)
                {
                    RaiseCompletedEvent(TaskResult.ABORTED, null);
                }
                else
                {
                    string message = "AutoCamTask Error " + Convert.ToString(eError) +
                        TaskCommon.CreateErrorCode(errorBuffer, errorBufferSize);
                    RaiseCompletedEvent(TaskResult.FAILED, message);
                }
            }
        }

        private void ClearCallbacks()
        {
            SimpleAutoCamInterop.NWSimpleAutoCam_SetOnConsoleCallback(null);
            SimpleAutoCamInterop.NWSimpleAutoCam_SetOnDebugCallback(null);
            SimpleAutoCamInterop.NWSimpleAutoCam_SetOnFileCallback(null);
            SimpleAutoCamInterop.NWSimpleAutoCam_SetOnExceptionCallback(null);
        }

        private void OnMessage(IntPtr messagePtr, int length)
        {
            string text = Marshal.PtrToStringUni(messagePtr, length);
            Logger.Log("AutoCamTask - {0}", text);
        }

        private void OnFile(IntPtr filenamePtr, int filenameLength, IntPtr extensionPtr, int extensionLength, IntPtr bufferPtr, int bufferLength)
        {
            string filename = Marshal.PtrToStringUni(filenamePtr, filenameLength);
            string extension = Marshal.PtrToStringUni(extensionPtr, extensionLength);
            string text = Marshal.PtrToStringUni(bufferPtr, bufferLength);

            try
            {
                using (StreamWriter sw = new StreamWriter(packageService.CreateAndIncrement(filename, extension, "text/plain").GetStream()))
                {
                    sw.Write(text);
                }
                Logger.Log("AutoCamTask - {0}.{1} saved", filename, extension);
            }
            catch (ObjectDisposedException e)
            {
                Logger.Log("AutoCamTask - {0}.{1} could not be saved. NWZ file already closed.", filename, extension);
                Logger.Log(e.StackTrace);
            }
        }

        /// <summary>
        /// Reads the job's settings, overrides them from the model's section named after the task
        /// (spaces removed) and writes them back.
        /// </summary>
        private void UpdateSettings()
        {
            SimpleAutoCamSettings settings = new SimpleAutoCamSettings();
            uint settingsSize = (uint)Marshal.SizeOf(settings);
            SimpleAutoCamInterop.NWSimpleAutoCam_GetSettings(ref settings, ref settingsSize);

            settings = (SimpleAutoCamSettings)TaskCommon.UpdateSettingsFromFile(settings, (Context["model"] as Model).AppSettings, Logger, Name.Replace(" ", ""));

            SimpleAutoCamInterop.NWSimpleAutoCam_SetSettings(ref settings, settingsSize);
        }
    }
    #endregion
}
