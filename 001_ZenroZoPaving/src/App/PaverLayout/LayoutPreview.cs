/*
 * Shows a temporary on-screen preview of a paving layout and asks the user to confirm it before
 * anything is drawn. ShowLayoutPreview draws three things: the paving paths from LayoutEngine, a
 * sample of real tiles along the start of the first border segment when that sample is small
 * enough, and an arrow at the border's start showing the first path direction. The nested
 * TransientPreview holds these transient graphics and erases and disposes them when the preview
 * ends. Any dialog result other than OK ends the preview with OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using ZenroZo.Paving.Core.Layout;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Dialogs;
using Strings;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace App.PaverLayout;

internal static class LayoutPreview {
    public static void ShowLayoutPreview(Editor ed, System.Windows.Forms.Form owner, LayoutInput input) {
        // With no panel mode the method returns without showing a dialog and without throwing.
        if (input.Mode == PanelMode.None)
            return;

        List<Vector2[]> paths = LayoutEngine.BuildPavingPaths(input);
        LayoutResult inactive = null;

        try {
            LayoutInput single = CreateFirstPathInput(input);

            // The tile sample is built only when the estimate is at most 2000 pieces. If it is
            // larger, or building it throws ArgumentException, the tiles are left out and the
            // dialog text changes to match.
            if (LayoutGenerator.EstimateTileCount(single) <= 2000)
                inactive = LayoutGenerator.BuildLayout(single, new PavingRegionBuilder());
        }
        catch (ArgumentException) {
        }

        // Editor focus is taken from the owner form for the whole preview and handed back when
        // this block is disposed.
        using (ed.StartUserInteraction(owner.Handle)) {
            using (TransientPreview helper = new TransientPreview()) {
                try {
                    foreach (Vector2[] polygon in paths)
                        helper.AddPolyline(polygon, 4);

                    if (inactive != null)
                        foreach (TilePiece tile in inactive.Pieces)
                            helper.AddPolyline(tile.Polygon, 8);

                    // The origin is the first border point, or the last point when an open border
                    // is reversed; this matches the start index chosen in CreateFirstPathInput.
                    Vector2 origin = input.Settings.Border.Points[input.Settings.IsReversed && !input.Settings.Border.IsClosed ? input.Settings.Border.Points.Count - 1 : 0];
                    double angle = LayoutEngine.FirstPathAngle(input);
                    // The arrow length is the band width in First mode, otherwise padded height
                    // times row count, clamped to 0.3..5. For example, a 12-unit band gives 5 and
                    // a 0.1 band gives 0.3.
                    double width = Math.Max(0.3, Math.Min(input.Mode == PanelMode.First ? input.Settings.BandWidth : input.PaddedHeight()*input.Settings.RowCount, 5));
                    Vector2 end = new Vector2(origin.X + Math.Cos(angle)*width, origin.Y + Math.Sin(angle)*width);

                    helper.AddLine(origin, end, 2);
                    // Each arrowhead stroke is 20% of the shaft length and is angled 0.5 rad to
                    // either side of the reversed direction.
                    helper.AddLine(end, new Vector2(end.X - Math.Cos(angle - 0.5)*width*0.2, end.Y - Math.Sin(angle - 0.5)*width*0.2), 2);
                    helper.AddLine(end, new Vector2(end.X - Math.Cos(angle + 0.5)*width*0.2, end.Y - Math.Sin(angle + 0.5)*width*0.2), 2);

                    // The message is a fixed text plus one of two suffixes, depending on whether
                    // the tile sample was built.
                    using (NoticeForm dialog = new NoticeForm(StringTable.Text371() + (inactive == null ? StringTable.Text372() : StringTable.Text373())))
                        if (Application.ShowModalDialog(dialog) != System.Windows.Forms.DialogResult.OK)
                            throw new OperationCanceledException();
                }
                finally {
                    // Regen runs in finally, so it happens on confirm, cancel or error, before the
                    // using block erases the transients.
                    ed.Regen();
                }
            }
        }
    }

    /// <summary>
    /// Copies the input and replaces its border with only the first segment in paving direction,
    /// cut to at most eight times the larger padded tile size. A layout on the copy is therefore a
    /// small sample. The reversal is baked into the segment, so the copy has IsReversed set to
    /// false.
    /// </summary>
    private static LayoutInput CreateFirstPathInput(LayoutInput input) {
        LayoutInput first = input.Copy();
        Polyline2 curve = input.Settings.Border;
        int segmentCount = curve.Points.Count;
        int start = input.Settings.IsReversed && !curve.IsClosed ? segmentCount - 1 : 0;
        // When reversed, the segment runs from start to the previous point, wrapping around. A
        // closed 5-point border gives 0 to 4; an open one gives 4 to 3. Forward is always 0 to 1.
        int end = input.Settings.IsReversed ? (start + segmentCount - 1) % segmentCount : 1;
        Vector2 p0 = curve.Points[start];
        Vector2 p1 = curve.Points[end];
        // A segment's bulge is stored on its first vertex, so walking backwards it sits at end.
        int bulgeIndex = input.Settings.IsReversed ? end : start;
        double bulge = bulgeIndex < curve.Bulges.Count ? curve.Bulges[bulgeIndex] : 0;

        // Negating the bulge keeps the same arc when it is traversed the other way.
        if (input.Settings.IsReversed)
            bulge = -bulge;

        double lengthToEnd = (p1 - p0).Length;
        double maxDistance = Math.Max(input.PaddedWidth(), input.PaddedHeight())*8;
        double fraction;

        if (Math.Abs(bulge) < 1e-12) {
            // Straight case: padded sizes 0.2 and 0.1 give maxDistance 1.6, so on a 10-unit edge
            // the fraction is 0.16 and p1 moves to 1.6 units from p0. The 1e-9 floor avoids
            // dividing by zero for coincident points.
            fraction = Math.Min(1, maxDistance/Math.Max(lengthToEnd, 1e-9));
            p1 = p0 + (p1 - p0)*fraction;
        }
        else {
            // Arc case: included angle is 4·atan(b) and radius is chord·(1+b²)/(4|b|). Bulge 1 on
            // a chord of 2 gives theta = pi, radius 1 and arc length pi.
            double theta = 4*Math.Atan(bulge);
            double radius = lengthToEnd*(1 + bulge*bulge)/(4*Math.Abs(bulge));
            double arcLength = radius*Math.Abs(theta);
            fraction = Math.Min(1, maxDistance/Math.Max(arcLength, 1e-9));
            // The centre lies on the chord's perpendicular bisector, offset along the left normal
            // by chord·(1−b²)/(4b); for b = 1 it is the chord midpoint.
            Vector2 center = (p0 + p1)*0.5 + new Vector2(-(p1 - p0).Y, (p1 - p0).X)*((1 - bulge*bulge)/(4*bulge));
            // Rotates p0 about the centre by the shortened sweep; a positive theta turns
            // counterclockwise, matching the bulge sign.
            double angle = Math.Atan2(p0.Y - center.Y, p0.X - center.X) + theta*fraction;

            p1 = center + new Vector2(Math.Cos(angle), Math.Sin(angle))*radius;
            // The cut arc keeps its centre and radius, so its bulge is tan of a quarter of the
            // reduced angle.
            bulge = Math.Tan(theta*fraction/4);
        }

        // Handle is left unset because this sample border is tied to no drawing entity.
        first.Settings.Border = new Polyline2 {Points = new List<Vector2>{p0, p1}, Bulges = new List<double>{bulge, 0}};
        first.Settings.IsReversed = false;

        return first;
    }

    /// <summary>
    /// Owns the entities drawn during the preview. Each one is registered with the TransientManager
    /// and kept in a list, so Dispose can erase and free it.
    /// </summary>
    private sealed class TransientPreview : IDisposable {
        private readonly List<Entity> entities = new List<Entity>();
        private readonly IntegerCollection viewports = new IntegerCollection();
        private readonly TransientManager manager = TransientManager.CurrentTransientManager;

        public void AddPolyline(Vector2[] polygon, short color) {
            // Polygons are drawn closed, with zero bulges and zero widths.
            Polyline polyline = new Polyline(polygon.Length) {Closed = true};

            polyline.ColorIndex = color;

            for (int i = 0; i < polygon.Length; i++)
                polyline.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(polygon[i].X, polygon[i].Y), 0, 0, 0);

            Add(polyline);
        }

        public void AddLine(Vector2 start, Vector2 end, short color) {
            Line line = new Line(new Point3d(start.X, start.Y, 0), new Point3d(end.X, end.Y, 0)) {ColorIndex = color};
            Add(line);
        }

        private void Add(Entity entity) {
            try {
                if (!manager.AddTransient(entity, TransientDrawingMode.DirectShortTerm, 128, viewports))
                    throw new System.InvalidOperationException(StringTable.Text401());

                entities.Add(entity);
            }
            catch {
                entity.Dispose();
                throw;
            }
        }

        public void Dispose() {
            foreach (Entity entity in entities) {
                try {
                    // The finally block makes sure each entity is disposed even if erasing it
                    // throws.
                    manager.EraseTransient(entity, viewports);
                }
                finally {
                    entity.Dispose();
                }
            }
        }
    }
}
