/*
 * Two plain data holders. FrameTplEntry summarizes one template for the library list and builds
 * its one-line description. FrameApplyResult collects counts, notes and the fill report from one
 * Apply run and builds a one-sentence summary. Keys and Heights are positional lists in the
 * template's model-space order, which Apply relies on when matching exploded entities.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Peltaren.Services
{
    /// <summary>一份可选模板的落盘摘要：给模板窗体的列表用。</summary>
    public sealed class FrameTplEntry
    {
        public string Name = "";
        public string Dwg = "";
        public string Png = "";
        public double W, H;               // 底板宽高（图纸单位）
        /// <summary>
        /// Size of the template's single content-area marker. 0 means none or several were found,
        /// which Apply refuses.
        /// </summary>
        public double Cw, Ch;
        public int FieldCount;
        public int TotalFields;
        public readonly List<string> MissingLabels = new List<string>();   // 缺了哪些字段（标签）
        public bool Readable = true;
        public string Error = "";         // 读不动的原因
        public readonly List<string> Notes = new List<string>();
        /// <summary>
        /// One slot per model-space entity in the order Inspect scanned them, with "" for unmarked
        /// ones; RestoreMarks matches exploded entities to it by index.
        /// </summary>
        public readonly List<string> Keys = new List<string>();
        /// <summary>
        /// Parallel to Keys: a DBText's height, and 0 for every other entity.
        /// </summary>
        public readonly List<double> Heights = new List<double>();
        public bool IsBuiltin;            // 随插件装的预设模板

        /// <summary>来源标记 —— 一眼看出这条是插件自带还是本机存的。</summary>
        public string SourceText() => IsBuiltin ? "插件自带" : "本机";

        /// <summary>窗体列表上那一行字 —— 让人不用逐个点开就知道这条是什么。</summary>
        public string Display()
        {
            // Yields a line like "A3 / 420×297 / 5/8 字段（缺 …） / 本机", with the unreadable reason
            // appended at the end.
            var s = Name + "　／　" + Sized() + "　／　" + FieldText() + "　／　" + SourceText();
            if (!Readable) s += "　／　★ 读不动：" + Error;
            return s;
        }
        /// <summary>
        /// Any non-positive side gives the unknown-size text. N prints at most one decimal, so 420
        /// prints as "420" and 210.04 as "210".
        /// </summary>
        private string Sized() => (W <= 0 || H <= 0) ? "尺寸未知" : N(W) + "×" + N(H);
        public string FieldText()
        {
            var s = FieldCount.ToString(CultureInfo.InvariantCulture) + "/" + TotalFields.ToString(CultureInfo.InvariantCulture) + " 字段";
            if (MissingLabels.Count > 0) s += "（缺 " + string.Join("、", MissingLabels) + "）";
            return s;
        }
        private static string N(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>套用模板后的回报（给任务窗体 / 内部聊天框）。</summary>
    public sealed class FrameApplyResult
    {
        public readonly List<string> Notes = new List<string>();
        /// <summary>
        /// Totals summed over all frames placed in one Apply run.
        /// </summary>
        public int Frames, Inserted, Deleted, Stamped, RestoredMarks, HeightsSet;
        public string ScaleText = "", TemplateName = "";
        public double K;
        public int Page, PageTotal;      // 0 = 没读到
        public bool HadOldFrame;
        public bool UsedDropPoint;
        public FrameFieldMark.FillReport Fill;

        public string Summary()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("套用「").Append(TemplateName).Append("」：");
            // With no frame placed, only the template name and this short sentence are returned,
            // whatever the other fields hold.
            if (Frames <= 0) { sb.Append("一个框都没套上。"); return sb.ToString(); }
            sb.Append("换了 ").Append(Frames.ToString(CultureInfo.InvariantCulture)).Append(" 个框");
            if (Deleted > 0) sb.Append("（删旧 ").Append(Deleted.ToString(CultureInfo.InvariantCulture)).Append(" 个实体）");
            sb.Append("；新插 ").Append(Inserted.ToString(CultureInfo.InvariantCulture)).Append(" 个");
            // ScaleText and K come from the first placed target; other targets' scales appear only
            // in Notes.
            if (!string.IsNullOrEmpty(ScaleText)) sb.Append("；比例 ").Append(ScaleText);
            if (Page > 0 && PageTotal > 0) sb.Append("；第 ").Append(Page.ToString(CultureInfo.InvariantCulture)).Append(" 页 共 ").Append(PageTotal.ToString(CultureInfo.InvariantCulture)).Append(" 页");
            sb.Append("。");
            return sb.ToString();
        }
    }
}
