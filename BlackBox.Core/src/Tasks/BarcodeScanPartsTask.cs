/*
 * Tests a scanned part barcode against a model-specific regex and, when it matches, writes the
 * numbers it carries into the shared execution context for later tasks. Execute loads the
 * settings, then passes at once if the context already holds a matching barcode; otherwise the
 * task stays running until SetBarcode is called with a scan. SetBarcode parses the barcode by one
 * of two layouts, may compare it with the model and serial read from the device, may set the
 * camera mask and save the barcode to the package, then completes PASSED or FAILED.
 */
using BlackBox.Core.Services;
using Durian.Interop.TouchScreen;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.XPath;

namespace BlackBox.Core.Tasks
{
    public class BarcodeScanPartsTask : AbstractTask
    {
        /// <summary>
        /// Filled from the settings file section named after the task, with spaces removed; the
        /// regex, layout choice and optional steps all come from here.
        /// </summary>
        private struct BarcodeScanPartsTaskSettings
        {
            public string sRegex;
            public bool bWriteBarcodeToFile;
            public bool bSetModelAndSerial;
            public bool bBarcodeOnce;
            public bool bSetCamMask;
            public bool bDupilicateBarcode;
            public bool bCheckDevBarcode;
            public bool bCheckNordevelBarcode;
            public long nMinDuplicate;
            public long nMaxDuplicate;
        }

        /// <summary>
        /// Static, so every instance shares it; while true, a barcode already in the context is
        /// ignored and a fresh scan is needed.
        /// </summary>
        private static bool s_isBarcodeDiscarded;

        private BlackBox.Core.AppSettings.ApplicationSetting appSettings;
        private BarcodeScanPartsTaskSettings settings;
        private bool barcodeSet;
        private string name;

        public BlackBox.Core.AppSettings.ApplicationSetting AppSettings
        {
            get
            {
                return this.appSettings;
            }
            set
            {
                this.appSettings = value;
            }
        }

        public BarcodeScanPartsTask(string name, int runLimit, bool pause, bool finishIfPass)
            : base(name, runLimit, pause, finishIfPass)
        {
            // Spaces are stripped because this name is the key used to read the settings file in
            // UpdateSettings.
            this.name = name.Replace(" ", "");
        }

        public BarcodeScanPartsTask(string name, int runLimit)
            : base(name, runLimit, false, false)
        {
            this.name = name.Replace(" ", "");
        }

        public static void ResetBarcode(bool resetBarcode)
        {
            BarcodeScanPartsTask.s_isBarcodeDiscarded = resetBarcode;
        }

        protected override void Execute()
        {
            // Get environment settings
            this.appSettings = (Context["model"] as Model).AppSettings;
            this.UpdateSettings();
            // With bBarcodeOnce set, ValidateExistingPartNumber always returns false, so a barcode
            // left from an earlier unit never passes this task without a new scan.
            ResetBarcode(settings.bBarcodeOnce);
            this.RaiseStartEvent(-1);

            // On false the task completes nothing here and waits for SetBarcode.
            if (this.ValidateExistingPartNumber())
            {
                ExecutionEnvironment env = Context["ExecutionEnvironment"] as ExecutionEnvironment;
                env.UpdateInfo(Device);
                this.RaiseCompletedEvent(TaskResult.PASSED, null);
            }
        }

