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
