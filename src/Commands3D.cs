/*
 * Lays out copies of numbered Solid3d panels in a single row beside the model. Each distinct code
 * gets one copy, with a text label under it. SpreadPanels checks for an active document and the
 * ExpiryGuard gate, then hands off to SpreadPanelsCore. That method picks or auto-collects solids,
 * reads codes with ReadPanelLabelCode, counts each code across model space, and keeps the first
 * panel per code in numeric order. It then erases the previous run's output, aligns and places
 * clones, flips any copy whose hole face points down, and draws labels sized so that neighbours do
 * not collide. The new entities go on SPREAD_LAYER or SPREAD_TXT_LAYER, which is how reruns find
 * old output and how source scans skip copies.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Peltaren
{
    // 3D 组命令：PELTAREN_3D_SPREAD（板件平铺）。
    //   · 仅复制，绝不改动原模型；副本用 Clone 出新 Solid3d；
    //   · 按编号里的数字升序沿 X 排成一排；
    //   · 副本落图层 PELTAREN_SPREAD（原模型留原层、不变）；
    //   · 同编号多块 → 合并成一块铺开（数量标在板下）。
    public partial class Commands3D
    {
        // ─────────────────────────────────────────────────────────
        // 板件平铺：
        //   · 用『板件定义』已写入的「编号」标签（按编号分类）；
        //   · 仅复制，绝不改动原模型；副本用 Clone 出新 Solid3d；
        //   · 副本沿 X 排成一排（编号升序）；
        //   · 打孔面朝 +Z，必要时绕 Y 翻转；
        //   · 副本落图层 PELTAREN_SPREAD（原模型留原层、不变）。
        //   · 同编号多块 → 合并成一块铺开。
        // ─────────────────────────────────────────────────────────
        [CommandMethod("PELTAREN_3D_SPREAD")]
        public void SpreadPanels()
        {
            // Without an active document the command ends silently; ExpiryGuard.Allow() returning
            // false also ends it before any prompt or drawing change.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!Services.ExpiryGuard.Allow()) return;
            SpreadPanelsCore(doc);
        }

        /// <summary>板件平铺的主体（授权检查之后）。</summary>
        public void SpreadPanelsCore(Document doc)
        {
            var db = doc.Database;
            var ed = doc.Editor;

            // Appends one timestamped line with the running assembly's path to peltaren_debug.txt
            // in the temp folder; any IO error is swallowed so logging cannot stop the command.
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peltaren_debug.txt"),
                "\n[PELTAREN_3D_SPREAD] called @ " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                " LOADED_DLL=" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\n"); } catch { }

            ed.WriteMessage("\n[板件平铺] 开始。");

            // ── 选块（可跳过）。跳过时直接收集全图已编号板件 ──
            var solidFilter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") });
            // A non-null list limits which panels are laid out, but quantities are still counted
            // over the whole model space below.
            List<ObjectId> targetIds = null; // null = 自动收集全图已编号板件
            try
            {
                ed.WriteMessage("\n框选需要平铺的板件（直接回车则自动收集全图已编号板件；Esc 取消）: ");
                var selRes = ed.GetSelection(solidFilter);
                // Only an OK result with at least one object uses the selection; Cancel (Esc) ends
                // the command, and every other status, such as Enter with nothing picked, falls
                // through to auto-collection.
                if (selRes.Status == PromptStatus.OK && selRes.Value.Count > 0)
                    targetIds = selRes.Value.GetObjectIds().ToList();
                else if (selRes.Status == PromptStatus.Cancel)
                {
                    ed.WriteMessage("\n已取消。");
                    return;
                }
                // 其它情况（无选择直接回车）→ 全图自动收集
            }
            catch (System.Exception selEx)
            {
                // A prompt failure is reported and then handled exactly like an empty selection.
                ed.WriteMessage("\n选择出错: " + selEx.Message + "（改用自动收集）");
                // 不 return，用全图自动收集
            }

            // ── 读编号 + 按编号分类 ──
            var panels = new List<(ObjectId id, string sortKey, string roleName, double maj, double min)>();
            // Codes compare case-insensitively, so "a1" and "A1" count as one code; the dedup set
            // below uses the same comparer so counts and merging agree.
            var codeCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int noCode = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // 全图各编号板数
                foreach (ObjectId id in ms)
                {
                    try
                    {
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        // Copies from an earlier run sit on SPREAD_LAYER and carry the same codes,
                        // so they are excluded here; counting them would inflate quantities on
                        // every rerun.
                        if (ent is not Solid3d || ent.Layer == SPREAD_LAYER) continue;
                        var c = ReadPanelLabelCode(ent); if (string.IsNullOrEmpty(c)) continue;
                        // The count covers every coded solid in model space regardless of
                        // selection, so a selected panel's label quantity is the drawing-wide
                        // count of its code.
                        if (codeCount.TryGetValue(c, out int n)) codeCount[c] = n + 1; else codeCount[c] = 1;
                    } catch { }
                }
                // 待平铺集合：框选选中的块 或 全图自动收集（只要有编号就收）
                IEnumerable<ObjectId> iter = targetIds ?? ms.Cast<ObjectId>().ToList();
                // When nothing was selected, the model-space ids were copied into a list first,
                // and that list is what gets walked here.
                foreach (ObjectId id in iter)
                {
                    try
                    {
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent is not Solid3d || ent.Layer == SPREAD_LAYER) continue; // 不收平铺层自身
                        string code = ReadPanelLabelCode(ent);
                        // noCode counts only coded-layer-eligible solids lacking a code;
                        // non-solids and spread-layer solids are skipped without being counted.
                        if (string.IsNullOrEmpty(code)) { noCode++; continue; }
                        string rn = ReadPanelRoleName(ent);
                        // SortKeyFrom yields a major and a minor number from the code; ordering by
                        // major then minor later becomes the left-to-right X order of the row.
                        SortKeyFrom(code, out double maj, out double mn); // 编号里的数字作排序键
                        panels.Add((id, code, rn, maj, mn));
                    }
                    catch { }
                }
                // Commit only closes the read; nothing was modified in this transaction.
                tr.Commit();
            }

            if (panels.Count == 0)
            {
                ed.WriteMessage("\n没有找到已编号板件，请先用『板件定义』编号后再平铺。");
                return;
            }

            // 同编号多块 → 只保留一块去铺开，数量标在板下
            int foundTotal = panels.Count;
            var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var uniqueList = new List<(ObjectId id, string code, string roleName, int qty)>();
            // Sorting first means the panel kept for each code is the first in (maj, min) order,
            // and OrderBy is stable so ties keep scan order. Example: four collected panels, three
            // coded A2 and one A1, give two entries and mergedCount = 4 − 2 = 2.
            foreach (var p in panels.OrderBy(x => x.maj).ThenBy(x => x.min))
            {
                if (processed.Add(p.sortKey))
                    uniqueList.Add((p.id, p.sortKey, p.roleName, codeCount.TryGetValue(p.sortKey, out int qq) ? qq : 1));
            }
            int mergedCount = foundTotal - uniqueList.Count;
            // Counts kept panels with an empty role name; it only drives the closing hint.
            int namelessCount = uniqueList.Count(p => string.IsNullOrEmpty(p.roleName));
            ed.WriteMessage($"\n共找到 {foundTotal} 块已编号板件 → 按编号合并为 {uniqueList.Count} 块铺开" +
                (mergedCount > 0 ? $"（同号重复件 {mergedCount} 块已合并，数量标在板下）" : "") + "。");

            // ── 清理上一轮平铺副本（再跑一次只更新平铺层，不重复叠层）──
            int erased = 0;
            {
                // Both output layers are cleared in one locked transaction before any copy is
                // made, so a rerun replaces the row instead of stacking a second one.
                using (doc.LockDocument())
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // EraseLayerEntities returns how many entities it erased, which is summed
                        // for the message below.
                        erased += EraseLayerEntities(db, tr, SPREAD_LAYER);
                        erased += EraseLayerEntities(db, tr, SPREAD_TXT_LAYER);
                        tr.Commit();
                    }
                }
            }
            if (erased > 0) ed.WriteMessage($"\n已清理上一轮平铺结果 {erased} 个图元（副本层 + 标签层），避免重复叠层。");

            // ── 几何分析（原模型只读，不动它） ──
            var organized = new List<(ObjectId id, Vector3d dirX, Vector3d dirY, double width, string code, string roleName, int qty)>();
            int fail = 0;
            foreach (var p in uniqueList)
            {
                try
                {
                    // ComputePanelOrientation supplies an in-plane direction that will map to
                    // world X, a direction that will map to world Z, and the width used for
                    // spacing along X.
                    var (dirX, dirY, width) = ComputePanelOrientation(db, p.id);
                    organized.Add((p.id, dirX, dirY, width, p.code, p.roleName, p.qty));
                }
                catch (System.Exception ex)
                {
                    // A panel whose analysis throws is left out of the row and counted in fail;
                    // the others continue.
                    fail++;
                    ed.WriteMessage($"\n⚠ 板件 {p.id.Handle} 几何分析失败: {ex.Message}");
                }
            }
            if (organized.Count == 0) { ed.WriteMessage("\n所有板件几何分析失败，平铺中止。"); return; }

            // ── 原模型包围盒上缘 → 副本起铺 X ──
            double origMaxX = double.MinValue, origMinY = double.MaxValue, origMaxY = double.MinValue, origMinZ = double.MaxValue, origMaxZ = double.MinValue;
            // The bounds come only from panels that survived dedup and analysis, not from every
            // coded solid.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var o in organized)
                {
                    var e = ((Solid3d)tr.GetObject(o.id, OpenMode.ForRead)).GeometricExtents;
                    origMaxX = Math.Max(origMaxX, e.MaxPoint.X);
                    origMinY = Math.Min(origMinY, e.MinPoint.Y);
                    origMaxY = Math.Max(origMaxY, e.MaxPoint.Y);
                    origMinZ = Math.Min(origMinZ, e.MinPoint.Z);
                    origMaxZ = Math.Max(origMaxZ, e.MaxPoint.Z);
                }
                tr.Commit();
            }
            // Example: if those panels reach X = 5000, the first copy's left edge starts at X =
            // 6000, and all copies are centred on the model's Y and Z mid-lines.
            double startX = origMaxX + 1000.0;                       // 与原模型留 1m 间隔
            double centerY = (origMinY + origMaxY) / 2.0;            // 副本铺开中心沿用原模型的 Y
            double centerZ = (origMinZ + origMaxZ) / 2.0;            // 副本铺开中心沿用原模型的 Z
            ed.WriteMessage($"\n自动定位：原模型 X ≤ {origMaxX:0.##}，副本从 X = {startX:0.##} 起（原模型保持不动）。");

            // ── 生成 + 摆放 ──
            int placed = 0, labelFail = 0;
            // labelH stays 0 unless labels get sized, and the closing message mentions a text
            // height only when it is positive.
            double labelH = 0.0;
            var labelBoxes = new List<(double cx, double minY, double minZ, double sx, double sy, double sz, string code, (string rn, int qty) extra)>();
            {
                using (doc.LockDocument())
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                        // The copy's layer is changed only when layerId is not null; otherwise the
                        // copy keeps the original's layer.
                        var layerId = EnsurePlainLayer(db, tr, SPREAD_LAYER);
                        EnsurePlainLayer(db, tr, SPREAD_TXT_LAYER);
                        // 中文文字样式；找不到可用字体时为空
                        ObjectId labelStyle = ObjectId.Null;
                        // Style creation errors are swallowed; a null style here only triggers the
                        // warning.
                        try { labelStyle = CommandsAutoHole.CreateCnStyle(db, tr); } catch { }
                        if (labelStyle == ObjectId.Null)
                            ed.WriteMessage("\n⚠ 未找到可用中文字体（宋体 / 黑体 / 微软雅黑），板下标签将不显示 —— 请检查系统字体。");

                        // xPos is always the centre X of the current copy, so the first centre
                        // sits half its width past startX.
                        double xPos = startX + organized[0].width / 2.0;
                        for (int idx = 0; idx < organized.Count; idx++)
                        {
                            var org = organized[idx];
                            var orig = (Solid3d)tr.GetObject(org.id, OpenMode.ForRead);
                            // The clone is a new object that must be appended to model space and
                            // registered with the transaction, as the next two lines do.
                            var copy = (Solid3d)((RXObject)orig).Clone(); // Clone 出新独立图元
                            if (!layerId.IsNull) copy.Layer = SPREAD_LAYER;
                            ms.AppendEntity(copy);
                            tr.AddNewlyCreatedDBObject(copy, true);

                            // 元数据随副本写回
                            try
                            {
                                // Metadata found on the original is merged onto the copy after its
                                // reg app is ensured; any failure leaves the copy without metadata
                                // but keeps it in the row.
                                var om = Peltaren.Services.ModelMeta.ReadMeta(orig);
                                if (om.HasValue)
                                {
                                    Peltaren.Services.ModelMeta.EnsureRegApp(db, tr);
                                    Peltaren.Services.ModelMeta.MergeWriteMeta(copy, om.Value);
                                }
                            }
                            catch { }

                            // The centre of the copy's box, taken before moving, is the source
                            // origin of the alignment.
                            var ext = copy.GeometricExtents;
                            var faceCenter = new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2.0,
                                                         (ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0,
                                                         (ext.MinPoint.Z + ext.MaxPoint.Z) / 2.0);
                            // dirZ = dirY × dirX, so (dirX, dirZ, dirY) is a right-handed frame
                            // when the two inputs are orthogonal unit vectors.
                            Vector3d dirZ = org.dirY.CrossProduct(org.dirX);
                            // AlignCoordinateSystem maps dirX to +X, dirZ to +Y and dirY to +Z,
                            // and carries faceCenter onto (xPos, centerY, centerZ).
                            Matrix3d mat = Matrix3d.AlignCoordinateSystem(
                                faceCenter, org.dirX, dirZ, org.dirY,
                                new Point3d(xPos, centerY, centerZ),
                                Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
                            copy.TransformBy(mat);
                            // Hole and slot manifests get the same matrix so they stay in step
                            // with the moved solid.
                            MoveHoleManifestWith(copy, mat);
                            MoveSlotManifestWith(copy, mat);

                            // 朝向自修：打孔面必须朝 +Z，否则绕 Y 翻转
                            try
                            {
                                // The Brep is disposed by the using block; any failure inside it
                                // leaves the copy in its aligned orientation without a flip check.
                                using (var brep = new Brep(copy))
                                {
                                    var facesInfo = new List<(Autodesk.AutoCAD.BoundaryRepresentation.Face f, double area, double avgZ)>();
                                    foreach (Autodesk.AutoCAD.BoundaryRepresentation.Face f in brep.Faces)
                                    {
                                        try
                                        {
                                            var nrm = BrepFaceNormal(f);
                                            // Faces whose normal comes back near zero are ignored.
                                            if (nrm.Length < 1e-6) continue;
                                            double area = 0.0, sumZ = 0.0; int zc = 0;
                                            foreach (BoundaryLoop loop in f.Loops)
                                            {
                                                // Each face is ranked by the largest LoopLength
                                                // value among its loops; avgZ averages both end
                                                // vertices of every edge, so shared vertices are
                                                // counted more than once.
                                                double loopArea = LoopLength(loop);
                                                if (loopArea > area) area = loopArea;
                                                foreach (var edge in loop.Edges) { sumZ += edge.Vertex1.Point.Z; sumZ += edge.Vertex2.Point.Z; zc += 2; }
                                            }
                                            facesInfo.Add((f, area, zc > 0 ? sumZ / zc : 0.0));
                                        }
                                        catch { }
                                    }
                                    // The two top-ranked faces are treated as the panel's broad
                                    // faces, and the one with the higher average Z is taken as the
                                    // current top.
                                    var ranked = facesInfo.OrderByDescending(fi => fi.area).ToList();
                                    if (ranked.Count >= 2)
                                    {
                                        var upFace = (ranked[0].avgZ >= ranked[1].avgZ) ? ranked[0] : ranked[1];
                                        var downFace = (ranked[0].avgZ >= ranked[1].avgZ) ? ranked[1] : ranked[0];
                                        // 打孔面判定：先比孔数，相同再比第二项；两面都无孔时比第三项
                                        var uF = FaceFeatures(upFace.f, Vector3d.ZAxis); var dF = FaceFeatures(downFace.f, Vector3d.ZAxis);
                                        // When either face has holes, the face with more holes
                                        // should be up; on a tie the one with the larger displayed
                                        // value wins. When neither has holes, the face with the
                                        // larger OuterPerim wins. The 1e-6 margin stops flips on
                                        // near-equal values.
                                        bool shouldFlip = (uF.HoleCount + dF.HoleCount) > 0
                                            ? (dF.HoleCount > uF.HoleCount || (dF.HoleCount == uF.HoleCount && dF.HoleDiameterSum > uF.HoleDiameterSum + 1e-6))
                                            : (dF.OuterPerim > uF.OuterPerim + 1e-6);
                                        // Writes the comparison values and the flip decision for
                                        // this panel to the same debug file, ignoring IO errors.
                                        try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peltaren_debug.txt"), $"[FLIP] upZ={upFace.avgZ:0.0} upR={uF.HoleCount} upRA={uF.HoleDiameterSum:0.0} upS={uF.OuterPerim:0.0} | downZ={downFace.avgZ:0.0} downR={dF.HoleCount} downRA={dF.HoleDiameterSum:0.0} downS={dF.OuterPerim:0.0} flip={shouldFlip}\n"); } catch { }
                                        if (shouldFlip)
                                        {
                                            // A half turn about world Y through the placement
                                            // point swaps the top and bottom faces; X is reversed
                                            // too, but the copy stays in its slot.
                                            Matrix3d flipMat = Matrix3d.Rotation(Math.PI, Vector3d.YAxis, new Point3d(xPos, centerY, centerZ));
                                            copy.TransformBy(flipMat);
                                            MoveHoleManifestWith(copy, flipMat);
                                            MoveSlotManifestWith(copy, flipMat);
                                        }
                                    }
                                }
                            }
                            catch { }

                            // placed counts every appended copy, whether or not the flip check
                            // succeeded.
                            placed++;

                            // 编号标签数据暂存（事务外统一画）
                            try
                            {
                                // Label data is captured after any flip: box centre X, minimum Y,
                                // top Z and the three box sizes.
                                var bd = copy.GeometricExtents;
                                labelBoxes.Add(((bd.MinPoint.X + bd.MaxPoint.X) / 2.0, bd.MinPoint.Y, bd.MaxPoint.Z,
                                                bd.MaxPoint.X - bd.MinPoint.X, bd.MaxPoint.Y - bd.MinPoint.Y, bd.MaxPoint.Z - bd.MinPoint.Z,
                                                org.code, (org.roleName, org.qty)));
                            }
                            catch (System.Exception exL) { labelFail++; ed.WriteMessage($"\n⚠ 板件 {org.code} 的标签未画出：{exL.Message}"); }

                            // Example: widths 600 then 400 move the next centre by 300 + SpreadGap
                            // + 200, so adjacent copies are SpreadGap apart when widths match
                            // their X extents.
                            if (idx < organized.Count - 1)
                                xPos += org.width / 2.0 + SpreadGap + organized[idx + 1].width / 2.0;
                        }
                        tr.Commit();
                    }
                }

                // ── 板下编号标签（图层 PELTAREN_SPREAD_TXT）：格式 「编号 名称 长×宽×厚 ×数量」 ──
                if (labelBoxes.Count > 0)
                {
                    // 字高：全体板短边最小值 × 8%，钳在 [18,50]；
                    // 再按相邻标签长度与板间距收紧，最低不小于 12
                    double LabelHeight;
                    try
                    {
                        // Base height is the smallest short side (min of sx, sy) over all boxes
                        // times LabelHeightK, clamped to [LabelMinH, LabelMaxH]; the catch falls
                        // back to LabelMinH.
                        LabelHeight = Math.Min(LabelMaxH,
                            Math.Max(LabelMinH,
                                labelBoxes.Min(lb => Math.Min(lb.sx, lb.sy)) * LabelHeightK));
                    }
                    catch { LabelHeight = LabelMinH; }
                    labelH = LabelHeight;
                    for (int i = 0; i + 1 < labelBoxes.Count; i++)
                    {
                        double gap = labelBoxes[i + 1].cx - labelBoxes[i].cx;
                        // Pairs whose centres do not increase give no limit.
                        if (gap <= 1e-6) continue;
                        // SpreadLabelRunK turns each label's contents into a run factor;
                        // 2·gap/(wa+wb) is the largest h with h·wa/2 + h·wb/2 ≤ gap. Example: gap
                        // 400, wa 10, wb 10 gives h ≤ 40.
                        double wa = SpreadLabelRunK(labelBoxes[i].sx, labelBoxes[i].sy, labelBoxes[i].sz, labelBoxes[i].code,
                                                    labelBoxes[i].extra.rn, labelBoxes[i].extra.qty);
                        double wb = SpreadLabelRunK(labelBoxes[i + 1].sx, labelBoxes[i + 1].sy, labelBoxes[i + 1].sz, labelBoxes[i + 1].code,
                                                    labelBoxes[i + 1].extra.rn, labelBoxes[i + 1].extra.qty);
                        if (wa + wb <= 1e-9) continue;
                        // 相邻两标签各半长之和 ≤ 中心距
                        labelH = Math.Min(labelH, 2.0 * gap / (wa + wb));
                    }
                    // The shared height never exceeds the base height, and a pair limit below
                    // LabelHardMinH is raised to LabelHardMinH.
                    labelH = Math.Max(LabelHardMinH, Math.Min(LabelHeight, labelH));
                    if (labelH < LabelHeight - 1e-6)
                        ed.WriteMessage($"\n提示：标签偏长，为避免与邻板标签相撞，板下标签统一缩小到字高 {labelH:0.#}mm。");

                    // Labels are drawn in a separate locked transaction opened after the placement
                    // transaction has committed.
                    using (doc.LockDocument())
                    {
                        using (var trL = db.TransactionManager.StartTransaction())
                        {
                            var msL = (BlockTableRecord)trL.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                            var txtLayerId = EnsurePlainLayer(db, trL, SPREAD_TXT_LAYER);
                            ObjectId sid = ObjectId.Null;
                            try { sid = CommandsAutoHole.CreateCnStyle(db, trL); } catch { }
                            // Labels are drawn only when both the style and the text layer exist;
                            // otherwise none are drawn and labelFail is not incremented.
                            if (sid != ObjectId.Null && !txtLayerId.IsNull)
                            {
                                foreach (var (cx, my, mz, sx, sy, sz, code, extra) in labelBoxes)
                                {
                                    // Every label uses the one shared labelH; a failing label is
                                    // counted and reported while the rest continue.
                                    try { PlaceSpreadLabel(db, trL, msL, txtLayerId, sid, cx, my, mz, sx, sy, sz, code, extra.rn, extra.qty, labelH); }
                                    catch (System.Exception exL) { labelFail++; ed.WriteMessage($"\n⚠ 板件 {code} 的标签未画出：{exL.Message}"); }
                                }
                            }
                            trL.Commit();
                        }
                    }
                }

                // Regen refreshes the display; its errors are ignored.
                try { ed.Regen(); } catch { }
            }

            // Each note is empty unless its count is nonzero, so the summary lists only what
            // happened.
            string skipNote = noCode > 0 ? $"（跳过 {noCode} 块未编号）" : "";
            string failNote = fail > 0 ? $"，失败 {fail} 块" : "";
            string labelNote = labelFail > 0 ? $"，标签未画出 {labelFail} 块" : "";
            string mergeNote = mergedCount > 0 ? $"，同号重复件 {mergedCount} 块已合并" : "";
            string labelSizeNote = labelH > 0 ? $"、标签字高 {labelH:0.#}" : "";
            ed.WriteMessage($"\n✅ 平铺完成：已复制并排开 {placed} 块板件{failNote}{labelNote}{skipNote}{mergeNote}" +
                $"（原模型未改动；副本在图层 {SPREAD_LAYER}，打孔面朝 +Z、长边朝 +X、间距 {SpreadGap:0}；" +
                $"板下标签在图层 {SPREAD_TXT_LAYER}{labelSizeNote}，格式「编号 名称 长×宽×厚 ×数量」）。");
            // Suggests filling in role names when any kept panel had none.
            if (namelessCount > 0)
                ed.WriteMessage($"\n提示：有 {namelessCount} 块板没填工艺名（名称），标签里只显示编号与规格 —— 建议先用『板件定义』把名称补上。");
        }
    }
}
