/*
 * Runs an on-screen drawing test for a touch screen, with every shape drawn into an off-screen
 * bitmap that a 50 ms timer copies to the panel. Setting Task attaches a BaseDrawTestTask, which
 * must be the task's type. It rebuilds the bitmap, the per-line funnels and the edge-offset frame,
 * and subscribes to the task's funnel events. Each new touch sample extends up to two touch paths
 * and outlines the start circle of the line being drawn. Each completed funnel is filled green or
 * red, and triangulation error text, bars and camera corner markers are redrawn. Every access to
 * the bitmap or its Graphics takes lockObject, because resize replaces both and the screen-capture
 * callback clones the bitmap. Key presses clear, save, finish or cancel the test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using BlackBox.Core.Tasks;
using Durian.Interop;
using TouchScreen = Durian.Interop.TouchScreen;

namespace BlackBox.Gui
{
    /// <summary>
    /// Panel that plays the drawing part of a BaseDrawTestTask; it also serves as the Ui for that
    /// task, so the keyboard handler and Show/Hide come through that interface.
    /// </summary>
    internal class BaseDrawTestPanel : AbstractPanel, Ui
    {
        #region Variables
        /// <summary>
        /// The attached task; every method that casts it with as assumes it is a BaseDrawTestTask.
        /// </summary>
        private ITask task;
        /// <summary>
        /// Same grey that DrawFunnels uses for the background, so filling with this color erases a
        /// shape back to the background.
        /// </summary>
        private readonly Color frmColor = Color.FromArgb(240, 240, 240);
        /// <summary>
        /// Windows Forms timer, so its ticks run on the UI thread and drive the repaint.
        /// </summary>
        private Timer drawTimer = new Timer();
        /// <summary>
        /// Guards offScreenImg and gOff; OnResize replaces them and the capture callback clones the
        /// bitmap, so every draw or read takes this lock.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>
        /// Back buffer that holds all test drawing; OnPaint only copies it to the screen.
        /// </summary>
        private Bitmap offScreenImg;
        private Graphics gOff;
        
        private Label labelInstructions;

        /// <summary>
        /// Physical screen size from the task, used to turn millimetre coordinates into panel
        /// pixels.
        /// </summary>
        private ushort usScreenWidthInMM, usScreenHeightInMM;

        /// <summary>
        /// One funnel per line to draw, indexed by line number, with nFunnels entries.
        /// </summary>
        private Funnel[] funnels;
        private uint nFunnels;
        /// <summary>
        /// Set when a touch first enters a line's start area so that funnel is cleared only once;
        /// the funnel-completed handler resets it.
        /// </summary>
        private bool isDrawingFunnel;

        /// <summary>
        /// When true, colors use a graded scale and error bars are drawn under the error text.
        /// </summary>
        private bool fullErrorInfo = false;
        #endregion
        
        #region Constructor

        public BaseDrawTestPanel()
        {
            HideInfoPanel = true;
            Dock = DockStyle.Fill;
            DoubleBuffered = true;

            this.SuspendLayout();
            this.ResumeLayout(false);
            
            labelInstructions = new Label();
            // Each key pair here matches a case group in HandleOnKeyUp.
            labelInstructions.Text = "C or 0 = Clear\nS or 5 = Save\nD or 1 = Done\nEsc or 9 = Cancel";
            // Size the label to fit its text so OnResize can center it by its width.
            labelInstructions.Size = labelInstructions.PreferredSize;
            Controls.Add(labelInstructions);
        }
        #endregion

        #region Task
        
        public virtual Type OwnedTaskType { get { return typeof(BaseDrawTestTask); } }
        /// <summary>
        /// The setter first detaches the old task's callbacks and then attaches the new one; the
        /// Bitmap constructor throws if the panel's width or height is zero at that moment.
        /// </summary>
        public ITask Task
        {
            get { return task; }
            set
            {
                if (task != null)
                {
                    var baseDrawTestTask = task as BaseDrawTestTask;
                    // Drop the capture callback so the old task can no longer clone this panel's
                    // bitmap.
                    baseDrawTestTask.OnScreenCapture = null;

                    baseDrawTestTask.OnFunnelCompleted -= baseDrawTestTask_OnFunnelCompleted;
                    baseDrawTestTask.OnNewFunnelData -= baseDrawTestTask_OnNewFunnelData;
                    task.Completing -= OnComplete;
                }

                task = value;
                if (task != null)
                {
                    lock (lockObject)
                    {
                        if (gOff != null) gOff.Dispose();
                        if (offScreenImg != null) offScreenImg.Dispose();
                        // The new buffer matches the panel's current pixel size, which InitFunnels
                        // also uses for scaling.
                        offScreenImg = new Bitmap(Width, Height);
                        gOff = Graphics.FromImage(offScreenImg);
                    }

                    var baseDrawTestTask = task as BaseDrawTestTask;
                    
                    // The funnel array is sized from the task's line count; InitFunnels fills it.
                    nFunnels = baseDrawTestTask.NumberOfDrawLines;
                    funnels = new Funnel[nFunnels];
                    
                    usScreenWidthInMM = baseDrawTestTask.ScreenWidthInMM;
                    usScreenHeightInMM = baseDrawTestTask.ScreenHeightInMM;

                    errorThreshold = baseDrawTestTask.ErrorThreshold;

                    isDrawingFunnel = false;

                    fullErrorInfo = baseDrawTestTask.FullErrorInfo;

                    // Start both touch slots without a previous point so the first sample of this
                    // task is not joined to an old path.
                    prevTouch = new PointF[2] { BaseDrawTestTask.UndefinedTouchPoint, BaseDrawTestTask.UndefinedTouchPoint };
                    // The clone is taken under the lock, so the caller gets a copy that later
                    // drawing or a resize cannot change or dispose.
                    baseDrawTestTask.OnScreenCapture = () =>
                        {
                            Bitmap clone;
                            lock (lockObject)
                            {
                                clone = (Bitmap)offScreenImg.Clone();
                            }
                            return clone;
                        };
                    // Funnels must exist before DrawFunnels draws them; DrawFunnels wipes the
                    // whole bitmap, so the edge frame is drawn after it.
                    InitFunnels();
                    DrawFunnels();
                    DrawEdgeOffset();   
                    task.Completing += OnComplete;

                    baseDrawTestTask.OnNewFunnelData += baseDrawTestTask_OnNewFunnelData;
                    baseDrawTestTask.OnFunnelCompleted += baseDrawTestTask_OnFunnelCompleted;

                    // Timer for resizing and drawing - otherwise gets unresponsive
                    drawTimer.Interval = 50;
                    // Invalidate plus Update forces a synchronous repaint every tick instead of
                    // waiting for the message queue.
                    drawTimer.Tick += new EventHandler(drawTimer_Tick);
                    drawTimer.Start();
                }
            }
        }

        private void drawTimer_Tick(Object sender, EventArgs arg)
        {
            Invalidate();
            Update();
        }
        
        #endregion

        #region Events

        /// <summary>
        /// For each new sample, the triangulation error display is refreshed first, then both touch
        /// slots get their latest point and status.
        /// </summary>
        private void baseDrawTestTask_OnNewFunnelData(object sender, PointEventArgs e)
        {
            var baseDrawTestTask = sender as BaseDrawTestTask;

            if (baseDrawTestTask.ShouldTriangulate)
            {
                lock (lockObject)
                {
                    UpdateTriangulationErrors(gOff, baseDrawTestTask);
                }
            }

            // prevTouch has two entries, so touch slots 0 and 1 are processed.
            for (int i = 0; i < prevTouch.Length; i++)
            {
                // UseAvgError picks the average or the maximum error of the current triangulation.
                double error = baseDrawTestTask.UseAvgError ? baseDrawTestTask.AvgErrorForCurrentTriangulation : baseDrawTestTask.MaxErrorForCurrentTriangulation;
                DrawNextPartOfTouchLine(i, baseDrawTestTask.LastTouchPoint(i), baseDrawTestTask.LastTouchStatus(i), error);
            }
        }

        /// <summary>
        /// Marks a finished line: its funnel gets a translucent fill, its start circle is outlined
        /// again, and half of that circle is filled.
        /// </summary>
        private void baseDrawTestTask_OnFunnelCompleted(object sender, FunnelCompletedEventArgs e)
        {
            // Alpha 80 of 255 keeps the funnel outline and the drawn path visible under the
            // pass/fail tint.
            Color c = Color.FromArgb(80, (e.Passed == true ? Color.Green : Color.Red));
            BaseDrawTestTask baseDrawTestTask = task as BaseDrawTestTask;

            lock (lockObject)
            {
                using (SolidBrush brush = new SolidBrush(c))
                    funnels[e.Index].Fill(gOff, Pens.Black, brush);

                // The start circle is recomputed in pixels for the current panel size.
                RectangleF r = baseDrawTestTask.GetLineStartCircleSize((uint)e.Index, this.Size);
                gOff.DrawEllipse(Pens.Black, r);

                System.Windows.Vector direction = funnels[e.Index].Direction();
                // AngleBetween gives signed degrees from the x axis. A y-down direction such as
                // (0,1) gives +90, which matches the clockwise angles GDI+ uses.
                float angleBetween = (float)System.Windows.Vector.AngleBetween(new System.Windows.Vector(1, 0), direction);

                // Shift the pie one pixel left or up on each axis where the direction has a
                // component.
                int fixX = direction.X == 0 ? 0 : -1;
                int fixY = direction.Y == 0 ? 0 : -1;

                using (SolidBrush brush = new SolidBrush(c))
                    gOff.FillPie(brush, r.Left + fixX, r.Top + fixY, r.Width, r.Height, angleBetween + 90, 180);

                // Lets the next line touched have its funnel cleared by UpdateFunnel.
                isDrawingFunnel = false;
            }
        }

        private void OnComplete(ITask sender, TaskEventArgs args)
        {
            // Mark invisible so OnPaint does not draw
            this.InvokeIfRequired(() =>
            {
                // Stopping the timer ends the 50 ms repaints of a finished task.
                drawTimer.Stop();
                Hide();
            });

        }
        #endregion

        #region On Paint

        /// <summary>
        /// On the first paint only the buffer is created and cleared, and nothing is copied. Later
        /// paints copy the buffer and then redraw the error text into it, so that text reaches the
        /// screen on the following paint.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            lock (lockObject)
            {
                if (offScreenImg == null)
                {
                    offScreenImg = new Bitmap(Width, Height);
                    gOff = Graphics.FromImage(offScreenImg);
                    // With no task, the funnel and edge drawing skip and ResetLineStatus does
                    // nothing, so this yields an empty buffer.
                    ClearScreen();
                }
                else
                {
                    e.Graphics.DrawImage(offScreenImg, 0, 0);
                    
                    // Uses the Task getter and a null check, so painting before a task is attached
                    // is allowed.
                    BaseDrawTestTask baseDrawTestTask = Task as BaseDrawTestTask;
                    if (baseDrawTestTask != null && baseDrawTestTask.ShouldTriangulate)
                    {
                        // Both branches make the same call; UpdateTriangulationErrors handles the
                        // CSFTriangulation difference itself.
                        if (baseDrawTestTask.CSFTriangulation)
                        {
                            UpdateTriangulationErrors(gOff, baseDrawTestTask);
                        }
                        else
                        {
                            UpdateTriangulationErrors(gOff, baseDrawTestTask);
                        }
                    }
                        
                }
            }
        }

        #endregion

        #region Ui
        /// <summary>
        /// Part of the Ui contract; nothing needs releasing here.
        /// </summary>
        public void Close()
        {
        }
        #endregion

        #region Resize

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // A zero size, for example while minimized, would make the Bitmap constructor throw,
            // so the old buffer is kept.
            if (Width <= 0 || Height <= 0)
            {
                return;
            }

            lock (lockObject)
            {
                if (gOff != null) gOff.Dispose();
                if (offScreenImg != null) offScreenImg.Dispose();
                // The new buffer is blank, so paths and completed-funnel fills drawn so far are
                // lost; only funnels and the edge frame are redrawn below.
                offScreenImg = new Bitmap(Width, Height);
                gOff = Graphics.FromImage(offScreenImg);
            }

            // x is half the width minus twice the label width, and y is a quarter of the height.
            // For example, a 1000×800 panel with a 100 px label puts it at (300, 200).
            labelInstructions.Location = new Point(this.Size.Width / 2 - labelInstructions.Size.Width*2, this.Size.Height / 4);
            
            if (task != null)
            {
                // Funnels hold pixel geometry, so they are rebuilt with the new scale before being
                // drawn.
                InitFunnels();
                DrawFunnels();
                DrawEdgeOffset();                
            }
        }

        #endregion

        #region Process new triangulations and touchpoints
        /// <summary>
        /// Converts a millimetre sample to pixels and joins it to the slot's previous point when
        /// the jump is short and the status allows it. It then records or forgets that point and
        /// updates the funnel display. lastError is accepted but the color comes from
        /// GetErrorColor.
        /// </summary>
        private void DrawNextPartOfTouchLine(int touchIndex, PointF touchPointInMM, byte status, double lastError)
        {
            PointF ptfTouchPoint = touchPointInMM;
            // An undefined sample ends the slot's current path; the next defined sample starts a
            // new one.
            if (ptfTouchPoint == BaseDrawTestTask.UndefinedTouchPoint)
            {
                prevTouch[touchIndex] = BaseDrawTestTask.UndefinedTouchPoint; // start new line
                return;
            }

            float touchXMM = ptfTouchPoint.X;
            // Scale by pixels per millimetre. For example, 1920 px over 480 mm is 4 px/mm, so X =
            // 100 mm becomes 400 px.
            PointF ptfScreenTouchPoint = new PointF(touchXMM * Size.Width / usScreenWidthInMM,
                                                   ptfTouchPoint.Y * Size.Height / usScreenHeightInMM);

            // Measure how far we moved since last time
            double dist = Math.Sqrt(Math.Pow(ptfScreenTouchPoint.X - prevTouch[touchIndex].X, 2) + Math.Pow(ptfScreenTouchPoint.Y - prevTouch[touchIndex].Y, 2));

            // If line we are drawing is valid, then add to touchPath
            if (dist < 150 && status != 1
                && prevTouch[touchIndex] != BaseDrawTestTask.UndefinedTouchPoint)
            {
                // Only draw if we have moved
                if (prevTouch[touchIndex].X != ptfScreenTouchPoint.X
                    || prevTouch[touchIndex].Y != ptfScreenTouchPoint.Y
                    || status == 3)
                {
                    // Lock when drawing
                    lock (lockObject)
                    {
                        // The buffer can still be null before the first paint has created it.
                        if (offScreenImg != null)
                        {
                            Color pathColor;
                            BaseDrawTestTask baseDrawTestTask = task as BaseDrawTestTask;
                            if (baseDrawTestTask.ShouldTriangulate)
                            {
                                // With triangulation on, the whole path takes the current
                                // pass/fail color.
                                pathColor = GetErrorColor();
                            }
                            else
                            {
                                pathColor = Color.Black;
                            }
                            
                            using (Pen pathPen = new Pen(pathColor, touchLineWidth))
                            {
                                gOff.DrawLine(pathPen, prevTouch[touchIndex], ptfScreenTouchPoint);
                            }
                        }
                    }
                }
            }
            
            // A status of 3 ends the path: the final segment was drawn above, and forgetting the
            // point stops the next sample being joined to it.
            if (status != 3)
            {
                prevTouch[touchIndex] = ptfScreenTouchPoint;
            }
            else
            {
                prevTouch[touchIndex] = BaseDrawTestTask.UndefinedTouchPoint;
            }

            lock (lockObject)
            {
                // Runs for every defined sample, whether or not a segment was drawn, and takes the
                // millimetre point because the task's line lookup works in millimetres.
                UpdateFunnel(gOff, ptfTouchPoint, status);
            }
        }

        /// <summary>
        /// A negative line number from the task means the point is in no line's start area, and
        /// nothing happens. Otherwise the first hit clears that funnel's earlier result, and every
        /// hit outlines its start circle in green.
        /// </summary>
        private void UpdateFunnel(Graphics graphics, PointF ptfTouchPoint, byte touchStatus)
        {
            BaseDrawTestTask baseDrawTestTask = task as BaseDrawTestTask;
            int iCurrentLine = baseDrawTestTask.GetDrawingLineNumber(ptfTouchPoint);

            if (iCurrentLine >= 0)
            {
                if (!isDrawingFunnel)
                {
                    ClearFunnel((uint)iCurrentLine);
                    isDrawingFunnel = true;
                }
                using (Pen pen = new Pen(Color.Green, 3))
                    graphics.DrawEllipse(pen, baseDrawTestTask.GetLineStartCircleSize((uint)iCurrentLine, this.Size));
            }
        }

        /// <summary>
        /// Last drawn point of each touch slot, in panel pixels; UndefinedTouchPoint means no
        /// segment can be drawn yet.
        /// </summary>
        private PointF[] prevTouch = new PointF[2] { BaseDrawTestTask.UndefinedTouchPoint, BaseDrawTestTask.UndefinedTouchPoint };

        private readonly float touchLineWidth = 2;

        private TouchScreen.AnglesPacket[] camAngles = new TouchScreen.AnglesPacket[6];

        #region Draw Errors
        /// <summary>
        /// Default error limit, replaced by the task's value when a task is attached; error bars
        /// reach full width at this value.
        /// </summary>
        double errorThreshold = 2.5;

        private const int errorPlot_Radius = 6;
        private readonly Font errorFont = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Regular);
        private readonly Brush errorBrush = new SolidBrush(Color.FromArgb(0, 0, 0));
        private readonly Point errorPos = new Point(100, 100);
        private readonly Brush backgroundBrush = new SolidBrush(Control.DefaultBackColor);
        private readonly String errorFormat = "Max error: {0:0.000}; Historic max error: {1:0.000}";

        private readonly float errPlot_scale = 10f; // scale to move the points in the triangulation
        private readonly Size errPlot_ptRad = new Size(errorPlot_Radius, errorPlot_Radius);
        private readonly Size errPlot_ptDiameter = new Size(2*errorPlot_Radius, 2*errorPlot_Radius);
        /// <summary>
        /// The error plot is a 250×250 px square centered on the panel.
        /// </summary>
        private const int errPlot_HalfDimension = 125;
        private readonly Size errPlot_HalfSize = new Size(errPlot_HalfDimension, errPlot_HalfDimension);
        private readonly Size errPlot_Size = new Size(2*errPlot_HalfDimension, 2*errPlot_HalfDimension);

        /// <summary>
        /// Plots each camera's triangulation relative to the all-edges result, magnified 10 times,
        /// inside the centered square. Text and error bars are drawn above it. Any undefined input
        /// point aborts the whole plot.
        /// </summary>
        private void DrawTriangulationPoints(Graphics graphics, PointF[] missingEdgesPoints, PointF allEdgesPoint, double maxCurrentError, double overallMaxError)
        {
            // If we do not have points, nothing to display
            foreach (PointF p in missingEdgesPoints)
            {
                if (p == BaseDrawTestTask.UndefinedTouchPoint)
                {
                    return;
                }
            }

            Point center = new Point(this.Width / 2, this.Height / 2);
            
            List<PointF> relativePoints = new List<PointF>(); // small error relative to the center calculated with all edges
            for (int camIndex = 0; camIndex < missingEdgesPoints.Length; camIndex++ )
            {
                if (missingEdgesPoints[camIndex].X == 0 ||
                    missingEdgesPoints[camIndex].Y == 0)
                {
                    // No triangulation with missing edge since we only had one camera
                    //   (or we only have one camera, so different triangulations of the same camera)
                    continue;
                }

                // Offset from the all-edges point, scaled. For example, a difference of (1.5,
                // -0.8) becomes (15, -8) px from the plot center.
                PointF pfPoint = PointF.Subtract(missingEdgesPoints[camIndex], new SizeF(allEdgesPoint));
                pfPoint = new PointF(pfPoint.X * errPlot_scale, pfPoint.Y * errPlot_scale);
                relativePoints.Add(pfPoint);
            }

            Point topLeft = Point.Subtract(center, errPlot_HalfSize);
            
            // Draw over previous contents in that area
            Rectangle area = new Rectangle(topLeft, errPlot_Size);
            graphics.FillRectangle(backgroundBrush, area);
            
            // Draw error plot's points
            for (int relPtI = 0; relPtI < relativePoints.Count; relPtI++)
            {
                // Subtracting the radius makes the ellipse's bounding box centered on the offset
                // point.
                PointF drawPoint = PointF.Add(center, new SizeF(PointF.Subtract(relativePoints[relPtI], errPlot_ptRad)));

                // Constrain point, so it stays within plot
                drawPoint.X = drawPoint.X < topLeft.X ? topLeft.X : drawPoint.X;
                drawPoint.Y = drawPoint.Y < topLeft.Y ? topLeft.Y : drawPoint.Y;
                // Clamp on the far sides using the full diameter so the whole dot stays inside the
                // square.
                drawPoint.X = ((drawPoint.X + errPlot_ptDiameter.Width) > (topLeft.X + errPlot_Size.Width)) ? 
                    (topLeft.X + errPlot_Size.Width - errPlot_ptDiameter.Width) : drawPoint.X;
                drawPoint.Y = ((drawPoint.Y + errPlot_ptDiameter.Height) > (topLeft.Y + errPlot_Size.Height)) ? 
                    (topLeft.Y + errPlot_Size.Height - errPlot_ptDiameter.Height) : drawPoint.Y;

                RectangleF relPtE = new RectangleF(drawPoint, errPlot_ptDiameter);
                // Brushes returns a new brush each call, so it is disposed here.
                using (Brush brush = Brushes(relPtI, 255))
                    graphics.FillEllipse(brush, relPtE);
            }

            // Draw the border around the error plot
            using (Pen pen = new Pen(errorBrush))
                graphics.DrawRectangle(pen, area);

            // Draw the error strings and a line below them showing the max error color
            Point textPoint = Point.Add(topLeft, new Size(2, 2)); // for text, darw 2 pixels to the right and down from upper left corner

            // InvariantCulture keeps the decimal point a dot whatever the machine's locale.
            string mErrorText = String.Format(CultureInfo.InvariantCulture, errorFormat, maxCurrentError, overallMaxError);
            SizeF textSize = graphics.MeasureString(mErrorText, errorFont);
            graphics.DrawString(mErrorText, errorFont, errorBrush, textPoint);

            using (Brush errorColorBrush = new SolidBrush(GetErrorColor()))
                graphics.FillRectangle(errorColorBrush, textPoint.X, textPoint.Y + textSize.Height, textSize.Width, 2);

            // Draw the error lines at the bottom of the error graph
            graphics.FillRectangle(System.Drawing.Brushes.Yellow, new Rectangle(topLeft.X, topLeft.Y - 50, area.Width, 45));

            // The bar is scaled to the threshold and capped at plot width. For example, threshold
            // 2.5, error 1.0 and width 250 give 100 px.
            int width = (int)((maxCurrentError / errorThreshold) * area.Width);
            width = width <= area.Width ? width : area.Width;
            int pwidth = (int)((overallMaxError / errorThreshold) * area.Width);
            pwidth = pwidth <= area.Width ? pwidth : area.Width;

            graphics.FillRectangle(System.Drawing.Brushes.LightPink, new Rectangle(topLeft.X, topLeft.Y - 50, pwidth, 45));
            graphics.FillRectangle(System.Drawing.Brushes.Red, new Rectangle(topLeft.X, topLeft.Y - 50, width, 45));
        }

        /// <summary>
        /// Colors one corner marker from bit cam of the given masks. A dropped-out camera wins
        /// (magenta), then a failing max-error camera (orange), then a failing pair camera (red),
        /// else the background. For example, droppedOutCam = 4 with cam = 2 gives (4 &gt;&gt; 2)
        /// &amp; 1 = 1, so magenta.
        /// </summary>
        private void FillPolygon(Graphics graphics, Int16 maxErrorCam, Boolean triangPass, Int16 maxErrorCamPair, Boolean triangPairPass, Int16 droppedOutCam, Int16 cam, Point[] polygon)
        {
            if (((droppedOutCam >> cam) & 1) == 1)
            {
                graphics.FillPolygon(System.Drawing.Brushes.Magenta, polygon);
            }
            else if (((maxErrorCam >> cam) & 1) == 1 && !triangPass)
            {
                graphics.FillPolygon(System.Drawing.Brushes.Orange, polygon);
            }
            else if (((maxErrorCamPair >> cam) & 1) == 1 && !triangPairPass)
            {
                graphics.FillPolygon(System.Drawing.Brushes.Red, polygon);
            }
            else
            {
                using (SolidBrush brush = new SolidBrush(frmColor))
                    graphics.FillPolygon(brush, polygon);
            }
        }

        /// <summary>
        /// Redraws the error text block above the panel center and, with CSF triangulation, the
        /// four corner markers; with fullErrorInfo it also draws bars under the text. Each line
        /// moves textPoint down by its measured height.
        /// </summary>
        private void UpdateTriangulationErrors(Graphics graphics, BaseDrawTestTask task)
        {
            Point center = new Point(this.Width / 2, this.Height / 2);
            Point topLeft = Point.Subtract(center, errPlot_HalfSize);

            // Draw over previous contents in that area
            Rectangle area = new Rectangle(topLeft, new Size(errPlot_Size.Width, errPlot_HalfSize.Height));
            graphics.FillRectangle(backgroundBrush, area);


            Point textPoint = Point.Add(topLeft, new Size(2, 2)); // for text, darw 2 pixels to the right and down from upper left corner

            String mErrorText;
            SizeF textSize;
            if (task.CSFTriangulation)
            {
                mErrorText = String.Format(CultureInfo.InvariantCulture, "Avg error: {0:0.0000}", task.AvgErrorForCurrentTriangulation);
                textSize = graphics.MeasureString(mErrorText, errorFont);
                graphics.DrawString(mErrorText, errorFont, errorBrush, textPoint);
                textPoint.Y += (int)textSize.Height;
            }

            if (!task.CSFTriangulation)
            {
                mErrorText = String.Format(CultureInfo.InvariantCulture, "Max error: {0:0.0000}", task.MaxErrorForCurrentTriangulation);
            }
            else
            {
                // The camera mask is shown as six binary digits. For example, a mask of 5 prints
                // as 000101.
                mErrorText = String.Format(CultureInfo.InvariantCulture, "Max error({0}): {1:0.0000}", Convert.ToString(task.MaxCSFTriangulationErrorCam, 2).PadLeft(6, '0'), task.MaxErrorForCurrentTriangulation);
            }
            textSize = graphics.MeasureString(mErrorText, errorFont);
            graphics.DrawString(mErrorText, errorFont, errorBrush, textPoint);
            textPoint.Y += (int)textSize.Height;


            mErrorText = String.Format(CultureInfo.InvariantCulture, "Historic max error: {0:0.0000}", task.MaxErrorForCurrentDraw);
            textSize = graphics.MeasureString(mErrorText, errorFont);
            graphics.DrawString(mErrorText, errorFont, errorBrush, textPoint);
            textPoint.Y += (int)textSize.Height;

            if (task.CSFTriangulation)
            {
                mErrorText = String.Format(CultureInfo.InvariantCulture, "Max pair error({0}): {1:0.0000}", Convert.ToString(task.MaxCSFTriangulationErrorCamPair, 2).PadLeft(6, '0'), task.MaxErrorForCurrentTriangulationPair);
                textSize = graphics.MeasureString(mErrorText, errorFont);
                graphics.DrawString(mErrorText, errorFont, errorBrush, textPoint);
                textPoint.Y += (int)textSize.Height;

                mErrorText = String.Format(CultureInfo.InvariantCulture, "Historic max pair error: {0:0.0000}", task.MaxErrorForCurrentDrawPair);
                textSize = graphics.MeasureString(mErrorText, errorFont);
                graphics.DrawString(mErrorText, errorFont, errorBrush, textPoint);
                textPoint.Y += (int)textSize.Height;
            }


            // The underline goes below the last line and takes that line's measured width.
            using (Brush errorColorBrush = new SolidBrush(GetErrorColor()))
                graphics.FillRectangle(errorColorBrush, textPoint.X, textPoint.Y, textSize.Width, 2);

            if (task.CSFTriangulation)
            {
                // Right triangles with 50 px legs in each corner: camera 0 top-left, 1 top-right,
                // 2 bottom-right, 3 bottom-left.
                Point[] topLeftPoly = { new Point(0, 0), new Point(50, 0), new Point(0, 50) };
                Point[] topRightPoly = { new Point(this.Width, 0), new Point(this.Width - 50, 0), new Point(this.Width, 50) };
                Point[] botRightPoly = { new Point(this.Width, this.Height), new Point(this.Width - 50, this.Height), new Point(this.Width, this.Height - 50) };
                Point[] botLeftPoly = { new Point(0, this.Height), new Point(0, this.Height - 50), new Point(50, this.Height) };

                FillPolygon(graphics, task.MaxCSFTriangulationErrorCam, task.CurrentTriangulationPass, task.MaxCSFTriangulationErrorCamPair, task.CurrentTriangulationPassPair, task.DroppedOutCam, 0, topLeftPoly);
                FillPolygon(graphics, task.MaxCSFTriangulationErrorCam, task.CurrentTriangulationPass, task.MaxCSFTriangulationErrorCamPair, task.CurrentTriangulationPassPair, task.DroppedOutCam, 1, topRightPoly);
                FillPolygon(graphics, task.MaxCSFTriangulationErrorCam, task.CurrentTriangulationPass, task.MaxCSFTriangulationErrorCamPair, task.CurrentTriangulationPassPair, task.DroppedOutCam, 2, botRightPoly);
                FillPolygon(graphics, task.MaxCSFTriangulationErrorCam, task.CurrentTriangulationPass, task.MaxCSFTriangulationErrorCamPair, task.CurrentTriangulationPassPair, task.DroppedOutCam, 3, botLeftPoly);
            }

            if (fullErrorInfo)
            {
                // Draw the error lines at the bottom of the error graph
                int error_height = (area.Y + area.Height) - textPoint.Y;
                graphics.FillRectangle(System.Drawing.Brushes.Yellow, new Rectangle(center.X - errPlot_HalfDimension, textPoint.Y, errPlot_HalfDimension * 2, error_height));

                // Same scaling as the plot bars: the error as a fraction of the threshold times
                // the area width, capped at full width.
                int width = (int)(((task.UseAvgError ? task.AvgErrorForCurrentTriangulation : task.MaxErrorForCurrentTriangulation) / errorThreshold) * area.Width);
                width = width <= area.Width ? width : area.Width;
                int pwidth = (int)((task.MaxErrorForCurrentDraw / errorThreshold) * area.Width);
                pwidth = pwidth <= area.Width ? pwidth : area.Width;

                graphics.FillRectangle(System.Drawing.Brushes.LightPink, new Rectangle(center.X - errPlot_HalfDimension, textPoint.Y, pwidth, error_height));
                graphics.FillRectangle(System.Drawing.Brushes.Red, new Rectangle(center.X - errPlot_HalfDimension, textPoint.Y, width, error_height));
            }
        }
        #endregion

        #region Error color functions
        /// <summary>
        /// With fullErrorInfo, errors below a tiny cutoff give translucent black. Other errors
        /// blend from green to red as the error approaches the threshold. Without fullErrorInfo,
        /// the color is red above the threshold and green otherwise.
        /// </summary>
        private Color GetErrorColor(double maxError)
        {
            if (fullErrorInfo)
            {
                if (maxError < 4.7683712978141557e-07)
                {
                    return Color.FromArgb(40, 0, 0, 0);
                }
                else
                {
                    // The value named green goes into the red channel and red into the green
                    // channel. For example, threshold 2.5 and error 0.5 give R = 51, G = 204, so
                    // the color is mostly green.
                    int red = (int)Math.Max(Math.Min((errorThreshold - maxError) * 255 / errorThreshold, 255), 0);
                    int green = (int)Math.Max(Math.Min(maxError * 255 / errorThreshold, 255), 0);
                    return Color.FromArgb(green, red, 0);
                }

            }
            else if (maxError > errorThreshold)
            {
                return Color.FromArgb(200, 0, 0);
            }
            else
            {
                return Color.FromArgb(0, 200, 0);
            }
        }

        /// <summary>
        /// Green only when the triangulation, pair and dropped-out-camera checks all pass; any
        /// failure gives red.
        /// </summary>
        private Color GetErrorColor()
        {
            BaseDrawTestTask baseDrawTestTask = task as BaseDrawTestTask;
            if (baseDrawTestTask.CurrentTriangulationPass && baseDrawTestTask.CurrentTriangulationPassPair && baseDrawTestTask.CamDroppedOutTestPass)
            {
                return Color.FromArgb(0, 200, 0);
            }
            else
            {
                return Color.FromArgb(200, 0, 0);
            }
        }
        #endregion

        #region Camera Colors

        /// <summary>
        /// The name hides System.Drawing.Brushes inside this class, which is why the other methods
        /// spell that class out in full. Callers must dispose the returned brush.
        /// </summary>
        private Brush Brushes(int cameraIndex, int alpha)
        {
            return new SolidBrush(Color.FromArgb(alpha, CameraColors(cameraIndex)));
        }
        /// <summary>
        /// Fixed colors for camera indices 0 to 7; any other index is gray.
        /// </summary>
        private Color CameraColors(int cameraIndex)
        {
            switch (cameraIndex)
            {
                case 0: return Color.Red;
                case 1: return Color.Blue;
                case 2: return Color.Brown;
                case 3: return Color.Green;
                case 4: return Color.Purple;
                case 5: return Color.MediumPurple;
                case 6: return Color.Orange;
                case 7: return Color.DarkOrange;
                default: return Color.Gray;
            }
        }
        #endregion
        #endregion

        #region Draw Methods
        /// <summary>
        /// Initialize funnels
        /// </summary>
        private void InitFunnels()
        {
            if (task != null)
            {
                var baseDrawTestTask = task as BaseDrawTestTask;
                
                // The pixel-per-millimetre scales are baked in, so this must run again whenever
                // the panel size changes.
                for (uint i = 0; i < nFunnels; i++)
                {
                    funnels[i] = new Funnel(baseDrawTestTask.StartPoint(i),
                                            baseDrawTestTask.EndPoint(i),
                                            baseDrawTestTask.StartAccuracy,
                                            baseDrawTestTask.EndAccuracy,
                                            baseDrawTestTask.EndLength,
                                            (float)Size.Width / usScreenWidthInMM,
                                            (float)Size.Height / usScreenHeightInMM);
                }
            }
        }

        /// <summary>
        /// Draws funnels
        /// </summary>
        private void DrawFunnels()
        {
            if (task != null)
            {
                var baseDrawTestTask = task as BaseDrawTestTask;

                lock (lockObject)
                {
                    // Wipes the entire buffer, including touch paths and pass/fail fills, before
                    // drawing the outlines.
                    gOff.FillRectangle(new SolidBrush(Color.FromArgb(240, 240, 240)), 0, 0, offScreenImg.Width, offScreenImg.Height);

                    for (uint i = 0; i < nFunnels; i++)
                    {
                        gOff.DrawEllipse(new Pen(Color.Black, 3), baseDrawTestTask.GetLineStartCircleSize(i, this.Size));
                        funnels[i].Draw(gOff, Pens.Black);
                    }
                }
            }
        }

        /// <summary>
        /// Draws allowable range of the user edge offset setting.
        /// </summary>
        private void DrawEdgeOffset()
        {
            if (task != null)
            {
                var baseDrawTestTask = task as BaseDrawTestTask;

                lock (lockObject)
                {
                    // The offset is in millimetres; the frame is inset by it on every side. For
                    // example, 10 mm on a 1080 px, 270 mm screen gives h = 40 px.
                    if (baseDrawTestTask.EdgeOffset > 0)
                    {
                        int h = (int)(Size.Height * baseDrawTestTask.EdgeOffset / usScreenHeightInMM),
                            w = (int)(Size.Width * baseDrawTestTask.EdgeOffset / usScreenWidthInMM);

                        gOff.DrawRectangle(new Pen(Color.FromArgb(255, 150, 150)), w, h, Size.Width - 2 * w, Size.Height - 2 * h);
                    }
                }
            }
        }

        /// <summary>
        /// Erase funnel
        /// </summary>
        /// <param name="uiLineNumber"></param>
        private void ClearFunnel(uint uiLineNumber)
        {
            if (task != null)
            {
                var baseDrawTestTask = task as BaseDrawTestTask;
                lock (lockObject)
                {
                    // Erases the funnel, then refills and outlines its start circle so the fill
                    // and half-pie from a previous attempt disappear.
                    funnels[uiLineNumber].Clear(gOff);
                    RectangleF r = baseDrawTestTask.GetLineStartCircleSize(uiLineNumber, this.Size);
                    using (SolidBrush brush = new SolidBrush(frmColor))
                        gOff.FillEllipse(brush, r);
                    gOff.DrawEllipse(Pens.Black, r);
                }
            }
        }

        private void ResetLineStatus()
        {
            var baseDrawTestTask = task as BaseDrawTestTask;

            if (baseDrawTestTask != null)
            {
                // Both the line status and the stored history are reset, so the task starts the
                // test afresh.
                baseDrawTestTask.ResetLineStatus();
                baseDrawTestTask.ClearLineHistory();
            }
        }

        /// <summary>
        /// Clears the drawing and the task's progress together; a cleared screen with old status
        /// kept would not match.
        /// </summary>
        private void ClearScreen()
        {
            DrawFunnels();
            DrawEdgeOffset();

            ResetLineStatus();
        }
        #endregion

        #region Keyboard Handler
        /// <summary>
        /// Returns true when the key was handled, so the caller can skip its own processing.
        /// </summary>
        public bool HandleOnKeyUp(System.Windows.Forms.KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case System.Windows.Forms.Keys.D0:
                case System.Windows.Forms.Keys.C:
                case System.Windows.Forms.Keys.NumPad0:
                    ClearScreen();
                    break;

                case System.Windows.Forms.Keys.S:
                case System.Windows.Forms.Keys.D5:
                case System.Windows.Forms.Keys.NumPad5:
                    // The lock keeps any drawing into the buffer from happening while the task
                    // saves.
                    lock (lockObject)
                    {
                        (task as BaseDrawTestTask).SaveDrawScreen();
                    }
                    break;

                case System.Windows.Forms.Keys.D:
                case System.Windows.Forms.Keys.D1:
                case System.Windows.Forms.Keys.NumPad1:
                    {
                        // The task decides completeness; the current buffer is handed over with
                        // the result.
                        bool isComplete = (task as BaseDrawTestTask).IsComplete();
                        lock (lockObject)
                        {
                            (task as BaseDrawTestTask).SetComplete(isComplete, offScreenImg);
                        }
                        break;
                    }
                case System.Windows.Forms.Keys.Escape:
                case System.Windows.Forms.Keys.NumPad9:
                // Cancel reports the test as not complete and still passes the current buffer.
                case System.Windows.Forms.Keys.D9:
                    lock (lockObject)
                    {
                        (task as BaseDrawTestTask).SetComplete(false, offScreenImg);
                    }
                    break;
                default:
                    // Unlisted keys are reported as unhandled.
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Explicit Ui members forward to the Control methods of the same name.
        /// </summary>
        void Ui.Show()
        {
            this.Show();
        }
        void Ui.Hide()
        {
            this.Hide();
        }
        #endregion
    }
}
