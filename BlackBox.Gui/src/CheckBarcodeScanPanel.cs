/*
 * Walks an operator through scanning barcodes in a fixed order (on glass, DSP, then camera
 * barcodes C1 to C4), checks each one with the bound CheckBarcodeTask and shows PASS or FAIL
 * beside it. The Task setter copies from the task which rows are checked. UpdateDisplayState then
 * shows those rows and marks every unchecked row as already passed, so the scan sequence skips it.
 * Each Enter key or button click tests the scan against the first row not yet passed, and once all
 * six pass flags are true the task is told the process is complete. The task's Starting event
 * clears the rows, and Completing hides the panel.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using BlackBox.Core.Tasks;

namespace BlackBox.Gui
{
    /// <summary>
    /// Implements Ui so a host can find it by OwnedTaskType, bind its task and show or hide it.
    /// </summary>
    internal class CheckBarcodeScanPanel : AbstractPanel, Ui
    {
        private CheckBarcodeTask task;
        private TextBox txtBarcode;
        private Label label;
        private Label labelErr;
        private Button btnEnter;
        private Label labelOnGlass;
        private Label labelDSP;
        private Label labelC1;
        private Label labelC2;
        private Label labelC3;
        private Label labelC4;
        private TextBox txtOnGlass;
        private TextBox txtDSP;
        private TextBox txtC1;
        private TextBox txtC2;
        private TextBox txtC3;
        private TextBox txtC4;
        private Label labelOnGlassCheckState;
        private Label labelDSPCheckState;
        private Label labelC1CheckState;
        private Label labelC2CheckState;
        private Label labelC3CheckState;
        private Label labelC4CheckState;
        /// <summary>
        /// One flag per row: true means the row passed or is not checked. UpdateDisplayState
        /// rebuilds these flags from the PASS label texts, so a passed row stays passed across
        /// resizes and visibility changes.
        /// </summary>
        private bool  bIsOnGlassPass;
        private bool  bIsDSPBarcodePass;
        private bool  bIsC1BarcodePass;
        private bool  bIsC2BarcodePass;
        private bool  bIsC3BarcodePass;
        private bool  bIsC4BarcodePass;

        /// <summary>
        /// Camera count of the device, 2 until a task is set. It caps rows C3 and C4 even when the
        /// configured barcode count is higher.
        /// </summary>
        private uint  uiNumOfCameras;
        private bool bCheckOnGlassBarcode;
        private bool bCheckDSPBarcode;
        /// <summary>
        /// Number of camera barcode rows to check. For example, 3 on a 2-camera device still shows
        /// only C1 and C2.
        /// </summary>
        private uint uiNumOfCameraBarcode;
        public CheckBarcodeScanPanel()
        {
            uiNumOfCameras = 2;

            txtBarcode = new TextBox();
            txtBarcode.KeyPress += new KeyPressEventHandler(txtBarcode_KeyPress);

            label = new Label();
            label.Text = "Scan Barcode";

            labelErr = new Label();
            labelErr.ForeColor = System.Drawing.Color.Red;

            btnEnter = new Button();
            btnEnter.Text = "Enter";
            btnEnter.Click += new EventHandler(btnEnter_Click);

            labelOnGlass = new Label();
            labelOnGlass.Text = "On Glass Barcode";
            labelDSP = new Label();
            labelDSP.Text = "DSP Barcode";
            labelC1 = new Label();
            labelC1.Text = "C1 Barcode";
            labelC2 = new Label();
            labelC2.Text = "C2 Barcode";
            labelC3 = new Label();
            labelC3.Text = "C3 Barcode";
            labelC4 = new Label();
            labelC4.Text = "C4 Barcode";

            txtOnGlass = new TextBox();
            txtOnGlass.ReadOnly = true;
            txtDSP = new TextBox();
            txtDSP.ReadOnly = true;
            txtC1 = new TextBox();
            txtC1.ReadOnly = true;
            txtC2 = new TextBox();
            txtC2.ReadOnly = true;
            txtC3 = new TextBox();
            txtC3.ReadOnly = true;
            txtC4 = new TextBox();
            txtC4.ReadOnly = true;

            labelOnGlassCheckState = new Label();
            labelDSPCheckState = new Label();
            labelC1CheckState = new Label();
            labelC2CheckState = new Label();
            labelC3CheckState = new Label();
            labelC4CheckState = new Label();

            this.Controls.Add(txtBarcode);
            this.Controls.Add(label);
            this.Controls.Add(labelErr);
            this.Controls.Add(btnEnter);
            this.Controls.Add(labelOnGlass);
            this.Controls.Add(labelDSP);
            this.Controls.Add(labelC1);
            this.Controls.Add(labelC2);
            this.Controls.Add(labelC3);
            this.Controls.Add(labelC4);
            this.Controls.Add(txtOnGlass);
            this.Controls.Add(txtDSP);
            this.Controls.Add(txtC1);
            this.Controls.Add(txtC2);
            this.Controls.Add(txtC3);
            this.Controls.Add(txtC4);
            this.Controls.Add(labelOnGlassCheckState);
            this.Controls.Add(labelDSPCheckState);
            this.Controls.Add(labelC1CheckState);
            this.Controls.Add(labelC2CheckState);
            this.Controls.Add(labelC3CheckState);
            this.Controls.Add(labelC4CheckState);

            // Config Xml Control
            {
                // Until a task is bound, only the camera rows are checked, using the default
                // camera count of 2.
                bCheckOnGlassBarcode = false;
                bCheckDSPBarcode     = false;
                uiNumOfCameraBarcode = uiNumOfCameras;
            }

            this.Dock = DockStyle.Fill;
        }

        private void txtBarcode_KeyPress(object sender, KeyPressEventArgs e)
        {
            // A scanner ends its input with a carriage return, which reuses the button handler;
            // the null event args are never read there.
            if (e.KeyChar == '\r')
            {
                // same as clicking the Enter button
                this.btnEnter_Click(sender, null);
            }
        }

        /// <summary>
        /// Empties every row and the error text, then lets UpdateDisplayState recompute the flags
        /// from the now empty labels. Every checked row becomes not passed, while unchecked rows
        /// stay passed.
        /// </summary>
        private void Clear()
        {
            this.InvokeIfRequired(() =>
            {
                labelOnGlassCheckState.Text = "";
                labelDSPCheckState.Text  = "";
                labelC1CheckState.Text = "";
                labelC2CheckState.Text = "";
                labelC3CheckState.Text = "";
                labelC4CheckState.Text = "";
                labelErr.Text = "";

                txtOnGlass.Text = "";
                txtDSP.Text  = "";
                txtC1.Text  = "";
                txtC2.Text  = "";
                txtC3.Text  = "";
                txtC4.Text  = "";

                UpdateDisplayState();
            });
        }

        private void btnEnter_Click(object sender, EventArgs e)
        {
            labelErr.Text = string.Empty;
            // Upper-cased before it is checked and shown, so "ab12" is tested and displayed as
            // "AB12".
            string barcode = txtBarcode.Text.ToUpper();

            // Each scan is checked as the first barcode still to pass: on glass, DSP, then C1 to C4
            bool bValid = true;
            if (!bIsOnGlassPass)
            {
                // The chained assignment stores the result both as the row's pass flag and as
                // bValid. A failing scan leaves the flag false, so the next scan retries the same
                // row.
                bValid = bIsOnGlassPass = TestAndUpdateBarcode(barcode, "OnGlass", txtOnGlass, labelOnGlassCheckState);
            }
            else if (!bIsDSPBarcodePass)
            {
                bValid = bIsDSPBarcodePass = TestAndUpdateBarcode(barcode, "DSP", txtDSP, labelDSPCheckState);
            }
            else if (!bIsC1BarcodePass)
            {
                bValid = bIsC1BarcodePass = TestAndUpdateBarcode(barcode, "C1", txtC1, labelC1CheckState);
            }
            else if (!bIsC2BarcodePass)
            {
                bValid = bIsC2BarcodePass = TestAndUpdateBarcode(barcode, "C2", txtC2, labelC2CheckState);
            }
            else if (!bIsC3BarcodePass)
            {
                bValid = bIsC3BarcodePass = TestAndUpdateBarcode(barcode, "C3", txtC3, labelC3CheckState);
            }
            else if (!bIsC4BarcodePass)
            {
                bValid = bIsC4BarcodePass = TestAndUpdateBarcode(barcode, "C4", txtC4, labelC4CheckState);
            }
            // bValid stays true when every row had already passed, so a scan after completion
            // shows no error.
            if (!bValid)
            {
                labelErr.Text = barcode + " is not a valid barcode value";
            }

            // Clears the box for the next scan, and Refresh repaints so the PASS or FAIL text is
            // drawn before the completion call.
            txtBarcode.Text = "";
            this.Refresh();
            // Unchecked rows count as passed here through UpdateDisplayState. This call is made
            // again on every later Enter while all six flags stay true.
            if (bIsOnGlassPass && bIsDSPBarcodePass && bIsC1BarcodePass && bIsC2BarcodePass && bIsC3BarcodePass && bIsC4BarcodePass)
            {
                task.CheckBarcodeProcessCompleted(true);
            }
            
        }

        /// <summary>
        /// Puts the scan in the row's box whatever the outcome and asks the task whether it is
        /// valid for the row's type name. It then writes a green PASS or a red FAIL, and that label
        /// text is what UpdateDisplayState later reads back as the row's flag.
        /// </summary>
        private bool TestAndUpdateBarcode(string strBarcode, string strType, TextBox tbBarcodeDisplay, Label labelTestState)
        {
            tbBarcodeDisplay.Text = strBarcode;

            if (task.IsBarcodeValid(strBarcode, strType))
            {
                labelTestState.Text = "PASS";
                labelTestState.ForeColor = System.Drawing.Color.Green;

                return true;
            }
            else
            {
                labelTestState.Text = "FAIL";
                labelTestState.ForeColor = System.Drawing.Color.Red;
                return false;
            }
        }

        /// <summary>
        /// Tells the host which task type this panel is shown for.
        /// </summary>
        public Type OwnedTaskType
        {
            get { return typeof(CheckBarcodeTask); }
        }

        public ITask Task
        {
            get { return task; }
            // Moves the Starting and Completing handlers from the previous task to the new one, so
            // a replaced task no longer drives this panel. It then loads the device's camera count
            // and the task's check settings.
            set
            {
                if ( task != null )
                {
                    task.Starting -= OnStart;
                    task.Completing -= OnComplete;

                }
                task = value as CheckBarcodeTask;
                task.Starting += OnStart;
                task.Completing += OnComplete;

                uiNumOfCameras = this.task.Device.NumCameras;
                // Configurable
                {
                    bCheckOnGlassBarcode = task.bCheckOnGlassBarcode;
                    bCheckDSPBarcode     = task.bCheckDSPBarcode;
                    uiNumOfCameraBarcode = task.uiNumOfCameraBarcode;
                }

                // Recomputes rows and flags for the new settings; labels still reading PASS from
                // earlier scans keep counting as passed until Starting clears them.
                UpdateDisplayState();
            }
        }

        private void OnStart(ITask sender, TaskEventArgs args)
        {
            // Task events go through InvokeIfRequired so the controls are changed on their own
            // thread.
            this.InvokeIfRequired(() =>
            {
                // clear the form and update interface text
                Clear();
                labelErr.Text = "";
            });
        }

        /// <summary>
        /// Hiding the panel is the only reaction to completion; the row contents stay until the
        /// next Starting event.
        /// </summary>
        private void OnComplete(ITask sender, TaskEventArgs args)
        {
            this.InvokeIfRequired(() =>
            {
                this.Hide();
            });
        }

        public void Close( )
        {
        }

        /// <summary>
        /// Splits the panel into halves. The label, scan box, Enter button and error text are
        /// centred at a quarter of the width in the left half, and the six rows stack in the right
        /// half, starting an eighth of the height down. For example, on an 800x600 panel iWidth is
        /// 400 and the top margin is 75, so the scan box is centred on x=200 and the rows start at
        /// x=400.
        /// </summary>
        private void SetUIElementPosition()
        {
            int iWidth = this.Size.Width / 2;
            int iTopMargin = this.Size.Height / 8;
            int iXMargin = 10;

            label.Location = new Point(iWidth/2 - label.Size.Width/2, iTopMargin);
            txtBarcode.Location = new Point(iWidth/2 - txtBarcode.Size.Width/2, label.Bottom);
            btnEnter.Location = new Point(txtBarcode.Right + iXMargin, txtBarcode.Top-1);
            // The error label runs from the scan box's left edge to 10 pixels short of the
            // half-width line.
            labelErr.Width = iWidth -  txtBarcode.Left - iXMargin;
            labelErr.Location = new Point(txtBarcode.Left, txtBarcode.Bottom + iXMargin);

             //Barcode
            int iRightPos = this.Size.Width - iWidth;
            labelOnGlass.Location = new Point(iRightPos, iTopMargin);
            txtOnGlass.Location = new Point(labelOnGlass.Right, iTopMargin);
            labelOnGlassCheckState.Location = new Point(txtOnGlass.Right + iXMargin, iTopMargin);

            // Each row sits 10 pixels below the previous label. Rows are placed whether or not
            // they are shown, so hidden rows leave gaps instead of pulling later rows up.
            labelDSP.Location = new Point(iRightPos, labelOnGlass.Bottom + iXMargin);
            txtDSP.Location = new Point(labelDSP.Right, labelOnGlass.Bottom + iXMargin);
            labelDSPCheckState.Location = new Point(txtDSP.Right + iXMargin, labelOnGlass.Bottom + iXMargin);

            labelC1.Location = new Point(iRightPos, labelDSP.Bottom + iXMargin);
            txtC1.Location = new Point(labelC1.Right, labelDSP.Bottom + iXMargin);
            labelC1CheckState.Location = new Point(txtC1.Right + iXMargin, labelDSP.Bottom + iXMargin);

            labelC2.Location = new Point(iRightPos, labelC1.Bottom + iXMargin);
            txtC2.Location = new Point(labelC2.Right, labelC1.Bottom + iXMargin);
            labelC2CheckState.Location = new Point(txtC2.Right + iXMargin, labelC1.Bottom + iXMargin);

            labelC3.Location = new Point(iRightPos, labelC2.Bottom + iXMargin);
            txtC3.Location = new Point(labelC3.Right, labelC2.Bottom + iXMargin);
            labelC3CheckState.Location = new Point(txtC3.Right + iXMargin, labelC2.Bottom + iXMargin);

            labelC4.Location = new Point(iRightPos, labelC3.Bottom + iXMargin);
            txtC4.Location = new Point(labelC4.Right, labelC3.Bottom + iXMargin);
            labelC4CheckState.Location = new Point(txtC4.Right + iXMargin, labelC3.Bottom + iXMargin);
        }

        /// <summary>
        /// For each row, this either shows it and takes its pass flag from its label text, or hides
        /// it and marks it passed so btnEnter_Click skips it.
        /// </summary>
        private void UpdateDisplayState()
        {
            // New UI
            if (bCheckOnGlassBarcode)
            {
                this.bIsOnGlassPass = labelOnGlassCheckState.Text == "PASS";
                this.labelOnGlass.Show();
                this.txtOnGlass.Show();
                this.labelOnGlassCheckState.Show();
            }
            else
            {
                this.bIsOnGlassPass = true;
                this.labelOnGlass.Hide();
                this.txtOnGlass.Hide();
                this.labelOnGlassCheckState.Hide();
            }

            if (bCheckDSPBarcode)
            {
                this.bIsDSPBarcodePass = labelDSPCheckState.Text == "PASS";
                this.labelDSP.Show();
                this.txtDSP.Show();
                this.labelDSPCheckState.Show();
            }
            else
            {
                this.bIsDSPBarcodePass = true;
                this.labelDSP.Hide();
                this.txtDSP.Hide();
                this.labelDSPCheckState.Hide();
            }

            // Rows C1 and C2 depend only on the configured count, not on the device's camera
            // count.
            if (uiNumOfCameraBarcode >= 1)
            {
                this.bIsC1BarcodePass = labelC1CheckState.Text == "PASS";
                this.labelC1.Show();
                this.txtC1.Show();
                this.labelC1CheckState.Show();
            }
            else
            {
                this.bIsC1BarcodePass = true;
                this.labelC1.Hide();
                this.txtC1.Hide();
                this.labelC1CheckState.Hide();
            }

            if (uiNumOfCameraBarcode >= 2)
            {
                this.bIsC2BarcodePass = labelC2CheckState.Text == "PASS";
                this.labelC2.Show();
                this.txtC2.Show();
                this.labelC2CheckState.Show();
            }
            else
            {
                this.bIsC2BarcodePass = true;
                this.labelC2.Hide();
                this.txtC2.Hide();
                this.labelC2CheckState.Hide();
            }

            // Row C3 needs both the device camera count and the configured count to be at least 3.
            // With 4 configured on a 2-camera device, C3 and C4 are both hidden and count as
            // passed.
            if (uiNumOfCameras >= 3 && uiNumOfCameraBarcode >= 3)
            {
                this.bIsC3BarcodePass = labelC3CheckState.Text == "PASS";
                this.labelC3.Show();
                this.txtC3.Show();
                this.labelC3CheckState.Show();
            }
            else
            {
                this.bIsC3BarcodePass = true;
                this.labelC3.Hide();
                this.txtC3.Hide();
                this.labelC3CheckState.Hide();
            }

            if (uiNumOfCameras >= 4 && uiNumOfCameraBarcode >= 4)
            {
                this.bIsC4BarcodePass = labelC4CheckState.Text == "PASS";
                this.labelC4.Show();
                this.txtC4.Show();
                this.labelC4CheckState.Show();
            }
            else
            {
                this.bIsC4BarcodePass = true;
                this.labelC4.Hide();
                this.txtC4.Hide();
                this.labelC4CheckState.Hide();
            }
            // Returns focus to the scan box so the next scanner keystrokes land there.
            this.ActiveControl = this.txtBarcode;
        }

        /// <summary>
        /// A resize recomputes the layout from the new size, then reapplies row visibility and
        /// focus.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            SetUIElementPosition();
            UpdateDisplayState();
        }

        /// <summary>
        /// When the panel is shown, this reapplies row visibility and puts focus back on the scan
        /// box.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            UpdateDisplayState();
        }

        /// <summary>
        /// The panel never claims key-up events; scans arrive through the text box's KeyPress
        /// instead.
        /// </summary>
        public bool HandleOnKeyUp(KeyEventArgs e)
        {
            return false;
        }

        /// <summary>
        /// The explicit Ui members forward to the control's own Show and Hide.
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
