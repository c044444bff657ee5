/*
 * Draws a filled block arrow with GDI+ that points left or right according to a settable flag. Its
 * tip sits at the given location's X and about 26 pixels below its Y. For a location (100, 10)
 * pointing left, the seven vertices are (125,10), (125,23), (150,23), (150,48), (125,48), (125,61)
 * and (100,36).
 */
using System.Windows.Forms;
using System.Drawing;


namespace BlackBox.Gui
{
    internal class ApertureMove
    {
        private readonly Point location;
        private Point Centre { get { return new Point(this.location.X, this.location.Y); } }
        private bool bMoveLeft;

        /// <summary>
        /// The flag set here can be changed later through MoveLeft, and the next Fill call uses the
        /// new direction.
        /// </summary>
        public ApertureMove(Point location, bool p_bMoveLeft)
        {
            this.location = location;
            this.bMoveLeft = p_bMoveLeft;
        }

        public bool MoveLeft
        {
            get { return bMoveLeft; }
            set { bMoveLeft = value; }
        }

        /// <summary>
        /// Each call makes its own brush and disposes it after the polygon is filled, so the caller
        /// only supplies the Graphics and the colour.
        /// </summary>
        public void Fill(Graphics graphics, Color colour)
        {
            SolidBrush brush = new SolidBrush(colour);
            Point[] points = new Point[7];
            // When moving left the head spreads rightward from the tip and the shaft reaches 50
            // pixels to the right. The else branch mirrors every X offset, so the shaft lies to
            // the left instead.
            if (this.bMoveLeft)
            {
                points[0].X = this.location.X + 25;
                points[0].Y = this.location.Y;

                points[1].X = points[0].X;
                points[1].Y = points[0].Y + 13;

                points[2].X = points[1].X + 25;
                points[2].Y = points[1].Y;

                points[3].X = points[2].X;
                points[3].Y = points[2].Y + 25;

                points[4].X = points[3].X - 25;
                points[4].Y = points[3].Y;

                points[5].X = points[4].X;
                points[5].Y = points[4].Y + 13;

                // The last vertex returns to the tip, halfway down the 51-pixel-tall head.
                // FillPolygon closes the outline back to the first vertex.
                points[6].X = points[5].X - 25;
                points[6].Y = points[5].Y - 25;
            }
            else
            {
                points[0].X = this.location.X - 25;
                points[0].Y = this.location.Y;

                points[1].X = points[0].X;
                points[1].Y = points[0].Y + 13;

                points[2].X = points[1].X - 25;
                points[2].Y = points[1].Y;

                points[3].X = points[2].X;
                points[3].Y = points[2].Y + 25;

                points[4].X = points[3].X + 25;
                points[4].Y = points[3].Y;

                points[5].X = points[4].X;
                points[5].Y = points[4].Y + 13;

                points[6].X = points[5].X + 25;
                points[6].Y = points[5].Y - 25;
            }
            graphics.FillPolygon(brush, points);
            brush.Dispose();
        }
    }



}
