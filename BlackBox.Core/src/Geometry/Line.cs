using System;
using System.Drawing;

namespace BlackBox.Core.Geometry
{
    /// <summary>
    /// The line through PtStart and PtEnd; the draw tests use it as the reference line the operator draws along.
    /// </summary>
    public class Line
    {
        public Line(PointF start, PointF end)
        {
            PtStart = start;
            PtEnd = end;
        }

        public PointF PtStart { get; private set; }

        public PointF PtEnd { get; private set; }

        /// <summary>
        /// The distance from PtStart to PtEnd.
        /// </summary>
        public float Length()
        {
            return Distance(PtStart, PtEnd);
        }

        /// <summary>
        /// The perpendicular distance of the point from the line.
        /// </summary>
        public float CalcDistanceFromLine(PointF point)
        {
            float dx = PtEnd.X - PtStart.X;
            float dy = PtEnd.Y - PtStart.Y;
            return Math.Abs(dx * (point.Y - PtStart.Y) - dy * (point.X - PtStart.X)) / Length();
        }

        /// <summary>
        /// How far along the line, from PtStart towards PtEnd, the point's projection onto the line lies
        /// (negative before PtStart).
        /// </summary>
        public float CalcProjectionDistanceOnLine(PointF point)
        {
            float dx = PtEnd.X - PtStart.X;
            float dy = PtEnd.Y - PtStart.Y;
            return (dx * (point.X - PtStart.X) + dy * (point.Y - PtStart.Y)) / Length();
        }

        /// <summary>
        /// The distance of the point from PtStart.
        /// </summary>
        public float CalcDistanceFromStartPoint(PointF point)
        {
            return Distance(PtStart, point);
        }

        private static float Distance(PointF a, PointF b)
        {
            return (float)Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        }
    }
}
