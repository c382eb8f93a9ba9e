/*
 * Builds a terrain height at a world point from products of Perlin samples. It then applies a
 * distance-weighted mask, an optional downward offset, an ocean falloff past 10000 units and a cap
 * on high ground near the center. NoiseField reads its NoiseFieldConfig on every call, so changes
 * to that object show up in later results. Fade, PeakFactor and Compress are also public, which
 * lets a caller apply the same offset step and compression to stored heights.
 */
using System;

namespace OpenWaters
{
    /// <summary>
    /// 2-D noise with values of about 0 to 1.
    /// </summary>
    internal interface INoise
    {
        float Perlin(double x, double y);
    }

    internal sealed class NoiseFieldConfig
    {
        /// <summary>
        /// A FrequencyScale or DetailDamping of 1 leaves those terms unscaled.
        /// </summary>
        public float FrequencyScale = 1f;
        public float LandFraction = 1f;
        public float DetailDamping = 1f;
        public float PeakProtection;
        public float MountainCompressionStart;
        /// <summary>
        /// With a compression start of 0 and this default factor of 1, Compress returns its input
        /// unchanged.
        /// </summary>
        public float MountainCompressionFactor = 1f;
        public float MinMountainDistance = 1000f;
        /// <summary>
        /// Offset0 and Offset1 shift where the noise is sampled, which moves the whole pattern.
        /// </summary>
        public float Offset0;
        public float Offset1;
    }

    internal static class MathUtil
    {
        public static float Clamp01(float value) { return value < 0f ? 0f : (value > 1f ? 1f : value); }
        /// <summary>
        /// t is clamped to 0 to 1, so Lerp never extrapolates past either end.
        /// </summary>
        public static float Lerp(float from, float to, float t) { return from + (to - from) * Clamp01(t); }
        /// <summary>
        /// LerpStep gives where value lies between from and to, as a fraction clamped to 0 to 1.
        /// </summary>
        public static float LerpStep(float from, float to, float value) { return Clamp01((value - from) / (to - from)); }
        public static float SmoothStep(float from, float to, float value)
        {
            var t = Clamp01((value - from) / (to - from));
            // Hermite curve 3t^2 - 2t^3 with zero slope at both ends; for example, t = 0.25 maps
            // to 0.15625 and t = 0.5 to 0.5.
            return t * t * (3f - 2f * t);
        }
        public static float Sqrt(float value) { return (float)Math.Sqrt(value); }
    }

    /// <summary>
    /// Base terrain height noise with frequency, detail and peak protection controls.
    /// </summary>
    internal sealed class NoiseField
    {
        /// <summary>
        /// From 10000 units the height blends towards -0.2; from 10490 it is also pulled towards
        /// -2, reaching it at 10500.
        /// </summary>
        private const float OceanEdgeStart = 10000f;
        private const float OceanEdgeEnd = 10500f;
        private const float OceanEdgeInner = 10490f;
        /// <summary>
        /// Fade rises smoothly from 0 at 800 units to 1 at 1600, so the offset leaves the central
        /// area untouched.
        /// </summary>
        private const float StartFadeInner = 800f;
        private const float StartFadeOuter = 1600f;

        /// <summary>
        /// Peak protection fades in between these heights.
        /// </summary>
        private const float PeakProtectStart = 0.28f;
        private const float PeakProtectEnd = 0.45f;
        /// <summary>
        /// Central cap values: heights above 0.28 are limited by a ramp that spans 0.10 and tops
        /// out at 0.38.
        /// </summary>
        private const float MountainProtectStart = PeakProtectStart;
        private const float MountainProtectSpan = 0.10f;
        private const float MountainProtectCap = 0.38f;

        private readonly INoise _noise;
        private readonly NoiseFieldConfig _config;

        public NoiseField(INoise noise, NoiseFieldConfig config)
        {
            _noise = noise;
            _config = config;
        }

        public float LandFraction { get { return _config.LandFraction; } }
        public float FrequencyScale { get { return _config.FrequencyScale; } }
        public float DetailDamping { get { return _config.DetailDamping; } }
        public float PeakProtection { get { return _config.PeakProtection; } }

        public float Fade(float wx, float wy)
        {
            var dist = MathUtil.Sqrt(wx * wx + wy * wy);
            return MathUtil.SmoothStep(StartFadeInner, StartFadeOuter, dist);
        }

