/*
 * Drives two AutoCAD workflows from panels. In the hole row, the commands pick a midline and
 * optional hole and lock axes into the shared `_holerowDlg` state, redraw a transient preview, and
 * on confirm insert one hole block per slot along the midline, with a conflict check that only
 * reports. In the hinge-cup panel, WPF button events queue commands through `SendStringToExecute`
 * and never call into the drawing directly. Preview and confirm place hole centers by the same
 * rule: start plus direction times a running offset that begins at `StartToFirstMm` and grows by
 * each following slot's gap.
 */
#region Usings
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Peltaren.Services;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcWin = Autodesk.AutoCAD.Windows;
using AcDm = Autodesk.AutoCAD.DatabaseServices;
using AcGi = Autodesk.AutoCAD.GraphicsInterface;
using AcGe = Autodesk.AutoCAD.Geometry;
using AcR = Autodesk.AutoCAD.Runtime;
using AcEd = Autodesk.AutoCAD.EditorInput;
using static Peltaren.Commands3D.WpfPanels;
#endregion

namespace Peltaren
{
    // 排孔：沿拾取的中线按间距排孔，带实时预览与落点冲突体检。
    // 门铰孔：永久调板，面板按钮经命令队列驱动。
    public partial class Commands3D
    {
        #region 排孔
        /// <summary>
        /// Picks the midline's two ends, writes a pick diagnosis to the command line and panel,
        /// then optionally picks the drill axis and the lock axis, and finally redraws the preview.
        /// It does nothing when the hole-row panel is not open.
        /// </summary>
        [AcR.CommandMethod("LORVITOR_3D_HOLEMID", AcR.CommandFlags.Modal)]
        public void HoleCmdMidline()
        {
            // A null panel means there is no slot list or midline state to work on, so the command
            // ends silently.
            var dlg = _holerowDlg;
            if (dlg == null) return;
            var doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            var db = doc.Database;
            var ed = doc.Editor;

            // 取点前自动开对象捕捉 / 3D 捕捉，让拾取落在真实实体上；
            // 自动开的值只对本次命令生效，finally 里恢复。
            int savedOsmode = -1, saved3dSnap = -1;
            // -1 marks a snap variable that could not be read; the finally block writes back only
            // values that were actually read.
            try
            {
                try { savedOsmode = Convert.ToInt32(AcAp.GetSystemVariable("OSMODE")); } catch { }
                try { saved3dSnap = Convert.ToInt32(AcAp.GetSystemVariable("3DOSMODE")); } catch { }
                // 自动开：端点 | 中点 | 圆心 | 最近点
                try { AcAp.SetSystemVariable("OSMODE", savedOsmode < 0 ? 0 | 1 | 2 | 4 | 512 : (savedOsmode & ~16384) | 1 | 2 | 4 | 512); } catch { }
                // 3D 捕捉：清除总关闭位，补开 2~32 各位
                try { AcAp.SetSystemVariable("3DOSMODE", saved3dSnap < 0 ? 0 | 2 | 4 | 8 | 16 | 32 : (saved3dSnap & ~1) | 2 | 4 | 8 | 16 | 32); } catch { }
                // 聚焦绘图区，否则 GetPoint 会落空
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

                var ptOpts1 = new AcEd.PromptPointOptions("\n排孔中线起点（3D 下请按 F3 开对象捕捉、点中板的真实端点，否则会落偏）: ");
                var ptRes1 = ed.GetPoint(ptOpts1);
                // Cancelling at any prompt still runs the finally block, so snaps, focus and the
                // panel are restored.
                if (ptRes1.Status != AcEd.PromptStatus.OK) return;

                var ptOpts2 = new AcEd.PromptPointOptions("\n排孔中线终点（圆心共线轴方向，同样捕捉端点）: ") { BasePoint = ptRes1.Value, UseBasePoint = true };
                var ptRes2 = ed.GetPoint(ptOpts2);
                if (ptRes2.Status != AcEd.PromptStatus.OK) return;

                double midLen = ptRes1.Value.DistanceTo(ptRes2.Value);
                // Below 0.5 mm the two points give no usable direction. The warning goes to both
                // the command line and the panel, and the midline is not stored.
                if (midLen < 0.5)
                {
                    ed.WriteMessage("\n[LORVITOR_3D_HOLEROW] 中线两点距离过近({0:F1}mm)——请放大视图、开对象捕捉(OSNAP)捕捉中心线端点后重新拾取。", midLen);
                    dlg.SetPickDiag("⚠ 两点几乎重合，定不出方向——请开对象捕捉(OSNAP)重新拾取中线两端点。", true);
                    return;
                }

                bool hasIssue = false;
                AcGe.Point3d p0 = ptRes1.Value, p1 = ptRes2.Value;
                // Treated as a ground-plane pick only when both Z values are within 0.01 of zero
                // and the line is longer than `LabelMaxH`. The flag is consulted only when the UCS
                // is world.
                bool zFlat = System.Math.Abs(p0.Z) < 0.01 && System.Math.Abs(p1.Z) < 0.01 && midLen > LabelMaxH;
                // The snap counts as "was on" only if the saved OSMODE could be read, was not
                // suppressed (16384) and had endpoint, midpoint or nearest set; a failed read
                // counts as off, so the hint is shown.
                bool snapWasOff = !((savedOsmode >= 0) && (savedOsmode & 16384) == 0 && ((savedOsmode & (1 | 2 | 512)) != 0));
                // Same rule as the 2D snap check: the read succeeded, the all-off bit 1 is clear,
                // and bit 2 or bit 4 is set.
                bool snap3dWasOff = !((saved3dSnap >= 0) && (saved3dSnap & 1) == 0 && ((saved3dSnap & (2 | 4)) != 0));
                string diag = string.Format("拾取结果：起点({0:F1},{1:F1},{2:F1}) → 终点({3:F1},{4:F1},{5:F1})，长 {6:F0} mm",
                    p0.X, p0.Y, p0.Z, p1.X, p1.Y, p1.Z, midLen);
                if (snapWasOff)
                    diag += "。检测到你的对象捕捉原本未开——本命令已临时自动全开（本次拾取有效），如仍跑偏请按 F3 后重拾。";
                if (snap3dWasOff)
                    diag += "。检测到你的 3D 捕捉原本缺顶点/边中点——已临时自动补开，如仍跑偏请重拾。";
                string ucsName = "";
                try { ucsName = Convert.ToString(AcAp.GetSystemVariable("UCSNAME")); } catch { }
                // An empty name, a failed read (which leaves ""), a name containing *WORLD* in any
                // case, or the localized world name all count as world.
                bool isWorldUcs = string.IsNullOrEmpty(ucsName)
                                  || ucsName.IndexOf("*WORLD*", System.StringComparison.OrdinalIgnoreCase) >= 0
                                  || ucsName.IndexOf("世界") >= 0;
                // The UCS warning takes precedence; when it fires, the Z-flat warning is not
                // added, so at most one warning is appended.
                if (!isWorldUcs)
                {
                    hasIssue = true;
                    diag += string.Format("。⚠ 当前 UCS 不是世界坐标（UCS=[{0}]）——若未捕捉到实体，点会落在该 UCS 平面上而非板上！" +
                                          "建议：命令行输 UCS 回车→W 回车回到世界坐标，再重拾中线。", ucsName);
                }
                else if (zFlat)
                {
                    hasIssue = true;
                    diag += "。⚠ 两点 Z 都是 0：若孔没按预期贴板，说明刚才点到的是地面投影而非实体。请开捕捉重拾。";
                }
                dlg.SetPickDiag(diag, hasIssue);
                ed.WriteMessage("\n" + diag);
                // The midline is stored only after every check has passed; earlier returns leave
                // any previous midline in place.
                dlg.SetMidline(ptRes1.Value, ptRes2.Value);

                // 拾取孔钻入方向（孔轴朝向）。未设则默认沿中线；Esc 保持默认。
                var axOpts = new AcEd.PromptPointOptions("\n拾取孔钻入方向（孔轴朝向，默认沿中线；Esc 采用默认）: ") { BasePoint = ptRes1.Value, UseBasePoint = true };
                var axRes = ed.GetPoint(axOpts);
                // The axis is set only on OK, measured from the start point to the picked point.
                // On Esc, whatever axis the panel already holds is kept.
                if (axRes.Status == AcEd.PromptStatus.OK)
                    dlg.SetHoleAxis(ptRes1.Value, axRes.Value);

                // 拾取锁扣朝向（仅含三合一的排孔）。未设则锁扣沿 +Z；Esc 保持默认。
                if (dlg.Slots.Any(s => s.Kind == HoleLibrary.HoleKind.Minifix))
                {
                    var lockOpts = new AcEd.PromptPointOptions("\n拾取锁扣朝向（仅三合一，默认沿 +Z；Esc 采用默认）: ") { BasePoint = ptRes1.Value, UseBasePoint = true };
                    var lockRes = ed.GetPoint(lockOpts);
                    if (lockRes.Status == AcEd.PromptStatus.OK)
                        dlg.SetLockAxis(ptRes1.Value, lockRes.Value);
                }
                // A failed preview is swallowed so the summary message still prints.
                try { HoleRefreshPreview(db, ed); } catch { }
                StringBuilder msg = new StringBuilder();
                msg.Append(string.Format("\n中线起点({0:F1},{1:F1},{2:F1}) → 终点({3:F1},{4:F1},{5:F1})。",
                    ptRes1.Value.X, ptRes1.Value.Y, ptRes1.Value.Z, ptRes2.Value.X, ptRes2.Value.Y, ptRes2.Value.Z));
                // The length comes from the panel's `MidlineLen`, not from the local `midLen`.
                msg.Append($"\n中线已拾取，总长 {dlg.MidlineLen:F0} mm。");
                msg.Append(dlg.HasHoleAxis ? " 孔朝向已手动指定。" : " 孔朝向默认沿中线。");
                if (dlg.Slots.Any(s => s.Kind == HoleLibrary.HoleKind.Minifix))
                    msg.Append(dlg.HasLockAxis ? " 锁扣朝向已手动指定。" : " 锁扣朝向默认沿 +Z。");
                msg.Append(" 孔朝向/锁扣朝向已在拾取时设定；如需重设请再点「拾取中线」。可在面板调参数/间距（预览实时更新），调好点『确认布置』落孔，Esc 取消。");
                ed.WriteMessage(msg.ToString());
            }
            catch { }
            finally
            {
                // 还原捕捉变量
                if (savedOsmode >= 0) try { AcAp.SetSystemVariable("OSMODE", savedOsmode); } catch { }
                // The same -1 guard as above: a value that was never read is never written back.
                if (saved3dSnap >= 0) try { AcAp.SetSystemVariable("3DOSMODE", saved3dSnap); } catch { }
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                // Runs on every exit path, including cancelled prompts and the too-short midline
                // case.
                RestoreHoleRowPanel();
            }
        }

