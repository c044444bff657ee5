/*
 * The station's one window. It owns the ExecutionEnvironment, runs its Execute loop on a
 * background thread and shows, full size, the panel that owns the task that is starting. Every
 * environment event arrives on a worker thread and is marshalled to the UI thread here. The
 * troubleshooting app (WhiteBox) also gets the engineering tools in a window of their own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BlackBox.Core;
using BlackBox.Core.Modules;
using BlackBox.Core.Tasks;

namespace BlackBox.Gui
{
	internal sealed class MainForm : Form
	{
		private readonly ExecutionEnvironment env = new ExecutionEnvironment();
		private readonly InfoPanel infoPanel = new InfoPanel();
		private readonly List<Ui> panels = new List<Ui>();
		private readonly ScopeForm scopeForm = new ScopeForm();
		/// <summary>
		/// Created only for the troubleshooting app.
		/// </summary>
		private SettingsPanel settingsPanel;
		private ControlPanel controlPanel;
		private Ui current;
		private Model currentModel;
		private Thread worker;
		private bool closing;

		public MainForm()
		{
			Text = TaskCommon.GetAppDisplayName();
			// Panels map touch coordinates 0..32767 onto their own size, so they get the whole screen.
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			Bounds = Screen.PrimaryScreen.Bounds;
			KeyPreview = true;

			// An overlay in the lower left corner, not docked, so the panels under it keep their
			// full size; the panels lay their controls out in the upper half and the centre.
			infoPanel.Bounds = new Rectangle(0, ClientSize.Height - 160, 360, 160);
			Controls.Add(infoPanel);
			foreach (Type type in typeof(MainForm).Assembly.GetTypes())
			{
				if (!type.IsAbstract && typeof(Ui).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
				{
					Ui ui = (Ui)Activator.CreateInstance(type);
					Control control = (Control)ui;
					control.Visible = false;
					control.VisibleChanged += (s, e) => { if (!control.Visible && current == ui) infoPanel.Visible = true; };
					Controls.Add(control);
					panels.Add(ui);
				}
			}
			infoPanel.BringToFront();

			env.DeviceSelected += OnDeviceSelected;
			env.DeviceNotFound += d => infoPanel.DeviceNotFound(d);
			env.DeviceRemoved += d => this.InvokeIfRequired(() => { infoPanel.NoDeviceInfo(); if (current != null) current.Hide(); });
			env.InfoUpdated += (s, e) => infoPanel.UpdateInfo();
			env.MainTaskComplete += OnMainTaskComplete;
			// A unit that ends before its main tasks complete must not inherit the last verdict.
			env.NWZClosed += (s, e) => env.IsPassed = false;
			env.Terminated += (s, e) => this.InvokeAsyncIfRequired(Close);
		}

		/// <summary>
		/// Execute blocks, one cycle per unit, until Terminate; it starts once the window exists so
		/// that the first events can be marshalled to it.
		/// </summary>
		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			if (TaskCommon.GetAppName() == "WhiteBox")
			{
				ShowTools();
			}
			worker = new Thread(() => ExceptionHandlers.RecordExceptions(() => env.Execute()));
			worker.IsBackground = true;
			worker.Name = "ExecutionEnvironment";
			worker.Start();
		}

		/// <summary>
		/// The first close ends the cycle through Terminate; Terminated then closes the window.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (!closing && worker != null && worker.IsAlive)
			{
				closing = true;
				e.Cancel = true;
				env.Terminate();
			}
			base.OnFormClosing(e);
		}

		private IDevice Device
		{
			get { return env.Context["device"] as IDevice; }
		}

		/// <summary>
		/// Raised on the selector thread before the start tasks run, so the flow is in place on
		/// return. A restart or reconnect in the middle of a run keeps the running flow.
		/// </summary>
		private void OnDeviceSelected(IDevice device)
		{
			Model model = env.Context["model"] as Model;
			if (!env.IsRestarting && !env.IsReconnecting && model != null && model != currentModel)
			{
				env.ClearFlow();
				env.SetFlow(Flow.Load(model.FlowXML));
				currentModel = model;
				Hook(env.StartTask);
				Hook(env.Task);
				Hook(env.CompleteTask);
				if (controlPanel != null)
				{
					this.InvokeIfRequired(() => controlPanel.TaskCollection = env.Task);
					// The device is connected, and its settings readable, once the start tasks run.
					env.StartTask.Starting += (s, e) => this.InvokeIfRequired(() => settingsPanel.Device = Device);
				}
			}
			if (model != null)
			{
				this.InvokeIfRequired(() => infoPanel.ExecutionEnvironment = env);
			}
		}

		private void Hook(ITask task)
		{
			task.Update += OnTaskUpdate;
			ITaskCollection children = task as ITaskCollection;
			if (children != null)
			{
				foreach (ITask child in children)
				{
					Hook(child);
				}
			}
		}

		/// <summary>
		/// Synchronous, so the panel holds the task before the task goes on.
		/// </summary>
		private void OnTaskUpdate(ITask task, TaskUpdateType type, TaskUpdateEventArgs args)
		{
			if (type == TaskUpdateType.ShowTaskUiForm)
			{
				this.InvokeIfRequired(() => ShowPanelFor(task));
			}
		}

		/// <summary>
		/// The owner is the panel whose task type is exactly the task's; the two panels that own
		/// ContinueModuleTask are told apart by the task's module.
		/// </summary>
		private void ShowPanelFor(ITask task)
		{
			List<Ui> owners = panels.Where(p => p.OwnedTaskType == task.GetType()).ToList();
			ContinueModuleTask continueTask = task as ContinueModuleTask;
			Ui ui = continueTask != null
				? owners.FirstOrDefault(p => (p is HedgehogPanel) == (continueTask.Module is HedgehogModule))
				: owners.FirstOrDefault();
			if (ui == null)
			{
				return;
			}
			if (current != null && current != ui)
			{
				current.Hide();
			}
			current = ui;
			Control control = (Control)ui;
			// A hidden panel has no size of its own yet, and the Task setters draw into a bitmap of
			// the panel's size.
			control.Bounds = ClientRectangle;
			if (ui.ShowPanelByDefault)
			{
				ui.Show();
			}
			ui.Task = task;
			// The panel's own Ctrl+Shift (SendKeys) doesn't reach OnKeyDown under Mono.
			if (ui is ShowScopesPanel)
			{
				ShowScopes();
			}
			infoPanel.Visible = !ui.HideInfoPanel;
			infoPanel.BringToFront();
			control.Focus();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Control && e.Shift)
			{
				ShowScopes();
			}
			base.OnKeyDown(e);
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			if (current != null && ((Control)current).Visible && current.HandleOnKeyUp(e))
			{
				e.Handled = true;
			}
			base.OnKeyUp(e);
		}

		private void ShowScopes()
		{
			scopeForm.scopePanel.ExecutionEnvironment = env;
			scopeForm.scopePanel.Device = Device;
			if (!scopeForm.Visible)
			{
				scopeForm.Show(this);
			}
		}

		/// <summary>
		/// Sets the verdict for the archive name, which the cycle closes once the verdict is answered.
		/// </summary>
		private void OnMainTaskComplete(ITask sender, TaskEventArgs args)
		{
			TaskResult result = args.Result ?? TaskResult.FAILED;
			bool passed = result == TaskResult.PASSED || result == TaskResult.PASSED_BIN2;
			env.IsPassed = passed;
			this.InvokeIfRequired(() =>
			{
				PassFailForm form = new PassFailForm();
				form.SetMessage(string.IsNullOrEmpty(args.Message) ? null : args.Message);
				if (result == TaskResult.PASSED_BIN2)
				{
					form.SetPassState(result);
				}
				else
				{
					form.SetPassState(passed);
				}
				form.PassFailFormButtonClicked += env.Continue;
				form.PassFailFormShowScope += (s, e) => ShowScopes();
				form.PassFailFormShowPixelMap += (s, e) =>
				{
					if (env.EnablePixelMapForm && Device != null)
					{
						new PixMapForm(Device).Show(this);
					}
				};
				if (env.AutoCloseWhenPass && passed)
				{
					form.SetTimer(2000);
				}
				form.Show(this);
			});
		}

		/// <summary>
		/// The engineering tools of the troubleshooting app: settings, log and single tasks in tabs,
		/// and the raster and scope-capture windows for the selected device.
		/// </summary>
		private void ShowTools()
		{
			settingsPanel = new SettingsPanel();
			controlPanel = new ControlPanel { ExecutionEnvironment = env };
			TerminalPanel terminalPanel = new TerminalPanel();
			env.LogWriter.Add(terminalPanel.Writer);
			TabControl tabs = new TabControl { Dock = DockStyle.Fill };
			foreach (Control tool in new Control[] { settingsPanel, terminalPanel, controlPanel })
			{
				TabPage page = new TabPage(tool.GetType().Name);
				tool.Dock = DockStyle.Fill;
				page.Controls.Add(tool);
				tabs.TabPages.Add(page);
			}
			Button raster = new Button { Text = "Raster", Dock = DockStyle.Bottom };
			raster.Click += (s, e) => { if (Device != null) new RasterForm { Device = Device }.Show(this); };
			Button capture = new Button { Text = "Scope capture", Dock = DockStyle.Bottom };
			capture.Click += (s, e) => { if (Device != null) new ScopeCaptureForm(Device.Id).Show(this); };
			// The lower right quarter, beside the info corner and below the panels' controls.
			Form tools = new Form { Text = "Tools", Bounds = new Rectangle(Right - 480, Bottom - Height / 2, 480, Height / 2), StartPosition = FormStartPosition.Manual };
			tools.Controls.AddRange(new Control[] { tabs, raster, capture });
			tools.Show(this);
			// The terminal drops what is written while it has no handle, and a tab that was never
			// shown has none.
			_ = terminalPanel.Handle;
		}
	}
}
