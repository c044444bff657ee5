/*
 * Turns on waveform processing for the device and reports PASSED once the device confirms the
 * mode, or FAILED on an error reply or time-out. Execute loads the time-out from the model's
 * application settings, records the original mode in Context, registers OnParameterData with the
 * interop layer and then requests the change. OnParameterData, TimerEventProcessor and Abort each
 * end the wait by unregistering the callback. With a non-zero time-out only a success reply or the
 * timer ends it, while a zero time-out lets the first reply decide.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using Ionic.Zip;
using Durian.Interop.TouchScreen;
using BlackBox.Core.AppSettings;

namespace BlackBox.Core.Tasks
{
    public class ProcessWaveformOnTask : AbstractTask
    {
        private struct ProcessWaveformOnSettings
        {
            public int nTimeout;
        }
        private ProcessWaveformOnTask.ProcessWaveformOnSettings settings;
        private string name;
        /// <summary>
        /// Holds the delegate handed to native code, keeping it referenced while it is registered
        /// and giving the same instance to the remove calls.
        /// </summary>
        private ParameterDataCallback OnParameterDataCallback;
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        public ProcessWaveformOnTask(String name, int runLimit) : base(name, runLimit)
        {
            // Spaces are removed so that the name can serve as the settings key in UpdateSettings.
            this.name = name.Replace(" ", "");
            timer.Tick += new EventHandler(TimerEventProcessor);
        }

        protected override void Execute()
        {
            this.UpdateSettings();
            base.RaiseStartEvent(-1);
            
            bool bProcessWaveform = false;
            // If the query fails, bProcessWaveform stays false, so the task still tries to enable
            // the mode and records no original value.
            if (TouchScreenInterop.NW_GetProcessWaveform(this.Device.Id, ref bProcessWaveform))
            {
                if (Context["originalProcessWaveform"] == null)
                    Context["originalProcessWaveform"] = bProcessWaveform;
            }

            if (bProcessWaveform == false)
            {
                // A time-out of 0 starts no timer and waits on the first reply alone.
                if (settings.nTimeout != 0)
                {
                    timer.Interval = settings.nTimeout;
                    timer.Start();
                }

                OnParameterDataCallback += new ParameterDataCallback(OnParameterData);
                // Registered before NW_SetProcessWaveform so the reply to that call reaches
                // OnParameterData.
                TouchScreenInterop.NW_AddParameterDataCallback(Device.Id, OnParameterDataCallback);
                TouchScreenInterop.NW_SetProcessWaveform(Device.Id, true);
            }
            else
            {
                base.RaiseCompletedEvent(TaskResult.PASSED, null);
            }
        }

        /// <summary>
        /// SizeParamIndex = 3 makes the marshaller size p_pData from p_nSize.
        /// </summary>
        private void OnParameterData(uint deviceId, Parameter p_eParameter, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] p_pData, uint p_nSize, uint p_eError)
        {
            if (deviceId != Device.Id) return;

            if (p_eParameter == Parameter.PROCESS_WAVEFORM)
            {
                if (settings.nTimeout != 0)
                {
                    // A reply counts as success only with error 0 and a first data byte of 1;
                    // anything else is logged and the wait goes on until the timer fires.
                    if( p_eError == 0 && p_pData != null && p_pData.Length > 0 && p_pData[0] == 1)
                    {
                        timer.Stop();

                        TouchScreenInterop.NW_RemoveParameterDataCallback(Device.Id, OnParameterDataCallback);
                        OnParameterDataCallback -= new ParameterDataCallback(OnParameterData);

                        base.RaiseCompletedEvent(TaskResult.PASSED, null);
                    }
                    else
                    {
                        Logger.Log(String.Format("OnParameterData: Error {0}, ProcessWaveform mode {1}", p_eError, (p_pData != null && p_pData.Length > 0) ? p_pData[0].ToString() : "none"));
                    }
                }
                else
                {
                    TouchScreenInterop.NW_RemoveParameterDataCallback(Device.Id, OnParameterDataCallback);
                    OnParameterDataCallback -= new ParameterDataCallback(OnParameterData);

                    if (p_eError == 0 && p_pData != null && p_pData.Length > 0 && p_pData[0] == 1)
                        base.RaiseCompletedEvent(TaskResult.PASSED, null);
                    else
                        base.RaiseCompletedEvent(TaskResult.FAILED, String.Format("Error {0}, ProcessWaveform mode {1}", p_eError, (p_pData != null && p_pData.Length > 0) ? p_pData[0].ToString() : "none"));
                }
            }
        }

        #region ITask Members

        public override void Abort()
        {
            timer.Stop();
            TouchScreenInterop.NW_RemoveParameterDataCallback(Device.Id, OnParameterDataCallback);
            OnParameterDataCallback -= new ParameterDataCallback(OnParameterData);
            base.RaiseCompletedEvent(TaskResult.ABORTED, null);
        }

        #endregion

        private void UpdateSettings()
        {
            ApplicationSetting setting = (Context["model"] as Model).AppSettings;

            settings = new ProcessWaveformOnSettings();
            settings.nTimeout = 10000;
            // Starts from a 10000 ms default, which a value in the settings section keyed by name
            // can replace.
            settings = (ProcessWaveformOnSettings)TaskCommon.UpdateSettingsFromFile(settings, setting, Logger, name);
        }

        private void TimerEventProcessor(Object semder, EventArgs args)
        {
            // Stopped first so the tick fires once; with the default, the failure message reads
            // "10000ms Time-Out".
            timer.Stop();

            TouchScreenInterop.NW_RemoveParameterDataCallback(Device.Id, OnParameterDataCallback);
            OnParameterDataCallback -= new ParameterDataCallback(OnParameterData);

            base.RaiseCompletedEvent(TaskResult.FAILED, String.Format("{0}ms Time-Out", settings.nTimeout));
        }

    }
}
