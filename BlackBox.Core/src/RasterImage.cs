using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BlackBox.Core
{
    public class RasterImage
    {
        #region Raster States
        public enum DisplayMode
        {
            StandardMode,
            StandardModeAmplified,
            RowMode,
            RowModeAmplified
        }

        private enum ElevationState
        {
            Incline,
            Decline
        }
        #endregion

        #region Raster Members

        private short maxAverage;
        private uint signalCount;
        private uint rows;
        private uint cols;
        private bool failedSignalTooDark;
        private RowSignal[] rowSignals;
        private short spikeCount;

        private short maxPixelValue = 1;
        private short maxRGBPixelValue = 255;
        private uint signalThreshold = 200;
        private uint signalTotalThreshold = 400;
        private int spikeWidthThreshold = 5;

        /// <summary>
        /// If True, indicates that the spot was too small and hence pixel
        /// value was too low for qualification program grading
        /// </summary>
        public bool FailedSignalTooDark
        {
            get { return failedSignalTooDark; }
        }

        /// <summary>
        /// Number of pixels of signal strength >= signalThreshold
        /// This is used to determine whether the cell spot
        /// is partially out of the view window.
        /// </summary>
        public uint SignalCount
        {
            get { return signalCount; }
        }

        /// <summary>
        /// Property to retrieve the value of the brightest pixel from the image
        /// </summary>
        public int MaxPixelValue
        {
            get { return this.maxPixelValue; }
        }

        /// <summary>
        /// The variable which holds the average of the top 5 largest spikes.
        /// </summary>
        public int GetTop5PixelAverage
        {
            get { return this.maxAverage; }
        }

        #region Spikes

        /// <summary>
        /// The variable which holds the total number of spikes in the raster image
        /// </summary>
        public int GetSpikeCount
        {
            get { return this.spikeCount; }
        }

        private List<Spike> spikes = new List<Spike>(50);

        /// <summary>
        /// This struct is used to store the information for a spike in the raster image
        /// </summary>
        private struct Spike
        {
            public short startPoint;
            public short endPoint;
            public short width;
            public short height;
            public short bottom;
            public short top;
        }

        #endregion

        /// <summary>
        /// Structure to hold summary information for each row of the image.
        /// </summary>
        private struct RowSignal
        {
            public short signalCount;
            public short maxValue;
            public uint totalValue;
        }

        #region Image Array Indexes

        private short[,] rasterImage;

        #endregion

        #region Visual Mapping

        private SolidBrush[] brush = new SolidBrush[256];
        private SolidBrush[] redBrush = new SolidBrush[256];

        #endregion

        #endregion

        #region Raster Constructor
        /// <summary>
        /// Constructor for RasterImage.
        /// </summary>
        /// <param name="instance">IDS Camera instance</param>
        /// <param name="param">A pointer to the camera memory buffer</param>
        /// <param name="camera">Flag: 0 = spot camera, 1 = guide camera</param>
        /// <param name="backlit">Flag: true = backlit illumination preset on IDS camera</param>
        /// <param name="complete">Flag: image capture successfully obtained?</param>
        /// <param name="pix">Pointer to the Raster Buffer</param>
        /// <param name="width">Max width of the image including unused marginal pixels</param>
        /// <param name="height">Max height of the image including unused marginal pixels</param>
        public RasterImage(uint instance, IntPtr param, byte camera, bool backlit, bool complete, IntPtr pix,
            uint width, uint height, uint startPix, uint stopPix, uint minSignalThreshold = 200)
        {
            int image_width;

            image_width = (int)((stopPix - startPix) + 1);
            spikeCount = 0;

            InitializeBrushes();

            short start_point = 0;
            short end_point = 0;
            short top_point = 0;
            short bottom_point = 0;
            ElevationState state = ElevationState.Incline;

            // Minimum signal threshold above which a pixel qualifies to be part of the signal (sensible defaults at 200,400)
            signalThreshold = minSignalThreshold;

            rows = height;
            cols = width;

            #region Raster Generation

            if (backlit)
            {
                short[] image = new short[width * height];

                Marshal.Copy(pix, image, 0, (int)(width * height));

                if (rasterImage == null)
                {
                    rasterImage = new short[height, image_width];
                }

                if (rowSignals == null)
                {
                    rowSignals = new RowSignal[height];
                }

                for (short i = 0; i < height; i++)
                {
                    for (short j = 0; j < image_width; j++)
                    {
                        // Copy across the pixel at the appropriate location
                        rasterImage[i, j] = image[i * width + (startPix + j)];

                        // Keep track of the maximum pixel value (for the entire image!)
                        if (maxPixelValue < rasterImage[i, j])
                        {
                            maxPixelValue = rasterImage[i, j];
                        }

                        // If we are still above our noise threshold, then accumulate the number
                        // of pixels and a pixel sum for each row as well as for the whole image.
                        if (rasterImage[i, j] >= signalThreshold)
                        {
                            signalCount++;
                            rowSignals[i].signalCount++;

                            if (rowSignals[i].maxValue < rasterImage[i, j])
                            {
                                rowSignals[i].maxValue = rasterImage[i, j];
                            }

                            rowSignals[i].totalValue += (uint)rasterImage[i, j];
                        }

                        #region Spike Calculations

                        if (j == 0)
                        {
                            state = ElevationState.Incline;
                            start_point = 0;
                            end_point = 0;
                            top_point = 0;
                            bottom_point = 0;
                        }

                        // If there is an elevation change from one spot to another, call this the start
                        // or end of the spike. If the spike is above a certain width, then save the Spike
                        // to a collection for later use.
                        if (j > 0 && j + 1 < image_width)
                        {
                            if (rasterImage[i, j - 1] < rasterImage[i, j]) // Increasing trend
                            {
                                if (state == ElevationState.Decline)
                                {
                                    if (end_point - start_point > spikeWidthThreshold)
                                    {
                                        SaveSpikeToList(start_point, end_point, top_point, bottom_point);
                                    }

                                    state = ElevationState.Incline;
                                    start_point = j;
                                }

                                top_point = rasterImage[i, j - 1];
                            }
                            else if (rasterImage[i, j - 1] > rasterImage[i, j]) // Decreasing trend
                            {
                                end_point = j;
                                bottom_point = rasterImage[i, j - 1];
                                state = ElevationState.Decline;

                                if (top_point < bottom_point)
                                {
                                    top_point = bottom_point;
                                }
                            }
                        }

                        #endregion
                    }
                }

                GetAverages();

                if (maxPixelValue < signalTotalThreshold)
                {
                    failedSignalTooDark = true;
                }
            }
            #endregion
        }
        #endregion

        #region Spike Calulations
        /// <summary>
        /// Converts each Spike to hold all the information for the raster image
        /// </summary>
        /// <param name="start">Start Point of Spike</param>
        /// <param name="end">End Point of Spike</param>
        /// <param name="top">Top Point of Spike</param>
        /// <param name="bottom">Bottom Point of Spike</param>
        private void SaveSpikeToList(short start, short end, short top, short bottom)
        {
            Spike spike = new Spike();

            spike.startPoint = start;
            spike.endPoint = end;
            spike.top = top;
            spike.bottom = bottom;
            spike.width = (short)(end - start);
            spike.height = (short)(top - bottom);

            spikes.Add(spike);
            spikeCount++;
        }

        /// <summary>
        /// Calculates the average of the  Top 5 Largest Spikes. 
        /// </summary>
        private void GetAverages()
        {
            int total = 0;
            short top5 = 5; // Number of spikes we want to get an average for (5)

            // Copy the spike tops into a separate collection
            List<short> tops = new List<short>(spikeCount);

            for (short i = 0; i < spikeCount; i++)
            {
                tops.Add(spikes[i].top);
            }

            // Sort the collection of tops from highest to lowest
            tops.Sort(delegate (short x, short y)
            {
                return y.CompareTo(x);
            });
            // Get the top 5 tallest tops and sum their heights
            for (int i = 0; i < top5 && i < spikeCount; i++)
            {
                total += tops[i];
            }

            // Get the average and make sure that it can't be zero or negative
            maxAverage = (short)(total / Math.Max(1, Math.Min((int)top5, (int)spikeCount)));
            if (maxAverage <= 0)
            {
                maxAverage = maxRGBPixelValue;
            }
        }
        #endregion

        #region Generate Raster Image
        public Bitmap GetBitmap(int width, int height, DisplayMode displayMode, uint warningBorder = 1)
        {
            // Save some typing
            int image_height = rasterImage.GetLength(0);
            int image_width = rasterImage.GetLength(1);

            // Create a bitmap and access it via an object of type Graphics
            Bitmap image = new Bitmap(width, height);
            Graphics draw = Graphics.FromImage(image);

            // Scale the drawing to accommodate image size (the factor of 0.93 left-aligns the image with some space for the scale)
            draw.ScaleTransform((0.93f * width) / image_width, (float)height / image_height);

            // Loop through the image array and create a bitmap
            for (int i = 0; i < image_height; i++)
            {
                for (int j = 0; j < image_width; j++)
                {
                    int ctr = 0;

                    // Display the bitmap left to right, bottom to top
                    int y_index = (image_height - 1 - i);

                    switch (displayMode)
                    {
                        case DisplayMode.StandardMode:
                            ctr = (int)(((float)rasterImage[y_index, j] / maxPixelValue) * maxRGBPixelValue);
                            break;

                        case DisplayMode.StandardModeAmplified:
                            ctr = (int)(((float)rasterImage[y_index, j] / maxAverage) * maxRGBPixelValue);
                            break;

                        case DisplayMode.RowMode:
                            if (rowSignals[y_index].signalCount > 0)
                            {
                                ctr = (int)(((float)rasterImage[y_index, j] / rowSignals[y_index].maxValue) * maxRGBPixelValue);
                            }
                            break;

                        case DisplayMode.RowModeAmplified:
                            if (rowSignals[y_index].signalCount > 0)
                            {
                                short average = (short)(rowSignals[y_index].totalValue / rowSignals[y_index].signalCount);
                                ctr = (int)(((float)rasterImage[y_index, j] / average) * maxRGBPixelValue);
                            }
                            break;
                    }

                    if (ctr > maxRGBPixelValue)
                    {
                        ctr = maxRGBPixelValue;
                    }
                    else if (ctr < 0)
                    {
                        ctr = 0; // Avoid displaying negative values as negative color values
                    }

                    // Left to right, bottom to top
                    if ((y_index < warningBorder) || ((image_height - y_index) <= warningBorder))
                    {
                        if (rasterImage[y_index, j] > signalThreshold)
                        {
                            draw.FillRectangle(redBrush[maxRGBPixelValue], j, y_index, 1, 1);
                        }
                        else
                        {
                            draw.FillRectangle(redBrush[ctr], j, y_index, 1, 1);
                        }
                    }
                    else // Fill the non-warning region in grayscale
                    {
                        draw.FillRectangle(brush[ctr], j, y_index, 1, 1);
                    }
                }
            }
            draw.Dispose();
            return image;
        }
        #endregion

        #region Initialize Brushes
        /// <summary>
        /// Initialize several brushes used for drawing grayscale and red warning colors to the screen
        /// </summary>
        private void InitializeBrushes()
        {
            for (int j = 0; j < brush.Length; j++)
            {
                brush[j] = new SolidBrush(Color.FromArgb(j, j, j));
                redBrush[j] = new SolidBrush(Color.FromArgb(j, 0, 0));
            }
        }
        #endregion

        #region Failed on the Edge of the Raster Image

        /// <summary>
        /// Sum up and return all the signal "points" on the rows on or near the top of the picture
        /// </summary>
        public uint TopEdgeSignalCount(uint topRowCount)
        {
            uint total = 0;

            if (topRowCount < rows)
            {
                for (int i = 0; i < topRowCount; i++)
                {
                    total += (uint)rowSignals[i].signalCount;
                }
            }

            return total;
        }

        /// <summary>
        /// Sum up and return all the signal "points" on the rows on or near the bottom of the picture
        /// </summary>
        public uint BottomEdgeSignalCount(uint bottomRowCount)
        {
            uint total = 0;

            if (bottomRowCount < rows)
            {
                for (uint i = rows - bottomRowCount; i < rows; i++)
                {
                    total += (uint)rowSignals[i].signalCount;
                }
            }

            return total;
        }

        /// <summary>
        /// Check the rows on and near the top edge of the raster image to see if there IS a significant peak - this is 
        /// always a failure for the option spot (which must occupy most of the face plate region).  Also is applied to
        /// both SPF and blue tests.
        /// </summary>
        public bool FailedOnTopEdgeOfRaster(uint topRow)
        {
            bool flag = false;

            if (topRow < rows)
            {
                for (int i = 0; i < topRow; i++)
                {
                    flag = rowSignals[i].signalCount > 0 ? true : flag;
                }
            }

            return flag;
        }

        /// <summary>
        /// See above but applied testing for bottom rows.  This is important because the spot tends to migrate toward
        /// the top edge of the window when viewing option spots, thus risking contamination from other spots.
        /// </summary>
        public bool FailedOnBottomEdgeOfRaster(uint bottomRowCount)
        {
            bool flag = false;

            if (bottomRowCount < rows)
            {
                for (uint i = rows - bottomRowCount; i < rows; i++)
                {
                    flag = rowSignals[i].signalCount > 0 ? true : flag;
                }
            }

            return flag;
        }

        #endregion
    }
}
