/*
 * Runs a module as a task: gives it the device, logger, settings and package of the context,
 * passes its progress on as progress updates, and completes when the module completes (PASSED or
 * FAILED with the module's message; ABORTED after Abort).
 */
using BlackBox.Core.Modules;
using BlackBox.Core.Services;

namespace BlackBox.Core.Tasks
{
    #region public class ModuleTask : AbstractTask
    public class ModuleTask : AbstractTask
    {
        private readonly IModule module;
        private volatile bool aborting;

        public ModuleTask(string name, IModule module, int runLimit)
            : base(name, runLimit)
        {
            this.module = module;
        }

        public IModule Module
        {
            get { return module; }
        }

        protected override void Execute()
        {
            aborting = false;
            module.Device = Device;
            module.Logger = Logger;
            module.AppSettings = (Context["model"] as Model).AppSettings;
            module.Package = Context["package"] as IPackageService;
            // Subscribed before Start, since a module may complete within Start.
            module.Complete += OnModuleComplete;
            IReportModuleExecutionProgress progress = module as IReportModuleExecutionProgress;
            if (progress != null)
            {
                progress.Progress += OnModuleProgress;
            }
            RaiseStartEvent(-1);
            if (!module.Start())
            {
                Unsubscribe();
                RaiseCompletedEvent(TaskResult.FAILED, string.Format("{0} module failed to start", Name));
            }
        }

        /// <summary>
        /// Aborts the module. A module that ends its job without completing leaves the task
        /// running, so it then completes ABORTED itself.
        /// </summary>
        public override void Abort()
        {
            aborting = true;
            module.Abort();
            if (IsRunning)
            {
                Unsubscribe();
                RaiseCompletedEvent(TaskResult.ABORTED, null);
            }
        }

        private void OnModuleComplete(IDevice device, bool success, string msg)
        {
            Unsubscribe();
            TaskResult result = aborting ? TaskResult.ABORTED : success ? TaskResult.PASSED : TaskResult.FAILED;
            RaiseCompletedEvent(result, msg);
        }

        private void OnModuleProgress(IDevice device, string state, double progress, string msg)
        {
            RaiseProgressEvent(state, progress);
        }

        private void Unsubscribe()
        {
            module.Complete -= OnModuleComplete;
            IReportModuleExecutionProgress progress = module as IReportModuleExecutionProgress;
            if (progress != null)
            {
                progress.Progress -= OnModuleProgress;
            }
        }
    }
    #endregion
}
