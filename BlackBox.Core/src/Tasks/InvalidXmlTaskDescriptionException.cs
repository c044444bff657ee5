/*
 * Signals an unusable task description in the settings XML, offering the usual constructors plus
 * the private serialization constructor that [Serializable] exceptions need when crossing
 * boundaries.
 */
using System;
using System.Runtime.Serialization;

namespace BlackBox.Core.Tasks
{

	[Serializable]
	public sealed class InvalidXmlTaskDescriptionException : Exception
	{

		public InvalidXmlTaskDescriptionException() : this("Invalid task description found in the settings XML.")
		{
		}

		public InvalidXmlTaskDescriptionException(string message) : base(message)
		{
		}

		public InvalidXmlTaskDescriptionException(string message, Exception innerException) : base(message, innerException)
		{
		}

		private InvalidXmlTaskDescriptionException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
