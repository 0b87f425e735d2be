/*
 * Stores the view-layout and annotation settings as a JSON file under the user's local application
 * data folder. Load keeps one in-process cached copy, upgrades files written with the older
 * slot-based layout, and saves the upgraded result back. EnabledNames turns the Show flags into an
 * ordered list of view names. MmToLw maps a millimetre lineweight onto the nearest AutoCAD
 * LineWeight step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;

namespace Peltaren.Services
{
    public static class ViewsFlatSettings
    {
        private static readonly string _configPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorvitor", "viewsflat_settings.json");

        /// <summary>
        /// Shared by Load and Save, so every caller gets the same instance and edits to it show up
        /// in later Load calls without re-reading the file.
        /// </summary>
        private static Settings _cached;

        /// <summary>
        /// Property bag serialized as a whole; a fresh instance built with new Settings() carries
        /// these initializer defaults.
        /// </summary>
        public class Settings
        {
            public const double DefaultViewGapScale = 2.5;

            public bool ShowFront { get; set; } = true;
            public bool ShowBack { get; set; }
            public bool ShowLeft { get; set; } = true;
            public bool ShowRight { get; set; }
            public bool ShowTop { get; set; } = true;
            public bool ShowBottom { get; set; }
            public bool ShowIso { get; set; } = true;
            public string IsoKind { get; set; } = "西南等轴测";
            public bool AutoMainView { get; set; }
            public bool UprightSideViews { get; set; } = true;
            public double UprightMinRatio { get; set; } = 3;
            public string LayoutDirection { get; set; } = "自动";
            public string ProjectionAngle { get; set; } = "第一角";
            public bool UseMLeader { get; set; } = true;
            public double CenterExtK { get; set; } = 0.2;
            public double LeaderAngleDeg { get; set; } = 45;
            public double LeaderExtK { get; set; } = 8;
            public string LeaderSide { get; set; } = "自动";
            public double DimTextPaperMM { get; set; } = 4;
            public double DimTextHeight { get; set; }
            public double DimTextDiv { get; set; } = 27.5;
            public double ViewGapScale { get; set; } = DefaultViewGapScale;
            public string TextStyleName { get; set; } = "";
            public string DimStyleName { get; set; } = "";
            public string LeaderStyleName { get; set; } = "";
            public short TextColor { get; set; } = 256;
            public string TextLinetype { get; set; } = "ByLayer";
            public short DimColor { get; set; } = 256;
            public string DimLinetype { get; set; } = "ByLayer";
            public short LeaderColor { get; set; } = 256;
            public string LeaderLinetype { get; set; } = "ByLayer";

            /// <summary>
            /// A new instance already reports version 2, so MigrateOldLayout leaves defaults
            /// untouched and only acts on deserialized objects with a lower value.
            /// </summary>
            public int LayoutVersion { get; set; } = 2;
            public short PvColor { get; set; } = 7;
            public string PvLinetype { get; set; } = "Continuous";
            /// <summary>
            /// Values of zero or below, including this -1 default, make MmToLw return ByLayer.
            /// </summary>
            public double PvLineweight { get; set; } = -1;
            public short PhColor { get; set; } = 8;
            public string PhLinetype { get; set; } = "Dashed";
            public double PhLineweight { get; set; } = -1;
            public double IsoManualScale { get; set; } = 1;
            public bool LivePreviewDim { get; set; } = true;

            /// <summary>
            /// Old layout fields read only by MigrateOldLayout, which sets them to null once their
            /// view names have been copied into the Show flags.
            /// </summary>
            public string Slot0TopLeft { get; set; }
            public string Slot1TopRight { get; set; }
            public string Slot2BottomLeft { get; set; }
            public string Slot3BottomRight { get; set; }
            public bool EnableFront { get; set; }
            public bool EnableLeft { get; set; }
            public bool EnableRight { get; set; }
            public bool EnableTop { get; set; }
            public bool EnableIso { get; set; }
            public bool IsoAutoScale { get; set; }
            public bool ContinuousMode { get; set; }

            /// <summary>
            /// These tuning factors have no initializers, so they stay at zero unless the file
            /// supplies them.
            /// </summary>
            public double TunInnerClearK { get; set; }
            public double TunDimGapK { get; set; }
            public double TunChainNearK { get; set; }
            public double TunChainEdgePadK { get; set; }
            public double TunChainOutK { get; set; }
            public double TunChainStepK { get; set; }
            public double TunChainMinSepK { get; set; }
            public double TunLevelStepK { get; set; }
            public double TunOuterGapK { get; set; }
            public double TunTierStepK { get; set; }
            public double TunTextFitClearK { get; set; }
            public double TunTextEscapeK { get; set; }
            public int TunMaxChainsPerAxis { get; set; }
            public double TunLeaderRowK { get; set; }
            public double TunLeaderTextK { get; set; }
            public double TunLeaderTextUpK { get; set; }
            public double TunArrowK { get; set; }
            public double TunArrowGapK { get; set; }
            public double TunInfoGapK { get; set; }
            public double TunIsoGapK { get; set; }
            public double TunCenterExtMinMM { get; set; }
            public double TunCenterExtMaxMM { get; set; }
        }

        /// <summary>
        /// After the first call this returns the cached object without touching the disk.
        /// </summary>
        public static Settings Load()
        {
            if (_cached != null)
                return _cached;
            try
            {
                if (File.Exists(_configPath))
                {
                    // A null result from the deserializer is replaced with defaults so the cache
                    // is never left null here.
                    _cached = SimpleJson.Deserialize<Settings>(File.ReadAllText(_configPath)) ?? new Settings();
                    // The upgraded settings are written back at once, so the migration runs only
                    // once per file.
                    if (MigrateOldLayout(_cached))
                        Save(_cached);
                    return _cached;
                }
            }
            catch
            {
            }
            // A missing file or any read or parse exception falls back to defaults; these are
            // cached but not written to disk.
            _cached = new Settings();
            return _cached;
        }

        /// <summary>
        /// Returns true only when it changed the object, which tells Load to save it.
        /// </summary>
        public static bool MigrateOldLayout(Settings s)
        {
            if (s == null || s.LayoutVersion >= 2)
                return false;
            // Null slots become empty strings so the switch below can treat them like unknown
            // names.
            var old = new[] { s.Slot0TopLeft ?? "", s.Slot1TopRight ?? "", s.Slot2BottomLeft ?? "", s.Slot3BottomRight ?? "" };
            bool any = false;
            foreach (var o in old)
                if (!string.IsNullOrEmpty(o))
                    any = true;
            if (any)
            {
                // When any slot is filled, the slot names alone decide which views are shown. For
                // example, slots holding the front and the south-east isometric names turn on just
                // ShowFront and ShowIso, with IsoKind set to that isometric name.
                s.ShowFront = s.ShowBack = s.ShowLeft = s.ShowRight = s.ShowTop = s.ShowBottom = s.ShowIso = false;
                foreach (var o in old)
                {
                    switch (o)
                    {
                        case "前视": s.ShowFront = true; break;
                        case "后视": s.ShowBack = true; break;
                        case "左视": s.ShowLeft = true; break;
                        case "右视": s.ShowRight = true; break;
                        case "俯视": s.ShowTop = true; break;
                        case "仰视": s.ShowBottom = true; break;
                        case "西南等轴测": s.ShowIso = true; s.IsoKind = "西南等轴测"; break;
                        case "东南等轴测": s.ShowIso = true; s.IsoKind = "东南等轴测"; break;
                    }
                }
            }
            else
            {
                // With no slot names, the older per-view Enable flags are copied instead; back and
                // bottom views had no Enable flag, so they end up off.
                s.ShowFront = s.EnableFront;
                s.ShowLeft = s.EnableLeft;
                s.ShowRight = s.EnableRight;
                s.ShowTop = s.EnableTop;
                s.ShowBottom = false;
                s.ShowBack = false;
                s.ShowIso = s.EnableIso;
                if (string.IsNullOrEmpty(s.IsoKind)) s.IsoKind = "西南等轴测";
            }
            // Guarantees at least one view after migration by restoring the front, left, top and
            // isometric set that the defaults also use.
            if (!s.ShowFront && !s.ShowBack && !s.ShowLeft && !s.ShowRight && !s.ShowTop && !s.ShowBottom && !s.ShowIso)
            {
                s.ShowFront = true;
                s.ShowLeft = true;
                s.ShowTop = true;
                s.ShowIso = true;
            }
            s.Slot0TopLeft = s.Slot1TopRight = s.Slot2BottomLeft = s.Slot3BottomRight = null;
            s.LayoutVersion = 2;
            return true;
        }

        /// <summary>
        /// The order is fixed as front, back, left, right, top, bottom, then isometric, whatever
        /// order the file used.
        /// </summary>
        public static List<string> EnabledNames(Settings s)
        {
            var list = new List<string>();
            if (s == null)
                return list;
            if (s.ShowFront) list.Add("前视");
            if (s.ShowBack) list.Add("后视");
            if (s.ShowLeft) list.Add("左视");
            if (s.ShowRight) list.Add("右视");
            if (s.ShowTop) list.Add("俯视");
            if (s.ShowBottom) list.Add("仰视");
            // A blank IsoKind falls back to the same isometric name used as the default.
            if (s.ShowIso) list.Add(string.IsNullOrEmpty(s.IsoKind) ? "西南等轴测" : s.IsoKind);
            return list;
        }

        public static void Save(Settings s)
        {
            // The cache is replaced before the write, so the new values stay in effect for this
            // session even if writing the file fails.
            _cached = s;
            try
            {
                var dir = Path.GetDirectoryName(_configPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // Written as UTF-8 without a byte-order mark; any IO exception is swallowed.
                File.WriteAllText(_configPath, SimpleJson.Serialize(s), new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scales millimetres to hundredths, the unit of the LineWeight enum values, then picks the
        /// closest non-negative member.
        /// </summary>
        public static LineWeight MmToLw(double mm)
        {
            if (mm <= 0) return LineWeight.ByLayer;
            // 取最近的 0.01 mm 档
            int v = (int)Math.Round(mm * 100);
            // Only a negative rounded value triggers this; mm above zero but under 0.005 rounds to
            // 0 and resolves to LineWeight000.
            if (v < (int)LineWeight.LineWeight000) return LineWeight.ByLayer;
            // Anything above 2.11 mm is clamped to the heaviest step.
            if (v > (int)LineWeight.LineWeight211) v = (int)LineWeight.LineWeight211;
            int best = (int)LineWeight.LineWeight000;
            foreach (LineWeight lw in Enum.GetValues(typeof(LineWeight)))
            {
                int w = (int)lw;
                // Negative members such as ByLayer are skipped, and the strict comparison keeps
                // the first closest match. For example, 0.27 mm gives 27, which lies 2 from
                // LineWeight025 and 3 from LineWeight030, so 025 is returned.
                if (w >= 0 && Math.Abs(w - v) < Math.Abs(best - v)) best = w;
            }
            return (LineWeight)best;
        }
    }
}
