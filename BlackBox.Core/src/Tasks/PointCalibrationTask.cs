/*
 * Checks the touch position against a jig whose pins sit at known points of the screen. Execute
 * loads the settings (section named after the task) and the screen size in mm and starts the
 * task; the panel then calls Start with the layout the operator chose. Start lays out the pins,
 * listens to the device's touches and tells the panel what to draw and show. The operator puts
 * the jig on the current pin and presses N (Step), which takes the touch the device reports
 * there; Q and W (MovePin) choose another pin. Enter (SetResult) passes the task when every pin
 * is measured and none is further from its pin than dMaxError mm, and fails it otherwise. Stop
 * stops listening; the panel calls it when the task completes and before it starts another
 * layout.
 */
using System;
using System.Drawing;
using System.Linq;
using Durian.Interop.PointCalibration;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    public class PointCalibrationTask : AbstractTask
    {
        /// <summary>
        /// Active area width and height in mm, and the jig pin radius in mm.
        /// </summary>
        public event Action<int, int, double> DrawInitAction;
        public event Action<PointCalibrationPin[]> DrawPinLayoutAction;
        /// <summary>
        /// Shows (first value) and enables (second value) the layout selector; null leaves it.
        /// </summary>
        public event Action<bool?, bool?> SelectLayoutAction;
        public event Action<string> SetInstructionAction;
        public event Action<PointCalibrationPin[]> InitPinInstructionAction;
        public event Action<int, Color, string> SetPinInstructionAction;

        /// <summary>
        /// Full scale of the touch coordinates the device reports.
        /// </summary>
        private const float TouchRange = 32767f;

        private readonly object sync = new object();
        private readonly string name;
        private PointCalibrationSettings settings;
        private ushort screenWidth;
        private ushort screenHeight;
        private PointCalibrationPin[] pins;
        /// <summary>
        /// The touch, in mm, taken for each pin by Step.
        /// </summary>
        private PointF[] measured;
        private int current;
        /// <summary>
        /// The position, in mm, of the touch that is down now; null while nothing touches.
        /// </summary>
        private PointF? lastTouch;
        private YPacketDataCallback yPacketCallback;
        private bool bOriginalMode;

        public PointCalibrationTask(string name, int runLimit)
            : base(name, runLimit)
        {
            this.name = name.Replace(" ", "");
        }

        protected override void Execute()
        {
            settings = new PointCalibrationSettings();
            settings.dJigRadius = 5;
            settings.dMaxError = 2;
            settings = (PointCalibrationSettings)TaskCommon.UpdateSettingsFromFile(settings,
                (Context["model"] as Model).AppSettings, Logger, name);
            TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.PALM_REJECTION, ChildNode.PRM_LCD_WIDTH, out screenWidth);
            TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.PALM_REJECTION, ChildNode.PRM_LCD_HEIGHT, out screenHeight);

            RaiseStartEvent(-1);
        }

        public override void Abort()
        {
            Stop();
            base.Abort();
        }

        /// <summary>
        /// Lays out the pins of the given layout, all unmeasured, with the first one current, and
        /// starts listening to touches.
        /// </summary>
        public void Start(PointCalibrationPinLayoutType layoutType)
        {
            lock (sync)
            {
                // PentagonHither: five pins on a circle round the screen centre, the first one on
                // the operator's (bottom) side, the others following at 72 degree steps.
                double radius = 0.35 * Math.Min(screenWidth, screenHeight);
                pins = Enumerable.Range(0, 5).Select(i => new PointCalibrationPin
                {
                    X = (float)(screenWidth / 2.0 + radius * Math.Cos(Math.PI / 2 + i * 2 * Math.PI / 5)),
                    Y = (float)(screenHeight / 2.0 + radius * Math.Sin(Math.PI / 2 + i * 2 * Math.PI / 5))
                }).ToArray();
                measured = new PointF[pins.Length];
                lastTouch = null;
                SetCurrent(0);

                if (yPacketCallback == null)
                {
                    bOriginalMode = TouchScreenInterop.NW_IsReportModeOn(Device.Id, ReportMode.X_PACKET);
                    TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.X_PACKET, true);
                    yPacketCallback = OnYPacketData;
                    TouchScreenInterop.NW_AddYPacketDataCallback(Device.Id, yPacketCallback);
                }
            }

            DrawInitAction?.Invoke(screenWidth, screenHeight, settings.dJigRadius);
            InitPinInstructionAction?.Invoke(pins);
            for (int i = 0; i < pins.Length; i++)
            {
                SetPinInstructionAction?.Invoke(i, Color.Black, "Pin " + (i + 1));
            }
            DrawPinLayoutAction?.Invoke(pins);
            SelectLayoutAction?.Invoke(true, true);
            SetInstructionAction?.Invoke("Put the jig on the black pin and press N. Q and W choose the pin, Enter finishes.");
        }

        /// <summary>
        /// Stops listening to touches and puts back the report mode. Does nothing when not started.
        /// </summary>
        public void Stop()
        {
            lock (sync)
            {
                if (yPacketCallback == null)
                {
                    return;
                }
                TouchScreenInterop.NW_RemoveYPacketDataCallback(Device.Id, yPacketCallback);
                TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.X_PACKET, bOriginalMode);
                yPacketCallback = null;
            }
        }

        /// <summary>
        /// Takes the touch that is down now as the current pin's measurement and makes the next
        /// unmeasured pin current.
        /// </summary>
        public void Step()
        {
            int pin;
            PointF touch;
            lock (sync)
            {
                if (pins == null || lastTouch == null)
                {
                    SetInstructionAction?.Invoke("No touch: put the jig on the black pin and press N.");
                    return;
                }
                pin = current;
                touch = lastTouch.Value;
                measured[pin] = touch;
                pins[pin].Ready = true;
                int next = Enumerable.Range(1, pins.Length).Select(i => (pin + i) % pins.Length).FirstOrDefault(i => !pins[i].Ready);
                SetCurrent(pins[next].Ready ? pin : next);
            }

            Logger.Log("PointCalibrationTask - Pin {0} at {1:0.0},{2:0.0} mm touched at {3:0.0},{4:0.0} mm.",
                       pin + 1, pins[pin].X, pins[pin].Y, touch.X, touch.Y);
            SetPinInstructionAction?.Invoke(pin, Color.Green, string.Format("Pin {0}: {1:0.0} mm", pin + 1, Error(pin)));
            DrawPinLayoutAction?.Invoke(pins);
            // The layout can no longer change once a pin is measured.
            SelectLayoutAction?.Invoke(null, false);
            if (pins.All(p => p.Ready))
            {
                SetInstructionAction?.Invoke("All pins measured: press Enter.");
            }
        }

        /// <summary>
        /// Makes the pin <paramref name="offset"/> places on from the current one current.
        /// </summary>
        public void MovePin(int offset)
        {
            lock (sync)
            {
                if (pins == null)
                {
                    return;
                }
                SetCurrent(((current + offset) % pins.Length + pins.Length) % pins.Length);
            }
            DrawPinLayoutAction?.Invoke(pins);
        }

        /// <summary>
        /// Completes the task once every pin is measured: PASSED when no pin is further than
        /// dMaxError mm from its touch, FAILED otherwise.
        /// </summary>
        public void SetResult()
        {
            if (pins == null || !pins.All(p => p.Ready))
            {
                SetInstructionAction?.Invoke("Measure every pin first.");
                return;
            }
            Stop();
            double maxError = Enumerable.Range(0, pins.Length).Max(i => Error(i));
            if (maxError <= settings.dMaxError)
            {
                RaiseCompletedEvent(TaskResult.PASSED, null);
            }
            else
            {
                RaiseCompletedEvent(TaskResult.FAILED, string.Format("Point calibration error {0:0.00} mm is above {1} mm", maxError, settings.dMaxError));
            }
        }

        private void SetCurrent(int pin)
        {
            current = pin;
            for (int i = 0; i < pins.Length; i++)
            {
                pins[i].Current = i == pin;
            }
        }

        /// <summary>
        /// Distance in mm between a pin and the touch measured for it.
        /// </summary>
        private double Error(int pin)
        {
            double dx = measured[pin].X - pins[pin].X;
            double dy = measured[pin].Y - pins[pin].Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private void OnYPacketData(uint deviceId, YPacket[] packets, uint numTouches, ref TriangulationError error)
        {
            if (deviceId != Device.Id || numTouches == 0)
            {
                return;
            }
            lock (sync)
            {
                // Status 3 is a lift; any other status is a touch that is down.
                YPacket packet = packets[0];
                lastTouch = packet.nStatus == 3 ? (PointF?)null
                    : new PointF(packet.nX * screenWidth / TouchRange, packet.nY * screenHeight / TouchRange);
            }
        }

        private struct PointCalibrationSettings
        {
            /// <summary>
            /// Radius of a jig pin, in mm.
            /// </summary>
            public double dJigRadius;
            /// <summary>
            /// The largest distance, in mm, a touch may lie from its pin.
            /// </summary>
            public double dMaxError;
        }
    }
}
