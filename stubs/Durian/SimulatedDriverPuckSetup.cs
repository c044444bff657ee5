// Part of the stand-in for the controller board's native driver library (see SimulatedDevice.cs): the driver's puck
// setup (NWDriver_PuckSetup*). It runs on the device that its settings were last set for, on a thread of its own,
// and goes through its states in order, each after the host's feedback on the one before: PUCK_STATE_IDLE, RAW_1..3
// (collecting), STEP2 (camera calibration ready), PUCK_REPORT_ZAXIS, STEP6 (z-axis ready), PUCK_REPORT_DEADZONE,
// STEP7 (dead zones ready), PUCK_STATE_CALIB. It then exports its log as PuckSetup.csv and ends with
// PUCK_SETUP_COMPLETED, or, when the input gives it a code (`module PuckSetup <n>`), with PUCK_SETUP_GO and the
// cameras of mask n saturated. The results it hands back (camera, PSF, black level, dead zones) are the device's
// current values, so committing them leaves the device as it was.
using System;
using System.Text;
using System.Threading;
using Durian.Interop.Driver.PuckSetup;
using Durian.Interop.TouchScreen;

namespace Durian.Simulation
{
    internal static class SimulatedDriverPuckSetup
    {
        private static readonly object sync = new object();
        private static PuckSetupNotifyCallback notify;
        private static PuckSetupLogCallback log;
        private static PuckSetupExportCallback export;
        private static uint deviceId;
        private static bool feedback;

        public static bool SetNotify(PuckSetupNotifyCallback cb) { notify = cb; return true; }
        public static bool SetLog(PuckSetupLogCallback cb) { log = cb; return true; }
        public static bool SetExport(PuckSetupExportCallback cb) { export = cb; return true; }

        /// <summary>
        /// Defaults for six cameras at the corners and the middle of the long sides of a 1920 x 1080 panel (the task
        /// sets the device's own), with 8 angle, 6 column and 4 row bins.
        /// </summary>
        public static bool GetSettings(ref PuckSetupSettings s, ref uint size)
        {
            s = new PuckSetupSettings
            {
                bCommitPuckCalib = 1, bCommitZaxis = 1, bCommitDeadzones = 1, bZaxisOn = 1, bDeadzonesOn = 1,
                uCamMask = 0, nNumOfCameras = 6, uNumOfAngleBin = 8, uNumOfColBin = 6, uNumOfRowBin = 4,
                uPanelWidth = 1920, uPanelHeight = 1080, uActiveAreaWidth = 1920, uActiveAreaHeight = 1080,
                fCamX = new float[] { 0, 1920, 1920, 0, 960, 960 },
                fCamY = new float[] { 0, 0, 1080, 1080, 0, 1080 },
                fCamR = new float[] { 45, 135, 225, 315, 90, 270 },
                fCamCoeffs = new float[42]
            };
            size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(PuckSetupSettings));
            return true;
        }

        /// <summary>
        /// The setup runs on the device its settings were set for (the settings themselves change nothing here).
        /// </summary>
        public static bool SetSettings(uint device)
        {
            lock (sync)
            {
                deviceId = device;
            }
            return true;
        }

        public static bool Feedback()
        {
            lock (sync)
            {
                feedback = true;
                Monitor.PulseAll(sync);
            }
            return true;
        }

        public static bool Start()
        {
            uint id;
            lock (sync)
            {
                id = deviceId;
            }
            SimulatedDevice device = SimulatedDevice.Get(id);
            if (device == null)
                return false;
            new Thread(() => Run(device)) { IsBackground = true, Name = "Simulated driver puck setup" }.Start();
            return true;
        }

