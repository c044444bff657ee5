using System;
using System.IO;
using System.Linq;
using BlackBox.Core.AppSettings;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
	/// <summary>
	/// Class for load settings from file task.
	/// </summary>
	public class LoadSettingsFromFileTask : AbstractTask
	{
		#region Structs

		/// <summary>
		/// Defines the struct of Load Settings From File Task setting.
		/// </summary>
		private struct LoadSettingsFromFileTaskSettings
		{
			/// <summary>
			/// Indicates if the setting file is named by model and serial number, like KON3208-0000000.xml
			/// If not, the task will load the setting file named as dspsettings.xml, which is compatible with CVT/DVT1 and some forward model.
			/// </summary>
			public bool bNameAfterModelSerial;
		}
		#endregion

		#region Fields

		/// <summary>
		/// Store the load settings from file task setting in memory.
		/// </summary>
		private LoadSettingsFromFileTaskSettings settings;

		/// <summary>
		/// Store the name of the task in session, default is LoadSettingsFromFileTask.
		/// </summary>
		private string name;

		private static readonly string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "JalreFen\\Settings\\");

		#endregion

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the LoadSettingsFromFileTask class.
		/// </summary>
		public LoadSettingsFromFileTask(string name, int runLimit)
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

            if (!this.settings.bNameAfterModelSerial)
            {
                LoadSettingsFromFile("dspsettings.xml");
            }
        }

        /// <summary>
        /// Load settings from file, in *.xml
        /// </summary>
        private void LoadSettingsFromFile(string fileName)
        {
            string settingFile = filePath + fileName;
            if (File.Exists(settingFile))// Check if file existed.
            {
                if (TouchScreenInterop.NW_LoadSettingsXML(this.Device.Id, settingFile))
                {
                    this.Logger.Log("LoadSettingsFromFileTask - Settings loaded from " + settingFile);
                    File.Delete(settingFile); // We don't need the setting file any more.
                    
                    this.RaiseCompletedEvent(TaskResult.PASSED);
                }
                else
                {
                    // Check device connection and settings file format.
                    this.RaiseCompletedEvent(TaskResult.FAILED, "Settings are not loaded");
                }
            }
            else // Likely that current build is CVT/DVT1.
            {
                this.RaiseCompletedEvent(TaskResult.FAILED, fileName + " does not exist.");
            }
        }

        public void LoadSettingsWithBarcode(string barcode)
        {
            if (String.IsNullOrEmpty(barcode))
            {
                this.RaiseProgressEvent(ProgressState.ResetBarcode);
                return;
            }

            string fileName = barcode.Replace("DSP", "") + ".xml";
            this.LoadSettingsFromFile(fileName);
        }

		/// <summary>
		/// Update the settings from file.
		/// </summary>
		private void UpdateSettings()
		{
			// Read the settings from applicationSettings.xml while the task is executed.
			ApplicationSetting applicationSetting = (this.Context["model"] as Model).AppSettings;

			// Set defaults
			this.settings = new LoadSettingsFromFileTaskSettings();
			this.settings.bNameAfterModelSerial = true;

			// The values will be stored to setttings.txt by Wraper.
			this.settings = (LoadSettingsFromFileTaskSettings)TaskCommon.UpdateSettingsFromFile(this.settings, applicationSetting, this.Logger, this.name);
		}
		#endregion
	}
}
