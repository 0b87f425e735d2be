/*
 * Builds one new board inside a rectangular space enclosed by four selected solids. Each selected
 * solid is measured by its bounding box and assigned a thickness axis. TryFindCavity then needs
 * two facing pairs on two perpendicular axes and none on the third; that empty axis is the
 * direction along which the new board is placed. A transient arrow shows which side the board goes
 * on. Clicking or the dialog's flip request reverses it, Enter opens the parameter dialog, and a
 * confirmed result is saved to preferences and passed to WriteEmbed. The arrow lines live in the
 * shared _embedArrow list, which must be cleared before each redraw and on every exit.
 */
using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using ACApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using DBColor = Autodesk.AutoCAD.Colors.Color;
using ASDoc = Autodesk.AutoCAD.ApplicationServices.Document;
#nullable enable

namespace Peltaren
{
    public partial class Commands3D
    {
        #region A3  内嵌板：「已知两排板，在窄空里放一块板」

        /// <summary>内嵌板核心流程（选板 → 认矩形内空 → 闭环箭头方向 → 参数对话框 → 在筒里生成新板）。</summary>
        private static void RunEmbed(ASDoc doc, Database db, Editor ed)
        {
            ed.WriteMessage("\n【内嵌板】框选**围成那个空间的四块板**——\n   抽底板：左右两块 + 前后两块（**不要**选底板位那一面，那一面由程序造）\n   背  板：左右两块 + 上下两块（**不要**选背板位那一面）");

            // The DXF filter keeps the selection to 3DSOLID entities, and the Solid3d type check
            // below still guards each object.
            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") });
            var pso = new PromptSelectionOptions { MessageForAdding = "\n【内嵌板】框选四块板: " };
            var sel = ed.GetSelection(pso, filter);
            if (sel.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\n【内嵌板】已取消，图上没有任何改动。");
                return;
            }

            var notes = new List<string>();
            var boards = new List<EmbedBoard>();
            int skipped = 0, noExt = 0, thinIndet = 0, dup = 0;
            // seen removes ids that appear more than once in the selection result; each repeat is
            // counted in dup.
            var seen = new HashSet<ObjectId>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in sel.Value.GetObjectIds())
                {
                    if (!seen.Add(id)) { dup++; continue; }
                    Entity? en;
                    // An object that cannot be opened is skipped without being counted in any of
                    // the tallies.
                    try { en = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                    if (en == null) continue;
                    if (!(en is Solid3d)) { skipped++; continue; }
                    var ext = SafeExtents(en);
                    if (!ext.HasValue) { noExt++; continue; }
                    var e = ext.Value;
                    // lo and hi hold min/max per axis (index 0=X, 1=Y, 2=Z), and every later
                    // comparison indexes these arrays by axis number.
                    double[] lo = Lo3(e), hi = Hi3(e);
                    double dx = hi[0] - lo[0], dy = hi[1] - lo[1], dz = hi[2] - lo[2];
                    // ThinAxis gives the index th of the thickness axis; when it fails (per the
                    // message, the three sizes are too close), the board is left out of the cavity
                    // test but still reported in notes.
                    if (!ThinAxis(new[] { dx, dy, dz }, out int th, out double thick))
                    {
                        thinIndet++;
                        notes.Add($"「{DescribePanel(en)}」三向尺寸太接近（{Mm(dx)}×{Mm(dy)}×{Mm(dz)}），分不清哪一轴是板厚 → 不参与围蔽判定。");
                        continue;
                    }
                    var b = new EmbedBoard
                    {
                        Id = id,
                        Name = DescribePanel(en),
                        Lo = lo,
                        Hi = hi,
                        ThinAxis = th,
                        Thick = thick,
                        LayerId = en.LayerId,
                    };
                    // Center is what SplitPair uses to decide which board of a pair is on the
                    // negative side.
                    b.Center = new[] { (lo[0] + hi[0]) / 2, (lo[1] + hi[1]) / 2, (lo[2] + hi[2]) / 2 };
                    boards.Add(b);
                }
                // The transaction is only read from; committing changes nothing in the drawing.
                tr.Commit();
            }

