/*
 * Provides AutoCAD commands that turn selected 3D solid panels into flat 2D linework, plus shared
 * helpers that work out a panel's orientation. The side-view command first finds the lowest Y
 * extent across all selected solids. For each solid it then picks the face whose boundary vertices
 * have the highest average Y and projects that face's edges onto a plane of constant Y below every
 * panel. The flat-shot commands hide unselected visible entities on product layers and queue
 * VPOINT and FLATSHOT; a document event handler restores visibility when FLATSHOT ends, is
 * cancelled or fails. ComputeOrientationCore picks one of two large, roughly opposite faces as the
 * panel's reference face and derives the long axis and length from that face's vertices.
 */
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Peltaren.Services;
using Face = Autodesk.AutoCAD.BoundaryRepresentation.Face;
using BrepGeom = Peltaren.Services.BrepGeom;
using StepAsmSvc = Peltaren.Services.StepAssembly;

namespace Peltaren
{
    public partial class Commands3D
    {
        // 侧视线框：取所选每块板件平均 Y 最大的面的线框，投影到（整体 Y 最小值 - SpreadGap）的平面上
        [CommandMethod("PELTAREN_3D_SIDEVIEW")]
        public void SideViewWire()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The command returns silently when ExpiryGuard.Allow returns false, before any prompt
            // is shown.
            if (!Peltaren.Services.ExpiryGuard.Allow()) return;
            var db = doc.Database;
            var ed = doc.Editor;

            // The DXF start-code filter lets the selection accept only 3DSOLID entities, which the
            // later casts to Solid3d rely on.
            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") });
            ed.WriteMessage("\n选择要提取侧视线框的板件（可框选/多选，空格确认；Esc 取消）: ");
            PromptSelectionResult sel = null;
            try { sel = ed.GetSelection(filter); }
            catch (System.Exception ex) { ed.WriteMessage("\n选择出错: " + ex.Message); return; }
            // A cancelled prompt or an empty selection ends the command with no message.
            if (sel.Status != PromptStatus.OK || sel.Value.Count == 0) return;

            // 先求所有板件的整体 Y 最小值
            double ySide = double.MaxValue;
            // First pass, read-only: collects the smallest extents MinPoint.Y over all selected
            // solids; a solid whose extents cannot be read is skipped by the empty catch.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in sel.Value.GetObjectIds())
                {
                    try
                    {
                        var sol = (Solid3d)tr.GetObject(id, OpenMode.ForRead);
                        var e = sol.GeometricExtents;
                        if (e.MinPoint.Y < ySide) ySide = e.MinPoint.Y;
                    }
                    catch { }
                }
                tr.Commit();
            }
            // ySide stays at MaxValue only if every solid failed in the first pass, and then
            // nothing is drawn.
            if (ySide == double.MaxValue) return;
            // The target plane sits SpreadGap below the lowest panel, so the projected lines sit
            // apart from the solids; a lowest MinPoint.Y of 50 gives Y = 50 - SpreadGap.
            ySide = ySide - SpreadGap;

