/*
 * Holds one rectangle, given as its top-left corner and size, and paints it onto a supplied
 * Graphics as a solid fill or as an outline in the requested colour. Each call creates and
 * disposes its own brush or pen, so the object keeps no drawing resources between calls.
 */
using System.Drawing;

namespace BlackBox.Gui
{
    class CornerCheck
    {
        private readonly Point corner;
        private readonly Size size;

        public CornerCheck(Point corner, Size size)
        {
            this.corner = corner;
            this.size = size;
        }

        public void Fill(Graphics graphics, Color colour)
        {
            using (var brush = new SolidBrush(colour))
                graphics.FillRectangle(brush, new Rectangle(corner.X, corner.Y, size.Width, size.Height));
        }

        public void Draw(Graphics graphics, Color colour)
        {
            using (var pen = new Pen(colour))
                graphics.DrawRectangle(pen, new Rectangle(corner.X, corner.Y, size.Width, size.Height));
        }
    }
}
