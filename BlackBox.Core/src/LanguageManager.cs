/*
 * Finds the Language_<culture>.xml files in a Cultures folder under the current directory and
 * keeps one Language entry for each file name that parses as a culture. It then loads one of those
 * files as an XML tree, and GetText looks up strings in it by element name. The constructor picks
 * the file in this order: a culture forced through AppIni, then the thread's current culture, then
 * en-US. UpdateLanguage can switch files later, and Instance exposes one shared object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using System.Globalization;

namespace BlackBox.Core
{
    /// <summary>
    /// Manage language could be read by xml
    /// </summary>
    public class LanguageManager
    {
        /// <summary>
        /// Created when the type is first initialized, so its constructor reads the directory that
        /// is current at that moment.
        /// </summary>
        private static readonly LanguageManager _instance = new LanguageManager();
        /// <summary>
        /// Each entry pairs a parsed culture with its file path; the list stays empty when the
        /// Cultures folder is missing.
        /// </summary>
        private List<Language> languages = new List<Language>();
        /// <summary>
        /// Root element of the loaded language file, or null until a load succeeds and again after
        /// a failed load; GetText then returns empty strings.
        /// </summary>
        private XElement doc;

        public LanguageManager()
        {
            //Directory.GetCurrentDirectory() for support debug mode
            string xmlCultureFolder = string.Format("{0}\\Cultures\\",
                Directory.GetCurrentDirectory());
            // Without the folder no languages exist, so every later UpdateLanguage call fails and
            // doc stays null.
            if (Directory.Exists(xmlCultureFolder))
            {
                //find all language file
                string[] xmlPaths = Directory.GetFiles(xmlCultureFolder, "Language_*.xml");
                //Initial Languages
                this.languages = new List<Language>();
                //for each language path, construct a CultureInfo and add to the collection
                foreach (string path in xmlPaths)
                {
                    // Splitting on both markers strips prefix and extension, e.g.
                    // "Language_en-US.xml" gives the single piece "en-US".
                    string fileName = Path.GetFileName(path);
                    string[] stringSeparators = new[] { "Language_", ".xml" };
                    string[] result = fileName.Split(stringSeparators,
                        StringSplitOptions.RemoveEmptyEntries);
                    // Names that leave no piece, such as "Language_.xml", or more than one piece
                    // are ignored.
                    if (result.Length == 1)
                    {
                        // An unknown culture name makes the CultureInfo constructor throw, and
                        // that file is skipped instead of aborting the scan.
                        try
                        {
                            CultureInfo culture = new CultureInfo(result[0]);
                            Language lang = new Language(culture, path);
                            this.languages.Add(lang);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }
                }
            }

            //Specify defualt cultrue to en-US
            var defualtCulture = new CultureInfo("en-US");

            //Get Current Culture
            var currentCulture = CultureInfo.CurrentCulture;

            //Forc update to special culture
            bool isForceLanguage = AppIni.Instance.GetValue("Language"
                    , "ForceLanguage", false);
            string forceCulture = AppIni.Instance.GetValue("Language"
                , "Culture", string.Empty);
            // Short-circuit: the forced culture is tried only when ForceLanguage is true, and the
            // current culture is tried only if that attempt fails.
            if (!isForceLanguage || !this.UpdateLanguage(forceCulture))
            {
                //Update to current culture
                if (!this.UpdateLanguage(currentCulture))
                {
                    //Update to defualt culture
                    this.UpdateLanguage(defualtCulture);
                }
            }
        }

        /// <summary>
        /// Returns false without touching doc when no file matches the culture name.
        /// </summary>
        public bool UpdateLanguage(CultureInfo culture)
        {
            bool isSuccess = false;
            // Matching uses the exact culture Name; if several files parse to the same name, the
            // first one found wins.
            if (this.languages.Any(lang => lang.Culture.Name == culture.Name))
            {
                Language cur = this.languages.First(lang => lang.Culture.Name == culture.Name);
                try
                {
                    this.doc = XElement.Load(cur.FilePath);
                    isSuccess = true;
                }
                catch (Exception)
                {
                    // A file that fails to load clears doc, so the previously loaded language is
                    // not kept.
                    this.doc = null;
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// Converts the string to a CultureInfo first; an empty or unknown name returns false
        /// instead of throwing.
        /// </summary>
        public bool UpdateLanguage(string cultrueString)
        {
            CultureInfo culture;
            try
            {
                culture = new CultureInfo(cultrueString);
            }
            catch (Exception)
            {
                return false;
            }
            return UpdateLanguage(culture);
        }

        /// <summary>
        /// Returns string.Empty when nothing is loaded or no direct child of the root has this
        /// name, so missing keys never throw.
        /// </summary>
        public string GetText(string name)
        {
            if (this.doc == null)
            {
                return string.Empty;
            }

            //if there isn't such element inside file
            if (!this.doc.Elements().Any(e => e.Name == name))
            {
                return string.Empty;
            }

            //store the searched result
            string searchedString = this.doc.Elements().First(e => e.Name == name).Value;
            //switch to next line
            searchedString = searchedString.Replace("\\n", "\n");

            return searchedString;
        }

        public static LanguageManager Instance
        {
            get { return _instance; }
        }
    }
}
