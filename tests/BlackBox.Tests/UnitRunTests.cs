using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using BlackBox.Core;
using BlackBox.Core.Services;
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

        /// <summary>
        /// The simulated device is found and selected with the shipped SIM4000 model; the flow loads
        /// the model's defaults (their names match the device's, so no warning stops it), saves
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
                      <task type='LoadDefaultSettingsTask' name='Load default settings' />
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
                Assert.Equal("FAILED", DeviceRun.Read(zip["result.log"]));
                Assert.Contains("Firmware versions 6.5.14 (device)", DeviceRun.Read(zip["error.log"]));
                // The unit's lines, from its first to its complete stage, are all in its own log.
                string log = DeviceRun.Read(zip["logger.log"]);
                Assert.StartsWith("DurianConnectionService - 1 devices found.", log.Substring(log.IndexOf("] ") + 2));
                Assert.EndsWith("Task - completeTasks: PASSED", log.TrimEnd());
                Assert.Contains("<", DeviceRun.Read(zip["settings.xml"]));
            }
        }

        /// <summary>
        /// A failed start is the unit's verdict, with the failing task's message; the next unit
        /// starts only once the verdict is answered.
        /// </summary>
        [Fact]
        public void AStartFailureIsTheVerdictAndTheNextUnitWaitsForItsAnswer()
        {
            Flow flow = Flow.Load(XElement.Parse(
                @"<flow>
                    <start><task type='CheckFirmwareVersionMatchTask' name='Check firmware version' /></start>
                    <main />
                    <complete />
                  </flow>"));
            var environment = new ExecutionEnvironment(flow);
            var verdicts = new BlockingCollection<TaskEventArgs>();
            environment.MainTaskComplete += (sender, args) => verdicts.Add(args);

            Task run = Task.Run(() => environment.Execute());
            TaskEventArgs verdict;
            Assert.True(verdicts.TryTake(out verdict, TimeSpan.FromSeconds(60)), "no verdict");
            Assert.Equal(TaskResult.FAILED, verdict.Result);
            Assert.Contains("Firmware versions 6.5.14 (device)", verdict.Message);

            Assert.False(verdicts.TryTake(out verdict, TimeSpan.FromSeconds(2)), "the next unit did not wait");
            // Until the answer the unit stays connected (the verdict form's scopes read it) and its
            // archive open.
            Assert.True(((DurianDevice)environment.Context["device"]).IsConnected);
            Assert.Equal("temp.nwz", Path.GetFileName(Assert.Single(Directory.GetFiles(output, "*.nwz"))));
            environment.Continue(null, EventArgs.Empty);
            Assert.True(verdicts.TryTake(out verdict, TimeSpan.FromSeconds(60)), "the next unit did not start");

            environment.Terminate();
            Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "the run did not end");
        }

        /// <summary>
        /// Lines logged while the archive's copy thread reads the shared stream are all copied, whole. A start while
        /// the copy thread sleeps, and a close without a start, go through.
        /// </summary>
        [Fact]
        public void TheArchiveLogKeepsEveryLineLoggedWhileItIsCopied()
        {
            var unstarted = new MultiWriter();
            var closed = new StringWriter();
            unstarted.Add(closed);
            unstarted.Close();
            Assert.Throws<ObjectDisposedException>(() => closed.Write("after close"));

            var writer = new MultiWriter();
            var copy = new StringWriter();
            writer.Add(copy);
            writer.Start();
            System.Threading.Thread.Sleep(50);
            writer.Start();
            var logger = new LogService(writer);
            Parallel.For(0, 4, thread => { for (int i = 0; i < 500; i++) logger.Log("line {0} {1}", thread, i); });
            writer.Close();

            string[] lines = copy.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2000, lines.Select(line => line.Substring(line.IndexOf("] ") + 2)).Distinct().Count(line => line.StartsWith("line ")));
            Assert.Equal(2000, lines.Length);
        }

        /// <summary>
        /// In report mode the report attaches the archive in the folder the report's FQNPath names
        /// (SetSigmaSureInfoTask sets it for the factory), not in the model's sFqnPath (empty here).
        /// </summary>
        [Fact]
        public void TheReportAttachesTheArchiveInTheReportsFolder()
        {
            var environment = new ExecutionEnvironment(Flow.Load(XElement.Parse("<flow><start /><main /><complete /></flow>")));
            XElement model;
            using (Stream stream = typeof(Model).Assembly.GetManifestResourceStream("BlackBox.Core.models.SIM4000.xml"))
            {
                model = XElement.Load(stream);
            }
            model.SetAttributeValue("sigmasure", "true");
            Model.Models["SIM4000"] = Model.Load(model);
            environment.MainTaskComplete += (sender, args) => environment.Context.SigmaReport.FQNPath = @"C:\factory\attachments\";

            Assert.True(Task.Run(() => environment.Execute(false)).Wait(TimeSpan.FromSeconds(60)), "the unit did not finish");

            string archive = Assert.Single(Directory.GetFiles(output, "*.nwz"));
            string written = Assert.Single(Directory.GetFiles(output, "*.xml"));
            // Without a byte order mark and without namespace declarations.
            Assert.NotEqual(0xEF, File.ReadAllBytes(written)[0]);
            XElement report = XElement.Load(written);
            Assert.False(report.Attributes().Any(a => a.IsNamespaceDeclaration));
            Assert.Equal(@"C:\factory\attachments\" + Path.GetFileName(archive),
                         (string)report.Element("TestRun").Element("Property").Element("ValueAttachment").Attribute("fqn"));
        }
    }
}
