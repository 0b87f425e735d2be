/*
 * Measures probed solids and prints the results. FitOutlineCircle projects a face's outer-loop
 * points into that face's plane. It stores the outline's fill of its bounding rectangle, then fits
 * a least-squares circle using Solve3 and records radius, residual, chord and sagitta on the
 * ProbeItem. PrintOne writes a ProbeItem to the editor through small formatting helpers. Two
 * overlap measures compare solids: one uses the stored axis-aligned extents, the other a Boolean
 * intersection of cloned solids. The nested classes are plain data holders, and fields left at -1
 * mean "not measured".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Peltaren
{
    public partial class Commands3D
    {
        /// <summary>
        /// Static, so the stored colour per entity id lasts across command runs in the process
        /// until code removes it.
        /// </summary>
        private static readonly Dictionary<ObjectId, Color> _origColors = new Dictionary<ObjectId, Color>();
        /// <summary>
        /// Colours by AutoCAD Colour Index: 1 is red and 8 is grey.
        /// </summary>
        private static readonly Color FocusColor = Color.FromColorIndex(ColorMethod.ByAci, 1);
        private static readonly Color FadedColor = Color.FromColorIndex(ColorMethod.ByAci, 8);
        private static readonly Guid HoleSelPsGuid = new Guid("{D4E5F6A7-B8C9-0D1E-2F3A-4B5C6D7E8F90}");
        private static readonly Guid HolerowPsGuid = new Guid("{A1B2C3D4-5E6F-7A8B-9C0D-E1F2A3B4C5D6}");
        /// <summary>
        /// Unlike the other collections this field is not readonly, so the list instance itself can
        /// be replaced.
        /// </summary>
        private static List<Drawable> _conflictMarks = new List<Drawable>();
        private static readonly Guid HingePsGuid = new Guid("{B2C3D4E5-6F70-8192-A3B4-C5D6E7F80912}");
        private static readonly List<Drawable> _embedArrow = new List<Drawable>();

        // 在大面平面内对外环点做代数法最小二乘拟合圆，并求外接矩形充盈率
        private static void FitOutlineCircle(Point3d[] outline, Vector3d normal, ProbeItem it)
        {
            Vector3d n = normal.GetNormal();
            // Crossing the normal with Z gives an in-plane direction, but this is zero when the
            // face is horizontal, so X is tried next.
            Vector3d u = n.CrossProduct(Vector3d.ZAxis);
            if (u.Length < 1e-6)
                u = n.CrossProduct(Vector3d.XAxis);
            // Only a degenerate normal fails both crosses; nothing is written and CircleOK keeps
            // its prior value.
            if (u.Length < 1e-6)
                return;
            u = u.GetNormal();
            // n × u completes an orthonormal in-plane basis, so (u, v) serve as 2D coordinates on
            // the face.
            Vector3d v = n.CrossProduct(u).GetNormal();

            // Requires at least one point, or outline[0] throws. Shifting to the first point keeps
            // the sums below small, which helps the solve stay well conditioned.
            Point3d origin = outline[0];
            int count = outline.Length;
            double[] xs = new double[count];
            double[] ys = new double[count];
            for (int i = 0; i < count; i++)
            {
                Vector3d d = outline[i] - origin;
                // Any out-of-plane offset of a point is dropped by projecting onto u and v.
                xs[i] = d.DotProduct(u);
                ys[i] = d.DotProduct(v);
            }

            double minX = xs.Min();
            double maxX = xs.Max();
            double minY = ys.Min();
            double maxY = ys.Max();
            // The rectangle is aligned with u and v, not with the outline, so a rotated outline
            // reads as less full. A 100 × 50 rectangle along u gives fill 1.0, and a disc of
            // radius 50 gives about 7854 / 10000 ≈ 0.785.
            double boxArea = Math.Abs((maxX - minX) * (maxY - minY));
            // Fill is only written when OutlineArea was already set positive, so the caller must
            // set OutlineArea first.
            if (boxArea > 1e-6 && it.OutlineArea > 0)
                it.OutlineFill = it.OutlineArea / boxArea;

            // x² + y² + D·x + E·y + F = 0
            double sx = 0, sy = 0, sxx = 0, sxy = 0, syy = 0, sxz = 0, syz = 0, sz = 0;
            for (int i = 0; i < count; i++)
            {
                double x = xs[i];
                double y = ys[i];
                double z = x * x + y * y;
                sx += x;
                sy += y;
                sxx += x * x;
                sxy += x * y;
                syy += y * y;
                sxz += x * z;
                syz += y * z;
                sz += z;
            }

            // Minimising Σ(x² + y² + D·x + E·y + F)² over D, E and F gives these normal equations.
            double[,] m = new double[3, 3]
            {
                { sxx, sxy, sx },
                { sxy, syy, sy },
                { sx, sy, count }
            };
            double[] rhs = new double[] { -sxz, -syz, -sz };
            // Fewer than three distinct points, or all points on a line, make the system singular,
            // so no circle is recorded.
            double[] sol = Solve3(m, rhs);
            if (sol == null)
                return;

            // Completing the square gives centre (−D/2, −E/2) and r² = cx² + cy² − F. For points
            // on a circle with centre (3, 4) and radius 5, D = −6, E = −8 and F = 0, so r² = 9 +
            // 16 = 25.
            double cx = -sol[0] / 2.0;
            double cy = -sol[1] / 2.0;
            double r2 = cx * cx + cy * cy - sol[2];
            // A non-positive r² has no real circle.
            if (r2 <= 1e-9)
                return;
            double r = Math.Sqrt(r2);

            double sumSq = 0;
            for (int i = 0; i < count; i++)
            {
                double dx = xs[i] - cx;
                double dy = ys[i] - cy;
                // Residual is the geometric distance of each point from the fitted circle,
                // combined below as an RMS in drawing units.
                double res = Math.Sqrt(dx * dx + dy * dy) - r;
                sumSq += res * res;
            }
            double resid = Math.Sqrt(sumSq / count);

            // Chord is the largest distance between any two points, checked over all pairs, so
            // cost grows with the square of the point count.
            double chord = 0;
            for (int i = 0; i < count; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    double dx = xs[i] - xs[j];
                    double dy = ys[i] - ys[j];
                    double dist = Math.Sqrt(dx * dx + dy * dy);
                    if (dist > chord)
                        chord = dist;
                }
            }

            double sagitta = 0;
            // The sagitta is the height of the arc over that chord. With r = 100 and chord 120:
            // √(10000 − 3600) = 80, giving a sagitta of 20. If the chord exceeds the diameter, the
            // sagitta stays 0.
            if (r > 1e-6 && chord > 1e-6 && chord <= 2.0 * r)
                sagitta = r - Math.Sqrt(Math.Max(0.0, r * r - chord * chord / 4.0));

            it.CircleOK = true;
            it.CircleR = r;
            it.CircleResid = resid;
            it.CircleChord = chord;
            it.CircleSagitta = sagitta;
        }

        // 3×3 线性方程组（列主元高斯-约当消元），奇异时返回 null
        private static double[] Solve3(double[,] A, double[] B)
        {
            // Working on an augmented copy leaves the caller's A and B unchanged.
            double[,] aug = new double[3, 4];
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                    aug[r, c] = A[r, c];
                aug[r, 3] = B[r];
            }

            // Partial pivoting swaps in the row with the largest magnitude in this column, at or
            // below the diagonal, to limit rounding error.
            for (int col = 0; col < 3; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 3; r++)
                {
                    if (Math.Abs(aug[r, col]) > Math.Abs(aug[pivot, col]))
                        pivot = r;
                }
                // The singularity threshold is absolute, not scaled to the size of the entries.
                if (Math.Abs(aug[pivot, col]) < 1e-12)
                    return null;

                if (pivot != col)
                {
                    for (int c = 0; c < 4; c++)
                    {
                        double tmp = aug[col, c];
                        aug[col, c] = aug[pivot, c];
                        aug[pivot, c] = tmp;
                    }
                }

                // Gauss–Jordan clears the column both above and below the pivot, so the matrix
                // ends up diagonal.
                for (int r = 0; r < 3; r++)
                {
                    if (r == col)
                        continue;
                    double factor = aug[r, col] / aug[col, col];
                    // Columns left of col are already zero in the pivot row, so they are skipped.
                    for (int c = col; c < 4; c++)
                        aug[r, c] -= factor * aug[col, c];
                }
            }

            double[] result = new double[3];
            // With a diagonal matrix, each unknown is its right-hand side divided by its diagonal
            // entry.
            for (int r = 0; r < 3; r++)
                result[r] = aug[r, 3] / aug[r, r];
            return result;
        }

        private static void PrintOne(Editor ed, ProbeItem it)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Sizes come from the axis-aligned bounds Lo/Hi, indexed 0..2 for X, Y and Z.
            double[] size = new double[] { it.Hi[0] - it.Lo[0], it.Hi[1] - it.Lo[1], it.Hi[2] - it.Lo[2] };

            ed.WriteMessage("\n   包围盒 " + Mm(size[0]) + " × " + Mm(size[1]) + " × " + Mm(size[2])
                + (it.ThinOK
                    ? "   最薄轴 " + AxName(it.ThinAxis) + " = " + Mm(it.Thick) + "（判作板厚）"
                    : "   ⚠ 三向太接近，**分不清哪一轴是板厚**（挖槽会跳过这块）"));
            ed.WriteMessage("\n   板形 " + ShapeText2(it.ShapeCode) + "（充盈率 " + FillText2(it.Fill) + "）");
            if (it.ShapeCode == 2)
                ed.WriteMessage("\n      ⚠ 不是轴对齐长方体 ⇒ 现役「包围盒直盒」算法在这块板上**必然多挖**");

            // When the face measurement failed, only the note and the real extents are printed,
            // and all face-based lines are skipped.
            if (!it.FaceOK)
            {
                ed.WriteMessage("\n   大面测量失败：" + (string.IsNullOrEmpty(it.Note) ? "（无原因）" : it.Note));
                ed.WriteMessage("\n   真实材料范围  X " + Mm(it.RealLo[0]) + "~" + Mm(it.RealHi[0])
                    + "   Y " + Mm(it.RealLo[1]) + "~" + Mm(it.RealHi[1])
                    + "   Z " + Mm(it.RealLo[2]) + "~" + Mm(it.RealHi[2]));
                return;
            }

            // A negative FaceRatio is the "not measured" default and prints as a dash.
            ed.WriteMessage("\n   大面法线 (" + N3(it.Normal) + ")   占表面积 "
                + (it.FaceRatio < 0 ? "—" : (it.FaceRatio * 100.0).ToString("0.#", inv) + "%")
                + "   面 " + it.FaceCount + " 个（平面 " + it.PlanarCount + " / 无法线 " + it.NoNormalCount + "），方向组 " + it.GroupCount);
            ed.WriteMessage("\n   板面家族 " + FamilyText2(it.Family) + "   轮廓 " + Mm(it.Width) + " × " + Mm(it.Height) + "   板厚（沿大面法线）" + Mm(it.FaceThick));
            ed.WriteMessage("\n   大面外环：边 " + it.EdgeCount + " 条" + (it.HasArc ? "（含非直线段）" : "（全是直线）") + (it.HasConcave ? "、有内凹角" : ""));

            // OutlineArea defaults to -1, so the area line appears only after a measurement. A
            // fill below 0.92 is flagged as empty space around the outline.
            if (it.OutlineArea > 0)
            {
                ed.WriteMessage("\n   轮廓面积 " + Mm2(it.OutlineArea)
                    + (it.OutlineFill > 0
                        ? "   占外接矩形 " + (it.OutlineFill * 100.0).ToString("0.#", inv) + "%" + (it.OutlineFill < 0.92 ? "   ⚠ 其余是**空气**（弧/异形）" : "")
                        : ""));
            }

            if (it.CircleOK)
            {
                // The outline counts as an arc when the RMS residual is at most 0.5 drawing units.
                // The sagitta note needs both that and a sagitta above 0.5.
                bool isArc = it.CircleResid <= 0.5;
                ed.WriteMessage("\n   轮廓圆拟合：R = " + Mm(it.CircleR) + "，残差 " + it.CircleResid.ToString("0.000", inv)
                    + (isArc ? "（**是圆弧**）" : "（**不是圆弧** —— 样条/多段线拟合，或本来就方）")
                    + "，弦长 " + Mm(it.CircleChord) + " ⇒ 矢高 " + Mm(it.CircleSagitta));
                if (isArc && it.CircleSagitta > 0.5)
                    ed.WriteMessage("\n      ★ 矢高 " + Mm(it.CircleSagitta) + " = 弧面偏离外接平面最远多少 ⇒ 直盒槽在这段弧上必然**深浅不一**");
            }

            ed.WriteMessage("\n   真实材料范围  X " + Mm(it.RealLo[0]) + "~" + Mm(it.RealHi[0])
                + "   Y " + Mm(it.RealLo[1]) + "~" + Mm(it.RealHi[1])
                + "   Z " + Mm(it.RealLo[2]) + "~" + Mm(it.RealHi[2]));
        }

        private static double BoxIntersectVolume(ProbeItem a, ProbeItem b)
        {
            double vol = 1.0;
            for (int axis = 0; axis < 3; axis++)
            {
                // Overlap on each axis is the span between the larger low and the smaller high.
                // Touching or separated boxes return 0. For two boxes spanning 0..10 and 5..20 on
                // every axis, the result is 5³ = 125.
                double lo = Math.Max(a.Lo[axis], b.Lo[axis]);
                double hi = Math.Min(a.Hi[axis], b.Hi[axis]);
                if (hi <= lo)
                    return 0.0;
                vol *= hi - lo;
            }
            return vol;
        }

        /// <summary>
        /// Returns -1 with a reason on failure, so callers can tell failure apart from a true zero
        /// overlap.
        /// </summary>
        private static double RealIntersectVolume(Solid3d a, Solid3d b, out string why)
        {
            why = "";
            Solid3d copyA = null;
            Solid3d copyB = null;
            try
            {
                // The Boolean changes the solid it is called on, so clones are used to keep a and
                // b unchanged.
                copyA = (Solid3d)a.Clone();
                copyB = (Solid3d)b.Clone();
            }
            catch (Exception ex)
            {
                why = "复制失败：" + ex.Message;
                // If cloning b fails, the clone of a already exists and is disposed here.
                if (copyA != null)
                {
                    try { copyA.Dispose(); } catch { }
                }
                if (copyB != null)
                {
                    try { copyB.Dispose(); } catch { }
                }
                return -1.0;
            }

            try
            {
                copyA.BooleanOperation(BooleanOperationType.BoolIntersect, copyB);
                // Volume is read before the finally block disposes both clones.
                return copyA.MassProperties.Volume;
            }
            catch (Exception ex)
            {
                why = "布尔交失败：" + ex.Message;
                return -1.0;
            }
            finally
            {
                try { copyA.Dispose(); } catch { }
                try
                {
                    if (copyB != null)
                        copyB.Dispose();
                }
                catch { }
            }
        }

        private static string N3(Vector3d v)
        {
            // A vector of near-zero length is printed as-is, because it cannot be normalised.
            Vector3d n = v.Length > 1e-9 ? v.GetNormal() : v;
            CultureInfo inv = CultureInfo.InvariantCulture;
            return n.X.ToString("0.00", inv) + "," + n.Y.ToString("0.00", inv) + "," + n.Z.ToString("0.00", inv);
        }

        private static string ShapeText2(int code)
        {
            // Codes other than 1 and 2, including the default 0, read as undetermined.
            if (code == 1) return "平板（轴对齐长方体）";
            if (code == 2) return "异形 / 斜放";
            return "板形未判出";
        }

        private static string FillText2(double fill)
        {
            // Negative values are the "not measured" default.
            if (fill < 0) return "判不出";
            return (fill * 100.0).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        private static string FamilyText2(int family)
        {
            if (family == 1) return "平板面";
            if (family == 2) return "**曲面**（大面不共面）";
            return "未判出";
        }

        private static string Mm2(double v)
        {
            // Rounded to whole units, with no decimals.
            return v.ToString("0", CultureInfo.InvariantCulture) + " mm²";
        }

        private static string Mm3(double v)
        {
            return v.ToString("0", CultureInfo.InvariantCulture) + " mm³";
        }

        /// <summary>
        /// Describes a planned slot cut: a tool solid, a target solid, axis roles as ints, base
        /// sizes, flags for how to adjust them, and per-axis arrays.
        /// </summary>
        private class SlotPlan
        {
            public ObjectId ToolId;
            public ObjectId TargetId;
            public int WidthAxis;
            public int DepthAxis;
            public int LengthAxis;
            public double BaseWidth;
            public double BaseDepth;
            public double Length;
            public bool AlignDepthWithNeighbor;
            public bool ExtendLengthToNeighbor;
            public bool TurnThrough;
            public bool ToolNotBox;
            public bool TargetNotBox;
            public string ToolName = "";
            public string TargetName = "";
            public double[] Lo = new double[3];
            public double[] Hi = new double[3];
            public double[] ToolCenter = new double[3];
            public double[] TargetCenter = new double[3];
            public double[] TargetSize = new double[3];
            public string ShapeTag = "";
        }

        /// <summary>
        /// Describes one solid with its extents and volume, plus flags marking it as a hole and
        /// whether that was forced.
        /// </summary>
        private class SolidInfo
        {
            public ObjectId Id;
            public Solid3d Solid;
            public Extents3d Ext;
            public double Vol;
            public bool IsHole;
            public bool ForcedHole;
        }

        private sealed class EmbedBoard
        {
            public ObjectId Id;
            public int ThinAxis;
            public double Thick;
            public ObjectId LayerId;
            public string Name = "";
            public double[] Lo = new double[3];
            public double[] Hi = new double[3];
            public double[] Center = new double[3];
        }

        /// <summary>
        /// The cavity sizes read CavityLo/Hi at the indices WallA, WallB and DirAxis, so each must
        /// be 0, 1 or 2 or the properties throw.
        /// </summary>
        private sealed class EmbedCavity
        {
            public int DirAxis;
            public int WallA;
            public int WallB;
            public EmbedBoard ANeg;
            public EmbedBoard APos;
            public EmbedBoard BNeg;
            public EmbedBoard BPos;
            public double[] CavityLo = new double[3];
            public double[] CavityHi = new double[3];

            public double CavA
            {
                get { return CavityHi[WallA] - CavityLo[WallA]; }
            }

            public double CavB
            {
                get { return CavityHi[WallB] - CavityLo[WallB]; }
            }

            public double TubeDepth
            {
                get { return CavityHi[DirAxis] - CavityLo[DirAxis]; }
            }
        }

        private sealed class EmbedSlotTarget
        {
            public EmbedBoard Board;
            public bool IsNeg;
            public int LenAxis;
        }

        private sealed class EmbedSlotLen
        {
            public int Axis;
            public string Board;
            public double Len;
            public double ClampLo;
            public double ClampHi;
        }

        /// <summary>
        /// Collects everything measured for one probed solid. The -1 defaults on Fill, FaceRatio,
        /// OutlineArea and OutlineFill mean "not measured" and are tested before printing.
        /// </summary>
        private sealed class ProbeItem
        {
            public ObjectId Id;
            public bool ThinOK;
            public int ThinAxis;
            public double Thick;
            public int ShapeCode;
            public bool FaceOK;
            public int Family;
            public double BigArea;
            public double TotalArea;
            public double PlanarDev;
            public Vector3d Normal;
            public double Width;
            public double Height;
            public double FaceThick;
            public int EdgeCount;
            public int FaceCount;
            public int PlanarCount;
            public int NoNormalCount;
            public int GroupCount;
            public bool HasArc;
            public bool HasConcave;
            public bool CircleOK;
            public double CircleR;
            public double CircleResid;
            public double CircleChord;
            public double CircleSagitta;
            public string Name = "";
            public double[] Lo = new double[3];
            public double[] Hi = new double[3];
            public double Fill = -1.0;
            public double FaceRatio = -1.0;
            public double OutlineArea = -1.0;
            public double OutlineFill = -1.0;
            /// <summary>
            /// RealLo/RealHi are printed separately from Lo/Hi as the actual material range on each
            /// axis.
            /// </summary>
            public double[] RealLo = new double[3];
            public double[] RealHi = new double[3];
            public string Note = "";
        }
    }
}
