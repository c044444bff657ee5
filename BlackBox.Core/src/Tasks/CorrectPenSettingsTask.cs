/*
 * Writes a boot timeout and, on models 4309 and 4308, a cut-off value to devices with firmware
 * 6.5.14 or a later 6.5 patch. It reports PASSED once every written setting is confirmed, and
 * other firmware passes at once without any write. Confirmations come back through
 * OnSettingUpdate, which empties responseList, and the finish flag holds completion back until
 * both writes are issued. Abort unsubscribes whatever is still pending and reports ABORTED.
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
    public class CorrectPenSettingsTask : AbstractTask
    {
        private bool finish = false;

        List<DurianSetting> responseList = new List<DurianSetting>();

        public CorrectPenSettingsTask(String name, int runLimit) : base(name, runLimit)
        {
            
        }

        protected override void Execute()
        {
            base.RaiseStartEvent(-1);
            this.responseList.Clear();
            finish = false;

            String sFirmware = this.Device.GetFirmwareVersion();
            // GetFirmwareVersion gives major.minor.patch.build: the build number plays no part.
            sFirmware = sFirmware.Substring(0, sFirmware.LastIndexOf('.'));
            int point = sFirmware.LastIndexOf('.');
            string sFirmwarePart1 = sFirmware.Substring(0, point);
            uint nPatchNum = UInt32.Parse(sFirmware.Substring(point + 1));

            // 6.5.14 matches directly and 6.5.20 matches through the patch test; 6.4.30 and 6.6.0
            // go to the else branch.
            if (sFirmware == "6.5.14" || (sFirmwarePart1 == "6.5" && nPatchNum > 14))
            {
                DurianSetting setting1 = this.Device.Settings[false, ParentNode.BOOTM_W_TIMEOUT, ChildNode.BMRD_DCPD_RX1RF_CUTOFF];
                DurianSetting setting2 = this.Device.Settings[false, ParentNode.BOOTM_W_TIMEOUT, ChildNode.BOOTM_W_TIMEOUT_T];

                // Only models 4309 and 4308 get a cut-off written below, so only they wait for its update.
                if (this.Device.ModelNumber == 4309 || this.Device.ModelNumber == 4308)
                {
                    setting1.SettingUpdate += new SettingUpdate(OnSettingUpdate);
                    responseList.Add(setting1);
                }
                setting2.SettingUpdate += new SettingUpdate(OnSettingUpdate);
                responseList.Add(setting2);

                // Any other model gets no cut-off write, which leaves the timeout as the only
                // awaited setting.
                if (this.Device.ModelNumber == 4309)
                    setting1.Set("1.4E+08");
                else if(this.Device.ModelNumber == 4308)
                    setting1.Set("1.9E+08");

                setting2.Set("60");     //Should be '30' - For ET running WhiteBox test, '60' need to be used

                finish = true;

                // True only if every awaited confirmation came back synchronously inside the Set
                // calls.
                if (this.responseList.Count == 0)
                {
                    base.RaiseCompletedEvent(TaskResult.PASSED, null);
                }
            }
            else
            {
                base.RaiseCompletedEvent(TaskResult.PASSED, null);
            }
        }

        private void OnSettingUpdate(DurianSetting setting)
        {
            if (this.responseList.Contains(setting))
            {
                this.responseList.Remove(setting);
            }
            setting.SettingUpdate -= new SettingUpdate(OnSettingUpdate);
            // Both awaited settings are queued before either Set, so the list empties only after
            // every awaited write is confirmed.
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
