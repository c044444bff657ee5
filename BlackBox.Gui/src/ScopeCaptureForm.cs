/*
 * Runs a dialog that records touch-screen scope captures from one device to a file that the
 * operator chooses. Start picks one of three modes from the two numeric inputs: by count, by time,
 * or until Stop. The timed mode and the wait-for-Stop mode register the ScopeData delegate with
 * TouchScreenInterop and later remove the same instance. Every path ends in ClearControls, which
 * empties the file path and both inputs and restores the idle button state. ClearControls can also
 * run on a timer thread.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Durian.Interop.TouchScreen;
using System.Timers;

namespace BlackBox.Gui
{
    /// <summary>
    /// Immutable pixel and amplitude pair, exposed through read-only properties.
    /// </summary>
    public class CScopeEventArgs : EventArgs
    {
        private Int32 pixel;
        private Int32 amplitude;

        public CScopeEventArgs(Int32 pixel, Int32 amplitude)
        {
            this.pixel = pixel;
            this.amplitude = amplitude;
        }

        public Int32 Pixel
        {
            get { return pixel; }
        }

        public Int32 Amplitude
        {
            get { return amplitude; }
        }
    }

    public class ScopeCaptureForm : Form
    {
        private String captureScopeFile;
        private UInt32 deviceId;
        /// <summary>
        /// Holds the combined delegate passed to the add and remove callback calls, so removal gets
        /// the same instance that was registered.
        /// </summary>
        private ScopeDataCallback ScopeData;
        /// <summary>
        /// True only during a wait-for-Stop capture; it decides whether Stop is enabled and whether
        /// btnStop_Click does anything.
        /// </summary>
        private Boolean isWaitingForUser;

        private IContainer components;
        private Button btnStart;
        private Button btnClose;
        private GroupBox gbxCaptureByCount;
        private Label lblByCount;
        private GroupBox gbxCaptureByTime;
        private TextBox tbxPath;
        private Label lblPath;
        private Button btnBrowse;
        private NumericUpDown nudByCount;
        private Label lblByTime;
        private NumericUpDown nudByTime;
        private Button btnStop;

        #region Constructor region

        /// <summary>
        /// Chains to the parameterless constructor, so the controls are built and their state set
        /// before deviceId is assigned.
        /// </summary>
        public ScopeCaptureForm(UInt32 deviceId) : this()
        {
            this.deviceId = deviceId;
        }

        public ScopeCaptureForm()
        {
            InitializeComponent();
            UpdateControlState();
        }

         #endregion

        #region UI State Region

        /// <summary>
        /// Idle state: Start stays disabled until a file has been chosen, and Stop is always off.
        /// </summary>
        private void UpdateControlState()
        {
            btnBrowse.Enabled = true;
            btnClose.Enabled = true;
            btnStart.Enabled = (!String.IsNullOrEmpty(captureScopeFile));
            btnStop.Enabled = false;
            nudByCount.Enabled = true;
            nudByTime.Enabled = true;
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// Ignores callbacks for other devices, and passes the reported camera, LED and scope type
        /// back to NW_CaptureScope.
        /// </summary>
        private void OnScopeData(UInt32 deviceId, Byte camera, Byte led, ScopeType scopeType, UInt32 length, UInt32[] data)
        {
            if (deviceId == this.deviceId)
            {
                TouchScreenInterop.NW_CaptureScope(deviceId, camera, led, scopeType);
            }
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = @"CSV(Comma delimited)|*.csv|All Files|*.*";
            dialog.Title = "Save Scope File";

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                captureScopeFile = dialog.FileName;
                tbxPath.Text = captureScopeFile;
            }

            // Runs even when the dialog is cancelled; a cancel keeps the previous path.
            UpdateControlState();
        }

        private void btnStart_Click(object sender, EventArgs e)
        {
            Decimal count = nudByCount.Value;
            Decimal time = nudByTime.Value;

            // Count takes priority. With both inputs at zero, the capture runs until the operator
            // presses Stop.
            if (count > 0)
            {
                CaptureScopesByCount();
            }
            else if (time > 0)
            {
                CaptureScopesByTimePeriod();
            }
            else
            {
                CaptureScopesWhileWaitingForUser();
            }
        }

        private void CaptureScopesByCount()
        {
            // The set count is multiplied by four, so 5 becomes 20. The form resets at once,
            // without locking the controls.
            TouchScreenInterop.NW_StartScopeCaptureCount(deviceId, captureScopeFile, (Int32)nudByCount.Value * 4, true, false);
            ClearControls();
        }

        private void CaptureScopesByTimePeriod()
        {
            DisableControlsWhileRunningCapture();

            // Seconds to milliseconds: 30 gives 30000 ms. The designer caps the input at 3600,
            // which gives 3,600,000 ms.
            System.Timers.Timer timer = new System.Timers.Timer((Int32)nudByTime.Value * 1000d);
            // Set to null first so the lambda can refer to itself and detach from the timer when
            // it fires.
            ElapsedEventHandler handler = null;

            handler = new ElapsedEventHandler((obj, args) =>
            {
                TouchScreenInterop.NW_RemoveScopeDataCallback(deviceId, ScopeData);
                ScopeData -= OnScopeData;

                TouchScreenInterop.NW_StopScopeCapture(deviceId);

                timer.Stop();
                timer.Elapsed -= handler;
                timer.Dispose();

                // This runs on a thread-pool thread, because no SynchronizingObject is set; that
                // is why ClearControls wraps its UI work.
                ClearControls();
            });

            timer.Elapsed += handler;

            TouchScreenInterop.NW_StartScopeCapture(deviceId, captureScopeFile, true, false);
            // OnScopeData is added before registration so a non-null delegate is handed to the
            // device.
            ScopeData += OnScopeData;

            TouchScreenInterop.NW_AddScopeDataCallback(deviceId, ScopeData);

            timer.Start();
        }

        private void DisableControlsWhileRunningCapture()
        {
            btnStart.Enabled = false;
            btnStop.Enabled = isWaitingForUser;
            btnClose.Enabled = false;
            btnBrowse.Enabled = false;
            nudByCount.Enabled = false;
            nudByTime.Enabled = false;
        }

        private void CaptureScopesWhileWaitingForUser()
        {
            // Must be set before DisableControlsWhileRunningCapture so that Stop is enabled.
            isWaitingForUser = true;

            DisableControlsWhileRunningCapture();
            TouchScreenInterop.NW_StartScopeCapture(deviceId, captureScopeFile, true, false);
            ScopeData += OnScopeData;

            TouchScreenInterop.NW_AddScopeDataCallback(deviceId, ScopeData);
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            if (isWaitingForUser)
            {
                TouchScreenInterop.NW_StopScopeCapture(deviceId);
                TouchScreenInterop.NW_RemoveScopeDataCallback(deviceId, ScopeData);
                ScopeData -= OnScopeData;
                
                ClearControls();
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
            ClearControls();
        }

        private void ClearControls()
        {
            this.InvokeIfRequired(() =>
            {
                captureScopeFile = String.Empty;
                tbxPath.Text = String.Empty;
                nudByCount.Value = 0;
                nudByTime.Value = 0;
                isWaitingForUser = false;

                UpdateControlState();
            });
        }

        /// <summary>
        /// Keeps at most one input nonzero. Zeroing the other input raises this handler again, but
        /// with a zero value it changes nothing more.
        /// </summary>
        private void OnValueChangedNumericUpDown(object sender, EventArgs e)
        {
            NumericUpDown value = sender as NumericUpDown;

            if (value.Value != 0)
            {
                if (Object.ReferenceEquals(nudByCount, value))
                {
                    nudByTime.Value = 0;
                }
                else
                {
                    nudByCount.Value = 0;
                }
            }

            UpdateControlState();
        }

        #endregion

        #region Dispose Region

        protected override void Dispose(Boolean disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Windows Forms Designer generated code
        /// <summary>
        /// Builds the layout, sets the time input maximum to 3600, and wires both numeric inputs to
        /// OnValueChangedNumericUpDown.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnStart = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.gbxCaptureByCount = new System.Windows.Forms.GroupBox();
            this.nudByCount = new System.Windows.Forms.NumericUpDown();
            this.lblByCount = new System.Windows.Forms.Label();
            this.gbxCaptureByTime = new System.Windows.Forms.GroupBox();
            this.nudByTime = new System.Windows.Forms.NumericUpDown();
            this.lblByTime = new System.Windows.Forms.Label();
            this.tbxPath = new System.Windows.Forms.TextBox();
            this.lblPath = new System.Windows.Forms.Label();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.btnStop = new System.Windows.Forms.Button();
            this.gbxCaptureByCount.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudByCount)).BeginInit();
            this.gbxCaptureByTime.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudByTime)).BeginInit();
            this.SuspendLayout();
            // 
            // btnStart
            // 
            this.btnStart.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnStart.Location = new System.Drawing.Point(18, 122);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(75, 23);
            this.btnStart.TabIndex = 1;
            this.btnStart.Text = "Start";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // btnClose
            // 
            this.btnClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnClose.Location = new System.Drawing.Point(298, 149);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 2;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // gbxCaptureByCount
            // 
            this.gbxCaptureByCount.Controls.Add(this.nudByCount);
            this.gbxCaptureByCount.Controls.Add(this.lblByCount);
            this.gbxCaptureByCount.Location = new System.Drawing.Point(15, 51);
            this.gbxCaptureByCount.Name = "gbxCaptureByCount";
            this.gbxCaptureByCount.Size = new System.Drawing.Size(161, 65);
            this.gbxCaptureByCount.TabIndex = 4;
            this.gbxCaptureByCount.TabStop = false;
            this.gbxCaptureByCount.Text = "By count:";
            // 
            // nudByCount
            // 
            this.nudByCount.Location = new System.Drawing.Point(6, 32);
            this.nudByCount.Name = "nudByCount";
            this.nudByCount.Size = new System.Drawing.Size(149, 20);
            this.nudByCount.TabIndex = 10;
            this.nudByCount.ValueChanged += new System.EventHandler(this.OnValueChangedNumericUpDown);
            // 
            // lblByCount
            // 
            this.lblByCount.AutoSize = true;
            this.lblByCount.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblByCount.Location = new System.Drawing.Point(6, 16);
            this.lblByCount.Name = "lblByCount";
            this.lblByCount.Size = new System.Drawing.Size(72, 13);
            this.lblByCount.TabIndex = 5;
            this.lblByCount.Text = "Set of scopes";
            this.lblByCount.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // gbxCaptureByTime
            // 
            this.gbxCaptureByTime.Controls.Add(this.nudByTime);
            this.gbxCaptureByTime.Controls.Add(this.lblByTime);
            this.gbxCaptureByTime.Location = new System.Drawing.Point(182, 51);
            this.gbxCaptureByTime.Name = "gbxCaptureByTime";
            this.gbxCaptureByTime.Size = new System.Drawing.Size(161, 65);
            this.gbxCaptureByTime.TabIndex = 5;
            this.gbxCaptureByTime.TabStop = false;
            this.gbxCaptureByTime.Text = "By time:";
            // 
            // nudByTime
            // 
            this.nudByTime.Location = new System.Drawing.Point(9, 32);
            this.nudByTime.Maximum = new decimal(new int[] {
            3600,
            0,
            0,
            0});
            this.nudByTime.Name = "nudByTime";
            this.nudByTime.Size = new System.Drawing.Size(146, 20);
            this.nudByTime.TabIndex = 1;
            this.nudByTime.ValueChanged += new System.EventHandler(this.OnValueChangedNumericUpDown);
            // 
            // lblByTime
            // 
            this.lblByTime.AutoSize = true;
            this.lblByTime.Location = new System.Drawing.Point(6, 16);
            this.lblByTime.Name = "lblByTime";
            this.lblByTime.Size = new System.Drawing.Size(102, 13);
            this.lblByTime.TabIndex = 0;
            this.lblByTime.Text = "Number of seconds:";
            // 
            // tbxPath
            // 
            this.tbxPath.Location = new System.Drawing.Point(15, 25);
            this.tbxPath.Name = "tbxPath";
            this.tbxPath.ReadOnly = true;
            this.tbxPath.Size = new System.Drawing.Size(329, 20);
            this.tbxPath.TabIndex = 6;
            // 
            // lblPath
            // 
            this.lblPath.AutoSize = true;
            this.lblPath.Location = new System.Drawing.Point(12, 9);
            this.lblPath.Name = "lblPath";
            this.lblPath.Size = new System.Drawing.Size(96, 13);
            this.lblPath.TabIndex = 7;
            this.lblPath.Text = "Scope capture file:";
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new System.Drawing.Point(350, 22);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(23, 23);
            this.btnBrowse.TabIndex = 8;
            this.btnBrowse.Text = "...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // btnStop
            // 
            this.btnStop.Location = new System.Drawing.Point(99, 122);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(75, 23);
            this.btnStop.TabIndex = 9;
            this.btnStop.Text = "Stop";
            this.btnStop.UseVisualStyleBackColor = true;
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // ScopeCaptureForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(385, 184);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.lblPath);
            this.Controls.Add(this.tbxPath);
            this.Controls.Add(this.gbxCaptureByTime);
            this.Controls.Add(this.gbxCaptureByCount);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnStart);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ScopeCaptureForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ScopeCaptureForm";
            this.TopMost = true;
            this.gbxCaptureByCount.ResumeLayout(false);
            this.gbxCaptureByCount.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudByCount)).EndInit();
            this.gbxCaptureByTime.ResumeLayout(false);
            this.gbxCaptureByTime.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudByTime)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
