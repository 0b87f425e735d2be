// Stand-in for the CAD host's drawing files and object cloning (Database.ReadDwgFile/SaveAs/DxfIn/LoadLineTypeFile,
// WblockCloneObjects/DeepCloneObjects/Insert): a plain text format of the stand-in's own, written by reflection; used by src/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using Autodesk.AutoCAD.Geometry;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Saves and loads a Database as a text file with one line per object, writing the fields by
    /// reflection. It deep-copies object graphs for snapshots that Restore puts back and for
    /// cloning objects within or between databases. It also imports a subset of ASCII DXF and of
    /// linetype files. Unlike AutoCAD, which reads and writes binary DWG, everything here uses the
    /// text format of this class, so the files it writes cannot be opened by AutoCAD and real
    /// drawings cannot be read.
    /// </summary>
    internal static class DbFile
    {
        const string Header = "AcadStub drawing 1";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        sealed class RefEq : IEqualityComparer<object>
        {
            public static readonly RefEq I = new RefEq();
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        // ---------- reflection over fields ----------
        static readonly Dictionary<Type, FieldInfo[]> allCache = new Dictionary<Type, FieldInfo[]>(), saveCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> refsCache = new Dictionary<Type, bool>();

        static FieldInfo[] AllFields(Type t)
        {
            FieldInfo[] r;
            lock (allCache)
            {
                if (allCache.TryGetValue(t, out r)) return r;
                var l = new List<FieldInfo>();
                for (var b = t; b != null && b != typeof(object); b = b.BaseType)
                    l.AddRange(b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                return allCache[t] = l.ToArray();
            }
        }

        // Fields that are saved, cloned and remapped: no [NonSerialized], no delegates.
        static FieldInfo[] Fields(Type t)
        {
            FieldInfo[] r;
            lock (saveCache)
            {
                if (saveCache.TryGetValue(t, out r)) return r;
                return saveCache[t] = AllFields(t).Where(f => !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType)).ToArray();
            }
        }

        static bool IsAtom(Type t)
        {
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(TimeSpan) || t == typeof(Guid)
                || t == typeof(ObjectId) || t == typeof(Handle) || t.IsPointer || typeof(Delegate).IsAssignableFrom(t) || typeof(MemberInfo).IsAssignableFrom(t)
                || t == typeof(Database) || typeof(Assembly).IsAssignableFrom(t);
        }

        // Whether a value type holds references that a deep copy must follow.
        static bool HasRefs(Type t)
        {
            if (IsAtom(t)) return false;
            if (!t.IsValueType) return true;
            bool r;
            lock (refsCache) if (refsCache.TryGetValue(t, out r)) return r;
            r = AllFields(t).Any(f => f.FieldType != t && HasRefs(f.FieldType));
            lock (refsCache) refsCache[t] = r;
            return r;
        }

        static object New(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                try { return Activator.CreateInstance(t, true); } catch { }
            return FormatterServices.GetUninitializedObject(t);
        }

        // ---------- deep copy, snapshots ----------
        internal static object CopyGraph(object root, bool copyRoot) { return Copy(root, new Dictionary<object, object>(RefEq.I), copyRoot); }

        static object Copy(object v, Dictionary<object, object> memo, bool root = false)
        {
            if (v == null) return null;
            var t = v.GetType();
            if (IsAtom(t) || (t.IsValueType && !HasRefs(t))) return v;
            if (!root && v is DBObject && ((DBObject)v).db != null) return v;   // resident objects are referenced, not copied
            object c;
            if (!t.IsValueType && memo.TryGetValue(v, out c)) return c;
            var a = v as Array;
            if (a != null)
            {
                var b = (Array)a.Clone(); memo[v] = b;
                if (a.Rank == 1 && HasRefs(t.GetElementType())) for (int i = 0; i < a.Length; i++) b.SetValue(Copy(a.GetValue(i), memo), i);
                return b;
            }
            c = t.IsValueType ? RuntimeHelpers.GetObjectValue(v) : FormatterServices.GetUninitializedObject(t);
            if (!t.IsValueType) memo[v] = c;
            foreach (var f in AllFields(t))
            {
                var x = f.GetValue(v);
                f.SetValue(c, f.IsNotSerialized ? x : Copy(x, memo));
            }
            var d = c as IDictionary;
            if (d != null && !t.IsValueType) Rehash(d);
            return c;
        }

        // Dictionaries hold hash codes of their keys; after keys were copied or remapped they are rebuilt.
        static void Rehash(IDictionary d)
        {
            var items = new List<DictionaryEntry>();
            foreach (DictionaryEntry e in d) items.Add(e);
            d.Clear();
            foreach (var e in items) d[e.Key] = e.Value;
        }

        static bool Identity(FieldInfo f) { return f.DeclaringType == typeof(DBObject) && (f.Name == "db" || f.Name == "handle" || f.Name == "writeOpens"); }

        internal static object[] Snapshot(DBObject o)
        {
            var memo = new Dictionary<object, object>(RefEq.I);
            return AllFields(o.GetType()).Select(f => Identity(f) ? null : f.IsNotSerialized ? f.GetValue(o) : Copy(f.GetValue(o), memo)).ToArray();
        }

        internal static void Restore(DBObject o, object[] snap)
        {
            var fs = AllFields(o.GetType());
            for (int i = 0; i < fs.Length; i++) if (!Identity(fs[i])) fs[i].SetValue(o, snap[i]);
        }

        // Replaces every ObjectId reachable from v (not through other resident objects) by f(id).
        static object Remap(object v, Func<ObjectId, ObjectId> f, HashSet<object> seen, bool root)
        {
            if (v == null) return null;
            if (v is ObjectId) return f((ObjectId)v);
            var t = v.GetType();
            if (IsAtom(t) || (t.IsValueType && !HasRefs(t) && !HasIds(t))) return v;
            if (!root && v is DBObject && ((DBObject)v).db != null) return v;
            if (!t.IsValueType && !seen.Add(v)) return v;
            var a = v as Array;
            if (a != null)
            {
                var et = t.GetElementType();
                if (a.Rank == 1 && (HasRefs(et) || HasIds(et))) for (int i = 0; i < a.Length; i++) a.SetValue(Remap(a.GetValue(i), f, seen, false), i);
                return v;
            }
            foreach (var fi in Fields(t)) fi.SetValue(v, Remap(fi.GetValue(v), f, seen, false));
            if (v is IDictionary && !t.IsValueType) Rehash((IDictionary)v);
            return v;
        }

        static bool HasIds(Type t)
        {
            if (t == typeof(ObjectId)) return true;
            if (IsAtom(t)) return false;
            if (!t.IsValueType) return true;
            return AllFields(t).Any(fi => fi.FieldType != t && HasIds(fi.FieldType));
        }

        // ---------- cloning between/within databases ----------
        sealed class Cloner
        {
            public Database Src, Dst; public IdMapping Map; public DuplicateRecordCloning Drc;
            public readonly Queue<KeyValuePair<DBObject, DBObject>> Work = new Queue<KeyValuePair<DBObject, DBObject>>();
            public readonly List<DBObject> Made = new List<DBObject>();
            bool Cross { get { return Src != Dst; } }

            public DBObject Make(DBObject s, ObjectId owner)
            {
                var c = (DBObject)CopyGraph(s, true);
                c.db = null; c.handle = 0; c.erased = false;
                Dst.AddObject(c, owner);
                c.writeOpens = 0;
                Map.pairs[s.ObjectId] = c.ObjectId;
                Work.Enqueue(new KeyValuePair<DBObject, DBObject>(s, c));
                Made.Add(c);
                return c;
            }

            public void Run()
            {
                while (Work.Count > 0)
                {
                    var p = Work.Dequeue();
                    var seen = new HashSet<object>(RefEq.I);
                    foreach (var fi in Fields(p.Value.GetType()))
                        if (fi.Name != "ownerId" || fi.DeclaringType != typeof(DBObject)) fi.SetValue(p.Value, Remap(fi.GetValue(p.Value), id => MapId(id, p.Key, p.Value), seen, false));
                }
                if (!Cross) return;
                var rt = (SymbolTable)Dst.RegAppTableId.Obj;
                foreach (var c in Made)
                    if (c.xdata != null && rt != null)
                        foreach (var tv in c.xdata)
                            if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName && !rt.Has(Convert.ToString(tv.Value)))
                                Dst.AddRecord(Dst.RegAppTableId, new RegAppTableRecord(), Convert.ToString(tv.Value));
            }

            ObjectId MapId(ObjectId id, DBObject s, DBObject c)
            {
                var o = id.Obj;
                if (o == null) return id;
                ObjectId m;
                if (Map.pairs.TryGetValue(id, out m)) return m;
                if (o.db != Src) return o.db == Dst ? id : ObjectId.Null;
                if (o.erased) return Cross ? ObjectId.Null : id;
                if (o.ownerId.Obj == s) return Make(o, c.ObjectId).ObjectId;   // owned objects go with their owner
                if (!Cross) return id;
                var r = o as SymbolTableRecord;
                if (r != null) return MapRecord(r);
                var d = o.ownerId.Obj as DBDictionary;
                if (d != null) return MapNamed(o, d);
                return ObjectId.Null;
            }

            // Records resolve by name in the destination's table of the same kind.
            ObjectId MapRecord(SymbolTableRecord r)
            {
                var st = r.ownerId.Obj as SymbolTable;
                var table = st == null ? null : TablesOf(Dst).FirstOrDefault(t => t.GetType() == st.GetType());
                if (table == null) return ObjectId.Null;
                if (!table.Has(r.name)) { var c = Make(r, table.ObjectId); table.records.Add(c.ObjectId); return c.ObjectId; }
                var ex = table[r.name].Obj;
                Map.pairs[r.ObjectId] = ex.ObjectId;
                var btr = ex as BlockTableRecord;
                if (Drc == DuplicateRecordCloning.Replace && ex.GetType() == r.GetType() && (btr == null || !btr.IsLayout))
                {
                    if (btr != null) foreach (var e in btr.entities) if (e.Obj != null) e.Obj.erased = true;
                    Overwrite(r, ex);
                }
                return ex.ObjectId;
            }

            // Named objects (styles, layouts, ...) resolve by their key under the same named-objects dictionary entry.
            ObjectId MapNamed(DBObject o, DBDictionary d)
            {
                string key = d.KeyOf(o), dkey = null;
                var nod = Src.NamedObjectsDictionaryId.Obj as DBDictionary;
                if (key == null || nod == null) return ObjectId.Null;
                if (d != nod) { if (d.ownerId.Obj != nod || (dkey = nod.KeyOf(d)) == null) return ObjectId.Null; }
                var dnod = Dst.NamedObjectsDictionaryId.Obj as DBDictionary;
                if (dnod == null) return ObjectId.Null;
                var dd = dnod;
                if (dkey != null) dd = dnod.Contains(dkey) ? dnod.GetAt(dkey).Obj as DBDictionary : (DBDictionary)Dst.AddEntry(dnod.ObjectId, dkey, new DBDictionary()).Obj;
                if (dd == null) return ObjectId.Null;
                if (!dd.Contains(key)) { var c = Make(o, dd.ObjectId); dd.keys.Add(key); dd.ids.Add(c.ObjectId); return c.ObjectId; }
                var ex = dd.GetAt(key).Obj;
                Map.pairs[o.ObjectId] = ex.ObjectId;
                if (Drc == DuplicateRecordCloning.Replace && ex.GetType() == o.GetType() && !(ex is Layout)) Overwrite(o, ex);
                return ex.ObjectId;
            }

            void Overwrite(DBObject s, DBObject ex)
            {
                var copy = (DBObject)CopyGraph(s, true);
                foreach (var fi in AllFields(s.GetType()))
                    if (fi.DeclaringType != typeof(DBObject) || fi.Name == "xdata") fi.SetValue(ex, fi.GetValue(copy));
                Work.Enqueue(new KeyValuePair<DBObject, DBObject>(s, ex));
            }
        }

        static IEnumerable<SymbolTable> TablesOf(Database db)
        {
            return new[] { db.BlockTableId, db.LayerTableId, db.LinetypeTableId, db.TextStyleTableId, db.DimStyleTableId, db.RegAppTableId }
                .Select(i => i.Obj as SymbolTable).Where(t => t != null);
        }

        // Clones objects of src into the owner (a block, table or dictionary of src or another database).
        internal static void CloneObjects(Database src, List<ObjectId> ids, ObjectId ownerId, IdMapping map, DuplicateRecordCloning drc)
        {
            var owner = ownerId.Obj;
            if (owner == null || owner.db == null) throw new AcEx("eNullObjectId");
            var cl = new Cloner { Src = src, Dst = owner.db, Map = map ?? new IdMapping(), Drc = drc };
            foreach (var id in ids)
            {
                var o = id.Obj;
                if (o == null || o.db != src) throw new AcEx("eWrongDatabase");
                if (cl.Map.pairs.ContainsKey(id)) continue;
                var c = cl.Make(o, ownerId);
                if (owner is BlockTableRecord) ((BlockTableRecord)owner).entities.Add(c.ObjectId);
                else if (owner is SymbolTable) ((SymbolTable)owner).records.Add(c.ObjectId);
                else if (owner is DBDictionary)
                {
                    var sd = o.ownerId.Obj as DBDictionary;
                    ((DBDictionary)owner).keys.Add((sd == null ? null : sd.KeyOf(o)) ?? ("*A" + c.handle));
                    ((DBDictionary)owner).ids.Add(c.ObjectId);
                }
            }
            cl.Run();
        }

        // ---------- writing ----------
        sealed class Writer
        {
            public Database Db;
            readonly StringBuilder sb = new StringBuilder();
            readonly Dictionary<object, int> refs = new Dictionary<object, int>(RefEq.I);

            public string Line(object o, bool root)
            {
                sb.Clear(); refs.Clear();
                Fields(o, root);
                return sb.ToString();
            }

            void Fields(object o, bool root)
            {
                string[] keys;
                var fs = Saved(o.GetType(), out keys);
                sb.Append('{');
                if (!o.GetType().IsValueType && !root) { refs[o] = refs.Count + 1; sb.Append("$id:").Append(refs.Count); if (fs.Length > 0) sb.Append(','); }
                for (int i = 0; i < fs.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(keys[i]).Append(':');
                    Value(fs[i].GetValue(o), fs[i].FieldType);
                }
                sb.Append('}');
            }

            void Value(object v, Type declared)
            {
                if (v == null) { sb.Append("null"); return; }
                var t = v.GetType();
                if (t != declared && Nullable.GetUnderlyingType(declared) != t) { sb.Append('!'); Str(TypeName(t)); sb.Append(' '); }
                if (v is ObjectId) { var o = ((ObjectId)v).Obj; if (Live(o)) sb.Append('#').Append(o.handle.ToString("X")); else sb.Append("null"); }
                else if (v is string) Str((string)v);
                else if (v is bool) sb.Append((bool)v ? "true" : "false");
                else if (v is double) sb.Append(((double)v).ToString("R", Inv));
                else if (v is float) sb.Append(((float)v).ToString("R", Inv));
                else if (t.IsEnum) sb.Append(Convert.ToInt64(v, Inv).ToString(Inv));
                else if (v is char) sb.Append((int)(char)v);
                else if (t.IsPrimitive || v is decimal) sb.Append(Convert.ToString(v, Inv));
                else if (v is DateTime) sb.Append(((DateTime)v).Ticks);
                else if (v is TimeSpan) sb.Append(((TimeSpan)v).Ticks);
                else if (v is Guid) Str(v.ToString());
                else if (v is Handle) sb.Append(((Handle)v).Value);
                else if (IsAtom(t)) sb.Append("null");
                else if (v is DBObject && ((DBObject)v).db != null) { var o = (DBObject)v; if (Live(o)) sb.Append('@').Append(o.handle.ToString("X")); else sb.Append("null"); }
                else if (!t.IsValueType && refs.ContainsKey(v)) sb.Append('^').Append(refs[v]);
                else if (v is Array)
                {
                    var a = (Array)v;
                    if (a.Rank != 1) { sb.Append("null"); return; }
                    refs[v] = refs.Count + 1;
                    sb.Append('[');
                    for (int i = 0; i < a.Length; i++) { if (i > 0) sb.Append(','); Value(a.GetValue(i), t.GetElementType()); }
                    sb.Append(']');
                }
                else if (IsList(t))
                {
                    refs[v] = refs.Count + 1;
                    var et = t.GetGenericArguments()[0]; int i = 0;
                    sb.Append('[');
                    foreach (var x in (IList)v) { if (i++ > 0) sb.Append(','); Value(x, et); }
                    sb.Append(']');
                }
                else if (IsDict(t))
                {
                    refs[v] = refs.Count + 1;
                    var ga = t.GetGenericArguments(); int i = 0;
                    sb.Append('[');
                    foreach (DictionaryEntry e in (IDictionary)v) { if (i++ > 0) sb.Append(','); sb.Append('['); Value(e.Key, ga[0]); sb.Append(','); Value(e.Value, ga[1]); sb.Append(']'); }
                    sb.Append(']');
                }
                else Fields(v, false);
            }

            bool Live(DBObject o) { return o != null && o.db == Db && !o.erased && o.handle != 0; }

            void Str(string s)
            {
                sb.Append('"');
                foreach (var ch in s)
                {
                    if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                    else if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("X4"));
                    else sb.Append(ch);
                }
                sb.Append('"');
            }
        }

        static bool IsList(Type t) { return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>); }
        static bool IsDict(Type t) { return t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(SortedDictionary<,>)); }

        static string TypeName(Type t) { return t.Assembly == typeof(object).Assembly ? t.FullName : t.FullName + ", " + t.Assembly.GetName().Name; }

        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
        static Type FindType(string name)
        {
            Type t;
            lock (typeCache)
            {
                if (typeCache.TryGetValue(name, out t)) return t;
                t = Type.GetType(name, false);
                if (t == null)
                {
                    string full = name.Split(',')[0].Trim();
                    foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) { t = a.GetType(full, false); if (t != null) break; }
                }
                if (t == null) throw new AcEx("eBadDwgHeader: unknown type " + name);
                return typeCache[name] = t;
            }
        }

        /// <summary>
        /// AutoCAD's SaveAs writes a binary DWG file. This stub instead writes UTF-8 text: the
        /// header line, a "DB" line with the database's own fields, and then one line per object in
        /// handle order, each holding the handle in hex, the type name and the fields. Erased
        /// objects are left out, so a later Read does not bring them back.
        /// </summary>
        internal static void Write(Database db, string path)
        {
            var w = new Writer { Db = db };
            var sb = new StringBuilder();
            sb.Append(Header).Append('\n');
            sb.Append("DB ").Append(w.Line(db, true)).Append('\n');
            foreach (var o in db.objs.Values.OrderBy(x => x.handle))
            {
                if (o.erased) continue;
                sb.Append(o.handle.ToString("X")).Append(' ').Append(TypeName(o.GetType())).Append(' ').Append(w.Line(o, true)).Append('\n');
            }
            try { File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false)); }
            catch (System.Exception e) when (e is IOException || e is UnauthorizedAccessException) { throw new AcEx("eFileAccessErr: " + e.Message); }
        }

        // ---------- reading ----------
        sealed class Parser
        {
            readonly string s; int p;
            readonly Dictionary<long, DBObject> objs;
            readonly Dictionary<int, object> refs = new Dictionary<int, object>();
            public Parser(string s, int p, Dictionary<long, DBObject> objs) { this.s = s; this.p = p; this.objs = objs; }

            char Peek() { while (p < s.Length && s[p] == ' ') p++; return p < s.Length ? s[p] : '\0'; }
            void Expect(char c) { if (Peek() != c) throw new AcEx("eBadDwgHeader: '" + c + "' expected at " + p); p++; }
            string Token() { Peek(); int b = p; while (p < s.Length && ",:]} ".IndexOf(s[p]) < 0) p++; return s.Substring(b, p - b); }

            string Str()
            {
                Expect('"');
                var sb = new StringBuilder();
                while (s[p] != '"')
                {
                    if (s[p] == '\\') { p++; if (s[p] == 'u') { sb.Append((char)Convert.ToInt32(s.Substring(p + 1, 4), 16)); p += 5; } else sb.Append(s[p++]); }
                    else sb.Append(s[p++]);
                }
                p++;
                return sb.ToString();
            }

            public void Into(object o)
            {
                string[] keys;
                var fs = Saved(o.GetType(), out keys);
                Expect('{');
                while (Peek() != '}')
                {
                    string key = Token(); Expect(':');
                    if (key == "$id") { refs[int.Parse(Token(), Inv)] = o; }
                    else
                    {
                        int i = Array.IndexOf(keys, key);
                        if (i < 0) Value(typeof(object)); else fs[i].SetValue(o, Value(fs[i].FieldType));
                    }
                    if (Peek() == ',') p++;
                }
                p++;
            }

            public object Value(Type t)
            {
                char c = Peek();
                if (c == '!') { p++; t = FindType(Str()); c = Peek(); }
                var nt = Nullable.GetUnderlyingType(t);
                if (nt != null) { if (s.IndexOf("null", p, StringComparison.Ordinal) == p) { p += 4; return null; } t = nt; }
                if (c == '"') { var str = Str(); return t == typeof(Guid) ? (object)new Guid(str) : t == typeof(string) || t == typeof(object) ? str : Convert.ChangeType(str, t, Inv); }
                if (c == '#') { p++; DBObject o; return objs.TryGetValue(Convert.ToInt64(Token(), 16), out o) ? o.ObjectId : ObjectId.Null; }
                if (c == '@') { p++; DBObject o; return objs.TryGetValue(Convert.ToInt64(Token(), 16), out o) ? o : null; }
                if (c == '^') { p++; return refs[int.Parse(Token(), Inv)]; }
                if (c == '[') return Seq(t);
                if (c == '{') { var o = New(t); Into(o); return o; }
                string tok = Token();
                if (tok == "null") return t.IsValueType ? Activator.CreateInstance(t) : null;
                if (t == typeof(bool)) return tok == "true";
                if (t.IsEnum) return Enum.ToObject(t, long.Parse(tok, Inv));
                if (t == typeof(char)) return (char)int.Parse(tok, Inv);
                if (t == typeof(DateTime)) return new DateTime(long.Parse(tok, Inv));
                if (t == typeof(TimeSpan)) return new TimeSpan(long.Parse(tok, Inv));
                if (t == typeof(Handle)) return new Handle(long.Parse(tok, Inv));
                if (t == typeof(double)) return double.Parse(tok, Inv);
                if (t.IsPrimitive || t == typeof(decimal)) return Convert.ChangeType(tok, t, Inv);
                return null;   // atoms that are not saved (types, delegates, databases)
            }

            object Seq(Type t)
            {
                Expect('[');
                var items = new List<object>();
                int id = refs.Count + 1;
                refs[id] = null;   // numbered before its items, as the writer does
                object result;
                if (t.IsArray)
                {
                    var et = t.GetElementType();
                    while (Peek() != ']') { items.Add(Value(et)); if (Peek() == ',') p++; }
                    var a = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
                    result = a;
                }
                else if (IsDict(t))
                {
                    var ga = t.GetGenericArguments();
                    var d = (IDictionary)Activator.CreateInstance(t);
                    refs[id] = d;
                    while (Peek() != ']') { Expect('['); var k = Value(ga[0]); Expect(','); var v = Value(ga[1]); Expect(']'); d[k] = v; if (Peek() == ',') p++; }
                    result = d;
                }
                else
                {
                    if (!IsList(t)) t = typeof(List<object>);   // a value for a field that no longer exists
                    var l = (IList)Activator.CreateInstance(t);
                    refs[id] = l;
                    var et = t.GetGenericArguments()[0];
                    while (Peek() != ']') { l.Add(Value(et)); if (Peek() == ',') p++; }
                    result = l;
                }
                p++;
                refs[id] = result;
                return result;
            }
        }

        static readonly Dictionary<Type, KeyValuePair<FieldInfo[], string[]>> savedCache = new Dictionary<Type, KeyValuePair<FieldInfo[], string[]>>();
        // Saved fields and their keys: the name, qualified by the declaring type when a base class has a field of the same name.
        static FieldInfo[] Saved(Type t, out string[] keys)
        {
            KeyValuePair<FieldInfo[], string[]> r;
            lock (savedCache)
            {
                if (!savedCache.TryGetValue(t, out r))
                {
                    var fs = Fields(t).Where(f => !Identity(f) && !(f.DeclaringType == typeof(DBObject) && f.Name == "erased")).ToArray();
                    var ns = fs.Select(f => f.Name.EndsWith(">k__BackingField", StringComparison.Ordinal) ? f.Name.Substring(1, f.Name.IndexOf('>') - 1) : f.Name).ToArray();
                    var ks = ns.Select((n, i) => ns.Count(m => m == n) > 1 ? fs[i].DeclaringType.Name + "." + n : n).ToArray();
                    savedCache[t] = r = new KeyValuePair<FieldInfo[], string[]>(fs, ks);
                }
            }
            keys = r.Value;
            return r.Key;
        }

        internal static void Read(Database db, string path)
        {
            if (!File.Exists(path)) throw new AcEx("eFileNotFound");
            string[] lines;
            try { lines = File.ReadAllLines(path, Encoding.UTF8); }
            catch (System.Exception e) when (e is IOException || e is UnauthorizedAccessException) { throw new AcEx("eFileAccessErr: " + e.Message); }
            // Any file without the exact header line fails here with eBadDwgHeader. That includes
            // a real DWG file, which AutoCAD's ReadDwgFile would open.
            if (lines.Length < 2 || lines[0] != Header) throw new AcEx("eBadDwgHeader");
            Load(db, lines);
        }

        // ---------- DXF (ASCII): header units/base, layers, blocks and the common entities ----------
        internal static void ReadDxf(Database db, string path, string log)
        {
            if (!File.Exists(path)) throw new AcEx("eFileNotFound");
            var ls = File.ReadAllLines(path);
            var pairs = new List<KeyValuePair<int, string>>();
            for (int i = 0; i + 1 < ls.Length; i += 2)
            {
                int code;
                // Any line in a code position that is not an integer makes the whole import fail,
                // so a binary DXF is rejected. AutoCAD's DXFIN accepts binary DXF as well as
                // ASCII.
                if (!int.TryParse(ls[i].Trim(), out code)) throw new AcEx("eDwgNeedsRecovery: not an ASCII DXF file");
                pairs.Add(new KeyValuePair<int, string>(code, ls[i + 1].Trim()));
            }
            db.Reset();
            db.BuildDefault();
            var counts = new SortedDictionary<string, int>();
            var lt = (LayerTable)db.LayerTableId.Obj;
            var bt = (BlockTable)db.BlockTableId.Obj;
            var ms = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(db).Obj;
            string section = null, table = null;
            BlockTableRecord block = null;
            int k = 0;
            while (k < pairs.Count)
            {
                // one record: its 0 group and the groups up to the next 0
                string kind = pairs[k].Value; int e = k + 1;
                while (e < pairs.Count && pairs[e].Key != 0) e++;
                var g = pairs.Skip(k + 1).Take(e - k - 1).ToList();
                k = e;
                Func<int, string> S = c => { var x = g.FirstOrDefault(q => q.Key == c); return x.Value; };
                Func<int, double> D = c => { double v; return double.TryParse(S(c), NumberStyles.Float, Inv, out v) ? v : 0; };
                Func<int, Point3d> P = c => new Point3d(D(c), D(c + 10), D(c + 20));
                if (kind == "SECTION") { section = S(2); continue; }
                if (kind == "ENDSEC" || kind == "EOF") { section = null; continue; }
                if (kind == "TABLE") { table = S(2); continue; }
                // Of the header variables, only $INSUNITS and $INSBASE are read. Every other
                // header variable keeps the value it got from BuildDefault, whereas AutoCAD's DXF
                // import sets the header variables from the file.
                if (section == "HEADER")
                {
                    for (int i = 0; i < g.Count; i++)
                        if (g[i].Key == 9 && g[i].Value == "$INSUNITS" && i + 1 < g.Count) db.insunits = (UnitsValue)int.Parse(g[i + 1].Value, Inv);
                        else if (g[i].Key == 9 && g[i].Value == "$INSBASE" && i + 3 < g.Count)
                            db.insbase = new Point3d(double.Parse(g[i + 1].Value, Inv), double.Parse(g[i + 2].Value, Inv), double.Parse(g[i + 3].Value, Inv));
                    continue;
                }
                // Only the name and the colour index of a layer are taken. Linetype, lineweight
                // and the other layer properties are ignored, and a layer whose name already
                // exists is skipped rather than updated.
                if (section == "TABLES" && table == "LAYER" && kind == "LAYER" && !string.IsNullOrEmpty(S(2)) && !lt.Has(S(2)))
                {
                    var r = new LayerTableRecord();
                    short ci; if (short.TryParse(S(62), out ci)) { r.off = ci < 0; r.color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, Math.Abs(ci)); }
                    db.AddRecord(db.LayerTableId, r, S(2));
                    continue;
                }
                if (section != "BLOCKS" && section != "ENTITIES") continue;
                if (kind == "BLOCK")
                {
                    string n = S(2);
                    if (n.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || n.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase) || bt.Has(n)) { block = null; continue; }
                    block = new BlockTableRecord { origin = P(10) };
                    db.AddRecord(db.BlockTableId, block, n);
                    continue;
                }
                if (kind == "ENDBLK") { block = null; continue; }
                if (section == "BLOCKS" && block == null) continue;
                Entity ent = null;
                // Only LINE, CIRCLE, ARC, TEXT, LWPOLYLINE and INSERT become entities. Every other
                // entity type, and an INSERT of an unknown block, is only counted as "(skipped)"
                // in the log, whereas AutoCAD imports all entity types.
                switch (kind)
                {
                    case "LINE": ent = new Line(P(10), P(11)); break;
                    // The normal is fixed to the Z axis and the extrusion group 210 is not read,
                    // so circles and arcs drawn in another plane come in flat. AutoCAD applies the
                    // extrusion.
                    case "CIRCLE": ent = new Circle(P(10), Vector3d.ZAxis, D(40)); break;
                    case "ARC": ent = new Arc(P(10), Vector3d.ZAxis, D(40), D(50) * Math.PI / 180, D(51) * Math.PI / 180); break;
                    // Only position, height and string are read. Alignment, rotation, style and
                    // the second alignment point of the text are dropped.
                    case "TEXT": ent = new DBText { Position = P(10), Height = D(40), TextString = S(1) ?? "" }; break;
                    case "LWPOLYLINE":
                        var pl = new Polyline();
                        for (int i = 0; i < g.Count; i++)
                            if (g[i].Key == 10 && i + 1 < g.Count)
                            {
                                double b = i + 2 < g.Count && g[i + 2].Key == 42 ? double.Parse(g[i + 2].Value, Inv) : 0;
                                pl.AddVertexAt(pl.NumberOfVertices, new Point2d(double.Parse(g[i].Value, Inv), double.Parse(g[i + 1].Value, Inv)), b, 0, 0);
                            }
                        int fl; int.TryParse(S(70), out fl); pl.Closed = (fl & 1) != 0;
                        ent = pl; break;
                    case "INSERT":
                        if (!bt.Has(S(2) ?? "")) break;
                        var br = new BlockReference(P(10), bt[S(2)]);
                        br.ScaleFactors = new Scale3d(S(41) == null ? 1 : D(41), S(42) == null ? 1 : D(42), S(43) == null ? 1 : D(43));
                        br.Rotation = D(50) * Math.PI / 180;
                        ent = br; break;
                }
                string ck = kind + (ent == null ? " (skipped)" : ""); int n0;
                counts[ck] = (counts.TryGetValue(ck, out n0) ? n0 : 0) + 1;
                if (ent == null) continue;
                var owner = block ?? ms;
                owner.entities.Add(db.AddObject(ent, owner.ObjectId));
                ent.writeOpens = 0;
                var layer = S(8);
                if (!string.IsNullOrEmpty(layer) && lt.Has(layer)) ent.Layer = layer;
            }
            if (!string.IsNullOrEmpty(log))
                try { File.WriteAllLines(log, new[] { "DXFIN " + path }.Concat(counts.Select(c => c.Key + ": " + c.Value))); } catch { }
        }

        // ---------- linetype files (.lin); acad.lin / acadiso.lin stand in for the host's support files ----------
        static readonly string[] StdLin = { "DASHED|__ __ __|.5,-.25", "HIDDEN|- - - -|.25,-.125", "CENTER|____ _ ____ _|1.25,-.25,.25,-.25",
            "PHANTOM|_____ _ _ _____|1.25,-.25,.25,-.25,.25,-.25", "DOT|. . . .|0,-.25", "DASHDOT|__ . __ .|.5,-.25,0,-.25",
            "BORDER|__ __ . __ __ .|.5,-.25,.5,-.25,0,-.25", "DIVIDE|__ . . __ . .|.5,-.25,0,-.25,0,-.25" };

        static string SupportLin(string file)
        {
            double unit = file.Equals("acadiso.lin", StringComparison.OrdinalIgnoreCase) ? 25.4 : 1;
            var sb = new StringBuilder();
            foreach (var d in StdLin)
            {
                var p = d.Split('|');
                var v = p[2].Split(',').Select(x => double.Parse(x, Inv) * unit).ToArray();
                foreach (var f in new[] { new KeyValuePair<string, double>("", 1), new KeyValuePair<string, double>("2", 0.5), new KeyValuePair<string, double>("X2", 2) })
                    sb.Append('*').Append(p[0]).Append(f.Key).Append(',').Append(p[0][0]).Append(p[0].Substring(1).ToLowerInvariant()).Append(f.Key.Length > 0 ? " (" + f.Key.ToLowerInvariant() + ")" : "").Append(' ').Append(p[1])
                      .Append("\nA,").Append(string.Join(",", v.Select(x => (x * f.Value).ToString("R", Inv)))).Append("\n");
            }
            return sb.ToString();
        }

        internal static void LoadLinetype(Database db, string name, string file)
        {
            var table = db.LinetypeTableId.Obj as LinetypeTable;
            if (table == null) throw new AcEx("eNoDatabase");
            string text = null;
            // The file is looked up as given, then in the current directory, the application's
            // base directory and the drawing's folder. AutoCAD searches its support file paths
            // instead.
            foreach (var dir in new[] { "", Environment.CurrentDirectory, AppDomain.CurrentDomain.BaseDirectory, string.IsNullOrEmpty(db.Filename) ? "" : Path.GetDirectoryName(db.Filename) ?? "" })
            {
                var p = dir.Length == 0 ? file : Path.Combine(dir, file);
                if (File.Exists(p)) { text = File.ReadAllText(p); break; }
            }
            string fn = Path.GetFileName(file);
            // When acad.lin or acadiso.lin is not found, a small built-in text is used. It holds
            // eight simple patterns, each in normal, half ("2") and double ("X2") scale, and the
            // metric file multiplies every length by 25.4. AutoCAD's own files define many more
            // linetypes, including ISO and complex ones.
            if (text == null && (fn.Equals("acad.lin", StringComparison.OrdinalIgnoreCase) || fn.Equals("acadiso.lin", StringComparison.OrdinalIgnoreCase))) text = SupportLin(fn);
            if (text == null) throw new AcEx("eFileNotFound");
            var lines = text.Split('\n').Select(l => l.Trim()).ToArray();
            bool any = false;
            for (int i = 0; i + 1 < lines.Length; i++)
            {
                if (!lines[i].StartsWith("*", StringComparison.Ordinal)) continue;
                int c = lines[i].IndexOf(',');
                string n = c < 0 ? lines[i].Substring(1) : lines[i].Substring(1, c - 1);
                if (name != "*" && !n.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                if (table.Has(n)) { if (name == "*") continue; throw new AcEx("eDuplicateRecordName"); }
                var r = new LinetypeTableRecord { comments = c < 0 ? "" : lines[i].Substring(c + 1) };
                // pattern line "A,d1,d2,..."; complex elements in [...] are skipped
                var def = System.Text.RegularExpressions.Regex.Replace(lines[i + 1], @"\[[^\]]*\]", "");
                foreach (var x in def.Split(',').Skip(1)) { double v; if (double.TryParse(x.Trim(), NumberStyles.Float, Inv, out v)) r.dashes.Add(v); }
                db.AddRecord(db.LinetypeTableId, r, n);
                any = true;
            }
            if (!any && name != "*") throw new AcEx("eUndefinedLineType");
        }

        static void Load(Database db, string[] lines)
        {
            db.Reset();
            var made = new List<KeyValuePair<DBObject, int>>();   // object, its line
            int dbLine = -1;
            for (int i = 1; i < lines.Length; i++)
            {
                var l = lines[i];
                if (l.Length == 0) continue;
                if (l.StartsWith("DB ", StringComparison.Ordinal)) { dbLine = i; continue; }
                int a = l.IndexOf(' '), b = l.IndexOf(' ', a + 1);
                long h = Convert.ToInt64(l.Substring(0, a), 16);
                var o = (DBObject)New(FindType(l.Substring(a + 1, b - a - 1)));
                o.db = db; o.handle = h; o.writeOpens = 0;
                db.objs[h] = o;
                made.Add(new KeyValuePair<DBObject, int>(o, i));
            }
            foreach (var m in made) { var l = lines[m.Value]; new Parser(l, l.IndexOf(" {", StringComparison.Ordinal) + 1, db.objs).Into(m.Key); }
            if (dbLine >= 0) new Parser(lines[dbLine], 3, db.objs).Into(db);
            foreach (var m in made) m.Key.OnLoaded();
        }
    }
}
