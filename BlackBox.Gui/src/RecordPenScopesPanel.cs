/*
 * Records camera scope data while a single pen touch is held, then turns it into a pen scopes file
 * for a RecordPenScopesTask. Assigning Task registers touch-packet and scope-data callbacks for
 * the task's device. OnYPacketData sets the touching flag, and OnScopeData counts scopes, appends
 * rows through RecordPenScopes and redraws the progress circle. When the count reaches its target,
 * the buffered text goes to CreatePenScopesFile and SetComplete. Completion and Close unregister
 * the callbacks.
 */
namespace BlackBox.Gui {
	using System;
	using System.Windows.Forms;
	using System.Drawing;
	using BlackBox.Core.Tasks;
	using Durian.Interop.TouchScreen;
	using System.Text;

	internal class RecordPenScopesPanel : AbstractPanel, Ui {
		private ITask task;
		/// <summary>
		/// The delegates given to the interop are kept in fields so they stay referenced while
		/// native code holds them. The same instances are passed back to remove them.
		/// </summary>
		private YPacketDataCallback OnYPacketDataCallback;
		private ScopeDataCallback OnScopeDataCallback;

		private bool bTouching;
		/// <summary>
		/// The number of scopes to count per touch: NumCameras times (ScopeCount + 2). The first
		/// NumCameras * 2 of these are skipped.
		/// </summary>
		private uint nScopesToWait;
		private uint nScopeCount;
		private StringBuilder fileContent;
		private uint nNumPixels;

		private Label labelInstructions;
		private ApertureTarget target;

		public RecordPenScopesPanel() : base() {
			HideInfoPanel = true;
			Dock = DockStyle.Fill;
			DoubleBuffered = true;

			fileContent = new StringBuilder();

			labelInstructions = new Label();
			labelInstructions.Text = "Use the pen to touch the centre of the screen until the circle is filled up";
			labelInstructions.Font = new Font(labelInstructions.Font.Name, 15);
			labelInstructions.AutoSize = true;
			labelInstructions.Location = new Point(Size.Width / 2 - labelInstructions.Size.Width / 2, Size.Height / 3);
			labelInstructions.TextAlign = ContentAlignment.MiddleCenter;
			this.Controls.Add(labelInstructions);
		}

		public Type OwnedTaskType {
			get {
				return typeof(RecordPenScopesTask);
			}
		}

		public ITask Task {
			get {
				return task;
			}
			set {
				if (task != null) {
					RecordPenScopesTask penTask = task as RecordPenScopesTask;
					TouchScreenInterop.NW_RemoveYPacketDataCallback(penTask.Device.Id, OnYPacketDataCallback);
					OnYPacketDataCallback -= OnYPacketData;
					TouchScreenInterop.NW_RemoveScopeDataCallback(penTask.Device.Id, OnScopeDataCallback);
					OnScopeDataCallback -= OnScopeData;

					task.Completing -= OnComplete;
					if (target != null) {
						target = null;
					}
				}

				task = value;

				if (task != null) {
					task.Completing += OnComplete;
					RecordPenScopesTask penTask = task as RecordPenScopesTask;
					bTouching = false;
					nNumPixels = penTask.Device.TotalPixels;
					fileContent.Clear();
					nScopeCount = 0;
					// For 2 cameras and a ScopeCount of 5, this gives 2 * 7 = 14.
					nScopesToWait = penTask.Device.NumCameras * (penTask.ScopeCount + 2);

					OnYPacketDataCallback += OnYPacketData;
					TouchScreenInterop.NW_AddYPacketDataCallback(penTask.Device.Id, OnYPacketDataCallback);
					OnScopeDataCallback += OnScopeData;
					TouchScreenInterop.NW_AddScopeDataCallback(penTask.Device.Id, OnScopeDataCallback);
				}
			}
		}

		private void OnComplete(ITask sender, TaskEventArgs args) {
			this.InvokeIfRequired(() => {
				if (task != null) {
					RecordPenScopesTask penTask = task as RecordPenScopesTask;
					TouchScreenInterop.NW_RemoveYPacketDataCallback(penTask.Device.Id, OnYPacketDataCallback);
					OnYPacketDataCallback -= OnYPacketData;
					TouchScreenInterop.NW_RemoveScopeDataCallback(penTask.Device.Id, OnScopeDataCallback);
					OnScopeDataCallback -= OnScopeData;
					task.Completing -= OnComplete;
				}
				Hide();
			});
		}

