/*
 * Decides which drawing entities stay inside a detail region and trims geometry to it. The region
 * is a circle, an axis-aligned rectangle or a vertex polygon held in DetailShape. Keep-or-delete
 * decisions (KeepEntity, KeepByCenter, DimensionKept) work from an entity's bounding box given as
 * min/max. ClipSegmentToShape trims straight segments, and ClipCircularToShape returns the angular
 * pieces of a circle or arc that remain. Rectangle and polygon clipping uses the shape's bounding
 * box from Bounds, while point containment walks the polygon's own vertices. All tests compare X
 * and Y only.
 */
namespace Peltaren.Services;

using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

/// <summary>詳圖範圍：<b>圓形 / 矩形 / 多邊形</b>剪切。線段以交點剪切、<b>圓與弧以角度區間剪切</b>。</summary>
public static class DetailRegion
{
    /// <summary>
    /// Slack added to squared radii and to box edges, so points lying on a boundary count as
    /// inside.
    /// </summary>
    private const double Tol = 1e-6;
    public const double TwoPi = 2 * System.Math.PI;

    public enum ShapeKind { Circle, Rectangle, Polygon }

    /// <summary>任意剪切輪廓；圓以圓心+半徑、矩形以兩對角（軸對齊）、多邊形或手繪折線以頂點陣列。</summary>
    public sealed class DetailShape
    {
        /// <summary>
        /// Selects which of the fields below are read: Center/Radius for Circle, R1/R2 for
        /// Rectangle, Points otherwise.
        /// </summary>
        public ShapeKind Kind;
        public Point3d Center;  // 圓心（圓）
        public double Radius;   // 半徑（圓）
        public Point3d R1, R2;          // 對角（矩形, 軸對齊）
        public List<Point3d> Points;    // 多邊形頂點
        // 軸對齊邊界盒
        public void Bounds(out Point3d min, out Point3d max)
        {
            // Gathers the extreme points for the active kind, then folds them into a per-axis min
            // and max; a circle contributes its two box corners at the center's Z.
            var pts = new List<Point3d>();
            if (Kind == ShapeKind.Circle)
            {
                pts.Add(new Point3d(Center.X - Radius, Center.Y - Radius, Center.Z));
                pts.Add(new Point3d(Center.X + Radius, Center.Y + Radius, Center.Z));
            }
            else if (Kind == ShapeKind.Rectangle)
            {
                pts.Add(R1); pts.Add(R2);
            }
            else if (Points != null && Points.Count > 0)
            {
                pts.AddRange(Points);
            }
            // A polygon with no Points collapses to a zero-size box at Center, so later tests see
            // a single point.
            if (pts.Count == 0) { min = Center; max = Center; return; }
            min = pts[0]; max = pts[0];
            for (int i = 1; i < pts.Count; i++)
            {
                min = new Point3d(System.Math.Min(min.X, pts[i].X), System.Math.Min(min.Y, pts[i].Y), System.Math.Min(min.Z, pts[i].Z));
                max = new Point3d(System.Math.Max(max.X, pts[i].X), System.Math.Max(max.Y, pts[i].Y), System.Math.Max(max.Z, pts[i].Z));
            }
        }
        // 邊界盒中心
        public Point3d CenterOfBounds()
        {
            Bounds(out Point3d m, out Point3d M);
            return new Point3d((m.X + M.X) * 0.5, (m.Y + M.Y) * 0.5, (m.Z + M.Z) * 0.5);
        }
    }

