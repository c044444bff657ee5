/*
 * Copies the model's default calibration-point settings onto the device and completes once every
 * write has been confirmed. Execute writes each default whose parent node is QA_DURIAN_PARAM
 * through the device's DurianSetting and tracks it in responseList. OnSettingUpdate removes each
 * confirmed setting. The finish flag lets the task pass only after the loop has issued every write
 * and the list is empty.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using BlackBox.Core.Settings;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Drawing.Imaging;
using Durian.Interop.TouchScreen;
using System.Timers;

#endregion

namespace BlackBox.Core.Tasks
{
    public class CopyNew54XXXCalibrationPointsTask : AbstractTask
    {

        /// <summary>
        /// Set once every write has been issued, or the run has failed, so confirmations arriving
        /// mid-loop cannot complete the task early.
        /// </summary>
        bool finish;

        List<DurianSetting> responseList = new List<DurianSetting>();

        public CopyNew54XXXCalibrationPointsTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            Model model = (Context["model"] as Model);

            RaiseStartEvent(-1);

            // clear previous responses
            responseList.Clear();
            finish = false;

            // check if there are any default settings
            if (model.DefaultSettings.Any())
            {
                foreach (ISetting defaultSetting in model.DefaultSettings)
                {
                    // only update calibration points settings
                    if (defaultSetting.ParentId == ParentNode.QA_DURIAN_PARAM)
                    {
                        // A null lookup means the device has no such setting; writes already
                        // issued are abandoned and the task fails.
                        DurianSetting ds = Device.Settings[false, defaultSetting.ParentId, defaultSetting.ChildId];
                        if (ds != null)
                        {
                            responseList.Add(ds);
                            // The handler is attached before Set, so a confirmation raised during
                            // Set is still seen.
                            ds.SettingUpdate += OnSettingUpdate;
                            ds.Set(defaultSetting.Value.ToString());
                        }
                        else
                        {
                             foreach (DurianSetting pending in responseList)
                             {
                                 pending.SettingUpdate -= OnSettingUpdate;
                             }
                             responseList.Clear();
                             RaiseCompletedEvent(TaskResult.FAILED, 
                                 String.Format("Bad default values"));
                             finish = true;
                            return;
                        }
                    }
                }
                finish = true;
                // Covers two cases: there were no calibration defaults, or every write was
                // confirmed during the loop. Otherwise the last OnSettingUpdate completes the
                // task.
                if (responseList.Count == 0)
                {
                    RaiseCompletedEvent(TaskResult.PASSED, null);
                }
            }
            else
            {
                this.RaiseCompletedEvent(TaskResult.PASSED, null);
            }
        }

        void OnSettingUpdate(DurianSetting setting)
        {
            if (responseList.Contains(setting))
            {
                responseList.Remove(setting);
            }
            // The handler is detached on every update, so each setting confirms at most once per
            // run.
            setting.SettingUpdate -= OnSettingUpdate;
             // If the list has been populated and the final has return, complete the task
             if (finish && responseList.Count == 0)
                {
                    // For example, with three writes of which two are confirmed in the loop, the
                    // third confirmation empties the list while finish is set, and the task
                    // passes.
                    RaiseCompletedEvent(TaskResult.PASSED, null);
                }
        }

        public override void Abort()
        {
            foreach (DurianSetting ds in responseList)
            {
                ds.SettingUpdate -= OnSettingUpdate;
            }
            responseList.Clear();
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }
    } 
}
