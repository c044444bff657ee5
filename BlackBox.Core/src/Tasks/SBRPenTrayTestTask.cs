/*
 * Runs a pen tray test as a timer-driven sequence: Execute registers for serial-bus replies,
 * starts a 200 ms request timer, and returns. Each LED is written in turn and polled until the
 * board replies, then the task waits for the UI to call ConfirmLEDResult. After the last LED, each
 * button entry is polled until the board shows a press and then a release. A one-second timeout
 * timer counts down each step and, once the configured limit is reached, ends the run.
 * VerifyTestResult writes every LED and button outcome to the report exactly once and raises the
 * completion event.
 */
using System.Threading.Tasks;

namespace BlackBox.Core.Tasks
{
    using AppSettings;
    using Durian.Interop.TouchScreen;
    using SigmaSure;
    using System;
    using SBR;
    using System.Windows.Forms;
    using System.Runtime.InteropServices;
    using System.Linq;

    /// <summary>
    /// Class to perform Tray Data functions of product under test
    /// </summary>
    public class SBRPenTrayTestTask : AbstractTask
	{
        private ApplicationSetting appSettings;

        private System.Timers.Timer requestTimer;            // wait until we can make a request
        /// <summary>
        /// Ticks every second while a step is waiting; OnTimeOut_Elapsed uses it to count
        /// timeElapsed toward penTraySettings.nTimeout.
        /// </summary>
        private System.Timers.Timer timeOutTimer;

        private I2CInterface I2CDevice;
        private SigmaSureReport report;

        /// <summary>
        /// Loaded from the "PenTraySettings" section by UpdateSettings; the part name and number go
        /// to the report's product entry.
        /// </summary>
        private PenTraySettings penTraySettings;

        /// <summary>
        /// Registered with the I2C device in Execute and removed again in ClearCallbacks when the
        /// task completes.
        /// </summary>
        ParameterDataCallback OnParameterDataCallback;

        /// <summary>
        /// Called with the status byte from an LED reply so the UI can show the lit LED and ask the
        /// operator to confirm it.
        /// </summary>
        public delegate void SetLEDStatusDelegate(byte leds);
        /// <summary>
        /// Called with the current button command and true when the operator should press it, or
        /// false when they should release it.
        /// </summary>
        public delegate void SetButtonStatusDelegate(ushort buttons, bool press);
        /// <summary>
        /// Receives countdown seconds, I2C read/write log lines and error text; every call site
        /// checks it for null first.
        /// </summary>
        public delegate void UpdateMessageDelegate(MessageStatus messageType, string message);

        private SetLEDStatusDelegate setLEDStatus;
        private SetButtonStatusDelegate setButtonStatus;
        private UpdateMessageDelegate updateMessage;

        /// <summary>
        /// Expected button sequence, filled in a fixed order by InitializeTestResult and walked by
        /// buttonIdx.
        /// </summary>
        private i2cButtonResult[] i2cButtonResults;
        private int buttonIdx;
        /// <summary>
        /// True while waiting for the current button to be pressed, false while waiting for all
        /// buttons to be released.
        /// </summary>
        private bool buttonPressed;
        /// <summary>
        /// Set once the current LED has been written or the current button prompt shown; clearing
        /// it makes the next request tick start the step again.
        /// </summary>
        private bool requestSent;
        /// <summary>
        /// Guards VerifyTestResult so the report is written and the completion event raised once,
        /// even if the timeout and a reply both end the run.
        /// </summary>
        private bool testFinished;
        private readonly object resultLock = new object();

        private i2cLedResult[] i2cLedResults;
        private int ledIdx;

        /// <summary>
        /// Per-bit counts of button statuses that matched neither the expected button nor the
        /// all-released state.
        /// </summary>
        private int[] buttonStatusesRead;
        /// <summary>
        /// Seconds waited in the current step, starting at 1 and reset to 1 whenever a new step
        /// starts its timeout.
        /// </summary>
        private int timeElapsed;

