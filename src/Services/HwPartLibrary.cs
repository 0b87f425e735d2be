/*
 * Finds hardware part drawings in a local library folder and inserts them into the drawing as
 * blocks. ScanLocalParts lists the dwg files at the top of that folder and derives each Part's
 * code and role from its file name; ByCode and DwgPathOf then find a part by code or by file name,
 * and ByCode also searches the Hw3DLibrary cache. EnsureBlock reuses the block or inserts it, and
 * it stores the block's base point in a static map that SeatForPart and BaseNoteOf read later, so
 * EnsureBlock must have run for a block name before those two can report a non-zero base. IniOf
 * reads pose and seat settings again from parts.ini on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 本机款库：%LOCALAPPDATA%\lorvitor\hwp 里的款 dwg。文件名里的款编码（JGJ-MF-R-8-33-01 那种）定角色；
    /// 按编码 / 文件名取款、把款 dwg 插成块（块基点 = 款 dwg 的基点）。
    /// 款库目录里的 parts.ini 按款配朝向修正与肩面：一行「键 = 朝向 :seat 数值」，键是款编码或文件名，
    /// 朝向如「y90」「x90 z180」（按写的先后绕轴转）；# 或 ; 起头是注释。每次现读，存盘即生效。
    /// </summary>
    public static class HwPartLibrary
    {
        public sealed class Part
        {
            /// <summary>
            /// Role is a role name from RoleTable, or empty when the code has no recognised role
            /// segment; Label is the file name without its extension.
            /// </summary>
            public string Role, Code, Label;
            /// <summary>款库目录里的文件名（带 .dwg）。</summary>
            public string File;
        }

        /// <summary>块引用的包围盒（世界坐标）。</summary>
        public sealed class PartBox
        {
            /// <summary>
            /// Ok stays false when GeometricExtents throws or the box diagonal is 1e-9 or less;
            /// AutoAxisPose treats that as an unmeasured part.
            /// </summary>
            public bool Ok;
            public Point3d Min, Max;
            public double CX => (Min.X + Max.X) / 2;
            public double CY => (Min.Y + Max.Y) / 2;
            public double CZ => (Min.Z + Max.Z) / 2;
            public double SizeX => Max.X - Min.X;
            public double SizeY => Max.Y - Min.Y;
            public double SizeZ => Max.Z - Min.Z;
            /// <summary>
            /// Each size gets one decimal in invariant culture: sizes 8, 8 and 33 give
            /// "8.0×8.0×33.0".
            /// </summary>
            public string SizeText() => SizeX.ToString("F1", CultureInfo.InvariantCulture) + "×" + SizeY.ToString("F1", CultureInfo.InvariantCulture) + "×" + SizeZ.ToString("F1", CultureInfo.InvariantCulture);
        }

        /// <summary>各角色选用的款（角色 ⇒ 款的键，见 <see cref="KeyOf"/>）。</summary>
        public sealed class Pick
        {
            /// <summary>
            /// Ordinal keys, so a role must match exactly, including case.
            /// </summary>
            private readonly Dictionary<string, string> _m = new Dictionary<string, string>(StringComparer.Ordinal);
            public string Get(string role) { string c; return role != null && _m.TryGetValue(role, out c) ? c : null; }
            public void Set(string role, string code)
            {
                if (string.IsNullOrEmpty(role)) return;
                // A blank or whitespace code clears that role's pick; any other code is trimmed
                // before it is stored, so " A.dwg " becomes "A.dwg".
                if (string.IsNullOrWhiteSpace(code)) _m.Remove(role); else _m[role] = code.Trim();
            }
            public string Text()
            {
                var parts = new List<string>();
                foreach (var kv in _m) parts.Add(kv.Key + "=" + kv.Value);
                // Pairs appear in dictionary enumeration order; an empty pick gives an empty
                // string.
                return string.Join(" · ", parts.ToArray());
            }
        }

        /// <summary>角色 ⇔ 款编码里的角色段（JGJ-MF-R-8-33-01 的 R = 杆），顺序同 HwPickStore.PickRoles。</summary>
        public static readonly (string Role, string Code)[] RoleTable =
        {
            ("杆", "R"), ("锁扣", "C"), ("木塞", "P"), ("自攻丝", "T"), ("过山丝", "B"), ("门铰", "H"), ("层板托", "S"), ("木销", "D"),
        };

        // 这版步骤五金按款生成得了的角色；门铰 / 层板托 / 木销 只能先选着。
        private static readonly string[] ReadyRoles = { "杆", "锁扣", "木塞", "自攻丝", "过山丝" };

        // 款编码：大写字母起头的一段，后面跟至少一段「-xxx」。
        private static readonly Regex CodeRx = new Regex(@"(?<![A-Za-z0-9])[A-Z][A-Z0-9]+(?:-[A-Za-z0-9.]+)+");

        // EnsureBlock 记下的块基点（块名 ⇒ 款 dwg 的基点）。
        private static readonly Dictionary<string, Point3d> _baseOf = new Dictionary<string, Point3d>(StringComparer.OrdinalIgnoreCase);

        public static string DefaultLibraryDir()
        {
            try
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Returns null instead of throwing when the local application data folder is empty
                // or cannot be read; it does not check whether the folder exists.
                return string.IsNullOrEmpty(local) ? null : Path.Combine(local, "lorvitor", "hwp");
            }
            catch { return null; }
        }

        /// <summary>款库目录；还没建出来就是 null。</summary>
        public static string LibraryDir()
        {
            string d = DefaultLibraryDir();
            // Existence is required here, so scanning, path lookup and the parts.ini reads all
            // give nothing until the folder has been created.
            return d != null && Directory.Exists(d) ? d : null;
        }

        /// <summary>文件名（不带扩展名）里的款编码；没有就是空串。结尾的「-3D」不算编码。</summary>
        public static string ExtractCode(string name)
        {
            // Only the first match is used. The lookbehind stops a match from starting in the
            // middle of a word, so "XJGJ-..." does not match at "JGJ".
            Match m = CodeRx.Match(name ?? "");
            if (!m.Success) return "";
            string c = m.Value;
            // Trace: "JGJ-MF-R-8-33-01-3D" matches as a whole, and removing the trailing "-3D"
            // leaves "JGJ-MF-R-8-33-01".
            if (c.EndsWith("-3D", StringComparison.OrdinalIgnoreCase)) c = c.Substring(0, c.Length - 3);
            // After stripping, "ABC-3D" becomes "ABC", which has no dash, so the result is empty.
            return c.IndexOf('-') > 0 ? c : "";
        }

        /// <summary>款编码 ⇒ 角色：编码第二段起第一段对上 <see cref="RoleTable"/> 的；认不出是空串。</summary>
        public static string RoleOfCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            // Upper-casing makes the match case-insensitive, and the first segment is skipped. For
            // "JGJ-MF-R-8-33-01", seg[1] "MF" matches nothing and seg[2] "R" gives 杆; the leftmost
            // matching segment wins.
            string[] seg = code.Trim().ToUpperInvariant().Split('-');
            for (int i = 1; i < seg.Length; i++)
                foreach (var r in RoleTable)
                    if (seg[i] == r.Code) return r.Role;
            return "";
        }

        /// <summary>
        /// Only the five roles in ReadyRoles count as ready; 门铰, 层板托 and 木销 return false.
        /// </summary>
        public static bool RoleReady(string role) { return Array.IndexOf(ReadyRoles, role) >= 0; }

        /// <summary>扫款库目录（不进子目录）里的 dwg，按文件名排。</summary>
        public static List<Part> ScanLocalParts()
        {
            var list = new List<Part>();
            string dir = LibraryDir();
            if (dir == null) return list;
            string[] files = Directory.GetFiles(dir, "*.dwg", SearchOption.TopDirectoryOnly);
            // Sorting ignores case and does not depend on file-system order, so every scan returns
            // the same order, and the code fallback in DwgPathOf always picks the same file.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string f in files)
            {
                string name = Path.GetFileNameWithoutExtension(f), code = ExtractCode(name);
                // Files without a code are still listed, with an empty Code and Role, and are
                // found only by file name.
                list.Add(new Part { Role = RoleOfCode(code), Code = code, Label = name, File = Path.GetFileName(f) });
            }
            return list;
        }

        /// <summary>按键（款编码或文件名，带不带 .dwg 都行）取款：先本机款库，再款库快照；没有是 null。</summary>
        public static Part ByCode(string key)
        {
            string k = (key ?? "").Trim();
            if (k.Length == 0) return null;
            // k is compared against codes and bare against file names without extension, so
            // "X.dwg" and "X" find the same part.
            string bare = k.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) ? k.Substring(0, k.Length - 4) : k;
            var all = new List<Part>();
            // Errors from the local scan are swallowed so the cache is still searched; local parts
            // come first, so a local match wins over a cached part with the same key.
            try { all.AddRange(ScanLocalParts()); } catch { }
            all.AddRange(Hw3DLibrary.PartsFromCache());
            foreach (Part p in all)
                if (Same(p.Code, k) || Same(Path.GetFileNameWithoutExtension(p.File ?? ""), bare)) return p;
            return null;
        }

        /// <summary>存得下来的身份键：文件名，没有文件名用款编码。</summary>
        public static string KeyOf(Part p)
        {
            if (p == null) return "";
            // The file name wins over the code, so two files that share a code keep distinct keys.
            return !string.IsNullOrEmpty(p.File) ? Path.GetFileName(p.File) : (p.Code ?? "");
        }

        /// <summary>款 dwg 在本机款库里的全路径：先按文件名，没有再按款编码找（导入的款按编码认）。找不到是 null。</summary>
        public static string DwgPathOf(Part p)
        {
            string dir = LibraryDir();
            if (p == null || dir == null) return null;
            if (!string.IsNullOrEmpty(p.File))
            {
                // GetFileName drops any folder stored in File, so the lookup stays inside the
                // library folder.
                string f = Path.Combine(dir, Path.GetFileName(p.File));
                if (File.Exists(f)) return f;
            }
            if (string.IsNullOrEmpty(p.Code)) return null;
            foreach (Part q in ScanLocalParts())
                if (Same(q.Code, p.Code)) return Path.Combine(dir, q.File);
            return null;
        }

        /// <summary>块名 = 文件名去扩展名（没有文件名用款编码），块名不许的字符换成 _。</summary>
        public static string BlockNameOf(Part p)
        {
            if (p == null) return "";
            string n = !string.IsNullOrEmpty(p.File) ? Path.GetFileNameWithoutExtension(p.File) : (p.Code ?? "");
            // Each listed character becomes _, so "A:B" gives "A_B"; the trimmed result can still
            // be empty.
            foreach (char c in "<>/\\\":;?*|,=`") n = n.Replace(c, '_');
            return n.Trim();
        }

        /// <summary>parts.ini 给这款配的朝向（没配是空串）。</summary>
        public static string PoseOf(Part p)
        {
            string pose; double seat;
            // A matching ini line can still give an empty pose when it holds only a :seat value.
            return IniOf(p, out pose, out seat) ? pose : "";
        }

        /// <summary>朝向串 ⇒ 绕原点的转动（「x90 z180」= 先绕 X 转 90°，再绕 Z 转 180°）。</summary>
        public static Matrix3d PoseMatrix(string pose)
        {
            Matrix3d m = Matrix3d.Identity;
            // Tokens are applied in the order they are written, and unrecognised text between them
            // is ignored. Because each new rotation is multiplied on the left, "x90 z180" builds
            // Rz(180)·Rx(90), which turns a point about X first. An empty string gives the
            // identity, and angles are degrees that may be negative or decimal.
            foreach (Match t in Regex.Matches(pose ?? "", @"([xyzXYZ])\s*(-?\d+(?:\.\d+)?)"))
            {
                char a = char.ToLowerInvariant(t.Groups[1].Value[0]);
                Vector3d ax = a == 'x' ? Vector3d.XAxis : a == 'y' ? Vector3d.YAxis : Vector3d.ZAxis;
                double deg = double.Parse(t.Groups[2].Value, CultureInfo.InvariantCulture);
                m = Matrix3d.Rotation(deg * Math.PI / 180.0, ax, Point3d.Origin) * m;
            }
            return m;
        }

        public static PartBox BoxOf(BlockReference br)
        {
            var b = new PartBox();
            try
            {
                Extents3d e = br.GeometricExtents;
                b.Min = e.MinPoint; b.Max = e.MaxPoint;
                // A near-zero diagonal means a degenerate, point-like box, which counts as
                // unmeasured.
                b.Ok = (b.Max - b.Min).Length > 1e-9;
            }
            catch { }
            return b;
        }

        /// <summary>
        /// 长轴不在 Z 时把它转到 Z 的朝向：长轴在 X ⇒ y90，在 Y ⇒ x90。长轴已在 Z、近似方块（判不出长轴）、
        /// 量不出包围盒或不止一个实体（转方向救不了）时给空串。
        /// </summary>
        public static string AutoAxisPose(PartBox b, int entCount)
        {
            if (b == null || !b.Ok || entCount > 1) return "";
            double sx = b.SizeX, sy = b.SizeY, sz = b.SizeZ, max = Math.Max(sx, Math.Max(sy, sz));
            // mid is the middle size, found as the sum minus the largest and the smallest: sizes
            // 8, 33, 8 give max 33 and mid 8.
            double mid = sx + sy + sz - max - Math.Min(sx, Math.Min(sy, sz));
            // When Z ties with the longest side within tolerance, Z already counts as the long
            // axis and no pose is needed.
            if (max <= 1e-9 || sz >= max - 1e-9) return "";
            // When the longest side is less than AxisRatio times the middle one, the box counts as
            // too close to a cube. A middle size of zero, as in flat or line-like parts, skips
            // this test.
            if (mid > 1e-9 && max / mid < HwPartAudit.AxisRatio) return "";
            // X being longest gives a rotation about Y, which turns X onto the Z line; otherwise Y
            // is longest and a rotation about X does the same.
            return sx >= max - 1e-9 ? "y90" : "x90";
        }

        /// <summary>
        /// 肩面在块局部 z 的位置：parts.ini 配了 :seat 用它；没配而款 dwg 的基点非零 ⇒ 基点即贴板面，0；
        /// 都没有是 NaN（按包围盒中心摆）。
        /// </summary>
        public static double SeatForPart(Part p, string blockName)
        {
            string pose; double seat;
            // A parts.ini seat wins; a matching line without :seat leaves NaN and falls through to
            // the base-point test.
            if (IniOf(p, out pose, out seat) && !double.IsNaN(seat)) return seat;
            // BaseSet reads what EnsureBlock recorded; before EnsureBlock has run for this name,
            // the result is NaN.
            return BaseSet(blockName) ? 0.0 : double.NaN;
        }

        /// <summary>这款按什么落座的一句说明（块名第一次用到时记进回执）。</summary>
        public static string BaseNoteOf(string blockName, Part p)
        {
            string pose; double seat;
            // The note names the part by its code and falls back to the block name.
            string who = "款「" + (p != null && !string.IsNullOrEmpty(p.Code) ? p.Code : blockName) + "」";
            if (IniOf(p, out pose, out seat) && !double.IsNaN(seat))
                return who + "按 parts.ini 的 :seat " + seat.ToString("F2", CultureInfo.InvariantCulture) + " 落座（肩面 = 块局部 z）。";
            if (BaseSet(blockName)) return who + "基点非零 ⇒ 按「基点即贴板面」落座（seat = 0）。";
            return who + "基点没设、parts.ini 也没配 :seat ⇒ 按包围盒中心摆（老摆法）。";
        }

        /// <summary>本图里有这款的块就用它，没有就把款 dwg 插成块。返回块名；不成是 null，原因在 err。</summary>
        public static string EnsureBlock(Database db, Transaction tr, Part p, out string err)
        {
            err = "";
            string name = BlockNameOf(p);
            // The name is empty when both File and Code are empty or hold only whitespace.
            if (name.Length == 0) { err = "这款既没有文件名也没有款编码"; return null; }
            // An existing block definition with this name is used without reading the dwg again,
            // so later edits to the library dwg do not reach drawings that already hold the block.
            ObjectId id = FindBlockId(db, tr, name);
            if (id.IsNull)
            {
                string path = DwgPathOf(p);
                if (path == null) { err = "款库里没有 " + name + ".dwg"; return null; }
                try
                {
                    // The side database is created without default objects and without a document.
                    // CloseInput(true) reads the whole file into memory before Insert copies its
                    // model space into a new block definition named name.
                    using (var src = new Database(false, true))
                    {
                        src.ReadDwgFile(path, FileShare.Read, true, "");
                        src.CloseInput(true);
                        id = db.Insert(name, src, true);
                    }
                }
                catch (Exception ex) { err = "读不进 " + Path.GetFileName(path) + "：" + ex.Message; return null; }
            }
            // The Origin is recorded for new and existing blocks alike; when reading it fails, no
            // entry is made and the seat falls back to NaN.
            try { _baseOf[name] = ((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Origin; } catch { }
            return name;
        }

        public static ObjectId FindBlockId(Database db, Transaction tr, string name)
        {
            if (db == null || tr == null || string.IsNullOrEmpty(name)) return ObjectId.Null;
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return bt.Has(name) ? bt[name] : ObjectId.Null;
        }

        public static int CountEnts(Transaction tr, ObjectId btrId)
        {
            int n = 0;
            var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
            // Erased entities are not counted; AutoAxisPose refuses any count above one.
            if (btr != null) foreach (ObjectId id in btr) if (!id.IsErased) n++;
            return n;
        }

        private static bool Same(string a, string b)
        {
            // An empty or null first string never matches, not even another empty one.
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static bool BaseSet(string blockName)
        {
            Point3d b;
            // A base counts as set only when its distance from the origin is more than 1e-9.
            return !string.IsNullOrEmpty(blockName) && _baseOf.TryGetValue(blockName, out b) && b.GetAsVector().Length > 1e-9;
        }

        // parts.ini 里这款的那一行（键对上款编码或文件名）。
        private static bool IniOf(Part p, out string pose, out double seat)
        {
            pose = ""; seat = double.NaN;
            string dir = LibraryDir();
            if (p == null || dir == null) return false;
            try
            {
                string ini = Path.Combine(dir, "parts.ini");
                if (!File.Exists(ini)) return false;
                string file = Path.GetFileNameWithoutExtension(p.File ?? "");
                foreach (string raw in File.ReadAllLines(ini, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    // Blank lines, comments, lines without '=' and lines that start with '=' are
                    // skipped.
                    if (line.Length == 0 || line[0] == '#' || line[0] == ';' || eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    // A trailing ".dwg" on the key is removed, so it can be compared with both the
                    // code and the file name without extension.
                    if (key.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) key = key.Substring(0, key.Length - 4);
                    if (!Same(key, p.Code) && !Same(key, file)) continue;
                    string val = line.Substring(eq + 1);
                    // Trace: "JGJ-MF-R-8-33-01 = y90 :seat -2.5" matches by code, the seat becomes
                    // -2.5 and the pose left over is "y90"; ":seat=3" also parses. The first
                    // matching line wins, and any read error returns false.
                    Match m = Regex.Match(val, @":seat\s*=?\s*(-?\d+(?:\.\d+)?)");
                    if (m.Success) seat = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    pose = (m.Success ? val.Remove(m.Index, m.Length) : val).Trim();
                    return true;
                }
            }
            catch { }
            return false;
        }
    }
}
