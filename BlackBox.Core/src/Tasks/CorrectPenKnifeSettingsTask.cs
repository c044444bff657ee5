/*
 * Writes a fixed set of waveform, accessory-type and boot timeout values to the device and reports
 * PASSED once every write whose setting exists has been confirmed. Execute issues each write
 * through SetDurianSettings. That method subscribes OnSettingUpdate and adds the setting to
 * responseList before writing it, and OnSettingUpdate drains the list as confirmations arrive. The
 * finish flag, shared by both paths, holds completion back until every write has been issued.
 * Abort drops the pending subscriptions and reports ABORTED.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Management;
using System.Windows;
using System.Windows.Forms;
using BlackBox.Core.Settings;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    public class CorrectPenKnifeSettingsTask : AbstractTask
    {
        /// <summary>
        /// Set only after the last write is issued, so a confirmation that briefly empties the list
        /// mid-loop cannot end the task early.
        /// </summary>
        private bool finish = false;

        /// <summary>
        /// Settings written but not yet confirmed; an empty list with finish set means the task is
        /// done.
        /// </summary>
        List<DurianSetting> responseList = new List<DurianSetting>();

        public CorrectPenKnifeSettingsTask(String name, int runLimit) : base(name, runLimit)
        {
            
        }

        protected override void Execute()
        {
            base.RaiseStartEvent(-1);
            // Reset so that state left by an earlier run or an abort does not carry over.
            this.responseList.Clear();
            finish = false;

            Dictionary<DurianSettingId, string> dic = new Dictionary<DurianSettingId, string>
            {
               {new DurianSettingId(this.Device.Id, false, ParentNode.PEN_WAVEFORM, ChildNode.PEN_0KEY), "0"},
               {new DurianSettingId(this.Device.Id, false, ParentNode.PEN_WAVEFORM, ChildNode.PEN_1KEY), "1"},

               {new DurianSettingId(this.Device.Id, false, ParentNode.KNIFE_WAVEFORM, ChildNode.PEN_0KEY), "0"},
               {new DurianSettingId(this.Device.Id, false, ParentNode.KNIFE_WAVEFORM, ChildNode.PEN_1KEY), "1"},

               {new DurianSettingId(this.Device.Id, false, ParentNode.ERASER_WAVEFORM, ChildNode.PEN_0KEY), "0"},
               {new DurianSettingId(this.Device.Id, false, ParentNode.ERASER_WAVEFORM, ChildNode.PEN_1KEY), "1"},

               {new DurianSettingId(this.Device.Id, false, ParentNode.SELECTOR_WAVEFORM, ChildNode.PEN_0KEY), "0"},
               {new DurianSettingId(this.Device.Id, false, ParentNode.SELECTOR_WAVEFORM, ChildNode.PEN_1KEY), "1"},

               {new DurianSettingId(this.Device.Id, false, ParentNode.ACCESSORY_TYPE, ChildNode.PEN_WAVEFORM), "0"},
               {new DurianSettingId(this.Device.Id, false, ParentNode.ACCESSORY_TYPE, ChildNode.KNIFE_WAVEFORM), "1"},

               {new DurianSettingId(this.Device.Id, false, ParentNode.BOOTM_W_TIMEOUT, ChildNode.BOOTM_W_TIMEOUT_T), "60"}, //Should be '30' - For ET running WhiteBox test, '60' need to be used
            };

            foreach (KeyValuePair<DurianSettingId, string> item in dic)
            {
                this.SetDurianSettings(item);
            }

            finish = true;
            // The list is empty here when every confirmation already arrived during the writes, or
            // when no setting exists in the firmware; no later OnSettingUpdate call would complete
            // the task then.
            if (this.responseList.Count == 0)
            {
                base.RaiseCompletedEvent(TaskResult.PASSED, null);
            }
        }

        private void SetDurianSettings(KeyValuePair<DurianSettingId, string> setting)
        {
            // A null lookup means the firmware lacks this setting; it is logged and skipped, so it
            // neither blocks nor fails the task.
            DurianSetting ds = this.Device.Settings[setting.Key];
            if (ds == null)
            {
                this.Logger.Log("CorrectPenKnifeSettingsTask - setting {0} does not exist in firmware version {1}", setting.Key, this.Device.GetFirmwareVersion());
                return;
            }
            // Subscribed and queued before Set, so a confirmation raised during Set itself is
            // still seen.
            ds.SettingUpdate += new SettingUpdate(OnSettingUpdate);
            this.responseList.Add(ds);
            ds.Set(setting.Value);
        }

        private void OnSettingUpdate(DurianSetting setting)
        {
            if (this.responseList.Contains(setting))
            {
                this.responseList.Remove(setting);
            }
            // Each setting is awaited once; unsubscribing keeps later updates on the same setting
            // from coming back here.
            setting.SettingUpdate -= new SettingUpdate(OnSettingUpdate);
            if (finish == true && this.responseList.Count == 0)
            {
                base.RaiseCompletedEvent(TaskResult.PASSED, null);
            }
        }

        #region ITask Members

        public override void Abort()
        {
            foreach (DurianSetting setting in this.responseList)
            {
                setting.SettingUpdate -= new SettingUpdate(OnSettingUpdate);
            }
            this.responseList.Clear();
            base.RaiseCompletedEvent(TaskResult.ABORTED, null);
        }

        #endregion
    }
}
