/*
 * Decides whether a set of 3D points lies on one tilted plane and, if so, builds a rotation that
 * lays that plane flat. Analyze gathers the finite triples, computes their centroid and 1/n
 * covariance, diagonalises the covariance with a Jacobi rotation routine and sorts the eigenvalues
 * in descending order. The axis of the smallest eigenvalue becomes the normal. The returned Info
 * always carries Pts and a Why text; Center and Row are filled only when Fire is true, and Apply
 * reads them, so it needs such an Info. Apply subtracts the centroid and multiplies by Row, giving
 * in-plane u, v and off-plane w.
 */
using System;
using System.Collections.Generic;

namespace Peltaren.Services
{
    /// <summary>
    /// 平面图检测与摆正。
    ///
    /// 做法：用全部点的协方差矩阵求主惯性轴（λ1≥λ2≥λ3），判断这组线条是不是共面；
    /// 共面、不是一条线、且相对世界 XY 明显倾斜时，把点变换到以该平面为基准的坐标系
    /// （Right, Up, N）再画，线稿就是对的了。
    /// </summary>
    internal static class MyLibPlanar
    {
        // λ3/λ2 < 这个 → 判为平面。
        public const double Tol32 = 1e-6;

        // λ2/λ1 > 这个 → 不是一条线。
        public const double Min21 = 0.02;

        // 法线偏离世界 Z 不超过这个角度时视为本来就平放，不摆正。
        public const double MaxTiltDeg = 20.0;
        /// <summary>
        /// cos 20° is about 0.94; an |nz| below it means the normal leans more than 20° away from
        /// world Z.
        /// </summary>
        public static readonly double MaxTiltCos = Math.Cos(MaxTiltDeg * Math.PI / 180.0);

        /// <summary>
        /// The fields are filled step by step: Pts always, the eigenvalues and ratios once there
        /// are at least 8 points, N and TiltDeg once the normal is usable, and Right, Up, Center
        /// and Row only on success.
        /// </summary>
        public sealed class Info
        {
            public bool   Fire;
            public int    Pts;
            public double L1, L2, L3;          // λ1≥λ2≥λ3
            public double R21, R32;
            public double TiltDeg;
            public double[] N;                 // 法线（单位，指向 +Z 一侧）
            public double[] Right, Up;         // 平面内的正交基
            public double[] Center;            // 3D 质心
            public double[][] Row;             // 摆正旋转（行向量）

            public string Why = "";
        }

        private static bool Finite(double d)
        {
            return !double.IsNaN(d) && !double.IsInfinity(d);
        }

