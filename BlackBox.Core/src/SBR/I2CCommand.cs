/*
 * Plain value struct of public fields: a write flag, an I2C address, a length byte and one data
 * byte, set together by the constructor.
 */
#pragma warning disable 1591

namespace BlackBox.Core.SBR
{
    /// <summary>
    /// Represents an I2C command.
    /// </summary>
    public struct I2CCommand
    {
        public bool writeCommand;
        public I2CAddress address;
        public byte length;
        public byte data;

        public I2CCommand(bool writeCommand, I2CAddress address, byte length, byte data)
        {
            this.writeCommand = writeCommand;
            this.address = address;
            this.length = length;
            this.data = data;
        }
    }
}
