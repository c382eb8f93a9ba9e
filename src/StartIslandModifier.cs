/*
 * Applies the two start-island biases, and only where settings enable them and IslandAnalysis
 * reports the point as part of the start island. Heights are compressed above SuppressStart and
 * capped, and biomes are forced toward Meadows and Black Forest.
 */
using UnityEngine;

namespace OpenWaters
{
    // Two controlled biases for the center island:
    // 1) Mountain heights are flattened below the cap.
    // 2) Biomes are limited to Meadows and Black Forest.
    internal static class StartIslandModifier
    {
        private const float SafeRadius = 250f;
        private const float SuppressStart = 0.34f;
        private const float SuppressFactor = 0.35f;
        private const float SuppressCap = 0.39f;

        public static bool TryGetBiomeOverride(float wx, float wy, Heightmap.Biome originalBiome, out Heightmap.Biome biome)
        {
            biome = Heightmap.Biome.None;
            int mode = GenerationSession.Current.Settings.StartBiomeLimit;
            // Mode 1 makes the whole start island Meadows. Mode 2 keeps Meadows within 250 units
            // of the origin and keeps original Meadows and Black Forest. Any other original biome
            // is split by low-frequency Perlin noise.
            if ((mode != 1 && mode != 2) || !IslandAnalysis.IsStartIsland(wx, wy)) return false;
            if (mode == 1) { biome = Heightmap.Biome.Meadows; return true; }
            if (Mathf.Sqrt(wx*wx + wy*wy) <= SafeRadius || originalBiome == Heightmap.Biome.Meadows) { biome = Heightmap.Biome.Meadows; return true; }
            if (originalBiome == Heightmap.Biome.BlackForest) { biome = Heightmap.Biome.BlackForest; return true; }
            float border = Mathf.PerlinNoise((wx + 1000f) * 0.0015f, (wy + 1000f) * 0.0015f);
            biome = border > 0.5f ? Heightmap.Biome.Meadows : Heightmap.Biome.BlackForest;
            return true;
        }

        public static float Apply(float value, float wx, float wy)
        {
            if (!GenerationSession.Current.Settings.ExcludeMountains ||
                !IslandAnalysis.IsStartIsland(wx, wy)) return value;
            if (value <= SuppressStart) return value;
            // Keeps 35% of the height above 0.34, capped at 0.39. For example, 0.5 gives
            // 0.34+0.16×0.35=0.396, which is capped to 0.39, while 0.36 gives 0.347.
            return Mathf.Min(SuppressStart + (value - SuppressStart) * SuppressFactor, SuppressCap);
        }
    }
}
