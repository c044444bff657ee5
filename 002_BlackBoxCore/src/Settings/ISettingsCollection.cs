namespace BlackBox.Core.Settings
{
    /// <summary>
    /// A named set of settings.
    /// </summary>
    public interface ISettingsCollection
    {
        event SettingHandler SettingsLoaded;

        ISetting this[string name] { get; }

        void RefreshAll();
        void CommitAll();
        void ForceAllSettings();
        void UndoAll();
        void UndoROMOnlySettings();
        void CommitAllDefaults();
        void RestoreAllDefaults();
        void CheckFlashChecksum();
        void Restart();
        void LoadFile(string file);
        void SaveFile(string file);
    }
}
