/*
 * Stores panel metadata as XData on AutoCAD entities under the PELTAREN_3D application name, and
 * reads it back. The name must be registered in the drawing's RegAppTable before XData can use it,
 * and EnsureRegApp does that inside the caller's transaction. Writing merges: the entity's current
 * buffer is parsed for an old record, other applications' sections are kept, and a freshly built
 * section is appended. Reading finds the section start, then walks string keys, each followed by
 * one value, until the next application tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 把元数据烙进 DWG：实体上挂 XData（AppName PELTAREN_3D）。
    /// 随图保存，文件被搬目录 / 换机复制都不丢。
    /// </summary>
    public static class ModelMeta
    {
        public const string AppName = "PELTAREN_3D";
        /// <summary>
        /// DXF group codes: 1001 starts an application's XData section, 1000 is a string and 1071 a
        /// 32-bit integer. The section layout and the type checks in ParseMeta depend on these.
        /// </summary>
        private const int RxAppTag = 1001;
        private const int RxString = 1000;
        private const int RxLong = 1071;

        /// <summary>
        /// Upgrades the table to write only when the name is missing, so repeated calls add
        /// nothing. The new record is handed to the transaction so it commits or aborts with it.
        /// </summary>
        public static void EnsureRegApp(Database db, Transaction tr)
        {
            RegAppTable t = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (!t.Has(AppName))
            {
                t.UpgradeOpen();
                RegAppTableRecord rec = new RegAppTableRecord { Name = AppName };
                t.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }
        }

        /// <summary>
        /// Delegates to MergeWriteMeta, so every write keeps other applications' XData and fills
        /// null strings from the old record.
        /// </summary>
        public static void WriteMeta(Entity ent, PanelMeta m) { MergeWriteMeta(ent, m); }

        /// <summary>合并写入：保留其他应用的 XData，新 meta 里为空的字符串字段沿用旧值。</summary>
        public static void MergeWriteMeta(Entity ent, PanelMeta m)
        {
            List<TypedValue> keep = new List<TypedValue>();
            PanelMeta? existing = null;
            // Exceptions while reading the old XData are swallowed. The write still goes ahead
            // with whatever keep held at that point, and existing may stay null.
            try
            {
                ResultBuffer rb = ent.XData;
                if (rb != null)
                {
                    TypedValue[] all = rb.AsArray();
                    existing = ParseMeta(all);
                    // Copies every entry except PELTAREN_3D sections. On that tag, the index skips
                    // past it and all following entries up to the next 1001 tag, which is kept as
                    // another application's start. Example: [1001 A, 1000 x, 1001 PELTAREN_3D,
                    // 1000 PANEL, 1000 P1, 1001 B] keeps A, x and B.
                    int i = 0;
                    while (i < all.Length)
                    {
                        if (all[i].TypeCode == RxAppTag && (all[i].Value as string) == AppName)
                        {
                            i++;
                            while (i < all.Length && all[i].TypeCode != RxAppTag) i++;
                        }
                        else { keep.Add(all[i]); i++; }
                    }
                }
            }
            catch { }
            // Only null strings are taken from the old record; an empty string counts as a value
            // and overwrites. Step, the vector, the point, StepX to StepZ and Exploded always come
            // from m.
            if (existing.HasValue)
            {
                PanelMeta e = existing.Value;
                if (m.PanelCode == null) m.PanelCode = e.PanelCode;
                if (m.Letter == null) m.Letter = e.Letter;
                if (m.HwCode == null) m.HwCode = e.HwCode;
                if (m.Material == null) m.Material = e.Material;
                if (m.EdgeBand == null) m.EdgeBand = e.EdgeBand;
            }
            // Our section goes after the kept entries, so the result is other apps' data followed
            // by a freshly built PELTAREN_3D block.
            keep.AddRange(BuildMetaBuffer(m).AsArray());
            ent.XData = new ResultBuffer(keep.ToArray());
        }

        /// <summary>
        /// Writes the app tag, then alternating key and value entries, which is the pairing
        /// ParseMeta reads by stepping in twos. Null strings become empty, and doubles use
        /// round-trip "R" with the invariant culture so they parse back exactly on any machine.
        /// </summary>
        private static ResultBuffer BuildMetaBuffer(PanelMeta m)
        {
            return new ResultBuffer(
                new TypedValue(RxAppTag, AppName),
                new TypedValue(RxString, "PANEL"),   new TypedValue(RxString, m.PanelCode ?? ""),
                new TypedValue(RxString, "LETTER"),  new TypedValue(RxString, m.Letter ?? ""),
                new TypedValue(RxString, "STEP"),    new TypedValue(RxLong, m.Step),
                new TypedValue(RxString, "HW"),      new TypedValue(RxString, m.HwCode ?? ""),
                new TypedValue(RxString, "EXVEC"),   new TypedValue(RxString, FormatVec(m.ExplodeVec)),
                new TypedValue(RxString, "ORIG"),    new TypedValue(RxString, FormatPoint(m.OrigPos)),
                new TypedValue(RxString, "SX"),      new TypedValue(RxString, m.StepX.ToString("R", CultureInfo.InvariantCulture)),
                new TypedValue(RxString, "SY"),      new TypedValue(RxString, m.StepY.ToString("R", CultureInfo.InvariantCulture)),
                new TypedValue(RxString, "SZ"),      new TypedValue(RxString, m.StepZ.ToString("R", CultureInfo.InvariantCulture)),
                new TypedValue(RxString, "MAT"),     new TypedValue(RxString, m.Material ?? ""),
                new TypedValue(RxString, "EXP"),     new TypedValue(RxLong, m.Exploded ? 1 : 0),
                new TypedValue(RxString, "EB"),      new TypedValue(RxString, m.EdgeBand ?? ""));
        }

        /// <summary>
        /// Returns the index just after the first PELTAREN_3D tag, which is the first key. It
        /// returns -1 when vals is null or has no such tag, and vals.Length when the tag is the
        /// last entry.
        /// </summary>
        private static int MetaSectionStart(TypedValue[] vals)
        {
            if (vals == null) return -1;
            for (int i = 0; i < vals.Length; i++)
            {
                if (vals[i].TypeCode == RxAppTag &&
                    string.Equals(vals[i].Value as string, AppName, StringComparison.Ordinal))
                    return i + 1;
            }
            return -1;
        }

        /// <summary>
        /// Returns null when reading XData throws, when the entity has none, or when no PELTAREN_3D
        /// section is present.
        /// </summary>
        public static PanelMeta? ReadMeta(Entity ent)
        {
            ResultBuffer rb;
            try { rb = ent.XData; } catch { return null; }
            if (rb == null) return null;
            return ParseMeta(rb.AsArray());
        }

        private static PanelMeta? ParseMeta(TypedValue[] vals)
        {
            if (vals == null || vals.Length == 0) return null;
            int start = MetaSectionStart(vals);
            if (start < 0) return null;
            // Keys missing from the section leave these defaults: empty strings, zeros, the Z axis
            // and the origin, rather than nulls.
            PanelMeta m = new PanelMeta {
                PanelCode = "", Letter = "", Step = 0, HwCode = "", Material = "",
                EdgeBand = "", ExplodeVec = Vector3d.ZAxis, OrigPos = Point3d.Origin,
                Exploded = false, StepX = 0, StepY = 0, StepZ = 0 };
            // Reads only while both a key and its value exist, so a trailing key with no value is
            // ignored. A 1001 tag in key position ends the section, and non-string or unknown keys
            // skip their pair.
            for (int i = start; i + 1 < vals.Length; i += 2)
            {
                if (vals[i].TypeCode == RxAppTag) break;
                string key = vals[i].Value as string;
                TypedValue val = vals[i + 1];
                if (key == null) continue;
                switch (key)
                {
                    // The string fields use as, so a value of another type reads as null, not as
                    // an empty string.
                    case "PANEL":   m.PanelCode = val.Value as string; break;
                    case "LETTER":  m.Letter    = val.Value as string; break;
                    // STEP and EXP need an int value, as 1071 entries hold. Any other type gives 0
                    // or false, and EXP is true only for exactly 1.
                    case "STEP":    m.Step      = val.Value is int ? (int)val.Value : 0; break;
                    case "HW":      m.HwCode    = val.Value as string; break;
                    case "MAT":     m.Material  = val.Value as string; break;
                    case "EB":      m.EdgeBand  = val.Value as string; break;
                    case "EXVEC":   m.ExplodeVec = ParseVec(val.Value as string); break;
                    case "ORIG":    m.OrigPos    = ParsePoint(val.Value as string); break;
                    case "EXP":     m.Exploded   = val.Value is int && (int)val.Value == 1; break;
                    case "SX":      m.StepX      = ParseDbl(val.Value as string); break;
                    case "SY":      m.StepY      = ParseDbl(val.Value as string); break;
                    case "SZ":      m.StepZ      = ParseDbl(val.Value as string); break;
                }
            }
            return m;
        }

        /// <summary>
        /// Only looks for the tag, without parsing, so a section with no entries still counts.
        /// Errors while reading XData give false.
        /// </summary>
        public static bool HasMeta(Entity ent)
        {
            try
            {
                ResultBuffer rb = ent.XData;
                if (rb == null) return false;
                return MetaSectionStart(rb.AsArray()) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Joins x, y and z with commas, using the invariant culture so that a decimal comma never
        /// clashes with the separator that ParseVec and ParsePoint split on.
        /// </summary>
        private static string FormatVec(Vector3d v) { return "" + v.X.ToString("R", CultureInfo.InvariantCulture) + "," + v.Y.ToString("R", CultureInfo.InvariantCulture) + "," + v.Z.ToString("R", CultureInfo.InvariantCulture); }
        private static string FormatPoint(Point3d p) { return "" + p.X.ToString("R", CultureInfo.InvariantCulture) + "," + p.Y.ToString("R", CultureInfo.InvariantCulture) + "," + p.Z.ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Null, empty or unparsable text reads as 0. Text that is not invariant, such as "1,5" written
        /// under a comma-decimal culture before, is read with the machine culture.
        /// </summary>
        private static double ParseDbl(string s) { if (string.IsNullOrEmpty(s)) return 0; double v; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) || double.TryParse(s, out v) ? v : 0; }
        /// <summary>
        /// Falls back to the Z axis unless the text splits into exactly three invariant numbers.
        /// Unlike ParseDbl, there is no retry with the machine culture.
        /// </summary>
        private static Vector3d ParseVec(string s)
        {
            if (string.IsNullOrEmpty(s)) return Vector3d.ZAxis;
            string[] p = s.Split(',');
            double x, y, z;
            if (p.Length == 3 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                return new Vector3d(x, y, z);
            return Vector3d.ZAxis;
        }
        /// <summary>
        /// Same rules as ParseVec, with the origin as the fallback.
        /// </summary>
        private static Point3d ParsePoint(string s)
        {
            if (string.IsNullOrEmpty(s)) return Point3d.Origin;
            string[] p = s.Split(',');
            double x, y, z;
            if (p.Length == 3 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                return new Point3d(x, y, z);
            return Point3d.Origin;
        }

        /// <summary>
        /// This is a value type. MergeWriteMeta fills null fields on its own copy, so the caller's
        /// variable keeps its nulls.
        /// </summary>
        public struct PanelMeta
        {
            public string PanelCode;
            public string Letter;
            public int    Step;
            public string HwCode;
            public string Material;
            public string EdgeBand;
            public Vector3d ExplodeVec;
            public Point3d OrigPos;
            public bool   Exploded;
            public double StepX, StepY, StepZ;
        }
    }
}
