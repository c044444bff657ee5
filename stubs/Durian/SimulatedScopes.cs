// Part of the stand-in for the controller board (see SimulatedDevice.cs): its cameras' scopes and raster images.
// Scopes are switched on per (camera, scope type); while a scope-data callback is registered (or a capture runs)
// the board sends, about 10 times a second on a thread of its own, one frame of TotalPixels values per LED of every
// enabled scope, at the levels of the run's input file (SimulatedInput.cs: "scope" lines; flat 20 by default).
// A capture writes the frames it sees to its file (a relative name is taken from the folder of this library), as
// text: a '#' line that gives the format, then one frame a line. While the driver's raster count is not 0 the
// driver sends raster images of every camera (camera 0 first, the last one marked complete): RasterHeight rows of
// TotalPixels 16-bit values, at the level of the input's "raster" lines (600 by default), the first and last row at
// a tenth of it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Durian.Interop.Driver;
using Durian.Interop.TouchScreen;

namespace Durian.Simulation
{
    internal partial class SimulatedDevice
    {
        public const uint DefaultScopeLevel = 20;
        public const uint DefaultRasterLevel = 600;
        public const uint RasterHeight = 10;
        private const int ScopeTypeCount = (int)ScopeType.eScopeAcne + 1;
        private const int FramePeriodMs = 100;

        #region Raster (driver-wide: the driver connects to one device)

        public static RasterImageCallback RasterCallback;
        public static IntPtr RasterParam;
        public static volatile int RasterCount;

        #endregion

        private readonly object scopeSync = new object();
        private Thread frameThread;
        /// <summary>
        /// Enabled scopes and scopes asked for once (NW_CaptureScope), by [camera, scope type]; made on first use.
        /// </summary>
        private bool[,] scopeOn;
        private bool[,] scopeAsked;
        private readonly Dictionary<uint, uint[]> referenceScopes = new Dictionary<uint, uint[]>();
        private StreamWriter capture;
        private int captureLeft;
        private DateTime captureStart;

        private bool[,] ScopeOn { get { return scopeOn ?? (scopeOn = new bool[NumCameras, ScopeTypeCount]); } }
        private bool[,] ScopeAsked { get { return scopeAsked ?? (scopeAsked = new bool[NumCameras, ScopeTypeCount]); } }

        public uint TotalPixels { get { return TouchScreenInterop.NW_GetTotalPixels(Id); } }

        #region Scope switches

        public bool IsScopeOn(uint camera, ScopeType type)
        {
            lock (scopeSync)
            {
                return camera < NumCameras && (int)type < ScopeTypeCount && ScopeOn[camera, (int)type];
            }
        }

        /// <summary>
        /// Switches a scope; a change is reported through the scope-change callbacks.
        /// </summary>
        public bool SetScope(uint camera, uint led, ScopeType type, bool on)
        {
            lock (scopeSync)
            {
                if (camera >= NumCameras || (int)type >= ScopeTypeCount)
                    return false;
                if (ScopeOn[camera, (int)type] == on)
                    return true;
                ScopeOn[camera, (int)type] = on;
            }
            uint id = Id;
            Dispatcher.PostEach(ScopeChange, cb => cb(id, camera, led, type, on));
            return true;
        }

        public bool SetAllScopes(ScopeType type, bool on)
        {
            bool ok = true;
            for (uint camera = 0; camera < NumCameras; camera++)
                ok &= SetScope(camera, 0, type, on);
            return ok;
        }

        /// <summary>
        /// Asks for one frame of a scope with the next frames.
        /// </summary>
        public bool AskScope(uint camera, ScopeType type)
        {
            lock (scopeSync)
            {
                if (camera >= NumCameras || (int)type >= ScopeTypeCount)
                    return false;
                ScopeAsked[camera, (int)type] = true;
            }
            StartFrames();
            return true;
        }

        #endregion

        #region Frames

