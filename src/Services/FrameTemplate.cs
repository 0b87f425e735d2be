/*
 * Keeps a folder of frame-template DWG files and applies one of them to the current drawing in
 * place of its existing frames. The library side scans the folder (LibrarySignature, ListLocal,
 * Inspect) and saves a selection as a template: it clones the selection into a temp DWG, stamps a
 * record into it and re-inspects the result. It also imports and deletes files, raising
 * LibraryChanged after successful changes. Apply works out one target per old frame, or a single
 * target from the content extents or a drop point. It inserts the template as a block, then
 * explodes, scales and moves one copy per target, erases the old frame, stamps group identity,
 * renumbers pages and refills fields. Finally it measures each new frame in a second transaction.
 * LastError and _contentCenter are static state shared by all these calls.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 图框*模板*。
    ///
    /// 管两件事：
    ///   ① 模板库：本地模板目录里的 *.dwg，每份可带一枚同名缩略图 *.png。
    ///   ② 套用：模板 dwg 插进当前图 ⇒ 炸开 ⇒ 按内容区缩放、对位 ⇒ 删掉老框 ⇒ 写身份牌 ⇒ 重排页码 ⇒ 重填字段。
    ///       换图框只换框，线稿 / 标注 / 引线不动。
    ///
    /// 所有数字都按 InvariantCulture 输出。
    /// </summary>
    public static class FrameTemplate
    {
        /// <summary>
        /// Reserved name for the built-in entry. IsBuiltinName also treats null or empty as this
        /// name, so Delete refuses a nameless template too.
        /// </summary>
        public const string BuiltinName = "插件自带（A4 横）";

        /// <summary>
        /// Message from the latest failing operation. Most public operations reset it to "" on
        /// entry. Apply can still return a usable result while this holds a message written by
        /// RestoreMarks during that run.
        /// </summary>
        public static string LastError = "";

        // ============================================================
        // ① 模板库（扫描 / 列举 / 身份）
        // ============================================================

        /// <summary>
        /// 往模板库里加 / 删 / 改一份模板之后触发一次（通知上层刷新模板下拉框）。
        /// </summary>
        public static event Action LibraryChanged;

        public static void RaiseLibraryChanged()
        {
            // Copied to a local before the null check so that a subscriber detaching in between
            // cannot cause a null call. Subscriber exceptions are swallowed.
            var fire = LibraryChanged;
            if (fire == null) return;
            try { fire(); } catch { /* 上层回调里抛了异常 ⇒ 不影响模板库本身 */ }
        }

        /// <summary>
        /// 模板库的「状态指纹」—— 库里每份 dwg「文件名 + 大小 + 改时」排序后拼一串。
        /// 指纹没变 ⇒ 库没动，调用方就不必再去逐份读 dwg。
        /// </summary>
        public static string LibrarySignature()
        {
            // Returns "" when the folder is missing or unreadable. Otherwise it returns entries
            // such as "a.dwg|20480|<ticks>" joined by ';'. A changed size or write time of any
            // file, or an added or removed file, changes the string.
            string dir = FrameMeta.LocalDir();
            if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) return "";
            try
            {
                var files = System.IO.Directory.GetFiles(dir, "*.dwg");
                var parts = new List<string>();
                for (int i = 0; i < files.Length; i++)
                {
                    var fi = new System.IO.FileInfo(files[i]);
                    parts.Add(fi.Name + "|" + fi.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + "|" + fi.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                // GetFiles does not promise an order, so the parts are sorted ordinally to keep
                // the signature stable for an unchanged folder.
                parts.Sort(StringComparer.Ordinal);   // 顺序无关
                return string.Join(";", parts.ToArray());
            }
            catch { return ""; }
        }

        /// <summary>这个名字是不是「插件自带（A4 横）」这个保留名（空名也算）。</summary>
        public static bool IsBuiltinName(string name)
        {
            // Null and empty count as built-in, so callers passing no name get the reserved-name
            // refusal rather than a file lookup.
            if (string.IsNullOrEmpty(name)) return true;
            return string.Equals(name, BuiltinName, StringComparison.Ordinal);
        }

        /// <summary>库里那份「插件自带（A4 横）」—— 不落实体。</summary>
        public static FrameTplEntry BuiltinEntry()
        {
            // A fixed 297×210 entry with no files. It claims every field is present, and Cw and Ch
            // stay 0; Apply checks IsBuiltin first, so it refuses this entry with its own message
            // rather than the content-area one.
            return new FrameTplEntry
            {
                Name = BuiltinName, Dwg = "", Png = "",
                W = 297.0, H = 210.0,
                IsBuiltin = true, Readable = true,
                FieldCount = FrameFields.All.Count, TotalFields = FrameFields.All.Count
            };
        }

        public static bool EnsureLocalDir()
        {
            // Cleared here as well, so SaveFromSelection, Import and OpenFolder can return
            // straight away and leave this method's message in LastError.
            LastError = "";
            string dir = FrameMeta.LocalDir();
            if (string.IsNullOrEmpty(dir))
            {
                LastError = "拿不到本机应用数据目录（%LOCALAPPDATA%）。";
                return false;
            }
            try
            {
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                return true;
            }
            catch (Exception ex)
            {
                LastError = "建不了模板库目录「" + dir + "」：" + ex.Message;
                return false;
            }
        }

        /// <summary>列出模板库里的 dwg（第一项总是插件自带那份）。</summary>
        public static List<FrameTplEntry> ListLocal()
        {
            LastError = "";
            var list = new List<FrameTplEntry>();
            // The built-in entry is always first, even when the folder is missing or cannot be
            // listed; in those cases it is the only entry.
            list.Add(BuiltinEntry());

            string dir = FrameMeta.LocalDir();
            if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) return list;

            var names = new List<string>();
            try
            {
                foreach (string f in System.IO.Directory.GetFiles(dir, "*.dwg"))
                {
                    string nm = System.IO.Path.GetFileNameWithoutExtension(f);
                    // A file named just ".dwg" yields an empty name and is left out.
                    if (!string.IsNullOrEmpty(nm)) names.Add(nm);
                }
            }
            catch (Exception ex) { LastError = "读模板库目录失败：" + ex.Message; return list; }
            names.Sort(StringComparer.Ordinal);

            for (int i = 0; i < names.Count; i++)
            {
                string dwg = System.IO.Path.Combine(dir, names[i] + ".dwg");
                list.Add(Inspect(dwg, names[i]));
            }
            return list;
        }

        /// <summary>扫一份模板 dwg ⇒ 里面有哪些字段 + 它的真实尺寸 + 几个内容区标记。</summary>
        public static FrameTplEntry Inspect(string dwgPath, string fallbackName)
        {
            // Png is derived from the DWG path whether or not a PNG exists, and TotalFields is the
            // size of the known-field list even when the file turns out to be unreadable.
            var e = new FrameTplEntry { Dwg = dwgPath ?? "", Name = fallbackName ?? "", TotalFields = FrameFields.All.Count };
            if (!string.IsNullOrEmpty(dwgPath)) e.Png = System.IO.Path.ChangeExtension(dwgPath, ".png");

            if (string.IsNullOrEmpty(dwgPath) || !System.IO.File.Exists(dwgPath))
            {
                e.Readable = false;
                e.Error = "文件不在了";
                return e;
            }

            try
            {
                // An empty side database (no default drawing, no document) opened read-shared, so
                // the template file can be inspected without affecting the open drawing.
                using (var db = new Database(false, true))
                {
                    db.ReadDwgFile(dwgPath, System.IO.FileShare.Read, true, null);
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            var recs = FrameMeta.ListRecs(db, tr);
                            // A non-empty name in the template's first stored record replaces the
                            // file name. Any failure here is ignored and the file name is kept.
                            if (recs != null && recs.Count > 0 && !string.IsNullOrEmpty(recs[0])) e.Name = recs[0];
                        }
                        catch { }

                        var ids = new List<ObjectId>();
                        var keys = new List<string>();       // "" = 不是标记
                        var heights = new List<double>();
                        // Fills three parallel lists, one item per live model-space entity in scan
                        // order, so index i refers to the same entity in ids, keys and heights.
                        ScanOrdered(db, tr, ids, keys, heights);

                        var present = new Dictionary<string, bool>(StringComparer.Ordinal);
                        var contentIdx = new List<int>();
                        for (int i = 0; i < ids.Count; i++)
                        {
                            string k = keys[i];
                            // Every entity gets a Keys and a Heights slot, including "" for
                            // unmarked ones. This keeps e.Keys and e.Heights positional, which is
                            // what RestoreMarks and ResyncTextHeights match against by index after
                            // an explode.
                            if (!string.IsNullOrEmpty(k)) { e.Keys.Add(k); e.Heights.Add(heights[i]); }
                            else { e.Keys.Add(""); e.Heights.Add(heights[i]); }

                            if (string.IsNullOrEmpty(k)) continue;
                            // Content markers are collected by index, and reserved keys are
                            // skipped. Repeated keys count once, so for keys "", "a", "a",
                            // "__content__", FieldCount ends as 1 and contentIdx holds index 3.
                            if (string.Equals(k, "__content__", StringComparison.Ordinal)) { contentIdx.Add(i); continue; }
                            if (FrameFields.IsReserved(k)) continue;
                            if (!present.ContainsKey(k)) present[k] = true;
                        }

                        for (int i = 0; i < FrameFields.All.Count; i++)
                        {
                            FrameField f = FrameFields.All[i];
                            // Lists the label of every known field whose key was not found, which
                            // FieldText later shows in parentheses.
                            if (f != null && !present.ContainsKey(f.Key)) e.MissingLabels.Add(f.Label);
                        }
                        e.FieldCount = present.Count;

                        // Only exactly one content marker yields Cw and Ch. With zero or several
                        // markers they stay 0, and Apply, Import and SaveFromSelection all treat
                        // that as "cannot place the drawing".
                        if (contentIdx.Count == 1)
                        {
                            // 内容区尺寸 = 那个内容区标记的几何包围盒
                            Entity cbEnt = null;
                            try { cbEnt = tr.GetObject(ids[contentIdx[0]], OpenMode.ForRead, false) as Entity; }
                            catch { }
                            if (cbEnt != null)
                            {
                                try
                                {
                                    // If the marker has no extents the exception is swallowed, Cw
                                    // and Ch stay 0, and _contentCenter keeps whatever it held
                                    // before.
                                    var mx = cbEnt.GeometricExtents;
                                    e.Cw = mx.MaxPoint.X - mx.MinPoint.X;
                                    e.Ch = mx.MaxPoint.Y - mx.MinPoint.Y;
                                    // 这个内容区标记的中心 = 内容基准点 ⇒ 套用时缩放 / 对位都以它为准
                                    _contentCenter = new Point3d((mx.MinPoint.X + mx.MaxPoint.X) * 0.5,
                                                                 (mx.MinPoint.Y + mx.MaxPoint.Y) * 0.5, 0);
                                }
                                catch { }
                            }
                        }
                        else if (contentIdx.Count > 1)
                        {
                            e.Notes.Add("这份模板里有 " + contentIdx.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                        + " 个内容区标记（只能是 1 个）⇒ 套用会拒绝。");
                        }
                        else
                        {
                            e.Notes.Add("这份模板里没有内容区标记 ⇒ 套用会拒绝（不知道图往哪摆）。");
                        }

                        // 模型空间里所有实体的总包围盒 = 模板整体尺寸
                        Extents3d mbox;
                        // The overall size is the union of every entity's extents, markers
                        // included. With no usable extents W and H stay 0, which Display shows as
                        // an unknown size.
                        if (TryModelExtents(db, tr, out mbox))
                        {
                            e.W = mbox.MaxPoint.X - mbox.MinPoint.X;
                            e.H = mbox.MaxPoint.Y - mbox.MinPoint.Y;
                        }

                        tr.Commit();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any read failure, for example a corrupt file or one locked for writing, marks
                // the entry unreadable, with the message flattened and capped by Short.
                e.Readable = false;
                e.Error = Short(ex.Message);
            }

            // A file that opened but held no entities keeps Readable true and only gets an Error
            // text.
            if (e.Readable && e.Keys.Count == 0) e.Error = "这份 dwg 里什么都没有";
            return e;
        }

        /// <summary>按模型空间顺序扫：每个实体的字段标记 key + 高度。</summary>
        private static void ScanOrdered(Database db, Transaction tr, List<ObjectId> ids, List<string> keys, List<double> heights)
        {
            try
            {
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    Entity ent;
                    try { ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                    catch { continue; }
                    // Objects that are not entities, or are erased, are skipped, so the indices
                    // count only live entities.
                    if (ent == null || ent.IsErased) continue;
                    ids.Add(id);
                    keys.Add(FrameFieldMark.ReadKey(ent) ?? "");
                    DBText t = ent as DBText;
                    // Only single-line DBText records a height. Every other entity stores 0, which
                    // ResyncTextHeights reads as "no original height".
                    heights.Add(t != null ? t.Height : 0.0);
                }
            }
            catch { }
        }

        /// <summary>模型空间里所有实体的总包围盒（一个都拿不到就返回 false）。</summary>
        private static bool TryModelExtents(Database db, Transaction tr, out Extents3d box)
        {
            // The any flag makes the first usable extents replace the placeholder box instead of
            // being merged into it; false means no entity contributed.
            box = new Extents3d();
            bool any = false;
            try
            {
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    Entity ent;
                    try { ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                    catch { continue; }
                    if (ent == null || ent.IsErased) continue;
                    Extents3d e;
                    try { e = ent.GeometricExtents; }
                    catch { continue; }   // 有的实体拿不到包围盒 ⇒ 跳过
                    // Entities whose extents throw are skipped rather than failing the whole
                    // measurement.
                    if (any) box.AddExtents(e);
                    else { box = e; any = true; }
                }
            }
            catch { }
            return any;
        }

        private static void AddBox(Entity ent, ref Extents3d box, ref bool any)
        {
            // Same first-replaces-then-merges rule as TryModelExtents, for one entity; a null
            // entity or missing extents leaves box and any unchanged.
            if (ent == null) return;
            Extents3d e;
            try { e = ent.GeometricExtents; }
            catch { return; }
            if (any) box.AddExtents(e);
            else { box = e; any = true; }
        }

        // ============================================================
        // 选区校验 + 存为模板
        // ============================================================

        /// <summary>
        /// 存为模板前先查一遍选区：要有恰好 1 个内容区标记 + 至少 1 个字段占位点。
        /// ok 时 msg = 一句话（「合格：N 个字段 + 1 个内容区」），不合格时 msg 里写清楚下一步该点哪个按钮。
        /// </summary>
        public static bool ValidateSelection(List<FrameFieldMark.Hit> selected, out string msg)
        {
            msg = "";
            // Checks run in a fixed order: something selected, then exactly one content marker,
            // then at least one field. The message therefore names the first missing step.
            if (selected == null || selected.Count == 0)
            {
                msg = "一个带标记的东西都没选中 ⇒ 图框里要先摆占位点、再圈内容区，然后框选整块存模板。";
                return false;
            }
            var cb = FrameFieldMark.PickContent(selected);
            if (cb.Count == 0)
            {
                msg = "框选范围里没有「内容区」标记 ⇒ 先点〔标内容区〕在图形区圈一个矩形，再框选整块（图框 + 占位点 + 内容区）重新存。";
                return false;
            }
            if (cb.Count > 1)
            {
                msg = "框选范围里有 " + cb.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                      + " 个内容区标记 —— 只能有 1 个，不知道信哪个 ⇒ 先点〔标内容区〕选「重标」。";
                return false;
            }
            int fields = 0;
            var seen = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Counts distinct non-reserved keys. Hits keyed "a", "a" and "b" give 2 fields.
            for (int i = 0; i < selected.Count; i++)
            {
                var h = selected[i];
                if (h == null || string.IsNullOrEmpty(h.Key)) continue;
                if (FrameFields.IsReserved(h.Key)) continue;
                if (seen.ContainsKey(h.Key)) continue;
                seen[h.Key] = true;
                fields++;
            }
            if (fields == 0)
            {
                msg = "框选范围里一个字段占位点都没有 ⇒ 先用面板上那 17 个映射按钮放几个（公司名 / 板件名称 / 比例……），再框选整块重新存。";
                return false;
            }
            msg = "合格：1 个内容区 + " + fields.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 个字段占位点。";
            return true;
        }

        /// <summary>
        /// 把框选里不属于图框的实体摘掉 —— 存模板用。
        ///
        /// 留下的：
        ///   ① 带字段标记的实体（字段占位点 / 内容区）⇒ 同时记进 hits；
        ///   ② 带图框身份牌的实体；
        ///   ③ 图层 LORVITOR_FRAME / LORVITOR_INFO 上的实体。
        /// 其余一律摘掉。
        ///
        /// dropped = 被摘掉的实体数。
        /// </summary>
        public static void FilterSelection(Database db, Transaction tr, ObjectIdCollection ids,
                                           List<ObjectId> kept, List<FrameFieldMark.Hit> hits, out int dropped)
        {
            dropped = 0;
            // Without output lists nothing is done. With a null db or tr no marks can be matched,
            // and a null tr makes every GetObject fail, so every id is counted as dropped.
            if (kept == null || hits == null || ids == null) return;

            // 模型空间里带字段标记的实体（按句柄查）
            var hitTable = new Dictionary<string, FrameFieldMark.Hit>(StringComparer.Ordinal);
            if (db != null && tr != null)
            {
                var all = FrameFieldMark.ScanModelSpace(db, tr);
                // A single model-space scan up front, keyed by handle string, turns each selected
                // id into a dictionary lookup instead of a rescan.
                for (int i = 0; i < all.Count; i++) hitTable[all[i].Id.Handle.ToString()] = all[i];
            }

            for (int k = 0; k < ids.Count; k++)
            {
                Entity ent = null;
                try { ent = tr.GetObject(ids[k], OpenMode.ForRead, false) as Entity; }
                catch { }
                if (ent == null) { dropped++; continue; }

                string hk = "";
                try { hk = ids[k].Handle.ToString(); }
                catch { }
                FrameFieldMark.Hit hmatch = null;
                if (!string.IsNullOrEmpty(hk)) hitTable.TryGetValue(hk, out hmatch);
                bool mark = hmatch != null;

                FrameMetaData fmeta;
                bool hbox;
                // Only the bool is used here; the metadata and the second out flag are ignored.
                bool frame = FrameMeta.IsFrameEntity(ent, out fmeta, out hbox);

                // 图框图层 / 备案图层上的实体也算图框的一部分
                string lay = "";
                try { lay = ent.Layer ?? ""; }
                catch { }
                bool frameCtxLayer = string.Equals(lay, "LORVITOR_FRAME", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(lay, "LORVITOR_INFO", StringComparison.OrdinalIgnoreCase);

                // Kept ids preserve selection order, and hits receive only the marked ones, in the
                // same order.
                if (mark || frame || frameCtxLayer) { kept.Add(ids[k]); if (mark) hits.Add(hmatch); }
                else dropped++;
            }
        }

        /// <summary>
        /// 把框选存成模板：整块写成 dwg 进模板库，再把字段清单 / 内容区尺寸 / 整体尺寸写进它自己的台账，
        /// 最后回读一遍，确认它能用来套图。
        /// </summary>
        public static FrameTplEntry SaveFromSelection(Document doc, ObjectIdCollection ids, string name)
        {
            LastError = "";
            if (doc == null) { LastError = "没有打开的图纸。"; return null; }
            if (ids == null || ids.Count == 0) { LastError = "没选中任何东西。"; return null; }

            // Trimmed and cut to 40 characters before the reserved-name check, so a 45-character
            // name is saved under its first 40.
            name = (name ?? "").Trim();
            if (name.Length == 0) { LastError = "模板没名字。"; return null; }
            if (name.Length > 40) name = name.Substring(0, 40);
            if (IsBuiltinName(name)) { LastError = "「插件自带（A4 横）」是插件自带那份的保留名，请换一个。"; return null; }

            if (!EnsureLocalDir()) return null;

            // The final file path comes from the name; the temp copy sits beside it as
            // SafeKey(name) + ".tmp.dwg".
            string dwg = FrameMeta.LocalDwg(name);
            if (string.IsNullOrEmpty(dwg)) { LastError = "拼不出模板文件路径。"; return null; }

            // tmp 文件放在模板库同一个目录里
            string tmp = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(dwg), FrameMeta.SafeKey(name) + ".tmp.dwg");
            try
            {
                // ---- 1) 把选中的实体 WblockCloneObjects 进一份新 DWG 的模型空间（Insunits 沿用原图）----
                using (var newDb = new Database(true, false))
                {
                    // The new database was built with a default drawing, so its model space exists
                    // to receive the clones. It takes the source drawing's insertion units.
                    try { newDb.Insunits = doc.Database.Insunits; } catch { }

                    using (var tr = newDb.TransactionManager.StartTransaction())
                    {
                        var owner = SymbolUtilityServices.GetBlockModelSpaceId(newDb);
                        var map = new IdMapping();
                        // Clones the selected entities and the records they reference into the new
                        // model space. Replace lets same-named records from the source win over
                        // the defaults.
                        doc.Database.WblockCloneObjects(ids, owner, map, DuplicateRecordCloning.Replace, false);
                        tr.Commit();
                    }

                    // Any leftover temp file is removed first so SaveAs writes a fresh file.
                    try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { }
                    newDb.SaveAs(tmp, DwgVersion.AC1032);
                }

                // ---- 2) 回读这份新 dwg ⇒ 把「有哪些字段」+ 内容区尺寸 + 整体尺寸写进它
                //         自己的台账，再存成正式的模板文件 ----
                var tmpl = new FrameTemplateRec { Name = name, Author = "", Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), Ver = 1, Builtin = false };
                // The record gets the cleaned name, a creation stamp in invariant "yyyy-MM-dd
                // HH:mm" form, version 1 and a non-built-in flag. Fields and sizes are added after
                // the scan below.
                bool metaOk = true;
                string metaErr = "";
                try
                {
                    using (var newDb = new Database(false, true))
                    {
                        newDb.ReadDwgFile(tmp, System.IO.FileShare.None, true, null);
                        using (var tr = newDb.TransactionManager.StartTransaction())
                        {
                            // The temp file is opened exclusively, and its marks are scanned again
                            // so the record lists what actually landed in the file.
                            var all = FrameFieldMark.ScanModelSpace(newDb, tr);
                            var present = new Dictionary<string, bool>(StringComparer.Ordinal);
                            for (int i = 0; i < all.Count; i++)
                            {
                                var h0 = all[i];
                                if (h0 == null || string.IsNullOrEmpty(h0.Key)) continue;
                                if (FrameFields.IsReserved(h0.Key)) continue;
                                if (present.ContainsKey(h0.Key)) continue;
                                present[h0.Key] = true;
                                tmpl.Fields.Add(h0.Key);
                            }

                            var cb = FrameFieldMark.PickContent(all);
                            // As in Inspect, the content size is recorded only when exactly one
                            // content marker is found.
                            if (cb.Count == 1) { tmpl.Cw = cb[0].W; tmpl.Ch = cb[0].H; }

                            Extents3d mbox;
                            if (TryModelExtents(newDb, tr, out mbox)) { tmpl.W = mbox.MaxPoint.X - mbox.MinPoint.X; tmpl.H = mbox.MaxPoint.Y - mbox.MinPoint.Y; }

                            // The record is written into this database and saved under the final
                            // name below. The temp file on disk stays unchanged until it is
                            // deleted.
                            FrameMeta.SaveRec(newDb, tr, tmpl);
                            tr.Commit();
                        }

                        // 台账写进去了 ⇒ SaveAs 覆盖正式的模板 dwg
                        try { if (System.IO.File.Exists(dwg)) System.IO.File.Delete(dwg); } catch { }
                        // Any existing template of the same name is overwritten without asking.
                        newDb.SaveAs(dwg, DwgVersion.AC1032);
                    }
                }
                catch (System.Exception ex)
                {
                    // 台账没写上 ⇒ 退回用 tmp 那份当模板
                    metaOk = false;
                    metaErr = Short(ex.Message);
                    try { if (System.IO.File.Exists(dwg)) System.IO.File.Delete(dwg); System.IO.File.Move(tmp, dwg); }
                    catch { }
                }
                // After a successful stamp this deletes the temp file. After a successful fallback
                // move it finds nothing to delete.
                try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); }
                catch { }

                // ---- 3) 回读这份模板 dwg（显示的是这份 dwg 里实际有哪些字段 + 缺哪些）----
                var e = Inspect(dwg, name);
                // The entry is built by reading the saved file back from disk, so name, fields and
                // sizes reflect the file rather than the selection.
                if (!e.Readable) { LastError = "模板存下去了，但回读失败：" + (e.Error ?? "未知原因"); return null; }
                // Here the file is already in the library, yet null is returned and LibraryChanged
                // is not raised.
                if (e.Cw <= 0 || e.Ch <= 0)
                {
                    LastError = "模板存下去了，但回读时找不到唯一的内容区标记（契约 B）⇒ 这份模板不能用来套图。请重标内容区后重存。";
                    return null;
                }
                if (!metaOk) e.Notes.Add("★ 模板 dwg 存好了、也能套图，但台账（契约 C）没写上：" + metaErr + "（不影响的，尺寸和字段清单都是现场扫的）");

                RaiseLibraryChanged();
                return e;
            }
            catch (System.Exception ex)
            {
                LastError = "存模板失败：" + ex.Message;
                try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); }
                catch { }
                return null;
            }
        }

        /// <summary>把一份 dwg 拷进模板库（已经在库里就不拷）。</summary>
        public static FrameTplEntry Import(string srcPath, string name)
        {
            LastError = "";
            if (string.IsNullOrEmpty(srcPath) || !System.IO.File.Exists(srcPath))
            {
                LastError = "找不到这个文件。";
                return null;
            }
            name = (name ?? "").Trim();
            if (name.Length == 0) name = System.IO.Path.GetFileNameWithoutExtension(srcPath);
            if (name.Length > 40) name = name.Substring(0, 40);
            if (IsBuiltinName(name)) { LastError = "这个名字是插件自带那份的保留名，请换一个。"; return null; }

            if (!EnsureLocalDir()) return null;

            string dest = FrameMeta.LocalDwg(name);
            try
            {
                // Importing a file that already is the library file under this name (paths
                // compared case-insensitively) skips the copy and only re-inspects it.
                if (System.IO.File.Exists(dest)
                    && string.Equals(System.IO.Path.GetFullPath(srcPath), System.IO.Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                    return Inspect(dest, name);

                System.IO.File.Copy(srcPath, dest, true);
            }
            catch (Exception ex) { LastError = "拷进模板库失败：" + ex.Message; return null; }

            var e = Inspect(dest, name);
            // An unreadable copy stays in the folder and is returned with LastError set, without
            // raising LibraryChanged. A copy with no single content marker is still returned and
            // announced, with a warning in LastError.
            if (!e.Readable) { LastError = "这份 dwg 读不动：" + e.Error; return e; }
            if (e.Cw <= 0 || e.Ch <= 0)
            {
                LastError = "这份 dwg 里没有「恰好 1 个」内容区标记 —— 能选，但套图时会拒绝（不知道图该往哪摆）。要能套图的话先在它里面标一个内容区再存一次。";
            }
            RaiseLibraryChanged();
            return e;
        }

        public static bool Delete(string name)
        {
            LastError = "";
            // Deletes both the DWG and its PNG. The result is true when either file existed. An
            // exception after the DWG was removed still returns false.
            if (IsBuiltinName(name)) { LastError = "插件自带那份不给删。"; return false; }
            string dwg = FrameMeta.LocalDwg(name);
            string png = FrameMeta.LocalPng(name);
            bool any = false;
            try
            {
                if (System.IO.File.Exists(dwg)) { System.IO.File.Delete(dwg); any = true; }
                if (System.IO.File.Exists(png)) { System.IO.File.Delete(png); any = true; }
            }
            catch (Exception ex) { LastError = "删不掉：" + ex.Message; return false; }
            if (!any) LastError = "库里没有这份模板。";
            else RaiseLibraryChanged();
            return any;
        }

        /// <summary>在资源管理器里打开模板库目录（没有就先建）。</summary>
        public static bool OpenFolder()
        {
            LastError = "";
            if (!EnsureLocalDir()) return false;
            try
            {
                // The folder path is quoted so Explorer receives it as one argument even when it
                // contains spaces.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + FrameMeta.LocalDir() + "\"");
                return true;
            }
            catch (Exception ex) { LastError = "打不开文件夹：" + ex.Message; return false; }
        }

        // ============================================================
        // ② 套用模板
        // ============================================================

        /// <summary>模型空间里身份牌属于这一组（group）的全部实体。</summary>
        public static List<ObjectId> FrameEntityIds(Database db, Transaction tr, string group)
        {
            var list = new List<ObjectId>();
            // Group comparison is ordinal and case-sensitive, and null or empty input yields an
            // empty list.
            if (db == null || tr == null || string.IsNullOrEmpty(group)) return list;
            try
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    Entity ent;
                    try { ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                    catch { continue; }
                    if (ent == null || ent.IsErased) continue;
                    var m = FrameMeta.Read(ent);
                    if (m != null && string.Equals(m.Group, group, StringComparison.Ordinal)) list.Add(id);
                }
            }
            catch { }
            return list;
        }

        private static bool FrameBox(Database db, Transaction tr, string group, out Extents3d box)
        {
            box = new Extents3d();
            bool any = false;
            // The frame's box is the union of the extents of every entity stamped with this group.
            // False means the group has no measurable entity.
            var ids = FrameEntityIds(db, tr, group);
            for (int i = 0; i < ids.Count; i++)
            {
                Entity ent;
                try { ent = tr.GetObject(ids[i], OpenMode.ForRead, false) as Entity; }
                catch { continue; }
                AddBox(ent, ref box, ref any);
            }
            return any;
        }

        /// <summary>当前图上「不属于图框」的内容实体的总包围盒（跳过字段标记、带身份牌的实体和图框相关图层）。</summary>
        public static bool TryContentExtents(Database db, Transaction tr, out Extents3d box)
        {
            // Content is everything in model space that is not a field mark, a frame entity, or on
            // one of the three frame-related layers. This list has one layer more than
            // FilterSelection uses.
            box = new Extents3d();
            bool any = false;
            try
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    Entity ent;
                    try { ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                    catch { continue; }
                    if (ent == null || ent.IsErased) continue;
                    if (FrameFieldMark.IsMarked(ent)) continue;
                    FrameMetaData m;
                    bool hbox;
                    if (FrameMeta.IsFrameEntity(ent, out m, out hbox)) continue;
                    string lay = "";
                    try { lay = ent.Layer ?? ""; } catch { }
                    // Layer names are compared case-insensitively, matching how AutoCAD treats
                    // layer names.
                    if (string.Equals(lay, "LORVITOR_FRAME", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(lay, "LORVITOR_INFO", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(lay, "LORVITOR_FIELDMARK", StringComparison.OrdinalIgnoreCase)) continue;
                    AddBox(ent, ref box, ref any);
                }
            }
            catch { }
            return any;
        }

        /// <summary>套用一份模板 ⇒ 把旧图框换掉（线稿不动）。</summary>
        public static FrameApplyResult Apply(Document doc, FrameTplEntry tpl, Point3d? dropPoint)
        {
            LastError = "";
            // Every refusal returns this result with Frames still 0 and the reason in LastError;
            // Summary then reports that no frame was applied.
            var r = new FrameApplyResult();
            if (doc == null) { LastError = "没有打开的图纸。"; return r; }
            if (tpl == null) { LastError = "没选模板。"; return r; }
            r.TemplateName = tpl.Name;

            if (tpl.IsBuiltin)
            {
                LastError = "「插件自带（A4 横）」是出图时按内容现画的，没有 dwg 模板文件 ⇒ 套不到现有框上。"
                          + "要让这张图用回自带的框：重新出一次图就行；或者先把图框画成自己的模板（标内容区 + 摆占位点 + 存为模板），再选那份。";
                return r;
            }
            if (!tpl.Readable) { LastError = "这份模板读不动：" + (tpl.Error ?? "未知原因"); return r; }
            if (tpl.Cw <= 0 || tpl.Ch <= 0)
            {
                LastError = "这份模板没有「恰好 1 个」内容区标记 ⇒ 不知道图该往哪摆，拒绝套用。";
                return r;
            }
            if (string.IsNullOrEmpty(tpl.Dwg) || !System.IO.File.Exists(tpl.Dwg))
            {
                LastError = "模板文件不在了：" + tpl.Dwg;
                return r;
            }

            Database db = doc.Database;
            // 可能不在文档上下文里被调用 ⇒ 先锁文档，用完解掉。
            DocumentLock dl = null;
            // A lock failure is ignored and the work continues without a lock. The lock, when
            // obtained, is released in finally.
            try { dl = doc.LockDocument(); } catch { }

            try
            {
                // ---- 1) 先扫当前图上已经画好的图框 ----
                var oldFrames = new List<FrameMeta.Hit>();
                Extents3d contentBox;
                bool hasContent;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Existing frames and the content box are read in a short committed
                    // transaction. The block Insert below runs outside any transaction.
                    oldFrames = FrameMeta.ScanFrames(db, tr);
                    hasContent = TryContentExtents(db, tr, out contentBox);
                    tr.Commit();
                }
                r.HadOldFrame = oldFrames.Count > 0;

                // ---- 2) 定这次要放的框（每个目标框的中心 + 内容区大小） ----
                var centerOfTpl = TemplateContentCenter(tpl);
                // Re-reads the template file through Inspect just to obtain its content-marker
                // center; all later scaling and alignment pivot on this point.
                var targets = new List<TargetBox>();

                if (r.HadOldFrame)
                {
                    for (int i = 0; i < oldFrames.Count; i++)
                    {
                        var oldF = oldFrames[i];
                        var t = new TargetBox();
                        t.Group = oldF.Meta != null ? (oldF.Meta.Group ?? "") : "";
                        t.OldId = oldF.Id;
                        // A frame whose stamp records a content size reuses the recorded center
                        // and size. For example, Cw 400, Ch 280 at (1000, 500) becomes a 400×280
                        // target centered there.
                        if (oldF.Meta != null && oldF.Meta.Cw > 0 && oldF.Meta.Ch > 0)
                        {
                            t.Cx = oldF.Meta.Cx;
                            t.Cy = oldF.Meta.Cy;
                            t.W = oldF.Meta.Cw;
                            t.H = oldF.Meta.Ch;
                        }
                        else
                        {
                            // Without a usable record, the target falls back to that one entity's
                            // own extents, so the template's content area is fitted to the old
                            // entity's whole outline. A missing stamp also leaves Group "", so a
                            // new group tag is issued later.
                            t.Cx = oldF.Meta != null ? oldF.Meta.Cx : 0;
                            t.Cy = oldF.Meta != null ? oldF.Meta.Cy : 0;
                            t.W = 0; t.H = 0;
                            bool lhas = false;
                            Extents3d lb = new Extents3d();
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                var ent = tr.GetObject(oldF.Id, OpenMode.ForRead, false) as Entity;
                                AddBox(ent, ref lb, ref lhas);
                                tr.Commit();
                            }
                            if (lhas)
                            {
                                t.Cx = (lb.MinPoint.X + lb.MaxPoint.X) * 0.5;
                                t.Cy = (lb.MinPoint.Y + lb.MaxPoint.Y) * 0.5;
                                t.W = lb.MaxPoint.X - lb.MinPoint.X;
                                t.H = lb.MaxPoint.Y - lb.MinPoint.Y;
                            }
                            r.Notes.Add("图上有一个框没有身份牌（老图 / 手画的）⇒ 按它自己的包围盒对位，不是按记录。下次出图会写上新身份牌。");
                        }
                        targets.Add(t);
                    }
                }
                else
                {
                    var one = new TargetBox();
                    if (hasContent)
                    {
                        // The target size is the content's extents. Its center is the content
                        // center unless a drop point overrides it below.
                        one.Cx = (contentBox.MinPoint.X + contentBox.MaxPoint.X) * 0.5;
                        one.Cy = (contentBox.MinPoint.Y + contentBox.MaxPoint.Y) * 0.5;
                        one.W = contentBox.MaxPoint.X - contentBox.MinPoint.X;
                        one.H = contentBox.MaxPoint.Y - contentBox.MinPoint.Y;
                    }
                    else
                    {
                        // With no content, the target equals the template's content size, so both
                        // ratios below are 1 and the template lands at 1:1.
                        one.W = tpl.Cw; one.H = tpl.Ch;
                        r.Notes.Add("这张图上还没有任何内容 ⇒ 模板按 1:1 摆上去，不缩放。");
                    }
                    // The drop point sets only the center. With content present, the size still
                    // comes from the content box.
                    if (dropPoint.HasValue)
                    {
                        one.Cx = dropPoint.Value.X;
                        one.Cy = dropPoint.Value.Y;
                        r.UsedDropPoint = true;
                    }
                    else
                    {
                        if (!hasContent)
                        {
                            LastError = "图上既没有框、也没有内容 ⇒ 得先点一个落点（内容区中心）。";
                            return r;
                        }
                        r.Notes.Add("没给落点 ⇒ 用内容自身的中心作基准。");
                    }
                    targets.Add(one);
                }

                // ---- 3) 模板 dwg 插成块定义 ----
                string bname = FrameMeta.BlockNameOf(tpl.Name);
                var btr = ObjectId.Null;
                try
                {
                    using (var newDb = new Database(false, true))
                    {
                        newDb.ReadDwgFile(tpl.Dwg, System.IO.FileShare.Read, true, null);
                        // Gives the template database the drawing's insertion units before it
                        // becomes a block definition in the drawing.
                        try { newDb.Insunits = db.Insunits; } catch { }
                        // Creates a block definition named bname from the template's model space.
                        // A leftover definition with that name makes this throw, which the catch
                        // reports.
                        btr = db.Insert(bname, newDb, false);
                    }
                }
                catch (System.Exception ex)
                {
                    LastError = "把模板插成块失败：" + Short(ex.Message)
                              + "　（若提示块名已存在：命令行敲 `-PURGE` 或删掉块「" + bname + "」再试；上一次套用到一半留下的就会这样。）";
                    return r;
                }
                if (btr.IsNull) { LastError = "把模板插成块失败（没拿到块定义）。"; return r; }

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Both registered applications must exist before xdata is written to the new
                    // entities in this transaction.
                    FrameMeta.EnsureRegApp(db, tr);
                    FrameFieldMark.EnsureRegApp(db, tr);
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    var btrDef = tr.GetObject(btr, OpenMode.ForRead) as BlockTableRecord;

                    var newIds = new List<ObjectId>();   // 插进来的块参照，炸开后要擦掉
                    // ---- 每个目标 ⇒ 算缩放 k + 插块实例 + 炸开 + 缩放 / 平移到目标中心 + 补标 + 对齐字高 ----
                    for (int b = 0; b < targets.Count; b++)
                    {
                        var t = targets[b];
                        // 缩放倍数 = 目标内容区宽、高与模板内容区宽、高两个比值里小的那个
                        double kw = t.W > 0 ? t.W / tpl.Cw : 1.0;
                        double kh = t.H > 0 ? t.H / tpl.Ch : 1.0;
                        // The smaller ratio makes the template's content area fit the target on
                        // both axes. For a target of 400×280 and template content of 200×150, kw
                        // is 2.0, kh is 1.8667 and k is 1.8667. A target axis of 0 counts as ratio
                        // 1.
                        double kk = Math.Min(kw, kh);
                        // Non-positive, NaN or infinite values fall back to 1. The two lines below
                        // clamp the factor to the range 0.001 to 1000 and note the clamp.
                        if (kk <= 0 || double.IsNaN(kk) || double.IsInfinity(kk)) kk = 1.0;
                        if (kk < 0.001) { r.Notes.Add("缩放倍数只有 " + kk.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture) + "（太小）⇒ 夹到 0.001。"); kk = 0.001; }
                        if (kk > 1000) { r.Notes.Add("缩放倍数有 " + kk.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "（太大）⇒ 夹到 1000。"); kk = 1000; }
                        t.K = kk;

                        // One temporary reference at the origin per target, so the exploded pieces
                        // keep the template's own coordinates and can be scaled about centerOfTpl.
                        var br = new BlockReference(Point3d.Origin, btr);
                        try { br.SetDatabaseDefaults(db); }
                        catch { }
                        ms.AppendEntity(br);
                        tr.AddNewlyCreatedDBObject(br, true);
                        newIds.Add(br.Id);

                        var col = new DBObjectCollection();
                        // A failed explode skips this target; it keeps Done false, so its old
                        // frame is neither erased nor restamped.
                        try { br.Explode(col); }
                        catch (System.Exception exEx)
                        {
                            r.Notes.Add("块炸不开（" + Short(exEx.Message) + "）⇒ 这个框套不上。");
                            continue;
                        }

                        var exploded = new List<ObjectId>();
                        foreach (DBObject dbo in col)
                        {
                            var ent = dbo as Entity;
                            // Exploded objects that are not entities, or that fail to be appended,
                            // are disposed so they do not leak outside the database.
                            if (ent == null) { try { dbo.Dispose(); } catch { } continue; }
                            try
                            {
                                ms.AppendEntity(ent);
                                tr.AddNewlyCreatedDBObject(ent, true);
                                exploded.Add(ent.Id);
                            }
                            catch { try { ent.Dispose(); } catch { } }
                        }
                        if (exploded.Count == 0) { r.Notes.Add("炸开后一个实体都没落进模型空间 ⇒ 这个框套不上。"); continue; }

                        // Scale about the template's content center, then shift that center onto
                        // the anchor. With center (100, 80), k = 2 and anchor (500, 300), the
                        // point (150, 80) becomes (200, 80) and then (600, 300).
                        var anchor = new Point3d(t.Cx, t.Cy, 0.0);
                        var toK = Matrix3d.Scaling(kk, centerOfTpl);
                        var toT = Matrix3d.Displacement(anchor - centerOfTpl);
                        for (int e = 0; e < exploded.Count; e++)
                        {
                            var ent = tr.GetObject(exploded[e], OpenMode.ForWrite, false) as Entity;
                            if (ent == null) continue;
                            try { ent.TransformBy(toK); } catch { }
                            try { ent.TransformBy(toT); } catch { }
                        }

                        // Marks are restored by index against tpl.Keys, so this relies on the
                        // exploded order matching the model-space order that Inspect recorded.
                        r.RestoredMarks += RestoreMarks(tr, exploded, tpl);
                        // Heights are fixed after scaling, using the same k this target was scaled
                        // with.
                        r.HeightsSet += ResyncTextHeights(tr, exploded, tpl, kk);
                        r.Inserted += exploded.Count;
                        r.Frames++;
                        t.Done = true;
                        t.NewIds = exploded;
                    }

                    // ---- 4) 删旧图框 + 给这一次套上的框写身份牌（T/S/Cw/Ch/group）----
                    for (int b = 0; b < targets.Count; b++)
                    {
                        var t = targets[b];
                        if (!t.Done) continue;
                        // The old frame is deleted before the new entities get their identity
                        // stamp. FrameBox gathers every entity carrying this group, and after
                        // stamping the new frame would join that group and widen the box.
                        // DeleteOldFrame also skips every target's NewIds explicitly.
                        if (r.HadOldFrame) r.Deleted += DeleteOldFrame(db, tr, t, targets);
                        // Reusing the old group keeps the frame's identity across the swap. A
                        // frame without one gets NextGroupTag, which sees targets already stamped
                        // in this loop and so hands out successive numbers.
                        if (string.IsNullOrEmpty(t.Group)) t.Group = NextGroupTag(db, tr);

                        // Sizes are the template's sizes times k, and the center is the target
                        // center. W and H are replaced later by FillMeasuredSize with measured
                        // values.
                        var nm = new FrameMetaData
                        {
                            Tpl = tpl.Name,
                            W = tpl.W * t.K, H = tpl.H * t.K,
                            Cw = tpl.Cw * t.K, Ch = tpl.Ch * t.K,
                            Cx = t.Cx, Cy = t.Cy,
                            Scale = FrameFields.FormatScale(t.K),
                            Group = t.Group
                        };
                        t.FrameW = nm.W;
                        t.ScaleText = nm.Scale;
                        // Every exploded entity carries the same stamp, which is what lets
                        // FrameEntityIds later find the whole new frame by its group.
                        for (int e = 0; e < t.NewIds.Count; e++)
                        {
                            var ent = tr.GetObject(t.NewIds[e], OpenMode.ForWrite, false) as Entity;
                            if (ent != null && FrameMeta.Write(ent, nm)) r.Stamped++;
                        }
                    }

                    // 擦掉炸开前插进来的块参照
                    for (int i = 0; i < newIds.Count; i++)
                    {
                        try
                        {
                            var dbo = tr.GetObject(newIds[i], OpenMode.ForWrite);
                            if (dbo != null && !dbo.IsErased) dbo.Erase();
                        }
                        catch { }
                    }
                    if (btrDef != null)
                    {
                        try
                        {
                            // The definition is erased only when no reference to it remains,
                            // counting nested ones. A later Apply can then insert the same block
                            // name again.
                            var refs = btrDef.GetBlockReferenceIds(false, true);
                            if (refs == null || refs.Count == 0)
                            {
                                btrDef.UpgradeOpen();
                                btrDef.Erase();
                            }
                        }
                        catch { }
                    }

                    // ---- 5) 重排页码（左 → 右，上 → 下）----
                    var newPageMap = RenumberPages(db, tr);
                    // Renumbering runs in the same transaction, so it sees the stamps just
                    // written. PageTotal counts every grouped frame in the drawing, not only the
                    // ones replaced now.
                    r.PageTotal = newPageMap.Count;
                    for (int i = 0; i < targets.Count; i++)
                    {
                        var t = targets[i];
                        if (!t.Done) continue;
                        int pg;
                        // A target whose group is missing from the map gets page 0, which Summary
                        // treats as unknown.
                        t.Page = newPageMap.TryGetValue(t.Group, out pg) ? pg : 0;
                        if (r.Page <= 0 && t.Page > 0) r.Page = t.Page;
                        if (string.IsNullOrEmpty(r.ScaleText)) r.ScaleText = t.ScaleText;
                        if (r.K <= 0) r.K = t.K;
                        // Compares each target's factor with the first one using exact double
                        // equality, so any difference adds this note once per differing target.
                        if (t.K != r.K) r.Notes.Add("这张图上有多个框，各自的缩放倍数不一样（" + r.K.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)
                                                    + " 与 " + t.K.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)
                                                    + "）—— 上面那句「比例 X」只是第一个框的；每个框自己的比例写在它的身份牌里（选中框看特性面板）。");
                    }

                    // ---- 6) 字段重填（新框里那些字段占位点 ⇒ 按图上的表头 + 新框 FrameW + 页码填一遍）----
                    var bomHeader = BomHeader.LoadStandalone(db);
                    // One scan of all marks, filtered per target below to those among its own new
                    // entities, so each frame is filled only from its own placeholders.
                    var freshHits = FrameFieldMark.ScanModelSpace(db, tr);
                    for (int i = 0; i < targets.Count; i++)
                    {
                        var t = targets[i];
                        if (!t.Done || t.NewIds.Count == 0) continue;
                        var hits = new List<FrameFieldMark.Hit>();
                        for (int n = 0; n < freshHits.Count; n++)
                            for (int m = 0; m < t.NewIds.Count; m++)
                                if (freshHits[n].Id == t.NewIds[m]) { hits.Add(freshHits[n]); break; }
                        var info = new ViewFrame.FrameInfo { Header = bomHeader };
                        // Fields are resolved from the header stored in the drawing, this frame's
                        // width of tpl.W × k, the template width, and the page numbers just
                        // assigned.
                        var args = new FrameResolveArgs { Info = info, FrameW = t.FrameW, TemplateW = tpl.W, Page = t.Page, PageTotal = r.PageTotal };
                        var fr = FrameFieldMark.Fill(tr, hits, args);
                        // 多框 ⇒ 把每框的填图报告合进总的
                        if (r.Fill == null) r.Fill = fr;
                        else
                        {
                            // Counts from later frames are summed into the first report, and
                            // missing labels are merged without duplicates.
                            r.Fill.Replaced += fr.Replaced;
                            r.Fill.Kept += fr.Kept;
                            r.Fill.TextChanged += fr.TextChanged;
                            for (int k = 0; k < fr.MissingLabels.Count; k++)
                                if (!r.Fill.MissingLabels.Contains(fr.MissingLabels[k])) r.Fill.MissingLabels.Add(fr.MissingLabels[k]);
                        }
                    }

                    // All insert, erase, stamp, renumber and fill work commits together. An
                    // exception before this point discards it, although the block definition
                    // already inserted stays in the drawing.
                    tr.Commit();
                }

                // ---- 7) 每个新框按实际炸开的实体量一次尺寸，写回它那一组的身份牌 ----
                for (int i = 0; i < targets.Count; i++)
                {
                    var t = targets[i];
                    // Runs in its own transaction after the commit, so the extents are measured on
                    // the finished entities. A failure there is swallowed and keeps the computed
                    // size.
                    if (t.Done) FillMeasuredSize(doc, t.NewIds, t.Group);
                }

                if (r.HadOldFrame && r.Frames > 0)
                    r.Notes.Add("换框不改线稿：线稿 / 标注 / 引线一个都没动（内容 1:1 不缩放是红线）。");

                return r;
            }
            catch (System.Exception ex)
            {
                LastError = "套用模板失败：" + ex.Message;
                return r;
            }
            finally
            {
                // Released even after an exception; a lock that was never obtained is skipped.
                if (dl != null) { try { dl.Dispose(); } catch { } }
            }
        }

        /// <summary>模板内容区的中心（模板 dwg 里那个内容区标记的几何包围盒中心）。</summary>
        private static Point3d TemplateContentCenter(FrameTplEntry tpl)
        {
            // Returns the origin when there is no file path. Otherwise the result depends on the
            // file as it is now, not on the entry's cached sizes.
            if (tpl == null || string.IsNullOrEmpty(tpl.Dwg)) return Point3d.Origin;
            // Reset first, so a re-read that finds no single content marker yields the origin
            // instead of a center left from an earlier Inspect.
            _contentCenter = Point3d.Origin;
            Inspect(tpl.Dwg, tpl.Name);   // 顺手把那份模板里内容区标记的几何包围盒中心读出来 ⇒ _contentCenter
            return _contentCenter;
        }
        /// <summary>
        /// Written by every Inspect that finds exactly one content marker, including those run by
        /// ListLocal or Import, so only its value right after TemplateContentCenter's own Inspect
        /// is meaningful.
        /// </summary>
        private static Point3d _contentCenter = Point3d.Origin;

        /// <summary>
        /// 炸开后丢了字段标记的实体 ⇒ 按模板里的标记清单（`tpl.Keys`，按模型空间顺序）逐一补回去。
        ///
        /// 标记没丢 ⇒ 不动；实体数和清单对不上 ⇒ 没法一一对应，只报一句 LastError。
        /// 返回补上的个数。
        /// </summary>
        private static int RestoreMarks(Transaction tr, List<ObjectId> newIds, FrameTplEntry tpl)
        {
            // Suppose tpl.Keys has 5 slots and 3 of them are marked, while the 5 exploded entities
            // carry 1 mark. Then before is 1 and expected is 3. The counts match, so each unmarked
            // entity at a keyed index gets its key back, giving up to 2 fixes.
            if (tpl == null || tpl.Keys.Count == 0 || newIds.Count == 0) return 0;

            int expected = 0, before = 0;
            for (int i = 0; i < newIds.Count; i++)
            {
                var ent = tr.GetObject(newIds[i], OpenMode.ForRead, false) as Entity;
                if (ent != null && FrameFieldMark.IsMarked(ent)) before++;
            }
            for (int k = 0; k < tpl.Keys.Count; k++) if (!string.IsNullOrEmpty(tpl.Keys[k])) expected++;
            // Also stops when the pieces hold more marks than expected.
            if (before >= expected) return 0;   // 没丢 ⇒ 不动

            // Index matching needs equal counts. With 4 entities against 5 slots, nothing is
            // written and a warning replaces LastError.
            if (newIds.Count != tpl.Keys.Count)
            {
                LastError = "★ 炸开后只有 " + before.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 个标记（模板里有 " + expected.ToString(System.Globalization.CultureInfo.InvariantCulture)
                          + " 个），而实体数对不上（" + newIds.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "）⇒ 没法自动补标。点〔填一遍看看〕能看到缺哪些。";
                return 0;
            }

            int fixedCount = 0;
            for (int k = 0; k < newIds.Count; k++)
            {
                // Empty slots are unmarked entities in the template, so their positions are left
                // alone.
                string want = tpl.Keys[k];
                if (string.IsNullOrEmpty(want)) continue;
                var ent = tr.GetObject(newIds[k], OpenMode.ForWrite, false) as Entity;
                if (ent == null || FrameFieldMark.IsMarked(ent)) continue;
                try
                {
                    FrameFieldMark.WriteMark(ent, want);
                    fixedCount++;
                }
                catch { }
            }
            return fixedCount;
        }

        /// <summary>
        /// 把刚炸开的这一份框里带字段标记的文字的字高对齐「模板里的原始字高 × 本次缩放倍 k」。
        ///
        /// 实体数和模板记下的字高清单对得上 ⇒ 按顺序取原始字高；对不上或原始字高没有 ⇒ 按当前字高 / k 算。
        /// 内容区等保留标记和没有标记的文字不碰。返回改了字高的个数。
        /// </summary>
        private static int ResyncTextHeights(Transaction tr, List<ObjectId> newIds, FrameTplEntry tpl, double k)
        {
            // Heights are positional, like Keys, so they are used by index only when the entity
            // count equals the template's list length.
            if (k <= 0 || newIds.Count == 0 || tpl.Heights.Count == 0) return 0;
            int n = 0;
            bool lenOk = (newIds.Count == tpl.Heights.Count);
            for (int i = 0; i < newIds.Count; i++)
            {
                DBText t;
                try { t = tr.GetObject(newIds[i], OpenMode.ForWrite, false) as DBText; }
                catch { continue; }
                if (t == null) continue;

                string key = FrameFieldMark.ReadKey(t);
                if (string.IsNullOrEmpty(key) || FrameFields.IsReserved(key)) continue;   // 保留标记 / 没标记的文字 ⇒ 不碰

                double want = lenOk ? tpl.Heights[i] : 0;
                // Without an original height, want becomes the current height divided by k.
                // Multiplied by k again, that reproduces the current height, so such text is
                // effectively left as is.
                if (want <= 0) want = t.Height / k;   // 没有原始字高 ⇒ 按当前字高反推
                double target = want * k;
                if (target <= 0) continue;
                try
                {
                    // A template height of 3.5 and k = 2 give 7. Text already at 7, within a
                    // tolerance of 1e-6 relative plus 1e-9, is not rewritten or counted.
                    if (Math.Abs(t.Height - target) > Math.Abs(target) * 1e-6 + 1e-9) { t.Height = target; n++; }
                }
                catch { }
            }
            return n;
        }

        /// <summary>删掉老图框：老框这一组包围盒（放大 5%）内、图框相关图层上的实体，新插进来的不算。返回删掉的个数。</summary>
        private static int DeleteOldFrame(Database db, Transaction tr, TargetBox t, List<TargetBox> all)
        {
            // Erases old-frame pieces found inside a rectangle around the old frame and returns
            // how many it erased. Entities from another group can be erased too if they lie on the
            // frame layers and their centers fall inside.
            if (t == null) return 0;
            Extents3d fb;
            if (string.IsNullOrEmpty(t.Group))
            {
                // 没有身份牌的老框 ⇒ 按它自己的包围盒
                if (t.OldId.IsNull) return 0;
                fb = new Extents3d();
                bool ohas = false;
                Entity oe = null;
                try { oe = tr.GetObject(t.OldId, OpenMode.ForRead, false) as Entity; }
                catch { }
                AddBox(oe, ref fb, ref ohas);
                if (!ohas) return 0;
            }
            else if (!FrameBox(db, tr, t.Group, out fb)) return 0;
            // 按老框的包围盒再放大一点点（+5%）算「附近」
            double cx = 0.5 * (fb.MinPoint.X + fb.MaxPoint.X), cy = 0.5 * (fb.MinPoint.Y + fb.MaxPoint.Y);
            // Both half-sizes grow by 5%. An old box of 0..420 × 0..297 gives center (210, 148.5),
            // hw 220.5 and hh 155.925.
            double hw = 0.5 * (fb.MaxPoint.X - fb.MinPoint.X) * 1.05, hh = 0.5 * (fb.MaxPoint.Y - fb.MinPoint.Y) * 1.05;
            if (hw <= 0 || hh <= 0) return 0;   // 退化的框（一条线或一个点）⇒ 不动

            var ids = new List<ObjectId>();
            try
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms) ids.Add(id);
            }
            catch { return 0; }

            int n = 0;
            for (int i = 0; i < ids.Count; i++)
            {
                Entity ent;
                try { ent = tr.GetObject(ids[i], OpenMode.ForRead, false) as Entity; }
                catch { continue; }
                if (ent == null || ent.IsErased) continue;

                bool isNew = false;
                // New entities of every target are protected, not just this one's, because
                // neighbouring targets can overlap this rectangle.
                for (int a = 0; a < all.Count && !isNew; a++) isNew = all[a].NewIds.Contains(ids[i]);
                if (isNew) continue;

                string lay = "";
                try { lay = ent.Layer ?? ""; } catch { }
                bool frameCtx = string.Equals(lay, "LORVITOR_FRAME", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(lay, "LORVITOR_INFO", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(lay, "LORVITOR_FIELDMARK", StringComparison.OrdinalIgnoreCase);
                // Entities on other layers are erased only when they are the unstamped old frame
                // entity itself, so drawing content is never removed here.
                if (!frameCtx && ids[i] != t.OldId) continue;

                Extents3d eb;
                try { eb = ent.GeometricExtents; }
                catch { continue; }
                double ecx = 0.5 * (eb.MinPoint.X + eb.MaxPoint.X), ecy = 0.5 * (eb.MinPoint.Y + eb.MaxPoint.Y);
                // The test uses the entity's center, so an entity sticking partly outside the
                // rectangle is still erased when its center is inside.
                if (ecx < cx - hw || ecx > cx + hw || ecy < cy - hh || ecy > cy + hh) continue;

                try
                {
                    var dbo = tr.GetObject(ids[i], OpenMode.ForWrite);
                    if (dbo == null || dbo.IsErased) continue;
                    dbo.Erase();
                    n++;
                }
                catch { }
            }
            return n;
        }

        public static string NextGroupTag(Database db, Transaction tr)
        {
            // With groups G1, G7, g3 and X2, max is 7 and the tag is "G8". The prefix check is
            // case-insensitive, and non-numeric tails are ignored.
            int max = 0;
            var hits = FrameMeta.ScanFrames(db, tr);
            for (int i = 0; i < hits.Count; i++)
            {
                FrameMetaData m = hits[i].Meta;
                if (m == null || string.IsNullOrEmpty(m.Group)) continue;
                string g = m.Group;
                int v;
                if (g.StartsWith("G", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(g.Substring(1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v)
                    && v > max) max = v;
            }
            return "G" + (max + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>全图的框按左 → 右、上 → 下重排页码并写回身份牌 ⇒ 返回 (group ⇒ 号) 映射。</summary>
        public static Dictionary<string, int> RenumberPages(Database db, Transaction tr)
        {
            var map = new Dictionary<string, int>(StringComparer.Ordinal);
            var frames = FrameMeta.ScanFrames(db, tr);
            var all = new List<FrameMeta.Hit>();
            for (int i = 0; i < frames.Count; i++)
            {
                var m = frames[i].Meta;
                if (m == null || string.IsNullOrEmpty(m.Group)) continue;
                all.Add(frames[i]);
            }
            if (all.Count == 0) return map;

            // Sorted by center X ascending, then by center Y descending within equal X. Centers
            // (0, 100), (0, 0) and (500, 100) become pages 1, 2 and 3.
            all.Sort(delegate(FrameMeta.Hit a, FrameMeta.Hit b)
            {
                int dx = a.Meta.Cx.CompareTo(b.Meta.Cx);
                if (dx != 0) return dx;
                return b.Meta.Cy.CompareTo(a.Meta.Cy);   // 上面的号小
            });

            int total = all.Count;
            for (int i = 0; i < total; i++)
            {
                FrameMetaData m = all[i].Meta;
                // The scanned metadata object is modified and written to every entity of its
                // group, so each piece carries the same page and total.
                m.Page = i + 1;
                m.PageTotal = total;
                map[m.Group] = m.Page;

                var ids = FrameEntityIds(db, tr, m.Group);
                for (int k = 0; k < ids.Count; k++)
                {
                    var ent = tr.GetObject(ids[k], OpenMode.ForWrite) as Entity;
                    if (ent != null) FrameMeta.Write(ent, m);
                }
            }
            return map;
        }

        /// <summary>按新框实际的实体量一次包围盒，把宽 / 高写回这一组所有实体的身份牌。</summary>
        private static void FillMeasuredSize(Document doc, List<ObjectId> newIds, string group)
        {
            // The box covers only the new entities, but it is written to every entity carrying the
            // group. Other stamp fields are read from each entity and kept.
            if (doc == null || newIds == null || newIds.Count == 0) return;
            if (string.IsNullOrEmpty(group)) return;
            try
            {
                var db = doc.Database;
                Extents3d box;
                bool any = false;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    box = new Extents3d();
                    for (int i = 0; i < newIds.Count; i++)
                    {
                        var ent = tr.GetObject(newIds[i], OpenMode.ForRead, false) as Entity;
                        if (ent == null || ent.IsErased) continue;
                        AddBox(ent, ref box, ref any);
                    }
                    if (any)
                    {
                        var all = FrameEntityIds(db, tr, group);
                        for (int i = 0; i < all.Count; i++)
                        {
                            var ent = tr.GetObject(all[i], OpenMode.ForWrite, false) as Entity;
                            if (ent == null) continue;
                            var m = FrameMeta.Read(ent);
                            if (m == null) continue;
                            m.W = box.MaxPoint.X - box.MinPoint.X;
                            m.H = box.MaxPoint.Y - box.MinPoint.Y;
                            FrameMeta.Write(ent, m);
                        }
                    }
                    tr.Commit();
                }
            }
            catch { }
        }

        private static string Short(string s)
        {
            // Line breaks become spaces and the text is capped at 120 characters; a 200-character
            // message keeps its first 120 plus "…".
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (s.Length > 120) s = s.Substring(0, 120) + "…";
            return s;
        }

        /// <summary>套用时「一个待换的框」：目标中心 / 大小、缩放倍、组号、页码、新插进来的实体 id。</summary>
        private sealed class TargetBox
        {
            /// <summary>
            /// Cx and Cy are the target content center; W and H are the target content size, where
            /// 0 on an axis means ratio 1.
            /// </summary>
            public double Cx, Cy, W, H;
            /// <summary>
            /// Set only after the template copy was exploded and placed. Targets left false are
            /// skipped by deletion, stamping, paging and filling.
            /// </summary>
            public bool Done;
            /// <summary>
            /// The computed frame width tpl.W × K handed to field filling. FillMeasuredSize later
            /// changes only the stamps, not this value.
            /// </summary>
            public double FrameW;
            public int Page;
            public string Group = "";
            /// <summary>
            /// The unstamped old entity. DeleteOldFrame uses it for the box when Group is empty,
            /// and as the only entity it may erase off the frame layers.
            /// </summary>
            public ObjectId OldId = ObjectId.Null;
            public List<ObjectId> NewIds = new List<ObjectId>();
            public double K = 1.0;
            public string ScaleText = "";
        }
    }
}
