// Stands in for the controller board's native driver library (Durian.Interop.Driver, DrawTest, PuckSetup and the on-board algorithm modules): a managed simulation, see Durian/SimulatedDevice.cs (raster images: Durian/SimulatedScopes.cs).
// The algorithm modules run as SimulatedModules.cs says (the draw test: SimulatedDrawTest.cs; the driver's puck setup:
// SimulatedDriverPuckSetup.cs; the other puck setup: SimulatedTouches.cs).
using System;
using System.Text;
using System.Runtime.InteropServices;
using TS = Durian.Interop.TouchScreen;
using DPS = Durian.Interop.Driver.PuckSetup;
using Cal = Durian.Interop.Calibration;
using Durian.Simulation;

namespace Durian.Interop.Driver
{
    public static class DriverInterop
    {
        public static bool NWDriver_IsDriverLoaded() { return true; }
        public static bool NWDriver_Setup(uint deviceId) { return true; }
        public static bool NWDriver_Unload(bool b) { return true; }
        public static bool NWDriver_Connect(uint deviceId) { return true; }
        public static bool NWDriver_Disconnect() { return true; }
        public static bool NWDriver_SetDevicePath(uint deviceId, StringBuilder path) { return true; }
        public static bool NWDriver_SetFwReloadOnConnect(bool on) { return true; }
        public static bool NWDriver_SetInputDevicesEnabled(bool on) { return true; }
        public static bool NWDriver_SetRasterSave(uint deviceId, string path) { return true; }
        public static bool NWDriver_SetRasterCount(int count) { Simulation.SimulatedDevice.RasterCount = count; if (count != 0) Simulation.SimulatedDevice.Instance.StartFrames(); return true; }
        public static bool NWDriver_SetRasterImageCallback(RasterImageCallback cb, IntPtr param) { Simulation.SimulatedDevice.RasterParam = param; Simulation.SimulatedDevice.RasterCallback = cb; return true; }
        public static bool NWDriver_SetPuckSetupNotifyCB(DPS.PuckSetupNotifyCallback cb) { return SimulatedDriverPuckSetup.SetNotify(cb); }
        public static bool NWDriver_SetPuckSetupLogCallback(DPS.PuckSetupLogCallback cb) { return SimulatedDriverPuckSetup.SetLog(cb); }
        public static bool NWDriver_SetPuckSetupExportCallback(DPS.PuckSetupExportCallback cb) { return SimulatedDriverPuckSetup.SetExport(cb); }
        public static bool NWDriver_PuckSetupGetSettings(ref DPS.PuckSetupSettings s, ref uint size) { return SimulatedDriverPuckSetup.GetSettings(ref s, ref size); }
        public static bool NWDriver_PuckSetupSetSettings(uint deviceId, ref DPS.PuckSetupSettings s, uint size) { return SimulatedDriverPuckSetup.SetSettings(deviceId); }
        public static bool NWDriver_StartPuckSetup() { return SimulatedDriverPuckSetup.Start(); }
        public static bool NWDriver_PuckSetupMsgFeedback(bool ok) { return SimulatedDriverPuckSetup.Feedback(); }
        public static bool NWDriver_GetCameraParameters(byte camera, float[] values) { return SimulatedDriverPuckSetup.CameraParameters(camera, values); }
        public static bool NWDriver_GetPSFParameters(byte camera, float[] values) { return SimulatedDriverPuckSetup.PSFParameters(camera, values); }
        public static bool NWDriver_GetBlackLevelParameters(byte camera, float[] values) { return SimulatedDriverPuckSetup.BlackLevelParameters(camera, values); }
        public static bool NWDriver_GetDeadzones(byte camera, short[] bounds) { return SimulatedDriverPuckSetup.Deadzones(camera, bounds); }
        public static bool NWDriver_GetCameraCoverage(byte camera, float[] angle, float[] mask, short[] measType, ref byte numMeas) { return true; }
        public static bool NWDriver_GetScreenCoverage(float[] mask, short[] measType, ref byte rows, ref byte cols) { return true; }
    }
    public delegate void RasterImageCallback(uint instance, IntPtr param, byte camera, bool backlit, bool complete, IntPtr pix, uint width, uint height);
}

