// Stand-in for the external position camera ("Cyclops") that is placed on the panel, looks at the dot pattern the
// panel paints and reports which pattern dot it sits on, frame by frame. No such camera can be had here: the
// camera is "connected" when the environment variable BLACKBOX_CYCLOPS_INPUT names an existing file, and what it
// sees comes from that file: one position per line, "column,row" in pattern dots (invariant culture; blank lines
// and lines starting with '#' are skipped). The lines are played at 30 a second from Start: each frame shows the
// line of the time passed, however long the frames before it took to be handled; after the last one the camera
// keeps seeing that position, as a camera left in place does.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;

namespace PositionCamera
{
    public sealed class CyclopsCamera
    {
        public const string InputVariable = "BLACKBOX_CYCLOPS_INPUT";
        private const int FrameInterval = 1000 / 30;

        private readonly List<PointF> positions = new List<PointF>();
        private Thread thread;
        private volatile bool running;

        /// <summary>
        /// Raised on the camera's own thread for every frame, with the pattern dot the camera sees.
        /// </summary>
        public event Action<PointF> Frame;

        private CyclopsCamera(string file)
        {
            foreach (string line in File.ReadAllLines(file))
            {
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#"))
                {
                    continue;
                }
                string[] parts = text.Split(',');
                positions.Add(new PointF(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// The connected camera, or null when there is none.
        /// </summary>
        public static CyclopsCamera Find()
        {
            string file = Environment.GetEnvironmentVariable(InputVariable);
            if (String.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return null;
            }
            return new CyclopsCamera(file);
        }

        public void Start()
        {
            running = true;
            thread = new Thread(Run) { IsBackground = true, Name = "Cyclops camera" };
            thread.Start();
        }

        public void Stop()
        {
            running = false;
        }

        private void Run()
        {
            int start = Environment.TickCount;
            while (running && positions.Count > 0)
            {
                Thread.Sleep(FrameInterval);
                Action<PointF> handler = Frame;
                if (running && handler != null)
                {
                    handler(positions[Math.Min((Environment.TickCount - start) / FrameInterval, positions.Count - 1)]);
                }
            }
        }
    }
}
