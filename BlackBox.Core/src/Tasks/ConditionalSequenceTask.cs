/*
 * A sequence whose children can branch it. A child with BranchCondition never fails the sequence:
 * its result (after its retries) sets the branch to passed or failed. From then on a child runs
 * only if it allows that branch: PassCondition for the passed branch, FailCondition for the failed
 * one; before any branch every child runs. The defaults (both true) run a child in either branch.
 * The other children behave as in a sequence.
 */
namespace BlackBox.Core.Tasks
{
    #region public class ConditionalSequenceTask : SequenceTask
    public class ConditionalSequenceTask : SequenceTask
    {
        private enum Branch
        {
            None,
            Passed,
            Failed
        }

        private Branch branch;

        public ConditionalSequenceTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            branch = Branch.None;
            base.Execute();
        }

        protected override bool CanRun(ITask child)
        {
            switch (branch)
            {
                case Branch.Passed:
                    return child.PassCondition;
                case Branch.Failed:
                    return child.FailCondition;
                default:
                    return true;
            }
        }

        protected override bool TakeBranch(ITask child, TaskResult childResult)
        {
            if (!child.BranchCondition)
            {
                return false;
            }
            branch = childResult == TaskResult.FAILED ? Branch.Failed : Branch.Passed;
            return true;
        }
    }
    #endregion
}
