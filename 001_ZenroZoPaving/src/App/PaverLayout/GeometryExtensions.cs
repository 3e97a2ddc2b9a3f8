/*
 * Provides 2D geometry for paving outlines. Outlines are lists of vertex loops, closed implicitly
 * because the last vertex joins the first through a modulo index. The helpers convert points
 * between world and rotated local frames, measure area and angles, and test point containment by
 * even-odd ray casting. They also test segment contact with a tolerant rule and loop
 * self-intersection with a strict rule, clean up duplicate vertices, and turn bulge edges into arc
 * points. PolygonContainment applies the same even-odd rule but caches the sorted edge crossings
 * for each y value, so many queries on one row stay cheap.
 */
using System;
using System.Collections.Generic;

namespace App.PaverLayout {
	/// <summary>هندسهٔ دوبعدی مشترک.</summary>
	public static class Geometry2 {
		/// <summary>
		/// Absolute tolerance in coordinate units. It is used for collinearity, duplicate-vertex,
		/// zero-length and bounding-box slack tests, so it only suits coordinates well above 1e-9
		/// in scale.
		/// </summary>
		public const double Epsilon = 1e-9;
		/// <summary>
		/// Rotates counterclockwise by the angle whose cosine and sine are passed in, so callers
		/// compute the trigonometry once per transform.
		/// </summary>
		public static Vector2 RotateVector(Vector2 v, double cos, double sin) { return new Vector2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos); }
		/// <summary>
		/// Translates, then rotates by -angle; FromLocal does the reverse, rotating by +angle and
		/// then translating. Example: point (1,1), origin (1,0), angle π/2 gives (0,1), which
		/// rotates to (1,0); FromLocal((1,0), (1,0), π/2) returns (1,1).
		/// </summary>
		public static Vector2 ToLocal(Vector2 point, Vector2 origin, double angle) { double cos = Math.Cos(-angle), sin = Math.Sin(-angle); return RotateVector(new Vector2(point.X - origin.X, point.Y - origin.Y), cos, sin); }
		public static Vector2 FromLocal(Vector2 point, Vector2 origin, double angle) { double cos = Math.Cos(angle), sin = Math.Sin(angle); Vector2 rotated = RotateVector(point, cos, sin); return new Vector2(rotated.X + origin.X, rotated.Y + origin.Y); }
		/// <summary>
		/// Shoelace sum, positive for counterclockwise order with y up. Unit square
		/// (0,0),(1,0),(1,1),(0,1): the terms are 0,1,1,0, giving 2/2 = 1. An empty list gives 0.
		/// </summary>
		public static double SignedArea(IList<Vector2> points) { double sum = 0; for (int i = 0, n = points.Count; i < n; i++) { Vector2 p1 = points[i], p2 = points[(i + 1) % n]; sum += p1.X * p2.Y - p2.X * p1.Y; } return sum / 2; }
		public static double Area(IList<Vector2> points) { return Math.Abs(SignedArea(points)); }
		/// <summary>
		/// Casts a ray toward +x and flips on every edge crossed in every loop, so a hole loop
		/// inside an outer loop cancels out and loop orientation does not matter.
		/// </summary>
		public static bool ContainsPoint(Vector2 point, List<Vector2[]> loops) {
			bool inside = false;
			foreach (Vector2[] loop in loops)
				for (int i = 0, n = loop.Length; i < n; i++) {
					Vector2 p1 = loop[i], p2 = loop[(i + 1) % n];
					// The half-open test (y above vs not above) counts a vertex on the ray once
					// and never picks a horizontal edge, so the division is never by zero. Points
					// exactly on an edge may land either way.
					if ((p1.Y > point.Y) != (p2.Y > point.Y) && p1.X + (point.Y - p1.Y) / (p2.Y - p1.Y) * (p2.X - p1.X) > point.X) { inside = !inside; }
				}
			return inside;
		}
		// تماس و هم‌خطی هم تقاطع حساب می‌شود.
		public static bool SegmentsIntersect(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4) {
			// Signs of d1/d2 say on which side of line p3-p4 the points p1 and p2 lie; d3/d4 do
			// the same for p3 and p4 against p1-p2.
			double d1 = Cross(p3, p4, p1), d2 = Cross(p3, p4, p2);
			double d3 = Cross(p1, p2, p3), d4 = Cross(p1, p2, p4);
			// A proper crossing needs strictly opposite signs on both lines.
			if (((d1 > 0) && (d2 < 0)) || ((d1 < 0) && (d2 > 0))) {
				if (((d3 > 0) && (d4 < 0)) || ((d3 < 0) && (d4 > 0))) { return true; }
			}
			// A near-zero cross product together with the point lying in the other segment's box
			// means an endpoint sits on that segment, so touching and collinear overlap return
			// true.
			if (Math.Abs(d1) < Epsilon && InBox(p3, p4, p1)) { return true; }
			if (Math.Abs(d2) < Epsilon && InBox(p3, p4, p2)) { return true; }
			if (Math.Abs(d3) < Epsilon && InBox(p1, p2, p3)) { return true; }
			if (Math.Abs(d4) < Epsilon && InBox(p1, p2, p4)) { return true; }
			return false;
		}
		/// <summary>
		/// Z component of (p1-origin)×(p2-origin). It is positive when p2 lies left of the ray from
		/// origin through p1.
		/// </summary>
		private static double Cross(Vector2 origin, Vector2 p1, Vector2 p2) { return (p1.X - origin.X) * (p2.Y - origin.Y) - (p1.Y - origin.Y) * (p2.X - origin.X); }
		private static bool InBox(Vector2 s1, Vector2 s2, Vector2 p) { return Math.Min(s1.X, s2.X) - Epsilon <= p.X && p.X <= Math.Max(s1.X, s2.X) + Epsilon && Math.Min(s1.Y, s2.Y) - Epsilon <= p.Y && p.Y <= Math.Max(s1.Y, s2.Y) + Epsilon; }
		/// <summary>
		/// Rejects by bounding box first, then accepts if either endpoint is inside, which also
		/// covers a segment lying wholly inside. Only then does it test the four rectangle edges.
		/// </summary>
		public static bool SegmentIntersectsRect(Vector2 p1, Vector2 p2, double minX, double minY, double maxX, double maxY) {
			if (Math.Max(p1.X, p2.X) < minX - Epsilon || Math.Min(p1.X, p2.X) > maxX + Epsilon || Math.Max(p1.Y, p2.Y) < minY - Epsilon || Math.Min(p1.Y, p2.Y) > maxY + Epsilon) {
				return false;
			}
			if (p1.X >= minX && p1.X <= maxX && p1.Y >= minY && p1.Y <= maxY) { return true; }
			if (p2.X >= minX && p2.X <= maxX && p2.Y >= minY && p2.Y <= maxY) { return true; }
			// Each edge Intersecting Segment; any edge crossing/tangency/collinear overlap marks interference
			Vector2 c1 = new Vector2(minX, minY), c2 = new Vector2(maxX, minY), c3 = new Vector2(maxX, maxY), c4 = new Vector2(minX, maxY);
			return SegmentsIntersect(p1, p2, c1, c2) || SegmentsIntersect(p1, p2, c2, c3) || SegmentsIntersect(p1, p2, c3, c4) || SegmentsIntersect(p1, p2, c4, c1);
		}

