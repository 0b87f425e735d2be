/*
 * Groups the model-space entities on the PELTAREN_STEP layer by step number, then either reorders
 * those steps on the drawing or highlights one of them. CollectGroups is the shared reader: it
 * builds one Group per step number from stored step numbers and step-label text, and assigns
 * unnumbered entities to the nearest label. TryGetStepProducts and ShowStepFocus only read those
 * groups. ShowStepFocus draws a transient box around the step's extents and sets the editor's
 * implied selection. ReflowSteps moves whole groups between the existing step positions, writes
 * the new numbers and rewrites the labels, all inside the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Peltaren.Services
{
    /// <summary>
    /// 按步号把图上 PELTAREN_STEP 层的几何归组：重排（换号 + 换位置）与聚焦（范围框 + 选择集）。
    /// </summary>
    internal static partial class StepLineArt
    {
        /// <summary>
        /// 全部值相同时返回该值，否则（或列表为空）返回 0。
        /// </summary>
        private static double CommonOrZero(List<double> vs)
        {
            // A null or empty list yields 0, so callers cannot tell "no values" from a common
            // value of 0.
            if (vs == null || vs.Count == 0) return 0;
            double a = vs[0];
            // Every value is compared to the first with a 1e-9 tolerance: {2.0, 2.0} gives 2.0,
            // while {2.0, 2.5} gives 0.
            foreach (double v in vs) if (Math.Abs(v - a) > 1e-9) return 0;
            return a;
        }

        /// <summary>
        /// 把 PELTAREN_STEP 层上的图元按步号归组：有步号（或「第N步」文字）的直接归进该步，
        /// 其它按水平中心就近归到最近的「第N步」标记那一步。
        /// </summary>
        private static void CollectGroups(Database db, Transaction tr, List<Group> groups, out int noNo, out int layerEntities)
        {
            noNo = 0;
            layerEntities = 0;
            // With no model space there is nothing to scan, so both counters stay 0 and groups is
            // left unchanged.
            ObjectId ms = CommandsPanelIso.ModelSpaceId(db, tr);
            if (ms.IsNull) return;
            BlockTableRecord msr = (BlockTableRecord)tr.GetObject(ms, OpenMode.ForRead);
            var byNumber = new Dictionary<int, Group>();
            var stepMarks = new List<KeyValuePair<int, double>>();  // (号, 水平中心)
            var orphans = new List<KeyValuePair<ObjectId, double>>();
            foreach (ObjectId id in msr)
            {
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                catch { continue; }
                if (e == null || e.IsErased) continue;
                // Only entities on this exact layer name count; the comparison is ordinal, so a
                // layer whose name differs only in letter case is skipped.
                if (!string.Equals(e.Layer, "PELTAREN_STEP", StringComparison.Ordinal)) continue;
                layerEntities++;
                // The stored step number is read first; a step-label text found just below
                // replaces it with the number in the text.
                int n = ReadStepNo(e);
                string src = null;
                try { HwBackfill.TryReadSeg(e, "PELTAREN_SRC", out src); }
                catch { src = null; }
                bool pre = false;
                try { pre = IsPreFlat(e); }
                catch { pre = false; }
                bool isText = false;
                var t = e as DBText;
                if (t != null)
                {
                    // StepIndexOf returning a positive number is what marks this text as a step
                    // label. A text without one keeps whatever number ReadStepNo found.
                    int m = StepAssembly.StepIndexOf(t.TextString);
                    if (m > 0) { n = m; isText = true; }
                }
                if (n > 0)
                {
                    Group gp = Get(byNumber, n);
                    // Labels and any non-solid entity go to Extras and only Solid3d bodies go to
                    // Solids, so a labelled text never counts as a body.
                    if (isText || !(e is Solid3d)) gp.Extras.Add(id); else gp.Solids.Add(id);
                    if (!string.IsNullOrEmpty(src) && !gp.SrcHandles.Contains(src)) gp.SrcHandles.Add(src);
                    if (pre) gp.PreFlat = true;
                    if (isText)
                    {
                        // A label also becomes a mark, recorded at its horizontal centre, for the
                        // nearest-match pass below.
                        stepMarks.Add(new KeyValuePair<int, double>(n, XCenterOf(e)));
                        gp.Marks.Add(id);
                    }
                }
                else
                {
                    // Entities with no step number are held back until every label has been seen,
                    // because the nearest label may come later in model space.
                    orphans.Add(new KeyValuePair<ObjectId, double>(id, XCenterOf(e)));
                }
            }
            // 没步号的几何：就近归（按水平中心）
            foreach (KeyValuePair<ObjectId, double> it in orphans)
            {
                // Without any label there is nothing to match against, so unnumbered entities are
                // left out of every group and noNo stays 0.
                if (stepMarks.Count == 0) break;
                int bestN = 0; double bestD = double.MaxValue;
                foreach (KeyValuePair<int, double> m in stepMarks)
                {
                    double d = Math.Abs(m.Value - it.Value);
                    // Only distance along X counts, and the strict less-than means the first label
                    // in scan order wins a tie. Example: an entity centred at x=120 with labels at
                    // 100 (step 2) and 150 (step 3) goes to step 2.
                    if (d < bestD) { bestD = d; bestN = m.Key; }
                }
                if (bestN <= 0) continue;
                Entity e2;
                try { e2 = tr.GetObject(it.Key, OpenMode.ForRead, false) as Entity; }
                catch { continue; }
                if (e2 == null) continue;
                Group gp2 = Get(byNumber, bestN);
                if (e2 is Solid3d) gp2.Solids.Add(it.Key); else gp2.Extras.Add(it.Key);
                string src2 = null;
                try { HwBackfill.TryReadSeg(e2, "PELTAREN_SRC", out src2); }
                catch { src2 = null; }
                if (!string.IsNullOrEmpty(src2) && !gp2.SrcHandles.Contains(src2)) gp2.SrcHandles.Add(src2);
                // This pass counts an entity only after it has been placed in a group, so noNo is
                // the number of unnumbered entities that were assigned by position.
                try { if (IsPreFlat(e2)) gp2.PreFlat = true; } catch { }
                noNo++;
            }
            // Groups come out in ascending step order, whatever order model space held them in.
            groups.AddRange(byNumber.Values.OrderBy(g => g.No));
        }

        private static Group Get(Dictionary<int, Group> map, int no)
        {
            Group g;
            // Creates the group on first use, so each step number maps to exactly one Group.
            if (!map.TryGetValue(no, out g)) { g = new Group { No = no }; map[no] = g; }
            return g;
        }

        private static double XCenterOf(Entity e)
        {
            try
            {
                Extents3d ext = e.GeometricExtents;
                // Any failure reading the extents gives 0, so such an entity is matched as if it
                // sat at x=0.
                return (ext.MinPoint.X + ext.MaxPoint.X) * 0.5;
            }
            catch { return 0; }
        }

        private static bool IsOfType(Database db, Transaction tr, ObjectId id, string kind)
        {
            try
            {
                var e = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (e == null) return false;
                // Only the kind "Line" is recognised; any other kind string returns false.
                if (kind == "Line") return e is Autodesk.AutoCAD.DatabaseServices.Line;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// 取得一步在图上的「产物」：冲件 body 归 solids，其余（板副本 / 孔心圆 / 标记文字等）归 extras。
        /// 只读，不搬位置、不改号。
        /// </summary>
        internal static bool TryGetStepProducts(Database db, Transaction tr, int stepNo,
            out List<ObjectId> solids, out List<ObjectId> extras)
        {
            solids = new List<ObjectId>();
            extras = new List<ObjectId>();
            // Step numbers start at 1; zero or a negative number finds nothing, and both out lists
            // stay empty.
            if (stepNo <= 0) return false;
            var groups = new List<Group>();
            int noNo, layerEnts;
            // The whole layer is regrouped on every call, so the result always reflects the
            // drawing as it is now.
            CollectGroups(db, tr, groups, out noNo, out layerEnts);
            foreach (Group gp in groups)
            {
                // Groups are unique per number, so the first match is the only one.
                if (gp.No != stepNo) continue;
                solids.AddRange(gp.Solids);   // 冲件 body / 板 body
                extras.AddRange(gp.Extras);   // 板副本 / 虚线 / 孔心圆 / 标记文字
                return true;
            }
            return false;
        }

        /// <summary>
        /// 文字的步号是 oldNo 时，把「步」字之前的部分换成「第newNo」；号不变或不是这一步时不改。
        /// </summary>
        private static bool TryRenumberStepText(string text, int oldNo, int newNo, out string result)
        {
            result = text;
            if (string.IsNullOrEmpty(text)) return false;
            int m = StepAssembly.StepIndexOf(text);
            // Only a text whose own step index equals oldNo is rewritten, so labels of other steps
            // in the same group stay as they are.
            if (m != oldNo) return false;
            if (oldNo == newNo) return false;
            // 定位「步」
            int zh = text.IndexOf('步');
            // A 步 at index 0 leaves no prefix to replace, so that case is left unchanged as well.
            if (zh <= 0) return false; // 没有「步」则不改
            // Everything from 步 onward is kept. If StepIndexOf reads 3 from "第3步 冲孔", renumbering
            // 3 to 5 gives "第5步 冲孔".
            result = "第" + newNo + text.Substring(zh);
            return true;
        }

        /// <summary>
        /// 把图上的步按 oldToNew（旧号 → 新号）重排 —— 换号 + 换位置：
        /// 格子 = 各步按旧号排好的中心；新序第 k 步整组平移到第 k 个格子，
        /// 板上的孔 / 槽清单一起平移，产物写新步号，`第N步` 文字改号。
        /// 返回给用户看的报告。
        /// </summary>
        internal static string ReflowSteps(Database db, Transaction tr, Dictionary<int, int> oldToNew, out bool ok,
            out int movedGeo, out int renumbered, out int relabeled)
        {
            ok = false;
            movedGeo = 0;
            renumbered = 0;
            relabeled = 0;
            var sb = new System.Text.StringBuilder();
            // Nothing has been touched when any of these return paths is taken.
            if (db == null || tr == null || oldToNew == null || oldToNew.Count == 0)
            {
                sb.AppendLine("没有换序 —— 没给到任何一步。");
                sb.AppendLine("  你要做的：在面板上拖一行，或按「上移 / 下移」。");
                return sb.ToString();
            }

            var groups = new List<Group>();
            int noNo, layerEnts;
            // Every requested step is checked before anything moves, so one missing step stops the
            // whole reorder with the drawing unchanged.
            CollectGroups(db, tr, groups, out noNo, out layerEnts);

            // 1) 收齐「要重排的」那些步的产物
            var slots = new List<StepSlot>();
            foreach (var kv in oldToNew)
            {
                Group ga = null;
                foreach (Group gp in groups) if (gp.No == kv.Key) { ga = gp; break; }
                // A step counts as present only if it has at least one entity in Solids or Extras.
                if (ga == null || ga.Solids.Count + ga.Extras.Count == 0)
                {
                    sb.AppendLine("没有换序 —— 图上找不到第 " + kv.Key + " 步的产物。");
                    sb.AppendLine("  证据：`第" + kv.Key + "步` 标记与 PELTAREN_STEP 层的产物对不上（本层现有 "
                                  + layerEnts + " 个图元）。");
                    sb.AppendLine("  你要做的：先在面板按「刷 新」看那一步还在不在；不在了就别一次拖很多行，分开来。");
                    return sb.ToString();
                }
                var slot = new StepSlot { No = kv.Key };
                slot.Solids.AddRange(ga.Solids);
                slot.Products.AddRange(ga.Solids);   // 几何
                slot.Products.AddRange(ga.Extras);   //  + 伴随几何
                foreach (var x in ga.Marks) slot.MarkIds.Add(x);  // 标记文字
                // 产物中心 = 冲件 body 的包围盒中心（没有 body 时取全部产物）
                var ids0 = slot.Solids.Count > 0 ? slot.Solids : slot.Products;
                Extents3d ext;
                if (!CommandsPanelIso.TryGetGroupExtents(tr, ids0, out ext))
                {
                    sb.AppendLine("没有换序 —— 第 " + kv.Key + " 步的产物量不到包围盒（可能刚被删掉或撤掉了）。");
                    sb.AppendLine("  你要做的：按「刷 新」重新读一次图，再来一次。");
                    return sb.ToString();
                }
                slot.Center = new Point3d((ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
                    (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5, (ext.MinPoint.Z + ext.MaxPoint.Z) * 0.5);
                slots.Add(slot);
            }
            // 按旧号排好（与槽位 0..n-1 一一）
            slots.Sort((a, b) => a.No.CompareTo(b.No));
            // 槽位的目标点 = 旧中心（按旧号顺序）
            var targetCenter = new List<Point3d>(slots.Count);
            foreach (StepSlot s in slots) targetCenter.Add(s.Center);
            // 按新号排：新序第 k 步的产物平移到第 k 个槽位的中心
            var sortedByNew = new List<StepSlot>(slots);
            // Every key here came from oldToNew, so the lookup cannot miss. If two steps map to
            // the same new number, their relative order follows List.Sort and is not guaranteed.
            sortedByNew.Sort((a, b) => oldToNew[a.No].CompareTo(oldToNew[b.No]));
            for (int k = 0; k < sortedByNew.Count; k++)
            {
                StepSlot slot = sortedByNew[k];
                int newNo = oldToNew[slot.No];
                // The k-th step in new order takes the k-th old position. Swapping 2→3 and 3→2
                // sends old step 3 to c2 and old step 2 to c3, and each is displaced by the
                // difference from its own centre.
                Point3d target = targetCenter[k];
                Vector3d d = new Vector3d(target.X - slot.Center.X, target.Y - slot.Center.Y, target.Z - slot.Center.Z);
                // A step that keeps its position is not transformed, but it is still renumbered
                // below.
                bool  needsMove = d.Length > 1e-9;
                Matrix3d m = Matrix3d.Displacement(needsMove ? d : new Vector3d(0, 0, 0));
                if (slot.No != newNo) renumbered++;

                // 产物分两类：文字 / 圆（标记）与其它几何
                var solidIds = new List<ObjectId>();
                var nonSolidIds = new List<ObjectId>();
                // Texts and circles are moved by ApplyMarkMoveToGroup, and everything else by
                // ApplyMatrixToGroup. An entity that cannot be read falls into the second list.
                foreach (ObjectId pid0 in slot.Products)
                {
                    bool isNon = false;
                    try
                    {
                        Entity e0 = tr.GetObject(pid0, OpenMode.ForRead, false) as Entity;
                        if (e0 != null && !e0.IsErased)
                            isNon = e0 is DBText || e0 is Circle;
                    }
                    catch { }
                    if (isNon) nonSolidIds.Add(pid0); else solidIds.Add(pid0);
                }
                // 位置有变：几何与标记一起平移，板上的孔 / 槽清单跟着平移
                if (needsMove)
                {
                    CommandsPanelIso.ApplyMatrixToGroup(tr, solidIds, m);
                    ApplyMarkMoveToGroup(tr, nonSolidIds, m);
                    // Hole and slot manifests belong to the bodies, so only the slot's Solids have
                    // them moved with the same matrix.
                    foreach (ObjectId sid in slot.Solids)
                    {
                        try
                        {
                            Solid3d s = tr.GetObject(sid, OpenMode.ForWrite, false) as Solid3d;
                            if (s == null) continue;
                            Commands3D.MoveHoleManifestWith(s, m);
                            Commands3D.MoveSlotManifestWith(s, m);
                        }
                        catch { }
                    }
                    // movedGeo counts steps, not entities.
                    movedGeo++;
                }
                // 换号：所有产物写新步号，`第N步` 文字改号
                foreach (ObjectId pid in slot.Products)
                {
                    try
                    {
                        Entity ept = tr.GetObject(pid, OpenMode.ForWrite, false) as Entity;
                        if (ept == null || ept.IsErased) continue;
                        WriteStepNo(ept, newNo);
                        var text = ept as DBText;
                        if (text == null) continue;
                        string ns;
                        // relabeled counts only the texts that were actually changed.
                        if (TryRenumberStepText(text.TextString, slot.No, newNo, out ns))
                        {
                            text.TextString = ns;
                            relabeled++;
                        }
                    }
                    catch { }
                }
            }
            // ok is set only after all steps have been processed; per-entity failures inside the
            // loops do not clear it.
            ok = true;
            sb.AppendLine("已按新顺序重排了 " + sortedByNew.Count + " 步（格子不动，内容落格）。");
            sb.AppendLine("  证据：本图共 " + sortedByNew.Count + " 个格子；其中 " + movedGeo + " 步的位置真的动了、"
                          + renumbered + " 步的号变了、" + relabeled
                          + " 个 `第N步` 标记改了号；每步的板副本 / 虚线 / 孔心圆 / 标记文字一起搬，板上的孔 / 槽清单也一起搬了。");
            sb.AppendLine("  结论 · 重排的是「哪一步落进哪个格子」；格子本身（图上那几个位置）一个都没动。");
            sb.AppendLine("  你要做的：不对就按 U —— 一次重排是一个操作，整批一起回去。");
            return sb.ToString();
        }

        /// <summary>
        /// 点一步 → 在图上聚焦它：产物设进选择集，并用 transient 线画出包围盒的 12 条边。
        /// </summary>
        public static bool ShowStepFocus(Database db, int stepNo, out List<ObjectId> productIds, out string msg)
        {
            Point3d lo, hi;
            // Callers that need no box corners use this overload; the corners are computed and
            // discarded.
            return ShowStepFocus(db, stepNo, out productIds, out msg, out lo, out hi);
        }

        /// <summary>
        /// 同上，另给出范围框的两个角点。
        /// </summary>
        public static bool ShowStepFocus(Database db, int stepNo, out List<ObjectId> productIds, out string msg,
            out Point3d boxLo, out Point3d boxHi)
        {
            productIds = new List<ObjectId>();
            msg = "";
            boxLo = Point3d.Origin;
            boxHi = Point3d.Origin;
            if (db == null)
            {
                msg = "没有打开的图纸。";
                return false;
            }
            if (stepNo <= 0)
            {
                msg = "步号要大于 0。";
                return false;
            }
            Extents3d ext;
            try
            {
                // The transaction is only read, and every failure path aborts it before returning.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    List<ObjectId> solids, extras;
                    if (!TryGetStepProducts(db, tr, stepNo, out solids, out extras))
                    {
                        msg = "图上没有第 " + stepNo + " 步的产物（`第" + stepNo + "步` 标记与 PELTAREN_STEP 层的产物对不上）。";
                        tr.Abort();
                        return false;
                    }
                    productIds.AddRange(solids);
                    productIds.AddRange(extras);
                    if (!CommandsPanelIso.TryGetGroupExtents(tr, productIds, out ext))
                    {
                        msg = "第 " + stepNo + " 步的产物量不到范围（可能刚被删掉或撤掉了）。";
                        tr.Abort();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                msg = "读第 " + stepNo + " 步的产物时出错：" + ex.Message;
                return false;
            }

            // Removes the previous box before the new edges are added, so at most one step's box
            // is shown.
            HideStepFocus(null);
            Point3d lo = ext.MinPoint;
            Point3d hi = ext.MaxPoint;
            boxLo = lo;
            boxHi = hi;
            // 包围盒 12 条边：每个轴向上，连接该轴位为 0 的角点与对应位为 1 的角点
            for (int axis = 0; axis < 3; axis++)
            {
                int bit = 1 << axis;
                for (int c = 0; c < 8; c++)
                {
                    // For a flat step, edges along the zero-thickness axis have no length and are
                    // dropped in AddStepFocusEdge.
                    if ((c & bit) == 0) AddStepFocusEdge(Corner(lo, hi, c), Corner(lo, hi, c | bit));
                }
            }

            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    // The implied selection is replaced with the step's products, which are the
                    // same ids the box was measured from.
                    doc.Editor.SetImpliedSelection(productIds.ToArray());
                    try { doc.Editor.UpdateScreen(); } catch { }
                }
            }
            catch (Exception ex)
            {
                // The box is already drawn here, so the method still returns true and only msg
                // reports the problem.
                msg = "范围框画上了，但 CAD 选择集没设上（" + ex.Message + "）—— 图上没有别的变化，换个空闲时刻再点一次这一行即可。";
            }
            return true;
        }

        private static Point3d Corner(Point3d lo, Point3d hi, int i)
        {
            // Example: i = 5 is binary 101 and gives (hi.X, lo.Y, hi.Z).
            return new Point3d((i & 1) == 0 ? lo.X : hi.X,
                               (i & 2) == 0 ? lo.Y : hi.Y,
                               (i & 4) == 0 ? lo.Z : hi.Z);
        }

        private static void AddStepFocusEdge(Point3d a, Point3d b)
        {
            // Skips degenerate edges so a flat or single-point extent draws no zero-length lines.
            if (a.DistanceTo(b) < 1e-9) return;
            try
            {
                var line = new Autodesk.AutoCAD.DatabaseServices.Line(a, b);
                try { line.Color = StepFocusColor; } catch { }
                // Each line is kept in _stepFocusBox so HideStepFocus can erase and dispose it
                // later; a line that fails to be added is not recorded.
                TransientManager.CurrentTransientManager.AddTransient(line, TransientDrawingMode.DirectTopmost, 128,
                    new IntegerCollection());
                _stepFocusBox.Add(line);
            }
            catch { }
        }

        /// <summary>
        /// 拆掉范围框，清空选择集并刷新屏幕（ed 为 null 时只拆框）。
        /// </summary>
        public static void HideStepFocus(Editor ed)
        {
            // Each edge is erased and disposed separately, so one failure still lets the others be
            // removed before the list is cleared.
            if (_stepFocusBox.Count > 0)
            {
                TransientManager tm = TransientManager.CurrentTransientManager;
                foreach (Drawable dr in _stepFocusBox)
                {
                    try { tm.EraseTransient(dr, new IntegerCollection()); } catch { }
                    try { dr.Dispose(); } catch { }
                }
                _stepFocusBox.Clear();
            }
            // A null editor leaves the selection and screen as they are, which lets ShowStepFocus
            // clear only the old box before setting its own selection.
            try { if (ed != null) ed.SetImpliedSelection(new ObjectId[0]); } catch { }
            try { if (ed != null) ed.UpdateScreen(); } catch { }
        }
    }
}
