using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using BlackBox.Core.SigmaSure;
using Xunit;

namespace BlackBox.Tests
{
    public class UnitReportTests
    {
        // Serialised the way ExecutionEnvironment writes the unit report.
        private static XElement Serialise(UnitReport unitReport)
        {
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "");
            var stream = new MemoryStream();
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                new XmlSerializer(unitReport.GetType()).Serialize(writer, unitReport, namespaces);
            }
            Assert.NotEqual(0xEF, stream.ToArray()[0]);
            return XElement.Parse(Encoding.UTF8.GetString(stream.ToArray()));
        }

        [Fact]
        public void AReportWithProductTestRunResultsAndAttachmentSerialisesToXml()
        {
            var report = new SigmaSureReport("FINALISE", "Boards", "ST1", "guid-1", "PC", "operator", "BlackBox", "1.2.3", @"C:\BlackBox.exe");
            report.AddProduct("SN42", new[] { "Board" }, new[] { "P-1" });
            report.StartTestRun("DrawTest");
            report.AddTestProperties("Serial", 42u);
            report.AddResultInt("Peaks", true, 12, 10, 20);
            report.AddResultBoolean("Touch", false);
            SigmaSureCommon.AddToSigmaSureReport("type:4-name:Edges-value:7-grade:0-lsl:8-usl:9", report);
            SigmaSureCommon.AddToSigmaSureReport("type:3-name:Angle-value:1.25-grade:1", report);
            report.StopTestRun(false);

            XElement root = Serialise(report.unitReport);
            Assert.Equal("UnitReport", root.Name.LocalName);
            Assert.Equal("", root.Name.NamespaceName);
            Assert.False(root.Attributes().Any(a => a.IsNamespaceDeclaration));
            Assert.Null(root.Attribute("attachments"));

            report.AddAttachement(new ValueAttachment { name = "NWZ file", fqn = "SN42.nwz", type = "application/nwz" });
            root = Serialise(report.unitReport);

            Assert.Equal("true", (string)root.Attribute("attachments"));
            XElement product = root.Element("Category").Element("Product");
            Assert.Equal("SN42", (string)product.Attribute("serialno"));
            Assert.Equal("P-1", (string)product.Attribute("partno"));
            Assert.Equal("ST1", (string)root.Element("Station").Attribute("name"));
            Assert.Equal(new[] { "Software Name", "Software Version", "Executable Path" },
                root.Element("Property").Elements("ValueString").Select(e => (string)e.Attribute("name")));

            XElement run = root.Element("TestRun");
            Assert.Equal("FAIL", (string)run.Attribute("grade"));
            Assert.Equal("SN42.nwz", (string)run.Element("Property").Element("ValueAttachment").Attribute("fqn"));

            XElement test = run.Element("TestRun");
            Assert.Equal("DrawTest", (string)test.Attribute("name"));
            Assert.Equal("42", test.Element("Property").Element("ValueInteger").Value);
            XElement[] results = test.Element("Result").Elements().ToArray();
            Assert.Equal(new[] { "ValueInteger", "ValueBoolean", "ValueInteger", "ValueString" }, results.Select(e => e.Name.LocalName));
            Assert.Equal("12", results[0].Value);
            Assert.Equal("PASS", (string)results[0].Attribute("grade"));
            Assert.Equal("false", results[1].Value);
            Assert.Equal("FAIL", (string)results[2].Attribute("grade"));
            Assert.Equal("8", (string)results[2].Attribute("lsl"));
            Assert.Equal("1.25", results[3].Value);
            Assert.Equal("PASS", (string)results[3].Attribute("grade"));
            Assert.Null(results[3].Attribute("lsl"));
        }
    }
}
