/*
 * Unfolds a ruled strip, given as two matched rows of 3D points (bottom and top), into a flat
 * pattern and returns its closed outline with checks and measurements. Compute validates the rows
 * and measures each generator from bottom[i] to top[i]. UnfoldTwoSides then lays the strip flat
 * triangle by triangle through CircCross, and Orient rotates and shifts the result. After optional
 * end extension by ExtendEnd, FitArcs replaces runs of edge points with circular arcs built by
 * TryArc, Circle3 and BulgeThrough. The bottom edge, end generator, reversed top edge and start
 * generator are joined into one closed loop.
 */
using System;
using System.Collections.Generic;

namespace Peltaren.Services
{
    public static class EllipseUnfoldGeom
    {
        public struct V3
        {
            public double X, Y, Z;
            public V3(double x, double y, double z) { X = x; Y = y; Z = z; }
        }

        public struct V2
        {
            public double X, Y;
            public V2(double x, double y) { X = x; Y = y; }
        }

        /// <summary>
        /// One outline segment from A to B. Bulge is the tangent of a quarter of the included
        /// angle, positive for counterclockwise and zero for a straight line. Cx, Cy and R hold the
        /// fitted circle for arcs and stay zero for segments made by Line. MaxDev is the largest
        /// radial gap of the fitted points from that circle.
        /// </summary>
        public struct Seg
        {
            public V2 A;
            public V2 B;
            public double Bulge;
            public double Cx, Cy, R;
            public double MaxDev;
            public bool IsArc { get { return Math.Abs(Bulge) > 1e-12; } }
        }

        /// <summary>
        /// On failure Ok stays false, Error holds the message, and the other fields may be partly
        /// filled or left at their defaults. C0 to C3 are the corners: bottom start, bottom end,
        /// top end, top start.
        /// </summary>
        public class Result
        {
            public bool Ok;
            public string Error = "";
            public V2 C0, C1, C2, C3;
            public List<Seg> Outline = new List<Seg>();
            public double BusbarMin, BusbarMax, BusbarStd;
            public double BottomLen, TopLen;
            public double AngleDeg;
            public double Width, Height;
            public int ArcCount;
            public int LineCount;
            public double MaxDev;
            public double TurnDeg;
            public double MaxEdgeErr;
        }

