/*
 * Takes one DSP model barcode and hands it to a BarcodeScanModelTask, which decides whether it is
 * valid. The Enter key or the Continue button passes the raw text box contents to SetBarcode. The
 * task answers through events: a Progress update with state ResetPartBarcode shows an error and
 * empties the box, Starting clears the panel, and Completing hides it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using BlackBox.Core.Tasks;
using BlackBox.Utilities;

namespace BlackBox.Gui
{
    class BarcodeScanModelPanel : AbstractPanel, Ui
    {

        /// <summary>
        /// Controls are created here rather than at declaration, so they exist before the handlers
        /// and Controls.Add calls below.
        /// </summary>
        public BarcodeScanModelPanel() : base()
        {
            txtBarcode = new TextBox();
            txtBarcode.KeyPress += new KeyPressEventHandler(txtBarcode_KeyPress);

            label = new Label();
            label.Text = "Scan DSP Model";

            labelErr = new Label();
            labelErr.Text = "";
            labelErr.ForeColor = Color.Red;

            btnContinue = new Button();

            btnContinue.Text = "Continue";

            btnContinue.Click += new System.EventHandler(btnContinue_Click);

            this.Controls.Add(txtBarcode);
            this.Controls.Add(label);
            this.Controls.Add(labelErr);
            this.Controls.Add(btnContinue);
            this.Dock = DockStyle.Fill;
        }

        private void txtBarcode_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                btnContinue_Click(sender, null);
            }
        }

        private void btnContinue_Click(object sender, EventArgs e)
        {
            // Text is passed as typed, with no case change or trimming; empty input is sent too.
            task.SetBarcode(txtBarcode.Text);
        }
        
        #region TASK METHODS

        public Type OwnedTaskType { get { return typeof(BarcodeScanModelTask); } }
        /// <summary>
        /// Setting Task moves the Starting, Completing and Update subscriptions from any previous
        /// task to the new one.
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
                    task.Update -= OnUpdate;
                }

                task = value as BarcodeScanModelTask;

                task.Starting += OnStart;
                task.Completing += OnComplete;
                task.Update += OnUpdate;
            }
        }

        private void OnStart(ITask sender, TaskEventArgs args)
        {
            ControlExtensions.InvokeIfRequired(this, () =>
            {
                labelErr.Text = "";
                txtBarcode.Text = "";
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
        /// Only Progress updates are read; any other update type or state leaves the panel as it
        /// is. After ResetPartBarcode the box is emptied so the operator can rescan at once.
        /// </summary>
        private void OnUpdate(ITask sender, TaskUpdateType type, TaskUpdateEventArgs args)
        {
            ControlExtensions.InvokeIfRequired(this, () =>
            {
                if (type == TaskUpdateType.Progress)
                {
                    ProgressUpdateArgs myargs = args as ProgressUpdateArgs;

                    // parse the error
                    if (myargs.State == "ResetPartBarcode")
                    {
                        labelErr.Text = "Invalid barcode value";
                        txtBarcode.Text = "";
                    }
                }
            });
        }

        public void Close()
        {
        }

        #endregion

        #region UI METHODS

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Positions are measured up from the bottom edge, so on a 900-pixel-high panel the
            // label sits at y 200, the box at 250 and the button at 300; the error text sits 20
            // pixels right of the box.
            label.Location = new Point(this.Size.Width / 2 - label.Size.Width / 2, this.Size.Height - 700);
            txtBarcode.Location = new Point(this.Size.Width / 2 - txtBarcode.Size.Width / 2, this.Size.Height - 650);
            labelErr.Location = new Point(txtBarcode.Right + 20, txtBarcode.Top + 3);
            btnContinue.Location = new Point(this.Size.Width / 2 - btnContinue.Size.Width / 2, this.Size.Height - 600);
            ActiveControl = txtBarcode;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Focus returns to the scan box whenever visibility changes.
            ActiveControl = txtBarcode;
        }

        public bool HandleOnKeyUp(KeyEventArgs e)
        {
            return false;
        }

        #endregion

        #region FIELDS/PROPERTIES

        private BarcodeScanModelTask task;

        // VIEW

        // all miscellaneous componenets on the GUI (buttons, labels, etc.)
        private TextBox txtBarcode;
        private Label label;
        private Label labelErr;
        private Button btnContinue;

        #endregion

        void Ui.Show() { this.Show(); }

        void Ui.Hide() { this.Hide(); }
    }
}
