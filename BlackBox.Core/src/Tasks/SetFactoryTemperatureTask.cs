/*
 * Writes a new factory temperature calibration to the device, shifted by the gap between the
 * configured target and the temperature the device reports. Execute loads settings, ends early
 * when no target is set, then registers OnDeviceInfo and requests device info. OnDeviceInfo reads
 * the stored calibration value, computes the shifted one and sets two device settings, subscribing
 * to each setting's update event. OnSettingUpdate drops each confirmed setting from responseList
 * and passes the task once the list is empty. Abort detaches whatever is still registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Durian.Interop.TouchScreen;
using BlackBox.Core.AppSettings;

namespace BlackBox.Core.Tasks
{
    public class SetFactoryTemperatureTask : AbstractTask
    {
        private ApplicationSetting appSettings;

        private FactoryTemperatureSettings settings;

        /// <summary>
        /// Holds OnDeviceInfo while it is registered with the library; it becomes null once
        /// detached, which is how Abort tells whether removal is still needed.
        /// </summary>
        private DeviceInfoCallback OnDeviceInfoCallback;

        /// <summary>
        /// Settings whose update confirmation is still awaited; the task passes when this list
        /// empties.
        /// </summary>
        private List<BlackBox.Core.Settings.DurianSetting> responseList = new List<BlackBox.Core.Settings.DurianSetting>();

        public SetFactoryTemperatureTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            this.appSettings = (Context["model"] as Model).AppSettings;

            UpdateSettings();

            // If we havent got anything to send, then quit now
            if (settings.fFactoryTemperature == 0)
            {
                // A target of exactly 0 counts as unset, because UpdateSettings starts from 0; the
                // task ends here without raising its start event.
                RaiseCompletedEvent(TaskResult.FAILED, "No factory temperature specified to set.");
                return;
            }

            RaiseStartEvent(-1);

            // Cleared so entries left from an earlier run cannot hold back the pass check.
            this.responseList.Clear();

            OnDeviceInfoCallback += OnDeviceInfo;
            TouchScreenInterop.NW_AddDeviceInfoCallback(this.Device.Id, OnDeviceInfoCallback);
            // The reply arrives later in OnDeviceInfo.
            TouchScreenInterop.NW_GetDeviceInfo(this.Device.Id);
        }

        private void OnDeviceInfo(UInt32 deviceId, ref Diagnostics diagnostics, UInt32 size, UInt32 p_eError)
        {
            if (deviceId == this.Device.Id)
            {
                // A successful reply unregisters here before continuing; an error reply also
                // unregisters, then fails with no message.
                if (0 == p_eError)
                {
                    TouchScreenInterop.NW_RemoveDeviceInfoCallback(this.Device.Id, OnDeviceInfoCallback);
                    OnDeviceInfoCallback -= OnDeviceInfo;

                    float fCurrentFactoryTemp;
                    // If the stored value can be read, it is shifted by the target minus the
                    // reported DSP temperature, e.g. stored 25.0, target 30.0 and DSP temperature
                    // 27 give 25 + 30 - 27 = 28.0 to write; if the read fails, the task fails with
                    // the callback already detached.
                    if (TouchScreenInterop.NW_GetSettingF(this.Device.Id, false, ParentNode.NW_CAL, ChildNode.NW_CAL_FACTORY_TEMPERATURE, out fCurrentFactoryTemp))
                    {
                        // fCurrentFactoryTemp was read from device, therefore is the current thermistor temp
                        fCurrentFactoryTemp = fCurrentFactoryTemp + this.settings.fFactoryTemperature - diagnostics.DSP.nTemperature;

                        // A fresh list is built so that only the two settings set below are
                        // awaited.
                        this.responseList = new List<Settings.DurianSetting>();

                        // Both settings are subscribed and listed before either Set call, so the
                        // first confirmation cannot empty the list and pass the task early.
                        BlackBox.Core.Settings.DurianSetting ftSetting = this.Device.Settings[false, ParentNode.NW_CAL, ChildNode.NW_CAL_FACTORY_TEMPERATURE];
                        ftSetting.SettingUpdate += OnSettingUpdate;
                        this.responseList.Add(ftSetting);

                        BlackBox.Core.Settings.DurianSetting cfSetting = this.Device.Settings[false, ParentNode.NW_CAL, ChildNode.NW_CF_FACTORY_TEMPERATURE];
                        cfSetting.SettingUpdate += OnSettingUpdate;
                        this.responseList.Add(cfSetting);

                        // we must set Settings in the UI if they need to be different from defaults - writing setting only is not enough to affect values in the UI
                        ftSetting.Set(Convert.ToString(fCurrentFactoryTemp));
                        // The calibration setting receives the shifted value and the second
                        // setting receives the configured target unchanged, both formatted by
                        // Convert.ToString under the current culture.
                        cfSetting.Set(Convert.ToString(this.settings.fFactoryTemperature));
                    }
                    else
                    {
                        RaiseCompletedEvent(TaskResult.FAILED, "Failed to read the current factory temperature.");
                    }
                }
                else
                {
                    TouchScreenInterop.NW_RemoveDeviceInfoCallback(this.Device.Id, OnDeviceInfoCallback);
                    OnDeviceInfoCallback -= OnDeviceInfo;
                    RaiseCompletedEvent(TaskResult.FAILED);
                }
            }
        }

        void OnSettingUpdate(BlackBox.Core.Settings.DurianSetting setting)
        {
            // The guard lets an update for a setting not in the list still unsubscribe without
            // error.
            if (this.responseList.Contains(setting))
            {
                this.responseList.Remove(setting);
            }

            setting.SettingUpdate -= OnSettingUpdate;

            if (this.responseList.Count == 0)
            {
                RaiseCompletedEvent(TaskResult.PASSED);
            }
        }

        public override void Abort()
        {
            // This is null after a successful device-info reply, so removal happens only while
            // that request is still pending.
            if (OnDeviceInfoCallback != null)
            {
                TouchScreenInterop.NW_RemoveDeviceInfoCallback(this.Device.Id, OnDeviceInfoCallback);
                OnDeviceInfoCallback -= OnDeviceInfo;
            }

            // Unsubscribes from settings whose confirmation has not arrived yet.
            foreach (BlackBox.Core.Settings.DurianSetting response in this.responseList)
            {
                response.SettingUpdate -= OnSettingUpdate;
            }

            this.responseList.Clear();

            RaiseCompletedEvent(TaskResult.ABORTED);
        }

        private void UpdateSettings()
        {
            // Both fields start at 0, which Execute treats as no target.
            this.settings = new FactoryTemperatureSettings
            {
                fFactoryTemperature = 0,
                fFactoryTemperatureVariation = 0,
            };

            this.settings = (FactoryTemperatureSettings)TaskCommon.UpdateSettingsFromFile(this.settings, this.appSettings, this.Logger, "FactoryTemperature");
        }

        // Settings STructure
        private struct FactoryTemperatureSettings
        {
            public float fFactoryTemperature;
            public float fFactoryTemperatureVariation;
        }
    }
}
