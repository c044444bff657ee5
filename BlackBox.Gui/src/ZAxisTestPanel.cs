/*
 * Shows a touch-test screen with a grid of cells, live touch markers and status text. It collects
 * Z-packet touch data from a touchscreen device and counts three-touch samples per cell. Assigning
 * Task resets the per-cell counts and the off-screen bitmap, registers the native Z-packet
 * callback and starts a repaint timer. Each packet updates the touch slots and the cell counts;
 * the task is finished once every cell has enough samples. More than three touches marks the
 * current cell as failed until all touches lift. The bitmap and counts are shared with the
 * callback and are guarded by a single lock.
 */
namespace BlackBox.Gui {
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using BlackBox.Core;
    using BlackBox.Core.Tasks;

    using Durian.Interop.TouchScreen;
    using System.Linq;

    /// <summary>
    /// Panel that draws a grid of cells and live touches for the Z axis test.
    /// </summary>
    internal class ZAxisTestPanel : AbstractPanel, Ui {
        /// <summary>
        /// The default radius of a small section of touch marker for Z axis
        /// test.
        /// </summary>
        private const float SmallRad = 4f;

        /// <summary>
        /// The default radius of a touch marker for Z axis test.
        /// </summary>
        private const int Rad = 12;

        /// <summary>
        /// Guards offScreenImg, gOff and tchCountBuckets, which both the UI thread and the Z-packet
        /// data callback read or replace.
        /// </summary>
        private readonly object lockObject;

        /// <summary>
        /// Current task.
        /// </summary>
        private ITask task;

        /// <summary>
        /// The off screen bitmap.
        /// </summary>
        private Bitmap offScreenImg;

        /// <summary>
        /// The off screen drawing graph context.
        /// </summary>
        private Graphics gOff;

        /// <summary>
        /// Instructions telling user what the task is.
        /// </summary>
        private Label labelInstructions;

        /// <summary>
        /// Instructions telling use what steps they are doing.
        /// </summary>
        private Label statusInstructions;

        /// <summary>
        /// True when we have a z-packet touch with nNumOfTouches > 3. We keep
        /// collecting information and will continue to show that user need
        /// to lift other touches on screen.
        /// </summary>
        private bool failStatus;

        /// <summary>
        /// Number of samples collected for each grid cell, or -1 for a
        /// failed cell.
        /// </summary>
        private int[,] tchCountBuckets;

        /// <summary>
        /// The drawing interval timer.
        /// </summary>
        private Timer drawTimer;

        /// <summary>
        /// Five colours indexed in the same order as the rows of touchMarkerColours.
        /// </summary>
        private Color[] trackColours;

        /// <summary>
        /// One row per colour pair: the first column is a dark fill, the second a light one.
        /// Markers are chosen by contact id modulo the row count.
        /// </summary>
        private Brush[,] touchMarkerColours;

        /// <summary>
        /// Touch positions in panel pixels, one per slot, parallel to touchContactIds; a slot's
        /// position is only meaningful while its id is not EmptyTouchSlot.
        /// </summary>
        private PointF[] touches;

        /// <summary>
        /// Contact id held by each of the ten slots, or EmptyTouchSlot when the slot is free.
        /// </summary>
        private int[] touchContactIds;

        /// <summary>
        /// Kept in a field so the exact delegate instance registered with the native layer can
        /// later be passed back to NW_RemoveZPacketDataCallback.
        /// </summary>
        public ZPacketDataCallback OnZPacketDataCallback;

        /// <summary>
        /// Background colour used to wipe the off-screen bitmap before drawing.
        /// </summary>
        private readonly Color formColor;

        /// <summary>
        /// Marks a free slot in touchContactIds; valid contact ids are bytes, so they can never
        /// equal -1.
        /// </summary>
        private const int EmptyTouchSlot = -1;

