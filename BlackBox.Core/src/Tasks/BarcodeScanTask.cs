/*
 * Resolves a unit's model and serial number and then passes the device to the execution
 * environment. The numbers are either already known or parsed from a scanned barcode. Execute
 * completes at once when the numbers are usable; otherwise completion waits for SetBarcode, which
 * reports a bad scan through a "ResetBarcode" progress event.
 */
using System;

namespace BlackBox.Core.Tasks
{
    public class BarcodeScanTask : AbstractTask
    {
        public BarcodeScanTask(string name, Int32 runLimit)
            : base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            RaiseStartEvent(-1);
            // When this check fails, no completion event is raised, and the task stays started
            // until SetBarcode completes it.
            if (!ValidateExistingModelAndSerialNumber()) return;

            var environment = Context["ExecutionEnvironment"] as ExecutionEnvironment;
            environment.UpdateInfo(Device);
            RaiseCompletedEvent(TaskResult.PASSED, null);
        }

        private bool ValidateExistingModelAndSerialNumber()
        {
            // The device's own number is checked only when the context holds none or zero. For the
            // model, 0 and 65535 count as unusable; for the serial, 0 and UInt32.MaxValue do.
            if (Context["modelNumber"] == null || (UInt32)Context["modelNumber"] == 0)
            {
                if (Device.ModelNumber == 0 || Device.ModelNumber == 65535) return false;
            }
            if (Context["serialNumber"] == null || (UInt32)Context["serialNumber"] == 0)
            {
                if (Device.SerialNumber == 0 || Device.SerialNumber == UInt32.MaxValue) return false;
            }
            return true;
        }

        public void SetBarcode(String barcode)
        {
            try
            {
                // For "1234-DSP5678" the model text is "1234", and the serial "DSP5678" becomes
                // "5678" after the removals below. The removals apply anywhere in the serial, not
                // only at its start.
                var b = barcode.ToUpper().Split('-');
                String modelNumber = b[0];
                String serialNumber = b[1];
                serialNumber = serialNumber.Replace("DSP", "");
                serialNumber = serialNumber.Replace("C0", "");
                serialNumber = serialNumber.Replace("C1", "");
                serialNumber = serialNumber.Replace("C2", "");
                serialNumber = serialNumber.Replace("C3", "");
                serialNumber = serialNumber.Replace("C4", "");
                // Stored as UInt32 because ValidateExistingModelAndSerialNumber unboxes these
                // entries as that type.
                Context["modelNumber"] = UInt32.Parse(modelNumber);
                Context["serialNumber"] = UInt32.Parse(serialNumber);
                var environment = Context["ExecutionEnvironment"] as ExecutionEnvironment;
                environment.UpdateInfo(Device);
                RaiseCompletedEvent(TaskResult.PASSED, null);
            }
            catch
            {
                // Reached on any failure above. Examples are no '-' in the barcode, text that is
                // not a number, a value past UInt32.MaxValue, or an exception from the environment
                // update or the completion handlers.
                RaiseProgressEvent("ResetBarcode", 0.0);
            }
        }
    }
}
