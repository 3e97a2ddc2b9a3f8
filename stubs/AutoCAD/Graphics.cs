// Stand-in of AutoCAD's Autodesk.AutoCAD.GraphicsInterface (acdbmgd / acmgd): drawables, transient graphics,
// and of the grip overrules in Autodesk.AutoCAD.DatabaseServices. Nothing is drawn on a screen here:
// transients are only kept in a list; the overrules are called by the host's built-in grip move.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract partial class Drawable : RXObject { }

    public abstract partial class WorldGeometry
    {
        public abstract bool WorldLine(Point3d start, Point3d end);
        public abstract bool Draw(Drawable drawable);
        public abstract bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker);
    }

    public abstract partial class WorldDraw
    {
        public abstract WorldGeometry Geometry { get; }
    }

    public enum TransientDrawingMode { DirectShortTerm = 0, DirectTopmost = 1, Main = 2, Sprite = 3, Highlight = 4, Contrast = 5 }

    public partial class TransientManager
    {
        private static readonly TransientManager Current = new TransientManager();
        private readonly List<Drawable> _shown = new List<Drawable>();
        public static TransientManager CurrentTransientManager => Current;

        /// <summary>
        /// Only keeps the drawable in a list and returns true. The mode, sub-drawing mode and
        /// viewport numbers are ignored, and nothing is displayed, unlike AutoCAD, which draws the
        /// transient in the given viewports.
        /// </summary>
        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            _shown.Add(drawable);
            return true;
        }

        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) => _shown.Remove(drawable);
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    public abstract partial class Overrule : RXObject
    {
        private static readonly List<KeyValuePair<RXClass, Overrule>> Registered = new List<KeyValuePair<RXClass, Overrule>>();
        private string _xdataFilter;

        public static bool Overruling { get; set; }

        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtLast)
        {
            if (addAtLast) Registered.Add(new KeyValuePair<RXClass, Overrule>(targetClass, overrule));
            else Registered.Insert(0, new KeyValuePair<RXClass, Overrule>(targetClass, overrule));
        }

        public static void RemoveOverrule(RXClass targetClass, Overrule overrule) =>
            Registered.RemoveAll(p => p.Key == targetClass && p.Value == overrule);

        public void SetXDataFilter(string appName) => _xdataFilter = appName;

        /// <summary>The registered overrules of type T that apply to the object (class and xdata filter).</summary>
        internal static IEnumerable<T> For<T>(DBObject obj) where T : Overrule
        {
            if (!Overruling) yield break;
            foreach (var p in Registered.ToList())
                if (p.Value is T t && p.Key.Type.IsInstanceOfType(obj)
                    && (t._xdataFilter == null || obj.GetXDataForApplication(t._xdataFilter) != null))
                    yield return t;
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum GripStatus { GripsDone = 0, GripsToBeDeleted = 1, DimDataToBeDeleted = 2, GripAbort = 3 }

    [Flags] public enum GetGripPointsFlags { GripPointsOnly = 1, CyclableGripsOnly = 2, DynamicDimMode = 4, DisableRubberBandLine = 8 }
    [Flags] public enum MoveGripPointsFlags { Osnapped = 1, Polar = 2, Otrack = 4, Zdir = 8, Keyboard = 16, DragCrossing = 32 }

    public partial class GripData : RXObject
    {
        public Point3d GripPoint { get; set; }
        public object AppData { get; set; }
    }

    public partial class GripDataCollection : List<GripData>
    {
    }

    /// <summary>
    /// Default grips of the stand-in's entities: the insertion point of a block reference, the vertices of a polyline,
    /// the ends of a line. Moving one moves the whole insert, or that vertex or end.
    /// </summary>
    public abstract partial class GripOverrule : Overrule
    {
        /// <summary>
        /// Grips are given here only for block references, polylines and lines, and any other
        /// entity gets none, whereas AutoCAD's base GetGripPoints falls back to the entity's own
        /// grip points.
        /// </summary>
        public virtual void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize,
            Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            switch (entity)
            {
                case BlockReference br: grips.Add(new GripData { GripPoint = br.Position, AppData = -1 }); break;
                case Polyline pl:
                    for (int i = 0; i < pl.NumberOfVertices; i++) grips.Add(new GripData { GripPoint = pl.GetPoint3dAt(i), AppData = i });
                    break;
                case Line l:
                    grips.Add(new GripData { GripPoint = l.StartPoint, AppData = 0 });
                    grips.Add(new GripData { GripPoint = l.EndPoint, AppData = 1 });
                    break;
            }
        }

        public virtual void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            foreach (var g in grips)
            {
                if (entity is BlockReference) { entity.TransformBy(Matrix3d.Displacement(offset)); return; }
                if (entity is Polyline pl && g.AppData is int i) pl.SetPointAt(i, new Point2d(g.GripPoint.X + offset.X, g.GripPoint.Y + offset.Y));
                if (entity is Line l && g.AppData is int end)
                {
                    if (end == 0) l.StartPoint = g.GripPoint + offset; else l.EndPoint = g.GripPoint + offset;
                }
            }
        }

        public virtual void OnGripStatusChanged(Entity entity, GripStatus status) { }
    }
}
