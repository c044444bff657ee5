/*
 * Runs a connector test as a state machine that alternates I2C LED writes with button reads on the
 * device. Execute saves PentrayEnabled, sets it to "0" and registers for parameter data; the first
 * LED command goes out only when the setting update is reported. Each parameter-data message is
 * checked against the current state's command, and a match sends the next command. A non-matching
 * button reading leaves the state unchanged, so the task can fail only by timing out. The pass,
 * timeout and abort paths each remove the callbacks and write back the saved PentrayEnabled value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BlackBox.Core.AppSettings;
using BlackBox.Core.SBR;
using BlackBox.Core.Settings;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    internal class SBRConnectorTestTask : AbstractTask
    {
        struct SBRConnectorTestSettings
        {
            public int nTimeout;
        }

        /// <summary>
        /// States run in declaration order; each write state waits for its echo and each read state
        /// waits for an expected button value.
        /// </summary>
        enum TestState
        {
            TestStart,
            BlueEaserLedsOn,
            ReadButtonStatus,
            BlackLedOn,
            ReadButtonBlackOn,
            BlackLedOff,
            ReadButtonPointerOff,
            BlueEaserLedsOff,
        }

        private ApplicationSetting appSettings;
        private SBRConnectorTestSettings settings;
        private ParameterDataCallback OnParameterDataCallback;
        private TestState testState;
        /// <summary>
        /// Command last sent, used by OnParameterData to match an incoming echo or reply.
        /// </summary>
        private I2CCommand i2cCommand;
        private byte originalPentrayEnabled;
        /// <summary>
        /// Write entries target the LED address and read entries the Button address;
        /// BlueEaserLedsOn and BlackLedOff write the same value, and all three read states share
        /// one identical command.
        /// </summary>
        private readonly Dictionary<TestState, I2CCommand> commandList = new Dictionary<TestState, I2CCommand>()
        {
            {TestState.BlueEaserLedsOn, new I2CCommand(true, I2CAddress.LED, 0, 48)},
            {TestState.ReadButtonStatus, new I2CCommand(false, I2CAddress.Button, 2, 0)},
            {TestState.BlackLedOn, new I2CCommand(true, I2CAddress.LED, 0, 50)},
            {TestState.ReadButtonBlackOn, new I2CCommand(false, I2CAddress.Button, 2, 0)},
            {TestState.BlackLedOff, new I2CCommand(true, I2CAddress.LED, 0, 48)},
            {TestState.ReadButtonPointerOff, new I2CCommand(false, I2CAddress.Button, 2, 0)},
            {TestState.BlueEaserLedsOff, new I2CCommand(true, I2CAddress.LED, 0, 0)}
        };
        /// <summary>
        /// Text of the latest parameter message, quoted in the timeout failure message.
        /// </summary>
        private string receivedData = "";
        private string name;

        public SBRConnectorTestTask(string name, int runLimit)
            : base(name, runLimit)
        {
            // Spaces are removed because the name is the key passed to UpdateSettingsFromFile.
            this.name = name.Replace(" ", "");
        }

        protected override void Execute()
        {
            appSettings = (Context["model"] as Model).AppSettings;
            UpdateSettings();
            // The timeout handler is attached before the start event carries the timeout value.
            TimeOut += OnTimerOut;
            RaiseStartEvent(settings.nTimeout);
            // TestStart has no command entry, so this only sets testState.
            SendCommand(TestState.TestStart);
            DurianSetting originalEnabledSetting = Device.Settings[false, ParentNode.ModeDisplay, ChildNode.PentrayEnabled];
            // Convert.ToByte throws if the current value cannot be converted, before anything is
            // changed on the device.
            originalPentrayEnabled = Convert.ToByte(originalEnabledSetting.Value);
            originalEnabledSetting.SettingUpdate += OnSettingUpdate;
            originalEnabledSetting.Set("0");
            OnParameterDataCallback += OnParameterData;
            // The delegate is kept in a field so the same instance can be removed in
            // ClearCallbacks.
            TouchScreenInterop.NW_AddParameterDataCallback(Device.Id, OnParameterDataCallback);
        }

        private void ClearCallbacks()
        {
            TouchScreenInterop.NW_RemoveParameterDataCallback(Device.Id, OnParameterDataCallback);
            OnParameterDataCallback -= OnParameterData;
            Device.Settings[false, ParentNode.ModeDisplay, ChildNode.PentrayEnabled].SettingUpdate -= OnSettingUpdate;
            TimeOut -= OnTimerOut;
        }

        void RestoreOriginalSettings()
        {
            // Restores the saved byte directly through interop rather than via the setting object.
            TouchScreenInterop.NW_SetSetting8(Device.Id, false, ParentNode.ModeDisplay, ChildNode.PentrayEnabled,
                originalPentrayEnabled);
        }

        private void OnTimerOut(object sender, EventArgs e)
        {
            ClearCallbacks();
            RestoreOriginalSettings();
            RaiseCompletedEvent(TaskResult.FAILED,
                String.Format("Task has timed out with the last received message: {0}", receivedData));
        }

        private void SendCommand(TestState state)
        {
            testState = state;
            // States without an entry change testState but perform no I/O.
            if (commandList.ContainsKey(state))
            {
                i2cCommand = commandList[state];
                if (i2cCommand.writeCommand)
                {
                    TouchScreenInterop.NW_SetI2CPort(Device.Id, (byte)i2cCommand.address, i2cCommand.data);
                }
                else
                {
                    TouchScreenInterop.NW_GetI2CPort(Device.Id, (byte)i2cCommand.address, i2cCommand.length);
                }
            }
        }

        private void OnSettingUpdate(DurianSetting setting)
        {
            if (setting.ParentId == ParentNode.ModeDisplay && setting.ChildId == ChildNode.PentrayEnabled)
            {
                // Unsubscribing here keeps later updates to the same setting from restarting the
                // sequence.
                setting.SettingUpdate -= OnSettingUpdate;
                SendCommand(TestState.BlueEaserLedsOn);
            }
        }

        private void OnParameterData(uint deviceId, Parameter p_eParameter, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] p_pData, uint p_nSize, uint p_eError)
        {
            receivedData = String.Format("Parameter: {0}, Data: {1}, ErrorCode: {2}", p_eParameter.ToString(),
                String.Join(", ", p_pData.Select((v) => String.Format("0x{0:x}", v)).ToArray()), p_eError);
            Logger.Log("SBRConnectorTestTask - {0}", receivedData);
            // Byte 0 of the payload is the I2C address, so at least one data byte must follow.
            if (deviceId == Device.Id && p_eError == 0 && p_pData.Length > 1)
            {
                // A write counts as done when the echo carries the sent address and the sent value
                // in byte 1.
                if (p_eParameter == Parameter.WRITE_I2CPORT && p_pData[0] == (byte)i2cCommand.address && p_pData[1] == i2cCommand.data)
                {
                    switch (testState)
                    {
                        case TestState.BlueEaserLedsOn:
                            SendCommand(TestState.ReadButtonStatus);
                            break;
                        case TestState.BlackLedOn:
                            SendCommand(TestState.ReadButtonBlackOn);
                            break;
                        case TestState.BlackLedOff:
                            SendCommand(TestState.ReadButtonPointerOff);
                            break;
                        // The final LED write completing is the only passing path.
                        case TestState.BlueEaserLedsOff:
                            ClearCallbacks();
                            RestoreOriginalSettings();
                            RaiseCompletedEvent(TaskResult.PASSED, null);
                            break;
                    }

                }
                if (p_eParameter == Parameter.READ_I2CPORT && p_pData[0] == (byte)i2cCommand.address)
                {
                    switch (testState)
                    {
                        case TestState.ReadButtonStatus:
                            // Reads need three bytes: address, then two status bytes. 0xff,0xf7 is
                            // expected before and after the black LED step, and 0xff,0xff while it
                            // is on.
                            if (p_pData[1] == 0xff && p_pData[2] == 0xf7)
                            {
                                SendCommand(TestState.BlackLedOn);
                            }
                            break;
                        case TestState.ReadButtonBlackOn:
                            if (p_pData[1] == 0xff && p_pData[2] == 0xff)
                            {
                                SendCommand(TestState.BlackLedOff);
                            }
                            break;
                        case TestState.ReadButtonPointerOff:
                            if (p_pData[1] == 0xff && p_pData[2] == 0xf7)
                            {
                                SendCommand(TestState.BlueEaserLedsOff);
                            }
                            break;
                    }
                }
            }
        }

        public override void Abort()
        {
            ClearCallbacks();
            RestoreOriginalSettings();
            // Uses the same cleanup as the timeout path before reporting ABORTED.
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }

        private void UpdateSettings()
        {
            // 5000 is the default handed to UpdateSettingsFromFile, whose returned struct replaces
            // settings.
            settings.nTimeout = 5000;
            settings = (SBRConnectorTestSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, this.Logger, this.name);
        }
    }
}
