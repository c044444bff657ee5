/*
 * Represents one setting read from a defaults XML element rather than from a device. Load maps the
 * Type attribute to a TypeSpec, then passes the Value element's text to Set, which parses it
 * according to that type. The parent id comes from an attribute supplied by the caller; the child
 * id and Variable flag come from the element itself. Members tied to device memory report fixed
 * values.
 */
using System;
using System.Collections.Generic;
using Durian.Interop.TouchScreen;
using System.Xml.Linq;
using System.Globalization;

namespace BlackBox.Core.Settings
{
    public class XmlSetting : ISetting
    {
        private string name;
        private TypeSpec type;
        private object value;
        private ParentNode parentId;
        private ChildNode childId;
        private bool variable;

        public object Value
        {
            get { return value; }
        }

        public void Undo()
        {
            // Do nothing
        }

        public object RomValue
        {
            get { throw new NotImplementedException(); }
        }

        public List<object> History
        {
            get { throw new NotImplementedException(); }
        }

        public string Name
        {
            get { return name; }
        }

        public override string ToString()
        {
            return string.Format("{0} = {1}", Name, Value);
        }

        public string Info
        {
            get { return string.Format("Type = {0}", type); }
        }

        /// <summary>
        /// Integer types parse with the default number rules, while Float uses the invariant
        /// culture so a dot is always the decimal separator. A TypeSpec not listed leaves the value
        /// unchanged, which is null for a new setting. Out-of-range text, such as "300" for UInt8,
        /// throws OverflowException.
        /// </summary>
        public void Set(string value)
        {
            switch(type)
            {
                case TypeSpec.UInt8:
                    this.value = byte.Parse(value);
                    break;
                case TypeSpec.Int8:
                    this.value = sbyte.Parse(value);
                    break;
                case TypeSpec.UInt16:
                    this.value = ushort.Parse(value);
                    break;
                case TypeSpec.Int16:
                    this.value = short.Parse(value);
                    break;
                case TypeSpec.UInt32:
                    this.value = uint.Parse(value);
                    break;
                case TypeSpec.Int32:
                    this.value = int.Parse(value);
                    break;
                case TypeSpec.Float:
                    this.value = float.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case TypeSpec.PixMap:
                    this.value = new PixMapValue(value);
                    break;
                case TypeSpec.Sequence:
                    this.value = new SequenceStepValue(value);
                    break;
            }
        }

        public MemLocation MemLocation
        {
            get { return MemLocation.MemNone; }
        }

        public TypeSpec Type
        {
            get { return type; }
        }

        public uint WriteCount
        {
            get { return 0; }
        }

        public uint WritesRemaining
        {
            get { return 0; }
        }

        public ParentNode ParentId
        {
            get { return parentId; }
        }

        public ChildNode ChildId
        {
            get { return childId; }
        }

        public bool Variable
        {
            get { return variable; }
        }

        internal static XmlSetting Load(XElement settingsElement, string name, XAttribute attribute)
        {
            XmlSetting setting = new XmlSetting();

            setting.name = name;

            XAttribute type = settingsElement.Attribute("Type");

            // Matching is exact and case-sensitive, and an unlisted string leaves type at its
            // default value. A missing Type attribute would throw NullReferenceException here, but
            // XmlSettingsCollection calls this only when both Type and Child exist.
            switch(type.Value)
            {
                case "UINT8":
                    setting.type = TypeSpec.UInt8;
                    break;
                case "INT8":
                    setting.type = TypeSpec.Int8;
                    break;
                case "UINT16":
                    setting.type = TypeSpec.UInt16;
                    break;
                case "INT16":
                    setting.type = TypeSpec.Int16;
                    break;
                case "UINT32":
                    setting.type = TypeSpec.UInt32;
                    break;
                case "INT32":
                    setting.type = TypeSpec.Int32;
                    break;
                case "FLOAT":
                    setting.type = TypeSpec.Float;
                    break;
                case "PIXMAP":
                    setting.type = TypeSpec.PixMap;
                    break;
                case "SEQ":
                    setting.type = TypeSpec.Sequence;
                    break;
            }

            // Type must already be set, since Set picks its parser from it. A missing Value
            // element throws NullReferenceException.
            setting.Set(settingsElement.Element("Value").Value);

            // The parent attribute may sit on an ancestor element. Both numbers are cast to the
            // enums without range checks.
            setting.parentId = (ParentNode)int.Parse(attribute.Value);
            setting.childId = (ChildNode)int.Parse(settingsElement.Attribute("Child").Value);

            XAttribute variable = settingsElement.Attribute("Variable");
            // An absent attribute means false; bool.Parse accepts "true" or "false" in any letter
            // case.
            setting.variable = variable == null ? false : bool.Parse(variable.Value);

            return setting;
        }
    }
}
