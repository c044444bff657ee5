/*
 * Runs the native draw test for one device and turns its callbacks into log lines, saved package
 * files and a task result. Execute reads the model settings and package service from Context,
 * wires delegates for the interop layer, then loads and adjusts settings through UpdateSettings.
 * It then starts the native module and returns, and the outcome arrives later through OnComplete.
 * Every ending path (settings failure, start failure, completion and abort) goes through
 * ClearCallbacks. The public size, mask and width members read the current settings and device
 * calibration values for other code, and SaveImage stores a drawing as a JPEG in the package.
 */
using System;
using System.Linq;
using BlackBox.Core.Services;
using BlackBox.Core.AppSettings;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Durian;
using Durian.Interop.TouchScreen;
using Durian.Interop.DrawTest;
using System.Drawing;
using System.Drawing.Imaging;

namespace BlackBox.Core.Tasks
{
    /// <summary>
    /// This task runs the draw test test.
    /// </summary>
    public class DrawTestTask : AbstractTask
    {
        /// <summary>
        /// Created anew on each run in Execute from the package service; its OnDurianError method
        /// is the target of the exception callback.
        /// </summary>
        private DurianErrorHandler errorHandler;
        /// <summary>
        /// Kept as a field, like the other delegates, so the delegate objects handed to native code
        /// stay referenced by this task while native code may still call them.
        /// </summary>
        private ExceptionCallback OnExceptionCallback;

        public DrawTestTask(string name, int runLimit) : base(name, runLimit)
        {
        }

        private ApplicationSetting appSettings;
        /// <summary>
        /// Execute overwrites this from the model in Context, so any value assigned beforehand is
        /// replaced when the task runs.
        /// </summary>
        public ApplicationSetting AppSettings
        {
            get { return appSettings; }
            set { appSettings = value; }
        }

        private IPackageService packageService;
        /// <summary>
        /// Execute overwrites this from Context["package"], which is also where OnFile and
        /// SaveImage get the package to write to.
        /// </summary>
        public IPackageService PackageService
        {
            get { return packageService; }
            set { packageService = value; }
        }

        /// <summary>
        /// Executes the task and outputs data.
        /// </summary>
        protected override void Execute()
        {
            // If the "model" entry is not a Model, the as-cast yields null and reading AppSettings
            // throws before anything else runs.
            appSettings = (Context["model"] as Model).AppSettings;
            // A missing or wrong-typed package entry leaves packageService null; this goes
            // unnoticed until OnFile tries to write a file.
            packageService = Context["package"] as IPackageService;

            errorHandler = new DurianErrorHandler(packageService);
            // The += calls stack handlers onto the fields, so each run relies on ClearCallbacks
            // having removed the previous run's handlers.
            OnExceptionCallback += new ExceptionCallback(errorHandler.OnDurianError);

            OnFunnelStatusCallback += new DrawTestFunnelStatusCallback(OnFunnelStatus);
            OnCornerStatusCallback += new DrawTestCornerStatusCallback(OnCornerStatus);
            OnModeCallback += new DrawTestModeCallback(OnMode);
            OnAngleOffsetCallback += new DrawTestAngleOffsetCallback(OnAngleOffset);
            OnDeltaCallback += new DrawTestDeltaCallback(OnDelta);
            OnMsgCallback += new DrawTestMsgCallback(OnMsg);
            OnLineCallback += new DrawTestLineCallback(OnLine);
            OnClearCallback += new DrawTestClearCallback(OnClear);
            OnCompleteCallback += new DrawTestCompleteCallback(OnComplete);
            OnConsoleCallback += OnConsole;
            OnFileCallback += OnFile;

            // The exception, console, debug and file callbacks are set before UpdateSettings runs,
            // so they are already in place during its native calls. Debug output goes to the same
            // OnConsole handler as console output.
            DrawTestInterop.NWDrawTest_SetOnExceptionCallback(OnExceptionCallback);
            DrawTestInterop.NWDrawTest_SetOnConsoleCallback(OnConsoleCallback);
            DrawTestInterop.NWDrawTest_SetOnDebugCallback(OnConsoleCallback);
            DrawTestInterop.NWDrawTest_SetOnFileCallback(OnFileCallback);

            // Update settings and store any errors.
            if (!UpdateSettings())
            {
                // On this path UpdateSettings has already cleared the callbacks and raised FAILED.
                return; // End execution if error was found.
            }

            // Output task start to interface.
            RaiseStartEvent(StartOptions.None);

            // Start the module.
            bool started = DrawTestInterop.NWDrawTest_Start(
                Device.Id,
                OnFunnelStatusCallback,
                OnCornerStatusCallback,
                OnModeCallback,
                OnAngleOffsetCallback,
                OnDeltaCallback,
                OnMsgCallback,
                OnLineCallback,
                OnClearCallback,
                OnCompleteCallback);

            // True only means the module started. The pass, fail or abort outcome is reported
            // later by OnComplete.
            if (started)
            {
                Logger.Log("DrawTestTask - Module started.");
            }
            else
            {
                Logger.Log("DrawTestTask - Module failed to start.");

                // Callbacks are cleared before FAILED is raised, so the handlers are detached by
                // the time the task reports its end.
                ClearCallbacks();

                // Output task complete to interface.
                RaiseCompletedEvent(TaskResult.FAILED);
            }
        }

