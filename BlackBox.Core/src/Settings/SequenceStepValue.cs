/*
 * Keeps a sequence step as raw bytes and converts between them and a hex string such as "0x0A1B",
 * which holds the bytes 0x0A and 0x1B.
 */
using System;

namespace BlackBox.Core.Settings
{
    public class SequenceStepValue
    {
        private byte[] value;

        public SequenceStepValue(byte[] data)
        {
            value = data;
        }

        public SequenceStepValue(string data)
        {
            // Removes every "0x", then reads two hex digits per byte; an odd trailing digit is
            // dropped.
            data = data.Replace("0x", "");
            int length = data.Length / 2;
            value = new byte[length];

            for (int i = 0; i < length; i++)
            {
                value[i] = Convert.ToByte(data.Substring(2 * i, 2), 16);
            }
        }

        public byte[] Bytes
        {
            get
            {
                return value;
            }
        }

        public override string ToString()
        {
            return string.Format("0x{0}", string.Join(string.Empty, Array.ConvertAll(value, x => x.ToString("X2"))));
        }
    }
}
