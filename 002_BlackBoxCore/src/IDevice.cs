using System;
using System.IO;
using Durian.Interop.Driver;
using Durian.Interop.TouchScreen;
using PuckSetup = Durian.Interop.Driver.PuckSetup;

namespace BlackBox.Core
{
    /// <summary>
    /// One connected touch screen controller.
    /// </summary>
    public interface IDevice
    {
        event ConnectionHandler Connected;
        event ConnectionHandler Disconnected;
        event ScopeHandler ScopeReceived;
        event ScopeChangeHandler ScopeChanged;
        event SettingHandler SettingsReceived;
        event SettingHandler SettingsCommitted;
        event SettingHandler AllSettingsForced;

        uint Id { get; }
        string Name { get; }
        uint ModelNumber { get; }
        uint SerialNumber { get; }
        bool IsConnected { get; }
        bool DriverLoaded { get; }
        bool DriverConnected { get; }
        bool IsBlank { get; }
        bool IsDriverMode { get; }
        bool IsStandaloneMode { get; }
        bool IsOTP { get; }
        uint TotalPixels { get; }
        uint NumCameras { get; }
        uint NumLedsPerCamera { get; }
        Settings.DurianSettingsCollection Settings { get; }

        string GetDriverVersion();
        string GetFirmwareVersion();
        bool Connect();
        bool Disconnect();
        void Restart();
        void UpdateSettings();

        Settings.PixMapValue GetPixMap(uint camera);
        void SetPixMap(uint camera, string value);
        void GetApertures(uint camera, out uint startAperture, out uint stopAperture);
        void GetDeadZone(uint camera, ushort deadzone, out ushort startPixel, out ushort stopPixel);
        void SetAperture(uint camera, ushort value, bool startPixel);
        void SetDeadZone(uint camera, ushort deadzone, bool startPixel, ushort value);

        void SaveSettings(SettingFileFormat format, string filename);
        void SaveSettings(SettingFileFormat format, Stream stream);
        void LoadSettings(SettingFileFormat format, string filename);
        void LoadSettings(SettingFileFormat format, Stream stream);

        bool SetRasterSave(bool p_bOn);
        bool SetRasterImageCallback(RasterImageCallback f, IntPtr param);
        bool SetRasterImageCallback(RasterImageCallback f, IntPtr param, int waitForRaster);
        bool SetPuckSetupMode(bool on, PuckSetup.PuckSetupNotifyCallback puckSetupNotifyCB);
        bool LoadDriver();
        bool UnloadDriver();
        bool ConnectDriver();
        void DisconnectDriver();

        bool SelectLEDSequence(byte TouchSeq);
        bool EnableLEDSequence(bool On);
        bool EnableScope(uint camera, uint led, ScopeType scopeType, bool enable);
        bool IsScopeEnabled(uint camera, uint led, ScopeType scopeType);
        bool EnableScopeForAllCameras(ScopeType scopeType, bool enable);
        bool EnablePenPressure(bool p_bEnable);
        bool EnablePenShuttersForAllCameras(bool p_bEnable);
        bool IsReportModeOn(ReportMode p_eReportMode);
        bool SetReportMode(ReportMode p_eReportMode, bool p_bEnable);
        void ResetFilteredScope();
        void SaveReferenceScopes();
        bool AreReferenceScopesSaved();
    }
}