        public float PeakFactor(float value)
        {
            // Example: PeakProtection 0.6 at height 0.365, halfway between 0.28 and 0.45 with
            // smoothstep 0.5, gives 1 - 0.3 = 0.7, so that ground takes only 70 percent of the
            // offset.
            return 1f - _config.PeakProtection * MathUtil.SmoothStep(PeakProtectStart, PeakProtectEnd, value);
        }

        public float Compress(float value)
        {
            // Heights at or below the start pass through unchanged; above it the excess is scaled,
            // so with start 0.34 and factor 0.55 a height of 0.54 becomes 0.34 + 0.2 * 0.55 =
            // 0.45.
            if (value <= _config.MountainCompressionStart) return value;
            return _config.MountainCompressionStart + (value - _config.MountainCompressionStart) * _config.MountainCompressionFactor;
        }

        public float BaseHeight(float wx, float wy, float offset)
        {
            var freq = _config.FrequencyScale;
            var dist = MathUtil.Sqrt(wx * wx + wy * wy);
            // The shift affects only the sample coordinates; dist is taken from the unshifted
            // point, so the distance-based steps stay centered on the origin.
            double wx2 = wx + 100000.0 + _config.Offset0;
            double wy2 = wy + 100000.0 + _config.Offset1;

            var h = 0f;
            // The first octave multiplies two low-frequency samples, and the later octaves are
            // multiplied by the running h, so detail adds most where the ground is already high.
            h += _noise.Perlin(wx2 * 0.002 * 0.5 * freq, wy2 * 0.002 * 0.5 * freq)
               * _noise.Perlin(wx2 * 0.003 * 0.5 * freq, wy2 * 0.003 * 0.5 * freq);
            h += _noise.Perlin(wx2 * 0.002 * freq, wy2 * 0.002 * freq)
               * _noise.Perlin(wx2 * 0.003 * freq, wy2 * 0.003 * freq) * h * 0.9f;
            h += _noise.Perlin(wx2 * 0.005 * freq, wy2 * 0.005 * freq)
               * _noise.Perlin(wx2 * 0.01 * freq, wy2 * 0.01 * freq) * 0.5f * _config.DetailDamping * h;
            h -= 0.07f;

            var mask = _noise.Perlin(wx2 * 0.002 * 0.25 * freq + 0.123, wy2 * 0.002 * 0.25 * freq + 0.15123);
            var mask2 = _noise.Perlin(wx2 * 0.002 * 0.25 * freq + 0.321, wy2 * 0.002 * 0.25 * freq + 0.231);
            // Weight 1 where the two mask samples differ by at most 0.02, falling to 0 at 0.12;
            // multiplied by a ramp from 744 to 1000 units, it pulls h towards 0 only outside the
            // center.
            var maskWeight = 1f - MathUtil.LerpStep(0.02f, 0.12f, Math.Abs(mask - mask2));
            maskWeight *= MathUtil.SmoothStep(744f, 1000f, dist);
            h *= 1f - maskWeight;

            // PeakFactor is taken from h before the offset is subtracted, so the amount removed
            // does not depend on itself.
            h -= offset * Fade(wx, wy) * PeakFactor(h);

            if (dist > OceanEdgeStart)
            {
                var v = MathUtil.LerpStep(OceanEdgeStart, OceanEdgeEnd, dist);
                h = MathUtil.Lerp(h, -0.2f, v);
                // The early return below means the ocean edge is the last step for points past
                // 10000 units.
                if (dist > OceanEdgeInner)
                {
                    var t = MathUtil.LerpStep(OceanEdgeInner, OceanEdgeEnd, dist);
                    h = MathUtil.Lerp(h, -2f, t);
                }
                return h;
            }

            // Near the center, heights above the protection start are capped; the cap fades
            // out towards the minimum mountain distance.
            if (dist < _config.MinMountainDistance && h > PeakProtectStart)
            {
                // Example: h = 0.5 gives excess 1 and capped 0.38, while h = 0.33 gives excess 0.5
                // and capped 0.33, so capped equals the smaller of h and 0.38.
                var excess = MathUtil.Clamp01((h - PeakProtectStart) / MountainProtectSpan);
                var capped = MathUtil.Lerp(PeakProtectStart, MountainProtectCap, excess);
                // With the default MinMountainDistance of 1000, the cap blends back to the raw
                // height between 600 and 1000 units.
                h = MathUtil.Lerp(capped, h, MathUtil.LerpStep(_config.MinMountainDistance - 400f, _config.MinMountainDistance, dist));
            }

            return h;
        }
    }
}
