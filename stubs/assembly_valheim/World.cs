// Stand-in for the game's assembly (assembly_valheim), which can't run here: worlds, the world
// generator, location placement, the main menu and popups, written from what the plugin and the
// example call. Methods that the plugin patches are never inlined, so every call reaches a patch.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>A world's names and seed, kept as a small text file in the game's save folder.</summary>
public class World
{
    /// <summary>The game's save folder; the host sets it.</summary>
    public static string SaveDataPath;

    public string m_worldName = "";
    public string m_seedName = "";
    public int m_seed;
    public int m_worldGenVersion = 1;
    public bool m_menu;

    public World(string name, string seedName)
    {
        m_worldName = name;
        m_seedName = seedName;
        m_seed = StableHash(seedName);
    }

    public static string GetWorldSavePath() => Path.Combine(SaveDataPath, "worlds_local");

    private static string MetaPath(string name) => Path.Combine(GetWorldSavePath(), name + ".fwl");

    /// <summary>The world behind the main menu.</summary>
    public static World GetMenuWorld() => new World("menu", "menu") { m_menu = true };

    public static bool HaveWorld(string name) => File.Exists(MetaPath(name));

    public void SaveWorldMetaData()
    {
        Directory.CreateDirectory(GetWorldSavePath());
        File.WriteAllLines(MetaPath(m_worldName), new[] { m_seedName, m_seed.ToString(), m_worldGenVersion.ToString() });
    }

    /// <summary>Null when no world of that name is saved.</summary>
    public static World LoadWorld(string name)
    {
        if (!HaveWorld(name)) return null;
        string[] lines = File.ReadAllLines(MetaPath(name));
        return new World(name, lines[0]) { m_seed = int.Parse(lines[1]), m_worldGenVersion = int.Parse(lines[2]) };
    }

    private static int StableHash(string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }
}

/// <summary>
/// Terrain from Perlin noise shifted by two seed-derived offsets: ocean where the base height is at
/// or under 0.02 (30 m, the water level), islands above it, high ground as mountains, the other
/// biomes in rings around the centre, and an ocean past the 10 km rim.
/// </summary>
public class WorldGenerator
{
    private const float WaterLevel = 30f;
    private const float MountainHeight = 0.4f;

    public static WorldGenerator instance { get; private set; }

    public World m_world;
    private readonly float m_offset0;
    private readonly float m_offset1;
    private readonly float m_minMountainDistance = 1000f;

