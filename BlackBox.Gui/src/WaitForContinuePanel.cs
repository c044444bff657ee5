/*
 * Holds a ContinueModuleTask on screen by showing its name in large text above a Continue button,
 * which calls the task's Continue. Setting Task moves the Completing subscription to the new task
 * and shows the panel. When that task completes, the panel hides itself. Close unhooks the handler
 * and clears the task, so a later completion no longer reaches this panel.
 */
namespace BlackBox.Gui {
	using System;
	using System.Windows.Forms;
	using System.Drawing;
	using BlackBox.Core.Tasks;

	public class WaitForContinuePanel : AbstractPanel, Ui {
		private ContinueModuleTask task;
		private Button btnContinue;
		private Label labelMsg;

		public WaitForContinuePanel() {				
			btnContinue = new Button();
			btnContinue.Text = "Continue";
			btnContinue.Click += new EventHandler(btnContinue_Click);
			btnContinue.Visible = false;
			
			labelMsg = new Label();
			labelMsg.TextAlign = ContentAlignment.TopCenter;
			Font f = labelMsg.Font;
			labelMsg.Font = new Font(f.Name, f.Size * 2, f.Style, f.Unit, f.GdiCharSet, f.GdiVerticalFont);
			labelMsg.Visible = false;

			Controls.Add(labelMsg);
			Controls.Add(btnContinue);
			Dock = DockStyle.Fill;
			OnResize(null);	
		}

        public Type OwnedTaskType
        {
            get
            {
                return typeof(ContinueModuleTask);
            }
        }

		public ITask Task {
			get { 
				return task;
			}
			set {
				if (task != null) {
					task.Completing -= OnComplete;
				}
				// Only a ContinueModuleTask may be assigned, since the cast result is used without
				// a null check.
				task = value as ContinueModuleTask;
				task.Completing += OnComplete;
			
				labelMsg.Text = task.Name;
				btnContinue.Visible = true;
				ActiveControl = btnContinue;
				labelMsg.Visible = true;

				Show();
			}
		}
		
		/// <summary>
		/// Completing can be raised off the UI thread, so the hide is routed through
		/// InvokeIfRequired.
		/// </summary>
		private void OnComplete(ITask sender, TaskEventArgs args) {
			this.InvokeIfRequired(() => { 
				Hide();
			});
		}

		public void Close() {
			btnContinue.Visible = false;
			if (task != null) {
				task.Completing -= OnComplete;
				task = null;
			}
		}

		private void btnContinue_Click(object sender, EventArgs e) {
			task.Continue();
		}

		protected override void OnResize(EventArgs e) {
			base.OnResize(e);
			labelMsg.Location = new Point(0, Size.Height - 600);
			labelMsg.Width = Size.Width;
			labelMsg.Height = 50;
			// Puts the button under the label, centred horizontally. In a 1024-wide panel a
			// 75-wide button lands at x = 475.
			btnContinue.Location = new Point(Size.Width / 2 - btnContinue.Size.Width / 2, Size.Height - 500);
		}

		public bool HandleOnKeyUp(KeyEventArgs e) {			
			return false;
		}

		void Ui.Show() {
			Show();
		}

		void Ui.Hide() {
			Hide();
		}
	}
}