namespace Durian.Interop.Driver.PuckSetup
{
    public delegate void PuckSetupNotifyCallback(puckSetupNotificationCode_t code, puckSetupState_t state, int progress, float param1, int param2);
    public delegate void PuckSetupLogCallback(string msg);
    public delegate void PuckSetupExportCallback(byte create, byte close, string fileName, string msg);
    public enum puckSetupState_t { NOT_INITED, RAW_1, RAW_2, RAW_3, STEP2, STEP6, STEP7, PUCK_REPORT_ZAXIS, PUCK_REPORT_DEADZONE, PUCK_STATE_IDLE, PUCK_STATE_CALIB, PUCK_STATE_CONT_CALIB, PUCK_SETUP_GO, RUNNING, PUCK_SETUP_COMPLETED, PUCK_SETUP_ABORT }   // only distinctness matters
    public enum puckSetupNotificationCode_t { NOTE_NONE, NOTE_CAMERA_SATURATION, NOTE_KEYBOARD, NOTE_PUCK_FAST }   // NOTE_NONE (name free): a plain state change
    public enum puckMessages_t { PUCK_NOTIFY_MSG, PUCK_CSV_MSG }   // PUCK_NOTIFY_MSG (name free): a notification, which the host answers with feedback
    public class PuckSetupNotify
    {
        public PuckSetupNotify(puckSetupNotificationCode_t code, puckSetupState_t state, int progress, float param1, int param2) { Code = code; IntParam = param2; }
        public puckSetupNotificationCode_t Code { get; set; }
        public int IntParam { get; set; }
        public puckMessages_t MsgType { get; set; }
        public static string GetPuckSetupNotificationMsg(puckSetupNotificationCode_t code, float param1, int param2)
        {
            switch (code)
            {
                case puckSetupNotificationCode_t.NOTE_CAMERA_SATURATION: return String.Format("Cameras saturated (mask 0x{0:X})", param2);
                case puckSetupNotificationCode_t.NOTE_KEYBOARD: return "Key pressed";
                case puckSetupNotificationCode_t.NOTE_PUCK_FAST: return "The puck moved too fast";
                default: return "Move the puck over the screen";
            }
        }
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct PuckSetupSettings      // driver flavour; distinct from Durian.Interop.PuckSetup.PuckSetupSettings
    {
        public byte bPuckMode, bAdvancedMode, bCommitPuckCalib, bCommitZaxis, bCommitDeadzones, bZaxisOn, bDeadzonesOn; // compared with 0/1/2
        public byte bNitroEnabled;       // passed as `out` to NW_GetSetting8 -> must be exactly byte (or sbyte)
        public byte uCamMask;            // assigned from ExecutionContext.CamMask (byte)
        public byte nNumOfCameras;       // assigned (byte)Device.NumCameras
        public byte uNumOfAngleBin, uNumOfColBin, uNumOfRowBin;   // used in int arithmetic: not uint
        public ushort uPanelWidth, uPanelHeight, uActiveAreaWidth, uActiveAreaHeight, uActiveAreaOffsetX, uActiveAreaOffsetY; // ushort (assigned to ushort, passed to NW_SetSetting16)
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]  public float[] fCamX, fCamY, fCamR;   // >= NumCameras; GetSettings must allocate
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 42)] public float[] fCamCoeffs;          // >= 7*NumCameras (index cam*7+k); `out` element of NW_GetSettingF
        public double dScreenDiameter, dRadius;
    }
}

