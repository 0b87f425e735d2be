/*
 * Builds, stores and redraws dimension chains for one group of flattened views in an AutoCAD
 * drawing, and clears old annotation before each redraw. WriteViewMarks runs in a fixed order:
 * collect a GroupSnap, save it as a drawing-level record, tag the line-drawing blocks, call
 * RunAutoDim, then cache the snapshot with the text height it returned. RedrawDimsCore and
 * AutoDimCore reuse a group that already exists. The preview path tries the in-memory cache first,
 * then the last stored group; both paths erase old annotation and call ViewDim.Annotate again.
 * With several groups, an entity is erased only if the centre of its box lies inside the group's
 * extents, grown on each side by their own width and height. Each step opens and commits its own
 * transaction, so a later failure does not undo earlier committed steps.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren
{
    public partial class CommandsViewsFlat
    {
        /// <summary>
        /// 采集 + 落地视图标记 + 尺寸链自动标注，三步串成一个事务外的流程。
        /// 返回本组用的**自动文字缩放系数**（`TextDiv` 用的就是它），供后续刷新
        /// 原样复用，否则视图一移字号就漂了。
        /// </summary>
        private double WriteViewMarks(
            Editor ed, Database db, int round,
            List<Services.ViewMarker.ViewSnap> placedViews,
            Vector2d dragDelta, bool skipInfoBlock = false, BatchCtx batch = null)
        {
            // Declared outside the try so that the save, tag and dimension steps below can use the
            // collected snapshot.
            Services.ViewMarker.GroupSnap snap = null;
            try
            {
                // Collection is committed on its own. If Build throws, the catch below returns 0
                // and none of the later steps run.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // 即便没有 placedViews，也要把这一轮出的板件记下来。
                    snap = Services.ViewMarker.Build(round, tr, _sel, placedViews,
                                                     dragDelta.X, dragDelta.Y);
                    tr.Commit();
                }
                ed.WriteMessage("\n📌 " + snap.Summary());
                // These warnings are only messages. Dimensioning still runs without holes, but no
                // hole-position chain can come out of it.
                if (snap.Holes.Count == 0)
                    ed.WriteMessage("\n⚠ 一个孔清单都没有（PELTAREN_3D_HOLES 为空）→ 标不出孔位尺寸链。" +
                                    "手工建模的板要先跑一次「批量打孔」；XML 建模的板要用本版重新建模一次。");
                if (snap.Boards.Count > 0)
                {
                    // Counts the boards whose HasIdentity is false; the count is only reported.
                    int noIdent = 0;
                    foreach (Services.ViewMarker.BoardSnap b in snap.Boards)
                        if (!b.HasIdentity) noIdent++;
                    if (noIdent > 0)
                        ed.WriteMessage("\n⚠ 其中 " + noIdent + " 块板没有任何编号/名称/板号（明细表里只能显示规格）" +
                                        "——建议先跑一次「板件定义」。");
                }
            }
            catch (System.Exception e)
            {
                ed.WriteMessage("\n⚠ 视图标记：采集失败，后两步已跳过 → " + e.Message);
                // A return of 0 tells the caller that no text height was produced, which matches
                // RunAutoDim's failure value.
                return 0;
            }

            // 采集结果为空必须让用户看得见，否则「图出来了但没有标注」和「整条链没跑」长得一模一样。
            if (snap == null)
            {
                // Reached when Build returned null without throwing. Nothing is saved, tagged or
                // dimensioned, and the caller gets 0.
                ed.WriteMessage("\n⚠ 视图标记：采集结果为空（`ViewMarker.Build` 返回 null，多半是板件/孔数据读的时候内部出错了）" +
                                "⇒ **底账未写入**、线稿短键也没打。图本身是好的，但事后标注（`LORVITOR_3VIEWS_MARK`）就没有地基了。请把本行连同上面的命令行内容发给我。");
                return 0;
            }

            // A failed save is only reported: tagging and dimensioning below still run on the same
            // in-memory snapshot.
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Called before Save in the same transaction, so Save runs after it has
                    // completed.
                    Services.ViewMarker.EnsureBlockRegApp(db, tr);
                    Services.ViewMarker.Save(db, tr, snap);
                    tr.Commit();
                }
                ed.WriteMessage("\n   ① 图纸级记录已写入（LORVITOR_3VIEWS|G" + round + "）。");
            }
            catch (System.Exception e)
            {
                ed.WriteMessage("\n⚠ 视图标记：图纸级记录写入失败 → " + e.Message);
            }

            try
            {
                // Tagging gets its own transaction. A count of 0 is not an error, but it is
                // reported with a hint.
                int tagged;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    tagged = Services.ViewMarker.TagBlocks(tr, snap);
                    tr.Commit();
                }
                ed.WriteMessage("\n   ② 已给 " + tagged + " 个线稿块打上视图短键" +
                                (tagged == 0 ? "（0 个：线稿可能不在模型空间，或已被炸开）" : "。"));
            }
            catch (System.Exception e)
            {
                ed.WriteMessage("\n⚠ 视图标记：块短键写入失败 → " + e.Message);
            }

            // ③ 自动标注：用「采下来的线 + 刚写进去的标记」算一组尺寸链
            double th = RunAutoDim(ed, db, snap, 0, _mainDir, skipInfoBlock);

            // 缓存本组快照，供之后预览重画直接取用。
            try { Services.ViewSnapCache.Put(db, snap, _mainDir, skipInfoBlock, th, batch != null); }
            catch { }

            // A batch run also receives the last snapshot and height. Without a batch, only the
            // cache holds them.
            if (batch != null)
            {
                batch.LastSnap = snap;
                batch.LastTh = th;
            }
            return th;
        }

        /// <summary>
        /// 只按「最后一组视图」重画尺寸链（清旧 → 重算），不碰任何板件/孔/线条/标记。
        /// 返回 true = 已重画；false = 没有可用的视图组（detail 里写原因）。
        /// **自带事务**。
        /// </summary>
        internal static bool RedrawDimsForPreview(Autodesk.AutoCAD.ApplicationServices.Document doc, out string detail)
        {
            detail = "";
            if (doc == null) return false;
            Database db = doc.Database;
            if (db == null) return false;
            // When the expiry check fails, detail explains why the preview stopped, and nothing is
            // read or erased.
            if (!Services.ExpiryGuard.Allow()) { detail = "授权已到期 ⇒ 预览停止"; return false; }
            return RedrawDimsCore(doc, out detail);
        }

        /// <summary>预览重画的主体（授权检查之后）。</summary>
        public static bool RedrawDimsCore(Autodesk.AutoCAD.ApplicationServices.Document doc, out string detail)
        {
            // This public entry has no expiry check of its own; RedrawDimsForPreview performs it
            // before calling in.
            detail = "";
            Database db = doc.Database;
            // 设置跟着最新写盘走（改了就立刻看见；加载失败保持内存里的现值）
            try { _cfg = Services.ViewsFlatSettings.Load(); } catch { }

            // 优先用内存快照（落位参数与出图一致），没有再读图纸里最后一组记录。
            Services.ViewMarker.GroupSnap snap = null;
            System.Nullable<Vector3d> mainDir = null;
            bool skipInfo = false;
            bool hasFrame = false;
            bool fromMem = false;
            Services.ViewSnapCache.Entry ent;
            // On a cache hit, mainDir, skipInfo and hasFrame come from the cache. On a miss they
            // stay null/false, and mainDir is filled in further down.
            if (Services.ViewSnapCache.TryGetLast(db, out ent))
            {
                snap = ent.Snap; mainDir = ent.MainDir; skipInfo = ent.SkipInfo; hasFrame = ent.HasFrame;
                fromMem = true;
            }

            // The group list is read even after a cache hit, because its count decides whether the
            // erase may cover the whole drawing.
            int groups = 0;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    List<int> gs = Services.ViewMarker.ListGroups(db, tr);
                    groups = gs.Count;
                    if (snap == null && gs.Count > 0)
                        snap = Services.ViewMarker.Load(db, tr, gs[gs.Count - 1]);
                    tr.Commit();
                }
            }
            catch (System.Exception e)
            {
                detail = "读视图标记失败：" + e.Message + " ⇒ 未动任何实体";
                return false;
            }

            // A snapshot without views is treated the same as no snapshot. The detail text tells
            // "no groups at all" apart from "last group empty", and appends LastReadError when it
            // is set.
            if (snap == null || snap.Views.Count == 0)
            {
                detail = groups == 0
                    ? "本图纸还没有三视图标记 ⇒ 先用「出三视图」出一组，之后改参数就能实时预览"
                    : ("最后一组标记里没有视图 ⇒ 请重出一组" + (string.IsNullOrEmpty(Services.ViewMarker.LastReadError) ? "" : "（" + Services.ViewMarker.LastReadError + "）"));
                return false;
            }
            // Stored records carry no main direction, so the first view's Dir is used instead.
            if (!mainDir.HasValue && snap.Views.Count > 0)
                mainDir = snap.Views[0].Dir;

            // 多组视图时算不出本组线稿范围就**不删**，以免把别的组的尺寸一起删掉。
            bool canLimit = true;
            int erased = 0;
            // With zero or one group the erase covers the whole drawing (DIM and INFO layers
            // only). An exception counts as "no scope", so this method never falls back to erasing
            // everything.
            try { erased = EraseOldDimsForPreview(db, snap, groups <= 1, out canLimit); }
            catch { canLimit = false; }
            // When canLimit is false, EraseOldDimsForPreview has erased nothing, so returning here
            // leaves the drawing untouched.
            if (!canLimit)
            {
                detail = "本图纸有 " + groups + " 组视图，但算不出本组线稿的范围（拿不到线稿块）" +
                         "⇒ 为避免误清别的组的标注，「本次预览已放弃」。可先用「事后标注 LORVITOR_3VIEWS_DIM" +
                         "」或重出一组。";
                return false;
            }

            Services.ViewDim.DimResult res = null;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Passes a text divisor of 0, the same value WriteViewMarks passes through
                    // RunAutoDim.
                    res = Services.ViewDim.Annotate(db, tr, snap, 0, mainDir, skipInfo);
                    tr.Commit();
                }
            }
            catch (System.Exception e)
            {
                // The old annotation was erased in an earlier, committed transaction, so at this
                // point the drawing has none for this group.
                detail = "重画标注失败：" + e.Message + "（旧标注已被清掉，可重跑 LORVITOR_3VIEWS_DIM 补回）";
                return false;
            }
            if (res == null) { detail = "重画标注没有任何产出 ⇒ 请重出一组视图"; return false; }

            // Regen failures are ignored; the new annotation is already committed.
            try { doc.Editor.Regen(); } catch { }

            System.Text.StringBuilder s = new System.Text.StringBuilder();
            // The summary says whether the cached snapshot or a stored record was used, then gives
            // the erase count and Annotate's own summary.
            s.Append(fromMem ? "内存快照（落位精度同出图）" : "读记录（落位精度略降）");
            s.Append(" · 清旧标注 ").Append(erased).Append(" 个");
            s.Append(" · ").Append(res.Summary());
            // Only the text reports the frame. This path never erases or redraws LORVITOR_FRAME.
            if (hasFrame)
                // 如实告知：图框上的数字不随标注重算。
                s.Append(" · ⚠ 本组带图框：图框尺寸不随标注重算，改完参数请重出图或用「更新图纸」");

            detail = s.ToString();
            return true;
        }

        /// <summary>
        /// 清理本组视图的旧标注（预览专用，只动 LORVITOR_DIM/LORVITOR_INFO，不碰图框）。
        /// 限定范围：本组各线稿块的包围盒并集，四面各外扩一个自身宽/高（标注落在视图**外侧**）——
        /// 多组布局下别的组的尺寸不在范围内，照样留着。`wholeDrawing` = true 时退回全图删
        ///（全图只有**这一组**标注时才安全）。
        /// 取不到线稿块的包围盒 ⇒ canLimit=false，调用方**据此不删**而不是退回全图删。
        /// </summary>
        private static int EraseOldDimsForPreview(Database db, Services.ViewMarker.GroupSnap snap, bool wholeDrawing, out bool canLimit)
        {
            // canLimit becomes false only on the scoped path, when none of the group's blocks
            // yields extents.
            canLimit = true;
            int erased = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Left at its default when wholeDrawing is true; the centre test that reads it is
                // skipped in that case.
                Extents3d limit = new Extents3d();

                if (!wholeDrawing)
                {
                    // 本组线稿块：优先取快照里记下的 Id，没有就按组号找回打过短键的块
                    List<ObjectId> gOwned = new List<ObjectId>();
                    // Block IDs come from every non-null view in the snapshot.
                    if (snap != null && snap.Views != null)
                        foreach (Services.ViewMarker.ViewSnap v in snap.Views)
                            if (v != null && v.Ids != null) gOwned.AddRange(v.Ids);
                    // The tagged-block lookup runs only when the snapshot supplied no IDs at all.
                    if (gOwned.Count == 0 && snap != null)
                        gOwned = Services.ViewMarker.CollectTaggedBlocks(db, tr, snap.Group); // 老底账的后备路
                    bool gotAny = false;
                    Extents3d gu = new Extents3d();      // 组内线稿块几何并集
                    foreach (ObjectId id in gOwned)
                    {
                        Entity ge = null;
                        // IDs that fail to open, are erased or are not entities are skipped, and
                        // so are entities whose extents throw; none of them widen the union.
                        try { ge = tr.GetObject(id, OpenMode.ForRead, false) as Entity; } catch { }
                        if (ge == null || ge.IsErased) continue;
                        try
                        {
                            if (!gotAny) { gu = ge.GeometricExtents; gotAny = true; }
                            else gu.AddExtents(ge.GeometricExtents);
                        }
                        catch { }
                    }
                    // The transaction is committed with nothing erased, and 0 is returned together
                    // with canLimit = false.
                    if (!gotAny) { canLimit = false; tr.Commit(); return 0; }       // 算不出本组范围 ⇒ 不删
                    // Example: union (0,0)–(1000,500) gives gw=1000 and gh=500, so the limit is
                    // (-1000,-500)–(2000,1000), with Z set to 0.
                    double gw = gu.MaxPoint.X - gu.MinPoint.X, gh = gu.MaxPoint.Y - gu.MinPoint.Y;
                    limit = new Extents3d(
                        new Point3d(gu.MinPoint.X - gw, gu.MinPoint.Y - gh, 0),
                        new Point3d(gu.MaxPoint.X + gw, gu.MaxPoint.Y + gh, 0));
                }

                // Only model space is scanned; entities in other block definitions or layouts are
                // never erased here.
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                List<ObjectId> del = new List<ObjectId>();
                foreach (ObjectId id in ms)
                {
                    try
                    {
                        Entity e = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                        if (e == null || e.IsErased) continue;
                        string ly = e.Layer ?? "";
                        // Exact, case-sensitive layer match. LORVITOR_FRAME is never erased on
                        // this path.
                        if (ly != "LORVITOR_DIM" && ly != "LORVITOR_INFO") continue;
                        if (!wholeDrawing)
                        {
                            Extents3d e3;
                            try { e3 = e.GeometricExtents; }
                            catch { continue; }    // 取不到包围盒的实体 ⇒ 不清（保险）
                            // Only the centre of the box is tested, with inclusive bounds. A
                            // dimension that sticks out past the limit is still erased if its
                            // centre lies inside.
                            double cx = (e3.MinPoint.X + e3.MaxPoint.X) * 0.5;
                            double cy = (e3.MinPoint.Y + e3.MaxPoint.Y) * 0.5;
                            if (cx < limit.MinPoint.X || cx > limit.MaxPoint.X) continue;
                            if (cy < limit.MinPoint.Y || cy > limit.MaxPoint.Y) continue;
                        }
                        del.Add(id);
                    }
                    catch { }
                }
                // Erasing starts only after the scan has finished. An exception in this loop is
                // not caught here: it leaves the transaction uncommitted, so nothing is erased,
                // and callers treat it as canLimit = false.
                foreach (ObjectId id in del)
                {
                    Entity e = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                    if (e != null && !e.IsErased) { e.Erase(); erased++; }
                }
                tr.Commit();
            }
            return erased;
        }

        /// <summary>
        /// 按视图标记画一组尺寸链，并在命令行报告字高情况。
        /// 返回图上实际字高；失败返回 0（不影响出图）。
        /// </summary>
        private double RunAutoDim(
            Editor ed, Database db, Services.ViewMarker.GroupSnap snap, double textDiv,
            System.Nullable<Vector3d> mainDir = null, bool skipInfoBlock = false)
        {
            // The paper height in mm below which a "too small" warning is printed.
            const double minPaperMM = 3.0;
            try
            {
                Services.ViewDim.DimResult res;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    res = Services.ViewDim.Annotate(db, tr, snap, textDiv, mainDir, skipInfoBlock);
                    tr.Commit();
                }
                ed.WriteMessage("\n📐 " + res.Summary());
                ed.WriteMessage("\n   图层 LORVITOR_DIM（尺寸/引线）、LORVITOR_INFO（信息块）——不想看可以整层关掉。");
                // The text-height report is printed only when at least one dimension was drawn.
                if (res.Dims > 0)
                {
                    ed.WriteMessage("\n   尺寸样式 = LORVITOR_DIM（图上实际字高 " + Services.ViewDim.Num(res.TextH) + "）。");
                    // A target above 0.01 mm means the A4 paper-height mode is active. Otherwise
                    // the hint about the height setting is shown instead.
                    if (res.TextPaperWant > 0.01)
                    {
                        ed.WriteMessage("\n   A4 打印字高：" +
                                        (res.TextPaperMM > 0.01 ? "实测约 " + res.TextPaperMM.ToString("0.##") + "mm" : "算不出来") +
                                        "（目标 " + res.TextPaperWant.ToString("0.##") + "mm；整组宽 " + res.TextGroupW.ToString("0.#") +
                                        "mm，单侧标注带 + 页边距 = " + Services.ViewDim.Num(res.TextBandK) + " 倍字高）");
                        double maxPaper = res.TextMaxPaperMM;
                        // Example: target 3.5 and measured 3.2 gives 3.2 < 3.45, so the "page too
                        // small" warning is printed. Target 2.5 and measured 2.48 is within 0.05,
                        // but 2.48 < 3.0, so the second branch fires.
                        if (res.TextPaperMM > 0.01 && res.TextPaperMM < res.TextPaperWant - 0.05)
                        {
                            ed.WriteMessage("\n   ⚠ **A4 装不下 " + res.TextPaperWant.ToString("0.##") + "mm**：理论上限约 " +
                                            maxPaper.ToString("0.##") + "mm，本次取到 " + res.TextPaperMM.ToString("0.##") +
                                            "mm（**没有偷偷缩小，是纸就不够**）。");
                            // Settings are reloaded from disk at this point so that the current
                            // gap scale can be shown.
                            ed.WriteMessage("\n     办法（任选一条）：① 把「设置 → ① 视图组合 → 视图间距倍数」从 " +
                                            Services.ViewDim.Num(Services.ViewsFlatSettings.Load().ViewGapScale) +
                                            " 降到 2.0 以内；② 少勾几个视图（只出有孔的面）；③ 换 A3 出图。");
                        }
                        else if (res.TextPaperMM > 0.01 && res.TextPaperMM < minPaperMM)
                        {
                            ed.WriteMessage("\n   ⚠ 打出来只有 " + res.TextPaperMM.ToString("0.##") + "mm，偏小（低于 " +
                                            minPaperMM.ToString("0.#") +
                                            "mm 就不容易看清） —— 调小「视图间距倍数」或调大「A4 打印后字高」再试。");
                        }
                    }
                    else
                    {
                        ed.WriteMessage("\n   嫌字大 / 字小：改「设置 → ⑥ 自动标注 → A4 打印后字高（mm）」，填 0 可退回老口径（比例除数）。");
                    }
                }
                // This is the height WriteViewMarks caches and hands to the batch.
                return res.TextH;
            }
            catch (System.Exception e)
            {
                // Any failure is reported and gives 0; output produced before this call is not
                // touched.
                ed.WriteMessage("\n⚠ 自动标注失败（不影响出图）：" + e.Message);
                ed.WriteMessage("\n   可先跑 LORVITOR_3VIEWS_MARK 看视图标记是否正常。");
                return 0;
            }
        }

        /// <summary>
        /// 事后标注：按图纸里最后一组视图标记重标尺寸链；没有标记时退回只标外形总尺寸。
        /// </summary>
        [CommandMethod("LORVITOR_3VIEWS_DIM", CommandFlags.Modal)]
        public void AutoDimCmd()
        {
            // With no active document the command does nothing.
            Autodesk.AutoCAD.ApplicationServices.Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!Services.ExpiryGuard.Allow()) return;
            AutoDimCore(doc);
        }

        /// <summary>事后标注的主体（授权检查之后）。</summary>
        public void AutoDimCore(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // Focus errors are ignored; the command goes on.
            try { Utils.SetFocusToDwgView(); } catch { }

            Services.ViewMarker.GroupSnap snap = null;
            int groups = 0;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    List<int> gs = Services.ViewMarker.ListGroups(db, tr);
                    groups = gs.Count;
                    if (gs.Count > 0)
                    {
                        // The last group in ListGroups order is the one that gets re-annotated.
                        int last = gs[gs.Count - 1];
                        snap = Services.ViewMarker.Load(db, tr, last);
                        if (snap != null)
                            ed.WriteMessage("\n找到第 " + gs.Count + " 组视图标记，按最后一组（G" + last + "）重标。");
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception e)
            {
                ed.WriteMessage("\n读取视图标记失败：" + e.Message);
                return;
            }

            // Also reached when groups exist but Load returned null. In both cases only the
            // outline is dimensioned, from the user's selection.
            if (snap == null)
            {
                ed.WriteMessage("\n本图纸没有视图标记（旧版本出的图，或标记被删了）。");
                ed.WriteMessage("\n★ 降级：只标外形总尺寸 —— 请框选要标注的图形：");
                AnnotateOutlineOnly(ed, db);
                return;
            }

            double textDiv = 0;
            try
            {
                // Enter, a cancel or a prompt exception all leave textDiv at 0, and that 0 is
                // passed on to Annotate unchanged.
                PromptDoubleOptions po = new PromptDoubleOptions("\n标注字高比例（最大视图宽 ÷ 此值，越大字越小；回车 = 默认 27.5）: ");
                po.AllowNone = true;
                po.DefaultValue = 0;
                po.UseDefaultValue = true;
                PromptDoubleResult pr = ed.GetDouble(po);
                if (pr.Status == PromptStatus.OK)
                    textDiv = pr.Value;
            }
            catch { }

            // With a single group, the erase covers the whole drawing and includes LORVITOR_FRAME.
            // With several groups, only the last group's range is erased, so the other groups keep
            // their annotations and frames. Only the last group is redrawn afterwards.
            if (groups <= 1)
                ClearOldDims(ed, db);
            else
            {
                bool canLimit = true;
                // A scoped erase is always requested here. An exception counts as having no scope,
                // and the command then stops without redrawing.
                try { EraseOldDimsForPreview(db, snap, false, out canLimit); }
                catch { canLimit = false; }
                if (!canLimit)
                {
                    ed.WriteMessage("\n本图纸有 " + groups + " 组视图，但算不出最后一组线稿的范围 ⇒ 为避免误清别的组的标注，本次未重标。");
                    return;
                }
            }
            // The main direction is not passed (null) and the info block is not skipped on this
            // path.
            RunAutoDim(ed, db, snap, textDiv, null, false);
            if (groups > 1)
                ed.WriteMessage("\n（本图纸共 " + groups + " 组标记，本次只重标了最后一组）");
        }

        /// <summary>
        /// 清掉模型空间里 LORVITOR_DIM / LORVITOR_INFO / LORVITOR_FRAME 图层上的全部实体（全图范围）。
        /// </summary>
        private void ClearOldDims(Editor ed, Database db)
        {
            // cleared counts only entities actually erased; the message is printed only when it is
            // above 0.
            int cleared = 0;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    List<ObjectId> del = new List<ObjectId>();
                    foreach (ObjectId id in ms)
                    {
                        try
                        {
                            Entity e = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                            if (e == null || e.IsErased) continue;
                            string ly = e.Layer ?? "";
                            // Unlike the preview erase, the frame layer is included here.
                            if (ly == "LORVITOR_DIM" || ly == "LORVITOR_INFO" || ly == "LORVITOR_FRAME")
                                del.Add(id);
                        }
                        catch { }
                    }
                    foreach (ObjectId id in del)
                    {
                        Entity e = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                        if (e != null && !e.IsErased) { e.Erase(); cleared++; }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception e)
            {
                ed.WriteMessage("\n（清理旧标注时出错，已跳过：" + e.Message + "）");
            }
            if (cleared > 0)
                ed.WriteMessage("\n已清掉上一轮的 " + cleared + " 个标注实体。");
        }

        /// <summary>
        /// 刷新用的"轻清理"：**只清当前组视图范围内**的 LORVITOR_DIM/LORVITOR_INFO/LORVITOR_FRAME 实体。
        /// 范围由上一轮布局包围盒（<see cref="RefreshCtx.OldExtents"/>）四面各外扩一个自身宽/高给出。
        /// </summary>
        private void ClearOldDimsForRefresh(Editor ed, Database db, RefreshCtx refresh)
        {
            // 本图纸只有一组视图，或算不出上一组范围 ⇒ 全图清理
            int groups = 0;
            // If the group list cannot be read, groups stays 0 and the drawing-wide clear below is
            // used.
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    groups = Services.ViewMarker.ListGroups(db, tr).Count;
                    tr.Commit();
                }
            }
            catch { }

            // Falls back to the drawing-wide clear, frames included, and warns only when other
            // groups' annotation will be lost too.
            if (groups <= 1 || !refresh.HasOldExtents)
            {
                if (groups > 1)
                    ed.WriteMessage("\n[刷新] ⚠ 本图纸有 " + groups + " 组视图，但上一组线稿的包围盒算不出来 ⇒ 退回老口径：清掉**全图**标注（别的组的标注也会被清，要手工重标）。");
                ClearOldDims(ed, db);
                return;
            }

            Extents3d ext = refresh.OldExtents;
            // Example: old extents (0,0)–(800,400) give a limit of (-800,-400)–(1600,800);
            // entities are tested by the centre of their box, as in EraseOldDimsForPreview.
            double w = ext.MaxPoint.X - ext.MinPoint.X, h = ext.MaxPoint.Y - ext.MinPoint.Y;
            Extents3d limit = new Extents3d(
                new Point3d(ext.MinPoint.X - w, ext.MinPoint.Y - h, 0),
                new Point3d(ext.MaxPoint.X + w, ext.MaxPoint.Y + h, 0));

            int erased = 0;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    List<ObjectId> del = new List<ObjectId>();
                    foreach (ObjectId id in ms)
                    {
                        try
                        {
                            Entity e = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                            if (e == null || e.IsErased) continue;
                            string ly = e.Layer ?? "";
                            // Unlike the preview path, frame entities inside the range are cleared
                            // as well.
                            if (ly != "LORVITOR_DIM" && ly != "LORVITOR_INFO" && ly != "LORVITOR_FRAME") continue;
                            Extents3d e3;
                            try { e3 = e.GeometricExtents; }
                            catch { continue; }    // 取不到包围盒的实体 ⇒ 不清（保险）
                            double cx = (e3.MinPoint.X + e3.MaxPoint.X) * 0.5;
                            double cy = (e3.MinPoint.Y + e3.MaxPoint.Y) * 0.5;
                            if (cx < limit.MinPoint.X || cx > limit.MaxPoint.X) continue;
                            if (cy < limit.MinPoint.Y || cy > limit.MaxPoint.Y) continue;   // 落在限制盒之外=别的组的标注，跳过
                            del.Add(id);
                        }
                        catch { }
                    }
                    foreach (ObjectId id in del)
                    {
                        Entity e = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                        if (e != null && !e.IsErased) { e.Erase(); erased++; }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception e)
            {
                ed.WriteMessage("\n（清理本组旧标注时出错，已跳过：" + e.Message + "）");
            }
            // The message names refresh.Group and is printed even when erased is 0 or the clear
            // failed.
            ed.WriteMessage("\n[刷新] 本图纸共 " + groups + " 组 ⇒ 只清了 G" + refresh.Group + " 范围内的旧标注（" + erased + " 个实体），别的组的标注未动。");
        }

        /// <summary>
        /// 把整组视图平移，使锚点视图（<paramref name="index"/> 号任务）的视图中心
        /// 落到 <paramref name="target"/>。锚点不在范围内就用第 0 个 —— 保证一定能挪开。
        /// 同一次平移量应用给**本次全部任务**：视图之间相对关系不变。
        /// </summary>
        private void AlignTasksOnView(
            List<ViewTask> tasks, int index, Point2d target)
        {
            // A null or empty list is left unchanged.
            if (tasks == null || tasks.Count == 0) return;
            // An out-of-range anchor index falls back to task 0, so a shift is always computed.
            if (index < 0 || index >= tasks.Count) index = 0;
            // Example: anchor centre (100,50) and target (300,50) give dx=200 and dy=0; every task
            // centre moves 200 in X.
            double dx = target.X - tasks[index].Center.X;
            double dy = target.Y - tasks[index].Center.Y;
            for (int i = 0; i < tasks.Count; i++)
            {
                ViewTask t = tasks[i];
                t.Center = new Point2d(t.Center.X + dx, t.Center.Y + dy);
                // The changed task is written back into the list; if ViewTask is a value type, the
                // edit to the local copy would be lost otherwise.
                tasks[i] = t;
            }
        }
    }
}
