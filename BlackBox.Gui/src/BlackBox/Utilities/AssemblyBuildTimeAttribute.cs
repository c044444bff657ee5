/*
 * Assembly attribute that stores a build time parsed from a round-trip date string.
 */
namespace BlackBox.Utilities
{
    using System;

    /// <summary>
    /// Contains the assembly's build time information.
    /// </summary>    
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    internal sealed class AssemblyBuildTimeAttribute : System.Attribute
    {
        public AssemblyBuildTimeAttribute(string buildTime)
        {
            // Accepts only the round-trip "o" format; any other text throws FormatException.
            this.BuildTime = DateTimeOffset.ParseExact(buildTime, "o", System.Globalization.CultureInfo.InvariantCulture);
        }

        public DateTimeOffset BuildTime { get; private set; }
    }
}
