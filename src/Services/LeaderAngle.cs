/*
 * Provides the angle helpers for leader lines: a default angle for each view key, conversion
 * between an in-viewport bearing and a world direction, normalisation and circular difference of
 * degrees, and a read of the polar-snap settings. ToWorldVector and FromWorldVector build the same
 * orthonormal basis from a view direction, so one undoes the other. ReadPolarSetup reads AUTOSNAP,
 * POLARANG and POLARADDANG through guarded system-variable reads that fall back to defaults on
 * failure. RadiansToDegrees and ParseAngleList turn the raw values into degrees, and the results
 * are merged into a sorted, de-duplicated candidate list on a PolarSetup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 说明线引线角度：各视图的出厂默认角、视口方位角与世界方向的换算，以及极轴吸附设置的读取。
    /// </summary>
    public static class LeaderAngle
    {
        /// <summary>F/B/L/R/T/U 顺序。</summary>
        public static readonly string[] Views = { "F", "B", "L", "R", "T", "U" };

        /// <summary>
        /// Angles are in degrees, counter-clockwise from the viewport X axis. For example, 330 has
        /// a positive cosine and a negative sine, so it points to the lower right, and 30 (R)
        /// points to the upper right.
        /// </summary>
        public const double DefaultF = 330.0;
        public const double DefaultB = 150.0;
        public const double DefaultL = 210.0;
        public const double DefaultR = 30.0;
        public const double DefaultT = 90.0;
        public const double DefaultU = 270.0;

        /// <summary>
        /// In this file the tolerance appears only in the text built by PolarSetup.Describe.
        /// </summary>
        public const double SnapTolDeg = 5.0;

        /// <summary>视图名说明（F=前，B=后，L=左，R=右，T=俯，U=仰）。</summary>
        public static string ViewName(string view)
        {
            // A null or empty key gives "?". Any unrecognised key is returned exactly as passed,
            // untrimmed.
            if (string.IsNullOrEmpty(view)) return "?";
            // Trimming and upper-casing let " f" and "F" both match.
            return view.Trim().ToUpperInvariant() switch
            {
                "F" => "前视",
                "B" => "后视",
                "L" => "左视",
                "R" => "右视",
                "T" => "俯视",
                "U" => "仰视",
                _ => view
            };
        }

        /// <summary>出厂默认角（°，**逆时针、X 轴为 0°**）。</summary>
        public static bool DefaultTryGet(string view, out double deg)
        {
            // The out value is 0 on every false return, so callers never see an unassigned angle.
            deg = 0;
            if (string.IsNullOrEmpty(view)) return false;
            switch (view.Trim().ToUpperInvariant())
            {
                case "F": deg = DefaultF; return true;
                case "B": deg = DefaultB; return true;
                case "L": deg = DefaultL; return true;
                case "R": deg = DefaultR; return true;
                case "T": deg = DefaultT; return true;
                case "U": deg = DefaultU; return true;
                default: return false;
            }
        }

        /// <summary>角度是有限值且在 [-360, 360] 内。不抛。</summary>
        public static bool IsValidDeg(double deg) =>
            !double.IsNaN(deg) && !double.IsInfinity(deg) && deg >= -360 && deg <= 360;

        /// <summary>把 X 轴为 0° 的方位角换成当前视口里的**世界方向**。+90° = 世界 +Y（俯视）。</summary>
        public static Vector3d ToWorldVector(double deg, Vector3d viewDirection)
        {
            // The basis is z = the normalised view direction (world Z if it is near zero), x =
            // world Z × z (world X when that cross product vanishes, as in plan views), and y = z
            // × x. Example: view (0,0,1) gives x=+X, y=+Y, so 90° maps to +Y. View (0,0,-1) gives
            // y=-Y, so 90° maps to -Y. View (0,-1,0) gives x=+X, y=+Z, so 90° maps to world +Z.
            double r = deg * System.Math.PI / 180.0;
            double c = System.Math.Cos(r), s = System.Math.Sin(r);
            var z = viewDirection;
            if (z.Length < 1e-9) z = Vector3d.ZAxis;
            z = z.GetNormal();
            Vector3d x = Vector3d.ZAxis.CrossProduct(z);
            if (x.Length < 1e-9) x = Vector3d.XAxis;
            x = x.GetNormal();
            Vector3d y = z.CrossProduct(x).GetNormal();
            var d = x * c + y * s;
            // Fallback for a degenerate combination: return world X rather than normalise a zero
            // vector.
            if (d.Length < 1e-9) return Vector3d.XAxis;
            return d.GetNormal();
        }

        /// <summary>归一到 [0,360)。</summary>
        public static double NormalizeDeg(double deg)
        {
            // Non-finite input maps to 0 instead of propagating NaN.
            if (double.IsNaN(deg) || double.IsInfinity(deg)) return 0;
            // C# % keeps the sign of the dividend, so -30 % 360 is -30, and the next step turns it
            // into 330. Similarly, 725 becomes 5.
            double v = deg % 360.0;
            if (v < 0) v += 360.0;
            // Residues within 1e-12 of zero are snapped to exactly 0.
            if (System.Math.Abs(v) < 1e-12) v = 0;
            return v;
        }

        /// <summary>
        /// 世界方向 → 本视口里的方位角（°，X 轴为 0°）。`ToWorldVector` 的逆。
        /// </summary>
        public static double FromWorldVector(Vector3d worldDir, Vector3d viewDirection)
        {
            // A world direction with no length, or one lying along the view axis, gives 0°.
            var d = worldDir;
            if (d.Length < 1e-9) return 0;
            var z = viewDirection;
            if (z.Length < 1e-9) z = Vector3d.ZAxis;
            z = z.GetNormal();
            var x = Vector3d.ZAxis.CrossProduct(z);
            if (x.Length < 1e-9) x = Vector3d.XAxis;
            x = x.GetNormal();
            var y = z.CrossProduct(x).GetNormal();
            // Projects onto the same x/y basis that ToWorldVector uses. Example: view (0,0,1) with
            // world (0,1,0) gives vx=0, vy=1, so atan2 gives 90.
            double vx = d.DotProduct(x), vy = d.DotProduct(y);
            if (System.Math.Abs(vx) < 1e-12 && System.Math.Abs(vy) < 1e-12) return 0;
            return NormalizeDeg(System.Math.Atan2(vy, vx) * 180.0 / System.Math.PI);
        }

        /// <summary>当前视口是平面视图（|Ẑ·view方向| ≈ 1）。</summary>
        public static bool IsPlanView(Vector3d viewDirection)
        {
            // Both looking straight down (Z≈+1) and straight up (Z≈-1) count as plan. A
            // zero-length direction is treated as world Z, so it also counts as plan.
            var z = viewDirection;
            if (z.Length < 1e-9) z = Vector3d.ZAxis;
            z = z.GetNormal();
            return System.Math.Abs(System.Math.Abs(z.Z) - 1.0) < 1e-6;
        }

        /// <summary>
        /// 角度类系统变量的值换成度：落在 (0, 2π] 内视为弧度并换算；其余按已是度原样返回。
        /// </summary>
        /// <returns>0、NaN、Inf 返回 0。</returns>
        public static double RadiansToDegrees(double raw)
        {
            // Zero and non-finite values give 0.
            if (raw == 0.0 || double.IsNaN(raw) || double.IsInfinity(raw))
                return 0.0;
            // (0, 2π] 内视为弧度
            if (raw > 0.0 && raw <= 2.0 * System.Math.PI)
                return raw * 180.0 / System.Math.PI;
            // Negative values and values above 2π (about 6.283) pass through unchanged as degrees.
            // For example, 15 stays 15.
            return raw;
        }

        /// <summary>
        /// Builds one snapshot of the polar settings per call; nothing is cached between calls.
        /// </summary>
        public static LeaderAngle.PolarSetup ReadPolarSetup()
        {
            var p = new LeaderAngle.PolarSetup();
            // AUTOSNAP 的 8 位 = 极轴
            p.AutoSnapRaw = ReadSysInt("AUTOSNAP", 0);
            // Polar tracking counts as on when bit value 8 of AUTOSNAP is set. For example, 63
            // includes 8, so it is on.
            p.On = (p.AutoSnapRaw & 0x08) != 0;

            // POLARANG = 增量角
            p.IncrRawRad = ReadSysDouble("POLARANG", 0.0);
            // A failed read gives 0, which RadiansToDegrees keeps as 0, so no increment candidates
            // are produced below.
            p.Incr = RadiansToDegrees(p.IncrRawRad);

            // **POLARADDANG** = 附加角，`;` 或 `,` 或空格分隔，默认空
            p.AddRaw = ReadSysString("POLARADDANG");
            // The raw string is kept for Describe; the parsed list holds values in [0,360).
            p.Adds = ParseAngleList(p.AddRaw);

            var cand = new List<double>();
            double inc = p.Incr;
            // 增量角为 0（含读不到）→ 没有增量角候选
            if (inc > 0 && inc <= 360)
            {
                // Caps the list at 720 multiples. For increments of at least 0.5° the 360° bound
                // below stops the loop first.
                const int kMaxSteps = 720;
                // The bound excludes 360 itself, so a full turn does not duplicate 0. Example: an
                // increment of 90 yields 0, 90, 180, 270.
                for (int i = 0; i < kMaxSteps && i * inc < 359.999999999; i++)
                    cand.Add(NormalizeDeg(i * inc));
            }
            // Additional angles are merged with the increment multiples before sorting.
            foreach (var a in p.Adds) cand.Add(NormalizeDeg(a));
            cand.Sort();
            // 去掉重复（含 NormalizeDeg 折叠后相等的）
            var uniq = new List<double>();
            // After sorting, duplicates sit next to each other, so one pass that compares each
            // value with the last kept one (tolerance 1e-7) removes them. Example: increment 45
            // plus an additional 90 keeps a single 90.
            foreach (var a in cand)
                if (uniq.Count == 0 || System.Math.Abs(uniq[uniq.Count - 1] - a) > 1e-7)
                    uniq.Add(a);
            p.Candidates = uniq.ToArray();
            return p;
        }

        /// <summary>两个方位角（°）的**圆上最短差**（0~180）。「-10°」和「350°」视作相等。</summary>
        public static double MinDeltaDeg(double a, double b)
        {
            // Both inputs are normalised first. Example: a=10, b=350 gives |−340| = 340, which is
            // over 180, so the result is 20. With -10 and 350 the result is 0.
            double d = NormalizeDeg(a) - NormalizeDeg(b);
            double x = System.Math.Abs(d);
            if (x > 180.0) x = 360.0 - x;
            return x;
        }

        /// <summary>
        /// Full-width ；and ，are mapped to ASCII before splitting on ; , space, tab and line breaks.
        /// Empty or unparsable tokens are skipped silently. Each number goes through
        /// RadiansToDegrees and then NormalizeDeg, so "1.5708" becomes about 90 and "45" stays 45.
        /// </summary>
        public static double[] ParseAngleList(string raw)
        {
            var list = new List<double>();
            if (string.IsNullOrEmpty(raw)) return list.ToArray();
            foreach (var tok in raw.Replace('；', ';').Replace('，', ',').Split(new[] { ';', ',', ' ', '\t', '\r', '\n' }))
            {
                string t = tok.Trim(); if (t.Length == 0) continue;
                if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    list.Add(NormalizeDeg(RadiansToDegrees(v)));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Any exception from the AutoCAD call becomes null, which the typed readers turn into
        /// their defaults.
        /// </summary>
        private static object? ReadSysVar(string name)
        {
            try { return Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(name); }
            catch { return null; }
        }

        private static int ReadSysInt(string name, int def)
        {
            var raw = ReadSysVar(name);
            if (raw == null) return def;
            // Integer conversion is tried first. A value such as "8.0" fails that, is parsed as a
            // double and rounded to 8. If both attempts fail, def is returned.
            try { return System.Convert.ToInt32(raw, CultureInfo.InvariantCulture); } catch { }
            try { return (int)System.Math.Round(System.Convert.ToDouble(raw, CultureInfo.InvariantCulture)); } catch { }
            return def;
        }

        private static double ReadSysDouble(string name, double def)
        {
            var raw = ReadSysVar(name);
            if (raw == null) return def;
            // Invariant culture is tried first, then the current culture, then def.
            try { return System.Convert.ToDouble(raw, CultureInfo.InvariantCulture); } catch { }
            try { return System.Convert.ToDouble(raw); } catch { return def; }
        }

        private static string ReadSysString(string name)
        {
            var raw = ReadSysVar(name);
            if (raw == null) return "";
            // Null, a null conversion result or an exception all give an empty string.
            try { return System.Convert.ToString(raw, CultureInfo.InvariantCulture) ?? ""; } catch { }
            return "";
        }

        /// <summary>
        /// Filled by ReadPolarSetup. Candidates is sorted ascending, de-duplicated and in [0,360).
        /// </summary>
        public sealed class PolarSetup
        {
            /// <summary>
            /// AUTOSNAP bitmask as read; On is derived from it.
            /// </summary>
            public int AutoSnapRaw;
            public bool On;
            public double Incr;
            /// <summary>
            /// POLARANG value exactly as read, before RadiansToDegrees.
            /// </summary>
            public double IncrRawRad;
            public string AddRaw = "";
            public double[] Adds = new double[0];
            public double[] Candidates = new double[0];

            /// <summary>
            /// Builds user-facing status text.
            /// </summary>
            public string Describe()
            {
                string tail = string.Format(CultureInfo.InvariantCulture,
                    "（AUTOSNAP={0}｜POLARANG 原值={1:0.######}（弧度）⇒ 增量角 {2:0.###}°｜附加角 POLARADDANG=「{3}」）",
                    AutoSnapRaw, IncrRawRad, Incr, AddRaw);
                // With no candidates, the "no snapping" message is returned whatever On says.
                if (Candidates.Length == 0)
                    return "极轴：读不到可用角度 " + tail + "\n  ⇒ 不会吸附（方向照旧跟光标）。请查「草图设置 → 极轴追踪 → 增量角」；或按 A 直接输角度。";
                var s = new System.Text.StringBuilder();
                s.Append(On ? "极轴：开" : "极轴：关");
                s.Append(string.Format(CultureInfo.InvariantCulture, "｜增量 {0:0.###}°", Incr));
                if (Adds.Length > 0)
                {
                    s.Append("｜附加 [");
                    for (int i = 0; i < Adds.Length; i++)
                    {
                        if (i > 0) s.Append(", ");
                        s.Append(Adds[i].ToString("0.###", CultureInfo.InvariantCulture));
                    }
                    s.Append("]°");
                }
                s.Append(string.Format(CultureInfo.InvariantCulture, "｜候选角 {0} 个（0°、增量角各整数倍…）", Candidates.Length));
                s.Append("\n  ").Append(tail);
                // The closing hint depends on On: it explains how to turn polar tracking on, or
                // gives the ±SnapTolDeg capture range.
                if (!On)
                    s.Append("\n  ⇒ 极轴没开，所以不吸附。按 F10（或点状态栏那个「极轴」）打开 ⇒ 立刻生效，不用重开命令。");
                else
                    s.Append(string.Format(CultureInfo.InvariantCulture, "\n  ⇒ 拖到候选角 ±{0:0.#}° 以内会吸住（自由端出现小方框）。", SnapTolDeg));
                return s.ToString();
            }
        }
    }
}