        /// <summary>
        /// Unsubscribes every handler that Execute added, then unregisters the four globally set
        /// interop callbacks by passing null. It is called on every ending path: settings failure,
        /// start failure, completion and abort.
        /// </summary>
        private void ClearCallbacks()
        {
            OnFunnelStatusCallback -= OnFunnelStatus;
            OnCornerStatusCallback -= OnCornerStatus;
            OnModeCallback -= OnMode;
            OnAngleOffsetCallback -= OnAngleOffset;
            OnDeltaCallback -= OnDelta;
            OnMsgCallback -= OnMsg;
            OnLineCallback -= OnLine;
            OnClearCallback -= OnClear;
            OnCompleteCallback -= OnComplete;
            OnConsoleCallback -= OnConsole;
            OnFileCallback -= OnFile;
            OnExceptionCallback -= errorHandler.OnDurianError;

            DrawTestInterop.NWDrawTest_SetOnConsoleCallback(null);
            DrawTestInterop.NWDrawTest_SetOnDebugCallback(null);
            DrawTestInterop.NWDrawTest_SetOnFileCallback(null);
            DrawTestInterop.NWDrawTest_SetOnExceptionCallback(null);
        }

        /// <summary>
        /// Aborts the task.
        /// </summary>
        public override void Abort()
        {
            // Ends the native module for this device and drops the callbacks, but raises no
            // completed event here. ABORTED is only reported by OnComplete when the module returns
            // code 2.
            Logger.Log("DrawTestTask - Aborted.");

            // Call stop module method
            DrawTestInterop.NWDrawTest_End(Device.Id);

            // Nullify callbacks.
            ClearCallbacks();
        }

        /// <summary>
        /// Filled by UpdateSettings at the start of each run. The geometry and mask members below
        /// read it, so they reflect the most recent run's values.
        /// </summary>
        public DrawTestSettings settings;

        /// <summary>
        /// Each of these fields holds the handler for one per-device native event during a run;
        /// these are the delegates passed to NWDrawTest_Start.
        /// </summary>
        public DrawTestFunnelStatusCallback OnFunnelStatusCallback;
        public DrawTestCornerStatusCallback OnCornerStatusCallback;
        public DrawTestModeCallback OnModeCallback;
        public DrawTestAngleOffsetCallback OnAngleOffsetCallback;
        public DrawTestDeltaCallback OnDeltaCallback;
        public DrawTestMsgCallback OnMsgCallback;
        public DrawTestLineCallback OnLineCallback;
        public DrawTestClearCallback OnClearCallback;
        public DrawTestCompleteCallback OnCompleteCallback;
        MessageCallback OnConsoleCallback;
        FileCallback OnFileCallback;

