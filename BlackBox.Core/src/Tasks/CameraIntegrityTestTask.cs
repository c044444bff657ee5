/*
 * Runs a background-signal check on the selected cameras as an asynchronous task. Execute saves
 * each camera's shutter, pixel map and normal-scope mode, applies test values and asks the device
 * to update its cameras; the camera-update callback then starts scope capture. OnScopeData skips
 * the first samples and sums frames per camera. Once every selected camera has enough frames, it
 * restores the saved settings, detaches the callbacks, averages the data and judges centre of
 * gravity, overall average and sliding sub-block averages against one threshold. The averaged rows
 * go to a CSV capture before the pass or fail result is raised, and timeout and Abort take the
 * same restore-and-detach path.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using BlackBox.Core.AppSettings;
using BlackBox.Core.Services;
using BlackBox.Core.Settings;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    class CameraIntegrityTestTask : AbstractTask
    {
        /// <summary>
        /// Number of pixel-map rows; each camera gets one rebuilt mask word and one set-bit count
        /// per row.
        /// </summary>
        private const uint PixelMapRow = 10;
        private const uint PixelMapCol = 10;
        /// <summary>
        /// Pixel width of the aperture band that shares one rowCount divisor, and also the default
        /// CoG offset.
        /// </summary>
        private const uint SubBlockSize = 50;

        /// <summary>
        /// Test parameters built by UpdateSettings. A zero nCamMask selects every camera.
        /// </summary>
        private struct CameraIntegrityTestSettings
        {
            public bool bNormalScope;
            public int nTimeOut;
            public ushort nShutter;
            public uint nNumFrames;
            public uint nCoGOffset;
            public uint nDegradingAverage;
            public byte nCamMask;
            public uint nIgnoreSamples;
            public uint nSpanWidth;
            public uint nStepSize;
        }

        /// <summary>
        /// This task detects if a camera is negatively affected by the other cameras.
        /// </summary>
        public CameraIntegrityTestTask(string name, int runLimit) : base(name, runLimit) { }

        private uint numCams;
        /// <summary>
        /// Accepted frames per camera; set back to zero when a frame's average jumps too far.
        /// </summary>
        private uint[] numFrames;
        private ApplicationSetting appSettings;
        private IPackageService packageService;
        private CameraIntegrityTestSettings settings;
        /// <summary>
        /// The same delegate instance is passed to the add and remove calls, so it is kept in a
        /// field.
        /// </summary>
        private ScopeDataCallback OnScopeDataCallback;
        private bool[] originalModes;
        private ushort[] originalShutters;
        private PixMapValue[] originalPixelMap;
        /// <summary>
        /// Per-pixel sums of accepted frames, later replaced by averages; allocated only for
        /// selected cameras.
        /// </summary>
        private float[][] scopeData;
        /// <summary>
        /// Per camera, the number of set bits in each rebuilt pixel-map row; used as a divisor when
        /// averaging.
        /// </summary>
        private uint[][] rowCount;
        /// <summary>
        /// Counts skipped leading samples across all cameras together, not per camera.
        /// </summary>
        private uint scopeCounter;
        private CameraUpdateCallback OnCameraUpdateCallback;
        private uint spanWidth;
        /// <summary>
        /// Average of the previous accepted or rejected frame per camera; zero means none seen yet,
        /// so the first frame is never rejected.
        /// </summary>
        private uint[] prevAvg;
        private uint[] startPixel;
        private uint[] stopPixel;
        private uint[] middlePixel;
        /// <summary>
        /// Half-width of the allowed CoG window around middlePixel, scaled by the aperture's share
        /// of the visible range.
        /// </summary>
        private uint[] cog;

        private bool DoThisCamera(uint camera)
        {
            if (settings.nCamMask == 0)
            {
                return true;
            }

            // Example: a mask of 0b0101 selects cameras 0 and 2; camera 1 gives (5 >> 1) & 1 = 0.
            return (settings.nCamMask >> (int)camera & 1) == 1;
        }

        /// <summary>
        /// Shared by completion, timeout and Abort, so every exit stops capture and detaches both
        /// the scope and timeout handlers.
        /// </summary>
        private void ClearCallbacks()
        {
            TouchScreenInterop.NW_StopScopeCapture(Device.Id);
            TouchScreenInterop.NW_RemoveScopeDataCallback(Device.Id, OnScopeDataCallback);
            OnScopeDataCallback -= OnScopeData;
            if (OnCameraUpdateCallback != null)
            {
                TouchScreenInterop.NW_RemoveCameraUpdateCallback(Device.Id, OnCameraUpdateCallback);
                OnCameraUpdateCallback -= OnCameraUpdate;
            }
            TimeOut -= OnTimeOut;
        }

        protected override void Execute()
        {
            appSettings = (Context["model"] as Model).AppSettings;
            packageService = Context["package"] as IPackageService;
            // Update default and user settings
            UpdateSettings();

            // Arrays are sized for all cameras, but later steps only fill the entries for selected
            // cameras.
            numCams = TouchScreenInterop.NW_GetNumberOfCameras(Device.Id);
            originalShutters = new ushort[numCams];
            originalPixelMap = new PixMapValue[numCams];
            originalModes = new bool[numCams];
            numFrames = new uint[numCams];
            scopeData = new float[numCams][];
            rowCount = new uint[numCams][];
            scopeCounter = 0;
            // Caps the sub-block span so it can never exceed the pixel count.
            spanWidth = Math.Min(settings.nSpanWidth, Device.TotalPixels);
            prevAvg = new uint[numCams];
            startPixel = new uint[numCams];
            stopPixel = new uint[numCams];
            middlePixel = new uint[numCams];
            cog = new uint[numCams];

            // backup all camera settings
            for (uint iCam = 0; iCam < numCams; iCam++)
            {
                if (!DoThisCamera(iCam))
                {
                    continue;
                }
                // The current value is saved before the test shutter is applied;
                // RestoreChannelsAndSettings writes originalShutters back.
                var shutterSetting = Device.Settings[false, TouchScreenInterop.NW_GetCameraParentNode(iCam), (ChildNode) 20];
                originalShutters[iCam] = (ushort) shutterSetting.Value;
                shutterSetting.Set(settings.nShutter.ToString());
            }

            // back up all pixel map, backup and reconstruct all column limits
            for (uint iCam = 0; iCam < numCams; iCam++)
            {
                if (!DoThisCamera(iCam))
                {
                    continue;
                }

                var pixMapBuffer = new byte[14];
                var pixMapBufferSize = (uint)pixMapBuffer.Length;
                TouchScreenInterop.NW_GetSettingAndSize(Device.Id, false,
                        TouchScreenInterop.NW_GetCameraParentNode(iCam), (ChildNode) 116,
                        pixMapBuffer, ref pixMapBufferSize);
                originalPixelMap[iCam] = new PixMapValue(pixMapBuffer);
                var newPixMapBuffer = new uint[PixelMapRow];
                rowCount[iCam] = new uint[PixelMapRow];
                for (var i = 0; i < newPixMapBuffer.Length; i++)
                {
                    // Clears each set bit and its two neighbours from ten one-bits. Example: a row
                    // value of 0b0000010000 clears bits 3 to 5, leaving 7 set bits, so rowCount is
                    // 7.
                    newPixMapBuffer[i] = 0x3FF ^ (originalPixelMap[iCam].Value[i] |
                            (originalPixelMap[iCam].Value[i] >> 1) | 
                            (originalPixelMap[iCam].Value[i] << 1));
                    var remaining = newPixMapBuffer[i];
                    // Brian Kernighan's algorithm for counting the number of one-bits
                    while (remaining != 0)
                    {
                        remaining &= remaining - 1;
                        rowCount[iCam][i]++;
                    }
                }
                // The rebuilt map is written in place of the saved one until the restore.
                var newPixMap = new PixMapValue(newPixMapBuffer);
                var newPixMapArray = newPixMap.Bytes;
                var size = (uint)newPixMapArray.Length;
                TouchScreenInterop.NW_SetSetting(Device.Id, false, 
                        TouchScreenInterop.NW_GetCameraParentNode(iCam), (ChildNode)116, 
                        newPixMapArray, size, true);
            }

            // Back up all camera visible pixels
            // Get camera aperatures, and possibly remap CoG limits
            uint visibleStart;
            uint visibleStop;
            // Camera 0's visible range is the reference for every camera's aperture defaults and
            // CoG scaling.
            TouchScreenInterop.NW_GetCameraVisualPixelRange(Device.Id, 0, out visibleStart, out visibleStop);
            for (uint iCam = 0; iCam < numCams; iCam++)
            {
                Device.GetApertures(iCam, out startPixel[iCam], out stopPixel[iCam]);
                // A zero start aperture is replaced by the visible start.
                if (0 == startPixel[iCam])
                {
                    startPixel[iCam] = visibleStart;
                }
                // A stop aperture equal to 566 is replaced by the visible stop.
                if (566 == stopPixel[iCam])
                {
                    stopPixel[iCam] = visibleStop;
                }

                middlePixel[iCam] = (startPixel[iCam] + stopPixel[iCam])/2;
                // Example: aperture 100 to 399 over visible 0 to 599 gives 300/600 × 50 = 25, so
                // with middle pixel 249 the CoG must fall in 224 to 274.
                cog[iCam] = (uint) ((1.0f*(stopPixel[iCam] - startPixel[iCam] + 1)/(visibleStop - visibleStart + 1))*settings.nCoGOffset);

                if (!DoThisCamera(iCam))
                {
                    continue;
                }

                // Back up scope mode
                originalModes[iCam] = TouchScreenInterop.NW_GetCamera(Device.Id, iCam, 0, ScopeType.SCOPE_NORMAL);
                // The buffer is allocated before scope mode is forced on, so OnScopeData always
                // has somewhere to sum.
                scopeData[iCam] = new float[Device.TotalPixels];
                TouchScreenInterop.NW_SetCamera(Device.Id, iCam, 0, ScopeType.SCOPE_NORMAL, true);
            }

            // The update callback is registered before NW_UpdateCameras so the update's completion
            // reaches OnCameraUpdate, which starts capture.
            OnCameraUpdateCallback += OnCameraUpdate;
            TouchScreenInterop.NW_AddCameraUpdateCallback(Device.Id, OnCameraUpdateCallback);
            TouchScreenInterop.NW_UpdateCameras(Device.Id);

            // The timeout handler is attached before the start event passes the timeout value on.
            TimeOut += OnTimeOut;
            RaiseStartEvent(settings.nTimeOut);
        }

        private void OnScopeData(uint deviceId, byte camera, byte led, ScopeType scopeType, uint length, uint[] data)
        {
            // The first nIgnoreSamples callbacks are dropped whatever camera they come from.
            if (scopeCounter < settings.nIgnoreSamples)
            {
                ++scopeCounter;
                return;
            }

            // requires an active camera
            if (DoThisCamera(camera) && scopeType == ScopeType.SCOPE_NORMAL)
            {
                // Once a camera has its frames, later data for it is ignored, but the completion
                // check below still runs.
                if (numFrames[camera] < settings.nNumFrames)
                {
                    TouchScreenInterop.NW_CaptureScope(Device.Id, camera, 0, ScopeType.SCOPE_NORMAL);

                    ScopeStats stats = new ScopeStats();
                    TouchScreenInterop.NW_ScopeCalcStats(deviceId, camera, led, scopeType, startPixel[camera],
                                          stopPixel[camera], false, ref stats);
                    // A frame whose average differs by more than 50 from the previous frame
                    // discards everything collected for that camera. Example: 120 after 60 resets;
                    // 100 after 60 is kept.
                    if (prevAvg[camera] != 0 && Math.Abs((float)prevAvg[camera] - (float)stats.Average) > 50)
                    {
                        numFrames[camera] = 0;
                        scopeData[camera] = Enumerable.Repeat(0.0f, scopeData[camera].Length).ToArray();
                        prevAvg[camera] = stats.Average;
                        Logger.Log("Cam{0}: Invalid scope frame. Reset collected data.", camera);
                        return;
                    }
                    prevAvg[camera] = stats.Average;

                    ++numFrames[camera];
                    for (uint i = 0; i < Device.TotalPixels; ++i)
                    {
                        scopeData[camera][i] += data[i];
                    }
                }
                // Analysis waits until every selected camera has nNumFrames accepted frames.
                for (uint iCam = 0; iCam < numCams; iCam++)
                {
                    if (DoThisCamera(iCam) && numFrames[iCam] < settings.nNumFrames)
                    {
                        return;
                    }
                }

                // Settings are restored and callbacks removed before analysis, so no further
                // frames change scopeData.
                RestoreChannelsAndSettings();
                ClearCallbacks();

                bool isGood = true;
                var failures = "";
                var saveData = new StringBuilder();
                // The CSV has a version line, then one row per selected camera: a label, the tick
                // count and a value for every pixel.
                saveData.AppendLine("Version, 2");
                for (uint iCam = 0; iCam < numCams; iCam++)
                {
                    if (!DoThisCamera(iCam))
                    {
                        continue;
                    }
                    saveData.Append($"C{iCam+1}, L1, {Environment.TickCount}ms");
                    for (uint i = 0; i < Device.TotalPixels; ++i)
                    {
                        if (i >= startPixel[iCam] && i <= stopPixel[iCam])
                        {
                            // Averages over frames, then divides by the set-bit count of the row
                            // covering this pixel's 50-pixel band. Example: a sum of 500 over 5
                            // frames with 7 bits gives 100/7 ≈ 14.3.
                            scopeData[iCam][i] = scopeData[iCam][i] / numFrames[iCam] / rowCount[iCam][(i-startPixel[iCam])/SubBlockSize];
                        }
                        else
                        {
                            // Pixels outside the aperture are zeroed so they add nothing to the
                            // CoG or sub-block sums.
                            scopeData[iCam][i] = 0.0f;
                        }
                        saveData.Append(",");
                        saveData.Append(scopeData[iCam][i]);
                    }
                    saveData.AppendLine();
                    float sum = 0.0f;
                    float totalavg = 0.0f;
                    for (uint i = startPixel[iCam]; i <= stopPixel[iCam]; ++i)
                    {
                        // The CoG is the signal-weighted mean pixel index over the aperture. If
                        // every value is zero it becomes NaN, but totalavg is then 0 and the
                        // low-signal clause below passes.
                        sum += scopeData[iCam][i]*i;
                        totalavg += scopeData[iCam][i];
                    }
                    float COG = sum / totalavg;
                    totalavg /= (stopPixel[iCam] - startPixel[iCam] + 1);
                    var subblockavgs = new StringBuilder();
                    // Example: aperture 100 to 399 with step 100 gives ceil(299/100) = 3, so the
                    // loop runs for sub-blocks 0 and 1.
                    var numSubBlocks = (uint)Math.Ceiling((float)(stopPixel[iCam] - startPixel[iCam]) / settings.nStepSize);
                    var isGoodSubblocks = true;
                    for (uint iSubBlock = 0; iSubBlock < numSubBlocks - 1; ++iSubBlock)
                    {
                        var subblockSum = 0.0f;
                        var squeeze = false;
                        var iStart = startPixel[iCam] + iSubBlock*settings.nStepSize;
                        // A window that would run past the aperture is moved back to end at
                        // stopPixel, and it is the last one. Example: span 200 starting at 200
                        // ends at 399, so iStart stays 200 and the loop stops.
                        if ((iStart + spanWidth) > stopPixel[iCam])
                        {
                            iStart = stopPixel[iCam] - spanWidth + 1;
                            squeeze = true;
                        }
                        for (var i = iStart; i < iStart + spanWidth; ++i)
                        {
                            subblockSum += scopeData[iCam][i];
                        }
                        subblockSum /= spanWidth;
                        if (subblockSum > settings.nDegradingAverage)
                        {
                            isGoodSubblocks = false;
                        }
                        subblockavgs.AppendFormat("{0:f2}", subblockSum);
                        if (squeeze)
                        {
                            break;
                        }
                        subblockavgs.Append(", ");
                    }
                    var message = string.Format("Cam{0}, CoG {1:f2}, Total Average {2:f2}, Subblock Averages {3}", 
                        iCam,COG, totalavg, subblockavgs.ToString());
                    Logger.Log(message);

                    // Below 60% of the threshold (60 by default), the CoG position is not checked.
                    var isGoodCoG = totalavg < settings.nDegradingAverage * 0.6
                        || (COG >= (middlePixel[iCam]-cog[iCam]) && COG <= (middlePixel[iCam]+cog[iCam]));
                    // A camera fails on a CoG outside its window, an overall average above the
                    // threshold, or any sub-block above it; every failing camera is added to the
                    // message.
                    if (!isGoodCoG || totalavg > settings.nDegradingAverage || !isGoodSubblocks)
                    {
                        isGood = false;
                        var failure = string.Format("{0} with expected CoG range ({1}, {2}) and average threshold {3}",
                                message, middlePixel[iCam]-cog[iCam], middlePixel[iCam]+cog[iCam], settings.nDegradingAverage);
                        failures = failures + failure + "  ";
                    }
                }

                // The capture is written whether the test passed or failed.
                using (var scopeCapture = new StreamWriter(
                        packageService.CreateAndIncrement("degradingsignalsavg.scopecapture", "csv",
                                "text/plain").GetStream()))
                {
                    scopeCapture.Write(saveData.ToString());
                }

                if (isGood)
                {
                    RaiseCompletedEvent(TaskResult.PASSED, null);
                }
                else
                {
                    RaiseCompletedEvent(TaskResult.FAILED, failures);
                }
            }
        }      

        public override void Abort()
        {
            // Restores settings and detaches callbacks before reporting, like the other exits.
            RestoreChannelsAndSettings();
            ClearCallbacks();
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }

        private void UpdateSettings()
        {
            settings = new CameraIntegrityTestSettings();

            // Defaults first; the context mask and the file values below take precedence in that
            // order.
            settings.nNumFrames = 5;
            settings.nShutter = 2000;
            settings.nTimeOut = 15000;
            settings.nCoGOffset = SubBlockSize;
            settings.nDegradingAverage = 100;
            settings.nIgnoreSamples = 10;
            settings.nSpanWidth = 200;
            settings.nStepSize = 100;

            // A zero context mask leaves nCamMask at zero, which selects every camera.
            if (Context.CamMask != 0)
            {
                settings.nCamMask = Context.CamMask;
            }

            // The settings file section is keyed by the task name with spaces removed.
            settings = (CameraIntegrityTestSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, Logger, Name.Replace(" ", ""));
        }

        private void OnTimeOut(object sender, EventArgs e)
        {
            RestoreChannelsAndSettings();
            ClearCallbacks();
            // Reports a failure, not an abort, when frames did not arrive in time.
            RaiseCompletedEvent(TaskResult.FAILED, "CameraIntegrityTestTask timed out");
        }

        private void OnCameraUpdate(uint deviceId, uint p_eError)
        {
            // Removes itself so that later camera updates do not add a second scope callback.
            TouchScreenInterop.NW_RemoveCameraUpdateCallback(Device.Id, OnCameraUpdateCallback);
            OnCameraUpdateCallback -= OnCameraUpdate;

            OnScopeDataCallback += OnScopeData;
            TouchScreenInterop.NW_AddScopeDataCallback(Device.Id, OnScopeDataCallback);
            // Scope capture starts only after the cameras have applied the new settings.
            TouchScreenInterop.NW_StartScopeCapture(Device.Id, "degradingsignal.scopecapture", false, true);
        }

        private void RestoreChannelsAndSettings()
        {
            for (uint iCam = 0; iCam < numCams; iCam++)
            {
                // The mask is the same one used for backup, so only cameras whose originals were
                // saved are written back.
                if (!DoThisCamera(iCam))
                {
                    continue;
                }

                var node = TouchScreenInterop.NW_GetCameraParentNode(iCam);
                TouchScreenInterop.NW_SetSetting16(Device.Id, false, node, (ChildNode)20, originalShutters[iCam]);
                TouchScreenInterop.NW_SetSetting(Device.Id, false, node, (ChildNode)116,
                                    originalPixelMap[iCam].Bytes,
                                    (uint)originalPixelMap[iCam].Bytes.Length, true);
                TouchScreenInterop.NW_SetCamera(Device.Id, iCam, 0, ScopeType.SCOPE_NORMAL, originalModes[iCam]);
            }
        }
    }
}
