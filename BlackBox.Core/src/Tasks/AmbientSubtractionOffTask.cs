/*
 * Turns off the touch sensor's ambient correction mode by writing zero to it. Before the write, it
 * stores the prior value in the shared task context under the key that the restore task reads. The
 * write completes asynchronously: the task subscribes to the device's SettingsReceived event first
 * and reports pass or fail from that event's error code. It unsubscribes on every exit path, so
 * the handler never reports twice.
 */
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    class AmbientSubtractionOffTask : AbstractTask
    {
        public AmbientSubtractionOffTask(string name, int runLimit)
            : base(name, runLimit)
        {

        }

        protected override void Execute()
        {
            RaiseStartEvent(-1);
         
            // save original AS setting
            if (Context["originalAmbientSubtraction"] == null)
            {
                byte originalAmbientSubtraction = 0;
                bool success = TouchScreenInterop.NW_GetSetting8(Device.Id, true, ParentNode.SettingAcqItg, ChildNode.AmbientCorrectionMode, out originalAmbientSubtraction);
                if (success)
                {
                    Context["originalAmbientSubtraction"] = originalAmbientSubtraction;
                }
            }

            // The handler is attached before the write, so a reply raised during the write is
            // still handled.
            Device.SettingsReceived += OnSettingsReceived;
            if (!TouchScreenInterop.NW_SetSetting8(Device.Id, true, ParentNode.SettingAcqItg, ChildNode.AmbientCorrectionMode, 0))
            {
                Device.SettingsReceived -= OnSettingsReceived;
                RaiseCompletedEvent(TaskResult.FAILED, "Unable to turn off ambient subtraction");
            }
        }

        private void OnSettingsReceived(IDevice sender, bool driver, uint p_eError)
        {
            Device.SettingsReceived -= OnSettingsReceived;
            if (p_eError == 0)
            {
                RaiseCompletedEvent(TaskResult.PASSED);
            }
            else
            {
                RaiseCompletedEvent(TaskResult.FAILED, string.Format("Error {0}", p_eError));
            }
        } 

        public override void Abort()
        {
            Device.SettingsReceived -= OnSettingsReceived;
            RaiseCompletedEvent(TaskResult.ABORTED);
        }
    }
}
