/*
 * Writes the ambient correction mode value saved in the shared context back to the sensor. It
 * fails at once when nothing was saved, and it passes at once when the current value already
 * matches. Otherwise it writes the value and waits for the device's SettingsReceived event, whose
 * error code decides pass or fail.
 */
using System.Runtime.CompilerServices;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    class AmbientSubtractionRestoreTask : AbstractTask
    {
        public AmbientSubtractionRestoreTask(string name, int runLimit)
            : base(name, runLimit)
        {

        }

        private byte? nOriginalAmbientSubtraction;

        protected override void Execute()
        {
            RaiseStartEvent(-1);

            // The as-cast yields null both for a missing key and for a stored value that is not a
            // byte.
            nOriginalAmbientSubtraction = Context["originalAmbientSubtraction"] as byte?;
            if (nOriginalAmbientSubtraction == null)
            {
                RaiseCompletedEvent(TaskResult.FAILED, "No originalAmbientSubtraction in context to restore");
                return;
            }

            byte ambientSubtraction = 0; 
            TouchScreenInterop.NW_GetSetting8(Device.Id, true, ParentNode.SettingAcqItg, ChildNode.AmbientCorrectionMode, out ambientSubtraction);
            // An unchanged value needs no write and no wait for its event; for example, saved 3
            // and current 3 passes here directly.
            if (ambientSubtraction == nOriginalAmbientSubtraction)
            {
                RaiseCompletedEvent(TaskResult.PASSED);
                return;
            }

            // The handler is attached before the write, so a reply raised during the write is
            // still handled.
            Device.SettingsReceived += OnSettingsReceived;
            if (!TouchScreenInterop.NW_SetSetting8(Device.Id, true, ParentNode.SettingAcqItg, ChildNode.AmbientCorrectionMode, nOriginalAmbientSubtraction.Value))
            {
                Device.SettingsReceived -= OnSettingsReceived;
                RaiseCompletedEvent(TaskResult.FAILED, "Unable to restore ambient subtraction");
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
