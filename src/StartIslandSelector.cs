using System;
using System.Collections.Generic;

namespace OpenWaters
{
    /// <summary>
    /// Result of choosing the start island: the anchor's island when it is large enough,
    /// otherwise the nearest large enough island within the search radius that lies
    /// within the seam radius of the anchor's island.
    /// </summary>
    internal sealed class StartIslandSelection
    {
        public int StartId = -1;
        public readonly List<int> AbsorbedIds = new List<int>();
    }

    /// <summary>
    /// An island as the selector sees it: its id, its cell count and its bounding box in grid cells.
    /// </summary>
    internal struct IslandCandidate
    {
        public int Id;
        public int Cells;
        public int MinX, MaxX, MinY, MaxY;
    }

    internal static class StartIslandSelector
    {
        /// <summary>
        /// An anchorId below 0 means there is no anchor island. The seam filter is then skipped,
        /// and any large enough island within the search radius qualifies.
        /// </summary>
        public static StartIslandSelection Select(IslandCandidate[] islands, int anchorId, float anchorX, float anchorY,
            int minCells, float cellSize, float radius, float searchRadius, float seamRadius)
        {
            var selection = new StartIslandSelection();
            var anchorIsland = Find(islands, anchorId);
            if (anchorId >= 0 && anchorIsland.Cells >= minCells)
            {
                selection.StartId = anchorId;
            }
            else
            {
                var best = float.MaxValue;
                var searchSqr = searchRadius * searchRadius;
                var seamSqr = seamRadius * seamRadius;
                foreach (var island in islands)
                {
                    if (island.Cells < minCells) continue;
                    // The seam test compares bounding boxes, not cells, so two islands whose boxes
                    // touch pass even if their land is farther apart.
                    if (anchorId >= 0 && BBoxDistanceSqr(anchorIsland, island, cellSize, radius) > seamSqr) continue;

                    // Grid to world: the cell index times cellSize, minus radius, and MaxX + 1
                    // gives the far edge. Example: cellSize 41, radius 10500, MinX 256 gives left
                    // -4.
                    var left = island.MinX * cellSize - radius;
                    var right = (island.MaxX + 1) * cellSize - radius;
                    var bottom = island.MinY * cellSize - radius;
                    var top = (island.MaxY + 1) * cellSize - radius;
                    // The distance from the anchor to the nearest point of the box is 0 when the
                    // anchor is inside it.
                    var dx = Math.Max(0f, Math.Max(left - anchorX, anchorX - right));
                    var dy = Math.Max(0f, Math.Max(bottom - anchorY, anchorY - top));
                    var sqr = dx * dx + dy * dy;
                    // Because the test is strict, the first island in array order wins among equal
                    // distances.
                    if (sqr >= best || sqr > searchSqr) continue;
                    best = sqr;
                    selection.StartId = island.Id;
                }
            }

            // Fall back to the anchor's own island; an undersized anchor island is absorbed
            // into a different chosen island.
            if (selection.StartId < 0 && anchorId >= 0) selection.StartId = anchorId;
            // An island is absorbed only when an anchor exists, the chosen island differs from it
            // and the anchor island is below minCells.
            if (selection.StartId >= 0 && anchorId >= 0 && anchorIsland.Id != selection.StartId && anchorIsland.Cells < minCells)
                selection.AbsorbedIds.Add(anchorIsland.Id);

            return selection;
        }

        private static IslandCandidate Find(IslandCandidate[] islands, int id)
        {
            foreach (var island in islands) if (island.Id == id) return island;
            return default(IslandCandidate);
        }

        private static float BBoxDistanceSqr(IslandCandidate first, IslandCandidate second, float cellSize, float radius)
        {
            var firstLeft = first.MinX * cellSize - radius;
            var firstRight = (first.MaxX + 1) * cellSize - radius;
            var firstBottom = first.MinY * cellSize - radius;
            var firstTop = (first.MaxY + 1) * cellSize - radius;
            var secondLeft = second.MinX * cellSize - radius;
            var secondRight = (second.MaxX + 1) * cellSize - radius;
            var secondBottom = second.MinY * cellSize - radius;
            var secondTop = (second.MaxY + 1) * cellSize - radius;
            var dx = Math.Max(0f, Math.Max(firstLeft - secondRight, secondLeft - firstRight));
            var dy = Math.Max(0f, Math.Max(firstBottom - secondTop, secondBottom - firstTop));
            return dx * dx + dy * dy;
        }
    }
}