        private struct PenTraySettings
        {
            public string[] sPartName;
            public string[] sPartNumber;

            /// <summary>
            /// Per-step limit in milliseconds; it is compared against timeElapsed * 1000.
            /// </summary>
            public int nTimeout;
        }

        public SetLEDStatusDelegate SetLEDStatus
        {
            get { return setLEDStatus; }
            set { setLEDStatus = value; }
        }

        public SetButtonStatusDelegate SetButtonStatus
        {
            get { return setButtonStatus; }
            set { setButtonStatus = value; }
        }

        public UpdateMessageDelegate UpdateMessage
        {
            get { return updateMessage; }
            set { updateMessage = value; }
        }

        /// <summary>
        /// One button step: the command expected from the board and whether its press and release
        /// were both seen.
        /// </summary>
        private struct i2cButtonResult
        {
            public ushort buttonCommand;
            public bool buttonPressed;
            public bool buttonReleased;
        }

        /// <summary>
        /// One LED step: the command written, whether the board answered a read, and the operator's
        /// verdict.
        /// </summary>
        private struct i2cLedResult
        {
            public byte ledCommand;
            public bool firmwareReply;
            public bool userConfirmed;
        }

        public void LEDResult(PenTrayLED led, bool test)
        {
        }

        public void ButtonResult(PenTrayButtons buttons, bool test)
        {
        }

        /// <summary>
        /// Runs from the Complete event; it unregisters from the I2C device, waits 200 ms, and only
        /// then removes the handler from the local delegate.
        /// </summary>
        private void ClearCallbacks()
        {
            I2CDevice.UnRegisterDelegate(OnParameterDataCallback);
            System.Threading.Thread.Sleep(200);
            this.OnParameterDataCallback -= new ParameterDataCallback(OnParameterData);
        }

        ///
        /// <summary>The default constructor class device 
        ///  <param name="name">Name of the device</param></summary>
        /// 
        public SBRPenTrayTestTask(string name, int runLimit) : base(name, runLimit)
        {
        }

        /// <summary>
        /// Resets all step state and fixes the test order: the all-released check first, then each
        /// button, then tray presence; LEDs run from ERROR to RESERVRED.
        /// </summary>
        private void InitializeTestResult()
        {
            // Nine counters, one per bit position that VerifyAllButtonStatuses checks.
            buttonStatusesRead = new int[9];

            int i = 0;
            i2cButtonResults = new i2cButtonResult[10];
            this.i2cButtonResults[i++].buttonCommand = (int)ButtonStatus.ALL_RELEASE;
            this.i2cButtonResults[i++].buttonCommand = (int)ButtonStatus.SNIP;
            this.i2cButtonResults[i++].buttonCommand = (int)ButtonStatus.CENTERING_PAD;
            this.i2cButtonResults[i++].buttonCommand = (int)ButtonStatus.UP;
            this.i2cButtonResults[i++].buttonCommand = (int)ButtonStatus.DOWN;
            this.i2cButtonResults[i++].buttonCommand = (int)ButtonStatus.TRAY_OPEN_LATCH;
            this.i2cButtonResults[i++].buttonCommand = (int)ButtonStatus.TRAY_CLOSE_LATCH;
            this.i2cButtonResults[i++].buttonCommand = (int)ButtonStatus.RESERVU;
            this.i2cButtonResults[i++].buttonCommand = (int)ButtonStatus.RESERVD;
            this.i2cButtonResults[i++].buttonCommand = (int)ButtonStatus.TRAY_PRESENCE;
            buttonIdx = 0;
            buttonPressed = false;
            requestSent = false;

            i = 0;
            i2cLedResults = new i2cLedResult[9];
            i2cLedResults[i++].ledCommand = (int)LEDStatus.ERROR;
            i2cLedResults[i++].ledCommand = (int)LEDStatus.PAUSE;
            i2cLedResults[i++].ledCommand = (int)LEDStatus.COMM;
            i2cLedResults[i++].ledCommand = (int)LEDStatus.BYPASS;
            i2cLedResults[i++].ledCommand = (int)LEDStatus.TRAYSET;
            i2cLedResults[i++].ledCommand = (int)LEDStatus.FAIL;
            i2cLedResults[i++].ledCommand = (int)LEDStatus.PASS;
            i2cLedResults[i++].ledCommand = (int)LEDStatus.TRAYPRESENT;
            i2cLedResults[i++].ledCommand = (int)LEDStatus.RESERVRED;
            ledIdx = 0;
            testFinished = false;
            timeElapsed = 1;

            // Only one OnComplete handler is kept across runs, so ClearCallbacks runs once per
            // completion.
            this.Complete -= new TaskEventHandler(OnComplete);
            this.Complete += new TaskEventHandler(OnComplete);

        }


