/*
 * Shows the stages of a calibration task on an off-screen bitmap that fills the panel, and copies
 * that bitmap to the screen in OnPaint. Setting Task subscribes to the task's events, rebuilds the
 * bitmap, resets the labels and hides the cursor. The task's events are marshalled onto the UI
 * thread by the handlers, which draw patterns, targets and accuracy text into the bitmap and then
 * call Invalidate. The bitmap and its Graphics are replaced under lockobject in the Task setter,
 * OnPaint and OnResize. A resize redraws the pattern for the stage named in stageLabel, and task
 * completion shows the cursor and hides the panel.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

using BlackBox.Core.Tasks;

namespace BlackBox.Gui
{
	internal class CyclopsCalibrationPanel : AbstractPanel, Ui
	{
        private readonly System.Drawing.Color frmColor = System.Drawing.Color.FromArgb(240, 240, 240);

        /// <summary>
        /// Serves two roles: it is the stage label's font size in points, and in the accuracy
        /// drawing it is a pixel gap below each target and the extra width of the red ring, so
        /// changing it moves all of these.
        /// </summary>
        private const float penWidth = 20;
        /// <summary>
        /// Side of the square PictureBox centred in the panel; every label is stacked upward from
        /// its top edge at (Height - 240) / 2.
        /// </summary>
        private const int cyclopsPanelSize = 240;

		#region GUI elements
		/// <summary>
		/// Holds the assigned ITask, while calTask holds the same object cast to
		/// CyclopsCalibrationTask for the calibration events, pattern, points and target size.
		/// </summary>
		private ITask task;
        private CyclopsCalibrationTask calTask;
        private PictureBox cyclopsPanel;
        private Label stageLabel;
        private Label instructionLabel;
        private Label positionLabel;

        readonly Font errorFont = new Font(FontFamily.GenericSansSerif, 10, FontStyle.Regular);

		/// <summary>
		/// All drawing goes into this Graphics over image rather than to the screen; OnPaint copies
		/// image onto the panel.
		/// </summary>
		private Graphics graphics;
		private Brush formBrush = new SolidBrush (System.Drawing.Color.FromArgb (240, 240, 240));
		private SolidBrush blackBrush = new SolidBrush (Color.Black);
		private Pen blackPen = new Pen (Color.Black);    
		private SolidBrush whiteBrush = new SolidBrush (Color.White);
        private Bitmap image = null;
        /// <summary>
        /// Guards the replacement of image and graphics so that OnPaint never draws a bitmap that
        /// is being disposed.
        /// </summary>
        private object lockobject = new object();
		#endregion

		public CyclopsCalibrationPanel () : base ()
		{
			HideInfoPanel = true;

            cyclopsPanel = new PictureBox();
            // Centred using the size at construction; OnResize recentres the box once the docked
            // size is known.
            cyclopsPanel.Location = new Point((this.Width - cyclopsPanelSize) / 2, (this.Height - cyclopsPanelSize) / 2);
            cyclopsPanel.Size = new Size(cyclopsPanelSize,cyclopsPanelSize);
            cyclopsPanel.BackColor = Color.Transparent;
            this.Controls.Add(cyclopsPanel);

            stageLabel = new Label();
            stageLabel.Font = new Font("Arial", penWidth);
            stageLabel.Size = stageLabel.PreferredSize;
            this.Controls.Add(stageLabel);

            instructionLabel = new Label();
            instructionLabel.Size = instructionLabel.PreferredSize;
            this.Controls.Add(instructionLabel);

            positionLabel = new Label();
            positionLabel.Size = positionLabel.PreferredSize;
            this.Controls.Add(positionLabel);

			this.Dock = DockStyle.Fill;
            this.DoubleBuffered = true;

			this.SuspendLayout();
			this.ResumeLayout (false);
		}

		// the type of Task that this class implements
		public Type OwnedTaskType { get { return typeof (CyclopsCalibrationTask); } }

		public ITask Task {
			get { return task; }
			set {

                // Detaches from the previous task first so that its events stop drawing on this
                // panel; the handlers on calTask are removed even when the new value is null.
                if (task != null)
				task.Completing -= OnComplete;
                if (calTask != null)
                {
                    calTask.OnCalibrationUpdate -= this.OnStatusUpdate;
                    calTask.OnTouchAccuracyUpdate -= this.OnTouchAccuracyUpdate;
                    calTask.OnCyclopsModeChanged -= this.OnCyclopsModeChanged;
                    calTask.OnCyclopsPositionChanged -= this.OnCyclopsPositionChanged;
                }

                task = value;

				//Set up drawing memory
				if (task != null)
				{
                    task.Completing += OnComplete;
                    lock (lockobject)
                    {
                        // The Graphics is disposed before the bitmap it draws into; the new bitmap
                        // takes the current size and the form colour.
                        if (graphics != null) graphics.Dispose();
                        if (image != null) image.Dispose();
                        image = new Bitmap(Width, Height);
                        graphics = Graphics.FromImage(image);
                        graphics.FillRectangle(formBrush, 0, 0, image.Width, image.Height);
                    }
                    positionLabel.Text = "";
                    instructionLabel.Text = "Please plug in the Cyclops camera";
                    instructionLabel.Size = instructionLabel.PreferredSize;
                    // Puts the label's bottom 10 px above the camera box, e.g. Height 1080 gives a
                    // box top of 420 and y = 410 - label height.
                    instructionLabel.Location = new Point((this.Width - instructionLabel.Width) / 2, (this.Height - cyclopsPanelSize) / 2 - instructionLabel.Height - 10);
                    stageLabel.Text = "Waiting For Cyclops Camera";
                    stageLabel.Size = stageLabel.PreferredSize;
                    // Stacks the stage label above the instruction label, leaving 30 px plus room
                    // for positionLabel, whose text is still empty here.
                    stageLabel.Location = new Point((this.Width - stageLabel.Width) / 2, (this.Height - cyclopsPanelSize) / 2 - instructionLabel.Height - 30 - positionLabel.Height - stageLabel.Height);
                    
                    calTask = task as CyclopsCalibrationTask;
                    calTask.OnCalibrationUpdate += this.OnStatusUpdate;
                    if (calTask.settings.bAdvancedMode)
                    {
                        // Only in advanced mode does the task get the PictureBox's window handle
                        // to render into.
                        calTask.AttachCyclopsDisplayHandle(cyclopsPanel.Handle);
                    }
                    
                    calTask.OnTouchAccuracyUpdate += this.OnTouchAccuracyUpdate;
                    calTask.OnCyclopsModeChanged += this.OnCyclopsModeChanged;
                    calTask.OnCyclopsPositionChanged += this.OnCyclopsPositionChanged;

                    // Stays hidden until OnComplete calls Cursor.Show.
                    Cursor.Hide();
				}
			}
		}

        #region draw calibration patterns

        /// <summary>
        /// Fills the whole bitmap with the task's Pattern brush. With drawMask, the region starts
        /// as the full panel, and a circle of radius TargetSize around each point is excluded from
        /// it, so repainting the region in the form colour leaves the pattern visible only inside
        /// the targets.
        /// </summary>
        private void DrawCalibrationPatterns(bool drawMask)
        {
            graphics.FillRectangle(calTask.Pattern, 0, 0, Size.Width, Size.Height);
            if (drawMask)
            {
                using (var r = new Region(new Rectangle(0, 0, Width, Height)))
                using (var gp = new GraphicsPath())
                {
                    foreach (PointF point in calTask.Points)
                    {
                        Point p = ToScreenGeometry(point.X, point.Y);
                        // The bounding box is 2*TargetSize square and centred on p, e.g.
                        // TargetSize 30 at (500,400) gives (470,370,60,60).
                        gp.AddEllipse(p.X - calTask.TargetSize, p.Y - calTask.TargetSize, calTask.TargetSize * 2, calTask.TargetSize * 2);
                    }
                    r.Exclude(gp);
                    graphics.FillRegion(formBrush, r);
                }
            }
        }

        #endregion

        #region event handlers

        public delegate void CyclopsPositionChangedDelegate(int fps, PointF pos);

        /// <summary>
        /// Invoke runs the same method synchronously on the UI thread, and the return stops the
        /// body from also running on the caller's thread.
        /// </summary>
        private void OnCyclopsPositionChanged(int fps, PointF pos)
        {
            if (InvokeRequired)
            {
                Invoke(new CyclopsPositionChangedDelegate(OnCyclopsPositionChanged), new object[] { fps, pos });
                return;
            }
            // With pos (3.5, 12.25) and fps 30 the text is "(03.50,12.25)\tFPS:30.00"; the integer
            // fps is also shown with two decimals.
            positionLabel.Text = "(" + pos.X.ToString("00.00") + "," + pos.Y.ToString("00.00") + ")\tFPS:" + fps.ToString("00.00");
            positionLabel.Size = positionLabel.PreferredSize;
            positionLabel.Location = new Point((this.Width - positionLabel.Width) / 2, (this.Height - cyclopsPanelSize) / 2 - instructionLabel.Height - 20 - positionLabel.Height);
            // The stage label is moved as well because the position label's height may have
            // changed with its new text.
            stageLabel.Location = new Point((this.Width - stageLabel.Width) / 2, (this.Height - cyclopsPanelSize) / 2 - instructionLabel.Height - 30 - positionLabel.Height - stageLabel.Height);
        }

        public delegate void CyclopsModeChangedDelegate(String stageLabel, String instruction);

        private void OnCyclopsModeChanged(String stageStr, String instructionStr)
        {
            if (InvokeRequired)
            {
                Invoke(new CyclopsModeChangedDelegate(OnCyclopsModeChanged), new object[] { stageStr, instructionStr });
                return;
            }
            // Acts only when the stage changes, so repeated notifications for the same stage
            // neither redraw the pattern nor add another circle.
            if (string.Compare(stageStr,stageLabel.Text) != 0)
            {
                // The masked pattern is drawn for these two stages and the full pattern for
                // continuous calibration, while any other stage leaves the bitmap as it is;
                // OnResize makes the same choice from stageLabel.Text, so the strings must match.
                if (string.Compare(stageStr, "Four-points Calibration") == 0 || string.Compare(stageStr, "Measure Accuracy") == 0)
                {
                    DrawCalibrationPatterns(true);
                }
                else if (string.Compare(stageStr, "Continuous Calibration") == 0)
                {
                    DrawCalibrationPatterns(false);
                }

                instructionLabel.Text = instructionStr;
                instructionLabel.Size = instructionLabel.PreferredSize;
                instructionLabel.Location = new Point((this.Width - instructionLabel.Width) / 2, (this.Height - cyclopsPanelSize) / 2 - instructionLabel.Height - 10);

                stageLabel.Text = stageStr;
                stageLabel.Size = stageLabel.PreferredSize;
                stageLabel.Location = new Point((this.Width - stageLabel.Width) / 2, (this.Height - cyclopsPanelSize) / 2 - instructionLabel.Height - 30 - positionLabel.Height - stageLabel.Height);
                //Initialisation stage, draws the plug-in graphic
                if (string.Compare(stageStr, "Cyclops Initialisation") == 0)
                {
                    // The circle starts right of the rightmost control and at the instruction
                    // label's bottom, with 80% of the smaller free extent, e.g. Width 1920, right
                    // 1100, Height 1080, bottom 400: min(820, 680)*0.8 = 544 and x = 1100 + 108.8.
                    int right = Math.Max(Math.Max(instructionLabel.Right, cyclopsPanel.Right), stageLabel.Right);
                    int bottom = instructionLabel.Bottom;

                    float size = Math.Min(Width - right, Height - bottom) * 0.8f;

                    graphics.DrawEllipse(blackPen, right + size * 0.2f, bottom, size, size);
                }
                // Requests a repaint so that OnPaint copies the updated bitmap.
                Invalidate();
            }
        }

        private void OnTouchAccuracyUpdate(PointF point, double error, double limit)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<PointF, double, double>(OnTouchAccuracyUpdate), new object[] { point, error, limit });
                return;
            }
            // Three decimals, e.g. 0.1234 mm becomes "0.123".
            string str = string.Format("Touch accuracy in mm:{0:0.000}", error);
            SizeF size = graphics.MeasureString(str, errorFont);
            Point p = ToScreenGeometry(point.X, point.Y);
            // An error within the limit fills the target green; otherwise a 10 px red ring is
            // drawn, offset 10 px and widened by penWidth, so that it stays centred around the
            // target. In both cases a form-coloured box 5 px larger than the text first covers any
            // earlier reading below the target.
            if (error <= limit)
            {
                graphics.FillEllipse(Brushes.Green, p.X - calTask.TargetSize, p.Y - calTask.TargetSize, calTask.TargetSize * 2, calTask.TargetSize * 2);
                graphics.FillRectangle(formBrush, p.X - size.Width / 2, p.Y + calTask.TargetSize + size.Height / 2 + penWidth, size.Width + 5, size.Height + 5);
                graphics.DrawString(str, errorFont, blackBrush, p.X - size.Width / 2, p.Y + calTask.TargetSize + size.Height / 2 + penWidth);
            }
            else
            {
                using (var redPen = new Pen(Color.Red, 10))
                    graphics.DrawEllipse(redPen, p.X - calTask.TargetSize - 10, p.Y - calTask.TargetSize - 10, calTask.TargetSize * 2 + penWidth, calTask.TargetSize * 2 + penWidth);
                graphics.FillRectangle(formBrush, p.X - size.Width / 2, p.Y + calTask.TargetSize + size.Height / 2 + penWidth, size.Width + 5, size.Height + 5);
                graphics.DrawString(str, errorFont, blackBrush, p.X - size.Width / 2, p.Y + calTask.TargetSize + size.Height / 2 + penWidth);
            }
            Invalidate();
        }

        /// <summary>
        /// Covers the target at the reported point with a white disc of radius TargetSize.
        /// </summary>
        private void OnStatusUpdate(object sender, PointEventArgs arg)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<object, PointEventArgs>(OnStatusUpdate), new object[] { sender, arg });
                return;
            }
            Point p = ToScreenGeometry(arg.Point.X, arg.Point.Y);
                graphics.FillEllipse(whiteBrush, p.X - calTask.TargetSize, p.Y - calTask.TargetSize, calTask.TargetSize * 2, calTask.TargetSize * 2);
            Invalidate();
        }

        /// <summary>
        /// Scales by the panel's current size over 32767, e.g. width 1920 and X 16384 give
        /// 1920*16384/32767 ≈ 960.03, which becomes 960.
        /// </summary>
        private Point ToScreenGeometry(float pointX, float pointY)
        {
            var panelSize = Size;
            return new Point((int)(panelSize.Width * pointX / 32767f), (int)(Size.Height * pointY / 32767f));
        }

        /// <summary>
        /// Balances the Cursor.Hide in the Task setter.
        /// </summary>
        private void OnComplete(ITask sender, TaskEventArgs args)
        {
            // invoke GUI code on the main thread
            this.InvokeIfRequired(delegate
            {
                Cursor.Show();
                Hide();
            });
        }

        #endregion

        #region view handlers

        /// <summary>
        /// Before any bitmap exists, one is created at the current size and nothing is drawn in
        /// that pass; otherwise the bitmap is copied at the origin.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
		{
            base.OnPaint(e);

            lock (lockobject)
            {
                if (image == null)
                {
                    image = new Bitmap(Width, Height);
                    graphics = Graphics.FromImage(image);
                } 
                else
                {
                    e.Graphics.DrawImage(image, 0, 0);
                }
            }
		}

        public void Close()
        {
            
        }

        protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);

            // Returns early on a zero or negative size, such as when minimised, because a Bitmap
            // needs positive dimensions.
            if (Width <= 0 || Height <= 0)
                return;

            lock (lockobject)
            {
                if (graphics != null) graphics.Dispose();
                if (image != null) image.Dispose();
                image = new Bitmap(Width, Height);
                graphics = Graphics.FromImage(image);
                // Only the stage pattern is redrawn below, so targets, accuracy marks and the
                // plug-in circle drawn earlier are lost on resize.
                graphics.FillRectangle(formBrush, 0, 0, image.Width, image.Height);

                if (calTask != null)
                {                   
                    if (string.Compare(stageLabel.Text, "Four-points Calibration") == 0 || string.Compare(stageLabel.Text, "Measure Accuracy") == 0)
                    {
                        DrawCalibrationPatterns(true);
                    }
                    else if (string.Compare(stageLabel.Text, "Continuous Calibration") == 0)
                    {
                        DrawCalibrationPatterns(false);
                    }
                }

                instructionLabel.Size = instructionLabel.PreferredSize;
                instructionLabel.Location = new Point((this.Width - instructionLabel.Width) / 2, (this.Height - cyclopsPanelSize) / 2 - instructionLabel.Height - 10);

                stageLabel.Size = stageLabel.PreferredSize;
                stageLabel.Location = new Point((this.Width - stageLabel.Width) / 2, (this.Height - cyclopsPanelSize) / 2 - instructionLabel.Height - 30 - positionLabel.Height - stageLabel.Height);

                // Labels and camera box are recentred for the new size.
                cyclopsPanel.Location = new Point((this.Width - cyclopsPanelSize) / 2, (this.Height - cyclopsPanelSize) / 2);
            }
		}
        #endregion

        #region Interfaces
        /// <summary>
        /// Returns false, so key-up events are reported as not handled.
        /// </summary>
        public bool HandleOnKeyUp(KeyEventArgs e) { return false; }

        /// <summary>
        /// Explicit Ui members forward to the Control's own Show and Hide.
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
