using System;
using System.Drawing;
using System.Runtime.InteropServices;      
using BlackBox.Core;
using BlackBox.Core.Tasks;
using Durian.Interop.Driver;
using Durian.Interop.Driver.PuckSetup;
using Durian.Interop.TouchScreen;
using System.Windows.Forms;

namespace BlackBox.Gui
{
    /// <summary>
    /// Panel for puck setup mode,
    /// allows user to draw the recorded tracks of the puck
    /// </summary>
    class DriverPuckSetupPanel : AbstractPanel, Ui
    {
        #region Constants
        private const int EDGES_PER_TOUCH = 2;
        private const int NUMCOEFFS = 7;
        private const int NUM_DEADZONES = 3;
        private const int MAX_EDGE_PAIR = 6;
        private const double TINY = 1e-10;
        private const float fDefaultHeight = 300;
        private const float fAngleRadiusRatio = 0.15f;
        #endregion
        #region Local variables
        private ITask task;
        public RPacketDataCallback OnRPacketDataCallback;
        private uint uNumCameras;
        private float[,] fDefCamPos;
        private float[,] fCamCoeffs;
        private float[,] fCamPos;
        private ushort[,] usApert;
        private ushort[,,] usDeadzones;
        private float fXMin, fXMax, fYMin, fYMax;
        private float[, ,] fDrawingEdges;
        private Bitmap offScreenImg;
        private Graphics gOff;
        private Label labelInstructions;
        private Label statusInstructions;
        private ProgressBar progressBar;
        private bool userAborted;
        private uint[] uiNumEdges = new uint[MAX_EDGE_PAIR];
        private bool[] bValidCam = new bool[MAX_EDGE_PAIR];
        private bool allValid = true;
        private readonly Color formColor = Color.FromArgb(240, 240, 240);
        #endregion

        public DriverPuckSetupPanel()
        {
            HideInfoPanel = true;
            Dock = DockStyle.Fill;
            DoubleBuffered = true;
            labelInstructions = new Label();
            labelInstructions.Size = labelInstructions.PreferredSize;
            labelInstructions.TextAlign = ContentAlignment.MiddleCenter;
            labelInstructions.BackColor = Color.Transparent;
            Controls.Add(labelInstructions);

            statusInstructions = new Label();
            statusInstructions.Font = new Font("Arial", 20);
            statusInstructions.Text = LanguageManager.Instance.GetText("PuckSetipIndicator");
            statusInstructions.Size = statusInstructions.PreferredSize;
            statusInstructions.TextAlign = ContentAlignment.MiddleCenter;
            statusInstructions.BackColor = Color.Transparent;
            Controls.Add(statusInstructions);

            progressBar = new ProgressBar();
            progressBar.Width = 400;
            progressBar.Height = 30;
            progressBar.Maximum = 10000;
            progressBar.Minimum = 0;
            Controls.Add(progressBar);      // Add progress bar to the panel
            KeyUp += DriverPuckSetupPanel_KeyUp;    // Add key press event on the panel
        }
         
        void DriverPuckSetupPanel_KeyUp(object sender, KeyEventArgs e)
        {
            HandleOnKeyUp(e);
        }
        
        public Type OwnedTaskType
        {
            get { return typeof(DriverPuckSetupTask); }
        }

