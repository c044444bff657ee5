/*
 * The base of every task. Execute(context) starts one run: it resets the run's state, counts the
 * run and calls the task's own Execute(), which must not block. The task raises its start with
 * RaiseStartEvent (optionally with a timeout that raises TimeOut) and ends the run with
 * RaiseCompletedEvent, which takes effect once per run: Completing for the panels, TaskFail and
 * TaskFailOrAbort on failure, then Complete for the flow. A task with Pause set holds its Complete
 * back (raising Pausing instead) until Resume is called.
 */
using System;
using System.Threading;
using BlackBox.Core.Services;

namespace BlackBox.Core.Tasks
{
    #region public enum StartOptions
    /// <summary>
    /// Options for the start of a task; None starts it without a timeout.
    /// </summary>
    public enum StartOptions
    {
        None
    }
    #endregion

    #region public abstract class AbstractTask : ITask
    public abstract class AbstractTask : ITask
    {
        private readonly object sync = new object();
        private readonly string name;
        private readonly int runLimit;
        private readonly bool pause;
        private readonly bool finishIfPass;
        private ExecutionContext context;
        private volatile bool isRunning;
        private int runCount;
        /// <summary>
        /// Counts the runs, so that a timer left over from an earlier run does not time out a later one.
        /// </summary>
        private int run;
        private bool completed;
        /// <summary>
        /// The completion held back by Pause until Resume; null when the task is not paused.
        /// </summary>
        private TaskEventArgs pausedArgs;
        private Timer timer;

        public event TaskEventHandler Starting;
        public event TaskEventHandler Pausing;
        public event TaskEventHandler Completing;
        public event TaskEventHandler Complete;
        public event TaskEventHandler TaskFail;
        public event TaskEventHandler TaskFailOrAbort;
        public event TaskUpdateEventHandler Update;

        /// <summary>
        /// Raised off a timer thread when the timeout given to RaiseStartEvent expires before the
        /// run has completed. Subscribe before RaiseStartEvent.
        /// </summary>
        protected event EventHandler TimeOut;

        protected AbstractTask(string name, int runLimit)
            : this(name, runLimit, false, false)
        {
        }

        protected AbstractTask(string name, int runLimit, bool pause, bool finishIfPass)
        {
            this.name = name;
            this.runLimit = runLimit;
            this.pause = pause;
            this.finishIfPass = finishIfPass;
            PassCondition = true;
            FailCondition = true;
        }

        #region ITask Members
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// True from RaiseStartEvent until the run completes.
        /// </summary>
        public bool IsRunning
        {
            get { return isRunning; }
        }

        /// <summary>
        /// The most runs a collection gives this task in one run of its own (retries included).
        /// </summary>
        public int RunLimit
        {
            get { return runLimit; }
        }

        public int RunCount
        {
            get { return runCount; }
            set { runCount = value; }
        }

        public bool HasRunsRemaining
        {
            get { return RunCount < RunLimit; }
        }

        public bool FinishIfPass
        {
            get { return finishIfPass; }
        }

        public bool Pause
        {
            get { return pause; }
        }

        public bool SaveSigmaReportOnCompletion { get; set; }

        public bool BranchCondition { get; set; }

        public bool PassCondition { get; set; }

        public bool FailCondition { get; set; }

        public bool IgnoreFail { get; set; }

        public bool AdvancedTest { get; set; }

        /// <summary>
        /// Starts a run on the calling thread. An exception from the task's own Execute completes
        /// the run FAILED with the exception's message.
        /// </summary>
        public void Execute(ExecutionContext context)
        {
            this.context = context;
            lock (sync)
            {
                StopTimer();
                run++;
                completed = false;
                pausedArgs = null;
            }
            RunCount++;
            RaiseUpdateEvent(this, TaskUpdateType.Reset, new ResetUpdateArgs());
            try
            {
                Execute();
            }
            catch (Exception e)
            {
                Log("Task - {0}: {1}", Name, e);
                RaiseCompletedEvent(TaskResult.FAILED, e.Message);
            }
        }

        /// <summary>
        /// Raises the Complete that Pause held back; does nothing when the task is not paused.
        /// </summary>
        public virtual void Resume(ExecutionContext context)
        {
            TaskEventArgs args;
            lock (sync)
            {
                args = pausedArgs;
                pausedArgs = null;
            }
            if (args != null)
            {
                RaiseEvent(Complete, this, args);
            }
        }

        /// <summary>
        /// Completes a running task ABORTED.
        /// </summary>
        public virtual void Abort()
        {
            lock (sync)
            {
                StopTimer();
            }
            if (IsRunning)
            {
                RaiseCompletedEvent(TaskResult.ABORTED, string.Format("{0} aborted", Name));
            }
        }
        #endregion