        /// <summary>
        /// Only sets up the run and returns; the rest of the test happens in timer and I2C
        /// callbacks.
        /// </summary>
        protected override void Execute()
        {
            InitializeTestResult();

            if (Context.SigmaReport != null)
            {
                report = Context.SigmaReport;
            }

            buttonStatusesRead = Enumerable.Repeat(0, buttonStatusesRead.Length).ToArray();

            appSettings = (Context["model"] as Model).AppSettings;
            UpdateSettings();
            string sSerialNumber = Device.SerialNumber.ToString();
            // A serial number placed in the context overrides the device's own number in the
            // report.
            if (Context["partSerialNumber"] != null)
            {
                sSerialNumber = (string)Context["partSerialNumber"];
            }
            // The test run holds the properties that parts after the first are added to.
            report.StartTestRun("Pen Tray Test");
            report.AddProduct(sSerialNumber, penTraySettings.sPartName, penTraySettings.sPartNumber);

            I2CDevice = new I2CPort();
            TouchScreenInterop.NW_SetSetting8(Device.Id, false, (ParentNode)70, (ChildNode)108, (byte)0);

            RaiseStartEvent(-1);

            // The callback must be registered before the request timer starts, so the first reply
            // has a handler.
            OnParameterDataCallback += new ParameterDataCallback(OnParameterData);
            I2CDevice.RegisterDelegate(Device.Id, OnParameterDataCallback);
            // The first button prompt asks for a press.
            buttonPressed = true;

            // AutoReset stays on, but each handler disables it on entry, so it only runs again
            // when a later step enables it.
            if (requestTimer != null)
            {
                requestTimer.Dispose();
            }
            requestTimer = new System.Timers.Timer();
            requestTimer.Interval = 200;
            requestTimer.Elapsed += OnRequestTimer_Elapsed;
            requestTimer.Enabled = true;

            // Created disabled; the first request tick enables it once a step has been sent.
            if (timeOutTimer != null)
            {
                timeOutTimer.Dispose();
            }
            timeOutTimer = new System.Timers.Timer();
            timeOutTimer.Interval = 1000;
            timeOutTimer.Elapsed += OnTimeOut_Elapsed;

            return;
        }

        /// <summary>
        /// Example with nTimeout 10000: ticks 1 to 9 show 9 down to 1 remaining seconds, and on
        /// tick 10, 10 * 1000 &gt;= 10000, so both timers stop and the run fails as timed out.
        /// </summary>
        private void OnTimeOut_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (((timeElapsed * 1000)) >= this.penTraySettings.nTimeout)
            {
                requestTimer.Enabled = false;
                timeOutTimer.Enabled = false;
                if (updateMessage != null)
                {
                    updateMessage.Invoke(MessageStatus.Time, timeElapsed.ToString());
                }
                VerifyTestResult(true);
                timeElapsed = 1;
            }
            else
            {
                if (updateMessage != null)
                {
                    // Interval is a double, so the remaining time is shown as a decimal value.
                    updateMessage.Invoke(MessageStatus.Time, (((this.penTraySettings.nTimeout - (timeOutTimer.Interval * timeElapsed)) / 1000)).ToString());
                }
                timeElapsed++;
            }

            return;
        }

