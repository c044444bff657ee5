/*
 * Runs the native reticule identification routine on the current device and turns its callbacks
 * into task events and package files. Execute registers the exception, console, debug and file
 * callbacks. It then overlays the model's app settings onto the routine's current settings and
 * starts the routine with a completion callback. File callbacks write text output into the package
 * while the routine runs. When the routine completes for this device, everything is unregistered
 * and the error code is mapped to PASSED or FAILED.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using Durian.Interop;
using Durian.Interop.ReticuleId;
using Durian.Interop.TouchScreen;
using BlackBox.Core.AppSettings;
using BlackBox.Core.Services;

namespace BlackBox.Core.Tasks
{
    class ReticuleIDKFTask : AbstractTask
    {
        private IPackageService packageService;
		private DurianErrorHandler errorHandler;
		/// <summary>
		/// The callbacks are kept in fields so the delegates handed to native code stay referenced
		/// for as long as that code may call them.
		/// </summary>
		private ExceptionCallback OnExceptionCallback;
        private CompleteCallback OnCompleteCallback;
        private MessageCallback OnMessageCallback;
        private FileCallback OnFileCallback;

        public ReticuleIDKFTask(string name, int runLimit) : base(name, runLimit)
		{            			
		}

        private void ClearCallbacks()
        {
            // Native registrations are cleared first, and then the managed handlers are removed
            // from the delegate fields.
            ReticuleIdKFInterop.NWReticuleIDKF_SetOnConsoleCallback(null);
            ReticuleIdKFInterop.NWReticuleIDKF_SetOnDebugCallback(null);
            ReticuleIdKFInterop.NWReticuleIDKF_SetOnFileCallback(null);
            ReticuleIdKFInterop.NWReticuleIDKF_SetOnExceptionCallback(null);

            OnCompleteCallback -= OnComplete;
            OnMessageCallback -= OnMessage;
            OnFileCallback -= OnFile;
            OnExceptionCallback -= errorHandler.OnDurianError;         
        }

        protected override void Execute()
        {
            packageService = Context["package"] as IPackageService;
			errorHandler = new DurianErrorHandler(packageService);
            
            OnExceptionCallback += errorHandler.OnDurianError;
            OnCompleteCallback += OnComplete;
            OnMessageCallback += OnMessage;
            OnFileCallback += OnFile;

            ReticuleIdKFInterop.NWReticuleIDKF_SetOnExceptionCallback(OnExceptionCallback);
            ReticuleIdKFInterop.NWReticuleIDKF_SetOnConsoleCallback(OnMessageCallback);
            // Console and debug output both go to OnMessage and end up in the log.
            ReticuleIdKFInterop.NWReticuleIDKF_SetOnDebugCallback(OnMessageCallback);
            ReticuleIdKFInterop.NWReticuleIDKF_SetOnFileCallback(OnFileCallback);

            RaiseStartEvent(-1);

            UpdateSettings();
            
            if (!ReticuleIdKFInterop.NWReticuleIDKF_Start(Device.Id, OnCompleteCallback))
            {
                // A failed start unregisters everything here, because OnComplete will not run to
                // do it.
                ClearCallbacks();

                Logger.Log("ReticuleIDKFTask - Task failed to start.");
                RaiseCompletedEvent(TaskResult.FAILED, null);
            }
        }

        public override void Abort()
        {
            Logger.Log("ReticuleIDKFTask - Aborted.");

            // This only asks the native routine to end; no completed event is raised here.
            ReticuleIdKFInterop.NWReticuleIDKF_End(Device.Id);
        }

        private void UpdateSettings()
        {
            AppSettings.ApplicationSetting appSettings = (Context["model"] as Model).AppSettings;

            ReticuleIdKFSettings settings = new ReticuleIdKFSettings();
            // nSize sends in the marshalled size of the managed struct, and the same variable is
            // then passed to SetSettings.
            uint nSize = (uint)Marshal.SizeOf(settings);
            ReticuleIdKFInterop.NWReticuleIDKF_GetSettings(ref settings, ref nSize);

            // Values from the model's settings under the "ReticuleIDKF" name replace those read
            // from the native side.
            settings = (ReticuleIdKFSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, Logger, "ReticuleIDKF");

            ReticuleIdKFInterop.NWReticuleIDKF_SetSettings(ref settings, nSize);
        }

        private void OnComplete(uint deviceId, uint p_eError, DurianParam[] p_pErrorBuffer, uint p_nErrorBufferSize)
        {
            // Completions for other device ids are ignored, and the callbacks stay registered.
            if (deviceId == Device.Id)
            {
                Logger.Log("ReticuleIDKFTask - Task complete.");

                ClearCallbacks();

                // A zero error code passes; any other code fails with a message of the number
                // followed by whatever TaskCommon builds from the error buffer.
                if (p_eError == 0)
                    RaiseCompletedEvent(TaskResult.PASSED, null);
                else
                    RaiseCompletedEvent(TaskResult.FAILED, "Reticule ID Error " + Convert.ToString(p_eError) + TaskCommon.CreateErrorCode(p_pErrorBuffer, p_nErrorBufferSize));
            }
        }

        private void OnMessage(IntPtr messagePtr, int length)
        {
            // The length is a count of UTF-16 characters, not of bytes.
            string msg = Marshal.PtrToStringUni(messagePtr, length);
            Logger.Log("ReticuleIDKFTask - {0}", msg);
        }

        private void OnFile(IntPtr filenamePtr, int filenameLength, IntPtr extensionPtr, int extensionLength, IntPtr bufferPtr, int bufferLength)
        {
            string strFilename = Marshal.PtrToStringUni(filenamePtr, filenameLength);
            string strExtension = Marshal.PtrToStringUni(extensionPtr, extensionLength);
            string strContents = Marshal.PtrToStringUni(bufferPtr, bufferLength);

            try
            {
                // Each callback creates a new text/plain entry through CreateAndIncrement; the
                // using block closes the writer and its stream.
                using (StreamWriter sw = new StreamWriter(packageService.CreateAndIncrement(strFilename, strExtension, "text/plain").GetStream()))
                {
                    sw.Write(strContents);
                }
                Logger.Log("ReticuleIDKFTask - {0}.{1} saved", strFilename, strExtension);
            }
            catch (ObjectDisposedException e)
            {
                // Output that arrives after the package has been closed is logged with its stack
                // trace, and the exception does not reach the native caller.
                Logger.Log("ReticuleIDKFTask - {0}.{1} could not be saved. NWZ file already closed.", strFilename, strExtension);
                Logger.Log(e.StackTrace);
            }
        }
    }
}
