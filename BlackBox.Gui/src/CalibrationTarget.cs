/*
 * A calibration marker defined by its bounding box. It is drawn either as an outlined ellipse with
 * a small cross at its centre or as a solid filled ellipse.
 */
using System.Drawing;

namespace BlackBox.Gui
{
  class CalibrationTarget
  {
    private readonly Point location;
    private readonly Size size;

    private Point Centre
    {
      get { return new Point(location.X + size.Width/2, location.Y + size.Height/2); }
    }

    public CalibrationTarget(Point centre, int diameter)
      : this(new Point(centre.X - diameter / 2, centre.Y - diameter / 2),
             new Size(diameter, diameter))
    {
    }

    /// <summary>
    /// Separate sizes allow an elliptical target. The centre becomes the top-left corner by integer
    /// halving; for example, centre (150,150) with 50 x 40 gives (125,130).
    /// </summary>
    public CalibrationTarget(Point centre, int sizeInX, int sizeInY)
    : this(new Point(centre.X - sizeInX / 2, centre.Y - sizeInY / 2),
           new Size(sizeInX, sizeInY))
    {
    }

    public CalibrationTarget(Point location, Size size)
    {
      this.location = location;
      this.size = size;
    }

    public void Fill(Graphics graphics, Color colour)
    {
      using (var brush = new SolidBrush(colour))
      {
        graphics.FillEllipse( brush, new Rectangle(location, size));
      }
    }

    public void Draw(Graphics graphics, Color colour)
    {
      using (var pen = new Pen(colour))
      {
      graphics.DrawEllipse(pen, new RectangleF(location, size));
      
      // Each cross arm extends 3 px either way from the centre, so each line is 6 px long.
      graphics.DrawLine(pen, new PointF(Centre.X - 3, Centre.Y), new PointF(Centre.X + 3, Centre.Y));
      graphics.DrawLine(pen, new PointF(Centre.X, Centre.Y - 3), new PointF(Centre.X, Centre.Y + 3));
      }
    }
  }
}
