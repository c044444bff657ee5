using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using BlackBox.Core;
using BlackBox.Core.Tasks;
using Ionic.Zip;
using Xunit;

namespace BlackBox.Tests
{
    public class UnitRunTests : IDisposable
    {
        private readonly string output = Path.Combine(Path.GetTempPath(), "unitrun-" + Guid.NewGuid().ToString("N"));

        public UnitRunTests()
        {
            TaskCommon.FileOutputPath = output;
        }

        public void Dispose()
        {
            TaskCommon.FileOutputPath = null;
            if (Directory.Exists(output))
            {
                Directory.Delete(output, true);
            }
        }

        private static string Read(ZipEntry entry)
        {
            using (var stream = new MemoryStream())
            {
                // The password is the literal the archive is written with.
                entry.ExtractWithPassword(stream, "<ZIP_PASSWORD>");
                return System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// The simulated device is found and selected with the shipped SIM4000 model; the flow saves
        /// the device settings into the archive and then fails the firmware check, because this test
        /// host's app has no expected firmware version in the model.
        /// </summary>
        [Fact]
        public void OneUnitRunsItsFlowAndLeavesAnArchiveNamedByModelAndSerial()
        {
            Flow flow = Flow.Load(XElement.Parse(
                @"<flow>
                    <start />
                    <main>
                      <saveSettingsTask name='Save settings' filename='settings' format='XML' />
                      <task type='CheckFirmwareVersionMatchTask' name='Check firmware version' />
                    </main>
                    <complete />
                  </flow>"));
            var environment = new ExecutionEnvironment(flow);
            TaskEventArgs mainResult = null;
            environment.MainTaskComplete += (sender, args) => mainResult = args;

            Task run = Task.Run(() => environment.Execute(false));
            Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "the unit did not finish");

            Assert.NotNull(mainResult);
            Assert.Equal(TaskResult.FAILED, mainResult.Result);
            // Model 4000 is below 10000, so the serial is padded to seven digits; nothing set
            // IsPassed, so the name carries the failure.
            string archive = Assert.Single(Directory.GetFiles(output, "*.nwz"));
            Assert.Equal("4000-1234567_failed.nwz", Path.GetFileName(archive));
            Assert.False(File.Exists(Path.Combine(output, "temp.nwz")));
            using (ZipFile zip = ZipFile.Read(archive))
            {
                Assert.Equal(new[] { "error.log", "logger.log", "result.log", "settings.xml" },
                             zip.EntryFileNames.Where(n => !n.StartsWith("[")).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Equal("FAILED", Read(zip["result.log"]));
                Assert.Contains("Firmware versions 6.5.14 (device)", Read(zip["error.log"]));
                // The last ~10 ms of log lines may not have reached the memory log yet when
                // logger.log is written, so only the unit's first line is checked.
                Assert.Contains("DurianConnectionService - 1 devices found.", Read(zip["logger.log"]));
                Assert.Contains("<", Read(zip["settings.xml"]));
            }
        }
    }
}
