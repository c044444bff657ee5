/*
 * Each test builds a flow of device checks as XML strings, with a matching settings XML and a
 * defaults XML of the model's default sections. It runs the flow once through DeviceRun against
 * the simulated device, then compares the failure messages taken from the unit's archive with the
 * expected list. Load and LoadSettings go in pairs. Setting supplies the values that the paired
 * sections load. Errors turns the archive's error.log into the list that each test asserts on.
 */
using System.Collections.Generic;
using System.Linq;
using BlackBox.Core.Tasks;
using Ionic.Zip;
using Xunit;

namespace BlackBox.Tests
{
    /// <summary>
    /// The read-only device checks, each group in one unit against the
    /// simulated device. A value the device must hold wrongly is written by a LoadDefaultSettingsTask from a
    /// default-setting section of the model; the checks that fail are marked ignoreFail, so the sequence goes
    /// on and their messages collect in error.log; an UndoSettingsTask at the end puts RAM back to ROM.
    /// </summary>
    public class DeviceCheckTests
    {
        /// <summary>
        /// A LoadDefaultSettingsTask, and its task section that makes it load only the given default sections.
        /// </summary>
        internal static string Load(string name)
        {
            // Only the name goes into the task element. The sections it loads come from the
            // LoadSettings section built from the same name, so both calls must use the same text.
            return string.Format("<task type='LoadDefaultSettingsTask' name='{0}' />", name);
        }

        /// <summary>
        /// The element name is the task name with its spaces removed, so "Break mode" gives
        /// &lt;Breakmode&gt;. The three flags pick the &lt;defaultsettings&gt;,
        /// &lt;factorydefaultsettings&gt; and &lt;customerdefaultsettings&gt; sections, as the
        /// tests pair them: "Break vid", with only the model flag, reaches the VID that sits in
        /// &lt;defaultsettings&gt;. variableOnly narrows the load to settings marked Variable.
        /// </summary>
        internal static string LoadSettings(string name, bool model, bool factory, bool customer, bool variableOnly = false)
        {
            return string.Format("<{0}><bModelDefault>{1}</bModelDefault><bFactoryDefault>{2}</bFactoryDefault>" +
                                 "<bCustomerDefault>{3}</bCustomerDefault><bVariableSettings>{4}</bVariableSettings></{0}>",
                                 name.Replace(" ", ""), model ? "true" : "false", factory ? "true" : "false",
                                 customer ? "true" : "false", variableOnly ? "true" : "false");
        }

        /// <summary>
        /// One device setting of a default-setting section, as the model files write it.
        /// </summary>
        internal static string Setting(string parent, int parentId, string child, int childId, string type, string value, bool variable = false)
        {
            // For example, Setting("FPGA", 12, "SETTING_FPGA_PRODUCTIONDATE", 473, "UINT32", "0")
            // gives <Device><FPGA Parent='12'><SETTING_FPGA_PRODUCTIONDATE Type='UINT32'
            // Child='473'><Value>0</Value></SETTING_FPGA_PRODUCTIONDATE></FPGA></Device>. The
            // tests concatenate several of these inside one section element.
            return string.Format("<Device><{0} Parent='{1}'><{2} Type='{3}' Child='{4}'{5}><Value>{6}</Value></{2}></{0}></Device>",
                                 parent, parentId, child, type, childId, variable ? " Variable='true'" : "", value);
        }

        internal const string Undo = "<task type='UndoSettingsTask' name='Undo' />";

        /// <summary>
        /// The messages of the unit's failures, in order (error.log lines without their time stamps).
        /// </summary>
        internal static List<string> Errors(DeviceRun run)
        {
            using (ZipFile zip = run.Archive())
            {
                // When the archive has no error.log entry, an empty list is returned instead of
                // reading a null entry.
                if (zip["error.log"] == null)
                {
                    return new List<string>();
                }
                // The log is split on CRLF and empty entries are dropped. Each line keeps only the
                // text after its first "] ", which ends the time stamp.
                return DeviceRun.Read(zip["error.log"]).Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries)
                                                       .Select(line => line.Substring(line.IndexOf("] ") + 2)).ToList();
            }
        }

