/*
 * Exception type for invalid default values found in a settings XML document; its constructors
 * only pass arguments to Exception.
 */
using System;
using System.Runtime.Serialization;
namespace BlackBox.Core.Settings
{
    [Serializable]
    public sealed class InvalidXmlDefaultSettingsException : Exception
    {
        /// <summary>
        /// Chains to the message constructor, so this fixed text becomes Message.
        /// </summary>
        public InvalidXmlDefaultSettingsException() : this( "Invalid xml default settings found in the settings XML." ) { }
        public InvalidXmlDefaultSettingsException( String message ) : base( message ) { }
        public InvalidXmlDefaultSettingsException( String message , Exception innerException ) : base( message , innerException ) { }
        /// <summary>
        /// Serialization rebuilds the exception through this constructor; private suffices because
        /// the class is sealed.
        /// </summary>
        private InvalidXmlDefaultSettingsException( SerializationInfo info , StreamingContext context ) : base( info , context ) { }
    }
}
