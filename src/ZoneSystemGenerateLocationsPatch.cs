/*
 * Before locations are generated, lowers the minimum altitude to 40 for every location whose
 * prefab name contains "Dragonqueen", ignoring case; when the prefab name is empty, the location
 * name is checked instead. This runs only when the session's settings affect generation and the
 * island amount differs from vanilla.
 */
using System;
using HarmonyLib;

namespace OpenWaters
{
    // ZoneSystem.GenerateLocations() places biome-gated structures once at world creation.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GenerateLocations))]
    internal static class ZoneSystemGenerateLocationsPatch
    {
        private const float ModdedDragonqueenMinAltitude = 40f;

        [HarmonyPrefix]
        private static void Prefix(ZoneSystem __instance)
        {
            WorldSettings settings = GenerationSession.Current.Settings;
            // Vanilla settings, or the vanilla island amount, leave every location untouched.
            if (!settings.AffectsGeneration || settings.IslandAmount == WorldSettings.VanillaIslands) return;

            foreach (ZoneSystem.ZoneLocation location in __instance.m_locations)
            {
                if (location == null) continue;

                string name = string.IsNullOrEmpty(location.m_prefabName)
                    ? location.m_name
                    : location.m_prefabName;

                if (string.IsNullOrEmpty(name) || name.IndexOf("Dragonqueen",
                        StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                // The limit is only ever lowered; a minimum already at or below 40 is kept as it
                // is.
                if (location.m_minAltitude > ModdedDragonqueenMinAltitude)
                {
                    OpenWatersPlugin.Log.LogInfo($"[Gen] {WorldSettingsStore.GetDisplayName(settings)}: lowering " +
                        $"Dragonqueen min altitude {location.m_minAltitude:0} -> {ModdedDragonqueenMinAltitude:0}");
                    location.m_minAltitude = ModdedDragonqueenMinAltitude;
                }
            }
        }
    }
}