        public static Info Analyze(IList<List<double>> strokes)
        {
            Info r = new Info();
            var px = new List<double>();
            var py = new List<double>();
            var pz = new List<double>();
            if (strokes != null)
                foreach (var st in strokes)
                {
                    if (st == null) continue;
                    for (int i = 0; i + 2 < st.Count; i += 3)
                    {
                        double a = st[i], b = st[i + 1], c = st[i + 2];
                        if (!Finite(a) || !Finite(b) || !Finite(c)) continue;
                        px.Add(a); py.Add(b); pz.Add(c);
                    }
                }

            int n = px.Count;
            r.Pts = n;
            // With fewer than 8 finite points the result returns with Fire false and all
            // eigenvalues zero.
            if (n < 8)
            {
                r.Why = "点太少，判不了平面";
                return r;
            }

            // 3D 质心
            double cx = 0, cy = 0, cz = 0;
            for (int i = 0; i < n; i++) { cx += px[i]; cy += py[i]; cz += pz[i]; }
            cx /= n; cy /= n; cz /= n;

            // 协方差（取 1/n）
            double sxx = 0, sxy = 0, sxz = 0, syy = 0, syz = 0, szz = 0;
            for (int i = 0; i < n; i++)
            {
                double dx = px[i] - cx, dy = py[i] - cy, dz = pz[i] - cz;
                sxx += dx * dx; sxy += dx * dy; sxz += dx * dz;
                syy += dy * dy; syz += dy * dz; szz += dz * dz;
            }
            // Dividing by n rather than n−1 scales every eigenvalue equally, so the ratio tests
            // are unaffected.
            sxx /= n; sxy /= n; sxz /= n; syy /= n; syz /= n; szz /= n;

            double[,] m =
            {
                { sxx, sxy, sxz },
                { sxy, syy, syz },
                { sxz, syz, szz },
            };
            double[] vals = new double[3];
            double[,] vecs = new double[3, 3];
            // Jacobi overwrites m with its nearly diagonal form; column k of vecs is the
            // eigenvector for vals[k].
            Jacobi(m, vals, vecs);

            // 降序排
            if (vals[0] < vals[1]) Swap(vals, vecs, 0, 1);
            if (vals[1] < vals[2]) Swap(vals, vecs, 1, 2);
            if (vals[0] < vals[1]) Swap(vals, vecs, 0, 1);

            r.L1 = vals[0]; r.L2 = vals[1]; r.L3 = vals[2];
            // The Max(1e-300, …) guard prevents division by zero; for collinear points L2 = L3 =
            // 0, so R32 = 0 passes the flat test but R21 = 0 fails the not-a-line test.
            r.R21 = r.L2 / Math.Max(1e-300, r.L1);
            r.R32 = r.L3 / Math.Max(1e-300, r.L2);

            // 法线 = 最小惯性轴，翻到 +Z 一侧并归一
            double nx = vecs[0, 2], ny = vecs[1, 2], nz = vecs[2, 2];
            // An eigenvector's sign is arbitrary; flipping it so nz ≥ 0 gives a fixed orientation
            // for the basis built below.
            if (nz < 0.0)
            {
                nx = -nx; ny = -ny; nz = -nz;
            }
            double norm = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (norm < 1e-300)
            {
                r.Why = "法线退化";
                return r;
            }
            nx /= norm; ny /= norm; nz /= norm;
            r.N = new[] { nx, ny, nz };

            // |nz| is capped at 1 so rounding cannot push Acos out of its domain; TiltDeg is the
            // angle between the normal and world Z.
            double az = Math.Abs(nz);
            if (az > 1.0) az = 1.0;
            r.TiltDeg = Math.Acos(az) * 180.0 / Math.PI;

            // A plane tilted 45° has |nz| ≈ 0.707 < 0.94, so leanBounded holds; a horizontal
            // drawing has |nz| ≈ 1 and is left to the plain drop-Z path.
            bool flatPlane = r.R32 < Tol32;                 // 必须是真平面
            bool thinEnough = r.R21 > Min21;                // 必须不是线
            bool leanBounded = az < MaxTiltCos;             // 必须明显倾斜

            r.Fire = flatPlane && thinEnough && leanBounded;
            if (!r.Fire)
            {
                // Why reports only the first test that failed, checked in the order flat,
                // not-a-line, tilted.
                if (!flatPlane)
                    r.Why = string.Format("不是真平面（λ3/λ2 = {0:0.###e+0}）", r.R32);
                else if (!thinEnough)
                    r.Why = string.Format("太窄，像一条线（λ2/λ1 = {0:0.####}）", r.R21);
                else
                    r.Why = string.Format("本来就是平的（法线偏 Z 只有 {0:0.#}°）", r.TiltDeg);
                return r;
            }

            // 构造正交基：Up = 世界 +Z 去掉法线方向的分量，Right = Up × N。
            double upX = -nz * nx;
            double upY = -nz * ny;
            double upZ = 1.0 - nz * nz;
            double upn = Math.Sqrt(upX * upX + upY * upY + upZ * upZ);
            if (upn < 1e-9)                              // 法线正好竖直
            { upX = 0; upY = 1; upZ = 0; upn = 1e0; }
            upX /= upn; upY /= upn; upZ /= upn;

            // Right = Up × N; Up is perpendicular to the unit N, so Right comes out unit length up
            // to rounding, and (Right, Up, N) forms a right-handed frame.
            double rtX = upY * nz - upZ * ny;
            double rtY = upZ * nx - upX * nz;
            double rtZ = upX * ny - upY * nx;
            double rtn = Math.Sqrt(rtX * rtX + rtY * rtY + rtZ * rtZ);
            if (rtn < 1e-9) { r.Why = "摆正基退化"; r.Fire = false; return r; }
            rtX /= rtn; rtY /= rtn; rtZ /= rtn;

            r.Right = new[] { rtX, rtY, rtZ };
            r.Up = new[] { upX, upY, upZ };
            r.Center = new[] { cx, cy, cz };
            // Each row is one new axis, so multiplying a centred point by Row projects it onto
            // Right, Up and N in turn.
            r.Row = new[] { r.Right, r.Up, r.N };

            r.Why = "";
            return r;
        }

