/*
 * Keeps the hardware part chosen for each of eight roles in one settings string, with one
 * '|'-separated segment per role in PickRoles order. ReadMap, SavedFor and SelectedButNotReady
 * parse that string. Read turns ReadMap's result into a HwPartLibrary.Pick, Describe and
 * NameOfSaved turn it into display text, and SaveMap rewrites the whole string. Only a segment's
 * position decides its role, so PickRoles must keep its order and count once values have been
 * saved. Every public method catches its own exceptions and falls back to an empty result.
 */
using System;
using System.Collections.Generic;

namespace Peltaren.Services
{
    /// <summary>
    /// 「配件合集」里各职位选用的配件（职位 ⇒ 库里编码），存成一条设置串 PluginSettings.HwPickText。
    ///
    /// 格式：八段用 | 分隔，对应八个职位，空段 = 没选 ⇒ 杆 | 锁扣 | 木塞 | 自攻丝 | 过山丝 | 门铰 | 层板托 | 木销。
    ///
    /// 读写失败一律不崩溃 ⇒ 读不到就当空串（什么都没选）。
    /// </summary>
    public static class HwPickStore
    {
        /// <summary>
        /// Slot order of the settings string: entry i here is segment i. The last five entries
        /// reuse the constants below; being consts, they already have their values when this array
        /// is built.
        /// </summary>
        public static readonly string[] PickRoles = {
            "杆", "锁扣", "木塞",
            KeySelfTap, KeyOverMnt, KeyHinge, KeyShelf, KeyDow,
        };

        public const string KeySelfTap = "自攻丝";
        public const string KeyOverMnt = "过山丝";
        public const string KeyHinge = "门铰";
        public const string KeyShelf = "层板托";
        public const string KeyDow = "木销";

        public const char Sep = '|';

        /// <summary>把设置串按分隔符拆成各段。</summary>
        private static string[] Split()
        {
            // Uses a literal '|' that matches Sep. A null setting yields one empty segment, so
            // every lookup then sees nothing chosen.
            return (PluginSettings.HwPickText ?? "").Split('|');
        }

        /// <summary>某职位上次保存的编码；没有 ⇒ 空串。</summary>
        public static string SavedFor(string role)
        {
            if (string.IsNullOrEmpty(role)) return "";
            try
            {
                int slot = SlotOf(role);
                if (slot < 0) return "";
                var parts = Split();
                // Returns the segment as stored, without trimming. A string with fewer segments
                // than the slot number gives an empty string.
                return slot < parts.Length ? parts[slot] ?? "" : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>前一次保存的选择。解析失败⇒空映射。</summary>
        public static Dictionary<string, string> ReadMap()
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                var parts = Split();
                // Stops at the shorter of roles and segments, so a short or over-long string
                // neither throws nor adds unknown roles. Segments that trim to empty are left out
                // of the map.
                for (int i = 0; i < PickRoles.Length && i < parts.Length; i++)
                {
                    string k = (parts[i] ?? "").Trim();
                    if (k.Length > 0) map[PickRoles[i]] = k;
                }
            }
            catch { }
            return map;
        }

        /// <summary>保存一次选择。只改这八个位 ⇒ 其他设置不动。</summary>
        public static void SaveMap(IDictionary<string, string> map)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                // Writes all eight segments every time, so a role absent from map is cleared. For
                // example, a map holding only the first role with "A12" gives "A12" followed by
                // seven separators.
                for (int i = 0; i < PickRoles.Length; i++)
                {
                    if (i > 0) sb.Append(Sep);
                    string v = null;
                    if (map != null) map.TryGetValue(PickRoles[i], out v);
                    v = string.IsNullOrEmpty(v) ? "" : v.Trim();
                    if (v.IndexOf(Sep) >= 0) v = "";             // 含分隔符的编码丢弃，免得撑出多段
                    sb.Append(v);
                }
                PluginSettings.HwPickText = sb.ToString();
            }
            catch
            {
                // 写设置失败 ⇒ 不崩溃。
            }
        }

        /// <summary>把上一次保存的选择读成 HwPartLibrary.Pick。</summary>
        public static HwPartLibrary.Pick Read()
        {
            var pick = new HwPartLibrary.Pick();
            try
            {
                foreach (var kv in ReadMap()) pick.Set(kv.Key, kv.Value);
            }
            catch { }
            return pick;
        }

        /// <summary>一行说明：「职位=展示名」，还不能生成的职位另加提示；都没选 ⇒「（都是圆柱示意）」。</summary>
        public static string Describe(Func<string, bool> roleReady)
        {
            var parts = new List<string>();
            try
            {
                var map = ReadMap();
                foreach (var role in PickRoles)
                {
                    string key;
                    if (!map.TryGetValue(role, out key)) continue;
                    // A null roleReady treats every role as ready.
                    bool ok = roleReady == null || roleReady(role);
                    parts.Add(role + "=" + NameOfSaved(key) + (ok ? "" : "（还不能生成）"));
                }
            }
            catch { }
            // Pieces keep PickRoles order and are joined with " · ".
            return parts.Count == 0 ? "（都是圆柱示意）" : string.Join(" · ", parts.ToArray());
        }

        /// <summary>编码 ⇒ 展示名（库里有标签用标签，否则编码），去掉 .dwg 扩展名。</summary>
        public static string NameOfSaved(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            string shown = key;
            try
            {
                var p = HwPartLibrary.ByCode(key);
                if (p != null && !string.IsNullOrEmpty(p.Label)) shown = p.Label;
            }
            catch { }
            return StripDwgExt(shown);
        }

        /// <summary>去掉 DWG 扩展名。</summary>
        private static string StripDwgExt(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            try
            {
                // The length check leaves a bare ".dwg" unchanged. The match ignores case, so
                // "A12.DWG" becomes "A12".
                if (s.Length > ".dwg".Length && s.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
                    return s.Substring(0, s.Length - ".dwg".Length);
            }
            catch { }
            return s;
        }

        /// <summary>选了却还不能生成的职位。</summary>
        public static List<string> SelectedButNotReady()
        {
            var list = new List<string>();
            try
            {
                foreach (var role in PickRoles)
                    if (!string.IsNullOrEmpty(SavedFor(role)) && !HwPartLibrary.RoleReady(role))
                        list.Add(role);
            }
            catch { }
            return list;
        }

        private static int SlotOf(string role)
        {
            // Exact ordinal match. An unknown role gives -1, which SavedFor turns into an empty
            // string.
            for (int i = 0; i < PickRoles.Length; i++)
                if (string.Equals(PickRoles[i], role, StringComparison.Ordinal)) return i;
            return -1;
        }
    }
}
