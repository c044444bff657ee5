// Part of the stand-in for the controller board's native driver library (see SimulatedDevice.cs): the on-board
// algorithm modules (Linearise, AutoGainKF, Hedgehog, Aperture, DrawTest ...). A started module runs on a thread of
// its own, one run per device: it sends a few console lines and one file (<Name>.log) through the callbacks the host
// set, and completes with the code that the input file gives it (`module <Name> <code>`, default 0) after the time
// the input gives it (`moduletime <Name> <ms>`, default 200 ms). End completes a running module at once with its
// reason (2 when the call gives none). GetSettings gives the module's defaults; a run uses the settings last set.
// A module's own thread lets the host wait inside a completion callback (as HedgehogModule does for the operator)
// without holding up the device's other callbacks.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Durian.Interop;
using Durian.Interop.TouchScreen;

namespace Durian.Simulation
{
    /// <summary>
    /// One algorithm module of the library: the callbacks set for it (process-wide, as the library keeps them), its
    /// settings, and its runs.
    /// </summary>
    internal sealed class SimulatedModule
    {
        public const int DefaultTimeMs = 200;

        public readonly string Name;
        public volatile MessageCallback Console;
        public volatile MessageCallback Debug;
        public volatile FileCallback File;
        /// <summary>
        /// Kept only (a simulated module raises no exceptions); the draw test has its own delegate type.
        /// </summary>
        public volatile Delegate Exception;
        /// <summary>
        /// The settings last set, for the next run.
        /// </summary>
        private object settings;

        public SimulatedModule(string name)
        {
            Name = name;
        }

        public bool SetConsole(MessageCallback cb) { Console = cb; return true; }
        public bool SetDebug(MessageCallback cb) { Debug = cb; return true; }
        public bool SetFile(FileCallback cb) { File = cb; return true; }
        public bool SetException(Delegate cb) { Exception = cb; return true; }

        /// <summary>
        /// The module's defaults (what a host sets is for the runs, and does not change them).
        /// </summary>
        public bool GetSettings<T>(ref T s, ref uint size, Func<T> defaults) where T : struct
        {
            s = defaults();
            size = (uint)Marshal.SizeOf(typeof(T));
            return true;
        }

        public bool SetSettings<T>(T s) where T : struct
        {
            lock (this)
            {
                settings = s;
            }
            return true;
        }

        /// <summary>
        /// The settings for a run: those last set, or the defaults.
        /// </summary>
        public T Settings<T>(Func<T> defaults) where T : struct
        {
            lock (this)
            {
                return settings == null ? defaults() : (T)settings;
            }
        }

        /// <summary>
        /// The completion code that the input gives this module.
        /// </summary>
        public uint Code
        {
            get { return SimulatedInput.Number(0, "module", Name); }
        }

        /// <summary>
        /// Starts a run on the device: the body (by default the plain run: console lines, the module's time, the
        /// file, and the input's code), then the completion with the code the body returns, or with End's reason
        /// once End is called.
        /// </summary>
        public bool Start(uint deviceId, CompleteCallback complete, Func<ModuleRun, uint> body = null)
        {
            SimulatedDevice device = SimulatedDevice.Get(deviceId);
            if (device == null)
                return false;
            ModuleRun run = new ModuleRun(this, device);
            if (!device.StartModule(run))
                return false;
            run.Start(complete, body ?? (r => { r.Plain(); return Code; }));
            return true;
        }

        public bool End(uint deviceId, uint reason)
        {
            SimulatedDevice device = SimulatedDevice.Get(deviceId);
            ModuleRun run = device == null ? null : device.RunningModule(Name);
            if (run == null)
                return false;
            run.End(reason);
            return true;
        }

        /// <summary>
        /// The running module of this kind on the device, or null.
        /// </summary>
        public ModuleRun Running(uint deviceId)
        {
            SimulatedDevice device = SimulatedDevice.Get(deviceId);
            return device == null ? null : device.RunningModule(Name);
        }
    }

    /// <summary>
    /// One run of a module on one device, on a thread of its own.
    /// </summary>
    internal sealed class ModuleRun
    {
        private class EndedException : Exception
        {
        }

        public readonly SimulatedModule Module;
        public readonly SimulatedDevice Device;
        private readonly List<string> lines = new List<string>();
        private readonly object sync = new object();
        private uint? endReason;
        private int state;

        public ModuleRun(SimulatedModule module, SimulatedDevice device)
        {
            Module = module;
            Device = device;
        }

        public string Name { get { return Module.Name; } }

