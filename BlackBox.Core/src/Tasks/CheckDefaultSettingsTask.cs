/*
 * Checks that the device's current settings match the defaults listed for the model stored in the
 * context under "model". It walks the model's default settings in order and skips entries flagged
 * Variable and entries the device has no setting for. Values are compared as strings. The first
 * mismatch fails the task with the setting name and both values. If nothing mismatches, including
 * when the list is empty, the task passes. The check runs synchronously, with no callback to wait
 * for.
 */
using BlackBox.Core.Settings;
using BlackBox.Core.Tasks;
using Durian.Interop.TouchScreen;
using System;
using System.Linq;

namespace BlackBox.Core.Tasks
{
    public class CheckDefaultSettingsTask : AbstractTask
    {
        public CheckDefaultSettingsTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            Model model = this.Context["model"] as Model;

            this.RaiseStartEvent(-1);

            if (model.DefaultSettings.Count() > 0)
            {
                foreach (XmlSetting defsetting in model.DefaultSettings)
                {
                    if (defsetting.Variable)
                    {
                        continue;
                    }
                    
                    // Looks the setting up by parent and child id; a null result means the device
                    // lacks it, and that default is not checked.
                    DurianSetting setting = this.Device.Settings[false, defsetting.ParentId, defsetting.ChildId];

                    if (setting == null)
                    {
                        continue;
                    }

                    if (setting.Value.ToString() != defsetting.Value.ToString())
                    {
                        // Screen mapping values get a second try: the device value is lowered by
                        // one unless it is already 0 and compared again, so a device value of 3
                        // matches a default of "2".
                        if (setting.ParentId == ParentNode.GET_SCREEN_MAPPING)
                        {
                            ushort uiValue = 0;
                            try
                            {
                                uiValue = Convert.ToUInt16(setting.Value);
                                if (uiValue > 0)
                                {
                                    uiValue--;
                                }
                                if (uiValue.ToString() == defsetting.Value.ToString())
                                {
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A value that can't be converted to ushort is logged, then falls
                                // through and is reported as a mismatch.
                                Logger.Log("CheckDefaultSettingsTask failed to cast {0} = {1} to ushort", setting.Name, setting.Value);
                                Logger.Log(ex.StackTrace);
                            }
                        }

                        this.RaiseCompletedEvent(TaskResult.FAILED,
                            string.Format("CheckDefaultSettingsTask failed because {0}: {1} != {2}",
                                            defsetting.Name, setting.Value, defsetting.Value));
                        return;
                    }

                }
            }

            this.RaiseCompletedEvent(TaskResult.PASSED);

        }

        public override void Abort()
        {
            this.RaiseCompletedEvent(TaskResult.ABORTED);
        }
    }
}
