/*
 * Loads a model from inline XML and checks how its default settings are keyed, typed and
 * validated, and how the initialise ids are parsed from hexadecimal or decimal text.
 */
using System.Xml.Linq;
using BlackBox.Core;
using BlackBox.Core.Settings;
using Durian.Interop.TouchScreen;
using Xunit;

namespace BlackBox.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Wraps the given defaults in a fixed model element, so every test shares the same
        /// initialise attributes.
        /// </summary>
        private static Model LoadModel(string defaultSettings)
        {
            return Model.Load(XElement.Parse(
                "<model name=\"TestPanel\">" +
                "<initialise model=\"5702\" vid=\"0x0B8C\" pid=\"0x0071\" rev=\"258\"/>" +
                "<defaultsettings>" + defaultSettings + "</defaultsettings>" +
                "</model>"));
        }

        [Fact]
        public void DefaultSettingsAreNamedByTheirPathAndTypedByTheirTypeAttribute()
        {
            Model model = LoadModel(
                "<DEVICE Parent=\"3\">" +
                "  <PANEL><X Type=\"UINT16\" Child=\"5\"><Value>1920</Value></X></PANEL>" +
                "  <GAIN Type=\"FLOAT\" Child=\"7\" Variable=\"true\"><Value>1.5</Value></GAIN>" +
                "  <OFFSET Type=\"INT8\" Child=\"8\"><Value>-3</Value></OFFSET>" +
                "</DEVICE>" +
                "<CAM0>" +
                "  <PIXMAP Parent=\"10\" Type=\"PIXMAP\" Child=\"20\"><Value>[1, 2, 3, 4, 5, 6, 7, 8, 9, 1023]</Value></PIXMAP>" +
                "  <SEQ Parent=\"10\" Type=\"SEQ\" Child=\"21\"><Value>0x0A1BFF</Value></SEQ>" +
                "</CAM0>");

            XmlSettingsCollection settings = model.DefaultSettings;

            // The key is the element path joined by dots, and lookups ignore case. X has no Parent
            // of its own, so it takes 3 from DEVICE.
            ISetting x = settings["device.panel.x"];
            Assert.Equal((ushort)1920, (ushort)x.Value);
            Assert.Equal((ParentNode)3, x.ParentId);
            Assert.Equal((ChildNode)5, x.ChildId);
            Assert.Equal(1.5f, (float)settings["DEVICE.GAIN"].Value);
            Assert.True(((XmlSetting)settings["DEVICE.GAIN"]).Variable);
            Assert.Equal((sbyte)-3, (sbyte)settings["DEVICE.OFFSET"].Value);
            // The PIXMAP list text becomes a uint array, and the SEQ hex text 0x0A1BFF is split
            // into the bytes 0A, 1B and FF.
            Assert.Equal(new uint[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 1023 }, ((PixMapValue)settings["CAM0.PIXMAP"].Value).Value);
            Assert.Equal((ParentNode)10, settings["CAM0.PIXMAP"].ParentId);
            Assert.Equal(new byte[] { 0x0A, 0x1B, 0xFF }, ((SequenceStepValue)settings["CAM0.SEQ"].Value).Bytes);
        }

        /// <summary>
        /// The three cases are: X and x clash because names ignore case, DEVICE lacks a Parent, and
        /// X lacks a Child.
        /// </summary>
        [Theory]
        [InlineData("<DEVICE Parent=\"3\"><X Type=\"UINT8\" Child=\"1\"><Value>1</Value></X><x Type=\"UINT8\" Child=\"2\"><Value>2</Value></x></DEVICE>")]
        [InlineData("<DEVICE><X Type=\"UINT8\" Child=\"1\"><Value>1</Value></X></DEVICE>")]
        [InlineData("<DEVICE Parent=\"3\"><X Type=\"UINT8\"><Value>1</Value></X></DEVICE>")]
        public void ADuplicateNameOrAMissingParentOrChildIsInvalid(string defaultSettings)
        {
            Model model = LoadModel(defaultSettings);

            // Loading succeeds; the error only surfaces when DefaultSettings is read.
            Assert.Throws<InvalidXmlDefaultSettingsException>(() => model.DefaultSettings);
        }

        [Fact]
        public void InitialiseReadsIdsInHexadecimalOrDecimal()
        {
            Model model = LoadModel("");

            // The vid and pid text with a 0x prefix is read as hexadecimal, while rev 258 is read
            // as decimal.
            Assert.Equal(0x0B8Cu, model.InitialiseSettings.VendorId);
            Assert.Equal(0x0071u, model.InitialiseSettings.ProductId);
            Assert.Equal(258u, model.InitialiseSettings.Revision);
        }
    }
}
