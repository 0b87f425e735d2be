/*
 * Rotates one assembly step's products as a single unit inside the step view, and writes
 * hardware-position letters next to each newly placed board. TransformStep finds the step's
 * entities and splits text and circle marks from the geometry. It takes the centre of the
 * geometry's bounding box and builds one rotation about the chosen axis through that centre.
 * Geometry gets the full rotation, marks are only translated, and each board's hole and slot
 * manifests are moved with the same matrix. DrawHwLetters projects hardware tags onto the view
 * plane and gathers the 2D line segments of each laid-out piece. It tries eight positions around
 * each tag for a spot whose text rectangle crosses no segment, and otherwise places the text above
 * the box. Everything works inside the caller's Transaction, and each public entry returns a
 * readable report string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 装配步骤线稿：在步骤视图里把一步的产物整体转动 / 翻转，
    /// 并把本步新放板的关位字母画进步骤视图。
    /// </summary>
    internal static partial class StepLineArt
    {
        /// <summary>
        /// 第 stepNo 步：把这一步的板、孔 / 槽清单和标注**整体**绕 axis 转 degrees 度（逆时针为正）。
        /// 转动中心是本步图形产物的包围盒中心；标注（DBText / Circle）只跟着搬位置、姿态不动。
        /// 每块板上的孔 / 槽清单也跟着转。
        /// </summary>
        private static string TransformStep(Database db, Transaction tr, int stepNo, Vector3d axis, string axisName,
                                            double degrees, string verb, string whyInPlace)
        {
            var sb = new System.Text.StringBuilder();
            // Bails out early with an explanatory report when the step number cannot be matched to
            // products, so nothing is opened for write.
            if (!TryGetStepProducts(db, tr, stepNo, out var boards, out var layoutProducts))
            {
                sb.AppendLine("没有" + verb + " —— 图上找不到第 " + stepNo + " 步的产物。");
                sb.AppendLine("  证据：`第" + stepNo + "步` 标记与 PELTAREN_STEP 层的产物对不上。");
                sb.AppendLine("  你要做的：先按「刷 新」看这一行还在不在；不在了就重做这一步。");
                return sb.ToString();
            }

            // 标注（DBText / Circle）跟着整步搬位置，但不参与产物包围盒。
            var group = new List<ObjectId>(boards.Count + layoutProducts.Count);
            group.AddRange(boards);
            group.AddRange(layoutProducts);
            // A product that cannot be opened, or is erased, stays in productsForExtents, because
            // markIsCircle is still false when the catch swallows the error.
            var markOnly = new List<ObjectId>(group.Count);
            var productsForExtents = new List<ObjectId>();
            foreach (var id in group)
            {
                var markIsCircle = false;
                try
                {
                    if (tr.GetObject(id, OpenMode.ForRead, false) is Entity e && !e.IsErased)
                        markIsCircle = e is DBText || e is Circle;
                }
                catch { }
                if (markIsCircle)
                    markOnly.Add(id);
                else
                    productsForExtents.Add(id);
            }

            // 包围盒优先只量可见的板（Solid3d）；没有板时退回可见的图形产物，
            // 再没有才退回整批。
            var extentSource = productsForExtents.Count > 0 ? productsForExtents : group;
            var solidSubset = new List<ObjectId>();
            var visibleExtentSubset = new List<ObjectId>();
            foreach (var id in extentSource)
            {
                try
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead, false) is Entity entity)
                        || entity.IsErased
                        || !entity.Visible)
                        continue;
                    visibleExtentSubset.Add(id);
                    if (entity is Solid3d)
                        solidSubset.Add(id);
                }
                catch { }
            }

            // Three-level fallback: visible Solid3d boards first, then any visible product, then
            // the unfiltered source list. Hidden or erased items therefore do not skew the centre
            // unless nothing else exists.
            var extentSubset = solidSubset.Count > 0 ? solidSubset
                              : visibleExtentSubset.Count > 0 ? visibleExtentSubset
                              : extentSource;

            if (!CommandsPanelIso.TryGetGroupExtents(tr, extentSubset, out Extents3d ext))
            {
                sb.AppendLine("没有" + verb + " —— 第 " + stepNo + " 步的产物量不到包围盒（可能刚被删掉或撤掉了）。");
                sb.AppendLine("  你要做的：按「刷 新」重新读一次图。");
                return sb.ToString();
            }

            // The pivot is the box centre, so the step turns in place. For example, extents
            // (0,0,0)–(100,40,20) give the centre (50,20,10).
            var c = new Point3d((ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
                                (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5,
                                (ext.MinPoint.Z + ext.MaxPoint.Z) * 0.5);
            // Converts degrees to radians for Matrix3d.Rotation: 90 becomes π/2. The axis passes
            // through c rather than the world origin.
            var m = Matrix3d.Rotation(degrees * Math.PI / 180.0, axis, c);

            // 标注只跟着位置变，不改角度。
            CommandsPanelIso.ApplyMatrixToGroup(tr, productsForExtents, m);
            // Marks get only the displacement that m gives their anchor, so text stays horizontal
            // and circles stay round. Their count feeds the report.
            int marksMoved = ApplyMarkMoveToGroup(tr, markOnly, m);

            int refit = 0;
            // Uses the same matrix m so that each board's hole and slot manifest stays aligned
            // with its rotated solid. refit counts only boards that opened as Solid3d and whose
            // two manifest moves did not throw.
            foreach (var id in boards)
            {
                try
                {
                    if (tr.GetObject(id, OpenMode.ForWrite, false) is not Solid3d h) continue;
                    Commands3D.MoveHoleManifestWith(h, m);
                    Commands3D.MoveSlotManifestWith(h, m);
                    refit++;
                }
                catch { /* ignore 单块 */ }
            }
            // Invariant culture with "0.##" prints 90 as "90" and 22.5 as "22.5", whatever the
            // locale's decimal separator is.
            var degText = degrees.ToString("0.##", CultureInfo.InvariantCulture);
            sb.AppendLine("已把第 " + stepNo + " 步整体" + verb + "了 " + degText + "°。");
            sb.AppendLine("  证据：本步 " + boards.Count + " 块板副本 ＋ "
                          + (productsForExtents.Count - boards.Count) + " 个图形产物（虚线等）跟着" + verb + "了；"
                          + marksMoved + " 个标注（板号 / 步骤标记 / 圈）只跟着搬了位置、姿态没动 —— 文字仍是横排、圈仍是正圆；其中 " + refit + " 块板上的孔 / 槽清单也跟着" + verb + "了。");
            sb.AppendLine("  结论 · 绕的是「" + axisName + "」、中心是本步图形产物的「包围盒中心」 —— " + whyInPlace);
            sb.AppendLine("  你要做的：不对就按 U —— 一次" + verb + "就是一个操作，U 一下整步一起回去。");
            return sb.ToString();
        }

        /// <summary>
        /// 只换位置、不换姿态：标注（DBText 取锚点、Circle 取圆心）按 <paramref name="m"/> 算出新位置，
        /// 再按位移整体平移 —— 文字永远横排、圈永远是正圆。
        /// </summary>
        private static int ApplyMarkMoveToGroup(Transaction tr, List<ObjectId> ids, Matrix3d m)
        {
            // A null or empty list moves nothing and returns 0.
            if (ids == null || ids.Count == 0) return 0;
            int moved = 0;
            foreach (var id in ids)
            {
                try
                {
                    if (tr.GetObject(id, OpenMode.ForWrite, false) is not Entity e || e.IsErased) continue;
                    Point3d anchor;
                    // Only DBText (through AnchorOf) and Circle (its centre) have an anchor; any
                    // other entity type is skipped without counting.
                    if (e is DBText dt) anchor = AnchorOf(dt);
                    else if (e is Circle c) anchor = c.Center;
                    else continue;

                    var after = anchor.TransformBy(m);
                    // The displacement is the anchor's position after m minus its position before.
                    // For example, rotating 90° about Z at the origin sends (10,0,0) to (0,10,0),
                    // giving d = (−10,10,0).
                    var d = new Vector3d(after.X - anchor.X, after.Y - anchor.Y, after.Z - anchor.Z);
                    // A mark whose anchor does not move, such as one lying on the rotation axis,
                    // is left untouched and not counted as moved.
                    if (Math.Abs(d.X) < 1e-12 && Math.Abs(d.Y) < 1e-12 && Math.Abs(d.Z) < 1e-12) continue;

                    // Applying a pure displacement instead of m is what keeps the mark's
                    // orientation unchanged.
                    e.TransformBy(Matrix3d.Displacement(d));
                    moved++;
                }
                catch { /* 单个标注坏了不挡住整步 */ }
            }
            return moved;
        }

        /// <summary>
        /// 第 stepNo 步：把这一步的板、孔 / 槽清单和标注**整体**绕「世界 Z 轴」转 degrees 度（逆时针为正）。
        /// 不对就按 U —— 一次转就是一个操作。
        /// </summary>
        public static string RotateStep(Database db, Transaction tr, int stepNo, double degrees)
            => TransformStep(db, tr, stepNo, new Vector3d(0.0, 0.0, 1.0), RotateStepAxisNameZ, degrees, "转",
                "所以是原地转，不会跑到图外；转完互相对位一点没变（板与板、板与标注都还是原来的关系，只是标注的姿态不跟着转）。");

        /// <summary>
        /// 第 stepNo 步：把这一步的板、孔 / 槽清单和标注**整体**绕「世界 X 轴」转 90°，
        /// 换掉的是哪一面朝上。
        /// </summary>
        public static string FlipStepX(Database db, Transaction tr, int stepNo)
            => TransformStep(db, tr, stepNo, FlipStepAxisX, FlipStepAxisNameX, 90.0, "转",
                "所以是绕图形产物的中心转，不会跑出图外；转完互相对位一点没变（板与板、板与标注都还是原来的关系，只是标注的姿态不跟着转），换掉的只是哪一面朝上 —— 绕世界 X 轴立起来的是「深度」方向。");

        /// <summary>
        /// 第 stepNo 步：把这一步的板、孔 / 槽清单和标注**整体**绕「世界 Y 轴」转 90°，
        /// 换掉的是哪一面朝上。
        /// </summary>
        public static string FlipStepY(Database db, Transaction tr, int stepNo)
            => TransformStep(db, tr, stepNo, FlipStepAxisY, FlipStepAxisNameY, 90.0, "转",
                "所以是绕图形产物的中心转，不会跑出图外；转完互相对位一点没变（板与板、板与标注都还是原来的关系，只是标注的姿态不跟着转），换掉的只是哪一面朝上 —— 绕世界 Y 轴立起来的是「长度」方向。");

        // 把三维点投影到 right / up 两个方向组成的平面上（z 置 0）。
        private static Point3d Project(Point3d p, Vector3d right, Vector3d up)
            => new Point3d(p.X * right.X + p.Y * right.Y + p.Z * right.Z,
                           p.X * up.X + p.Y * up.Y + p.Z * up.Z, 0.0);

        /// <summary>
        /// 把本步每块板的关位字母画进步骤视图。
        /// <para>模式 0：不画；模式 1：每个新放的关位单独一个字母；其他：同种关位合并成「字母×数量」。
        /// 之前步骤已放过的关位（Earlier）跳过。</para>
        /// </summary>
        /// <returns>已画的关位字数。</returns>
        private static int DrawHwLetters(Database db, Transaction tr, BlockTableRecord ms,
            List<Laid> laid, Dictionary<int, List<HwTag>> tags, Vector3d right, Vector3d up,
            out int blocked, out int earlierSkipped)
        {
            int tot = 0;
            blocked = 0;
            earlierSkipped = 0;

            int mode;
            // A failure reading the setting is treated as mode 0, so no letters are drawn and
            // nothing is written to the drawing.
            try { mode = PluginSettings.StepHwNo; }
            catch { mode = 0; }
            if (mode <= 0) return 0;

            // The layer is created with colour index 7 and a Continuous linetype. A failure here
            // is tolerated, and AddHwLetter then reports false for each letter.
            try { CommandsPanelIso.EnsureLayer(db, tr, HwNoLayer, 7, "Continuous", -1.0); }
            catch { /* 层开不出来 · 后面 AddHwLetter 会失败 */ }

            for (int i = 0; i < laid.Count; i++)
            {
                var lp = laid[i];
                // A laid-out piece with no tag list, or an empty one, gets no letters.
                if (!tags.TryGetValue(lp.No, out var plates) || plates == null || plates.Count == 0) continue;
                // Offset between the piece's laid-out centre and its original centre. It is added
                // to every projected tag point and box so the letters follow the piece to its new
                // spot.
                double dx = lp.NewCx - lp.Cx, dy = lp.NewCy - lp.Cy;

                var pts = new List<Point3d>();
                var boxes = new List<double[]>();
                for (int k = 0; k < plates.Count; k++)
                {
                    var p = Project(plates[k].P, right, up);
                    pts.Add(new Point3d(p.X + dx, p.Y + dy, 0.0));
                    double[] box = null;
                    if (plates[k].HasBox)
                    {
                        // Both box corners are projected and then re-sorted with Min and Max,
                        // because projection can swap which corner is smaller. The box is stored
                        // as {minX, minY, maxX, maxY}.
                        var a = Project(plates[k].BoxMin, right, up);
                        var b = Project(plates[k].BoxMax, right, up);
                        box = new[] { Math.Min(a.X, b.X) + dx, Math.Min(a.Y, b.Y) + dy,
                                      Math.Max(a.X, b.X) + dx, Math.Max(a.Y, b.Y) + dy };
                    }
                    boxes.Add(box);
                }
                var segs = new List<double[]>();
                // The segments are the obstacles for placing letters. If collecting them fails,
                // segs may be partial or empty; an empty list lets PickSpot accept its first
                // direction.
                try { CollectSegs2D(tr, lp.Ids, segs, 0); } catch { /* 量不出产物线 · 退回去扣板身 */ }

                if (mode == 1)
                {
                    // 每个新放的关位单独一个字母。
                    for (int k = 0; k < plates.Count; k++)
                    {
                        if (plates[k].Earlier) { earlierSkipped++; continue; }
                        string letter = HwLetterOf(plates[k].Kind);
                        if (letter.Length == 0) continue;
                        var spot = PickSpot(segs, boxes[k], pts[k], letter);
                        // When all eight directions are blocked, the letter is still drawn at the
                        // fallback spot, and blocked records how often that happened.
                        if (spot == null) { blocked++; spot = FallbackSpot(boxes[k], pts[k]); }
                        if (AddHwLetter(tr, ms, new Point3d(spot[0], spot[1], 0.0), letter)) tot++;
                    }
                    continue;
                }

                // 同种关位合并成一个「字母×数量」。
                var order = new List<string>();
                var groups = new Dictionary<string, List<int>>();
                // Groups tags by kind, with null treated as "". The order list keeps the order in
                // which each kind first appears. For example, kinds [P, Q, P] give P → {0, 2} and
                // Q → {1}.
                for (int k = 0; k < plates.Count; k++)
                {
                    string kind = plates[k].Kind ?? "";
                    if (!groups.TryGetValue(kind, out var list))
                    {
                        list = new List<int>();
                        groups[kind] = list;
                        order.Add(kind);
                    }
                    list.Add(k);
                }

                for (int gi = 0; gi < order.Count; gi++)
                {
                    string kind = order[gi];
                    var idx = groups[kind];
                    // 只算本步新放的关位。
                    var fresh = new List<int>();
                    for (int j = 0; j < idx.Count; j++) if (!plates[idx[j]].Earlier) fresh.Add(idx[j]);
                    // Tags already placed in earlier steps are dropped from the count. If P's
                    // second tag were Earlier, P would print as its letter followed by ×1, and
                    // earlierSkipped would rise by 1.
                    earlierSkipped += idx.Count - fresh.Count;
                    if (fresh.Count == 0) continue;
                    string text = HwLetterOf(kind) + "×" + fresh.Count;
                    double[] spot = null;
                    int use = fresh[0];
                    // Tries each fresh tag of the kind as the reference point until one yields a
                    // free spot. After a full miss, use holds the last tag tried, and the fallback
                    // is placed at that tag.
                    for (int j = 0; j < fresh.Count && spot == null; j++)
                    {
                        use = fresh[j];
                        spot = PickSpot(segs, boxes[use], pts[use], text);
                    }
                    if (spot == null) { blocked++; spot = FallbackSpot(boxes[use], pts[use]); }
                    if (AddHwLetter(tr, ms, new Point3d(spot[0], spot[1], 0.0), text)) tot++;
                }
            }
            // The return value counts drawn texts. In grouped mode one text can stand for several
            // hardware positions.
            return tot;
        }

        /// <summary>关位字的半宽：按字数粗估（0.72 字宽系数），至少 11。</summary>
        private static double TextHalfW(string s)
        {
            if (string.IsNullOrEmpty(s)) return 11.0;
            // This is a rough width estimate: character count × letter height × 0.72. The half
            // width never drops below 11, the same value PickSpot uses for the half height.
            double wid = s.Length * HwLetterH * 0.72;
            return Math.Max(11.0, wid * 0.5);
        }

        /// <summary>
        /// 挑关位放字处：按 8 个方向依次试，文字矩形不碰任何线段就用它。
        /// </summary>
        /// <returns>{x,y}；8 个方向都撞线时返回 null。</returns>
        private static double[] PickSpot(List<double[]> segs, double[] box, Point3d pt, string text)
        {
            double px = pt.X, py = pt.Y;
            double bw = 0.0, bh = 0.0;
            // When the tag has a box, the search is centred on the box, and the box half-extents
            // push the text clear of it. Without a box, it centres on the tag point with zero
            // extents.
            if (box != null)
            {
                px = (box[0] + box[2]) * 0.5;
                py = (box[1] + box[3]) * 0.5;
                bw = Math.Abs(box[2] - box[0]) * 0.5;
                bh = Math.Abs(box[3] - box[1]) * 0.5;
            }
            double halfW = TextHalfW(text);
            double halfH = 11.0;

            for (int si = 0; si < 8; si++)
            {
                double ux = HwDirX[si], uy = HwDirY[si];
                // The offset clears the box along the dominant axis of the direction, then adds
                // the gap and the text's half size on that axis. For direction (0,1) and a box
                // half-height of 20, d = 20 + HwLetterGap + 11.
                double d = Math.Max(Math.Abs(ux) * bw, Math.Abs(uy) * bh)
                         + HwLetterGap + (Math.Abs(uy) > 0.5 ? halfH : halfW);
                double tx = px + ux * d, ty = py + uy * d;
                // With no segments to test, the first direction is accepted immediately.
                if (segs == null || segs.Count == 0) return new[] { tx, ty };
                if (!RectBlocked(segs, tx - halfW, ty - halfH, tx + halfW, ty + halfH)) return new[] { tx, ty };
            }
            return null;
        }

        /// <summary>退回关位（8 方向都撞线）：板身上沿之上，间距 7 + 字半高 11。</summary>
        private static double[] FallbackSpot(double[] box, Point3d pt)
        {
            double px = pt.X, py = pt.Y;
            double bh = 0.0;
            if (box != null)
            {
                px = (box[0] + box[2]) * 0.5;
                py = (box[1] + box[3]) * 0.5;
                bh = Math.Abs(box[3] - box[1]) * 0.5;
            }
            // Places the point straight above the box's top edge, or above the tag point itself
            // when there is no box, with no collision check.
            return new[] { px, py + bh + HwLetterGap + 11.0 };
        }

        /// <summary>矩形与任一线段是否相交（先比外包盒，再 Liang-Barsky 裁剪）。</summary>
        private static bool RectBlocked(List<double[]> segs, double rx0, double ry0, double rx1, double ry1)
        {
            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                double minX = Math.Min(s[0], s[2]), maxX = Math.Max(s[0], s[2]);
                double minY = Math.Min(s[1], s[3]), maxY = Math.Max(s[1], s[3]);
                // A cheap rejection test: the exact clip runs only when the segment's own bounding
                // box overlaps the rectangle.
                if (maxX < rx0 || minX > rx1 || maxY < ry0 || minY > ry1) continue;
                if (SegHitsRect(s[0], s[1], s[2], s[3], rx0, ry0, rx1, ry1)) return true;
            }
            return false;
        }

        /// <summary>Liang-Barsky：一段线是否穿进了轴向矩形。</summary>
        private static bool SegHitsRect(double x1, double y1, double x2, double y2,
                                        double rx0, double ry0, double rx1, double ry1)
        {
            double t0 = 0.0, t1 = 1.0, dx = x2 - x1, dy = y2 - y1;
            // Each pair (p, q) is one rectangle edge (left, right, bottom, top). The segment is
            // parameterised as start + t·(dx,dy), and the entry range t0 and exit range t1 start
            // at [0,1].
            var pv = new[] { -dx, dx, -dy, dy };
            var qv = new[] { x1 - rx0, rx1 - x1, y1 - ry0, ry1 - y1 };
            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to an edge misses if it lies outside that edge (q < 0);
                // otherwise that edge puts no limit on t.
                if (Math.Abs(pv[i]) < 1e-12) { if (qv[i] < 0) return false; continue; }
                double r = qv[i] / pv[i];
                // A negative p means the segment enters across this edge, which raises t0; a
                // positive p means it leaves, which lowers t1. If the range becomes empty, there
                // is no hit. For example, (−5,5)–(5,5) against 0..10 gives t0 = 0.5, t1 = 1, so it
                // hits.
                if (pv[i] < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
                else { if (r < t0) return false; if (r < t1) t1 = r; }
            }
            return true;
        }

        /// <summary>
        /// 把图形部件拆成二维线段表：直线 / 多段线逐段，块参照递归展开，其他实体用外包盒四边代替。
        /// <para>每段 {x1,y1,x2,y2}；depth 限制块嵌套深度。</para>
        /// </summary>
        private static void CollectSegs2D(Transaction tr, List<ObjectId> ids, List<double[]> segs, int depth)
        {
            // Block nesting is followed only while depth ≤ 3, which covers the top level plus
            // three nested levels. Deeper contents add no segments.
            if (ids == null || depth > 3) return;
            for (int i = 0; i < ids.Count; i++)
            {
                Entity e;
                try { e = tr.GetObject(ids[i], OpenMode.ForRead, false) as Entity; }
                catch { continue; }
                if (e == null || e.IsErased) continue;
                if (e is BlockReference br)
                {
                    BlockTableRecord def = null;
                    try { def = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord; }
                    catch { def = null; }
                    if (def == null) continue;
                    var inner = new List<ObjectId>();
                    // The entities of the block definition are gathered and recursed into, as they
                    // are stored in the definition.
                    foreach (ObjectId bid in def) inner.Add(bid);
                    CollectSegs2D(tr, inner, segs, depth + 1);
                }
                else if (e is Line ln)
                    segs.Add(new[] { ln.StartPoint.X, ln.StartPoint.Y, ln.EndPoint.X, ln.EndPoint.Y });
                else if (e is Polyline pl)
                {
                    try
                    {
                        int n = pl.NumberOfVertices;
                        // Adds one segment per consecutive vertex pair. A closed polyline with
                        // more than two vertices also gets a closing segment from the last vertex
                        // back to the first.
                        for (int s = 0; s + 1 < n; s++)
                        {
                            var a = pl.GetPoint3dAt(s);
                            var b = pl.GetPoint3dAt(s + 1);
                            segs.Add(new[] { a.X, a.Y, b.X, b.Y });
                        }
                        if (pl.Closed && n > 2)
                        {
                            var a = pl.GetPoint3dAt(n - 1);
                            var b = pl.GetPoint3dAt(0);
                            segs.Add(new[] { a.X, a.Y, b.X, b.Y });
                        }
                    }
                    catch { }
                }
                else
                {
                    // 其他实体（圆弧 / 文字 / …）：用外包盒四边代表。
                    try
                    {
                        // Only X and Y of the extents are used. An entity whose box has no size in
                        // either direction, such as a point, adds nothing.
                        var ext = e.GeometricExtents;
                        double x0 = ext.MinPoint.X, y0 = ext.MinPoint.Y, x1 = ext.MaxPoint.X, y1 = ext.MaxPoint.Y;
                        if (Math.Abs(x1 - x0) < 1e-9 && Math.Abs(y1 - y0) < 1e-9) continue;
                        segs.Add(new[] { x0, y0, x1, y0 });
                        segs.Add(new[] { x1, y0, x1, y1 });
                        segs.Add(new[] { x1, y1, x0, y1 });
                        segs.Add(new[] { x0, y1, x0, y0 });
                    }
                    catch { }
                }
            }
        }

        /// <summary>在关位图层上写一个居中对齐的关位字。</summary>
        private static bool AddHwLetter(Transaction tr, BlockTableRecord ms, Point3d at, string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            // Z is forced to 0, and the text is centred horizontally and vertically on this point.
            var alignPt = new Point3d(at.X, at.Y, 0.0);
            try
            {
                var txt = new DBText { Height = HwLetterH, TextString = s, Layer = HwNoLayer };
                txt.HorizontalMode = TextHorizontalMode.TextCenter;
                txt.VerticalMode = TextVerticalMode.TextVerticalMid;
                txt.AlignmentPoint = alignPt;
                ms.AppendEntity(txt);
                tr.AddNewlyCreatedDBObject(txt, true);
                // The alignment point is assigned again after the text has been added to model
                // space and the transaction.
                txt.AlignmentPoint = alignPt;
                return true;
            }
            catch { return false; }
        }

        /// <summary>把 kind 在 StepHardware.AllKeys 里的下标 n（0-based）映射成字母：0 A、1 B …；找不到返回「?」。</summary>
        public static string HwLetterOf(string kind)
        {
            // An empty or null kind gives an empty string; mode 1 skips such tags.
            if (string.IsNullOrEmpty(kind)) return "";
            var keys = StepHardware.AllKeys;
            for (int i = 0; i < keys.Length; i++)
                if (string.Equals(keys[i], kind, StringComparison.Ordinal))
                    return ((char)('A' + i)).ToString();
            return "?";
        }
    }
}
