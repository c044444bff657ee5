/*
 * The first stage of a unit's cycle: passes as soon as every device present is listed. With none present it
 * raises DeviceNotFound and waits (it does not fail) until the connection service adds one.
 */
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    #region public class DeviceEnumerationTask : AbstractTask
    public class DeviceEnumerationTask : AbstractTask
    {
        private readonly IConnectionService connectionService;

        public event DeviceChangeHandler DeviceNotFound;

        public DeviceEnumerationTask(string name, IConnectionService connectionService)
            : base(name, 1)
        {
            this.connectionService = connectionService;
        }

        protected override void Execute()
        {
            RaiseStartEvent(-1);
            // Subscribed before listening, so that a device added meanwhile is not missed. Listen
            // counts the devices before their added callbacks have filled AvailableDevices.
            connectionService.DeviceAdded += OnDeviceAdded;
            if (connectionService.Listen() && AllListed())
            {
                connectionService.DeviceAdded -= OnDeviceAdded;
                RaiseCompletedEvent(TaskResult.PASSED, null);
            }
            else
            {
                DeviceChangeHandler handler = DeviceNotFound;
                if (handler != null)
                {
                    handler(null);
                }
            }
        }

        public override void Abort()
        {
            connectionService.DeviceAdded -= OnDeviceAdded;
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }

        private void OnDeviceAdded(IDevice device)
        {
            if (!AllListed())
            {
                return;
            }
            connectionService.DeviceAdded -= OnDeviceAdded;
            RaiseCompletedEvent(TaskResult.PASSED, null);
        }

        /// <summary>
        /// True once every device the driver counts is in AvailableDevices, so that several units run in one cycle.
        /// </summary>
        private bool AllListed()
        {
            uint count = TouchScreenInterop.NW_GetNumberOfDevices();
            return count > 0 && connectionService.AvailableDevices.Count >= count;
        }
    }
    #endregion
}
