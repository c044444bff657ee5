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
            // The simulated pen pressure is 512.
            using (var run = new DeviceRun("<task type='BoardPenPressureTestTask' name='Pen pressure' />",
                                           "<BoardPenPressureTest><nMaxPressure>500</nMaxPressure></BoardPenPressureTest>"))
            {
                TaskEventArgs result = run.Run();
                Assert.Equal(TaskResult.FAILED, result.Result);
                Assert.Equal("BoardPenPressureTest failed with returned value: 512 (outside limits of 256 to 500)", result.Message);
            }
        }
    }
}
