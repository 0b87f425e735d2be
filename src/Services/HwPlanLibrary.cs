/*
 * Keeps named hole-layout plans in one JSON file under the user's roaming application data and
 * turns them to and from rules. Callers hold the list returned by Load and change it through Add
 * or Remove, each of which saves the whole list at once. Capture makes a plan from a rule, and
 * Apply writes a plan back into a rule. A plan stores its layout as slots: each slot's GapAfterMm
 * is the distance to the next hole, and the last slot holds the distance from the last hole to the
 * board end. SegmentsOf and EndGapOf read that layout back, and Describe renders it as one line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Peltaren.Services
{
    /// <summary>
    /// 五金落孔方案库：把一套「孔型 + 首距 + 段距 + 末端距」命名存起来，下次一选就套用。
    ///
    /// 存在用户 AppData 下的 Peltaren\hw_plans.json，整文件读写。
    /// </summary>
    public static class HwPlanLibrary
    {
        /// <summary>落孔方案库文件（用户 AppData 下）。</summary>
        private static readonly string PlansJsonPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Peltaren", "hw_plans.json");

        public static string StorePath => PlansJsonPath;

        /// <summary>
        /// A missing file is not an error; it gives an empty list and an empty error.
        /// </summary>
        public static List<HwPlanData> Load(out string error)
        {
            error = "";
            try
            {
                if (!File.Exists(PlansJsonPath))
                    return new List<HwPlanData>();
                string json = File.ReadAllText(PlansJsonPath, System.Text.Encoding.UTF8);
                // A JSON null or an absent Plans array both end up as an empty list.
                var store = JsonConvert.DeserializeObject<HwPlanStore>(json) ?? new HwPlanStore();
                var list = store.Plans ?? new List<HwPlanData>();
                // 空名的条目跳过。
                return list.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name)).ToList();
            }
            catch (Exception ex)
            {
                // 坏文件不覆盖不静默吞 — 点名致因，并把坏文件备份到一边。
                string bak = "";
                try
                {
                    if (File.Exists(PlansJsonPath))
                    {
                        // Renaming the unreadable file aside lets the next Save write a fresh file
                        // without destroying the old content. The suffix carries the local time to
                        // the second.
                        bak = PlansJsonPath + ".bad-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                        File.Move(PlansJsonPath, bak);
                    }
                }
                catch { /* 备份失败就算了 */ }
                error = "读方案库失败：" + ex.Message
                      + (bak.Length > 0 ? "（坏文件已归档为 " + Path.GetFileName(bak) + "）" : "");
                // The caller gets an empty list with a non-empty error, which is how this case
                // differs from a missing file.
                return new List<HwPlanData>();
            }
        }

        /// <summary>
        /// Discards the error text; use the other overload when failures must be reported.
        /// </summary>
        public static List<HwPlanData> Load() { return Load(out _); }

        /// <summary>写回（整文件）。失败返回 false 并在 error 点名 —— 方案不能「存了」却没落盘。</summary>
        public static bool Save(List<HwPlanData> plans, out string error)
        {
            error = "";
            try
            {
                string dir = Path.GetDirectoryName(PlansJsonPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // A null list is saved as an empty plan array.
                var store = new HwPlanStore { Version = 1, Plans = plans ?? new List<HwPlanData>() };
                string json = JsonConvert.SerializeObject(store, Formatting.Indented);
                // 原子落盘：先写临时文件再 Replace。
                string tmp = PlansJsonPath + ".tmp";
                // Writes UTF-8 without a byte order mark. If this write throws, the existing file
                // is still untouched.
                File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
                // File.Replace needs an existing target, so the first save uses Move instead.
                if (File.Exists(PlansJsonPath)) File.Replace(tmp, PlansJsonPath, null);
                else File.Move(tmp, PlansJsonPath);
                return true;
            }
            catch (Exception ex)
            {
                error = "写方案库失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 命名冲突给个不重名的名字：已有「新方案」就落「新方案(2)」。
        /// </summary>
        public static string MakeUniqueName(List<HwPlanData> plans, string wanted, HwPlanData except)
        {
            // Line breaks become spaces so a name stays on one line. A blank result falls back to
            // a default name.
            string baseName = (wanted ?? "").Trim().Replace('\n', ' ').Replace('\r', ' ').Trim();
            if (baseName.Length == 0) baseName = "未命名方案";
            // Names compare case-insensitively. The plan passed as except is skipped, so a plan
            // being renamed does not collide with itself.
            Func<string, bool> taken = n =>
                (plans ?? new List<HwPlanData>()).Any(p => p != null && !ReferenceEquals(p, except)
                    && string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase));
            if (!taken(baseName)) return baseName;
            // Example: with "Plan" and "Plan(2)" taken, "Plan" becomes "Plan(3)". Once suffixes 2
            // through 999 are all taken, a time-of-day suffix is used instead.
            for (int i = 2; i < 1000; i++)
            {
                string cand = baseName + "(" + i.ToString(CultureInfo.InvariantCulture) + ")";
                if (!taken(cand)) return cand;
            }
            return baseName + "(" + DateTime.Now.ToString("HHmmss") + ")";
        }

        /// <summary>加一条（追加；同名自动改）并落盘。</summary>
        public static bool Add(List<HwPlanData> plans, HwPlanData plan, out string finalName, out string error)
        {
            finalName = ""; error = "";
            if (plans == null || plan == null) { error = "没有可保存的方案。"; return false; }
            // Passes null as except, so the new plan is checked against every existing one.
            finalName = MakeUniqueName(plans, plan.Name, null);
            plan.Name = finalName;
            plan.CreatedAt = DateTime.Now;
            plans.Add(plan);
            // On a failed save the plan is taken back out, so the in-memory list matches the file
            // again. The new Name and CreatedAt stay set on the plan object.
            if (!Save(plans, out error)) { plans.Remove(plan); finalName = ""; return false; }
            return true;
        }

        public static bool Remove(List<HwPlanData> plans, HwPlanData plan, out string error)
        {
            error = "";
            if (plans == null || plan == null) { error = "没有选中方案。"; return false; }
            // 按引用删 —— 方案名是用户起的，用名字删可能误删同名之外的条目。
            plans.RemoveAll(p => ReferenceEquals(p, plan));
            // Returns the save result; the plan has already left the in-memory list either way.
            return Save(plans, out error);
        }

        // ---------------------------------------------------------------- 抓 / 套用

        /// <summary>
        /// 把当前规则抓成一条方案。段距：规则录了逐段就用逐段，否则取 HwPlanner.SolveLayout 解出来的段距；
        /// 末端距：已知板长时由解出来的坐标回推，否则取规则填的值。
        /// </summary>
        public static HwPlanData Capture(BoardRoles.HwRule rule, double availLen, double lockDia, string name)
        {
            var p = new HwPlanData
            {
                Name = (name ?? "").Trim(),
                CreatedAt = DateTime.Now,
                AvailLen = availLen > 0 ? availLen : 0,
            };
            // Without a rule, the plan gets a single default slot and keeps its default fields.
            if (rule == null) { p.Slots.Add(new HwPlanSlotData()); return p; }
            p.HoleKind = string.IsNullOrEmpty(rule.HoleKind) ? "Minifix" : rule.HoleKind;
            // A negative EndMmStart means unset, so the shared EndMm is used instead, floored at
            // 0.
            p.StartMm = rule.EndMmStart >= 0 ? rule.EndMmStart : Math.Max(0, rule.EndMm);
            p.CenterMode = rule.CenterMode;
            p.GapN = Math.Max(1, rule.GapN);
            // Copied so that later edits to the rule do not change the plan.
            p.Params = rule.Params == null ? null : new Dictionary<string, double>(rule.Params);

            // A lock diameter of zero or less falls back to 15.
            double lockD = lockDia > 0 ? lockDia : 15;
            var lay = HwPlanner.SolveLayout(rule, p.AvailLen, lockD);
            // 段距：录了逐段就存逐段（手工模式原样）；否则按 SolveLayout 解出来的段距。
            var segs = new List<double>();
            if (rule.SegGaps != null && rule.SegGaps.Count > 0) segs.AddRange(rule.SegGaps);
            else segs.AddRange(lay.Segs);
            // 末端：已知板长 ⇒ 由解出来的坐标回推；否则取规则填的值。
            double endGap;
            // Example: with AvailLen 500 and the last solved point at 422, the end gap is 78.
            if (p.AvailLen > 0 && lay.Points.Count > 0)
                endGap = Math.Max(0, p.AvailLen - lay.Points[lay.Points.Count - 1]);
            else
                endGap = rule.EndMmEnd >= 0 ? rule.EndMmEnd : Math.Max(0, rule.EndMm);

            // There is one more slot than segments: segments 193 and 193 with end gap 78 give
            // slots holding 193, 193 and 78.
            int n = segs.Count + 1;
            p.Slots.Clear();
            for (int i = 0; i < n; i++)
                p.Slots.Add(new HwPlanSlotData
                {
                    Kind = p.HoleKind,
                    // 末格存「距板尾」的末端距。
                    GapAfterMm = i < segs.Count ? segs[i] : endGap,
                });
            return p;
        }

        /// <summary>从方案取「段距」列表（第 i 格 GapAfterMm 是第 i 孔到第 i+1 孔的距离）。</summary>
        public static List<double> SegmentsOf(HwPlanData plan)
        {
            var segs = new List<double>();
            if (plan == null || plan.Slots == null) return segs;
            // Every slot except the last; a plan with a single slot gives an empty list.
            for (int i = 0; i + 1 < plan.Slots.Count; i++)
                segs.Add(plan.Slots[i].GapAfterMm);
            return segs;
        }

        /// <summary>末格「距板尾」 ＝ 方案记录的末端距；没有格子时返回 -1。</summary>
        public static double EndGapOf(HwPlanData plan)
        {
            if (plan == null || plan.Slots == null || plan.Slots.Count == 0) return -1;
            // With a single slot this is that slot's gap, since the plan then has no segments.
            return plan.Slots[plan.Slots.Count - 1].GapAfterMm;
        }

        /// <summary>
        /// 把方案套到规则上。这里只管赋值；需要提醒操作者的情况写进 notes。
        /// </summary>
        public static void Apply(HwPlanData plan, BoardRoles.HwRule rule, double availLen, out List<string> notes)
        {
            notes = new List<string>();
            if (plan == null || rule == null) return;
            rule.HoleKind = string.IsNullOrEmpty(plan.HoleKind) ? "Minifix" : plan.HoleKind;
            rule.EndMmStart = plan.StartMm;
            rule.CenterMode = plan.CenterMode;
            rule.GapN = Math.Max(1, plan.GapN);
            if (plan.Params != null) rule.Params = new Dictionary<string, double>(plan.Params);

            var segs = SegmentsOf(plan);
            if (segs.Count > 0)
            {
                // SegmentsOf builds a new list, so the rule does not share it with the plan.
                rule.SegGaps = segs;
                // The hole count is one more than the segment count.
                rule.CountN = segs.Count + 1;
            }
            else
            {
                rule.SegGaps = null;
                rule.CountN = 1;
            }
            double endGap = EndGapOf(plan);
            // -1 marks no end distance. That happens in center mode, or when the plan stores zero
            // or less.
            rule.EndMmEnd = !plan.CenterMode && endGap > 0 ? endGap : -1;

            // 没记末端距 ⇒ 提示
            if (segs.Count > 0 && endGap <= 0 && !plan.CenterMode)
                notes.Add("! 这套方案没记末端距 ⇒ 末端距按首距 " + F1(plan.StartMm) + "mm 算，可手动改。");
            // 方案含多种件型 ⇒ 说清
            var kinds = (plan.Slots ?? new List<HwPlanSlotData>()).Where(s => s != null)
                .Select(s => s.Kind).Where(s => !string.IsNullOrEmpty(s))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Kinds are compared case-insensitively, and empty kinds are ignored.
            if (kinds.Count > 1)
                notes.Add("! 这套方案含 " + kinds.Count.ToString(CultureInfo.InvariantCulture) + " 种件型（" + string.Join(" / ", kinds.ToArray()) + "），本期一律按 " + rule.HoleKind + " 落孔（多件型是第 2 期的事）。");
            // Lengths within 0.5 mm of each other count as the same.
            if (plan.AvailLen > 0 && availLen > 0 && Math.Abs(plan.AvailLen - availLen) > 0.5)
                notes.Add("! 方案是按 " + F1(plan.AvailLen) + "mm 板长存的，这块板 " + F1(availLen) + "mm ⇒ 段距原样套用，放不下会等比压缩（不改你填的数值）。");
        }

        private static string F1(double v)
        {
            // Shows at most one decimal and no trailing zero: 193 gives "193" and 12.34 gives
            // "12.3".
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>下拉里的一行说明：「6 件｜首距 36｜逐段 193 · 193 · 193｜末端 144｜存时板长 2100mm」。</summary>
        public static string Describe(HwPlanData plan)
        {
            if (plan == null) return "";
            var sb = new System.Text.StringBuilder();
            // The count shown is the slot count, which is also the hole count.
            int hole = plan.Slots == null ? 0 : plan.Slots.Count;
            sb.Append(hole.ToString(CultureInfo.InvariantCulture)).Append(" 件");
            sb.Append("｜首距 ").Append(F1(plan.StartMm));
            var segs = SegmentsOf(plan);
            if (segs.Count > 0)
            {
                sb.Append("｜逐段 ");
                for (int i = 0; i < segs.Count; i++) { if (i > 0) sb.Append(" · "); sb.Append(F1(segs[i])); }
            }
            // In center mode no end gap is shown; an end gap of zero or less is also left out.
            if (!plan.CenterMode)
            {
                double g = EndGapOf(plan);
                if (g > 0) sb.Append("｜末端 ").Append(F1(g));
            }
            else sb.Append("｜首末等距居中");
            if (plan.AvailLen > 0) sb.Append("｜存时板长 ").Append(F1(plan.AvailLen)).Append("mm");
            return sb.ToString();
        }
    }
}