    /// <summary>
    /// Half-size of the region: the radius for circles, otherwise half the larger side of the
    /// bounding box, e.g. a 10×4 box gives 5.
    /// </summary>
    public static double OutHalf(DetailShape shape)
    {
        if (shape == null) { return 0; }
        if (shape.Kind == ShapeKind.Circle) { return shape.Radius; }
        shape.Bounds(out Point3d mn, out Point3d mx);
        return System.Math.Max(System.Math.Abs(mx.X - mn.X) * 0.5, System.Math.Abs(mx.Y - mn.Y) * 0.5);
    }
    // 沿單位方向自中心至輪廓邊界的距離
    public static double BoundaryHit(DetailShape shape, Vector3d dir)
    {
        if (shape == null) { return 0; }
        // Only the XY part of dir is used, normalised; a near-zero direction yields 0.
        double x = dir.X, y = dir.Y; double len = System.Math.Sqrt(x * x + y * y);
        if (len < 1e-12) { return 0; }
        x /= len; y /= len;
        if (shape.Kind == ShapeKind.Circle) { double R = shape.Radius; return !(R > 1e-12) ? 0 : R; }
        shape.Bounds(out Point3d mn, out Point3d mx);
        // Non-circles are treated as their bounding box, with the distance measured from the box
        // center. For example, hx=5, hy=2 and dir (1,1) give tx≈7.07 and ty≈2.83, so 2.83 is
        // returned because the horizontal edge is hit first.
        double hx = System.Math.Abs(mx.X - mn.X) * 0.5, hy = System.Math.Abs(mx.Y - mn.Y) * 0.5;
        double tx = System.Math.Abs(x) < 1e-12 ? double.MaxValue : hx / System.Math.Abs(x);
        double ty = System.Math.Abs(y) < 1e-12 ? double.MaxValue : hy / System.Math.Abs(y);
        double t = System.Math.Min(tx, ty);
        // Falls back to the larger half-extent when the division produced an infinite, NaN or
        // negative value.
        if (double.IsInfinity(t) || double.IsNaN(t) || t < 0) { t = System.Math.Max(hx, hy); }
        return t;
    }
    /// <summary>
    /// Circle and rectangle tests allow Tol slack. Polygons use the ray-crossing test with no
    /// slack.
    /// </summary>
    public static bool ContainsPoint(DetailShape shape, Point3d p)
    {
        if (shape == null) { return false; }
        if (shape.Kind == ShapeKind.Circle) { return SqDistXY(p, shape.Center) <= shape.Radius * shape.Radius + Tol; }
        shape.Bounds(out Point3d mn, out Point3d mx);
        if (shape.Kind == ShapeKind.Rectangle) { return p.X >= mn.X - Tol && p.X <= mx.X + Tol && p.Y >= mn.Y - Tol && p.Y <= mx.Y + Tol; }
        return PolygonContains(shape.Points, p);
    }
    /// <summary>
    /// Delegates to KeepByCenter, so a box whose center alone lies inside already counts.
    /// </summary>
    public static bool FullyInside(DetailShape shape, Point3d min, Point3d max) { return shape != null && KeepByCenter(shape, min, max); }

    /// <summary>
    /// Keeps an entity box if its center is inside the shape, or failing that if all four corners
    /// are. Corners are built with Z=0, which is harmless because only XY is compared.
    /// </summary>
    public static bool KeepByCenter(DetailShape shape, Point3d min, Point3d max)
    {
        if (shape == null) { return false; }
        Point3d c = CenterOf(min, max);
        if (shape.Kind == ShapeKind.Circle)
        {
            double r2 = shape.Radius * shape.Radius + Tol;
            if (SqDistXY(c, shape.Center) <= r2) { return true; }
            return SqDistXY(new Point3d(min.X, min.Y, 0), shape.Center) <= r2 && SqDistXY(new Point3d(max.X, min.Y, 0), shape.Center) <= r2 && SqDistXY(new Point3d(min.X, max.Y, 0), shape.Center) <= r2 && SqDistXY(new Point3d(max.X, max.Y, 0), shape.Center) <= r2;
        }
        shape.Bounds(out Point3d mn, out Point3d mx);
        if (shape.Kind == ShapeKind.Rectangle)
        {
            if (c.X >= mn.X - Tol && c.X <= mx.X + Tol && c.Y >= mn.Y - Tol && c.Y <= mx.Y + Tol) { return true; }
            // For rectangles the corner check reduces to the entity box lying within the shape
            // box.
            return min.X >= mn.X - Tol && max.X <= mx.X + Tol && min.Y >= mn.Y - Tol && max.Y <= mx.Y + Tol;
        }
        if (PolygonContains(shape.Points, c)) { return true; }
        return PolygonContains(shape.Points, min) && PolygonContains(shape.Points, max) && PolygonContains(shape.Points, new Point3d(min.X, max.Y, 0)) && PolygonContains(shape.Points, new Point3d(max.X, min.Y, 0));
    }

