using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BlackBox.Core;
using BlackBox.Core.Tasks;
using Ionic.Zip;
using Xunit;

namespace BlackBox.Tests
{
    /// <summary>
    /// Board-level tasks (I2C, checksum, settings, parameters) and a cycle of two units, run against the simulated
    /// device; identity files of the test's own are named by BLACKBOX_SIM_DEVICE.
    /// </summary>
    public class BoardTaskTests : IDisposable
    {
        private readonly string identityFolder = Path.Combine(Path.GetTempPath(), "identity-" + Guid.NewGuid().ToString("N"));

        public BoardTaskTests()
        {
            Directory.CreateDirectory(identityFolder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BLACKBOX_SIM_DEVICE", null);
            Directory.Delete(identityFolder, true);
        }

        /// <summary>
        /// Makes the simulated units those of the given identity files (keys left out keep the shipped values).
        /// </summary>
        private void UseUnits(params string[] identities)
        {
            string[] files = identities.Select((text, i) => Path.Combine(identityFolder, "unit" + i + ".ini")).ToArray();
            for (int i = 0; i < files.Length; i++)
            {
                File.WriteAllText(files[i], identities[i]);
            }
            Environment.SetEnvironmentVariable("BLACKBOX_SIM_DEVICE", string.Join(Path.PathSeparator.ToString(), files));
        }

        [Fact]
        public void SBRConnectorReadsTheButtonLineBackFromTheLedLine()
        {
            const string task = "<task type='SBRConnectorTestTask' name='Connector' />";
            using (var run = new DeviceRun(task))
            {
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
            }
            using (var run = new DeviceRun(task, "<Connector><nTimeout>1000</nTimeout></Connector>", "i2c connector open"))
            {
                TaskEventArgs result = run.Run();
                Assert.Equal(TaskResult.FAILED, result.Result);
                Assert.Equal("Task has timed out with the last received message: Parameter: READ_I2CPORT, Data: 0x20, 0xff, 0xff, ErrorCode: 0", result.Message);
            }
        }

        /// <summary>
        /// As its panel drives it: the operator is shown every LED state the board reads back and confirms it.
        /// The task writes its results into the unit report, so the model runs in report mode.
        /// </summary>
        private static DeviceRun PenTrayRun(string input)
        {
            const string settings = "<PenTraySettings><nTimeout>1000</nTimeout><sPartName>Tray,Cable</sPartName><sPartNumber>P-1,C-2</sPartNumber></PenTraySettings>";
            var run = new DeviceRun("<task type='SBRPenTrayTestTask' name='Pen tray' />", settings, input);
            XElement model;
            using (Stream stream = typeof(Model).Assembly.GetManifestResourceStream("BlackBox.Core.models.SIM4000.xml"))
            {
                model = XElement.Load(stream);
            }
            string app = TaskCommon.GetAppName().ToUpper();
            model.SetAttributeValue("sigmasure", "true");
            model.Element("app").Add(XElement.Parse("<" + app + "><settings>" + settings + "</settings></" + app + ">"));
            Model.Models["SIM4000"] = Model.Load(model);
            SBRPenTrayTestTask task = run.Environment.Task.OfType<SBRPenTrayTestTask>().Single();
            task.SetLEDStatus = leds => System.Threading.Tasks.Task.Delay(50).ContinueWith(t => task.ConfirmLEDResult(leds, true));
            task.SetButtonStatus = (buttons, press) => { };
            return run;
        }

        [Fact]
        public void SBRPenTrayStepsThroughItsLedsAndButtons()
        {
            using (var run = PenTrayRun("i2c buttons 0 0x1 0 0x2 0 0x4 0 0x8 0 0x10 0 0x20 0 0x40 0 0x80 0 0x100 0"))
            {
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                // Every part is in the report: the first as the product, the others in the test run.
                XElement report = XElement.Load(Directory.GetFiles(TaskCommon.FileOutputPath, "*.xml").Single());
                Assert.Equal("P-1", (string)report.Descendants("Product").Single().Attribute("partno"));
                Assert.Equal("C-2", (string)report.Descendants().Single(e => (string)e.Attribute("name") == "Cable"));
            }
            // A button held from the start: the tray never reads all released.
            using (var run = PenTrayRun("i2c buttons 0x1"))
            {
                TaskEventArgs result = run.Run();
                Assert.Equal(TaskResult.FAILED, result.Result);
                Assert.Equal("Task has timed out", result.Message);
            }
        }

        [Fact]
        public void BoardI2CPortChecksTheBitsOfPort27()
        {
            const string task = "<task type='BoardI2CPortTestTask' name='I2C port' />";
            // Without a time-out the task waits for the port's answer alone.
            using (var run = new DeviceRun(task, "<BoardI2CPortTest><nTimeout>0</nTimeout></BoardI2CPortTest>"))
            {
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
            }
            using (var run = new DeviceRun(task, "", "i2c 0x27 0x0f"))
            {
                TaskEventArgs result = run.Run();
                Assert.Equal(TaskResult.FAILED, result.Result);
                Assert.Equal("BoardI2CReadTest failed with returned value 0x0F at address 0x27", result.Message);
            }
            using (var run = new DeviceRun(task, "<BoardI2CPortTest><nMaxRetries>1</nMaxRetries></BoardI2CPortTest>", "i2c 0x27 error 5"))
            {
                TaskEventArgs result = run.Run();
                Assert.Equal(TaskResult.FAILED, result.Result);
                Assert.Equal("BoardI2CReadTest failed with error 5 at address 0x27", result.Message);
            }
        }

        [Fact]
        public void ChecksumPassesWhenTheFlashChecksumMatches()
        {
            const string task = "<task type='ChecksumTask' name='Checksum' />";
            using (var run = new DeviceRun(task))
            {
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
            }
            UseUnits("[Device]\nFlashChecksum=0\n");
            using (var run = new DeviceRun(task))
            {
                TaskEventArgs result = run.Run();
                Assert.Equal(TaskResult.FAILED, result.Result);
                Assert.Equal("Checksum FAILED", result.Message);
            }
        }

        [Fact]
        public void CopyNew54XXXCalibrationPointsWritesTheModelsPoints()
        {
            using (var run = new DeviceRun("<task type='CopyNew54XXXCalibrationPointsTask' name='Copy points' />" +
                                           "<saveSettingsTask name='Save settings' filename='settings' format='XML' />"))
            {
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                using (ZipFile zip = run.Archive())
                {
                    string settings = DeviceRun.Read(zip["settings.xml"]);
                    Assert.Contains("<Value>31467</Value>", settings);
                    Assert.Contains("<Value>28667</Value>", settings);
                }
            }
        }

        [Fact]
        public void BulkOffTurnsBulkOff()
        {
            UseUnits("[Flags]\nBULK=true\n");
            using (var run = new DeviceRun("<task type='BulkOffTask' name='Bulk off' />"))
            {
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Equal(true, run.Environment.Context["originalBulk"]);
            }
        }

        [Fact]
        public void TwoUnitsRunInOneCycleWithAnArchiveEach()
        {
            UseUnits("[Device]\nSerialNumber=1111111\n", "[Device]\nSerialNumber=2222222\n");
            using (var run = new DeviceRun("<task type='CheckSerialModelNumberTask' name='Check serial' />"))
            {
                // Each unit gets an archive of its own (nothing in a flow sets this switch of the main collection).
                run.Environment.Task.SaveSigmaReportOnCompletion = true;
                // The cycle lists both units: the first one's archive is closed as passed, the last one ends it.
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                string[] archives = Directory.GetFiles(TaskCommon.FileOutputPath, "*.nwz").Select(Path.GetFileName).OrderBy(n => n).ToArray();
                Assert.Equal(new[] { "4000-1111111.nwz", "4000-2222222_failed.nwz" }, archives);
            }
        }
    }
}
