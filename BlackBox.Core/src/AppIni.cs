/*
 * Exposes one process-wide IniFile for App.ini, created once by a static initializer and shared by
 * every caller through Instance.
 */
using Ini;
using Ini.IO;

namespace BlackBox.Core {
    public class AppIni  {

        /// <summary>
        /// Instance of App.ini file
        /// </summary>
        public static IniFile Instance {
            get { return _instance; }
        }

        /// <summary>
        /// Instance of App.ini file value.
        /// </summary>
        private static IniFile _instance = new IniFile("App.ini");
    }
}