        /// <summary>
        /// Determines whether the current barcode is valid for part / model by applying the specliaed regex expression.
        /// </summary>
        /// <returns>True if barcode is valid for part / model otherwise false.</returns>
        private bool ValidateExistingPartNumber()
        {
            bool result = false;
            object barcode = Context["partSerialNumber"];

            if (barcode != null && !s_isBarcodeDiscarded)
            {
                string barcodeString = barcode.ToString();

                if (barcodeString != null && barcodeString != "")
                {
                    Regex barcodeRegex = new Regex(this.settings.sRegex,
                                                    RegexOptions.IgnoreCase | RegexOptions.Compiled);

                    if (barcodeRegex.Match(barcodeString).Success)
                    {
                        result = true;
                    }
                }
                else
                {
                    // An empty stored barcode is cleared so later readers of the context see null
                    // instead of an empty string.
                    Context["partSerialNumber"] = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Set the serial number and date from the barcode. Used to decode the serial number on an EDID.
        /// </summary>
        /// <param name="barcode"></param>
        public void SetBarcode(string barcode)
        {
            bool result;
            string errmsg;

            // The regex check comes first, so the context is changed only for a barcode that
            // matches the configured pattern.
            if (this.CheckBarcode(barcode))
            {
                barcodeSet = true;
                if (this.settings.bCheckNordevelBarcode)
                {
                    // Both layout parsers store the barcode under partSerialNumber before parsing,
                    // so it stays in the context even when parsing later fails.
                    SetNordevelBarcode(barcode, out result, out errmsg);
                }
                else
                {
                    SetPelvazaBarcode(barcode, out result, out errmsg);
                }

                // This is how the part number is set for all dependent tasks
                ExecutionEnvironment env = Context["ExecutionEnvironment"] as ExecutionEnvironment;
                // Runs after either parser, whatever its result, so dependent tasks see the
                // numbers that were stored before any failure.
                env.UpdateInfo(Device);
            }
            else
            {
                errmsg = string.Format("Invalid barcode {0}", barcode);
                result = false;
            }

            if (result)
            {
                Logger.Log("BarcodeScanParts - The scanned barcode, {0} , is {1}valid.",
                           barcode, (barcodeSet ? "" : "in"));
                Logger.Log("BarcodeScanParts - CamMask is set to {0}",
                           Context.CamMask.ToString());
                this.RaiseCompletedEvent(TaskResult.PASSED, null);
            }
            else
            {
                Logger.Log("Task - {0}: {1}", Name, errmsg);
                this.RaiseCompletedEvent(TaskResult.FAILED, errmsg);
            }

            // Raised only while no barcode has passed the regex on this task instance, telling the
            // panel to clear its barcode field.
            if (!barcodeSet)
            {
                this.RaiseProgressEvent("ResetPartBarcode", 0);
            }
        }

        private bool CheckBarcode(string barcode)
        {
            bool result = false;

            try
            {
                // An invalid pattern or a null barcode throws here and is reported as a
                // non-matching barcode.
                var barcodeRegex = new Regex(this.settings.sRegex, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                result = barcodeRegex.Match(barcode).Success;
            }
            catch
            {
                result = false;
            }

            return result;
        }

        private void SetPelvazaBarcode(string barcode, out bool result, out string errmsg)
        {
            result = true;
            errmsg = string.Empty;
            try
            {
                Context["partSerialNumber"] = barcode;
                if (this.settings.bWriteBarcodeToFile)
                {
                    WriteBarcodeInfoToNWZFile(barcode);
                }
                // E1-03225-00189
                string[] words = barcode.ToUpper().Split('-');
                // board
                string boardStr = words[0].Length > 5 ? words[0].Substring(5, 1) : "";
                uint board;
                if (uint.TryParse(boardStr, out board))
                {
                    Context["boardNumber"] = board;
                }
                if (this.settings.bSetModelAndSerial)
                {
                    // model
                    string modelStr = words[0].Substring(2, 2);
                    // serial
                    string serialStr = words[1].Substring(1, 7);

                    uint model;
                    if (uint.TryParse(modelStr, out model))
                    {
                        Context["modelNumber"] = model;
                    }
                    uint serial;
                    if (uint.TryParse(serialStr, out serial))
                    {
                        Context["serialNumber"] = serial;
                    }
                }
                if (this.settings.bCheckDevBarcode)
                {
                    // model
                    string modelStr = words[0].Substring(2, 2);
                    // serial
                    string serialStr = words[1].Substring(1, 7);

                    // barcode must match device EDID otherwise fail
                    uint modelNumber = 0;
                    uint deviceSerial = 0;
                    // Both values are read from the device header; a model of 0 means the header
                    // is still empty, so only the serial is compared then.
                    TouchScreenInterop.NW_GetSetting32(Device.Id, false, ParentNode.MODEL, ChildNode.MODEL_0, out modelNumber);
                    TouchScreenInterop.NW_GetSetting32(Device.Id, false, ParentNode.MODEL, ChildNode.MODEL_1, out deviceSerial);
                    if (modelNumber != 0)
                    {
                        // Only the first two decimal digits are compared, e.g. a device model of
                        // 2512345 gives "25"; a device model below 10 makes Substring throw, which
                        // the catch turns into a failure.
                        var deviceModelStr = modelNumber.ToString().Substring(0, 2);
                        // barcode should not be used to verify the device header since the bit will be empty when the box si first turned on.
                        if (string.Compare(modelStr, deviceModelStr) != 0)
                        {
                            result = false;
                            errmsg = string.Format("Model numbers {0} (device) and {1} (expected) do not match",
                                                   deviceModelStr, modelStr);
                        }
                    }
                    uint barcodeSerial = 0;
                    // A serial that does not parse stays 0 and is then compared as 0.
                    uint.TryParse(serialStr, out barcodeSerial);
                    if (barcodeSerial != deviceSerial)
                    {
                        result = false;
                        // When both checks fail, this message replaces the model mismatch message,
                        // so only the serial mismatch is reported.
                        errmsg = string.Format("Serial numbers {0} (device) and {1} (expected) do not match",
                            deviceSerial, barcodeSerial);
                    }
                }
                if (this.settings.bSetCamMask)
                {
                    GetCameraTypeFromBarcode(barcode);
                }
            }
            catch (Exception ex)
            {
                result = false;
                errmsg = ex.Message;
            }
        }

        private void SetNordevelBarcode(string barcode, out bool result, out string errmsg)
        {
            result = true;
            errmsg = string.Empty;
            try
            {
                Context["partSerialNumber"] = barcode;
                if (this.settings.bWriteBarcodeToFile)
                {
                    WriteBarcodeInfoToNWZFile(barcode);
                }

                // This layout needs at least 18 characters; characters 13 to 17 are the serial,
                // and no board, model, device check or camera mask is handled here.
                string serialStr = barcode.Substring(13, 5);
                uint serial;
                if (uint.TryParse(serialStr, out serial))
                {
                    Context["serialNumber"] = serial;
                }
            }
            catch (Exception ex)
            {
                result = false;
                errmsg = ex.Message;
            }
        }

        /// <summary>
        /// Get Camera Type from Barcode, with new barcode rules, added a rule for aperture angle
        /// </summary>
        /// <returns></returns>
        private bool GetCameraTypeFromBarcode(string barcode)
        {
            string temp = barcode.ToUpper();

            /*
             * barcode example: E1-01225-00189
             * */
            byte camMask = 0;

            // Contains matches anywhere in the upper-cased barcode, not only at its start, and the
            // first group is tested first, so a barcode holding both E1 and E2 gets 0x9.
            if (temp.Contains("E1") || temp.Contains("E3") || temp.Contains("E5"))
            {
                camMask = 0x9;
            }
            else if (temp.Contains("E2") || temp.Contains("E4") || temp.Contains("E6"))
            {
                camMask = 0x6;
            }
            // No matching code leaves Context.CamMask as it was.
            if (camMask == 0)
            {
                return false;
            }

            Context.CamMask = camMask;

            return true;
        }

        private void WriteBarcodeInfoToNWZFile(string scannedBarcode)
        {
            IPackageService package = Context["package"] as IPackageService;
            try
            {
                // Only ObjectDisposedException is caught below; any other failure propagates to
                // the calling parser, whose catch fails the task.
                using (StreamWriter su = new StreamWriter(package.CreateAndIncrement("ScannedBarcode", "txt", "text/plain").GetStream()))
                {
                    su.WriteLine(string.Format("{0}", scannedBarcode));
                }
            }
            catch (System.ObjectDisposedException objEx)
            {
                Logger.Log("BarcodeScanParts - {0}.{1} could not be saved. NWZ file already closed.", "ScannedBarcode", "txt");
                Logger.Log(objEx.StackTrace);
            }
        }

        /// <summary>
        /// Update reguired settings from file
        /// </summary>
        private void UpdateSettings()
        {
            // Defaults are set before the file is read, so the settings reader starts from them.
            this.settings = new BarcodeScanPartsTaskSettings();
            this.settings.bDupilicateBarcode = false;
            this.settings.nMinDuplicate = 2511007761;
            this.settings.nMaxDuplicate = 2511009451;

            this.settings = (BarcodeScanPartsTaskSettings)TaskCommon.UpdateSettingsFromFile(this.settings, this.appSettings, this.Logger, this.name);
        }
    }
}