namespace Durian.Interop.DrawTest
{
    public static class DrawTestInterop
    {
        private static readonly SimulatedModule module = new SimulatedModule("DrawTest");
        public static bool NWDrawTest_SetOnConsoleCallback(TS.MessageCallback cb) { return module.SetConsole(cb); }
        public static bool NWDrawTest_SetOnDebugCallback(TS.MessageCallback cb) { return module.SetDebug(cb); }
        public static bool NWDrawTest_SetOnFileCallback(TS.FileCallback cb) { return module.SetFile(cb); }
        public static bool NWDrawTest_SetOnExceptionCallback(ExceptionCallback cb) { return module.SetException(cb); }
        public static bool NWDrawTest_GetSettings(ref DrawTestSettings s, ref uint size) { return module.GetSettings(ref s, ref size, SimulatedDrawTest.Defaults); }
        public static bool NWDrawTest_SetSettings(ref DrawTestSettings s, uint size) { return module.SetSettings(s); }
        private static DrawTestModeCallback modeCallback;
        public static bool NWDrawTest_Start(uint deviceId, DrawTestFunnelStatusCallback a, DrawTestCornerStatusCallback b, DrawTestModeCallback c,
            DrawTestAngleOffsetCallback d, DrawTestDeltaCallback e, DrawTestMsgCallback f, DrawTestLineCallback g, DrawTestClearCallback h, DrawTestCompleteCallback i)
        {
            SimulatedDevice device = SimulatedDevice.Get(deviceId);
            if (device == null)
                return false;
            modeCallback = c;
            SimulatedDrawTest test = new SimulatedDrawTest(device, module.Settings(SimulatedDrawTest.Defaults), a, h);
            device.DrawTest = test;
            return module.Start(deviceId, (id, error, buffer, size) => i(id, error, buffer, size), run => test.Run(run, f));
        }
        public static bool NWDrawTest_End(uint deviceId) { return module.End(deviceId, (uint)TouchScreenError.TS_ABORTED); }
        public static bool NWDrawTest_ChangeMode(uint deviceId, DrawTestMode mode)
        {
            ModuleRun run = module.Running(deviceId);
            if (run == null)
                return false;
            run.State = (int)mode;
            DrawTestModeCallback cb = modeCallback;
            Dispatcher.Post(() => cb(deviceId, mode));
            return true;
        }
        public static DrawTestMode NWDrawTest_GetMode(uint deviceId) { ModuleRun run = module.Running(deviceId); return run == null ? DrawTestMode.ADJUST_MODE : (DrawTestMode)run.State; }
        public static bool NWDrawTest_CheckIfPass(uint deviceId) { SimulatedDrawTest test = Test(deviceId); return test != null && test.Passes; }
        public static bool NWDrawTest_Clear(uint deviceId) { SimulatedDrawTest test = Test(deviceId); if (test != null) test.Clear(false); return test != null; }
        public static bool NWDrawTest_Reset(uint deviceId) { SimulatedDrawTest test = Test(deviceId); if (test != null) test.Clear(true); return test != null; }
        public static float NWDrawTest_GetRotation(uint deviceId, int corner) { SimulatedDrawTest test = Test(deviceId); return test == null ? 0 : test.Rotation(corner); }
        public static bool NWDrawTest_Rotate(uint deviceId, int corner, bool clockwise) { SimulatedDrawTest test = Test(deviceId); if (test != null) test.Rotate(corner, clockwise); return test != null; }
        public static bool NWDrawTest_SetBypass(uint deviceId, bool on) { SimulatedDrawTest test = Test(deviceId); if (test != null) test.Bypass = on; return test != null; }
        public static bool NWDrawTest_StartCalibration(uint deviceId) { return true; }

        /// <summary>
        /// The running draw test of the device, or null.
        /// </summary>
        private static SimulatedDrawTest Test(uint deviceId)
        {
            return module.Running(deviceId) == null ? null : SimulatedDevice.Get(deviceId).DrawTest;
        }
    }
    public struct DrawTestSettings { public bool bConfirm, bToTop, bTopCornerCheck; public double dBottomCornerSizeMultiplier; public float fBottomSpec, fFunnelExtensible, fFunnelHeight1, fFunnelWidth1, fFunnelWidth2, fFunnelWidth3, fFunnelWidthLower, fSideSpec; public ushort nActiveAreaX, nActiveAreaY; public uint nBottomCornerSizeX, nBottomCornerSizeY, nCentreFilter, nMask, nMaxRegressionY, nMinRegressionY, nTopCornerCheckSize, nTopOffset; }
    public enum DrawTestState { DRAW_TEST_STATE_CORRECT, DRAW_TEST_STATE_FINISH, DRAW_TEST_STATE_INCORRECT }
    public enum DrawTestMode { ADJUST_MODE = 0, TEST_MODE = 1, FINISH_MODE = 2, RESTORE_MODE = 3 }   // DrawTestPanel iterates i++ from ADJUST_MODE over 4 buttons in this order
    public enum DrawTestCorner { DRAW_TEST_CORNER_BOT_LEFT, DRAW_TEST_CORNER_BOT_RIGHT, DRAW_TEST_CORNER_TOP_LEFT, DRAW_TEST_CORNER_TOP_RIGHT }
    public delegate void DrawTestFunnelStatusCallback(uint deviceId, uint funnel, DrawTestState funnelStatus, DrawTestState countStatus);
    public delegate void DrawTestCornerStatusCallback(uint deviceId, DrawTestCorner corner, DrawTestState state);
    public delegate void DrawTestModeCallback(uint deviceId, DrawTestMode mode);
    public delegate void DrawTestAngleOffsetCallback(uint deviceId, float[] angleOffset);
    public delegate void DrawTestDeltaCallback(uint deviceId, float[] delta);
    public delegate void DrawTestMsgCallback(uint deviceId, IntPtr msgPtr, int length);
    public delegate void DrawTestLineCallback(uint deviceId, float x1, float y1, float x2, float y2, IntPtr textPtr, int length);
    public delegate void DrawTestClearCallback(uint deviceId);
    public delegate void DrawTestCompleteCallback(uint deviceId, uint error, TS.DurianParam[] errorBuffer, uint errorBufferSize);
    public delegate void ExceptionCallback(uint deviceId, uint error, TS.DurianParam[] errorBuffer, uint errorBufferSize);
}

