#pragma warning disable 1591

namespace BlackBox.Core.SBR
{
    /// <summary>
    /// I2C addresses of the pen tray's button board.
    /// </summary>
    public enum I2CAddress : byte
    {
        Button = 0x20,
        LED = 0x21
    }
}
