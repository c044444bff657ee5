/*
 * Turns off bulk mode on the device and reports the result as a task outcome. Execute reads the
 * current bulk flag through the touch-screen interop and records the first value seen in the
 * shared Context. If bulk is on, it registers a parameter-data callback and asks the device to
 * switch bulk off. The outcome then arrives asynchronously: OnParameterData reports the device's
 * reply, TimerEventProcessor fails the task if the configured timeout elapses first, and Abort
 * cancels. The paths that complete the task unregister the callback.
 */
using System;
using System.Linq;
using BlackBox.Core.Tasks;
using Durian.Interop.TouchScreen;
using System.Windows.Forms;
using System.Runtime;
using System.Runtime.InteropServices;

namespace BlackBox.Core.Tasks
{
    public class BulkOffTask : AbstractTask
    {

        private BulkOffSettings settings;
        private string name;
        /// <summary>
        /// Holds the delegate handed to native code, so the same instance can be unregistered later
        /// and stays referenced while the device may still call it.
        /// </summary>
        private ParameterDataCallback OnParameterDataCallback;
        /// <summary>
        /// Started only when a non-zero timeout is configured; its Tick ends the task as a
        /// time-out.
        /// </summary>
        private Timer timer = new Timer();

        public BulkOffTask(string name, int runLimit) : base(name, runLimit)
        {
            // Spaces are removed so the name matches its settings section key, e.g. "Bulk Off"
            // becomes "BulkOff".
            this.name = name.Replace(" ", "");
            timer.Tick += new System.EventHandler(TimerEventProcessor);
        }

        protected override void Execute()
        {
            // get settings
            UpdateSettings();

            RaiseStartEvent(-1);

            bool bulkOn = false;
            if (TouchScreenInterop.NW_GetBulk(Device.Id, ref bulkOn))
            {
                // Only the first run stores the original flag; a later run would otherwise
                // overwrite it with the value this task has already switched off.
                if (Context["originalBulk"] == null)
                {
                    Context["originalBulk"] = bulkOn;
                }
            }
            else
            {
                RaiseCompletedEvent(TaskResult.FAILED, "Unable to read bulk mode");
                return;
            }

            if (bulkOn)
            {
                // A timeout of 0 leaves the timer off, so the first BULK reply decides pass or
                // fail.
                if (settings.nTimeout != 0)
                {
                    timer.Interval = settings.nTimeout;
                    timer.Start();
                }
                // The callback is registered before NW_SetBulk so the reply to the set is not
                // missed.
                OnParameterDataCallback += OnParameterData;
                TouchScreenInterop.NW_AddParameterDataCallback(Device.Id, OnParameterDataCallback);
                TouchScreenInterop.NW_SetBulk(Device.Id, false);
            }
            else
            {
                // Bulk mode is already off, so there is nothing to change and the task passes at
                // once.
                RaiseCompletedEvent(TaskResult.PASSED, null);
            }
        }
        private void OnParameterData(uint deviceId, Parameter p_eParameter,
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] p_pData,
        uint p_nSize, uint p_eError)
        {
            if (deviceId == Device.Id && p_eParameter == Parameter.BULK)
            {
                // With a timer running, a reply that is not a clean 0 is only logged and the task
                // keeps waiting for a later reply or the timer; without a timer, the first reply
                // is final.
                if (settings.nTimeout != 0)
                {
                    // Success means no error and a first data byte of 0, i.e. bulk off; a null or
                    // empty buffer never counts as off.
                    if (p_eError == 0 && p_pData != null && p_pData.Length > 0 && p_pData[0]==0)
                    {
                        timer.Stop();
                        TouchScreenInterop.NW_RemoveParameterDataCallback(Device.Id, OnParameterDataCallback);
                        OnParameterDataCallback -= OnParameterData;
                        RaiseCompletedEvent(TaskResult.PASSED, null);
                    }
                    else
                    {
                        Logger.Log(String.Format("OnParameterData: Error {0}, Bulk mode {1}", p_eError, (p_pData != null && p_pData.Length > 0) ? p_pData[0].ToString() : "none"));
                    }
                }
                else
                {
                    TouchScreenInterop.NW_RemoveParameterDataCallback(Device.Id, OnParameterDataCallback);
                    OnParameterDataCallback -= OnParameterData;
                    if (p_eError == 0 && p_pData != null && p_pData.Length > 0 && p_pData[0] == 0)
                    {
                        RaiseCompletedEvent(TaskResult.PASSED, null);
                    }
                    else
                    {
                        RaiseCompletedEvent(TaskResult.FAILED, 
                            String.Format("Error {0}, Bulk mode {1}", p_eError, (p_pData != null && p_pData.Length > 0) ? p_pData[0].ToString() : "none"));
                    }
                }
            }
        }

        public override void Abort()
        {
            timer.Stop();
            TouchScreenInterop.NW_RemoveParameterDataCallback(Device.Id, OnParameterDataCallback);
            OnParameterDataCallback -= OnParameterData;
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }

        private void UpdateSettings()
        {
            BlackBox.Core.AppSettings.ApplicationSetting appSettings =
                (Context["model"] as Model).AppSettings;

            // The timeout defaults to 10000 ms; a value in the named settings section replaces it,
            // and a configured 0 turns the timer off.
            settings = new BulkOffSettings();
            // Default values
            settings.nTimeout = 10000;
            // read settings from App.config
            settings = (BulkOffSettings)TaskCommon.UpdateSettingsFromFile(
                settings, appSettings, Logger, name);
        }

        private void TimerEventProcessor(Object semder, EventArgs args)
        {
            timer.Stop();
            TouchScreenInterop.NW_RemoveParameterDataCallback(Device.Id, OnParameterDataCallback);
            OnParameterDataCallback -= OnParameterData;
            // The message carries the configured value, e.g. "10000ms Time-Out" with the default.
            RaiseCompletedEvent(TaskResult.FAILED, 
                String.Format("{0}ms Time-Out", settings.nTimeout));
        }

        private struct BulkOffSettings
        {
            public int nTimeout;
        };


    }
}
