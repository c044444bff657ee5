/*
 * Thrown by CommandLineOptions.Process when an argument's key matches no option's parameter or
 * aliases.
 */
using System;
using System.Runtime.Serialization;

namespace BlackBox.Utilities
{
    [Serializable]
    public sealed class UnknownCommandLineOptionException : Exception
    {
        public UnknownCommandLineOptionException()
            : this("Unknown command line option found.")
        {
        }

        public UnknownCommandLineOptionException(string message)
            : base(message)
        {
        }

        public UnknownCommandLineOptionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor that, together with Serializable, lets the exception be
        /// rebuilt after serialization.
        /// </summary>
        private UnknownCommandLineOptionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
