/*
 * Samples a 512 by 512 grid over a disc slightly larger than the world and binary searches for the
 * height offset that brings land down to a target count. Run first fills Modified, Fade and Peak
 * once, counting vanilla land as it goes. Count then reuses those arrays for every trial offset
 * rather than sampling noise again. Run must be called before any result property is read.
 */
using System;

namespace OpenWaters
{
    /// <summary>
    /// Finds the smallest terrain offset that lowers the land count to the
    /// configured fraction of the vanilla land count.
    /// </summary>
    internal sealed class LandCalibrator
    {
        private const int Samples = 512;
        private const float EdgeSize = 500f;
        private const float OceanThreshold = 0.02f;
        private const float MountainThreshold = 0.4f;
        private const float MaxOffset = 0.6f;
        private const int SearchIterations = 24;

        private readonly float _radius;

        public float[] Modified { get; private set; }
        public float[] Fade { get; private set; }
        public float[] Peak { get; private set; }
        public int VanillaLand { get; private set; }
        public int TargetLand { get; private set; }
        public float Offset { get; private set; }
        public int ActualLand { get; private set; }
        public int ActualMountains { get; private set; }

        public LandCalibrator(float radius)
        {
            // The sampled disc reaches 500 units past the given radius, so a radius of 10000 spans
            // -10500 to 10500.
            _radius = radius + EdgeSize;
        }

        public void Run(NoiseField field, Func<float, float, bool> isVanillaLand)
        {
            const int size = Samples;
            // Cell centers sit half a cell in from each edge; with a radius of 10000 each cell is
            // 21000 / 512, about 41 units wide.
            var cellSize = 2f * _radius / size;
            Modified = new float[size * size];
            Fade = new float[size * size];
            Peak = new float[size * size];
            VanillaLand = 0;

            for (var yIndex = 0; yIndex < size; yIndex++)
            {
                var y = -_radius + (yIndex + .5f) * cellSize;
                for (var xIndex = 0; xIndex < size; xIndex++)
                {
                    var index = yIndex * size + xIndex;
                    var x = -_radius + (xIndex + .5f) * cellSize;
                    var distanceSqr = x * x + y * y;
                    if (distanceSqr > _radius * _radius)
                    {
                        // Marked -1 so that Count skips the cell; Count skips negative base
                        // heights inside the disc in the same way.
                        Modified[index] = -1f;
                        continue;
                    }

                    if (isVanillaLand(x, y)) VanillaLand++;

                    // Heights are sampled with offset 0, so Count can apply any trial offset later
                    // as modified - offset * Fade * Peak.
                    var value = field.BaseHeight(x, y, 0f);
                    Modified[index] = value;
                    Fade[index] = field.Fade(x, y);
                    Peak[index] = field.PeakFactor(value);
                }
            }

            // Example: 10000 vanilla land cells with LandFraction 0.27 give a target of 2700; a
            // fraction of 1 leaves the target equal to the vanilla count and skips the search.
            TargetLand = (int)Math.Round((double)VanillaLand * field.LandFraction);
            Offset = 0f;
            if (TargetLand < VanillaLand)
            {
                var low = 0f;
                var high = MaxOffset;
                // Bisection over 0 to 0.6: a count above the target raises the lower bound,
                // otherwise the upper bound drops; after 24 halvings the interval is 0.6 / 2^24,
                // about 3.6e-8, wide.
                for (var step = 0; step < SearchIterations; step++)
                {
                    var offset = (low + high) * .5f;
                    var count = Count(field, offset, OceanThreshold);
                    if (count > TargetLand) low = offset;
                    else high = offset;
                }
                // If even 0.6 leaves more land than the target, the offset approaches 0.6 and the
                // search still ends normally.
                Offset = (low + high) * .5f;
            }

            // Land counts cells whose compressed height exceeds 0.02, and mountains those above
            // 0.4, both at the chosen offset.
            ActualLand = Count(field, Offset, OceanThreshold);
            ActualMountains = Count(field, Offset, MountainThreshold);
        }

        private int Count(NoiseField field, float offset, float threshold)
        {
            var count = 0;
            for (var index = 0; index < Modified.Length; index++)
            {
                var modified = Modified[index];
                if (modified < 0f) continue;
                // Example: a height of 0.3 with Fade 1, Peak 0.8 and offset 0.1 drops to 0.3 -
                // 0.08 = 0.22 before compression.
                var value = modified - offset * Fade[index] * Peak[index];
                if (field.Compress(value) > threshold) count++;
            }
            return count;
        }
    }
}
