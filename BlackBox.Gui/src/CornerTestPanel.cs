/*
 * Runs a touch-screen corner test. The panel draws four corner targets and listens to one native
 * touch feed, either offscreen touches or Y-packets, chosen by the task's AllowOffscreenTouches.
 * Each touch is scaled two ways: to millimetres, which drive the per-corner state machine in
 * UpdateFunnelStatus, and to pixels, which draw a trace line on the window and into an offscreen
 * bitmap. When all four corners have passed, or a Done or Cancel key is pressed, the task receives
 * that bitmap through SetComplete. The Task setter resets all state and swaps the callback
 * registrations; the bitmap, its Graphics and the corner flags are shared by the touch handlers,
 * painting, resizing and key handling.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BlackBox.Core;
using BlackBox.Core.Tasks;
using Durian.Interop.TouchScreen;

namespace BlackBox.Gui {
    internal class CornerTestPanel : AbstractPanel, Ui {
        /// <summary>
        /// Divisor that turns a raw Y-packet coordinate into a 0..1 fraction; a raw value equal to
        /// it maps to the full width or height, and a raw 16384 maps to just over half.
        /// </summary>
        const UInt32 YPacketRes = 0x7FFF;

        /// <summary>
        /// Background colour used whenever the offscreen bitmap is created or cleared.
        /// </summary>
        readonly Color frmColor = Color.FromArgb(240, 240, 240);
        ITask task;
        /// <summary>
        /// The delegate instances handed to the native add and remove calls are held in these
        /// fields, so the same instance is given to both calls.
        /// </summary>
        OffscreenTouchCallback OnOffscreenTouchCallback;
        YPacketDataCallback OnYPacketDataCallback;

        /// <summary>
        /// Millimetre sizes read from the task; while the screen width or height is 0, no corner
        /// shapes are built and DrawCorners draws nothing.
        /// </summary>
        Size screenSizeInMM;
        Size cornerSizeInMM;
        SizeF cornerThicknessInMM;

        /// <summary>
        /// Corner shapes in panel pixels, each anchored at one panel corner; they stay null until a
        /// non-zero screen size is known.
        /// </summary>
        CornerSlide topLeftCorner;
        CornerSlide topRightCorner;
        CornerSlide bottomLeftCorner;
        CornerSlide bottomRightCorner;

        /// <summary>
        /// True while a trace that began in that corner's start zone is being followed toward a
        /// pass or fail.
        /// </summary>
        bool bTopLeftCornerRecording;
        bool bTopRightCornerRecording;
        bool bBottomLeftCornerRecording;
        bool bBottomRightCornerRecording;

        /// <summary>
        /// Once a corner passes, UpdateFunnelStatus stops testing it until the Clear key or a new
        /// Task resets the flags.
        /// </summary>
        bool bTopLeftCornerPass;
        bool bTopRightCornerPass;
        bool bBottomLeftCornerPass;
        bool bBottomRightCornerPass;

        /// <summary>
        /// Pass and fail both false means the corner is untested, which DrawCorners shows as a
        /// plain red outline.
        /// </summary>
        bool bTopLeftCornerFail;
        bool bTopRightCornerFail;
        bool bBottomLeftCornerFail;
        bool bBottomRightCornerFail;

        /// <summary>
        /// Set when the test ends; the offscreen-touch handler ignores further touches while it is
        /// true.
        /// </summary>
        bool bComplete;

        /// <summary>
        /// Holds every trace line and corner drawn so far; OnPaint copies it to the window, the
        /// task gets it through OnScreenCapture and SetComplete, and it is also used as the lock
        /// object around drawing, saving and completion.
        /// </summary>
        Bitmap offScreenImg;
        Graphics gOff;

        //-- Labels
        Label labelInstructions;

        /// <summary>
        /// Last pixel position for each contact slot: slot 0 for contact id 0, slot 1 for every
        /// other id. A position with X or Y of 0 counts as no previous point, so no line is drawn
        /// from it.
        /// </summary>
        PointF[] prevTouch = new PointF[2] { new PointF(0, 0), new PointF(0, 0) };

        /// <summary>
        /// Builds only the key-help label; the bitmap and corner geometry come later, from the Task
        /// setter, OnResize or the first paint.
        /// </summary>
        public CornerTestPanel() {
            HideInfoPanel = true;
            Dock = DockStyle.Fill;
            DoubleBuffered = true;

            labelInstructions = new Label();
            labelInstructions.Text = "C or 0 = Clear\nS or 5 = Save\nD or 1 = Done\nEsc or 9 = Cancel";
            // Sized to its preferred size so all four text lines fit; OnResize centres it using
            // this width.
            labelInstructions.Size = labelInstructions.PreferredSize;
            Controls.Add(labelInstructions);
        }

        #region Ui Properties

        /// <summary>
        /// Reports CornerTestTask as the task type this panel serves.
        /// </summary>
        public Type OwnedTaskType {
            get { return typeof(CornerTestTask); }
        }

        public ITask Task {
            get { return task; }

            // Order of work: detach from the old task, attach Completing, reset every flag,
            // rebuild the bitmap at the current size, compute the corner shapes, draw them, expose
            // the bitmap, then register the touch callback.
            set {
                //-- Remove the touch callbacks of the old task
                if (task != null) {
                    // The cast assumes the old task is a CornerTestTask; any other type gives null
                    // here.
                    var oldTask = task as CornerTestTask;

                    // Removes whichever callback was registered for the old task, chosen by the
                    // same AllowOffscreenTouches test used when adding it.
                    if (oldTask.AllowOffscreenTouches) {
                        TouchScreenInterop.NW_RemoveOffscreenDataCallback(oldTask.Device.Id, OnOffscreenTouchCallback);

                        OnOffscreenTouchCallback -= OnOffscreenTouch;
                    } else {
                        TouchScreenInterop.NW_RemoveYPacketDataCallback(oldTask.Device.Id, OnYPacketDataCallback);

                        OnYPacketDataCallback -= OnYPacketData;
                    }

                    // Stops the old task from reading this panel's bitmap.
                    oldTask.OnScreenCapture = null;

                    task.Completing -= OnComplete;
                }

                task = value;

                if (task != null) {
                    task.Completing += OnComplete;
                }

                if (task != null) {
                    bTopLeftCornerRecording = false;
                    bTopRightCornerRecording = false;
                    bBottomLeftCornerRecording = false;
                    bBottomRightCornerRecording = false;

                    bTopLeftCornerPass = false;
                    bTopRightCornerPass = false;
                    bBottomLeftCornerPass = false;
                    bBottomRightCornerPass = false;

                    bTopLeftCornerFail = false;
                    bTopRightCornerFail = false;
                    bBottomLeftCornerFail = false;
                    bBottomRightCornerFail = false;

                    bComplete = false;

                    // The old Graphics and bitmap are disposed before replacement. The new bitmap
                    // takes the panel's current Width and Height, so both need to be positive when
                    // a task is assigned.
                    if (gOff != null) gOff.Dispose();
                    if (offScreenImg != null) offScreenImg.Dispose();
                    offScreenImg = new Bitmap(Width, Height);

                    gOff = Graphics.FromImage(offScreenImg);

                    gOff.FillRectangle(new SolidBrush(frmColor), 0, 0, offScreenImg.Width, offScreenImg.Height);

                    var currentTask = task as CornerTestTask;
                    screenSizeInMM = currentTask.GetScreenSizeInMM;
                    cornerSizeInMM = currentTask.GetCornerSizeInMM;
                    cornerThicknessInMM = currentTask.GetCornerThicknessInMM;

                    // Guards the divisions below against a zero screen size.
                    if (screenSizeInMM.Width != 0 && screenSizeInMM.Height != 0) {
                        // Thickness is a float in millimetres, so the product is truncated to
                        // whole pixels: a 1920 px wide panel on a 480 mm screen with 2.5 mm
                        // thickness gives 1920 * 2.5 / 480 = 10 px.
                        Size cornerThicknessInPixels = new Size(
                            (int) (Size.Width * cornerThicknessInMM.Width / screenSizeInMM.Width),
                            (int) (Size.Height * cornerThicknessInMM.Height / screenSizeInMM.Height)
                        );
                        // Integer arithmetic multiplies before dividing to keep precision: 1920 *
                        // 25 / 480 = 100 px wide, and 1080 * 25 / 270 = 100 px high.
                        Size cornerSizeInPixels = new Size(
                            Size.Width * cornerSizeInMM.Width / screenSizeInMM.Width,
                            Size.Height * cornerSizeInMM.Height / screenSizeInMM.Height
                        );

                        // Positive size and thickness make this shape extend right and down from
                        // the panel's top-left point.
                        topLeftCorner = new CornerSlide(
                            new Point(0, 0),
                            new Size(cornerSizeInPixels.Width, cornerSizeInPixels.Height),
                            new Size(cornerThicknessInPixels.Width, cornerThicknessInPixels.Height)
                        );

                        // Anchored at the right edge; the negative widths make the shape extend
                        // leftward while heights stay positive to extend downward.
                        topRightCorner = new CornerSlide(
                            new Point(Size.Width, 0),
                            new Size(-cornerSizeInPixels.Width, cornerSizeInPixels.Height),
                            new Size(-cornerThicknessInPixels.Width, cornerThicknessInPixels.Height)
                        );

                        // Anchored at the bottom edge; the negative heights make the shape extend
                        // upward.
                        bottomLeftCorner = new CornerSlide(
                            new Point(0, Size.Height),
                            new Size(cornerSizeInPixels.Width, -cornerSizeInPixels.Height),
                            new Size(cornerThicknessInPixels.Width, -cornerThicknessInPixels.Height)
                        );

                        // Both dimensions are negated so the shape extends left and up from the
                        // bottom-right point.
                        bottomRightCorner = new CornerSlide(
                            new Point(Size.Width, Size.Height),
                            new Size(-cornerSizeInPixels.Width, -cornerSizeInPixels.Height),
                            new Size(-cornerThicknessInPixels.Width, -cornerThicknessInPixels.Height)
                        );
                    }

                    DrawCorners();

                    // The lambda reads the field each time it runs, so the task always receives
                    // the bitmap current at that moment, even after a resize replaces it.
                    currentTask.OnScreenCapture = () => {
                        return offScreenImg;
                    };

                    //-- Start listening for touches using the callback proc
                    if (currentTask.AllowOffscreenTouches) {
                        OnOffscreenTouchCallback += OnOffscreenTouch;
                        TouchScreenInterop.NW_AddOffscreenDataCallback(currentTask.Device.Id, OnOffscreenTouchCallback);
                    } else {
                        OnYPacketDataCallback += OnYPacketData;
                        TouchScreenInterop.NW_AddYPacketDataCallback(currentTask.Device.Id, OnYPacketDataCallback);
                    }
                }
            }
        }

        #endregion

        #region Ui Methods

        #region AbstractPanel Event Handlers

        /// <summary>
        /// Runs through ControlExtensions.InvokeIfRequired; it unregisters the touch callbacks,
        /// repaints and hides the panel. The Completing subscription and the task reference stay
        /// until the Task setter is called again.
        /// </summary>
        void OnComplete(ITask sender, TaskEventArgs args) {
            ControlExtensions.InvokeIfRequired(this, () => {
                ClearCallbacks();

                Refresh();

                Hide();
            }, null);
        }

        /// <summary>
        /// Paints by copying the offscreen bitmap. If none exists yet, it is created, filled and
        /// given the corners first.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);

            if (offScreenImg == null) {
                offScreenImg = new Bitmap(Width, Height);

                gOff = Graphics.FromImage(offScreenImg);
                
                gOff.FillRectangle(new SolidBrush(frmColor), 0, 0, offScreenImg.Width, offScreenImg.Height);

                DrawCorners();

                e.Graphics.DrawImage(offScreenImg, 0, 0);

                return;
            }

            e.Graphics.DrawImage(offScreenImg, 0, 0);
        }

        #endregion

        /// <summary>
        /// Close does nothing; stopping callbacks is handled by OnComplete and the Task setter.
        /// </summary>
        public void Close() {
        }

        /// <summary>
        /// Unregisters the current task's touch callback the same way the Task setter does, but
        /// keeps the task and its Completing handler.
        /// </summary>
        void ClearCallbacks() {
            if (task != null) {
                //-- Remove the touch callbacks of the current task
                CornerTestTask oldTask = task as CornerTestTask;

                if (oldTask.AllowOffscreenTouches) {
                    TouchScreenInterop.NW_RemoveOffscreenDataCallback(oldTask.Device.Id, OnOffscreenTouchCallback);

                    OnOffscreenTouchCallback -= OnOffscreenTouch;
                } else {
                    TouchScreenInterop.NW_RemoveYPacketDataCallback(oldTask.Device.Id, OnYPacketDataCallback);

                    OnYPacketDataCallback -= OnYPacketData;
                }
            }
        }

        /// <summary>
        /// A resize creates a new blank bitmap, so traces drawn so far are erased; corner geometry
        /// is recomputed from the new size and the corners are redrawn with their current pass or
        /// fail colours.
        /// </summary>
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);

            // Skips minimized or zero-sized layouts, because a Bitmap cannot have a zero width or
            // height.
            if (Width <= 0 || Height <= 0) return;

            if (gOff != null) gOff.Dispose();
            if (offScreenImg != null) offScreenImg.Dispose();

            offScreenImg = new Bitmap(Width, Height);

            gOff = Graphics.FromImage(offScreenImg);

            using (SolidBrush brush = new SolidBrush(frmColor)) {
                gOff.FillRectangle(brush, 0, 0, offScreenImg.Width, offScreenImg.Height);
            }

            //-- Reposition labels
            labelInstructions.Location = new Point(Size.Width / 2 - labelInstructions.Size.Width / 2, Size.Height / 5);

            // Same millimetre-to-pixel scaling as the Task setter, so both paths build identical
            // corners for the same size.
            if (screenSizeInMM.Width != 0 && screenSizeInMM.Height != 0) {
                Size cornerThicknessInPixels = new Size(
                    (int) (Size.Width * cornerThicknessInMM.Width / screenSizeInMM.Width),
                    (int) (Size.Height * cornerThicknessInMM.Height / screenSizeInMM.Height)
                );
                Size cornerSizeInPixels = new Size(
                    Size.Width * cornerSizeInMM.Width / screenSizeInMM.Width,
                    Size.Height * cornerSizeInMM.Height / screenSizeInMM.Height
                );

                topLeftCorner = new CornerSlide(
                    new Point(0, 0),
                    new Size(cornerSizeInPixels.Width, cornerSizeInPixels.Height),
                    new Size(cornerThicknessInPixels.Width, cornerThicknessInPixels.Height)
                );

                topRightCorner = new CornerSlide(
                    new Point(Size.Width, 0),
                    new Size(-cornerSizeInPixels.Width, cornerSizeInPixels.Height),
                    new Size(-cornerThicknessInPixels.Width, cornerThicknessInPixels.Height)
                );

                bottomLeftCorner = new CornerSlide(
                    new Point(0, Size.Height),
                    new Size(cornerSizeInPixels.Width, -cornerSizeInPixels.Height),
                    new Size(cornerThicknessInPixels.Width, -cornerThicknessInPixels.Height)
                );

                bottomRightCorner = new CornerSlide(
                    new Point(Size.Width, Size.Height),
                    new Size(-cornerSizeInPixels.Width, -cornerSizeInPixels.Height),
                    new Size(-cornerThicknessInPixels.Width, -cornerThicknessInPixels.Height)
                );
            }

            DrawCorners();
        }

        /// <summary>
        /// Handles Y-packets. A call from a non-UI thread is re-sent through Invoke and handled
        /// there, then returns. Every touch in the packet is scaled and drawn, and the completion
        /// check runs once after the whole packet.
        /// </summary>
        void OnYPacketData(uint deviceId, YPacket[] touchPacket, uint p_nNumTouches, ref TriangulationError tError) {
            if (InvokeRequired) {
                Invoke(new OnYPacketDataDelegate(OnYPacketData), deviceId, touchPacket, p_nNumTouches, tError);

                return;
            }

            try {
                if (task != null) {
                    var currentTask = task as CornerTestTask;

                    // Packets from any device other than the task's are ignored.
                    if (deviceId == currentTask.Device.Id) {
                        // Only the first p_nNumTouches entries of the array are read.
                        for (uint k = 0; k < p_nNumTouches; ++k) {
                            // Every contact other than id 0 shares slot 1, so a second finger is
                            // drawn in magenta and is never scored.
                            int id = touchPacket[k].nContactId == 0 ? 0 : 1;

                            if (id == 0) {
                                // Millimetre position for scoring: a raw nX of 16384 on a 480 mm
                                // wide screen gives about 240 mm.
                                PointF point = new PointF(
                                    touchPacket[k].nX / (float) YPacketRes * screenSizeInMM.Width,
                                    touchPacket[k].nY / (float) YPacketRes * screenSizeInMM.Height
                                );

                                UpdateFunnelStatus(point);
                            }

                            // The same raw value scaled to panel pixels for drawing.
                            PointF point2 = new PointF((touchPacket[k].nX / (float) YPacketRes) * Size.Width, (touchPacket[k].nY / (float) YPacketRes) * Size.Height);

                            if (touchPacket[k].nStatus == 2 || touchPacket[k].nStatus == 3) {
                                // A segment is drawn only when status is 2 or 3, a previous point
                                // exists and the position has changed.
                                if (prevTouch[id].X != 0 && prevTouch[id].Y != 0) {
                                    if (prevTouch[id].X != point2.X || prevTouch[id].Y != point2.Y) {
                                        // Each line goes to the window at once through
                                        // CreateGraphics and into the bitmap, so it survives later
                                        // repaints and is in the saved image.
                                        using (Graphics g = CreateGraphics())
                                        using (Pen pen = new Pen(id == 0 ? Color.Black : Color.Magenta)) {
                                            g.DrawLine(pen, prevTouch[id], point2);

                                            if (offScreenImg != null) {
                                                lock (offScreenImg) {
                                                    gOff.DrawLine(pen, prevTouch[id], point2);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Status 3 clears the slot so the next contact in this slot does not
                            // join onto the last trace.
                            if (touchPacket[k].nStatus != 3) {
                                prevTouch[id] = point2;
                            } else {
                                prevTouch[id] = new PointF(0, 0);
                            }
                        }

                        // Corner colours are redrawn into the bitmap. When all four have passed,
                        // the test is marked complete and the bitmap is handed to the task.
                        lock (offScreenImg) {
                            DrawCorners();

                            if (bTopLeftCornerPass && bTopRightCornerPass && bBottomLeftCornerPass && bBottomRightCornerPass) {
                                Refresh();

                                bComplete = true;
                                
                                currentTask.SetComplete(true, offScreenImg);
                            }
                        }
                    }
                }
            } catch (Exception exception) {
                // Any error is wrapped, with the original kept as inner exception, and thrown
                // inside a lambda given to ExceptionHandlers.RecordExceptions.
                ExceptionHandlers.RecordExceptions(() => {
                    throw new Exception(exception.Message, exception);
                });
            }
        }

        /// <summary>
        /// Handles offscreen touches, whose fX and fY are fractions of the screen and are
        /// multiplied straight into millimetres and pixels; values past 0..1 place the point beyond
        /// the screen edge.
        /// </summary>
        void OnOffscreenTouch(uint deviceId, ref OffscreenTouch offscreenTouch) {
            if (InvokeRequired) {
                // Re-sent through Invoke when called off the UI thread.
                Invoke(new OnOffscreenTouchDelegate(OnOffscreenTouch), deviceId, offscreenTouch);

                return;
            }

            try {
                //-- filter out +/- Infinity offscreen values
                if (Single.IsInfinity(offscreenTouch.fX) || Single.IsInfinity(offscreenTouch.fY)) {
                    return;
                }

                if (bComplete) return;

                if (task != null) {
                    var currentTask = task as CornerTestTask;

                    if (deviceId == currentTask.Device.Id) {
                        #region Draw Trace

                        // Touches with status 0 or lower are neither scored nor drawn, and
                        // prevTouch is left unchanged.
                        if (offscreenTouch.nStatus > 0) {
                            int id = offscreenTouch.nContactId == 0 ? 0 : 1;

                            if (id == 0) {
                                PointF point = new PointF(
                                    offscreenTouch.fX * screenSizeInMM.Width,
                                    offscreenTouch.fY * screenSizeInMM.Height
                                );

                                UpdateFunnelStatus(point);
                            }

                            PointF point2 = new PointF(offscreenTouch.fX * Size.Width, offscreenTouch.fY * Size.Height);

                            // Status 1, or status 2 with no previous point in the slot, starts a
                            // trace, so no segment is drawn for it.
                            if (offscreenTouch.nStatus == 1 || (offscreenTouch.nStatus == 2 && prevTouch[id].X == 0 && prevTouch[id].Y == 0)) {
                                // Do Nothing...zero length line...
                            } else if (prevTouch[id].X != 0 && prevTouch[id].Y != 0) {
                                if (prevTouch[id].X != point2.X || prevTouch[id].Y != point2.Y) {
                                    try {
                                        using (Graphics g = CreateGraphics())
                                        using (Pen pen = new Pen(id == 0 ? Color.Black : Color.Magenta)) {
                                            g.DrawLine(pen, prevTouch[id], point2);

                                            if (offScreenImg != null) {
                                                lock (offScreenImg) {
                                                    gOff.DrawLine(pen, prevTouch[id], point2);
                                                }
                                            }
                                        }
                                    } catch (OverflowException ex) {
                                        string msg = String.Format(
                                            "{0} - Offscreen packet data ({1}, {2}), OffScreen packet data in Pixel ({3}, {4}) \r\n",
                                            currentTask.Name,
                                            offscreenTouch.fX,
                                            offscreenTouch.fY,
                                            point2.X,
                                            point2.Y
                                        );

                                        throw new OverflowException(msg, ex);
                                    }
                                }
                            }

                            // Same slot handling as the Y-packet path: status 3 ends the trace by
                            // clearing the slot.
                            if (offscreenTouch.nStatus != 3) {
                                prevTouch[id] = point2;
                            } else {
                                prevTouch[id] = new PointF(0, 0);
                            }
                        }

                        #endregion

                        // Corner colours are redrawn after every touch; the first time all four
                        // pass, bComplete is set, which makes this handler ignore later touches.
                        lock (offScreenImg) {
                            DrawCorners();

                            if (bTopLeftCornerPass && bTopRightCornerPass && bBottomLeftCornerPass && bBottomRightCornerPass) {
                                Refresh();

                                bComplete = true;

                                currentTask.SetComplete(true, offScreenImg);
                            }
                        }
                    }
                }
            } catch (Exception exception) {
                ExceptionHandlers.RecordExceptions(() => {
                    throw new Exception(exception.Message, exception);
                });
            }
        }

        /// <summary>
        /// Each corner that has not yet passed runs a small state machine on a millimetre point
        /// from contact 0. A point in the corner's start zone, just past the end of one arm of the
        /// L, starts recording. Reaching the far end of the other arm along the edge is a pass;
        /// moving inward off the edge while still in the top or bottom third is a fail. The stop
        /// checks run right after the start check, so the starting point is itself tested against
        /// them.
        /// </summary>
        void UpdateFunnelStatus(PointF pointInMM) {
            var currentTask = task as CornerTestTask;

            //-- UL
            if (!bTopLeftCornerPass) {
                //-- Start recording when first point is in zone
                if (!bTopLeftCornerRecording && (pointInMM.X < (cornerThicknessInMM.Width * 3) && //-- touching near left edge
                                                 pointInMM.Y < (cornerSizeInMM.Height + cornerThicknessInMM.Height * 3) && pointInMM.Y >= cornerSizeInMM.Height)) {
                    bTopLeftCornerRecording = true;
                    bTopLeftCornerPass = false;
                    bTopLeftCornerFail = false;

                    Invalidate();
                }

                //-- Stop Recording
                if (bTopLeftCornerRecording) {
                    //-- Corner detected
                    if (pointInMM.X > cornerSizeInMM.Width && pointInMM.Y < cornerThicknessInMM.Height) {
                        // A pass also needs the point to lie inside the screen unless offscreen
                        // touches are allowed; a point at Y = -1 mm fails when they are not.
                        if (currentTask.AllowOffscreenTouches || (pointInMM.X >= 0 && pointInMM.X <= screenSizeInMM.Width && pointInMM.Y >= 0 && pointInMM.Y <= screenSizeInMM.Height)) {
                            bTopLeftCornerPass = true;
                            bTopLeftCornerFail = false;
                        } else {
                            bTopLeftCornerPass = false;
                            bTopLeftCornerFail = true;
                        }

                        bTopLeftCornerRecording = false;

                        Invalidate();
                    }
                        //-- Examined one third along and its still in the corner, has stayed near top too much.  Reject trace, fail test.
                    else if (pointInMM.X > cornerThicknessInMM.Width && pointInMM.Y < screenSizeInMM.Height * 0.33 && pointInMM.Y > cornerThicknessInMM.Height) {
                        //-- Failed attempt
                        bTopLeftCornerPass = false;
                        bTopLeftCornerFail = true;

                        bTopLeftCornerRecording = false;

                        Invalidate();
                    }
                }
            }

            //-- UR
            if (!bTopRightCornerPass) {
                //-- Start recording when first point is in zone
                if (!bTopRightCornerRecording && (pointInMM.Y < (cornerThicknessInMM.Height * 3) && //-- near top edge
                                                  pointInMM.X <= (screenSizeInMM.Width - cornerSizeInMM.Width) && pointInMM.X > (screenSizeInMM.Width - cornerSizeInMM.Width - cornerThicknessInMM.Width * 3))) {
                    bTopRightCornerRecording = true;
                    bTopRightCornerPass = false;
                    bTopRightCornerFail = false;

                    Invalidate();
                }

                //-- Stop Recording
                if (bTopRightCornerRecording) {
                    //-- Corner detected
                    if (pointInMM.Y > cornerSizeInMM.Height && pointInMM.X > screenSizeInMM.Width - cornerThicknessInMM.Width) {
                        if (currentTask.AllowOffscreenTouches || (pointInMM.X >= 0 && pointInMM.X <= screenSizeInMM.Width && pointInMM.Y >= 0 && pointInMM.Y <= screenSizeInMM.Height)) {
                            bTopRightCornerPass = true;
                            bTopRightCornerFail = false;
                        } else {
                            bTopRightCornerPass = false;
                            bTopRightCornerFail = true;
                        }

                        bTopRightCornerRecording = false;

                        Invalidate();
                    }
                        //-- Examined one third along and its still in the corner, has stayed near top too much.  Reject trace, fail test.
                    else if (pointInMM.X < screenSizeInMM.Width - cornerThicknessInMM.Width && pointInMM.Y < screenSizeInMM.Height * 0.33 && pointInMM.Y > cornerThicknessInMM.Height) {
                        //-- Failed attempt
                        bTopRightCornerPass = false;
                        bTopRightCornerFail = true;

                        bTopRightCornerRecording = false;

                        Invalidate();
                    }
                }
            }

            //-- LL
            if (!bBottomLeftCornerPass) {
                //-- Start recording when first point is in zone
                if (!bBottomLeftCornerRecording && (pointInMM.Y > screenSizeInMM.Height - (cornerThicknessInMM.Height * 3) && //-- near bottom edge
                                                    pointInMM.X >= cornerSizeInMM.Width && pointInMM.X <= (cornerSizeInMM.Width + cornerThicknessInMM.Width * 3))) {
                    bBottomLeftCornerRecording = true;
                    bBottomLeftCornerPass = false;
                    bBottomLeftCornerFail = false;

                    Invalidate();
                }

                //-- Stop Recording
                if (bBottomLeftCornerRecording) {
                    //-- Corner detected
                    if (pointInMM.Y < screenSizeInMM.Height - cornerSizeInMM.Height && pointInMM.X < cornerThicknessInMM.Width) {
                        if (currentTask.AllowOffscreenTouches || (pointInMM.X >= 0 && pointInMM.X <= screenSizeInMM.Width && pointInMM.Y >= 0 && pointInMM.Y <= screenSizeInMM.Height)) {
                            bBottomLeftCornerPass = true;
                            bBottomLeftCornerFail = false;
                        } else {
                            bBottomLeftCornerPass = false;
                            bBottomLeftCornerFail = true;
                        }

                        bBottomLeftCornerRecording = false;

                        Invalidate();
                    }
                        //-- Examined one third along and its still in the corner, has stayed near bottom too much.  Reject trace, fail test.
                    else if (pointInMM.X > cornerThicknessInMM.Width && pointInMM.Y > screenSizeInMM.Height * 0.66 && pointInMM.Y < screenSizeInMM.Height - cornerThicknessInMM.Height) {
                        //-- Failed attempt
                        bBottomLeftCornerPass = false;
                        bBottomLeftCornerFail = true;

                        bBottomLeftCornerRecording = false;

                        Invalidate();
                    }
                }
            }

            //-- LR
            if (!bBottomRightCornerPass) {
                //-- Start recording when first point is in zone
                if (!bBottomRightCornerRecording && (pointInMM.X > screenSizeInMM.Width - (cornerThicknessInMM.Width * 3) && //-- near right edge
                                                     pointInMM.Y <= screenSizeInMM.Height - cornerSizeInMM.Height && pointInMM.Y > screenSizeInMM.Height - cornerSizeInMM.Height - (cornerThicknessInMM.Height * 3))) {
                    bBottomRightCornerRecording = true;
                    bBottomRightCornerPass = false;
                    bBottomRightCornerFail = false;

                    Invalidate();
                }

                //-- Stop Recording
                if (bBottomRightCornerRecording) {
                    //-- Corner detected
                    if (pointInMM.X < screenSizeInMM.Width - cornerSizeInMM.Width && pointInMM.Y > screenSizeInMM.Height - cornerThicknessInMM.Height) {
                        if (currentTask.AllowOffscreenTouches || (pointInMM.X >= 0 && pointInMM.X <= screenSizeInMM.Width && pointInMM.Y >= 0 && pointInMM.Y <= screenSizeInMM.Height)) {
                            bBottomRightCornerPass = true;
                            bBottomRightCornerFail = false;
                        } else {
                            bBottomRightCornerPass = false;
                            bBottomRightCornerFail = true;
                        }

                        bBottomRightCornerRecording = false;

                        Invalidate();
                    }
                        //-- Examined one third along and its still in the corner, has stayed near bottom too much.  Reject trace, fail test.
                    else if (pointInMM.X < screenSizeInMM.Width - cornerThicknessInMM.Width && pointInMM.Y > screenSizeInMM.Height * 0.66 && pointInMM.Y < screenSizeInMM.Height - cornerThicknessInMM.Height) {
                        //-- Failed attempt
                        bBottomRightCornerPass = false;
                        bBottomRightCornerFail = true;

                        bBottomRightCornerRecording = false;

                        Invalidate();
                    }
                }
            }
        }

        /// <summary>
        /// Draws into the bitmap only; the window shows the change on its next paint. A filled
        /// green shape means passed, filled red means failed, and a red outline means not yet
        /// tested. Null corners, before any geometry exists, are skipped.
        /// </summary>
        void DrawCorners() {
            if (topLeftCorner != null) {
                if (bTopLeftCornerPass) {
                    topLeftCorner.Draw(gOff, Color.Green);
                    topLeftCorner.Fill(gOff, Color.Green);
                } else if (bTopLeftCornerFail) {
                    topLeftCorner.Draw(gOff, Color.Red);
                    topLeftCorner.Fill(gOff, Color.Red);
                } else {
                    topLeftCorner.Draw(gOff, Color.Red);
                }
            }

            if (topRightCorner != null) {
                if (bTopRightCornerPass) {
                    topRightCorner.Draw(gOff, Color.Green);
                    topRightCorner.Fill(gOff, Color.Green);
                } else if (bTopRightCornerFail) {
                    topRightCorner.Draw(gOff, Color.Red);
                    topRightCorner.Fill(gOff, Color.Red);
                } else {
                    topRightCorner.Draw(gOff, Color.Red);
                }
            }

            if (bottomLeftCorner != null) {
                if (bBottomLeftCornerPass) {
                    bottomLeftCorner.Draw(gOff, Color.Green);
                    bottomLeftCorner.Fill(gOff, Color.Green);
                } else if (bBottomLeftCornerFail) {
                    bottomLeftCorner.Draw(gOff, Color.Red);
                    bottomLeftCorner.Fill(gOff, Color.Red);
                } else {
                    bottomLeftCorner.Draw(gOff, Color.Red);
                }
            }

            if (bottomRightCorner != null) {
                if (bBottomRightCornerPass) {
                    bottomRightCorner.Draw(gOff, Color.Green);
                    bottomRightCorner.Fill(gOff, Color.Green);
                } else if (bBottomRightCornerFail) {
                    bottomRightCorner.Draw(gOff, Color.Red);
                    bottomRightCorner.Fill(gOff, Color.Red);
                } else {
                    bottomRightCorner.Draw(gOff, Color.Red);
                }
            }
        }

        /// <summary>
        /// Returns true when the key is one of the panel's commands, so the caller knows it was
        /// consumed.
        /// </summary>
        public bool HandleOnKeyUp(KeyEventArgs e) {
            switch (e.KeyCode) {
                case Keys.C:
                case Keys.D0:
                case Keys.NumPad0:
                    // Clear resets every corner flag and bComplete and repaints the bitmap
                    // background, erasing all traces, so the whole test can be retried.
                    bTopLeftCornerRecording = false;
                    bTopRightCornerRecording = false;
                    bBottomLeftCornerRecording = false;
                    bBottomRightCornerRecording = false;

                    bTopLeftCornerPass = false;
                    bTopRightCornerPass = false;
                    bBottomLeftCornerPass = false;
                    bBottomRightCornerPass = false;

                    bTopLeftCornerFail = false;
                    bTopRightCornerFail = false;
                    bBottomLeftCornerFail = false;
                    bBottomRightCornerFail = false;

                    bComplete = false;

                    // Relies on the bitmap and Graphics already existing, which the Task setter,
                    // OnResize or OnPaint provide.
                    gOff.FillRectangle(new SolidBrush(frmColor), 0, 0, offScreenImg.Width, offScreenImg.Height);

                    DrawCorners();

                    Invalidate();
                    break;
                case Keys.S:
                case Keys.D5:
                case Keys.NumPad5:
                    // Save asks the task to store the drawing while holding the bitmap lock, so a
                    // touch handler using the same bitmap object cannot draw during it.
                    lock (offScreenImg) {
                        (task as CornerTestTask).SaveDrawScreen();
                    }
                    break;
                case Keys.D:
                case Keys.D1:
                case Keys.NumPad1:
                    lock (offScreenImg) {
                        // Done reports success only if all four corners have passed; otherwise it
                        // completes the task as failed with the same bitmap.
                        if (bTopLeftCornerPass && bTopRightCornerPass && bBottomLeftCornerPass && bBottomRightCornerPass) {
                            bComplete = true;

                            (task as CornerTestTask).SetComplete(true, offScreenImg);
                        } else {
                            bComplete = false;

                            (task as CornerTestTask).SetComplete(false, offScreenImg);
                        }
                    }
                    break;
                case Keys.Escape:
                case Keys.D9:
                case Keys.NumPad9:
                    lock (offScreenImg) {
                        // Cancel always completes the task as failed, passing the drawing so far.
                        bComplete = false;
                        
                        (task as CornerTestTask).SetComplete(false, offScreenImg);
                    }
                    break;
                default:
                    // Unknown keys are left for the caller.
                    return false;
            }
            
            return true;
        }
        #endregion

        /// <summary>
        /// The Ui interface's Show and Hide forward to the control's own methods.
        /// </summary>
        void Ui.Show() {
            Show();
        }

        void Ui.Hide() {
            Hide();
        }

        /// <summary>
        /// Delegate types matching the two touch handlers, used to re-send a call to the UI thread
        /// through Invoke.
        /// </summary>
        delegate void OnOffscreenTouchDelegate(UInt32 deviceId, ref OffscreenTouch offscreenTouch);
        delegate void OnYPacketDataDelegate(UInt32 deviceId, YPacket[] touchPacket, UInt32 p_nNumTouches, ref TriangulationError tError);
    }
}