            if (skipped > 0) ed.WriteMessage($"\n   · 已跳过 {skipped} 个非 3DSOLID 对象（块/线条不参与，孔请走「批量差集」）。");
            if (noExt > 0) ed.WriteMessage($"\n   · 有 {noExt} 块量不出包围盒，已跳过。");
            if (thinIndet > 0) ed.WriteMessage($"\n   · 有 {thinIndet} 块分不清板厚方向，已跳过。");
            if (dup > 0) ed.WriteMessage($"\n   · 有 {dup} 个重复对象，已去重。");
            // notes are still dumped here, so boards rejected for an unclear thickness axis are
            // explained even when nothing usable remains.
            if (boards.Count == 0)
            {
                ed.WriteMessage("\n【内嵌板】框选里没有可用的板件（3DSOLID）。图上没有任何改动。");
                DumpNotes(ed, notes);
                return;
            }

            if (!TryFindCavity(boards, notes, out EmbedCavity? cav, out string why))
            {
                ed.WriteMessage("\n【内嵌板】认不出围蔽空间 —— 图上没有任何改动。");
                ed.WriteMessage("\n   原因：" + why);
                DumpNotes(ed, notes);
                return;
            }

            ed.WriteMessage("\n【内嵌板】认出 1 个围蔽空间：");
            ed.WriteMessage($"\n   四块板：{cav!.ANeg.Name}（{AxName(cav.WallA)}−侧）、{cav.APos.Name}（{AxName(cav.WallA)}+侧）、{cav.BNeg.Name}（{AxName(cav.WallB)}−侧）、{cav.BPos.Name}（{AxName(cav.WallB)}+侧）");
            ed.WriteMessage($"\n   内空：{Mm(cav.CavA)} × {Mm(cav.CavB)}（两块沿 {AxName(cav.DirAxis)} 方向的板也把它们围住了，可用深度 {Mm(cav.TubeDepth)}）");
            ed.WriteMessage($"\n   板厚方向 = {AxName(cav.DirAxis)}（选中的四块板里没有一块的板厚在这轴上，这一轴就是留给新板的方向）");
            DumpNotes(ed, notes);

            // 加载上次用的参数（闭环里用户调过什么，下次打开还在）
            var pref = Peltaren.Services.PreferencesService.Current;
            // sign is +1 or −1 along DirAxis; both the click loop and the dialog flip only negate
            // it.
            double sign = 1;
            // Arrow length is 45% of the usable depth but never below LabelMaxH, e.g. depth 500 →
            // 225 unless LabelMaxH is larger.
            double arrowLen = Math.Max(LabelMaxH, cav.TubeDepth * 0.45);
            EmbedPanelData pd;
            EmbedParam res;
            try
            {
                // 闭环：直接回车 → 进参数对话框；点一下 → 箭头反向并重画
                while (true)
                {
                    // Each pass redraws the arrow, waits for click/Enter, then shows the dialog; a
                    // dialog flip (0) negates sign and restarts this loop.
                    DrawEmbedArrow(cav, sign, arrowLen);
                    if (!RunArrowLoop(ed, cav, ref sign, arrowLen))
                    {
                        ed.WriteMessage("\n【内嵌板】方向这步按了 Esc —— 已取消，图上没有任何改动。");
                        return;
                    }
                    // The arrow is removed before the modal dialog opens, so it is not left on
                    // screen behind the window.
                    ClearEmbedArrow();
                    pd = BuildPanelData(cav, sign,pref);
                    int asked = AskEmbedParams(pd, out res);
                    if (asked == 0)
                    {
                        sign = -sign;
                        ed.WriteMessage($"\n   ⇒ 方向已翻转：{DirText(cav.DirAxis, sign)}（箭头已重画）");
                        continue; // 从 DrawEmbedArrow 再来
                    }
                    if (asked < 0)
                    {
                        ed.WriteMessage("\n【内嵌板】已取消，图上没有任何改动。");
                        return;
                    }
                    break;
                }
            }
            finally
            {
                // The finally block removes the transients on every path out of the loop,
                // including the early returns and exceptions.
                ClearEmbedArrow();
            }

