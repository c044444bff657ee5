/*
 * Validates label barcodes against a configured pattern. For the DSP label it also checks against
 * the device serial number and stores the decoded model number and board revision in the context.
 * Execute only loads settings and raises the start event, so the task stays open after Execute
 * returns. A caller reads the public flags, calls IsBarcodeValid for each label and finishes the
 * task through CheckBarcodeProcessCompleted. Settings are only loaded by Execute, so
 * IsBarcodeValid and the properties depend on Execute having run first.
 */
using System;
using Durian.Interop.TouchScreen;
using BlackBox.Core.Services;
using System.Text.RegularExpressions;

namespace BlackBox.Core.Tasks
{
    public class CheckBarcodeTask : AbstractTask
    {
        /// <summary>
        /// Variable that holds all the reusable information for Check Barcode
        /// </summary>
        private CheckBarcodeSettings settings;

        #region Public Properties
        /// <summary>
        /// Boolean from the config if we are checking the Glass Barcode
        /// </summary>
        public bool bCheckOnGlassBarcode
        {
            get
            {
                return settings.bCheckOnGlassBarcode;
            }
        }

        /// <summary>
        /// Boolean from the config if we are checking the DSPBarcode
        /// </summary>
        public bool bCheckDSPBarcode
        {
            get
            {
                return settings.bCheckDSPBarcode;
            }
        }

        /// <summary>
        /// Number of END cameras for barcode checking
        /// </summary>
        public uint uiNumOfCameraBarcode
        {
            get
            {
                return settings.uiNumOfCameraBarcode;
            }
        }

        /// <summary>
        /// Expected Length of the barcode
        /// </summary>
        public uint uiBarcodeLength
        {
            get
            {
                return settings.uiBarcodeLength;
            }
        }
        #endregion
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">BlackBox Name Property</param>
        /// <param name="RunLimit">BlackBox Run Limit Property</param>
        public CheckBarcodeTask(string name, int RunLimit) : base(name, RunLimit) { }

        /// <summary>
        /// Implements code that checks barcodes
        /// </summary>
        protected override void Execute()
        {
            // Settings are loaded before the start event, so anything reacting to the start can
            // already read the public flags.
            UpdateSettings();
            // Raise Start Event
            RaiseStartEvent();
        }

        /// <summary>
        /// Method to call to raise Completed Event
        /// </summary>
        /// <param name="bAllBarcodePassed">Did all the barcode checks pass?</param>
        public void CheckBarcodeProcessCompleted(bool bAllBarcodePassed)
        {
            // This is the only place this task raises its completed event.
            if (bAllBarcodePassed)
            {
                RaiseCompletedEvent(TaskResult.PASSED, null);
                return;
            }
            RaiseCompletedEvent(TaskResult.FAILED, null);
        }

        /// <summary>
        /// Method that checks if a given string is a valid Barcode
        /// </summary>
        /// <param name="strBarcode">String to check if it is a valid barcode or not</param>
        /// <param name="strType">Check on Glass or DSP barcode only </param>
        /// <returns>TRUE if valid barcode</returns>
        public bool IsBarcodeValid(string strBarcode, string strType)
        {
            bool isBarcodeValid = true;

            // Every barcode must first match the configured pattern. A mismatch rejects it before
            // its type is considered.
            if (!Regex.IsMatch(strBarcode, settings.sRegex))
            {
                return false;
            }
            // Only "DSP" has type-specific checks. Any other type string is valid once the
            // pattern matched.
            switch (strType)
            {
                case "DSP":
                    {
                        // Compares to SN
                        string[] DSP = strBarcode.Split('-');

                        // Example with "XY42A3-S0001234": DSP[0] is "XY42A3" and DSP[1] is
                        // "S0001234". The serial is the seven characters after the first,
                        // "0001234", which parses to 1234 and must equal Device.SerialNumber.
                        string strSN = DSP[1].Substring(1, 7);
                        uint uiSN;
                        if (!UInt32.TryParse(strSN, out uiSN) || uiSN != Device.SerialNumber)
                        {
                            return false;
                        }

                        // Continuing the example, the model is characters 2 and 3 of "XY42A3",
                        // giving 42. It is stored as "modelNumber" only after the serial check has
                        // passed.
                        string strModel = DSP[0].Substring(2, 2);
                        uint uiModel;
                        if (!UInt32.TryParse(strModel, out uiModel))
                        {
                            return false;
                        }

                        // Setting the modelNumber for later use
                        Context["modelNumber"] = uiModel;

                        // The board revision is the single character at index 5, "3" in the
                        // example. It is stored as "boardNumber" for later tasks.
                        string strBoardRev = DSP[0].Substring(5, 1);
                        uint uiBoardRev;
                        if (!UInt32.TryParse(strBoardRev, out uiBoardRev))
                        {
                            return false;
                        }

                        // Setting the BoardRev for later use
                        Context["boardNumber"] = uiBoardRev;

                        break;
                    }
                default:
                    {
                        isBarcodeValid = true;
                    }
                    break;
            }

            return isBarcodeValid;
        }

        /// <summary>
        /// Updates the reusable settings structure and sends to Local DB
        /// </summary>
        private void UpdateSettings()
        {
            // Every field except the barcode length starts as zero, false or null until the
            // "CheckBarcode" settings supply it. The struct is boxed for UpdateSettingsFromFile,
            // and the returned copy replaces it.
            settings = new CheckBarcodeSettings();

            settings.uiBarcodeLength = 12;

            var appSettings = (Context["model"] as Model).AppSettings;

            settings = (CheckBarcodeSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, Logger, "CheckBarcode");
        }

        /// <summary>
        /// Structure to hold all the reusable settings for the Barcode checker
        /// </summary>
        private struct CheckBarcodeSettings
        {
            /// <summary>
            /// The pattern every barcode must match, whatever its type.
            /// </summary>
            public string sRegex;
            public bool bCheckOnGlassBarcode;
            public bool bCheckDSPBarcode;
            public UInt32 uiNumOfCameraBarcode;
            public UInt32 uiBarcodeLength;
        }
    }
}