        /// <summary>
        /// The native registration is removed before unsubscribing, because -= replaces the field
        /// with a new delegate that no longer matches the registered one.
        /// </summary>
        private void ClearCallbacks(ZAxisTestTask recordTask) {
            TouchScreenInterop.NW_RemoveZPacketDataCallback(recordTask.Device.Id, this.OnZPacketDataCallback);
            this.OnZPacketDataCallback -= this.OnZPacketData;
        }

        public ZAxisTestPanel() {
            this.lockObject = new object();
            this.trackColours = new[] { Color.Green, Color.Blue, Color.Red, Color.Gray, Color.Yellow };
            this.touchMarkerColours = new[,]
            {
                { Brushes.DarkGreen, Brushes.LightGreen },
                { Brushes.DarkBlue, Brushes.LightBlue },
                { Brushes.DarkRed, Brushes.Red },
                { Brushes.DarkSlateGray, Brushes.LightSlateGray },
                { Brushes.YellowGreen, Brushes.LightYellow }
            };

            // Ten slots cap how many contacts are tracked at once; further contacts are dropped by
            // SetTouch.
            this.touches = new PointF[10];
            // Every slot starts free; -1 is the same value as EmptyTouchSlot.
            this.touchContactIds = Enumerable.Repeat(-1, 10).ToArray();

            this.formColor = Color.FromArgb(240, 240, 240);

            // The panel fills its parent and relies on double buffering plus its own off-screen
            // bitmap to avoid flicker.
            this.HideInfoPanel = true;
            this.Dock = DockStyle.Fill;
            this.DoubleBuffered = true;

            this.failStatus = false;

            this.labelInstructions = new Label();
            this.labelInstructions.Text =
                "<Instruction>\n" +
                "Use a puck to colour all cells.\n " +
                "C or 0 = Clear\n" +
                "S or 5 = Save\n" +
                "Esc or 9 = Cancel\n\n";

            this.labelInstructions.Size = this.labelInstructions.PreferredSize;
            this.Controls.Add(this.labelInstructions);

            this.statusInstructions = new Label();

            this.statusInstructions.Font = new Font("Arial", 20); // Set the font of the error message
            // task is still null here; casting null succeeds, and the label update does not read
            // the task on the UI thread.
            this.UpdateInstructionsText((ZAxisTestTask)this.task, "Collecting touch data...");
            this.Controls.Add(this.statusInstructions);
        }

        /// <summary>
        /// Fired every 50 ms by drawTimer; Update forces the invalidated area to repaint at once
        /// rather than waiting for the message queue.
        /// </summary>
        private void drawTimer_Tick(object sender, EventArgs e) {
            this.Invalidate();
            this.Update();
        }

        /// <summary>
        /// Tells the host which task type this panel can display.
        /// </summary>
        public Type OwnedTaskType {
            get {
                return typeof(ZAxisTestTask);
            }
        }

        public ITask Task {
            get {
                return this.task;
            }

            // Detaches everything tied to the previous task before attaching the new one, so a
            // packet for the old device cannot update the new task's counts.
            set {
                if (this.task != null) {
                    var recordTask = (ZAxisTestTask)this.task;
                    this.ClearCallbacks(recordTask);

                    recordTask.OnScreenCapture = null;
                    this.task.Completing -= this.OnComplete;
                }

                // The timer is recreated for each task; stopping and disposing it here prevents
                // two timers ticking after a reassignment.
                if (this.drawTimer != null) {
                    this.drawTimer.Stop();
                    this.drawTimer.Dispose();
                    this.drawTimer = null;
                }

                this.task = value;

                if (this.task != null) {
                    this.task.Completing += this.OnComplete;
                    var recordTask = (ZAxisTestTask)this.task;

                    this.UpdateInstructionsText((ZAxisTestTask)this.task, "Collecting touch data...");

                    // The bitmap is rebuilt at the current panel size and the cell counts reset to
                    // zero under the lock, so a data callback cannot see a half-replaced bitmap.
                    lock (this.lockObject) {
                        if (this.gOff != null) this.gOff.Dispose();
                        if (this.offScreenImg != null) this.offScreenImg.Dispose();
                        this.offScreenImg = new Bitmap(this.Width, this.Height);
                        this.gOff = Graphics.FromImage(this.offScreenImg);
                        this.gOff.FillRectangle(new SolidBrush(this.formColor), 0, 0, this.offScreenImg.Width, this.offScreenImg.Height);
                        // The task captures the screen through this lambda, so it always gets
                        // whatever bitmap the field holds at the time of the call.
                        recordTask.OnScreenCapture = () => this.offScreenImg;
                        this.InitialiseScreenData(recordTask);
                    }

                    // Clears positions only; the contact-id slots are left as they were.
                    Array.Clear(this.touches, 0, this.touches.Length);

                    this.DrawGrids(recordTask);

                    this.OnZPacketDataCallback += OnZPacketData;
                    // From here on, OnZPacketData may be called for this device, possibly from
                    // another thread.
                    TouchScreenInterop.NW_AddZPacketDataCallback(recordTask.Device.Id, this.OnZPacketDataCallback);

                    this.drawTimer = new Timer();
                    this.drawTimer.Interval = 50;
                    this.drawTimer.Tick += this.drawTimer_Tick;
                    this.drawTimer.Start();
                }
            }
        }

