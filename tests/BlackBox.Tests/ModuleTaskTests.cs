using System;
using System.Linq;
using System.Threading;
using BlackBox.Core.Tasks;
using Xunit;

namespace BlackBox.Tests
{
    /// <summary>
    /// The jobs that run one of the board's on-board modules, each run in one unit against the simulated device; the
    /// input gives the module's result code and its run time.
    /// </summary>
    public class ModuleTaskTests
    {
        /// <summary>
        /// Runs the unit and returns its main result; the archive must be written whatever the result.
        /// </summary>
        private static TaskEventArgs Run(DeviceRun run, string entry = "result.log")
        {
            TaskEventArgs result = run.Run();
            using (var archive = run.Archive())
            {
                Assert.Contains(archive.Entries, e => e.FileName == entry);
            }
            return result;
        }

        /// <summary>
        /// Passes with the module's file (or the given entry) in the archive, fails with the input's code in the task's message.
        /// </summary>
        private static void PassesAndFails(string task, string module, string message, string file = null)
        {
            using (var run = new DeviceRun(task))
            {
                Assert.Equal(TaskResult.PASSED, Run(run, file ?? module + ".log").Result);
            }
            using (var run = new DeviceRun(task, "", "module " + module + " 7"))
            {
                TaskEventArgs result = Run(run);
                Assert.Equal(TaskResult.FAILED, result.Result);
                Assert.Equal(message + " 7", result.Message);
            }
        }

        /// <summary>
        /// A module that runs long ends ABORTED when the unit is aborted while it runs.
        /// </summary>
        private static void Aborts(string task, string module)
        {
            using (var run = new DeviceRun(task, "", "moduletime " + module + " 60000"))
            {
                foreach (ITask t in run.Environment.Task)
                {
                    t.Starting += (sender, args) => ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(300); run.Environment.Abort(); });
                }
                Assert.Equal(TaskResult.ABORTED, Run(run).Result);
            }
        }

        /// <summary>
        /// A module that runs longer than the task's timeout is ended by it, and the task fails with code 50.
        /// </summary>
        private static void TimesOut(string task, string module, string section, string message)
        {
            using (var run = new DeviceRun(task, "<" + section + "><nTimeOut>300</nTimeOut></" + section + ">", "moduletime " + module + " 60000"))
            {
                TaskEventArgs result = Run(run);
                Assert.Equal(TaskResult.FAILED, result.Result);
                Assert.Equal(message + " 50", result.Message);
            }
        }

        [Fact]
        public void AutoGainKF()
        {
            PassesAndFails("<task type='AutoGainKFTask' name='Auto gain'/>", "AutoGainKF", "AutoGainKF Error");
            Aborts("<task type='AutoGainKFTask' name='Auto gain'/>", "AutoGainKF");
        }

        [Fact]
        public void CheckScopes()
        {
            PassesAndFails("<task type='CheckScopesTask' name='Check Scopes'/>", "CheckScopes", "CheckScopesTask Error");
            TimesOut("<task type='CheckScopesTask' name='Check Scopes'/>", "CheckScopes", "CheckScopes", "CheckScopesTask Error");
        }

        [Fact]
        public void LedDeadzone()
        {
            PassesAndFails("<task type='LedDeadzoneTask' name='LED deadzone'/>", "LedDeadzone", "LedDeadzone Error");
            TimesOut("<task type='LedDeadzoneTask' name='LED deadzone'/>", "LedDeadzone", "LedDeadzone", "LedDeadzone Error");
        }

        [Fact]
        public void ReticuleIDKF()
        {
            PassesAndFails("<task type='ReticuleIDKFTask' name='Reticule ID'/>", "ReticuleIDKF", "Reticule ID Error");
        }

        [Fact]
        public void SecondarySpecular()
        {
            PassesAndFails("<task type='SecondarySpecularTask' name='Secondary specular'/>", "SecondarySpecular", "SecondarySpecularTask Error");
            Aborts("<task type='SecondarySpecularTask' name='Secondary specular'/>", "SecondarySpecular");
        }

        [Fact]
        public void Linearise()
        {
            PassesAndFails("<moduleTask name='Linearise' module='LineariseModule'/>", "Linearise", "Linearise Error");
            PassesAndFails("<moduleTask name='Double arc linearise' module='DoubleArcLineariseModule'/>", "DoubleArcLinearise", "Double Arc Linearise Error");
            Aborts("<moduleTask name='Linearise' module='LineariseModule'/>", "Linearise");
        }

        [Fact]
        public void AutoCam()
        {
            PassesAndFails("<moduleTask name='Simple autocam' module='SimpleAutocamModule'/>", "SimpleAutoCam", "Simple Autocam Error");
            PassesAndFails("<task type='TwoCamAutoCamTask' name='Two cam autocam'/>", "SimpleAutoCam", "AutoCamTask Error");
            Aborts("<task type='TwoCamAutoCamTask' name='Two cam autocam'/>", "SimpleAutoCam");
        }

        /// <summary>
        /// The operator's first Continue (on the place-jig text) lets the module process, the second (on the
        /// remove-jig text) lets it complete.
        /// </summary>
        [Fact]
        public void Hedgehog()
        {
            foreach (string input in new[] { "", "module Hedgehog 7" })
            {
                using (var run = new DeviceRun("<moduleTask name='Hedgehog' module='HedgehogModule'/>", "", input))
                {
                    var task = (ContinueModuleTask)run.Environment.Task.Single();
                    task.Update += (sender, type, args) =>
                    {
                        var progress = args as ProgressUpdateArgs;
                        if (progress != null && (progress.State == "SavedTriggerScope" || progress.State == "ShowRemoveMessage"))
                        {
                            task.Continue();
                        }
                    };
                    TaskEventArgs result = Run(run);
                    Assert.Equal(input == "" ? TaskResult.PASSED : TaskResult.FAILED, result.Result);
                    Assert.Equal(input == "" ? null : "Hedgehog Error 7", result.Message);
                }
            }
            Aborts("<moduleTask name='Hedgehog' module='HedgehogModule'/>", "Hedgehog");
        }

        [Fact]
        public void Aperture()
        {
            PassesAndFails("<task type='ApertureTask' name='Aperture'/>", "Aperture", "Aperture calibration Error", "result.log");
            Aborts("<task type='ApertureTask' name='Aperture'/>", "Aperture");
        }

        /// <summary>
        /// The driver's puck setup goes through its states to completed; a code from the input ends it with those
        /// cameras saturated.
        /// </summary>
        [Fact]
        public void DriverPuckSetup()
        {
            using (var run = new DeviceRun("<task type='DriverPuckSetupTask' name='Puck setup'/>"))
            {
                Assert.Equal(TaskResult.PASSED, Run(run).Result);
            }
            using (var run = new DeviceRun("<task type='DriverPuckSetupTask' name='Puck setup'/>", "", "module PuckSetup 5"))
            {
                TaskEventArgs result = Run(run, "PuckSetup.csv");
                Assert.Equal(TaskResult.FAILED, result.Result);
                Assert.Equal("PuckSetup Error 3(0101)", result.Message);
            }
        }
    }
}
