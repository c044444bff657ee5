using System;
using System.Globalization;

namespace BlackBox.Core
{
    public static class Utilities
    {
        /// <summary>
        /// Reads a number written in decimal or, with a leading "0x", in hexadecimal.
        /// </summary>
        public static uint ReadValue(string text)
        {
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return UInt32.Parse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            }
            return UInt32.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
