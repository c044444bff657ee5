/*
 * Switches the controller's mouse mode on and passes only if a later mouse report from this device
 * says it is on. Execute saves the mode found before the first change in the shared Context,
 * registers the callback and sends the request. OnParameterData or Abort then ends the step, and
 * each unregisters the same delegate.
 */
using System;
using System.Runtime.InteropServices;
using Durian.Interop.TouchScreen;
namespace BlackBox.Core.Tasks
{
    public class MouseModeOnTask : AbstractTask
    {
        #region fields

        /// <summary>
        /// One instance is kept so that removal matches the registered delegate and it stays
        /// referenced while native code may call it.
        /// </summary>
        private ParameterDataCallback OnParameterDataCallback;

        #endregion

        #region constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        public MouseModeOnTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }
        #endregion

        #region overrides
        /// <summary>
        /// Executive logic.
        /// </summary>
        protected override void Execute()
        {
            RaiseStartEvent(-1);

            // Only the first run records the mode, so later runs don't overwrite it with the
            // already switched-on value. If the read fails, nothing is stored and the next run
            // tries again.
            if (Context["originalMouseOn"] == null)
            {
                var currentMode = false;
                if (TouchScreenInterop.NW_GetMouse(Device.Id, ref currentMode))
                {
                    Context["originalMouseOn"] = currentMode;
                }
            }

            OnParameterDataCallback += OnParameterData;
            TouchScreenInterop.NW_AddParameterDataCallback(Device.Id, OnParameterDataCallback);
            TouchScreenInterop.NW_SetMouse(Device.Id, true);
        }

        private void OnParameterData(uint deviceId,
            Parameter p_eParameter,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]
            byte[] p_pData,
            uint p_nSize,
            uint p_eError)
        {
            if (deviceId == Device.Id && p_eParameter == Parameter.NW_GET_MOUSE)
            {
                // It is removed before completing, so a later mouse report cannot complete the
                // step a second time.
                TouchScreenInterop.NW_RemoveParameterDataCallback(Device.Id, OnParameterDataCallback);
                OnParameterDataCallback -= OnParameterData;

                if (p_eError == (UInt32)ErrorCode.NW_ECODE_NONE && p_pData[0] == 1)
                {
                    RaiseCompletedEvent(TaskResult.PASSED, null);
                }
                else
                {
                    RaiseCompletedEvent(TaskResult.FAILED, string.Format("Error {0}", p_eError));
                }
            }
        }

        /// <summary>
        /// Abort logic.
        /// </summary>
        public override void Abort()
        {
            TouchScreenInterop.NW_RemoveParameterDataCallback(Device.Id, OnParameterDataCallback);
            OnParameterDataCallback -= OnParameterData;

            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }
        #endregion
    }
}