        /// <summary>
        /// A new array has every cell at zero. It is indexed [column, row], which matches DrawGrids
        /// and UpdateTouchBuckets.
        /// </summary>
        private void InitialiseScreenData(ZAxisTestTask recordTask) {
            this.tchCountBuckets = new int[recordTask.settings.uNumOfColBin, recordTask.settings.uNumOfRowBin];
        }

        /// <summary>
        /// Marshalled to the UI thread because it disposes the forms timer and hides the panel. The
        /// final drawing is saved before the capture hook is removed.
        /// </summary>
        private void OnComplete(ITask sender, TaskEventArgs args) {
            this.InvokeIfRequired(() => {
                if (this.task != null) {
                    var recordTask = (ZAxisTestTask)this.task;
                    this.ClearCallbacks(recordTask);
                    recordTask.SaveDrawScreen();
                    recordTask.OnScreenCapture = null;

                    this.task.Completing -= this.OnComplete;
                }

                if (this.drawTimer != null) {
                    this.drawTimer.Stop();
                    this.drawTimer.Dispose();
                    this.drawTimer = null;
                }

                this.Hide();
            });
        }

        /// <summary>
        /// Resets all cell counts, including failed ones, and redraws the empty grid.
        /// </summary>
        private void ClearDraw() {
            if (this.task != null) {
                var recordTask = (ZAxisTestTask)this.task;

                lock (this.lockObject) {
                    this.InitialiseScreenData(recordTask);
                }

                this.DrawGrids(recordTask);
            }
        }

