#pragma warning disable 1591

namespace BlackBox.Core.SBR
{
    /// <summary>
    /// LED commands written to the LED_STATUS endpoint, one bit per LED; RESERVRED lights none (all LEDs off).
    /// </summary>
    public enum LEDStatus : byte
    {
        ERROR = 0x01,
        PAUSE = 0x02,
        COMM = 0x04,
        BYPASS = 0x08,
        TRAYSET = 0x10,
        FAIL = 0x20,
        PASS = 0x40,
        TRAYPRESENT = 0x80,
        RESERVRED = 0x00
    }
}
