// Stands in for the controller board's native driver library (Durian.Interop.TouchScreen.TouchScreenInterop):
// every function answers from the simulated devices of SimulatedDevice.cs (discovery lists them all, the other
// functions answer for the device id they are given). Discovery, connection, restart, settings, parameter
// requests, scopes (SimulatedScopes.cs), touch streams and calibration (SimulatedTouches.cs) are simulated
// (the geometry getters are consistent with the settings file), and the host's touch screen service is started
// and stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Durian.Simulation;
using Cal = Durian.Interop.Calibration;

namespace Durian.Interop.TouchScreen
{
    /// <summary>
    /// Looks up the SimulatedDevice for the given id in nearly every call, returns false when there
    /// is none, and otherwise forwards to that device's settings, flags, scopes or callback lists.
    /// Answers never reach callbacks inline: they go through Dispatcher.Post or PostEach, or
    /// through the device's Post methods. Typed setting reads share Get, which falls back to eight
    /// zero bytes on a miss, so the BitConverter conversions still run while the method returns
    /// false. Scope and setting reads copy as much as fits, while the save-to-buffer calls copy
    /// only when everything fits; each sets the full size and returns whether the buffer was large
    /// enough.
    /// </summary>
    public static class TouchScreenInterop
    {
        // nested enum, used as (TouchScreenInterop.Touch_State_t)zPacket.nStatus and (ushort)Touch_State_t.NEW
        public enum Touch_State_t : ushort { NEW = 1, EXCLUDE = 2, UNTOUCH = 3, VFADE = 4, VRESERVED = 5 }

        // ---- device discovery / models ----
        public static bool NW_AddDeviceModel(ref DeviceModel model) { SimulatedDevice.AddModel(model); return true; }
        public static uint NW_GetNumberOfDevices() { return (uint)SimulatedDevice.Devices.FindAll(d => d.IsPresent).Count; }
        public static uint NW_GetNumberOfDeviceModels() { lock (SimulatedDevice.Models) return (uint)SimulatedDevice.Models.Count; }
        public static bool NW_GetNumberOfEachDeviceModel(uint numberOfModels, uint[] numberOfDevicesPerModel) { for (int i = 0; i < numberOfModels && i < numberOfDevicesPerModel.Length; i++) numberOfDevicesPerModel[i] = (uint)SimulatedDevice.PresentOfModel(i).Count; return true; }
        public static bool NW_GetDeviceModel(uint modelIndex, ref DeviceModel model) { lock (SimulatedDevice.Models) { if (modelIndex >= SimulatedDevice.Models.Count) return false; model = SimulatedDevice.Models[(int)modelIndex]; return true; } }
        public static bool NW_GetDeviceModelByIndex(uint modelIndex, uint deviceIndex, ref uint deviceId, ref UsbDevice usbDevice) { List<SimulatedDevice> present = SimulatedDevice.PresentOfModel((int)modelIndex); if (deviceIndex >= present.Count) return false; deviceId = present[(int)deviceIndex].Id; return true; }
        public static bool NW_AddOnDeviceAddedCallback(DeviceAddedCallback cb) { if (SimulatedDevice.Added.Add(cb)) foreach (SimulatedDevice d in SimulatedDevice.Devices.FindAll(x => x.IsPresent)) { uint id = d.Id; Dispatcher.Post(() => cb(id)); } return true; }
        public static bool NW_RemoveOnDeviceAddedCallback(DeviceAddedCallback cb) { SimulatedDevice.Added.Remove(cb); return true; }
        public static bool NW_AddOnDeviceRemovedCallback(DeviceRemovedCallback cb) { SimulatedDevice.Removed.Add(cb); return true; }
        public static bool NW_RemoveOnDeviceRemovedCallback(DeviceRemovedCallback cb) { SimulatedDevice.Removed.Remove(cb); return true; }
        public static bool NW_AddOnDeviceConnectedCallback(DeviceConnectedCallback cb) { SimulatedDevice.Connected.Add(cb); return true; }
        public static bool NW_RemoveOnDeviceConnectedCallback(DeviceConnectedCallback cb) { SimulatedDevice.Connected.Remove(cb); return true; }
        public static bool NW_AddOnDeviceDisconnectedCallback(DeviceDisconnectedCallback cb) { SimulatedDevice.Disconnected.Add(cb); return true; }
        public static bool NW_RemoveOnDeviceDisconnectedCallback(DeviceDisconnectedCallback cb) { SimulatedDevice.Disconnected.Remove(cb); return true; }
        public static bool NW_ConnectToDeviceInstance(uint deviceId) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; if (!d.IsPresent) return false; d.Connect(); return true; }
        public static bool NW_InitiateCheckForDeviceChanges() { foreach (SimulatedDevice d in SimulatedDevice.Devices.FindAll(x => x.IsPresent)) d.PostAdded(SimulatedDevice.Added); return true; }
        public static bool NW_ControlWin7TouchScreenService(bool on) { return true; }
        public static bool NW_Win7TouchScreenService(bool start, bool b) { SimulatedDevice.Instance.SetFlag("Win7TouchScreenService", start); return true; }
        // Not of the driver library: whether the host's touch screen service runs, as the last NW_Win7TouchScreenService
        // left it (kept by the first simulated device; stopped until started).
        public static bool Win7TouchScreenServiceRunning() { return SimulatedDevice.Instance.GetFlag("Win7TouchScreenService"); }
        public static bool NW_SetOnConsoleCallback(MessageCallback cb) { return true; }
        public static bool NW_SetOnDebugCallback(MessageCallback cb) { return true; }
        public static bool NW_SetOnFileCallback(FileCallback cb) { return true; }

