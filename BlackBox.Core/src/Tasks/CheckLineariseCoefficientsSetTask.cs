/*
 * Checks that every camera has a nonzero first linearisation coefficient, read as a float setting
 * from each camera's node. A camera fails when that read fails or returns zero.
 */
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    // Check Cam Linearise Coefficient0, to ensure coeff is set.
    //
    internal class CheckLineariseCoefficientsSetTask : AbstractTask
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">BlackBox Name Property</param>
        /// <param name="runLimit">BlackBox Run Limit Property</param>
        public CheckLineariseCoefficientsSetTask(string name, int runLimit) : base(name, runLimit) { }

        /// <summary>
        /// Required BlackBox Spawn Method
        /// </summary>
        protected override void Execute()
        {
           RaiseStartEvent();

            bool bRetVal = true;
            // The loop reads every camera even after one has failed. A device reporting zero
            // cameras passes.
            for (uint i = 0; i < Device.NumCameras; i++)
            {
                // Each camera index is mapped to its parent node, which addresses that camera's
                // settings.
                if (!CheckCamCoeff0(TouchScreenInterop.NW_GetCameraParentNode(i)))
                {
                    bRetVal = false;
                }
            }

            // Verify all cameras checked out ok
            if (bRetVal)
            {
                RaiseCompletedEvent(TaskResult.PASSED);
            }
            else
            {  
                RaiseCompletedEvent(TaskResult.FAILED);
            }
        }

        /// <summary>
        /// This function is currently only applicable to DV2 e.g. MP165
        /// PS3 and DV1 camera may not have this setting enabled
        /// </summary>
        /// <param name="CameraID">Specific Cam</param>
        private bool CheckCamCoeff0(ParentNode CameraID)
        {
            // Read Setting FLOAT32
            float val32;
            // A failed read and a value of exactly 0.0 both count as unset. Any other value
            // passes, including negative values and NaN, because NaN != 0.0f is true.
            if (TouchScreenInterop.NW_GetSettingF(Device.Id, false, CameraID, ChildNode.SETTING_LINEARISE_COEFF_0, out val32))
            {
                if (val32 != 0.0f)
                    return true;
            }

            return false;
        }
    }
}
