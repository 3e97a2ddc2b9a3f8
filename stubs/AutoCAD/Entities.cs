// Stand-in of AutoCAD's Autodesk.AutoCAD.DatabaseServices entities (acdbmgd): Entity with layer and colour,
// curves (Line, Arc, Circle, Polyline with bulges), Hatch with its loops, texts, attributes and block references.
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial struct Extents3d
    {
        private bool _set;
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            if (!_set) { MinPoint = MaxPoint = p; _set = true; return; }
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }

        public void AddExtents(Extents3d other)
        {
            if (!other._set) return;
            AddPoint(other.MinPoint);
            AddPoint(other.MaxPoint);
        }

        internal static Extents3d Of(IEnumerable<Point3d> points)
        {
            var e = new Extents3d();
            foreach (var p in points) e.AddPoint(p);
            if (!e._set) throw new AcException(ErrorStatus.InvalidExtents);
            return e;
        }

        public override string ToString() => MinPoint + "-" + MaxPoint;
    }

    public abstract partial class Entity : DBObject
    {
        private string _layer = "0";

        public string Layer
        {
            get => _layer;
            set
            {
                if (Database != null && !((LayerTable)Database.LayerTableId.Target).Has(value))
                    throw new AcException(ErrorStatus.KeyNotFound, "Нет слоя " + value);
                _layer = value;
            }
        }

        public ObjectId LayerId
        {
            get => Database == null ? ObjectId.Null : ((LayerTable)Database.LayerTableId.Target)[_layer];
            set => _layer = ((LayerTableRecord)value.Target).Name;
        }

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex
        {
            get => Color.ColorIndex;
            set => Color = Color.FromColorIndex(value == 256 ? ColorMethod.ByLayer : value == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci, (short)value);
        }
        public Transparency Transparency { get; set; }

        public void SetDatabaseDefaults() => SetDatabaseDefaults(ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database);
        public void SetDatabaseDefaults(Database db)
        {
            if (db != null && db.Clayer.Target is LayerTableRecord layer) _layer = layer.Name;
        }

        /// <summary>Points that bound the entity; an entity without any has no extents.</summary>
        internal virtual IEnumerable<Point3d> ExtentPoints() => new Point3d[0];

        public virtual Extents3d GeometricExtents => Extents3d.Of(ExtentPoints());

        public virtual void TransformBy(Matrix3d transform) => throw new AcException(ErrorStatus.NotApplicable);

        /// <summary>Called after the entity gets its id in a block.</summary>
        internal virtual void OnAppended() { }

        /// <summary>Geometry line of the host's listing.</summary>
        internal virtual string Describe() => "";
    }

    /// <summary>One piece of a curve: a straight or a bulged (arc) span with its parameter range.</summary>
    internal struct Span
    {
        public Point3d A, B;
        public double Bulge, P0, P1;

        public double Sweep => 4 * Math.Atan(Bulge);
        public bool IsArc => Math.Abs(Bulge) > 1e-12;
        public double Chord => A.DistanceTo(B);
        public double Radius => Chord / (2 * Math.Abs(Math.Sin(Sweep / 2)));
        public Point3d Center
        {
            get
            {
                double c = Chord, s = Sweep;
                var mid = new Point3d((A.X + B.X) / 2, (A.Y + B.Y) / 2, A.Z);
                double h = c / 2 / Math.Tan(s / 2); // signed distance of the centre from the chord's middle
                var n = new Vector3d(-(B.Y - A.Y) / c, (B.X - A.X) / c, 0);
                return mid + n * h;
            }
        }
        public double Length => IsArc ? Radius * Math.Abs(Sweep) : Chord;

        public Point3d At(double t)
        {
            if (!IsArc) return A + (B - A) * t;
            var c = Center;
            double a0 = Math.Atan2(A.Y - c.Y, A.X - c.X) + Sweep * t;
            return new Point3d(c.X + Radius * Math.Cos(a0), c.Y + Radius * Math.Sin(a0), A.Z);
        }

        public Vector3d Tangent(double t)
        {
            if (!IsArc) return (B - A) / (P1 - P0);
            var c = At(t) - Center;
            var d = new Vector3d(-c.Y, c.X, 0) * (Sweep / (P1 - P0));
            return d;
        }

        public double Closest(Point3d p)
        {
            if (!IsArc)
            {
                var d = B - A;
                double len2 = d.DotProduct(d);
                return len2 == 0 ? 0 : Math.Max(0, Math.Min(1, (p - A).DotProduct(d) / len2));
            }
            var c = Center;
            double a0 = Math.Atan2(A.Y - c.Y, A.X - c.X), ap = Math.Atan2(p.Y - c.Y, p.X - c.X);
            double rel = (ap - a0) * Math.Sign(Sweep);
            rel = ((rel % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI);
            double t = rel / Math.Abs(Sweep);
            if (t <= 1) return t;
            return p.DistanceTo(A) < p.DistanceTo(B) ? 0 : 1;
        }

        public IEnumerable<Point3d> Samples()
        {
            int n = IsArc ? 16 : 1;
            for (int i = 0; i <= n; i++) yield return At((double)i / n);
        }
    }

    public abstract partial class Curve : Entity
    {
        internal abstract List<Span> Spans();
        public virtual bool Closed { get; set; }
        public virtual Point3d StartPoint { get => Spans()[0].A; set => throw new AcException(ErrorStatus.NotApplicable); }
        public virtual Point3d EndPoint { get => Spans()[Spans().Count - 1].B; set => throw new AcException(ErrorStatus.NotApplicable); }
        public double StartParam => Spans()[0].P0;
        public double EndParam => Spans()[Spans().Count - 1].P1;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        private (Span span, double t) Locate(double param)
        {
            var spans = Spans();
            foreach (var s in spans)
                if (param <= s.P1 + 1e-12) return (s, Math.Max(0, (param - s.P0) / (s.P1 - s.P0)));
            var last = spans[spans.Count - 1];
            return (last, 1);
        }

        public Point3d GetPointAtParameter(double param)
        {
            var (s, t) = Locate(param);
            return s.At(Math.Min(1, t));
        }

        public double GetDistanceAtParameter(double param)
        {
            double d = 0;
            foreach (var s in Spans())
            {
                if (param >= s.P1) { d += s.Length; continue; }
                d += s.Length * Math.Max(0, (param - s.P0) / (s.P1 - s.P0));
                break;
            }
            return d;
        }

        public double GetParameterAtDistance(double dist)
        {
            var spans = Spans();
            foreach (var s in spans)
            {
                if (dist <= s.Length + 1e-9) return s.P0 + (s.P1 - s.P0) * (s.Length == 0 ? 0 : Math.Min(1, dist / s.Length));
                dist -= s.Length;
            }
            if (dist > 1e-6) throw new AcException(ErrorStatus.InvalidInput, "distance past the end");
            return EndParam;
        }

        public Point3d GetPointAtDist(double dist) => GetPointAtParameter(GetParameterAtDistance(dist));

        public double GetParameterAtPoint(Point3d p)
        {
            var best = double.MaxValue; double param = 0;
            foreach (var s in Spans())
            {
                double t = s.Closest(p);
                double d = s.At(t).DistanceTo(p);
                if (d < best) { best = d; param = s.P0 + (s.P1 - s.P0) * t; }
            }
            return param;
        }

        /// <summary>
        /// The extend argument is ignored in this stub and the point is always found on the curve
        /// itself, while AutoCAD's GetClosestPointTo with extend set to true also considers the
        /// curve's extension past its ends.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d p, bool extend) => GetPointAtParameter(GetParameterAtPoint(p));

        public Vector3d GetFirstDerivative(double param)
        {
            var (s, t) = Locate(param);
            return s.Tangent(Math.Min(1, t));
        }

        public Vector3d GetFirstDerivative(Point3d p) => GetFirstDerivative(GetParameterAtPoint(p));

        public double GetLength() => Spans().Sum(s => s.Length);

        internal override IEnumerable<Point3d> ExtentPoints() => Spans().SelectMany(s => s.Samples());
    }

    public partial class Line : Curve
    {
        public Line(Point3d start, Point3d end) { _start = start; _end = end; }
        private Point3d _start, _end;
        public override Point3d StartPoint { get => _start; set => _start = value; }
        public override Point3d EndPoint { get => _end; set => _end = value; }
        public double Length => _start.DistanceTo(_end);
        internal override List<Span> Spans() => new List<Span> { new Span { A = _start, B = _end, P0 = 0, P1 = Math.Max(Length, 1e-12) } };
        public override void TransformBy(Matrix3d m) { _start = _start.TransformBy(m); _end = _end.TransformBy(m); }
        internal override string Describe() => $"{_start} -> {_end}";
    }

    public partial class Arc : Curve
    {
        public Arc(Point3d center, double radius, double startAngle, double endAngle)
        {
            Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
        }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public double TotalAngle
        {
            get
            {
                double a = (EndAngle - StartAngle) % (2 * Math.PI);
                return a <= 0 ? a + 2 * Math.PI : a;
            }
        }

        private Point3d OnCircle(double angle)
        {
            // a clockwise normal (-Z) mirrors the angles in world X
            double s = Normal.Z < 0 ? -1 : 1;
            return new Point3d(Center.X + s * Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle), Center.Z);
        }

        internal override List<Span> Spans()
        {
            double sweep = TotalAngle * (Normal.Z < 0 ? -1 : 1);
            return new List<Span> { new Span { A = OnCircle(StartAngle), B = OnCircle(StartAngle + TotalAngle), Bulge = Math.Tan(sweep / 4), P0 = StartAngle, P1 = StartAngle + TotalAngle } };
        }

        public override void TransformBy(Matrix3d m)
        {
            var a = OnCircle(StartAngle).TransformBy(m);
            Center = Center.TransformBy(m);
            Radius = Radius * (OnCircle(0).TransformBy(m) - Center).Length / Math.Max(Radius, 1e-12) * 1;
            double turn = Math.Atan2(a.Y - Center.Y, a.X - Center.X) - StartAngle;
            StartAngle += turn; EndAngle += turn;
        }

        internal override string Describe() => FormattableString.Invariant($"center {Center} r={Radius} {StartAngle}..{EndAngle} rad");
    }

    public partial class Circle : Curve
    {
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public override bool Closed { get => true; set { } }
        public double Area => Math.PI * Radius * Radius;
        internal override List<Span> Spans()
        {
            var a = Center + new Vector3d(Radius, 0, 0);
            var b = Center - new Vector3d(Radius, 0, 0);
            return new List<Span>
            {
                new Span { A = a, B = b, Bulge = 1, P0 = 0, P1 = Math.PI },
                new Span { A = b, B = a, Bulge = 1, P0 = Math.PI, P1 = 2 * Math.PI },
            };
        }
        public override void TransformBy(Matrix3d m)
        {
            var edge = (Center + new Vector3d(Radius, 0, 0)).TransformBy(m);
            Center = Center.TransformBy(m);
            Radius = edge.DistanceTo(Center);
        }
        internal override string Describe() => FormattableString.Invariant($"center {Center} r={Radius}");
    }

    public partial class Polyline : Curve
    {
        private List<Point2d> _points = new List<Point2d>();
        private List<double> _bulges = new List<double>();
        private List<double> _startWidths = new List<double>();
        private List<double> _endWidths = new List<double>();
        private bool _closed;

        public Polyline() { }
        public Polyline(int vertices) { }

        public int NumberOfVertices => _points.Count;
        public override bool Closed { get => _closed; set => _closed = value; }
        public double Elevation { get; set; }
        public double Length => GetLength();

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            _points.Insert(index, pt);
            _bulges.Insert(index, bulge);
            _startWidths.Insert(index, startWidth);
            _endWidths.Insert(index, endWidth);
        }

        public Point2d GetPoint2dAt(int index) => _points[index];
        public Point3d GetPoint3dAt(int index) => new Point3d(_points[index].X, _points[index].Y, Elevation);
        public double GetBulgeAt(int index) => _bulges[index];
        public void SetPointAt(int index, Point2d pt) => _points[index] = pt;

        internal override List<Span> Spans()
        {
            var spans = new List<Span>();
            int n = _points.Count;
            int count = _closed ? n : n - 1;
            for (int i = 0; i < count; i++)
                spans.Add(new Span { A = GetPoint3dAt(i), B = GetPoint3dAt((i + 1) % n), Bulge = _bulges[i], P0 = i, P1 = i + 1 });
            if (spans.Count == 0 && n == 1) spans.Add(new Span { A = GetPoint3dAt(0), B = GetPoint3dAt(0), P0 = 0, P1 = 1 });
            if (spans.Count == 0) throw new AcException(ErrorStatus.InvalidInput, "polyline without vertices");
            return spans;
        }

        public override Point3d StartPoint => GetPoint3dAt(0);
        public override Point3d EndPoint => _closed ? GetPoint3dAt(0) : GetPoint3dAt(_points.Count - 1);

        public override void TransformBy(Matrix3d m)
        {
            bool mirrored = m[0, 0] * m[1, 1] - m[0, 1] * m[1, 0] < 0;
            for (int i = 0; i < _points.Count; i++)
            {
                var p = GetPoint3dAt(i).TransformBy(m);
                _points[i] = new Point2d(p.X, p.Y);
                if (mirrored) _bulges[i] = -_bulges[i];
            }
        }

        internal override string Describe()
        {
            var parts = new List<string>();
            for (int i = 0; i < _points.Count; i++)
                parts.Add(FormattableString.Invariant($"{_points[i].X},{_points[i].Y}") + (_bulges[i] != 0 ? FormattableString.Invariant($" b={_bulges[i]}") : ""));
            return (_closed ? "closed " : "") + string.Join("; ", parts);
        }
    }

    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    public enum HatchStyle { Normal = 0, Outer = 1, Ignore = 2 }

    [Flags]
    public enum HatchLoopTypes
    {
        Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16, NotClosed = 32, SelfIntersecting = 64,
    }

    public partial class BulgeVertex
    {
        public BulgeVertex(Point2d vertex, double bulge) { Vertex = vertex; Bulge = bulge; }
        public Point2d Vertex { get; set; }
        public double Bulge { get; set; }
    }

    public partial class BulgeVertexCollection : List<BulgeVertex>
    {
    }

    public partial class HatchLoop
    {
        public HatchLoop(HatchLoopTypes type) { LoopType = type; }
        public HatchLoopTypes LoopType { get; set; }
        public bool IsPolyline => Polyline != null;
        public BulgeVertexCollection Polyline { get; set; }
        public Curve2dCollection Curves { get; } = new Curve2dCollection();
    }

    public partial class Hatch : Entity
    {
        private List<HatchLoop> _loops = new List<HatchLoop>();

        public HatchPatternType PatternType { get; private set; }
        public string PatternName { get; private set; } = "SOLID";
        public double PatternAngle { get; set; }
        public double PatternSpace { get; set; } = 1;
        public bool Associative { get; set; }
        public HatchStyle HatchStyle { get; set; }
        public double Elevation { get; set; }
        public int NumberOfLoops => _loops.Count;

        // As in AutoCAD, the pattern's lines are built when the pattern is set, from the angle and spacing of that moment.
        private double _linesAngle, _linesSpace;
        public void SetHatchPattern(HatchPatternType type, string name) { PatternType = type; PatternName = name; _linesAngle = PatternAngle; _linesSpace = PatternSpace; }

        public void AppendLoop(HatchLoopTypes type, Point2dCollection vertices, DoubleCollection bulges)
        {
            var loop = new HatchLoop(type | HatchLoopTypes.Polyline) { Polyline = new BulgeVertexCollection() };
            for (int i = 0; i < vertices.Count; i++)
                loop.Polyline.Add(new BulgeVertex(vertices[i], bulges != null && i < bulges.Count ? bulges[i] : 0));
            _loops.Add(loop);
        }

        public HatchLoop GetLoopAt(int index) => _loops[index];
        /// <summary>
        /// EvaluateHatch has an empty body here, whereas AutoCAD computes the hatch's fill lines
        /// from its loops and pattern; in this stub the pattern line data is instead captured by
        /// SetHatchPattern.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }

        internal override IEnumerable<Point3d> ExtentPoints() =>
            _loops.Where(l => l.IsPolyline).SelectMany(l => l.Polyline).Select(v => new Point3d(v.Vertex.X, v.Vertex.Y, Elevation));

        public override void TransformBy(Matrix3d m)
        {
            foreach (var l in _loops.Where(x => x.IsPolyline))
                foreach (var v in l.Polyline)
                {
                    var p = new Point3d(v.Vertex.X, v.Vertex.Y, Elevation).TransformBy(m);
                    v.Vertex = new Point2d(p.X, p.Y);
                }
        }

        internal override string Describe() =>
            PatternName + " " + PatternType + (PatternType == HatchPatternType.UserDefined ? FormattableString.Invariant($" lines {_linesAngle * 180 / Math.PI:0.###}° {_linesSpace:0.###}") : "") + " " + string.Join(" | ", _loops.Select(l => l.IsPolyline
                ? string.Join("; ", l.Polyline.Select(v => FormattableString.Invariant($"{v.Vertex.X:0.###},{v.Vertex.Y:0.###}") + (v.Bulge != 0 ? FormattableString.Invariant($" b={v.Bulge:0.###}") : "")))
                : l.Curves.Count + " curves"));
    }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }

    public partial class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public ObjectId TextStyleId { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
        /// <summary>
        /// AdjustAlignment here only copies AlignmentPoint into Position for a non-default
        /// justification, whereas AutoCAD recomputes Position from the alignment point, the
        /// justification and the text style's font metrics.
        /// </summary>
        public void AdjustAlignment(Database db) { if (!IsDefaultAlignment) Position = AlignmentPoint; }

        /// <summary>Approximate box: each character as wide as 0.8 of the height, placed by the justification.</summary>
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            if (string.IsNullOrEmpty(TextString) || Height <= 0) yield break;
            double w = TextString.Length * Height * 0.8 * WidthFactor, h = Height;
            var anchor = IsDefaultAlignment ? Position : AlignmentPoint;
            double dx = HorizontalMode == TextHorizontalMode.TextCenter || HorizontalMode == TextHorizontalMode.TextMid ? -w / 2
                : HorizontalMode == TextHorizontalMode.TextRight ? -w : 0;
            double dy = HorizontalMode == TextHorizontalMode.TextMid || VerticalMode == TextVerticalMode.TextVerticalMid ? -h / 2
                : VerticalMode == TextVerticalMode.TextTop ? -h : 0;
            double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            foreach (var (x, y) in new[] { (dx, dy), (dx + w, dy), (dx + w, dy + h), (dx, dy + h) })
                yield return new Point3d(anchor.X + x * c - y * s, anchor.Y + x * s + y * c, anchor.Z);
        }

        public override void TransformBy(Matrix3d m)
        {
            var dir = (new Point3d(1, 0, 0).TransformBy(m) - Point3d.Origin.TransformBy(m));
            Position = Position.TransformBy(m);
            AlignmentPoint = AlignmentPoint.TransformBy(m);
            Rotation += Math.Atan2(dir.Y, dir.X);
            Height *= dir.Length;
        }

        internal override string Describe() => FormattableString.Invariant($"\"{TextString}\" at {(IsDefaultAlignment ? Position : AlignmentPoint)} h={Height}");
    }

    public partial class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
        public bool LockPositionInBlock { get; set; }
        internal override string Describe() => "tag " + Tag + " " + base.Describe();
    }

    public partial class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        public bool LockPositionInBlock { get; set; }

        public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d transform)
        {
            Tag = def.Tag;
            TextString = def.TextString;
            Height = def.Height;
            WidthFactor = def.WidthFactor;
            TextStyleId = def.TextStyleId;
            Layer = def.Layer;
            Color = def.Color;
            HorizontalMode = def.HorizontalMode;
            VerticalMode = def.VerticalMode;
            Invisible = def.Invisible;
            LockPositionInBlock = def.LockPositionInBlock;
            Position = def.Position;
            AlignmentPoint = def.AlignmentPoint;
            Rotation = def.Rotation;
            TransformBy(transform);
        }

        internal override string Describe() => "tag " + Tag + " " + base.Describe();
    }

    public partial class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference _owner;
        internal AttributeCollection(BlockReference owner) { _owner = owner; }

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            var db = _owner.Database ?? throw new AcException(ErrorStatus.NullObjectId, "block reference not in a database");
            db.TransactionManager.TopTransaction?.Save(_owner);
            var id = db.AddDBObject(attribute);
            attribute.OwnerId = _owner.ObjectId;
            _owner.AttributeIds.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _owner.AttributeIds.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BlockReference : Entity
    {
        internal List<ObjectId> AttributeIds = new List<ObjectId>();

        public BlockReference() { }
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1, 1, 1);
        public ObjectId BlockTableRecord { get; set; }
        public string Name => (BlockTableRecord.Target as BlockTableRecord)?.Name ?? "";
        public AttributeCollection AttributeCollection => new AttributeCollection(this);

        public Matrix3d BlockTransform
        {
            get
            {
                var origin = (BlockTableRecord.Target as BlockTableRecord)?.Origin ?? Point3d.Origin;
                var s = ScaleFactors;
                var m = Matrix3d.Displacement(Position - Point3d.Origin)
                    * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                    * ScaleXyz(s)
                    * Matrix3d.Displacement(Point3d.Origin - origin);
                return m;
            }
        }

        /// <summary>
        /// Only the X scale factor goes into BlockTransform in this stub, so the Y and Z factors of
        /// ScaleFactors never move any point; AutoCAD's BlockTransform applies all three factors.
        /// </summary>
        private static Matrix3d ScaleXyz(Scale3d s)
        {
            // non-uniform scale about the origin from three uniform pieces is not expressible; use X for the plane
            return Matrix3d.Scaling(s.X, Point3d.Origin);
        }

        /// <summary>Moves, rotates and scales the insert, and its attributes with it.</summary>
        public override void TransformBy(Matrix3d m)
        {
            var x = new Point3d(1, 0, 0).TransformBy(BlockTransform).TransformBy(m);
            Position = Position.TransformBy(m);
            var dir = x - Position;
            Rotation = Math.Atan2(dir.Y, dir.X);
            if (Rotation < 0) Rotation += 2 * Math.PI;
            double k = dir.Length;
            if (Math.Abs(k - ScaleFactors.X) > 1e-9) ScaleFactors = new Scale3d(k, k * ScaleFactors.Y / ScaleFactors.X, k * ScaleFactors.Z / ScaleFactors.X);
            foreach (var id in AttributeIds)
                if (id.Target is AttributeReference a) { Database.TransactionManager.TopTransaction?.Save(a); a.TransformBy(m); }
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var pts = new List<Point3d>();
            if (BlockTableRecord.Target is BlockTableRecord btr)
                foreach (var id in btr)
                    if (id.Target is Entity e && !(e is AttributeDefinition))
                        pts.AddRange(e.ExtentPoints().Select(p => p.TransformBy(BlockTransform)));
            foreach (var id in AttributeIds)
                if (id.Target is Entity a && !a.IsErased) pts.AddRange(a.ExtentPoints());
            return pts;
        }

        public override void Erase(bool erasing)
        {
            base.Erase(erasing);
            foreach (var id in AttributeIds)
                if (id.Target is DBObject a && a.IsErased != erasing) a.Erase(erasing);
        }

        internal override string Describe() =>
            FormattableString.Invariant($"block {Name} at {Position} rot={Rotation:0.######} scale={ScaleFactors.X}") +
            string.Concat(AttributeIds.Where(id => !id.IsErased).Select(id => id.Target).OfType<AttributeReference>().Select(a => $" [{a.Tag}={a.TextString}]"));
    }
}