    /// <summary>
    /// Finds the closest point on segment a–b to the circle center by projecting and clamping t to
    /// [0,1]; a zero-length segment uses a. Always false for non-circle shapes.
    /// </summary>
    public static bool SegmentTouchesCircle(Point3d a, Point3d b, DetailShape shape)
    {
        if (shape == null || shape.Kind != ShapeKind.Circle) { return false; }
        double R = shape.Radius; if (R < 0) { return false; }
        double cx = shape.Center.X, cy = shape.Center.Y;
        double ax = a.X, ay = a.Y, bx = b.X, by = b.Y, dx = bx - ax, dy = by - ay;
        double len2 = dx * dx + dy * dy;
        double t; if (len2 < 1e-12) { t = 0; } else { t = ((cx - ax) * dx + (cy - ay) * dy) / len2; if (t < 0) { t = 0; } else if (t > 1) { t = 1; } }
        double px = ax + dx * t, py = ay + dy * t; double vx = cx - px, vy = cy - py;
        return vx * vx + vy * vy <= R * R + Tol;
    }

    // 線段剪切至圓（二次方程求交點）
    public static bool ClipSegmentToCircle(Point3d p1, Point3d p2, DetailShape shape, out Point3d segA, out Point3d segB)
    {
        // On failure the outputs keep the unchanged endpoints, but callers must rely on the return
        // value.
        segA = p1; segB = p2;
        if (shape == null || shape.Kind != ShapeKind.Circle) { return false; }
        double ccx = shape.Center.X, ccy = shape.Center.Y, cR = shape.Radius;
        double x0 = p1.X, y0 = p1.Y, dx = p2.X - x0, dy = p2.Y - y0;
        double s0 = (x0 - ccx) * (x0 - ccx) + (y0 - ccy) * (y0 - ccy);
        double s1 = (p2.X - ccx) * (p2.X - ccx) + (p2.Y - ccy) * (p2.Y - ccy);
        double r2 = cR * cR + Tol;
        // Both ends within r²+Tol means the whole segment is inside, because a disc is convex.
        if (s0 <= r2 && s1 <= r2) { segA = p1; segB = p2; return true; }
        double ep2 = dx * dx + dy * dy;
        if (ep2 < 1e-18) { return false; }
        // Solves |p1 + t·d − C|² = r2 as ep2·t² + eB·t + eC = 0. For example, center (0,0), r=1
        // and segment (−2,0)–(2,0) give ep2=16, eB=−16, eC≈3 and disc=64. The roots are t=0.25 and
        // t=0.75, which produce (−1,0) and (1,0).
        double eB = 2 * (dx * (x0 - ccx) + dy * (y0 - ccy)), eC = s0 - r2, disc = eB * eB - 4 * ep2 * eC;
        if (disc < 0) { return false; }
        double sd = System.Math.Sqrt(disc), tan = (-eB - sd) / (2 * ep2), tbn = (-eB + sd) / (2 * ep2);
        if (tan > tbn) { double sw = tan; tan = tbn; tbn = sw; }
        // Intersects the roots' interval with the segment's [0,1]; an empty or tiny overlap means
        // the segment misses the disc.
        double tA = System.Math.Max(0, tan), tB = System.Math.Min(1, tbn);
        if (tB - tA < 1e-12) { return false; }
        // Clipped points take p1's Z.
        segA = new Point3d(x0 + dx * tA, y0 + dy * tA, p1.Z); segB = new Point3d(x0 + dx * tB, y0 + dy * tB, p1.Z);
        return true;
    }
    // 通用軸對齊線段剪切（Liang-Barsky）
    public static bool ClipSegmentToShape(Point3d p1, Point3d p2, DetailShape shape, out Point3d segA, out Point3d segB)
    {
        segA = p1; segB = p2;
        if (shape == null) { return false; }
        if (shape.Kind == ShapeKind.Circle) { return ClipSegmentToCircle(p1, p2, shape, out segA, out segB); }
        // Rectangles and polygons alike are clipped against the bounding box from Bounds.
        shape.Bounds(out Point3d mn, out Point3d mx);
        double t0 = 0, t1 = 1; double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
        double[] pr = { -dx, dx, -dy, dy };
        // Each pair pr[i]/qd[i] is one box edge: left, right, bottom, top. qd is the signed
        // distance of p1 inside that edge.
        double[] qd = { p1.X - mn.X, mx.X - p1.X, p1.Y - mn.Y, mx.Y - p1.Y };
        for (int i = 0; i < 4; i++) {
            // A segment parallel to an edge is rejected only if it lies outside that edge;
            // otherwise that edge imposes no limit.
            if (System.Math.Abs(pr[i]) < 1e-18) { if (qd[i] < 0) { return false; } continue; }
            // Entering edges (pr<0) raise t0 and leaving edges lower t1; t0 passing t1 means no
            // overlap.
            double t = qd[i] / pr[i]; if (pr[i] < 0) { if (t > t1) { return false; } if (t > t0) t0 = t; } else { if (t < t0) { return false; } if (t < t1) t1 = t; }
        }
        if (t1 - t0 < 1e-12) { return false; }
        segA = new Point3d(p1.X + dx * t0, p1.Y + dy * t0, p1.Z);
        segB = new Point3d(p1.X + dx * t1, p1.Y + dy * t1, p1.Z);
        return true;
    }
    // 實體整體保留判定
    public static bool KeepEntity(Entity ent, DetailShape shape, Point3d min, Point3d max)
    {
        // Dimensions are never clipped, only kept or dropped by box overlap.
        if (ent == null || shape == null) { return false; }
        if (ent is Dimension) { return DimensionKept(shape, min, max); }
        var line = ent as Line;
        if (line != null)
        {
            Point3d p1; Point3d p2;
            // If the endpoints can't be read, the decision falls back to the box-center test.
            try { p1 = line.StartPoint; p2 = line.EndPoint; } catch { return KeepByCenter(shape, min, max); }
            // SegmentTouchesCircle is false for non-circles, so rectangles and polygons decide
            // lines by KeepByCenter alone.
            return SegmentTouchesCircle(p1, p2, shape) || KeepByCenter(shape, min, max);
        }
        var pl = ent as Polyline;
        if (pl != null)
        {
            // The cheap box test runs first. Then each vertex-to-vertex chord, plus the closing
            // chord of a closed polyline, is checked against the circle.
            if (KeepByCenter(shape, min, max)) { return true; }
            try
            {
                for (int i = 0; i + 1 < pl.NumberOfVertices; i++) { if (SegmentTouchesCircle(pl.GetPoint3dAt(i), pl.GetPoint3dAt(i + 1), shape)) { return true; } }
                if (pl.Closed && pl.NumberOfVertices > 1 && SegmentTouchesCircle(pl.GetPoint3dAt(pl.NumberOfVertices - 1), pl.GetPoint3dAt(0), shape)) { return true; }
            }
            catch { return false; }
            return false;
        }
        return KeepByCenter(shape, min, max);
    }
    public static Point3d CenterOf(Point3d min, Point3d max)
    {
        return new Point3d((min.X + max.X) * 0.5, (min.Y + max.Y) * 0.5, (min.Z + max.Z) * 0.5);
    }
    // 標註不剪切，依與形狀邊界盒是否相交決定保留/刪除
    public static bool DimensionKept(DetailShape shape, Point3d min, Point3d max)
    {
        if (shape == null) { return false; }
        Point3d rmin, rmax; shape.Bounds(out rmin, out rmax);
        // The boxes overlap unless one lies wholly beyond the other on X or Y; edges that touch
        // within Tol still count as overlapping.
        return !(max.X < rmin.X - Tol || min.X > rmax.X + Tol || max.Y < rmin.Y - Tol || min.Y > rmax.Y + Tol);
    }

