// Part of the stand-in for the controller board (see SimulatedDevice.cs): the touches, pen and puck packets the
// board senses, played from the run's input file (its lines are given in SimulatedInput.cs), and the board's
// calibration and puck setup, which end with what those packets give.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Durian.Interop.PuckSetup;
using Durian.Interop.TouchScreen;
using Cal = Durian.Interop.Calibration;

namespace Durian.Simulation
{
    internal partial class SimulatedDevice
    {
        public const float DeviceRange = 32767f;

        public readonly CallbackList<YPacketDataCallback> YPacketData = new CallbackList<YPacketDataCallback>();
        public readonly CallbackList<ZPacketDataCallback> ZPacketData = new CallbackList<ZPacketDataCallback>();
        public readonly CallbackList<RPacketDataCallback> RPacketData = new CallbackList<RPacketDataCallback>();
        public readonly CallbackList<OffscreenTouchCallback> OffscreenData = new CallbackList<OffscreenTouchCallback>();
        public readonly CallbackList<TimestampedAnglesDataCallback> AnglesData = new CallbackList<TimestampedAnglesDataCallback>();

        /// <summary>
        /// The report modes that let each kind of packet through (any one of them); z packets need none.
        /// </summary>
        private static readonly Dictionary<string, ReportMode[]> reportModes = new Dictionary<string, ReportMode[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "y", new[] { ReportMode.RM_YPACKET_mode, ReportMode.NW_REPORT_Y_PACKETS, ReportMode.STA_SEND_Y_PACKET, ReportMode.X_PACKET, ReportMode.HAPTRIBO_DATA_PACKETS } },
            { "z", new ReportMode[0] },
            { "offscreen", new[] { ReportMode.OFFSCREEN_TOUCHES, ReportMode.RM_OFFSCREEN_mode } },
            { "angle", new[] { ReportMode.RM_ANGLES_mode } },
            { "r", new[] { ReportMode.CALIBRATION, ReportMode.rptModeR, ReportMode.RSTACK } },
        };

        #region Packet playback

        /// <summary>
        /// The number of the current playback of each kind.
        /// </summary>
        private readonly Dictionary<string, int> playbacks = new Dictionary<string, int>();

        /// <summary>
        /// Registers a packet callback; the first one of its kind starts a playback of the input file from its top.
        /// </summary>
        public void AddPacketCallback<T>(CallbackList<T> list, T cb, string kind, Action<T, string[], uint> send) where T : class
        {
            bool first = list.Snapshot().Length == 0;
            if (!list.Add(cb) || !first)
                return;
            // A playback that is still sleeping when its kind is registered again ends; the new one replaces it.
            int run;
            lock (playbacks)
            {
                playbacks.TryGetValue(kind, out run);
                playbacks[kind] = ++run;
            }
            Play(kind, () => { lock (playbacks) return playbacks[kind] == run && list.Snapshot().Length > 0; }, (words, time) =>
                {
                    Dispatcher.Post(() =>
                    {
                        foreach (T target in list.Snapshot())
                            send(target, words, time);
                    });
                });
        }

        private bool ModeOn(string kind, string section)
        {
            if (section != null)
                return GetFlag("ReportMode." + section);
            ReportMode[] modes = reportModes[kind];
            if (modes.Length == 0)
                return true;
            foreach (ReportMode mode in modes)
                if (GetFlag("ReportMode." + mode))
                    return true;
            return false;
        }

        /// <summary>
        /// Walks the input file on a thread of its own while the listener listens: sleeps at each wait line and hands
        /// the lines of its kind, with the time of the waits passed so far, to play while the report mode is on.
        /// It first waits for the kind's report mode, which the tasks switch on about when they register; the board's
        /// own listeners (anyMode) hear every line of the kind whatever the report modes.
        /// </summary>
        public void Play(string kind, Func<bool> listening, Action<string[], uint> play, bool anyMode = false)
        {
            List<string[]> lines = SimulatedInput.Lines;
            new Thread(() =>
            {
                while (listening() && !anyMode && !ModeOn(kind, null))
                    Thread.Sleep(10);
                uint time = 0;
                string section = null;
                foreach (string[] words in lines)
                {
                    if (!listening())
                        return;
                    string command = words[0].ToLowerInvariant();
                    if (command == "wait" && words.Length > 1)
                    {
                        uint ms = Number(words[1]);
                        Thread.Sleep((int)ms);
                        time += ms;
                    }
                    else if (command == "mode" && words.Length > 1)
                    {
                        section = String.Equals(words[1], "any", StringComparison.OrdinalIgnoreCase) ? null : ((ReportMode)Enum.Parse(typeof(ReportMode), words[1], true)).ToString();
                    }
                    else if (command == kind && (anyMode || ModeOn(kind, section)))
                    {
                        play(words, time);
                    }
                }
            }) { IsBackground = true, Name = "Simulated " + kind + " packets" }.Start();
        }

