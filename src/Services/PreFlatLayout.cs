/*
 * Computes a flat layout for boards, with no dialogs. Each board is stood on its own lay-flat
 * axis: the combined rod direction when the rods agree, otherwise its thinnest bounding-box side.
 * The boards are then lined up in one row by Index, left to right with a gap between them, bottoms
 * on one plane and tops on one Y line. Solve is SolveAt with automatic anchors. Each Slot carries
 * the sizes after rotation and a Place matrix for the untransformed entity.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>预排平面布局（物料把杆子"放平"后按零件一行一行排齐）。
    /// 纯计算，不弹窗。</summary>
    internal static class PreFlatLayout
    {
        /// <summary>环境变量 PELTAREN_PRE_FLAT=0 关预排平面。</summary>
        public static bool PreFlat
        {
            // Anything other than exactly "0", including an unset variable or a failed read,
            // leaves the layout on.
            get { try { return Environment.GetEnvironmentVariable("PELTAREN_PRE_FLAT") != "0"; } catch { return true; } }
        }

        /// <summary>一块料（板子 / 矩形支撑架）在摆前的信息。
        /// Index 按现在 X 小→大给；Key 同户型同柜身（杆数相同）；Move = 移动到唯一站号的位移向量。</summary>
        public struct Board
        {
            public int Index;
            public ObjectId Id;
            public string Key;
            public Point3d Min;
            public Point3d Max;
            public Vector3d Move;
        }

        /// <summary>一块料的摆好结果。Center 以 (Min+Max)/2 起算；
        /// Place 是作用在**原始**实体上的矩阵。</summary>
        public sealed class Slot
        {
            public int Index;
            public string Key = "";
            public int AxisCount;
            public double Agree;
            public double Deg;
            public bool Already;
            public bool Ok;
            public bool Fallback;
            public string Why = "";
            public Vector3d K = Vector3d.ZAxis;
            public double W, D, T;
            public Point3d Center;
            public Vector3d Move;
            public Matrix3d Place = Matrix3d.Identity;
        }

        /// <summary>解算"每块按自己的排平轴立正、逐块 X 串到右缘+gap、按 Index 一行并排、底面对齐到原最低处"。</summary>
        public static List<Slot> Solve(IList<Board> boards, IDictionary<ObjectId, Vector3d> axisOf, IDictionary<ObjectId, int> countOf, double gapMm, double agreeMin)
            => SolveAt(boards, axisOf, countOf, gapMm, agreeMin, double.NaN, double.NaN);

        /// <summary>解算 + 可指定锚点（NaN=自动原位）。originX → 整排左缘=originX；frontY → 每块 Y 上缘=frontY。</summary>
        public static List<Slot> SolveAt(IList<Board> boards, IDictionary<ObjectId, Vector3d> axisOf, IDictionary<ObjectId, int> countOf, double gapMm, double agreeMin, double originX, double frontY)
        {
            if (boards == null) throw new ArgumentNullException(nameof(boards));
            var slots = new List<Slot>();
            if (boards.Count == 0) return slots;
            // A gap of zero, below zero or NaN falls back to 60.
            double gap = gapMm > 0 ? gapMm : 60.0;

            // 1) 逐块：原始朝向的排平轴（方向一致 → 杆方向；否则 → 厚度兜底）+ 本地尺寸
            foreach (var b in boards)
            {
                var s = new Slot();
                s.Index = b.Index;
                s.Key = b.Key ?? "";
                var center = new Point3d((b.Min.X + b.Max.X) / 2.0, (b.Min.Y + b.Max.Y) / 2.0, (b.Min.Z + b.Max.Z) / 2.0);
                s.Move = b.Move;

                var axisDir = new Vector3d(0.0, 0.0, 0.0);
                int axn = 0;
                // A board missing from either map keeps a zero vector or a zero count, which sends
                // it to the thin-axis fallback below.
                if (axisOf != null && b.Id != ObjectId.Null && axisOf.ContainsKey(b.Id)) axisDir = axisOf[b.Id];
                if (countOf != null && b.Id != ObjectId.Null && countOf.ContainsKey(b.Id)) axn = countOf[b.Id];
                s.AxisCount = axn;

                // 方向一致性 ≥ agreeMin → 杆方向；方向为零或不一致 → 大面（最薄方向）兜底。
                Vector3d thin = ThinAxis(b.Min, b.Max);
                bool fb = true;
                string why = "";
                if (axn > 0 && axisDir.Length >= 1e-9)
                {
                    // Agreement is the stored vector's length divided by the rod count. For
                    // example, length 2.7 with 3 rods gives 0.9, which passes an agreeMin of 0.8.
                    double agree = axisDir.Length / axn;
                    s.Agree = agree;
                    if (agree >= agreeMin) { thin = axisDir.GetNormal(); fb = false; }
                    else why = $"这块板上的几根杆方向不一致（一致性 {(agree * 100).ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}%）⇒ 按大面（最薄方向）兜底平躺";
                }
                else why = axn > 0 ? "这块板上的几根杆**方向正好抵消** ⇒ 按大面（最薄方向）兜底平躺" : "这块板上一个杆孔都没有 ⇒ 按大面（最薄方向）兜底平躺";

                Matrix3d rm = Matrix3d.Identity;
                double deg = 0.0;
                bool already = false;
                // If UprightMatrix fails, the board keeps the identity rotation. It is flagged not
                // Ok and not Fallback, but it still takes a place in the row.
                if (!StepAssembly.UprightMatrix(thin, center, out rm, out deg, out already))
                {
                    s.Ok = false; s.Fallback = false; s.Why = "旋转矩阵算不出来（轴退化）";
                    rm = Matrix3d.Identity; deg = 0.0; already = false;
                }
                else { s.Ok = true; s.Fallback = fb; s.Why = why; }
                s.K = thin; s.Deg = deg; s.Already = already;

                // The bounding box of the rotated corners gives width, depth and thickness in
                // world axes after uprighting. These sizes, not the original ones, drive the
                // spacing.
                BoxOf(b.Min, b.Max, rm, out var lo, out var hi);
                s.W = hi.X - lo.X; s.D = hi.Y - lo.Y; s.T = hi.Z - lo.Z;
                s.Center = center; s.Place = rm;
                slots.Add(s);
            }

            // 2) 原落点（固有 Move 之后、本排摆好之前）的 BBOX 下/最小X/最小Y
            double zMin = double.MaxValue, xMin = double.MaxValue, yMin = double.MaxValue;
            foreach (var s in slots)
            {
                // The extents here pair the rotated sizes with the center after Move. zMin becomes
                // the common floor, and xMin and yMin become the default anchors.
                var o = s.Center + s.Move;
                double z0 = o.Z - s.T / 2.0; if (z0 < zMin) zMin = z0;
                double x0 = o.X - s.W / 2.0; if (x0 < xMin) xMin = x0;
                double y0 = o.Y - s.D / 2.0; if (y0 < yMin) yMin = y0;
            }

            // 3) 按 Index 一行：第 i 个 X=XChain … 底面=zMin … Y=前
            slots.Sort((a, b) => a.Index.CompareTo(b.Index));
            double xChain = double.IsNaN(originX) ? xMin : originX;
            // By default every board's upper Y edge sits one gap in front of (below) the lowest
            // original Y.
            double yFront = double.IsNaN(frontY) ? yMin - gap : frontY;
            foreach (var s in slots)
            {
                // For example, with xChain 0, W 500 and gap 60, the center X is 250 and the next
                // board starts at 560.
                var newCenter = new Point3d(xChain + s.W / 2.0, yFront - s.D / 2.0, zMin + s.T / 2.0);
                var dispM = Matrix3d.Displacement(newCenter - s.Center);
                // The displacement is applied after the rotation and is measured from the unmoved
                // center. Place therefore lands the original entity at newCenter, and Move has no
                // effect on the final position.
                s.Place = dispM * s.Place;
                s.Center = newCenter;
                xChain += s.W + gap;
            }
            return slots;
        }

        /// <summary>"薄轴"（只按 BBOX 现状）：最小边所在的轴；只比轴向长度，并列最小先选 X 再选 Y；恒返 XAxis/YAxis/ZAxis。</summary>
        internal static Vector3d ThinAxis(Point3d min, Point3d max)
        {
            double dx = max.X - min.X, dy = max.Y - min.Y, dz = max.Z - min.Z;
            // Ties go to the earlier axis. For example, dx = dy = 10 and dz = 20 gives XAxis.
            if (dx <= dy && dx <= dz) return Vector3d.XAxis;
            if (dy <= dz) return Vector3d.YAxis;
            return Vector3d.ZAxis;
        }

        /// <summary>8 个角 TransformBy(m) 后取 min/max 包围盒。</summary>
        internal static void BoxOf(Point3d min, Point3d max, Matrix3d m, out Point3d lo, out Point3d hi)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose min or max for X, Y and Z. For example, i = 5 gives
                // (max.X, min.Y, max.Z), so all eight corners are visited once.
                double x = (i & 1) == 0 ? min.X : max.X;
                double y = (i & 2) == 0 ? min.Y : max.Y;
                double z = (i & 4) == 0 ? min.Z : max.Z;
                var p = new Point3d(x, y, z).TransformBy(m);
                if (p.X < minX) minX = p.X; if (p.Y < minY) minY = p.Y; if (p.Z < minZ) minZ = p.Z;
                if (p.X > maxX) maxX = p.X; if (p.Y > maxY) maxY = p.Y; if (p.Z > maxZ) maxZ = p.Z;
            }
            lo = new Point3d(minX, minY, minZ);
            hi = new Point3d(maxX, maxY, maxZ);
        }
    }
}
