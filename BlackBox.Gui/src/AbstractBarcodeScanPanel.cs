/*
 * Shows a barcode scan screen whose text box collects a scanned code, and subclasses send that
 * code to their own task type on Enter or Continue. Assigning Task subscribes the panel to that
 * task's start, update and completion events. Starting clears the box and error, a Progress update
 * with state "ResetBarcode" shows an error and clears the box, and completion hides the panel.
 * Each handler changes controls through InvokeIfRequired.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using BlackBox.Core.Tasks;

using Durian;

namespace BlackBox.Gui
{
    /// <summary>
    /// Base for scan panels, where each subclass supplies OwnedTaskType and decides in
    /// OnContinueClick which task method receives the scanned text.
    /// </summary>
    internal abstract class AbstractBarcodeScanPanel : AbstractPanel, Ui
    {
        /// <summary>
        /// The currently assigned task, which subclasses cast to their own task type when Continue
        /// is pressed.
        /// </summary>
        protected ITask task;
        protected TextBox tbBarcode;
        private Label label;
        private Label labelErr;
        private Button btnContinue;

        public abstract Type OwnedTaskType { get; }

        // Description: Barcode scan screen used w/ LoadSettingsFromFileTask
        public AbstractBarcodeScanPanel()
        {
            tbBarcode = new TextBox();
            // Enter in the text box acts like Continue, so a scanner that ends its input with
            // Enter submits the code with no click.
            tbBarcode.KeyPress += new KeyPressEventHandler(tbBarcode_KeyPress);

            label = new Label();
            label.AutoSize = true;
            label.Text = "Scan Barcode";

            labelErr = new Label();
            labelErr.Text = "";
            labelErr.ForeColor = Color.Red;

            btnContinue = new Button();
            btnContinue.Text = "Continue";
            btnContinue.Click += new EventHandler(OnContinueClick);

            this.Controls.Add(tbBarcode);
            this.Controls.Add(label);
            this.Controls.Add(labelErr);
            this.Controls.Add(btnContinue);
            this.Dock = DockStyle.Fill;
        }

        public AbstractBarcodeScanPanel(string labelText) : this()
        {
            label.Text = labelText;
        }

        private void tbBarcode_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
            {
                // EventArgs is null on this path, so overrides of OnContinueClick must not read e.
                OnContinueClick(sender, null);
            }
        }

        protected abstract void OnContinueClick(object sender, EventArgs e);

        public ITask Task
        {
            get { return task; }
            set
            {
                // The previous task's handlers are removed first, so a panel reused for a new task
                // no longer reacts to the old one and never gets the same event twice.
                if (task != null)
                {
                    task.Starting -= OnStart;
                    task.Completing -= OnComplete;
                    task.Update -= OnUpdate;
                }

                task = value;
                task.Starting += OnStart;
                task.Completing += OnComplete;
                task.Update += OnUpdate;
            }
        }

        protected void OnStart(ITask sender, TaskEventArgs args)
        {
            Action action = new Action(() =>
            {
                labelErr.Text = "";
                tbBarcode.Text = "";
            });
            this.InvokeIfRequired(action);
        }

        protected void OnComplete(ITask sender, TaskEventArgs args)
        {
            Action action = new Action(() =>
            {
                this.Hide();
            });
            this.InvokeIfRequired(action);
        }

        protected void OnUpdate(ITask sender, TaskUpdateType type, TaskUpdateEventArgs args)
        {
            Action action = new Action(() =>
            {
                if (type == TaskUpdateType.Progress)
                {
                    ProgressUpdateArgs progressUpdateArgs = args as ProgressUpdateArgs;

                    // ResetBarcode asks for a rescan: the error shows and the box is emptied for
                    // the next scan.
                    if (progressUpdateArgs.State == "ResetBarcode")
                    {
                        labelErr.Text = "Invalid barcode value";
                        tbBarcode.Text = "";
                    }
                }
            });
            this.InvokeIfRequired(action);
        }

        public void Close()
        { }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Controls are centred horizontally and placed from the bottom edge, so for a panel
            // 900 high the label sits at y=200, the text box at 250 and the button at 300.
            label.Location = new Point(this.Size.Width / 2 - label.Size.Width / 2, this.Size.Height - 700);
            tbBarcode.Location = new Point(this.Size.Width / 2 - tbBarcode.Size.Width / 2, this.Size.Height - 650);
            // The error text sits 20 pixels right of the text box and 3 pixels lower, so it lines
            // up with the box's text.
            labelErr.Location = new Point(tbBarcode.Right + 20, tbBarcode.Top + 3);
            btnContinue.Location = new Point(this.Size.Width / 2 - btnContinue.Size.Width / 2, this.Size.Height - 600);
            // Focus goes back to the text box after every resize and visibility change, so scanner
            // keystrokes land in it.
            this.ActiveControl = tbBarcode;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            this.ActiveControl = tbBarcode;
        }

        /// <summary>
        /// Returns false for every key.
        /// </summary>
        public bool HandleOnKeyUp(KeyEventArgs e) { return false; }

        #region Ui
        void Ui.Show() { this.Show(); }
        void Ui.Hide() { this.Hide(); }
        #endregion
    }

    internal class GeneralBarcodeScanPanel : AbstractBarcodeScanPanel
    {
        /// <summary>
        /// Hands the raw text box contents to the task, which is cast as GeneralBarcodeScanTask.
        /// </summary>
        protected override void OnContinueClick(object sender, EventArgs e)
        {
            (task as GeneralBarcodeScanTask).RecordBarcode(tbBarcode.Text);
        }

        public override Type OwnedTaskType
        {
            get { return typeof(GeneralBarcodeScanTask); }
        }
    }

    internal class LoadSettingsFromFilePanel : AbstractBarcodeScanPanel
    {
        /// <summary>
        /// Same screen as the base, but the prompt reads "Scan DSP Barcode".
        /// </summary>
        public LoadSettingsFromFilePanel() : base("Scan DSP Barcode")
        { }

        protected override void OnContinueClick(object sender, EventArgs e)
        {
            (task as LoadSettingsFromFileTask).LoadSettingsWithBarcode(tbBarcode.Text);
        }

        public override Type OwnedTaskType
        {
            get { return typeof(LoadSettingsFromFileTask); }
        }
    }
}