        /// <summary>
        /// Touches of a y or z line: x y [status] for one touch, or x y status for each of several (contact ids 0, 1, ...).
        /// </summary>
        private static List<uint[]> Touches(string[] words, uint defaultStatus)
        {
            List<uint[]> touches = new List<uint[]>();
            if (words.Length <= 4)
                touches.Add(new[] { Number(words[1]), Number(words[2]), words.Length > 3 ? Number(words[3]) : defaultStatus });
            else
                for (int i = 1; i + 2 < words.Length; i += 3)
                    touches.Add(new[] { Number(words[i]), Number(words[i + 1]), Number(words[i + 2]) });
            return touches;
        }

        public static YPacket[] YPackets(string[] words)
        {
            List<uint[]> touches = Touches(words, YPacketStatus.YP_STATUS_SINGLETOUCH_STILLDOWN);
            YPacket[] packets = new YPacket[touches.Count];
            for (int i = 0; i < packets.Length; i++)
                packets[i] = new YPacket { nX = (ushort)touches[i][0], nY = (ushort)touches[i][1], nStatus = (byte)touches[i][2], nContactId = (byte)i };
            return packets;
        }

        public void SendY(YPacketDataCallback cb, string[] words, uint time)
        {
            YPacket[] packets = YPackets(words);
            // Every camera saw the touch, with no triangulation error.
            TriangulationError error = new TriangulationError { nUsedCameras = 15 };
            cb(Id, packets, (uint)packets.Length, ref error);
        }

        public void SendZ(ZPacketDataCallback cb, string[] words, uint time)
        {
            List<uint[]> touches = Touches(words, (uint)TouchScreenInterop.Touch_State_t.NEW);
            ZPacket[] packets = new ZPacket[touches.Count];
            for (int i = 0; i < packets.Length; i++)
                packets[i] = new ZPacket { nX = (ushort)touches[i][0], nY = (ushort)touches[i][1], nStatus = (ushort)touches[i][2], nContactId = (byte)i };
            cb(Id, packets, time, (uint)packets.Length);
        }

        public void SendOffscreen(OffscreenTouchCallback cb, string[] words, uint time)
        {
            OffscreenTouch touch = new OffscreenTouch { fX = Number(words[1]) / DeviceRange, fY = Number(words[2]) / DeviceRange, nStatus = (byte)(words.Length > 3 ? Number(words[3]) : 2) };
            cb(Id, ref touch);
        }

        public void SendAngles(TimestampedAnglesDataCallback cb, string[] words, uint time)
        {
            TimestampedAnglesPacket packet = new TimestampedAnglesPacket { nTimestamp = time, nCamera = (byte)Number(words[1]), nTouchCount = (uint)(words.Length - 2) / 2 };
            packet.aTouch = new AnglesPacketTouch[Math.Max(1, packet.nTouchCount)];
            for (int i = 0; i < packet.nTouchCount; i++)
                packet.aTouch[i] = new AnglesPacketTouch { dLeadingEdge = SimulatedInput.Float(words[2 + 2 * i]), dTrailingEdge = SimulatedInput.Float(words[3 + 2 * i]) };
            cb(Id, ref packet);
        }

        public void SendR(RPacketDataCallback cb, string[] words, uint time)
        {
            RPacket packet = new RPacket { nCamera = Number(words[1]), nTimeStamp = time, nTouchCount = (uint)(words.Length - 2) / 2, afTouchLeadingEdge = new float[6], afTouchTrailingEdge = new float[6] };
            for (int i = 0; i < packet.nTouchCount && i < 6; i++)
            {
                packet.afTouchLeadingEdge[i] = SimulatedInput.Float(words[2 + 2 * i]);
                packet.afTouchTrailingEdge[i] = SimulatedInput.Float(words[3 + 2 * i]);
            }
            cb(Id, new[] { packet });
        }

        #endregion

        #region Calibration

        private int calibrationRun;

