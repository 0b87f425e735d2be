// Stand-in for the CAD host's drawing database (Autodesk.AutoCAD.DatabaseServices objects, ids, tables,
// dictionaries, transactions, XData) and Autodesk.AutoCAD.Runtime's RXObject family, kept in memory; used by the plug-in in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>
    /// Dispose does nothing, and no equality operators are defined. In the host, Dispose releases
    /// the native object and == compares the wrapped native objects.
    /// </summary>
    public class DisposableWrapper : IDisposable { public virtual void Dispose() { } }

    public class RXObject : DisposableWrapper
    {
        public virtual object Clone() { return MemberwiseClone(); }
    }

    public class RXClass : RXObject
    {
        internal RXClass(string name, string dxf) { Name = name; DxfName = dxf; }
        public string Name { get; }
        public string DxfName { get; }
        static readonly Dictionary<string, string> names = new Dictionary<string, string> {
            { "DBText", "AcDbText|TEXT" }, { "DBDictionary", "AcDbDictionary|DICTIONARY" }, { "Solid3d", "AcDb3dSolid|3DSOLID" },
            { "Polyline", "AcDbPolyline|LWPOLYLINE" }, { "Polyline2d", "AcDb2dPolyline|POLYLINE" }, { "Polyline3d", "AcDb3dPolyline|POLYLINE" },
            { "Vertex2d", "AcDb2dVertex|VERTEX" }, { "BlockReference", "AcDbBlockReference|INSERT" }, { "MLeader", "AcDbMLeader|MULTILEADER" },
            { "RotatedDimension", "AcDbRotatedDimension|DIMENSION" }, { "Solid", "AcDbTrace|SOLID" }, { "DBObject", "AcDbObject|" },
            { "BlockTableRecord", "AcDbBlockTableRecord|BLOCK_RECORD" }, { "LayerTableRecord", "AcDbLayerTableRecord|LAYER" },
            { "LinetypeTableRecord", "AcDbLinetypeTableRecord|LTYPE" }, { "TextStyleTableRecord", "AcDbTextStyleTableRecord|STYLE" },
            { "DimStyleTableRecord", "AcDbDimStyleTableRecord|DIMSTYLE" }, { "RegAppTableRecord", "AcDbRegAppTableRecord|APPID" },
            { "ViewTableRecord", "AcDbViewTableRecord|VIEW" }, { "DrawOrderTable", "AcDbSortentsTable|SORTENTSTABLE" },
            { "MLeaderStyle", "AcDbMLeaderStyle|MLEADERSTYLE" }, { "Ray", "AcDbRay|RAY" }, { "Xline", "AcDbXline|XLINE" },
        };
        /// <summary>
        /// A new RXClass is built on every call, and nothing here overrides equality. Two results
        /// for one type are therefore different references and compare unequal with ==, whereas in
        /// the host a type's class compares equal, as in ObjectClass ==
        /// RXClass.GetClass(typeof(Line)).
        /// </summary>
        internal static RXClass Of(Type t)
        {
            string v;
            if (names.TryGetValue(t.Name, out v)) { var p = v.Split('|'); return new RXClass(p[0], p[1]); }
            return new RXClass("AcDb" + t.Name, t.Name.ToUpperInvariant());
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    using Autodesk.AutoCAD.Runtime;
    using AcEx = Autodesk.AutoCAD.Runtime.Exception;

    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum DxfCode { Operator = -4, Start = 0, Text = 1, ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001 }
    /// <summary>
    /// Only one file version exists, so SaveAs has nothing to choose from, unlike the host's enum
    /// of many releases.
    /// </summary>
    public enum DwgVersion { AC1032 = 33, Current = 33 }
    public enum DuplicateRecordCloning { Ignore = 1, Replace = 2 }
    public enum LineWeight
    {
        LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15, LineWeight018 = 18,
        LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35, LineWeight040 = 40, LineWeight050 = 50,
        LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70, LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100,
        LineWeight106 = 106, LineWeight120 = 120, LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211,
        ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3
    }
    /// <summary>
    /// Only millimetres exist here, with the host's value 4; the host's enum also has undefined,
    /// inches, feet and the other units.
    /// </summary>
    public enum UnitsValue { Millimeters = 4 }

    public struct Handle : IEquatable<Handle>
    {
        readonly long v;
        public Handle(long value) { v = value; }
        public long Value { get { return v; } }
        public override string ToString() { return v.ToString("X"); }
        public bool Equals(Handle o) { return v == o.v; }
        public override bool Equals(object o) { return o is Handle && ((Handle)o).v == v; }
        public override int GetHashCode() { return v.GetHashCode(); }
    }

    // An id is the object itself (plus its database); ids of different databases never compare equal.
    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly DBObject Obj;
        internal ObjectId(DBObject o) { Obj = o; }
        public static ObjectId Null { get { return default(ObjectId); } }
        public bool IsNull { get { return Obj == null; } }
        public bool IsValid { get { return Obj != null && Obj.db != null; } }
        public bool IsErased { get { return Obj != null && Obj.IsErased; } }
        public Handle Handle { get { return Obj == null ? default(Handle) : Obj.Handle; } }
        public Database Database { get { return Obj == null ? null : Obj.db; } }
        public RXClass ObjectClass { get { return Obj == null ? null : RXClass.Of(Obj.GetType()); } }
        /// <summary>
        /// Without an active transaction this stub still returns the object, counting a write open
        /// for ForWrite. The host's ObjectId.GetObject needs a top transaction and throws
        /// eNoActiveTransactions when there is none.
        /// </summary>
        public DBObject GetObject(OpenMode mode)
        {
            var db = Database;
            if (db == null) throw new AcEx("eNullObjectId");
            var tr = db.TransactionManager.TopTransaction;
            if (tr != null) return tr.GetObject(this, mode);
            if (mode == OpenMode.ForWrite) Obj.writeOpens++;
            return Obj;
        }
        public bool Equals(ObjectId o) { return ReferenceEquals(Obj, o.Obj); }
        public override bool Equals(object o) { return o is ObjectId && Equals((ObjectId)o); }
        public override int GetHashCode() { return Obj == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Obj); }
        public static bool operator ==(ObjectId a, ObjectId b) { return ReferenceEquals(a.Obj, b.Obj); }
        public static bool operator !=(ObjectId a, ObjectId b) { return !ReferenceEquals(a.Obj, b.Obj); }
        public override string ToString() { return "(" + (Obj == null ? 0 : Obj.handle) + ")"; }
    }

    public struct TypedValue
    {
        readonly short code; readonly object value;
        public TypedValue(int typeCode, object value) { code = (short)typeCode; this.value = value; }
        public short TypeCode { get { return code; } }
        public object Value { get { return value; } }
        public override string ToString() { return "(" + code + "," + value + ")"; }

        // The value converted to the type that the group code stores (as the host does when data is written).
        internal TypedValue Normalized()
        {
            int c = code;
            Type t = (c >= 0 && c <= 9) || (c >= 100 && c <= 109) || (c >= 300 && c <= 309) || (c >= 1000 && c <= 1009 && c != 1004) ? typeof(string)
                : (c >= 38 && c <= 59) || (c >= 140 && c <= 149) || (c >= 210 && c <= 239) || (c >= 1040 && c <= 1042) ? typeof(double)
                : (c >= 60 && c <= 79) || (c >= 170 && c <= 179) || (c >= 270 && c <= 289) || c == 1070 ? typeof(short)
                : (c >= 90 && c <= 99) || c == 1071 ? typeof(int) : (c >= 160 && c <= 169) ? typeof(long) : null;
            if (t == null || value == null || value.GetType() == t || !(value is IConvertible)) return this;
            return new TypedValue(c, Convert.ChangeType(value, t, System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    public class ResultBuffer : DisposableWrapper, IEnumerable
    {
        internal readonly List<TypedValue> items = new List<TypedValue>();
        public ResultBuffer(params TypedValue[] values) { if (values != null) items.AddRange(values); }
        public TypedValue[] AsArray() { return items.ToArray(); }
        public IEnumerator<TypedValue> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ObjectIdCollection : IEnumerable
    {
        readonly List<ObjectId> ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        internal ObjectIdCollection(IEnumerable<ObjectId> values) { ids.AddRange(values); }
        public int Add(ObjectId id) { ids.Add(id); return ids.Count - 1; }
        public int Count { get { return ids.Count; } }
        public ObjectId this[int i] { get { return ids[i]; } }
        public IEnumerator<ObjectId> GetEnumerator() { return ids.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return ids.GetEnumerator(); }
    }

    public class DBObjectCollection : DisposableWrapper, IEnumerable
    {
        readonly List<DBObject> items = new List<DBObject>();
        public int Add(DBObject o) { items.Add(o); return items.Count - 1; }
        public int Count { get { return items.Count; } }
        public DBObject this[int i] { get { return items[i]; } }
        public IEnumerator<DBObject> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class IdMapping : DisposableWrapper
    {
        internal readonly Dictionary<ObjectId, ObjectId> pairs = new Dictionary<ObjectId, ObjectId>();
    }

    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject o) { DBObject = o; }
        public DBObject DBObject { get; }
    }
    public class ObjectErasedEventArgs : ObjectEventArgs
    {
        public ObjectErasedEventArgs(DBObject o, bool erased) : base(o) { Erased = erased; }
        public bool Erased { get; }
    }
    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

    public class DBObject : Drawable
    {
        [NonSerialized] internal Database db;
        [NonSerialized] internal long handle;
        [NonSerialized] internal int writeOpens;
        internal ObjectId ownerId;
        internal bool erased;
        internal ObjectId extDict;
        internal List<TypedValue> xdata;

        public ObjectId ObjectId { get { return db == null ? ObjectId.Null : new ObjectId(this); } }
        public ObjectId Id { get { return ObjectId; } }
        public Handle Handle { get { return new Handle(handle); } }
        public Database Database { get { return db; } }
        public ObjectId OwnerId { get { return ownerId; } }
        public bool IsErased { get { return erased; } }
        public bool IsWriteEnabled { get { return db == null || writeOpens > 0; } }
        public AnnotativeStates Annotative { get; set; }

        // Called when the object has just become database-resident (handle, database and owner set).
        internal virtual void OnAdded() { }
        // Removes a child id from this container (used when a created object is rolled back).
        internal virtual void RemoveChild(ObjectId id) { }
        // Called on containers after a drawing is read (drops references to objects that were not saved).
        internal virtual void OnLoaded() { }

        internal void AssertWrite()
        {
            if (!IsWriteEnabled) throw new AcEx("eNotOpenForWrite");
        }

        internal void CreateExtensionDictionary()
        {
            if (!extDict.IsNull && !extDict.IsErased) return;
            AssertWrite();
            var d = new DBDictionary();
            if (db != null) { db.AddObject(d, ObjectId); d.writeOpens = 0; }
            extDict = d.ObjectId;
        }

        public void UpgradeOpen()
        {
            if (db == null || writeOpens > 0) return;
            var tr = db.TransactionManager.TopTransaction;
            if (tr != null) tr.OpenWrite(this); else writeOpens++;
        }

        public void DowngradeOpen()
        {
            if (db == null || writeOpens == 0) return;
            writeOpens--;
            foreach (var t in db.TransactionManager.stack) t.writes.Remove(this);
        }

        public void Erase()
        {
            if (erased) return;
            AssertWrite();
            erased = true;
            if (db != null) db.RaiseErased(this, true);
        }

        public ResultBuffer XData
        {
            get { return xdata == null || xdata.Count == 0 ? null : new ResultBuffer(xdata.ToArray()); }
            set
            {
                AssertWrite();
                if (value == null) return;
                // Each 1001 group replaces that application's group only; an empty group removes it.
                var all = value.AsArray();
                int i = 0;
                while (i < all.Length)
                {
                    if (all[i].TypeCode != (int)DxfCode.ExtendedDataRegAppName) throw new AcEx("eBadDxfSequence");
                    string app = Convert.ToString(all[i].Value);
                    int j = i + 1;
                    while (j < all.Length && all[j].TypeCode != (int)DxfCode.ExtendedDataRegAppName) j++;
                    if (db != null && db.RegAppTableId.Obj is SymbolTable rt && !rt.Has(app)) throw new AcEx("eRegappIdNotFound");
                    SetAppXData(app, all.Skip(i).Take(j - i).Select(t => t.Normalized()).ToList());
                    i = j;
                }
            }
        }

        void SetAppXData(string app, List<TypedValue> group)
        {
            if (xdata == null) xdata = new List<TypedValue>();
            int s = FindApp(app), e = s;
            if (s >= 0) { e = s + 1; while (e < xdata.Count && xdata[e].TypeCode != (int)DxfCode.ExtendedDataRegAppName) e++; xdata.RemoveRange(s, e - s); }
            else s = xdata.Count;
            if (group.Count > 1) xdata.InsertRange(s, group);
        }

        int FindApp(string app)
        {
            if (xdata == null) return -1;
            return xdata.FindIndex(t => t.TypeCode == (int)DxfCode.ExtendedDataRegAppName && string.Equals(Convert.ToString(t.Value), app, StringComparison.OrdinalIgnoreCase));
        }

        public ResultBuffer GetXDataForApplication(string app)
        {
            int s = FindApp(app);
            if (s < 0) return null;
            var rb = new ResultBuffer(xdata[s]);
            for (int e = s + 1; e < xdata.Count && xdata[e].TypeCode != (int)DxfCode.ExtendedDataRegAppName; e++) rb.items.Add(xdata[e]);
            return rb;
        }

        // A copy with the same fields that is not database-resident.
        public override object Clone()
        {
            var c = (DBObject)DbFile.CopyGraph(this, true);
            c.db = null; c.handle = 0; c.writeOpens = 0; c.ownerId = ObjectId.Null; c.erased = false; c.extDict = ObjectId.Null;
            return c;
        }
        /// <summary>
        /// Disposing does nothing here. In the host, Dispose closes an object opened with Open and
        /// deletes a DBObject that never became database-resident.
        /// </summary>
        public override void Dispose() { }
    }

    public class Database : DisposableWrapper
    {
        [NonSerialized] internal Dictionary<long, DBObject> objs = new Dictionary<long, DBObject>();
        [NonSerialized] TransactionManager tm;
        [NonSerialized] string filename = "";
        internal long nextHandle = 1;
        internal ObjectId blockTable, layerTable, linetypeTable, textStyleTable, dimStyleTable, regAppTable, viewportTable, nod;
        internal ObjectId dimstyle, curLayout;
        internal UnitsValue insunits = UnitsValue.Millimeters;
        internal double ltscale = 1;
        internal bool msLtScale = true, tileMode = true;
        internal Point3d insbase;

        [field: NonSerialized] public event ObjectEventHandler ObjectAppended;
        [field: NonSerialized] public event ObjectErasedEventHandler ObjectErased;

        /// <summary>
        /// noDocument is ignored. With buildDefaultDrawing false the database is left without
        /// tables until a file is read into it.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            if (buildDefaultDrawing) BuildDefault();
        }

        public TransactionManager TransactionManager { get { return tm ?? (tm = new TransactionManager(this)); } }
        public ObjectId BlockTableId { get { return blockTable; } }
        public ObjectId LayerTableId { get { return layerTable; } }
        public ObjectId LinetypeTableId { get { return linetypeTable; } }
        public ObjectId TextStyleTableId { get { return textStyleTable; } }
        public ObjectId DimStyleTableId { get { return dimStyleTable; } }
        public ObjectId RegAppTableId { get { return regAppTable; } }
        public ObjectId NamedObjectsDictionaryId { get { return nod; } }
        public ObjectId LayoutDictionaryId { get { return NodEntry("ACAD_LAYOUT"); } }
        public ObjectId MLeaderStyleDictionaryId { get { return NodEntry("ACAD_MLEADERSTYLE"); } }
        public ObjectId VisualStyleDictionaryId { get { return NodEntry("ACAD_VISUALSTYLE"); } }
        public ObjectId CurrentViewportTableRecordId { get { return Lookup(viewportTable, "*Active"); } }
        public ObjectId Dimstyle { get { return dimstyle; } }
        public double Dimtxt { get { var r = dimstyle.Obj as DimStyleTableRecord; return r == null ? 2.5 : r.Dimtxt; } }
        public UnitsValue Insunits { get { return insunits; } set { insunits = value; } }
        public double Ltscale { get { return ltscale; } set { ltscale = value; } }
        public bool MsLtScale { get { return msLtScale; } }
        public bool TileMode { get { return tileMode; } }
        public Point3d Insbase { get { return insbase; } }
        public string Filename { get { return filename; } }
        public ObjectId CurrentSpaceId
        {
            get
            {
                var lay = curLayout.Obj as Layout;
                if (tileMode || lay == null || lay.IsErased) return Lookup(blockTable, BlockTableRecord.ModelSpace);
                return lay.BlockTableRecordId;
            }
        }

        internal ObjectId NodEntry(string key)
        {
            var d = nod.Obj as DBDictionary;
            return d != null && d.Contains(key) ? d.GetAt(key) : ObjectId.Null;
        }

        internal static ObjectId Lookup(ObjectId table, string name)
        {
            var t = table.Obj as SymbolTable;
            return t != null && t.Has(name) ? t[name] : ObjectId.Null;
        }

        public bool TryGetObjectId(Handle h, out ObjectId id)
        {
            DBObject o;
            id = objs.TryGetValue(h.Value, out o) ? o.ObjectId : ObjectId.Null;
            return o != null;
        }

        // Makes an object resident: handle, owner, database; it starts open for write (its creator closes it).
        internal ObjectId AddObject(DBObject o, ObjectId owner)
        {
            if (o.db != null) throw new AcEx("eAlreadyInDb");
            o.db = this; o.handle = nextHandle++; o.ownerId = owner; o.writeOpens = 1;
            objs[o.handle] = o;
            o.OnAdded();
            var h = ObjectAppended;
            if (h != null) h(this, new ObjectEventArgs(o));
            return new ObjectId(o);
        }

        internal void Unlink(DBObject o)
        {
            var owner = o.ownerId.Obj;
            if (owner != null) owner.RemoveChild(o.ObjectId);
            objs.Remove(o.handle);
            o.erased = true; o.db = null; o.writeOpens = 0;
        }

        internal void RaiseErased(DBObject o, bool erased)
        {
            var h = ObjectErased;
            if (h != null) h(this, new ObjectErasedEventArgs(o, erased));
        }

        T Make<T>(T o, ObjectId owner) where T : DBObject { AddObject(o, owner); o.writeOpens = 0; return o; }

        T AddTable<T>(T t) where T : SymbolTable { return Make(t, ObjectId.Null); }

        internal ObjectId AddRecord(ObjectId table, SymbolTableRecord r, string name)
        {
            r.Name = name;
            var t = (SymbolTable)table.Obj;
            Make(r, table); t.records.Add(r.ObjectId);
            return r.ObjectId;
        }

        internal ObjectId AddEntry(ObjectId dict, string key, DBObject o)
        {
            var d = (DBDictionary)dict.Obj;
            Make(o, dict); d.keys.Add(key); d.ids.Add(o.ObjectId);
            return o.ObjectId;
        }

        internal void BuildDefault()
        {
            blockTable = AddTable(new BlockTable()).ObjectId;
            layerTable = AddTable(new LayerTable()).ObjectId;
            textStyleTable = AddTable(new TextStyleTable()).ObjectId;
            linetypeTable = AddTable(new LinetypeTable()).ObjectId;
            regAppTable = AddTable(new RegAppTable()).ObjectId;
            dimStyleTable = AddTable(new DimStyleTable()).ObjectId;
            viewportTable = AddTable(new ViewportTable()).ObjectId;
            nod = Make(new DBDictionary(), ObjectId.Null).ObjectId;
            var layouts = AddEntry(nod, "ACAD_LAYOUT", new DBDictionary());
            AddEntry(nod, "ACAD_GROUP", new DBDictionary());
            var mls = AddEntry(nod, "ACAD_MLEADERSTYLE", new DBDictionary());
            var vis = AddEntry(nod, "ACAD_VISUALSTYLE", new DBDictionary());
            foreach (var v in new[] { "2dWireframe", "Conceptual", "Hidden", "Realistic", "Shaded", "Shaded with edges", "Shades of Gray", "Sketchy", "Wireframe", "X-Ray" })
                AddEntry(vis, v, new DBObject());
            AddRecord(linetypeTable, new LinetypeTableRecord(), "ByBlock");
            AddRecord(linetypeTable, new LinetypeTableRecord(), "ByLayer");
            AddRecord(linetypeTable, new LinetypeTableRecord { comments = "Solid line" }, "Continuous");
            AddRecord(layerTable, new LayerTableRecord(), "0");
            AddRecord(textStyleTable, new TextStyleTableRecord(), "Standard");
            dimstyle = AddRecord(dimStyleTable, new DimStyleTableRecord(), "Standard");
            AddRecord(regAppTable, new RegAppTableRecord(), "ACAD");
            AddRecord(viewportTable, new ViewportTableRecord { VisualStyleId = NodEntry("ACAD_VISUALSTYLE").Obj is DBDictionary vd ? vd.GetAt("2dWireframe") : ObjectId.Null }, "*Active");
            var ms = AddRecord(blockTable, new BlockTableRecord(), BlockTableRecord.ModelSpace);
            var ps = AddRecord(blockTable, new BlockTableRecord(), BlockTableRecord.PaperSpace);
            curLayout = AddLayout(layouts, "Model", ms);
            AddLayout(layouts, "Layout1", ps);
            AddEntry(mls, "Standard", new MLeaderStyle { Name = "Standard" });
        }

        internal ObjectId AddLayout(ObjectId layouts, string name, ObjectId btr)
        {
            var lay = new Layout { name = name, btr = btr };
            AddEntry(layouts, name, lay);
            ((BlockTableRecord)btr.Obj).layoutId = lay.ObjectId;
            return lay.ObjectId;
        }

        /// <summary>
        /// preserveSourceDatabase is ignored, and only the source's model space entities that are
        /// not erased are copied into the new block.
        /// </summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            var bt = (BlockTable)blockTable.Obj;
            if (bt.Has(blockName)) throw new AcEx("eDuplicateRecordName");
            var btr = new BlockTableRecord { origin = dataBase.insbase };
            AddRecord(blockTable, btr, blockName);
            var src = (BlockTableRecord)Lookup(dataBase.blockTable, BlockTableRecord.ModelSpace).Obj;
            DbFile.CloneObjects(dataBase, src.entities.Where(id => !id.IsNull && !id.IsErased).ToList(), btr.ObjectId, new IdMapping(), DuplicateRecordCloning.Ignore);
            return btr.ObjectId;
        }

        /// <summary>
        /// deferTranslation and the duplicate handling are passed on or dropped without the host's
        /// checks. The clone goes through DbFile.CloneObjects as every clone here does.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mappingObject, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            DbFile.CloneObjects(this, identifiers.Cast<ObjectId>().ToList(), id, mappingObject, cloning);
        }

        /// <summary>
        /// deferXlation is ignored; duplicate records are always handled as Ignore.
        /// </summary>
        public void DeepCloneObjects(ObjectIdCollection objectIds, ObjectId owner, IdMapping idMap, bool deferXlation)
        {
            if (owner.Database != this) throw new AcEx("eWrongDatabase");
            DbFile.CloneObjects(this, objectIds.Cast<ObjectId>().ToList(), owner, idMap, DuplicateRecordCloning.Ignore);
        }

        /// <summary>
        /// mode, allowCPConversion and password are ignored. The file is read completely here,
        /// whereas the host may keep the file open and load objects on demand.
        /// </summary>
        public void ReadDwgFile(string fileName, System.IO.FileShare mode, bool allowCPConversion, string password)
        {
            DbFile.Read(this, fileName);
            filename = fileName;
        }
        /// <summary>
        /// CloseInput does nothing, since reading already loaded everything. The host's CloseInput
        /// loads the rest of the drawing and, when asked, releases the file.
        /// </summary>
        public void CloseInput(bool closeFile) { }
        /// <summary>
        /// version is ignored; DbFile.Write always writes the stub's own format.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version) { DbFile.Write(this, fileName); filename = fileName; }
        public void DxfIn(string fileName, string logFilename) { DbFile.ReadDxf(this, fileName, logFilename); }
        public void LoadLineTypeFile(string ltName, string filename) { DbFile.LoadLinetype(this, ltName, filename); }

        internal void Reset()
        {
            objs = new Dictionary<long, DBObject>();
            foreach (var f in typeof(Database).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
                if (f.FieldType == typeof(ObjectId)) f.SetValue(this, ObjectId.Null);
            nextHandle = 1;
        }
        /// <summary>
        /// Disposing a database does nothing here, unlike the host, where it frees the native
        /// drawing.
        /// </summary>
        public override void Dispose() { }
    }

    public class TransactionManager
    {
        readonly Database db;
        internal readonly List<Transaction> stack = new List<Transaction>();
        internal TransactionManager(Database db) { this.db = db; }
        public virtual Transaction StartTransaction() { var t = new Transaction(db, this); stack.Add(t); return t; }
        public virtual OpenCloseTransaction StartOpenCloseTransaction() { return new OpenCloseTransaction(db, null); }
        public virtual Transaction TopTransaction { get { return stack.Count == 0 ? null : stack[stack.Count - 1]; } }
    }

    // Objects opened for write are snapshotted; Abort (or Dispose without Commit) restores them and removes created objects.
    public class Transaction : DisposableWrapper
    {
        readonly Database db;
        readonly TransactionManager tm;
        internal readonly HashSet<DBObject> writes = new HashSet<DBObject>();
        readonly Dictionary<DBObject, object[]> snaps = new Dictionary<DBObject, object[]>();
        readonly List<DBObject> created = new List<DBObject>();
        readonly HashSet<DBObject> isNew = new HashSet<DBObject>();
        bool done;
        internal Transaction(Database db, TransactionManager tm) { this.db = db; this.tm = tm; }

        public virtual DBObject GetObject(ObjectId id, OpenMode mode) { return GetObject(id, mode, false); }
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) { return GetObject(id, mode, openErased, false); }
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            var o = id.Obj;
            if (o == null || o.db == null) throw new AcEx(o == null ? "eNullObjectId" : "eWasErased");
            if (o.erased && !openErased) throw new AcEx("eWasErased");
            if (mode == OpenMode.ForWrite) OpenWrite(o, forceOpenOnLockedLayer);
            return o;
        }

        internal void OpenWrite(DBObject o, bool forceOpenOnLockedLayer = false)
        {
            if (writes.Contains(o)) return;
            var e = o as Entity;
            if (e != null && !forceOpenOnLockedLayer && !isNew.Contains(o) && e.LayerId.Obj is LayerTableRecord l && l.locked) throw new AcEx("eOnLockedLayer");
            if (!isNew.Contains(o) && !snaps.ContainsKey(o)) snaps[o] = DbFile.Snapshot(o);
            writes.Add(o); o.writeOpens++;
        }

        public virtual void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (!add || obj.db == null || !isNew.Add(obj)) return;
            created.Add(obj);
            // takes over the open-for-write that the object got when it was appended
            if (!writes.Contains(obj)) writes.Add(obj); else if (obj.writeOpens > 1) obj.writeOpens--;
        }

        public virtual void Commit()
        {
            if (done) throw new AcEx("eNoActiveTransactions");
            var parent = tm == null ? null : End();
            if (parent != null)
            {
                foreach (var kv in snaps) if (!parent.snaps.ContainsKey(kv.Key) && !parent.isNew.Contains(kv.Key)) parent.snaps[kv.Key] = kv.Value;
                foreach (var o in created) if (parent.isNew.Add(o)) parent.created.Add(o);
            }
            Close();
        }

        public virtual void Abort()
        {
            if (done) return;
            if (tm != null) End();
            foreach (var kv in snaps) DbFile.Restore(kv.Key, kv.Value);
            for (int i = created.Count - 1; i >= 0; i--) if (created[i].db != null) created[i].db.Unlink(created[i]);
            Close();
        }

        Transaction End()
        {
            int i = tm.stack.LastIndexOf(this);
            if (i >= 0) tm.stack.RemoveAt(i);
            return tm.TopTransaction;
        }

        void Close()
        {
            done = true;
            foreach (var o in writes) if (o.writeOpens > 0) o.writeOpens--;
            writes.Clear();
        }

        public override void Dispose() { if (!done) Abort(); }
    }

    public class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(Database db, TransactionManager tm) : base(db, tm) { }
    }

    public static class HostApplicationServices
    {
        /// <summary>
        /// A plain property that stays null until code sets it; nothing here ever sets it. The
        /// host's WorkingDatabase gives the current drawing's database, so LayoutManager here
        /// throws eNoDatabase until it is assigned.
        /// </summary>
        public static Database WorkingDatabase { get; set; }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) { return Database.Lookup(db.BlockTableId, BlockTableRecord.ModelSpace); }
    }

    // ---- symbol tables ----
    public class SymbolTable : DBObject, IEnumerable
    {
        internal List<ObjectId> records = new List<ObjectId>();
        SymbolTableRecord Find(string name)
        {
            foreach (var id in records)
            {
                var r = id.Obj as SymbolTableRecord;
                if (r != null && !r.erased && string.Equals(r.name, name, StringComparison.OrdinalIgnoreCase)) return r;
            }
            return null;
        }
        public bool Has(string name) { return Find(name) != null; }
        public bool Has(ObjectId id) { return !id.IsNull && !id.IsErased && records.Contains(id); }
        public ObjectId this[string name]
        {
            get { var r = Find(name); if (r == null) throw new AcEx("eKeyNotFound"); return r.ObjectId; }
        }
        public ObjectId Add(SymbolTableRecord record)
        {
            AssertWrite();
            if (db == null) throw new AcEx("eNoDatabase");
            if (string.IsNullOrEmpty(record.name) && !(record is BlockTableRecord)) throw new AcEx("eInvalidInput");
            if (record is BlockTableRecord && (string.IsNullOrEmpty(record.name) || record.name == "*U")) record.name = "*U" + db.nextHandle;   // *U: next anonymous name
            if (record.name.Substring(record.name.StartsWith("*", StringComparison.Ordinal) ? 1 : 0).IndexOfAny("<>/\\\":;?*|,=`".ToCharArray()) >= 0) throw new AcEx("eInvalidSymbolTableName");
            if (Find(record.name) != null) throw new AcEx("eDuplicateRecordName");
            var id = db.AddObject(record, ObjectId);
            records.Add(id);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() { return records.Where(i => !i.IsNull && !i.IsErased).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        internal override void RemoveChild(ObjectId id) { records.Remove(id); }
        internal override void OnLoaded() { records.RemoveAll(i => i.IsNull); }
    }
    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable { }
    public class LinetypeTable : SymbolTable { }
    public class TextStyleTable : SymbolTable { }
    public class DimStyleTable : SymbolTable { }
    public class RegAppTable : SymbolTable { }
    /// <summary>
    /// The viewport table is internal here, and Database exposes no ViewportTableId. The host has a
    /// public ViewportTable reachable through Database.ViewportTableId; only
    /// CurrentViewportTableRecordId reaches it here.
    /// </summary>
    internal sealed class ViewportTable : SymbolTable { }

    public class SymbolTableRecord : DBObject
    {
        internal string name = "";
        public string Name
        {
            get { return name; }
            set
            {
                AssertWrite();
                var t = ownerId.Obj as SymbolTable;
                if (t != null && !string.Equals(name, value, StringComparison.OrdinalIgnoreCase) && t.Has(value)) throw new AcEx("eDuplicateRecordName");
                name = value;
            }
        }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal List<ObjectId> entities = new List<ObjectId>();
        [NonSerialized] List<Entity> pending;
        internal Point3d origin;
        internal ObjectId layoutId;
        internal bool xref;

        public ObjectId AppendEntity(Entity entity)
        {
            AssertWrite();
            if (db == null) { (pending ?? (pending = new List<Entity>())).Add(entity); return ObjectId.Null; }
            var id = db.AddObject(entity, ObjectId);
            entities.Add(id);
            return id;
        }
        internal override void OnAdded()
        {
            if (pending == null) return;
            foreach (var e in pending) { entities.Add(db.AddObject(e, ObjectId)); e.writeOpens = 0; }
            pending = null;
        }
        internal override void RemoveChild(ObjectId id) { entities.Remove(id); }
        internal override void OnLoaded() { entities.RemoveAll(i => i.IsNull); }
        public IEnumerator<ObjectId> GetEnumerator() { return entities.Where(i => !i.IsNull && !i.IsErased).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public Point3d Origin { get { return origin; } set { AssertWrite(); origin = value; } }
        public bool IsLayout { get { return !layoutId.IsNull; } }
        public bool IsAnonymous { get { return name.StartsWith("*", StringComparison.Ordinal) && !IsLayout && !string.Equals(name, ModelSpace, StringComparison.OrdinalIgnoreCase) && !name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase); } }
        public bool IsFromExternalReference { get { return xref; } }

        /// <summary>
        /// Both arguments are ignored and only references placed straight in some block are found.
        /// In the host, directOnly false also returns references nested inside other blocks'
        /// references.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var r = new ObjectIdCollection();
            if (db == null) return r;
            foreach (var o in db.objs.Values)
            {
                var br = o as BlockReference;
                if (br != null && !br.erased && br.BlockTableRecord == ObjectId) r.Add(br.ObjectId);
            }
            return r;
        }

        // The draw order table lives in the block's extension dictionary under ACAD_SORTENTS, created on first use.
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (db == null) return ObjectId.Null;
                if (extDict.IsNull || extDict.IsErased) { writeOpens++; CreateExtensionDictionary(); writeOpens--; }
                var d = (DBDictionary)extDict.Obj;
                if (d.Contains("ACAD_SORTENTS")) return d.GetAt("ACAD_SORTENTS");
                return db.AddEntry(extDict, "ACAD_SORTENTS", new DrawOrderTable { block = ObjectId });
            }
        }
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        internal Color color = Color.FromColorIndex(ColorMethod.ByAci, 7);
        internal bool off, locked;
        internal ObjectId linetype;
        internal LineWeight lineWeight = LineWeight.ByLineWeightDefault;
        internal override void OnAdded() { if (linetype.IsNull) linetype = Database.Lookup(db.LinetypeTableId, "Continuous"); }
        public Color Color { get { return color; } set { AssertWrite(); color = value; } }
        public bool IsOff { get { return off; } set { AssertWrite(); off = value; } }
        public bool IsLocked { get { return locked; } set { AssertWrite(); locked = value; } }
        public ObjectId LinetypeObjectId { get { return linetype; } set { AssertWrite(); linetype = value; } }
        public LineWeight LineWeight { get { return lineWeight; } set { AssertWrite(); lineWeight = value; } }
    }

    public class LinetypeTableRecord : SymbolTableRecord
    {
        internal string comments = "";
        internal List<double> dashes = new List<double>();
        public int NumDashes { get { return dashes.Count; } }
        public double DashLengthAt(int index) { return dashes[index]; }
        public double PatternLength { get { return dashes.Sum(d => Math.Abs(d)); } }
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        internal string bigFont = "";
        internal double xScale = 1, obliquing;
        internal FontDescriptor font;
        public string BigFontFileName { get { return bigFont; } set { AssertWrite(); bigFont = value; } }
        public double XScale { get { return xScale; } set { AssertWrite(); xScale = value; } }
        public double ObliquingAngle { get { return obliquing; } set { AssertWrite(); obliquing = value; } }
        public FontDescriptor Font { get { return font; } set { AssertWrite(); font = value; } }
    }

    // Dimension variables with the ISO-25 defaults.
    public class DimStyleTableRecord : SymbolTableRecord
    {
        /// <summary>
        /// These dimension variables are plain auto-properties with no AssertWrite, so they can be
        /// set on a record not open for write. The host throws eNotOpenForWrite there.
        /// </summary>
        public double Dimtxt { get; set; } = 2.5;
        public double Dimasz { get; set; } = 2.5;
        public double Dimexe { get; set; } = 1.25;
        public double Dimexo { get; set; } = 0.625;
        public double Dimgap { get; set; } = 0.625;
        public double Dimscale { get; set; } = 1;
        public double Dimfxlen { get; set; } = 1;
        public bool DimfxlenOn { get; set; }
        public int Dimdec { get; set; } = 2;
        public int Dimzin { get; set; } = 8;
        public int Dimtad { get; set; } = 1;
        public bool Dimtih { get; set; }
        public bool Dimtoh { get; set; }
        public int Dimtmove { get; set; }
        public int Dimatfit { get; set; } = 3;
        public Color Dimclrd { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public Color Dimclre { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public Color Dimclrt { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public ObjectId Dimltype { get; set; }
        public ObjectId Dimltex1 { get; set; }
        public ObjectId Dimltex2 { get; set; }
        public ObjectId Dimtxsty { get; set; }
        internal override void OnAdded() { if (Dimtxsty.IsNull) Dimtxsty = Database.Lookup(db.TextStyleTableId, "Standard"); }
    }

    public class RegAppTableRecord : SymbolTableRecord { }

    public class AbstractViewTableRecord : SymbolTableRecord
    {
        /// <summary>
        /// The view properties, like VisualStyleId below, skip the write check that the host's
        /// setters make.
        /// </summary>
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 1;
        public double Width { get; set; } = 1;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = new Vector3d(0, 0, 1);
    }
    public class ViewTableRecord : AbstractViewTableRecord { }
    public class ViewportTableRecord : AbstractViewTableRecord
    {
        public ObjectId VisualStyleId { get; set; }
    }

    // ---- dictionaries ----
    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string k, ObjectId v) { Key = k; Value = v; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable
    {
        internal List<string> keys = new List<string>();
        internal List<ObjectId> ids = new List<ObjectId>();
        int Index(string key) { return keys.FindIndex(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)); }
        public int Count { get { return keys.Count; } }
        public bool Contains(string key) { return Index(key) >= 0; }
        public ObjectId GetAt(string key)
        {
            int i = Index(key);
            if (i < 0) throw new AcEx("eKeyNotFound");
            return ids[i];
        }
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            AssertWrite();
            if (db == null) throw new AcEx("eNoDatabase");
            int i = Index(searchKey);
            if (i >= 0 && ids[i].Obj == newValue) return ids[i];
            if (newValue.db == null) db.AddObject(newValue, ObjectId);
            else newValue.ownerId = ObjectId;
            if (i >= 0)
            {
                var old = ids[i].Obj;
                if (old != null && old.ownerId.Obj == this && !old.erased) { old.erased = true; db.RaiseErased(old, true); }
                ids[i] = newValue.ObjectId;
            }
            else { keys.Add(searchKey); ids.Add(newValue.ObjectId); }
            return newValue.ObjectId;
        }
        public ObjectId Remove(string key)
        {
            AssertWrite();
            int i = Index(key);
            if (i < 0) throw new AcEx("eKeyNotFound");
            var id = ids[i];
            keys.RemoveAt(i); ids.RemoveAt(i);
            if (id.Obj != null) id.Obj.ownerId = ObjectId.Null;
            return id;
        }
        internal override void RemoveChild(ObjectId id)
        {
            int i = ids.IndexOf(id);
            if (i >= 0) { keys.RemoveAt(i); ids.RemoveAt(i); }
        }
        internal override void OnLoaded()
        {
            for (int i = ids.Count - 1; i >= 0; i--) if (ids[i].IsNull) { ids.RemoveAt(i); keys.RemoveAt(i); }
        }
        internal string KeyOf(DBObject o) { int i = ids.IndexOf(new ObjectId(o)); return i < 0 ? null : keys[i]; }
        public IEnumerator<DBDictionaryEntry> GetEnumerator()
        {
            var l = new List<DBDictionaryEntry>();
            for (int i = 0; i < keys.Count; i++) if (!ids[i].IsErased) l.Add(new DBDictionaryEntry(keys[i], ids[i]));
            return l.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Xrecord : DBObject
    {
        internal List<TypedValue> data = new List<TypedValue>();
        public ResultBuffer Data
        {
            get { return data.Count == 0 ? null : new ResultBuffer(data.ToArray()); }
            set { AssertWrite(); data = value == null ? new List<TypedValue>() : value.AsArray().Select(t => t.Normalized()).ToList(); }
        }
    }

    // ---- layouts ----
    public class Layout : DBObject
    {
        internal string name = "";
        internal ObjectId btr;
        public string LayoutName { get { return name; } }
        public ObjectId BlockTableRecordId { get { return btr; } }
    }

    // Works on HostApplicationServices.WorkingDatabase, as the host's does.
    public class LayoutManager
    {
        static readonly LayoutManager current = new LayoutManager();
        public static LayoutManager Current { get { return current; } }
        static Database Db { get { var d = HostApplicationServices.WorkingDatabase; if (d == null) throw new AcEx("eNoDatabase"); return d; } }

        public string CurrentLayout
        {
            get { var db = Db; var l = db.curLayout.Obj as Layout; return db.tileMode || l == null ? "Model" : l.name; }
            set
            {
                var db = Db;
                var id = GetLayoutId(value);
                if (id.IsNull) throw new AcEx("eKeyNotFound");
                db.curLayout = id;
                db.tileMode = string.Equals(((Layout)id.Obj).name, "Model", StringComparison.OrdinalIgnoreCase);
            }
        }

        public ObjectId GetLayoutId(string name)
        {
            var d = Db.LayoutDictionaryId.Obj as DBDictionary;
            return d != null && d.Contains(name) ? d.GetAt(name) : ObjectId.Null;
        }

        public ObjectId CreateLayout(string newName)
        {
            var db = Db;
            if (!GetLayoutId(newName).IsNull) throw new AcEx("eDuplicateKey");
            var bt = (BlockTable)db.BlockTableId.Obj;
            string bn = BlockTableRecord.PaperSpace;
            for (int i = 0; bt.Has(bn); i++) bn = BlockTableRecord.PaperSpace + i;
            var btr = db.AddRecord(db.BlockTableId, new BlockTableRecord(), bn);
            return db.AddLayout(db.LayoutDictionaryId, newName, btr);
        }
    }

    // Keeps the full draw order of one block's entities; entities not listed yet draw on top in creation order.
    public class DrawOrderTable : DBObject
    {
        internal ObjectId block;
        internal List<ObjectId> order = new List<ObjectId>();

        List<ObjectId> Full()
        {
            var btr = block.Obj as BlockTableRecord;
            var live = btr == null ? new List<ObjectId>() : btr.entities.Where(i => !i.IsNull && !i.IsErased).ToList();
            var set = new HashSet<ObjectId>(live);
            var r = order.Where(set.Contains).Distinct().ToList();
            var have = new HashSet<ObjectId>(r);
            r.AddRange(live.Where(i => !have.Contains(i)));
            return r;
        }

        /// <summary>
        /// honorSortentsMask is ignored; the full order is always returned, as Full builds it.
        /// </summary>
        public ObjectIdCollection GetFullDrawOrder(byte honorSortentsMask) { return new ObjectIdCollection(Full()); }

        void Move(ObjectIdCollection ids, Func<List<ObjectId>, int> at)
        {
            AssertWrite();
            var moved = ids.Cast<ObjectId>().ToList();
            var full = Full();
            var set = new HashSet<ObjectId>(moved);
            full.RemoveAll(set.Contains);
            full.InsertRange(at(full), moved);
            order = full;
        }
        public void MoveToTop(ObjectIdCollection objectIds) { Move(objectIds, f => f.Count); }
        public void MoveToBottom(ObjectIdCollection objectIds) { Move(objectIds, f => 0); }
        public void MoveBelow(ObjectIdCollection objectIds, ObjectId target) { Move(objectIds, f => Math.Max(0, f.IndexOf(target))); }
        internal override void OnLoaded() { order.RemoveAll(i => i.IsNull); }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices.Filters { internal static class FiltersNamespace { } } // src imports the namespace only
