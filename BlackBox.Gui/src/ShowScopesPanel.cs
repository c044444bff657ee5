/*
 * Shows a ShowScopesTask's name in large text with a Continue button, and hides itself once that
 * task raises Completing. Assigning Task hooks the Completing handler, fills in and reveals the
 * controls, and shows the panel. The button calls the task's Continue, and Close unhooks the
 * handler and drops the task.
 */
namespace BlackBox.Gui {
	using System;
	using System.Windows.Forms;
	using System.Drawing;
	using BlackBox.Core.Tasks;

	public class ShowScopesPanel : AbstractPanel, Ui {
		private ITask task;
		private Button btnContinue;
		private Label lblMsg;


		public ShowScopesPanel() {
			btnContinue = new Button();
			btnContinue.Text = "Continue";
			btnContinue.Click += new EventHandler(btnContinue_Click);
			btnContinue.Visible = false;

			lblMsg = new Label();
			lblMsg.TextAlign = ContentAlignment.TopCenter;
			Font f = lblMsg.Font;
			// Doubles the point size of the default label font and keeps its family, style, unit
			// and GDI settings.
			lblMsg.Font = new Font(f.Name, f.Size * 2, f.Style, f.Unit, f.GdiCharSet, f.GdiVerticalFont);
			lblMsg.Visible = false;

			Controls.Add(lblMsg);
			Controls.Add(btnContinue);
			Dock = DockStyle.Fill;
			// Lays out the children once at construction, before any real resize arrives.
			OnResize(null);
		}

		public Type OwnedTaskType {
			get {
				return typeof(ShowScopesTask);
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
				// The value must be a non-null ShowScopesTask, because the cast result is used
				// directly on the next line.
				task = value as ShowScopesTask;
				task.Completing += OnComplete;

				lblMsg.Text = task.Name;
				btnContinue.Visible = true;
				ActiveControl = btnContinue;
				lblMsg.Visible = true;

				Show();

				SendKeys.Send("+^");
			}
		}

		private void btnContinue_Click(object sender, EventArgs arg) {
			ShowScopesTask showScopesTask = task as ShowScopesTask;
			showScopesTask.Continue();
		}

		public void Close() {
			btnContinue.Visible = false;
			if (task != null) {
				task.Completing -= OnComplete;
				task = null;
			}
		}

		private void OnComplete(ITask sender, TaskEventArgs args) {
			this.InvokeIfRequired(() => {
				Hide();
			});
		}

		protected override void OnResize(EventArgs e) {
			base.OnResize(e);
			lblMsg.Location = new Point(0, Size.Height - 600);
			lblMsg.Width = Size.Width;
			lblMsg.Height = 50;
			// Centres the button horizontally, 500 pixels above the bottom and 100 below the
			// label's top. For a 1024-wide panel and a 75-wide button, x = 512 - 37 = 475.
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