        /// <summary>
        /// The level the input gives a scope: the last "scope" line whose camera and type (where given) match;
        /// uint.MaxValue for "off".
        /// </summary>
        private static uint ScopeLevel(uint camera, ScopeType type)
        {
            uint level = DefaultScopeLevel;
            foreach (string[] words in SimulatedInput.Lines)
            {
                if (words.Length >= 2 && String.Equals(words[0], "scope", StringComparison.OrdinalIgnoreCase)
                    && (words.Length < 3 || SimulatedDevice.Number(words[2]) == camera)
                    && (words.Length < 4 || String.Equals(words[3], type.ToString(), StringComparison.OrdinalIgnoreCase)
                        || words[3] == ((int)type).ToString(CultureInfo.InvariantCulture)))
                    level = String.Equals(words[1], "off", StringComparison.OrdinalIgnoreCase) ? uint.MaxValue : SimulatedDevice.Number(words[1]);
            }
            return level;
        }

        /// <summary>
        /// The scope the camera sees now (TotalPixels values), or null when the input turns it off.
        /// </summary>
        public uint[] Scope(uint camera, uint led, ScopeType type)
        {
            uint level = ScopeLevel(camera, type);
            if (camera >= NumCameras || led >= NumLEDs || level == uint.MaxValue)
                return null;
            uint[] frame = new uint[TotalPixels];
            for (int i = 0; i < frame.Length; i++)
                frame[i] = level;
            return frame;
        }

        public void SaveReferenceScopes()
        {
            lock (scopeSync)
            {
                for (uint camera = 0; camera < NumCameras; camera++)
                    for (uint led = 0; led < NumLEDs; led++)
                        referenceScopes[camera << 8 | led] = Scope(camera, led, ScopeType.SCOPE_NORMAL);
            }
        }

        /// <summary>
        /// The scope saved by SaveReferenceScopes (zeros before).
        /// </summary>
        public uint[] ReferenceScope(uint camera, uint led)
        {
            lock (scopeSync)
            {
                uint[] frame;
                return referenceScopes.TryGetValue(camera << 8 | led, out frame) && frame != null ? frame : new uint[TotalPixels];
            }
        }

        /// <summary>
        /// Starts the frame thread on first use.
        /// </summary>
        public void StartFrames()
        {
            lock (scopeSync)
            {
                if (frameThread == null)
                {
                    frameThread = new Thread(SendFrames) { IsBackground = true, Name = "Simulated device frames" };
                    frameThread.Start();
                }
            }
        }

        private void SendFrames()
        {
            while (true)
            {
                Thread.Sleep(FramePeriodMs);
                try
                {
                    SendScopes();
                    SendRaster();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Simulated device: frame failed " + e);
                }
            }
        }

        /// <summary>
        /// One frame per LED of every enabled or asked-for scope (a capture asks for every camera's normal scope).
        /// </summary>
        private void SendScopes()
        {
            bool listened = ScopeData.Snapshot().Length > 0;
            List<KeyValuePair<uint, ScopeType>> due = new List<KeyValuePair<uint, ScopeType>>();
            lock (scopeSync)
            {
                bool[,] on = ScopeOn, asked = ScopeAsked;
                for (int type = 0; type < ScopeTypeCount; type++)
                {
                    for (uint camera = 0; camera < NumCameras; camera++)
                    {
                        if (on[camera, type] || asked[camera, type] || (capture != null && type == (int)ScopeType.SCOPE_NORMAL))
                            due.Add(new KeyValuePair<uint, ScopeType>(camera, (ScopeType)type));
                        asked[camera, type] = false;
                    }
                }
                if (!IsConnected || (!listened && capture == null))
                    return;
            }
            uint id = Id;
            foreach (KeyValuePair<uint, ScopeType> scope in due)
            {
                for (uint led = 0; led < NumLEDs; led++)
                {
                    uint[] frame = Scope(scope.Key, led, scope.Value);
                    if (frame == null)
                        continue;
                    Capture(scope.Key, led, scope.Value, frame);
                    // Taken again for every frame: a callback that removed itself hears no more frames.
                    foreach (ScopeDataCallback cb in ScopeData.Snapshot())
                    {
                        try
                        {
                            cb(id, (byte)scope.Key, (byte)led, scope.Value, (uint)frame.Length, (uint[])frame.Clone());
                        }
                        catch (Exception e)
                        {
                            // A native driver would not see the caller's exception either.
                            Console.Error.WriteLine("Simulated device: scope callback threw " + e);
                        }
                    }
                }
            }
        }

