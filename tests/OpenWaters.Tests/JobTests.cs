using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace OpenWaters.Tests;

/// <summary>One test a job of the plugin, each through the plugin as loaded and patched.</summary>
public class JobTests
{
    /// <summary>
    /// This evaluates to (0.37 × 200) + 30 = 104 metres. Start-island heights may exceed it by at
    /// most 0.01 to allow for float rounding.
    /// </summary>
    private const float CapMetres = (0.39f - 0.02f) * 200f + 30f;

    [Fact]
    public void LoadBindsTheConfigInstallsTheHooksAddsTheUiAndRunsTheSelfTest()
    {
        string config = File.ReadAllText(Game.ConfigPath);
        Assert.Contains("DebugSelfTest = true", config);
        Assert.Contains("MountainCompressionFactor = 0.55", config);
        // All three WorldSettingsSync hooks must report active after load.
        Assert.True(WorldSettingsSync.SettingsWriteHookActive);
        Assert.True(WorldSettingsSync.ClientMarkerHookActive);
        Assert.True(WorldSettingsSync.SettingsReadHookActive);
        Assert.Contains("[SelfTest] Done: 8 passed, 0 failed.", Game.LoadLog);
        Assert.Contains("Open Waters plugin loaded (enabled=True).", Game.LoadLog);

        // The UI draws only while the panel is active, so the panel is opened and a frame is run
        // before reading the drawn controls.
        Game.Menu.m_newWorldPanel.SetActive(true);
        GameObject.RunFrame();
        Assert.Contains("[x] Open Waters", GUILayout.LastFrame);
    }

    [Fact]
    public void TurnedOffItIsSavedWritesNoSidecarAndGeneratesVanilla()
    {
        Game.CreateWorld("OnOffFew", "on-off", WorldSettings.FewIslands);
        Game.CreateWorld("OnOffVanilla", "on-off", WorldSettings.VanillaIslands);
        Game.StartWorld("OnOffVanilla");
        // The Vanilla world, generated with the plugin on, is the baseline for the Few world
        // loaded with the plugin off.
        float[] vanilla = Heights(500f);
        try
        {
            Game.Click("Open Waters");
            // With the plugin off, OnGUI draws only the toggle, because the other controls sit
            // under the enabled check.
            Assert.Equal(new[] { "[ ] Open Waters" }, GUILayout.LastFrame);
            Assert.Contains("Enabled = false", File.ReadAllText(Game.ConfigPath));

            Game.CreateWorld("OnOffCreatedOff", "on-off", WorldSettings.FewIslands);
            Assert.True(World.HaveWorld("OnOffCreatedOff"));
            Assert.False(File.Exists(Game.SidecarPath("OnOffCreatedOff")));
            Game.StartWorld("OnOffFew");
            // A Few world started while the plugin is off must generate exactly the vanilla
            // heights.
            Assert.Equal(vanilla, Heights(500f));
        }
        finally
        {
            // Turning the plugin back on in finally keeps later tests from running with it off.
            Game.Click("Open Waters");
        }
        Assert.Contains("Enabled = true", File.ReadAllText(Game.ConfigPath));
    }

    [Fact]
    public void TheUiChoicesReachTheNextWorldAndThePreviewShowsTheirIslands()
    {
        Game.Menu.OnNewWorld();
        Game.Menu.m_newWorldSeed.text = "preview-seed";
        Game.Click("Few");
        Game.Click("Meadows and Black Forest");
        Game.Click("Exclude mountains");
        WorldSettings settings = WorldSettingsStore.CreateNewWorldSettings();
        // Index 2 of the start-biome toolbar is "Meadows and Black Forest", so the store must hold
        // Few, 2 and true.
        Assert.Equal((WorldSettings.FewIslands, 2, true), (settings.IslandAmount, settings.StartBiomeLimit, settings.ExcludeMountains));

        string few = Preview();
        Assert.Equal("OpenWatersPreview", GenerationSession.Current.World.m_worldName);
        Assert.Equal("preview-seed", GenerationSession.Current.World.m_seedName);
        Assert.Equal(GenerationStage.Ready, GenerationSession.Current.Stage);
        Assert.NotNull(IslandAnalysis.StartIsland);
        // The result string is the last label OnGUI draws once the analysis has finished.
        Assert.Matches(@"^Islands: \d+; start island: [\d.]+ km², mostly \w+ \(\d+ %\)$", few);

        Game.Click("Vanilla");
        // Switching to Vanilla must change the result, which shows that the preview uses the
        // current choices.
        Assert.NotEqual(few, Preview());
        // These two clicks restore "Any biomes" and turn "Exclude mountains" back off.
        Game.Click("Any biomes");
        Game.Click("Exclude mountains");
    }

