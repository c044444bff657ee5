/*
 * Tests the board's serial port from the station. Execute loads the "BoardSerialPortTest" settings
 * and waits for the operator to enter the port and baud rate. VerifySerialPort opens COM<n> at that
 * rate, sends the test text and expects the board to send it back within the timeout: the same
 * text passes, anything else, no answer or a port that can't be opened fails.
 */
using System;
using System.IO.Ports;

namespace BlackBox.Core.Tasks
{
    public class BoardSerialPortTestTask : AbstractTask
    {
        private BoardSerialPortTestSettings settings;

        public BoardSerialPortTestTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            settings = new BoardSerialPortTestSettings();
            settings.nTimeout = 1000;
            settings.sTestData = "BoardSerialPortTest";
            settings = (BoardSerialPortTestSettings)TaskCommon.UpdateSettingsFromFile(settings,
                (Context["model"] as Model).AppSettings, Logger, "BoardSerialPortTest");

            RaiseStartEvent(-1);
        }

        /// <summary>
        /// Sends the test text to the board through COM<paramref name="comPort"/> and completes
        /// the task PASSED when the board echoes it, FAILED otherwise.
        /// </summary>
        public void VerifySerialPort(int comPort, int baudRate)
        {
            string portName = "COM" + comPort;
            string received;
            try
            {
                using (SerialPort port = new SerialPort(portName, baudRate))
                {
                    port.ReadTimeout = settings.nTimeout;
                    port.WriteTimeout = settings.nTimeout;
                    port.Open();
                    port.DiscardInBuffer();
                    port.WriteLine(settings.sTestData);
                    received = port.ReadLine();
                }
            }
            catch (Exception e)
            {
                RaiseCompletedEvent(TaskResult.FAILED, string.Format("{0} at {1} baud: {2}", portName, baudRate, e.Message));
                return;
            }

            if (received.TrimEnd('\r') == settings.sTestData)
            {
                Logger.Log("BoardSerialPortTestTask - {0} at {1} baud echoed the test data.", portName, baudRate);
                RaiseCompletedEvent(TaskResult.PASSED, null);
            }
            else
            {
                RaiseCompletedEvent(TaskResult.FAILED, string.Format("{0} at {1} baud answered \"{2}\" instead of \"{3}\"", portName, baudRate, received, settings.sTestData));
            }
        }

        private struct BoardSerialPortTestSettings
        {
            /// <summary>
            /// How long, in ms, to wait for the board's answer.
            /// </summary>
            public int nTimeout;
            /// <summary>
            /// The text sent to the board, which it must send back.
            /// </summary>
            public string sTestData;
        }
    }
}
