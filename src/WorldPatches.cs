/*
 * Guards the two main-menu entry points into a world. Before a world starts, its Open Waters
 * sidecar is validated, and an invalid one stops the load with a popup. Before a new world is
 * finished, its sidecar is written from the entered name and seed. Both prefixes first drop any
 * settings snapshot received from a server, and both do nothing more when Open Waters is disabled.
 */
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace OpenWaters;

// Sidecar validation before running the vanilla world-load.
// An invalid sidecar blocks the load here.
[HarmonyPatch(typeof(FejdStartup), "OnWorldStart")]
internal static class FejdStartupOnWorldStartPatch
{
    [HarmonyPrefix]
    private static bool Prefix(FejdStartup __instance)
    {
        // Cleared before the Enabled check, so starting a local world never keeps settings
        // received in an earlier server session.
        WorldSettingsStore.ClearRemoteSnapshot();
        if (!OpenWatersSettings.Enabled) return true;
        try
        {
            // m_world is private on FejdStartup, hence Traverse.
            World world = Traverse.Create(__instance).Field("m_world").GetValue<World>();
            if (world == null || world.m_menu) return true; // menu scene, nothing to load

            // Only Invalid blocks; every other status lets the vanilla load run.
            if (WorldSettingsStore.ValidateForLoad(world) == SidecarStatus.Invalid)
            {
                string message = WorldSettingsStore.LastMessage;
                OpenWatersPlugin.Log.LogError("[Settings] Blocking world load: " + message);
                UnifiedPopup.Push(new WarningPopup(
                    "Open Waters: incompatible world",
                    message,
                    UnifiedPopup.Pop,
                    false));
                return false;
            }
        }
        catch (System.Exception ex)
        {
            // Any failure during validation also blocks the load, so the world does not start with
            // settings that could not be checked.
            string message = "Could not validate the world settings: " + ex.Message;
            OpenWatersPlugin.Log.LogError("[Settings] " + message);
            UnifiedPopup.Push(new WarningPopup(
                "Open Waters: could not validate world",
                message,
                UnifiedPopup.Pop,
                false));
            return false;
        }
        return true;
    }
}

// Writes the sidecar for a newly created world; if that fails, world creation
// is cancelled so the world is never created without its settings.
[HarmonyPatch(typeof(FejdStartup), "OnNewWorldDone")]
internal static class FejdStartupOnNewWorldDonePatch
{
    [HarmonyPrefix]
    private static bool Prefix()
    {
        WorldSettingsStore.ClearRemoteSnapshot();
        if (!OpenWatersSettings.Enabled) return true;
        FejdStartup fejd = FejdStartup.instance;
        if (fejd != null && fejd.m_newWorldName != null && fejd.m_newWorldSeed != null)
        {
            string name = fejd.m_newWorldName.text;
            // An empty name or the name of an existing world writes nothing and lets vanilla
            // continue, so this call never overwrites an existing world's sidecar.
            if (!string.IsNullOrEmpty(name) && !World.HaveWorld(name))
            {
                string seed = fejd.m_newWorldSeed.text;
                if (!WorldSettingsStore.TryWriteForNewWorld(name, seed, out string reason))
                {
                    string message = $"Could not save Open Waters settings for world '{name}': {reason}. World creation was cancelled.";
                    OpenWatersPlugin.Log.LogError("[Settings] " + message);
                    UnifiedPopup.Push(new WarningPopup(
                        "Open Waters: could not save world settings",
                        message,
                        UnifiedPopup.Pop,
                        false));
                    // Returning false skips vanilla OnNewWorldDone, so no world is created.
                    return false;
                }
            }
        }
        return true;
    }
}
