using System;
using System.IO;
using BepInEx;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OpenWaters.Tests;

/// <summary>
/// The plugin loaded once, as the example loads it, over a fresh game folder whose config turns
/// DebugSelfTest on; then the main menu. Everything printed is captured.
/// </summary>
internal static class Game
{
    public static readonly string LoadLog;
    public static readonly FejdStartup Menu;
    private static readonly StringWriter Output = new();

    static Game()
    {
        string root = Path.Combine(Path.GetTempPath(), "openwaters-tests-" + Guid.NewGuid().ToString("N"));
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        World.SaveDataPath = Path.Combine(root, "saves");
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(ConfigPath, "[General]\nDebugSelfTest = true\n");
        Console.SetOut(Output);
        new GameObject("BepInEx_Manager").AddComponent<OpenWatersPlugin>();
        Menu = new GameObject("Menu").AddComponent<FejdStartup>();
        LoadLog = TakeLog();
    }

    public static string ConfigPath => Path.Combine(Paths.ConfigPath, OpenWatersPlugin.PluginGuid + ".cfg");

    public static string SidecarPath(string world) => Path.Combine(World.GetWorldSavePath(), world + ".openwaters");

    /// <summary>What was printed since the last call.</summary>
    public static string TakeLog()
    {
        string text = Output.ToString();
        Output.GetStringBuilder().Clear();
        return text;
    }

    /// <summary>Makes the choices the UI's controls make, then presses the new-world panel's Done.</summary>
    public static void CreateWorld(string name, string seed, int islands, int startBiomes = 0, bool excludeMountains = false)
    {
        WorldSettingsStore.IslandAmount = islands;
        WorldSettingsStore.StartBiomeLimit = startBiomes;
        WorldSettingsStore.ExcludeMountains = excludeMountains;
        Menu.OnNewWorld();
        Menu.m_newWorldName.text = name;
        Menu.m_newWorldSeed.text = seed;
        Menu.OnNewWorldDone();
        Menu.m_newWorldPanel.SetActive(false);
    }

    public static void StartWorld(string name)
    {
        Menu.m_world = World.LoadWorld(name);
        Menu.OnWorldStart();
    }

    /// <summary>Clicks a control of the new-world panel by its label and runs that frame.</summary>
    public static void Click(string label)
    {
        Menu.m_newWorldPanel.SetActive(true);
        GUILayout.Click(label);
        GameObject.RunFrame();
    }
}
