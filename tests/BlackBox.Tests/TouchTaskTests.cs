using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BlackBox.Core.Tasks;
using BlackBox.Gui;
using Durian.Interop.TouchScreen;
using Xunit;

namespace BlackBox.Tests
{
    /// <summary>
    /// The tasks an operator completes by touching the board (draw, corner, calibration, z axis, puck ...), each run
    /// in one unit against the simulated device with the strokes of its input. Where the panel decides, the panel
    /// the program shows for the task is joined to it as MainForm does.
    /// </summary>
    public class TouchTaskTests : IDisposable
    {
        private Form joined;
        private Thread loop;
        private Func<bool> played = () => true;

        /// <summary>
        /// Closes the window of the last Join and waits for its message loop to end, so that no two loops wait on
        /// the X display at once and none outlives its test.
        /// </summary>
        public void Dispose()
        {
            if (loop != null)
            {
                joined.Invoke((Action)joined.Close);
                loop.Join();
                loop = null;
            }
        }

        /// <summary>
        /// Joins the named panel of the program to each main task as it starts, as MainForm does: in a window with
        /// a message loop of its own (the last one's ended first), before the task goes on. The operator presses the
        /// given keys on it, each so many ms after the panel is shown and the strokes are played.
        /// </summary>
        private void Join(DeviceRun run, string panel, params (int Ms, Keys Key)[] presses)
        {
            Dispose();
            Form window = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                window = new Form { Bounds = new Rectangle(0, 0, 1024, 768), ShowInTaskbar = false };
                window.Load += (sender, args) => ready.Set();
                Application.Run(window);
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            joined = window;
            loop = thread;
            foreach (ITask task in run.Environment.Task)
            {
                task.Update += (sender, type, args) =>
                {
                    if (type != TaskUpdateType.ShowTaskUiForm)
                    {
                        return;
                    }
                    window.Invoke((Action)(() =>
                    {
                        var ui = (Ui)Activator.CreateInstance(Type.GetType("BlackBox.Gui." + panel + ", BlackBox", true), true);
                        ((Control)ui).Bounds = window.ClientRectangle;
                        window.Controls.Add((Control)ui);
                        ui.Show();
                        ui.Task = sender;
                        // Minimised and restored, as the operator may do.
                        ((Control)ui).Size = Size.Empty;
                        ((Control)ui).Bounds = window.ClientRectangle;
                        // Timed on the window's loop, so that no press comes after the window is closed.
                        var wait = new System.Windows.Forms.Timer { Interval = 50 };
                        wait.Tick += (w, a) =>
                        {
                            if (!played())
                            {
                                return;
                            }
                            wait.Stop();
                            foreach (var press in presses)
                            {
                                var timer = new System.Windows.Forms.Timer { Interval = press.Ms };
                                timer.Tick += (o, e) =>
                                {
                                    timer.Stop();
                                    ui.HandleOnKeyUp(new KeyEventArgs(press.Key));
                                };
                                timer.Start();
                            }
                        };
                        wait.Start();
                    }));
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
                Join(run, "ZAxisTestPanel", (4000, Keys.Escape));
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Contains(run.Archive().Entries, e => e.FileName.StartsWith("ZAxisTest"));
            }
            // A fourth finger on the last cell marks it failed; the operator gives up.
            using (var run = new DeviceRun("<task type='ZAxisTestTask' name='Z Axis Test'/>", settings, "wait 500\n" + cells.ToString().Replace("z 24000 24000 1 24500 24000 1 24000 24500 1", "z 24000 24000 1 24500 24000 1 24000 24500 1 24500 24500 1")))
            {
                Join(run, "ZAxisTestPanel", (4000, Keys.Escape));
                TaskEventArgs result = run.Run();
                Assert.Equal(TaskResult.FAILED, result.Result);
                Assert.Equal("Z axis test ended with CancelledError", result.Message);
            }
        }

        [Fact]
        public void DrawTestPassesWhenEachLineIsDrawnInsideItsFunnel()
        {
            // A 300 x 200 mm screen with one line 20 mm below its top edge.
            const string settings = "<lineRefDrawLines>20,20,280,20</lineRefDrawLines><fFunnelSpec>5</fFunnelSpec><fEdgeOffset>5</fEdgeOffset>" +
                "<nActiveAreaX>300</nActiveAreaX><nActiveAreaY>200</nActiveAreaY><anglePacketSeq>0,1,2,3</anglePacketSeq>";
            using (var run = new DeviceRun("<task type='TouchDrawTestTask' name='Touch Draw Test'/>", "<TouchDrawTest>" + settings + "</TouchDrawTest>",
                "wait 300\n" + Stroke("y", 2184, 3277, 30582, 3277)))
            {
                Join(run, "TouchDrawTestPanel", (4000, Keys.Escape));
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Contains(run.Archive().Entries, e => e.FileName.StartsWith("TouchDrawTest"));
            }
            // The pen leaves the funnel on its way; the operator fails the unit.
            using (var run = new DeviceRun("<task type='PenDrawTestTask' name='Pen Draw Test'/>", "<PenDrawTest>" + settings + "</PenDrawTest>",
                "wait 300\n" + Stroke("y", 2184, 3277, 30582, 9830)))
            {
                Join(run, "PenDrawTestPanel", (4000, Keys.Escape));
                Assert.Equal(TaskResult.FAILED, run.Run().Result);
            }
        }

        /// <summary>
        /// The board's draw test judges the strokes against its 19 funnels; on the panel F3 ends the drawing and F4
        /// saves the result. Strokes beside their funnels fail (the operator is not asked to pass it anyway).
        /// </summary>
        [Fact]
        public void DrawTestPassesWhenEachFunnelIsDrawn()
        {
            foreach (int offset in new[] { 0, 600 })
            {
                string strokes = "wait 300\n" + string.Concat(Enumerable.Range(1, 19).Select(i => Stroke("y", i * 32767 / 20 + offset, 500, i * 32767 / 20 + offset, 20000)));
                using (var run = new DeviceRun("<task type='DrawTestTask' name='Draw test'/>", "<DrawTest><bConfirm>false</bConfirm></DrawTest>", strokes))
                {
                    int judged = 0;
                    run.Environment.Task.OfType<DrawTestTask>().Single().OnFunnelStatusCallback += (id, funnel, state, count) => Interlocked.Increment(ref judged);
                    played = () => judged == 19;
                    Join(run, "DrawTestPanel", (300, Keys.F3), (600, Keys.F4));
                    TaskEventArgs result = run.Run();
                    if (offset == 0)
                    {
                        Assert.Equal(TaskResult.PASSED, result.Result);
                        Assert.Contains(run.Archive().Entries, e => e.FileName.StartsWith("DrawTest") && e.FileName.EndsWith(".jpg"));
                    }
                    else
                    {
                        Assert.Equal("DrawTestTask Error 1", result.Message);
                    }
                }
            }
        }

        [Fact]
        public void FreeHandDrawTestPassesWhenTheFourEdgesAreDrawnCornerToCorner()
        {
            const string settings = "<FreeHandDrawTest><nActiveAreaX>300</nActiveAreaX><nActiveAreaY>200</nActiveAreaY><bCornerLines>false</bCornerLines>" +
                "<bBoundCentreCross>false</bBoundCentreCross></FreeHandDrawTest>";
            string edges = "wait 300\n" + Stroke("y", 500, 1000, 32267, 1000) + Stroke("y", 1000, 500, 1000, 32267) +
                Stroke("y", 31767, 500, 31767, 32267) + Stroke("y", 500, 31767, 32267, 31767);
            using (var run = new DeviceRun("<task type='FreeHandDrawTestTask' name='Free Hand Draw Test'/>", settings, edges))
            {
                Join(run, "FreeHandDrawTestPanel", (4000, Keys.Escape));
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Contains(run.Archive().Entries, e => e.FileName.StartsWith("FreeHandDrawTest"));
            }
            // The top edge bows into the screen; the operator fails the unit.
            using (var run = new DeviceRun("<task type='FreeHandDrawTestTask' name='Free Hand Draw Test'/>", settings,
                edges.Replace(Stroke("y", 500, 1000, 32267, 1000), Stroke("y", 500, 1000, 16000, 16000, 20).Replace(" 3\n", " 2\n") + Stroke("y", 16000, 16000, 32267, 1000, 20).Replace(" 1\n", " 2\n"))))
            {
                Join(run, "FreeHandDrawTestPanel", (4000, Keys.Escape));
                Assert.Equal(TaskResult.FAILED, run.Run().Result);
            }
        }

        /// <summary>
        /// The R packets of the two top cameras seeing a puck at (x, y) on the shipped model's panel (its cameras 1000
        /// apart across the top and 600 below), one time stamp.
        /// </summary>
        private static string Puck(double x, double y)
        {
            int left = (int)(Math.Atan2(y, x) / (Math.PI / 2) * 32767), right = (int)(Math.Atan2(y, 1000 - x) / (Math.PI / 2) * 32767);
            return string.Format("r 0 {0} {1}\nr 1 {2} {3}\nwait 5\n", left - 100, left + 100, right - 100, right + 100);
        }

        [Fact]
        public void PuckSetupCompletesWhenThePuckHasCoveredTheGrid()
        {
            var cells = new StringBuilder("wait 500\n");
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        cells.Append(Puck(125 + 250 * col + i, 75 + 150 * row + i));
                    }
                }
            }
            using (var run = new DeviceRun("<task type='PuckSetupTask' name='Puck Setup'/>", "", cells.ToString()))
            {
                Join(run, "PuckSetupPanel");
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Contains(run.Archive().Entries, e => e.FileName.StartsWith("original"));
            }
            // The edges cross below the panel; the panel's size and active area are given, and the device has fewer
            // cameras than the puck setup's sensors.
            using (var run = new DeviceRun("<task type='PuckSetupTask' name='Puck Setup'/>",
                "<PuckSetup><uPanelWidth>1920</uPanelWidth><uPanelHeight>1080</uPanelHeight><uActiveAreaWidth>1918</uActiveAreaWidth>" +
                "<uActiveAreaHeight>1078</uActiveAreaHeight><uActiveAreaOffsetX>1</uActiveAreaOffsetX><uActiveAreaOffsetY>1</uActiveAreaOffsetY></PuckSetup>",
                "wait 500\n" + string.Concat(Enumerable.Repeat("r 0 29900 30100\nr 1 29900 30100\nwait 5\n", 5))))
            {
                Join(run, "PuckSetupPanel");
                TaskEventArgs result = run.Run();
                Assert.Equal(TaskResult.FAILED, result.Result);
                Assert.Equal("Too many outliers found.", result.Message);
                Assert.DoesNotContain("Use screen dimension from easytree", DeviceRun.Read(run.Archive()["logger.log"]));
            }
        }

        [Fact]
        public void PointCalibrationPassesWhenEachPinIsTouchedWhereItIs()
        {
            // The five pins of the pentagon layout on the 1920 x 1080 mm screen; each touch is held for a second,
            // and the operator presses N in the middle of it, then Enter.
            var pins = new StringBuilder("wait 500\n");
            var presses = new (int, Keys)[6];
            for (int i = 0; i < 5; i++)
            {
                double angle = Math.PI / 2 + i * 2 * Math.PI / 5;
                int x = (int)((960 + 378 * Math.Cos(angle)) / 1920 * 32767), y = (int)((540 + 378 * Math.Sin(angle)) / 1080 * 32767);
                pins.AppendFormat("y {0} {1} 1\nwait 1000\ny {0} {1} 3\nwait 200\n", x, y);
                presses[i] = (1000 + 1200 * i, Keys.N);
            }
            presses[5] = (6700, Keys.Return);
            using (var run = new DeviceRun("<task type='PointCalibrationTask' name='Point Calibration'/>", "", pins.ToString()))
            {
                Join(run, "PointCalibrationPanel", presses);
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
            }
            // The fourth touch lands 10 mm to the right of its pin (1 mm is 17 device units across).
            string[] lines = pins.ToString().Split('\n');
            string[] fourth = lines[13].Split(' ');
            string moved = string.Join("\n", lines).Replace(lines[13], "y " + (int.Parse(fourth[1]) + 171) + " " + fourth[2] + " 1");
            using (var run = new DeviceRun("<task type='PointCalibrationTask' name='Point Calibration'/>", "", moved))
            {
                Join(run, "PointCalibrationPanel", presses);
                TaskEventArgs result = run.Run();
                Assert.Equal(TaskResult.FAILED, result.Result);
                Assert.StartsWith("Point calibration error 10.0", result.Message);
            }
        }

        /// <summary>
        /// One touch along the given points (x, y in mm of a screen of the given size), 20 steps a segment.
        /// </summary>
        private static string Path(double width, double height, params double[] points)
        {
            var text = new StringBuilder();
            int segments = points.Length / 2 - 1;
            for (int i = 0; i <= segments * 20; i++)
            {
                int segment = Math.Min(i / 20, segments - 1);
                double f = (i - segment * 20) / 20.0;
                double x = points[2 * segment] + (points[2 * segment + 2] - points[2 * segment]) * f;
                double y = points[2 * segment + 1] + (points[2 * segment + 3] - points[2 * segment + 1]) * f;
                text.AppendFormat("y {0} {1} {2}\nwait 2\n", (int)(x / width * 32767), (int)(y / height * 32767), i == 0 ? 1 : i == segments * 20 ? 3 : 2);
            }
            return text.ToString();
        }

        [Fact]
        public void CornerTestPassesWhenEachCornerIsSlidAround()
        {
            // The panel takes the screen as 1920 x 1080 mm (the LCD width, then its height); corners of 192 mm, 10 mm
            // thick. Each slide starts beside its corner, runs along the edge into the corner and out along the other edge.
            const string settings = "<CornerTest><dCornerThickness>10</dCornerThickness><dCornerSizeMultiplier>0.1</dCornerSizeMultiplier></CornerTest>";
            string topLeft = Path(1920, 1080, 5, 205, 5, 5, 210, 5);
            string slides = "wait 300\n" + topLeft + Path(1920, 1080, 1715, 5, 1915, 5, 1915, 210) +
                Path(1920, 1080, 205, 1075, 5, 1075, 5, 870) + Path(1920, 1080, 1915, 875, 1915, 1075, 1710, 1075);
            using (var run = new DeviceRun("<task type='CornerTestTask' name='Corner Test'/>", settings, slides))
            {
                Join(run, "CornerTestPanel", (4000, Keys.Escape));
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Contains(run.Archive().Entries, e => e.FileName.StartsWith("CornerTest"));
            }
            // The top left slide cuts across its corner; the operator fails the unit.
            using (var run = new DeviceRun("<task type='CornerTestTask' name='Corner Test'/>", settings, slides.Replace(topLeft, Path(1920, 1080, 5, 205, 210, 5))))
            {
                Join(run, "CornerTestPanel", (4000, Keys.Escape));
                Assert.Equal(TaskResult.FAILED, run.Run().Result);
            }
        }

        [Fact]
        public void RecordPenScopesRecordsTheScopesWhileThePenIsHeld()
        {
            // The pen is put down in the middle of the screen and held there.
            string held = "wait 300\ny 16384 16384 1\n" + string.Concat(Enumerable.Repeat("wait 50\ny 16384 16384 2\n", 100)) + "y 16384 16384 3\n";
            using (var run = new DeviceRun("<task type='RecordPenScopesTask' name='Record Pen Scopes'/>", "", held))
            {
                BlackBox.Core.IDevice device = null;
                run.Environment.DeviceSelected += selected => device = selected;
                Join(run, "RecordPenScopesPanel");
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                string scopes = DeviceRun.Read(run.Archive().Entries.Single(e => e.FileName.StartsWith("RecordPenScopes.penscopes")));
                Assert.Equal(4 * 5, scopes.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length);
                // The cameras' scopes are back as they were: all off.
                Assert.DoesNotContain(Enumerable.Range(0, 4), camera =>
                    Durian.Interop.TouchScreen.TouchScreenInterop.NW_GetCamera(device.Id, (uint)camera, 0, Durian.Interop.TouchScreen.ScopeType.SCOPE_NORMAL));
            }
        }

        [Fact]
        public void CyclopsCalibrationPassesWhenTheCameraSeesWhereTheTouchesAre()
        {
            // The four calibration points, then the four test points: the camera is held on each for 1.5 s and
            // touches the screen there (repeated touch-down packets) in the middle of that time.
            PointF[] points =
            {
                new PointF(3300, 6100), new PointF(29467, 6100), new PointF(29467, 26667), new PointF(3300, 26667),
                new PointF(9000, 12000), new PointF(23767, 12000), new PointF(23767, 20767), new PointF(9000, 20767),
            };
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            var camera = new StringBuilder();
            var touches = new StringBuilder();
            foreach (PointF point in points.Concat(new[] { points[7] }))
            {
                for (int frame = 0; frame < 45; frame++)
                {
                    camera.AppendFormat(CultureInfo.InvariantCulture, "{0},{1}\n", point.X * screen.Width / (2 * 32767.0), point.Y * screen.Height / (2 * 32767.0));
                }
                touches.Append("wait 400\n");
                for (int sample = 0; sample < 18; sample++)
                {
                    touches.AppendFormat("y {0} {1} 1\nwait 40\n", (int)point.X, (int)point.Y);
                }
                touches.Append("y 0 0 3\nwait 380\n");
            }
            const string settings = "<CyclopsCalibration><nIngoredSamples>0</nIngoredSamples><nTouchSamples>10</nTouchSamples><bWaitForCamera>false</bWaitForCamera></CyclopsCalibration>";
            string cameraFile = System.IO.Path.GetTempFileName();
            File.WriteAllText(cameraFile, camera.ToString());
            System.Environment.SetEnvironmentVariable("BLACKBOX_CYCLOPS_INPUT", cameraFile);
            try
            {
                using (var run = new DeviceRun("<task type='CyclopsCalibrationTask' name='Cyclops Calibration'/>", settings, touches.ToString()))
                {
                    Join(run, "CyclopsCalibrationPanel");
                    Assert.Equal(TaskResult.PASSED, run.Run().Result);
                    Assert.Contains(run.Archive().Entries, e => e.FileName.StartsWith("CyclopsCalibration.topoints"));
                }
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("BLACKBOX_CYCLOPS_INPUT", null);
                File.Delete(cameraFile);
            }
            // Without the camera.
            using (var run = new DeviceRun("<task type='CyclopsCalibrationTask' name='Cyclops Calibration'/>", settings, touches.ToString()))
            {
                Join(run, "CyclopsCalibrationPanel");
                TaskEventArgs result = run.Run();
                Assert.Equal(TaskResult.FAILED, result.Result);
                Assert.Equal("Cyclops camera not found!", result.Message);
            }
            // Aborted while it waits for the camera: the unit's calibration was not yet saved, so it is left as it is.
            float fromX1 = 0;
            using (var run = new DeviceRun("<task type='CyclopsCalibrationTask' name='Cyclops Calibration'/>", ""))
            {
                ITask task = run.Environment.Task.Single();
                uint id = 0;
                task.Starting += (sender, args) =>
                {
                    id = ((BlackBox.Core.IDevice)run.Environment.Context["device"]).Id;
                    TouchScreenInterop.NW_SetSettingF(id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_FROMX1, 1300);
                    ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(300); run.Environment.Abort(); });
                };
                task.Completing += (sender, args) =>
                {
                    TouchScreenInterop.NW_GetSettingF(id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_FROMX1, out fromX1);
                    TouchScreenInterop.NW_SetSettingF(id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_FROMX1, 0);
                };
                Join(run, "CyclopsCalibrationPanel");
                Assert.Equal(TaskResult.ABORTED, run.Run().Result);
            }
            Assert.Equal(1300, fromX1);
        }
    }
}