        /// <summary>
        /// The task body; it starts the work and returns without waiting for it.
        /// </summary>
        protected abstract void Execute();

        /// <summary>
        /// The context of the current run.
        /// </summary>
        protected ExecutionContext Context
        {
            get { return context; }
        }

        protected ILogService Logger
        {
            get { return context == null ? null : context["logger"] as ILogService; }
        }

        /// <summary>
        /// The device in the context, read on every access, since a restart puts a new one there.
        /// </summary>
        public IDevice Device
        {
            get { return context == null ? null : context["device"] as IDevice; }
        }

        protected void RaiseStartEvent()
        {
            RaiseStartEvent(-1);
        }

        protected void RaiseStartEvent(StartOptions options)
        {
            RaiseStartEvent(-1);
        }

        /// <summary>
        /// Marks the task running, asks for its panel (ShowTaskUiForm) and raises Starting. A
        /// positive timeout in ms raises TimeOut if the run is still unfinished when it expires;
        /// -1 means no timeout.
        /// </summary>
        protected void RaiseStartEvent(int timeoutMs)
        {
            isRunning = true;
            RaiseUpdateEvent(this, TaskUpdateType.ShowTaskUiForm, new ChildUpdateArgs(this, null));
            RaiseEvent(Starting, this, new TaskEventArgs(string.Format("{0} started", Name)));
            if (timeoutMs > 0)
            {
                lock (sync)
                {
                    StopTimer();
                    timer = new Timer(OnTimer, run, timeoutMs, Timeout.Infinite);
                }
            }
        }

        protected void RaiseCompletedEvent(TaskResult result)
        {
            RaiseCompletedEvent(result, null);
        }

        /// <summary>
        /// Ends the run; later calls in the same run are ignored. A failure or abort without a
        /// message gets "&lt;Name&gt; FAILED" or "&lt;Name&gt; ABORTED", since the message goes
        /// to the error log.
        /// </summary>
        protected void RaiseCompletedEvent(TaskResult result, string message)
        {
            if (message == null && (result == TaskResult.FAILED || result == TaskResult.ABORTED))
            {
                message = string.Format("{0} {1}", Name, result);
            }
            TaskEventArgs args = new TaskEventArgs(result, message);
            bool paused;
            lock (sync)
            {
                if (completed)
                {
                    return;
                }
                completed = true;
                StopTimer();
                isRunning = false;
                paused = Pause && result != TaskResult.ABORTED;
                if (paused)
                {
                    pausedArgs = args;
                }
            }
            Log("Task - {0}: {1} {2}", Name, result, message);
            RaiseEvent(Completing, this, args);
            // A collection's failure is its child's, which the collection has already passed on.
            if (!(this is ITaskCollection))
            {
                RaiseFailEvents(this, args);
            }
            RaiseEvent(paused ? Pausing : Complete, this, args);
        }

        protected void RaiseProgressEvent(string state, double progress)
        {
            RaiseUpdateEvent(this, TaskUpdateType.Progress, new ProgressUpdateArgs(state, progress));
        }

        protected void RaiseProgressEvent(ProgressState state)
        {
            RaiseProgressEvent(state.ToString(), 0);
        }

        /// <summary>
        /// Raises Update with the given sender, so that a collection can pass on its children's updates.
        /// </summary>
        protected void RaiseUpdateEvent(ITask sender, TaskUpdateType type, TaskUpdateEventArgs args)
        {
            TaskUpdateEventHandler handler = Update;
            if (handler != null)
            {
                handler(sender, type, args);
            }
        }

        /// <summary>
        /// Raises TaskFail for a FAILED result and TaskFailOrAbort for a FAILED or ABORTED one.
        /// </summary>
        protected void RaiseFailEvents(ITask sender, TaskEventArgs args)
        {
            if (args.Result == TaskResult.FAILED)
            {
                RaiseEvent(TaskFail, sender, args);
            }
            if (args.Result == TaskResult.FAILED || args.Result == TaskResult.ABORTED)
            {
                RaiseEvent(TaskFailOrAbort, sender, args);
            }
        }

        protected void RaisePausingEvent(ITask sender, TaskEventArgs args)
        {
            RaiseEvent(Pausing, sender, args);
        }

        private static void RaiseEvent(TaskEventHandler handler, ITask sender, TaskEventArgs args)
        {
            if (handler != null)
            {
                handler(sender, args);
            }
        }

        private void Log(string format, params object[] args)
        {
            ILogService logger = Logger;
            if (logger != null)
            {
                logger.Log(format, args);
            }
        }

        private void StopTimer()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        private void OnTimer(object timerRun)
        {
            EventHandler handler;
            lock (sync)
            {
                if ((int)timerRun != run || completed)
                {
                    return;
                }
                StopTimer();
                handler = TimeOut;
            }
            Log("Task - {0}: timed out", Name);
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
    #endregion
}
