// Stand-in of the AutoCAD members the cartogram (002) calls beyond the core stand-in: the jig (acmgd,
// Autodesk.AutoCAD.EditorInput; Editor.Drag runs the jig's sampler on one typed point, the click that ends the drag,
// and draws it once), annotation scales and annotative objects, loading a linetype from acadiso.lin, and
// Autodesk.AutoCAD.Windows.ColorDialog (an ACI number, shown through Application.ShowModalDialog's handler).
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }

    [System.Flags]
    public enum UserInputControls
    {
        GovernedByOrthoMode = 1, NullResponseAccepted = 2, DontEchoCancelForCtrlC = 4, DontUpdateLastPoint = 8,
        NoDwgLimitsChecking = 16, NoZeroResponseAccepted = 32, NoNegativeResponseAccepted = 64, Accept3dCoordinates = 128,
        AcceptMouseUpAsPoint = 256, AnyBlankTerminatesInput = 512, InitialBlankTerminatesInput = 1024, AcceptOtherInputString = 2048,
        GovernedByUCSDetect = 4096, NoZDirectionOrtho = 8192, UseBasePointElevation = 16384
    }

    public partial class JigPromptPointOptions : PromptPointOptions
    {
        public JigPromptPointOptions(string message) : base(message) { }
        public UserInputControls UserInputControls { get; set; }
    }

    public partial class JigPrompts
    {
        private readonly Editor _editor;
        internal JigPrompts(Editor editor) { _editor = editor; }

        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            var r = _editor.GetPoint(options);
            return r.Status == PromptStatus.None && (options.UserInputControls & UserInputControls.NullResponseAccepted) == 0
                ? new PromptPointResult(PromptStatus.Cancel, "", default) : r;
        }
    }

    public abstract partial class Jig
    {
        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
        internal abstract void Draw();
    }

    public abstract partial class DrawJig : Jig
    {
        protected internal abstract bool WorldDraw(WorldDraw draw);
        internal override void Draw() => WorldDraw(new ListDraw());

        /// <summary>Draws nothing on a screen: keeps what the jig drew.</summary>
        private sealed class ListDraw : WorldDraw
        {
            private readonly ListGeometry _geometry = new ListGeometry();
            public override WorldGeometry Geometry => _geometry;
        }

        private sealed class ListGeometry : WorldGeometry
        {
            public readonly List<object> Drawn = new List<object>();
            public override bool WorldLine(Point3d start, Point3d end) { Drawn.Add(new[] { start, end }); return true; }
            public override bool Draw(Drawable drawable) { Drawn.Add(drawable); return true; }
            public override bool Polyline(Point3dCollection points, Vector3d normal, System.IntPtr subEntityMarker) { Drawn.Add(points); return true; }
        }
    }

    public sealed partial class Editor
    {
        /// <summary>Runs the jig on the next typed point: OK when it took the point, Cancel otherwise.</summary>
        public PromptResult Drag(Jig jig)
        {
            // The sampler runs once, on one typed point, and the jig draws once into a list nobody
            // reads, whereas AutoCAD samples and redraws again and again as the cursor moves until
            // a click or a cancel.
            var status = jig.Sampler(new JigPrompts(this));
            if (status == SamplerStatus.Cancel) return new PromptResult(PromptStatus.Cancel, "");
            jig.Draw();
            return new PromptResult(PromptStatus.OK, "");
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum AnnotativeStates { False = 0, True = 1, NotApplicable = 2 }

    public partial class ObjectContext : Runtime.RXObject
    {
        public string Name { get; set; } = "";
    }

    public partial class AnnotationScale : ObjectContext
    {
        public double PaperUnits { get; set; } = 1;
        public double DrawingUnits { get; set; } = 1;
    }

    public partial class ObjectContextCollection : IEnumerable<ObjectContext>
    {
        private readonly List<ObjectContext> _items = new List<ObjectContext>();
        public ObjectContext CurrentContext { get; set; }
        public void AddContext(ObjectContext context) => _items.Add(context);
        public IEnumerator<ObjectContext> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ObjectContextManager
    {
        private readonly Dictionary<string, ObjectContextCollection> _collections = new Dictionary<string, ObjectContextCollection>();
        internal ObjectContextManager(AnnotationScale current)
        {
            // The scale collection holds just the current scale, while a drawing in AutoCAD lists
            // its whole set of annotation scales there.
            var scales = new ObjectContextCollection { CurrentContext = current };
            scales.AddContext(current);
            _collections["ACDB_ANNOTATIONSCALES"] = scales;
        }
        public ObjectContextCollection GetContextCollection(string name) => _collections.TryGetValue(name, out var c) ? c : null;
    }

    public partial class Database
    {
        private ObjectContextManager _contexts;
        private AnnotationScale _cannoscale;

        /// <summary>The current annotation scale, 1:1 in a new drawing.</summary>
        public AnnotationScale Cannoscale
        {
            get => _cannoscale ??= new AnnotationScale { Name = "1:1" };
            set => _cannoscale = value;
        }

        public ObjectContextManager ObjectContextManager => _contexts ??= new ObjectContextManager(Cannoscale);

        /// <summary>The linetypes of acadiso.lin that the stand-in knows by name.</summary>
        private static readonly string[] IsoLinetypes =
        {
            "BORDER", "BORDER2", "BORDERX2", "CENTER", "CENTER2", "CENTERX2", "DASHDOT", "DASHDOT2", "DASHDOTX2", "DASHED",
            "DASHED2", "DASHEDX2", "DIVIDE", "DIVIDE2", "DIVIDEX2", "DOT", "DOT2", "DOTX2", "HIDDEN", "HIDDEN2", "HIDDENX2",
            "PHANTOM", "PHANTOM2", "PHANTOMX2"
        };

        /// <summary>Adds the named linetype from the file; an unknown name or file throws, as AutoCAD does.</summary>
        public void LoadLineTypeFile(string linetypeName, string fileName)
        {
            // Any file other than acadiso.lin throws here, unlike AutoCAD, which loads linetypes
            // from whichever .lin file it finds on its support path.
            if (!string.Equals(fileName, "acadiso.lin", System.StringComparison.OrdinalIgnoreCase))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, fileName);
            var table = (LinetypeTable)LinetypeTableId.Target;
            foreach (var name in IsoLinetypes)
                if (string.Equals(name, linetypeName, System.StringComparison.OrdinalIgnoreCase) || linetypeName == "*")
                    if (!table.Has(name)) table.Add(new LinetypeTableRecord { Name = name });
            if (linetypeName != "*" && !table.Has(linetypeName))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, linetypeName);
        }
    }

    public partial class DBObject
    {
        private AnnotativeStates _annotative = AnnotativeStates.NotApplicable;
        private List<ObjectContext> _objectContexts = new List<ObjectContext>();

        public AnnotativeStates Annotative { get => _annotative; set => _annotative = value; }
        public bool HasContext(ObjectContext context) => _objectContexts.Contains(context);
        public void AddContext(ObjectContext context) { if (!_objectContexts.Contains(context)) _objectContexts.Add(context); }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public partial class ColorDialog
    {
        public bool IncludeByBlockByLayer { get; set; }
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);

        /// <summary>Asks for an ACI colour number (1 to 255).</summary>
        public DialogResult ShowDialog()
        {
            using (var form = new Form { Text = "Выбор цвета", ClientSize = new System.Drawing.Size(240, 80), FormBorderStyle = FormBorderStyle.FixedDialog })
            {
                // Only an ACI number from 1 to 255 can be chosen and IncludeByBlockByLayer is
                // ignored; AutoCAD's dialog also offers true colours, colour books and, when
                // asked, ByLayer and ByBlock.
                var number = new NumericUpDown { Minimum = 1, Maximum = 255, Value = System.Math.Max((short)1, Color.ColorIndex), Left = 12, Top = 12, Width = 80 };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 140, Top = 40 };
                form.Controls.Add(number);
                form.Controls.Add(ok);
                form.AcceptButton = ok;
                var result = StandIn.Host.ShowModal(form);
                if (result == DialogResult.OK) Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, (short)number.Value);
                return result;
            }
        }
    }
}
