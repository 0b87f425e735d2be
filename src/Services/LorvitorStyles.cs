/*
 * Holds the plugin's own style names and the settings-driven colour and linetype choices for text,
 * dimensions and leaders, and looks styles up in a drawing database. The Cfg methods read
 * ViewsFlatSettings on each call and fall back to empty names or ByLayer when loading fails. The
 * Resolve methods prefer a configured style that exists in the drawing, and otherwise return the
 * plugin's own name. ApplyTextStyle here, and MLeaderUtil elsewhere, use the colour and linetype
 * helpers to override entity properties. Lookups and listings run in their own short read-only
 * transactions and turn failures into false or a shorter list.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace Peltaren.Services
{
    public static class LorvitorStyles
    {
        public const string FontStyle   = "LORVITOR FONT";
        public const string DimStyle    = "LORVITOR DIM";
        public const string IsoDimStyle = "LORVITOR DIM ISO";
        public const string LeaderStyle = "LORVITOR LEADER";

        public const double FontWidthFactor = 0.70;
        public const double FontObliqueDeg  = 10.0;

        public const double DimExtOvershootK = 0.165;
        public const double DimExtOffsetK    = 0.165;
        public const double DimFixedExtLineK = 0.4125;

        /// <summary>
        /// Standard AutoCAD colour index values: 0 is ByBlock and 256 is ByLayer. In this code a
        /// configured colour of 256 means the entity or style keeps its current colour.
        /// </summary>
        public const short AciByBlock    = 0;
        public const short AciByLayer    = 256;
        public const string LinetypeByLayer = "ByLayer";

        /// <summary>
        /// Treats null, blank, "ByLayer" in any case, and the exact strings "随层" and "不指定" as
        /// meaning no explicit linetype.
        /// </summary>
        public static bool IsByLayerName(string n)
        {
            string s = (n ?? "").Trim();
            return s.Length == 0 || s.Equals(LinetypeByLayer, StringComparison.OrdinalIgnoreCase)
                   || s.Equals("随层", StringComparison.Ordinal) || s.Equals("不指定", StringComparison.Ordinal);
        }

        public static Color MakeAciColor(short aci)
        {
            return Color.FromColorIndex(ColorMethod.ByAci, aci);
        }

        /// <summary>
        /// Returns the linetype's id. If the drawing lacks the linetype, it first tries loading it
        /// by name from acad.lin and then from acadiso.lin. It returns a null id for by-layer
        /// names, for a null transaction, or when neither file supplies the name. A null db falls
        /// back to the working database.
        /// </summary>
        public static ObjectId LinetypeIdOrNull(Database db, Transaction tr, string name)
        {
            if (IsByLayerName(name)) { return ObjectId.Null; }
            string trimmed = name.Trim();
            try
            {
                Database work = db ?? HostApplicationServices.WorkingDatabase;
                if (tr == null) { return ObjectId.Null; }
                LinetypeTable lt = (LinetypeTable)tr.GetObject(work.LinetypeTableId, OpenMode.ForRead);
                if (lt.Has(trimmed)) { return lt[trimmed]; }
                string[] libs = new string[] { "acad.lin", "acadiso.lin" };
                for (int i = 0; i < libs.Length; i++)
                {
                    // A failed load is ignored; the Has check right after it decides whether to
                    // move on to the next file.
                    try { work.LoadLineTypeFile(trimmed, libs[i]); } catch { }
                    if (lt.Has(trimmed)) { return lt[trimmed]; }
                }
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Overrides the colour only when the configured text colour is not ByLayer, and the
        /// linetype only when it resolves to an id; otherwise the entity keeps what it had. Each
        /// step has its own guard, so a colour failure does not skip the linetype.
        /// </summary>
        public static void ApplyTextStyle(Database db, Transaction tr, Entity e)
        {
            if (e == null) { return; }
            try
            {
                short c = CfgTextColor();
                if (c != AciByLayer)
                {
                    try { e.Color = MakeAciColor(c); } catch { }
                }
            }
            catch { }
            try
            {
                string ltn = CfgTextLinetype();
                if (!IsByLayerName(ltn))
                {
                    ObjectId id = LinetypeIdOrNull(db, tr, ltn);
                    if (!id.IsNull) { try { e.LinetypeId = id; } catch { } }
                }
            }
            catch { }
        }

        /// <summary>
        /// Each Cfg getter calls ViewsFlatSettings.Load() again. Names come back trimmed, falling
        /// back to an empty string. Colours and linetypes fall back to ByLayer when loading throws
        /// or the stored linetype is null.
        /// </summary>
        public static string CfgFontName()
        {
            try { return (ViewsFlatSettings.Load().TextStyleName ?? "").Trim(); } catch { return ""; }
        }
        public static string CfgDimName()
        {
            try { return (ViewsFlatSettings.Load().DimStyleName ?? "").Trim(); } catch { return ""; }
        }
        public static string CfgLeaderName()
        {
            try { return (ViewsFlatSettings.Load().LeaderStyleName ?? "").Trim(); } catch { return ""; }
        }
        public static short CfgTextColor()
        {
            try { return ViewsFlatSettings.Load().TextColor; } catch { return AciByLayer; }
        }
        public static string CfgTextLinetype()
        {
            try { return ViewsFlatSettings.Load().TextLinetype ?? LinetypeByLayer; } catch { return LinetypeByLayer; }
        }

        public static short CfgDimColor()
        {
            try { return ViewsFlatSettings.Load().DimColor; } catch { return AciByLayer; }
        }
        public static string CfgDimLinetype()
        {
            try { return ViewsFlatSettings.Load().DimLinetype ?? LinetypeByLayer; } catch { return LinetypeByLayer; }
        }

        public static short CfgLeaderColor()
        {
            try { return ViewsFlatSettings.Load().LeaderColor; } catch { return AciByLayer; }
        }
        public static string CfgLeaderLinetype()
        {
            try { return ViewsFlatSettings.Load().LeaderLinetype ?? LinetypeByLayer; } catch { return LinetypeByLayer; }
        }
        /// <summary>
        /// Leader text follows the text colour when that colour is explicit, and otherwise the
        /// leader colour. For example, text 256 with leader 1 gives 1, and text 3 with leader 1
        /// gives 3.
        /// </summary>
        public static short CfgLeaderTextColor()
        {
            try { short tc = CfgTextColor(); if (tc != AciByLayer) { return tc; } }
            catch { }
            try { return CfgLeaderColor(); } catch { return AciByLayer; }
        }

        /// <summary>
        /// Trimmed, case-insensitive match against the four style names above. The listings below
        /// use it to leave the plugin's own styles out of user choices.
        /// </summary>
        public static bool IsOwnStyleName(string name)
        {
            if (string.IsNullOrEmpty(name)) { return false; }
            string n = name.Trim();
            return n.Equals(FontStyle, StringComparison.OrdinalIgnoreCase)
                || n.Equals(DimStyle, StringComparison.OrdinalIgnoreCase)
                || n.Equals(IsoDimStyle, StringComparison.OrdinalIgnoreCase)
                || n.Equals(LeaderStyle, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A configured name that is blank, one of the plugin's own names, or absent from db yields
        /// the plugin's font style with isUserStyle false. Only an existing, different style is
        /// returned with isUserStyle true. ResolveDimName and ResolveLeaderName follow the same
        /// rule.
        /// </summary>
        public static string ResolveFontName(Database db, out bool isUserStyle)
        {
            isUserStyle = false;
            string f = CfgFontName();
            if (IsOwnStyleName(f)) { f = ""; }
            if (f.Length > 0 && HasTextStyle(db, f))
            {
                isUserStyle = true;
                return f;
            }
            return FontStyle;
        }

        /// <summary>
        /// When the configured style is not used, iso chooses between the plugin's two dimension
        /// styles.
        /// </summary>
        public static string ResolveDimName(Database db, bool iso, out bool isUserStyle)
        {
            isUserStyle = false;
            string d = CfgDimName();
            if (IsOwnStyleName(d)) { d = ""; }
            if (d.Length > 0 && HasDimStyle(db, d))
            {
                isUserStyle = true;
                return d;
            }
            return iso ? IsoDimStyle : DimStyle;
        }

        public static string ResolveLeaderName(Database db, out bool isUserStyle)
        {
            isUserStyle = false;
            string l = CfgLeaderName();
            if (IsOwnStyleName(l)) { l = ""; }
            if (l.Length > 0 && HasLeaderStyle(db, l))
            {
                isUserStyle = true;
                return l;
            }
            return LeaderStyle;
        }

        /// <summary>
        /// The effective text height is Dimtxt times Dimscale; for example, 2.5 × 100 gives 250. A
        /// product of 0.01 or less, a null id, an object that is not a dimension style, or any
        /// error all give 0.0.
        /// </summary>
        public static double ReadDimTextHeight(Database db, Transaction tr, ObjectId dimStyleId)
        {
            if (dimStyleId.IsNull) { return 0.0; }
            try
            {
                DimStyleTableRecord r = tr.GetObject(dimStyleId, OpenMode.ForRead) as DimStyleTableRecord;
                if (r == null) { return 0.0; }
                double h = r.Dimtxt * r.Dimscale;
                return (h > 0.01) ? h : 0.0;
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// Starts and commits its own transaction, separate from any transaction the caller holds.
        /// An empty name or any error gives false; HasDimStyle follows the same pattern.
        /// </summary>
        public static bool HasTextStyle(Database db, string name)
        {
            if (string.IsNullOrEmpty(name)) { return false; }
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    TextStyleTable t = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                    bool ok = t.Has(name);
                    tr.Commit();
                    return ok;
                }
            }
            catch { return false; }
        }

        public static bool HasDimStyle(Database db, string name)
        {
            if (string.IsNullOrEmpty(name)) { return false; }
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DimStyleTable t = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
                    bool ok = t.Has(name);
                    tr.Commit();
                    return ok;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Multileader styles live in a dictionary rather than a symbol table, so this checks the
        /// dictionary's keys.
        /// </summary>
        public static bool HasLeaderStyle(Database db, string name)
        {
            if (string.IsNullOrEmpty(name)) { return false; }
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary d = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForRead);
                    bool ok = d.Contains(name);
                    tr.Commit();
                    return ok;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the names of the drawing's text styles, other than the plugin's own, sorted
        /// case-insensitively. A record that fails to open is skipped. An error outside the loop
        /// still returns whatever was collected, possibly an empty list.
        /// </summary>
        public static System.Collections.Generic.List<string> ListTextStyles(Database db)
        {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            try
            {
                db = Db(db);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    TextStyleTable t = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                    foreach (ObjectId id in t)
                    {
                        try
                        {
                            TextStyleTableRecord r = tr.GetObject(id, OpenMode.ForRead) as TextStyleTableRecord;
                            if (r == null) { continue; }
                            if (string.IsNullOrEmpty(r.Name)) { continue; }
                            if (IsOwnStyleName(r.Name)) { continue; }
                            list.Add(r.Name);
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }
            catch { }
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>
        /// Same rules as ListTextStyles, applied to dimension styles.
        /// </summary>
        public static System.Collections.Generic.List<string> ListDimStyles(Database db)
        {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            try
            {
                db = Db(db);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DimStyleTable t = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
                    foreach (ObjectId id in t)
                    {
                        try
                        {
                            DimStyleTableRecord r = tr.GetObject(id, OpenMode.ForRead) as DimStyleTableRecord;
                            if (r == null) { continue; }
                            if (string.IsNullOrEmpty(r.Name)) { continue; }
                            if (IsOwnStyleName(r.Name)) { continue; }
                            list.Add(r.Name);
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }
            catch { }
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>
        /// Reads the names straight from the dictionary keys without opening each style.
        /// </summary>
        public static System.Collections.Generic.List<string> ListLeaderStyles(Database db)
        {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            try
            {
                db = Db(db);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary d = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForRead);
                    foreach (DBDictionaryEntry de in d)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(de.Key)) { continue; }
                            if (IsOwnStyleName(de.Key)) { continue; }
                            list.Add(de.Key);
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }
            catch { }
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>
        /// A null argument means the current working database.
        /// </summary>
        private static Database Db(Database db) { return db ?? HostApplicationServices.WorkingDatabase; }
    }
}
