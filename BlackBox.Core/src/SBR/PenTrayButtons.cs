#pragma warning disable 1591

namespace BlackBox.Core.SBR
{
    /// <summary>
    /// A pen tray button, as SBRPenTrayTestTask.ButtonResult takes it.
    /// </summary>
    public enum PenTrayButtons
    {
    }
}