        /// <summary>
        /// Raises the draw test task complete event.
        /// </summary>
        /// <param name="deviceId">Device id.</param>
        /// <param name="eError">Error code.</param>
        /// <param name="errorBuffer">Error buffer.</param>
        /// <param name="errorBufferSize">Error buffer size.</param>
		private void OnComplete(uint deviceId, uint eError, DurianParam[] errorBuffer, uint errorBufferSize)
        {
            // Every per-device callback carries a device id and is ignored unless that id matches
            // this task's device.
            if (deviceId == Device.Id)
            {
                // Callbacks are cleared before the result is raised. Code 0 maps to PASSED, 2 to
                // ABORTED, and every other code to FAILED.
                Logger.Log("DrawTestTask - Task complete.");

                // Clear callbacks.
                ClearCallbacks();

                // Check if any error occured, output result.
                if (eError == 0)
                {
                    // Output task complete to interface.
                    RaiseCompletedEvent(TaskResult.PASSED);
                }
                else if (eError == 2)
                {
                    // Task was aborted.
                    RaiseCompletedEvent(TaskResult.ABORTED);
                }
                else
                {
                    // For example, eError 5 produces "DrawTestTask Error 5" followed by whatever
                    // TaskCommon.CreateErrorCode builds from the error buffer and its size.
                    string message = "DrawTestTask Error " + Convert.ToString(eError) + TaskCommon.CreateErrorCode(errorBuffer, errorBufferSize);

                    // Output task complete to interface.
                    RaiseCompletedEvent(TaskResult.FAILED, message);
                }
            }
        }

        /// <summary>
        /// Actions to perform when the funnel status is changed.
        /// </summary>
        /// <param name="deviceId">Device id.</param>
        /// <param name="p_nFunnel">Number of funnel.</param>
        /// <param name="p_eFunnelStatus">Current status to which the funnels should be set.</param>
        /// <param name="p_eCountStatus">Current count from the funnel sensor.</param>
        private void OnFunnelStatus(uint deviceId, uint p_nFunnel, DrawTestState p_eFunnelStatus, DrawTestState p_eCountStatus)
        {
            if (deviceId == Device.Id)
            {
                // Funnel index, funnel state and count state are only logged; none of them affect
                // the task result.
                Logger.Log("DrawTestTask - Funnel Status: {0} {1} {2}", p_nFunnel, p_eFunnelStatus, p_eCountStatus);
            }
        }

        /// <summary>
        /// Actions to perform when the corner status is changed.
        /// </summary>
        /// <param name="deviceId">Device id.</param>
        /// <param name="p_eCorner">Corner of the screen.</param>
        /// <param name="p_eState">Current status to which the corners should be set.</param>
        private void OnCornerStatus(uint deviceId, DrawTestCorner p_eCorner, DrawTestState p_eState)
        {
            if (deviceId == Device.Id)
            {
                Logger.Log("DrawTestTask - Corner Status: {0} {1}", p_eCorner, p_eState);
            }
        }

        /// <summary>
        /// Actions to perform when the mode is changed.
        /// </summary>
        /// <param name="deviceId">Device id.</param>
        /// <param name="p_eMode">Current mode.</param>
        private void OnMode(uint deviceId, DrawTestMode p_eMode)
        {
            // The mode, angle offset, delta and line events are accepted but do nothing for the
            // matching device. They are still passed to NWDrawTest_Start alongside the other
            // handlers.
            if (deviceId == Device.Id)
            {
            }
        }

        /// <summary>
        /// Actions to perform when the angle offset is changed.
        /// </summary>
        /// <param name="deviceId">Device id.</param>
        /// <param name="p_afAngleOffset">Angle change of funnel sensor.</param>
        private void OnAngleOffset(uint deviceId, float[] p_afAngleOffset)
        {
            // The angle offset array is not read.
            if (deviceId == Device.Id)
            {
            }
        }
        
        /// <summary>
        /// Actions to perform when the delta is changed.
        /// </summary>
        /// <param name="deviceId">Device id.</param>
        /// <param name="p_afDelta">Up and down change of the funnel sensor.</param>
        private void OnDelta(uint deviceId, float[] p_afDelta)
        {
            // The delta array is not read.
            if (deviceId == Device.Id)
            {
            }
        }
	
        /// <summary>
        /// Actions to perform when the message is sent.
        /// </summary>
        /// <param name="deviceId">Device id.</param>
        /// <param name="msgPtr">Message.</param>
        /// <param name="length">Length of the message.</param>
        private void OnMsg(uint deviceId, IntPtr msgPtr, int length)
        {
            if (deviceId == Device.Id)
            {
                // length is a count of UTF-16 characters, not bytes, because PtrToStringUni reads
                // that many two-byte characters from the pointer.
                string msg = Marshal.PtrToStringUni(msgPtr, length);
                Logger.Log("DrawTestTask - Msg {0}", msg);
            }
        }