namespace Durian.Interop.PuckSetup
{
    public static class PuckSetupInterop
    {
        public static bool NWPuckSetup_SetOnConsoleCallback(TS.MessageCallback cb) { return true; }
        public static bool NWPuckSetup_SetOnDebugCallback(TS.MessageCallback cb) { return true; }
        public static bool NWPuckSetup_SetOnFileCallback(TS.FileCallback cb) { return true; }
        public static bool NWPuckSetup_SetNotificationCallback(NWPuckSetupNotification cb) { Simulation.SimulatedDevice.Instance.PuckNotification = cb; return true; }
        public static bool NWPuckSetup_GetSettings(ref PuckSetupSettings s, ref uint size) { s = Simulation.SimulatedDevice.Instance.PuckSettings; s.fCamX = (float[])s.fCamX.Clone(); s.fCamY = (float[])s.fCamY.Clone(); s.fCamR = (float[])s.fCamR.Clone(); s.fCamCoeffs = (float[])s.fCamCoeffs.Clone(); return true; }
        public static bool NWPuckSetup_SetSettings(uint deviceId, ref PuckSetupSettings s, uint size) { Simulation.SimulatedDevice d = Simulation.SimulatedDevice.Get(deviceId); if (d == null) return false; d.PuckSettings = s; return true; }
        public static PUCK_MSG_CODE NWPuckSetup_Restart(uint deviceId) { Simulation.SimulatedDevice d = Simulation.SimulatedDevice.Get(deviceId); return d == null ? PUCK_MSG_CODE.PUCK_MSG_NONE : d.RestartPuckSetup(); }
        public static PUCK_MSG_CODE NWPuckSetup_Process(uint deviceId, uint camera, uint timestamp, uint touchCount, float leadingEdge, float trailingEdge, out PUCK_ERR_CODE err) { Simulation.SimulatedDevice d = Simulation.SimulatedDevice.Get(deviceId); err = PUCK_ERR_CODE.LinearisationFailed; return d == null ? PUCK_MSG_CODE.PUCK_MSG_NONE : d.ProcessPuck(camera, timestamp, touchCount, leadingEdge, trailingEdge, out err); }
        public static ushort NWPuckSetup_GetCameraSampleCount(byte camera, byte bin) { return Simulation.SimulatedDevice.Instance.PuckCameraSamples(camera, bin); }
        public static ushort NWPuckSetup_GetScreenSampleCount(byte row, byte col) { return Simulation.SimulatedDevice.Instance.PuckScreenSamples(row, col); }
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct PuckSetupSettings      // non-driver flavour
    {
        public byte bPuckMode, bFullPuckSetup, bAdvancedMode, bDirectionMode;   // compared with 0/1 and (int)PuckSetupMode.X
        public byte bNitroEnabled;       // `out` arg of NW_GetSetting8 -> byte
        public byte uPuckTrigger;        // passed to NW_SetSetting8 -> byte
        public byte nNumOfCameras;       // assigned (byte)Device.NumCameras
        public byte uNumOfAngleBin, uNumOfColBin, uNumOfRowBin;   // int arithmetic: not uint
        public uint uMaxSensors;         // Array.Resize(ref fCamX, (int)uMaxSensors): must be >= NumCameras
        public ushort uMinEdgesPerBin, uMinSamplesPerGrid;        // compared with NWPuckSetup_Get*SampleCount()
        public ushort uPanelWidth, uPanelHeight, uActiveAreaWidth, uActiveAreaHeight, uActiveAreaOffsetX, uActiveAreaOffsetY;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]  public float[] fCamX, fCamY, fCamR;   // read for i < NumCameras; Array.Resize'd
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 42)] public float[] fCamCoeffs;
        public double dScreenDiameter, dRadius;
    }
    public enum PuckSetupMode { Standard = 0, Advanced = 1, DirectionOff = 0 }   // compared via (int) with byte fields; only Advanced and DirectionOff are used
    public enum PUCK_MSG_CODE
    {
        PUCK_MSG_NONE = 0,                                   // name free: "still collecting" value returned by Restart/Process
        PUCK_MSG_CMD_MODE_PAUSE = 1, PUCK_MSG_CMD_MODE_CANCEL = 2, PUCK_MSG_FINISH_FAIL_FEEDBACK = 3,
        PUCK_MSG_FINISH_COMPLETE = 4, PUCK_MSG_SAVE_AND_CANCEL = 5,
        // aliases used by PuckSetupPanel; the panel hands them to PuckSetupTask.FinishTask, whose switch uses the PUCK_MSG_* names
        Complete = PUCK_MSG_FINISH_COMPLETE, Error = PUCK_MSG_FINISH_FAIL_FEEDBACK, Cancelled = PUCK_MSG_CMD_MODE_CANCEL
    }
    public enum PUCK_ERR_CODE { LinearisationFailed, TooManyOutliers }
    public delegate void NWPuckSetupNotification(string msg, int progress);
    public class PuckSetupHandler
    {
        private readonly PuckSetupSettings settings;
        public PuckSetupHandler(PuckSetupSettings s, uint numCameras, float[,] camPos, float[,] camCoeffs, ushort[,] apert, ushort[,,] deadzones) { settings = s; NumberOfEdges = new uint[numCameras]; RawEdges = new float[numCameras, 6, 2]; }
        /// <summary>
        /// The direction of the camera's ray to a raw edge, as the stand-in's puck setup triangulates it (SimulatedTouches.cs).
        /// </summary>
        public double ConvertRawMeasToAngles(uint camera, double raw) { return SimulatedDevice.PuckEdgeAngle(settings, (uint)NumberOfEdges.Length, camera, raw); }
        /// <summary>
        /// Keeps a camera's edges for the panel to draw.
        /// </summary>
        public bool ProcessEdge(int camera, int touchCount, float[] leading, float[] trailing) { if (camera >= NumberOfEdges.Length) return false; NumberOfEdges[camera] = (uint)Math.Min(touchCount, 6); for (int i = 0; i < NumberOfEdges[camera]; i++) { RawEdges[camera, i, 0] = leading[i]; RawEdges[camera, i, 1] = trailing[i]; } return true; }
        public uint[] NumberOfEdges;
        public float[,,] RawEdges;
        public void ResetEdge() { Array.Clear(NumberOfEdges, 0, NumberOfEdges.Length); }
        public PuckTouch Touch;
    }
    public class PuckTouch
    {
        public System.Drawing.PointF Center;
        public float Radius;
    }
}

