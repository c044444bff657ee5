/*
 * Shows a full-size grey surface on which touches from one device are drawn as line strokes while
 * a RecordDrawTask runs, and keys clear, save, complete or cancel the task. Assigning Task
 * subscribes either the offscreen-touch callback or the raw packet callback, chosen by
 * AllowOffscreenTouches, and gives the task a function returning the backing bitmap. Each handler
 * scales a point to panel pixels and joins it to the previous point of the same contact, both on
 * screen and into offScreenImg. OnPaint redraws that bitmap, and the task saves it. Resizing the
 * panel or assigning a task replaces the bitmap with a blank one.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using BlackBox.Core.Tasks;
using Durian.Interop.TouchScreen;

namespace BlackBox.Gui
{
    /// <summary>
    /// offScreenImg is shared by both touch handlers and the key handler, and it is also the lock
    /// object that guards drawing into it and handing it to the task.
    /// </summary>
    class RecordDrawPanel : AbstractPanel, Ui
    {
        // Task 
        private ITask task;
        // Callback function of Offscreen data
        public OffscreenTouchCallback OnOffscreenTouchCallback;
        /// <summary>
        /// Set only while the task disallows offscreen touches. It is kept in a field so the same
        /// delegate that was registered is later passed to the remove call.
        /// </summary>
        private YPacketDataCallback OnYPacketDataCallback;
        // Indicate whether test complete
        private bool bComplete;
        // To save user's drawing in bitmap thread safely
        private Bitmap offScreenImg;
        // user's drawing graphic
        private Graphics gOff;
        // Show the instruction
        private Label labelInstructions;
        // Previous touch point for 2 Finger
        private PointF[] prevTouch = new PointF[2] { new PointF(0, 0), new PointF(0, 0)};

        /// <summary>
        /// Fills the parent and turns on double buffering for OnPaint. The instruction label is
        /// sized to its text here and centred later in OnResize.
        /// </summary>
        public RecordDrawPanel()
        {
            this.HideInfoPanel = true;
            this.Dock = DockStyle.Fill;
            this.DoubleBuffered = true;
            
            labelInstructions = new System.Windows.Forms.Label();
            labelInstructions.Text = "C or 0 = Clear\nS or 5 = Save\nD or 1 = Done\nEsc or 9 = Cancel";
            labelInstructions.Size = labelInstructions.PreferredSize;
            Controls.Add(labelInstructions);
        }

        #region Overriden Methods.

        /// <summary>
        /// Gets the <see cref="Task"/> type displayed by the container.
        /// </summary>
        public Type OwnedTaskType
        {
            // Reports RecordDrawTask, which is the type that the setter, the handlers and the key
            // handler all cast the task to.
            get { return typeof(RecordDrawTask); }
        }

        /// <summary>
        /// Gets or sets the <see cref="Task"/> displayed by the container.
        /// </summary>
        public ITask Task
        {
            get { return task; }
            set
            {
                // The previous task is torn down first. Reading the same AllowOffscreenTouches
                // flag used at subscription makes sure the matching remove call gets the delegate
                // that was added.
                if (task != null)
                {
                    // Unsubscribe Offscreen data callback
                    RecordDrawTask t = task as RecordDrawTask;
                    if (t.AllowOffscreenTouches)
                    {
                        TouchScreenInterop.NW_RemoveOffscreenDataCallback(t.Device.Id, OnOffscreenTouchCallback);
                        OnOffscreenTouchCallback -= OnOffscreenTouch;
                    }
                    else
                    {
                        TouchScreenInterop.NW_RemoveYPacketDataCallback(t.Device.Id, OnYPacketDataCallback);
                        OnYPacketDataCallback -= OnYPacketData;
                    }
                    // Unsubscribe Capture Screen Callback
                    t.OnScreenCapture = null;
                    task.Completing -= OnComplete;
                }
                task = value;

                if (task != null)
                {
                    task.Completing += OnComplete;
                    // A new task starts with drawing enabled.
                    bComplete = false;

                    // The bitmap is rebuilt at the panel's current size and filled grey, which
                    // discards any strokes left from the previous task.
                    if (gOff != null) gOff.Dispose();
                    if (offScreenImg != null) offScreenImg.Dispose();
                    offScreenImg = new Bitmap(this.Width, this.Height);
                    gOff = Graphics.FromImage(offScreenImg);
                    gOff.FillRectangle(new SolidBrush(Color.LightGray), 0, 0, offScreenImg.Width, offScreenImg.Height);

                    RecordDrawTask t = task as RecordDrawTask;
                    // The lambda reads the field each time it is called, so the task always gets
                    // the current bitmap, including one that a later resize has replaced.
                    t.OnScreenCapture = () => { return offScreenImg; };

                    // Subsribe offscreen data callback
                    if (t.AllowOffscreenTouches)
                    {
                        // Only one of the two callbacks is registered per task. The delegate is
                        // combined into the field before registering, so the field holds exactly
                        // what the teardown removes.
                        OnOffscreenTouchCallback += OnOffscreenTouch;
                        TouchScreenInterop.NW_AddOffscreenDataCallback(t.Device.Id, OnOffscreenTouchCallback);
                    }
                    else
                    {
                        OnYPacketDataCallback += OnYPacketData;
                        TouchScreenInterop.NW_AddYPacketDataCallback(t.Device.Id, OnYPacketDataCallback);
                    }
                }
            }
        }

        /// <summary>
        /// Invoked when the task is completing
        /// </summary>
        /// <param name="sender"><see cref="Task"/> sending the notification.</param>
        /// <param name="args"><see cref="TaskEventArgs"/>.</param>
        private void OnComplete(ITask sender, TaskEventArgs args)
        {
            // Hide goes through InvokeIfRequired so that it runs on the control's thread,
            // whichever thread raises Completing.
            this.InvokeIfRequired(() =>
            {
                this.Hide();
            });
        }

        /// <summary>
        /// Overrides the OnPaint event handler.
        /// </summary>
        /// <param name="e">A <see cref="PaintEventArgs"/>.</param>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // On the first paint, when no resize or task has created the bitmap yet, a grey bitmap
            // is made and nothing is drawn on that pass. Later paints copy the bitmap at the
            // origin, which restores strokes after the window is covered.
            if (offScreenImg == null)
            {
                offScreenImg = new Bitmap(this.Width, this.Height);
                gOff = Graphics.FromImage(offScreenImg);
                gOff.FillRectangle(new SolidBrush(Color.LightGray), 0, 0, offScreenImg.Width, offScreenImg.Height);
            }
            else
            {
                e.Graphics.DrawImage(offScreenImg, 0, 0);
            }
        }

        /// <summary>
        /// Close the panel
        /// </summary>
        public void Close()
        {
            // Only detaches the device callbacks. The task reference, the Completing subscription
            // and the capture function stay in place until Task is assigned again.
            if (task != null)
            {
                // Unsubscribe Offscreen data callback
                RecordDrawTask t = task as RecordDrawTask;
                if (t.AllowOffscreenTouches)
                {
                    TouchScreenInterop.NW_RemoveOffscreenDataCallback(t.Device.Id, OnOffscreenTouchCallback);
                    OnOffscreenTouchCallback -= OnOffscreenTouch;
                }
                else
                {
                    TouchScreenInterop.NW_RemoveYPacketDataCallback(t.Device.Id, OnYPacketDataCallback);
                    OnYPacketDataCallback -= OnYPacketData;
                }
            }
        }

        /// <summary>
        /// Recreates the drawing surface and positions the instructions.
        /// </summary>
        /// <param name="e">A <see cref="EventArgs"/>.</param>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // A zero width or height is skipped, because Bitmap rejects zero dimensions. Otherwise
            // the bitmap is recreated blank at the new size, so any resize erases the drawing.
            if (this.Width > 0 && this.Height > 0)
            {
                if (gOff != null) gOff.Dispose();
                if (offScreenImg != null) offScreenImg.Dispose();
                offScreenImg = new Bitmap(this.Width, this.Height);
                gOff = Graphics.FromImage(offScreenImg);
                gOff.FillRectangle(new SolidBrush(Color.LightGray), 0, 0, offScreenImg.Width, offScreenImg.Height);
            }

            // Centres the label horizontally at one fifth of the height. For example, an 800x600
            // panel with a 120-pixel-wide label puts it at (340, 120).
            labelInstructions.Location = new Point(this.Size.Width/2 - labelInstructions.Size.Width/2, this.Size.Height/5);

        }
        #endregion

        /// <summary>
        /// Draws line segment of two YPacket points
        /// </summary>
        /// <param name="deviceId">Device Id sending the notification.</param>
        /// <param name="touchPacket">YPacket Touch Points.</param>
        /// <param name="p_nNumTouches">Number of Touch Points.</param>
        /// <param name="tError">Triangulation Error.</param>
        private void OnYPacketData(uint deviceId, YPacket[] touchPacket, uint p_nNumTouches, ref TriangulationError tError)
        {
            // The whole batch runs in one InvokeIfRequired delegate, so the prevTouch updates and
            // the drawing for all of its touches happen together.
            this.InvokeIfRequired(() =>
            {
                // Check YPacket
                if (task != null)
                {
                    RecordDrawTask t = task as RecordDrawTask;
                    // Packets from any other device are ignored.
                    if (deviceId == t.Device.Id)
                    {
                        for (uint i = 0; i < p_nNumTouches; i++)
                        {
                            // Contact id 0 maps to slot 0 (black) and every other id shares slot 1
                            // (magenta), so at most two strokes are tracked at once.
                            int contactID = touchPacket[i].nContactId == 0 ? 0 : 1;
                            // Raw coordinates are divided by 32767 and scaled by the panel size.
                            // For example, nX 16384 on an 800-pixel-wide panel gives about 400.
                            PointF currTouch = new PointF(touchPacket[i].nX / 32767.0f * this.Size.Width, touchPacket[i].nY / 32767.0f * this.Size.Height);
                            // Only status 2 or 3 draws. A status-3 point is still joined to the
                            // previous point before its slot is reset below.
                            if (touchPacket[i].nStatus == 2 || touchPacket[i].nStatus == 3)
                            {
                                // (0,0) in a slot means there is no previous point. Because both
                                // coordinates must be nonzero, a previous point with X or Y
                                // exactly 0 also starts a new stroke instead of being joined.
                                if (prevTouch[contactID].X != 0 && prevTouch[contactID].Y != 0)
                                {
                                    // Repeated identical points are skipped, so no zero-length
                                    // segment is drawn.
                                    if (prevTouch[contactID].X != currTouch.X || prevTouch[contactID].Y != currTouch.Y)
                                    {
                                        // Draw the line
                                        using (Graphics g = this.CreateGraphics())
                                        using (Pen pen = new Pen(contactID == 0 ? Color.Black : Color.Magenta))
                                        {
                                            // The segment is drawn straight to the screen for
                                            // immediate feedback, and into the bitmap under its
                                            // lock so that repaints, saves and completion include
                                            // it.
                                            g.DrawLine(pen, prevTouch[contactID], currTouch);
                                            if (offScreenImg != null)
                                            {
                                                lock (offScreenImg)
                                                {
                                                    gOff.DrawLine(pen, prevTouch[contactID], currTouch);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // Every status other than 3, including ones that do not draw, stores
                            // the point as the start of the next segment. Status 3 clears the
                            // slot, so the next touch on that contact begins a new stroke.
                            if (touchPacket[i].nStatus != 3)
                            {
                                prevTouch[contactID] = currTouch;
                            }
                            else
                            {
                                prevTouch[contactID] = new PointF(0, 0);
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Draws line segment of two offscreen touch points
        /// </summary>
        /// <param name="deviceId">Device Id sending the notification.</param>
        /// <param name="offscreenTouch">Offscreen touch point.</param>
        private void OnOffscreenTouch(uint deviceId, ref OffscreenTouch offscreenTouch)
        {

            // Points with an infinite coordinate are dropped before any work is queued.
            if (Single.IsInfinity(offscreenTouch.fX) || Single.IsInfinity(offscreenTouch.fY))
            {
                return;
            }
            // A ref parameter can't be captured by a lambda, so the struct is copied into a local
            // that the deferred delegate uses.
            OffscreenTouch internalTouch = offscreenTouch;
            // Work is queued through InvokeAsyncIfRequired. Once Done has set bComplete, queued
            // and later touches are discarded until Clear or Cancel resets it.
            this.InvokeAsyncIfRequired(() =>
            {
                // Check Task id and Offscreen touch data
                if (bComplete) { return; }
                if (task != null)
                {
                    RecordDrawTask t = task as RecordDrawTask;
                    // Status 0 is ignored entirely, and the slot is left unchanged.
                    if (deviceId == t.Device.Id && internalTouch.nStatus > 0)
                    {
                        int contactID = internalTouch.nContactId == 0 ? 0 : 1;
                        // fX and fY are multiplied directly by the panel size. For example, fX
                        // 0.25 on an 800-pixel-wide panel gives x = 200.
                        PointF currTouch = new PointF(internalTouch.fX * this.Size.Width, internalTouch.fY * this.Size.Height);

                        // Status 1 never draws and only seeds the slot. Other statuses join the
                        // point to a stored previous point whose coordinates are both nonzero.
                        if (internalTouch.nStatus != 1 && prevTouch[contactID].X != 0 && prevTouch[contactID].Y != 0)
                        {
                            if (prevTouch[contactID].X != currTouch.X || prevTouch[contactID].Y != currTouch.Y)
                            {
                                try
                                {
                                    // Draw the line
                                    using (Graphics g = this.CreateGraphics())
                                    using (Pen pen = new Pen(contactID == 0 ? Color.Black : Color.Magenta))
                                    {
                                        g.DrawLine(pen, prevTouch[contactID], currTouch);
                                        if (offScreenImg != null)
                                        {
                                            lock (offScreenImg)
                                            {
                                                gOff.DrawLine(pen, prevTouch[contactID], currTouch);
                                            }
                                        }
                                    }
                                }
                                catch (OverflowException ex)
                                {
                                    // An overflow during drawing is rethrown with the task name
                                    // plus the raw and pixel coordinates, and the original
                                    // exception is kept as the inner exception.
                                    string msg = String.Format("{0} - Offscreen packet data ({1}, {2}), OffScreen packet data in Pixel ({3}, {4}) \r\n", t.Name, internalTouch.fX, internalTouch.fY, currTouch.X, currTouch.Y);
                                    throw new OverflowException(msg, ex);
                                }
                            }
                        }
                        // Uses the same slot rule as the packet handler: status 3 resets the slot,
                        // and every other status stores the current point.
                        if (internalTouch.nStatus != 3)
                        {
                            prevTouch[contactID] = currTouch;
                        }
                        else
                        {
                            prevTouch[contactID] = new PointF(0, 0);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Returns true when the key matched one of the four actions, and false otherwise so the
        /// caller can handle the key. A RecordDrawTask and offScreenImg must already exist, because
        /// every action uses them directly.
        /// </summary>
        public bool HandleOnKeyUp(KeyEventArgs e)
        {
            Keys key = e.KeyCode;
            switch (key)
            {
                // C, 0 or Num0 = clear screen
                case Keys.C:
                case Keys.D0:
                case Keys.NumPad0:
                    // Clearing re-enables drawing after Done and paints the bitmap grey.
                    // Invalidate then makes OnPaint show the blank bitmap.
                    bComplete = false;
                    using (SolidBrush brush = new SolidBrush(Color.LightGray))
                    {
                        gOff.FillRectangle(brush, 0, 0, offScreenImg.Width, offScreenImg.Height);
                    }
                    this.Invalidate();
                    break;

                // S, 5 or Num5 = save drawing result
                case Keys.S:
                case Keys.D5:
                case Keys.NumPad5:
                    // The lock keeps the touch handlers from drawing into the bitmap while the
                    // task saves it.
                    lock (offScreenImg)
                    {
                        (task as RecordDrawTask).SaveDrawScreen();
                    }
                    break;

                // D, 1 or Num1 = task complete
                case Keys.D:
                case Keys.D1:
                case Keys.NumPad1:
                    // Set before completing, so any offscreen touches still queued stop drawing
                    // into the bitmap being handed over.
                    bComplete = true;
                    lock (offScreenImg)
                    {
                        (task as RecordDrawTask).SetComplete(true, offScreenImg);
                    }
                    break;

                // Esc, 9 or Num9 = cancel
                case Keys.Escape:
                case Keys.D9:
                case Keys.NumPad9:
                    // Cancel hands the bitmap over with false and leaves drawing enabled.
                    bComplete = false;
                    lock (offScreenImg)
                    {
                        (task as RecordDrawTask).SetComplete(false, offScreenImg);
                    }
                    break;
                default:
                    return false;
            }
            return true;
        }
        /// <summary>
        /// The explicit Ui members forward to the Control's own Show and Hide.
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
