namespace BlackBox.Core.AppSettings
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// Defines a settings container.
    /// </summary>
    public class ApplicationSetting
    {
        /// <summary>
        /// Defines the model that this application setting lives under.
        /// </summary>
        private readonly Model model;

        /// <summary>
        /// Defines a settings container with key value pairs.
        /// </summary>
        private readonly Dictionary<string, object> settingsDictionary;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationSetting"/> class.
        /// Assigns the model.
        /// </summary>
        /// <param name="model">The model this application setting lives under.</param>
        public ApplicationSetting(Model model)
        {
            this.model = model;
            this.settingsDictionary = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Gets or sets the setting with the specified string name.
        /// </summary>
        /// <value>
        /// The setting.
        /// </value>
        /// <param name="settingName">Name of the setting.</param>
        /// <returns>
        /// The setting.
        /// </returns>
        public object this[string settingName]
        {
            get
            {
                if (this.settingsDictionary.ContainsKey(settingName))
                {
                    return this.settingsDictionary[settingName];
                }

                if (this.model.Base != null)
                {
                    return this.model.Base.AppSettings[settingName];
                }

                throw new KeyNotFoundException(String.Format("Unable to retrieve a setting named {0}.", settingName));
            }

            set
            {
                this.settingsDictionary[settingName.ToUpperInvariant()] = value;
            }
        }

        /// <summary>
        /// Command for determining whether this 
        /// application setting contains a 
        /// setting with a specified setting name.
        /// </summary>
        /// <param name="settingName">The name of the setting being requested.</param>
        /// <returns>True if this application setting contains the setting being requested.</returns>
        public bool Contains(string settingName)
        {
            if (this.settingsDictionary.ContainsKey(settingName))
            {
                return true;
            }

            return this.model.Base != null && this.model.Base.AppSettings.Contains(settingName);
        }

        /// <summary>
        /// Loads the provided settings.
        /// </summary>
        /// <param name="settingsElement">The settings.</param>
        public void Load(XElement settingsElement)
        {
            XAttribute inheritsAttribute = settingsElement.Attribute("inherits");
            if (inheritsAttribute != null)
            {
                XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(inheritsAttribute.Value.ToString(), readerSettings))
                {
                    this.Load(XElement.Load(reader));
                }
            }

            string settingName;

            foreach (XElement settingElement in settingsElement.Elements())
            {
                settingName = settingElement.Name.LocalName;

                if (settingElement.HasElements)
                {
                    // Nested setting.
                    this.Load(settingName, settingElement);
                }
                else
                {
                    this.settingsDictionary[settingName] = settingElement.Value;
                }
            }
        }

        /// <summary>
        /// Load settings as children of a parent setting.
        /// </summary>
        /// <param name="parentName">The parent setting name.</param>
        /// <param name="settingsElement">The children settings.</param>
        private void Load(string parentName, XElement settingsElement)
        {
            string childSettingName;

            foreach (XElement settingElement in settingsElement.Elements())
            {
                childSettingName = parentName + "." + settingElement.Name.LocalName;

                if (settingElement.HasElements)
                {
                    this.settingsDictionary[childSettingName] = settingElement;
                }
                else
                {
                    this.settingsDictionary[childSettingName] = settingElement.Value;
                }
            }
        }
    }
}
