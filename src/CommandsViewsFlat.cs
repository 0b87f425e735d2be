/*
 * Converts a selection of 3D solids into flat orthographic and axonometric line-work views on the
 * model-space XY plane, and provides a command that prints the recorded view markers. RunOnce
 * handles one group in a fixed sequence. It first checks that a layout is current and obtains the
 * boards, which come from an interactive selection, a refresh record, or a batch that has already
 * filled _sel. It then builds their combined bounding box, settles the main viewing direction,
 * plans the view tasks and creates or reuses line work for each task. Finally it scales the
 * axonometric view and either hands the results back to the batch or positions them and writes
 * view marks. Instance fields such as _sel, _center, _viewH, _holeAxes, _mainDir and _autoMainDet
 * carry state between these steps and the helper methods they call. ShowMarks runs ExpiryGuard
 * before ShowMarksCore reads the markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Peltaren.Services;

namespace Peltaren
{
    public partial class CommandsViewsFlat
    {
        /// <summary>
        /// Runs one group and returns false on every early exit: Model space, empty selection,
        /// degenerate extents, no enabled views, a cancelled main-view pick, or no line work
        /// produced. A non-null batch means the caller already set _sel. A non-null refresh reuses
        /// the boards and view names from the previous record. When both are null, the user selects
        /// interactively. round numbers the group in messages, snapshots and batch output.
        /// </summary>
        private bool RunOnce(Document doc, Editor ed, Vector3d isoDir, int round, CommandsViewsFlat.RefreshCtx refresh,
            CommandsViewsFlat.BatchCtx batch = null)
        {
            Database db = doc.Database;

            // 校验：必须在布局（PaperSpace）
            LayoutManager lm = LayoutManager.Current;
            string curLayout;
            // If reading CurrentLayout throws, the fallback "Model" makes the method stop with the
            // Model-space message instead of continuing in an unknown space.
            try { curLayout = lm.CurrentLayout; } catch { curLayout = "Model"; }
            if (curLayout == "Model")
            {
                ed.WriteMessage("\n❌ 当前在 Model 空间。请先切到一个布局（如『三视图』），双击布局里的视口进入 MSPACE 后再跑本命令。");
                return false;
            }

            // 选择柜体（整批模式下由调用方预先放好 _sel）
            if (batch == null)
            {
                // Interactive selection runs only when neither batch nor refresh is given; a
                // cancelled or empty selection returns false without printing anything.
                if (refresh == null)
                {
                    PromptSelectionOptions so = new PromptSelectionOptions
                    {
                        MessageForAdding = "\n框选柜体（所有零件实体，空格确认）: "
                    };
                    PromptSelectionResult psr = ed.GetSelection(so);
                    if (psr.Status != PromptStatus.OK || psr.Value == null || psr.Value.Count == 0) return false;
                    _sel = psr.Value.GetObjectIds();
                }
                else
                {
                    // 刷新：沿用旧记录里找回的板件实体
                    _sel = refresh.Boards.ToArray();
                }
            }
            // 防呆：选择集必须 ≥1，否则后面的包围盒与排布都会出错。
            if (_sel.Length < 1)
            {
                // The advice depends on the mode: a fresh run asks for a new selection, while a
                // refresh suggests regenerating the views because none of the recorded boards were
                // found.
                ed.WriteMessage("\n⚠ 没有拿到任何板件实体（选择集为空，或刷新时旧记录里的板一块都没找回来）。" +
                    (refresh == null ? "请重新框选柜体。" : "请改用「出三视图」重出一组，再回来刷新。"));
                return false;
            }
            // 「整柜 vs 单块」逐次确认（非批量、非刷新模式下选中 ≥2 个实体时问一次）：
            //   · 整柜 = 一套视图
            //   · 每块 = 每块一套 + 一板一图框
            if (refresh == null && batch == null && _sel.Length >= 2)
            {
                // Pressing Enter, cancelling, or any non-OK status counts as C, which treats the
                // whole selection as one cabinet. Only B, compared case-insensitively, hands the
                // full selection to RunBatchBoards. That path sets _batchRan and returns the batch
                // result, skipping everything below.
                PromptKeywordOptions pko = new PromptKeywordOptions(
                    "\n框选到 " + _sel.Length + " 个实体 —— 出【整柜】一套三视图（老行为），还是【每块】各一套 + 一板一图框？[C/B] <C>: ")
                {
                    AllowNone = true
                };
                pko.Keywords.Add("C"); pko.Keywords.Add("B"); pko.Keywords.Default = "C";
                PromptResult pr = ed.GetKeywords(pko);
                string act = pr.Status == PromptStatus.OK ? (pr.StringResult ?? "C") : "C";
                if (string.Equals(act, "B", System.StringComparison.OrdinalIgnoreCase))
                {
                    bool okb = RunBatchBoards(doc, ed, isoDir, round, _sel);
                    _batchRan = true;
                    return okb;
                }
                ed.WriteMessage("\n（按整柜处理：这 " + _sel.Length + " 块**合成一个整体**出一套三视图。 想要每块各一套 + 图框，下次跑本命令时按 B。）");
            }
            // Builds the union of the GeometricExtents of all selected entities. Objects that are
            // not entities, or whose extents throw, are skipped silently. hasExt stays false only
            // if none of them contributed a box.
            Extents3d ext = new Extents3d();
            bool hasExt = false;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in _sel)
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    try
                    {
                        if (!hasExt) { ext = e.GeometricExtents; hasExt = true; }
                        else ext.AddExtents(e.GeometricExtents);
                    }
                    catch { }
                }
                tr.Commit();
            }
            if (!hasExt) { ed.WriteMessage("\n所选对象没有有效几何范围。"); return false; }

            // The box centre is stored in _center for the helpers that position the views.
            Point3d center = new Point3d(
                (ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
                (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5,
                (ext.MinPoint.Z + ext.MaxPoint.Z) * 0.5);
            _center = center;
            double hx = (ext.MaxPoint.X - ext.MinPoint.X) * 0.5, hy = (ext.MaxPoint.Y - ext.MinPoint.Y) * 0.5, hz = (ext.MaxPoint.Z - ext.MinPoint.Z) * 0.5;
            // The view height is 2.5 times the half-diagonal of the box. For example, a 600×400×0
            // box gives hx=300, hy=200, hz=0 and a half-diagonal of about 360.6, so _viewH ≈
            // 901.4. It falls below 1e-9 only when every span is essentially zero.
            _viewH = Math.Sqrt(hx * hx + hy * hy + hz * hz) * 2.5;
            if (_viewH < 1e-9)
            {
                ed.WriteMessage("\n⚠ 所选实体算出来的视图高度为 0（包围盒退化成一个点）⇒ 无法摆视图。请确认框选的是有效闭合实体。");
                return false;
            }

            // Stops before any rendering or layout work if the settings enable no views at all.
            if (ViewsFlatSettings.EnabledNames(_cfg).Count == 0)
            {
                ed.WriteMessage("\n视图组合一个都没勾。请右键「出三视图」→ 设置… 至少勾一张图。");
                return false;
            }

            // 外包箱尺寸：X/Y/Z 三个方向的跨度
            Vector3d extentsDir = new Vector3d(
                ext.MaxPoint.X - ext.MinPoint.X,
                ext.MaxPoint.Y - ext.MinPoint.Y,
                ext.MaxPoint.Z - ext.MinPoint.Z);
            // Uses the largest half-span rather than the diagonal. For the same 600×400 box this
            // gives 300×2.5 = 750. The value serves as the six-face render margin, the layout
            // spacing input and the base for the default placement point.
            double minViewH = Math.Max(hx, Math.Max(hy, hz)) * 2.5;   // 视图半高

            List<CommandsViewsFlat.ViewTask> tasks;
            List<string> logsLocal;
            {
                Dictionary<Vector3d, List<ObjectId>> faceEnts; List<ObjectId> taggedBlocks; Dictionary<Vector3d, Point2d> faceCenters; Vector3d mainPick;
                // In batch mode there is no six-face render, so faceEnts, taggedBlocks and
                // faceCenters stay empty and every task later goes through ProcessView. The
                // progress line is printed only while batch.Out.Count is below batch.Total.
                if (batch != null)
                {
                    // 批量模式：主视图方向自动判定，只报判定结果
                    faceEnts = new Dictionary<Vector3d, List<ObjectId>>(); taggedBlocks = new List<ObjectId>(); faceCenters = new Dictionary<Vector3d, Point2d>();
                    string mdet;
                    Vector3d ap = ResolveAutoMainDir(db, extentsDir, out mdet);
                    mainPick = ap;
                    if (batch.Out.Count < batch.Total) ed.WriteMessage("\n【第 " + (batch.Out.Count + 1) + "/" + batch.Total + " 块】主视图自动：" + mdet);
                    _autoMainDet = mdet;
                }
                else
                {
                    Vector3d? mp;
                    // Outside batch mode the six faces are rendered for the user to pick the main
                    // view. A null result means no pick was made, so every rendered face entity
                    // and tagged block is erased before returning false.
                    mp = RenderSixAndPickMain(ed, db, /*margin=*/minViewH, /*extentsDir=*/extentsDir, out faceEnts, out taggedBlocks, out faceCenters);
                    if (mp == null) { EraseMany(faceEnts.SelectMany(kv => kv.Value).Concat(taggedBlocks).ToList()); return false; }
                    mainPick = mp.Value;
                    _autoMainDet = "";
                    ed.WriteMessage("\n主视图已选定（观察方向 ≈ {0:F2}, {1:F2}, {2:F2}）。", mainPick.X, mainPick.Y, mainPick.Z);
                }

                // 采集孔位（清单 + 几何实测），决定「只出有孔的面」
                _holeAxes = CollectHoleAxes();
                // With no holes collected, all six orthogonal faces remain candidates; otherwise
                // the message reports the counts used to filter views to faces that carry holes.
                if (_holeAxes.Count == 0)
                    ed.WriteMessage("\n  · 三路（清单/几何/孔块）都没采到孔 → 6 个正交面全出（退回老行为，绝不会少图）");
                else
                {
                    ed.WriteMessage("\n  · 采到 " + _holeAxes.Count + " 个孔 → 按「只出有孔的面」筛视图（" + _holeBoards +
                        " 块板：清单 " + _holeRawManifest + " 条 ＋ 几何实测 " + _holeRawGeometry + " 条" + (_holeDropped > 0 ? "，剔除对不上/旧坐标 " + _holeDropped + " 条" : "") + "）");
                    // Warns when the geometry count is at least 3 and the manifest holds less than
                    // a third of it. Manifest 2 against geometry 9 gives 6 < 9 and warns; manifest
                    // 3 against geometry 9 gives 9 < 9, so no warning.
                    if (_holeRawGeometry >= 3 && _holeRawManifest * 3 < _holeRawGeometry)
                        ed.WriteMessage("\n  ⚠ 孔清单（PELTAREN_3D_HOLES）只有 " + _holeRawManifest + " 条，而板上几何实测 " + _holeRawGeometry +
                            " 条 —— 这份清单**被旧版「批量打孔」整块覆盖过**（旧版只写本次框到的孔，把以前打的一起冲掉了）。本版已按几何补齐孔位，视图与标注不受影响；要写正清单，等下次跑一遍「批量打孔」即可。");
                }
                // Reports slot opening directions, because faces with slots are kept even when
                // they have no holes.
                if (_slotTotal > 0)
                    ed.WriteMessage("\n  · 采到 " + _slotTotal + " 条槽（" + _slotBoards + " 块板，PELTAREN_3D_SLOTS）→ 开口方向：" + DescribeSlotDirs() +
                        "；这些面即使没有孔也会出图，好让槽有地方标尺寸");

                // 布局：按第一角投影排布各视图
                double margin = batch != null ? batch.MarginK : 6.0;
                // PlanLayout gets the batch's MarginK in batch mode and 6.0 otherwise, and returns
                // its own log lines, which are echoed below.
                tasks = PlanLayout(mainPick, extentsDir, minViewH, margin, out logsLocal);
                foreach (string ln in logsLocal) ed.WriteMessage("\n  · " + ln);
                // 刷新时只出上次记录过的那些视图
                if (refresh != null && refresh.Old != null && refresh.Old.Views.Count > 0)
                {
                    // During a refresh the plan is narrowed to the view names recorded last time,
                    // matched ordinally; null or empty recorded names are ignored.
                    var oldNames = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var v in refresh.Old.Views) if (v != null && !string.IsNullOrEmpty(v.Name)) oldNames.Add(v.Name);
                    if (oldNames.Count > 0)
                    {
                        var sub = new List<CommandsViewsFlat.ViewTask>();
                        foreach (var t in tasks) if (oldNames.Contains(t.Name)) sub.Add(t);
                        // If no recorded name matches, the full current plan is kept. If only some
                        // match, tasks is replaced by the matching subset in plan order. If every
                        // task matches, tasks stays unchanged.
                        if (sub.Count == 0)
                        {
                            var sorted = new List<string>(oldNames); sorted.Sort(StringComparer.Ordinal);
                            ed.WriteMessage("\n[刷新] ⚠ 上次记录的视图名（" + string.Join("、", sorted.ToArray()) + "）与本次排布一个都对不上 ⇒ 退回「按当前勾选」出图。");
                        }
                        else if (sub.Count != tasks.Count)
                        {
                            var subNames = new List<string>();
                            foreach (var v in sub) subNames.Add(v.Name);
                            ed.WriteMessage("\n[刷新] 视图组合沿用上次：" + tasks.Count + " 张 → " + sub.Count + " 张（" + string.Join("、", subNames.ToArray()) + "）");
                            tasks = sub;
                        }
                    }
                }
                // _mainDir is taken from the first task, the same task that a refresh aligns to
                // the previous main-view centre. It is null when the plan is empty.
                _mainDir = tasks.Count > 0 ? (Vector3d?)tasks[0].Dir : (Vector3d?)null;
                // The plan can still be empty because of the settings; in that case the six-face
                // leftovers are erased before returning false.
                if (tasks.Count == 0)
                {
                    ed.WriteMessage("\n视图组合一个都没勾，请右键「出三视图」→ 设置… 至少勾一张图。");
                    EraseMany(faceEnts.SelectMany(kv => kv.Value).Concat(taggedBlocks).ToList());
                    return false;
                }
                // Batch groups are placed by PlaceTasksAtCursor. A fresh run, or a refresh without
                // recorded views, centres the group at (2×minViewH, 4.5×minViewH); for minViewH
                // 750 that is (1500, 3375). A refresh with recorded views aligns task 0 to the old
                // first view's offset.
                if (batch != null)
                    PlaceTasksAtCursor(ed, tasks, extentsDir, batch, round);
                else if (refresh == null || refresh.Old == null || refresh.Old.Views.Count == 0)
                    CenterTasksOn(tasks, extentsDir, new Point2d(minViewH * 2.0, minViewH * 4.5));
                else
                {
                    // 刷新对位：整组按上次主视图中心摆放
                    Point2d keep = new Point2d(refresh.Old.Views[0].OffX, refresh.Old.Views[0].OffY);
                    AlignTasksOnView(tasks, 0, keep);
                    ed.WriteMessage("\n[刷新] 整组按上次主视图中心 ({0:0.##}, {1:0.##}) 对位；若上次出图后又手工 MOVE 过线稿，本次会拉回该位置。",
                        keep.X, keep.Y);
                }

                string names = string.Join(" → ", tasks.Select(t => t.Name));
                ed.WriteMessage("\n第 " + round + " 组：按第一角投影排布 " + tasks.Count +
                    " 个视图（" + names + "）…");

                // Maps each task name to its line-work ids. If two tasks share a name, the later
                // one overwrites the earlier entry.
                Dictionary<string, List<ObjectId>> layerViews = new Dictionary<string, List<ObjectId>>(); // 各视图的线稿
                List<Peltaren.Services.ViewMarker.ViewSnap> snaps = new List<Peltaren.Services.ViewMarker.ViewSnap>();
                // A face already rendered in the task direction is reused: it is rotated only for
                // a non-zero angle, moved to the task centre, and its snapshot centre is the face
                // centre mapped into the task frame. Otherwise ProcessView generates the view, and
                // an empty result adds neither an entry nor a snapshot.
                foreach (var t in tasks)
                {
                    // 六面渲染里已有该方向的线稿 ⇒ 直接复用，只做旋转矫正并搬到目标位置
                    List<ObjectId> reused = FindFaceGroup(faceEnts, t.Dir);
                    if (reused != null && reused.Count > 0)
                    {
                        if (Math.Abs(t.RotateAngle) > 1e-9) RotateGroupInPlace(db, reused, t.RotateAngle);
                        MoveGroupToCenter(db, reused, t.Center);
                        layerViews[t.Name] = reused;
                        snaps.Add(NewViewSnap(t, reused, CenterInTaskFrame(t, FindFaceCenter(faceCenters, t.Dir))));
                        ed.WriteMessage("\n[{0}] 复用六渲线稿，已就位。", t.Name);
                    }
                    else
                    {
                        double offX, offY;
                        List<ObjectId> ids = ProcessView(t, out offX, out offY);
                        if (ids != null && ids.Count > 0)
                        {
                            layerViews[t.Name] = ids;
                            snaps.Add(NewViewSnap(t, ids, new Point2d(offX, offY)));
                        }
                    }
                }

                // 删掉本组没用上的六面线稿和临时块
                HashSet<Vector3d> usedDirs = new HashSet<Vector3d>(tasks.Select(t => t.Dir));
                // Face groups whose direction matches a task were moved into place and are kept.
                // All others are erased together with the temporary tagged blocks. Failures while
                // styling phantom layers are ignored.
                List<ObjectId> unused = new List<ObjectId>();
                foreach (var face in faceEnts)
                {
                    if (!usedDirs.Contains(face.Key)) unused.AddRange(face.Value);
                }
                EraseMany(unused.Concat(taggedBlocks).ToList());
                try { StylePhantomLayers(); } catch { }

                // 轴测图缩放
                List<ObjectId> isoIds = null;
                string isoName = null;
                // The first view whose name contains 轴测 is treated as the axonometric view; only
                // that one is scaled.
                foreach (var pair in layerViews)
                {
                    if (pair.Key.Contains("轴测") && pair.Value != null && pair.Value.Count > 0)
                    {
                        isoIds = pair.Value;
                        isoName = pair.Key;
                        break;
                    }
                }
                if (isoIds != null)
                {
                    double scale = 1.0;
                    List<ObjectId> refIds = null;
                    string refName = null;
                    foreach (var pair in layerViews)
                    {
                        // The reference is the first non-axonometric view whose name contains
                        // neither 俯视 nor 仰视, so the axonometric view's width is compared with a
                        // side-type view.
                        if (!pair.Key.Contains("轴测") && !pair.Key.Contains("俯视") && !pair.Key.Contains("仰视") && pair.Value != null && pair.Value.Count > 0)
                        {
                            refIds = pair.Value;
                            refName = pair.Key;
                            break;
                        }
                    }
                    // Auto scale is refW / isoW, so a reference 800 wide against an axonometric
                    // view 1000 wide gives 0.8. If either width is 1e-6 or less, the scale stays
                    // 1.0.
                    if (_cfg.IsoAutoScale)
                    {
                        if (refIds != null)
                        {
                            double refW = GroupWidth(refIds);
                            double isoW = GroupWidth(isoIds);
                            if (isoW > 1e-6 && refW > 1e-6) scale = refW / isoW;
                            ed.WriteMessage("\n[轴测] 自动适配按 [{0}] 宽度缩放，比例 x{1:0.###}。", refName ?? "参考图", scale);
                            if (Math.Abs(scale - 1.0) < 0.05)
                                ed.WriteMessage("\n⚠\uFE0F 自动适配比例接近 1.0（差异 < 5%），视觉上看不出缩放效果。若要明显缩放轴测，请切到「手动系数」并设一个系数（推荐 0.6~0.8）。");
                        }
                        else
                        {
                            ed.WriteMessage("\n[轴测] 自动适配无正交侧视图可参照（本组没勾前/后/左/右），保持原尺寸。 建议手动指定系数。");
                        }
                    }
                    else
                    {
                        scale = _cfg.IsoManualScale;
                        ed.WriteMessage("\n[轴测] 手动系数 x{0:0.###}（来自设置面板「轴测缩放」）。", scale);
                    }
                    // Scaling is skipped when the factor is effectively 1. The factor is still
                    // stored on the matching snapshot so the view marks record it.
                    if (Math.Abs(scale - 1.0) > 1e-6)
                    {
                        ScaleGroupAroundCenter(isoIds, scale);
                        ed.WriteMessage("\n[轴测 {0}] 已按比例缩放 x{1:0.###}", isoName, scale);
                    }
                    foreach (var snap in snaps)
                    {
                        if (snap.Name == isoName)
                        {
                            snap.Scale = scale;
                            break;
                        }
                    }
                }

                // Collects all line work for this group. If nothing was produced, the method
                // returns false; the unused six-face entities have already been erased by then.
                List<ObjectId> allIds = new List<ObjectId>();
                foreach (var pair in layerViews) allIds.AddRange(pair.Value);
                if (allIds.Count == 0)
                {
                    ed.WriteMessage("\n本组没有生成任何线稿。");
                    return false;
                }

                Vector2d offset;
                // The offset passed to WriteViewMarks is zero in batch mode, where ids are
                // collected for a later combined drag. In a fresh run it is the displacement
                // returned by DragGroupToTarget. In a refresh it is zero because the group was
                // aligned in place.
                if (batch != null)
                {
                    offset = new Vector2d(0.0, 0.0);
                    batch.AllProfileIds.AddRange(allIds);
                }
                else if (refresh == null)
                {
                    offset = DragGroupToTarget(allIds);
                }
                else
                {
                    // 刷新：清理上一组带短键的旧线稿
                    offset = new Vector2d(0.0, 0.0);
                    int erased = 0;
                    int failed = 0;
                    try
                    {
                        // Erases the previous group's tagged blocks. Null or already erased
                        // objects are skipped, and any per-object failure is counted without
                        // aborting. An error in the transaction as a whole is reported and the
                        // refresh carries on.
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            foreach (ObjectId oid in refresh.OldTaggedBlocks)
                            {
                                try
                                {
                                    Entity ent = tr.GetObject(oid, OpenMode.ForWrite, false) as Entity;
                                    if (ent == null || ent.IsErased) continue;
                                    ent.Erase();
                                    erased++;
                                }
                                catch { failed++; }
                            }
                            tr.Commit();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ed.WriteMessage("\n（清理上一组线稿时出错：" + ex.Message + "）");
                    }
                    ed.WriteMessage("\n[刷新] 上一组线稿已清理 " + erased + " 个块" + (failed > 0 ? "（" + failed + " 个删不掉）" : "") +
                        "（按短键 G" + refresh.Group + "| 收的；★ 被你**炸开**过的线稿没有短键 ⇒ 清不掉，要手工删）");
                    // The extra warning appears only when the refresh record contained no tagged
                    // blocks at all.
                    if (erased == 0 && refresh.OldTaggedBlocks.Count == 0)
                        ed.WriteMessage("\n  ⚠ 一个带短键的旧线稿都没找到 —— 旧图可能已炸开/已删，请核一下图上有没有残留的上一组视图。");
                }

                if (batch != null)
                {
                    // In batch mode the group is recorded with the first selected id as its board.
                    // View marks, dimensions and frames are left for the caller to write after the
                    // whole batch has been placed.
                    batch.Out.Add(new CommandsViewsFlat.BoardOut
                    {
                        Group = round,
                        BoardId = _sel.Length != 0 ? _sel[0] : ObjectId.Null,
                        Views = snaps,
                        ProfileIds = new List<ObjectId>(allIds),
                        MainDir = _mainDir,
                        AutoDet = _autoMainDet
                    });
                    ed.WriteMessage("\n  · 第 " + round + " 组线稿已就位（" + allIds.Count + " 个块），等整批拖放后再写视图标记 / 标注 / 图框。");
                    return true;
                }

                // A refresh clears the old dimensions before WriteViewMarks writes marks for the
                // new snapshots, shifted by the drag offset.
                if (refresh != null) ClearOldDimsForRefresh(ed, db, refresh);
                WriteViewMarks(ed, db, round, snaps, offset, false, null);
                ed.WriteMessage("\n✅ 第 " + round + " 组已摆放到模型空间 XY 平面（按 VISIBLE/PHANTOM 分图层）。");
                ed.WriteMessage("\n提示：原 3D 实体未删除；线稿可用 MOVE 微调。");
                return true;
            }
        }

        /// <summary>
        /// Returns silently when there is no active document or when ExpiryGuard denies the run.
        /// </summary>
        [CommandMethod("LORVITOR_3VIEWS_MARK", CommandFlags.Modal)]
        public void ShowMarks()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            if (!Peltaren.Services.ExpiryGuard.Allow()) return;
            ShowMarksCore(doc);
        }

        /// <summary>打印视图标记的主体（授权检查之后）。</summary>
        public void ShowMarksCore(Document doc)
        {

            Editor ed = doc.Editor;
            Database db = doc.Database;

            // 把键盘焦点切到 DWG 视图区
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

            // Any exception from reading the markers is reported to the command line instead of
            // propagating out of the command.
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    ed.WriteMessage("\n" + ViewMarker.Describe(db, tr));
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n读取视图标记失败：" + ex.Message);
            }
        }

    }
}
