using System.Drawing;

namespace BlackBox.Core.Geometry
{
    /// <summary>
    /// The straight line y = Slope * x + Offset.
    /// </summary>
    public class LinearFunction
    {
        public LinearFunction(double slope, double offset)
        {
            Slope = slope;
            Offset = offset;
        }

        public double Slope { get; private set; }

        public double Offset { get; private set; }

        /// <summary>
        /// The point where this line crosses the other one. Parallel lines give NaN or infinite coordinates.
        /// </summary>
        public PointF Intersect(LinearFunction other)
        {
            double x = (other.Offset - Offset) / (Slope - other.Slope);
            return new PointF((float)x, (float)(Slope * x + Offset));
        }
    }
}