        /// <summary>
        /// Re-picks only the drill axis, using the stored start point as base; a midline must
        /// already exist.
        /// </summary>
        [AcR.CommandMethod("LORVITOR_3D_HOLEAXIS", AcR.CommandFlags.Modal)]
        public void HoleCmdAxis()
        {
            var dlg = _holerowDlg;
            if (dlg == null) return;
            var doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            var db = doc.Database;
            var ed = doc.Editor;
            try
            {
                if (!dlg.StartPt.HasValue)
                {
                    ed.WriteMessage("\n请先拾取中线。");
                    return;
                }
                var ptOpts = new AcEd.PromptPointOptions("\n拾取孔钻入方向（孔轴朝向）: ") { BasePoint = dlg.StartPt.Value, UseBasePoint = true };
                var ptRes = ed.GetPoint(ptOpts);
                if (ptRes.Status == AcEd.PromptStatus.OK)
                {
                    // The axis runs from the stored start point to the picked point; the preview
                    // is then redrawn with it.
                    dlg.SetHoleAxis(dlg.StartPt.Value, ptRes.Value);
                    try { HoleRefreshPreview(db, ed); } catch { }
                }
            }
            catch { }
            finally
            {
                try { RestoreHoleRowPanel(); } catch { }
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            }
        }

