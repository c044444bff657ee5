/*
 * Takes the unit's model and serial number from a scanned 13-character smart barcode. Execute
 * starts the task and waits for SetBarcode. A barcode that decodes stores the numbers and the
 * barcode itself in the context, refreshes the execution environment's unit info and passes; any
 * other text raises a "ResetBarcode" progress event and the task keeps waiting.
 */
using System;

namespace BlackBox.Core.Tasks
{
    public class SmartBarcodeScanTask : AbstractTask
    {
        public SmartBarcodeScanTask(string name, Int32 runLimit)
            : base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            RaiseStartEvent(-1);
        }

        public void SetBarcode(String barcode)
        {
            BarcodeDecoder decoder = new BarcodeDecoder();
            decoder.OnLogging += (x) => { Logger.Log(x); };
            uint modelNumber, serialNumber;
            if (!decoder.ConvertSmartBarcodeToNWSerial(barcode, out modelNumber, out serialNumber))
            {
                Logger.Log("SmartBarcodeScanTask - Invalid barcode : " + barcode);
                RaiseProgressEvent("ResetBarcode", 0.0);
                return;
            }

            // Stored as UInt32 because ExecutionEnvironment unboxes these entries as that type.
            Context["modelNumber"] = modelNumber;
            Context["serialNumber"] = serialNumber;
            Context["partSerialNumber"] = barcode;
            var environment = Context["ExecutionEnvironment"] as ExecutionEnvironment;
            environment.UpdateInfo(Device);
            RaiseCompletedEvent(TaskResult.PASSED, null);
        }
    }
}
