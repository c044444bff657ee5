/*
 * Turns an XML list of connection descriptions into ConnectionInfo objects that say which USB
 * devices a connection may match and how its device and driver interfaces are set up. Load is the
 * only code that fills the fields, since the class exposes only read-only properties. Each child
 * of the given element becomes one object, and all of them share the name passed in. Optional
 * attributes stay null when absent, so later code can tell a value that was not given from a zero.
 * ConnectionInterface groups the usage, usage page and header bytes read from the nested device
 * and driver elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace BlackBox.Core
{
    public class ConnectionInfo
    {
        string name;
        /// <summary>
        /// model is parsed as a plain decimal with UInt32.Parse, while every other number here goes
        /// through Utilities.ReadValue.
        /// </summary>
        uint? model;
        uint? protocol;
        uint? bootloader;
        uint? vendorId;
        uint? productId;
        uint? revision;
        /// <summary>
        /// When the matching device or driver element is absent, these struct fields keep their
        /// default value, whose four members are all null.
        /// </summary>
        ConnectionInterface deviceInterface;
        ConnectionInterface driverInterface;

        /// <summary>
        /// A mutable struct: Load sets its members through the field
        /// (connection.deviceInterface.Usage = ...), which updates the stored value in place. Going
        /// through the DeviceInterface property would only reach a copy, and C# rejects assigning a
        /// member of that returned copy.
        /// </summary>
        public struct ConnectionInterface
        {
            ushort? usage;
            ushort? usagePage;
            byte? readHeader;
            byte? writeHeader;

            public ushort? Usage
            {
                get { return usage; }
                set { usage = value; }
            }

            public ushort? UsagePage
            {
                get { return usagePage; }
                set { usagePage = value; }
            }

            public byte? ReadHeader
            {
                get { return readHeader; }
                set { readHeader = value; }
            }

            public byte? WriteHeader
            {
                get { return writeHeader; }
                set { writeHeader = value; }
            }
        }

        public string Name
        {
            get { return name; }
        }

        public uint? Model
        {
            get { return model; }
        }

        public uint? Protocol
        {
            get { return protocol; }
        }

        public uint? Bootloader
        {
            get { return bootloader; }
        }

        public uint? VendorId
        {
            get { return vendorId; }
        }

        public uint? ProductId
        {
            get { return productId; }
        }

        public uint? Revision
        {
            get { return revision; }
        }

        public ConnectionInterface DeviceInterface
        {
            get { return deviceInterface; }
        }

        public ConnectionInterface DriverInterface
        {
            get { return driverInterface; }
        }

        /// <summary>
        /// Reads every child of connectionsElement in document order, whatever its element name,
        /// and returns one ConnectionInfo per child. An element with no children yields an empty
        /// list. A model value that is not a decimal number, or that is too large for uint, makes
        /// UInt32.Parse throw FormatException or OverflowException, so Load returns no list at all
        /// rather than a partial one.
        /// </summary>
        public static List<ConnectionInfo> Load(String name, XElement connectionsElement)
        {
            var connections = new List<ConnectionInfo>();

            foreach (XElement connectionElement in connectionsElement.Elements())
            {
                var connection = new ConnectionInfo();

                connection.name = name;

                // Example: model="12" gives Model 12, while a missing model attribute leaves Model
                // null.
                XAttribute modelAttribute = connectionElement.Attribute("model");
                if (modelAttribute != null)
                {
                    connection.model = UInt32.Parse(modelAttribute.Value);
                }

                XAttribute vendorIdAttribute = connectionElement.Attribute("vid");
                {
                    if (vendorIdAttribute != null)
                    {
                        connection.vendorId = Utilities.ReadValue(vendorIdAttribute.Value);
                    }
                }

                XAttribute productIdAttribute = connectionElement.Attribute("pid");
                if (productIdAttribute != null)
                {
                    connection.productId = Utilities.ReadValue(productIdAttribute.Value);
                }

                XAttribute revisionAttribute = connectionElement.Attribute("rev");
                if (revisionAttribute != null)
                {
                    connection.revision = Utilities.ReadValue(revisionAttribute.Value);
                }

                XAttribute protocolAttribute = connectionElement.Attribute("protocol");
                if (protocolAttribute != null)
                {
                    connection.protocol = Utilities.ReadValue(protocolAttribute.Value); ;
                }

                XAttribute bootloaderAttribute = connectionElement.Attribute("bootloader");
                if (bootloaderAttribute != null)
                {
                    connection.bootloader = Utilities.ReadValue(bootloaderAttribute.Value); ;
                }

                // The device and driver children are read the same way. Only the first element of
                // each name counts, because Element returns the first match.
                XElement deviceElement = connectionElement.Element("device");
                if (deviceElement != null)
                {
                    connection.deviceInterface = new ConnectionInterface();

                    XAttribute usageAttribute = deviceElement.Attribute("usage");
                    if (usageAttribute != null)
                    {
                        // The ReadValue result is narrowed by a cast, to ushort for usage values
                        // and to byte for the header bytes, so the XML values need to fit those
                        // ranges.
                        connection.deviceInterface.Usage = (ushort)Utilities.ReadValue(usageAttribute.Value);
                    }

                    XAttribute usagePageAttribute = deviceElement.Attribute("usagepage");
                    if (usagePageAttribute != null)
                    {
                        connection.deviceInterface.UsagePage = (ushort)Utilities.ReadValue(usagePageAttribute.Value);
                    }

                    XAttribute readHeaderAttribute = deviceElement.Attribute("readheader");
                    if (readHeaderAttribute != null)
                    {
                        connection.deviceInterface.ReadHeader = (byte)Utilities.ReadValue(readHeaderAttribute.Value);
                    }

                    XAttribute writeHeaderAttribute = deviceElement.Attribute("writeheader");
                    if (writeHeaderAttribute != null)
                    {
                        connection.deviceInterface.WriteHeader = (byte)Utilities.ReadValue(writeHeaderAttribute.Value);
                    }
                }

                XElement driverElement = connectionElement.Element("driver");
                if (driverElement != null)
                {
                    connection.driverInterface = new ConnectionInterface();

                    XAttribute usageAttribute = driverElement.Attribute("usage");
                    if (usageAttribute != null)
                    {
                        connection.driverInterface.Usage = (ushort)Utilities.ReadValue(usageAttribute.Value);
                    }

                    XAttribute usagePageAttribute = driverElement.Attribute("usagepage");
                    if (usagePageAttribute != null)
                    {
                        connection.driverInterface.UsagePage = (ushort)Utilities.ReadValue(usagePageAttribute.Value);
                    }

                    XAttribute readHeaderAttribute = driverElement.Attribute("readheader");
                    if (readHeaderAttribute != null)
                    {
                        connection.driverInterface.ReadHeader = (byte)Utilities.ReadValue(readHeaderAttribute.Value);
                    }

                    XAttribute writeHeaderAttribute = driverElement.Attribute("writeheader");
                    if (writeHeaderAttribute != null)
                    {
                        connection.driverInterface.WriteHeader = (byte)Utilities.ReadValue(writeHeaderAttribute.Value);
                    }
                }

                connections.Add(connection);
            }

            return connections;
        }
    }
}
