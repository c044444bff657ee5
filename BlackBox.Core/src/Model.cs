/*
 * Builds device model definitions from XML and keeps them in a shared registry keyed by model
 * name. Load(XElement) reads the info, connections and initialise sections at once, but only
 * stores the three default-settings elements, which their properties parse on first access and
 * chain to the base model's collections. Inheritance looks up the base name in Models at read
 * time, so every base must be registered before an inheriting model's settings, flow or SigmaSure
 * values are read. The app section is filtered to the running application's name to give its
 * settings and flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using BlackBox.Core.AppSettings;
using BlackBox.Core.Settings;
using System.Windows.Forms;
using System.Reflection;

namespace BlackBox.Core
{
    public class Model
    {
        // Xml Element name should not contain the characters in this list.
        private static readonly char[] invalidXmlElementCharacters = new char[] { '!', '#', '$', '%', '&', '\'', '(', ')', '*', '+', ',', '/', ';', '<', '=', '>', '?', '@', '[', '\\', ']', '^', '`', '{', '|', '}', '~', '"' };

        private readonly string name;
        private readonly string baseSettings;
        /// <summary>
        /// Null means the XML had no sigmasure attribute, which makes IsSigmaSure fall back to the
        /// base model.
        /// </summary>
        private bool? isSigmaSure = null;
        private List<ConnectionInfo> connections;
        private ApplicationSetting appSettings;
        private XmlSettingsCollection defaultSettings;
        private XmlSettingsCollection factoryDefaultSettings;
        private XmlSettingsCollection customerDefaultSettings;
        private Initialise initialise;
        private Info info;
        private XElement flowXML;
        /// <summary>
        /// Raw elements kept by Load; the matching collections stay null until the first read of
        /// the corresponding property parses them.
        /// </summary>
        private XElement defaultSettingsXML;
        private XElement factoryDefaultSettingsXML;
        private XElement customerDefaultSettingsXML;
        private string sigmaSureCategory;

        /// <summary>
        /// Filled by LoadAll and LoadAllFromResources; names compare case-insensitively, so
        /// "ModelA" and "modela" share one key and the later load replaces the earlier model. Base
        /// lookups index it directly and throw KeyNotFoundException when the base name is absent.
        /// </summary>
        public static readonly Dictionary<string, Model> Models = new Dictionary<string, Model>(StringComparer.InvariantCultureIgnoreCase);

        public Model(string name, string baseSettings, bool? sigmasure, string sigmasureCategory)
        {
            this.name = name;
            this.baseSettings = baseSettings;
            this.isSigmaSure = sigmasure;
            this.sigmaSureCategory = sigmasureCategory;
        }

        public string Name { get { return name; } }
        public List<ConnectionInfo> Connections { get { return connections; } }
        public ApplicationSetting AppSettings { get { return appSettings; } }
        /// <summary>
        /// Parsed once and cached, and null when this model has no defaultsettings element of its
        /// own, even if it names a base. The base collection comes through the base's own property,
        /// so a chain A, B, C is built recursively.
        /// </summary>
        public XmlSettingsCollection DefaultSettings {
            get {
                try {
                    if ((defaultSettings == null) && (defaultSettingsXML != null)) {
                        defaultSettings = XmlSettingsCollection.Load(defaultSettingsXML);

                        if (baseSettings != null) {
                            defaultSettings.AddBase(Models[baseSettings].DefaultSettings);
                        }
                    }
                } catch (InvalidXmlDefaultSettingsException) {
                    defaultSettings = null;
                    throw;
                }

                return defaultSettings;
            }
        }

        /// <summary>
        /// Same lazy parse-and-chain rule as DefaultSettings, using the factory element;
        /// CustomerDefaultSettings below follows it too.
        /// </summary>
        public XmlSettingsCollection FactoryDefaultSettings {
            get {
                try {
                    if ((factoryDefaultSettings == null) && (factoryDefaultSettingsXML != null)) {
                        factoryDefaultSettings = XmlSettingsCollection.Load(factoryDefaultSettingsXML);

                        if (baseSettings != null) {
                            factoryDefaultSettings.AddBase(Models[baseSettings].FactoryDefaultSettings);
                        }
                    }
                } catch (InvalidXmlDefaultSettingsException) {
                    factoryDefaultSettings = null;
                    throw;
                }

                return factoryDefaultSettings;
            }
        }

        public XmlSettingsCollection CustomerDefaultSettings {
            get {
                try {
                    if ((customerDefaultSettings == null) && (customerDefaultSettingsXML != null)) {
                        customerDefaultSettings = XmlSettingsCollection.Load(customerDefaultSettingsXML);

                        if (baseSettings != null) {
                            customerDefaultSettings.AddBase(Models[baseSettings].CustomerDefaultSettings);
                        }
                    }
                } catch (InvalidXmlDefaultSettingsException) {
                    customerDefaultSettings = null;
                    throw;
                }

                return customerDefaultSettings;
            }
        }

        public Model Base { get { return baseSettings == null ? null : Models[baseSettings]; } }
        public Initialise InitialiseSettings { get { return initialise; } }
        public Info InfoSettings { get { return info; } }
        /// <summary>
        /// Looks only one level up: it reads the base's flowXML field, not its FlowXML property, so
        /// if A is based on B, B on C, and only C has a flow, A gets null.
        /// </summary>
        public XElement FlowXML { get { return (flowXML == null) && (baseSettings != null) ? Models[baseSettings].flowXML : flowXML; } }

        /// <summary>
        /// Walks the base chain until a model with an explicit value is found; a root model with
        /// none reports false, and SigmaSureCategory below reports null.
        /// </summary>
        public bool IsSigmaSure {
            get {
                if (isSigmaSure != null)
                    return isSigmaSure.Value;
                else if (baseSettings == null)
                    return false;
                else
                    return Models[baseSettings].IsSigmaSure;
            }
        }

        public string SigmaSureCategory {
            get {
                if (sigmaSureCategory != null)
                    return sigmaSureCategory;
                else if (baseSettings == null)
                    return null;
                else
                    return Models[baseSettings].SigmaSureCategory;
            }
        }

        /// <summary>
        /// The name attribute is required, or the Value access throws NullReferenceException. Child
        /// elements match by exact, case-sensitive name, and a missing optional section leaves its
        /// field null.
        /// </summary>
        public static Model Load(XElement modelElement) {
            string modelName = modelElement.Attribute("name").Value;
            XAttribute b = modelElement.Attribute("base");
            string baseName = null;
            if (b != null)
                baseName = b.Value;

            XAttribute sigmasureAttrib = modelElement.Attribute("sigmasure");
            bool? sigmasure = null;
            if (sigmasureAttrib != null) {
                bool outval = false;
                // A present but unparsable value such as "yes" leaves outval false, so the model
                // gets an explicit false and no longer inherits from its base.
                bool.TryParse(sigmasureAttrib.Value, out outval);
                sigmasure = outval;
            }

            XAttribute sigmasureCategoryAttrib = modelElement.Attribute("sigmasurecategory");
            string sigmasureCategory = null;
            if (sigmasureCategoryAttrib != null) {
                sigmasureCategory = sigmasureCategoryAttrib.Value;
            }

            Model m = new Model(modelName, baseName, sigmasure, sigmasureCategory);

            XElement infoElement = modelElement.Element("info");
            if (infoElement != null)
                m.info = Info.Load(infoElement);

            XElement connectionsElement = modelElement.Element("connections");
            if (connectionsElement != null)
                m.connections = ConnectionInfo.Load(modelName, connectionsElement);

            XElement initialiseElement = modelElement.Element("initialise");
            if (initialiseElement != null)
                m.initialise = Initialise.Load(initialiseElement);

            XElement defaultSettingsElement = modelElement.Element("defaultsettings");
            if (defaultSettingsElement != null)
                m.defaultSettingsXML = defaultSettingsElement;

            XElement factoryDefaultSettingsElement = modelElement.Element("factorydefaultsettings");
            if (factoryDefaultSettingsElement != null)
                m.factoryDefaultSettingsXML = factoryDefaultSettingsElement;

            XElement customerDefaultSettingsElement = modelElement.Element("customerdefaultsettings");
            if (customerDefaultSettingsElement != null)
                m.customerDefaultSettingsXML = customerDefaultSettingsElement;

            // Created before the app section is examined so AppSettings is never null, even for
            // models without settings for the running application.
            m.appSettings = new ApplicationSetting(m);

            XElement appElement = modelElement.Element("app");
            if (appElement != null) {
                string appName = TaskCommon.GetAppName();

                // Validate the app name before using it
                if (HasInvalidXMLElementCharacters(appName)) {
                    // Thrown inside Load(XElement), so the file and stream overloads also catch
                    // it, show their message box and rethrow.
                    throw new XmlException(string.Format("{0} is not a valid XML element name.", appName));
                }

                string appNameWithoutPrefix;
                // Tries the full upper-cased name first; for an application "ab_cd" that is AB_CD,
                // then the part after the first underscore, CD. With no underscore IndexOf gives
                // -1, so the second lookup repeats the first.
                XElement appElement2 = appElement.Element(appName.ToUpperInvariant());
                if (appElement2 == null) {
                    appNameWithoutPrefix = appName.Substring(appName.IndexOf('_') + 1);
                    appElement2 = appElement.Element(appNameWithoutPrefix.ToUpperInvariant());
                }

                if (appElement2 != null) {
                    XElement appSettingsElement = appElement2.Element("settings");
                    if (appSettingsElement != null)
                        m.appSettings.Load(appSettingsElement);

                    XElement flowElement = appElement2.Element("flow");
                    if (flowElement != null)
                        m.flowXML = flowElement;
                }
            }

            return m;
        }

        /// <summary>
        /// Checks only the listed punctuation and the first character, and returns false for null
        /// or empty text. For example "3D" and ".x" are rejected, while a name containing a space
        /// passes.
        /// </summary>
        private static bool HasInvalidXMLElementCharacters(string text) {
            if ((text == null) || (text == string.Empty))
                return false;

            // Check for bad characters
            if (text.IndexOfAny(invalidXmlElementCharacters) != -1) {
                return true;
            }

            // Check that it does not start with a number, '-' or '.',
            char c = text[0];
            if (Char.IsDigit(c) || c.Equals('-') || c.Equals('.')) {
                return true;
            }

            return false;
        }

        public static Model Load(string filename) {
            try {
                // SetLineInfo keeps line positions on the loaded elements. Only XmlException is
                // caught; the user sees the file name and message, then the exception is rethrown
                // to the caller.
                return Load(XElement.Load(filename, LoadOptions.SetLineInfo));
            } catch (System.Xml.XmlException xmlException) {
                MessageBox.Show(string.Format("Error loading {0}.\r\n{1}", filename, xmlException.Message));
                throw;
            }
        }

        public static Model Load(Stream stream) {
            try {
                return Load(XElement.Load(new StreamReader(stream), LoadOptions.SetLineInfo));
            } catch (System.Xml.XmlException xmlException) {
                MessageBox.Show(string.Format("Error loading stream.\r\n{0}", xmlException.Message));
                throw;
            }
        }

        public static void LoadAll(string path) {
            // A missing directory is silently skipped; subfolders are searched too, and an
            // exception from one file ends the loop with the files already processed left in
            // Models.
            if (Directory.Exists(path)) {
                string[] files = Directory.GetFiles(path, "*.xml", SearchOption.AllDirectories);
                foreach (string file in files) {
                    Model m = Load(file);
                    Models[m.Name] = m;
                }
            }
        }

        /// <summary>
        /// Loads all the Model files from the manifest resources and adds them to the
        /// set of available models.
        /// </summary>
        public static void LoadAllFromResources(string path) {
            // Manifest resource names are the default namespace plus the folder path joined by
            // dots, so a path of "Models" matches names such as "BlackBox.Core.Models.Unit.xml".
            Assembly assemblyToLoadFrom = Assembly.GetExecutingAssembly();
            string[] names = assemblyToLoadFrom.GetManifestResourceNames();
            foreach (string resource in names) {
                if (resource.StartsWith("BlackBox.Core." + path) && resource.EndsWith(".xml")) {
                    using (Stream stream = assemblyToLoadFrom.GetManifestResourceStream(resource)) {
                        Model m = Load(stream);
                        Models[m.Name] = m;
                    }
                }
            }
        }

        public struct Info {
            public string Size { get; private set; }
            public string Customer { get; private set; }

            internal static Info Load(XElement element) {
                Info info = new Info();

                XAttribute sizeAttrib = element.Attribute("size");
                if (sizeAttrib != null) {
                    info.Size = sizeAttrib.Value;
                }

                XAttribute customerAttrib = element.Attribute("customer");
                if (customerAttrib != null) {
                    info.Customer = customerAttrib.Value;
                }

                return info;
            }
        }

        /// <summary>
        /// The model, vid, pid and rev attributes are required; a missing one makes Load throw
        /// NullReferenceException.
        /// </summary>
        public struct Initialise {

            public uint Model { get; private set; }
            public uint VendorId { get; private set; }
            public uint ProductId { get; private set; }
            public uint Revision { get; private set; }
            public bool DriverMode { get; private set; }

            internal static Initialise Load(XElement element) {
                Initialise init = new Initialise();

                XAttribute modelAttrib = element.Attribute("model");
                // Parsed as a plain decimal number, so text that UInt32.Parse rejects throws
                // FormatException or OverflowException; the three identifiers below go through
                // Utilities.ReadValue instead.
                init.Model = System.UInt32.Parse(modelAttrib.Value);

                XAttribute vendorIdAttrib = element.Attribute("vid");
                init.VendorId = Utilities.ReadValue(vendorIdAttrib.Value);

                XAttribute productIdAttrib = element.Attribute("pid");
                init.ProductId = Utilities.ReadValue(productIdAttrib.Value);

                XAttribute productRevisionAttrib = element.Attribute("rev");
                init.Revision = Utilities.ReadValue(productRevisionAttrib.Value);

                XAttribute productDriverAttrib = element.Attribute("driver");
                if (productDriverAttrib != null) {
                    // Optional and false when absent; unlike sigmasure, an unparsable value here
                    // throws FormatException rather than becoming false.
                    init.DriverMode = bool.Parse(productDriverAttrib.Value);
                }

                return init;
            }
        }
    }
}