namespace Durian.Interop.Linearise
{
    public static class LineariseInterop
    {
        private static readonly SimulatedModule module = new SimulatedModule("Linearise");
        public static bool NWLinearise_SetOnConsoleCallback(TS.MessageCallback cb) { return module.SetConsole(cb); }
        public static bool NWLinearise_SetOnDebugCallback(TS.MessageCallback cb) { return module.SetDebug(cb); }
        public static bool NWLinearise_SetOnFileCallback(TS.FileCallback cb) { return module.SetFile(cb); }
        public static bool NWLinearise_SetOnExceptionCallback(ExceptionCallback cb) { return module.SetException(cb); }
        public static bool NWLinearise_GetSettings(ref LineariseSettings s, ref uint size) { return module.GetSettings(ref s, ref size, () => new LineariseSettings { lmTrim = new TS.ShortCoordinate[2], aPeakLimit = new PeakLimit[2] }); }
        public static bool NWLinearise_SetSettings(ref LineariseSettings s, uint size) { return module.SetSettings(s); }
        public static bool NWLinearise_Start(uint deviceId, CompleteCallback cb) { return module.Start(deviceId, cb); }
        public static bool NWLinearise_End(uint deviceId) { return module.End(deviceId, (uint)TouchScreenError.TS_ABORTED); }
        public static bool NWLinearise_GetPeaks(uint deviceId, uint[] data, uint length, uint[] peaks, uint[] troughs, uint[] sliceStart, uint[] sliceEnd, uint[] sliceLevel, ref uint nMax) { return true; }
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct LineariseSettings
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public TS.ShortCoordinate[] lmTrim;   // caller allocates new ShortCoordinate[2]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public PeakLimit[] aPeakLimit;        // caller allocates new PeakLimit[2]
    }
    public struct PeakLimit { }   // no member is touched by the code
}

namespace Durian.Interop.DoubleArcLinearise
{
    public static class DoubleArcLineariseInterop
    {
        private static readonly SimulatedModule module = new SimulatedModule("DoubleArcLinearise");
        public static bool NWDoubleArcLinearise_SetOnConsoleCallback(TS.MessageCallback cb) { return module.SetConsole(cb); }
        public static bool NWDoubleArcLinearise_SetOnDebugCallback(TS.MessageCallback cb) { return module.SetDebug(cb); }
        public static bool NWDoubleArcLinearise_SetOnFileCallback(TS.FileCallback cb) { return module.SetFile(cb); }
        public static bool NWDoubleArcLinearise_SetOnExceptionCallback(ExceptionCallback cb) { return module.SetException(cb); }
        public static bool NWDoubleArcLinearise_GetSettings(ref DoubleArcLineariseSettings s, ref uint size) { return module.GetSettings(ref s, ref size, () => new DoubleArcLineariseSettings()); }
        public static bool NWDoubleArcLinearise_SetSettings(ref DoubleArcLineariseSettings s, uint size) { return module.SetSettings(s); }
        public static bool NWDoubleArcLinearise_Start(uint deviceId, CompleteCallback cb) { return module.Start(deviceId, cb); }
        public static bool NWDoubleArcLinearise_End(uint deviceId) { return module.End(deviceId, (uint)TouchScreenError.TS_ABORTED); }
        public static bool NWDoubleArcLinearise_GetPeaks(uint deviceId, float[] data, float[] peaks, ref uint nMax) { return true; }
    }
    public struct DoubleArcLineariseSettings { }
}

