/*
 * Event payloads for tasks. TaskEventArgs carries a message with an optional result.
 * TaskUpdateEventArgs is the base for updates during a run that report progress, a reset or a
 * change in a child, and each subclass builds its Message from its own data.
 */
using System;

namespace BlackBox.Core.Tasks
{
    #region public class TaskEventArgs
    public class TaskEventArgs
    {
        public readonly string Message;
        public readonly TaskResult? Result = null;

        /// <summary>
        /// Both public constructors funnel into this one; the string-only constructor leaves Result
        /// null, which marks a message without an outcome.
        /// </summary>
        private TaskEventArgs(TaskResult? result, string msg)
        {
            Message = msg;
            Result = result;
        }

        public TaskEventArgs(string msg)
            : this(null, msg)
        {

        }

        public TaskEventArgs(TaskResult result, string msg)
            : this((TaskResult?)result, msg)
        {
        }
    }
    #endregion

    #region public abstract class TaskUpdateEventArgs
    public abstract class TaskUpdateEventArgs
    {
        public readonly string Message;

        public TaskUpdateEventArgs(string msg)
        {
            Message = msg;
        }
    }
    #endregion

    #region public class ProgressUpdateArgs : TaskUpdateEventArgs
    public class ProgressUpdateArgs : TaskUpdateEventArgs
    {
        public readonly string State;
        public readonly double Progress;
        public readonly TaskResult? Result = null;

        /// <summary>
        /// Progress is a fraction: the 0% format multiplies it by 100 and rounds. For example,
        /// state "Writing" with 0.256 gives "Progress Update - Writing - 26%".
        /// </summary>
        public ProgressUpdateArgs(string state, double progress)
            : base(string.Format("Progress Update - {0} - {1:0%}", state, progress))
        {
            State = state;
            Progress = progress;
        }

        public ProgressUpdateArgs(string state, double progress, TaskResult result)
            : this(state, progress)
        {
            Result = result;
        }
    }
    #endregion

    #region public class ResetUpdateArgs : TaskUpdateEventArgs
    public class ResetUpdateArgs : TaskUpdateEventArgs
    {
        public ResetUpdateArgs()
            : base("Task Reset")
        {
        }
    }
    #endregion

    #region public class ChildUpdateArgs : TaskUpdateEventArgs
    public class ChildUpdateArgs : TaskUpdateEventArgs
    {
        public readonly ITask Child;
        public readonly TaskResult? Result = null;

        /// <summary>
        /// A null result gives the message "Child Update"; otherwise the result name is appended,
        /// as in "Child Update - Result: PASSED".
        /// </summary>
        public ChildUpdateArgs(ITask child, TaskResult? result)
            : base(result == null ? "Child Update" : string.Format("Child Update - Result: {0}", result))
        {
            Child = child;
            Result = result;
        }
    }
    #endregion
}
