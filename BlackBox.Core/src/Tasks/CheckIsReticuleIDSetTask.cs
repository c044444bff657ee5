/*
 * Reads each camera's reticule select flags and fails at the first camera whose read fails or
 * whose value equals the unset value for the device's camera type. The unset value is 0xFF for
 * reticule cameras and 0 for all other types.
 */
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    internal class CheckIsReticuleIDSetTask : AbstractTask
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">BlackBox Name Property</param>
        /// <param name="RunLimit">BlackBox Run Limit Property</param>
        public CheckIsReticuleIDSetTask(string name, int RunLimit) : base(name, RunLimit) { }

        /// <summary>
        /// Required BlackBox Spawn Method
        /// </summary>
        protected override void Execute()
        {
           RaiseStartEvent();

           // The camera type is read once for the whole device, so every camera is compared with
           // the same unset value.
           CameraType CamType = TouchScreenInterop.NW_GetCameraType(Device.Id);
           bool allCamsPass = true;

            // Go through each camera reticule to check that it is set
            for (uint idxCam = 0; idxCam < Device.NumCameras; idxCam++)
            {
                byte value = 0;
                byte expectedValue = 0;
                // Example: with the reticule camera type, 0xFF fails and 0x01 passes; with any
                // other type, 0 fails and 0xFF passes.
                if( CamType ==  CameraType.RETICULE )
                    expectedValue = 0xFF;          // e.g. Ar3, Ar4 and Ar5 camera

                ParentNode CameraID = TouchScreenInterop.NW_GetCameraParentNode(idxCam);

                // Read Camx_Reticule
                if (TouchScreenInterop.NW_GetSetting8(Device.Id, false, CameraID, ChildNode.SETTING_CAM_RETICULE_SELECT_FLAGS, out value))
                {
                    // Camx_Reticule must differ from the unset value
                    if (value != expectedValue)
                        continue;
                }
                // Reached on a failed read or an unset value. The loop stops here, so later
                // cameras are not read.
                allCamsPass = false;
                break;
            }

            if (allCamsPass)
            {
                RaiseCompletedEvent(TaskResult.PASSED);
            }
            else
            {
                RaiseCompletedEvent(TaskResult.FAILED);
            }
        }
    }
}
