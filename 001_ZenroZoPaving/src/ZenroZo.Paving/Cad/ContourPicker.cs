/*
 * Lets the user pick a closed polyline or hatch and turns it into point loops for the layout code,
 * with arcs replaced by short straight segments. Pick runs the prompt and passes the entity to
 * FromPolyline or FromHatch by its type. It then rejects an empty result or self-intersecting
 * loops with a message. Both converters add each vertex and, for arc spans, only the interior
 * points from Geo.TessellateBulge, so joins between spans never repeat a point. FromHatch also
 * moves the loop with the largest area to the front.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ZenroZo.Paving.Core.Geom;
using ZenroZo.Paving.Core.Layout;

namespace ZenroZo.Paving.Cad
{
    internal static class ContourPicker
    {
        // Одна замкнутая полилиния или штриховка; штриховка может содержать
        // несколько контуров. Первый контур - наружный, остальные выемки.
        public static System.Collections.Generic.List<Pt2[]> Pick(Editor ed, Transaction tr)
        {
            var options = new PromptEntityOptions("\nВыберите замкнутый контур (полилиния или штриховка): ");
            options.SetRejectMessage("\nНужна замкнутая полилиния или штриховка.");
            // The filter admits only polylines and hatches, which is what lets the else branch
            // below cast to Hatch without a check.
            options.AddAllowedClass(typeof(Polyline), false);
            options.AddAllowedClass(typeof(Hatch), false);

            var result = ed.GetEntity(options);
            // Any status other than OK, such as a cancelled prompt, returns null without a
            // message.
            if (result.Status != PromptStatus.OK)
                return null;

            var entity = tr.GetObject(result.ObjectId, OpenMode.ForRead) as Entity;

            System.Collections.Generic.List<Pt2[]> loops;
            var polyline = entity as Polyline;
            if (polyline != null)
                loops = FromPolyline(polyline);
            else
                loops = FromHatch((Hatch)entity);

            // An open polyline yields null and a hatch with no usable loop yields an empty list;
            // both cases end here.
            if (loops == null || loops.Count == 0)
            {
                ed.WriteMessage("\nИз выбранного объекта не получилось замкнутого контура.\n");
                return null;
            }

            // Self-intersection is tested on the tessellated loops, so crossings produced by arc
            // spans are caught as well.
            if (Geo.HasSelfIntersection(loops))
            {
                ed.WriteMessage("\nКонтур самопересекается - раскладка по нему невозможна.\n");
                return null;
            }
            return loops;
        }

        private static System.Collections.Generic.List<Pt2[]> FromPolyline(Polyline polyline)
        {
            // Open polylines are refused here rather than closed implicitly.
            if (!polyline.Closed)
                return null;

            var points = new System.Collections.Generic.List<Pt2>();
            for (int i = 0; i < polyline.NumberOfVertices; i++)
            {
                var point = polyline.GetPoint2dAt(i);
                double bulge = polyline.GetBulgeAt(i);
                points.Add(new Pt2(point.X, point.Y));

                // Bulge is the tangent of a quarter of the arc's sweep; a value within 1e-12 of
                // zero counts as a straight span and adds no points.
                if (System.Math.Abs(bulge) > 1e-12)
                {
                    // The modulo wraps the last vertex to vertex 0, so the closing span of a
                    // closed polyline also gets its arc.
                    var next = polyline.GetPoint2dAt((i + 1) % polyline.NumberOfVertices);
                    var arc = Geo.TessellateBulge(new Pt2(point.X, point.Y), new Pt2(next.X, next.Y),
                        bulge, 0.005);
                    // The first and last arc points coincide with this vertex and the next, which
                    // are added on their own, so only the interior points are kept.
                    for (int j = 1; j < arc.Count - 1; j++)
                        points.Add(arc[j]);
                }
            }
            // The result is always a single loop, since a polyline carries no holes.
            return new System.Collections.Generic.List<Pt2[]> { Geo.NormalizeLoop(points) };
        }

        private static System.Collections.Generic.List<Pt2[]> FromHatch(Hatch hatch)
        {
            var loops = new System.Collections.Generic.List<Pt2[]>();
            for (int i = 0; i < hatch.NumberOfLoops; i++)
            {
                var loop = hatch.GetLoopAt(i);
                var points = new System.Collections.Generic.List<Pt2>();

                // A hatch loop is stored either as a polyline with bulges or as a list of edge
                // curves; each form is flattened to points in its own branch.
                if (loop.Polyline != null)
                {
                    var vertices = loop.Polyline;
                    for (int k = 0; k < vertices.Count; k++)
                    {
                        var vertex = vertices[k];
                        var next = vertices[(k + 1) % vertices.Count];
                        points.Add(new Pt2(vertex.Vertex.X, vertex.Vertex.Y));
                        if (System.Math.Abs(vertex.Bulge) > 1e-12)
                            AddArc(points, new Pt2(vertex.Vertex.X, vertex.Vertex.Y),
                                new Pt2(next.Vertex.X, next.Vertex.Y), vertex.Bulge);
                    }
                }
                else
                {
                    foreach (var curve in hatch.GetLoopAt(i).Curves)
                    {
                        // Each edge adds only its start point and relies on the next edge's start
                        // for its end, so edges other than circular arcs, such as lines, become
                        // straight segments.
                        points.Add(new Pt2(curve.StartPoint.X, curve.StartPoint.Y));
                        var circular = curve as CircularArc2d;
                        if (circular != null)
                        {
                            // The arc is split at its parameter midpoint and each half spans half
                            // the sweep, so its bulge is tan(sweep/8) instead of tan(sweep/4). A
                            // half-circle with sweep π gives tan(π/8) ≈ 0.414 for each half. The
                            // sign follows the arc's direction.
                            double bulge = System.Math.Tan((circular.EndAngle - circular.StartAngle) / 8.0);
                            if (circular.IsClockWise)
                                bulge = -bulge;
                            var interval = circular.GetInterval();
                            var mid = circular.EvaluatePoint((interval.LowerBound + interval.UpperBound) / 2.0);
                            var midPt = new Pt2(mid.X, mid.Y);
                            AddArc(points, new Pt2(circular.StartPoint.X, circular.StartPoint.Y), midPt, bulge);
                            points.Add(midPt);
                            AddArc(points, midPt, new Pt2(circular.EndPoint.X, circular.EndPoint.Y), bulge);
                        }
                    }
                }

                // Loops with fewer than three points enclose no area and are dropped without a
                // message.
                if (points.Count >= 3)
                    loops.Add(Geo.NormalizeLoop(points));
            }
            if (loops.Count == 0)
                return loops;

            // Первым - контур с наибольшей площадью, он считается наружным;
            // у штриховки с несколькими контурами это не всегда первый в списке.
            int exterior = 0;
            double maxArea = -1.0;
            for (int i = 0; i < loops.Count; i++)
            {
                double area = Geo.Area(loops[i]);
                // The strict comparison keeps the earlier loop when two areas are equal.
                if (area > maxArea) { maxArea = area; exterior = i; }
            }
            // The remaining loops keep their original relative order after the exterior one.
            var ordered = new System.Collections.Generic.List<Pt2[]> { loops[exterior] };
            for (int i = 0; i < loops.Count; i++)
                if (i != exterior)
                    ordered.Add(loops[i]);
            return ordered;
        }

        /// <summary>
        /// Shared by both hatch branches; like FromPolyline, it appends only the arc's interior
        /// points and leaves both endpoints to the caller.
        /// </summary>
        private static void AddArc(System.Collections.Generic.List<Pt2> points, Pt2 from, Pt2 to, double bulge)
        {
            var arc = Geo.TessellateBulge(from, to, bulge, 0.005);
            for (int j = 1; j < arc.Count - 1; j++)
                points.Add(arc[j]);
        }
    }
}
