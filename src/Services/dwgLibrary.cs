/*
 * Holds data shapes for a personal drawing library. One shape is an entry that points at a whole
 * DWG, or at one named block in it, with optional insertion base point and leader settings. The
 * other is the result of scanning a DWG into its top-level blocks and its count of loose
 * model-space entities. Display text properties fall back to notes or defaults when a setting
 * isn't flagged as set.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Peltaren.Services
{
    /// <summary>我的图库里的一项。
    /// 整份图（BlockName 为空）或图里某个组件（BlockName = 块名）。</summary>
    public class MyLibraryEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
        public string BlockName { get; set; }
        /// <summary>看向。</summary>
        public string ViewLabel { get; set; }
        public string GroupKey { get; set; }
        public string Visibility { get; set; }
        public string Note { get; set; }
        public string LayerName { get; set; }
        public string AddedAt { get; set; }
        public string FileStamp { get; set; }
        public long FileSize { get; set; }

        // ---- 插入基点 ----
        public bool BaseSet { get; set; }
        public double BaseX { get; set; }
        public double BaseY { get; set; }
        public double BaseZ { get; set; }
        /// <summary>
        /// Shows the point only when BaseSet is true, with up to three decimals in the invariant
        /// culture; for example 12.5, 0, 3.14159 gives (12.5, 0, 3.142).
        /// </summary>
        public string BasePointText
        {
            get
            {
                if (!BaseSet) return "没设（用块自身原点）";
                return string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", BaseX, BaseY, BaseZ);
            }
        }

        // ---- 引线 ----
        public bool LeadSet { get; set; }
        public double LeadDeg { get; set; }
        /// <summary>
        /// This value shows in LeadText only after LeadSet is true.
        /// </summary>
        public double LeadLenK { get; set; } = 100;
        public string BaseAdjustAt { get; set; }
        public string LeadAdjustAt { get; set; }

        /// <summary>
        /// Formats the angle and length with up to three decimals only when LeadSet is true;
        /// otherwise it says the panel's current setting applies.
        /// </summary>
        public string LeadText
        {
            get
            {
                if (!LeadSet) return "没设（跟面板当前设置）";
                return string.Format(CultureInfo.InvariantCulture, "{0:0.###}° · 长度 {1:0.###}", LeadDeg, LeadLenK);
            }
        }

        public MyLibraryEntry() { }

        /// <summary>
        /// A null or empty BlockName marks an entry for the whole drawing.
        /// </summary>
        public bool IsWholeFile { get { return string.IsNullOrEmpty(BlockName); } }
        /// <summary>
        /// Tries Name, then BlockName, then the file name without extension; a null FilePath gives
        /// an empty string.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(Name)) return Name;
                if (!string.IsNullOrEmpty(BlockName)) return BlockName;
                return Path.GetFileNameWithoutExtension(FilePath ?? "");
            }
        }
    }

    /// <summary>扫描一个 DWG 的结果：顶层块列表和顶层裸实体数。</summary>
    public sealed class MyLibScanResult
    {
        /// <summary>
        /// Success means Error is null or empty, so setting Error to an empty string still counts
        /// as success.
        /// </summary>
        public bool Ok { get { return string.IsNullOrEmpty(Error); } }
        /// <summary>顶层有没有不在块里的实体。有就说明这张图不是「全块」图纸。</summary>
        public bool LooksLikeLooseDrawing { get { return ModelSpaceCount > 0; } }
        public string FilePath;
        public string Error;          // 失败原因
        public int ModelSpaceCount;   // 顶层裸实体数
        public List<MyLibBlockItem> Blocks = new List<MyLibBlockItem>();
    }

    public sealed class MyLibBlockItem
    {
        public string Name;
        public int EntityCount;
        public bool IsAnonymous;
        public string DisplayName { get { return MakeDisplayName(Name, IsAnonymous); } }
        /// <summary>
        /// A null or empty name gives an empty string, and anonymous blocks get a suffix; for
        /// example, *U3 becomes "*U3 · 无名块".
        /// </summary>
        public static string MakeDisplayName(string blockName, bool isAnonymous)
        {
            if (string.IsNullOrEmpty(blockName)) return "";
            if (!isAnonymous) return blockName;
            return blockName + " · 无名块";
        }
    }
}
