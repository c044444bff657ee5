using BlackBox.Core.Tasks;
using Xunit;

namespace BlackBox.Tests
{
    /// <summary>
    /// Tasks that talk to the board, each run in one unit against the simulated device.
    /// </summary>
    public class DeviceTaskTests
    {
        [Fact]
        public void BoardPenPressureIsReadAndChecked()
        {
            using (var run = new DeviceRun("<task type='BoardPenPressureTestTask' name='Pen pressure' />"))
            {
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
            }
        }
    }
}
