/*
 * Tests the rules beneath the jobs: reading a length-prefixed peer payload, the world-settings
 * sidecar format, land calibration, grid labelling, start-island choice, the remote-settings
 * states and the sidecar search. Each test builds its own input inline, calls one method or object
 * and checks the outcome. The only shared state is the read-only Medium settings, and Noise feeds
 * Unity's Perlin noise to the noise field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace OpenWaters.Tests;

/// <summary>The rules that the jobs rest on, related cases grouped.</summary>
public class RuleTests
{
    private static readonly WorldSettings Medium = new(WorldSettings.MediumIslands, 8000, 1, 2, true, "0.2.0");

    [Fact]
    public void PeerInfoPayloadReadChecksItsBoundsAndLengthPrefix()
    {
        byte[] text = PeerInfoPayload.EncodeString(new string('a', 200));
        // The length is a 7-bit variable-length prefix: 200 is 0x48 in its low seven bits, which
        // with the continue bit is 0xC8, and the remaining 1 is 0x01.
        Assert.Equal(new byte[] { 0xC8, 0x01 }, text[..2]);
        // The string starts at offset 3 and has 8 spare bytes after it, so Read must honour both
        // the start offset and the end index.
        byte[] packet = new byte[3 + text.Length + 8];
        Buffer.BlockCopy(text, 0, packet, 3, text.Length);
        Assert.Equal(PeerInfoPayloadKind.OtherMod, PeerInfoPayload.Read(packet, 3, packet.Length, "OWS1:", out string read, out int consumed));
        // Consumed counts the prefix as well: 2 bytes plus 200 characters gives 202.
        Assert.Equal((200, 202), (read.Length, consumed));

        // A start beyond the end and an end beyond the array must both be rejected rather than
        // read out of range.
        Assert.Equal(PeerInfoPayloadKind.Malformed, PeerInfoPayload.Read(packet, packet.Length + 1, packet.Length, "OWS1:", out read, out consumed));
        Assert.Equal(PeerInfoPayloadKind.Malformed, PeerInfoPayload.Read(packet, 0, packet.Length + 1, "OWS1:", out read, out consumed));
        // A length of 255 with nine bytes left, and a prefix whose five bytes all continue.
        Assert.Equal(PeerInfoPayloadKind.Malformed, PeerInfoPayload.Read(new byte[] { 0xFF, 0x01, 0, 0, 0, 0, 0, 0, 0, 0 }, 0, 10, "OWS1:", out read, out consumed));
        Assert.Equal(PeerInfoPayloadKind.Malformed, PeerInfoPayload.Read(new byte[] { 0x80, 0x80, 0x80, 0x80, 0x80, 0, 0, 0, 0, 0, 0, 0, 0 }, 0, 13, "OWS1:", out read, out consumed));
        // A malformed read leaves the out string null and consumed at zero.
        Assert.Equal((null, 0), (read, consumed));
        // Nine zero bytes give a length of zero, which is reported on its own and not as
        // malformed.
        Assert.Equal(PeerInfoPayloadKind.EmptyExtension, PeerInfoPayload.Read(new byte[9], 0, 9, "OWS1:", out read, out consumed));
    }

    /// <summary>
    /// Each row changes one fragment of a valid sidecar: an out-of-range or NaN value, a changed
    /// version, a removed line, a key repeated in another case, a line with no '=', or an altered
    /// seed line.
    /// </summary>
    [Theory]
    [InlineData("islandAmount=1", "islandAmount=3")]
    [InlineData("worldRadius=8000", "worldRadius=5999")]
    [InlineData("fewLandFraction=0.27", "fewLandFraction=NaN")]
    [InlineData("version=1", "version=2")]
    [InlineData("islandAmount=1\n", "")]
    [InlineData("biomeLimit=1", "biomeLimit=1\nBIOMELIMIT=1")]
    [InlineData("biomeLimit=1", "biomeLimit")]
    [InlineData("seed=", "seed=!")]
    public void TryParseVoidsTheWholeSidecarOnAnyFault(string from, string to)
    {
        string text = WorldSettingsCodec.Serialize(Medium, "seed");
        // This guards against a row whose fragment is missing, which would make the test pass
        // without testing anything.
        Assert.Contains(from, text);
        Assert.False(WorldSettingsCodec.TryParse(text.Replace(from, to), "seed", out WorldSettings settings));
        // On failure no partial settings object is returned.
        Assert.Null(settings);
    }

    [Fact]
    public void TryParseSkipsCommentsAndUnknownKeysAndReadsAnyLineEnding()
    {
        // The seed "a=b" contains '=' yet still matches, and the comment line and unknown key are
        // skipped.
        string text = "# a note\r\nfutureKey=1\r\n" + WorldSettingsCodec.Serialize(Medium, "a=b").Replace("\n", "\r\n");
        Assert.True(WorldSettingsCodec.TryParse(text, "a=b", out WorldSettings settings));
        Assert.Equal((1, 8000, 1, 2, true, 0.7f), (settings.IslandAmount, settings.WorldRadius, settings.BiomeLimit,
            settings.StartBiomeLimit, settings.ExcludeMountains, settings.MediumFrequencyScale));
    }

    [Fact]
    public void LandCalibratorFindsTheOffsetThatLeavesTheTargetShareOfLand()
    {
        var field = new NoiseField(new Noise(), new NoiseFieldConfig { LandFraction = 0.4f, Offset0 = 1234f });
        var calibrator = new LandCalibrator(10000f);
        // Land is any point whose unshifted base height exceeds 0.02.
        calibrator.Run(field, (x, y) => field.BaseHeight(x, y, 0f) > 0.02f);
        // The target is the unshifted land count scaled by LandFraction: 1000 land points would
        // give a target of 400.
        Assert.Equal((int)Math.Round(calibrator.VanillaLand * 0.4), calibrator.TargetLand);
        // A positive offset is expected, so shrinking land to the target means raising the offset.
        Assert.True(calibrator.Offset > 0f);
        Assert.InRange(calibrator.ActualLand, calibrator.TargetLand * 0.99, calibrator.TargetLand * 1.01);

        // Without a LandFraction the same calibrator reports no offset and vanilla land, so Run
        // recomputes everything on each call.
        var whole = new NoiseField(new Noise(), new NoiseFieldConfig { Offset0 = 1234f });
        calibrator.Run(whole, (x, y) => whole.BaseHeight(x, y, 0f) > 0.02f);
        Assert.Equal(0f, calibrator.Offset);
        Assert.Equal(calibrator.VanillaLand, calibrator.ActualLand);
    }

    [Fact]
    public void GridComponentsDoNotJoinCellsAcrossARowEnd()
    {
        bool[] land =
        {
            false, false, true,
            true, false, true,
            false, false, false
        };
        int[] labels = GridComponents.Label(land, 3, out int count);
        Assert.Equal(2, count);
        // Cells 2 and 3 are neighbours in the flat array but sit at the end of row 0 and the start
        // of row 1, so they receive different labels; water is -1.
        Assert.Equal(new[] { -1, -1, 0, 1, -1, 0, -1, -1, -1 }, labels);
    }

    // Cells of 10 m over a 1000 m radius: the anchor, the origin, is in cell 100.
    [Theory]
    [InlineData(1000, true, true, 2, -1)] // the anchor's island is large enough
    [InlineData(10, true, true, 1, 2)] // too small: the nearest large island within the seam is chosen and absorbs it
    [InlineData(10, false, true, 1, -1)] // no anchor island: the nearest large island within the search radius
    [InlineData(10, true, false, 2, -1)] // the only large island near is beyond the seam: the anchor's own is kept
    public void StartIslandSelectorPrefersTheAnchorThenTheNearestLargeIsland(int anchorCells, bool onLand, bool seamIsland, int start, int absorbed)
    {
        var islands = new List<IslandCandidate>
        {
            new() { Id = 0, Cells = 5000, MinX = 0, MaxX = 10, MinY = 0, MaxY = 10 },
            new() { Id = 2, Cells = anchorCells, MinX = 95, MaxX = 103, MinY = 95, MaxY = 103 },
            new() { Id = 3, Cells = 500, MinX = 60, MaxX = 70, MinY = 95, MaxY = 105 }
        };
        // Inserting the island keeps the list ordered by Id.
        if (seamIsland) islands.Insert(1, new() { Id = 1, Cells = 500, MinX = 105, MaxX = 120, MinY = 95, MaxY = 105 });
        StartIslandSelection selection = StartIslandSelector.Select(islands.ToArray(), onLand ? 2 : -1, 0f, 0f, 100, 10f, 1000f, 500f, 120f);
        Assert.Equal(start, selection.StartId);
        // Apart from the case where an island is absorbed, the absorbed list is empty rather than
        // null.
        Assert.Equal(absorbed < 0 ? new int[0] : new[] { absorbed }, selection.AbsorbedIds);
    }

    [Fact]
    public void RemoteSettingsResolveTakesTheFirstFailingCheck()
    {
        var state = new RemoteSettingsState();
        Assert.Equal(RemoteSettingsStatus.NotReceived, state.Resolve("seed", out _));
        state.MarkPayloadInvalid();
        Assert.Equal(RemoteSettingsStatus.InvalidPayload, state.Resolve("seed", out _));
        state.Set(new WorldSettings(0, 10000, 0, 0, false, generatorVersion: 2), "other");
        // A seed mismatch still hands back the settings it received.
        Assert.Equal(RemoteSettingsStatus.SeedMismatch, state.Resolve("seed", out WorldSettings mismatched));
        Assert.NotNull(mismatched);
        state.Set(Medium, "seed");
        Assert.Equal(RemoteSettingsStatus.Accepted, state.Resolve("seed", out WorldSettings accepted));
        Assert.Same(Medium, accepted);
        // Clear brings the state back to NotReceived.
        state.Clear();
        Assert.Equal(RemoteSettingsStatus.NotReceived, state.Resolve("seed", out _));
    }

    [Fact]
    public void FindBySeedSkipsFoldersItCannotReadAndSidecarsOfOtherSeeds()
    {
        var files = new Dictionary<string, string>
        {
            ["other/w"] = WorldSettingsCodec.Serialize(Medium, "other"),
            ["good/w"] = WorldSettingsCodec.Serialize(Medium, "seed"),
            ["later/w"] = WorldSettingsCodec.Serialize(Medium, "seed")
        };
        string[] directories = { "locked", "bad|name", "missing", "other", "good", "later" };
        // A locked folder and a missing file both throw while reading, and the search must move
        // past them.
        Func<string, string> read = path => path == "locked/w" ? throw new UnauthorizedAccessException() : files.TryGetValue(path, out string text) ? text : throw new FileNotFoundException(path);
        // An invalid folder name throws while the path is being built.
        Func<string, string> toSidecarPath = directory => directory.Contains('|') ? throw new ArgumentException(directory) : directory + "/w";
        // The folders are tried in order, so "good" wins over "later", which also matches.
        Assert.Equal("good/w", SidecarLocator.FindBySeed(directories, "seed", read, toSidecarPath));
        Assert.Null(SidecarLocator.FindBySeed(directories, "", read, toSidecarPath));
    }

    private sealed class Noise : INoise
    {
        /// <summary>
        /// Unity's Perlin noise takes floats, so the double coordinates are narrowed.
        /// </summary>
        public float Perlin(double x, double y) => Mathf.PerlinNoise((float)x, (float)y);
    }
}
