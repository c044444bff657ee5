/*
 * Bridges the native touch-screen library to the rest of the program. Connection descriptions are
 * turned into native device models and registered with the library, and devices the library
 * reports are tracked by id and announced through DeviceAdded and DeviceRemoved. Calls must come
 * in order: AddConnection for each connection, then Listen, which pushes the models and hooks the
 * native callbacks, and finally Dispose to unhook them. The devices dictionary is the shared
 * state: the native add and remove callbacks fill and empty it, and GetFirstDevice, the indexer
 * and AvailableDevices read it. Native debug, console and file callbacks go to the logger and
 * package service taken from the execution context.
 */
using System;
using System.Collections.Generic;
using Durian.Interop.TouchScreen;
using System.Runtime.InteropServices;
using BlackBox.Core.Services;
using System.IO;
using System.Linq;

namespace BlackBox.Core.DurianConnection
{
    public class DurianConnectionService : IConnectionService, IDisposable
    {
        /// <summary>
        /// Subscribers of the public events. These stay null until someone subscribes, which is why
        /// the Raise methods test them before calling.
        /// </summary>
        DeviceChangeHandler onDeviceAddedCallback;
        DeviceChangeHandler onDeviceRemovedCallback;

        /// <summary>
        /// Delegates handed to native code. They are created once in the constructor and kept in
        /// fields, so Dispose can remove the same instances and they stay reachable, and thus
        /// uncollected, while native code may still call them.
        /// </summary>
        DeviceAddedCallback onDeviceAdded;
        DeviceRemovedCallback onDeviceRemoved;

        MessageCallback messageCallback;
        FileCallback fileCallback;

        readonly BlackBox.Core.Tasks.ExecutionContext context;

        /// <summary>
        /// Kept sorted by descending Model value; LoadModels registers the models with the native
        /// library in this order.
        /// </summary>
        readonly List<DeviceModel> models;
        /// <summary>
        /// Keyed by the identifier the native library reports. OnDeviceAdded fills this and
        /// OnDeviceRemoved empties it.
        /// </summary>
        readonly Dictionary<uint, DurianDevice> devices;

        public event DeviceChangeHandler DeviceAdded
        {
            add { onDeviceAddedCallback += value; }
            remove { onDeviceAddedCallback -= value; }
        }

        public event DeviceChangeHandler DeviceRemoved
        {
            add { onDeviceRemovedCallback += value; }
            remove { onDeviceRemovedCallback -= value; }
        }

        /// <summary>
        /// Looked up in the context on each use. If no ILogService is stored under "logger", this
        /// is null and the first Log call throws NullReferenceException, so the context must hold
        /// one before Listen runs.
        /// </summary>
        private Services.ILogService Logger
        {
            get { return context["logger"] as Services.ILogService; }
        }

        /// <summary>
        /// Same lookup for the package service, which only OnFile uses.
        /// </summary>
        private Services.IPackageService PackageService
        {
            get { return context["package"] as Services.IPackageService; }
        }

        public DurianConnectionService(BlackBox.Core.Tasks.ExecutionContext context)
        {
            this.context = context;

            models = new List<DeviceModel>();
            devices = new Dictionary<uint, DurianDevice>();

            onDeviceAdded += OnDeviceAdded;
            onDeviceRemoved += OnDeviceRemoved;

            messageCallback += OnMessage;
            fileCallback += OnFile;
        }