            int added = 0, objs = 0;
            // The second pass appends entities to model space opened for write, so the document is
            // locked around it.
            using (doc.LockDocument())
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    foreach (ObjectId id in sel.Value.GetObjectIds())
                    {
                        try
                        {
                            var sol = (Solid3d)tr.GetObject(id, OpenMode.ForRead);
                            // The Brep exposes the solid's faces, loops and edges and is disposed
                            // after each solid.
                            using (var brep = new Brep(sol))
                            {
                                // 取边界顶点平均 Y 最大的面
                            Face best = null;
                            double bestY = double.MinValue;
                                foreach (Face f in brep.Faces)
                                {
                                    try
                                    {
                                        // Faces with a near-zero normal from BrepFaceNormal are
                                        // skipped, so only faces with a usable normal compete.
                                        var n = BrepFaceNormal(f);
                                        if (n.Length < 1e-6) continue;
                                        // 计算该面的平均 Y
                                        double sy = 0; int cnt = 0;
                                        // Each edge adds both of its vertices, so a vertex shared
                                        // by two edges is counted twice; for a rectangular face
                                        // with corners at Y=0 and Y=10, the four edges give eight
                                        // samples averaging 5.
                                        foreach (BoundaryLoop L in f.Loops)
                                        {
                                            foreach (Edge e in L.Edges)
                                            {
                                                sy += e.Vertex1.Point.Y; sy += e.Vertex2.Point.Y; cnt += 2;
                                            }
                                        }
                                        if (cnt == 0) continue;
                                        double avgY = sy / cnt;
                                        // Strict greater-than keeps the first face among equal
                                        // averages.
                                        if (avgY > bestY) { bestY = avgY; best = f; }
                                    }
                                    catch { }
                                }
                                // A solid with no qualifying face is skipped and not counted in
                                // objs.
                                if (best == null) continue;
                                // Every edge of every loop of the chosen face goes to
                                // ProjectEdgeToPlane with a mapping that replaces Y by ySide and
                                // the Y axis as the projection direction; the returned count is
                                // added to the total.
                                foreach (BoundaryLoop L in best.Loops)
                                    foreach (Edge e in L.Edges)
                                        added += ProjectEdgeToPlane(e, ms, tr,
                                            p => new Point3d(p.X, ySide, p.Z), Vector3d.YAxis);
                                objs++;
                            }
                        }
                        catch { }
                    }
                    // A single commit keeps the lines for every solid that succeeded; a failure in
                    // one solid is swallowed and does not stop the others.
                    tr.Commit();
                }
            }
            // Regen failures are ignored so the summary message still prints.
            try { ed.Regen(); } catch { }
            ed.WriteMessage($"\n✅ 侧视线框提取完成：{objs} 块板件 → {added} 条线（画在 Y={ySide:0.##} 平面）。");
        }

        // 俯视平面投影（单视口）：隐藏未选中 → FLATSHOT（俯视）→ 插入后显示
        [CommandMethod("PELTAREN_3D_FLATSHOT_TOP")]
        public void FlatShotTop()
        {
            if (!Peltaren.Services.ExpiryGuard.Allow()) return;
            // (0,0,1) looks down the Z axis for a plan view.
            FlatShotWired(new Point3d(0, 0, 1), "俯视");
        }

        // 侧视平面投影（单视口，直看 XZ 面）
        [CommandMethod("PELTAREN_3D_FLATSHOT_SIDE")]
        public void FlatShotSide()
        {
            if (!Peltaren.Services.ExpiryGuard.Allow()) return;
            // (0,-1,0) views from negative Y, looking at the XZ plane.
            FlatShotWired(new Point3d(0, -1, 0), "侧视");
        }

        /// <summary>
        /// Callers run ExpiryGuard themselves; this method goes straight to selection.
        /// </summary>
        public void FlatShotWired(Point3d vp, string viewName)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            var ed = doc.Editor;

            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") });
            ed.WriteMessage("\n选择要投影的板件（可框选/多选，空格确认；未选中的将临时隐藏）: ");
            PromptSelectionResult sel = null;
            try { sel = ed.GetSelection(filter); }
            catch (System.Exception ex) { ed.WriteMessage("\n选择出错: " + ex.Message); return; }
            if (sel.Status != PromptStatus.OK || sel.Value.Count == 0) return;
            // A hash set gives constant-time membership tests during the model-space scan.
            var selIds = new HashSet<ObjectId>(sel.Value.GetObjectIds());

            // 1) 隐藏产品图层上所有未选中的可见实体，FLATSHOT 只扫可见对象
            var hidden = new List<ObjectId>();
            // Only entities that are visible, not selected and on a layer for which
            // StepAsmSvc.IsProductLayer is true are hidden; each is recorded so that exactly those
            // are restored later, and already-hidden entities stay out of the list.
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        if (selIds.Contains(id)) continue;
                        // The last argument lets entities on locked layers be opened for write;
                        // objects that are not entities give null from the as cast and are
                        // skipped.
                        var obj = tr.GetObject(id, OpenMode.ForWrite, false, true) as Entity;
                        if (obj == null || !StepAsmSvc.IsProductLayer(obj.Layer) || !obj.Visible) continue;
                        obj.Visible = false;
                        hidden.Add(id);
                    }
                    tr.Commit();
                }
            }
            catch { }
            ed.WriteMessage($"\n已隐藏 {hidden.Count} 个未选中对象。");

            // 2) 命令完成后恢复显示
            CommandEventHandler onEnd = null;
            // The handler ignores every command except FLATSHOT, so the VPOINT queued first does
            // not trigger restoration; on the first FLATSHOT end, cancel or failure it detaches
            // from all three events and so runs once.
            onEnd = (s, e) =>
            {
                if (e.GlobalCommandName != "FLATSHOT") return;
                doc.CommandEnded -= onEnd;
                doc.CommandCancelled -= onEnd;
                doc.CommandFailed -= onEnd;
                // Restoration reopens the captured hidden ids in a fresh transaction; any error is
                // swallowed.
                try
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in hidden)
                        {
                            var obj = tr.GetObject(id, OpenMode.ForWrite, false, true) as Entity;
                            if (obj != null) obj.Visible = true;
                        }
                        tr.Commit();
                    }
                    ed.WriteMessage($"\n已恢复显示 {hidden.Count} 个隐藏对象。");
                }
                catch { }
            };
            // The handlers are attached before the commands are queued, so the FLATSHOT outcome is
            // not missed.
            doc.CommandEnded += onEnd;
            doc.CommandCancelled += onEnd;
            doc.CommandFailed += onEnd;

            // SendStringToExecute only queues VPOINT and FLATSHOT to run after this method
            // returns, which is why the instructions are written first; the vp coordinates become
            // the VPOINT input.
            ed.WriteMessage("\n已设" + viewName + "视图，未选中对象已隐藏。FLATSHOT 对话框点『确定』→ 点插入位置。");

            // 3) 切到俯视/侧视，再启动 FLATSHOT
            doc.SendStringToExecute($"_.VPOINT {vp.X},{vp.Y},{vp.Z}\n_.FLATSHOT\n", true, false, false);
        }


        // ---- 共用：板件姿态（OBB 长轴方向 + 面法向 + OBB 长度，自动 isA）----
        private static (Vector3d Local, Vector3d XY, double Len) ComputePanelOrientation(Database db, ObjectId id)
        {
            // Opens the solid read-only in a short transaction, delegates to
            // ComputeOrientationCore with logging on, and commits before returning the result.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var r = ComputeOrientationCore((Solid3d)tr.GetObject(id, OpenMode.ForRead));
                tr.Commit();
                return r;
            }
        }

        private static (Vector3d Local, Vector3d XY, double Len) ComputeOrientationCore(Solid3d solid)
            => ComputeOrientationCore(solid, true);

        /// <summary>
        /// The returned tuple holds, in order, the long-axis direction xy, the reference-face
        /// normal local and the panel length along xy.
        /// </summary>
        internal static (Vector3d Local, Vector3d XY, double Len) ComputeOrientationCore(Solid3d solid, bool log)
        {
            using (var brep = new Brep(solid))
            {
                // Each candidate stores its unit normal and the length of its longest loop, which
                // stands in as the outer-loop length.
                var cands = new List<(Face face, Vector3d normal, double maxLoopLen)>();
                foreach (Face f in brep.Faces)
                {
                    try
                    {
                        var n = BrepFaceNormal(f);
                        if (n.Length < 1e-6) continue;
                        double lenMax = 0;
                        foreach (BoundaryLoop L in f.Loops)
                        {
                            double len = LoopLength(L);
                            if (len > lenMax) lenMax = len;
                        }
                        cands.Add((f, n.GetNormal(), lenMax));
                    }
                    catch { }
                }
                // At least two faces with a usable normal are required; otherwise the exception
                // propagates to the caller.
                if (cands.Count < 2) throw new System.Exception("无平面面");

                // Sorting by longest loop puts the largest face first as face A.
                var sorted = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.OrderByDescending(cands, p => p.maxLoopLen));
                var faceA = sorted[0].face;
                var nO = sorted[0].normal.GetNormal();
                Face faceB = faceA;
                Vector3d nI = nO;
                // Face B is the longest remaining face whose normal points nearly opposite A's
                // (dot product below -0.9, roughly 154 degrees or more apart).
                foreach (var p in System.Linq.Enumerable.Skip(sorted, 1))
                {
                    var n = p.normal;
                    if (n.DotProduct(nO) < -0.9) { faceB = p.face; n = p.normal; nI = n.GetNormal(); break; }
                }
                // With no such opposite face, the second-longest face is used instead.
                if (faceB == faceA)
                {
                    faceB = sorted[1].face;
                    nI = sorted[1].normal.GetNormal();
                }
                double lenA = sorted[0].maxLoopLen;
                double lenB = 0;
                foreach (var p in cands) if (p.face == faceB) lenB = p.maxLoopLen;

                // The faces count as ambiguous when their outer-loop lengths differ by less than
                // 30 percent of A's: lenA 1000 and lenB 800 give 0.2, so features decide, while
                // lenB 600 gives 0.4 and A is kept.
                bool ambiguous = System.Math.Abs(lenA - lenB) / lenA < 0.3;

                // 两面外环长度相近时选面：
                //   1. 有圆孔时孔数多的那面；孔数相同比圆孔面积和；再相同则看 A 面法向是否朝上
                //   2. 无圆孔时比非圆内环面积和；相同则看 A 面法向是否朝上
                var featA = FaceFeatures(faceA, nO);
                var featB = FaceFeatures(faceB, nI);

                bool returnA = true;
                if (ambiguous)
                {
                    // With round holes on either face, more holes wins, then the larger
                    // HoleDiameterSum; a tie within 1e-6 keeps A only if its normal has
                    // non-negative Z.
                    if ((featA.HoleCount + featB.HoleCount) > 0)
                    {
                        if (featB.HoleCount > featA.HoleCount) returnA = false;
                        else if (featA.HoleCount == featB.HoleCount)
                        {
                            if (featB.HoleDiameterSum > featA.HoleDiameterSum + 1e-6) returnA = false;
                            else if (System.Math.Abs(featA.HoleDiameterSum - featB.HoleDiameterSum) < 1e-6)
                                returnA = nO.Z >= 0;
                        }
                    }
                    else
                    {
                        // Without round holes, the larger OuterPerim value wins, with the same
                        // upward-normal rule on a tie.
                        if (featB.OuterPerim > featA.OuterPerim + 1e-6) returnA = false;
                        else if (System.Math.Abs(featA.OuterPerim - featB.OuterPerim) < 1e-6)
                            returnA = nO.Z >= 0;
                    }
                }

                // Outside the ambiguous case face A is the reference face.
                var sideFace = returnA ? faceA : faceB;
                var netV = returnA ? nO : nI;
                var local = netV.GetNormal();

                // OBB 长轴
                var allPts = new List<Point3d>();
                // Only edge end vertices are sampled, so a curved edge contributes just its two
                // endpoints.
                foreach (BoundaryLoop L in sideFace.Loops)
                    foreach (Edge e in L.Edges)
                    { allPts.Add(e.Vertex1.Point); allPts.Add(e.Vertex2.Point); }
                // Spans are measured from the centre of the solid's extents; the centre shifts
                // every dot product by the same amount, so spans are unaffected.
                var ext = ((Entity)solid).GeometricExtents;
                var cen = new Point3d(
                    (ext.MinPoint.X + ext.MaxPoint.X) / 2,
                    (ext.MinPoint.Y + ext.MaxPoint.Y) / 2,
                    (ext.MinPoint.Z + ext.MaxPoint.Z) / 2);
                Vector3d xy = Vector3d.XAxis;
                double maxLen = -1;
                // Each world axis is projected into the face plane by removing its normal
                // component, and an axis parallel to the normal collapses and is skipped; the
                // largest vertex span wins, so a panel with normal Z, 600 long in X and 300 in Y
                // yields X.
                foreach (var cand in new[] { Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis })
                {
                    var proj = cand - local * cand.DotProduct(local);
                    if (proj.Length < 1e-6) continue;
                    proj = proj.GetNormal();
                    double mn = double.MaxValue, mx = double.MinValue;
                    foreach (var p in allPts)
                    {
                        var d = p - cen;
                        double dot = d.DotProduct(proj);
                        if (dot < mn) mn = dot;
                        if (dot > mx) mx = dot;
                    }
                    double len = mx - mn;
                    if (len > maxLen) { maxLen = len; xy = proj; }
                }
                // If every projection collapsed, the X axis is used.
                if (maxLen < 0) xy = Vector3d.XAxis;
                xy = xy.GetNormal();

                double sMin = double.MaxValue, sMax = double.MinValue;
                foreach (var p in allPts)
                {
                    var d = p - cen;
                    double dot = d.DotProduct(xy);
                    if (dot < sMin) sMin = dot;
                    if (dot > sMax) sMax = dot;
                }
                // A span of 1e-9 or less falls back to a length of 100.
                double panelLen = (sMax - sMin) > 1e-9 ? (sMax - sMin) : 100.0;

                // When logging, one line with face areas, normals, the face choice and the length
                // is appended to peltaren_debug.txt in the temp folder; any I/O error is ignored.
                if (log)
                {
                  try
                  {
                    var pA = FaceAreaParts(faceA, nO);
                    var pB = FaceAreaParts(faceB, nI);
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "peltaren_debug.txt"),
                        $"[SPREAD] Aout={pA.Outer:0.0} Ain={pA.Inner:0.0} Bout={pB.Outer:0.0} Bin={pB.Inner:0.0} na=({nO.X:0.00},{nO.Y:0.00},{nO.Z:0.00}) nb=({nI.X:0.00},{nI.Y:0.00},{nI.Z:0.00}) faceIsA={returnA} fz=({local.X:0.00},{local.Y:0.00},{local.Z:0.00}) fx=({xy.X:0.00},{xy.Y:0.00},{xy.Z:0.00}) len={panelLen:0.0}\n");
                  }
                  catch { }
                }

                return (xy, local, panelLen);
            }
        }

        // ---- 几何辅助（转给 BrepGeom）----
        private static Vector3d BrepFaceNormal(Face face) => BrepGeom.FaceNormal(face);

        /// <summary>
        /// These wrappers forward their arguments unchanged to BrepGeom.
        /// </summary>
        private static double LoopLength(BoundaryLoop loop) => BrepGeom.LoopLength(loop);

        private static double FaceRemainingArea(Face face, Vector3d normal) => BrepGeom.FaceRemainingArea(face, normal);

        // 最长环视为外环；其余内环中圆孔计数并累加面积，非圆内环面积另计
        private static (int HoleCount, double HoleDiameterSum, double OuterPerim) FaceFeatures(Face face, Vector3d normal)
        {
            // Any exception while sampling makes the face report (0, 0, 0), which the ambiguous
            // comparison treats like a face with no holes.
            try
            {
                BoundaryLoop outerLoop = null;
                double maxLen = -1;
                foreach (BoundaryLoop loop in face.Loops)
                {
                    double len = BrepGeom.SampledLoopLength(loop);
                    // Strict greater-than keeps the first loop when lengths tie.
                    if (len > maxLen) { maxLen = len; outerLoop = loop; }
                }
                // A face with no loops also reports zeros.
                if (outerLoop == null) return (0, 0, 0);
                int holeCount = 0;
                double holeDiaSum = 0, outerPerim = 0;
                foreach (BoundaryLoop loop in face.Loops)
                {
                    if (loop == outerLoop) continue;
                    double a = SampledLoopArea(loop, normal);
                    if (IsRoundLoop(loop)) { holeCount++; holeDiaSum += a; }
                    else outerPerim += a;
                }
                return (holeCount, holeDiaSum, outerPerim);
            }
            catch
            {
                return (0, 0, 0);
            }
        }

        private static bool IsRoundLoop(BoundaryLoop loop) => BrepGeom.IsRoundLoop(loop);

        private static (double Outer, double Inner) FaceAreaParts(Face face, Vector3d normal) => BrepGeom.FaceAreaParts(face, normal);

        private static double LoopPolygonArea(BoundaryLoop loop, Vector3d normal) => BrepGeom.LoopPolygonArea(loop, normal);

        private static double SampledLoopArea(BoundaryLoop loop, Vector3d normal) => BrepGeom.SampledLoopArea(loop, normal);

        private static double PolygonShoelaceArea(List<Point3d> pts, Vector3d normal) => BrepGeom.PolygonShoelaceArea(pts, normal);

        // ---- 分布轴选择辅助 ----
        private static char SpreadAxisKey(Vector3d n)
        {
            // Returns the axis of the largest absolute component, with ties going to X before Y
            // before Z; (0.7, 0.7, 0) gives 'X' and (0, 0.7, -0.7) gives 'Y'.
            double ax = System.Math.Abs(n.X), ay = System.Math.Abs(n.Y), az = System.Math.Abs(n.Z);
            if (ax >= ay && ax >= az) return 'X';
            if (ay >= ax && ay >= az) return 'Y';
            return 'Z';
        }
    }
}
