/*
 * Shows a borderless result window whose full-size button is coloured and captioned from a test
 * verdict, with an optional message strip along the bottom. The caller sets the verdict and
 * message, may arm a countdown, and learns of dismissal through PassFailFormButtonClicked, which a
 * click and the timer's tick raise the same way. Key chords pressed anywhere on the form raise
 * separate events for showing a scope or a pixel map.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BlackBox.Core;
using BlackBox.Core.Tasks;

namespace BlackBox.Gui
{
    public class PassFailForm : Form
    {
        public EventHandler PassFailFormShowScope;
        public EventHandler PassFailFormShowPixelMap;
        public EventHandler PassFailFormButtonClicked;

        private IContainer components = null;
        private Button btnContinue;
        private Label lblMessage;

        private Timer timer = new Timer();

        public PassFailForm()
        {
            InitializeComponent();
            timer.Tick += new EventHandler(TimerEventProcessor);
        }

        /// <summary>
        /// A pass hides the message label; a fail leaves it as it was, so a message set earlier
        /// stays visible.
        /// </summary>
        public void SetPassState(bool pass)
        {
            if (pass)
            {
                btnContinue.BackColor = Color.Green;
                btnContinue.Text = LanguageManager.Instance.GetText("ResultPass");
                lblMessage.Visible = false;
            }
            else
            {
                btnContinue.BackColor = Color.Red;
                btnContinue.Text = LanguageManager.Instance.GetText("ResultFail");
            }
        }

        /// <summary>
        /// PASSED_BIN2 gets its own orange look, PASSED and FAILED reuse the bool overload, and any
        /// other value throws.
        /// </summary>
        public void SetPassState(TaskResult result)
        {
            switch (result)
            {
                case TaskResult.PASSED_BIN2:
                    btnContinue.BackColor = Color.Orange;
                    btnContinue.Text = LanguageManager.Instance.GetText("ResultPassBin2");
                    lblMessage.Visible = false;
                    break;

                case TaskResult.PASSED:
                    SetPassState(true);
                    break;

                case TaskResult.FAILED:
                    SetPassState(false);
                    break;

                default:
                    throw new ArgumentOutOfRangeException("result");
            }
        }

        private void btnContinue_Click(object sender, EventArgs e)
        {
            // A click before the timer ends it, so the verdict is answered once.
            timer.Stop();
            // The form is closed before the event is raised, so handlers run after it is gone.
            this.Close();
            if (PassFailFormButtonClicked != null)
            {
                PassFailFormButtonClicked(sender, e);
            }
        }

        public new void Show()
        {
            base.Show();
        }

        public void SetMessage(string p)
        {
            if (p != null)
            {
                lblMessage.Text = p;
                lblMessage.Visible = true;
            }
            else
            {
                lblMessage.Visible = false;
            }
        }

        /// <summary>
        /// The interval is in milliseconds and the first tick closes the form; Windows Forms timers
        /// throw for an interval below 1.
        /// </summary>
        public void SetTimer(int duetime)
        {
            timer.Interval = duetime;
            timer.Start();
        }

        private void TimerEventProcessor(Object sender, EventArgs args)
        {
            // Closing by itself answers the verdict as the button does.
            btnContinue_Click(sender, args);
        }
            
        private void PassFailForm_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview sends keys here before the button gets them. Ctrl+Shift with any key
            // raises the scope event, Ctrl+P the pixel-map event, and Ctrl+Shift+P both.
            if (e.Control && e.Shift && PassFailFormShowScope != null)
            {
                PassFailFormShowScope.Invoke(sender, e);
            }

            if (e.Control && e.KeyCode == Keys.P && PassFailFormShowPixelMap != null)
            {
                PassFailFormShowPixelMap.Invoke(sender, e);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btnContinue = new Button();
            this.lblMessage = new Label();
            this.SuspendLayout();
            // 
            // btnContinue
            // 
            this.btnContinue.Dock = DockStyle.Fill;
            this.btnContinue.Font = new Font("Microsoft Sans Serif", 15.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnContinue.Location = new Point(0, 0);
            this.btnContinue.Name = "btnContinue";
            this.btnContinue.Size = new Size(284, 257);
            this.btnContinue.TabIndex = 0;
            this.btnContinue.Text = "Continue";
            this.btnContinue.UseVisualStyleBackColor = true;
            this.btnContinue.Click += new EventHandler(this.btnContinue_Click);
            // 
            // lblMessage
            // 
            this.lblMessage.BorderStyle = BorderStyle.FixedSingle;
            this.lblMessage.Dock = DockStyle.Bottom;
            this.lblMessage.Location = new Point(0, 245);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(284, 70);
            this.lblMessage.TabIndex = 1;
            this.lblMessage.Text = "Message";
            this.lblMessage.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // PassFailForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(284, 315);
            this.Controls.Add(this.btnContinue);
            this.Controls.Add(this.lblMessage);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "PassFailForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "PassFailForm";
            this.KeyPreview = true;
            this.KeyDown += new KeyEventHandler(this.PassFailForm_KeyDown);
            this.ResumeLayout(false);
        }
    }
}
