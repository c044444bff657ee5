/*
 * Reads the touch controller's report-type setting, rewrites it keeping one bit and forcing
 * another, then waits for the device's SettingsReceived callback to pass or fail the task; Abort
 * drops that callback and ends early.
 */
using System;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    public class ReportModeTask : AbstractTask
    {
        public ReportModeTask(String name, int runLimit)
            :base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            RaiseStartEvent(-1);

            uint reportType = 0;
            TouchScreenInterop.NW_GetSetting32(Device.Id, false, ParentNode.TUCH_CTRL_PNODE_ARM_TYPES, ChildNode.TUCH_CTRL_CNODE_REP_TYPE, out reportType);

            // Subscribed before the write, so a confirmation raised by it is caught; the callback
            // and Abort both unsubscribe.
            Device.SettingsReceived += new SettingHandler(OnSettingsReceived);

            // & binds tighter than |, so this keeps only bit 0x2000 and sets 0x40: 0x2041 becomes
            // 0x2040, 0x0005 becomes 0x0040.
            reportType = reportType & 0x2000 | 0x40;

            TouchScreenInterop.NW_SetSetting32(Device.Id, false, ParentNode.TUCH_CTRL_PNODE_ARM_TYPES, ChildNode.TUCH_CTRL_CNODE_REP_TYPE, reportType);
        }

        void OnSettingsReceived(IDevice sender, bool driver, uint p_eError)
        {
            Device.SettingsReceived -= new SettingHandler(OnSettingsReceived);

            if (p_eError == 0)
                RaiseCompletedEvent(TaskResult.PASSED, null);
            else
                RaiseCompletedEvent(TaskResult.FAILED, String.Format("Error {0}", p_eError));
        }

        public override void Abort()
        {
            Device.SettingsReceived -= new SettingHandler(OnSettingsReceived);

            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }
    }
}
