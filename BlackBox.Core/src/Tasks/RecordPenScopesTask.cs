/*
 * Records pen-sensor scope data from a touchscreen device. Execute saves each camera's flag for
 * each of the five scope types, enables only scope type 0 on all cameras, and turns on the
 * data-packet report mode after saving its prior state. A StringBuilder passed to
 * CreatePenScopesFile is saved as a CSV entry in the package. SetComplete or Abort restore the
 * saved flags and mode, which needs Execute to have filled them first.
 */
using System;
using System.Text;
using System.IO;

namespace BlackBox.Core.Tasks {
	public class RecordPenScopesTask : AbstractTask {
		RecordPenScopesTask.RecordPenScopesSettings settings;
		private BlackBox.Core.Services.IPackageService packageService;

		private struct RecordPenScopesSettings {
			public uint nScopeCount;
		}

		/// <summary>
		/// Report-mode state read before Execute turns the mode on, and written back on restore.
		/// </summary>
		private bool bOriginalMode;

		//bool[camera / haptribo, scopetype]

		/// <summary>
		/// scope types are
		/// 0 - Pen Sensor
		/// 1 - General 2.0
		/// 2 - Left Right Finger
		/// 3 - Motion
		/// 4 - Pen senosr data packets
		/// </summary>
		private bool[,] bOriginalScopeTypes;

		/// <summary>
		/// Set to 5 in Execute, and must match the second dimension of the saved-flags array that
		/// the restore loop reads.
		/// </summary>
		private uint nScopeTypes;

		public RecordPenScopesTask(string name, int runLimit) : base(name, runLimit) { }

		public uint ScopeCount { get { return settings.nScopeCount; } }

		protected override void Execute() {
			packageService = Context["package"] as BlackBox.Core.Services.IPackageService;
			nScopeTypes = 5;
			bOriginalScopeTypes = new bool[Device.NumCameras, nScopeTypes];
			UpdateSettings();
			RaiseStartEvent(-1);
			for (uint i = 0; i < Device.NumCameras; i++) {
				for (uint j = 0; j < nScopeTypes; j++) {
					bOriginalScopeTypes[i, j] = Durian.Interop.TouchScreen.TouchScreenInterop.NW_GetCamera(Device.Id, i, 0, (Durian.Interop.TouchScreen.ScopeType)j);
				}
			}
			for (uint j = 0; j < nScopeTypes; j++) {
				// With j == 0, only scope type 0 stays enabled, and the other four types are
				// turned off on all cameras.
				Durian.Interop.TouchScreen.TouchScreenInterop.NW_SetAllCameras(Device.Id, (Durian.Interop.TouchScreen.ScopeType)j, j == 0);
			}
			bOriginalMode = Durian.Interop.TouchScreen.TouchScreenInterop.NW_IsReportModeOn(Device.Id, Durian.Interop.TouchScreen.ReportMode.HAPTRIBO_DATA_PACKETS);
			Durian.Interop.TouchScreen.TouchScreenInterop.NW_SetReportMode(Device.Id, Durian.Interop.TouchScreen.ReportMode.HAPTRIBO_DATA_PACKETS, true);
		}

		private void UpdateSettings() {
			settings=new RecordPenScopesTask.RecordPenScopesSettings {
				nScopeCount = 5
			};
			var  model = Context["model"] as Model;
			var appSettings = model.AppSettings;
			// Values from the "RecordPenScopes" settings section replace the default scope count
			// of 5.
			settings = (RecordPenScopesTask.RecordPenScopesSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, Logger, "RecordPenScopes");
		}

		public override void Abort() {
			RestoreOriginalSettings();
			RaiseCompletedEvent(TaskResult.ABORTED, null);
		}

		public bool CreatePenScopesFile(StringBuilder fileContent) {
			try {
				// Empty content writes nothing and returns false.
				if (fileContent.Length > 0) {
					using (StreamWriter writer = new StreamWriter(packageService.CreateAndIncrement("RecordPenScopes.penscopes", "csv", "text/plain").GetStream()))
					{
						writer.Write(fileContent.ToString());
					}
					return true;
				}
			} catch (ObjectDisposedException ex) {
				Logger.Log("RecordPenScopesTask - RecordPenScopes.PenScopes.csv could not be saved. NWZ file already closed.");
				Logger.Log(ex.StackTrace);
			}
			return false;
		}

		public void SetComplete(bool bSuccess) {
			// Only a running task restores settings and reports PASSED or FAILED; otherwise
			// nothing happens.
			if (IsRunning) {
				RestoreOriginalSettings();
				if (bSuccess) {
					RaiseCompletedEvent(TaskResult.PASSED, null);
				}
				else {
					RaiseCompletedEvent(TaskResult.FAILED, null);
				}
			}
		}

		private void RestoreOriginalSettings() {
			for (uint i = 0; i < Device.NumCameras; i++) {
				for (uint j = 0; j < nScopeTypes; j++) {
					Durian.Interop.TouchScreen.TouchScreenInterop.NW_SetCamera(Device.Id, i, 0, (Durian.Interop.TouchScreen.ScopeType)j, bOriginalScopeTypes[i, j]);
				}
			}
			Durian.Interop.TouchScreen.TouchScreenInterop.NW_SetReportMode(Device.Id, Durian.Interop.TouchScreen.ReportMode.HAPTRIBO_DATA_PACKETS, bOriginalMode);
		}
	}
}
