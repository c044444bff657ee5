/*
 * Describes an L-shaped corner with two arms whose signed lengths and widths let it open in any
 * direction, and paints it with System.Drawing as a solid shape or a one-pixel outline. The
 * constructor fixes the geometry, and Fill and Draw each create and dispose their own brush or
 * pen, so they can be called in any order.
 */
using System.Drawing;

namespace BlackBox.Gui {
    class CornerSlide {
        readonly Point corner;
        /// <summary>
        /// size holds the signed arm lengths from the corner, and thickness holds the signed arm
        /// widths: Height for the horizontal arm, Width for the vertical one.
        /// </summary>
        readonly Size thickness, size;
        public CornerSlide(Point corner, Size size, Size thickness) {
            this.corner = corner; this.size = size;
            this.thickness = thickness;
        }

        /// <summary>
        /// Paints the horizontal and vertical arms as two rectangles that overlap in the square at
        /// the corner.
        /// </summary>
        public void Fill(Graphics graphics, Color colour) {
            using(SolidBrush brush = new SolidBrush(colour)) {
            Rectangle topRect;
            // Each Rectangle gets a positive width and height, so a negative extent moves its
            // origin back instead; for example corner (100,50), size.Width -40 and
            // thickness.Height 6 give (60,50,40,6).
            if(size.Width < 0)
                topRect = thickness.Height < 0 ? new Rectangle(corner.X + size.Width, corner.Y + thickness.Height,
                                                               -size.Width, -thickness.Height) :
                                                 new Rectangle(corner.X + size.Width, corner.Y,
                                                               -size.Width, thickness.Height);
            else topRect = thickness.Height < 0 ? new Rectangle(corner.X, corner.Y + thickness.Height,
                                                                size.Width, -thickness.Height) :
                                                  new Rectangle(corner.X, corner.Y, size.Width, thickness.Height);
            graphics.FillRectangle(brush, topRect);

            Rectangle heightRect;
            // The vertical arm is normalised the same way, with thickness.Width across and
            // size.Height along.
            if(thickness.Width < 0)
                heightRect = size.Height < 0 ? new Rectangle(corner.X + thickness.Width, corner.Y + size.Height,
                                                             -thickness.Width, -size.Height) :
                                               new Rectangle(corner.X + thickness.Width, corner.Y,
                                                             -thickness.Width, size.Height);
            else heightRect = size.Height < 0 ? new Rectangle(corner.X, corner.Y + size.Height,
                                                              thickness.Width, -size.Height) :
                                                new Rectangle(corner.X, corner.Y, thickness.Width, size.Height);
            graphics.FillRectangle(brush, heightRect);
            }
        }

        /// <summary>
        /// Traces the L's six edges in one loop back to the corner, using the signed values
        /// directly because lines need no normalising.
        /// </summary>
        public void Draw(Graphics graphics, Color colour) {
            using(Pen pen = new Pen(colour)) {
            graphics.DrawLine(pen, new PointF(corner.X, corner.Y),
                              new PointF(corner.X + size.Width, corner.Y));
            graphics.DrawLine(pen, new PointF(corner.X + size.Width, corner.Y),
                              new PointF(corner.X + size.Width, corner.Y + thickness.Height));
            graphics.DrawLine(pen, new PointF(corner.X + size.Width, corner.Y + thickness.Height),
                              new PointF(corner.X + thickness.Width, corner.Y + thickness.Height));
            graphics.DrawLine(pen, new PointF(corner.X + thickness.Width, corner.Y + thickness.Height),
                              new PointF(corner.X + thickness.Width, corner.Y + size.Height));
            graphics.DrawLine(pen, new PointF(corner.X + thickness.Width, corner.Y + size.Height),
                              new PointF(corner.X, corner.Y + size.Height));
            graphics.DrawLine(pen, new PointF(corner.X, corner.Y + size.Height),
                              new PointF(corner.X, corner.Y));
            }
        }
    }
}
