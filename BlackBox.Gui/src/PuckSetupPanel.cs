/*
 * Drives the screen for a puck or stylus setup run. It reads per-camera aperture and deadzone
 * settings from the device, draws feedback into an off-screen bitmap (sample grids, per-camera
 * angle fans, detected edges and a direction arrow), and copies that bitmap to the panel on paint.
 * Assigning Task wires everything up: it tears down the previous task, registers a native progress
 * callback, restarts the native setup, builds the buffer and screen data, creates a
 * PuckSetupHandler and subscribes to R packets. Each packet goes through the handler and then the
 * native setup process, and the returned status drives repainting and, on Complete or Error,
 * finishing the task. The bitmap is shared with the task as its screen capture and serves as the
 * lock for finishing, saving or cancelling.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using BlackBox.Core;
using BlackBox.Core.Tasks;
using Durian.Interop.PuckSetup;
using Durian.Interop.TouchScreen;

namespace BlackBox.Gui
{
    /// <summary>
    /// Panel implementation of Ui that owns PuckSetupTask instances; all drawing goes to gOff and
    /// reaches the screen only through OnPaint.
    /// </summary>
    internal class PuckSetupPanel : AbstractPanel, Ui
    {
        /// <summary>
        /// Current task, always treated as a PuckSetupTask; null means no run is active and drawing
        /// is skipped.
        /// </summary>
        ITask task;

        #region Setup Variables
        /// <summary>
        /// Substitute bottom bound in device units used when all cameras sit on nearly the same Y
        /// (spread under 10), so the Y mapping never divides by a near-zero range.
        /// </summary>
        const float fDefaultHeight = 300;
        /// <summary>
        /// Fan radius as a fraction of panel height; at a height of 1000 px each fan has a 150 px
        /// radius.
        /// </summary>
        const float fAngleRadiusRatio = 0.15f;

        /// <summary>
        /// Camera count read from the device; it sizes every per-camera array below.
        /// </summary>
        uint uNumCameras;

		/// <summary>
		/// Allocated and cleared in InitialiseScreenData, then set to refer to the same array as
		/// fCamPos.
		/// </summary>
		float[,] fDefCamPos;

        /// <summary>
        /// Per-camera coefficient table (seven per camera) taken from the task and handed to the
        /// handler.
        /// </summary>
        float[,] fCamCoeffs;
        /// <summary>
        /// Per-camera [x, y, r] from the task settings, in device units; x and y are mapped to
        /// pixels with the min/max bounds below.
        /// </summary>
        float[,] fCamPos;
        
        /// <summary>
        /// Per-camera aperture range as [low, high] raw pixel indices, kept low-to-high even for
        /// reflected cameras.
        /// </summary>
        ushort[,] usApert;
        /// <summary>
        /// Per-camera deadzones as [camera, zone 0..2, start/end] raw pixel indices; a zone with a
        /// zero bound is ignored when drawing edges.
        /// </summary>
        ushort[,,] usDeadzones;

        /// <summary>
        /// Bounding box of all camera positions; a device point p maps to pixel Width * (p.x -
        /// fXMin) / (fXMax - fXMin), and likewise for Y with Height.
        /// </summary>
        float fXMin;
        float fXMax;
        float fYMin;
        float fYMax;
        #endregion
        #region Variables
        /// <summary>
        /// Background colour used to clear the off-screen bitmap.
        /// </summary>
        readonly Color formColor = Color.FromArgb(240, 240, 240);
        /// <summary>
        /// Off-screen buffer matching the panel size, recreated on resize and on each task
        /// assignment; it is also returned as the task's screen capture and used as a lock object.
        /// </summary>
        Bitmap offScreenImg;
        /// <summary>
        /// Graphics bound to offScreenImg; it is disposed and replaced together with the bitmap.
        /// </summary>
        Graphics gOff;
        #endregion
        #region PuckSetup Variables
        /// <summary>
        /// Status returned by the latest native setup call; once it is Complete or Error, incoming
        /// packets are ignored.
        /// </summary>
        PUCK_MSG_CODE cStatus;
        /// <summary>
        /// Status before the latest native call.
        /// </summary>
        PUCK_MSG_CODE pStatus;

        Label labelInstructions;
        Label statusInstructions;
        /// <summary>
        /// Progress scale 0..10000, fed directly by the native notification callback.
        /// </summary>
        ProgressBar progressBar;

        /// <summary>
        /// Stored in a field so the delegate handed to native code stays referenced while the
        /// native side can still call it.
        /// </summary>
        NWPuckSetupNotification callback;

        Label labelDirectionStartPoint;
        Label labelDirectionEndPoint;

        // Puck Setup Calculation
        PuckSetupHandler handler;
        #endregion

        /// <summary>
        /// Multicast delegate registered with the touch-screen interop; OnRPacketData is added to
        /// it when a task is assigned.
        /// </summary>
        public RPacketDataCallback OnRPacketDataCallback;

        /// <summary>
        /// Unregisters the packet callback natively first, using the same delegate value that was
        /// registered, and only then removes OnRPacketData from it, so the native removal matches
        /// the earlier add.
        /// </summary>
        void ClearCallbacks(PuckSetupTask recordTask)
        {
            TouchScreenInterop.NW_RemoveRPacketDataCallback(recordTask.Device.Id, OnRPacketDataCallback);

            OnRPacketDataCallback -= OnRPacketData;
        }

        /// <summary>
        /// Builds the child controls once; their text and positions are set later by the Task
        /// setter, DrawControls and the notification callback.
        /// </summary>
        public PuckSetupPanel()
        {
			// HideInfoPanel comes from AbstractPanel.
			HideInfoPanel = true;
            Dock = DockStyle.Fill;
            // Set because the panel repaints on every packet.
            DoubleBuffered = true;
            labelInstructions = new Label();
            labelInstructions.Size = labelInstructions.PreferredSize;
            labelInstructions.BackColor = Color.Transparent;
            Controls.Add(labelInstructions);

            statusInstructions = new Label();
            statusInstructions.Font = new Font("Arial", 20);
            statusInstructions.Text = LanguageManager.Instance.GetText("PuckSetupIndicator");
            statusInstructions.Size = statusInstructions.PreferredSize;
            statusInstructions.BackColor = Color.Transparent;
            Controls.Add(statusInstructions);

            progressBar = new ProgressBar();
            progressBar.Width = 400;
            progressBar.Height = 30;
            progressBar.Maximum = 10000;            // 10000/100 = 100%
            progressBar.Minimum = 0;
            Controls.Add(progressBar);

            labelDirectionStartPoint = new Label();
            labelDirectionStartPoint.Font = new Font("Arial", 20);
            labelDirectionStartPoint.ForeColor = Color.Blue;
            labelDirectionStartPoint.BackColor = Color.Transparent;
            Controls.Add(labelDirectionStartPoint);

            labelDirectionEndPoint = new Label();
            labelDirectionEndPoint.Font = new Font("Arial", 20);
            labelDirectionEndPoint.ForeColor = Color.Blue;
            labelDirectionEndPoint.BackColor = Color.Transparent;
            Controls.Add(labelDirectionEndPoint);
        }

        /// <summary>
        /// Tells the host which task type this panel handles.
        /// </summary>
        public Type OwnedTaskType
        {
            get { return typeof(PuckSetupTask); }
        }

        public ITask Task
        {
            get { return task; }

            // Setting a new task, or null, first tears down the old one, then fully rebuilds the
            // state for the new one; with null only the teardown and the notification registration
            // happen.
            set
            {
                // Reset instance
				if (task != null)
				{
					// The old task's screen is saved before its capture hook is removed, so the
					// save still sees the current bitmap.
					var recordTask = task as PuckSetupTask;

                    ClearCallbacks(recordTask);

					recordTask.SaveDrawScreen();

					recordTask.OnScreenCapture = null;

					task.Completing -= OnComplete;
				}

                // Completing is subscribed right away so a task that completes during the setup
                // below still runs OnComplete.
                task = value;
                if (task != null)
                    task.Completing += OnComplete;
                
                // A fresh notification delegate is registered on every assignment, even when value
                // is null.
                callback = new NWPuckSetupNotification(PuckSetupNotificationCallback);
                PuckSetupInterop.NWPuckSetup_SetNotificationCallback(callback);

                if (task != null)
                {
                    var recordTask = task as PuckSetupTask;

                    // A bPuckMode of 1 selects puck instructions; any other value selects stylus
                    // instructions. Missing language text leaves the previous label text in place.
                    if (recordTask.settings.bPuckMode == 1)
                    {
                        // Interacts with 'C' packet
                        var setupMessage = LanguageManager.Instance.GetText("PuckSetupInstruction");
                        if (!String.IsNullOrEmpty(setupMessage))
                        {
                            labelInstructions.Text = setupMessage;
                        }
                    }
                    else
                    {
                        // Doesn't interact with 'C' packet
                        var setupMessage = LanguageManager.Instance.GetText("StylusAdjustInstruction");
                        if (!String.IsNullOrEmpty(setupMessage))
                        {
                            labelInstructions.Text = setupMessage;
                        }
                    }
                    // Resized after the text changes so the label fits it; DrawControls later
                    // re-centres it.
                    labelInstructions.Size = labelInstructions.PreferredSize;

                    // Uses the last processed packet as well, to keep the screen consistent
                    pStatus = cStatus;
                    // Restarts the native setup for this device and keeps its first status, so
                    // OnRPacketData can tell whether the run has already ended.
                    cStatus = PuckSetupInterop.NWPuckSetup_Restart(recordTask.Device.Id);

                    // Setup offScreenImg
                    if (gOff != null) gOff.Dispose();
                    if (offScreenImg != null) offScreenImg.Dispose();
                    offScreenImg = new Bitmap(Width, Height);
                    gOff = Graphics.FromImage(offScreenImg);
                    // This brush is not disposed here.
                    gOff.FillRectangle(new SolidBrush(formColor), 0, 0, offScreenImg.Width, offScreenImg.Height);

                    // The lambda reads the field when it is called, so the task always gets
                    // whichever bitmap is current, including after a resize.
                    recordTask.OnScreenCapture = () => offScreenImg;

                    // Must run before the handler is built, because the handler receives the
                    // camera, aperture and deadzone arrays filled here.
                    InitialiseScreenData(recordTask);

                    // Drawing the fans in advanced mode needs this handler to turn raw pixels into
                    // angles, so it is created before any drawing.
                    handler = new PuckSetupHandler(recordTask.settings, uNumCameras, fCamPos, fCamCoeffs, usApert, usDeadzones);

                    DrawControls();

                    DrawGrids(recordTask);

                    DrawCameraFans(recordTask);

                    DrawDirectionIndicator(recordTask);
                    
                    // The packet callback is subscribed last, so no packet arrives before the
                    // buffer, screen data and handler exist.
                    OnRPacketDataCallback += OnRPacketData;
                    TouchScreenInterop.NW_AddRPacketDataCallback(recordTask.Device.Id, OnRPacketDataCallback);
                }
            }
        }

        /****************************************************************************
         * Internal functions for initialisation
         ****************************************************************************/

        void InitialiseScreenData(PuckSetupTask recordTask)
        {
            // Reads device geometry and settings into the panel fields and recomputes the camera
            // bounding box; it is called on each task assignment and by ClearDraw.
            uNumCameras = recordTask.Device.NumCameras;

            // Reading from Hardware
            ushort usTotalPixels;
            // Pixel count per camera; reflected aperture indices are mirrored against it.
            TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, ParentNode.TouchProcessing, ChildNode.Nc_PixelsPerCamera, out usTotalPixels);

            ushort ucApertTopLeft;
            ushort ucApertBottomRight;

            ushort usBottomRightOfScreen = usTotalPixels;
            // Bounds start inverted so the first camera always replaces them.
            fXMin = float.MaxValue;
            fXMax = float.MinValue;
            fYMin = float.MaxValue;
            fYMax = float.MinValue;

            fCamCoeffs = new float[uNumCameras, 7];
            fCamCoeffs = recordTask.fCamCoeffs;

            fCamPos = new float[uNumCameras, 3];
            Array.Clear(fCamPos, 0, fCamPos.Length);

            fDefCamPos = new float[uNumCameras, 3];
            Array.Clear(fDefCamPos, 0, fDefCamPos.Length);

            usApert = new ushort[uNumCameras, 2];

            usDeadzones = new ushort[uNumCameras, 3, 2];

            // Copies each camera's position and grows the bounding box to include it.
            for (uint i = 0; i < uNumCameras; i++)
            {
                fCamPos[i, 0] = recordTask.settings.fCamX[i];
                fCamPos[i, 1] = recordTask.settings.fCamY[i];
                fCamPos[i, 2] = recordTask.settings.fCamR[i];

                if (fXMin > recordTask.settings.fCamX[i])    fXMin = recordTask.settings.fCamX[i];
                if (fXMax < recordTask.settings.fCamX[i])    fXMax = recordTask.settings.fCamX[i];

                if (fYMin > recordTask.settings.fCamY[i])    fYMin = recordTask.settings.fCamY[i];
                if (fYMax < recordTask.settings.fCamY[i])    fYMax = recordTask.settings.fCamY[i];
                
                // A value of 1 means this camera's pixel order is reversed.
                byte ucReflected;

                // Get Apert index
                TouchScreenInterop.NW_GetSetting8(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.CameraReflection, out ucReflected);
                
                TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.CameraApertureIdxTopLeft, out ucApertTopLeft);
                // For a reflected camera the top-left index is mirrored and becomes the high
                // bound. With 1024 pixels, top-left 100 and bottom-right 900, the range becomes
                // [1023-900, 1023-100] = [123, 923], so usApert stays low-to-high.
                if (ucReflected == 1)
                {
                    usApert[i, 1] = (ushort)(usBottomRightOfScreen - 1 - ucApertTopLeft);
                }
                else
                {
                    usApert[i, 0] = ucApertTopLeft;
                }
                
                TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.CameraApertureIdxBottomRight, out ucApertBottomRight);
                if (ucReflected == 1)
                {
                    usApert[i, 0] = (ushort)(usBottomRightOfScreen - 1 - ucApertBottomRight);
                }
                else
                {
                    usApert[i, 1] = ucApertBottomRight;
                }

                // Get Deadzone
                TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.CameraDeadzone10, out usDeadzones[i, 0, 0]);
                TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.CameraDeadzone11, out usDeadzones[i, 0, 1]);

                TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.CameraDeadzone20, out usDeadzones[i, 1, 0]);
                TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.CameraDeadzone21, out usDeadzones[i, 1, 1]);

                TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.CameraDeadzone30, out usDeadzones[i, 2, 0]);
                TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.CameraDeadzone31, out usDeadzones[i, 2, 1]);
            }

            // After this assignment fDefCamPos and fCamPos refer to the same array.
            fDefCamPos = fCamPos;
            // If all cameras have Y values within 10 units of each other, only fYMax is replaced
            // with 300 and fYMin is kept, giving the Y mapping a usable range.
            if (fYMax - fYMin < 10)
                fYMax = fDefaultHeight;
        }

        /// <summary>
        /// Runs on the UI thread through InvokeAsyncIfRequired. It detaches callbacks and the
        /// capture hook without saving the screen, then hides the panel; task itself is kept.
        /// </summary>
        void OnComplete(ITask sender, TaskEventArgs args)
        {
            this.InvokeAsyncIfRequired(() =>
            {
                if (task != null)
                {
                    var recordTask = task as PuckSetupTask;

                    ClearCallbacks(recordTask);

                    recordTask.OnScreenCapture = null;

                    task.Completing -= OnComplete;
                }

				Hide();
			});
        }

        /****************************************************************************
         * Internal Functions for Drawing
         ****************************************************************************/
        
        void ClearDraw()
        {
            if (task != null)
            {
                var recordTask = task as PuckSetupTask;

                InitialiseScreenData(recordTask);

                DrawGrids(recordTask);

                DrawCameraFans(recordTask);
                
                DrawDirectionIndicator(recordTask);
            }
        }

        /***************************************
         * Drawing Functions
         ***************************************/

        void DrawCameraFans(PuckSetupTask recordTask)
        {
            int radius = (int)(fAngleRadiusRatio * Height);

            for (byte i = 0; i < uNumCameras; i++)
            {
                // Maps device coordinates to pixels; for cameras spanning x 0..500 on a 1000 px
                // wide panel, a camera at x 250 lands at 500.
                int xPos = (int)(Width * (   fCamPos[i, 0] - fXMin) / (fXMax - fXMin) );
                int yPos = (int)(Height * (   fCamPos[i, 1] - fYMin) / (fYMax - fYMin) );

                // Outside advanced mode, positions within 10% of an edge snap onto that edge, so
                // the start-angle choice below can recognise corners and edges.
                if (recordTask.settings.bAdvancedMode != (int)PuckSetupMode.Advanced)
                {
                    // Quickfix so that the fan will not be covered by panel controls
                    if (Math.Abs(xPos) < Width * 0.1)
                        xPos = 0;
                    if (Math.Abs(xPos) > Width * 0.9)
                        xPos = Width;
                    if (Math.Abs(yPos) < Height * 0.1 )
                        yPos = 0;
                    if (Math.Abs(yPos) > Height * 0.9)
                        yPos = Height;
                }

                Rectangle pieBound = new Rectangle(xPos - radius, yPos - radius, radius * 2, radius * 2);
                
                if (recordTask.settings.bAdvancedMode == (int)PuckSetupMode.Advanced)
                {
                    // Advanced mode splits the aperture evenly in raw pixels: with an aperture of
                    // 100..900 and 8 bins, each bin spans 100 pixels, so bin 0 covers 100..200.
                    float rawStepPerBin = (float)(usApert[i, 1] - usApert[i, 0]) / recordTask.settings.uNumOfAngleBin;

                    for (byte j = 0; j < recordTask.settings.uNumOfAngleBin; j++)
                    {
                        var rawSignal = usApert[i, 0] + rawStepPerBin * j;

                        // The handler returns radians, while GDI+ pie angles are in degrees
                        // measured clockwise from the positive x axis.
                        float fCurrent = (float)(handler.ConvertRawMeasToAngles(i, rawSignal) * 180.0 / Math.PI);

                        rawSignal = usApert[i, 0] + rawStepPerBin * (j + 1);

                        float fNext = (float)(handler.ConvertRawMeasToAngles(i, rawSignal) * 180.0 / Math.PI);

                        gOff.DrawPie(Pens.Black, pieBound, fCurrent, fNext - fCurrent);
                        
                        if (PuckSetupInterop.NWPuckSetup_GetCameraSampleCount(i, j) >= recordTask.settings.uMinEdgesPerBin)
                        {
                            using (SolidBrush fill = new SolidBrush(Color.FromArgb(80, EdgesColourMap(i))))
                                gOff.FillPie(fill, pieBound, fCurrent, fNext - fCurrent);
                        }
                    }
                }
                else
                {
                    // A camera that is on neither a corner nor an edge keeps the start angle 0.
                    float startAngle = 0;

                    // Each start angle points the 90-degree fan into the screen. In GDI+ degrees
                    // run clockwise, so the top-left corner covers 0..90 (right to down) and the
                    // top-right corner covers 90..180 (down to left).
                    if (xPos == 0 && yPos == 0)                             startAngle = 0;
                    else if (xPos == Width && yPos == 0)                    startAngle = 90;
                    else if (xPos == Width && yPos == Height)               startAngle = 180;
                    else if (xPos == 0 && yPos == Height)                   startAngle = 270;

                    else if (yPos == 0 && (xPos > 0 && xPos < Width))       startAngle = 45;
                    else if (xPos == Width && (yPos > 0 && yPos < Height))  startAngle = 135;
                    else if (yPos == Height && (xPos > 0 && xPos < Width))  startAngle = 225;
                    else if (xPos == 0 && (yPos > 0 && yPos < Height))      startAngle = 315;

                    // Arithmetic to retain clockwise order
                    float angleWidth = 90.0f / recordTask.settings.uNumOfAngleBin;

                    // A reflected camera runs its bins in the opposite direction. It starts at the
                    // far end of the quarter and steps back before each bin. From the top-left
                    // corner with 6 bins of 15 degrees, bin 0 covers 75..90 and bin 5 covers
                    // 0..15, while an unreflected camera has bin 0 at 0..15.
                    bool reflected = false;

                    TouchScreenInterop.NW_IsReversed(recordTask.Device.Id, i, ref reflected);

                    if (reflected)
                    {
                        // Does NOT match Processing mode
                        startAngle = startAngle + 90;
                    }

                    for (byte j = 0; j < recordTask.settings.uNumOfAngleBin; j++)
                    {
                        if (reflected)
                        {
                            startAngle = startAngle - angleWidth;
                        }
                        else
                        {
                            // Does match Processing mode
                            if (j > 0)
                            {
                                startAngle = startAngle + angleWidth;
                            }

                        }

                        gOff.DrawPie(Pens.Black, pieBound, startAngle, angleWidth);

                        if (PuckSetupInterop.NWPuckSetup_GetCameraSampleCount(i, j) >= recordTask.settings.uMinEdgesPerBin)
                        {
                            using (SolidBrush fill = new SolidBrush(Color.FromArgb(80, EdgesColourMap(i))))
                                gOff.FillPie(fill, pieBound, startAngle, angleWidth);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Centres the instruction label at 20% of the height and the status label in the middle,
        /// and places the progress bar 20 px below the instructions.
        /// </summary>
        void DrawControls()
        {
            labelInstructions.Size = labelInstructions.PreferredSize;
            labelInstructions.Location = new Point((int)((Size.Width - labelInstructions.Size.Width) * 0.5), (int)(Size.Height * 0.2));

            statusInstructions.Size = statusInstructions.PreferredSize;
            statusInstructions.Location = new Point((int)((Size.Width - statusInstructions.Size.Width) * 0.5), (int)((Size.Height - statusInstructions.Size.Height) * 0.5));

            progressBar.Size = progressBar.PreferredSize;
            progressBar.Location = new Point((int)((Size.Width - progressBar.Width) * 0.5), labelInstructions.Location.Y + labelInstructions.Height + 20);
        }

        /// <summary>
        /// Draws the rows x columns sample grid. Integer division leaves any leftover pixels at the
        /// right and bottom uncovered: a 1000 px width with 6 columns gives 166 px cells covering
        /// 996 px.
        /// </summary>
        void DrawGrids(PuckSetupTask recordTask)
        {
            int stepX = Width / recordTask.settings.uNumOfColBin;
            int stepY = Height / recordTask.settings.uNumOfRowBin;

            ushort usSamplesInGrids = 0;

            for (byte i = 0; i < recordTask.settings.uNumOfRowBin; i++)
            {
                for (byte j = 0; j < recordTask.settings.uNumOfColBin; j++)
                {
                    using (var gridPen = new Pen(Color.Black))
                        gOff.DrawRectangle(gridPen, new Rectangle(j * stepX, i * stepY, stepX, stepY));

                    usSamplesInGrids = PuckSetupInterop.NWPuckSetup_GetScreenSampleCount(i, j);

                    // Grids along the boundaries must be marked, at least one sample grid is required for touch calculation
                    if (usSamplesInGrids >= recordTask.settings.uMinSamplesPerGrid ||
                        ((i == 0 || i == recordTask.settings.uNumOfRowBin - 1) && (j == 0 || j == recordTask.settings.uNumOfColBin - 1)))
                    {
                        using (var gridBrush = new SolidBrush(Color.FromArgb(100, Color.Green)))
                            gOff.FillRectangle(gridBrush, new Rectangle(j * stepX, i * stepY, stepX, stepY));
                    }

                    // True for every cell except the four corners, so in advanced mode each
                    // non-corner cell shows its sample count.
                    if (!(i == 0 || i == recordTask.settings.uNumOfRowBin - 1) || !(j == 0 || j == recordTask.settings.uNumOfColBin - 1))
                    {
                        if (recordTask.settings.bAdvancedMode == (int)PuckSetupMode.Advanced)
                        {
                            // Grid labeling
                            using (var labelFont = new Font("Arial", 20))
                            using (var labelBrush = new SolidBrush(Color.Black))
                                gOff.DrawString(usSamplesInGrids.ToString(), labelFont, labelBrush, (j + .5f) * stepX, (i + .5f) * stepY);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// In advanced mode, draws a ray for every stored raw edge of each camera, then draws the
        /// estimated touch circle. Edges are used up here: each one is zeroed after drawing and the
        /// handler is reset, so an edge appears only in the next painted frame.
        /// </summary>
        void DrawCurrentEdges(PuckSetupTask recordTask)
        {
            PointF pt1 = new PointF();
            PointF pt2 = new PointF();

            for (uint i = 0; i < uNumCameras; i++)
            {
                if (recordTask.settings.bAdvancedMode == (int)PuckSetupMode.Advanced)
                {
                    for (uint j = 0; j < handler.NumberOfEdges[i] && recordTask.settings.bAdvancedMode == (int)PuckSetupMode.Advanced; j++)
                    {
                        for (uint k = 0; k < handler.RawEdges.GetLength(2); k++)
                        {
                            // A zero entry means an empty slot.
                            if (handler.RawEdges[i, j, k] > 1e-10)
                            {
                                Pen currentEdgePen = new Pen(EdgesColourMap(0));

                                float angleFromScreenCenter = (float)handler.ConvertRawMeasToAngles(i, handler.RawEdges[i, j, k]);

                                // The ray starts at the camera's pixel position and runs
                                // dScreenDiameter device units along the edge angle, then both
                                // ends are mapped to pixels the same way.
                                pt1.X = (float)(Width * (fCamPos[i, 0] - fXMin) / (fXMax - fXMin));
                                pt1.Y = (float)(Height * (fCamPos[i, 1] - fYMin) / (fYMax - fYMin));

                                pt2.X = (float)(fCamPos[i, 0] + recordTask.settings.dScreenDiameter * Math.Cos(angleFromScreenCenter));
                                pt2.Y = (float)(fCamPos[i, 1] + recordTask.settings.dScreenDiameter * Math.Sin(angleFromScreenCenter));
                                
                                pt2.X = (float)(Width * (pt2.X - fXMin) / (fXMax - fXMin));
                                pt2.Y = (float)(Height * (pt2.Y - fYMin) / (fYMax - fYMin));

                                currentEdgePen.Color = EdgesColourMap(i);

                                // The ray is dashed if the edge falls inside a deadzone whose
                                // bounds are both non-zero (with a 0.001 tolerance), or at or
                                // beyond either aperture bound.
                                for (uint l = 0; l < usDeadzones.GetLength(1); l++)
                                {
                                    if (usDeadzones[i, l, 0] > 1e-10 && usDeadzones[i, l, 1] > 1e-10 && 
                                        handler.RawEdges[i, j, k] > usDeadzones[i, l, 0] - .001 && handler.RawEdges[i, j, k] < usDeadzones[i, l, 1] +.001)
                                    {
                                        currentEdgePen.DashPattern = new float[] { 25, 10, 25, 10 };
                                        break;
                                    }
                                }

                                if (handler.RawEdges[i, j, k] < usApert[i, 0] + .001)
                                {
                                    currentEdgePen.DashPattern = new float[] { 25, 10, 25, 10 };
                                }
                                
                                if (handler.RawEdges[i, j, k] > usApert[i, 1] - .001)
                                {
                                    currentEdgePen.DashPattern = new float[] { 25, 10, 25, 10 };
                                }
                                
                                gOff.DrawLine(currentEdgePen, pt1, pt2);
                                currentEdgePen.Dispose();
                                handler.RawEdges[i, j, k] = 0;
                            }
                        }
                    }
                }
            }
            

            handler.ResetEdge();
            
            if (handler.Touch != null)
            {
                PointF touchPt = handler.Touch.Center;

                // A positive configured radius overrides the handler's estimate; if both are zero
                // no circle is drawn.
                float touchRadius = recordTask.settings.dRadius > 1e-10 ? (float)recordTask.settings.dRadius : handler.Touch.Radius;

                if (touchRadius > 1e-10)
                {
                    // The circle's bounding box starts at centre minus radius in device units and
                    // is scaled per axis, so it becomes an ellipse when the X and Y scales differ.
                    float xPos = (float)(Width * ((touchPt.X - touchRadius) - fXMin) / (fXMax - fXMin));
                    float yPos = (float)(Height * ((touchPt.Y - touchRadius) - fYMin) / (fYMax - fYMin));

                    float width = (float)(Width * touchRadius / (fXMax - fXMin));
                    float height = (float)(Height * touchRadius / (fYMax - fYMin));

                    // Estimated touch
                    gOff.DrawEllipse(Pens.Black, xPos, yPos, width * 2, height * 2);
                }
            }
        }

        /// <summary>
        /// Draws a clockwise, inward-spiralling arrow path with start and end markers and labels,
        /// and updates the status text to the puck or stylus direction prompt.
        /// </summary>
        void DrawDirectionIndicator(PuckSetupTask recordTask)
        {
            // Hide directing indicator if touch orientation config off
            if (recordTask.settings.bDirectionMode == (int)PuckSetupMode.DirectionOff)
            {
                return;
            }
            
            statusInstructions.Text = recordTask.settings.bPuckMode > 0 ?
                LanguageManager.Instance.GetText("PuckSetupDirectionIndicator") : LanguageManager.Instance.GetText("StylusAdjustDirectionIndicator");
            statusInstructions.Size = statusInstructions.PreferredSize;
            statusInstructions.BackColor = Color.Transparent;
            
            // On a 1920x1080 panel: padding is 40 by 40 and the steps are 200 by 360. Loop i=0
            // adds (40,40), (1880,40), (1880,1040), (40,1040). Loop i=1 adds (40,400), (1680,400),
            // (1680,680), (240,680). At i=2, Y 760 reaches half height (540), so the loop stops
            // with 8 points, starting at (40,40) and ending at (240,680).
            int paddingX = Width / 48;
            int paddingY = Height / 27;

            int widthStep = Width * 5 / 48;
            int heightStep = Height * 9 / 27;

            var points = new System.Collections.Generic.List<Point>();

            for (int i = 0; (paddingX + i * widthStep) < Width / 2 && (paddingY + i  * heightStep) < Height / 2; i++)
            {
                // CW
                if (i == 0)
                {
                    points.Add(new Point(paddingX + i * widthStep, paddingY + i * heightStep));
                }
                else
                {
                    // Each later ring starts at the previous ring's X, so the segment from the
                    // last corner of the previous ring goes straight up.
                    points.Add(new Point(paddingX + (i - 1) * widthStep, paddingY + i * heightStep));
                }

                points.Add(new Point(Width - paddingX - i * widthStep, paddingY + i * heightStep));

                points.Add(new Point(Width - paddingX - i * widthStep, Height - paddingY - i * heightStep));

                points.Add(new Point(paddingX + i * widthStep, Height - paddingY - i * heightStep));
            }

            if (points.Count > 0)
            {
                // Every segment gets an arrowhead at its end, showing the direction of travel.
                Pen thickRedPen = new Pen(Color.Blue, 10);
                thickRedPen.EndCap = LineCap.ArrowAnchor;
                
                for (int i = 1; i < points.Count; i++)
                {
                    gOff.DrawLine(thickRedPen, points[i-1], points[i]);
                }
                
                Point start = points[0];
                Point end = points.Last();

                // Point indicator for setup
                gOff.DrawEllipse(thickRedPen, start.X - 25, start.Y - 25, 50, 50);
                gOff.DrawEllipse(thickRedPen, end.X - 25, end.Y - 25, 50, 50);
                thickRedPen.Dispose();
                
                labelDirectionStartPoint.Text = LanguageManager.Instance.GetText("PuckSetupDirectionStartPoint");
                // Labels sit 30 px left of and below each marker centre.
                labelDirectionStartPoint.Location = new Point(start.X - 30, start.Y + 30);
                labelDirectionStartPoint.Size = labelDirectionStartPoint.PreferredSize;

                labelDirectionEndPoint.Text = LanguageManager.Instance.GetText("PuckSetupDirectionEndPoint");
                labelDirectionEndPoint.Location = new Point(end.X - 30, end.Y + 30);
                labelDirectionEndPoint.Size = labelDirectionEndPoint.PreferredSize;
            }
        }


        /*********************************
         * Windows Functions
         *********************************/

        protected override void OnPaint(PaintEventArgs e)
        {
            // To avoid drawing errors
            base.OnPaint(e);

            if (task != null)
            {
                var recordTask = task as PuckSetupTask;

                // Each paint clears the buffer and redraws every layer, so edges drawn last time
                // disappear unless new ones arrived.
                gOff.Clear(formColor);

                DrawGrids(recordTask);

                DrawCameraFans(recordTask);

                DrawCurrentEdges(recordTask);

                DrawDirectionIndicator(recordTask);
            }
            
            // When no buffer exists yet, one is created and nothing is drawn this time; the next
            // paint shows it.
            if (offScreenImg == null)
            {
                offScreenImg = new Bitmap(Width, Height);
                gOff = Graphics.FromImage(offScreenImg);
                gOff.FillRectangle(new SolidBrush(formColor), 0, 0, offScreenImg.Width, offScreenImg.Height);
            }
            else
            {
                e.Graphics.DrawImage(offScreenImg, 0, 0);
            }
        }

        /// <summary>
        /// Only unregisters the packet callback; the task, its capture hook and the Completing
        /// subscription stay in place.
        /// </summary>
        public void Close()
        {
            if (task != null)
            {
                var recordTask = task as PuckSetupTask;

                ClearCallbacks(recordTask);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // A minimised or zero-sized panel cannot back a Bitmap, so buffer rebuilding is
            // skipped until there is a real size.
            if (Width <= 0 || Height <= 0)
                return;

            if (gOff != null)
                gOff.Dispose();
            if (offScreenImg != null)
                offScreenImg.Dispose();
            // The buffer is recreated at the new size and all layers are redrawn, including any
            // pending edges, which are used up here.
            offScreenImg = new Bitmap(Width, Height);
            gOff = Graphics.FromImage(offScreenImg);
            gOff.FillRectangle(new SolidBrush(formColor), 0, 0, offScreenImg.Width, offScreenImg.Height);

            DrawControls();

            if (task != null)
            {
                var recordTask = task as PuckSetupTask;

                DrawGrids(recordTask);

                DrawCameraFans(recordTask);

                DrawCurrentEdges(recordTask);

                DrawDirectionIndicator(recordTask);
            }
        }

        /// <summary>
        /// Handles packets from the native touch callback. Only the first packet in the array is
        /// used, and packets from other devices or after the run ended are ignored. Exceptions are
        /// reported instead of being passed back to the native caller.
        /// </summary>
        void OnRPacketData(uint deviceId, RPacket[] rpacketData)
        {
            try
            {
                if (task == null || cStatus == PUCK_MSG_CODE.Complete || cStatus == PUCK_MSG_CODE.Error) return;

                var recordTask = task as PuckSetupTask;

                if (deviceId != recordTask.Device.Id) return;

                var rpacket = rpacketData[0];

                // If the handler rejects the edges, the screen still repaints, but the native
                // setup is not advanced.
                if (!handler.ProcessEdge((int)rpacket.nCamera, (int)rpacket.nTouchCount, rpacket.afTouchLeadingEdge, rpacket.afTouchTrailingEdge))
                {
                    Invalidate();
                    return;
                }
                
                PUCK_ERR_CODE errCode;

                pStatus = cStatus;

                // The native step receives only the first leading and trailing edge of the packet.
                cStatus = PuckSetupInterop.NWPuckSetup_Process(
                    deviceId, rpacketData[0].nCamera, rpacketData[0].nTimeStamp,
                    rpacketData[0].nTouchCount, rpacketData[0].afTouchLeadingEdge[0], rpacketData[0].afTouchTrailingEdge[0],
                    out errCode);

                Invalidate();

                switch (cStatus)
                {
                    case PUCK_MSG_CODE.Complete:
                    case PUCK_MSG_CODE.Error:
                        {
                            // Error codes other than the two listed leave the message empty.
                            var errorMsg = string.Empty;

                            switch (errCode)
                            {
                                case PUCK_ERR_CODE.TooManyOutliers:
                                    errorMsg = "Too many outliers found.";
                                    break;
                                case PUCK_ERR_CODE.LinearisationFailed:
                                    errorMsg = "Linearisation Failed.";
                                    break;
                            }
                            
                            // Forces a synchronous repaint so the final screen is drawn before the
                            // task finishes.
                            this.InvokeIfRequired(() => Update());

                            // FinishTask runs asynchronously through the delegate's BeginInvoke
                            // and is serialised with key-driven save and cancel by locking on the
                            // bitmap.
                            Action finishTask = () =>
                            {
                                lock (offScreenImg) { ((task as PuckSetupTask)).FinishTask(cStatus, errorMsg); }
                            };

                            finishTask.BeginInvoke(null, null);

                        } break;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandlers.RecordExceptions(() => { throw new Exception(ex.Message, ex); });
            }
        }

        /// <summary>
        /// Camera colours: indices 0 to 5 get distinct colours, and any higher index is gray.
        /// </summary>
        Color EdgesColourMap(uint cam /* zero-based */)
        {
            switch (cam)
            {
                case 0:
                    return Color.Red;
                case 1:
                    return Color.Blue;
                case 2:
                    return Color.Cyan;
                case 3:
                    return Color.Magenta;
                case 4:
                    return Color.Yellow;
                case 5:
                    return Color.Green;
                default:
                    return Color.Gray;
            }
        }

        /// <summary>
        /// Native progress notification; when called off the UI thread it re-enters through a
        /// blocking Invoke. Progress is set directly on the 0..10000 bar, and ProgressBar throws
        /// for values outside that range.
        /// </summary>
        void PuckSetupNotificationCallback(string msg, int progress)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new NWPuckSetupNotification(PuckSetupNotificationCallback), msg, progress);
                return;
            }
            
            progressBar.Value = progress;

            statusInstructions.Text = msg;
            statusInstructions.Size = statusInstructions.PreferredSize;
            // Re-centred because the new message changes the label width.
            statusInstructions.Location = new Point((int)((Size.Width - statusInstructions.Size.Width) * 0.5), (int)((Size.Height - statusInstructions.Size.Height) * 0.5));
            statusInstructions.BackColor = Color.Transparent;
        }

        /// <summary>
        /// Returns true for handled keys: S or 5 saves the screen and Esc or 9 cancels the run.
        /// Both use the same lock as the packet path's FinishTask.
        /// </summary>
        public bool HandleOnKeyUp(KeyEventArgs e)
        {
            switch ( e.KeyCode)
            {
                // Puck Setup keys:
                case Keys.S: case Keys.D5: case Keys.NumPad5:
                    lock (offScreenImg) { ((task as PuckSetupTask)).SaveDrawScreen(); }
                    break;
                case Keys.Escape: case Keys.D9: case Keys.NumPad9:
                    lock (offScreenImg) { ((task as PuckSetupTask)).FinishTask(PUCK_MSG_CODE.Cancelled, null); }
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Explicit Ui members forward to the Control Show and Hide methods.
        /// </summary>
        void Ui.Show()
        {
            this.Show();
        }

        void Ui.Hide()
        {
            this.Hide();
        }
    }
}
