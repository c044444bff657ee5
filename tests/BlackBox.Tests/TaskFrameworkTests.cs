using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BlackBox.Core;
using BlackBox.Core.Services;
using BlackBox.Core.Tasks;
using Xunit;

namespace BlackBox.Tests
{
    /// <summary>
    /// Runs flows loaded by Flow.Load the way ExecutionEnvironment runs a stage: Execute on the
    /// stage's collection with the shared context, then Resume and Abort on that collection. The
    /// leaves are project tasks that need no device: a moduleTask with TestModule passes at once,
    /// EdgesBetweenRestoreTask fails at once (nothing to restore in the context), PauseTask
    /// passes after two seconds.
    /// </summary>
    public class TaskFrameworkTests
    {
        private const string Pass = "<moduleTask name='{0}' module='TestModule' />";
        private const string Fail = "<task type='EdgesBetweenRestoreTask' name='{0}' {1} />";
        private const string FailMessage = "No originalUseEdgesBetween in context to restore";

        private readonly ExecutionContext context = new ExecutionContext();

        public TaskFrameworkTests()
        {
            context["logger"] = new LogService(TextWriter.Synchronized(new StringWriter()));
            // Module tasks hand the selected model's settings to their module.
            context["model"] = new Model("TEST", null, null, null);
        }

        private static ITaskCollection LoadMain(params string[] children)
        {
            return Flow.Load(XElement.Parse("<flow><start /><main>" + string.Concat(children) + "</main><complete /></flow>")).MainTasks;
        }

        /// <summary>
        /// Records what a stage reports to its listeners: the children started (nested ones
        /// included), the stage's completions and the failures passed up to it.
        /// </summary>
        private sealed class Recorder
        {
            public readonly List<string> Started = new List<string>();
            public readonly List<TaskEventArgs> Completions = new List<TaskEventArgs>();
            public readonly List<string> Failures = new List<string>();

            public Recorder(ITask stage)
            {
                stage.Update += (sender, type, args) =>
                {
                    if (type == TaskUpdateType.ChildStart)
                    {
                        lock (this) Started.Add(((ChildUpdateArgs)args).Child.Name);
                    }
                };
                stage.Complete += (sender, args) => { lock (this) Completions.Add(args); };
                stage.TaskFailOrAbort += (sender, args) => { lock (this) Failures.Add(sender.Name + ": " + args.Message); };
            }

            public TaskEventArgs Result
            {
                get { lock (this) return Assert.Single(Completions); }
            }
        }

        [Fact]
        public void SequenceRunsInOrderAndFailsOnTheFirstFailure()
        {
            ITaskCollection main = LoadMain(string.Format(Pass, "First"), string.Format(Fail, "Second", ""), string.Format(Pass, "Third"));
            var run = new Recorder(main);

            main.Execute(context);

            Assert.Equal(new[] { "First", "Second" }, run.Started);
            Assert.Equal(TaskResult.FAILED, run.Result.Result);
            Assert.Equal(FailMessage, run.Result.Message);
            // One error-log line per failure, named after the leaf that failed.
            Assert.Equal(new[] { "Second: " + FailMessage }, run.Failures);
            Assert.False(main.IsRunning);
        }

        [Fact]
        public void RunLimitRetriesAFailedTaskUpToItsLimit()
        {
            ITaskCollection main = LoadMain(string.Format(Fail, "Flaky", "runLimit='3'"), string.Format(Pass, "After"));
            var run = new Recorder(main);

            main.Execute(context);

            Assert.Equal(new[] { "Flaky", "Flaky", "Flaky" }, run.Started);
            Assert.Equal(3, main.First().RunCount);
            Assert.Equal(TaskResult.FAILED, run.Result.Result);
        }

        [Fact]
        public void FinishIfPassEndsTheSequenceEarly()
        {
            // A stage's first <sequence> is the stage itself, so the nested one goes inside it.
            ITaskCollection main = LoadMain(
                "<sequence name='Steps'>",
                "<sequence name='Quick' finishIfPass='true'>" + string.Format(Pass, "Check") + "</sequence>",
                string.Format(Fail, "Never", ""),
                "</sequence>");
            var run = new Recorder(main);

            main.Execute(context);

            Assert.Equal(new[] { "Quick", "Check" }, run.Started);
            Assert.Equal(TaskResult.PASSED, run.Result.Result);
        }

