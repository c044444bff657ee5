/*
 * Declares I2C port access: callbacks register per device ID, unregister by delegate alone; reads
 * and writes return bool.
 */
using Durian;
namespace BlackBox.Core.Tasks
{
    public interface I2CInterface
    {
        void RegisterDelegate(uint deviceID, Durian.Interop.TouchScreen.ParameterDataCallback newDeligate);
        void UnRegisterDelegate(Durian.Interop.TouchScreen.ParameterDataCallback oldDeligate);
        bool ReadI2CPort(byte address, byte length);
        bool WriteI2CPort(byte address, byte[] data);
    }
}
