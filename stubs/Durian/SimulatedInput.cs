// Stands in for what a real board would sense: the plain input file of a run, named by the environment variable
// BLACKBOX_SIM_INPUT. Without it the board is idle, as real hardware is when nobody touches it.
// One command a line, words separated by blanks, numbers in the invariant culture (decimal or 0x hex);
// blank lines and text after '#' are skipped.
//   module <Name> <code>          the on-board module <Name> (Linearise, Hedgehog, ...) completes with <code> (default 0)
//   moduletime <Name> <ms>        the on-board module <Name> runs <ms> milliseconds before it completes (default 200)
//   scope <level> [camera] [type] every pixel of the scope frames of that camera and scope type (name such as SCOPE_NORMAL,
//                                 or number; every camera / type when left out) is <level> (default 20); "off" instead of
//                                 a level: that scope sends no frames. The last matching line counts.
//   raster <level> [camera]       the driver's raster images of that camera (all when left out) are at <level> (default
//                                 600), their first and last rows at a tenth of it
//   i2c <address> <byte>...       a read of that I2C address answers these bytes (else what was written there, 0xFF
//                                 where nothing was; the pen-tray button register 0x20 as below)
//   i2c <address> error <code>    a read of that I2C address answers with this error code
//   i2c connector open            the pen-tray connector is broken. Its test plug ties button line 11 (register 0x20,
//                                 active low) to LED line 1 (register 0x21): LED 0x30 reads 0xff 0xf7, LED 0x32 reads
//                                 0xff 0xff; broken, the line stays high
//   i2c buttons <mask>...         a pen tray is on the connector instead: each read of the button register 0x20 takes
//                                 the next mask of pressed buttons (bit n = button line n; the last is held) and answers
//                                 its complement, low byte first
// What the board senses, played in file order (SimulatedTouches.cs); positions in device coordinates 0..32767:
//   wait <ms>                     the playback sleeps; the waits passed so far are the packets' time stamp in ms
//   y <x> <y> [status]            a Y packet of one touch (status 1 down, 2 still down (default), 3 up); several
//   y <x> <y> <status> <x> <y> <status> ...   touches of one packet are given as triples (contact ids 0, 1, ...)
//   z <x> <y> [status] ...        a Z packet, likewise (status 1 NEW (default), 2 EXCLUDE, 3 UNTOUCH)
//   offscreen <x> <y> [status]    an offscreen touch (status 1 down, 2 move (default), 3 up)
//   angle <camera> <leading> <trailing> ...   a time-stamped angles packet, one edge pair per touch (radians)
//   r <camera> <leading> <trailing> ...       an R packet of one camera, one edge pair per touch (0..32767 across
//                                 the camera's quarter view); the puck setup triangulates two cameras' edges
//                                 of the same time stamp
//   mode <ReportMode>|any         the lines after it play only while that report mode is on (any: as before)
// Each kind plays while its callback is registered: the first registration of a kind starts a playback from the
// top of the file, which waits until one of the kind's report modes is on (y: RM_YPACKET_mode, NW_REPORT_Y_PACKETS,
// STA_SEND_Y_PACKET, X_PACKET or HAPTRIBO_DATA_PACKETS; offscreen: OFFSCREEN_TOUCHES or RM_OFFSCREEN_mode;
// angle: RM_ANGLES_mode; r: CALIBRATION, rptModeR or RSTACK; z: none), then sends its lines while the mode is on,
// sleeping at every wait, and stops when the last callback of the kind is removed. So each task of a flow gets the
// file from its top, and a mode line keeps a section for the task that switches that mode on.
// The draw test module (SimulatedDrawTest.cs) hears the y lines itself while it runs, from the top of the file and
// whatever the report modes and mode lines.
// Calibration (NW_StartCalibration) plays the z lines from the top: each touch down (status 1) must land within
// 3277 of the next target (the four ADC_Dynamic points; a 5 x 5 grid across them with option 0x4); when all are
// touched calibration stops with error 0, a touch down elsewhere stops it with error 1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Durian.Simulation
{
    internal static class SimulatedInput
    {
        public const string EnvironmentVariable = "BLACKBOX_SIM_INPUT";

        private static readonly object sync = new object();
        private static string loadedPath;
        private static List<string[]> lines = new List<string[]>();

        /// <summary>
        /// Every command line of the input file, split into words (read again when the variable names another file).
        /// </summary>
        public static List<string[]> Lines
        {
            get
            {
                lock (sync)
                {
                    string path = Environment.GetEnvironmentVariable(EnvironmentVariable) ?? "";
                    if (path != loadedPath)
                    {
                        loadedPath = path;
                        lines = new List<string[]>();
                        if (path.Length > 0 && File.Exists(path))
                        {
                            foreach (string line in File.ReadAllLines(path))
                            {
                                int hash = line.IndexOf('#');
                                string text = (hash >= 0 ? line.Substring(0, hash) : line).Trim();
                                if (text.Length > 0)
                                    lines.Add(text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
                            }
                        }
                    }
                    return lines;
                }
            }
        }

        /// <summary>
        /// The words after "command leading..." on the last line that starts so (case-insensitive), or null.
        /// </summary>
        public static string[] Find(string command, params string[] leading)
        {
            string[] found = null;
            foreach (string[] words in Lines)
            {
                if (words.Length <= leading.Length || !String.Equals(words[0], command, StringComparison.OrdinalIgnoreCase))
                    continue;
                bool match = true;
                for (int i = 0; i < leading.Length && match; i++)
                    match = String.Equals(words[1 + i], leading[i], StringComparison.OrdinalIgnoreCase);
                if (match)
                {
                    found = new string[words.Length - 1 - leading.Length];
                    Array.Copy(words, 1 + leading.Length, found, 0, found.Length);
                }
            }
            return found;
        }

        /// <summary>
        /// The first number after "command leading...", or the default when no line gives one.
        /// </summary>
        public static uint Number(uint defaultValue, string command, params string[] leading)
        {
            string[] words = Find(command, leading);
            return words == null || words.Length == 0 ? defaultValue : SimulatedDevice.Number(words[0]);
        }

        public static float Float(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