        public static Result Compute(
            IList<V3> bottom, IList<V3> top, double lap, double arcTol)
        {
            var r = new Result();

            // Each bottom point pairs with the top point at the same index, so the counts must
            // match.
            if (bottom == null || top == null || bottom.Count != top.Count)
            {
                r.Error = "底边与顶边点数不一致";
                return r;
            }
            int N = bottom.Count;
            if (N < 3)
            {
                r.Error = "点数太少（" + N + "），至少要 3 点";
                return r;
            }
            // A zero or negative arc tolerance falls back to 0.02, in the units of the input
            // points.
            if (arcTol <= 0) arcTol = 0.02;

            // The generator lengths Ls feed both the statistics and the unfolding. BusbarStd is
            // the population deviation, divided by N.
            double sum = 0, mn = double.MaxValue, mx = double.MinValue;
            var Ls = new double[N];
            for (int i = 0; i < N; i++)
            {
                double d = Dist(bottom[i], top[i]);
                Ls[i] = d;
                sum += d;
                if (d < mn) mn = d;
                if (d > mx) mx = d;
            }
            double mean = sum / N, varSum = 0;
            for (int i = 0; i < N; i++) varSum += (Ls[i] - mean) * (Ls[i] - mean);
            r.BusbarMin = mn;
            r.BusbarMax = mx;
            r.BusbarStd = Math.Sqrt(varSum / N);

            // The check is on the mean, so one zero-length generator among longer ones passes here
            // and is left to the unfolding.
            if (mean < 1e-9) { r.Error = "母线长为 0（两端点重合）"; return r; }

            var unfBot = new V2[N];
            var unfTop = new V2[N];
            string err;
            if (!UnfoldTwoSides(bottom, top, Ls, unfBot, unfTop, out err))
            { r.Error = err; return r; }

            // Every length used to place points is measured again in 2D: bottom edges, top edges,
            // the diagonals from bottom[i] to top[i-1], and each generator. The layout is built
            // from these exact lengths, so any error comes from rounding and from CircCross
            // treating a slightly negative height as zero.
            double maxEdgeErr = 0;
            for (int i = 1; i < N; i++)
            {
                maxEdgeErr = Math.Max(maxEdgeErr, Math.Abs(Dist(bottom[i - 1], bottom[i]) - Dist2(unfBot[i - 1], unfBot[i])));
                maxEdgeErr = Math.Max(maxEdgeErr, Math.Abs(Dist(top[i - 1], top[i]) - Dist2(unfTop[i - 1], unfTop[i])));
                maxEdgeErr = Math.Max(maxEdgeErr, Math.Abs(Dist(bottom[i], top[i - 1]) - Dist2(unfBot[i], unfTop[i - 1])));
            }
            for (int i = 0; i < N; i++) maxEdgeErr = Math.Max(maxEdgeErr, Math.Abs(Ls[i] - Dist2(unfBot[i], unfTop[i])));
            r.MaxEdgeErr = maxEdgeErr;

            // Orient rotates and shifts the points in place and returns the rotation it applied,
            // in degrees.
            r.TurnDeg = Orient(unfBot, unfTop);

            // The lap is split evenly, with half added beyond each end of both edges.
            if (lap > 1e-9)
            {
                ExtendEnd(unfBot, lap / 2);
                ExtendEnd(unfTop, lap / 2);
            }

            // wBot is passed to both FitArcs calls, so it ends up holding the worst arc deviation
            // over both edges.
            var segBot = new List<Seg>();
            double wBot = 0;
            FitArcs(unfBot, arcTol, segBot, ref wBot);

            var segTop = new List<Seg>();
            FitArcs(unfTop, arcTol, segTop, ref wBot);
            // The top edge is walked backwards so the outline forms one loop. Swapping A and B and
            // negating Bulge keeps each arc on the same circle.
            var topRev = new List<Seg>(segTop.Count);
            for (int i = segTop.Count - 1; i >= 0; i--)
            {
                var s = segTop[i];
                var t = s.A; s.A = s.B; s.B = t;
                s.Bulge = -s.Bulge;
                topRev.Add(s);
            }

            var outline = new List<Seg>();
            outline.AddRange(segBot);
            outline.Add(Line(unfBot[N - 1], unfTop[N - 1]));
            outline.AddRange(topRev);
            outline.Add(Line(unfTop[0], unfBot[0]));

            r.Outline = outline;
            r.C0 = unfBot[0];
            r.C1 = unfBot[N - 1];
            r.C2 = unfTop[N - 1];
            r.C3 = unfTop[0];
            r.MaxDev = wBot;

            int arcs = 0;
            foreach (var s in outline) if (s.IsArc) arcs++;
            r.ArcCount = arcs;
            r.LineCount = outline.Count - arcs;

            // These are lengths of the point polylines after any lap extension, not of the fitted
            // arcs.
            r.BottomLen = PolyLen(unfBot);
            r.TopLen = PolyLen(unfTop);

            // AngleDeg is the angle between the two end generators, from 0 to 180 degrees, and
            // stays 0 if either has zero length. Example: (0,1) and (1,1) give a cosine of 0.707,
            // so 45 degrees.
            double dx0 = unfTop[0].X - unfBot[0].X, dy0 = unfTop[0].Y - unfBot[0].Y;
            double dx1 = unfTop[N - 1].X - unfBot[N - 1].X, dy1 = unfTop[N - 1].Y - unfBot[N - 1].Y;
            double l0 = Math.Sqrt(dx0 * dx0 + dy0 * dy0), l1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
            if (l0 > 1e-12 && l1 > 1e-12)
            {
                double c = (dx0 * dx1 + dy0 * dy1) / (l0 * l1);
                if (c > 1) c = 1; if (c < -1) c = -1;
                r.AngleDeg = Math.Acos(c) * 180 / Math.PI;
            }

            // Width and Height bound only the unfolded points, so an arc bulging past its points
            // is not included.
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            for (int i = 0; i < N; i++)
            {
                if (unfBot[i].X < minX) minX = unfBot[i].X;
                if (unfBot[i].X > maxX) maxX = unfBot[i].X;
                if (unfBot[i].Y < minY) minY = unfBot[i].Y;
                if (unfBot[i].Y > maxY) maxY = unfBot[i].Y;
                if (unfTop[i].X < minX) minX = unfTop[i].X;
                if (unfTop[i].X > maxX) maxX = unfTop[i].X;
                if (unfTop[i].Y < minY) minY = unfTop[i].Y;
                if (unfTop[i].Y > maxY) maxY = unfTop[i].Y;
            }
            r.Width = maxX - minX;
            r.Height = maxY - minY;

            r.Ok = true;
            return r;
        }

