/*
 * Prompts for a station name chosen from a dropdown and hands the choice to the assigned task. The
 * controls stay hidden until Task is set. The setter then shows them, fills the list from the
 * task's StationNames and shows the panel. When the task is completing the panel hides itself.
 * Close detaches from the task and hides the button.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

using BlackBox.Core.Tasks;

using Durian;

namespace BlackBox.Gui
{
    /// <summary>Description: Screen to prompt user to select a station name</summary>
    public class SetSigmaSureInfoPanel : AbstractPanel, Ui
    {
        private SetSigmaSureInfoTask task;
        private Button btnContinue;
        private ComboBox cmbBox;
        private Label labelMsg;

        public SetSigmaSureInfoPanel()
        {
            btnContinue = new Button();
            btnContinue.Text = "Continue";
            btnContinue.Size = new Size(100, 30);
            btnContinue.Click += new EventHandler(btnContinue_Click);
            btnContinue.Visible = false;

            labelMsg = new Label();
            labelMsg.TextAlign = ContentAlignment.TopCenter;
            var labelMsgFont = labelMsg.Font;
            // Makes a copy of the label's font at twice the size with every other attribute kept,
            // for example 8.25pt becomes 16.5pt.
            labelMsg.Font = new Font(labelMsgFont.Name, labelMsgFont.Size*2, labelMsgFont.Style, labelMsgFont.Unit, labelMsgFont.GdiCharSet, labelMsgFont.GdiVerticalFont);
            labelMsg.Text = "Please select a station name from the dropdown list and press Continue";
            labelMsg.Visible = false;

            cmbBox = new ComboBox();
            cmbBox.Size = new Size(100, 30);
            // DropDownList lets the user pick only a listed station and not type one.
            cmbBox.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbBox.Visible = false;

            this.Controls.Add(labelMsg);
            this.Controls.Add(btnContinue);
            this.Controls.Add(cmbBox);
            this.Dock = DockStyle.Fill;
            // Called once here so the controls have positions before the first real resize.
            OnResize(null);
        }

        public Type OwnedTaskType
        {
            get { return typeof(SetSigmaSureInfoTask); }
        }

        public ITask Task
        {
            get { return task; }
            set
            {
                if (task != null)
                {
                    // Unsubscribing from the previous task keeps a reused panel from hiding itself
                    // on an old task's completion.
                    task.Completing -= OnComplete;
                }

                task = value as SetSigmaSureInfoTask;
                task.Completing += OnComplete;
                btnContinue.Visible = true;
                this.ActiveControl = btnContinue;
                labelMsg.Visible = true;
                cmbBox.Visible = true;

                // The list is cleared first so names from an earlier task do not stay next to the
                // new ones.
                cmbBox.Items.Clear();
                foreach (var item in task.StationNames)
                {
                    cmbBox.Items.Add(item);
                }

                this.Show();
            }
        }

        private void OnComplete(ITask sender, TaskEventArgs args)
        {
            Action action = new Action(() =>
            {
                this.Hide();
            });
            this.InvokeIfRequired(action);
        }

        public void Close()
        {
            // The button is hidden and the task reference dropped, so Continue cannot reach a task
            // after Close until a new task is assigned.
            btnContinue.Visible = false;
            if (task != null)
            {
                task.Completing -= OnComplete;
                task = null;
            }
        }

        private void btnContinue_Click(object sender, EventArgs e)
        {
            // An empty combo text means nothing was picked, and then the click does nothing.
            if (!string.IsNullOrEmpty(cmbBox.Text))
            {
                task.Continue(cmbBox.Text);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The message spans the full width, and the dropdown and button are centred below it.
            // For a panel 800 high and 1000 wide, the message is at y=100, the dropdown at x=450,
            // y=200 and the button at x=450, y=300.
            labelMsg.Location = new Point(0, this.Size.Height / 2 - 300);
            labelMsg.Width = this.Size.Width;
            labelMsg.Height = 50;
            cmbBox.Location = new Point(this.Size.Width / 2 - cmbBox.Size.Width / 2, this.Size.Height / 2 - 200);
            btnContinue.Location = new Point(this.Size.Width / 2 - btnContinue.Size.Width / 2, this.Size.Height / 2 - 100);
        }

        public bool HandleOnKeyUp(KeyEventArgs e) { return false; }

        #region Ui
        void Ui.Show() { this.Show(); }
        void Ui.Hide() { this.Hide(); }
        #endregion
    }
}
