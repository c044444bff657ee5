/*
 * Drives each device-setting or device-control task through a whole DeviceRun and checks what it
 * left behind. Mostly that means the values a saveSettingsTask wrote into the run's archive, read
 * back through Saved; otherwise it checks progress states, the error list, context entries or live
 * device queries. Load, LoadSettings, Setting, Undo and Errors come from DeviceCheckTests through
 * the static import. Operate and Progress hook task events, so they are called after the DeviceRun
 * is built and before Run starts the flow. Saved opens the archive, so every test calls it only
 * after Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using BlackBox.Core;
using BlackBox.Core.Tasks;
using Durian.Interop.TouchScreen;
using Ionic.Zip;
using Xunit;
using static BlackBox.Tests.DeviceCheckTests;

namespace BlackBox.Tests
{
    /// <summary>
    /// The tasks that write device settings or control the device, each job in one unit against the
    /// simulated device. What a task wrote is read from a saveSettingsTask entry of
    /// the archive; values the device must hold first are written by a LoadDefaultSettingsTask, and an
    /// UndoSettingsTask at the end puts RAM back to ROM (see DeviceCheckTests).
    /// </summary>
    public class DeviceSettingTaskTests
    {
        /// <summary>
        /// The value of a device setting in a saved settings entry of the archive, by parent and child number.
        /// </summary>
        internal static string Saved(DeviceRun run, string entry, int parent, int child)
        {
            // Each call opens the run's single .nwz archive afresh and disposes it before
            // returning, so repeated lookups never hold the file open.
            using (ZipFile zip = run.Archive())
            {
                // The entry is decrypted through DeviceRun.Read and parsed as XML. Every element
                // whose Parent attribute matches is gathered, and exactly one child across them
                // must carry the Child number; Single throws on none or several. The result is the
                // text of that child's Value element.
                return XElement.Parse(DeviceRun.Read(zip[entry])).Descendants()
                               .Where(e => (string)e.Attribute("Parent") == parent.ToString())
                               .Elements().Single(e => (string)e.Attribute("Child") == child.ToString())
                               .Element("Value").Value;
            }
        }

        /// <summary>
        /// Builds a save task whose name and file both come from the argument; the archive entry is
        /// then that name plus .xml, as Save("loaded") is read back as "loaded.xml".
        /// </summary>
        internal static string Save(string filename)
        {
            return string.Format("<saveSettingsTask name='Save {0}' filename='{0}' format='XML' />", filename);
        }

        /// <summary>
        /// Acts as the task's panel does once the named task of the main stage has started: a little later,
        /// on a thread of its own.
        /// </summary>
        internal static void Operate<T>(DeviceRun run, string name, Action<T> operate) where T : ITask
        {
            // The cast throws if the named task is of another type, and Single throws unless
            // exactly one main-stage task has that name.
            T task = (T)run.Environment.Task.Single(t => t.Name == name);
            // The handler only queues the work, so the task's own Starting path is not held up by
            // the operation.
            task.Starting += (sender, args) => ThreadPool.QueueUserWorkItem(state =>
            {
                // The 100 ms gives the started task time to reach the point where it waits for
                // panel input before the calls arrive.
                Thread.Sleep(100);
                // The whole sequence of calls runs on this one pool thread, in order, against the
                // same task instance.
                operate(task);
            });
        }

        /// <summary>
        /// The progress states a task of the main stage reports.
        /// </summary>
        internal static List<string> Progress(DeviceRun run, string name)
        {
            // The list is filled while the run executes and is handed back at once, so the caller
            // reads it only after Run has returned.
            var states = new List<string>();
            // Subscribing here, before Run, is what lets the first progress report be caught.
            run.Environment.Task.Single(t => t.Name == name).Update += (sender, type, args) =>
            {
                // Other update types are ignored; only progress states are recorded.
                if (type == TaskUpdateType.Progress)
                {
                    // Updates may arrive on a thread other than the test's, so additions are
                    // locked.
                    lock (states) states.Add(((ProgressUpdateArgs)args).State);
                }
            };
            // The caller gets the live list, not a copy; it is complete only once the run has
            // finished.
            return states;
        }

        /// <summary>
        /// Each supplied block replaces the model's element of the same name. So 429 can only come
        /// from the defaults, 428 from the factory defaults, and 303 and 300 from the customer
        /// defaults.
        /// </summary>
        [Fact]
        public void TheModelsDefaultsAreLoadedByKind()
        {
            // The last customer entry names a parent node the device lacks, so loading it must
            // produce the one unsupported-setting error.
            string defaults =
                "<defaultsettings>" + Setting("PANEL", 37, "PANEL_WIDTH", 429, "UINT16", "1000") + "</defaultsettings>" +
                "<factorydefaultsettings>" + Setting("PANEL", 37, "PANEL_HEIGHT", 428, "UINT16", "600") + "</factorydefaultsettings>" +
                "<customerdefaultsettings>" +
                Setting("PANEL", 37, "ACTIVE_AREA_WIDTH", 303, "UINT16", "900", variable: true) +
                Setting("PANEL", 37, "ACTIVE_AREA_HEIGHT", 300, "UINT16", "500") +
                "<Device><NO_SUCH_NODE Parent='99'><ACTIVE_AREA_HEIGHT Type='UINT16' Child='300'><Value>1</Value></ACTIVE_AREA_HEIGHT></NO_SUCH_NODE></Device>" +
                "</customerdefaultsettings>";
            // The customer load runs after Save("loaded") and is marked ignoreFail. Its failure on
            // node 99 therefore neither shows in loaded.xml nor fails the run.
            using (var run = new DeviceRun(
                // Model and factory defaults, not the customer's, unless the task's section says so.
                "<task type='LoadDefaultSettingsTask' name='Load default settings' />" +
                "<task type='LoadDefaultSettingsTask' name='Load variable settings' />" + Save("loaded") +
                "<task type='LoadDefaultSettingsTask' name='Load customer settings' ignoreFail='true' />" + Undo,
                LoadSettings("Load variable settings", false, false, true, true) + LoadSettings("Load customer settings", false, false, true),
                defaults: defaults))
            {
                // PASSED despite the failing customer load, because that task ignores its failure.
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.Equal("1000", Saved(run, "loaded.xml", 37, 429));
                Assert.Equal("600", Saved(run, "loaded.xml", 37, 428));
                // 900 reached the device because that customer setting is marked variable and the
                // variable load's section asks for it.
                Assert.Equal("900", Saved(run, "loaded.xml", 37, 303));
                // The customer value 500 is not marked variable, so before the full customer load
                // the device keeps its own 1080.
                Assert.Equal("1080", Saved(run, "loaded.xml", 37, 300));
                // The only error is the one raised by the unknown parent 99.
                Assert.Equal(new[] { "Setting 99.ACTIVE_AREA_HEIGHT is not supported" }, Errors(run));
            }
        }

        /// <summary>
        /// The pen settings are written from firmware 6.5.14 on, whose version GetFirmwareVersion gives as
        /// 6.5.14.0. The unit is model 4308 here, whose cutoff the task knows: a custom model beside the
        /// program connects it as 4308.
        /// </summary>
        [Fact]
        public void FixedSettingRecipesAreWritten()
        {
            // A USB connection block naming model 4308; it goes both into the defaults and into
            // the custom model file.
            string connections = "<connections><usb model='4308' vid='0x1234' pid='0x0001' rev='0x0100' protocol='3' bootloader='1' /></connections>";
            string defaults = connections +
                "<customerdefaultsettings>" + Setting("FIRMWARE_INFO", 11, "FIRMWARE_INFO_PATCHVERSION", 393, "UINT32", "13") + "</customerdefaultsettings>";
            // A relative path, so the custom model is written under the test's working directory.
            string custom = Path.Combine("custom_models", "SIM4308.xml");
            XElement model;
            using (Stream stream = typeof(Model).Assembly.GetManifestResourceStream("BlackBox.Core.models.SIM4000.xml"))
            {
                model = XElement.Load(stream);
            }
            // The shipped model's connections are swapped for the 4308 block before saving, so the
            // custom model identifies the unit as 4308.
            model.Element("connections").ReplaceWith(XElement.Parse(connections));
            Directory.CreateDirectory("custom_models");
            // Written before the run so that the program finds it when the DeviceRun connects the
            // unit.
            model.Save(custom);
            try
            {
                // The run sits inside try so that the custom model is removed even when an
                // assertion fails.
                RunFixedSettingRecipes(defaults);
            }
            finally
            {
                // Only the one file written here is deleted, then the now-empty directory.
                File.Delete(custom);
                Directory.Delete("custom_models");
            }
        }

        /// <summary>
        /// Kept apart from the fact so the file setup and cleanup wrap the whole DeviceRun,
        /// including its disposal.
        /// </summary>
        private static void RunFixedSettingRecipes(string defaults)
        {
            // The first pen task runs after the patch version is loaded as 13, i.e. before 6.5.14,
            // and its result is saved as old. Undo then returns RAM to ROM before the second pen
            // task runs, so that task sees the unit's own firmware.
            using (var run = new DeviceRun(
                Load("Firmware 6.5.13") + "<task type='CorrectPenSettingsTask' name='Pen settings on 6.5.13' />" + Save("old") + Undo +
                "<task type='CorrectPenSettingsTask' name='Pen settings' />" + Save("pen") +
                "<task type='CorrectPenKnifeSettingsTask' name='Pen and knife settings' />" +
                "<task type='EnableJITCorrectionTask' name='JIT correction' />" +
                "<task type='EnableLEDCorrectionTask' name='LED correction' />" +
                "<task type='LoadLEDSequenceTask' name='LED sequence' />" + Save("recipes") + Undo,
                LoadSettings("Firmware 6.5.13", false, false, true),
                defaults: defaults))
            {
                // All recipe tasks must pass on the simulated unit.
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                // Pen, knife, eraser and selector keys, accessory types and boot timeout.
                Assert.Equal("1", Saved(run, "recipes.xml", 10, 431));
                // Each recipe value is looked up by parent and child number in the entry saved
                // after all five recipe tasks.
                Assert.Equal("1", Saved(run, "recipes.xml", 1, 397));
                Assert.Equal("60", Saved(run, "recipes.xml", 5, 318));
                // Haptics: controller id and gain.
                Assert.Equal("6", Saved(run, "recipes.xml", 72, 534));
                // Same haptics parent as the controller id, different child.
                Assert.Equal("60000", Saved(run, "recipes.xml", 72, 536));
                // Auto-correction rate, mode and correction; every camera's edge stretch.
                Assert.Equal("3000", Saved(run, "recipes.xml", 4, 447));
                Assert.Equal("1", Saved(run, "recipes.xml", 4, 400));
                Assert.Equal("20", Saved(run, "recipes.xml", 4, 446));
                // Parent 203 is checked alone here for the edge-stretch value.
                Assert.Equal("1", Saved(run, "recipes.xml", 203, 389));
                // The KF camera's LED sequence: every step is set.
                Assert.DoesNotContain(Enumerable.Range(448, 20), child => Saved(run, "recipes.xml", 43, child) == "0x000000000000000000");
                // Before 6.5.14 nothing is written; from 6.5.14 on, model 4308's cutoff and the boot timeout.
                Assert.Equal("0", Saved(run, "old.xml", 5, 318));
                // The cutoff as the saved entry formats it, in exponent notation; it appears only
                // after the second pen task.
                Assert.Equal("1.9E+08", Saved(run, "pen.xml", 5, 317));
                // The boot timeout 60 is present in pen.xml but 0 in old.xml, so the task wrote
                // nothing while the patch version was 13.
                Assert.Equal("60", Saved(run, "pen.xml", 5, 318));
            }
        }

        /// <summary>
        /// Four date tasks each stamp a date setting, and one save captures all four.
        /// </summary>
        [Fact]
        public void TodaysDateIsStamped()
        {
            // Only the default settings are needed here, so no section or defaults are passed.
            using (var run = new DeviceRun(
                "<task type='SystemDateTask' name='System date' />" +
                "<task type='FactoryDateTask' name='Factory date' />" +
                "<task type='IntegrationDateTask' name='Integration date' />" +
                "<task type='ReworkDateTask' name='Rework date' />" + Save("dates") + Undo))
            {
                // All four date tasks must pass before their values are read.
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                // The expected stamp is eight digits, year then month then day, taken from the
                // local clock.
                string today = DateTime.Now.ToString("yyyyMMdd");
                // Three dates sit under parent 33 and one under parent 27.
                Assert.Equal(new[] { today, today, today, today },
                             new[] { Saved(run, "dates.xml", 33, 1), Saved(run, "dates.xml", 33, 2), Saved(run, "dates.xml", 33, 3), Saved(run, "dates.xml", 27, 405) });
            }
        }

        /// <summary>
        /// Each switch keeps the old mode in the unit's context for its restore task. The ambient subtraction
        /// restore must put back the driver-side value that the off task changed.
        /// </summary>
        [Fact]
        public void ModesAreSwitchedAndTheOldOnesRestored()
        {
            // Filled by the DeviceSelected handler during the run, so the device can be queried
            // after Run.
            IDevice device = null;
            // 8193 is 0x2001, the report type the run starts from.
            string defaults = "<customerdefaultsettings>" + Setting("TUCH_CTRL_PNODE_ARM_TYPES", 55, "TUCH_CTRL_CNODE_REP_TYPE", 487, "UINT32", "8193") + "</customerdefaultsettings>";
            // The three leading restores run before any switch has stored an old mode, so they
            // fail. ignoreFail keeps the run going and their messages become the expected errors.
            using (var run = new DeviceRun(
                "<task type='AmbientSubtractionRestoreTask' name='Nothing to restore 1' ignoreFail='true' />" +
                "<task type='EdgesBetweenRestoreTask' name='Nothing to restore 2' ignoreFail='true' />" +
                "<task type='PenModeRestoreTask' name='Nothing to restore 3' ignoreFail='true' />" +
                "<task type='AmbientSubtractionOffTask' name='Ambient subtraction off' />" +
                "<task type='AmbientSubtractionRestoreTask' name='Ambient subtraction restore' />" +
                "<task type='EdgesBetweenOnTask' name='Edges between on' />" +
                "<task type='EdgesBetweenOffTask' name='Edges between off' />" +
                "<task type='EdgesBetweenOnTask' name='Edges between on again' />" +
                "<task type='EdgesBetweenRestoreTask' name='Edges between restore' />" +
                "<task type='MouseModeOnTask' name='Mouse on' />" +
                "<task type='ProcessWaveformOnTask' name='Process waveform on' />" +
                Load("Report type 0x2001") + "<task type='ReportModeTask' name='Report mode' />" + Save("modes") + Undo,
                LoadSettings("Report type 0x2001", false, false, true),
                defaults: defaults))
            {
                // Subscribed before Run so the selected device is captured when the environment
                // picks it.
                run.Environment.DeviceSelected += selected => device = selected;
                // PASSED even with the three failed restores, since each ignores its failure.
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                // One message per restore that found no stored mode, in flow order.
                Assert.Equal(new[]
                {
                    "No originalAmbientSubtraction in context to restore",
                    "No originalUseEdgesBetween in context to restore",
                    "No originalPenMode in context to restore",
                }, Errors(run));
                // Edges between was off before; mouse and waveform processing stay on; the report type keeps
                // bit 0x2000 and adds 0x40.
                bool on = true;
                // Each getter returns true on success and writes the current mode into the ref
                // flag, which is reused for all three queries.
                Assert.True(TouchScreenInterop.NW_GetUseEdgesBetween(device.Id, ref on));
                Assert.False(on);
                Assert.True(TouchScreenInterop.NW_GetMouse(device.Id, ref on));
                Assert.True(on);
                Assert.True(TouchScreenInterop.NW_GetProcessWaveform(device.Id, ref on));
                Assert.True(on);
                // 8256 is 8192 + 64, i.e. 0x2000 + 0x40, so the 0x1 bit of the starting 8193 is
                // not kept.
                Assert.Equal("8256", Saved(run, "modes.xml", 55, 487));
                byte driverSide, deviceSide;
                // Reads the driver-side copy; the next line reads the device-side copy of the same
                // setting.
                TouchScreenInterop.NW_GetSetting8(device.Id, true, ParentNode.SettingAcqItg, ChildNode.AmbientCorrectionMode, out driverSide);
                TouchScreenInterop.NW_GetSetting8(device.Id, false, ParentNode.SettingAcqItg, ChildNode.AmbientCorrectionMode, out deviceSide);
                // Both copies must be back at 1 after the restore.
                Assert.Equal(new byte[] { 1, 1 }, new[] { driverSide, deviceSide });
            }
        }

        /// <summary>
        /// Undo, reset, feature-level reset and force are each run after loading their own changes,
        /// with a save between most steps.
        /// </summary>
        [Fact]
        public void SettingsAreRevertedOrForced()
        {
            // Supported-features level 5 (the device's own) resets the ADCC sensor settings and keeps bit 0x80
            // of onboard processing; level 6 with four cameras resets the camera brightness settings.
            string defaults =
                "<customerdefaultsettings>" +
                Setting("PANEL", 37, "PANEL_WIDTH", 429, "UINT16", "1000") +
                Setting("id_ADCC", 57, "id_ADCC_Sensor_Offset_X", 508, "UINT16", "7") +
                Setting("ID_DURIAN", 14, "id_Onboard_Processing", 523, "UINT16", "129") +
                "</customerdefaultsettings>" +
                "<factorydefaultsettings>" + Setting("ID_DURIAN", 14, "id_Onboard_Processing", 523, "UINT16", "3") + "</factorydefaultsettings>" +
                "<defaultsettings>" +
                Setting("id_ADCC_Supported_Features", 58, "id_ADCC_Supported_Features", 513, "UINT32", "6") +
                Setting("id_CamBrightnessCb", 60, "id_ToMindTime", 524, "UINT16", "5") +
                "</defaultsettings>";
            // Each reset is preceded by its own load so the reset has something to change.
            // ForceAllSettingsTask runs last and is followed only by Undo.
            using (var run = new DeviceRun(
                Load("Change") + "<task type='UndoSettingsTask' name='Undo settings' />" + Save("undone") +
                Load("Change again") + "<task type='ResetSettingsTask' name='Reset' />" + Save("reset") +
                Load("Onboard processing 3") + "<task type='ResetSettingsTask' name='Reset onboard processing' />" +
                Load("Features 6") + "<task type='ResetSettingsTask' name='Reset by features 6' />" + Save("reset6") +
                "<task type='ForceAllSettingsTask' name='Force all settings' />" + Undo,
                LoadSettings("Change", false, false, true) + LoadSettings("Change again", false, false, true) +
                LoadSettings("Onboard processing 3", false, true, false) + LoadSettings("Features 6", true, false, false),
                defaults: defaults))
            {
                // Every load, undo, reset and force task must pass.
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                // After UndoSettingsTask all three settings are back at ROM values, including the
                // panel width 1920 rather than the loaded 1000.
                Assert.Equal(new[] { "1920", "0", "1" },
                             new[] { Saved(run, "undone.xml", 37, 429), Saved(run, "undone.xml", 57, 508), Saved(run, "undone.xml", 14, 523) });
                // The panel width is not one of the reset settings.
                Assert.Equal(new[] { "1000", "0", "129" },
                             new[] { Saved(run, "reset.xml", 37, 429), Saved(run, "reset.xml", 57, 508), Saved(run, "reset.xml", 14, 523) });
                // After the level 6 reset, onboard processing is 1 and the camera brightness
                // setting 524 is back to 0 from the loaded 5.
                Assert.Equal(new[] { "1", "0" }, new[] { Saved(run, "reset6.xml", 14, 523), Saved(run, "reset6.xml", 60, 524) });
            }
        }

        /// <summary>
        /// The shipped unit is not in driver mode, so the task passes at once and keeps the mode for the unit; a
        /// unit in driver mode is switched off and passes once it has restarted and is connected again.
        /// </summary>
        [Fact]
        public void DriverModeIsLeftOnceTheUnitIsBack()
        {
            // First pass: the shipped unit, which is not in driver mode.
            using (var run = new DeviceRun("<task type='DriverModeOffTask' name='Driver mode off' />"))
            {
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                // The context keeps the mode found at the start, for later tasks of the unit.
                Assert.Equal(false, run.Environment.Context["originalDriverMode"]);
            }
            // A unique temp file, so parallel runs do not share an identity.
            string identity = Path.Combine(Path.GetTempPath(), "driver-mode-" + Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllText(identity, "[Device]\nDriverMode=true\n");
            // Environment here is System.Environment; the variable points the simulated device at
            // this identity file, which puts it in driver mode.
            Environment.SetEnvironmentVariable("BLACKBOX_SIM_DEVICE", identity);
            // try/finally restores the variable so later runs get the shipped unit again.
            try
            {
                using (var run = new DeviceRun("<task type='DriverModeOffTask' name='Driver mode off' />"))
                {
                    // Passing here means the unit was switched off, restarted and connected again
                    // within Run's timeout.
                    Assert.Equal(TaskResult.PASSED, run.Run().Result);
                    // The stored original mode is now true, as read before the switch.
                    Assert.Equal(true, run.Environment.Context["originalDriverMode"]);
                    // The device in the context is the reconnected one, no longer in driver mode.
                    Assert.False(((IDevice)run.Environment.Context["device"]).IsDriverMode);
                }
            }
            finally
            {
                // Cleared first, then the file is removed.
                Environment.SetEnvironmentVariable("BLACKBOX_SIM_DEVICE", null);
                File.Delete(identity);
            }
        }

        /// <summary>
        /// A restart is followed by a task that talks to the unit again, then a save.
        /// </summary>
        [Fact]
        public void TheUnitRestartsAndIsConnectedAgain()
        {
            // Load("Change") sets the panel width to 1000 before the restart.
            using (var run = new DeviceRun(
                Load("Change") + "<task type='RestartTask' name='Restart' />" +
                "<task type='CheckSerialModelNumberTask' name='Serial and model' />" + Save("restarted"),
                LoadSettings("Change", false, false, true),
                defaults: "<customerdefaultsettings>" + Setting("PANEL", 37, "PANEL_WIDTH", 429, "UINT16", "1000") + "</customerdefaultsettings>"))
            {
                // The serial and model check runs after the restart, against the reconnected unit.
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                // A restart reloads RAM from ROM.
                Assert.Equal("1920", Saved(run, "restarted.xml", 37, 429));
            }
        }

        /// <summary>
        /// Feeds the task invalid panel input before a valid set and records the rejections.
        /// </summary>
        [Fact]
        public void ThePanelDimensionsTypedAreChecked()
        {
            // No settings section is given; the dimensions come only from the panel calls.
            using (var run = new DeviceRun("<task type='SetDimensionsTask' name='Set dimensions' />" + Save("dimensions") + Undo))
            {
                // Hooked before Run so the first rejection is caught.
                List<string> progress = Progress(run, "Set dimensions");
                // All four calls reach the same running task in order, from one pool thread.
                Operate<SetDimensionsTask>(run, "Set dimensions", task =>
                {
                    // Non-numeric "x" is rejected as InvalidInput.
                    task.UpdateDimensions("1000", "600", "900", "x");
                    // A zero value is rejected as ZeroDimensions.
                    task.UpdateDimensions("1000", "600", "0", "500");
                    // 1100 exceeds the first argument's 1000 and is rejected as InvalidDimensions.
                    task.UpdateDimensions("1000", "600", "1100", "500");
                    // Only this call is accepted, and it reports no progress state, so the task
                    // completes.
                    task.UpdateDimensions("1000", "600", "900", "500");
                });
                // PASSED once the accepted call lets the task finish.
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                // Exactly one state per rejected call, in call order.
                Assert.Equal(new[] { "InvalidInput", "ZeroDimensions", "InvalidDimensions" }, progress);
                // Parent 42 holds the four typed values; parent 41 child 352 holds 1000 as well.
                Assert.Equal(new[] { "1000", "600", "900", "500", "1000" },
                             new[] { Saved(run, "dimensions.xml", 42, 353), Saved(run, "dimensions.xml", 42, 354), Saved(run, "dimensions.xml", 42, 350),
                                     Saved(run, "dimensions.xml", 42, 351), Saved(run, "dimensions.xml", 41, 352) });
            }
        }

        /// <summary>
        /// First without a target temperature, which must fail; then with one.
        /// </summary>
        [Fact]
        public void TheFactoryTemperatureIsSetAgainstTheDSPsOwn()
        {
            // No settings section, so there is no target temperature.
            using (var run = new DeviceRun("<task type='SetFactoryTemperatureTask' name='Factory temperature' />"))
            {
                // Run returns the main stage's result, message included.
                TaskEventArgs result = run.Run();
                Assert.Equal(TaskResult.FAILED, result.Result);
                // The message names the missing target.
                Assert.Equal("No factory temperature specified to set.", result.Message);
            }
            // The calibration value moves by the target less the DSP's 25 degrees: 20 + 30 - 25.
            using (var run = new DeviceRun(
                Load("Calibrated at 20") + "<task type='SetFactoryTemperatureTask' name='Factory temperature' />" + Save("temperature") + Undo,
                "<FactoryTemperature><fFactoryTemperature>30</fFactoryTemperature></FactoryTemperature>" + LoadSettings("Calibrated at 20", false, false, true),
                defaults: "<customerdefaultsettings>" + Setting("NW_CAL", 31, "NW_CAL_FACTORY_TEMPERATURE", 406, "FLOAT", "20") + "</customerdefaultsettings>"))
            {
                // The calibration value 20 is loaded first so the task has something to move.
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                // Child 406 holds the moved calibration value 25; child 407 holds the target 30.
                Assert.Equal(new[] { "25", "30" }, new[] { Saved(run, "temperature.xml", 31, 406), Saved(run, "temperature.xml", 31, 407) });
            }
        }

        /// <summary>
        /// The settings go to a file named by model and serial, and come back when the DSP label is scanned
        /// (or at once from dspsettings.xml); the file is then deleted.
        /// </summary>
        [Fact]
        public void SettingsAreHandedOnThroughAFile()
        {
            // The folder the files are expected in, below the user's Personal folder.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "JalreFen", "Settings");
            // Both saves capture the width 1920, then Load("Change") sets 1000. Each later load
            // from file brings back 1920, and each is followed by its own save.
            using (var run = new DeviceRun(
                "<task type='SaveSettingsToFileTask' name='Save settings to file' />" +
                "<task type='SaveSettingsToFileTask' name='Save dsp settings' />" + Load("Change") +
                "<task type='LoadSettingsFromFileTask' name='Scan another label' ignoreFail='true' />" +
                "<task type='LoadSettingsFromFileTask' name='Load settings from file' />" + Save("loaded") + Load("Change") +
                "<task type='LoadSettingsFromFileTask' name='Load dsp settings' />" + Save("dsp") + Undo,
                "<Savedspsettings><bNameAfterModelSerial>false</bNameAfterModelSerial></Savedspsettings>" +
                "<Loaddspsettings><bNameAfterModelSerial>false</bNameAfterModelSerial></Loaddspsettings>" + LoadSettings("Change", false, false, true),
                defaults: "<customerdefaultsettings>" + Setting("PANEL", 37, "PANEL_WIDTH", 429, "UINT16", "1000") + "</customerdefaultsettings>"))
            {
                // Only the scan task's progress is recorded.
                List<string> progress = Progress(run, "Scan another label");
                // An empty barcode resets the scan. The second barcode names a file that was never
                // saved, so the task fails and ignoreFail carries the run on.
                Operate<LoadSettingsFromFileTask>(run, "Scan another label", task =>
                {
                    task.LoadSettingsWithBarcode("");
                    task.LoadSettingsWithBarcode("4000-DSP7654321");
                });
                // This barcode maps to the file written by the first save task: the DSP part is
                // dropped, giving 4000-1234567.xml.
                Operate<LoadSettingsFromFileTask>(run, "Load settings from file", task => task.LoadSettingsWithBarcode("4000-DSP1234567"));
                // Both file loads must pass; the scan task's failure is ignored.
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                // Only the empty barcode produced a progress state.
                Assert.Equal(new[] { "ResetBarcode" }, progress);
                // The unknown barcode's file name shows the same mapping, "4000-DSP7654321" to
                // 4000-7654321.xml.
                Assert.Equal(new[] { "4000-7654321.xml does not exist." }, Errors(run));
                // Both entries show 1920 rather than the 1000 loaded just before each file load.
                Assert.Equal(new[] { "1920", "1920" }, new[] { Saved(run, "loaded.xml", 37, 429), Saved(run, "dsp.xml", 37, 429) });
                // The file is gone after it was loaded.
                Assert.False(File.Exists(Path.Combine(folder, "4000-1234567.xml")));
                // The dsp file is gone as well after its load.
                Assert.False(File.Exists(Path.Combine(folder, "dspsettings.xml")));
            }
        }

        /// <summary>
        /// The service state is caught while the start task completes, then again after the stop
        /// task.
        /// </summary>
        [Fact]
        public void TheHostTouchServiceIsStartedAndStopped()
        {
            // The start task is first in the main stage, which is what Task.First() picks.
            using (var run = new DeviceRun(
                "<task type='StartWin7TouchScreenServiceTask' name='Start touch service' />" +
                "<task type='StopWin7TouchScreenServiceTask' name='Stop touch service' />"))
            {
                // Set by the handler, on whatever thread completes the task.
                bool started = false;
                // Captured before the stop task can run, so the check sees the state the start
                // task left.
                run.Environment.Task.First().Completing += (sender, args) => started = TouchScreenInterop.Win7TouchScreenServiceRunning();
                Assert.Equal(TaskResult.PASSED, run.Run().Result);
                Assert.True(started);
                // Checked after Run returned, so the stop task has completed.
                Assert.False(TouchScreenInterop.Win7TouchScreenServiceRunning());
            }
        }

        /// <summary>
        /// Measures wall time across the whole run.
        /// </summary>
        [Fact]
        public void APauseWaitsTwoSeconds()
        {
            // A single pause task and nothing else.
            using (var run = new DeviceRun("<task type='PauseTask' name='Remove the unit' />"))
            {
                // Started before Run so the timing includes the pause.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // The returned result is the same one stored in run.Result.
                run.Run();
                Assert.Equal(TaskResult.PASSED, run.Result.Result);
                // At least the two-second pause, with up to two more seconds allowed for the run
                // around it.
                Assert.InRange(clock.ElapsedMilliseconds, 2000, 4000);
            }
        }
    }
}
