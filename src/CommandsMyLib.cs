/*
 * Copies content from the active AutoCAD drawing into the personal block library and never edits
 * the drawing itself. Run finds the active document and checks the expiry guard before handing off
 * to RunCore. RunCore sorts the picked entities into block-definition hits or loose entities,
 * measuring their combined extents as it goes. It then turns them into jobs, stores every job
 * inside one transaction and registers each stored snapshot with the library. For the first stored
 * entry it captures a base point and leader through the palette's insert service, then reloads the
 * palette.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren
{
    /// <summary>
    /// CommandsMyLib.cs
    /// 把当前打开的这张图纸里的东西放进「我的图库」。
    ///
    ///   · 「本图取块」：点选一个图块 ⇒ 每种块定义存一条；
    ///   · 「本图框选」：框到的东西（散线条／混合都行）⇒ 合成一条；
    ///   · 入库用 <see cref="Peltaren.Services.MyLibStore.StoreBlockDef"/> 或
    ///     StoreEntities 抄一份出来：动的是图库，不动你这张图；
    ///   · 入库之后接着定【基点】＋【引线】：
    ///     量得到选中图形的外框 ⇒ 块摆在那批图形的原位，在图形上点一下定基点；
    ///     量不到外框 ⇒ 块摆到视图中心，在块上点一下定基点；
    ///     引线这一步按 ESC ⇒ 引线不改，基点照样存下来。
    /// </summary>
    public class CommandsMyLib
    {
        /// <summary>
        /// 一个「被引用到的图块定义」记录。
        /// </summary>
        private sealed class DefHit
        {
            /// <summary>
            /// The block table record of a selected insert; ContainsDef keeps it unique in the hit
            /// list, so a second insert of the same definition adds no hit.
            /// </summary>
            public ObjectId DefId;
            public string Name;
            /// <summary>
            /// True when the record is anonymous or its name starts with "*"; it is passed to
            /// MakeDisplayName and counted separately in the summary.
            /// </summary>
            public bool Anon;
            /// <summary>
            /// Non-null means the definition is reported as skipped and left out of blockCount and
            /// of the jobs.
            /// </summary>
            public string SkipWhy;
            /// <summary>
            /// Taken from the first insert found for this definition; later inserts of the same
            /// definition never replace it.
            /// </summary>
            public Matrix3d? Xform;
        }

        /// <summary>
        /// 一条入库任务：库里的一条。
        ///   · 有 DefId ＝ 按图块定义入库
        ///   · 否则    ＝ 按 Ids 里的图形合成一条入库
        /// </summary>
        private sealed class Job
        {
            public string Name;
            /// <summary>
            /// Left as ObjectId.Null for entity jobs; the storage loop tests DefId.IsValid to
            /// choose StoreBlockDef or StoreEntities, so Ids is read only when no definition is
            /// set.
            /// </summary>
            public ObjectId DefId = ObjectId.Null;
            public ObjectIdCollection Ids;
            public Matrix3d? Xform;
        }

        /// <summary>
        /// Both commands go through Run; false means pick one entity and store each usable block
        /// definition it references, true means store the whole window selection as one entry.
        /// </summary>
        [CommandMethod("LORVITOR_MYLIB_TAKE", CommandFlags.Modal)]
        public static void TakeFromDrawing() => Run(false);

        /// <summary>★ 本图框选：不要求选的是图块，选到什么就当什么存（混合也行）。</summary>
        [CommandMethod("LORVITOR_MYLIB_PACK", CommandFlags.Modal)]
        public static void PackFromDrawing() => Run(true);

        /// <summary>
        /// btn is only the label used to prefix console messages.
        /// </summary>
        private static void Run(bool wholeSelection)
        {
            string btn = wholeSelection ? "本图框选" : "本图取块";

            Document doc = null;
            // An exception while reading the active document is treated the same as having no
            // document.
            try { doc = Application.DocumentManager.MdiActiveDocument; }
            catch { doc = null; }
            if (doc == null)
            {
                Say("【" + btn + "】现在没有打开的图纸。");
                return;
            }
            // When the guard refuses, the command returns here without printing anything more.
            if (!Services.ExpiryGuard.Allow()) return;
            RunCore(doc, wholeSelection);
        }

        /// <summary>取块 / 框选入库的主体（授权检查之后）。</summary>
        public static void RunCore(Document doc, bool wholeSelection)
        {
            string btn = wholeSelection ? "本图框选" : "本图取块";
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // 先确保图库已载入
            try { Peltaren.Services.MyLibrary.EnsureLoaded(); } catch { }

            Say("");
            Say("【" + btn + "】把【这张图纸里】的东西直接放进「我的图库」。");
            if (wholeSelection)
                Say("  框到的东西【合成一条】—— 散线条画出来的五金就走这里。");
            else
                Say("  点选【一个图块】，存一条。");
            Say("  ★ 选完还有两步：先点一下【基点】，再比划【引线】，然后就入库了。");
            Say("  ★ 入库是【抄一份】出来 —— 动的是图库，不动你这张图。");
            Say("");

            // Holds the ids for the rest of the run; in selection mode null or invalid ids are
            // dropped, so the count can still end at zero.
            ObjectIdCollection chosen = new ObjectIdCollection();
            if (wholeSelection)
            {
                PromptSelectionOptions opt = new PromptSelectionOptions();
                opt.MessageForAdding = "\n框选要打包成一个图块的东西（散线条／混合都行）: ";
                PromptSelectionResult psr;
                try { psr = ed.GetSelection(opt); }
                catch (System.Exception ex)
                {
                    Say("【" + btn + "】选择失败：" + Short(ex));
                    return;
                }
                if (psr.Status != PromptStatus.OK)
                {
                    Say("【" + btn + "】取消了，什么都没动。");
                    return;
                }
                var ids = psr.Value.GetObjectIds();
                for (int i = 0; i < ids.Length; i++)
                {
                    ObjectId id = ids[i];
                    if (!id.IsNull && id.IsValid) chosen.Add(id);
                }
            }
            else
            {
                PromptEntityOptions peo = new PromptEntityOptions("\n点选要取进图库的那个【图块】: ");
                PromptEntityResult per;
                try { per = ed.GetEntity(peo); }
                catch (System.Exception ex)
                {
                    Say("【" + btn + "】选择失败：" + Short(ex));
                    return;
                }
                if (per.Status != PromptStatus.OK)
                {
                    Say("【" + btn + "】取消了，什么都没动。");
                    return;
                }
                // GetEntity yields exactly one id, so in pick mode chosen has one member.
                chosen.Add(per.ObjectId);
            }

            if (chosen.Count == 0)
            {
                Say("【" + btn + "】一个都没选上。");
                return;
            }

            // 分挑：图块参照 ⇒ 收集它的定义；其它 ⇒ 留作整批合一条；同时把图形的外框量出来
            var hits = new List<DefHit>();
            // Receives non-block entities and inserts whose definition id cannot be read; others
            // counts erased or non-entity ids, which go to neither list.
            var residue = new ObjectIdCollection();
            int inserts = 0, others = 0;
            bool haveBox = false;
            // The first measurable extents seed the box and later ones are unioned in. Entities
            // whose GeometricExtents throws are skipped. Example: (0,-5)-(10,5) plus
            // (20,-5)-(30,0) gives (0,-5)-(30,5).
            Extents3d box = default(Extents3d);
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in chosen)
                    {
                        Entity enEv = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                        if (enEv == null || ((DBObject)enEv).IsErased) { others++; continue; }

                        try
                        {
                            Extents3d ge = enEv.GeometricExtents;
                            if (haveBox) box.AddExtents(ge);
                            else { box = ge; haveBox = true; }
                        }
                        catch { /* 个别实体没有几何外框，不影响其它项 */ }

                        BlockReference br = enEv as BlockReference;
                        if (br == null) { residue.Add(id); continue; }
                        inserts++;

                        ObjectId defId = ObjectId.Null;
                        try { defId = br.BlockTableRecord; } catch { }
                        if (defId.IsNull || !defId.IsValid) { residue.Add(id); continue; }
                        // A repeated definition still counted in inserts above but adds no second
                        // hit.
                        if (ContainsDef(hits, defId)) continue;

                        var hit = new DefHit { DefId = defId };
                        try { hit.Xform = br.BlockTransform; } catch { }
                        BlockTableRecord btr = tr.GetObject(defId, OpenMode.ForRead, false) as BlockTableRecord;
                        if (btr != null)
                        {
                            hit.Name = btr.Name;
                            hit.Anon = btr.IsAnonymous || (!string.IsNullOrEmpty(btr.Name) && btr.Name.StartsWith("*", StringComparison.Ordinal));
                            // Layouts and external references are kept as hits only so the skip
                            // reason can be reported.
                            if (btr.IsLayout) hit.SkipWhy = "那是个布局，不是图块";
                            else if (btr.IsFromExternalReference) hit.SkipWhy = "外部参照要先绑定才进得来";
                        }
                        else hit.SkipWhy = "块定义打不开";
                        hits.Add(hit);
                    }
                    // The transaction only read objects; committing closes it normally.
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Say("【" + btn + "】分辨选中内容时出错：" + Short(ex));
                return;
            }

            // 摆块用的锚点（选中外框的中心）；量不到就 null ⇒ 沿用「摆到视图中心」老做法
            Point3d? anchor = null;
            if (haveBox)
            {
                Point3d mn = box.MinPoint, mx = box.MaxPoint;
                // Midpoint of the box; for (0,-5,0)-(30,5,0) the anchor is (15,0,0). It later
                // tells the capture step to place the block over the original shapes.
                anchor = new Point3d((mn.X + mx.X) / 2.0, (mn.Y + mx.Y) / 2.0, (mn.Z + mx.Z) / 2.0);
            }
            else Say("  ★ 选中这些东西量不到外框 ⇒ 基点那一步会改成「把块摆到视图中心」再点（老做法）。");

            // 数一数能取进的块定义（其中无名块几种）
            int blockCount = 0, anonCount = 0;
            // Only hits without a skip reason are counted; anonCount is a subset of blockCount.
            foreach (var h in hits)
                if (h.SkipWhy == null) { blockCount++; if (h.Anon) anonCount++; }

            // In pick mode nothing is stored unless at least one usable definition was found,
            // which includes the case where the picked insert's definition was skipped.
            if (!wholeSelection && blockCount == 0)
            {
                Say("");
                Say("【" + btn + "】你点的这个不是图块（是线条或其它图形）。");
                Say("  如果这个五金本来就是【线条】画出来的 —— 请框选它的全部线条，");
                Say("  改用「＋ 本图框选」那个按钮：它会把框到的自动合成一个块，");
                Say("  然后一样会让你选基点、拉引线。");
                Say("  这次什么都没动。");
                return;
            }

            // 决定一共开几条任务
            var jobs = new List<Job>();
            // In whole-selection mode every chosen id, inserts included, goes into one entity job
            // rather than being split by definition.
            if (wholeSelection || blockCount == 0)
            {
                string name = WholeName(doc, chosen.Count);
                jobs.Add(new Job { Name = name, Ids = chosen });
            }
            else
            {
                foreach (var h in hits)
                {
                    if (h.SkipWhy != null) continue;
                    string name = Services.MyLibBlockItem.MakeDisplayName(h.Name, h.Anon);
                    jobs.Add(new Job { Name = name, DefId = h.DefId, Xform = h.Xform });
                }
                // Loose entities beside the blocks become one extra job named by their count.
                if (residue.Count > 0)
                    jobs.Add(new Job { Name = "散图形 " + N(residue.Count) + " 个", Ids = residue });
            }

            // The residue count is printed in both modes, even though whole-selection mode stores
            // all of chosen.
            Say("  选中 " + N(chosen.Count) + " 个 → 图块参照 " + N(inserts) + " 个"
                + "（不同块 " + N(blockCount) + " 种"
                + (anonCount > 0 ? "，其中无名块 " + N(anonCount) + " 种" : "")
                + "）｜其它图形 " + N(residue.Count) + " 个"
                + (others > 0 ? "｜已删除的跳过 " + N(others) + " 个" : ""));
            Say("  入库方式："
                + (wholeSelection ? "整批合成 " + N(jobs.Count) + " 条（打包）"
                    : blockCount == 0 ? "整批合成 1 条（选中里没有图块，本来就是散图）"
                    : "每个图块一条" + (residue.Count > 0 ? " ＋ 散图形一条" : "")));
            foreach (var h in hits)
                if (h.SkipWhy != null)
                    Say("  ★ 跳过「" + Safe(h.Name) + "」：" + h.SkipWhy);
            Say("");

            var results = new List<Services.MyLibStore.StoreOutcome>();
            bool aborted = false;
            try
            {
                // Read once, so every job in this run uses the same planar setting.
                bool planar = Services.PreferencesService.GetMyLibPlanarAuto();
                // One transaction spans all jobs. A failed store or a failed Add records an error
                // and moves to the next job. An exception stops the remaining jobs, but outcomes
                // already collected stay in results.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var job in jobs)
                    {
                        // The same fresh id names both the snapshot file and the library entry.
                        string id = Services.MyLibrary.NewId();
                        var oc = new Services.MyLibStore.StoreOutcome { Name = job.Name };
                        Services.MyLibStore.StoreResult sr;
                        if (job.DefId.IsValid)
                            sr = Services.MyLibStore.StoreBlockDef(tr, job.DefId, id, job.Xform, planar);
                        else
                            sr = Services.MyLibStore.StoreEntities(tr, db, job.Ids, id, planar);

                        if (sr == null || !sr.Ok)
                        {
                            oc.Error = (sr != null) ? sr.Error : "入库器没返回结果";
                            results.Add(oc);
                            continue;
                        }
                        // The three trailing empty strings are passed unchanged to MakeEntry.
                        var entry = Services.MyLibStore.MakeEntry(id, sr, job.Name, "", "", "");
                        string addErr;
                        if (!Services.MyLibrary.Add(entry, out addErr))
                        {
                            oc.Error = addErr;
                            // If the library refuses the entry, the snapshot just written is
                            // deleted so no file is left without an entry; errors from the delete
                            // are ignored.
                            try { Services.MyLibStore.DeleteSnapshot(id, sr.FilePath); } catch { }
                            results.Add(oc);
                            continue;
                        }
                        oc.Ok = true;
                        oc.EntryId = id;
                        oc.EntityCount = sr.EntityCount;
                        oc.Entry = entry;
                        results.Add(oc);
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                aborted = true;
                Say("【" + btn + "】入库时出错：" + Short(ex));
                Say("  已经进去的那几条仍然有效（图库里能看到）。");
            }

            // 预览图
            int previews = Services.MyLibStore.FillPreviews(results);

            // Counting runs even after an abort, over whatever outcomes were collected; preview
            // filling just before it likewise covers only those.
            int okCount = 0, badCount = 0;
            foreach (var g in results) { if (g.Ok) okCount++; else badCount++; }

            Say("------------------------------------------------------------");
            if (okCount > 0)
            {
                Say("  已入库 " + N(okCount) + " 条：");
                foreach (var g in results)
                {
                    if (!g.Ok) continue;
                    Say("    " + g.EntryId + "   " + Pad(g.Name, 26) + "   " + N(g.EntityCount) + " 个图形");
                }
                Say("  能生成预览的 " + N(previews) + " 条（其余卡片是空的，不影响插入）。");
            }
            else if (!aborted)
            {
                Say("  一条都没进去。");
            }
            if (badCount > 0)
            {
                Say("  有 " + N(badCount) + " 条没进去：");
                foreach (var g in results)
                {
                    if (g.Ok) continue;
                    Say("    · " + (string.IsNullOrEmpty(g.Name) ? "（没名字）" : g.Name) + " —— " + g.Error);
                }
            }
            Say("------------------------------------------------------------");
            if (okCount > 0)
            {
                Say("  这些图块已经抄进你自己的图库目录：" + Peltaren.Services.MyLibStore.BlocksDir);
                Say("  ★ 每个条目一份 dwg ⇒ 源图纸以后再改都【不影响】图库里这份。");
                Say("  面板上「我的图库」就能看到；想分组就在面板里点「＋」建组再拖过去。");
                Say("  换电脑的时候用卡片上的「⋯ → 导出图库包」，这些会一起打包带走。");
            }

            // ★ 取基点与引线 —— 入库之后直接连着比划（只对第一条成功入库的）
            if (okCount > 0)
            {
                // Only the first successful outcome that has an Entry gets base-point capture; the
                // rest are left for the card's context menu.
                Services.MyLibStore.StoreOutcome firstOk = null;
                foreach (var g in results)
                    if (g != null && g.Ok && g.Entry != null) { firstOk = g; break; }

                if (firstOk != null)
                {
                    // Null when the palette has not been created or reaching it throws.
                    var svc = PaletteInsertService();
                    if (svc == null)
                    {
                        Say("");
                        Say("  ★ 基点这次没设：插件面板还没起来。开一下面板，");
                        Say("    再在这条卡片上右键「设置基点与引线…」补上（只影响以后的插入）。");
                    }
                    else
                    {
                        Say("");
                        Say("── 接着定【基点】和【引线】（决定以后插入时对到哪）──");
                        // The choice of wording mirrors what Capture does with anchor: a value
                        // places the block over the selection, null places it at the view centre.
                        if (anchor.HasValue)
                        {
                            // ★ 摆在原位：块正好落在用户刚框的那批图形身上
                            Say("   ① 块就摆在你刚选的那批图形上（跟原件重合）⇒");
                            Say("      在图形上【点一下】作为基点（能捕捉端点／圆心／交点）；");
                        }
                        else
                        {
                            Say("   ① 插件把块摆到视图中心 ⇒ 在块上【点一下】作为基点（能捕捉端点／圆心）；");
                        }
                        Say("   ② 接着引线跟着光标转 ⇒ 比划好方向与长度，空格确认；");
                        Say("      这一步按 ESC = 引线这次不改，基点照样存下来。");
                        // Capture receives the entry, the service and its Scale; its Saved flag
                        // and Message are only reported, and no library change depends on them
                        // here.
                        var outBP = Services.MyLibBasePointCapture.Capture(firstOk.Entry, svc, svc.Scale, anchor);
                        Say("   " + outBP.Message);
                        if (!outBP.Saved) Say("   （没设成功不影响已入库的东西；卡片上右键随时能补。）");
                    }
                }
            }

            // 刷面板
            try { ReloadPaletteLibrary(); } catch { }
        }

        // The palette (WPF) is reached only from these methods, so the command runs where WPF is absent.
        static Services.BlockInsertService PaletteInsertService() { try { return PaletteViewInsertService(); } catch { return null; } }
        /// <summary>
        /// Because the palette type is referenced only inside this method, a failure to load it
        /// surfaces at the call inside PaletteInsertService, which turns it into null.
        /// </summary>
        static Services.BlockInsertService PaletteViewInsertService() => Peltaren.Palette.PaletteView.InsertService;
        /// <summary>
        /// Does nothing when no palette view exists; the caller also swallows any exception.
        /// </summary>
        static void ReloadPaletteLibrary() { var v = Peltaren.Palette.PaletteHost.View; if (v != null) v.ReloadMyLibrary(); }

        static bool ContainsDef(List<DefHit> list, ObjectId defId)
        {
            // Linear scan by ObjectId equality; hit lists stay as small as the number of distinct
            // definitions.
            foreach (var h in list) if (h.DefId == defId) return true;
            return false;
        }

        static string WholeName(Document doc, int n)
        {
            string fileBase = "";
            // Falls back to "本图" when the document name is null, empty or throws; e.g. "柜体.dwg"
            // with n = 12 gives "柜体 · 整批 12 个".
            try { fileBase = Path.GetFileNameWithoutExtension(doc.Name ?? ""); } catch { }
            if (string.IsNullOrEmpty(fileBase)) fileBase = "本图";
            return fileBase + " · 整批 " + N(n) + " 个";
        }

        /// <summary>
        /// Formats with the invariant culture so counts print the same whatever the session culture
        /// is.
        /// </summary>
        static string N(int n) { return n.ToString(CultureInfo.InvariantCulture); }

        static string Pad(string s, int width)
        {
            if (s == null) s = "";
            int w = 0;
            // Any char above 127 counts as two columns. For example "门铰A" measures 5, so Pad to 26
            // appends 21 spaces. A name wider than the target is returned unchanged, not cut.
            foreach (char c in s) w += c > 127 ? 2 : 1;   // 块名常含中文 —— 按显示宽度补
            if (w > width) return s;
            return s + new string(' ', width - w);
        }

        static string Safe(string s)
        {
            // Used for skip reports, where an anonymous or unreadable definition may have no name.
            return string.IsNullOrEmpty(s) ? "（无名）" : s;
        }

        static string Short(System.Exception ex)
        {
            System.Exception e = ex;
            while (e is System.Reflection.TargetInvocationException && e.InnerException != null) e = e.InnerException;
            string msg = e.Message;
            if (msg != null) msg = msg.Replace("\r", " ").Replace("\n", " ");
            return e.GetType().Name + "：" + msg;
        }

        static void Say(string s)
        {
            // Writes to whichever document is active at the moment of the call, each message
            // starting on a new line. It prints nothing when there is no active document, and
            // output errors are swallowed so reporting never breaks the command.
            try { var d = Application.DocumentManager.MdiActiveDocument; if (d != null) d.Editor.WriteMessage("\n" + s); }
            catch { }
        }
    }
}
