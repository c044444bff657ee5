namespace BlackBox.Core.Services
{
    /// <summary>
    /// One file in a package.
    /// </summary>
    public interface IPackagePart : AbstractFileEntry
    {
        string Name { get; }
        string Type { get; }
    }
}
