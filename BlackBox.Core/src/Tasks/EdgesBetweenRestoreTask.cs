/*
 * Puts the device's edge-area setting back to the value an earlier on or off step saved under
 * "originalUseEdgesBetween" in the shared task context. Execute fails at once if no value was
 * saved or the current value can't be read. It passes at once if the device already holds the
 * saved value. Otherwise it registers OnParameterData, sends the saved value and returns with the
 * task still running, and the device's report of the parameter then decides the result. Abort
 * unregisters the same delegate and ends the task as aborted.
 */
using BlackBox.Core.Tasks;
using Durian.Interop.TouchScreen;
using System.Runtime.InteropServices;

namespace BlackBox.Core.Tasks
{
    public class EdgesBetweenRestoreTask : AbstractTask
    {
        /// <summary>
        /// Saved value read from the context; it is null when no earlier step stored a bool, which
        /// makes Execute fail.
        /// </summary>
        bool? bOriginalUseEdgesBetweenOn;

        /// <summary>
        /// Holds the delegate handed to the device library, so the same instance that was added can
        /// later be removed.
        /// </summary>
        ParameterDataCallback OnParameterDataCallback = null;

        public EdgesBetweenRestoreTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            this.RaiseStartEvent(-1);
            bOriginalUseEdgesBetweenOn = this.Context["originalUseEdgesBetween"] as bool?;
            if (!bOriginalUseEdgesBetweenOn.HasValue)
            {
                this.RaiseCompletedEvent(TaskResult.FAILED, "No originalUseEdgesBetween in context to restore");
                return;
            }

            bool bUseEdgesBetween = false;
            if (!TouchScreenInterop.NW_GetUseEdgesBetween(Device.Id, ref bUseEdgesBetween))
            {
                this.RaiseCompletedEvent(TaskResult.FAILED);
                return;
            }

            if (bUseEdgesBetween == bOriginalUseEdgesBetweenOn)
            {
                this.RaiseCompletedEvent(TaskResult.PASSED);
                return;
            }

            // The handler is registered before the set call, so a report that arrives soon after
            // the set is not missed.
            this.OnParameterDataCallback += OnParameterData;
            TouchScreenInterop.NW_AddParameterDataCallback(Device.Id, this.OnParameterDataCallback);
            TouchScreenInterop.NW_SetUseEdgesBetween(Device.Id, bOriginalUseEdgesBetweenOn.Value);
        }

        private void OnParameterData(uint deviceId, Parameter p_eParameter, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] p_pData, uint p_nSize, uint p_eError)
        {
            // Reports for other devices or parameters are ignored; the first matching report
            // unregisters the handler, so a later report can't complete the task a second time.
            if (deviceId == this.Device.Id && p_eParameter == Parameter.GET_USE_EDGES_BETWEEN)
            {
                TouchScreenInterop.NW_RemoveParameterDataCallback(Device.Id, this.OnParameterDataCallback);
                this.OnParameterDataCallback -= OnParameterData;

                if (p_eError == 0)
                {
                    bool bUseEdgesBetween = false;
                    // Any nonzero first byte counts as on here, so error 0 with a first byte of 1
                    // and a saved true passes.
                    if (p_pData[0] > 0)
                    {
                        bUseEdgesBetween = true;
                    }
                    if (bUseEdgesBetween == bOriginalUseEdgesBetweenOn)
                    {
                        this.RaiseCompletedEvent(TaskResult.PASSED);
                        return;
                    }
                }
                this.RaiseCompletedEvent(TaskResult.FAILED);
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
