/*
 * Turns a user pick into an axis-aligned rectangle in world X/Y. The pick is either two window
 * corners or the combined extents of the selected entities. Both paths end in Make, which orders
 * the corners and widens the box by a margin. Failures come back as a PickedArea with Ok false and
 * Error set, not as exceptions.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace ZenroZo.Geo
{
    internal sealed class PickedArea
    {
        /// <summary>
        /// Only true when built by Make; error results leave it false and all bounds at zero.
        /// </summary>
        public bool Ok;
        public double MinX;
        public double MinY;
        public double MaxX;
        public double MaxY;
        public string Error;
    }

    // Выбор рабочей области как габаритного прямоугольника: окно двумя углами или габарит выбранных объектов.
    internal static class AreaPicker
    {
        public static PickedArea ByWindow(Editor ed)
        {
            PromptPointResult first = ed.GetPoint("\nПервый угол области: ");
            if (first.Status != PromptStatus.OK)
            {
                return new PickedArea { Error = "Область не указана." };
            }
            PromptPointResult second = ed.GetCorner("\nВторой угол области: ", first.Value);
            if (second.Status != PromptStatus.OK)
            {
                return new PickedArea { Error = "Область не указана." };
            }
            // Picked points come back in the current UCS, so both are moved to world coordinates
            // before they are ordered; the window gets no margin.
            return Make(first.Value.TransformBy(ed.CurrentUserCoordinateSystem), second.Value.TransformBy(ed.CurrentUserCoordinateSystem), 0.0);
        }

        public static PickedArea BySelection(Editor ed, Transaction tr, double margin)
        {
            PromptSelectionResult sel = ed.GetSelection();
            if (sel.Status != PromptStatus.OK)
            {
                return new PickedArea { Error = "Объекты не выбраны." };
            }
            // Tracks whether any entity has given extents yet; the first one seeds the bounds, so
            // the zero initial values never take part in the min/max.
            bool first = false;
            double minX = 0, minY = 0, maxX = 0, maxY = 0;
            foreach (SelectedObject so in sel.Value)
            {
                Entity ent = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Entity;
                if (ent == null)
                {
                    continue;
                }
                Extents3d ext;
                try
                {
                    // Entities whose extents cannot be computed throw here and are skipped instead
                    // of aborting the whole selection.
                    ext = ent.GeometricExtents;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    continue;
                }
                if (!first)
                {
                    minX = ext.MinPoint.X; minY = ext.MinPoint.Y;
                    maxX = ext.MaxPoint.X; maxY = ext.MaxPoint.Y;
                    first = true;
                    continue;
                }
                if (ext.MinPoint.X < minX) { minX = ext.MinPoint.X; }
                if (ext.MinPoint.Y < minY) { minY = ext.MinPoint.Y; }
                if (ext.MaxPoint.X > maxX) { maxX = ext.MaxPoint.X; }
                if (ext.MaxPoint.Y > maxY) { maxY = ext.MaxPoint.Y; }
            }
            if (!first)
            {
                return new PickedArea { Error = "У выбранных объектов нет габарита." };
            }
            // Z is dropped; only the X/Y box of the combined extents is kept.
            return Make(new Point3d(minX, minY, 0.0), new Point3d(maxX, maxY, 0.0), margin);
        }

        /// <summary>
        /// Orders the corners and pads every side: a=(10,5), b=(2,8), margin 1 gives X 1..11 and Y
        /// 4..9.
        /// </summary>
        private static PickedArea Make(Point3d a, Point3d b, double margin)
        {
            return new PickedArea
            {
                Ok = true,
                MinX = System.Math.Min(a.X, b.X) - margin,
                MinY = System.Math.Min(a.Y, b.Y) - margin,
                MaxX = System.Math.Max(a.X, b.X) + margin,
                MaxY = System.Math.Max(a.Y, b.Y) + margin
            };
        }
    }
}
