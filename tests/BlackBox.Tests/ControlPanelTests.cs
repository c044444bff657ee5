using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using BlackBox.Core.Tasks;
using BlackBox.Gui;
using Xunit;

namespace BlackBox.Tests
{
    public class ControlPanelTests
    {
        /// <summary>
        /// The colour the button is drawn with, inside its border.
        /// </summary>
        private static Color Shown(Button button)
        {
            using (var bitmap = new Bitmap(button.Width, button.Height))
            {
                button.DrawToBitmap(bitmap, new Rectangle(Point.Empty, button.Size));
                return bitmap.GetPixel(5, 5);
            }
        }

        /// <summary>
        /// A task run from its button shows yellow while it runs, then green when it passes or red
        /// when it fails.
        /// </summary>
        [Fact]
        public void AButtonShowsItsTaskRunningAndItsResult()
        {
            var environment = new ExecutionEnvironment(Flow.Load(XElement.Parse(
                @"<flow><start />
                    <main><task type='PauseTask' name='Pause' /><task type='CheckFirmwareVersionMatchTask' name='Check firmware' /></main>
                  <complete /></flow>")));
            var panel = new ControlPanel { ExecutionEnvironment = environment, TaskCollection = environment.Task };
            Button[] buttons = panel.Controls[0].Controls.Cast<Button>().ToArray();

            buttons[0].PerformClick();
            Assert.True(SpinWait.SpinUntil(() => Shown(buttons[0]).ToArgb() == Color.Yellow.ToArgb(), 1000), "not yellow while running");
            Assert.True(SpinWait.SpinUntil(() => Shown(buttons[0]).ToArgb() == Color.Green.ToArgb(), 5000), "not green after a pass");
            buttons[1].PerformClick();
            Assert.True(SpinWait.SpinUntil(() => Shown(buttons[1]).ToArgb() == Color.Red.ToArgb(), 5000), "not red after a failure");
        }
    }
}
