/*
 * Turns a step group's extra 3D annotations (lines, circles, texts) into flat 2D entities in model
 * space by projecting them onto the right/up plane. Lines are split into visible and hidden parts
 * by casting rays along the view direction from sample points against the axis-aligned boxes of
 * the solids. Circles centred on key-text anchors become rings with a masking wipeout. Key texts
 * and rings at anchors of solids installed in earlier steps are dropped; those anchors come from
 * InstalledBeforeByStep feeding OldBoardAnchors. The first non-key text is returned as a tag id
 * that PlaceStepTag then centres below the step's combined extents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace Peltaren.Services
{
    internal static partial class StepLineArt
    {
        /// <summary>
        /// Makes two passes over g.Extras and returns the new entity ids in creation order. The out
        /// counters report rings drawn, circles skipped as holes, hidden line runs, and key texts
        /// and rings dropped as old.
        /// </summary>
        static List<ObjectId> RebuildExtras(Database db, Transaction tr, BlockTableRecord ms,
            Group g, Vector3d right, Vector3d up, Vector3d view, List<Extents3d> boxes,
            List<Point3d> oldAnchors,
            out int rings, out int skipHole, out int hidden, out int oldKeys, out int oldRings,
            out ObjectId tagId)
        {
            // Out parameters must be set before any early exit, so every counter starts at zero
            // here.
            rings = 0; skipHole = 0; hidden = 0; oldKeys = 0; oldRings = 0;
            tagId = ObjectId.Null;
            var created = new List<ObjectId>();
            var keepAnchors = new List<Point3d>();
            // The first pass only gathers key-text anchors. A circle is then recognised as a ring
            // wherever its text sits in Extras, before or after it.
            foreach (var oid in g.Extras)
            {
                Entity src;
                // Ids that cannot be opened are skipped silently in both passes.
                try { src = tr.GetObject(oid, OpenMode.ForRead, false) as Entity; } catch { continue; }
                if (src == null || src.IsErased) continue;
                var dbt = src as DBText;
                if (dbt != null && IsKeyText(dbt.TextString)) keepAnchors.Add(AnchorOf(dbt));
            }
            foreach (var oid in g.Extras)
            {
                Entity src;
                try { src = tr.GetObject(oid, OpenMode.ForRead, false) as Entity; } catch { continue; }
                if (src == null || src.IsErased) continue;
                try
                {
                    if (src is Line line)
                    {
                        int hs;
                        // The spans are fractions of the 3D line (0 = start, 1 = end) that stay
                        // visible; hs counts hidden runs.
                        var visSpans = VisibleByView(line.StartPoint, line.EndPoint, view, boxes, out hs);
                        hidden += hs;
                        var start = line.StartPoint;
                        var ldir = line.EndPoint - start;
                        foreach (var sp in visSpans)
                        {
                            // Example: T0 = 0.25 on a line from (0,0,0) to (100,0,0) projects the
                            // point (25,0,0).
                            var p0 = Project(start + ldir * sp.T0, right, up);
                            var p1 = Project(start + ldir * sp.T1, right, up);
                            // A span that collapses after projection, as on a line running along
                            // the view, is not drawn.
                            if (p0.DistanceTo(p1) < 1e-9) continue;
                            var seg = new Line(p0, p1);
                            // Linetype copying is guarded so a linetype that cannot be assigned
                            // leaves the default instead of losing the segment.
                            try { if (!string.IsNullOrEmpty(line.Linetype)) seg.Linetype = line.Linetype; } catch { }
                            try { if (line.LinetypeScale > 0) seg.LinetypeScale = line.LinetypeScale; } catch { }
                            ms.AppendEntity(seg); tr.AddNewlyCreatedDBObject(seg, true);
                            seg.Layer = LineLayer;
                            created.Add(seg.ObjectId);
                        }
                        // 부품에 가려진 구간은 얇은 선(HiddenLayer)으로 이어서 부드럽게 표시한다.
                        foreach (var hsp in HiddenSpansOf(visSpans))
                        {
                            var q0 = Project(start + ldir * hsp.T0, right, up);
                            var q1 = Project(start + ldir * hsp.T1, right, up);
                            if (q0.DistanceTo(q1) < 1e-9) continue;
                            var seg = new Line(q0, q1);
                            try { if (!string.IsNullOrEmpty(line.Linetype)) seg.Linetype = line.Linetype; } catch { }
                            try { if (line.LinetypeScale > 0) seg.LinetypeScale = line.LinetypeScale; } catch { }
                            ms.AppendEntity(seg); tr.AddNewlyCreatedDBObject(seg, true);
                            seg.Layer = HiddenLayer;
                            created.Add(seg.ObjectId);
                        }
                    }
                    else if (src is Circle circle)
                    {
                        // A circle counts as a ring only if its centre matches a key-text anchor
                        // within 1e-6 on every axis. Any other circle is counted in skipHole and
                        // not redrawn.
                        if (IsAtAnchor(circle.Center, keepAnchors))
                        {
                            // This uses the looser 1e-3 tolerance of IsNearAny against centres of
                            // earlier-installed solids.
                            if (IsNearAny(circle.Center, oldAnchors)) { oldRings++; continue; }
                            var cc = Project(circle.Center, right, up);
                            // The ring lies in the XY plane after projection, so its normal is Z
                            // and its radius is copied unchanged.
                            var nc = new Circle(cc, Vector3d.ZAxis, circle.Radius);
                            ms.AppendEntity(nc); tr.AddNewlyCreatedDBObject(nc, true);
                            nc.Layer = LineLayer;
                            created.Add(nc.ObjectId);
                            rings++;
                            try
                            {
                                var wipe = new Wipeout();
                                var pts = new Point2dCollection();
                                // The loop runs to i <= seg, so it makes 33 points and the last
                                // one repeats the first, closing the boundary.
                                const int seg = 32;
                                for (int i = 0; i <= seg; i++)
                                {
                                    double ang = 2 * Math.PI * i / seg;
                                    pts.Add(new Point2d(cc.X + circle.Radius * Math.Cos(ang),
                                                        cc.Y + circle.Radius * Math.Sin(ang)));
                                }
                                wipe.SetFrom(pts, Vector3d.ZAxis);
                                wipe.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                                    ColorMethod.ByBlock, 0);
                                ms.AppendEntity(wipe); tr.AddNewlyCreatedDBObject(wipe, true);
                                wipe.Layer = LineLayer;
                                created.Add(wipe.ObjectId);
                                // The draw order table belongs to model space and is opened for
                                // write only once a wipeout exists.
                                var odt = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
                                // The wipeout goes just below the ring in the draw order so it masks
                                // lines drawn earlier but never covers the ring or its number.
                                odt.MoveBelow(new ObjectIdCollection { wipe.ObjectId }, nc.ObjectId);
                            }
                            catch { }
                        }
                        else skipHole++;
                    }
                    else if (src is DBText t)
                    {
                        // Only key texts at old anchors are dropped; other texts are always
                        // copied.
                        if (IsKeyText(t.TextString) && IsNearAny(AnchorOf(t), oldAnchors)) { oldKeys++; continue; }
                        var pc = Project(AnchorOf(t), right, up);
                        var dt = new DBText { Height = t.Height, TextString = t.TextString };
                        // Left/baseline text is placed by Position; any other alignment is placed
                        // by AlignmentPoint, matching AnchorOf.
                        bool hasAlign2 = t.HorizontalMode != TextHorizontalMode.TextLeft ||
                                         t.VerticalMode != TextVerticalMode.TextBase;
                        if (hasAlign2)
                        {
                            dt.HorizontalMode = t.HorizontalMode;
                            dt.VerticalMode = t.VerticalMode;
                        }
                        ms.AppendEntity(dt); tr.AddNewlyCreatedDBObject(dt, true);
                        dt.Layer = LineLayer;
                        if (hasAlign2) dt.AlignmentPoint = pc; else dt.Position = pc;
                        created.Add(dt.ObjectId);
                        // Only the first non-key text becomes the tag; later ones are copied but
                        // not tracked.
                        if (!IsKeyText(t.TextString) && tagId.IsNull) tagId = dt.ObjectId;
                    }
                }
                catch { }
            }
            // Key texts go to the top so a ring wipeout added after them does not cover them.
            try
            {
                // Created ids are reopened to pick out the key texts among them.
                var keyIds = new ObjectIdCollection();
                foreach (var id in created)
                    if (tr.GetObject(id, OpenMode.ForRead) is DBText kt && IsKeyText(kt.TextString)) keyIds.Add(id);
                // Reordering happens only when at least one ring, and so one wipeout, was drawn.
                if (rings > 0 && keyIds.Count > 0)
                    ((DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite)).MoveToTop(keyIds);
            }
            catch { }
            return created;
        }

        /// <summary>
        /// Builds world-space axis-aligned boxes of the solids for ray tests. A null list gives no
        /// boxes, and entities whose extents throw are left out.
        /// </summary>
        static List<Extents3d> CollectSolidBoxes(Database db, Transaction tr, List<ObjectId> solids)
        {
            var boxes = new List<Extents3d>();
            if (solids == null) return boxes;
            foreach (var oid in solids)
            {
                Entity e;
                try { e = tr.GetObject(oid, OpenMode.ForRead, false) as Entity; } catch { continue; }
                if (e == null || e.IsErased) continue;
                try { boxes.Add(e.GeometricExtents); } catch { }
            }
            return boxes;
        }

        /// <summary>
        /// Samples n+1 points along a–b and tests whether each is hidden. Each change between
        /// neighbouring samples is narrowed by bisection, and the pieces between boundaries
        /// alternate hidden and visible, starting from the first sample. Example: boundaries 0.3
        /// and 0.6 with a visible start give visible [0,0.3], one hidden run, and visible [0.6,1].
        /// </summary>
        static List<StepAssembly.SegSpan> VisibleByView(
            Point3d a, Point3d b, Vector3d view, List<Extents3d> boxes, out int hiddenSegs)
        {
            hiddenSegs = 0;
            var spans = new List<StepAssembly.SegSpan>();
            Vector3d cameraDir;
            // A zero view vector makes GetNormal throw. The zero default then sends the whole line
            // down the fully visible path.
            try { cameraDir = view.GetNormal(); } catch { cameraDir = default; }
            // With nothing to occlude, or no direction, the whole line is one visible span.
            if (boxes == null || boxes.Count == 0 || cameraDir.Length < 1e-9)
            {
                spans.Add(new StepAssembly.SegSpan(0, 1));
                return spans;
            }
            // 400 steps means a sample every 0.0025 of the line. Only changes seen between
            // neighbouring samples are refined.
            int n = 400;
            double segLen = 0;
            try { segLen = a.DistanceTo(b); } catch { }
            var h = new bool[n + 1];
            for (int i = 0; i <= n; i++)
                h[i] = HiddenAt(a, b, i / (double)n, cameraDir, boxes);
            // 뷰별 갈라진 자리(boundaries)를 먼저 모음.
            var boundaries = new List<double>();
            for (int i = 1; i <= n; i++)
            {
                if (h[i] == h[i - 1]) continue;
                // The state before the change is kept on the lo side, so hi ends just past the
                // boundary.
                bool solid = h[i - 1];
                double lo = (i - 1) / (double)n, hi = i / (double)n;
                for (int it = 0; it < MaxSoloPerStep; it++)
                {
                    double mid = (lo + hi) * 0.5;
                    if (HiddenAt(a, b, mid, cameraDir, boxes) == solid) lo = mid; else hi = mid;
                }
                boundaries.Add(hi);
            }
            double a0 = 0;
            bool solid0 = h[0];
            // Running k one past the last boundary closes the final piece at 1.0.
            for (int k = 0; k <= boundaries.Count; k++)
            {
                double b0 = k < boundaries.Count ? boundaries[k] : 1.0;
                // Near-empty pieces add nothing, but the state still toggles so later pieces keep
                // alternating correctly.
                if (b0 > a0 + 1e-6)
                {
                    if (solid0) hiddenSegs++;
                    else if (segLen <= 0 || (b0 - a0) * segLen >= 0.5) spans.Add(new StepAssembly.SegSpan(a0, b0));
                }
                a0 = b0;
                solid0 = !solid0;
            }
            return spans;
        }

        /// <summary>
        /// A point counts as hidden when the ray from it along u meets any box. A point inside a
        /// box also counts, because the ray interval then starts at 0.
        /// </summary>
        static bool HiddenAt(Point3d a, Point3d b, double t, Vector3d u, List<Extents3d> boxes)
        {
            var p = a + (b - a) * t;
            for (int j = 0; j < boxes.Count; j++)
                if (RayHitsBox(p, u, boxes[j])) return true;
            return false;
        }

        // 보이는 구간의 빈틈 = 부품에 가려진 구간. 얇은 선으로 이어서 부드럽게 표시한다.
        static List<StepAssembly.SegSpan> HiddenSpansOf(List<StepAssembly.SegSpan> vis)
        {
            // The input must be in ascending order, as VisibleByView produces it. No visible spans
            // means the whole line is hidden. Example: [0,0.3] and [0.6,1] give [0.3,0.6].
            var spans = new List<StepAssembly.SegSpan>();
            if (vis == null || vis.Count == 0) { spans.Add(new StepAssembly.SegSpan(0, 1)); return spans; }
            double prev = 0.0;
            foreach (var s in vis)
            {
                if (s.T0 > prev + 1e-9) spans.Add(new StepAssembly.SegSpan(prev, s.T0));
                // prev only moves forward, so overlapping spans do not create a backward gap.
                if (s.T1 > prev) prev = s.T1;
            }
            // The tail after the last visible span is hidden up to 1.
            if (prev < 0.999999999) spans.Add(new StepAssembly.SegSpan(prev, 1.0));
            return spans;
        }

        /// <summary>
        /// Slab test for the ray p + s·u with s ≥ 0; tmin starting at 0 ignores hits behind p.
        /// Example: p at the origin, u = +Z, box x,y in [-1,1] and z in [5,10] gives s from 5 to
        /// 10, so true.
        /// </summary>
        static bool RayHitsBox(Point3d p, Vector3d u, Extents3d e)
        {
            double[] pa = { p.X, p.Y, p.Z };
            double[] ud = { u.X, u.Y, u.Z };
            double[] mn = { e.MinPoint.X, e.MinPoint.Y, e.MinPoint.Z };
            double[] mx = { e.MaxPoint.X, e.MaxPoint.Y, e.MaxPoint.Z };
            double tmin = 0, tmax = double.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                // On an axis where the ray does not move, p must already lie within that slab,
                // give or take 1e-9.
                if (Math.Abs(ud[i]) < 1e-12)
                {
                    if (pa[i] < mn[i] - 1e-9 || pa[i] > mx[i] + 1e-9) return false;
                    continue;
                }
                double t0 = (mn[i] - pa[i]) / ud[i], t1 = (mx[i] - pa[i]) / ud[i];
                if (t0 > t1) { double tmp = t0; t0 = t1; t1 = tmp; }
                if (t0 > tmin) tmin = t0;
                if (t1 < tmax) tmax = t1;
                if (tmin > tmax) return false;
            }
            // A hit needs an interval of positive length, so a ray that only grazes an edge does
            // not count.
            return tmax > tmin + 1e-9;
        }

        // 단계 태그 텍스트를 부품·부속 전체 범위 아래 가운데에 놓는다.
        static bool PlaceStepTag(Database db, Transaction tr, ObjectId tagId, List<ObjectId> solids, List<ObjectId> extras,
            out double usedTagGap, StepRow row = null)
        {
            usedTagGap = 0;
            DBText t;
            try { t = tr.GetObject(tagId, OpenMode.ForWrite, false) as DBText; } catch { return false; }
            if (t == null) return false;

            var ids = new List<ObjectId>();
            if (solids != null) ids.AddRange(solids);
            if (extras != null) foreach (var o in extras) { if (!o.Equals(tagId)) ids.Add(o); }
            if (ids.Count == 0) return false;

            Extents3d ext;
            // TryExtents reads through its own transaction on db.
            if (!TryExtents(db, ids, out ext)) return false;
            double solidH = ext.MaxPoint.Y - ext.MinPoint.Y;
            double gap = AutoTagGap(TagGapY(row), solidH);
            usedTagGap = gap;
            double cx = (ext.MinPoint.X + ext.MaxPoint.X) * 0.5;
            // A tag with no positive height is treated as 20 units tall.
            double th = 20.0; try { if (t.Height > 0) th = t.Height; } catch { }
            // Example: bottom at Y 0, gap 15, height 20 gives ty = -25. With middle alignment the
            // text's top sits at -15.
            double ty = ext.MinPoint.Y - gap - th * 0.5;
            try
            {
                t.HorizontalMode = TextHorizontalMode.TextCenter;
                t.VerticalMode = TextVerticalMode.TextVerticalMid;
                t.AlignmentPoint = new Point3d(cx, ty, 0);
            }
            catch { return false; }
            return true;
        }

        // 정렬된 텍스트는 Position이 아니라 AlignmentPoint에 놓이므로 그 점을 쓴다.
        static Point3d AnchorOf(DBText t)
        {
            // If reading the modes throws, Position is used.
            try
            {
                bool hasAlign = t.HorizontalMode != TextHorizontalMode.TextLeft ||
                                t.VerticalMode != TextVerticalMode.TextBase;
                return hasAlign ? t.AlignmentPoint : t.Position;
            }
            catch { return t.Position; }
        }

        // 단계 번호(key)인지: 네 글자 이하, '+'·공백 없음, '第'로 시작하지 않음.
        static bool IsKeyText(string s)
        {
            // Trimming first makes whitespace-only text not a key. " 12 " counts as a key;
            // "12345", "A+B" and "1 2" do not.
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Trim();
            if (s.Length == 0 || s.Length > 4) return false;
            if (s.IndexOf('+') >= 0) return false;
            if (s.IndexOf(' ') >= 0) return false;
            if (s[0] == '第') return false;
            return true;
        }

        /// <summary>
        /// Maps each step number to the source handles of all lower-numbered groups, ignoring case.
        /// PreFlat groups get an entry but add none of their handles. Example: step 1 {A}, step 2
        /// {B}, step 3 give 1→{}, 2→{A}, 3→{A,B}.
        /// </summary>
        static System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<string>> InstalledBeforeByStep(
            List<Group> groups)
        {
            var dict = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<string>>();
            if (groups == null || groups.Count == 0) return dict;
            var order = new List<Group>(groups);
            order.Sort((x, y) => x.No.CompareTo(y.No));
            var cum = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in order)
            {
                if (g == null) continue;
                // Each entry is a copy, so later additions to cum do not change it.
                dict[g.No] = new System.Collections.Generic.HashSet<string>(cum, StringComparer.OrdinalIgnoreCase);
                if (g.PreFlat) continue;
                foreach (var h in g.SrcHandles) cum.Add(h);
            }
            return dict;
        }

        /// <summary>
        /// Collects the box centres of the group's solids whose "PELTAREN_SRC" value was already
        /// installed before this step. RebuildExtras uses them as oldAnchors. PreFlat groups, or
        /// groups with nothing before them, get an empty list.
        /// </summary>
        static List<Point3d> OldBoardAnchors(Transaction tr, Group g, System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<string>> installedBefore)
        {
            var list = new List<Point3d>();
            if (tr == null || g == null || g.PreFlat) return list;
            if (installedBefore == null) return list;
            HashSet<string> before;
            if (!installedBefore.TryGetValue(g.No, out before) || before == null || before.Count == 0) return list;
            foreach (var oid in g.Solids)
            {
                Entity e;
                try { e = tr.GetObject(oid, OpenMode.ForRead, false) as Entity; } catch { continue; }
                if (e == null || e.IsErased) continue;
                string s;
                // A failed read is treated the same as a missing value.
                try { HwBackfill.TryReadSeg(e, "PELTAREN_SRC", out s); } catch { s = null; }
                if (string.IsNullOrEmpty(s)) continue;
                if (!before.Contains(s)) continue;
                try
                {
                    var ext = e.GeometricExtents;
                    list.Add(new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2,
                                         (ext.MinPoint.Y + ext.MaxPoint.Y) / 2,
                                         (ext.MinPoint.Z + ext.MaxPoint.Z) / 2));
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// Compares within 1e-3 on each axis, a small box rather than a sphere. A null or empty
        /// list never matches.
        /// </summary>
        static bool IsNearAny(Point3d p, List<Point3d> list)
        {
            if (list == null || list.Count == 0) return false;
            for (int i = 0; i < list.Count; i++)
            {
                var q = list[i];
                if (Math.Abs(q.X - p.X) <= 1e-3 &&
                    Math.Abs(q.Y - p.Y) <= 1e-3 &&
                    Math.Abs(q.Z - p.Z) <= 1e-3) return true;
            }
            return false;
        }

        /// <summary>
        /// Uses a tighter 1e-6 per axis than IsNearAny. The list must not be null.
        /// </summary>
        static bool IsAtAnchor(Point3d p, List<Point3d> anchors)
        {
            for (int i = 0; i < anchors.Count; i++)
            {
                var a = anchors[i];
                if (Math.Abs(a.X - p.X) <= 1e-6 && Math.Abs(a.Y - p.Y) <= 1e-6 &&
                    Math.Abs(a.Z - p.Z) <= 1e-6) return true;
            }
            return false;
        }

        /// <summary>
        /// Unions the extents of every readable entity through its own transaction. The first box
        /// seeds ext, so the result is false only when none had extents.
        /// </summary>
        static bool TryExtents(Database db, List<ObjectId> ids, out Extents3d ext)
        {
            ext = new Extents3d();
            bool any = false;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var oid in ids)
                {
                    try
                    {
                        var e = tr.GetObject(oid, OpenMode.ForRead, false) as Entity;
                        if (e == null || e.IsErased) continue;
                        var b = e.GeometricExtents;
                        if (!any) { ext = b; any = true; }
                        else ext.AddExtents(b);
                    }
                    catch { }
                }
                tr.Commit();
            }
            return any;
        }

        /// <summary>
        /// Pairs each readable entity with its extents. Skipped ids shift positions, so an index
        /// into this list is not an index into ids.
        /// </summary>
        static List<KeyValuePair<ObjectId, Extents3d>> CollectSolidBoxesWithId(Database db, List<ObjectId> ids)
        {
            var boxes = new List<KeyValuePair<ObjectId, Extents3d>>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var oid in ids)
                {
                    try
                    {
                        var e = tr.GetObject(oid, OpenMode.ForRead, false) as Entity;
                        if (e == null || e.IsErased) continue;
                        boxes.Add(new KeyValuePair<ObjectId, Extents3d>(oid, e.GeometricExtents));
                    }
                    catch { }
                }
                tr.Commit();
            }
            return boxes;
        }

        /// <summary>
        /// A solid counts as occluded when a ray along u from any sample point of its box meets
        /// another solid's box. A zero u, or no other boxes, gives false.
        /// </summary>
        static bool SolidOccluded(
            List<KeyValuePair<ObjectId, Extents3d>> boxes, int idx, Vector3d u)
        {
            if (u.Length < 1e-9) return false;
            var others = new List<Extents3d>();
            for (int i = 0; i < boxes.Count; i++)
                if (i != idx) others.Add(boxes[i].Value);
            if (others.Count == 0) return false;
            var pts = SampleBoxPoints(boxes[idx].Value);
            foreach (var p in pts)
                for (int j = 0; j < others.Count; j++)
                    if (RayHitsBox(p, u, others[j])) return true;
            return false;
        }
    }
}
