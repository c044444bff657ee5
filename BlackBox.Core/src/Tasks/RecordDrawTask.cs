/*
 * Records a free drawing on a touchscreen device. Execute loads the "RecordDraw" settings, records
 * every camera's five scope flags and turns them all off, then switches on a report mode and
 * starts streaming raw data to a capture file. The run ends through either SetComplete or Abort,
 * and both undo the same steps: they stop the captures, put back the saved report modes and
 * camera flags, save an annotated screenshot to the package and raise the completed event. The
 * recording is the one CornerTestTask makes, under this task's own section and file names.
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
    public class RecordDrawTask : AbstractTask
    {
        public RecordDrawTask(String name, int runLimit)
            : base(name, runLimit)
        { }

        /// <summary>
        /// Callback that supplies the current screen image. If it is null or returns null, no
        /// screenshot is saved.
        /// </summary>
        public Func<Bitmap> OnScreenCapture { get; set; }

        public bool AllowOffscreenTouches { get { return settings.bAllowOffscreenTouches; } }

        protected override void Execute()
        {
            settings = (RecordDrawSettings)TaskCommon.UpdateSettingsFromFile(new RecordDrawSettings(),
                (Context["model"] as Model).AppSettings, Logger, "RecordDraw");

            RaiseStartEvent(-1);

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

            if (settings.bAllowOffscreenTouches)
            {
                bOriginalMode = TouchScreenInterop.NW_IsReportModeOn(Device.Id, ReportMode.OFFSCREEN_TOUCHES);
                TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.OFFSCREEN_TOUCHES, true);
                TouchScreenInterop.NW_SetOffscreenMode(Device.Id, (uint)OffscreenModes.OM_ENGINEERING);
                TouchScreenInterop.NW_StartOffscreenDataCapture(Device.Id, "recorddraw.offscreen");
            }
            else
            {
                bOriginalMode = TouchScreenInterop.NW_IsReportModeOn(Device.Id, ReportMode.X_PACKET);
                TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.X_PACKET, true);
                TouchScreenInterop.NW_StartYPacketDataCapture(Device.Id, "recorddraw.ypacketdata");
            }

            if (settings.bRecordEdgePackets)
            {
                bOriginalRPacketMode = TouchScreenInterop.NW_IsReportModeOn(Device.Id, ReportMode.RSTACK);
                TouchScreenInterop.NW_SetReportMode(Device.Id, ReportMode.RSTACK, true);
                TouchScreenInterop.NW_StartRPacketDataCapture(Device.Id, "recorddraw.edgepacket");
            }
        }

        public override void Abort()
        {
            Finish(TaskResult.ABORTED);
        }

        /// <summary>
        /// bSuccess chooses between PASSED and FAILED. A call after the run has ended does nothing.
        /// </summary>
        public void SetComplete(bool bSuccess, Bitmap bitmap)
        {
            Finish(bSuccess ? TaskResult.PASSED : TaskResult.FAILED);
        }

        public void SaveDrawScreen()
        {
            Bitmap screenCapture = OnScreenCapture != null ? OnScreenCapture() : null;
            if (screenCapture == null)
            {
                return;
            }
            try
            {
                // Every call adds a new "RecordDraw" JPEG entry to the package.
                Bitmap bitmapToSave = TaskCommon.AddInfoToImage(screenCapture, Context);
                using (Stream stream = (Context["package"] as IPackageService).CreateAndIncrement("RecordDraw", "jpg", "image/jpeg").GetStream())
                {
                    bitmapToSave.Save(stream, ImageFormat.Jpeg);
                }
            }
            catch (ObjectDisposedException e)
            {
                Logger.Log("RecordDrawTask - {0}.{1} could not be saved. NWZ file already closed.", new object[] { "RecordDraw", "jpg" });
                Logger.Log(e.StackTrace);
            }
        }

        /// <summary>
        /// Stops the captures, restores the report modes and cameras saved by Execute, saves the
        /// screenshot and completes the run with the given result.
        /// </summary>
        private void Finish(TaskResult result)
        {
            if (!IsRunning)
            {
                return;
            }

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

            for (uint which = 0; which < Device.NumCameras; ++which)
            {
                for (uint scope = 0; scope < 5; ++scope)
                {
                    TouchScreenInterop.NW_SetCamera(Device.Id, which, 0 /*RMI page*/, (ScopeType)scope, oldCamera[which][scope]);
                }
            }

            SaveDrawScreen();
            RaiseCompletedEvent(result, null);
        }

        private RecordDrawSettings settings;
        /// <summary>
        /// Indexed [camera][scope], with five scopes per camera, as captured in Execute.
        /// </summary>
        private bool[][] oldCamera;
        private bool bOriginalMode;
        private bool bOriginalRPacketMode;

        /// <summary>
        /// Values loaded from the "RecordDraw" section when the task runs.
        /// </summary>
        private struct RecordDrawSettings
        {
            public bool bAllowOffscreenTouches;
            public bool bRecordEdgePackets;
        }
    }
}
