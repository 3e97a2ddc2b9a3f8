/*
 * Turns a picked entity into 2D rings for the layout and returns null when the prompt is cancelled
 * or the result is unusable; a message is written only for the unusable cases. A polyline yields
 * one ring from its vertices, with its arc bulges expanded. Each hatch loop yields one ring, taken
 * from its bulged polyline or built by chaining its edge curves end to end and sampling the curved
 * ones. All rings must pass a joint self-intersection check.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Strings;

namespace App.PaverLayout
{
    /// <summary>
    /// Lets the user pick a closed polyline or a hatch and turns it into boundary rings:
    /// the largest ring first, the others after it.
    /// </summary>
    internal static class BoundaryExtractor
    {
        /// <summary>
        /// Largest distance, in drawing units, allowed between a chained loop's start and end.
        /// Example: a gap of 0.008 is accepted, while a gap of 0.02 yields an empty ring that
        /// FromHatch then drops.
        /// </summary>
        private const double ClosureTolerance = 0.01;

        public static List<Vector2[]> PickBoundary(Editor editor, Transaction tr)
        {
            var options = new PromptEntityOptions(StringTable.Text351());
            options.SetRejectMessage(StringTable.Text352());
            options.AddAllowedClass(typeof(Polyline), false);
            options.AddAllowedClass(typeof(Hatch), false);

            PromptEntityResult result = editor.GetEntity(options);
            if (result.Status != PromptStatus.OK)
                return null;

            // The prompt admits only polylines and hatches, so anything that is not a polyline is
            // cast to a hatch.
            var entity = tr.GetObject(result.ObjectId, OpenMode.ForRead) as Entity;
            List<Vector2[]> rings;
            var polyline = entity as Polyline;
            if (polyline != null)
                rings = FromPolyline(polyline);
            else
                rings = FromHatch((Hatch)entity);

            if (rings == null || rings.Count == 0)
            {
                editor.WriteMessage(StringTable.Text353());
                return null;
            }

            // Every ring is tested in one call, so a crossing between two loops rejects the pick
            // as well.
            if (Geometry2.HasSelfIntersection(rings))
            {
                editor.WriteMessage(StringTable.Text354());
                return null;
            }

            return rings;
        }

        /// <summary>
        /// Returns null for an open polyline or one that expands to fewer than three points; the
        /// caller reports both the same way.
        /// </summary>
        private static List<Vector2[]> FromPolyline(Polyline polyline)
        {
            if (!polyline.Closed)
                return null;

            var points = new List<Vector2>();
            var bulges = new List<double>();

            for (int index = 0; index < polyline.NumberOfVertices; index++)
            {
                Point3d point = polyline.GetPoint3dAt(index);
                points.Add(new Vector2(point.X, point.Y));
                // Multiplying by the sign of the normal's Z flips arcs on a polyline whose normal
                // points down, so they bulge to the same side in plan view. A normal with Z of 0
                // zeroes every bulge.
                bulges.Add(polyline.GetBulgeAt(index) * Math.Sign(polyline.Normal.Z));
            }

            Vector2[] ring = Geometry2.ExpandBulges(points, bulges);
            if (ring.Length < 3)
                return null;

            return new List<Vector2[]> { ring };
        }

        /// <summary>
        /// Tries the chain with the first curve both ways round and keeps the smaller closing gap.
        /// It returns an empty list when neither gap is within ClosureTolerance or there are no
        /// curves.
        /// </summary>
        private static List<Vector2> FromCurves(Curve2dCollection collection)
        {
            var curves = new List<Curve2d>();
            foreach (Curve2d curve in collection)
                curves.Add(curve);

            if (curves.Count == 0)
                return new List<Vector2>();

            double forwardGap;
            List<Vector2> forward = Chain(curves, false, out forwardGap);

            // A lone curve is only chained forwards, because reversing it gives the same gap.
            if (curves.Count == 1)
                return forwardGap <= ClosureTolerance ? forward : new List<Vector2>();

            double reversedGap;
            List<Vector2> reversed = Chain(curves, true, out reversedGap);
            // On equal gaps the forward chain is kept.
            List<Vector2> best = forwardGap <= reversedGap ? forward : reversed;

            return Math.Min(forwardGap, reversedGap) <= ClosureTolerance ? best : new List<Vector2>();
        }

        /// <summary>
        /// Joins the curves end to end, turning each one so that it starts nearest to where
        /// the previous one ended. The gap is the distance left between the chain's ends.
        /// </summary>
        private static List<Vector2> Chain(List<Curve2d> curves, bool reverseFirst, out double gap)
        {
            var points = new List<Vector2>();
            Point2d? last = null;
            Point2d first = default(Point2d);

            for (int index = 0; index < curves.Count; index++)
            {
                Curve2d curve = curves[index];
                // After the first curve, each curve is reversed when its end point lies nearer the
                // previous end. Example: previous end (10,0), next curve from (10,5) to (10,0):
                // the distances are 0 against 5, so it is walked from (10,0) to (10,5).
                bool reversed = index == 0
                    ? reverseFirst
                    : last.Value.GetDistanceTo(curve.EndPoint) < last.Value.GetDistanceTo(curve.StartPoint);

                if (index == 0)
                    first = reversed ? curve.EndPoint : curve.StartPoint;

                AppendCurve(points, curve, reversed);
                // After traversal the far end becomes the point the next curve is matched against.
                last = reversed ? curve.StartPoint : curve.EndPoint;
            }

            // A gap of 0 means the chain returns exactly to its starting point.
            gap = last.Value.GetDistanceTo(first);
            return points;
        }

        /// <summary>
        /// Adds the curve's points without its final end point, which the next curve's start (or
        /// the ring's closure) supplies, so joints are not doubled. A line segment contributes only
        /// its start.
        /// </summary>
        private static void AppendCurve(List<Vector2> points, Curve2d curve, bool reversed)
        {
            Point2d start = reversed ? curve.EndPoint : curve.StartPoint;

            if (curve is LineSegment2d)
            {
                points.Add(new Vector2(start.X, start.Y));
                return;
            }

            Interval interval = curve.GetInterval();
            // Samples across the whole parameter range with an approximation tolerance of 0.005.
            PointOnCurve2d[] samples = curve.GetSamplePoints(interval.LowerBound, interval.UpperBound, 0.005);

            // With fewer than two samples, only the start point is kept, as for a line.
            if (samples == null || samples.Length < 2)
            {
                points.Add(new Vector2(start.X, start.Y));
                return;
            }

            if (reversed)
            {
                // Walks backwards and stops before index 0, because the curve's start becomes the
                // end point when traversed in reverse.
                for (int index = samples.Length - 1; index > 0; index--)
                    points.Add(new Vector2(samples[index].Point.X, samples[index].Point.Y));
                return;
            }

            for (int index = 0; index < samples.Length - 1; index++)
                points.Add(new Vector2(samples[index].Point.X, samples[index].Point.Y));
        }

        private static List<Vector2[]> FromHatch(Hatch hatch)
        {
            var rings = new List<Vector2[]>();

            for (int loopIndex = 0; loopIndex < hatch.NumberOfLoops; loopIndex++)
            {
                HatchLoop loop = hatch.GetLoopAt(loopIndex);
                var ring = new List<Vector2>();

                // Polyline-type loops need at least three vertices; other loops are built from
                // their edge curves.
                if (loop.Polyline != null)
                {
                    var points = new List<Vector2>();
                    var bulges = new List<double>();

                    foreach (BulgeVertex vertex in loop.Polyline)
                    {
                        points.Add(new Vector2(vertex.Vertex.X, vertex.Vertex.Y));
                        bulges.Add(vertex.Bulge);
                    }

                    if (points.Count >= 3)
                        ring.AddRange(Geometry2.ExpandBulges(points, bulges));
                }
                else
                {
                    ring = FromCurves(loop.Curves);
                }

                // Loops with fewer than three points are skipped; duplicate points are removed
                // before the ring is stored.
                if (ring.Count >= 3)
                    rings.Add(Geometry2.RemoveDuplicates(ring));
            }

            if (rings.Count == 0)
                return rings;

            int outerIndex = 0;
            // Starting at -1 lets the first ring win even with zero area. Because the test is
            // strict, the earlier ring stays outer on a tie.
            double largestArea = -1;

            for (int index = 0; index < rings.Count; index++)
            {
                double area = Geometry2.Area(rings[index]);
                if (area > largestArea)
                {
                    largestArea = area;
                    outerIndex = index;
                }
            }

            // The remaining rings keep their loop order.
            var ordered = new List<Vector2[]> { rings[outerIndex] };
            for (int index = 0; index < rings.Count; index++)
            {
                if (index != outerIndex)
                    ordered.Add(rings[index]);
            }

            return ordered;
        }
    }
}
