using System;
using System.Linq;
using BlackBox.Core.AppSettings;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
	/// <summary>
	/// Class for general barcode scan task.
	/// </summary>
	public class GeneralBarcodeScanTask : AbstractTask
	{
		#region Structs

		/// <summary>
		/// Defines the struct of General Barcode Scan Task setting.
		/// </summary>
		private struct GeneralBarcodeScanSettings
		{
			/// <summary>
			/// Indicates whether the barcode is smart barcode.
			/// </summary>
			public bool bSMARTBarcode;

			/// <summary>
			/// The length of barcode.
			/// </summary>
			public int nBarcodeLength;
		}

		#endregion

		#region Fields

		/// <summary>
		/// Store the general barcode scan setting in memory.
		/// </summary>
		private GeneralBarcodeScanSettings settings;

		/// <summary>
		/// Store the name of the task in session, default is GeneralBarcodeScanTask.
		/// </summary>
		private string name;

		#endregion

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the GeneralBarcodeScanTask class.
		/// </summary>
		public GeneralBarcodeScanTask(string name, int runLimit)
			: base(name, runLimit) // NOTE: The name will be modified for SessionList if there are more than one task with same name.
		{
			this.name = name.Replace(" ", "");
		}

		#endregion

		#region Methods

		/// <summary>
		/// Update the settings for the task by reading the values store in file or using the default values.
		/// Record the settings when function start.
		/// </summary>
		protected override void Execute()
		{
			// Read settings from file.
			this.UpdateSettings();

			// Record and check log and settings(in SIL, PROD, DEVEL mode).
			this.RaiseStartEvent(-1);
		}

        public void RecordBarcode(string barcode)
        {
            bool taskPass = false;
            if (String.IsNullOrEmpty(barcode))
            {
                this.RaiseProgressEvent(ProgressState.ResetBarcode);
            }
            else
            {
                if (this.settings.bSMARTBarcode)
                {
                    if (barcode.Length != this.settings.nBarcodeLength)
                    {
                        this.Logger.Log("GeneralBarcodeScanTask - Invalid barcode : " + barcode);
                        this.RaiseProgressEvent(ProgressState.ResetBarcode);
                    }
                    else
                    {
                        taskPass = true;
                        this.Context["smartBarcode"] = barcode;
                    }
                }
                else
                {
                    taskPass = true;
                }
            }
            
            if (taskPass)
            {
                this.Logger.Log("GeneralBarcodeScanTask - Scanned barcode : " + barcode);
                this.RaiseCompletedEvent(TaskResult.PASSED);
            }
        }

		/// <summary>
		/// Update the settings from file.
		/// </summary>
		private void UpdateSettings()
		{
			// Read the settings from applicationSettings.xml while the task is executed.
			ApplicationSetting applicationSetting = (this.Context["model"] as Model).AppSettings;

			// Set defaults
			this.settings = new GeneralBarcodeScanSettings();
			this.settings.bSMARTBarcode = false;
			this.settings.nBarcodeLength = 13;

			// The values will be stored to setttings.txt by Wraper.
			this.settings = (GeneralBarcodeScanSettings)TaskCommon.UpdateSettingsFromFile(this.settings, applicationSetting, this.Logger, this.name);
		}
		#endregion
	}
}
