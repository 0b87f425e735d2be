/*
 * Keeps the plugin's user preferences in one JSON file under the local application-data folder and
 * serves them through static properties. Load reads and deserializes the file once and caches the
 * resulting Settings object for the rest of the process. Every getter reads that cached instance,
 * and every setter edits it and then calls Save to write the whole object back. A missing file, or
 * any read or parse error, yields a fresh Settings with its built-in defaults. StepMm and the
 * constant rows turn typed millimetre values into usable numbers.
 */
using System;
using System.IO;

namespace Peltaren.Services;

/// <summary>
/// 插件偏好持久化（文件：%LocalAppData%\lorvitor\plugin_settings.json）。
/// </summary>
public static class PluginSettings
{
    private static readonly string _configDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorvitor");
    private static readonly string _configPath = Path.Combine(_configDir, "plugin_settings.json");

    /// <summary>
    /// The property initializers double as defaults. Newtonsoft builds the object with this
    /// constructor and overwrites only the properties present in the JSON, so a key missing from an
    /// older file keeps the value written here.
    /// </summary>
    public class Settings
    {
        public string ServerUrl     { get; set; } = "https://toolbox.plugin-portal.example";
        public string Hw3DListUrl   { get; set; } = Hw3DLibrary.ListApi;   // 3D 款库清单接口
        public string BuyUrl        { get; set; } = "https://v2.plugin-portal.example/";
        public string ClaimUrl      { get; set; } = "https://v2.plugin-portal.example/account/?tab=plugin#pluginClaimBox";
        public bool   KeyPadZeros            { get; set; } = true;
        public double StepDashPeriodMm       { get; set; } = 24.0;
        public double SepDistanceMm          { get; set; } = 60.0;         // LORVITOR-SEP 顶面喷码距起点距离
        public double StepSpanMm             { get; set; } = 120.0;        // 脚步管段长度（左右各半）
        public double StepGapY               { get; set; } = 120.0;        // 有拉码时管底距拉码线的垂直间距
        public double StepLeadY              { get; set; } = 560.0;        // 无拉码时管底距参照线的倒角引线距离
        public double StepTagGapY            { get; set; } = 27.0;         // CNC 标号在管底外沿的垂直间距
        public int    StepHwNo               { get; set; } = 0;            // 脚步默认配套拉手（1-8）；0 = 跳过
        public double HwPullOutMm            { get; set; } = 0.0;          // 拉手 extrusion 方向手调偏移（正/负）
        public double HwFaceOutMm            { get; set; } = 0.0;          // 拉手板面法线方向手调偏移（正/负）
        public bool   StepLayoutX            { get; set; } = true;         // true=脚步横排沿标尺X，false=竖排沿Z
        public double StepFirstGapMm         { get; set; } = 1500.0;       // 每根参照线顶端到该组剪切1管底的垂直距离
        public double HwPreInsMm             { get; set; } = 20.0;         // 标准拉孔块距孔板平面的板内距离
        public string HwPickText             { get; set; } = "";
    }

    /// <summary>
    /// Shared by Load and Save, and null only until the first Load or successful Save. Once it is
    /// set the file is not read again, so edits made to the file by other means are not seen until
    /// the process restarts.
    /// </summary>
    private static Settings? _cached;

    public static Settings Load()
    {
        if (_cached != null) return _cached;
        try
        {
            if (File.Exists(_configPath))
            {
                // Deserialization goes through SimpleJson, whose key rewriting leaves the
                // PascalCase names written by Save unchanged. A file holding JSON null
                // deserializes to null, which is replaced by defaults here.
                _cached = SimpleJson.Deserialize<Settings>(File.ReadAllText(_configPath))
                          ?? new Settings();

                return _cached;
            }
        }
        catch { /* 读失败就给默认 */ }
        // Reached when the file is absent or reading or parsing threw. The defaults are cached
        // too, so a broken file is not retried on every access.
        _cached = new Settings();
        return _cached;
    }

    public static string ServerUrl
    {
        get => Load().ServerUrl;
        // Each setter writes the whole object, not just this field. Because Load returns the
        // cached instance, the new value is seen by later getters even if Save then fails to write
        // it.
        set { var s = Load(); s.ServerUrl = value; Save(s); }
    }

    public static string Hw3DListUrl
    {
        get => Load().Hw3DListUrl;
        set { var s = Load(); s.Hw3DListUrl = value; Save(s); }
    }

    public static string BuyUrl
    {
        get => Load().BuyUrl;
        set { var s = Load(); s.BuyUrl = value; Save(s); }
    }

    public static string ClaimUrl
    {
        get => Load().ClaimUrl;
        set { var s = Load(); s.ClaimUrl = value; Save(s); }
    }

    public static bool KeyPadZeros
    {
        get => Load().KeyPadZeros;
        set { var s = Load(); s.KeyPadZeros = value; Save(s); }
    }

