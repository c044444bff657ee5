/*
 * Runs touch-screen calibration on the current device through the interop library and decides pass
 * or fail from the library's callbacks. Execute reads the active X and Y values, loads the task
 * settings, registers a calibration callback, and starts calibration with z-packet capture. When
 * calibration stops, the callback unhooks itself. It then either passes at once in standalone mode
 * or waits for a settings refresh before passing. ToPoints reads back the corner points and
 * spreads them into a 5 by 5 grid when the 25-point option is on.
 */
using System.Threading;
using Durian.Interop.Calibration;
using Durian.Interop.TouchScreen;
using Model = BlackBox.Core.Model;

namespace BlackBox.Core.Tasks
{
    public class CalibrationTask : AbstractTask
    {
        private ushort activeX;
        private ushort activeY;
        private CalibrationTaskSettings settings;
        /// <summary>
        /// Kept in a field so that the delegate handed to native code can later be removed by the
        /// same instance, and stays reachable while calibration runs.
        /// </summary>
        private CalibrationCallback OnCalibrationUpdateCallback;

        public CalibrationTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }
        public ushort ActiveX
        {
            get { return activeX; }
        }
        public ushort ActiveY
        {
            get { return activeY; }
        }
        protected override void Execute()
        {
            // Read before calibration starts, so ActiveX and ActiveY hold the values from the
            // start of the run.
            TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.ADC_Filter, ChildNode.ADC_ActiveXVal, out activeX);
            TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.ADC_Filter, ChildNode.ADC_ActiveYVal, out activeY);
            // Must run before settings is read below, because until then the struct holds its
            // default values.
            UpdateSettings();
            RaiseStartEvent(-1);
            Thread.Sleep(1000);
            OnCalibrationUpdateCallback += OnCalibrationUpdate;

            // The option byte passed when starting calibration is chosen only by the 25-point
            // setting.
            var v = (byte)(settings.b25ptCalibration ? 0x4 : 0x0);
            if (!TouchScreenInterop.NW_StartCalibration(Device.Id, OnCalibrationUpdateCallback, v))
            {
                TouchScreenInterop.NW_RemoveCalibrationCallback(Device.Id, OnCalibrationUpdateCallback);
                OnCalibrationUpdateCallback -= OnCalibrationUpdate;
                RaiseCompletedEvent(TaskResult.FAILED, "Calibration failed to start");
                return;
            }
            TouchScreenInterop.NW_StartZPacketDataCapture(Device.Id, "calibration.zpacket");
        }
        public override void Abort()
        {
            // The calibration stop and the callback removal are skipped when there is no device.
            if (Device != null)
            {
                TouchScreenInterop.NW_StopCalibration(Device.Id, null);
                TouchScreenInterop.NW_RemoveCalibrationCallback(Device.Id, OnCalibrationUpdateCallback);
                TouchScreenInterop.NW_StopZPacketDataCapture(Device.Id);
            }
            OnCalibrationUpdateCallback -= OnCalibrationUpdate;
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }
        public void FinishTask(DurianError status)
        {
            TouchScreenInterop.NW_StopZPacketDataCapture(Device.Id);
        }
        public CalibrationPoint[] ToPoints
        {
            get
            {
                CalibrationPoint[] output = null;
                var points = new CalibrationPoint[4];
                // Reads four points whose X and Y setting nodes sit two enum values apart per
                // point, starting at ADC_TX1Point and ADC_TY1Point. Every access to the property
                // queries the device again.
                for (int i = 0; i < 4; i++)
                {
                    float x, y;
                    TouchScreenInterop.NW_GetSettingF(Device.Id, false, ParentNode.ADC_Dynamic, (ChildNode)((int)ChildNode.ADC_TX1Point + i * 2), out x);
                    TouchScreenInterop.NW_GetSettingF(Device.Id, false, ParentNode.ADC_Dynamic, (ChildNode)((int)ChildNode.ADC_TY1Point + i * 2), out y);
                    points[i] = new CalibrationPoint(x, y);
                }
                if (settings.b25ptCalibration)
                {
                    output = new CalibrationPoint[25];
                    // Each step is a quarter of the span, which gives five columns and five rows
                    // counted from point 0, in row-major order. With points 0 to 2 at (100,100),
                    // (900,100) and (900,700), stepX is 200 and stepY is 150. Index 7 (column 2,
                    // row 1) is then (500,250), and index 24 is (900,700).
                    var stepX = (points[1].X - points[0].X) / 4;
                    var stepY = (points[2].Y - points[1].Y) / 4;
                    for (int i = 0; i < output.Length; i++)
                    {
                        var x = i % 5;
                        var y = i / 5;
                        output[i] = new CalibrationPoint(points[0].X + stepX * x, points[0].Y + stepY * y);
                    }
                }
                else
                {
                    output = points;
                }
                return output;
            }
        }
        public bool TenMilCircle
        {
            get { return settings.bTenMilCircle; }
        }
        public bool Fake25ptCalibration
        {
            get { return settings.b25ptCalibration; }
        }
        private void OnCalibrationUpdate(uint deviceId, CalibrationState calibrationState, uint p_eError)
        {
            // Callbacks for other devices are ignored.
            if (deviceId != Device.Id) return;
            if (p_eError != 0)
            {
                TouchScreenInterop.NW_RemoveCalibrationCallback(Device.Id, OnCalibrationUpdateCallback);
                OnCalibrationUpdateCallback -= OnCalibrationUpdate;
                RaiseCompletedEvent(TaskResult.FAILED, null);
                return;
            }
            // Only the Stopped state ends the run; other error-free states are left for later
            // callbacks.
            if (calibrationState != CalibrationState.Stopped) return;
            TouchScreenInterop.NW_RemoveCalibrationCallback(Device.Id, OnCalibrationUpdateCallback);
            OnCalibrationUpdateCallback -= OnCalibrationUpdate;
            // Outside standalone mode, completion waits for OnSettingsReceived after RefreshAll,
            // so the device's settings are current when the task passes.
            if (!Device.IsStandaloneMode)
            {
                Device.SettingsReceived += OnSettingsReceived;
                Device.Settings.RefreshAll();
            }
            else
            {
                RaiseCompletedEvent(TaskResult.PASSED, null);
            }
        }
        private void OnSettingsReceived(IDevice sender, bool driver, uint p_eError)
        {
            // A zero error code means the settings arrived. Only then is the task passed; the
            // handler is detached either way.
            if (p_eError == 0)
            {
                Device.SettingsReceived -= OnSettingsReceived;
                OnCalibrationUpdateCallback -= OnCalibrationUpdate;
                RaiseCompletedEvent(TaskResult.PASSED, null);
            }
            else
            {
                Device.SettingsReceived -= OnSettingsReceived;
                RaiseCompletedEvent(TaskResult.FAILED, "Settings not correctly received");
            }
        }
        private void UpdateSettings()
        {
           var s = (Context["model"] as Model).AppSettings;
            settings = new CalibrationTaskSettings();
            settings.bTenMilCircle = false;
            settings.b25ptCalibration = false;
            // The struct is boxed for this call and the returned object is unboxed back, so the
            // loaded values reach the task only through this assignment. The task name with its
            // spaces removed is passed along.
            settings = (CalibrationTaskSettings)TaskCommon.UpdateSettingsFromFile(settings, s, Logger, Name.Replace(" ", ""));
        }

        private struct CalibrationTaskSettings
        {
            public bool bTenMilCircle;
            public bool b25ptCalibration;
        }
    }
}
