/*
 * Runs a puck setup session on a touch screen device through a native puck setup library and the
 * device interop, and stores its outputs in a package. Execute first builds the settings: it reads
 * them from the library, overlays them from a settings file and fills panel and camera values from
 * a checked customised panel or from the defaults. It then pushes them back to the library and
 * saves the device settings to a temporary easyTree file, before it records and changes report
 * mode and camera scopes and starts packet capture. While the session runs, native console, debug
 * and file callbacks log messages and save files into the package. FinishTask or Abort end the
 * session: they stop capture and restore report mode, trigger percentage, scopes and, when needed,
 * the panel and camera geometry, then raise the completion event.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using BlackBox.Core.AppSettings;
using System.Drawing;
using Durian.Interop.PuckSetup;
using BlackBox.Core.Settings;
using BlackBox.Core.Services;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    /// <summary>
    /// Execute must run before FinishTask, Abort or the restore helpers, because it fills the saved
    /// originals, the settings and the output file path that they all read.
    /// </summary>
    public class PuckSetupTask : AbstractTask
    {
        /// <summary>
        /// The task name with every space removed, used as the key when UpdateSettings overlays
        /// settings from file; for example "Puck Setup" becomes "PuckSetup".
        /// </summary>
        private string name;
        private XmlSettingsCollection defaultSettings;
        private ApplicationSetting appSettings;
        private IPackageService packageService;
        /// <summary>
        /// Settings struct that is read from and then written back to the native library; it is
        /// public so callers can inspect it after Execute.
        /// </summary>
        public PuckSetupSettings settings;
        /// <summary>
        /// Per-camera copy of the seven coefficients, indexed [camera, coefficient], kept in step
        /// with the flat settings.fCamCoeffs array.
        /// </summary>
        public float[,] fCamCoeffs;
        /// <summary>
        /// Path of the temporary easyTree file under the task output folder; CleanUpAndComplete
        /// deletes it, so it must be copied into the package first.
        /// </summary>
        private string strOutputSettingsFile;
        /// <summary>
        /// Calibration report mode as it was before Execute turned it on, written back when the
        /// session ends.
        /// </summary>
        private bool bOriginalRPacketMode;
        /// <summary>
        /// Keeping the callback delegates in fields keeps them reachable while the native library
        /// holds them; ClearCallbacks removes them again.
        /// </summary>
        private MessageCallback OnMessageCallback;
        private FileCallback OnFileCallback;

        /// <summary>
        /// Enable state of each camera for each scope type before Execute changed it, indexed
        /// [camera, scope], replayed by RestoreOriginalScopeSettings.
        /// </summary>
        public bool[,] bOriginalScopeTypes;
        /// <summary>
        /// True only when UpdateSettings found a complete customised panel; it decides whether the
        /// geometry below is applied and later restored.
        /// </summary>
        private bool bCustomisedPanel;
        /// <summary>
        /// The panel and active area fields below hold the device's own values, read before the
        /// customised panel is written so they can be put back.
        /// </summary>
        private ushort usOrgPanelWidth;
        private ushort usOrgPanelHeight;
        private ushort usOrgActiveAreaWidth;
        private ushort usOrgActiveAreaHeight;
        private ushort usActiveOffsetX;
        private ushort usActiveOffsetY;
        /// <summary>
        /// Original per-camera X, Y and rotation, sized by camera count and filled only in the
        /// customised panel case.
        /// </summary>
        private float[] fOrgCamX;
        private float[] fOrgCamY;
        private float[] fOrgCamR;
        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0, writing only the bytes read so the last
        /// partial chunk is not padded.
        /// </summary>
        private static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[4096];
            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// Removing spaces here makes the settings lookup key independent of how the display name
        /// was spaced.
        /// </summary>
        public PuckSetupTask(string name, int runLimit)
            : base(name, runLimit)
        {
            this.name = name.Replace(" ","");
        }

        /// <summary>
        /// Execute overwrites this with the model's settings, so a value set beforehand does not
        /// last into the run.
        /// </summary>
        public ApplicationSetting AppSettings
        {
            get { return appSettings; }
            set { appSettings = value; }
        }

        /// <summary>
        /// Execute also replaces this from the "package" context entry.
        /// </summary>
        public IPackageService PackageService
        {
            get { return packageService; }
            set { packageService = value; }
        }

        /// <summary>
        /// Removes the managed handlers and hands null to all three native callback setters, so the
        /// library stops calling into this task after completion.
        /// </summary>
        private void ClearCallbacks()
        {
            OnMessageCallback -= OnMessage;
            OnFileCallback -= OnFile;
            PuckSetupInterop.NWPuckSetup_SetOnConsoleCallback(null);
            PuckSetupInterop.NWPuckSetup_SetOnDebugCallback(null);
            PuckSetupInterop.NWPuckSetup_SetOnFileCallback(null);
        }
        
        /// <summary>
        /// Pulls model and package from the context, registers callbacks, then prepares settings
        /// before touching scopes, because the scope loop reads settings.bFullPuckSetup and
        /// settings.bPuckMode.
        /// </summary>
        protected override void Execute()
        {
            defaultSettings = (Context["model"] as Model).DefaultSettings;
            appSettings = (Context["model"] as Model).AppSettings;
            packageService = Context["package"] as IPackageService;
            OnMessageCallback += OnMessage;
            OnFileCallback += OnFile;
            PuckSetupInterop.NWPuckSetup_SetOnConsoleCallback(OnMessageCallback);
            PuckSetupInterop.NWPuckSetup_SetOnDebugCallback(OnMessageCallback);
            PuckSetupInterop.NWPuckSetup_SetOnFileCallback(OnFileCallback);
            
            // The output folder must exist before UpdateSettings saves the easyTree file into it.
            Directory.CreateDirectory(TaskCommon.FileOutputPath);
            strOutputSettingsFile = Path.Combine(TaskCommon.FileOutputPath, "original.easyTree");
            UpdateSettings();

            // Start is raised with -1 once settings are prepared and before capture is configured.
            RaiseStartEvent(-1);
            // Remember the current calibration report mode so FinishTask and Abort can restore it
            // rather than always switching it off.
            bOriginalRPacketMode = TouchScreenInterop.NW_IsReportModeOn(Device.Id, ReportMode.CALIBRATION);
            TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.CALIBRATION, true);
            // Every camera and scope pair is recorded before any scope is changed, so restoration
            // can replay the exact original states.
            bOriginalScopeTypes = new bool[Device.NumCameras, (int)ScopeType.SCOPESTYPE_MAXSCOPES];
            for (uint iActiveScope = 0; iActiveScope < (int)ScopeType.SCOPESTYPE_MAXSCOPES; iActiveScope++)
            {
                for (uint iCamera = 0; iCamera < Device.NumCameras; iCamera++)
                {
                    bOriginalScopeTypes[iCamera, iActiveScope] = TouchScreenInterop.NW_GetCamera(Device.Id, iCamera, 0, (ScopeType)iActiveScope);
                }
                // Finger and stylus scopes are switched on for all cameras only when both
                // bFullPuckSetup and bPuckMode equal 1; with either flag at another value they are
                // switched off, like every other scope type.
                if (iActiveScope == (uint)ScopeType.SCOPESTYPE_FINGER || iActiveScope == (uint)ScopeType.SCOPESTYPE_STYLUS)
                {
                    if (settings.bFullPuckSetup == 1 && settings.bPuckMode == 1)
                    {
                        TouchScreenInterop.NW_SetAllCameras(Device.Id, (ScopeType)iActiveScope, true);
                    }
                    else
                    {
                        TouchScreenInterop.NW_SetAllCameras(Device.Id, (ScopeType)iActiveScope, false);
                    }
                }
                else
                {
                    TouchScreenInterop.NW_SetAllCameras(Device.Id, (ScopeType)iActiveScope, false);
                }
            }

            // Fast scopes stay on for the session and are switched off in
            // RestoreOriginalScopeSettings.
            TouchScreenInterop.NW_SwitchFastScopes(Device.Id, true);
            // Packet capture runs until FinishTask or Abort stops it.
            TouchScreenInterop.NW_StartRPacketDataCapture(Device.Id, "puckSetup.rpacket");
        }

        /// <summary>
        /// Saves a screen capture if one is available, puts back the customised geometry, stops
        /// capture and restores report mode, then completes as ABORTED. CleanUpAndComplete reverts
        /// geometry only on FAILED, so the reversion here is the one that applies on abort.
        /// </summary>
        public override void Abort()
        {
            // The bitmap from this first call only shows that capture works; SaveDrawScreen calls
            // the delegate again and saves that second result.
            if(OnScreenCapture != null)
            {
                Bitmap result = OnScreenCapture();
                if (result != null)
                {
                    SaveDrawScreen();
                }
            }
            if (bCustomisedPanel)
            {
                ResetOriginalPanelSize();
                ResetOriginalCameraPosRot();
            }
            TouchScreenInterop.NW_StopRPacketDataCapture(Device.Id);
            TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.CALIBRATION, bOriginalRPacketMode);
            CleanUpAndComplete(TaskResult.ABORTED, null);
        }

        /// <summary>
        /// Length is a count of UTF-16 characters, as PtrToStringUni expects, not a count of bytes.
        /// </summary>
        private void OnMessage(IntPtr messagePtr, int length)
        {
            string msg = Marshal.PtrToStringUni(messagePtr, length);
            Logger.Log("PuckSetupTask - {0}", msg);
        }

        /// <summary>
        /// Native file callback: all three lengths are character counts, and the buffer is decoded
        /// as text and written as a new text/plain package entry with the given name and extension.
        /// </summary>
        private void OnFile(IntPtr filenamePtr, int filenameLength, IntPtr extensionPtr, int extensionLength, IntPtr bufferPtr, int bufferLength)
        {
            string filename = Marshal.PtrToStringUni(filenamePtr, filenameLength);
            string extension = Marshal.PtrToStringUni(extensionPtr, extensionLength);
            string data = Marshal.PtrToStringUni(bufferPtr, bufferLength);

            try
            {
                // CreateAndIncrement supplies the package stream; disposing the writer flushes the
                // text into it.
                using (StreamWriter sw = new StreamWriter(packageService.CreateAndIncrement(filename, extension, "text/plain").GetStream()))
                {
                    sw.Write(data);
                }
                Logger.Log("PuckSetupTask - {0}.{1} saved", filename, extension);
            }
            catch (ObjectDisposedException e)
            {
                Logger.Log("PuckSetupTask - {0}.{1} could not be saved. NWZ file already closed.", filename, extension);
                Logger.Log(e.StackTrace);
            }
        }

        /// <summary>
        /// Does nothing when no capture delegate is set or when it returns null.
        /// </summary>
        public void SaveDrawScreen()
        {
            if (OnScreenCapture != null)
            {
                Bitmap result = OnScreenCapture();
                if (result != null)
                {
                    SaveScreenCapture(result);
                }
            }
        }

        /// <summary>
        /// Puts back the trigger percentage saved in UpdateSettings, switches fast scopes off and
        /// restores each camera and scope enable flag. It needs bOriginalScopeTypes, so it only
        /// works after Execute has recorded them.
        /// </summary>
        private void RestoreOriginalScopeSettings()
        {
            TouchScreenInterop.NW_SetSetting8(Device.Id, false, ParentNode.NODE_VDEVICE, ChildNode.VDEVICE_CD_TRIGGER_PERCENTAGE, bTrigerPercent);
            TouchScreenInterop.NW_SwitchFastScopes(Device.Id, false);
            for (uint iCamera = 0; iCamera < Device.NumCameras; iCamera++)
            {
                for (uint iActiveScope = 0; iActiveScope < (int)ScopeType.SCOPESTYPE_MAXSCOPES; iActiveScope++)
                {
                    TouchScreenInterop.NW_SetCamera(Device.Id, iCamera, 0, (ScopeType)iActiveScope, bOriginalScopeTypes[iCamera, iActiveScope]);
                }
            }
        }

        /// <summary>
        /// Writes the customised panel size, active area and offsets, then each camera's X, Y and
        /// rotation, from settings to the device. UpdateSettings checked that the camera arrays
        /// hold at least one entry per camera.
        /// </summary>
        private void SetCustomisedPanelSize()
        {
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_X, settings.uPanelWidth);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_Y, settings.uPanelHeight);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_ACTIVEAREAX, settings.uActiveAreaWidth);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_ACTIVEAREAY, settings.uActiveAreaHeight);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_ACTIVEOFFSETX, settings.uActiveAreaOffsetX);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_ACTIVEOFFSETY, settings.uActiveAreaOffsetY);
            // Each camera's values live under its own parent node, which NW_GetCameraParentNode
            // supplies by index.
            for (int deviceId = 0; deviceId < Device.NumCameras; deviceId++)
            {
                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode((uint)deviceId), ChildNode.CAM_CD_X, settings.fCamX[deviceId]);
                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode((uint)deviceId), ChildNode.CAM_CD_Y, settings.fCamY[deviceId]);
                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode((uint)deviceId), ChildNode.CAM_CD_R, settings.fCamR[deviceId]);
            }
        }

        /// <summary>
        /// Writes back the panel values snapshotted in UpdateSettings; it is meaningful only when
        /// bCustomisedPanel is true, since only then were they read.
        /// </summary>
        private void ResetOriginalPanelSize()
        {
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_X, usOrgPanelWidth);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_Y, usOrgPanelHeight);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_ACTIVEAREAX, usOrgActiveAreaWidth);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_ACTIVEAREAY, usOrgActiveAreaHeight);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_ACTIVEOFFSETX, usActiveOffsetX);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_ACTIVEOFFSETY, usActiveOffsetY);
        }

        /// <summary>
        /// Restores camera X, Y and rotation from the arrays filled in UpdateSettings, which exist
        /// only in the customised panel case.
        /// </summary>
        private void ResetOriginalCameraPosRot()
        {
            for (int deviceId = 0; deviceId < Device.NumCameras; deviceId++)
            {
                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode((uint)deviceId), ChildNode.CAM_CD_X, fOrgCamX[deviceId]);
                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode((uint)deviceId), ChildNode.CAM_CD_Y, fOrgCamY[deviceId]);
                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode((uint)deviceId), ChildNode.CAM_CD_R, fOrgCamR[deviceId]);
            }
        }

        /// <summary>
        /// UpdateSettings replaces this initial value with the device's current trigger percentage
        /// before any change, and that read value is what gets restored.
        /// </summary>
        private byte bTrigerPercent = 75;
        /// <summary>
        /// Coefficients used as they stand for every camera when bPuckMode is not 0.
        /// </summary>
        private float[] fDefaultCoeffs = { 0.0f, 450.0f, 0.0f, -20.0f, 0.0f, 15.0f, 0.0f };

        /// <summary>
        /// Saves the bitmap as JPEG into a new package entry; as in OnFile, a package that is
        /// already disposed is logged and skipped.
        /// </summary>
        private void SaveScreenCapture(Bitmap bitmap)
        {
            try
            {
                using (Stream stream = PackageService.CreateAndIncrement("PuckSetup", "jpg", "image/jpeg").GetStream())
                {
                    bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
            catch (ObjectDisposedException e)
            {
                Logger.Log("PuckSetupTask - {0}.{1} could not be saved. NWZ file already closed.", "PuckSetup", "jpg");
                Logger.Log(e.StackTrace);
            }
        }

        /// <summary>
        /// Copies the temporary easyTree file into the package as original.easyTree with type
        /// text/xml.
        /// </summary>
        private void WritePuckDataToNwzFile()
        {
            WriteFileToNwzFile(strOutputSettingsFile, "original", "easyTree", "text/xml");
        }

        /// <summary>
        /// Ends a running session once: it stops capture, restores report mode and maps the library
        /// status to a result. Calls made when the task is not running are ignored.
        /// </summary>
        public void FinishTask(PUCK_MSG_CODE cStatus,string errorMsg = null)
        {
            if (IsRunning)
            {
                TouchScreenInterop.NW_StopRPacketDataCapture(Device.Id);
                TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.CALIBRATION, bOriginalRPacketMode);
                switch (cStatus)
                {
                    // Pause and cancel both count as failures with a fixed message, so the
                    // customised geometry is reverted as well.
                    case PUCK_MSG_CODE.PUCK_MSG_CMD_MODE_PAUSE:
                    case PUCK_MSG_CODE.PUCK_MSG_CMD_MODE_CANCEL:
                        {
                            //Paused and canceled in Puck Setup
                            CleanUpAndComplete(TaskResult.FAILED, "Cancelled while collecting data.");
                        }
                        break;
                    // Feedback failure passes the caller's message through to the completion
                    // event.
                    case PUCK_MSG_CODE.PUCK_MSG_FINISH_FAIL_FEEDBACK:
                        {
                            CleanUpAndComplete(TaskResult.FAILED, errorMsg);
                        }
                        break;
                    // The settings file is copied before CleanUpAndComplete, because that step
                    // deletes it.
                    case PUCK_MSG_CODE.PUCK_MSG_FINISH_COMPLETE:
                        {
                            //Copy settings to nwz
                            WriteFileToNwzFile(strOutputSettingsFile, "original", "easyTree", "text/xml");

                            CleanUpAndComplete(TaskResult.PASSED, null);
                        }
                        break;
                    // Save-and-cancel completes as ABORTED, which leaves any customised geometry
                    // in place.
                    case PUCK_MSG_CODE.PUCK_MSG_SAVE_AND_CANCEL:
                        {
                            CleanUpAndComplete(TaskResult.ABORTED, null);
                        }
                        break;
                    // Any other status is treated as a failure with no message.
                    default:
                        {
                            CleanUpAndComplete(TaskResult.FAILED, null);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Shared ending for FinishTask and Abort: it deletes the temporary file, reverts
        /// customised geometry only for FAILED, detaches callbacks, restores scopes and trigger,
        /// then raises completion last so listeners see the device already restored.
        /// </summary>
        private void CleanUpAndComplete(TaskResult result, string msg)
        {
            if(File.Exists(strOutputSettingsFile))
            {
                File.Delete(strOutputSettingsFile);
            }
            // PASSED and ABORTED skip this step, so a completed run keeps the customised panel;
            // Abort restores it before calling here.
            if(bCustomisedPanel && result == TaskResult.FAILED)
            {
                ResetOriginalCameraPosRot();
                ResetOriginalPanelSize();
            }
            ClearCallbacks();
            RestoreOriginalScopeSettings();
            RaiseCompletedEvent(result, msg);
        }

        /// <summary>
        /// Does nothing when the input file is absent; otherwise it streams the file into a new
        /// package entry. The package stream is opened first, so a disposed package fails before
        /// the file is opened.
        /// </summary>
        private void WriteFileToNwzFile(string inputFile,string name,string extension,string mediaType)
        {
            if(File.Exists(inputFile))
            {
                try
                {
                    using (Stream stream = PackageService.CreateAndIncrement(name, extension, mediaType).GetStream())
                    using (FileStream fs = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
                    {
                        CopyStream(fs, stream);
                    }
                }
                catch (ObjectDisposedException e)
                {
                    Logger.Log("PuckSetupTask - {0}.{1} could not be saved. NWZ file already closed.", name, extension);
                    Logger.Log(e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Builds the settings pushed to the native library and the easyTree snapshot. Order
        /// matters: library defaults come first, then the file overlay, then device reads, the
        /// panel choice, coefficients and the diagonal, then the push, the customised panel write
        /// and finally the XML save.
        /// </summary>
        private void UpdateSettings()
        {
            settings = new PuckSetupSettings();
            // The struct size goes to the library by reference alongside the struct and is reused
            // when the settings are pushed back.
            uint structSize = (uint)Marshal.SizeOf(settings);
            PuckSetupInterop.NWPuckSetup_GetSettings(ref settings, ref structSize);

            // Values found in the settings file under this task's space-free name replace the
            // library defaults.
            settings = (PuckSetupSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, Logger, name);
            
            // The camera arrays are resized to uMaxSensors so the per-camera index loops below
            // have room; Array.Resize keeps existing entries and pads with zeros.
            Array.Resize(ref settings.fCamX, (int)settings.uMaxSensors);
            Array.Resize(ref settings.fCamY, (int)settings.uMaxSensors);
            Array.Resize(ref settings.fCamR, (int)settings.uMaxSensors);

            // The current trigger percentage is saved before any override, so
            // RestoreOriginalScopeSettings can put it back.
            TouchScreenInterop.NW_GetSetting8(Device.Id, false, ParentNode.NODE_VDEVICE, ChildNode.VDEVICE_CD_TRIGGER_PERCENTAGE, out bTrigerPercent);
            // A uPuckTrigger of 0 leaves the device trigger unchanged.
            if (settings.uPuckTrigger > 0)
            {
                TouchScreenInterop.NW_SetSetting8(Device.Id, false, ParentNode.NODE_VDEVICE, ChildNode.VDEVICE_CD_TRIGGER_PERCENTAGE, settings.uPuckTrigger);
            }

            settings.nNumOfCameras = (byte)Device.NumCameras;

            bCustomisedPanel = false;
            // A customised panel is considered only when width or height is nonzero, and it is
            // accepted only when all four active area values are nonzero and each camera array has
            // an entry per camera. For example, width 300 with offset X 0 is rejected, the two log
            // lines are written and defaults are used.
            if (settings.uPanelWidth != 0 || settings.uPanelHeight != 0)
            {
                bool valid = true;
                if(settings.uActiveAreaOffsetX == 0)
                {
                    valid = false;
                }
                if(settings.uActiveAreaOffsetY == 0)
                {
                    valid = false;
                }
                if(settings.uActiveAreaHeight == 0)
                {
                    valid = false;
                }
                if (settings.uActiveAreaWidth == 0)
                {
                    valid = false;
                }
                if (settings.fCamX != null)
                {
                    if(settings.fCamX.Length < settings.nNumOfCameras)
                    {
                        valid = false;
                    }
                }
                else
                {
                    valid = false;
                }
                if (settings.fCamY != null)
                {
                    if(settings.fCamY.Length < settings.nNumOfCameras)
                    {
                        valid = false;
                    }
                }
                else
                {
                    valid = false;
                }
                if (settings.fCamR != null)
                {
                    if(settings.fCamR.Length < settings.nNumOfCameras)
                    {
                        valid = false;
                    }
                }
                else
                {
                    valid = false;
                }
                if (!valid)
                {
                    Logger.Log("PuckSetupTask - Customised panel dimension found WITHOUT correct customised active area, or customised active area offset, or customised camera's X, Y and rotation!!!");
                    Logger.Log("PuckSetupTask - Use screen dimension from easytree!");
                    bCustomisedPanel = false;
                }
                else
                {
                    bCustomisedPanel = true;
                }
            }

            // The nitro-enabled flag is read straight from the device into settings.
            TouchScreenInterop.NW_GetSetting8(Device.Id, false, ParentNode.NODE_VRECALIBRATION, ChildNode.VRECALIBRATION_CD_NITROENABLED, out settings.bNitroEnabled);

            if (bCustomisedPanel)
            {
                // The device's current geometry is snapshotted before SetCustomisedPanelSize
                // overwrites it, so the restore paths can write it back.
                TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_X, out usOrgPanelWidth);
                TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_Y, out usOrgPanelHeight);
                TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_ACTIVEAREAX, out usOrgActiveAreaWidth);
                TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_ACTIVEAREAY, out usOrgActiveAreaHeight);
                TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_ACTIVEOFFSETX, out usActiveOffsetX);
                TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.NODE_VDPANEL, ChildNode.VDPANEL_CD_ACTIVEOFFSETY, out usActiveOffsetY);
                fOrgCamX = new float[Device.NumCameras];
                fOrgCamY = new float[Device.NumCameras];
                fOrgCamR = new float[Device.NumCameras];
                for(uint deviceId = 0; deviceId < settings.nNumOfCameras; deviceId++)
                {
                    TouchScreenInterop.NW_GetSettingF(Device.Id, false
                        , TouchScreenInterop.NW_GetCameraParentNode(deviceId)
                        , ChildNode.CAM_CD_X
                        , out fOrgCamX[deviceId]);
                    TouchScreenInterop.NW_GetSettingF(Device.Id, false
                        , TouchScreenInterop.NW_GetCameraParentNode(deviceId)
                        , ChildNode.CAM_CD_Y
                        , out fOrgCamY[deviceId]);
                    TouchScreenInterop.NW_GetSettingF(Device.Id, false
                        , TouchScreenInterop.NW_GetCameraParentNode(deviceId)
                        , ChildNode.CAM_CD_R
                        , out fOrgCamR[deviceId]);
                }
            }
            else
            {
                // Without a valid customised panel, geometry comes from the default settings;
                // camera keys are built per index, so camera 0 uses "DEVICE.CAM0.X",
                // "DEVICE.CAM0.Y" and "DEVICE.CAM0.R".
                settings.uPanelWidth = (ushort)defaultSettings["DEVICE.PANEL.X"].Value;
                settings.uPanelHeight = (ushort)defaultSettings["DEVICE.PANEL.Y"].Value;
                settings.uActiveAreaWidth = (ushort)defaultSettings["DEVICE.PANEL.ACTIVEAREAX"].Value;
                settings.uActiveAreaHeight = (ushort)defaultSettings["DEVICE.PANEL.ACTIVEAREAY"].Value;
                settings.uActiveAreaOffsetX = (ushort)defaultSettings["DEVICE.PANEL.ACTIVEOFFSETX"].Value;
                settings.uActiveAreaOffsetY = (ushort)defaultSettings["DEVICE.PANEL.ACTIVEOFFSETY"].Value;
                for (uint iCamera = 0; iCamera < Device.NumCameras; iCamera++)
                {
                    settings.fCamX[iCamera] = (float)defaultSettings["DEVICE.CAM" + iCamera.ToString() + ".X"].Value;
                    settings.fCamY[iCamera] = (float)defaultSettings["DEVICE.CAM" + iCamera.ToString() + ".Y"].Value;
                    settings.fCamR[iCamera] = (float)defaultSettings["DEVICE.CAM" + iCamera.ToString() + ".R"].Value;
                }
            }
            // Seven coefficients per camera are kept both in settings.fCamCoeffs, flat at index
            // camera * 7 + k, and in fCamCoeffs[camera, k].
            fCamCoeffs = new float[Device.NumCameras, 7];
            for (uint iCamera = 0; iCamera < Device.NumCameras; iCamera++)
            {
                // With bPuckMode 0, the device coefficients are read and coefficient k is
                // multiplied by 512 to the power k. For example, CC1 of 0.5 becomes 256, and CC2
                // of 0.001 becomes 0.001 × 262144 ≈ 262.1, while CC0 is left unscaled.
                if (settings.bPuckMode == 0)
                {
                    float factorK = 1.0f;
                    TouchScreenInterop.NW_GetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(iCamera), ChildNode.CAM_CD_CC0, out settings.fCamCoeffs[iCamera * 7]);
                    fCamCoeffs[iCamera, 0] = settings.fCamCoeffs[iCamera * 7];
                    factorK *= 512.0f;
                    TouchScreenInterop.NW_GetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(iCamera), ChildNode.CAM_CD_CC1, out settings.fCamCoeffs[iCamera * 7 + 1]);
                    settings.fCamCoeffs[iCamera * 7 + 1] *= factorK;
                    fCamCoeffs[iCamera, 1] = settings.fCamCoeffs[iCamera * 7 + 1];
                    factorK *= 512.0f;
                    TouchScreenInterop.NW_GetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(iCamera), ChildNode.CAM_CD_CC2, out settings.fCamCoeffs[iCamera * 7 + 2]);
                    settings.fCamCoeffs[iCamera * 7 + 2] *= factorK;
                    fCamCoeffs[iCamera, 2] = settings.fCamCoeffs[iCamera * 7 + 2];
                    factorK *= 512.0f;
                    TouchScreenInterop.NW_GetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(iCamera), ChildNode.CAM_CD_CC3, out settings.fCamCoeffs[iCamera * 7 + 3]);
                    settings.fCamCoeffs[iCamera * 7 + 3] *= factorK;
                    fCamCoeffs[iCamera, 3] = settings.fCamCoeffs[iCamera * 7 + 3];
                    factorK *= 512.0f;
                    TouchScreenInterop.NW_GetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(iCamera), ChildNode.CAM_CD_CC4, out settings.fCamCoeffs[iCamera * 7 + 4]);
                    settings.fCamCoeffs[iCamera * 7 + 4] *= factorK;
                    fCamCoeffs[iCamera, 4] = settings.fCamCoeffs[iCamera * 7 + 4];
                    factorK *= 512.0f;
                    TouchScreenInterop.NW_GetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(iCamera), ChildNode.CAM_CD_CC5, out settings.fCamCoeffs[iCamera * 7 + 5]);
                    settings.fCamCoeffs[iCamera * 7 + 5] *= factorK;
                    fCamCoeffs[iCamera, 5] = settings.fCamCoeffs[iCamera * 7 + 5];
                    factorK *= 512.0f;
                    TouchScreenInterop.NW_GetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(iCamera), ChildNode.CAM_CD_CC6, out settings.fCamCoeffs[iCamera * 7 + 6]);
                    settings.fCamCoeffs[iCamera * 7 + 6] *= factorK;
                    fCamCoeffs[iCamera, 6] = settings.fCamCoeffs[iCamera * 7 + 6];
                }
                else
                {
                    fCamCoeffs[iCamera, 0] = fDefaultCoeffs[0];
                    settings.fCamCoeffs[iCamera * 7] = fDefaultCoeffs[0];
                    fCamCoeffs[iCamera, 1] = fDefaultCoeffs[1];
                    settings.fCamCoeffs[iCamera * 7 + 1] = fDefaultCoeffs[1];
                    fCamCoeffs[iCamera, 2] = fDefaultCoeffs[2];
                    settings.fCamCoeffs[iCamera * 7 + 2] = fDefaultCoeffs[2];
                    fCamCoeffs[iCamera, 3] = fDefaultCoeffs[3];
                    settings.fCamCoeffs[iCamera * 7 + 3] = fDefaultCoeffs[3];
                    fCamCoeffs[iCamera, 4] = fDefaultCoeffs[4];
                    settings.fCamCoeffs[iCamera * 7 + 4] = fDefaultCoeffs[4];
                    fCamCoeffs[iCamera, 5] = fDefaultCoeffs[5];
                    settings.fCamCoeffs[iCamera * 7 + 5] = fDefaultCoeffs[5];
                    fCamCoeffs[iCamera, 6] = fDefaultCoeffs[6];
                    settings.fCamCoeffs[iCamera * 7 + 6] = fDefaultCoeffs[6];
                }
            }
            // Screen diagonal from panel width and height; the ushort operands are promoted to int
            // before multiplying, so width 300 and height 400 give √250000 = 500.
            settings.dScreenDiameter = Math.Sqrt(settings.uPanelWidth * settings.uPanelWidth + settings.uPanelHeight * settings.uPanelHeight);
            // The library receives the finished settings, including geometry, coefficients, camera
            // count and diagonal.
            PuckSetupInterop.NWPuckSetup_SetSettings(Device.Id, ref settings, structSize);
            if(bCustomisedPanel)
            {
                // The customised geometry reaches the device only after it was snapshotted above
                // and just before the XML save.
                SetCustomisedPanelSize();
            }
            // The easyTree file captures the device settings as they stand now, including any
            // trigger override and customised panel just written.
            TouchScreenInterop.NW_SaveSettingsEasyTreeXML(Device.Id, false, strOutputSettingsFile); 
        }

        /// <summary>
        /// Optional screen capture source; when it is null, Abort and SaveDrawScreen skip saving an
        /// image.
        /// </summary>
        public Func<Bitmap> OnScreenCapture { get; set; }
    }
}
