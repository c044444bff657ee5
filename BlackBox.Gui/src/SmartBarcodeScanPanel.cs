using System;
using System.Windows.Forms;
using System.Drawing;

using BlackBox.Core.Tasks;

namespace BlackBox.Gui {
	internal class SmartBarcodeScanPanel : AbstractPanel, Ui {
		private SmartBarcodeScanTask task = null;

		// controls that are needed each and every time we use this panel
		private TextBox txtBarcode;
		private Label label;
		private Label labelErr;
		private Button btnContinue;

		public SmartBarcodeScanPanel () {
			txtBarcode = new TextBox ();
			txtBarcode.KeyPress += new KeyPressEventHandler (txtBarcode_KeyPress);
			label = new Label ();
			label.Text = "Scan Smart Barcode";
			label.AutoSize = true;
			labelErr = new Label ();
			labelErr.Text = "";
			labelErr.ForeColor = Color.Red;
			btnContinue = new Button ();
			btnContinue.Text = "Continue";
			btnContinue.Click += new EventHandler (btnContinue_Click);

			Controls.Add (txtBarcode);
			Controls.Add (label);
			Controls.Add (labelErr);
			Controls.Add (btnContinue);

			this.Dock = DockStyle.Fill;
		}

		private void txtBarcode_KeyPress (Object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == '\r') {
				btnContinue_Click (sender, null);
			}
		}

		private void btnContinue_Click (Object sender, EventArgs e)
		{
			task.SetBarcode (txtBarcode.Text);
		}

		// the System.Type of the Task that this panel is responsible for
		public Type OwnedTaskType { get { return typeof (SmartBarcodeScanTask); } }

		public ITask Task {
			get { return task; }
			set { 
				if (task != null) {
					task.Starting -= OnStart;
					task.Completing -= OnComplete;
					task.Update -= OnUpdate;
				}
				task = value as SmartBarcodeScanTask;
				task.Starting += OnStart;
				task.Completing += OnComplete;
				task.Update += OnUpdate;
			}
		}

		// event handling: is fired when the related task starts
		private void OnStart (ITask sender, TaskEventArgs args)
		{
			// invoke GUI code on the main thread
			this.InvokeIfRequired (delegate {
				labelErr.Text = "";
				txtBarcode.Text = "";
			});
		}

		// event handling: is fired when the related task is completed
		private void OnComplete (ITask sender, TaskEventArgs args)
		{
			// invoke GUI code on the main thread
			this.InvokeIfRequired (delegate {
				Hide();
			});
		}

		// event handling: is fired by the task when there are updates during execution of a task
		private void OnUpdate (ITask sender, TaskUpdateType type, TaskUpdateEventArgs args)
		{
			// invoke GUI code on the main thread
			this.InvokeIfRequired (delegate {
				if (type == TaskUpdateType.Progress) {
					ProgressUpdateArgs upProgArgs = args as ProgressUpdateArgs;
					if (upProgArgs.State == "ResetBarcode") {
						labelErr.Text = "Invalid barcode value";
						txtBarcode.Text = "";
					}
				}
			});
		}

		// not required at all
		public void Close() { }

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			label.Location = new Point (this.Size.Width /2 - label.Size.Width / 2, this.Size.Height - 700);
			txtBarcode.Location = new Point (this.Size.Width / 2 - txtBarcode.Size.Width / 2, this.Size.Height - 650);
			labelErr.Location = new Point (txtBarcode.Right + 20, txtBarcode.Top + 3);
			btnContinue.Location = new Point (this.Size.Width / 2 - btnContinue.Size.Width / 2, this.Size.Height - 600);
			ActiveControl = txtBarcode;
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			ActiveControl = txtBarcode;
		}
		

		public bool HandleOnKeyUp(KeyEventArgs e) { return false; }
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
