/*
 * Turns the device's edge-area setting on and records the value it had before. The current value
 * is read first, and a read failure fails the task. If no earlier step stored a value, it is saved
 * under "originalUseEdgesBetween" in the shared context so a later restore step can put it back.
 * When the setting is already on, the task passes at once; otherwise it registers OnParameterData,
 * asks the device to turn the setting on and waits for the device's report to pass or fail it.
 */
using BlackBox.Core.Tasks;
using Durian.Interop.TouchScreen;
using System.Runtime.InteropServices;

namespace BlackBox.Core.Tasks
{
    public class EdgesBetweenOnTask : AbstractTask
    {
        ParameterDataCallback OnParameterDataCallback = null;

        public EdgesBetweenOnTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            this.RaiseStartEvent(-1);

            bool bOriginalUseEdgesBetweenOn = false;
            if (TouchScreenInterop.NW_GetUseEdgesBetween(Device.Id, ref bOriginalUseEdgesBetweenOn))
            {
                // Only the first value is kept, so running this step after the off step still
                // leaves the value seen before either one ran.
                if (Context["originalUseEdgesBetween"] == null)
                {
                    Context["originalUseEdgesBetween"] = bOriginalUseEdgesBetweenOn;
                }
            }
            else
            {
                this.RaiseCompletedEvent(TaskResult.FAILED);
                return;
            }

            if (!bOriginalUseEdgesBetweenOn)
            {
                this.OnParameterDataCallback += OnParameterData;
                TouchScreenInterop.NW_AddParameterDataCallback(Device.Id, this.OnParameterDataCallback);
                TouchScreenInterop.NW_SetUseEdgesBetween(Device.Id, true);
            }
            else
            {
                this.RaiseCompletedEvent(TaskResult.PASSED);
            }
        }

        private void OnParameterData(uint deviceId, Parameter p_eParameter, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] p_pData, uint p_nSize, uint p_eError)
        {
            // Only the first report for this device and this parameter counts; the handler removes
            // itself before it judges the data.
            if (deviceId == this.Device.Id && p_eParameter == Parameter.GET_USE_EDGES_BETWEEN)
            {
                TouchScreenInterop.NW_RemoveParameterDataCallback(Device.Id, this.OnParameterDataCallback);
                this.OnParameterDataCallback -= OnParameterData;

                // Passes only when the device reports no error and a first byte of exactly 1; any
                // other byte fails, and the message carries the reported error code.
                if (p_eError == 0 && p_pData[0] == 1)
                {
                    this.RaiseCompletedEvent(TaskResult.PASSED);
                }
                else
                {
                    this.RaiseCompletedEvent(TaskResult.FAILED, string.Format("Error {0}", p_eError));
                }
            }
        }

        public override void Abort()
        {
            TouchScreenInterop.NW_RemoveParameterDataCallback(Device.Id, this.OnParameterDataCallback);
            this.OnParameterDataCallback -= OnParameterData;
            this.RaiseCompletedEvent(TaskResult.ABORTED);
        }
    }
}
