using System;

namespace BlackBox.Utilities
{
    /// <summary>
    /// Encapsulates information about the add-in build.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    internal sealed class AssemblyBuildInformationAttribute : Attribute
    {
        /// <summary>
        /// Only one instance is allowed per assembly; the revision string is stored as given,
        /// including null or empty.
        /// </summary>
        public AssemblyBuildInformationAttribute(int buildNumber, string versionControlRevision)
        {
            BuildNumber = buildNumber;
            VersionControlRevision = versionControlRevision;
        }

        /// <summary>
        /// Gets the algorithmically-generated build number.
        /// </summary>
        public int BuildNumber { get; private set; }

        /// <summary>
        /// Gets the version control system (VCS) revision corresponding to the last code change included in this build.
        /// </summary>
        public string VersionControlRevision { get; private set; }
    }
}
