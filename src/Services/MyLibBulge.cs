/*
 * Turns one bulged polyline segment into points along its arc, appending only the points between
 * the two endpoints as x,y pairs to outXY. A zero-length chord, a near-zero bulge or a null list
 * adds nothing.
 */
using System;
using System.Collections.Generic;

namespace Peltaren.Services
{
    /// <summary>
    /// 多段线带凸度（bulge）的弧段 → 采样点。<br/>
    /// 只追加两端之间的中间点（不含起点和终点），按 x,y 成对写进 outXY。
    /// </summary>
    internal static class MyLibBulge
    {
        public static void Sample(double x1, double y1, double x2, double y2, double bulge,
                                  List<double> outXY, int maxSegs = 48)
        {
            if (outXY == null) return;
            if (maxSegs < 2) maxSegs = 2;

            double dx = x2 - x1;
            double dy = y2 - y1;
            double chord = Math.Sqrt(dx * dx + dy * dy);
            if (chord < 1e-12) return;
            if (Math.Abs(bulge) < 1e-9) return;

            // 圆心角 = 4·atan(bulge)
            double sweep = 4.0 * Math.Atan(bulge);
            if (Math.Abs(sweep) < 1e-12) return;

            // The sagitta takes its sign from -bulge, and offset is the signed distance from the
            // chord midpoint to the centre along the left normal; for chord 2 and bulge 1 (a
            // semicircle), the sagitta is -1, the offset is 0 and the radius is 1.
            double sagitta = -bulge * chord / 2.0;
            double half = chord / 2.0;
            double offset = (sagitta * sagitta - half * half) / (2.0 * sagitta);
            double radius = Math.Sqrt(offset * offset + half * half);

            double midX = (x1 + x2) / 2.0;
            double midY = (y1 + y2) / 2.0;
            double normX = -dy / chord;
            double normY = dx / chord;
            double cx = midX + normX * offset;
            double cy = midY + normY * offset;

            // 每段约 15°，段数取偶数，再受 maxSegs 限制
            int segs = (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 12.0));
            if (segs < 2) segs = 2;
            if ((segs & 1) != 0) segs++;
            if (segs > maxSegs) segs = maxSegs;
            if (segs < 2) segs = 2;

            // The start angle runs from the centre to the first endpoint, and sweep keeps its
            // sign, so stepping by sweep/segs follows the bulge direction; i stops before segs, so
            // the end point is not added.
            double start = Math.Atan2(y1 - cy, x1 - cx);
            for (int i = 1; i < segs; i++)
            {
                double ang = start + sweep * i / segs;
                outXY.Add(cx + radius * Math.Cos(ang));
                outXY.Add(cy + radius * Math.Sin(ang));
            }
        }
    }
}
