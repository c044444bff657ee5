using System;
using System.IO;
using System.Linq;
using BlackBox.Core.AppSettings;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
	/// <summary>
	/// Class for save settings to file task.
	/// </summary>
	public class SaveSettingsToFileTask : AbstractTask
	{
		#region Structs

		/// <summary>
		/// Defines the struct of Save Settings to File Task setting.
		/// </summary>
		private struct SaveSettingsToFileTaskSettings
		{
			/// <summary>
			/// Indicates if the setting file is named by model and serial number, like KON3208-0000000.xml
			/// If not, the task will save the setting file named as dspsettings.xml, which is compatible with CVT/DVT1 and some forward model.
			/// </summary>
			public bool bNameAfterModelSerial;
		}
		#endregion

		#region Fields

		/// <summary>
		/// Store the save settings to file task setting in memory.
		/// </summary>
		private SaveSettingsToFileTaskSettings settings;

		/// <summary>
		/// Store the name of the task in session, default is SaveSettingsToFileTask.
		/// </summary>
		private string name;

		private static readonly string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "JalreFen\\Settings\\");

		#endregion

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the SaveSettingsToFileTask class.
		/// </summary>
		public SaveSettingsToFileTask(string name, int runLimit)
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

            string fileName;
            
            if (this.settings.bNameAfterModelSerial)
            {
                fileName = Device.ModelNumber + "-" + string.Format("{0:d7}", Device.SerialNumber) + ".xml";
            }
            else
            {
                fileName = "dspsettings.xml";
            }

            string settingFile = filePath + fileName;
            if (File.Exists(settingFile))
            {
                File.Delete(settingFile);
            }

            // API requires the file path is existing.
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }

            // Save the settings to file.
            if (TouchScreenInterop.NW_SaveSettingsXML(this.Device.Id, settingFile))
            {
                this.Logger.Log("SaveSettingsToFileTask - Settings are saved to " + settingFile);
                this.RaiseCompletedEvent(TaskResult.PASSED);
            }
            else
            {
                this.RaiseCompletedEvent(TaskResult.FAILED, "Device settings are not saved");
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
			this.settings = new SaveSettingsToFileTaskSettings();
			this.settings.bNameAfterModelSerial = true;

			// The values will be stored to setttings.txt by Wraper.
			this.settings = (SaveSettingsToFileTaskSettings)TaskCommon.UpdateSettingsFromFile(this.settings, applicationSetting, this.Logger, this.name);
		}
		#endregion
	}
}