        /// <summary>
        /// Set task of the form
        /// </summary>
        public ITask Task
        {
            get
            {
                return task;
            }

            set
            {
                if (task != null)
                {
                    DriverPuckSetupTask recordTask = task as DriverPuckSetupTask;
                    // Unregister callback
                    ClearCallbacks(recordTask);
                    recordTask.OnScreenCapture = null;
                    recordTask.TaskAborted -= OnTaskAborted;
                    task.Completing -= OnComplete;
                }

                this.task = value;
                if (task != null)
                    task.Completing += OnComplete;
                if (task != null)
                {
                    DriverPuckSetupTask recordTask = task as DriverPuckSetupTask;
                    recordTask.updateGUICallback = PuckSetupNotificationCallback;
                    recordTask.TaskAborted += OnTaskAborted;

                    userAborted = false;
                    // If only one camera device is running, all cameras will be valid
                    if (recordTask.settings.uCamMask == 0)
                    {
                        for (int i = 0; i < recordTask.Device.NumCameras; i++)
                            bValidCam[i] = true;
                        allValid = true;
                        if (recordTask.settings.bPuckMode == 1)
                        {
                            labelInstructions.Text = "<Puck-setup Instruction>\nUse a puck to colour all cells (grids & fans).\nLinearisation will start automatically\nonce all cells covered!\n\nS or 5 = Save Screen\nEsc or 0 = Cancel\n\n";
                        }
                        else
                        {
                            labelInstructions.Text = "<Stylus-adjust Instruction>\nUse a stylus to colour all cells (grids & fans).\nLinearisation will start automatically\nonce all cells covered!\n\nS or 5 = Save Screen\nEsc or 0 = Cancel\n\n";
                        }
                    }
                    else
                    {
                        for (int i = 0; i < recordTask.Device.NumCameras; i++)
                            bValidCam[i] = ((1 << i) & recordTask.settings.uCamMask) > 0;      // Only display valid camera fans
                        allValid = false;
                        labelInstructions.Text = "";
                        statusInstructions.Text = "Please move the puck along the red path to fill the fans";
                        progressBar.Visible = false;
                    }
                    
#if true   // We need an share image to copy about puck-position information to DriverPuckSetupTask
                    if (gOff != null) gOff.Dispose();
                    if (offScreenImg != null) offScreenImg.Dispose();
                    offScreenImg = new Bitmap(this.Width, this.Height);
                    gOff = Graphics.FromImage(offScreenImg);
                    gOff.FillRectangle(new SolidBrush(formColor), 0, 0, offScreenImg.Width, offScreenImg.Height);
                    recordTask.OnScreenCapture = () => offScreenImg;
#endif

                    InitialiseScreenData(recordTask);
                    fDrawingEdges = new float[MAX_EDGE_PAIR, MAX_EDGE_PAIR, EDGES_PER_TOUCH];
                    Array.Clear(fDrawingEdges, 0, fDrawingEdges.Length);
                    Array.Clear(uiNumEdges, 0, uiNumEdges.Length);
                   
                    DrawControls();
                    DrawPath(recordTask.settings.uCamMask);
                    DrawGrids(recordTask);              // Screen grids
                    DrawCameraFans(recordTask);         // Camera fans

                    OnRPacketDataCallback += OnRPacketData;                                                
                    TouchScreenInterop.NW_AddRPacketDataCallback(recordTask.Device.Id, OnRPacketDataCallback);

                }
            }
        }
        
        /// <summary>
        /// Initialise XY limits of cameras and resolutions of the screen needed for drawing
        /// </summary>
        /// <param name="recordTask"></param>
        private void InitialiseScreenData(DriverPuckSetupTask recordTask)
        {
            uNumCameras = recordTask.Device.NumCameras;
            ushort usTemp;
            TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, ParentNode.ROOT, ChildNode.TOUCH0_X_HIGH_CUTOFF, out usTemp);
            {
                byte ucNitroEnabled;                    // Check if Nitro edge filtering is enabled
                ushort usHighXLimit = usTemp;

                fXMin = float.MaxValue;
                fXMax = float.MinValue;
                fYMin = float.MaxValue;
                fYMax = float.MinValue;
                fCamCoeffs = new float[uNumCameras, NUMCOEFFS];
                fCamCoeffs = recordTask.fCamCoeffs;
                fCamPos = new float[uNumCameras, 3];
                Array.Clear(fCamPos, 0, fCamPos.Length);
                fDefCamPos = new float[uNumCameras, 3];
                Array.Clear(fDefCamPos, 0, fDefCamPos.Length);

                usApert = new ushort[uNumCameras, 2];
                usDeadzones = new ushort[uNumCameras, NUM_DEADZONES, 2];
                for (uint i = 0; i < uNumCameras; i++)
                {
                    fCamPos[i, 0] = recordTask.settings.fCamX[i];
                    fCamPos[i, 1] = recordTask.settings.fCamY[i];
                    fCamPos[i, 2] = recordTask.settings.fCamR[i];

                    if (fXMin > recordTask.settings.fCamX[i]) fXMin = recordTask.settings.fCamX[i];
                    if (fXMax < recordTask.settings.fCamX[i]) fXMax = recordTask.settings.fCamX[i];
                    if (fYMin > recordTask.settings.fCamY[i]) fYMin = recordTask.settings.fCamY[i];
                    if (fYMax < recordTask.settings.fCamY[i]) fYMax = recordTask.settings.fCamY[i];

                    TouchScreenInterop.NW_GetSetting8(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.NITRO_EDGE_ENABLE_FLAG, out ucNitroEnabled);
                    TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.ANGLE_AP_HI, out usTemp);
                    if (ucNitroEnabled == 1)
                        usApert[i, 1] = (ushort)(usHighXLimit - 1 - usTemp);
                    else
                        usApert[i, 0] = usTemp;

                    TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.ANGLE_AP_LO, out usTemp);
                    if (ucNitroEnabled == 1)
                        usApert[i, 0] = (ushort)(usHighXLimit - 1 - usTemp);
                    else
                        usApert[i, 1] = usTemp;

