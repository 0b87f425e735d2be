/*
 * Measures a 3D solid's boundary faces to tell a flat board from a curved shape, and records the
 * outline size, thickness, arc edges and concave corners. TryMeasure walks every face once. Each
 * face with a usable normal and at least three sampled points adds to the total area and to a
 * shared point cloud. Planar faces are also grouped by parallel normal, and the largest planar
 * face becomes the dominant face. Its normal fixes the thickness projection and a 2D frame, where
 * PrincipalAxis2D and HasConcaveCorner work on that face's outer loop. Measuring runs only while
 * BoardShapeGeom.AcDeep is on; FamilyOf, ShapeText and Summary read the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 板形面片度量结果：先判家族（平板族 / 曲面族），平板族再按主导面轮廓判类型。
    /// Deep 关闭时保守返回「板形未判出」。
    /// </summary>
    public sealed class BoardFace
    {
        /// <summary>
        /// Defaults to 0, which equals FamilyUnknown, so every early false return leaves the family
        /// unknown.
        /// </summary>
        public int Family;                // BoardFaceGeom.FamilyFlat / FamilyCurved
        public Vector3d Normal;           // 主导平面法向
        public double BigArea;            // 与主导法向平行的平面面片面积之和
        public double TotalArea;          // 全部可解码面片面积
        /// <summary>
        /// Stays -1 when the total area is not above 1e-9, and -1 then fails the FlatRatio test, so
        /// the family becomes curved.
        /// </summary>
        public double FaceRatio = -1;     // BigArea / TotalArea（家族向判据）
        public double Width;              // 主轴长（轮廓在二维法向投影上）
        public double Height;             // 次轴长
        /// <summary>
        /// Spans the points of every decoded face, planar or not, along the dominant normal.
        /// </summary>
        public double Thick;              // 法向投影深度（厚）
        public double PlanarDev;          // 主导面片共面偏差
        /// <summary>
        /// Sampled points of the dominant face's outer loop, in model coordinates.
        /// </summary>
        public Point3d[] Outline = new Point3d[0];
        public int FaceCount;             // BREP 面数
        public int PlanarCount;           // 共面且可解码的面片数
        public int NoNormalCount;         // 退化面片数
        public int GroupCount;            // 平行法向分组数
        public int EdgeCount;             // 主导环 Edge 数
        public bool HasArc;               // 有非直线边（弧/圆）
        public bool HasConcave;           // 二维轮廓有内角（凹角）
        public string Note = "";
        public double Ms;                 // 耗时（ms）
    }

    public static class BoardFaceGeom
    {
        public const int FamilyUnknown = 0;
        public const int FamilyFlat = 1;      // 平板族：只有面积判据，未必是矩形
        public const int FamilyCurved = 2;

        /// <summary>
        /// Example: top and bottom of 1000 each plus sides totalling 400 give 2000 / 2400 ≈ 0.83,
        /// so the solid counts as flat.
        /// </summary>
        public const double FlatRatio = 0.6;       // BigArea/TotalArea ≥ → 平板族
        /// <summary>
        /// An absolute dot product above 0.999 allows about 2.6 degrees between normals and also
        /// treats opposite-facing normals as parallel.
        /// </summary>
        public const double ParallelDot = 0.999;   // 平行群判定 |n·m|
        /// <summary>
        /// Cross products of edge vectors are in squared model units; turns smaller than this in
        /// magnitude, such as repeated points at edge joins, count as neither left nor right.
        /// </summary>
        public const double ConcaveEps = 0.5;      // 内角判定叉积阈（模型单位，留容差）

        /// <summary>
        /// 面片度量测板：
        /// 1) 共面面片按平行法向（|n·fn|>0.999）分组累加面积，面积最大的面片给出板法向。
        /// 2) 平板族条件 = 与板法向平行的平面面积 ≥ 所有面片面积和的 FlatRatio（0.6）。
        /// 3) Width/Height = 主导面外环在主轴坐标下的长宽，Thick = 全部点在法向上的投影深度。
        /// </summary>
        public static bool TryMeasure(Entity ent, out BoardFace bf)
        {
            bf = new BoardFace();
            // Checked before the stopwatch starts, so Ms stays 0 on this return.
            if (!BoardShapeGeom.AcDeep)
            {
                bf.Note = "ACIS 深探测已关闭（q1070 保护开关）";
                return false;
            }

            var sw = Stopwatch.StartNew();
            try
            {
                var solid = ent as Solid3d;
                if (solid == null)
                {
                    bf.Note = "不是三维实体";
                    return false;
                }
                using (var brep = new Brep(solid))
                {
                    // 面片分组
                    var groupNormals = new List<Vector3d>();
                    var groupAreas = new List<double>();
                    double total = 0;
                    double bestArea = -1;
                    double bestDev = -1;
                    Vector3d bestNormal = new Vector3d();
                    List<Point3d> bestOutline = null;
                    BoundaryLoop bestOuter = null;

                    var allPts = new List<Point3d>();
                    foreach (Face face in brep.Faces)
                    {
                        bf.FaceCount++;
                        // A zero vector means no two non-collinear edges were found; such a face
                        // is left out of every area.
                        Vector3d fn = BrepGeom.FaceNormal(face);
                        if (fn.Length < 1e-9)
                        {
                            bf.NoNormalCount++;
                            continue;
                        }

                        // 收集各环采样点，周长最长的环作外环
                        var fpts = new List<Point3d>();
                        BoundaryLoop floop = null;
                        double floopLen = -1;
                        List<Point3d> floopPts = null;
                        try
                        {
                            foreach (BoundaryLoop loop in face.Loops)
                            {
                                List<Point3d> lp = BrepGeom.LoopPoints(loop, true);
                                if (lp.Count > 0)
                                {
                                    fpts.AddRange(lp);
                                }
                                // Strict greater-than keeps the first loop on equal lengths, the
                                // same rule as BrepGeom.OuterLoop.
                                double len = BrepGeom.SampledLoopLength(loop);
                                if (len > floopLen)
                                {
                                    floopLen = len;
                                    floop = loop;
                                    floopPts = lp;
                                }
                            }
                        }
                        catch
                        {
                            // A face whose loops throw adds nothing to the areas or the point
                            // cloud.
                            continue;
                        }
                        if (fpts.Count < 3)
                        {
                            continue;
                        }
                        // Points of non-planar faces are kept too, so curved faces still count
                        // toward Thick.
                        allPts.AddRange(fpts);

                        double fa = BrepGeom.FaceRemainingArea(face, fn);
                        // The area is added before the planarity test, so non-planar faces enlarge
                        // only TotalArea and lower FaceRatio.
                        total += fa;

                        double dev;
                        // dev is the largest distance from the face's first point along its
                        // normal; the face must stay within PlanarTol.
                        bool planar = BrepGeom.IsPlanarPoints(fpts, fn, out dev, BrepGeom.PlanarTol);
                        if (!planar)
                        {
                            continue;
                        }
                        bf.PlanarCount++;

                        // 平行群归类
                        Vector3d unit = fn.GetNormal();
                        int gi = -1;
                        // Each group keeps the unit normal of its first face and is not averaged;
                        // the first matching group wins.
                        for (int i = 0; i < groupNormals.Count; i++)
                        {
                            Vector3d gn = groupNormals[i];
                            if (Math.Abs(gn.DotProduct(unit)) > ParallelDot)
                            {
                                gi = i;
                                break;
                            }
                        }
                        if (gi < 0)
                        {
                            groupNormals.Add(unit);
                            groupAreas.Add(fa);
                        }
                        else
                        {
                            groupAreas[gi] = groupAreas[gi] + fa;
                        }
                        // bestArea starts at -1, so even a zero-area planar face can become
                        // dominant; on equal areas the first face stays.
                        if (fa > bestArea)
                        {
                            bestArea = fa;
                            bestNormal = unit;
                            bestDev = dev;
                            bestOuter = floop;
                            bestOutline = floopPts;
                        }
                    }

                    bf.GroupCount = groupNormals.Count;
                    bf.TotalArea = total;
                    if (bestArea < 0 || bestOutline == null || bestOutline.Count < 3)
                    {
                        // The note tells an empty face list apart from faces that all were
                        // skipped.
                        bf.Note = bf.FaceCount == 0 ? "一个面都没取到" : "没有可用的大平面面片";
                        return false;
                    }

                    // 主导面积 = 与 bestNormal 平行（含反向）的各群面积之和
                    double bigArea = 0;
                    for (int i = 0; i < groupNormals.Count; i++)
                    {
                        Vector3d gn = groupNormals[i];
                        // Opposite faces already share a group through the absolute dot product;
                        // this loop also adds any other group whose seed normal lies within
                        // tolerance of bestNormal. Example: a box's faces of 1000, 1000, 100, 100,
                        // 50 and 50 give BigArea 2000 and total 2300.
                        if (Math.Abs(gn.DotProduct(bestNormal)) > ParallelDot)
                        {
                            bigArea += groupAreas[i];
                        }
                    }
                    bf.Normal = bestNormal;
                    bf.BigArea = bigArea;
                    bf.PlanarDev = bestDev;
                    bf.FaceRatio = total > 1e-9 ? bigArea / total : -1;
                    bf.Outline = bestOutline.ToArray();

                    // 厚：所有可解码面片点群在 bestNormal 上的投影深度
                    double dotMin = double.MaxValue;
                    double dotMax = double.MinValue;
                    foreach (Point3d p in allPts)
                    {
                        double d = p.X * bestNormal.X + p.Y * bestNormal.Y + p.Z * bestNormal.Z;
                        if (d < dotMin) dotMin = d;
                        if (d > dotMax) dotMax = d;
                    }
                    // Example: points from z=0 to z=18 with normal +Z give Thick 18; with no
                    // points the result is 0.
                    bf.Thick = dotMin > dotMax ? 0 : dotMax - dotMin;

                    // 在法向平面内建二维坐标，求轮廓主轴
                    var us = new List<double>(bestOutline.Count);
                    var vs = new List<double>(bestOutline.Count);
                    Point3d o0 = bestOutline[0];
                    Vector3d un = bestNormal.GetNormal();
                    Vector3d u = un.CrossProduct(Vector3d.ZAxis);
                    // n × Z vanishes when the normal lies along Z, so the X axis is used instead;
                    // u and v = n × u then span the face plane, with the first outline point as
                    // origin.
                    if (u.Length < 1e-6)
                    {
                        un = bestNormal.GetNormal();
                        u = un.CrossProduct(Vector3d.XAxis);
                    }
                    u = u.GetNormal();
                    un = bestNormal.GetNormal();
                    un = un.CrossProduct(u);
                    Vector3d v = un.GetNormal();
                    foreach (Point3d p in bestOutline)
                    {
                        Vector3d d = p - o0;
                        us.Add(d.DotProduct(u));
                        vs.Add(d.DotProduct(v));
                    }
                    double ux, uy;
                    // Rotating to the principal axis measures a turned board along its own sides,
                    // so a 600×300 rectangle at 30 degrees still gives 600 and 300.
                    PrincipalAxis2D(us, vs, out ux, out uy);
                    double minU = double.MaxValue, maxU = double.MinValue;
                    double minV = double.MaxValue, maxV = double.MinValue;
                    for (int k = 0; k < us.Count; k++)
                    {
                        double uu = us[k] * ux + vs[k] * uy;
                        double vv = -us[k] * uy + vs[k] * ux;
                        if (uu < minU) minU = uu;
                        if (uu > maxU) maxU = uu;
                        if (vv < minV) minV = vv;
                        if (vv > maxV) maxV = vv;
                    }
                    double lu = maxU - minU;
                    double lv = maxV - minV;
                    // Width is always the larger span, whichever axis it lies on.
                    bf.Width = Math.Max(lu, lv);
                    bf.Height = Math.Min(lu, lv);

                    // 弧/凹内角（主导环）
                    if (bestOuter != null)
                    {
                        try
                        {
                            foreach (Edge e in bestOuter.Edges)
                            {
                                bf.EdgeCount++;
                                Curve3d c = BrepGeom.NativeCurve(e);
                                // Any edge whose native curve is not a straight segment, such as
                                // an arc or circle, sets HasArc.
                                if (c != null && !(c is LineSegment3d))
                                {
                                    bf.HasArc = true;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                    bf.HasConcave = HasConcaveCorner(us, vs, ux, uy);

                    // 家族判据：平行平面面积占比 ≥ FlatRatio → 平板族，否则曲面族
                    bool flatFamily = bf.FaceRatio >= FlatRatio;
                    bf.Family = flatFamily ? FamilyFlat : FamilyCurved;
                    return true;
                }
            }
            catch (Exception ex)
            {
                bf.Family = FamilyUnknown;
                // Any failure is reported with the exception's type name and leaves the family
                // unknown.
                bf.Note = "测量异常：" + ex.GetType().Name;
                return false;
            }
            finally
            {
                // Runs on every return inside the try, so Ms covers early exits as well.
                sw.Stop();
                bf.Ms = sw.Elapsed.TotalMilliseconds;
            }
        }

        /// <summary>
        /// 只取家族；测不出返回 FamilyUnknown。
        /// </summary>
        public static int FamilyOf(Entity ent)
        {
            BoardFace bf;
            // The Note of a failed measurement is dropped here.
            if (!TryMeasure(ent, out bf))
            {
                return FamilyUnknown;
            }
            return bf.Family;
        }

        /// <summary>
        /// 2D 主轴方向（手算 PCA）。点少于 3 或各向同性返回 x 轴。
        /// </summary>
        private static void PrincipalAxis2D(List<double> xs, List<double> ys, out double ux, out double uy)
        {
            // The X axis is the answer for fewer than three points or equal spread in all
            // directions.
            ux = 1;
            uy = 0;
            int n = xs.Count;
            if (n < 3)
            {
                return;
            }
            double mx = 0, my = 0;
            for (int i = 0; i < n; i++)
            {
                mx += xs[i];
                my += ys[i];
            }
            mx /= n;
            my /= n;
            double sxx = 0, sxy = 0, syy = 0;
            for (int i = 0; i < n; i++)
            {
                double dx = xs[i] - mx;
                double dy = ys[i] - my;
                sxx += dx * dx;
                sxy += dx * dy;
                syy += dy * dy;
            }
            if (Math.Abs(sxy) < 1e-9 && Math.Abs(sxx - syy) < 1e-9)
            {
                return; // 各向同性
            }
            // Half the angle of (2·sxy, sxx−syy) points along the largest spread. Example: points
            // on y = x give sxx = syy and sxy > 0, so the angle is π/4 and the axis is (0.707,
            // 0.707).
            double ang = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            ux = Math.Cos(ang);
            uy = Math.Sin(ang);
        }

        /// <summary>
        /// 轮廓旋到主轴坐标后，相邻边叉积同时出现正负即判凹；点少于 4 判不凹。
        /// </summary>
        private static bool HasConcaveCorner(List<double> xs, List<double> ys, double ux, double uy)
        {
            int n = xs.Count;
            // A triangle cannot be concave, so fewer than four points returns false.
            if (n < 4)
            {
                return false;
            }
            double[] tx = new double[n];
            double[] ty = new double[n];
            for (int i = 0; i < n; i++)
            {
                tx[i] = xs[i] * ux + ys[i] * uy;
                ty[i] = -xs[i] * uy + ys[i] * ux;
            }
            bool pos = false;
            bool neg = false;
            for (int i = 0; i < n; i++)
            {
                // Indices wrap with modulo so the corners around the closing point are tested too.
                int j = (i + 1) % n;
                int k = (i + 2) % n;
                double ax = tx[j] - tx[i];
                double ay = ty[j] - ty[i];
                double bx = tx[k] - tx[j];
                double by = ty[k] - ty[j];
                double cross = ax * by - ay * bx;
                if (cross > ConcaveEps)
                {
                    pos = true;
                }
                else if (cross < -ConcaveEps)
                {
                    neg = true;
                }
                // Turns in both directions mean a reflex corner, as in an L shape, while a
                // rectangle turns one way only.
                if (pos && neg)
                {
                    return true;
                }
            }
            return false;
        }

        public static string FamilyText(int family)
        {
            // Any value other than the two families gives the not-determined text.
            switch (family)
            {
                case FamilyFlat:
                    return "平板家族";
                case FamilyCurved:
                    return "曲面家族";
                default:
                    return "板形未判出";
            }
        }

        public static string ShapeText(BoardFace bf)
        {
            if (bf == null || bf.Family == FamilyUnknown)
            {
                return "板形未判出";
            }
            if (bf.Family == FamilyCurved)
            {
                return "曲面（无大平面）";
            }
            // Order matters: arc with concave first, then concave, then arc, then more than six
            // planar faces over the whole solid; a plain six-faced box falls through to a
            // rectangle.
            if (bf.HasArc && bf.HasConcave)
            {
                return "圆弧+内凹（复合）";
            }
            if (bf.HasConcave)
            {
                return "L / U 形（内凹）";
            }
            if (bf.HasArc)
            {
                return "圆角 / 斜切（有弧边）";
            }
            if (bf.PlanarCount > 6)
            {
                return "造型面（多面片）";
            }
            return "平板矩形";
        }

        public static string Summary(BoardFace bf)
        {
            if (bf == null || bf.Family == FamilyUnknown)
            {
                // The note is shown in brackets only when it is not empty.
                return "未判出" + (bf != null && bf.Note != "" ? "（" + bf.Note + "）" : "");
            }
            // Invariant culture keeps the decimal point fixed; P0 shows FaceRatio as a whole
            // percent.
            return string.Format(CultureInfo.InvariantCulture,
                "{0}  轮廓 {1:0.#}×{2:0.#}  厚 {3:0.#}  面占比 {4:P0}", ShapeText(bf), bf.Width, bf.Height, bf.Thick, bf.FaceRatio);
        }
    }
}
