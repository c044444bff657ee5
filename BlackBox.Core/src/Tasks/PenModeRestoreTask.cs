/*
 * Puts the device's current pen mode setting back to the value saved in the context under
 * "originalPenMode", and passes at once if the value already matches. Otherwise it writes the
 * value and waits for the device's SettingsReceived event, whose error code decides pass or fail.
 * The handler is attached before the write so the reply cannot be missed, and it is detached on
 * every exit path.
 */
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    class PenModeRestoreTask : AbstractTask
    {
        private byte? nOriginalPenMode = null;

        public PenModeRestoreTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            RaiseStartEvent(-1);

            // The as-cast yields null both when the key is missing and when it holds something
            // other than a byte, and both cases fail the task.
            nOriginalPenMode = Context["originalPenMode"] as byte?;
            if (nOriginalPenMode == null)
            {
                RaiseCompletedEvent(TaskResult.FAILED, "No originalPenMode in context to restore");
                return;
            }

            byte nCurrentValue = 0;
            TouchScreenInterop.NW_GetSetting8(Device.Id, false, ParentNode.CP_NODE_PENMODESETTINGS, ChildNode.CP_LABEL_CURRENT_PENMODE, out nCurrentValue);

            // This compares a byte with a byte?, and the null case has already returned above.
            if (nCurrentValue == nOriginalPenMode)
            {
                RaiseCompletedEvent(TaskResult.PASSED, null);
                return;
            }

            Device.SettingsReceived += OnSettingsReceived;
            if (!TouchScreenInterop.NW_SetSetting8(Device.Id, false, ParentNode.CP_NODE_PENMODESETTINGS, ChildNode.CP_LABEL_CURRENT_PENMODE, (byte)nOriginalPenMode))
            {
                Device.SettingsReceived -= OnSettingsReceived;
                RaiseCompletedEvent(TaskResult.FAILED, "Unable to restore pen mode");
            }
        }

        private void OnSettingsReceived(IDevice sender, bool driver, uint p_eError)
        {
            Device.SettingsReceived -= OnSettingsReceived;

            if (p_eError == 0)
                RaiseCompletedEvent(TaskResult.PASSED, null);
            else
                RaiseCompletedEvent(TaskResult.FAILED, string.Format("Error {0}", p_eError));
        }

        public override void Abort()
        {
            Device.SettingsReceived -= OnSettingsReceived;
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }
    }
}
