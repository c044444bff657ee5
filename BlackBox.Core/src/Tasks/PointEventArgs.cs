/*
 * Carries one PointF as an event payload, set once at construction and read-only afterwards.
 */
using System;
using System.Drawing;

namespace BlackBox.Core.Tasks
{
    public sealed class PointEventArgs : EventArgs
    {
        public PointEventArgs(PointF point)
        {
            this.Point = point;
        }

        public PointF Point { get; private set; }
    }
}