        /// <summary>
        /// Re-picks only the lock direction. It requires a stored midline and at least one Minifix
        /// slot.
        /// </summary>
        [AcR.CommandMethod("LORVITOR_3D_HOLELOCK", AcR.CommandFlags.Modal)]
        public void HoleCmdLock()
        {
            var dlg = _holerowDlg;
            if (dlg == null) return;
            var doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            var db = doc.Database;
            var ed = doc.Editor;
            try
            {
                if (!dlg.StartPt.HasValue)
                {
                    ed.WriteMessage("\n请先拾取中线。");
                    return;
                }
                // Without a Minifix slot the lock axis is never used by preview or placement, so
                // the pick is refused.
                if (!dlg.Slots.Any(s => s.Kind == HoleLibrary.HoleKind.Minifix))
                {
                    ed.WriteMessage("\n当前排孔不含三合一孔，无需拾取锁扣朝向。");
                    return;
                }
                var ptOpts = new AcEd.PromptPointOptions("\n拾取锁扣朝向: ") { BasePoint = dlg.StartPt.Value, UseBasePoint = true };
                var ptRes = ed.GetPoint(ptOpts);
                if (ptRes.Status == AcEd.PromptStatus.OK)
                {
                    dlg.SetLockAxis(dlg.StartPt.Value, ptRes.Value);
                    try { HoleRefreshPreview(db, ed); } catch { }
                }
            }
            catch { }
            finally
            {
                try { RestoreHoleRowPanel(); } catch { }
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            }
        }

