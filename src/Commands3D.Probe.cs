/*
 * Provides a read-only diagnostic command that measures selected 3D solids and reports their
 * shape, main face, outline and real coordinate range. It also checks how much a straight box cut
 * based on overlapping bounding boxes would exceed the true overlap. The command checks the
 * licence guard before SlotProbeCore runs. The core first measures each solid into a ProbeItem
 * inside one read transaction, then prints the items. It then reopens the solids in a second
 * transaction to compare every overlapping pair. Nothing is written to the drawing; both
 * transactions only read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using BrepLoop = Autodesk.AutoCAD.BoundaryRepresentation.BoundaryLoop;
using BrepFace = Autodesk.AutoCAD.BoundaryRepresentation.Face;
using BrepEdge = Autodesk.AutoCAD.BoundaryRepresentation.Edge;

#pragma warning disable CA1416

namespace Peltaren;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// 板件挖槽探针：只读诊断，量板形 / 主面 / 轮廓 / 圆弧，并对两两相交的板比较真实相交体积与包围盒相交盒体积。
/// </summary>
public partial class Commands3D
{
    [CommandMethod("PELTAREN_SLOT_PROBE", CommandFlags.Modal)]
    public void SlotProbeCmd()
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        // The core is reached only after an active document exists and the expiry guard allows the
        // run.
        if (!Services.ExpiryGuard.Allow()) return;
        SlotProbeCore(doc);
    }

    /// <summary>挖槽探针的主体（授权检查之后）。</summary>
    public void SlotProbeCore(Document doc)
    {
        var db = doc.Database;
        var ed = doc.Editor;
        try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

        ed.WriteMessage(
            "\n【板件挖槽·探针】只读诊断 —— 量板形/轮廓/圆弧，**图上不做任何改动**。" +
            "\n   框选要量的板件（刀体和目标板一起选，会额外算两两相交的体积对比）。");

        // The filter limits the selection to 3DSOLID entities. Non-solids are still checked for
        // and counted below.
        var filter = new SelectionFilter(new TypedValue[]
        {
            new TypedValue((int)DxfCode.Start, "3DSOLID"),
        });
        var pso = new PromptSelectionOptions { MessageForAdding = "\n【探针】框选要量的板件: " };
        var ssRes = ed.GetSelection(pso, filter);
        if (ssRes.Status != PromptStatus.OK)
        {
            ed.WriteMessage("\n【探针】已取消。");
            return;
        }

        var items = new List<ProbeItem>();
        int skipped = 0;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Objects that fail to open are skipped without being counted. Only entities that open
            // but are not Solid3d add to the skipped total.
            foreach (var id in ssRes.Value.GetObjectIds())
            {
                Entity ent;
                try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                catch { continue; }
                if (ent == null) continue;
                var sol = ent as Solid3d;
                if (sol == null) { skipped++; continue; }   // 块参照 / 线条 等非实体，报「跳过」

                var pi = new ProbeItem { Id = id, Name = DescribePanel(ent) };
                MeasureOne(sol, pi);
                items.Add(pi);
            }
            tr.Commit();
        }

        if (skipped > 0)
            ed.WriteMessage("\n   · 已跳过 " + skipped + " 个非三维实体（块/线条不参与）。");

        if (items.Count == 0)
        {
            ed.WriteMessage("\n【探针】框选里没有可量的板件。图上没有任何改动。");
            return;
        }

        ed.WriteMessage("\n【板件挖槽·探针】共 " + items.Count + " 块：");
        int idx = 0;
        foreach (var it in items)
        {
            idx++;
            ed.WriteMessage("\n\n── " + idx + "  「" + it.Name + "」 ──");
            PrintOne(ed, it);
        }

        // 两两相交：真实体积 vs 包围盒相交盒体积。
        if (items.Count >= 2)
        {
            ed.WriteMessage("\n\n── 两两相交（真实 vs 包围盒）──");
            ed.WriteMessage("\n   ★ 现役算法挖的是**包围盒相交盒**造的直盒；下面「倍数」= 直盒 ÷ 真实。");
            ed.WriteMessage("\n     倍数 > 1 就说明刀体/目标板不是长方体 —— 多出来的那部分就是**白挖的槽**（刀体根本没碰到料的地方也挖了）。");

            int pairs = 0;
            using (var tr2 = db.TransactionManager.StartTransaction())
            {
                // Every unordered pair is visited once, so n items give n(n-1)/2 checks. Pairs
                // whose bounding boxes do not meet are not counted in pairs.
                for (int i = 0; i < items.Count; i++)
                    for (int j = i + 1; j < items.Count; j++)
                    {
                        var A = items[i]; var B = items[j];
                        double vRect = BoxIntersectVolume(A, B);     // 包围盒相交盒（>0）
                        if (vRect <= 0) continue;                     // 包围盒不相交就不必算了

                        // 先看真实是否相交
                        Solid3d sA = null, sB = null;
                        bool interferes = false;
                        try
                        {
                            sA = tr2.GetObject(A.Id, OpenMode.ForRead) as Solid3d;
                            sB = tr2.GetObject(B.Id, OpenMode.ForRead) as Solid3d;
                            // If either cast yields null or the interference call throws, the
                            // exception is swallowed and the pair is reported as not truly
                            // intersecting.
                            interferes = sA.CheckInterference(sB);
                        }
                        catch { interferes = false; }

                        pairs++;
                        if (!interferes)
                        {
                            ed.WriteMessage("\n   「" + A.Name + "」×「" + B.Name + "」：包围盒相交 "
                                + Mm3(vRect) + "，但**真实不相交**（只是包围盒搭上了）");
                            continue;
                        }

                        double vReal = -1; string vErr = "";
                        try { vReal = RealIntersectVolume(sA, sB, out vErr); }
                        catch (System.Exception ex) { vErr = ex.Message; }

                        // RealIntersectVolume signals failure with a negative volume and its out
                        // message. A throw is handled the same way, with vReal left at -1.
                        if (vReal < 0)
                        {
                            ed.WriteMessage("\n   「" + A.Name + "」×「" + B.Name + "」：真实相交，但体积算不出来（" + vErr + "）");
                            continue;
                        }
                        // A real volume of 1e-6 or less makes the ratio infinite, so the pair
                        // lands in the warning branch. For example, a box volume of 1000 against a
                        // real volume of 400 gives a ratio of 2.50 and reports 600 of excess cut.
                        // The ratio is only printed when the real volume exceeds 0.5.
                        double ratio = vReal > 1e-6 ? (vRect / vReal) : double.PositiveInfinity;
                        ed.WriteMessage("\n   「" + A.Name + "」×「" + B.Name + "」"
                            + "\n      真实相交体积  " + Mm3(vReal)
                            + "\n      包围盒相交盒  " + Mm3(vRect)
                            + "\n      倍数 " + (vReal > 0.5 ? ratio.ToString("0.00", CultureInfo.InvariantCulture) : "—")
                            + (ratio > 1.05
                                ? "   ⚠ **大于 1** ⇒ 现役直盒会多挖 " + Mm3(vRect - vReal) + "（这一段是刀体没碰到的料）"
                                : "   · 接近 1 ⇒ 两块都是长方体，现役算法没问题"));
                    }
                tr2.Commit();
            }
            if (pairs == 0) ed.WriteMessage("\n   · 没有包围盒相交的板对。");
        }

        ed.WriteMessage("\n\n【探针】完。图上没有任何改动。" +
            "\n   ★ 把这段话整段发回来，就能定「弧 / 异形」到底该走哪条路。");
        try { ed.Regen(); } catch { }
    }

    #region 探针核心

    /// <summary>量一块：外接盒 + 整体形状 + 主面（含外围轮廓面积与拟合圆）+ 实测坐标范围。</summary>
    private static void MeasureOne(Solid3d sol, ProbeItem it)
    {
        // ─ A. 外接盒 ─
        var eOpt = SafeExtents(sol);
        // Without extents the item keeps only this note. Every other measurement, including the
        // real range, is left at its default.
        if (eOpt == null) { it.Note = "量不出包围盒"; return; }
        var e = eOpt.Value;
        it.Lo = Lo3(e); it.Hi = Hi3(e);
        double[] len = { it.Hi[0] - it.Lo[0], it.Hi[1] - it.Lo[1], it.Hi[2] - it.Lo[2] };
        int tAxis; double thick;
        // ThinAxis reports success separately; the axis and thickness it outputs are stored even
        // when it fails.
        it.ThinOK = ThinAxis(len, out tAxis, out thick);
        it.ThinAxis = tAxis; it.Thick = thick;

        // ─ B. 整体形状 ─
        double fill;
        // The shape code and fill are stored only at the end, after the real range has been
        // measured.
        int code = Peltaren.Services.BoardShapeGeom.Classify(sol, e.MinPoint, e.MaxPoint, out fill);

        // Note is reset here so that a failed face measurement can replace it with the face's own
        // note.
        it.Note = "";

        // ─ C. 主面 ─
        Peltaren.Services.BoardFace face;
        it.FaceOK = Peltaren.Services.BoardFaceGeom.TryMeasure(sol, out face);
        if (it.FaceOK)
        {
            it.Family = face.Family; it.FaceRatio = face.FaceRatio;
            it.BigArea = face.BigArea; it.TotalArea = face.TotalArea; it.PlanarDev = face.PlanarDev;
            it.Normal = face.Normal; it.Width = face.Width; it.Height = face.Height; it.FaceThick = face.Thick;
            it.EdgeCount = face.EdgeCount; it.FaceCount = face.FaceCount;
            it.PlanarCount = face.PlanarCount; it.NoNormalCount = face.NoNormalCount;
            it.GroupCount = face.GroupCount;
            it.HasArc = face.HasArc; it.HasConcave = face.HasConcave;

            // The outline area and the circle fit need at least three points and a non-zero
            // normal, because the area is computed in the plane defined by that normal.
            if (face.Outline != null && face.Outline.Length >= 3 && face.Normal.Length > 1e-9)
            {
                it.OutlineArea = Peltaren.Services.BrepGeom.PolygonShoelaceArea(
                    new List<Autodesk.AutoCAD.Geometry.Point3d>(face.Outline), face.Normal);
                FitOutlineCircle(face.Outline, face.Normal, it);
            }
        }
        else
        {
            it.Note = face.Note;
        }

        // ─ D. 实测坐标范围 ─
        RealRange(sol, it);
        it.ShapeCode = code; it.Fill = fill;
    }

    /// <summary>取实体所有面的全部轮廓点（曲线细分），得到**实测**的坐标范围；量不到就退回包围盒。</summary>
    private static void RealRange(Solid3d sol, ProbeItem it)
    {
        // Starting from MaxValue/MinValue lets the first point set both bounds on each axis.
        for (int i = 0; i < 3; i++) { it.RealLo[i] = double.MaxValue; it.RealHi[i] = double.MinValue; }
        bool any = false;
        try
        {
            using (var brep = new Autodesk.AutoCAD.BoundaryRepresentation.Brep(sol))
            {
                foreach (BrepFace face in brep.Faces)
                    using (var lit = face.Loops.GetEnumerator())
                        while (lit.MoveNext())
                        {
                            // Points are taken from every loop of every face, with curves
                            // subdivided. This means arcs contribute their actual extent rather
                            // than only their endpoints.
                            var pts = Peltaren.Services.BrepGeom.LoopPoints(lit.Current, true);
                            foreach (var p in pts)
                            {
                                any = true;
                                if (p.X < it.RealLo[0]) it.RealLo[0] = p.X; if (p.X > it.RealHi[0]) it.RealHi[0] = p.X;
                                if (p.Y < it.RealLo[1]) it.RealLo[1] = p.Y; if (p.Y > it.RealHi[1]) it.RealHi[1] = p.Y;
                                if (p.Z < it.RealLo[2]) it.RealLo[2] = p.Z; if (p.Z > it.RealHi[2]) it.RealHi[2] = p.Z;
                            }
                        }
            }
        }
        catch { any = false; }
        // If no point was found, or an exception occurred partway through, the real range falls
        // back to the bounding box. Any partial point range is discarded.
        if (!any)   // 兜底：拿包围盒
            for (int i = 0; i < 3; i++) { it.RealLo[i] = it.Lo[i]; it.RealHi[i] = it.Hi[i]; }
    }

    #endregion
}
