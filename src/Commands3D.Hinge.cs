/*
 * Places hinge cup holes along a board edge picked as four points, shows them as a live transient
 * preview, and inserts them as hole blocks on confirm. The edge command forces object snaps on,
 * collects the picks into the open hinge panel, reports the layout and redraws the preview. The
 * confirm command recomputes the same geometry through HingeGeometryOf and inserts one block per
 * cup center. HingeGeometryOf also leaves its warning flags in static fields, and the edge command
 * reads them right after calling it. Every hinge command returns quietly unless `_hingeDlg` is
 * set. The file also holds a custom hole prompt, volume and bounding-box helpers, and the embed
 * command entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

using Peltaren.Services;
using static Peltaren.Services.HoleLibrary;
using static Peltaren.Commands3D.WpfPanels;

namespace Peltaren
{
    public partial class Commands3D
    {
        // ──────── 门铰杯孔（定边线式）────────
        // 孔心由一条边线 + 距板边决定；局部 +X＝沿板边方向。

        /// <summary>清掉预览瞬态（关面板/落孔前）。</summary>
        static void HingeClearPreview()
        {
            // A null list also stands for "preview off": HingeRefreshPreview returns on the same
            // null check, so nothing is ever added to it.
            if (_hingePreview == null || _hingePreview.Count == 0) return;
            var tm = TransientManager.CurrentTransientManager;
            foreach (var d in _hingePreview)
            {
                // Erase and dispose each sit in their own try, so one failing transient does not
                // stop the rest from being removed before the list is cleared.
                try { tm.EraseTransient(d, new IntegerCollection()); } catch { }
                try { d.Dispose(); } catch { }
            }
            _hingePreview.Clear();
        }

        /// <summary>由「边线(2 端点) + 板件侧 + 孔侧(第 4 点)」组装坐标系与多头杯心；预览与落孔共用。</summary>
        static bool HingeGeometry(Database db, HingeCupDialog dlg,
            out Vector3d xAxis, out Vector3d yAxis, out Vector3d zAxis,
            out List<Point3d> centers, out string err)
            => HingeGeometryOf(dlg.EdgePt1, dlg.EdgePt2, dlg.BoardSidePt, dlg.BoreDirPt, dlg.EdgeDist, dlg.ComputeLayout(out var lay), lay, dlg.Params,
                out xAxis, out yAxis, out zAxis, out centers, out err);

        /// <summary>同上，取面板上的拾取点、距板边、排布与孔参数（不碰面板类型：无 WPF 处也能算）。</summary>
        public static bool HingeGeometryOf(Point3d? edgePt1, Point3d? edgePt2, Point3d? boardSidePt, Point3d? boreDirPt, double edgeDist,
            List<double> offsets, string lay, Dictionary<string, object> prm,
            out Vector3d xAxis, out Vector3d yAxis, out Vector3d zAxis,
            out List<Point3d> centers, out string err)
        {
            xAxis = Vector3d.XAxis; yAxis = Vector3d.YAxis; zAxis = Vector3d.ZAxis;
            centers = new List<Point3d>();
            err = null;
            // The same message covers all four picks, because the geometry is only defined once
            // the edge, the board side and the bore side are all known.
            if (!edgePt1.HasValue || !edgePt2.HasValue || !boardSidePt.HasValue || !boreDirPt.HasValue)
            { err = "请先拾取边线（四次点击：两端点 + 板件侧 + 板件侧核对点）。"; return false; }
            var p0 = edgePt1.Value;
            var p1 = edgePt2.Value;
            var bs = boardSidePt.Value;
            var pb = boreDirPt.Value;
            var d = p1 - p0;
            if (d.Length < 0.5)
            { err = "边线两点距离过近(<0.5mm)，定不出板长 —— 请开对象捕捉(OSNAP)捕捉板的真实端点后重拾。"; return false; }

            // `xa` is the unit edge direction and the cup row runs along it from `p0`, so swapping
            // the two edge points mirrors the row toward the other end.
            var xa = d.GetNormal();
            var toBS = bs - p0;
            // Example: edge (0,0,0)→(600,0,0) and third point (0,50,0) give xa=(1,0,0),
            // toBS=(0,50,0), nHole=(0,0,50), which normalizes to (0,0,1).
            var nHole = xa.CrossProduct(toBS);          // 开孔面法向（边线 × 第3点）
            if (nHole.Length < 1e-9)
            { err = "第 3 点落在边线上，定不出开孔面朝向 —— 请点向板体一侧（不要点在边上）。"; return false; }
            nHole = nHole.GetNormal();
            // Removing the along-edge part of `toBS` leaves the in-plane direction into the board;
            // in the example it is (0,1,0).
            var inBoard = toBS - xa * toBS.DotProduct(xa);  // 板内方向分量
            if (inBoard.Length < 1e-6)
            { err = "第 3 点与边线平行，定不出板件在哪一侧 —— 请点向板体中间。"; return false; }
            inBoard = inBoard.GetNormal();
            // Because `inBoard` is `toBS` minus its edge component, xa × inBoard points the same
            // way as xa × toBS, so this fallback equals +nHole, and its sign flips when the two
            // edge points are swapped.
            var yp = xa.CrossProduct(inBoard);          // 兜底孔轴候选
            var ya = yp.GetNormal();
            // 孔轴：第 4 点在开孔面哪一侧，孔就朝哪一侧钻；分不出时退回兜底轴。
            Vector3d za; bool axisFromPick = false;
            // `xa` and `inBoard` are both perpendicular to `nHole`, so `cupApprox` lies in the
            // hole-face plane through `p0`, and `proj` below is just the height of the fourth
            // point above that plane.
            var cupApprox = p0 + xa * (d.Length * 0.5) + inBoard * edgeDist; // 边线中点向板内偏移距板边
            var toBoreDir = pb - cupApprox;
            var proj = toBoreDir.DotProduct(nHole);
            // Example: fourth point (100,20,-18) gives proj=-18, so za=(0,0,-1). The edge command
            // already rejects a fourth point within 0.5 of this plane, so picks made there never
            // reach the fallback branch.
            if (proj > 1e-6) { za = nHole;  axisFromPick = true; }   // 第 4 点在开孔面法向正侧 → 孔轴顺法向
            else if (proj < -1e-6) { za = -nHole; axisFromPick = true; } // 第 4 点在法向负侧 → 孔轴逆法向
            else { za = ya; axisFromPick = false; }                 // 兜底：第 4 点没给出可用信息
            _HingeLastAxisByPick = axisFromPick;
            // The hinge block holds its screw holes at local +Y (= Z × X), so local X is inBoard × za:
            // the screws sit on the board side of the cup whichever edge point was picked first.
            xAxis = inBoard.CrossProduct(za); yAxis = inBoard; zAxis = za;
            // A null layout means ComputeLayout rejected the panel's spacing, and its text in
            // `lay` becomes the error.
            if (offsets == null) { err = lay ?? "排布参数不成立。"; return false; }
            // The offsets add up: the first is the distance from `p0` and each later one is the
            // gap to the previous cup. For example, [100, 400] puts centers at 100 and 500 along
            // the edge, each moved `edgeDist` into the board.
            var along = offsets[0];
            for (int i = 0; i < offsets.Count; i++)
            {
                if (i > 0) along += offsets[i];
                centers.Add(p0 + xa * along + inBoard * edgeDist);
            }
            // Without a CupDia entry the radius falls back to 17.5.
            var cupR = prm.ContainsKey("CupDia") ? Convert.ToDouble(prm["CupDia"]) / 2.0 : 17.5; // 杯孔半径
            // Example: CupDia 35 and edgeDist 22 leave a 4.5 margin and pass. With edgeDist 15 the
            // margin is -2.5, so it fails and the cup would cut through the board edge.
            if (edgeDist - cupR < 0) { err = string.Format(CultureInfo.InvariantCulture,
                    "杯孔越界：距板边 {0:0.###} < 杯孔半径 {1:0.###} ⇒ 杯孔会切到板侧。请增大「距板边」或减小「杯孔直径」。",
                    edgeDist, cupR); return false; }
            var mid = p0 + xa * (d.Length * 0.5);
            var boreVec = pb - mid;
            var perpBore = boreVec - xa * boreVec.DotProduct(xa);
            var edgeCrossesBore = !axisFromPick;
            // Only the fourth point's offset perpendicular to the edge counts here. More than 1
            // toward the side opposite `inBoard` suggests the third point was picked on the wrong
            // side, e.g. inBoard (0,1,0) with the fourth point at y=-30.
            var sideMismatch = perpBore.Length > 1.0 && perpBore.DotProduct(inBoard) < 0;
            // 两个告警判定留给调用方读取
            BoreAxisAmbiguous = edgeCrossesBore;
            _HingeSideMismatch = sideMismatch;
            return true;
        }

        /// <summary>把当前预览重画到模型空间瞬态。</summary>
        static void HingeRefreshPreview(Database db, Editor ed)
        {
            // Old transients are always dropped first, so a failed recompute leaves an empty
            // preview rather than a stale one.
            HingeClearPreview();
            var dlg = _hingeDlg;
            if (dlg == null || _hingePreview == null) return;
            // EdgePt2 is not tested here, but HingeGeometryOf rejects a missing one, so the
            // refresh ends there in that case.
            if (!dlg.EdgePt1.HasValue || !dlg.BoardSidePt.HasValue || !dlg.BoreDirPt.HasValue) return;
            if (!HingeGeometry(db, dlg, out var xa, out var ya, out var za, out var centers, out var _))
                return;
            using (var tr2 = db.TransactionManager.StartTransaction())
            {
                // The preview builds the block from the same panel parameters as the confirm
                // command, so the preview shows the cups that will be placed.
                var blk = BuildHoleBlock(ed, db, tr2, dlg.Params, HoleKind.HingeCup, out var _, out var _, out var _);
                // The transaction is committed even when no block name comes back, so that path
                // still closes normally.
                if (string.IsNullOrEmpty(blk)) { tr2.Commit(); return; }
                foreach (var c in centers)
                    _hingePreview.Add(HoleAddTransient(HoleMakeAligned(tr2, db, c, blk, za, xa)));
                tr2.Commit();
            }
            // Redraws the screen so the new transients show without waiting for another
            // regeneration.
            if (ed != null) try { ed.UpdateScreen(); } catch { }
        }

        [CommandMethod("LORVITOR_3D_HINGEEDGE", CommandFlags.Modal)]
        public void HingeCmdEdge()
        {
            // Without an open panel the command is a no-op, because the picks and parameters live
            // on the panel.
            if (HingePanelOpen()) HingeCmdEdgeWithPanel();
        }

        // The hinge panel is WPF: whether it is open is asked apart, so its callbacks return quietly where WPF is absent.
        static bool HingePanelOpen() { try { return HingeDlgOpen(); } catch { return false; } }
        /// <summary>
        /// Kept apart from HingePanelOpen so that any failure while checking is caught there and
        /// read as "closed".
        /// </summary>
        static bool HingeDlgOpen() => _hingeDlg != null;

        void HingeCmdEdgeWithPanel()
        {
            var dlg = _hingeDlg;
            if (dlg == null) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // If ExpiryGuard.Allow returns false, the command stops before any system variable is
            // changed.
            if (!ExpiryGuard.Allow()) return;
            var db = doc.Database; var ed = doc.Editor;
            // -1 marks a variable that could not be read; the finally block restores only values
            // that were read successfully.
            int prevOsMode = -1, prev3dOsMode = -1;
            try
            {
                // 拾取阶段强制开启对象捕捉（OSMODE）与 3D 对象捕捉（3DOSMODE），结束后恢复原值。
                try { prevOsMode = Convert.ToInt32(Application.GetSystemVariable("OSMODE")); }
                catch { }
                try { prev3dOsMode = Convert.ToInt32(Application.GetSystemVariable("3DOSMODE")); }
                catch { }
                // 开端点(1)/中点(2)/中心(4)/交点(512)；保留原有的其它 bit
                try { Application.SetSystemVariable("OSMODE", ((prevOsMode < 0 ? 0 : prevOsMode) & ~16384) | 1 | 2 | 4 | 512); }
                catch { }
                // 3DOSMODE 清除总关闭位(1)、置位 2~32，保留原有的其它 bit
                try { Application.SetSystemVariable("3DOSMODE", ((prev3dOsMode < 0 ? 0 : prev3dOsMode) & ~1) | 62); }
                catch { }
                // 先把焦点还给 AutoCAD 制图区，否则点击会被拿去激活面板。
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                var p1 = ed.GetPoint("\n门铰孔 · ① 边线起点（板侧面与开孔面的交线一端；请按 F3 开捕捉点中板的真实端点）: ");
                if (p1.Status != PromptStatus.OK) return;
                // Setting the base point to the first pick draws a rubber-band line from it while
                // the later points are picked.
                var p2 = ed.GetPoint(new PromptPointOptions("\n门铰孔 · ② 边线终点（同一条交线的另一端；两点间距就是板长）: ") { BasePoint = p1.Value, UseBasePoint = true });
                if (p2.Status != PromptStatus.OK) return;
                // This length is reported as the board length. It repeats the 0.5 limit in
                // HingeGeometryOf so the user is told at pick time.
                var boardLenDraft = p1.Value.DistanceTo(p2.Value);
                if (boardLenDraft < 0.5)
                {
                    ed.WriteMessage("\n[PELTAREN_3D_HINGE] ⚠ 边线两点距离过近({0:F1}mm)——请放大视图、开对象捕捉(OSNAP)捕捉板的真实端点后重拾。", boardLenDraft);
                    dlg.SetStatus("⚠ 两点几乎重合，定不出板长", true);
                    return;
                }
                var p3 = ed.GetPoint(new PromptPointOptions("\n门铰孔 · ③ 板件在哪一边（点向板体一侧即可，只用来定开孔面朝向）: ") { BasePoint = p1.Value, UseBasePoint = true });
                if (p3.Status != PromptStatus.OK) return;
                var e2 = p2.Value - p1.Value;
                var toward = p3.Value - p1.Value;
                // e2 × toward points the same way as nHole in HingeGeometryOf, so this check and
                // the later fourth-point check match the geometry's own tests.
                var nCheck = e2.CrossProduct(toward);
                if (nCheck.Length < 1e-9 || toward.Length < 1e-6)
                {
                    ed.WriteMessage("\n[PELTAREN_3D_HINGE] ⚠ 第 3 点落在边线上，定不出开孔面朝向 —— 请点向板体一侧（别点边）。");
                    dlg.SetStatus("⚠ 第 3 点落在边线上，请重拾", true);
                    return;
                }
                var p4 = ed.GetPoint(new PromptPointOptions("\n门铰孔 · ④ 点板的背面（孔往里钻的那一侧；点在该面任意位置都行）: ") { BasePoint = p1.Value, UseBasePoint = true });
                if (p4.Status != PromptStatus.OK) return;
                // 第 4 点点在「开孔面上」⇒ 定不出孔轴，提示并拒绝（第 4 点本来就该点板的背面）。
                // 开孔面法向 = e2 × toward 归一化。
                var nHoleCheck = nCheck.GetNormal();
                const double BackfaceTol = 0.5;            // 0.5mm 容差；浅于它就算「点在开孔面上」
                // The fourth point's height above the hole-face plane through p1 must be at least
                // 0.5. HingeGeometryOf derives the bore axis from the sign of this same height.
                if (Math.Abs((p4.Value - p1.Value).DotProduct(nHoleCheck)) < BackfaceTol)
                {
                    ed.WriteMessage("\n[PELTAREN_3D_HINGE] ⚠ 第 4 点落在「开孔面」上（沿板厚方向的分量为 0），定不出孔轴 —— 请改点「板的背面」（孔往里钻的那一侧）。");
                    dlg.SetStatus("⚠ 第 4 点要点在板背面，请重拾", true);
                    return;
                }
                // The picks are stored on the panel only after all checks pass, so a rejected pick
                // keeps the earlier valid edge.
                dlg.SetEdge(p1.Value, p2.Value, p3.Value, p4.Value);
                dlg.SetStatus(string.Format(CultureInfo.InvariantCulture, "已拾取：板长 {0} mm", HingeCupDialog.Fmt(boardLenDraft)), false);
                // The layout is recomputed here only to build the report; the centers are
                // recomputed again by the preview and on confirm.
                var offsets = dlg.ComputeLayout(out var lay);
                var rep = new StringBuilder();
                rep.AppendFormat(CultureInfo.InvariantCulture,
                    "\n[PELTAREN_3D_HINGE] 边线 {0:F1}mm（板长）｜第1点({1:F1},{2:F1},{3:F1}) → 第2点({4:F1},{5:F1},{6:F1})。",
                    boardLenDraft, p1.Value.X, p1.Value.Y, p1.Value.Z, p2.Value.X, p2.Value.Y, p2.Value.Z);
                if (offsets != null)
                {
                    rep.AppendFormat(CultureInfo.InvariantCulture, "\n排布：{0} 组 · {1}", dlg.GroupCount, dlg.ModeByGap ? "按间距" : "按上下距");
                    if (offsets.Count > 1)
                    {
                        rep.AppendFormat(CultureInfo.InvariantCulture, " · 间距 {0}", HingeCupDialog.Fmt(offsets[1]));
                        if (dlg.ModeByGap && dlg.Centered)
                            rep.AppendFormat(CultureInfo.InvariantCulture, "（居中，首末各 {0}）", HingeCupDialog.Fmt(offsets[0]));
                    }
                    // This call also sets the warning statics read just below, so the warnings
                    // reflect these picks only when the call succeeds.
                    if (HingeGeometry(db, dlg, out var xa0, out var ya0, out var za0, out var cs0, out var _) && cs0.Count > 0)
                    {
                        rep.AppendFormat(CultureInfo.InvariantCulture,
                            "\n杯心：第1组 ({0:F1},{1:F1},{2:F1})，第{3}组 ({4:F1},{5:F1},{6:F1})。",
                            cs0[0].X, cs0[0].Y, cs0[0].Z, cs0.Count, cs0[cs0.Count - 1].X, cs0[cs0.Count - 1].Y, cs0[cs0.Count - 1].Z);
                        rep.Append(_HingeLastAxisByPick
                            ? "\n孔轴：已由第 ④ 点判定（点在哪一侧，孔就朝哪一侧钻）—— 与两点先后、拾取哪条边都无关。"
                            : "\n孔轴：第 ④ 点没给出「板在哪一侧」的信息，用的是兜底算法（可能反向，请核对上面告警）。");
                    }
                }
                else if (!string.IsNullOrEmpty(lay))
                {
                    rep.Append("\n⚠ " + lay);
                }
                // When this call's geometry fails (null layout or cup out of bounds), both flags
                // still hold values from an earlier successful run.
                if (BoreAxisAmbiguous)
                    rep.Append("\n⚠ 第 ④ 点落在了「开孔面」上（沿板厚方向的分量为 0），定不出孔轴。\n"
                             + "   ⇒ 请重拾：第 ④ 点直接点在「板的背面」（孔往里钻的那一侧）任意位置即可。\n"
                             + "   本次孔轴是兜底算法算的，可能随点击先后／拾取哪条边而反向。");
                if (_HingeSideMismatch)
                    rep.Append("\n⚠ 第 ③ 点可能点到了边线的另一侧 —— 第 ④ 点的面内投影指向板体，\n"
                             + "   而第 ③ 点推出的板内方向与之相反 ⇒ 杯心会偏到板外。\n"
                             + "   ⇒ 请重拾第 ③ 点：点向板体中间（不要点到边线的外侧）。");
                rep.Append(" 可在面板调参数（预览实时更新），调好点『确认放孔』落孔。");
                ed.WriteMessage(rep.ToString());
                // A preview failure is swallowed so it cannot skip the variable restore and panel
                // restore in the finally block.
                try { HingeRefreshPreview(db, ed); } catch { }
            }
            catch { }
            finally
            {
                // Values are restored even when the user cancels a pick partway, because every
                // early return passes through this block.
                if (prevOsMode >= 0) { try { Application.SetSystemVariable("OSMODE", prevOsMode); } catch { } }
                if (prev3dOsMode >= 0) { try { Application.SetSystemVariable("3DOSMODE", prev3dOsMode); } catch { } }
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                // Called on every exit path, including cancels and rejected picks.
                RestoreHingePanel();
            }
        }

        [CommandMethod("LORVITOR_3D_HINGEOK", CommandFlags.Modal)]
        public void HingeCmdConfirm()
        {
            if (HingePanelOpen()) HingeCmdConfirmWithPanel();
        }

        void HingeCmdConfirmWithPanel()
        {
            var dlg = _hingeDlg;
            if (dlg == null) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            var db = doc.Database; var ed = doc.Editor;
            try
            {
                // The centers are recomputed from the current panel state, so any parameter change
                // made after the preview is used.
                if (!HingeGeometry(db, dlg, out var xAxis, out var yAxis, out var zAxis, out var centers, out var err))
                { ed.WriteMessage("\n[PELTAREN_3D_HINGE] ⚠ " + (err ?? "参数不成立，未落孔。")); return; }
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The same block-building call as the preview, so each confirmed insert
                    // matches the previewed transient.
                    var blockName = BuildHoleBlock(ed, db, tr, dlg.Params, HoleKind.HingeCup, out var _, out var _, out var _);
                    if (string.IsNullOrEmpty(blockName))
                    { ed.WriteMessage("\n[PELTAREN_3D_HINGE] ⚠ 门铰孔块建不出来，未落孔。"); tr.Commit(); return; }
                    // One insert per center, all with the same bore axis and local +X computed
                    // above.
                    foreach (var center in centers)
                        HoleLibrary.InsertHole(db, tr, blockName, center, zAxis, xAxis);
                    tr.Commit();
                    ed.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                        "\n[PELTAREN_3D_HINGE] ✓ 已放置 {0} 组门铰孔（每组 = 杯孔 Ø{1} 深{2} + 两侧对称 2 个螺丝孔 Ø{3}，共 3 段圆柱）。",
                        centers.Count,
                        HingeCupDialog.Fmt(dlg.Params.ContainsKey("CupDia") ? Convert.ToDouble(dlg.Params["CupDia"]) : 35.0),
                        HingeCupDialog.Fmt(dlg.Params.ContainsKey("CupDepth") ? Convert.ToDouble(dlg.Params["CupDepth"]) : LabelHardMinH),
                        HingeCupDialog.Fmt(dlg.Params.ContainsKey("ScrewDia") ? Convert.ToDouble(dlg.Params["ScrewDia"]) : 5.0)));
                    ed.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                        "\n      板长 {0} · 距板边 {1} · 孔轴({2:F2},{3:F2},{4:F2}) · 局部+X({5:F2},{6:F2},{7:F2})。运行『批量打孔』自动炸开并减孔。",
                        HingeCupDialog.Fmt(dlg.BoardLen), HingeCupDialog.Fmt(dlg.EdgeDist), zAxis.X, zAxis.Y, zAxis.Z, xAxis.X, xAxis.Y, xAxis.Z));
                }
                // Reached only after a successful insert and commit, so on an error the picks and
                // preview stay available for another try.
                dlg.ClearDraft();                  // 放完孔清拾取稿
                HingeClearPreview();               // 放完孔清预览
            }
            catch (System.Exception ex)
            {
                try { ed.WriteMessage("\n[PELTAREN_3D_HINGE] ⚠ 落孔失败：" + ex.Message); }
                catch { }
            }
            finally
            {
                // Runs on success, error and early return alike.
                try { RestoreHingePanel(); }
                catch { }
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); }
                catch { }
            }
        }

        /// <summary>重画预览。</summary>
        [CommandMethod("LORVITOR_3D_HINGEREFRESH")]
        public void HingeCmdRefresh()
        {
            // Unlike the edge and confirm commands, this checks the panel inline and then only
            // redraws.
            if (!HingePanelOpen()) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            try { HingeRefreshPreview(doc.Database, doc.Editor); } catch { }
        }

        // ──────── 自定义孔类型 + 参数 ----------
        // 交互：先输孔直径，再选 通孔/盲孔/沉孔/三合一 → 再逐个输入该孔参数（直接回车取默认值）。
        // 返回构造好的 HoleSpec。
        private HoleSpec BuildCustomHoleSpec(Editor ed, Database db, Transaction tr, out bool minifix)
        {
            minifix = false;
            double dia = 5.0;
            var rd = ed.GetString("\n孔直径(mm) <5>: ");
            // Cancel aborts the whole spec with null. An empty or invalid entry keeps the 5.0
            // default, and so do zero and negative values.
            if (rd.Status == PromptStatus.Cancel) return null;
            double tmpD; if (rd.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(rd.StringResult) &&
                             double.TryParse(rd.StringResult.Trim(), out tmpD) && tmpD > 0) dia = tmpD;

            string kind = "T";
            bool through = true;
            // The blind-hole depth defaults to the chosen diameter.
            double depth = dia;
            double cbDia = 8.0, cbDepth = 2.0, cbIn = 6.0, cbDepth1 = LabelMinH;
            double cbCylDep = 0.0, cbCylDia = 0.0;
            double mfRodD = 8.0, mfRodDep = 33.0, mfLockD = 15.0, mfLockDep = 13.0; double mfBoardH = 15.0;

            var pk = new PromptKeywordOptions("\n孔类型 [通孔(T)/盲孔(B)/沉孔(C)/三合一(M)] <T>: ", "T B C M") { AllowNone = true };
            var rk = ed.GetKeywords(pk);
            // With AllowNone, pressing Enter gives a non-OK status that is not Cancel, so the
            // through-hole default "T" stays.
            if (rk.Status == PromptStatus.Cancel) return null;
            if (rk.Status == PromptStatus.OK) kind = rk.StringResult;

            if (kind == "B")
            {
                // Depth only matters for "B", where `through` is cleared. "T" passes `dia` with
                // through = true.
                var rdp = ed.GetDouble("\n盲孔深度(mm) <" + depth.ToString("F0") + ">: ");
                if (rdp.Status == PromptStatus.Cancel) return null;
                if (rdp.Status == PromptStatus.OK && rdp.Value > 0) depth = rdp.Value;
                through = false;
            }
            else if (kind == "C")
            {
                var r1 = ed.GetDouble("\n沉孔大直径(mm) <8>: ");
                if (r1.Status == PromptStatus.Cancel) return null;
                if (r1.Status == PromptStatus.OK && r1.Value > 0) cbDia = r1.Value;
                var r2 = ed.GetDouble("\n沉孔深度(mm) <2>: ");
                if (r2.Status == PromptStatus.Cancel) return null;
                if (r2.Status == PromptStatus.OK && r2.Value > 0) cbDepth = r2.Value;
                var r3 = ed.GetDouble("\n沉孔内孔直径(mm) <6>: ");
                if (r3.Status == PromptStatus.Cancel) return null;
                if (r3.Status == PromptStatus.OK && r3.Value > 0) cbIn = r3.Value;
                var r4 = ed.GetDouble("\n第一段内孔深度(本板厚, mm) <18>: ");
                if (r4.Status == PromptStatus.Cancel) return null;
                if (r4.Status == PromptStatus.OK && r4.Value > 0) cbDepth1 = r4.Value;
                var r5 = ed.GetDouble("\n第二段同心圆柱深度(mm, 0=不生成) <0>: ");
                if (r5.Status == PromptStatus.Cancel) return null;
                if (r5.Status == PromptStatus.OK && r5.Value > 0) cbCylDep = r5.Value;
                // The second-segment diameter is asked only when a second-segment depth above zero
                // was entered; otherwise it stays 0.
                if (cbCylDep > 0)
                {
                    var r6 = ed.GetDouble("\n第二段孔直径(mm) <" + cbIn.ToString("F0") + ">: ");
                    if (r6.Status == PromptStatus.Cancel) return null;
                    if (r6.Status == PromptStatus.OK && r6.Value > 0) cbCylDia = r6.Value;
                }
            }
            else if (kind == "M")
            {
                // The `minifix` out flag is set as soon as "M" is chosen, even if a later prompt
                // is cancelled and null is returned.
                minifix = true;
                var r1 = ed.GetDouble("\n杆孔直径(mm) <8>: ");
                if (r1.Status == PromptStatus.Cancel) return null; if (r1.Status == PromptStatus.OK && r1.Value > 0) mfRodD = r1.Value;
                var r2 = ed.GetDouble("\n杆孔深度(mm，板边到锁扣中心) <40>: ");
                if (r2.Status == PromptStatus.Cancel) return null; if (r2.Status == PromptStatus.OK && r2.Value > 0) mfRodDep = r2.Value;
                var r3 = ed.GetDouble("\n锁扣孔直径(mm) <15>: ");
                if (r3.Status == PromptStatus.Cancel) return null; if (r3.Status == PromptStatus.OK && r3.Value > 0) mfLockD = r3.Value;
                var thickOpts = new PromptKeywordOptions("\n板厚（决定锁扣孔开口与板面平齐；12/15/18 → 锁深 10/13/14，或直输） <15>: ", "12 15 18") { AllowNone = true };
                var thickRes = ed.GetKeywords(thickOpts);
                if (thickRes.Status == PromptStatus.Cancel) return null;
                if (thickRes.Status == PromptStatus.OK)
                {
                    // Each listed thickness keyword sets the lock depth and the board height
                    // passed to EnsureHoleBlockMf together. Other text parsed as a positive number
                    // changes only the lock depth and keeps the board height at 15.
                    if (thickRes.StringResult == "12") { mfLockDep = 10.0; mfBoardH = LabelHardMinH; }
                    else if (thickRes.StringResult == "15") { mfLockDep = 13.0; mfBoardH = 15.0; }
                    else if (thickRes.StringResult == "18") { mfLockDep = 14.0; mfBoardH = LabelMinH; }
                    else { double d; if (double.TryParse(thickRes.StringResult, out d) && d > 0) mfLockDep = d; }
                }
                else { double d8; if (thickRes.Status == PromptStatus.None && !string.IsNullOrEmpty(thickRes.StringResult) && double.TryParse(thickRes.StringResult, out d8) && d8 > 0) mfLockDep = d8; }
            }

            // Each kind builds its block from only its own parameters: "C" uses the counterbore
            // values, "M" the minifix values, and both "B" and "T" use the plain block with
            // diameter, through flag and depth.
            var blockName = kind == "C"
                ? HoleLibrary.EnsureHoleBlockCb(db, tr, cbDia, cbDepth, cbIn, cbDepth1, cbCylDep, cbCylDia)
                : kind == "M"
                    ? HoleLibrary.EnsureHoleBlockMf(db, tr, mfRodD, mfRodDep, mfLockD, mfLockDep, mfBoardH, 8.0, 10.0)
                    : HoleLibrary.EnsureHoleBlock(db, tr, dia, through, depth);
            return new HoleSpec
            {
                BlockName = blockName,
                Kind = kind == "M" ? HoleKind.Minifix : kind == "C" ? HoleKind.Counterbore : kind == "B" ? HoleKind.Blind : HoleKind.Through,
                Label = "自定义",
            };
        }

        /// <summary>实体体积；取不到时返回 double.MaxValue。</summary>
        static double GetVolume(Solid3d solid)
        {
            // A failed read returns double.MaxValue, which sorts above any real volume instead of
            // throwing.
            try { return solid.MassProperties.Volume; }
            catch { return double.MaxValue; }
        }

        /// <summary>两个轴对齐包围盒是否相交（含贴边）。</summary>
        static bool AabbIntersect(Extents3d box1, Extents3d box2)
        {
            // The comparisons are inclusive, so boxes that only touch count as intersecting, e.g.
            // box1 max X 10 and box2 min X 10.
            return box1.MinPoint.X <= box2.MaxPoint.X && box1.MaxPoint.X >= box2.MinPoint.X
                && box1.MinPoint.Y <= box2.MaxPoint.Y && box1.MaxPoint.Y >= box2.MinPoint.Y
                && box1.MinPoint.Z <= box2.MaxPoint.Z && box1.MaxPoint.Z >= box2.MinPoint.Z;
        }

        [CommandMethod("PELTAREN_EMBED", CommandFlags.Modal)]
        public void EmbedBoardCmd()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            // Only the command entry checks the document and ExpiryGuard; EmbedBoardCore itself
            // performs neither check.
            EmbedBoardCore(doc);
        }

        /// <summary>内嵌板的主体（授权检查之后）。</summary>
        public void EmbedBoardCore(Document doc)
        {
            var db = doc.Database; var ed = doc.Editor;
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            // The finally clears the embed arrow even when RunEmbed throws, and the exception
            // still propagates because there is no catch.
            try { RunEmbed(doc, db, ed); }
            finally { ClearEmbedArrow(); }
        }
    }
}
