/*
 * Keeps the detail tool's settings in one JSON file under the local application data folder, and
 * caches them in a static field after the first Load. Load and Save both pass values through
 * Normalize, so DashScale always ends up between DashScaleMin and DashScaleMax. Save updates the
 * cache before it writes the file. Any I/O or parse error is swallowed, so callers always get a
 * Settings object.
 */
using System;
using System.IO;
using System.Text;

namespace Peltaren.Services
{
    /// <summary>
    /// 细部工具的本地设置（存 %LOCALAPPDATA%\lorvitor\detail_settings.json）。
    /// </summary>
    public static class DetailSettings
    {
        private static readonly string _configPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "lorvitor", "detail_settings.json");

        /// <summary>
        /// Null until the first Load or Save; after that, Load returns this same instance without
        /// reading the file again.
        /// </summary>
        private static Settings _cached;

        /// <summary>虚线线型比例可调范围。</summary>
        public const double DashScaleDefault = 1.0;
        public const double DashScaleMin = 0.01;
        public const double DashScaleMax = 1000.0;

        public class Settings
        {
            public bool SplineLead { get; set; }

            /// <summary>虚线引出线。</summary>
            public bool DashedLead { get; set; }

            /// <summary>虚线框用虚线；否则为实线框。默认关。</summary>
            public bool FrameDashed { get; set; } = false;

            /// <summary>虚线线型比例，默认 1.0。</summary>
            public double DashScale { get; set; } = DashScaleDefault;
        }

        /// <summary>虚线线型比例约束：空值/0/负 → 默认 1；夹紧到 MIN～MAX 之间。</summary>
        public static double ClampDashScale(double v)
        {
            // Examples: NaN, 0 or -3 give 1.0, 0.001 gives 0.01, 5000 gives 1000, and 2.5 stays
            // 2.5.
            if (double.IsNaN(v) || double.IsInfinity(v)) return DashScaleDefault;
            if (v <= 0) return DashScaleDefault;
            if (v < DashScaleMin) return DashScaleMin;
            if (v > DashScaleMax) return DashScaleMax;
            return v;
        }

        /// <summary>
        /// 把反序列化结果按当前约束修一遍：DashScale 夹到合法区间。
        /// </summary>
        private static Settings Normalize(Settings s)
        {
            // A null result from deserialization, or a null passed to Save, becomes a fresh object
            // with default values.
            if (s == null) return new Settings();
            s.DashScale = ClampDashScale(s.DashScale);
            return s;
        }

        public static Settings Load()
        {
            if (_cached != null) return _cached;
            try
            {
                if (File.Exists(_configPath))
                {
                    string json = File.ReadAllText(_configPath);
                    _cached = Normalize(SimpleJson.Deserialize<Settings>(json));
                    return _cached;
                }
            }
            catch { /* ignore */ }
            // Reached when the file is missing or reading or parsing throws; the defaults are
            // cached, so the file is not read again in this process.
            _cached = new Settings();
            return _cached;
        }

        public static void Save(Settings s)
        {
            s = Normalize(s);
            _cached = s;
            try
            {
                string dir = Path.GetDirectoryName(_configPath);
                if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_configPath, SimpleJson.Serialize(s),
                                  new UTF8Encoding(false));
            }
            catch { /* ignore */ }
        }
    }
}
