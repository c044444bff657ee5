/*
 * Writes the host's current date into the controller's integration date setting. Execute
 * subscribes to SettingsReceived before sending the write, so the reply can be caught. The handler
 * turns the first report's error code into pass or fail, and Abort ends the step without waiting
 * for a reply.
 */
using System;
using Durian.Interop.TouchScreen;
namespace BlackBox.Core.Tasks
{
    /// <summary>
    /// Set the controller integration date setting to today.
    /// </summary>
    public class IntegrationDateTask : AbstractTask
    {
        #region constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        public IntegrationDateTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }
        #endregion

        #region overrides
        /// <summary>
        /// Executive logic.
        /// </summary>
        protected override void Execute()
        {
            RaiseStartEvent(-1);

            Device.SettingsReceived += OnSettingsReceived;
            var settingValue = UInt32.Parse(DateTime.Now.ToString("yyyyMMdd"));
            // This uses the same parent node as the system date step; only the child node selects
            // the integration date.
            TouchScreenInterop.NW_SetSetting32(Device.Id, 
                false,
                ParentNode.NW_SYSTEM_DATE,
                (ChildNode)SystemDateChild.NW_INTEGRATION_DATE,
                settingValue);
        }

        private void OnSettingsReceived(IDevice sender, bool driver, UInt32 p_eError)
        {
            // Unsubscribing before completing means only the first settings report counts,
            // whichever setting it concerns.
            Device.SettingsReceived -= OnSettingsReceived;
            if (p_eError == (UInt32)ErrorCode.NW_ECODE_NONE)
            {
                RaiseCompletedEvent(TaskResult.PASSED, null);
            }
            else
            {
                RaiseCompletedEvent(TaskResult.FAILED, string.Format("Error {0}", p_eError));
            }
        }

        /// <summary>
        /// Abort logic.
        /// </summary>
        public override void Abort()
        {
            // Removing the handler first keeps a late report from raising a second completion
            // after the abort.
            Device.SettingsReceived -= OnSettingsReceived;
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }
        #endregion
    }
}
