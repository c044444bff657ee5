#pragma warning disable 1591

namespace BlackBox.Core.SBR
{
    /// <summary>
    /// A pen tray LED, as SBRPenTrayTestTask.LEDResult takes it.
    /// </summary>
    public enum PenTrayLED
    {
    }
}
