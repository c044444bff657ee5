namespace BlackBox.Utilities
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Contains version related build information.
    /// </summary>    
#if !ATLAS
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    internal sealed class AssemblyBuildInformationAttribute : System.Attribute
    {
        public AssemblyBuildInformationAttribute(int buildNumber, string versionControlRevision)
        {
            this.BuildNumber = buildNumber;
            this.VersionControlRevision = versionControlRevision;
        }

        public int BuildNumber { get; private set; }

        public string VersionControlRevision { get; private set; }
    }
#endif
}
