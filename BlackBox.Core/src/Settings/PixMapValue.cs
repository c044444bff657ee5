/*
 * Holds ten 10-bit values and converts them between three forms: a uint array, a 14-byte packed
 * buffer, and the text "[a, b, ..., j]". ToString writes that text and the string constructor
 * reads it back. Packing runs in groups of four values per five bytes, most significant bits
 * first. Values 0-3 fill bytes 0-4, values 4-7 fill bytes 5-9, and values 8-9 fill bytes 10-12.
 */
using System;

namespace BlackBox.Core.Settings
{
    public class PixMapValue
    {
        private uint[] value;

        public PixMapValue(uint[] value)
        {
            this.value = value;
        }

        public PixMapValue(byte[] data)
        {
            value = ParseData(data);
        }

        /// <summary>
        /// Expects ten comma-separated decimal numbers; the brackets become spaces, which
        /// uint.Parse accepts around digits. Fewer entries leave the rest at zero, and more than
        /// ten throw IndexOutOfRangeException.
        /// </summary>
        public PixMapValue(string data)
        {
            data = data.Replace('[', ' ');
            data = data.Replace(']', ' ');
            value = new uint[10];
            int i = 0;
            foreach (string v in data.Split(','))
            {
                value[i] = uint.Parse(v);
                i++;
            }
        }

        public uint[] Value
        {
            get
            {
                return value;
            }
        }

        public byte[] Bytes
        {
            get
            {
                // Each cast keeps only the low eight bits, so values above 0x3FF lose their top
                // bits. Example: value[0] = 0x3FF and value[1] = 0 give byte 0 = 0xFF and byte 1 =
                // 0xC0. The last data byte carries value[9]'s low four bits with its low nibble
                // set to 0xF, followed by a 0xFF byte.
                return new byte[] { 
                    (byte)(value[0] >> 2), // 1
                    (byte)(value[0] << 6 | value[1] >> 4), // 2
                    (byte)(value[1] << 4 | value[2] >> 6), // 3
                    (byte)(value[2] << 2 | value[3] >> 8), // 4
                    (byte)(value[3]), // 5 
                    (byte)(value[4] >> 2), // 6
                    (byte)(value[4] << 6 | value[5] >> 4), // 7
                    (byte)(value[5] << 4 | value[6] >> 6), // 8
                    (byte)(value[6] << 2 | value[7] >> 8), // 9
                    (byte)(value[7]), // 10
                    (byte)(value[8] >> 2), // 11
                    (byte)(value[8] << 6 | value[9] >> 4), // 12
                    (byte)(value[9] << 4 | 0xf), //13
                    0xff // 14
                };
            }
        }

        private uint[] ParseData(byte[] data)
        {
            // Reverses Bytes and needs at least 13 bytes; the fourteenth is ignored. The 0x3FF
            // mask drops bits that belong to the neighbouring value. Example: bytes 0xFF and 0xC0
            // give 0x3FC | 0x3 = 0x3FF for value[0].
            return new uint[] { 
                0x0000003ff & ((uint)data[0] << 2 | (uint)data[1] >> 6),
                0x0000003ff & ((uint)data[1] << 4 | (uint)data[2] >> 4 ),
                0x0000003ff & ((uint)data[2] << 6 | (uint)data[3] >> 2 ),
                0x0000003ff & ((uint)data[3] << 8 | (uint)data[4]),
                0x0000003ff & ((uint)data[5] << 2 | (uint)data[6] >> 6 ),
                0x0000003ff & ((uint)data[6] << 4 | (uint)data[7] >> 4 ),
                0x0000003ff & ((uint)data[7] << 6 | (uint)data[8] >> 2 ),
                0x0000003ff & ((uint)data[8] << 8 | (uint)data[9]),
                0x0000003ff & ((uint)data[10] << 2 | (uint)data[11] >> 6 ),
                0x0000003ff & ((uint)data[11] << 4 | (uint)data[12] >> 4 )
            };
        }

        public override string ToString()
        {
            return string.Format("[{0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}]", value[0],
                value[1], value[2], value[3], value[4], value[5], value[6], value[7], value[8], value[9]);
        }
    }
}
