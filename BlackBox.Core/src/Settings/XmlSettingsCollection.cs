/*
 * Builds a read-only set of default settings from nested XML. Each element path below the root
 * becomes a dot-joined name that ignores case. The outermost element carrying a Parent attribute
 * fixes the parent id for everything beneath it. The first element on the way down with both Type
 * and Child attributes becomes one XmlSetting. AddBase then fills in names from another collection
 * that are missing here.
 */
using System;
using BlackBox.Core.Settings;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Settings
{
    public class XmlSettingsCollection : ISettingsCollection, IEnumerable<ISetting>
    {
        private Dictionary<string, XmlSetting> settings;
        public event SettingHandler SettingsLoaded;

        public static XmlSettingsCollection Load(XElement settingsElement)
        {
            XmlSettingsCollection settings = new XmlSettingsCollection();

            foreach (XElement element in settingsElement.Elements())
            {
                // The root's own name is not part of any key. Example: root > Touch Parent="3" >
                // Gain Type="UINT8" Child="1" gives the key "Touch.Gain" with parent 3 and child
                // 1.
                Load(element, element.Name.ToString(), settings);
            }

            return settings;
        }

        private static void Load(XElement settingsElement, string name, XmlSettingsCollection xmlSettings)
        {
            XAttribute parentAttribute = settingsElement.Attribute("Parent");

            // No Parent attribute yet, so descend into every child and extend the name.
            if (parentAttribute == null)
            {
                foreach (XElement element in settingsElement.Elements())
                {
                    Load(element, string.Format("{0}.{1}", name, element.Name), xmlSettings);
                }

                // An element with no Parent on it or above it and no children can't become a
                // setting, so the whole load fails, naming its dotted path.
                if (!settingsElement.HasElements)
                {
                    throw new InvalidXmlDefaultSettingsException(string.Format("ParentId not found for default setting {0} in the XML file", name));
                }
            }
            else
            {
                // Once a Parent is found, Parent attributes on deeper elements are never read.
                Load(settingsElement, name, xmlSettings, parentAttribute);
            }
        }

        private static void Load(XElement settingsElement, string name, XmlSettingsCollection xmlSettings, XAttribute parentAttribute)
        {
            XAttribute type = settingsElement.Attribute("Type");
            XAttribute child = settingsElement.Attribute("Child");

            // Without both attributes the element is treated as a group. So an element with Type
            // but no Child descends into its Value child, and that child then fails as a leaf
            // without ChildId.
            if (type == null || child == null)
            {
                foreach (XElement element in settingsElement.Elements())
                {
                    Load(element, string.Format("{0}.{1}", name, element.Name), xmlSettings, parentAttribute);
                }

                if (!settingsElement.HasElements)
                {
                    throw new InvalidXmlDefaultSettingsException(string.Format("ChildId not found for default setting {0} in the XML file", name));
                }
            }
            else
            {
                // Duplicates are detected ignoring case, so "Touch.Gain" and "touch.gain" collide
                // and abort the load.
                if (xmlSettings.settings.ContainsKey(name))
                {
                    throw new InvalidXmlDefaultSettingsException(string.Format("Duplicate default settings {0}", name));
                }

                xmlSettings.settings.Add(name, XmlSetting.Load(settingsElement, name, parentAttribute));
            }
        }

        public XmlSettingsCollection()
        {
            settings = new Dictionary<string, XmlSetting>(StringComparer.InvariantCultureIgnoreCase);
        }

        private void RaiseSettingsLoaded(IDevice sender, bool driver, uint error)
        {
            SettingHandler handler = SettingsLoaded;
            if (handler != null)
            {
                handler(sender, driver, error);
            }
        }

        /// <summary>
        /// Entries already present take precedence; only names missing here are added from the
        /// base, and the same XmlSetting instances end up in both collections.
        /// </summary>
        public void AddBase(XmlSettingsCollection baseSettings)
        {
            foreach (XmlSetting setting in baseSettings)
            {
                if (!settings.ContainsKey(setting.Name))
                {
                    settings.Add(setting.Name, setting);
                }
            }
        }

        public ISetting this[string name]
        {
            // Throws KeyNotFoundException for an unknown name instead of returning null.
            get { return settings[name]; }
        }

        public void RefreshAll()
        {
            throw new NotImplementedException();
        }

        public void CommitAll()
        {
            throw new NotImplementedException();
        }

        public void ForceAllSettings()
        {
            throw new NotImplementedException();
        }

        public void UndoAll()
        {
            throw new NotImplementedException();
        }

        public void UndoROMOnlySettings()
        {
            throw new NotImplementedException();
        }

        public void CommitAllDefaults()
        {
            throw new NotImplementedException();
        }

        public void RestoreAllDefaults()
        {
            throw new NotImplementedException();
        }

        public void CheckFlashChecksum()
        {
            throw new NotImplementedException();
        }

        public void Restart()
        {
            throw new NotImplementedException();
        }

        public void LoadFile(string name)
        {
            throw new NotImplementedException();
        }

        public void SaveFile(string name)
        {
            throw new NotImplementedException();
        }

        public IEnumerator<ISetting> GetEnumerator()
        {
            return VarianceWorkaround.Convert<XmlSetting, ISetting>(settings.Values.GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return settings.Values.GetEnumerator();
        }
    }
}
