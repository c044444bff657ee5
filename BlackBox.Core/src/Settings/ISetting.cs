using System.Collections.Generic;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Settings
{
    public delegate void SettingUpdate(DurianSetting setting);

    /// <summary>
    /// One device setting, read from the device or from a model's default settings.
    /// </summary>
    public interface ISetting
    {
        object Value { get; }
        object RomValue { get; }
        List<object> History { get; }
        string Name { get; }
        string Info { get; }
        void Set(string value);
        void Undo();
        MemLocation MemLocation { get; }
        TypeSpec Type { get; }
        uint WriteCount { get; }
        uint WritesRemaining { get; }
        ParentNode ParentId { get; }
        ChildNode ChildId { get; }
    }
}
