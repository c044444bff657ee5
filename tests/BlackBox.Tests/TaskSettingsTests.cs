using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BlackBox.Core;
using BlackBox.Core.Services;
using BlackBox.Core.Tasks;
using Durian.Interop.TouchScreen;
using Xunit;

namespace BlackBox.Tests
{
    public class TaskSettingsTests
    {
        /// <summary>
        /// Loads a model whose app section (for the running app's name) holds the settings and a flow with the
        /// one task, and returns the task as the flow made it.
        /// </summary>
        internal static T LoadTask<T>(string settings, string task, out Model model) where T : ITask
        {
            string app = TaskCommon.GetAppName().ToUpper();
            model = Model.Load(XElement.Parse(
                "<model name=\"SettingsPanel\"><app><" + app + ">" +
                "<settings>" + settings + "</settings>" +
                "<flow><start/><main>" + task + "</main><complete/></flow>" +
                "</" + app + "></app></model>"));
            return (T)Flow.Load(model.FlowXML).MainTasks.Single();
        }

        internal static ExecutionContext Context(Model model, StringWriter log)
        {
            ExecutionContext context = new ExecutionContext();
            context["model"] = model;
            context["logger"] = new LogService(log);
            return context;
        }

        [Fact]
        public void ATaskSettingsSectionOverridesItsDefaultsAndAMissingOneKeepsThem()
        {
            Model model;
            CyclopsCalibrationTask task = LoadTask<CyclopsCalibrationTask>(
                "<CyclopsCalibration>" +
                "<bFourPointsMode>false</bFourPointsMode><nPixelPitch>3</nPixelPitch>" +
                "<nTouchSamples>120</nTouchSamples><dAccuracy>0.25</dAccuracy>" +
                "<aFourPoints>100,200; 300.5,400</aFourPoints>" +
                "</CyclopsCalibration>",
                "<task type=\"CyclopsCalibrationTask\" name=\"Cyclops Calibration\"/>", out model);
            StringWriter log = new StringWriter();

            // With no device in the context the run stops once the settings are read.
            task.Execute(Context(model, log));

            Assert.False(task.settings.bFourPointsMode);
            Assert.Equal(3, task.settings.nPixelPitch);
            Assert.Equal(120, task.settings.nTouchSamples);
            Assert.Equal(0.25, task.settings.dAccuracy);
            Assert.Equal(50, task.settings.nIngoredSamples);
            Assert.True(task.settings.bWaitForCamera);
            // A point list fills the four calibration points from the front; the others keep their defaults.
            Assert.Equal(new[] { new PointF(100, 200), new PointF(300.5f, 400), new PointF(29467, 26667), new PointF(3300, 26667) },
                         task.settings.aFourPoints);
            Assert.Contains("CyclopsCalibration.nTouchSamples = 120", log.ToString());

            CyclopsCalibrationTask other = LoadTask<CyclopsCalibrationTask>("",
                "<task type=\"CyclopsCalibrationTask\" name=\"Cyclops Calibration\"/>", out model);
            other.Execute(Context(model, new StringWriter()));

            Assert.True(other.settings.bFourPointsMode);
            Assert.Equal(200, other.settings.nTouchSamples);
            Assert.Equal(new PointF(3300, 6100), other.settings.aFourPoints[0]);
        }

        [Fact]
        public void TheDrawTestReadsItsReferenceLinesAndCameraSequenceFromItsSection()
        {
            ExecutionContext context = new ExecutionContext();
            DurianDevice device = new DurianDevice(1, new DeviceModel(), context);
            // One entry more than the device has cameras, so the run stops once the settings are read.
            string sequence = string.Join(",", Enumerable.Range(0, (int)device.NumCameras + 1));
            Model model;
            PenDrawTestTask task = LoadTask<PenDrawTestTask>(
                "<PenDrawTest>" +
                "<lineRefDrawLines>10,10,40,50; 0,0,100,0</lineRefDrawLines>" +
                "<fFunnelSpec>2</fFunnelSpec><fFunnelExtensible>0.5</fFunnelExtensible>" +
                "<shouldTriangulate>false</shouldTriangulate>" +
                "<anglePacketSeq>" + sequence + "</anglePacketSeq>" +
                "</PenDrawTest>",
                "<task type=\"PenDrawTestTask\" name=\"Pen Draw Test\"/>", out model);
            context["model"] = model;
            context["logger"] = new LogService(new StringWriter());
            context["device"] = device;
            TaskEventArgs completion = null;
            task.Complete += (sender, args) => completion = args;

            task.Execute(context);

            Assert.Equal(TaskResult.FAILED, completion.Result);
            Assert.Equal("Camera shuttering sequence is not specified or incorrectly specified for this model", completion.Message);
            Assert.Equal(2u, task.NumberOfDrawLines);
            Assert.Equal(new PointF(10, 10), task.StartPoint(0));
            Assert.Equal(new PointF(100, 0), task.EndPoint(1));
            Assert.Equal(2.5f, task.StartAccuracy);
            Assert.False(task.ShouldTriangulate);
            Assert.Equal(2.5, task.PairErrorThreshold);
            // 30 along the first line: 2 across it is inside the funnel, 5 across is not.
            Assert.True(task.IsPointPassLineTest(new PointF(29.6f, 32.8f), 0));
            Assert.False(task.IsPointPassLineTest(new PointF(32, 31), 0));
        }

        [Fact]
        public void AnArraySettingIsACommaSeparatedList()
        {
            Model model;
            SetSigmaSureInfoTask task = LoadTask<SetSigmaSureInfoTask>(
                "<SetStation><strStationNames>SB4-SFT-01, SB4-SFT-02,SB4-OQC-01</strStationNames></SetStation>",
                "<task type=\"SetSigmaSureInfoTask\" name=\"Set Station\"/>", out model);

            // The station names come from the settings, so the task waits for the operator to pick one.
            task.Execute(Context(model, new StringWriter()));

            Assert.Equal(new[] { "SB4-SFT-01", "SB4-SFT-02", "SB4-OQC-01" }, task.StationNames);
        }

        [Fact]
        public void AValueThatDoesNotParseFailsTheRunAndKeepsTheDefaults()
        {
            Model model;
            CyclopsCalibrationTask task = LoadTask<CyclopsCalibrationTask>(
                "<CyclopsCalibration><nTouchSamples>many</nTouchSamples></CyclopsCalibration>",
                "<task type=\"CyclopsCalibrationTask\" name=\"Cyclops Calibration\"/>", out model);
            TaskResult? result = null;
            task.Complete += (sender, args) => result = args.Result;

            task.Execute(Context(model, new StringWriter()));

            Assert.Equal(TaskResult.FAILED, result);
            Assert.Equal(200, task.settings.nTouchSamples);
        }
    }
}
