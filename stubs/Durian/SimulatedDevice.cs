// Stands in for the controller boards and their native driver library: simulated devices behind the
// TouchScreenInterop functions, one per identity file. The identity and first setting values come from
// SimulatedDevice.ini beside Stubs.dll, or from the files named by the environment variable BLACKBOX_SIM_DEVICE
// (several separated by the path separator, ':' on Linux and ';' on Windows, give several units).
// Callbacks are delivered in order on a thread of the stand-in's own, after the triggering call has returned.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Durian.Interop.TouchScreen;
using Ini.IO;

namespace Durian.Simulation
{
    /// <summary>
    /// A process-wide list of delegates: null and repeated registrations are accepted and ignored.
    /// </summary>
    internal class CallbackList<T> where T : class
    {
        private readonly List<T> items = new List<T>();

        public bool Add(T cb)
        {
            lock (items)
            {
                if (cb == null || items.Contains(cb))
                    return false;
                items.Add(cb);
                return true;
            }
        }

        public void Remove(T cb)
        {
            lock (items)
            {
                items.Remove(cb);
            }
        }

        /// <summary>
        /// Copy to invoke without holding the lock (callbacks may add or remove while they run).
        /// </summary>
        public T[] Snapshot()
        {
            lock (items)
            {
                return items.ToArray();
            }
        }
    }

    /// <summary>
    /// The callback thread: runs posted actions in order, each a little after it was posted.
    /// </summary>
    internal static class Dispatcher
    {
        private const int DelayMs = 20;
        private static readonly Queue<KeyValuePair<DateTime, Action>> queue = new Queue<KeyValuePair<DateTime, Action>>();
        private static Thread thread;

        public static void Post(Action action)
        {
            lock (queue)
            {
                queue.Enqueue(new KeyValuePair<DateTime, Action>(DateTime.UtcNow.AddMilliseconds(DelayMs), action));
                if (thread == null)
                {
                    thread = new Thread(Run) { IsBackground = true, Name = "Simulated device callbacks" };
                    thread.Start();
                }
                Monitor.Pulse(queue);
            }
        }

        /// <summary>
        /// Posts one callback for every delegate of a list.
        /// </summary>
        public static void PostEach<T>(CallbackList<T> list, Action<T> invoke) where T : class
        {
            T[] targets = list.Snapshot();
            // One item each, so that a callback that throws does not keep the others from being called.
            foreach (T cb in targets)
            {
                T target = cb;
                Post(() => invoke(target));
            }
        }

        private static void Run()
        {
            while (true)
            {
                KeyValuePair<DateTime, Action> item;
                lock (queue)
                {
                    while (queue.Count == 0)
                        Monitor.Wait(queue);
                    item = queue.Dequeue();
                }
                TimeSpan wait = item.Key - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
                try
                {
                    item.Value();
                }
                catch (Exception e)
                {
                    // A native driver would not see the caller's exception either.
                    Console.Error.WriteLine("Simulated device: callback threw " + e);
                }
            }
        }
    }

    /// <summary>
    /// A simulated device: identity, connection state, per-device callbacks, settings and parameters.
    /// </summary>
    internal partial class SimulatedDevice
    {
        public const string EnvironmentVariable = "BLACKBOX_SIM_DEVICE";
        public const string DefaultFileName = "SimulatedDevice.ini";
        public const ParentNode FirstCameraNode = (ParentNode)200;

        #region Process-wide state

        private static readonly object sync = new object();
        private static string loadedFiles;
        private static List<SimulatedDevice> devices = new List<SimulatedDevice>();
        private static uint nextId = 1;

        public static readonly List<DeviceModel> Models = new List<DeviceModel>();
        public static readonly CallbackList<DeviceAddedCallback> Added = new CallbackList<DeviceAddedCallback>();
        public static readonly CallbackList<DeviceRemovedCallback> Removed = new CallbackList<DeviceRemovedCallback>();
        public static readonly CallbackList<DeviceConnectedCallback> Connected = new CallbackList<DeviceConnectedCallback>();
        public static readonly CallbackList<DeviceDisconnectedCallback> Disconnected = new CallbackList<DeviceDisconnectedCallback>();

