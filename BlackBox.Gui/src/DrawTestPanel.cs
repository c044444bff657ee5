/*
 * Runs a touch-screen draw test on screen: every layer (grid, help text, funnels, corners,
 * buttons, calibration points, strokes) is painted into an off-screen bitmap, and OnPaint only
 * copies that bitmap to the window. Setting Task subscribes the panel to the DrawTestTask
 * callbacks and the device's touch-packet callback, builds corner and funnel geometry from the
 * task's millimetre sizes, and repaints everything; OnResize rebuilds bitmap and geometry the same
 * way. Callbacks that arrive off the UI thread are marshalled with Invoke, or BeginInvoke for
 * lines, then draw into gOff and invalidate what changed. Key-up events become draw-test interop
 * calls, and completion hides the panel, saves the bitmap and unregisters touch input.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Durian.Interop.DrawTest;
using Durian.Interop.TouchScreen;
using BlackBox.Core;
using BlackBox.Core.Tasks;

namespace BlackBox.Gui
{
	/// <summary>
	/// Must be given a DrawTestTask as its task; OwnedTaskType names that type, and every handler
	/// casts _task to it with "as" and then uses the result directly.
	/// </summary>
	internal class DrawTestPanel : AbstractPanel, Ui
	{
		#region Field declarations
		/// <summary>
		/// Sizes funnels, funnelCounts, prevFStatus and prevFCStatus, and bounds every funnel loop,
		/// so funnelMask must hold at least this many entries for DrawFunnels and OnFunnelStatus to
		/// index it.
		/// </summary>
		private const uint MaxFunnelCount = 19;
		private ITask _task;
		private readonly Color _frmColor = System.Drawing.Color.FromArgb(240, 240, 240);
		/// <summary>
		/// Holds the delegate handed to the native add and remove calls, so the same instance is
		/// passed to both and stays referenced while it is registered.
		/// </summary>
		public YPacketDataCallback OnYPacketDataCallback;

		public System.Type OwnedTaskType { get { return typeof(DrawTestTask); } }
		public ITask Task
		{
			get { return _task; }
			// Order matters: the old task is fully unhooked before _task changes, and the new one
			// is hooked only after the bitmap, status arrays and geometry exist, because a
			// callback may draw at once.
			set
			{
				if (_task != null)
				{
					_task.Completing -= OnComplete;
					DrawTestTask t = _task as DrawTestTask;
					t.OnFunnelStatusCallback -= OnFunnelStatus;
					t.OnCornerStatusCallback -= OnCornerStatus;
					t.OnModeCallback -= OnMode;
					t.OnAngleOffsetCallback -= OnAngleOffset;
					t.OnDeltaCallback -= OnDelta;
					t.OnMsgCallback -= OnMsg;
					t.OnLineCallback -= OnLine;
					t.OnClearCallback -= OnClear;

					// The native registration is removed while the field still holds the delegate;
					// after the "-=" below it would be null when OnYPacketData was its only
					// handler.
					TouchScreenInterop.NW_RemoveYPacketDataCallback(t.Device.Id, OnYPacketDataCallback);
					OnYPacketDataCallback -= OnYPacketData;
				}

				_task = value;

				if (_task != null)
				{
					_task.Completing += OnComplete;

					// The bitmap and its Graphics are recreated at the current size before
					// DrawScreen, which draws through gOff.
					if (gOff != null)
						gOff.Dispose();
					if (offScreenImg != null)
						offScreenImg.Dispose();
					offScreenImg = new Bitmap(Width, Height);
					gOff = Graphics.FromImage(offScreenImg);

					DrawTestTask t = _task as DrawTestTask;
					t.OnFunnelStatusCallback += OnFunnelStatus;
					t.OnCornerStatusCallback += OnCornerStatus;
					t.OnModeCallback += OnMode;
					t.OnAngleOffsetCallback += OnAngleOffset;
					t.OnDeltaCallback += OnDelta;
					t.OnMsgCallback += OnMsg;
					t.OnLineCallback += OnLine;
					t.OnClearCallback += OnClear;

					// New arrays start as all null, so the first status for each funnel always
					// counts as a change in OnFunnelStatus.
					prevFStatus = new DrawTestState?[MaxFunnelCount];
					prevFCStatus = new DrawTestState?[MaxFunnelCount];
					activeAreaInMM = t.GetActiveAreaInMM;
					cornerCheckSize = t.GetCornerCheckSize;
					cornerSlideSizeInMM = t.GetCornerSlideSizeInMM;
					cornerSlideThicknessInMM = t.GetCornerSlideThicknessInMM;
					// Guards the divisions below; with a zero active-area dimension the corner
					// objects are not rebuilt.
					if (activeAreaInMM.Width != 0 && activeAreaInMM.Height != 0)
					{
					// Millimetres become pixels by panel size / active area, e.g. a 1000 px wide
					// panel, 250 mm area and 5 mm thickness give 1000 * 5 / 250 = 20 px.
					Size cornerSlideThicknessTemp = new Size(Convert.ToInt32(Size.Width * cornerSlideThicknessInMM.Width / activeAreaInMM.Width),
															 Convert.ToInt32(Size.Height * cornerSlideThicknessInMM.Height / activeAreaInMM.Height));
					// cornerSlideSizeInMM is an integer Size, so the float casts keep the product
					// from rounding down before the division, e.g. 1000 * 30 / 250 = 120 px.
					Size cornerSlideSizeTemp = new Size(Convert.ToInt32((float)Size.Width * (float)cornerSlideSizeInMM.Width / activeAreaInMM.Width),
														Convert.ToInt32((float)Size.Height * (float)cornerSlideSizeInMM.Height / activeAreaInMM.Height));
						topLeftCorner = new CornerCheck(new Point(0, 0), cornerCheckSize);
						topRightCorner = new CornerCheck(new Point(Size.Width - cornerCheckSize.Width, 0), cornerCheckSize);
						// Bottom slides are anchored at the bottom-left and bottom-right panel
						// corners; heights are negated for both and widths only for the right one,
						// mirroring each anchor.
						bottomLeftCorner = new CornerSlide(new Point(0, Size.Height), new Size(cornerSlideSizeTemp.Width, -cornerSlideSizeTemp.Height), new Size(cornerSlideThicknessTemp.Width, -cornerSlideThicknessTemp.Height));
						bottomRightCorner = new CornerSlide(new Point(Size.Width, Size.Height), new Size(-cornerSlideSizeTemp.Width, -cornerSlideSizeTemp.Height), new Size(-cornerSlideThicknessTemp.Width, -cornerSlideThicknessTemp.Height));
					}
					// Funnel sizes divide by activeAreaInMM, so it must already be set, and
					// DrawScreen then needs the funnels that InitFunnels builds.
					InitFunnels();
					DrawScreen(true);

					// The handler is attached to the field before the field is registered, so the
					// native side receives a non-null delegate.
					OnYPacketDataCallback += OnYPacketData;
					TouchScreenInterop.NW_AddYPacketDataCallback(t.Device.Id, OnYPacketDataCallback);
				}
			}
		}
        /// <summary>
        /// Places one funnel per slot at x = (i + 1) * Width / 20, e.g. an 800 px panel gives x =
        /// 40 for funnel 0 up to 760 for funnel 18, and turns millimetre widths into pixels with
        /// Width / activeAreaInMM.Width. Each count box is a square 2 * extensibleSize wide,
        /// shifted left by extensibleSize so it is centred under its funnel, 10 px below the lower
        /// end of the funnel at a third of the height. Does nothing while no task is set.
        /// </summary>
        private void InitFunnels()
        {
            if (_task != null)
            {
                DrawTestTask t = _task as DrawTestTask;

                funnelMask = t.GetFunnelMask;
                // fFunnelHeight1 is used as a fraction of the panel height, not as millimetres.
                int fTopY = Convert.ToInt32(Size.Height * t.settings.fFunnelHeight1),
                    extensibleSize = Convert.ToInt32(Size.Width * (t.settings.fFunnelWidthLower + t.settings.fFunnelExtensible) / activeAreaInMM.Width);
                float spacing = Size.Width / 20f;
                for (uint i = 0; i < MaxFunnelCount; i++)
                {
                    int funnelWidth = Convert.ToInt32(Size.Width * (t.GetFunnelWidthInMM(i) + t.settings.fFunnelExtensible) / activeAreaInMM.Width),
                        funnelHdiff = Convert.ToInt32(spacing * (i + 1));
                    funnels[i] = new Funnel(new Point(funnelHdiff, 0), extensibleSize, funnelWidth, Size.Height / 3, fTopY, t.settings.bToTop, (int)t.settings.nTopOffset);
                    funnelCounts[i] = new FunnelCount(new Point(funnelHdiff - extensibleSize, Size.Height / 3 + 10), extensibleSize * 2, extensibleSize * 2);
                }
            }
        }

		/// <summary>
		/// Runs on the UI thread, so Hide, the bitmap save and the native unregistration happen
		/// there in that order; the saved image is whatever gOff holds at that moment.
		/// </summary>
		private void OnComplete(ITask sender, TaskEventArgs args)
		{
			this.InvokeIfRequired(delegate ()
			{
				Hide();
				if (_task != null)
				{
					DrawTestTask t = _task as DrawTestTask;
					t.SaveImage(offScreenImg);

					TouchScreenInterop.NW_RemoveYPacketDataCallback(t.Device.Id, OnYPacketDataCallback);
					OnYPacketDataCallback -= OnYPacketData;
				}
			});
		}

		private TaskEventHandler OnCompleteCallback;

		#endregion
		#region Constructor
		/// <summary>
		/// Funnel arrays are created here, once, so InitFunnels can refill them on each task change
		/// or resize.
		/// </summary>
		public DrawTestPanel()
		{
			Dock = DockStyle.Fill;
			DoubleBuffered = true;

			OnCompleteCallback = OnComplete;
			funnels = new Funnel[MaxFunnelCount];
			funnelCounts = new FunnelCount[MaxFunnelCount];
		}
		#endregion
		/// <summary>
		/// Before any task or resize has made the bitmap, it is built and painted lazily here; in
		/// both paths the whole bitmap is copied to the window.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			if (offScreenImg == null)
			{
				offScreenImg = new Bitmap(Width, Height);
				gOff = Graphics.FromImage(offScreenImg);
				DrawScreen(true);
				e.Graphics.DrawImage(offScreenImg, 0, 0);
				return;
			}
			e.Graphics.DrawImage(offScreenImg, 0, 0);
		}

		/// <summary>
		/// These flags choose both the key labels that are drawn and the keys HandleOnKeyUp
		/// accepts; as set, letter keys are active, number keys are not, and logger mode is off.
		/// </summary>
		private bool bUseNumberKeys = false, bUseLetterKeys = true, bLogger = false;
		private Bitmap offScreenImg;
		private Graphics gOff;
		private Size activeAreaInMM;
		private Size cornerCheckSize;
		private Size cornerSlideSizeInMM;
		private SizeF cornerSlideThicknessInMM;
		private bool[] funnelMask;
		private Funnel[] funnels;
		private FunnelCount[] funnelCounts;
		private CornerCheck topLeftCorner;
		private CornerCheck topRightCorner;
		private CornerSlide bottomLeftCorner;
		private CornerSlide bottomRightCorner;
		/// <summary>
		/// Last state drawn for each funnel and each count box; OnFunnelStatus redraws only when a
		/// new state differs from these.
		/// </summary>
		private DrawTestState?[] prevFStatus;
		private DrawTestState?[] prevFCStatus;


		/// <summary>
		/// Only the native touch callback is detached here; the task event subscriptions stay until
		/// Task is set again.
		/// </summary>
		public void Close()
		{
			if (_task != null)
			{
				DrawTestTask t = _task as DrawTestTask;

				TouchScreenInterop.NW_RemoveYPacketDataCallback(t.Device.Id, OnYPacketDataCallback);
				OnYPacketDataCallback -= OnYPacketData;
			}
		}

		/// <summary>
		/// Rebuilds everything the Task setter builds, since all geometry is in pixels of the
		/// current size; a zero width or height returns early because a Bitmap cannot be created
		/// with a zero dimension.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);

			if (Width <= 0 || Height <= 0)
				return;

			if (gOff != null)
				gOff.Dispose();
			if (offScreenImg != null)
				offScreenImg.Dispose();
			offScreenImg = new Bitmap(Width, Height);
			gOff = Graphics.FromImage(offScreenImg);

			if (activeAreaInMM.Width != 0 && activeAreaInMM.Height != 0)
			{
				topLeftCorner = new CornerCheck(new Point(0, 0), cornerCheckSize);
				topRightCorner = new CornerCheck(new Point(Size.Width - cornerCheckSize.Width, 0), cornerCheckSize);
				Size cornerSlideThicknessTemp = new Size(Convert.ToInt32(Size.Width * cornerSlideThicknessInMM.Width / activeAreaInMM.Width),
														 Convert.ToInt32(Size.Height * cornerSlideThicknessInMM.Height / activeAreaInMM.Height));
				Size cornerSlideSizeTemp = new Size(Convert.ToInt32((float)Size.Width * (float)cornerSlideSizeInMM.Width / activeAreaInMM.Width),
													Convert.ToInt32((float)Size.Height * (float)cornerSlideSizeInMM.Height / activeAreaInMM.Height));
				bottomLeftCorner = new CornerSlide(new Point(0, Size.Height), new Size(cornerSlideSizeTemp.Width, -cornerSlideSizeTemp.Height), new Size(cornerSlideThicknessTemp.Width, -cornerSlideThicknessTemp.Height));
				bottomRightCorner = new CornerSlide(new Point(Size.Width, Size.Height), new Size(-cornerSlideSizeTemp.Width, -cornerSlideSizeTemp.Height), new Size(-cornerSlideThicknessTemp.Width, -cornerSlideThicknessTemp.Height));
			}
			InitFunnels();
			DrawScreen(true);
		}
		/// <summary>
		/// Last point per contact slot; (0, 0) means no previous point, so a stroke is never joined
		/// to a point lying on the top or left edge.
		/// </summary>
		private PointF[] prevTouch = new PointF[2] { new PointF(0, 0), new PointF(0, 0) };
		private delegate void OnYPacketDataDelegate(uint deviceId, YPacket[] touchPacket, uint p_nNumTouches, ref TriangulationError tError);
		/// <summary>
		/// Draws touch strokes live: each packet's point is scaled to pixels and joined to the
		/// slot's previous point. Runs on the UI thread via Invoke when the native callback fires
		/// elsewhere, and ignores packets from any other device id.
		/// </summary>
		private void OnYPacketData(uint deviceId, YPacket[] touchPacket, uint p_nNumTouches, ref TriangulationError tError)
		{
			if (InvokeRequired)
			{
				Invoke(new OnYPacketDataDelegate(OnYPacketData), new object[] { deviceId, touchPacket, p_nNumTouches, tError });
				return;
			}

			try
			{
				if (_task != null)
				{
					DrawTestTask t = _task as DrawTestTask;

					if (deviceId == t.Device.Id)
						for (uint i = 0; i < p_nNumTouches; i++)
						{
							// Contact id 0 uses slot 0 and draws black; every other id shares slot
							// 1 and draws magenta, so only two strokes are tracked apart.
							int touchID = (touchPacket[i].nContactId == 0 ? 0 : 1);
							// Scaling makes 32767 the panel's full extent, e.g. nX = 16384 on an
							// 800 px panel gives about 400 px.
							PointF curPoint = new PointF((touchPacket[i].nX / 32767.0f) * Size.Width, (touchPacket[i].nY / 32767.0f) * Size.Height);
							// A segment is drawn only for status 2 or 3, only if the slot has a
							// previous point, and only if the point moved.
							if (touchPacket[i].nStatus == 2 || touchPacket[i].nStatus == 3)
								if (prevTouch[touchID].X != 0 && prevTouch[touchID].Y != 0)
									if (prevTouch[touchID].X != curPoint.X || prevTouch[touchID].Y != curPoint.Y)
									{
										// Drawn both to the window for immediate feedback and into
										// the bitmap, so the stroke survives repaints and is part
										// of the saved image.
										using (Graphics g = CreateGraphics())
										using (Pen linePen = new Pen(touchID == 0 ? Color.Black : Color.Magenta))
										{
											g.DrawLine(linePen, prevTouch[touchID], curPoint);
											if (offScreenImg != null)
												lock (offScreenImg)
													gOff.DrawLine(linePen, prevTouch[touchID], curPoint);
										}
									}

							// Status 3 resets the slot to (0, 0), so the next packet starts a new
							// stroke instead of joining this one.
							if (touchPacket[i].nStatus != 3)
								prevTouch[touchID] = curPoint;
							else
								prevTouch[touchID] = new PointF(0f, 0f);
						}
				}
			}
			catch (Exception exc)
			{
				// The exception is rethrown inside a lambda so RecordExceptions receives it
				// wrapped, with the original as the inner exception.
				ExceptionHandlers.RecordExceptions(() => { throw new Exception(exc.Message, exc); });
			}
		}

		/// <summary>
		/// Layers are drawn in this order, each over the previous ones, e.g. the edge band from
		/// DrawEdge covers the grid dots in the upper area; with p_bClear the bitmap is first
		/// filled with the form colour.
		/// </summary>
		private void DrawScreen(bool p_bClear = false)
		{
			if (p_bClear)
				gOff.FillRectangle(new SolidBrush(_frmColor), 0, 0, offScreenImg.Width, offScreenImg.Height);

			DrawGrid();
			DrawText();
			DrawEdge();
			DrawFunnels();
			DrawCorners();
			DrawButtons();
			DrawCalPoints();
		}

		/// <summary>
		/// Draws a 19 by 19 dot lattice at integer steps of Width / 20 and Height / 20, e.g. 810 px
		/// wide gives dots every 40 px.
		/// </summary>
		private void DrawGrid()
		{
			const int intervals = 20;
			for (int y = 1; y < intervals; y++)
				for (int x = 1; x < intervals; x++)
					gOff.DrawRectangle(new Pen(new SolidBrush(Color.Black)), new Rectangle(new Point(Size.Width / intervals * x, Size.Height / intervals * y), new Size(1, 1)));
		}

		/// <summary>
		/// The shaded band spans 8 % to 92 % of the width, e.g. x = 80 and width 840 on a 1000 px
		/// panel, down to the fFunnelHeight1 fraction of the height. In adjust mode two side bands
		/// cover the regression Y range, leaving a gap of nCentreFilter device units on each side
		/// of 32767 / 2 (16383 in integer division). The pink rectangle is inset by the side and
		/// bottom specs converted from millimetres, using the same inset on opposite edges; the -1
		/// keeps its right and bottom lines inside the bitmap.
		/// </summary>
		private void DrawEdge()
		{
			int	NinetyFivePercentFunnelsHeight;
			if (_task != null)
			{
				DrawTestTask t = _task as DrawTestTask;
                NinetyFivePercentFunnelsHeight = Convert.ToInt32(Size.Height * t.settings.fFunnelHeight1);
                gOff.FillRectangle(new SolidBrush(Color.FromArgb( 220, 220, 220)), Convert.ToInt32(Size.Width * 0.08), 0, Convert.ToInt32(Size.Width * 0.84), NinetyFivePercentFunnelsHeight);
                
                if (DrawTestInterop.NWDrawTest_GetMode(t.Device.Id) == DrawTestMode.ADJUST_MODE)
				{
					   gOff.FillRectangle(new SolidBrush(Color.FromArgb(192,192,192)), 0, Size.Height * (float)t.settings.nMinRegressionY / 32767, Size.Width * (float)(32767 / 2 - t.settings.nCentreFilter) / 32767, Size.Height * (float)(t.settings.nMaxRegressionY - t.settings.nMinRegressionY) / 32767);
					   gOff.FillRectangle(new SolidBrush(Color.FromArgb(192,192,192)), Size.Width * (float)(32767 / 2 + t.settings.nCentreFilter) / 32767, Size.Height * (float)t.settings.nMinRegressionY / 32767, Size.Width, Size.Height * (float)(t.settings.nMaxRegressionY - t.settings.nMinRegressionY) / 32767);
				}

				int yPos = Convert.ToInt32(Size.Height * t.settings.fBottomSpec / activeAreaInMM.Height), xPos = Convert.ToInt32(Size.Width * t.settings.fSideSpec / activeAreaInMM.Width);
				gOff.DrawRectangle(new Pen(Color.FromArgb(255, 150, 150)), xPos, yPos, Size.Width - 2 * xPos - 1, Size.Height - 2 * yPos - 1);
			}
		}

		/// <summary>
		/// The help line is assembled from the key flags; with the default flags it reads "1-7 to
		/// select colour, C to clear, S to save, ESC to quit, SCROLL LOCK to calibrate". Each line
		/// is moved down by 1.5 times its measured height before drawing, starting 130 px above the
		/// bottom.
		/// </summary>
		private void DrawText()
		{
			Font f = new Font("Terminal", 8);
			SolidBrush blackBrush = new SolidBrush(Color.Black);
			float xPos = Size.Width / 3, yPos = Size.Height - 130;
			string temp = "";
			if (!bUseNumberKeys)
				temp += "1-7 to select colour, ";
			if (bUseLetterKeys)
				temp += "C ";
			if (bUseNumberKeys)
			{
				if (bUseLetterKeys)
					temp += "/ ";
				temp += "5 ";
			}
			temp += "to clear, ";
			if (bUseLetterKeys && !bLogger)
				temp += "S to save, ESC to quit, ";
			if (bUseLetterKeys)
				temp += "SCROLL LOCK ";
			if (bUseNumberKeys)
			{
				if (bUseLetterKeys)
					temp += "/ ";
				temp += "0 ";
			}
			temp += "to calibrate";
			yPos += (float)(gOff.MeasureString(temp, f, Size.Width - Convert.ToInt32(xPos)).Height * 1.5);
			gOff.DrawString(temp, f, blackBrush, new PointF(xPos, yPos));
			if (bUseNumberKeys)
			{
				if (bUseLetterKeys)
					temp = "</> or 6/7 for +/- Cam1 rotation, Z/X or 8/9 for +/- Cam2 rotation";
				else
					temp = "6/7 for +/- Cam1 rotation, 8/9 for +/- Cam2 rotation";
			}
			else
				temp = "</> for +/- Cam1 rotation, Z/X for +/- Cam2 rotation";
			yPos += (float)(gOff.MeasureString(temp, f, Size.Width - Convert.ToInt32(xPos)).Height * 1.5);
			gOff.DrawString(temp, f, blackBrush, new PointF(xPos, yPos));
			if (_task != null)
			{
				DrawTestTask t = _task as DrawTestTask;

				// Camera rotations come from the device on every redraw; for non-OTP devices
				// degrees are appended, e.g. rotation0 = π/4 shows 45 and rotation1 = π/2 shows 90
				// - 90 = 0.
				float rotation0 = (float)DrawTestInterop.NWDrawTest_GetRotation(t.Device.Id, 0);
				float rotation1 = (float)DrawTestInterop.NWDrawTest_GetRotation(t.Device.Id, 1);
				string rotation0Text = rotation0.ToString("N5");
				string rotation1Text = rotation1.ToString("N5");
				if (!t.Device.IsOTP)
				{
					rotation0Text += string.Format(" ({0})", (rotation0 / Math.PI * 180).ToString("N5"));
					rotation1Text += string.Format(" ({0})", (90 - rotation1 / Math.PI * 180).ToString("N5"));
				}
				temp = string.Format("{0}\t\t\t{1}", rotation0Text, rotation1Text);
				SizeF stringSize = gOff.MeasureString(temp, f, Size.Width - Convert.ToInt32(xPos));
				yPos += (float)(stringSize.Height * 1.5);
				RectangleF stringRegion = new RectangleF(xPos, yPos, stringSize.Width, (float)(stringSize.Height * 1.5));
				// Only this line changes between redraws, so its area is cleared before drawing to
				// avoid overprinting old values.
				gOff.FillRectangle(new SolidBrush(_frmColor), stringRegion);
				gOff.DrawString(temp, f, blackBrush, new PointF(xPos, yPos));

				// The white-box version block uses a larger font at fixed offsets of 180 and 150
				// px above the bottom.
				if (TaskCommon.IsWhiteBox())
				{
					f = new Font("Terminal", 16);
					xPos = Size.Width / 3;
					yPos = Size.Height - 180;
					if (bLogger)
						temp = string.Format("JalreFen Production Logger V{0}, Driver = {1}, Serial = {2}", Application.ProductVersion, t.Device.GetDriverVersion(), t.Device.SerialNumber);
					else
						temp = string.Format("{0} V{1}, Driver = {2}, Serial = {3}", Application.ProductName, Application.ProductVersion, t.Device.GetDriverVersion(), t.Device.SerialNumber);
					gOff.DrawString(temp, f, blackBrush, new PointF(xPos, yPos));

					uint devProp;
					yPos = Size.Height - 150;
					TouchScreenInterop.NW_GetSetting32(t.Device.Id, false, ParentNode.PARENT_NODE_FUNNEL_CALIBRATION, ChildNode.FUNNEL_CALIBRATION_MODEL_NUMBER, out devProp);
					temp = string.Format("Firmware = {0}, Model = {1}, Properties = {2}", t.Device.GetFirmwareVersion(), t.Device.ModelNumber, devProp);
					gOff.DrawString(temp, f, blackBrush, new PointF(xPos, yPos));
				}
			}
		}
		/// <summary>
		/// Only funnels whose mask entry is set are drawn; funnelMask comes from InitFunnels.
		/// </summary>
		private void DrawFunnels()
		{
			if (_task != null)
				for (uint i = 0; i < MaxFunnelCount; i++)
					if (funnelMask[i])
					{
						funnels[i].Fill(gOff, Pens.Black, new SolidBrush(_frmColor));
						funnelCounts[i].Fill(gOff, Pens.Black, new SolidBrush(_frmColor));
					}
		}
		/// <summary>
		/// Top corner checks appear only when bTopCornerCheck is set; bottom slides are always
		/// drawn.
		/// </summary>
		private void DrawCorners()
		{
			if (_task != null)
			{
				DrawTestTask t = _task as DrawTestTask;
				if (t.settings.bTopCornerCheck)
				{
					topLeftCorner.Draw(gOff, Color.Black);
					topRightCorner.Draw(gOff, Color.Black);
				}
				bottomLeftCorner.Draw(gOff, Color.Black);
				bottomRightCorner.Draw(gOff, Color.Black);
			}
		}
		/// <summary>
		/// Draws one button per quarter of the width, taking labels from modes reached by
		/// incrementing i from ADJUST_MODE. Within each slot, yPos holds the 10 % left margin and
		/// yOffset the 80 % button width, e.g. 800 px gives buttons 160 px wide at x = 20, 220, 420
		/// and 620, halfway down and 50 px tall. The button matching the device's current mode is
		/// filled green.
		/// </summary>
		private void DrawButtons()
		{
			string temp = "";
			uint numOfButtons = 4;
			DrawTestMode i = DrawTestMode.ADJUST_MODE;
			if (_task != null)
			{
				DrawTestTask t = _task as DrawTestTask;
				int xPos, yPos = Convert.ToInt32(Size.Width / (float)numOfButtons * 0.1), yOffset = Convert.ToInt32(Size.Width / (float)numOfButtons * 0.8), buttonHeight = Convert.ToInt32(Size.Height / 2f);
				for (xPos = 0; xPos < Size.Width; xPos += Convert.ToInt32(Size.Width / (float)numOfButtons))
				{
					switch (i)
					{
						case DrawTestMode.ADJUST_MODE:
							if (bUseLetterKeys)
								if (bUseNumberKeys)
									temp = "Adjust mode [F2 / 1]";
								else
									temp = "Adjust mode [F2]";
							else
								if (bUseNumberKeys)
									temp = "Adjust mode [1]";
							break;

						case DrawTestMode.TEST_MODE:
							if (bUseLetterKeys)
								if (bUseNumberKeys)
									temp = "Test mode [F3 / 2]";
								else
									temp = "Test mode [F3]";
							else
								if (bUseNumberKeys)
									temp = "Test mode [2]";
							break;

						case DrawTestMode.FINISH_MODE:
							if (bUseLetterKeys)
								if (bUseNumberKeys)
									temp = "Save [F4 / Enter]";
								else
									temp = "Save [F4]";
							else
								if (bUseNumberKeys)
									temp = "Save [3 / Enter]";
							break;
						case DrawTestMode.RESTORE_MODE:
							if (bUseLetterKeys)
								if (bUseNumberKeys)
									temp = "Restore [F8 / 3]";
								else
									temp = "Restore [F8]";
							else
								if (bUseNumberKeys)
									temp = "Restore [3]";
							break;
					}
					if (DrawTestInterop.NWDrawTest_GetMode(t.Device.Id) == i)
						this.DrawButton(xPos + yPos, buttonHeight, yOffset, 50, temp, 0, Color.FromArgb(128,255,128));
					else
						this.DrawButton(xPos + yPos, buttonHeight, yOffset, 50, temp, 1, _frmColor);
					i++;
				}
			}
		}
		/// <summary>
		/// The fill is inset by 1 px so the black border drawn after it stays visible; both styles
		/// draw the same border. Text is measured with the button width as wrap width and centred
		/// in the box.
		/// </summary>
		private void DrawButton(int tX, int tY, int tWidth, int tHeight, string tString, uint tStyle, Color? tBackPen)
		{
			Rectangle bound = new Rectangle(new Point(tX, tY), new Size(tWidth, tHeight));

			if (tBackPen.HasValue)
				gOff.FillRectangle(new SolidBrush(tBackPen.Value), tX + 1, tY + 1, tWidth - 1, tHeight - 1);

			switch (tStyle)
			{
				case 0:
					gOff.DrawRectangle(new Pen(Color.Black), bound);
					break;
				case 1:
					gOff.DrawRectangle(new Pen(Color.Black), bound);
					break;
			}

			Font stringFont = new Font("Arial", 12);
			SizeF stringSize = gOff.MeasureString(tString, stringFont, bound.Width);
			PointF stringLocation = new PointF(tX + tWidth / 2 - stringSize.Width / 2, tY + tHeight / 2 - stringSize.Height / 2);
			gOff.DrawString(tString, stringFont, new SolidBrush(Color.Black), stringLocation);
		}

		/// <summary>
		/// Reads four calibration points from device settings, scales them so 32767 is the full
		/// width or height, and draws a small circle with a cross plus a 6 mm radius circle, e.g. 6
		/// * 1000 / 250 = 24 px on a 1000 px panel with a 250 mm area.
		/// </summary>
		public void DrawCalPoints()
		{
			if (_task != null)
			{
				DrawTestTask t = _task as DrawTestTask;
				uint num = 4;
				float[] fX = new float[num], fY = new float[num];
				TouchScreenInterop.NW_GetSettingF(t.Device.Id, false, ParentNode.PARENT_NODE_DRAW_TEST, ChildNode.DRAW_TEST_X1, out fX[0]);
				TouchScreenInterop.NW_GetSettingF(t.Device.Id, false, ParentNode.PARENT_NODE_DRAW_TEST, ChildNode.DRAW_TEST_Y1, out fY[0]);
				TouchScreenInterop.NW_GetSettingF(t.Device.Id, false, ParentNode.PARENT_NODE_DRAW_TEST, ChildNode.DRAW_TEST_X2, out fX[1]);
				TouchScreenInterop.NW_GetSettingF(t.Device.Id, false, ParentNode.PARENT_NODE_DRAW_TEST, ChildNode.DRAW_TEST_Y2, out fY[1]);
				TouchScreenInterop.NW_GetSettingF(t.Device.Id, false, ParentNode.PARENT_NODE_DRAW_TEST, ChildNode.DRAW_TEST_X3, out fX[2]);
				TouchScreenInterop.NW_GetSettingF(t.Device.Id, false, ParentNode.PARENT_NODE_DRAW_TEST, ChildNode.DRAW_TEST_Y3, out fY[2]);
				TouchScreenInterop.NW_GetSettingF(t.Device.Id, false, ParentNode.PARENT_NODE_DRAW_TEST, ChildNode.DRAW_TEST_X4, out fX[3]);
				TouchScreenInterop.NW_GetSettingF(t.Device.Id, false, ParentNode.PARENT_NODE_DRAW_TEST, ChildNode.DRAW_TEST_Y4, out fY[3]);

				uint i, pointSize = 4;
				float mmCross = 6f;
				float mmcrossTemp = Size.Width * mmCross / activeAreaInMM.Width;
				for (i = 0; i < num; i++)
				{
					float X = fX[i] * Size.Width / 32767;
					float Y = fY[i] * Size.Height / 32767;
					Pen crossPen = new Pen(Color.Red);
					gOff.DrawEllipse(crossPen, X - pointSize, Y - pointSize, (pointSize * 2) + 1, (pointSize * 2) + 1);
					gOff.DrawLine(crossPen, X + 2 * pointSize, Y, X - 2 * pointSize, Y);
					gOff.DrawLine(crossPen, X, Y + 2 * pointSize, X, Y - 2 * pointSize);
					gOff.DrawEllipse(crossPen, X - mmcrossTemp, Y - mmcrossTemp, (2 * mmcrossTemp) + 1, (2 * mmcrossTemp) + 1);
				}
			}
		}

		/// <summary>
		/// Returns true for every key the panel owns, acted on or deliberately ignored, and false
		/// otherwise. Each case lists a letter key and its number-key pair, and the inner test
		/// checks that the matching flag is on. Needs a task to be set.
		/// </summary>
		public bool HandleOnKeyUp(KeyEventArgs e)
		{
			DrawTestTask t = _task as DrawTestTask;
			switch (e.KeyCode)
			{
				case Keys.Scroll:
				case Keys.D0 :
				case Keys.NumPad0:
					// Calibration starts only from test mode, and the drawing is cleared right
					// after.
					if ((bUseLetterKeys && e.KeyCode == Keys.Scroll) || (bUseNumberKeys && (e.KeyCode == Keys.D0 || e.KeyCode == Keys.NumPad0)))
						if (DrawTestInterop.NWDrawTest_GetMode(t.Device.Id) == DrawTestMode.TEST_MODE)
						{
							DrawTestInterop.NWDrawTest_StartCalibration(t.Device.Id);
							DrawTestInterop.NWDrawTest_Clear(t.Device.Id);
						}
					break;

				case Keys.F2:
				case Keys.D1 :
				case Keys.NumPad1:
					if ((bUseLetterKeys && e.KeyCode == Keys.F2) || (bUseNumberKeys && (e.KeyCode == Keys.D1 || e.KeyCode == Keys.NumPad1)))
						DrawTestInterop.NWDrawTest_ChangeMode(t.Device.Id, DrawTestMode.ADJUST_MODE);
					break;

				case Keys.F3:
				case Keys.D2 :
				case Keys.NumPad2:
					if ((bUseLetterKeys && e.KeyCode == Keys.F3) || (bUseNumberKeys && (e.KeyCode == Keys.D2 || e.KeyCode == Keys.NumPad2)))
						DrawTestInterop.NWDrawTest_ChangeMode(t.Device.Id, DrawTestMode.TEST_MODE);
					break;

				case Keys.F4:
					if (bUseLetterKeys && e.KeyCode == Keys.F4)
					{
						// When confirmation is required and the test has not passed, Yes sets
						// bypass and No saves the bitmap first; in every path the mode then
						// changes to finish.
						if (t.settings.bConfirm && !DrawTestInterop.NWDrawTest_CheckIfPass(t.Device.Id))
							if (MessageBox.Show("Draw Test not complete, pass anyway?", "Draw Test Confirm", MessageBoxButtons.YesNo) == DialogResult.Yes)
								DrawTestInterop.NWDrawTest_SetBypass(t.Device.Id, true);
							else
								t.SaveImage(offScreenImg);

						DrawTestInterop.NWDrawTest_ChangeMode(t.Device.Id, DrawTestMode.FINISH_MODE);
					}
					break;

				case Keys.F8:
				case Keys.D3 :
				case Keys.NumPad3:
					// In logger mode with number keys, these keys finish the test instead of
					// restoring; with the default flags only F8 reaches restore.
					if (bUseNumberKeys && bLogger)
						DrawTestInterop.NWDrawTest_ChangeMode(t.Device.Id, DrawTestMode.FINISH_MODE);
					else if ((bUseLetterKeys && e.KeyCode == Keys.F8) || (bUseNumberKeys && (e.KeyCode == Keys.D3 || e.KeyCode == Keys.NumPad3)))
						DrawTestInterop.NWDrawTest_ChangeMode(t.Device.Id, DrawTestMode.RESTORE_MODE);
					break;

				case Keys.C:
				case Keys.D5 :
				case Keys.NumPad5:
					// The screen is repainted only if the device reports the clear succeeded.
					if (((bUseLetterKeys && e.KeyCode == Keys.C) || (bUseNumberKeys && (e.KeyCode == Keys.D5 || e.KeyCode == Keys.NumPad5))) &&
						(DrawTestInterop.NWDrawTest_Clear(t.Device.Id)))
					{
						DrawScreen(true);
						Invalidate();
					}
					break;
				// R works regardless of the key flags.
				case Keys.R:
					if (DrawTestInterop.NWDrawTest_Reset(t.Device.Id))
					{
						DrawScreen(true);
						Invalidate();
					}
					break;

				case Keys.Oemcomma :
				case Keys.D6 :
				case Keys.NumPad6:
					// Comma/6 and period/7 rotate camera 0 one way and the other; X/8 and Z/9 do
					// the same for camera 1, matching the help text.
					if ((bUseLetterKeys && e.KeyCode == Keys.Oemcomma) || (bUseNumberKeys && (e.KeyCode == Keys.D6 || e.KeyCode == Keys.NumPad6)))
						DrawTestInterop.NWDrawTest_Rotate(t.Device.Id, 0, true);
					break;

				case Keys.OemPeriod :
				case Keys.D7 :
				case Keys.NumPad7:
					if ((bUseLetterKeys && e.KeyCode == Keys.OemPeriod) || (bUseNumberKeys && (e.KeyCode == Keys.D7 || e.KeyCode == Keys.NumPad7)))
						DrawTestInterop.NWDrawTest_Rotate(t.Device.Id, 0, false);
					break;

				case Keys.X :
				case Keys.D8 :
				case Keys.NumPad8:
					if ((bUseLetterKeys && e.KeyCode == Keys.X) || (bUseNumberKeys && (e.KeyCode == Keys.D8 || e.KeyCode == Keys.NumPad8)))
						DrawTestInterop.NWDrawTest_Rotate(t.Device.Id, 1, true);
					break;

				case Keys.Z :
				case Keys.D9 :
				case Keys.NumPad9:
					if ((bUseLetterKeys && e.KeyCode == Keys.Z) || (bUseNumberKeys && (e.KeyCode == Keys.D9 || e.KeyCode == Keys.NumPad9)))
						DrawTestInterop.NWDrawTest_Rotate(t.Device.Id, 1, false);
					break;
				// These keys are consumed without action so the caller sees them as handled.
				case Keys.O:
				case Keys.F:
				case Keys.S:
				case Keys.F12:
				case Keys.Add:
					break;
				default:
					return false;
			}
			return true;
		}

		private delegate void OnFunnelStatusCallback(uint deviceId, uint p_nFunnel, DrawTestState p_eFunnelStatus, DrawTestState p_eCountStatus);
		/// <summary>
		/// Redraws a funnel and its count box only when the state differs from the last one drawn,
		/// then invalidates just the path returned by Fill. The green and red fills are half
		/// transparent, so a switch between them first repaints the background to keep the colours
		/// from blending. An index outside the arrays throws and is recorded by the catch.
		/// </summary>
		private void OnFunnelStatus(uint deviceId, uint p_nFunnel, DrawTestState p_eFunnelStatus, DrawTestState p_eCountStatus)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new OnFunnelStatusCallback(OnFunnelStatus), new object[] { deviceId, p_nFunnel, p_eFunnelStatus, p_eCountStatus });
				return;
			}

			try
			{
				Color green = Color.FromArgb(128, Color.Green), red = Color.FromArgb(128, Color.Red);
				if (funnelMask[p_nFunnel])
				{
					if (p_eFunnelStatus != prevFStatus[p_nFunnel])
					{
						GraphicsPath path = new GraphicsPath();

						switch (p_eFunnelStatus)
						{
							case DrawTestState.DRAW_TEST_STATE_INCORRECT:
								funnels[p_nFunnel].Fill(gOff, Pens.Black, new SolidBrush(_frmColor), ref path);
								break;
							case DrawTestState.DRAW_TEST_STATE_CORRECT:
								if (prevFStatus[p_nFunnel] == DrawTestState.DRAW_TEST_STATE_FINISH)
									funnels[p_nFunnel].Fill(gOff, Pens.Black, new SolidBrush(_frmColor));
								funnels[p_nFunnel].Fill(gOff, Pens.Black, new SolidBrush(green), ref path);
								break;
							case DrawTestState.DRAW_TEST_STATE_FINISH:
								if (prevFStatus[p_nFunnel] == DrawTestState.DRAW_TEST_STATE_CORRECT)
									funnels[p_nFunnel].Fill(gOff, Pens.Black, new SolidBrush(_frmColor));
								funnels[p_nFunnel].Fill(gOff, Pens.Black, new SolidBrush(red), ref path);
								break;
						}
						Invalidate(new Region(path));
					}

					if (p_eCountStatus != prevFCStatus[p_nFunnel])
					{
						GraphicsPath Fpath = new GraphicsPath();
						switch (p_eCountStatus)
						{
							case DrawTestState.DRAW_TEST_STATE_INCORRECT:
								funnelCounts[p_nFunnel].Fill(gOff, Pens.Black, new SolidBrush(_frmColor), ref Fpath);
								break;
							case DrawTestState.DRAW_TEST_STATE_CORRECT:
								if (prevFCStatus[p_nFunnel] == DrawTestState.DRAW_TEST_STATE_FINISH)
									funnelCounts[p_nFunnel].Fill(gOff, Pens.Black, new SolidBrush(_frmColor));
								funnelCounts[p_nFunnel].Fill(gOff, Pens.Black, new SolidBrush(green), ref Fpath);
								break;
							case DrawTestState.DRAW_TEST_STATE_FINISH:
								if (prevFCStatus[p_nFunnel] == DrawTestState.DRAW_TEST_STATE_CORRECT)
									funnelCounts[p_nFunnel].Fill(gOff, Pens.Black, new SolidBrush(_frmColor));
								funnelCounts[p_nFunnel].Fill(gOff, Pens.Black, new SolidBrush(red), ref Fpath);
								break;
						}
						Invalidate(new Region(Fpath));
					}
					prevFStatus[p_nFunnel] = p_eFunnelStatus;
					prevFCStatus[p_nFunnel] = p_eCountStatus;
				}

				// Update paints the invalidated regions at once instead of waiting for the message
				// queue.
				this.Update();
			}
			catch (Exception exc)
			{
				ExceptionHandlers.RecordExceptions(() => { throw new Exception(exc.Message, exc); });
			}
		}

		/// <summary>
		/// Recolours one corner: "yellow" holds the form colour, so INCORRECT resets the corner to
		/// the background with a black outline. DrawCorners then redraws every enabled corner
		/// outline in black before the whole panel is invalidated.
		/// </summary>
		private void OnCornerStatus(uint deviceId, DrawTestCorner p_eCorner, DrawTestState p_eState)
		{
			this.InvokeIfRequired(delegate ()
			{
				Color green = Color.FromArgb(128, Color.Green), yellow = _frmColor, red = Color.FromArgb(128, Color.Red);
				DrawTestTask t = _task as DrawTestTask;
				if (t.settings.bTopCornerCheck)
				{
					if (p_eCorner == DrawTestCorner.DRAW_TEST_CORNER_TOP_LEFT)
					{
						switch (p_eState)
						{
							case DrawTestState.DRAW_TEST_STATE_INCORRECT:
								topLeftCorner.Fill(gOff, yellow);
								topLeftCorner.Draw(gOff, Color.Black);
								break;
							case DrawTestState.DRAW_TEST_STATE_CORRECT:
								topLeftCorner.Draw(gOff, green);
								topLeftCorner.Fill(gOff, green);
								break;
							case DrawTestState.DRAW_TEST_STATE_FINISH:
								topLeftCorner.Draw(gOff, red);
								topLeftCorner.Fill(gOff, red);
								break;
						}
					}
					if (p_eCorner == DrawTestCorner.DRAW_TEST_CORNER_TOP_RIGHT)
					{
						switch (p_eState)
						{
							case DrawTestState.DRAW_TEST_STATE_INCORRECT:
								topRightCorner.Fill(gOff, yellow);
								topRightCorner.Draw(gOff, Color.Black);
								break;
							case DrawTestState.DRAW_TEST_STATE_CORRECT:
								topRightCorner.Draw(gOff, green);
								topRightCorner.Fill(gOff, green);
								break;
							case DrawTestState.DRAW_TEST_STATE_FINISH:
								topRightCorner.Draw(gOff, red);
								topRightCorner.Fill(gOff, red);
								break;
						}
					}
				}
				if (p_eCorner == DrawTestCorner.DRAW_TEST_CORNER_BOT_LEFT)
				{
					switch (p_eState)
					{
						case DrawTestState.DRAW_TEST_STATE_INCORRECT:
							bottomLeftCorner.Fill(gOff, yellow);
							bottomLeftCorner.Draw(gOff, Color.Black);
							break;
						case DrawTestState.DRAW_TEST_STATE_CORRECT:
							bottomLeftCorner.Draw(gOff, green);
							bottomLeftCorner.Fill(gOff, green);
							break;
						case DrawTestState.DRAW_TEST_STATE_FINISH:
							bottomLeftCorner.Draw(gOff, red);
							bottomLeftCorner.Fill(gOff, red);
							break;
					}
				}
				if (p_eCorner == DrawTestCorner.DRAW_TEST_CORNER_BOT_RIGHT)
				{
					switch (p_eState)
					{
						case DrawTestState.DRAW_TEST_STATE_INCORRECT:
							bottomRightCorner.Fill(gOff, yellow);
							bottomRightCorner.Draw(gOff, Color.Black);
							break;
						case DrawTestState.DRAW_TEST_STATE_CORRECT:
							bottomRightCorner.Draw(gOff, green);
							bottomRightCorner.Fill(gOff, green);
							break;
						case DrawTestState.DRAW_TEST_STATE_FINISH:
							bottomRightCorner.Draw(gOff, red);
							bottomRightCorner.Fill(gOff, red);
							break;
					}
				}
				DrawCorners();
				this.Invalidate();
			});
		}

		private delegate void OnModeDelegate(uint deviceId, DrawTestMode p_eMode);

		/// <summary>
		/// Redraws only the buttons; the highlighted mode is read back from the device, not taken
		/// from p_eMode.
		/// </summary>
		public void OnMode(uint deviceId, DrawTestMode p_eMode)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new OnModeDelegate(OnMode), new object[] { deviceId, p_eMode });
				return;
			}

			try
			{
				DrawButtons();
				this.Invalidate();
			}
			catch (Exception exc)
			{
				ExceptionHandlers.RecordExceptions(() => { throw new Exception(exc.Message, exc); });
			}
		}

		public void OnAngleOffset(uint deviceId, float[] p_afAngleOffset)
		{
		}

		private delegate void OnDeltaDelegate(uint deviceId, float[] p_afDelta);

		/// <summary>
		/// Writes two delta values at fixed device-scaled positions, e.g. a 1000 px panel gives x =
		/// 10000000 / 32767 = 305 after integer division. The area of the previous text is cleared
		/// before each new value is drawn, so p_afDelta must hold at least two entries.
		/// </summary>
		public void OnDelta(uint deviceId, float[] p_afDelta)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new OnDeltaDelegate(OnDelta), new object[] { deviceId, p_afDelta });
				return;
			}

			try
			{
				Font deltaFont = new Font("Terminal", 16);
				SolidBrush deltaBrush = new SolidBrush(Color.Black);
				float xPos = Size.Width * 10000 / 32767, yPos = Size.Height * 15200 / 32767;
				float rightX = Size.Width * 22767 / 32767;

				gOff.FillRectangle(new SolidBrush(_frmColor), xPos, yPos, lastLeftDeltaTextSize.Width, lastLeftDeltaTextSize.Height);
				lastLeftDeltaTextSize = gOff.MeasureString(p_afDelta[0].ToString(), deltaFont, Convert.ToInt32(rightX - xPos));
				gOff.DrawString(p_afDelta[0].ToString(), deltaFont, deltaBrush, xPos, yPos);
				gOff.FillRectangle(new SolidBrush(_frmColor), rightX, yPos, lastRightDeltaTextSize.Width, lastRightDeltaTextSize.Height);
				lastRightDeltaTextSize = gOff.MeasureString(p_afDelta[1].ToString(), deltaFont, Size.Width - Convert.ToInt32(rightX));
				gOff.DrawString(p_afDelta[1].ToString(), deltaFont, deltaBrush, rightX, yPos);

				this.Invalidate();
				this.Update();
			}
			catch (Exception exc)
			{
				ExceptionHandlers.RecordExceptions(() => { throw new Exception(exc.Message, exc); });
			}
		}

		/// <summary>
		/// Last measured delta text sizes; largestMsgTextSize only ever grows, so each message
		/// clears the largest area any earlier message used.
		/// </summary>
		SizeF lastLeftDeltaTextSize, lastRightDeltaTextSize, largestMsgTextSize;

		/// <summary>
		/// Copies length UTF-16 characters from msgPtr, clears 85 % of the tallest and widest
		/// message area seen so far, draws the new text and invalidates just that area.
		/// </summary>
		public void OnMsg(uint deviceId, IntPtr msgPtr, int length)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new DrawTestMsgCallback(OnMsg), new object[] { deviceId, msgPtr, length });
				return;
			}

			try
			{
				string str = Marshal.PtrToStringUni(msgPtr, length);
				float xPos = 100, yPos = this.Size.Height / 3 + 50f;
				Font deltaFont = new Font("Arial", 48);
				SolidBrush deltaBrush = new SolidBrush(Color.Black);

				gOff.FillRectangle(new SolidBrush(_frmColor), xPos, yPos, largestMsgTextSize.Width, (float)Convert.ToInt32(largestMsgTextSize.Height * 0.85));
				SizeF stringSize = gOff.MeasureString(str, deltaFont, Size.Width - Convert.ToInt32(xPos));
				largestMsgTextSize.Width = (largestMsgTextSize.Width > stringSize.Width ? largestMsgTextSize.Width : stringSize.Width);
				largestMsgTextSize.Height = (largestMsgTextSize.Height > stringSize.Height ? largestMsgTextSize.Height : stringSize.Height);

				gOff.DrawString(str, deltaFont, deltaBrush, xPos, yPos);
				Invalidate(new Region(new RectangleF(xPos, yPos, largestMsgTextSize.Width, (float)Convert.ToInt32(largestMsgTextSize.Height * 0.85))));
				this.Update();
			}
			catch (Exception exc)
			{
				ExceptionHandlers.RecordExceptions(() => { throw new Exception(exc.Message, exc); });
			}
		}

		private delegate void UpdateLinesDelegate(float X1, float Y1, float X2, float Y2, string p_wstrLine);
		public void OnLine(uint deviceId, float p_fX1, float p_fY1, float p_fX2, float p_fY2, IntPtr p_wstrLinePtr, int length)
		{
			// The pointer is turned into a managed string before marshalling, so the queued
			// BeginInvoke call carries the string rather than the pointer.
			string p_wstrLine = Marshal.PtrToStringUni(p_wstrLinePtr, length);
			if (this.InvokeRequired)
			{
				this.BeginInvoke(new UpdateLinesDelegate(UpdateLines), new object[] { p_fX1, p_fY1, p_fX2, p_fY2, p_wstrLine });
				return;
			}
			UpdateLines(p_fX1, p_fY1, p_fX2, p_fY2, p_wstrLine);
		}

		/// <summary>
		/// Coordinates are fractions of the panel size, e.g. 0.5 on an 800 px panel gives 400 px.
		/// The name picks the colour, and any other name draws black. Only the bitmap is drawn, so
		/// the line reaches the window at the next repaint.
		/// </summary>
		void UpdateLines(float p_fX1, float p_fY1, float p_fX2, float p_fY2, string p_wstrLine)
		{
			try
			{
				Pen pen = new Pen(Color.Black);
				switch (p_wstrLine)
				{
					case "regression":
						pen = new Pen(Color.Red);
						break;
					case "delta":
						pen = new Pen(Color.Green);
						break;
					case "record":
						pen = new Pen(Color.FromArgb(0, 128, 255));
						break;
				}

				float fX1 = p_fX1 * Size.Width, fY1 = p_fY1 * Size.Height, fX2 = p_fX2 * Size.Width, fY2 = p_fY2 * Size.Height;

				gOff.DrawLine(pen, fX1, fY1, fX2, fY2);
			}
			catch (Exception exc)
			{
				ExceptionHandlers.RecordExceptions(() => { throw new Exception(exc.Message, exc); });
			}
		}

		private delegate void OnClearDelegate(uint deviceId);

		/// <summary>
		/// Repaints the whole bitmap from scratch, removing strokes and status colours.
		/// </summary>
		public void OnClear(uint deviceId)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new OnClearDelegate(OnClear), new object[] { deviceId });
				return;
			}

			try
			{
				DrawScreen(true);
				this.Invalidate();
			}
			catch (Exception exc)
			{
				ExceptionHandlers.RecordExceptions(() => { throw new Exception(exc.Message, exc); });
			}
		}
		/// <summary>
		/// Explicit Ui members forward to the control's own Show and Hide.
		/// </summary>
		void Ui.Show() { Show(); }
		void Ui.Hide() { Hide(); }
	}
}
