/*
 * Panel where the operator scans component barcodes for a BarcodeScanComponentsTask. Setting Task
 * hooks the task's start and completion, copies which of the four components (C1, C2, C3, DSP)
 * need a check, and lays out one row for each required one. Each scan, sent by the Enter key or
 * the button, goes to one component according to the text it contains. The task checks it and the
 * row is marked PASS or FAIL; once all four pass flags are true, the task is told to check for
 * completion. UpdateDisplayState reads the PASS text back into the pass flags, so the labels and
 * flags must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace BlackBox.Gui
{
    class BarcodeScanComponentsPanel : AbstractPanel, Ui
    {
        private Core.Tasks.BarcodeScanComponentsTask task;

        // Check Status
        private Boolean hasC1Passed = false;
        private Boolean hasC2Passed = false;
        private Boolean hasC3Passed = false;
        private Boolean hasDSPPassed = false;
        /// <summary>
        /// Copied from the task in the Task setter; they decide which rows are laid out and shown
        /// and which components EnterButton_Click accepts.
        /// </summary>
        private Boolean c1CheckRequired = false;
        private Boolean c2CheckRequired = false;
        private Boolean c3CheckRequired = false;
        private Boolean dspCheckRequired = false;

        // UI Elements
        private TextBox txtBarcode = new TextBox();
        private Label label = new Label();
        private Label labelErr = new Label();
        private Button enterButton = new Button();

        private Label c1Label = new Label();
        private Label c2Label = new Label();
        private Label c3Label = new Label();
        private Label dspLabel = new Label();

        private TextBox c1Text = new TextBox();
        private TextBox c2Text = new TextBox();
        private TextBox c3Text = new TextBox();
        private TextBox dspText = new TextBox();

        /// <summary>
        /// Hold "PASS" or "FAIL" after a scan, or nothing after Clear; UpdateDisplayState derives
        /// the pass flags from this text.
        /// </summary>
        private Label c1CheckState = new Label();
        private Label c2CheckState = new Label();
        private Label c3CheckState = new Label();
        private Label dspCheckState = new Label();

        public BarcodeScanComponentsPanel()
        {
            // Component Barcode TextBox
            txtBarcode.KeyPress += new KeyPressEventHandler(this.txtBarcode_KeyPress);

            // Labels
            label.Text = "Scan Component Barcode";
            labelErr.Text = "";
            labelErr.ForeColor = Color.Red;

            // Button
            enterButton.Text = "Enter";
            enterButton.Click += new EventHandler(this.EnterButton_Click);

            // Labels 
            c1Label.Text = "C1 Barcode";
            c2Label.Text = "C2 Barcode";
            c3Label.Text = "C3 Barcode";
            dspLabel.Text = "DSP Barcode";

            // Text Boxes 
            c1Text.ReadOnly = true;
            c2Text.ReadOnly = true;
            c3Text.ReadOnly = true;
            dspText.ReadOnly = true;

            this.Controls.AddRange(new Control[] { txtBarcode, label, labelErr, enterButton, c1Label, c2Label, c3Label, dspLabel, c1Text, c2Text, c3Text, dspText, c1CheckState, c2CheckState, c3CheckState, dspCheckState });
            this.Dock = DockStyle.Fill;

        }

        void txtBarcode_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Return submits the scanned text the same way as the Enter button; EnterButton_Click
            // never reads its EventArgs, so null is passed.
            if (e.KeyChar == (char)(Keys.Return))
            {
                EnterButton_Click(sender, null);
            }
        }

        private void Clear()
        {
            this.InvokeIfRequired(() =>
            {
                labelErr.Text = "";
                c1CheckState.Text = "";
                c2CheckState.Text = "";
                c3CheckState.Text = "";
                dspCheckState.Text = "";

                c1Text.Text = "";
                c2Text.Text = "";
                c3Text.Text = "";
                dspText.Text = "";

                // Runs with the state labels empty, so every required pass flag becomes false, the
                // others true, and focus returns to the input.
                UpdateDisplayState();

            });
        }


        /// <summary>
        /// Shows the barcode in its row whatever the outcome and returns the task's verdict. The
        /// caller stores this as that component's pass flag, so a later failing scan overwrites an
        /// earlier pass.
        /// </summary>
        private Boolean TestAndUpdateBarcode(String barcode, Core.Tasks.BarcodeScanComponentsTask.BarcodeTypes type, TextBox barcodeDisplayTextBox, Label CheckStateLabel) {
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
            labelErr.Text = "";

            // Upper-cased so lower-case input is routed the same way. The first matching required
            // type wins, in the order C1, C2, C3, DSP: "XC1-C2" goes to C1 when C1 is required and
            // to C2 when only C2 is. A type that isn't required never takes a barcode, so its
            // marker falls through to the next test.
            String barcode = txtBarcode.Text.ToUpper();

            // Validate C1 Barcode
            if (c1CheckRequired && barcode.Contains("C1"))
            {
                hasC1Passed = TestAndUpdateBarcode(barcode, Core.Tasks.BarcodeScanComponentsTask.BarcodeTypes.c1, c1Text, c1CheckState);
            }

            // Validate C2 Barcode
            else if (c2CheckRequired && barcode.Contains("C2"))
            {
                hasC2Passed = TestAndUpdateBarcode(barcode, Core.Tasks.BarcodeScanComponentsTask.BarcodeTypes.c2, c2Text, c2CheckState);
            }

            // Validate C3 Barcode
            else if (c3CheckRequired && barcode.Contains("C3"))
            {
                hasC3Passed = TestAndUpdateBarcode(barcode, Core.Tasks.BarcodeScanComponentsTask.BarcodeTypes.c3, c3Text, c3CheckState);
            }

            // Validate DSP Barcode
            else if (dspCheckRequired && barcode.Contains("DSP"))
            {
                hasDSPPassed = TestAndUpdateBarcode(barcode, Core.Tasks.BarcodeScanComponentsTask.BarcodeTypes.dsp, dspText, dspCheckState);
            }
            else
            {
                // Shows the text as typed, not upper-cased; no pass flag changes.
                labelErr.Text = txtBarcode.Text +  " is not a valid barcode.";
            }

            txtBarcode.Text = "";
           
            this.Refresh();

            // Flags of components that aren't required were already set true by
            // UpdateDisplayState, so only the required ones decide; this check runs only after a
            // scan.
            if (hasC1Passed && hasC2Passed && hasC3Passed && hasDSPPassed)
            {
                task.CheckBarcodeProcessCompleted();
            }

        }

        



        /// <summary>
        /// Tells the host which task type this panel serves.
        /// </summary>
        public Type OwnedTaskType {
            get {
                return typeof(Core.Tasks.BarcodeScanComponentsTask);
            }
        }

        /// <summary>
        /// Get or set the task for this panel.
        /// </summary>
        public Core.Tasks.ITask Task {
            get {
                return this.task;
            }
            set {
                // Unhooks the previous task first so its events no longer reach this panel.
                if (this.task != null) {
                    this.task.Starting -= OnStart;
                    this.task.Completing -= OnComplete;
                }

                this.task = value as Core.Tasks.BarcodeScanComponentsTask;

                this.task.Starting += OnStart;
                this.task.Completing += OnComplete;

                // Set check requirements
                c1CheckRequired = task.c1CheckRequired;
                c2CheckRequired = task.c2CheckRequired;
                c3CheckRequired = task.c3CheckRequired;
                dspCheckRequired = task.dspCheckRequired;

                // Layout and visibility depend on the flags just copied, so they must run after
                // them; UpdateDisplayState also rebuilds the pass flags from the current label
                // text.
                SetUIElementPosition();
                UpdateDisplayState();
            }
        }

        /// <summary>
        /// Perform any presentation tasks necessary when the linked task starts.
        /// This method should return promptly, especially if run by the
        /// presentation (GUI) thread.
        /// </summary>
        private void OnStart(Core.Tasks.ITask sender, Core.Tasks.TaskEventArgs args) {
            // Clear marshals to the UI thread itself as well; resetting rows and flags here
            // readies the panel for the new run.
            this.InvokeIfRequired(() => {
                // Reset fields
                Clear();
            });
        }

        /// <summary>
        /// Perform any presentation tasks necessary when the linked task
        /// completes.
        /// </summary>
        private void OnComplete(Core.Tasks.ITask sender, Core.Tasks.TaskEventArgs args) {
            this.InvokeIfRequired(() => {
                // Completion only hides the panel; the rows keep their text until the next start
                // clears them.
                this.Hide();
            });
        }

        public void Close()
        {
        }

      
        

        private void SetUIElementPosition()
        {
            // The cast applies to the font size before multiplying, so 8.25 pt gives 8 * 20 = 160
            // pixels. For an 800 x 400 panel, mx = 400 and my = 50: the prompt and input are
            // centred on x = 200, a quarter of the width, and the component rows begin at x = 400.
            int textBoxWidth = (int)txtBarcode.Font.Size * 20;
            int elemHeight = txtBarcode.Height;
            int mx = this.Size.Width / 2;
            int my = this.Size.Height / 8;

            int spacing = 10;

            label.Location = new Point(mx/2 - label.Size.Width / 2, my);
            txtBarcode.Width = textBoxWidth;
            txtBarcode.Location = new Point( mx/2 - txtBarcode.Size.Width / 2, label.Bottom);
            enterButton.Location = new Point(txtBarcode.Right + spacing , txtBarcode.Top - 1);

            // Spans from the input's left edge to spacing short of the midline, where the
            // component rows begin.
            labelErr.Width = mx - txtBarcode.Left - spacing;
            labelErr.Location = new Point(txtBarcode.Left, txtBarcode.Bottom + spacing);
        
            // Rows start level with the input. Each shown row moves the next one down by the input
            // height plus spacing, so components that aren't required leave no gap.
            Point displayPosition = new Point(this.Size.Width - mx, txtBarcode.Top);

            // Update C1 Position
            if (c1CheckRequired)
            {
                c1Label.Location = displayPosition;
                c1Text.Width = textBoxWidth;
                c1Text.Location = new Point(c1Label.Right, c1Label.Top);
                c1CheckState.Location = new Point(c1Text.Right, c1Label.Top);
                displayPosition.Y += elemHeight + spacing;

            }

            // Update C2 Position
            if (c2CheckRequired)
            {
                c2Label.Location = displayPosition;
                c2Text.Width = textBoxWidth;
                c2Text.Location = new Point(c2Label.Right, c2Label.Top);
                c2CheckState.Location = new Point(c2Text.Right, c2Label.Top);
                displayPosition.Y += elemHeight+ spacing;

            }

            // Update C3 Position
            if (c3CheckRequired)
            {
                c3Label.Location = displayPosition;
                c3Text.Width = textBoxWidth;
                c3Text.Location = new Point(c3Label.Right, c3Label.Top);
                c3CheckState.Location = new Point(c3Text.Right, c3Label.Top);
                displayPosition.Y += elemHeight+ spacing;

            }

            // Update DSP Position
            if (dspCheckRequired)
            {
                dspLabel.Location = displayPosition;
                dspText.Width = textBoxWidth;
                dspText.Location = new Point(dspLabel.Right, dspLabel.Top);
                dspCheckState.Location = new Point(dspText.Right, dspLabel.Top);
            }

        }

        /// <summary>
        /// Rebuilds the four pass flags from the required flags and the state labels and shows only
        /// the required rows. It then gives the input focus so the next scan lands there.
        /// </summary>
        private void UpdateDisplayState()
        {
            if (c1CheckRequired)
            {
                // A required component counts as passed only while its label reads PASS; one that
                // isn't required counts as passed so it never holds up completion.
                hasC1Passed = c1CheckState.Text == "PASS";
                c1Label.Show();
                c1Text.Show();
                c1CheckState.Show();
            }
            else
            {
                hasC1Passed = true;
                c1Label.Hide();
                c1Text.Hide();
                c1CheckState.Hide();
            }

            if (c2CheckRequired)
            {
                hasC2Passed = c2CheckState.Text == "PASS";
                c2Label.Show();
                c2Text.Show();
                c2CheckState.Show();
            }
            else
            {
                hasC2Passed = true;
                c2Label.Hide();
                c2Text.Hide();
                c2CheckState.Hide();
            }

            if (c3CheckRequired)
            {
                hasC3Passed = c3CheckState.Text == "PASS";
                c3Label.Show();
                c3Text.Show();
                c3CheckState.Show();
            }
            else
            {
                hasC3Passed = true;
                c3Label.Hide();
                c3Text.Hide();
                c3CheckState.Hide();
            }

            if (dspCheckRequired)
            {
                hasDSPPassed = dspCheckState.Text == "PASS";
                dspLabel.Show();
                dspText.Show();
                dspCheckState.Show();
            }
            else
            {
                hasDSPPassed = true;
                dspLabel.Hide();
                dspText.Hide();
                dspCheckState.Hide();
            }

            // Set the focus to the barcode input field again
            this.ActiveControl = txtBarcode;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Positions are derived from the panel size, so they are recomputed on every resize.
            SetUIElementPosition();
            UpdateDisplayState();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Puts focus back on the input each time the panel becomes visible.
            UpdateDisplayState();
        }

        /// <summary>
        /// Takes no keys itself; scans arrive through the text box's KeyPress.
        /// </summary>
        public Boolean HandleOnKeyUp(KeyEventArgs e)
        {
            return false;
        }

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
