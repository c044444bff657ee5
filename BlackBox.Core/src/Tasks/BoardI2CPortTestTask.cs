/*
 * Checks a board's I2C port by asking the touch screen library for the port at address 0x27 and
 * judging the reply, which arrives later through a callback. Execute loads settings, starts an
 * optional timeout timer and sends the first request. Each request registers OnParameterData,
 * which unregisters on every matching reply and then passes, fails, or sends a new request after
 * 100 ms. The timer, a rejected request and Abort each stop the timer, drop the callback and end
 * the task, so a run ends through one of these paths or through a reply.
 */
using System;
using Durian.Interop;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using BlackBox.Core.AppSettings;

using Durian.Interop.TouchScreen;
using Timer = System.Timers.Timer;

namespace BlackBox.Core.Tasks
{
    class BoardI2CPortTestTask : AbstractTask
    {
        private ApplicationSetting appSettings;
        private BoardI2CPortTestSettings boardI2CPortTestSettings;

        /// <summary>
        /// Kept in a field so that the delegate RunI2CPortTest registers is the same instance
        /// passed when removing it.
        /// </summary>
        private ParameterDataCallback OnParameterDataCallback;

        /// <summary>
        /// Counts bad replies in the current run; Execute resets it to 0.
        /// </summary>
        private UInt32 nRetryCount;

        // timeout timer
        private Timer timer = new Timer();

        /// <summary>
        /// Undoes one RunI2CPortTest registration; it runs before every completion and on every
        /// matching reply, so a retry starts with a single handler.
        /// </summary>
        private void ClearCallbacks()
        {
            TouchScreenInterop.NW_RemoveParameterDataCallback(this.Device.Id, OnParameterDataCallback);
            OnParameterDataCallback -= OnParameterData;
        }

        public BoardI2CPortTestTask(string name, int runLimit)
            : base(name, runLimit)
        {
            // Starting values handed to UpdateSettings, which may replace them: a 5000 ms timeout
            // and 10 retries.
            this.boardI2CPortTestSettings.nTimeout = 5000;
            this.boardI2CPortTestSettings.nMaxRetries = 10;
            // The handler is attached once here, so repeated runs reuse the same timer.
            this.timer.Elapsed += new ElapsedEventHandler(OnTimerElapsed);
        }

        protected override void Execute()
        {
            this.appSettings = (Context["model"] as Model).AppSettings;

            UpdateSettings();

            RaiseStartEvent(-1);

            // A timeout of 0 leaves the timer off, so the run then ends only through a reply, a
            // rejected request or Abort.
            if (
                this.boardI2CPortTestSettings.nTimeout > 0)
            {
                this.timer.Interval = this.boardI2CPortTestSettings.nTimeout;
                this.timer.Enabled = true;
            }


            this.nRetryCount = 0;
            this.RunI2CPortTest();
        }





        
        private void RunI2CPortTest()
        {
            this.OnParameterDataCallback += OnParameterData;
            TouchScreenInterop.NW_AddParameterDataCallback(this.Device.Id, this.OnParameterDataCallback);

            // True only means the request was sent, and the result arrives in OnParameterData; on
            // false the callback just added is removed and the task fails at once.
            if (false == TouchScreenInterop.NW_GetI2CPort(this.Device.Id, 0x27, 1))
            {
                this.timer.Enabled = false;
                ClearCallbacks();
                RaiseCompletedEvent(TaskResult.FAILED, "Failed to read I2C port");
            }
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            this.timer.Enabled = false;
            ClearCallbacks();
            RaiseCompletedEvent(TaskResult.FAILED, "Task has timed out");
        }


        void OnParameterData(UInt32 deviceId, Parameter p_eParameter, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] p_pData, UInt32 p_nSize, UInt32 p_eError)
        {
            // Replies for other devices or parameters are ignored and leave the callback
            // registered.
            if (deviceId == this.Device.Id && p_eParameter == Durian.Interop.TouchScreen.Parameter.I2C_PORT)
            {
                ClearCallbacks();

                // A reply counts only with error 0 and at least two bytes; anything else is
                // treated as a failure that can be retried.
                if ((0 == p_eError) && (p_pData.Length > 1))
                {
                    // Passes when byte 0 echoes the requested address 0x27 and both bits of 0x30
                    // are set in byte 1, e.g. 0x3F passes while 0x20 or 0x10 fails.
                    if (((p_pData[1] & 0x30) == 0x30) && (p_pData[0] == 0x27))    
                    {
                        this.timer.Enabled = false;
                        RaiseCompletedEvent(TaskResult.PASSED);
                    }
                    else
                    {
                        this.timer.Enabled = false;
                        RaiseCompletedEvent(TaskResult.FAILED, string.Format("BoardI2CReadTest failed with returned value 0x{0,2:X2} at address 0x{1,2:X2}", p_pData[1], p_pData[0]));
                    }
                }
                else
                {
                    this.nRetryCount++;
                    // With nMaxRetries = 10 the task fails on the 11th bad reply, that is after
                    // the first request plus 10 retries.
                    if (this.nRetryCount > this.boardI2CPortTestSettings.nMaxRetries)
                    {
                        this.timer.Enabled = false;
                        if (p_pData != null)
                        {
                            RaiseCompletedEvent(TaskResult.FAILED, string.Format("BoardI2CReadTest failed with error {0} at address 0x{1,2:X2}", p_eError, p_pData[0]));
                        }
                        else
                        {
                            RaiseCompletedEvent(TaskResult.FAILED, string.Format("BoardI2CReadTest failed with error {0}", p_eError));
                        }
                    }
                    else
                    {
                        // Waits 100 ms on the callback's thread, then registers again and
                        // re-requests; the timer keeps running across retries, so nTimeout bounds
                        // the whole run rather than each attempt.
                        Thread.Sleep(100);
                        RunI2CPortTest();
                    }
                }
            }
        }
        
        public override void Abort()
        {
            this.timer.Enabled = false;
            ClearCallbacks();
            RaiseCompletedEvent(TaskResult.ABORTED);
        }

        private void UpdateSettings()
        {
            // Loaded under the section name "BoardI2CPortTest", starting from the values the
            // struct currently holds.
            this.boardI2CPortTestSettings = ((BoardI2CPortTestSettings)TaskCommon.UpdateSettingsFromFile(this.boardI2CPortTestSettings, this.appSettings, this.Logger, "BoardI2CPortTest"));
        }

        private struct BoardI2CPortTestSettings
        {
            public UInt32 nTimeout;
            public UInt32 nMaxRetries;
        }
    }
}
