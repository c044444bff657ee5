/*
 * Gives a BarcodeScanTask a WinForms screen where the user types or scans a barcode. The text goes
 * to the task when Continue is clicked or Enter is pressed. Assigning Task moves the Starting,
 * Completing and Update subscriptions from any previous task to the new one. Those events clear
 * the fields when a run starts, hide the panel on completion, and show an error when the task asks
 * for the barcode to be re-entered. Every handler marshals its work to the UI thread with
 * InvokeIfRequired, because the task may raise events from another thread.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using BlackBox.Core;
using BlackBox.Core.Tasks;

using Durian;

namespace BlackBox.Gui
{
    internal class BarcodeScanPanel : AbstractPanel, Ui
    {
        BarcodeScanTask task;
        private TextBox txtBarcode;
        private Label label;
        private Label labelErr;
        private Button btnContinue;
       
        public BarcodeScanPanel()
        {
            this.txtBarcode = new TextBox();
            this.txtBarcode.KeyPress += txtBarcode_KeyPress;
            this.label = new Label();
            this.label.Text = "Scan Barcode";
            this.labelErr = new Label();
            this.labelErr.Text = "";
            this.labelErr.ForeColor = System.Drawing.Color.Red;
            this.btnContinue = new Button();
            this.btnContinue.Text = "Continue";
            this.btnContinue.Click += btnContinue_Click;

            this.Controls.Add(this.txtBarcode);
            this.Controls.Add(this.label);
            this.Controls.Add(this.labelErr);
            this.Controls.Add(this.btnContinue);

            this.Dock = System.Windows.Forms.DockStyle.Fill;
           

        }

        /// <summary>
        /// Enter in the text box acts like the Continue button. The handler is called directly with
        /// null EventArgs, which it never reads.
        /// </summary>
        private void txtBarcode_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
            {
               btnContinue_Click(sender, null);
            }
        }

        private void btnContinue_Click(object sender, EventArgs e)
        {
            // Task must have been assigned before the user continues, because the text is passed
            // to it without a null check.
            task.SetBarcode(txtBarcode.Text);
        }

        #region Ui Members


        public Type OwnedTaskType
        {
            get { return typeof (BarcodeScanTask); }
        }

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
                // The assigned value must be a BarcodeScanTask. The cast yields null for any other
                // type, and the new handlers are then attached to that result without a check.
                task = value as BarcodeScanTask;
                task.Starting += OnStart;
                task.Completing += OnComplete;
                task.Update += OnUpdate;
            }
        }

        private void OnStart(ITask sender, TaskEventArgs args)
        {
            this.InvokeIfRequired(() =>
            {
                this.labelErr.Text = "";
                this.txtBarcode.Text = "";
            });
        }
        private void OnComplete(ITask sender, TaskEventArgs args)
        {

            this.InvokeIfRequired(() => this.Hide());
        }

        private void OnUpdate(ITask sender, TaskUpdateType type, TaskUpdateEventArgs args)
        {
            this.InvokeIfRequired(() =>
                                      {
                                          // Only progress updates whose State is "ResetBarcode"
                                          // change the panel: they show the error and empty the
                                          // box for a fresh scan. All other updates are ignored.
                                          if (type == TaskUpdateType.Progress)
                                          {
                                              ProgressUpdateArgs progress = args as ProgressUpdateArgs;
                                              if (
                                                  progress.State == "ResetBarcode")
                                              {
                                                  labelErr.Text = "Invalid barcode value";
                                                  txtBarcode.Text = "";
                                              }
                                          }


                                      }
                );
        }

        public void Close()
        {
             
        }

        #endregion

        /// <summary>
        /// Controls are placed in a column centred horizontally and measured upward from the bottom
        /// edge: the label sits 700 pixels above it, the text box 650 and the button 600. The error
        /// label goes 20 pixels right of the text box.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            label.Location = new Point(this.Size.Width / 2 - label.Size.Width / 2, this.Size.Height-700);
            txtBarcode.Location = new Point(this.Size.Width / 2 - txtBarcode.Size.Width / 2, this.Size.Height- 650);
            labelErr.Location = new Point(txtBarcode.Right+ 20, txtBarcode.Top + 3);
            btnContinue.Location = new Point(this.Size.Width / 2 - btnContinue.Size.Width / 2, this.Size.Height- 600);

            // Focus is put back on the text box after every resize and visibility change, so typed
            // or scanned input lands there without a click.
            ActiveControl = txtBarcode;
        }


        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            ActiveControl = txtBarcode;
        }

        /// <summary>
        /// Always reports false and does nothing else with the key event.
        /// </summary>
        public bool HandleOnKeyUp(KeyEventArgs e)
        {
            return false;
        }

        /// <summary>
        /// Explicit Ui implementations forward to the control's own Show and Hide.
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
