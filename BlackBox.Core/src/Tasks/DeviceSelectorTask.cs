/*
 * The second stage of a unit's cycle: takes the first device of the context's device list, puts
 * it and its model into the context, raises DeviceSelected and passes once the device has
 * connected. An empty list, or a device that cannot connect, fails.
 */
using System.Collections.Generic;

namespace BlackBox.Core.Tasks
{
    #region public class DeviceSelectorTask : AbstractTask
    public class DeviceSelectorTask : AbstractTask
    {
        private IDevice device;

        public event DeviceChangeHandler DeviceSelected;

        public DeviceSelectorTask(string name, IConnectionService connectionService)
            : base(name, 1)
        {
        }

        protected override void Execute()
        {
            RaiseStartEvent(-1);
            if (Context.DeviceList.Count == 0)
            {
                RaiseCompletedEvent(TaskResult.FAILED, "No device to select");
                return;
            }
            device = Context.DeviceList[0];
            Context["device"] = device;
            // A null name is looked up as the empty key; an unknown name throws and fails the task.
            Context["model"] = (Context["models"] as Dictionary<string, Model>)[device.Name ?? ""];
            DeviceChangeHandler handler = DeviceSelected;
            if (handler != null)
            {
                handler(device);
            }
            device.Connected += OnConnected;
            if (!device.Connect())
            {
                device.Connected -= OnConnected;
                RaiseCompletedEvent(TaskResult.FAILED, string.Format("{0}: could not connect to device {1}", Name, device.Id));
            }
        }

        public override void Abort()
        {
            if (device != null)
            {
                device.Connected -= OnConnected;
            }
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }

        private void OnConnected(IDevice sender)
        {
            sender.Connected -= OnConnected;
            RaiseCompletedEvent(TaskResult.PASSED, null);
        }
    }
    #endregion
}