namespace Durian.Interop.Calibration
{
    public enum CalibrationState { Stopped }
    public struct CalibrationPoint { public CalibrationPoint(float x, float y) { X = x; Y = y; } public float X; public float Y; }
    public delegate void CalibrationCallback(uint deviceId, CalibrationState state, uint error);
}

namespace Durian.Interop.SecondarySpecular
{
    public static class SecondarySpecularInterop
    {
        private static readonly SimulatedModule module = new SimulatedModule("SecondarySpecular");
        public static bool NWSecondarySpecular_SetOnConsoleCallback(TS.MessageCallback cb) { return module.SetConsole(cb); }
        public static bool NWSecondarySpecular_SetOnDebugCallback(TS.MessageCallback cb) { return module.SetDebug(cb); }
        public static bool NWSecondarySpecular_SetOnFileCallback(TS.FileCallback cb) { return module.SetFile(cb); }
        public static bool NWSecondarySpecular_SetOnExceptionCallback(ExceptionCallback cb) { return module.SetException(cb); }
        public static bool NWSecondarySpecular_GetSettings(ref SecondarySpecularSettings s, ref uint size) { return module.GetSettings(ref s, ref size, () => new SecondarySpecularSettings()); }
        public static bool NWSecondarySpecular_SetSettings(ref SecondarySpecularSettings s, uint size) { return module.SetSettings(s); }
        public static bool NWSecondarySpecular_Start(uint deviceId, CompleteCallback cb) { return module.Start(deviceId, cb); }
        public static bool NWSecondarySpecular_End(uint deviceId, uint reason) { return module.End(deviceId, reason); }
    }
    public struct SecondarySpecularSettings { }
}

namespace Durian.Interop.ReticuleId
{
    public static class ReticuleIdKFInterop
    {
        private static readonly SimulatedModule module = new SimulatedModule("ReticuleIDKF");
        public static bool NWReticuleIDKF_SetOnConsoleCallback(TS.MessageCallback cb) { return module.SetConsole(cb); }
        public static bool NWReticuleIDKF_SetOnDebugCallback(TS.MessageCallback cb) { return module.SetDebug(cb); }
        public static bool NWReticuleIDKF_SetOnFileCallback(TS.FileCallback cb) { return module.SetFile(cb); }
        public static bool NWReticuleIDKF_SetOnExceptionCallback(ExceptionCallback cb) { return module.SetException(cb); }
        public static bool NWReticuleIDKF_GetSettings(ref ReticuleIdKFSettings s, ref uint size) { return module.GetSettings(ref s, ref size, () => new ReticuleIdKFSettings()); }
        public static bool NWReticuleIDKF_SetSettings(ref ReticuleIdKFSettings s, uint size) { return module.SetSettings(s); }
        public static bool NWReticuleIDKF_Start(uint deviceId, CompleteCallback cb) { return module.Start(deviceId, cb); }
        public static bool NWReticuleIDKF_End(uint deviceId) { return module.End(deviceId, (uint)TouchScreenError.TS_ABORTED); }
    }
    public struct ReticuleIdKFSettings { }
}

namespace Durian.Interop.PointCalibration
{
    public struct PointCalibrationPin { public float X; public float Y; public bool Ready; public bool Current; }   // produced by the (project-side) PointCalibrationTask
    public enum PointCalibrationPinLayoutType { PentagonHither = 0 }   // values must be 0..n-1 (used as ComboBox index); more layouts may be added
}

