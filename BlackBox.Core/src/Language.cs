using System.Globalization;

namespace BlackBox.Core
{
    /// <summary>
    /// A language file and the culture it is written for.
    /// </summary>
    public class Language
    {
        public Language(CultureInfo culture, string filePath)
        {
            Culture = culture;
            FilePath = filePath;
        }

        public CultureInfo Culture { get; private set; }

        public string FilePath { get; private set; }
    }
}
