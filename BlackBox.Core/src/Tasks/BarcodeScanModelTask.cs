/*
 * Checks a scanned part serial-number barcode against a pattern read from the settings section
 * named after the task, with its spaces removed. Execute loads those settings and sets the static
 * discard flag from bBarcodeOnce. If the context already holds a matching serial number that is
 * not discarded, Execute passes at once. Otherwise the run stays open until SetBarcode is called
 * with a scan. A matching scan is stored in the context, and the settings decide whether it is
 * written to the package, turned into a model number and a camera mask, before the execution
 * environment is updated and the run passes. A scan that does not match, or any exception, fails
 * the run.
 */
using BlackBox.Core.Services;
using Durian.Interop.TouchScreen;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.XPath;

namespace BlackBox.Core.Tasks
{
    //scan serial number barcode
    public class BarcodeScanModelTask : AbstractTask
    {
        /// <summary>
        /// Filled from the task's settings section by UpdateSettingsFromFile; any field the section
        /// does not set keeps the value given in UpdateSettings, or its type's default.
        /// </summary>
        private struct BarcodeScanModelTaskSettings
        {
            public string sRegex;
            public bool bWriteBarcodeToFile;
            public bool bSetModelAndSerial;
            public bool bBarcodeOnce;
            public bool bSetCamMask;
            public bool bDupilicateBarcode;
            public bool bCheckDevBarcode;
            public long nMinDuplicate;
            public long nMaxDuplicate;
        }

        /// <summary>
        /// Static, so every instance shares it; while it is true, ValidateExistingPartNumber
        /// ignores the serial number already in the context and a new scan is needed.
        /// </summary>
        private static bool s_isBarcodeDiscarded;

        private BlackBox.Core.AppSettings.ApplicationSetting appSettings;
        private BarcodeScanModelTaskSettings settings;
        /// <summary>
        /// Set by the first matching SetBarcode and never set back to false in this class, so from
        /// then on this instance no longer raises the ResetPartBarcode progress event.
        /// </summary>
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

        public BarcodeScanModelTask(string name, int runLimit, bool pause, bool finishIfPass)
            : base(name, runLimit, pause, finishIfPass)
        {
            this.name = name.Replace(" ", "");
        }

        public BarcodeScanModelTask(string name, int runLimit)
            : base(name, runLimit, false, false)
        {
            this.name = name.Replace(" ", "");
        }

        public static void ResetBarcode(bool resetBarcode)
        {
            BarcodeScanModelTask.s_isBarcodeDiscarded = resetBarcode;
        }

