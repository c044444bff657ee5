/*
 * Plots the latest scope received from the device, one trace per camera, in the ScopeForm. The
 * Show* flags are the form's layout choices for selectors this plain plot does not draw.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BlackBox.Core;
using BlackBox.Core.Tasks;
using Durian.Interop.TouchScreen;

namespace BlackBox.Gui
{
	public class ScopePanel : Control
	{
		private static readonly Color[] traceColors = { Color.Red, Color.Green, Color.Blue, Color.Orange, Color.Purple, Color.Brown };

		private IDevice device;
		/// <summary>
		/// The last scope of each camera, keyed by camera; written on the device's callback thread
		/// and read while painting, so both lock it.
		/// </summary>
		private readonly Dictionary<byte, uint[]> scopes = new Dictionary<byte, uint[]>();

		public ScopePanel()
		{
			DoubleBuffered = true;
			BackColor = Color.White;
		}

		/// <summary>
		/// Setting a device clears the plot and follows that device's scopes instead of the previous
		/// one's.
		/// </summary>
		public IDevice Device
		{
			get { return device; }
			set
			{
				if (device != null)
				{
					device.ScopeReceived -= OnScopeReceived;
				}
				device = value;
				lock (scopes)
				{
					scopes.Clear();
				}
				if (device != null)
				{
					device.ScopeReceived += OnScopeReceived;
				}
				Invalidate();
			}
		}

		public ExecutionEnvironment ExecutionEnvironment { get; set; }

		#region Layout flags
		public bool ShowSingleChannelModeSelector { get; set; }
		public bool ShowLedWaveformsCheckBox { get; set; }
		public bool ShowFilteredCheckBox { get; set; }
		public bool ShowNormalisedCheckBox { get; set; }
		public bool ShowReferenceCheckBox { get; set; }
		public bool ShowPeakDetectCheckBox { get; set; }
		public bool ShowSaveReferenceScopesButton { get; set; }
		public bool ShowResetFilteredScopesButton { get; set; }
		public bool ShowReportMode { get; set; }
		public bool ShowChannelSelection { get; set; }
		public bool ShowScopeStats { get; set; }
		public bool ShowScopeTypeSelection { get; set; }
		public bool SingleChannelModeEnabled { get; set; }
		public bool ShowOpticalPixelsCheckBox { get; set; }
		#endregion

		private void OnScopeReceived(IDevice sender, byte camera, byte led, ScopeType scopeType, uint[] data)
		{
			lock (scopes)
			{
				scopes[camera] = data;
			}
			if (IsHandleCreated)
			{
				BeginInvoke((MethodInvoker)Invalidate);
			}
		}

		/// <summary>
		/// Each trace spans the full width; the vertical scale is the largest sample of all traces.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			lock (scopes)
			{
				uint max = 1;
				foreach (uint[] data in scopes.Values)
				{
					foreach (uint sample in data)
					{
						if (sample > max)
						{
							max = sample;
						}
					}
				}
				foreach (KeyValuePair<byte, uint[]> scope in scopes)
				{
					uint[] data = scope.Value;
					if (data.Length < 2)
					{
						continue;
					}
					PointF[] points = new PointF[data.Length];
					for (int i = 0; i < data.Length; i++)
					{
						points[i] = new PointF(i * (Width - 1f) / (data.Length - 1), (Height - 1) * (1f - (float)data[i] / max));
					}
					using (Pen pen = new Pen(traceColors[scope.Key % traceColors.Length]))
					{
						e.Graphics.DrawLines(pen, points);
					}
				}
			}
		}
	}
}