        #endregion

        #region Scope capture

        /// <summary>
        /// Starts writing frames to the file: count frames, or until StopCapture when count is 0 or less.
        /// </summary>
        public bool StartCapture(string file, int count)
        {
            if (String.IsNullOrEmpty(file))
                return false;
            StopCapture();
            string path = Path.Combine(Path.GetDirectoryName(typeof(SimulatedDevice).Assembly.Location), file);
            lock (scopeSync)
            {
                capture = new StreamWriter(path, false);
                capture.WriteLine("# scope capture: one frame a line: C<camera+1>, L<led+1>, <scope type>, <ms since start>ms, then " + TotalPixels + " pixel values");
                captureLeft = count > 0 ? count : -1;
                captureStart = DateTime.UtcNow;
            }
            StartFrames();
            return true;
        }

        public void StopCapture()
        {
            lock (scopeSync)
            {
                if (capture != null)
                    capture.Dispose();
                capture = null;
            }
        }

        private void Capture(uint camera, uint led, ScopeType type, uint[] frame)
        {
            lock (scopeSync)
            {
                if (capture == null)
                    return;
                capture.Write("C{0}, L{1}, {2}, {3}ms", camera + 1, led + 1, type, (int)(DateTime.UtcNow - captureStart).TotalMilliseconds);
                foreach (uint value in frame)
                    capture.Write(", " + value);
                capture.WriteLine();
                if (captureLeft > 0 && --captureLeft == 0)
                    StopCapture();
            }
        }

        #endregion

        #region Raster

        /// <summary>
        /// The level the input gives a camera's raster (the last "raster" line whose camera, where given, matches).
        /// </summary>
        private static uint RasterLevel(uint camera)
        {
            uint level = DefaultRasterLevel;
            foreach (string[] words in SimulatedInput.Lines)
            {
                if (words.Length >= 2 && String.Equals(words[0], "raster", StringComparison.OrdinalIgnoreCase)
                    && (words.Length < 3 || SimulatedDevice.Number(words[2]) == camera))
                    level = SimulatedDevice.Number(words[1]);
            }
            return level;
        }

        /// <summary>
        /// One raster image of every camera, camera 0 first and the last one complete.
        /// </summary>
        private void SendRaster()
        {
            RasterImageCallback cb = RasterCallback;
            if (cb == null || RasterCount == 0 || !IsConnected || this != Instance)
                return;
            uint width = TotalPixels;
            short[] image = new short[width * RasterHeight];
            IntPtr pix = Marshal.AllocHGlobal(image.Length * sizeof(short));
            try
            {
                for (uint camera = 0; camera < NumCameras; camera++)
                {
                    uint level = RasterLevel(camera);
                    for (uint row = 0; row < RasterHeight; row++)
                    {
                        short value = (short)Math.Min(short.MaxValue, row == 0 || row == RasterHeight - 1 ? level / 10 : level);
                        for (uint x = 0; x < width; x++)
                            image[row * width + x] = value;
                    }
                    Marshal.Copy(image, 0, pix, image.Length);
                    cb(Id, RasterParam, (byte)camera, true, camera == NumCameras - 1, pix, width, RasterHeight);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pix);
            }
        }

        #endregion
    }
}