    private WorldGenerator(World world)
    {
        m_world = world;
        var random = new System.Random(world.m_seed);
        m_offset0 = random.Next(-10000, 10000);
        m_offset1 = random.Next(-10000, 10000);
        Pregenerate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Initialize(World world)
    {
        instance = new WorldGenerator(world);
    }

    /// <summary>The game lays out rivers here; this stand-in has none, and only logs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pregenerate()
    {
        Console.WriteLine($"[WorldGenerator] Pregenerate world '{m_world.m_worldName}' (seed {m_world.m_seed}).");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBaseHeight(float wx, float wy, bool menuTerrain)
    {
        float x = wx + m_offset0, y = wy + m_offset1;
        float h = Mathf.PerlinNoise(x * 0.001f, y * 0.001f) * Mathf.PerlinNoise(x * 0.0015f, y * 0.0015f);
        h += Mathf.PerlinNoise(x * 0.0025f, y * 0.0025f) * Mathf.PerlinNoise(x * 0.004f, y * 0.004f) * h;
        h += (Mathf.PerlinNoise(x * 0.01f, y * 0.01f) - 0.5f) * 0.2f * h;
        h = (h - 0.31f) * 1.5f;

        float distance = Mathf.Sqrt(wx * wx + wy * wy);
        if (distance < m_minMountainDistance && h > 0.3f)
            h = 0.3f + (h - 0.3f) * distance / m_minMountainDistance;
        if (distance > 10000f)
            h -= Math.Min(1f, (distance - 10000f) / 500f) * (h + 0.2f);
        return h;
    }

    /// <summary>Metres: the water level, 30, where the base height is 0.02.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHeight(float wx, float wy)
    {
        return (GetBaseHeight(wx, wy, m_world.m_menu) - 0.02f) * 200f + WaterLevel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float height = GetBaseHeight(wx, wy, m_world.m_menu);
        if (height <= oceanLevel) return Heightmap.Biome.Ocean;
        if (height > MountainHeight) return Heightmap.Biome.Mountain;

        float distance = Mathf.Sqrt(wx * wx + wy * wy);
        float patch = Mathf.PerlinNoise((wx + m_offset1) * 0.002f, (wy + m_offset0) * 0.002f);
        if (distance > 9000f) return wy > 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
        if (distance < 1500f) return patch > 0.6f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
        if (distance < 3500f) return patch > 0.5f ? Heightmap.Biome.Swamp : (patch > 0.35f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows);
        if (distance < 6000f) return patch > 0.5f ? Heightmap.Biome.Plains : Heightmap.Biome.BlackForest;
        return patch > 0.5f ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains;
    }
}

/// <summary>Places each location once, when a world is started.</summary>
public class ZoneSystem
{
    private const int Tries = 4000;

    public class ZoneLocation
    {
        public string m_prefabName;
        public string m_name;
        public Heightmap.Biome m_biome;
        public float m_minAltitude;
    }

    public List<ZoneLocation> m_locations = new List<ZoneLocation>
    {
        new ZoneLocation { m_prefabName = "Eikthyrnir", m_name = "Eikthyr's altar", m_biome = Heightmap.Biome.Meadows, m_minAltitude = 1f },
        new ZoneLocation { m_prefabName = "GDKing", m_name = "The Elder's altar", m_biome = Heightmap.Biome.BlackForest, m_minAltitude = 1f },
        new ZoneLocation { m_prefabName = "Dragonqueen", m_name = "Moder's altar", m_biome = Heightmap.Biome.Mountain, m_minAltitude = 150f }
    };

    /// <summary>Each location goes to the first sampled point whose biome and altitude fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateLocations()
    {
        WorldGenerator generator = WorldGenerator.instance;
        var random = new System.Random(generator.m_world.m_seed);
        foreach (ZoneLocation location in m_locations)
        {
            bool placed = false;
            for (int i = 0; i < Tries && !placed; i++)
            {
                float x = (float)(random.NextDouble() * 20000.0 - 10000.0);
                float z = (float)(random.NextDouble() * 20000.0 - 10000.0);
                float altitude = generator.GetHeight(x, z) - 30f;
                placed = (generator.GetBiome(x, z) & location.m_biome) != 0 && altitude >= location.m_minAltitude;
                if (placed) Console.WriteLine($"[ZoneSystem] Placed {location.m_prefabName} at ({x:0}, {z:0}), altitude {altitude:0} m.");
            }
            if (!placed)
                Console.WriteLine($"[ZoneSystem] Found no place for {location.m_prefabName} (biome {location.m_biome}, altitude >= {location.m_minAltitude:0} m).");
        }
    }
}

/// <summary>The main menu: on start it generates the menu world shown behind it.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_newWorldPanel;
    public TMP_InputField m_newWorldName;
    public TMP_InputField m_newWorldSeed;
    /// <summary>The selected world.</summary>
    public World m_world;

    private void Awake()
    {
        instance = this;
        m_newWorldPanel = new GameObject("NewWorldPanel");
        m_newWorldPanel.SetActive(false);
        m_newWorldName = new TMP_InputField();
        m_newWorldSeed = new TMP_InputField();
        Directory.CreateDirectory(World.GetWorldSavePath());
        WorldGenerator.Initialize(World.GetMenuWorld());
    }

    /// <summary>Opens the new-world panel with an empty name and a random seed.</summary>
    public void OnNewWorld()
    {
        const string letters = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var random = new System.Random();
        char[] seed = new char[10];
        for (int i = 0; i < seed.Length; i++) seed[i] = letters[random.Next(letters.Length)];
        m_newWorldName.text = "";
        m_newWorldSeed.text = new string(seed);
        m_newWorldPanel.SetActive(true);
    }

    /// <summary>The panel's Done: saves a new world from the two fields and closes the panel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewWorldDone()
    {
        string name = m_newWorldName.text;
        if (string.IsNullOrEmpty(name) || World.HaveWorld(name))
        {
            Console.WriteLine($"[Menu] Can't create a world named '{name}': the name is empty or taken.");
            return;
        }
        m_world = new World(name, m_newWorldSeed.text);
        m_world.SaveWorldMetaData();
        m_newWorldPanel.SetActive(false);
        Console.WriteLine($"[Menu] Created world '{name}' with seed '{m_world.m_seedName}'.");
    }

    /// <summary>Starts the selected world as a server: the network, the terrain, the locations.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWorldStart()
    {
        Console.WriteLine($"[Menu] Starting world '{m_world.m_worldName}'.");
        ZNet.m_world = m_world;
        new GameObject("ZNet").AddComponent<ZNet>();
        WorldGenerator.Initialize(m_world);
        new ZoneSystem().GenerateLocations();
    }
}

public class WarningPopup
{
    public WarningPopup(string header, string text, Action okButtonAction, bool localizeText = true)
    {
        Header = header;
        Text = text;
    }

    public string Header { get; }
    public string Text { get; }
}

/// <summary>The popups on screen, newest on top; a pushed popup is printed.</summary>
public static class UnifiedPopup
{
    private static readonly Stack<WarningPopup> s_popups = new Stack<WarningPopup>();

    public static void Push(WarningPopup popup)
    {
        s_popups.Push(popup);
        Console.WriteLine($"[Popup] {popup.Header}: {popup.Text}");
    }

    public static void Pop()
    {
        if (s_popups.Count > 0) s_popups.Pop();
    }
}