namespace Durian.Interop.Hedgehog
{
    public static class HedgehogInterop
    {
        private static readonly SimulatedModule module = new SimulatedModule("Hedgehog");
        public static bool NWHedgehog_SetOnConsoleCallback(TS.MessageCallback cb) { return module.SetConsole(cb); }
        public static bool NWHedgehog_SetOnDebugCallback(TS.MessageCallback cb) { return module.SetDebug(cb); }
        public static bool NWHedgehog_SetOnFileCallback(TS.FileCallback cb) { return module.SetFile(cb); }
        public static bool NWHedgehog_SetOnExceptionCallback(ExceptionCallback cb) { return module.SetException(cb); }
        public static bool NWHedgehog_GetSettings(ref HedgehogSettings s, ref uint size) { return module.GetSettings(ref s, ref size, () => new HedgehogSettings { afPinCoords = new TS.FloatCoordinate[30], bRemoveMessage = true }); }
        public static bool NWHedgehog_SetSettings(ref HedgehogSettings s, uint size) { return module.SetSettings(s); }
        /// <summary>
        /// Saves the trigger scope and waits for the jig (ChangeState to Processing), then processes as the plain run.
        /// </summary>
        public static bool NWHedgehog_Start(uint deviceId, HedgehogProgressCallback progress, CompleteCallback complete)
        {
            return module.Start(deviceId, complete, run =>
            {
                run.Console("Hedgehog saved the trigger scope, waiting for the jig");
                ModuleRun.Call(() => progress(deviceId, HedgehogState.SavedTriggerScope));
                run.WaitFor(() => run.State == (int)HedgehogState.Processing);
                ModuleRun.Call(() => progress(deviceId, HedgehogState.Processing));
                run.Plain();
                return module.Code;
            });
        }
        public static bool NWHedgehog_End(uint deviceId) { return module.End(deviceId, (uint)TouchScreenError.TS_ABORTED); }
        public static bool NWHedgehog_ChangeState(uint deviceId, HedgehogState state) { ModuleRun run = module.Running(deviceId); if (run != null) run.State = (int)state; return run != null; }
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct HedgehogSettings
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)] public TS.FloatCoordinate[] afPinCoords; // caller allocates new FloatCoordinate[30]
        public bool bRemoveMessage;   // read into a bool
    }
    public enum HedgehogState { SavedTriggerScope = 1, Processing = 2 }   // SavedTriggerScope: waiting for the jig (HedgehogPanel shows the place-jig text)
    public delegate void HedgehogProgressCallback(uint deviceId, HedgehogState state);
}

namespace Durian.Interop.Deadzone
{
    public static class LedDeadzoneInterop
    {
        private static readonly SimulatedModule module = new SimulatedModule("LedDeadzone");
        public static bool NWLedDeadzone_SetOnConsoleCallback(TS.MessageCallback cb) { return module.SetConsole(cb); }
        public static bool NWLedDeadzone_SetOnDebugCallback(TS.MessageCallback cb) { return module.SetDebug(cb); }
        public static bool NWLedDeadzone_SetOnFileCallback(TS.FileCallback cb) { return module.SetFile(cb); }
        public static bool NWLedDeadzone_SetOnExceptionCallback(ExceptionCallback cb) { return module.SetException(cb); }
        public static bool NWLedDeadzone_GetSettings(ref LedDeadzoneSettings s, ref uint size) { return module.GetSettings(ref s, ref size, () => new LedDeadzoneSettings { nCamMask = 0xFF, nTimeOut = 60000 }); }
        public static bool NWLedDeadzone_SetSettings(ref LedDeadzoneSettings s, uint size) { return module.SetSettings(s); }
        public static bool NWLedDeadzone_Start(uint deviceId, CompleteCallback cb) { return module.Start(deviceId, cb); }
        public static bool NWLedDeadzone_End(uint deviceId, uint reason) { return module.End(deviceId, reason); }
    }
    public struct LedDeadzoneSettings { public byte nCamMask; public int nTimeOut; }
}

namespace Durian.Interop.CheckScopes
{
    public static class CheckScopesInterop
    {
        private static readonly SimulatedModule module = new SimulatedModule("CheckScopes");
        public static bool NWCheckScopes_SetOnConsoleCallback(TS.MessageCallback cb) { return module.SetConsole(cb); }
        public static bool NWCheckScopes_SetOnDebugCallback(TS.MessageCallback cb) { return module.SetDebug(cb); }
        public static bool NWCheckScopes_SetOnFileCallback(TS.FileCallback cb) { return module.SetFile(cb); }
        public static bool NWCheckScopes_SetOnExceptionCallback(ExceptionCallback cb) { return module.SetException(cb); }
        public static bool NWCheckScopes_GetSettings(ref CheckScopesSettings s, ref uint size) { return module.GetSettings(ref s, ref size, () => new CheckScopesSettings { nTimeOut = 60000 }); }
        public static bool NWCheckScopes_SetSettings(ref CheckScopesSettings s, uint size) { return module.SetSettings(s); }
        public static bool NWCheckScopes_Start(uint deviceId, CompleteCallback cb) { return module.Start(deviceId, cb); }
        public static bool NWCheckScopes_End(uint deviceId, uint reason) { return module.End(deviceId, reason); }
    }
    public struct CheckScopesSettings { public int nTimeOut; }
}

