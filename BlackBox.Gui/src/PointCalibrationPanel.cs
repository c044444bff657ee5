/*
 * A WinForms panel that displays a point-calibration task by subscribing to its callbacks, keeping
 * the latest active-area size, jig radius and pin array, and painting each pin as a filled ellipse
 * scaled from task coordinates to the panel's pixel size. Assigning Task unhooks any previous
 * task, hooks the new one and opens it; Open starts the task with a layout and Close stops it. The
 * callbacks that change controls wrap their work in InvokeIfRequired, while the drawing callbacks
 * only store state and call Invalidate, so OnPaint does the drawing. Key presses are passed on as
 * step, pin-move and result commands.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

using Durian.Interop.PointCalibration;

using BlackBox.Core.Tasks;

namespace BlackBox.Gui
{
    internal class PointCalibrationPanel : AbstractPanel, Ui
    {
        private ComboBox selectLayoutCombobox;
        private Label instructionLabel;
        /// <summary>
        /// Reusable per-pin labels: label i belongs to pinLayout[i]. The pool only grows; surplus
        /// labels are hidden rather than removed.
        /// </summary>
        private List<Label> pinInstructionPool;

        /// <summary>
        /// Extent of the task's coordinate space, mapped onto panel width and height. Both stay
        /// zero until DrawInitAction runs, and DrawLayout checks for that.
        /// </summary>
        private int activeAreaX;
        private int activeAreaY;
        private double jigRadius;
        private PointCalibrationPin[] pinLayout;

        /// <summary>
        /// Off-screen buffer and its Graphics; DrawInit disposes and recreates them together.
        /// </summary>
        private Bitmap bitmap;
        private Graphics graphics;

        private ITask _task;

        public PointCalibrationPanel()
        {
            this.HideInfoPanel = true;
            this.DoubleBuffered = true;
            this.Dock = DockStyle.Fill;

            this.selectLayoutCombobox = new ComboBox();
            this.selectLayoutCombobox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.selectLayoutCombobox.Width = 150;
            var layouts = Enum.GetValues(typeof(PointCalibrationPinLayoutType));
            foreach (var layout in layouts)
                this.selectLayoutCombobox.Items.Add(layout.ToString());
            // This relies on the enum values running 0..n-1 in the order GetValues returned them.
            // The handler is attached afterwards, so setting the index here does not trigger a
            // Close/Open.
            this.selectLayoutCombobox.SelectedIndex = (int)PointCalibrationPinLayoutType.PentagonHither;
            this.selectLayoutCombobox.SelectedIndexChanged += this.SelectLayout;
            this.Controls.Add(this.selectLayoutCombobox);

            this.instructionLabel = new Label();
            this.instructionLabel.Font = new Font("Arial", 20, FontStyle.Bold);
            this.instructionLabel.TextAlign = ContentAlignment.MiddleCenter;
            this.instructionLabel.AutoSize = true;
            this.Controls.Add(this.instructionLabel);

            this.pinInstructionPool = new List<Label>();
        }

        /// <summary>
        /// Starts the task and subscribes OnComplete so that completion calls Close. It then forces
        /// a fresh white bitmap.
        /// </summary>
        public void Open(PointCalibrationPinLayoutType layoutType = PointCalibrationPinLayoutType.PentagonHither)
        {
            if (this.Task != null)
            {
                // Task must be a PointCalibrationTask, because the as-cast yields null for any
                // other type.
                var task = this.Task as PointCalibrationTask;
                task.Start(layoutType);
                task.Completing += this.OnComplete;
            }

            this.DrawInit(true);
        }

        /// <summary>
        /// Stops the task and removes the completion handler. It is reached from OnComplete,
        /// SelectLayout and the Task setter.
        /// </summary>
        public void Close()
        {
            if (this.Task != null)
            {
                var task = this.Task as PointCalibrationTask;
                task.Stop();
                task.Completing -= this.OnComplete;
            }
        }

        private void OnComplete(ITask sender, TaskEventArgs args)
        {
            this.Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Passing false creates the bitmap only if it is missing, so pins are redrawn over the
            // existing image. Changed colours overwrite the same ellipses, and the image is
            // cleared only by a forced DrawInit (Open or resize).
            this.DrawInit(false);
            this.DrawLayout();

            if (this.bitmap != null)
                e.Graphics.DrawImage(this.bitmap, 0, 0);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // For example, at 800x600 the combo box sits at (200, 300).
            this.selectLayoutCombobox.Location = new Point(this.Size.Width / 4, this.Size.Height / 2);
            this.LocateInstruction();

            this.LocatePinInstruction();

            // Forces a new bitmap matching the new size.
            this.DrawInit(true);
        }

        private void SelectLayout(object sender, EventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                // Reverses the constructor's enum-to-index mapping. Close then Open restarts the
                // task with the chosen layout.
                var layoutType = (PointCalibrationPinLayoutType)comboBox.SelectedIndex;
                this.Close();
                this.Open(layoutType);
            }
        }

        private void LocateInstruction()
        {
            // Centres the label horizontally at three-quarters height; with width 800 and a
            // 200-pixel label, x is 300.
            this.instructionLabel.Location = new Point(this.Size.Width / 2 - this.instructionLabel.Width / 2, this.Size.Height * 3 / 4);
        }

        /// <summary>
        /// This expects the pool to hold at least pinLayout.Length labels, which
        /// InitPinInstructionAction provides. It uses the same scaling as DrawLayout, taken at the
        /// pin centre.
        /// </summary>
        private void LocatePinInstruction()
        {
            if (this.pinLayout == null)
                return;

            for (int i = 0; i < this.pinLayout.Length; i++)
            {
                var pin = this.pinLayout[i];
                var label = this.pinInstructionPool[i];
                var x = (int)Math.Round(this.Width * pin.X / (float)this.activeAreaX);
                var y = (int)Math.Round(this.Height * pin.Y / (float)this.activeAreaY);

                int locX;
                int locY;
                bool hasHorizontal = false;

                // A pin within 5% of the left or right edge gets its label beside it, pointing
                // inward. For example, with width 1000 and x=30 (below 50), locX becomes 40.
                if (x < 0.05f * this.Width)
                {
                    locX = x + 10;
                    hasHorizontal = true;
                }
                else if (x > 0.95f * this.Width)
                {
                    locX = x - label.Size.Width - 10;
                    hasHorizontal = true;
                }
                else
                {
                    locX = x - label.Size.Width / 2;
                }

                // A pin near the top or bottom gets its label below or above it. A label not
                // placed to the side goes toward the vertical centre: below in the upper half,
                // above in the lower half. With height 600 and y=100, locY is 110. A side label
                // away from both edges is centred vertically.
                if (y < 0.05f * this.Height || (!hasHorizontal && y < this.Height / 2))
                {
                    locY = y + 10;
                }
                else if (y > 0.95f * this.Height || (!hasHorizontal && y >= this.Height / 2))
                {
                    locY = y - label.Size.Height - 10;
                }
                else
                {
                    locY = y - label.Size.Height / 2;
                }

                label.Location = new Point(locX, locY);
            }
        }

        /// <summary>
        /// Only stores the values; the next paint uses them.
        /// </summary>
        private void DrawInitAction(int width, int height, double jig)
        {
            this.activeAreaX = width;
            this.activeAreaY = height;
            this.jigRadius = jig;
        }

        /// <summary>
        /// Stores the task's array and requests a repaint. Unlike the label callbacks, it does not
        /// go through InvokeIfRequired.
        /// </summary>
        private void DrawPinLayoutAction(PointCalibrationPin[] layout)
        {
            this.pinLayout = layout;
            this.Invalidate();
        }

        /// <summary>
        /// Ignores its arguments and only requests a repaint.
        /// </summary>
        private void DrawEdgeAction(int camera,
                                    int edgeCount, float[] edge0, float[] edge1)
        {
            this.Invalidate();
        }

        /// <summary>
        /// A null argument leaves that property unchanged.
        /// </summary>
        private void SelectLayoutAction(bool? visible, bool? enabled)
        {
            this.InvokeIfRequired(delegate
            {
                if (this.selectLayoutCombobox != null)
                {
                    if (visible.HasValue)
                        this.selectLayoutCombobox.Visible = visible.Value;
                    if (enabled.HasValue)
                        this.selectLayoutCombobox.Enabled = enabled.Value;
                }
            });
        }

        private void SetInstructionAction(string instruction)
        {
            this.InvokeIfRequired(delegate
            {
                this.instructionLabel.Text = instruction;
                // Re-centres the label, because AutoSize changes its width with the text.
                this.LocateInstruction();
            });
        }

        /// <summary>
        /// Grows the pool to the layout length, hides every label, then shows the first n. With 5
        /// pooled labels and a 3-pin layout, labels 3 and 4 end up hidden. A null or empty layout
        /// changes nothing. Positioning uses the stored pinLayout, not this argument.
        /// </summary>
        private void InitPinInstructionAction(PointCalibrationPin[] layout)
        {
            this.InvokeIfRequired(delegate
            {
                if (layout != null && layout.Length > 0)
                {
                    while (this.pinInstructionPool.Count < layout.Length)
                    {
                        var label = new Label();
                        label.BackColor = Color.Transparent;
                        label.TextAlign = ContentAlignment.MiddleLeft;
                        label.AutoSize = true;
                        this.pinInstructionPool.Add(label);
                        this.Controls.Add(label);
                    }

                    foreach (var label in this.pinInstructionPool)
                        label.Visible = false;
                    for (int i = 0; i < layout.Length; i++)
                    {
                        var label = this.pinInstructionPool[i];
                        label.Visible = true;
                    }

                    this.LocatePinInstruction();
                }
            });
        }

        private void SetPinInstructionAction(int pin, Color color, string instruction)
        {
            this.InvokeIfRequired(delegate
            {
                // Ignored when there is no stored layout or the index is past its end.
                if (this.pinLayout != null && pin < this.pinLayout.Length)
                {
                    this.pinInstructionPool[pin].ForeColor = color;
                    this.pinInstructionPool[pin].Text = instruction;
                    this.LocatePinInstruction();
                }
            });
        }

        private void DrawInit(bool force = true)
        {
            // Skipped while the panel has no area, since a Bitmap needs positive dimensions.
            if (this.Width <= 0 || this.Height <= 0)
                return;

            if (this.bitmap == null || force)
            {
                if (this.graphics != null)
                    this.graphics.Dispose();
                if (this.bitmap != null)
                    this.bitmap.Dispose();
                this.bitmap = new Bitmap(this.Width, this.Height);
                this.graphics = Graphics.FromImage(this.bitmap);
                this.graphics.FillRectangle(Brushes.White, 0, 0, this.Width, this.Height);
            }
        }

        private void DrawLayout()
        {
            // Returns early when there is nothing to draw or the extents are unset, which also
            // avoids dividing by zero.
            if (this.pinLayout == null || this.pinLayout.Length == 0 || this.graphics == null || this.activeAreaX <= 0 || this.activeAreaY <= 0)
                return;

            foreach (var layout in this.pinLayout)
            {
                Brush brush;
                // Colour priority: the current pin is black, a ready pin green, and any other pin
                // light gray.
                if (layout.Current)
                    brush = Brushes.Black;
                else if (layout.Ready)
                    brush = Brushes.Green;
                else
                    brush = Brushes.LightGray;

                // The bounding box has its corner at the centre minus the radius and spans twice
                // the radius on each axis, scaled separately, so unequal scaling gives an ellipse.
                // With width 1000, activeAreaX 500, X 100 and radius 10: x=180 and width=40.
                var x = (int)Math.Round(this.Width * (layout.X - this.jigRadius) / (float)this.activeAreaX);
                var y = (int)Math.Round(this.Height * (layout.Y - this.jigRadius) / (float)this.activeAreaY);
                var width = (int)Math.Round(this.Width * this.jigRadius * 2 / this.activeAreaX);
                var height = (int)Math.Round(this.Height * this.jigRadius * 2 / this.activeAreaY);
                this.graphics.FillEllipse(brush, x, y, width, height);
            }

        }

        /// <summary>
        /// The task type this panel expects to be given.
        /// </summary>
        public Type OwnedTaskType
        {
            get
            {
                return typeof(PointCalibrationTask);
            }
        }

        public ITask Task
        {
            get
            {
                return this._task;
            }
            set
            {
                // Detaches from the old task, stopping it first, before switching.
                if (this._task != null)
                {
                    this.Close();
                    var task = this._task as PointCalibrationTask;
                    task.DrawInitAction -= this.DrawInitAction;
                    task.DrawPinLayoutAction -= this.DrawPinLayoutAction;
                    task.SelectLayoutAction -= this.SelectLayoutAction;
                    task.SetInstructionAction -= this.SetInstructionAction;
                    task.InitPinInstructionAction -= this.InitPinInstructionAction;
                    task.SetPinInstructionAction -= this.SetPinInstructionAction;
                }

                this._task = value;
                // The value must be a non-null PointCalibrationTask, or the subscriptions below
                // dereference null.
                var source = value as PointCalibrationTask;
                source.DrawInitAction += this.DrawInitAction;
                source.DrawPinLayoutAction += this.DrawPinLayoutAction;
                source.SelectLayoutAction += this.SelectLayoutAction;
                source.SetInstructionAction += this.SetInstructionAction;
                source.InitPinInstructionAction += this.InitPinInstructionAction;
                source.SetPinInstructionAction += this.SetPinInstructionAction;

                // Opens with the default PentagonHither layout, whatever the combo box shows.
                this.Open();
            }
        }

        /// <summary>
        /// Returns true when the key was consumed. N steps, Q and W move the pin by -1 and +1, and
        /// Return sets the result.
        /// </summary>
        public bool HandleOnKeyUp(KeyEventArgs e)
        {
            if (this.Task == null)
                return false;

            var task = this.Task as PointCalibrationTask;
            switch (e.KeyCode)
            {
                case Keys.N:
                    task.Step();
                    return true;
                case Keys.Q:
                    task.MovePin(-1);
                    return true;
                case Keys.W:
                    task.MovePin(1);
                    return true;
                case Keys.Return:
                    task.SetResult();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Explicit Ui members that forward to Control.Show and Control.Hide.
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
