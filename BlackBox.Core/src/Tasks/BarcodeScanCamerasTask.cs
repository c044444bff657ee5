/*
 * Checks the barcodes of a unit's four cameras, two on the left and two on the right. Execute
 * loads the settings, named after the task, whose pattern every camera barcode must match, and
 * then waits. The panel checks each scan with IsBarcodeValid, which logs every valid barcode, and
 * calls CheckBarcodeProcessCompleted once all four have passed.
 */
using System;
using System.Text.RegularExpressions;

namespace BlackBox.Core.Tasks
{
    public class BarcodeScanCamerasTask : AbstractTask
    {
        /// <summary>
        /// The camera places this task checks.
        /// </summary>
        public enum BarcodeTypes
        {
            CameraL1,
            CameraL2,
            CameraR1,
            CameraR2
        }

        private BarcodeScanCamerasSettings settings;
        private string name;

        public BarcodeScanCamerasTask(string name, int runLimit)
            : base(name, runLimit)
        {
            this.name = name.Replace(" ", "");
        }

        protected override void Execute()
        {
            // An empty pattern matches every barcode.
            settings = new BarcodeScanCamerasSettings();
            settings.sRegex = string.Empty;
            settings = (BarcodeScanCamerasSettings)TaskCommon.UpdateSettingsFromFile(settings,
                (Context["model"] as Model).AppSettings, Logger, this.name);

            RaiseStartEvent(-1);
        }

        /// <summary>
        /// True if the barcode matches the pattern; a valid barcode is logged with its camera.
        /// </summary>
        public bool IsBarcodeValid(string barcode, BarcodeTypes type)
        {
            if (!Regex.IsMatch(barcode, settings.sRegex, RegexOptions.IgnoreCase))
            {
                Logger.Log("BarcodeScanCamerasTask - Invalid {0} barcode : {1}", type, barcode);
                return false;
            }
            Logger.Log("BarcodeScanCamerasTask - Scanned {0} barcode : {1}", type, barcode);
            return true;
        }

        /// <summary>
        /// Called once all four camera barcodes have passed.
        /// </summary>
        public void CheckBarcodeProcessCompleted()
        {
            RaiseCompletedEvent(TaskResult.PASSED, null);
        }

        private struct BarcodeScanCamerasSettings
        {
            public string sRegex;
        }
    }
}
