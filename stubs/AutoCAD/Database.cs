// Stand-in of AutoCAD's Autodesk.AutoCAD.DatabaseServices core (acdbmgd): the drawing database, ids and handles,
// transactions that commit or roll back, objects with xdata, symbol tables, dictionaries and xrecords.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public partial struct Handle : IEquatable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public bool Equals(Handle other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Handle h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString("X");
    }

    public partial struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database db, long handle) { Database = db; _handle = handle; }
        private readonly long _handle;
        public static ObjectId Null => default;
        public Database Database { get; }
        public Handle Handle => new Handle(_handle);
        public bool IsNull => Database == null;
        public bool IsErased => !IsNull && (Database.Find(_handle)?.IsErased ?? true);
        internal DBObject Target => Database?.Find(_handle);
        public bool Equals(ObjectId other) => Database == other.Database && _handle == other._handle;
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => _handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => IsNull ? "(0)" : "(" + Handle + ")";
    }

    public partial class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
    }

    public partial class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;

        public Database() : this(true, false) { }

        /// <summary>
        /// Both arguments are ignored, so every database gets the default tables, model and paper
        /// space, layer 0 and the Standard styles; in AutoCAD, buildDefaultDrawing false gives an
        /// empty database that is meant to be filled by reading a drawing file.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BlockTableId = AddDBObject(new BlockTable());
            LayerTableId = AddDBObject(new LayerTable());
            TextStyleTableId = AddDBObject(new TextStyleTable());
            LinetypeTableId = AddDBObject(new LinetypeTable());
            RegAppTableId = AddDBObject(new RegAppTable());
            NamedObjectsDictionaryId = AddDBObject(new DBDictionary());
            var blocks = (BlockTable)BlockTableId.Target;
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            CurrentSpaceId = blocks[BlockTableRecord.ModelSpace];
            foreach (var name in new[] { "ByBlock", "ByLayer", "Continuous" })
                ((LinetypeTable)LinetypeTableId.Target).Add(new LinetypeTableRecord { Name = name });
            Clayer = ((LayerTable)LayerTableId.Target).Add(new LayerTableRecord { Name = "0" });
            Textstyle = ((TextStyleTable)TextStyleTableId.Target).Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
            ((RegAppTable)RegAppTableId.Target).Add(new RegAppTableRecord { Name = "ACAD" });
            var nod = (DBDictionary)NamedObjectsDictionaryId.Target;
            TableStyleDictionaryId = nod.SetAt("ACAD_TABLESTYLE", new DBDictionary());
            Tablestyle = ((DBDictionary)TableStyleDictionaryId.Target).SetAt("Standard", new TableStyle());
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId TableStyleDictionaryId { get; }
        public ObjectId CurrentSpaceId { get; set; }
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Tablestyle { get; set; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Meters;

        /// <summary>Every live object in handle order (listing of the host).</summary>
        internal IEnumerable<DBObject> Objects => _objects.Values.OrderBy(o => o.Handle.Value).ToList();

        internal DBObject Find(long handle) => _objects.TryGetValue(handle, out var o) ? o : null;

        internal ObjectId AddDBObject(DBObject obj)
        {
            if (!obj.ObjectId.IsNull) return obj.ObjectId;
            long handle = _nextHandle++;
            obj.Attach(this, new ObjectId(this, handle));
            _objects[handle] = obj;
            TransactionManager.TopTransaction?.Created(obj);
            return obj.ObjectId;
        }

        internal void Forget(DBObject obj)
        {
            _objects.Remove(obj.Handle.Value);
            obj.Detach();
        }

        /// <summary>
        /// In this stub createIfNotFound and reserved are ignored, and an unknown handle always
        /// throws UnknownHandle; in AutoCAD, createIfNotFound true makes an id for the handle
        /// instead of failing.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int reserved)
        {
            if (_objects.ContainsKey(objHandle.Value)) return new ObjectId(this, objHandle.Value);
            throw new AcException(ErrorStatus.UnknownHandle);
        }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = _objects.ContainsKey(handle.Value) ? new ObjectId(this, handle.Value) : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>
        /// Disposing does nothing in this stub; in AutoCAD it releases the underlying drawing
        /// database.
        /// </summary>
        public void Dispose() { }
    }

    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7 }

    public partial class TransactionManager
    {
        private readonly Database _db;
        private readonly List<Transaction> _stack = new List<Transaction>();
        internal TransactionManager(Database db) { _db = db; }
        public Transaction TopTransaction => _stack.Count == 0 ? null : _stack[_stack.Count - 1];
        public Transaction StartTransaction()
        {
            var tr = new Transaction(_db, this);
            _stack.Add(tr);
            return tr;
        }
        internal void End(Transaction tr) => _stack.Remove(tr);
        internal Transaction Outer(Transaction tr)
        {
            int i = _stack.IndexOf(tr);
            return i > 0 ? _stack[i - 1] : null;
        }
    }

    /// <summary>
    /// Records the state of each object it opens and of each object created under it;
    /// disposing without Commit (or Abort) puts them back.
    /// </summary>
    public partial class Transaction : RXObject
    {
        private readonly Database _db;
        private readonly TransactionManager _manager;
        private readonly Dictionary<DBObject, Dictionary<FieldInfo, object>> _saved = new Dictionary<DBObject, Dictionary<FieldInfo, object>>();
        private readonly List<DBObject> _created = new List<DBObject>();
        private bool _ended;

        internal Transaction(Database db, TransactionManager manager) { _db = db; _manager = manager; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull) throw new AcException(ErrorStatus.NullObjectId);
            var obj = id.Target ?? throw new AcException(ErrorStatus.UnknownHandle);
            if (obj.IsErased && !openErased) throw new AcException(ErrorStatus.WasErased);
            Save(obj);
            obj.IsWriteEnabled = mode == OpenMode.ForWrite;
            return obj;
        }

        /// <summary>
        /// In this stub add false is ignored and nothing else is recorded, apart from putting an
        /// object that has no id yet into the database; in AutoCAD, add false takes the object out
        /// of the transaction.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && obj.ObjectId.IsNull) _db.AddDBObject(obj);
        }

        internal void Created(DBObject obj) => _created.Add(obj);

        internal void Save(DBObject obj)
        {
            if (_ended || _created.Contains(obj) || _saved.ContainsKey(obj)) return;
            _saved[obj] = StateOf(obj);
        }

        public void Commit()
        {
            if (_ended) return;
            var outer = _manager.Outer(this);
            if (outer != null)
            {
                foreach (var kv in _saved)
                    if (!outer._saved.ContainsKey(kv.Key) && !outer._created.Contains(kv.Key)) outer._saved[kv.Key] = kv.Value;
                outer._created.AddRange(_created);
            }
            End();
        }

        public void Abort()
        {
            if (_ended) return;
            foreach (var kv in _saved)
                foreach (var f in kv.Value) f.Key.SetValue(kv.Key, Copy(f.Value));
            for (int i = _created.Count - 1; i >= 0; i--) _db.Forget(_created[i]);
            End();
        }

        private void End()
        {
            _ended = true;
            _manager.End(this);
        }

        protected override void Dispose(bool disposing) => Abort();

        private static Dictionary<FieldInfo, object> StateOf(DBObject obj)
        {
            var state = new Dictionary<FieldInfo, object>();
            for (var t = obj.GetType(); t != null && t != typeof(RXObject); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    state[f] = Copy(f.GetValue(obj));
            return state;
        }

        /// <summary>Copies lists, dictionaries and the stand-in's own value holders; database objects stay shared.</summary>
        private static object Copy(object value)
        {
            switch (value)
            {
                case null: return null;
                case DBObject _: return value;
                case string _: return value;
                case ICloneableState c: return c.CloneState();
                case Array a: return a.Clone();
                case IList list when value.GetType().IsGenericType:
                    var l = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) l.Add(Copy(item));
                    return l;
                case IDictionary dict when value.GetType().IsGenericType:
                    var d = (IDictionary)Activator.CreateInstance(value.GetType(), ComparerOf(dict));
                    foreach (DictionaryEntry e in dict) d[e.Key] = Copy(e.Value);
                    return d;
                default: return value;
            }
        }

        private static object[] ComparerOf(IDictionary dict)
        {
            var p = dict.GetType().GetProperty("Comparer");
            return p == null ? new object[0] : new[] { p.GetValue(dict) };
        }
    }

    /// <summary>Stand-in's own mutable holders that a rollback must copy.</summary>
    internal interface ICloneableState
    {
        object CloneState();
    }

    public partial class DBObject : Autodesk.AutoCAD.GraphicsInterface.Drawable
    {
        private Database _database;
        private ObjectId _id;
        private ObjectId _ownerId;
        private bool _erased;
        private List<TypedValue> _xdata = new List<TypedValue>();

        internal void Attach(Database db, ObjectId id) { _database = db; _id = id; }
        internal void Detach() { _database = null; _id = ObjectId.Null; }

        public Database Database => _database;
        public ObjectId ObjectId => _id;
        public ObjectId Id => _id;
        public ObjectId OwnerId { get => _ownerId; internal set => _ownerId = value; }
        public Handle Handle => _id.Handle;
        public bool IsErased => _erased;
        /// <summary>
        /// Nothing in this stub checks this flag before a change. Erase, the XData setter, SetAt,
        /// Add and AppendEntity all work on an object opened ForRead, whereas AutoCAD throws
        /// eNotOpenForWrite when such an object is modified.
        /// </summary>
        public bool IsWriteEnabled { get; internal set; } = true;

        public void UpgradeOpen() => IsWriteEnabled = IsWriteEnabled ? throw new AcException(ErrorStatus.WasOpenForWrite) : true;

        public void Erase() => Erase(true);
        public virtual void Erase(bool erasing)
        {
            if (_database == null) throw new AcException(ErrorStatus.NullObjectId);
            _database.TransactionManager.TopTransaction?.Save(this);
            _erased = erasing;
        }

        /// <summary>All applications' xdata: 1001 name, then its values.</summary>
        public ResultBuffer XData
        {
            get => _xdata.Count == 0 ? null : new ResultBuffer(_xdata.ToArray());
            set
            {
                if (value == null) return;
                string app = null;
                var groups = new List<KeyValuePair<string, List<TypedValue>>>();
                foreach (TypedValue tv in value)
                {
                    if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                    {
                        app = (string)tv.Value;
                        if (_database != null && !((RegAppTable)_database.RegAppTableId.Target).Has(app))
                            throw new AcException(ErrorStatus.RegappIdNotFound, "Приложение не зарегистрировано: " + app);
                        groups.Add(new KeyValuePair<string, List<TypedValue>>(app, new List<TypedValue> { tv }));
                    }
                    else if (app == null) throw new AcException(ErrorStatus.InvalidInput, "xdata must start with 1001");
                    else groups[groups.Count - 1].Value.Add(tv);
                }
                foreach (var g in groups)
                {
                    var kept = new List<TypedValue>();
                    string current = null;
                    foreach (var tv in _xdata)
                    {
                        if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName) current = (string)tv.Value;
                        if (!string.Equals(current, g.Key, StringComparison.OrdinalIgnoreCase)) kept.Add(tv);
                    }
                    if (g.Value.Count > 1) kept.AddRange(g.Value);
                    _xdata = kept;
                }
            }
        }

        public ResultBuffer GetXDataForApplication(string appName)
        {
            var result = new List<TypedValue>();
            string current = null;
            foreach (var tv in _xdata)
            {
                if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName) current = (string)tv.Value;
                if (string.Equals(current, appName, StringComparison.OrdinalIgnoreCase)) result.Add(tv);
            }
            return result.Count == 0 ? null : new ResultBuffer(result.ToArray());
        }
    }

    public enum DxfCode : short
    {
        Start = 0,
        Text = 1,
        XTextString = 3,
        Handle = 5,
        LayerName = 8,
        XCoordinate = 10,
        Real = 40,
        Int16 = 70,
        Int32 = 90,
        Int64 = 160,
        Bool = 290,
        ExtendedDataAsciiString = 1000,
        ExtendedDataRegAppName = 1001,
        ExtendedDataControlString = 1002,
        ExtendedDataLayerName = 1003,
        ExtendedDataBinaryChunk = 1004,
        ExtendedDataHandle = 1005,
        ExtendedDataXCoordinate = 1010,
        ExtendedDataReal = 1040,
        ExtendedDataDist = 1041,
        ExtendedDataScale = 1042,
        ExtendedDataInteger16 = 1070,
        ExtendedDataInteger32 = 1071,
    }

    public partial struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => "(" + TypeCode + "," + Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture) + ")";
    }

    public partial class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> _values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { _values.AddRange(values); }
        public void Add(TypedValue value) => _values.Add(value);
        public TypedValue[] AsArray() => _values.ToArray();
        public ResultBufferEnumerator GetEnumerator() => new ResultBufferEnumerator(_values);
        IEnumerator<TypedValue> IEnumerable<TypedValue>.GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _values.GetEnumerator();
        public void Dispose() { }
    }

    public partial class ResultBufferEnumerator : IEnumerator<TypedValue>
    {
        private readonly List<TypedValue> _values;
        private int _index = -1;
        internal ResultBufferEnumerator(List<TypedValue> values) { _values = values; }
        public TypedValue Current => _values[_index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_index < _values.Count;
        public void Reset() => _index = -1;
        public void Dispose() { }
    }

    public partial class Xrecord : DBObject
    {
        private TypedValue[] _data;
        public ResultBuffer Data
        {
            get => _data == null ? null : new ResultBuffer(_data);
            set => _data = value?.AsArray();
        }
    }

    public partial struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public partial class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private SortedDictionary<string, ObjectId> _entries = new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        private IEnumerable<KeyValuePair<string, ObjectId>> Live => _entries.Where(e => !e.Value.IsErased);

        public bool Contains(string key) => _entries.TryGetValue(key, out var id) && !id.IsErased;
        public bool Contains(ObjectId id) => Live.Any(e => e.Value == id);

        public ObjectId GetAt(string key) =>
            Contains(key) ? _entries[key] : throw new AcException(ErrorStatus.KeyNotFound, key);

        public ObjectId SetAt(string key, DBObject value)
        {
            Database.TransactionManager.TopTransaction?.Save(this);
            if (_entries.TryGetValue(key, out var old) && old != value.ObjectId && !old.IsErased) old.Target.Erase();
            var id = Database.AddDBObject(value);
            value.OwnerId = ObjectId;
            _entries[key] = id;
            return id;
        }

        public ObjectId Remove(string key)
        {
            var id = GetAt(key);
            Database.TransactionManager.TopTransaction?.Save(this);
            _entries.Remove(key);
            return id;
        }

        public void Remove(ObjectId id)
        {
            foreach (var e in _entries.Where(e => e.Value == id).ToList()) Remove(e.Key);
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
            Live.Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private Dictionary<string, ObjectId> _records = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        private List<ObjectId> _order = new List<ObjectId>();

        public ObjectId this[string name] =>
            Has(name) ? _records[name] : throw new AcException(ErrorStatus.KeyNotFound, name);

        public bool Has(string name) => _records.TryGetValue(name, out var id) && !id.IsErased;
        public bool Has(ObjectId id) => _order.Contains(id) && !id.IsErased;

        public ObjectId Add(SymbolTableRecord record)
        {
            if (string.IsNullOrEmpty(record.Name)) throw new AcException(ErrorStatus.InvalidInput, "empty name");
            // A name that is already in the table throws DuplicateKey in this stub; AutoCAD
            // reports eDuplicateRecordName for this case.
            if (Has(record.Name)) throw new AcException(ErrorStatus.DuplicateKey, record.Name);
            Database.TransactionManager.TopTransaction?.Save(this);
            var id = Database.AddDBObject(record);
            record.OwnerId = ObjectId;
            _records[record.Name] = id;
            _order.Add(id);
            return id;
        }

        /// <summary>Keeps the name index when a record is renamed.</summary>
        internal void Rename(SymbolTableRecord record, string oldName)
        {
            if (oldName != null && _records.TryGetValue(oldName, out var id) && id == record.ObjectId) _records.Remove(oldName);
            _records[record.Name] = record.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _order.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class SymbolTableRecord : DBObject
    {
        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                string old = _name;
                _name = value;
                (OwnerId.Target as SymbolTable)?.Rename(this, old);
            }
        }
    }

    public partial class BlockTable : SymbolTable { }
    public partial class LayerTable : SymbolTable { }
    public partial class RegAppTable : SymbolTable { }
    public partial class TextStyleTable : SymbolTable { }
    public partial class LinetypeTable : SymbolTable { }
    public partial class RegAppTableRecord : SymbolTableRecord { }

    public partial class LinetypeTableRecord : SymbolTableRecord { }

    public partial class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "";
        public double TextSize { get; set; }
        public double XScale { get; set; } = 1;
    }

    public partial class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public ObjectId LinetypeObjectId { get; set; }
    }

    public partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private List<ObjectId> _entities = new List<ObjectId>();

        public Geometry.Point3d Origin { get; set; }

        public ObjectId AppendEntity(Entity entity)
        {
            if (Database == null) throw new AcException(ErrorStatus.NullObjectId, "block not in a database");
            Database.TransactionManager.TopTransaction?.Save(this);
            var id = Database.AddDBObject(entity);
            entity.OwnerId = ObjectId;
            _entities.Add(id);
            entity.OnAppended();
            return id;
        }

        /// <summary>Live references to this block (nested ones included when asked).</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            // Both arguments are ignored: only live references whose BlockTableRecord is this
            // block itself are listed. AutoCAD, given directOnly false, also reports nested
            // references, which this stub never returns despite its summary.
            var ids = new ObjectIdCollection();
            foreach (var o in Database.Objects)
                if (o is BlockReference br && !br.IsErased && br.BlockTableRecord == ObjectId && !br.OwnerId.IsNull && !br.OwnerId.IsErased)
                    ids.Add(br.ObjectId);
            return ids;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _entities.Where(id => !id.IsErased && id.Target != null).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1,
        LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15,
        LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35,
        LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70,
        LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120,
        LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211,
    }
}
