/*
 * A task that also enumerates child tasks, tracks current and completed ones, and can retry the
 * last.
 */
using System.Collections.Generic;

namespace BlackBox.Core.Tasks
{
    public interface ITaskCollection : ITask, IEnumerable<ITask>
    {
        bool RetryLastTask();

        int Count { get; }

        int CountComplete { get; }

        ITask CurrentTask { get; }

        ITask Task(string name);

        void Add(ITask task);
    }
}