        /// <summary>
        /// Cell sizes use integer division, so the panel may be wider than the grid; with a width
        /// of 1000 and 3 columns, each cell is 333 px and a 1 px strip is left over. A cell at -1
        /// gets a translucent red fill, a full cell a translucent green fill, and any other cell
        /// only an outline.
        /// </summary>
        private void DrawGrids(ZAxisTestTask recordTask) {
            int rectWidth, rectHeight;

            lock (this.lockObject) {
                rectWidth = this.Width / recordTask.settings.uNumOfColBin;
                rectHeight = this.Height / recordTask.settings.uNumOfRowBin;

                for (byte row = 0; row < recordTask.settings.uNumOfRowBin; row++) {
                    for (byte col = 0; col < recordTask.settings.uNumOfColBin; col++) {
                        this.gOff.DrawRectangle(Pens.Black, new Rectangle(col * rectWidth, row * rectHeight, rectWidth, rectHeight));

                        if (this.tchCountBuckets[col, row] == -1) {
                            using (var brush = new SolidBrush(Color.FromArgb(100, Color.Red))) {
                                this.gOff.FillRectangle(
                                    brush,
                                    new Rectangle(col * rectWidth, row * rectHeight, rectWidth, rectHeight));
                            }
                        }
                        else if (this.tchCountBuckets[col, row] >= recordTask.settings.uMinSamplesPerGrid) {
                            using (var brush = new SolidBrush(Color.FromArgb(100, Color.Green))) {
                                this.gOff.FillRectangle(
                                    brush,
                                    new Rectangle(col * rectWidth, row * rectHeight, rectWidth, rectHeight));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws a marker for each active touch onto the off screen bitmap.
        /// </summary>
        /// <param name="recordTask">
        /// The current Z axis test task.
        /// </param>
        public void DrawTouches(ZAxisTestTask recordTask) {
            // Each occupied slot gets a filled circle of radius Rad centred on its pixel position.
            // The dark colour of row contactId % 5 is used; contact id 7 gives row 2, DarkRed.
            lock (this.lockObject) {
                for (int i = 0; i < 10; i++) {
                    if (this.touchContactIds[i] != ZAxisTestPanel.EmptyTouchSlot) {
                        this.gOff.FillEllipse(
                            this.touchMarkerColours[this.touchContactIds[i] % this.touchMarkerColours.GetLength(0), 0],
                            this.touches[i].X - ZAxisTestPanel.Rad,
                            this.touches[i].Y - ZAxisTestPanel.Rad,
                            ZAxisTestPanel.Rad * 2,
                            ZAxisTestPanel.Rad * 2);
                    }
                }
            }
        }

        /// <summary>
        /// Paints the grid and the touches.
        /// </summary>
        /// <param name="e">
        /// The PaintEventArgs.
        /// </param>
        protected override void OnPaint(PaintEventArgs e) {
            // The bitmap is created lazily if painting happens before a resize or task assignment
            // has built it.
            base.OnPaint(e);

            lock (this.lockObject) {
                if (this.offScreenImg == null) {
                    this.offScreenImg = new Bitmap(this.Width, this.Height);
                    this.gOff = Graphics.FromImage(this.offScreenImg);
                    this.gOff.FillRectangle(new SolidBrush(this.formColor), 0, 0, this.offScreenImg.Width, this.offScreenImg.Height);
                }
            }

            if (this.task != null) {
                var recordTask = (ZAxisTestTask)this.task;
                // Each paint redraws from the current state, so cleared touch slots and reset
                // counts disappear on the next timer tick.
                this.gOff.Clear(this.formColor);
                DrawGrids(recordTask);
                DrawTouches(recordTask);
            }

            e.Graphics.DrawImage(this.offScreenImg, 0, 0);
        }

        /// <summary>
        /// Only unregisters the data callback; the timer and the Completing subscription stay in
        /// place.
        /// </summary>
        public void Close() {
            if (this.task != null) {
                var recordTask = (ZAxisTestTask)this.task;
                this.ClearCallbacks(recordTask);
            }
        }

        /// <summary>
        /// Recreates the off screen bitmap and places the labels.
        /// </summary>
        /// <param name="e">
        /// The given EventArgs for the Resize event.
        /// </param>
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);

            // Skipped when the panel is collapsed, since a Bitmap cannot be created with a zero
            // width or height.
            if (this.Width <= 0 || this.Height <= 0) return;

            // Resizing discards the old bitmap, so the grid is redrawn at the new cell sizes
            // below.
            lock (this.lockObject) {
                if (this.gOff != null) this.gOff.Dispose();
                if (this.offScreenImg != null) this.offScreenImg.Dispose();
                this.offScreenImg = new Bitmap(this.Width, this.Height);
                this.gOff = Graphics.FromImage(this.offScreenImg);
                this.gOff.FillRectangle(new SolidBrush(this.formColor), 0, 0, this.offScreenImg.Width, this.offScreenImg.Height);
            }

            // Place the instruction and error message labels
            this.labelInstructions.Location = new Point((this.Size.Width / 2) - (this.labelInstructions.Size.Width / 2), this.Size.Height / 5);
            // Centres the status label in the panel; the instructions label is centred
            // horizontally, a fifth of the way down.
            this.statusInstructions.Location = new Point((this.Size.Width / 2) - (this.statusInstructions.Size.Width / 2), (this.Size.Height / 2) - (this.statusInstructions.Size.Height / 2));

            if (this.task != null) {
                var recordTask = (ZAxisTestTask)this.task;
                DrawGrids(recordTask);
                DrawTouches(recordTask);
            }
        }

        /// <summary>
        /// Returns the position stored for a contact id, or throws if no slot holds that id.
        /// </summary>
        private PointF GetTouch(byte contactId) {
            for (int i = 0; i < 10; i++) {
                if (this.touchContactIds[i] == contactId) {
                    return this.touches[i];
                }
            }

            throw new Exception("No Touch contact found");
        }

        /// <summary>
        /// A contact already in a slot has its position updated. Otherwise it takes the first free
        /// slot. When all ten slots are taken, the touch is silently dropped.
        /// </summary>
        private void SetTouch(byte contactId, PointF touch) {
            // Update existing
            for (int i = 0; i < 10; i++) {
                if ( this.touchContactIds[i] == contactId) {
                    this.touches[i] = touch;
                    return;
                }
            }
            
            // Insert new
            for (int i = 0; i < 10; i++) {
                if ( this.touchContactIds[i] == ZAxisTestPanel.EmptyTouchSlot ) {
                    this.touchContactIds[i] = contactId;
                    this.touches[i] = touch;
                    return;
                }
            }
        }

        /// <summary>
        /// Only the id is cleared; the stale position stays in the array but is skipped because its
        /// slot is marked free.
        /// </summary>
        private void ClearTouch(byte contactId) {
            for (int i = 0; i < 10; i++) {
                if (this.touchContactIds[i] == contactId) {
                    this.touchContactIds[i] = ZAxisTestPanel.EmptyTouchSlot;
                    return;
                }
            }
        }

        /// <summary>
        /// Packets from other devices are ignored. Only the first p_nNumTouches entries of
        /// zPacketData are read.
        /// </summary>
        private void OnZPacketData(uint deviceId, ZPacket[] zPacketData, uint p_nTimestamp, uint p_nNumTouches) {
            if (this.task != null) {
                var recordTask = (ZAxisTestTask)this.task;

                if (deviceId == recordTask.Device.Id) {

                    for (uint i = 0; i < p_nNumTouches; i++) {
                        // Raw coordinates are scaled from the 0 to 32767 range to pixels; nX 16383
                        // on an 800 px panel gives about 400.
                        var touchPoint = new PointF(zPacketData[i].nX / 32767.0f * this.Size.Width, zPacketData[i].nY / 32767.0f * this.Size.Height);
                        // NEW and EXCLUDE store or move the marker. UNTOUCH falls out of the
                        // switch to ClearTouch. Every other state, VFADE and VRESERVED included,
                        // skips the entry.
                        switch ((TouchScreenInterop.Touch_State_t)zPacketData[i].nStatus) {
                            case TouchScreenInterop.Touch_State_t.VFADE:
                            case TouchScreenInterop.Touch_State_t.VRESERVED:
                                continue;
                            case TouchScreenInterop.Touch_State_t.NEW:
                            case TouchScreenInterop.Touch_State_t.EXCLUDE:
                                this.SetTouch(zPacketData[i].nContactId, touchPoint);
                                continue;
                            case TouchScreenInterop.Touch_State_t.UNTOUCH:
                                break;
                            default:
                                continue;
                        }

                        this.ClearTouch(zPacketData[i].nContactId);
                    }

                    // Cell counts use the raw packet coordinates, not the pixel positions stored
                    // above.
                    this.UpdateTouchBuckets(zPacketData, p_nNumTouches);
                }
            }
        }

        /// <summary>
        /// Only packets with exactly three touches count, and more than three mark the cell as
        /// failed. Packets with fewer than three, or three while failStatus is set, change nothing.
        /// </summary>
        private void UpdateTouchBuckets(ZPacket[] zPacketData, uint numTouches) {
            if (this.task != null) {
                var recordTask = (ZAxisTestTask)this.task;

                // The fail state ends only once a packet carries no NEW or EXCLUDE entry, meaning
                // no contact is still down.
                if (this.failStatus && this.GetNumNonTouchUps(zPacketData, numTouches) == 0) {
                    this.UpdateInstructionsText((ZAxisTestTask)this.task, "Collecting touch data...");
                    this.failStatus = false;
                }

                if (!this.failStatus && numTouches == 3) {
                    PointF pos = this.GetAvgTouchPos(zPacketData, numTouches);
                    // Cells are found from the average raw position. With 4 columns, each cell
                    // spans 8191.75 units, so an average X of 20000 truncates to column 2.
                    int uCol = Convert.ToInt32(Math.Truncate(pos.X / (32767f / recordTask.settings.uNumOfColBin)));
                    int uRow = Convert.ToInt32(Math.Truncate(pos.Y / (32767f / recordTask.settings.uNumOfRowBin)));

                    bool result = true;

                    lock (this.lockObject) {
                        // The bounds check rejects positions that map past the last cell, such as
                        // an average of exactly 32767. Counting stops at uMinSamplesPerGrid. A
                        // failed cell at -1 is also below the minimum, so a later valid sample
                        // raises it to 0.
                        if (uCol >= 0 && uCol < recordTask.settings.uNumOfColBin && uRow >= 0 && uRow < recordTask.settings.uNumOfRowBin
                            && this.tchCountBuckets[uCol, uRow] < recordTask.settings.uMinSamplesPerGrid) {
                            ++this.tchCountBuckets[uCol, uRow];
                        }

                        for (byte row = 0; row < recordTask.settings.uNumOfRowBin; row++) {
                            for (byte col = 0; col < recordTask.settings.uNumOfColBin; col++) {
                                // Finished when every cell has reached the minimum. When
                                // bIgnoreFail is set, cells still at -1 also count as done.
                                result = result && (this.tchCountBuckets[col, row] >= recordTask.settings.uMinSamplesPerGrid ||
                                        ((recordTask.settings.bIgnoreFail) && this.tchCountBuckets[col, row] == -1));
                            }
                        }
                    }

                    if (result) {
                        recordTask.FinishTask(DurianError.Success);
                    }
                }
                else if (numTouches > 3) {
                    // A cell already at the minimum stays complete; only unfinished cells are
                    // marked -1.
                    PointF pos = this.GetAvgTouchPos(zPacketData, numTouches);
                    int uCol = Convert.ToInt32(Math.Truncate(pos.X / (32767f / recordTask.settings.uNumOfColBin)));
                    int uRow = Convert.ToInt32(Math.Truncate(pos.Y / (32767f / recordTask.settings.uNumOfRowBin)));

                    lock (this.lockObject) {
                        if (uCol >= 0 && uCol < recordTask.settings.uNumOfColBin && uRow >= 0 && uRow < recordTask.settings.uNumOfRowBin
                            && this.tchCountBuckets[uCol, uRow] < recordTask.settings.uMinSamplesPerGrid) {
                            this.tchCountBuckets[uCol, uRow] = -1;
                        }
                    }

                    // The text is changed only on entering the fail state, so repeated packets do
                    // not each block on an Invoke call.
                    if (!this.failStatus) {
                        this.UpdateInstructionsText((ZAxisTestTask)this.task, "Extra touches detected. Please lift and try again.");
                    }

                    this.failStatus = true;
                }
            }
        }

        /// <summary>
        /// Counts entries whose status is NEW or EXCLUDE, which are the states OnZPacketData treats
        /// as an active contact.
        /// </summary>
        private int GetNumNonTouchUps(ZPacket[] zPacketData, uint numTouches) {
            int res = 0;
            for (int i = 0; i < numTouches; i++) {
                if (zPacketData[i].nStatus == (ushort)TouchScreenInterop.Touch_State_t.NEW
                    || zPacketData[i].nStatus == (ushort)TouchScreenInterop.Touch_State_t.EXCLUDE) {
                    res++;
                }
            }

            return res;
        }
        
        /// <summary>
        /// Calculate the average position of all touches. Used to determine
        /// which grid a set of touches belongs to when calibrating Z Axis
        /// noise threshold.
        /// </summary>
        /// <param name="zPacketData">
        /// The Z packets passed to the data callback.
        /// </param>
        /// <param name="numTouches">
        /// Int representing number of touches.
        /// </param>
        /// <returns>
        /// Return a pointF struct represent the average of all touches.
        /// </returns>
        private PointF GetAvgTouchPos(ZPacket[] zPacketData, uint numTouches) {
            // Uses raw packet coordinates. The callers pass three or more touches, so the divisor
            // is never zero.
            PointF avgPoint = new PointF(0, 0);
            
            for (int i = 0; i < numTouches; i++) {
                    avgPoint.X += zPacketData[i].nX;
                    avgPoint.Y += zPacketData[i].nY;
            }

            avgPoint.X /= numTouches;
            avgPoint.Y /= numTouches;

            return avgPoint;
        }

        /// <summary>
        /// Update the instruction label text.
        /// </summary>
        /// <param name="instructions">
        /// A String representing intructions in text.
        /// </param>
        private void UpdateInstructionsText(ZAxisTestTask recordTask, string instructions) {
            // Check if invocation required since the data callback may invoke this method from another thread.
            if (this.InvokeRequired) {
                // Invoke blocks the calling thread until the UI thread has run the recursive call,
                // which then takes the else branch.
                this.Invoke(new MethodInvoker(() =>
                    {
                        this.UpdateInstructionsText(recordTask, instructions);
                    }));
            }
            else {
                this.statusInstructions.Text = instructions;
                // Resized to fit the new text before centring, so longer messages stay centred.
                this.statusInstructions.Size = this.statusInstructions.PreferredSize;
                this.statusInstructions.Location = new Point(
                        (this.Size.Width / 2) - (this.statusInstructions.Size.Width / 2),
                        (this.Size.Height / 2) - (this.statusInstructions.Size.Height / 2));
            }
        }

        /// <summary>
        /// Returns true when the key was one of the panel's commands, false so the caller can
        /// handle any other key.
        /// </summary>
        public bool HandleOnKeyUp(KeyEventArgs e) {
            switch (e.KeyCode) {
                case Keys.D0:
                case Keys.NumPad0:
                case Keys.C:
                    // The bitmap is wiped under the lock because the data callback may be drawing
                    // into it at the same time.
                    lock (this.lockObject) {
                        this.gOff.FillRectangle(new SolidBrush(this.formColor), 0, 0, this.offScreenImg.Width, this.offScreenImg.Height);
                    }

                    // Set directly rather than through UpdateInstructionsText, since key events
                    // already arrive on the UI thread.
                    this.statusInstructions.Text = "Collecting touch data...";
                    this.statusInstructions.Size = statusInstructions.PreferredSize;
                    this.statusInstructions.Location = new Point(
                            (this.Size.Width / 2) - (this.statusInstructions.Size.Width / 2),
                            (this.Size.Height / 2) - (this.statusInstructions.Size.Height / 2));

                    this.ClearDraw();
                    this.Invalidate();
                    break;
                case Keys.D5:
                case Keys.NumPad5:
                case Keys.S:
                    // Saved under the lock so the bitmap cannot be replaced by a resize or task
                    // change during the save.
                    lock (this.lockObject) {
                        ((ZAxisTestTask)this.task).SaveDrawScreen();
                    }
                    break;
                case Keys.D9:
                case Keys.NumPad9:
                case Keys.Escape:
                    // Ends the task with a cancelled result instead of success.
                    lock (this.lockObject) {
                        ((ZAxisTestTask)this.task).FinishTask(DurianError.CancelledError);
                    }
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Explicit Ui members forward to the Control Show and Hide methods.
        /// </summary>
        void Ui.Show() {
            this.Show();
        }

        void Ui.Hide() {
            this.Hide();
        }
    }
}
