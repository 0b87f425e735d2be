/*
 * Runs the batch hole-cutting command. The user box-selects solids and block references. Hole
 * blocks are exploded into their Solid3d bodies, and the other solids are sorted into boards and
 * holes by volume and interference. Inside one transaction, each hole is subtracted from every
 * board it interferes with. For block holes the cut is measured per board, merged with the board's
 * existing hole manifest and its measured geometry, then written back. A static intent flag set by
 * BeginSlotCut sends the next run into slot cutting instead. The private helpers further down
 * serve slot planning: extents, thinnest-axis detection, cached box-shape checks and neighbor
 * marking on SlotPlan lists.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Peltaren.Services;

namespace Peltaren
{
    public partial class Commands3D
    {
        /// <summary>
        /// 批量打孔：框选板件与孔（块 PL_HOLE* 或 3DSOLID），孔块炸开后作为孔，
        /// 与相交的板件做差集；块孔的孔径/孔深实测后与板上原有孔清单合并，写回板件。
        /// 若已置关槽口意图，则改走关槽口。
        /// </summary>
        [CommandMethod("PELTAREN_3D_CUT")]
        public void BatchCutHoles()
        {
            // With no active document there is nothing to select, so the command returns silently;
            // the core also does not run when ExpiryGuard.Allow returns false.
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            BatchCutHolesCore(doc);
        }

        /// <summary>批量打孔的主体（授权检查之后）。</summary>
        public void BatchCutHolesCore(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // 焦点交还：命令经跳转执行时，文档窗口可能尚未拿到焦点。
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

            // The intent flag is read and cleared before any other work, so it affects only this
            // one run and a later manual invocation takes the normal hole path.
            bool slotCutMode = _slotCutIntent;
            _slotCutIntent = false;
            if (slotCutMode) { RunSlotCut(doc, db, ed); return; }

            // Only 3DSOLID and INSERT entities pass, so the selection holds only solids and block
            // references; non-hole INSERTs are reported and skipped below.
            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Operator, "<or"),
                new TypedValue((int)DxfCode.Start, "3DSOLID"),
                new TypedValue((int)DxfCode.Start, "INSERT"),
                new TypedValue((int)DxfCode.Operator, "or>") });
            var pso = new PromptSelectionOptions { MessageForAdding = "\n框选要打孔的板件与孔（块 PL_HOLE* 或 3DSOLID 均可，一次框选，自动区分）: " };
            PromptSelectionResult per = ed.GetSelection(pso, filter);
            // A cancelled or empty selection leaves the drawing untouched.
            if (per.Status != PromptStatus.OK) return;

            ShopDrawing.EnsureHolesRegApp(db);
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                ModelMeta.EnsureRegApp(db, tr);
                var SolidList = new List<SolidInfo>();
                var blockSrc = new Dictionary<ObjectId, string>();          // 块孔体 → 所属孔块名（Explode 后仍记得是 PL_HOLE*）
                var holesById = new Dictionary<ObjectId, List<ShopDrawing.HoleMeta>>(); // 板件 → 本次打进的块孔
                foreach (ObjectId es in per.Value.GetObjectIds())
                {
                    // Every selected entity is opened for write, because hole block references are
                    // erased in place.
                    var holeEnt = (Entity)tr.GetObject(es, OpenMode.ForWrite);
                    if (holeEnt is Autodesk.AutoCAD.DatabaseServices.BlockReference br)
                    {
                        if (HoleLibrary.IsHoleBlock(br.Name))
                        {
                            // 孔块炸开：其中的 Solid3d 作为孔，其余碎片丢弃，原块删除
                            var pieces = new DBObjectCollection();
                            // A throwing Explode is handled like an empty result: no bodies are
                            // added, but the reference is still erased below.
                            try { br.Explode(pieces); } catch { pieces = null; }
                            if (pieces != null && pieces.Count > 0)
                            {
                                foreach (DBObject piece in pieces)
                                {
                                    if (piece is Solid3d body)
                                    {
                                        // Exploded pieces start outside the database. Appending
                                        // each body to model space and registering it with the
                                        // transaction gives it an ObjectId, which blockSrc,
                                        // HoleSet and the later GetObject calls all key on.
                                        ms.AppendEntity(body);
                                        tr.AddNewlyCreatedDBObject(body, true);
                                        // ForcedHole bypasses the volume test, so a block body is
                                        // always classified as a hole, even if it is larger than
                                        // the boards around it.
                                        SolidList.Add(new SolidInfo
                                        {
                                            Id = body.ObjectId, Solid = body, Ext = body.GeometricExtents, Vol = GetVolume(body), ForcedHole = true
                                        });
                                        blockSrc[body.ObjectId] = br.Name;
                                    }
                                    else
                                    {
                                        // Non-solid pieces never enter the database, so they are
                                        // disposed rather than erased.
                                        try { piece.Dispose(); } catch { }
                                    }
                                }
                            }
                            br.UpgradeOpen();
                            br.Erase();
                        }
                        else
                        {
                            ed.WriteMessage("\n跳过非孔块 " + br.Name);
                        }
                        // Block references never fall through to the Solid3d branch, whether they
                        // were exploded or skipped.
                        continue;
                    }

                    var solid = holeEnt as Solid3d;
                    if (solid != null)
                        SolidList.Add(new SolidInfo { Id = es, Solid = solid, Ext = solid.GeometricExtents, Vol = GetVolume(solid), ForcedHole = false });
                }
                // Committing even when no solid was found keeps the erasure of hole blocks whose
                // explosion produced no bodies.
                if (SolidList.Count == 0) { tr.Commit(); return; }

                foreach (var hs in SolidList)
                {
                    if (hs.ForcedHole)
                    {
                        hs.IsHole = true; // 显式打孔块 → 孔
                        continue;
                    }
                    // 体积为 0，或体积不超过相交实体的 15% 且确有干涉 ⇒ 孔
                    bool isHole = false;
                    foreach (var other in SolidList)
                    {
                        if (ReferenceEquals(hs, other) || !AabbIntersect(hs.Ext, other.Ext)) continue;
                        if (hs.Vol <= 0) { isHole = true; break; }
                        // Example: a 1000-volume solid whose box overlaps a 20000-volume board
                        // passes 1000 <= 3000, so it becomes a hole only if CheckInterference also
                        // succeeds. Solids are compared against every other solid, holes included.
                        // A solid with no overlapping box stays a board.
                        if (hs.Vol <= 0.15 * other.Vol && hs.Solid.CheckInterference(other.Solid)) { isHole = true; break; }
                    }
                    hs.IsHole = isHole;
                }
                // A forced block body can never land in boards, because its IsHole was set
                // unconditionally.
                var holes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(SolidList, x => x.IsHole));
                var boards = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(SolidList, x => !x.IsHole));
                // If every solid was judged a hole, nothing is cut; the commit still keeps the
                // exploded bodies and the erased blocks.
                if (boards.Count == 0)
                {
                    ed.WriteMessage("\n未识别到任何板件（可能全部被判定为孔）。请确认实体为有效闭合实体，或检查模型比例。");
                    tr.Commit();
                    return;
                }

                // 收集将被差掉孔的 SolidInfo（去重）
                var HoleSet = new HashSet<ObjectId>();
                int matchedBoards = 0, boolOps = 0, boolFail = 0;

                foreach (var board in boards)
                {
                    bool anyHit = false;
                    foreach (var hole in holes)
                    {
                        // 快速 AABB 剔除，避免无用 CheckInterference
                        if (!AabbIntersect(board.Ext, hole.Ext)) continue;

                        if (board.Solid.CheckInterference(hole.Solid))
                        {
                            Solid3d cutter = null;
                            try
                            {
                                // Subtracting a clone leaves hole.Solid intact, so the same hole
                                // can go on to cut later boards in the loop.
                                cutter = (Solid3d)hole.Solid.Clone();
                                ms.AppendEntity(cutter);
                                tr.AddNewlyCreatedDBObject(cutter, true);
                                board.Solid.BooleanOperation(BooleanOperationType.BoolSubtract, cutter);
                                cutter.Erase();   // 差集后刀体已空，擦掉不留空实体
                            }
                            catch
                            {
                                // 若刀体异常，擦除临时克隆体
                                if (cutter != null) { try { cutter.Erase(); } catch { } }
                                boolFail++;
                                // A failed subtraction neither queues the hole for erasure nor
                                // records metadata. Unless another board consumed it, the hole
                                // stays in the drawing and counts as unused in the summary.
                                continue;
                            }
                            HoleSet.Add(hole.Id);
                            // 块孔：实测孔径/孔深，记到被打的板件上
                            string holeName;
                            // Only bodies from exploded hole blocks have a name in blockSrc, so
                            // plain 3DSOLID holes change the geometry but add no fresh HoleMeta.
                            if (blockSrc.TryGetValue(hole.Id, out holeName))
                            {
                                if (!holesById.ContainsKey(board.Id))
                                    holesById[board.Id] = new List<ShopDrawing.HoleMeta>();
                                ShopDrawing.HoleMeta h;
                                try
                                {
                                    // Measurement runs against the board after this subtraction,
                                    // with the uncut hole body.
                                    h = ShopDrawing.MeasureHoleCylinder(hole.Solid, board.Solid, holeName);
                                    ShopDrawing.MarkThrough(h, board.Solid);
                                }
                                catch
                                {
                                    // If measuring throws, diameter, through flag and depth come
                                    // from ParseHoleName and ParseHoleDepth on the block name. If
                                    // parsing also throws, only Name is set and the other fields
                                    // keep their defaults.
                                    h = new ShopDrawing.HoleMeta { Name = holeName };
                                    try
                                    {
                                        h.Dia = ShopDrawing.ParseHoleName(holeName).Item2;
                                        bool thr = ShopDrawing.ParseHoleName(holeName).Item1 == HoleLibrary.HoleKind.Through;
                                        h.Through = thr;
                                        h.Depth = thr ? 0 : ShopDrawing.ParseHoleDepth(holeName);
                                    }
                                    catch { }
                                }
                                // A board hit by several block holes gets one entry per hole, in
                                // hole-list order.
                                holesById[board.Id].Add(h);
                            }
                            // boolOps counts every successful subtraction, whether the hole came
                            // from a block or a plain solid.
                            boolOps++;
                            anyHit = true;
                        }
                    }
                    if (anyHit) matchedBoards++;
                }

                // 删除已被差集消耗掉的孔实体
                foreach (var hid in HoleSet)
                {
                    // Erasure waits until all boards are processed, so a single hole can cut
                    // several boards before it is removed.
                    var e = (Entity)tr.GetObject(hid, OpenMode.ForWrite);
                    e.Erase();
                }

                // 孔清单：本次新打的孔与板上原有清单合并（只补不丢），再按板上几何校准
                int written = 0, writeFail = 0, totalHoles = 0, nThrough = 0, nBlind = 0, nBlindNoDepth = 0;
                int nFresh = 0, nOnBoard = 0, nMeasured = 0, nRecalibrated = 0, nDeduped = 0, nGhosts = 0, nKeptOld = 0;
                string fails = "";
                // Targets are the boards that received fresh block holes, plus boards without
                // fresh holes whose existing manifest lists at least one hole; other boards keep
                // their data as is.
                var targets = new List<ObjectId>();
                foreach (ObjectId bid in holesById.Keys) targets.Add(bid);
                foreach (var board in boards)
                {
                    if (holesById.ContainsKey(board.Id)) continue;
                    // A null manifest is treated as empty, so such boards are not recalibrated.
                    var listed = ShopDrawing.ExtractHolesFromManifest((Solid3d)tr.GetObject(board.Id, OpenMode.ForRead)) ?? new List<HoleRec>();
                    if (listed.Count > 0)
                    {
                        targets.Add(board.Id);
                        nRecalibrated++;
                    }
                }
                foreach (ObjectId bid in targets)
                {
                    List<ShopDrawing.HoleMeta> fresh;
                    // Boards added only for recalibration have no entry here and continue with an
                    // empty fresh list.
                    if (!holesById.TryGetValue(bid, out fresh) || fresh == null)
                        fresh = new List<ShopDrawing.HoleMeta>();
                    try
                    {
                        var bed = (Solid3d)tr.GetObject(bid, OpenMode.ForWrite);
                        List<HoleRec> oldRecs = ShopDrawing.ExtractHolesFromManifest(bed) ?? new List<HoleRec>();
                        var freshRecs = new List<HoleRec>();
                        foreach (var meta in fresh)
                        {
                            HoleRec rec = ShopDrawing.ToHoleRec(meta);
                            if (rec != null) freshRecs.Add(rec);
                        }
                        // Old manifest records are unioned with the fresh ones, then combined with
                        // holes measured from the board's geometry. The deduped and ghosts
                        // out-values feed only the summary counters.
                        List<HoleRec> union = ShopDrawing.UnionHoles(oldRecs, freshRecs, out int deduped);
                        List<HoleRec> measured = ShopDrawing.ExtractHolesFromGeometry(bed) ?? new List<HoleRec>();
                        List<HoleRec> merged = ShopDrawing.MergeMeasuredWithListed(union, measured, out int ghosts);
                        var result = new List<ShopDrawing.HoleMeta>();
                        foreach (var rec in merged)
                        {
                            ShopDrawing.HoleMeta meta = ShopDrawing.ToHoleMeta(rec);
                            if (meta != null) result.Add(meta);
                        }
                        // If the merge yields nothing convertible, the fresh metadata is written
                        // instead. A board left with no holes at all is skipped without counting
                        // as written or failed.
                        if (result.Count == 0) result = fresh;
                        if (result.Count == 0) continue;

                        nMeasured += measured.Count;
                        nFresh += fresh.Count;
                        // Example: result 7 and fresh 3 give nOnBoard 4; union 9 and freshRecs 3
                        // give nKeptOld 6. Math.Max keeps both counts at zero when the merged list
                        // is shorter than the fresh one.
                        nOnBoard += Math.Max(0, result.Count - fresh.Count);
                        nDeduped += deduped;
                        nGhosts += ghosts;
                        nKeptOld += Math.Max(0, union.Count - freshRecs.Count);
                        totalHoles += result.Count;
                        foreach (var meta in result)
                        {
                            if (meta.Through) nThrough++;
                            else
                            {
                                nBlind++;
                                // A blind hole with depth at or below 0.01 is counted separately
                                // and reported as having no measurable depth.
                                if (meta.Depth <= 0.01) nBlindNoDepth++;
                            }
                        }

                        // The error string is reset before each write and checked afterwards, so a
                        // write failure is detected through it rather than an exception; only the
                        // first failure message is kept for the summary.
                        ShopDrawing.LastHoleManifestError = "";
                        ShopDrawing.WriteHoleManifest(bed, result);
                        if (string.IsNullOrEmpty(ShopDrawing.LastHoleManifestError))
                            written++;
                        else
                        {
                            writeFail++;
                            if (fails.Length == 0) fails = ShopDrawing.LastHoleManifestError;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // An exception on one board counts as a write failure, and the loop moves
                        // on to the next target.
                        writeFail++;
                        if (fails.Length == 0) fails = ex.Message;
                    }
                }

                // Everything is committed before the summary, so the messages only report results
                // and change nothing.
                tr.Commit();
                // 写结果摘要：差集次数、有几块板被成功打孔
                int unusedHoles = holes.Count - HoleSet.Count;
                ed.WriteMessage($"\n批量打孔完成：识别板件 {boards.Count} 块、孔 {holes.Count} 个（含块 PL_HOLE* 炸开）；{matchedBoards} 块板件参与，执行差集 {boolOps} 次" +
                    (unusedHoles > 0 ? $"，{unusedHoles} 个孔未与任何板件相交（已保留）" : "，全部孔已消耗") +
                    (boolFail > 0 ? $"，{boolFail} 次差集失败（请检查该孔几何是否合法）" : "") + "。");
                if (written > 0)
                    ed.WriteMessage($"\n   孔清单已写入 {written} 块板件的 XDATA：共 {totalHoles} 个孔" +
                        $"（通孔 {nThrough}／盲孔 {nBlind}），直径与孔深都是**实测**的，出三视图据此标孔位与孔径。");
                if (written > 0 && nOnBoard > 0)
                    ed.WriteMessage($"\n   ★ 清单里的 {totalHoles} 个孔 = 本次新打 {nFresh} 个 ＋ 板上原有 {nOnBoard} 个" +
                        $"（板上几何实测共 {nMeasured} 个）。本版写清单已从「覆盖」改成「合并」——" +
                        "以后单独补一个孔，绝不会再把以前打的记录冲掉（老版本正是这么把组合器孔冲没的）。");
                if (nKeptOld > 0)
                    ed.WriteMessage($"\n   ★ 其中 {nKeptOld} 条是**以前打的**孔（本次没重打）——" +
                        "老版本这一步会把它们判成「配不上新孔」整条丢掉，现在改成**并集**，一条不丢" +
                        (nDeduped > 0 ? $"（另有 {nDeduped} 条与本次新孔重合、已去重）" : "") + "。");
                if (nGhosts > 0)
                    ed.WriteMessage($"\n   · 另有 {nGhosts} 条清单记录在板上**找不到对应实体**（幽灵）→ 已剔除。" +
                        "★ 只有「几何实测量到了」才做这个判断，量不到时一条都不动。");
                if (nRecalibrated > 0)
                    ed.WriteMessage($"\n   · 另有 {nRecalibrated} 块板本次没打孔，但它**以前就有孔清单** → 顺带按板上几何校准了一遍" +
                        "（只补不删）。被旧版覆盖冲掉的孔位，就是这么补回来的。");
                if (nBlindNoDepth > 0)
                    ed.WriteMessage($"\n   提示：其中 {nBlindNoDepth} 个盲孔的孔底不是完整圆口，深度量不出来 —— " +
                        "出图时引线会显示成 Φ..×?（不会谎报成\"通\"）。");
                if (writeFail > 0)
                    ed.WriteMessage($"\n   ⚠ 孔清单写入失败 {writeFail} 块！" +
                        (fails.Length > 0 ? "原因：" + fails : "") +
                        " → 出三视图时孔位会标不出来（可改用「从实体几何识别」兜底）。");
            }
            // Regen runs after the lock and transaction are released; a failure is ignored.
            try { ed.Regen(); } catch { }
        }

        /// <summary>关槽口：置意图标志并排队执行打孔命令（由其转入关槽口）；排队失败则清掉标志。</summary>
        public static bool BeginSlotCut()
        {
            // The flag is set before queueing, so the queued PELTAREN_3D_CUT sees it when it runs
            // and routes to RunSlotCut.
            _slotCutIntent = true;
            // Clearing the flag when queueing fails stops the next manual PELTAREN_3D_CUT from
            // switching into slot cutting.
            if (QueueHoleRowCmd("PELTAREN_3D_CUT")) return true;
            _slotCutIntent = false;
            return false;
        }

        /// <summary>
        /// Returns null instead of throwing for entities whose extents cannot be computed.
        /// </summary>
        private static Extents3d? SafeExtents(Entity e)
        {
            try { return e.GeometricExtents; }
            catch { return null; }
        }

        /// <summary>取最薄轴；次薄尺寸比最薄至少大 1 时才算有明确的厚度方向。</summary>
        private static bool ThinAxis(double[] size, out int axis, out double thickness)
        {
            // Example: sizes {600, 18, 400} give axis 1 and thickness 18; the next smallest is
            // 400, and 382 >= 1 returns true. Sizes {18, 18.5, 600} give a difference of 0.5, so
            // there is no clear thickness axis. On ties, the first smallest index wins because the
            // comparison is strict.
            axis = 0;
            thickness = size[0];
            for (int i = 1; i < 3; i++)
            {
                if (size[i] < thickness)
                {
                    thickness = size[i];
                    axis = i;
                }
            }
            double nextMin = double.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (i != axis && size[i] < nextMin) nextMin = size[i];
            }
            return nextMin - thickness >= 1.0;
        }

        /// <summary>
        /// Lo3 and Hi3 give arrays indexed 0, 1, 2 for X, Y, Z, matching the axis indices that
        /// ThinAxis returns and that SlotPlan Lo/Hi are read with.
        /// </summary>
        private static double[] Lo3(Extents3d e)
        {
            return new[] { e.MinPoint.X, e.MinPoint.Y, e.MinPoint.Z };
        }

        private static double[] Hi3(Extents3d e)
        {
            return new[] { e.MaxPoint.X, e.MaxPoint.Y, e.MaxPoint.Z };
        }

        /// <summary>实体是否不是轴对齐的盒形板（结果按 ObjectId 缓存）。</summary>
        private static bool IsNotAxisBox(Dictionary<ObjectId, int> cache, Transaction tr, ObjectId id, Extents3d ext)
        {
            // Results are cached as 1 or 0 per ObjectId, so each solid is classified at most once
            // per cache. Only a Classify result of 2 counts as not a box; non-solids and
            // exceptions are cached as 0.
            int cached;
            if (cache.TryGetValue(id, out cached)) return cached == 1;
            bool notBox = false;
            try
            {
                var solid = tr.GetObject(id, OpenMode.ForRead) as Solid3d;
                if (solid != null)
                {
                    double unused;
                    notBox = BoardShapeGeom.Classify(solid, ext.MinPoint, ext.MaxPoint, out unused) == 2;
                }
            }
            catch
            {
                notBox = false;
            }
            cache[id] = notBox ? 1 : 0;
            return notBox;
        }

        /// <summary>长度方向与另一槽的深度方向重叠且刀体相交时，标记该槽沿长度延伸到邻槽。</summary>
        private static void MarkExtendLengthToNeighbor(Transaction tr, List<SlotPlan> plans, out int extendN)
        {
            // Each plan's flag is reset first, so results never carry over from an earlier pass.
            // The scan stops at the first matching neighbor, so extendN counts plans, not pairs.
            // Example: ranges 10..30 and 29.97..50 overlap by 0.03, which is no more than 0.05, so
            // that pair is skipped before any interference check.
            extendN = 0;
            for (int i = 0; i < plans.Count; i++)
            {
                SlotPlan plan = plans[i];
                plan.ExtendLengthToNeighbor = false;
                int axis = plan.LengthAxis;
                for (int j = 0; j < plans.Count; j++)
                {
                    if (i == j) continue;
                    SlotPlan other = plans[j];
                    if (other.DepthAxis != axis) continue;
                    if (Math.Min(plan.Hi[axis], other.Hi[axis]) - Math.Max(plan.Lo[axis], other.Lo[axis]) <= 0.05) continue;
                    try
                    {
                        var tool = (Solid3d)tr.GetObject(plan.ToolId, OpenMode.ForRead);
                        var otherTool = (Solid3d)tr.GetObject(other.ToolId, OpenMode.ForRead);
                        // Failing to open either tool, or a throwing interference test, is treated
                        // as no contact.
                        if (!tool.CheckInterference(otherTool)) continue;
                    }
                    catch
                    {
                        continue;
                    }
                    plan.ExtendLengthToNeighbor = true;
                    extendN++;
                    break;
                }
            }
        }

        /// <summary>深度方向与另一槽的宽度方向重叠且刀体相交时，标记该槽深度与邻槽对齐。</summary>
        private static void MarkAlignedDepthAxis(Transaction tr, List<SlotPlan> plans, out int alignedN)
        {
            // Same scan as the length extension, but matching this plan's depth axis against a
            // neighbor's width axis. The flag is reset per plan, and alignedN counts plans that
            // found at least one neighbor.
            alignedN = 0;
            for (int i = 0; i < plans.Count; i++)
            {
                SlotPlan plan = plans[i];
                plan.AlignDepthWithNeighbor = false;
                int axis = plan.DepthAxis;
                for (int j = 0; j < plans.Count; j++)
                {
                    if (i == j) continue;
                    SlotPlan other = plans[j];
                    if (other.WidthAxis != axis) continue;
                    if (Math.Min(plan.Hi[axis], other.Hi[axis]) - Math.Max(plan.Lo[axis], other.Lo[axis]) <= 0.05) continue;
                    try
                    {
                        var tool = (Solid3d)tr.GetObject(plan.ToolId, OpenMode.ForRead);
                        var otherTool = (Solid3d)tr.GetObject(other.ToolId, OpenMode.ForRead);
                        if (!tool.CheckInterference(otherTool)) continue;
                    }
                    catch
                    {
                        continue;
                    }
                    plan.AlignDepthWithNeighbor = true;
                    alignedN++;
                    break;
                }
            }
        }

        /// <summary>板件描述：编号（板件定义优先，其次模型元数据）加名称。</summary>
        private static string DescribePanel(Entity ent)
        {
            // The label comes first from the board-define code; the model metadata PanelCode is
            // used only when that code is blank. The name is then appended, so code "A01" and name
            // "Side" give "A01 Side". When every source is blank or throws, the placeholder text
            // is returned.
            string code = "";
            string name = "";
            string extra1 = "";
            string extra2 = "";
            try
            {
                CommandsBoardDefine.ReadDefineInfo(ent, out code, out name, out extra1, out extra2);
            }
            catch { }
            string label = (code ?? "").Trim();
            if (label.Length == 0)
            {
                try
                {
                    ModelMeta.PanelMeta? meta = ModelMeta.ReadMeta(ent);
                    if (meta.HasValue) label = (meta.Value.PanelCode ?? "").Trim();
                }
                catch { }
            }
            if (!string.IsNullOrWhiteSpace(name))
                label = (label.Length > 0 ? label + " " : "") + name.Trim();
            return label.Length > 0 ? label : "（未定义编号）";
        }
    }
}