namespace Durian.Interop.AutoGainKF
{
    public static class AutoGainKFInterop
    {
        private static readonly SimulatedModule module = new SimulatedModule("AutoGainKF");
        public static bool NWAutoGainKF_SetOnConsoleCallback(TS.MessageCallback cb) { return module.SetConsole(cb); }
        public static bool NWAutoGainKF_SetOnDebugCallback(TS.MessageCallback cb) { return module.SetDebug(cb); }
        public static bool NWAutoGainKF_SetOnFileCallback(TS.FileCallback cb) { return module.SetFile(cb); }
        public static bool NWAutoGainKF_SetOnExceptionCallback(ExceptionCallback cb) { return module.SetException(cb); }
        public static bool NWAutoGainKF_GetSettings(ref AutoGainKFSettings s, ref uint size) { return module.GetSettings(ref s, ref size, () => new AutoGainKFSettings { nCamMask = 0xFF }); }
        public static bool NWAutoGainKF_SetSettings(ref AutoGainKFSettings s, uint size) { return module.SetSettings(s); }
        public static bool NWAutoGainKF_Start(uint deviceId, CompleteCallback cb) { return module.Start(deviceId, cb); }
        public static bool NWAutoGainKF_End(uint deviceId) { return module.End(deviceId, (uint)TouchScreenError.TS_ABORTED); }
    }
    public struct AutoGainKFSettings { public byte nCamMask; }
}

namespace Durian.Interop.AutoCam
{
    public static class SimpleAutoCamInterop
    {
        private static readonly SimulatedModule module = new SimulatedModule("SimpleAutoCam");
        public static bool NWSimpleAutoCam_SetOnConsoleCallback(TS.MessageCallback cb) { return module.SetConsole(cb); }
        public static bool NWSimpleAutoCam_SetOnDebugCallback(TS.MessageCallback cb) { return module.SetDebug(cb); }
        public static bool NWSimpleAutoCam_SetOnFileCallback(TS.FileCallback cb) { return module.SetFile(cb); }
        public static bool NWSimpleAutoCam_SetOnExceptionCallback(ExceptionCallback cb) { return module.SetException(cb); }
        public static bool NWSimpleAutoCam_GetSettings(ref SimpleAutoCamSettings s, ref uint size) { return module.GetSettings(ref s, ref size, () => new SimpleAutoCamSettings()); }
        public static bool NWSimpleAutoCam_SetSettings(ref SimpleAutoCamSettings s, uint size) { return module.SetSettings(s); }
        public static bool NWSimpleAutoCam_Start(uint deviceId, CompleteCallback cb) { return module.Start(deviceId, cb); }
        public static bool NWSimpleAutoCam_End(uint deviceId) { return module.End(deviceId, (uint)TouchScreenError.TS_ABORTED); }
    }
    public struct SimpleAutoCamSettings { }
}

namespace Durian.Interop.Aperture
{
    public enum ApertureState { CALIBRATION_ARM_VALID, CALIBRATION_ARM_VALID_COMPLETE, CALIBRATION_SP_VALID, CALIBRATION_SP_VALID_COMPLETE,
        CALIBRATION_CENTER_DONE, CALIBRATION_SECOND_PASS_CENTER_DONE, CALIBRATION_ANGLES_DONE, CALIBRATION_SECOND_PASS_ANGLES_DONE }
    public delegate void ApertureProgressCallback(uint deviceId, ApertureState state, uint sampleLimit, uint sampleCount);
    public delegate void ApertureSlidingDirectionCallback(uint deviceId, ApertureState state, bool moveLeft, bool moveRight);
    public static class ApertureInterop
    {
        private static readonly SimulatedModule module = new SimulatedModule("Aperture");

        /// <summary>
        /// Goes through every calibration state in order, collecting its samples in steps over the module's time; in
        /// the second passes it asks the operator to slide the target left until the samples are in.
        /// </summary>
        public static bool NWAperture_Start(uint deviceId, ApertureProgressCallback progress, ApertureSlidingDirectionCallback direction, CompleteCallback cb)
        {
            return module.Start(deviceId, cb, run =>
            {
                const uint limit = 20, step = 10;
                ApertureState[] states = (ApertureState[])Enum.GetValues(typeof(ApertureState));
                int wait = (int)SimulatedInput.Number(SimulatedModule.DefaultTimeMs, "moduletime", module.Name) / (states.Length * 3);
                foreach (ApertureState state in states)
                {
                    bool sliding = state == ApertureState.CALIBRATION_SECOND_PASS_CENTER_DONE || state == ApertureState.CALIBRATION_SECOND_PASS_ANGLES_DONE;
                    for (uint count = 0; count <= limit; count += step)
                    {
                        ModuleRun.Call(() => progress(deviceId, state, limit, count));
                        if (sliding)
                            ModuleRun.Call(() => direction(deviceId, state, count < limit, false));
                        run.Sleep(wait);
                    }
                }
                return module.Code;
            });
        }

        public static bool NWAperture_End(uint deviceId) { return module.End(deviceId, (uint)TouchScreenError.TS_ABORTED); }
    }
}
