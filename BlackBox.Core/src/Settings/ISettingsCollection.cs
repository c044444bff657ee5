namespace BlackBox.Core.Settings
{
    /// <summary>
    /// A named set of settings.
    /// </summary>
    public interface ISettingsCollection
    {
        ISetting this[string name] { get; }
    }
}
