/*
 * Builds panel-driven tasks from a model's flow through TaskSettingsTests, then attaches a
 * Recorder to each before Execute so that no event is missed. Each test then calls the method its
 * panel would call (SetBarcode, IsBarcodeValid, CheckBarcodeProcessCompleted or VerifySerialPort)
 * directly on the test thread. It checks the completions, the Progress states and the values the
 * task wrote into the ExecutionContext.
 */
using System.Collections.Generic;
using System.IO;
using BlackBox.Core;
using BlackBox.Core.Tasks;
using Xunit;

namespace BlackBox.Tests
{
    /// <summary>
    /// Drives the tasks that wait for their panel (barcode scans, continue, serial port check) the
    /// way the panels do, on tasks as Flow.Load makes them from a model's flow.
    /// </summary>
    public class GuiTaskTests
    {
        /// <summary>
        /// Loads the task as TaskSettingsTests does, with a context that holds the model and a logger.
        /// </summary>
        private static T LoadTask<T>(string settings, string task, out ExecutionContext context) where T : ITask
        {
            Model model;
            // The model comes out of TaskSettingsTests.LoadTask and is then placed in a context
            // whose logger is a fresh StringWriter, so any log output is discarded.
            T loaded = TaskSettingsTests.LoadTask<T>(settings, task, out model);
            context = TaskSettingsTests.Context(model, new StringWriter());
            return loaded;
        }

        /// <summary>
        /// Records the task's completions and the progress states it reports.
        /// </summary>
        private sealed class Recorder
        {
            public readonly List<TaskEventArgs> Completions = new List<TaskEventArgs>();
            public readonly List<string> Progress = new List<string>();
            public bool Started;

            public Recorder(ITask task)
            {
                // The handlers only append, so the lists keep every event in the order it was
                // raised.
                task.Starting += (sender, args) => Started = true;
                task.Complete += (sender, args) => Completions.Add(args);
                task.Update += (sender, type, args) =>
                {
                    if (type == TaskUpdateType.Progress)
                    {
                        // Only Progress updates are kept, and their args are cast to
                        // ProgressUpdateArgs to read the state name.
                        Progress.Add(((ProgressUpdateArgs)args).State);
                    }
                };
            }
        }

        [Fact]
        public void SmartBarcodeScanSetsModelAndSerialAndAsksAgainForABadBarcode()
        {
            ExecutionContext loaded;
            SmartBarcodeScanTask task = LoadTask<SmartBarcodeScanTask>("", "<task type='SmartBarcodeScanTask' name='Scan smart barcode'/>", out loaded);
            // Only the loaded model is copied into the fresh environment's context, so
            // modelNumber, serialNumber and partSerialNumber can only have been written by the
            // task.
            var environment = new ExecutionEnvironment();
            ExecutionContext context = environment.Context;
            context["model"] = loaded["model"];
            var run = new Recorder(task);
            task.Execute(context);

            // Week indicator X instead of W.
            task.SetBarcode("G012HX12O0123");

            // A rejected barcode doesn't complete the task; it reports ResetBarcode so the panel
            // asks for the barcode again.
            Assert.Equal(new[] { "ResetBarcode" }, run.Progress);
            Assert.Empty(run.Completions);

            // Factory G01, mass production, 2015, week 12, product O (5702), unit 123.
            task.SetBarcode("G012HW12O0123");

            // Assert.Single also checks that the task completed exactly once, with the accepted
            // barcode.
            Assert.Equal(TaskResult.PASSED, Assert.Single(run.Completions).Result);
            Assert.Equal(5702u, context["modelNumber"]);
            Assert.Equal(0x2918007Bu, context["serialNumber"]);
            Assert.Equal("G012HW12O0123", context["partSerialNumber"]);
        }

        [Fact]
        public void CameraBarcodesMustMatchTheCameraPattern()
        {
            ExecutionContext context;
            BarcodeScanCamerasTask task = LoadTask<BarcodeScanCamerasTask>(
                "<ScanCameras><sRegex>^E[1-6]-\\d{5}-\\d{5}$</sRegex></ScanCameras>",
                "<task type='BarcodeScanCamerasTask' name='Scan Cameras'/>", out context);
            var run = new Recorder(task);
            task.Execute(context);

            // The full camera label matches the pattern; "E2-01225" lacks the last group and
            // doesn't.
            Assert.True(task.IsBarcodeValid("E1-01225-00189", BarcodeScanCamerasTask.BarcodeTypes.CameraL1));
            Assert.False(task.IsBarcodeValid("E2-01225", BarcodeScanCamerasTask.BarcodeTypes.CameraR1));
            // CheckBarcodeProcessCompleted is what completes the task, here with PASSED.
            task.CheckBarcodeProcessCompleted();

            Assert.Equal(TaskResult.PASSED, Assert.Single(run.Completions).Result);
        }

        [Fact]
        public void ASerialPortThatCannotBeOpenedFailsTheBoardSerialPortTest()
        {
            ExecutionContext context;
            BoardSerialPortTestTask task = LoadTask<BoardSerialPortTestTask>("",
                "<task type='BoardSerialPortTestTask' name='Board serial port test'/>", out context);
            var run = new Recorder(task);
            task.Execute(context);

            // The test expects COM250 not to open, and the failure message starts with the port
            // and the baud rate.
            task.VerifySerialPort(250, 115200);

            TaskEventArgs result = Assert.Single(run.Completions);
            Assert.Equal(TaskResult.FAILED, result.Result);
            Assert.StartsWith("COM250 at 115200 baud: ", result.Message);
        }
    }
}
