/*
 * Resets a chosen group of device settings to their ROM values and completes once the device has
 * answered every change that was requested. Execute reads the supported-features level and the
 * camera count, and picks a list of setting ids for that protocol generation. It then compares
 * each setting's current and ROM value and sends a request only for the ones that differ. Each
 * changed setting is added to responseList and subscribed to OnSettingUpdate, which removes it on
 * reply; the task passes when the list empties after all requests are out. If nothing differs it
 * passes at once, and unsupported combinations fail with a message box.
 */
using System;
using System.Windows.Forms;
using BlackBox.Core.Settings;
using Durian.Interop.TouchScreen;
using System.Collections.Generic;

namespace BlackBox.Core.Tasks
{
    /// <summary>
    /// Task to reset all settings to ThreadXRom values
    /// </summary>
    public class ResetSettingsTask : AbstractTask
    {
        /// <summary>
        /// Settings whose request is still waiting for its SettingUpdate reply; replies and Abort
        /// empty it.
        /// </summary>
        List<DurianSetting> responseList = new List<DurianSetting>();
        /// <summary>
        /// Stays false while requests are still being sent, so early replies cannot complete the
        /// task before the loop ends.
        /// </summary>
        bool finish;

        public ResetSettingsTask(string name, int runLimit)
            : base(name, runLimit)
        {
          
        }

