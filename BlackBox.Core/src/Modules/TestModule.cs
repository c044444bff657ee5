using BlackBox.Core.AppSettings;
using BlackBox.Core.Services;

namespace BlackBox.Core.Modules
{
    public class TestModule : IModule
    {
        public event CompletedCallback Complete;

        private IDevice device;
        private ILogService logger;
        private ApplicationSetting appSettings;

        public IDevice Device { get { return device; } set { device = value; } }
        public ILogService Logger { get { return logger; } set { logger = value; } }
        public ApplicationSetting AppSettings { get { return appSettings; } set { appSettings = value; } }
        public IPackageService Package { get; set; }

        /// <summary>
        /// Completion is synchronous, so `Complete` subscribers run before `Start` returns.
        /// </summary>
        public bool Start()
        {
            logger.Log("TestModule - Module started.");
            logger.Log("TestModule - Module finished.");
            RaiseComplete();
            return true;
        }
        private void RaiseComplete()
        {
            if (Complete != null) { Complete(device, true, null); }
        }
        /// <summary>
        /// Nothing can be in progress, so there is nothing to stop and no event is raised.
        /// </summary>
        public void Abort() { }
    }
}