        /// <summary>
        /// Runs the LED phase while ledIdx is in range, and the button phase after that.
        /// </summary>
        private void OnRequestTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopped first; each branch decides whether polling continues.
            requestTimer.Enabled = false;

            if (this.ledIdx < i2cLedResults.Length)
            {
                if (!this.requestSent)
                {
                    this.requestSent = true;

                    I2CDevice.WriteI2CPort((byte)Endpoint.LED_STATUS, BitConverter.GetBytes((Int16)this.i2cLedResults[this.ledIdx].ledCommand));
                    if (updateMessage != null)
                    {
                        // The command is shown as little-endian hex bytes with the dashes removed;
                        // for example, 0x0102 is logged as "Write LED = x0201".
                        string strReason = BitConverter.ToString(BitConverter.GetBytes((Int16)this.i2cLedResults[this.ledIdx].ledCommand));
                        updateMessage.Invoke(MessageStatus.I2CWrite, string.Format("Write LED = x{0:X2}", strReason.Replace("-", "")));
                    }

                    timeElapsed = 1;
                    timeOutTimer.Enabled = true;
                    requestTimer.Enabled = true;
                }
                else
                {
                    // Read is repeated every 200 ms until a reply arrives; the LED reply handler
                    // then stops the timer until the operator confirms.
                    I2CDevice.ReadI2CPort((byte)Endpoint.LED_STATUS, 1);
                    if (updateMessage != null)
                    {
                        string strReason = BitConverter.ToString(BitConverter.GetBytes((Int16)(Endpoint.LED_STATUS)));
                        updateMessage.Invoke(MessageStatus.I2CRead, string.Format("Read LED = x{0:X1}", strReason.Replace("-", "")));
                    }

                    requestTimer.Enabled = true;
                }
            }
            else if (this.buttonIdx < i2cButtonResults.Length)
            {
                // The prompt and timeout restart only at the start of a step; later ticks just
                // poll the button status again.
                if ((this.setButtonStatus != null) && (!this.requestSent))
                {
                    this.setButtonStatus(i2cButtonResults[this.buttonIdx].buttonCommand, buttonPressed);
                    this.requestSent = true;
                    this.timeElapsed = 1;
                    this.timeOutTimer.Enabled = true;
                }

                // This branch never re-enables the request timer; OnParameterData does that after
                // each button reply.
                I2CDevice.ReadI2CPort((byte)Endpoint.BUTTON_STATUS, 2);
                if (updateMessage != null)
                {
                    string strReason = BitConverter.ToString(BitConverter.GetBytes((Int16)(Endpoint.BUTTON_STATUS)));
                    updateMessage.Invoke(MessageStatus.I2CRead, string.Format("Read Button = x{0:X1}", strReason.Replace("-", "")));
                }
            }
            return;
        }


        /// <summary>
        /// Handles only replies for this device and the parameter value checked below; the first
        /// data byte names the endpoint, and the rest is its payload.
        /// </summary>
        private void OnParameterData(UInt32 deviceId, Parameter p_eParameter, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] Byte[] p_pData, UInt32 p_nSize, UInt32 p_eError)
        {
            if (deviceId == Device.Id)
            {
                if (p_eParameter == (Parameter)8)
                {
                    if (p_eError == 0)
                    {
                        if (p_pData[0] == (int)Endpoint.BUTTON_STATUS)
                        {
                            if (this.setButtonStatus != null)
                            {
                                requestTimer.Enabled = false;
                                // Bytes 1 and 2 form the status, which is complemented before it
                                // is compared with the ButtonStatus values.
                                UInt16 status = BitConverter.ToUInt16(p_pData, 1);
                                status = (UInt16)~status;

                                // Only an entry whose command is 0 can match here; it passes when
                                // the complemented status is 0, and it counts as pressed and
                                // released at once.
                                if ((this.buttonIdx < this.i2cButtonResults.Length) && ((status == 0) && (status == this.i2cButtonResults[this.buttonIdx].buttonCommand)))
                                {
                                    this.i2cButtonResults[this.buttonIdx].buttonPressed = true;
                                    this.i2cButtonResults[this.buttonIdx].buttonReleased = true;
                                    buttonIdx++;
                                    this.requestSent = false;
                                    this.timeOutTimer.Enabled = false;
                                }
                                else if ((this.buttonIdx < this.i2cButtonResults.Length) && (status == this.i2cButtonResults[this.buttonIdx].buttonCommand))
                                {
                                    // A matching status while waiting for a press marks the press,
                                    // then clears requestSent so the next tick prompts for the
                                    // release.
                                    if (buttonPressed)
                                    {
                                        this.i2cButtonResults[this.buttonIdx].buttonPressed = true;
                                        this.buttonPressed = false;
                                        this.requestSent = false;
                                        this.timeOutTimer.Enabled = false;
                                    }
                                }
                                else if ((status == (int)ButtonStatus.ALL_RELEASE) && (!buttonPressed))
                                {
                                    // The all-released status after a press completes the button
                                    // and moves to the next entry, with the next prompt asking for
                                    // a press again.
                                    this.buttonPressed = true;
                                    this.requestSent = false;
                                    this.timeOutTimer.Enabled = false;
                                    if (this.buttonIdx < this.i2cButtonResults.Length)
                                    {
                                        this.i2cButtonResults[this.buttonIdx].buttonReleased = true;
                                        buttonIdx++;
                                    }
                                }
                                else if (status != (int)ButtonStatus.ALL_RELEASE)
                                {
                                    // Any other non-released status is only tallied; the step
                                    // keeps waiting until it is matched or times out.
                                    this.VerifyAllButtonStatuses(status);
                                }

                                // Polling continues until every entry has passed; after the last
                                // one, the run ends without a timeout.
                                if (this.buttonIdx < this.i2cButtonResults.Length)
                                {
                                    requestTimer.Enabled = true;
                                }
                                else
                                {
                                    buttonPressed = false;
                                    requestTimer.Enabled = false;
                                    timeOutTimer.Enabled = false;

                                    this.VerifyTestResult(false);
                                }
                            }
                        }
                        else if (p_pData[0] == (int)Endpoint.LED_STATUS)
                        {
                            // The request timer stays off after an LED reply until
                            // ConfirmLEDResult restarts it, which holds the sequence for the
                            // operator.
                            requestTimer.Enabled = false;

                            if (this.setLEDStatus != null)
                            {
                                // firmwareReply is only set when a UI handler is attached to show
                                // the status.
                                this.setLEDStatus(p_pData[1]);
                                this.i2cLedResults[this.ledIdx].firmwareReply = true;
                            }
                        }
                    }
                    else
                    {
                        if (updateMessage != null)
                        {
                            updateMessage.Invoke(MessageStatus.I2CError, "No Comms To Button Board");
                        }
                        // On a bus error the same read or write step is retried on the next 200 ms
                        // tick.
                        requestTimer.Enabled = true;
                    }
                }
            }
            return;
        }

        /// <summary>
        /// For each bit position up to the array length that BitData.getBit reports as set,
        /// increments that position's counter.
        /// </summary>
        private void VerifyAllButtonStatuses(ushort currentStatus)
        {
            for (int i = 0; i < buttonStatusesRead.Length; i++)
            {
                if (BitData.getBit(currentStatus, i))
                {
                    buttonStatusesRead[i]++;
                }
            }
        }

        /// <summary>
        /// A step that was never reached keeps its false flags, so ending early fails every
        /// remaining LED and button.
        /// </summary>
        private void VerifyTestResult(bool timedOut)
        {
            bool test = true;
            bool finishNow;
            lock (resultLock)
            {
                finishNow = !testFinished;
                testFinished = true;
            }
            if (finishNow)
            {

                for (int i = 0; i < this.i2cLedResults.Length; i++)
                {
                    report.AddResultBoolean(string.Format("LED {0} Firmware Reply", Enum.GetName(typeof(LEDStatus), (LEDStatus)this.i2cLedResults[i].ledCommand)), this.i2cLedResults[i].firmwareReply);
                    report.AddResultBoolean(string.Format("LED {0} User Confirmation", Enum.GetName(typeof(LEDStatus), (LEDStatus)this.i2cLedResults[i].ledCommand)), this.i2cLedResults[i].userConfirmed);
                    if (!this.i2cLedResults[i].firmwareReply || !this.i2cLedResults[i].userConfirmed)
                    {
                        test = false;
                    }
                }
                for (int i = 0; i < this.i2cButtonResults.Length; i++)
                {
                    // The command-0 entry is reported as one "All Buttons Released" result, but
                    // the pass check below still needs both of its flags.
                    if (this.i2cButtonResults[i].buttonCommand == 0)
                    {
                        report.AddResultBoolean("All Buttons Released", this.i2cButtonResults[i].buttonReleased);
                    }
                    else
                    {
                        report.AddResultBoolean(string.Format("Button {0} Pressed", Enum.GetName(typeof(ButtonStatus), (ButtonStatus)this.i2cButtonResults[i].buttonCommand)), this.i2cButtonResults[i].buttonPressed);
                        report.AddResultBoolean(string.Format("Button {0} Released", Enum.GetName(typeof(ButtonStatus), (ButtonStatus)this.i2cButtonResults[i].buttonCommand)), this.i2cButtonResults[i].buttonReleased);
                    }
                    if (!this.i2cButtonResults[i].buttonPressed || !this.i2cButtonResults[i].buttonReleased)
                    {
                        test = false;
                    }
                }

                // A timeout fails the task even when every recorded result passed.
                if (timedOut)
                {
                    report.AddResultBoolean("Test timed out", true);
                }

                report.StopTestRun(test);
                if (timedOut)
                {
                    RaiseCompletedEvent(TaskResult.FAILED, "Task has timed out");
                }
                else if (test)
                {
                    RaiseCompletedEvent(TaskResult.PASSED, null);
                }
                else
                {
                    RaiseCompletedEvent(TaskResult.FAILED, "Test has failed");
                }
            }
        }


        /// <summary>
        /// Called by the UI with the LED it showed and the operator's verdict; a command that does
        /// not match the current LED records nothing, and the same LED is written again.
        /// </summary>
        public void ConfirmLEDResult(byte ledCommand, bool result)
        {
            requestSent = false;
            timeOutTimer.Enabled = false;
            if (this.i2cLedResults[this.ledIdx].ledCommand == ledCommand)
            {
                this.i2cLedResults[this.ledIdx].userConfirmed = result;
                ledIdx++;

                // After the last LED, a zero command is written to the LED endpoint, and the next
                // tick starts the button phase.
                if (ledIdx >= i2cLedResults.Length)
                {
                    I2CDevice.WriteI2CPort((byte)Endpoint.LED_STATUS, BitConverter.GetBytes((Int16)0));
                    if (updateMessage != null)
                    {
                        string strReason = BitConverter.ToString(BitConverter.GetBytes((Int16)0));
                        updateMessage.Invoke(MessageStatus.I2CWrite, string.Format("Write LED = x{0:X2}", strReason.Replace("-", "")));
                    }
                }
            }
            // Re-enabled in every case so the next step or retry begins 200 ms later.
            requestTimer.Enabled = true;
        }

        private void OnComplete(ITask sender, TaskEventArgs args)
        {
            ClearCallbacks();
        }

        /// <summary>
        /// Stops both timers so no new step or timeout starts, then reports the task as aborted
        /// without writing results.
        /// </summary>
        public override void Abort()
        {
            requestTimer.Enabled = false;
            timeOutTimer.Enabled = false;
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }

        /// <summary>
        /// Replaces penTraySettings with values read from the settings file through TaskCommon.
        /// </summary>
        private void UpdateSettings()
        {
            penTraySettings = (PenTraySettings)TaskCommon.UpdateSettingsFromFile(penTraySettings, this.appSettings, this.Logger, "PenTraySettings");
        }


    }
}