        /// <summary>
        /// Calibration: the targets are the four points of ADC_Dynamic (a 5 x 5 grid across them with option 0x4).
        /// The z lines of the input play from the top; each touch down (status NEW) must land within a tenth of the
        /// screen of the next target. When all are touched the callback says Stopped (error 0); a touch elsewhere
        /// stops calibration with error 1. Stop ends the playback.
        /// </summary>
        public void StartCalibration(Cal.CalibrationCallback cb, byte options)
        {
            float[] p = new float[8];
            for (int i = 0; i < 8; i++)
            {
                byte[] b = Settings.Read(false, ParentNode.ADC_Dynamic, (ChildNode)((int)ChildNode.ADC_TX1Point + i), -1);
                p[i] = b == null ? 0 : BitConverter.ToSingle(b, 0);
            }
            List<float[]> targets = new List<float[]>();
            if ((options & 0x4) != 0)
            {
                for (int i = 0; i < 25; i++)
                    targets.Add(new[] { p[0] + (p[2] - p[0]) / 4 * (i % 5), p[1] + (p[5] - p[3]) / 4 * (i / 5) });
            }
            else
            {
                for (int i = 0; i < 4; i++)
                    targets.Add(new[] { p[2 * i], p[2 * i + 1] });
            }
            int run = Interlocked.Increment(ref calibrationRun);
            int next = 0;
            Play("z", () => calibrationRun == run && next < targets.Count, (words, time) =>
            {
                foreach (uint[] touch in Touches(words, (uint)TouchScreenInterop.Touch_State_t.NEW))
                {
                    if (touch[2] != (uint)TouchScreenInterop.Touch_State_t.NEW || next >= targets.Count)
                        continue;
                    bool onTarget = Math.Abs(touch[0] - targets[next][0]) <= DeviceRange / 10 && Math.Abs(touch[1] - targets[next][1]) <= DeviceRange / 10;
                    uint error = onTarget ? 0u : 1u;
                    next = onTarget ? next + 1 : targets.Count;
                    if (next == targets.Count)
                    {
                        uint id = Id;
                        Dispatcher.Post(() => cb(id, Cal.CalibrationState.Stopped, error));
                    }
                }
            });
        }

        public void StopCalibration()
        {
            Interlocked.Increment(ref calibrationRun);
        }

        #endregion

        #region Puck setup (non-driver)

        public PuckSetupSettings PuckSettings = DefaultPuckSettings();
        public NWPuckSetupNotification PuckNotification;
        private ushort[,] puckCameraSamples = new ushort[6, 256];
        private ushort[,] puckScreenSamples = new ushort[256, 256];
        private int puckOutliers;
        private uint lastPuckCamera, lastPuckTime = uint.MaxValue;
        private float lastPuckEdge;

        private static PuckSetupSettings DefaultPuckSettings()
        {
            PuckSetupSettings s = new PuckSetupSettings();
            s.bPuckMode = 1;
            s.uNumOfAngleBin = 4;
            s.uNumOfColBin = 4;
            s.uNumOfRowBin = 4;
            s.uMaxSensors = 6;
            s.uMinEdgesPerBin = 5;
            s.uMinSamplesPerGrid = 5;
            // Cameras in the corners of a unit square, clockwise from the top left.
            s.fCamX = new float[] { 0, 1, 1, 0, 0.5f, 0.5f };
            s.fCamY = new float[] { 0, 0, 1, 1, 0, 1 };
            s.fCamR = new float[6];
            s.fCamCoeffs = new float[42];
            return s;
        }

        public PUCK_MSG_CODE RestartPuckSetup()
        {
            lock (puckCameraSamples)
            {
                Array.Clear(puckCameraSamples, 0, puckCameraSamples.Length);
                Array.Clear(puckScreenSamples, 0, puckScreenSamples.Length);
                puckOutliers = 0;
                lastPuckTime = uint.MaxValue;
            }
            return PUCK_MSG_CODE.PUCK_MSG_NONE;
        }

        public ushort PuckCameraSamples(byte camera, byte bin)
        {
            lock (puckCameraSamples)
                return camera < 6 ? puckCameraSamples[camera, bin] : (ushort)0;
        }

        public ushort PuckScreenSamples(byte row, byte col)
        {
            lock (puckCameraSamples)
                return puckScreenSamples[row, col];
        }