        /// <summary>
        /// Actions to perform when a line is drawn.
        /// </summary>
        /// <param name="deviceId">Device id.</param>
        /// <param name="X1">Starting point of the x coordinate.</param>
        /// <param name="Y1">Starting point of the y coordinate.</param>
        /// <param name="X2">Ending point of the x coordinate.</param>
        /// <param name="Y2">Ending point of the y coordinate.</param>
        /// <param name="wstrLinePtr">Delta and angle coordinates for the funnel sensors</param>
        /// <param name="length">Length of the line parameter.</param>
        private void OnLine(uint deviceId, float X1, float Y1, float X2, float Y2, IntPtr wstrLinePtr, int length)
        {
            // The line coordinates and the text pointer are not read.
            if (deviceId == Device.Id)
            {
            }
        }

        /// <summary>
        /// Actions to perform when a screen is cleared.
        /// </summary>
        /// <param name="deviceId">Device id.</param>
        private void OnClear(uint deviceId)
        {
            if (deviceId == Device.Id)
            {
                // A clear event is only logged; no state in this task is reset.
                Logger.Log("DrawTestTask - Clear");
            }
        }

        /// <summary>
        /// A callback on a sent message.
        /// </summary>
        /// <param name="messagePtr">The message.</param>
        /// <param name="length">The length of the message.</param>
        private void OnConsole(IntPtr messagePtr, int length)
        {
            // Console and debug output share this handler. It carries no device id, so every
            // message is logged without filtering.
            string msg = Marshal.PtrToStringUni(messagePtr, length);
            Logger.Log("DrawTestTask - {0}", msg);
        }

        /// <summary>
        /// A function to handle text file callbacks.
        /// </summary>
        /// <param name="filenamePtr">The name of the file.</param>
        /// <param name="filenameLength">The length of the filename.</param>
        /// <param name="extensionPtr">The file extension.</param>
        /// <param name="extensionLength">The length of the file extension.</param>
        /// <param name="bufferPtr">The contents of the text file.</param>
        /// <param name="bufferLength">The length of the text file contents.</param>
        private void OnFile(IntPtr filenamePtr, int filenameLength, IntPtr extensionPtr, int extensionLength, IntPtr bufferPtr, int bufferLength)
        {
            // All three pointers are read as UTF-16 with character counts. The buffer string
            // becomes the entire content of the saved text file.
            string namestr = Marshal.PtrToStringUni(filenamePtr, filenameLength);
            string extstr = Marshal.PtrToStringUni(extensionPtr, extensionLength);
            string bufstr = Marshal.PtrToStringUni(bufferPtr, bufferLength);
			
			try
			{
				// Each file becomes a plain-text package entry built from the native name and
				// extension. Disposing the writer at the end of the using block flushes the text
				// into the entry's stream.
				using (StreamWriter streamWriter = new StreamWriter(packageService.CreateAndIncrement(namestr, extstr, "text/plain").GetStream()))
				{
					streamWriter.Write(bufstr);
				}
				Logger.Log("DrawTestTask - {0}.{1} saved", namestr, extstr);
			}
			catch (ObjectDisposedException ex)
			{
				// When the package is already closed, the file is lost and only these log lines
				// record it. Other exception types are not caught here.
				Logger.Log("DrawTestTask - {0}.{1} could not be saved. NWZ file already closed.", namestr, extstr);
                Logger.Log(ex.StackTrace);
			}
        }

        /// <summary>
        /// Builds a Size from the calibration MAX_X and MAX_Y coordinate settings read from the
        /// device. The values are used exactly as read; this code does no unit conversion.
        /// </summary>
        public System.Drawing.Size GetScreenSizeInMM
        {
            get
            {
                ushort nMax_X_Coordinate;
                TouchScreenInterop.NW_GetSetting16(Device.Id, false,
                    ParentNode.TOUCH_SCREEN_SEETINGS_CALIBRATION,
                    ChildNode.MAX_X_COORDINATE,
                    out nMax_X_Coordinate);

                ushort nMax_Y_Coordinate;
                TouchScreenInterop.NW_GetSetting16(Device.Id, false,
                    ParentNode.TOUCH_SCREEN_SEETINGS_CALIBRATION,
                    ChildNode.MAX_Y_COORDINATE,
                    out nMax_Y_Coordinate);

                return new System.Drawing.Size(nMax_X_Coordinate, nMax_Y_Coordinate);
            }
        }

