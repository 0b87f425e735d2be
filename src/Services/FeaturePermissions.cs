/*
 * Keeps a set of allowed feature keys for each tier, fetched from the server, and answers whether
 * the current licence level may use a given key. Attach must supply the HTTP client before Tick or
 * RefreshAsync do anything. Tick starts at most one background refresh, and only once five minutes
 * have passed since the last success. A successful refresh swaps in a whole new dictionary and
 * raises Changed. IsAllowed reads whichever dictionary is current.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Peltaren.Services
{
    public static class FeaturePermissions
    {
        private static PeltarenHttpClient _http;
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Updated only on a successful refresh, so after a failure Tick tries again on its next
        /// call rather than waiting five minutes. MinValue makes the first Tick refresh at once.
        /// </summary>
        private static DateTime _lastOkUtc = DateTime.MinValue;
        /// <summary>
        /// Maps each tier key to its trimmed feature keys, and stays null until the first
        /// successful refresh. It is replaced as a whole and never modified, so readers on other
        /// threads see either the old map or the new one.
        /// </summary>
        private static volatile Dictionary<string, HashSet<string>> _tiers = null;
        private static int _refreshing;

        public const string NotActivatedText =
            "尚未激活，请登录示例科技官网注册的账号密码。";
        public const string NotActivatedTitle = "尚未激活";
        public const string NotActivatedLoginBtn = "登录";
        public const string NotActivatedHint2 = "登录后立即生效，无需重启 CAD。";

        public const string DeniedText =
            "当前授权档位不含此功能，如需开通请联系管理员升级授权";

        public static event Action Changed;

        public static void Attach(PeltarenHttpClient http)
        {
            if (http != null) { _http = http; }
        }

        public static string LastError { get; private set; }

        /// <summary>
        /// Maps licence levels to tier keys: 1500 gives "999", 3 gives "1" and 0 gives "0". Any
        /// negative level gives null, which IsAllowed treats as unrestricted.
        /// </summary>
        private static string TierKeyFor(int level)
        {
            if (level >= 999) { return "999"; }
            if (level >= 1) { return "1"; }
            if (level == 0) { return "0"; }
            return null;
        }

        public static bool IsActivatedNow
        {
            get
            {
                try
                {
                    LicenseService lic = LicenseService.Current;
                    return lic != null && lic.IsActivated;
                }
                catch { return true; }
            }
        }

        /// <summary>
        /// Denies only when the licence is not activated, or when a known tier's list lacks the
        /// trimmed key. An empty key, no list yet, a null tier key, or a tier missing from the list
        /// all allow. Example: level 5 maps to "1", so the key must appear in tier "1"'s set,
        /// compared case-sensitively.
        /// </summary>
        public static bool IsAllowed(string key)
        {
            if (!IsActivatedNow) { return false; }
            string k = (key ?? "").Trim();
            if (k.Length == 0) { return true; }

            Dictionary<string, HashSet<string>> t = _tiers;
            if (t == null) { return true; }

            string tk = TierKeyFor(LicenseService.CurrentPermissionLevel);
            if (tk == null) { return true; }

            HashSet<string> set;
            if (!t.TryGetValue(tk, out set)) { return true; }
            if (set == null) { return true; }
            return set.Contains(k);
        }

        public static bool LibraryBlocked
        {
            get { return !IsAllowed("LORVITOR_LIBRARY"); }
        }

        public static void Tick()
        {
            PeltarenHttpClient http = _http;
            if (http == null) { return; }
            if (DateTime.UtcNow - _lastOkUtc < RefreshInterval) { return; }
            // Only the caller that flips the flag from 0 to 1 starts a refresh. The finally block
            // resets the flag even if RefreshAsync throws.
            if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0) { return; }

            Task.Run(async () =>
            {
                try { await RefreshAsync(); }
                catch (Exception ex) { LastError = ex.Message; }
                finally { Interlocked.Exchange(ref _refreshing, 0); }
            });
        }

        /// <summary>
        /// Can also be awaited directly, and that path does not take the _refreshing flag. On an
        /// empty list or any error it records LastError, returns false and keeps the previous
        /// tiers.
        /// </summary>
        public static async Task<bool> RefreshAsync()
        {
            PeltarenHttpClient http = _http;
            if (http == null) { return false; }
            try
            {
                PermsDto dto = await http.GetAsync<PermsDto>("/plugin/feature-perms", false);
                if (dto == null || dto.Tiers == null || dto.Tiers.Count == 0)
                {
                    LastError = "清单为空";
                    return false;
                }

                Dictionary<string, HashSet<string>> built =
                    new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, List<string>> kv in dto.Tiers)
                {
                    if (kv.Key == null || kv.Value == null) { continue; }
                    HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
                    foreach (string k in kv.Value)
                    {
                        string tkk = (k ?? "").Trim();
                        if (tkk.Length > 0) { set.Add(tkk); }
                    }
                    // Keys are trimmed, so " 1 " and "1" land on the same entry and the later one
                    // wins.
                    built[kv.Key.Trim()] = set;
                }

                if (built.Count == 0)
                {
                    LastError = "清单无可识别档位";
                    return false;
                }

                _tiers = built;
                _lastOkUtc = DateTime.UtcNow;
                LastError = null;
                Action cb = Changed;
                // Changed runs on the caller's thread, which is a thread-pool thread when the
                // refresh comes from Tick. Handler exceptions are swallowed, so the refresh still
                // returns true.
                if (cb != null) { try { cb(); } catch { } }
                return true;
            }
            catch (Exception ex) { LastError = ex.Message; return false; }
        }

        public static void ResetForTest()
        {
            _tiers = null;
            _lastOkUtc = DateTime.MinValue;
            LastError = null;
        }

        private class PermsDto
        {
            [JsonProperty("tiers")] public Dictionary<string, List<string>> Tiers { get; set; }
            [JsonProperty("tier_order")] public List<string> TierOrder { get; set; }
            [JsonProperty("updated_at")] public string UpdatedAt { get; set; }
        }
    }
}
