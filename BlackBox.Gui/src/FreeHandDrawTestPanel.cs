/*
 * Runs a freehand touch-drawing test. The panel keeps an off-screen bitmap that copies everything
 * drawn on screen, so it can be repainted, cloned by the task through OnScreenCapture, or handed
 * over on cancel. Assigning Task hooks up the touch, line-status and completion events, blanks the
 * bitmap and draws the layout: shaded bands, corner pies and dashed guides. Each touch sample can
 * draw a dot or a segment coloured by triangulation error, on screen and on the bitmap, and
 * refreshes an error text block. lockObject guards the bitmap and its Graphics, which are replaced
 * on resize and on task change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using BlackBox.Core;
using BlackBox.Core.Tasks;
using Durian.Interop.TouchScreen;

namespace BlackBox.Gui
{
	class FreeHandDrawTestPanel : AbstractPanel, Ui
	{
		/// <summary>
		/// Half the side of the error text area, in pixels. The text starts this far left of and
		/// above its anchor, and is cleared 180 px wide. LineStatusUpdate also uses this value, 90,
		/// as the sweep angle of its corner pies, so changing it changes those pies too.
		/// </summary>
		private const int errPlot_HalfDimension = 90;

		/// <summary>
		/// Held around every use of offScreenImg and gOff. They are disposed and replaced on resize
		/// and on task change, and the capture delegate clones the bitmap. Monitor locks are
		/// re-entrant, so the nested locks in ClearScreen, DrawLayout and LineStatusUpdate on one
		/// thread do not block each other.
		/// </summary>
		private readonly   object  lockObject         = new object();
		private readonly   Brush   formBrush          = new SolidBrush(Color.FromArgb(240, 240, 240));
		/// <summary>
		/// Alpha 128 makes the shaded bands translucent, so where bands and polygons overlap the
		/// gray gets darker.
		/// </summary>
		private readonly   Brush   grayBrush          = new SolidBrush(Color.FromArgb(128,210,210,210));
		private readonly   Pen     blackPen           = new Pen(Color.Black);
		private            PointF[]prevTouch          = new PointF[] { FreeHandDrawTestTask.UndefinedTouchPoint, FreeHandDrawTestTask.UndefinedTouchPoint };
		private            ITask   task;
		private            Bitmap  offScreenImg;
		private            Graphics gOff;
		private readonly   float   touchLineWidth     = 2;
		/// <summary>
		/// Copied from the task whenever Task is assigned. GetErrorColor uses it as the full-scale
		/// error.
		/// </summary>
		private            double  errorThreshold     = 1.0;
		private readonly   Font    errorFont          = new Font(FontFamily.GenericSansSerif, 8.0f, FontStyle.Regular);
		private readonly   Brush   errorBrush         = new SolidBrush(Color.FromArgb(0, 0, 0));
		private readonly   Point   errorPos           = new Point(100,100);
		private readonly   Brush   backgroundBrush    = new SolidBrush(Control.DefaultBackColor);
		private readonly   Size    errPlot_HalfSize   = new Size(errPlot_HalfDimension,errPlot_HalfDimension);
		private readonly   Size    errPlot_Size       = new Size(errPlot_HalfDimension*2, errPlot_HalfDimension*2);
		private readonly   Pen     greenPen           = new Pen(Color.FromArgb(255,0,200,0),2);
		private readonly   Pen     burlyWoodPen       = new Pen(Color.BurlyWood,2);

		private FreeHandDrawTestTask    drawTestTask;
		private Label                   labelInstructions;

		public FreeHandDrawTestPanel()
		{
			this.HideInfoPanel = true;
			this.Dock       = DockStyle.Fill;
			this.DoubleBuffered = true;

			SuspendLayout();
			ResumeLayout(false);

			labelInstructions           = new Label();
			// The keys listed here match the cases handled in HandleOnKeyUp.
			labelInstructions.Text      = "C or 0 = Clear\nS or 5 = Save\nEsc or 9 = Cancel";
			labelInstructions.Size      = labelInstructions.PreferredSize;
			Controls.Add(labelInstructions);
		}

		public virtual Type OwnedTaskType
		{
			get { return typeof(FreeHandDrawTestTask); }
		}

		public ITask Task
		{
			get { return task; }
			// Before switching tasks, the setter detaches the capture delegate and every handler
			// from the old task, so that task no longer draws into this panel. For a new task, it
			// rebuilds the bitmap at the current size, reloads the threshold and installs the
			// capture delegate. It draws the layout before subscribing, so the first touch lands
			// on a prepared bitmap.
			set
			{
				if (task != null)
				{
					drawTestTask = task as FreeHandDrawTestTask;
					this.drawTestTask.OnScreenCapture = null;
					drawTestTask.OnLineStatusUpdate -= LineStatusUpdate;
					drawTestTask.OnTouchData        -= OnTouchDataReceive;
					task.Completing                 -= OnComplete;
				}

				task = value;
				if (task != null)
				{
					lock(lockObject)
					{
						if (gOff != null) gOff.Dispose();
						if (offScreenImg != null) offScreenImg.Dispose();
						offScreenImg = new Bitmap(this.Width, this.Height);
						gOff = Graphics.FromImage(offScreenImg);
						gOff.FillRectangle(formBrush, 0, 0, offScreenImg.Width, offScreenImg.Height);
					}

					drawTestTask    = task as FreeHandDrawTestTask;
					errorThreshold  = drawTestTask.ErrorThreshold;
					prevTouch       = new PointF[] { FreeHandDrawTestTask.UndefinedTouchPoint, FreeHandDrawTestTask.UndefinedTouchPoint };

					this.drawTestTask.OnScreenCapture  = () =>
					{
						Bitmap result;

						lock(lockObject)
						{
							// Cloning under the lock gives the caller its own bitmap. Later
							// strokes, or a resize that disposes offScreenImg, cannot affect the
							// capture.
							result = (Bitmap) offScreenImg.Clone();
						}

						return result;
					};

					DrawLayout();
					task.Completing                  += OnComplete;
					drawTestTask.OnTouchData         += OnTouchDataReceive;
					drawTestTask.OnLineStatusUpdate  += LineStatusUpdate;
				}
			}
		}

		private Size GetCornerSize()
		{
			return new Size();
		}

		/// <summary>
		/// Points arrive as fractions of the panel and are scaled by Width and Height. For example,
		/// (0.5, 0.25) on an 800x600 panel becomes (400, 150). Status 1 draws a 2x2 dot. Any other
		/// status joins prevPoint to curPoint. Contact 0 is coloured by error; other contacts are
		/// magenta.
		/// </summary>
		private void OnTouchDataReceive(uint deviceId, int contactId, byte status, uint numTouches, PointF prevPoint, PointF curPoint, TriangulationError error)
		{
			UpdateTriangulationErrors(gOff, error.fErrorAvg, error.fErrorMax, drawTestTask.MaxErrorForCurrentDraw, error.nErrorMaxCamera);

			// The colour depends on the square root of either the average or the maximum error, as
			// the task's UseAvgError selects.
			var errorContour = drawTestTask.UseAvgError ? Math.Sqrt(error.fErrorAvg) : Math.Sqrt(error.fErrorMax);
			var color        = contactId == 0 ? this.GetErrorColor(errorContour) : Color.Magenta;

			if (status == 1)
			{   // Draw dot... on touch down
				using (var brush = new SolidBrush(color))
				using (var screen = this.CreateGraphics())
				{
					screen.FillRectangle(brush, new RectangleF(curPoint.X *this.Width, curPoint.Y *this.Height, touchLineWidth, touchLineWidth));
					lock(lockObject)
					{
						if (offScreenImg != null)
							gOff.FillRectangle(brush, new RectangleF(curPoint.X *this.Width, curPoint.Y *this.Height, touchLineWidth, touchLineWidth));
					}
				}
			}
			else
			{   // Connect the dots...
				// For some reason we get random points on contact lifts that go wild ~1920x1080
				// Filter them by length
				if (prevPoint != FreeHandDrawTestTask.UndefinedTouchPoint)
				{
					var p1to = new PointF(prevPoint.X*this.Width, prevPoint.Y*this.Height);
					var p2to = new PointF(curPoint.X*this.Width, curPoint.Y*this.Height);
					// This is the segment length in pixels. For example, from (400,150) to
					// (490,270) the differences are 90 and 120, so d is 150. That segment is
					// rejected, because the test below is strictly less than 150.
					var d    = Math.Sqrt(Math.Pow(p2to.X-p1to.X,2)+Math.Pow(p2to.Y-p1to.Y,2));

					if (d < 150)
					{
						// A zero-length segment, where the point did not move, is drawn only when
						// status is 3. Any moved segment is drawn whatever the status.
						if (!((prevPoint.X == curPoint.X && prevPoint.Y == curPoint.Y) && (status != 3)))
						{
							using (var pen = new Pen(color, touchLineWidth))
							using (var screen = this.CreateGraphics())
							{
								screen.DrawLine(pen, p1to, p2to);
								lock(lockObject)
								{
									if (offScreenImg != null)
										gOff.DrawLine(pen, p1to, p2to);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Hides the panel when the task completes. The Hide call goes through InvokeIfRequired
		/// instead of being made directly.
		/// </summary>
		void OnComplete(ITask sender, TaskEventArgs args)
		{
			this.InvokeIfRequired(() =>
				Hide());
		}

		/// <summary>
		/// On the first paint there is no bitmap yet. This paint creates one and calls ClearScreen,
		/// whose DrawLayout invalidates the panel, so the layout appears on the next paint. Later
		/// paints copy the bitmap to the screen.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			lock(lockObject)
			{
				if (offScreenImg == null)
				{
					offScreenImg = new Bitmap(this.Width, this.Height);
					gOff = Graphics.FromImage(offScreenImg);
					gOff.FillRectangle(formBrush, 0, 0, offScreenImg.Width, offScreenImg.Height);
					ClearScreen();
				}
				else
				{
					e.Graphics.DrawImage(offScreenImg, 0, 0);
				}
			}
		}

		public void Close()
		{
		}

		/// <summary>
		/// Replacing the bitmap discards every stroke drawn so far. Zero sizes are skipped because
		/// a Bitmap cannot be created with a zero dimension. The layout is redrawn only once a task
		/// is set, since DrawLayout reads drawTestTask.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);

			if (this.Width <= 0 || this.Height <= 0)
				return;

			lock(lockObject)
			{
				if (gOff != null) gOff.Dispose();
				if (offScreenImg != null) offScreenImg.Dispose();
				offScreenImg = new Bitmap(this.Width, this.Height);
				gOff = Graphics.FromImage(offScreenImg);
				gOff.FillRectangle(formBrush, 0, 0, offScreenImg.Width, offScreenImg.Height);
			}

			// Places the instruction label so that its right edge sits on the horizontal centre,
			// one fifth of the way down.
			labelInstructions.Location = new Point((Size.Width / 2) - labelInstructions.Size.Width, Size.Height / 5);

			if (task != null)
			{
				DrawLayout();
			}
		}

		/// <summary>
		/// A value of -1 means absent. If avgError is -1 the average line is left out. If
		/// maxErrorCam is -1 the camera index is left out of the max line. For an 800x600 panel,
		/// errPos is (400,240) and the text starts at (310,150). The area is cleared 180 px wide
		/// and as tall as the measured text, on screen and then on the bitmap.
		/// </summary>
		private void UpdateTriangulationErrors(Graphics graphics, double avgError, double maxError, double historicMaxError, short maxErrorCam)
		{
			// Draw services' triangulation error
			var errPos      = new Point(Width/2, (Height*2)/5);
			var textPos     = Point.Subtract(errPos,errPlot_HalfSize);

			var data        = "";

			if (avgError != -1)
				data += string.Format(CultureInfo.InvariantCulture, "Avg error: {0:0.00000000}\r\n", avgError);

			if (maxErrorCam == -1)
				data += string.Format(CultureInfo.InvariantCulture, "Max error: {0:0.00000000}\r\n", maxError);
			else
				data += string.Format(CultureInfo.InvariantCulture, "Max error({0}): {1:0.00000000}\r\n", maxErrorCam, maxError);


			data += string.Format(CultureInfo.InvariantCulture, "Historic max error: {0:0.00000000}", historicMaxError);

			SizeF txtSize;
			// The text is measured with the bitmap's Graphics, so the lock is needed while gOff
			// might be replaced.
			lock(lockObject) txtSize = gOff.MeasureString(data, errorFont);
			var height     = (int)txtSize.Height;
			// Clear the old one
			using (var screen = CreateGraphics())
			{
				screen.FillRectangle(backgroundBrush, new Rectangle(textPos, new Size(errPlot_Size.Width, height)));
				screen.DrawString(data, errorFont, errorBrush, textPos);
			}

			lock(lockObject)
			{
				if (offScreenImg != null)
				{
					// Clear the old one
					gOff.FillRectangle(backgroundBrush, new Rectangle(textPos, new Size(errPlot_Size.Width, height)));
					gOff.DrawString(data, errorFont, errorBrush, textPos);
				}
			}
		}

		/// <summary>
		/// The argument is the square root of an error. With FullErrorInfo, values below the small
		/// cutoff return a faint translucent black. Other values get a red-to-green blend scaled by
		/// errorThreshold. For example, with a threshold of 1.0 and a value of 0.25, r is 63 and g
		/// is 191. At or above the threshold the colour is pure red. Without FullErrorInfo the
		/// colour is simply dark red above the threshold and dark green otherwise.
		/// </summary>
		private Color GetErrorColor(double maxError)
		{
			if (drawTestTask.FullErrorInfo)
			{
				// Epsilon range 
				if (maxError < 0.00000047683712978141557)
				{
					return Color.FromArgb(40, 0, 0, 0);
				}
				else
				{
					var g = (int) Math.Max(Math.Min((errorThreshold-maxError)*255/errorThreshold, 255), 0);
					var r = (int) Math.Max(Math.Min(maxError*255/errorThreshold, 255), 0);
					return Color.FromArgb(r, g, 0);
				}
			}
			else
			{
				if (maxError > errorThreshold)
					return Color.FromArgb(200, 0, 0);
				else
					return Color.FromArgb(0, 200, 0);
			}
		}

		/// <summary>
		/// w and h are the corner pie radii, taken from the task as fractions of the panel size.
		/// For example, a ratio of 0.1 on an 800-pixel width gives w = 80. All drawing goes to the
		/// bitmap only. The closing Invalidate makes it visible on the next paint.
		/// </summary>
		private void DrawLayout()
		{
			lock(lockObject)
			{
			// Draw standard demonstration layout
			float w = drawTestTask.PieToScreenWidthRatio  * Width;
			float h = drawTestTask.PieToScreenHeightRatio * Height;

			// Clear area next to corners
			if (drawTestTask.DrawCrossScreenLines)
			{
				// These are bands h tall along the top and bottom and w wide along the left and
				// right, drawn in the translucent gray.
				gOff.FillRectangle(grayBrush, 0, 0,                  (float)Width, h);
				gOff.FillRectangle(grayBrush, 0, 0,                  w,            (float)Height);
				gOff.FillRectangle(grayBrush, Width-w, 0,            w,            (float)Height);
				gOff.FillRectangle(grayBrush, 0, Height-h, (float)Width,           h);

				if (drawTestTask.BoundCentreCross)
				{
					// This hexagon is a diagonal band running from the top-left corner to the
					// bottom-right corner. p2 below mirrors it for the other diagonal.
					var p = new PointF[]
					{
						new PointF(0,     0),         new PointF(w,     0),
						new PointF(Width, Height-h),  new PointF(Width, Height),
						new PointF(Width-w, Height),  new PointF(0,     h) 
					};
					gOff.FillPolygon(grayBrush, p);

					var p2 = new PointF[]
					{
						new PointF(Width,     0),     new PointF(Width-w, 0),
						new PointF(0,   Height-h),    new PointF(0,       Height),
						new PointF(w,           Height),  new PointF(Width,   h) 
					};
					gOff.FillPolygon(grayBrush, p2);
				}
			}

			if (drawTestTask.ShowDrawingLayout)
			{
				if (drawTestTask.DrawCrossScreenLines)
				{
					var goldPen             = new Pen(Color.Goldenrod, 2.0f);
					goldPen.DashStyle       = DashStyle.Dash;

					// The dashed rectangle runs along the middle of the bands, inset by w/2 and
					// h/2. The two optional diagonals cross between its corners.
					gOff.DrawLine(goldPen,  w/2,             h/2,             Width-w/2,      h/2);
					gOff.DrawLine(goldPen,  Width-w/2,       h/2,             Width-w/2,      Height-h/2);
					gOff.DrawLine(goldPen,  Width-w/2,       Height-h/2,      w/2,            Height-h/2);
					gOff.DrawLine(goldPen,  w/2,             Height-h/2,      w/2,            h/2);

					if (drawTestTask.BoundCentreCross)
					{
						gOff.DrawLine(goldPen,  w/2,             h/2,             Width-w/2,      Height-h/2);
						gOff.DrawLine(goldPen,  Width-w/2,       h/2,             w/2,            Height-h/2);
					}
					goldPen.Dispose();
				}

				if(drawTestTask.DrawCornerLines && drawTestTask.BoundCorners)
				{
					var goldPen             = new Pen(Color.Goldenrod, 2.0f);

					goldPen.StartCap        = LineCap.RoundAnchor;
					goldPen.DashStyle       = DashStyle.Dash;
					goldPen.EndCap          = LineCap.ArrowAnchor;
					using (var arrowCap = new AdjustableArrowCap(8, 8))
						goldPen.CustomEndCap    = arrowCap;

					// GDI+ measures angles clockwise from the positive x axis, and the ellipse is
					// centred on the panel corner. So each 90-degree sweep shows only the quadrant
					// that lies inside the panel. The inner pies have radii of one third and two
					// thirds of w and h. The dashed arcs with arrow ends lie at one half and five
					// sixths.
					gOff.DrawPie(blackPen, 0-w/3, 0-h/3, w/3*2, h/3*2, 0,   90);
					gOff.DrawPie(blackPen, Width-w/3, 0-h/3, w/3*2, h/3*2, 90,  90);
					gOff.DrawPie(blackPen, Width-w/3, Height-h/3, w/3*2, h/3*2, 180, 90);
					gOff.DrawPie(blackPen, 0-w/3, Height-h/3, w/3*2, h/3*2, 270, 90);

					gOff.DrawArc(goldPen,  0-w/2,   0-h/2,  w,   h, 90,   -90);
					gOff.DrawArc(goldPen,  Width-w/2,   0-h/2,  w,      h,  90,    90);
					gOff.DrawArc(goldPen,  Width-w/2,   Height-h/2,  w,      h,  270,   -90);
					gOff.DrawArc(goldPen,  0-w/2,   Height-h/2,  w,      h,  270,    90);

					gOff.DrawPie(blackPen, 0-(w*2)/3, 0-(h*2)/3, (w*2)/3*2, (h*2)/3*2, 0,   90);
					gOff.DrawPie(blackPen, Width-(w*2)/3, 0-(h*2)/3, (w*2)/3*2, (h*2)/3*2, 90,  90);
					gOff.DrawPie(blackPen, Width-(w*2)/3, Height-(h*2)/3, (w*2)/3*2, (h*2)/3*2, 180, 90);
					gOff.DrawPie(blackPen, 0-(w*2)/3, Height-(h*2)/3, (w*2)/3*2, (h*2)/3*2, 270, 90);

					gOff.DrawArc(goldPen,  0-(w*5)/6,   0-(h*5)/6,  (w*5)/3,   (h*5)/3, 0,    90);
					gOff.DrawArc(goldPen,  Width-(w*5)/6,   0-(h*5)/6,  (w*5)/3,      (h*5)/3,  180,    -90);
					gOff.DrawArc(goldPen,  Width-(w*5)/6,   Height-(h*5)/6,  (w*5)/3,      (h*5)/3,  180,   90);
					gOff.DrawArc(goldPen,  0-(w*5)/6,   Height-(h*5)/6,  (w*5)/3,      (h*5)/3,  0,    -90);
					goldPen.Dispose();
				}
			}

			// The quarter pies of full radius w and h mark the four corner zones. They are drawn
			// whatever the task's layout flags are.
			gOff.DrawPie(blackPen, 0-w, 0-h, w*2, h*2, 0,   90);
			gOff.DrawPie(blackPen, Width-w, 0-h, w*2, h*2, 90,  90);
			gOff.DrawPie(blackPen, Width-w, Height-h, w*2, h*2, 180, 90);
			gOff.DrawPie(blackPen, 0-w, Height-h, w*2, h*2, 270, 90);

			// Redraws the status map after the layout, because the layout fill may have covered
			// it.
			LineStatusUpdate(drawTestTask.LineStatus);

			Invalidate();
			}
		}

		/// <summary>
		/// Draws a small status map at (Width/6, 5*Height/12), sized Width/6 by Height/6. For an
		/// 800x600 panel, r is (133,250,133,100), d is 26 and br is (146,263,107,74). The whole
		/// border area is refilled first, so keys missing from lineStatus leave their mark blank. A
		/// true value draws green; a false value draws burlywood.
		/// </summary>
		private void LineStatusUpdate(Dictionary<int, bool> lineStatus)
		{
			lock(lockObject)
			{
			var r       = new Rectangle(Width/6, (Height*5)/12, Width/6, Height/6);
			var border  = new Rectangle(Width/6-2, (Height*5)/12-2, Width/6+4, Height/6+4);
			var d       = (r.Width/10)*2;

			gOff.FillRectangle(formBrush, border);
			gOff.DrawRectangle(blackPen, border);
			// The pies are centred on the border corners and have radius d.
			gOff.DrawPie(blackPen, border.X-d, border.Y-d, d*2, d*2, 0, errPlot_HalfDimension);
			gOff.DrawPie(blackPen, border.X+border.Width-d, border.Y-d, d*2, d*2, errPlot_HalfDimension, errPlot_HalfDimension);
			gOff.DrawPie(blackPen, border.X+border.Width-d, border.Y+border.Height-d, d*2, d*2, 180, errPlot_HalfDimension);
			gOff.DrawPie(blackPen, border.X-d, border.Y+border.Height-d, d*2, d*2, 270, errPlot_HalfDimension);

			// br is inset by d/2 on each side, so the edge and diagonal marks stay clear of the
			// corner pies.
			var br      = new Rectangle(r.X+d/2, r.Y+d/2, r.Width-d, r.Height-d);

			// Top line
			if (lineStatus.ContainsKey(2))
				gOff.DrawLine(lineStatus[2] ? greenPen : burlyWoodPen, new Point(br.X, br.Y), new Point(br.X + br.Width, br.Y));

			// Left line
			if (lineStatus.ContainsKey(4))
				gOff.DrawLine(lineStatus[4] ? greenPen : burlyWoodPen, new Point(br.X, br.Y), new Point(br.X, br.Y + br.Height));

			// Right line
			if (lineStatus.ContainsKey(6))
				gOff.DrawLine(lineStatus[6] ? greenPen : burlyWoodPen, new Point(br.X + br.Width, br.Y), new Point(br.X + br.Width, br.Y + br.Height));

			// Bottom line
			if (lineStatus.ContainsKey(12))
				gOff.DrawLine(lineStatus[12] ? greenPen : burlyWoodPen, new Point(br.X, br.Y + br.Height), new Point(br.X + br.Width, br.Y + br.Height));

			// The diagonal marks, keys 3 and 8, are drawn only when the task bounds the centre
			// cross.
			if (drawTestTask.BoundCentreCross)
			{
				// First diagonal line
				if (lineStatus.ContainsKey(3))
					gOff.DrawLine(lineStatus[3] ? greenPen : burlyWoodPen, new Point(br.X, br.Y), new Point(br.X + br.Width, br.Y + br.Height));

				// Second diagonal line
				if (lineStatus.ContainsKey(8))
					gOff.DrawLine(lineStatus[8] ? greenPen : burlyWoodPen, new Point(br.X + br.Width, br.Y), new Point(br.X, br.Y + br.Height));
			}

			// Corner 1
			if (lineStatus.ContainsKey(16))
				gOff.DrawLines(lineStatus[16] ? greenPen : burlyWoodPen, new Point[] { new Point(r.X, r.Y+d/3), new Point(r.X+d/3, r.Y), new Point(r.X+d/3, r.Y+d/5) });

			// Corner 2
			if (lineStatus.ContainsKey(25))
				gOff.DrawLines(lineStatus[25] ? greenPen : burlyWoodPen, new Point[] { new Point(r.X+d*2/3, r.Y), new Point(r.X, r.Y+d*2/3), new Point(r.X+d/5, r.Y+d*2/3) });

			// Corner 3
			if (lineStatus.ContainsKey(64))
				gOff.DrawLines(lineStatus[64] ? greenPen : burlyWoodPen, new Point[] { new Point(r.X+r.Width, r.Y+d/3), new Point(r.X+r.Width-d/3, r.Y), new Point(r.X+r.Width-d/3, r.Y+d/5) });

			// Corner 4
			if (lineStatus.ContainsKey(100))
				gOff.DrawLines(lineStatus[100] ? greenPen : burlyWoodPen, new Point[] { new Point(r.X+r.Width-d*2/3, r.Y), new Point(r.X+r.Width, r.Y+d*2/3), new Point(r.X+r.Width-d/5, r.Y+d*2/3) });

			// Corner 5
			if (lineStatus.ContainsKey(144))
				gOff.DrawLines(lineStatus[144] ? greenPen : burlyWoodPen, new Point[] { new Point(r.X+r.Width, r.Y+r.Height-d/3), new Point(r.X+r.Width-d/3, r.Y+r.Height), new Point(r.X+r.Width-d/3, r.Y+r.Height-d/5) });

			// Corner 6
			if (lineStatus.ContainsKey(225))
				gOff.DrawLines(lineStatus[225] ? greenPen : burlyWoodPen, new Point[] { new Point(r.X+r.Width-d*2/3, r.Y+r.Height), new Point(r.X+r.Width, r.Y+r.Height-d*2/3), new Point(r.X+r.Width-d/5, r.Y+r.Height-d*2/3) });

			// Corner 7
			if (lineStatus.ContainsKey(256))
				gOff.DrawLines(lineStatus[256] ? greenPen : burlyWoodPen, new Point[] { new Point(r.X, r.Y+r.Height-d/3), new Point(r.X+d/3, r.Y+r.Height), new Point(r.X+d/3, r.Y+r.Height-d/5) });

			// Corner 8
			if (lineStatus.ContainsKey(400))
				gOff.DrawLines(lineStatus[400] ? greenPen : burlyWoodPen, new Point[] { new Point(r.X+d*2/3, r.Y+r.Height), new Point(r.X, r.Y+r.Height-d*2/3), new Point(r.X+d/5, r.Y+r.Height-d*2/3) });

			// Only r is invalidated. The rest of the bitmap reaches the screen on the next full
			// paint.
			Invalidate(r);
			}
		}

		/// <summary>
		/// This step does nothing unless the current task is a FreeHandDrawTestTask.
		/// </summary>
		private void ResetLineStatus()
		{
			var fhdtask = task as FreeHandDrawTestTask;
			if (fhdtask != null)
			{
				fhdtask.ResetLineStatus();
				fhdtask.ClearLineHistory();
			}
		}

		/// <summary>
		/// Blanks the whole bitmap and resets the task's line status and history. It then redraws
		/// the layout, which also invalidates the panel. The reset comes before DrawLayout, so the
		/// status map shows the cleared state.
		/// </summary>
		private void ClearScreen()
		{
			lock(lockObject)
				gOff.FillRectangle(formBrush, 0, 0, offScreenImg.Width, offScreenImg.Height);
			ResetLineStatus();
			DrawLayout();
		}

		/// <summary>
		/// Returns true when the key was handled and false otherwise, so the caller can pass
		/// unhandled keys on. Save and cancel run under the lock, so the bitmap cannot be drawn on
		/// or replaced while the task uses it.
		/// </summary>
		public bool HandleOnKeyUp(KeyEventArgs e)
		{
			switch(e.KeyCode)
			{
				case Keys.C:
				case Keys.D0:
				case Keys.NumPad0:
					ClearScreen();
					break;

				case Keys.S:
				case Keys.D5:
				case Keys.NumPad5:
					lock(lockObject)
					{
						drawTestTask.SaveDrawScreen();
					}
					break;

				case Keys.D9:
				case Keys.NumPad9:
				case Keys.Escape:
					lock(lockObject)
					{
						// This passes the live off-screen bitmap itself, not a clone as
						// OnScreenCapture does.
						drawTestTask.SetComplete(false, offScreenImg);
					}
					break;
				default:
					return false;
			}

			return true;
		}

		/// <summary>
		/// These explicit Ui members forward to the control's own Show and Hide.
		/// </summary>
		void Ui.Show()
		{
			Show();
		}

		void Ui.Hide()
		{
			Hide();
		}
	}
}