        [Theory]
        [InlineData("ignoreFail='true'", TaskResult.PASSED)]
        [InlineData("advancedTest='true'", TaskResult.PASSED_BIN2)]
        public void AFailureThatDoesNotStopTheSequence(string attribute, TaskResult expected)
        {
            ITaskCollection main = LoadMain(string.Format(Fail, "Optional", attribute), string.Format(Pass, "After"));
            var run = new Recorder(main);

            main.Execute(context);

            Assert.Equal(new[] { "Optional", "After" }, run.Started);
            Assert.Equal(expected, run.Result.Result);
            Assert.Single(run.Failures);
        }

        /// <summary>
        /// The probe's result picks the branch; a nested sequence with passCondition false runs
        /// only in the failed branch, one with failCondition false only in the passed branch.
        /// </summary>
        [Theory]
        [InlineData("<task type='EdgesBetweenRestoreTask' name='Probe' branchCondition='true' />", "OnFail", "OnPass")]
        [InlineData("<conditionalSequence name='Probe' branchCondition='true'><moduleTask name='P' module='TestModule' /></conditionalSequence>", "OnPass", "OnFail")]
        public void ConditionalSequenceSkipsByTheBranchTaken(string probe, string runs, string skipped)
        {
            ITaskCollection main = LoadMain(
                "<conditionalSequence name='Branch'>",
                probe,
                "<conditionalSequence name='IfPassed' failCondition='false'>" + string.Format(Pass, "OnPass") + "</conditionalSequence>",
                "<conditionalSequence name='IfFailed' passCondition='false'>" + string.Format(Pass, "OnFail") + "</conditionalSequence>",
                "</conditionalSequence>");
            var run = new Recorder(main);

            main.Execute(context);

            Assert.Contains(runs, run.Started);
            Assert.DoesNotContain(skipped, run.Started);
            // A failing branch probe does not fail the sequence.
            Assert.Equal(TaskResult.PASSED, run.Result.Result);
        }

        [Fact]
        public void APausedTaskCompletesOnlyOnResume()
        {
            var held = new SequenceTask("Held", 1, pause: true);
            held.Add(Flow.LoadModuleTask(XElement.Parse(string.Format(Pass, "Inside"))));
            var main = new SequenceTask("MainTasks", 0);
            main.Add(held);
            main.Add(Flow.LoadModuleTask(XElement.Parse(string.Format(Pass, "Next"))));
            var run = new Recorder(main);
            var paused = new List<string>();
            main.Pausing += (sender, args) => paused.Add(sender.Name);

            main.Execute(context);

            Assert.Equal(new[] { "Held" }, paused);
            Assert.Empty(run.Completions);
            Assert.DoesNotContain("Next", run.Started);
            Assert.True(main.IsRunning);

            // ExecutionEnvironment.Resume resumes the running stage, which passes it down.
            main.Resume(context);

            Assert.Contains("Next", run.Started);
            Assert.Equal(TaskResult.PASSED, run.Result.Result);
        }

        [Fact]
        public void AbortEndsTheRunningStageAbortedOnce()
        {
            ITaskCollection main = LoadMain("<task type='PauseTask' name='Wait' />", string.Format(Pass, "After"));
            var run = new Recorder(main);
            var waitEnds = new List<TaskResult?>();
            main.First().Completing += (sender, args) => { lock (waitEnds) waitEnds.Add(args.Result); };

            main.Execute(context);
            Assert.True(main.IsRunning);
            main.Abort();
            // PauseTask's own timer still fires after two seconds; it must not complete anything again.
            System.Threading.Thread.Sleep(2500);

            Assert.Equal(TaskResult.ABORTED, run.Result.Result);
            lock (waitEnds) Assert.Equal(new TaskResult?[] { TaskResult.ABORTED }, waitEnds);
            Assert.Equal(new[] { "Wait" }, run.Started);
            Assert.Equal(new[] { "Wait: Wait aborted" }, run.Failures);
            Assert.False(main.IsRunning);
        }

        [Fact]
        public void AnUnknownTaskTypeIsReportedWithItsLine()
        {
            XElement flow = XElement.Parse("<flow><start /><complete />\n<main>\n<task type='NoSuchTask' name='Bad' />\n</main></flow>", LoadOptions.SetLineInfo);

            var error = Assert.Throws<InvalidXmlTaskDescriptionException>(() => Flow.Load(flow));

            Assert.Equal("Invalid task element found for element: task. On line: 3", error.Message);
        }
    }
}