    [Fact]
    public void AChoiceChangedOrThePanelClosedCancelsARunningPreview()
    {
        Game.Menu.OnNewWorld();
        Game.Click("Medium");
        Game.Click("Preview");
        // The choice changes while the preview is still running, so OnGUI cancels it.
        Game.Click("Few");
        Assert.Equal("Preview cancelled (a choice changed); run it again.", GUILayout.LastFrame[^1]);
        Assert.Equal(GenerationStage.Idle, GenerationSession.Current.Stage);
        Assert.False(IslandAnalysis.Analyzing);

        Game.Click("Preview");
        // One frame with the panel closed lets Update cancel. Reopening it lets OnGUI draw the
        // cancel message.
        Game.Menu.m_newWorldPanel.SetActive(false);
        GameObject.RunFrame();
        Game.Menu.m_newWorldPanel.SetActive(true);
        GameObject.RunFrame();
        Assert.Equal("Preview cancelled (the panel was closed); run it again.", GUILayout.LastFrame[^1]);
        Assert.False(IslandAnalysis.Analyzing);
        Game.Click("Vanilla");
    }

    [Fact]
    public void CreatingAWorldWritesTheChosenSettingsWithTheConfigProfileOrNoSidecar()
    {
        // The config value at creation time must reach the sidecar. Putting 0.35 back in finally
        // keeps the other worlds at that value.
        OpenWatersPlugin.MediumDetailDampingConfig.Value = 0.5f;
        try
        {
            Game.CreateWorld("CreateFew", "create-seed", WorldSettings.FewIslands, 1, true);
        }
        finally
        {
            OpenWatersPlugin.MediumDetailDampingConfig.Value = 0.35f;
        }
        Assert.True(WorldSettingsCodec.TryParse(File.ReadAllText(Game.SidecarPath("CreateFew")), "create-seed", out WorldSettings saved));
        Assert.Equal((WorldSettings.FewIslands, 1, true, OpenWatersPlugin.PluginVersion, 0.27f, 0.5f),
            (saved.IslandAmount, saved.StartBiomeLimit, saved.ExcludeMountains, saved.ModVersion,
             saved.FewLandFraction, saved.MediumDetailDamping));

        // A stale sidecar left under a Vanilla world's name must be removed when that world is
        // created.
        File.WriteAllText(Game.SidecarPath("CreateVanilla"), "stale");
        Game.CreateWorld("CreateVanilla", "create-seed", WorldSettings.VanillaIslands);
        Assert.True(World.HaveWorld("CreateVanilla"));
        Assert.False(File.Exists(Game.SidecarPath("CreateVanilla")));
    }

    [Fact]
    public void AFailedSidecarWriteCancelsTheCreationWithAPopup()
    {
        // A folder where the sidecar goes makes the final move fail.
        Directory.CreateDirectory(Game.SidecarPath("CreateBlocked"));
        // The log is taken first so that the next TakeLog holds only this creation's output.
        Game.TakeLog();
        Game.CreateWorld("CreateBlocked", "blocked", WorldSettings.MediumIslands);
        Assert.False(World.HaveWorld("CreateBlocked"));
        Assert.Contains("[Popup] Open Waters: could not save world settings: Could not save Open Waters settings for world 'CreateBlocked'",
            Game.TakeLog());
    }

