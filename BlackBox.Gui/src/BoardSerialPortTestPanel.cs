/*
 * Lets the operator enter a serial port number and baud rate, saves both to SerialPort.ini, and
 * hands them to a BoardSerialPortTestTask to verify. Each property setter writes through to the
 * INI file, so any value assigned, including those loaded at construction, is persisted at once.
 * Verify, or Return in either text box, parses the text boxes into the properties and calls
 * VerifySerialPort only while a task is attached.
 */
using System;
using BlackBox.Core.Tasks;
using System.Windows.Forms;
using Ini.IO;
using System.Drawing;

namespace BlackBox.Gui
{
	class BoardSerialPortTestPanel : AbstractPanel, Ui
	{
		#region Private Members
		private BoardSerialPortTestTask task = null;

		private TextBox textComPort;
		private TextBox textBaudRate;
		private Label labelComPort;
		private Label labelBaudRate;
		private Button btnVerify;
		/// <summary>
		/// Defaults passed to GetValue when the panel is built: port 5 and 115200 baud.
		/// </summary>
		private int _comPort = 5;
		private int _baudRate = 115200;

		/// <summary>
		/// Field initializers run before the constructor body, so the file is ready when the
		/// properties below are first set.
		/// </summary>
		private IniFile Ini = new IniFile("SerialPort.ini", true, true);

		#endregion

		#region Constructor and Desturctor
		public BoardSerialPortTestPanel()
		{
			// Load port settings
			ComPort = this.Ini.GetValue("SerialPort", "ComPort", ComPort);
			BaudRate = this.Ini.GetValue("SerialPort", "BaudRate", BaudRate);

			textComPort = new TextBox();
			textComPort.KeyPress += new KeyPressEventHandler(text_KeyPress);
			textComPort.Text = ComPort.ToString();
			textBaudRate = new TextBox();
			textBaudRate.KeyPress += new KeyPressEventHandler(text_KeyPress);
			textBaudRate.Text = BaudRate.ToString();

			labelComPort = new Label();
			labelComPort.Text = "COM Port";
			labelBaudRate = new Label();
			labelBaudRate.Text = "Baud Rate";

			btnVerify = new Button();
			btnVerify.Text = "Verify";
			btnVerify.Click += new EventHandler(btnVerify_Click);

			Controls.Add(textComPort);
			Controls.Add(textBaudRate);
			Controls.Add(labelComPort);
			Controls.Add(labelBaudRate);
			Controls.Add(btnVerify);

			Dock = DockStyle.Fill;
		}
		#endregion

		#region Public Properties
		public int ComPort
		{
			get { return _comPort; }
			set { _comPort = value; Ini.SetValue("SerialPort", "ComPort", value); }
		}

		public int BaudRate
		{
			get { return _baudRate; }
			set { _baudRate = value; Ini.SetValue("SerialPort", "BaudRate", value); }
		}
		#endregion


		#region Private Event Handlers

		private void UpdateSettings()
		{
			if (textComPort != null)
			{
				// Convert.ToInt32 throws on empty or non-numeric text, so a bad entry stops before
				// VerifySerialPort is called.
				ComPort = Convert.ToInt32(textComPort.Text);
			}
			if (textBaudRate != null)
			{
				BaudRate = Convert.ToInt32(textBaudRate.Text);
			}
		}

		private void text_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Return in either box acts like clicking Verify; the null EventArgs is never read.
			if (e.KeyChar == (char)Keys.Return) // char 13.
			{
				btnVerify_Click(sender, null);
			}
		}

		private void btnVerify_Click(object sender, EventArgs e)
		{
			// Without an attached task the click does nothing, and the typed values are not saved.
			if (task != null)
			{
				try
				{
					UpdateSettings();
				}
				catch (FormatException)
				{
					return;
				}
				task.VerifySerialPort(ComPort, BaudRate);
			}
		}

		#endregion

		#region Ui Members
		public Type OwnedTaskType { get { return typeof(BoardSerialPortTestTask); } }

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
				// Old task events are removed first, so a replaced task can no longer refresh or
				// hide this panel.
				task = value as BoardSerialPortTestTask;
				task.Starting += OnStart;
				task.Completing += OnComplete;
				task.Update += OnUpdate;
			}
		}
		#endregion

		#region Event callbacks
		void OnStart(ITask sender, TaskEventArgs args)
		{
			this.InvokeIfRequired(() =>
			{
				// Refreshes the boxes from the stored settings each time the task starts.
				textComPort.Text = ComPort.ToString();
				textBaudRate.Text = BaudRate.ToString();
			});
		}

		void OnComplete(ITask sender, TaskEventArgs args)
		{
			this.InvokeIfRequired(() => Hide());
		}

		void OnUpdate(ITask sender, TaskUpdateType type, TaskUpdateEventArgs args)
		{
		}


		#endregion

		#region Ui Members

		public void Close() { }

		#endregion

		#region Event Handlers
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);

			// Controls are centred horizontally at fixed heights, so they stay centred at any
			// width.
			labelComPort.Location = new Point(Size.Width / 2 - (labelComPort.Size.Width / 2), 250);
			textComPort.Location = new Point(Size.Width / 2 - (textComPort.Size.Width / 2), 275);

			labelBaudRate.Location = new Point(this.Size.Width / 2 - (labelBaudRate.Width / 2), 350);
			textBaudRate.Location = new Point(Size.Width / 2 - (textBaudRate.Size.Width / 2), 375);

			btnVerify.Location = new Point(Size.Width / 2 - (btnVerify.Width / 2), 450);

			// Focus returns to the port box after every resize and visibility change, so typing
			// starts there.
			this.ActiveControl = textComPort;
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			this.ActiveControl = textComPort;
		}

		#endregion

		#region Keyboard Event Handlers

		public bool HandleOnKeyUp(KeyEventArgs e)
		{
			return false;
		}

		#endregion

		#region Ui Members
		void Ui.Show() { Show(); }

		void Ui.Hide() { Hide(); }
		#endregion
	}
}
