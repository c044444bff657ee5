/*
 * Reads and writes single bits of a byte array or a 16-bit value through a BitArray, with the
 * UInt16 overloads converting to bytes and delegating, so both share one bit numbering.
 */
using System;
using System.Collections;

namespace BlackBox.Core.Tasks
{
    public class BitData
    {
        /// <summary>
        /// Bit n is bit n%8 of byte n/8, counting from the least significant bit; {0x01, 0x80} has
        /// bits 0 and 15 set.
        /// </summary>
        public static bool getBit(byte[] data, int bitNumber)
        {
            BitArray bitBuffer = new BitArray(data);
            return bitBuffer.Get(bitNumber);
        }
        public static bool getBit(UInt16 data, int bitNumber)
        {
            byte[] buffer = BitConverter.GetBytes(data);
            return getBit(buffer, bitNumber);
        }

        public static void setBit(ref byte[] data, int bitNumber, bool On)
        {
            BitArray bitBuffer = new BitArray(data);
            bitBuffer.Set(bitNumber, On);
            // Danger, .NET Bitarray is LSB
            bitBuffer.CopyTo(data, 0);            
        }
        public static void setBit(ref UInt16 data, int bitNumber, bool On)
        {
            byte[] buffer = BitConverter.GetBytes(data);
            setBit(ref buffer, bitNumber, On);
            data = BitConverter.ToUInt16(buffer, 0);
        }
    }
}
