/*
 * Builds a fixed pen-tray layout and drives it from a SBRPenTrayTestTask, which pushes LED
 * commands, button prompts and log messages through delegates set in the Task setter. Each
 * delegate may run off the UI thread, so it is marshalled with InvokeIfRequired before it touches
 * any control. An LED command lights the matching ovals and asks a question; the Yes or No click
 * returns that same command with the operator's verdict through ConfirmLEDResult. A button prompt
 * hides Yes/No and highlights the buttons to press or release. The panel hides itself when the
 * task completes or the operator aborts.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using BlackBox.Core.Tasks;
using Durian;
using Durian.Interop;

namespace BlackBox.Gui
{
	class SBRPenTrayPanel : AbstractPanel, Ui
	{
		#region Private Members
		private FlexButton btnPointer;
		private FlexButton btnBlack;
		private FlexButton btnRed;
		private FlexButton btnGreen;
		private FlexButton btnBlue;
		private FlexButton btnEraser;

		private FlexButton btnClick;
		private FlexButton btnKeyBoard;
		private FlexButton btnOrient;
		private FlexButton btnYes;
		private FlexButton btnNo;

		private Label lblMessage;
		private Label lblTimeOut;
		private ListBox msgBox;
		
		/// <summary>
		/// The last LED command shown, kept so the Yes/No reply names the command the operator was
		/// actually looking at.
		/// </summary>
		private byte currentLEDCommand = 0x00;
		private SBRPenTrayTestTask task = null;
		#endregion

		#region Public Properties
	
		public Type OwnedTaskType
		{
			get { return typeof(SBRPenTrayTestTask); }
		}

		public ITask Task
		{
			get { return task; }
			set
			{
				// A null task is ignored, so the panel keeps its current task and subscriptions.
				if (null == value) return;

				// Unhook the previous task first, or its completion would still hide this panel.
				if (null != task)
				{
					task.Completing -= OnComplete;
				}

				task = value as SBRPenTrayTestTask;
				task.Completing += OnComplete;

				///
				/// Update the delegate of task for update message and its status.
				///

				task.SetLEDStatus = OnLEDStatusUpdate;
				task.SetButtonStatus = OnButtonStatusUpdate;
				task.UpdateMessage = OnMessageUpdate;
				//Initialization
				Color color = this.BackColor;
				btnPointer.BackColor = color;
				btnBlack.BackColor = color;
				btnBlue.BackColor = color;
				btnRed.BackColor = color;
				btnGreen.BackColor = color;
				btnBlue.BackColor = color;
				btnEraser.BackColor = color;
				btnClick.BackColor = color;
				btnKeyBoard.BackColor = color;
				btnOrient.BackColor = color;
				msgBox.Items.Clear();
			}
		}
		#endregion

		#region Constructor & Destructor
		public SBRPenTrayPanel()
		{
			InitializeComponents();
		}
		#endregion

		#region Private Methods
		private void InitializeComponents()
		{
			// Worked layout with these values: the ovals sit at y=25 and x = 10, 80, 188, 296,
			// 404, 524, 614, 672, 730, and the final x is 790, which becomes the client width;
			// yMax = 350 is the client height.
			int w = 100;
			int h = 50;
			int gap = 10;
			int x = gap;
			int y = h / 2;
			int yMax = h * 7;
			// bc is reused, so each button that takes ButtonCorners gets whatever corner values
			// were last written into it.
			FlexButton.Corners bc;

			uint bCorner = 40;
			uint tlCorner = 48;
			uint trCorner = 8;
			uint blCorner = 8;
			uint brCorner = 48;

			SuspendLayout();

			///
			///	Pen ovals
			///	
			btnPointer = new FlexButton();
			btnPointer.Visible = true;
			btnPointer.Enabled = true;
			btnPointer.Location = new System.Drawing.Point(x, y);
			bc = btnPointer.ButtonCorners;
			bc.TopLeft = bCorner;
			bc.BottomLeft = bCorner;
			bc.TopRight = bCorner;
			bc.BottomRight = bCorner;
			btnPointer.ButtonCorners = bc;
			btnPointer.Width = h;
			btnPointer.Height = h;
			Controls.Add(btnPointer);
			
			// Each x is derived from the previous button's right edge, so resizing one button
			// shifts every button after it.
			x = btnPointer.Location.X + btnPointer.Width + 20;

			btnBlack = new FlexButton();
			btnBlack.Visible = true;
			btnBlack.Enabled = true;
			btnBlack.Location = new System.Drawing.Point(x, y);
			bc.TopLeft = tlCorner;
			bc.BottomLeft = tlCorner;
			bc.TopRight = trCorner;
			bc.BottomRight = trCorner;
			btnBlack.ButtonCorners = bc;
			btnBlack.Width = w;
			btnBlack.Height = h;
			Controls.Add(btnBlack);

			x = btnBlack.Location.X + btnBlack.Width + gap - 2;

			btnRed = new FlexButton();
			btnRed.Location = new System.Drawing.Point(x, y);
			btnRed.Width = w;
			btnRed.Height = h;
			btnRed.CornersDefault = trCorner;
			Controls.Add(btnRed);

			x = btnRed.Location.X + btnRed.Width + gap - 2;
			btnGreen = new FlexButton();
			btnGreen.Location = new System.Drawing.Point(x, y);
			btnGreen.Width = w;
			btnGreen.Height = h;
			btnGreen.CornersDefault = trCorner;
			Controls.Add(btnGreen);

			x = btnGreen.Location.X + btnGreen.Width + gap - 2;
			btnBlue = new FlexButton();
			btnBlue.Location = new System.Drawing.Point(x, y);
			btnBlue.Width = w;
			btnBlue.Height = h;
			bc.TopLeft = blCorner;
			bc.BottomLeft = blCorner;
			bc.TopRight = tlCorner;
			bc.BottomRight = brCorner;
			btnBlue.ButtonCorners = bc;
			Controls.Add(btnBlue);

			x = btnBlue.Location.X + btnBlue.Width + 20;
			bc.TopLeft = bCorner;
			bc.BottomLeft = bCorner;
			bc.TopRight = bCorner;
			bc.BottomRight = bCorner;
			
			btnEraser = new FlexButton();
			btnEraser.Visible = true;
			btnEraser.Enabled = true;
			btnEraser.Location = new System.Drawing.Point(x, y);
			btnEraser.ButtonCorners = bc;
			btnEraser.Width = h;
			btnEraser.Height = h;
			Controls.Add(btnEraser);

			x = btnEraser.Location.X + btnEraser.Width + 40;

			btnClick = new FlexButton();
			btnClick.Visible = true;
			btnClick.Enabled = true;
			btnClick.Location = new System.Drawing.Point(x, y);
			btnClick.ButtonCorners = bc;
			btnClick.Width = h;
			btnClick.Height = h;
			Controls.Add(btnClick);

			x = btnClick.Location.X + btnClick.Width + gap - 2;

			btnKeyBoard = new FlexButton();
			btnKeyBoard.Visible = true;
			btnKeyBoard.Enabled = true;
			btnKeyBoard.Location = new System.Drawing.Point(x, y);
			btnKeyBoard.ButtonCorners = bc;
			btnKeyBoard.Width = h;
			btnKeyBoard.Height = h;
			Controls.Add(btnKeyBoard);

			x = btnKeyBoard.Location.X + btnKeyBoard.Width + gap - 2;

			btnOrient = new FlexButton();
			btnOrient.Visible = true;
			btnOrient.Enabled = true;
			btnOrient.Location = new System.Drawing.Point(x, y);
			btnOrient.ButtonCorners = bc;
			btnOrient.Width = h;
			btnOrient.Height = h;
			Controls.Add(btnOrient);

			x = btnOrient.Location.X + btnOrient.Width + gap;
			///
			///	Message
			///
			lblMessage = new Label();
			// Spans from the pointer oval to the right edge of the orient button, minus the gap:
			// 730 + 50 - 10 = 770.
			lblMessage.Width = btnOrient.Location.X + btnOrient.Width - gap;
			lblMessage.Height = h;
			lblMessage.Location = new Point(btnPointer.Left, y + h + gap);
			lblMessage.TextAlign = ContentAlignment.MiddleCenter;
			Font fnt = this.Font;
			lblMessage.Font = new Font(fnt.Name, fnt.Size * 2, fnt.Style, fnt.Unit, fnt.GdiCharSet, fnt.GdiVerticalFont);
			Controls.Add(lblMessage);

			// y already holds 25, so this gives 25 + 85 + 50 + 10 = 170 for the Yes/No, timeout
			// and log row.
			y += lblMessage.Top + lblMessage.Height + gap;
			///
			/// Button Yes
			///
			btnYes = new FlexButton();
			btnYes.Width = h;
			btnYes.Height = h;
			// Yes and No straddle the horizontal centre x/2 = 395: Yes spans 340 to 390, No spans
			// 400 to 450.
			btnYes.Location = new Point(x / 2 - btnYes.Width - 5, y);
			btnYes.CornersDefault = trCorner;
			btnYes.TopRightCorner = brCorner;
			btnYes.BottomLeftCorner = brCorner;
			btnYes.Text = "Yes";
			btnYes.BackColor = Color.LawnGreen;
			btnYes.Click += OnbtnYes_Click;
			Controls.Add(btnYes);
			///
			/// Button No
			///
			btnNo = new FlexButton();
			btnNo.Width = h;
			btnNo.Height = h;
			btnNo.Location = new Point(x / 2 + 5, y);
			btnNo.CornersDefault = trCorner;
			btnNo.TopLeftCorner = brCorner;
			btnNo.BottomRightCorner = brCorner;
			btnNo.Text = "No";
			btnNo.BackColor = Color.Red;
			btnNo.Click += OnbtnNo_Click;
			Controls.Add(btnNo);

			///
			///	Time out
			///
			lblTimeOut = new Label();
			lblTimeOut.Width = w;
			lblTimeOut.Height = h;
			lblTimeOut.Location = new Point(btnEraser.Location.X, y);
			lblTimeOut.Font = new Font(fnt.Name, h - 6, GraphicsUnit.Pixel);
			lblTimeOut.Text = "15";
			Controls.Add(lblTimeOut);

			///
			/// Message box
			///
			msgBox = new ListBox();
			// The log fills the space right of the timeout label: it starts at x=624, is 790 - 624
			// - 5 = 161 wide and 350 - 170 - 5 = 175 tall.
			msgBox.Location = new Point(lblTimeOut.Location.X + lblTimeOut.Width,lblTimeOut.Location.Y);
			msgBox.Width = x - msgBox.Location.X - gap/2;
			msgBox.Height = yMax - msgBox.Location.Y - gap / 2;
			Controls.Add(msgBox);
			///
			/// Fianol Layout.
			///
			Screen screen = Screen.FromControl(this);
			ClientSize = new Size(x, yMax);
			Location = new Point((screen.WorkingArea.Width / 2) - (this.ClientSize.Width / 2),
								 (screen.WorkingArea.Height / 3) - (this.ClientSize.Height / 2));
			ResumeLayout(false);
		}

		#region Keyboard
		public bool HandleOnKeyUp(KeyEventArgs keyEvent)
		{
			// Key-up is routed through the same switch as preview so both paths share one abort
			// rule; returning false reports the key as not handled.
			HandleOnKeyPreview(this, new PreviewKeyDownEventArgs(keyEvent.KeyData));
			return false;
		}

		public void HandleOnKeyPreview(object sender, PreviewKeyDownEventArgs keyEvent)
		{
			switch (keyEvent.KeyCode)
			{
				// Escape, 9 or NumPad9 hide the panel and abort the task.
				case Keys.Escape: 
				case Keys.D9: 
				case Keys.NumPad9:
					Hide();
					task.Abort();
					break;
			}
		}

		public void Close() { }
		#endregion
		
		#region LEDs
		void OnLEDStatusUpdate(byte leds)
		{
			this.InvokeIfRequired(() => SetLEDStatus(leds));
		}

		private void SetLEDStatus(byte leds)
		{
			Color defaultColor = this.BackColor;
			// Stored before any drawing, so a Yes/No click always confirms the command currently
			// on screen.
			currentLEDCommand = leds;

			// All bits clear means an all-off check; only this case makes Yes/No visible again
			// after SetButtonStatus hid them, while the other cases just enable them.
			if (leds == 0x00)
			{
				lblMessage.Text = "Are all LEDs off?";
				btnYes.Enabled = true;
				btnYes.Visible = true;
				btnNo.Enabled = true;
				btnNo.Visible = true;
			}
			else if (!BitData.getBit(leds, 0) && !BitData.getBit(leds, 6) && !BitData.getBit(leds, 7))
			{
				lblMessage.Text = "Is this LED working?";
			}

			if (BitData.getBit(leds, 0))
			{
				btnPointer.BackColor = Color.Gold;
				lblMessage.Text = "Is this LED working?";
			}				
			else
				btnPointer.BackColor = defaultColor;

			// Bit 7 is checked after bit 6, which is checked after bit 0, so the later bit wins
			// both colour and question; with bits 0 and 6 set, the oval ends LawnGreen and the
			// question is "Is this LED Green?".
			if (BitData.getBit(leds, 6))
			{
				btnPointer.BackColor = Color.LawnGreen;
				lblMessage.Text = "Is this LED Green?";
			}
			if (BitData.getBit(leds, 7))
			{
				btnPointer.BackColor = Color.Red;
				lblMessage.Text = "Is this LED Red?";
			}

			if (BitData.getBit(leds, 1))
				btnBlack.BackColor = Color.Gray;
			else
				btnBlack.BackColor = defaultColor;
			if (BitData.getBit(leds, 2))
				btnRed.BackColor = Color.Red;
			else
				btnRed.BackColor = defaultColor;
			if (BitData.getBit(leds, 3))
				btnGreen.BackColor = Color.LawnGreen;
			else
				btnGreen.BackColor = defaultColor;
			if (BitData.getBit(leds, 4))
				btnBlue.BackColor = Color.Blue;
			else
				btnBlue.BackColor = defaultColor;
			if (BitData.getBit(leds, 5))
				btnEraser.BackColor = Color.Gold;
			else
				btnEraser.BackColor = defaultColor;

			btnYes.Enabled = true;
			btnNo.Enabled = true;

			// Focus on Yes lets the operator confirm from the keyboard.
			btnYes.Focus();
		}

		#endregion
		#region Buttons
		void OnButtonStatusUpdate(ushort buttons, bool pressed)
		{
			this.InvokeIfRequired(() => SetButtonStatus(buttons, pressed));
		}

		private void SetButtonStatus(ushort status, bool pressed)
		{
			Color defaultColor = this.BackColor;
			Color highlight = Color.Gold;

			// A button prompt needs no verdict, so Yes/No are hidden until the next all-off LED
			// command.
			if (btnYes.Visible)
			{
				btnYes.Enabled = false;
				btnYes.Visible = false;
				btnNo.Enabled = false;
				btnNo.Visible = false;
			}

			// The pressed flag picks press or release wording only when some button is
			// highlighted; an all-zero status clears the prompt.
			if (status != 0x00)
			{
				if (pressed)
				{
					lblMessage.Text = "Press and hold the highlighted button";
				}
				else
				{
					lblMessage.Text = "Release the button";
				}
			}
			else
			{
				lblMessage.Text = "";
			}

			// Bits 0 to 8 map in order to pointer, black, red, green, blue, eraser, click,
			// keyboard and orient. The pen ovals reuse their LED colours, and the rest use Gold.
			if (BitData.getBit(status, 0))
				btnPointer.BackColor = Color.Gold;
			else
				btnPointer.BackColor = defaultColor;
			if (BitData.getBit(status, 1))
				btnBlack.BackColor = Color.Gray;
			else
				btnBlack.BackColor = defaultColor;
			if (BitData.getBit(status, 2))
				btnRed.BackColor = Color.Red;
			else
				btnRed.BackColor = defaultColor;
			if (BitData.getBit(status, 3))
				btnGreen.BackColor = Color.LawnGreen;
			else
				btnGreen.BackColor = defaultColor;
			if (BitData.getBit(status, 4))
				btnBlue.BackColor = Color.Blue;
			else
				btnBlue.BackColor = defaultColor;
			if (BitData.getBit(status, 5))
				btnEraser.BackColor = highlight;
			else
				btnEraser.BackColor = defaultColor;
			if (BitData.getBit(status, 6))
				btnClick.BackColor = highlight;
			else
				btnClick.BackColor = defaultColor;
			if (BitData.getBit(status, 7))
				btnKeyBoard.BackColor = highlight;
			else
				btnKeyBoard.BackColor = defaultColor;
			if (BitData.getBit(status, 8))
				btnOrient.BackColor = highlight;
			else
				btnOrient.BackColor = defaultColor;
		}
		#endregion


		#region Messages
		void OnMessageUpdate(MessageStatus messageType, string message)
		{
			this.InvokeIfRequired(() => MessageUpdate(messageType, message));
		}

		void MessageUpdate(MessageStatus messageType, string message)
		{
			switch (messageType)
			{
				// Time replaces the countdown text; other types append to the log, and any
				// unlisted type is ignored.
				case MessageStatus.Time:
					lblTimeOut.Text = message;
					lblTimeOut.Update();
					break;
				case MessageStatus.I2CWrite:
					// Each line is numbered Count + 1, so with three entries the next reads "4
					// ...". Selecting it keeps the newest line in view, and Update repaints at
					// once.
					msgBox.Items.Add((msgBox.Items.Count + 1).ToString() + " " + message);
					msgBox.SetSelected(msgBox.Items.Count - 1, true);
					msgBox.Update();
					break;
				case MessageStatus.I2CRead:
					msgBox.Items.Add((msgBox.Items.Count + 1).ToString() + " " + message);
					msgBox.SetSelected(msgBox.Items.Count - 1, true);
					msgBox.Update();
					break;
				case MessageStatus.I2CError:
					msgBox.Items.Add((msgBox.Items.Count + 1).ToString() + " " + message);
					msgBox.SetSelected(msgBox.Items.Count - 1, true);
					msgBox.Update();
					break;

			}
		}
		#endregion

		#region Yes No evet handler
		/// 
		/// Yes No
		/// 
		private void OnbtnYes_Click(object sender, EventArgs e)
		{
			// Both buttons stay disabled until the next LED command re-enables them, so each
			// command gets exactly one verdict.
			lblMessage.Text = "Wait for next instruction...";
			btnYes.Enabled = false;
			btnNo.Enabled = false;
			task.ConfirmLEDResult(currentLEDCommand,true);
		}

		private void OnbtnNo_Click(object sender, EventArgs e)
		{
			lblMessage.Text = "Wait for next instruction...";
			btnYes.Enabled = false;
			btnNo.Enabled = false;
			task.ConfirmLEDResult(currentLEDCommand, false);
		}
		#endregion

		#region Callback
		private void OnComplete(ITask sender, TaskEventArgs args)
		{
			// Completion may be raised off the UI thread, so Hide is marshalled.
			this.InvokeIfRequired(() => Hide());
		}
		#endregion

		#endregion

		#region Ui Members
		/// <summary>
		/// Explicit Ui members map the interface's Show and Hide onto the form's own methods.
		/// </summary>
		void Ui.Show() { Show(); }

		void Ui.Hide() { Hide(); }
		#endregion
		
	}
}
