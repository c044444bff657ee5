/*
 * Turns the device's edge-area setting off and records the value it had before. The current value
 * is read first, and a read failure fails the task. If no earlier step stored a value, it is saved
 * under "originalUseEdgesBetween" in the shared context so a later restore step can bring it back.
 * When the setting is already off, the task passes at once; otherwise it registers
 * OnParameterData, asks the device to turn the setting off and waits for the device's report.
 */
using BlackBox.Core.Tasks;
using Durian.Interop.TouchScreen;
using System.Runtime.InteropServices;

namespace BlackBox.Core.Tasks
{
    public class EdgesBetweenOffTask : AbstractTask
    {
        ParameterDataCallback OnParameterDataCallback = null;

        public EdgesBetweenOffTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            this.RaiseStartEvent(-1);

            bool bOriginalUseEdgesBetweenOn = false;
            if (TouchScreenInterop.NW_GetUseEdgesBetween(Device.Id, ref bOriginalUseEdgesBetweenOn))
            {
                // The null check keeps whatever an earlier on or off step saved, so the value
                // restored later is the one seen first.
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

            // Only a setting that is on needs a change; the callback is added before the set, so
            // the confirming report reaches it.
            if (bOriginalUseEdgesBetweenOn)
            {
                this.OnParameterDataCallback += OnParameterData;
                TouchScreenInterop.NW_AddParameterDataCallback(Device.Id, this.OnParameterDataCallback);
                TouchScreenInterop.NW_SetUseEdgesBetween(Device.Id, false);
            }
            else
            {
                this.RaiseCompletedEvent(TaskResult.PASSED);
            }
        }

        private void OnParameterData(uint deviceId, Parameter p_eParameter, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] p_pData, uint p_nSize, uint p_eError)
        {
            if (deviceId == this.Device.Id && p_eParameter == Parameter.GET_USE_EDGES_BETWEEN)
            {
                TouchScreenInterop.NW_RemoveParameterDataCallback(Device.Id, this.OnParameterDataCallback);
                this.OnParameterDataCallback -= OnParameterData;

                // Passes only with error 0 and a first byte of exactly 0; the failure message
                // carries the reported error code.
                if (p_eError == 0 && p_pData[0] == 0)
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
