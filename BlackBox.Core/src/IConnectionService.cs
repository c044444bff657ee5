using System.Collections.Generic;

namespace BlackBox.Core
{
    /// <summary>
    /// Finds the connected devices and reports their arrival and removal.
    /// </summary>
    public interface IConnectionService
    {
        event DeviceChangeHandler DeviceAdded;
        event DeviceChangeHandler DeviceRemoved;

        void AddConnection(ConnectionInfo connection);
        bool Listen();
        List<IDevice> AvailableDevices { get; }
    }
}
