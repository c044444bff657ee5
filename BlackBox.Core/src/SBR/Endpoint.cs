#pragma warning disable 1591

namespace BlackBox.Core.SBR
{
    /// <summary>
    /// The pen tray's I2C endpoints; a read reply starts with the endpoint it answers.
    /// </summary>
    public enum Endpoint : byte
    {
        BUTTON_STATUS = 0x20,
        LED_STATUS = 0x21
    }
}
