/*
 * Reads a board's pen pressure through the touch screen library and checks it against configured
 * limits. Execute loads settings and calls RunPenPressureTest, which registers OnParameterData and
 * sends a request whose reply arrives later. The callback unregisters on every matching reply,
 * then passes, fails, or sends a new request after 100 ms when the board returns -1. No timer is
 * used, so a run whose reply never arrives ends only through Abort.
 */
using System;
using Durian.Interop;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;

using Durian.Interop.TouchScreen;
using BlackBox.Core.AppSettings;

namespace BlackBox.Core.Tasks
{
    class BoardPenPressureTestTask : AbstractTask
    {
        private ApplicationSetting appSettings;
        private BoardPenPressureTestSettings boardPenPressureTestSettings;

        private ParameterDataCallback OnParameterDataCallback;

        /// <summary>
        /// Counts -1 readings in the current run; Execute resets it to 0.
        /// </summary>
        private UInt32 nRetryCount;

        /// <summary>
        /// Undoes one RunPenPressureTest registration; it runs before every completion and before
        /// each retry.
        /// </summary>
        private void ClearCallbacks()
        {
            TouchScreenInterop.NW_RemoveParameterDataCallback(this.Device.Id, this.OnParameterDataCallback);
            this.OnParameterDataCallback -= OnParameterData;
        }

        public BoardPenPressureTestTask(string name, int runLimit)
            : base(name, runLimit)
        {
            // Starting values, which UpdateSettings may replace: an inclusive pass range of 256 to
            // 1024 and 10 retries.
            this.boardPenPressureTestSettings.nMinPressure = 256;
            this.boardPenPressureTestSettings.nMaxPressure = 1024;
            this.boardPenPressureTestSettings.nMaxRetries = 10;
        }

        protected override void Execute()
        {
            this.appSettings = (Context["model"] as Model).AppSettings;

            UpdateSettings();

            RaiseStartEvent(-1);

            this.nRetryCount = 0;
            RunPenPressureTest();
        }

        private void RunPenPressureTest()
        {
            this.OnParameterDataCallback += OnParameterData;
            TouchScreenInterop.NW_AddParameterDataCallback(this.Device.Id, this.OnParameterDataCallback);

            // True only means the request was sent; on false the callback is removed and the task
            // fails at once.
            if (false == TouchScreenInterop.NW_GetPenPressure(this.Device.Id))
            {
                ClearCallbacks();
                RaiseCompletedEvent(TaskResult.FAILED, "Failed to read board pen pressure");
            }
        }

        void OnParameterData(UInt32 deviceId, Parameter p_eParameter, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] p_pData, UInt32 p_nSize, UInt32 p_eError)
        {
            // Replies for other devices or parameters are ignored and keep the callback
            // registered.
            if (deviceId == this.Device.Id && p_eParameter == Durian.Interop.TouchScreen.Parameter.PEN_PRESSURE)
            {
                if (0 == p_eError)
                {
                    ClearCallbacks();

                    // Takes the first four bytes of the reply as a signed int in the platform's
                    // byte order, e.g. bytes 00 02 00 00 on a little-endian machine give 512.
                    int pressure = BitConverter.ToInt32(p_pData, 0);

                    // int and UInt32 are compared as long, so -1 lies below any minimum and
                    // reaches the next branch; with the default limits 256 and 1024 pass while 255
                    // or 1025 fail.
                    if (pressure >= this.boardPenPressureTestSettings.nMinPressure && pressure <= this.boardPenPressureTestSettings.nMaxPressure)
                    {
                        RaiseCompletedEvent(TaskResult.PASSED);
                    }
                    else if (pressure == -1)
                    {
                        // Only -1 is retried, and with nMaxRetries = 10 the task fails on the 11th
                        // -1 reading.
                        this.nRetryCount++;
                        if (this.nRetryCount > this.boardPenPressureTestSettings.nMaxRetries)
                        {
                            RaiseCompletedEvent(TaskResult.FAILED, string.Format("BoardPenPressureTest failed, no valid pressure returned"));
                        }
                        else
                        {
                            // Waits 100 ms on the callback's thread before registering and
                            // requesting again.
                            Thread.Sleep(100);
                            RunPenPressureTest();
                        }
                    }
                    else
                    {
                        // Any other value outside the range fails at once, without a retry.
                        RaiseCompletedEvent(TaskResult.FAILED, string.Format("BoardPenPressureTest failed with returned value: {0} (outside limits of {1} to {2})", pressure, this.boardPenPressureTestSettings.nMinPressure, this.boardPenPressureTestSettings.nMaxPressure));
                    }
                }
                else
                {
                    // A device error also fails at once, without a retry.
                    ClearCallbacks();
                    RaiseCompletedEvent(TaskResult.FAILED, string.Format("Error {0}", p_eError));
                }
            }
        }

        public override void Abort()
        {
            ClearCallbacks();
            RaiseCompletedEvent(TaskResult.ABORTED);
        }

        private void UpdateSettings()
        {
            // Loaded under the section name "BoardPenPressureTest", starting from the
            // constructor's values.
            this.boardPenPressureTestSettings = ((BoardPenPressureTestSettings)TaskCommon.UpdateSettingsFromFile(this.boardPenPressureTestSettings, this.appSettings, this.Logger, "BoardPenPressureTest"));
        }

        private struct BoardPenPressureTestSettings
        {
            public UInt32 nMinPressure;
            public UInt32 nMaxPressure;
            public UInt32 nMaxRetries;
        }
    }
}
