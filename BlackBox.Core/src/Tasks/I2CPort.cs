/*
 * Forwards callback registration and I2C reads and writes to TouchScreenInterop for the device ID
 * that RegisterDelegate stores, so RegisterDelegate must run before the other calls or they
 * address device 0.
 */
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    public class I2CPort : I2CInterface
    {
        private uint deviceID;
        public void RegisterDelegate(uint ID, ParameterDataCallback newDeligate)
        {
            deviceID = ID;
            TouchScreenInterop.NW_AddParameterDataCallback(deviceID, newDeligate);
        }

        public void UnRegisterDelegate(ParameterDataCallback oldDeligate)
        {
            TouchScreenInterop.NW_RemoveParameterDataCallback(deviceID, oldDeligate);
        }

        public bool ReadI2CPort(byte address, byte length)
        {
            return TouchScreenInterop.NW_GetI2CPort(deviceID, address, length);
        }

        public bool WriteI2CPort(byte address, byte[] data)
        {
            // Only the first byte is sent; an empty array throws IndexOutOfRangeException.
            return TouchScreenInterop.NW_SetI2CPort(deviceID, address, data[0]);
        }
    }
}
