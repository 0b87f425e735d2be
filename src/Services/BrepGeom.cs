using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 板形判定用的 B-Rep 几何算子：面法向、环长、外环、环采样点、
    /// 投影多边形面积、圆环判定与共面判定。
    /// </summary>
    public static class BrepGeom
    {
        /// <summary>
        /// This is the largest allowed out-of-plane distance in model units, not a ratio.
        /// </summary>
        public const double PlanarTol = 0.1;
        /// <summary>
        /// Odd, so both ends and the midpoint of each edge fall on a sample.
        /// </summary>
        public const int SampleCount = 17; // 弧边采样点数

        /// <summary>
        /// 面法向 = 环内前两条不共线边方向的叉积；失败返回零向量。
        /// </summary>
        public static Vector3d FaceNormal(Face face)
        {
            List<Vector3d> directions;
            Edge e;
            Vector3d d;
            Vector3d cross;
            Vector3d normal;
            Point3d a, b, start, end;
            int walked;
            directions = null;
            try
            {
                foreach (BoundaryLoop loop in face.Loops)
                {
                    directions = new List<Vector3d>();
                    start = end = Point3d.Origin;
                    walked = 0;
                    foreach (Edge edge in loop.Edges)
                    {
                        e = edge;
                        a = e.Vertex1.Point;
                        b = e.Vertex2.Point;
                        if (a.DistanceTo(b) <= 1e-9)
                        {
                            continue;
                        }
                        // Edges may be stored against the loop direction, so each is turned to
                        // continue from the end of the one before.
                        if (walked == 1 && a.DistanceTo(end) > 1e-9 && b.DistanceTo(end) > 1e-9
                            && (a.DistanceTo(start) <= 1e-9 || b.DistanceTo(start) <= 1e-9))
                        {
                            directions[0] = directions[0].Negate();
                            end = start;
                        }
                        if (walked > 0 && b.DistanceTo(end) <= 1e-9)
                        {
                            b = a;
                            a = end;
                        }
                        if (walked++ == 0)
                        {
                            start = a;
                        }
                        end = b;
                        // Only the chord between the vertices is used, so an arc edge contributes
                        // its chord direction.
                        d = b - a;
                        if (directions.Count == 0 || directions[0].CrossProduct(d.GetNormal()).Length > 1e-9)
                        {
                            directions.Add(d.GetNormal());
                        }
                        // Stop after two usable, non-collinear directions; the normal only needs that pair.
                        if (directions.Count >= 2)
                        {
                            break;
                        }
                    }
                    // If no two non-collinear directions are found, the next loop is tried.
                    if (directions != null && directions.Count >= 2)
                    {
                        normal = directions[0];
                        cross = normal.CrossProduct(directions[1]);
                        if (cross.Length > 1e-9)
                        {
                            normal = cross.GetNormal();
                            return normal;
                        }
                    }
                }
            }
            catch
            {
            }
            // A zero vector signals failure, and callers test Length < 1e-9 for it.
            return default(Vector3d);
        }

        /// <summary>
        /// The host gives a Brep edge's curve wrapped as an external curve; the Geometry curve it
        /// stands for is used.
        /// </summary>
        public static Curve3d NativeCurve(Edge edge)
        {
            Curve3d c = edge.Curve;
            return c is ExternalCurve3d xc && xc.IsNativeCurve ? xc.NativeCurve : c;
        }

        public static double LoopLength(BoundaryLoop loop)
        {
            double total = 0;
            try
            {
                foreach (Edge edge in loop.Edges)
                {
                    // This is the sum of chord lengths, so arcs are undercounted and a closed
                    // circular edge whose two vertices coincide adds 0.
                    total += (edge.Vertex2.Point - edge.Vertex1.Point).Length;
                }
            }
            catch
            {
            }
            return total;
        }

        /// <summary>
        /// Each edge is measured along its own samples, so the length does not depend on the
        /// direction the edges are stored in.
        /// </summary>
        public static double SampledLoopLength(BoundaryLoop loop)
        {
            double total = 0;
            try
            {
                foreach (Edge edge in loop.Edges)
                {
                    try
                    {
                        PointOnCurve3d[] pts = edge.Curve.GetSamplePoints(SampleCount);
                        for (int i = 1; i < pts.Length; i++)
                        {
                            total += pts[i].Point.DistanceTo(pts[i - 1].Point);
                        }
                    }
                    catch
                    {
                        // An edge without a usable curve adds its chord.
                        total += (edge.Vertex2.Point - edge.Vertex1.Point).Length;
                    }
                }
            }
            catch
            {
            }
            return total;
        }

        public static BoundaryLoop OuterLoop(Face face)
        {
            BoundaryLoop best = null;
            double bestLen = -1;
            try
            {
                foreach (BoundaryLoop loop in face.Loops)
                {
                    double len = SampledLoopLength(loop);
                    // The loop with the longest sampled perimeter is taken as the outer loop; with
                    // equal lengths the first one wins.
                    if (len > bestLen)
                    {
                        bestLen = len;
                        best = loop;
                    }
                }
            }
            catch
            {
            }
            return best;
        }

        /// <summary>
        /// 环采样点：sampled=true 时每条边走 SampleCount 个采样点；
        /// sampled=false 时只取每条边的端点。
        /// </summary>
        public static List<Point3d> LoopPoints(BoundaryLoop loop, bool sampled)
        {
            var pts = new List<Point3d>();
            try
            {
                foreach (Edge edge in loop.Edges)
                {
                    if (!sampled)
                    {
                        pts.Add(edge.Vertex1.Point);
                        Point3d p2 = edge.Vertex2.Point;
                        // The end vertex is skipped when it coincides with the start, as on a
                        // closed circle edge.
                        if (p2.DistanceTo(edge.Vertex1.Point) > 1e-9)
                        {
                            pts.Add(p2);
                        }
                        continue;
                    }

                    Curve3d curve = edge.Curve;
                    if (curve == null)
                    {
                        pts.Add(edge.Vertex1.Point);
                        continue;
                    }

                    try
                    {
                        int n = 0;
                        foreach (var sample in curve.GetSamplePoints(SampleCount))
                        {
                            pts.Add(sample.Point);
                            n++;
                        }
                        // A curve that yields fewer than two samples falls back to the edge's two
                        // end vertices.
                        if (n < 2)
                        {
                            pts.Add(edge.Vertex1.Point);
                            pts.Add(edge.Vertex2.Point);
                        }
                    }
                    catch
                    {
                        pts.Add(edge.Vertex1.Point);
                        pts.Add(edge.Vertex2.Point);
                    }
                }
            }
            catch
            {
            }
            return pts;
        }

        public static (double, double) FaceAreaParts(Face face, Vector3d normal)
        {
            try
            {
                BoundaryLoop outer = OuterLoop(face);
                if (outer == null)
                {
                    return (0.0, 0.0);
                }
                // The outer loop and the holes both use arc samples, so round edges are measured
                // alike.
                double outerArea = SampledLoopArea(outer, normal);
                double holes = 0;
                foreach (BoundaryLoop loop in face.Loops)
                {
                    if (loop == outer)
                    {
                        continue;
                    }
                    holes += SampledLoopArea(loop, normal);
                }
                return (outerArea, holes);
            }
            catch
            {
                return (0.0, 0.0);
            }
        }

        /// <summary>
        /// ACIS 面净面积（外环扣内环），不小于 0。
        /// </summary>
        public static double FaceRemainingArea(Face face, Vector3d normal)
        {
            (double, double) f = FaceAreaParts(face, normal);
            // Clamped at 0 so that holes measured larger than the outer loop
            // cannot give a negative area.
            return Math.Max(0, f.Item1 - f.Item2);
        }

        /// <summary>
        /// 环端点多边形投影到法向平面后的 shoelace 面积。
        /// </summary>
        public static double LoopPolygonArea(BoundaryLoop loop, Vector3d normal)
        {
            return PolygonShoelaceArea(LoopPoints(loop, false), normal);
        }

        /// <summary>
        /// 弧边采样后的多边形面积。
        /// </summary>
        public static double SampledLoopArea(BoundaryLoop loop, Vector3d normal)
        {
            return PolygonShoelaceArea(LoopPoints(loop, true), normal);
        }

        public static double PolygonShoelaceArea(List<Point3d> pts, Vector3d normal)
        {
            if (pts == null || pts.Count < 3)
            {
                return 0;
            }
            Point3d o = pts[0];
            Vector3d u = pts[1] - o;
            if (u.Length < 1e-9)
            {
                // Falls back to the last point when the first two coincide.
                u = pts[pts.Count - 1] - o;
            }
            if (u.Length < 1e-9)
            {
                return 0;
            }
            u = u.GetNormal();
            // A normal parallel to u cannot define the plane, so the area is 0.
            Vector3d v = normal.CrossProduct(u);
            if (v.Length < 1e-9)
            {
                return 0;
            }
            v = v.GetNormal();
            double sum = 0;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double x1 = (pts[i] - o).DotProduct(u);
                double y1 = (pts[i] - o).DotProduct(v);
                double x2 = (pts[j] - o).DotProduct(u);
                double y2 = (pts[j] - o).DotProduct(v);
                sum += x1 * y2 - x2 * y1;
            }
            // The absolute value makes the result independent of loop winding; a unit square with
            // any winding gives 1.
            return Math.Abs(sum) / 2.0;
        }

        /// <summary>
        /// 圆环判定：环的采样点里最远两点的中点为圆心、半距为半径，各点离该圆都不超过半径的 1.5%。
        /// </summary>
        public static bool IsRoundLoop(BoundaryLoop loop)
        {
            try
            {
                // Arc edges are sampled, so a round hole of one closed circle edge or of two arcs
                // gives points all round its rim.
                var pts = LoopPoints(loop, true);
                // Fewer than six points is not treated as round.
                if (pts.Count < 6)
                {
                    return false;
                }
                double maxDiameter = 0;
                Point3d centre = pts[0];
                for (int i = 0; i < pts.Count; i++)
                {
                    for (int j = i + 1; j < pts.Count; j++)
                    {
                        double d = pts[i].DistanceTo(pts[j]);
                        if (d > maxDiameter)
                        {
                            maxDiameter = d;
                            centre = pts[i] + (pts[j] - pts[i]) / 2;
                        }
                    }
                }
                if (maxDiameter < 1e-6)
                {
                    return false;
                }
                double maxOff = 0;
                foreach (Point3d p in pts)
                {
                    // How far the point stands off the circle through the farthest two points.
                    double off = Math.Abs(p.DistanceTo(centre) - maxDiameter / 2);
                    if (off > maxOff)
                    {
                        maxOff = off;
                    }
                }
                // The tolerance is 1.5 percent of the radius: with a radius of 10, every point lies
                // between 9.85 and 10.15 from the centre. A square's corners and edge middles do not.
                return maxOff <= maxDiameter / 2 * 1.5e-2;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 面共面判定：收集所有环的采样点后交给 IsPlanarPoints。
        /// </summary>
        public static bool IsPlanar(Face face, Vector3d normal, out double dev, double tol = PlanarTol)
        {
            dev = double.MaxValue;
            var pts = new List<Point3d>();
            try
            {
                foreach (BoundaryLoop loop in face.Loops)
                {
                    pts.AddRange(LoopPoints(loop, true));
                }
            }
            catch
            {
                return false;
            }
            return IsPlanarPoints(pts, normal, out dev, tol);
        }

        /// <summary>
        /// 共面距离判定：pts 到首点在法向上的最大投影深度 ≤ tol。
        /// </summary>
        public static bool IsPlanarPoints(List<Point3d> pts, Vector3d normal, out double dev, double tol = PlanarTol)
        {
            dev = double.MaxValue;
            if (normal.Length < 1e-9)
            {
                return false;
            }
            if (pts == null || pts.Count < 3)
            {
                return false;
            }
            Vector3d n = normal.GetNormal();
            Point3d o = pts[0];
            double maxd = 0;
            // Depth is measured from the first point, so a tilted normal adds error that grows
            // with the size of the face.
            for (int i = 1; i < pts.Count; i++)
            {
                double d = Math.Abs((pts[i] - o).DotProduct(n));
                if (d > maxd)
                {
                    maxd = d;
                }
            }
            dev = maxd;
            return maxd <= tol;
        }
    }
}
