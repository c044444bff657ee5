/*
 * Wraps one touch-screen device, identified by a numeric id, around the native TouchScreen, Driver
 * and linearise interop libraries. The constructor registers connect and disconnect callbacks that
 * take no device id. Connect adds six per-device callbacks. The native library then calls the
 * private On* handlers, which filter by id, keep the settings collection in step and raise the
 * public events. Most getters and setters forward to setting nodes addressed by parent and child
 * node ids, and the aperture helpers translate pixel positions for reversed cameras. A separate
 * group of methods loads, connects and unloads the driver library for raster capture, and tracks
 * its state in the driverConnected flag.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using Durian.Interop.Driver;
using Durian.Interop.DoubleArcLinearise;
using Durian.Interop.TouchScreen;
using Durian.Interop.Linearise;
using PuckSetup = Durian.Interop.Driver.PuckSetup;

namespace BlackBox.Core
{
    /// <summary>
    /// Implements IDevice. Instances are created internally from a device id, its DeviceModel and
    /// an execution context that supplies the logger and package services.
    /// </summary>
    public class DurianDevice :
        IDevice
    {
        #region Events

        /// <summary>
        /// Each public event forwards add and remove to a private event field. The On* handlers
        /// null-check and invoke these private fields, always passing this instance as the sender.
        /// </summary>
        public event ConnectionHandler Connected { add { connectionEvent += value; } remove { connectionEvent -= value; } }
        private event ConnectionHandler connectionEvent;

        public event ConnectionHandler Disconnected { add { disconnectionEvent += value; } remove { disconnectionEvent -= value; } }
        private event ConnectionHandler disconnectionEvent;

        public event ScopeHandler ScopeReceived { add { scopeEvent += value; } remove { scopeEvent -= value; } }
        private event ScopeHandler scopeEvent;

        public event ScopeChangeHandler ScopeChanged { add { scopeChangeEvent += value; } remove { scopeChangeEvent -= value; } }
        private event ScopeChangeHandler scopeChangeEvent;

        public event SettingHandler SettingsReceived { add { settingEvent += value; } remove { settingEvent -= value; } }
        private event SettingHandler settingEvent;

        public event SettingHandler SettingsCommitted { add { settingCommitEvent += value; } remove { settingCommitEvent -= value; } }
        private event SettingHandler settingCommitEvent;

        public event SettingHandler AllSettingsForced { add { forceAllSettingsEvent += value; } remove { forceAllSettingsEvent -= value; } }
        private event SettingHandler forceAllSettingsEvent;

        #endregion

        /// <summary>
        /// Native id used in every interop call. Each callback compares its deviceId argument
        /// against it.
        /// </summary>
        private readonly uint id;
        /// <summary>
        /// Set by Connect and OnDeviceConnected, and cleared by Disconnect and
        /// OnDeviceDisconnected. OnScopeReceived drops data while it is false.
        /// </summary>
        private bool connected;
        /// <summary>
        /// Only the driver methods of this class set or clear this flag. DriverLoaded, by contrast,
        /// asks the native library on every read.
        /// </summary>
        private bool driverConnected;
        private readonly Settings.DurianSettingsCollection settings;
        private readonly Tasks.ExecutionContext context;

        /// <summary>
        /// The delegates handed to native code are kept in these fields so they stay reachable for
        /// as long as they are registered. A collected delegate would leave native code holding a
        /// dead function pointer.
        /// </summary>
        private DeviceConnectedCallback deviceConnectedCallback;
        private DeviceDisconnectedCallback deviceDisconnectedCallback;
        private ScopeDataCallback scopeDataCallback;
        private ScopeChangeCallback scopeChangeCallback;
        private SettingsDataCallback settingsDataCallback;
        private CommitCallback commitCallback;
        private ForceAllSettingsCallback forceAllSettingsCallback;
        private LoadFactoryDefaultsCallback loadFactoryDefaultsCallback;

        /// <summary>
        /// Cached model description. Name and the ModelNumber getter read it instead of the device.
        /// </summary>
        private DeviceModel model;

        public bool DriverLoaded
        {
            // Queried from the native driver library on every read; nothing is cached.
            get { return DriverInterop.NWDriver_IsDriverLoaded(); }
        }

        public bool DriverConnected
        {
            get { return driverConnected; }
        }

        private Services.ILogService Logger
        {
            // Resolved from the context by key on each access. The as cast yields null when the
            // entry is missing or of another type, and a Logger.Log call would then throw a
            // NullReferenceException.
            get { return context["logger"] as Services.ILogService; }
        }

        private Services.IPackageService PackageService
        {
            // Looked up the same way as Logger, so it is null when the context has no matching
            // package entry.
            get { return context["package"] as Services.IPackageService; }
        }

        internal DurianDevice(uint deviceId, DeviceModel model, Tasks.ExecutionContext context)
        {
            this.id = deviceId;
            this.context = context;

            // Logger reads from context, so context must be assigned before this line. The
            // settings collection receives the logger once, at construction.
            this.settings = new Settings.DurianSettingsCollection(this, Logger);
            this.model = model;

            // The connect and disconnect registrations take no device id. Every instance therefore
            // hears about every device, and the handlers compare against Id.
            deviceConnectedCallback += OnDeviceConnected;
            TouchScreenInterop.NW_AddOnDeviceConnectedCallback(deviceConnectedCallback);

            deviceDisconnectedCallback += OnDeviceDisconnected;
            TouchScreenInterop.NW_AddOnDeviceDisconnectedCallback(deviceDisconnectedCallback);
        }

        public string GetDriverVersion()
        {
            ushort major, minor, patch, build;
            TouchScreenInterop.NW_GetSetting16(id, true, ParentNode.DRIVER_INFO, ChildNode.DRIVER_INFO_MAJORVERSION, out major);
            TouchScreenInterop.NW_GetSetting16(id, true, ParentNode.DRIVER_INFO, ChildNode.DRIVER_INFO_MINORVERSION, out minor);
            TouchScreenInterop.NW_GetSetting16(id, true, ParentNode.DRIVER_INFO, ChildNode.DRIVER_INFO_PATCHVERSION, out patch);
            TouchScreenInterop.NW_GetSetting16(id, true, ParentNode.DRIVER_INFO, ChildNode.DRIVER_INFO_BUILDVERSION, out build);

            return string.Format("{0}.{1}.{2}.{3}", major, minor, patch, build);
        }

        public string GetFirmwareVersion()
        {
            // Same pattern as GetDriverVersion, but reads 32-bit firmware nodes from the device
            // side (driver flag false).
            uint major, minor, patch, build;
            TouchScreenInterop.NW_GetSetting32(id, false, ParentNode.FIRMWARE_INFO, ChildNode.FIRMWARE_INFO_MAJORVERSION, out major);
            TouchScreenInterop.NW_GetSetting32(id, false, ParentNode.FIRMWARE_INFO, ChildNode.FIRMWARE_INFO_MINORVERSION, out minor);
            TouchScreenInterop.NW_GetSetting32(id, false, ParentNode.FIRMWARE_INFO, ChildNode.FIRMWARE_INFO_PATCHVERSION, out patch);
            TouchScreenInterop.NW_GetSetting32(id, false, ParentNode.FIRMWARE_INFO, ChildNode.FIRMWARE_INFO_BUILDVERSION, out build);

            return string.Format("{0}.{1}.{2}.{3}", major, minor, patch, build);
        }

        public uint Id
        {
            get { return id; }
        }

        public string Name
        {
            get { return model.Name; }
        }

        public uint ModelNumber
        {
            get 
            {
                // Comes from the DeviceModel given at construction. A value written through the
                // setter is therefore not seen by this getter on the same instance.
                return model.Model;
            } 
            set 
            {
                // Writes the MODEL_NUMBER node under FIRMWARE_INFO on the device side.
                TouchScreenInterop.NW_SetSetting32(id, false, ParentNode.FIRMWARE_INFO, ChildNode.MODEL_NUMBER, value);
            }
        }

        public uint SerialNumber
        {
            get 
            {
                // Starts at 0, and the success flag of the read is not checked before returning.
                uint value = 0;
                TouchScreenInterop.NW_GetSetting32(id, false, ParentNode.FIRMWARE_INFO, ChildNode.SERIAL_NUMBER, out value);
                return value;
            }
            set
            {
                TouchScreenInterop.NW_SetSetting32(id, false, ParentNode.FIRMWARE_INFO, ChildNode.SERIAL_NUMBER, value);
            }
        }

        public bool IsConnected
        {
            get { return connected; }
        }

        public void SetVidPid(ushort vid, ushort pid, ushort rev, bool driverMode)
        {
            // Forwards the USB ids, revision and driverMode flag straight to the library; nothing
            // is cached here.
            TouchScreenInterop.NW_SetUSBVidPid(id, vid, pid, rev, driverMode);
        }

        /// <summary>
        /// Runs on whatever thread the native library calls back on. On the first connection it
        /// loads the settings collection, so subscribers to Connected find settings already
        /// populated.
        /// </summary>
        private void OnDeviceConnected(uint deviceId)
        {
            // Ignore other devices.
            if (deviceId != Id)
                return;

            connected = true;
            if (!settings.IsLoaded)
            {
                settings.Load();
            }
            if (connectionEvent != null)
            {
                connectionEvent(this);
            }
        }

        /// <summary>
        /// Clears only the connected flag and raises Disconnected. The settings collection stays
        /// loaded, so a later reconnection does not reload it.
        /// </summary>
        private void OnDeviceDisconnected(uint deviceId)
        {
            // Ignore other devices.
            if (deviceId != Id)
                return;

            connected = false;

            if (disconnectionEvent != null)
            {
                disconnectionEvent(this);
            }
        }

        /// <summary>
        /// Registers the six per-device callbacks in a fixed order, then connects to the device
        /// instance. Each step runs only if every earlier one succeeded. A failed registration
        /// nulls its own field at once, so the rollback below removes only callbacks that were
        /// added. For example, if the commit callback fails, the scope, scope-change and settings
        /// callbacks are removed, and the force-all and factory-defaults steps never run.
        /// </summary>
        public bool Connect()
        {
            bool ok = true;
            scopeDataCallback += OnScopeReceived;
            if (!TouchScreenInterop.NW_AddScopeDataCallback(Id, scopeDataCallback))
            {
                Logger.Log("DurianDevice - Unable to add scope callback to device {0}.", Id);
                scopeDataCallback = null;
                ok = false;
            }
            if(ok)
            {
                scopeChangeCallback += OnScopeChanged;
                if (!TouchScreenInterop.NW_AddScopeChangeCallback(Id, scopeChangeCallback))
                {
                    Logger.Log("DurianDevice - Unable to add scope change callback to device {0}.", Id);
                    scopeChangeCallback = null;
                    ok = false;
                }
            }
            if (ok)
            {
                settingsDataCallback += OnSettingsReceived;
                if (!TouchScreenInterop.NW_AddSettingsDataCallback(Id, settingsDataCallback))
                {
                    Logger.Log("DurianDevice - Unable to add settings callback to device {0}.", Id);
                    settingsDataCallback = null;
                    ok = false;
                }
            }
            if (ok)
            {
                commitCallback += OnCommit;
                if (!TouchScreenInterop.NW_AddCommitCallback(Id, commitCallback))
                {
                    Logger.Log("DurianDevice - Unable to add commit callback to device {0}.", Id);
                    commitCallback = null;
                    ok = false;
                }
            }
            if (ok)
            {
                forceAllSettingsCallback += OnForceAllSettings;
                if (!TouchScreenInterop.NW_AddForceAllSettingsCallback(Id, forceAllSettingsCallback))
                {
                    Logger.Log("DurianDevice - Unable to add force settings callback to device {0}.", Id);
                    forceAllSettingsCallback = null;
                    ok = false;
                }
            }
            if (ok)
            {
                loadFactoryDefaultsCallback += OnLoadFactoryDefaults;
                if (!TouchScreenInterop.NW_AddLoadFactoryDefaultsCallback(Id, loadFactoryDefaultsCallback))
                {
                    Logger.Log("DurianDevice - Unable to add load factory defaults callback to device {0}.", Id);
                    loadFactoryDefaultsCallback = null;
                    ok = false;
                }
            }
            // The device connection is opened last, after all handlers are registered. Its failure
            // also triggers the rollback of all six callbacks.
            if (ok && !TouchScreenInterop.NW_ConnectToDeviceInstance(Id))
            {
                Logger.Log("DurianDevice - Unable to connect to device {0}.", Id);
                ok = false;
            }
            if(ok)
            {
                // Settings are not loaded here. OnDeviceConnected and OnSettingsReceived load them
                // when the device reports in.
                connected = true;
            }
            else
            {
                // Rollback: each registered callback is removed and its field nulled, so a later
                // Connect starts from empty delegates.
                if (scopeDataCallback != null)
                {
                    TouchScreenInterop.NW_RemoveScopeDataCallback(id, scopeDataCallback);
                    scopeDataCallback = null;
                }
                if (scopeChangeCallback != null)
                {
                    TouchScreenInterop.NW_RemoveScopeChangeCallback(Id, scopeChangeCallback);
                    scopeChangeCallback = null;
                }
                if (settingsDataCallback != null)
                {
                    TouchScreenInterop.NW_RemoveSettingsDataCallback(id, settingsDataCallback);
                    settingsDataCallback = null;
                }
                if (commitCallback != null)
                {
                    TouchScreenInterop.NW_RemoveCommitCallback(id, commitCallback);
                    commitCallback = null;
                }
                if (forceAllSettingsCallback != null)
                {
                    TouchScreenInterop.NW_RemoveForceAllSettingsCallback(id, forceAllSettingsCallback);
                    forceAllSettingsCallback = null;
                }
                if (loadFactoryDefaultsCallback != null)
                {
                    TouchScreenInterop.NW_RemoveLoadFactoryDefaultsCallback(id, loadFactoryDefaultsCallback);
                    loadFactoryDefaultsCallback = null;
                }
            }
            return ok;
        }

        /// <summary>
        /// Removes whichever callbacks are registered and clears the connected flag. Only those
        /// registrations and the flag are undone, and the result is always true.
        /// </summary>
        public bool Disconnect()
        {
            if (scopeDataCallback != null)
            {
                TouchScreenInterop.NW_RemoveScopeDataCallback(id, scopeDataCallback);
                scopeDataCallback = null;
            }
            if (scopeChangeCallback != null)
            {
                TouchScreenInterop.NW_RemoveScopeChangeCallback(Id, scopeChangeCallback);
                scopeChangeCallback = null;
            }
            if (settingsDataCallback != null)
            {
                TouchScreenInterop.NW_RemoveSettingsDataCallback(id, settingsDataCallback);
                settingsDataCallback = null;
            }
            if (commitCallback != null)
            {
                TouchScreenInterop.NW_RemoveCommitCallback(id, commitCallback);
                commitCallback = null;
            }
            if (forceAllSettingsCallback != null)
            {
                TouchScreenInterop.NW_RemoveForceAllSettingsCallback(id, forceAllSettingsCallback);
                forceAllSettingsCallback = null;
            }
            if (loadFactoryDefaultsCallback != null)
            {
                TouchScreenInterop.NW_RemoveLoadFactoryDefaultsCallback(id, loadFactoryDefaultsCallback);
                loadFactoryDefaultsCallback = null;
            }
            connected = false;
            
            return true;
        }

        public void Restart()
        {
            // Asks the firmware to restart. The connected flag is left to the disconnect and
            // connect callbacks that follow.
            TouchScreenInterop.NW_FirmwareRestart(id);
        }

        public void UpdateSettings()
        {
            // Refreshes every setting in the collection. OnSettingsReceived also uses it when a
            // notification has a zero parent or child id.
            settings.Update();
        }

        public Settings.DurianSettingsCollection Settings { get { return settings; } }

        /// <summary>
        /// Drops scope data while not connected or when it is for another device. The camera and
        /// LED indices arrive as bytes here.
        /// </summary>
        private void OnScopeReceived(uint deviceId, byte camera, byte led, ScopeType scopeType, uint length, uint[] data)
        {
            if (!connected)
                return;
            // Ignore other devices.
            if (deviceId != Id)
                return;

            if (scopeEvent != null)
            {
                scopeEvent(this, camera, led, scopeType, data);
            }
        }

        /// <summary>
        /// MarshalAs I1 marshals the native one-byte bool correctly. Unlike OnScopeReceived,
        /// changes are forwarded even while the connected flag is false.
        /// </summary>
        private void OnScopeChanged(uint deviceId, uint camera, uint led, ScopeType scopeType, [MarshalAs(UnmanagedType.I1)] bool on)
        {
            // Ignore other devices.
            if (deviceId != Id)
                return;

            if (scopeChangeEvent != null)
            {
                scopeChangeEvent(this, camera, led, scopeType, on);
            }
        }

        /// <summary>
        /// A non-zero eError is logged, but the refresh and the event still run. How much is
        /// refreshed depends on state: an unloaded collection is loaded whole, a zero parentId or
        /// childId refreshes every setting, and otherwise only the setting at driver, parentId and
        /// childId is updated. For example, parentId 0 with childId 5 still triggers a full Update.
        /// </summary>
        private void OnSettingsReceived(uint deviceId, bool driver, uint parentId, uint childId, uint eError)
        {
            // Ignore other devices.
            if (deviceId != Id)
                return;

            if (eError != 0)
                Logger.Log("DurianDevice - {1} settings update failed for device {0}, error {2}.", Id, driver ? "Driver" : "Device", eError);

            if (!settings.IsLoaded)
            {
                settings.Load();
            }
            else if (parentId == 0 || childId == 0)
            {
                UpdateSettings();
            }
            else
            {
                settings[driver, parentId, childId].Update();
            }

            if (settingEvent != null)
            {
                settingEvent(this, driver, eError);
            }
        }

        private void OnCommit(uint deviceId, bool driver, uint eError)
        {
            // In the failure message the placeholders are ordered differently from the success
            // one: {1} holds eError and {2} holds the driver-or-device word.
            if (eError == 0)
                Logger.Log("DurianDevice - All {1} settings committed for device {0}.", Id, driver ? "driver" : "device");
            else
                Logger.Log("DurianDevice - All {2} settings commit for device {0} failed, error {1}.", Id, eError, driver ? "driver" : "device");

            if (settingCommitEvent != null)
            {
                settingCommitEvent(this, driver, eError);
            }
        }

        /// <summary>
        /// After logging, the settings are read back from the side that was forced, whether or not
        /// the force succeeded. AllSettingsForced is raised only after that read request.
        /// </summary>
        private void OnForceAllSettings(uint deviceId, bool driver, uint eError)
        {
            if (eError == 0)
                Logger.Log("DurianDevice - {1} settings force to device {0}.", Id, driver ? "driver" : "device");
            else
                Logger.Log("DurianDevice - {2} settings force for device {0} failed, error {1}.", Id, eError, driver ? "driver" : "device");

            TouchScreenInterop.NW_ReadSettings(Id, driver);

            if (forceAllSettingsEvent != null)
            {
                forceAllSettingsEvent(this, driver, eError);
            }
        }

        /// <summary>
        /// Reads the settings back from the affected side after a factory-defaults load. No public
        /// event is raised for this callback.
        /// </summary>
        private void OnLoadFactoryDefaults(uint deviceId, bool driver, uint eError)
        {
            if (eError == 0)
                Logger.Log("DurianDevice - All {1} factory defaults loaded for device {0}.", Id, driver ? "driver" : "device");
            else
                Logger.Log("DurianDevice - All {2} factory defaults load for device {0} failed, error {1}.", Id, eError, driver ? "driver" : "device");

            TouchScreenInterop.NW_ReadSettings(Id, driver);
        }

        /// <summary>
        /// Runs on the finalizer thread. It disconnects first if still connected, then removes the
        /// two connect and disconnect callbacks registered in the constructor.
        /// </summary>
        ~DurianDevice()
        {
            if (IsConnected)
                Disconnect();

            TouchScreenInterop.NW_RemoveOnDeviceConnectedCallback(deviceConnectedCallback);
            deviceConnectedCallback -= OnDeviceConnected;

            TouchScreenInterop.NW_RemoveOnDeviceDisconnectedCallback(deviceDisconnectedCallback);
            deviceDisconnectedCallback -= OnDeviceDisconnected;
        }

        /// <summary>
        /// Get the scope data for a specific camera, led and scope type
        /// </summary>
        /// <param name="camera">0 - based index of camera</param>
        /// <param name="led">0 - based index of LED</param>
        /// <param name="scopeType">type of scope, eg, raw, fine,darthre etc.</param>
        public uint[] GetScope(uint camera, uint led, ScopeType scopeType)
        {
            // The buffer holds one entry per pixel, and scopeSize is given in bytes; for example,
            // 1024 pixels give 4096 bytes. TotalPixels is asked of the library on each call, and
            // the full array is returned whatever size comes back.
            uint[] scopeData = new uint[TotalPixels];
            uint scopeSize = TotalPixels * sizeof(uint);
            TouchScreenInterop.NW_GetScopeData(id, camera, led, scopeType, ref scopeSize, scopeData);
            return scopeData;
        }
        public double[] GetFilteredScope(uint camera, uint led)
        {
            // Doubles take 8 bytes each, so 1024 pixels give 8192 bytes.
            double[] scopeData = new double[TotalPixels];
            uint scopeSize = (TotalPixels * sizeof(double));
            TouchScreenInterop.NW_GetScopeDataFiltered(id, camera, led, ref scopeSize, scopeData);
            return scopeData;
        }
        public int[] GetNormalisedScope(uint camera, uint led)
        {
            // int and uint are both 4 bytes, so sizeof(uint) yields the right byte count for this
            // int array.
            int[] scopeData = new int[TotalPixels];
            uint scopeSize = TotalPixels * sizeof(uint);
            TouchScreenInterop.NW_GetScopeDataNormalised(id, camera, led, ref scopeSize, scopeData);
            return scopeData;
        }

        public uint[] GetReferenceScope(uint camera, uint led)
        {
            // Same sizing as GetScope, filled from the stored reference scope for this camera and
            // LED.
            uint[] scopeData = new uint[TotalPixels];
            uint scopeSize = TotalPixels * sizeof(uint);
            TouchScreenInterop.NW_GetScopeDataReference(id, camera, led, ref scopeSize, scopeData);
            return scopeData;
        }

        /// <summary>
        /// Statistics are taken on the RAW scope between the apertures that GetApertures reports. A
        /// reversed camera therefore uses the mirrored bounds.
        /// </summary>
        public ScopeStats GetScopeCalcStats(uint camera, uint led)
        {
            uint startAperture, stopAperture;
            GetApertures(camera, out startAperture, out stopAperture);

            ScopeStats ss = new ScopeStats();
            TouchScreenInterop.NW_ScopeCalcStats(id, camera, led, ScopeType.RAW, startAperture, stopAperture, true, ref ss);

            return ss;
        }

        /// <summary>
        /// Two peak finders. The double-arc path converts the samples to float, lets the library
        /// fill a 60-slot float array and copies all 60 values back, so peaks must have at least 60
        /// entries; troughs and the slice arrays are left untouched. Convert.ToUInt32 rounds each
        /// float to the nearest integer, ties to even. The other path passes the uint data, its
        /// length and all output arrays straight through. Both paths pass nMax by ref.
        /// </summary>
        public void GetPeaks(bool bDoubleArcLinearise, uint[] data, uint[] peaks, uint[] troughs, uint[] slicestart, uint[] sliceend, uint[] slicelevel, ref uint nMax)
        {
            if (bDoubleArcLinearise == true)
            {
                //need to convert data to float values
                float[] fPeaks = new float[60];
                float[] fData = new float[data.Length];
                for (int x = 0; x < data.Length; x++)
                    fData[x] = (float)data[x];
                DoubleArcLineariseInterop.NWDoubleArcLinearise_GetPeaks(Id, fData, fPeaks, ref nMax);
                for (int x = 0; x < fPeaks.Length; x++)
                    peaks[x] = Convert.ToUInt32(fPeaks[x]);
            }
            else
            {
                LineariseInterop.NWLinearise_GetPeaks(Id, data, (uint)data.Length, peaks, troughs, slicestart, sliceend, slicelevel, ref nMax);
            }
        }
        
        #region IDevice Members


        /// <summary>
        /// Not supported for this device type; reading it always throws NotSupportedException.
        /// </summary>
        public bool IsBlank
        {
            get { throw new NotSupportedException(); }
        }

        #endregion

        #region IDevice Members


        /// <summary>
        /// When the mode query fails, the property reports driver mode (true), so IsStandaloneMode
        /// then reads false.
        /// </summary>
        public bool IsDriverMode
        {
            get 
            {
                bool eDriverModeOn;
                if (TouchScreenInterop.NW_GetDriverMode(Id, out eDriverModeOn))
                    return eDriverModeOn;
                else
                    return true;
            }
        }

        #endregion

        #region IDevice Members


        public bool IsStandaloneMode
        {
            get { return !IsDriverMode; }
        }

        #endregion

        #region IDevice Members


        /// <summary>
        /// True only for firmware major version 5. Version 6 and above set the multiple flag, which
        /// cancels the result, and versions below 5 or a failed read give false. For example, 5
        /// gives true, while 6 and 4 both give false.
        /// </summary>
        public bool IsOTP
        {
            get 
            {
                bool bHasOTP = false;
                bool bHasMultipleOTP = false;
                uint nFWMajorVersion;
                if (TouchScreenInterop.NW_GetSetting32(Id, false, ParentNode.FIRMWARE_INFO, ChildNode.FIRMWARE_INFO_MAJORVERSION, out nFWMajorVersion))
                {
                    if (nFWMajorVersion >= 6)
                        bHasMultipleOTP = true;
                    if (nFWMajorVersion >= 5)
                        bHasOTP = true;
                }
                return bHasOTP && !bHasMultipleOTP;
            }
        }

        #endregion

        #region IDevice Members





        /// <summary>
        /// Reads the PIXMAP node under the camera's parent node into a fixed 14-byte buffer. The
        /// size goes in by ref and the whole buffer is wrapped in a PixMapValue.
        /// </summary>
        public Settings.PixMapValue GetPixMap(uint camera)
        {
            byte[] pixMap = new byte[12 + 2];
            uint size = (uint)pixMap.Length;
            TouchScreenInterop.NW_GetSettingAndSize(Id, false, TouchScreenInterop.NW_GetCameraParentNode(camera), ChildNode.PIXMAP, pixMap, ref size);
            return new Settings.PixMapValue(pixMap);
        }

        /// <summary>
        /// Parses the text form through PixMapValue and writes its bytes to the camera's PIXMAP
        /// node, passing the byte count explicitly.
        /// </summary>
        public void SetPixMap(uint camera, string value)
        {
            Settings.PixMapValue pm = new Settings.PixMapValue(value);
            byte[] setting = pm.Bytes;
            uint size = (uint)setting.Length;
            TouchScreenInterop.NW_SetSetting(Id, false, TouchScreenInterop.NW_GetCameraParentNode(camera), ChildNode.PIXMAP, setting, size, true);
        }

        #endregion

        #region IDevice Members


        /// <summary>
        /// On a reversed camera, the stored pixel range is mirrored against TOTAL_PIXELS from
        /// OP_SETUP, and start and stop swap roles. For example, with 1000 pixels, a stored start
        /// of 100 and stop of 900 give startAperture 99 and stopAperture 899.
        /// </summary>
        public void GetApertures(uint camera, out uint startAperture, out uint stopAperture)
        {
            bool isReversed = false;
            TouchScreenInterop.NW_IsReversed(id, camera, ref isReversed);
            ushort startAp, stopAp;
            TouchScreenInterop.NW_GetSetting16(id, false, TouchScreenInterop.NW_GetCameraParentNode(camera), ChildNode.START_APERTURE, out startAp);
            TouchScreenInterop.NW_GetSetting16(id, false, TouchScreenInterop.NW_GetCameraParentNode(camera), ChildNode.STOP_APERTURE, out stopAp);
            if (isReversed)
            {
                uint totalPixels = 0;
                TouchScreenInterop.NW_GetSetting32(id, false, ParentNode.OP_SETUP, ChildNode.TOTAL_PIXELS, out totalPixels);
                stopAperture = (totalPixels - 1) - startAp;
                startAperture = (totalPixels - 1) - stopAp;
            }
            else
            {
                startAperture = startAp;
                stopAperture = stopAp;
            }
        }

        #endregion
        #region IDevice Members


        /// <summary>
        /// Only dead zones 0 to 2 are read. Any other index returns 0 for both pixels without a
        /// call to the device.
        /// </summary>
        public void GetDeadZone(uint camera, ushort deadzone, out ushort startPixel, out ushort stopPixel)
        {
            switch (deadzone)
            {
                case 0: TouchScreenInterop.NW_GetSetting16(id, false, TouchScreenInterop.NW_GetCameraParentNode(camera), ChildNode.DEADZONE00_STARTPIXEL, out startPixel);
                        TouchScreenInterop.NW_GetSetting16(id, false, TouchScreenInterop.NW_GetCameraParentNode(camera), ChildNode.DEADZONE00_STOPPIXEL, out stopPixel);
                        break;
                case 1: TouchScreenInterop.NW_GetSetting16(id, false, TouchScreenInterop.NW_GetCameraParentNode(camera), ChildNode.DEADZONE01_STARTPIXEL, out startPixel);
                        TouchScreenInterop.NW_GetSetting16(id, false, TouchScreenInterop.NW_GetCameraParentNode(camera), ChildNode.DEADZONE01_STOPPIXEL, out stopPixel);
                        break;
                case 2: TouchScreenInterop.NW_GetSetting16(id, false, TouchScreenInterop.NW_GetCameraParentNode(camera), ChildNode.DEADZONE02_STARTPIXEL, out startPixel);
                        TouchScreenInterop.NW_GetSetting16(id, false, TouchScreenInterop.NW_GetCameraParentNode(camera), ChildNode.DEADZONE02_STOPPIXEL, out stopPixel);
                        break;
                default:startPixel = 0;
                        stopPixel = 0;
                        break;
            }
        }

        #endregion

        #region IDevice Members


        /// <summary>
        /// Binary saves the device side (driver flag false). A format not listed in the switch does
        /// nothing.
        /// </summary>
        public void SaveSettings(SettingFileFormat format, string filename)
        {
            switch (format)
            {
                case SettingFileFormat.FORMAT_BINARY:
                    TouchScreenInterop.NW_SaveSettings(id, false, filename);
                    break;
                case SettingFileFormat.FORMAT_XML:
                    TouchScreenInterop.NW_SaveSettingsXML(id, filename);
                    break;
            }
        }

        public void SaveSettings(SettingFileFormat format, Stream stream)
        {
            switch (format)
            {
                case SettingFileFormat.FORMAT_BINARY:
                    {
                        // Starts with an 8 KB buffer. If the call reports failure, the size
                        // written back through ref is used for one retry with a buffer of that
                        // length, and then size bytes are written to the stream.
                        byte[] buffer = new byte[8 * 1024];
                        uint size = (uint)buffer.Length;
                        if (!TouchScreenInterop.NW_SaveSettingsBuffer(id, false, buffer, ref size))
                        {
                            buffer = new byte[size];
                            TouchScreenInterop.NW_SaveSettingsBuffer(id, false, buffer, ref size);
                        }
                        stream.Write(buffer, 0, (int)size);
                    }
                    break;
                case SettingFileFormat.FORMAT_XML:
                    {
                        // Same grow-and-retry scheme, starting from a 100000-character
                        // StringBuilder. Here size counts characters.
                        StringBuilder sb = new StringBuilder(100000);
                        uint size = (uint)sb.Capacity;
                        if (!TouchScreenInterop.NW_SaveSettingsXMLBuffer(id, sb, ref size))
                        {
                            sb = new StringBuilder((int)size);
                            TouchScreenInterop.NW_SaveSettingsXMLBuffer(id, sb, ref size);
                        }
                        // Disposing the StreamWriter also closes the caller's stream, so that
                        // stream cannot be used after this call.
                        using (var sw = new StreamWriter(stream))
                        {
                            sw.Write(sb.ToString(0, (int)size));
                        }
                    }
                    break;
            }
        }
        #endregion
        #region IDevice Members


        /// <summary>
        /// Binary and XML loads read from the named file. A format not listed in the switch does
        /// nothing.
        /// </summary>
        public void LoadSettings(SettingFileFormat format, string filename)
        {
            switch (format)
            {
                case SettingFileFormat.FORMAT_BINARY:
                    TouchScreenInterop.NW_LoadSettings(id, filename);
                    break;
                case SettingFileFormat.FORMAT_XML:
                    TouchScreenInterop.NW_LoadSettingsXML(id, filename);
                    break;
            }
        }

        public void LoadSettings(SettingFileFormat format, Stream stream)
        {
            switch (format)
            {
                case SettingFileFormat.FORMAT_BINARY:
                    {
                        // Copies the whole stream into memory in 8 KB chunks, so the library
                        // receives one buffer with its exact length. Disposing the BinaryReader
                        // closes the caller's stream.
                        using(var br = new BinaryReader(stream))
                        using(var ms = new MemoryStream())
                        {
                            byte[] chunk = new byte[8 * 1024];
                            int read;
                            while ((read = br.Read(chunk, 0, chunk.Length)) > 0)
                                ms.Write(chunk, 0, read);
                            byte[] buffer = ms.ToArray();
                            uint size = (uint)buffer.Length;
                            TouchScreenInterop.NW_LoadSettingsBuffer(id, false, buffer, size);
                        }
                    }
                    break;
                case SettingFileFormat.FORMAT_XML:
                    {
                        using(var tr = new StreamReader(stream))
                        {
                            string xml = tr.ReadToEnd();
                            // The length passed is the string's character count. Disposing the
                            // StreamReader closes the caller's stream.
                            TouchScreenInterop.NW_LoadSettingsXMLBuffer(id, xml, (uint)xml.Length);
                        }
                    }
                    break;
            }
        }
        #endregion
        #region IDevice Members


        /// <summary>
        /// Inverse of GetApertures: on a reversed camera the value is mirrored, and the start and
        /// stop nodes swap. For example, with 1024 pixels, reversed, and a start value of 100,
        /// apValue becomes 923 and is written to STOP_APERTURE. GetApertures mirrors that back to a
        /// start of 100. The mirror here uses the TotalPixels property, while GetApertures reads
        /// the OP_SETUP TOTAL_PIXELS node.
        /// </summary>
        public void SetAperture(uint camera, ushort value, bool startPixel)
        {
            ushort apValue = value;
            bool isReversed = false;
            TouchScreenInterop.NW_IsReversed(id, camera, ref isReversed);
            if (isReversed)
                apValue = (ushort)((TotalPixels - 1) - value);
            if ((startPixel && !isReversed) || (!startPixel && isReversed))
            {
                TouchScreenInterop.NW_SetSetting16(id, false, TouchScreenInterop.NW_GetCameraParentNode(camera), ChildNode.START_APERTURE, apValue);
            }
            else
            {
                TouchScreenInterop.NW_SetSetting16(id, false, TouchScreenInterop.NW_GetCameraParentNode(camera), ChildNode.STOP_APERTURE, apValue);
            }
        }
        #endregion
        #region IDevice Members


        /// <summary>
        /// The child node is computed rather than switched: dead zone n uses DEADZONE00 plus 2n.
        /// This relies on each zone's start and stop nodes being two values apart. For example,
        /// zone 2's start is DEADZONE00_STARTPIXEL + 4.
        /// </summary>
        public void SetDeadZone(uint camera, ushort deadzone, bool startPixel, ushort value)
        {
            if (startPixel)
            {
                TouchScreenInterop.NW_SetSetting16(id, false, TouchScreenInterop.NW_GetCameraParentNode(camera), (ChildNode)((int)ChildNode.DEADZONE00_STARTPIXEL + (deadzone * 2)), value);
            }
            else
            {
                TouchScreenInterop.NW_SetSetting16(id, false, TouchScreenInterop.NW_GetCameraParentNode(camera), (ChildNode)((int)ChildNode.DEADZONE00_STOPPIXEL + (deadzone * 2)), value);
            }
        }

        #endregion
                #region IDevice Members
        /// <summary>
        /// Turning on sets up and connects the driver, points raster output at raster.csv under
        /// TaskCommon.FileOutputPath and asks for a raster count of 255. A failure in either of the
        /// last two steps undoes the earlier ones. Turning off reverses these steps and unloads the
        /// driver.
        /// </summary>
        public bool SetRasterSave(bool p_bOn)
        {
            if (p_bOn)
            {
                if (!DriverInterop.NWDriver_Setup(id))
                    return false;
                if (!DriverInterop.NWDriver_Connect(id))
                    return false;
                string outputPath = TaskCommon.FileOutputPath;
                string RasterSavePath = System.IO.Path.Combine(outputPath, "raster.csv");
                if (!DriverInterop.NWDriver_SetRasterSave(id, RasterSavePath))
                {
                    DriverInterop.NWDriver_Disconnect();
                    return false;
                }
                if (!DriverInterop.NWDriver_SetRasterCount(255))
                {
                    DriverInterop.NWDriver_SetRasterSave(id, "");
                    DriverInterop.NWDriver_Disconnect();
                    return false;
                }
            }
            else
            {
                DriverInterop.NWDriver_SetRasterCount(0);
                // Pauses 250 ms after zeroing the raster count, before the save path is cleared.
                // This matches the default wait in SetRasterImageCallback.
                Thread.Sleep(250);
                DriverInterop.NWDriver_SetRasterSave(id, "");
                DriverInterop.NWDriver_Disconnect();
                driverConnected = false;
                DriverInterop.NWDriver_Unload(true);
            }
            return true;
        }
        public bool SetRasterImageCallback(RasterImageCallback f, IntPtr param)
        {
            // Uses a 250 ms wait when the callback is being cleared.
            return SetRasterImageCallback(f, param, 250);
        }

        public bool SetRasterImageCallback(RasterImageCallback f, IntPtr param, int waitForRaster)
        {

            // A non-null callback loads and connects the driver when needed, installs the callback
            // and requests a raster count of 255; if either of the last two fails, the driver is
            // disconnected. A null callback stops rasters, waits waitForRaster milliseconds and
            // then clears the callback. In that case the driver stays loaded and connected.
            bool ok = false;
            if (f != null)
            {
                if (!DriverInterop.NWDriver_IsDriverLoaded())
                    if (!DriverInterop.NWDriver_Setup(id))
                        return ok;
                if (!driverConnected)
                {
                    if (!DriverInterop.NWDriver_Connect(id))
                        return ok;
                    driverConnected = true;
                }
                if (!DriverInterop.NWDriver_SetRasterImageCallback(f, param))
                {
                    DriverInterop.NWDriver_Disconnect();
                    driverConnected = false;
                    return ok;
                }
                if (!DriverInterop.NWDriver_SetRasterCount(255))
                {
                    DriverInterop.NWDriver_Disconnect();
                    driverConnected = false;
                    return ok;
                }
                ok = true;
            }
            else
            {
                DriverInterop.NWDriver_SetRasterCount(0);
                Thread.Sleep(waitForRaster);  // needed incase there are spurious events
                if (DriverInterop.NWDriver_SetRasterImageCallback(null, IntPtr.Zero))
                {
                    ok = true;
                }
            }
            return ok;
        }

        #endregion
        #region IDevice Members
        public bool SetPuckSetupMode(bool on, PuckSetup.PuckSetupNotifyCallback puckSetupNotifyCB)
        {
            // Only the off case acts: it waits 2 s, disconnects the driver, waits 1 s more and
            // unloads it. The result is always true.
            if (!on)
            {
                Thread.Sleep(2000);
                DriverInterop.NWDriver_Disconnect();
                driverConnected = false;
                Thread.Sleep(1000);
                DriverInterop.NWDriver_Unload(true);
            }
            return true;
        }
        #endregion

        #region BSClient Members
        public bool SetDevicePath(StringBuilder devicePath)
        {
            bool ok = false;
            // Only attempted while the driver is loaded and this instance has not connected to it;
            // otherwise the method returns false without calling the library.
            if (DriverInterop.NWDriver_IsDriverLoaded() && !driverConnected)
            {
                ok = DriverInterop.NWDriver_SetDevicePath(Id, devicePath);
            }
            return ok;
        }

        #endregion
        #region IDevice Members


        public bool LoadDriver()
        {
            // Sets up the driver only when it is not already loaded, then reports the loaded state
            // afresh.
            if (!DriverInterop.NWDriver_IsDriverLoaded())
            {
                DriverInterop.NWDriver_Setup(id);
            }
            return DriverInterop.NWDriver_IsDriverLoaded();
        }

        #endregion

        #region IDevice Members


        public bool UnloadDriver()
        {
            // Returns whether the driver is still loaded, so a true result means the unload did
            // not take effect.
            if (DriverInterop.NWDriver_IsDriverLoaded())
            {
                DriverInterop.NWDriver_Unload(true);
            }
            return DriverInterop.NWDriver_IsDriverLoaded();
        }

        #endregion

        #region IDevice Members


        public bool ConnectDriver()
        {
            // Connects only once. A failed connect leaves the flag false, so the next call tries
            // again.
            if (!driverConnected)
            {
                driverConnected = DriverInterop.NWDriver_Connect(id);
            }
            return driverConnected;
        }

        #endregion

        #region IDevice Members


        public void DisconnectDriver()
        {
            // Disconnects only if this instance recorded a driver connection.
            if (driverConnected)
            {
                DriverInterop.NWDriver_Disconnect();
                driverConnected = false;
            }
        }

        #endregion

        #region IDevice Members

        public bool SelectLEDSequence(byte TouchSeq)
        {
            // Both LED methods forward to the library and return its success flag unchanged.
            return TouchScreenInterop.NW_SetActiveSequence(id, TouchSeq);
        }

        #endregion

        #region IDevice Members


        public bool EnableLEDSequence(bool On)
        {
            return TouchScreenInterop.NW_SetLEDSequence(id, On);
        }

        #endregion

        #region IDevice Members


        /// <summary>
        /// These counts come from the library on every read. The scope getters call TotalPixels
        /// once per call to size their buffers.
        /// </summary>
        public uint TotalPixels
        {
            get 
            {
                return TouchScreenInterop.NW_GetTotalPixels(id);
            }

        }

        public uint NumCameras
        {
            get
            {
                return TouchScreenInterop.NW_GetNumberOfCameras(id);
            }
        }
        public uint NumLedsPerCamera
        {
            get
            {
                return TouchScreenInterop.NW_GetNumberOfLEDs(id);
            }
        }

        #endregion

        #region IDevice Members

        public bool EnableScope(uint camera, uint led, ScopeType scopeType, bool enable)
        {
            // The scope enable and query methods forward per camera, LED and scope type. Scope
            // data then arrives through OnScopeReceived as ScopeReceived events.
            return TouchScreenInterop.NW_SetCamera(id, camera, led, scopeType, enable);
        }

        #endregion

        #region IDevice Members


        public bool IsScopeEnabled(uint camera, uint led, ScopeType scopeType)
        {
            return TouchScreenInterop.NW_GetCamera(id, camera, led, scopeType);
        }

        #endregion

        #region IDevice Members


        public bool EnableScopeForAllCameras(ScopeType scopeType, bool enable)
        {
            // Applies the enable flag for one scope type across all cameras in a single library
            // call.
            return TouchScreenInterop.NW_SetAllCameras(id, scopeType, enable);
            
        }

        #endregion

        #region IDevice Members


        public bool EnablePenPressure(bool p_bEnable)
        {
            // The pen and report-mode methods below are direct forwards that return the library's
            // result.
            return TouchScreenInterop.NW_EnablePenPressure(id, p_bEnable);                        
        }

        #endregion

        #region IDevice Members


        public bool EnablePenShuttersForAllCameras(bool p_bEnable)
        {
            return TouchScreenInterop.NW_EnableAllPenShutters(id, p_bEnable);            
        }

        #endregion

        #region IDevice Members


        public bool IsReportModeOn(ReportMode p_eReportMode)
        {
            return TouchScreenInterop.NW_IsReportModeOn(id, p_eReportMode);
        }

        #endregion

        #region IDevice Members


        public bool SetReportMode(ReportMode p_eReportMode, bool p_bEnable)
        {
            return TouchScreenInterop.NW_SetReportMode(id, p_eReportMode,p_bEnable);
        }

        #endregion

        #region IDevice Members


        public void ResetFilteredScope()
        {
            // Clears the library's filtered scope state that GetFilteredScope reads from.
            TouchScreenInterop.NW_ResetFilteredScope(id);
        }

        #endregion


        #region IDevice Members


        public void SaveReferenceScopes()
        {
            // Stores the current scopes as references, which GetReferenceScope reads and
            // AreReferenceScopesSaved reports on.
            TouchScreenInterop.NW_SaveReferenceScopes(id);
        }

        #endregion

        #region IDevice Members


        public bool AreReferenceScopesSaved()
        {
            return TouchScreenInterop.NW_AreReferenceScopesSaved(id);
        }

        #endregion
    }
}
