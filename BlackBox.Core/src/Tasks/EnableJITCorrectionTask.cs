/*
 * Writes a fixed set of haptics values to the touchscreen device. The task passes once every
 * written setting has reported an update, and fails if the base class's TimeOut event fires first.
 * Execute loads the timeout, subscribes to TimeOut, then walks a setting-to-value map: it hooks
 * OnSettingUpdate, records the setting as pending and calls Set. OnSettingUpdate clears settings
 * from the pending list. The isFinish flag holds back completion until the loop has written every
 * entry. Abort reports an aborted result instead.
 */
using System;
using System.Collections.Generic;
using Durian.Interop;
using TouchScreen = Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    using Settings;
    using AppSettings;

    public class EnableJITCorrectionTask : AbstractTask
    {
        /// <summary>
        /// False while Execute is still writing entries, so a setting that reports during its own
        /// Set cannot empty the list early and pass the task before the rest are written.
        /// </summary>
        private bool isFinish;
        private string name;
        /// <summary>
        /// Settings that have been written but have not yet reported an update; the task passes
        /// when this is empty after the loop.
        /// </summary>
        private List<DurianSetting> responseList = new List<DurianSetting>();
        /// <summary>
        /// Reloaded by UpdateSettings on each Execute; nTimeout feeds both the start event and the
        /// timeout failure message.
        /// </summary>
        private EnableJITCorrectionSettings settings = default(EnableJITCorrectionSettings);

        public EnableJITCorrectionTask(string name, int runLimit) : base(name, runLimit)
        {
            // Spaces are stripped because the name is the lookup key for UpdateSettingsFromFile,
            // so "Enable JIT Correction" becomes "EnableJITCorrection".
            this.name = name.Replace(" ", "");
        }

        protected override void Execute()
        {
            // Must run before RaiseStartEvent, since the timeout passed there comes from the
            // loaded settings.
            UpdateSettings();
            TimeOut += OnTimeOut;
            RaiseStartEvent(settings.nTimeout);

            // Each key is fetched from Device.Settings by parent and child node with false as the
            // first index, and each value is sent as the string shown.
            var dict = new Dictionary<DurianSetting, string>
            {
                {Device.Settings[false, TouchScreen.ParentNode.haptics, TouchScreen.ChildNode.omniphase_mode],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptics, TouchScreen.ChildNode.controller_id],"6"},
                {Device.Settings[false, TouchScreen.ParentNode.haptics, TouchScreen.ChildNode.global_mode],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptics, TouchScreen.ChildNode.calibration_state],"2"},
                {Device.Settings[false, TouchScreen.ParentNode.haptics, TouchScreen.ChildNode.orientation],"20"},
                {Device.Settings[false, TouchScreen.ParentNode.haptics, TouchScreen.ChildNode.max_amplitude],"100"},
                {Device.Settings[false, TouchScreen.ParentNode.haptics, TouchScreen.ChildNode.global_gain],"60000"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_1, TouchScreen.ChildNode.resonant_gain],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_1, TouchScreen.ChildNode.resonant_trapezoid],"1"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_1, TouchScreen.ChildNode.solidness],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_1, TouchScreen.ChildNode.sharpness],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_1, TouchScreen.ChildNode.impact],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_2, TouchScreen.ChildNode.resonant_gain],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_2, TouchScreen.ChildNode.resonant_trapezoid],"1"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_2, TouchScreen.ChildNode.solidness],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_2, TouchScreen.ChildNode.sharpness],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_2, TouchScreen.ChildNode.impact],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_3, TouchScreen.ChildNode.resonant_gain],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_3, TouchScreen.ChildNode.resonant_trapezoid],"1"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_3, TouchScreen.ChildNode.solidness],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_3, TouchScreen.ChildNode.sharpness],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_3, TouchScreen.ChildNode.impact],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_4, TouchScreen.ChildNode.resonant_gain],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_4, TouchScreen.ChildNode.resonant_trapezoid],"1"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_4, TouchScreen.ChildNode.solidness],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_4, TouchScreen.ChildNode.sharpness],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_4, TouchScreen.ChildNode.impact],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_5, TouchScreen.ChildNode.resonant_gain],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_5, TouchScreen.ChildNode.resonant_trapezoid],"1"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_5, TouchScreen.ChildNode.solidness],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_5, TouchScreen.ChildNode.sharpness],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_5, TouchScreen.ChildNode.impact],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_6, TouchScreen.ChildNode.resonant_gain],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_6, TouchScreen.ChildNode.resonant_trapezoid],"1"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_6, TouchScreen.ChildNode.solidness],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_6, TouchScreen.ChildNode.sharpness],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_actuator_6, TouchScreen.ChildNode.impact],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_jit_sequence_default, TouchScreen.ChildNode.sequence_order],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_jit_sequence_default, TouchScreen.ChildNode.click_force],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_jit_sequence_default, TouchScreen.ChildNode.correction_force_mm],"0"},
                {Device.Settings[false, TouchScreen.ParentNode.haptic_jit_sequence_default, TouchScreen.ChildNode.queue_length],"0"},
            };

            isFinish = false;

            // The handler is hooked and the setting added to the pending list before Set, so an
            // update raised during Set is still caught and removes it.
            foreach (KeyValuePair<DurianSetting, string> pair in dict)
            {
                pair.Key.SettingUpdate += OnSettingUpdate;
                responseList.Add(pair.Key);
                pair.Key.Set(pair.Value);
            }

            isFinish = true;

            // Reached when every setting reported inside its own Set; no later callback will
            // arrive with isFinish true, so completion has to be raised here.
            if (responseList.Count == 0)
            {
                TimeOut -= OnTimeOut;
                RaiseCompletedEvent(TaskResult.PASSED);
            }
        }

        /// <summary>
        /// A setting not in the pending list is ignored, but the handler is still unhooked from it.
        /// The task passes only when this is the last pending setting and Execute has finished its
        /// loop.
        /// </summary>
        private void OnSettingUpdate(DurianSetting setting)
        {
            if (responseList.Contains(setting))
            {
                responseList.Remove(setting);
            }

            setting.SettingUpdate -= OnSettingUpdate;

            if (isFinish && responseList.Count == 0)
            {
                TimeOut -= OnTimeOut;
                RaiseCompletedEvent(TaskResult.PASSED);
            }
        }

        private void UpdateSettings()
        {
            // If the context has no "model" entry or it is not a Model, the as cast gives null and
            // the next line throws.
            var model = Context["model"] as Model;
            ApplicationSetting appSetting = model.AppSettings;
            this.settings = default(EnableJITCorrectionSettings);
            // 10000 ms is the default, kept unless the settings file has an entry for this task
            // name.
            this.settings.nTimeout = 10000;
            // The struct is a value, so the call cannot change this.settings in place; the
            // returned object is cast back and assigned.
            this.settings = (EnableJITCorrectionSettings)TaskCommon.UpdateSettingsFromFile(this.settings, appSetting, Logger, this.name);
        }

        private void OnTimeOut(object sender, EventArgs e)
        {
            // Unhooked first so a later timeout event cannot report a second time; with the
            // default the message reads "10000ms times out".
            TimeOut -= OnTimeOut;
            RaiseCompletedEvent(TaskResult.FAILED, string.Format("{0}ms times out", settings.nTimeout));
        }

        public override void Abort()
        {
            // Reports ABORTED through the same completion call used for pass and fail.
            RaiseCompletedEvent(TaskResult.ABORTED);
        }

        /// <summary>
        /// Per-task settings loaded from the application settings; nTimeout is in milliseconds.
        /// </summary>
        private struct EnableJITCorrectionSettings
        {
            public int nTimeout;
        }
    }

}
