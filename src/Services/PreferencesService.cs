/*
 * Keeps user preferences in one static Preferences object that is stored as a JSON file under the
 * local application data folder. Load reads and deserializes the file and falls back to defaults
 * on any failure. It then fixes up nulls, so LastUsed and Presets are never null and an empty
 * preset list gets the default preset. Each Get/Save helper goes through Cur, which calls Load
 * first if nothing is loaded yet. Each Save helper changes Current and then rewrites the whole
 * file at once. Save swallows IO errors, so a failed write leaves the new values in memory only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Peltaren.Services
{
    /// <summary>
    /// 用户偏好持久化（%LOCALAPPDATA%\lorvitor\preferences.json）：快捷参数、预设、各对话框上次的取值。
    /// </summary>
    public static class PreferencesService
    {
        /// <summary>
        /// Computed once when the type initializes. The directory is only created by Save, so
        /// reading never creates folders.
        /// </summary>
        private static readonly string _configPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "lorvitor", "preferences.json");

        /// <summary>
        /// Load adds a preset with this name only when the list is empty. DeletePreset makes no
        /// exception for it, so after it is removed it comes back only if a later Load finds the
        /// list empty.
        /// </summary>
        private const string DefaultPresetName = "按实大小";   // 管理对话框不让删的那个

        /// <summary>启动时 Load() 之后才有值。</summary>
        public static Preferences Current { get; private set; }

        /// <summary>
        /// A named set of quick parameters. LastUsed reuses the same shape with Name left null. The
        /// initializers give the values a fresh `new Preset()` starts with.
        /// </summary>
        public class Preset
        {
            public string Name { get; set; }
            public double Scale { get; set; } = 1.0;
            public double LabelHeight { get; set; } = 25.0;
            public string CardMode { get; set; } = "small";
            public double LtScale { get; set; } = 1.0;
            public bool WipeoutHidden { get; set; } = true;
            public int LeaderMode { get; set; }
            public double LeaderLenK { get; set; } = 100.0;
            /// <summary>
            /// UpdateLastUsed stores `angles.Clone()` here rather than the caller's table, or a new
            /// table when angles is null.
            /// </summary>
            public LeaderAngleTable LeaderAngles { get; set; } = new LeaderAngleTable();
            public bool AutoLabelEnabled { get; set; }

            // 预设按名字认：管理对话框拿的是副本，List.Remove(副本) 要能删掉原件
            public override bool Equals(object obj) => obj is Preset p && p.Name == Name;
            /// <summary>
            /// Hashes the same field Equals compares, so equal presets share a bucket. A null Name
            /// hashes to 0, and two presets with null names compare equal.
            /// </summary>
            public override int GetHashCode() => Name == null ? 0 : Name.GetHashCode();
        }

        /// <summary>铰链杯孔对话框上次的参数。</summary>
        public class HingeParams
        {
            public bool ByGap { get; set; }
            public int GroupCount { get; set; }
            public double CupGap { get; set; }
            public bool Centered { get; set; }
            public double TopDist { get; set; }
            public double BotDist { get; set; }
            public double EdgeDist { get; set; }
            public double BoardThick { get; set; }
            public double StepMm { get; set; }
            public double CupDia { get; set; }
            public double CupDepth { get; set; }
            public double ScrewDia { get; set; }
            public double ScrewDepth { get; set; }
            public double ScrewGap { get; set; }
            public double CupToScrew { get; set; }
        }

        /// <summary>
        /// Root object that is serialized as a whole. The field initializers are the defaults used
        /// when no file exists or the file cannot be read.
        /// </summary>
        public class Preferences
        {
            // 快捷参数与预设
            public Preset LastUsed { get; set; } = new Preset();
            public List<Preset> Presets { get; set; } = new List<Preset>();
            public string LastPresetName { get; set; }
            public double ButtonFontScale { get; set; } = 1.0;
            public bool AnimOn { get; set; } = true;

            // 面板
            public double CategoryPanelWidth { get; set; } = 160;
            public double MyLibPanelGroupWidth { get; set; } = 184;
            public bool PanelVisibleOnExit { get; set; }
            public int LastPaletteTabIndex { get; set; } = -1;
            public int Hw3DZoomW { get; set; }
            public int Hw3DZoomH { get; set; }

            // 我的图库
            public bool MyLibPlanarAuto { get; set; }
            public bool MyLibPackWithFiles { get; set; } = true;
            public string MyLibPackFileDir { get; set; }
            public string MyLibPackLastDir { get; set; }

            // 开槽 / 内嵌板
            public double SlotWidthMargin { get; set; } = 0.5;
            public double SlotDepthMargin { get; set; } = 0.25;
            public int EmbedKind { get; set; }
            public double EmbedThickDrawer { get; set; } = 18.0;
            public double EmbedThickBack { get; set; } = 9.0;
            public double EmbedInsert { get; set; } = 8.0;
            public double EmbedOffsetDrawer { get; set; } = 10.0;
            public double EmbedOffsetBack { get; set; } = 12.0;

            // 导出 / 图框
            public bool ExpDwg { get; set; }
            public bool ExpIges { get; set; } = true;
            public string ExpBaseMode { get; set; } = "extmin";
            public string ExpLastDir { get; set; }
            public string BomExportLastDir { get; set; }
            public string FrameTemplateName { get; set; }

            // 铰链：没存过为 null，对话框用自己的默认
            public HingeParams Hinge { get; set; }

            // 包装
            public bool PackHwOn { get; set; }
            public double PackHwL { get; set; } = 300;
            public double PackHwW { get; set; } = 200;
            public double PackHwH { get; set; } = 150;
            public bool PackHwUpright { get; set; } = true;
            public double PackCornerThk { get; set; } = 5;
            public double PackCornerArmW { get; set; } = 50;
            public double PackEvaThk { get; set; } = 10;
            public double PackEvaLen1 { get; set; } = 50;
            public double PackEvaLen2 { get; set; } = 50;
            public bool PackFillOn { get; set; }
            public string PackFillCarton { get; set; } = "ANSI31";
            public double PackFillCartonScale { get; set; } = 1;
            public double PackFillCartonAngle { get; set; }
            public string PackFillCorner { get; set; } = "ANSI37";
            public double PackFillCornerScale { get; set; } = 1;
            public double PackFillCornerAngle { get; set; }
            public string PackFillEva { get; set; } = "NET";
            public double PackFillEvaScale { get; set; } = 1;
            public double PackFillEvaAngle { get; set; }
            public string PackFillFoam { get; set; } = "HEX";
            public double PackFillFoamScale { get; set; } = 1;
            public double PackFillFoamAngle { get; set; }
        }

        /// <summary>从磁盘重读；读不到就用默认。列表里总有一个「按实大小」。</summary>
        public static Preferences Load()
        {
            // Stays null when the file is missing, unreadable or unparsable, or when the
            // deserializer returns null; all of these lead to a default Preferences below.
            Preferences p = null;
            try
            {
                // A missing file is not treated as an error. It simply skips reading.
                if (File.Exists(_configPath))
                    p = SimpleJson.Deserialize<Preferences>(File.ReadAllText(_configPath));
            }
            catch { /* 读失败就给默认 */ }
            if (p == null) p = new Preferences();
            // The JSON may hold an explicit null for these members, so they are rebuilt here and
            // callers can dereference them without checks.
            if (p.LastUsed == null) p.LastUsed = new Preset();
            if (p.Presets == null) p.Presets = new List<Preset>();
            // Only an empty list is seeded. For example, a file whose presets are just "A" stays
            // as ["A"], without the default preset.
            if (p.Presets.Count == 0) p.Presets.Add(new Preset { Name = DefaultPresetName });
            // Replaces any previous Current, so in-memory changes that were never saved are lost
            // on reload.
            Current = p;
            return p;
        }

        public static void Save()
        {
            // Nothing has been loaded yet, so there is nothing to write. The Save* helpers avoid
            // this case because they go through Cur, which loads first.
            if (Current == null) return;
            try
            {
                // Creates the whole folder chain on first save. It does nothing if the folder
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(_configPath));
                // `UTF8Encoding(false)` writes UTF-8 without a byte-order mark. The file is
                // rewritten completely on every call.
                File.WriteAllText(_configPath, SimpleJson.Serialize(Current), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Lazy access for the helpers below: the first use triggers Load, which also sets Current.
        /// </summary>
        private static Preferences Cur => Current ?? Load();

        public static void DeletePreset(string name)
        {
            // Compares the Name string directly rather than using Preset.Equals. It removes every
            // preset with that name, and it still saves when nothing matched.
            Cur.Presets.RemoveAll(p => p.Name == name);
            Save();
        }

        public static bool GetAnimOn() => Cur.AnimOn;
        /// <summary>
        /// Every setter saves immediately, so a run of setter calls writes the file once per call.
        /// </summary>
        public static void SaveAnimOn(bool on) { Cur.AnimOn = on; Save(); }

        public static bool GetMyLibPlanarAuto() => Cur.MyLibPlanarAuto;
        public static void SaveMyLibPlanar(bool on) { Cur.MyLibPlanarAuto = on; Save(); }

        /// <summary>
        /// Changes only these three fields of the existing LastUsed in place. Scale, label height
        /// and the other quick parameters keep their stored values.
        /// </summary>
        public static void SaveGallerySwitches(bool wipeoutHidden, int leaderMode, bool autoLabel)
        {
            var u = Cur.LastUsed;
            u.WipeoutHidden = wipeoutHidden; u.LeaderMode = leaderMode; u.AutoLabelEnabled = autoLabel;
            Save();
        }

        /// <summary>快捷参数整组记为「上次所用」。</summary>
        public static void UpdateLastUsed(double scale, double labelHeight, string cardMode, double ltScale,
            bool wipeoutHidden, int leaderMode, double leaderLenK, LeaderAngleTable angles, bool autoLabel)
        {
            // Replaces LastUsed with a fresh Preset whose Name is null, so any value not passed in
            // here goes back to the Preset defaults.
            Cur.LastUsed = new Preset
            {
                Scale = scale, LabelHeight = labelHeight, CardMode = cardMode, LtScale = ltScale,
                WipeoutHidden = wipeoutHidden, LeaderMode = leaderMode, LeaderLenK = leaderLenK,
                LeaderAngles = angles?.Clone() ?? new LeaderAngleTable(), AutoLabelEnabled = autoLabel
            };
            Save();
        }

        public static void SaveHingeParams(bool byGap, int groupCount, double cupGap, bool centered,
            double topDist, double botDist, double edgeDist, double boardThick, double stepMm,
            double cupDia, double cupDepth, double screwDia, double screwDepth, double screwGap, double cupToScrew)
        {
            // After the first call Hinge is non-null. From then on the dialog gets the stored
            // values instead of its own defaults.
            Cur.Hinge = new HingeParams
            {
                ByGap = byGap, GroupCount = groupCount, CupGap = cupGap, Centered = centered,
                TopDist = topDist, BotDist = botDist, EdgeDist = edgeDist, BoardThick = boardThick, StepMm = stepMm,
                CupDia = cupDia, CupDepth = cupDepth, ScrewDia = screwDia, ScrewDepth = screwDepth,
                ScrewGap = screwGap, CupToScrew = cupToScrew
            };
            Save();
        }

        /// <summary>
        /// Covers only the hardware box switch, its dimensions and the upright flag. The gap and
        /// fill settings have their own save methods.
        /// </summary>
        public static void SaveHwPack(bool on, double l, double w, double h, bool upright)
        {
            var p = Cur;
            p.PackHwOn = on; p.PackHwL = l; p.PackHwW = w; p.PackHwH = h; p.PackHwUpright = upright;
            Save();
        }

        public static void SavePackGaps(double cornerThk, double cornerArmW, double evaThk, double evaLen1, double evaLen2)
        {
            var p = Cur;
            p.PackCornerThk = cornerThk; p.PackCornerArmW = cornerArmW;
            p.PackEvaThk = evaThk; p.PackEvaLen1 = evaLen1; p.PackEvaLen2 = evaLen2;
            Save();
        }

        /// <summary>
        /// Each of the four fill groups takes a pattern name, a scale and an angle. They are stored
        /// as given, with no validation.
        /// </summary>
        public static void SavePackFill(bool on,
            string carton, double cartonScale, double cartonAngle,
            string corner, double cornerScale, double cornerAngle,
            string eva, double evaScale, double evaAngle,
            string foam, double foamScale, double foamAngle)
        {
            var p = Cur;
            p.PackFillOn = on;
            p.PackFillCarton = carton; p.PackFillCartonScale = cartonScale; p.PackFillCartonAngle = cartonAngle;
            p.PackFillCorner = corner; p.PackFillCornerScale = cornerScale; p.PackFillCornerAngle = cornerAngle;
            p.PackFillEva = eva; p.PackFillEvaScale = evaScale; p.PackFillEvaAngle = evaAngle;
            p.PackFillFoam = foam; p.PackFillFoamScale = foamScale; p.PackFillFoamAngle = foamAngle;
            Save();
        }
    }
}