		// رئوس تکراری پشت‌سرهم و رأس پایانی برابر با رأس اول حذف می‌شوند.
		public static Vector2[] RemoveDuplicates(IList<Vector2> points) {
			List<Vector2> result = new List<Vector2>(points.Count);
			foreach (Vector2 p in points) {
				if (result.Count > 0) {
					Vector2 last = result[result.Count - 1];
					if (Math.Abs(last.X - p.X) < Epsilon && Math.Abs(last.Y - p.Y) < Epsilon) {
						continue;
					}
				}
				result.Add(p);
			}
			// Strips trailing points equal to the head. Example: (0,0),(1,0),(1,0),(0,0) becomes
			// (0,0),(1,0). It stops at one point so the result is never emptied.
			while (result.Count > 1) {
				Vector2 head = result[0], tail = result[result.Count - 1];
				if (!(Math.Abs(head.X - tail.X) < Epsilon && Math.Abs(head.Y - tail.Y) < Epsilon)) {
					break;
				}
				result.RemoveAt(result.Count - 1);
			}
			return result.ToArray();
		}

		// یال‌ها در شبکه‌ای به اندازهٔ میانگین طول یال دسته می‌شوند و فقط جفت‌های هم‌خانه یک‌بار بررسی می‌شوند؛
		// یال‌های مجاور در یک حلقه نادیده گرفته می‌شوند.
		public static bool HasSelfIntersection(List<Vector2[]> loops) {
			List<(Vector2 Start, Vector2 End, int Loop, int Index)> edges = new List<(Vector2, Vector2, int, int)>();
			double totalLength = 0;
			for (int loop = 0; loop < loops.Count; loop++) {
				Vector2[] pts = loops[loop];
				for (int i = 0; i < pts.Length; i++) {
					Vector2 p1 = pts[i], p2 = pts[(i + 1) % pts.Length];
					edges.Add((p1, p2, loop, i));
					totalLength += Math.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y));
				}
			}
			if (edges.Count < 2) { return false; }
			// The cell is the mean edge length. The 0.01 floor keeps it positive when every edge
			// has zero length, so the divisions below stay defined. Example: a 4×4 square gives
			// 16/4 = 4.
			double cellSize = Math.Max(totalLength / edges.Count, 0.01);
			Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
			for (int e = 0; e < edges.Count; e++) {
				(Vector2 Start, Vector2 End, int Loop, int Index) edge = edges[e];
				// Each edge goes into every cell its bounding box covers, so two edges that meet
				// always share at least one cell.
				int minCellX = (int) Math.Floor(Math.Min(edge.Start.X, edge.End.X) / cellSize);
				int maxCellX = (int) Math.Floor(Math.Max(edge.Start.X, edge.End.X) / cellSize);
				int minCellY = (int) Math.Floor(Math.Min(edge.Start.Y, edge.End.Y) / cellSize);
				int maxCellY = (int) Math.Floor(Math.Max(edge.Start.Y, edge.End.Y) / cellSize);
				for (int cx = minCellX; cx <= maxCellX; cx++) {
					for (int cy = minCellY; cy <= maxCellY; cy++) {
						// cx fills the high 32 bits and cy, cast to uint, the low 32 bits, so
						// negative indices keep distinct keys.
						long key = ((long) cx << 32) ^ (uint) cy;
						if (!grid.TryGetValue(key, out List<int> bucket)) {
							grid[key] = bucket = new List<int>();
						}
						bucket.Add(e);
					}
				}
			}
			// A pair sharing several cells is tested once. The key packs the lower index high and
			// the higher index low.
			HashSet<long> tested = new HashSet<long>();
			foreach (List<int> cellEdges in grid.Values) {
				for (int i = 0; i < cellEdges.Count; i++) {
					for (int j = i + 1; j < cellEdges.Count; j++) {
						int lo = Math.Min(cellEdges[i], cellEdges[j]), hi = Math.Max(cellEdges[i], cellEdges[j]);
						if (!tested.Add(((long) lo << 32) | (uint) hi)) {
							continue;
						}
						(Vector2 Start, Vector2 End, int Loop, int Index) e1 = edges[lo], e2 = edges[hi];
						if (e1.Loop == e2.Loop) {
							int count = loops[e1.Loop].Length, diff = Math.Abs(e1.Index - e2.Index);
							// Neighbours in one loop always share a vertex. count-1 catches the
							// wrap pair, e.g. edges 0 and 3 of a square. In a triangle every pair
							// is skipped.
							if (diff == 1 || diff == count - 1) { continue; }
						}
						// The strict test lets non-adjacent edges touch at a point, including
						// edges of different loops, without reporting an intersection.
						if (SegmentsCrossStrictly(e1.Start, e1.End, e2.Start, e2.End)) {
							return true;
						}
					}
				}
			}
			return false;
		}

		// فقط برش واقعی یا هم‌پوشانی هم‌خط تقاطع است؛ لمس در یک نقطه تقاطع نیست.
		private static bool SegmentsCrossStrictly(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4) {
			double d1 = Cross(p3, p4, p1), d2 = Cross(p3, p4, p2);
			double d3 = Cross(p1, p2, p3), d4 = Cross(p1, p2, p4);
			if (d1 > Epsilon && d2 < -Epsilon || d1 < -Epsilon && d2 > Epsilon) {
				if (d3 > Epsilon && d4 < -Epsilon || d3 < -Epsilon && d4 > Epsilon) {
					return true;
				}
			}
			if (Math.Abs(d1) < Epsilon && Math.Abs(d2) < Epsilon && Math.Abs(d3) < Epsilon && Math.Abs(d4) < Epsilon) {
				double overlapMinX = Math.Max(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X));
				double overlapMaxX = Math.Min(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X));
				double overlapMinY = Math.Max(Math.Min(p1.Y, p2.Y), Math.Min(p3.Y, p4.Y));
				double overlapMaxY = Math.Min(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y));
				// Example: (0,0)-(2,0) with (1,0)-(3,0) overlaps over x 1..2, so true; (0,0)-(1,0)
				// with (1,0)-(2,0) overlaps over 0, so false.
				return overlapMaxX - overlapMinX > Epsilon || overlapMaxY - overlapMinY > Epsilon; // هم‌خطی با هم‌پوشانی؛ نه لمس نقطه‌ای
			}
			return false;
		}
		// کوچک‌ترین زاویهٔ رأس‌ها به درجه؛ رأسی که یال صفر دارد نادیده گرفته می‌شود.
		public static double MinInteriorAngle(Vector2[] points) {
			// Stays 180 when the array is empty or every vertex has a zero-length edge.
			double min = 180;
			for (int n = points.Length, i = 0; i < n; i++) {
				Vector2 prev = points[(i + n - 1) % n], cur = points[i], next = points[(i + 1) % n];
				Vector2 v1 = new Vector2(prev.X - cur.X, prev.Y - cur.Y), v2 = new Vector2(next.X - cur.X, next.Y - cur.Y);
				double len1 = Math.Sqrt(v1.X * v1.X + v1.Y * v1.Y), len2 = Math.Sqrt(v2.X * v2.X + v2.Y * v2.Y);
				if (len1 < Epsilon || len2 < Epsilon) { continue; }
				double cos = (v1.X * v2.X + v1.Y * v2.Y) / (len1 * len2);
				// Clamping keeps rounding past ±1 from making Acos return NaN.
				cos = Math.Max(-1, Math.Min(1, cos));
				// Acos yields the unsigned angle 0..180 between the two edges, so a 270° reflex
				// corner reports 90. A square returns 90.
				min = Math.Min(min, Math.Acos(cos) * 180 / Math.PI);
			}
			return min;
		}
		// یال‌های دارای bulge به نقاط کمان تبدیل می‌شوند.
		public static Vector2[] ExpandBulges(IList<Vector2> points, IList<double> bulges) {
			List<Vector2> result = new List<Vector2>();
			for (int n = points.Count, i = 0; i < n; i++) {
				result.Add(points[i]);
				if (Math.Abs(bulges[i]) > 1e-12) {
					result.AddRange(ArcPoints(points[i], points[(i + 1) % n], bulges[i]));
				}
			}
			return RemoveDuplicates(result);
		}
		public static List<Vector2> ArcPoints(Vector2 start, Vector2 end, double bulge, double tolerance = 0.005) {
			List<Vector2> result = new List<Vector2>();
			if (Math.Abs(bulge) < 1e-12) { return result; }
			// A bulge is tan(sweep/4), and its sign sets the direction; bulge 1 is a half circle
			// of π.
			double sweep = 4 * Math.Atan(bulge);
			double chord = Math.Sqrt((end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y));
			if (chord < Epsilon) { return result; }
			// For chord 2 and bulge 1: radius = 2/(2·sin(π/2)) = 1.
			double radius = chord / (2 * Math.Sin(Math.Abs(sweep) / 2));
			// The largest step whose sagitta r(1−cos(step/2)) stays within tolerance. For r=1 and
			// 0.005, step ≈ 0.2 rad, so ceil(π/0.2) gives 16 segments and 15 interior points. When
			// tolerance exceeds radius, the clamp gives step π.
			double step = 2 * Math.Acos(Math.Max(0, 1 - tolerance / radius));
			// The floor of 2 always emits a midpoint; the 1e-3 floor on step caps the point count.
			int segments = Math.Max(2, (int) Math.Ceiling(Math.Abs(sweep) / Math.Max(step, 1e-3)));
			Vector2 mid = new Vector2((start.X + end.X) / 2, (start.Y + end.Y) / 2);
			Vector2 normal = new Vector2(-(end.Y - start.Y) / chord, (end.X - start.X) / chord);
			// The centre moves along the chord's left normal by r·cos(sweep/2), signed by the
			// bulge. For a half circle the offset is 0 and the centre is the chord midpoint.
			double offset = radius * Math.Cos(sweep / 2) * Math.Sign(bulge);
			Vector2 center = new Vector2(mid.X + normal.X * offset, mid.Y + normal.Y * offset);
			double startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
			// i runs 1..segments-1, so both endpoints are left out; the caller already holds them.
			for (int i = 1; i < segments; i++) {
				double angle = startAngle + sweep * i / segments;
				result.Add(new Vector2(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle)));
			}
			return result;
		}
	}
	/// <summary>Point-in-polygon test with the edge crossings of each y value cached, sorted and counted by binary search; same even-odd rule as Geometry2.ContainsPoint.</summary>
	public sealed class PolygonContainment {
		/// <summary>
		/// Held by reference and never re-read for a cached y, so changing the loops after
		/// construction leaves stale crossings.
		/// </summary>
		private readonly List<Vector2[]> loops;
		private readonly Dictionary<long, double[]> cache = new Dictionary<long, double[]>();
		public PolygonContainment(List<Vector2[]> loops) { this.loops = loops; }
		public bool IsInside(Vector2 point) {
			// Keyed on the exact bit pattern of y, so only identical y values share an entry.
			// Entries are never removed.
			long key = BitConverter.DoubleToInt64Bits(point.Y);
			if (!cache.TryGetValue(key, out double[] crossings)) {
				List<double> xs = new List<double>();
				foreach (Vector2[] loop in loops)
					for (int i = 0, n = loop.Length; i < n; i++) {
						Vector2 p1 = loop[i], p2 = loop[(i + 1) % n];
						if ((p1.Y > point.Y) != (p2.Y > point.Y)) {
							xs.Add(p1.X + (point.Y - p1.Y) / (p2.Y - p1.Y) * (p2.X - p1.X));
						}
					}
				crossings = xs.ToArray();
				Array.Sort(crossings);
				cache[key] = crossings;
			}
			int low = 0, high = crossings.Length;
			while (low < high) {
				int mid = (low + high) / 2;
				if (crossings[mid] > point.X) { high = mid; } else { low = mid + 1; }
			}
			// low is the first crossing greater than x, so the crossings to its right are counted
			// like ContainsPoint's strict test. Example: [1,3,5,7] with x=4 leaves 2 (outside);
			// with x=2 it leaves 3 (inside).
			return ((crossings.Length - low) & 1) == 1;
		}
	}
}