        protected override void Execute()
        {
            RaiseStartEvent(-1);
            List<DurianSettingId> list = new List<DurianSettingId>();
            responseList.Clear();
            finish = false;

            // Make sure we use the right set of commands if camera channel support is available or not
            uint featuresAvailable;
            // If this query returns false, no branch runs, the list stays empty and the task
            // passes below without touching any setting.
            if (TouchScreenInterop.NW_GetSetting32(Device.Id, false, ParentNode.id_ADCC_Supported_Features, ChildNode.id_ADCC_Supported_Features,
                out featuresAvailable))
            {
                uint nNumberOfCameras = TouchScreenInterop.NW_GetNumberOfCameras(Device.Id);
                // Newest layout: per-camera nodes, host ADCC settings and scratch slots. A level 7
                // device with exactly 4 cameras takes the next branch, not this one.
                if ((featuresAvailable >= 7) && (nNumberOfCameras > 4))
                {
                    // Fourteen settings per camera, so six cameras give 84 ids; with the 8 host
                    // and 20 scratch ids below, the list holds 112.
                    for (uint i = 0; i < nNumberOfCameras; ++i)
                    {
                        ParentNode nCurrentCameraNode = TouchScreenInterop.NW_GetCameraParentNode(i);
                        list.Add(new DurianSettingId(Device.Id, false, nCurrentCameraNode, ChildNode.id_ToMindTime));
                        list.Add(new DurianSettingId(Device.Id, false, nCurrentCameraNode, ChildNode.id_ImmatThreshMin));
                        list.Add(new DurianSettingId(Device.Id, false, nCurrentCameraNode, ChildNode.id_ImmatThreshMax));
                        list.Add(new DurianSettingId(Device.Id, false, nCurrentCameraNode, ChildNode.id_BBFixedBrightness));
                        list.Add(new DurianSettingId(Device.Id, false, nCurrentCameraNode, ChildNode.id_BBAutoTargetBrightness));
                        list.Add(new DurianSettingId(Device.Id, false, nCurrentCameraNode, ChildNode.id_BBMaxSearchSpeed));
                        list.Add(new DurianSettingId(Device.Id, false, nCurrentCameraNode, ChildNode.id_TrackingAlgoEnable));
                        list.Add(new DurianSettingId(Device.Id, false, nCurrentCameraNode, ChildNode.id_TrackingFlickRejectionTime));
                        list.Add(new DurianSettingId(Device.Id, false, nCurrentCameraNode, ChildNode.id_TrackingMergeTime));
                        list.Add(new DurianSettingId(Device.Id, false, nCurrentCameraNode, ChildNode.id_TrackingMaxFlickDistance));
                        list.Add(new DurianSettingId(Device.Id, false, nCurrentCameraNode, ChildNode.id_TrackingMinDistance));
                        list.Add(new DurianSettingId(Device.Id, false, nCurrentCameraNode, ChildNode.id_CamNDQuality));
                        list.Add(new DurianSettingId(Device.Id, false, nCurrentCameraNode, ChildNode.id_CamNDOutThresh));
                        list.Add(new DurianSettingId(Device.Id, false, nCurrentCameraNode, ChildNode.id_CamBBImmatExposureTime));
                    }

                    // Commands for HOST settings
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_ADCC, ChildNode.id_ADCC_Sensor_Offset_X));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_ADCC, ChildNode.id_ADCC_Sensor_Offset_Y));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_ADCC, ChildNode.id_ADCC_Sensor_Scale_X));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_ADCC, ChildNode.id_ADCC_Sensor_Scale_Y));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_ADCC, ChildNode.id_ADCC_Sensor_Priority_Thresh));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_ADCC, ChildNode.id_ADCC_Add_Outlier_Distance));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_ADCC, ChildNode.id_ADCC_Add_Outlier_To_Sensor_Distance));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_ADCC, ChildNode.id_ADCC_Calib_Accept_Criteria));

                    // Twenty scratch children in two runs: i from 0 to 15 maps to 142 to 157, and
                    // i from 16 to 19 maps to 174 to 177.
                    for (byte i = 0; i < 20; i++)
                    {
                        if (i < 16)
                        {
                            list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_BBScratch, (ChildNode)(142 + i)));
                        }
                        else
                        {
                            list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_BBScratch, (ChildNode)(174 + (i - 16))));
                        }
                    }
                }
                else if ((featuresAvailable >= 6) && (nNumberOfCameras == 4))
                {
                    // Four brightness parent nodes times four children give 16 ids; a level 6
                    // device needs exactly 4 cameras to get here.
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessY, ChildNode.id_ToMindTime));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessCb, ChildNode.id_ToMindTime));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessCr, ChildNode.id_ToMindTime));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessMosaic, ChildNode.id_ToMindTime));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessY, ChildNode.id_ImmatThreshMin));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessCb, ChildNode.id_ImmatThreshMin));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessCr, ChildNode.id_ImmatThreshMin));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessMosaic, ChildNode.id_ImmatThreshMin));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessY, ChildNode.id_ImmatThreshMax));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessCb, ChildNode.id_ImmatThreshMax));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessCr, ChildNode.id_ImmatThreshMax));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessMosaic, ChildNode.id_ImmatThreshMax));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessY, ChildNode.id_BBFixedBrightness));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessCb, ChildNode.id_BBFixedBrightness));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessCr, ChildNode.id_BBFixedBrightness));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessMosaic, ChildNode.id_BBFixedBrightness));
                }
                else if (featuresAvailable == 5)
                {
                    // Older layout of 21 ids: six children on two brightness nodes, the onboard
                    // processing flag and the eight host ADCC settings.
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessY, ChildNode.id_BBBrightness));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessCb, ChildNode.id_BBBrightness));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessY, ChildNode.id_ImmatThreshMin));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessCb, ChildNode.id_ImmatThreshMin));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessY, ChildNode.id_ImmatThreshMax));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessCb, ChildNode.id_ImmatThreshMax));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessY, ChildNode.id_TrackingEnable));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessCb, ChildNode.id_TrackingEnable));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessY, ChildNode.id_BBFixedBrightness));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessCb, ChildNode.id_BBFixedBrightness));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessY, ChildNode.id_TrackingTime));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_CamBrightnessCb, ChildNode.id_TrackingTime));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.ID_DURIAN, ChildNode.id_Onboard_Processing));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_ADCC, ChildNode.id_ADCC_Sensor_Offset_X));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_ADCC, ChildNode.id_ADCC_Sensor_Offset_Y));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_ADCC, ChildNode.id_ADCC_Sensor_Scale_X));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_ADCC, ChildNode.id_ADCC_Sensor_Scale_Y));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_ADCC, ChildNode.id_ADCC_Sensor_Priority_Thresh));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_ADCC, ChildNode.id_ADCC_Add_Outlier_Distance));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_ADCC, ChildNode.id_ADCC_Add_Outlier_To_Sensor_Distance));
                    list.Add(new DurianSettingId(Device.Id, false, ParentNode.id_ADCC, ChildNode.id_ADCC_Calib_Accept_Criteria));
                }
                else
                {
                    // Reached by any other combination, for example level 6 with 5 cameras or
                    // level 7 with 3 cameras; the message box blocks this thread until it is
                    // closed, then the task fails.
                    MessageBox.Show("The Function has not been implemented for this version of protocol.");
                    RaiseCompletedEvent(TaskResult.FAILED, "Function is not implemented for this version of protocol.");
                    return;
                }
            }

            DurianSetting setting;
            foreach(DurianSettingId varId in list)
            {
                // Values are compared as strings, so only settings whose text form differs from
                // the ROM value get a request.
                setting = Device.Settings[varId];

                if (setting.Value.ToString() != setting.RomValue.ToString())
                {
                    // The onboard processing flag is never undone as a whole: its 0x80 bit keeps
                    // the current value and the other bits come from ROM.
                    if (varId.parentId == ParentNode.ID_DURIAN && varId.childId == ChildNode.id_Onboard_Processing && varId.isDriver == false)
                    {
                        // Only Least Significant 16 bits is controlled by Flash
                        if ((Convert.ToUInt32(setting.RomValue) ^ Convert.ToUInt32(setting.Value)) != 0x80)
                        {
                            // Subscribe and register before Set, so the reply to this request
                            // finds the setting in the list.
                            setting.SettingUpdate += OnSettingUpdate;
                            responseList.Add(setting);
                            // Example: ROM 0x05 and current 0x8F differ by 0x8A, so the request
                            // sends (0x05 & ~0x80) | (0x80 & 0x8F) = 0x85. If the two differ only
                            // in 0x80, nothing is sent and the setting is not tracked.
                            setting.Set(((Convert.ToUInt32(setting.RomValue) & ~0x80u) | (0x80u & Convert.ToUInt32(setting.Value))).ToString());
                        }
                    }
                    else
                    {
                        responseList.Add(setting);
                        setting.SettingUpdate += OnSettingUpdate;
                        // Every other differing setting is reset through Undo and tracked the same
                        // way.
                        setting.Undo();
                    }
                }
            }

            // Completed if list is empty
            if (responseList.Count == 0)
            {
                // The list is empty here either because nothing differed or because every reply
                // already came in during the loop, while finish was still false; in both cases no
                // later reply will complete the task, so it completes here.
                RaiseCompletedEvent(TaskResult.PASSED, null);
            }
            else
            {
                // mark this as loading complete status
                finish = true;
            }

        }

        void OnSettingUpdate(DurianSetting setting)
        {
            // A reply for a setting that is not in the list only unsubscribes.
            if (responseList.Contains(setting))
            {
                responseList.Remove(setting);
            }
            // Unsubscribe after the first reply so that later updates of the same setting do not
            // reach this task.
            setting.SettingUpdate -= OnSettingUpdate;

            // Completion needs both conditions: while finish is false the loop is still sending
            // requests, and Execute itself reports the case where the list empties before that.
            if (finish && responseList.Count == 0)
            {
                RaiseCompletedEvent(TaskResult.PASSED, null);
            }
        }

        public override void Abort()
        {
            // Detach every outstanding handler first, so a reply that arrives after the abort
            // cannot raise a second completion.
            foreach (DurianSetting setting in responseList)
            {
                setting.SettingUpdate -= OnSettingUpdate;
            }
            responseList.Clear();
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }
    }
}
