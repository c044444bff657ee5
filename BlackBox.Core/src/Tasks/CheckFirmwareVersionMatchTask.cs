/*
 * Compares the device firmware version, minus its fourth component, with the expected version from
 * the "firmwareVersion" settings. It passes or fails within a single Execute call. A device
 * version without four numeric components fails without any comparison. An expected value of
 * "0.0.0" accepts any well-formed device version.
 */
using System;
using System.Text.RegularExpressions;
using BlackBox.Core.AppSettings;

namespace BlackBox.Core.Tasks
{
    class CheckFirmwareVersionMatchTask : AbstractTask
    {
        /// <summary>
        /// Variable that holds all the reusable information for Firmware Version Match
        /// </summary>
        private FirmwareVersionSettings firmwareVersionSettings;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name Property</param>
        /// <param name="runLimit">Run Limit Property</param>
        public CheckFirmwareVersionMatchTask(string name, int runLimit) : base(name, runLimit) { }

        /// <summary>
        /// Implements code that performs Firmware Version Match Check
        /// </summary>
        protected override void Execute()
        {
            RaiseStartEvent();

            // Settings are read after the start event. Every path through Execute raises the
            // completed event before returning.
            UpdateSettings();

            string fwVersion = Device.GetFirmwareVersion();

            //Validate firmware version
            //Regular expression to check for 4 decimalised number
            if (Regex.IsMatch(fwVersion, @"^\d+\.\d+\.\d+\.\d+$"))
            {
                //Truncate at the last octet - we don't care about that (build number)
                int lastIndex = fwVersion.LastIndexOf('.');
                fwVersion = fwVersion.Substring(0, lastIndex);

                //Check to see if firmware version matches expected value
                if ((fwVersion == firmwareVersionSettings.strFirmware) // Exact FW Match
                    || firmwareVersionSettings.strFirmware == "0.0.0") // Always equal
                {
                    RaiseCompletedEvent(TaskResult.PASSED);
                    return;
                }
            }

            //If we reach here we failed
            string description = String.Format(
                "Firmware versions {0} (device) and {1} (expected) do not match", 
                fwVersion, firmwareVersionSettings.strFirmware);

            // The message shows the truncated version when the pattern matched, and the raw device
            // string otherwise.
            Logger.Log("Task - {0}: {1}", Name, description);
            RaiseCompletedEvent(TaskResult.FAILED, description);
        }

        /// <summary>
        /// Updates the reusable settings structure and sends to Local DB
        /// </summary>
        private void UpdateSettings()
        {
            ApplicationSetting app = (Context["model"] as Model).AppSettings;

            // This default applies when the settings supply no value for strFirmware.
            firmwareVersionSettings.strFirmware = String.Empty;

            firmwareVersionSettings = (FirmwareVersionSettings)TaskCommon.UpdateSettingsFromFile(firmwareVersionSettings, app, Logger, "firmwareVersion");
        }

        /// <summary>
        /// Struct containing all the settings/variables associated with Firmware Version Match
        /// </summary>
        private struct FirmwareVersionSettings
        {
            public string strFirmware;       //String containing the expected Firmware Version Match

        };
    }
}
