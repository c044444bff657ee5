/*
 * Declares two assembly-level attributes that stamp build metadata into the compiled assembly, so
 * code can read it back by reflection at runtime. Each may be applied only once per assembly, and
 * both keep their values in read-only properties that only their constructors set.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Runtime.Versioning;

namespace BlackBox.Utilities
{
    #region Assembly Custom Attributes

    /// <summary>
    /// Attaches the build number and Version Control revision to the assembly as a custom attribute
    /// so that it can be read at runtime.
    /// This must be inside a namespace to avoid a conflict with the AttributeUsageAttribute in the
    /// System.Reflection namespace.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    internal sealed class AssemblyBuildInformationAttribute : Attribute
    {
        public AssemblyBuildInformationAttribute(int buildNumber, string versionControlRevision)
        {
            BuildNumber = buildNumber;
            VersionControlRevision = versionControlRevision;
        }

        public int BuildNumber { get; private set; }
        public string VersionControlRevision { get; private set; }
    }

    /// <summary>
    /// Attaches the build time to the assembly as a custom attribute so that it can be read
    /// at runtime.  Should be parsed using:
    /// DateTimeOffset buildTime = DateTimeOffset.ParseExact(buildTimeString, "o", CultureInfo.InvariantCulture);
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    internal sealed class AssemblyBuildTimeAttribute : Attribute
    {
        public AssemblyBuildTimeAttribute(string buildTime)
        {
            // The text must be in the round-trip "o" format or ParseExact throws a
            // FormatException; since attribute constructors run when the attribute is read by
            // reflection, a badly formed value fails at that read and not at build time.
            BuildTime = DateTimeOffset.ParseExact(buildTime, "o", CultureInfo.InvariantCulture);
        }

        public DateTimeOffset BuildTime { get; private set; }
    }

#endregion
}
