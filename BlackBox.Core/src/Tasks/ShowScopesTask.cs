/*
 * Holds the flow while the operator looks at the scopes: Execute starts the task and waits, and
 * Continue, from the task's panel, passes it. The default Abort ends a waiting run ABORTED.
 */
namespace BlackBox.Core.Tasks
{
    #region public class ShowScopesTask : AbstractTask
    public class ShowScopesTask : AbstractTask
    {
        public ShowScopesTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            RaiseStartEvent(-1);
        }

        public void Continue()
        {
            RaiseCompletedEvent(TaskResult.PASSED, null);
        }
    }
    #endregion
}
