namespace BlackBox.Core.Services
{
    /// <summary>
    /// The archive of files written during one test cycle.
    /// </summary>
    public interface IPackageService
    {
        IPackagePart Create(string name, string type);
        /// <summary>
        /// Creates name.extension, or name_01.extension, name_02.extension ... if it already exists.
        /// </summary>
        IPackagePart CreateAndIncrement(string name, string extension, string type);
        void Close();
    }
}
