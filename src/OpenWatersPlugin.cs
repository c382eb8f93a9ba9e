/*
 * Loads the Open Waters BepInEx plugin inside valheim.exe. Awake binds the config entries and
 * copies the general switches into OpenWatersSettings. It then applies every Harmony patch in the
 * assembly, optionally runs the self-test and attaches the world creation UI. The per-preset float
 * entries are exposed as static fields for other code to read. SetEnabled is the single place that
 * changes the enabled flag at runtime and persists it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace OpenWaters;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInProcess("valheim.exe")]
public class OpenWatersPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony instance id in Awake, so it identifies this plugin's patches.
    /// </summary>
    public const string PluginGuid = "valheim.openwaters";
    public const string PluginName = "Open Waters";
    public const string PluginVersion = "0.2.0";

    /// <summary>
    /// Assigned first in Awake; the patches and SetEnabled log through it, so they assume Awake has
    /// already run.
    /// </summary>
    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> EnabledConfig;
    internal static ConfigEntry<bool> DebugSelfTestConfig;
    internal static ConfigEntry<float> FewLandFractionConfig;
    internal static ConfigEntry<float> FewFrequencyScaleConfig;
    internal static ConfigEntry<float> FewPeakProtectionConfig;
    internal static ConfigEntry<float> FewDetailDampingConfig;
    internal static ConfigEntry<float> FewMountainCompressionStartConfig;
    internal static ConfigEntry<float> FewMountainCompressionFactorConfig;
    internal static ConfigEntry<float> MediumLandFractionConfig;
    internal static ConfigEntry<float> MediumFrequencyScaleConfig;
    internal static ConfigEntry<float> MediumPeakProtectionConfig;
    internal static ConfigEntry<float> MediumDetailDampingConfig;

    private void Awake()
    {
        Log = Logger;

        EnabledConfig = Config.Bind(
            "General", "Enabled", true,
            "Enable Open Waters world generation and UI controls.");
        DebugSelfTestConfig = Config.Bind(
            "General", "DebugSelfTest", false,
            "Run built-in generation and network checks at startup and write results to the log.");

        // Each float is bound with its own range, e.g. Few LandFraction accepts 0.01 to 1 with
        // default 0.27; Few and Medium reuse the same key names, so only section plus key
        // identifies an entry.
        FewLandFractionConfig = BindFloat(
            "Few", "LandFraction", 0.27f, 0.01f, 1f,
            "Target land fraction for Few (relative to vanilla land).");
        FewFrequencyScaleConfig = BindFloat(
            "Few", "FrequencyScale", 0.6f, 0.1f, 2f,
            "Noise frequency multiplier for Few. Lower values create larger islands.");
        FewPeakProtectionConfig = BindFloat(
            "Few", "PeakProtection", 0.2f, 0f, 1f,
            "How strongly high peaks resist the land-lowering offset for Few.");
        FewDetailDampingConfig = BindFloat(
            "Few", "DetailDamping", 0.35f, 0f, 1f,
            "Detail noise multiplier for Few.");
        FewMountainCompressionStartConfig = BindFloat(
            "Few", "MountainCompressionStart", 0.34f, 0f, 1f,
            "Height above which Few compresses mountain terrain.");
        FewMountainCompressionFactorConfig = BindFloat(
            "Few", "MountainCompressionFactor", 0.55f, 0f, 1f,
            "Compression factor for high terrain in Few. Lower values flatten mountains.");

        MediumLandFractionConfig = BindFloat(
            "Medium", "LandFraction", 0.5f, 0.01f, 1f,
            "Target land fraction for Medium (relative to vanilla land).");
        MediumFrequencyScaleConfig = BindFloat(
            "Medium", "FrequencyScale", 0.7f, 0.1f, 2f,
            "Noise frequency multiplier for Medium. Lower values create larger islands.");
        MediumPeakProtectionConfig = BindFloat(
            "Medium", "PeakProtection", 0.6f, 0f, 1f,
            "How strongly high peaks resist the land-lowering offset for Medium.");
        MediumDetailDampingConfig = BindFloat(
            "Medium", "DetailDamping", 0.35f, 0f, 1f,
            "Detail noise multiplier for Medium.");

        // Copied into OpenWatersSettings before PatchAll, so the patched game methods see the
        // configured value from their first call; the self-test runs only after patching.
        OpenWatersSettings.Enabled = EnabledConfig.Value;
        OpenWatersSettings.DebugSelfTest = DebugSelfTestConfig.Value;

        new Harmony(PluginGuid).PatchAll();

        if (OpenWatersSettings.DebugSelfTest)
        {
            SelfTest.Run(message => Log.LogInfo(message));
        }

        // The world creation UI lives on the plugin's own GameObject.
        gameObject.AddComponent<WorldCreationUI>();

        Log.LogInfo($"Open Waters plugin loaded (enabled={OpenWatersSettings.Enabled}).");
    }

    /// <summary>
    /// Wraps Config.Bind with an AcceptableValueRange so BepInEx keeps the entry within min..max;
    /// the description text is shown with the entry in the config file.
    /// </summary>
    private ConfigEntry<float> BindFloat(
        string section, string key, float defaultValue,
        float min, float max, string description)
    {
        return Config.Bind(
            section, key, defaultValue,
            new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
    }

    /// <summary>
    /// Changes the flag the patches read at once, then persists it; the null check lets it run
    /// before the config is bound, in which case only the in-memory flag changes.
    /// </summary>
    internal static void SetEnabled(bool enabled)
    {
        OpenWatersSettings.Enabled = enabled;
        if (EnabledConfig != null)
        {
            EnabledConfig.Value = enabled;
            // Saved immediately so the choice survives a restart.
            EnabledConfig.ConfigFile.Save();
        }

        Log.LogInfo($"Open Waters enabled={enabled}");
    }
}

/// <summary>
/// The switches the plugin reads while it runs: taken from the config in Awake, and Enabled changed
/// by SetEnabled.
/// </summary>
internal static class OpenWatersSettings
{
    /// <summary>
    /// Defaults to true until Awake overwrites it with the config value.
    /// </summary>
    public static bool Enabled { get; set; } = true;
    public static bool DebugSelfTest { get; set; }
}