        private static void Run(SimulatedDevice device)
        {
            puckSetupState_t[] states =
            {
                puckSetupState_t.PUCK_STATE_IDLE, puckSetupState_t.RAW_1, puckSetupState_t.RAW_2, puckSetupState_t.RAW_3,
                puckSetupState_t.STEP2, puckSetupState_t.PUCK_REPORT_ZAXIS, puckSetupState_t.STEP6,
                puckSetupState_t.PUCK_REPORT_DEADZONE, puckSetupState_t.STEP7, puckSetupState_t.PUCK_STATE_CALIB
            };
            int wait = (int)SimulatedInput.Number(SimulatedModule.DefaultTimeMs, "moduletime", "PuckSetup") / states.Length;
            StringBuilder csv = new StringBuilder("state,progress,feedback" + Environment.NewLine);
            for (int i = 0; i < states.Length; i++)
            {
                Thread.Sleep(wait);
                int progress = i * 10000 / states.Length;
                Log(String.Format("Puck setup on device {0}: {1}", device.Id, states[i]));
                lock (sync)
                {
                    feedback = false;
                }
                if (Notify(puckSetupNotificationCode_t.NOTE_NONE, states[i], progress, 0))
                {
                    lock (sync)
                    {
                        while (!feedback)
                            Monitor.Wait(sync);
                    }
                }
                csv.AppendFormat("{0},{1},1{2}", states[i], progress, Environment.NewLine);
            }
            PuckSetupExportCallback e = export;
            if (e != null)
                ModuleRun.Call(() => e(1, 1, "PuckSetup.csv", csv.ToString()));
            uint code = SimulatedInput.Number(0, "module", "PuckSetup");
            if (code == 0)
                Notify(puckSetupNotificationCode_t.NOTE_NONE, puckSetupState_t.PUCK_SETUP_COMPLETED, 10000, 0);
            else
                Notify(puckSetupNotificationCode_t.NOTE_CAMERA_SATURATION, puckSetupState_t.PUCK_SETUP_GO, 10000, (int)code);
        }

        /// <summary>
        /// Tells the host the state; false when no host listens (nobody will give feedback).
        /// </summary>
        private static bool Notify(puckSetupNotificationCode_t code, puckSetupState_t state, int progress, int param2)
        {
            PuckSetupNotifyCallback cb = notify;
            if (cb != null)
                ModuleRun.Call(() => cb(code, state, progress, 0, param2));
            return cb != null;
        }

        private static void Log(string text)
        {
            PuckSetupLogCallback cb = log;
            if (cb != null)
                ModuleRun.Call(() => cb(text));
        }

        #region Results: the device's current values

        private static uint Device
        {
            get { lock (sync) { return deviceId; } }
        }

        private static float Float(byte camera, ChildNode c)
        {
            float value;
            TouchScreenInterop.NW_GetSettingF(Device, false, TouchScreenInterop.NW_GetCameraParentNode(camera), c, out value);
            return value;
        }

        public static bool CameraParameters(byte camera, float[] values)
        {
            ChildNode[] nodes = { ChildNode.CAM_POSITION_X, ChildNode.CAM_POSITION_Y, ChildNode.CAM_ROTATION_R, ChildNode.CAM_COEFFICIENT_A,
                ChildNode.CAM_COEFFICIENT_B, ChildNode.CAM_COEFFICIENT_D, ChildNode.CAM_COEFFICIENT_E, ChildNode.CAM_COEFFICIENT_G,
                ChildNode.CAM_ROTATION_A, ChildNode.CAM_ROTATION_B };
            for (int i = 0; i < nodes.Length && i < values.Length; i++)
                values[i] = Float(camera, nodes[i]);
            return true;
        }

        public static bool PSFParameters(byte camera, float[] values)
        {
            ChildNode[] nodes = { ChildNode.ZAXIS_PSF_COEFFICIENT_A, ChildNode.ZAXIS_PSF_COEFFICIENT_B, ChildNode.ZAXIS_PSF_COEFFICIENT_C };
            for (int i = 0; i < nodes.Length && i < values.Length; i++)
                values[i] = Float(camera, nodes[i]);
            return true;
        }

        public static bool BlackLevelParameters(byte camera, float[] values)
        {
            ChildNode[] nodes = { ChildNode.ZAXIS_NOISE_COEFFICIENT_A, ChildNode.ZAXIS_NOISE_COEFFICIENT_B, ChildNode.ZAXIS_NOISE_COEFFICIENT_C,
                ChildNode.ZAXIS_NOISE_COEFFICIENT_D };
            for (int i = 0; i < nodes.Length && i < values.Length; i++)
                values[i] = Float(camera, nodes[i]);
            return true;
        }

        public static bool Deadzones(byte camera, short[] bounds)
        {
            ChildNode[] nodes = { ChildNode.DEADZONE_LEFT_LOW, ChildNode.DEADZONE_LEFT_HIGH, ChildNode.DEADZONE_RIGHT_LOW,
                ChildNode.DEADZONE_RIGHT_HIGH, ChildNode.DEADZONE_TOP_LOW, ChildNode.DEADZONE_TOP_HIGH };
            for (int i = 0; i < nodes.Length && i < bounds.Length; i++)
                TouchScreenInterop.NW_GetSetting16(Device, false, TouchScreenInterop.NW_GetCameraParentNode(camera), nodes[i], out bounds[i]);
            return true;
        }

        #endregion
    }
}