        /// <summary>
        /// Lays the strip flat one column at a time, splitting each quad into the triangles
        /// (bottom[i-1], top[i-1], bottom[i]) and (bottom[i], top[i-1], top[i]). The first
        /// generator goes along +Y from the origin. Every later point is placed from two known
        /// points and two 3D distances, so those lengths carry over to the flat pattern. Returns
        /// false with a column-numbered message when the distances cannot form a triangle.
        /// </summary>
        static bool UnfoldTwoSides(IList<V3> bottom, IList<V3> top, double[] Ls, V2[] q, V2[] r, out string err)
        {
            err = "";
            int n = bottom.Count;
            q[0] = new V2(0, 0);
            r[0] = new V2(0, Ls[0]);
            for (int i = 1; i < n; i++)
            {
                double lBot = Dist(bottom[i - 1], bottom[i]);
                double lTop = Dist(top[i - 1], top[i]);
                double lVert = Dist(bottom[i], top[i - 1]);

                V2 pb;
                if (!CircCross(q[i - 1], r[i - 1], lBot, lVert, out pb))
                { err = "第 " + (i + 1) + " 列底边求交失败（三角不等式不成立，检查两端点列是否逐点对应）"; return false; }
                q[i] = pb;

                V2 pt;
                if (!CircCross(q[i], r[i - 1], Ls[i], lTop, out pt))
                { err = "第 " + (i + 1) + " 列顶边求交失败（三角不等式不成立）"; return false; }
                r[i] = pt;
            }
            return true;
        }

        /// <summary>
        /// Returns the point at distance r1 from A and r2 from B that lies to the left of the
        /// direction from A to B, so each new triangle lands on the same side. Example: A (0,0), B
        /// (0,4), r1 3 and r2 5 give t 0, h 3 and p (-3,0).
        /// </summary>
        static bool CircCross(V2 A, V2 B, double r1, double r2, out V2 p)
        {
            p = new V2(A.X + r1, A.Y);
            double dx = B.X - A.X, dy = B.Y - A.Y;
            double d = Math.Sqrt(dx * dx + dy * dy);
            // Coincident centers give no unique point. The call succeeds only if the radii agree,
            // and then returns A moved by r1 along +X.
            if (d < 1e-12)
            {
                return Math.Abs(r1 - r2) <= 1e-6;
            }
            // t is the distance along AB from A to the foot of the common chord, and h is half
            // that chord. A negative h squared within 1e-6 is treated as touching circles.
            double t = (r1 * r1 - r2 * r2 + d * d) / (2 * d);
            double h2 = r1 * r1 - t * t;
            if (h2 < -1e-6) return false;
            double h = h2 > 0 ? Math.Sqrt(h2) : 0;
            double mx = A.X + t * (dx / d), my = A.Y + t * (dy / d);
            p = new V2(mx + h * (-dy / d), my + h * (dx / d));
            return true;
        }

