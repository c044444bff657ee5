/*
 * Runs a corner-touch test on a touchscreen device. Execute reads the model and package from
 * Context and loads the settings. It records every camera's five scope flags and turns them all
 * off, then switches on a report mode and starts streaming raw data to a capture file. The run
 * ends through either Abort or SetComplete, and both undo the same steps. They stop the captures,
 * put back the saved report modes and camera flags, save an annotated screenshot to the package
 * and raise the completed event. Execute must run first, because teardown reads the settings and
 * saved values it stores.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BlackBox.Core.AppSettings;
using BlackBox.Core.Services;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    public class CornerTestTask : AbstractTask
    {
        public CornerTestTask(String name, int runLimit)
            : base(name, runLimit)
        { }

        public ApplicationSetting AppSettings
        {
            get { return appSettings; }
            set { appSettings = value; }
        }

        public IPackageService PackageService
        {
            get { return packageService; }
            set { packageService = value; }
        }

        /// <summary>
        /// Callback that supplies the current screen image. If it is null or returns null, no
        /// screenshot is saved.
        /// </summary>
        public Func<Bitmap> OnScreenCapture { get; set; }

        protected override void Execute()
        {
            // Context must hold a Model under "model", or this line throws NullReferenceException.
            // A missing "package" entry only leaves packageService null until a screenshot is
            // saved.
            appSettings = (Context["model"] as Model).AppSettings;
            packageService = Context["package"] as IPackageService;

            // Get the cornertest settings.
            this.UpdateSettings();

            RaiseStartEvent(-1);

            // Each camera's flag for scopes 0 to 4 on RMI page 0 is stored before it is cleared.
            // RestoreCameras then writes back exactly these values, so the array must be filled
            // before any teardown runs.
            oldCamera = new bool[Device.NumCameras][];
            for (uint which = 0; which < Device.NumCameras; ++which)
            {
                oldCamera[which] = new bool[5];
                for (uint scope = 0; scope < 5; ++scope)
                {
                    oldCamera[which][scope] = TouchScreenInterop.NW_GetCamera(Device.Id, which, 0 /*RMI page*/,
                        (ScopeType)scope);
                    TouchScreenInterop.NW_SetCamera(Device.Id, which, 0 /*RMI page*/, (ScopeType)scope, false);
                }
            }

            // Set data recording.
            if (settings.bAllowOffscreenTouches)
            {
                // bOriginalMode holds the prior state of whichever report mode this branch
                // enables. Teardown must branch on the same setting so it restores the matching
                // mode.
                bOriginalMode = TouchScreenInterop.NW_IsReportModeOn(Device.Id, ReportMode.OFFSCREEN_TOUCHES);
                TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.OFFSCREEN_TOUCHES, true);
                TouchScreenInterop.NW_SetOffscreenMode(Device.Id, (uint)OffscreenModes.OM_ENGINEERING);
                // Raw data goes to a named capture file until the matching Stop call in teardown.
                TouchScreenInterop.NW_StartOffscreenDataCapture(Device.Id, "cornertest.offscreen");
            }
            else
            {
                bOriginalMode = TouchScreenInterop.NW_IsReportModeOn(Device.Id, ReportMode.X_PACKET);
                TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.X_PACKET, true);
                TouchScreenInterop.NW_StartYPacketDataCapture(Device.Id, "cornertest.ypacketdata");
            }

            if (settings.bRecordEdgePackets)
            {
                // bOriginalRPacketMode is only assigned when edge packets are recorded. Teardown
                // reads it only under the same condition.
                bOriginalRPacketMode = TouchScreenInterop.NW_IsReportModeOn(Device.Id, ReportMode.RSTACK);
                TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.RSTACK, true);
                TouchScreenInterop.NW_StartRPacketDataCapture(Device.Id, "cornertest.edgepacket");
            }
        }

        /// <summary>
        /// Reports ABORTED instead of PASSED or FAILED, and unlike SetComplete it does not check
        /// IsRunning. The callback runs here only to see whether an image exists. SaveDrawScreen
        /// then calls it again for the image it saves.
        /// </summary>
        public override void Abort()
        {
            if (OnScreenCapture != null)
            {
                Bitmap screenCapture = OnScreenCapture();
                if (screenCapture != null)
                {
                    this.SaveDrawScreen();
                }
            }

            // Return data recording.
            if (settings.bAllowOffscreenTouches)
            {
                TouchScreenInterop.NW_StopOffscreenDataCapture(Device.Id);
                TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.OFFSCREEN_TOUCHES, bOriginalMode);
                // Offscreen mode goes back to normal rather than to a value saved in Execute.
                TouchScreenInterop.NW_SetOffscreenMode(Device.Id, (uint)OffscreenModes.OM_NORMAL);
            }
            else
            {
                TouchScreenInterop.NW_StopYPacketDataCapture(Device.Id);
                TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.X_PACKET, bOriginalMode);
            }

            if (settings.bRecordEdgePackets)
            {
                TouchScreenInterop.NW_StopRPacketDataCapture(Device.Id);
                TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.RSTACK, bOriginalRPacketMode);
            }

            // Cameras are re-enabled only after the captures have stopped and the report modes are
            // restored.
            RestoreCameras();

            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }

        public Size GetScreenSizeInMM
        {
            get
            {
                ushort dimensionX, dimensionY;
                // Both values are read as unsigned 16-bit settings from the palm-rejection node
                // and widened to int by the Size constructor, in the order they were read.
                TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.PALM_REJECTION, ChildNode.PRM_LCD_WIDTH, out dimensionX);
                TouchScreenInterop.NW_GetSetting16(Device.Id, false, ParentNode.PALM_REJECTION, ChildNode.PRM_LCD_HEIGHT, out dimensionY);

                return new Size(dimensionX, dimensionY);
            }
        }

        public Size GetCornerSizeInMM
        {
            get
            {
                Size screen = GetScreenSizeInMM;
                // Both sides come from the screen width, so the corner is square. For example, a
                // width of 300 with a multiplier of 0.1 gives 30 by 30. The int cast truncates, so
                // 29.9 becomes 29.
                return new Size((int)(screen.Width * settings.dCornerSizeMultiplier), (int)(screen.Width * settings.dCornerSizeMultiplier));
            }
        }

        public SizeF GetCornerThicknessInMM
        {
            get
            {
                // One thickness value is used for both axes.
                return new SizeF((float)settings.dCornerThickness, (float)settings.dCornerThickness);
            }
        }

        public bool AllowOffscreenTouches { get { return settings.bAllowOffscreenTouches; } }

        public void SaveDrawScreen()
        {
            if (OnScreenCapture != null)
            {
                Bitmap screenCapture = OnScreenCapture();
                if (screenCapture != null)
                {
                    SaveScreenCapture(screenCapture);
                }
            }
        }

        private void SaveScreenCapture(Bitmap bitmap)
        {
            try
            {
                // CreateAndIncrement makes a new "CornerTest" JPEG entry on every call, so
                // repeated saves add separate images rather than overwriting one.
                Bitmap bitmapToSave = TaskCommon.AddInfoToImage(bitmap, Context);
                using (Stream stream = PackageService.CreateAndIncrement("CornerTest", "jpg", "image/jpeg").GetStream())
                {
                    bitmapToSave.Save(stream, ImageFormat.Jpeg);
                }
            }
            catch (ObjectDisposedException e)
            {
                Logger.Log("CornerTestTask - {0}.{1} could not be saved. NWZ file already closed.", new object[] { "CornerTest", "jpg" });
                Logger.Log(e.StackTrace);
                return;
            }
        }

        /// <summary>
        /// Teardown only runs while IsRunning is true, so a call after the task has finished does
        /// nothing. bSuccess chooses between PASSED and FAILED.
        /// </summary>
        public void SetComplete(bool bSuccess, Bitmap bitmap)
        {
            if (IsRunning)
            {
                // Return data recording.
                if (settings.bAllowOffscreenTouches)
                {
                    TouchScreenInterop.NW_StopOffscreenDataCapture(Device.Id);
                    TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.OFFSCREEN_TOUCHES, bOriginalMode);
                    TouchScreenInterop.NW_SetOffscreenMode(Device.Id, (uint)OffscreenModes.OM_NORMAL);
                }
                else
                {
                    TouchScreenInterop.NW_StopYPacketDataCapture(Device.Id);
                    TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.X_PACKET, bOriginalMode);
                }

                if (settings.bRecordEdgePackets)
                {
                    TouchScreenInterop.NW_StopRPacketDataCapture(Device.Id);
                    TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.RSTACK, bOriginalRPacketMode);
                }

                RestoreCameras();

                // The screenshot is saved after the device is restored and before the completion
                // event.
                SaveDrawScreen();

                if (bSuccess)
                {
                    RaiseCompletedEvent(TaskResult.PASSED, null);
                }
                else
                {
                    RaiseCompletedEvent(TaskResult.FAILED, null);
                }
            }
        }

        private void UpdateSettings()
        {
            // A zeroed struct is passed in as the starting values, and the returned copy is cast
            // back and replaces it.
            settings = new CornerTestSettings();
            this.settings = (CornerTestSettings)TaskCommon.UpdateSettingsFromFile(settings, this.appSettings, Logger, "CornerTest");
        }

        private void RestoreCameras()
        {
            for (uint which = 0; which < Device.NumCameras; ++which)
            {
                for (uint scope = 0; scope < 5; ++scope)
                {
                    TouchScreenInterop.NW_SetCamera(Device.Id, which, 0 /*RMI page*/, (ScopeType)scope, oldCamera[which][scope]);
                }
            }
        }

        private ApplicationSetting appSettings = null;
        private IPackageService packageService = null;
        private CornerTestSettings settings;
        /// <summary>
        /// Indexed [camera][scope], with five scopes per camera, as captured in Execute.
        /// </summary>
        private bool[][] oldCamera;
        private bool bOriginalMode;
        private bool bOriginalRPacketMode;

        /// <summary>
        /// Values loaded from the "CornerTest" section by UpdateSettings. They are read throughout
        /// setup, teardown and the size properties.
        /// </summary>
        private struct CornerTestSettings
        {
            public double dCornerThickness;
            public double dCornerSizeMultiplier;
            public bool bAllowOffscreenTouches;
            public bool bRecordEdgePackets;
        }
    }
}
