/*
 * Checks two geometry routines by their results. The first is where two LinearFunctions cross,
 * including the parallel and identical cases. The second is how SingleTouchSubSampler gathers edge
 * frames from five cameras into samples. The sampler reports a touch only when the cameras in a
 * shutter group have all reported at the same time, and its samples are read back through Oldest
 * and Newest.
 */
using System.Drawing;
using BlackBox.Core.Geometry;
using Xunit;

namespace BlackBox.Tests
{
    public class GeometryTests
    {
        [Fact]
        public void LinearFunctionsCrossWhereBothHoldAndParallelOnesDoNot()
        {
            // The expected crossing fits a slope-and-intercept reading of the arguments: 2x + 1 =
            // -x + 7 gives x = 2 and y = 5.
            LinearFunction rising = new LinearFunction(2, 1);
            LinearFunction falling = new LinearFunction(-1, 7);

            PointF crossing = rising.Intersect(falling);
            Assert.Equal(2f, crossing.X, 4);
            Assert.Equal(5f, crossing.Y, 4);

            // Equal slopes with different intercepts have no crossing; the test accepts either
            // infinity or NaN for X.
            PointF parallel = rising.Intersect(new LinearFunction(2, 4));
            Assert.True(float.IsInfinity(parallel.X) || float.IsNaN(parallel.X));
            // For the identical line, X must be NaN.
            PointF same = rising.Intersect(new LinearFunction(2, 1));
            Assert.True(float.IsNaN(same.X));
        }

        [Fact]
        public void TheSubSamplerReportsATouchOnlyWhenTheCamerasThatShutterTogetherAreInSync()
        {
            // Four corner cameras shutter together, then camera 4 on its own.
            SingleTouchSubSampler sampler = new SingleTouchSubSampler(5, 4, new byte[] { 0, 1, 2, 3, 4 });

            // Cameras 0 to 2 at time 10 don't yet complete the group, so no touch is reported.
            Assert.False(sampler.SS_SubSample(new double[] { 0.1, 0.2 }, 10, 0));
            Assert.False(sampler.SS_SubSample(new double[] { 1.1, 1.2 }, 10, 1));
            Assert.False(sampler.SS_SubSample(new double[] { 2.1, 2.2 }, 10, 2));
            // Camera 3 at the same time 10 completes the group, and the touch is reported.
            Assert.True(sampler.SS_SubSample(new double[] { 3.1, 3.2 }, 10, 3));
            SingleTouchSubSampler.sub_sample first = sampler.sample[sampler.Oldest];
            Assert.Equal(new[] { true, true, true, true, false }, first.valid);
            Assert.Equal(new[] { 2.1, 2.2 }, first.sensor[2].edges);
            // Camera 4 hasn't reported, so its entry is marked invalid and keeps zero edges.
            Assert.Equal(new[] { 0.0, 0.0 }, first.sensor[4].edges);
            // Camera 4, at its own time 11, fills the remaining slot, and the newest sample holds
            // all five cameras.
            Assert.True(sampler.SS_SubSample(new double[] { 4.1, 4.2 }, 11, 4));
            Assert.Equal(5, sampler.sample[sampler.Newest].numTrueSensorFilled);

            // The next round: camera 3 shutters at another time than 0..2, so they are not in sync.
            Assert.False(sampler.SS_SubSample(new double[] { 0.1, 0.2 }, 20, 0));
            Assert.False(sampler.SS_SubSample(new double[] { 1.1, 1.2 }, 20, 1));
            Assert.False(sampler.SS_SubSample(new double[] { 2.1, 2.2 }, 20, 2));
            Assert.False(sampler.SS_SubSample(new double[] { 3.1, 3.2 }, 21, 3));
            // Camera 3's frame at 21 did not join the time-20 sample, so only 0 to 2 are valid
            // there.
            Assert.Equal(new[] { true, true, true, false, false }, sampler.sample[sampler.Oldest].valid);
            // Camera 3 has started the next round, which the others join when they shutter with it.
            Assert.False(sampler.SS_SubSample(new double[] { 0.1, 0.2 }, 21, 0));
            Assert.False(sampler.SS_SubSample(new double[] { 1.1, 1.2 }, 21, 1));
            Assert.True(sampler.SS_SubSample(new double[] { 2.1, 2.2 }, 21, 2));

            // No touch empties the buffer: camera 4 can't follow corner cameras it has not seen.
            sampler.SS_SubSample(new double[0], 30, 2);
            Assert.False(sampler.SS_SubSample(new double[] { 4.1, 4.2 }, 30, 4));
            Assert.Equal(0, sampler.sample[sampler.Newest].numTrueSensorFilled);
        }
    }
}