		public void Close() {
			if (task != null) {
				RecordPenScopesTask penTask = task as RecordPenScopesTask;
				TouchScreenInterop.NW_RemoveYPacketDataCallback(penTask.Device.Id, OnYPacketDataCallback);
				OnYPacketDataCallback -= OnYPacketData;
				TouchScreenInterop.NW_RemoveScopeDataCallback(penTask.Device.Id, OnScopeDataCallback);
				OnScopeDataCallback -= OnScopeData;
			}
		}

		protected override void OnResize(EventArgs e) {
			base.OnResize(e);
			labelInstructions.Location = new Point(Size.Width / 2 - labelInstructions.Size.Width / 2, Size.Height / 5);
		}

		private void OnYPacketData(uint deviceId, YPacket[] touchPacket, uint p_nNumTouches, ref TriangulationError tError) {
			if (task != null) {
				// Counts as touching only when exactly one touch is reported and its status is 2.
				// Anything else clears the flag.
				if (p_nNumTouches == 1 && touchPacket[0].nStatus == 2) {
					bTouching = true;
				} else {
					bTouching = false;
				}
			}
		}

		private void OnScopeData(uint deviceId, byte camera, byte led, ScopeType scopeType, uint length, uint[] data) {
			if (task != null) {
				RecordPenScopesTask penTask = task as RecordPenScopesTask;
				if (bTouching) {
					nScopeCount++;

					// With 2 cameras and 14 to wait, scopes 1 to 4 are skipped and scopes 5 to 14
					// are recorded, which gives NumCameras * ScopeCount rows.
					if (nScopeCount > penTask.Device.NumCameras * 2 && nScopeCount <= nScopesToWait) {
						RecordPenScopes(camera, led, scopeType, data);
					}
				} else if (!bTouching && nScopeCount > 0 && nScopeCount <= nScopesToWait) {
					nScopeCount = 0;
					fileContent.Clear();
				}

				this.InvokeIfRequired(() => {
					FillTarget(nScopeCount, nScopesToWait);
				});

				// Fires when the scope that brings the count exactly to the target arrives.
				if (nScopeCount == nScopesToWait) {
					penTask.SetComplete(penTask.CreatePenScopesFile(fileContent));
				}
			}
		}

		private void RecordPenScopes(uint camera, uint led, ScopeType scopeType, uint[] data) {
			string s;
			switch (scopeType) {
				case ScopeType.eScopeConf:
					s = "C";
					break;
				case ScopeType.eScopeTarg:
					s = "T";
					break;
				case ScopeType.eScopeMask:
					s = "NAS";
					break;
				case ScopeType.eScopeAcne:
					s = "A";
					break;
				default:
					s = scopeType.ToString();
					break;
			}

			uint[] scopeData = new uint[nNumPixels];
			// Only the first nNumPixels values are kept, so data must hold at least that many or
			// Array.Copy throws.
			Array.Copy(data, scopeData, (long)nNumPixels);
			// Each row holds the type code and camera, then L and the LED, then the pixel values,
			// for example T0,L1,12,15.
			fileContent.AppendFormat("{0}{1},L{2}", s, camera, led);

			for (uint j = 0; j < scopeData.Length; j++) {
				fileContent.AppendFormat(",{0}", scopeData[j]);
			}
			fileContent.AppendLine();
		}

		private void FillTarget(uint p_nScopeCount, uint p_nScopesToWait) {
			if (target == null) {
				// The first call only creates a 60-pixel circle centred in the panel. Later calls
				// set its completion, so 7 of 14 gives 0.5, capped at 1.
				target = new ApertureTarget(new Point((Size.Width - 60) / 2, (Size.Height - 60) / 2), 60);
			} else {
				float completion = p_nScopeCount / (float)p_nScopesToWait;
				target.Completion = completion > 1.0f ? 1.0f : completion;
			}
			using (Graphics g = CreateGraphics()) {
				target.Fill(g, Color.Yellow, Color.Green);
			}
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
