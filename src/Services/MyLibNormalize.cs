/*
 * Projects 3D polylines, each a flat list of x,y,z triples, into integer 2D strokes fitted into a
 * 1000×1000 canvas with a 60-unit margin. Run first takes the 3D bounding box to choose a
 * projection: isometric, MyLibPlanar's tilted-plane frame, or simply dropping Z. A second pass
 * measures the projected bounds, and a third scales, centres, rounds and flips Y. Non-finite
 * points are skipped in every pass, incomplete trailing values are ignored, and why explains any
 * empty result.
 */
using System;
using System.Collections.Generic;

namespace Peltaren.Services
{
    /// <summary>
    /// 3D 线条折线 → 归一到 [0,1000]² 的 2D 折线。<br/>
    ///
    /// 投影方式三选一：<br/>
    ///   3D 块（XY 包围盒一边明显短、且有 Z 高度） → 等轴测<br/>
    ///   共面且明显倾斜的平面图（MyLibPlanar 判定）→ 摆正后投影<br/>
    ///   其余                                         → 直接丢 Z<br/>
    ///
    /// 去重是「相邻输出点不重复」。
    /// </summary>
    internal static class MyLibNormalize
    {
        public const int Canvas = 1000;
        /// <summary>
        /// Pad keeps the drawing 60 units in from every edge, leaving 1000 − 2·60 = 880 units for
        /// the geometry.
        /// </summary>
        public const int Pad = 60;

        private static bool Finite(double d)
        {
            return !double.IsNaN(d) && !double.IsInfinity(d);
        }

        /// <summary>
        /// Clamp only catches rounding at the edges; with the padding, scaled points already fall
        /// inside the canvas.
        /// </summary>
        private static int Clamp(int v)
        {
            if (v < 0) return 0;
            if (v > Canvas) return Canvas;
            return v;
        }

