namespace BlackBox.Utilities {
    using System;
    using System.IO;
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;

    /// <summary>
    /// Static Utility class for extracting embedded resources from BlackBox DLLs.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Extracter", Justification = "Noun version of extraction. Seems reasonable.")]
    public static class EmbeddedResourceExtracter {
        /// <summary>
        /// Extracts an embedded text file and returns its contents.
        /// </summary>
        /// <param name="assembly">The assembly in which the file is located.</param>
        /// <param name="filePath">The path to the embedded file.</param>
        /// <returns>The text that was in the given file.</returns>
        public static string LoadEmbeddedTextFile(Assembly assembly, string filePath) {
            Stream fileStream = null;

            try {
                fileStream = assembly.GetManifestResourceStream(filePath);
            }
            catch (FileNotFoundException exception) {
                throw new TemplateLoadException("Unable to load template.", exception);
            }
            catch (FileLoadException exception) {
                throw new TemplateLoadException("Unable to load template.", exception);
            }

            if (fileStream == null) {
                throw new TemplateLoadException();
            }

            string text;
            using (var reader = new StreamReader(fileStream)) {
                text = reader.ReadToEnd();
            }

            if (String.IsNullOrEmpty(text)) {
                throw new TemplateLoadException();
            }

            return text;
        }
    }
}
