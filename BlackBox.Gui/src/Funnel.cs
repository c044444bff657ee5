using System.Drawing;
using System.Drawing.Drawing2D;
using Vector = System.Windows.Vector;

namespace BlackBox.Gui
{
    /// <summary>
    /// This class provides isosceles triangle funnel.
    /// In case of DutTriggerScope, the funnel will penetrate the image through hole on the top of the image to pass LPs
    ///                          In case of TriggerAccuracyScope and DutHedgehogScope, the funnel will partially bound on the image for the sample to move through.
    /// In case of HedgehogScope, the funnel will penetrate the image through hole on the top of the image to pass the pin.
    ///                           In case of TriggerAccuracyScope, the funnel will partially bound on the image for the zoomed LP to move through.
    /// 
    /// 
    /// Angle alpha start from LiveCameraPosition
    /// |-----------------------------------|
    /// |			  /\					|
    /// |			 / ä\					| 
    /// |			/	 \					|
    /// |            ______			 	|
    /// |
    /// ------------------------------------
    /// </summary>
    internal class Funnel
    {
        private Vector funnelDirection;
        private Point[] leftEdge, rightEdge, outline;
        /// <summary>
        /// Constructor - builds a vertical funnel at the given location.
        /// </summary>
        public Funnel(Point location, int p_nLowerWidth, int p_nUpperWidth, int p_nLowerHeight, int p_nUpperHeight, bool p_bToTop, int p_nTopOffset)
        {
            funnelDirection = new Vector(0, 1);
            int locationTop = location.Y;
            if (p_bToTop)
            {
                locationTop += p_nTopOffset;
            }
            
            /// |\
            /// | \
            /// |
            leftEdge = new Point[5];
            leftEdge[0] = new Point(location.X, locationTop);
            leftEdge[1] = new Point(location.X - p_nUpperWidth, locationTop);
            leftEdge[2] = new Point(location.X - p_nUpperWidth, location.Y + p_nUpperHeight);
            leftEdge[3] = new Point(location.X - p_nLowerWidth, location.Y + p_nUpperHeight);
            leftEdge[4] = new Point(location.X - p_nLowerWidth, location.Y + p_nLowerHeight);

            // /|
            // / |
            //   |
            rightEdge = new Point[5];
            rightEdge[0] = new Point(location.X, locationTop);
            rightEdge[1] = new Point(location.X + p_nUpperWidth, locationTop);
            rightEdge[2] = new Point(location.X + p_nUpperWidth, location.Y + p_nUpperHeight);
            rightEdge[3] = new Point(location.X + p_nLowerWidth, location.Y + p_nUpperHeight);
            rightEdge[4] = new Point(location.X + p_nLowerWidth, location.Y + p_nLowerHeight);

            outline = new Point[] { leftEdge[0], leftEdge[1], leftEdge[2], leftEdge[3], leftEdge[4], rightEdge[4], rightEdge[3], rightEdge[2], rightEdge[1], rightEdge[0] };
        }

