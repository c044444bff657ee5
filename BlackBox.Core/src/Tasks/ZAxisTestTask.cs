/*
 * Z axis test: the operator colours every cell of a grid with three-finger or puck touches, which
 * the panel counts from the Z packets it receives. Execute loads the grid settings from the
 * section named after the task and starts capturing Z packets into the package. The panel ends
 * the run through FinishTask: Success passes, CancelledError fails. Abort stops the same capture.
 * The panel saves the screenshot through SaveDrawScreen when the task completes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BlackBox.Core.Services;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    public class ZAxisTestTask : AbstractTask
    {
        /// <summary>
        /// The grid and pass rule the panel reads; loaded by Execute.
        /// </summary>
        public ZAxisTestSettings settings;

        private string name;

        public ZAxisTestTask(string name, int runLimit)
            : base(name, runLimit)
        {
            this.name = name.Replace(" ", "");
        }

        /// <summary>
        /// Callback that supplies the current screen image. If it is null or returns null, no
        /// screenshot is saved.
        /// </summary>
        public Func<Bitmap> OnScreenCapture { get; set; }

        protected override void Execute()
        {
            // Defaults: a 4 x 4 grid with 20 samples per cell.
            settings = new ZAxisTestSettings();
            settings.uNumOfColBin = 4;
            settings.uNumOfRowBin = 4;
            settings.uMinSamplesPerGrid = 20;
            settings = (ZAxisTestSettings)TaskCommon.UpdateSettingsFromFile(settings,
                (Context["model"] as Model).AppSettings, Logger, this.name);

            TouchScreenInterop.NW_StartZPacketDataCapture(Device.Id, "zaxistest.zpacket");
            RaiseStartEvent(-1);
        }

        public override void Abort()
        {
            if (IsRunning)
            {
                TouchScreenInterop.NW_StopZPacketDataCapture(Device.Id);
                RaiseCompletedEvent(TaskResult.ABORTED, null);
            }
        }

        /// <summary>
        /// Ends the run: Success passes, any other status fails. A call after the run has ended
        /// does nothing.
        /// </summary>
        public void FinishTask(DurianError status)
        {
            if (!IsRunning)
            {
                return;
            }
            TouchScreenInterop.NW_StopZPacketDataCapture(Device.Id);
            if (status == DurianError.Success)
            {
                RaiseCompletedEvent(TaskResult.PASSED, null);
            }
            else
            {
                RaiseCompletedEvent(TaskResult.FAILED, string.Format("Z axis test ended with {0}", status));
            }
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
                // Every call adds a new "ZAxisTest" JPEG entry to the package.
                Bitmap bitmapToSave = TaskCommon.AddInfoToImage(screenCapture, Context);
                using (Stream stream = (Context["package"] as IPackageService).CreateAndIncrement("ZAxisTest", "jpg", "image/jpeg").GetStream())
                {
                    bitmapToSave.Save(stream, ImageFormat.Jpeg);
                }
            }
            catch (ObjectDisposedException e)
            {
                Logger.Log("ZAxisTestTask - {0}.{1} could not be saved. NWZ file already closed.", new object[] { "ZAxisTest", "jpg" });
                Logger.Log(e.StackTrace);
            }
        }

        public struct ZAxisTestSettings
        {
            /// <summary>
            /// Grid columns and rows the screen is divided into.
            /// </summary>
            public int uNumOfColBin;
            public int uNumOfRowBin;
            /// <summary>
            /// Touch samples a cell needs to count as filled.
            /// </summary>
            public int uMinSamplesPerGrid;
            /// <summary>
            /// Whether cells the panel marks as failed (-1) are let through.
            /// </summary>
            public bool bIgnoreFail;
        }
    }
}