    public static double StepDashPeriodMm
    {
        get => Load().StepDashPeriodMm;
        set { var s = Load(); s.StepDashPeriodMm = value; Save(s); }
    }

    public static double SepDistanceMm
    {
        get => Load().SepDistanceMm;
        set { var s = Load(); s.SepDistanceMm = value; Save(s); }
    }

    public static double StepSpanMm
    {
        get => Load().StepSpanMm;
        set { var s = Load(); s.StepSpanMm = value; Save(s); }
    }

    public static double StepGapY
    {
        get => Load().StepGapY;
        set { var s = Load(); s.StepGapY = value; Save(s); }
    }

    public static double StepLeadY
    {
        get => Load().StepLeadY;
        set { var s = Load(); s.StepLeadY = value; Save(s); }
    }

    public static double StepTagGapY
    {
        get => Load().StepTagGapY;
        set { var s = Load(); s.StepTagGapY = value; Save(s); }
    }

    public static int StepHwNo
    {
        get => Load().StepHwNo;
        set { var s = Load(); s.StepHwNo = value; Save(s); }
    }

    public static double HwPullOutMm
    {
        get => Load().HwPullOutMm;
        set { var s = Load(); s.HwPullOutMm = value; Save(s); }
    }

    public static double HwFaceOutMm
    {
        get => Load().HwFaceOutMm;
        set { var s = Load(); s.HwFaceOutMm = value; Save(s); }
    }

    public static bool StepLayoutX
    {
        get => Load().StepLayoutX;
        set { var s = Load(); s.StepLayoutX = value; Save(s); }
    }

    public static double StepFirstGapMm
    {
        get => Load().StepFirstGapMm;
        set { var s = Load(); s.StepFirstGapMm = value; Save(s); }
    }

    public static double HwPreInsMm
    {
        get => Load().HwPreInsMm;
        set { var s = Load(); s.HwPreInsMm = value; Save(s); }
    }

    public static string HwPickText
    {
        // A null stored in the JSON comes back as an empty string, and the setter stores null as
        // empty, so callers get a string here in both cases.
        get => Load().HwPickText ?? "";
        set { var s = Load(); s.HwPickText = value ?? ""; Save(s); }
    }

    /// <summary>
    /// 通用 mm 间距兜底：非数字或非正的输入按默认值走，
    /// 超出 [lo, hi] 的输入夹到边界。
    /// </summary>
    public static double StepMm(double raw, double def, double lo, double hi)
    {
        // Order matters: the non-positive test runs before the lower clamp, so -5 with lo 1
        // returns def rather than 1. With the Sep constants, 0.05 is positive but below SepMin 0.1
        // and returns 0.1; 250000 exceeds SepMax 100000 and returns 100000; 0 or NaN returns
        // SepDefault 60.
        if (double.IsNaN(raw) || double.IsInfinity(raw)) return def;
        if (raw <= 0) return def;
        if (raw < lo) return lo;
        if (raw > hi) return hi;
        return raw;
    }

    // 默认值与上下限常量（公开供 UI 使用）
    public const double SepDefault   = 60.0;    public const double SepMin   = 0.1; public const double SepMax   = 100000;
    /// <summary>
    /// Each row gives a default, lower bound and upper bound in the def, lo, hi order of StepMm.
    /// The defaults repeat the Settings initializers, for example SpanDefault 120 and StepSpanMm
    /// 120, so the two need changing together.
    /// </summary>
    public const double SpanDefault  = 120;     public const double SpanMin  = 1;   public const double SpanMax  = 100000;
    public const double GapYDefault  = 120;     public const double GapYMin  = 1;   public const double GapYMax  = 5000;
    public const double LeadYDefault = 560;     public const double LeadYMin = 1;   public const double LeadYMax = 100000;
    public const double TagDefault   = 27;      public const double TagMin   = 1;   public const double TagMax   = 5000;
    public const double DashDefault  = 24;      public const double DashMin  = 0.1; public const double DashMax  = 500;
    public const double HwPullDefault = 0.0;    public const double HwPullMin = 0.1; public const double HwPullMax = 5000;
    public const double HwFaceOutDefault = 0.0; public const double HwFaceOutMin = 0.1; public const double HwFaceOutMax = 5000;
    public const double FirstGapDefault = 1500;  public const double FirstGapMin = 1; public const double FirstGapMax = 100000;
    public const double HwPreInsDefault = 20.0; public const double HwPreInsMin = 0.1; public const double HwPreInsMax = 5000;

    public static void Save(Settings s)
    {
        try
        {
            // Creates the folder on the first save. Any IO or serialization failure is swallowed,
            // and _cached is then left as it was instead of being replaced with s.
            if (!Directory.Exists(_configDir)) Directory.CreateDirectory(_configDir);
            File.WriteAllText(_configPath, SimpleJson.Serialize(s));
            _cached = s;
        }
        catch { }
    }
}
