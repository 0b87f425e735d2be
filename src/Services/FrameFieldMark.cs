/*
 * Stamps drawing entities with an XData section holding a field key, then finds those marked
 * entities and rewrites their text from a field table. Place and PlaceContentRect register the
 * application name and a marker layer, append a text or closed rectangle to model space inside the
 * caller's transaction, write the mark with WriteMark and raise Placed. ScanModelSpace collects
 * Hit records from top-level model space only, while ScanBlocks walks every non-layout block
 * definition and recurses through nested block references with an accumulated transform. Fill
 * resolves each hit's key through FrameFields and overwrites a text only when the resolved value
 * is non-empty. Every method works inside a Transaction the caller supplies, and most failures are
 * swallowed, with the two placement methods reporting through the shared static LastError.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 图框字段标记：给图框模板里的文字打上「字段键」标记(XData)，制图时按键把表格的值填进框内。
    ///   ① 字段键以 FrameFields 登记表为准，不认识的键不放；值为空则原样保留，绝不写空。
    ///   ② 只认带标记的图元，按字段键精确匹配，每条命中独立处理，顺序不影响结果。
    /// </summary>
    public static class FrameFieldMark
    {
        /// <summary>
        /// Each mark section starts with a 1001 group carrying this name, and readers match it
        /// ordinally, so case matters.
        /// </summary>
        public const string AppName   = "PELTAREN_FRAMEFIELD"; // XData 应用名,登记在 RegAppTable
        /// <summary>
        /// Created on demand by EnsureLayer with colour index 7; used for both placed texts and
        /// content rectangles.
        /// </summary>
        public const string LayerName = "LORVITOR_FIELDMARK";      // 标记图层
        /// <summary>
        /// Written after the "V" label in every mark; ReadKeyFrom never checks it, so marks with
        /// any version string are still read.
        /// </summary>
        private const string Ver      = "2";                   // XData 版本号
        /// <summary>
        /// Fallback used by Place when the requested height is zero or negative.
        /// </summary>
        public const double DefaultTextHeight = 3.5;

        // ── RegApp:XData 用应用名必须先登记 ──
        public static void EnsureRegApp(Database db, Transaction tr)
        {
            if (db == null || tr == null) return;
            // The table is opened for read and upgraded only when the record is missing, so repeat
            // calls on a registered database do not write.
            RegAppTable t = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (!t.Has(AppName))
            {
                t.UpgradeOpen();
                RegAppTableRecord r = new RegAppTableRecord();
                r.Name = AppName;
                t.Add(r);
                // Adding the record to the transaction makes it commit or roll back together with
                // the caller's other changes.
                tr.AddNewlyCreatedDBObject(r, true);
            }
        }

        // ── 写/读标记:AppName 段下两对字符串,"V"=版本,"K"=字段键。
        //   AppName, "V", Ver, "K", Key
        public static void WriteMark(Entity ent, string key)
        {
            if (ent == null || string.IsNullOrEmpty(key)) return;
            // Collects the groups of other applications in their original order; this program's
            // section is appended at the end.
            List<TypedValue> vals = new List<TypedValue>();
            // 先把该文本图元原有的 XData 摘出来,只替换本程序那段,别的应用写的标记不动。
            try
            {
                ResultBuffer rb = ent.XData;
                if (rb != null)
                {
                    TypedValue[] arr = rb.AsArray();
                    int i = 0;
                    while (i < arr.Length)
                    {
                        // Example: [1001 A, 1000 x, 1001 AppName, 1000 V, 1000 1, 1001 B, 1070 5]
                        // becomes [1001 A, 1000 x, 1001 B, 1070 5] before the new section is
                        // added.
                        if (arr[i].TypeCode == 1001
                            && string.Equals(arr[i].Value as string, AppName, StringComparison.Ordinal))
                        {
                            // The scan stops on the next 1001 header without consuming it, so the
                            // following application's header is copied by the else branch.
                            i++; // 跳过本程序那段,直到下一个应用头
                            for (; i < arr.Length && arr[i].TypeCode != 1001; i++) { }
                        }
                        else
                        {
                            vals.Add(arr[i]);
                            i++;
                        }
                    }
                }
            }
            catch { /* ResultBuffer 摘旧段：出问题就当没有，下面照样盖章 */ }
            // The section is always header, "V", version, "K", key; ReadKeyFrom depends on this
            // label/value pairing after the header.
            vals.Add(new TypedValue(1001, AppName));
            vals.Add(new TypedValue(1000, "V"));
            vals.Add(new TypedValue(1000, Ver));
            vals.Add(new TypedValue(1000, "K"));
            vals.Add(new TypedValue(1000, key));
            // Assigning the whole buffer replaces all XData on the entity; if the assignment
            // throws, the entity keeps its old XData and ReadKey may return null.
            try { ent.XData = new ResultBuffer(vals.ToArray()); } catch { }
        }

        /// <summary>
        /// Any exception while reading XData is treated as an unmarked entity.
        /// </summary>
        public static string ReadKey(Entity ent)
        {
            if (ent == null) return null;
            ResultBuffer rb;
            try { rb = ent.XData; }
            catch { return null; }
            if (rb == null) return null;
            return ReadKeyFrom(rb.AsArray());
        }

        // 返回 null:无 XData / 没有本程序的应用段 / 段里没有 "K"。
        private static string ReadKeyFrom(TypedValue[] vals)
        {
            if (vals == null || vals.Length == 0) return null;
            // 找我们这段 XData:AppName 开头。
            for (int i = 0; i < vals.Length; i++)
            {
                if (vals[i].TypeCode != 1001) continue;
                if (!string.Equals(vals[i].Value as string, AppName, StringComparison.Ordinal)) continue;
                // 遇下一个 1001(另一应用的头)就停。
                for (int j = i + 1; j + 1 < vals.Length; j += 2)
                {
                    // j starts right after the header and steps by two, reading vals[j] as a label
                    // and vals[j+1] as its value; e.g. header, V, 2, K, foo returns "foo" at j =
                    // 3. The j + 1 < Length bound keeps the value index in range.
                    if (vals[j].TypeCode == 1001) break;
                    if (vals[j].Value as string == "K") return vals[j + 1].Value as string;
                }
                // Only the first section with this application name is examined; if it has no "K"
                // label the result is null.
                return null;
            }
            return null;
        }

        /// <summary>
        /// An entity counts as marked only when its key is non-empty.
        /// </summary>
        public static bool IsMarked(Entity ent)
        {
            return !string.IsNullOrEmpty(ReadKey(ent));
        }

        /// <summary>在模型空间放一条带字段键标记的占位文字,返回新图元 Id;失败返回 Null 并写 LastError。</summary>
        public static ObjectId Place(Database db, Transaction tr, string key, Point3d at,
            double height, ObjectId textStyle)
        {
            // Reset on each call so LastError describes this call only; the field is static and
            // shared by both placement methods.
            LastError = "";
            if (db == null || tr == null)
            {
                LastError = "没有图纸或事务";
                return ObjectId.Null;
            }
            // Unknown keys are rejected before anything is written to the database.
            if (FrameFields.Find(key) == null)
            {
                LastError = "不认识的字段键「" + key + "」（不在登记表里，没放）";
                return ObjectId.Null;
            }
            // Example: a height of 0 or -1 becomes 3.5.
            if (height <= 0) height = DefaultTextHeight;
            try
            {
                // The application must be registered before WriteMark at the end, since XData may
                // only name a registered application.
                EnsureRegApp(db, tr);
                ObjectId layerId = EnsureLayer(db, tr, LayerName, 7);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                if (ms == null)
                {
                    LastError = "模型空间打不开";
                    return ObjectId.Null;
                }
                try
                {
                    // This check only reports a read-only record; an exception from the check
                    // itself is ignored and placement continues.
                    if (!ms.IsWriteEnabled)
                    {
                        LastError = "模型空间块表记录不是「写」状态";
                        return ObjectId.Null;
                    }
                }
                catch { }
                DBText dt = new DBText();
                dt.SetDatabaseDefaults(db);
                if (!textStyle.IsNull) dt.TextStyleId = textStyle;
                dt.Height = height;
                dt.TextString = FrameFields.Placeholder(key);
                // With left/middle alignment, the text is positioned by AlignmentPoint, so the
                // picked point becomes the text's left-middle anchor.
                dt.HorizontalMode = TextHorizontalMode.TextLeft;
                dt.VerticalMode = TextVerticalMode.TextVerticalMid;
                dt.AlignmentPoint = new Point3d(at.X, at.Y, at.Z);
                try { dt.LayerId = layerId; } catch { }
                // The text is made database-resident and added to the transaction before the mark
                // is written onto it.
                ms.AppendEntity(dt);
                tr.AddNewlyCreatedDBObject(dt, true);
                WriteMark(dt, key);
                // Fires after the mark is written but before the caller commits; listeners receive
                // only the key.
                RaisePlaced(key);
                return dt.Id;
            }
            catch (Exception e)
            {
                LastError = "放置失败：" + e.Message;
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Placed fires once per placed entity; PlacedDone fires only when a caller invokes
        /// RaisePlacedDone, as neither placement method raises it.
        /// </summary>
        public static event Action<string> Placed;
        public static event Action PlacedDone;
        private static void RaisePlaced(string key)
        {
            // Copying the delegate to a local avoids a null call if a handler unsubscribes between
            // the check and the call; handler exceptions are swallowed so placement still returns
            // the new id.
            Action<string> h = Placed;
            if (h == null) return;
            try { h(key); } catch { }
        }
        public static void RaisePlacedDone()
        {
            Action h = PlacedDone;
            if (h == null) return;
            try { h(); } catch { }
        }

        /// <summary>按两角点在模型空间放一个带「内容区」标记的闭合矩形,返回新图元 Id;失败返回 Null 并写 LastError。</summary>
        public static ObjectId PlaceContentRect(Database db, Transaction tr, Point3d p1, Point3d p2)
        {
            LastError = "";
            if (db == null || tr == null)
            {
                LastError = "没有图纸或事务";
                return ObjectId.Null;
            }
            // Corners are normalised so any opposite pair works; e.g. p1 (10,20), p2 (0,5) gives
            // min (0,5) and max (10,20).
            double minX = Math.Min(p1.X, p2.X);
            double maxX = Math.Max(p1.X, p2.X);
            double minY = Math.Min(p1.Y, p2.Y);
            double maxY = Math.Max(p1.Y, p2.Y);
            // A width or height under 1e-6, such as two picks on the same vertical line, is
            // rejected.
            if (maxX - minX < 1e-6 || maxY - minY < 1e-6)
            {
                // Sizes are formatted with invariant culture and at most three decimals.
                LastError = "两点几乎重合（宽 "
                    + (maxX - minX).ToString("0.###", CultureInfo.InvariantCulture) + " × 高 "
                    + (maxY - minY).ToString("0.###", CultureInfo.InvariantCulture)
                    + "）⇒ 没放。内容区要有实际大小。";
                return ObjectId.Null;
            }
            try
            {
                EnsureRegApp(db, tr);
                ObjectId layerId = EnsureLayer(db, tr, LayerName, 7);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                if (ms == null)
                {
                    LastError = "模型空间打不开";
                    return ObjectId.Null;
                }
                Polyline pl = new Polyline();
                pl.SetDatabaseDefaults(db);
                // Vertices run counter-clockwise from the lower-left corner with zero bulge and
                // width.
                pl.AddVertexAt(0, new Point2d(minX, minY), 0, 0, 0);
                pl.AddVertexAt(1, new Point2d(maxX, minY), 0, 0, 0);
                pl.AddVertexAt(2, new Point2d(maxX, maxY), 0, 0, 0);
                pl.AddVertexAt(3, new Point2d(minX, maxY), 0, 0, 0);
                pl.Closed = true;
                try { pl.LayerId = layerId; } catch { }
                ms.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                // This reserved key is not checked against FrameFields; PickContent selects hits
                // with exactly this key.
                WriteMark(pl, "__content__");
                RaisePlaced("__content__");
                return pl.Id;
            }
            catch (Exception e)
            {
                LastError = "放内容区失败：" + e.Message;
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// If GeometricExtents throws, W and H keep their previous values, which are zero on a new
        /// Hit.
        /// </summary>
        public static void MeasureBox(Entity ent, Hit h)
        {
            try
            {
                Extents3d ext = ent.GeometricExtents;
                h.W = ext.MaxPoint.X - ext.MinPoint.X;
                h.H = ext.MaxPoint.Y - ext.MinPoint.Y;
            }
            catch { }
        }

        /// <summary>
        /// Only top-level model-space entities are read; marks inside block definitions are found
        /// by ScanBlocks instead.
        /// </summary>
        public static List<Hit> ScanModelSpace(Database db, Transaction tr)
        {
            List<Hit> outList = new List<Hit>();
            if (db == null || tr == null) return outList;
            try
            {
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    Entity en;
                    // Erased objects fail to open with openErased set to false and are skipped by
                    // the catch.
                    try { en = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                    catch { continue; }
                    if (en == null) continue;
                    string key = ReadKey(en);
                    if (string.IsNullOrEmpty(key)) continue;
                    Hit h = new Hit();
                    h.Id = id;
                    h.Key = key;
                    // An empty BlkName is what makes InBlock false for model-space hits.
                    h.BlkName = "";
                    DBText dt = en as DBText;
                    if (dt != null)
                    {
                        h.Text = dt.TextString ?? "";
                        h.Height = dt.Height;
                        try
                        {
                            // 存绝对世界坐标
                            h.Pos = dt.AlignmentPoint;
                        }
                        catch { }
                    }
                    else
                    {
                        // 非文字类字段（如内容区矩形）：取包围盒左下作为位置，并量包围盒。
                        try { h.Pos = en.GeometricExtents.MinPoint; }
                        catch { }
                        // Non-text hits get the lower-left extents corner as Pos plus W and H;
                        // text hits leave W and H at zero.
                        MeasureBox(en, h);
                    }
                    outList.Add(h);
                }
            }
            catch { }
            // An exception part way through returns the hits gathered up to that point.
            return outList;
        }

        /// <summary>
        /// 扫所有块定义（BlockTable）里带字段键的图元。生产图框是块,
        /// 键字文字在块定义里;ScanModelSpace 只扫模型空间顶层,块定义里的标记扫不到。
        /// </summary>
        public static List<BlockMarks> ScanBlocks(Database db, Transaction tr)
        {
            List<BlockMarks> outList = new List<BlockMarks>();
            if (db == null || tr == null) return outList;
            try
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in bt)
                {
                    BlockTableRecord btr;
                    try { btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord; }
                    catch { continue; }
                    if (btr == null) continue;
                    // Model space and paper-space layouts are layout records and are skipped here.
                    if (btr.IsLayout) continue; // 布局/模型空间不在这里扫
                    BlockMarks bm = new BlockMarks();
                    bm.BlockName = btr.Name;
                    // Starting from the identity transform keeps positions in the definition's own
                    // coordinates. A nested definition is scanned on its own and again through
                    // every definition that references it, so the same entity Id can appear under
                    // several block names.
                    CollectIn(btr, tr, bm.Hits, btr.Name, Matrix3d.Identity, 0);
                    // Definitions with no marks anywhere in their nesting are left out of the
                    // result.
                    if (bm.Hits.Count > 0) outList.Add(bm);
                }
            }
            catch { }
            return outList;
        }

        private static void CollectIn(
            BlockTableRecord btr, Transaction tr, List<Hit> outList,
            string blkName, Matrix3d xform, int depth)
        {
            // Depths 0 through 8 are searched; references nested deeper are not visited.
            if (depth > 8) return;
            try
            {
                foreach (ObjectId id in btr)
                {
                    Entity en;
                    try { en = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                    catch { continue; }
                    if (en == null) continue;
                    string key = ReadKey(en);
                    if (!string.IsNullOrEmpty(key))
                    {
                        Hit rec = new Hit();
                        rec.Id = id;
                        rec.Key = key;
                        rec.BlkName = blkName;
                        DBText dt = en as DBText;
                        if (dt != null)
                        {
                            rec.Text = dt.TextString ?? "";
                            rec.Height = dt.Height;
                            // The accumulated transform maps the text point into the coordinates
                            // of the outermost definition being scanned.
                            try { rec.Pos = dt.AlignmentPoint.TransformBy(xform); }
                            catch { }
                        }
                        else
                        {
                            try
                            {
                                Extents3d ext = en.GeometricExtents;
                                // W and H are measured after the transform, so a scaled reference
                                // yields scaled sizes.
                                ext.TransformBy(xform);
                                rec.Pos = ext.MinPoint;
                                rec.W = ext.MaxPoint.X - ext.MinPoint.X;
                                rec.H = ext.MaxPoint.Y - ext.MinPoint.Y;
                            }
                            catch { }
                        }
                        outList.Add(rec);
                    }
                    else
                    {
                        // Only unmarked entities are descended into; a marked block reference is
                        // recorded itself and its contents are not searched.
                        BlockReference br = en as BlockReference;
                        if (br != null && !br.IsErased)
                        {
                            BlockTableRecord inner = null;
                            try { inner = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord; }
                            catch { }
                            if (inner != null)
                            {
                                // The reference's transform is applied first, then the outer one;
                                // e.g. an outer scale of 2 and an inner shift of (10,0) map the
                                // inner point (1,0) to (22,0). Hits keep the outermost block name.
                                CollectIn(inner, tr, outList, blkName, xform * br.BlockTransform, depth + 1);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>按字段表的值重写每条命中的文字。值为空的键原样保留并记进 MissingLabels。</summary>
        public static FillReport Fill(Transaction tr, List<Hit> hits, FrameResolveArgs args)
        {
            FillReport rep = new FillReport();
            if (tr == null || hits == null) return rep;
            // Ensures each missing key's label is listed once, however many hits share the key.
            Dictionary<string, bool> missingSeen = new Dictionary<string, bool>();
            for (int i = 0; i < hits.Count; i++)
            {
                Hit h = hits[i];
                if (h == null || h.Id.IsNull) continue;
                string val = FrameFields.Resolve(h.Key, args);
                int c;
                // Every non-null hit is counted per key, including ones left unchanged; two hits
                // with the same key give a count of 2.
                rep.DuplicateKeys.TryGetValue(h.Key, out c);
                rep.DuplicateKeys[h.Key] = c + 1;
                // Empty values are never written; the hit keeps its current text and is counted in
                // Kept.
                if (string.IsNullOrEmpty(val))
                {
                    rep.Kept++;
                    if (!missingSeen.ContainsKey(h.Key))
                    {
                        missingSeen[h.Key] = true;
                        rep.MissingLabels.Add(FrameFields.LabelOf(h.Key));
                    }
                    continue;
                }
                try
                {
                    // Only DBText hits are rewritten; a content rectangle or other entity whose
                    // key resolves is skipped and counted in neither total.
                    DBText dt = tr.GetObject(h.Id, OpenMode.ForWrite) as DBText;
                    if (dt == null) continue;
                    // Replaced counts same-value hits as well, TextChanged only real changes; text
                    // already "A" with value "A" adds 1 to Replaced and 0 to TextChanged.
                    if (!string.Equals(dt.TextString, val, StringComparison.Ordinal))
                    {
                        dt.TextString = val;
                        rep.TextChanged++;
                    }
                    rep.Replaced++;
                }
                catch { }
            }
            return rep;
        }

        /// <summary>按键统计命中次数。key → 出现次数。</summary>
        public static Dictionary<string, int> CountByKey(List<Hit> hits)
        {
            // Counts the same way as DuplicateKeys in Fill, but without resolving any values.
            Dictionary<string, int> d = new Dictionary<string, int>();
            if (hits == null) return d;
            for (int i = 0; i < hits.Count; i++)
            {
                if (hits[i] == null) continue;
                int c;
                d.TryGetValue(hits[i].Key, out c);
                d[hits[i].Key] = c + 1;
            }
            return d;
        }

        public static List<Hit> PickContent(List<Hit> hits)
        {
            List<Hit> outList = new List<Hit>();
            if (hits == null) return outList;
            for (int i = 0; i < hits.Count; i++)
            {
                if (hits[i] == null) continue;
                // Matching is exact and ordinal, so only hits from PlaceContentRect's reserved key
                // are picked.
                if (string.Equals(hits[i].Key, "__content__", StringComparison.Ordinal))
                    outList.Add(hits[i]);
            }
            return outList;
        }

        /// <summary>清掉模型空间顶层本程序标记的全部图元(用 XData 识别)，返回删除数。</summary>
        public static int ClearAll(Database db, Transaction tr)
        {
            if (db == null || tr == null) return 0;
            int n = 0;
            // Because it relies on ScanModelSpace, marked entities inside block definitions are
            // not erased.
            System.Collections.Generic.List<FrameFieldMark.Hit> hits = FrameFieldMark.ScanModelSpace(db, tr);
            for (int i = 0; i < hits.Count; i++)
            {
                try
                {
                    DBObject o = tr.GetObject(hits[i].Id, OpenMode.ForWrite);
                    // Objects that are already erased are not counted; an object that fails to
                    // open is skipped.
                    if (o != null && !o.IsErased) { o.Erase(); n++; }
                }
                catch { }
            }
            return n;
        }
        public static string PosText(Point3d p)
        {
            // Only X and Y, with at most two decimals in invariant culture; e.g. (12.3, 6.789, 9)
            // gives "12.3,6.79".
            return p.X.ToString("0.##", CultureInfo.InvariantCulture) + ","
                 + p.Y.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static ObjectId EnsureLayer(Database db,
            Transaction tr, string name, short aci)
        {
            LayerTable lt = (LayerTable)tr.GetObject(
                db.LayerTableId, OpenMode.ForRead);
            // An existing layer is returned as it is, without changing its colour.
            if (lt.Has(name)) return lt[name];
            lt.UpgradeOpen();
            LayerTableRecord rec = new LayerTableRecord();
            rec.Name = name;
            // If setting the colour throws, the layer is still created with its default colour.
            try { rec.Color = Color.FromColorIndex(ColorMethod.ByAci, aci); } catch { }
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
            return rec.Id;
        }
        
        /// <summary>
        /// Written only by Place and PlaceContentRect; empty after a successful call.
        /// </summary>
        public static string LastError = "";

        /// <summary>单条扫描命中。</summary>
        public sealed class Hit
        {
            public ObjectId Id = ObjectId.Null;
            public string Key = "";
            public string Text = "";
            public double Height;
            /// <summary>
            /// For text this is the alignment point; for other entities it is the lower-left
            /// extents corner, transformed into the outer block's coordinates for ScanBlocks hits.
            /// </summary>
            public Point3d Pos = Point3d.Origin;
            public string BlkName = ""; // "" = 模型空间顶层；否则为所在块定义名
            public double W;        // 包围盒宽（非文字图元才填）
            public double H;        // 包围盒高
            public bool InBlock { get { return !string.IsNullOrEmpty(BlkName); } }
            /// <summary>
            /// Delegates to FrameFields, so which keys count as reserved is decided there.
            /// </summary>
            public bool IsReserved { get { return FrameFields.IsReserved(Key); } }
        }
        public sealed class BlockMarks
        {
            public string BlockName = "";
            public List<Hit> Hits = new List<Hit>();
        }
        /// <summary>填写结果。</summary>
        public sealed class FillReport
        {
            /// <summary>
            /// Counts only DBText hits whose key resolved to a non-empty value and whose open
            /// succeeded.
            /// </summary>
            public int Replaced;                 // 认识的键,按表值被改写的数量(含改回同值)
            public int Kept;                     // 值为空 ⇒ 原样保留(永不写空)
            public List<string> MissingLabels = new List<string>(); // 值为空的字段名(每键一次)
            /// <summary>
            /// Holds every non-null hit's key, whether it was replaced or kept.
            /// </summary>
            public Dictionary<string, int> DuplicateKeys = new Dictionary<string, int>(); // key → 命中次数
            public string MissingText()
            {
                if (MissingLabels.Count == 0) return "";
                // An empty list gives ""; otherwise labels are joined with the full-width space
                // U+3000.
                return string.Join("\u3000", MissingLabels.ToArray()); // 全角空格分开
            }
            /// <summary>
            /// Always less than or equal to Replaced.
            /// </summary>
            public int TextChanged;              // 其中实际改了字符串的
        }
    }
}
