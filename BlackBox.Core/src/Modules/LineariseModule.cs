/*
 * Runs a native linearise task for one device through `LineariseInterop` and reports the outcome
 * through the `Complete` event. `Start` subscribes the module's handlers into delegate fields and
 * registers them with the native library. It then pushes settings and starts the task. The native
 * side reports back through those delegates: log text, files saved into the package, errors, and a
 * completion call. `OnComplete` unregisters everything and raises `Complete`. `Abort` either asks
 * a running task to end or, if none is running, reports failure at once.
 */
using BlackBox.Core.AppSettings;
using BlackBox.Core.Services;
using Durian.Interop;
using Durian.Interop.Linearise;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BlackBox.Core.Modules
{
    public class LineariseModule : IModule
    {
        /// <summary>
        /// Created on each `Start` from the package service, so native errors are routed to the
        /// package used by this run.
        /// </summary>
        private DurianErrorHandler errorHandler;
        /// <summary>
        /// The delegates are kept in fields so they stay reachable for as long as the native
        /// library holds them.
        /// </summary>
        private ExceptionCallback OnExceptionCallback;

        public event CompletedCallback Complete;
        /// <summary>
        /// The native registrations are nulled first, then the handlers are removed from the
        /// fields. The null check covers `Abort` being called before any `Start`, when no error
        /// handler exists.
        /// </summary>
        private void ClearCallbacks()
        {
            LineariseInterop.NWLinearise_SetOnConsoleCallback(null);
            LineariseInterop.NWLinearise_SetOnDebugCallback(null);
            LineariseInterop.NWLinearise_SetOnFileCallback(null);
            LineariseInterop.NWLinearise_SetOnExceptionCallback(null);

            OnCompleteCallback -= OnComplete;
            OnMessageCallback -= OnMessage;
            OnFileCallback -= OnFile;
            if (errorHandler != null) { OnExceptionCallback -= errorHandler.OnDurianError; }
        }

        private IDevice device;
        private ILogService logger;
        private ApplicationSetting appSettings;
        private IPackageService packageService;

        public IDevice Device { get { return device; } set { device = value; } }
        public ILogService Logger { get { return logger; } set { logger = value; } }
        public ApplicationSetting AppSettings { get { return appSettings; } set { appSettings = value; } }
        public IPackageService Package { get { return packageService; } set { packageService = value; } }

        private CompleteCallback OnCompleteCallback;
        private global::Durian.Interop.TouchScreen.MessageCallback OnMessageCallback;
        private global::Durian.Interop.TouchScreen.FileCallback OnFileCallback;

        /// <summary>
        /// Set only after a successful native start and cleared in `OnComplete`; `Abort` uses it to
        /// choose between ending the task and completing directly.
        /// </summary>
        private bool isRunning = false;

        public bool Start()
        {
            errorHandler = new DurianErrorHandler(packageService);
            OnExceptionCallback += errorHandler.OnDurianError;

            OnCompleteCallback += OnComplete;
            OnMessageCallback += OnMessage;
            OnFileCallback += OnFile;

            // Every callback is registered before settings are pushed and the task starts, so
            // messages or errors raised during startup have a receiver.
            LineariseInterop.NWLinearise_SetOnExceptionCallback(OnExceptionCallback);

            LineariseInterop.NWLinearise_SetOnConsoleCallback(OnMessageCallback);
            LineariseInterop.NWLinearise_SetOnDebugCallback(OnMessageCallback);
            LineariseInterop.NWLinearise_SetOnFileCallback(OnFileCallback);

            UpdateSettings();

            // The complete callback is handed over here rather than through a setter; if the start
            // fails, all callbacks are removed again and `isRunning` stays false.
            if (LineariseInterop.NWLinearise_Start(device.Id, OnCompleteCallback))
            {
                isRunning = true;
                logger.Log("LineariseModule - Module started.");
                return true;
            }
            else
            {
                ClearCallbacks();
                logger.Log("LineariseModule - Module failed to start.");
                return false;
            }
        }
        public void Abort()
        {
            logger.Log("LineariseModule - Aborted.");

            // While running, this only asks the native side to end and does not raise `Complete`
            // itself. When not running, failure is reported immediately with no message.
            if (isRunning) { LineariseInterop.NWLinearise_End(device.Id); }
            else { RaiseComplete(false, null); ClearCallbacks(); }
        }
        private void RaiseComplete(bool success, string msg)
        {
            if (Complete != null) { Complete(device, success, msg); }
        }

        private void OnComplete(uint deviceId, uint eError, global::Durian.Interop.TouchScreen.DurianParam[] errorBuffer, uint errorBufferSize)
        {
            // Completions for any other device id are ignored, which leaves this module's
            // callbacks in place.
            if (deviceId != device.Id) { return; }

            logger.Log("LineariseModule - Module complete.");
            ClearCallbacks();

            if (eError == 0) { RaiseComplete(true, null); }
            else
            {
                // The error code is the decimal error number followed by the suffix built from the
                // error buffer; for `eError` 5 the message reads "Linearise Error 5" plus that
                // suffix.
                var errorCode = Convert.ToString(eError) + TaskCommon.CreateErrorCode(errorBuffer, errorBufferSize);
                string msg = "Linearise Error " + errorCode;
                RaiseComplete(false, msg);
            }

            // Cleared only after `Complete` is raised, so handlers of that event still see the
            // module as running.
            isRunning = false;
        }
        /// <summary>
        /// Console and debug output both arrive here; `length` counts UTF-16 characters, not bytes.
        /// </summary>
        private void OnMessage(IntPtr messagePtr, int length)
        {
            string message = Marshal.PtrToStringUni(messagePtr, length);
            logger.Log("LineariseModule - {0}", message);
        }
        /// <summary>
        /// All three buffers are decoded as UTF-16 text, including the file body, which is saved as
        /// a `"text/plain"` package entry.
        /// </summary>
        private void OnFile(IntPtr filenamePtr, int filenameLength, IntPtr extensionPtr, int extensionLength, IntPtr bufferPtr, int bufferLength)
        {
            string filename = Marshal.PtrToStringUni(filenamePtr, filenameLength);
            string extension = Marshal.PtrToStringUni(extensionPtr, extensionLength);
            string content = Marshal.PtrToStringUni(bufferPtr, bufferLength);

            try
            {
                // Use package service to create a new stream.
                var file_stream = packageService.CreateAndIncrement(filename, extension, "text/plain");

                // Write to this stream writer
                using (StreamWriter sw = new StreamWriter(file_stream.GetStream())) { sw.Write(content); }
                logger.Log("LineariseModule - {0}.{1} saved", filename, extension);
            }
            catch (ObjectDisposedException ex)
            {
                //Sometimes the package has already been closed and disposed of by SubScanModule and will throw,
                //this except will stop that disrupting BlackBox.
                Logger.Log("LineariseModule - {0}.{1} could not be saved. NWZ file already closed.", filename, extension);
                // Only `ObjectDisposedException` is absorbed; any other failure while saving
                // propagates out of the callback.
                Logger.Log(ex.StackTrace);
            }
        }

        private void UpdateSettings()
        {
            LineariseSettings settings;
            settings = new LineariseSettings();
            settings.lmTrim = new global::Durian.Interop.TouchScreen.ShortCoordinate[2];
            settings.aPeakLimit = new PeakLimit[2];

            // Copy from the DLL.
            uint size = (uint)Marshal.SizeOf(settings);
            // The native defaults are read first, so any setting absent from the file keeps its
            // native value. The same size is then passed back to the setter.
            LineariseInterop.NWLinearise_GetSettings(ref settings, ref size);

            // Update local settings objects from file.
            settings = (LineariseSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, Logger, "Linearise");

            // Push settings to the dll.            
            LineariseInterop.NWLinearise_SetSettings(ref settings, size);
        }
    }
}
