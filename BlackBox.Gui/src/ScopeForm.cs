/*
 * Defines the exception for unsupported scope types and a window that hosts one docked ScopePanel
 * showing channel selection, statistics and scope-type choice. User closes hide the form rather
 * than dispose it, so one instance can be shown again.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.Serialization;

namespace BlackBox.Gui
{
	[Serializable]
	public sealed class ScopeTypeNotSupportedException : Exception
	{
		#region Constructors

		public ScopeTypeNotSupportedException()
			: this("The provided scope type is not supported for this operation.")
		{ }

		public ScopeTypeNotSupportedException(string message)
			: base(message)
		{ }

		public ScopeTypeNotSupportedException(string message, Exception innerException)
			: base(message, innerException)
		{ }

		/// <summary>
		/// The runtime calls this to rebuild the exception during deserialization.
		/// </summary>
		private ScopeTypeNotSupportedException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{ }
		#endregion
	}
	public class ScopeForm : Form
	{
		public ScopePanel scopePanel;
		#region Windows Form Designer generated code
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}

			}
			base.Dispose(disposing);
		}


		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.scopePanel = new BlackBox.Gui.ScopePanel();
			this.SuspendLayout();
			// 
			// scopePanel
			// 
			this.scopePanel.Device = null;
			this.scopePanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.scopePanel.ExecutionEnvironment = null;
			this.scopePanel.Location = new System.Drawing.Point(0, 0);
			this.scopePanel.Name = "scopePanel";
			this.scopePanel.ShowSingleChannelModeSelector = false;
			this.scopePanel.ShowLedWaveformsCheckBox = false;
			this.scopePanel.ShowFilteredCheckBox = false;
			this.scopePanel.ShowNormalisedCheckBox = false;
			this.scopePanel.ShowReferenceCheckBox = false;
			this.scopePanel.ShowPeakDetectCheckBox = false;
			this.scopePanel.ShowSaveReferenceScopesButton = false;
			this.scopePanel.ShowResetFilteredScopesButton = false;
			this.scopePanel.ShowReportMode = false;
			this.scopePanel.ShowChannelSelection = true;
			this.scopePanel.ShowScopeStats = true;
			this.scopePanel.ShowScopeTypeSelection = true;
			this.scopePanel.SingleChannelModeEnabled = false;
			this.scopePanel.ShowOpticalPixelsCheckBox = false;
			this.scopePanel.Size = new System.Drawing.Size(284, 262);
			this.scopePanel.TabIndex = 0;
			// 
			// ScopeForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Location = new System.Drawing.Point(10, 10);
			this.ClientSize = new System.Drawing.Size(284, 262);
			this.Controls.Add(this.scopePanel);
			this.Name = "ScopeForm";
			this.Text = "Scopes";
			this.KeyPreview = true;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ScopeForm_FormClosing);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ScopeForm_FormKeyUp);
			this.ResumeLayout(false);
		}
		#endregion
		
		public ScopeForm() {
			InitializeComponent();
		}

		private void ScopeForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// A user close is cancelled and the window hidden, so the instance and its
			// panel state can be shown again. Every other close reason lets it really close.
			if (e.CloseReason == CloseReason.UserClosing)
			{
				this.Hide();
				e.Cancel = true;
			}
		}

		private void ScopeForm_FormKeyUp(object sender, KeyEventArgs e)
		{
			// This handler is wired to KeyDown and KeyPreview is on, so it runs even when the
			// panel has focus. Any key pressed while Ctrl and Shift are held hides the window.
			if (e.Control && e.Shift)
			{
				this.Hide();
			}
		}
	}
}