        /// <summary>
        /// Places the row: builds each slot's block, computes the centers, runs the conflict check,
        /// inserts the holes, commits, reports, then clears the midline so the next row starts
        /// fresh.
        /// </summary>
        [AcR.CommandMethod("LORVITOR_3D_HOLECONFIRM", AcR.CommandFlags.Modal)]
        public void HoleCmdConfirm()
        {
            var dlg = _holerowDlg;
            if (dlg == null) return;
            var doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            var db = doc.Database;
            var ed = doc.Editor;
            try
            {
                // Both the start point and the direction are needed to compute any center.
                if (!dlg.StartPt.HasValue || !dlg.MidlineDir.HasValue)
                {
                    ed.WriteMessage("\n请先拾取中线再确认布置。");
                    return;
                }

                // Block definitions, probes and inserts share one transaction. An exception before
                // `Commit` leaves it uncommitted, so the transaction is aborted on dispose and no
                // holes are added.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // 先按当前槽参数生出每个孔的块名（体检与实插共用）。
                    var blockNames = new List<(string Block, HoleLibrary.HoleKind Kind)>();
                    double w, h, g;
                    // `BuildHoleBlock` returns the block name for a slot's parameters; the width,
                    // height and g outputs are discarded. An empty name marks a slot that is not
                    // drilled.
                    foreach (var slot in dlg.Slots)
                        blockNames.Add((BuildHoleBlock(ed, db, tr, slot.Params, slot.Kind, out w, out h, out g), slot.Kind));

                    AcGe.Point3d start = dlg.StartPt.Value;
                    AcGe.Vector3d dir = dlg.MidlineDir.Value;
                    // 孔钻入方向（孔轴）：未设则沿中线。
                    AcGe.Vector3d holeAxis = dlg.HoleAxisDir ?? dir;
                    // 锁扣朝向：未设则沿世界 +Z。
                    AcGe.Vector3d lockHoleAxis = dlg.LockAxisDir ?? AcGe.Vector3d.ZAxis;
                    var centers = new List<AcGe.Point3d>();
                    double offset = dlg.StartToFirstMm;            // 起点→第一孔 的距离（与普通孔间距解耦）
                    // Example: with `StartToFirstMm` = 37 and gaps of 32 and 64 on slots 1 and 2,
                    // the offsets are 37, 69 and 133. Slot 0's gap is never read, because the gap
                    // of slot i+1 is the distance from slot i to it.
                    for (int i = 0; i < dlg.Slots.Count; i++)
                    {
                        centers.Add(start + dir * offset);
                        if (i < dlg.Slots.Count - 1) offset += HoleTimelineDialog.GapMmOf(dlg.Slots[i + 1]);  // 下一步用"圆心→下一圆心"的间距
                    }

                    // 落点冲突体检（提示、不拦截）：把每个孔造成探针，和槽/已有孔/板边做穿透体检。
                    var probes = new List<Peltaren.Services.HoleConflict.Probe>();
                    // Probes carry a one-based index for the report. Minifix probes take the lock
                    // axis as primary and the hole axis as secondary; other kinds take the hole
                    // axis and world Z.
                    for (int i = 0; i < dlg.Slots.Count; i++)
                    {
                        if (string.IsNullOrEmpty(blockNames[i].Block)) continue;   // 尺寸 0 = 不打这一段
                        bool lock0 = dlg.Slots[i].Kind == HoleLibrary.HoleKind.Minifix;
                        probes.Add(Peltaren.Services.HoleConflict.MakeProbe(
                            db, tr, i + 1, blockNames[i].Block,
                            Peltaren.Services.HoleConflict.HoleKindName(dlg.Slots[i].Kind),
                            centers[i],
                            lock0 ? lockHoleAxis : holeAxis,
                            lock0 ? holeAxis : AcGe.Vector3d.ZAxis,
                            lock0));
                    }
                    Peltaren.Services.HoleConflict.Report qa = null;
                    // Any exception leaves `qa` null, which the report later prints as "check not
                    // run"; placement continues either way.
                    try { qa = Peltaren.Services.HoleConflict.Check(db, tr, probes, true); }
                    catch { qa = null; }   // 体检自己坏了也不耽误落孔——静默降级

                    // 落孔并记录首/末圆心，供落点核对。
                    int placed = 0, skipped = 0;
                    // `firstC` and `lastC` track the first and last holes actually placed, so
                    // skipped slots at either end do not count.
                    AcGe.Point3d firstC = AcGe.Point3d.Origin, lastC = AcGe.Point3d.Origin; bool gotCenter = false;
                    for (int i = 0; i < dlg.Slots.Count; i++)
                    {
                        AcGe.Point3d c = centers[i];
                        if (string.IsNullOrEmpty(blockNames[i].Block)) { skipped++; continue; }   // 尺寸 0 = 不打这一段
                        if (!gotCenter) { firstC = c; gotCenter = true; }
                        lastC = c;
                        // Minifix holes get the lock axis first and the hole axis second, the same
                        // pairing as their probe. Other kinds get the hole axis and a default
                        // vector.
                        if (dlg.Slots[i].Kind == HoleLibrary.HoleKind.Minifix)
                        {
                            HoleLibrary.InsertHole(db, tr, blockNames[i].Block, c, lockHoleAxis, holeAxis);   // 锁扣朝向 + 孔轴
                        }
                        else
                        {
                            HoleLibrary.InsertHole(db, tr, blockNames[i].Block, c, holeAxis, default(AcGe.Vector3d));   // 沿孔轴
                        }
                        placed++;
                    }
                    // Committed before any message, so the reporting code cannot undo placed
                    // holes.
                    tr.Commit();
                    ed.WriteMessage($"\n已布置 {placed} 个孔（起点→第一孔 {dlg.StartToFirstMm.ToString("0.###", CultureInfo.InvariantCulture)}mm，其余间距按 32×N）。可继续点「拾取中线」排下一排；点「取消」结束。运行『批量打孔』自动炸开并减孔。");
                    if (skipped > 0)
                        // 被跳过的孔单独提示，免得用户以为全部已落。
                        ed.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                            "\n　　其中 {0} 个槽的尺寸填了 0（＝不打这一段），这几位**没有落孔**；把尺寸改回正数再点「确认布置」即可补上。", skipped));
                    if (gotCenter)
                        ed.WriteMessage(string.Format("\n落点核对：起点({0:F1},{1:F1},{2:F1}) → 终点({3:F1},{4:F1},{5:F1})，首孔({6:F1},{7:F1},{8:F1})，末孔({9:F1},{10:F1},{11:F1})。",
                            start.X, start.Y, start.Z,
                            dlg.EndPt.HasValue ? dlg.EndPt.Value.X : 0, dlg.EndPt.HasValue ? dlg.EndPt.Value.Y : 0, dlg.EndPt.HasValue ? dlg.EndPt.Value.Z : 0,
                            firstC.X, firstC.Y, firstC.Z, lastC.X, lastC.Y, lastC.Z));
                    // Orange markers for conflicts are drawn only after the holes are committed.
                    HoleWriteConflictReport(ed, qa);
                }

