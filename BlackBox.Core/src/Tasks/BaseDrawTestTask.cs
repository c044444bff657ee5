/*
 * Runs a line-drawing accuracy test on a touch device. Each configured reference line must be
 * traced from its start to its end while every touch point stays inside a funnel around the line
 * and, when triangulation is enabled, while the triangulation errors stay below their thresholds.
 * Execute loads settings, saves and switches off the camera scopes, and precomputes aperture
 * angles, deadzone angles and thresholds. It then registers either a YPacket callback (CSF mode)
 * or offscreen-touch plus angles callbacks. Those callbacks convert contact-0 touches to
 * millimetres and feed UpdateFunnel, which records a pass or fail per line; CheckTestCompletion
 * finishes the task once every line has passed, and SetComplete or Abort unhook callbacks and
 * restore the saved camera state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Packaging;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;

using Durian.Interop.TouchScreen;
using BlackBox.Core.Services;
using BlackBox.Core.AppSettings;
using BlackBox.Core.Geometry;


namespace BlackBox.Core.Tasks
{
    public class BaseDrawTestTask : AbstractTask
    {
        /// <summary>
        /// Pixel scale used by AngleFromPixelValue and ConvertToRadians: pixels are doubled and
        /// shifted down by this value, and divided by it after linearisation.
        /// </summary>
        private const float FOCAL_LENGTH = 512;
        /// <summary>
        /// Full-scale YPacket coordinate; nX or nY outside 0..YPacketRes marks the touch as outside
        /// the active area, and values are scaled by nX / YPacketRes into millimetres.
        /// </summary>
        private const uint YPacketRes = 32767;

        /// <summary>
        /// Cameras 0 to 3 are the corner cameras that CalculateTriangulationPoints needs; any
        /// camera index from 4 upward is handled as an extra camera.
        /// </summary>
        private const uint NumCornerCameras = 4;

        /// <summary>
        /// Number of deadzones queried per camera in CalculateApertureAndDeadzoneAngles and checked
        /// in OutsideDeadzones.
        /// </summary>
        private const uint NumDeadzones = 3;


        /// <summary>
        /// Indexed by camera, then by ScopeType value 0 to 4; filled in Execute before every scope
        /// is switched off and written back by RestoreCameras.
        /// </summary>
        bool[][] oldCamera; // [nDev, nCamera] = original camera value for each device and camera
        /// <summary>
        /// Per camera {leading, trailing} aperture limits in the same units as the angle packets,
        /// filled by CalculateApertureAndDeadzoneAngles and read by InsideApertures.
        /// </summary>
        double[][] apertureAngles; // [nDev][nCamera]
        /// <summary>
        /// Per camera and deadzone {left, right} angle pair; only allocated when
        /// bIngoreDeadzoneEdges is set, and OutsideDeadzones only reads it under the same flag.
        /// </summary>
        double[][][] deadzoneAngles; // [nDev][nCamera][nDeadzone]

        /// <summary>
        /// Points from the latest CalculateTriangulationPoints, one per camera combination, or
        /// numberOfCameras UndefinedTouchPoint entries after a reset; assignments replace the whole
        /// array.
        /// </summary>
        PointF[] triangulationPoints; // triangulationPoints[cameraIndex]
        /// <summary>
        /// Least-squares point of all usable camera lines from the latest triangulation, or
        /// UndefinedTouchPoint after a reset.
        /// </summary>
        PointF averageTriangulationPoint;
        /// <summary>
        /// RMS error per camera combination, index-matched to triangulationPoints; ClearLineHistory
        /// and ClearSubSampler zero it in place rather than reallocating it.
        /// </summary>
        double[] triagulationErrors; // [cameraIndex]

        /// <summary>
        /// Both this and packageService are taken from Context at the start of Execute, replacing
        /// anything assigned through the properties beforehand.
        /// </summary>
        ApplicationSetting appSettings;
        IPackageService packageService;

        /// <summary>
        /// Test parameters. UpdateSettings sets a few defaults and passes them through
        /// TaskCommon.UpdateSettingsFromFile under this task's name. Funnel widths, end length and
        /// edge offset are compared with touch points in millimetres; nActiveAreaX/Y replace the
        /// device screen size when non-zero; anglePacketSeq must have one entry per camera or
        /// Execute fails the task.
        /// </summary>
        struct BaseDrawTestSettings
        {
            public Line[] lineRefDrawLines;
            public float fFunnelSpec;
            public float fFunnelEndSpec;
            /// <summary>
            /// Length at the end of each line over which EndAccuracy applies; in pen mode also the
            /// width of the screen border where the pair threshold is doubled.
            /// </summary>
            public float fFunnelEndLength;
            /// <summary>
            /// Added to both funnel widths and to the pair error threshold in
            /// IsTriangulationErrorPairPass.
            /// </summary>
            public float fFunnelExtensible;
            /// <summary>
            /// A point whose projection lies closer than this to the line end counts as finishing
            /// the line.
            /// </summary>
            public float fEdgeOffset;
            public ushort nActiveAreaX;
            public ushort nActiveAreaY;
            public bool shouldTriangulate;
            /// <summary>
            /// Scaled to the real screen diagonal in Execute using nErrorDefaultSizeX and
            /// nErrorDefaultSizeY; if any of the three is zero, a built-in default is used.
            /// </summary>
            public double dErrorThreshold;
            public byte[] anglePacketSeq;
            public ushort nNumCamInSync;
            public bool bIngoreDeadzoneEdges;
            /// <summary>
            /// Pixel margin that narrows the aperture and widens each deadzone before conversion to
            /// angles; defaults to 1.
            /// </summary>
            public byte nApertureOffset;
            public ushort nErrorDefaultSizeX;
            public ushort nErrorDefaultSizeY;
            /// <summary>
            /// Selects the YPacket path over the offscreen and angles path; ClearCallbacks reads it
            /// again to unhook the matching callbacks, so it must keep the value it had in Execute.
            /// </summary>
            public bool bCSFTriangulation;
            public bool bUseAvgError;
            public bool bFullErrorInfo;
            public double dPairErrorThreshold;
        }

        /// <summary>
        /// Replaced entirely by UpdateSettings in Execute; until then every field holds its
        /// default, so NumberOfDrawLines reads 0.
        /// </summary>
        BaseDrawTestSettings settings;
        
        /// <summary>
        /// Task name with spaces removed; used in log text, capture file names, the settings lookup
        /// and package entry names.
        /// </summary>
        string name;

        /// <summary>
        /// These three hold the report-mode states read before Execute switches the modes on;
        /// ClearCallbacks writes them back.
        /// </summary>
        bool bOriginalOffscreenMode;
        bool bOriginalAnglesMode;
        bool bOriginalYPacketMode;
        /// <summary>
        /// Set from Device.NumCameras in Execute; the sizes of the triangulation and camera-state
        /// arrays follow it.
        /// </summary>
        uint numberOfCameras;
        /// <summary>
        /// Pass flag per reference line. A later failed attempt can set a line back to false, and
        /// IsComplete needs every flag to be true.
        /// </summary>
        bool[] hasDrawLinePassedForFunnel;

        /// <summary>
        /// Serialises OnAnglesData processing and the completion capture in CheckTestCompletion.
        /// </summary>
        readonly object lockObject = new object();

        /// <summary>
        /// Delegate fields hold the handlers while they are registered with the device, and the
        /// same instances are passed to the remove calls in ClearCallbacks.
        /// </summary>
        TimestampedAnglesDataCallback OnAnglesDataCallback;

        OffscreenTouchCallback OnOffscreenTouchCallback;
        YPacketDataCallback OnYPacketDataCallback;
        /// <summary>
        /// Camera X/Y positions read from device settings in Execute, with room for six cameras;
        /// ToLinearFunction uses them as line origins.
        /// </summary>
        PointF[] cameraPositions = new PointF[6];

        /// <summary>
        /// Created in Execute from the camera count, nNumCamInSync and the shutter sequence; fed by
        /// OnAnglesData and ClearSubSampler.
        /// </summary>
        SingleTouchSubSampler m_SubSampler;

        /// <summary>
        /// Last position per contact slot: slot 0 is contact id 0, slot 1 any other id. It is reset
        /// to UndefinedTouchPoint on pen up, so the next real point differs from it.
        /// </summary>
        PointF[] prevTouch = new PointF[] { UndefinedTouchPoint, UndefinedTouchPoint };
        /// <summary>
        /// Last nStatus per contact slot, exposed through LastTouchStatus.
        /// </summary>
        byte[] prevStatus = new byte[2];

        /// <summary>
        /// Set by the offscreen or YPacket handler from the latest touch; OnAnglesData drops angle
        /// packets while it is false.
        /// </summary>
        bool isInsideActiveArea;
        /// <summary>
        /// Worst error seen while a line is being traced; reset whenever line tracking ends.
        /// </summary>
        double maxErrorForCurrentFunnel;
        /// <summary>
        /// Worst error since the last pen down (offscreen path) or pen up (YPacket path).
        /// </summary>
        double maxErrorForCurrentDraw;
        double maxErrorForCurrentDrawPair;

        /// <summary>
        /// Latest CSF error figures from the YPacket callback, stored as square roots of the
        /// reported values; the two camera fields hold bit masks.
        /// </summary>
        double maxCSFTriangError;
        double maxCSFTriangErrorPair;
        double avgTriangError;
        short maxCSFTriangErrorCam;
        short maxCSFTriangErrorCamPair;

        /// <summary>
        /// Sentinel for no point, placed at negative coordinates; exposed as UndefinedTouchPoint.
        /// </summary>
        static readonly PointF nonDefinedPoint = new PointF(-100, -100);
        public static PointF UndefinedTouchPoint
        {
            get { return nonDefinedPoint; }
        }

        /// <summary>
        /// Screen size and diagonal cached in Execute; touch coordinates are scaled by the size,
        /// and errorThreshold by the diagonal.
        /// </summary>
        ushort usScreenWidthInMM;
        ushort usScreenHeightInMM;
        double screenActiveAreaDiagonal;
        double errorThreshold;

        /// <summary>
        /// -1 means no line is being traced; otherwise it holds the index chosen by
        /// GetDrawingLineNumber.
        /// </summary>
        int iDrawingLineNumber = -1;

        /// <summary>
        /// Latest outcomes of the three YPacket checks. In the offscreen path they keep the values
        /// that ClearLineHistory sets.
        /// </summary>
        bool currentTriangulationPass;
        bool currentTriangulationPassPair;
        bool camDroppedOutTestPass;
        /// <summary>
        /// Bit mask of the single corner camera left out of the last YPacket fit, or 0.
        /// </summary>
        short droppedOutCam;

        /// <summary>
        /// Stores the name without spaces for the uses listed on the name field.
        /// </summary>
        public BaseDrawTestTask(String name, int runLimit)
            : base(name, runLimit)
        {
            this.name = name.Replace(" ", "");
        }

        public BaseDrawTestTask(String name, int runLimit, bool pause, bool finishIfPass)
            : base(name, runLimit, pause, finishIfPass)
        {
            this.name = name.Replace(" ", "");
        }

        /// <summary>
        /// Raised for every handled touch with the stored point for that contact, which is
        /// UndefinedTouchPoint on pen up.
        /// </summary>
        public event EventHandler<PointEventArgs> OnNewFunnelData;

        /// <summary>
        /// Copies the delegate to a local first, so a handler removed on another thread between the
        /// null check and the call cannot cause a null invocation.
        /// </summary>
        private void RaiseOnNewFunnelData(PointF pointInMM)
        {
            EventHandler<PointEventArgs> handler = OnNewFunnelData;

            if (handler != null)
            {
                handler(this, new PointEventArgs(pointInMM));
            }
        }

        /// <summary>
        /// Raised each time a line attempt ends, with the line index and whether it passed.
        /// </summary>
        public event EventHandler<FunnelCompletedEventArgs> OnFunnelCompleted;

        private void RaiseOnFunnelCompleted(int funnelIndex, bool funnelPassed)
        {
            EventHandler<FunnelCompletedEventArgs> handler = OnFunnelCompleted;

            if (handler != null)
            {
                handler(this, new FunnelCompletedEventArgs(funnelIndex, funnelPassed));
            }
        }

        public ApplicationSetting AppSettings
        {
            get { return appSettings; }
            set { appSettings = value;  }
        }

        public IPackageService PackageService
        {
            get { return packageService; }
            set { packageService = value; }
        }

        /// <summary>
        /// Returns a new zeroed array of numberOfCameras points before anything has been computed;
        /// otherwise it returns the live array.
        /// </summary>
        public PointF[] TriangulationPoints
        {
            get { return triangulationPoints == null ? new PointF[numberOfCameras] : triangulationPoints; }
        }

        public PointF AverageTriangulationPoint
        {
            get { return averageTriangulationPoint; }
        }

        public double[] TriagulationErrors
        {
            // Same fallback as TriangulationPoints: a fresh zeroed array until Execute allocates
            // the errors.
            get { return triagulationErrors == null ? new double[numberOfCameras] : triagulationErrors; }
        }

        /// <summary>
        /// touchIndex is 0 for contact id 0 and 1 for any other id; any other value throws.
        /// </summary>
        public PointF LastTouchPoint(int touchIndex)
        {
            return prevTouch[touchIndex];
        }

        public short MaxCSFTriangulationErrorCam
        {
            get { return maxCSFTriangErrorCam; }
        }

        public short MaxCSFTriangulationErrorCamPair
        {
            get { return maxCSFTriangErrorCamPair; }
        }

        public double AvgErrorForCurrentTriangulation
        {
            get { return avgTriangError; }
        }

        public bool UseAvgError
        {
            get { return settings.bUseAvgError; }
        }

        public bool FullErrorInfo
        {
            get { return settings.bFullErrorInfo; }
        }

        /// <summary>
        /// In CSF mode, returns the device-reported maximum. Otherwise, returns the largest
        /// per-combination error, or 0 before the array exists; for example, errors {0.4, 1.2, 0.7,
        /// 0.9} give 1.2.
        /// </summary>
        public double MaxErrorForCurrentTriangulation
        {
            get
            {
                if (CSFTriangulation)
                {
                    return maxCSFTriangError;
                }
                else
                {
                    double maxError = 0.0;
                    if (triagulationErrors == null)
                    {
                        return 0;
                    }

                    foreach (double err in triagulationErrors)
                    {
                        maxError = Math.Max(maxError, err);
                    }
                    return maxError;
                }
            }
        }

        public double MaxErrorForCurrentTriangulationPair
        {
            get { return maxCSFTriangErrorPair; }
        }

        public double MaxErrorForCurrentDraw
        {
            get 
            {
                return maxErrorForCurrentDraw;
            }
        }

        public double MaxErrorForCurrentDrawPair
        {
            get
            {
                return maxErrorForCurrentDrawPair;
            }
        }

        public byte LastTouchStatus(int touchIndex)
        {
            return prevStatus[touchIndex];
        }

        /// <summary>
        /// Needs hasDrawLinePassedForFunnel, which Execute allocates first; calling this earlier
        /// throws.
        /// </summary>
        public void ResetLineStatus()
        {
            for (int i = 0; i < NumberOfDrawLines; i++)
            {
                hasDrawLinePassedForFunnel[i] = false;
            }
        }

        /// <summary>
        /// Resets all per-line and per-draw tracking. Array.Clear needs triagulationErrors, which
        /// Execute allocates before calling this, and the pass flags start true so nothing fails
        /// before an error is measured.
        /// </summary>
        public void ClearLineHistory()
        {
            ClearTriangulationPoints();
            maxCSFTriangError = 0;
            maxCSFTriangErrorPair = 0;
            maxCSFTriangErrorCam = 0;
            maxCSFTriangErrorCamPair = 0;
            avgTriangError = 0;
            Array.Clear(triagulationErrors, 0, triagulationErrors.Length);
            averageTriangulationPoint = UndefinedTouchPoint;
            iDrawingLineNumber = -1;
            maxErrorForCurrentFunnel = 0;
            maxErrorForCurrentDraw = 0.0f;
            maxErrorForCurrentDrawPair = 0.0f;
            isInsideActiveArea = false;
            currentTriangulationPass = true; // pass for now. Enough information to know there were problems
            currentTriangulationPassPair = true;
            camDroppedOutTestPass = true;
            droppedOutCam = 0;
        }

        /// <summary>
        /// Allocates a fresh array of numberOfCameras entries, each set to the sentinel.
        /// </summary>
        private void ClearTriangulationPoints()
        {
            triangulationPoints = new PointF[numberOfCameras];
            for (int i = 0; i < triangulationPoints.Length; i++)
            {
                triangulationPoints[i] = UndefinedTouchPoint;
            }
        }

        /// <summary>
        /// The order matters. Settings must load before anglePacketSeq and thresholds are read, and
        /// arrays must exist before ResetLineStatus and ClearLineHistory run. Callbacks are
        /// registered last, after all state they use is set up.
        /// </summary>
        protected override void Execute()
        {
            appSettings = (Context["model"] as Model).AppSettings;
            packageService = Context["package"] as IPackageService;
            numberOfCameras = this.Device.NumCameras;
            UpdateSettings();
            // The shutter sequence must have exactly one entry per camera; otherwise the task
            // fails before any device state is changed.
            if ((settings.anglePacketSeq == null) || (settings.anglePacketSeq.Length != numberOfCameras))
            {
                RaiseCompletedEvent(TaskResult.FAILED, "Camera shuttering sequence is not specified or incorrectly specified for this model");
                return;
            }

            const uint ALL_ACTIVE_TOUCHES = 0;
            // Saves each camera's five scope settings and switches them all off; Abort and
            // SetComplete restore them through RestoreCameras.
            oldCamera = new bool[numberOfCameras][];
            for (uint i = 0; i < numberOfCameras; ++i)
            {
                oldCamera[i] = new bool[5];
                for (uint j = 0; j < 5; ++j)
                {
                    oldCamera[i][j] = TouchScreenInterop.NW_GetCamera(this.Device.Id, i, ALL_ACTIVE_TOUCHES, (ScopeType)j);
                    TouchScreenInterop.NW_SetCamera(this.Device.Id, i, ALL_ACTIVE_TOUCHES, (ScopeType)j, false);
                }
            }
            // Applies all the camera changes made above in one call.
            TouchScreenInterop.NW_UpdateCameras(this.Device.Id);

            prevTouch = new PointF[] { UndefinedTouchPoint, UndefinedTouchPoint };
            prevStatus = new byte[2];
            m_SubSampler = new SingleTouchSubSampler(numberOfCameras, settings.nNumCamInSync, settings.anglePacketSeq);
            isInsideActiveArea = false;
            maxCSFTriangError = 0;
            maxCSFTriangErrorPair = 0;
            avgTriangError = 0;
            maxCSFTriangErrorCam = 0;
            maxCSFTriangErrorCamPair = 0;
            triagulationErrors = new double[numberOfCameras];
            averageTriangulationPoint = UndefinedTouchPoint;
            ClearTriangulationPoints();

            // Reads per-camera calibration, so it must run after numberOfCameras and settings are
            // set.
            CalculateApertureAndDeadzoneAngles();

            hasDrawLinePassedForFunnel = new bool[NumberOfDrawLines];

            usScreenWidthInMM = ScreenWidthInMM;
            usScreenHeightInMM = ScreenHeightInMM;
            // Diagonal of the active area in millimetres, used to scale the error threshold.
            screenActiveAreaDiagonal = Math.Sqrt(Math.Pow(usScreenWidthInMM, 2.0) + Math.Pow(usScreenHeightInMM, 2.0));
            if ((settings.nErrorDefaultSizeX != 0) && (settings.nErrorDefaultSizeY != 0) && (settings.dErrorThreshold != 0))
            {
                // Scales the configured threshold from the reference size to this screen. Example:
                // dErrorThreshold 2 for a 300 x 400 reference (diagonal 500) on a 600 x 800 screen
                // (diagonal 1000) gives 2 / 500 * 1000 = 4.
                errorThreshold = (settings.dErrorThreshold / Math.Sqrt(Math.Pow(settings.nErrorDefaultSizeX, 2.0) + Math.Pow(settings.nErrorDefaultSizeY, 2.0))) * screenActiveAreaDiagonal;
            }
            else // use default error threshold
            {
                // Example: a 1000 mm diagonal gives 1000 / sqrt(258001), about 1.97.
                errorThreshold = (1.0 / Math.Sqrt(258001.0)) * screenActiveAreaDiagonal;
            }

            ResetLineStatus();
            ClearLineHistory();

            // Signals the start, then waits two seconds before reading camera positions and
            // hooking callbacks.
            RaiseStartEvent(-1);
            Thread.Sleep(2000);

            // Get the cameras' positions
            Array.Clear(cameraPositions,0,cameraPositions.Length);
            // Reads each camera's position from its own settings node; the X and Y values come
            // from separate calls.
            for (int i = 0; i < Device.NumCameras; i++)
            {
                float fValue;
                TouchScreenInterop.NW_GetSettingF(this.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode((uint)i), ChildNode.PNIC_CameraPosX, out fValue);
                cameraPositions[i].X = fValue;
                TouchScreenInterop.NW_GetSettingF(this.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode((uint)i), ChildNode.PNIC_CameraPosY, out fValue);
                cameraPositions[i].Y = fValue;
            }

            // CSF mode takes positions and error figures from YPackets. The other mode combines
            // offscreen touches with raw angle packets that this class triangulates itself. Each
            // branch records the current report mode before switching it on, so ClearCallbacks can
            // restore it.
            if (CSFTriangulation)
            {
                bOriginalYPacketMode = TouchScreenInterop.NW_IsReportModeOn(this.Device.Id, ReportMode.RM_YPACKET_mode);

                TouchScreenInterop.NW_SetReportMode(this.Device.Id, ReportMode.RM_YPACKET_mode, true);

                // The delegate field is kept for the remove call in ClearCallbacks; capture data
                // goes to a file named after the task.
                OnYPacketDataCallback += OnYPacketData;
                TouchScreenInterop.NW_AddYPacketDataCallback(this.Device.Id, OnYPacketDataCallback);
                TouchScreenInterop.NW_StartYPacketDataCapture(this.Device.Id, name + ".ypacketdata");
            }
            else
            {
                bOriginalOffscreenMode = TouchScreenInterop.NW_IsReportModeOn(this.Device.Id, ReportMode.RM_OFFSCREEN_mode);

                TouchScreenInterop.NW_SetReportMode(this.Device.Id, ReportMode.RM_OFFSCREEN_mode, true);

                // Offscreen triangulation is switched to TM_FAST here and set back to TM_OFF in
                // ClearCallbacks.
                TouchScreenInterop.NW_SetOffscreenMode(this.Device.Id, (uint)OffscreenTriangulationMode.TM_FAST);
                TouchScreenInterop.NW_StartOffscreenDataCapture(this.Device.Id, name + ".offscreendata");

                OnOffscreenTouchCallback += OnOffscreenTouchData;
                TouchScreenInterop.NW_AddOffscreenDataCallback(this.Device.Id, OnOffscreenTouchCallback);


                bOriginalAnglesMode = TouchScreenInterop.NW_IsReportModeOn(this.Device.Id, ReportMode.RM_ANGLES_mode);

                TouchScreenInterop.NW_SetReportMode(this.Device.Id, ReportMode.RM_ANGLES_mode, true);

                OnAnglesDataCallback += OnAnglesData;
                TouchScreenInterop.NW_AddTimestampedAnglesDataCallback(this.Device.Id, OnAnglesDataCallback);
            }
        }

        /// <summary>
        /// For each camera, reads the eight lens coefficients and the angle offset, then converts
        /// aperture and deadzone pixel limits to angles with AngleFromPixelValue. The aperture
        /// window is shrunk by nApertureOffset pixels on each side, and each deadzone is widened by
        /// the same amount.
        /// </summary>
        private void CalculateApertureAndDeadzoneAngles()
        {
            apertureAngles = new double[numberOfCameras][];
            if (settings.bIngoreDeadzoneEdges)
            {
                deadzoneAngles = new double[numberOfCameras][][];
            }


            for (uint icam = 0; icam < numberOfCameras; ++icam)
            {
                float alpha, beta, gamma, delta, epsilon, phi, omega, sigma;

                float aperture90Angle = 0.0f;

                ParentNode cameraParentNode = TouchScreenInterop.NW_GetCameraParentNode(icam);

                TouchScreenInterop.NW_GetSettingF(this.Device.Id, false, cameraParentNode, ChildNode.PNIC_AlphaCoefficient, out alpha);
                TouchScreenInterop.NW_GetSettingF(this.Device.Id, false, cameraParentNode, ChildNode.PNIC_BetaCoefficient, out beta);
                TouchScreenInterop.NW_GetSettingF(this.Device.Id, false, cameraParentNode, ChildNode.PNIC_GammaCoefficient, out gamma);
                TouchScreenInterop.NW_GetSettingF(this.Device.Id, false, cameraParentNode, ChildNode.PNIC_DeltaCoefficient, out delta);
                TouchScreenInterop.NW_GetSettingF(this.Device.Id, false, cameraParentNode, ChildNode.PNIC_EpsilonCoefficient, out epsilon);
                TouchScreenInterop.NW_GetSettingF(this.Device.Id, false, cameraParentNode, ChildNode.PNIC_PhiCoefficient, out phi);
                TouchScreenInterop.NW_GetSettingF(this.Device.Id, false, cameraParentNode, ChildNode.PNIC_OmegaCoefficient, out omega);
                TouchScreenInterop.NW_GetSettingF(this.Device.Id, false, cameraParentNode, ChildNode.PNIC_SigmaCoefficient, out sigma);

                // 90 degree conversion to normalisze the angles. (range from 0 - 90 rather than [-45] - [45]
                TouchScreenInterop.NW_GetSettingF(this.Device.Id, false, cameraParentNode, ChildNode.PNIC_OAR, out aperture90Angle);

                uint dwAperture, dwAperture90;
                Device.GetApertures(icam, out dwAperture, out dwAperture90);

                // Example: with offset 1 and apertures at pixels 10 and 500, pixels 11 and 499 are
                // converted.
                double leadingAngle = aperture90Angle + AngleFromPixelValue(dwAperture + settings.nApertureOffset, alpha, beta, gamma, delta, epsilon, phi, omega, sigma);
                double trailingAngle = aperture90Angle + AngleFromPixelValue(dwAperture90 - settings.nApertureOffset, alpha, beta, gamma, delta, epsilon, phi, omega, sigma);

                apertureAngles[icam] = new double[] {leadingAngle, trailingAngle};
                if (settings.bIngoreDeadzoneEdges)
                {
                    deadzoneAngles[icam] = new double[NumDeadzones][];
                    for (uint idz = 0; idz < NumDeadzones; ++idz)
                    {
                        ushort usDz00, usDz01;
                        Device.GetDeadZone(icam, (ushort)idz, out usDz00, out usDz01);

                        // A deadzone edge at pixel 0 becomes angle 0.0 without conversion, so an
                        // unused {0, 0} deadzone only matches angles within epsilon of zero in
                        // OutsideDeadzones.
                        double leftDzAngle = (usDz00 == 0) ? 0.0 : (aperture90Angle + AngleFromPixelValue((uint)(usDz00 - settings.nApertureOffset), alpha, beta, gamma, delta, epsilon, phi, omega, sigma));
                        double rightDzAngle = (usDz01 == 0) ? 0.0 : (aperture90Angle + AngleFromPixelValue((uint)(usDz01 + settings.nApertureOffset), alpha, beta, gamma, delta, epsilon, phi, omega, sigma));
                        deadzoneAngles[icam][idz] = new double[] {leftDzAngle, rightDzAngle};
                    }
                }
            }
        }

        /// <summary>
        /// Maps a sensor pixel to an angle: pixel * 2 - FOCAL_LENGTH centres it,
        /// LinearizePixelValue applies the polynomial and ConvertToRadians scales it. With coeff1
        /// zero, pixel 256 gives 0 and then pi/4, and pixel 512 gives 1 + pi/4, about 1.785.
        /// </summary>
        private double AngleFromPixelValue(uint pixel, float coeff0, float coeff1, float coeff2, float coeff3, float coeff4, float coeff5, float coeff6, float coeff7)
        {
            float scaledPixels = ((float)pixel * 2.0f) - FOCAL_LENGTH;
            float linearisedPixels = LinearizePixelValue(coeff0, coeff1, coeff2, coeff3, coeff4, coeff5, coeff6, coeff7, scaledPixels);
            return ConvertToRadians(linearisedPixels);
        }

        /// <summary>
        /// Divides by FOCAL_LENGTH and adds pi/4, so a centred pixel lands at pi/4.
        /// </summary>
        private double ConvertToRadians(float linearisedPixels)
        {
            return (linearisedPixels / FOCAL_LENGTH) + (Math.PI / 4);
        }

        /// <summary>
        /// Evaluates coeff0 + coeff1*p + ... + coeff5*p^5 by multiplying a running power. It adds
        /// coeff6*p^6 + coeff7*p^7 only when coeff6 is non-zero, and when coeff1 is zero it returns
        /// p unchanged. Example: coefficients {1, 2, 0, ...} and p = 3 give 1 + 6 = 7.
        /// </summary>
        private float LinearizePixelValue(float coeff0, float coeff1, float coeff2, float coeff3, float coeff4, float coeff5, float coeff6, float coeff7, float scaledPixels)
        {
            float s;
            if (coeff1 != 0.0)
            {
                s = coeff0;
                float s2 = scaledPixels;
                s += coeff1 * s2;
                s2 *= scaledPixels;
                s += coeff2 * s2;
                s2 *= scaledPixels;
                s += coeff3 * s2;
                s2 *= scaledPixels;
                s += coeff4 * s2;
                s2 *= scaledPixels;
                s += coeff5 * s2;
                if (coeff6 != 0.0)
                {

                    s2 *= scaledPixels;
                    s += coeff6 * s2;
                    s2 *= scaledPixels;
                    s += coeff7 * s2;
                }
            }
            else
            {
                s = scaledPixels;
            }
            return s;
        }

        /// <summary>
        /// YPacket handler for CSF mode, processing only the first packet entry for this device. It
        /// scales the position to millimetres, refreshes the error fields when exactly one touch is
        /// reported, and derives the three pass checks. It feeds contact 0 to UpdateFunnel when the
        /// point moved or the pen lifted, then stores the point and status, raises OnNewFunnelData
        /// and checks for completion.
        /// </summary>
        void OnYPacketData(uint deviceId, YPacket[] yPacket, uint numTouches, ref TriangulationError tError)
        {
            if (deviceId == Device.Id)
            {
                for (UInt32 idx = 0; idx < 1u; ++idx)
                {
                    isInsideActiveArea = true;
                    if ((yPacket[idx].nX < 0) || (yPacket[idx].nX > YPacketRes) || (yPacket[idx].nY < 0) || (yPacket[idx].nY > YPacketRes))
                    {
                        isInsideActiveArea = false; // out of active area
                    }

                    // Contact id 0 uses slot 0, and every other id shares slot 1.
                    int index = yPacket[idx].nContactId == 0 ? 0 : 1;

                    // Example: nX 16383 on a 300 mm wide screen gives 16383 / 32767 * 300, about
                    // 150 mm.
                    PointF ptfTouch = new PointF((yPacket[idx].nX / (float)YPacketRes) * usScreenWidthInMM, (yPacket[idx].nY / (float)YPacketRes) * usScreenHeightInMM);

                    if (numTouches == 1) // only single touch is evaluated
                    {
                        short pairMaxLocation = -1;
                        float pairMax = 0.0f;
                        // In pen mode, picks the pair with the largest error. The top pair counts
                        // only when non-zero, and if every pair error is zero, the location stays
                        // -1 and pairMax stays 0.
                        if (IsPenMode)
                        {
                            if (tError.fErrorTopCams != 0.0f)
                            {
                                pairMaxLocation = (short)TopLeftCamFlag.TOP_CAM;
                                pairMax = tError.fErrorTopCams;
                            }
                            if (tError.fErrorRightCams > pairMax)
                            {
                                pairMax = tError.fErrorRightCams;
                                pairMaxLocation = (short)TopRightCamFlag.RIGHT_CAM;
                            }
                            if (tError.fErrorBottomCams > pairMax)
                            {
                                pairMax = tError.fErrorBottomCams;
                                pairMaxLocation = (short)BottomCamFlag.BOTTOM_CAM;
                            }
                            if (tError.fErrorLeftCams > pairMax)
                            {
                                pairMax = tError.fErrorLeftCams;
                                pairMaxLocation = (short)TopLeftCamFlag.LEFT_CAM;
                            }

                            // determine if only 1 camera was left out -- 0 indexed
                            int used = tError.nUsedCameras ^ 15;
                            // Counts the set bits of the inverted four-bit used-camera mask.
                            // Example: nUsedCameras 0b1011 leaves 0b0100, one bit, so
                            // droppedOutCam becomes 4; 0b0011 leaves two bits, so droppedOutCam
                            // goes back to 0. A non-zero value from an earlier packet is kept when
                            // exactly one camera is out.
                            int oneCamLeft = 0;
                            while (used > 0)
                            {
                                if (droppedOutCam == 0)
                                {
                                    // used & -used isolates the lowest set bit.
                                    droppedOutCam = (short)(used & -used);
                                }
                                used &= used - 1; // clear the least significant bit set
                                oneCamLeft++;
                            }

                            if (oneCamLeft != 1)
                            {
                                droppedOutCam = 0;
                            }
                        }

                        if (yPacket[idx].nStatus == 3) // clears max error every time penup
                        {
                            droppedOutCam = 0;
                            maxCSFTriangErrorCam = 0;
                            maxCSFTriangErrorCamPair = 0;
                            avgTriangError = 0;
                            maxCSFTriangError = 0;
                            maxCSFTriangErrorPair = 0;
                            maxErrorForCurrentDraw = 0;
                            maxErrorForCurrentDrawPair = 0;
                        }
                        else
                        {
                            // nErrorMaxCamera becomes a one-bit mask; for example, camera 2 gives
                            // 4. The stored errors are square roots of the reported values, and
                            // the draw maxima only grow until the next pen up.
                            maxCSFTriangErrorCam = (short)(1 << tError.nErrorMaxCamera); // max error among cams
                            maxCSFTriangErrorCamPair = pairMaxLocation; // max error between diagonal pairs
                            avgTriangError = Math.Sqrt(tError.fErrorAvg);
                            maxCSFTriangError = Math.Sqrt(tError.fErrorMax);
                            maxCSFTriangErrorPair = Math.Sqrt(pairMax);
                            maxErrorForCurrentDraw = Math.Max(UseAvgError ? avgTriangError : maxCSFTriangError, maxErrorForCurrentDraw);
                            maxErrorForCurrentDrawPair = Math.Max(maxCSFTriangErrorPair, maxErrorForCurrentDrawPair);
                        }
                        // The funnel maximum only tracks while a line is selected.
                        if ((iDrawingLineNumber > -1) && (maxErrorForCurrentFunnel < maxErrorForCurrentDraw))
                        {
                            maxErrorForCurrentFunnel = maxErrorForCurrentDraw;
                        }
                    }

                    // These checks run for every packet, including multi-touch ones whose error
                    // fields were not refreshed above.
                    currentTriangulationPass = IsTriangulationErrorPass(UseAvgError ? avgTriangError : maxCSFTriangError);
                    currentTriangulationPassPair = IsTriangulationErrorPairPass(ptfTouch, maxCSFTriangErrorPair);
                    camDroppedOutTestPass = NoCameraDroppedOut(droppedOutCam);

                    // A repeated identical point reaches UpdateFunnel only on pen up, and only
                    // contact 0 drives the funnel.
                    if ((prevTouch[index].X != ptfTouch.X) || (prevTouch[index].Y != ptfTouch.Y) || (yPacket[idx].nStatus == 3))
                    {
                        if (index == 0)
                        {
                            // All three checks must pass for the point to count as inside the
                            // funnel.
                            UpdateFunnel(ptfTouch, yPacket[idx].nStatus, currentTriangulationPass && currentTriangulationPassPair && camDroppedOutTestPass);
                        }
                    }

                    if (yPacket[idx].nStatus != 3)
                    {
                        prevTouch[index] = ptfTouch;
                    }
                    else
                    {
                        // Pen up ends any line attempt and puts the slot back to the sentinel.
                        prevTouch[index] = UndefinedTouchPoint;
                        iDrawingLineNumber = -1;
                        maxErrorForCurrentFunnel = 0;
                    }

                    prevStatus[index] = yPacket[idx].nStatus;

                    RaiseOnNewFunnelData(prevTouch[index]);

                    CheckTestCompletion();
                }
            }
        }


        /// <summary>
        /// Offscreen handler. fX and fY are fractions of the screen; a value at or beyond 0 or 1
        /// marks the touch as outside, and OnAnglesData then drops angle packets. Contact 0 drives
        /// UpdateFunnel with its default passing triangulation flag, because angle errors here only
        /// feed the error fields.
        /// </summary>
        void OnOffscreenTouchData(uint deviceId, ref OffscreenTouch offscreenTouch)
        {
            if (deviceId == Device.Id)
            {
                isInsideActiveArea = true;
                if ((offscreenTouch.fX <= 0) || (offscreenTouch.fX >= 1) || (offscreenTouch.fY <= 0) || (offscreenTouch.fY >= 1)) // out of active area
                {
                    isInsideActiveArea = false; // out of active area
                }

                int index = offscreenTouch.nContactId == 0 ? 0 : 1;

                PointF ptfTouch = new PointF(offscreenTouch.fX * usScreenWidthInMM, offscreenTouch.fY * usScreenHeightInMM);

                if ((prevTouch[index].X != ptfTouch.X) || (prevTouch[index].Y != ptfTouch.Y) || (offscreenTouch.nStatus == 3))
                {
                    if (index == 0)
                    {
                        UpdateFunnel(ptfTouch, offscreenTouch.nStatus);
                    }
                }

                if (offscreenTouch.nStatus == 1) // pendown
                {
                    // Pen down restarts the per-draw maximum that OnAnglesData accumulates.
                    maxErrorForCurrentDraw = 0;
                }

                if (offscreenTouch.nStatus != 3)
                {
                    prevTouch[index] = ptfTouch;
                }
                else
                {
                    prevTouch[index] = UndefinedTouchPoint;
                    iDrawingLineNumber = -1;
                    maxErrorForCurrentFunnel = 0;
                }

                prevStatus[index] = offscreenTouch.nStatus;

                RaiseOnNewFunnelData(prevTouch[index]);

                CheckTestCompletion();
            }
        }

        /// <summary>
        /// Raw angle handler for the non-CSF mode. A packet is sub-sampled only when triangulation
        /// is on, the last offscreen touch was inside the active area, exactly one touch is seen,
        /// and its edges are inside the aperture and outside every deadzone; other touch packets
        /// clear the sub-sampler. Once SS_SubSample reports a full set, the oldest sample is
        /// validated and triangulated, and its errors raise the draw and funnel maxima.
        /// </summary>
        void OnAnglesData(uint deviceId, ref TimestampedAnglesPacket anglesPacket)
        {
            if(!ShouldTriangulate)
            {
                return;
            }

            if(!isInsideActiveArea) // return if outside the defined screen active area
            {
                return;
            }
            lock (lockObject)
            {
                // A packet with no touch entries does nothing and leaves the sub-sampler as it
                // was.
                if (anglesPacket.aTouch != null && anglesPacket.aTouch.Length > 0)
                {
                    //Only do the sub-sampling and triangulation if only one touch is detected
                    if (anglesPacket.nTouchCount != 1 || !InsideApertures(anglesPacket.nCamera, anglesPacket.aTouch[0].dLeadingEdge, anglesPacket.aTouch[0].dTrailingEdge) || !OutsideDeadzones(anglesPacket.nCamera, anglesPacket.aTouch[0].dLeadingEdge, anglesPacket.aTouch[0].dTrailingEdge))
                    {
                        ClearSubSampler(anglesPacket.nTimestamp, anglesPacket.nCamera);
                        return;
                    }

                    bool subSampleFull = m_SubSampler.SS_SubSample(new double[] { anglesPacket.aTouch[0].dLeadingEdge, anglesPacket.aTouch[0].dTrailingEdge }, anglesPacket.nTimestamp, anglesPacket.nCamera);
                    if (!subSampleFull) // not enough cams are ready for triangulation
                    {
                        return;
                    }

                    SingleTouchSubSampler.sub_sample subsample = m_SubSampler.sample[m_SubSampler.Oldest];

                    //Validate for sub sampled corner cams
                    bool allCamsReportValid = true;
                    // For a camera index above 3, only the validity entry at the newest sample's
                    // numTrueSensorFilled - 1 is checked. For corner cameras, the first
                    // nNumCamInSync entries must all be valid.
                    if (anglesPacket.nCamera > 3)
                    {
                        allCamsReportValid = subsample.valid[m_SubSampler.sample[m_SubSampler.Newest].numTrueSensorFilled - 1];
                    }
                    else
                    {
                        for (uint camInSyncIdx = 0; camInSyncIdx < settings.nNumCamInSync; ++camInSyncIdx)
                        {
                            if (!(subsample.valid[camInSyncIdx]))
                            {
                                allCamsReportValid = false;
                                break;
                            }
                        }
                    }

                    //Even though the oldest/Newest are valid we need to check all others to check if we are still recording from dropped out cameras
                    if (allCamsReportValid)
                    {
                        AnglesPacketTouch[] kAngles = new AnglesPacketTouch[numberOfCameras];
                        for (int camIdx = 0; camIdx < subsample.sensor.Length; camIdx++)
                        {
                            kAngles[camIdx] = new AnglesPacketTouch();
                            kAngles[camIdx].dLeadingEdge = subsample.sensor[camIdx].edges[0];
                            kAngles[camIdx].dTrailingEdge = subsample.sensor[camIdx].edges[1];
                        }

                        PointF[] triPoints;
                        double[] triError;
                        PointF triAverage;
                        // On false, meaning a corner camera had no angles, the previous
                        // triangulation results stay in place.
                        if (CalculateTriangulationPoints(kAngles, out triPoints, out triError, out triAverage))
                        {
                            triangulationPoints = triPoints;
                            averageTriangulationPoint = triAverage;
                            triagulationErrors = triError;
                            // calculate error
                            for (int i = 0; i < triError.Length; i++)
                            {
                                // Every combination error can raise the draw maximum, but the
                                // funnel maximum only rises while a line is selected.
                                if (maxErrorForCurrentDraw < triError[i])
                                {
                                    maxErrorForCurrentDraw = triError[i];
                                }
                                if ((iDrawingLineNumber > -1) && (maxErrorForCurrentFunnel < triError[i]))
                                {
                                    maxErrorForCurrentFunnel = triError[i];
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Both edges must lie strictly inside the aperture, each by more than epsilon: the leading
        /// edge above the leading limit and the trailing edge below the trailing limit.
        /// </summary>
        private bool InsideApertures(int cameraIndex, double leadingEdgeAngle, double trailingEdgeAngle)
        {
            const double epsilon = 0.0000001; // to account for precision errors in atan2
            return (apertureAngles[cameraIndex][0] + epsilon < leadingEdgeAngle) 
                    && (apertureAngles[cameraIndex][1] - epsilon > trailingEdgeAngle);
        }

        /// <summary>
        /// Rejects the touch when either edge falls inside any deadzone range widened by epsilon;
        /// with the flag off, every touch passes.
        /// </summary>
        private bool OutsideDeadzones(int cameraIndex, double leadingEdgeAngle, double trailingEdgeAngle)
        {
            if (settings.bIngoreDeadzoneEdges)
            {
                const double epsilon = 0.0000001; // to account for precision errors in atan2
                for (uint idz = 0; idz < NumDeadzones; ++idz)
                {
                    if ((deadzoneAngles[cameraIndex][idz][0] - epsilon < leadingEdgeAngle) 
                        && (deadzoneAngles[cameraIndex][idz][1] + epsilon > leadingEdgeAngle)) // angles points to deadzone
                    {
                        return false;
                    }
                    if ((deadzoneAngles[cameraIndex][idz][0] - epsilon < trailingEdgeAngle) 
                        && (deadzoneAngles[cameraIndex][idz][1] + epsilon > trailingEdgeAngle)) // angles points to deadzone
                    {
                        return false;
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Feeds an empty sample for this camera and timestamp to the sub-sampler, then resets the
        /// triangulation outputs to the sentinel and zero errors. The error array is cleared in
        /// place, so it must already exist.
        /// </summary>
        private void ClearSubSampler(uint timestamp, uint camera)
        {
            m_SubSampler.SS_SubSample(new double[0], timestamp, camera);
            PointF[] triPoints = new PointF[numberOfCameras];
            for (int i = 0; i < triPoints.Length; i++)
            {
                triPoints[i] = UndefinedTouchPoint;
            }
            triangulationPoints = triPoints;
            averageTriangulationPoint = UndefinedTouchPoint;
            Array.Clear(triagulationErrors, 0, triagulationErrors.Length);
        }

        /// <summary>
        /// Per-point line tracking. Nothing happens until GetDrawingLineNumber selects a line near
        /// whose start the touch lies. Leaving the funnel or failing triangulation fails the line,
        /// a point near the end passes it, and a pen up before the end fails it; each outcome
        /// clears tracking, so the next attempt must start near a line start again.
        /// </summary>
        private void UpdateFunnel(PointF ptfTouchPoint, byte touchStatus, bool triangulationPass = true)
        {
            iDrawingLineNumber = GetDrawingLineNumber(ptfTouchPoint);
            if (iDrawingLineNumber >= 0)
            {
                if (IsPointPassLineTest(ptfTouchPoint, (uint)iDrawingLineNumber) && (triangulationPass != false))
                {
                    if (HasDrawLineFinished(ptfTouchPoint, (uint)iDrawingLineNumber))
                    {
                        UpdateFunnelStatus(iDrawingLineNumber, true);
                        ClearCurrentLineTrackingMembers();
                    }
                    else
                    {
                        if (touchStatus == 3) // penup
                        {
                            UpdateFunnelStatus(iDrawingLineNumber, false);
                            ClearCurrentLineTrackingMembers();
                        }
                    }
                }
                else
                {
                    UpdateFunnelStatus(iDrawingLineNumber, false);
                    ClearCurrentLineTrackingMembers();
                }
            }
        }

        private void ClearCurrentLineTrackingMembers()
        {
            iDrawingLineNumber = -1;
            maxErrorForCurrentFunnel = 0;
        }

        private void UpdateFunnelStatus(int iLineNumber, bool bDrawLinePass)
        {
            // Overwrites any earlier result for this line, so a later failed attempt cancels an
            // earlier pass.
            hasDrawLinePassedForFunnel[iLineNumber] = bDrawLinePass;
            RaiseOnFunnelCompleted(iLineNumber, bDrawLinePass);
        }

        /// <summary>
        /// True only when every line has passed; with zero lines the loop does not run and the
        /// result is true.
        /// </summary>
        public bool IsComplete()
        {
            bool isComplete = true;
            for (uint i = 0; i < NumberOfDrawLines; i++)
            {
                isComplete = isComplete && hasDrawLinePassedForFunnel[i];
            }
            return isComplete;
        }

        /// <summary>
        /// Returns early when no lines are configured; otherwise, once every line has passed, it
        /// captures the screen under lockObject and ends the task as passed.
        /// </summary>
        private void CheckTestCompletion()
        {
            uint noDrawLines = NumberOfDrawLines;

            if (noDrawLines <= 0)
            {
                return;
            }

            bool bComplete = IsComplete();
            if (bComplete)
            {
                lock (lockObject)
                {
                    using (Bitmap capture = OnScreenCapture())
                    {
                        SetComplete(true, capture);
                    }
                }
            }
        }

        /// <summary>
        /// Saves the current screen before unhooking callbacks and restoring cameras, then reports
        /// ABORTED.
        /// </summary>
        public override void Abort()
        {
            Logger.Log(name + "Task - Aborted.");
            SaveDrawScreen();
            ClearCallbacks();

            RestoreCameras();

            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }

        /// <summary>
        /// Undoes whichever mode Execute set up, chosen by the same CSFTriangulation flag: it stops
        /// capture, removes callbacks and restores the saved report modes. Device calls are skipped
        /// when Device is null, but the delegate fields are still detached.
        /// </summary>
        private void ClearCallbacks()
        {
            if (CSFTriangulation)
            {
                if (Device != null)
                {
                    TouchScreenInterop.NW_StopYPacketDataCapture(Device.Id);
                    TouchScreenInterop.NW_RemoveYPacketDataCallback(Device.Id, OnYPacketDataCallback);
                    TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.RM_YPACKET_mode, bOriginalYPacketMode);
                }
                OnYPacketDataCallback -= OnYPacketData;
            }
            else
            {
                if (Device != null)
                {
                    TouchScreenInterop.NW_StopOffscreenDataCapture(Device.Id);

                    TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.RM_OFFSCREEN_mode, bOriginalOffscreenMode);
                    TouchScreenInterop.NW_SetOffscreenMode(Device.Id, (uint)OffscreenTriangulationMode.TM_OFF);
                    TouchScreenInterop.NW_RemoveOffscreenDataCallback(Device.Id, OnOffscreenTouchCallback);

                    TouchScreenInterop.NW_RemoveTimestampedAnglesDataCallback(Device.Id, OnAnglesDataCallback);
                    TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.RM_ANGLES_mode, bOriginalAnglesMode);
                }
                OnAnglesDataCallback -= OnAnglesData;
                OnOffscreenTouchCallback -= OnOffscreenTouchData;
            }
        }

        /// <summary>
        /// Writes back the five saved scope values per camera and applies them in one update; it
        /// needs the oldCamera array that Execute fills.
        /// </summary>
        private void RestoreCameras()
        {
            const uint ALL_ACTIVE_TOUCHES = 0;
            for (uint i = 0; i < numberOfCameras; ++i)
            {
                for (uint j = 0; j < 5; ++j)
                {
                    TouchScreenInterop.NW_SetCamera(this.Device.Id, i, ALL_ACTIVE_TOUCHES, (ScopeType)j, oldCamera[i][j]);
                }
            }
            TouchScreenInterop.NW_UpdateCameras(this.Device.Id);
        }

        /// <summary>
        /// Does nothing when no capture delegate is set or it returns null; otherwise it saves the
        /// bitmap and disposes it.
        /// </summary>
        public void SaveDrawScreen()
        {
            if (OnScreenCapture != null)
            {
                Bitmap bitmap = OnScreenCapture();
                if (bitmap != null)
                {
                    SaveScreenCapture(bitmap);
                    bitmap.Dispose();
                }
            }
        }

        /// <summary>
        /// Saves the bitmap, with test information added by TaskCommon.AddInfoToImage, as a new
        /// JPEG entry named after the task. The passed bitmap is not disposed here; the annotated
        /// image is disposed only when it is a different object. An ObjectDisposedException is
        /// logged and swallowed.
        /// </summary>
        protected void SaveScreenCapture(Bitmap bitmap)
        {
            try
            {
                //Add supplementary info relative to this test to the screenshot...
                Bitmap bmFinal = TaskCommon.AddInfoToImage(bitmap, Context);

                using (bmFinal != bitmap ? bmFinal : null)
                using (Stream imageOutputStream = PackageService.CreateAndIncrement(name, "jpg", "image/jpeg").GetStream())
                {
                    bmFinal.Save(imageOutputStream, ImageFormat.Jpeg);
                }
            }
            catch (ObjectDisposedException oEx)
            {
                Logger.Log("BaseDrawTestTask - {0}.{1} could not be saved. NWZ file already closed.", name, "jpg");
                Logger.Log(oEx.StackTrace);
            }
        }

        /// <summary>
        /// Acts only while the base task reports IsRunning. It unhooks callbacks and restores
        /// cameras before saving the capture, then reports PASSED or FAILED.
        /// </summary>
        public void SetComplete(bool bSuccess, Bitmap bitmap)
        {
            if (IsRunning)
            {
                ClearCallbacks();
                RestoreCameras();
                SaveScreenCapture(bitmap);

                if (bSuccess)
                {
                    RaiseCompletedEvent(TaskResult.PASSED, null);
                }
                else
                {
                    RaiseCompletedEvent(TaskResult.FAILED, null);
                }
            }
        }

        /// <summary>
        /// 0 before settings load or when no lines are configured.
        /// </summary>
        public uint NumberOfDrawLines
        {
            get { return settings.lineRefDrawLines == null ? 0u : (uint) settings.lineRefDrawLines.Length; }
        }

        /// <summary>
        /// Funnel half-width for the start part of a line and the start circle radius, in
        /// millimetres; spec 2 and extensible 0.5 give 2.5.
        /// </summary>
        public float StartAccuracy
        {
            get { return settings.fFunnelSpec + settings.fFunnelExtensible; }
        }

        /// <summary>
        /// Uses fFunnelEndSpec when it is non-zero and otherwise falls back to fFunnelSpec; the
        /// extensible margin is added either way.
        /// </summary>
        public float EndAccuracy
        {
            get
            {
                if (settings.fFunnelEndSpec != 0.0)
                {
                    return settings.fFunnelEndSpec + settings.fFunnelExtensible;
                }
                else
                {
                    return settings.fFunnelSpec + settings.fFunnelExtensible;
                }
            }
        }

        public float EndLength
        {
            get { return settings.fFunnelEndLength; }
        }

        public PointF StartPoint(uint uiLineNumber)
        {
            // Returns (0, 0) when no lines are configured; an out-of-range index throws.
            return settings.lineRefDrawLines == null ? new PointF() : settings.lineRefDrawLines[uiLineNumber].PtStart;
        }

        public PointF EndPoint(uint uiLineNumber)
        {
            return settings.lineRefDrawLines == null ? new PointF() : settings.lineRefDrawLines[uiLineNumber].PtEnd;
        }

        public float EdgeOffset
        {
            get { return settings.fEdgeOffset; }
        }

        public bool ShouldTriangulate
        {
            get { return settings.shouldTriangulate; }
        }

        public bool CSFTriangulation
        {
            get { return settings.bCSFTriangulation; }
        }

        public short DroppedOutCam
        {
            get { return droppedOutCam; }
        }

        /// <summary>
        /// Scales millimetres to pixels by the screen-size ratio and truncates. Example: start X of
        /// 150 mm on a 300 mm, 1920 px wide screen gives 960.
        /// </summary>
        public Point GetLineStartDrawPoint(uint uiLineNumber, Size ScreenSizeInPixel)
        {
            if (settings.lineRefDrawLines == null) return default(Point);

            PointF ptfStart = settings.lineRefDrawLines[uiLineNumber].PtStart;
            return new Point(
                                (int)((ptfStart.X / ScreenWidthInMM) * ScreenSizeInPixel.Width),
                                (int)((ptfStart.Y / ScreenHeightInMM) * ScreenSizeInPixel.Height)
                            );
        }

        public Point GetLineEndDrawPoint(uint uiLineNumber, Size ScreenSizeInPixel)
        {
            if (settings.lineRefDrawLines == null) return default(Point);

            PointF ptfEnd = settings.lineRefDrawLines[uiLineNumber].PtEnd;
            return new Point(
                                (int)((ptfEnd.X / ScreenWidthInMM) * ScreenSizeInPixel.Width),
                                (int)((ptfEnd.Y / ScreenHeightInMM) * ScreenSizeInPixel.Height)
                            );
        }

        /// <summary>
        /// Bounding box, in pixels, of the circle of radius StartAccuracy around the line start;
        /// width and height scale separately, so the shape is an ellipse when the axes scale
        /// differently.
        /// </summary>
        public RectangleF GetLineStartCircleSize(uint uiLineNumber, Size ScreenSizeInPixel)
        {
            if (settings.lineRefDrawLines == null) return default(RectangleF);

            PointF ptfStart = settings.lineRefDrawLines[uiLineNumber].PtStart;
            return new RectangleF(
                                    (float)(((ptfStart.X - StartAccuracy) / ScreenWidthInMM) * ScreenSizeInPixel.Width),
                                    (float)(((ptfStart.Y - StartAccuracy) / ScreenHeightInMM) * ScreenSizeInPixel.Height),
                                    (float)(((StartAccuracy * 2) / ScreenWidthInMM) * ScreenSizeInPixel.Width),
                                    (float)(((StartAccuracy * 2) / ScreenHeightInMM) * ScreenSizeInPixel.Height)
                                );
        }

        /// <summary>
        /// True within 1.1 times StartAccuracy of the start point; for example, a StartAccuracy of
        /// 2.5 accepts touches up to 2.75 mm away.
        /// </summary>
        private Boolean IsStartDrawing(PointF ptPoint, uint uiLineNumber)
        {
            return settings.lineRefDrawLines == null ? false : settings.lineRefDrawLines[uiLineNumber].CalcDistanceFromStartPoint(ptPoint) <= (StartAccuracy * 1.1f);
        }

        /// <summary>
        /// Keeps the current line while one is active. Otherwise it scans every line and, because
        /// the loop does not stop at a match, takes the last one whose start is close enough. It
        /// writes the result into iDrawingLineNumber and returns -1 when nothing matches.
        /// </summary>
        public int GetDrawingLineNumber(PointF ptfTouchPoint)
        {
            if (iDrawingLineNumber < 0)
            {
                for (uint i = 0; i < NumberOfDrawLines; i++)
                {
                    if (IsStartDrawing(ptfTouchPoint, i))
                    {
                        iDrawingLineNumber = (int)i;
                    }
                }
            }
            return iDrawingLineNumber;
        }

        /// <summary>
        /// Compares the perpendicular distance with StartAccuracy before the last fFunnelEndLength
        /// of the line and with EndAccuracy after it. Example: on a 100 mm line with end length 20,
        /// a projection of 70 mm uses the start width and 85 mm the end width.
        /// </summary>
        public Boolean IsPointPassLineTest(PointF ptfTouchPoint, uint uiLineNumber)
        {
            if (settings.lineRefDrawLines != null)
            {
                float distFromLine = settings.lineRefDrawLines[uiLineNumber].CalcDistanceFromLine(ptfTouchPoint);
                float projDistance = settings.lineRefDrawLines[uiLineNumber].CalcProjectionDistanceOnLine(ptfTouchPoint);

                Boolean isStart = (projDistance < (settings.lineRefDrawLines[uiLineNumber].Length() - settings.fFunnelEndLength));
                if (distFromLine <= (isStart ? StartAccuracy : EndAccuracy))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Passes automatically when triangulation is off; otherwise the error must be strictly
        /// below the scaled threshold computed in Execute.
        /// </summary>
        public bool IsTriangulationErrorPass(double triangulationError)
        {
            if (!ShouldTriangulate)
            {
                return true;
            }
            return triangulationError < ErrorThreshold;
        }

        /// <summary>
        /// Only applies in pen mode; otherwise the pair check passes. Points within EndLength of
        /// any screen edge get twice the pair threshold. Example: dPairErrorThreshold 2.5 and
        /// extensible 0.5 give 3.0 inside and 5.5 near the edges.
        /// </summary>
        public bool IsTriangulationErrorPairPass(PointF ptfTouchPoint, double triangulationErrorPair)
        {
            if (!ShouldTriangulate)
            {
                return true;
            }

            bool currentPairTriPass = true;
            if (IsPenMode)
            {
                if ((ptfTouchPoint.X <= EndLength) || (ptfTouchPoint.X >= (ScreenWidthInMM - EndLength)) || (ptfTouchPoint.Y <= EndLength) || (ptfTouchPoint.Y >= (ScreenHeightInMM - EndLength)))
                {
                    currentPairTriPass = triangulationErrorPair < (2.0 * settings.dPairErrorThreshold + settings.fFunnelExtensible);
                }
                else
                {
                    currentPairTriPass = triangulationErrorPair < (settings.dPairErrorThreshold + settings.fFunnelExtensible);
                }
            }

            return currentPairTriPass;
        }

        /// <summary>
        /// Passes when triangulation is off or no single dropped camera is recorded.
        /// </summary>
        public bool NoCameraDroppedOut(short camMask)
        {
            if (!ShouldTriangulate)
            {
                return true;
            }
            return camMask == 0;
        }

        /// <summary>
        /// Calculate triangulation points as long as there are 4 or more touch angles as input
        /// </summary>
        /// <param name="touchAngles">The set of 2D touch angles</param>
        /// <param name="camsMissingMinDistPoint">The triangulation point for the 3 corner cams combination (cam0 missing, cam1 missing, cam2 missing, cam3 missing)</param>
        /// <param name="allCamsMinDistPoint">The triangulation point using all cameras</param>
        /// <returns>True if the triangulation points were calculated; false if a corner camera has no valid angles</returns>
        private bool CalculateTriangulationPoints(AnglesPacketTouch[] touchAngles, out PointF[] camsMissingMinDistPoint, out double[] camsMissingError, out PointF allCamsMinDistPoint)
        {
            // Entries 0 to 3 hold the fit with that corner camera left out. With extra cameras,
            // camera k fills two more slots, paired first with corners 0 and 3, then with corners
            // 1 and 2. With six cameras the arrays have 4 + 4 = 8 entries: camera 4 at 4 and 5,
            // camera 5 at 6 and 7. Extra cameras without positive edges leave their slots at (0,
            // 0) with error 0.
            camsMissingMinDistPoint = null;
            camsMissingError = null;
            allCamsMinDistPoint = UndefinedTouchPoint;

            uint numExtraCamInSyncCollection;
            if (numberOfCameras > NumCornerCameras)
            {
                numExtraCamInSyncCollection = (numberOfCameras - NumCornerCameras) * 2; // 2 dropped out for each new cameras triangulation
                camsMissingMinDistPoint = new PointF[NumCornerCameras + numExtraCamInSyncCollection];
                camsMissingError = new double[NumCornerCameras + numExtraCamInSyncCollection];
            }
            else
            {
                camsMissingMinDistPoint = new PointF[NumCornerCameras];
                camsMissingError = new double[NumCornerCameras];
            }

            LinearFunction[] lines = new LinearFunction[NumCornerCameras];
            for (int camIdx = 0; camIdx < lines.Length; camIdx++)
            {
                // Both edges exactly zero marks a corner camera without data, and the whole
                // calculation is abandoned.
                if (touchAngles[camIdx].dLeadingEdge.CompareTo(0) == 0 && touchAngles[camIdx].dTrailingEdge.CompareTo(0) == 0) // not valid angle points
                {
                    return false;
                }
                lines[camIdx] = ToLinearFunction(touchAngles[camIdx], cameraPositions[camIdx].X, cameraPositions[camIdx].Y);
            }

            // Fits the three remaining corner lines once for each corner left out.
            for (int dropCam = 0; dropCam < lines.Length; dropCam++)
            {
                // remove the linear function that corresponds to the dropped camera
                List<LinearFunction> others = new List<LinearFunction>();
                for (int otherCam = 0; otherCam < lines.Length; otherCam++)
                {
                    if (otherCam != dropCam)
                    {
                        others.Add(lines[otherCam]);
                    }
                }
                double error = 0.0;
                camsMissingMinDistPoint[dropCam] = PointOfMinimumDistance(others.ToArray(), out error);
                camsMissingError[dropCam] = error;
            }

            if (numberOfCameras > NumCornerCameras)
            {
                List<LinearFunction> multiCamLines = new List<LinearFunction>(lines);

                for (uint camMask = NumCornerCameras; camMask < numberOfCameras; ++camMask)
                {
                    // An extra camera counts only when both its edges are positive; it then joins
                    // the all-camera fit as well.
                    if (touchAngles[camMask].dLeadingEdge.CompareTo(0) > 0 && touchAngles[camMask].dTrailingEdge.CompareTo(0) > 0)
                    {
                        LinearFunction newCandidateLine = ToLinearFunction(touchAngles[camMask], cameraPositions[camMask].X, cameraPositions[camMask].Y);
                        multiCamLines.Add(newCandidateLine);
                        for (uint cornerCam = 0; cornerCam < NumCornerCameras / 2; ++cornerCam) // only cameras from points closer than a corner will potentially drop
                        {
                            List<LinearFunction> dropCamLines = new List<LinearFunction>();                                                                                                
                            dropCamLines.Add(newCandidateLine);
                            if (cornerCam == 0)
                            {
                                dropCamLines.Add(lines[0]);
                                dropCamLines.Add(lines[3]);
                            }
                            else if (cornerCam == 1)
                            {
                                dropCamLines.Add(lines[1]);
                                dropCamLines.Add(lines[2]);
                            }
                            double error = 0.0;
                            camsMissingMinDistPoint[camMask + (camMask - NumCornerCameras) + cornerCam] = PointOfMinimumDistance(dropCamLines.ToArray(), out error);
                            camsMissingError[camMask + (camMask - NumCornerCameras) + cornerCam] = error;
                        }
                    }                                        
                }
                double allCamsError = 0.0;
                allCamsMinDistPoint = PointOfMinimumDistance(multiCamLines.ToArray(), out allCamsError);
            }
            else // if no deep cams are valid use the corners
            {
                double allCamsError = 0.0;
                allCamsMinDistPoint = PointOfMinimumDistance(lines, out allCamsError);
            }

            return true;
        }

        /// <summary>
        /// Line through the camera position at the mean of the two edge angles: the slope is
        /// tan(angle) and the offset is y - slope * x. Example: angle pi/4 from a camera at (0, 0)
        /// gives y = x.
        /// </summary>
        private LinearFunction ToLinearFunction(AnglesPacketTouch angles, double x, double y)
        {
            double angle = (angles.dLeadingEdge + angles.dTrailingEdge) * 0.5;
            return new LinearFunction(Math.Tan(angle), y - Math.Tan(angle) * x);
        }

        private PointF TriangulateFunctions(LinearFunction firstLine, LinearFunction secondLine)
        {
            PointF pointOfIntersection = firstLine.Intersect(secondLine);
            if (Single.IsNaN(pointOfIntersection.X) || Single.IsNaN(pointOfIntersection.Y) || Single.IsInfinity(pointOfIntersection.X) || Single.IsInfinity(pointOfIntersection.Y))
            {
                return UndefinedTouchPoint;
            }
            return pointOfIntersection;
        }

        /// <summary>
        /// Least-squares point minimising the sum of squared perpendicular distances to the lines y
        /// = m x + b. Setting both partial derivatives to zero gives A x + B y + C = 0 and B x + D
        /// y + E = 0 from the loop sums, and these are solved as two lines and intersected. error
        /// is the RMS perpendicular distance. Example: y = x and y = -x + 2 give A 1, B 0, C -1, D
        /// 1, E -1, so the point is (1, 1) with error 0.
        /// </summary>
        private PointF PointOfMinimumDistance(LinearFunction[] lines, out double error)
        {
            PointF result = new PointF();

            const double epsilon = 8.881784197001251E-16;

            double A = 0, B = 0, C = 0, D = 0, E = 0;
            foreach (LinearFunction linearFunc in lines)
            {
                double cotanS2 = (linearFunc.Slope * linearFunc.Slope);
                double sinS2PlusOne = 1.0 / (cotanS2 + 1);
                double cosSTimesSineS = linearFunc.Slope * sinS2PlusOne;
                A = A + (cotanS2 * sinS2PlusOne);
                B = B - cosSTimesSineS;
                C = C + cosSTimesSineS * linearFunc.Offset;
                D = D + sinS2PlusOne;
                E = E - linearFunc.Offset * sinS2PlusOne;
            }
            // With B near zero, the first equation gives x directly and the second then gives y.
            if (Math.Abs(B) < epsilon)
            {
                result.X = (float)(-C / A);
                double slopeC = -B / D;
                double offsetC = -E / D;
                result.Y = (float)(slopeC * result.X + offsetC);

            }
            else
            {
                double slopeA = -A / B;
                double offsetA = -C / B;
                double slopeC = -B / D;
                double offsetC = -E / D;
                double slopeDiff = slopeC - slopeA;
                if (Math.Abs(slopeDiff) < epsilon) // if the slope is basically zero, something in the input data was bad
                {
                    // Parallel equation lines give the point (-1000, -1000), which is returned as
                    // it is and enters the error sum.
                    result.X = -1000;
                    result.Y = -1000;
                }
                else
                {
                    result.X = (float)((offsetA - offsetC) / slopeDiff);
                    result.Y = (float)(slopeA * result.X + offsetA);
                }
            }

            error = 0.0;
            foreach (LinearFunction linearFunc in lines)
            {
                error += ((-linearFunc.Slope * result.X + result.Y - linearFunc.Offset) * (-linearFunc.Slope * result.X + result.Y - linearFunc.Offset)) / (linearFunc.Slope * linearFunc.Slope + 1);
            }

            error = Math.Sqrt(error / lines.Length);

            // NaN or infinite coordinates return UndefinedTouchPoint, while error is still set.
            if (float.IsNaN(result.X) || float.IsInfinity(result.X) || float.IsNaN(result.Y) || float.IsInfinity(result.Y))
            {
                return UndefinedTouchPoint;
            }

            return result;
        }
        

        #region triangulation

        /// <summary>
        /// Finished when the projection along the line is within fEdgeOffset of the end. Example: a
        /// 100 mm line with offset 5 finishes once the projection exceeds 95 mm; a projection
        /// beyond the end also counts, because the difference goes negative.
        /// </summary>
        public Boolean HasDrawLineFinished(PointF ptfTouchPoint, uint uiLineNumber)
        {
            if (settings.lineRefDrawLines != null)
            {
                float lineLength = settings.lineRefDrawLines[uiLineNumber].Length();
                float projDistFromStart = settings.lineRefDrawLines[uiLineNumber].CalcProjectionDistanceOnLine(ptfTouchPoint);
                if ((lineLength - projDistFromStart) < settings.fEdgeOffset)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses nActiveAreaX when it is configured; otherwise it asks the device on each read, and
        /// Execute caches the result.
        /// </summary>
        public ushort ScreenWidthInMM
        {
            get
            {
                ushort screenWidthInMM;
                if (settings.nActiveAreaX == 0)
                {
                    TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.RESN_ScreenSettings, ChildNode.SS_ScreenWidthInMM, out screenWidthInMM);
                }
                else
                {
                    screenWidthInMM = settings.nActiveAreaX;
                }
                return screenWidthInMM;
            }
        }
        public ushort ScreenHeightInMM
        {
            get
            {
                ushort screenHeightInMM;
                // Same rule as the width: nActiveAreaY when it is non-zero, otherwise the device
                // setting.
                if (settings.nActiveAreaY == 0)
                {
                    TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.RESN_ScreenSettings, ChildNode.SS_ScreenHeightInMM, out screenHeightInMM);
                }
                else
                {
                    screenHeightInMM = settings.nActiveAreaY;
                }
                return screenHeightInMM;
            }
        }

        public double ErrorThreshold
        {
            get { return errorThreshold;  }
        }

        public double PairErrorThreshold
        {
            get { return settings.dPairErrorThreshold; }
        }

        /// <summary>
        /// Queries the device's operation mode on every read, which includes every YPacket.
        /// </summary>
        public bool IsPenMode
        {
            get 
            {
                byte ucOperationMode;
                TouchScreenInterop.NW_GetSetting8(Device.Id, false, ParentNode.RESN_OperationModeSet, ChildNode.ON_OperationMode, out ucOperationMode);
                return ucOperationMode == (uint) OperationMode.OM_PEN_MODE;
            }
        }

        public bool CurrentTriangulationPass
        {
            get { return currentTriangulationPass; }
        }

        public bool CurrentTriangulationPassPair
        {
            get { return currentTriangulationPassPair; }
        }

        public bool CamDroppedOutTestPass
        {
            get { return camDroppedOutTestPass; }
        }

        #endregion triangulation

        /// <summary>
        /// The defaults set here are what TaskCommon.UpdateSettingsFromFile receives, and the
        /// struct it returns replaces settings.
        /// </summary>
        private void UpdateSettings()
        {
            // Default Values.
            settings = new BaseDrawTestSettings();
            settings.nApertureOffset = 1;
            settings.shouldTriangulate = true;
            settings.bCSFTriangulation = true;
            settings.bUseAvgError = false;
            settings.bFullErrorInfo = false;
            settings.dPairErrorThreshold = 2.5;

            settings = (BaseDrawTestSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, Logger, name);
        }

        /// <summary>
        /// Supplies the bitmap that is saved on completion and by SaveDrawScreen.
        /// </summary>
        public Func<Bitmap> OnScreenCapture { get; set; }
    }
}
