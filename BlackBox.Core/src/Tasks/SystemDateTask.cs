/*
 * Writes the host's current date into the controller's system date setting. The device's next
 * settings report decides pass or fail. Execute subscribes before sending the write, and both the
 * handler and Abort unsubscribe before completing.
 */
using System;
using Durian.Interop.TouchScreen;
namespace BlackBox.Core.Tasks
{
    /// <summary>
    /// Synchronize host and controller system dates.
    /// </summary>
    public class SystemDateTask : AbstractTask
    {
        #region constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        public SystemDateTask(string name, int runLimit)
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
            // The yyyyMMdd text is eight digits, year then month then day, parsed as one decimal
            // number that stays far below UInt32.MaxValue.
            var settingValue = UInt32.Parse(DateTime.Now.ToString("yyyyMMdd"));
            TouchScreenInterop.NW_SetSetting32(Device.Id,
                false,
                ParentNode.NW_SYSTEM_DATE,
                (ChildNode)SystemDateChild.NW_SYSTEM_DATE_VALUE,
                settingValue);
        }

        private void OnSettingsReceived(IDevice sender, bool driver, UInt32 p_eError)
        {
            // Any SettingsReceived report from Device ends the step, whatever setting it concerns.
            // Unsubscribing first stops later reports from completing it again.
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
            Device.SettingsReceived -= OnSettingsReceived;
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }
        #endregion
    }
}
