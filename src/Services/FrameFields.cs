/*
 * Defines the catalogue of indicator fields a drawing frame can carry and turns each key into the
 * text written into its cell. Keys are compared ordinally, so they are case-sensitive. Find looks
 * a key up in All and then falls back to the two reserved reference-area keys; LabelOf, WhyOf and
 * Placeholder all build on Find. Resolve maps a key to trimmed sheet-level header data,
 * board-level frame info, or a value computed from the arguments, and returns an empty string
 * whenever no value can be produced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Peltaren.Services
{
    /// <summary>
    /// 字段注册表 —— 图框里可以摆哪些指示点。
    ///
    /// 取值来源沿用插件后台的字段名：
    /// 图纸那组走 <see cref="BomHeaderData"/>；板件那组走 <see cref="ViewFrame.FrameInfo"/>。
    /// 比例、页号之类不在这两处的，由 <see cref="Resolve"/> 当场算。
    /// </summary>
    public static class FrameFields
    {
        /// <summary>「图纸」组：整个 DWG 所有图纸页共用的信息 —— 落这组的指示点在每张图纸的图框里都写同一个值。</summary>
        public const string GroupSheet = "图纸";

        /// <summary>「板件」组：选中的这块板自己的信息 —— 每张板件页各写各的。</summary>
        public const string GroupBoard = "板件";

        /// <summary>「图框」组：插件用来认图形内容与图框边界的两块参照区，不是往格子里填的信息。</summary>
        public const string GroupFrame = "图框";

        /// <summary>内容区标记的键。</summary>
        public const string ContentKey = "__content__";

        /// <summary>外边界标记的键。</summary>
        public const string BorderKey = "__border__";
        /// <summary>
        /// Display labels for the two reserved keys, which Find hands out because those keys have
        /// no entry in All.
        /// </summary>
        public const string ContentLabel = "内容区";
        public const string BorderLabel = "外边界";

        public const double PaperW = 297d;
        public const double PaperH = 210d;

        /// <summary>
        /// Each key constant appears both as an entry in All and as a case in Resolve, so a new
        /// field needs both to show a label and produce a value.
        /// </summary>
        public const string KeyCompany = "company";
        public const string KeyCustomer = "customer";
        public const string KeyDesigner = "designer";
        public const string KeyDrafter = "drafter";
        public const string KeyProduct = "product";
        public const string KeyProductCode = "productcode";
        public const string KeyProductSeries = "productseries";
        public const string KeyBoardName = "boardname";
        public const string KeyBoardCode = "boardcode";
        public const string KeySpec = "spec";
        public const string KeyMaterial = "material";
        public const string KeyQty = "qty";
        public const string KeyEdgeBand = "edgeband";
        public const string KeyViewCount = "viewcount";
        public const string KeyScale = "scale";
        public const string KeyPage = "page";
        public const string KeyPageTotal = "pagetotal";

        /// <summary>
        /// 这个键是不是两块参照区之一（内容区 / 外边界）。
        /// </summary>
        public static bool IsReserved(string key) =>
            string.Equals(key, ContentKey, StringComparison.Ordinal) ||
            string.Equals(key, BorderKey, StringComparison.Ordinal);

        /// <summary>
        /// 目录里的一栏。Why 写清楚链上哪一环断了 ——「不知道」和「为什么不知道」是两种待办。
        /// </summary>
        private static FrameField F(string key, string label, string group, string why) =>
            new FrameField { Key = key, Label = label, Group = group, Why = why };

        /// <summary>
        /// Entries are grouped only by their Group string; Summary counts every entry that is not
        /// in the sheet group as a board entry.
        /// </summary>
        public static readonly List<FrameField> All = new List<FrameField>
        {
            F(KeyCompany, "公司名", GroupSheet, "本张图纸的「公司信息」里没填。"),
            F(KeyCustomer, "客户名", GroupSheet, "本张图纸的「公司信息」里没填。"),
            F(KeyDesigner, "设计师", GroupSheet, "本张图纸的「公司信息」里没填。"),
            F(KeyDrafter, "绘图员", GroupSheet, "本张图纸的「公司信息」里没填。"),
            F(KeyProduct, "产品名", GroupSheet, "本张图纸的「产品信息」里没填。"),
            F(KeyProductCode, "产品编号", GroupSheet, "本张图纸的「产品信息」里没填。"),
            F(KeyProductSeries, "产品系列", GroupSheet, "本张图纸的「产品信息」里没填。"),
            F(KeyBoardName, "板件名称", GroupBoard, "这块板没有工艺名（板件定义里没填）。"),
            F(KeyBoardCode, "板件编号", GroupBoard, "这块板没有编号（板件定义里没填）。"),
            F(KeySpec, "规格", GroupBoard, "这块板没有规格（长×宽×厚量不出来）。"),
            F(KeyMaterial, "材质", GroupBoard, "这块板没有材质（板件定义里没填）。"),
            F(KeyQty, "件数", GroupBoard, "这块板数不出件数（同编号只有它自己且没标数量）。"),
            F(KeyEdgeBand, "封边", GroupBoard, "这块板没有封边信息（板件定义里没填）。"),
            F(KeyViewCount, "视图数", GroupBoard, "这套图没记录视图张数。"),
            F(KeyScale, "比例", GroupBoard, "比例要等「图框模板登记了原尺寸」且出图算过之后才有值。"),
            F(KeyPage, "第几页", GroupBoard, "页码在整批出图时才数得出来；单独摆映射点做模板时先留着。"),
            F(KeyPageTotal, "共几页", GroupBoard, "页码在整批出图时才数得出来；单独摆映射点做模板时先留着。"),
        };

        public static FrameField Find(string key)
        {
            // Null and empty keys return null, so the callers below fall back to their defaults.
            if (string.IsNullOrEmpty(key)) return null;
            for (int i = 0; i < All.Count; i++)
                if (string.Equals(All[i].Key, key, StringComparison.Ordinal)) return All[i];
            // 两块参照区不在目录里，但照样给出标签和说明。
            if (string.Equals(key, ContentKey, StringComparison.Ordinal))
                return new FrameField { Key = ContentKey, Label = ContentLabel, Group = GroupFrame,
                    Why = "内容区是插件用来认图形区的标记，不是往格子里填的信息。" };
            // Each call builds a new object for a reserved key rather than reusing a shared
            // instance.
            if (string.Equals(key, BorderKey, StringComparison.Ordinal))
                return new FrameField { Key = BorderKey, Label = BorderLabel, Group = GroupFrame,
                    Why = "外边界是插件用来认最外框的标记，不是往格子里填的信息。" };
            return null;
        }

        public static string LabelOf(string key)
        {
            var f = Find(key);
            // An unknown key is shown as the raw key itself, and a null key as an empty string, so
            // a label is never null.
            return f != null ? f.Label : key ?? "";
        }

        /// <summary>
        /// Unknown or empty keys give an empty explanation instead of null.
        /// </summary>
        public static string WhyOf(string key) => Find(key)?.Why ?? "";

        /// <summary>未填时在 DWG 里写下来的占位，打开就看得见哪一栏为空。</summary>
        public static string Placeholder(string key) => "〔" + LabelOf(key) + "〕";

        /// <summary>
        /// 算这一项指示点对应格子此刻该写什么。算不出就给空串。
        /// </summary>
        public static string Resolve(string key, FrameResolveArgs a)
        {
            // Null and empty keys are handled here because the switch below has no case for them.
            if (string.IsNullOrEmpty(key)) return "";

            // When the args are null, both info and h become null, and every data-backed case
            // resolves to an empty string through T.
            var info = a?.Info;            // 板件一级数据
            var h = info?.Header;          // 图纸一级数据

            switch (key)
            {
                // —— 来自图纸 ——
                case KeyCompany: return T(h?.CompanyName);
                // The sheet group reads from the header, so every board page of the same header
                // gets the same text.
                case KeyCustomer: return T(h?.CustomerName);
                case KeyDesigner: return T(h?.Designer);
                case KeyDrafter: return T(h?.Drafter);
                case KeyProduct: return T(h?.ProductName);
                case KeyProductCode: return T(h?.ProductCode);
                case KeyProductSeries: return T(h?.ProductSeries);

                // —— 来自这块板件 ——
                case KeyBoardName: return T(info?.BoardName);
                case KeyBoardCode: return T(info?.BoardCode);
                case KeySpec: return T(info?.Spec);
                case KeyMaterial: return T(info?.Material);
                // Quantity and view count go through T like the other fields, so whitespace-only
                // values count as missing.
                case KeyQty: return T(info?.Qty);
                case KeyEdgeBand: return T(info?.EdgeBand);
                case KeyViewCount: return T(info?.ViewCount);

                // —— 当场算 ——
                case KeyScale:
                    // A missing or non-positive frame width or template width yields no scale.
                    // Otherwise the ratio is snapped, for example 594 / 297 = 2, which gives
                    // "1:2".
                    if (a == null || a.FrameW <= 0 || a.TemplateW <= 0) return "";
                    return FormatScale(a.FrameW / a.TemplateW);
                case KeyPage:
                    // Page numbers are formatted with the invariant culture, so 3 becomes "第 3 页"
                    // regardless of the machine's locale.
                    return a == null || a.Page <= 0 ? "" : "第 " + a.Page.ToString(CultureInfo.InvariantCulture) + " 页";
                case KeyPageTotal:
                    return a == null || a.PageTotal <= 0 ? "" : "共 " + a.PageTotal.ToString(CultureInfo.InvariantCulture) + " 页";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Trims surrounding whitespace, and turns null, empty or whitespace-only input into an
        /// empty string.
        /// </summary>
        private static string T(string s) => !string.IsNullOrWhiteSpace(s) ? s.Trim() : "";

        /// <summary>
        /// 把比例落到目录里的标准档上：小于 1 的取倒数后向下取档，其余向上取档。
        /// </summary>
        public static double ScaleFactor(double raw)
        {
            // Ratios that are non-positive, NaN or infinite fall back to a factor of 1.
            if (raw <= 0 || double.IsNaN(raw) || double.IsInfinity(raw)) return 1.0;
            if (raw < 1.0)
            {
                // For ratios below 1, the reciprocal is snapped down. For example, 0.3 becomes
                // 3.33, which snaps to 3, so the method returns 1/3.
                double down = SnapDown(1.0 / raw);
                return down > 0 ? 1.0 / down : 1.0;
            }
            // Ratios of 1 or more snap up to the next step. For example, 1.7 becomes 2, and
            // anything above 1000 is capped at 1000.
            return SnapUp(raw);
        }

        /// <summary>比例文本：2:1 / 1:2 / 1:5。</summary>
        public static string FormatScale(double raw)
        {
            if (raw <= 0 || double.IsNaN(raw) || double.IsInfinity(raw)) return "";
            double k = ScaleFactor(raw);
            if (k <= 0) return "";
            // A factor below 1 prints as "N:1" and anything else as "1:N". For example, 1/3
            // becomes "3:1", while 1 becomes "1:1".
            return k < 1.0 ? Num(1.0 / k) + ":1" : "1:" + Num(k);
        }

        private static double SnapUp(double v)
        {
            // Returns the first step that is at least v, which relies on DownSteps being sorted in
            // ascending order.
            for (int i = 0; i < DownSteps.Length; i++)
                if (DownSteps[i] >= v) return DownSteps[i];
            // 超出目录上界：取最大一档
            return DownSteps[DownSteps.Length - 1];
        }

        /// <summary>比例档位目录。</summary>
        private static readonly double[] DownSteps = { 1.0, 1.5, 2.0, 2.5, 3, 4, 5, 6, 8, 10, 15, 20, 25, 30, 40, 50, 100, 150, 200, 250, 500, 1000 };

        /// <summary>
        /// Returns the largest step that does not exceed v. It starts from 1.0, so a value below
        /// every step still gives 1.
        /// </summary>
        private static double SnapDown(double v)
        {
            double prev = 1.0;
            for (int i = 0; i < DownSteps.Length; i++)
            {
                // Stops at the first larger step, again relying on the ascending order of the
                // table.
                if (DownSteps[i] > v) break;
                prev = DownSteps[i];
            }
            return prev;
        }

        /// <summary>
        /// 整数不带小数，其余最多保留三位小数。
        /// </summary>
        private static string Num(double v) =>
            Math.Abs(v - Math.Round(v)) < 1e-9
                ? ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture)
                : v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds a count line such as "图纸 7 项 · 板件 10 项" for the catalogue as listed above.
        /// </summary>
        public static string Summary()
        {
            int sheet = 0, board = 0;
            for (int i = 0; i < All.Count; i++)
                if (All[i].Group == GroupSheet) sheet++; else board++;
            return "图纸 " + sheet.ToString(CultureInfo.InvariantCulture) + " 项 · 板件 " + board.ToString(CultureInfo.InvariantCulture) + " 项";
        }
    }
}
