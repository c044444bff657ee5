/*
 * An unordered set of tasks that are started one by one from outside (the control panel runs a
 * child on a thread of its own). A run of the collection starts no child: it completes once every
 * child has completed in it, FAILED or ABORTED with the message of the last child that did not
 * pass, else PASSED_BIN2 if a child gave it, else PASSED. An empty collection passes at once.
 */
using System.Collections.Generic;

namespace BlackBox.Core.Tasks
{
    #region public class CollectionTask : AbstractTaskCollection
    public class CollectionTask : AbstractTaskCollection
    {
        private readonly object sync = new object();
        private readonly List<ITask> completed = new List<ITask>();
        private TaskEventArgs result;

        public CollectionTask(string name)
            : base(name, 0, false, false)
        {
        }

        protected override void Execute()
        {
            lock (sync)
            {
                completed.Clear();
                result = new TaskEventArgs(TaskResult.PASSED, null);
            }
            ResetChildren();
            RaiseStartEvent(-1);
            if (Count == 0)
            {
                RaiseCompletedEvent(TaskResult.PASSED, null);
            }
        }

        /// <summary>
        /// Aborts the running children and ends the run ABORTED.
        /// </summary>
        public override void Abort()
        {
            foreach (ITask task in this)
            {
                if (task.IsRunning)
                {
                    task.Abort();
                }
            }
            base.Abort();
        }

        /// <summary>
        /// Resumes every paused child.
        /// </summary>
        public override void Resume(ExecutionContext context)
        {
            foreach (ITask task in this)
            {
                task.Resume(context);
            }
        }

        protected override void OnChildCompleted(ITask child, TaskEventArgs args)
        {
            TaskEventArgs end = null;
            lock (sync)
            {
                CurrentTask = child;
                if (completed.Contains(child))
                {
                    return;
                }
                completed.Add(child);
                CountComplete = completed.Count;
                if (args.Result != TaskResult.PASSED
                    && (args.Result != TaskResult.PASSED_BIN2 || result.Result == TaskResult.PASSED))
                {
                    result = args;
                }
                if (completed.Count == Count)
                {
                    end = result;
                }
            }
            RaiseUpdateEvent(this, TaskUpdateType.ChildStop, new ChildUpdateArgs(child, args.Result));
            if (end != null)
            {
                RaiseCompletedEvent(end.Result ?? TaskResult.FAILED, end.Message);
            }
        }
    }
    #endregion
}
