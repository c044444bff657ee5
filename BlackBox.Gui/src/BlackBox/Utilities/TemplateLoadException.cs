namespace BlackBox.Utilities {
    using System;

    /// <summary>
    /// Thrown by EmbeddedResourceExtracter when an embedded text template cannot be read or is empty.
    /// </summary>
    [Serializable]
    public sealed class TemplateLoadException : Exception {
        public TemplateLoadException()
            : base("Unable to load template.") {
        }

        public TemplateLoadException(string message, Exception innerException)
            : base(message, innerException) {
        }
    }
}
