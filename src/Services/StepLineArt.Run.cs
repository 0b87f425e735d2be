/*
 * Builds flat isometric line art for the step groups found on the PELTAREN_STEP layer and returns
 * a Chinese report describing the outcome. Run first checks that the editor is inside a layout
 * viewport. It then purges leftover temporary pieces, collects the step groups and filters them by
 * the requested step numbers. Hardware blocks are exploded into temporary solids so that SOLPROF
 * projects them together with the boards. Each group is aimed from the southwest isometric
 * direction and profiled, sometimes also solid by solid, and the temporary solids are then erased.
 * One locked transaction then flattens the output, rebuilds annotations, draws occluded dashes,
 * stacks the groups below the existing content, labels hardware and switches off new PH layers,
 * after which the view zooms to the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcColor = Autodesk.AutoCAD.Colors.Color;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Peltaren.Services
{
    #region 第 4 步：出线稿（SOLPROF）

    internal static partial class StepLineArt
    {
        /// <summary>出线稿总入口。wantSteps 为空时出全部；返回逐步说明文本。</summary>
        public static string Run(Database db, Editor ed, string[] wantSteps)
        {
            // log holds both the early-exit messages and the final report. The purge and hardware
            // notes are appended before the main heading, so they appear at the top of the
            // returned text.
            var log = new StringBuilder();
            // The active document is needed later for LockDocument. With no active document the
            // method returns before any transaction starts, so nothing is touched.
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return "没有活动文档。";

            string spaceName;
            bool inViewport;
            // Judging by the two messages below, a false result means either Model space or a
            // layout still in paper space (CVPORT 1). spaceName tells these cases apart, and both
            // outputs are reused later in the no-groups message.
            if (!SpaceAllowsLineArt(out spaceName, out inViewport))
            {
                // Both early exits return before any transaction starts, so the drawing is left
                // exactly as it was.
                if (IsModelSpace(spaceName))
                {
                    log.AppendLine();
                    log.AppendLine("没有出线稿 —— 现在在【模型】空间，SOLPROF 跑不了。");
                    log.AppendLine("  证据：当前布局 = Model。");
                    log.AppendLine("  这是 CAD 自己的规矩：SOLPROF 只能在布局里用。");
                    log.AppendLine("  你要做的：① 切到一个布局  ② 双击布局里的视口（状态栏出现 MSPACE）  ③ 再跑一次 -4。");
                    log.AppendLine("  图上的东西一个字节都没动：你做的步骤、3D 副本都还在原地。");
                    return log.ToString();
                }
                log.AppendLine();
                log.AppendLine("没有出线稿 —— 已经在布局【" + spaceName + "】，但还没进视口。");
                log.AppendLine("  证据：CVPORT = 1（1 表示还在纸空间）。");
                log.AppendLine("  你要做的：双击布局里的视口（或敲 MSPACE），再跑一次 -4。");
                log.AppendLine("  图上的东西一个字节都没动。");
                return log.ToString();
            }

            // 扫掉上次中途中断留下的缓存碎件
            int purged = 0;
            // Ids are gathered first and erased in a second pass, so the model space record is not
            // changed while it is being enumerated. Only entities on PELTAREN_STEP that carry the
            // temporary mark are erased. If anything throws, the transaction is not committed and
            // the count is reset, so the report never claims a purge that did not persist.
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var space = (BlockTableRecord)tr.GetObject(CommandsPanelIso.ModelSpaceId(db, tr), OpenMode.ForWrite);
                    var stale = new List<ObjectId>();
                    foreach (ObjectId id in space)
                    {
                        Entity ent;
                        // An id that fails to open is skipped instead of aborting the whole purge
                        // scan.
                        try { ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                        catch { continue; }
                        if (ent != null && !ent.IsErased
                            && string.Equals(ent.Layer, "PELTAREN_STEP", StringComparison.Ordinal)
                            && HasTmpMark(ent))
                            stale.Add(id);
                    }
                    foreach (ObjectId id in stale)
                    {
                        try
                        {
                            // A failed erase is swallowed and not counted, so purged only reflects
                            // erasures that succeeded inside this transaction.
                            tr.GetObject(id, OpenMode.ForWrite).Erase();
                            purged++;
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }
            catch
            {
                purged = 0;
            }
            if (purged > 0)
                log.AppendLine("（先清了上次出线稿残留的 " + purged + " 个缓存碎件 —— 中途中断留下的，已按标记扫掉。）");

            // contentMinY and contentCx are used later during stacking as the top reference and
            // the column centre. When hasContent is false, stacking starts from the origin
            // instead.
            double contentMinY = 0d, contentCx = 0d;
            bool hasContent = false;
            var groups = new List<Group>();
            // untagged counts products that lack a step number and is reported at the end.
            // layerCount is the total number of entities on PELTAREN_STEP and is used only to word
            // the empty case.
            int untagged = 0, layerCount = 0;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    CommandsPanelIso.TryGetContentExtents(db, tr, out contentMinY, out contentCx, out hasContent);
                    CollectGroups(db, tr, groups, out untagged, out layerCount);
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // Any purge done above has already committed, so a failure here reports only the
                // exception message.
                return "收集步骤产物失败：" + ex.Message;
            }

            if (groups.Count == 0)
            {
                log.AppendLine();
                log.AppendLine("没有出线稿 —— 图层 PELTAREN_STEP 上没找到步骤产物。");
                log.AppendLine("  证据：当前空间 = " + spaceName + "（CVPORT = " + (inViewport ? ">1，已在视口里" : "1")
                    + "）；图层 PELTAREN_STEP 上一共 " + layerCount + " 个图元；能认出来的步骤分组 0 个。");
                // layerCount separates a drawing with no step products at all from one whose
                // products carry neither a step number nor a recognisable 第N步 marker.
                if (layerCount == 0)
                {
                    log.AppendLine("  结论：这张图上还没有任何步骤产物 —— 出线稿没东西可出。");
                    log.AppendLine("  你要做的：先去「分  步」页按「生成这一步」（= 命令行 -3）做一步，再回来出线稿。");
                }
                else
                {
                    log.AppendLine("  结论：层上有东西，但一个步号都认不出来 —— 它们既没有步号 XData，也没有能被认出的 `第N步` 标记文字（老产物或标记被手工改过）。");
                    log.AppendLine("  你要做的：看一眼图层 PELTAREN_STEP 上有没有写着 `第N步 …` 的文字；没有就重跑一次 -3 生成一个新步骤。");
                }
                log.AppendLine("  图上的东西一个字节都没动。");
                return log.ToString();
            }

            var picked = new List<Group>();
            var notFound = new List<string>();
            // A null or empty request selects every group in the order CollectGroups returned
            // them. The layout pass sorts by step number later in either case.
            if (wantSteps == null || wantSteps.Length == 0)
            {
                picked.AddRange(groups);
            }
            else
            {
                foreach (string want in wantSteps)
                {
                    int no;
                    // Accepts both a bare number and the 第N步 form. For example, "第3步" trims to "3"
                    // and parses as 3. A null entry is treated as empty, and any unparsable entry
                    // goes to notFound.
                    if (!int.TryParse((want ?? "").Trim().TrimStart('第').TrimEnd('步'), out no))
                    {
                        notFound.Add(want);
                        continue;
                    }
                    // Asking for the same step twice selects it only once. Unknown numbers are
                    // listed at the end of the report but do not stop the run.
                    Group match = groups.FirstOrDefault(x => x.No == no);
                    if (match == null)
                        notFound.Add(want);
                    else if (!picked.Contains(match))
                        picked.Add(match);
                }
                picked.Sort((a, b) => a.No.CompareTo(b.No));
            }

            // At least one group exists by this point, so this branch is reached only when every
            // requested number failed.
            if (picked.Count == 0)
            {
                log.AppendLine();
                log.AppendLine("没有出线稿 —— 你填的步号在图上一个都对不上。");
                log.AppendLine("  图上现有的步骤号：" + string.Join("、", groups.Select(g => g.No.ToString()).ToArray()));
                log.AppendLine("  你要做的：按上面的号重填一次。");
                return log.ToString();
            }

            // installedBefore is built from every group, not just the picked ones, so earlier
            // steps are taken into account even when they are not being drawn.
            Dictionary<int, HashSet<string>> installedBefore = InstalledBeforeByStep(groups);
            // hwPieces and hiddenSolids are keyed by Group instance and are filled only for groups
            // that actually have exploded pieces or invisible solids. That is why later lookups
            // use TryGetValue.
            var hwPieces = new Dictionary<Group, List<ObjectId>>();
            var hiddenSolids = new Dictionary<Group, HashSet<ObjectId>>();
            int hwBlocks = 0, hwSolids = 0, hwNonSolid = 0, hwHidden = 0, hiddenSolidCount = 0;
            var tempPieces = new List<ObjectId>();
            // hwTags is keyed by step number. Each entry records one visible hardware block whose
            // kind could be read.
            var hwTags = new Dictionary<int, List<HwTag>>();

            // 五金款块炸成临时三维实体，随板一起投影
            try
            {
                // The whole hardware pass runs in one transaction. If an exception escapes the
                // inner catches, the outer catch swallows it, nothing is committed, and the run
                // continues without reporting the error.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var space = (BlockTableRecord)tr.GetObject(CommandsPanelIso.ModelSpaceId(db, tr), OpenMode.ForWrite);
                    foreach (Group grp in picked)
                    {
                        var pieces = new List<ObjectId>();
                        foreach (ObjectId id in grp.Extras)
                        {
                            BlockReference blockRef;
                            try { blockRef = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference; }
                            catch { blockRef = null; }
                            // Only block references that carry the hardware mark are handled here;
                            // every other extra is skipped.
                            if (blockRef == null || !HasHardwareMark(tr, id))
                                continue;
                            hwBlocks++;
                            // An invisible hardware block belongs to a step that does not show it.
                            // It is counted in hwHidden and is neither tagged nor projected.
                            if (!blockRef.Visible)
                            {
                                hwHidden++;
                                continue;
                            }
                            try
                            {
                                // Tagging is independent of projection. A failure reading the kind
                                // or the extents only loses the tag, and the block is still
                                // exploded below. A block with an empty kind gets no tag.
                                string kind = ReadHardwareKind(blockRef);
                                if (!string.IsNullOrEmpty(kind))
                                {
                                    List<HwTag> tags;
                                    if (!hwTags.TryGetValue(grp.No, out tags))
                                    {
                                        tags = new List<HwTag>();
                                        hwTags[grp.No] = tags;
                                    }
                                    // The tag keeps the block's 3D insertion point and, where it
                                    // can be read, its extents. DrawHwLetters uses these later,
                                    // together with the final layout and the view axes.
                                    var tag = new HwTag(kind, blockRef.Position);
                                    try { tag.SetBox(blockRef.GeometricExtents); }
                                    catch { }
                                    // Earlier marks hardware that was already installed in an
                                    // earlier step. The report counts these in hwEarlier and gives
                                    // them no letter.
                                    tag.Earlier = ReadHwOld(blockRef);
                                    tags.Add(tag);
                                }
                            }
                            catch { }
                            var exploded = new List<Entity>();
                            int skipped = 0;
                            // Nested blocks are exploded recursively starting at depth 0.
                            // Non-solid fragments are only counted in skipped. The count added to
                            // hwSolids is the number of solids that AppendExplodedPieces placed
                            // into model space and recorded in pieces.
                            CollectExplodedPieces(blockRef, exploded, ref skipped, 0);
                            hwNonSolid += skipped;
                            hwSolids += AppendExplodedPieces(exploded, space, tr, pieces);
                        }

                        // Invisible board solids are collected so they can be excluded from
                        // SOLPROF, because the line art only shows what the step displays.
                        var hidden = new HashSet<ObjectId>();
                        foreach (ObjectId id in grp.Solids)
                        {
                            try
                            {
                                var ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                                if (ent != null && !ent.Visible)
                                    hidden.Add(id);
                            }
                            catch { }
                        }
                        if (hidden.Count > 0)
                        {
                            hiddenSolids[grp] = hidden;
                            hiddenSolidCount += hidden.Count;
                        }
                        // tempPieces gathers exploded solids across all groups so they can be
                        // erased together at the end. They must survive until every SOLPROF run is
                        // done, because those runs take them as input.
                        if (pieces.Count > 0)
                            hwPieces[grp] = pieces;
                        tempPieces.AddRange(pieces);
                    }
                    tr.Commit();
                }
            }
            catch { }

            if (hwBlocks > 0)
                log.AppendLine("（本步线稿已含五金件：" + hwBlocks + " 个款块五金已炸成 " + hwSolids + " 个三维实体随板投影 —— 原块不动，出完即删。"
                    + (hwNonSolid > 0 ? "另有 " + hwNonSolid + " 个非实体碎件没喂投影（如实记）。" : "")
                    + "q28 的「五金不进线稿」已按 10-26 拍板取消。）");
            if (hwHidden > 0 || hiddenSolidCount > 0)
                log.AppendLine("（本步**不显示**的五金没进投影：藏着的款块 " + hwHidden + " 个、示意实体 " + hiddenSolidCount
                    + " 个 —— 线稿只提本步装的东西（如装杆步：只有杆，没有锁扣/木塞）。）");

            // (-1, -1, 1) normalised is roughly (-0.577, -0.577, 0.577), the southwest isometric
            // direction. axisX and axisY are the screen axes later used to flatten the projected
            // geometry onto XY.
            Vector3d viewDir = new Vector3d(-1d, -1d, 1d).GetNormal();
            Vector3d axisX, axisY;
            CommandsViewsFlat.ViewAxes(viewDir, out axisX, out axisY);
            var jobs = new List<GroupJob>();
            var failures = new List<string>();
            // PH layer names are captured before any SOLPROF run. This lets layers created by
            // these runs be told apart from existing ones when layers are switched off later.
            List<string> phBefore = SnapshotPhLayerNames(db);
            // Both stopwatches accumulate across groups. Each one wraps only the solo SOLPROF
            // calls or only the dashed-line passes, and the totals are printed in the report.
            var soloWatch = new Stopwatch();
            var dashWatch = new Stopwatch();
            int soloSkipped = 0, shortDropped = 0;

            // 逐组 SOLPROF
            foreach (Group grp in picked)
            {
                List<ObjectId> pieces;
                hwPieces.TryGetValue(grp, out pieces);
                // The feed is the group's board solids minus the invisible ones, plus the
                // temporary hardware solids. A group with every solid hidden and no hardware ends
                // up empty and is recorded as a failure.
                var feed = new List<ObjectId>(grp.Solids);
                HashSet<ObjectId> hidden;
                if (hiddenSolids.TryGetValue(grp, out hidden))
                    feed.RemoveAll(hidden.Contains);
                if (pieces != null)
                    feed.AddRange(pieces);

                if (feed.Count == 0)
                {
                    failures.Add("第 " + grp.No + " 步：该步没有可投影的实体，无法投影");
                    continue;
                }
                Extents3d box;
                if (!TryExtents(db, feed, out box))
                {
                    failures.Add("第 " + grp.No + " 步：取不到几何范围");
                    continue;
                }

                Point3d lo = box.MinPoint, hi = box.MaxPoint;
                var center = new Point3d((lo.X + hi.X) * 0.5, (lo.Y + hi.Y) * 0.5, (lo.Z + hi.Z) * 0.5);
                double halfX = (hi.X - lo.X) * 0.5, halfY = (hi.Y - lo.Y) * 0.5, halfZ = (hi.Z - lo.Z) * 0.5;
                // The camera distance is 2.5 times the half-diagonal of the feed's box. For a 200
                // × 100 × 20 box the half-diagonal is √(100² + 50² + 10²) ≈ 112.2, giving about
                // 280.6. A degenerate box falls back to 100.
                double distance = Math.Sqrt(halfX * halfX + halfY * halfY + halfZ * halfZ) * 2.5;
                if (distance < 1e-06)
                    distance = 100d;

                // The viewport is aimed at this group before SOLPROF because the profile depends
                // on the current view. A failure here is recorded per step, and the other steps
                // still run.
                if (!CommandsPanelIso.SetViewDirection(ed, center, viewDir, distance))
                {
                    failures.Add("第 " + grp.No + " 步：设置视口视角失败（确认已 MSPACE）");
                    continue;
                }

                List<ObjectId> profIds = CommandsPanelIso.SolprofGroup(ed, feed);
                // The implied selection is cleared after each run so the next run, or the user's
                // next command, starts with nothing preselected. A failure to clear it is ignored.
                try { ed.SetImpliedSelection(new ObjectId[0]); }
                catch { }
                if (profIds.Count == 0)
                {
                    failures.Add("第 " + grp.No + " 步：SOLPROF 没产出线稿（该组是否在视口可见范围内）");
                    continue;
                }

                List<ObjectId> soloIds = null;
                int soloRuns = 0;
                // Solo runs profile one solid at a time. Per the report, each solid's own
                // projection becomes the basis for its occluded dashes. Board solids are always
                // run, while a hardware piece is run only when SolidOccluded judges it hidden
                // along viewDir. Runs beyond MaxSoloPerStep are skipped and counted, so their
                // dashes are not drawn.
                if (feed.Count >= 2)
                {
                    List<KeyValuePair<ObjectId, Extents3d>> boxes = CollectSolidBoxesWithId(db, feed);
                    if (boxes.Count >= 2)
                    {
                        var boardIds = new HashSet<ObjectId>(grp.Solids);
                        soloIds = new List<ObjectId>();
                        for (int n = 0; n < boxes.Count; n++)
                        {
                            if (!boardIds.Contains(boxes[n].Key) && !SolidOccluded(boxes, n, viewDir))
                                continue;
                            if (soloRuns >= MaxSoloPerStep)
                            {
                                soloSkipped++;
                                continue;
                            }
                            soloWatch.Start();
                            soloIds.AddRange(CommandsPanelIso.SolprofGroup(ed, new ObjectId[] { boxes[n].Key }));
                            soloWatch.Stop();
                            try { ed.SetImpliedSelection(new ObjectId[0]); }
                            catch { }
                            soloRuns++;
                        }
                        // soloIds stays null rather than empty when no solo run happened, matching
                        // the null check made before flattening.
                        if (soloRuns == 0)
                            soloIds = null;
                    }
                }
                // SoloRuns is added to soloTotal only in the dashed pass, so the report counts
                // only runs whose output was used.
                jobs.Add(new GroupJob { G = grp, ProfIds = profIds, SoloIds = soloIds, Feed = feed, SoloRuns = soloRuns });
            }

            // The exploded hardware solids are erased in their own transaction once every SOLPROF
            // run has finished. The original blocks are untouched, and erase failures are
            // swallowed so that cleanup never stops the run.
            if (tempPieces.Count > 0)
            {
                try
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in tempPieces)
                        {
                            try { tr.GetObject(id, OpenMode.ForWrite).Erase(); }
                            catch { }
                        }
                        tr.Commit();
                    }
                }
                catch { }
            }

            // jobs only holds groups whose SOLPROF run produced output, so reaching this branch
            // means every picked step failed. The temporary pieces have already been erased.
            if (jobs.Count == 0)
            {
                log.AppendLine();
                log.AppendLine("没有出线稿 —— 所有被点名的步骤都没产出线稿。");
                foreach (string why in failures)
                    log.AppendLine("  " + why);
                return log.ToString();
            }

            var laid = new List<Laid>();
            var phLayers = new List<string>();
            int phOff = 0, soloTotal = 0, dashTotal = 0, hwLetters = 0, hwCrowded = 0, hwEarlier = 0, blockedEdges = 0;
            try
            {
                // Everything from flattening to switching off PH layers commits together in this
                // locked transaction. Any exception leaves all of it uncommitted and returns the
                // error text.
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    ObjectId spaceId = CommandsPanelIso.ModelSpaceId(db, tr);
                    // Returning here disposes the transaction without Commit, so nothing from this
                    // pass is kept.
                    if (spaceId.IsNull)
                        return "取模型空间失败（布局里 CurrentSpaceId 是图纸空间，这里已显式取模型空间仍失败）。";
                    var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite);
                    // The line layer (colour 7, Continuous) must exist before rebuilt annotations
                    // are placed on it.
                    CommandsPanelIso.EnsureLayer(db, tr, LineLayer, 7, "Continuous", -1d);
                    StepPlanData plan = StepPlan.Load(db, tr);
                    // rowOf returns the step's row from the step plan, or null when there is no
                    // plan or no matching row. The spacing helpers receive that row, and the
                    // report uses the null case to mean the global defaults.
                    Func<int, StepRow> rowOf = no => plan != null ? plan.Find(no) : null;

                    foreach (GroupJob job in jobs)
                    {
                        List<Extents3d> boards = CollectSolidBoxes(db, tr, job.G.Solids);
                        List<ObjectId> flat = job.ProfIds;
                        // Solo output is flattened together with the main profile so both lie in
                        // the same plane. A new list is built so that job.ProfIds itself keeps
                        // only the main profile.
                        if (job.SoloIds != null && job.SoloIds.Count > 0)
                        {
                            flat = new List<ObjectId>(job.ProfIds);
                            flat.AddRange(job.SoloIds);
                        }
                        CommandsPanelIso.FlattenGroup(tr, flat, axisX, axisY, viewDir);

                        int rings, skipCircle, hiddenSegs, oldKeys, oldRings;
                        ObjectId tagId;
                        // Per the report, boards installed in earlier steps get no number label or
                        // ring. RebuildExtras returns counts of these omissions in oldKeys and
                        // oldRings, along with the new annotation ids and the step tag id.
                        List<Point3d> oldAnchors = OldBoardAnchors(tr, job.G, installedBefore);
                        List<ObjectId> extras = RebuildExtras(db, tr, space, job.G, axisX, axisY, viewDir, boards, oldAnchors,
                            out rings, out skipCircle, out hiddenSegs, out oldKeys, out oldRings, out tagId);

                        if (job.ProfIds != null && job.ProfIds.Count > 0)
                        {
                            int dashes, dropped, blocked;
                            dashWatch.Start();
                            // The dashes are added to extras so they move with the group during
                            // stacking. dropped counts discarded short fragments and blocked
                            // counts edges converted to dashes; both go into the report totals.
                            List<ObjectId> dashed = DrawOccludedDashed(db, tr, space, job.ProfIds, job.SoloIds, out dashes, out dropped, out blocked);
                            dashWatch.Stop();
                            extras.AddRange(dashed);
                            soloTotal += job.SoloRuns;
                            dashTotal += dashes;
                            shortDropped += dropped;
                            blockedEdges += blocked;
                        }

                        // tagGap stays 0 when the group has no tag, which keeps this group out of
                        // the common tag-gap summary.
                        double tagGap = 0d;
                        if (!tagId.IsNull)
                            PlaceStepTag(db, tr, tagId, job.ProfIds, extras, out tagGap, rowOf(job.G.No));

                        // all is everything that moves as one unit during stacking: the profile
                        // blocks plus the rebuilt extras, dashes and tag. A group whose extents
                        // cannot be read is left out of both the layout and the per-group report.
                        var all = new List<ObjectId>(job.ProfIds);
                        all.AddRange(extras);
                        Extents3d ext;
                        if (!TryExtents(db, all, out ext) || all.Count == 0)
                            continue;

                        // W, H, Cx and Cy are measured from the flattened geometry before it is
                        // moved. Dashes counts Line entities among the original extras, while
                        // Drawn counts Lines among the newly built ones.
                        laid.Add(new Laid
                        {
                            No = job.G.No,
                            UsedTagGapY = tagGap,
                            Ids = all,
                            W = ext.MaxPoint.X - ext.MinPoint.X,
                            H = ext.MaxPoint.Y - ext.MinPoint.Y,
                            Cx = (ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
                            Cy = (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5,
                            Dashes = job.G.Extras.Count(x => IsOfType(db, tr, x, "Line")),
                            Drawn = extras.Count(x => IsOfType(db, tr, x, "Line")),
                            Rings = rings,
                            OldKeys = oldKeys,
                            OldRings = oldRings,
                            SkipCircle = skipCircle,
                            HiddenSegs = hiddenSegs,
                            Pv = job.ProfIds.Count
                        });
                    }

                    // Groups are laid out by step number, whatever order the steps were requested
                    // in.
                    if (laid.Count > 1)
                        laid.Sort((a, b) => a.No.CompareTo(b.No));

                    // 竖向往下排：第 1 步在最上
                    if (laid.Count > 0)
                    {
                        // The first group's top sits lead below the lowest existing content, or
                        // below 0 if there is none. For example, with contentMinY = 0, lead = 50
                        // and a first height of 300, its centre goes to −200. With a gap of 80
                        // read from the next step's row, the next top is −50 − 300 − 80 = −430.
                        double lead = StepLeadY(rowOf(laid[0].No));
                        laid[0].UsedLeadY = lead;
                        double top = (hasContent ? contentMinY : 0d) - lead;
                        double colX = hasContent ? contentCx : 0d;
                        for (int n = 0; n < laid.Count; n++)
                        {
                            Laid one = laid[n];
                            double newCy = top - one.H * 0.5;
                            // Each group is moved by the difference between its old and new
                            // centre, so every group is centred horizontally on colX.
                            CommandsPanelIso.MoveGroup(tr, one.Ids, colX - one.Cx, newCy - one.Cy, 0d);
                            one.NewCx = colX;
                            one.NewCy = newCy;
                            if (n + 1 < laid.Count)
                            {
                                // Each gap comes from the row of the lower step, and is stored on
                                // that step so the report can summarise it.
                                double gap = StepGapY(rowOf(laid[n + 1].No));
                                laid[n + 1].UsedGapY = gap;
                                top -= one.H + gap;
                            }
                        }
                    }

                    // Hardware letters are drawn only after stacking because they must follow each
                    // group's final position.
                    if (laid.Count > 0 && hwTags.Count > 0)
                        hwLetters = DrawHwLetters(db, tr, space, laid, hwTags, axisX, axisY, out hwCrowded, out hwEarlier);

                    // PH layers are collected from SOLPROF block references whose layer names
                    // start with PH (case-insensitive), plus any PH layer that appeared since the
                    // snapshot. Each name is recorded only once.
                    foreach (GroupJob job in jobs)
                    {
                        foreach (ObjectId id in job.ProfIds)
                        {
                            try
                            {
                                var blockRef = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                                if (blockRef == null)
                                    continue;
                                string layer = blockRef.Layer ?? "";
                                if (layer.StartsWith("PH", StringComparison.OrdinalIgnoreCase) && !phLayers.Contains(layer))
                                    phLayers.Add(layer);
                            }
                            catch { }
                        }
                    }
                    try
                    {
                        foreach (string name in SnapshotPhLayerNames(db))
                        {
                            if (!phBefore.Contains(name) && !phLayers.Contains(name))
                                phLayers.Add(name);
                        }
                    }
                    catch { }

                    // PH layers are switched off, never deleted. Names missing from the layer
                    // table are skipped, and phOff counts only the layers actually switched off.
                    if (phLayers.Count > 0)
                    {
                        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                        foreach (string name in phLayers)
                        {
                            if (!layers.Has(name))
                                continue;
                            try
                            {
                                ((LayerTableRecord)tr.GetObject(layers[name], OpenMode.ForWrite)).IsOff = true;
                                phOff++;
                            }
                            catch { }
                        }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // Line art blocks created before the failure may remain in the drawing, so the
                // message points to U.
                return "出线稿中途失败：" + ex.Message + "\n（已生成的线稿块可能还在图上，可用 U 撤回）";
            }

            // The zoom target is the union of each laid group's extents, re-read after commit.
            // Groups whose extents cannot be read are left out, and any failure here only skips
            // the zoom.
            if (laid.Count > 0)
            {
                try
                {
                    var total = new Extents3d();
                    bool any = false;
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (Laid one in laid)
                        {
                            Extents3d ext;
                            if (!TryExtents(db, one.Ids, out ext))
                                continue;
                            if (!any)
                            {
                                total = ext;
                                any = true;
                            }
                            else
                            {
                                total.AddExtents(ext);
                            }
                        }
                        tr.Commit();
                    }
                    if (any)
                        CommandsPanelIso.ZoomToExtents(total);
                }
                catch { }
            }

            // Only positive values are gathered, so the first group, which has no gap above it,
            // never affects the gap summary.
            var gaps = new List<double>();
            var tagGaps = new List<double>();
            foreach (Laid one in laid)
            {
                if (one.UsedGapY > 0d)
                    gaps.Add(one.UsedGapY);
                if (one.UsedTagGapY > 0d)
                    tagGaps.Add(one.UsedTagGapY);
            }
            // A zero from CommonOrZero switches the wording below to "per-step values" instead of
            // printing a single number in millimetres.
            double commonGap = CommonOrZero(gaps);
            double commonTagGap = CommonOrZero(tagGaps);
            // Falls back to the global lead (StepLeadY with no row) when no group was laid out.
            double leadUsed = laid.Count > 0 ? laid[0].UsedLeadY : StepLeadY(null);
            string gapText = commonGap > 0d ? N(commonGap) + " mm" : "按各步自己设的值（这些步在表里逐行设过）";
            string tagGapText = commonTagGap > 0d ? N(commonTagGap) + " mm" : "按各步自己设的值（这些步在表里逐行设过）";

            log.AppendLine();
            log.AppendLine("════ 出线稿（第 7 条：实体留在原地，线稿另放旁边）════");
            log.AppendLine("本步点名 " + picked.Count + " 个步骤（图上共 " + groups.Count + " 步）"
                + (picked.Count < groups.Count ? "，只出了点名的这几步" : "，全出"));
            log.AppendLine("视角：西南等轴测（与你做步骤定义时同向）→ 已压平到 XY 平面");

            // StepHwNo is read defensively. Mode 2 is worded as merged "letter × count", and any
            // other value as one letter per piece.
            if (hwLetters > 0 || hwEarlier > 0)
            {
                int hwNoMode = 0;
                try { hwNoMode = PluginSettings.StepHwNo; }
                catch { }
                log.AppendLine("五金字母：标了 " + hwLetters + " 处（" + (hwNoMode == 2 ? "同类合并 `字母×数量`" : "逐件各一个字母")
                    + "，图层 PELTAREN_STEP_HWNO）—— 字母表**全局统一**：杆=" + HwLetterOf("杆") + "、锁扣=" + HwLetterOf("锁扣")
                    + "、木塞=" + HwLetterOf("木塞") + "（换哪一步都是这套，跟说明书五金清单对得上）。");
                if (hwEarlier > 0)
                    log.AppendLine("\u3000\u3000另有 " + hwEarlier + " 枚是**之前步骤已经装过、这一步又画了一遍**的（已装重画）—— 按你说的「只统计本步正在安装的」，这些**不计数、不标字母**。");
                if (hwCrowded > 0)
                    log.AppendLine("\u3000\u3000其中 " + hwCrowded + " 处周围八个方向都被线条穿过 —— 已按「五金正上方」兜底，图上可能压线（把该处线条挪开或减少同一位置五金即可）。");
            }

            log.AppendLine("朝向：已修正为不镜像 —— 世界 +X 朝右、+Y 朝上，与你屏幕上看到的西南等轴测一致（等轴测的经典朝向：+X 右上、+Y 左上）。");
            log.AppendLine();
            log.AppendLine("【每一组线稿】");
            foreach (Laid one in laid)
            {
                log.AppendLine("  第 " + one.No + " 步：SOLPROF 块 " + one.Pv + " 个（可见线 PV / 隐藏线 PH），孔轴线 " + one.Dashes
                    + " 条 → 画 " + one.Drawn + " 段"
                    + (one.HiddenSegs > 0 ? "（被板件挡住 " + one.HiddenSegs + " 段 → 虚线）" : "")
                    + "，编号 " + one.Rings + " 个（各带外圈）"
                    + (one.SkipCircle > 0 ? "，孔心圆略过 " + one.SkipCircle + " 个" : ""));
            }
            log.AppendLine("  说明：引线 / 孔轴线**一律画出来**（被板件挡住的那几段画到 PELTAREN_STEP_HID 层，虚线，不会消失）。★ 五金**不参与**遮挡：二维线框里没有填充体积，三维五金挡不住任何线 ——上一版拿五金的外接盒去裁，引线整条都在五金盒里 ⇒ 一条不剩，已撤销。要被挡判断用的是「视线方向上的前后关系」（从线上一点朝相机走，撞到哪块板就被哪块板挡），不是「这条线自己在不在板里面」—— 后者对孔轴线永不命中，因为它的两端就是两块板各自的孔心，板一让开，整根线都在空气里。");
            log.AppendLine("  说明：「孔到孔那根虚线」（孔轴线）的疏密由本机设置里的「线稿虚线周期」定，当前全局 " + N(StepAssembly.StepDashPeriodMm(0d))
                + " mm（某一步想跟别人不一样，也能在步骤表那一行单独设）；实体比例按「每段自己」的长度反算：段比 2 个周期还短时，改成「这一段放 3 个划」—— 否则一段只落进一个划里，看着就是实线。只影响新出的线稿；SOLPROF 的 PH 隐藏层本次已自动关闭（见下面 PH 那条），它的线型设置插件不碰 —— 要看得见 PH 在图层管理器手动开。");
            log.AppendLine("  说明：步骤标记（第N步 …）已摆到每组线稿的「正下方居中」，顶边离图形下边界 " + tagGapText
                + "。这是「线稿平面上的下方」（纸面下方）；`-3` 那个「下方」是模型坐标系的 -Y，一经等轴测投影就斜到图形右边去了。");
            log.AppendLine("  说明：编号外圈画、孔心圆不画 —— 两件事不冲突。外圈与编号文字同一套口径（只搬位置、不搬朝向），照原半径画成正圆即可；孔心圆不画的理由两条 —— ① SOLPROF 已经把孔的真实轮廓（上下口 + 两侧母线）画出来了，再叠孔心圆是重复；② 圆压平后的真形是椭圆，照原半径画会高出板面一大截。");

            // The WIPEOUT note is printed only when at least one ring was drawn across all laid
            // groups.
            int ringTotal = laid.Sum(x => x.Rings);
            if (ringTotal > 0)
                log.AppendLine("  说明：编号外圈底下已垫 WIPEOUT 遮罩（共 " + ringTotal + " 处）—— 圈底下的图形不再透出来，遮罩都垫在最底层，随组一起移动；遮罩边显不显仍归图库面板的「遮罩边」开关管。");

            // Omitted board numbers and rings are summed across groups so the note appears once,
            // with overall totals.
            int oldKeyTotal = 0, oldRingTotal = 0;
            foreach (Laid one in laid)
            {
                oldKeyTotal += one.OldKeys;
                oldRingTotal += one.OldRings;
            }
            if (oldKeyTotal > 0)
                log.AppendLine("  说明：本次有 " + oldKeyTotal + " 处板件编号**没标** —— 那些板是**之前的步骤就已经装好**的（连带省掉 " + oldRingTotal
                    + " 个编号外圈与圈底遮罩）。板件编号只标「当前步骤新装」的那几块；想在后面的步骤里也看到编号，就把它挪到本步来装（同号板用面板「件」列勾选）。");

            if (phOff > 0)
                log.AppendLine("  说明：本次线稿的 PH 隐藏层已自动**关闭（灯泡熄灭）**（" + phOff + " 个：" + string.Join("、", phLayers.ToArray())
                    + "）；PV 层没动，要看得见 PH 在图层管理器把灯泡点亮即可。★ q1050 起**只关不删** —— PH 层会一直留在图层列表里，不会再「消失」。");
            else
                log.AppendLine("  说明：PH 隐藏层 —— 本次没有需要关闭的 PH 层。");

            // The occlusion section appears only if some solo run, blocked edge or dash happened.
            // The elapsed times are the stopwatch totals shown in seconds to one decimal place.
            if (soloTotal > 0 || blockedEdges > 0 || dashTotal > 0)
            {
                log.AppendLine("  说明：前后遮挡 —— 虚线共 " + dashTotal + " 段，落在 PELTAREN_STEP_HID 层，DASHED，周期固定 " + N(12d) + " mm，不跟 LTSCALE 走。");
                if (blockedEdges > 0)
                    log.AppendLine("        · 「被别的件挡住」的边**转成虚线 " + blockedEdges + " 条** —— 只画被挡的那几段（哪里被挡显示哪里）；板**自己背面**的棱（自隐藏）一条没画。");
                if (soloTotal > 0)
                    log.AppendLine("        · 逐件对照了 " + soloTotal + " 件（板件**全查**、被挡五金逐件查）—— 每件都用自己的 solo 投影当判据，不靠猜。");
                log.AppendLine("        · 短于 " + N(MinHidCurveLen) + " mm 的 SOLPROF 碎渣**整条丢弃 " + shortDropped + " 条** —— 逐段画会糊成实线。");
                if (soloSkipped > 0)
                    log.AppendLine("        · ！另有 " + soloSkipped + " 件被判被挡、但超过上限 " + MaxSoloPerStep + " 件没跑 solo（怕卡住）—— 这部分的被挡虚线没出。");
                log.AppendLine("        · 耗时：逐件 solo " + (soloWatch.ElapsedMilliseconds / 1000d).ToString("0.0") + " 秒；差集＋画虚线 "
                    + (dashWatch.ElapsedMilliseconds / 1000d).ToString("0.0") + " 秒（q1050 已换空间网格索引）。");
            }
            else
            {
                log.AppendLine("  说明：前后遮挡 —— 本次主图 PH 里没有够长的隐藏棱，也没有找到被挡的实体，未画被挡虚线。");
            }

            if (laid.Count > 0)
            {
                // The placement bounds are computed from the stored new centres and sizes, not
                // re-read from the database.
                double minY = laid.Min(x => x.NewCy - x.H * 0.5);
                double maxY = laid.Max(x => x.NewCy + x.H * 0.5);
                double minX = laid.Min(x => x.NewCx - x.W * 0.5);
                double maxX = laid.Max(x => x.NewCx + x.W * 0.5);
                log.AppendLine();
                log.AppendLine("【线稿放在哪】");
                log.AppendLine("  X " + N(minX) + " ~ " + N(maxX) + "，Y " + N(minY) + " ~ " + N(maxY));
                if (hasContent)
                    log.AppendLine("  在既有图形下方留白 " + N(leadUsed) + " mm（既有内容最低点 Y = " + N(contentMinY) + "），互不重叠。");
                log.AppendLine("  往下排：第 1 步在最上，步号越大越往下；行与行竖向留 " + gapText + "。");
                log.AppendLine("  参数 · 这几个数都能改：全局值在本机设置的「参 数」页；想让某一步跟别人不一样，就在步骤表的这一行上单独设（留空 = 跟全局）。当前全局：线稿行距 "
                    + N(StepGapY(null)) + " mm、与既有图形留白 " + N(StepLeadY(null)) + " mm、标记离图形下边界 " + N(TagGapY(null))
                    + " mm；分离距离 " + N(StepAssembly.DefaultSep(0d)) + " mm（`-3` 用）。");
                log.AppendLine("  再跑一次会继续往更下方排，不会压到这一次。");
            }

            log.AppendLine();
            log.AppendLine("【怎么用】");
            log.AppendLine("  1. 视口已自动转到俯视图并拉到线稿上 —— 线稿已经是平的，俯视看最清楚。");
            log.AppendLine("  2. 每组线稿是块参照（PV / PH 两个），可整体 MOVE；要改单根线用 EXPLODE。");
            log.AppendLine("  3. 虚线（孔轴线）/ 编号文字在新图层 PELTAREN_STEP_LINE 上，可整体开关或删除。");
            log.AppendLine("  4. 原 3D 副本一个字节没动，还在 PELTAREN_STEP 层上 —— 要核对随时看它。");
            // The trailing sections are printed only when there is something to list, so a clean
            // run ends with the usage notes.
            if (notFound.Count > 0)
                log.AppendLine("\n【填了但没找到的步号】" + string.Join("、", notFound.ToArray()));
            if (failures.Count > 0)
            {
                log.AppendLine("【没出成的步骤】");
                foreach (string why in failures)
                    log.AppendLine("  " + why);
            }
            // untagged was counted while collecting groups. Those products were still grouped and
            // drawn, and this line only warns about them.
            if (untagged > 0)
                log.AppendLine("【提醒】有 " + untagged + " 个产物没有步号（是加步号之前画的旧步骤），已按 `第N步` 标记的位置就近归组。");
            return log.ToString();
        }
    }

    #endregion
}