                    TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.BOUNDARY1_LO, out usDeadzones[i, 0, 0]);
                    TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.BOUNDARY1_HI, out usDeadzones[i, 0, 1]);
                    TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.BOUNDARY2_LO, out usDeadzones[i, 1, 0]);
                    TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.BOUNDARY2_HI, out usDeadzones[i, 1, 1]);
                    TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.BOUNDARY3_LO, out usDeadzones[i, 2, 0]);
                    TouchScreenInterop.NW_GetSetting16(recordTask.Device.Id, false, TouchScreenInterop.NW_GetCameraParentNode(i), ChildNode.BOUNDARY3_HI, out usDeadzones[i, 2, 1]);
                }
                fDefCamPos = fCamPos;

                if (fYMax - fYMin < 10) fYMax = fDefaultHeight;
            }
        }
        
        /// <summary>
        /// Unregister callbacks and hide the panel once the task completes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        void OnComplete(ITask sender, TaskEventArgs args)
        {
            this.InvokeAsyncIfRequired(delegate
            {
                if (task != null)
                {
                    DriverPuckSetupTask recordTask = task as DriverPuckSetupTask;
                    ClearCallbacks(recordTask);
                    userAborted = false;
                   // Unregister callback
                    recordTask.OnScreenCapture = null;
                    recordTask.TaskAborted -= OnTaskAborted;
                    recordTask.updateGUICallback -= PuckSetupNotificationCallback;
                    task.Completing -= OnComplete;
                }
                this.Hide();
            });
        }

        private void ClearDraw()
        {
            if (task != null)
            {
                DriverPuckSetupTask recordTask = task as DriverPuckSetupTask;
                InitialiseScreenData(recordTask);
                DrawPath(recordTask.settings.uCamMask);     // Movement path
                DrawGrids(recordTask);                      // Screen grids
                DrawCameraFans(recordTask);                 // Camera fans
            }
        }
        
        /// <summary>
        /// Draw the camera fan
        /// </summary>
        /// <param name="recordTask"></param>
        private void DrawCameraFans(DriverPuckSetupTask recordTask)
        {
            int iCamWidth = (int)(fAngleRadiusRatio * Height);
            float[] pfAngle = new float[50];
            short[] psMeasType = new short[50];
            float[] pfMask = new float[50];
            Pen pen = new Pen(Color.Black, 2f);
            for (byte c = 0; c < uNumCameras; c++)
            {
                if (bValidCam[c])
                {
                    byte numMeas = 0;
                    DriverInterop.NWDriver_GetCameraCoverage(c, pfAngle, pfMask, psMeasType, ref numMeas);

                    int X = (int)(Width * (fCamPos[c, 0] - fXMin) / (fXMax - fXMin));
                    int Y = (int)(Height * (fCamPos[c, 1] - fYMin) / (fYMax - fYMin));

                    if (recordTask.settings.bAdvancedMode < 2)
                    {
                        if (Math.Abs(X) < Width * 0.1) X = 0;
                        if (Math.Abs(X) > Width * 0.9) X = Width;

                        if (Math.Abs(Y) < Height * 0.1) Y = 0;
                        if (Math.Abs(Y) > Height * 0.9) Y = Height;
                    }

                    Rectangle rect = new Rectangle(X - iCamWidth, Y - iCamWidth, iCamWidth * 2, iCamWidth * 2);
                    if (recordTask.settings.bAdvancedMode == 2)
                    {
                        float angleDif = (float)(usApert[c, 1] - usApert[c, 0]) / recordTask.settings.uNumOfAngleBin;
                        for (byte j = 0; j < numMeas; j++)
                        {
                            float angle = usApert[c, 0] + (angleDif * j);
                            float angle1 = (float)(ConvertRawMeasToAngles(recordTask, angle, c) * 180 / Math.PI);
                            angle = usApert[c, 0] + (angleDif * (j + 1));
                            float angle2 = (float)(ConvertRawMeasToAngles(recordTask, angle, c) * 180 / Math.PI);
                            gOff.DrawPie(pen, rect, angle1, angle2 - angle1);
                            using (SolidBrush fanBrush = new SolidBrush(Color.FromArgb((int)(pfMask[j] * 255), EdgesColourMap(c))))
                                gOff.FillPie(fanBrush, rect, angle1, angle2 - angle1);
                        }
                    }
                    else
                    {
                        float startAngle = 0;

                        // '0 degree' is 45 deg away from the camera position clockwise
                        if ((X == 0) && (Y == 0))                  // Cam is at 0, 0;
                        {
                            startAngle = 0;
                        }
                        else if ((X == Width) && (Y == 0))             // Cam is at Width, 0;
                        {
                            startAngle = 90;
                        }
                        else if ((X == Width) && (Y == Height))         // Cam is at Width, Height;
                        {
                            startAngle = 180;
                        }
                        else if ((X == 0) && (Y == Height))             // Cam is at 0, Height;
                        {
                            startAngle = 270;
                        }
                        else if ((Y == 0) && (X > 0) && (X < Width))   // Cam is on the top;
                        {
                            startAngle = 45;
                        }
                        else if ((X == Width) && (Y > 0) && (Y < Height))   // Cam is on the right;
                        {
                            startAngle = 135;
                        }
                        else if ((Y == Height) && (X > 0) && (X < Width))   // Cam is on the bottom;
                        {
                            startAngle = 225;
                        }
                        else if ((X == 0) && (Y > 0) && (Y < Height))   // Cam is on the left;
                        {
                            startAngle = 315;
                        }

                        // Divide 90 degrees region by the number of bins
                        float angleDif = 90f / recordTask.settings.uNumOfAngleBin;

                        bool bReversed = false;
                        TouchScreenInterop.NW_IsReversed(recordTask.Device.Id, c, ref bReversed);
                        if (bReversed) startAngle += 90;
                        
                        for (byte j = 0; j < recordTask.settings.uNumOfAngleBin; j++)
                        {
                            if (bReversed)
                                startAngle -= angleDif;
                            else
                                if (j != 0) startAngle += angleDif;

                            gOff.DrawPie(pen, rect, startAngle, angleDif);
                            using (SolidBrush fanBrush = new SolidBrush(Color.FromArgb((int)(pfMask[j] * 255), EdgesColourMap(c))))
                                gOff.FillPie(fanBrush, rect, startAngle, angleDif);

                        }
                    }
                }
            }
            pen.Dispose();
        }
        /// <summary>
        /// Draw back buffer controller's position
        /// </summary>
        private void DrawControls()
        {
            labelInstructions.Size = labelInstructions.PreferredSize;
            labelInstructions.Location = new Point((int)((this.Size.Width - labelInstructions.Size.Width) * 0.5), (int)(this.Size.Height * 0.2));
            statusInstructions.Size = statusInstructions.PreferredSize;
            statusInstructions.Location = new Point((int)((this.Size.Width - statusInstructions.Size.Width) * 0.5), (int)((this.Size.Height - statusInstructions.Size.Height) * 0.5));
            progressBar.Size = progressBar.PreferredSize;
            progressBar.Location = new Point((int)((this.Size.Width - progressBar.Width)*0.5), labelInstructions.Location.Y + labelInstructions.Height + 20);
        }
        
        /// <summary>
        /// Draw movement path
        /// </summary>
        /// <param name="camMask"></param>
        private void DrawPath(byte camMask)
        {
            int iWidth = (int)(Width * 0.1);
            Pen pen = new Pen(Color.FromArgb(50, Color.Red), iWidth);
            switch (camMask)
            {
                case 0x11:
                    gOff.DrawLines(pen, new Point[]{new Point(Width - iWidth/2, 0),
                                                             new Point(Width - iWidth/2, Height - iWidth/2), 
                                                             new Point(iWidth/2, Height - iWidth/2), 
                                                             new Point(iWidth/2, Height/3)});
                    break;
                case 0x22:
                    gOff.DrawLines(pen, new Point[]{new Point(iWidth/2, 0),
                                                                new Point(iWidth/2, Height - iWidth/2),
                                                                new Point(Width - iWidth/2, Height - iWidth/2),
                                                                new Point(Width - iWidth/2, Height/3)});
                    break;
                case 0xC:
                    gOff.DrawLines(pen, new Point[]{new Point(iWidth/2, Height),
                                                                new Point(iWidth/2, iWidth/2),  
                                                                new Point(Width - iWidth/2, iWidth/2),  
                                                                new Point(Width - iWidth/2, Height)});
                    break;
            }   
            pen.Dispose();
        }
        
        /// <summary>
        /// Draw screen grid
        /// </summary>
        /// <param name="recordTask"></param>
        private void DrawGrids(DriverPuckSetupTask recordTask)
        {
            if (allValid)
            {
                int GridWid, GridHgt;
                byte nCols = 0;
                byte nRows = 0;
                byte g;
                const uint MAX_TRANSITION_CELLS = 100;
                float[] pfMask = new float[MAX_TRANSITION_CELLS];
                short[] psMeasType = new short[MAX_TRANSITION_CELLS];
                DriverInterop.NWDriver_GetScreenCoverage(pfMask, psMeasType, ref nRows, ref nCols);
                 // Error has occurred if the grid is undefined
                if ((nRows == 0) || (nCols == 0))
                {
                    return;
                }            

                GridWid = Width / nCols;
                GridHgt = Height / nRows;

                for (byte r = 0; r < nRows; r++)
                {
                    for (byte c = 0; c < nCols; c++)
                    {
                        g = (byte)(r * 10 + c);
                        using (Pen cellPen = new Pen(Color.Black))
                            gOff.DrawRectangle(cellPen, (c * GridWid), (r * GridHgt), GridWid, GridHgt);
                        using (SolidBrush cellBrush = new SolidBrush(Color.FromArgb((int)(pfMask[g] * 255), Color.Green)))
                            gOff.FillRectangle(cellBrush, (c * GridWid), (r * GridHgt), GridWid, GridHgt);

                        if (!((r == 0 || r == recordTask.settings.uNumOfRowBin - 1) && (c == 0 || c == recordTask.settings.uNumOfColBin - 1)))
                        {
                            if (recordTask.settings.bAdvancedMode == 2)
                            {
                                using (Font cellFont = new Font("Arial", 20))
                                using (SolidBrush textBrush = new SolidBrush(Color.Black))
                                    gOff.DrawString(psMeasType[g].ToString(), cellFont, textBrush, (c + 0.5f) * GridWid, (r + 0.5f) * GridHgt);
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Draw the measured edges of the screen 
        /// </summary>
        /// <param name="recordTask"></param>
        private void DrawCurrentEdges(DriverPuckSetupTask recordTask)
        {
            PointF ptCenter = new PointF();
            PointF ptIntersect = new PointF();
            double[,] meas = new double[uNumCameras, EDGES_PER_TOUCH];
            Array.Clear(meas, 0, meas.Length);
            double[,] weights = new double[uNumCameras, EDGES_PER_TOUCH];
            Array.Clear(weights, 0, weights.Length);

            // if two touch (not three or more) on two cameras, get two edges and distance between two points

            int nTwoPoints = 0;
            for (uint c = 0; c < uNumCameras; c++)
            {
                if (uiNumEdges[c] == 1)
                {
                    meas[c, 0] = fDrawingEdges[c, 0, 0];
                    meas[c, 1] = fDrawingEdges[c, 0, 1];
                    weights[c, 0] = GetEdgeWeight(meas[c, 0], c);
                    weights[c, 1] = GetEdgeWeight(meas[c, 1], c);
                }
                else
                {
                    meas[c, 0] = 0;
                    meas[c, 1] = 0;
                    weights[c, 0] = 0;
                    weights[c, 1] = 0;
                }
                if (uiNumEdges[c] > 1) nTwoPoints++;
            }
            double sumWeight = 0;
            foreach (double w in weights)       // Check if any the weights are not zero
            {
                sumWeight += w;
            }
            // Calculate (x,y) of the two touch using triangulation
            if ((sumWeight > MAX_EDGE_PAIR * 0.5) && nTwoPoints <= 1)            // However, if weight is too small, do nothing
            {
                PointF center = new PointF();
                float minErr;
                minErr = MinDistanceTriangulation(recordTask, meas, weights, out center);

                if (recordTask.settings.dRadius > TINY)
                {
                    minErr = (float)recordTask.settings.dRadius;
                }
                if (minErr > TINY)
                {
                    float X = (float)(Width * (center.X - minErr - fXMin) / (fXMax - fXMin));
                    float Y = (float)(Height * (center.Y - minErr - fYMin) / (fYMax - fYMin));

                    float dimX = (float)(Width * minErr / (fXMax - fXMin));
                    float dimY = (float)(Height * minErr / (fYMax - fYMin));

                    gOff.DrawEllipse(Pens.Black, X, Y, dimX * 2, dimY * 2);

                }
            }

            // Cross the measured angle with the imaginary sensing circle enclosing all panels

            for (uint cam = 0; cam < uNumCameras; cam++)
            {
                for (uint e = 0; e < uiNumEdges[cam]; e++)
                {
                    for (uint k = 0; k < EDGES_PER_TOUCH; k++)            // Two edges per cam
                    {
                        if (fDrawingEdges[cam, e, k] > TINY)
                        {
                            if ((recordTask.settings.bAdvancedMode == 2) ||     // Print all on advanced mode
                                (uiNumEdges[cam] > 1 && nTwoPoints > 1 && recordTask.settings.uCamMask == 0))  // In standard mode, only print when all cams have >1 touches
                            {
                                Pen pen = new Pen(EdgesColourMap(0));
                                float angle = (float)ConvertRawMeasToAngles(recordTask, fDrawingEdges[cam, e, k], cam);
                                
                                ptCenter.X = (float)(Width * (fCamPos[cam, 0] - fXMin) / (fXMax - fXMin));
                                ptCenter.Y = (float)(Height * (fCamPos[cam, 1] - fYMin) / (fYMax - fYMin));
                                ptIntersect.X = (float)(fCamPos[cam, 0] + recordTask.settings.dScreenDiameter * Math.Cos(angle));
                                ptIntersect.Y = (float)(fCamPos[cam, 1] + recordTask.settings.dScreenDiameter * Math.Sin(angle));
                
                                ptIntersect.X = (float)(Width * (ptIntersect.X - fXMin) / (fXMax - fXMin));
                                ptIntersect.Y = (float)(Height * (ptIntersect.Y - fYMin) / (fYMax - fYMin));
                                
                                pen.Color = EdgesColourMap(cam);

                                for (uint nd = 0; nd < NUM_DEADZONES; nd++)           
                                    if ((usDeadzones[cam, nd, 0] > TINY) &&
                                        (usDeadzones[cam, nd, 1] > TINY) &&
                                        (fDrawingEdges[cam, e, k] > usDeadzones[cam, nd, 0] - 0.001) &&       // Check deadzones
                                        (fDrawingEdges[cam, e, k] < usDeadzones[cam, nd, 1] + 0.001))
                                    {
                                        pen.DashPattern = new float[] { 25, 10, 25, 10 };
                                        break;
                                    }
                                if (fDrawingEdges[cam, e, k] < usApert[cam, 0] + 0.001)             // Check aperture limit
                                {
                                    pen.DashPattern = new float[] { 25, 10, 25, 10 };
                                }
                                if (fDrawingEdges[cam, e, k] > usApert[cam, 1] - 0.001)             // Check aperture limit
                                {
                                    pen.DashPattern = new float[] { 25, 10, 25, 10 };
                                }
                                
                                gOff.DrawLine(pen, ptCenter, ptIntersect);
                                pen.Dispose();

                                fDrawingEdges[cam, e, k] = 0;
                            }
                        }
                    }
                }
                uiNumEdges[cam] = 0;
            }
        }

        /// <summary>
        /// Convert ADC value to angle
        /// </summary>
        /// <param name="recordTask"></param>
        /// <param name="fPixel"></param>
        /// <param name="iCamera"></param>
        /// <returns></returns>
        private double ConvertRawMeasToAngles(DriverPuckSetupTask recordTask, double fPixel, uint iCamera)
        {
            double fAngleTmp = 0;
            double fNormTouchX = fPixel / 256.0 - 1.0 ;
            double fNormPower = 1.0 / (1 << (10 - 1));

            for (int i = 0; i < NUMCOEFFS; i++)
            {
                fAngleTmp += (fCamCoeffs[iCamera, i] * fNormPower);
                fNormPower *= fNormTouchX;
            }
            if ((iCamera == 1) || (iCamera == 3))
            {
                if (recordTask.settings.bNitroEnabled == 0) fAngleTmp = -fAngleTmp;
            }
            return (Math.PI / 4) + fCamPos[iCamera, 2] + fAngleTmp;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (task != null)
            {
                DriverPuckSetupTask recordTask = task as DriverPuckSetupTask;
                gOff.Clear(formColor);
                if ((recordTask.CurrentState == puckSetupState_t.PUCK_STATE_CONT_CALIB) ||
                    (recordTask.CurrentState == puckSetupState_t.PUCK_STATE_CALIB) ||
                    (recordTask.CurrentState == puckSetupState_t.PUCK_STATE_IDLE))
                {
                    DrawPath(recordTask.settings.uCamMask);     // Movement path
                    DrawGrids(recordTask);                      // Screen grids
                    DrawCameraFans(recordTask);                 // Camera fans
                    DrawCurrentEdges(recordTask);               // Record message edges
                }
            }

            if (offScreenImg == null)
            {
                offScreenImg = new Bitmap(Width, Height);
                gOff = Graphics.FromImage(offScreenImg);
                gOff.FillRectangle(new SolidBrush(formColor), 0, 0, offScreenImg.Width, offScreenImg.Height);
            }
            else
                e.Graphics.DrawImage(offScreenImg, 0, 0);
        }
        
        /// <summary>
        /// Cleaning the recorded data
        /// </summary>
        public void Close()
        {
            if (task != null)
            {
                DriverPuckSetupTask recordTask = task as DriverPuckSetupTask;
                ClearCallbacks(recordTask);
            }
        }

        void ClearCallbacks(DriverPuckSetupTask recordTask)
        {
            // Unregister callback
            TouchScreenInterop.NW_RemoveRPacketDataCallback(recordTask.Device.Id, OnRPacketDataCallback);
            OnRPacketDataCallback -= OnRPacketData;
        }
        
        /// <summary>
        /// Redirects images to backbuffer if resize event
        /// </summary>
        /// <param name="e"></param>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (Width <= 0 || Height <= 0) return;
            Bitmap oldImg = offScreenImg;
            Graphics oldG = gOff;
            offScreenImg = new Bitmap(Width, Height);
            gOff = Graphics.FromImage(offScreenImg);
            if (oldG != null) oldG.Dispose();
            if (oldImg != null) oldImg.Dispose();
            gOff.FillRectangle(new SolidBrush(formColor), 0, 0, offScreenImg.Width, offScreenImg.Height);
            if (task != null)
            {
                DriverPuckSetupTask recordTask = task as DriverPuckSetupTask;

                DrawControls();
                DrawPath(recordTask.settings.uCamMask);     // Movement path
                DrawGrids(recordTask);                      // Screen grids
                DrawCameraFans(recordTask);                 // Camera fans
                DrawCurrentEdges(recordTask);               // Record message edges
            }
        }

        void OnRPacketData(uint deviceId, RPacket[] rpacketData)
        {
            try
            {
                if (task == null) return;

                DriverPuckSetupTask recordTask = task as DriverPuckSetupTask;

                if (deviceId != recordTask.Device.Id) return;
                if ( once)
                {
                    Console.WriteLine( Marshal.SizeOf( rpacketData[ 0]));
                    once = false;
                }
                if ( rpacketData[ 0].nTouchCount < MAX_EDGE_PAIR)
                {
                    uiNumEdges[rpacketData[0].nCamera] = rpacketData[0].nTouchCount;
                    for (uint n = 0; n < rpacketData[0].nTouchCount; n++)
                    {
                        
                        if (rpacketData[0].afTouchLeadingEdge[n] != 0)
                        {
                            fDrawingEdges[rpacketData[0].nCamera, n, 0] = ((rpacketData[0].afTouchLeadingEdge[n] + 512) / 2);   // Modified for supporting overdrive mode of S2
                        }
                        else
                        {
                            fDrawingEdges[rpacketData[0].nCamera, n, 0] = 0;
                        }
                        if (rpacketData[0].afTouchTrailingEdge[n] != 0)
                        {
                            fDrawingEdges[rpacketData[0].nCamera, n, 1] = ((rpacketData[0].afTouchTrailingEdge[n] + 512) / 2);   // Modified for supporting overdrive mode of S2
                        }
                        else
                        {
                            fDrawingEdges[rpacketData[0].nCamera, n, 1] = 0;
                        }
                    }
                    Invalidate();
                }
            }
            catch (Exception e)
            {
                ExceptionHandlers.RecordExceptions(() => { throw new Exception(e.Message, e); });
            }
        }

        /// <summary>
        /// Filter weird edges outside Nitro edges
        /// </summary>
        /// <param name="edge"></param>
        /// <param name="uCam"></param>
        /// <returns></returns>
        private double GetEdgeWeight(double edge, uint uCam)
        {
            double weight = 1;
            double delta = 0.1;

            if (edge <= usApert[uCam, 0] + delta || edge >= usApert[uCam, 1] - delta)
            {
                weight = 0;
            }
            for (int i = 0; i < NUM_DEADZONES; i++)
                if (edge > usDeadzones[uCam, i, 0] - delta && edge < usDeadzones[uCam, i, 1] + delta)
                {
                    weight = 0;
                    break;
                }
            return weight;
        }
        
        /// <summary>
        /// This returns the least square estimate of the touch position. This is the method that is described in the TT manual
        /// to emphasis its link with triangulation. It is also actually a very quick way of doing it, since we don't do a full 
        /// least square inversion. Where noise levels are higher it might well be better (and no slower) to do a full least
        /// square inversion as described in the Firmware design manual
        /// </summary>
        /// <param name="recordTask"></param>
        /// <param name="meas"></param>
        /// <param name="weights"></param>
        /// <param name="center"></param>
        /// <returns></returns>
        private float MinDistanceTriangulation(DriverPuckSetupTask recordTask, double[,] meas, double[,] weights, out PointF center)
        {
            float minErr = 0;
            // calculate paraeters of least square method
            double tmt11 = 0; // sum(wi*xi*xi)
            double tmt12 = 0; // sum(wi*xi)
            double tmt22 = 0; // sum(wi*xi*yci)
            double k1 = 0;    // sum(wi*xi)
            double k2 = 0;    // sum(wi*yci)
            double wsum = 0;  // sum(weights)
            center = new PointF();
            double[,] alpha = new double[uNumCameras, EDGES_PER_TOUCH];
            double[] tanA = new double[uNumCameras];
            double[] ycam = new double[uNumCameras];
            double[] wcam = new double[uNumCameras];

            // Set all the plane positions and weights for each of the seen XY pairs. For the two through
            // beam cameras we get position from each beam.
            for (uint i = 0; i < uNumCameras; i++)
            {
                // calculate xi and yci
                alpha[i, 0] = ConvertRawMeasToAngles(recordTask, meas[i, 0], i);
                alpha[i, 1] = ConvertRawMeasToAngles(recordTask, meas[i, 1], i);

                double alpha_av = Math.Tan(0.5 * (alpha[i, 0] + alpha[i, 1]));

                tanA[i] = -alpha_av;
                ycam[i] = (alpha_av * fCamPos[i, 0] - fCamPos[i, 1]);
                wcam[i] = 1 / (tanA[i] * tanA[i] + 1);
                if (weights[i, 0] < TINY && weights[i, 1] < TINY)
                {
                    wcam[i] = 0;
                }

                double tmp_wxi = tanA[i] * wcam[i];

                // calculate paraeters of least square method
                tmt11 += tanA[i] * tmp_wxi; // sum(wi*xi*xi)
                tmt12 += tmp_wxi;   // sum(wi*xi)
                tmt22 += tmp_wxi * ycam[i]; // sum(wi*xi*yci)
                wsum += wcam[i];  // sum(weights)
                k2 += ycam[i] * wcam[i];  // sum(wi*yci)
            }
            k1 = tmt12;

            if (Math.Abs(tmt12) < TINY)
            {
                minErr = -1;
            }
            else
            {
                // calculate the coefficients for the least square distance
                double k = -tmt11 / tmt12;
                double b = -tmt22 / tmt12;
                double pa = -k1 / wsum;
                double pb = -k2 / wsum;
                double pc = pa - k;
                if (Math.Abs(pc) > TINY)
                {
                    // x,y in the center of the LeftX, LeftY, RightX, RightY sensing circle
                    center.X = (float)((b - pb) / pc);
                    center.Y = (float)(k * center.X + b);

                    minErr = 0;
                    int NumOfWeights = 0;

                    for (uint i = 0; i < uNumCameras; i++)
                    {
                        for (byte j = 0; j < EDGES_PER_TOUCH; j++)
                        {
                            if (weights[i, j] > TINY)
                            {
                                double t = Math.Tan(alpha[i, j]);
                                double B0 = fCamPos[i, 1] - fCamPos[i, 0] * t;
                                double Res = Math.Abs((t * center.X - center.Y + B0) / Math.Sqrt(1 + t * t));
                                minErr += (float)Res;
                                NumOfWeights++;
                            }
                        }
                    }
                    minErr /= NumOfWeights;
                }
                else
                {
                    minErr = -1;
                }
            }
            return minErr;
        }
        
        /// <summary>
        /// Edge color map
        /// </summary>
        /// <param name="cam"></param>
        /// <returns></returns>
        private Color EdgesColourMap(uint cam)
        {
            return Color.Magenta;
        }

        private static bool once = true;

#region Notification message handling

        // Puck-setup notification message from driver
        private void PuckSetupNotificationCallback(puckSetupNotificationCode_t notificationCode, puckSetupState_t state, int progress, float param1, int param2)
        {
            if (InvokeRequired)
            {
                Invoke(new PuckSetupNotifyCallback(PuckSetupNotificationCallback), new object[] {notificationCode, state, progress, param1, param2 });
            }
            else
            {
                progressBar.Value = progress;
                statusInstructions.Text = PuckSetupNotify.GetPuckSetupNotificationMsg(notificationCode, param1, param2);
                if (userAborted)
                {
                    statusInstructions.Text = "Puck Setup will be aborted once calculation is finished!\n" + statusInstructions.Text;
                }

                statusInstructions.Size = statusInstructions.PreferredSize;
                statusInstructions.Location = new Point((int)((this.Size.Width - statusInstructions.Size.Width) * .5), (int)((this.Size.Height - statusInstructions.Size.Height) * .5));
            }
        }
        // If user pressed stop button, user must wait until calculation of puck setup is done before abort the task
        private void OnTaskAborted(object sender, EventArgs args)
        {
            userAborted = true;
        }
#endregion

#region Keyboard
        public bool HandleOnKeyUp(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.NumPad9:
                case Keys.Escape:
                case Keys.D9:
                    // Aborting PuckSetup task
                    lock (offScreenImg)
                    {
                        ((task as DriverPuckSetupTask) as AbstractTask).Abort();
                    }
                    break;

                case Keys.NumPad5:
                case Keys.D5:
                case Keys.S:
                    lock (offScreenImg)
                    {
                        (task as DriverPuckSetupTask).SaveDrawScreen();
                    }
                    break;

                default:
                    return false;
            }
            return true;
        }

void Ui.Show()
{
    Show();
}

void Ui.Hide()
{
    Hide();
}
#endregion
    }
}
