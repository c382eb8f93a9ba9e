/*
 * Harmony hooks that connect the world generator to the generation session. Initialize resolves
 * the world's settings and hands them to NoiseModifier, and Pregenerate builds the noise, logging
 * any exception and cancelling NoiseModifier. GetBaseHeight either replaces the vanilla height
 * with the global noise field, or, once the session is Ready, passes the vanilla height through
 * StartIslandModifier. GetBiome lets StartIslandModifier override land biomes once the session is
 * Ready.
 */
using HarmonyLib;
using UnityEngine;

namespace OpenWaters
{
    // ============================================================
    // Hooks
    // ============================================================

    [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.Initialize))]
    internal static class WorldGeneratorInitializePatch
    {
        [HarmonyPrefix]
        private static void Prefix(World world)
        {
            WorldSettings settings = WorldSettingsStore.Apply(world);
            NoiseModifier.SetWorld(world, settings);
            OpenWatersPlugin.Log.LogInfo(
                $"[Gen] Initialize world='{world.m_worldName}' seed='{world.m_seedName}', "
                + $"menu={world.m_menu}, " // true => not a real world (preview terrain)
                + $"preset={WorldSettingsStore.GetDisplayName(settings)}, "
                + $"generatorVersion={settings.GeneratorVersionValue}, land={settings.LandFraction:P0}");
        }
    }

    [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.Pregenerate))]
    internal static class WorldGeneratorPregeneratePatch
    {
        [HarmonyPrefix]
        private static void Prefix(WorldGenerator __instance)
        {
            // Catching here logs the failure and keeps the exception from leaving Pregenerate.
            try { NoiseModifier.Build(__instance); }
            catch (System.Exception ex)
            {
                OpenWatersPlugin.Log.LogError($"[Gen] Noise frequency failed: {ex}");
                NoiseModifier.Cancel();
            }
        }
    }

    // ============================================================
    // Height / biome hooks
    // ============================================================

    [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetBiome),
        new[] { typeof(float), typeof(float), typeof(float), typeof(bool) })]
    internal static class WorldGeneratorGetBiomePatch
    {
        [HarmonyPostfix]
        private static void Postfix(float wx, float wy, ref Heightmap.Biome __result)
        {
            // Analysis has to read unmodified biomes, so overrides wait for Ready and stay off
            // while IslandAnalysis is sampling.
            if (GenerationSession.Current.Stage != GenerationStage.Ready
                || IslandAnalysis.Analyzing)
                return;
            // Ocean, AshLands, DeepNorth and Mountain results are never overridden.
            if (__result == Heightmap.Biome.Ocean || __result == Heightmap.Biome.AshLands
                || __result == Heightmap.Biome.DeepNorth || __result == Heightmap.Biome.Mountain)
                return;

            if (StartIslandModifier.TryGetBiomeOverride(wx, wy, __result, out Heightmap.Biome biome))
                __result = biome;
        }
    }

    // Calls with menuTerrain set are left to vanilla.
    [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetBaseHeight))]
    internal static class WorldGeneratorGetBaseHeightPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(float wx, float wy, bool menuTerrain, ref float __result)
        {
            GenerationSession session = GenerationSession.Current;
            // Returning true runs the vanilla method. The global field replaces it only from the
            // Analyzing stage on, and only when the session uses global noise and has a field.
            if (menuTerrain || session.Stage == GenerationStage.Idle
                || session.Stage == GenerationStage.Calibrating
                || !session.UsesGlobalNoise || session.Field == null)
                return true; // vanilla

            __result = NoiseModifier.ApplyGlobal(session, wx, wy);
            return false;
        }

        [HarmonyPostfix]
        private static void Postfix(float wx, float wy, bool menuTerrain, ref float __result)
        {
            GenerationSession session = GenerationSession.Current;
            // Applies only in Ready and only to the vanilla height, so the start-island adjustment
            // is never stacked on the global noise result.
            if (menuTerrain || session.Stage != GenerationStage.Ready || session.UsesGlobalNoise)
                return;

            __result = StartIslandModifier.Apply(__result, wx, wy);
        }
    }
}
