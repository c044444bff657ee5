/*
 * Runs two scope-judging tasks against the simulated device. With the default input each task
 * passes and leaves its scope files in the run's archive. With a given input line it fails, and
 * the test checks the failure message.
 */
using System.Linq;
using BlackBox.Core.Tasks;
using Xunit;

namespace BlackBox.Tests
{
    /// <summary>
    /// Tasks that judge the board's scopes, each run in one unit against the simulated device.
    /// </summary>
    public class ScopeTaskTests
    {
        [Fact]
        public void CameraIntegrityJudgesTheScopeAverages()
        {
            const string task = "<task type='CameraIntegrityTestTask' name='Camera integrity' />";
            using (var run = new DeviceRun(task))
            {
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Contains(run.Archive().EntryFileNames, name => name.StartsWith("degradingsignalsavg.scopecapture"));
            }
            // Under this input the camera integrity task fails, and its message names Cam1 and its
            // CoG first and quotes the average threshold of 100.
            using (var run = new DeviceRun(task, "", "scope 2000 1"))
            {
                TaskEventArgs result = run.Run();
                Assert.Equal(TaskResult.FAILED, result.Result);
                Assert.StartsWith("Cam1, CoG", result.Message);
                Assert.Contains("average threshold 100", result.Message);
            }
        }

        [Fact]
        public void SaveScopeImageWaitsForEveryCamera()
        {
            const string task = "<task type='SaveScopeImageTask' name='Save scopes' />";
            // With bTriggerScope set, the archive must hold a trigger scope image as well as the
            // normal one.
            using (var run = new DeviceRun(task, "<SaveScopes><bTriggerScope>true</bTriggerScope></SaveScopes>"))
            {
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                var names = run.Archive().EntryFileNames;
                Assert.Contains(names, name => name.StartsWith("finalise-scopes-scope_normal") && name.EndsWith(".jpg"));
                Assert.Contains(names, name => name.StartsWith("finalise-scopes-scope_trigger") && name.EndsWith(".jpg"));
            }
            // Under the input "scope off 3", the task does not get every camera's scope within the
            // 1000 nTimeOut set in SaveScopes, so it fails with its timed-out message.
            using (var run = new DeviceRun(task, "<SaveScopes><nTimeOut>1000</nTimeOut></SaveScopes>", "scope off 3"))
            {
                TaskEventArgs result = run.Run();
                Assert.Equal(TaskResult.FAILED, result.Result);
                Assert.Equal("SaveScopeImageTask timed out", result.Message);
            }
        }
    }
}