        /// <summary>
        /// Precondition: connection.Name must be non-empty, or ArgumentException is thrown. Only
        /// values present on the ConnectionInfo are copied. Vendor id, product id, revision and the
        /// four usage values also switch on their matching filter, while model, protocol,
        /// bootloader and the header bytes are copied without a filter.
        /// </summary>
        public void AddConnection(ConnectionInfo connection)
        {
            if (String.IsNullOrEmpty(connection.Name))
            {
                throw new ArgumentException("ConnectionInfo.Name not set.", "connection");
            }

            var model = new DeviceModel();

            model.Name = connection.Name;
            if (connection.Model != null)
            {
                model.Model = connection.Model.Value;
            }
            if (connection.Protocol != null)
            {
                model.ProtocolVersion = connection.Protocol.Value;
            }
            if (connection.Bootloader != null)
            {
                model.BootloaderVersion = connection.Bootloader.Value;
            }
            if (connection.VendorId != null)
            {
                model.VendorId = connection.VendorId.Value;
                model.EnableFilter(DeviceModel.Filter.VENDOR_ID);
            }
            if (connection.ProductId != null)
            {
                model.ProductId = connection.ProductId.Value;
                model.EnableFilter(DeviceModel.Filter.PRODUCT_ID);
            }
            if (connection.Revision != null)
            {
                model.VersionNumber = connection.Revision.Value;
                model.EnableFilter(DeviceModel.Filter.VERSION_NUMBER);
            }
            if (connection.DeviceInterface.Usage != null)
            {
                model.Device.Usage = connection.DeviceInterface.Usage.Value;
                model.EnableFilter(DeviceModel.Filter.USAGE);
            }
            if (connection.DeviceInterface.UsagePage != null)
            {
                model.Device.UsagePage = connection.DeviceInterface.UsagePage.Value;
                model.EnableFilter(DeviceModel.Filter.USAGE_PAGE);
            }
            if (connection.DriverInterface.Usage != null)
            {
                model.Driver.Usage = connection.DriverInterface.Usage.Value;
                model.EnableFilter(DeviceModel.Filter.DRIVER_USAGE);
            }
            if (connection.DriverInterface.UsagePage != null)
            {
                model.Driver.UsagePage = connection.DriverInterface.UsagePage.Value;
                model.EnableFilter(DeviceModel.Filter.DRIVER_USAGE_PAGE);
            }
            if (connection.DeviceInterface.WriteHeader != null)
            {
                model.Device.WriteHeader = connection.DeviceInterface.WriteHeader.Value;
            }
            if (connection.DeviceInterface.ReadHeader != null)
            {
                model.Device.ReadHeader = connection.DeviceInterface.ReadHeader.Value;
            }
            if (connection.DriverInterface.WriteHeader != null)
            {
                model.Driver.WriteHeader = connection.DriverInterface.WriteHeader.Value;
            }
            if (connection.DriverInterface.ReadHeader != null)
            {
                model.Driver.ReadHeader = connection.DriverInterface.ReadHeader.Value;
            }

            // Finds the first stored model whose Model is smaller and inserts before it, keeping
            // the list in descending order with equal values in the order they were added.
            // Example: with 5, 3 stored, adding 4 stops at index 1 and gives 5, 4, 3; adding
            // another 3 runs to the end and goes after the existing 3.
            int i = 0;
            for (; i < models.Count; i++)
            {
                DeviceModel m = models[i];
                if (model.Model > m.Model)
                {
                    break;
                }
            }
            models.Insert(i, model);
        }

        /// <summary>
        /// Pushes every stored model to the native library. Models added after this has run are not
        /// registered until it runs again.
        /// </summary>
        private void LoadModels()
        {
            foreach (DeviceModel model in models)
            {
                DeviceModel m = model;
                // The copy is needed because a foreach iteration variable cannot be passed by ref.
                TouchScreenInterop.NW_AddDeviceModel(ref m);
            }
        }

