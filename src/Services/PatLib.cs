/*
 * Loads hatch pattern definitions from AutoCAD .pat files into a case-insensitive name map on
 * first use, and serves names, presence checks and line families to callers such as PatSwatch.
 * Ensure runs the load once under a lock. It reads every acadiso.pat in the support directories
 * first, then acad.pat and the other .pat files directory by directory. TryFile splits each file
 * into named blocks, ParseLine turns data rows into PatLine objects, and Flush stores a block only
 * if its name is new, so load order decides which definition wins. If nothing loads, a small
 * built-in set is added instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using acApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren.Services
{
    /// <summary>图案填充库：读取 AutoCAD 支持路径下的 .pat（ACADISO / ACAD 两份）。</summary>
    internal static class PatLib
    {
        /// <summary>
        /// One definition row: angle in degrees, origin X/Y, offset DX/DY between successive
        /// parallel lines, and the dash lengths; Dash is null when the row has no numeric dash
        /// values.
        /// </summary>
        internal sealed class PatLine
        {
            public double Ang, X, Y, DX, DY;           // DY==0 表示虚线
            public double[] Dash;                       // 正=画、负=间 (绘图单位, 族坐标)
        }

        /// <summary>
        /// A value can be an empty list, either from a header with no valid rows or from SOLID in
        /// the fallback set.
        /// </summary>
        private static readonly Dictionary<string, List<PatLine>> Map = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled once by Ensure. Names returns this same list, so every caller shares one
        /// instance.
        /// </summary>
        private static readonly List<string> Ordered = new();
        /// <summary>
        /// Volatile so the unlocked first check in Ensure sees the write made inside the lock.
        /// </summary>
        private static volatile bool _loaded;

        // 常用图案优先展示
        private static readonly string[] Common = {
            "ANSI31","ANSI37","NET","HEX","SOLID","ANSI32","ANSI33","ANSI34","ANSI35","ANSI38",
            "AR-SAND","AR-CONC","AR-B816","BOX","LINE","CROSS","DOTS","GRATE","BRICK"
        };

        internal static List<string> Names { get { Ensure(); return Ordered; } }
        internal static bool Has(string name) { Ensure(); return !string.IsNullOrEmpty(name) && Map.ContainsKey(name.Trim()); }
        /// <summary>
        /// Returns null for a null, empty or unknown name, which callers treat differently from an
        /// empty list.
        /// </summary>
        internal static List<PatLine> Get(string name) { Ensure(); return string.IsNullOrEmpty(name) ? null : (Map.TryGetValue(name.Trim(), out var v) ? v : null); }

        /// <summary>
        /// Loads all pattern files once, on first use. The flag is set after loading, so a failed
        /// or empty load is never retried; only an empty map falls back to the built-in set.
        /// </summary>
        private static void Ensure()
        {
            if (_loaded) return;
            lock (Map)
            {
                // Checked again because another thread may have finished loading while this one
                // waited for the lock.
                if (_loaded) return;
                try
                {
                    // 先在全部支持路径导入 acadiso.pat，再导入 acad.pat 及其余 .pat；同名图案先到先得
                    foreach (var d in SupportDirs()) TryFile(System.IO.Path.Combine(d, "acadiso.pat"));
                    foreach (var d in SupportDirs())
                    {
                        // This file also matches the *.pat search below; reading it twice adds
                        // nothing because Flush keeps names already stored.
                        TryFile(System.IO.Path.Combine(d, "acad.pat"));   // 若已由 acadiso 定义则保留
                        // Errors listing one directory are swallowed so the remaining directories
                        // still load.
                        try { foreach (var f in Directory.GetFiles(d, "*.pat")) TryFile(f); } catch { }
                    }
                }
                catch { }
                if (Map.Count == 0) BuiltinFallback();
                // 排序：常用优先，其余按名
                foreach (var c in Common) if (Map.ContainsKey(c)) Ordered.Add(c);
                var rest = new List<string>();
                foreach (var k in Map.Keys) if (!Ordered.Contains(k)) rest.Add(k);
                rest.Sort(StringComparer.OrdinalIgnoreCase);
                Ordered.AddRange(rest);
                // The flag is set inside the lock only after loading, so later callers see it true
                // only once the map and list are complete.
                _loaded = true;
            }
        }

        // 候选支持路径：系统变量 ACADPREFIX(分号分隔) + 各版本安装目录
        private static IEnumerable<string> SupportDirs()
        {
            // Order matters: ACADPREFIX entries come before installation folders and are searched
            // first, so their patterns win name clashes.
            var list = new List<string>();
            try
            {
                var pref = acApp.GetSystemVariable("ACADPREFIX") as string;   // 含当前 CAD 的全部 Support 路径
                if (!string.IsNullOrEmpty(pref))
                    foreach (var p in pref.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    { var t = p.Trim(); if (t.Length > 0) list.Add(t); }
            }
            catch { /* 非 AutoCAD 宿主或环境受限 */ }
            // 各版本安装目录
            try
            {
                // Looks for Program Files\Autodesk\AutoCAD*\Support folders.
                var root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk");
                if (Directory.Exists(root))
                    foreach (var d in Directory.GetDirectories(root, "AutoCAD*"))
                    {
                        var sp = System.IO.Path.Combine(d, "Support");
                        if (Directory.Exists(sp) && !list.Contains(sp)) list.Add(sp);
                    }
            }
            catch { }
            return list;
        }

        private static void TryFile(string path)
        {
            // Missing or unreadable files are skipped silently.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            string[] lines; try { lines = File.ReadAllLines(path); } catch { return; }
            // cur is the name of the block being read; rows before the first header are ignored.
            string cur = null; var buf = new List<PatLine>();
            foreach (var raw in lines)
            {
                var s = raw == null ? "" : raw.Trim();
                if (s.Length == 0 || s[0] == ';') continue;
                if (s[0] == '*')
                {
                    // The previous block is stored before a new one starts.
                    Flush(cur, buf);
                    // A header such as "*ANSI31, description" yields the name "ANSI31": the text
                    // after the star up to the first comma, trimmed.
                    var head = s.Substring(1);
                    int comma = head.IndexOf(',');
                    if (comma >= 0) head = head.Substring(0, comma);
                    cur = head.Trim();
                    buf = new List<PatLine>();
                    continue;
                }
                if (cur == null) continue;
                var ln = ParseLine(s);
                if (ln != null) buf.Add(ln);
            }
            // Stores the last block, which has no following header.
            Flush(cur, buf);
        }

        private static void Flush(string name, List<PatLine> buf)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (Map.ContainsKey(name)) return;          // 先到先得(按加载优先级)
            Map[name] = buf;
        }

        private static PatLine ParseLine(string s)
        {
            // The first five fields must all be numbers. For example, "45, 0,0, 0,3.175" gives Ang
            // 45, X 0, Y 0, DX 0, DY 3.175 and no dashes.
            var p = s.Split(',');
            if (p.Length < 5) return null;
            if (!Num(p[0], out double ang) || !Num(p[1], out double x) || !Num(p[2], out double y)
                || !Num(p[3], out double dx) || !Num(p[4], out double dy)) return null;
            var dash = new List<double>();
            // Non-numeric dash fields are dropped one by one instead of rejecting the row.
            for (int i = 5; i < p.Length; i++) if (Num(p[i], out double d)) dash.Add(d);
            return new PatLine { Ang = ang, X = x, Y = y, DX = dx, DY = dy, Dash = dash.Count == 0 ? null : dash.ToArray() };
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator whatever the system locale.
        /// </summary>
        private static bool Num(string s, out double v) { v = 0; return s != null && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v); }

        // 未找到任何 .pat 时的兜底内置定义(单位: mm)
        private static void BuiltinFallback()
        {
            Add("ANSI31", "45, 0,0, 0,3.175");
            Add("ANSI32", "45, 0,0, 0,9.525, 3.175,-1.5875");
            Add("ANSI33", "45, 0,0, 0,6.35");
            Add("ANSI34", "45, 0,0, 0,6.35, 4.7625,-1.5875");
            Add("ANSI35", "45, 0,0, 0,6.35, 6.35,-1.5875");
            Add("ANSI37", "45, 0,0, 0,3.175, 1.5875,-1.5875", "135, 0,0, 0,3.175, 1.5875,-1.5875");
            Add("ANSI38", "45, 0,0, 0,3.175, 1.5875,-1.5875", "135, 0,0, 1.5875,3.175, 1.5875,-1.5875");
            Add("NET", "0, 0,0, 0,3.175", "90, 0,0, 0,3.175");
            Add("HEX", "0, 0,0, 0,6.35", "120, 0,0, 0,6.35", "60, 0,0, 0,6.35");
            Add("AR-SAND", "0, 0,0, 0,1.5875, 0.15875,-1.42875");
            Add("AR-CONC", "45, 0,0, 0,12.7, 1.5875,-11.1125", "135, 0,0, 6.35,12.7, 1.5875,-11.1125");
            Add("BOX", "90, 0,0, 0,6.35, 6.35,-6.35", "0, 0,0, 0,6.35, 6.35,-6.35");
            Add("LINE", "0, 0,0, 0,6.35");
            Add("CROSS", "0, 0,0, 3.175,3.175, 3.175,-3.175", "90, 0,0, 3.175,3.175, 3.175,-3.175");
            Add("DOTS", "0, 0,0, 0,3.175, 0.15875,-3.01625");
            Add("GRATE", "0, 0,0, 0,3.175, 3.175,-3.175", "90, 0,0, 0,3.175, 3.175,-3.175");
            Add("BRICK", "0, 0,0, 0,6.35", "90, 0,0, 6.35,6.35");
            // No rows gives an empty list, which PatSwatch draws as a filled box.
            Add("SOLID" /*无线=实心*/);
        }

        private static void Add(string name, params string[] lines)
        {
            var list = new List<PatLine>();
            foreach (var ln in lines) { var pl = ParseLine(ln); if (pl != null) list.Add(pl); }
            // Unlike Flush this overwrites, but it runs only when the map is empty.
            Map[name] = list;
        }
    }
}
