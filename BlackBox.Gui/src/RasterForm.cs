/*
 * Receives camera frames from the device driver through a native callback, keeps a raster per
 * camera, and paints each one as a stacked grayscale strip. The Device setter must run first: it
 * sizes the per-camera array, loads and reconnects the driver, and registers OnRasterImage. Each
 * backlit frame is copied into that camera's buffer, and a complete frame hands all buffers to
 * SetRasterImage, which crops them to the visual pixel range and queues a repaint. SetRasterImage
 * and OnPaint share rasterImageLock, so painting never reads a half-copied crop. Closing the
 * window detaches the callback before the driver is disconnected and unloaded.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Durian.Interop.Driver;

using BlackBox.Core;

namespace BlackBox.Gui
{
    public partial class RasterForm : Form
    {
        private IDevice device;
        private int numCameras;
        /// <summary>
        /// Full-width frames indexed [camera][row, column]; a camera's entry stays null until that
        /// camera sends a backlit frame.
        /// </summary>
        private short[][,] rasterImage;
        /// <summary>
        /// Cropped copies used for painting, allocated once with the sizes of the first complete
        /// frame.
        /// </summary>
        private short[][,] rasterVisualImage;
        /// <summary>
        /// Keeps the delegate referenced in a field for as long as the driver holds it.
        /// </summary>
        private RasterImageCallback rasterImageCallback;
        /// <summary>
        /// Index i holds gray RGB(i,i,i) and redBrush index i holds RGB(i,0,0), so painting picks a
        /// brush by a brightness of 0..255 without allocating one.
        /// </summary>
        private SolidBrush[] brush = new SolidBrush[256];
        private SolidBrush[] redBrush = new SolidBrush[256];
        /// <summary>
        /// Brightest value of each camera's crop, recomputed on every paint and used to stretch
        /// that camera to the full 0..255 range.
        /// </summary>
        private short[] maxImageValue;
        private short maxImageMax;
        private object rasterImageLock = new object();

        public RasterForm()
        {
            InitializeComponent();

            // Double buffering keeps the pixel-by-pixel paint from flickering.
            DoubleBuffered = true;

            for (int i = 0; i < brush.Length; i++)
            {
                brush[i] = new SolidBrush(Color.FromArgb(i, i, i));
                redBrush[i] = new SolidBrush(Color.FromArgb(i, 0, 0));
            }

            // Replaces the designer's ActiveBorder background, so the gaps between strips are
            // black.
            BackColor = Color.FromArgb(0, 0, 0);
        }

        private void rasterCheckbox_CheckedChanged(object sender, EventArgs e)
        {
            // Checked passes 255 and unchecked passes 0; the designer starts the box checked and
            // hidden.
            if (rasterCheckbox.Checked)
            {
                DriverInterop.NWDriver_SetRasterCount(255);
            }
            else
            {
                DriverInterop.NWDriver_SetRasterCount(0);
            }
        }

        public IDevice Device
        {
            get { return device; }
            set
            {
                device = value;

                if (device != null)
                {
                    numCameras = (int)device.NumCameras;

                    rasterImage = new short[numCameras][,];
                    rasterImageCallback += OnRasterImage;
                    // Loads the driver only when needed and drops any existing connection, so
                    // ConnectDriver starts fresh before the callback is registered.
                    if (!device.DriverLoaded)
                        device.LoadDriver();
                    if (device.DriverConnected)
                        device.DisconnectDriver();

                    device.ConnectDriver();
                    device.SetRasterImageCallback(rasterImageCallback, IntPtr.Zero);
                }
            }
        }

        private void OnRasterImage(uint instance, IntPtr param, byte camera, bool backlit, bool complete, IntPtr pix, uint width, uint height)
        {

            // Only backlit frames are stored; the complete flag is checked separately, so a frame
            // can end a set without being backlit.
            if (backlit && camera < rasterImage.GetLength(0))
            {
                var imageArray = new short[width * height];
                // Copies width*height 16-bit values out of native memory, one row after another.
                System.Runtime.InteropServices.Marshal.Copy(pix, imageArray, 0, (int)(width * height));

                // A camera's buffer is created as [height, width] on its first backlit frame and
                // reused afterwards.
                if (camera < rasterImage.GetLength(0) && rasterImage[camera] == null)
                    rasterImage[camera] = new short[height, width];

                for (uint y = 0; y < height; ++y)
                {
                    for (uint x = 0; x < width; ++x)
                    {
                        // Row y starts at y*width in the flat data; for example, width 512 puts
                        // pixel x 3, y 2 at index 1027.
                        rasterImage[camera][y, x] = imageArray[y * width + x];
                    }
                }
            }

            if (complete)
                SetRasterImage(rasterImage);

        }

        private void SetRasterImage(short[][,] image)
        {
            lock (rasterImageLock)
            {
                uint xstart, xend;
                int width, visualWidth, height;

                visualWidth = 0;
                // Sizes come from camera 0, so camera 0 must have delivered a backlit frame before
                // the first complete flag.
                width = image[0].GetLength(1);
                height = image[0].GetLength(0);
                xstart = 0;
                xend = 0;

                // The visual pixel range is queried for camera 0 only and applied to every camera;
                // xend is then limited to width.
                Durian.Interop.TouchScreen.TouchScreenInterop.NW_GetCameraVisualPixelRange(device.Id, 0, out xstart, out xend);
                xend = xend < width ? xend : (uint)(width - 1);
                // The range is inclusive: xstart 10 and xend 500 give 491 visible columns.
                visualWidth = (int)(xend - xstart + 1);

                // make sure that we have buffers for the raster image
                if (rasterVisualImage == null)
                {
                    rasterVisualImage = new short[numCameras][,];

                    for (int i = 0; i < numCameras; i++)
                    {
                        rasterVisualImage[i] = new short[height, visualWidth];
                    }

                    maxImageValue = new short[numCameras];
                }

                for (int k = 0; k < numCameras; k++)
                {
                    if (image[k] != null)
                    {
                        for (int i = 0; i < height; ++i)
                        {
                            // Array.Copy treats both 2D arrays as flat row-major data, so row i
                            // copies visualWidth values, starting at column xstart of the source
                            // row, into destination row i.
                            Array.Copy(image[k], xstart + width * i, rasterVisualImage[k], visualWidth * i, visualWidth);
                        }
                    }
                }

                Invalidate(); // redraw
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            lock (rasterImageLock)
            {
                // Nothing is drawn until every camera has a crop buffer.
                if (rasterVisualImage == null)
                {
                    return;
                }

                for (int k = 0; k < numCameras; k++)
                {
                    if (rasterVisualImage[k] == null)
                    {
                        return;
                    }
                }

                float s = 0.93f;
                int width = 0;
                int height = 0;
                int sep = 0;

                width = rasterVisualImage[0].GetLength(1);
                height = rasterVisualImage[0].GetLength(0);
                sep = height / 10;

                // Maps image units to the client area. Horizontally, width columns span 93% of the
                // client width. Vertically, the strips plus a sep gap above each and one gap below
                // fill the height: height 20 with two cameras gives 20*2 + 2*3 = 46 units.
                e.Graphics.ScaleTransform((s * ClientSize.Width) / width, (float)ClientSize.Height / (height * numCameras + sep * (numCameras + 1)));

                maxImageMax = 1;

                for (int k = 0; k < numCameras; k++)
                {
                    // Starting the maximum at 1 keeps the brightness division below from dividing
                    // by zero on an all-zero strip.
                    maxImageValue[k] = 1;

                    for (int y = 0; y < height; ++y)
                    {
                        for (int x = 0; x < width; ++x)
                        {
                            if (maxImageValue[k] < rasterVisualImage[k][y, x])
                            {
                                maxImageValue[k] = rasterVisualImage[k][y, x];
                            }
                        }
                    }
                    if (maxImageMax < maxImageValue[k])
                        maxImageMax = maxImageValue[k];
                }

                // Edge-row values above this draw in full red and mark the camera as over
                // threshold.
                uint baremetalThreshold = 200;

                for (int k = 0; k < numCameras; k++)
                {
                    bool overthreshold = false;
                    string rasterText = string.Format(CultureInfo.InvariantCulture, "Cam{0}", k);
                    var font = new Font(FontFamily.GenericSansSerif, 7, FontStyle.Regular);

                    // A left margin of 7% of the strip width leaves room for the camera label.
                    var xoffset = (int)((1 - s) * width);
                    // Strip k sits below k strips and k+1 gaps.
                    var yoffset = height * k + sep * (k + 1);

                    for (int y = 0; y < height; ++y)
                    {
                        for (int x = 0; x < width; ++x)
                        {
                            // Screen rows 0 and 9 are the edge rows; rows are drawn flipped from
                            // source row height-1-y, so these show the last and tenth-from-last
                            // source rows.
                            if (y == 0 || y == 9)
                            {
                                if (rasterVisualImage[k][height - 1 - y, x] > baremetalThreshold)
                                {
                                    overthreshold = true;
                                    e.Graphics.FillRectangle(redBrush[255], x + xoffset, y + yoffset, 1, 1);
                                }
                                else
                                {
                                    // Brightness is scaled by the strip maximum: a value of 150
                                    // with a maximum of 600 gives 150/600*255 = 63.75, truncated
                                    // to brush 63.
                                    int brushValue = (int)((float)rasterVisualImage[k][height - 1 - y, x] / maxImageValue[k] * 255);
                                    e.Graphics.FillRectangle(redBrush[brushValue], x + xoffset, y + yoffset, 1, 1);
                                }
                            }
                            else
                            {
                                int brushValue = (int)((float)rasterVisualImage[k][height - 1 - y, x] / maxImageValue[k] * 255);
                                e.Graphics.FillRectangle(brush[brushValue], x + xoffset, y + yoffset, 1, 1);
                            }
                        }
                    }

                    // The label is red when the strongest value is under 400 or an edge row passed
                    // the threshold, and green otherwise.
                    if (maxImageValue[k] < 400 || overthreshold == true)
                    {
                        e.Graphics.DrawString(rasterText, font, Brushes.Red, new PointF(3, yoffset));
                    }
                    else
                    {
                        e.Graphics.DrawString(rasterText, font, Brushes.Green, new PointF(3, yoffset));
                    }
                    font.Dispose();
                }
            }
        }

        private void RasterForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (device != null)
            {
                // The callback is cleared first, so the driver stops calling into the form before
                // it is disconnected and unloaded.
                device.SetRasterImageCallback(null, IntPtr.Zero);
                if (device.DriverConnected)
                    device.DisconnectDriver();
                if (device.DriverLoaded)
                    device.UnloadDriver();
                // Pumps pending window messages before closing continues.
                Application.DoEvents();
            }

        }

        private void RasterForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases the designer's components container, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.rasterCheckbox = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // rasterCheckbox
            // 
            this.rasterCheckbox.Checked = true;
            this.rasterCheckbox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.rasterCheckbox.Location = new System.Drawing.Point(10, 1);
            this.rasterCheckbox.Name = "rasterCheckbox";
            this.rasterCheckbox.Size = new System.Drawing.Size(104, 24);
            this.rasterCheckbox.TabIndex = 0;
            this.rasterCheckbox.Text = "Enable Raster";
            this.rasterCheckbox.Visible = false;
            this.rasterCheckbox.CheckedChanged += new System.EventHandler(this.rasterCheckbox_CheckedChanged);
            // 
            // RasterForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ActiveBorder;
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Controls.Add(this.rasterCheckbox);
            this.Location = new System.Drawing.Point(50, 50);
            this.Name = "RasterForm";
            this.Text = "RasterForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.RasterForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.RasterForm_FormClosed);
            this.ResumeLayout(false);

        }

        #endregion

        private IContainer components;
        private CheckBox rasterCheckbox;
    }
}
