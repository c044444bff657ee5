/*
 * Plots the latest scope received from the device, one trace per camera, in the ScopeForm. It
 * turns the device's stream of the chosen scope type on; the ScopeForm's Show* flags show the
 * scope-type choice, the channel (camera) selection and each plotted scope's statistics. The other
 * Show* flags are layout choices for selectors this plain plot does not draw.
 */
using System;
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
		private ScopeType scopeType = ScopeType.SCOPE_NORMAL;
		private readonly ComboBox scopeTypeBox = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
		private readonly CheckedListBox channelList = new CheckedListBox { Dock = DockStyle.Left, Width = 90, CheckOnClick = true };
		private readonly Label statsLabel = new Label { Dock = DockStyle.Bottom, AutoSize = true };
		/// <summary>
		/// The last scope of each camera, keyed by camera; written on the device's callback thread
		/// and read while painting, so both lock it.
		/// </summary>
		private readonly Dictionary<byte, uint[]> scopes = new Dictionary<byte, uint[]>();

		public ScopePanel()
		{
			DoubleBuffered = true;
			BackColor = Color.White;
			scopeTypeBox.Items.AddRange(new object[] { "SCOPE_NORMAL", "SCOPE_TRIGGER", "SCOPE_NO_AMBIENT", "SCOPE_AMBIENT_ONLY", "SCOPE_LED" });
			scopeTypeBox.SelectedIndex = 0;
			scopeTypeBox.SelectedIndexChanged += (s, e) => SwitchStream((ScopeType)Enum.Parse(typeof(ScopeType), (string)scopeTypeBox.SelectedItem));
			// The check changes after ItemCheck, so the view follows it a message later.
			channelList.ItemCheck += (s, e) => { if (IsHandleCreated) BeginInvoke((MethodInvoker)UpdateView); };
			Controls.AddRange(new Control[] { channelList, statsLabel, scopeTypeBox });
		}

		/// <summary>
		/// The form sets the Show* flags before the panel is created.
		/// </summary>
		protected override void OnCreateControl()
		{
			base.OnCreateControl();
			scopeTypeBox.Visible = ShowScopeTypeSelection;
			channelList.Visible = ShowChannelSelection;
			statsLabel.Visible = ShowScopeStats;
		}

		/// <summary>
		/// Setting a device clears the plot, turns the previous device's scope stream off and the
		/// new one's on, and follows that device's scopes; its cameras are the channels.
		/// </summary>
		public IDevice Device
		{
			get { return device; }
			set
			{
				if (device != null)
				{
					device.ScopeReceived -= OnScopeReceived;
					TouchScreenInterop.NW_SetAllCameras(device.Id, scopeType, false);
				}
				device = value;
				lock (scopes)
				{
					scopes.Clear();
				}
				if (device != null)
				{
					if (channelList.Items.Count != device.NumCameras)
					{
						channelList.Items.Clear();
						for (int camera = 0; camera < device.NumCameras; camera++)
						{
							channelList.Items.Add("Camera " + camera, true);
						}
					}
					device.ScopeReceived += OnScopeReceived;
					TouchScreenInterop.NW_SetAllCameras(device.Id, scopeType, true);
				}
				UpdateView();
			}
		}

		/// <summary>
		/// Streams the chosen scope type instead of the previous one.
		/// </summary>
		private void SwitchStream(ScopeType type)
		{
			IDevice current = device;
			Device = null;
			scopeType = type;
			Device = current;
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

		private void OnScopeReceived(IDevice sender, byte camera, byte led, ScopeType type, uint[] data)
		{
			if (type != scopeType)
			{
				return;
			}
			lock (scopes)
			{
				scopes[camera] = data;
			}
			if (IsHandleCreated)
			{
				BeginInvoke((MethodInvoker)UpdateView);
			}
		}

		/// <summary>
		/// The scopes of the checked channels, by camera; the caller holds the lock.
		/// </summary>
		private IEnumerable<KeyValuePair<byte, uint[]>> Shown()
		{
			foreach (KeyValuePair<byte, uint[]> scope in scopes)
			{
				if (scope.Key >= channelList.Items.Count || channelList.GetItemChecked(scope.Key))
				{
					yield return scope;
				}
			}
		}

		/// <summary>
		/// Shows each plotted scope's minimum, maximum and mean, and redraws the plot.
		/// </summary>
		private void UpdateView()
		{
			string stats = string.Empty;
			lock (scopes)
			{
				foreach (KeyValuePair<byte, uint[]> scope in Shown())
				{
					uint min = uint.MaxValue, max = 0;
					double sum = 0;
					foreach (uint sample in scope.Value)
					{
						min = Math.Min(min, sample);
						max = Math.Max(max, sample);
						sum += sample;
					}
					stats += string.Format("Camera {0}: min {1}, max {2}, mean {3:0.0}{4}", scope.Key, min, max, sum / Math.Max(1, scope.Value.Length), Environment.NewLine);
				}
			}
			statsLabel.Text = stats.TrimEnd();
			Invalidate();
		}

		/// <summary>
		/// Each trace spans the width the selectors leave; the vertical scale is the largest sample
		/// of all traces.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Rectangle area = Rectangle.FromLTRB(channelList.Visible ? channelList.Right : 0, scopeTypeBox.Visible ? scopeTypeBox.Bottom : 0,
			                                    Width, statsLabel.Visible ? statsLabel.Top : Height);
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
				foreach (KeyValuePair<byte, uint[]> scope in Shown())
				{
					uint[] data = scope.Value;
					if (data.Length < 2)
					{
						continue;
					}
					PointF[] points = new PointF[data.Length];
					for (int i = 0; i < data.Length; i++)
					{
						points[i] = new PointF(area.Left + i * (area.Width - 1f) / (data.Length - 1), area.Top + (area.Height - 1) * (1f - (float)data[i] / max));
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