        /// <summary>
        /// A point at Center + 2·Right + 3·Up maps to u=2, v=3, w=0.
        /// </summary>
        public static void Apply(Info info, double x, double y, double z,
                                 out double u, out double v, out double w)
        {
            double dx = x - info.Center[0];
            double dy = y - info.Center[1];
            double dz = z - info.Center[2];
            u = dx * info.Row[0][0] + dy * info.Row[0][1] + dz * info.Row[0][2];
            v = dx * info.Row[1][0] + dy * info.Row[1][1] + dz * info.Row[1][2];
            w = dx * info.Row[2][0] + dy * info.Row[2][1] + dz * info.Row[2][2];
        }

        // ---------- 对称 3×3 Jacobi 特征值

        private static void Swap(double[] w, double[,] v, int i, int j)
        {
            // Swapping the values together with the matching columns of v keeps each eigenvector
            // paired with its eigenvalue.
            double t = w[i]; w[i] = w[j]; w[j] = t;
            for (int k = 0; k < 3; k++)
            {
                double u = v[k, i]; v[k, i] = v[k, j]; v[k, j] = u;
            }
        }

        /// <summary>
        /// Repeatedly zeroes the largest off-diagonal entry with a plane rotation and accumulates
        /// the rotations in v, then reads the diagonal of a as eigenvalues; a is destroyed in the
        /// process.
        /// </summary>
        private static void Jacobi(double[,] a, double[] w, double[,] v)
        {
            // 恒等
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    v[i, j] = (i == j) ? 1.0 : 0.0;

            // A 3×3 symmetric matrix normally converges within a few sweeps; the cap of 60
            // rotations bounds the loop if it does not.
            const int maxIterations = 60;
            for (int it = 0; it < maxIterations; it++)
            {
                // 找非对角项里绝对值最大的
                int p = 0, q = 1;
                double max = Math.Abs(a[0, 1]);
                if (Math.Abs(a[0, 2]) > max) { max = Math.Abs(a[0, 2]); p = 0; q = 2; }
                if (Math.Abs(a[1, 2]) > max) { max = Math.Abs(a[1, 2]); p = 1; q = 2; }
                // The matrix is already diagonal, for example the all-zero covariance of identical
                // points, so the loop stops early.
                if (max < 1e-300) break;

                double eval1 = a[p, p], eval2 = a[q, q], pq = a[p, q];
                // The angle satisfies tan 2θ = 2·a_pq / (a_qq − a_pp), which makes the rotated pq
                // entry zero; Atan2 also handles equal diagonal entries.
                double theta = 0.5 * Math.Atan2(2.0 * pq, eval2 - eval1);
                double co = Math.Cos(theta), si = Math.Sin(theta);

                // B = Rᵀ A R，只碰 p/q 两行两列
                a[p, p] = co * co * eval1 - 2.0 * si * co * pq + si * si * eval2;
                a[q, q] = si * si * eval1 + 2.0 * si * co * pq + co * co * eval2;
                a[p, q] = a[q, p] = 0.0;

                // Only the one index k other than p and q remains; its row and column entries are
                // rotated, and each value is written to both symmetric positions.
                for (int k = 0; k < 3; k++)
                {
                    if (k != p && k != q)
                    {
                        double apk = a[k, p], aqk = a[k, q];
                        a[p, k] = a[k, p] = co * apk - si * aqk;
                        a[q, k] = a[k, q] = si * apk + co * aqk;
                    }
                }

                // This applies V ← V·R, so the columns of v converge to the eigenvectors of the
                // original matrix.
                for (int k = 0; k < 3; k++)
                {
                    double vkp = v[k, p], vkq = v[k, q];
                    v[k, p] = co * vkp - si * vkq;
                    v[k, q] = si * vkp + co * vkq;
                }
            }

            for (int i = 0; i < 3; i++) w[i] = a[i, i];
        }
    }
}
