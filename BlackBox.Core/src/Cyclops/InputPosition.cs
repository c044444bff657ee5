using System.Drawing;

namespace BlackBox.Core.Cyclops
{
    /// <summary>
    /// One position sample (a touch or a camera position) and the time it was taken, as a fraction of the day.
    /// </summary>
    public class InputPosition
    {
        public PointF position;
        public double timeStamp;
    }
}