    [Fact]
    public void LoadingChecksTheSidecarAndBlocksADamagedForeignOrUnsupportedOne()
    {
        Game.CreateWorld("LoadFew", "load-seed", WorldSettings.FewIslands);
        Game.CreateWorld("LoadOther", "other-seed", WorldSettings.MediumIslands);
        Game.CreateWorld("LoadVanilla", "load-seed", WorldSettings.VanillaIslands);
        string sidecar = File.ReadAllText(Game.SidecarPath("LoadFew"));
        Game.TakeLog();
        Game.StartWorld("LoadFew");
        Game.StartWorld("LoadVanilla");
        string log = Game.TakeLog();
        Assert.Contains("World 'LoadFew': Few from the sidecar.", log);
        Assert.Contains("World 'LoadVanilla': Vanilla from no sidecar.", log);

        // The sidecar of a world with another seed stands in for a damaged or foreign file.
        File.Copy(Game.SidecarPath("LoadOther"), Game.SidecarPath("LoadFew"), true);
        Game.StartWorld("LoadFew");
        log = Game.TakeLog();
        Assert.Contains("[Popup] Open Waters: incompatible world: The settings file of world 'LoadFew' is damaged or belongs to another world.", log);
        // The absence of "Starting world" shows that the load was stopped, not just warned about.
        Assert.DoesNotContain("Starting world", log);

        // Only the generator version is raised, so the rest of the sidecar still matches the
        // world.
        File.WriteAllText(Game.SidecarPath("LoadFew"), sidecar.Replace("generatorVersion=1", "generatorVersion=2"));
        Game.StartWorld("LoadFew");
        log = Game.TakeLog();
        Assert.Contains("[Popup] Open Waters: incompatible world: World 'LoadFew' was made with generator version 2", log);
        Assert.DoesNotContain("Starting world", log);
    }

    [Fact]
    public void AFewWorldKeepsTheConfiguredShareOfVanillaLandAndTheMenuWorldStaysVanilla()
    {
        Game.CreateWorld("GenFew", "gen-seed", WorldSettings.FewIslands);
        Game.CreateWorld("GenVanilla", "gen-seed", WorldSettings.VanillaIslands);
        Game.StartWorld("GenVanilla");
        float[] vanilla = Heights(250f);
        Game.StartWorld("GenFew");
        float[] few = Heights(250f);
        // Land means height above 30. The Few world's land points divided by the Vanilla world's
        // must lie between 0.22 and 0.32.
        Assert.InRange(few.Count(h => h > 30f) / (float)vanilla.Count(h => h > 30f), 0.22f, 0.32f);
        Assert.NotEqual(vanilla, few);

        // The menu world must generate the same heights with the plugin on and off. The flag is
        // switched directly and set back to true before the assertion.
        WorldGenerator.Initialize(World.GetMenuWorld());
        float[] menu = Heights(500f);
        OpenWatersSettings.Enabled = false;
        WorldGenerator.Initialize(World.GetMenuWorld());
        OpenWatersSettings.Enabled = true;
        Assert.Equal(Heights(500f), menu);
    }

