using System;

namespace BlackBox.Core.Geometry
{
    /// <summary>
    /// Lines up the angle packets that the cameras send one by one for a single touch, so that one set of
    /// angles per camera can be triangulated.
    /// The cameras shutter in the order given by the angle packet sequence (camera numbers); the first
    /// numCamInSync cameras of it shutter together, so their packets carry the same timestamp, and the others
    /// follow one after another. A round of the sequence fills one sample. The buffer keeps the round being
    /// filled (Newest) and the round before it (Oldest, the same sample until a second round starts).
    /// </summary>
    public class SingleTouchSubSampler
    {
        public struct sensor_data
        {
            /// <summary>
            /// Leading and trailing edge angle; both 0 while the camera has not reported in this round.
            /// </summary>
            public double[] edges;
        }

        public struct sub_sample
        {
            /// <summary>
            /// Per position in the sequence: the camera at that position has reported in this round.
            /// </summary>
            public bool[] valid;

            /// <summary>
            /// Per camera number: the angles it reported.
            /// </summary>
            public sensor_data[] sensor;

            /// <summary>
            /// How many cameras have reported in this round.
            /// </summary>
            public int numTrueSensorFilled;
        }

        public sub_sample[] sample;

        private readonly ushort numCamInSync;
        private readonly byte[] anglePacketSeq;
        private readonly uint[] syncTimestamp;

        public SingleTouchSubSampler(uint numberOfCameras, ushort numCamInSync, byte[] anglePacketSeq)
        {
            this.numCamInSync = numCamInSync;
            this.anglePacketSeq = anglePacketSeq;

            sample = new sub_sample[2];
            syncTimestamp = new uint[sample.Length];
            for (int i = 0; i < sample.Length; i++)
            {
                sample[i].valid = new bool[anglePacketSeq.Length];
                sample[i].sensor = new sensor_data[numberOfCameras];
                for (int camera = 0; camera < numberOfCameras; camera++)
                {
                    sample[i].sensor[camera].edges = new double[2];
                }
            }
        }

        public int Oldest { get; private set; }

        public int Newest { get; private set; }

        /// <summary>
        /// Adds one camera's angles. An empty edges array (no single touch) empties the buffer.
        /// </summary>
        /// <returns>True when the cameras that shutter together have all reported in sync in the newest round,
        /// so a touch can be triangulated from sample[Oldest].</returns>
        public bool SS_SubSample(double[] edges, uint timestamp, uint camera)
        {
            if (edges.Length == 0)
            {
                Clear(0);
                Clear(1);
                Oldest = 0;
                Newest = 0;
                return false;
            }

            int position = Array.IndexOf(anglePacketSeq, (byte)camera);
            if (position < 0)
            {
                return false;
            }

            sub_sample current = sample[Newest];
            if (position < numCamInSync)
            {
                // A camera of the group that shutters together: it belongs to the current round only while
                // that group is still filling with the same timestamp, otherwise it starts the next round.
                bool sameRound = current.numTrueSensorFilled == 0
                    || (current.numTrueSensorFilled < numCamInSync && !current.valid[position] && syncTimestamp[Newest] == timestamp);
                if (!sameRound)
                {
                    Oldest = Newest;
                    Newest = (Newest + 1) % sample.Length;
                    Clear(Newest);
                }
                syncTimestamp[Newest] = timestamp;
            }
            else if (current.numTrueSensorFilled != position)
            {
                // Out of turn: it can't be lined up with this round.
                return false;
            }

            Store(Newest, position, camera, edges);
            return sample[Newest].numTrueSensorFilled >= numCamInSync;
        }

        private void Store(int index, int position, uint camera, double[] edges)
        {
            sample[index].valid[position] = true;
            sample[index].sensor[camera].edges[0] = edges[0];
            sample[index].sensor[camera].edges[1] = edges[1];
            sample[index].numTrueSensorFilled++;
        }

        private void Clear(int index)
        {
            Array.Clear(sample[index].valid, 0, sample[index].valid.Length);
            foreach (sensor_data sensor in sample[index].sensor)
            {
                Array.Clear(sensor.edges, 0, sensor.edges.Length);
            }
            sample[index].numTrueSensorFilled = 0;
        }
    }
}
