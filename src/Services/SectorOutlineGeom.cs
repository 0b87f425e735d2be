/*
 * Builds an outline in the EllipseUnfoldGeom.Result form from a cone unfolding result. A cylinder
 * becomes a w by h rectangle at the origin. Otherwise the pattern is an annular sector between the
 * outer and inner radii, symmetric about the -Y direction. It is made of an outer arc, a radial
 * line, the inner arc run backwards and a second radial line, then shifted so its bounding box
 * starts at zero.
 */
using System;

namespace Peltaren.Services
{
    public static class SectorOutlineGeom
    {
        public static EllipseUnfoldGeom.Result Build(ConeUnfoldGeom.Result cr)
        {
            var r = new EllipseUnfoldGeom.Result();
            // The fixed values mark an exact shape: a single busbar length, no spread, no fit
            // deviation and no rotation.
            r.Ok = true; r.Error = "";
            r.BusbarMin = r.BusbarMax = cr.Busbar;
            r.BusbarStd = 0;
            r.AngleDeg = cr.AngleDeg;
            r.MaxDev = 0;
            r.TurnDeg = 0;

            if (cr.IsCylinder)
            {
                double w = cr.RectWidth, h = cr.RectHeight;
                var p0 = new EllipseUnfoldGeom.V2(0, 0);
                var p1 = new EllipseUnfoldGeom.V2(w, 0);
                var p2 = new EllipseUnfoldGeom.V2(w, h);
                var p3 = new EllipseUnfoldGeom.V2(0, h);
                r.Outline.Add(new EllipseUnfoldGeom.Seg { A = p0, B = p1, Bulge = 0, MaxDev = 0 });
                r.Outline.Add(new EllipseUnfoldGeom.Seg { A = p1, B = p2, Bulge = 0, MaxDev = 0 });
                r.Outline.Add(new EllipseUnfoldGeom.Seg { A = p2, B = p3, Bulge = 0, MaxDev = 0 });
                r.Outline.Add(new EllipseUnfoldGeom.Seg { A = p3, B = p0, Bulge = 0, MaxDev = 0 });
                r.C0 = p0; r.C1 = p1; r.C2 = p2; r.C3 = p3;
                r.BottomLen = w; r.TopLen = w; r.Width = w; r.Height = h;
                r.ArcCount = 0; r.LineCount = 4;
                return r;
            }

            // The sector spans AngleDeg centered on -90 degrees. For 90 degrees it runs from -135
            // to -45 degrees.
            double thXA = cr.AngleDeg * Math.PI / 180.0;
            double rO = cr.RhoOuter, rI = cr.RhoInner;
            double midXA = -Math.PI / 2;
            double a0 = midXA - thXA / 2, a1 = midXA + thXA / 2;

            var O0 = new EllipseUnfoldGeom.V2(rO * Math.Cos(a0), rO * Math.Sin(a0));
            var O1 = new EllipseUnfoldGeom.V2(rO * Math.Cos(a1), rO * Math.Sin(a1));
            var I1 = new EllipseUnfoldGeom.V2(rI * Math.Cos(a1), rI * Math.Sin(a1));
            var I0 = new EllipseUnfoldGeom.V2(rI * Math.Cos(a0), rI * Math.Sin(a0));

            // Both arcs have the same included angle, so one bulge serves both. It is positive for
            // the outer arc running counterclockwise from O0 to O1 and negated for the inner arc
            // running back from I1 to I0. For 90 degrees it is tan 22.5° ≈ 0.414.
            double bulgeUnit = Math.Tan(thXA / 4);

            r.Outline.Add(new EllipseUnfoldGeom.Seg
            {
                A = O0,
                B = O1,
                Bulge = bulgeUnit,
                Cx = 0,
                Cy = 0,
                R = rO,
                MaxDev = 0
            });
            r.Outline.Add(new EllipseUnfoldGeom.Seg
            {
                A = O1,
                B = I1,
                Bulge = 0,
                MaxDev = 0
            });
            r.Outline.Add(new EllipseUnfoldGeom.Seg
            {
                A = I1,
                B = I0,
                Bulge = -bulgeUnit,
                Cx = 0,
                Cy = 0,
                R = rI,
                MaxDev = 0
            });
            r.Outline.Add(new EllipseUnfoldGeom.Seg
            {
                A = I0,
                B = O0,
                Bulge = 0,
                MaxDev = 0
            });

            r.C0 = O0; r.C1 = O1; r.C2 = I1; r.C3 = I0;
            r.BottomLen = cr.ArcOuter;
            r.TopLen = cr.ArcInner;
            r.ArcCount = 2;
            r.LineCount = 2;

            // The box comes from 65 points on each arc, ends included, because the outer arc can
            // bulge past the corners. Example: rO 10, rI 4 and 90 degrees give X from -7.07 to
            // 7.07 and Y from -10 (at the middle sample) to -2.83, so the box is 14.14 by 7.17.
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            const int samples = 64;
            for (int i = 0; i <= samples; i++)
            {
                double ang = a0 + (a1 - a0) * i / samples;
                double cs = Math.Cos(ang), sn = Math.Sin(ang);
                double ox = rO * cs, oy = rO * sn;
                if (ox < minX) minX = ox;
                if (ox > maxX) maxX = ox;
                if (oy < minY) minY = oy;
                if (oy > maxY) maxY = oy;
                double ix = rI * cs, iy = rI * sn;
                if (ix < minX) minX = ix;
                if (ix > maxX) maxX = ix;
                if (iy < minY) minY = iy;
                if (iy > maxY) maxY = iy;
            }
            r.Width = maxX - minX;
            r.Height = maxY - minY;

            // Arc centers move together with the endpoints so Cx and Cy remain the centers of the
            // moved arcs. The corners are shifted the same way.
            double shX = -minX, shY = -minY;
            if (Math.Abs(shX) > 1e-12 || Math.Abs(shY) > 1e-12)
            {
                for (int i = 0; i < r.Outline.Count; i++)
                {
                    var s = r.Outline[i];
                    s.A = new EllipseUnfoldGeom.V2(s.A.X + shX, s.A.Y + shY);
                    s.B = new EllipseUnfoldGeom.V2(s.B.X + shX, s.B.Y + shY);
                    s.Cx += shX;
                    s.Cy += shY;
                    r.Outline[i] = s;
                }
                r.C0 = new EllipseUnfoldGeom.V2(r.C0.X + shX, r.C0.Y + shY);
                r.C1 = new EllipseUnfoldGeom.V2(r.C1.X + shX, r.C1.Y + shY);
                r.C2 = new EllipseUnfoldGeom.V2(r.C2.X + shX, r.C2.Y + shY);
                r.C3 = new EllipseUnfoldGeom.V2(r.C3.X + shX, r.C3.Y + shY);
            }
            return r;
        }
    }
}