        public void Start(CompleteCallback complete, Func<ModuleRun, uint> body)
        {
            Thread thread = new Thread(() =>
            {
                uint code;
                try
                {
                    Sleep(20);
                    code = body(this);
                    Console(String.Format("{0} completes with code {1}", Name, code));
                }
                catch (EndedException)
                {
                    code = endReason.Value;
                    Console(String.Format("{0} ended with reason {1}", Name, code));
                }
                Device.EndModule(this);
                Call(() => complete(Device.Id, code, null, 0));
            }) { IsBackground = true, Name = "Simulated module " + Name };
            thread.Start();
        }

        /// <summary>
        /// Asks the run to end; it completes with the reason at once, or with its own code if it is completing.
        /// </summary>
        public void End(uint reason)
        {
            lock (sync)
            {
                if (endReason == null)
                    endReason = reason;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// The state the host last changed the module to (Hedgehog), or the draw test's mode.
        /// </summary>
        public int State
        {
            get { lock (sync) { return state; } }
            set { lock (sync) { state = value; Monitor.PulseAll(sync); } }
        }

        /// <summary>
        /// Waits the time; End leaves the body.
        /// </summary>
        public void Sleep(int ms)
        {
            WaitFor(() => false, ms);
        }

        /// <summary>
        /// Waits until the condition holds (checked whenever State changes) or the time has passed; End leaves the body.
        /// </summary>
        public bool WaitFor(Func<bool> condition, int ms = Timeout.Infinite)
        {
            DateTime until = ms == Timeout.Infinite ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(ms);
            lock (sync)
            {
                while (true)
                {
                    if (endReason != null)
                        throw new EndedException();
                    if (condition())
                        return true;
                    TimeSpan left = until == DateTime.MaxValue ? TimeSpan.FromMilliseconds(Timeout.Infinite) : until - DateTime.UtcNow;
                    if (until != DateTime.MaxValue && left <= TimeSpan.Zero)
                        return false;
                    Monitor.Wait(sync, left);
                }
            }
        }

        /// <summary>
        /// The plain run: says it starts, runs its time and writes its log as a file.
        /// </summary>
        public void Plain()
        {
            Console(String.Format("{0} started on device {1}", Name, Device.Id));
            Sleep((int)SimulatedInput.Number(SimulatedModule.DefaultTimeMs, "moduletime", Name));
            Console(String.Format("{0} processed {1} cameras", Name, Device.NumCameras));
            File();
        }

        /// <summary>
        /// One console line (also kept for the file).
        /// </summary>
        public void Console(string text)
        {
            lock (lines)
            {
                lines.Add(text);
            }
            MessageCallback cb = Module.Console;
            if (cb != null)
                Call(() => WithText(text, p => cb(p, text.Length)));
        }

        /// <summary>
        /// The module's file: &lt;Name&gt;.log with the console lines so far.
        /// </summary>
        public void File()
        {
            string content;
            lock (lines)
            {
                content = String.Join(Environment.NewLine, lines.ToArray()) + Environment.NewLine;
            }
            FileCallback cb = Module.File;
            string name = Name, extension = "log";
            if (cb != null)
                Call(() => WithText(name, n => WithText(extension, e => WithText(content, c => cb(n, name.Length, e, extension.Length, c, content.Length)))));
        }

        private static void WithText(string text, Action<IntPtr> use)
        {
            IntPtr p = Marshal.StringToHGlobalUni(text);
            try
            {
                use(p);
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }

        /// <summary>
        /// Calls into the host; a native module would not see the host's exception either.
        /// </summary>
        public static void Call(Action call)
        {
            try
            {
                call();
            }
            catch (Exception e)
            {
                System.Console.Error.WriteLine("Simulated module: callback threw " + e);
            }
        }
    }

    internal partial class SimulatedDevice
    {
        /// <summary>
        /// The running modules by name.
        /// </summary>
        private readonly Dictionary<string, ModuleRun> modules = new Dictionary<string, ModuleRun>();

        /// <summary>
        /// Adds a run; false when a module of that name is already running.
        /// </summary>
        public bool StartModule(ModuleRun run)
        {
            lock (modules)
            {
                if (modules.ContainsKey(run.Name))
                    return false;
                modules[run.Name] = run;
                return true;
            }
        }

        public void EndModule(ModuleRun run)
        {
            lock (modules)
            {
                ModuleRun current;
                if (modules.TryGetValue(run.Name, out current) && current == run)
                    modules.Remove(run.Name);
            }
        }

        public ModuleRun RunningModule(string name)
        {
            lock (modules)
            {
                ModuleRun run;
                return modules.TryGetValue(name, out run) ? run : null;
            }
        }
    }
}