        [Fact]
        public void TheUnitsIdentityIsChecked()
        {
            // Each load breaks one more USB value, from the last one checked to the first, so every check
            // reports the next message; the first load also gives the unit serial 0 and firmware 6.5.13.
            string defaults =
                "<customerdefaultsettings>" +
                Setting("INTERFACE", 23, "SETTING_USB_RNDIS_DRIVER_MODE", 479, "UINT8", "1", variable: true) +
                Setting("FIRMWARE_INFO", 11, "SERIAL_NUMBER", 469, "UINT32", "0", variable: true) +
                Setting("FIRMWARE_INFO", 11, "FIRMWARE_INFO_PATCHVERSION", 393, "UINT32", "13", variable: true) +
                Setting("INTERFACE", 23, "SETTING_USB_REV", 478, "UINT16", "512") +
                "</customerdefaultsettings>" +
                "<factorydefaultsettings>" + Setting("INTERFACE", 23, "SETTING_USB_PRODUCT_ID", 477, "UINT16", "2") + "</factorydefaultsettings>" +
                "<defaultsettings>" + Setting("INTERFACE", 23, "SETTING_USB_VENDOR_ID", 480, "UINT16", "1") + "</defaultsettings>";
            string check = "<task type='CheckVidPidTask' name='{0}' ignoreFail='true' />";
            using (var run = new DeviceRun(
                "<task type='CheckSerialModelNumberTask' name='Serial and model' />" +
                "<task type='CheckFirmwareVersionMatchTask' name='Firmware' />" +
                string.Format(check, "USB") +
                Load("Break mode") + string.Format(check, "USB mode") +
                "<task type='CheckSerialModelNumberTask' name='Serial 0' ignoreFail='true' />" +
                "<task type='CheckFirmwareVersionMatchTask' name='Firmware 6.5.13' ignoreFail='true' />" +
                Load("Break rev") + string.Format(check, "USB rev") +
                Load("Break pid") + string.Format(check, "USB pid") +
                Load("Break vid") + string.Format(check, "USB vid") +
                Undo,
                "<firmwareVersion><strFirmware>6.5.14</strFirmware></firmwareVersion>" +
                LoadSettings("Break mode", false, false, true, true) + LoadSettings("Break rev", false, false, true) +
                LoadSettings("Break pid", false, true, false) + LoadSettings("Break vid", true, false, false),
                defaults: defaults))
            {
                // The run passes although six checks fail, because each failing check is
                // ignoreFail. The first three checks run on the shipped values and add nothing to
                // the log.
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                // The order follows the flow. "Break mode" loads only the three Variable customer
                // settings, and this fails the "USB mode", "Serial 0" and "Firmware 6.5.13" checks
                // in turn. Patch version 13 makes the device report 6.5.13, against the 6.5.14
                // expected in the firmwareVersion section.
                Assert.Equal(new[]
                {
                    "Driver mode doesn't match initial settings.",
                    "SerialNumber is invalid.",
                    "Firmware versions 6.5.13 (device) and 6.5.14 (expected) do not match",
                    "USB Rev doesn't match initial settings.",
                    "USB PID doesn't match initial settings.",
                    "USB VID doesn't match initial settings.",
                }, Errors(run));
            }
            // An expected firmware of 0.0.0 takes any version.
            using (var run = new DeviceRun(
                Load("Break mode") + "<task type='CheckFirmwareVersionMatchTask' name='Any firmware' />" + Undo,
                "<firmwareVersion><strFirmware>0.0.0</strFirmware></firmwareVersion>" + LoadSettings("Break mode", false, false, true, true),
                defaults: defaults))
            {
                // With 0.0.0 expected, the same patch version 13 does not fail the check. This
                // task has no ignoreFail, so a failure here would fail the run.
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
            }
        }

