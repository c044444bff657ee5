/*
 * Switches the device out of driver mode and, outside WhiteBox runs, waits for it to come back and
 * reconnect before reporting PASSED. Execute records the original mode in the shared Context,
 * subscribes to the connection service, then calls the interop switch. OnDeviceAdded stores the
 * new device and model in Context and connects it, and OnConnected ends the task. While it waits,
 * the timer asks the interop layer every 20 seconds to check again for device changes, and
 * ExecutionEnvironment.IsReconnecting stays true until the device connects or Abort runs.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    public class DriverModeOffTask : AbstractTask
    {
        private IConnectionService connectionService;
        private System.Windows.Forms.Timer timer;

        public DriverModeOffTask(string name, int runLimit)
            : base(name, runLimit)
        {
            timer = new System.Windows.Forms.Timer();
            timer.Tick += new EventHandler(TimerEventProcessor);
        }

        protected override void Execute()
        {
            // Returns at once while IsRunning is set, before any event or subscription.
            if (IsRunning) return;

            base.RaiseStartEvent(-1);

            bool bDriverMode = (this.Device != null ? this.Device.IsDriverMode : false);
            // Only the first run stores the mode, so a later run still sees the value from before
            // any task changed it.
            if (Context["originalDriverMode"] == null)
                this.Context["originalDriverMode"] = bDriverMode;

            if (bDriverMode == false)
            {
                base.RaiseCompletedEvent(TaskResult.PASSED, null);
            }
            else
            {
                if (!TaskCommon.IsWhiteBox())
                {
                    connectionService = Context["connectionService"] as IConnectionService;
                    // Subscribed before NW_SetDriverMode so the add and remove events that follow
                    // the switch are not missed.
                    connectionService.DeviceAdded += new DeviceChangeHandler(OnDeviceAdded);
                    connectionService.DeviceRemoved += new DeviceChangeHandler(OnDeviceRemoved);
                }

                TouchScreenInterop.NW_SetDriverMode(Device.Id, false);

                if (!TaskCommon.IsWhiteBox())
                {
                    (Context["ExecutionEnvironment"] as ExecutionEnvironment).IsReconnecting = true;
                    timer.Interval = 20000;
                    timer.Start();
                }
                else
                {
                    base.RaiseCompletedEvent(TaskResult.PASSED, null);
                }
            }
        }

        private void OnDeviceAdded(IDevice device)
        {
            Logger.Log("OnDeviceAdded - DeviceID {0}", device.Id);
            connectionService.DeviceAdded -= new DeviceChangeHandler(OnDeviceAdded);

            Context["device"] = device;
            // A null device name is looked up as ""; the dictionary indexer throws if the name is
            // not a key in Context["models"].
            Context["model"] = (Context["models"] as Dictionary<string, Model>)[device.Name ?? ""];

            device.Connected += new ConnectionHandler(OnConnected);
            (Context["ExecutionEnvironment"] as ExecutionEnvironment).OnDeviceSelected(device);

            // Connected is hooked before Connect, so OnConnected runs even if the connection
            // completes during the call.
            device.Connect();
        }

        private void OnDeviceRemoved(IDevice device)
        {
            Logger.Log("OnDeviceRemoved - DeviceID {0}", device.Id);
            connectionService.DeviceRemoved -= new DeviceChangeHandler(OnDeviceRemoved);
        }

        private void OnConnected(IDevice device)
        {
            timer.Stop();

            Logger.Log("OnConnected - DeviceID {0}", device.Id);

            device.Connected -= new ConnectionHandler(OnConnected);
            connectionService.DeviceAdded -= new DeviceChangeHandler(OnDeviceAdded);

            (Context["ExecutionEnvironment"] as ExecutionEnvironment).IsReconnecting = false;
            base.RaiseCompletedEvent(TaskResult.PASSED, null);
        }

        private void TimerEventProcessor(Object semder, EventArgs args)
        {
            Logger.Log("DriverModeOff times out - Initiate CheckForDeviceChanges");
            // The timer is not stopped here, so this repeats each interval until OnConnected or
            // Abort stops it; the task has no time-out failure.
            TouchScreenInterop.NW_InitiateCheckForDeviceChanges();
        }

        #region ITask Members

        public override void Abort()
        {
            timer.Stop();
            // connectionService is set only on the non-WhiteBox path, which is also the only path
            // that sets IsReconnecting.
            if (connectionService != null)
            {
                connectionService.DeviceAdded -= new DeviceChangeHandler(OnDeviceAdded);
                connectionService.DeviceRemoved -= new DeviceChangeHandler(OnDeviceRemoved);
                IDevice addedDevice = Context["device"] as IDevice;
                if (addedDevice != null)
                    addedDevice.Connected -= new ConnectionHandler(OnConnected);
                (Context["ExecutionEnvironment"] as ExecutionEnvironment).IsReconnecting = false;
            }
            base.RaiseCompletedEvent(TaskResult.ABORTED, null);
        }

        #endregion
    }
}
