/*
 * Reads the USB vendor id, product id, revision and RNDIS driver mode from the interface settings
 * and compares them with the model's initialisation settings. The task fails on the first
 * mismatch, with a message naming which value differed.
 */
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    internal class CheckVidPidTask : AbstractTask
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">BlackBox Name Property</param>
        /// <param name="runLimit">BlackBox Run Limit Property</param>
        public CheckVidPidTask(string name, int runLimit) : base(name, runLimit) { }

        // Required overrides

        protected override void Execute()
        {
            RaiseStartEvent();

            // Gather current VID/PID settings
            ushort nVid;
            TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.INTERFACE, ChildNode.SETTING_USB_VENDOR_ID, out nVid);
            ushort nPid;
            TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.INTERFACE, ChildNode.SETTING_USB_PRODUCT_ID, out nPid);
            ushort nRev;
            TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.INTERFACE, ChildNode.SETTING_USB_REV, out nRev);
            byte nDriverMode;
            TouchScreenInterop.NW_GetSetting8(Device.Id, false, ParentNode.INTERFACE, ChildNode.SETTING_USB_RNDIS_DRIVER_MODE, out nDriverMode);

            // Compare to initiialisation settings
            Model model = Context["model"] as Model;
            if (model != null)
            {
                Model.Initialise init = model.InitialiseSettings;
                // The checks run in the order VID, PID, revision, driver mode. In driver mode the
                // expected PID is init.ProductId + 1, otherwise it is init.ProductId. For example,
                // with ProductId 0x0100 and DriverMode on, the device must report 0x0101.
                if (nVid != init.VendorId)
                {
                    RaiseCompletedEvent(TaskResult.FAILED, "USB VID doesn't match initial settings.");
                }
                else if ((init.DriverMode && (nPid != (init.ProductId + 1)))
                         || (!init.DriverMode && (nPid != init.ProductId)))
                {
                    RaiseCompletedEvent(TaskResult.FAILED, "USB PID doesn't match initial settings.");
                }
                else if (nRev != init.Revision)
                {
                    RaiseCompletedEvent(TaskResult.FAILED, "USB Rev doesn't match initial settings.");
                }
                else if (nDriverMode != (init.DriverMode ? 1 : 0))
                {
                    // The driver mode byte must be exactly 1 when DriverMode is set and exactly 0
                    // otherwise. Any other byte value fails.
                    RaiseCompletedEvent(TaskResult.FAILED, "Driver mode doesn't match initial settings.");
                }
                else
                {
                    RaiseCompletedEvent(TaskResult.PASSED);
                }
            }
            else
            {
                // Without a Model in the context nothing is compared, and the task fails.
                RaiseCompletedEvent(TaskResult.FAILED, "VIDPID info not found");
            }
        }
    }
}
