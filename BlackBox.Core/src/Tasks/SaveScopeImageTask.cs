/*
 * Captures one scope trace per camera for each scope type enabled in the task settings, draws them
 * as line charts and stores each chart as a JPEG in the package. Execute saves each camera's mode
 * for every requested scope type, turns all cameras on, and registers OnScopeData with the device.
 * Each callback marks a (camera, LED) cell in that scope type's matrix. When a matrix is full, the
 * chart is drawn and saved, and the type is removed. Once none remain, or on abort or timeout,
 * camera modes are restored and callbacks removed before the result is raised.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using BlackBox.Core.AppSettings;
using BlackBox.Core.Services;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    /// <summary>
    /// Runs asynchronously: Execute only arms the device, and completion is raised later from
    /// OnScopeData, OnTimeOut or Abort.
    /// </summary>
    internal class SaveScopeImageTask : AbstractTask
    {
        /// <summary>
        /// Related structures
        /// </summary>
        // This struct if mainly used to import settings from mdl file.
        private struct SaveScopeImageSettings
        {
            public bool bNormalScope;
            public bool bTriggerScope;
            public bool bNoAmbientSubtrationScope;
            public bool bAmbientScope;
            public bool bLedScope;

            // In millisecond.
            public int nTimeOut;

            /// <summary>
            /// Field order matches the constructor arguments; TaskCommon.UpdateSettingsFromFile
            /// receives and returns a boxed copy of this struct.
            /// </summary>
            public SaveScopeImageSettings(bool normal, bool trigger, bool noAmbient, bool ambient, bool led,
                                          int timeout)
            {
                bNormalScope = normal;
                bTriggerScope = trigger;
                bNoAmbientSubtrationScope = noAmbient;
                bAmbientScope = ambient;
                bLedScope = led;

                nTimeOut = timeout;
            }
        }

        /// <summary>
        /// Owns one 1920x1280 bitmap and its Graphics for its whole life, so every PlotData call
        /// redraws and returns the same bitmap; it must be saved before the next call, and Dispose
        /// releases both.
        /// </summary>
        protected class ScopeChart
        {
            private Bitmap offScreenImg;
            private Graphics graphics;

            /// <summary>
            /// Screen-space points keyed by scope type, then by camera number; built once per
            /// (type, camera) and reused by PlotData.
            /// </summary>
            private Dictionary<ScopeType, Dictionary<uint, PointF[]>> coordinates;

            private readonly Size size;
            private readonly Color[] cameraColours = { Color.Red, Color.Blue, Color.Brown, Color.Green, Color.Purple, Color.Orange };

            private float offsetH;
            private float offsetV;

            private readonly uint numCams;
            private readonly uint yRange;
            private readonly uint totalPixels;

            public ScopeChart(uint numCams, uint totalPixels, uint yRange)
            {
                this.numCams = numCams;
                this.totalPixels = totalPixels;
                this.yRange = yRange;

                size = new Size(1920, 1280);
                offScreenImg = new Bitmap(size.Width, size.Height);
                graphics = Graphics.FromImage(offScreenImg);

                coordinates = new Dictionary<ScopeType, Dictionary<uint, PointF[]>>();

                // Margins are 5% of each side, 96 px horizontally and 64 px vertically, leaving a
                // 1728 by 1152 px plot area.
                offsetH = size.Width / 20f;
                offsetV = size.Height / 20f;
            }

            /// <summary>
            /// Only the first trace for a given scope type and camera is kept; later calls for the
            /// same pair, such as other LEDs, are ignored.
            /// </summary>
            public void AddScopeData(ScopeType scopeType, uint cameraNumber, uint[] data, uint totalPixels)
            {
                if (!coordinates.ContainsKey(scopeType))
                {
                    coordinates.Add(scopeType, new Dictionary<uint, PointF[]>());
                }

                if (!coordinates[scopeType].ContainsKey(cameraNumber))
                {
                    PointF[] scopeCoordinates = new PointF[totalPixels];

                    for (uint pixel = 0; pixel < totalPixels; pixel++)
                    {
                        // Maps pixel index to x across the plot area and value to y, inverted so
                        // larger values are higher; e.g. value 512 with yRange 1024 gives y = 1280
                        // - 0.5*1152 - 64 = 640.
                        scopeCoordinates[pixel] = new PointF(offsetH + pixel / (float)totalPixels * (size.Width - offsetH * 2),
                                                              size.Height - data[pixel] / (float)yRange * (size.Height - offsetV * 2) - offsetV);
                    }

                    coordinates[scopeType].Add(cameraNumber, scopeCoordinates);
                }
            }

            /// <summary>
            /// Throws if no data was added for scopeType, since the inner dictionary is looked up
            /// directly.
            /// </summary>
            public Bitmap PlotData(ScopeType scopeType)
            {
                using (SolidBrush background = new SolidBrush(Color.FromArgb(240, 240, 240)))
                {
                    graphics.FillRectangle(background, 0, 0, offScreenImg.Width, offScreenImg.Height);
                }

                PlotAxis();

                foreach (KeyValuePair<uint, PointF[]> cam in coordinates[scopeType])
                {
                    // Trace colour is chosen by indexing the six-entry palette with the camera
                    // number.
                    Pen pen = new Pen(cameraColours[cam.Key]);

                    for (uint pixel = 1; pixel < cam.Value.Length; pixel++)
                    {
                        graphics.DrawLine(pen, cam.Value[pixel - 1], cam.Value[pixel]);
                    }

                    pen.Dispose();
                }

                return offScreenImg;
            }

            /// <summary>
            /// Draws dashed vertical grid lines every 50 pixels with their index, ten horizontal
            /// grid lines, the two axes and a colour-keyed CAMn legend.
            /// </summary>
            private void PlotAxis()
            {
                Pen pen = new Pen(Color.FromArgb(200, 200, 200));
                pen.DashStyle = DashStyle.Dash;

                Font font = new Font("Terminal", 12);

                for (int pixel = 0; pixel < totalPixels; pixel += 50)
                {
                    float pixel_point = offsetH + pixel / (float)totalPixels * (size.Width - offsetH * 2);

                    var text = pixel.ToString();
                    SizeF font_size = graphics.MeasureString(text, font);

                    using (SolidBrush brush = new SolidBrush(Color.Black))
                    {
                        graphics.DrawString(text, font, brush, new PointF(pixel_point - font_size.Width / 2, size.Height - offsetV + 5));
                    }

                    graphics.DrawLine(pen, new PointF(pixel_point, size.Height - offsetV), new PointF(pixel_point, offsetV));
                }

                // Integer division sets the step: yRange 1024 gives 1*100 = 100, so lines sit at
                // 100..1000; yRange 4096 gives 4*100 = 400, so lines reach 4000.
                int range = Convert.ToInt32(yRange / 1000) * 100;

                for (int i = 1; i <= 10; i++)
                {
                    float yPoint = size.Height - (float)i * range / yRange * (size.Height - offsetV * 2) - offsetV;

                    var text = (i * range).ToString();
                    SizeF font_size = graphics.MeasureString(text, font);

                    using (SolidBrush brush = new SolidBrush(Color.Black))
                    {
                        graphics.DrawString(text, font, brush, new PointF(offsetH - font_size.Width - 5, yPoint - font_size.Height / 2));
                    }

                    graphics.DrawLine(pen, new PointF(offsetH, yPoint), new PointF(size.Width - offsetH, yPoint));
                }

                Pen xAxis = new Pen(Color.Black);
                Pen yAxis = new Pen(Color.Black);
                graphics.DrawLine(xAxis, new PointF(offsetH, offsetV), new PointF(offsetH, size.Height - offsetV));
                graphics.DrawLine(yAxis, new PointF(offsetH, size.Height - offsetV), new PointF(size.Width - offsetH, size.Height - offsetV));

                // The legend rows use the same palette index as the traces, so CAMn text matches
                // its line colour.
                for (int cam = 0; cam < numCams; cam++)
                {
                    var text = string.Format("CAM{0}", cam);

                    SizeF font_size = graphics.MeasureString(text, font);
                    PointF point = new PointF(offsetH * 2, offsetV * 2 + cam * font_size.Height);

                    using (SolidBrush brush = new SolidBrush(cameraColours[cam]))
                    {
                        graphics.DrawString(text, font, brush, point);
                    }
                }

                xAxis.Dispose();
                yAxis.Dispose();
                font.Dispose();
                pen.Dispose();
            }

            public void Dispose()
            {
                graphics.Dispose();
                offScreenImg.Dispose();
            }
        }

        private string name;

        private uint numCams;
        private uint numLeds;

        private ApplicationSetting appSettings;
        private IPackageService packageService;
        private SaveScopeImageSettings settings;

        private ScopeChart scopeChart;
        private ScopeDataCallback OnScopeDataCallback;

        /// <summary>
        /// One camera-by-LED flag matrix per requested scope type; a type's entry is removed once
        /// its chart is saved, and an empty dictionary means the task is done.
        /// </summary>
        private Dictionary<ScopeType, bool[,]> scopeRecorded;
        /// <summary>
        /// Camera modes read before the cameras are switched on, kept per scope type so
        /// RestoreChannels can write them back.
        /// </summary>
        private Dictionary<ScopeType, bool[]> originalModes;

        private object syncRoot = new object();

        public SaveScopeImageTask(string name, int runLimit)
            : base(name, runLimit)
        {
            this.name = name;
        }

        /// <summary>
        /// Unregisters the native callback with the same delegate instance that was registered,
        /// then detaches the local handlers.
        /// </summary>
        private void ClearCallbacks()
        {
            TouchScreenInterop.NW_RemoveScopeDataCallback(Device.Id, OnScopeDataCallback);
            OnScopeDataCallback -= OnScopeData;

            TimeOut -= OnTimeOut;
        }

        /// <summary>
        /// Order matters: settings and the recording matrices must exist before the scope callback
        /// is registered, because data can arrive as soon as it is.
        /// </summary>
        protected override void Execute()
        {
            this.appSettings = (Context["model"] as Model).AppSettings;
            this.packageService = Context["package"] as IPackageService;

            this.numCams = TouchScreenInterop.NW_GetNumberOfCameras(Device.Id);
            this.numLeds = TouchScreenInterop.NW_GetNumberOfLEDs(Device.Id);

            // Full-scale value of a scope sample, used as the chart's y range.
            uint range = TouchScreenInterop.NW_Is10BitScope(Device.Id) ? (uint)1024 : (uint)4096;

            // A rerun replaces the previous chart, so its bitmap and Graphics are freed first.
            if (scopeChart != null)
            {
                scopeChart.Dispose();
            }

            scopeChart = new ScopeChart(numCams, Device.TotalPixels, range);

            scopeRecorded = new Dictionary<ScopeType, bool[,]>();
            originalModes = new Dictionary<ScopeType, bool[]>();

            TimeOut += OnTimeOut;

            UpdateSettings();
            RaiseStartEvent(settings.nTimeOut);

            // Each enabled scope type gets a numCams x numLeds matrix, all false until data
            // arrives.
            if (settings.bNormalScope)
            {
                scopeRecorded.Add(ScopeType.SCOPE_NORMAL, new bool[numCams, numLeds]);
            }
            if (settings.bTriggerScope)
            {
                scopeRecorded.Add(ScopeType.SCOPE_TRIGGER, new bool[numCams, numLeds]);
            }
            if (settings.bNoAmbientSubtrationScope)
            {
                scopeRecorded.Add(ScopeType.SCOPE_NO_AMBIENT, new bool[numCams, numLeds]);
            }
            if (settings.bAmbientScope)
            {
                scopeRecorded.Add(ScopeType.SCOPE_AMBIENT_ONLY, new bool[numCams, numLeds]);
            }
            if (settings.bLedScope)
            {
                scopeRecorded.Add(ScopeType.SCOPE_LED, new bool[numCams, numLeds]);
            }

            // Test-defined settings did not enable any scope.
            if (scopeRecorded.Count == 0)
            {
                ClearCallbacks();
                RaiseCompletedEvent(TaskResult.PASSED, null);

                return;
            }

            // Saves each camera's current mode for this scope type, then enables all cameras so
            // every trace is produced.
            foreach (var scopeType in scopeRecorded)
            {
                bool[] originalCameraModes = new bool[numCams];

                for (uint cam = 0; cam < numCams; cam++)
                {
                    originalCameraModes[cam] = TouchScreenInterop.NW_GetCamera(Device.Id, cam, 0, scopeType.Key);
                }

                originalModes.Add(scopeType.Key, originalCameraModes);

                TouchScreenInterop.NW_SetAllCameras(Device.Id, scopeType.Key, true);
            }

            OnScopeDataCallback += OnScopeData;
            TouchScreenInterop.NW_AddScopeDataCallback(Device.Id, OnScopeDataCallback);
        }

        /// <summary>
        /// Called from the device layer for each trace; duplicate traces for an already marked cell
        /// only re-run the completion check.
        /// </summary>
        public void OnScopeData(uint deviceId, byte camera, byte led,
                                ScopeType scopeType, uint length, uint[] data)
        {
            if (scopeRecorded.ContainsKey(scopeType))
            {
                // The first trace for a cell marks it and passes the data to the chart, which
                // keeps only the first trace per camera.
                if (!scopeRecorded[scopeType][camera, led])
                {
                    scopeRecorded[scopeType][camera, led] = true;

                    scopeChart.AddScopeData(scopeType, camera, data, Device.TotalPixels);
                }

                // Check if all LEDs of this scopeType were recorded.
                for (uint cam = 0; cam < numCams; cam++)
                {
                    for (uint l = 0; l < numLeds; l++)
                    {
                        if (!scopeRecorded[scopeType][cam, l])
                        {
                            return;
                        }
                    }
                }

                // Reached only when every cell of this type's matrix is set; the type is then
                // removed so it is not saved again.
                SaveImage(scopeType, scopeChart.PlotData(scopeType));
                scopeRecorded.Remove(scopeType);
            }

            // All required scopeTypes were recorded.
            if (scopeRecorded.Count == 0)
            {
                // Cameras are restored before callbacks are removed and the pass is reported.
                RestoreChannels();
                ClearCallbacks();

                RaiseCompletedEvent(TaskResult.PASSED, null);
            }
        }

        /// <summary>
        /// Same cleanup as completion, reported as ABORTED.
        /// </summary>
        public override void Abort()
        {
            RestoreChannels();
            ClearCallbacks();

            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }

        /// <summary>
        /// Defaults enable only the normal scope with an 8000 ms timeout; file values keyed by the
        /// task name without spaces, e.g. "Save Scope Image" -&gt; "SaveScopeImage", then override
        /// them.
        /// </summary>
        private void UpdateSettings()
        {
            // Init settings from default test.mdl.
            settings = new SaveScopeImageSettings(true, false, false, false, false, 8000);

            Marshal.SizeOf(settings);

            settings = (SaveScopeImageSettings)TaskCommon.UpdateSettingsFromFile(settings, appSettings, Logger, name.Replace(" ", ""));
        }

        /// <summary>
        /// On timeout, cameras are restored and callbacks removed, and any scope types still
        /// pending are not saved.
        /// </summary>
        private void OnTimeOut(object sender, EventArgs e)
        {
            RestoreChannels();
            ClearCallbacks();

            RaiseCompletedEvent(TaskResult.FAILED, "SaveScopeImageTask timed out");
        }

        /// <summary>
        /// Writes back every saved mode; if Execute never reached the save step, originalModes is
        /// empty and nothing is sent.
        /// </summary>
        private void RestoreChannels()
        {
            foreach (var scopeType in originalModes)
            {
                for (uint cam = 0; cam < numCams; cam++)
                {
                    TouchScreenInterop.NW_SetCamera(Device.Id, cam, 0, scopeType.Key, scopeType.Value[cam]);
                }
            }
        }

        private void SaveImage(ScopeType scopeType, Bitmap bitmap)
        {
            try
            {
                // The name comes from the lowercased enum name, e.g. SCOPE_NORMAL ->
                // "finalise-scopes-scope_normal".
                var filename = "finalise-scopes-" + scopeType.ToString("G").ToLower();
                using (Stream stream = packageService.CreateAndIncrement(filename, "jpg", "image/jpeg").GetStream())
                {
                    bitmap.Save(stream, ImageFormat.Jpeg);
                }
            }
            catch (ObjectDisposedException ex)
            {
                // A closed package throws ObjectDisposedException; it is logged and the task
                // continues.
                Logger.Log("SaveScopeImageTask - {0}.{1} could not be saved. NWZ file already closed.", new object[] { "finalise-scopes", "jpg" });
                Logger.Log(ex.StackTrace);
            }
        }
    }
}
