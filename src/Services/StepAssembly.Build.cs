/*
 * Builds one assembly step in the AutoCAD model space from copies, leaving the source panels
 * unchanged. PrepStep chooses one or more panels per requested key and the contact faces to show.
 * PlanStep groups those panels and computes separation offsets. LayoutStep shifts everything clear
 * of the model. BuildStepDemoCore then clones the panels onto the step layer and draws hole
 * circles, visible hole-axis dashes, key labels, hardware and the step tag. One DemoResult
 * collects counters and messages through all phases. StepPrep and DemoPlan are handed forward, so
 * the order prep, plan, layout, draw must be kept. Every created entity goes into one list that
 * sizes the tag position and receives the step number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 生成一步（-3）：按编号挑板 → 分组让开 → 整组搬离模型 → 复制到 PELTAREN_STEP 层，
    /// 画孔心圆、孔轴线虚线、编号、五金和「第N步」标记。原件一个字节不动。
    /// </summary>
    public static partial class StepAssembly
    {
        /// <summary>厚度不超过它的薄板算背板：不参与让开，整块移出（mm）。</summary>
        public const double BackThickMm = 8.0;

        /// <summary>
        /// keepContacts holds indexes into sp.AllContacts. A positive forceStepNo overrides the
        /// next free step number. pinCenter recenters the result on an earlier step's center.
        /// preStep switches to the pre-step handling: flattening or uprighting, no cross-panel dash
        /// lines, and pre-flat marks.
        /// </summary>
        private static DemoResult BuildStepDemoCore(Database db, Transaction tr, ScanResult r, string[] keys, double sep,
            List<int> keepContacts, StepRow row, IEnumerable<string> hwSel, HwPartLibrary.Pick hwPick, bool preStep,
            int forceStepNo, Point3d? pinCenter)
        {
            // A null scan is replaced by an empty ScanResult, and r is reassigned to it, so the
            // later loops over r.Panels need no null checks.
            var dr = new DemoResult { PreStep = preStep, TraceScanObj = r ?? new ScanResult() };
            r = dr.TraceScanObj;
            string selText;
            StepHardware.WantSet(hwSel, out selText);
            dr.HwSel = selText;
            // If reading the setting throws, layout falls back to the X direction.
            try { dr.LayoutAxisX = PluginSettings.StepLayoutX; } catch { dr.LayoutAxisX = true; }
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            // The largest step number already on the step layer decides the default number. For
            // example, a maximum of 3 makes this step 4.
            dr.StepMaxBefore = ScanStepLayer(tr, ms, out dr.ProductsBefore);
            dr.StepNo = forceStepNo > 0 ? forceStepNo : dr.StepMaxBefore + 1;

            // The step number is passed so that only steps numbered below it count as already
            // installed when choosing panels.
            StepPrep sp = PrepStep(db, tr, r, keys, row, dr.StepNo);
            dr.TracePrepObj = sp;
            dr.Inputs = sp.Inputs; dr.KeysOnBoard = sp.KeysOnBoard; dr.UnknownKeys = sp.UnknownKeys; dr.ChoiceNote = sp.ChoiceNote;
            dr.RequestedKeys = sp.RequestedKeys; dr.MatchedKeys = sp.MatchedKeys; dr.InputDiffers = sp.InputDiffers;
            dr.MultiKeyCount = sp.MultiKeyCount; dr.DuplicateKeys = sp.DuplicateKeys; dr.SameKeySkipped = sp.SameKeySkipped;
            dr.SameKeyKeptInstalled = sp.SameKeyKeptInstalled; dr.SameKeyContactKept = sp.SameKeyContactKept;
            dr.SameKeyMultiKept = sp.SameKeyMultiKept; dr.SameKeyContactInstalled = sp.SameKeyContactInstalled;
            dr.PinnedKept = sp.PinnedKept; dr.PinMissed = sp.PinMissed; dr.SameKeyOneOnly = sp.SameKeyOneOnly;
            dr.ShapeWarn = sp.ShapeWarn; dr.Panels = sp.Picked.Count;
            dr.DoneStepCount = sp.DoneStepsSeen == null ? 0 : sp.DoneStepsSeen.Count;
            if (sp.DoneStepsSeen != null) dr.PreFlatDoneSkipped = sp.DoneStepsSeen.Count(d => d.PreFlat);
            // Nothing is drawn on failure. The diagnostics copied above are still returned for the
            // report.
            if (!sp.Ok) { dr.Note = sp.Note; return dr; }
            if (keepContacts != null)
            {
                // 手动指定共面对面：只留点中的那几条（按 AllContacts 的序号）
                sp.Contacts = sp.Contacts.Where(c => keepContacts.Contains(sp.AllContacts.IndexOf(c))).ToList();
                dr.KeptContacts = sp.Contacts.Count;
                dr.DroppedContacts = sp.AllContacts.Count - sp.Contacts.Count;
            }
            dr.DoneContactsDropped = sp.DoneContactsDropped; dr.DoneContactsText = sp.DoneContactsText;

            DemoPlan plan = PlanStep(sp, sep, dr);
            dr.TracePlanObj = plan;
            // LayoutStep adds the move-out offset to every item and sets its Place matrix. The
            // cloning and hole drawing below both depend on that.
            LayoutStep(db, tr, ms, r, plan, keys, row, dr, pinCenter);
            if (preStep) ApplyPreFlat(tr, ms, plan, sp.Picked, dr);

            EnsureLayer(db, tr, StepLayer, 3);
            var made = new List<Entity>();
            var placeOf = new Dictionary<ObjectId, Matrix3d>();
            foreach (MoveItem it in plan.Items)
            {
                // Recorded before cloning, so hardware placement still sees a panel whose copy
                // failed.
                placeOf[it.Panel.Id] = it.Place;
                Entity copy = CloneMoved(tr, ms, it.Panel.Id, it.Place, dr, StepLayer);
                if (copy == null) continue;
                made.Add(copy);
                string seq = ReadSeq(copy);
                dr.SeqOnCopies.Add(seq);
                // The check is skipped when the source panel has an empty sequence.
                if (it.Panel.Seq.Length > 0 && !KeyEq(seq, it.Panel.Seq)) dr.SeqMismatch++;
            }

            // 对应孔：孔心小圆 + 孔轴线虚线（只画露在板外的那几段）；前置步板已排开，不画跨板那条线
            double dashOv = row != null ? row.DashMm : 0;
            DashCfg dcfg = ReadDashCfg(db, tr);
            double lts;
            string lineNote;
            // Returns the linetype scale that is used and a note for the report. dashOv comes from
            // the row's DashMm, or 0 without a row.
            PrepareDashed(db, tr, dashOv, out lts, out lineNote);
            dr.LineScale = lts; dr.LineNote = lineNote;
            // Point keys of every transformed hole center. Hardware building uses them to match
            // the holes this step uses.
            var usePts = new HashSet<string>();
            var pairAxes = new List<int>();
            foreach (Contact c in sp.Contacts)
            {
                // One entry per contact, so the same axis can appear several times.
                pairAxes.Add(c.Axis);
                foreach (HolePair hp in c.Holes)
                {
                    // Each hole center is moved with its own panel's placement, so a and b lie on
                    // the copies rather than on the originals.
                    Point3d a = hp.A.Center.TransformBy(plan.PlaceOf(c.A)), b = hp.B.Center.TransformBy(plan.PlaceOf(c.B));
                    usePts.Add(StepHardware.PtKey(a)); usePts.Add(StepHardware.PtKey(b));
                    // The circle radius is at least 4. For example, an opening diameter of 5 gives
                    // a radius of 4 and a diameter of 10 gives 5.
                    dr.Marks += AddCircle(tr, ms, a, hp.A.Axis.TransformBy(plan.PlaceOf(c.A)), Math.Max(hp.A.OpenDia / 2, 4), dr, StepLayer, made);
                    dr.Marks += AddCircle(tr, ms, b, hp.B.Axis.TransformBy(plan.PlaceOf(c.B)), Math.Max(hp.B.OpenDia / 2, 4), dr, StepLayer, made);
                    // Skips the axis line for pre-steps and for holes whose moved centers
                    // coincide, since there is no segment to draw.
                    if (preStep || a.DistanceTo(b) < 1e-6) continue;
                    int cut;
                    // VisibleSpans returns parameter ranges along a→b that lie outside the placed
                    // panels. cut counts the hidden parts.
                    foreach (SegSpan s in VisibleSpans(a, b, plan, out cut))
                    {
                        // T0 and T1 are fractions of a→b. With a=(0,0,0), b=(100,0,0), T0=0.2 and
                        // T1=0.5, the dash runs from x=20 to x=50.
                        Point3d p0 = a + (b - a) * s.T0, p1 = a + (b - a) * s.T1;
                        // An empty linetype name is passed when the dash configuration could not
                        // be read.
                        dr.Dashes += AddLine(tr, ms, p0, p1, dcfg.Ok ? dcfg.Name : "", DashScaleFor(dcfg, p0.DistanceTo(p1), dashOv), StepLayer, made);
                    }
                    dr.DashesHidden += cut;
                }
            }
            // Item centers have already been shifted by the move-out, so the labels land on the
            // copies.
            foreach (MoveItem it in plan.Items)
                dr.Labels += AddKeyTag(tr, ms, it.Center, FormatKey(it.Key), dr, StepLayer, made);

            // 五金：照着孔造；每块板在哪一步装 = 本步 » 图上已生成的步 » 表里的步
            var stepOf = new Dictionary<ObjectId, int>();
            StepPlanData table = null;
            string lastError = StepPlan.LastReadError;
            // StepPlan.Load may overwrite LastReadError. The finally block restores the earlier
            // value, and any exception just leaves the table null.
            try { table = StepPlan.Load(db, tr); } catch { } finally { StepPlan.LastReadError = lastError; }
            // Install step per panel: a non-flat done step wins over the step table, and panels
            // found in neither are left out of stepOf.
            foreach (PanelInfo p in r.Panels)
            {
                string h = p.Id.Handle.ToString();
                // DoneStepsSeen only holds steps numbered below this one, so later steps never
                // count as installed here.
                DoneStep ds = sp.DoneStepsSeen.FirstOrDefault(d => !d.PreFlat && d.SrcHandles.Contains(h));
                // Takes the first table row whose keys match this panel's key under KeyEq. Null
                // rows are skipped.
                StepRow planned = table == null ? null : table.Steps.FirstOrDefault(s => s != null && s.Keys.Any(k => KeyEq(k, p.Key)));
                if (ds != null) stepOf[p.Id] = ds.No; else if (planned != null) stepOf[p.Id] = planned.No;
            }
            // Runs last, so every picked panel is marked as installed in this step, whatever the
            // earlier lookups found.
            foreach (PanelInfo p in sp.Picked) stepOf[p.Id] = dr.StepNo;
            // CurveLeadImpl draws leaders on the step layer and appends them to made. The entities
            // that hardware building reports itself are merged just below.
            StepHardware.HwResult hr = StepHardware.Build(tr, ms, sp.Picked, placeOf, hwSel, StepLayer, usePts,
                StepHwPullMm(0), StepHwFaceOutMm(0), new CurveLeadImpl(tr, ms, StepLayer, made, dcfg, dashOv), pairAxes,
                dr.StepNo, hwPick, preStep, stepOf, r.Panels);
            CopyHw(hr, dr);
            // Adds hardware entities that are not already in made, so no entity is tagged twice.
            foreach (Entity e in hr.Made) if (!made.Contains(e)) made.Add(e);

            // 「第N步 编号」标记：在本步图形正下方居中
            Point3d mn, mx, tagAt = Point3d.Origin;
            // When GeomBox reports no box, the tag stays at the origin.
            if (GeomBox(made, out mn, out mx))
            {
                // The gap starts from the row's tag offset, is adjusted by AutoTagGap using the
                // box height, and then 20 more is added below the lowest point.
                double gap = StepLineArt.AutoTagGap(StepLineArt.TagGapY(row), mx.Y - mn.Y);
                tagAt = new Point3d((mn.X + mx.X) / 2, mn.Y - gap - 20.0, mn.Z);
            }
            var tagBag = new List<Entity>();
            // The tag is collected in its own list so that it can be found as the first entity
            // created here.
            dr.Labels += AddTextCentered(tr, ms, tagAt, "第" + dr.StepNo + "步 " + FormatKeys(dr.KeysOnBoard, "+"), StepLayer, tagBag);
            DBText tag = tagBag.Count > 0 ? tagBag[0] as DBText : null;
            made.AddRange(tagBag);
            if (tag != null)
            {
                int wrote;
                // Install points are written onto the tag and then read back, so the report can
                // compare what was written with what is stored.
                StepLineArt.WriteInstPts(tag, hr.InstPts, out wrote);
                dr.HwInstWrote = wrote;
                dr.HwInstBack = StepLineArt.ReadInstPts(tag).Count;
                if (preStep) { StepLineArt.WritePreMark(tag, true); dr.PreMarkBack = StepLineArt.ReadPreMark(tag); dr.PreStepNo = dr.StepNo; }
            }
            // Uprighting is used only when no pre-flat move was applied.
            if (preStep && dr.PreFlatApplied == 0)
                ApplyPreUpright(made, plan.Items, hr.PreAxisSum, hr.PreAxisCount, dr, tagAt);

            // Every created entity gets the step number. A tag counts only if it reads back equal.
            foreach (Entity e in made)
            {
                StepLineArt.WriteStepNo(e, dr.StepNo);
                if (StepLineArt.ReadStepNo(e) == dr.StepNo) dr.StepNoTagged++;
                if (!preStep) continue;
                StepLineArt.WritePreFlat(e);
                if (StepLineArt.IsPreFlat(e)) dr.PreFlatMarked++;
            }
            // Success depends only on the number of copies. The unknown-key note is shown only
            // when at least one copy was made.
            dr.Found = dr.Copies > 0;
            if (!dr.Found) dr.Note = "一块副本都没建成（见下面的原因）。";
            else if (dr.UnknownKeys.Count > 0) dr.Note = "图上没找到编号「" + string.Join("」「", dr.UnknownKeys) + "」，这几个没进本步。";
            return dr;
        }

        /// <summary>挑板：每个编号挑哪一块（面板「件」列钉住的优先；同号多块先看贴不贴本步别的板），本步的贴合面与分组丢弃。</summary>
        private static StepPrep PrepStep(Database db, Transaction tr, ScanResult r, string[] keys, StepRow row, int stepNo)
        {
            // Only steps numbered below this one count as already done.
            var sp = new StepPrep();
            sp.DoneStepsSeen = DoneSteps(db, tr).Where(d => d.No < stepNo).ToList();
            var installed = new HashSet<string>();
            // Pre-flat steps do not mark their panels as installed.
            foreach (DoneStep d in sp.DoneStepsSeen) if (!d.PreFlat) foreach (string h in d.SrcHandles) installed.Add(h);
            // Trims keys, drops empty ones and removes duplicates under KeyEq. For example, ["A1",
            // " A1 ", ""] gives Inputs ["A1"] with DuplicateKeys 1.
            foreach (string k0 in keys ?? new string[0])
            {
                string k = (k0 ?? "").Trim();
                if (k.Length == 0) continue;
                if (sp.Inputs.Any(x => KeyEq(x, k))) { sp.DuplicateKeys++; continue; }
                sp.Inputs.Add(k);
            }
            sp.RequestedKeys = sp.Inputs.Count;
            // Candidates for each input key, kept in the same order as Inputs. Other relies on
            // this list.
            var byKey = sp.Inputs.Select(k => r.Panels.Where(p => KeyEq(p.Key, k)).ToList()).ToList();
            for (int ki = 0; ki < sp.Inputs.Count; ki++)
            {
                string k = sp.Inputs[ki];
                List<PanelInfo> cands = byKey[ki];
                if (cands.Count == 0) { sp.UnknownKeys.Add(k); continue; }
                sp.MatchedKeys++;
                // Set when a match differs from the typed key by exact string comparison, meaning
                // KeyEq matched it loosely.
                if (cands.Any(p => p.Key != k)) sp.InputDiffers = true;
                Func<PanelInfo, bool> inst = p => installed.Contains(p.Id.Handle.ToString());
                // 贴着本步别的编号的板
                Func<PanelInfo, bool> touches = p => r.Contacts.Any(c => (c.A == p && Other(byKey, ki, c.B)) || (c.B == p && Other(byKey, ki, c.A)));
                List<string> pins = row != null ? row.PinsOf(k) : new List<string>();
                List<PanelInfo> chosen = cands.Where(p => pins.Contains(p.Id.Handle.ToString())).ToList();
                // When at least one pinned handle matches, all matching pinned candidates are
                // kept, so one key can give several panels.
                if (pins.Count > 0 && chosen.Count > 0) sp.PinnedKept += chosen.Count;
                else
                {
                    // Pins were given but none matched a candidate, so the automatic choice below
                    // is used.
                    if (pins.Count > 0) sp.PinMissed++;
                    List<PanelInfo> pool = cands;
                    if (cands.Count > 1)
                    {
                        sp.MultiKeyCount++; sp.SameKeyOneOnly++;
                        var touching = cands.Where(touches).ToList();
                        var fresh = cands.Where(p => !inst(p)).ToList();
                        // Example: key "A" has three panels, and two of them touch another key's
                        // panel. Only those two are considered, and an installed one is placed
                        // first.
                        if (touching.Count > 0)
                        {
                            // 有一块真贴着本步别的板 ⇒ 只在贴着的里面挑，已装过的那块优先
                            sp.SameKeyContactKept++;
                            pool = touching.OrderBy(p => inst(p) ? 0 : 1).ToList();
                            if (inst(pool[0])) { sp.SameKeyContactInstalled++; sp.SameKeyKeptInstalled++; }
                        }
                        else if (fresh.Count > 0 && fresh.Count < cands.Count) { sp.SameKeySkipped += cands.Count - fresh.Count; pool = fresh; }
                        // `pool != cands` is a reference comparison. It is true only when the
                        // fresh list replaced the pool, which picks the note text.
                        sp.ChoiceNote.Add("「" + k + "」图上 " + cands.Count + " 块，挑了句柄 " + pool[0].Id.Handle
                            + (touching.Count > 0 ? "（贴着本步别的板）" : pool != cands ? "（没装过的那块）" : "（按原序第一块）"));
                    }
                    chosen = new List<PanelInfo> { pool[0] };
                }
                // The score is written only to the trace. It shows touching as 1 and installed as
                // 0.5, but the choice above does not use it.
                foreach (PanelInfo p in cands)
                    sp.CandTrace.Add(new StepPrep.TraceCand { Key = k, Installed = inst(p), Score = (touches(p) ? 1 : 0) + (inst(p) ? 0.5 : 0),
                        Chosen = chosen.Contains(p), Handle = p.Id.Handle.ToString(),
                        MinX = p.Min.X, MinY = p.Min.Y, MinZ = p.Min.Z, MaxX = p.Max.X, MaxY = p.Max.Y, MaxZ = p.Max.Z });
                foreach (PanelInfo p in chosen)
                {
                    // One panel can match two input keys under KeyEq, so it is added only once.
                    if (sp.Picked.Contains(p)) continue;
                    sp.Picked.Add(p);
                    sp.PickedInstalled.Add(inst(p));
                    AddKeyOnce(sp.KeysOnBoard, p.Key);
                    if (p.Shape == BoardShapeGeom.ShapeIrregular) sp.IrregularPicked.Add(p);
                }
            }
            // Ok stays false, so BuildStepDemoCore returns right after prep.
            if (sp.Picked.Count == 0)
            {
                sp.Note = sp.RequestedKeys == 0 ? "没给编号。" : "图上找不到这些编号的板（「" + string.Join("」「", sp.Inputs) + "」）——先在「板件定义」里编号，或检查写法。";
                return sp;
            }
            if (sp.IrregularPicked.Count > 0)
                sp.ShapeWarn = "本步有 " + sp.IrregularPicked.Count + " 块异形板（「" + string.Join("」「", sp.IrregularPicked.Select(p => p.Key)) + "」）—— 贴合与摆放都按包围盒算。";
            // Contacts are found only among the picked panels.
            sp.AllContacts = FindContacts(sp.Picked);
            sp.Contacts = new List<Contact>(sp.AllContacts);
            // Mixed means at least one installed and at least one new panel were picked.
            bool mixed = sp.PickedInstalled.Contains(true) && sp.PickedInstalled.Contains(false);
            if (mixed)
            {
                // 已装组 / 新装组：组内的贴合面不让开
                foreach (Contact c in sp.AllContacts)
                {
                    // A contact is dropped when both sides are installed or both are new. Only
                    // contacts between the two groups keep moving apart.
                    if (sp.PickedInstalled[sp.Picked.IndexOf(c.A)] != sp.PickedInstalled[sp.Picked.IndexOf(c.B)]) continue;
                    sp.Contacts.Remove(c);
                    sp.DoneContactsDropped++;
                    sp.DoneContactsText.Add(c.A.Key + "|" + c.B.Key);
                }
            }
            sp.Ok = true;
            return sp;
        }

        /// <summary>
        /// True when p is a candidate of an input key other than self.
        /// </summary>
        private static bool Other(List<List<PanelInfo>> byKey, int self, PanelInfo p)
        {
            for (int i = 0; i < byKey.Count; i++) if (i != self && byKey[i].Contains(p)) return true;
            return false;
        }

        /// <summary>分组与让开：有已装有新时只两组、新装组沿它与已装组接触面的法线整体让开 sep（优先 X）；
        /// 否则每块一组、每条贴合面两侧各让 sep/2（同组同「轴×方向」只算一次）。背板整块沿板厚移出。</summary>
        private static DemoPlan PlanStep(StepPrep sp, double sep, DemoResult dr)
        {
            var plan = new DemoPlan { RequestedKeys = sp.RequestedKeys };
            bool mixed = sp.PickedInstalled.Contains(true) && sp.PickedInstalled.Contains(false);
            plan.LockX = dr.LockXSep = mixed;
            var groups = new Dictionary<int, MoveGroup>();
            for (int i = 0; i < sp.Picked.Count; i++)
            {
                PanelInfo p = sp.Picked[i];
                // A panel is a back board only if more than one panel was picked and its thinnest
                // side is at most 8 mm. For example, a 9 mm board stays in the normal grouping.
                bool back = sp.Picked.Count > 1 && Math.Min(p.Size(0), Math.Min(p.Size(1), p.Size(2))) <= BackThickMm;
                // Back boards get their own group 1000+i. Mixed steps use group 0 for installed
                // panels and 1 for new ones. Otherwise each panel is its own group i.
                int g = back ? 1000 + i : mixed ? (sp.PickedInstalled[i] ? 0 : 1) : i;
                var it = new MoveItem { Index = i, Group = g, Panel = p, Key = p.Key,
                    Center = new Point3d((p.Min.X + p.Max.X) / 2, (p.Min.Y + p.Max.Y) / 2, (p.Min.Z + p.Max.Z) / 2) };
                MoveGroup mg;
                if (!groups.TryGetValue(g, out mg)) { groups[g] = mg = new MoveGroup { Id = g, Back = back }; plan.MoveGroups.Add(mg); }
                mg.Items.Add(it);
                plan.Items.Add(it);
                // In mixed mode all items of a non-back group share the same installed flag, so
                // overwriting it is harmless.
                plan.GroupInstalled[g] = sp.PickedInstalled[i];
                if (back) plan.BackItems.Add(it);
            }
            Func<PanelInfo, MoveGroup> gOf = p => plan.MoveGroups.First(m => m.Items.Any(x => x.Panel == p));
            Func<int, Vector3d> unit = ax => ax == 0 ? Vector3d.XAxis : ax == 1 ? Vector3d.YAxis : Vector3d.ZAxis;
            // Contacts between two different groups, neither of them a back board. Only these
            // produce separation.
            var cross = sp.Contacts.Where(c => !gOf(c.A).Back && !gOf(c.B).Back && gOf(c.A) != gOf(c.B)).ToList();
            dr.Groups = cross.Count;
            foreach (Contact c in cross) plan.Pairs.Add(new PlanPair { Contact = c, Holes = c.Holes });
            if (mixed && cross.Count > 0)
            {
                // Prefers an X-axis contact. Cross contacts exist only when groups 0 and 1 both
                // exist, so groups[1] is present.
                Contact c = cross.FirstOrDefault(x => x.Axis == 0) ?? cross[0];
                bool aNew = !sp.PickedInstalled[sp.Picked.IndexOf(c.A)];
                // Only the new group moves. Example: sep 50, axis X, DirA +1 with A new gives
                // (50,0,0); with A installed it gives (−50,0,0).
                groups[1].Sep = unit(c.Axis) * (aNew ? c.DirA : -c.DirA) * sep;
                plan.Applied = 1;
            }
            else if (!mixed)
            {
                // Each side of a contact moves half of sep. Example: sep 40 moves A by +20 and B
                // by −20 along the axis. A later contact with the same group, axis and direction
                // adds nothing.
                var seen = new HashSet<string>();
                foreach (Contact c in cross)
                    foreach (var side in new[] { Tuple.Create(gOf(c.A), c.DirA), Tuple.Create(gOf(c.B), -c.DirA) })
                    {
                        if (!seen.Add(side.Item1.Id + "|" + c.Axis + "|" + side.Item2)) { plan.Deduped++; continue; }
                        side.Item1.Sep += unit(c.Axis) * side.Item2 * (sep / 2);
                        plan.Applied++;
                    }
            }
            dr.Deduped = plan.Deduped;
            // A back group's offset is replaced by its exit vector, whatever the loop above did.
            foreach (MoveItem it in plan.BackItems) plan.BackWays[it.Panel] = BackWayOf(it.Panel, sp.Picked);
            foreach (MoveGroup mg in plan.MoveGroups)
            {
                if (mg.Back) mg.Sep = plan.BackWays[mg.Items[0].Panel].Vec;
                // A zero offset, for example in a mixed step without cross contacts, leaves the
                // group unmoved.
                mg.Separated = mg.Sep.Length > 1e-9;
                mg.Text = string.Join("+", mg.Items.Select(x => FormatKey(x.Key)));
                foreach (MoveItem it in mg.Items) { it.Move = mg.Sep; it.Separated = mg.Separated; if (mg.Separated) dr.Moved++; }
                string who = mg.Back ? "背板" : mixed ? (plan.GroupInstalled[mg.Id] ? "已装组" : "新装组") : "组 " + (mg.Id + 1);
                if (mg.Back)
                {
                    BackWay w = plan.BackWays[mg.Items[0].Panel];
                    dr.BackLines.Add("「" + mg.Text + "」沿 " + "XYZ"[w.Axis] + (w.Sign > 0 ? "+" : "-") + " 移出 " + F(w.ClearMm) + " mm"
                        + (w.Fallback ? "（四周没有包着它的板，按最小移出距离）" : "（被「" + string.Join("」「", w.WrapKeys) + "」包着）"));
                    continue;
                }
                dr.SeparationLines.Add(who + "「" + mg.Text + "」：位移 (" + F(mg.Sep.X) + ", " + F(mg.Sep.Y) + ", " + F(mg.Sep.Z) + ") mm");
                if (mixed) dr.BoardGroups.Add(who + "「" + mg.Text + "」");
                if (mixed && plan.GroupInstalled[mg.Id]) dr.InstalledGroupItems += mg.Items.Count;
            }
            dr.BoardGroupCount = plan.MoveGroups.Count;
            return plan;
        }

        /// <summary>背板沿板厚方向、朝本组包围盒较近的那一侧移出：移到盒外再加 BackMinSpanMm。</summary>
        private static BackWay BackWayOf(PanelInfo b, List<PanelInfo> picked)
        {
            var w = new BackWay();
            // The thickness axis is the one with the smallest size. Ties prefer X, then Y.
            w.ThkAxis = w.Axis = b.Size(0) <= b.Size(1) && b.Size(0) <= b.Size(2) ? 0 : b.Size(1) <= b.Size(2) ? 1 : 2;
            // u and v are the two in-plane axes of the board.
            int ax = w.Axis, u = (ax + 1) % 3, v = (ax + 2) % 3;
            double lo = b.Lo(ax), hi = b.Hi(ax);
            foreach (PanelInfo p in picked)
            {
                if (p == b) continue;
                // lo and hi are the extent of all picked panels along the thickness axis.
                lo = Math.Min(lo, p.Lo(ax)); hi = Math.Max(hi, p.Hi(ax));
                // 面内与背板重叠的板 = 包着它的板
                if (Math.Min(p.Hi(u), b.Hi(u)) - Math.Max(p.Lo(u), b.Lo(u)) > 0 && Math.Min(p.Hi(v), b.Hi(v)) - Math.Max(p.Lo(v), b.Lo(v)) > 0)
                { w.WrapN++; w.WrapKeys.Add(p.Key); }
            }
            w.Fallback = w.WrapN == 0;
            // Chooses the shorter exit. Example: board 0..5 and group 0..300 give toHi 300 and
            // toLo 5, so it moves to the minus side by 5 + BackMinSpanMm. A tie goes to the plus
            // side.
            double toHi = hi - b.Lo(ax), toLo = b.Hi(ax) - lo;
            w.Sign = toHi <= toLo ? 1 : -1;
            w.ClearMm = (w.Sign > 0 ? toHi : toLo) + BackMinSpanMm;
            w.Vec = (ax == 0 ? Vector3d.XAxis : ax == 1 ? Vector3d.YAxis : Vector3d.ZAxis) * w.Sign * w.ClearMm;
            return w;
        }

        /// <summary>整组搬离：往右排（第 1 步贴整体模型右边界、后面的步贴更早步骤产物的右边界）或往下排；
        /// 间距只放大不缩小；pinCenter 给了就以原中心为准（原位重做）。</summary>
        private static void LayoutStep(Database db, Transaction tr, BlockTableRecord ms, ScanResult r, DemoPlan plan,
            string[] keys, StepRow row, DemoResult dr, Point3d? pinCenter)
        {
            // Box of all items after their separation offsets, before any move-out.
            double[] gLo = { double.MaxValue, double.MaxValue, double.MaxValue }, gHi = { double.MinValue, double.MinValue, double.MinValue };
            foreach (MoveItem it in plan.Items)
                for (int ax = 0; ax < 3; ax++)
                {
                    double m = ax == 0 ? it.Move.X : ax == 1 ? it.Move.Y : it.Move.Z;
                    gLo[ax] = Math.Min(gLo[ax], it.Panel.Lo(ax) + m); gHi[ax] = Math.Max(gHi[ax], it.Panel.Hi(ax) + m);
                }
            // The largest extent on any axis, used to size the first-step gap.
            double size = Math.Max(gHi[0] - gLo[0], Math.Max(gHi[1] - gLo[1], gHi[2] - gLo[2]));
            // A step number taken from the table for these keys decides which earlier step to line
            // up after. Otherwise the step's own number is used.
            int no = PlanStepNoForKeys(db, tr, keys, row);
            dr.LayoutStepFromTable = no > 0 ? 1 : 0;
            dr.LayoutStepNo = no > 0 ? no : dr.StepNo;
            bool first;
            int ax0 = dr.LayoutAxisX ? 0 : 1;
            if (dr.LayoutAxisX)
            {
                dr.SceneMaxX = r.Panels.Max(p => p.Max.X);
                dr.ModelMaxX = ScanModelMaxX(tr, ms, out dr.ModelInBlock);
                dr.ProductMaxX = ScanProductMaxX(tr, ms);
                first = dr.LayoutStepNo <= 1;
                if (!first)
                {
                    bool byNo;
                    dr.EarlierMaxX = ScanProductMaxXBefore(tr, ms, dr.LayoutStepNo, out byNo);
                    dr.EarlierByStepNo = byNo ? 1 : 0;
                    // 上一步还没生成 ⇒ 按第 1 步的口径贴整体模型排
                    if (dr.EarlierMaxX == double.MinValue) { dr.EarlierMissing = 1; first = true; }
                }
                dr.BaseMaxX = first ? Math.Max(dr.SceneMaxX, dr.ModelMaxX) : Math.Max(dr.EarlierMaxX, dr.SceneMaxX);
            }
            else
            {
                dr.SceneMinY = r.Panels.Min(p => p.Min.Y);
                dr.ProductMinY = ScanProductMinY(tr, ms);
                dr.BaseMinY = Math.Min(dr.SceneMinY, dr.ProductMinY);
                // Down layout counts as the first step when no product bound was found. MaxValue
                // is the marker for that.
                first = dr.ProductMinY == double.MaxValue;
            }
            dr.FirstGapUsed = first ? 1 : 0;
            dr.GapUserMm = first ? StepHwFirstGapMm(0) : StepSpanMm(row != null ? row.SpanMm : 0);
            dr.GapNeedMm = (first ? size : gHi[ax0] - gLo[ax0]) * StepSpanK;
            dr.GapMm = first ? AutoFirstGap(dr.GapUserMm, size) : AutoStepGap(dr.GapUserMm, gHi[ax0] - gLo[ax0]);
            double shift;
            // Example: base 1000, gap 200 and group minimum X of 50 give a shift of 1150, so the
            // group's left edge ends at 1200.
            if (dr.LayoutAxisX) { dr.GroupMinX = gLo[0]; shift = dr.MoveOutX = dr.BaseMaxX + dr.GapMm - gLo[0]; }
            else { dr.GroupMaxY = gHi[1]; shift = dr.MoveOutY = dr.BaseMinY - dr.GapMm - gHi[1]; }
            if (pinCenter.HasValue)
            {
                // 原位重做：本组中心对齐原来那一步的中心
                double want = ax0 == 0 ? pinCenter.Value.X : pinCenter.Value.Y;
                // Example: target X 5000 and a shifted center of 4800 add 200, so the group's
                // center lands on the old step's center.
                double now = (gLo[ax0] + gHi[ax0]) / 2 + shift;
                dr.Pinned = 1; dr.PinShift = want - now;
                shift += dr.PinShift;
                if (ax0 == 0) dr.MoveOutX = shift; else dr.MoveOutY = shift;
            }
            // The move-out is a pure displacement along one axis, added on top of each item's
            // separation offset.
            plan.MoveOut = ax0 == 0 ? new Vector3d(shift, 0, 0) : new Vector3d(0, shift, 0);
            foreach (MoveItem it in plan.Items)
            {
                it.Move += plan.MoveOut;
                it.Place = Matrix3d.Displacement(it.Move);
                it.Center += plan.MoveOut;
            }
        }

        /// <summary>
        /// Copies hardware counters and texts into the report fields. A non-empty selection text
        /// from hardware replaces the one set earlier.
        /// </summary>
        private static void CopyHw(StepHardware.HwResult h, DemoResult d)
        {
            d.HwBlocks = h.Scanned; d.HwMf = h.MfBlocks; d.HwWp = h.WpBlocks; d.HwOutside = h.Outside; d.HwNoParse = h.NoParse; d.HwFailed = h.Failed;
            d.HwRodOtherFace = h.RodOtherFace; d.HwRodNotOnFace = h.RodNotOnFace; d.HwRodByInstall = h.RodByInstall; d.HwRodByFace = h.RodByFace;
            d.HwRodOwnerOk = h.RodOwnerOk; d.HwRodOwnerDeferred = h.RodOwnerDeferred; d.HwRodOwnerFallback = h.RodOwnerFallback;
            d.HwScrewHiddenPre = h.ScrewHiddenPre; d.HwScrewBoardHidden = h.ScrewBoardHidden; d.HwNotMine = h.NotMine; d.HwNotMineMf = h.NotMineMf; d.HwNotMineWp = h.NotMineWp;
            d.HwRods = h.Rods; d.HwCams = h.Cams; d.HwPlugs = h.Plugs; d.HwScrews = h.Screws;
            d.HwShownRods = h.ShownRods; d.HwShownCams = h.ShownCams; d.HwShownPlugs = h.ShownPlugs; d.HwShownScrews = h.ShownScrews;
            d.HwFromBlocks = h.FromBlocks; d.HwFromManifest = h.FromManifest; d.HwManifestRecs = h.ManifestRecs; d.HwManifestNoPose = h.ManifestNoPose; d.HwManifestSkip = h.ManifestSkipped;
            d.HwEzDegenerate = h.EzDegenerate; d.HwCamPoseUnknown = h.CamPoseUnknown; d.HwRodInstRead = h.RodInstRead; d.HwCamInstRead = h.CamInstRead;
            d.HwCamShownInstalled = h.CamShownInstalled; d.HwUseKeys = h.UseKeys; d.HwHidUnused = h.HidUnused; d.HwPullMm = h.PullMm; d.HwPreInsMm = h.PreInsMm;
            d.HwSingle = h.SinglePanel; d.HwFaceOutMm = h.FaceOutMm; d.HwFaceRods = h.FaceRods; d.HwFaceOutRods = h.FaceOutRods; d.HwPlugHiddenBySingle = h.PlugHiddenBySingle;
            d.HwPlugDeferred = h.PlugDeferred; d.HwPlugOwnerFallback = h.PlugOwnerFallback; d.HwPlugOwnerHit = h.PlugOwnerHit;
            d.HwCamOwnerOk = h.CamOwnerOk; d.HwCamOwnerDeferred = h.CamOwnerDeferred; d.HwCamOwnerFallback = h.CamOwnerFallback; d.HwCamShownDeferred = h.CamShownDeferred;
            d.HwPlugRodFlips = h.PlugRodFlips; d.HwPlugRodFallback = h.PlugRodFallback; d.HwCurveLeads = h.CurveLeads; d.HwEdgeLeads = h.EdgeLeads;
            d.HwFaceOutCams = h.FaceOutCams; d.HwFaceOutPlugs = h.FaceOutPlugs; d.HwPlugGapMax = h.PlugGapMax; d.HwCamLeads = h.CamLeads;
            d.HwPairAxes = h.PairAxes; d.HwPlugAcross = h.PlugAcross; d.HwPlugOnSeam = h.PlugOnSeam; d.HwFaceRodHit = h.FaceRodHit;
            d.HwCamDirDeg = h.CamDirDeg; d.HwPlugDirDeg = h.PlugDirDeg; d.HwRodWantHit = h.RodWantHit; d.HwRodFiltered = h.RodFiltered; d.HwRodHiddenSingle = h.RodHiddenSingle;
            d.HwRodInstalledEarlier = h.RodInstalledEarlier; d.HwRodNotInstalled = h.RodNotInstalled; d.HwInsetMm = h.InsetMm; d.HwCurNoSeen = h.CurNoSeen; d.HwEarlierKeys = h.EarlierKeys;
            d.HwPreStep = h.PreStep; d.HwRodReset = h.RodReset; d.HwPreHostFallback = h.PreHostFallback; d.HwPreAxisSum = h.PreAxisSum; d.HwPreAxisCount = h.PreAxisCount;
            d.HwInstPts = h.InstPts; d.HwPairAxisText = h.PairAxisText; d.HwPlugAxes = h.PlugAxisText; d.HwCamDirText = h.CamDirText; d.HwPlugDirText = h.PlugDirText;
            d.HwCamDirCos = h.CamDirCos; d.HwPlugDirCos = h.PlugDirCos; d.HwCamMouthGap = h.CamMouthGapMax; d.HwPreHostFallbackMaxMm = h.PreHostFallbackMaxMm;
            if (h.SelText.Length > 0) d.HwSel = h.SelText;
            // The Problems list is capped at five entries in total, counting any already present.
            foreach (string n in h.Notes) if (d.Problems.Count < 5) d.Problems.Add(n);
        }
    }
}
