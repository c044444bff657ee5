using System;
using System.Drawing;
using PositionCamera;

namespace BlackBox.Core.Cyclops
{
    public delegate void PositionUpdateHandler(int fps, double timestamp, PointF pos);

    public delegate bool ModeChangedHandler(CyclopsMode mode);

    /// <summary>
    /// Drives the Cyclops, a position camera placed on the panel: it sees the dot pattern (CyclopsPattern) and so
    /// tells where on the screen it sits, in the touch coordinates of the device (0..0x7FFF on both axes).
    /// </summary>
    public class Cyclops
    {
        private const double TouchRange = 0x7FFF;
        private const double SecondsPerDay = 24 * 60 * 60;

        private readonly Rectangle screenBounds;
        private readonly byte pixelPitch;
        private CyclopsCamera camera;
        private double lastFrameTime;

        /// <summary>
        /// Raised on the camera's thread for every frame in CYCLOPS_LOCATION mode: frames per second, the time
        /// stamp (GetFractionOfTheDay) and the position in touch coordinates.
        /// </summary>
        public event PositionUpdateHandler PositionUpdate;

        public event ModeChangedHandler ModeChanged;

        public Cyclops(Rectangle screenBounds, byte pixelPitch)
        {
            this.screenBounds = screenBounds;
            this.pixelPitch = pixelPitch;
        }

        public CyclopsMode mode { get; private set; }

        /// <summary>
        /// Set while the Cyclops touches the screen; it finds itself on the pattern (CYCLOPS_CALIB) only then.
        /// </summary>
        public bool screenTouchDown { get; set; }

        /// <summary>
        /// The window the camera's live picture is shown in (advanced mode).
        /// </summary>
        public IntPtr DisplayHandle { get; set; }

        /// <summary>
        /// Connects to the camera and starts its frames.
        /// </summary>
        /// <param name="result">Why it could not connect.</param>
        public bool Start(out string result)
        {
            camera = CyclopsCamera.Find();
            if (camera == null)
            {
                result = "Cyclops camera not found";
                return false;
            }

            result = null;
            lastFrameTime = 0;
            camera.Frame += OnFrame;
            camera.Start();
            return true;
        }

        public void Stop()
        {
            if (camera != null)
            {
                camera.Frame -= OnFrame;
                camera.Stop();
                camera = null;
            }
        }

        public void SetMode(CyclopsMode newMode)
        {
            mode = newMode;
            ModeChangedHandler handler = ModeChanged;
            if (handler != null)
            {
                handler(newMode);
            }
        }

        /// <summary>
        /// The time of day as a fraction of the day; the time stamps of positions and touches are compared in it.
        /// </summary>
        public double GetFractionOfTheDay()
        {
            return DateTime.Now.TimeOfDay.TotalDays;
        }

        private void OnFrame(PointF dot)
        {
            double now = GetFractionOfTheDay();
            int fps = lastFrameTime > 0 ? (int)Math.Round(1 / ((now - lastFrameTime) * SecondsPerDay)) : 0;
            lastFrameTime = now;

            if (mode == CyclopsMode.CYCLOPS_CALIB && screenTouchDown)
            {
                SetMode(CyclopsMode.CYCLOPS_LOCATION);
            }

            PositionUpdateHandler handler = PositionUpdate;
            if (mode == CyclopsMode.CYCLOPS_LOCATION && handler != null)
            {
                PointF pos = new PointF((float)(dot.X * pixelPitch * TouchRange / screenBounds.Width),
                                        (float)(dot.Y * pixelPitch * TouchRange / screenBounds.Height));
                handler(fps, now, pos);
            }
        }
    }
}