        public System.Drawing.Size GetActiveAreaInMM
        {
            get
            {
                // When the ACTIVE_AREA fields are zero, meaning they were not set,
                // v6 and later devices use the VALID_RESOLUTION fields instead.
                uint nFirmwareVersion;
                TouchScreenInterop.NW_GetSetting32(Device.Id, false,
                        ParentNode.TOUCH_SCREEN_SETTINGS_HARDWARE,
                        ChildNode.SETTINGS_HARDWARE_FIRMWARE_VERSION,
                        out nFirmwareVersion);
                // For example, firmware 6 with both active-area fields at 0 returns the
                // VALID_RESOLUTION pair. Firmware 5 with both at 0 would return 0 by 0, a case
                // UpdateSettings rejects before the test starts. If either field is non-zero, the
                // settings pair is returned as it is.
                if (nFirmwareVersion >= 6 &&
                    settings.nActiveAreaX == 0 &&
                    settings.nActiveAreaY == 0)
                {
                    // v6 devices
                    ushort nValid_Resolution_X;
                    TouchScreenInterop.NW_GetSetting16(Device.Id, false,
                        ParentNode.TOUCH_SCREEN_SEETINGS_CALIBRATION,
                        ChildNode.VALID_RESOLUTION_X,
                        out nValid_Resolution_X);

                    ushort nValid_Resolution_Y;
                    TouchScreenInterop.NW_GetSetting16(Device.Id, false,
                        ParentNode.TOUCH_SCREEN_SEETINGS_CALIBRATION,
                        ChildNode.VALID_RESOLUTION_Y,
                        out nValid_Resolution_Y);

                    return new System.Drawing.Size(nValid_Resolution_X, nValid_Resolution_Y);
                }
                else
                {
                    return new System.Drawing.Size(settings.nActiveAreaX, settings.nActiveAreaY);
                }
            }
        }

        /// <summary>
        /// This property retrieves funnel masks used based in the <see cref="DrawTestSettings.nMask"/> value.
        /// </summary>
        public bool[] GetFunnelMask
        {
            get
            {
                // Bit i of nMask sets element i, for funnels 0 to 18, and higher bits are ignored.
                // For example, nMask 5 (binary 101) gives true at indexes 0 and 2. A mask of 0, as
                // UpdateSettings sets when funnel dimensions are missing, gives all false.
                bool[] maskValues = new bool[19];
                for (uint i = 0; i < 19; ++i)
                {
                    if (((settings.nMask >> (int)i) & 1) > 0)
                    {
                        maskValues[i] = true;
                    }
                }
                return maskValues;
            }
        }

        public System.Drawing.Size GetCornerCheckSize
        {
            get
            {
                // Both dimensions use nTopCornerCheckSize, so the check area is always square.
                return new System.Drawing.Size((int)settings.nTopCornerCheckSize, (int)settings.nTopCornerCheckSize);
            }
        }

        public System.Drawing.Size GetCornerSlideSizeInMM
        {
            get
            {
                // Reading the active area queries the device firmware version, and possibly the
                // calibration resolution, every time this property is read.
                System.Drawing.Size activeArea = GetActiveAreaInMM;
                System.Drawing.Size slideSize = new Size();
                // Each dimension uses its explicit setting when that setting is non-zero.
                // Otherwise it uses the active-area height times dBottomCornerSizeMultiplier,
                // truncated toward zero by the int cast.
                if (settings.nBottomCornerSizeX != 0)
                {
                    slideSize.Width = (int)settings.nBottomCornerSizeX;
                }
                else
                {
                    // Both fallbacks scale activeArea.Height, so when neither size is set the
                    // slide area is square. For example, height 150 with multiplier 0.1 gives 15
                    // by 15.
                    slideSize.Width = (int)(activeArea.Height * settings.dBottomCornerSizeMultiplier);
                }
                if (settings.nBottomCornerSizeY != 0)
                {
                    slideSize.Height = (int)settings.nBottomCornerSizeY;
                }
                else
                {
                    slideSize.Height = (int)(activeArea.Height * settings.dBottomCornerSizeMultiplier);
                }

                return slideSize;
            }
        }