        /// <summary>
        /// The simulated devices in the order of their identity files, each with an id of its own. They are read
        /// on first use and again when the environment variable names other files: the earlier devices are then
        /// unplugged (removed) and the new ones appear as soon as their models are added.
        /// </summary>
        public static List<SimulatedDevice> Devices
        {
            get
            {
                lock (sync)
                {
                    string files = Environment.GetEnvironmentVariable(EnvironmentVariable) ?? "";
                    if (files != loadedFiles)
                    {
                        List<SimulatedDevice> old = devices;
                        loadedFiles = files;
                        devices = new List<SimulatedDevice>();
                        foreach (string file in SettingsFilePaths(files))
                            devices.Add(new SimulatedDevice(nextId++, file));
                        foreach (SimulatedDevice d in old)
                            if (d.present)
                            {
                                d.present = false;
                                uint id = d.Id;
                                Dispatcher.PostEach(Removed, cb => cb(id));
                            }
                        foreach (SimulatedDevice d in devices)
                            d.Appear();
                    }
                    return devices;
                }
            }
        }

        /// <summary>
        /// The first device, for the driver functions that name none.
        /// </summary>
        public static SimulatedDevice Instance
        {
            get { return Devices[0]; }
        }

        /// <summary>
        /// The device with this id, or null (calls for other ids return false).
        /// </summary>
        public static SimulatedDevice Get(uint deviceId)
        {
            return Devices.Find(d => d.Id == deviceId);
        }

        /// <summary>
        /// The present devices of a registered model, in file order.
        /// </summary>
        public static List<SimulatedDevice> PresentOfModel(int modelIndex)
        {
            return Devices.FindAll(d => d.IsPresent && d.ModelIndex == modelIndex);
        }

        private static string[] SettingsFilePaths(string files)
        {
            string[] paths = files.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);
            if (paths.Length == 0)
                return new[] { Path.Combine(Path.GetDirectoryName(typeof(SimulatedDevice).Assembly.Location), DefaultFileName) };
            return Array.ConvertAll(paths, Path.GetFullPath);
        }

        /// <summary>
        /// Stores a model (a model with the same name is replaced); a device appears when its own model is added.
        /// </summary>
        public static void AddModel(DeviceModel model)
        {
            lock (sync)
            {
                int i = Models.FindIndex(m => m.Name == model.Name);
                if (i >= 0)
                    Models[i] = model;
                else
                    Models.Add(model);
            }
            foreach (SimulatedDevice d in Devices)
                d.Appear();
        }

        private void Appear()
        {
            if (!present && !restarting && ModelIndex >= 0)
            {
                present = true;
                PostAdded(Added);
            }
        }

        #endregion

        #region Identity

        public readonly uint Id;
        public readonly string ModelName;
        public readonly uint NumCameras;
        public readonly uint NumLEDs;
        public readonly CameraType CameraType;
        public readonly float Temperature;
        public readonly int PenPressure;

        private volatile bool present;
        private volatile bool restarting;
        public volatile bool IsConnected;

