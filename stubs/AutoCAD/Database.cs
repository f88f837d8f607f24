// Stand-in for AutoCAD's drawing database (Autodesk.AutoCAD.DatabaseServices), not the real product:
// handles, ObjectIds, transactions that undo what they added and changed unless committed, symbol
// tables, dictionaries, extension dictionaries, Xrecords and groups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    /// <summary>
    /// Only four DxfCode members exist in this stub; AutoCAD's enum has many more group codes.
    /// </summary>
    public enum DxfCode { Start = 0, Text = 1, ExtendedDataRegAppName = 1001, BinaryChunk = 310 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId
    {
        internal ObjectId(DBObject o) { Object = o; }
        internal DBObject Object;
        public static ObjectId Null => default;
        public bool IsNull => Object == null;
        public bool IsErased => Object != null && Object.IsErased;
        public Handle Handle => Object == null ? default : Object.Handle;
        public static bool operator ==(ObjectId a, ObjectId b) => ReferenceEquals(a.Object, b.Object);
        public static bool operator !=(ObjectId a, ObjectId b) => !(a == b);
        public override bool Equals(object obj) => obj is ObjectId id && id == this;
        public override int GetHashCode() => Object == null ? 0 : Object.GetHashCode();
        public override string ToString() => "(" + Handle.Value + ")";
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : DisposableWrapper, IEnumerable
    {
        readonly List<TypedValue> values;
        public ResultBuffer(params TypedValue[] values) { this.values = values.ToList(); }
        public TypedValue[] AsArray() => values.ToArray();
        public IEnumerator GetEnumerator() => values.GetEnumerator();
    }

    public abstract class DBObject : GraphicsInterface.Drawable
    {
        internal Database database; internal long handle; internal ObjectId owner, extension; internal bool erased, writable;
        public Database Database => database;
        public Handle Handle => new Handle(handle);
        public ObjectId ObjectId => database == null ? ObjectId.Null : new ObjectId(this);
        public ObjectId OwnerId => owner;
        public bool IsErased => erased;
        public bool IsWriteEnabled => writable;
        public ObjectId ExtensionDictionary => extension;
        public void CreateExtensionDictionary()
        {
            if (!extension.IsNull) return;
            var dictionary = new DBDictionary(); database.Register(dictionary, ObjectId); extension = dictionary.ObjectId;
        }
        /// <summary>
        /// Erase works here on an object opened only for read, whereas AutoCAD throws
        /// eNotOpenForWrite in that case.
        /// </summary>
        public void Erase() { database?.Touch(this); erased = true; }
        public void UpgradeOpen() { database?.Touch(this); writable = true; }
        public override object Clone()
        {
            var copy = (DBObject)Snapshot(this); copy.database = null; copy.handle = 0; copy.owner = copy.extension = ObjectId.Null; copy.erased = false; copy.writable = true;
            return copy;
        }

        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type type)
        {
            lock (fields)
            {
                if (fields.TryGetValue(type, out var found)) return found;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType) list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                return fields[type] = list.ToArray();
            }
        }
        /// <summary>A copy whose lists and dictionaries are its own, so later edits of the original leave it as it was.</summary>
        internal static object Snapshot(DBObject source)
        {
            var copy = RuntimeHelpers.Clone(source);
            foreach (var f in Fields(source.GetType()))
            {
                var value = f.GetValue(source);
                if (value is Array array) f.SetValue(copy, array.Clone());
                else if (value is SortedDictionary<string, ObjectId> sorted) f.SetValue(copy, new SortedDictionary<string, ObjectId>(sorted, sorted.Comparer));
                else if (value != null && value.GetType().IsGenericType && (value is IList || value is IDictionary)) f.SetValue(copy, Activator.CreateInstance(value.GetType(), value));
            }
            return copy;
        }
        internal static void Restore(DBObject target, object snapshot) { foreach (var f in Fields(target.GetType())) f.SetValue(target, f.GetValue(snapshot)); }
    }

    static class RuntimeHelpers
    {
        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        public static object Clone(object o) => memberwise.Invoke(o, null);
    }

    public sealed class Database : RXObject
    {
        readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        long next = 1;
        internal readonly List<Transaction> open = new List<Transaction>();
        /// <summary>A new drawing: model and paper space, layer 0, text style Standard, the named-objects and group dictionaries.</summary>
        public Database()
        {
            TransactionManager = new DatabaseTransactionManager(this);
            var named = new DBDictionary(); Register(named, ObjectId.Null); NamedObjectsDictionaryId = named.ObjectId;
            var groups = new DBDictionary(); named.SetAt("ACAD_GROUP", groups); GroupDictionaryId = groups.ObjectId;
            var layouts = new DBDictionary(); named.SetAt("ACAD_LAYOUT", layouts);
            var blocks = new BlockTable(); Register(blocks, ObjectId.Null); BlockTableId = blocks.ObjectId;
            foreach (var name in new[] { BlockTableRecord.ModelSpace, BlockTableRecord.PaperSpace })
            {
                var space = new BlockTableRecord { Name = name }; blocks.Add(space);
                var layout = new Layout { LayoutName = name == BlockTableRecord.ModelSpace ? "Model" : "Layout1", BlockTableRecordId = space.ObjectId }; layouts.SetAt(layout.LayoutName, layout); space.LayoutId = layout.ObjectId;
            }
            var layers = new LayerTable(); Register(layers, ObjectId.Null); LayerTableId = layers.ObjectId; layers.Add(new LayerTableRecord { Name = "0" });
            var styles = new TextStyleTable(); Register(styles, ObjectId.Null); TextStyleTableId = styles.ObjectId; styles.Add(new TextStyleTableRecord { Name = "Standard" });
            CurrentSpaceId = blocks[BlockTableRecord.ModelSpace];
        }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId GroupDictionaryId { get; }
        public ObjectId CurrentSpaceId { get; internal set; }
        public string FingerprintGuid { get; set; } = Guid.NewGuid().ToString("B").ToUpperInvariant();
        public TransactionManager TransactionManager { get; }
        /// <summary>
        /// createIfNotFound and identifier are ignored in this stub, so an unknown handle always
        /// throws eUnknownHandle. In AutoCAD, createIfNotFound set to true gives a new ObjectId for
        /// an unknown handle.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (objects.TryGetValue(objHandle.Value, out var o)) return o.ObjectId;
            throw new Runtime.Exception("eUnknownHandle");
        }
        internal IEnumerable<DBObject> Objects => objects.Values;
        /// <summary>Gives a new object its handle and owner; the open transaction takes it back if it does not commit.</summary>
        internal void Register(DBObject o, ObjectId owner)
        {
            if (o.database != null) return;
            o.database = this; o.handle = next++; o.owner = owner; o.writable = true; objects[o.handle] = o;
            if (open.Count > 0) open[open.Count - 1].added.Add(o);
        }
        internal void Unregister(DBObject o) { objects.Remove(o.handle); o.erased = true; }
        internal void Touch(DBObject o) { if (open.Count > 0) open[open.Count - 1].Keep(o); }
    }

    public abstract class TransactionManager : RXObject
    {
        internal TransactionManager(Database db) { this.db = db; }
        readonly Database db;
        public Transaction TopTransaction => db.open.LastOrDefault();
        public Transaction StartTransaction() { var t = new Transaction(db); db.open.Add(t); return t; }
        public OpenCloseTransaction StartOpenCloseTransaction() { var t = new OpenCloseTransaction(db); db.open.Add(t); return t; }
    }
    sealed class DatabaseTransactionManager : TransactionManager { public DatabaseTransactionManager(Database db) : base(db) { } }

    public class Transaction : RXObject
    {
        internal Transaction(Database db) { this.db = db; }
        readonly Database db; bool committed, ended;
        internal readonly List<DBObject> added = new List<DBObject>();
        readonly List<KeyValuePair<DBObject, object>> kept = new List<KeyValuePair<DBObject, object>>();
        readonly HashSet<DBObject> keptSet = new HashSet<DBObject>();
        internal void Keep(DBObject o) { if (!added.Contains(o) && keptSet.Add(o)) kept.Add(new KeyValuePair<DBObject, object>(o, DBObject.Snapshot(o))); }
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull) throw new Runtime.Exception("eNullObjectId");
            if (id.IsErased && !openErased) throw new Runtime.Exception("eWasErased");
            var o = id.Object;
            // ForRead and ForNotify return the object without marking it writable, but nothing in
            // this stub stops edits to it. AutoCAD throws eNotOpenForWrite when an object opened
            // for read is modified.
            if (mode == OpenMode.ForWrite) { db.Touch(o); o.writable = true; }
            return o;
        }
        /// <summary>
        /// With add true this stub does nothing, since Register already handed the object to the
        /// open transaction. In AutoCAD this call is what puts a newly created object under the
        /// transaction.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (!add && obj.database != null) db.Unregister(obj); }
        public void Commit()
        {
            committed = true;
            int i = db.open.IndexOf(this);
            // A nested transaction hands its changes to the one around it, which may still undo them.
            if (i > 0) { var outer = db.open[i - 1]; outer.added.AddRange(added); foreach (var k in kept) if (!outer.added.Contains(k.Key) && outer.keptSet.Add(k.Key)) outer.kept.Add(k); }
            End();
        }
        void End()
        {
            if (ended) return; ended = true;
            foreach (var o in added.Concat(kept.Select(k => k.Key))) o.writable = false;
            db.open.Remove(this);
        }
        protected override void Dispose(bool disposing)
        {
            if (ended) return;
            // Nested transactions still open are ended with this one.
            foreach (var inner in db.open.Skip(db.open.IndexOf(this) + 1).Reverse().ToList()) inner.Dispose();
            if (!committed)
            {
                for (int i = kept.Count - 1; i >= 0; i--) DBObject.Restore(kept[i].Key, kept[i].Value);
                foreach (var o in added) db.Unregister(o);
            }
            End();
        }
    }

    public class OpenCloseTransaction : Transaction { internal OpenCloseTransaction(Database db) : base(db) { } }

    public sealed class HostApplicationServices : RXObject
    {
        HostApplicationServices() { }
        public static Database WorkingDatabase { get; set; }
    }

    public abstract class SymbolTableRecord : DBObject { public string Name { get; set; } = ""; }

    public sealed class SymbolTableEnumerator : IEnumerator
    {
        readonly IEnumerator<ObjectId> ids;
        internal SymbolTableEnumerator(IEnumerable<ObjectId> ids) { this.ids = ids.ToList().GetEnumerator(); }
        public ObjectId Current => ids.Current;
        object IEnumerator.Current => Current;
        public bool MoveNext() => ids.MoveNext();
        public void Reset() => throw new NotSupportedException();
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        internal List<ObjectId> records = new List<ObjectId>();
        public ObjectId Add(SymbolTableRecord value)
        {
            if (string.IsNullOrEmpty(value.Name) || Has(value.Name)) throw new Runtime.Exception("eDuplicateRecordName");
            database.Touch(this); database.Register(value, ObjectId); records.Add(value.ObjectId); return value.ObjectId;
        }
        public bool Has(string key) => records.Any(r => !r.IsErased && string.Equals(((SymbolTableRecord)r.Object).Name, key, StringComparison.OrdinalIgnoreCase));
        public ObjectId this[string key] => records.FirstOrDefault(r => !r.IsErased && string.Equals(((SymbolTableRecord)r.Object).Name, key, StringComparison.OrdinalIgnoreCase)) is var id && !id.IsNull ? id : throw new Runtime.Exception("eKeyNotFound");
        public SymbolTableEnumerator GetEnumerator() => new SymbolTableEnumerator(records.Where(r => !r.IsErased));
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space", PaperSpace = "*Paper_Space";
        internal List<ObjectId> entities = new List<ObjectId>();
        public bool IsLayout => Name.StartsWith("*Model_Space") || Name.StartsWith("*Paper_Space");
        public ObjectId LayoutId { get; set; }
        public ObjectId AppendEntity(Entity entity)
        {
            database.Touch(this); database.Register(entity, ObjectId); entity.owner = ObjectId; entities.Add(entity.ObjectId);
            if (entity.layer == null) entity.layer = "0";
            return entity.ObjectId;
        }
        public IEnumerator GetEnumerator() => entities.Where(e => !e.IsErased).ToList().GetEnumerator();
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public LayerTableRecord() { }
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public bool IsOff { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public TextStyleTableRecord() { }
        public GraphicsInterface.FontDescriptor Font { get; set; }
        public double TextSize { get; set; }
        public double XScale { get; set; } = 1;
    }

    public abstract class AbstractViewTableRecord : SymbolTableRecord
    {
        public Geometry.Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 1;
        public double Width { get; set; } = 1;
        public Geometry.Point3d Target { get; set; }
        public Geometry.Vector3d ViewDirection { get; set; } = Geometry.Vector3d.ZAxis;
        public double ViewTwist { get; set; }
    }
    public sealed class ViewTableRecord : AbstractViewTableRecord { }

    public sealed class Layout : DBObject
    {
        public string LayoutName { get; set; } = "";
        internal ObjectId BlockTableRecordId;
    }

    public abstract class LayoutManager : RXObject
    {
        sealed class Manager : LayoutManager { }
        public static LayoutManager Current { get; } = new Manager();
        /// <summary>
        /// Setting CurrentLayout only stores the name in this stub; in AutoCAD it switches the
        /// drawing to that layout.
        /// </summary>
        public string CurrentLayout { get; set; } = "Model";
    }

    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public sealed class DbDictionaryEnumerator : IEnumerator
    {
        readonly IEnumerator<DBDictionaryEntry> entries;
        internal DbDictionaryEnumerator(IEnumerable<DBDictionaryEntry> entries) { this.entries = entries.ToList().GetEnumerator(); }
        public DBDictionaryEntry Current => entries.Current;
        object IEnumerator.Current => Current;
        public bool MoveNext() => entries.MoveNext();
        public void Reset() => throw new NotSupportedException();
    }

    /// <summary>Entries sorted by key, keys compared without case, as in a drawing.</summary>
    public sealed class DBDictionary : DBObject, IEnumerable
    {
        internal SortedDictionary<string, ObjectId> entries = new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        public DBDictionary() { }
        public bool Contains(string entryName) => entries.TryGetValue(entryName, out var id) && !id.IsErased;
        public ObjectId GetAt(string entryName) => Contains(entryName) ? entries[entryName] : throw new Runtime.Exception("eKeyNotFound");
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            database.Touch(this);
            if (entries.TryGetValue(searchKey, out var old) && old.Object != newValue && !old.IsErased) { database.Touch(old.Object); old.Object.erased = true; }
            database.Register(newValue, ObjectId); newValue.owner = ObjectId; entries[searchKey] = newValue.ObjectId; return newValue.ObjectId;
        }
        /// <summary>
        /// Remove returns nothing in this stub, while AutoCAD's Remove(string) returns the removed
        /// entry's ObjectId.
        /// </summary>
        public void Remove(string key) { database.Touch(this); entries.Remove(key); }
        public DbDictionaryEnumerator GetEnumerator() => new DbDictionaryEnumerator(entries.Where(e => !e.Value.IsErased).Select(e => new DBDictionaryEntry(e.Key, e.Value)));
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Xrecord : DBObject
    {
        public Xrecord() { }
        public ResultBuffer Data { get; set; }
    }

    public sealed class Group : DBObject
    {
        internal List<ObjectId> members = new List<ObjectId>();
        public Group(string grpDesc, bool selectable) { Description = grpDesc; Selectable = selectable; }
        internal string Description;
        public bool Selectable { get; set; }
        public void Append(ObjectId id) { if (!members.Contains(id)) members.Add(id); }
        public void Remove(ObjectId id) => members.Remove(id);
        public ObjectId[] GetAllEntityIds() => members.Where(m => !m.IsErased).ToArray();
    }

    public sealed class DBObjectCollection : DisposableWrapper, IEnumerable
    {
        internal readonly List<DBObject> items = new List<DBObject>();
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
