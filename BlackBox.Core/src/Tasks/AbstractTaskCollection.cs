/*
 * The shared part of the task collections: the children in the order they were added, the child
 * running now, and the passing on of the children's failures, pauses and child updates, so that a
 * listener on the top-level collection sees those of every nested task.
 */
using System.Collections;
using System.Collections.Generic;

namespace BlackBox.Core.Tasks
{
    #region public abstract class AbstractTaskCollection : AbstractTask, ITaskCollection
    public abstract class AbstractTaskCollection : AbstractTask, ITaskCollection
    {
        private readonly List<ITask> tasks = new List<ITask>();
        private volatile ITask currentTask;

        protected AbstractTaskCollection(string name, int runLimit, bool pause, bool finishIfPass)
            : base(name, runLimit, pause, finishIfPass)
        {
        }

        #region ITaskCollection Members
        public int Count
        {
            get { return tasks.Count; }
        }

        /// <summary>
        /// The children that finished in this run.
        /// </summary>
        public int CountComplete { get; protected set; }

        /// <summary>
        /// The child running now, or the one that ran last.
        /// </summary>
        public ITask CurrentTask
        {
            get { return currentTask; }
            protected set { currentTask = value; }
        }

        public void Add(ITask task)
        {
            tasks.Add(task);
            task.Complete += OnChildComplete;
            task.TaskFailOrAbort += OnChildTaskFailOrAbort;
            task.Pausing += OnChildPausing;
            task.Update += OnChildUpdate;
        }

        public ITask Task(string name)
        {
            return tasks.Find(t => t.Name == name);
        }

        /// <summary>
        /// Runs the last child again if it has runs left.
        /// </summary>
        public bool RetryLastTask()
        {
            ITask task = CurrentTask;
            if (task == null || !task.HasRunsRemaining)
            {
                return false;
            }
            StartChild(task);
            return true;
        }

        public IEnumerator<ITask> GetEnumerator()
        {
            return tasks.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        /// <summary>
        /// Passes Resume on to the current child, down to the paused task, or resumes this
        /// collection if it is the one paused.
        /// </summary>
        public override void Resume(ExecutionContext context)
        {
            ITask task = CurrentTask;
            if (task != null)
            {
                task.Resume(context);
            }
            base.Resume(context);
        }

        protected ITask GetChild(int index)
        {
            return tasks[index];
        }

        /// <summary>
        /// Clears the state of the last run: no child finished, every child with all its runs.
        /// </summary>
        protected void ResetChildren()
        {
            CountComplete = 0;
            CurrentTask = null;
            foreach (ITask task in tasks)
            {
                task.RunCount = 0;
            }
        }

        /// <summary>
        /// Makes the child current, announces it with ChildStart and runs it.
        /// </summary>
        protected void StartChild(ITask task)
        {
            CurrentTask = task;
            RaiseUpdateEvent(this, TaskUpdateType.ChildStart, new ChildUpdateArgs(task, null));
            task.Execute(Context);
        }

        /// <summary>
        /// Handles the Complete of a child while this collection is running.
        /// </summary>
        protected abstract void OnChildCompleted(ITask child, TaskEventArgs args);

        private void OnChildComplete(ITask sender, TaskEventArgs args)
        {
            if (IsRunning)
            {
                OnChildCompleted(sender, args);
            }
        }

        private void OnChildTaskFailOrAbort(ITask sender, TaskEventArgs args)
        {
            RaiseFailEvents(sender, args);
        }

        private void OnChildPausing(ITask sender, TaskEventArgs args)
        {
            RaisePausingEvent(sender, args);
        }

        private void OnChildUpdate(ITask sender, TaskUpdateType type, TaskUpdateEventArgs args)
        {
            if (type == TaskUpdateType.ChildStart || type == TaskUpdateType.ChildStop)
            {
                RaiseUpdateEvent(sender, type, args);
            }
        }
    }
    #endregion
}