                // Clearing the start point and direction makes Confirm, Axis, Lock and the preview
                // all require a new midline pick. The hole and lock axes are not cleared and carry
                // over.
                dlg.StartPt = null;
                dlg.MidlineDir = null;
                dlg.RefreshInfo();
                HoleClearPreview();
            }
            catch { }
            finally
            {
                try { RestoreHoleRowPanel(); } catch { }
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            }
        }

        /// <summary>
        /// Redraws the preview from the current panel state. Any failure is swallowed.
        /// </summary>
        [AcR.CommandMethod("LORVITOR_3D_HOLEREFRESH")]
        public void HoleCmdRefresh()
        {
            if (_holerowDlg == null) return;
            var doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            try { HoleRefreshPreview(doc.Database, doc.Editor); }
            catch { }
        }

        // 按当前槽参数重画排孔预览（瞬态图元，不入库）。
        private static void HoleRefreshPreview(AcDm.Database db, AcEd.Editor ed)
        {
            // Old preview and conflict marks are cleared first, so nothing stale remains even when
            // the method returns early below.
            HoleClearPreview();
            HoleClearConflictMarks();
            var dlg = _holerowDlg;
            // Without a midline, a preview list or any slots there is nothing to draw.
            if (dlg == null || _holerowPreview == null || !dlg.StartPt.HasValue || !dlg.MidlineDir.HasValue || dlg.Slots.Count == 0)
                return;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var blockNames = new List<string>();
                double w, h, g;
                foreach (var slot in dlg.Slots)
                    blockNames.Add(BuildHoleBlock(ed, db, tr, slot.Params, slot.Kind, out w, out h, out g));

                AcGe.Point3d start = dlg.StartPt.Value;
                AcGe.Vector3d dir = dlg.MidlineDir.Value;
                AcGe.Vector3d holeAxis = dlg.HoleAxisDir ?? dir;
                AcGe.Vector3d lockHoleAxis = dlg.LockAxisDir ?? AcGe.Vector3d.ZAxis;
                double offset = dlg.StartToFirstMm;
                // The same offset rule as confirm. Slots with an empty name still advance the
                // offset, so the holes after them keep their positions.
                for (int i = 0; i < dlg.Slots.Count; i++)
                {
                    AcGe.Point3d c = start + dir * offset;
                    if (!string.IsNullOrEmpty(blockNames[i]))
                    {
                        if (dlg.Slots[i].Kind == HoleLibrary.HoleKind.Minifix)
                            _holerowPreview.Add(HoleAddTransient(HoleMakeAligned(tr, db, c, blockNames[i], lockHoleAxis, holeAxis)));
                        else
                            _holerowPreview.Add(HoleAddTransient(HoleMakeAligned(tr, db, c, blockNames[i], holeAxis, null)));
                    }
                    if (i < dlg.Slots.Count - 1) offset += HoleTimelineDialog.GapMmOf(dlg.Slots[i + 1]);
                }
                tr.Commit();
            }
            // Refreshes the screen so the new transients appear without waiting for a regen.
            try { ed.UpdateScreen(); } catch { }
        }

        // 排孔体检结果 → 命令行简报 + 橙圈标记（提示、不拦截、绝不弹窗）。
        private static void HoleWriteConflictReport(AcEd.Editor ed, Peltaren.Services.HoleConflict.Report rep)
        {
            if (rep == null)
            {
                ed.WriteMessage("\n（冲突体检未能执行，本排未做检查。）");
                return;
            }
            // The deep-check count is appended only when it is positive.
            if (!rep.Any)
            {
                ed.WriteMessage(string.Format("\n✓ 排孔体检：{0} 个孔，未发现与槽 / 已有孔 / 板边界的冲突。",
                    rep.ProbeCount) + (rep.DeepBoards > 0 ? string.Format("（其中 {0} 块带凹陷的板做了深度体检）", rep.DeepBoards) : ""));
                return;
            }

            ed.WriteMessage(string.Format("\n═══ ⚠ 排孔体检：发现 {0} 处冲突（图上已用橙圈标出）═══", rep.Hits.Count));
            foreach (var h in rep.Hits) ed.WriteMessage("\n   · " + h.Text);
            ed.WriteMessage("\n　　以上**只作提示，孔已照常落下**。要改：删掉这几位重排，或调间距/参数后重打。");
            if (rep.DeepSkipped > 0)
                ed.WriteMessage(string.Format("\n　　（本次有 {0} 个孔超出精检上限，未做深度体检）", rep.DeepSkipped));
            if (rep.DeepFailed > 0)
                ed.WriteMessage(string.Format("\n　　（其中 {0} 个孔的精检未成功，只按几何近似判断）", rep.DeepFailed));

            try
            {
                var tm = AcGi.TransientManager.CurrentTransientManager;
                foreach (var h in rep.Hits)
                {
                    // Example: `MarkRadius` 2 gives max(2, 5) + 3 = 8; `MarkRadius` 10 gives 13.
                    // The ring always sits outside the hole.
                    double r = System.Math.Max(h.MarkRadius, 5.0) + 3.0;
                    var marker = new Autodesk.AutoCAD.DatabaseServices.Circle(h.Mark, h.MarkNormal, r);
                    try { marker.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(230, 159, 0); } catch { }
                    tm.AddTransient(marker, AcGi.TransientDrawingMode.DirectTopmost, 128,
                        new Autodesk.AutoCAD.Geometry.IntegerCollection());
                    // Markers are tracked in `_conflictMarks` so `HoleClearConflictMarks` can
                    // remove them at the next preview refresh.
                    _conflictMarks.Add(marker);
                }
            }
            catch { }
        }
        #endregion

        #region 门铰孔、永久调板
        /// <summary>
        /// Opens the hinge-cup panel once a document is active and `ExpiryGuard` allows it.
        /// </summary>
        [AcR.CommandMethod("PELTAREN_3D_HINGE", AcR.CommandFlags.Modal)]
        public void PlaceHingeCup()
        {
            var doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            OpenHingePanel();
        }

        // 门铰调板（WPF）只在这一层碰：命令本身在没有 WPF 的地方也能走到授权检查。
        static void OpenHingePanel()
        {
            // The old preview is cleared before a new dialog replaces `_hingeDlg` and the preview
            // list is reset.
            try { HingeClearPreview(); } catch { }

            var dlg = new HingeCupDialog();
            _hingeDlg = dlg;
            _hingePreview = new List<Autodesk.AutoCAD.GraphicsInterface.Drawable>();
            // Picking needs the drawing area, so the panel is hidden before the pick command is
            // queued.
            dlg.PickEdgeRequested += delegate
            {
                HideHingePanel();
                QueueHingeCmd("LORVITOR_3D_HINGEEDGE");
            };
            dlg.ConfirmRequested += delegate { QueueHingeCmd("LORVITOR_3D_HINGEOK"); };
            // 关闭调板：清预览并收起面板
            dlg.CancelRequested += delegate { try { HingeClosePanel(); } catch { } };
            // 重新拾取：同拾取边
            dlg.ShowAgainRequested += delegate
            {
                HideHingePanel();
                QueueHingeCmd("LORVITOR_3D_HINGEEDGE");
            };
            // 参数一变，立即重画预览。
            dlg.PreviewInvalidated += delegate { QueueHingeCmd("LORVITOR_3D_HINGEREFRESH"); };
            // The first call builds the palette; later calls swap the new dialog into the existing
            // host.
            EnsureHingePalette(dlg);      // 懒加载 WPF 宿主只建一次
            _hingePs.Visible = true;
            try { Peltaren.Palette.LorvitorPaletteKit.CenterFloating(_hingePs); } catch { }
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
        }

        // 把一个命令请求排进命令队列（面板按钮 → 命令；避开 WPF 回调里直接碰 AutoCAD）。
        // 仅在当前文档空闲时排队。
        static bool QueueHingeCmd(string cmdName)
        {
            try
            {
                var doc = AcAp.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;
                // A failed read of `CMDACTIVE` leaves 0, which is treated as idle.
                int cmdActive = 0;
                try { cmdActive = Convert.ToInt32(AcAp.GetSystemVariable("CMDACTIVE")); }
                catch { }
                // While a command is running the request is dropped and false is returned. Callers
                // ignore the result, so nothing retries.
                if (cmdActive != 0) return false;
                // The trailing space acts as Enter. The document is activated, and the string is
                // not echoed to the command line.
                doc.SendStringToExecute(cmdName + " ", true, false, false);
                return true;
            }
            catch { return false; }
        }

        // 三维门铰"拾取边"要进绘图区，调板会遮挡——拾取期只藏窗口不丢面板数据。
        static void HideHingePanel()
        {
            try { if (_hingePs != null) _hingePs.Visible = false; } catch { }
        }

        // 拾取完成后恢复门铰调板。
        static void RestoreHingePanel()
        {
            try { if (_hingePs != null) _hingePs.Visible = true; } catch { }
        }

        // 门铰调板：懒加载 WPF 宿主（ElementHost + PaletteSet 只建一次）。
        static void EnsureHingePalette(HingeCupDialog dlg)
        {
            // The palette, host control and `ElementHost` are built together on the first call, so
            // `_hingeElem` is non-null whenever `_hingePs` is.
            if (_hingePs == null)
            {
                _hingeHost = new UserControl
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.FromArgb(33, 40, 48)
                };
                _hingeElem = new System.Windows.Forms.Integration.ElementHost
                {
                    Child = dlg,
                    Dock = DockStyle.Fill,
                    BackColorTransparent = false
                };
                _hingeHost.Controls.Add(_hingeElem);
                // `HingePsGuid` gives the palette a fixed identity across sessions.
                _hingePs = new AcWin.PaletteSet("门铰孔", "PELTAREN_HINGE", HingePsGuid)
                {
                    Style = AcWin.PaletteSetStyles.ShowPropertiesMenu
                          | AcWin.PaletteSetStyles.ShowAutoHideButton
                          | AcWin.PaletteSetStyles.ShowCloseButton
                          | AcWin.PaletteSetStyles.NameEditable,
                    MinimumSize = new System.Drawing.Size(460, 560),
                    Size = new System.Drawing.Size(500, 760),
                    TitleBarLocation = AcWin.PaletteSetTitleBarLocation.Left
                };
                // The palette stays hidden here; `OpenHingePanel` makes it visible after this
                // call.
                _hingePs.Visible = false;
                _hingePs.Add("门 铰 孔", _hingeHost);
                try { Peltaren.Palette.LorvitorPaletteKit.NoSnap(_hingePs); } catch { }
            }
            else
            {
                // Reopening only swaps the WPF child; the palette keeps its size and position.
                _hingeElem.Child = dlg;
            }
        }

        // 关闭门铰调板 + 清预览。
        static void HingeClosePanel()
        {
            try { HingeClearPreview(); } catch { }
            _hingeDlg = null;
            _hingePreview = null;
            try { if (_hingePs != null) _hingePs.Visible = false; } catch { }
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
        }
        #endregion
    }
}