        /// <summary>
        /// 算出投影，归一，写 strokes。<br/>
        /// allowPlanar = false：不走平面摆正。
        /// </summary>
        public static List<int[]> Run(List<List<double>> strokes3d, out string why, out bool usedIso, bool allowPlanar = true)
        {
            why = null;
            usedIso = false;
            var out2d = new List<int[]>();
            if (strokes3d == null || strokes3d.Count == 0)
            {
                why = "没有可画的几何";
                return out2d;
            }
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue,
                   maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (var st in strokes3d)
                for (int i = 0; i + 2 < st.Count; i += 3)
                {
                    double px = st[i], py = st[i + 1], pz = st[i + 2];
                    if (!Finite(px) || !Finite(py) || !Finite(pz)) continue;
                    if (px < minX) minX = px;
                    if (px > maxX) maxX = px;
                    if (py < minY) minY = py;
                    if (py > maxY) maxY = py;
                    if (pz < minZ) minZ = pz;
                    if (pz > maxZ) maxZ = pz;
                }
            // minX still above maxX means no finite triple was seen, which includes strokes too
            // short to hold one triple.
            if (minX > maxX)
            {
                why = "几何里没有有效坐标";
                return out2d;
            }
            double spanX = maxX - minX, spanY = maxY - minY, spanZ = maxZ - minZ;

            // 等轴测（3D 块）：短边 < 长边 20%，且 Z 方向确实有「高度」。
            double span = Math.Max(spanX, spanY);
            // For spans 1000 × 100 × 200, the short side 100 is below 200 and Z 200 is above 50,
            // so the isometric view is used; a flat plan with spanZ = 0 never qualifies.
            usedIso = span > 1e-9 && Math.Min(spanX, spanY) < 0.2 * span
                      && spanZ > 0.05 * span;

            // 真平面：不是等轴测那种 3D 块，但整组线条共面且倾斜。
            MyLibPlanar.Info sheet = null;
            if (!usedIso && allowPlanar)
            {
                sheet = MyLibPlanar.Analyze(strokes3d);
                if (!sheet.Fire) sheet = null;
            }

            Func<double, double, double, double> px2, py2;
            if (usedIso)
            {
                // Standard isometric: u = (x − y)·√3/2, v = z − (x + y)/2; for example, (1,0,0)
                // maps to (0.866, −0.5).
                px2 = (x, y, z) => (x - y) * (Math.Sqrt(3) / 2.0);
                py2 = (x, y, z) => z - (x + y) * 0.5;
            }
            else if (sheet != null)
            {
                MyLibPlanar.Info info = sheet;
                // Both delegates call Apply on the same Info, so u and v come from one rotation
                // about the plane's centroid; the discards drop the unused outputs.
                px2 = (x, y, z) => { MyLibPlanar.Apply(info, x, y, z, out double u, out double _, out double _); return u; };
                py2 = (x, y, z) => { MyLibPlanar.Apply(info, x, y, z, out double _, out double v, out double _); return v; };
            }
            else
            {
                px2 = (x, y, z) => x;
                py2 = (x, y, z) => y;
            }
            double mnX = double.MaxValue, mnY = double.MaxValue, mxX = double.MinValue, mxY = double.MinValue;
            foreach (var st in strokes3d)
                for (int i = 0; i + 2 < st.Count; i += 3)
                {
                    if (!Finite(st[i]) || !Finite(st[i + 1]) || !Finite(st[i + 2])) continue;
                    double x = px2(st[i], st[i + 1], st[i + 2]);
                    double y = py2(st[i], st[i + 1], st[i + 2]);
                    if (x < mnX) mnX = x;
                    if (x > mxX) mxX = x;
                    if (y < mnY) mnY = y;
                    if (y > mxY) mxY = y;
                }
            if (mnX > mxX)
            {
                why = "投影后没有有效坐标";
                return out2d;
            }
            double w = mxX - mnX, h = mxY - mnY;
            double m = Math.Max(w, h);
            // A zero extent on both axes, when every point projects to the same spot, would make
            // the scale below divide by zero.
            if (m < 1e-9)
            {
                why = "几何缩成一个点";
                return out2d;
            }
            double canvas = Canvas;
            const double pad = Pad;
            double inner = canvas - 2 * pad;
            // One scale, taken from the larger side, keeps the aspect ratio, and the offsets
            // centre the smaller side; for w=200 and h=100 the scale is 4.4, offX is 60 and offY
            // is 60+(880−440)/2=280.
            double scale = inner / m;
            double offX = pad + (inner - w * scale) / 2.0;
            double offY = pad + (inner - h * scale) / 2.0;

            foreach (var st in strokes3d)
            {
                var xy = new List<int>(st.Count / 3 * 2);
                int lx = int.MinValue, ly = int.MinValue;
                for (int i = 0; i + 2 < st.Count; i += 3)
                {
                    if (!Finite(st[i]) || !Finite(st[i + 1]) || !Finite(st[i + 2])) continue;
                    double u = px2(st[i], st[i + 1], st[i + 2]);   // ★ 与上同一投影
                    double v = py2(st[i], st[i + 1], st[i + 2]);
                    int xx = Clamp((int)Math.Round(offX + (u - mnX) * scale));
                    // Y is flipped so a larger projected v gives a smaller canvas y, as in screen
                    // coordinates where Y grows downward.
                    int yy = Clamp((int)Math.Round(canvas - (offY + (v - mnY) * scale)));
                    // A point that rounds to the same pixel as the last kept one is dropped; lx
                    // and ly start at int.MinValue, so the first point is always kept.
                    if (xx != lx || yy != ly)
                    {
                        xy.Add(xx); xy.Add(yy);
                        lx = xx; ly = yy;
                    }
                }
                // A stroke with fewer than two distinct pixels (four ints) is discarded.
                if (xy.Count >= 4)
                    out2d.Add(xy.ToArray());
            }
            if (out2d.Count == 0) why = "几何归一化后什么都不剩";
            return out2d;
        }
    }
}
