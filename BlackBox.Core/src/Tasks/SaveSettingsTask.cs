/*
 * Saves the connected device's settings, in binary or XML format, into a new file created by the
 * package service from the task context. Execute raises the start event and calls
 * Device.UpdateSettings before saving. It then picks the file extension and writes through a
 * stream that is closed before PASSED is raised.
 */
using System;

using Durian.Interop.TouchScreen;

using BlackBox.Core;
using BlackBox.Core.Services;

using System.IO;

namespace BlackBox.Core.Tasks
{
    #region public class SaveSettingsTask : AbstractTask
    public class SaveSettingsTask : AbstractTask
    {
        readonly string filename;
        readonly SettingFileFormat format;

        #region Constructor(s)
        public SaveSettingsTask(string name, string filename, SettingFileFormat format, int runLimit)
            : base(name, runLimit)
        {
            this.filename = filename;
            this.format = format;
        }
        #endregion

        #region Protected Overrideable AbstractTask Methods
        protected override void Execute()
        {
            string extension;

            this.RaiseStartEvent(-1);

            if (Device != null)
            {
                Device.UpdateSettings();

                IPackageService package = this.Context["package"] as IPackageService;

                // BINARY maps to the extension vxx and XML to xml. Any other format is logged and
                // saved with the extension unknown. The content type passed is "text/xml" for
                // every format.
                switch (format)
                {
                    case SettingFileFormat.BINARY:
                        extension = "vxx";
                        break;

                    case SettingFileFormat.XML:
                        extension = "xml";
                        break;

                    default:
                        Logger.Log("SaveSettingsTask - format {0} not recognised", format);
                        extension = "unknown";
                        break;
                }

                try
                {
                    using (Stream w = package.CreateAndIncrement(filename, extension, "text/xml").GetStream())
                    {
                        Device.SaveSettings(format, w);
                    }

                    this.RaiseCompletedEvent(TaskResult.PASSED, null);
                }
                catch (ObjectDisposedException ee)
                {
                    Logger.Log("SaveSettingsTask - {0}.{1} could not be saved. NWZ file already closed.", filename, extension);
                    Logger.Log(ee.StackTrace);
                    RaiseCompletedEvent(TaskResult.FAILED, "Could not write to NWZ file.");
                }
            }
            else
            {
                // Without a device, the task fails at once and writes nothing.
                this.RaiseCompletedEvent(TaskResult.FAILED, "No device connected.");
            }
        }
        #endregion        
    }
    #endregion
}
