/*
 * Drives the real station window from tests on the test's own thread. Station builds the main form
 * through reflection, installs a copy of the embedded SIM4000 model whose flow for this host's app
 * is a given main stage, and shows it. Every wait goes through Pump, which runs the message loop
 * until a condition holds and fails the test at a deadline instead of hanging. The constructor
 * points TaskCommon.FileOutputPath at a fresh temp folder, so archive listings see only this
 * test's units; Dispose closes leftover forms, clears the path and deletes the folder. Raster
 * paints a RasterForm straight into a bitmap while a device unit is held on a worker task.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using BlackBox.Core;
using BlackBox.Core.Tasks;
using BlackBox.Gui;
using Xunit;

namespace BlackBox.Tests
{
    /// <summary>
    /// The program's windows: the station window as the program starts it, with the shipped model's flow for this
    /// test host's app replaced, and the windows its panels and tools open, pumped on the test's thread.
    /// </summary>
    public class FormTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and the .nwz
        /// listings below never see another test's archives.
        /// </summary>
        private readonly string output = Path.Combine(Path.GetTempPath(), "forms-" + Guid.NewGuid().ToString("N"));

        public FormTests()
        {
            // The path is static, so it must be set before any station or run writes an archive.
            TaskCommon.FileOutputPath = output;
        }

        public void Dispose()
        {
            // The forms are copied into a list first because disposing a form removes it from
            // Application.OpenForms, the collection being enumerated.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                form.Dispose();
            }
            // The static path is reset so later tests don't write into the folder deleted below.
            TaskCommon.FileOutputPath = null;
            if (Directory.Exists(output))
            {
                Directory.Delete(output, true);
            }
        }

        /// <summary>
        /// The condition is checked before every DoEvents round, so a condition that already holds
        /// returns at once. On timeout the assertion throws out of the loop. Between rounds it
        /// sleeps 10 ms.
        /// </summary>
        private static void Pump(Func<bool> done, int seconds = 30)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private static T Open<T>() where T : Form
        {
            // Only visible forms count, so a form that is hidden but still listed in OpenForms
            // reads as absent (null).
            return Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible);
        }

        /// <summary>
        /// Shows the station window, whose units run the given main stage with the given task settings.
        /// </summary>
        private static Form Station(string main, string settings = "")
        {
            // The true argument lets Activator use a non-public constructor, and Type.GetType(...,
            // true) throws if MainForm cannot be found in the BlackBox assembly.
            var station = (Form)Activator.CreateInstance(Type.GetType("BlackBox.Gui.MainForm, BlackBox", true), true);
            XElement model;
            using (Stream stream = typeof(Model).Assembly.GetManifestResourceStream("BlackBox.Core.models.SIM4000.xml"))
            {
                model = XElement.Load(stream);
            }
            // The app's element is named by the host's app name in upper case. Its formSettings
            // turn on bAutoCloseWhenPass, which lets a PASS verdict close by itself; the given
            // settings follow inside the same settings element.
            string app = TaskCommon.GetAppName().ToUpper();
            model.Element("app").Add(XElement.Parse("<" + app + "><settings><formSettings><bAutoCloseWhenPass>true</bAutoCloseWhenPass></formSettings>" +
                                                    settings + "</settings><flow><start/><main>" + main + "</main><complete/></flow></" + app + ">"));
            // The static registry entry is replaced for the whole process, so any later lookup of
            // SIM4000 gets this flow.
            Model.Models["SIM4000"] = Model.Load(model);
            station.Show();
            return station;
        }

        /// <summary>
        /// Closing the station window ends the cycle, and the window closes once it has.
        /// </summary>
        private static void Close(Form station)
        {
            station.Close();
            Pump(() => !station.Visible);
        }

        private static T Panel<T>(Form station) where T : Control
        {
            // Only direct children of the station window are searched, and only visible ones, so a
            // hidden panel reads as null.
            return station.Controls.OfType<T>().FirstOrDefault(panel => panel.Visible);
        }

        private static void Click(Control parent, string text)
        {
            // Single throws unless exactly one button has that text, so a renamed button fails the
            // test here.
            parent.Controls.OfType<Button>().Single(button => button.Text == text).PerformClick();
        }

        /// <summary>
        /// The Continue panel holds the unit until its button is pressed; a PASS then closes by itself and
        /// answers the verdict, so the next unit waits on the panel.
        /// </summary>
        [Fact]
        public void ContinuePassesTheTaskAndAPassClosesByItself()
        {
            Form station = Station("<moduleTask name='Check the unit' module='WaitForContinueModule' />");
            try
            {
                // The unit is held on the panel, so no verdict window may be open yet.
                Pump(() => Panel<WaitForContinuePanel>(station) != null);
                Assert.Null(Open<PassFailForm>());
                Click(Panel<WaitForContinuePanel>(station), "Continue");
                Pump(() => Open<PassFailForm>() != null);
                // The verdict window's only button is green for a PASS.
                Assert.Equal(Color.Green, Open<PassFailForm>().Controls.OfType<Button>().Single().BackColor);
                // Both must hold: the verdict has closed without a click and the next unit is
                // again waiting on its panel.
                Pump(() => Open<PassFailForm>() == null && Panel<WaitForContinuePanel>(station) != null);
                // The passing unit leaves its named archive next to temp.nwz.
                Assert.Equal(new[] { "4000-1234567.nwz", "temp.nwz" }, Directory.GetFiles(output, "*.nwz").Select(Path.GetFileName).OrderBy(n => n));
            }
            finally
            {
                // Closing in finally ends the cycle even when an assertion has thrown.
                Close(station);
            }
        }

        /// <summary>
        /// A FAIL stays until it is clicked, with the unit connected; the next unit starts after the click.
        /// </summary>
        [Fact]
        public void AFailWaitsForItsClick()
        {
            // The firmware setting 1.2.3 is one the simulated unit does not match, so the unit
            // ends with a red verdict.
            Form station = Station("<task type='CheckFirmwareVersionMatchTask' name='Check firmware version' />",
                                   "<firmwareVersion><strFirmware>1.2.3</strFirmware></firmwareVersion>");
            try
            {
                Pump(() => Open<PassFailForm>() != null);
                PassFailForm fail = Open<PassFailForm>();
                Assert.Equal(Color.Red, fail.Controls.OfType<Button>().Single().BackColor);
                // The test waits three seconds by pumping rather than sleeping, so an automatic
                // close would have had the chance to happen and the FAIL must still be visible
                // afterwards.
                DateTime later = DateTime.UtcNow.AddSeconds(3);
                Pump(() => DateTime.UtcNow > later);
                Assert.True(fail.Visible);
                // While the FAIL is waiting, only temp.nwz exists; the unit's own archive has not
                // yet been written.
                Assert.Equal(new[] { "temp.nwz" }, Directory.GetFiles(output, "*.nwz").Select(Path.GetFileName));
                fail.Controls.OfType<Button>().Single().PerformClick();
                // Comparing references tells the next unit's verdict window apart from the one
                // just clicked.
                Pump(() => Open<PassFailForm>() != null && Open<PassFailForm>() != fail);
                Assert.Contains("4000-1234567_failed.nwz", Directory.GetFiles(output, "*.nwz").Select(Path.GetFileName));
            }
            finally
            {
                Close(station);
            }
        }

        /// <summary>
        /// The station opens the scope window when it shows the ShowScopesTask's panel.
        /// </summary>
        [Fact]
        public void ShowScopesOpensTheScopeWindow()
        {
            Form station = Station("<task type='ShowScopesTask' name='Show scopes' />");
            try
            {
                // The scope window is waited for separately because it opens after the panel does.
                Pump(() => Panel<ShowScopesPanel>(station) != null);
                Pump(() => Open<ScopeForm>() != null);
                Click(Panel<ShowScopesPanel>(station), "Continue");
                Pump(() => Open<PassFailForm>() != null);
            }
            finally
            {
                Close(station);
            }
        }

        /// <summary>
        /// Runs one simulated unit whose only task waits for Continue, and passes input as
        /// DeviceRun's third argument. While that task holds the unit, a RasterForm bound to the
        /// run's device is painted into a bitmap until a raster shows. In finally it closes the
        /// window, releases the task and waits for the unit, so the run has ended before the using
        /// block disposes it.
        /// </summary>
        private static Bitmap Raster(string input)
        {
            using (var run = new DeviceRun("<moduleTask name='Wait' module='WaitForContinueModule'/>", "", input))
            {
                var wait = (ContinueModuleTask)run.Environment.Task.First();
                // run.Run blocks until the unit ends, so it goes to a pool thread while this
                // thread keeps pumping.
                Task<TaskEventArgs> unit = Task.Run(() => run.Run());
                // The window is only created once the wait task is running, which means the unit's
                // device is up and in the context.
                Pump(() => wait.IsRunning);
                var raster = new RasterForm { Device = (IDevice)run.Environment.Context["device"] };
                try
                {
                    raster.Show();
                    var image = new Bitmap(raster.ClientSize.Width, raster.ClientSize.Height);
                    // As the window paints itself; nothing is drawn until the unit's first raster is in.
                    MethodInfo paint = typeof(RasterForm).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance);
                    // Each attempt clears the bitmap to black, calls the non-public OnPaint with a
                    // Graphics on the bitmap, then checks for any pixel brighter than black. Pump
                    // repeats this until one is found.
                    Func<bool> painted = () =>
                    {
                        using (Graphics graphics = Graphics.FromImage(image))
                        {
                            graphics.Clear(Color.Black);
                            paint.Invoke(raster, new object[] { new PaintEventArgs(graphics, new Rectangle(Point.Empty, image.Size)) });
                        }
                        // Index i is scanned row by row: with a width of 100, i = 250 gives x = 50
                        // and y = 2.
                        return Enumerable.Range(0, image.Width * image.Height).Any(i => image.GetPixel(i % image.Width, i / image.Width).GetBrightness() > 0);
                    };
                    Pump(painted);
                    return image;
                }
                finally
                {
                    // The order matters: close the window, let the task continue, then wait for
                    // the unit before it is disposed.
                    raster.Close();
                    wait.Continue();
                    unit.Wait();
                }
            }
        }

        [Fact]
        public void TheRasterWindowPaintsTheUnitsRaster()
        {
            Bitmap dim = Raster("raster 600");
            Bitmap bright = Raster("raster 3000");
            // At least one pixel must differ between the two inputs. Both bitmaps are indexed with
            // dim's width.
            Assert.Contains(Enumerable.Range(0, dim.Width * dim.Height), i => dim.GetPixel(i % dim.Width, i / dim.Width) != bright.GetPixel(i % dim.Width, i / dim.Width));
        }
    }
}
