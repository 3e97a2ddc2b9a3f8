/*
 * Cuts a region into grid cells. The region and its holes are moved into grid space, the holes are
 * subtracted, and every grid rectangle over the bounding box is intersected with what remains.
 * Each piece is then split by every feature line, and near-zero pieces are dropped. The rest go
 * back to world space, tagged with the column and row of their rectangle, so one rectangle can
 * yield several cells with the same indices.
 */
using System;
using System.Collections.Generic;
using ZenroZo.Cartogram.Core.Geom;

namespace ZenroZo.Cartogram.Core.Grid
{
    internal static class GridBuilder
    {
        public static List<CellShape> Build(GridSpec spec, IList<Polygon2> region, IList<Polygon2> holes, IList<Pt2[]> featureLines)
        {
            var cells = new List<CellShape>();
            // A null or empty region gives an empty list, as does a region that the holes erase
            // entirely.
            if (region == null || region.Count == 0)
            {
                return cells;
            }

            var gridRegion = new List<Polygon2>(region.Count);
            foreach (Polygon2 p in region)
            {
                gridRegion.Add(spec.ToGrid(p));
            }

            Clipper2Lib.PathsD regionPaths = ClipperBridge.ToPaths(gridRegion);

            if (holes != null && holes.Count > 0)
            {
                var gridHoles = new List<Polygon2>(holes.Count);
                foreach (Polygon2 h in holes)
                {
                    gridHoles.Add(spec.ToGrid(h));
                }

                regionPaths = ClipperBridge.Difference(regionPaths, ClipperBridge.ToPaths(gridHoles));
            }

            List<Polygon2> regions = ClipperBridge.ToPolygons(regionPaths);
            if (regions.Count == 0)
            {
                return cells;
            }

            // The bounds come from outer rings only, since holes lie inside them and cannot widen
            // the box.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (Polygon2 poly in regions)
            {
                double px0, py0, px1, py1;
                GeomUtil.Bounds(poly.Outer, out px0, out py0, out px1, out py1);
                if (px0 < minX) minX = px0;
                if (py0 < minY) minY = py0;
                if (px1 > maxX) maxX = px1;
                if (py1 > maxY) maxY = py1;
            }

            // Floor and ceiling snap the box outward to whole cells. With StepX 5, minX 12.5 and
            // maxX 27, columns run from 2 up to but not including 6, so rectangles start at x 10,
            // 15, 20 and 25 and cover 10 to 30.
            int column0 = (int)Math.Floor(minX / spec.StepX);
            int column1 = (int)Math.Ceiling(maxX / spec.StepX);
            int row0 = (int)Math.Floor(minY / spec.StepY);
            int row1 = (int)Math.Ceiling(maxY / spec.StepY);

            var gridLines = new List<Pt2[]>();
            if (featureLines != null)
            {
                foreach (Pt2[] line in featureLines)
                {
                    // Null lines and lines with fewer than two points cannot split anything and
                    // are skipped.
                    if (line == null || line.Length < 2)
                    {
                        continue;
                    }

                    gridLines.Add(spec.ToGrid(line));
                }
            }

            for (int row = row0; row < row1; row++)
            {
                for (int col = column0; col < column1; col++)
                {
                    double x0 = col * spec.StepX;
                    double y0 = row * spec.StepY;
                    var rect = new Clipper2Lib.PathsD();
                    var path = new Clipper2Lib.PathD(4);
                    path.Add(new Clipper2Lib.PointD(x0, y0));
                    path.Add(new Clipper2Lib.PointD(x0 + spec.StepX, y0));
                    path.Add(new Clipper2Lib.PointD(x0 + spec.StepX, y0 + spec.StepY));
                    path.Add(new Clipper2Lib.PointD(x0, y0 + spec.StepY));
                    rect.Add(path);

                    // The rectangle is clipped against the region with its holes already removed,
                    // so a rectangle lying wholly in a hole yields nothing.
                    List<Polygon2> clipped = ClipperBridge.ToPolygons(ClipperBridge.Intersect(rect, regionPaths));
                    foreach (Polygon2 gpoly in clipped)
                    {
                        // The sliver test runs in grid units, before the conversion back to world
                        // space.
                        if (gpoly.Area < 1.0e-9)
                        {
                            continue;
                        }

                        foreach (Polygon2 split in ApplyFeatureLines(gpoly, gridLines))
                        {
                            if (split.Area < 1.0e-9)
                            {
                                continue;
                            }

                            cells.Add(new CellShape(spec.ToWorld(split), col, row));
                        }
                    }
                }
            }

            return cells;
        }

        /// <summary>
        /// Applies the lines one after another, each to every piece left by the earlier ones. With
        /// no lines the polygon comes back alone, and a piece crossed by two lines can end up in
        /// more than two parts.
        /// </summary>
        private static List<Polygon2> ApplyFeatureLines(Polygon2 poly, List<Pt2[]> lines)
        {
            var pieces = new List<Polygon2>(1);
            pieces.Add(poly);
            if (lines.Count == 0)
            {
                return pieces;
            }

            foreach (Pt2[] line in lines)
            {
                var nextPieces = new List<Polygon2>(pieces.Count + 1);
                foreach (Polygon2 piece in pieces)
                {
                    nextPieces.AddRange(PolygonSplitter.SplitByPolyline(piece, line));
                }

                pieces = nextPieces;
            }

            return pieces;
        }
    }
}
