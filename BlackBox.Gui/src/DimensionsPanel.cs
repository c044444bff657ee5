/*
 * Lets the user enter new panel and active-area dimensions next to read-only boxes that show the
 * current settings, and hands the typed values to a SetDimensionsTask. Assigning Task subscribes
 * to the task's Starting, Completing and Update events and fills both columns. The editable boxes
 * come from the dimensions file when LoadDimensionsFromFile succeeds, otherwise from
 * GetCurrentSettings, and the read-only boxes always come from GetCurrentSettings. Continue, or
 * Enter in any editable box, passes the raw text to UpdateDimensions, and Progress updates from
 * the task set the red error label. Completing hides the panel, and Close detaches the handlers
 * and drops the task.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BlackBox.Core.Tasks;

namespace BlackBox.Gui
{
    internal class DimensionsPanel : AbstractPanel, Ui
    {
        /// <summary>
        /// Set only through the Task property and cleared by Close; the three event handlers are
        /// attached to whichever instance it holds.
        /// </summary>
        private BlackBox.Core.Tasks.SetDimensionsTask task;

        /// <summary>
        /// Editable boxes for the new dimensions; their text goes to UpdateDimensions unchanged,
        /// with no parsing in this panel.
        /// </summary>
        private TextBox txtPanelWidth;
        private TextBox txtPanelHeight;
        private TextBox txtActiveWidth;
        private TextBox txtActiveHeight;

        /// <summary>
        /// Boxes showing what GetCurrentSettings returns, so the user can compare them with the new
        /// values.
        /// </summary>
        private TextBox txtDefaultPW;
        private TextBox txtDefaultPH;
        private TextBox txtDefaultAW;
        private TextBox txtDefaultAH;

        private Label lblPanelWidth;
        private Label lblPanelHeight;
        private Label lblActiveWidth;
        private Label lblActiveHeight;
        private Label lblCurrentDimensions;
        private Label lblNewDimensions;
        /// <summary>
        /// Shows the message for the last rejected input; cleared when a task is assigned and again
        /// when it starts.
        /// </summary>
        private Label lblErr;

        private Button btnContinue;
        /// <summary>
        /// True when the last Task assignment loaded dimensions from file; it decides whether focus
        /// starts on Continue or on the panel width box.
        /// </summary>
        private bool bFileExists;

        /// <summary>
        /// Only creates and wires the controls; positions are set in OnResize and values in the
        /// Task setter, so the boxes stay empty until a task is assigned.
        /// </summary>
        public DimensionsPanel()
        {
            txtPanelWidth = new TextBox();
            txtPanelWidth.TextAlign = HorizontalAlignment.Center;
            txtPanelWidth.KeyPress += txtDimensions_KeyPress;
            txtPanelWidth.Enter += txtDimensions_Enter;
            Controls.Add(txtPanelWidth);

            txtPanelHeight = new TextBox();
            txtPanelHeight.TextAlign = HorizontalAlignment.Center;
            txtPanelHeight.KeyPress += txtDimensions_KeyPress;
            txtPanelHeight.Enter += txtDimensions_Enter;
            Controls.Add(txtPanelHeight);

            txtActiveWidth = new TextBox();
            txtActiveWidth.TextAlign = HorizontalAlignment.Center;
            txtActiveWidth.KeyPress += txtDimensions_KeyPress;
            txtActiveWidth.Enter += txtDimensions_Enter;
            Controls.Add(txtActiveWidth);

            txtActiveHeight = new TextBox();
            txtActiveHeight.TextAlign = HorizontalAlignment.Center;
            txtActiveHeight.KeyPress += txtDimensions_KeyPress;
            txtActiveHeight.Enter += txtDimensions_Enter;
            Controls.Add(txtActiveHeight);

            txtDefaultPW = new TextBox();
            // ReadOnly plus Enabled false keeps these boxes from taking focus or edits, and unlike
            // the editable boxes they get no KeyPress or Enter handlers.
            txtDefaultPW.ReadOnly = true;
            txtDefaultPW.Enabled = false;
            txtDefaultPW.TextAlign = HorizontalAlignment.Center;
            Controls.Add(txtDefaultPW);

            txtDefaultPH = new TextBox();
            txtDefaultPH.ReadOnly = true;
            txtDefaultPH.Enabled = false;
            txtDefaultPH.TextAlign = HorizontalAlignment.Center;
            Controls.Add(txtDefaultPH);

            txtDefaultAW = new TextBox();
            txtDefaultAW.ReadOnly = true;
            txtDefaultAW.Enabled = false;
            txtDefaultAW.TextAlign = HorizontalAlignment.Center;
            Controls.Add(txtDefaultAW);

            txtDefaultAH = new TextBox();
            txtDefaultAH.ReadOnly = true;
            txtDefaultAH.Enabled = false;
            txtDefaultAH.TextAlign = HorizontalAlignment.Center;
            Controls.Add(txtDefaultAH);

            lblPanelWidth = new Label();
            lblPanelWidth.Text = "Panel Width";
            Controls.Add(lblPanelWidth);

            lblPanelHeight = new Label();
            lblPanelHeight.Text = "Panel Height";
            Controls.Add(lblPanelHeight);

            lblActiveWidth = new Label();
            lblActiveWidth.Text = "Active Area Width";
            Controls.Add(lblActiveWidth);

            lblActiveHeight = new Label();
            lblActiveHeight.Text = "Active Area Height";
            Controls.Add(lblActiveHeight);

            lblNewDimensions = new Label();
            lblNewDimensions.Text = "New" + Environment.NewLine + "Dimensions";
            lblNewDimensions.AutoSize = true;
            Controls.Add(lblNewDimensions);

            lblCurrentDimensions = new Label();
            lblCurrentDimensions.Text = "Current" + Environment.NewLine + "Dimensions";
            lblCurrentDimensions.AutoSize = true;
            Controls.Add(lblCurrentDimensions);

            lblErr = new Label();
            lblErr.Text = "";
            lblErr.AutoSize = true;
            lblErr.ForeColor = Color.Red;
            Controls.Add(lblErr);

            btnContinue = new Button();
            btnContinue.Text = "Continue";
            btnContinue.Click += new System.EventHandler(btnContinue_Click);
            Controls.Add(btnContinue);

            Dock = DockStyle.Fill;
        }

        private void btnContinue_Click(object sender, EventArgs e)
        {
            // Sends the text exactly as typed, such as an empty string or a negative number; the
            // messages set in OnUpdate are the only feedback this panel shows for bad input.
            task.UpdateDimensions(txtPanelWidth.Text, txtPanelHeight.Text, txtActiveWidth.Text, txtActiveHeight.Text);
        }

        private void txtDimensions_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter in any of the four editable boxes acts like Continue; other keys are left to
            // the TextBox. Passing null EventArgs works because btnContinue_Click never reads it.
            if (e.KeyChar == (char)Keys.Enter)
            {
                btnContinue_Click(sender, null);
            }
        }

        /// <summary>
        /// Selecting all text on focus lets a typed value replace the old one instead of being
        /// inserted into it.
        /// </summary>
        private void txtDimensions_Enter(object sender, EventArgs e) 
        {
            ((TextBox)sender).SelectAll();
        }

        /// <summary>
        /// Names the task type this panel serves; the Task setter casts the assigned task to this
        /// same type.
        /// </summary>
        public Type OwnedTaskType
        {
            get { return typeof(SetDimensionsTask); }
        }

        public ITask Task
        {
            get { return task; }
            set
            {
                // Unsubscribing from the previous task first stops it from driving this panel
                // after reassignment, and avoids duplicate handlers when the same task is assigned
                // again.
                if (task != null) 
                {
                    task.Starting -= OnStart;
                    task.Completing -= OnComplete;
                    task.Update -= OnUpdate;
                }
                task = value as SetDimensionsTask;
                task.Starting += OnStart;
                task.Completing += OnComplete;
                task.Update += OnUpdate;

                SetDimensionsTask.PanelDimension dim = new SetDimensionsTask.PanelDimension();
                SetDimensionsTask.PanelDimension defaultDim = new SetDimensionsTask.PanelDimension();

                // The flag starts true and is cleared only when loading fails. In that case the
                // new column is filled from the current settings, so both columns show the same
                // numbers.
                bFileExists = true;
                if (!task.LoadDimensionsFromFile(ref dim)) 
                {
                    bFileExists = false;
                    task.GetCurrentSettings(ref dim);
                }
                lblErr.Text = "";
                txtPanelWidth.Text = dim.PanelWidth.ToString();
                txtPanelHeight.Text = dim.PanelHeight.ToString();
                txtActiveWidth.Text = dim.ActiveWidth.ToString();
                txtActiveHeight.Text = dim.ActiveHeight.ToString();

                // The current column always comes from GetCurrentSettings, whether or not the file
                // was loaded.
                task.GetCurrentSettings(ref defaultDim);
                txtDefaultPW.Text = defaultDim.PanelWidth.ToString();
                txtDefaultPH.Text = defaultDim.PanelHeight.ToString();
                txtDefaultAW.Text = defaultDim.ActiveWidth.ToString();
                txtDefaultAH.Text = defaultDim.ActiveHeight.ToString();
            }
        }

        /// <summary>
        /// Clears any earlier error and sets focus. Continue is focused when file values were
        /// loaded, so Enter accepts them; otherwise the width box is focused so the user can type.
        /// </summary>
        private void OnStart(ITask sender, TaskEventArgs args)
        {
            this.InvokeIfRequired(() => 
            {
                lblErr.Text = "";
                ActiveControl = (bFileExists ? btnContinue : txtPanelWidth);
            });
        }

        private void OnComplete(ITask sender, TaskEventArgs args)
        {
            this.InvokeIfRequired(() =>
            {
                // Only hides the panel; the handlers stay attached until Close or the next Task
                // assignment.
                base.Hide();
            });
        }

        private void OnUpdate(ITask sender, TaskUpdateType type, TaskUpdateEventArgs args)
        {
            this.InvokeIfRequired(() => 
            {
                // Only Progress updates are handled; a state other than the three listed leaves
                // the error text unchanged.
                switch (type)
                {
                    case TaskUpdateType.Progress:
                        var progress = args as ProgressUpdateArgs;
                        if (progress.State == "InvalidInput")
                        {
                            lblErr.Text = "Dimensions must be positive integers";
                        }
                        else if (progress.State == "ZeroDimensions")
                        {
                            lblErr.Text = "Dimensions cannot be 0";
                        }
                        else if (progress.State == "InvalidDimensions")
                        {
                            lblErr.Text = "Panel dimensions must be greater than Active Area dimensions";
                        }
                        break;
                }
            });
        }

        public void Close()
        {
            // Hides Continue and detaches all three handlers so the task no longer updates this
            // panel; task stays null until Task is assigned again.
            btnContinue.Visible = false;
            if (task != null)
            {
                task.Completing -= OnComplete;
                task.Update -= OnUpdate;
                task.Starting -= OnStart;
                task = null;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // Each box is centred horizontally and its label ends one pixel to its left. Each
            // current-value box starts three fifths of a box width right of centre, and rows are
            // 30 pixels apart starting at Height/2-200. Example: with Width 800, 100-pixel boxes
            // and a 100-pixel label, the label X is 400-50-100-1 = 249, the box X is 350, and the
            // current box X is 400+100/5*3 = 460.
            var rPanelWidth = new Rectangle(this.Size.Width / 2 - txtPanelWidth.Size.Width / 2 - lblPanelWidth.Size.Width - 1, this.Size.Height / 2 - 200, lblPanelWidth.Size.Width, lblPanelWidth.Size.Height);
            lblPanelWidth.Location = new Point(rPanelWidth.X, rPanelWidth.Y);
            var rPanelHeight = new Rectangle(this.Size.Width / 2 - txtPanelHeight.Size.Width / 2 - lblPanelHeight.Size.Width - 1, this.Size.Height / 2 - 170, lblPanelHeight.Size.Width, lblPanelHeight.Size.Height);
            lblPanelHeight.Location = new Point(rPanelHeight.X, rPanelHeight.Y);
            var rActiveWidth = new Rectangle(this.Size.Width / 2 - txtActiveWidth.Size.Width / 2 - lblActiveWidth.Size.Width - 1, this.Size.Height / 2 - 140, lblActiveWidth.Size.Width, lblActiveWidth.Size.Height);
            lblActiveWidth.Location = new Point(rActiveWidth.X, rActiveWidth.Y);
            var rActiveHeight = new Rectangle(this.Size.Width / 2 - txtActiveHeight.Size.Width / 2 - lblActiveWidth.Size.Width - 1, this.Size.Height / 2 - 110, lblActiveHeight.Size.Width, lblActiveHeight.Size.Height);
            lblActiveHeight.Location = new Point(rActiveHeight.X, rActiveHeight.Y);
            var rtxtPanelWidth = new Rectangle(this.Size.Width / 2 - txtPanelWidth.Size.Width / 2, this.Size.Height / 2 - 200, txtPanelWidth.Size.Width, txtPanelWidth.Size.Height);
            txtPanelWidth.Location = new Point(rtxtPanelWidth.X, rtxtPanelWidth.Y);
            var rdefaultPW = new Rectangle(this.Size.Width / 2 + txtPanelWidth.Size.Width / 5 * 3, this.Size.Height / 2 - 200, txtDefaultPW.Size.Width, txtDefaultPW.Size.Height);
            txtDefaultPW.Location = new Point(rdefaultPW.X, rdefaultPW.Y);
            var rtxtPanelHeight = new Rectangle(this.Size.Width / 2 - txtPanelHeight.Size.Width / 2, this.Size.Height / 2 - 170, txtPanelHeight.Size.Width, txtPanelHeight.Size.Height);
            txtPanelHeight.Location = new Point(rtxtPanelHeight.X, rtxtPanelHeight.Y);
            var rdefaultPH = new Rectangle(this.Size.Width / 2 + txtPanelHeight.Size.Width / 5 * 3, this.Size.Height / 2 - 170, txtDefaultPH.Size.Width, txtDefaultPH.Size.Height);
            txtDefaultPH.Location = new Point(rdefaultPH.X, rdefaultPH.Y);
            var rtxtActiveWidth = new Rectangle(this.Size.Width / 2 - txtActiveWidth.Size.Width / 2, this.Size.Height / 2 - 140, txtActiveWidth.Size.Width, txtActiveWidth.Size.Height);
            txtActiveWidth.Location = new Point(rtxtActiveWidth.X, rtxtActiveWidth.Y);
            var rdefaultAW = new Rectangle(this.Size.Width / 2 + txtActiveWidth.Size.Width / 5 * 3, this.Size.Height / 2 - 140, txtDefaultAW.Size.Width, txtDefaultAW.Size.Height);
            txtDefaultAW.Location = new Point(rdefaultAW.X, rdefaultAW.Y);
            var rtxtActiveHeight = new Rectangle(this.Size.Width / 2 - txtActiveHeight.Size.Width / 2, this.Size.Height / 2 - 110, txtActiveHeight.Size.Width, txtActiveHeight.Size.Height);
            txtActiveHeight.Location = new Point(rtxtActiveHeight.X, rtxtActiveHeight.Y);
            var rdefaultAH = new Rectangle(this.Size.Width / 2 + txtActiveHeight.Size.Width / 5 * 3, this.Size.Height / 2 - 110, txtDefaultAH.Size.Width, txtDefaultAH.Size.Height);
            txtDefaultAH.Location = new Point(rdefaultAH.X, rdefaultAH.Y);

            // The column headers sit 40 pixels above the first row and the error label 20 pixels
            // above them; Continue is centred 50 pixels below the top of the last row.
            lblNewDimensions.Location = new Point(this.Size.Width / 2 - txtPanelWidth.Size.Width / 2, this.Size.Height / 2 - 240);
            lblCurrentDimensions.Location = new Point(this.Size.Width / 2 + txtPanelWidth.Size.Width / 5 * 3, this.Size.Height / 2 - 240);
            lblErr.Location = new Point(this.Size.Width / 2 - txtPanelWidth.Size.Width / 2 - lblPanelWidth.Size.Width / 2, this.Size.Height / 2 - 260);
            btnContinue.Location = new Point(this.Size.Width / 2 - btnContinue.Size.Width / 2, this.Size.Height / 2 - 60);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Applies the same focus choice as OnStart each time the panel's visibility changes.
            ActiveControl = (bFileExists ? btnContinue : txtPanelWidth);
        }

        public bool HandleOnKeyUp(KeyEventArgs e)
        {
            // Returns false for every key.
            return false;
        }

        /// <summary>
        /// These explicit Ui members forward to the Control's own Show and Hide.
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
