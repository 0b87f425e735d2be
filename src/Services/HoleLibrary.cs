/*
 * Builds, names, inserts and recognises hole blocks. Each EnsureHoleBlock* method writes every
 * dimension into the block name through N and describes the segments as LocalCyl values through
 * Cyl. Ensure then builds a block of Solid3d cylinders, only the first time a name is seen.
 * InsertHole places a block at a point with its local Z along a given direction. KindOf and
 * DescribeBlock read the kind and sizes back from the name. The panel's last-used parameters are
 * kept per kind in a JSON file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Peltaren.Services
{
    /// <summary>
    /// 孔库：孔块 PL_HOLE* 的命名、建块与插入。块里每段孔是一根圆柱 Solid3d（批量打孔炸开后逐根减料）；
    /// 局部 +Z = 孔轴（钻入方向），原点 = 孔口 / 两段相接的基点。块名带全部尺寸，ShopDrawing 从块名读回：
    ///   PL_HOLE_T{径}_{深} 通孔 · PL_HOLE_B{径}_{深} 盲孔 · PL_HOLE_B{径}_{深}_DW 木销 ·
    ///   PL_HOLE_B{杯径}_{杯深}_HG{螺丝径}_{螺丝深}_{螺丝距}_{杯心到螺丝} 门铰 ·
    ///   PL_HOLE_CB{大径}_{沉深}_{小径}_{本板深}_{二段深}_{二段径} 沉孔 ·
    ///   PL_HOLE_MF{杆径}_{杆深}_{锁径}_{锁深}_{板厚}_{安装孔径}_{安装孔深} 三合一 · PL_HOLE_WP{径}_{近板深}_{远端深} 木塞。
    /// 尺寸填 0 = 这一段不打；一段都不剩时不建块，返回 null。
    /// </summary>
    public static class HoleLibrary
    {
        public enum HoleKind { Through, Blind, Counterbore, Minifix, WoodPlug, ShelfPin, ShelfPinBlind, Dowel, HingeCup, Straight }

        /// <summary>孔块局部系里的一根圆柱：Center 为柱中点，Axis 为柱轴（单位向量），Len 为柱长。</summary>
        public class LocalCyl
        {
            public double R, Len;
            public Vector3d Axis;
            public Point3d Center;
        }

        public class HoleSpec
        {
            public string BlockName;
            public HoleKind Kind;
            public string Label;
        }

        const string Prefix = "PL_HOLE_";

        // 单孔 / 排孔面板里各孔型的参数：键（= Commands3D.BuildHoleBlock 读的键）、图上标签格式、缺省值
        internal static readonly Dictionary<HoleKind, (string key, string tag, string my)[]> ParamDefs = new Dictionary<HoleKind, (string, string, string)[]>
        {
            { HoleKind.Through,       new[] { ("Diam", "孔径 {0}", "8"), ("Depth", "孔深 {0}", "18") } },
            { HoleKind.Blind,         new[] { ("Diam", "孔径 {0}", "8"), ("Depth", "孔深 {0}", "12") } },
            { HoleKind.Straight,      new[] { ("Diam", "孔径 {0}", "8"), ("Depth", "孔深 {0}", "18") } },
            { HoleKind.ShelfPin,      new[] { ("Diam", "孔径 {0}", "5"), ("Depth", "孔深 {0}", "18") } },
            { HoleKind.ShelfPinBlind, new[] { ("Diam", "孔径 {0}", "5"), ("Depth", "孔深 {0}", "12") } },
            { HoleKind.Dowel,         new[] { ("Diam", "孔径 {0}", "8"), ("Depth", "孔深 {0}", "25") } },
            { HoleKind.Counterbore,   new[] { ("LargeDia", "沉孔径 {0}", "8"), ("CbDepth", "沉孔深 {0}", "2"), ("SmallDia", "内孔径 {0}", "6"),
                                          ("InnerDepth", "本板深 {0}", "18"), ("SecondDepth", "二段深 {0}", "18"), ("SecondDia", "二段径 {0}", "0") } },
            { HoleKind.Minifix,       new[] { ("RodDia", "杆孔径 {0}", "8"), ("RodDepth", "杆孔深 {0}", "33"), ("LockDia", "锁扣径 {0}", "15"),
                                          ("LockDepth", "锁扣深 {0}", "13"), ("BoardThick", "板厚 {0}", "18"), ("RodInstallDia", "安装孔径 {0}", "8"),
                                          ("RodInstallDepth", "安装孔深 {0}", "10") } },
            { HoleKind.WoodPlug,      new[] { ("WpDia", "木塞径 {0}", "8"), ("WpNearDepth", "近板深 {0}", "10"), ("WpFarDepth", "远端深 {0}", "20") } },
            { HoleKind.HingeCup,      new[] { ("CupDia", "杯径 {0}", "35"), ("CupDepth", "杯深 {0}", "12"), ("ScrewDia", "螺丝径 {0}", "5"),
                                          ("ScrewDepth", "螺丝深 {0}", "12"), ("ScrewGap", "螺丝距 {0}", "48"), ("CupToScrew", "杯心到螺丝 {0}", "9.5") } },
        };

        // ── 建块 ──

        /// <summary>直孔：through=true 为通孔（T），否则盲孔（B）；孔口在原点，沿 +Z 打 depth 深。</summary>
        public static string EnsureHoleBlock(Database db, Transaction tr, double dia, bool through, double depth)
        {
            // For example, a through hole with dia 8 and depth 18 becomes "PL_HOLE_T8_18", with
            // one cylinder over z from 0 to 18.
            return Ensure(db, tr, Prefix + (through ? "T" : "B") + N(dia) + "_" + N(depth), Cyl(dia, depth, 0, 0, 0, 1));
        }

        /// <summary>沉孔：基点 = 本板背面（两段相接处），+Z 指向邻板；本板段 z∈[-内孔深,0]（外口沉孔 + 内孔），第二段 z∈[0,二段深]。</summary>
        public static string EnsureHoleBlockCb(Database db, Transaction tr, double largeDia, double cbDepth,
            double smallDia, double innerDepth, double secondDepth, double secondDia)
        {
            string name = Prefix + "CB" + N(largeDia) + "_" + N(cbDepth) + "_" + N(smallDia) + "_" + N(innerDepth)
                + "_" + N(secondDepth) + "_" + N(secondDia);
            double d2 = secondDia > 0 ? secondDia : smallDia;   // 二段径 0 = 同内孔径
            // The counterbore and the inner hole both start at -innerDepth. With inner depth 18
            // and counterbore depth 2, the large cylinder covers z from -18 to -16, the small one
            // from -18 to 0, and the second segment from 0 to secondDepth.
            return Ensure(db, tr, name, Cyl(largeDia, cbDepth, 0, 0, -innerDepth, 1),
                Cyl(smallDia, innerDepth, 0, 0, -innerDepth, 1), Cyl(d2, secondDepth, 0, 0, 0, 1));
        }

        /// <summary>三合一：基点 = 两板连接面上的杆轴点；杆孔沿 +X 到锁扣中心，安装孔沿 -X 进邻板，
        /// 锁扣孔沿 +Z 开口与板面（z = 板厚/2）平齐。板厚取不到时不建块。</summary>
        public static string EnsureHoleBlockMf(Database db, Transaction tr, double rodDia, double rodDepth,
            double lockDia, double lockDepth, double boardThick, double rodInstallDia, double rodInstallDepth)
        {
            // Written as !(x > 0), the test also rejects NaN.
            if (!(boardThick > 0)) return null;
            string name = Prefix + "MF" + N(rodDia) + "_" + N(rodDepth) + "_" + N(lockDia) + "_" + N(lockDepth)
                + "_" + N(boardThick) + "_" + N(rodInstallDia) + "_" + N(rodInstallDepth);
            // The rod hole runs from the origin along +X for rodDepth, and the install hole runs
            // from -rodInstallDepth up to the origin.
            return Ensure(db, tr, name, Cyl(rodDia, rodDepth, 0, 0, 0, 0), MfCam(lockDia, lockDepth, boardThick, rodDepth),
                Cyl(rodInstallDia, rodInstallDepth, -rodInstallDepth, 0, 0, 0));
        }

        /// <summary>木塞：基点 = 两板交界，近板段 z∈[-近板深,0]，远端段 z∈[0,远端深]（+Z 指向远端板）。</summary>
        public static string EnsureHoleBlockWp(Database db, Transaction tr, double dia, double nearDepth, double farDepth)
        {
            return Ensure(db, tr, Prefix + "WP" + N(dia) + "_" + N(nearDepth) + "_" + N(farDepth),
                Cyl(dia, nearDepth, 0, 0, -nearDepth, 1), Cyl(dia, farDepth, 0, 0, 0, 1));
        }

        /// <summary>门铰：杯孔在原点沿 +Z；两个螺丝孔在 x = ±螺丝距/2、y = 杯心到螺丝（局部 +X = 沿板边）。</summary>
        public static string EnsureHoleBlockHg(Database db, Transaction tr, double cupDia, double cupDepth,
            double screwDia, double screwDepth, double screwGap, double cupToScrew)
        {
            string name = Prefix + "B" + N(cupDia) + "_" + N(cupDepth) + "_HG" + N(screwDia) + "_" + N(screwDepth)
                + "_" + N(screwGap) + "_" + N(cupToScrew);
            var s1 = Cyl(screwDia, screwDepth, 0, 0, 0, 1);
            var s2 = Cyl(screwDia, screwDepth, 0, 0, 0, 1);
            // The screws are built at the origin and then shifted. They share arguments, so
            // checking s1 for null covers both. For example, a gap of 48 and cupToScrew of 9.5 put
            // their axes at (-24, 9.5) and (24, 9.5).
            if (s1 != null) { s1.Center += new Vector3d(-screwGap / 2, cupToScrew, 0); s2.Center += new Vector3d(screwGap / 2, cupToScrew, 0); }
            return Ensure(db, tr, name, Cyl(cupDia, cupDepth, 0, 0, 0, 1), s1, s2);
        }

        /// <summary>木销孔：同盲孔，块名带 _DW。</summary>
        public static string EnsureHoleBlockDw(Database db, Transaction tr, double dia, double depth)
        {
            return Ensure(db, tr, Prefix + "B" + N(dia) + "_" + N(depth) + "_DW", Cyl(dia, depth, 0, 0, 0, 1));
        }

        /// <summary>插一个孔块：原点到 pos，局部 Z 到 z，局部 X 取 x 去掉沿 z 的分量（x 为零或平行 z 时自取）。块不存在返回 null。</summary>
        public static BlockReference InsertHole(Database db, Transaction tr, string blockName, Point3d pos, Vector3d z, Vector3d x)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (string.IsNullOrEmpty(blockName) || !bt.Has(blockName)) return null;
            // A zero-length z falls back to world Z.
            Vector3d Z = z.Length > 1e-9 ? z.GetNormal() : Vector3d.ZAxis;
            // Removes the part of x that lies along Z, so X ends up perpendicular to the hole
            // axis.
            Vector3d X = x - Z * x.DotProduct(Z);
            // 与 HoleMakeAligned / HoleConflict.MakeProbe 的兜底一致：参考轴不贴近 Z，叉积不退化
            if (X.Length <= 1e-6) X = (Math.Abs(Z.X) < 0.9 ? Vector3d.XAxis : Vector3d.ZAxis).CrossProduct(Z);
            X = X.GetNormal();
            var br = new BlockReference(Point3d.Origin, bt[blockName]);
            // Maps block X, Y and Z onto X, Z×X and Z at pos, which keeps the frame right-handed.
            br.BlockTransform = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                pos, X, Z.CrossProduct(X), Z);
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            space.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);
            return br;
        }

        // ── 认块 ──

        public static bool IsHoleBlock(string name)
        {
            return !string.IsNullOrEmpty(name) && name.StartsWith("PL_HOLE", StringComparison.OrdinalIgnoreCase);
        }

        public static HoleKind KindOf(string name)
        {
            string u = (name ?? "").ToUpperInvariant();
            // Hinge and dowel names also start with the B prefix, so their suffixes are checked
            // before the generic name parse.
            if (IsHoleBlock(u) && u.Contains("_HG")) return HoleKind.HingeCup;
            if (IsHoleBlock(u) && u.EndsWith("_DW")) return HoleKind.Dowel;
            return ShopDrawing.ParseHoleName(name).Kind;
        }

        /// <summary>给命令行看的一句话：孔型 + 主要尺寸。</summary>
        public static string DescribeBlock(string name)
        {
            if (!IsHoleBlock(name)) return name ?? "";
            HoleKind k = KindOf(name);
            // Cutting at Prefix.Length - 1 and trimming underscores leaves the text starting at
            // the kind letters.
            string body = name.Substring(Prefix.Length - 1).TrimStart('_');
            if (body.Length < 2) return name;
            // CB, MF and WP codes take two letters and the others take one. "_HG" becomes a
            // separator so the hinge fields line up. For example, "PL_HOLE_B35_12_HG5_12_48_9.5"
            // yields 35, 12, 5, 12, 48, 9.5.
            string[] f = body.Substring(k == HoleKind.Counterbore || k == HoleKind.Minifix || k == HoleKind.WoodPlug ? 2 : 1)
                .Replace("_HG", "_").Replace("_DW", "").Split('_');
            string s = HoleConflict.HoleKindName(k) + " Ø" + f[0];
            switch (k)
            {
                // The second-segment depth in f[4] is shown only when it is not "0".
                case HoleKind.Counterbore: return f.Length > 3 ? s + " 深" + f[1] + " + Ø" + f[2] + " 深" + f[3] + (f.Length > 5 && f[4] != "0" ? " + 二段深" + f[4] : "") : s;
                case HoleKind.Minifix: return f.Length > 3 ? HoleConflict.HoleKindName(k) + " 杆Ø" + f[0] + "×" + f[1] + " 锁Ø" + f[2] + "×" + f[3] : s;
                case HoleKind.WoodPlug: return f.Length > 2 ? s + " 近" + f[1] + " 远" + f[2] : s;
                case HoleKind.HingeCup: return f.Length > 5 ? s + " 深" + f[1] + " + 螺丝Ø" + f[2] + "×2 距" + f[4] : s;
                default: return s + (f.Length > 1 ? " 深" + f[1] : "");
            }
        }

        // ── 单孔面板上次的参数（%APPDATA%\Peltaren\hole_params.json，按孔型存，数值用不变区域文本）──

        static string ParamsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peltaren", "hole_params.json");
        }

        /// <summary>读该孔型上次保存的参数；没有或读不了时返回空表。</summary>
        public static Dictionary<string, string> LoadHoleParams(HoleKind kind)
        {
            try
            {
                // A missing or unreadable file throws, and the catch then returns an empty table.
                var all = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(ParamsPath()));
                if (all != null && all.TryGetValue(kind.ToString(), out var d) && d != null) return d;
            }
            catch { }
            return new Dictionary<string, string>();
        }

        internal static void SaveHoleParams(HoleKind kind, Dictionary<string, object> p)
        {
            Dictionary<string, Dictionary<string, string>> all = null;
            // If the file cannot be read, a fresh map is started, and writing it replaces what the
            // file held.
            try { all = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(ParamsPath())); }
            catch { }
            if (all == null) all = new Dictionary<string, Dictionary<string, string>>();
            var d = new Dictionary<string, string>();
            foreach (var kv in p)
                if (kv.Value is double v) d[kv.Key] = v.ToString("R", CultureInfo.InvariantCulture);
            all[kind.ToString()] = d;
            Directory.CreateDirectory(Path.GetDirectoryName(ParamsPath()));
            File.WriteAllText(ParamsPath(), JsonConvert.SerializeObject(all, Formatting.Indented));
        }

        // ── 五金示意用的整件圆柱（同一孔块局部系）──

        /// <summary>三合一连接杆整件：从安装孔底（x = -安装孔深）到锁扣中心（x = 杆深），取两段较粗者的半径。</summary>
        public static LocalCyl MfRodWhole(double rodDia, double rodDepth, double rodInstallDia, double rodInstallDepth)
        {
            // The centre is the midpoint of -install depth and rod depth. For example, rod 33 and
            // install 10 give a length of 43 with the centre at x 11.5.
            return new LocalCyl
            {
                R = Math.Max(rodDia, rodInstallDia) / 2, Len = rodDepth + rodInstallDepth, Axis = Vector3d.XAxis,
                Center = new Point3d((rodDepth - rodInstallDepth) / 2, 0, 0)
            };
        }

        /// <summary>三合一锁扣：中心在杆端 x = 杆深，沿 +Z，开口（Center + Axis·Len/2）在 z = 板厚/2。</summary>
        public static LocalCyl MfCam(double lockDia, double lockDepth, double boardThick, double rodDepth)
        {
            // For example, board thickness 18 and lock depth 13 give a centre at z = 9 - 6.5 =
            // 2.5, which puts the open end at 9.
            return new LocalCyl
            {
                R = lockDia / 2, Len = lockDepth, Axis = Vector3d.ZAxis,
                Center = new Point3d(rodDepth, 0, boardThick / 2 - lockDepth / 2)
            };
        }

        /// <summary>木塞整件：z∈[-近板深, 远端深]。</summary>
        public static LocalCyl WpWhole(double dia, double nearDepth, double farDepth)
        {
            return new LocalCyl
            {
                R = dia / 2, Len = nearDepth + farDepth, Axis = Vector3d.ZAxis,
                Center = new Point3d(0, 0, (farDepth - nearDepth) / 2)
            };
        }

        // ── 内部 ──

        /// <summary>一段孔：直径 dia、长 len，从 (x,y,z) 起沿 X（axisZ=0）或 Z（axisZ=1）伸出；尺寸不为正 = 不打，返回 null。</summary>
        static LocalCyl Cyl(double dia, double len, double x, double y, double z, int axisZ)
        {
            // Zero, negative and NaN sizes all mean the segment is not drilled.
            if (!(dia > 0) || !(len > 0)) return null;
            Vector3d ax = axisZ == 1 ? Vector3d.ZAxis : Vector3d.XAxis;
            // The centre lies half a length along the axis from the start point.
            return new LocalCyl { R = dia / 2, Len = len, Axis = ax, Center = new Point3d(x, y, z) + ax * (len / 2) };
        }

        static string Ensure(Database db, Transaction tr, string name, params LocalCyl[] cyls)
        {
            var parts = new List<LocalCyl>();
            // Dropping null segments lets callers pass optional parts straight in.
            foreach (LocalCyl c in cyls) if (c != null && c.R > 0 && c.Len > 0) parts.Add(c);
            if (parts.Count == 0) return null;
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // The name already encodes every dimension, so an existing block is reused without
            // being rebuilt.
            if (bt.Has(name)) return name;
            bt.UpgradeOpen();
            var btr = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
            bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);
            foreach (LocalCyl c in parts)
            {
                var s = new Solid3d();
                // The frustum is built centred on the origin along Z, so the transform moves it to
                // the centre with Z along the axis. The perpendicular picked for X does not matter
                // because the cylinder is symmetric.
                s.CreateFrustum(c.Len, c.R, c.R, c.R);
                Vector3d z = c.Axis.GetNormal(), x = z.GetPerpendicularVector().GetNormal();
                s.TransformBy(Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                    c.Center, x, z.CrossProduct(x), z));
                btr.AppendEntity(s);
                tr.AddNewlyCreatedDBObject(s, true);
            }
            return name;
        }

        /// <summary>
        /// Prints up to three decimals with trailing zeros dropped and an invariant point: 8.0
        /// becomes "8" and 9.5 becomes "9.5".
        /// </summary>
        static string N(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
    }
}
