// Stand-in of AutoCAD's Autodesk.AutoCAD.EditorInput (accoremgd): the command line's prompts and their results.
// Each prompt reads the host's next typed line (StandIn.Host): a point "x,y[,z]", an entity by its handle
// (optionally followed by the picked point), handles for a selection, a keyword, a number or text;
// an empty line is Enter, the end of the input cancels.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using StandIn;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public partial class Keyword
    {
        internal Keyword(string global, string local) { GlobalName = global; LocalName = local; }
        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public partial class KeywordCollection : IEnumerable<Keyword>
    {
        private readonly List<Keyword> _items = new List<Keyword>();
        public string Default { get; set; }
        public int Count => _items.Count;
        public void Add(string globalName) => Add(globalName, globalName);
        public void Add(string globalName, string localName) => _items.Add(new Keyword(globalName, localName));
        /// <summary>
        /// The showNoDefault argument is ignored and the default keyword is never shown, while
        /// AutoCAD adds it in angle brackets after the list when showNoDefault is false.
        /// </summary>
        public string GetDisplayString(bool showNoDefault) => "[" + string.Join("/", _items.Select(k => k.DisplayName ?? k.LocalName)) + "]";
        internal string Match(string text) =>
            _items.FirstOrDefault(k => k.Enabled && (string.Equals(k.LocalName, text, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k.GlobalName, text.TrimStart('_'), StringComparison.OrdinalIgnoreCase)))?.GlobalName;
        public IEnumerator<Keyword> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        internal string Text => Message + (AppendKeywordsToMessage && Keywords.Count > 0 ? " " + Keywords.GetDisplayString(true) + ": " : "");
    }

    public partial class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
        public bool AllowNone { get; set; }
    }

    public partial class PromptCornerOptions : PromptPointOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; UseBasePoint = true; }
    }

    public partial class PromptEntityOptions : PromptOptions
    {
        private readonly List<(Type type, bool exact)> _allowed = new List<(Type, bool)>();
        private string _reject = "\nНедопустимый объект.";
        public PromptEntityOptions(string message) : base(message) { }
        public void SetRejectMessage(string message) => _reject = message;
        /// <summary>
        /// An allowed class is accepted here even before SetRejectMessage is called, whereas
        /// AutoCAD throws when AddAllowedClass comes first.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => _allowed.Add((type, exactMatch));
        internal string RejectMessage => _reject;
        internal bool Allows(DBObject obj) =>
            _allowed.Count == 0 || _allowed.Any(a => a.exact ? obj.GetType() == a.type : a.type.IsInstanceOfType(obj));
    }

    public partial class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }

    public partial class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }

    public partial class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public partial class PromptIntegerOptions : PromptOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public int DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }

    public partial class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "Выберите объекты: ";
        public bool SingleOnly { get; set; }
    }

    public partial class PromptResult
    {
        internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
        public override string ToString() => Status + " " + StringResult;
    }

    public partial class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string text, Point3d value) : base(status, text) { Value = value; }
        public Point3d Value { get; }
    }

    public partial class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, string text, ObjectId id, Point3d picked) : base(status, text) { ObjectId = id; PickedPoint = picked; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public partial class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, string text, double value) : base(status, text) { Value = value; }
        public double Value { get; }
    }

    public partial class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, string text, int value) : base(status, text) { Value = value; }
        public int Value { get; }
    }

    public partial class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status, null) { Value = value; }
        public SelectionSet Value { get; }
    }

    public partial class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public partial class SelectionSet : IEnumerable<SelectedObject>
    {
        private readonly List<SelectedObject> _items;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _items = ids.Select(id => new SelectedObject(id)).ToList(); }
        public ObjectId[] GetObjectIds() => _items.Select(s => s.ObjectId).ToArray();
        public IEnumerator<SelectedObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed partial class EditorUserInteraction : IDisposable
    {
        public void Dispose() { }
    }

    public sealed partial class Editor
    {
        private readonly ApplicationServices.Document _document;
        private List<ObjectId> _implied = new List<ObjectId>();
        internal Editor(ApplicationServices.Document document) { _document = document; }

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public void WriteMessage(string message) => Host.Write(message);
        /// <summary>
        /// Does nothing here; AutoCAD regenerates the drawing's display.
        /// </summary>
        public void Regen() { }
        /// <summary>
        /// Both overloads return an object whose Dispose does nothing, so no dialog is hidden or
        /// restored as it is in AutoCAD around the interaction.
        /// </summary>
        public EditorUserInteraction StartUserInteraction(IntPtr hwnd) => new EditorUserInteraction();
        public EditorUserInteraction StartUserInteraction(System.Windows.Forms.Control control) => new EditorUserInteraction();

        internal static bool TryParsePoint(string text, out Point3d point)
        {
            point = default;
            var parts = text.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            point = new Point3d(v[0], v[1], v[2]);
            return true;
        }

        /// <summary>Reads one answer: null when the input ended, "" for Enter.</summary>
        private static string Ask(string prompt)
        {
            Host.Write(prompt);
            var line = Host.ReadAnswer();
            if (line == null) Host.Write("*Отмена*\n");
            return line?.Trim();
        }

        private static PromptResult Common(string line, PromptOptions options, out bool done)
        {
            done = true;
            if (line == null) return new PromptResult(PromptStatus.Cancel, null);
            if (line.Length == 0) return new PromptResult(PromptStatus.None, "");
            var kw = options?.Keywords.Match(line);
            if (kw != null) return new PromptResult(PromptStatus.Keyword, kw);
            done = false;
            return null;
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                var line = Ask(options.Text);
                var r = Common(line, options, out bool done);
                if (done) return new PromptPointResult(r.Status, r.StringResult, default);
                if (TryParsePoint(line.TrimStart('@'), out var p))
                {
                    // A leading @ counts from BasePoint only when UseBasePoint is set; otherwise
                    // the @ is dropped and the point read as absolute, whereas AutoCAD measures @
                    // from the last point entered.
                    if (line.StartsWith("@") && options.UseBasePoint) p = options.BasePoint + (p - Point3d.Origin);
                    return new PromptPointResult(PromptStatus.OK, line, p);
                }
                Host.Write("\nТребуется точка или ключевое слово.\n");
            }
        }

        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetPoint(new PromptCornerOptions(message, basePoint));

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                var line = Ask(options.Text);
                var r = Common(line, options, out bool done);
                if (done) return new PromptEntityResult(r.Status, r.StringResult, ObjectId.Null, default);
                var parts = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                var obj = Host.FindByHandle(_document.Database, parts[0]) as Entity;
                if (obj == null) { Host.Write("\nОбъект не найден.\n"); continue; }
                if (!options.Allows(obj)) { Host.Write(options.RejectMessage); continue; }
                Point3d picked;
                if (parts.Length < 2 || !TryParsePoint(parts[1], out picked))
                    picked = obj is Curve c ? c.StartPoint : obj.GeometricExtents.MinPoint;
                return new PromptEntityResult(PromptStatus.OK, line, obj.ObjectId, picked);
            }
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions());

        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            var ids = new List<ObjectId>();
            while (true)
            {
                var line = Ask(options.MessageForAdding);
                if (line == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                if (line.Length == 0) break;
                foreach (var h in line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var obj = Host.FindByHandle(_document.Database, h) as Entity;
                    if (obj == null) Host.Write("\nОбъект " + h + " не найден.\n");
                    else if (!ids.Contains(obj.ObjectId)) ids.Add(obj.ObjectId);
                }
                Host.Write($"\nНайдено: {ids.Count}\n");
                if (options.SingleOnly && ids.Count > 0) break;
            }
            return ids.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>The pick-first set, made by the host's SELECT command; emptied once read.</summary>
        public PromptSelectionResult SelectImplied()
        {
            var ids = _implied.Where(id => !id.IsErased).ToList();
            return ids.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public void SetImpliedSelection(ObjectId[] ids) => _implied = ids?.ToList() ?? new List<ObjectId>();

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                var line = Ask(options.Text);
                if (line == "" && options.Keywords.Default != null) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                var r = Common(line, options, out bool done);
                if (done) return r.Status == PromptStatus.Keyword ? new PromptResult(PromptStatus.OK, r.StringResult) : r;
                if (options.AllowArbitraryInput) return new PromptResult(PromptStatus.OK, line);
                Host.Write("\nНеверное ключевое слово.\n");
            }
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        public PromptResult GetString(PromptStringOptions options)
        {
            var line = Ask(options.Text);
            if (line == null) return new PromptResult(PromptStatus.Cancel, null);
            if (line.Length == 0 && options.UseDefaultValue) line = options.DefaultValue;
            return new PromptResult(PromptStatus.OK, options.AllowSpaces ? line : line.Split(' ')[0]);
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                var line = Ask(options.Text);
                // The prompt text does not show the default value, which AutoCAD adds in angle
                // brackets when UseDefaultValue is set; the same holds for GetInteger.
                if (line == "" && options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, "", options.DefaultValue);
                var r = Common(line, options, out bool done);
                if (done) return new PromptDoubleResult(r.Status, r.StringResult, 0);
                // A negative or zero value that the options forbid gets the same generic "number
                // required" message as unreadable text, while AutoCAD names the rule that was
                // broken.
                if (double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                    && (options.AllowNegative || v >= 0) && (options.AllowZero || v != 0))
                    return new PromptDoubleResult(PromptStatus.OK, line, v);
                Host.Write("\nТребуется число.\n");
            }
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                var line = Ask(options.Text);
                if (line == "" && options.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, "", options.DefaultValue);
                var r = Common(line, options, out bool done);
                if (done) return new PromptIntegerResult(r.Status, r.StringResult, 0);
                if (int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
                    && v >= options.LowerLimit && v <= options.UpperLimit
                    && (options.AllowNegative || v >= 0) && (options.AllowZero || v != 0))
                    return new PromptIntegerResult(PromptStatus.OK, line, v);
                Host.Write("\nТребуется целое число.\n");
            }
        }
    }
}
