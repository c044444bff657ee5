/*
 * Keeps a fixed rectangle built from a location and dimensions and paints it with pens and brushes
 * the caller owns and disposes. Filling paints the interior first and then draws the outline over
 * it. The path overload does both and then also appends the same rectangle to the caller's
 * GraphicsPath.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace BlackBox.Gui
{
    class FunnelCount
    {
        private Rectangle rect;

        public FunnelCount(Point location, int width, int height)
        {
            rect = new Rectangle(location, new Size(width, height));
        }

        public void Draw(Graphics graphics, Pen pen)
        {
            graphics.DrawRectangle(pen, rect);
        }

        public void Fill(Graphics graphics, Pen pen, Brush brush)
        {
            graphics.FillRectangle(brush, rect);
            Draw(graphics, pen);
        }

        public void Fill(Graphics graphics, Pen pen, Brush brush, ref GraphicsPath path)
        {
            Fill(graphics, pen, brush);
            path.AddRectangle(rect);
        }
    }
}