        // ---- device-level ----
        public static bool NW_FirmwareRestart(uint deviceId) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.Restart(); return true; }
        public static bool NW_SetUSBVidPid(uint deviceId, ushort vid, ushort pid, ushort rev, bool driverMode) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.Settings.SetUsb(vid, pid, rev, driverMode, true); return true; }
        public static bool NW_GetDriverMode(uint deviceId, out bool driverModeOn) { SimulatedDevice d = SimulatedDevice.Get(deviceId); driverModeOn = d != null && d.DriverMode; return d != null; }
        public static bool NW_SetDriverMode(uint deviceId, bool on) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; if (d.DriverMode != on) { d.DriverMode = on; d.Restart(); } return true; }
        public static bool NW_GetDeviceInfo(uint deviceId) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.PostDeviceInfo(); return true; }
        public static bool NW_AddDeviceInfoCallback(uint deviceId, DeviceInfoCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.DeviceInfo.Add(cb); return true; }
        public static bool NW_RemoveDeviceInfoCallback(uint deviceId, DeviceInfoCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.DeviceInfo.Remove(cb); return true; }
        public static uint NW_GetTotalPixels(uint deviceId) { return TotalPixels(deviceId); }
        public static uint NW_GetNumberOfCameras(uint deviceId) { SimulatedDevice d = SimulatedDevice.Get(deviceId); return d == null ? 0 : d.NumCameras; }
        public static uint NW_GetNumberOfLEDs(uint deviceId) { SimulatedDevice d = SimulatedDevice.Get(deviceId); return d == null ? 0 : d.NumLEDs; }
        public static ParentNode NW_GetCameraParentNode(uint camera) { return SimulatedDevice.FirstCameraNode + (int)camera; }
        public static CameraType NW_GetCameraType(uint deviceId) { SimulatedDevice d = SimulatedDevice.Get(deviceId); return d == null ? CameraType.KF : d.CameraType; }
        public static bool NW_GetCameraVisualPixelRange(uint deviceId, uint camera, out uint start, out uint end) { start = 0; end = TotalPixels(deviceId); if (end > 0) end--; return SimulatedDevice.Get(deviceId) != null; }
        public static bool NW_IsReversed(uint deviceId, uint camera, ref bool reversed) { reversed = false; return SimulatedDevice.Get(deviceId) != null; }
        public static bool NW_Is10BitScope(uint deviceId) { return false; }
        public static bool NW_SetActiveSequence(uint deviceId, byte sequence) { return true; }
        public static bool NW_SetLEDSequence(uint deviceId, bool on) { return true; }
        public static bool NW_EnablePenPressure(uint deviceId, bool enable) { return true; }
        public static bool NW_EnableAllPenShutters(uint deviceId, bool enable) { return true; }
        public static bool NW_IsReportModeOn(uint deviceId, ReportMode mode) { SimulatedDevice d = SimulatedDevice.Get(deviceId); return d != null && d.GetFlag("ReportMode." + mode); }
        public static bool NW_SetReportMode(uint deviceId, ReportMode mode, bool on) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.SetFlag("ReportMode." + mode, on); return true; }
        public static bool NW_SetOffscreenMode(uint deviceId, uint mode) { return true; }
        public static bool NW_SetTouchPositionFilters(uint deviceId, bool on) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.SetFlag("TouchPositionFilters", on); return true; }
        public static bool NW_GetTouchPositionFilters(uint deviceId, ref bool on) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; on = d.GetFlag("TouchPositionFilters"); return true; }
        public static bool NW_UpdateCameras(uint deviceId) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; uint id = d.Id; Dispatcher.PostEach(d.CameraUpdate, cb => cb(id, 0)); return true; }
        public static bool NW_AddCameraUpdateCallback(uint deviceId, CameraUpdateCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.CameraUpdate.Add(cb); return true; }
        public static bool NW_RemoveCameraUpdateCallback(uint deviceId, CameraUpdateCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.CameraUpdate.Remove(cb); return true; }

        // ---- parameter (async, answered through ParameterDataCallback) ----
        public static bool NW_AddParameterDataCallback(uint deviceId, ParameterDataCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.ParameterData.Add(cb); return true; }
        public static bool NW_RemoveParameterDataCallback(uint deviceId, ParameterDataCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.ParameterData.Remove(cb); return true; }
        public static bool NW_GetBulk(uint deviceId, ref bool on) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; on = d.GetFlag(Parameter.BULK.ToString()); return true; }
        public static bool NW_SetBulk(uint deviceId, bool on) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.SetParameterFlag(Parameter.BULK, on); return true; }
        public static bool NW_GetMouse(uint deviceId, ref bool on) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; on = d.GetFlag(Parameter.NW_GET_MOUSE.ToString()); return true; }
        public static bool NW_SetMouse(uint deviceId, bool on) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.SetParameterFlag(Parameter.NW_GET_MOUSE, on); return true; }
        public static bool NW_GetProcessWaveform(uint deviceId, ref bool on) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; on = d.GetFlag(Parameter.PROCESS_WAVEFORM.ToString()); return true; }
        public static bool NW_SetProcessWaveform(uint deviceId, bool on) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.SetParameterFlag(Parameter.PROCESS_WAVEFORM, on); return true; }
        public static bool NW_GetUseEdgesBetween(uint deviceId, ref bool on) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; on = d.GetFlag(Parameter.GET_USE_EDGES_BETWEEN.ToString()); return true; }
        public static bool NW_SetUseEdgesBetween(uint deviceId, bool on) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.SetParameterFlag(Parameter.GET_USE_EDGES_BETWEEN, on); return true; }
        public static bool NW_GetPenPressure(uint deviceId) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.ReadPenPressure(); return true; }
        public static bool NW_GetI2CPort(uint deviceId, byte address, byte length) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.ReadI2C(address, length); return true; }
        public static bool NW_SetI2CPort(uint deviceId, byte address, byte data) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.WriteI2C(address, data); return true; }

        // ---- scopes ----
        public static bool NW_AddScopeDataCallback(uint deviceId, ScopeDataCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.ScopeData.Add(cb); d.StartFrames(); return true; }
        public static bool NW_RemoveScopeDataCallback(uint deviceId, ScopeDataCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.ScopeData.Remove(cb); return true; }
        public static bool NW_AddScopeChangeCallback(uint deviceId, ScopeChangeCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.ScopeChange.Add(cb); return true; }
        public static bool NW_RemoveScopeChangeCallback(uint deviceId, ScopeChangeCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.ScopeChange.Remove(cb); return true; }
        public static bool NW_GetCamera(uint deviceId, uint camera, uint led, ScopeType scopeType) { SimulatedDevice d = SimulatedDevice.Get(deviceId); return d != null && d.IsScopeOn(camera, scopeType); }
        public static bool NW_SetCamera(uint deviceId, uint camera, uint led, ScopeType scopeType, bool on) { SimulatedDevice d = SimulatedDevice.Get(deviceId); return d != null && d.SetScope(camera, led, scopeType, on); }
        public static bool NW_SetAllCameras(uint deviceId, ScopeType scopeType, bool on) { SimulatedDevice d = SimulatedDevice.Get(deviceId); return d != null && d.SetAllScopes(scopeType, on); }
        public static bool NW_CaptureScope(uint deviceId, uint camera, uint led, ScopeType scopeType) { SimulatedDevice d = SimulatedDevice.Get(deviceId); return d != null && d.AskScope(camera, scopeType); }
        public static bool NW_GetScopeData(uint deviceId, uint camera, uint led, ScopeType scopeType, ref uint sizeBytes, uint[] data) { SimulatedDevice d = SimulatedDevice.Get(deviceId); uint[] frame = d == null ? null : d.Scope(camera, led, scopeType); return Fill(frame, ref sizeBytes, data, sizeof(uint), i => frame[i]); }
        public static bool NW_GetScopeDataFiltered(uint deviceId, uint camera, uint led, ref uint sizeBytes, double[] data) { SimulatedDevice d = SimulatedDevice.Get(deviceId); uint[] frame = d == null ? null : d.Scope(camera, led, ScopeType.SCOPE_NORMAL); return Fill(frame, ref sizeBytes, data, sizeof(double), i => (double)frame[i]); }
        public static bool NW_GetScopeDataNormalised(uint deviceId, uint camera, uint led, ref uint sizeBytes, int[] data) { SimulatedDevice d = SimulatedDevice.Get(deviceId); uint[] frame = d == null ? null : d.Scope(camera, led, ScopeType.SCOPE_NORMAL); uint[] reference = d == null ? null : d.ReferenceScope(camera, led); return Fill(frame, ref sizeBytes, data, sizeof(int), i => (int)frame[i] - (int)reference[i]); }
        public static bool NW_GetScopeDataReference(uint deviceId, uint camera, uint led, ref uint sizeBytes, uint[] data) { SimulatedDevice d = SimulatedDevice.Get(deviceId); uint[] frame = d == null ? null : d.ReferenceScope(camera, led); return Fill(frame, ref sizeBytes, data, sizeof(uint), i => frame[i]); }
        public static bool NW_ScopeCalcStats(uint deviceId, uint camera, uint led, ScopeType scopeType, uint startAperture, uint stopAperture, bool b, ref ScopeStats stats) { SimulatedDevice d = SimulatedDevice.Get(deviceId); uint[] frame = d == null ? null : d.Scope(camera, led, scopeType); if (frame == null || startAperture > stopAperture || stopAperture >= frame.Length) return false; ulong sum = 0; for (uint i = startAperture; i <= stopAperture; i++) sum += frame[i]; stats.Average = (uint)(sum / (stopAperture - startAperture + 1)); return true; }
        public static bool NW_ResetFilteredScope(uint deviceId) { return true; }
        public static bool NW_SaveReferenceScopes(uint deviceId) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.SaveReferenceScopes(); d.SetFlag("ReferenceScopesSaved", true); return true; }
        public static bool NW_AreReferenceScopesSaved(uint deviceId) { SimulatedDevice d = SimulatedDevice.Get(deviceId); return d != null && d.GetFlag("ReferenceScopesSaved"); }
        public static bool NW_SwitchFastScopes(uint deviceId, bool on) { return true; }
        public static bool NW_StartScopeCapture(uint deviceId, string file, bool a, bool b) { SimulatedDevice d = SimulatedDevice.Get(deviceId); return d != null && d.StartCapture(file, 0); }
        public static bool NW_StartScopeCaptureCount(uint deviceId, string file, int count, bool a, bool b) { SimulatedDevice d = SimulatedDevice.Get(deviceId); return d != null && count > 0 && d.StartCapture(file, count); }
        public static bool NW_StopScopeCapture(uint deviceId) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.StopCapture(); return true; }

        // ---- touch packet streams ----
        public static bool NW_AddYPacketDataCallback(uint deviceId, YPacketDataCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.AddPacketCallback(d.YPacketData, cb, "y", d.SendY); return true; }
        public static bool NW_RemoveYPacketDataCallback(uint deviceId, YPacketDataCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.YPacketData.Remove(cb); return true; }
        public static bool NW_AddZPacketDataCallback(uint deviceId, ZPacketDataCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.AddPacketCallback(d.ZPacketData, cb, "z", d.SendZ); return true; }
        public static bool NW_RemoveZPacketDataCallback(uint deviceId, ZPacketDataCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.ZPacketData.Remove(cb); return true; }
        public static bool NW_AddRPacketDataCallback(uint deviceId, RPacketDataCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.AddPacketCallback(d.RPacketData, cb, "r", d.SendR); return true; }
        public static bool NW_RemoveRPacketDataCallback(uint deviceId, RPacketDataCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.RPacketData.Remove(cb); return true; }
        public static bool NW_AddOffscreenDataCallback(uint deviceId, OffscreenTouchCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.AddPacketCallback(d.OffscreenData, cb, "offscreen", d.SendOffscreen); return true; }
        public static bool NW_RemoveOffscreenDataCallback(uint deviceId, OffscreenTouchCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.OffscreenData.Remove(cb); return true; }
        public static bool NW_AddTimestampedAnglesDataCallback(uint deviceId, TimestampedAnglesDataCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.AddPacketCallback(d.AnglesData, cb, "angle", d.SendAngles); return true; }
        public static bool NW_RemoveTimestampedAnglesDataCallback(uint deviceId, TimestampedAnglesDataCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.AnglesData.Remove(cb); return true; }
        public static bool NW_StartYPacketDataCapture(uint deviceId, string file) { return true; }
        public static bool NW_StopYPacketDataCapture(uint deviceId) { return true; }
        public static bool NW_StartZPacketDataCapture(uint deviceId, string file) { return true; }
        public static bool NW_StopZPacketDataCapture(uint deviceId) { return true; }
        public static bool NW_StartRPacketDataCapture(uint deviceId, string file) { return true; }
        public static bool NW_StopRPacketDataCapture(uint deviceId) { return true; }
        public static bool NW_StartOffscreenDataCapture(uint deviceId, string file) { return true; }
        public static bool NW_StopOffscreenDataCapture(uint deviceId) { return true; }

        // ---- calibration ----
        public static bool NW_StartCalibration(uint deviceId, Cal.CalibrationCallback cb, byte v) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.StartCalibration(cb, v); return true; }
        public static bool NW_StopCalibration(uint deviceId, Cal.CalibrationCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.StopCalibration(); return true; }
        public static bool NW_RemoveCalibrationCallback(uint deviceId, Cal.CalibrationCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.StopCalibration(); return true; }

        // ---- settings ----
        public static bool NW_AddSettingsDataCallback(uint deviceId, SettingsDataCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.SettingsData.Add(cb); return true; }
        public static bool NW_RemoveSettingsDataCallback(uint deviceId, SettingsDataCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.SettingsData.Remove(cb); return true; }
        public static bool NW_AddCommitCallback(uint deviceId, CommitCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.Commit.Add(cb); return true; }
        public static bool NW_RemoveCommitCallback(uint deviceId, CommitCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.Commit.Remove(cb); return true; }
        public static bool NW_AddForceAllSettingsCallback(uint deviceId, ForceAllSettingsCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.ForceAll.Add(cb); return true; }
        public static bool NW_RemoveForceAllSettingsCallback(uint deviceId, ForceAllSettingsCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.ForceAll.Remove(cb); return true; }
        public static bool NW_AddLoadFactoryDefaultsCallback(uint deviceId, LoadFactoryDefaultsCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.FactoryDefaults.Add(cb); return true; }
        public static bool NW_RemoveLoadFactoryDefaultsCallback(uint deviceId, LoadFactoryDefaultsCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.FactoryDefaults.Remove(cb); return true; }
        public static uint NW_GetNumberOfParentSettingsNodes(uint deviceId, bool driver) { SimulatedDevice d = SimulatedDevice.Get(deviceId); return d == null ? 0 : (uint)d.Settings.Parents(driver).Count; }
        public static uint NW_GetNumberOfChildSettingsNodes(uint deviceId, bool driver, uint parentIndex) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null || parentIndex >= d.Settings.Parents(driver).Count) return 0; return (uint)d.Settings.Parents(driver)[(int)parentIndex].Children.Count; }
        public static bool NW_GetSettingsNode(uint deviceId, bool driver, uint parentIndex, uint childIndex,
            out ParentNode parent, StringBuilder parentName, uint parentNameCapacity,
            out ChildNode child, StringBuilder childName, uint childNameCapacity,
            out TypeSpec type, out MemLocation memLocation, out byte writeCount)
        {
            SimulatedDevice d = SimulatedDevice.Get(deviceId);
            SimSetting s = null;
            if (d != null && parentIndex < d.Settings.Parents(driver).Count && childIndex < d.Settings.Parents(driver)[(int)parentIndex].Children.Count)
                s = d.Settings.Parents(driver)[(int)parentIndex].Children[(int)childIndex];
            parent = s == null ? 0 : s.Parent;
            child = s == null ? 0 : s.Child;
            type = s == null ? TypeSpec.eUint8 : s.Type;
            memLocation = s == null ? MemLocation.MemNone : s.Mem;
            writeCount = s == null ? (byte)0 : s.WriteCount;
            if (s == null)
                return false;
            Name(parentName, parentNameCapacity, s.ParentName);
            Name(childName, childNameCapacity, s.ChildName);
            return true;
        }
        public static bool NW_TranslateSetting(uint deviceId, bool driver, ParentNode parent, ChildNode child, out ParentNode newParent, out ChildNode newChild) { newParent = parent; newChild = child; return SimulatedDevice.Get(deviceId) != null; }

        public static bool NW_GetSetting8(uint deviceId, bool driver, ParentNode p, ChildNode c, out byte value) { byte[] b; bool ok = Get(deviceId, driver, p, c, -1, out b); value = b[0]; return ok; }
        public static bool NW_GetSetting8(uint deviceId, bool driver, ParentNode p, ChildNode c, out sbyte value) { byte[] b; bool ok = Get(deviceId, driver, p, c, -1, out b); value = (sbyte)b[0]; return ok; }
        public static bool NW_GetSetting16(uint deviceId, bool driver, ParentNode p, ChildNode c, out ushort value) { byte[] b; bool ok = Get(deviceId, driver, p, c, -1, out b); value = BitConverter.ToUInt16(b, 0); return ok; }
        public static bool NW_GetSetting16(uint deviceId, bool driver, ParentNode p, ChildNode c, out short value) { byte[] b; bool ok = Get(deviceId, driver, p, c, -1, out b); value = BitConverter.ToInt16(b, 0); return ok; }
        public static bool NW_GetSetting32(uint deviceId, bool driver, ParentNode p, ChildNode c, out uint value) { byte[] b; bool ok = Get(deviceId, driver, p, c, -1, out b); value = BitConverter.ToUInt32(b, 0); return ok; }
        public static bool NW_GetSetting32(uint deviceId, bool driver, ParentNode p, ChildNode c, out int value) { byte[] b; bool ok = Get(deviceId, driver, p, c, -1, out b); value = BitConverter.ToInt32(b, 0); return ok; }
        public static bool NW_GetSettingF(uint deviceId, bool driver, ParentNode p, ChildNode c, out float value) { byte[] b; bool ok = Get(deviceId, driver, p, c, -1, out b); value = BitConverter.ToSingle(b, 0); return ok; }
        public static bool NW_GetSettingAndSize(uint deviceId, bool driver, ParentNode p, ChildNode c, byte[] buffer, ref uint size) { return GetBytes(deviceId, driver, p, c, -1, buffer, ref size); }
        public static bool NW_GetSettingROM8(uint deviceId, bool driver, ParentNode p, ChildNode c, out byte value) { byte[] b; bool ok = Get(deviceId, driver, p, c, -2, out b); value = b[0]; return ok; }
        public static bool NW_GetSettingROM8(uint deviceId, bool driver, ParentNode p, ChildNode c, out sbyte value) { byte[] b; bool ok = Get(deviceId, driver, p, c, -2, out b); value = (sbyte)b[0]; return ok; }
        public static bool NW_GetSettingROM16(uint deviceId, bool driver, ParentNode p, ChildNode c, out ushort value) { byte[] b; bool ok = Get(deviceId, driver, p, c, -2, out b); value = BitConverter.ToUInt16(b, 0); return ok; }
        public static bool NW_GetSettingROM16(uint deviceId, bool driver, ParentNode p, ChildNode c, out short value) { byte[] b; bool ok = Get(deviceId, driver, p, c, -2, out b); value = BitConverter.ToInt16(b, 0); return ok; }
        public static bool NW_GetSettingROM32(uint deviceId, bool driver, ParentNode p, ChildNode c, out uint value) { byte[] b; bool ok = Get(deviceId, driver, p, c, -2, out b); value = BitConverter.ToUInt32(b, 0); return ok; }
        public static bool NW_GetSettingROM32(uint deviceId, bool driver, ParentNode p, ChildNode c, out int value) { byte[] b; bool ok = Get(deviceId, driver, p, c, -2, out b); value = BitConverter.ToInt32(b, 0); return ok; }
        public static bool NW_GetSettingROMF(uint deviceId, bool driver, ParentNode p, ChildNode c, out float value) { byte[] b; bool ok = Get(deviceId, driver, p, c, -2, out b); value = BitConverter.ToSingle(b, 0); return ok; }
        public static bool NW_GetSettingROM(uint deviceId, bool driver, ParentNode p, ChildNode c, byte[] buffer, ref uint size) { return GetBytes(deviceId, driver, p, c, -2, buffer, ref size); }
        public static bool NW_GetSettingHistory8(uint deviceId, bool driver, ParentNode p, ChildNode c, uint index, out byte value) { byte[] b; bool ok = Get(deviceId, driver, p, c, (int)index, out b); value = b[0]; return ok; }
        public static bool NW_GetSettingHistory8(uint deviceId, bool driver, ParentNode p, ChildNode c, uint index, out sbyte value) { byte[] b; bool ok = Get(deviceId, driver, p, c, (int)index, out b); value = (sbyte)b[0]; return ok; }
        public static bool NW_GetSettingHistory16(uint deviceId, bool driver, ParentNode p, ChildNode c, uint index, out ushort value) { byte[] b; bool ok = Get(deviceId, driver, p, c, (int)index, out b); value = BitConverter.ToUInt16(b, 0); return ok; }
        public static bool NW_GetSettingHistory16(uint deviceId, bool driver, ParentNode p, ChildNode c, uint index, out short value) { byte[] b; bool ok = Get(deviceId, driver, p, c, (int)index, out b); value = BitConverter.ToInt16(b, 0); return ok; }
        public static bool NW_GetSettingHistory32(uint deviceId, bool driver, ParentNode p, ChildNode c, uint index, out uint value) { byte[] b; bool ok = Get(deviceId, driver, p, c, (int)index, out b); value = BitConverter.ToUInt32(b, 0); return ok; }
        public static bool NW_GetSettingHistory32(uint deviceId, bool driver, ParentNode p, ChildNode c, uint index, out int value) { byte[] b; bool ok = Get(deviceId, driver, p, c, (int)index, out b); value = BitConverter.ToInt32(b, 0); return ok; }
        public static bool NW_GetSettingHistoryF(uint deviceId, bool driver, ParentNode p, ChildNode c, uint index, out float value) { byte[] b; bool ok = Get(deviceId, driver, p, c, (int)index, out b); value = BitConverter.ToSingle(b, 0); return ok; }
        public static bool NW_GetSettingHistory(uint deviceId, bool driver, ParentNode p, ChildNode c, uint index, byte[] buffer, ref uint size) { return GetBytes(deviceId, driver, p, c, (int)index, buffer, ref size); }
        public static bool NW_SetSetting8(uint deviceId, bool driver, ParentNode p, ChildNode c, byte value) { return Set(deviceId, driver, p, c, new[] { value }); }
        public static bool NW_SetSetting8(uint deviceId, bool driver, ParentNode p, ChildNode c, sbyte value) { return Set(deviceId, driver, p, c, new[] { (byte)value }); }
        public static bool NW_SetSetting16(uint deviceId, bool driver, ParentNode p, ChildNode c, ushort value) { return Set(deviceId, driver, p, c, BitConverter.GetBytes(value)); }
        public static bool NW_SetSetting16(uint deviceId, bool driver, ParentNode p, ChildNode c, short value) { return Set(deviceId, driver, p, c, BitConverter.GetBytes(value)); }
        public static bool NW_SetSetting32(uint deviceId, bool driver, ParentNode p, ChildNode c, uint value) { return Set(deviceId, driver, p, c, BitConverter.GetBytes(value)); }
        public static bool NW_SetSetting32(uint deviceId, bool driver, ParentNode p, ChildNode c, int value) { return Set(deviceId, driver, p, c, BitConverter.GetBytes(value)); }
        public static bool NW_SetSettingF(uint deviceId, bool driver, ParentNode p, ChildNode c, float value) { return Set(deviceId, driver, p, c, BitConverter.GetBytes(value)); }
        public static bool NW_SetSetting(uint deviceId, bool driver, ParentNode p, ChildNode c, byte[] buffer, uint size, bool b) { byte[] value = new byte[Math.Min(size, (uint)buffer.Length)]; Array.Copy(buffer, value, value.Length); return Set(deviceId, driver, p, c, value); }
        public static bool NW_UndoSetting(uint deviceId, bool driver, ParentNode p, ChildNode c) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; if (!d.Settings.Undo(driver, p, c)) return false; d.PostSettingsData(driver, 0, 0); return true; }
        public static bool NW_UndoAllSettings(uint deviceId, bool driver) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.Settings.UndoAll(driver, false); d.PostSettingsData(driver, 0, 0); return true; }
        public static bool NW_UndoROMOnlySettings(uint deviceId, bool driver) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.Settings.UndoAll(driver, true); d.PostSettingsData(driver, 0, 0); return true; }
        public static bool NW_ReadSettings(uint deviceId, bool driver) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.PostSettingsData(driver, 0, 0); return true; }
        public static bool NW_CommitSettings(uint deviceId, bool driver) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.Settings.Commit(driver); uint id = d.Id; Dispatcher.PostEach(d.Commit, cb => cb(id, driver, 0)); return true; }
        public static bool NW_CommitDefaultSettings(uint deviceId, bool driver) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.Settings.RestoreDefaults(driver); d.Settings.Commit(driver); d.PostSettingsData(driver, 0, 0); return true; }
        public static bool NW_RestoreDefaultSettings(uint deviceId, bool driver) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; d.Settings.RestoreDefaults(driver); d.PostSettingsData(driver, 0, 0); return true; }
        public static bool NW_ForceAllSettings(uint deviceId) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; uint id = d.Id; Dispatcher.PostEach(d.ForceAll, cb => cb(id, false, 0)); return true; }
        public static bool NW_CheckFlashChecksum(uint deviceId, ref bool match, ref Checksum result) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; match = d.Settings.Checksum(out result); return true; }
        public static bool NW_CheckFlashChecksumCallback(uint deviceId, ChecksumCallback cb) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; Checksum cs; bool match = d.Settings.Checksum(out cs); uint id = d.Id; if (cb != null) Dispatcher.Post(() => cb(id, match, ref cs)); return true; }
        public static bool NW_LoadSettings(uint deviceId, string file) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; if (!File.Exists(file)) return false; byte[] data = File.ReadAllBytes(file); return Loaded(d, false, d.Settings.LoadBinary(data, data.Length)); }
        public static bool NW_LoadSettingsXML(uint deviceId, string file) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; return File.Exists(file) && Loaded(d, false, d.Settings.LoadXml(File.ReadAllText(file))); }
        public static bool NW_LoadSettingsEasyTreeXML(uint deviceId, string file) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; return File.Exists(file) && Loaded(d, false, d.Settings.LoadXml(File.ReadAllText(file))); }
        public static bool NW_LoadSettingsBuffer(uint deviceId, bool driver, byte[] buffer, uint size) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; return Loaded(d, driver, d.Settings.LoadBinary(buffer, (int)Math.Min(size, (uint)buffer.Length))); }
        public static bool NW_LoadSettingsXMLBuffer(uint deviceId, string xml, uint length) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; return Loaded(d, false, d.Settings.LoadXml(xml.Substring(0, (int)Math.Min(length, (uint)xml.Length)))); }
        public static bool NW_SaveSettings(uint deviceId, bool driver, string file) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; File.WriteAllBytes(file, d.Settings.SaveBinary(driver)); return true; }
        public static bool NW_SaveSettingsXML(uint deviceId, string file) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; File.WriteAllText(file, d.Settings.SaveXml(false)); return true; }
        public static bool NW_SaveSettingsEasyTreeXML(uint deviceId, bool driver, string file) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; File.WriteAllText(file, d.Settings.SaveXml(driver)); return true; }
        public static bool NW_SaveSettingsBuffer(uint deviceId, bool driver, byte[] buffer, ref uint size) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; byte[] data = d.Settings.SaveBinary(driver); bool fits = buffer.Length >= data.Length; if (fits) Array.Copy(data, buffer, data.Length); size = (uint)data.Length; return fits; }
        public static bool NW_SaveSettingsXMLBuffer(uint deviceId, StringBuilder xml, ref uint size) { SimulatedDevice d = SimulatedDevice.Get(deviceId); if (d == null) return false; string text = d.Settings.SaveXml(false); bool fits = size >= text.Length; if (fits) xml.Append(text); size = (uint)text.Length; return fits; }

        #region Helpers of the stand-in

        private static uint TotalPixels(uint deviceId)
        {
            uint total;
            return NW_GetSetting32(deviceId, false, ParentNode.OP_SETUP, ChildNode.TOTAL_PIXELS, out total) ? total : 0;
        }

        /// <summary>
        /// Value bytes (source -1 RAM, -2 ROM, else history index), padded to 8 bytes even when missing.
        /// </summary>
        private static bool Get(uint deviceId, bool driver, ParentNode p, ChildNode c, int source, out byte[] b)
        {
            SimulatedDevice d = SimulatedDevice.Get(deviceId);
            b = d == null ? null : d.Settings.Read(driver, p, c, source);
            if (b != null)
                return true;
            b = new byte[8];
            return false;
        }

        private static bool GetBytes(uint deviceId, bool driver, ParentNode p, ChildNode c, int source, byte[] buffer, ref uint size)
        {
            byte[] b;
            if (!Get(deviceId, driver, p, c, source, out b))
                return false;
            int length = SimulatedDevice.Get(deviceId).Settings.Length(driver, p, c);
            Array.Copy(b, buffer, Math.Min(length, Math.Min((int)size, buffer.Length)));
            size = (uint)length;
            return buffer.Length >= length;
        }

        /// <summary>
        /// Stores a RAM value and answers it with the settings-data callback (error 0).
        /// </summary>
        private static bool Set(uint deviceId, bool driver, ParentNode p, ChildNode c, byte[] value)
        {
            SimulatedDevice d = SimulatedDevice.Get(deviceId);
            if (d == null || !d.Settings.Write(driver, p, c, value))
                return false;
            d.PostSettingsData(driver, (uint)p, (uint)c);
            return true;
        }

        /// <summary>
        /// After a load every setting is re-read (parent 0, child 0).
        /// </summary>
        private static bool Loaded(SimulatedDevice d, bool driver, bool ok)
        {
            if (ok)
                d.PostSettingsData(driver, 0, 0);
            return ok;
        }

        /// <summary>
        /// Copies a scope into the caller's array (as many values as fit) and gives its size in bytes; false without one.
        /// </summary>
        private static bool Fill<T>(uint[] frame, ref uint sizeBytes, T[] data, int valueSize, Func<int, T> value)
        {
            if (frame == null)
                return false;
            for (int i = 0; i < frame.Length && i < data.Length; i++)
                data[i] = value(i);
            sizeBytes = (uint)(frame.Length * valueSize);
            return data.Length >= frame.Length;
        }

        private static void Name(StringBuilder sb, uint capacity, string name)
        {
            sb.Length = 0;
            sb.Append(name.Length < capacity ? name : name.Substring(0, (int)Math.Max(0, (int)capacity - 1)));
        }

        #endregion
    }
}