        /// <summary>
        /// Turns the layout so the bisector of the two end generator directions points along +Y,
        /// then shifts it so the smallest X and Y are zero. Example: end directions (0,1) and (1,0)
        /// have their bisector at 45 degrees, so rot is 45 degrees counterclockwise. The result is
        /// in (-180, 180]. Returns 0 without moving the points when an end generator is too short
        /// or the two directions are opposite.
        /// </summary>
        static double Orient(V2[] q, V2[] r)
        {
            int n = q.Length;
            if (n < 3) return 0;
            double b0x = r[0].X - q[0].X, b0y = r[0].Y - q[0].Y;
            double b1x = r[n - 1].X - q[n - 1].X, b1y = r[n - 1].Y - q[n - 1].Y;
            double l0 = Math.Sqrt(b0x * b0x + b0y * b0y), l1 = Math.Sqrt(b1x * b1x + b1y * b1y);
            if (l0 < 1e-9 || l1 < 1e-9) return 0;
            b0x /= l0; b0y /= l0; b1x /= l1; b1y /= l1;
            double bx = b0x + b1x, by = b0y + b1y;
            double bl = Math.Sqrt(bx * bx + by * by);
            if (bl < 1e-6) return 0;
            bx /= bl; by /= bl;
            double rot = Math.PI / 2 - Math.Atan2(by, bx);
            double cs = Math.Cos(rot), sn = Math.Sin(rot);
            Rot2(q, cs, sn);
            Rot2(r, cs, sn);

            double mnx = double.MaxValue, mny = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                if (q[i].X < mnx) mnx = q[i].X;
                if (q[i].Y < mny) mny = q[i].Y;
                if (r[i].X < mnx) mnx = r[i].X;
                if (r[i].Y < mny) mny = r[i].Y;
            }
            if (Math.Abs(mnx) > 1e-12 || Math.Abs(mny) > 1e-12)
                for (int i = 0; i < n; i++)
                {
                    q[i] = new V2(q[i].X - mnx, q[i].Y - mny);
                    r[i] = new V2(r[i].X - mnx, r[i].Y - mny);
                }

            double deg = rot * 180 / Math.PI;
            while (deg <= -180) deg += 360;
            while (deg > 180) deg -= 360;
            return deg;
        }

        static void Rot2(V2[] p, double cs, double sn)
        {
            for (int i = 0; i < p.Length; i++)
            {
                double x = p[i].X, y = p[i].Y;
                p[i] = new V2(x * cs - y * sn, x * sn + y * cs);
            }
        }

        /// <summary>
        /// Greedy fit starting at index i: tries arcs ending at i+2, i+3 and onward, keeps the
        /// longest within tol, and stops at the first failure. When none fits, it adds one straight
        /// segment to i+1. Example: with tol 0.02, if the arc to i+4 deviates 0.01 and the arc to
        /// i+5 deviates 0.03, the arc to i+4 is kept and fitting resumes at i+4.
        /// </summary>
        static void FitArcs(IList<V2> pts, double tol, List<Seg> segs, ref double worst)
        {
            int N = pts.Count;
            int i = 0;
            while (i < N - 1)
            {
                int bestJ = -1;
                Seg best = default(Seg);
                for (int j = i + 2; j < N; j++)
                {
                    Seg g;
                    if (!TryArc(pts, i, j, out g)) break;
                    if (g.MaxDev > tol) break;
                    bestJ = j;
                    best = g;
                }
                if (bestJ < 0)
                {
                    segs.Add(Line(pts[i], pts[i + 1]));
                    i++;
                }
                else
                {
                    segs.Add(best);
                    if (best.MaxDev > worst) worst = best.MaxDev;
                    i = bestJ;
                }
            }
        }

        /// <summary>
        /// Fits a circle through the two end points and the point at the middle index, then
        /// measures how far every point between them lies from that circle. Collinear runs and
        /// radii above 1e9 are rejected, so they become lines.
        /// </summary>
        static bool TryArc(IList<V2> pts, int i, int j, out Seg sg)
        {
            sg = default(Seg);
            if (j - i < 2) return false;
            V2 A = pts[i], B = pts[j], M = pts[(i + j) / 2];
            double cx, cy, R;
            if (!Circle3(A, M, B, out cx, out cy, out R)) return false;
            if (R > 1e9) return false;

            double dev = 0;
            for (int k = i; k <= j; k++)
            {
                double dx = pts[k].X - cx, dy = pts[k].Y - cy;
                double e = Math.Abs(Math.Sqrt(dx * dx + dy * dy) - R);
                if (e > dev) dev = e;
            }
            sg.A = A; sg.B = B; sg.Cx = cx; sg.Cy = cy; sg.R = R; sg.MaxDev = dev;
            sg.Bulge = BulgeThrough(cx, cy, A, M, B);
            return true;
        }

