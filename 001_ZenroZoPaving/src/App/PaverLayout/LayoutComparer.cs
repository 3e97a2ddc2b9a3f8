/*
 * Decides whether two layout inputs would produce the same computation by comparing, with exact
 * equality, the placement fields, the custom pattern when the scheme is Custom, and, unless the
 * mode is None, the linear settings and border vertex by vertex. Fields it never reads, such as
 * areas or materials, do not affect the result.
 */
using ZenroZo.Paving.Core.Layout;

namespace App.PaverLayout {
	/// <summary>
	/// تطابق ورودی‌های محاسبه.
	/// </summary>
	public static class LayoutComparer {

		/// <summary>True اگر دو ورودی برای یک محاسبه یکسان باشند.</summary>
		public static bool LayoutsEqual(LayoutInput first, LayoutInput second) {
			// != on doubles is exact: 0.1+0.2 differs from 0.3, and a NaN field makes even an
			// input compared with itself unequal.
			if (first.Mode != second.Mode
			 || first.Scheme != second.Scheme
			 || first.Rotation != second.Rotation
			 || first.TileWidth != second.TileWidth
			 || first.TileHeight != second.TileHeight
			 || first.JointWidth != second.JointWidth
			 || first.Origin.X != second.Origin.X
			 || first.Origin.Y != second.Origin.Y) {
				return false;
			}
			if (first.Scheme == LayoutScheme.Custom && !PatternsEqual(first.Pattern, second.Pattern)) {
				return false;
			}
			// Modes already match here, so both sides ignore their settings.
			if (first.Mode == PanelMode.None) {
				return true;
			}
			TileSettings left = first.Settings;
			TileSettings right = second.Settings;
			// A null Settings on either side means unequal, even when both are null.
			if (left == null || right == null
			 || left.Side != right.Side
			 || left.BandWidth != right.BandWidth
			 || left.RowCount != right.RowCount
			 || left.StartOffset != right.StartOffset
			 || left.IsReversed != right.IsReversed) {
				return false;
			}
			if (left.Border == null || right.Border == null
			 || left.Border.IsClosed != right.Border.IsClosed
			 || left.Border.Points.Count != right.Border.Points.Count) {
				return false;
			}
			// Border point counts already match. BulgeAt treats a missing bulge as 0, so bulge
			// lists [] and [0,0] compare equal.
			for (int i = 0; i < left.Border.Points.Count; i++) {
				if (left.Border.Points[i].X != right.Border.Points[i].X
				 || left.Border.Points[i].Y != right.Border.Points[i].Y
				 || BulgeAt(left.Border, i) != BulgeAt(right.Border, i)) {
					return false;
				}
			}
			return true;
		}

		private static double BulgeAt(Polyline2 polyline, int index) {
			return index < polyline.Bulges.Count ? polyline.Bulges[index] : 0;
		}

		private static bool PatternsEqual(TilePattern first, TilePattern second) {

			// Two null patterns are equal; one null pattern is not.
			if (first == null || second == null) {
				return first == second;
			}
			if (first.Width != second.Width || first.Height != second.Height || first.Cells.Count != second.Cells.Count) {
				return false;
			}
			// Cells are compared by position, so the same cells in a different order count as
			// different.
			for (int i = 0; i < first.Cells.Count; i++) {
				if (first.Cells[i].OffsetX != second.Cells[i].OffsetX
				 || first.Cells[i].OffsetY != second.Cells[i].OffsetY
				 || first.Cells[i].Rotated != second.Cells[i].Rotated) {
					return false;
				}
			}
			return true;
		}

	}

}
