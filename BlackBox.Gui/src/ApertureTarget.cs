/*
 * A circular progress marker: a filled background disc with a pie slice drawn over it, whose sweep
 * is proportional to Completion.
 */
using System;
using System.Drawing;

namespace BlackBox.Gui
{
  class ApertureTarget
  {
    private readonly Point location;
    private readonly Size size;
    private double completion;
    
    private Point Centre
    {
      get { return new Point(location.X + size.Width / 2, location.Y + size.Height / 2); }
    }

    /// <summary>
    /// Turns a centre and diameter into the bounding box; for example, centre (30,30) with 60 gives
    /// location (0,0) and size 60x60.
    /// </summary>
    public ApertureTarget(Point centre, int diameter)
      : this(new Point(centre.X - diameter / 2, centre.Y - diameter / 2),
             new Size(diameter, diameter))
    {
    }

    public ApertureTarget(Point location, Size size)
    {
      this.location = location;
      this.size = size;
    }

    /// <summary>
    /// Fraction done, from 0 to 1; a value outside that range throws and the old value is kept.
    /// </summary>
    public double Completion
    {
      get { return completion;}
      set
      {
        if (value < 0.0 || value > 1.0)
        {
          throw new ArgumentOutOfRangeException("value", "Value must be between 0 and 1.");
        }
        
        completion = value;
      }
    }

    public void Fill(Graphics graphics, Color backgroundColour, Color colour)
    {
      using (var backgroundBrush = new SolidBrush(backgroundColour))
      using (var brush = new SolidBrush(colour))
      {
        graphics.FillEllipse(backgroundBrush, new Rectangle(location, size));
        // GDI+ angles run clockwise from the positive x-axis, so 270 starts at the top. The sweep
        // is truncated to whole degrees, e.g. 0.25 gives 90, reaching 3 o'clock.
        graphics.FillPie(brush, new Rectangle(location, size), 270f, (int)(360.0 * completion));
      }
    }
  }
}