        /// <summary>
        /// Index of the registered model this device is (by name; the first model when the file names none), or -1.
        /// </summary>
        public int ModelIndex
        {
            get
            {
                lock (sync)
                {
                    if (String.IsNullOrEmpty(ModelName))
                        return Models.Count > 0 ? 0 : -1;
                    return Models.FindIndex(m => String.Equals(m.Name, ModelName, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        public bool IsPresent { get { return present && ModelIndex >= 0; } }

        #endregion

        #region Per-device state

        public readonly SettingsTable Settings;

        public readonly CallbackList<SettingsDataCallback> SettingsData = new CallbackList<SettingsDataCallback>();
        public readonly CallbackList<CommitCallback> Commit = new CallbackList<CommitCallback>();
        public readonly CallbackList<ForceAllSettingsCallback> ForceAll = new CallbackList<ForceAllSettingsCallback>();
        public readonly CallbackList<LoadFactoryDefaultsCallback> FactoryDefaults = new CallbackList<LoadFactoryDefaultsCallback>();
        public readonly CallbackList<ParameterDataCallback> ParameterData = new CallbackList<ParameterDataCallback>();
        public readonly CallbackList<DeviceInfoCallback> DeviceInfo = new CallbackList<DeviceInfoCallback>();
        public readonly CallbackList<CameraUpdateCallback> CameraUpdate = new CallbackList<CameraUpdateCallback>();
        public readonly CallbackList<ScopeDataCallback> ScopeData = new CallbackList<ScopeDataCallback>();
        public readonly CallbackList<ScopeChangeCallback> ScopeChange = new CallbackList<ScopeChangeCallback>();

        /// <summary>
        /// Record-only switches kept for their getters (bulk, mouse, report modes, ...), keyed by name.
        /// </summary>
        private readonly Dictionary<string, bool> flags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// I2C port contents by address (a read of an address never written returns 0xFF bytes, see ReadI2C).
        /// </summary>
        private readonly Dictionary<byte, byte> i2c = new Dictionary<byte, byte>();
        /// <summary>
        /// The pen-tray connector's button register (read) and LED register (written and read back).
        /// </summary>
        public const byte ButtonRegister = 0x20, LedRegister = 0x21;
        /// <summary>
        /// Reads of the button register counted since the input file was read.
        /// </summary>
        private int buttonReads;
        private List<string[]> buttonInput;
        public bool DriverMode;

        #endregion

        private SimulatedDevice(uint id, string file)
        {
            Id = id;
            IniFile ini = new IniFile(file);
            ModelName = ini.GetValue("Device", "Model", "SIM4000");
            NumCameras = (uint)ini.GetValue("Device", "Cameras", 4);
            NumLEDs = (uint)ini.GetValue("Device", "LEDs", 1);
            CameraType = (CameraType)Enum.Parse(typeof(CameraType), ini.GetValue("Device", "CameraType", "KF"), true);
            Temperature = float.Parse(ini.GetValue("Device", "Temperature", "25"), CultureInfo.InvariantCulture);
            PenPressure = ini.GetValue("Device", "PenPressure", 512);
            DriverMode = ini.GetValue("Device", "DriverMode", false);

            Settings = new SettingsTable(NumCameras);
            Settings.SetIdentity(
                Number(ini.GetValue("Device", "ModelNumber", "4000")),
                Number(ini.GetValue("Device", "SerialNumber", "1234567")),
                Number(ini.GetValue("Device", "VendorId", "0x1234")),
                Number(ini.GetValue("Device", "ProductId", "0x0001")),
                Number(ini.GetValue("Device", "Revision", "0x0100")),
                Number(ini.GetValue("Device", "Protocol", "3")),
                Number(ini.GetValue("Device", "Bootloader", "1")),
                ini.GetValue("Device", "Firmware", "6.5.14.0"));
            Settings.ApplyOverrides(ini.GetSection("Settings"), false);
            Settings.ApplyOverrides(ini.GetSection("DriverSettings"), true);
            Settings.MakeCurrentDefault();
            string flash = ini.GetValue("Device", "FlashChecksum", (string)null);
            if (flash != null)
                Settings.FlashChecksum = Number(flash);
            foreach (KeyValuePair<string, string> flag in ini.GetSection("Flags"))
                flags[flag.Key] = ini.GetValue("Flags", flag.Key, false);
        }

        /// <summary>
        /// Decimal or 0x-prefixed hexadecimal.
        /// </summary>
        public static uint Number(string text)
        {
            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return uint.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return uint.Parse(text, CultureInfo.InvariantCulture);
        }

        #region Connection

        public void PostAdded(CallbackList<DeviceAddedCallback> list)
        {
            uint id = Id;
            Dispatcher.PostEach(list, cb => cb(id));
        }

        public void Connect()
        {
            IsConnected = true;
            uint id = Id;
            Dispatcher.PostEach(Connected, cb => cb(id));
        }

        /// <summary>
        /// Firmware restart and driver-mode change: the device disconnects, is removed, reloads RAM from ROM and is added again.
        /// </summary>
        public void Restart()
        {
            uint id = Id;
            restarting = true;
            Dispatcher.Post(() =>
            {
                IsConnected = false;
                foreach (DeviceDisconnectedCallback cb in Disconnected.Snapshot()) cb(id);
                present = false;
                foreach (DeviceRemovedCallback cb in Removed.Snapshot()) cb(id);
            });
            Dispatcher.Post(() =>
            {
                Thread.Sleep(200);
                Settings.UndoAll(false, false);
                present = true;
                restarting = false;
                foreach (DeviceAddedCallback cb in Added.Snapshot()) cb(id);
            });
        }

        #endregion

        #region Callbacks

        public void PostSettingsData(bool driver, uint parent, uint child)
        {
            uint id = Id;
            Dispatcher.PostEach(SettingsData, cb => cb(id, driver, parent, child, 0));
        }

        public void PostParameter(Parameter parameter, byte[] data, uint error = 0)
        {
            uint id = Id;
            Dispatcher.PostEach(ParameterData, cb => cb(id, parameter, (byte[])data.Clone(), (uint)data.Length, error));
        }

        public void PostDeviceInfo()
        {
            uint id = Id;
            Diagnostics diag = new Diagnostics();
            diag.DSP.nTemperature = Temperature;
            Dispatcher.PostEach(DeviceInfo, cb => { Diagnostics d = diag; cb(id, ref d, (uint)System.Runtime.InteropServices.Marshal.SizeOf(d), 0); });
        }

        #endregion

        #region Parameters and record-only switches

        public bool GetFlag(string name)
        {
            lock (flags)
            {
                bool on;
                return flags.TryGetValue(name, out on) && on;
            }
        }

        public void SetFlag(string name, bool on)
        {
            lock (flags)
            {
                flags[name] = on;
            }
        }

        /// <summary>
        /// Stores a switch that the device reports back through a parameter reply (1 = on).
        /// </summary>
        public void SetParameterFlag(Parameter parameter, bool on)
        {
            SetFlag(parameter.ToString(), on);
            PostParameter(parameter, new byte[] { (byte)(on ? 1 : 0) });
        }

        public void ReadI2C(byte address, byte length)
        {
            byte[] data = new byte[1 + length];
            data[0] = address;
            uint error = 0;
            string[] answer = I2CAnswer(address);
            if (answer != null && answer.Length > 1 && String.Equals(answer[0], "error", StringComparison.OrdinalIgnoreCase))
                error = Number(answer[1]);
            else if (answer != null)
                for (int i = 0; i < length; i++)
                    data[1 + i] = i < answer.Length ? (byte)Number(answer[i]) : (byte)0xFF;
            else if (address == ButtonRegister)
                Array.Copy(BitConverter.GetBytes(ButtonLines()), 0, data, 1, Math.Min(2, (int)length));
            else
            {
                lock (i2c)
                {
                    for (int i = 0; i < length; i++)
                    {
                        byte value;
                        data[1 + i] = i2c.TryGetValue((byte)(address + i), out value) ? value : (byte)0xFF;
                    }
                }
            }
            // Both readers listen for a read reply, one as I2C_PORT and one as READ_I2CPORT.
            PostParameter(Parameter.I2C_PORT, data, error);
            PostParameter(Parameter.READ_I2CPORT, data, error);
        }

        /// <summary>
        /// The words after "i2c &lt;address&gt;" on the input's last such line for this address, or null.
        /// </summary>
        private static string[] I2CAnswer(byte address)
        {
            string[] found = null;
            foreach (string[] words in SimulatedInput.Lines)
                if (words.Length > 2 && String.Equals(words[0], "i2c", StringComparison.OrdinalIgnoreCase) && Char.IsDigit(words[1][0]) && Number(words[1]) == address)
                    found = words.Skip(2).ToArray();
            return found;
        }

        /// <summary>
        /// The button lines of the pen-tray connector, pulled up and active low. With a pen tray on it (input
        /// "i2c buttons") every read takes the next mask of pressed buttons; else its test plug ties button line 11
        /// to LED line 1 of the LED register, unless the input breaks the connector (line left high).
        /// </summary>
        private ushort ButtonLines()
        {
            string[] presses = SimulatedInput.Find("i2c", "buttons");
            if (presses != null && presses.Length > 0)
            {
                int n;
                lock (i2c)
                {
                    if (buttonInput != SimulatedInput.Lines)
                    {
                        buttonInput = SimulatedInput.Lines;
                        buttonReads = 0;
                    }
                    n = Math.Min(buttonReads++, presses.Length - 1);
                }
                return (ushort)~Number(presses[n]);
            }
            byte led;
            lock (i2c)
            {
                i2c.TryGetValue(LedRegister, out led);
            }
            // LED line 1 off pulls button line 11 low.
            if (SimulatedInput.Find("i2c", "connector", "open") == null && (led & 0x02) == 0)
                return unchecked((ushort)~(1 << 11));
            return 0xFFFF;
        }

        public void WriteI2C(byte address, byte value)
        {
            lock (i2c)
            {
                i2c[address] = value;
            }
            PostParameter(Parameter.WRITE_I2CPORT, new byte[] { address, value });
        }

        public void ReadPenPressure()
        {
            PostParameter(Parameter.PEN_PRESSURE, BitConverter.GetBytes(PenPressure));
        }

        #endregion
    }
}
