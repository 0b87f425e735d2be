/*
 * Cuts one insertion slot into each of the four wall boards around a cavity and then adds one full
 * rectangular panel that sits in those slots. The panel's depth position is measured from the end
 * of whichever wall is innermost toward the opening. If that depth does not fit, the method stops
 * before anything is opened for write. All four cuts, their slot manifests and the new panel are
 * committed in a single transaction, so one undo reverses them all. Per-slot outcomes are gathered
 * into counters and lists while the transaction runs, and the report is printed after it closes.
 * The output helpers at the end format axes, directions and millimetre values for those messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;

#pragma warning disable CA1416

namespace Peltaren;

/// <summary>
/// 「内嵌板」：在四块壁板上各开一条插入槽，再生成一块完整矩形的板放进四块壁板围成的筒里。
/// 距端从四块壁板里**最靠内**的那块的末端往里量。
/// </summary>
public partial class Commands3D
{
    #region 挖槽主体

    /// <summary>
    /// 按内空与参数给四块壁板挖槽并生成板；整条命令在一个事务里提交。
    /// </summary>
    private static void WriteEmbed(Document doc, Database db, Editor ed, EmbedCavity cav, double sign, EmbedParam prm)
    {
        // These three axes are used as array indices into the 0..2 coordinate arrays below. The
        // slot-length axes assume WallA and WallB are the two axes across the cavity and DirAxis
        // is the depth axis.
        int ax = cav.DirAxis;
        int a = cav.WallA;
        int c = cav.WallB;
        double thick = prm.Thickness;
        double insert = prm.Insert;
        double offset = prm.Offset;
        double widthMargin = prm.Wm;
        double depthMargin = prm.Dm;

        // 板在两条壁轴上的范围：内空四周各伸进一个插入量
        var lo = new double[3];
        var hi = new double[3];
        // The panel overlaps each cavity side by the insert amount, so it reaches into every
        // wall's slot. For example, cavity 0..400 with insert 8 gives a panel from -8 to 408.
        lo[a] = cav.CavityLo[a] - insert;
        hi[a] = cav.CavityHi[a] + insert;
        lo[c] = cav.CavityLo[c] - insert;
        hi[c] = cav.CavityHi[c] + insert;

        // 沿方向轴「朝开口为正」量的末端 / 始端
        Func<EmbedBoard, double> endOf = b => sign > 0 ? b.Hi[ax] : -b.Lo[ax];
        Func<EmbedBoard, double> startOf = b => sign > 0 ? b.Lo[ax] : -b.Hi[ax];
        Func<double, double> toWorld = v => sign > 0 ? v : -v;

        var boards = new[] { cav.ANeg, cav.APos, cav.BNeg, cav.BPos };
        // innerEnd is the smallest end among the four boards, and outerStart is the largest start.
        // Together they bound the depth band that every board covers. For example, ends
        // 500/500/498/500 and starts 0/0/0/2 give a band from 2 to 498, so span is 496.
        double innerEnd = boards.Min(endOf);
        double outerStart = boards.Max(startOf);
        double span = innerEnd - outerStart;
        double outerFace = innerEnd - offset;
        double innerFace = outerFace - thick;
        // The panel's far face must stay inside the shared band, with 0.01 of tolerance.
        // Continuing the example with offset 10 and thick 9, outerFace is 488 and innerFace is
        // 479, which is greater than 2, so the cut goes ahead. When the check fails, the method
        // returns before the document is locked.
        if (innerFace < outerStart - 0.01)
        {
            ed.WriteMessage("\n【内嵌板】距端 " + Mm(offset) + " 加板厚 " + Mm(thick) + " 之后超出了四周板的范围。" +
                "\n   四块板**都盖得住**的那段只有 " + Mm(span) + " 深 ⇒ 距端最多 " + Mm(Math.Max(0, span - thick)) + "。图上没有任何改动。");
            return;
        }
        // This converts back from the flipped measure to world coordinates. With sign < 0, faces
        // at 490 and 481 become -490 and -481, and Min/Max then give lo = -490 and hi = -481.
        double w1 = toWorld(outerFace);
        double w2 = toWorld(innerFace);
        lo[ax] = Math.Min(w1, w2);
        hi[ax] = Math.Max(w1, w2);

        // Wall ends that differ by more than 0.5 only produce a warning, because the panel was
        // already placed from the innermost end.
        double endSpread = boards.Max(endOf) - boards.Min(endOf);
        if (endSpread > 0.5)
        {
            var innermost = boards.OrderBy(endOf).First();
            ed.WriteMessage("\n   ⚠ 四块板在 " + AxName(ax) + " 方向上的末端**不齐平**（相差 " + Mm(endSpread) + "mm）。" +
                "距端从**最靠内**的那块「" + innermost.Name + "」的末端往里量 —— 这样板一定落在四块板围成的筒里，四条槽都开得出来。" +
                "比它长的板会多出一截，板不会顶到它们的末端。");
        }

        // Walls on axis A run along axis B, so their slots are long along c. Walls on axis B get
        // their slot length along a.
        var targets = new List<EmbedSlotTarget>
        {
            new EmbedSlotTarget { Board = cav.ANeg, IsNeg = true,  LenAxis = c },
            new EmbedSlotTarget { Board = cav.APos, IsNeg = false, LenAxis = c },
            new EmbedSlotTarget { Board = cav.BNeg, IsNeg = true,  LenAxis = a },
            new EmbedSlotTarget { Board = cav.BPos, IsNeg = false, LenAxis = a },
        };
        Services.ShopDrawing.EnsureSlotsRegApp(db);

        // These counters are filled inside the transaction and read only by the report after it.
        int ok = 0, failed = 0, recorded = 0, duplicates = 0, manifestFailed = 0, clampedEnds = 0, widthClamped = 0;
        string manifestError = "";
        var failures = new List<string>();
        var slotLens = new List<EmbedSlotLen>();
        var uncovered = new List<string>();
        bool panelMade = false;

        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

            foreach (var target in targets)
            {
                var board = target.Board;
                int tAx = board.ThinAxis;
                // The board's thin axis, the depth axis and the slot-length axis must all differ;
                // otherwise the slot box would have no distinct width, depth and length. Such a
                // board is skipped and counted as failed.
                if (tAx == ax || tAx == target.LenAxis)
                {
                    failed++;
                    failures.Add("「" + board.Name + "」三根轴撞在一起（板厚轴/方向轴/槽长轴不互异）");
                    continue;
                }

                // 槽开在朝内的那一面上
                double face = target.IsNeg ? board.Hi[tAx] : board.Lo[tAx];
                // At least 0.2 of material is kept behind the slot. For example, insert 8 plus
                // margin 0.5 gives a depth of 8.5 on an 18 board, but only 5.8 on a 6 board.
                double depth = Math.Min(insert + depthMargin, board.Thick - 0.2);
                if (depth <= 1e-6)
                {
                    failed++;
                    failures.Add("「" + board.Name + "」只有 " + Mm(board.Thick) + " 厚，扣掉 0.2 之后槽深算成 0");
                    continue;
                }

                var sLo = new double[3];
                var sHi = new double[3];
                // The depth runs from the inward face into the board, and it is then clamped to
                // the board's own thickness range.
                if (target.IsNeg) { sHi[tAx] = face; sLo[tAx] = face - depth; }
                else { sLo[tAx] = face; sHi[tAx] = face + depth; }
                if (sLo[tAx] < board.Lo[tAx]) sLo[tAx] = board.Lo[tAx];
                if (sHi[tAx] > board.Hi[tAx]) sHi[tAx] = board.Hi[tAx];

                // 槽宽 = 板厚 + 余量（两侧各一半）
                sLo[ax] = lo[ax] - widthMargin / 2;
                sHi[ax] = hi[ax] + widthMargin / 2;
                double fullWidth = sHi[ax] - sLo[ax];
                if (sLo[ax] < board.Lo[ax]) sLo[ax] = board.Lo[ax];
                if (sHi[ax] > board.Hi[ax]) sHi[ax] = board.Hi[ax];
                // The clamp is only counted when more than the margin (plus 0.01) is cut off. For
                // example, if the board starts at 480, 1.2 is lost from 9.4, which is more than
                // 0.41, so it is counted.
                if (fullWidth - (sHi[ax] - sLo[ax]) > widthMargin + 0.01) widthClamped++;

                // 槽长：通槽顶到壁板板边；否则按板的范围，再夹到壁板自己的板边
                int la = target.LenAxis;
                double clampLo = 0, clampHi = 0;
                // A through slot ignores the panel and runs the full length of the board.
                if (prm.Through)
                {
                    sLo[la] = board.Lo[la];
                    sHi[la] = board.Hi[la];
                }
                else
                {
                    sLo[la] = lo[la];
                    sHi[la] = hi[la];
                    // The amount clamped off each end is kept for the per-slot report. A clamped
                    // end is counted as a normal lap-joint end.
                    if (sLo[la] < board.Lo[la])
                    {
                        clampLo = board.Lo[la] - sLo[la];
                        sLo[la] = board.Lo[la];
                        clampedEnds++;
                    }
                    if (sHi[la] > board.Hi[la])
                    {
                        clampHi = sHi[la] - board.Hi[la];
                        sHi[la] = board.Hi[la];
                        clampedEnds++;
                    }
                    // The panel reaches only insert past the cavity. If more than insert + 0.5 is
                    // clamped off, the board ends inside the cavity, so that panel corner has no
                    // wall over it.
                    if (clampLo > insert + 0.5)
                        uncovered.Add("「" + board.Name + "」低端夹掉 " + Mm(clampLo) + "（超过插入量 " + Mm(insert) + "） ⇒ 这块壁板比内空还短，那个角可能罩不住板");
                    if (clampHi > insert + 0.5)
                        uncovered.Add("「" + board.Name + "」高端夹掉 " + Mm(clampHi) + "（超过插入量 " + Mm(insert) + "） ⇒ 这块壁板比内空还短，那个角可能罩不住板");
                }

                double sx = sHi[0] - sLo[0];
                double sy = sHi[1] - sLo[1];
                double sz = sHi[2] - sLo[2];
                // After clamping, any dimension of zero or less means the panel and this board do
                // not overlap on that axis. A typical case is the panel falling outside the
                // board's range along the depth axis.
                if (sx <= 1e-6 || sy <= 1e-6 || sz <= 1e-6)
                {
                    failed++;
                    failures.Add("「" + board.Name + "」的槽盒尺寸归零（" + Mm(sx) + "×" + Mm(sy) + "×" + Mm(sz) + "）—— 生成板落在它 " + AxName(ax) +
                        " 方向的范围之外（这块板在 " + AxName(ax) + " 是 " + Mm(board.Lo[ax]) + "~" + Mm(board.Hi[ax]) + "，板在 " + Mm(lo[ax]) + "~" + Mm(hi[ax]) + "）");
                    continue;
                }

                Solid3d wall;
                // Opening the board for write can throw. The exception is recorded as a failure
                // for that board, and the loop moves on to the other walls.
                try { wall = (Solid3d)tr.GetObject(board.Id, OpenMode.ForWrite); }
                catch (System.Exception ex)
                {
                    failed++;
                    failures.Add("「" + board.Name + "」打不开实体（" + ex.Message + "）");
                    continue;
                }

                var cutter = MakeAxisBox(sx, sy, sz, sLo[0], sLo[1], sLo[2]);
                if (cutter == null)
                {
                    failed++;
                    failures.Add("「" + board.Name + "」的槽盒造不出来（MakeAxisBox 返回 null）");
                    continue;
                }
                // The cutter is disposed in the finally block in every case: after a successful
                // subtraction, and before the catch's continue takes effect. It is never added to
                // the database.
                try
                {
                    wall.BooleanOperation(BooleanOperationType.BoolSubtract, cutter);
                }
                catch (System.Exception ex)
                {
                    failed++;
                    failures.Add("「" + board.Name + "」布尔差集失败（" + ex.Message + "）");
                    continue;
                }
                finally
                {
                    try { cutter.Dispose(); } catch { }
                }

                ok++;
                slotLens.Add(new EmbedSlotLen { Axis = la, Board = board.Name, Len = sHi[la] - sLo[la], ClampLo = clampLo, ClampHi = clampHi });

                // 槽清单：出三视图时带尺寸
                var center = new double[3];
                // The manifest centre sits on the inward face rather than at mid-depth. Its normal
                // points into the cavity: +thin axis for the negative-side board and -thin axis
                // for the positive-side one.
                center[tAx] = face;
                center[ax] = (sLo[ax] + sHi[ax]) / 2;
                center[la] = (sLo[la] + sHi[la]) / 2;
                var meta = new Services.ShopDrawing.SlotMeta
                {
                    Center = new Point3d(center[0], center[1], center[2]),
                    Normal = UnitAxis(tAx) * (target.IsNeg ? 1.0 : -1.0),
                    U = UnitAxis(ax),
                    V = UnitAxis(la),
                    Width = sHi[ax] - sLo[ax],
                    Length = sHi[la] - sLo[la],
                    Depth = sHi[tAx] - sLo[tAx],
                    Through = prm.Through,
                };
                try
                {
                    Services.ShopDrawing.AppendSlotManifest(wall, new List<Services.ShopDrawing.SlotMeta> { meta }, out int added, out int dup);
                    recorded += added;
                    duplicates += dup;
                    // A manifest write can fail silently through LastSlotManifestError as well as
                    // by throwing. Both cases count as failures, and only the first message is
                    // kept for the report.
                    if (!string.IsNullOrEmpty(Services.ShopDrawing.LastSlotManifestError))
                    {
                        manifestFailed++;
                        if (manifestError.Length == 0) manifestError = Services.ShopDrawing.LastSlotManifestError;
                    }
                }
                catch (System.Exception ex)
                {
                    manifestFailed++;
                    if (manifestError.Length == 0) manifestError = ex.Message;
                }
            }

            // 生成板：完整矩形，放在四块壁板的图层上
            var panel = MakeAxisBox(hi[0] - lo[0], hi[1] - lo[1], hi[2] - lo[2], lo[0], lo[1], lo[2]);
            if (panel != null)
            {
                try
                {
                    ms.AppendEntity(panel);
                    tr.AddNewlyCreatedDBObject(panel, true);
                    panel.LayerId = cav.ANeg.LayerId;
                    panelMade = true;
                }
                catch
                {
                    // If appending the panel fails, only the panel is dropped. The commit below
                    // still keeps every slot that was cut.
                    try { panel.Dispose(); } catch { }
                    panelMade = false;
                }
            }
            tr.Commit();
        }

        // A Kind of 0 selects the first label; any other value selects the second.
        string kind = prm.Kind == 0 ? "抽底板" : "背板";
        ed.WriteMessage("\n【内嵌板】完成。" +
            "\n   生成 " + kind + "：" + Mm(hi[a] - lo[a]) + " × " + Mm(hi[c] - lo[c]) + " × " + Mm(thick) + "（厚）" +
            "\n   ★ 板是**完整矩形**，四角不切（q1067 起）" + (panelMade ? "" : "  ⚠ **没造出来**（几何异常）") +
            "\n   位置：外表面离四周板末端 " + Mm(offset) + "，插入量 " + Mm(insert) + "（= 每条槽的净槽深）" +
            "\n   四块板上各开一条槽：成功 " + ok + " 条" + (failed > 0 ? "，失败 " + failed + " 条" : "") +
            "；槽深 " + Mm(insert) + " + " + Mm(depthMargin) + "、槽宽 " + Mm(thick) + " + " + Mm(widthMargin) +
            "（两侧各 " + Mm(widthMargin / 2) + "）、槽长 = **板伸到哪就开到哪**" +
            (prm.Through ? "，**勾了通槽** ⇒ 槽长两端顶到壁板板边" : "（再夹到这块壁板自己的板边 ⇒ 通长侧开过拐角、搭接侧停在自己板边）"));

        if (slotLens.Count > 0)
        {
            ed.WriteMessage("\n   四条槽的实际长度（逐条印，别拿尺子量）：");
            foreach (var sl in slotLens)
            {
                string extra = "";
                if (sl.ClampLo > 0.01) extra += "，低端顶到板边（夹掉 " + Mm(sl.ClampLo) + "）";
                if (sl.ClampHi > 0.01) extra += "，高端顶到板边（夹掉 " + Mm(sl.ClampHi) + "）";
                ed.WriteMessage("\n      · 沿 " + AxName(sl.Axis) + "：" + Mm(sl.Len) + "（" + sl.Board + extra + "）");
            }
            ed.WriteMessage("\n   · 同一轴上的两条**不等长是正常的**：短的那条末端顶在「搭接」壁板自己的板边上" +
                "\n     —— 那块板在拐角处本来就没料。有料的那一侧，槽已经开到板边、把板角兜住了。");
        }
        if (failures.Count > 0)
        {
            ed.WriteMessage("\n   ⚠ 有 " + failures.Count + " 条槽**没开成**，逐条原因：\n      · " + string.Join("\n      · ", failures) +
                "\n      ★ 板位置跟某块板对不上时就是这条。先确认「内空」和板厚方向对不对，再调距端/插入量。");
        }
        if (recorded > 0 || duplicates > 0 || manifestFailed > 0)
        {
            ed.WriteMessage("\n   已记录 " + recorded + " 条槽到壁板（`PELTAREN_3D_SLOTS`），出三视图时它们会带尺寸。" +
                (duplicates > 0 ? "\n   · 另有 " + duplicates + " 条判定为**与已有记录重复**，未重复记录。" : ""));
        }
        if (manifestFailed > 0)
        {
            ed.WriteMessage("\n   ⚠ 有 " + manifestFailed + " 块板的槽清单**写失败**：" + manifestError +
                "\n      （实体几何已经挖好了，只是没留下记录 → 出图时这几条槽不会标注。）");
        }
        if (clampedEnds > 0)
        {
            ed.WriteMessage("\n   · 有 " + clampedEnds + " 端槽长顶到了壁板自己的板边 —— 那些端是「搭接」侧，" +
                "\n     那块板在拐角处本来就没料，槽只能开到自己板边。**这是正常的。**");
        }
        if (uncovered.Count > 0)
        {
            ed.WriteMessage("\n   ⚠ 有 " + uncovered.Count + " 端**可能罩不住板**：\n      · " + string.Join("\n      · ", uncovered) +
                "\n      ★ 这几端夹掉的量超过了插入量，说明那块壁板比内空还短 ⇒ 那个角的板角会露空。");
        }
        if (widthClamped > 0)
        {
            ed.WriteMessage("\n   · 有 " + widthClamped + " 处槽宽被壁板在厚度方向的范围夹住，且夹掉的量**超过槽宽余量**。" +
                "\n      说明生成板比那块板在 " + AxName(ax) + " 方向的范围还宽 —— 核对一下距端和板厚。");
        }
        ed.WriteMessage("\n   ★ 整条命令一次提交 → 后悔了敲 CAD 的 U 即可全部退回。");
        try { ed.Regen(); } catch { }
    }

    #endregion

    #region 输出小工具

    /// <summary>逐条打印备注。</summary>
    private static void DumpNotes(Editor ed, List<string> notes)
    {
        // A null list prints nothing.
        if (notes == null) return;
        foreach (var n in notes)
            ed.WriteMessage("\n   · " + n);
    }

    /// <summary>轴名（0=X,1=Y,其余为 Z）。</summary>
    private static string AxName(int a)
    {
        // Any index other than 0 or 1, including negative ones, is reported as Z.
        switch (a)
        {
            case 0: return "X";
            case 1: return "Y";
            default: return "Z";
        }
    }

    /// <summary>带符号的方向文字，如 "+X" / "-Y"。</summary>
    private static string DirText(int axis, double sign)
    {
        // A sign of exactly 0 counts as positive.
        return (sign >= 0 ? "+" : "-") + AxName(axis);
    }

    /// <summary>毫米数，最多两位小数；"-0" 记作 "0"。</summary>
    private static string Mm(double v)
    {
        // The value is rounded to at most two decimals in invariant culture, so 12.5 prints as
        // "12.5" and 3.0 as "3". A small negative such as -0.004 rounds to "-0", which is returned
        // as "0".
        string s = v.ToString("0.##", CultureInfo.InvariantCulture);
        return s == "-0" ? "0" : s;
    }

    #endregion
}
