using System;
using System.Drawing;
using System.Windows.Forms;
using BlackBox.Core;
using BlackBox.Core.Tasks;

namespace BlackBox.Gui
{
	/// <summary>
	/// The hedgehog panel is to help technician to place down the hedgehog jig in the correct position
	/// to test the trigger boat.
	/// </summary>
	public class HedgehogPanel : AbstractPanel, Ui
	{
		private Button btnContinue;
		private Label labelMsg;

		/// <summary>
		/// Create UI components
		/// </summary>
		public HedgehogPanel () : base ()
		{			
			btnContinue = new Button ();
			btnContinue.Text = "Continue";
			btnContinue.Click += btnContinue_Click;
			btnContinue.Visible = false;

			labelMsg = new Label ();
			labelMsg.TextAlign = ContentAlignment.TopCenter;
			Font f = labelMsg.Font;
			labelMsg.Font = new Font(f.Name, f.Size * 2, f.Style, f.Unit, f.GdiCharSet, f.GdiVerticalFont);
			labelMsg.Visible = false;
			             
			Controls.Add (labelMsg);
			Controls.Add (btnContinue);
			Dock = DockStyle.Fill;			
			this.OnResize (null);
		}

		/// <summary>
		/// Gets the task that this panel owns.
		/// </summary>
		/// <value>The type of the owned task.</value>
		public Type OwnedTaskType
		{
			get
			{
				return typeof(ContinueModuleTask);
			}
		}

		private ContinueModuleTask task;
		/// <summary>
		/// Gets or sets the task that spawned this panel.
		/// </summary>
		/// <value>The task that owns this panel.</value>
		public ITask Task
		{
			get
			{
				return task;
			}
			set
			{
				if (task != null) {
					task.Completing -= OnComplete;
					task.Update -= OnUpdate;
					task.Starting -= OnStart;
				}
				task = value as ContinueModuleTask;
				task.Starting += OnStart;
				task.Update += OnUpdate;
				task.Completing += OnComplete;
			}
		}

		/// <summary>
		/// Callback for when the task starts.		
		/// </summary>
		/// <param name="sender">The task some that raised the event.</param>
		/// <param name="args">Arguments for the event.</param>
		private void OnStart(ITask sender, TaskEventArgs args)
		{	
			this.InvokeIfRequired(() => {
				btnContinue.Visible = false;
				labelMsg.Visible = false;
			});		
		}

		/// <summary>
		/// Callback for when the task completes.
		/// </summary>
		/// <param name="sender">The task some that raised the event.</param>
		/// <param name="args">Arguments for the event.</param>
		private void OnComplete(ITask sender, TaskEventArgs args)
		{
			this.InvokeIfRequired(() => 
			{
				this.Hide();				
			});
		}

		/// <summary>
		/// Callback for when the task updates.
		/// </summary>
		/// <param name="sender">The task some that raised the event.</param>
		/// <param name="type">The type of event that is being updated on.</param>
		/// <param name="args">Arguments for the update.</param>
		private void OnUpdate(ITask sender, TaskUpdateType type, TaskUpdateEventArgs args)
		{			
			this.InvokeIfRequired(() => {			
				if (type == TaskUpdateType.Progress) {
					ProgressUpdateArgs prog = args as ProgressUpdateArgs;					
					if (prog.State == "ShowRemoveMessage") {
						labelMsg.Text = "Please remove the Hedgehog jig from the screen and press the Continue button.";
					} else if (prog.State == "SavedTriggerScope") {
						labelMsg.Text = "Please place the Hedgehog jig correctly on the screen and press the Continue button.";						
					}
				} 
				btnContinue.Visible = true;
				this.ActiveControl = btnContinue;
				labelMsg.Visible = true;
				this.Show();				
			});
		}

		#region IPanel implementation
		/// <summary>
		/// Cleanup
		/// </summary>
		public void Close()
		{
			btnContinue.Visible = false;
			//Good practices to cleanup and remove bindings.
			if (task != null) {
				task.Completing -= OnComplete;
				task.Update -= OnUpdate;	
				task.Starting -= OnStart;
				task = null;
			}
		}
		#endregion

		/// <summary>
		/// Continue button handler - continues the task.
		/// </summary>
		/// <param name="sender">The task that raised the event.</param>
		/// <param name="e">The arguments that the event was initialized with.</param>
		void btnContinue_Click(object sender, EventArgs e)
		{
			task.Continue();
		}

		/// <summary>
		/// Panel resize handler, used to resize the panel.
		/// </summary>
		/// <param name="e">The arguments that the event was initialized with.</param>
		protected override void OnResize (EventArgs e)
		{
			base.OnResize (e);
			labelMsg.Location = new Point (0, this.Size.Height - 600);			

			//Have to hardcode height and width for label message as, for some reason, the size is not resized
			labelMsg.Width = this.Size.Width;
			labelMsg.Height = 50;

			btnContinue.Location = new Point (this.Size.Width / 2 - btnContinue.Size.Width / 2, this.Size.Height - 500);
		}

		public bool HandleOnKeyUp (KeyEventArgs e)
		{
			return false;
		}

		void Ui.Show ()
		{
			this.Show ();
		}

		void Ui.Hide ()
		{
			this.Hide ();
		}
	}
}
