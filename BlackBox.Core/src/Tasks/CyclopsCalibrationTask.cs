/*
 * Runs a touch-screen calibration and accuracy check that pairs the touch controller's reported
 * touch positions with positions reported by a Cyclops camera. Execute loads settings, records the
 * device's filter and report-mode state, then connects to the camera, retrying every three seconds
 * on a timer when bWaitForCamera is set. Once connected, Y-packet callbacks collect touch samples
 * while camera PositionUpdate events fill a shared list, and a target is recorded and removed when
 * a steady touch and matching camera samples both land near it. After the four calibration
 * targets, a native call computes new FROM parameters and the task moves on to test points,
 * passing once every one is within the accuracy limit. RestoreAndClearCallback saves the collected
 * CSV text and puts the device's capture settings back, and Abort also restores the backed-up
 * calibration.
 */
using BlackBox.Core.AppSettings;
using BlackBox.Core.Cyclops;
using BlackBox.Core.Services;
using Durian.Interop.TouchScreen;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BlackBox.Core.Tasks
{
    public class CyclopsCalibrationTask : AbstractTask
    {
        /// <summary>
        /// Tuning values for one run, filled with defaults in UpdateSettings and then overridden
        /// per task name from the settings file, so changing a default here only matters when the
        /// file does not supply that field.
        /// </summary>
        public struct CyclopsCalibrationSettings
        {
            public bool bAdvancedMode;
            public bool bFourPointsMode;
            /// <summary>
            /// When true, the calibration stage is skipped: InitialiseData starts directly on
            /// aTestPoints, and the original calibration is neither backed up nor restored.
            /// </summary>
            public bool bCheckAccuracyOnly;

            public byte nPixelPitch;
            
            /// <summary>
            /// Number of single-touch-down packets dropped after each reset of the collected points
            /// before touch samples are queued.
            /// </summary>
            public int nIngoredSamples;
            public int nTouchSamples;
            /// <summary>
            /// Limit used twice: for the spread of the queued touch samples and for the
            /// bounding-box width and height of the camera samples matched to them.
            /// </summary>
            public int nMaxTouchMovement;

            /// <summary>
            /// Calibration targets, indexed in the same order as FixPoints because the native
            /// solver pairs them by position.
            /// </summary>
            public PointF[] aFourPoints;
            public PointF[] aTestPoints;

            public int nTargetSize;

            public double dAccuracy;
            public bool bWaitForCamera;
        };
      
        public event TouchAccuracyUpdateDelegate OnTouchAccuracyUpdate;
        public event CyclopsModeChangedDelegate OnCyclopsModeChanged;
        public event CyclopsPositionChangedDelegate OnCyclopsPositionChanged;

        public delegate void TouchAccuracyUpdateDelegate(PointF point, double error, double limit);
        public delegate void CyclopsModeChangedDelegate(String stageLabel, String instruction);
        public delegate void CyclopsPositionChangedDelegate(int fps, PointF pos);

        /// <summary>
        /// Two-float value type passed by array to TLFindFPCPoints; a C# struct has sequential
        /// layout by default, so each element is marshalled as x then y.
        /// </summary>
        public struct fpoint_t
        {
            public float x, y;

            public fpoint_t(float x, float y)
            {
                this.x = x;
                this.y = y;
            }
        };

        /// <summary>
        /// Sizes the point arrays and the backup arrays, and is passed to the native solver as
        /// numPoints.
        /// </summary>
        private const int NumCalPts = 4;
        private const int PatternRows = 751;
        private const int PatternCols = 1501;

        public CyclopsCalibrationSettings settings;

        private YPacketDataCallback OnYPacketDataCallback;
        private BlackBox.Core.Cyclops.Cyclops cyclops;
        private String name;
        private bool originalYPacketMode = false;
        private bool originalPosFilter = false;
        private bool calibrationCalculated = false;
        private bool originalCalibrationSaved = false;

        /// <summary>
        /// Averaged touch position per target index, paired with toPoint, the averaged camera
        /// position for the same index; both hold NumCalPts entries, so a point list longer than
        /// that cannot be indexed into them.
        /// </summary>
        private PointF[] fromPoint  = new PointF[NumCalPts];
        private PointF[] toPoint = new PointF[NumCalPts];

        /// <summary>
        /// Backup of the device's four FROM/TO calibration pairs, filled by
        /// UpdateCalibrationSettings and written back only by RestoreCalibrationSettings.
        /// </summary>
        private float[] originalFromX = new float[NumCalPts];
        private float[] originalFromY = new float[NumCalPts];
        private float[] originalToX = new float[NumCalPts];
        private float[] originalToY = new float[NumCalPts];

        /// <summary>
        /// Radius, in the same units as the target points, within which an averaged touch or an
        /// averaged camera position counts as being on a target; computed in InitialiseData.
        /// </summary>
        private double centreOffset;

        /// <summary>
        /// Fixed-capacity queue of recent touch samples; the capacity is nTouchSamples, and Full
        /// gates each attempt to match a target.
        /// </summary>
        private InputPositionQueue screenPos;

        /// <summary>
        /// Camera samples appended by UpdatePosition on the camera's callback and trimmed or
        /// cleared from the Y-packet callback, so every access goes through positionObject.
        /// </summary>
        private List<InputPosition> cyclopsPos = new List<InputPosition>();

        /// <summary>
        /// Targets still to be completed, keyed by index into fromPoint and toPoint; an entry is
        /// removed when its target is done, and an empty list marks the end of the current stage.
        /// </summary>
        public Dictionary<int, PointF> pointList = new Dictionary<int, PointF>();

        //For Four Point
        private readonly PointF[] FixPoints = new PointF[] { new PointF(1300, 4100),
                                                  new PointF(31467, 4100) , 
                                                  new PointF(31467, 28667), 
                                                  new PointF(1300, 28667)  };

        /// <summary>
        /// Raised once for each calibration target as it is accepted, carrying that target's
        /// coordinates.
        /// </summary>
        public EventHandler<PointEventArgs> OnCalibrationUpdate;


        /// <summary>
        /// Retry timer for the camera connection, started by Execute only when the first attempt
        /// fails and bWaitForCamera is set.
        /// </summary>
        private System.Timers.Timer cyclopsConnectTimer = new System.Timers.Timer();
        /// <summary>
        /// eventLock stops overlapping connection attempts, lockOjbect stops re-entrant Y-packet
        /// handling, and positionObject guards cyclopsPos between the two callbacks.
        /// </summary>
        private object eventLock = new Object();
        private object lockOjbect = new Object();
        private object positionObject = new Object();

        /// <summary>
        /// SizeParamIndex = 3 takes the marshalled length of every array from numPoints, so each
        /// array passed in must hold at least that many elements; outFrom is marked In, Out so
        /// results written by the native side come back to the caller's array.
        /// </summary>
        [DllImport("TlDllVT_5.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public static extern void TLFindFPCPoints([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] fpoint_t[] observedFrom,
                                                  [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] fpoint_t[] observedTo,
                                                  [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] fpoint_t[] fixedTo,
                                                  byte numPoints,
                                                  [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] fpoint_t[] outFrom);

        /// <summary>
        /// Spaces are stripped from the name because it is used as the prefix for the capture file
        /// and the saved CSV files.
        /// </summary>
        public CyclopsCalibrationTask(String name, int runLimit)
            : base(name, runLimit)
        {
            this.name = name.Replace(" ", "");
            
            // The handler is attached here, but the timer does not run until Execute starts it.
            cyclopsConnectTimer.Elapsed+=new ElapsedEventHandler(TimerEventProcessor);
        }

        /// <summary>
        /// Both properties reflect the settings loaded by Execute and return zero before that.
        /// </summary>
        public int TargetSize
        {
            get
            {
                return settings.nTargetSize;
            }
        }

        public byte PixelPitch
        {
            get
            {
                return settings.nPixelPitch;
            }
        }

        private String fromString = "";
        private String toString = "";

        private BlackBox.Core.Services.IPackageService packageService;

        private CyclopsPattern pattern;

        private int ignoredSampleCount = 0;

        /// <summary>
        /// Valid only after Execute has built pattern; before that the getter throws
        /// NullReferenceException.
        /// </summary>
        public System.Drawing.TextureBrush Pattern
        {
            get
            {
                return pattern.CyclopsBrush;
            }
        }

        /// <summary>
        /// Stops the auto-reset timer after the first successful connection; a failed attempt
        /// leaves it running for the next three-second tick.
        /// </summary>
        private void TimerEventProcessor(Object semder, ElapsedEventArgs args)
        {
            if (ConnectToCyclopsCamera())
            {
                cyclopsConnectTimer.Stop();
            }
        }

        /// <summary>
        /// Monitor.TryEnter makes an attempt that overlaps a running one return false at once
        /// instead of blocking, which matters because an auto-reset timer can fire again before a
        /// slow Start returns. On success the data is initialised before the camera events are
        /// subscribed and before the mode is set to CYCLOPS_INIT, so the first position and mode
        /// callbacks find screenPos and the point list ready. Exceptions are logged rather than
        /// thrown back into the timer thread.
        /// </summary>
        private bool ConnectToCyclopsCamera()
        {
            bool success = false;
            
            if (Monitor.TryEnter(eventLock))
            {
                try
                {
                    String result;
                    success = cyclops.Start(out result);

                    if (success)
                    {
                        InitialiseData();

                        cyclops.PositionUpdate += this.UpdatePosition;
                        cyclops.ModeChanged += this.ModeChanged;
                       
                        cyclops.SetMode(CyclopsMode.CYCLOPS_INIT);
                    }
                    else if (!String.IsNullOrEmpty(result))
                    {
                        Logger.Log("CyclopsCalibrationTask: - {0}", result);
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(e.Message);
                }
                finally
                {
                    Monitor.Exit(eventLock);
                }
            }

            return success;
        }

        /// <summary>
        /// The order matters: settings must be loaded before the pattern and camera are built from
        /// nPixelPitch, and the device's original filter and report mode are read here, before
        /// InitialiseData changes them, so RestoreAndClearCallback can put them back.
        /// </summary>
        protected override void Execute()
        {
            originalCalibrationSaved = false;
            UpdateSettings();
            pattern = new CyclopsPattern(settings.nPixelPitch);

            TouchScreenInterop.NW_GetTouchPositionFilters(Device.Id, ref originalPosFilter);
            originalYPacketMode = TouchScreenInterop.NW_IsReportModeOn(Device.Id, ReportMode.NW_REPORT_Y_PACKETS);

            packageService = Context["package"] as IPackageService;

            cyclops = new BlackBox.Core.Cyclops.Cyclops(Screen.PrimaryScreen.Bounds, settings.nPixelPitch);
            RaiseStartEvent(-1);

            if (!ConnectToCyclopsCamera())
            {
                if (settings.bWaitForCamera == true)
                {
                    cyclopsConnectTimer.AutoReset = true;
                    cyclopsConnectTimer.Interval = 3000;
                    cyclopsConnectTimer.Start();
                }
                else
                {
                    RaiseCompletedEvent(TaskResult.FAILED, "Cyclops camera not found!");
                }
            }
        }

        /// <summary>
        /// Runs once per successful connection. Unless only accuracy is checked, it first backs up
        /// the device calibration, which also loads FixPoints into it.
        /// </summary>
        public void InitialiseData()
        {
            if (settings.bCheckAccuracyOnly == false)
            {
                //Backup original calibration setting
                UpdateCalibrationSettings();
            }

            screenPos = new InputPositionQueue(settings.nTouchSamples);

            // The arithmetic is integer and truncates before conversion to double: with
            // nTargetSize 128 on a 1920x1080 screen, 32767 * 128 = 4194176, divided by 1080 gives
            // 3883.
            centreOffset = (0x7FFF * settings.nTargetSize) / Math.Min(Screen.PrimaryScreen.Bounds.Width,Screen.PrimaryScreen.Bounds.Height);
            toString = "";
            fromString = "";

            // let the method know we are going to recalculate the calibration ponts.
            calibrationCalculated = settings.bCheckAccuracyOnly;
            pointList.Clear();

            if (calibrationCalculated == false)
            {
                for (int i = 0; i < NumCalPts; i++)
                {
                    fromPoint[i] = new PointF();
                    toPoint[i] = new PointF();
                    pointList.Add(i, settings.aFourPoints[i]);
                }
            }
            else
            {
                for (int i = 0; i < settings.aTestPoints.Count(); i++)
                {
                    fromPoint[i] = new PointF();
                    toPoint[i] = new PointF();
                    pointList.Add(i, settings.aTestPoints[i]);
                }
            }

            // The position filter is turned off and Y-packet reporting on for the capture; both
            // are set back from the values saved in Execute.
            TouchScreenInterop.NW_SetTouchPositionFilters(Device.Id, false);
            TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.NW_REPORT_Y_PACKETS, true);

            // The delegate is kept in a field so the same instance can later be passed to
            // NW_RemoveYPacketDataCallback.
            OnYPacketDataCallback += new YPacketDataCallback(this.OnYPacketData);

            TouchScreenInterop.NW_AddYPacketDataCallback(Device.Id, OnYPacketDataCallback);
            TouchScreenInterop.NW_StartYPacketDataCapture(Device.Id, name + ".ypacketdata");
        }


        /// <summary>
        /// Works only while cyclops exists, that is after Execute and before
        /// RestoreAndClearCallback sets it to null.
        /// </summary>
        public void AttachCyclopsDisplayHandle(IntPtr handle)
        {
            cyclops.DisplayHandle = handle;
        }

        /// <summary>
        /// Clearing OnCyclopsModeChanged first means a later mode change finds no subscriber and
        /// ModeChanged returns false. The backup is restored only when UpdateCalibrationSettings
        /// actually ran, which originalCalibrationSaved records.
        /// </summary>
        public override void Abort()
        {
            if(cyclopsConnectTimer.Enabled)
            {
                 cyclopsConnectTimer.Stop();
            }

            // Remove the delegate callback refererence to this, as the controller is no longer valid
            OnCyclopsModeChanged = null;

             if (settings.bCheckAccuracyOnly == false && originalCalibrationSaved)
             {
                 RestoreCalibrationSettings();
             }

            RestoreAndClearCallback();
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }


        /// <summary>
        /// Used both on abort and on a pass. The CSV text is written first; an
        /// ObjectDisposedException from the package is logged and the device cleanup below still
        /// runs.
        /// </summary>
        private void RestoreAndClearCallback()
        {
            try
            {
                // CreateAndIncrement is called with a fixed base name on every run, so repeated
                // runs produce separate entries.
                using (StreamWriter writer = new StreamWriter(packageService.CreateAndIncrement(name + ".frompoints", "csv", "text/plain").GetStream()))
                {
                    writer.Write(fromString);
                }
                Logger.Log("CyclopsCalibrationTask - {0}.{1} saved", name + ".frompoints", "csv");

                using (StreamWriter writer =  new StreamWriter(packageService.CreateAndIncrement(name + ".topoints", "csv", "text/plain").GetStream()))
                {
                    writer.Write(toString);
                }
                Logger.Log("CyclopsCalibrationTask - {0}.{1} saved", name + ".topoints", "csv");
            }
            catch (System.ObjectDisposedException e)
            {
                Logger.Log("CyclopsCalibrationTask - NWZ file already closed.");
                Logger.Log(e.StackTrace);
            }

            if (this.Device != null)
            {
                TouchScreenInterop.NW_StopYPacketDataCapture(Device.Id);
                TouchScreenInterop.NW_RemoveYPacketDataCallback(Device.Id, OnYPacketDataCallback);

                // Removing a newly created delegate works because delegate equality compares
                // target and method, so it matches the instance added in InitialiseData.
                OnYPacketDataCallback -= new YPacketDataCallback(this.OnYPacketData);

                TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.NW_REPORT_Y_PACKETS, originalYPacketMode);
                TouchScreenInterop.NW_SetTouchPositionFilters(Device.Id, originalPosFilter);

                // After cyclops is set to null, later Y-packet callbacks or calls to
                // AttachCyclopsDisplayHandle that touch it would throw.
                cyclops.Stop();
                cyclops = null;
            }
        }
      
     
        /// <summary>
        /// Tracks the stage: the calibration targets until calibrationCalculated is set, the test
        /// points from then on.
        /// </summary>
        public PointF[] Points
        {
            get
            {
                if (calibrationCalculated)
                {
                    return settings.aTestPoints;
                }
                else
                {
                    return settings.aFourPoints;
                }
            }
        }

        /// <summary>
        /// Driven by the touch controller for each Y packet. TryEnter drops a packet that arrives
        /// while the previous one is still being handled rather than queueing it. Only
        /// single-touch-down packets get past the status checks; a still-down packet resets the
        /// collected samples, and every other packet just clears screenTouchDown.
        /// </summary>
        private void OnYPacketData(uint deviceId, YPacket[] yPacket, uint numTouches, ref TriangulationError tError)
        {
         
            if (Monitor.TryEnter(lockOjbect))
            {
                try
                {      
                    // Calibration has not begun
                    if (cyclops.mode == CyclopsMode.CYCLOPS_MEASURE)
                    {
                        return;
                    }

                    if (numTouches == 0)
                    {
                        return;
                    }

                    // Taken before the touch-count filter so the sample and the camera window use
                    // the same clock as the camera timestamps.
                    double timeStamp = cyclops.GetFractionOfTheDay();

                    // Only single touch is handled
                    if (numTouches != 1)
                    {
                        return;
                    }

                    if (yPacket[0].nStatus == YPacketStatus.YP_STATUS_SINGLETOUCH_DOWN)
                    {
                        cyclops.screenTouchDown = true;
                    }
                    else
                    {
                        if (yPacket[0].nStatus == YPacketStatus.YP_STATUS_SINGLETOUCH_STILLDOWN)
                        {
                            ResetCollectedPoints();
                        }

                        cyclops.screenTouchDown = false;
                        return;
                    }

                    // The first single-touch-down packet in CYCLOPS_INIT moves the camera to
                    // CYCLOPS_CALIB; packets are then ignored until the camera reports a later
                    // mode.
                    if (cyclops.mode == CyclopsMode.CYCLOPS_INIT)
                    {
                        if (numTouches == 1)
                        {
                            cyclops.SetMode(CyclopsMode.CYCLOPS_CALIB);
                        }

                        return;
                    }

                    if (cyclops.mode == CyclopsMode.CYCLOPS_CALIB)
                    {
                        return;
                    }

                    if (settings.bFourPointsMode == false)
                    {
                        return;
                    }

                    // Stage completion is detected on the next touch-down packet after the last
                    // target is removed, not at the moment of removal.
                    if (pointList.Count == 0)
                    {
                        // last points to be calibrated, and now all points have been completed
                        if (calibrationCalculated == false)
                        {
                            // The four pairs of averaged touch and camera positions, plus the
                            // fixed reference points, go to the native solver, which fills outfrom
                            // with new FROM values.
                            fpoint_t[] from = new fpoint_t[NumCalPts];
                            fpoint_t[] to = new fpoint_t[NumCalPts];
                            fpoint_t[] fix = new fpoint_t[NumCalPts];
                            fpoint_t[] outfrom = new fpoint_t[NumCalPts];

                            for (sbyte idx = 0; idx < NumCalPts; idx++)
                            {
                                from[idx].x = fromPoint[idx].X;
                                from[idx].y = fromPoint[idx].Y;

                                to[idx].x = toPoint[idx].X;
                                to[idx].y = toPoint[idx].Y;

                                fix[idx].x = FixPoints[idx].X;
                                fix[idx].y = FixPoints[idx].Y;
                            }

                            TLFindFPCPoints(from,
                                            to,
                                            fix,
                                            NumCalPts,
                                            outfrom);

                            // FROM parameters are interleaved per point, x at FROMX1 + 2 * idx and
                            // y at the next child node, so the four points use eight consecutive
                            // nodes. These values stay in the device on a pass; only Abort
                            // restores the backup.
                            for (int idx = 0; idx < NumCalPts; idx++)
                            {
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_FROMX1 + (idx*2),outfrom[idx].x);
                                TouchScreenInterop.NW_SetSettingF(Device.Id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_FROMX1 + (idx*2) + 1, outfrom[idx].y);
                            }

                            for (int i = 0; i < settings.aTestPoints.Count(); i++)
                            {
                                fromPoint[i] = new PointF();
                                toPoint[i] = new PointF();
                                pointList.Add(i, settings.aTestPoints[i]);
                            }

                            calibrationCalculated = true;

                            if (OnCyclopsModeChanged != null)
                            {
                                OnCyclopsModeChanged("Measure Accuracy", "Please PLACE and HOLD Cyclops on each DOT-PATTERN area.\n The area will be cleared once finish processing...");
                            }
                        }
                        else
                        {
                            // The last points which really require to be calculated, so the process is now complete
                            RestoreAndClearCallback();
                            RaiseCompletedEvent(TaskResult.PASSED, null);
                        }
                    }
                    else
                    {
                        // Samples are queued only after nIngoredSamples touch-down packets since
                        // the last reset; with the default 50, the 51st packet is the first one
                        // queued.
                        if (ignoredSampleCount < settings.nIngoredSamples)
                        {
                            ignoredSampleCount++;
                        }
                        else
                        {
                            InputPosition touchPos = new InputPosition();
                            touchPos.timeStamp = timeStamp;
                            touchPos.position.X = yPacket[0].nX;
                            touchPos.position.Y = yPacket[0].nY;

                            screenPos.Add(touchPos);
                        }

                        // has touch positions filled the queue and there is not a large movement between samples
                        if (screenPos.Full == true &&
                            screenPos.Movement < settings.nMaxTouchMovement)
                        {
                            double avgTouchedX = screenPos.AverageX;
                            double avgTouchedY = screenPos.AverageY;

                            // int.MaxValue is a key never present in pointList, so if no target is
                            // within centreOffset the lookup below fails and the samples are
                            // discarded.
                            double minDistance = double.MaxValue;
                            int pointStageIdx = int.MaxValue;
                            double dist;

                            //Gets the closest point on the Stage to the Touch point.
                            foreach (KeyValuePair<int, PointF> entry in pointList)
                            {
                                PointF p = entry.Value;
                                dist = Math.Sqrt(Math.Pow(p.X - avgTouchedX, 2) + Math.Pow(entry.Value.Y - avgTouchedY, 2));

                                if ((minDistance > dist) &&
                                    (dist < centreOffset))
                                {
                                    minDistance = dist;
                                    pointStageIdx = entry.Key;
                                }
                            }

                            if (pointList.ContainsKey(pointStageIdx))
                            {
                                bool success = false;
                                // Held so UpdatePosition cannot append to cyclopsPos while the
                                // camera window is averaged and trimmed; UpdatePosition uses
                                // TryEnter, so camera samples arriving in that time are dropped.
                                lock (positionObject)
                                {
                                    // The camera window runs from the oldest queued touch sample
                                    // up to the current packet, so both averages cover roughly the
                                    // same span.
                                    success = CalculateCurrentToPoint(screenPos.FirstTimestamp, timeStamp, pointList[pointStageIdx], pointStageIdx);
                                }

                                if (success == true)
                                {
                                   //Add to fromString - For recording the 'From' points
                                    fromPoint[pointStageIdx] = new PointF((float)avgTouchedX, (float)avgTouchedY);

                                    //Add DEBUG information to From String
                                    StringBuilder debug=new StringBuilder();
                                    // Reads exactly nTouchSamples entries, which the Full check
                                    // above guarantees the queue holds.
                                    for (int idx = 0; idx < settings.nTouchSamples; idx++)
                                    {
                                        InputPosition pos = screenPos.ElementAt(idx);
                                        debug.AppendLine(String.Format("{0},{1},{2}", pos.position.X, pos.position.Y, pos.timeStamp));
                                    }

                                    //First Stage, calibration.
                                    if (calibrationCalculated == false)
                                    {
                                        fromString += String.Format("Calibration，Point Idx,[{0}]({1}, {2})\n", pointStageIdx, pointList[pointStageIdx].X, pointList[pointStageIdx].Y);
                                        fromString += debug.ToString();

                                        if (OnCalibrationUpdate != null)
                                        {
                                            OnCalibrationUpdate(this, new PointEventArgs(pointList[pointStageIdx]));
                                        }

                                        pointList.Remove(pointStageIdx);
                                    }
                                    else
                                    {
                                        //Second Stage, calculation of accuracy
                                        double accuracy = CalculateTouchAccuracy(fromPoint[pointStageIdx], toPoint[pointStageIdx]);

                                        if (OnTouchAccuracyUpdate != null)
                                        {
                                            OnTouchAccuracyUpdate(pointList[pointStageIdx], accuracy, settings.dAccuracy);
                                        }

                                        // A test point over the limit stays in pointList, so the
                                        // user can hold on it again until it passes.
                                        if (accuracy <= settings.dAccuracy)
                                        {
                                            fromString += String.Format("ACCURACY，Point Idx,[{0}]({1}, {2})\n", pointStageIdx, pointList[pointStageIdx].X, pointList[pointStageIdx].Y);
                                            fromString += debug.ToString();
                                            pointList.Remove(pointStageIdx);
                                        }
                                    }

                                    // Clear the counters
                                    ResetCollectedPoints();
                                }
                            }
                            else
                            {
                                ResetCollectedPoints();
                            }
                        }
                    }        
                }
                finally
                {
                    Monitor.Exit(lockOjbect);
                }
            }
        }

        /// <summary>
        /// Clears both sample sources and the ignored count together so the next attempt starts a
        /// fresh touch queue and camera window.
        /// </summary>
        private void ResetCollectedPoints()
        {
            screenPos.Clear();
            lock (positionObject)
            {
                cyclopsPos.Clear();
            }
            ignoredSampleCount=0;
        }

        /// <summary>
        /// Averages the camera samples whose timestamps fall in [start, stop). Samples older than
        /// start are removed, with i-- so the next element is not skipped, and the loop stops at
        /// the first sample at or after stop, which relies on cyclopsPos being in timestamp order
        /// as UpdatePosition appends it. Returns false when no samples are held.
        /// </summary>
        private bool CalculateCurrentToPoint(double start, double stop, PointF target, int index)
        {
            bool change = false;

            StringBuilder debug = new StringBuilder();

            if (cyclopsPos.Count > 0)
            {
                double avgCamPosX = 0.0;
                double avgCamPosY = 0.0;

                float minX = float.MaxValue, maxX = float.MinValue;
                float minY = float.MaxValue, maxY = float.MinValue;

                int iNumSamples = 0;

                for (int i = 0; i < cyclopsPos.Count; i++)
                {
                    if (cyclopsPos[i].timeStamp >= start && cyclopsPos[i].timeStamp < stop)
                    {
                        avgCamPosX += cyclopsPos[i].position.X;
                        avgCamPosY += cyclopsPos[i].position.Y;

                        minX = cyclopsPos[i].position.X < minX ? cyclopsPos[i].position.X : minX;
                        maxX = cyclopsPos[i].position.X > maxX ? cyclopsPos[i].position.X : maxX;
                        minY = cyclopsPos[i].position.Y < minY ? cyclopsPos[i].position.Y : minY;
                        maxY = cyclopsPos[i].position.Y > maxY ? cyclopsPos[i].position.Y : maxY;

                        debug.AppendLine(String.Format("{0},{1},{2}", cyclopsPos[i].position.X, cyclopsPos[i].position.Y, cyclopsPos[i].timeStamp));

                        iNumSamples++;
                    }
                    else if(cyclopsPos[i].timeStamp < start)
                    {
                       // We are outside of the sampling window, so remove old data so it does not affect the running average
                       cyclopsPos.RemoveAt(i);
                       i--;
                    }
                    else
                    {
                       break;
                    }
                }

                // Has the cyclops seen enough positions to decide that it was intended to look at the point
                if (iNumSamples >= (settings.nTouchSamples * 0.30))
                {
                    avgCamPosX /= iNumSamples;
                    avgCamPosY /= iNumSamples;

                    // The averaged camera position must also be within centreOffset of the same
                    // target chosen for the touch average.
                    if (Math.Sqrt(Math.Pow(avgCamPosX - target.X, 2) + Math.Pow(avgCamPosY - target.Y, 2)) < centreOffset)
                    {
                        // check movement is not excessive. This check also prevents double counting
                        change = (((maxX - minX) < settings.nMaxTouchMovement) && ((maxY - minY) < settings.nMaxTouchMovement));
                 
                    }
                }

                if (change == true)
                {
                  //Add to toString - For recording the 'To' points                
                    toString += String.Format("Point Idx,[{0}]({1}, {2})\n", index, pointList[index].X, pointList[index].Y);
                    toString += debug.ToString();

                    toPoint[index] = new PointF((float)avgCamPosX, (float)avgCamPosY);

                    // Clearing on success means these camera samples cannot be matched again to a
                    // later touch.
                    cyclopsPos.Clear();
                } 
            }

            return change;
        }
   

        /// <summary>
        /// Converts the coordinate difference to device units by scaling each axis by the device
        /// maximum over 0x7FFF; the log labels the result in millimetres. For example, with X
        /// differing by 100 and MAXDEVX 500, 100 / 32767 * 500 gives about 1.53, over the default
        /// limit of 1.0.
        /// </summary>
        private double CalculateTouchAccuracy(PointF observedPoint, PointF actualPoint)
        {
            ushort maxX;
            ushort maxY;

            TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.NW_MAX, ChildNode.NW_MAX_MAXDEVX, out maxX);
            TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.NW_MAX, ChildNode.NW_MAX_MAXDEVY, out maxY);

            double err = Math.Sqrt(Math.Pow(((observedPoint.X - (actualPoint.X)) / 0x7FFF) * maxX, 2) + Math.Pow(((observedPoint.Y - (actualPoint.Y)) / 0x7FFF) * maxY, 2));

            Logger.Log("Observed touch[{0},{1}], Actual touch[{2},{3}], Error - {4}mm", observedPoint.X, observedPoint.Y, actualPoint.X, actualPoint.Y, err);

            return err;
        }

        /// <summary>
        /// Runs on the camera's callback. TryEnter means a sample is dropped rather than blocking
        /// when the Y-packet thread holds positionObject, and the position event is raised before
        /// the sample is stored.
        /// </summary>
        private void UpdatePosition(int fps, double timestamp, PointF pos)
        {
            if (Monitor.TryEnter(positionObject))
            {
                try
                {
                    if (OnCyclopsPositionChanged != null)
                    {
                        OnCyclopsPositionChanged(fps, pos);
                    }

                    InputPosition camPos = new InputPosition();
                    camPos.timeStamp = timestamp;

                    camPos.position = pos;

                    cyclopsPos.Add(camPos);
                }
                finally
                {
                   Monitor.Exit(positionObject);
                }
            }
        }

        /// <summary>
        /// Writes back all four FROM and TO pairs saved by UpdateCalibrationSettings, using the
        /// same interleaved x and y child-node layout.
        /// </summary>
        private void RestoreCalibrationSettings()
        {
            for (int i = 0; i < NumCalPts; i++)
            {
                TouchScreenInterop.NW_SetSettingF(Device.Id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_FROMX1 + (i*2), originalFromX[i]);
                TouchScreenInterop.NW_SetSettingF(Device.Id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_FROMX1 + ((i*2) + 1), originalFromY[i]);

                TouchScreenInterop.NW_SetSettingF(Device.Id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_TOX1 + (i * 2), originalToX[i]);
                TouchScreenInterop.NW_SetSettingF(Device.Id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_TOX1 + ((i * 2) + 1), originalToY[i]);
            }
        }

        /// <summary>
        /// Saves each FROM and TO pair, then writes FixPoints into both FROM and TO, so the device
        /// runs with equal FROM and TO points while samples are collected. Setting
        /// originalCalibrationSaved last lets Abort restore only a complete backup.
        /// </summary>
        private void UpdateCalibrationSettings()
        {
            //Backup Original Calibration Settings
            for (int i = 0; i < NumCalPts; i++)
            {
                TouchScreenInterop.NW_GetSettingF(Device.Id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_FROMX1 + (i*2), out originalFromX[i]);
                TouchScreenInterop.NW_GetSettingF(Device.Id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_FROMX1 + ((i * 2) + 1), out originalFromY[i]);

                TouchScreenInterop.NW_GetSettingF(Device.Id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_TOX1 + (i * 2), out originalToX[i]);
                TouchScreenInterop.NW_GetSettingF(Device.Id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_TOX1 + ((i * 2) + 1), out originalToY[i]);

                TouchScreenInterop.NW_SetSettingF(Device.Id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_FROMX1 + (i * 2), FixPoints[i].X);
                TouchScreenInterop.NW_SetSettingF(Device.Id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_FROMX1 + ((i * 2) + 1), FixPoints[i].Y);

                TouchScreenInterop.NW_SetSettingF(Device.Id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_TOX1 + (i * 2), FixPoints[i].X);
                TouchScreenInterop.NW_SetSettingF(Device.Id, false, ParentNode.NW_TOUCH_PARAM, ChildNode.NW_PARAM_TOX1 + ((i * 2) + 1), FixPoints[i].Y);
            }
            originalCalibrationSaved = true;
        }

        private void UpdateSettings()
        {
            ApplicationSetting appSettings = (this.Context["model"] as Model).AppSettings;

            settings = new CyclopsCalibrationSettings();

            // Set Defaults
            settings.nPixelPitch = 2;
           
            settings.nIngoredSamples = 50;
            settings.nTouchSamples = 200;
            settings.nMaxTouchMovement = 20;

            settings.nTargetSize = 128;
            settings.dAccuracy = 1.0; // 1mm limit

            settings.bAdvancedMode = false;
            settings.bFourPointsMode = true;
            settings.bCheckAccuracyOnly = false;

            settings.aFourPoints = new PointF[NumCalPts];
            settings.aFourPoints[0] = new PointF(3300.0f, 6100.0f);
            settings.aFourPoints[1] = new PointF(29467.0f, 6100.0f);
            settings.aFourPoints[2] = new PointF(29467.0f, 26667.0f);
            settings.aFourPoints[3] = new PointF(3300.0f, 26667.0f);

            settings.aTestPoints = new PointF[4];
            settings.aTestPoints[0] = new PointF(9000.0f, 12000.0f);
            settings.aTestPoints[1] = new PointF(23767.0f, 12000.0f);
            settings.aTestPoints[2] = new PointF(23767.0f, 20767.0f);
            settings.aTestPoints[3] = new PointF(9000.0f, 20767.0f);

            settings.bWaitForCamera = true;

            // Fields present in the settings file for this task name replace the defaults above.
            settings = (CyclopsCalibrationSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, Logger, name);
        }

        /// <summary>
        /// Maps each camera mode to a stage label and instruction for the subscriber. It returns
        /// false only when nobody is subscribed; modes not listed, such as CYCLOPS_MEASURE, send no
        /// message but still return true.
        /// </summary>
        private bool ModeChanged(CyclopsMode mode)
        {
            if (OnCyclopsModeChanged == null)
            {
               return false;
            }

            switch (mode)
            {
                case CyclopsMode.CYCLOPS_INIT:
                case CyclopsMode.CYCLOPS_CALIB:
                    {
                        OnCyclopsModeChanged("Cyclops Initialisation", "Please place Cyclops inside the CIRCLE!!");
                        break;
                    }
                case CyclopsMode.CYCLOPS_LOCATION:
                    {
                        if (settings.bFourPointsMode)
                        {
                            if (calibrationCalculated)
                            {
                                OnCyclopsModeChanged("Measure Accuracy", "Please PLACE and HOLD Cyclops on each DOT-PATTERN area.\n The area will be cleared once finish processing...");
                            }
                            else
                            {
                                OnCyclopsModeChanged("Four-points Calibration", "Please PLACE and HOLD Cyclops on each DOT-PATTERN area.\n The area will be cleared once finish processing...");
                            }
                        }
                        else
                        {
                            OnCyclopsModeChanged("Continuous Calibration", "Please drive Cyclops around DOT-PATTERN area.\n Pattern will be cleared once acquired enough data\n and calculation will start automatically...");
                        }
                     
                        break;
                    }
            }

            return true;
        }

    }
}
