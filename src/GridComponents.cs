/*
 * Labels the 4-connected land regions of a square grid stored row by row, using a flood fill
 * driven by an explicit stack. Label scans cells in index order and starts a fill at each
 * unlabeled land cell. PushIfLand labels a neighbor before pushing it, so no cell is pushed twice.
 */
using System.Collections.Generic;

namespace OpenWaters
{
    internal static class GridComponents
    {
        /// <summary>
        /// Returns one entry per cell: -1 for water, otherwise a region number from 0 to count - 1,
        /// numbered in the order of each region's lowest cell index; land is read as rows of size
        /// cells.
        /// </summary>
        public static int[] Label(bool[] land, int size, out int count)
        {
            var labels = new int[land.Length];
            for (var id = 0; id < labels.Length; id++) labels[id] = -1;

            var stack = new Stack<int>();
            count = 0;
            for (var start = 0; start < land.Length; start++)
            {
                if (!land[start] || labels[start] >= 0) continue;

                // Used ids are never reused.
                var label = count;
                labels[start] = label;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    var id = stack.Pop();
                    var x = id % size;
                    var y = id / size;
                    PushIfLand(land, labels, stack, size, x - 1, y, label);
                    PushIfLand(land, labels, stack, size, x + 1, y, label);
                    PushIfLand(land, labels, stack, size, x, y - 1, label);
                    PushIfLand(land, labels, stack, size, x, y + 1, label);
                }
                count++;
            }

            return labels;
        }

        private static void PushIfLand(bool[] land, int[] labels, Stack<int> stack, int size, int x, int y, int label)
        {
            // Neighbors outside the grid are dropped, so cells on the left and right edges do not
            // wrap into the next or previous row.
            if (x < 0 || x >= size || y < 0 || y >= size) return;
            var id = y * size + x;
            if (!land[id] || labels[id] >= 0) return;
            labels[id] = label;
            stack.Push(id);
        }
    }
}
