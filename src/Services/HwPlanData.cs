/*
 * Plain data holders for saved hole layouts. HwPlanStore keeps a versioned list of HwPlanData, and
 * each plan records its layout settings (center mode, available length, start distance, gap count,
 * hole kind, note, creation time). Each plan also holds an ordered HwPlanSlotData list giving each
 * slot's following gap and hole kind.
 */
using System;
using System.Collections.Generic;

namespace Peltaren.Services
{
    /// <summary>布点方案里的一个孔槽：它后面那一段的孔距 + 孔型。</summary>
    public class HwPlanSlotData
    {
        public double GapAfterMm { get; set; }
        public string Kind { get; set; } = "Minifix";
    }

    /// <summary>一份保存下来的布点方案。</summary>
    public class HwPlanData
    {
        public bool CenterMode { get; set; }
        public double AvailLen { get; set; }
        /// <summary>
        /// Params alone starts null, so readers must check it before use.
        /// </summary>
        public Dictionary<string, double> Params { get; set; }
        public string Name { get; set; } = "";
        public string HoleKind { get; set; } = "Minifix";
        public double StartMm { get; set; } = 37;
        public int GapN { get; set; } = 1;
        public List<HwPlanSlotData> Slots { get; set; } = new List<HwPlanSlotData>();
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public string Note { get; set; } = "";
    }

    /// <summary>布点方案的存储容器。</summary>
    public class HwPlanStore
    {
        public int Version { get; set; } = 1;
        public List<HwPlanData> Plans { get; set; } = new List<HwPlanData>();
    }
}
