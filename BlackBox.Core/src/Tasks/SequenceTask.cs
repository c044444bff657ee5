/*
 * Runs its children one after another, each started when the one before completes (on the thread
 * that completed it). A failed child is run again while it has runs left; after that the sequence
 * goes on if the child has IgnoreFail, goes on with PASSED_BIN2 as the best result left if the
 * child is an AdvancedTest, and otherwise fails with the child's message. A passing child with
 * FinishIfPass ends the sequence at once. An aborted child aborts the sequence.
 */
namespace BlackBox.Core.Tasks
{
    #region public class SequenceTask : AbstractTaskCollection
    public class SequenceTask : AbstractTaskCollection
    {
        private int index;
        private TaskResult result;
        private volatile bool aborting;

        public SequenceTask(string name, int runLimit, bool pause = false, bool finishIfPass = false)
            : base(name, runLimit, pause, finishIfPass)
        {
        }

        protected override void Execute()
        {
            index = -1;
            result = TaskResult.PASSED;
            aborting = false;
            ResetChildren();
            RaiseStartEvent(-1);
            StartNext();
        }

        /// <summary>
        /// Aborts the running child, whose ABORTED completion then ends the sequence; with no child
        /// running (between children, or the child is paused) the sequence ends ABORTED at once.
        /// </summary>
        public override void Abort()
        {
            if (!IsRunning)
            {
                return;
            }
            aborting = true;
            ITask task = CurrentTask;
            if (task != null && task.IsRunning)
            {
                task.Abort();
            }
            else
            {
                RaiseCompletedEvent(TaskResult.ABORTED, string.Format("{0} aborted", Name));
            }
        }

        /// <summary>
        /// Whether the child runs in this run of the sequence; a child that does not is skipped.
        /// </summary>
        protected virtual bool CanRun(ITask child)
        {
            return true;
        }

        /// <summary>
        /// Takes a child's final PASSED, PASSED_BIN2 or FAILED as a branch that decides which of
        /// the later children run; returns false when the child is not a branch.
        /// </summary>
        protected virtual bool TakeBranch(ITask child, TaskResult childResult)
        {
            return false;
        }

        protected override void OnChildCompleted(ITask child, TaskEventArgs args)
        {
            if (child != CurrentTask)
            {
                return;
            }
            TaskResult childResult = args.Result ?? TaskResult.FAILED;
            RaiseUpdateEvent(this, TaskUpdateType.ChildStop, new ChildUpdateArgs(child, childResult));
            if (childResult == TaskResult.FAILED && !aborting && child.HasRunsRemaining)
            {
                StartChild(child);
                return;
            }
            CountComplete++;
            if (childResult == TaskResult.ABORTED || aborting)
            {
                RaiseCompletedEvent(TaskResult.ABORTED, args.Message);
                return;
            }
            if (TakeBranch(child, childResult))
            {
                StartNext();
                return;
            }
            if (childResult == TaskResult.FAILED)
            {
                if (!child.IgnoreFail)
                {
                    if (!child.AdvancedTest)
                    {
                        RaiseCompletedEvent(TaskResult.FAILED, args.Message);
                        return;
                    }
                    result = TaskResult.PASSED_BIN2;
                }
            }
            else
            {
                if (childResult == TaskResult.PASSED_BIN2)
                {
                    result = TaskResult.PASSED_BIN2;
                }
                if (child.FinishIfPass)
                {
                    RaiseCompletedEvent(result, null);
                    return;
                }
            }
            StartNext();
        }

        /// <summary>
        /// Starts the next child that can run, announcing each skipped one with a ChildStop without
        /// a result; after the last child the sequence completes with its result.
        /// </summary>
        private void StartNext()
        {
            ITask next = null;
            while (next == null && ++index < Count)
            {
                ITask task = GetChild(index);
                if (CanRun(task))
                {
                    next = task;
                }
                else
                {
                    RaiseUpdateEvent(this, TaskUpdateType.ChildStop, new ChildUpdateArgs(task, null));
                }
            }
            if (aborting)
            {
                RaiseCompletedEvent(TaskResult.ABORTED, string.Format("{0} aborted", Name));
            }
            else if (next == null)
            {
                RaiseCompletedEvent(result, null);
            }
            else
            {
                StartChild(next);
            }
        }
    }
    #endregion
}
