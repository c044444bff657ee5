/*
 * Collects four camera barcodes for a BarcodeScanCamerasTask. Each entry is sorted into the left
 * pair or the right pair by the plate code it contains, checked by the task, and shown with a PASS
 * or FAIL mark. The PASS labels are the lasting record: UpdateDisplay rebuilds the four pass flags
 * from them, so clearing the labels resets progress. Assigning Task wires the task's Starting and
 * Completing events, which clear the panel and hide it. Once all four flags are true, the task is
 * asked to check completion.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using BlackBox.Core.Tasks;
using BlackBox.Utilities;

namespace BlackBox.Gui
{

    class BarcodeScanCamerasPanel : AbstractPanel, Ui
    {

        /// <summary>
        /// Only wires handlers, sets fixed texts and adds controls; positions are set later by
        /// SetUIElementPosition, once a task is assigned or the panel resizes.
        /// </summary>
        public BarcodeScanCamerasPanel() : base()
        {
            txtBarcode.KeyPress += new KeyPressEventHandler(txtBarcode_KeyPress);

            label.Text = "Scan Component Barcode";

            labelErr.Text = "";
            labelErr.ForeColor = Color.Red;

            enterButton.Text = "Enter";
            enterButton.Click += new System.EventHandler(EnterButton_Click);

            camL1Label.Text = "Camera L (1) Barcode";
            camL2Label.Text = "Camera L (2) Barcode";
            camR1Label.Text = "Camera R (1) Barcode";
            camR2Label.Text = "Camera R (2) Barcode";

            // The four result boxes are display only; barcodes reach them solely through
            // TestAndUpdateBarcode.
            camL1Text.ReadOnly = true;
            camL2Text.ReadOnly = true;
            camR1Text.ReadOnly = true;
            camR2Text.ReadOnly = true;

            this.Controls.AddRange(new Control[] { txtBarcode, label, labelErr, enterButton, camL1Label, camL2Label, camR1Label, camR2Label, camL1Text, camL2Text, camR1Text, camR2Text, camL1CheckState, camL2CheckState, camR1CheckState, camR2CheckState });
            this.Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Treats the Enter key as a click and passes null event args, which EnterButton_Click
        /// never reads.
        /// </summary>
        private void txtBarcode_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                EnterButton_Click(sender, null);
            }
        }

        private void Clear()
        {
            // Runs through ControlExtensions.InvokeIfRequired so it can be called from the task's
            // event handlers.
            ControlExtensions.InvokeIfRequired(this, () =>
            {
                labelErr.Text = "";
                camL1CheckState.Text = "";
                camL2CheckState.Text = "";
                camR1CheckState.Text = "";
                camR2CheckState.Text = "";
                camL1Text.Text = "";
                camL2Text.Text = "";
                camR1Text.Text = "";
                camR2Text.Text = "";

                // Must follow the label reset: UpdateDisplay rereads the now empty check labels,
                // so all four pass flags fall back to false.
                UpdateDisplay();
            });
        }

        /// <summary>
        /// Updates a single component's information.
        /// </summary>
        /// <param name="barcode">The barcode of the single component.</param>
        /// <param name="type">The expected type of component (ex L1, L2, R1, R2).</param>
        /// <param name="barcodeDisplayTextBox">The display that contains the barcode value.</param>
        /// <param name="CheckStateLabel">The status label that indicates whether the barcode was valid or not.</param>
        /// <returns>true if the barcode is valid, false otherwise.</returns>
        private bool TestAndUpdateBarcode(string barcode, BarcodeScanCamerasTask.BarcodeTypes type, TextBox barcodeDisplayTextBox, Label CheckStateLabel)
        {
            // The box gets the barcode whether or not it passes, so a failed code stays visible
            // and counts as already scanned if it is entered again.
            barcodeDisplayTextBox.Text = barcode;
            if (task.IsBarcodeValid(barcode, type))
            {
                CheckStateLabel.Text = "PASS";
                CheckStateLabel.ForeColor = Color.Green;
                return true;
            }
            else
            {
                CheckStateLabel.Text = "FAIL";
                CheckStateLabel.ForeColor = Color.Red;
                return false;
            }
        }

        private void EnterButton_Click(object sender, EventArgs e)
        {
            // clear error output
            labelErr.Text = "";

            // get scanned text
            string barcode = txtBarcode.Text.ToUpper();

            // Uppercasing first makes plate matching and the duplicate check case-insensitive,
            // e.g. "ab-e3-9" becomes "AB-E3-9" and goes to the left pair. The left test runs
            // first, so a code containing both E1 and E2 is treated as left.
            if (barcode.Contains("E1") || barcode.Contains("E3") || barcode.Contains("E5"))
            {
                // possibly a gen3 camera (license plates: E1, E3, E5)
                if (barcode.Equals(camL1Text.Text) || barcode.Equals(camL2Text.Text))
                {
                    // The duplicate check is against both left boxes, which hold the uppercased
                    // form stored by TestAndUpdateBarcode.
                    labelErr.Text = txtBarcode.Text + " has already been scanned.";
                }
                else if (!hasCamL1Passed)
                {
                    // L1 keeps taking left scans until one passes; a failed L1 is retried by the
                    // next left scan instead of moving on to L2.
                    hasCamL1Passed = TestAndUpdateBarcode(barcode, BarcodeScanCamerasTask.BarcodeTypes.CameraL1, camL1Text, camL1CheckState);
                }
                else
                {
                    // Once L1 has passed, every further left scan goes to L2 and replaces whatever
                    // L2 held before.
                    hasCamL2Passed = TestAndUpdateBarcode(barcode, BarcodeScanCamerasTask.BarcodeTypes.CameraL2, camL2Text, camL2CheckState);
                }
            }
            else if (barcode.Contains("E2") || barcode.Contains("E4") || barcode.Contains("E6"))
            {
                // possibly a gen3 camera (license plates: E2, E4, E6)
                if (barcode.Equals(camR1Text.Text) || barcode.Equals(camR2Text.Text))
                {
                    labelErr.Text = txtBarcode.Text + " has already been scanned.";
                }
                else if (!hasCamR1Passed)
                {
                    // The right side mirrors the left: R1 until it passes, then R2.
                    hasCamR1Passed = TestAndUpdateBarcode(barcode, BarcodeScanCamerasTask.BarcodeTypes.CameraR1, camR1Text, camR1CheckState);
                }
                else
                {
                    hasCamR2Passed = TestAndUpdateBarcode(barcode, BarcodeScanCamerasTask.BarcodeTypes.CameraR2, camR2Text, camR2CheckState);
                }
            }
            else
            {
                // A code with none of the six plate markers changes no slot and no flag.
                labelErr.Text = txtBarcode.Text + " is not a valid barcode.";
            }

            // clear text box
            txtBarcode.Text = "";

            // update the display
            Refresh();

            // The flags come from the TestAndUpdateBarcode results above; the task is only asked
            // to check completion when all four slots show PASS.
            if (hasCamL1Passed && hasCamL2Passed && hasCamR1Passed && hasCamR2Passed)
            {
                task.CheckBarcodeProcessCompleted();
            }
        }
        
        #region TASK METHODS

        public Type OwnedTaskType { get { return typeof(BarcodeScanCamerasTask); } }
        /// <summary>
        /// Setting Task detaches this panel from any previous task's events before attaching it to
        /// the new one, so a replaced task no longer clears or hides the panel.
        /// </summary>
        public ITask Task
        {
            get { return task; }
            set
            {
                if (task != null)
                {
                    task.Starting -= OnStart;
                    task.Completing -= OnComplete;
                }

                task = value as BarcodeScanCamerasTask;

                task.Starting += OnStart;
                task.Completing += OnComplete;

                // Lays out the controls and re-derives the flags from the check labels as soon as
                // a task is attached.
                SetUIElementPosition();
                UpdateDisplay();
            }
        }

        /// <summary>
        /// On task start, Clear empties every box and label, which resets all four flags through
        /// UpdateDisplay.
        /// </summary>
        private void OnStart(ITask sender, TaskEventArgs args)
        {
            ControlExtensions.InvokeIfRequired(this, () =>
            {
                Clear();
            });
        }

        private void OnComplete(ITask sender, TaskEventArgs args)
        {
            ControlExtensions.InvokeIfRequired(this, () =>
            {
                this.Hide();
            });
        }

        /// <summary>
        /// Detaches from the current task's events; the task field itself is kept.
        /// </summary>
        public void Close()
        {
            if (task != null)
            {
                task.Starting -= OnStart;
                task.Completing -= OnComplete;
            }
        }

        #endregion

        #region UI METHODS

        private void SetUIElementPosition()
        {
            // Sizes come from the font: the point size is truncated before multiplying, so 8.25
            // gives 8 * 20 = 160 pixels for the input and for every result box.
            int txtBarcodeWidth = (int)txtBarcode.Font.Size * 20;
            int height = txtBarcode.Height;
            // The left half holds the input column and the right half the results. With a 1000 x
            // 800 panel: width is 500 and row is 100, so the heading sits at y 100 and a 160-wide
            // input is centred at x 250 - 80 = 170.
            int width = this.Size.Width / 2;
            int row = this.Size.Height / 8;
            int margin = 10;

            label.Location = new Point(width / 2 - label.Size.Width / 2, row);

            txtBarcode.Width = txtBarcodeWidth;
            txtBarcode.Location = new Point(width / 2 - txtBarcode.Size.Width / 2, label.Bottom);
            enterButton.Location = new Point(txtBarcode.Right + margin, txtBarcode.Top - 1);

            labelErr.Width = width - txtBarcode.Left - margin;
            labelErr.Location = new Point(txtBarcode.Left, txtBarcode.Bottom + margin);

            // Results start at Size.Width - width, which for an odd width such as 1001 is 501, and
            // share the input's top; each following row drops by the input height plus the
            // 10-pixel margin.
            Point row0 = new Point(this.Size.Width - width, txtBarcode.Top);

            camL1Label.Location = row0;
            camL1Text.Width = txtBarcodeWidth;
            // Each box is placed right of its label's current width, and each check label right of
            // its box, so the rows line up only as far as the label widths match.
            camL1Text.Location = new Point(camL1Label.Right, camL1Label.Top);
            camL1CheckState.Location = new Point(camL1Text.Right, camL1Label.Top);

            row0.Y += height + margin;
            camL2Label.Location = row0;
            camL2Text.Width = txtBarcodeWidth;
            camL2Text.Location = new Point(camL2Label.Right, camL2Label.Top);
            camL2CheckState.Location = new Point(camL2Text.Right, camL2Label.Top);

            row0.Y += height + margin;
            camR1Label.Location = row0;
            camR1Text.Width = txtBarcodeWidth;
            camR1Text.Location = new Point(camR1Label.Right, camR1Label.Top);
            camR1CheckState.Location = new Point(camR1Text.Right, camR1Label.Top);

            row0.Y += height + margin;
            camR2Label.Location = row0;
            camR2Text.Width = txtBarcodeWidth;
            camR2Text.Location = new Point(camR2Label.Right, camR2Label.Top);
            camR2CheckState.Location = new Point(camR2Text.Right, camR2Label.Top);
        }

        private void UpdateDisplay()
        {
            // The flags are derived from label text, not kept separately: a slot counts as passed
            // only while its check label reads exactly PASS.
            hasCamL1Passed = camL1CheckState.Text == "PASS";
            
            camL1Label.Show();
            camL1Text.Show();
            camL1CheckState.Show();

            hasCamL2Passed = camL2CheckState.Text == "PASS";
            camL2Label.Show();
            camL2Text.Show();
            camL2CheckState.Show();

            hasCamR1Passed = camR1CheckState.Text == "PASS";
            camR1Label.Show();
            camR1Text.Show();
            camR1CheckState.Show();

            hasCamR2Passed = camR2CheckState.Text == "PASS";
            camR2Label.Show();
            camR2Text.Show();
            camR2CheckState.Show();

            // Returns keyboard focus to the scan box so the next scan goes straight into it.
            ActiveControl = txtBarcode;
        }

        /// <summary>
        /// Resizing redoes the full layout because every position is computed from the panel's
        /// size.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            SetUIElementPosition();
            UpdateDisplay();
        }

        /// <summary>
        /// Showing or hiding refreshes the flags and puts focus back on the scan box.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            UpdateDisplay();
        }

        /// <summary>
        /// Returns false for every key.
        /// </summary>
        public bool HandleOnKeyUp(KeyEventArgs e)
        {
            return false;
        }

        #endregion

        #region FIELDS/PROPERTIES

        private BarcodeScanCamerasTask task;
        /// <summary>
        /// One pass flag per slot, rewritten both by scans and by UpdateDisplay from the check
        /// labels.
        /// </summary>
        private bool hasCamL1Passed;
        private bool hasCamL2Passed;
        private bool hasCamR1Passed;
        private bool hasCamR2Passed;

        // VIEW

        // all miscellaneous componenets on the GUI (buttons, labels, etc.)
        private TextBox txtBarcode = new TextBox();
        private Label label = new Label();
        private Label labelErr = new Label();
        private Button enterButton = new Button();

        private Label camL1Label = new Label();
        private Label camL2Label = new Label();
        private Label camR1Label = new Label();
        private Label camR2Label = new Label();

        private TextBox camL1Text = new TextBox();
        private TextBox camL2Text = new TextBox();
        private TextBox camR1Text = new TextBox();
        private TextBox camR2Text = new TextBox();

        private Label camL1CheckState = new Label();
        private Label camL2CheckState = new Label();
        private Label camR1CheckState = new Label();
        private Label camR2CheckState = new Label();

        #endregion

        /// <summary>
        /// The explicit Ui members forward to Control.Show and Control.Hide.
        /// </summary>
        void Ui.Show() { this.Show(); }

        void Ui.Hide() { this.Hide(); }
    }
}
