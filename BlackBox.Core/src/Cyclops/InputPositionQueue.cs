using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BlackBox.Core.Cyclops
{
    /// <summary>
    /// The most recent position samples, oldest first; a full queue drops its oldest sample when one is added.
    /// </summary>
    public class InputPositionQueue : IEnumerable<InputPosition>
    {
        private readonly int capacity;
        private readonly Queue<InputPosition> positions;

        public InputPositionQueue(int capacity)
        {
            this.capacity = capacity;
            positions = new Queue<InputPosition>(capacity);
        }

        public void Add(InputPosition position)
        {
            if (Full)
            {
                positions.Dequeue();
            }
            positions.Enqueue(position);
        }

        public void Clear()
        {
            positions.Clear();
        }

        public bool Full
        {
            get { return positions.Count >= capacity; }
        }

        /// <summary>
        /// The larger of the X and Y spans of the queued positions.
        /// </summary>
        public double Movement
        {
            get
            {
                return Math.Max(positions.Max(p => p.position.X) - positions.Min(p => p.position.X),
                                positions.Max(p => p.position.Y) - positions.Min(p => p.position.Y));
            }
        }

        public double AverageX
        {
            get { return positions.Average(p => p.position.X); }
        }

        public double AverageY
        {
            get { return positions.Average(p => p.position.Y); }
        }

        /// <summary>
        /// The time stamp of the oldest queued position.
        /// </summary>
        public double FirstTimestamp
        {
            get { return positions.Peek().timeStamp; }
        }

        public IEnumerator<InputPosition> GetEnumerator()
        {
            return positions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
