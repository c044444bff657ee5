/*
 * Simulates the I2C port in-process. Writes keep the last button word (address 0x20) and LED byte
 * (0x21). Reads queue a reply that a System.Timers timer later delivers through the registered
 * callbacks as READ_I2CPORT, one reply per tick.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    public class SimulateI2C : I2CInterface
    {
        private uint deviceID;
        private ParameterDataCallback I2C_Callback;

        /// <summary>
        /// Locked because reads add from the caller's thread while OnTimer removes on a timer
        /// thread.
        /// </summary>
        private List<I2CData> queue = new List<I2CData>();
        private Timer simTimer;
        private int executionTime = 100;
        private ushort i2cButtonCommand;
        private byte i2cLedCommand;
        public int ExcecutionTime
        {
            get { return executionTime; }
            set { executionTime = value; }
        }

        public SimulateI2C()
        {
            simTimer = new Timer();
            simTimer.Elapsed += OnTimer;
        }

        public void RegisterDelegate(uint ID, ParameterDataCallback newDeligate)
        {
            deviceID = ID;
            I2C_Callback += newDeligate;
        }

        public void UnRegisterDelegate(ParameterDataCallback oldDeligate)
        {
            // After unregistering, any remaining queued replies are reported with device ID 0.
            deviceID = 0;
            I2C_Callback -= oldDeligate;
        }

        public bool ReadI2CPort(byte address, byte length)
        {
            I2CData data = new I2CData(address);

            // Other addresses queue an empty reply, so the callback receives only the address
            // byte.
            if (address == 0x20)
            {
                // Button reads return the complement of the last written word; writing 0x0008
                // reads back 0xFFF7, bytes {0xF7, 0xFF} on a little-endian machine.
                data.Data = BitConverter.GetBytes((ushort)~i2cButtonCommand);
            }
            else if (address == 0x21)
            {
                data.Data = new byte[] { i2cLedCommand };
            }
            lock (queue) queue.Add(data);

            // Changing ExcecutionTime takes effect at the next read, which stops the timer,
            // updates the interval and restarts it.
            if (simTimer.Interval != executionTime)
            {
                simTimer.Enabled = false;
                simTimer.Interval = executionTime;
            }
            if (!simTimer.Enabled)
            {
                simTimer.Enabled = true;
            }

            return true;
        }

        public bool WriteI2CPort(byte address, byte[] data)
        {
            if (address == 0x20)
            {
                // Requires at least two bytes; the byte order follows BitConverter.
                i2cButtonCommand = BitConverter.ToUInt16(data, 0);
            }
            else if (address == 0x21)
            {
                i2cLedCommand = data[0];
            }
            return true;
        }

        private void OnTimer(object sender, ElapsedEventArgs e)
        {
            // Disabled while handling so ticks do not overlap, then re-enabled, so the timer keeps
            // ticking even when the queue is empty.
            simTimer.Enabled = false;
            lock (queue)
            if (I2C_Callback != null && queue.Count > 0)
            {
                I2CData i2cData = queue[0];
                // For address 0x20 with two data bytes, the payload is three bytes: the address
                // followed by the data.
                byte[] raiseData = new byte[i2cData.Data.Length + 1];
                raiseData[0] = i2cData.Address;

                for (int i = 0; i < i2cData.Data.Length; i++)
                {
                    raiseData[i + 1] = i2cData.Data[i];
                }

                queue.RemoveAt(0);
                I2C_Callback(deviceID, Parameter.READ_I2CPORT, raiseData, (uint)raiseData.Length, 0);
            }
            simTimer.Enabled = true;
        }

        struct I2CData
        {
            public byte Address;
            public byte[] Data;

            public I2CData(byte address)
            {
                Address = address;
                Data = new byte[0];
            }
        }
    }
}