    [Theory]
    [InlineData(WorldSettings.MediumIslands, 1)]
    [InlineData(WorldSettings.VanillaIslands, 2)]
    public void TheStartIslandIsCappedAndHoldsOnlyItsAllowedBiomes(int islands, int startBiomes)
    {
        Game.CreateWorld($"StartPlain{islands}", "start-seed", islands);
        Game.CreateWorld($"StartLimited{islands}", "start-seed", islands, startBiomes, true);
        Game.StartWorld($"StartPlain{islands}");
        (float Height, Heightmap.Biome Biome)[] plain = Points().Select(Sample).ToArray();
        Game.StartWorld($"StartLimited{islands}");
        // Ocean and Meadows are always allowed. Black Forest is added only when startBiomes is 2.
        Heightmap.Biome allowed = Heightmap.Biome.Ocean | Heightmap.Biome.Meadows
            | (startBiomes == 2 ? Heightmap.Biome.BlackForest : Heightmap.Biome.None);
        (float X, float Y)[] points = Points();
        int capped = 0, changedBiome = 0;
        for (int i = 0; i < points.Length; i++)
        {
            (float height, Heightmap.Biome biome) = Sample(points[i]);
            // IsStartIsland answers for the analysis of the last started world, the limited one.
            // Points off the start island must match the plain world exactly.
            if (!IslandAnalysis.IsStartIsland(points[i].X, points[i].Y))
            {
                Assert.Equal(plain[i], (height, biome));
                continue;
            }
            Assert.True(height <= CapMetres + 0.01f, $"height {height} at {points[i]}");
            Assert.True((biome & allowed) != 0, $"{biome} at {points[i]}");
            if (plain[i].Height > CapMetres + 0.01f) capped++;
            if ((plain[i].Biome & allowed) == 0) changedBiome++;
        }
        Assert.True(IslandAnalysis.IsStartIsland(0f, 0f));
        // At least one point must have been capped and one biome changed, so the test fails if the
        // limits never applied.
        Assert.True(capped > 0 && changedBiome > 0, $"capped {capped}, biomes changed {changedBiome}");
    }

    [Fact]
    public void TheDragonqueenMinAltitudeIsLoweredOnlyWhereTheSettingsAffectGeneration()
    {
        Game.CreateWorld("LocationsFew", "locations", WorldSettings.FewIslands);
        Game.CreateWorld("LocationsVanilla", "locations", WorldSettings.VanillaIslands);
        Assert.Equal(40f, DragonqueenMinAltitude("LocationsFew"));
        // Only the Few world, whose settings affect generation, lowers the altitude from 150 to
        // 40.
        Assert.Equal(150f, DragonqueenMinAltitude("LocationsVanilla"));
    }

    private static float DragonqueenMinAltitude(string world)
    {
        Game.StartWorld(world);
        // A fresh ZoneSystem is made so that its locations come from the world just started.
        var zones = new ZoneSystem();
        zones.GenerateLocations();
        return zones.m_locations.Single(location => location.m_prefabName == "Dragonqueen").m_minAltitude;
    }

    /// <summary>Runs the preview through the UI and returns the result it shows.</summary>
    private static string Preview()
    {
        Game.Click("Preview");
        // This waits at most 200 frames for the session to reach Ready. The extra frame after it
        // makes sure the drawn label shows the finished result.
        for (int frame = 0; frame < 200 && GenerationSession.Current.Stage != GenerationStage.Ready; frame++)
            GameObject.RunFrame();
        GameObject.RunFrame();
        return GUILayout.LastFrame[^1];
    }

    internal static float[] Heights(float step)
    {
        var heights = new System.Collections.Generic.List<float>();
        // This scans a square grid from -10000 to 10000 and keeps the points within radius 10000
        // (1e8 is 10000²). With a step of 500 that is a 41 × 41 grid trimmed to the circle, in a
        // fixed order.
        for (float x = -10000f; x <= 10000f; x += step)
            for (float y = -10000f; y <= 10000f; y += step)
                if (x * x + y * y <= 1e8f) heights.Add(WorldGenerator.instance.GetHeight(x, y));
        return heights.ToArray();
    }

    private static (float X, float Y)[] Points()
    {
        // This gives 81 × 81 points 100 m apart from -4000 to 4000. i % 81 gives x and i / 81
        // gives y, so i = 82 maps to (-3900, -3900).
        return Enumerable.Range(0, 81 * 81).Select(i => (-4000f + i % 81 * 100f, -4000f + i / 81 * 100f)).ToArray();
    }

    private static (float Height, Heightmap.Biome Biome) Sample((float X, float Y) point)
    {
        return (WorldGenerator.instance.GetHeight(point.X, point.Y), WorldGenerator.instance.GetBiome(point.X, point.Y));
    }
}