        /// <summary>
        /// Registers the models and callbacks, then reports whether the native library already
        /// counts any device: true for one or more, false for none. A false result still leaves the
        /// callbacks hooked, so devices plugged in later arrive through OnDeviceAdded.
        /// </summary>
        public bool Listen()
        {
            LoadModels();

            // NW_ControlWin7TouchScreenService is called with true only when TaskCommon.IsWhiteBox
            // finds the product name WhiteBox.
            if (TaskCommon.IsWhiteBox())
            {
                TouchScreenInterop.NW_ControlWin7TouchScreenService(true);
            }

            TouchScreenInterop.NW_AddOnDeviceAddedCallback(onDeviceAdded);
            TouchScreenInterop.NW_AddOnDeviceRemovedCallback(onDeviceRemoved);

            
            // The one message delegate serves both debug and console output, so both reach the log
            // with the same prefix.
            TouchScreenInterop.NW_SetOnDebugCallback(messageCallback);
            TouchScreenInterop.NW_SetOnConsoleCallback(messageCallback);
            TouchScreenInterop.NW_SetOnFileCallback(fileCallback);

            UInt32 numDevices = TouchScreenInterop.NW_GetNumberOfDevices();
            Logger.Log("DurianConnectionService - {0} devices found.", numDevices);
                       
            if (numDevices > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called by the native library with a new device id. It asks for the number of devices per
        /// model, walks each model that has devices, and compares each device's identifier with
        /// deviceId. A match creates a DurianDevice from that model's descriptor unless the id is
        /// already tracked. If the per-model query fails or no identifier matches, no event is
        /// raised.
        /// </summary>
        private void OnDeviceAdded(UInt32 deviceId)
        {
            DeviceModel foundModel = new DeviceModel();
            UsbDevice foundUsbDevice = new UsbDevice();
            
            UInt32 numberOfModels = TouchScreenInterop.NW_GetNumberOfDeviceModels();
            UInt32[] numberOfDevicesPerModel = new UInt32[numberOfModels];

            bool added = false;

            if (TouchScreenInterop.NW_GetNumberOfEachDeviceModel(numberOfModels, numberOfDevicesPerModel) == true)
            {
                // The !added test stops the scan after the model that held the match, but the
                // inner loop still finishes that model's devices.
                for (UInt32 modelIndex = 0; modelIndex < numberOfModels && !added; ++modelIndex)
                {
                    if (numberOfDevicesPerModel[modelIndex] > 0)
                    {
                        TouchScreenInterop.NW_GetDeviceModel(modelIndex, ref foundModel);

                        for (UInt32 deviceIndex = 0; deviceIndex < numberOfDevicesPerModel[modelIndex]; ++deviceIndex)
                        {
                            UInt32 deviceIndentifier = 0;

                            if (TouchScreenInterop.NW_GetDeviceModelByIndex(modelIndex, deviceIndex, ref deviceIndentifier, ref foundUsbDevice) && deviceIndentifier == deviceId)
                            {
                                added = true;
                                // A repeated add for an id already in the dictionary keeps the
                                // existing DurianDevice, yet DeviceAdded is still raised for it
                                // below.
                                if (!devices.ContainsKey(deviceId))
                                {
                                    devices.Add(deviceId, new DurianDevice(deviceId, foundModel, context));
                                }                              
                            }
                        }
                    }
                }
            }

            // If the device was added, notify listeners.
            if (added)
            {
                RaiseDeviceAdded(devices[deviceId]);
            }
        }

        private void RaiseDeviceAdded(IDevice device)
        {
            if (onDeviceAddedCallback != null)
            {
                onDeviceAddedCallback(device);
            }
        }

        /// <summary>
        /// An unknown id is logged and otherwise ignored. A known device is removed from the
        /// dictionary before DeviceRemoved is raised, so handlers no longer find it through the
        /// indexer or AvailableDevices.
        /// </summary>
        private void OnDeviceRemoved(UInt32 deviceId)
        {
            Logger.Log("DurianConnectionService - Device Removed. ID = {0}", deviceId);
            if (devices.ContainsKey(deviceId))
            {
                DurianDevice device = devices[deviceId];
                devices.Remove(deviceId);
                RaiseDeviceRemoved(device);
            }
        }

        private void RaiseDeviceRemoved(IDevice device)
        {
            if (onDeviceRemovedCallback != null)
            {
                onDeviceRemovedCallback(device);
            }
        }

        /// <summary>
        /// length counts UTF-16 characters, as PtrToStringUni expects.
        /// </summary>
        private void OnMessage(IntPtr messagePtr, Int32 length)
        {
            string message = Marshal.PtrToStringUni(messagePtr, length);
            Logger.Log("Durian - {0}", message);
        }

        /// <summary>
        /// Receives a named text file from native code, reading all three buffers as UTF-16 with
        /// the given character counts. Nothing is written when the file name or the contents are
        /// empty, though an empty extension is allowed. The package service creates the entry, and
        /// disposing the StreamWriter closes its stream. Only ObjectDisposedException is caught and
        /// logged; any other exception leaves the method.
        /// </summary>
        private void OnFile(IntPtr filenamePtr, Int32 filenameLength, IntPtr extensionPtr, Int32 extensionLength, IntPtr bufferPtr, Int32 bufferLength)
        {
            string filename = Marshal.PtrToStringUni(filenamePtr, filenameLength);
            string extension = Marshal.PtrToStringUni(extensionPtr, extensionLength);
            string buffer = Marshal.PtrToStringUni(bufferPtr, bufferLength);
            try
            {
                if (!String.IsNullOrEmpty(filename) && !String.IsNullOrEmpty(buffer))
                {
                    string contents = buffer;

                    using (var writer = new StreamWriter(PackageService.CreateAndIncrement(filename, extension, "text/plain").GetStream()))
                    {
                        writer.Write(contents);
                    }
                    Logger.Log("DurianDevice - {0}.{1} saved", filename, extension);
                }

            }
            catch (ObjectDisposedException exc)
            {
                Logger.Log("DurianDevice - {0}.{1} could not be saved. NWZ file already closed.", filename, extension);
                Logger.Log(exc.StackTrace);
            }
        }

        /// <summary>
        /// Returns null when no device is tracked. Otherwise it returns the first entry in
        /// dictionary enumeration order, which is not tied to model order or to when the device
        /// arrived.
        /// </summary>
        public IDevice GetFirstDevice()
        {
            if (devices.Count > 0)
                return devices.First().Value;
            return null;            
        }

        /// <summary>
        /// Throws KeyNotFoundException for an id that is not tracked, for example after the device
        /// was removed.
        /// </summary>
        public IDevice this[uint deviceId]
        {
            get
            {
                return devices[deviceId];
            }
        }

        /// <summary>
        /// Builds a new list on each read, so callers get a snapshot that later adds and removals
        /// do not change.
        /// </summary>
        public List<IDevice> AvailableDevices
        {
            get 
            {
                List<IDevice> list = new List<IDevice>();

                foreach (KeyValuePair<uint, DurianDevice> dev in devices)
                {
                    list.Add(dev.Value);
                }
                return list;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Unhooks the add and remove callbacks by passing the same delegate instances that Listen
        /// registered, then clears the debug, console and file callbacks by setting them to null.
        /// The devices dictionary is left as it is.
        /// </summary>
        public void Dispose()
        {
            TouchScreenInterop.NW_RemoveOnDeviceAddedCallback(onDeviceAdded);
            TouchScreenInterop.NW_RemoveOnDeviceRemovedCallback(onDeviceRemoved);

            TouchScreenInterop.NW_SetOnDebugCallback(null);
            TouchScreenInterop.NW_SetOnConsoleCallback(null);
            TouchScreenInterop.NW_SetOnFileCallback(null);
        }

        #endregion
    }
}
