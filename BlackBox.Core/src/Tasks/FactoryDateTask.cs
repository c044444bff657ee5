/*
 * Writes the host's current date into the controller's factory date setting. The device's next
 * settings report gives pass or fail. A write that is refused at once fails the step immediately.
 * Abort unsubscribes and ends the step as aborted.
 */
using System;
using Durian.Interop.TouchScreen;
namespace BlackBox.Core.Tasks
{
    /// <summary>
    /// Set the controller factory date setting to today.
    /// </summary>
    public class FactoryDateTask : AbstractTask
    {
        #region constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        public FactoryDateTask(string name, int runLimit)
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
            // This is the date as eight digits, year then month then day, read as one decimal
            // number that fits in a UInt32.
            var settingValue = UInt32.Parse(DateTime.Now.ToString("yyyyMMdd"));
            // Unlike the other date steps, this one checks the call's return. On false no report
            // is awaited, so the handler is removed and the step fails with no message, since
            // there is no error code to show.
            if (!TouchScreenInterop.NW_SetSetting32(Device.Id, 
                false,
                ParentNode.NW_SYSTEM_DATE, 
                (ChildNode)SystemDateChild.NW_FACTORY_DATE, 
                settingValue))
            {
                Device.SettingsReceived -= OnSettingsReceived;
                RaiseCompletedEvent(TaskResult.FAILED, null);
            }
        }

        private void OnSettingsReceived(IDevice sender, bool driver, UInt32 p_eError)
        {
            // Only the first settings report counts, whatever setting it concerns.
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
            // Removing the handler first keeps a late report from completing the step again.
            Device.SettingsReceived -= OnSettingsReceived;
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }
        #endregion
    }
}
