using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Peltaren.Services
{
    /// <summary>图框身份牌的内容（V=1）。只放识别与脏检测要用的事实。</summary>
    public sealed class FrameMetaData
    {
        public string Tpl = "";          // 模板名
        public double W;                 // 图纸宽（mm）
        public double H;                 // 图纸高（mm）
        public double Cw;                // 实测框线内侧宽（mm）
        public double Ch;                // 实测框线内侧高（mm）
        public double Cx;                // 图纸左下角坐标（模型空间，mm）
        public double Cy;
        public int Page;                 // 本套第几张
        public int PageTotal;            // 本套共几张
        public string Scale = "";        // 出图比例
        public string Group = "";        // 成套编号
        /// <summary>
        /// True only when template, scale and group are all empty and W, H and Cw are not positive;
        /// Ch, Cx, Cy, Page and PageTotal are ignored, so a record holding only a page number still
        /// counts as empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return string.IsNullOrEmpty(Tpl) && string.IsNullOrEmpty(Scale) && string.IsNullOrEmpty(Group)
                    && W <= 0 && H <= 0 && Cw <= 0;
            }
        }
    }

    /// <summary>图框模板台账记录.</summary>
    public sealed class FrameTemplateRec
    {
        public string Name = "";         // 模板名（画框时选）
        public string Author = "";
        public string Created = "";
        public readonly List<string> Fields = new List<string>();  // 字段名
        public double W, H, Cw, Ch;      // 实测数据
        public bool Builtin;
        public int Ver;

        /// <summary>
        /// Example: 5 fields against a FrameFields.All of 12 gives "5/12 字段"; the denominator comes
        /// from FrameFields.All, not from this record.
        /// </summary>
        public string FieldText() { return Fields.Count.ToString(CultureInfo.InvariantCulture) + "/" + FrameFields.All.Count.ToString(CultureInfo.InvariantCulture) + " 字段"; }
    }

    /// <summary>图框身份牌的读写、校验与台账.</summary>
    public static class FrameMeta
    {
        // ---------- 常量 ----------
        public const string AppName = "PELTAREN_FRAME";           // XData 应用名，RegAppTable 注册
        public const string LayerName = "LORVITOR_FRAME";            // 图框框线图层
        public const string InfoLayerName = "LORVITOR_INFO";         // 图框字段文字图层

        public const string TemplateBlockPrefix = "LORVITOR_TPL_";   // 模板块名前缀
        public const string BuiltinTemplate = "builtin";         // 自带模板名
        public const string RecPrefix = "PELTAREN_FRAMEREC_";     // 模板台账 NOD 条目：PELTAREN_FRAMEREC_*（Xrecord）
        public const int RecVer = 1;

        /// <summary>
        /// Written as the first pair under key "V"; Parse has no case for that key, so it is not
        /// read back into FrameMetaData.
        /// </summary>
        private const string Ver = "1";
        /// <summary>
        /// Write and SaveRec clear it on entry, while the other methods only set it on failure, so
        /// read it straight after a call that reported failure.
        /// </summary>
        public static string LastError = "";

        // ---------- XData 读写 ----------

        /// <summary>在当前事务里注册应用名（新图默认没有 RegAppTable 条目）.</summary>
        public static void EnsureRegApp(Database db, Transaction tr)
        {
            if (db == null || tr == null) return;
            // The table is opened for read and upgraded only when the name is absent, so an
            // already registered name needs no write open; Write does not call this itself.
            var t = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (!t.Has(AppName))
            {
                t.UpgradeOpen();
                var rec = new RegAppTableRecord { Name = AppName };
                t.Add(rec);
                // Registers the new record with the transaction so it is committed or rolled back
                // together with it.
                tr.AddNewlyCreatedDBObject(rec, true);
            }
        }

        /// <summary>把身份牌写到实体 xdata 上（保留别家应用的条目）.</summary>
        public static bool Write(Entity ent, FrameMetaData m)
        {
            LastError = "";
            if (ent == null || m == null) { LastError = "没有实体或没有内容"; return false; }
            try
            {
                // 保留已有 xdata 里别家应用的条目，只替换/追加自己这块注册段.
                var keep = new List<TypedValue>();
                try
                {
                    // If reading the existing xdata throws, the empty catch keeps whatever was
                    // collected into keep so far, and the write still goes ahead.
                    var existing = ent.XData;
                    if (existing != null)
                    {
                        var arr = existing.AsArray();
                        int i = 0;
                        while (i < arr.Length)
                        {
                            // XData is a flat list in which each application's segment starts with
                            // a 1001 entry holding its name. Example: [1001 OTHER, 1000 a, 1001
                            // PELTAREN_FRAME, 1000 tpl, 1000 A, 1001 X, 1000 b] keeps the OTHER
                            // and X segments and skips the middle one.
                            if (arr[i].TypeCode == 1001 && string.Equals(arr[i].Value as string, AppName, StringComparison.Ordinal))
                            {
                                // 跳过自己原有的注册段
                                i++;
                                while (i < arr.Length && arr[i].TypeCode != 1001) i++;
                                // The old PELTAREN_FRAME block is dropped here and rebuilt below,
                                // so writing twice never leaves two copies.
                                continue;
                            }
                            keep.Add(arr[i]);
                            i++;
                        }
                    }
                }
                catch { }

                // The own segment is appended after the other applications' segments, and each
                // field becomes two 1000 strings, the key and then the value.
                keep.Add(new TypedValue(1001, AppName));
                P(keep, "V", Ver);
                P(keep, "tpl", m.Tpl ?? "");
                P(keep, "w", N(m.W));
                P(keep, "h", N(m.H));
                P(keep, "cw", N(m.Cw));
                P(keep, "ch", N(m.Ch));
                P(keep, "cx", N(m.Cx));
                P(keep, "cy", N(m.Cy));
                P(keep, "pg", m.Page.ToString(CultureInfo.InvariantCulture));
                P(keep, "pgt", m.PageTotal.ToString(CultureInfo.InvariantCulture));
                P(keep, "scale", m.Scale ?? "");
                P(keep, "grp", m.Group ?? "");
                // Replaces the entity's whole xdata with keep; this needs the entity open for
                // write, and any exception lands in the catch, so Write returns false with
                // LastError set.
                ent.XData = new ResultBuffer(keep.ToArray());
                return true;
            }
            catch (Exception ex) { LastError = "写图框标识失败：" + ex.Message; return false; }
        }

        /// <summary>
        /// Parse depends on this strict key/value alternation; a value of null is stored as an
        /// empty string so the pairing never shifts.
        /// </summary>
        private static void P(List<TypedValue> list, string key, string val)
        {
            list.Add(new TypedValue(1000, key));
            list.Add(new TypedValue(1000, val ?? ""));
        }

        /// <summary>读实体上的身份牌；没有就 null.</summary>
        public static FrameMetaData Read(Entity ent)
        {
            if (ent == null) return null;
            ResultBuffer rb;
            try { rb = ent.XData; }
            catch { return null; }
            if (rb == null) return null;
            return Parse(rb.AsArray());
        }

        private static FrameMetaData Parse(TypedValue[] vals)
        {
            if (vals == null || vals.Length == 0) return null;
            for (int i = 0; i < vals.Length; i++)
            {
                if (vals[i].TypeCode == 1001 && string.Equals(vals[i].Value as string, AppName, StringComparison.Ordinal))
                {
                    var m = new FrameMetaData();
                    bool any = false;
                    // Reads the key at j and the value at j+1, moving in steps of two from the
                    // entry after the name; it stops at the next 1001 entry or when fewer than two
                    // entries remain, which drops a trailing unpaired key.
                    for (int j = i + 1; j + 1 < vals.Length; j += 2)
                    {
                        if (vals[j].TypeCode == 1001) break;
                        string key = vals[j].Value as string;
                        string val = vals[j + 1].Value as string;
                        // Keys that match no case, including "V", fall through the switch unread.
                        if (key == null) continue;
                        switch (key)
                        {
                            case "tpl": m.Tpl = val ?? ""; any = true; break;
                            case "w": m.W = D(val); any = true; break;
                            case "h": m.H = D(val); any = true; break;
                            case "cw": m.Cw = D(val); any = true; break;
                            case "ch": m.Ch = D(val); any = true; break;
                            case "cx": m.Cx = D(val); any = true; break;
                            case "cy": m.Cy = D(val); any = true; break;
                            case "pg": m.Page = I(val); any = true; break;
                            case "pgt": m.PageTotal = I(val); any = true; break;
                            case "scale": m.Scale = val ?? ""; any = true; break;
                            case "grp": m.Group = val ?? ""; any = true; break;
                        }
                    }
                    // A segment that has the application name but no recognised key gives null,
                    // the same as having no segment at all; only the first PELTAREN_FRAME segment
                    // is read.
                    return any ? m : null;
                }
            }
            return null;
        }

        /// <summary>判断一个 Entity 是不是图框实体（身份牌优先，图层次之）.</summary>
        public static bool IsFrameEntity(Entity ent, out FrameMetaData meta, out bool byLayerOnly)
        {
            meta = null;
            byLayerOnly = false;
            if (ent == null) return false;
            meta = Read(ent);
            // An entity on any layer counts as a frame once it carries a recognised record, and
            // then byLayerOnly stays false.
            if (meta != null) return true;          // 有身份牌
            string L = "";
            try { L = ent.Layer ?? ""; } catch { }
            // The layer match ignores case, so "lorvitor_frame" also qualifies.
            if (string.Equals(L, LayerName, StringComparison.OrdinalIgnoreCase))
            {
                byLayerOnly = true;                 // 只有图层，没有身份牌
                return true;
            }
            return false;
        }

        /// <summary>扫模型空间，收集所有图框（去重）.</summary>
        public static List<Hit> ScanFrames(Database db, Transaction tr)
        {
            var hits = new List<Hit>();
            if (db == null || tr == null) return hits;
            // Keys are "G:" plus the group or "I:" plus the handle; the prefixes stop a group
            // named like a handle from colliding with that handle.
            var seen = new Dictionary<string, bool>(StringComparer.Ordinal);
            try
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId oid in ms)
                {
                    Entity e;
                    // Passing false skips erased objects, and an object that fails to open is
                    // skipped rather than ending the scan.
                    try { e = tr.GetObject(oid, OpenMode.ForRead, false) as Entity; }
                    catch { continue; }
                    FrameMetaData meta;
                    bool byLayer;
                    if (e == null || !IsFrameEntity(e, out meta, out byLayer)) continue;
                    // Example: three entities with Group "S1" yield one hit, the first met in
                    // model space order; layer-only frames and records with an empty Group each
                    // keep their own handle key.
                    string key = (meta != null && !string.IsNullOrEmpty(meta.Group)) ? "G:" + meta.Group : "I:" + oid.Handle.ToString();
                    if (seen.ContainsKey(key)) continue;
                    seen[key] = true;
                    hits.Add(new Hit { Id = oid, Meta = meta, ByLayerOnly = byLayer });
                }
            }
            catch { }
            // If the walk throws partway, the catch above lets the hits gathered so far be
            // returned.
            return hits;
        }

        public sealed class Hit
        {
            public ObjectId Id = ObjectId.Null;
            public FrameMetaData Meta;
            public bool ByLayerOnly;
        }

        // ---------- 模板台账（图纸字典 PELTAREN_FRAMEREC_*） ----------

        public static string RecKey(string name) { return RecPrefix + SafeKey(name); }

        public static void SaveRec(Database db, Transaction tr, FrameTemplateRec r)
        {
            LastError = "";
            if (db == null || tr == null || r == null) return;
            if (string.IsNullOrEmpty(r.Name)) { LastError = "模板没有名字，不存"; return; }
            try
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                if (nod == null) { LastError = "图纸字典打不开"; return; }
                // The key passes through SafeKey, so names such as "A B" and "A_B" map to one
                // entry and overwrite each other.
                var key = RecKey(r.Name);
                var rb = BuildRecBuffer(r);
                if (nod.Contains(key))
                {
                    var xr = tr.GetObject(nod.GetAt(key), OpenMode.ForWrite, false) as Xrecord;
                    // An existing, non-erased Xrecord is reused by replacing its Data; otherwise a
                    // new Xrecord is created and SetAt stores it under the key.
                    if (xr != null && !xr.IsErased) { xr.Data = rb; return; }
                }
                var nx = new Xrecord { Data = rb };
                nod.SetAt(key, nx);
                tr.AddNewlyCreatedDBObject(nx, true);
            }
            catch (Exception ex) { LastError = "写模板台账失败：" + ex.Message; }
        }

        private static ResultBuffer BuildRecBuffer(FrameTemplateRec r)
        {
            // Fixed layout: index 0 is a marker, 1 the version, 2–9 name, author, created, builtin
            // flag, W, H, Cw and Ch, then one "F|" entry per field; ParseRec reads by these
            // indexes, so reordering breaks reading.
            var o = new List<TypedValue>
            {
                new TypedValue(1000, "FRAMEREC"),
                new TypedValue(1000, RecVer.ToString(CultureInfo.InvariantCulture)),
                new TypedValue(1000, r.Name ?? ""),
                new TypedValue(1000, r.Author ?? ""),
                new TypedValue(1000, r.Created ?? ""),
                new TypedValue(1000, r.Builtin ? "1" : "0"),
                new TypedValue(1000, N(r.W)),
                new TypedValue(1000, N(r.H)),
                new TypedValue(1000, N(r.Cw)),
                new TypedValue(1000, N(r.Ch))
            };
            for (int i = 0; i < r.Fields.Count; i++)
                o.Add(new TypedValue(1000, "F|" + r.Fields[i]));
            return new ResultBuffer(o.ToArray());
        }

        /// <summary>按名找模板台账；没有就 null.</summary>
        public static FrameTemplateRec LoadRec(Database db, Transaction tr, string name)
        {
            try
            {
                // LoadRec does no null checks on db or tr; the resulting exception is caught and
                // turned into LastError with a null result.
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                var key = RecKey(name);
                if (!nod.Contains(key)) return null;
                var xr = tr.GetObject(nod.GetAt(key), OpenMode.ForRead) as Xrecord;
                if (xr == null || xr.Data == null) return null;
                return ParseRec(xr.Data.AsArray());
            }
            catch (Exception ex) { LastError = "读模板台账失败：" + ex.Message; return null; }
        }

        private static FrameTemplateRec ParseRec(TypedValue[] v)
        {
            if (v == null || v.Length < 2) return null;
            var r = new FrameTemplateRec();
            for (int i = 0; i < v.Length; i++)
            {
                string s = v[i].Value as string;
                if (s == null) continue;
                // Field entries are recognised by their prefix before any index test, and index 0,
                // the marker, is never checked.
                if (s.StartsWith("F|", StringComparison.Ordinal)) { r.Fields.Add(s.Substring(2)); continue; }
                if (i == 1) r.Ver = I(s);
                else if (i == 2) r.Name = s;
                else if (i == 3) r.Author = s;
                else if (i == 4) r.Created = s;
                else if (i == 5) r.Builtin = (s == "1");
                else if (i == 6) r.W = D(s);
                else if (i == 7) r.H = D(s);
                else if (i == 8) r.Cw = D(s);
                else if (i == 9) r.Ch = D(s);
            }
            // A record without a name is treated as missing, so ListRecs leaves it out.
            return string.IsNullOrEmpty(r.Name) ? null : r;
        }

        /// <summary>列出台账里所有模板名.</summary>
        public static List<string> ListRecs(Database db, Transaction tr)
        {
            var list = new List<string>();
            try
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry en in nod)
                {
                    // Only keys with the ledger prefix are parsed; the list holds each record's
                    // stored Name, not its dictionary key, and is sorted by ordinal order.
                    if (!en.Key.StartsWith(RecPrefix, StringComparison.Ordinal)) continue;
                    var xr = tr.GetObject(en.Value, OpenMode.ForRead) as Xrecord;
                    if (xr == null || xr.Data == null) continue;
                    var r = ParseRec(xr.Data.AsArray());
                    if (r != null) list.Add(r.Name);
                }
            }
            catch (Exception ex) { LastError = "列模板失败：" + ex.Message; }
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        /// <summary>删台账记录（块不删）.</summary>
        public static bool DeleteRec(Database db, Transaction tr, string name)
        {
            try
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                string key = RecKey(name);
                // Returns false when no entry has this key; only the dictionary entry goes, and
                // the block named by BlockNameOf is not touched.
                if (!nod.Contains(key)) return false;
                nod.Remove(key);
                return true;
            }
            catch (Exception ex) { LastError = "删模板失败：" + ex.Message; return false; }
        }

        // ---------- 模板块名 ----------

        public static string BlockNameOf(string tplName)
        {
            // Example: "A3 横" becomes "LORVITOR_TPL_A3_横".
            return TemplateBlockPrefix + SafeKey(tplName);
        }

        /// <summary>模板块名 → 模板名。非模板块名返空串.</summary>
        public static string TplNameOf(string blockName)
        {
            if (string.IsNullOrEmpty(blockName)) return "";
            // The prefix check ignores case, so "lorvitor_tpl_A" yields "A".
            if (!blockName.StartsWith(TemplateBlockPrefix, StringComparison.OrdinalIgnoreCase)) return "";
            // Returns the sanitized text rather than the original name, so "A3 横" comes back as
            // "A3_横"; a name that is only the prefix gives "", which makes IsTemplateBlockName
            // false.
            return blockName.Substring(TemplateBlockPrefix.Length);
        }

        public static bool IsTemplateBlockName(string blockName)
        {
            return !string.IsNullOrEmpty(TplNameOf(blockName));
        }

        // ---------- 本地缓存 ----------

        public static string LocalDir()
        {
            string baseDir;
            try { baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
            catch { baseDir = ""; }
            if (string.IsNullOrEmpty(baseDir)) return "";
            // The result is the LocalApplicationData folder plus Peltaren\frames; it is empty when
            // that folder is unavailable, and LocalFile then returns "" as well.
            return Path.Combine(baseDir, "Peltaren", "frames");
        }

        public static string LocalDwg(string name)
        {
            return LocalFile(name, ".dwg");
        }

        public static string LocalPng(string name)
        {
            return LocalFile(name, ".png");
        }

        private static string LocalFile(string name, string ext)
        {
            string dir = LocalDir();
            if (string.IsNullOrEmpty(dir)) return "";
            // Uses the same SafeKey as the ledger and block names, so the dwg and png for a
            // template share one sanitized file stem.
            return Path.Combine(dir, SafeKey(name) + ext);
        }

        // ---------- 小工具 ----------

        public static string SafeKey(string name)
        {
            string s = (name ?? "").Trim();
            if (s.Length == 0) return "tpl";
            // The name is trimmed, these characters and spaces become underscores, an empty name
            // becomes "tpl", and the result is cut to 64 characters. Example: "  a/b c " becomes
            // "a_b_c".
            char[] bad = { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '\t', '\r', '\n' };
            for (int i = 0; i < bad.Length; i++) s = s.Replace(bad[i], '_');
            s = s.Replace(' ', '_');
            if (s.Length > 64) s = s.Substring(0, 64);
            return s;
        }

        private static string N(double v)
        {
            // Gives at most four decimals and drops trailing zeros, always with "." as the
            // separator: 420.0 gives "420" and 1.23456 gives "1.2346".
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }

        private static double D(string s)
        {
            double d;
            // Null or unparsable text reads as 0 instead of throwing, so a damaged value in xdata
            // or the ledger becomes 0.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0.0;
        }

        private static int I(string s)
        {
            int i;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : 0;
        }

        /// <summary>给用户看的一行摘要.</summary>
        public static string Describe(FrameMetaData m)
        {
            if (m == null) return "（没有身份牌，只按图层认出来的）";
            var parts = new List<string>();
            parts.Add(string.IsNullOrEmpty(m.Tpl) ? "自带" : m.Tpl);
            if (m.W > 0 && m.H > 0) parts.Add(N(m.W) + "×" + N(m.H));
            if (!string.IsNullOrEmpty(m.Scale)) parts.Add("比例 " + m.Scale);
            if (m.Page > 0 && m.PageTotal > 0) parts.Add("第 " + m.Page.ToString(CultureInfo.InvariantCulture) + "/" + m.PageTotal.ToString(CultureInfo.InvariantCulture) + " 页");
            if (!string.IsNullOrEmpty(m.Group)) parts.Add(m.Group);
            return string.Join("\u3000", parts.ToArray());
        }
    }
}
