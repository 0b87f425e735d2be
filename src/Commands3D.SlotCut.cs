/*
 * Lets the user pick thin solid boards that should sit inside other boards. For each picked board
 * it finds every other model-space solid that truly intersects it and cuts a slot into that solid,
 * with clearance margins. In the first read-only transaction it turns bounding-box overlaps into
 * SlotPlan records, and a second transaction marks plans whose depth or length axis meets a
 * neighbour. A modal dialog then lets the user untick rows, ask for through slots and change the
 * margins. A final locked transaction subtracts knife solids, checks the volume after every step,
 * restores from clones when a step fails, writes slot records onto each target and commits
 * everything at once, so a single undo reverts the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Peltaren.Services;

namespace Peltaren
{
    public partial class Commands3D
    {
        // ---------- 板件自动挖槽 ----------
        private static void RunSlotCut(Document doc, Database db, Editor ed)
        {
            ed.WriteMessage("\n【板件挖槽】框选**要嵌进去的那块薄板**（抽底板 / 背板，可多块），程序去找它周围的板并列出清单；确认后才动图。");
            // The filter lets block references be picked as well, but they are only counted as
            // skipped below, so the user can be told that blocks take no part in slot cutting.
            var filter = new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Operator, "<or"),
                new TypedValue((int)DxfCode.Start, "3DSOLID"),
                new TypedValue((int)DxfCode.Start, "INSERT"),
                new TypedValue((int)DxfCode.Operator, "or>"),
            });
            PromptSelectionResult selection = ed.GetSelection(
                new PromptSelectionOptions { MessageForAdding = "\n【板件挖槽】框选刀体（要嵌进去的板，如抽底板/背板）: " },
                filter);
            // Cancelling here returns before any application registration or transaction, so the
            // drawing is left untouched.
            if (selection.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\n【板件挖槽】已取消，图上没有任何改动。");
                return;
            }

            // Both registrations run once per command, before any transaction opens; the slot
            // records written at the end of the run go onto the target solids.
            ShopDrawing.EnsureHolesRegApp(db);
            ShopDrawing.EnsureSlotsRegApp(db);

            var toolIds = new List<ObjectId>();
            // Display names are keyed by ObjectId so that the plans, the failure notes and the
            // dialog header all show the same label for a tool.
            var toolNames = new Dictionary<ObjectId, string>();
            var plans = new List<SlotPlan>();
            var notes = new List<string>();
            // These counters only feed the final report; none of them changes which pairs are cut.
            int skippedNonSolid = 0;
            int touchingOnly = 0;
            int ambiguousPairs = 0;
            int notBoardLike = 0;
            // Each entry holds the width, depth and length axis indices, the two overlap spans and
            // the tool's size on those two axes; it is printed only when at least one through slot
            // is cut.
            var axisDiag = new List<double[]>();

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                foreach (ObjectId id in selection.Value.GetObjectIds())
                {
                    var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    // Anything that is not a Solid3d, including every block reference, is counted
                    // and dropped here.
                    if (!(entity is Solid3d))
                    {
                        skippedNonSolid++;
                    }
                    else
                    {
                        toolIds.Add(id);
                        toolNames[id] = DescribePanel(entity);
                    }
                }

                if (toolIds.Count == 0)
                {
                    // The read-only transaction is committed even on this early exit, so nothing
                    // is written.
                    tr.Commit();
                    ed.WriteMessage("\n【板件挖槽】框选里没有可用的刀体（3DSOLID 板件）。" + (skippedNonSolid > 0 ? $"\n   已跳过 {skippedNonSolid} 个对象——块（含孔块）不参与挖槽，孔请走「批量差集」。" : ""));
                    return;
                }

                // Candidates are every model-space solid except the picked tools, so a tool never
                // cuts itself and two picked tools never slot each other; entities that fail to
                // open are skipped without a note.
                var candidateIds = new List<ObjectId>();
                foreach (ObjectId id in modelSpace)
                {
                    if (toolIds.Contains(id))
                        continue;
                    try
                    {
                        if (tr.GetObject(id, OpenMode.ForRead) is Solid3d)
                            candidateIds.Add(id);
                    }
                    catch
                    {
                    }
                }

                // One cache is shared by every IsNotAxisBox call for tools and targets, so a solid
                // that appears in many pairs can reuse its stored result.
                var boxCache = new Dictionary<ObjectId, int>();
                foreach (ObjectId toolId in toolIds)
                {
                    Solid3d tool;
                    Extents3d? toolExtents;
                    try
                    {
                        tool = (Solid3d)tr.GetObject(toolId, OpenMode.ForRead);
                        toolExtents = SafeExtents(tool);
                    }
                    catch
                    {
                        continue;
                    }

                    // A tool whose extents cannot be measured is skipped entirely and named in the
                    // notes.
                    if (!toolExtents.HasValue)
                    {
                        notes.Add("刀体「" + toolNames[toolId] + "」量不出包围盒，整块跳过。");
                        continue;
                    }

                    Extents3d toolBox = toolExtents.Value;
                    double[] toolLo = Lo3(toolBox);
                    double[] toolHi = Hi3(toolBox);
                    double[] toolSize = { toolHi[0] - toolLo[0], toolHi[1] - toolLo[1], toolHi[2] - toolLo[2] };

                    // ThinAxis has to single out one thinnest axis of the tool's box; here only
                    // the thickness is kept, for the 60 mm check that follows.
                    if (!ThinAxis(toolSize, out _, out double toolThickness))
                    {
                        notes.Add(string.Concat($"刀体「{toolNames[toolId]}」三向尺寸太接近（{toolSize[0]:0.#}×{toolSize[1]:0.#}×{toolSize[2]:0.#}），", "分不清哪一轴是板厚，整块跳过。"));
                        continue;
                    }
                    // A tool thicker than 60 mm is still processed; it is only counted and flagged
                    // so the user checks the list.
                    if (toolThickness > 60.0)
                    {
                        notBoardLike++;
                        notes.Add($"刀体「{toolNames[toolId]}」最薄向 {toolThickness:0.#}mm，不像一块板 —— 仍然算了，但请核对清单。");
                    }

                    bool toolNotBox = IsNotAxisBox(boxCache, tr, toolId, toolBox);

                    foreach (ObjectId targetId in candidateIds)
                    {
                        Solid3d target;
                        Extents3d? targetExtents;
                        try
                        {
                            target = (Solid3d)tr.GetObject(targetId, OpenMode.ForRead);
                            targetExtents = SafeExtents(target);
                        }
                        catch
                        {
                            continue;
                        }
                        if (!targetExtents.HasValue)
                            continue;

                        Extents3d targetBox = targetExtents.Value;
                        double[] targetLo = Lo3(targetBox);
                        double[] targetHi = Hi3(targetBox);
                        var lo = new double[3];
                        var hi = new double[3];
                        bool disjoint = false;
                        // The overlap box is the per-axis maximum of the lows and minimum of the
                        // highs. For example, a tool with X 0..400 and a target with X 390..408
                        // give an overlap of 390..400. Faces that merely touch give hi equal to
                        // lo, which counts as disjoint.
                        for (int axis = 0; axis < 3; axis++)
                        {
                            lo[axis] = Math.Max(toolLo[axis], targetLo[axis]);
                            hi[axis] = Math.Min(toolHi[axis], targetHi[axis]);
                            if (hi[axis] <= lo[axis])
                                disjoint = true;
                        }
                        if (disjoint)
                            continue;

                        double[] targetSize = { targetHi[0] - targetLo[0], targetHi[1] - targetLo[1], targetHi[2] - targetLo[2] };
                        // The slot depth runs along the target's thinnest axis, so the slot goes
                        // into the board's thickness; a target with no single thin axis, such as
                        // square stock, is skipped as ambiguous.
                        if (!ThinAxis(targetSize, out int depthAxis, out _))
                        {
                            ambiguousPairs++;
                            continue;
                        }
                        // The tool must reach more than 0.2 into the target along the depth axis.
                        // An edge pushed 8 in gives an overlap of 8 and is kept; a board lying
                        // flush gives about 0 and is reported as touching only.
                        if (hi[depthAxis] - lo[depthAxis] <= 0.2)
                        {
                            touchingOnly++;
                            continue;
                        }

                        // The two axes other than depth are assigned in ascending index order, so
                        // axisA is always the lower index.
                        int axisA = -1;
                        int axisB = -1;
                        for (int axis = 0; axis < 3; axis++)
                        {
                            if (axis == depthAxis)
                                continue;
                            if (axisA < 0)
                                axisA = axis;
                            else
                                axisB = axis;
                        }

                        double spanA = hi[axisA] - lo[axisA];
                        double spanB = hi[axisB] - lo[axisB];
                        // The longer overlap span becomes the slot length and the shorter the slot
                        // width, which is the tool's thickness. Spans of 380 and 18 give length on
                        // axisA and width on axisB; spans within 1.0 of each other cannot be told
                        // apart, so the pair is skipped.
                        if (Math.Abs(spanA - spanB) < 1.0)
                        {
                            ambiguousPairs++;
                            continue;
                        }

                        int lengthAxis = spanA >= spanB ? axisA : axisB;
                        int widthAxis = lengthAxis == axisA ? axisB : axisA;
                        axisDiag.Add(new double[] { widthAxis, depthAxis, lengthAxis, spanA, spanB, toolSize[axisA], toolSize[axisB] });

                        try
                        {
                            // Box overlap is only a coarse filter. CheckInterference confirms that
                            // the real solids intersect, and a pair whose check throws is dropped
                            // silently.
                            if (!tool.CheckInterference(target))
                                continue;
                        }
                        catch
                        {
                            continue;
                        }

                        bool targetNotBox = IsNotAxisBox(boxCache, tr, targetId, targetBox);
                        // Lo and Hi are fresh arrays for each pair and hold the bare overlap box;
                        // BaseWidth, BaseDepth and Length are taken from it with no margins.
                        // ShapeTag marks rows whose sizes are only an envelope because a solid is
                        // not an axis-aligned box.
                        plans.Add(new SlotPlan
                        {
                            ToolId = toolId,
                            TargetId = targetId,
                            ToolName = toolNames[toolId],
                            TargetName = DescribePanel(target),
                            WidthAxis = widthAxis,
                            DepthAxis = depthAxis,
                            LengthAxis = lengthAxis,
                            Lo = lo,
                            Hi = hi,
                            ToolCenter = new[] { (toolLo[0] + toolHi[0]) / 2.0, (toolLo[1] + toolHi[1]) / 2.0, (toolLo[2] + toolHi[2]) / 2.0 },
                            TargetCenter = new[] { (targetLo[0] + targetHi[0]) / 2.0, (targetLo[1] + targetHi[1]) / 2.0, (targetLo[2] + targetHi[2]) / 2.0 },
                            TargetSize = new[] { targetSize[0], targetSize[1], targetSize[2] },
                            BaseWidth = hi[widthAxis] - lo[widthAxis],
                            BaseDepth = hi[depthAxis] - lo[depthAxis],
                            Length = hi[lengthAxis] - lo[lengthAxis],
                            ToolNotBox = toolNotBox,
                            TargetNotBox = targetNotBox,
                            ShapeTag = toolNotBox | targetNotBox ? "（弧面·包络）" : "",
                        });
                    }
                }
                tr.Commit();
            }

            int alignedCount = 0;
            int extendedCount = 0;
            try
            {
                // Marking runs in its own transaction after the scan. If either step throws, both
                // counts fall back to zero for the report and cutting still proceeds with the
                // plans.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    MarkAlignedDepthAxis(tr, plans, out alignedCount);
                    MarkExtendLengthToNeighbor(tr, plans, out extendedCount);
                    tr.Commit();
                }
            }
            catch
            {
                alignedCount = 0;
                extendedCount = 0;
            }

            // No write transaction has run yet, so returning here leaves the drawing exactly as it
            // was.
            if (plans.Count == 0)
            {
                ed.WriteMessage("\n【板件挖槽】没找到可挖的槽 —— 图上没有任何改动。");
                foreach (string note in notes)
                    ed.WriteMessage("\n   · " + note);
                if (touchingOnly > 0)
                {
                    ed.WriteMessage(string.Concat($"\n   ⚠ 有 {touchingOnly} 处：刀体与某块板**只是贴着、没有真正嵌进去** → 挖不出槽。", "\n     原生做法能挖出槽，是因为抽底板的边**伸进**了目标板 —— 伸进去多少就是槽深。请先把刀体在模型里往目标板方向推进去一点（例如 8mm），再跑本命令。"));
                }
                return;
            }

            PreferencesService.Preferences prefs = PreferencesService.Current;
            // Stored margins default to 0.5 for width and 0.25 for depth when no preferences
            // exist, and a stored value outside 0..5 is replaced by the same default.
            double widthMargin = prefs != null ? prefs.SlotWidthMargin : 0.5;
            double depthMargin = prefs != null ? prefs.SlotDepthMargin : 0.25;
            if (widthMargin < 0.0 || widthMargin > 5.0)
                widthMargin = 0.5;
            if (depthMargin < 0.0 || depthMargin > 5.0)
                depthMargin = 0.25;

            // Plans are sorted by target and then tool name with an ordinal comparison, and the
            // rows are built in that same order, so dialog row i and ordered[i] describe the same
            // slot.
            List<SlotPlan> ordered = plans
                .OrderBy(p => p.TargetName, StringComparer.Ordinal)
                .ThenBy(p => p.ToolName, StringComparer.Ordinal)
                .ToList();

            var rows = new List<SlotCutRow>();
            foreach (SlotPlan plan in ordered)
            {
                rows.Add(new SlotCutRow
                {
                    ToolName = plan.ToolName,
                    TargetName = plan.TargetName,
                    ShapeTag = plan.ShapeTag,
                    BaseWidth = plan.BaseWidth,
                    BaseDepth = plan.BaseDepth,
                    Length = plan.Length,
                    BoardLengthAlongSlot = plan.TargetSize[plan.LengthAxis],
                });
            }

            // Each tool name appears once in the dialog header, and an id with no name shows as
            // "?".
            string toolList = string.Join("、", toolIds.Select(id => toolNames.ContainsKey(id) ? toolNames[id] : "?").Distinct());
            var dialog = new SlotCutDialog(rows, toolList, widthMargin, depthMargin);
            bool? dialogResult = Application.ShowModalWindow(dialog);
            // The dialog must both return true and report Confirmed; anything else cancels with no
            // change.
            if (dialogResult != true || !dialog.Confirmed)
            {
                ed.WriteMessage("\n【板件挖槽】已取消，图上没有任何改动。");
                return;
            }

            // The margins edited in the dialog replace the stored ones for this run and are saved
            // for the next one; a failed save is ignored and does not stop the cutting.
            widthMargin = dialog.WidthMargin;
            depthMargin = dialog.DepthMargin;
            try
            {
                if (PreferencesService.Current != null)
                {
                    PreferencesService.Current.SlotWidthMargin = widthMargin;
                    PreferencesService.Current.SlotDepthMargin = depthMargin;
                    PreferencesService.Save();
                }
            }
            catch
            {
            }

            int cut = 0;
            int failed = 0;
            int unpicked = 0;
            int throughCount = 0;
            int realKnifeSlots = 0;
            var failures = new List<string>();
            int spareShortfall = 0;
            var warnings = new List<string>();
            int preflightFailed = 0;
            var metaByTarget = new Dictionary<ObjectId, List<ShopDrawing.SlotMeta>>();
            int unrecorded = 0;
            int recordedTotal = 0;
            int duplicateTotal = 0;
            int manifestFailures = 0;
            string manifestError = "";

            // The document lock plus a single transaction put every cut and every slot record into
            // one commit.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Both bounds are checked, so rows and plans are read together only while both
                // lists have an entry at that index.
                for (int index = 0; index < ordered.Count && index < rows.Count; index++)
                {
                    if (!rows[index].Picked)
                    {
                        unpicked++;
                        continue;
                    }

                    SlotPlan plan = ordered[index];
                    plan.TurnThrough = rows[index].TurnThrough;
                    try
                    {
                        var target = (Solid3d)tr.GetObject(plan.TargetId, OpenMode.ForWrite);
                        // Cloning keeps the plan's bare overlap box intact while margins are added
                        // to these working copies, which are later handed to BuildSlotMeta.
                        var lo = (double[])plan.Lo.Clone();
                        var hi = (double[])plan.Hi.Clone();
                        // The width margin is split evenly between both sides. An 18-wide overlap
                        // with a 0.5 margin becomes 18.5, with 0.25 added on each side.
                        lo[plan.WidthAxis] -= widthMargin / 2.0;
                        hi[plan.WidthAxis] += widthMargin / 2.0;

                        double halfWidthMargin = widthMargin / 2.0;
                        // On an aligned depth axis both ends move by half the width margin, so
                        // meeting slots share an edge. Otherwise the depth margin is added only on
                        // the far side from the tool: tool centre X 200 and target centre X 409
                        // mean the tool enters from below, so hi grows by 0.25.
                        if (plan.AlignDepthWithNeighbor)
                        {
                            lo[plan.DepthAxis] -= halfWidthMargin;
                            hi[plan.DepthAxis] += halfWidthMargin;
                        }
                        else if (plan.TargetCenter[plan.DepthAxis] >= plan.ToolCenter[plan.DepthAxis])
                        {
                            hi[plan.DepthAxis] += depthMargin;
                        }
                        else
                        {
                            lo[plan.DepthAxis] -= depthMargin;
                        }

                        // A through slot's length is pushed out to the target's box edges,
                        // computed as centre ± half size. The bounds only ever widen here; a
                        // length already past an edge is left as it is.
                        if (plan.TurnThrough)
                        {
                            double boardStart = plan.TargetCenter[plan.LengthAxis] - plan.TargetSize[plan.LengthAxis] / 2.0;
                            double boardEnd = plan.TargetCenter[plan.LengthAxis] + plan.TargetSize[plan.LengthAxis] / 2.0;
                            if (lo[plan.LengthAxis] > boardStart)
                                lo[plan.LengthAxis] = boardStart;
                            if (hi[plan.LengthAxis] < boardEnd)
                                hi[plan.LengthAxis] = boardEnd;
                            throughCount++;
                        }
                        else if (plan.ExtendLengthToNeighbor)
                        {
                            // When the length axis meets a neighbour, each end grows by the depth
                            // margin, 2 × depthMargin in total.
                            lo[plan.LengthAxis] -= depthMargin;
                            hi[plan.LengthAxis] += depthMargin;
                        }

                        double sizeX = hi[0] - lo[0];
                        double sizeY = hi[1] - lo[1];
                        double sizeZ = hi[2] - lo[2];
                        // A working box with any side of 1e-6 or less cannot make a knife, so the
                        // slot is counted as failed.
                        if (sizeX <= 1e-06 || sizeY <= 1e-06 || sizeZ <= 1e-06)
                        {
                            failed++;
                            continue;
                        }

                        // When either solid is not an axis-aligned box, the knives come from
                        // MakeRealSlotKnives; otherwise a single box built from the working bounds
                        // is used. The loop below treats the first knife as the main cut and any
                        // others as margin copies.
                        bool realKnives = plan.ToolNotBox || plan.TargetNotBox;
                        List<Solid3d> knives;
                        if (realKnives)
                        {
                            knives = MakeRealSlotKnives(tr, plan, widthMargin, depthMargin, lo, hi, out string knifeError, out List<string> knifeNotes);
                            if (knives == null || knives.Count == 0)
                            {
                                failed++;
                                failures.Add("「" + plan.ToolName + "」→「" + plan.TargetName + "」造真身刀失败：" + knifeError);
                                continue;
                            }
                            if (knifeNotes != null)
                            {
                                foreach (string knifeNote in knifeNotes)
                                    warnings.Add("「" + plan.TargetName + "」" + knifeNote);
                            }
                        }
                        else
                        {
                            Solid3d box = MakeAxisBox(sizeX, sizeY, sizeZ, lo[0], lo[1], lo[2]);
                            if (box == null)
                            {
                                failed++;
                                continue;
                            }
                            knives = new List<Solid3d> { box };
                        }

                        // The clone and volume taken before the slot let a failed step fall back
                        // to the target's state before this slot when the step's own backup cannot
                        // restore it.
                        double volumeBeforeSlot = SlotVolOf(target);
                        Solid3d slotBackup = null;
                        try
                        {
                            slotBackup = (Solid3d)target.Clone();
                        }
                        catch
                        {
                        }
                        if (slotBackup == null)
                            warnings.Add("「" + plan.TargetName + "」留底失败 —— 这条槽万一炸了就还原不了，只能敲 U");

                        bool mainCut = false;
                        bool mainFailed = false;
                        bool restored = false;
                        string restoreNote = "";
                        int spareFailures = 0;
                        string mainReason = "";
                        string firstSpareReason = "";

                        for (int knifeIndex = 0; knifeIndex < knives.Count; knifeIndex++)
                        {
                            Solid3d knife = knives[knifeIndex];
                            // Each knife is first tried by SlotPreflightCut, which also yields the
                            // volume the real subtraction must reach. A failed trial on the main
                            // knife ends the slot with the target untouched; a failed trial on a
                            // margin knife only records its first reason and moves on.
                            if (!SlotPreflightCut(target, knife, out double expectedVolume, out string preflightError))
                            {
                                if (knifeIndex == 0)
                                {
                                    mainFailed = true;
                                    mainReason = "试刀没过：" + preflightError;
                                    preflightFailed++;
                                    try { knife.Dispose(); } catch { }
                                    break;
                                }
                                if (spareFailures == 0)
                                    firstSpareReason = preflightError;
                                spareFailures++;
                                try { knife.Dispose(); } catch { }
                                continue;
                            }

                            // This backup is taken before every knife, so a bad subtraction can be
                            // undone back to the previous knife rather than the whole slot.
                            double volumeBeforeStep = SlotVolOf(target);
                            Solid3d stepBackup = null;
                            try
                            {
                                stepBackup = (Solid3d)target.Clone();
                            }
                            catch
                            {
                            }

                            bool stepOk = false;
                            string stepError = "";
                            try
                            {
                                // A step passes only if SlotVolDropped accepts the volume change,
                                // the result stays above 1e-6 and it matches the preflight within
                                // a relative 1e-6. An expected 1,000,000 mm³ allows 1 mm³ of
                                // difference; a very small expected volume still allows an
                                // absolute 1e-6.
                                target.BooleanOperation(BooleanOperationType.BoolSubtract, knife);
                                double volumeAfter = SlotVolOf(target);
                                if (!SlotVolDropped(volumeBeforeStep, volumeAfter))
                                {
                                    stepError = volumeAfter < 0.0
                                        ? "落刀后量不出体积（ACIS 已把体报废）"
                                        : "落刀后体积没变小（" + volumeBeforeStep.ToString("0.###") + " → " + volumeAfter.ToString("0.###") + " mm³）";
                                }
                                else if (volumeAfter < 1e-06)
                                {
                                    stepError = "这一刀把整块板切没了（体积 " + volumeAfter.ToString("0.###") + " mm³）";
                                }
                                else if (Math.Abs(volumeAfter - expectedVolume) > Math.Max(1e-06, Math.Abs(expectedVolume) * 1e-06))
                                {
                                    stepError = "落刀结果与试刀不一致（试刀 " + expectedVolume.ToString("0.###") + " / 实际 " + volumeAfter.ToString("0.###") + " mm³）";
                                }
                                else
                                {
                                    stepOk = true;
                                }
                            }
                            catch (System.Exception ex)
                            {
                                stepError = "落刀抛了异常：" + ex.Message;
                            }
                            finally
                            {
                                // The knife is disposed whether the subtraction succeeded, failed
                                // or threw.
                                try { knife.Dispose(); } catch { }
                            }

                            // On success the step backup is no longer needed; a good main cut sets
                            // mainCut, which the outcome check below requires.
                            if (stepOk)
                            {
                                try
                                {
                                    if (stepBackup != null)
                                        stepBackup.Dispose();
                                }
                                catch
                                {
                                }
                                if (knifeIndex == 0)
                                    mainCut = true;
                                continue;
                            }

                            if (knifeIndex == 0)
                            {
                                mainFailed = true;
                                mainReason = stepError;
                            }
                            else
                            {
                                if (spareFailures == 0)
                                    firstSpareReason = stepError;
                                spareFailures++;
                            }
                            // Any failed step marks the slot as restored, which changes both the
                            // failure text and the warning chosen later.
                            restored = true;

                            bool stepRestored = false;
                            if (stepBackup != null)
                            {
                                restoreNote = RestoreSolid(target, stepBackup, volumeBeforeStep, out stepRestored);
                                try { stepBackup.Dispose(); } catch { }
                            }
                            else
                            {
                                restoreNote = "这一步之前的留底没拍成";
                            }
                            // A successful step restore stops the loop, so the remaining knives
                            // are not used. After a margin-knife failure the main cut stays in
                            // place; after a main-knife failure the target is back to its original
                            // state.
                            if (stepRestored)
                                break;

                            // If the step backup is missing or cannot be restored, the whole-slot
                            // backup is tried instead and the slot is treated as failed even when
                            // the main cut had succeeded.
                            string slotRestoreNote = RestoreSolid(target, slotBackup, volumeBeforeSlot, out _);
                            restoreNote = restoreNote + "；再退到整条槽之前：" + slotRestoreNote;
                            if (mainReason.Length == 0)
                                mainReason = "余量副本把板搞坏了、又退不回这一步之前 ⇒ 整条槽作废（" + stepError + "）";
                            mainFailed = true;
                            break;
                        }

                        // A slot counts as cut only when the main knife succeeded and nothing
                        // later forced the whole slot back.
                        if (!mainCut || mainFailed)
                        {
                            try
                            {
                                if (slotBackup != null)
                                    slotBackup.Dispose();
                            }
                            catch
                            {
                            }
                            failed++;
                            failures.Add("「" + plan.ToolName + "」→「" + plan.TargetName + "」**主刀没挖成**：" + mainReason + (restored ? "；" + restoreNote : "") + " ⇒ 这条槽**没挖**，板件保持原样" + (restored && !mainCut ? "（若上面写着还原失败，请敲 U 撤销这一批）" : ""));
                            continue;
                        }

                        try
                        {
                            if (slotBackup != null)
                                slotBackup.Dispose();
                        }
                        catch
                        {
                        }

                        // spareShortfall counts real-knife slots whose shape is right but which
                        // lost some clearance, either through a rolled-back margin cut or through
                        // margin knives that failed their trial.
                        if (realKnives)
                        {
                            realKnifeSlots++;
                            if (restored)
                            {
                                spareShortfall++;
                                warnings.Add("→「" + plan.TargetName + "」有一刀把板搞坏了、已退回「挖完主刀」的状态（槽形对、间隙少加）：" + firstSpareReason + "；" + restoreNote);
                            }
                            else if (spareFailures > 0)
                            {
                                spareShortfall++;
                                warnings.Add("→「" + plan.TargetName + "」有 " + spareFailures.ToString() + " 个余量副本**试刀就没过、一把都没往板上砍**（槽形对、间隙少加）：" + firstSpareReason);
                            }
                        }
                        cut++;

                        // The record uses the margin-adjusted working bounds. A null result is
                        // counted as unrecorded; the report says this happens when the tool sits
                        // wholly inside the board.
                        ShopDrawing.SlotMeta meta = BuildSlotMeta(plan, lo, hi, widthMargin, depthMargin);
                        if (meta != null)
                            meta.Through = plan.TurnThrough;
                        if (meta == null)
                        {
                            unrecorded++;
                        }
                        else
                        {
                            // Records are grouped by target, so each target's manifest is written
                            // once with all of its new slots.
                            if (!metaByTarget.TryGetValue(plan.TargetId, out List<ShopDrawing.SlotMeta> metas))
                            {
                                metas = new List<ShopDrawing.SlotMeta>();
                                metaByTarget[plan.TargetId] = metas;
                            }
                            metas.Add(meta);
                        }
                    }
                    catch
                    {
                        // Any other exception inside a slot counts it as failed and moves on to
                        // the next row.
                        failed++;
                    }
                }

                foreach (KeyValuePair<ObjectId, List<ShopDrawing.SlotMeta>> entry in metaByTarget)
                {
                    try
                    {
                        // Recorded and duplicate counts come back from each append, and
                        // LastSlotManifestError is read right after each call. Only the first
                        // error message is kept for the report, though every failing board is
                        // counted.
                        ShopDrawing.AppendSlotManifest((Solid3d)tr.GetObject(entry.Key, OpenMode.ForWrite), entry.Value, out int recorded, out int duplicates);
                        recordedTotal += recorded;
                        duplicateTotal += duplicates;
                        if (!string.IsNullOrEmpty(ShopDrawing.LastSlotManifestError))
                        {
                            manifestFailures++;
                            if (manifestError.Length == 0)
                                manifestError = ShopDrawing.LastSlotManifestError;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        manifestFailures++;
                        if (manifestError.Length == 0)
                            manifestError = ex.Message;
                    }
                }
                // Cuts and records are committed together here, so one undo reverts the whole run.
                tr.Commit();
            }

            // Each section of the summary appears only when its count is non-zero; the axis
            // diagnostics are added only inside the through-slot section.
            ed.WriteMessage(string.Concat(new string[]
            {
                $"\n【板件挖槽】完成：挖出 {cut} 条槽",
                unpicked > 0 ? $"，{unpicked} 条被你取消勾选" : "",
                failed > 0 ? $"，{failed} 条失败（几何异常，已跳过）" : "",
                "。",
                $"\n   余量：槽宽 +{widthMargin:0.##}（两侧各 {widthMargin / 2.0:0.###}）、槽深 +{depthMargin:0.##}（只往板里让）；槽长方向未放余量。",
                alignedCount > 0
                    ? $"\n   ★ 有 {alignedCount} 条槽的**槽深轴与邻居正交交汇**（如抽底板的槽同时插进侧板与后板）⇒"
                      + $"\n     该轴改走**对称余量** ±{widthMargin / 2.0:0.###}（= 槽宽余量的一半），使两根槽的开口边界**严丝合缝**；"
                      + $"\n     否则会像以前那样两头各差 {widthMargin / 2.0:0.###}。清单里的深度也按此口径记（出图标的尺寸与实体一致）。"
                    : "",
                extendedCount > 0
                    ? $"\n   ★ 有 {extendedCount} 条槽的**槽长轴与邻居正交交汇**（如面板/后板的槽端面要追平侧板的进深）⇒"
                      + $"\n     槽长**两端各 +{depthMargin:0.###}**（共 +{2.0 * depthMargin:0.###}），端面与侧板槽的进深边界**平齐**；"
                      + $"\n     否则会像以前那样短 {depthMargin:0.###}、剖面上两段不成一条线。清单里的槽长也按此口径记。"
                    : "",
                throughCount > 0
                    ? string.Concat(
                        $"\n   ★ 有 {throughCount} 条槽按**通槽**挖（你在清单里勾的「通 槽」）⇒"
                        + $"\n     槽长轴**两端顶到板边**，槽长 = 板在该方向的全长（**不是**把板厚打穿）；"
                        + $"\n     出图时这几条槽的引线末尾会多一个「通槽」字样。",
                        AxDiagText(axisDiag))
                    : "",
                realKnifeSlots > 0
                    ? string.Concat(
                        $"\n   ★ 有 {realKnifeSlots} 条槽的刀体（或目标板）**不是轴对齐长方体**"
                        + $"\n     ⇒ 改走「刀体真身」：槽腔 = 刀体本身（主刀）＋ 各方向的余量副本，"
                        + $"\n       逐个布尔减（⛔ 不做求并 —— 薄壳弧面上求并会 eGeneralModelingFailure，"
                        + $"\n       上一版就是栽在这 —— 四条槽一条都没挖成），"
                        + $"\n       所以**槽跟着弧面走**（老办法造的包围盒直盒在弧面上会挖成等截面槽："
                        + $"\n       弧远离料的那段凭空挖掉、弧贴近料的那段又没挖够；复算台实测最多多切 3.76 倍）。",
                        spareShortfall > 0
                            ? $"\n     ⚠ 其中 {spareShortfall} 条槽的**余量副本没能落刀**：槽形是对的、"
                              + $"\n       但装配间隙少加了那一点（逐条原因见下面点名的行）——"
                              + $"\n       ★★ q1068 起每一把余量刀都**先在副本上试过**，试不过就压根"
                              + $"\n          **没往板上砍** ⇒ 板一定还在、只是少了那点间隙。"
                              + $"\n          要精确间隙就调大余量重挖，或手工修一下那个面。"
                            : "",
                        "\n     ⚠ 清单里这几行的宽/深/长仍是**包围盒包络值**，不等于实物槽的尺寸。")
                    : "",
                preflightFailed > 0
                    ? $"\n   ⚠ 有 {preflightFailed} 对**预演没过**：落刀前拿副本试算了一次，ACIS 说做不了 ⇒"
                      + $"\n     **这一对的原件一个字节没动、这条槽没挖**（哪一对、为什么，见下面点名的行）。"
                      + $"\n     ★ 这就是上一版「条子凭空消失」的病根：以前是先把真身减坏再回头看结果，"
                      + $"\n       现在是先拿副本试，试不过就压根不动它。"
                      + $"\n     ★★ q1068 起**每一把刀（主刀 + 每个余量副本）都要过这一关**，"
                      + $"\n       落刀后还要和试刀结果对体积，对不上就当场退回这一步之前。"
                      + $"\n     ★ 命令行里若出现「对实体或曲面体的布尔运算失败。Error Code Number is xxx」，"
                      + $"\n       那多半是**预演**打出来的 —— 结论看上面这几行，别被那行吓到。"
                    : "",
                "\n   刀体本体未改动、未留副本；目标板的编号/工艺名/孔清单都还在（布尔减是原地改实体）。\n   ★ 整条命令一次提交 → 后悔了敲 CAD 的 U 即可全部退回。",
            }));

            // The line about slot records is printed only when at least one slot was cut;
            // duplicates and enclosed cavities are listed beside it.
            if (cut > 0)
            {
                ed.WriteMessage(string.Concat(
                    $"\n   已记录 {recordedTotal} 条槽到目标板（`PELTAREN_3D_SLOTS`），出三视图时它们会带尺寸。",
                    duplicateTotal > 0 ? $"\n   · 另有 {duplicateTotal} 条判定为**与已有记录重复**（老图重挖一遍就是这种情况），未重复记录。" : "",
                    unrecorded > 0 ? $"\n   ⚠ 有 {unrecorded} 条**没记**：刀体整个埋在里面、没穿出板面 → 那是封闭内腔不是槽，记下来也量不到尺寸。" : ""));
                if (manifestFailures > 0)
                {
                    ed.WriteMessage(string.Concat($"\n   ⚠ 有 {manifestFailures} 块板的槽清单**写失败**：{manifestError}", "\n      （实体几何已经挖好了，只是没留下记录 → 出图时这几条槽不会标注。请把这条消息发给阿明。）"));
                }
            }

            // Scan notes and skip counts are printed after the summary, followed by each named
            // failure and then each warning.
            foreach (string note in notes)
                ed.WriteMessage("\n   · " + note);
            if (notBoardLike > 0)
                ed.WriteMessage($"\n   ⚠ 有 {notBoardLike} 块刀体不像板（最薄向超过 60mm）—— 请核对上面清单一不一样。");
            if (ambiguousPairs > 0)
                ed.WriteMessage($"\n   · 另有 {ambiguousPairs} 对因为「分不清哪一轴是板厚 / 槽长」被跳过（多半是方料或尺寸太接近）。");
            if (touchingOnly > 0)
                ed.WriteMessage($"\n   · 另有 {touchingOnly} 对只是**贴着没嵌进去**，挖不出槽，已跳过。");
            foreach (string failure in failures)
                ed.WriteMessage("\n   ⚠ " + failure);
            foreach (string warning in warnings)
                ed.WriteMessage("\n   ⚠ " + warning);

            try
            {
                // Regen refreshes the display after the changes, and any error it raises is
                // ignored.
                ed.Regen();
            }
            catch
            {
            }
        }
    }
}