    private static bool PolygonContains(List<Point3d> poly, Point3d p)
    {
        // Fewer than three vertices enclose nothing.
        if (poly == null || poly.Count < 3) { return false; }
        // 射線法：與 X 軸平行之射線穿越奇數次為內部
        bool inside = false; int n = poly.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double yi = poly[i].Y, yj = poly[j].Y;
            // Counts only edges that straddle p.Y, with a strict > on both ends, so a vertex
            // exactly at p.Y is counted for one adjoining edge only.
            if ((yi > p.Y) != (yj > p.Y))
            {
                // X where the edge crosses the horizontal line through p; crossings to the right
                // of p toggle the parity.
                double xHit = (poly[j].X - poly[i].X) * (p.Y - yi) / ((yj - yi) + (yj == yi ? Tol : 0)) + poly[i].X;
                if (p.X < xHit) { inside = !inside; }
            }
        }
        return inside;
    }

    private static double SqDistXY(Point3d a, Point3d b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    // 把角度正規化至 [0, 2π)
    private static double Norm2Pi(double a) { double x = a % TwoPi; if (x < 0) { x += TwoPi; } return x; }

    /// <summary>角度區間（起始角 Start、掃掠角 Sweep）。</summary>
    public struct AngRange
    {
        /// <summary>
        /// Radians, normalised to [0, 2π) in every range these methods return.
        /// </summary>
        public double Start;
        /// <summary>
        /// Length in radians going toward increasing angle; a piece covers Start to Start+Sweep.
        /// </summary>
        public double Sweep;
        public AngRange(double s, double w) { this.Start = s; this.Sweep = w; }
    }

    /// <summary>圓／弧與形狀求交集後保留的角度區間。</summary>
    public static List<AngRange> ClipCircularToShape(
        Point3d center, double radius, bool isFull, double startAng, double sweepIn, DetailShape shape)
    {
        var outRng = new List<AngRange>();
        // With no shape, the input circle or arc is returned unchanged, a full circle as 0..2π.
        if (shape == null) { outRng.Add(isFull ? new AngRange(0, TwoPi) : new AngRange(startAng, sweepIn)); return outRng; }

        // 矩形走角掃
        if (shape.Kind == ShapeKind.Rectangle) { return ClipArcToRect(center, radius, isFull, startAng, sweepIn, shape); }
        // Polygon shapes are not clipped here; the input range is returned as is.
        if (shape.Kind != ShapeKind.Circle) { outRng.Add(isFull ? new AngRange(0, TwoPi) : new AngRange(startAng, sweepIn)); return outRng; }

        double R = radius;
        if (R < 1e-12) { return outRng; }
        if (double.IsNaN(R) || double.IsInfinity(R)) { return outRng; }

        double cc = center.X - shape.Center.X, cs = center.Y - shape.Center.Y;
        double d = System.Math.Sqrt(cc * cc + cs * cs);
        double rC = shape.Radius;

        // 同心
        if (d < 1e-12)
        {
            // Concentric case: the whole curve is kept if it fits within the clip radius,
            // otherwise nothing is kept.
            if (R <= rC + 1e-9) { outRng.Add(isFull ? new AngRange(0, TwoPi) : new AngRange(startAng, sweepIn)); }
            return outRng;
        }

        // 交點相對於（弧心 − 剪切圓心）方向的半角 φ：cos φ = (r² − d² − R²)/(2 d R)
        double cosPh = (rC * rC - d * d - R * R) / (2 * d * R);
        if (cosPh >= 1.0) { outRng.Add(isFull ? new AngRange(0, TwoPi) : new AngRange(startAng, sweepIn)); return outRng; } // 全保留
        if (cosPh <= -1.0) { return outRng; }                                                                                 // 全刪除

        double phi = System.Math.Acos(cosPh);
        double a1 = Norm2Pi(System.Math.Atan2(cs, cc) + phi);   // 保留段起點
        double keepSp = TwoPi - 2 * phi;                        // 內部保留區段長

        if (isFull) { outRng.Add(new AngRange(a1, keepSp)); return outRng; }

        // 弧：與保留區段求交，兼容「跨 0°」情形、支援兩段保留
        double spN = (sweepIn > TwoPi) ? TwoPi : sweepIn;
        if (spN <= 0) { return outRng; }
        double sN = Norm2Pi(startAng);
        // rel is how far past the arc start the keep window begins.
        double rel = Norm2Pi(a1 - sN);

        for (int k = 0; k < 2; k++)
        {
            // Pass 0 places the keep window at rel; pass 1 shifts it back a full turn to catch the
            // part that wraps before the arc start. For example, an arc 0..90° and a keep window
            // 300°..420° yield 0..60° from pass 1.
            double base1 = (k == 0) ? rel : rel - TwoPi;
            double lo = System.Math.Max(0, base1);
            double hi = System.Math.Min(spN, base1 + keepSp);
            if (hi - lo > 1e-12)
            {
                outRng.Add(new AngRange(Norm2Pi(sN + lo), hi - lo));
            }
        }
        return outRng;
    }

    // 以形狀的軸對齊邊界盒角掃剪切圓／弧
    public static List<AngRange> ClipArcToRect(Point3d center, double radius, bool isFull, double startAng, double sweepIn, DetailShape shape)
    {
        var outRng = new List<AngRange>();
        double R = radius;
        // Unlike ClipCircularToShape, a missing shape here returns nothing.
        if (shape == null || R < 1e-12 || double.IsNaN(R) || double.IsInfinity(R)) { return outRng; }
        shape.Bounds(out Point3d rmin, out Point3d rmax);
        double x1 = rmin.X, x2 = rmax.X, y1 = rmin.Y, y2 = rmax.Y;
        double cx0 = center.X, cy0 = center.Y;

        var ang = new List<double>();
        // Collects the angles where the circle crosses each of the four box edges.
        AddCircleLineAngles(ang, cx0, cy0, R, true, x1, y1, y2);
        AddCircleLineAngles(ang, cx0, cy0, R, true, x2, y1, y2);
        AddCircleLineAngles(ang, cx0, cy0, R, false, y1, x1, x2);
        AddCircleLineAngles(ang, cx0, cy0, R, false, y2, x1, x2);

        var ANG = new List<double>();
        ang.Sort();
        for (int i = 0; i < ang.Count; i++)
        {
            double a = Norm2Pi(ang[i]);
            // Rounding in Norm2Pi can return a value just below 2π; snapping it to 0 lets it merge
            // with an equal angle near 0.
            if (a > TwoPi - 1e-12) { a = 0; }
            bool dup = false;
            // Angles within 1e-7 are merged, which removes the double entry that a tangent edge
            // adds.
            for (int j = 0; j < ANG.Count; j++) { if (System.Math.Abs(ANG[j] - a) < 1e-7) { dup = true; break; } }
            if (!dup) { ANG.Add(a); }
        }
        ANG.Sort();

        if (ANG.Count < 2)
        {
            // 交點不足：以圓上一點判定整段保留或刪除
            Point3d q0 = new Point3d(cx0 + R, cy0, center.Z);
            if (!ContainsPoint(shape, q0)) { return outRng; }
            outRng.Add(isFull ? new AngRange(0, TwoPi) : new AngRange(startAng, sweepIn)); return outRng;
        }

        var keep = new List<AngRange>();
        int k1 = ANG.Count;
        for (int k = 0; k < k1; k++)
        {
            double A = ANG[k];
            // Consecutive crossing angles bound each gap, and the last gap wraps back to the first
            // angle.
            double Bx = ANG[(k + 1) % k1];
            double sp = Norm2Pi(Bx - A);
            if (sp <= 1e-12) { continue; }
            double mid = A + sp * 0.5;
            // Each gap is kept or dropped by testing its midpoint, which may exceed 2π on the
            // wrapping gap; cos and sin handle that.
            Point3d m = new Point3d(cx0 + R * System.Math.Cos(mid), cy0 + R * System.Math.Sin(mid), center.Z);
            if (ContainsPoint(shape, m)) { keep.Add(new AngRange(A, sp)); }
        }
        if (keep.Count == 0) { return outRng; }
        if (isFull) { return keep; }

        double spN = (sweepIn > TwoPi) ? TwoPi : sweepIn;
        if (spN <= 0) { return outRng; }
        double s0 = Norm2Pi(startAng);
        // Each kept gap is intersected with the arc using the same two-pass wrap-around scheme as
        // ClipCircularToShape.
        foreach (AngRange r in keep)
        {
            double rel = Norm2Pi(r.Start - s0);
            for (int k = 0; k < 2; k++)
            {
                double base1 = (k == 0) ? rel : rel - TwoPi;
                double lo = System.Math.Max(0, base1);
                double hi = System.Math.Min(spN, base1 + r.Sweep);
                if (hi - lo > 1e-12) { outRng.Add(new AngRange(Norm2Pi(s0 + lo), hi - lo)); }
            }
        }
        return outRng;
    }

    /// <summary>
    /// For a vertical edge x=fixedVal, the crossings are y = cy ± h with h² = r² − (fixedVal−cx)².
    /// Horizontal edges swap the roles of x and y.
    /// </summary>
    private static void AddCircleLineAngles(List<double> angs, double cx, double cy, double r, bool vertical, double fixedVal, double segLo, double segHi)
    {
        double off = vertical ? cx : cy;
        double sub = vertical ? cy : cx;
        double h2 = r * r - (fixedVal - off) * (fixedVal - off);
        // A slightly negative h² is treated as a tangent touch, which adds the same root twice.
        if (h2 < -1e-9) { return; }
        if (h2 < 0) { h2 = 0; }
        double h = System.Math.Sqrt(h2);
        for (int s = 0; s < 2; s++)
        {
            double tv = (s == 0) ? (sub - h) : (sub + h);
            // Roots outside the edge's span, allowing 1e-9 slack, lie on the edge's extended line
            // rather than the box and are skipped.
            if (tv < segLo - 1e-9 || tv > segHi + 1e-9) { continue; }
            double x = vertical ? fixedVal : tv;
            double y = vertical ? tv : fixedVal;
            angs.Add(System.Math.Atan2(y - cy, x - cx));
        }
    }
}
