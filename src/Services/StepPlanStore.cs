/*
 * Holds a step plan as a list of step rows. Each row carries part keys, a note, optional size
 * overrides, rotation angles and the pins chosen for each key. Steps are found by their number,
 * not by list position; Normalize makes the numbers unique and consecutive. Clone on the plan and
 * on a row copies the lists and the dictionary, so a copy can be edited without touching the
 * source.
 */
using System;
using System.Collections.Generic;

namespace Peltaren.Services
{
    /// <summary>
    /// 步骤方案：一组按编号排列的步骤行。
    /// </summary>
    public sealed class StepPlanData
    {
        public bool IsEmpty => Steps.Count == 0;
        /// <summary>
        /// Gives 0 for an empty plan, so NextNo then starts at 1.
        /// </summary>
        public int MaxNo    { get { int best = 0; foreach (var s in Steps) if (s.No > best) best = s.No; return best; } }
        public int NextNo    => MaxNo + 1;

        public StepRow Find(int no)
        {
            // Returns the first row with that number, or null if there is none.
            foreach (var s in Steps) if (s.No == no) return s;
            return null;
        }

        public void Normalize()
        {
            var seen = new HashSet<int>();
            var kept = new List<StepRow>();
            foreach (var s in Steps)
            {
                if (s == null) continue;
                // When numbers repeat, the row met first in list order is kept.
                if (!seen.Add(s.No)) continue;
                kept.Add(s);
            }
            kept.Sort((a, b) => a.No.CompareTo(b.No));
            // Example: numbers 5, 2, 5, 9 keep 5, 2 and 9, sort to 2, 5, 9 and are renumbered 1,
            // 2, 3.
            for (int i = 0; i < kept.Count; i++) kept[i].No = i + 1;
            Steps = kept;
        }

        public StepPlanData Clone()
        {
            var c = new StepPlanData();
            foreach (var s in Steps) c.Steps.Add(s.Clone());
            return c;
        }

        public List<StepRow> Steps = new List<StepRow>();
    }

    /// <summary>
    /// 一步：编号、零件键、备注、各项尺寸覆盖（＞0 才生效）、旋转角，以及每个键选用的铁件。
    /// </summary>
    public sealed class StepRow
    {
        public int          No;
        public List<string> Keys = new List<string>();
        public string       Note = "";
        public double       SepMm      = 0;     // ＞0 ⇒ 覆盖 sep
        public double       GapYMm     = 0;     // ＞0 ⇒ 覆盖 gap
        public double       LeadYMm   = 0;     // ＞0 ⇒ 覆盖 lead
        public double       TagGapYMm = 0;     // ＞0 ⇒ 覆盖标签间距
        public double       DashMm    = 0;     // ＞0 ⇒ 覆盖 dash
        public double       SpanMm    = 0;     // ＞0 ⇒ 覆盖 span
        public double       RotZDeg = 0;
        public double       RotXDeg = 0;
        public double       RotYDeg = 0;
        public Dictionary<string, List<string>> Pins = new Dictionary<string, List<string>>();

        /// <summary>某键选用的铁件（去空、去重）；没有 ⇒ 空列表。</summary>
        public List<string> PinsOf(string key)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(key) || Pins == null) return list;
            List<string> v;
            // The key is trimmed before lookup, so entries stored under untrimmed keys are not
            // found.
            if (!Pins.TryGetValue(key.Trim(), out v) || v == null) return list;
            foreach (var p in v)
            {
                var t = (p ?? "").Trim();
                // Contains uses ordinal string equality, so two entries that differ only in case
                // both stay.
                if (t.Length > 0 && !list.Contains(t)) list.Add(t);
            }
            return list;
        }
        /// <summary>
        /// Angles within 1e-9 of zero count as no rotation.
        /// </summary>
        public bool HasRot => Math.Abs(RotZDeg) > 1e-9
                           || Math.Abs(RotXDeg) > 1e-9 || Math.Abs(RotYDeg) > 1e-9;
        public bool HasOverrides => SepMm > 0 || GapYMm > 0 || LeadYMm > 0 || TagGapYMm > 0 || DashMm > 0 || SpanMm > 0;
        /// <summary>六项尺寸覆盖归零（旋转角和铁件不动）。</summary>
        public void ClearOverrides() { SepMm = GapYMm = LeadYMm = TagGapYMm = DashMm = SpanMm = 0; }

        public string KeysText => string.Join(" ", Keys.ToArray());
        public StepRow Clone()
        {
            var c = new StepRow
            {
                No = No, Note = Note,
                SepMm = SepMm, GapYMm = GapYMm, LeadYMm = LeadYMm, TagGapYMm = TagGapYMm, DashMm = DashMm, SpanMm = SpanMm,
                RotZDeg = RotZDeg, RotXDeg = RotXDeg, RotYDeg = RotYDeg,
            };
            c.Keys = new List<string>(Keys);               // 复制一份，不共用引用
            c.Pins = new Dictionary<string, List<string>>();
            if (Pins != null)
                foreach (var kv in Pins)
                    if (kv.Key != null && kv.Value != null) c.Pins[kv.Key] = new List<string>(kv.Value);
            return c;
        }
    }
}
