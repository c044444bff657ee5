namespace BlackBox.Core.Modules
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using BlackBox.Core.AppSettings;
    using BlackBox.Core.Services;
    using Durian.Interop;
    using Durian.Interop.AutoCam;
    using Durian.Interop.TouchScreen;

    /// <summary>
    /// Defines a module for running the Simple Autocam Module.
    /// </summary>
    public class SimpleAutocamModule : IModule
    {
        /// <summary>
        /// Defines the error handler for this module.
        /// </summary>
        private DurianErrorHandler errorHandler;

        /// <summary>
        /// Defines the on exception callback.
        /// </summary>
        private ExceptionCallback OnExceptionCallback;

        /// <summary>
        /// Defines the complete callback delegate field.
        /// </summary>
        private CompletedCallback completedCallback;

        /// <summary>
        /// Defines the device.
        /// </summary>
        private IDevice device;

        /// <summary>
        /// Defines the log service.
        /// </summary>
        private ILogService logger;

        /// <summary>
        /// Defines additional settings which may be required during initialization of an object.
        /// </summary>
        private ApplicationSetting appSettings;

        /// <summary>
        /// Defines the package service.
        /// </summary>
        private IPackageService packageService;

        /// <summary>
        /// Defines the on complete callback.
        /// </summary>
        private CompleteCallback OnCompleteCallback;

        /// <summary>
        /// Defines the on message callback.
        /// </summary>
        private MessageCallback OnMessageCallback;
        
        /// <summary>
        /// Defines the on file callback.
        /// </summary>
        private FileCallback OnFileCallback;

        /// <summary>
        /// Defines whether this module is currently running.
        /// </summary>
        private bool isRunning;

        /// <summary>
        /// Occurs when this module completes.
        /// </summary>
        public event CompletedCallback Complete
        {
            add
            {
                CompletedCallback callback;
                CompletedCallback incoming;
                CompletedCallback value2;
                callback = this.completedCallback;
                do
                {
                    incoming = callback;
                    value2 = (CompletedCallback)Delegate.Combine(incoming, value);
                    callback = Interlocked.CompareExchange(ref this.completedCallback, value2, incoming);
                }
                while (callback != incoming);
            }

            remove
            {
                CompletedCallback callback;
                CompletedCallback incoming;
                CompletedCallback value2;
                callback = this.completedCallback;
                do
                {
                    incoming = callback;
                    value2 = (CompletedCallback)Delegate.Remove(incoming, value);
                    callback = Interlocked.CompareExchange(ref this.completedCallback, value2, incoming);
                }
                while (callback != incoming);
            }
        }

        /// <summary>
        /// Gets or sets the device.
        /// </summary>
        /// <value>
        /// The device.
        /// </value>
        public IDevice Device
        {
            get { return this.device; }
            set { this.device = value; }
        }

        /// <summary>
        /// Gets or sets the log.
        /// </summary>
        /// <value>
        /// The log.
        /// </value>
        public ILogService Logger
        {
            get { return this.logger; }
            set { this.logger = value; }
        }

        /// <summary>
        /// Gets or sets the application settings.
        /// </summary>
        /// <value>
        /// The application settings.
        /// </value>
        public ApplicationSetting AppSettings
        {
            get { return this.appSettings; }
            set { this.appSettings = value; }
        }

        /// <summary>
        /// Gets or sets the package.
        /// </summary>
        /// <value>
        /// The package.
        /// </value>
        public IPackageService Package
        {
            get { return this.packageService; }
            set { this.packageService = value; }
        }

        /// <summary>
        /// Clears the various callbacks for this module.
        /// </summary>
        private void ClearCallbacks()
        {
            SimpleAutoCamInterop.NWSimpleAutoCam_SetOnConsoleCallback(null);
            SimpleAutoCamInterop.NWSimpleAutoCam_SetOnDebugCallback(null);
            SimpleAutoCamInterop.NWSimpleAutoCam_SetOnFileCallback(null);
            SimpleAutoCamInterop.NWSimpleAutoCam_SetOnExceptionCallback(null);

            this.OnCompleteCallback -= this.OnComplete;
            this.OnMessageCallback -= this.OnMessage;
            this.OnFileCallback -= this.OnFile;
            if (this.errorHandler != null)
            {
                this.OnExceptionCallback -= this.errorHandler.OnDurianError;
            }
        }

        /// <summary>
        /// Starts this module.
        /// Returns a value indicating whether it was able to run or not.
        /// </summary>
        /// <returns>A value indicating whether it was able to run or not.</returns>
        public bool Start()
        {
            this.errorHandler = new DurianErrorHandler(this.packageService);

            // Callbacks
            OnExceptionCallback += this.errorHandler.OnDurianError;
            OnCompleteCallback += this.OnComplete;
            OnMessageCallback += this.OnMessage;
            OnFileCallback += this.OnFile;

            // Assigning callbacks to interop
            SimpleAutoCamInterop.NWSimpleAutoCam_SetOnExceptionCallback(OnExceptionCallback);
            SimpleAutoCamInterop.NWSimpleAutoCam_SetOnConsoleCallback(OnMessageCallback);
            SimpleAutoCamInterop.NWSimpleAutoCam_SetOnDebugCallback(OnMessageCallback);
            SimpleAutoCamInterop.NWSimpleAutoCam_SetOnFileCallback(OnFileCallback);

            // Update the settings
            this.UpdateSettings();

            // Attempts the start the module.
            if (SimpleAutoCamInterop.NWSimpleAutoCam_Start(this.device.Id, this.OnCompleteCallback))
            {
                this.isRunning = true;
                this.logger.Log("SimpleAutocamModule - Module started.");
                return true;
            }
            else
            {
                // Dispose of all callbacks.
                this.ClearCallbacks();
                this.logger.Log("SimpleAutocamModule - Module failed to start."); 
                return false;
            }
        }

        /// <summary>
        /// Aborts this module. 
        /// </summary>
        public void Abort()
        {
            this.logger.Log("SimpleAutocamModule - Aborted.");
            if (this.isRunning)
            {
                SimpleAutoCamInterop.NWSimpleAutoCam_End(this.device.Id);
            }
            else
            {
                this.RaiseComplete(false, null);
                this.ClearCallbacks();
            }
        }

        /// <summary>
        /// Raises the complete delegate for this module.
        /// </summary>
        /// <param name="success">Was module success?</param>
        /// <param name="msg">Message string.</param>
        private void RaiseComplete(bool success, string msg)
        {
            CompletedCallback call = this.completedCallback;
            if (call != null)
            {
                call(device, success, msg);
            }
        }

        /// <summary>
        /// Called once this sample has finished handling measured cines.
        /// </summary>
        /// <param name="deviceId">The device id that raised the sample.</param>
        /// <param name="p_eError">The error that has occured.</param>
        /// <param name="p_pErrorBuffer">The file path and status that was passed back from the required task.</param>
        /// <param name="p_nErrorBufferSize">The file path and status buffer size that was passed back from the required task.</param>
        private void OnComplete(uint deviceId, uint p_eError, DurianParam[] p_pErrorBuffer, uint p_nErrorBufferSize)
        {
            if (deviceId == this.device.Id)
            {
                this.logger.Log("SimpleAutocamModule - Module complete.");
                this.ClearCallbacks();

                if (p_eError == 0)
                {
                    this.RaiseComplete(true, null);
                }
                else
                {
                    // Call sample's on complete delegate - return erroneous completion.
                    string errorMessage = "Simple Autocam Error " + Convert.ToString(p_eError) + TaskCommon.CreateErrorCode(p_pErrorBuffer, p_nErrorBufferSize);
                    this.RaiseComplete(false, errorMessage);
                }

                this.isRunning = false;
            }
        }

        /// <summary>
        /// Handles the on message event.
        /// </summary>
        /// <param name="messagePtr">Defines the message pointer.</param>
        /// <param name="length">Defines the length.</param>
        private void OnMessage(IntPtr messagePtr, int length)
        {
            string message = Marshal.PtrToStringUni(messagePtr, length);
            this.logger.Log("SimpleAutocamModule - {0}", message);
        }

        /// <summary>
        /// Handles the on file event.
        /// </summary>
        /// <param name="filenamePtr">Defines the file name pointer.</param>
        /// <param name="filenameLength">Defines the length of the file name.</param>
        /// <param name="extensionPtr">Defines the extension pointer.</param>
        /// <param name="extensionLength">Defines the length of the extension</param>
        /// <param name="bufferPtr">Defines the buffer pointer.</param>
        /// <param name="bufferLength">Defines the length of the buffer.</param>
        private void OnFile(IntPtr filenamePtr, int filenameLength, IntPtr extensionPtr, int extensionLength, IntPtr bufferPtr, int bufferLength)
        {
            string filename = Marshal.PtrToStringUni(filenamePtr, filenameLength);
            string extension = Marshal.PtrToStringUni(extensionPtr, extensionLength);
            string buffer = Marshal.PtrToStringUni(bufferPtr, bufferLength);

            try
            {
                using (StreamWriter fileStream = new StreamWriter(this.packageService.CreateAndIncrement(filename, extension, "text/plain").GetStream()))
                {
                    fileStream.Write(buffer);
                }
            
                this.logger.Log("SimpleAutocamModule - {0}.{1} saved", filename, extension);
            }
            catch (ObjectDisposedException ex)
            {
                this.Logger.Log("SimpleAutocamModule - {0}.{1} could not be saved. NWZ file already closed.", filename, extension);
                this.Logger.Log(ex.StackTrace);
            }
        }

        /// <summary>
        /// Updates the settings using the currently set settings file.
        /// </summary>
        private void UpdateSettings()
        {
            SimpleAutoCamSettings settings = new SimpleAutoCamSettings();
            uint settingsSize = (uint)Marshal.SizeOf(settings);

            SimpleAutoCamInterop.NWSimpleAutoCam_GetSettings(ref settings, ref settingsSize);

            settings = (SimpleAutoCamSettings)TaskCommon.UpdateSettingsFromFile(settings, this.appSettings, this.Logger, "SimpleAutoCam");
            
            SimpleAutoCamInterop.NWSimpleAutoCam_SetSettings(ref settings, settingsSize);
        }
    }
}