        /// <summary>
        /// Constructor  
        /// </summary>
        public Funnel(PointF startPoint, PointF endPoint, float startAccuracy, float endAccuracy, float endLength,
                      float horPixelMM, float verPixelMM)
        {
            funnelDirection = new Vector(endPoint.X - startPoint.X, endPoint.Y - startPoint.Y);
            double length = funnelDirection.Length;
            double tempCosine = (endPoint.X - startPoint.X) / length;
            //angle in quadrant 1,2,3,4 (on the left), it will increase in clockwise way
            double tempSine = System.Math.Asin((endPoint.Y - startPoint.Y) / length);
            tempSine = tempCosine > 0 ? tempSine : System.Math.PI - tempSine;
            /// |\
            /// | \
            /// |
            leftEdge = new Point[5];
            leftEdge[0] = new Point((int)(endPoint.X * horPixelMM), (int)(endPoint.Y * verPixelMM));
            leftEdge[1] = ConvertPoint(new PointF(endPoint.X - endAccuracy, endPoint.Y), endPoint, tempSine, horPixelMM, verPixelMM);
            leftEdge[2] = ConvertPoint(new PointF(endPoint.X - endAccuracy, endPoint.Y + endLength), endPoint, tempSine, horPixelMM, verPixelMM);
            leftEdge[3] = ConvertPoint(new PointF(endPoint.X - startAccuracy, endPoint.Y + endLength), endPoint, tempSine, horPixelMM, verPixelMM);
            leftEdge[4] = ConvertPoint(new PointF(endPoint.X - startAccuracy, (float)length + endPoint.Y), endPoint, tempSine, horPixelMM, verPixelMM);

            // /|
            // / |
            //   |
            rightEdge = new Point[5];
            rightEdge[0] = new Point((int)(endPoint.X * horPixelMM), (int)(endPoint.Y * verPixelMM));
            rightEdge[1] = ConvertPoint(new PointF(endPoint.X + endAccuracy, endPoint.Y), endPoint, tempSine, horPixelMM, verPixelMM);
            rightEdge[2] = ConvertPoint(new PointF(endPoint.X + endAccuracy, endPoint.Y + endLength), endPoint, tempSine, horPixelMM, verPixelMM);
            rightEdge[3] = ConvertPoint(new PointF(endPoint.X + startAccuracy, endPoint.Y + endLength), endPoint, tempSine, horPixelMM, verPixelMM);
            rightEdge[4] = ConvertPoint(new PointF(endPoint.X + startAccuracy, (float)length + endPoint.Y), endPoint, tempSine, horPixelMM, verPixelMM);

            outline = new Point[] { leftEdge[0], leftEdge[1], leftEdge[2], leftEdge[3], leftEdge[4], rightEdge[4], rightEdge[3], rightEdge[2], rightEdge[1], rightEdge[0] };

        }

        /// <summary>
        /// Get the direction.
        /// </summary>
        public Vector Direction()
        {
            return new Vector(funnelDirection.X, funnelDirection.Y);
        }

        /// <summary>
        /// Draw the funnel.
        /// </summary>
        public void Draw(Graphics graphics, Pen pen)
        {
            graphics.DrawLines(pen, leftEdge);
            graphics.DrawLines(pen, rightEdge);
        }

        /// <summary>
        /// Draw the funnel.
        /// </summary>
        public void Draw(Graphics graphics, Pen pen, ref GraphicsPath path)
        {
            Draw(graphics, pen);
            path.AddLines(outline);
        }

        /// <summary>
        /// Fill the funnel area with same color to overwrite previous funnel.
        /// </summary>
        public void Fill(Graphics graphics, Pen pen, Brush brush)
        {
            graphics.FillPolygon(brush, outline);
            Draw(graphics, pen);
        }
        /// <summary>
        /// Fill the funnel area with same color to overwrite previous funnel.
        /// </summary>
        public void Fill(Graphics graphics, Pen pen, Brush brush, ref GraphicsPath path)
        {
            Fill(graphics, pen, brush);
            path.AddLines(outline);
        }
       
        /// <summary>
        /// Clear the funnel.
        /// </summary>
        public void Clear(Graphics graphics)
        {
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(240, 240, 240)))
            {
                Fill(graphics, Pens.Black, brush);
            }
        }
        /// <summary>
        /// Clear the funnel.
        /// </summary>
        public void Clear(Graphics graphics, ref GraphicsPath path)
        {
            Clear(graphics);
            path.AddLines(outline);
        }

        private Point ConvertPoint(PointF rotatingPoint, PointF pivot, double rotation, float horPixelMM, float verPixelMM)
        {
            double x, y;
            //In quadrant 1 and 4, going to rotate anti-clockwise by 270 degree => 90 degree
            double angle = rotation - System.Math.PI * 1.5;
            x = (rotatingPoint.X - pivot.X) * System.Math.Cos(angle)
              - (rotatingPoint.Y - pivot.Y) * System.Math.Sin(angle)
              + pivot.X;
            y = (rotatingPoint.X - pivot.X) * System.Math.Sin(angle)
              + (rotatingPoint.Y - pivot.Y) * System.Math.Cos(angle)
              + pivot.Y;
            return new Point((int)(x * horPixelMM), (int)(y * verPixelMM));
        }
    }
}
