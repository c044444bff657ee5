/*
 * Writes default settings from the model to the connected device and passes only once the device
 * has acknowledged each write. Execute reads the task's flags, then for each enabled list (model,
 * factory, customer defaults, in that order) LoadSettings subscribes to each target setting,
 * records it in responseList and sets its value. OnSettingUpdate removes each acknowledged
 * setting. The finish flag, set once all writes are issued, lets either Execute or the last
 * callback raise PASSED. responseList also serves as the lock for itself and for finish, and Abort
 * unsubscribes whatever is still pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BlackBox.Core;
using BlackBox.Core.Settings;
using BlackBox.Core.AppSettings;

using Durian.Interop.TouchScreen;
using System.Windows.Forms;

namespace BlackBox.Core.Tasks
{
    #region public class LoadDefaultSettingsTask : AbstractTask
    public class LoadDefaultSettingsTask : AbstractTask
    {
        /// <summary>
        /// Chooses what gets written: bVariableSettings limits writes to settings marked Variable,
        /// and the other three enable the model, factory and customer default lists.
        /// </summary>
        private struct LoadDefaultSettingsSettings
        {
            public bool bVariableSettings;
            public bool bModelDefault;
            public bool bFactoryDefault;
            public bool bCustomerDefault;

            public LoadDefaultSettingsSettings(bool variableSettings, bool modelDefault, bool factoryDefault, bool customerDefault)
            {
                this.bVariableSettings = variableSettings;
                this.bModelDefault = modelDefault;
                this.bFactoryDefault = factoryDefault;
                this.bCustomerDefault = customerDefault;
            }
        }

        /// <summary>
        /// Rebuilt on each Execute by UpdateSettings.
        /// </summary>
        LoadDefaultSettingsSettings settings;
        /// <summary>
        /// Set to true only after every write has been issued, so acknowledgements that arrive
        /// earlier cannot complete the task while writes are still to come. It is read together
        /// with the list under the responseList lock.
        /// </summary>
        bool finish;
        string name;
        /// <summary>
        /// Device settings written but not yet acknowledged; also the lock object guarding this
        /// list and finish.
        /// </summary>
        private List<DurianSetting> responseList = new List<DurianSetting>();

        #region Constructor(s)
        public LoadDefaultSettingsTask(string name, int runLimit)
            : base(name, runLimit)
        {
            // Spaces are stripped because this name is the key passed to
            // TaskCommon.UpdateSettingsFromFile. For example, "Load Defaults" becomes
            // "LoadDefaults".
            this.name = name.Replace(" ", "");
        }
        #endregion

        #region Protected Overrideable AbstractTask Methods
        protected override void Execute()
        {
            Model model = this.Context["model"] as Model;

            UpdateSettings();
            this.RaiseStartEvent(-1);
            //Only load default settings one time and when all settings are handled, finish the task
            responseList.Clear();

            try
            {
                string logMessage = "";
                finish = false;

                // A list that is null or empty is skipped. The first list that fails ends the run
                // with FAILED and its log message; lists written before it are not undone.
                if (settings.bModelDefault && model.DefaultSettings != null && model.DefaultSettings.Any<ISetting>())
                {
                    if (!LoadSettings(model.DefaultSettings, ref logMessage))
                    {
                        this.RaiseCompletedEvent(TaskResult.FAILED, logMessage);
                        return;
                    }
                }
                if (settings.bFactoryDefault && model.FactoryDefaultSettings != null && model.FactoryDefaultSettings.Any<ISetting>())
                {
                    if (!LoadSettings(model.FactoryDefaultSettings, ref logMessage))
                    {
                        this.RaiseCompletedEvent(TaskResult.FAILED, logMessage);
                        return;
                    }
                }
                if (settings.bCustomerDefault && model.CustomerDefaultSettings != null && model.CustomerDefaultSettings.Any<ISetting>())
                {
                    if (!LoadSettings(model.CustomerDefaultSettings, ref logMessage))
                    {
                        this.RaiseCompletedEvent(TaskResult.FAILED, logMessage);
                        return;
                    }
                }
                // If every acknowledgement has already arrived, or nothing was written, the count
                // is zero here and the task passes now; otherwise the last OnSettingUpdate passes
                // it. For example, with two writes and one early reply, the count is 1 here, and
                // the second reply empties the list while finish is true.
                bool done;
                lock (responseList)
                {
                    finish = true;
                    done = responseList.Count == 0;
                }
                if (done)
                {
                    this.RaiseCompletedEvent(TaskResult.PASSED, null);
                }
            }
            catch (InvalidXmlDefaultSettingsException ex)
            {
                Logger.Log("LoadDefaultSettingsTask - {0}", ex.Message);
                this.RaiseCompletedEvent(TaskResult.FAILED, ex.Message);
            }
        }

        /// <summary>
        /// Writes one list. It returns false with logMessage set when a setting has no counterpart
        /// on the device, and the earlier writes of this list stay in place. A name mismatch does
        /// not stop the write. It is logged and shown only once per call, because dialogResult
        /// becomes OK after the first warning and later mismatches skip the block.
        /// </summary>
        private bool LoadSettings(XmlSettingsCollection settingsCollection, ref string logMessage)
        {
            DialogResult dialogResult = DialogResult.None;
            foreach (ISetting setting in settingsCollection)
            {
                // With bVariableSettings off, every setting is written; with it on, only
                // XmlSettings whose Variable is true are written.
                if (!settings.bVariableSettings || (setting as XmlSetting).Variable)
                {
                    DurianSetting targetSetting = Device.Settings[false, setting.ParentId, setting.ChildId];
                    if (targetSetting == null)
                    {
                        logMessage = string.Format("Setting {0}.{1} is not supported", setting.ParentId.ToString(), setting.ChildId.ToString());
                        return false;
                    }
                    if (string.Compare(targetSetting.Name, setting.Name, true) != 0 && dialogResult != DialogResult.OK)
                    {
                        string message = string.Format("LoadDefaultSettingsTask - Settings name from the tree {0} is different from the settings name in the xml file {1}",
                            targetSetting.Name, setting.Name);
                        Logger.Log(message);
                        // Uses the active form as owner, or else a temporary topmost form that is
                        // disposed afterwards. Invoke moves the dialog onto that form's UI thread
                        // when this runs on another thread.
                        Form f = Form.ActiveForm;
                        Form ownedForm = null;
                        if (f == null)
                        {
                            f = ownedForm = new Form() { TopMost = true };
                        }
                        Func<DialogResult> x = () => MessageBox.Show(f, message, "Warning", MessageBoxButtons.OK,MessageBoxIcon.Warning);
                        if (f.InvokeRequired)
                        {
                            dialogResult = (DialogResult)f.Invoke(x);
                        }
                        else
                        {
                            dialogResult = x.Invoke();
                        }
                        if (ownedForm != null)
                        {
                            ownedForm.Dispose();
                        }
                    }
                    if (targetSetting != null)
                    {
                        // The subscription and the list entry both come before Set, so a
                        // SettingUpdate raised during or right after Set finds an entry to remove.
                        targetSetting.SettingUpdate += this.OnSettingUpdate;
                        lock (responseList)
                        {
                            responseList.Add(targetSetting);
                        }
                        targetSetting.Set(setting.Value.ToString());
                    }
                    else
                    {
                        logMessage = "Bad default values";
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Each acknowledgement unsubscribes, so each write expects a single update. Remove returns
        /// false for a setting no longer in the list, so such an update never completes the task.
        /// </summary>
        private void OnSettingUpdate(DurianSetting setting)
        {
            bool done;
            lock (responseList)
            {
                done = responseList.Remove(setting) && finish && responseList.Count == 0;
            }

            setting.SettingUpdate -= this.OnSettingUpdate;

            if (done)
            {
                this.RaiseCompletedEvent(TaskResult.PASSED,null);
            }
        }

        /// <summary>
        /// Unsubscribes from and drops all pending acknowledgements, so no later update can raise
        /// PASSED after ABORTED.
        /// </summary>
        public override void Abort()
        {
            lock (responseList)
            {
                foreach (DurianSetting setting in responseList)
                {
                    setting.SettingUpdate -= this.OnSettingUpdate;
                }

                responseList.Clear();
            }
            this.RaiseCompletedEvent(TaskResult.ABORTED, null);
        }
        #endregion

        /// <summary>
        /// Starts with model and factory defaults on and with variable-only and customer defaults
        /// off. TaskCommon.UpdateSettingsFromFile then may override them from the model's
        /// application settings under this task's space-free name.
        /// </summary>
        private void UpdateSettings()
        {
            ApplicationSetting appSettings = (Context["model"] as Model).AppSettings;
            settings = new LoadDefaultSettingsSettings(false, true, true, false);
            settings = (LoadDefaultSettingsSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, Logger, name);
        }
    }
    #endregion
}
