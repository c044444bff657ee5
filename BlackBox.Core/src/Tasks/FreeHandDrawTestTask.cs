/*
 * Runs a free-hand drawing test on a touch screen: it saves and switches off every camera scope,
 * turns on Y-packet reporting and registers OnYPacketData as the device callback, then scores each
 * stroke the user draws. Each callback turns raw 0..32767 coordinates into 0..1, tracks which of
 * four corner zones a stroke started and stopped in, forwards segments to OnTouchData, and drops
 * the stroke on multi-touch or on a triangulation error above errorThreshold. A stroke whose start
 * and stop keys multiply to a key of lineStatus is checked against its band and, if it passes, is
 * marked done and reported through OnLineStatusUpdate. When every required line is done,
 * SetComplete (or Abort) removes the callback, restores the cameras and saves a screen capture
 * into the package.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Linq;
using System.Xml.Linq;
using BlackBox.Core.AppSettings;
using BlackBox.Core.Services;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    /// <summary>
    /// Until Execute runs, settings holds its all-zero struct default, so every settings-backed
    /// property returns zero or false.
    /// </summary>
    public class FreeHandDrawTestTask : AbstractTask
    {
        private const uint NumCorners = 4;
        /// <summary>
        /// Sentinel for startPos and stopPos; corner keys are 1 to 4 and scaled keys at most 20, so
        /// -1 never clashes with a real position.
        /// </summary>
        private const int UnDefinedPosition = -1;

        /// <summary>
        /// Compared against YPacket.nStatus: a probe begins a contact, drag and release continue
        /// it, and a release also clears the contact's previous point.
        /// </summary>
        private const byte StatusProbe = 1;
        private const byte StatusDrag = 2;
        private const byte StatusRelease = 3;

        /// <summary>
        /// Sentinel at (-100, -100), outside the normalized 0..1 range, meaning "no previous point"
        /// in prevTouch and in OnTouchData.
        /// </summary>
        public static PointF UndefinedTouchPoint { get { return nonDefinedPoint; } }

        private readonly object lockObject = new object();
        private bool[][] oldCamera;
        /// <summary>
        /// Previous point per contact slot: slot 0 for contact id 0 and slot 1 for every other id,
        /// so at most two contacts are told apart.
        /// </summary>
        private PointF[] prevTouch = new PointF[] { UndefinedTouchPoint, UndefinedTouchPoint };
        /// <summary>
        /// Maps a line key, the product of its start and stop keys, to whether that line has
        /// passed; filled by ResetLineStatus.
        /// </summary>
        private Dictionary<int, bool> lineStatus = new Dictionary<int, bool>();
        /// <summary>
        /// Corner key 1..4 to normalized corner coordinate; opposite corners are 1 and 3, and 2 and
        /// 4.
        /// </summary>
        private Dictionary<int, Point> cornerPoints = new Dictionary<int, Point>();
        private int startPos = UnDefinedPosition;
        private int stopPos = UnDefinedPosition;
        private ApplicationSetting appSettings;
        private IPackageService packageService;

        /// <summary>
        /// Points of the current stroke, collected only once a start corner is known.
        /// </summary>
        private List<PointF> currentPoints = new List<PointF>();

        private FreeHandDrawTestSettings settings;
        /// <summary>
        /// Task name with spaces removed, used for log text, the settings lookup and the capture
        /// and image file names.
        /// </summary>
        string name;

        public FreeHandDrawTestTask(string name, int runLimit)
            : base(name, runLimit)
        {
            // Spaces are stripped because name becomes part of the .ypacketdata and jpg file
            // names.
            this.name = name.Replace(" ", "");
        }

        public FreeHandDrawTestTask(string name, int runLimit, Boolean pause, Boolean finishIfPass)
            : base(name, runLimit, pause, finishIfPass)
        {
            this.name = name.Replace(" ", "");
        }

        /// <summary>
        /// Currently we do not allow other tasks to inject the options.
        /// </summary>
        public ApplicationSetting AppSettings { get { return appSettings; } set { appSettings = value; } }

        /// <summary>
        /// Currently we do not allow other tasks to inject the options.
        /// </summary>
        public IPackageService PackageService { get { return packageService; } set { packageService = value; } }

        ///<summary>
        ///Maximum error for the current drawing gesture.
        ///</summary>        
        public double MaxErrorForCurrentDraw { get { return maxErrorForCurrentDraw; } }

        /// <summary>
        /// Clears the maximum error recorded for the current drawing gesture.
        /// </summary>
        public void ClearLineHistory()
        {
            maxErrorForCurrentDraw = 0.0;
        }

        /// <summary>
        /// Order matters: appSettings must be set before UpdateSettings, settings before the screen
        /// sizes and ResetLineStatus, and the callback is registered last so no packet arrives
        /// before the threshold, lines and corners exist.
        /// </summary>
        protected override void Execute()
        {
            appSettings = ((Context["model"] as Model) as Model).AppSettings as ApplicationSetting;
            packageService = Context["package"] as IPackageService;

            numberOfCameras = Device.NumCameras;
            UpdateSettings();

            oldCamera = new bool[numberOfCameras][];
            for (uint n = 0; n < numberOfCameras; ++n)
            {
                // Each camera has five scopes, indexed 0..4 and cast to ScopeType; each is saved
                // into oldCamera for RestoreCameras and then switched off.
                oldCamera[n] = new bool[5];
                for (uint m = 0; m < 5; ++m)
                {
                    oldCamera[n][m] = TouchScreenInterop.NW_GetCamera(Device.Id, n, 0, (ScopeType)m);

                    TouchScreenInterop.NW_SetCamera(Device.Id, n, 0, (ScopeType)m, false);
                }
            }

            // Applies all scope changes in one call once every camera is set.
            TouchScreenInterop.NW_UpdateCameras(Device.Id);

            prevTouch = new PointF[] { UndefinedTouchPoint, UndefinedTouchPoint };

            screenWidthInMM = ScreenWidthInMM;
            screenHeightInMM = ScreenHeightInMM;

            // When both active-area settings are nonzero both branches give the same diagonal,
            // e.g. 300 by 400 mm gives 500. The diagonal then scales the error threshold: a
            // configured dErrorThreshold is relative to the diagonal of nErrorDefaultSizeX by
            // nErrorDefaultSizeY, so 2 for a 300 by 400 reference becomes 1 on a 250 mm diagonal;
            // without all three values a fixed fraction of the diagonal is used.
            if (settings.nActiveAreaX == 0 || settings.nActiveAreaY == 0)
            {
                this.screenActiveAreaDiagonal = Math.Sqrt((screenWidthInMM * screenWidthInMM) + (screenHeightInMM * screenHeightInMM));
            }
            else
            {
                this.screenActiveAreaDiagonal = Math.Sqrt((settings.nActiveAreaX * settings.nActiveAreaX) + (settings.nActiveAreaY * settings.nActiveAreaY));
            }


            //if value present use it else use default
            if (settings.nErrorDefaultSizeX != 0 && settings.nErrorDefaultSizeY != 0 && settings.dErrorThreshold != 0.0)
                this.errorThreshold = settings.dErrorThreshold / Math.Sqrt(Math.Pow(settings.nErrorDefaultSizeX, 2) + Math.Pow(settings.nErrorDefaultSizeY, 2)) * screenActiveAreaDiagonal;
            else
                this.errorThreshold = 1 / Math.Sqrt(258001.0) * screenActiveAreaDiagonal;

            // Clears the recorded error, marks each configured line as not passed and rebuilds the
            // corner zones, which needs settings.fCornerSize and the screen width.
            ClearLineHistory();
            ResetLineStatus();
            ResetCornerPoints();

            ResetVariableState();
            RaiseStartEvent(-1);
            System.Threading.Thread.Sleep(1000);

            // The current Y-packet mode is saved so ClearCallbacks can put it back.
            bOriginalYPacketMode = TouchScreenInterop.NW_IsReportModeOn(Device.Id, ReportMode.STA_SEND_Y_PACKET);
            TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.STA_SEND_Y_PACKET, true);

            // The delegate is held in OnYPacketDataCallback so ClearCallbacks removes the same
            // instance from the device.
            OnYPacketDataCallback += OnYPacketData;
            TouchScreenInterop.NW_AddYPacketDataCallback(Device.Id, OnYPacketDataCallback);
            TouchScreenInterop.NW_StartYPacketDataCapture(Device.Id, string.Concat(name, ".ypacketdata"));
        }

        /// <summary>
        /// Abandons the current stroke only; lineStatus and maxErrorForCurrentDraw are left as they
        /// are.
        /// </summary>
        private void ResetVariableState()
        {
            startPos = UnDefinedPosition;
            stopPos = UnDefinedPosition;

            horEdgeStart = false;
            verEdgeStart = false;

            sampleCount = 0;

            currentPoints.Clear();
        }

        private bool bOriginalYPacketMode;

        private uint numberOfCameras;

        private YPacketDataCallback OnYPacketDataCallback;

        public event TouchData OnTouchData;

        public event LineStatusUpdate OnLineStatusUpdate;

        double maxErrorForCurrentDraw;
        ushort screenWidthInMM;
        ushort screenHeightInMM;
        double screenActiveAreaDiagonal;
        double errorThreshold;
        /// <summary>
        /// Radius in mm of each corner zone, set by ResetCornerPoints.
        /// </summary>
        float cornerSizeInMM;

        /// <summary>
        /// Callbacks counted since startPos was set; a stroke is scored only if this exceeds
        /// settings.nNumSamples.
        /// </summary>
        private int sampleCount;
        /// <summary>
        /// Set when a stroke's probe lands in a corner zone on a vertical (left or right) or
        /// horizontal (top or bottom) screen edge; drives corner-line detection.
        /// </summary>
        bool horEdgeStart;
        bool verEdgeStart;

        /// <summary>
        /// Called for each batch of touches; batches from other devices are ignored. Per packet it
        /// updates corner tracking, forwards segments and collects points; per batch it counts the
        /// frame, applies the multi-touch and error rules, and scores a stroke whose two ends are
        /// known.
        /// </summary>
        private void OnYPacketData(uint deviceId, YPacket[] yPacket, uint numTouches, ref TriangulationError tError)
        {
            if (deviceId != Device.Id)
                return;

            for (uint n = 0; n < numTouches; ++n)
            {
                int contactId = yPacket[n].nContactId == 0 ? 0 : 1;

                // Raw 0..32767 becomes 0..1, e.g. nX 16384 gives about 0.5.
                PointF newPoint = new PointF(yPacket[n].nX / 32767.0f, yPacket[n].nY / 32767.0f);

                // Only the first corner zone that contains the point is handled, since every
                // matching path ends in break.
                foreach (KeyValuePair<int, Point> cornerPoint in cornerPoints)
                {
                    // Each normalized axis is scaled by its own screen size; e.g. (0.1, 0.05) on a
                    // 300 by 200 mm screen is sqrt(30^2 + 10^2), about 31.6 mm, from corner 1,
                    // inside a 39 mm zone when fCornerSize is 0.13.
                    double dist = Math.Sqrt(Math.Pow((newPoint.X - cornerPoint.Value.X) * screenWidthInMM, 2) + Math.Pow((newPoint.Y - cornerPoint.Value.Y) * screenHeightInMM, 2));

                    if (dist < cornerSizeInMM)
                    {
                        // Edge flags are set only on a probe, so a corner line must begin on the
                        // edge: X at 0 or full scale within nForgivenessMargin counts as a
                        // vertical edge, otherwise Y at 0 or full scale as a horizontal edge. With
                        // bBoundCorners the start must also lie between r/3 and 2r/3 of the zone
                        // radius for a vertical edge, or between 2r/3 and r for a horizontal one.
                        if (settings.bCornerLines && yPacket[n].nStatus == StatusProbe)
                        {
                            if (yPacket[n].nX <= 1 + settings.nForgivenessMargin || yPacket[n].nX >= 32767 - settings.nForgivenessMargin)
                            {
                                if ( !settings.bBoundCorners || ((dist >= cornerSizeInMM / 3) && (dist <= cornerSizeInMM * 2 / 3)) )
                                    verEdgeStart = true;
                            }
                            else if (yPacket[n].nY <= 1 + settings.nForgivenessMargin || yPacket[n].nY >= 32767 - settings.nForgivenessMargin)
                            {
                                if ( !settings.bBoundCorners || ((dist >= cornerSizeInMM * 2 / 3) && (dist <= cornerSizeInMM)) )
                                    horEdgeStart = true;
                            }
                        }

                        // The first zone touched becomes the start corner; a different zone
                        // touched later becomes the stop corner, closing an edge or cross line.
                        if (startPos == UnDefinedPosition)
                        {
                            startPos = cornerPoint.Key;

                            break;
                        }
                        else if ( startPos != cornerPoint.Key && stopPos == UnDefinedPosition)
                        {
                            stopPos = cornerPoint.Key;

                            break;
                        }
                        else if ( verEdgeStart && settings.bBoundCorners)
                        {
                            // With bBoundCorners a vertical-edge stroke that leaves its r/3 to
                            // 2r/3 band loses its flag.
                            if (((dist < cornerSizeInMM / 3) || (dist > cornerSizeInMM * 2 / 3)))
                            {
                                verEdgeStart = false;

                                break;
                            }
                        }


                        // A vertical-edge stroke that reaches the top or bottom edge inside its
                        // own start corner closes a corner line; both ends times 4 give a key of
                        // 16 times the corner key squared, e.g. 16 for corner 1 or 144 for corner
                        // 3.
                        if (verEdgeStart && startPos == cornerPoint.Key )
                        {
                            if (yPacket[n].nY <= 1 + settings.nForgivenessMargin || yPacket[n].nY >= 32767 - settings.nForgivenessMargin)
                            {
                                startPos *= 4;
                                stopPos = cornerPoint.Key * 4;

                                break;
                            }
                        }

                        // With bBoundCorners a horizontal-edge stroke that leaves its 2r/3 to r
                        // band loses its flag.
                        if( horEdgeStart && settings.bBoundCorners)
                        {
                            if (((dist < (cornerSizeInMM * 2) / 3) || (dist > cornerSizeInMM)))
                            {
                                horEdgeStart = false;

                                break;
                            }
                        }
                        

                        // A horizontal-edge stroke reaching the left or right edge in its start
                        // corner uses factor 5, giving 25 times the key squared, e.g. 100 for
                        // corner 2, so the two kinds of corner line never share a key.
                        if (horEdgeStart &&  startPos == cornerPoint.Key && ( yPacket[n].nX <= 1 + settings.nForgivenessMargin || yPacket[n].nX >= 32767 - settings.nForgivenessMargin))
                        {
                            startPos *= 5;
                            stopPos = cornerPoint.Key * 5;

                            break;
                        }

                        break;
                    }
                }

                // A probe starts a new draw, so the recorded maximum error is cleared and
                // OnTouchData receives the undefined point as its previous point.
                if (yPacket[n].nStatus == StatusProbe)
                {
                    maxErrorForCurrentDraw = 0;

                    if (OnTouchData != null)
                        OnTouchData(deviceId, contactId, yPacket[n].nStatus, numTouches, UndefinedTouchPoint, newPoint, tError);
                }
                else if (yPacket[n].nStatus == StatusDrag ||
                            yPacket[n].nStatus == StatusRelease)
                {
                    // Drag and release are forwarded only when a previous point is known and the
                    // point has moved.
                    if (prevTouch[contactId] != UndefinedTouchPoint)
                    {
                        if (prevTouch[contactId].X != newPoint.X || prevTouch[contactId].Y != newPoint.Y)
                        {
                            if (OnTouchData != null)
                                OnTouchData(deviceId, contactId, yPacket[n].nStatus, numTouches, prevTouch[contactId], newPoint, tError);
                        }

                    }
                }

                // A release empties the slot so the next drag on that contact is not joined to
                // this one; the release point itself is never collected.
                if (yPacket[n].nStatus != StatusRelease)
                {
                    prevTouch[contactId] = newPoint;

                    if (startPos != UnDefinedPosition)
                        currentPoints.Add(newPoint);
                }
                else
                {
                    prevTouch[contactId] = UndefinedTouchPoint;
                }
            }

            if (startPos != UnDefinedPosition)
                sampleCount++;

            double maxErrAcrossFrames;

            // More than one touch drops the stroke. With exactly one, the square root of the
            // average or maximum triangulation error (per bUseAvgError) can raise
            // maxErrorForCurrentDraw, and a value above errorThreshold drops the stroke.
            if (numTouches > 1)
            {
                ResetVariableState();
            }
            else if (numTouches == 1)
            {
                maxErrAcrossFrames = settings.bUseAvgError ? Math.Sqrt(tError.fErrorAvg) : Math.Sqrt(tError.fErrorMax);

                if (this.maxErrorForCurrentDraw < maxErrAcrossFrames)
                    this.maxErrorForCurrentDraw = maxErrAcrossFrames;

                if (maxErrAcrossFrames > this.errorThreshold)
                    ResetVariableState();
            }

            // The key is the product of the corner keys, so direction does not matter: 1 and 2
            // give 2 (top edge), 1 and 4 give 4 (left), 2 and 3 give 6 (right), 3 and 4 give 12
            // (bottom), 1 and 3 give 3 and 2 and 4 give 8 (the diagonals).
            if (startPos != UnDefinedPosition  && stopPos != UnDefinedPosition)
            {
                int index = startPos * stopPos;

                // A key missing from lineStatus leaves the stroke state in place; a key found ends
                // the stroke whether it passed or not.
                if (lineStatus.ContainsKey(index))
                {
                    bool passedTest = true;

                    // A stroke of nNumSamples frames or fewer is dropped unscored; with 15 it
                    // needs at least 16 frames.
                    if (sampleCount > settings.nNumSamples)
                    {
                        switch (index)
                        {
                            case 2:
                                //Line 1
                                foreach (PointF point in currentPoints)
                                {
                                    // Top edge: every point must lie no deeper than the corner
                                    // radius as a fraction of height, plus the margin, and
                                    // strictly below raw value 1.
                                    if (point.Y <= PieToScreenHeightRatio + settings.nForgivenessMargin / 32767.0f && point.Y > 1.0f / 32767 /*Some off by 1 error getting this boundary to be inclusive*/)
                                        continue;
                                    else
                                    {
                                        passedTest = false;
                                        break;
                                    }
                                }
                                break;

                            case 4:
                                //Line 2
                                foreach (PointF point in currentPoints)
                                {
                                    // Left edge: every point must lie within fCornerSize of the
                                    // width, plus the margin, and strictly right of raw value 1.
                                    if (point.X <= PieToScreenWidthRatio + settings.nForgivenessMargin / 32767.0f && point.X > 1.0f / 32767 /*Some off by 1 error getting this boundary to be inclusive*/)
                                        continue;
                                    else
                                    {
                                        passedTest = false;
                                        break;
                                    }
                                }
                                break;

                            case 6:
                                //Line 3
                                foreach (PointF point in currentPoints)
                                {
                                    // Right edge: every point must lie in the same-width band at
                                    // the other side, with X below 1.
                                    if (point.X >= (1.0f - PieToScreenWidthRatio - settings.nForgivenessMargin / 32767.0f) && point.X < 1.0f)
                                        continue;
                                    else
                                    {
                                        passedTest = false;
                                        break;
                                    }
                                }
                                break;

                            case 12:
                                //Line 4
                                foreach (PointF point in currentPoints)
                                {
                                    // Bottom edge: every point must lie in the height band at the
                                    // bottom, with Y below 1.
                                    if (point.Y >= (1.0f - PieToScreenHeightRatio - settings.nForgivenessMargin / 32767.0f) && point.Y < 1.0f)
                                        continue;
                                    else
                                    {
                                        passedTest = false;
                                        break;
                                    }
                                }
                                break;

                            case 3:
                                //CROSS 1
                                if (settings.bBoundCentreCross)
                                {
                                    foreach (PointF point in currentPoints)
                                    {
                                        // The band lies between two lines parallel to the main
                                        // diagonal, one through (w, 0) and one through (0, h),
                                        // where w and h are the corner radius as fractions of
                                        // width and height; threshold is the gap between them, and
                                        // a point is inside only if it is no farther than that gap
                                        // from either line. With w = h = 0.13 the slope is 1 and
                                        // the gap 0.26 / sqrt 2, about 0.18.
                                        double slope = (1.0f - PieToScreenHeightRatio) / (1.0f - PieToScreenWidthRatio);

                                        double threshold = Math.Abs(PieToScreenHeightRatio + (slope * PieToScreenWidthRatio)) / Math.Sqrt((Math.Pow(slope, 2) + 1));

                                        double Dist = Math.Abs((slope * point.X) - point.Y - (slope * PieToScreenWidthRatio)) / Math.Sqrt((Math.Pow(slope, 2) + 1));
                                        double Dist2 = Math.Abs((slope * point.X) - point.Y + PieToScreenHeightRatio) / Math.Sqrt((Math.Pow(slope, 2) + 1));

                                        if (Dist > threshold || Dist2 > threshold)
                                        {
                                            passedTest = false;
                                            break;
                                        }

                                    }
                                }
                                break;

                            case 8:
                                //CROSS 2
                                if (settings.bBoundCentreCross)
                                {
                                    foreach (PointF point in currentPoints)
                                    {
                                        // The same test for the other diagonal, with negative
                                        // slope and lines through (0, 1 - h) and (1, h); with w =
                                        // h = 0.13 the gap is |1 - 0.26 - 1| / sqrt 2, about 0.18.
                                        // Without bBoundCentreCross a cross stroke passes
                                        // unchecked.
                                        double slopeI = -(1.0f - PieToScreenHeightRatio) / (1.0f - PieToScreenWidthRatio);

                                        double thresholdI = Math.Abs(1.0f - PieToScreenHeightRatio - PieToScreenHeightRatio + slopeI) / Math.Sqrt((Math.Pow(slopeI, 2) + 1));

                                        double Dist1 = Math.Abs((slopeI * point.X) - point.Y + 1 - PieToScreenHeightRatio) / Math.Sqrt((Math.Pow(slopeI, 2) + 1));
                                        double Dist2 = Math.Abs((slopeI * point.X) - point.Y + PieToScreenHeightRatio - slopeI) / Math.Sqrt((Math.Pow(slopeI, 2) + 1));

                                        if (Dist1 > thresholdI || Dist2 > thresholdI)
                                        {
                                            passedTest = false;
                                            break;
                                        }
                                    }
                                }
                                break;
                        }


                        if (passedTest)
                        {
                            // Subscribers receive the task's own dictionary, with every line's
                            // state.
                            lineStatus[index] = true;

                            if (OnLineStatusUpdate != null)
                                OnLineStatusUpdate(lineStatus);
                        }
                    }

                    ResetVariableState();
                }
            }


            // A release in the first packet ends the stroke, even when no line was scored.
            if (yPacket[0].nStatus == StatusRelease)
                ResetVariableState();

            if (IsComplete())
            {
                // The capture is saved inside SetComplete and disposed here afterwards.
                using (Bitmap capture = OnScreenCapture())
                {
                    SetComplete(true, capture);
                }
            }
        }

        /// <summary>
        /// True when every line has passed, skipping the cross lines without bBoundCentreCross; an
        /// empty lineStatus counts as complete.
        /// </summary>
        private bool IsComplete()
        {
            bool isComplete = true;

            foreach (KeyValuePair<int, bool> status in lineStatus)
            {
                //Corssline is not validated against the intersection
                if (!settings.bBoundCentreCross && (status.Key == 3 || status.Key == 8))
                    continue;
                else if (!status.Value)
                {
                    isComplete = false;
                    break;
                }
            }

            return isComplete;
        }

        /// <summary>
        /// Builds the line keys from settings, so it must run after UpdateSettings; the corner keys
        /// are 16k^2 for vertical-edge starts and 25k^2 for horizontal-edge starts, k being the
        /// corner key.
        /// </summary>
        public void ResetLineStatus()
        {
            lineStatus.Clear();

            if (DrawCrossScreenLines)
            {
                lineStatus.Add(2, false);   //Long Line 1
                lineStatus.Add(3, false);   //Cross Line 1
                lineStatus.Add(4, false);   //Long Line 2
                lineStatus.Add(6, false);   //Long Line 3
                lineStatus.Add(8, false);   //Cross Line 2
                lineStatus.Add(12, false);  // Long Line 4 
            }

            if (DrawCornerLines)
            {
                lineStatus.Add(16, false);  // Corner 1, started on a vertical edge
                lineStatus.Add(25, false);  // Corner 1, started on a horizontal edge
                lineStatus.Add(64, false);  // Corner 2, started on a vertical edge
                lineStatus.Add(100, false); // Corner 2, started on a horizontal edge

                lineStatus.Add(144, false); // Corner 3, started on a vertical edge
                lineStatus.Add(225, false); // Corner 3, started on a horizontal edge
                lineStatus.Add(256, false); // Corner 4, started on a vertical edge
                lineStatus.Add(400, false); // Corner 4, started on a horizontal edge
            }

            startPos = UnDefinedPosition;
            stopPos = UnDefinedPosition;
        }

        private void ResetCornerPoints()
        {

            // The zone radius in mm is fCornerSize times the width, e.g. 0.13 * 300 = 39 mm, and
            // is applied on both axes.
            cornerSizeInMM = CornerSize * ScreenWidthInMM;

            cornerPoints.Clear();
            cornerPoints.Add(1, new Point(0, 0));					// Point at [0, 0]
            cornerPoints.Add(2, new Point(1, 0));					// Point at [1, 0]
            cornerPoints.Add(3, new Point(1, 1));					// Point at [1, 1]
            cornerPoints.Add(4, new Point(0, 1));					// Point at [0, 1]
        }

        /// <summary>
        /// Task was aborted, perhaps because the test was interrupted or took
        /// too long. Do what is necessary to stop/clean up this task.
        /// </summary>
        public override void Abort()
        {
            // The drawing is saved before the callbacks and cameras are restored, and ABORTED is
            // reported last.
            Logger.Log(name + "Task - Aborted.");


            SaveDrawScreen();

            ClearCallbacks();
            RestoreCameras();
            RaiseCompletedEvent(TaskResult.ABORTED);            

        }

        /// <summary>
        /// Capture, callback and report mode are undone only when a device is present; the delegate
        /// is unhooked in either case.
        /// </summary>
        private void ClearCallbacks()
        {
            if (Device != null)
            {
                TouchScreenInterop.NW_StopYPacketDataCapture(Device.Id);
                TouchScreenInterop.NW_RemoveYPacketDataCallback(Device.Id, OnYPacketDataCallback);
                TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.STA_SEND_Y_PACKET, bOriginalYPacketMode);
            }

            OnYPacketDataCallback -= OnYPacketData;
        }

        /// <summary>
        /// Writes back every scope saved by Execute and applies them, so it relies on oldCamera and
        /// numberOfCameras from Execute.
        /// </summary>
        private void RestoreCameras()
        {
            for (uint n = 0; n < numberOfCameras; ++n)
            {
                for (uint m = 0; m < 5; ++m)
                {
                    TouchScreenInterop.NW_SetCamera(Device.Id, n, 0, (ScopeType)m, oldCamera[n][m]);
                }
            }
            TouchScreenInterop.NW_UpdateCameras(Device.Id);
        }

        public void SaveDrawScreen()
        {
            // The capture callback may be unset or return null; a returned bitmap is disposed once
            // saved.
            if (OnScreenCapture != null)
            {
                var bitmap = OnScreenCapture();

                if (bitmap != null)
                {
                    SaveScreenCapture(bitmap);
                    bitmap.Dispose();
                }
            }
        }

        protected void SaveScreenCapture(Bitmap bitmap)
        {
            try
            {
                // Stamps context information onto the image and writes it as JPEG into a new
                // numbered package entry named after the task; if the package is already closed
                // the error is logged instead of thrown.
                Bitmap bitmapToSave = TaskCommon.AddInfoToImage(bitmap, this.Context);
                using (Stream stream = PackageService.CreateAndIncrement(name, "jpg", "image/jpeg").GetStream())
                {
                    bitmapToSave.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);

                }
            }
            catch (ObjectDisposedException ex)
            {
                Logger.Log("FreeHandDrawTestTask - {0}.{1} could not be saved. NWZ file already closed.", name, "jpg");
                Logger.Log(ex.StackTrace);
            }
        }

        ///<summary>
        ///Set task completion event to be handled by Black Test.
        ///</summary>
        public void SetComplete(bool bSuccess, Bitmap bitmap)
        {
            // Skipped when IsRunning is false; cleanup and saving happen before the result event
            // is raised.
            if (IsRunning)
            {
                ClearCallbacks();
                RestoreCameras();
                SaveScreenCapture(bitmap);

                if (bSuccess)
                {
                    RaiseCompletedEvent(TaskResult.PASSED);
                }
                else
                {
                    RaiseCompletedEvent(TaskResult.FAILED);
                }
            }
        }

        public Dictionary<int, bool> LineStatus
        {
            get { return lineStatus; }
        }

        public ushort ScreenWidthInMM
        {
            get
            {
                // A nonzero setting overrides the device; otherwise the active area is read from
                // the controller on every call.
                ushort res = 0;
                if (settings.nActiveAreaX == 0)
                    TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.TOUCHSCREEN_CHIP20, ChildNode.BW_ACTIVE_AREA_X, out res);
                else
                    res = settings.nActiveAreaX;
                return res;
            }
        }

        public ushort ScreenHeightInMM
        {
            get
            {
                // Same rule as ScreenWidthInMM, using nActiveAreaY.
                ushort res = 0;
                if(settings.nActiveAreaY == 0)
                    TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.TOUCHSCREEN_CHIP20, ChildNode.BW_ACTIVE_AREA_Y, out res);
                else
                    res = settings.nActiveAreaY;
                return res;
            }

        }

        public float PieRadiusInMM
        {
            get
            {
                // Same formula as cornerSizeInMM in ResetCornerPoints.
                return settings.fCornerSize * ScreenWidthInMM;
            }
        }

        public float PieToScreenWidthRatio
        {
            get
            {
                // The corner radius as a fraction of the width is fCornerSize itself.
                return settings.fCornerSize;
            }
        }

        public float PieToScreenHeightRatio
        {
            get
            {
                // The same radius as a fraction of the height, e.g. 0.13 * 300 / 200 = 0.195.
                return settings.fCornerSize * ScreenWidthInMM / ScreenHeightInMM;
            }
        }

        public double ErrorThreshold
        {
            get { return errorThreshold; }
        }

        public float CornerSize
        {
            get { return settings.fCornerSize; }
        }

        public bool FullErrorInfo 
        {
            get { return settings.bFullErrorInfo; }
        }

        /// <summary>
        /// Handlers receive the live lineStatus dictionary.
        /// </summary>
        public delegate void LineStatusUpdate(Dictionary<int, bool> linestatus);

        /// <summary>
        /// prevPoint is UndefinedTouchPoint for a probe.
        /// </summary>
        public delegate void TouchData(uint deviceId, int contactId, byte status, uint numTouches, PointF prevPoint, PointF curPoint, TriangulationError error);

        private static readonly PointF nonDefinedPoint = new PointF(-100.0f, -100.0f);
        public bool DrawCornerLines
        {
            get
            {
                return settings.bCornerLines;
            }
        }

        public bool DrawCrossScreenLines
        {
            get
            {
                return settings.bCrossScreenLines;
            }
        }

        public bool ShowDrawingLayout
        {
            get
            {

                return settings.bDrawingLayout;
            }
        }

        public bool BoundCorners
        {
            get { return settings.bBoundCorners; }
        }

        public bool UseAvgError
        {
            get { return settings.bUseAvgError; }
        }
        public bool BoundCentreCross
        {
            get { return settings.bBoundCentreCross; }
        }
        private void UpdateSettings()
        {
            // Defaults are set first, then replaced by values found for this task's name through
            // appSettings.
            settings = new FreeHandDrawTestSettings();
            settings.fCornerSize = 0.13f;
            settings.nNumSamples = 15;
            settings.nForgivenessMargin = 0;
            settings.bFullErrorInfo = false;
            settings.bCornerLines = true;
            settings.bCrossScreenLines = true;
            settings.bDrawingLayout = false;
            settings.bBoundCorners = false;
            settings.bUseAvgError = false;
            settings.bBoundCentreCross = true;

            settings = (FreeHandDrawTestSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, Logger, name);
        }

        /// <summary>
        /// Zero active-area sizes mean the device is queried; the error-threshold fields are used
        /// only when all three are nonzero.
        /// </summary>
        private struct FreeHandDrawTestSettings
        {
            public ushort nActiveAreaX;
            public ushort nActiveAreaY;
            public double dErrorThreshold;

            public ushort nErrorDefaultSizeX;
            public ushort nErrorDefaultSizeY;

            public float fCornerSize;
            public int nNumSamples;
            public int nForgivenessMargin;
            public bool bFullErrorInfo;

            public bool bCornerLines;
            public bool bCrossScreenLines;
            public bool bDrawingLayout;
            public bool bBoundCorners;

            public bool bUseAvgError;

            public bool bBoundCentreCross;
        };

        /// <summary>
        /// Supplies the bitmap saved on completion or abort.
        /// </summary>
        public Func<Bitmap> OnScreenCapture { get; set; }
        public event EventHandler<FunnelCompletedEventArgs> OnFunnelCompleted;
        /// <summary>
        /// Raises OnFunnelCompleted with the index and result when it has subscribers.
        /// </summary>
        private void RaiseOnFunnelCompleted(int funnelIndex, bool funnelPassed)
        {
            if (OnFunnelCompleted != null)
            {
                OnFunnelCompleted(this, new FunnelCompletedEventArgs(funnelIndex, funnelPassed));
            }
        }
    }
}