            // 记住这次的参数（下次打开闭环时还在）
            try
            {
                // With no preferences object nothing is remembered. Thickness and offset are
                // stored per kind: Kind 0 writes the drawer fields, any other kind writes the
                // back-panel fields.
                if (pref != null)
                {
                    pref.EmbedKind = res.Kind;
                    if (res.Kind == 0) pref.EmbedThickDrawer = res.Thickness; else pref.EmbedThickBack = res.Thickness;
                    pref.EmbedInsert = res.Insert;
                    if (res.Kind == 0) pref.EmbedOffsetDrawer = res.Offset; else pref.EmbedOffsetBack = res.Offset;
                    pref.SlotWidthMargin = res.Wm;
                    pref.SlotDepthMargin = res.Dm;
                    Peltaren.Services.PreferencesService.Save();
                }
            }
            catch { }

            // Only the confirmed direction sign and dialog result reach WriteEmbed; every cancel
            // path above has already returned.
            WriteEmbed(doc, db, ed, cav, sign, res);
        }
        /// <summary>
        /// 按「板厚方向」把板分三组，认出目标矩形内空及其两根壁轴 + 板厚方向。条件很死：
        /// ① 正好 4 块板；② 按板厚方向分组后 = 两个「正负板对」——板厚同轴、两块之间有空隙（大于 1mm）；
        /// ③ 两个板对的板厚方向互相垂直；④ 四块板在板厚方向上的公共重叠长度大于 1mm，且每块板都盖住整个内空。
        /// 任何一条不满足 → 给出原因，不乱猜。
        /// </summary>
        private static bool TryFindCavity(List<EmbedBoard> boards, List<string> notes, out EmbedCavity? cav, out string why)
        {
            // Both outputs are set first, so every false return leaves cav null with a reason in
            // why.
            cav = null;
            why = "";
            var byAxis = new List<EmbedBoard>[3];
            for (int i = 0; i < 3; i++) byAxis[i] = new List<EmbedBoard>();
            // ThinAxis (0..2) is used directly as the bucket index.
            foreach (var b in boards) byAxis[b.ThinAxis].Add(b);
            string counts = $"X {byAxis[0].Count} 块 / Y {byAxis[1].Count} 块 / Z {byAxis[2].Count} 块";
            // The count check runs before the axis pattern, and the per-axis counts go into the
            // message so the user can see what was picked.
            if (boards.Count != 4)
            {
                why = $"选中的是 {boards.Count} 块板（按板厚方向分组 = {counts}）。这个功能要的**正好四块**：两对互相垂直的板（如左右两块 + 前后两块），第三个方向一块都不选。";
                return false;
            }
            // 正好一根轴空、另两根各两块，构成「两个正负板对」
            int dirAxis = -1;
            // Each axis is tried as the empty one. With X 2 / Y 2 / Z 0 the loop stops at z=2, so
            // the board goes along Z.
            for (int z = 0; z < 3; z++)
            {
                int a = (z + 1) % 3, c = (z + 2) % 3;
                if (byAxis[z].Count == 0 && byAxis[a].Count == 2 && byAxis[c].Count == 2) { dirAxis = z; break; }
            }
            if (dirAxis < 0)
            {
                why = $"按板厚方向分组 = {counts} —— 分不出「板该放在哪个方向」。要的是：两根轴上各有**正好两块**板，第三根轴上**一块都没有**。（你把目标位置那一侧的板也选进来了？那一面要留给程序造。）";
                return false;
            }
            // The wall axes are the two cyclic successors of dirAxis, e.g. dirAxis 2 → wallA 0
            // (X), wallB 1 (Y).
            int wallA = (dirAxis + 1) % 3, wallB = (dirAxis + 2) % 3;
            if (!SplitPair(byAxis[wallA], wallA, out var aNeg, out var aPos, out var whyA)) { why = whyA; return false; }
            if (!SplitPair(byAxis[wallB], wallB, out var bNeg, out var bPos, out var whyB)) { why = whyB; return false; }

            // 内空 = 两个板对在两根壁轴方向上**交集**的那块矩形；沿 dirAxis 取四块板的公共重叠
            double[] cavLo = new double[3], cavHi = new double[3];
            // Along each wall axis the cavity runs from the negative board's inner face to the
            // positive board's inner face, e.g. aNeg.Hi=18, aPos.Lo=582 → 18..582, width 564.
            cavLo[wallA] = aNeg.Hi[wallA]; cavHi[wallA] = aPos.Lo[wallA];
            cavLo[wallB] = bNeg.Hi[wallB]; cavHi[wallB] = bPos.Lo[wallB];
            var four = new[] { aNeg, aPos, bNeg, bPos };
            // Along dirAxis the cavity is the overlap of all four spans, e.g. spans 0..500,
            // 10..500, 0..480, 0..490 → 10..480, depth 470.
            cavLo[dirAxis] = four.Max(x => x.Lo[dirAxis]); cavHi[dirAxis] = four.Min(x => x.Hi[dirAxis]);
            // An overlap of 1 mm or less, including a negative one, is treated as no enclosed
            // tube.
            if (cavHi[dirAxis] - cavLo[dirAxis] <= 1.0)
            {
                why = $"四块板在 {AxName(dirAxis)} 方向上**没有公共重叠**（交集长 {Mm(cavHi[dirAxis] - cavLo[dirAxis])}mm）—— 它们没有围成一个能放板的筒。";
                return false;
            }
            // 四块板必须包住整块内空（壁板把内空壁截成矩形）
            foreach (var pair in new[] { (aNeg, wallB), (aPos, wallB), (bNeg, wallA), (bPos, wallA) })
            {
                var b = pair.Item1;
                var axis = pair.Item2;
                if (b.Lo[axis] > cavLo[axis] + 0.01 || b.Hi[axis] < cavHi[axis] - 0.01)
                {
                    why = $"「{b.Name}」在 {AxName(axis)} 方向上没有盖住整个内空（这块板的范围 {Mm(b.Lo[axis])}~{Mm(b.Hi[axis])}，内空要 {Mm(cavLo[axis])}~{Mm(cavHi[axis])}）—— 四块板没围成矩形。";
                    return false;
                }
            }

            cav = new EmbedCavity
            {
                DirAxis = dirAxis, WallA = wallA, WallB = wallB,
                CavityLo = cavLo, CavityHi = cavHi,
                ANeg = aNeg, APos = aPos, BNeg = bNeg, BPos = bPos,
            };
            // 四块壁板里最薄的那一块太薄就提示
            double minThick = four.Min(x => x.Thick);
            // A thin wall only adds a note and does not reject the cavity.
            if (minThick < 3.0) notes.Add($"四周板里最薄的一块只有 {Mm(minThick)}mm —— 槽深上限会很小。");
            return true;
        }

