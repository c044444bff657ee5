/*
 * Runs a driver-hosted puck setup session on a touch device and turns its outcome into a task
 * result. Execute connects the driver, registers three callbacks, builds and pushes the setup
 * settings through UpdateSettings, saves the device's report and camera scope state, then starts
 * the setup. The driver then calls NotifyCallback with state changes, LogCallback with text and
 * ExportCallback with CSV chunks. Terminal states go through a BackgroundWorker to FinishTask, as
 * does Abort. FinishTask picks the result, may copy the saved settings file and the captured CSV
 * data into the package, and CleanUpAndComplete restores the saved device state before raising
 * completion.
 */
using BlackBox;
using BlackBox.Core;
using BlackBox.Core.AppSettings;
using BlackBox.Core.Services;
using BlackBox.Core.Settings;
using Durian.Interop.Driver;
using Durian.Interop.Driver.PuckSetup;
using Durian.Interop.TouchScreen;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace BlackBox.Core.Tasks
{
    public class DriverPuckSetupTask : AbstractTask
    {
        /// <summary>
        /// Task name with every space removed; it is passed to TaskCommon.UpdateSettingsFromFile as
        /// the key for this task's config overrides.
        /// </summary>
        private string name;

        /// <summary>
        /// Default device settings from the model; UpdateSettings reads the DEVICE.PANEL.* and
        /// DEVICE.CAM&lt;n&gt;.* entries from it when the panel is not customised.
        /// </summary>
        private XmlSettingsCollection defaultSettings;

        private ApplicationSetting appSettings;

        private IPackageService packageService;

        /// <summary>
        /// Settings struct exchanged with the driver by reference; UpdateSettings rebuilds it on
        /// every Execute, and NotifyCallback later reads its bCommit* and *On flags.
        /// </summary>
        public PuckSetupSettings settings;

        /// <summary>
        /// Per-camera copy of the seven coefficients, laid out as [camera, index], mirroring
        /// settings.fCamCoeffs[cam * 7 + index].
        /// </summary>
        public float[,] fCamCoeffs;

        /// <summary>
        /// Supplies a bitmap of the current screen. Abort and SaveDrawScreen save it into the
        /// package when it is set and returns a non-null image.
        /// </summary>
        public Func<Bitmap> OnScreenCapture
        {
            get;
            set;
        }

        /// <summary>
        /// Path of the easyTree XML snapshot taken at the end of UpdateSettings. FinishTask may
        /// copy it into the package, and CleanUpAndComplete deletes it.
        /// </summary>
        private string strOutputSettingsFile;

        /// <summary>
        /// R report mode as it was before Execute forced it on; CleanUpAndComplete puts it back.
        /// </summary>
        private bool bOriginalRPacketMode;

        /// <summary>
        /// Scope flags saved by Execute before it turns all cameras off, indexed [camera, scope
        /// type 0..4]; RestoreOriginalScopeSettings writes them back.
        /// </summary>
        public bool[,] bOriginalScopeTypes;

        /// <summary>
        /// True only when the config changes the panel width or height and also sets all four
        /// active-area values to non-zero; it decides whether a failed or aborted run restores the
        /// saved panel and camera values.
        /// </summary>
        private bool bCustomisedPanel;

        /// <summary>
        /// This field and the five after it hold the device's panel geometry as read in
        /// UpdateSettings before any customised values are written; ResetOriginalPanelSize writes
        /// them back.
        /// </summary>
        private ushort usOrgPanelWidth;

        private ushort usOrgPanelHeight;

        private ushort usOrgActiveAreaWidth;

        private ushort usOrgActiveAreaHeight;

        private ushort usActiveOffsetX;

        private ushort usActiveOffsetY;

        /// <summary>
        /// This array and the next two hold each camera's X, Y and rotation R from before the run,
        /// for ResetOriginalCameraPosRot.
        /// </summary>
        private float[] fOrgCamX;

        private float[] fOrgCamY;

        private float[] fOrgCamR;

        /// <summary>
        /// Seven coefficients copied to every camera when settings.bPuckMode is non-zero, in place
        /// of the values read from the device.
        /// </summary>
        private float[] fDefaultCoeffs = new float[] { 0, 450, 0, -20, 0, 15, 0 };

        /// <summary>
        /// Buffers filled by ExportCallback. Each slot collects one exported file from its create
        /// call to its close call, and capturedFileNames holds the matching base name.
        /// </summary>
        private StringBuilder[] capturedData = new StringBuilder[3];

        private string[] capturedFileNames = new string[3];

        /// <summary>
        /// Count of exports that have been closed. It is also the slot ExportCallback writes to,
        /// and it is reset to zero in Execute.
        /// </summary>
        private int numCapturedData;

        /// <summary>
        /// Set by Abort before FinishTask runs, so that a later RUNNING, PUCK_SETUP_GO or
        /// PUCK_SETUP_COMPLETED finish reports ABORTED rather than FAILED or PASSED.
        /// </summary>
        private bool userAborted;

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

        public IPackageService PackageService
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

        public event EventHandler TaskAborted;

        /// <summary>
        /// The three callback fields keep references to the delegates given to the driver, so the
        /// delegates stay reachable between Execute and ClearCallbacks.
        /// </summary>
        private PuckSetupNotifyCallback notifyCallback;

        /// <summary>
        /// Optional GUI hook. NotifyCallback forwards every non-terminal state to it except STEP2,
        /// STEP6 and STEP7.
        /// </summary>
        public PuckSetupNotifyCallback updateGUICallback;

        /// <summary>
        /// Last state reported by the driver. It starts as NOT_INITED in Execute and is updated
        /// first thing in every NotifyCallback call.
        /// </summary>
        private puckSetupState_t currentState;

        private PuckSetupLogCallback logCallback;

        private PuckSetupExportCallback exportCallback;

        public DriverPuckSetupTask(string name, int runLimit)
            : base(name, runLimit)
        {
            // A name such as "Puck Setup" becomes "PuckSetup".
            this.name = name.Replace(" ", "");
        }

        /// <summary>
        /// Each field holds only its own method, so removing that method leaves the field null. The
        /// driver's registrations are left untouched.
        /// </summary>
        private void ClearCallbacks()
        {
            notifyCallback -= NotifyCallback;
            logCallback -= LogCallback;
            exportCallback -= ExportCallback;
        }

        /// <summary>
        /// Runs off the callback thread for terminal notifications and turns the notification into
        /// an error text for FinishTask.
        /// </summary>
        private void puckSetupWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // FinishTask runs one second after the notification and uses currentState as it is
            // then, which can differ from the state this worker was started for.
            System.Threading.Thread.Sleep(1000);

            // The message stays empty for every state except PUCK_SETUP_GO.
            string msg = "";
            PuckSetupNotify msgParams = (PuckSetupNotify)e.Argument;

            if (currentState == puckSetupState_t.PUCK_SETUP_GO)
            {
                puckSetupNotificationCode_t code = msgParams.Code;

                // NOTE_KEYBOARD keeps this advice text. Every other code replaces it with an error
                // string below.
                msg = "Please hold the puck straight, and try again carefully!";

                if (code == puckSetupNotificationCode_t.NOTE_PUCK_FAST ||
                    code == puckSetupNotificationCode_t.NOTE_CAMERA_SATURATION)
                {
                    // Builds one character per camera from IntParam, highest camera first. With 4
                    // cameras and IntParam 5 (binary 0101), shifts 3, 2, 1, 0 give "0101".
                    // Convert.ToByte throws OverflowException when IntParam is outside 0 to 255.
                    DurianError err = DurianError.DS_DRIVER_HWERROR_CAMSATURATED;
                    DurianParam[] args = new DurianParam[1];
                    string s = "";

                    args[0].aParam = new byte[1];
                    args[0].eType = DurianParamType.DPTByte;
                    args[0].aParam[0] = (System.Convert.ToByte(msgParams.IntParam));

                    for (int i = 0; i < Device.NumCameras; i++)
                    {
                        int shift = Convert.ToInt32(Device.NumCameras - 1 - i);
                        s += (args[0].aParam[0] & (1 << shift)) > 0 ? "1" : "0";
                    }
                    // The cast to uint prints the error as a number, whereas the generic branch
                    // below prints the enum name through Convert.ToString.
                    msg = "PuckSetup Error " + Convert.ToString((uint)err) + "(" + s + ")";
                }
                else if (code != puckSetupNotificationCode_t.NOTE_KEYBOARD)
                {
                    DurianError err = DurianError.DS_DRIVER_HWERROR;
                    DurianParam[] args = new DurianParam[1];
                    msg = "PuckSetup Error " + Convert.ToString(err) + TaskCommon.CreateErrorCode(args, 1);
                }
            }

            FinishTask(currentState, msg);
        }

        /// <summary>
        /// Receives every state change from the driver. Terminal states are handed to a worker and
        /// return at once, without feedback. Other states go to the GUI hook, and unless the
        /// message is a CSV message they may copy calibration results into device settings and then
        /// answer the driver through NWDriver_PuckSetupMsgFeedback.
        /// </summary>
        private void NotifyCallback(puckSetupNotificationCode_t notificationCode, puckSetupState_t state, int progress, float param1, int param2)
        {
            currentState = state;
            PuckSetupNotify setupNotify = new PuckSetupNotify(notificationCode, state, progress, param1, param2);

            switch (state)
            {
                // These four states end the setup path: a new BackgroundWorker finishes the task,
                // so this callback returns without sending feedback to the driver.
                case puckSetupState_t.NOT_INITED:
                case puckSetupState_t.PUCK_SETUP_COMPLETED:
                case puckSetupState_t.PUCK_SETUP_GO:
                case puckSetupState_t.RUNNING:
                    {
                        BackgroundWorker puckSetupWorker = new BackgroundWorker();
                        puckSetupWorker.DoWork += new DoWorkEventHandler(puckSetupWorker_DoWork);
                        puckSetupWorker.RunWorkerAsync(setupNotify);
                    }
                    return;
                default:
                    if (updateGUICallback != null)
                    {
                        // STEP2, STEP6 and STEP7 are not forwarded to the GUI; they are handled
                        // only in the commit switch below.
                        if (state != puckSetupState_t.STEP2 &&
                            state != puckSetupState_t.STEP7 &&
                            state != puckSetupState_t.STEP6)
                            updateGUICallback(notificationCode, state, progress, param1, param2);
                    }
                    break;
            }

            // CSV messages get no feedback reply; the data itself arrives through ExportCallback.
            if (setupNotify.MsgType != puckMessages_t.PUCK_CSV_MSG)
            {
                float[] tmpVar = new float[10];
                float[] tmpPSF = new float[3];
                float[] tmpBL = new float[4];
                short[] dzBounds = new short[6];
                // Short pause before the driver is queried and answered.
                System.Threading.Thread.Sleep(100);

                switch (state)
                {
                    // When bCommitPuckCalib is 1, each camera's ten driver parameters are copied
                    // into its settings node. Index 2 of tmpVar is read but not written.
                    case puckSetupState_t.STEP2:
                        // Update puck setup settings
                        if (settings.bCommitPuckCalib == 1)
                        {
                            for (byte cam = 0; cam < Device.NumCameras; cam++)
                            {
                                DriverInterop.NWDriver_GetCameraParameters(cam, tmpVar);

                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.CAM_POSITION_X, tmpVar[0]);
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.CAM_POSITION_Y, tmpVar[1]);
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.CAM_COEFFICIENT_A, tmpVar[3]);
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.CAM_COEFFICIENT_B, tmpVar[4]);
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.CAM_COEFFICIENT_D, tmpVar[5]);
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.CAM_COEFFICIENT_E, tmpVar[6]);
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.CAM_COEFFICIENT_G, tmpVar[7]);
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.CAM_ROTATION_A, tmpVar[8]);
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.CAM_ROTATION_B, tmpVar[9]);
                            }
                        }
                        // All three commit steps answer false, whether or not anything was
                        // committed.
                        DriverInterop.NWDriver_PuckSetupMsgFeedback(false);
                        break;
                    // When bCommitZaxis is 1, three PSF and four black-level values per camera go
                    // into the camera's Z-axis settings.
                    case puckSetupState_t.STEP6:
                        if (settings.bCommitZaxis == 1)
                        {
                            for (byte cam = 0; cam < Device.NumCameras; cam++)
                            {
                                DriverInterop.NWDriver_GetPSFParameters(cam, tmpPSF);
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.ZAXIS_PSF_COEFFICIENT_A, tmpPSF[0]);
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.ZAXIS_PSF_COEFFICIENT_B, tmpPSF[1]);
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.ZAXIS_PSF_COEFFICIENT_C, tmpPSF[2]);

                                DriverInterop.NWDriver_GetBlackLevelParameters(cam, tmpBL);
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.ZAXIS_NOISE_COEFFICIENT_A, tmpBL[0]);
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.ZAXIS_NOISE_COEFFICIENT_B, tmpBL[1]);
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.ZAXIS_NOISE_COEFFICIENT_C, tmpBL[2]);
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.ZAXIS_NOISE_COEFFICIENT_D, tmpBL[3]);
                            }
                        }
                        DriverInterop.NWDriver_PuckSetupMsgFeedback(false);
                        break;
                    // When bCommitDeadzones is 1, six 16-bit bounds per camera are written in
                    // left, right, top order, low before high.
                    case puckSetupState_t.STEP7:
                        if (settings.bCommitDeadzones == 1)
                        {
                            for (byte cam = 0; cam < Device.NumCameras; cam++)
                            {
                                DriverInterop.NWDriver_GetDeadzones(cam, dzBounds);
                                TouchScreenInterop.NW_SetSetting16(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.DEADZONE_LEFT_LOW, dzBounds[0]);
                                TouchScreenInterop.NW_SetSetting16(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.DEADZONE_LEFT_HIGH, dzBounds[1]);
                                TouchScreenInterop.NW_SetSetting16(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.DEADZONE_RIGHT_LOW, dzBounds[2]);
                                TouchScreenInterop.NW_SetSetting16(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.DEADZONE_RIGHT_HIGH, dzBounds[3]);
                                TouchScreenInterop.NW_SetSetting16(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.DEADZONE_TOP_LOW, dzBounds[4]);
                                TouchScreenInterop.NW_SetSetting16(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.DEADZONE_TOP_HIGH, dzBounds[5]);
                            }
                        }
                        DriverInterop.NWDriver_PuckSetupMsgFeedback(false);
                        break;
                    // The answer here follows the settings flag: true when bZaxisOn is 1,
                    // otherwise false. The deadzone report below does the same with bDeadzonesOn.
                    case puckSetupState_t.PUCK_REPORT_ZAXIS:
                        if (settings.bZaxisOn == 1) DriverInterop.NWDriver_PuckSetupMsgFeedback(true);
                        else DriverInterop.NWDriver_PuckSetupMsgFeedback(false);
                        break;
                    case puckSetupState_t.PUCK_REPORT_DEADZONE:
                        if (settings.bDeadzonesOn == 1) DriverInterop.NWDriver_PuckSetupMsgFeedback(true);
                        else DriverInterop.NWDriver_PuckSetupMsgFeedback(false);
                        break;
                    // Every other non-terminal state is answered true.
                    default:
                        DriverInterop.NWDriver_PuckSetupMsgFeedback(true);
                        break;
                }
            }
        }

        private void LogCallback(string msg)
        {
            Logger.Log("{0}.", new object[] { msg });
        }

        /// <summary>
        /// Collects exported data in memory. A create flag of 1 opens slot numCapturedData with the
        /// file name minus its last four characters, so "raw1.csv" becomes "raw1". Each call
        /// appends msg, and a close flag of 1 moves on to the next slot. WriteCapturedDataToNwzFile
        /// later writes slots 0 to numCapturedData - 1.
        /// </summary>
        private void ExportCallback(byte create, byte close, string fileName, string msg)
        {
            if (create == 1)
            {
                capturedFileNames[numCapturedData] = fileName.Substring(0, fileName.Length - 4);
                capturedData[numCapturedData] = new StringBuilder();
            }
            capturedData[numCapturedData].Append(msg);
            if (close == 1) numCapturedData++;
        }

        public puckSetupState_t CurrentState
        {
            get
            {
                return currentState;
            }
        }

        /// <summary>
        /// Steps must run in this order: connect, refresh settings, register callbacks, build
        /// settings, then save and change the scope state, and only then start the setup. If the
        /// driver setup, the connect or the input-disable step fails, the method returns before
        /// RaiseStartEvent and no completion is raised.
        /// </summary>
        protected override void Execute()
        {
            // The context must provide a Model under "model"; otherwise the cast yields null and
            // this line throws.
            defaultSettings = (Context["model"] as Model).DefaultSettings;
            appSettings = (Context["model"] as Model).AppSettings;
            packageService = Context["package"] as IPackageService;
            // The capture count and abort flag are reset so a rerun of the same task starts clean.
            numCapturedData = 0;
            userAborted = false;

            currentState = puckSetupState_t.NOT_INITED;

            // The delegates are created before the early-return checks, but they are registered
            // with the driver only after the 3-second wait.
            notifyCallback = new PuckSetupNotifyCallback(NotifyCallback);
            logCallback = new PuckSetupLogCallback(LogCallback);
            exportCallback = new PuckSetupExportCallback(ExportCallback);
            if (!DriverInterop.NWDriver_Setup(Device.Id))
            {
                return;
            }
            DriverInterop.NWDriver_SetFwReloadOnConnect(false);

            if (!DriverInterop.NWDriver_Connect(Device.Id))
            {
                return;
            }
            if (!DriverInterop.NWDriver_SetInputDevicesEnabled(false))
            {
                return;
            }
            // Refresh All Settings...
            Device.Settings.RefreshAll();

            // Fixed three-second wait after the refresh, before callbacks are registered.
            System.Threading.Thread.Sleep(3000);

            DriverInterop.NWDriver_SetPuckSetupNotifyCB(notifyCallback);
            DriverInterop.NWDriver_SetPuckSetupLogCallback(logCallback);
            DriverInterop.NWDriver_SetPuckSetupExportCallback(exportCallback);
            // Must run after the callbacks are set and before StartPuckSetup, because it pushes
            // the settings the setup uses and writes the original easyTree snapshot.
            UpdateSettings();
            RaiseStartEvent(-1);

            // The previous R report mode is saved before it is forced on, so CleanUpAndComplete
            // can restore it.
            bOriginalRPacketMode = TouchScreenInterop.NW_IsReportModeOn(Device.Id, ReportMode.rptModeR);
            TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.rptModeR, true);
            bOriginalScopeTypes = new bool[Device.NumCameras, 5];
            // For each of the five scope types, every camera's current flag is saved first, then
            // that type is switched off on all cameras at once.
            for (uint j = 0; j < 5; j++)
            {
                for (uint i = 0; i < Device.NumCameras; i++)
                {
                    bOriginalScopeTypes[i, j] = TouchScreenInterop.NW_GetCamera(Device.Id, i, 0, (ScopeType)(int)j);
                }
                TouchScreenInterop.NW_SetAllCameras(Device.Id, (ScopeType)(int)j, false);
            }
            DriverInterop.NWDriver_StartPuckSetup();
        }

        /// <summary>
        /// userAborted is set first so any FinishTask that runs later reports ABORTED. A screen
        /// capture is saved if one is available, and TaskAborted is raised with null event args.
        /// FinishTask with PUCK_SETUP_ABORT completes the task only when the last driver state was
        /// RAW_3, RAW_2 or NOT_INITED; in any other state this call completes nothing and a later
        /// notification must finish the task.
        /// </summary>
        public override void Abort()
        {
            userAborted = true;
            if (this.OnScreenCapture != null)
            {
                Bitmap bitmap = this.OnScreenCapture();
                if (bitmap != null)
                {
                    this.SaveScreenCapture(bitmap);
                }
            }
            if (this.TaskAborted != null)
            {
                this.TaskAborted(this, null);
            }
            FinishTask(puckSetupState_t.PUCK_SETUP_ABORT, null);
        }

        /// <summary>
        /// Same capture-and-save as in Abort, without changing the task state.
        /// </summary>
        public void SaveDrawScreen()
        {
            if (this.OnScreenCapture != null)
            {
                Bitmap bitmap = this.OnScreenCapture();
                if (bitmap != null)
                {
                    this.SaveScreenCapture(bitmap);
                }
            }
        }

        /// <summary>
        /// Depends on bOriginalScopeTypes having been filled in Execute; it writes each camera's
        /// five saved scope flags back one by one.
        /// </summary>
        private void RestoreOriginalScopeSettings()
        {
            for (uint i = 0; i < Device.NumCameras; i++)
            {
                for (uint j = 0; j < 5; j++)
                {
                    TouchScreenInterop.NW_SetCamera(Device.Id, i, 0, (ScopeType)(int)j, bOriginalScopeTypes[i, j]);
                }
            }
        }

        /// <summary>
        /// Writes the config's panel geometry and each camera's X, Y and rotation R to the device.
        /// It is called only when bCustomisedPanel is true, after the original values have been
        /// read. The camera loop uses settings.nNumOfCameras, which UpdateSettings sets to
        /// Device.NumCameras.
        /// </summary>
        private void SetCustomisedPanelSize()
        {
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.PANEL_WIDTH, settings.uPanelWidth);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.PANEL_HEIGHT, settings.uPanelHeight);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.ACTIVE_AREA_WIDTH, settings.uActiveAreaWidth);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.ACTIVE_AREA_HEIGHT, settings.uActiveAreaHeight);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.ACTIVE_AREA_OFFSET_X, settings.uActiveAreaOffsetX);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.ACTIVE_AREA_OFFSET_Y, settings.uActiveAreaOffsetY);

            for (int cam = 0; cam < settings.nNumOfCameras; cam++)
            {
                TouchScreenInterop.NW_SetSettingF(
                    Device.Id,
                    false,
                    TouchScreenInterop.NW_GetCameraParentNode((uint)cam),
                    ChildNode.CAM_POSITION_X,
                    settings.fCamX[cam]
                    );
                TouchScreenInterop.NW_SetSettingF(
                    Device.Id,
                    false,
                    TouchScreenInterop.NW_GetCameraParentNode((uint)cam),
                    ChildNode.CAM_POSITION_Y,
                    settings.fCamY[cam]
                    );
                TouchScreenInterop.NW_SetSettingF(
                    Device.Id,
                    false,
                    TouchScreenInterop.NW_GetCameraParentNode((uint)cam),
                    ChildNode.CAM_ROTATION_R,
                    settings.fCamR[cam]
                    );
            }
        }

        /// <summary>
        /// Restores the six panel values saved in UpdateSettings. CleanUpAndComplete calls it only
        /// for a customised panel with a FAILED or ABORTED result.
        /// </summary>
        private void ResetOriginalPanelSize()
        {
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.PANEL_WIDTH, usOrgPanelWidth);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.PANEL_HEIGHT, usOrgPanelHeight);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.ACTIVE_AREA_WIDTH, usOrgActiveAreaWidth);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.ACTIVE_AREA_HEIGHT, usOrgActiveAreaHeight);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.ACTIVE_AREA_OFFSET_X, usActiveOffsetX);
            TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.ACTIVE_AREA_OFFSET_Y, usActiveOffsetY);
        }

        /// <summary>
        /// Restores each camera's X, Y and R from the fOrgCam arrays, which UpdateSettings sized to
        /// Device.NumCameras.
        /// </summary>
        private void ResetOriginalCameraPosRot()
        {
            for (int cam = 0; cam < Device.NumCameras; cam++)
            {
                TouchScreenInterop.NW_SetSettingF(
                    Device.Id,
                    false,
                    TouchScreenInterop.NW_GetCameraParentNode((uint)cam),
                    ChildNode.CAM_POSITION_X,
                    fOrgCamX[cam]
                    );
                TouchScreenInterop.NW_SetSettingF(
                    Device.Id,
                    false,
                    TouchScreenInterop.NW_GetCameraParentNode((uint)cam),
                    ChildNode.CAM_POSITION_Y,
                    fOrgCamY[cam]
                    );
                TouchScreenInterop.NW_SetSettingF(
                    Device.Id,
                    false,
                    TouchScreenInterop.NW_GetCameraParentNode((uint)cam),
                    ChildNode.CAM_ROTATION_R,
                    fOrgCamR[cam]
                    );
            }
        }

        /// <summary>
        /// Stores the image as a JPEG package entry built from "PuckSetup" and "jpg" through
        /// CreateAndIncrement. An ObjectDisposedException, as when the package is already closed,
        /// is logged and swallowed; other exceptions propagate.
        /// </summary>
        private void SaveScreenCapture(Bitmap bitmap)
        {
            try
            {
                AbstractFileEntry entry;

                entry = PackageService.CreateAndIncrement("PuckSetup", "jpg", "image/jpeg");
                using (Stream stream = entry.GetStream())
                {
                    bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
            catch (ObjectDisposedException ex)
            {
                Logger.Log("PuckSetupTask - {0}.{1} could not be saved. NWZ file already closed.", new object[]
                {
                    "PuckSetup",
                    "jpg"
                });
                Logger.Log(ex.StackTrace);
            }

        }

        /// <summary>
        /// Maps the state to a task result, and does nothing once the task is no longer running, so
        /// only the first call that completes the task takes effect. RAW_1 to RAW_3 fail as
        /// cancelled. RUNNING and GO fail and save the snapshot and captured data, unless the user
        /// aborted. COMPLETED passes and saves them only in advanced mode. ABORT completes only in
        /// the states listed below. Any other state fails.
        /// </summary>
        public void FinishTask(puckSetupState_t cStatus, string errorMsg)
        {
            if (IsRunning)
            {
                switch (cStatus)
                {
                    case puckSetupState_t.RAW_3:
                    case puckSetupState_t.RAW_2:
                    case puckSetupState_t.RAW_1:
                        // The caller's message is replaced with a fixed text for these three
                        // states.
                        CleanUpAndComplete(TaskResult.FAILED, "Cancelled while collecting data.");
                        break;
                    case puckSetupState_t.RUNNING:
                    case puckSetupState_t.PUCK_SETUP_GO:
                        if (userAborted)
                        {
                            CleanUpAndComplete(TaskResult.ABORTED, errorMsg);
                            break;
                        }
                        else
                        {
                            // On failure the original settings snapshot and every closed CSV
                            // capture are copied into the package, since CleanUpAndComplete then
                            // deletes the snapshot file.
                            WriteFileToNwzFile(strOutputSettingsFile, "original", "easyTree", "text/xml");
                            WriteCapturedDataToNwzFile();
                            CleanUpAndComplete(TaskResult.FAILED, errorMsg);
                            break;
                        }
                    case puckSetupState_t.PUCK_SETUP_COMPLETED:
                        if (userAborted)
                        {
                            CleanUpAndComplete(TaskResult.ABORTED, errorMsg);
                            break;
                        }
                        else
                        {
                            // A passed run keeps the snapshot and captures only when bAdvancedMode
                            // is 1 or more.
                            if (settings.bAdvancedMode >= 1)
                            {
                                WriteFileToNwzFile(strOutputSettingsFile, "original", "easyTree", "text/xml");
                                WriteCapturedDataToNwzFile();
                            }
                            CleanUpAndComplete(TaskResult.PASSED, null);
                            break;
                        }

                    case puckSetupState_t.PUCK_SETUP_ABORT:
                        // RAW_1 is not in this list, so an abort while the last state is RAW_1
                        // leaves the task running.
                        if (currentState == puckSetupState_t.RAW_3 ||
                            currentState == puckSetupState_t.RAW_2 ||
                            currentState == puckSetupState_t.NOT_INITED)
                        {
                            CleanUpAndComplete(TaskResult.ABORTED, errorMsg);
                        }
                        break;
                    default:
                        CleanUpAndComplete(TaskResult.FAILED, errorMsg);
                        break;
                }
            }
        }

        /// <summary>
        /// Tears down in a fixed order: temporary file, panel and cameras if needed, R report mode,
        /// puck setup mode, callback fields, scope flags, and last the completed event. On PASSED
        /// the customised panel and camera values stay on the device.
        /// </summary>
        private void CleanUpAndComplete(TaskResult result, string msg)
        {
            if (File.Exists(strOutputSettingsFile))
                File.Delete(strOutputSettingsFile);
            if (bCustomisedPanel && (result == TaskResult.FAILED || result == TaskResult.ABORTED))
            {
                this.ResetOriginalCameraPosRot();
                this.ResetOriginalPanelSize();
            }
            TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.rptModeR, bOriginalRPacketMode);
            Device.SetPuckSetupMode(false, null);
            ClearCallbacks();
            RestoreOriginalScopeSettings();
            RaiseCompletedEvent(result, msg);
        }

        /// <summary>
        /// Copies a file into a new package entry. A missing file is skipped without a log entry,
        /// and an ObjectDisposedException is logged and swallowed.
        /// </summary>
        private void WriteFileToNwzFile(string inputFile, string name, string extension, string mediaType)
        {
            if (File.Exists(inputFile))
            {
                try
                {
                    AbstractFileEntry entry = PackageService.CreateAndIncrement(name, extension, mediaType);
                    using (Stream stream = entry.GetStream())
                    {
                        using (FileStream file = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
                        {
                            DriverPuckSetupTask.CopyStream(file, stream);
                        }
                    }
                }
                catch (ObjectDisposedException ex)
                {
                    Logger.Log("PuckSetupTask - {0}.{1} could not be saved. NWZ file already closed.", new object[]
                    {
                        name,
                        extension
                    });
                    Logger.Log(ex.StackTrace);
                }

            }
        }

        /// <summary>
        /// Writes each closed capture slot as a "csv" entry named after its base file name. A
        /// disposed package is logged per slot and the loop moves on to the next slot.
        /// </summary>
        private void WriteCapturedDataToNwzFile()
        {
            for (int i = 0; i < numCapturedData; i++)
            {
                try
                {
                    AbstractFileEntry entry = PackageService.CreateAndIncrement(capturedFileNames[i], "csv", "text/plain");
                    using (StreamWriter stream = new StreamWriter(entry.GetStream()))
                    {
                        stream.Write(capturedData[i]);
                    }
                }
                catch (ObjectDisposedException ex)
                {
                    Logger.Log("DriverPuckSetup - {0}.{1} could not be saved. NWZ file already closed.", new object[]
                    {
                        capturedFileNames[i],
                        "csv"
                    });
                    Logger.Log(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Copies in 4 KB chunks until Read returns 0. The streams are left open for the caller's
        /// using blocks to close.
        /// </summary>
        private static void CopyStream(Stream input, Stream output)
        {
            byte[] bytes = new byte[4096];
            int count;
            while ((count = input.Read(bytes, 0, bytes.Length)) > 0)
            {
                output.Write(bytes, 0, count);
            }
        }

        /// <summary>
        /// Builds the settings in layers: driver values, then the context camera mask, then
        /// config-file overrides, then values read from the device, then the panel geometry.
        /// Finally it pushes the result to the driver and saves an easyTree snapshot. It also saves
        /// the original panel and camera values that the Reset methods restore.
        /// </summary>
        private void UpdateSettings()
        {
            settings = new PuckSetupSettings();

            // The buffer size is taken from the marshalled struct and passed both to the get call
            // and to the final set call.
            uint cbData = Convert.ToUInt32(Marshal.SizeOf(settings));
            ushort orgWidth = 0;
            ushort orgHeight = 0;

            DriverInterop.NWDriver_PuckSetupGetSettings(ref settings, ref cbData);

            // Driver panel size kept to detect whether the config file changed it.
            orgWidth = settings.uPanelWidth;
            orgHeight = settings.uPanelHeight;

            // Update camera mask with the value from AppSettings
            if (Context.CamMask != 0)
            {
                settings.uCamMask = Context.CamMask;
            }

            // Update settings from the config file
            settings = (PuckSetupSettings)TaskCommon.UpdateSettingsFromFile(
                settings,
                appSettings,
                Logger,
                name);

            // The camera count always comes from the device, whatever the driver or config
            // supplied.
            settings.nNumOfCameras = (byte)Device.NumCameras;

            bCustomisedPanel = false;
            // Example: the driver reports width 1920 and the config sets 2000. The panel counts as
            // customised only if all four active-area values are non-zero. If any is zero, both
            // messages are logged and the panel geometry from the default settings is used.
            if (settings.uPanelWidth != orgWidth || settings.uPanelHeight != orgHeight)
            {
                // Customised panel dimension found, but doesn't have all the required overrides.

                bool bComplete = true;
                if (settings.uActiveAreaOffsetX == 0)
                    bComplete = false;
                if (settings.uActiveAreaOffsetY == 0)
                    bComplete = false;
                if (settings.uActiveAreaHeight == 0)
                    bComplete = false;
                if (settings.uActiveAreaWidth == 0)
                    bComplete = false;

                if (bComplete == false)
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

            TouchScreenInterop.NW_GetSetting8(Device.Id, false, ParentNode.COMMAND, ChildNode.CMD_OPERATE_NITRO_PHYSICALLY, out settings.bNitroEnabled);

            // Read after the config merge but before SetCustomisedPanelSize writes anything, so
            // these are the device's own values from before the run.
            TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.PANEL_WIDTH, out usOrgPanelWidth);
            TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.PANEL_HEIGHT, out usOrgPanelHeight);
            TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.ACTIVE_AREA_WIDTH, out usOrgActiveAreaWidth);
            TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.ACTIVE_AREA_HEIGHT, out usOrgActiveAreaHeight);
            TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.ACTIVE_AREA_OFFSET_X, out usActiveOffsetX);
            TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.PANEL, ChildNode.ACTIVE_AREA_OFFSET_Y, out usActiveOffsetY);

            fOrgCamX = new float[Device.NumCameras];
            fOrgCamY = new float[Device.NumCameras];
            fOrgCamR = new float[Device.NumCameras];
            for (uint cam = 0; cam < Device.NumCameras; cam++)
            {
                TouchScreenInterop.NW_GetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.CAM_POSITION_X, out fOrgCamX[cam]);
                TouchScreenInterop.NW_GetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.CAM_POSITION_Y, out fOrgCamY[cam]);
                TouchScreenInterop.NW_GetSettingF(Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(cam), ChildNode.CAM_ROTATION_R, out fOrgCamR[cam]);
            }

            // In puck mode 0 the seven values come from the device and are scaled by a factor that
            // grows by 512 per step: A is kept as read, B is multiplied by 512, D by 512², and so
            // on up to ROTATION_B by 512⁶. A B value of 0.5 becomes 256. Any other puck mode uses
            // fDefaultCoeffs for every camera.
            fCamCoeffs = new float[Device.NumCameras, 7];
            for (uint cam = 0; cam < Device.NumCameras; cam++)
            {
                if (settings.bPuckMode == 0)
                {
                    float multiplier = 1.0f;
                    // hard coded multiplier*512:
                    TouchScreenInterop.NW_GetSettingF(
                        Device.Id,
                        false,
                        TouchScreenInterop.NW_GetCameraParentNode(cam),
                        ChildNode.CAM_COEFFICIENT_A,
                        out settings.fCamCoeffs[cam * 7 + 0]);
                    fCamCoeffs[cam, 0] = settings.fCamCoeffs[cam * 7 + 0];
                    multiplier = multiplier * 512;

                    TouchScreenInterop.NW_GetSettingF(
                        Device.Id,
                        false,
                        TouchScreenInterop.NW_GetCameraParentNode(cam),
                        ChildNode.CAM_COEFFICIENT_B,
                        out settings.fCamCoeffs[cam * 7 + 1]);
                    settings.fCamCoeffs[cam * 7 + 1] *= multiplier;
                    fCamCoeffs[cam, 1] = settings.fCamCoeffs[cam * 7 + 1];
                    multiplier = multiplier * 512;

                    TouchScreenInterop.NW_GetSettingF(
                        Device.Id,
                        false,
                        TouchScreenInterop.NW_GetCameraParentNode(cam),
                        ChildNode.CAM_COEFFICIENT_D,
                        out settings.fCamCoeffs[cam * 7 + 2]);
                    settings.fCamCoeffs[cam * 7 + 2] *= multiplier;
                    fCamCoeffs[cam, 2] = settings.fCamCoeffs[cam * 7 + 2];
                    multiplier = multiplier * 512;

                    TouchScreenInterop.NW_GetSettingF(
                        Device.Id,
                        false,
                        TouchScreenInterop.NW_GetCameraParentNode(cam),
                        ChildNode.CAM_COEFFICIENT_E,
                        out settings.fCamCoeffs[cam * 7 + 3]);
                    settings.fCamCoeffs[cam * 7 + 3] *= multiplier;
                    fCamCoeffs[cam, 3] = settings.fCamCoeffs[cam * 7 + 3];
                    multiplier = multiplier * 512;

                    TouchScreenInterop.NW_GetSettingF(
                        Device.Id,
                        false,
                        TouchScreenInterop.NW_GetCameraParentNode(cam),
                        ChildNode.CAM_COEFFICIENT_G,
                        out settings.fCamCoeffs[cam * 7 + 4]);
                    settings.fCamCoeffs[cam * 7 + 4] *= multiplier;
                    fCamCoeffs[cam, 4] = settings.fCamCoeffs[cam * 7 + 4];
                    multiplier = multiplier * 512;

                    TouchScreenInterop.NW_GetSettingF(
                        Device.Id,
                        false,
                        TouchScreenInterop.NW_GetCameraParentNode(cam),
                        ChildNode.CAM_ROTATION_A,
                        out settings.fCamCoeffs[cam * 7 + 5]);
                    settings.fCamCoeffs[cam * 7 + 5] *= multiplier;
                    fCamCoeffs[cam, 5] = settings.fCamCoeffs[cam * 7 + 5];
                    multiplier = multiplier * 512;

                    TouchScreenInterop.NW_GetSettingF(
                        Device.Id,
                        false,
                        TouchScreenInterop.NW_GetCameraParentNode(cam),
                        ChildNode.CAM_ROTATION_B,
                        out settings.fCamCoeffs[cam * 7 + 6]);
                    settings.fCamCoeffs[cam * 7 + 6] *= multiplier;
                    fCamCoeffs[cam, 6] = settings.fCamCoeffs[cam * 7 + 6];
                }
                else
                {
                    fCamCoeffs[cam,0] = fDefaultCoeffs[0];
                    settings.fCamCoeffs[cam * 7 + 0] = fDefaultCoeffs[0];
                    fCamCoeffs[cam,1] = fDefaultCoeffs[1];
                    settings.fCamCoeffs[cam * 7 + 1] = fDefaultCoeffs[1];
                    fCamCoeffs[cam,2] = fDefaultCoeffs[2];
                    settings.fCamCoeffs[cam * 7 + 2] = fDefaultCoeffs[2];
                    fCamCoeffs[cam,3] = fDefaultCoeffs[3];
                    settings.fCamCoeffs[cam * 7 + 3] = fDefaultCoeffs[3];
                    fCamCoeffs[cam,4] = fDefaultCoeffs[4];
                    settings.fCamCoeffs[cam * 7 + 4] = fDefaultCoeffs[4];
                    fCamCoeffs[cam,5] = fDefaultCoeffs[5];
                    settings.fCamCoeffs[cam * 7 + 5] = fDefaultCoeffs[5];
                    fCamCoeffs[cam,6] = fDefaultCoeffs[6];
                    settings.fCamCoeffs[cam * 7 + 6] = fDefaultCoeffs[6];
                }
            }

            // A customised panel is written to the device. Otherwise the settings take the panel
            // and per-camera values from the default settings, keyed DEVICE.PANEL.* and
            // DEVICE.CAM<n>.X, Y and R.
            if (bCustomisedPanel)
            {
                //1. update all settings in DSP first
                this.SetCustomisedPanelSize();
            }
            else
            {
                settings.uPanelWidth = (ushort)defaultSettings["DEVICE.PANEL.X"].Value;
                settings.uPanelHeight = (ushort)defaultSettings["DEVICE.PANEL.Y"].Value;
                settings.uActiveAreaWidth = (ushort)defaultSettings["DEVICE.PANEL.ACTIVEAREAX"].Value;
                settings.uActiveAreaHeight = (ushort)defaultSettings["DEVICE.PANEL.ACTIVEAREAY"].Value;
                settings.uActiveAreaOffsetX = (ushort)defaultSettings["DEVICE.PANEL.ACTIVEOFFSETX"].Value;
                settings.uActiveAreaOffsetY = (ushort)defaultSettings["DEVICE.PANEL.ACTIVEOFFSETY"].Value;

                for (uint cam = 0; cam < Device.NumCameras; cam++)
                {
                    settings.fCamX[cam] = (float)defaultSettings["DEVICE.CAM" + cam + ".X"].Value;
                    settings.fCamY[cam] = (float)defaultSettings["DEVICE.CAM" + cam + ".Y"].Value;
                    settings.fCamR[cam] = (float)defaultSettings["DEVICE.CAM" + cam + ".R"].Value;
                }
            }

            // Get the screen diameter         
            settings.dScreenDiameter = Math.Sqrt(Math.Pow(settings.uPanelWidth, 2) + Math.Pow(settings.uPanelHeight, 2));

            // Sends the finished settings to the driver before the setup starts.
            DriverInterop.NWDriver_PuckSetupSetSettings(Device.Id, ref settings, cbData);

            Directory.CreateDirectory(TaskCommon.FileOutputPath);
            strOutputSettingsFile = Path.Combine(TaskCommon.FileOutputPath, "original.easyTree");
            // Snapshot of the device settings at this point. FinishTask may store it in the
            // package as "original", and CleanUpAndComplete deletes the file.
            TouchScreenInterop.NW_SaveSettingsEasyTreeXML(Device.Id, false, strOutputSettingsFile);
        }
    }
}
