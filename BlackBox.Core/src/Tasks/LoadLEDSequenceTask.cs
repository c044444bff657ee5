/*
 * Writes a fixed twenty-step LED sequence into a device's settings and passes once every written
 * setting has reported back. The string table is chosen by the camera type the touch screen
 * reports. Execute subscribes to each setting's update event and records the setting in a pending
 * list, and OnSettingUpdate removes entries as they report. The isFinish flag keeps completion
 * from firing before the loop has queued all twenty writes. A timeout, Abort or a missing setting
 * each go through ClearCallbacks before a completion event is raised.
 */
using System;
using System.Collections.Generic;

using BlackBox.Core.AppSettings;
using BlackBox.Core.Settings;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    public class LoadLEDSequenceTask : AbstractTask
    {
        private LoadLEDSequenceTaskSettings settings;
        private String name;

        #region KF Sequence 1
        /// <summary>
        /// Entry b is written to the setting at loop position b in Execute, so the order and the
        /// length of twenty must match that loop; this table is used when the camera type is KF.
        /// </summary>
        private string[] kfSeq1Steps = new string[20] {
            "410015000000308000",
            "010E01000015008000",
            "010000000001000000",
            "010D02000000008000",
            "010000000002000000",
            "013B04000000008000",
            "010000000004000000",
            "013708000000008000",
            "010000000008000000",
            "010C10000000008000",
            "010000000010000000",
            "010C20000000008000",
            "010000000020000000",
            "01002A000000008000",
            "01000003002A000300",
            "0100000C0000030300",
            "8100003000000C0300",
            "810000000000000000",
            "810000000000000000",
            "810000000000000000"
        };
        #endregion KF Sequence 1

        #region P9 Sequence 1
        /// <summary>
        /// Used for every camera type other than KF, with the same position-to-setting mapping as
        /// the KF table.
        /// </summary>
        private string[] p9Seq1Steps = new string[20] {
            "41003F000000308000",
            "01000003003F000300",
            "0100000C0000030300",
            "0100003000000C0300",
            "013E01000000308000",
            "010000000001000000",
            "013D02000000008000",
            "010000000002000000",
            "010000030000000300",
            "013B04000000038000",
            "010000000004000000",
            "013708000000008000",
            "010000000008000000",
            "0100000C0000000300",
            "012F100000000C8000",
            "010000000010000000",
            "011F20000000008000",
            "010000000020000000",
            "810000300000000300",
            "810000000000000000"
        };
        #endregion P9 Sequence 1

        /// <summary>
        /// Load Execution Sequence 1 according to touch screen camera type
        /// KF - "410015000000308000" to Execute Sequence #1
        /// P9 - "41003F000000308000" to Execute Sequence #1
        /// </summary>
        public LoadLEDSequenceTask(String name, int runLimit) : base(name, runLimit)
        {
            // The space-free name is the key used to look up this task's values in the settings
            // file.
            this.name = name.Replace(" ", "");
        }
        
        /// <summary>
        /// Settings written but not yet reported back.
        /// </summary>
        private List<DurianSetting> responseList = new List<DurianSetting>();
        /// <summary>
        /// Stays false while Execute is still queuing writes, so an update arriving mid-loop cannot
        /// empty the list and complete the task early.
        /// </summary>
        private bool isFinish = false;
        protected override void Execute()
        {
            // Reset so a rerun of the task starts with no stale pending entries.
            responseList.Clear();
            isFinish = false;
            TimeOut += new EventHandler(OnTimeOut);
            UpdateSettings();
            // The timeout is 5000 ms unless the settings file supplies another value.
            RaiseStartEvent(settings.nTimeout);
            CameraType ct = (CameraType)TouchScreenInterop.NW_GetCameraType(Device.Id);
            ParentNode parent = ParentNode.P_ZGP_CMD;
            for (byte b = 0; b < 20; b++)
            {
                ChildNode child;
                // Positions 0 to 15 add b to P_ZGP_CMD_LED1_SET_MASK, and 16 to 19 add b - 16 to
                // P_ZGP_CMD_LED1_STATUS; for example, b = 17 gives P_ZGP_CMD_LED1_STATUS + 1.
                if (b < 16)
                    child = (ChildNode)(ChildNode.P_ZGP_CMD_LED1_SET_MASK + b);
                else
                    child = (ChildNode)(ChildNode.P_ZGP_CMD_LED1_STATUS + b - 16);
                DurianSetting setting = Device.Settings[false, parent, child];
                if (setting == null)
                {
                    // Writes already sent stay sent, but their callbacks are dropped before
                    // failing.
                    ClearCallbacks();
                    RaiseCompletedEvent(TaskResult.FAILED, string.Format("Invalid setting with parent {0} and child {1}", parent, child));
                    return;
                }
                else
                {
                    String newValue = ct == CameraType.KF ? kfSeq1Steps[b] : p9Seq1Steps[b];
                    Logger.Log("LoadLEDSequenceTask - set {0}.{1} to {2}", parent, child, newValue);
                    // Subscribing and listing before Set means an update raised during Set still
                    // finds the setting pending.
                    setting.SettingUpdate += new SettingUpdate(OnSettingUpdate);
                    responseList.Add(setting);
                    setting.Set(newValue);
                }
            }
            isFinish = true;

            // Handles the case where every update arrived while isFinish was false, since those
            // handlers removed entries but could not complete.
            if (responseList.Count == 0)
            {
                TimeOut -= new EventHandler(OnTimeOut);
                RaiseCompletedEvent(TaskResult.PASSED);
            }
        }

        private void OnSettingUpdate(DurianSetting setting)
        {
            // An update for a setting no longer pending only unsubscribes.
            if (responseList.Contains(setting))
                responseList.Remove(setting);
            setting.SettingUpdate -= new SettingUpdate(OnSettingUpdate);
            if (isFinish && responseList.Count == 0)
            {
                TimeOut -= new EventHandler(OnTimeOut);
                RaiseCompletedEvent(TaskResult.PASSED);
            }
        }

        public override void Abort()
        {
            ClearCallbacks();
            RaiseCompletedEvent(TaskResult.ABORTED);
        }

        private void UpdateSettings()
        {
            // Expects Context to hold a Model under "model".
            Model model = Context["model"] as Model;
            ApplicationSetting appSettings = model.AppSettings;
            settings = new LoadLEDSequenceTaskSettings();
            settings.nTimeout = 5000;
            // Values from the file may replace the 5000 ms default set just above.
            settings = (LoadLEDSequenceTaskSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, Logger, name);
        }

        private void OnTimeOut(Object sender, EventArgs e)
        {
            ClearCallbacks();
            RaiseCompletedEvent(TaskResult.FAILED, String.Format("{0}ms times out", settings.nTimeout));
        }

        /// <summary>
        /// Unhooks every pending setting and the timeout so no late update or timer event can raise
        /// a second completion.
        /// </summary>
        private void ClearCallbacks()
        {
            foreach (DurianSetting setting in responseList)
                setting.SettingUpdate -= new SettingUpdate(OnSettingUpdate);
            responseList.Clear();
            TimeOut -= new EventHandler(OnTimeOut);
        }

        private struct LoadLEDSequenceTaskSettings
        {
            public int nTimeout;
        }
    }
}
