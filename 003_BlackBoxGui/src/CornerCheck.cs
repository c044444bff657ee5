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
            graphics.FillRectangle(new SolidBrush(colour), new Rectangle(corner.X, corner.Y, size.Width, size.Height));
        }

        public void Draw(Graphics graphics, Color colour)
        {
            graphics.DrawRectangle(new Pen(colour), new Rectangle(corner.X, corner.Y, size.Width, size.Height));
        }
    }
}
