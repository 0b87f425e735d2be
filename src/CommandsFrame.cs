/*
 * Provides the AutoCAD commands for building and using drawing-frame templates: placing field
 * marker text, marking the single content-area rectangle, filling markers from drawing data,
 * saving a selection as a template file, and applying a saved template. The panel calls
 * PlaceOrQueue and sets PendingTemplateName; when no command is running, requests travel through
 * private static Pending fields to LORVITOR_FRAME_FIELD or LORVITOR_FRAME_TPL_APPLY, and those
 * commands read and reset them at once. Most commands scan model space in a short transaction,
 * then act and commit. After changing markers they call FrameFieldMark.RaisePlacedDone. All user
 * output goes through Say, which writes to the active editor and swallows errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Peltaren.Palette;
using Peltaren.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren
{
    /// <summary>
    /// 图框模板自己的命令：放字段映射点、标内容区、填值、存模板、套模板。
    /// </summary>
    public static class CommandsFrame
    {
        /// <summary>
        /// Default marker text height. PlaceAndReopenLoop uses it whenever the requested height is
        /// zero or negative, and the manual height prompt offers it as its default.
        /// </summary>
        private const double TextHeight = 3.5;

        /// <summary>
        /// 面板入口：有命令在跑 ⇒ 直接在当前图放该字段的占位点；否则记下字段键，发 LORVITOR_FRAME_FIELD 去放。
        /// </summary>
        public static bool PlaceOrQueue(string key, string dialogKind)
        {
            // Returns false only when nothing was started: there is no document, the key is empty,
            // or the key is not in FrameFields. Otherwise it returns true, whether it placed
            // markers directly or queued the command.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { Say("[图框映射] 没有打开的图纸。"); return false; }
            if (string.IsNullOrEmpty(key)) return false;
            if (FrameFields.Find(key) == null) { Say("[图框映射] 不认识的字段键「" + key + "」（不在登记表里）⇒ 没放。"); return false; }
            // Inside an active command the placement loop runs right here on the current document,
            // with height 0, which PlaceAndReopenLoop turns into TextHeight.
            if (IsCmdActive())       // 有别的命令在跑（CMDACTIVE bit0）
            {
                PlaceAndReopenLoop(doc, key, dialogKind, 0);
                return true;
            }
            // These statics carry the request across the command boundary. LORVITOR_FRAME_FIELD
            // reads and clears them. A height of 0 means the default height.
            PendingKey = key; PendingDialogKind = dialogKind ?? ""; PendingHeight = 0;
            // The trailing space submits the command name like Enter. The flags activate the
            // document, leave inactive documents alone, and keep the command from echoing.
            doc.SendStringToExecute("LORVITOR_FRAME_FIELD ", true, false, false);
            return true;
        }

        /// <summary>CMDACTIVE 是否有命令在跑。</summary>
        public static bool IsCmdActive()
        {
            try
            {
                // CMDACTIVE is a bit mask, and only bit 0 (an ordinary command) is tested. For
                // example 5 & 1 = 1 gives true, while 4 & 1 = 0 gives false. Any failure to read
                // or convert the variable counts as no command running.
                return (Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE"), CultureInfo.InvariantCulture) & 1) != 0;
            }
            catch { return false; }
        }

        [CommandMethod("LORVITOR_FRAME_FIELD")]
        public static void PlaceFieldMarks()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            // Each pending value is read and then reset at once. A later manual
            // LORVITOR_FRAME_FIELD then starts with an empty key and asks the user, rather than
            // reusing a stale panel request.
            string key = PendingKey; PendingKey = "";
            double h = PendingHeight; PendingHeight = 0;
            string kind = PendingDialogKind; PendingDialogKind = "";
            // An empty key means the command was typed, not queued by the panel. The user then
            // picks the field and height by hand, and no dialog reopens afterwards.
            if (string.IsNullOrEmpty(key))       // 手输 ⇒ 列清单 + 问字段键 + 问字高
            {
                PrintFieldList(ed);
                key = AskFieldKey(ed);
                if (string.IsNullOrEmpty(key)) return;
                double hh;
                // If the height prompt does not return OK, h stays 0, and PlaceAndReopenLoop later
                // swaps in TextHeight.
                if (AskTextHeight(ed, out hh)) h = hh;
                kind = "";     // 手输 ⇒ 不弹字段对话框
            }
            // This check runs for both paths, because a queued key is validated only at queue time
            // and a typed key has its own lookup.
            if (FrameFields.Find(key) == null)
            {
                Say("[图框映射] 不认识的字段键「" + key + "」—— 请用 LORVITOR_FRAME_FIELDS 看清单。");
                return;
            }
            PlaceAndReopenLoop(doc, key, kind, h);
        }

        /// <summary>
        /// 放字段映射点；dialogKind 非空 ⇒ 放完重开字段对话框，按用户再点的字段继续放，直到不再选。
        /// </summary>
        private static void PlaceAndReopenLoop(Document doc, string firstKey, string dialogKind, double height)
        {
            if (doc == null) return;
            // Any non-positive height, such as the 0 sent by the panel, becomes 3.5.
            if (height <= 0) height = TextHeight;
            string key = firstKey;
            // Tips print at most once per call. They appear after the first field that actually
            // got a marker, even when the dialog loop moves on through several fields.
            bool tipsSaid = false;
            try
            {
                while (!string.IsNullOrEmpty(key))
                {
                    FrameField f = FrameFields.Find(key);
                    // A key returned by the dialog that is not registered ends the loop quietly
                    // instead of placing anything.
                    if (f == null) break;
                    int n = PlaceLoop(doc.Editor, doc.Database, key, height);
                    Say("[图框映射] 字段「" + f.Label + "」放了 " + n.ToString(CultureInfo.InvariantCulture) + " 个占位点。");
                    if (n > 0 && !tipsSaid) { SayTips(); tipsSaid = true; }
                    if (string.IsNullOrEmpty(dialogKind)) break;     // 手输 ⇒ 放完就结束
                    // An empty key from the dialog ends the loop. Any other key starts another
                    // round of point picking for that field.
                    key = AskFieldKeyAfterDialog(doc.Database, dialogKind);    // 放完重开对话框
                }
            }
            finally { FrameFieldMark.RaisePlacedDone(); }
        }

        /// <summary>逐点放占位文字，回车或 Esc 结束；返回放了几个。</summary>
        private static int PlaceLoop(Editor ed, Database db, string key, double h)
        {
            Say("");
            Say("字段「" + FrameFields.LabelOf(key) + "」—— 在图上点位置放占位文字「" + FrameFields.Placeholder(key) + "」，回车结束。");
            // The text style is resolved once per field, before any points are picked. It may be
            // ObjectId.Null when neither style source works, and that value is passed on to Place
            // as is.
            ObjectId style = ResolveCnStyle(db);
            int placed = 0;
            while (true)
            {
                PromptPointOptions o = new PromptPointOptions("\n放置点（回车结束）: ");
                o.AllowNone = true;
                PromptPointResult r = ed.GetPoint(o);
                if (r.Status != PromptStatus.OK) break;     // 回车或 Esc ⇒ 放完收工
                // Z is forced to 0, so every marker lies in the XY plane whatever elevation the
                // picked point had.
                Point3d p = new Point3d(r.Value.X, r.Value.Y, 0);
                bool ok = false;
                // Each point gets its own committed transaction, so markers placed before a later
                // failure or an Esc stay in the drawing.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // A Null id from Place means failure. The transaction is still committed, and
                    // LastError carries the reason shown below.
                    ok = !FrameFieldMark.Place(db, tr, key, p, h, style).IsNull;
                    tr.Commit();
                }
                if (ok) { placed++; Say("  已放：(" + FrameFieldMark.PosText(p) + ")"); }
                else Say("  " + FrameFieldMark.LastError);
            }
            return placed;
        }

        /// <summary>
        /// Placement advice, printed by PlaceAndReopenLoop after the first field that produced at
        /// least one marker.
        /// </summary>
        private static void SayTips()
        {
            Say("  摆法：把它挪进你图框标题栏的格子里（左端贴着格子左边线），整张图框存成 dwg / 存成块，就是你的图框模板了。");
            Say("  占位文字在图层 LORVITOR_FIELDMARK 上 —— 要整体选中/隐藏就先关这个层。");
            Say("  ★ 还差一步：在图形区敲 LORVITOR_FRAME_CONTENT 圈出「图往哪摆」（内容区）—— 一张模板要恰好 1 个，少了存不了模板。");
            Say("  想看看填进去是什么样：敲 LORVITOR_FRAME_FILL。");
        }

        /// <summary>按对话框类型重开一次，返回用户点的下一个字段键（空 ⇒ 不放了）。</summary>
        private static string AskFieldKeyAfterDialog(Database db, string kind)
        {
            // The comparisons are ordinal and case-sensitive. "map" reopens the mapping dialog and
            // "product" the product-info editor, while any other non-empty kind falls through to
            // the company-info editor. An empty kind never gets here, because the loop breaks
            // first.
            if (string.Equals(kind, "map", StringComparison.Ordinal))
                return FrameMapDialog.AskOnce(db, Say);
            string k;
            if (string.Equals(kind, "product", StringComparison.Ordinal))
                BomHeaderEntry.EditProductInfoOnce(db, Say, null, out k);
            else
                BomHeaderEntry.EditCompanyInfoOnce(db, Say, null, out k);
            // The editors hand back the chosen key through k. An empty k ends the caller's loop.
            return k;
        }

        [CommandMethod("LORVITOR_FRAME_FIELDS")]
        public static void ListFields()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            PrintFieldList(ed);
            // These empty lists are only placeholders. Both scans in the read-only transaction
            // below replace them.
            List<FrameFieldMark.Hit> marks = new List<FrameFieldMark.Hit>();
            List<FrameFieldMark.BlockMarks> blocks = new List<FrameFieldMark.BlockMarks>();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                marks = FrameFieldMark.ScanModelSpace(doc.Database, tr);
                blocks = FrameFieldMark.ScanBlocks(doc.Database, tr);
                tr.Commit();
            }
            Say("");
            if (marks.Count == 0) Say("图上（模型空间）还没有映射点。");
            else
            {
                Say("图上已有 " + marks.Count.ToString(CultureInfo.InvariantCulture) + " 个映射点：");
                foreach (KeyValuePair<string, int> kv in FrameFieldMark.CountByKey(marks))
                    Say("  " + FrameFields.LabelOf(kv.Key) + "（" + kv.Key + "） × " + kv.Value.ToString(CultureInfo.InvariantCulture));
                Say("");
                Say("逐个位置：");
                for (int i = 0; i < marks.Count; i++)
                    Say("  " + FrameFields.LabelOf(marks[i].Key) + "  (" + FrameFieldMark.PosText(marks[i].Pos)
                        + ")  字高 " + marks[i].Height.ToString("0.##", CultureInfo.InvariantCulture)
                        + "  当前文字「" + marks[i].Text + "」");
            }
            int nInBlock = 0;
            // Counts marks inside block definitions across all blocks. This total is reused below
            // when reporting that clearing left them untouched.
            for (int i = 0; i < blocks.Count; i++) nInBlock += blocks[i].Hits.Count;
            if (nInBlock > 0)
            {
                Say("");
                Say("★ 另有 " + nInBlock.ToString(CultureInfo.InvariantCulture) + " 个映射点在块定义里（不在模型空间）：");
                for (int i = 0; i < blocks.Count; i++)
                    Say("  块「" + blocks[i].BlockName + "」：" + blocks[i].Hits.Count.ToString(CultureInfo.InvariantCulture) + " 个");
                Say("  块里的点出图时填不动（改一处会连累这个块的所有引用）—— 套模板时会先把块炸开，那时才填得进去。");
            }
            // Content-area markers are taken from the model-space hits only, so rectangles inside
            // block definitions never count toward the required single one.
            List<FrameFieldMark.Hit> content = FrameFieldMark.PickContent(marks);
            Say("");
            // Exactly one content area passes. Zero and several are both reported as failures, and
            // for several every candidate is listed so the user can tell them apart.
            if (content.Count == 1) Say("★ 内容区（契约 B）：1 个 ✓（" + content[0].W.ToString("0.#", CultureInfo.InvariantCulture) + " × " + content[0].H.ToString("0.#", CultureInfo.InvariantCulture) + " mm，位置 " + FrameFieldMark.PosText(content[0].Pos) + "）");
            else if (content.Count == 0)
            {
                Say("★ 内容区（契约 B）：0 个 ✗ —— 还差这一步！");
                Say("  敲 LORVITOR_FRAME_CONTENT，在图形区圈一个矩形（图往哪摆）。");
                Say("  一张图框模板要「恰好 1 个」内容区，少了会被拒绝存为模板。");
            }
            else
            {
                Say("★ 内容区（契约 B）：" + content.Count.ToString(CultureInfo.InvariantCulture) + " 个 ✗ —— 只能有 1 个，现在不知道信哪个。");
                for (int i = 0; i < content.Count; i++)
                    Say("    第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 个：位置 " + FrameFieldMark.PosText(content[i].Pos) + "，" + content[i].W.ToString("0.#", CultureInfo.InvariantCulture) + " × " + content[i].H.ToString("0.#", CultureInfo.InvariantCulture) + " mm");
                Say("  敲 LORVITOR_FRAME_CONTENT 选「重标」会把旧的清掉、只留新圈的那个。");
            }
            PromptKeywordOptions kwo = new PromptKeywordOptions("\n[清空所有映射点(C)/退出] <退出>: ");
            kwo.Keywords.Add("C");
            kwo.AllowNone = true;
            PromptResult kr = ed.GetKeywords(kwo);
            // Only the keyword C clears markers. Enter, Esc or any other result leaves the drawing
            // unchanged.
            if (kr.Status == PromptStatus.OK && kr.StringResult == "C")
            {
                int n = 0;
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // ClearAll works on model space only and returns how many it removed. Markers
                    // in block definitions are left as they are, as the message after it points
                    // out.
                    n = FrameFieldMark.ClearAll(doc.Database, tr);
                    tr.Commit();
                }
                Say("[图框映射] 已清掉模型空间里的 " + n.ToString(CultureInfo.InvariantCulture) + " 个映射点。");
                FrameFieldMark.RaisePlacedDone();
                if (nInBlock > 0) Say("  注意：块定义里的 " + nInBlock.ToString(CultureInfo.InvariantCulture) + " 个没动（要清就先炸开那个块，或者直接删块）。");
            }
        }

        /// <summary>
        /// LORVITOR_FRAME_CONTENT（契约 B）—— 用户在图形区圈出一个矩形，告诉插件「图往哪摆」。
        /// 图上已有内容区标记时先问是否重标：重标 ⇒ 旧的清掉、只留新圈的那个。
        /// </summary>
        [CommandMethod("LORVITOR_FRAME_CONTENT")]
        public static void MarkContentArea()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            int existing = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // This only counts existing content markers, in a read-only transaction, to decide
                // whether to ask about re-marking.
                existing = FrameFieldMark.PickContent(FrameFieldMark.ScanModelSpace(db, tr)).Count;
                tr.Commit();
            }
            if (existing > 0)
            {
                PromptKeywordOptions kw = new PromptKeywordOptions("\n图上已有 " + existing.ToString(CultureInfo.InvariantCulture) + " 个内容区标记。[重标(R)/退出] <退出>: ");
                kw.Keywords.Add("R");
                kw.AllowNone = true;
                PromptResult pr = ed.GetKeywords(kw);
                // Enter, Esc, or anything other than R exits without touching the drawing.
                if (pr.Status != PromptStatus.OK || pr.StringResult != "R")
                {
                    Say("[图框内容区] 没动。已有 " + existing.ToString(CultureInfo.InvariantCulture) + " 个标记（要删就删那些矩形，它们在图层 LORVITOR_FIELDMARK 上）。");
                    return;
                }
                int erased = 0;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The markers are scanned again inside the write transaction instead of
                    // reusing the earlier count, so the erase acts on the objects as they are now.
                    List<FrameFieldMark.Hit> old = FrameFieldMark.PickContent(FrameFieldMark.ScanModelSpace(db, tr));
                    for (int i = 0; i < old.Count; i++)
                    {
                        // Each erase is guarded on its own: an object already erased is skipped, a
                        // failure is silently ignored, and only real erasures are counted.
                        try { DBObject o = tr.GetObject(old[i].Id, OpenMode.ForWrite); if (o != null && !o.IsErased) { o.Erase(); erased++; } } catch { }
                    }
                    tr.Commit();
                }
                Say("[图框内容区] 已清掉旧的 " + erased.ToString(CultureInfo.InvariantCulture) + " 个。");
                // The old markers are gone from here on. If the user cancels either corner prompt
                // below, the drawing is left with no content area at all.
                FrameFieldMark.RaisePlacedDone();
            }
            Say("");
            Say("在图形区圈一个矩形（就是「要放线稿的那块地方」）—— 圈大一点没关系，以后换图框时插件按这块对齐。");
            PromptPointOptions o1 = new PromptPointOptions("\n内容区第一个角点: ");
            PromptPointResult r1 = ed.GetPoint(o1);
            if (r1.Status != PromptStatus.OK) { Say("[图框内容区] 取消了，没标。"); return; }
            // GetCorner draws a rubber-band rectangle from the first point while the user picks
            // the opposite corner.
            PromptCornerOptions o2 = new PromptCornerOptions("\n内容区对角点: ", r1.Value);
            PromptPointResult r2 = ed.GetCorner(o2);
            if (r2.Status != PromptStatus.OK) { Say("[图框内容区] 取消了，没标。"); return; }
            Point3d a = new Point3d(r1.Value.X, r1.Value.Y, 0);
            Point3d b = new Point3d(r2.Value.X, r2.Value.Y, 0);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId id = FrameFieldMark.PlaceContentRect(db, tr, a, b);
                // On failure the transaction is still committed, and the reason comes from
                // LastError.
                if (id.IsNull) { tr.Commit(); Say("[图框内容区] " + FrameFieldMark.LastError); return; }
                tr.Commit();
            }
            // The size comes from the picked corners, not from the created entity. For example,
            // (10,20) and (110,-30) report 100 × 50.
            double w = Math.Abs(b.X - a.X), h = Math.Abs(b.Y - a.Y);
            Say("[图框内容区] 标好了：" + w.ToString("0.#", CultureInfo.InvariantCulture) + " × " + h.ToString("0.#", CultureInfo.InvariantCulture) + " mm。");
            Say("  它在图层 LORVITOR_FIELDMARK 上，是个闭合矩形（带 __content__ 标记）；挪动/改大小都行，插件认的是标记、不是它画在哪。");
            Say("  ★ 一张图框模板要「恰好 1 个」内容区 —— 存模板时 0 个或 2 个都会被拒。");
            FrameFieldMark.RaisePlacedDone();
        }

        /// <summary>LORVITOR_FRAME_FILL —— 把已放好的映射点按当前图纸数据（公司 / 产品）填进去；
        /// 报告填了几个、几个取不到值而保留占位文字。</summary>
        [CommandMethod("LORVITOR_FRAME_FILL")]
        public static void FillMarks()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // A read error in the standalone header is reported, but filling still goes ahead with
            // whatever LoadStandalone returned.
            BomHeaderData standalone = BomHeader.LoadStandalone(db);
            if (!string.IsNullOrEmpty(BomHeader.LastReadError)) Say(BomHeader.DescribeReadError());
            // Only the header is set on the frame info, so only drawing-level fields can resolve.
            // Every other marker keeps its placeholder text.
            FrameResolveArgs args = new FrameResolveArgs { Info = new ViewFrame.FrameInfo { Header = standalone } };
            FrameFieldMark.FillReport rep;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                List<FrameFieldMark.Hit> all = FrameFieldMark.ScanModelSpace(db, tr);
                // With no markers, the empty read transaction is committed and the command stops
                // before Fill runs.
                if (all.Count == 0)
                {
                    tr.Commit();
                    Say("[图框填充] 图上（模型空间）没有映射点 —— 先用 LORVITOR_FRAME_FIELD 放点。");
                    return;
                }
                rep = FrameFieldMark.Fill(tr, all, args);
                tr.Commit();
            }
            // Replaced counts the markers that were filled. TextChanged counts only those whose
            // text actually differed, and it is shown only when non-zero.
            Say("[图框填充] 填了 " + rep.Replaced.ToString(CultureInfo.InvariantCulture) + " 个" + (rep.TextChanged > 0 ? "（其中 " + rep.TextChanged.ToString(CultureInfo.InvariantCulture) + " 个文字真的变了）" : ""));
            if (rep.Kept > 0)
            {
                Say("  " + rep.Kept.ToString(CultureInfo.InvariantCulture) + " 个取不到值、原样保留占位文字： " + rep.MissingText());
                Say("  （保留占位是刻意的 —— 填成空白的话，跟「忘了放点」长得一模一样，看不出漏填）");
            }
            Say("  本次只填了「图纸级」信息（公司 / 产品）。板件级（板名 / 板号 / 规格 / 比例 / 页码）要等出图链路把它们算好才填得进去。");
        }

        /// <summary>LORVITOR_FRAME_TPL_SAVE —— 把用户画好的图框存成模板（落盘约定 + 面板下拉）。</summary>
        [CommandMethod("LORVITOR_FRAME_TPL_SAVE")]
        public static void SaveFrameTemplate()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            Say("");
            Say("存为图框模板：框选整块 → 起名字 → 存进本机模板库。");
            Say("  要选上的：图框线、标题栏里的占位点、内容区矩形（一般框一大圈、全选就行）。");
            Say("  ★ 线稿 / 标注会被自动滤掉 —— 它们不该进模板（进了的话下次套图会复制一份到图上）。");
            Say("");
            PromptSelectionOptions so = new PromptSelectionOptions();
            so.MessageForAdding = "\n框选整块图框（图框 + 占位点 + 内容区）: ";
            PromptSelectionResult res = ed.GetSelection(so);
            if (res.Status != PromptStatus.OK) { Say("[存模板] 取消了，没存。"); return; }
            ObjectIdCollection all = new ObjectIdCollection();
            // The picked ids are copied into an ObjectIdCollection, because FilterSelection takes
            // that type.
            for (int i = 0; i < res.Value.Count; i++) all.Add(res.Value[i].ObjectId);
            List<ObjectId> keep = new List<ObjectId>();
            List<FrameFieldMark.Hit> keepMarks = new List<FrameFieldMark.Hit>();
            int dropped;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // FilterSelection splits the selection. Frame-related ids go into keep, their
                // field and content markers into keepMarks, and everything else is counted in
                // dropped.
                FrameTemplate.FilterSelection(db, tr, all, keep, keepMarks, out dropped);
                tr.Commit();
            }
            Say("[存模板] 选中 " + all.Count.ToString(CultureInfo.InvariantCulture) + " 个，其中属于图框的 " + keep.Count.ToString(CultureInfo.InvariantCulture) + " 个" + (dropped > 0 ? "（滤掉 " + dropped.ToString(CultureInfo.InvariantCulture) + " 个与图框无关的）" : "") + "。");
            if (keep.Count == 0)
            {
                Say("[存模板] 一个属于图框的东西都没选上 ⇒ 没存。");
                Say("  先点面板上的〔标内容区〕在图形区圈一个矩形，再用那 17 个映射按钮摆几个占位点。");
                return;
            }
            string why;
            // why carries the rejection reason on failure and a summary on success. It is printed
            // in both cases, but only a failure stops the save.
            if (!FrameTemplate.ValidateSelection(keepMarks, out why)) { Say("[存模板] " + why); return; }
            Say("[存模板] " + why);
            PromptStringOptions no = new PromptStringOptions("\n给这份模板起个名字: ");
            no.AllowSpaces = true;
            no.UseDefaultValue = true;
            no.DefaultValue = DefaultTemplateName();
            PromptResult nr = ed.GetString(no);
            if (nr.Status != PromptStatus.OK) { Say("[存模板] 取消起名 ⇒ 没存。"); return; }
            string name = (nr.StringResult ?? "").Trim();
            // A name that is blank after trimming falls back to a freshly generated default name,
            // not to the one shown in the prompt.
            if (name.Length == 0) name = DefaultTemplateName();
            // Only the filtered ids are saved. Dropped entities stay in the drawing, but they do
            // not enter the template.
            ObjectIdCollection take = new ObjectIdCollection();
            for (int i = 0; i < keep.Count; i++) take.Add(keep[i]);
            FrameTplEntry e = FrameTemplate.SaveFromSelection(doc, take, name);
            // A null entry means the save failed, and FrameTemplate.LastError holds why.
            if (e == null)
            {
                Say("[存模板] 没存成：" + FrameTemplate.LastError);
                return;
            }
            Say("");
            Say("[存模板] 存好了：「" + e.Name + "」");
            Say("  文件：" + e.Dwg);
            Say("  外形 " + N(e.W) + " × " + N(e.H) + " mm；内容区 " + N(e.Cw) + " × " + N(e.Ch) + " mm；" + e.FieldText());
            if (e.MissingLabels.Count > 0)
                Say("  ★ 这几个字段这份模板里没有，套图时那几格会留空（不是漏填）：" + string.Join("、", e.MissingLabels.ToArray()));
            for (int i = 0; i < e.Notes.Count; i++) Say("  " + e.Notes[i]);
            Say("");
            Say("  接着回面板：模板下拉里已经能看到它 ⇒ 选它 → 点〔套用到当前图〕。");
            Say("  存模板不动这张图（只是把选中的东西抄一份出去）；反悔就去模板库里删文件。");
            FrameFieldMark.RaisePlacedDone();
        }

        private static string DefaultTemplateName()
        {
            // The default name is the fixed prefix plus local month-day and hour-minute. Two saves
            // in the same minute therefore get the same default name.
            return "我的图框 " + DateTime.Now.ToString("MMdd-HHmm", CultureInfo.InvariantCulture);
        }

        /// <summary>LORVITOR_FRAME_TPL_APPLY —— 套用图框模板到当前图（契约 B；落盘约定见 FrameTemplate.cs）。</summary>
        [CommandMethod("LORVITOR_FRAME_TPL_APPLY")]
        public static void ApplyFrameTemplate()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // The panel's template name is read and cleared at once, so a later typed command
            // lists the library instead of reusing it.
            string name = CommandsFrame.PendingTemplateName;               // 面板来的名字
            CommandsFrame.PendingTemplateName = "";
            if (string.IsNullOrEmpty(name))
            {
                List<FrameTplEntry> list = FrameTemplate.ListLocal();
                Say("");
                Say("本机模板库（" + FrameMeta.LocalDir() + "）：");
                for (int i = 0; i < list.Count; i++)
                    Say("   " + (i + 1).ToString(CultureInfo.InvariantCulture).PadLeft(2) + ". " + list[i].Display());
                Say("");
                PromptStringOptions o = new PromptStringOptions("\n套用哪一份（输序号或名字，回车取消）: ");
                o.AllowSpaces = true;
                PromptResult r = ed.GetString(o);
                if (r.Status != PromptStatus.OK) { Say("[套模板] 取消了。"); return; }
                string s = (r.StringResult ?? "").Trim();
                if (s.Length == 0) { Say("[套模板] 取消了。"); return; }
                int n;
                // A number within 1..Count picks that list entry. Any other input, including an
                // out-of-range number, is used as a name: with five entries, "2" selects the
                // second and "9" is looked up as a template called "9".
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 1 && n <= list.Count)
                    name = list[n - 1].Name;
                else
                    name = s;
            }
            // The built-in frame has no template file, so it is refused before any path is built.
            if (FrameTemplate.IsBuiltinName(name))
            {
                Say("[套模板] 「插件自带（A4 横）」是出图时按内容现画的，没有 dwg 文件 ⇒ 套不到现有框上。");
                Say("  要用回自带的框：重新出一次三视图就行。要用自己的框：先画好、存为模板，再选那一份。");
                return;
            }
            string path = FrameMeta.LocalDwg(name);
            FrameTplEntry e = FrameTemplate.Inspect(path, name);
            if (!e.Readable)
            {
                Say("[套模板] 读不动这份模板：" + (e.Error ?? "未知原因"));
                Say("  路径：" + path);
                return;
            }
            for (int i = 0; i < e.Notes.Count; i++) Say("  " + e.Notes[i]);
            // A content width or height of zero or less is treated as the template lacking its
            // single content area, and the apply is refused.
            if (e.Cw <= 0 || e.Ch <= 0)
            {
                Say("[套模板] 这份模板没有「恰好 1 个」内容区标记 ⇒ 不知道图该往哪摆，拒绝套用。");
                Say("  打开它（或在这张图上）标好内容区，重新存一次模板。");
                return;
            }
            int cur = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Existing frames are counted in a read-only transaction. That count decides
                // between placing a new frame at a picked point and replacing all existing frames.
                cur = FrameMeta.ScanFrames(db, tr).Count;
                tr.Commit();
            }
            Point3d? at = null;
            if (cur == 0)
            {
                Say("");
                Say("这张图上还没有图框 ⇒ ②A：点一下落点，模板的内容区中心会落到那儿。");
                Say("  （若图上有线稿，内容盒按线稿的真实范围算，所以模板会缩放到刚好包住它）");
                PromptPointOptions o = new PromptPointOptions("\n内容区中心落点: ");
                PromptPointResult r = ed.GetPoint(o);
                if (r.Status != PromptStatus.OK) { Say("[套模板] 取消了。"); return; }
                // Only the no-frame case sets at. When it stays null, Apply receives null and
                // replaces the existing frames.
                at = new Point3d(r.Value.X, r.Value.Y, 0);
            }
            else
            {
                PromptKeywordOptions ko = new PromptKeywordOptions("\n图上有 " + cur.ToString(CultureInfo.InvariantCulture) + " 个框，把这 " + cur.ToString(CultureInfo.InvariantCulture) + " 个都换成「" + e.Name + "」？[换(Y)/退出] <换>: ");
                ko.Keywords.Add("Y");
                ko.AllowNone = true;
                PromptResult kr = ed.GetKeywords(ko);
                // Enter returns None and is accepted as the default Y. Esc and any other non-OK
                // status cancel.
                if (kr.Status != PromptStatus.OK && kr.Status != PromptStatus.None) { Say("[套模板] 取消了。"); return; }
                if (kr.Status == PromptStatus.OK && kr.StringResult != "Y") { Say("[套模板] 没换。"); return; }
            }
            Say("");
            Say("[套模板] 开始换框（线稿 / 标注 / 引线一个都不会动）……");
            FrameApplyResult rep = FrameTemplate.Apply(doc, e, at);
            // LastError is shown whenever it is set, even when frames were applied, so warnings
            // from a partly successful run still appear.
            if (!string.IsNullOrEmpty(FrameTemplate.LastError)) Say("[套模板] " + FrameTemplate.LastError);
            // A null result or zero frames means nothing was applied. The generic message appears
            // only when no specific error was already printed.
            if (rep == null || rep.Frames <= 0)
            {
                if (string.IsNullOrEmpty(FrameTemplate.LastError)) Say("[套模板] 一个框都没套上（原因见上）。");
                return;
            }
            Say("");
            Say("[套模板] " + rep.Summary());
            if (rep.RestoredMarks > 0)
                Say("  ★ 炸开时丢了 " + rep.RestoredMarks.ToString(CultureInfo.InvariantCulture) + " 个标记，已按顺序补回来（填值不受影响）。");
            if (rep.HeightsSet > 0)
                Say("  标题栏占位文字的字高按同一倍数重设了 " + rep.HeightsSet.ToString(CultureInfo.InvariantCulture) + " 处（不是靠拉伸 —— 见交付文档）。");
            if (rep.Fill != null)
            {
                Say("  填值：" + rep.Fill.Replaced.ToString(CultureInfo.InvariantCulture) + " 个");
                if (rep.Fill.Kept > 0)
                    Say("    " + rep.Fill.Kept.ToString(CultureInfo.InvariantCulture) + " 个取不到值、原样保留占位文字：" + rep.Fill.MissingText());
            }
            for (int i = 0; i < rep.Notes.Count; i++) Say("  " + rep.Notes[i]);
            Say("");
            Say("  反悔按 CAD 的 U（一次全撤）。改完记得看一眼标题栏里「比例」那格对不对。");
            FrameFieldMark.RaisePlacedDone();
        }

        /// <summary>
        /// Empty means no queued panel request. PlaceFieldMarks resets it to empty on every run.
        /// </summary>
        private static string PendingKey = "";
        /// <summary>
        /// PlaceOrQueue always stores 0 here, so queued placements use TextHeight.
        /// </summary>
        private static double PendingHeight = 0;
        /// <summary>面板发 LORVITOR_FRAME_FIELD 时记下的对话框类型；放完按它重开对话框。</summary>
        private static string PendingDialogKind = "";
        /// <summary>面板〔套用到当前图〕发 LORVITOR_FRAME_TPL_APPLY 前记下的模板名。</summary>
        public static string PendingTemplateName = "";

        /// <summary>
        /// Formats with at most one decimal, so 297.0 gives "297" and 148.46 gives "148.5".
        /// </summary>
        private static string N(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }

        private static void PrintFieldList(Editor ed)
        {
            Say("");
            Say("图框可映射字段（" + FrameFields.Summary() + "）：");
            // Starting from "" makes the first field print its group header, unless that group is
            // itself "".
            string last = "";
            for (int i = 0; i < FrameFields.All.Count; i++)
            {
                FrameField f = FrameFields.All[i];
                // A header prints whenever the group differs from the previous field's. A group
                // only forms one block if its fields are contiguous in All.
                if (f.Group != last) { last = f.Group; Say(""); Say("  ── " + last + " ──"); }
                // The 1-based numbers printed here match the index that AskFieldKey accepts.
                Say("   " + (i + 1).ToString(CultureInfo.InvariantCulture).PadLeft(2) + ". " + f.Label + "　（键 " + f.Key + "）");
            }
            Say("");
        }

        private static string AskFieldKey(Editor ed)
        {
            PromptStringOptions o = new PromptStringOptions("\n要映射哪个字段（输序号或键名，回车取消）: ");
            // With spaces disallowed, a space ends the input just as Enter does.
            o.AllowSpaces = false;
            PromptResult r = ed.GetString(o);
            if (r.Status != PromptStatus.OK) return "";
            string s = (r.StringResult ?? "").Trim();
            if (s.Length == 0) return "";
            int n;
            // Numeric input is a 1-based index into All, so "3" gives All[2].Key. An out-of-range
            // number returns "" after a message, and never falls back to a key lookup.
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                if (n >= 1 && n <= FrameFields.All.Count) return FrameFields.All[n - 1].Key;
                Say("没有第 " + n.ToString(CultureInfo.InvariantCulture) + " 个字段。");
                return "";
            }
            if (FrameFields.Find(s) != null) return s;
            Say("不认识「" + s + "」这个键。");
            return "";
        }

        private static bool AskTextHeight(Editor ed, out double h)
        {
            h = 0;
            PromptDoubleOptions o = new PromptDoubleOptions("\n占位文字的字高 <" + TextHeight.ToString("0.##", CultureInfo.InvariantCulture) + ">: ");
            o.AllowNone = true;
            o.DefaultValue = TextHeight;
            o.UseDefaultValue = true;
            PromptDoubleResult r = ed.GetDouble(o);
            // Returns true only for OK. The value is not range-checked, and a zero or negative
            // height is later replaced by TextHeight.
            if (r.Status == PromptStatus.OK) { h = r.Value; return true; }
            return false;
        }

        /// <summary>
        /// 占位文字用的文字样式：先取标注文字样式，取不到再建中文样式；都不行 ⇒ ObjectId.Null。
        /// </summary>
        private static ObjectId ResolveCnStyle(Database db)
        {
            if (db == null) return ObjectId.Null;
            try
            {
                // The style lookup runs in its own committed transaction, so a style created here
                // exists before the per-point transactions in PlaceLoop use it.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    ObjectId sid = ObjectId.Null;
                    try { bool created; sid = ViewDim.EnsureDimTextStyle(db, tr, out created); }
                    catch { }
                    if (sid.IsNull)
                    {
                        // The Chinese style is created only if the dimension text style lookup
                        // threw or returned Null. A failure here also leaves Null.
                        try { sid = CommandsAutoHole.CreateCnStyle(db, tr); }
                        catch { }
                    }
                    tr.Commit();
                    return sid;
                }
            }
            catch { return ObjectId.Null; }
        }

        private static void Say(string s)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // Each message starts with a newline, so it gets its own line, and Say("") prints
                // a blank line. Errors are swallowed so that reporting can never abort a command.
                if (doc != null) doc.Editor.WriteMessage("\n" + s);
            }
            catch { }
        }
    }
}