        protected override void Execute()
        {
            // Get environment settings
            this.appSettings = (Context["model"] as Model).AppSettings;
            this.UpdateSettings();
            // A true bBarcodeOnce discards the serial number carried over in the context, which
            // forces a scan on every run of this task.
            ResetBarcode(settings.bBarcodeOnce);
            this.RaiseStartEvent(-1);

            // When this is false, the run stays open without a result until the panel calls
            // SetBarcode.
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

            // A serial number that is present but empty is cleared to null, so later runs see it
            // as missing.
            if (barcode != null && !s_isBarcodeDiscarded)
            {
                string barcodeString = barcode.ToString();

                if (barcodeString != null && barcodeString != "")
                {
                    Regex barcodeRegex = new Regex(this.settings.sRegex,
                                                    RegexOptions.IgnoreCase | RegexOptions.Compiled);

                    // Match is unanchored, so a pattern without ^ and $ accepts a barcode that
                    // only contains a matching part.
                    if (barcodeRegex.Match(barcodeString).Success)
                    {
                        result = true;
                    }
                }
                else
                {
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
            try
            {
                bool result = true;
                string errmsg = "";
                Regex barcodeRegex = null;

                barcodeRegex = new Regex(this.settings.sRegex,
                                                    RegexOptions.IgnoreCase | RegexOptions.Compiled);

                if (barcodeRegex.Match(barcode).Success)
                {
                    Context["partSerialNumber"] = barcode;
                    barcodeSet = true;
                    if (this.settings.bWriteBarcodeToFile)
                    {
                        WriteBarcodeInfoToNWZFile(barcode);
                    }
                    if (this.settings.bSetModelAndSerial)
                    {
                        // E1-03225-00189
                        string[] words = barcode.ToUpper().Split('-');
                        uint board;
                        uint.TryParse(words[0], out board);
                        uint model;
                        uint.TryParse(words[1], out model);
                        uint serial;
                        uint.TryParse(words[2], out serial);
                        uint deviceModel = 0;
                        TouchScreenInterop.NW_GetSetting32(Device.Id, false, ParentNode.MODEL, ChildNode.MODEL_0, out deviceModel);
                        // A device model below 10 has fewer than two digits, so Substring throws
                        // and the run fails.
                        var modelPrefix = deviceModel.ToString().Substring(0, 2);

                        string encodeModel = string.Format("{0}{1:d3}", modelPrefix, board);
                        // When both model and serial are 0, only the prefix and the three-digit
                        // board remain, for example "41012".
                        if (model != 0 || serial != 0)
                        {
                            encodeModel += string.Format("{0:d2}{1:d2}", model, serial);
                        }
                        // A result above uint.MaxValue throws OverflowException, which the catch
                        // turns into FAILED.
                        var modelNumber = Convert.ToUInt32(encodeModel);
                        Context["modelNumber"] = modelNumber;
                    }
                    if (this.settings.bSetCamMask)
                    {
                        GetCameraTypeFromBarcode(barcode);
                    }

                    // This is how the part number is set for all dependent tasks
                    ExecutionEnvironment env = Context["ExecutionEnvironment"] as ExecutionEnvironment;
                    env.UpdateInfo(Device);
                }
                else
                {
                    errmsg = string.Format("Invalid barcode {0}", barcode);
                    result = false;
                }
                if (result)
                {
                    // On this path barcodeSet is always true, so the message reads "valid".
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
            }
            catch (Exception ex)
            {
                Logger.Log("Task - {0}: {1}", Name, ex.Message);
                this.RaiseCompletedEvent(TaskResult.FAILED, ex.Message);
            }

            // This runs after both the pass and the fail path, so a failed first scan also raises
            // ResetPartBarcode.
            if (!barcodeSet)
            {
                this.RaiseProgressEvent("ResetPartBarcode", 0);
            }
        }

        /// <summary>
        /// Get Camera Type from Barcode
        /// Add a rule for aperture angle with new barcode rules
        /// </summary>
        /// <returns></returns>
        private bool GetCameraTypeFromBarcode(string barcode)
        {
            string temp = barcode.ToUpper();

            /*
             * barcode example: E1-01225-00189
             * */
            byte camMask = 0;

            // The codes are found anywhere in the upper-cased barcode, and E1, E3 and E5 are
            // tested first. "E1-E2" gets 0x9, which sets bits 0 and 3. 0x6 sets bits 1 and 2.
            if (temp.Contains("E1") || temp.Contains("E3") || temp.Contains("E5"))
            {
                camMask = 0x9;
            }
            else if (temp.Contains("E2") || temp.Contains("E4") || temp.Contains("E6"))
            {
                camMask = 0x6;
            }
            // With no known code, CamMask keeps its earlier value; SetBarcode does not check the
            // result.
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
                // CreateAndIncrement names the entry from "ScannedBarcode" and "txt", and the
                // barcode is written as one line.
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
            this.settings = new BarcodeScanModelTaskSettings();
            this.settings.bDupilicateBarcode = false;
            // Default range for the duplicate settings, replaced by any values the settings
            // section provides.
            this.settings.nMinDuplicate = 2511007761;
            this.settings.nMaxDuplicate = 2511009451;

            this.settings = (BarcodeScanModelTaskSettings)TaskCommon.UpdateSettingsFromFile(this.settings, this.appSettings, this.Logger, this.name);
        }
    }
}