        /// <summary>把两块「板厚方向相同」的板按坐标分成负侧/正侧两块；中间必须有空隙（确认是一对壁板）。</summary>
        private static bool SplitPair(List<EmbedBoard> pair, int axis, out EmbedBoard neg, out EmbedBoard pos, out string why)
        {
            // The caller only passes lists that hold exactly two boards, so both indexes exist.
            neg = pair[0];
            pos = pair[1];
            why = "";
            // Boards are ordered by center along the axis; equal centers keep the list order.
            if (neg.Center[axis] > pos.Center[axis])
            {
                var t = neg; neg = pos; pos = t;
            }
            // The gap is measured between inner faces, e.g. neg.Hi=18, pos.Lo=582 → 564. Touching
            // or overlapping boards give ≤ 1 and are rejected.
            double gap = pos.Lo[axis] - neg.Hi[axis];
            if (gap <= 1.0)
            {
                why = $"板厚方向相同的这两块板「{neg.Name}」与「{pos.Name}」之间**没有空隙**（{Mm(neg.Hi[axis])} → {Mm(pos.Lo[axis])}，差 {Mm(gap)}mm）。它们不是一对壁板。";
                return false;
            }
            return true;
        }

        /// <summary>画一根箭头线段并加到当前 transient（会被登记进 _embedArrow）。</summary>
        private static void AddArrowLine(Point3d a, Point3d b)
        {
            Line ln;
            // A segment that cannot be created is dropped, and the arrow is drawn without it.
            try { ln = new Line(a, b); } catch { return; }
            try { ln.Color = DBColor.FromRgb(255, 190, 0); } catch { }
            // The line is registered before AddTransient, so ClearEmbedArrow still erases and
            // disposes it even if adding the transient throws.
            _embedArrow.Add(ln);
            try
            {
                TransientManager.CurrentTransientManager.AddTransient(ln,
                    TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
            }
            catch { }
        }

        /// <summary>清掉当前所有箭头 transient（重画前 / 退出前都要清，不留残影）。</summary>
        private static void ClearEmbedArrow()
        {
            // The early return makes repeat calls cheap. This runs after the click loop, in the
            // finally block and before each redraw.
            if (_embedArrow.Count == 0) return;
            var tm = TransientManager.CurrentTransientManager;
            foreach (var d in _embedArrow)
            {
                // Erase and dispose are guarded separately, so one failing line does not keep the
                // rest from being removed.
                try { tm.EraseTransient(d, new IntegerCollection()); } catch { }
                try { d.Dispose(); } catch { }
            }
            _embedArrow.Clear();
        }

        /// <summary>在内空中心画一支「沿板厚方向」的箭头（由几根线段拼成）。</summary>
        private static void DrawEmbedArrow(EmbedCavity cav, double sign, double len)
        {
            // Clearing first means a flip replaces the old arrow instead of drawing a second one.
            ClearEmbedArrow();
            int dir = cav.DirAxis;
            double[] cp = new double[3];
            // The arrow starts at the center of the cavity box, halfway along every axis.
            for (int k = 0; k < 3; k++) cp[k] = (cav.CavityLo[k] + cav.CavityHi[k]) / 2.0;
            var p0 = new Point3d(cp[0], cp[1], cp[2]);
            var dirV = UnitAxis(dir) * sign;
            var tip = p0 + dirV * len;
            // The barb length is 26% of the shaft, clamped to 6..28, e.g. len 225 → 58.5 → 28, and
            // len 20 → 5.2 → 6.
            double barb = Math.Min(len * 0.26, 28.0);
            if (barb < 6.0) barb = 6.0;

            AddArrowLine(p0, tip); // 主轴
            // The loop covers both axes perpendicular to dir and draws two barbs plus a start
            // crossbar in each plane, so the arrow has seven lines.
            for (int j = 0; j < 2; j++)
            {
                var u = UnitAxis((dir + 1 + j) % 3);
                var back = tip - dirV * barb;
                AddArrowLine(back + u * (barb * 0.6), tip);
                AddArrowLine(back - u * (barb * 0.6), tip);
                AddArrowLine(p0 + u * (barb * 0.45), p0 - u * (barb * 0.45)); // 起点小横杠
            }
        }

        /// <summary>参数对话框：1 = 确定（res 为所填参数），0 = 要求翻转方向，-1 = 取消。窗口只在这里，主流程不碰 WPF。</summary>
        private static int AskEmbedParams(EmbedPanelData pd, out EmbedParam res)
        {
            // res stays null unless 1 is returned; callers must not read it on 0 or −1.
            res = null!;
            var dialog = new EmbedPanelDialog(pd);
            var okFlag = ACApp.ShowModalWindow(dialog);
            // A flip request is checked before the OK result, so it wins however the window was
            // closed.
            if (dialog.FlipRequested) return 0;
            if (okFlag != true || !dialog.Confirmed) return -1;
            res = dialog.Result!;
            return 1;
        }

        /// <summary>
        /// 闭环箭头方向（点一下就让箭头翻向反方向，直接回车就定下当前方向），为的是**方向不正确就有机会改**。
        /// 返回 true＝确认方向并继续后续步骤；false＝用户按了 Esc，整个命令作废（绝不落板）。
        /// </summary>
        private static bool RunArrowLoop(Editor ed, EmbedCavity cav, ref double sign, double len)
        {
            while (true)
            {
                var opts = new PromptPointOptions(
                    "\n【内嵌板】箭头指向 = 板放在那一侧。当前方向 " + DirText(cav.DirAxis, sign) +
                    "\n   点一下图上任意处 → 箭头**反向**；直接**回车** → 方向就这样，去设参数: ");
                opts.AllowNone = true; // 允许按回车（直接确认）
                var r = ed.GetPoint(opts);
                if (r.Status == PromptStatus.None)
                {
                    return true; // 直接回车 → 方向就这样，继续后续步骤
                }
                if (r.Status != PromptStatus.OK)
                {
                    return false; // Esc / 其它 → 取消整个命令
                }
                // sign is changed through ref, so the caller's later BuildPanelData and any dialog
                // flip start from the flipped value.
                sign = -sign; // 点了一下 → 翻转当前方向并重画，然后继续闭环
                DrawEmbedArrow(cav, sign, len);
                ed.WriteMessage("\n   ⇒ 箭头已翻转：方向 " + DirText(cav.DirAxis, sign) + "（再点一下能翻回来）");
            }
        }

    

        private static EmbedPanelData BuildPanelData(EmbedCavity cav, double sign, Peltaren.Services.PreferencesService.Preferences pref)
        {
            // Any stored kind other than 1 falls back to 0.
            int kind = (pref != null && pref.EmbedKind == 1) ? 1 : 0; // 板类型：default 0=抽屉

            // The literal defaults apply only when there is no preferences object; otherwise the
            // stored values are used unchanged.
            double thDrawer = pref != null ? pref.EmbedThickDrawer : 18.0;
            double thBack = pref != null ? pref.EmbedThickBack : 9.0;
            double ins = pref != null ? pref.EmbedInsert : 8.0;
            double ofsD = pref != null ? pref.EmbedOffsetDrawer : 10.0;
            double ofsB = pref != null ? pref.EmbedOffsetBack : 12.0;
            double wm = pref != null ? pref.SlotWidthMargin : 0.5;
            double dm = pref != null ? pref.SlotDepthMargin : 0.25;

            // The thinnest of the four walls is passed to the dialog as WallThin, the same minimum
            // TryFindCavity checks against 3 mm.
            double minThick = Math.Min(Math.Min(cav.ANeg.Thick, cav.APos.Thick), Math.Min(cav.BNeg.Thick, cav.BPos.Thick));
            var pd = new EmbedPanelData
            {
                SpaceText = $"内空 {Mm(cav.CavA)} × {Mm(cav.CavB)}（{AxName(cav.WallA)} × {AxName(cav.WallB)}），可用深度 {Mm(cav.TubeDepth)}",
                DirectionText = $"方向 {DirText(cav.DirAxis, sign)}（箭头所指 = 板放在这一侧）",
                BoardsText = $"{cav.ANeg.Name}、{cav.APos.Name}、{cav.BNeg.Name}、{cav.BPos.Name}",
                CavityA = cav.CavA,
                CavityB = cav.CavB,
                TubeDepth = cav.TubeDepth,
                WallThin = minThick,
                Kind = kind,
                ThickDrawer = thDrawer,
                ThickBack = thBack,
                Insert = ins,
                OffsetDrawer = ofsD,
                OffsetBack = ofsB,
                Wm = wm,
                Dm = dm,
                Through = false,
            };
            return pd;
        }








    }

    #endregion
}