        /// <summary>
        /// One camera's puck edges (0..32767 across the camera's quarter view, from the panel's horizontal edge to its
        /// vertical one). The edge counts in the camera's angle bin; with the edge of another camera of the same
        /// time stamp the puck is triangulated from the camera positions of the settings: inside the panel it counts
        /// in its grid cell, outside it is an outlier. Complete when every cell but the four corners has its samples;
        /// Error (TooManyOutliers) when the outliers reach that many.
        /// </summary>
        public PUCK_MSG_CODE ProcessPuck(uint camera, uint timestamp, uint touchCount, float leading, float trailing, out PUCK_ERR_CODE err)
        {
            err = PUCK_ERR_CODE.LinearisationFailed;
            PuckSetupSettings s = PuckSettings;
            if (touchCount == 0 || camera >= 6 || s.uNumOfAngleBin == 0 || s.uNumOfColBin == 0 || s.uNumOfRowBin == 0)
                return PUCK_MSG_CODE.PUCK_MSG_NONE;
            float edge = (leading + trailing) / 2;
            int needed, covered = 0;
            lock (puckCameraSamples)
            {
                int bin = Math.Min(s.uNumOfAngleBin - 1, Math.Max(0, (int)(edge / (DeviceRange + 1) * s.uNumOfAngleBin)));
                puckCameraSamples[camera, bin]++;
                if (timestamp == lastPuckTime && camera != lastPuckCamera)
                {
                    RectangleF panel = PuckPanel(s, NumCameras);
                    double x, y;
                    if (panel.Width > 0 && panel.Height > 0 && Intersect(s, NumCameras, lastPuckCamera, lastPuckEdge, camera, edge, out x, out y)
                        && x >= panel.Left && x <= panel.Right && y >= panel.Top && y <= panel.Bottom)
                    {
                        int col = Math.Min(s.uNumOfColBin - 1, (int)((x - panel.Left) / panel.Width * s.uNumOfColBin));
                        int row = Math.Min(s.uNumOfRowBin - 1, (int)((y - panel.Top) / panel.Height * s.uNumOfRowBin));
                        puckScreenSamples[row, col]++;
                    }
                    else
                    {
                        puckOutliers++;
                    }
                }
                lastPuckCamera = camera;
                lastPuckTime = timestamp;
                lastPuckEdge = edge;

                needed = s.uNumOfColBin * s.uNumOfRowBin - 4;
                for (int row = 0; row < s.uNumOfRowBin; row++)
                    for (int col = 0; col < s.uNumOfColBin; col++)
                        if ((row == 0 || row == s.uNumOfRowBin - 1) && (col == 0 || col == s.uNumOfColBin - 1))
                            continue;
                        else if (puckScreenSamples[row, col] >= s.uMinSamplesPerGrid)
                            covered++;
                if (puckOutliers >= Math.Max(1, (int)s.uMinSamplesPerGrid))
                    err = PUCK_ERR_CODE.TooManyOutliers;
            }
            // Outside the lock: the panel draws the counts on its own thread while it hears this.
            NWPuckSetupNotification notify = PuckNotification;
            if (notify != null)
                notify(covered + " of " + needed + " cells", needed > 0 ? covered * 10000 / needed : 10000);
            if (err == PUCK_ERR_CODE.TooManyOutliers)
                return PUCK_MSG_CODE.Error;
            return covered == needed ? PUCK_MSG_CODE.Complete : PUCK_MSG_CODE.PUCK_MSG_NONE;
        }

        /// <summary>
        /// The panel: the box of the camera positions.
        /// </summary>
        private static RectangleF PuckPanel(PuckSetupSettings s, uint cameras)
        {
            float minX = s.fCamX[0], maxX = minX, minY = s.fCamY[0], maxY = minY;
            for (int i = 1; i < cameras && i < s.fCamX.Length; i++)
            {
                minX = Math.Min(minX, s.fCamX[i]);
                maxX = Math.Max(maxX, s.fCamX[i]);
                minY = Math.Min(minY, s.fCamY[i]);
                maxY = Math.Max(maxY, s.fCamY[i]);
            }
            return RectangleF.FromLTRB(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// The direction of a camera's ray to an edge, in radians from the panel's x axis (y down): the camera looks
        /// into the panel from its side of the centre, 0..32767 across its quarter view from the panel's horizontal
        /// edge to its vertical one.
        /// </summary>
        public static double PuckEdgeAngle(PuckSetupSettings s, uint cameras, uint camera, double edge)
        {
            RectangleF panel = PuckPanel(s, cameras);
            double a = edge / DeviceRange * Math.PI / 2;
            return Math.Atan2((s.fCamY[camera] < panel.Top + panel.Height / 2 ? 1 : -1) * Math.Sin(a), (s.fCamX[camera] < panel.Left + panel.Width / 2 ? 1 : -1) * Math.Cos(a));
        }

        /// <summary>
        /// Where the rays of two cameras cross.
        /// </summary>
        private static bool Intersect(PuckSetupSettings s, uint cameras, uint cam1, float edge1, uint cam2, float edge2, out double x, out double y)
        {
            double x1 = s.fCamX[cam1], y1 = s.fCamY[cam1], x2 = s.fCamX[cam2], y2 = s.fCamY[cam2];
            double a1 = PuckEdgeAngle(s, cameras, cam1, edge1), a2 = PuckEdgeAngle(s, cameras, cam2, edge2);
            double dx1 = Math.Cos(a1), dy1 = Math.Sin(a1);
            double dx2 = Math.Cos(a2), dy2 = Math.Sin(a2);
            double det = dx1 * dy2 - dy1 * dx2;
            x = y = 0;
            if (Math.Abs(det) < 1e-9)
                return false;
            double t = ((x2 - x1) * dy2 - (y2 - y1) * dx2) / det;
            x = x1 + t * dx1;
            y = y1 + t * dy1;
            return t >= 0;
        }

        #endregion
    }
}
