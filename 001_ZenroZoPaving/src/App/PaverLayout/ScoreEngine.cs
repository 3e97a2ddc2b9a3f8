/*
 * Lays paving pieces along a road polyline of straight and bulge-arc segments, inside a band that
 * lies to one side of the road or is centred on it. CreatePlan checks the input, converts the road
 * into Segment records relative to its first vertex, and fixes the band's lateral range;
 * BuildOutlines offsets the road into band outlines with mitred joints and rejects
 * self-intersection or double coverage. In PanelMode.First the outlines become areas for
 * LayoutGenerator.BuildLayout, with the origin rebased and the piece labels rewritten. In
 * PanelMode.Second every ring and segment gets its own strip, separated from its neighbours by
 * joint gaps, and is packed with rectangles stepped along lines or cut into wedges around arcs.
 * Points are computed near zero, and Translation is added back to everything returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZenroZo.Paving.Core.Layout;
using Clipper2Lib;
using Enumerations;
using Strings;

namespace App.PaverLayout;

public static class LayoutEngine
{
    private const double Tolerance = 1.0E-07;

    /// <summary>
    /// Largest allowed gap between a sampled arc and its chords in SegmentPoints; a smaller value
    /// gives more points per arc.
    /// </summary>
    private const double ChordTolerance = 5E-05;

    /// <summary>
    /// Caps the point count of one offset profile and the step count of one sampled arc.
    /// </summary>
    private const int MaxProfilePoints = 50000;

    /// <summary>
    /// Returns the band outlines in the input's own coordinates by adding the plan translation back
    /// to each point.
    /// </summary>
    public static List<Vector2[]> BuildPavingPaths(LayoutInput input)
    {
        LayoutPlan plan = CreatePlan(input);
        return (from path in BuildOutlines(plan)
                select path.Select((Vector2 point) => point + plan.Translation).ToArray()).ToList();
    }

    /// <summary>
    /// Angle in radians of the road's travel direction at the start of its first segment, after any
    /// reversal. It builds only the segments, so the band checks in CreatePlan are not applied.
    /// </summary>
    public static double FirstPathAngle(LayoutInput input)
    {
        Vector2 tangent = BuildSegments(input, out var _, out var _)[0].TangentAt(false);
        return Math.Atan2(tangent.Y, tangent.X);
    }

    /// <summary>
    /// Gives a cheap count of the pieces GeneratePaving would make, so the caller can refuse
    /// oversized jobs before any clipping is done.
    /// </summary>
    public static long EstimatePieceCount(LayoutInput input)
    {
        LayoutPlan plan = CreatePlan(input);
        // Ring mode counts tiles per ring and segment with the same pitch arithmetic that
        // PackStraight and PackArc use.
        if (input.Mode == PanelMode.Second)
        {
            // For very large ring counts it returns the ring count itself instead of looping.
            if (input.Settings.RowCount > 500000)
            {
                return input.Settings.RowCount;
            }
            double count = 0.0;
            for (int ring = 0; ring < input.Settings.RowCount; ring++)
            {
                // Ring r spans lateral offsets [StartCoord + r·(depth+joint), that + depth]; with
                // depth 0.1 and joint 0.005, ring 2 starts at StartCoord + 0.21.
                double inner = plan.StartCoord + ring * (plan.PieceDepth + input.JointWidth);
                double outer = inner + plan.PieceDepth;
                for (int index = 0; index < plan.Segments.Count; index++)
                {
                    Segment segment = plan.Segments[index];
                    if (segment.IsArc)
                    {
                        // Uses the larger of the two edge radii, which gives the smaller angular
                        // pitch and therefore the larger count.
                        double radius = Math.Max(segment.Radius - segment.ArcDirection * inner, segment.Radius - segment.ArcDirection * outer);
                        double angleStep = 2.0 * Math.Atan((plan.PieceWidth + input.JointWidth) / (2.0 * radius));
                        ArcRange(plan, index, inner, outer, out var startAngle, out var endAngle);
                        // Adds one extra cell to allow for a partial tile at one end.
                        count += Math.Ceiling((endAngle - startAngle) / angleStep) + 1.0;
                    }
                    else
                    {
                        StraightRange(plan, index, inner, outer, out var start, out var end);
                        double pitch = plan.PieceWidth + input.JointWidth;
                        // The phase is the distance, along this segment, of the first tile edge at
                        // or after the segment start.
                        double phase = PositiveModulo(RingPhase(input, ring, pitch) - segment.StartDistance, pitch);
                        // The epsilons drop tiles that only touch the range. Example: start 0, end
                        // 1, width 0.2, joint 0, phase 0 gives first = 0 and last = 4, so 5 tiles.
                        double first = Math.Floor((start - phase - plan.PieceWidth + 1E-07) / pitch) + 1.0;
                        double last = Math.Ceiling((end - phase - 1E-07) / pitch) - 1.0;
                        count += Math.Max(0.0, last - first + 1.0);
                    }
                    // Once the running total passes 500000 the partial count is returned
                    // immediately.
                    if (count > 500000.0)
                    {
                        return ToCount(count);
                    }
                }
            }
            return ToCount(count);
        }
        List<Vector2[]> outlines = BuildOutlines(plan);
        // Herringbone45 adds π/4, so the extents are measured in the pattern's own rotated frame.
        double rotation = input.Rotation + ((input.Scheme == LayoutScheme.Herringbone45) ? 0.7853981633974483 : 0.0);
        List<Vector2> points = (from point in outlines.SelectMany((Vector2[] path) => path)
                                select Geometry2.ToLocal(point + plan.Translation, input.Origin, rotation)).ToList();
        double width = points.Max((Vector2 point) => point.X) - points.Min((Vector2 point) => point.X);
        double height = points.Max((Vector2 point) => point.Y) - points.Min((Vector2 point) => point.Y);
        // Cells per axis are the bounding extent divided by the padded tile size, plus three for
        // margin, then multiplied together.
        return ToCount((Math.Ceiling(width / input.PaddedWidth()) + 3.0) * (Math.Ceiling(height / input.PaddedHeight()) + 3.0));
    }

    /// <summary>
    /// Validates the input, checks the estimate against the segment limit, builds the outlines, and
    /// then either delegates to the pattern generator (First mode) or packs rings itself (Second
    /// mode). Returned polygons and outlines are in input coordinates.
    /// </summary>
    internal static LayoutResult GeneratePaving(LayoutInput input, ILayoutCalculator calculator)
    {
        LayoutPlan plan = CreatePlan(input);
        // The limit is checked before any clipping. EstimatePieceCount builds its own plan from
        // the same input.
        long estimate = EstimatePieceCount(input);
        if (estimate > LayoutGenerator.MaxSegmentCount)
        {
            throw new LayoutLimitException(estimate);
        }
        List<Vector2[]> outlines = BuildOutlines(plan);
        if (input.Mode == PanelMode.First)
        {
            // The generator works on a copy, in the translated frame: the outlines are its areas,
            // and the origin is moved into that frame and then advanced StartOffset along the
            // road's first tangent.
            LayoutInput layoutInput = input.Copy();
            layoutInput.Mode = PanelMode.None;
            layoutInput.Areas = outlines;
            layoutInput.Origin = input.Origin - plan.Translation;
            Vector2 tangent = plan.Segments[0].TangentAt(false);
            layoutInput.Origin = layoutInput.Origin + tangent * input.Settings.StartOffset;
            // CreateLabeler moves layoutInput.Origin by whole pattern cells, so it has to run
            // before BuildLayout reads the origin.
            Action<TilePiece> labeler = CreateLabeler(layoutInput);
            LayoutResult patternResult = LayoutGenerator.BuildLayout(layoutInput, calculator);
            // Each piece is relabelled and then moved back to input coordinates in place.
            for (int j = 0; j < patternResult.Pieces.Count; j++)
            {
                TilePiece piece = patternResult.Pieces[j];
                labeler(piece);
                for (int k = 0; k < piece.Polygon.Length; k++)
                {
                    piece.Polygon[k] = piece.Polygon[k] + plan.Translation;
                }
            }
            patternResult.Outlines = (from path in outlines
                                      select path.Select((Vector2 point) => point + plan.Translation).ToArray()).ToList();
            return patternResult;
        }
        // In ring mode TotalArea holds the area of one tile.
        LayoutResult result = new LayoutResult
        {
            TotalArea = input.TileWidth * input.TileHeight
        };
        result.Outlines = outlines.Select((Vector2[] path) => path.Select((Vector2 point) => point + plan.Translation).ToArray()).ToList();
        // Checks again that the full-width segment strips do not overlap before packing starts.
        ValidateCoverage(plan);
        double overlap = 0.0;
        for (int ring = 0; ring < input.Settings.RowCount; ring++)
        {
            double inner = plan.StartCoord + ring * (plan.PieceDepth + input.JointWidth);
            double outer = inner + plan.PieceDepth;
            for (int index = 0; index < plan.Segments.Count; index++)
            {
                Segment segment = plan.Segments[index];
                // The strip is flanged by the joint width, so strips of neighbouring segments stay
                // one joint apart across each interior joint.
                Vector2[] strip = BuildStrip(plan, index, inner, outer, input.JointWidth);
                int before = result.Pieces.Count;
                if (segment.IsArc)
                {
                    PackArc(input, plan, segment, index, ring, inner, outer, strip, calculator, result, ref overlap);
                }
                else
                {
                    PackStraight(input, plan, segment, index, ring, inner, strip, calculator, result);
                }
                // A segment that yields no pieces in a ring is treated as a packing failure.
                if (result.Pieces.Count == before)
                {
                    throw Fail("Could not pack vault " + (index + 1) + " in ring " + (ring + 1) + ".");
                }
            }
        }
        // overlap holds the largest crown depth PackArc reported, shown in millimetres.
        if (overlap > 0.0)
        {
            result.Warnings.Add("Non-orthogonal packing recovery removed " + (overlap * 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + " mm2 total overlap.");
        }
        // Packing happens in the translated frame, so every vertex is moved back here.
        for (int m = 0; m < result.Pieces.Count; m++)
        {
            TilePiece piece = result.Pieces[m];
            for (int n = 0; n < piece.Polygon.Length; n++)
            {
                piece.Polygon[n] += plan.Translation;
            }
        }
        return result;
    }

    /// <summary>
    /// Validates the input and builds the LayoutPlan: segments, translation, tile size across and
    /// along the road, and the lateral band [StartCoord, EndCoord]. Every failure throws
    /// ArgumentException through Fail.
    /// </summary>
    private static LayoutPlan CreatePlan(LayoutInput input)
    {
        if (input == null)
        {
            throw new ArgumentNullException("Layout input is required.");
        }
        if (input.Mode != PanelMode.First && input.Mode != PanelMode.Second)
        {
            throw Fail("Vault dimensions are invalid.");
        }
        if (input.Settings == null)
        {
            throw Fail("Mold pattern is required.");
        }
        // Tile sides below 0.0001 are rejected along with non-finite values.
        if (!IsFinite(input.TileWidth) || !IsFinite(input.TileHeight) || input.TileWidth < 0.0001 || input.TileHeight < 0.0001)
        {
            throw Fail("Vault dimensions are invalid.");
        }
        if (!IsFinite(input.JointWidth) || input.JointWidth < 0.0 || !IsFinite(input.PaddedWidth()) || !IsFinite(input.PaddedHeight()))
        {
            throw Fail("Vault spacing is invalid.");
        }
        if (!IsFinite(input.Rotation) || !IsFinite(input.Origin.X) || !IsFinite(input.Origin.Y) || !IsFinite(input.Settings.StartOffset))
        {
            throw Fail("Layout origin, angle or offset is invalid.");
        }
        // Side selects where the band lies, so an undefined enum value cannot be placed.
        if (!Enum.IsDefined(typeof(ViewLayer), input.Settings.Side))
        {
            throw Fail("Mold pattern is invalid.");
        }
        bool isClosed;
        Vector2 translation;
        List<Segment> segments = BuildSegments(input, out translation, out isClosed);
        LayoutPlan plan = new LayoutPlan
        {
            Segments = segments,
            Translation = translation,
            IsClosed = isClosed,
            PieceWidth = input.TileWidth,
            PieceDepth = input.TileHeight
        };
        double width;
        if (input.Mode == PanelMode.Second)
        {
            if (input.Settings.RowCount < 1)
            {
                throw Fail("Vault count per ring must be greater than zero.");
            }
            if (input.Scheme != LayoutScheme.Grid && input.Scheme != LayoutScheme.RunningHalf && input.Scheme != LayoutScheme.RunningThird)
            {
                throw Fail("Solo Louetten mode does not accept patterned schemes.");
            }
            // Ring mode accepts only whole quarter turns. Rotation π/2 gives quarterTurns 1, while
            // π/4 gives 0.5 and is rejected.
            double quarterTurns = input.Rotation / 1.5707963267948966;
            double roundedTurns = Math.Round(quarterTurns);
            if (Math.Abs(quarterTurns - roundedTurns) > 1E-08)
            {
                throw Fail("Solo Louetten mode supports only 0°, 90°, 180° and 270°.");
            }
            // An odd number of quarter turns, negative ones included through Math.Abs, swaps tile
            // width and depth. For example −π/2 gives −1 % 2 = −1, so they swap.
            if (Math.Abs(roundedTurns % 2.0) > 0.5)
            {
                plan.PieceWidth = input.TileHeight;
                plan.PieceDepth = input.TileWidth;
            }
            // Band width is the rows plus the joints between them; 3 rows of depth 0.1 with joint
            // 0.005 give 0.31.
            width = plan.PieceDepth * input.Settings.RowCount + input.JointWidth * (input.Settings.RowCount - 1);
        }
        else
        {
            width = input.Settings.BandWidth;
        }
        if (!IsFinite(width) || width < 0.0001)
        {
            throw Fail("Mold width is invalid.");
        }
        // Side First puts the band at [0, width], Side Second at [−width, 0], and any other side
        // centres it on the road.
        plan.StartCoord = ((input.Settings.Side == ViewLayer.First) ? 0.0 : ((input.Settings.Side == ViewLayer.Second) ? (0.0 - width) : ((0.0 - width) / 2.0)));
        plan.EndCoord = plan.StartCoord + width;
        foreach (Segment segment in segments)
        {
            plan.TotalLength += segment.Length;
            // An offset moves an arc's radius to Radius − ArcDirection·offset, so both band edges
            // must keep a positive radius on every arc.
            if (segment.IsArc && (segment.Radius - segment.ArcDirection * plan.StartCoord <= 1E-07 || segment.Radius - segment.ArcDirection * plan.EndCoord <= 1E-07))
            {
                throw Fail("Vault spacing is larger than the available arc radius.");
            }
            // In ring mode ArcPitch is called only for its checks, so unusable arc geometry fails
            // during planning.
            if (segment.IsArc && input.Mode == PanelMode.Second)
            {
                double radius = Math.Min(segment.Radius - segment.ArcDirection * plan.StartCoord, segment.Radius - segment.ArcDirection * plan.EndCoord);
                ArcPitch(input, plan, radius, radius + plan.PieceDepth, out var _, out var _, out var _);
            }
        }
        return plan;
    }

    /// <summary>
    /// Converts the road polyline into Segment records relative to its first vertex and reports
    /// that vertex and whether the road is closed. Segments follow the travel order, and
    /// StartDistance accumulates along it.
    /// </summary>
    private static List<Segment> BuildSegments(LayoutInput input, out Vector2 origin, out bool isClosed)
    {
        Polyline2 road = input?.Settings?.Border;
        if (road?.Points == null || road.Bulges == null || road.Points.Count < 2)
        {
            throw Fail("Mold road must contain at least two vertices.");
        }
        isClosed = road.IsClosed;
        int pointCount = road.Points.Count;
        int segmentCount = (isClosed ? pointCount : (pointCount - 1));
        // The bulge list may be empty, hold one value per segment, or, for an open road, hold one
        // per point with a zero last value.
        if (road.Bulges.Count != 0 && road.Bulges.Count != segmentCount && (road.Bulges.Count != pointCount || isClosed || !(Math.Abs(road.Bulges[pointCount - 1]) <= 1E-07)))
        {
            throw Fail("Mold road arc array must contain exactly one value per segment.");
        }
        foreach (Vector2 point in road.Points)
        {
            if (!IsFinite(point.X) || !IsFinite(point.Y))
            {
                throw Fail("Mold road contains an invalid vertex.");
            }
        }

        foreach (double bulge in road.Bulges)
        {
            if (!IsFinite(bulge))
            {
                throw Fail("Mold road contains an invalid arc value.");
            }
        }

        origin = road.Points[0];
        List<Segment> segments = new List<Segment>();
        double distance = 0.0;
        for (int i = 0; i < segmentCount; i++)
        {
            // A reversed road walks the segments backwards, swapping their ends and negating each
            // bulge so every arc keeps its shape.
            int index = (input.Settings.IsReversed ? (segmentCount - i - 1) : i);
            Vector2 start = road.Points[index] - origin;
            Vector2 end = road.Points[(index + 1) % pointCount] - origin;
            double bulgeValue = ((road.Bulges.Count == 0) ? 0.0 : road.Bulges[index]);
            if (input.Settings.IsReversed)
            {
                Vector2 swap = start;
                start = end;
                end = swap;
                bulgeValue = 0.0 - bulgeValue;
            }
            double chord = (end - start).Length;
            if (!IsFinite(chord) || chord < 0.0001)
            {
                throw Fail("Mold road segment is invalid.");
            }
            Segment segment = new Segment
            {
                Start = start,
                End = end,
                Direction = (end - start) * (1.0 / chord),
                Length = chord,
                StartDistance = distance
            };
            // Bulge b is tan(sweep/4). With b = 1 and chord 2, sweep is π, radius is 2·2/4 = 1,
            // and the centre is the chord midpoint: a semicircle.
            if (Math.Abs(bulgeValue) > 1E-12)
            {
                segment.Sweep = 4.0 * Math.Atan(bulgeValue);
                segment.Radius = chord * (1.0 + bulgeValue * bulgeValue) / (4.0 * Math.Abs(bulgeValue));
                // The centre lies on the chord's perpendicular bisector, on the left side for
                // positive bulge; the offset is signed by b.
                segment.Center = (start + end) * 0.5 + Perpendicular(segment.Direction) * (chord * (1.0 - bulgeValue * bulgeValue) / (4.0 * bulgeValue));
                segment.StartAngle = Math.Atan2(start.Y - segment.Center.Y, start.X - segment.Center.X);
                // Arc length replaces the chord length, so StartDistance counts distance along the
                // curve.
                segment.Length = segment.Radius * Math.Abs(segment.Sweep);
                if (!IsFinite(segment.Radius) || !IsFinite(segment.Length) || !IsFinite(segment.Center.X) || !IsFinite(segment.Center.Y))
                {
                    throw Fail("Mold road arc geometry is unstable.");
                }
            }
            distance += segment.Length;
            segments.Add(segment);
        }
        return segments;
    }

    /// <summary>
    /// Builds the band outlines from the profiles at StartCoord and EndCoord, checks them, and
    /// returns them sorted largest area first.
    /// </summary>
    private static List<Vector2[]> BuildOutlines(LayoutPlan plan)
    {
        Vector2[] innerEdge = BuildProfile(plan, plan.StartCoord);
        Vector2[] outerEdge = BuildProfile(plan, plan.EndCoord);
        List<Vector2[]> outlines = new List<Vector2[]>();
        // A closed road gives two separate rings, one per band edge.
        if (plan.IsClosed)
        {
            outlines.Add(innerEdge);
            outlines.Add(outerEdge);
        }
        else
        {
            // An open road gives one ring: the inner edge forward, then the outer edge backward.
            List<Vector2> ring = new List<Vector2>(innerEdge);
            ring.AddRange(outerEdge.Reverse());
            outlines.Add(Geometry2.RemoveDuplicates(ring));
        }
        CheckSelfIntersection(outlines);
        // The band must enclose at least 1e-8 of area in total.
        if (outlines.Sum((Vector2[] path) => Geometry2.Area(path)) < 1E-08)
        {
            throw Fail("The layout does not cover any paper area.");
        }
        ValidateCoverage(plan);
        outlines.Sort((Vector2[] first, Vector2[] second) => Geometry2.Area(second).CompareTo(Geometry2.Area(first)));
        return outlines;
    }

    /// <summary>
    /// Joins the offset polylines of all segments at one lateral offset into a single profile.
    /// </summary>
    private static Vector2[] BuildProfile(LayoutPlan plan, double offset)
    {
        List<Vector2> profile = new List<Vector2>();
        for (int i = 0; i < plan.Segments.Count; i++)
        {
            List<Vector2> points = SegmentPoints(plan, i, offset, 0.0);
            // Each segment's first point equals the previous segment's last joint point, so it is
            // dropped to avoid a duplicate.
            if (profile.Count > 0)
            {
                points.RemoveAt(0);
            }
            profile.AddRange(points);
            if (profile.Count > MaxProfilePoints)
            {
                throw Fail("Mold road profile is too dense.");
            }
        }
        return Geometry2.RemoveDuplicates(profile);
    }

    /// <summary>
    /// Returns the polyline of one segment at a lateral offset. Its ends come from FlangePoint,
    /// which gives the mitred joint point when flange is zero; arcs are sampled between those ends
    /// with a chord error of at most ChordTolerance.
    /// </summary>
    private static List<Vector2> SegmentPoints(LayoutPlan plan, int index, double offset, double flange = 0.0, double inner = 0.0, double outer = 0.0)
    {
        Segment segment = plan.Segments[index];
        Vector2 start = FlangePoint(plan, index, false, offset, flange, inner, outer);
        Vector2 end = FlangePoint(plan, index, true, offset, flange, inner, outer);
        if (!segment.IsArc)
        {
            // If the offset ends cross over along the line direction, the offset has used up the
            // whole segment.
            if (Dot(end - start, segment.Direction) < 1E-07)
            {
                throw Fail("Mold road segment has no width.");
            }
            return new List<Vector2>
            {
                start,
                end
            };
        }
        double radius = segment.Radius - segment.ArcDirection * offset;
        // The endpoint angles are moved by whole turns to lie near the segment's own start and end
        // angles before the sweep is measured.
        double startAngle = NormalizeAngle(Math.Atan2(start.Y - segment.Center.Y, start.X - segment.Center.X), segment.StartAngle);
        double sweep = NormalizeAngle(Math.Atan2(end.Y - segment.Center.Y, end.X - segment.Center.X), segment.StartAngle + segment.Sweep) - startAngle;
        // The sweep must run the same way as the arc and stay within one full turn plus a small
        // tolerance.
        if (segment.ArcDirection * sweep < 1E-07 || Math.Abs(sweep) > 6.2831854071795865)
        {
            throw Fail("Mold road segment points traverse in an inconsistent direction.");
        }
        // Sagitta step 2·acos(1 − tol/r). For r = 1 this is about 0.02 rad, so a quarter circle
        // takes ceil(1.5708/0.02) = 79 steps and 80 points.
        double angleStep = 2.0 * Math.Acos(Math.Max(-1.0, Math.Min(1.0, 1.0 - ChordTolerance / radius)));
        double stepCount = Math.Ceiling(Math.Abs(sweep) / Math.Max(angleStep, 1E-12));
        if (stepCount > MaxProfilePoints)
        {
            throw Fail("Mold road arc is too fine for manufacturing output.");
        }

        // The exact end point is appended after the loop, so shared joints match between
        // neighbouring segments.
        int steps = Math.Max(1, (int)stepCount);
        List<Vector2> points = new List<Vector2>(steps + 1) { start };
        for (int i = 1; i < steps; i++)
        {
            double angle = startAngle + sweep * i / steps;
            points.Add(segment.Center + new Vector2(Math.Cos(angle), Math.Sin(angle)) * radius);
        }
        points.Add(end);
        return points;
    }

    /// <summary>
    /// Finds the point at a lateral offset where segment index meets its neighbour, by intersecting
    /// the two offset curves (line, circle or both). The free ends of an open road use the plain
    /// offset point.
    /// </summary>
    private static Vector2 JointPoint(LayoutPlan plan, int index, bool atEnd, double offset)
    {
        Segment segment = plan.Segments[index];
        if (!plan.IsClosed && ((!atEnd && index == 0) || (atEnd && index == plan.Segments.Count - 1)))
        {
            return segment.PointAt(atEnd, offset);
        }
        // At the start of a segment the joint is with the previous segment, wrapping to the last
        // one on closed roads.
        int previousIndex = (atEnd ? index : ((index + plan.Segments.Count - 1) % plan.Segments.Count));
        Segment previous = plan.Segments[previousIndex];
        Segment next = plan.Segments[(previousIndex + 1) % plan.Segments.Count];
        Vector2 corner = previous.End;
        Vector2 incoming = previous.TangentAt(true);
        Vector2 outgoing = next.TangentAt(false);
        // Tangents that almost reverse direction leave no usable joint.
        if (Dot(incoming, outgoing) < -0.99999999)
        {
            throw Fail("Mold road segment has no width.");
        }
        if (Math.Abs(offset) < 1E-07)
        {
            return corner;
        }
        Vector2 endPoint = previous.PointAt(true, offset);
        Vector2 startPoint = next.PointAt(false, offset);
        // Offset ends that meet, as at a tangent-continuous joint, need no intersection.
        if ((endPoint - startPoint).Length < 1E-07)
        {
            return (endPoint + startPoint) * 0.5;
        }
        List<Vector2> candidates = new List<Vector2>();
        if (!previous.IsArc && !next.IsArc)
        {
            double cross = Cross(incoming, outgoing);
            if (Math.Abs(cross) > 1E-12)
            {
                // Line intersection: the point along the incoming line at parameter
                // Cross(startPoint − endPoint, outgoing) / Cross(incoming, outgoing).
                candidates.Add(endPoint + incoming * (Cross(startPoint - endPoint, outgoing) / cross));
            }
        }
        else if (previous.IsArc && next.IsArc)
        {
            IntersectCircles(previous.Center, previous.Radius - previous.ArcDirection * offset, next.Center, next.Radius - next.ArcDirection * offset, candidates);
        }
        else
        {
            Segment line = (previous.IsArc ? next : previous);
            Segment arc = (previous.IsArc ? previous : next);
            IntersectLineCircle(line.PointAt(false, offset), line.Direction, arc.Center, arc.Radius - arc.ArcDirection * offset, candidates);
        }
        if (candidates.Count == 0)
        {
            throw Fail("Mold road segment could not be offset.");
        }
        // Circle intersections can give two points; the one nearest the original corner is used.
        Vector2 best = (from point in candidates
                        orderby (point - corner).Length
                        select point).First();
        // Sharp corners push the mitre far from the corner. A right angle with offset 0.1 gives
        // about 0.141, well inside the limit of 20 × 0.1.
        if ((best - corner).Length > Math.Abs(offset) * 20.0 + 1E-07)
        {
            throw Fail("Mold road segment produced an unstable offset intersection.");
        }
        return best;
    }

    /// <summary>
    /// Builds the closed polygon of one segment between two offsets: the inner polyline forward,
    /// then the outer polyline reversed.
    /// </summary>
    private static Vector2[] BuildStrip(LayoutPlan plan, int index, double inner, double outer, double flange = 0.0)
    {
        List<Vector2> innerPoints = SegmentPoints(plan, index, inner, flange, inner, outer);
        List<Vector2> outerPoints = SegmentPoints(plan, index, outer, flange, inner, outer);
        innerPoints.AddRange(outerPoints.AsEnumerable().Reverse());
        return Geometry2.RemoveDuplicates(innerPoints);
    }

    /// <summary>
    /// Returns a segment end at a lateral offset. With a positive flange at an interior joint, the
    /// end is moved into the segment by half the flange, measured across the line that joins the
    /// inner and outer joint points, so two neighbouring strips end up a full flange apart.
    /// </summary>
    private static Vector2 FlangePoint(LayoutPlan plan, int index, bool atEnd, double offset, double flange, double inner, double outer)
    {
        Vector2 anchor = JointPoint(plan, index, atEnd, offset);
        // Free ends of an open road and a zero flange keep the mitred joint point.
        if (flange <= 0.0 || (!plan.IsClosed && ((!atEnd && index == 0) || (atEnd && index == plan.Segments.Count - 1))))
        {
            return anchor;
        }
        Vector2 innerPoint = JointPoint(plan, index, atEnd, inner);
        Vector2 across = JointPoint(plan, index, atEnd, outer) - innerPoint;
        if (across.Length < 1E-07)
        {
            throw Fail("Mold road segment has no width for flange.");
        }
        across *= 1.0 / across.Length;
        Segment segment = plan.Segments[index];
        // At the end the tangent is negated, so inward always points back into the segment.
        Vector2 inward = segment.TangentAt(atEnd) * (atEnd ? (-1.0) : 1.0);
        Vector2 normal = Perpendicular(across);
        if (Dot(normal, inward) < 0.0)
        {
            normal *= -1.0;
        }
        // The cut line runs parallel to the joint line, flange/2 inside the segment.
        Vector2 linePoint = innerPoint + normal * (flange / 2.0);
        List<Vector2> candidates = new List<Vector2>();
        if (segment.IsArc)
        {
            // On arcs the cut line is intersected with the offset circle, and the candidate
            // nearest the joint point wins.
            IntersectLineCircle(linePoint, across, segment.Center, segment.Radius - segment.ArcDirection * offset, candidates);
        }
        else
        {
            double cross = Cross(segment.Direction, across);
            if (Math.Abs(cross) > 1E-12)
            {
                Vector2 start = segment.PointAt(false, offset);
                candidates.Add(start + segment.Direction * (Cross(linePoint - start, across) / cross));
            }
        }
        if (candidates.Count == 0)
        {
            throw Fail("Mold road flange could not be offset.");
        }
        return (from point in candidates
                orderby (point - anchor).Length
                select point).First();
    }

    /// <summary>
    /// Builds the full-width strip of every segment, rejects self-intersecting or empty strips, and
    /// compares the sum of their areas with the area of their Clipper union.
    /// </summary>
    private static void ValidateCoverage(LayoutPlan plan)
    {
        PathsD clusters = new PathsD();
        double total = 0.0;
        for (int i = 0; i < plan.Segments.Count; i++)
        {
            Vector2[] strip = BuildStrip(plan, i, plan.StartCoord, plan.EndCoord, 0.0);
            CheckSelfIntersection(new List<Vector2[]> { strip });
            double area = Geometry2.Area(strip);
            if (area < 1E-08)
            {
                throw Fail("Mold road segment has no width.");
            }
            total += area;
            clusters.Add(ToCluster(strip));
        }
        // NonZero union at 6 decimal places; each strip is oriented positively by ToCluster
        // beforehand.
        double union = Math.Abs(Clipper.Area(Clipper.Union(clusters, null, FillRule.NonZero, 6)));
        // Area in the sum but missing from the union is counted twice. Above max(1e-5, one
        // millionth of the total) it is an error.
        if (total - union > Math.Max(1E-05, total * 1E-06))
        {
            throw Fail("Mold road serialization overlaps itself or contains local double coverage.");
        }
    }

    /// <summary>
    /// Packs one ring of a straight segment with axis-aligned rectangles stepped by tile width plus
    /// joint from the ring phase, each clipped to the strip by AddPieces.
    /// </summary>
    private static void PackStraight(LayoutInput input, LayoutPlan plan, Segment segment, int index, int ring, double inner, Vector2[] strip, ILayoutCalculator calculator, LayoutResult result)
    {
        Vector2 direction = segment.Direction;
        Vector2 normal = Perpendicular(direction);
        double min = double.MaxValue;
        double max = double.MinValue;
        // The strip's extent along the direction can reach past the segment, because mitred joint
        // points lie beyond its ends.
        foreach (Vector2 point in strip)
        {
            double along = Dot(point - segment.Start, direction);
            min = Math.Min(min, along);
            max = Math.Max(max, along);
        }
        double pitch = plan.PieceWidth + input.JointWidth;
        double phase = RingPhase(input, ring, pitch) - segment.StartDistance;
        phase = PositiveModulo(phase, pitch);
        // The range is padded by a tile on each side. With extent 0..1, width 0.2, pitch 0.2 and
        // phase 0, positions run from −1 to 5; cells outside the strip give pieces under 1e-8 of
        // area, which AddPieces drops.
        long first = (long)Math.Floor((min - phase - plan.PieceWidth) / pitch);
        long last = (long)Math.Ceiling((max - phase) / pitch);
        if (last - first > LayoutGenerator.MaxSegmentCount)
        {
            throw new LayoutLimitException(last - first);
        }
        for (long position = first; position <= last; position++)
        {
            double distance = phase + position * pitch;
            // The rectangle starts at the ring's inner offset and extends PieceDepth toward the
            // outer offset along the left normal.
            Vector2 corner = segment.Start + direction * distance + normal * inner;
            Vector2[] rectangle = new Vector2[]
            {
                corner,
                corner + direction * plan.PieceWidth,
                corner + direction * plan.PieceWidth + normal * plan.PieceDepth,
                corner + normal * plan.PieceDepth
            };
            AddPieces(input, result, rectangle, new List<Vector2[]> { strip }, calculator, PieceId(index, ring, position), ring, (int)position);
        }
    }

    /// <summary>
    /// Moves input.Origin by a whole number of pattern cells toward the road's local zero and
    /// returns a callback that adds those cell counts back into each piece's id, row and column.
    /// Pieces therefore keep the labels of the unshifted grid.
    /// </summary>
    private static Action<TilePiece> CreateLabeler(LayoutInput input)
    {
        double rotation = input.Rotation + ((input.Scheme == LayoutScheme.Herringbone45) ? 0.7853981633974483 : 0.0);
        Vector2 local = Geometry2.ToLocal(new Vector2(0.0, 0.0), input.Origin, rotation);
        bool isHerringbone = input.Scheme == LayoutScheme.Herringbone90 || input.Scheme == LayoutScheme.Herringbone45;
        bool isCustomPattern = input.Scheme == LayoutScheme.Custom && input.Pattern != null && input.Pattern.Width > 0 && input.Pattern.Height > 0;
        int runCount = ((input.Scheme == LayoutScheme.RunningHalf) ? 2 : ((input.Scheme == LayoutScheme.RunningThird) ? 3 : 1));
        // The cell is 4 padded heights square for herringbone, pattern width by height in padded
        // heights for custom patterns, and padded width by run count times padded height for plain
        // schemes.
        double cellWidth = (isHerringbone ? (4.0 * input.PaddedHeight()) : (isCustomPattern ? (input.Pattern.Width * input.PaddedHeight()) : input.PaddedWidth()));
        double cellHeight = (isHerringbone ? (4.0 * input.PaddedHeight()) : (isCustomPattern ? (input.Pattern.Height * input.PaddedHeight()) : (runCount * input.PaddedHeight())));
        double columns = Math.Floor(local.X / cellWidth);
        double rows = Math.Floor(local.Y / cellHeight);
        // Non-finite or very large cell counts are rejected before the cast to long.
        if (!IsFinite(columns) || !IsFinite(rows) || Math.Abs(columns) > 5.764607523034235E+17 || Math.Abs(rows) > 5.764607523034235E+17)
        {
            throw Fail("Vault origin is outside the supported size range.");
        }
        long columnIndex = (long)columns;
        long rowIndex = (long)rows;
        // The shift is in pattern cells, rotated back into plan coordinates, so the grid lines
        // stay where they were.
        Vector2 shift = Geometry2.RotateVector(new Vector2(columnIndex * cellWidth, rowIndex * cellHeight), Math.Cos(rotation), Math.Sin(rotation));
        input.Origin += shift;
        return (TilePiece piece) =>
        {
            long row;
            long column;
            string[] parts = piece.Id.Split(':');
            if (isHerringbone)
            {
                // For herringbone each cell row counts as 4 piece rows, and columns also move back
                // by the row count.
                row = piece.Row + 4L * rowIndex;
                column = piece.Column + columnIndex - rowIndex;
                piece.Id = parts[0] + ":" + row.ToString(CultureInfo.InvariantCulture) + ":" + column.ToString(CultureInfo.InvariantCulture);
            }
            else if (isCustomPattern)
            {
                row = piece.Row + rowIndex * input.Pattern.Height;
                column = piece.Column + columnIndex * input.Pattern.Width;
                piece.Id = StringTable.Text293() + (long.Parse(parts[1], CultureInfo.InvariantCulture) + rowIndex).ToString(CultureInfo.InvariantCulture) + ":" + (long.Parse(parts[2], CultureInfo.InvariantCulture) + columnIndex).ToString(CultureInfo.InvariantCulture) + ":" + parts[3];
            }
            else
            {
                row = piece.Row + rowIndex * runCount;
                column = piece.Column + columnIndex;
                piece.Id = row.ToString(CultureInfo.InvariantCulture) + ":" + column.ToString(CultureInfo.InvariantCulture);
            }
            // Values that do not fit in an int are wrapped modulo the number of material
            // sequences, or the fallback material count. For example row 3,000,000,000 with 4
            // sequences becomes 0.
            int rowModulus = ((input.MaterialSequences != null && input.MaterialSequences.Count > 0) ? input.MaterialSequences.Count : Math.Max(1, input.FallbackMaterials.Count));
            piece.Row = ((row >= int.MinValue && row <= int.MaxValue) ? (int)row : (int)((row % rowModulus + rowModulus) % rowModulus));
            int columnModulus = 1;
            if (input.MaterialSequences != null && input.MaterialSequences.Count > 0)
            {
                string[] sequence = input.MaterialSequences[(int)((row % input.MaterialSequences.Count + input.MaterialSequences.Count) % input.MaterialSequences.Count)];
                // The column modulus is the length of the sequence chosen by this row, with a
                // minimum of 1.
                columnModulus = Math.Max(1, (sequence != null) ? sequence.Length : 0);
            }
            piece.Column = ((column >= int.MinValue && column <= int.MaxValue) ? (int)column : (int)((column % columnModulus + columnModulus) % columnModulus));
        };
    }

    /// <summary>
    /// Gives the span, along a straight segment's direction from its start, that the four joint
    /// points of a ring cover.
    /// </summary>
    private static void StraightRange(LayoutPlan plan, int index, double inner, double outer, out double start, out double end)
    {
        Segment segment = plan.Segments[index];
        start = double.MaxValue;
        end = double.MinValue;
        double[] offsets = new double[2] { inner, outer };
        foreach (double offset in offsets)
        {
            bool[] ends = new bool[2] { false, true };
            foreach (bool atEnd in ends)
            {
                double along = Dot(JointPoint(plan, index, atEnd, offset) - segment.Start, segment.Direction);
                start = Math.Min(start, along);
                end = Math.Max(end, along);
            }
        }
    }

    /// <summary>
    /// Gives a ring's angular span on an arc, measured from StartAngle in the arc's own direction,
    /// so start is near 0 and end is near |Sweep|.
    /// </summary>
    private static void ArcRange(LayoutPlan plan, int index, double inner, double outer, out double start, out double end)
    {
        Segment segment = plan.Segments[index];
        start = double.MaxValue;
        end = double.MinValue;
        double[] offsets = new double[2] { inner, outer };
        foreach (double offset in offsets)
        {
            Vector2 first = JointPoint(plan, index, false, offset) - segment.Center;
            Vector2 last = JointPoint(plan, index, true, offset) - segment.Center;
            start = Math.Min(start, segment.ArcDirection * (NormalizeAngle(Math.Atan2(first.Y, first.X), segment.StartAngle) - segment.StartAngle));
            end = Math.Max(end, segment.ArcDirection * (NormalizeAngle(Math.Atan2(last.Y, last.X), segment.StartAngle + segment.Sweep) - segment.StartAngle));
        }
    }

    /// <summary>
    /// Packs one ring of an arc: cells of equal angle around the centre, each with a rectangle at
    /// mid-radius facing the tangent. The rectangle is clipped to a wedge narrowed by half a joint
    /// on each side and then to the strip.
    /// </summary>
    private static void PackArc(LayoutInput input, LayoutPlan plan, Segment segment, int index, int ring, double inner, double outer, Vector2[] strip, ILayoutCalculator calculator, LayoutResult result, ref double overlap)
    {
        double radiusAtInner = segment.Radius - segment.ArcDirection * inner;
        double radiusAtOuter = segment.Radius - segment.ArcDirection * outer;
        double minRadius = Math.Min(radiusAtInner, radiusAtOuter);
        double maxRadius = Math.Max(radiusAtInner, radiusAtOuter);
        double midRadius = (minRadius + maxRadius) / 2.0;
        ArcPitch(input, plan, minRadius, maxRadius, out var angleStep, out var jointAngle, out var crownDepth);
        // Only the largest crown depth across arcs is kept, for the warning in GeneratePaving.
        overlap = Math.Max(overlap, crownDepth);
        double arcPitch = angleStep * segment.Radius;
        // The ring phase is a length along the road. It is taken modulo the pitch along the centre
        // line and turned into an angle by dividing by the radius.
        double phase = PositiveModulo(RingPhase(input, ring, plan.PieceWidth + input.JointWidth) - segment.StartDistance, arcPitch) / segment.Radius;
        ArcRange(plan, index, inner, outer, out var startAngle, out var endAngle);
        // One cell of padding on each side covers partial tiles at the ends.
        long first = (long)Math.Floor((startAngle - phase) / angleStep) - 1;
        long last = (long)Math.Ceiling((endAngle - phase) / angleStep) + 1;
        if (last - first > LayoutGenerator.MaxSegmentCount)
        {
            throw new LayoutLimitException(last - first);
        }
        for (long position = first; position <= last; position++)
        {
            double cellStart = phase + position * angleStep;
            double middle = cellStart + angleStep / 2.0;
            // Half a joint angle is cut from each side of the cell, and the result is limited to
            // the ring's span.
            double clipStart = Math.Max(cellStart + jointAngle / 2.0, startAngle);
            double clipEnd = Math.Min(cellStart + angleStep - jointAngle / 2.0, endAngle);
            if (!(clipEnd - clipStart < 1E-12))
            {
                double angle = segment.StartAngle + segment.ArcDirection * middle;
                Vector2 radial = new Vector2(Math.Cos(angle), Math.Sin(angle));
                Vector2 tangent = Perpendicular(radial) * segment.ArcDirection;
                Vector2 center = segment.Center + radial * midRadius;
                Vector2[] tile = new Vector2[4]
                {
                    center - tangent * (plan.PieceWidth / 2.0) - radial * (plan.PieceDepth / 2.0),
                    center + tangent * (plan.PieceWidth / 2.0) - radial * (plan.PieceDepth / 2.0),
                    center + tangent * (plan.PieceWidth / 2.0) + radial * (plan.PieceDepth / 2.0),
                    center - tangent * (plan.PieceWidth / 2.0) + radial * (plan.PieceDepth / 2.0)
                };
                double wedgeStart = segment.StartAngle + segment.ArcDirection * clipStart;
                double wedgeEnd = segment.StartAngle + segment.ArcDirection * clipEnd;
                // The wedge's reach is twice the outer radius plus the tile size, so the triangle
                // covers the whole rectangle.
                double reach = (maxRadius + plan.PieceWidth + plan.PieceDepth) * 2.0;
                Vector2[] wedge = new Vector2[3]
                {
                    segment.Center,
                    segment.Center + new Vector2(Math.Cos(wedgeStart), Math.Sin(wedgeStart)) * reach,
                    segment.Center + new Vector2(Math.Cos(wedgeEnd), Math.Sin(wedgeEnd)) * reach
                };
                // The wedge is clipped to the strip first; each resulting part then clips the
                // tile.
                foreach (List<Vector2> clipped in calculator.CalculateLayout(wedge, new List<Vector2[]> { strip }))
                {
                    AddPieces(input, result, tile, new List<Vector2[]> { clipped.ToArray() }, calculator, PieceId(index, ring, position), ring, (int)position);
                }
            }
        }
    }

    /// <summary>
    /// Clips a tile against the clip polygons and adds one TilePiece per part with at least 1e-8 of
    /// area. Extra parts get ":1", ":2" and so on after the id.
    /// </summary>
    private static void AddPieces(LayoutInput input, LayoutResult result, Vector2[] tile, List<Vector2[]> clip, ILayoutCalculator calculator, string id, int row, int column)
    {
        double fullArea = input.TileWidth * input.TileHeight;
        int part = 0;
        foreach (List<Vector2> polygon in calculator.CalculateLayout(tile, clip))
        {
            double area = Geometry2.Area(polygon);
            if (!(area < 1E-08))
            {
                // A piece counts as clipped when it falls short of the full tile area by more than
                // max(1e-7, 0.01%). For a 0.2 × 0.1 tile that is below 0.019998.
                bool clipped = area < fullArea - Math.Max(1E-07, fullArea * 0.0001);
                result.Pieces.Add(new TilePiece
                {
                    Id = id + ((part == 0) ? "" : (":" + part.ToString(CultureInfo.InvariantCulture))),
                    Polygon = polygon.ToArray(),
                    Area = area,
                    IsClipped = clipped,
                    Row = row,
                    Column = column,
                    IsSliver = (clipped && (area < fullArea / 3.0 - 1E-09 || Geometry2.MinInteriorAngle(polygon.ToArray()) < 44.999999999))
                });
                part++;
                if (result.Pieces.Count > LayoutGenerator.MaxSegmentCount)
                {
                    throw new LayoutLimitException(result.Pieces.Count);
                }
            }
        }
    }

    /// <summary>
    /// Computes the angular pitch from the outer radius and the joint angle from the inner radius,
    /// and rejects joints wider than the pitch or crown depths beyond the limit.
    /// </summary>
    private static void ArcPitch(LayoutInput input, LayoutPlan plan, double innerRadius, double outerRadius, out double angleStep, out double jointAngle, out double crownDepth)
    {
        angleStep = 2.0 * Math.Atan((plan.PieceWidth + input.JointWidth) / (2.0 * outerRadius));
        jointAngle = 2.0 * Math.Asin(Math.Min(1.0, input.JointWidth / (2.0 * innerRadius)));
        if (jointAngle >= angleStep - 1E-12)
        {
            throw Fail("Vault spacing is larger than the vault chord geometry.");
        }
        // Crown depth is depth·(width + joint)/outerRadius. Width 0.2, joint 0.005, radius 5 and
        // depth 0.1 give 0.0041.
        crownDepth = 2.0 * plan.PieceDepth * Math.Tan(angleStep / 2.0);
        // The limit is max(3·joint, min(0.02, depth/10)), which is 0.015 for the example above.
        double allowed = Math.Max(input.JointWidth * 3.0, Math.Min(0.02, plan.PieceDepth * 0.1));
        if (crownDepth > allowed + 1E-07)
        {
            throw Fail("Vault crown depth " + (crownDepth * 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + " mm is outside the allowed " + (allowed * 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + " mm.");
        }
    }

    /// <summary>
    /// Throws if any two non-adjacent edges of the given closed paths intersect. Edges are sorted
    /// by their minimum X so each one is tested only against edges whose X ranges can overlap.
    /// </summary>
    private static void CheckSelfIntersection(List<Vector2[]> paths)
    {
        List<(Vector2, Vector2, int, int, int)> edges = new List<(Vector2, Vector2, int, int, int)>();
        for (int i = 0; i < paths.Count; i++)
        {
            for (int j = 0; j < paths[i].Length; j++)
            {
                Vector2 start = paths[i][j];
                Vector2 end = paths[i][(j + 1) % paths[i].Length];
                if (!((end - start).Length < 1E-07))
                {
                    edges.Add((start, end, i, j, paths[i].Length));
                }
            }
        }
        // Sorting by minimum X lets the inner loop stop at the first edge that starts to the right
        // of this edge's maximum X.
        edges.Sort(((Vector2, Vector2, int, int, int) first, (Vector2, Vector2, int, int, int) second) => Math.Min(first.Item1.X, first.Item2.X).CompareTo(Math.Min(second.Item1.X, second.Item2.X)));
        for (int k = 0; k < edges.Count; k++)
        {
            (Vector2, Vector2, int, int, int) edge = edges[k];
            double maxX = Math.Max(edge.Item1.X, edge.Item2.X);
            for (int m = k + 1; m < edges.Count && Math.Min(edges[m].Item1.X, edges[m].Item2.X) <= maxX + 1E-07; m++)
            {
                (Vector2, Vector2, int, int, int) other = edges[m];
                // Edges next to each other in the same path, including the wrap from last to
                // first, share a vertex and are skipped.
                if (edge.Item3 != other.Item3 || (Math.Abs(edge.Item4 - other.Item4) != 1 && Math.Abs(edge.Item4 - other.Item4) != edge.Item5 - 1))
                {
                    // A cheap Y-range check runs before the exact segment test.
                    if (!(Math.Max(edge.Item1.Y, edge.Item2.Y) < Math.Min(other.Item1.Y, other.Item2.Y) - 1E-07) && !(Math.Max(other.Item1.Y, other.Item2.Y) < Math.Min(edge.Item1.Y, edge.Item2.Y) - 1E-07) && Geometry2.SegmentsIntersect(edge.Item1, edge.Item2, other.Item1, other.Item2))
                    {
                        throw Fail("Mold road profile self-intersects.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Appends the points where a line meets a circle, one when tangent. The direction must be a
    /// unit vector for the discriminant to hold.
    /// </summary>
    private static void IntersectLineCircle(Vector2 linePoint, Vector2 lineDirection, Vector2 center, double radius, List<Vector2> results)
    {
        Vector2 offset = linePoint - center;
        double projection = Dot(offset, lineDirection);
        double discriminant = projection * projection - Dot(offset, offset) + radius * radius;
        if (!(discriminant < -1E-07))
        {
            double root = Math.Sqrt(Math.Max(0.0, discriminant));
            results.Add(linePoint + lineDirection * (0.0 - projection + root));
            if (root > 1E-07)
            {
                results.Add(linePoint + lineDirection * (0.0 - projection - root));
            }
        }
    }

    /// <summary>
    /// Appends the points where two circles meet. Concentric, separate and nested circles add
    /// nothing.
    /// </summary>
    private static void IntersectCircles(Vector2 firstCenter, double firstRadius, Vector2 secondCenter, double secondRadius, List<Vector2> results)
    {
        Vector2 between = secondCenter - firstCenter;
        double distance = between.Length;
        if (!(distance < 1E-07) && !(distance > firstRadius + secondRadius + 1E-07) && !(distance < Math.Abs(firstRadius - secondRadius) - 1E-07))
        {
            double along = (firstRadius * firstRadius - secondRadius * secondRadius + distance * distance) / (2.0 * distance);
            double height = Math.Sqrt(Math.Max(0.0, firstRadius * firstRadius - along * along));
            Vector2 unit = between * (1.0 / distance);
            Vector2 foot = firstCenter + unit * along;
            results.Add(foot + Perpendicular(unit) * height);
            if (height > 1E-07)
            {
                results.Add(foot - Perpendicular(unit) * height);
            }
        }
    }

    /// <summary>
    /// Offset of the first tile edge for a ring. Running bonds shift each ring by a fraction of the
    /// pitch; RunningThird with pitch 0.3 gives 0, 0.1, 0.2, 0 for rings 0 to 3.
    /// </summary>
    private static double RingPhase(LayoutInput input, int ring, double pitch)
    {
        int runs = ((input.Scheme == LayoutScheme.RunningHalf) ? 2 : ((input.Scheme == LayoutScheme.RunningThird) ? 3 : 1));
        return PositiveModulo(input.Settings.StartOffset, pitch) + pitch * (ring % runs) / runs;
    }

    /// <summary>
    /// The id holds segment, ring and position, each preceded by a colon.
    /// </summary>
    private static string PieceId(int index, int ring, long position)
    {
        return ":" + index.ToString(CultureInfo.InvariantCulture) + ":" + ring.ToString(CultureInfo.InvariantCulture) + ":" + position.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts points to a Clipper path and reverses it if its signed area is negative, so every
    /// strip goes into the union with the same orientation.
    /// </summary>
    private static PathD ToCluster(IEnumerable<Vector2> points)
    {
        PathD cluster = new PathD();
        foreach (Vector2 point in points)
        {
            cluster.Add(new PointD(point.X, point.Y));
        }
        if (Clipper.Area(cluster) < 0.0)
        {
            cluster.Reverse();
        }
        return cluster;
    }

    /// <summary>
    /// Adds whole turns to angle so it lies within π of reference. For example −3.0 against 3.0
    /// gives −3.0 + 2π ≈ 3.283.
    /// </summary>
    private static double NormalizeAngle(double angle, double reference)
    {
        return angle + Math.Round((reference - angle) / 6.283185307179586) * 6.283185307179586;
    }

    /// <summary>
    /// Result lies in [0, modulus) even for negative values; −0.05 modulo 0.3 gives 0.25.
    /// </summary>
    private static double PositiveModulo(double value, double modulus)
    {
        return (value % modulus + modulus) % modulus;
    }

    private static double Dot(Vector2 first, Vector2 second)
    {
        return first.X * second.X + first.Y * second.Y;
    }

    private static double Cross(Vector2 first, Vector2 second)
    {
        return first.X * second.Y - first.Y * second.X;
    }

    private static Vector2 Perpendicular(Vector2 vector)
    {
        return new Vector2(0.0 - vector.Y, vector.X);
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Rounds up and clamps at zero; non-finite values and values at or above the long range give
    /// long.MaxValue.
    /// </summary>
    private static long ToCount(double value)
    {
        if (IsFinite(value) && !(value >= 9.223372036854776E+18))
        {
            return (long)Math.Max(0.0, Math.Ceiling(value));
        }
        return long.MaxValue;
    }

    private static ArgumentException Fail(string message)
    {
        return new ArgumentException(message);
    }

    /// <summary>
    /// One road segment in plan coordinates. A zero sweep marks a straight line; otherwise it is an
    /// arc around Center, counterclockwise for positive sweep. Positive offsets lie to the left of
    /// the travel direction in both cases.
    /// </summary>
    private sealed class Segment
    {
        public Vector2 Start;

        public Vector2 End;

        public Vector2 Center;

        /// <summary>
        /// Unit vector from start to end along the chord.
        /// </summary>
        public Vector2 Direction;

        public double Radius;

        /// <summary>
        /// Signed arc angle in radians; its sign gives ArcDirection.
        /// </summary>
        public double Sweep;

        /// <summary>
        /// Angle of Start as seen from Center.
        /// </summary>
        public double StartAngle;

        /// <summary>
        /// Chord length for lines, arc length for arcs.
        /// </summary>
        public double Length;

        /// <summary>
        /// Distance along the road before this segment, used to keep tile phase continuous across
        /// segments.
        /// </summary>
        public double StartDistance;

        public bool IsArc => Sweep != 0.0;

        public int ArcDirection => Math.Sign(Sweep);

        /// <summary>
        /// For arcs, the tangent is the radial direction turned a quarter turn in the arc's
        /// direction.
        /// </summary>
        public Vector2 TangentAt(bool atEnd)
        {
            if (!IsArc)
            {
                return Direction;
            }
            double angle = StartAngle + (atEnd ? Sweep : 0.0);
            return new Vector2(-Math.Sin(angle) * ArcDirection, Math.Cos(angle) * ArcDirection);
        }

        /// <summary>
        /// Point at a segment end moved sideways by offset. Lines use the left normal; arcs change
        /// the radius by −ArcDirection·offset, which also points left of travel.
        /// </summary>
        public Vector2 PointAt(bool atEnd, double offset)
        {
            if (!IsArc)
            {
                return (atEnd ? End : Start) + Perpendicular(Direction) * offset;
            }
            double angle = StartAngle + (atEnd ? Sweep : 0.0);
            double radius = Radius - ArcDirection * offset;
            return Center + new Vector2(Math.Cos(angle), Math.Sin(angle)) * radius;
        }
    }

    /// <summary>
    /// Shared result of CreatePlan that the outline, strip and packing methods read.
    /// </summary>
    private sealed class LayoutPlan
    {
        /// <summary>
        /// The road's first vertex; plan geometry is relative to it.
        /// </summary>
        public Vector2 Translation;

        public bool IsClosed;

        /// <summary>
        /// Lateral limits of the band relative to the road; EndCoord − StartCoord is the band
        /// width.
        /// </summary>
        public double StartCoord;

        public double EndCoord;

        /// <summary>
        /// Tile size across the road; PieceWidth is the size along it. They are swapped for odd
        /// quarter turns in ring mode.
        /// </summary>
        public double PieceDepth;

        public double PieceWidth;

        public double TotalLength;

        public List<Segment> Segments = new List<Segment>();
    }
}
