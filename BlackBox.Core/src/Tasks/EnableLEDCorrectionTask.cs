/*
 * Applies a fixed series of LED auto-correction settings to the device and stops at the first call
 * that returns false, reporting a failed result that names that setting. The three AutoCorrect
 * settings go first, then each camera's two edge values in turn, so a failure on a later camera
 * leaves earlier settings already applied. PASSED is raised only after every call succeeds.
 */

using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    public class EnableLEDCorrectionTask : AbstractTask
    {
        public EnableLEDCorrectionTask(string name, int runLimit) : base(name, runLimit)
        {
        }

        /// <summary>
        /// Every path raises the start event and then exactly one completed event, either the first
        /// failure followed by return, or PASSED at the end.
        /// </summary>
        protected override void Execute()
        {
            RaiseStartEvent();

            // Rate is written with the 32-bit setter, mode with the 8-bit setter and correction
            // with the floating-point setter.
            if (!TouchScreenInterop.NW_SetSetting32(
                    Device.Id,
                    false,
                    ParentNode.AUTOCORRECT,
                    ChildNode.PSI_RATE,
                    3000))
            {
                RaiseCompletedEvent(TaskResult.FAILED, "Unable to set AutoCorrect.Rate to 3000.");
                return;
            }

            if (!TouchScreenInterop.NW_SetSetting8(
                    Device.Id,
                    false,
                    ParentNode.AUTOCORRECT,
                    ChildNode.MODE,
                    1)) // enable = 1
            {
                RaiseCompletedEvent(TaskResult.FAILED, "Unable to set AutoCorrect.Mode to 1.");
                return;
            }

            if (!TouchScreenInterop.NW_SetSettingF(
                    Device.Id,
                    false,
                    ParentNode.AUTOCORRECT,
                    ChildNode.PSI_CORRECTION,
                    20)) // correction = 20
            {
                RaiseCompletedEvent(TaskResult.FAILED, "Unable to set AutoCorrect.Correction to 20.");
                return;
            }

            // Indexes run from 0 to NumCameras minus one; with zero cameras the loop is skipped
            // and the task passes.
            for (byte i=0; i<Device.NumCameras; i++)
            {
                // EdgeShift = 0
                if (!TouchScreenInterop.NW_SetSettingF(
                        Device.Id,
                        false,
                        TouchScreenInterop.NW_GetCameraParentNode(i),
                        ChildNode.EDGE_LEFT,
                        0))
                {
                    RaiseCompletedEvent(TaskResult.FAILED, $"Unable to set CAM{i}.EdgeShift to 0.");
                    return;
                }

                // EdgeStretch = 1
                if (!TouchScreenInterop.NW_SetSettingF(
                        Device.Id,
                        false,
                        TouchScreenInterop.NW_GetCameraParentNode(i),
                        ChildNode.EDGE_RIGHT,
                        1))
                {
                    RaiseCompletedEvent(TaskResult.FAILED, $"Unable to set CAM{i}.EdgeStretch to 1.");
                    return;
                }
            }

            RaiseCompletedEvent(TaskResult.PASSED);
        }

        /// <summary>
        /// Only reports ABORTED; nothing is sent to the device and settings already applied stay in
        /// place.
        /// </summary>
        public override void Abort()
        {
            //nothing to do
            RaiseCompletedEvent(TaskResult.ABORTED);
        }
    }
}
