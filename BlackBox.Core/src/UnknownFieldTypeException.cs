/*
 * Exception for an unrecognised field type, with the usual constructor set and serialization
 * support.
 */
using System;
using System.Runtime.Serialization;

namespace BlackBox.Core
{
    [Serializable]
    public sealed class UnknownFieldTypeException : Exception
    {
        public UnknownFieldTypeException() : this("Unknown field type found.") { }

        public UnknownFieldTypeException(string message) : base(message) { }

        public UnknownFieldTypeException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Used by serialization to rebuild the exception from stored data.
        /// </summary>
        private UnknownFieldTypeException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
