/*
 * Runs the base automatic camera calibration with every camera's gain and shutter time set to
 * fixed values. Each camera's own values are saved first and written back when the run completes
 * or is aborted.
 */
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    public class TwoCamAutoCamTask : AutoCamTask
    {
        /// <summary>
        /// Saved values per camera: index 0 holds gain and index 1 holds shutter time. Null until
        /// Execute has backed them up.
        /// </summary>
        private ushort[][] savedExposures;

        public TwoCamAutoCamTask(string name, int runLimit) : base(name, runLimit) { }

        protected override void Execute()
        {
            // Must run before the loop, which takes its camera count from the array this fills.
            BackupExposures();
            for (int a = 0; a < savedExposures.Length; a++)
            {
                // Camera a is addressed as the node a steps past INFRARED_0.
                TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.INFRARED_0 + a, ChildNode.INFRARED_isp_gain, 50);
                TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.INFRARED_0 + a, ChildNode.INFRARED_isp_shutterTime, 450);
            }
            base.Execute();
        }

        public override void Abort()
        {
            RevertExposures();

            base.Abort();
        }

        protected override void OnComplete(uint deviceId, uint eError, DurianParam[] errorBuffer, uint errorBufferSize)
        {
            RevertExposures();

            base.OnComplete(deviceId, eError, errorBuffer, errorBufferSize);
        }

        private void BackupExposures()
        {
            savedExposures = new ushort[Device.NumCameras][];
            for (int a = 0; a < savedExposures.Length; a++)
            {
                savedExposures[a] = new ushort[2];
                TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.INFRARED_0 + a, ChildNode.INFRARED_isp_gain, out savedExposures[a][0]);
                TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.INFRARED_0 + a, ChildNode.INFRARED_isp_shutterTime, out savedExposures[a][1]);
            }
        }

        private void RevertExposures()
        {
            // Null when Abort comes before Execute, so there is nothing to restore.
            if (savedExposures != null)
            {
                for (int a = 0; a < savedExposures.Length; a++)
                {
                    TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.INFRARED_0 + a, ChildNode.INFRARED_isp_gain, savedExposures[a][0]);
                    TouchScreenInterop.NW_SetSetting16(Device.Id, false, ParentNode.INFRARED_0 + a, ChildNode.INFRARED_isp_shutterTime, savedExposures[a][1]);
                }
            }
        }
    }
}
