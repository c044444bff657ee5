using System.Linq;
using BlackBox.Core.Tasks;
using BlackBox.Gui;
using Xunit;
using static BlackBox.Tests.DeviceCheckTests;

namespace BlackBox.Tests
{
    public class InfoPanelTests
    {
        /// <summary>
        /// The info corner as the window joins it to the selected unit, here while the unit carries
        /// serial 632046802 and the station shows serials as smart barcodes.
        /// </summary>
        [Fact]
        public void TheInfoCornerShowsTheUnitAndItsSerialAsASmartBarcode()
        {
            var panel = new InfoPanel();
            using (var run = new DeviceRun(
                Load("Serial") + Undo,
                LoadSettings("Serial", false, false, true) + "<formSettings><bDisplaySerialNoAsBarcode>true</bDisplaySerialNoAsBarcode></formSettings>",
                defaults: "<customerdefaultsettings>" + Setting("FIRMWARE_INFO", 11, "SERIAL_NUMBER", 469, "UINT32", "632046802") + "</customerdefaultsettings>"))
            {
                run.Environment.Task.Single(t => t.Name == "Undo").Starting += (sender, args) => panel.ExecutionEnvironment = run.Environment;
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
            }
            string text = panel.Controls[0].Text;
            Assert.Contains("4000", text);
            Assert.Contains("G011IW22P1234", text);
            Assert.Contains("632046802", text);
            Assert.Contains("6.5.14.0", text);
        }
    }
}
