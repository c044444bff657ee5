/*
 * Acts as a test-sequence step that finishes only when something outside calls Continue or Abort.
 * Start only logs and returns true. Continue then raises Complete with success true, and Abort
 * raises it with false. Both go through RaiseComplete, which passes the Device property as the
 * first argument.
 */
using BlackBox.Core.Services;

namespace BlackBox.Core.Modules
{
    /// <summary>
    /// Base on an external command to continue for testing sequence
    /// </summary>
    public class WaitForContinueModule : IContinueModule
    {
        /// <summary>
        /// Backing delegate for the Complete event's explicit add and remove accessors.
        /// </summary>
        private CompletedCallback c_CompleteDelegate;
        public event CompletedCallback Complete
        {
            add { this.c_CompleteDelegate += value; }
            remove { this.c_CompleteDelegate -= value; }
        }

        private IDevice device;
        private ILogService logger;
        private AppSettings.ApplicationSetting applicationSetting;
        private IPackageService packageService;
        
        #region implement IModule members
        public IDevice Device { get { return device; }
            set { device = value; }
        }
        public ILogService Logger { get { return logger; }
            set { logger = value; }
        }
        public AppSettings.ApplicationSetting AppSettings
        {
            get { return applicationSetting; }
            set { applicationSetting = value; }
        }
        public IPackageService Package { get { return packageService; }
            set { packageService = value; }
        }
        #endregion

        /// <summary>
        /// Logger must be set first, or this call throws a NullReferenceException; the same holds
        /// for Abort.
        /// </summary>
        public bool Start()
        {
            this.logger.Log("WaitForContinueModule - Module started.");
            return true;
        }

        public void Abort()
        {
            this.logger.Log("WaitForContinueModule - Aborted.");
            this.RaiseComplete(false, null);
        }

        private void RaiseComplete(bool success, string msg)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null invocation.
            CompletedCallback handler = this.c_CompleteDelegate;
            if (handler != null)
                handler(device, success, msg);
        }

        /// <summary>
        /// Each call raises Complete again; nothing stops repeated completion.
        /// </summary>
        public void Continue()
        {
            this.RaiseComplete(true, null);
        }
    }
}
