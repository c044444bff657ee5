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
    /// <summary>
    /// Runs one unit against the simulated device as the program does: ExecutionEnvironment finds and selects
    /// the device with the shipped SIM4000 model, whose section for this test host's app holds the given task
    /// settings, and runs a flow whose main stage holds the given tasks. The stand-in reads the given input.
    /// Model elements given (e.g. defaultsettings, customerdefaultsettings) replace the model's own; the
    /// attributes of a model element given (e.g. sigmasure) are set on the model.
    /// </summary>
    internal sealed class DeviceRun : IDisposable
    {
        private readonly string output = Path.Combine(Path.GetTempPath(), "devicerun-" + Guid.NewGuid().ToString("N"));
        private readonly string inputFile;

        public readonly ExecutionEnvironment Environment;
        public TaskEventArgs Result;

        public DeviceRun(string main, string settings = "", string input = null, string defaults = "")
        {
            TaskCommon.FileOutputPath = output;
            if (input != null)
            {
                inputFile = Path.Combine(Path.GetTempPath(), "simulated-input-" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(inputFile, input);
            }
            System.Environment.SetEnvironmentVariable("BLACKBOX_SIM_INPUT", inputFile);
            Environment = new ExecutionEnvironment(Flow.Load(XElement.Parse("<flow><start/><main>" + main + "</main><complete/></flow>")));
            // The shipped model again, with this app's settings in its app section.
            XElement model;
            using (Stream stream = typeof(Model).Assembly.GetManifestResourceStream("BlackBox.Core.models.SIM4000.xml"))
            {
                model = XElement.Load(stream);
            }
            foreach (XElement element in XElement.Parse("<model>" + defaults + "</model>").Elements())
            {
                if (element.Name == "model")
                {
                    model.Add(element.Attributes());
                    continue;
                }
                model.Elements(element.Name).Remove();
                model.Add(element);
            }
            model.Element("app").Add(XElement.Parse("<" + TaskCommon.GetAppName().ToUpper() + "><settings>" + settings + "</settings></" + TaskCommon.GetAppName().ToUpper() + ">"));
            Model.Models["SIM4000"] = Model.Load(model);
            Environment.MainTaskComplete += (sender, args) => Result = args;
        }

        /// <summary>
        /// Runs the unit to its end and returns the main stage's result.
        /// </summary>
        public TaskEventArgs Run(int seconds = 60)
        {
            Task run = Task.Run(() => Environment.Execute(false));
            Assert.True(run.Wait(TimeSpan.FromSeconds(seconds)), "the unit did not finish");
            Assert.NotNull(Result);
            return Result;
        }

        /// <summary>
        /// The archive the unit left.
        /// </summary>
        public ZipFile Archive()
        {
            return ZipFile.Read(Directory.GetFiles(output, "*.nwz").Single());
        }

        /// <summary>
        /// The text of an archive entry (the password is the literal the archive is written with).
        /// </summary>
        public static string Read(ZipEntry entry)
        {
            using (var stream = new MemoryStream())
            {
                entry.ExtractWithPassword(stream, "<ZIP_PASSWORD>");
                return System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public void Dispose()
        {
            TaskCommon.FileOutputPath = null;
            System.Environment.SetEnvironmentVariable("BLACKBOX_SIM_INPUT", null);
            if (inputFile != null)
            {
                File.Delete(inputFile);
            }
            if (Directory.Exists(output))
            {
                Directory.Delete(output, true);
            }
        }
    }
}
