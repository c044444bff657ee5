/*
 * The contract of one touch controller. It offers events for connection, scope data and settings
 * replies, identity and mode flags, and version queries. It also covers connect, restart and
 * settings refresh, and per-camera pixel maps, apertures and dead zones. Settings can be saved to
 * a stream, and the driver can be loaded and connected. Settings reads the current collection.
 */
using System;
using System.IO;
using Durian.Interop.Driver;
using PuckSetup = Durian.Interop.Driver.PuckSetup;

namespace BlackBox.Core
{
    /// <summary>
    /// One connected touch screen controller.
    /// </summary>
    public interface IDevice
    {
        event ConnectionHandler Connected;
        event ScopeHandler ScopeReceived;
        event SettingHandler SettingsReceived;
        event SettingHandler AllSettingsForced;

        uint Id { get; }
        string Name { get; }
        uint ModelNumber { get; }
        uint SerialNumber { get; }
        bool DriverLoaded { get; }
        bool DriverConnected { get; }
        bool IsDriverMode { get; }
        bool IsStandaloneMode { get; }
        bool IsOTP { get; }
        uint TotalPixels { get; }
        uint NumCameras { get; }
        Settings.DurianSettingsCollection Settings { get; }

        string GetDriverVersion();
        string GetFirmwareVersion();
        bool Connect();
        bool Disconnect();
        void Restart();
        void UpdateSettings();

        /// <summary>
        /// A pixel map is read as a PixMapValue but written as a string.
        /// </summary>
        Settings.PixMapValue GetPixMap(uint camera);
        void SetPixMap(uint camera, string value);
        void GetApertures(uint camera, out uint startAperture, out uint stopAperture);
        /// <summary>
        /// The deadzone value goes in; the start and stop pixels come back through the out
        /// parameters.
        /// </summary>
        void GetDeadZone(uint camera, ushort deadzone, out ushort startPixel, out ushort stopPixel);

        /// <summary>
        /// BINARY and FORMAT_BINARY, and XML and FORMAT_XML, are the same value here.
        /// </summary>
        void SaveSettings(SettingFileFormat format, Stream stream);

        bool SetRasterImageCallback(RasterImageCallback f, IntPtr param);
        bool SetPuckSetupMode(bool on, PuckSetup.PuckSetupNotifyCallback puckSetupNotifyCB);
        bool LoadDriver();
        bool UnloadDriver();
        bool ConnectDriver();
        void DisconnectDriver();
    }
}
