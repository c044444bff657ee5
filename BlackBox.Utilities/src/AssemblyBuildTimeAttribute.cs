using System;
using System.Globalization;

namespace BlackBox.Utilities
{
    /// <summary>
    /// Encapsulates information about the add-in build time.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    internal sealed class AssemblyBuildTimeAttribute : Attribute
    {
        /// <summary>
        /// The string must be in the round-trip "o" format, for example
        /// "2015-03-01T10:20:30.0000000+01:00"; any other form throws FormatException when the
        /// attribute is read.
        /// </summary>
        public AssemblyBuildTimeAttribute(string buildTime)
        {
            BuildTime = DateTimeOffset.ParseExact(buildTime, "o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets the build time.
        /// </summary>
        public DateTimeOffset BuildTime { get; private set; }
    }
}