        public System.Drawing.SizeF GetCornerSlideThicknessInMM
        {
            get
            {
                // fSideSpec is used for both the width and the height.
                return new SizeF(settings.fSideSpec, settings.fSideSpec);
            }
        }

        public float GetFunnelWidthInMM(uint p_nFunnel)
        {
            // Funnels 0 and 18 use width 1, and funnels 1, 2, 16 and 17 use width 2. Every other
            // index, including values above 18, uses width 3; for example, funnel 9 returns
            // fFunnelWidth3.
            switch (p_nFunnel)
            {
                case 0:
                case 18: return settings.fFunnelWidth1;
                case 1:
                case 2:
                case 16:
                case 17: return settings.fFunnelWidth2;
                default: return settings.fFunnelWidth3;
            }
        }

        public void SaveImage(Bitmap bitmap)
        {
            // Write back the stream. 
            try
            {
                // Uses the PackageService property, so it writes to the package that Execute took
                // from Context unless a caller assigned another one.
                using (Stream stream = PackageService.CreateAndIncrement("DrawTest", "jpg", "image/jpeg").GetStream())
                {
                    bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
            catch (ObjectDisposedException ex)
            {
                // A closed package only produces log lines. The bitmap is not disposed here and
                // remains owned by the caller.
                Logger.Log("DrawTestTask - {0}.{1} could not be saved. NWZ file already closed.", "drawtest", "jpg");
                Logger.Log(ex.StackTrace);
            }
        }

        private bool UpdateSettings()
        {
            // Starts from a fresh structure, lets the native module fill in its values, then
            // applies overrides from the application settings under the "DrawTest" key.
            settings = new DrawTestSettings();
            // structureSize tells the native call how large the managed structure is. The same
            // variable is later passed to NWDrawTest_SetSettings.
            uint structureSize = (uint)Marshal.SizeOf(settings);
            DrawTestInterop.NWDrawTest_GetSettings(ref settings, ref structureSize);
            settings = (DrawTestSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, Logger, "DrawTest");

            // check if zero, do not do ANY of the draw test
            if (settings.fFunnelWidth1 == 0.0f
                || settings.fFunnelWidth2 == 0.0f
                || settings.fFunnelWidth3 == 0.0f
                || settings.fFunnelHeight1 == 0.0f
                || settings.fFunnelWidthLower == 0.0f)
            {
                // If any of the five funnel dimensions is zero, nMask is cleared so that no funnel
                // is selected, but the run itself still goes ahead.
                Logger.Log("DrawTestTask - Funnel dimensions are not fully specified.");
                settings.nMask = 0u;
            }

            // Written back after the mask adjustment, so the native module receives both the file
            // overrides and the cleared mask.
            DrawTestInterop.NWDrawTest_SetSettings(ref settings, structureSize);

            uint nFirmwareVersion;
            TouchScreenInterop.NW_GetSetting32(Device.Id, false,
                    ParentNode.TOUCH_SCREEN_SETTINGS_HARDWARE,
                    ChildNode.SETTINGS_HARDWARE_FIRMWARE_VERSION,
                    out nFirmwareVersion);
            // Firmware 5 has no fallback for an unset active area (unlike version 6 and later in
            // GetActiveAreaInMM), so the run fails here. This check happens after the settings
            // have already been sent to the module.
            if (nFirmwareVersion == 5 &&
                settings.nActiveAreaX == 0 &&
                settings.nActiveAreaY == 0)
            {
                Logger.Log("DrawTestTask - Module failed: ActiveAreaX/Y hasn't been set for a V5 device.");

                // Remove callback functions.
                ClearCallbacks();
                // Output task complete to interface.
                RaiseCompletedEvent(TaskResult.FAILED);
                // Returning false makes Execute skip RaiseStartEvent, so this run ends with a
                // completed event but no start event.
                return false;
            }

            return true;
        }
    }
}
