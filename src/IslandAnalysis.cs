/*
 * Samples the generated world on a 1024×1024 grid, marks cells above water height as land, and
 * groups them into islands with per-island size, bounds, centre and biome counts. Begin binds
 * delegates to the generator's GetBiome and GetHeight, and SampleRows fills rows a batch at a
 * time. Finish labels connected components, orders them by size and picks a start island plus
 * absorbed neighbours through StartIslandSelector. Build runs all three at once unless the current
 * session defers analysis. All state is static and shared with the query methods, which map world
 * coordinates to a grid cell and answer nothing until Finish has built the island map.
 */
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace OpenWaters
{
    /// <summary>
    /// Per-island summary in grid-cell units: Cells counts land cells, and Min/Max are cell
    /// indices. CenterX and CenterY hold sums of cell coordinates until Finish turns them into
    /// world coordinates.
    /// </summary>
    internal sealed class IslandInfo
    {
        public ushort Id;
        public int Cells;
        public float CenterX, CenterY;
        public int MinX, MaxX, MinY, MaxY;
        public Heightmap.Biome DominantBiome;
        public float DominantShare;

        // One slot per counted biome, slot 0 for anything else.
        public readonly int[] BiomeCells = new int[9];
    }

    /// <summary>
    /// Matches the generator's GetBiome and GetHeight signatures, so Begin can bind them to one
    /// generator instance and call them directly for each sample.
    /// </summary>
    internal delegate Heightmap.Biome GetBiomeDelegate(float wx, float wy, float oceanLevel, bool waterAlwaysOcean);

    internal delegate float GetHeightDelegate(float wx, float wy);

    internal static class IslandAnalysis
    {
        /// <summary>
        /// Grid resolution per side; with a radius of 10000 a cell is 2 * 10000 / 1024 ≈ 19.5 m
        /// wide.
        /// </summary>
        private const int Samples = 1024;
        /// <summary>
        /// Cells whose sampled height is at or below this are treated as water and belong to no
        /// island.
        /// </summary>
        private const float WaterLevel = 30f;

        private static Heightmap.Biome[] _cellBiome;
        private static ushort[] _cellIsland;
        private static bool[] _startMask;
        private static IslandInfo[] _islands;
        private static bool[] _land;
        private static GetBiomeDelegate _getBiome;
        private static GetHeightDelegate _getHeight;
        private static int _size;
        private static float _radius, _cellSize;
        private static UnityEngine.Vector2 _anchor;
        private static int _startCells, _absorbed;
        private static int _sampleRow;
        private static long _started;
        private static bool _analyzing;
        /// <summary>
        /// 65535 marks "no island" here and in _cellIsland.
        /// </summary>
        private static ushort _startIsland = 65535;

        public static bool Analyzing => _analyzing;
        public static bool Ready => _cellIsland != null;
        public static int StartCells => _startCells;
        public static float CellSize => _cellSize;
        public static IReadOnlyList<IslandInfo> Islands => _islands;
        /// <summary>
        /// Null until Finish has chosen a start island.
        /// </summary>
        public static IslandInfo StartIsland => _startIsland != 65535 && _islands != null ? _islands[_startIsland] : null;
        private const float AnchorSearchRadius = 500f;
        private const float RiverSeamRadius = 120f;
        /// <summary>
        /// Finish converts this to cells; for example, 0.15 km² with 19.53 m cells is ceil(150000 /
        /// 381.5) = 394 cells.
        /// </summary>
        private const float MinStartIslandAreaKm2 = 0.15f;

        /// <summary>
        /// Drops every grid and binding, so Ready and Analyzing are false and queries return false
        /// until a new analysis finishes.
        /// </summary>
        public static void Clear()
        {
            _cellBiome = null;
            _cellIsland = null;
            _startMask = null;
            _islands = null;
            _land = null;
            _getBiome = null;
            _getHeight = null;
            _startIsland = 65535;
            _startCells = 0;
            _absorbed = 0;
            _sampleRow = 0;
            _analyzing = false;
        }

        /// <summary>
        /// Runs a full analysis synchronously, 16 rows per call, unless the current session asked
        /// to defer it; if Begin fails, the analysis stays cleared.
        /// </summary>
        public static void Build(WorldGenerator generator, float radius)
        {
            if (GenerationSession.Current.DeferIslandAnalysis)
                return;
            if (!Begin(generator, radius))
                return;
            while (SampleRows(16)) { }
            Finish();
        }

        /// <summary>
        /// Clears any previous analysis and binds both delegates before allocating anything. It
        /// returns false if either method cannot be found or bound, and then SampleRows and Finish
        /// do nothing.
        /// </summary>
        public static bool Begin(WorldGenerator generator, float radius)
        {
            Clear();
            World world = generator?.m_world;
            // The label only distinguishes the preview world by name in the log.
            NoiseModifier.LogGeneratorState(
                world != null && world.m_worldName == "OpenWatersPreview" ? "preview" : "world",
                generator);
            System.Reflection.MethodInfo biomeMethod = AccessTools.Method(
                typeof(WorldGenerator), nameof(WorldGenerator.GetBiome),
                new[] { typeof(float), typeof(float), typeof(float), typeof(bool) });
            System.Reflection.MethodInfo heightMethod = AccessTools.Method(
                typeof(WorldGenerator), nameof(WorldGenerator.GetHeight),
                new[] { typeof(float), typeof(float) });
            if (biomeMethod == null || heightMethod == null)
            {
                OpenWatersPlugin.Log.LogError("[Gen] Could not find WorldGenerator.GetBiome/GetHeight.");
                return false;
            }

            try
            {
                _getBiome = (GetBiomeDelegate)System.Delegate.CreateDelegate(
                    typeof(GetBiomeDelegate), generator, biomeMethod);
                _getHeight = (GetHeightDelegate)System.Delegate.CreateDelegate(
                    typeof(GetHeightDelegate), generator, heightMethod);
            }
            catch (System.Exception ex)
            {
                OpenWatersPlugin.Log.LogError($"[Gen] Could not bind world generator methods: {ex}");
                return false;
            }

            int size = Samples;
            // The grid spans the world diameter, so cell (0,0) starts at (-radius, -radius).
            _size = size; _radius = radius; _cellSize = 2f * radius / size;
            _land = new bool[size * size];
            _cellBiome = new Heightmap.Biome[size * size];
            _sampleRow = 0;
            _started = System.DateTime.UtcNow.Ticks;
            _analyzing = true;
            return true;
        }

        public static bool SampleRows(int rows)
        {
            if (!_analyzing)
                return false;

            // Sampling resumes at _sampleRow and is clamped to the grid, so callers can spread it
            // over several calls; it returns true while rows remain.
            int endRow = Mathf.Min(_sampleRow + rows, _size);
            for (int z = _sampleRow; z < endRow; z++)
            {
                // Samples at cell centres: row z maps to world y = -radius + (z + 0.5) * cellSize.
                float wy = -_radius + (z + 0.5f) * _cellSize;
                for (int x = 0; x < _size; x++)
                {
                    float wx = -_radius + (x + 0.5f) * _cellSize;
                    if (wx * wx + wy * wy > _radius * _radius) continue; // outside the world (corners)

                    int i = z * _size + x;
                    if (_getHeight(wx, wy) <= WaterLevel) continue;      // under the water — vanilla Ocean

                    _land[i] = true;
                    // Biomes are read only for land cells; water and out-of-circle cells keep the
                    // enum's default value.
                    _cellBiome[i] = _getBiome(wx, wy, 0.02f, false);
                }
            }

            _sampleRow = endRow;
            // Reaching the last row ends the sampling phase, but Finish still has to run to build
            // the islands.
            if (_sampleRow >= _size)
            {
                _analyzing = false;
                return false;
            }
            return true;
        }

        public static bool Finish()
        {
            // Refuses to run until every row has been sampled.
            if (_land == null || _sampleRow < _size)
                return false;

            _analyzing = false;
            bool[] land = _land;
            int size = _size;
            float radius = _radius;
            float cellSize = _cellSize;
            Heightmap.Biome[] biomes = _cellBiome;

            Stopwatch sw = Stopwatch.StartNew();
            // Land cells' labels index byLabel, whose length is labelCount; water cells' labels
            // are never read.
            int[] labels = GridComponents.Label(land, size, out int labelCount);
            sw.Stop();

            // -------- Components: land cells + biome counts + bounds --------
            IslandInfo[] byLabel = new IslandInfo[labelCount];
            int totalLand = 0;
            for (int i = 0; i < land.Length; i++)
            {
                if (!land[i]) continue;
                int l = labels[i];
                IslandInfo island = byLabel[l];
                if (island == null)
                {
                    // Bounds start inverted so the first cell sets them.
                    island = new IslandInfo { MinX = size, MinY = size, MaxX = -1, MaxY = -1 };
                    byLabel[l] = island;
                }
                int cx = i % size, cy = i / size;
                island.Cells++;
                // Sums of cell coordinates; they are divided by Cells below to get the centroid.
                island.CenterX += cx; island.CenterY += cy;
                if (cx < island.MinX) island.MinX = cx; if (cx > island.MaxX) island.MaxX = cx;
                if (cy < island.MinY) island.MinY = cy; if (cy > island.MaxY) island.MaxY = cy;
                island.BiomeCells[BiomeSlot(biomes[i])]++;
                totalLand++;
            }

            // Order the islands by size.
            List<int> keep = new(labelCount);
            for (int l = 0; l < byLabel.Length; l++)
                if (byLabel[l] != null)
                    keep.Add(l);
            // Deterministic: size descending, then label order so ties never depend on hash or scan order.
            keep.Sort((a, b) =>
            {
                int bySize = byLabel[b].Cells.CompareTo(byLabel[a].Cells);
                return bySize != 0 ? bySize : a.CompareTo(b);
            });

            // Maps a component label to its rank in size order, which becomes the island Id and
            // its index in _islands.
            int[] oldToNew = new int[labelCount];
            _islands = new IslandInfo[keep.Count];
            for (int i = 0; i < keep.Count; i++)
            {
                int l = keep[i];
                IslandInfo island = byLabel[l];
                island.Id = (ushort)i;
                _islands[i] = island;
                oldToNew[l] = i;
            }

            foreach (IslandInfo island in _islands)
            {
                // Converts the mean cell coordinate to a world position at the cell centre; for
                // example, a mean column of 512 with radius 10000 gives 512.5 * 19.53 - 10000 ≈
                // 9.8 m.
                island.CenterX = (island.CenterX / island.Cells + 0.5f) * cellSize - radius;
                island.CenterY = (island.CenterY / island.Cells + 0.5f) * cellSize - radius;
                // Slot 0 (uncounted biomes) is the starting choice, so it wins only if no counted
                // biome has more cells; ties keep the lower slot.
                int dominant = 0;
                for (int i = 1; i < island.BiomeCells.Length; i++)
                    if (island.BiomeCells[i] > island.BiomeCells[dominant]) dominant = i;
                island.DominantBiome = SlotBiome(dominant);
                island.DominantShare = (float)island.BiomeCells[dominant] / island.Cells;
            }

            // Water and out-of-world cells keep 65535.
            _cellIsland = new ushort[size * size];
            for (int i = 0; i < _cellIsland.Length; i++)
                _cellIsland[i] = 65535;
            for (int i = 0; i < land.Length; i++)
                if (land[i]) _cellIsland[i] = (ushort)oldToNew[labels[i]];

            // -------- Start island --------
            _anchor = Vector2.zero;
            int anchorX = Mathf.Clamp(Mathf.FloorToInt((_anchor.x + radius) / cellSize), 0, size - 1);
            int anchorY = Mathf.Clamp(Mathf.FloorToInt((_anchor.y + radius) / cellSize), 0, size - 1);
            int anchorIndex = anchorY * size + anchorX;
            int anchorLand = land[anchorIndex] ? oldToNew[labels[anchorIndex]] : -1;
            // The minimum area converted to cells, never below 1.
            int minAreaCells = Mathf.Max(1, Mathf.CeilToInt(MinStartIslandAreaKm2 * 1000000f / (cellSize * cellSize)));
            IslandCandidate[] candidates = new IslandCandidate[_islands.Length];
            for (int i = 0; i < _islands.Length; i++)
            {
                IslandInfo island = _islands[i];
                candidates[i] = new IslandCandidate
                {
                    Id = island.Id,
                    Cells = island.Cells,
                    MinX = island.MinX,
                    MaxX = island.MaxX,
                    MinY = island.MinY,
                    MaxY = island.MaxY
                };
            }
            // Candidates carry bounds in cell units, while the search radii are in metres; the
            // returned StartId and AbsorbedIds decide the start mask.
            StartIslandSelection selection = StartIslandSelector.Select(
                candidates, anchorLand, _anchor.x, _anchor.y, minAreaCells,
                cellSize, radius, AnchorSearchRadius, RiverSeamRadius);
            _startIsland = selection.StartId >= 0 ? (ushort)selection.StartId : (ushort)65535;
            BuildStartMask(selection);
            // Warns only when the chosen start island is the anchor's own component and it is
            // smaller than the minimum area.
            if (selection.StartId >= 0 && selection.StartId == anchorLand && _islands[anchorLand].Cells < minAreaCells)
                OpenWatersPlugin.Log.LogWarning(
                    $"[Gen] No island >= {minAreaCells} cells near the anchor; keeping the small component '{anchorLand}'.");

            // Measured from Begin, so the time covers all sampling calls as well as this pass.
            long ms = (System.DateTime.UtcNow.Ticks - _started) / System.TimeSpan.TicksPerMillisecond;
            IslandInfo start = StartIsland;
            OpenWatersPlugin.Log.LogInfo(
                $"[Gen] Island analysis: islands={_islands.Length}, land={totalLand}, "
                + $"anchor=({_anchor.x:0},{_anchor.y:0}), "
                + $"startIsland={(start != null ? start.Id.ToString() : "none")}, "
                + $"startCells={_startCells}, absorbed={_absorbed}, minCells={minAreaCells}, "
                + $"center={(start != null ? $"({start.CenterX:0},{start.CenterY:0})" : "none")}, "
                + $"extent={(start != null ? $"({(start.MaxX - start.MinX + 1) * cellSize:0}x{(start.MaxY - start.MinY + 1) * cellSize:0} m)" : "none")}, "
                + $"dominant={(start != null ? start.DominantBiome.ToString() : "none")} "
                + $"({(start != null ? start.DominantShare : 0f):P0}), "
                + $"labels={sw.ElapsedMilliseconds} ms, time={ms} ms.");
            return true;
        }

        /// <summary>
        /// Marks every cell of the start island or an absorbed island and counts them. With no
        /// start island, the mask is all false and both counts are zero.
        /// </summary>
        private static void BuildStartMask(StartIslandSelection selection)
        {
            _startCells = 0; _absorbed = 0;
            // The mask is allocated before the early return, so it exists even when no start
            // island was chosen.
            _startMask = new bool[_cellIsland == null ? 0 : _cellIsland.Length];
            if (selection.StartId < 0 || _cellIsland == null) return;

            HashSet<ushort> keep = new() { (ushort)selection.StartId };
            foreach (int id in selection.AbsorbedIds)
                keep.Add((ushort)id);
            _absorbed = selection.AbsorbedIds.Count;
            for (int i = 0; i < _cellIsland.Length; i++)
            {
                ushort id = _cellIsland[i];
                if (id != 65535 && keep.Contains(id))
                {
                    _startMask[i] = true;
                    _startCells++;
                }
            }
        }

        /// <summary>
        /// Maps the eight counted biomes to slots 1 to 8 of IslandInfo.BiomeCells; any other value,
        /// including Ocean, goes to slot 0.
        /// </summary>
        private static int BiomeSlot(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows:      return 1;
                case Heightmap.Biome.Swamp:        return 2;
                case Heightmap.Biome.Mountain:     return 3;
                case Heightmap.Biome.BlackForest:  return 4;
                case Heightmap.Biome.Plains:       return 5;
                case Heightmap.Biome.AshLands:     return 6;
                case Heightmap.Biome.DeepNorth:    return 7;
                case Heightmap.Biome.Mistlands:    return 8;
                default:                            return 0;
            }
        }

        /// <summary>
        /// Inverse of BiomeSlot; slot 0 maps to None, so an island dominated by uncounted biomes
        /// reports None.
        /// </summary>
        private static Heightmap.Biome SlotBiome(int slot)
        {
            switch (slot)
            {
                case 1: return Heightmap.Biome.Meadows;
                case 2: return Heightmap.Biome.Swamp;
                case 3: return Heightmap.Biome.Mountain;
                case 4: return Heightmap.Biome.BlackForest;
                case 5: return Heightmap.Biome.Plains;
                case 6: return Heightmap.Biome.AshLands;
                case 7: return Heightmap.Biome.DeepNorth;
                case 8: return Heightmap.Biome.Mistlands;
                default: return Heightmap.Biome.None;
            }
        }

        // ---- queries ----
        public static bool IsStartIsland(float wx, float wy)
        {
            if (!Ready || _startMask == null || _startIsland == 65535) return false;
            int x = Mathf.FloorToInt((wx + _radius) / _cellSize);
            int y = Mathf.FloorToInt((wy + _radius) / _cellSize);
            if (x < 0 || x >= _size || y < 0 || y >= _size) return false;
            return _startMask[y * _size + x];
        }

        /// <summary>
        /// Water, out-of-world and off-grid points return false with info null.
        /// </summary>
        public static bool TryGetIslandAt(float wx, float wy, out IslandInfo info)
        {
            info = null;
            if (!Ready) return false;
            int x = Mathf.FloorToInt((wx + _radius) / _cellSize);
            int y = Mathf.FloorToInt((wy + _radius) / _cellSize);
            if (x < 0 || x >= _size || y < 0 || y >= _size) return false;
            ushort id = _cellIsland[y * _size + x];
            if (id == 65535 || _islands == null) return false;
            info = _islands[id];
            return true;
        }

        /// <summary>
        /// Returns the biome stored during sampling. In-grid water and out-of-circle cells still
        /// return true, with the default value.
        /// </summary>
        public static bool TryGetOriginalBiome(float wx, float wy, out Heightmap.Biome biome)
        {
            biome = Heightmap.Biome.None;
            if (!Ready) return false;
            int x = Mathf.FloorToInt((wx + _radius) / _cellSize);
            int y = Mathf.FloorToInt((wy + _radius) / _cellSize);
            if (x < 0 || x >= _size || y < 0 || y >= _size) return false;
            biome = _cellBiome[y * _size + x];
            return true;
        }

        public static bool IsIsland(float wx, float wy, ushort id)
        {
            return TryGetIslandAt(wx, wy, out IslandInfo info) && info.Id == id;
        }

        /// <summary>
        /// Islands are stored largest first, so results come back in that order; the list is empty
        /// before Finish.
        /// </summary>
        public static List<IslandInfo> FindIslands(System.Predicate<IslandInfo> predicate)
        {
            List<IslandInfo> found = new();
            if (_islands == null) return found;
            foreach (IslandInfo island in _islands)
                if (predicate(island))
                    found.Add(island);
            return found;
        }
    }
}