        /// <summary>
        /// Circumcenter of three points from the determinant formula; d is zero when the points are
        /// collinear.
        /// </summary>
        static bool Circle3(V2 p0, V2 p1, V2 p2, out double cx, out double cy, out double R)
        {
            cx = cy = R = 0;
            double ax = p0.X, ay = p0.Y, bx = p1.X, by = p1.Y, cxx = p2.X, cyy = p2.Y;
            double d = 2 * (ax * (by - cyy) + bx * (cyy - ay) + cxx * (ay - by));
            if (Math.Abs(d) < 1e-12) return false;
            double a2 = ax * ax + ay * ay;
            double b2 = bx * bx + by * by;
            double c2 = cxx * cxx + cyy * cyy;
            cx = (a2 * (by - cyy) + b2 * (cyy - ay) + c2 * (ay - by)) / d;
            cy = (a2 * (cxx - bx) + b2 * (ax - cxx) + c2 * (bx - ax)) / d;
            R = Math.Sqrt((ax - cx) * (ax - cx) + (ay - cy) * (ay - cy));
            return true;
        }

        /// <summary>
        /// Picks the sweep from A to B that passes through M, with all angles taken in [0, 2π). If
        /// M lies inside the counterclockwise sweep from A to B, the arc is counterclockwise;
        /// otherwise it is the clockwise complement. Example: A at 0, M at 45 and B at 90 degrees
        /// give bulge tan 22.5° ≈ 0.414. With M at 180 degrees the sweep is -270 degrees, so the
        /// bulge is ≈ -2.414.
        /// </summary>
        static double BulgeThrough(double cx, double cy, V2 A, V2 M, V2 B)
        {
            double a0 = Math.Atan2(A.Y - cy, A.X - cx) % (2 * Math.PI);
            double b0 = Math.Atan2(B.Y - cy, B.X - cx) % (2 * Math.PI);
            double m0 = Math.Atan2(M.Y - cy, M.X - cx) % (2 * Math.PI);
            if (a0 < 0) a0 += 2 * Math.PI;
            if (b0 < 0) b0 += 2 * Math.PI;
            if (m0 < 0) m0 += 2 * Math.PI;
            double spanB = b0 - a0; if (spanB < 0) spanB += 2 * Math.PI;
            double spanM = m0 - a0; if (spanM < 0) spanM += 2 * Math.PI;
            double delta = (spanM < spanB) ? spanB : -(2 * Math.PI - spanB);
            return Math.Tan(delta / 4);
        }

        static double Dist(V3 a, V3 b) { double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z; return Math.Sqrt(dx * dx + dy * dy + dz * dz); }
        static double Dist2(V2 a, V2 b) { double dx = a.X - b.X, dy = a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }
        static Seg Line(V2 a, V2 b) { return new Seg { A = a, B = b, Bulge = 0, MaxDev = 0 }; }
        static double PolyLen(IList<V2> p)
        {
            double t = 0;
            for (int i = 1; i < p.Count; i++) t += Dist2(p[i - 1], p[i]);
            return t;
        }
        /// <summary>
        /// Moves each end point outward by d along its end segment. An end whose segment has zero
        /// length stays where it is.
        /// </summary>
        static void ExtendEnd(V2[] p, double d)
        {
            int n = p.Length;
            if (n < 2 || d <= 1e-12) return;
            double dx = p[0].X - p[1].X, dy = p[0].Y - p[1].Y;
            double l = Math.Sqrt(dx * dx + dy * dy);
            if (l > 1e-12) p[0] = new V2(p[0].X + dx / l * d, p[0].Y + dy / l * d);
            dx = p[n - 1].X - p[n - 2].X; dy = p[n - 1].Y - p[n - 2].Y;
            l = Math.Sqrt(dx * dx + dy * dy);
            if (l > 1e-12) p[n - 1] = new V2(p[n - 1].X + dx / l * d, p[n - 1].Y + dy / l * d);
        }
    }
}
