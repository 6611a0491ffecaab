/*
 * Turns user-drawn polygons into a row-major boolean mask over a cols-by-rows grid. Compose starts
 * from a base mask and tests each cell centre against every zone with an even-odd check,
 * ResampleNearest maps a mask onto a grid of another size, and CloneZones copies zone lists
 * independently.
 */
using System;
using System.Collections.Generic;

namespace RendaTro.Interop
{
    // A polygon vertex in normalized screen coordinates (0..1).
    public class MaskPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    // A user-drawn polygon that includes or excludes grid cells.
    public class MaskZone
    {
        public bool Exclude { get; set; }
        public List<MaskPoint> Points { get; set; } = new List<MaskPoint>();
    }

    public static class MaskCompositor
    {
        // Applies the zones in order on top of the base mask; later zones win.
        public static bool[] Compose(bool[] baseLayer, IList<MaskZone> zones, int cols, int rows)
        {
            int count = Math.Max(0, cols * rows);
            // The base mask is copied only when its length matches the grid; otherwise the result
            // starts with every cell false.
            var result = new bool[count];
            if (baseLayer != null && baseLayer.Length == count)
                Array.Copy(baseLayer, result, count);
            if (zones == null || zones.Count == 0 || count == 0) return result;

            for (int row = 0; row < rows; row++)
            {
                // Cells are sampled at their centres: with rows = 4, row 0 tests y = 0.125 and row
                // 3 tests y = 0.875.
                double y = (row + 0.5) / rows;
                for (int col = 0; col < cols; col++)
                {
                    double x = (col + 0.5) / cols;
                    int index = row * cols + col;
                    for (int z = 0; z < zones.Count; z++)
                    {
                        var zone = zones[z];
                        // Zones with fewer than three points are ignored. Each containing zone
                        // overwrites the cell, so the last containing zone in the list decides it,
                        // and cells in no zone keep the base value.
                        if (zone?.Points != null && zone.Points.Count >= 3 && PointInPolygon(zone.Points, x, y))
                            result[index] = !zone.Exclude;
                    }
                }
            }
            return result;
        }

        // Nearest-neighbour resample of a mask grid to another size.
        public static bool[] ResampleNearest(bool[] src, int srcCols, int srcRows, int dstCols, int dstRows)
        {
            // Non-positive target sizes give null, while an invalid source gives an all-false grid
            // of the target size.
            if (dstCols <= 0 || dstRows <= 0) return null;
            var dst = new bool[dstCols * dstRows];
            if (src == null || srcCols <= 0 || srcRows <= 0 || src.Length != srcCols * srcRows) return dst;

            for (int row = 0; row < dstRows; row++)
            {
                // Maps the target row centre into source rows. For 2 target rows from 3 source
                // rows, row 0 gives 0.75, so source row 0, and row 1 gives 2.25, so source row 2.
                // The clamp below guards the top edge.
                int srcRow = (int)((row + 0.5) / dstRows * srcRows);
                if (srcRow >= srcRows) srcRow = srcRows - 1;
                for (int col = 0; col < dstCols; col++)
                {
                    int srcCol = (int)((col + 0.5) / dstCols * srcCols);
                    if (srcCol >= srcCols) srcCol = srcCols - 1;
                    dst[row * dstCols + col] = src[srcRow * srcCols + srcCol];
                }
            }
            return dst;
        }

        // Deep copy; null zones are dropped.
        public static List<MaskZone> CloneZones(IList<MaskZone> zones)
        {
            if (zones == null) return null;
            var copy = new List<MaskZone>(zones.Count);
            foreach (var zone in zones)
            {
                if (zone == null) continue;
                var clone = new MaskZone { Exclude = zone.Exclude, Points = new List<MaskPoint>() };
                if (zone.Points != null)
                    foreach (var p in zone.Points)
                        clone.Points.Add(new MaskPoint { X = p.X, Y = p.Y });
                copy.Add(clone);
            }
            return copy;
        }

        // Even-odd ray casting test.
        private static bool PointInPolygon(List<MaskPoint> pts, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
            {
                double xi = pts[i].X, yi = pts[i].Y;
                double xj = pts[j].X, yj = pts[j].Y;
                // Counts a crossing only when the edge spans y, which also keeps yj - yi non-zero.
                // A point left of the crossing means a ray to the right hits the edge, and an odd
                // count means inside.
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
            return inside;
        }
    }
}
