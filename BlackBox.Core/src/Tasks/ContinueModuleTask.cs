/*
 * A module task whose module waits for the operator: Continue, from the task's panel, lets it go on.
 */
using BlackBox.Core.Modules;

namespace BlackBox.Core.Tasks
{
    #region public class ContinueModuleTask : ModuleTask
    public class ContinueModuleTask : ModuleTask
    {
        private readonly IContinueModule module;

        public ContinueModuleTask(string name, IContinueModule module, int runLimit)
            : base(name, module, runLimit)
        {
            this.module = module;
        }

        public void Continue()
        {
            module.Continue();
        }
    }
    #endregion
}
