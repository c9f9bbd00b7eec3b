// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): plain bookkeeping, not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum MeasurementValue { English = 0, Metric = 1 }
    public enum FindFileHint { Default = 0, FontFile, CompiledShapeFile, TrueTypeFontFile, EmbeddedImageFile, XRefDrawing, PatternFile, ARXApplication, FontMapFile }

    public struct Handle : IEquatable<Handle>
    {
        public long Value { get; }
        public Handle(long value) { Value = value; }
        public bool Equals(Handle o) => Value == o.Value;
        public override bool Equals(object o) => o is Handle h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString("X");
    }

    // An id refers to its object directly; it is null for objects that are not in a database.
    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly DBObject Obj;
        internal ObjectId(DBObject obj) { Obj = obj; }
        public static ObjectId Null => default;
        public bool IsNull => Obj == null;
        public bool IsValid => Obj?.Database != null;
        public bool IsErased => Obj != null && Obj.IsErased;
        public Database Database => Obj?.Database;
        public Handle Handle => Obj?.Handle ?? default;
        public RXClass ObjectClass => Obj == null ? null : RXClass.GetClass(Obj.GetType());
        public DBObject GetObject(OpenMode mode) => Obj.Database.TransactionManager.GetObject(this, mode);
        public bool Equals(ObjectId o) => ReferenceEquals(Obj, o.Obj);
        public override bool Equals(object o) => o is ObjectId id && Equals(id);
        public override int GetHashCode() => Obj == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Obj);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + (Obj == null ? "0" : Obj.Handle.ToString()) + ")";
    }

    public struct Extents3d
    {
        Point3d _min, _max;
        public Extents3d(Point3d min, Point3d max) { _min = min; _max = max; }
        public Point3d MinPoint => _min;
        public Point3d MaxPoint => _max;
        public void AddPoint(Point3d p) { _min = new Point3d(Math.Min(_min.X, p.X), Math.Min(_min.Y, p.Y), Math.Min(_min.Z, p.Z)); _max = new Point3d(Math.Max(_max.X, p.X), Math.Max(_max.Y, p.Y), Math.Max(_max.Z, p.Z)); }
        internal IEnumerable<Point3d> Corners() { for (int i = 0; i < 8; i++) yield return new Point3d((i & 1) == 0 ? _min.X : _max.X, (i & 2) == 0 ? _min.Y : _max.Y, (i & 4) == 0 ? _min.Z : _max.Z); }
        public override string ToString() => $"({_min},{_max})";
    }

    public struct TypedValue : IEquatable<TypedValue>
    {
        public short TypeCode { get; }
        public object Value { get; }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public bool Equals(TypedValue o) => TypeCode == o.TypeCode && Equals(Value, o.Value);
        public override bool Equals(object o) => o is TypedValue t && Equals(t);
        public override int GetHashCode() => TypeCode ^ (Value?.GetHashCode() ?? 0);
        public override string ToString() => $"({TypeCode},{Value})";
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        readonly List<TypedValue> _values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { _values.AddRange(values); }
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// This body is empty in the stub. AutoCAD's ResultBuffer releases its unmanaged data here.
        /// </summary>
        public void Dispose() { }
    }

    public class ObjectEventArgs : EventArgs { public DBObject DBObject { get; } public ObjectEventArgs(DBObject o) { DBObject = o; } }
    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public class ObjectErasedEventArgs : EventArgs { public DBObject DBObject { get; } public bool Erased { get; } public ObjectErasedEventArgs(DBObject o, bool erased) { DBObject = o; Erased = erased; } }
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

    public abstract class DBObject : RXObject
    {
        internal List<DBObject> Kids;   // owned objects: table records, block entities, dictionary entries, vertices, attributes
        internal List<DBObject> KidList => Kids ?? (Kids = new List<DBObject>());
        public Database Database { get; internal set; }
        public Handle Handle { get; internal set; }
        public ObjectId OwnerId { get; internal set; }
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public bool IsErased { get; internal set; }
        public bool IsDisposed { get; private set; }
        public bool IsWriteEnabled { get => Database == null || _write; internal set => _write = value; }
        bool _write;

        internal void CheckWrite() { if (!IsWriteEnabled) throw new Exception(ErrorStatus.NotOpenForWrite); }
        internal ObjectId AddKid(DBObject kid)
        {
            if (kid.Database != null) throw new Exception(ErrorStatus.AlreadyInDb);
            KidList.Add(kid);
            if (Database != null) Database.AddObject(kid, this);
            return kid.ObjectId;
        }
        internal IEnumerable<ObjectId> LiveKidIds() => (Kids ?? new List<DBObject>()).Where(k => !k.IsErased && k.Database != null).Select(k => k.ObjectId).ToList();

        public void UpgradeOpen() { var t = Database?.TransactionManager.TopTransaction; if (t != null) t.MarkWrite(this); else _write = true; }
        public void Erase() => Erase(true);
        public void Erase(bool erasing)
        {
            CheckWrite();
            if (IsErased == erasing) return;
            IsErased = erasing;
            Database?.RaiseErased(this, erasing);
        }
        // A resident object stays usable (the database holds it); only a free-standing object is disposed.
        public override void Dispose() { if (Database == null) IsDisposed = true; }
        public override object Clone()
        {
            var c = (DBObject)MemberwiseClone();
            c.Database = null; c.Handle = default; c.OwnerId = ObjectId.Null; c.IsErased = false; c.IsDisposed = false; c._write = false;
            c.Kids = Kids?.Select(k => (DBObject)k.Clone()).ToList();
            c.CopyState(this);
            return c;
        }
        // Deep-copies the mutable state of a clone.
        protected internal virtual void CopyState(DBObject source) { }
        public override string ToString() => GetType().Name + ObjectId;
    }

    public class Database : IDisposable
    {
        readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        long _nextHandle = 1;
        public event ObjectEventHandler ObjectAppended;
        public event ObjectEventHandler ObjectModified;
        public event ObjectErasedEventHandler ObjectErased;

        public TransactionManager TransactionManager { get; }
        public string Filename { get; set; } = "";
        public bool IsDisposed { get; private set; }
        public MeasurementValue Measurement { get; set; } = MeasurementValue.Metric;
        public ObjectId BlockTableId { get; } public ObjectId LayerTableId { get; } public ObjectId LinetypeTableId { get; }
        public ObjectId TextStyleTableId { get; } public ObjectId DimStyleTableId { get; } public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId ByLayerLinetype { get; } public ObjectId ByBlockLinetype { get; } public ObjectId ContinuousLinetype { get; }
        public ObjectId Clayer { get; set; } public ObjectId Celtype { get; set; } public ObjectId Textstyle { get; set; } public ObjectId Dimstyle { get; set; }
        public ObjectId CurrentSpaceId => ((BlockTable)BlockTableId.Obj)[BlockTableRecord.ModelSpace];

        public Database() : this(true, false) { }
        /// <summary>
        /// Both arguments are ignored, so this stub always builds layer 0, the Standard styles and
        /// both layouts. In AutoCAD, buildDefaultDrawing set to false gives an empty database meant
        /// to be filled by ReadDwgFile.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager();
            var nod = new DBDictionary(); NamedObjectsDictionaryId = AddObject(nod, null);
            BlockTableId = AddObject(new BlockTable(), null); LayerTableId = AddObject(new LayerTable(), null); LinetypeTableId = AddObject(new LinetypeTable(), null);
            TextStyleTableId = AddObject(new TextStyleTable(), null); DimStyleTableId = AddObject(new DimStyleTable(), null);
            var lt = (SymbolTable)LinetypeTableId.Obj;
            ByBlockLinetype = lt.AddKid(new LinetypeTableRecord { Name = "ByBlock" });
            Celtype = ByLayerLinetype = lt.AddKid(new LinetypeTableRecord { Name = "ByLayer" });
            ContinuousLinetype = lt.AddKid(new LinetypeTableRecord { Name = "Continuous", AsciiDescription = "Solid line" });
            Clayer = ((SymbolTable)LayerTableId.Obj).AddKid(new LayerTableRecord { Name = "0", LinetypeObjectId = ContinuousLinetype });
            Textstyle = ((SymbolTable)TextStyleTableId.Obj).AddKid(new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
            Dimstyle = ((SymbolTable)DimStyleTableId.Obj).AddKid(new DimStyleTableRecord { Name = "Standard" });
            var bt = (SymbolTable)BlockTableId.Obj;
            var layouts = new DBDictionary(); nod.AddEntry("ACAD_LAYOUT", layouts);
            foreach (var (space, layout) in new[] { (BlockTableRecord.ModelSpace, "Model"), (BlockTableRecord.PaperSpace, "Layout1") })
            {
                var btr = new BlockTableRecord { Name = space }; bt.AddKid(btr);
                var lo = new Layout { LayoutName = layout, BlockTableRecordId = btr.ObjectId, TabOrder = layouts.Count };
                btr.LayoutId = layouts.AddEntry(layout, lo);
            }
        }

        internal ObjectId AddObject(DBObject o, DBObject owner) { Attach(o, owner); TransactionManager.TopTransaction?.MarkWrite(o); return o.ObjectId; }
        void Attach(DBObject o, DBObject owner)
        {
            o.Database = this; o.Handle = new Handle(_nextHandle++); o.OwnerId = owner?.ObjectId ?? ObjectId.Null;
            _objects[o.Handle.Value] = o;
            if (o.Kids != null) foreach (var k in o.Kids) if (k.Database == null) Attach(k, o);
            ObjectAppended?.Invoke(this, new ObjectEventArgs(o));
        }
        internal void RaiseModified(DBObject o) => ObjectModified?.Invoke(this, new ObjectEventArgs(o));
        internal void RaiseErased(DBObject o, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(o, erased));
        // Undoes the addition of an object (and what it owns) whose transaction was aborted.
        internal void Rollback(DBObject o)
        {
            if (o.Database != this || o.IsErased) return;
            (o.OwnerId.Obj)?.Kids?.Remove(o);
            Forget(o);
            RaiseErased(o, true);
        }
        void Forget(DBObject o) { _objects.Remove(o.Handle.Value); o.IsErased = true; foreach (var k in o.Kids ?? new List<DBObject>()) Forget(k); }
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier) => TryGetObjectId(objHandle, out var id) ? id : ObjectId.Null;
        public bool TryGetObjectId(Handle handle, out ObjectId id) { id = _objects.TryGetValue(handle.Value, out var o) ? o.ObjectId : ObjectId.Null; return !id.IsNull; }
        internal IEnumerable<DBObject> AllObjects => _objects.Values;
        internal void Rename(SymbolTableRecord record, string oldName)
        {
            foreach (var e in AllObjects.OfType<Entity>())
                if (record is LayerTableRecord && string.Equals(e.Layer, oldName, StringComparison.OrdinalIgnoreCase)) e.Layer = record.Name;
                else if (record is LinetypeTableRecord && string.Equals(e.Linetype, oldName, StringComparison.OrdinalIgnoreCase)) e.Linetype = record.Name;
        }
        /// <summary>
        /// This only sets a flag, so the objects stay registered and usable. AutoCAD frees a
        /// disposed database together with its objects.
        /// </summary>
        public void Dispose() => IsDisposed = true;
    }

    public class Transaction : IDisposable
    {
        readonly TransactionManager _tm;
        readonly List<DBObject> _new = new List<DBObject>(), _opened = new List<DBObject>();
        bool _ended;
        internal Transaction(TransactionManager tm) { _tm = tm; }
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull) throw new Exception(ErrorStatus.NullObjectId);
            var o = id.Obj;
            if (o.IsErased && !openErased) throw new Exception(ErrorStatus.WasErased);
            // forceOpenOnLockedLayer is ignored and no layer's IsLocked is checked, so an entity
            // on a locked layer opens for write here. AutoCAD throws eOnLockedLayer unless
            // forceOpenOnLockedLayer is true.
            if (mode == OpenMode.ForWrite) MarkWrite(o);
            return o;
        }
        internal void MarkWrite(DBObject o) { o.IsWriteEnabled = true; if (!_opened.Contains(o)) _opened.Add(o); }
        // Only an object already in a database (appended to its owner) can be handed to the transaction.
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (!add) { _new.Remove(obj); return; }
            if (obj.Database == null) throw new Exception(ErrorStatus.NotInDatabase);
            if (!_new.Contains(obj)) _new.Add(obj); MarkWrite(obj);
        }
        void End() { _ended = true; _tm.Pop(this); foreach (var o in _opened) o.IsWriteEnabled = false; }
        public void Commit()
        {
            End();
            foreach (var o in _opened) if (!_new.Contains(o) && !o.IsErased && o.Database != null) o.Database.RaiseModified(o);
            _tm.RaiseEnded(this);
        }
        /// <summary>
        /// Abort here only removes objects added during the transaction. Changes and erasures made
        /// through objects it opened stay in place, whereas AutoCAD's abort restores every object
        /// the transaction opened for write.
        /// </summary>
        public void Abort() { End(); for (int i = _new.Count - 1; i >= 0; i--) _new[i].Database?.Rollback(_new[i]); _tm.RaiseEnded(this); }
        public void Dispose() { if (!_ended) Abort(); }
    }

    public class TransactionManager
    {
        readonly List<Transaction> _stack = new List<Transaction>();
        // Raised after a transaction has committed (its modification events sent) or aborted.
        public event EventHandler TransactionEnded;
        internal void RaiseEnded(Transaction t) => TransactionEnded?.Invoke(t, EventArgs.Empty);
        public Transaction StartTransaction() { var t = new Transaction(this); _stack.Add(t); return t; }
        public Transaction TopTransaction => _stack.Count == 0 ? null : _stack[_stack.Count - 1];
        public int NumberOfActiveTransactions => _stack.Count;
        internal void Pop(Transaction t) => _stack.Remove(t);
        Transaction Top => TopTransaction ?? throw new Exception(ErrorStatus.NoActiveTransactions);
        public DBObject GetObject(ObjectId id, OpenMode mode) => Top.GetObject(id, mode);
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) => Top.AddNewlyCreatedDBObject(obj, add);
    }

    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; set; } = new HostApplicationServices();
        static Database _working;
        public static Database WorkingDatabase { get => _working ?? ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database; set => _working = value; }
        // Host part: folders searched after the drawing's own folder.
        public List<string> SupportPaths { get; } = new List<string>();
        public virtual string FindFile(string fileName, Database database, FindFileHint hint)
        {
            if (Path.IsPathRooted(fileName) && File.Exists(fileName)) return fileName;
            var dirs = new List<string>();
            if (!string.IsNullOrEmpty(database?.Filename)) dirs.Add(Path.GetDirectoryName(Path.GetFullPath(database.Filename)));
            dirs.AddRange(SupportPaths);
            foreach (var d in dirs) { var f = Path.Combine(d, fileName); if (File.Exists(f)) return f; }
            throw new Exception(ErrorStatus.FileNotFound, fileName);
        }
    }

    // ---- symbol tables ----
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal SymbolTableRecord Find(string name) => Kids?.OfType<SymbolTableRecord>().FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Has(string name) => Find(name) != null;
        public ObjectId this[string name] => (Find(name) ?? throw new Exception(ErrorStatus.KeyNotFound, name)).ObjectId;
        public ObjectId Add(SymbolTableRecord record)
        {
            CheckWrite();
            if (Has(record.Name)) throw new Exception(ErrorStatus.DuplicateRecordName, record.Name);
            return AddKid(record);
        }
        public IEnumerator<ObjectId> GetEnumerator() => LiveKidIds().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class LinetypeTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class DimStyleTable : SymbolTable { }

    public abstract class SymbolTableRecord : DBObject
    {
        string _name = "";
        // Entities name their layer and linetype; renaming a record in a drawing renames it on them too, as AutoCAD's id link does.
        public string Name { get => _name; set { var old = _name; _name = value; if (Database != null && old != value) Database.Rename(this, old); } }
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public ObjectId LinetypeObjectId { get; set; }
        public bool IsLocked { get; set; }
    }

    public class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; } = "";
    }


    public class TextStyleTableRecord : SymbolTableRecord
    {
        public FontDescriptor Font { get; set; } = new FontDescriptor("", false, false, 0, 0);
        public string FileName { get; set; } = "";
        public double TextSize { get; set; }
        public byte FlagBits { get; set; }
    }

    public class DimStyleTableRecord : SymbolTableRecord
    {
        public double Dimtxt { get; set; } = 2.5;
        public double Dimasz { get; set; } = 2.5;
        public double Dimscale { get; set; } = 1;
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        public ObjectId LayoutId { get; set; }
        public bool IsLayout => Name.StartsWith(ModelSpace, StringComparison.OrdinalIgnoreCase) || Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);
        public bool HasAttributeDefinitions => Kids != null && Kids.Any(k => k is AttributeDefinition && !k.IsErased);
        public ObjectId AppendEntity(Entity entity) { CheckWrite(); return AddKid(entity); }
        public IEnumerator<ObjectId> GetEnumerator() => LiveKidIds().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Layout : DBObject
    {
        public string LayoutName { get; set; } = "";
        public ObjectId BlockTableRecordId { get; set; }
        public int TabOrder { get; set; }
    }

    // ---- dictionaries and records ----
    public struct DBDictionaryEntry
    {
        public string Key { get; } public ObjectId Value { get; }
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        Dictionary<DBObject, string> _keys = new Dictionary<DBObject, string>();
        DBObject Find(string key) => Kids?.FirstOrDefault(k => !k.IsErased && string.Equals(_keys[k], key, StringComparison.OrdinalIgnoreCase));
        public int Count => Kids?.Count(k => !k.IsErased) ?? 0;
        public ObjectId GetAt(string key) => (Find(key) ?? throw new Exception(ErrorStatus.KeyNotFound, key)).ObjectId;
        public ObjectId SetAt(string key, DBObject value) { CheckWrite(); return AddEntry(key, value); }
        internal ObjectId AddEntry(string key, DBObject value)
        {
            var old = Find(key);
            if (old != null) { Kids.Remove(old); _keys.Remove(old); }
            _keys[value] = key;
            return AddKid(value);
        }
        protected internal override void CopyState(DBObject source) { var src = (DBDictionary)source; _keys = new Dictionary<DBObject, string>(); for (int i = 0; i < (Kids?.Count ?? 0); i++) _keys[Kids[i]] = src._keys[src.Kids[i]]; }
        public IEnumerator<DBDictionaryEntry> GetEnumerator() => (Kids ?? new List<DBObject>()).Where(k => !k.IsErased).Select(k => new DBDictionaryEntry(_keys[k], k.ObjectId)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Xrecord : DBObject
    {
        TypedValue[] _data = new TypedValue[0];
        public ResultBuffer Data { get => new ResultBuffer(_data); set => _data = value?.AsArray() ?? new TypedValue[0]; }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public struct FontDescriptor
    {
        public string TypeFace { get; } public bool Bold { get; } public bool Italic { get; } public int CharacterSet { get; } public int PitchAndFamily { get; }
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily) { TypeFace = typeFace; Bold = bold; Italic = italic; CharacterSet = characterSet; PitchAndFamily = pitchAndFamily; }
    }
}
