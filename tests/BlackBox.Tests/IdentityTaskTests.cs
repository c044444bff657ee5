/*
 * Runs the identity and barcode tasks in a simulated-device unit (DeviceRun). Flows and settings
 * are built from strings and from helpers imported statically from DeviceCheckTests and
 * DeviceSettingTaskTests. Operate hands scans to a named task while the unit runs it, and
 * Progress, Errors and Models collect what the unit reported. The results are read from the run's
 * context, its archive and the output folder. Tasks marked ignoreFail let the unit carry on after
 * a rejected label, and their failures appear in Errors. The station test works on a real file in
 * the user's documents and restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using BlackBox.Core;
using BlackBox.Core.Tasks;
using BlackBox.Gui;
using Ionic.Zip;
using Xunit;
using static BlackBox.Tests.DeviceCheckTests;
using static BlackBox.Tests.DeviceSettingTaskTests;

namespace BlackBox.Tests
{
    /// <summary>
    /// The identity and barcode tasks, each job in one unit against the simulated
    /// device; the operator's scans are handed to the running task as its panel hands them.
    /// </summary>
    public class IdentityTaskTests
    {
        /// <summary>
        /// The archive's file name.
        /// </summary>
        private static string ArchiveName(DeviceRun run)
        {
            // The archive is opened only to read its name and is disposed right after.
            using (ZipFile zip = run.Archive())
            {
                return Path.GetFileName(zip.Name);
            }
        }

        /// <summary>
        /// The model numbers the unit is shown with, one each time a task updates the unit's info.
        /// </summary>
        private static List<object> Models(DeviceRun run)
        {
            // The handler must be attached before run.Run. Each update records modelNumber at that
            // moment, so the list shows the value after every update, or null while none is set.
            // Adds are made under a lock on the list.
            var models = new List<object>();
            run.Environment.InfoUpdated += (sender, args) => { lock (models) models.Add(run.Environment.Context["modelNumber"]); };
            return models;
        }

        [Fact]
        public void AModelSerialLabelIsAskedForOnlyWithoutAUsableSerial()
        {
            using (var run = new DeviceRun(
                "<task type='BarcodeScanTask' name='Scan label' />" + Load("Serial 0") +
                "<task type='BarcodeScanTask' name='Scan label for serial 0' />" + Undo,
                LoadSettings("Serial 0", false, false, true),
                defaults: "<customerdefaultsettings>" + Setting("FIRMWARE_INFO", 11, "SERIAL_NUMBER", 469, "UINT32", "0") + "</customerdefaultsettings>"))
            {
                // Progress is taken for this task only, so the single ResetBarcode below comes
                // from its rejected first scan.
                List<string> progress = Progress(run, "Scan label for serial 0");
                Operate<BarcodeScanTask>(run, "Scan label for serial 0", task =>
                {
                    // "1234" is rejected, which gives one ResetBarcode; the second scan is
                    // accepted.
                    task.SetBarcode("1234");
                    task.SetBarcode("1234-DSP5678");
                });
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Equal(new[] { "ResetBarcode" }, progress);
                // The archive name starts with numbers from the accepted label, not from the
                // rejected one.
                Assert.StartsWith("1234-0005678", ArchiveName(run));
            }
        }

        [Fact]
        public void APartLabelIsValidatedAndItsNumbersTaken()
        {
            // Label E140A3-S1234567: model 40, board 3, serial 1234567; E1 is a camera mask of 0x9. The device's
            // MODEL_1 is the serial the label is checked against.
            string regex = "<sRegex>^E\\d{3}A\\d-S\\d{7}$</sRegex>";
            // A task asks for a label only when the unit has no valid one yet, or when told to ask once more.
            string check = "<bCheckDevBarcode>true</bCheckDevBarcode>";
            // bBarcodeOnce is what makes a later task ask again even though the unit already has a
            // valid label.
            string again = "<bBarcodeOnce>true</bBarcodeOnce>";
            // Of the six scan tasks, "Scan part again" is never handed a scan, yet the run passes.
            // The first three are marked ignoreFail, so their rejections become the three Errors
            // entries and the unit continues.
            using (var run = new DeviceRun(
                "<task type='BarcodeScanPartsTask' name='Scan bad label' ignoreFail='true' />" + Load("Serial 1234567") +
                "<task type='BarcodeScanPartsTask' name='Scan other model' ignoreFail='true' />" +
                "<task type='BarcodeScanPartsTask' name='Scan other serial' ignoreFail='true' />" +
                "<task type='BarcodeScanPartsTask' name='Scan part' />" +
                "<task type='BarcodeScanPartsTask' name='Scan part again' />" +
                "<task type='BarcodeScanPartsTask' name='Scan long label' />" + Undo,
                "<Scanbadlabel>" + regex + "</Scanbadlabel><Scanothermodel>" + regex + check + "</Scanothermodel>" +
                "<Scanotherserial>" + regex + check + again + "</Scanotherserial>" +
                "<Scanpart>" + regex + check + again + "<bSetModelAndSerial>true</bSetModelAndSerial><bSetCamMask>true</bSetCamMask>" +
                "<bWriteBarcodeToFile>true</bWriteBarcodeToFile></Scanpart><Scanpartagain>" + regex + "</Scanpartagain>" +
                "<Scanlonglabel><sRegex>^.{18}$</sRegex><bCheckNordevelBarcode>true</bCheckNordevelBarcode>" + again + "</Scanlonglabel>" +
                LoadSettings("Serial 1234567", false, false, true),
                defaults: "<customerdefaultsettings>" + Setting("MODEL", 25, "MODEL_1", 402, "UINT32", "1234567") + "</customerdefaultsettings>"))
            {
                List<string> progress = Progress(run, "Scan bad label");
                // The seven-digit serial is cut to five digits, so the label fails the pattern.
                Operate<BarcodeScanPartsTask>(run, "Scan bad label", task => task.SetBarcode("E140A3-S12345"));
                Operate<BarcodeScanPartsTask>(run, "Scan other model", task => task.SetBarcode("E157A3-S1234567"));
                Operate<BarcodeScanPartsTask>(run, "Scan other serial", task => task.SetBarcode("E140A3-S7654321"));
                // This is the only task allowed to set the model, serial and camera mask and to
                // write ScannedBarcode.txt.
                Operate<BarcodeScanPartsTask>(run, "Scan part", task => task.SetBarcode("E140A3-S1234567"));
                Operate<BarcodeScanPartsTask>(run, "Scan long label", task => task.SetBarcode("ABCDEFGHIJKLM54321"));
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Equal(new[] { "ResetPartBarcode" }, progress);
                Assert.Equal(new[]
                {
                    "Invalid barcode E140A3-S12345",
                    "Model numbers 40 (device) and 57 (expected) do not match",
                    "Serial numbers 1234567 (device) and 7654321 (expected) do not match",
                }, Errors(run));
                Assert.Equal(3u, run.Environment.Context["boardNumber"]);
                Assert.Equal(0x9, run.Environment.Context.CamMask);
                using (ZipFile zip = run.Archive())
                {
                    Assert.Equal("E140A3-S1234567", DeviceRun.Read(zip["ScannedBarcode.txt"]).Trim());
                }
                // Model 40 from the part label, serial 54321 from the long label.
                Assert.StartsWith("40-0054321", ArchiveName(run));
            }
        }

        [Fact]
        public void AModelLabelGivesTheEncodedModelNumber()
        {
            // The device's MODEL_0 (4000) gives the first two digits, then the label's parts a-b-c as a:d3 b:d2 c:d2.
            string regex = "<sRegex>^\\d+-\\d+-\\d+$</sRegex>";
            using (var run = new DeviceRun(
                "<task type='BarcodeScanModelTask' name='Scan bad label' ignoreFail='true' />" +
                "<task type='BarcodeScanModelTask' name='Scan long label' ignoreFail='true' />" +
                "<task type='BarcodeScanModelTask' name='Scan board label' />" +
                "<task type='BarcodeScanModelTask' name='Scan model label' />",
                "<Scanbadlabel>" + regex + "</Scanbadlabel>" +
                "<Scanlonglabel>" + regex + "<bSetModelAndSerial>true</bSetModelAndSerial></Scanlonglabel>" +
                "<Scanboardlabel>" + regex + "<bSetModelAndSerial>true</bSetModelAndSerial></Scanboardlabel>" +
                "<Scanmodellabel>" + regex + "<bSetModelAndSerial>true</bSetModelAndSerial><bBarcodeOnce>true</bBarcodeOnce>" +
                "<bWriteBarcodeToFile>true</bWriteBarcodeToFile></Scanmodellabel>"))
            {
                // Both collectors are attached before any task runs, so they see every update from
                // the first scan on.
                List<object> models = Models(run);
                List<string> progress = Progress(run, "Scan bad label");
                Operate<BarcodeScanModelTask>(run, "Scan bad label", task => task.SetBarcode("5-3"));
                // Its model number is too long for 32 bits: the label fails.
                Operate<BarcodeScanModelTask>(run, "Scan long label", task => task.SetBarcode("5-3-99999"));
                // The assertion below shows that 5-0-0 gives 40005, with no digits for the zero
                // parts.
                Operate<BarcodeScanModelTask>(run, "Scan board label", task => task.SetBarcode("5-0-0"));
                // The label 5-3-4 expands to 40 + 005 + 03 + 04 = 400050304.
                Operate<BarcodeScanModelTask>(run, "Scan model label", task => task.SetBarcode("5-3-4"));
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Equal(new[] { "ResetPartBarcode" }, progress);
                List<string> errors = Errors(run);
                // There are two errors, from the bad label and the long label; only the first
                // message is checked.
                Assert.Equal(2, errors.Count);
                Assert.Equal("Invalid barcode 5-3", errors[0]);
                // The long label is recorded before its model number fails.
                Assert.Equal(new object[] { null, 40005u, 400050304u }, models);
                using (ZipFile zip = run.Archive())
                {
                    Assert.Equal("5-3-4", DeviceRun.Read(zip["ScannedBarcode.txt"]).Trim());
                }
            }
        }

        [Fact]
        public void TheDSPLabelMustMatchTheDevice()
        {
            // valid and model are filled inside the callback and checked after the run.
            var valid = new List<bool>();
            object model = null;
            using (var run = new DeviceRun(
                "<task type='CheckBarcodeTask' name='Check DSP label' />" +
                "<task type='CheckBarcodeTask' name='Check wrong label' ignoreFail='true' />",
                "<CheckBarcode><sRegex>^\\w{6}-S\\w{7}$</sRegex><bCheckDSPBarcode>true</bCheckDSPBarcode></CheckBarcode>"))
            {
                Operate<CheckBarcodeTask>(run, "Check DSP label", task =>
                {
                    // Pattern, serial, model digits, board digit wrong; a label of another type, which only the
                    // pattern checks; then the right label.
                    foreach (string label in new[] { "XY40A3-S12345", "XY40A3-S7654321", "XYABA3-S1234567", "XY40AB-S1234567" })
                    {
                        valid.Add(task.IsBarcodeValid(label, "DSP"));
                    }
                    valid.Add(task.IsBarcodeValid("XY40A3-S1234567", "CAMERA"));
                    valid.Add(task.IsBarcodeValid("XY40A3-S1234567", "DSP"));
                    // The model number is read while the task is still running, after the checks.
                    model = run.Environment.Context["modelNumber"];
                    // The task completes with the verdict on the last label.
                    task.CheckBarcodeProcessCompleted(valid.Last());
                });
                // A wrong serial makes this task fail; with ignoreFail it shows in Errors as
                // "Check wrong label FAILED".
                Operate<CheckBarcodeTask>(run, "Check wrong label", task => task.CheckBarcodeProcessCompleted(task.IsBarcodeValid("XY40A3-S7654321", "DSP")));
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Equal(new[] { false, false, false, false, true, true }, valid);
                Assert.Equal(new[] { "Check wrong label FAILED" }, Errors(run));
                Assert.Equal(40u, model);
                Assert.Equal(3u, run.Environment.Context["boardNumber"]);
            }
            // Scanned on the operator's panel: the DSP label, then the two camera labels that the settings ask for.
            using (var run = new DeviceRun("<task type='CheckBarcodeTask' name='Check labels' />",
                "<CheckBarcode><sRegex>^\\w{6}-S\\w{7}$</sRegex><bCheckDSPBarcode>true</bCheckDSPBarcode><uiNumOfCameraBarcode>2</uiNumOfCameraBarcode></CheckBarcode>"))
            {
                // The panel is created through reflection with a non-public constructor allowed,
                // and its Enter handler is called directly with null sender and args.
                var panel = (Control)Activator.CreateInstance(Type.GetType("BlackBox.Gui.CheckBarcodeScanPanel, BlackBox", true), true);
                MethodInfo enter = panel.GetType().GetMethod("btnEnter_Click", BindingFlags.NonPublic | BindingFlags.Instance);
                // When the task asks for its UI, the panel is bound to the sender, the running
                // task, just as the station would bind it.
                run.Environment.Task.Single().Update += (sender, type, args) =>
                {
                    if (type == TaskUpdateType.ShowTaskUiForm)
                    {
                        ((Ui)panel).Task = sender;
                    }
                };
                Operate<CheckBarcodeTask>(run, "Check labels", task =>
                {
                    foreach (string label in new[] { "XY40A3-S1234567", "XY40A3-SCAMERA1", "XY40A3-SCAMERA2" })
                    {
                        // Each label goes into the panel's first TextBox and is submitted with
                        // Enter. Three are needed: the DSP label, then the two camera labels set
                        // by uiNumOfCameraBarcode.
                        panel.Controls.OfType<TextBox>().First().Text = label;
                        enter.Invoke(panel, new object[] { null, null });
                    }
                });
                Assert.Equal(TaskResult.PASSED, run.Run(10).Result);
            }
        }

        [Fact]
        public void AnyLabelOrASmartLabelOfItsLengthIsRecorded()
        {
            using (var run = new DeviceRun(
                "<task type='GeneralBarcodeScanTask' name='Scan any label' />" +
                "<task type='GeneralBarcodeScanTask' name='Scan smart label' />",
                "<Scansmartlabel><bSMARTBarcode>true</bSMARTBarcode></Scansmartlabel>"))
            {
                List<string> any = Progress(run, "Scan any label");
                List<string> smart = Progress(run, "Scan smart label");
                // One of the two recordings is asked for again, since the task reports a single
                // ResetBarcode.
                Operate<GeneralBarcodeScanTask>(run, "Scan any label", task =>
                {
                    task.RecordBarcode("");
                    task.RecordBarcode("any text");
                });
                Operate<GeneralBarcodeScanTask>(run, "Scan smart label", task =>
                {
                    // The 12-character label is asked for again, and smartBarcode holds only the
                    // 13-character one.
                    task.RecordBarcode("G012HW12O012");
                    task.RecordBarcode("G012HW12O0123");
                });
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Equal(new[] { "ResetBarcode" }, any);
                Assert.Equal(new[] { "ResetBarcode" }, smart);
                Assert.Equal("G012HW12O0123", run.Environment.Context["smartBarcode"]);
            }
        }

        /// <summary>
        /// In report mode the station comes from the operator's choice, kept in a file of the user's
        /// documents for the next units; a factory without a station list is not supported.
        /// </summary>
        [Fact]
        public void TheStationIsChosenOnceAndRemembered()
        {
            // A remembered station in the user's documents is saved and removed, so the test
            // starts without one; finally puts it back.
            string file = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "JalreFen", "SigmaSure", "StationID.txt");
            string before = File.Exists(file) ? File.ReadAllText(file) : null;
            if (before != null)
            {
                File.Delete(file);
            }
            string stations = "<strStationNames>SB4-SFT-01,SB4-SFT-02</strStationNames>";
            try
            {
                // The first task has no station list, which makes it fail as unsupported, and
                // ignoreFail keeps the unit going. Only "Set station" gets an operator choice;
                // "Set station again" passes without one.
                using (var run = new DeviceRun(
                    "<task type='SetSigmaSureInfoTask' name='Set unknown factory' ignoreFail='true' />" +
                    "<task type='SetSigmaSureInfoTask' name='Set station' />" +
                    "<task type='SetSigmaSureInfoTask' name='Set station again' />",
                    "<Setstation>" + stations + "</Setstation><Setstationagain>" + stations + "</Setstationagain>",
                    defaults: "<model sigmasure='true' />"))
                {
                    Operate<SetSigmaSureInfoTask>(run, "Set station", task => task.Continue("SB4-SFT-02"));
                    Assert.Equal(TaskResult.PASSED, run.Run().Result);
                    Assert.Equal(new[] { "This factory is not supported" }, Errors(run));
                    Assert.Equal("SB4-SFT-02", File.ReadAllText(file));
                    // The unit's XML report in the output folder must hold a Station element,
                    // found by local name whatever its namespace, carrying the chosen name and the
                    // guid the test expects.
                    XElement station = XElement.Load(Directory.GetFiles(TaskCommon.FileOutputPath, "*.xml").Single())
                                               .Descendants().First(e => e.Name.LocalName == "Station");
                    Assert.Equal("SB4-SFT-02", (string)station.Attribute("name"));
                    Assert.Equal("90BDEF74-A3F3-4B87-BC11-416FE46ADB5B", (string)station.Attribute("guid"));
                }
            }
            finally
            {
                // The test's file is always deleted, and the user's earlier choice is written back
                // only if there was one.
                File.Delete(file);
                if (before != null)
                {
                    File.WriteAllText(file, before);
                }
            }
        }
    }
}