        [Fact]
        public void TheProductionDatesAreCheckedByTheControllersGeneration()
        {
            // The device's SORAKA value (a date) picks the CXCCH dates; below 6 the FPGA date counts.
            string defaults =
                "<customerdefaultsettings>" +
                Setting("CXCCH", 8, "SETTING_CXC_PROD_DATE", 472, "UINT32", "0", variable: true) +
                Setting("SORAKA", 50, "SETTING_SORAKA_PROD_DATE", 476, "UINT32", "5") +
                "</customerdefaultsettings>" +
                "<factorydefaultsettings>" + Setting("FPGA", 12, "SETTING_FPGA_PRODUCTIONDATE", 473, "UINT32", "0") + "</factorydefaultsettings>";
            string check = "<task type='CheckProductionDatesTask' name='{0}' ignoreFail='true' />";
            // The first check passes on the shipped dates. "No CXC date" loads only the Variable
            // CXC date of 0, which fails "CXC date unset". "Older controller" loads all customer
            // settings, so SORAKA becomes 5 and "FPGA date" passes on the shipped FPGA date. "No
            // FPGA date" then loads the factory FPGA date of 0, which fails the last check.
            using (var run = new DeviceRun(
                string.Format(check, "CXC dates") +
                Load("No CXC date") + string.Format(check, "CXC date unset") +
                Load("Older controller") + string.Format(check, "FPGA date") +
                Load("No FPGA date") + string.Format(check, "FPGA date unset") +
                Undo,
                LoadSettings("No CXC date", false, false, true, true) + LoadSettings("Older controller", false, false, true) +
                LoadSettings("No FPGA date", false, true, false),
                defaults: defaults))
            {
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Equal(new[] { "CXC date unset FAILED", "FPGA date unset FAILED" }, Errors(run));
            }
        }

        [Fact]
        public void EveryCameraMustHoldItsCalibrationData()
        {
            string defaults =
                "<customerdefaultsettings>" +
                Setting("CAM2", 202, "SETTING_CAM_RETICULE_SELECT_FLAGS", 471, "UINT8", "0") +
                Setting("CAM3", 203, "SETTING_LINEARISE_COEFF_0", 474, "FLOAT", "0") +
                "</customerdefaultsettings>";
            // Both checks pass on the shipped cameras. Loading the customer section sets the CAM2
            // reticule flags and the CAM3 first linearise coefficient to 0. The same checks then
            // fail, with their task names in the messages.
            using (var run = new DeviceRun(
                "<task type='CheckIsReticuleIDSetTask' name='Reticule' />" +
                "<task type='CheckLineariseCoefficientsSetTask' name='Linearise' />" +
                Load("Unset camera data") +
                "<task type='CheckIsReticuleIDSetTask' name='Reticule unset' ignoreFail='true' />" +
                "<task type='CheckLineariseCoefficientsSetTask' name='Linearise unset' ignoreFail='true' />" +
                Undo,
                LoadSettings("Unset camera data", false, false, true),
                defaults: defaults))
            {
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Equal(new[] { "Reticule unset FAILED", "Linearise unset FAILED" }, Errors(run));
            }
        }

        [Fact]
        public void TheDeviceMustHoldTheModelsDefaults()
        {
            // Only the Variable default differs from the device until it is loaded; the fixed one must match.
            string defaults =
                "<defaultsettings>" +
                Setting("INTERFACE", 23, "SETTING_USB_VENDOR_ID", 480, "UINT16", "4660") +
                Setting("FPGA", 12, "SETTING_FPGA_PRODUCTIONDATE", 473, "UINT32", "20250101", variable: true) +
                "</defaultsettings>" +
                "<customerdefaultsettings>" + Setting("INTERFACE", 23, "SETTING_USB_VENDOR_ID", 480, "UINT16", "1") + "</customerdefaultsettings>";
            // The first check passes because the fixed vendor ID already holds 4660, and the
            // Variable production date is not compared. After "Other vendor" loads the customer
            // VID of 1, the check fails and names the setting's path, with the device value first,
            // as "1 != 4660".
            using (var run = new DeviceRun(
                "<task type='CheckDefaultSettingsTask' name='Defaults' />" +
                Load("Other vendor") +
                "<task type='CheckDefaultSettingsTask' name='Changed' ignoreFail='true' />" +
                Undo,
                LoadSettings("Other vendor", false, false, true),
                defaults: defaults))
            {
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Equal(new[] { "CheckDefaultSettingsTask failed because Device.INTERFACE.SETTING_USB_VENDOR_ID: 1 != 4660" }, Errors(run));
            }
        }
    }
}
