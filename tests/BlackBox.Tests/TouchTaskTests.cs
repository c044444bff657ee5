using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BlackBox.Core;
using BlackBox.Core.Tasks;
using BlackBox.Gui;
using Xunit;

namespace BlackBox.Tests
{
    /// <summary>
    /// The tasks an operator completes by touching the board (draw, corner, calibration, z axis, puck ...), each run
    /// in one unit against the simulated device with the strokes of its input. Where the panel decides, the panel
    /// the program shows for the task is joined to it as MainForm does.
    /// </summary>
    public class TouchTaskTests
    {
        /// <summary>
        /// Joins the named panel of the program to each main task as it starts, as MainForm does.
        /// </summary>
        private static void Join(DeviceRun run, string panel)
        {
            foreach (ITask task in run.Environment.Task)
            {
                task.Update += (sender, type, args) =>
                {
                    if (type == TaskUpdateType.ShowTaskUiForm)
                    {
                        var ui = (Ui)Activator.CreateInstance(Type.GetType("BlackBox.Gui." + panel + ", BlackBox", true), true);
                        ((Control)ui).Bounds = new Rectangle(0, 0, 1024, 768);
                        ui.Task = sender;
                    }
                };
            }
        }

        /// <summary>
        /// One line of the input per touch, from (x1, y1) to (x2, y2) in device coordinates: down, moves, up.
        /// </summary>
        private static string Stroke(string kind, int x1, int y1, int x2, int y2, int steps = 40)
        {
            var text = new StringBuilder();
            for (int i = 0; i <= steps; i++)
            {
                int status = i == 0 ? 1 : i == steps ? 3 : 2;
                text.AppendFormat("{0} {1} {2} {3}\nwait 2\n", kind, x1 + (x2 - x1) * i / steps, y1 + (y2 - y1) * i / steps, status);
            }
            return text.ToString();
        }

        [Fact]
        public void CalibrationStopsWhenItsTargetsAreTouched()
        {
            const string targets = "wait 1500\nz 3300 3300\nwait 50\nz 29400 3300\nwait 50\nz 29400 29400\nwait 50\nz 3300 29400\n";
            using (var run = new DeviceRun("<task type='CalibrationTask' name='Calibration'/>", "", targets))
            {
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
            }
            using (var run = new DeviceRun("<task type='CalibrationTask' name='Calibration'/>", "", targets.Replace("z 29400 29400", "z 16000 16000")))
            {
                Assert.Equal(TaskResult.FAILED, run.Run().Result);
            }
        }

        [Fact]
        public void ZAxisTestPassesWhenThreeFingersFillEveryCell()
        {
            var cells = new StringBuilder();
            for (int row = 0; row < 2; row++)
            {
                for (int col = 0; col < 2; col++)
                {
                    int x = 8000 + col * 16000, y = 8000 + row * 16000;
                    for (int i = 0; i < 3; i++)
                    {
                        cells.AppendFormat("z {0} {1} 1 {2} {1} 1 {0} {3} 1\nwait 5\n", x, y, x + 500, y + 500);
                    }
                }
            }
            const string settings = "<ZAxisTest><uNumOfColBin>2</uNumOfColBin><uNumOfRowBin>2</uNumOfRowBin><uMinSamplesPerGrid>3</uMinSamplesPerGrid></ZAxisTest>";
            using (var run = new DeviceRun("<task type='ZAxisTestTask' name='Z Axis Test'/>", settings, "wait 500\n" + cells))
            {
                Join(run, "ZAxisTestPanel");
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Contains(run.Archive().Entries, e => e.FileName.StartsWith("ZAxisTest"));
            }
        }
    }
}
