#pragma warning disable 1591

namespace BlackBox.Core.SBR
{
    /// <summary>
    /// Button states read from the BUTTON_STATUS endpoint (after complementing the reply), one bit per button;
    /// ALL_RELEASE is no button pressed.
    /// </summary>
    public enum ButtonStatus : ushort
    {
        ALL_RELEASE = 0x0000,
        SNIP = 0x0001,
        CENTERING_PAD = 0x0002,
        UP = 0x0004,
        DOWN = 0x0008,
        TRAY_OPEN_LATCH = 0x0010,
        TRAY_CLOSE_LATCH = 0x0020,
        RESERVU = 0x0040,
        RESERVD = 0x0080,
        TRAY_PRESENCE = 0x0100
    }
}
