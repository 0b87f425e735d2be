/*
 * Builds an AutoCAD FLATSHOT of chosen 3D solids and supplies BREP projection helpers for 2D
 * drawing. The command takes the selected solids and a view direction, and hides every other
 * visible entity on a product layer in model space. It queues VPOINT and FLATSHOT, and a
 * command-event handler makes those entities visible again once FLATSHOT ends, is cancelled or
 * fails. The static helpers pick faces from a Brep by score or by a shared X plane, find circular
 * loops, and write projected edges and loops as lines, ellipses or 3D polylines. They add these to
 * a caller's BlockTableRecord inside the caller's Transaction.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcadEntity = Autodesk.AutoCAD.DatabaseServices.Entity;
using AcadLine = Autodesk.AutoCAD.DatabaseServices.Line;
using AcadVector3 = Autodesk.AutoCAD.Geometry.Vector3d;
using Face = Autodesk.AutoCAD.BoundaryRepresentation.Face;
using Edge = Autodesk.AutoCAD.BoundaryRepresentation.Edge;

namespace Peltaren
{
public partial class Commands3D
{
    // ── FLATSHOT_VIEW: 选中要投影的 3DSOLID → 隐藏其余对象 → 切指定方向标准投影
    [CommandMethod("PELTAREN_3D_FLATSHOT")]
    public void FlatShotView()
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        // The expiry check runs before any prompt, so a refused call leaves the drawing untouched.
        if (!Peltaren.Services.ExpiryGuard.Allow()) return;
        FlatShotViewCore(doc);
    }

    /// <summary>隐藏其余产品实体后按方向出 FLATSHOT 的主体（授权检查之后）。</summary>
    public void FlatShotViewCore(Document doc)
    {
        var db = doc.Database;
        var ed = doc.Editor;

        // 1) 选中实体
        var filter = new SelectionFilter(
            new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") });
        PromptSelectionResult psr;
        try { psr = ed.GetSelection(filter); }
        catch (System.Exception ex) { ed.WriteMessage("\n选择出错: " + ex.Message); return; }
        // An empty or cancelled selection ends the command before anything is hidden or any event
        // is hooked.
        if (psr.Status != PromptStatus.OK || psr.Value.Count == 0) return;
        // A set, so the model-space scan below tests membership in constant time.
        var selected = new HashSet<ObjectId>(psr.Value.GetObjectIds());

        // 2) 选视角方向
        string viewName = "上";
        {
            var ro = ed.GetString("\n视图方向 (上/下/前/后/左/右，回车默认 上): ");
            if (ro.Status == PromptStatus.OK && !string.IsNullOrEmpty(ro.StringResult))
            {
                // Only the six Chinese direction words are recognised; any other reply, or an
                // empty one, keeps the top view.
                var s = ro.StringResult.Trim().ToLowerInvariant();
                if (s == "下" || s == "前" || s == "后" || s == "左" || s == "右")
                    viewName = s;
            }
        }
        Point3d viewDir;
        // Maps the choice to a VPOINT vector and a view label for messages, e.g. "前" gives VPOINT
        // 0,-1,0 and the label 前视.
        switch (viewName)
        {
            case "下": viewDir = new Point3d(0, 0, -1); viewName = "仰视"; break;
            case "前": viewDir = new Point3d(0, -1, 0); viewName = "前视"; break;
            case "后": viewDir = new Point3d(0, 1, 0);  viewName = "后视"; break;
            case "左": viewDir = new Point3d(1, 0, 0);  viewName = "左视"; break;
            case "右": viewDir = new Point3d(-1, 0, 0); viewName = "右视"; break;
            default:   viewDir = new Point3d(0, 0, 1);  viewName = "俯视"; break;
        }

        // 3) 隐藏未选中对象
        var hidden = new List<ObjectId>();
        try
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    if (selected.Contains(id)) continue;
                    // Opened for write even on locked layers (the fourth argument), and erased
                    // objects are not opened (the third argument).
                    var ent = tr.GetObject(id, OpenMode.ForWrite, false, true) as AcadEntity;
                    if (ent == null) continue;
                    // Entities on non-product layers are left alone, so they stay visible in the
                    // FLATSHOT.
                    if (!Peltaren.Services.StepAssembly.IsProductLayer(ent.Layer)) { continue; }
                    // Only entities that were visible are recorded, so restoring never reveals
                    // something that was already hidden.
                    if (ent.Visible) { ent.Visible = false; hidden.Add(id); }
                }
                // Any exception skips the commit, so the visibility changes made in this
                // transaction do not stay.
                tr.Commit();
            }
        }
        catch { }

        ed.WriteMessage($"\n已隐藏 {hidden.Count} 个未选中对象。");

        // 4) 监听 FLATSHOT 结束 → 恢复所有被隐藏的对象
        CommandEventHandler onEnd = null;
        // One delegate serves three events; it detaches itself from all of them on the first
        // FLATSHOT outcome, so it restores only once.
        onEnd = (s, e) =>
        {
            // The queued VPOINT also raises CommandEnded; it falls through here, which keeps the
            // handler attached until FLATSHOT itself finishes.
            if (e.GlobalCommandName == "FLATSHOT")
            {
                doc.CommandEnded -= onEnd;
                doc.CommandCancelled -= onEnd;
                doc.CommandFailed -= onEnd;
                try
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (var id in hidden)
                        {
                            // Same open flags as when hiding, so entities on locked layers can be
                            // shown again.
                            var ent = tr.GetObject(id, OpenMode.ForWrite, false, true) as AcadEntity;
                            if (ent != null) ent.Visible = true;
                        }
                        tr.Commit();
                    }
                    ed.WriteMessage($"\n已恢复显示 {hidden.Count} 个隐藏对象。FLATSHOT {viewName}投影完成。");
                }
                catch { }
            }
        };
        // Hooked before the commands are queued, so the FLATSHOT outcome cannot be missed.
        doc.CommandEnded += onEnd;
        doc.CommandCancelled += onEnd;
        doc.CommandFailed += onEnd;

        // 5) VPOINT 视角方向 → 自动触发 FLATSHOT
        // _.FLATSHOT 会自动弹出对话框，用户确认后点插入位置
        ed.WriteMessage("\n已设" + viewName + "视图，FLATSHOT 对话框点『确定』→ 点插入位置（线稿会跟随光标）。");
        // The string is queued and runs after this method returns; VPOINT first sets the viewing
        // direction that FLATSHOT then projects along.
        doc.SendStringToExecute($"_.VPOINT {viewDir.X},{viewDir.Y},{viewDir.Z}\n_.FLATSHOT\n", true, false, false);
    }

    // ── 恢复被隐藏的对象
    private static void RestoreHidden(Database db, List<ObjectId> hidden)
    {
        try
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in hidden)
                {
                    // Opened with the default flags, unlike the handler's restore, so an entity on
                    // a locked layer throws and ends the whole restore without a commit.
                    var ent = tr.GetObject(id, OpenMode.ForWrite) as AcadEntity;
                    if (ent != null) ent.Visible = true;
                }
                tr.Commit();
            }
        }
        catch { }
    }

    // ── 按评分函数找得分最高的面（跳过取不到法向的面）
    private static Face? FindExtremeFace(Brep brep, Func<Face, double> score)
    {
        // Returns null when no face yields a usable normal and score.
        Face? best = null;
        double bestScore = double.MinValue;
        foreach (Face face in brep.Faces)
        {
            try
            {
                var n = BrepFaceNormal(face);
                // A near-zero normal marks a face whose direction cannot be measured; it is never
                // scored.
                if (n.Length < 1e-6) continue;
                double s = score(face);
                // Strict comparison keeps the first face reached when scores tie.
                if (s > bestScore) { bestScore = s; best = face; }
            }
            catch { }
        }
        return best;
    }

    // ── 找端面（所有点 X 相同的平面面）
    private static Face? FindEndFace(Brep brep, double targetX, double tol)
    {
        // Returns null when no face lies wholly in the X plane.
        Face? best = null;
        double bestLen = -1;
        foreach (Face face in brep.Faces)
        {
            try
            {
                var pts = new List<Point3d>();
                foreach (BoundaryLoop loop in face.Loops)
                    foreach (Edge le in loop.Edges)
                    {
                        pts.Add(le.Vertex1.Point);
                        pts.Add(le.Vertex2.Point);
                    }
                // A face with no loop edges cannot be tested and is skipped.
                if (pts.Count == 0) continue;
                bool inPlane = true;
                foreach (var p in pts)
                    if (Math.Abs(p.X - targetX) > tol) { inPlane = false; break; }
                if (!inPlane) continue;
                // Among faces in the plane, the one with the largest boundary sum wins, which
                // favours the outer end face over small coplanar pieces.
                double len = LoopLengthSum(face);
                if (len > bestLen) { bestLen = len; best = face; }
            }
            catch { }
        }
        return best;
    }

    /// <summary>
    /// Sums straight distances between each edge's two vertices, so a curved edge counts as its
    /// chord, and an edge whose vertices coincide adds zero.
    /// </summary>
    private static double LoopLengthSum(Face face)
    {
        double total = 0;
        foreach (BoundaryLoop loop in face.Loops)
            foreach (Edge le in loop.Edges)
            {
                var v = le.Vertex2.Point - le.Vertex1.Point;
                total += v.Length;
            }
        return total;
    }

    /// <summary>
    /// Draws the solid's Z-by-Y extent as four lines at Z 0 and returns how many were added, or 0
    /// after an exception.
    /// </summary>
    private static int DrawEndFrameRect(double baseX, double baseZ,
        Extents3d ext, double offsetY,
        BlockTableRecord btr, Transaction tr, bool flipZ = false)
    {
        try
        {
            double minZ = ext.MinPoint.Z, maxZ = ext.MaxPoint.Z;
            double minY = ext.MinPoint.Y, maxY = ext.MaxPoint.Y;
            // flipZ = 左/右视图: step.Z小→离眼近, 须原点在右侧(Z大侧)
            if (flipZ) baseX += (maxZ - minZ);
            var ptsArr = new[] {
                new Point3d(baseX, minY - offsetY, 0),
                new Point3d(baseX + maxZ - minZ, minY - offsetY, 0),
                new Point3d(baseX + maxZ - minZ, maxY - offsetY, 0),
                new Point3d(baseX, maxY - offsetY, 0),
                new Point3d(baseX, minY - offsetY, 0)
            };
            int cnt = 0;
            // Five points with the first repeated close the rectangle in four segments.
            for (int i = 0; i < 4; i++)
            {
                var ln = new AcadLine(ptsArr[i], ptsArr[i + 1]);
                btr.AppendEntity(ln);
                tr.AddNewlyCreatedDBObject(ln, true);
                cnt++;
            }
            return cnt;
        }
        catch { return 0; }
    }

    // ── 画侧面孔位（圆→椭圆）
    private static int DrawSideHoles(Brep brep, Extents3d ext,
        double baseZ, double baseX, double offsetY,
        BlockTableRecord btr, Transaction tr, bool flipZ = false)
    {
        int cnt = 0;
        try
        {
            foreach (Face face in brep.Faces)
            {
                var n = BrepFaceNormal(face);
                if (n.Length < 1e-6) continue;
                // Only faces whose normal is within about 26 degrees of the X axis count as side
                // faces.
                if (Math.Abs(n.X) < 0.9) continue;

                BoundaryLoop? outerLoop = null;
                double maxLen = -1;
                foreach (BoundaryLoop loop in face.Loops)
                {
                    // The longest loop by LoopLength is treated as the outer boundary; circular
                    // inner loops are taken as holes.
                    double l = LoopLength(loop);
                    if (l > maxLen) { maxLen = l; outerLoop = loop; }
                }
                foreach (BoundaryLoop loop in face.Loops)
                {
                    if (loop == outerLoop) continue;
                    if (!TryGetCircle(loop, out var center, out var radius)) continue;
                    // Z becomes the drawing's X: unflipped, center Z 20 with baseZ 10 gives 10;
                    // flipped, with max Z 50 it gives 30, measured from the far side.
                    double relZ = flipZ ? (ext.MaxPoint.Z - center.Z) : (center.Z - baseZ);
                    double sx = relZ + baseX;
                    var sc = new Point3d(sx, center.Y - offsetY, 0);
                    var normal = AcadVector3.ZAxis.GetPerpendicularVector().GetNormal();
                    var major = normal * radius;
                    // A radius ratio of 1.0 makes the ellipse a full circle of the hole's radius.
                    var ell = new Ellipse(sc, AcadVector3.ZAxis, major, 1.0, 0, Math.PI * 2);
                    btr.AppendEntity(ell);
                    tr.AddNewlyCreatedDBObject(ell, true);
                    cnt++;
                }
            }
        }
        catch { }
        return cnt;
    }

    // ── 面顶点的 axis 坐标平均值 (axis: 0=X,1=Y,2=Z)
    private static double FaceAvgCoord(Face face, int axis)
    {
        double sum = 0;
        int cnt = 0;
        foreach (BoundaryLoop loop in face.Loops)
            foreach (Edge le in loop.Edges)
            {
                var p1 = le.Vertex1.Point;
                var p2 = le.Vertex2.Point;
                // Each edge adds both its vertices, so a vertex shared by two edges is counted
                // twice in the average.
                sum += axis == 0 ? p1.X : axis == 1 ? p1.Y : p1.Z;
                sum += axis == 0 ? p2.X : axis == 1 ? p2.Y : p2.Z;
                cnt += 2;
            }
        // A face with no edges returns double.MinValue, which loses any maximum comparison.
        return cnt == 0 ? double.MinValue : sum / cnt;
    }

    // ── 投影单条边到 XY 平面（忽略 Z）
    private static int ProjectEdgeToXY(Edge edge,
        BlockTableRecord btr, Transaction tr)
    {
        // Drops Z, so the XY plane's normal is the Z axis.
        return ProjectEdgeToPlane(edge, btr, tr,
            p => new Point3d(p.X, p.Y, 0), AcadVector3.ZAxis);
    }

    // ── 通用：投影单条 BREP 边到指定平面。proj=点投影函数，planeNormal=持有平面法向
    private static int ProjectEdgeToPlane(Edge edge,
        BlockTableRecord btr, Transaction tr,
        Func<Point3d, Point3d> proj, AcadVector3 planeNormal)
    {
        try
        {
            // The edge's native curve picks the path: straight segment, full circle parallel to
            // the plane, or sampled fallback.
            var crv = Peltaren.Services.BrepGeom.NativeCurve(edge);

            if (crv is LineSegment3d ls)
            {
                var p1 = proj(ls.StartPoint);
                var p2 = proj(ls.EndPoint);
                // A segment that collapses to a point under projection, such as one running along
                // the view direction, adds nothing.
                if (p1.DistanceTo(p2) < 1e-9) return 0;
                var line = new AcadLine(p1, p2);
                btr.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
                return 1;
            }
            else if (crv is CircularArc3d arc)
            {
                // 投影后圆心
                var pc = proj(arc.Center);
                // A full circle parallel to the target plane is drawn at its true radius. Other
                // circles and partial arcs fall through to sampling.
                if (IsFullCircle(arc) && arc.Normal.IsParallelTo(planeNormal))
                {
                    // 整圆 → 椭圆（法向为 planeNormal）
                    var axis = planeNormal.GetPerpendicularVector().GetNormal() * arc.Radius;
                    // A ratio of 1.0 draws a true circle in the plane around the projected centre.
                    var ell = new Ellipse(pc, planeNormal, axis, 1.0, 0, Math.PI * 2);
                    btr.AppendEntity(ell);
                    tr.AddNewlyCreatedDBObject(ell, true);
                    return 1;
                }
            }

            // fallback: 采样点投影后连成 3D 多段线
            var projPts = new Point3dCollection();
            // Arcs not handled above and any other curve type are sampled at 17 points and joined
            // in order.
            foreach (var pt in crv.GetSamplePoints(17))
                projPts.Add(proj(pt.Point));
            if (projPts.Count < 2) return 0;
            // Left open; a closed curve's sample points already include both ends of its run.
            var pline = new Polyline3d(Poly3dType.SimplePoly, projPts, false);
            btr.AppendEntity(pline);
            tr.AddNewlyCreatedDBObject(pline, true);
            return 1;
        }
        catch { return 0; }
    }

    // ── 通用：投影一个闭合环(BoundaryLoop)到指定平面。圆型环 → 椭圆，否则 → 若干 LINE 段
    private static int ProjectLoopToPlane(BoundaryLoop loop,
        BlockTableRecord btr, Transaction tr,
        Func<Point3d, Point3d> proj, AcadVector3 planeNormal)
    {
        // Returns the number of entities added; an exception keeps the count reached so far.
        int cnt = 0;
        try
        {
            // 1) 圆型环 → 圆或椭圆
            if (TryGetCircle(loop, out var center3d, out var radius)
                && IsRoundAfterProjection(loop, proj, center3d, radius))
            {
                var c = proj(center3d);
                // A near-zero radius skips the circle branch and falls through to the general
                // path.
                if (radius > 1e-9)
                {
                    var xa = planeNormal.GetPerpendicularVector();
                    var axis = xa.GetNormal() * radius;
                    var ell = new Ellipse(c, planeNormal, axis, 1.0,
                                          0, Math.PI * 2);
                    btr.AppendEntity(ell);
                    tr.AddNewlyCreatedDBObject(ell, true);
                    return 1;
                }
            }

            // 2) 通用：收集闭合环的所有顶点（自动去重连续重复点），DouglasPeucker 化简
            var rawPts = new List<Point3d>();
            foreach (Edge le in loop.Edges)
            {
                var p1 = le.Vertex1.Point;
                var p2 = le.Vertex2.Point;
                // Edges may run against the loop, so each is oriented to continue from the previous point.
                if (rawPts.Count == 2 && rawPts[1].DistanceTo(p1) > 1e-8 && rawPts[1].DistanceTo(p2) > 1e-8)
                    rawPts.Reverse();
                // Swaps the edge when its end, not its start, meets the last collected point.
                if (rawPts.Count > 0 && rawPts[rawPts.Count - 1].DistanceTo(p1) > 1e-8
                    && rawPts[rawPts.Count - 1].DistanceTo(p2) <= 1e-8)
                { var t = p1; p1 = p2; p2 = t; }
                // Points within 1e-8 of the previous one are not added again, so shared vertices
                // appear once.
                if (rawPts.Count == 0 || rawPts[rawPts.Count - 1].DistanceTo(p1) > 1e-8)
                    rawPts.Add(p1);
                if (rawPts[rawPts.Count - 1].DistanceTo(p2) > 1e-8)
                    rawPts.Add(p2);
            }
            if (rawPts.Count > 1)
            {
                // The closing point that repeats the start is dropped, since the closed list below
                // appends it again.
                var first = rawPts[0];
                if (first.DistanceTo(rawPts[rawPts.Count - 1]) < 1e-8)
                    rawPts.RemoveAt(rawPts.Count - 1);
            }
            if (rawPts.Count < 3) return 0;

            // Tolerance 0.02 in model units removes points that lie within that distance of the
            // chord between kept neighbours.
            var simplified = DouglasPeucker(rawPts, 0.02);
            if (simplified.Count < 2) return 0;

            var closed = new List<Point3d>(simplified);
            closed.Add(closed[0]);

            // 3) 共线合并：连续同向的点合并为一个 LINE（避免凸出的细分段）
            int j;
            // Each pass starts at i, extends j across following segments parallel to the running
            // direction, and writes one line from i to j.
            for (int i = 0; i < closed.Count - 1; i = j)
            {
                j = i + 1;
                var dir0 = closed[j] - closed[i];
                while (j < closed.Count - 1)
                {
                    var dirN = closed[j + 1] - closed[j];
                    if (!IsParallel(dir0, dirN)) break;
                    // Summing segments lets the reference direction follow the merged run instead
                    // of only its first piece.
                    dir0 += dirN;
                    j++;
                }
                var a = proj(closed[i]);
                var b = proj(closed[j]);
                // Runs whose ends project onto the same point, such as edges along the view
                // direction, add no line.
                if (a.DistanceTo(b) > 1e-9)
                {
                    var ln = new AcadLine(a, b);
                    btr.AppendEntity(ln);
                    tr.AddNewlyCreatedDBObject(ln, true);
                    cnt++;
                }
            }
        }
        catch { }
        return cnt;
    }

    // ── 判定闭合环是否圆型: 收集去重顶点，至少 8 个；取最远两点中点为圆心、半距为半径，
    //    所有顶点到圆心距离与半径相差不超过 1.5% → 认为是圆
    private static bool TryGetCircle(BoundaryLoop loop, out Point3d center, out double radius)
    {
        center = default;
        radius = 0;
        try
        {
            var verts = new List<Point3d>();
            foreach (Edge le in loop.Edges)
            {
                verts.Add(le.Vertex1.Point);
                verts.Add(le.Vertex2.Point);
            }
            // 去重
            var uniq = new List<Point3d>();
            foreach (var v in verts)
                if (!uniq.Any(q => q.DistanceTo(v) < 1e-8)) uniq.Add(v);
            // Fewer than eight distinct vertices is never taken as a circle, so rectangles and
            // other small polygons fail here.
            if (uniq.Count < 8) return false;

            double maxD = 0;
            var p1 = uniq[0];
            var p2 = uniq[0];
            // The farthest pair is taken as a diameter; this compares every pair, so cost grows
            // with the square of the vertex count.
            for (int i = 0; i < uniq.Count; i++)
                for (int j = i + 1; j < uniq.Count; j++)
                {
                    var d = uniq[i].DistanceTo(uniq[j]);
                    if (d > maxD) { maxD = d; p1 = uniq[i]; p2 = uniq[j]; }
                }
            if (maxD < 1e-6) return false;
            center = new Point3d((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2, (p1.Z + p2.Z) / 2);
            radius = maxD / 2;

            foreach (var v in uniq)
                if (Math.Abs(v.DistanceTo(center) - radius) / radius > 1.5e-2)
                    return false;
            return true;
        }
        catch { return false; }
    }

    // A circular loop stays a circle only when proj keeps every vertex at the radius from the centre.
    private static bool IsRoundAfterProjection(BoundaryLoop loop, Func<Point3d, Point3d> proj, Point3d center, double radius)
    {
        // Tests both vertices of every edge against the unprojected radius; a loop seen edge-on or
        // at an angle shrinks along one axis and fails.
        var c = proj(center);
        foreach (Edge le in loop.Edges)
        {
            if (Math.Abs(proj(le.Vertex1.Point).DistanceTo(c) - radius) > radius * 1.5e-2) return false;
            if (Math.Abs(proj(le.Vertex2.Point).DistanceTo(c) - radius) > radius * 1.5e-2) return false;
        }
        return true;
    }

    // ── DouglasPeucker 折线化简（闭合多边形）
    private static List<Point3d> DouglasPeucker(List<Point3d> pts, double tol)
    {
        int n = pts.Count;
        // With fewer than three points there is nothing between the ends to remove.
        if (n < 3) return new List<Point3d>(pts);
        var keep = new bool[n];
        // Both ends are always kept; for a closed ring they are the first and last points of the
        // list, not a chosen pair.
        keep[0] = true;
        keep[n - 1] = true;
        // An explicit stack of index ranges replaces recursion, so long point lists do not deepen
        // the call stack.
        var stack = new Stack<(int, int)>();
        stack.Push((0, n - 1));
        while (stack.Count > 0)
        {
            var (s, e) = stack.Pop();
            if (e <= s + 1) continue;
            var dir = pts[e] - pts[s];
            double dirLen2 = dir.LengthSqrd;
            double maxD = 0;
            int idx = -1;
            for (int i = s + 1; i < e; i++)
            {
                double d;
                // When the range's ends coincide, distances are measured to that single point.
                if (dirLen2 < 1e-12)
                    d = pts[i].DistanceTo(pts[s]);
                else
                {
                    var ap = pts[i] - pts[s];
                    var t = ap.DotProduct(dir) / dirLen2;
                    // Distance is to the segment, not the infinite line: t outside 0..1 uses the
                    // nearer end.
                    if (t <= 0) d = pts[i].DistanceTo(pts[s]);
                    else if (t >= 1) d = pts[i].DistanceTo(pts[e]);
                    else { var proj = pts[s] + dir * t; d = pts[i].DistanceTo(proj); }
                }
                if (d > maxD) { maxD = d; idx = i; }
            }
            // The farthest point above tolerance is kept and both sides are examined; otherwise
            // the whole range reduces to its two ends.
            if (idx > 0 && maxD > tol)
            {
                keep[idx] = true;
                stack.Push((s, idx));
                stack.Push((idx, e));
            }
        }
        var out2 = new List<Point3d>();
        for (int i = 0; i < n; i++) if (keep[i]) out2.Add(pts[i]);
        return out2;
    }

    private static bool IsParallel(AcadVector3 a, AcadVector3 b)
    {
        double la = a.Length, lb = b.Length;
        // A zero-length vector counts as parallel, so degenerate segments merge into their
        // neighbours.
        if (la < 1e-9 || lb < 1e-9) return true;
        var c = a.CrossProduct(b);
        // The cross product's length over the lengths' product is the sine of the angle; below
        // 0.02 (about 1.15 degrees) counts as parallel, in either direction.
        return (c.Length / (la * lb)) < 2e-2;
    }
}
}
