/*
 * Keeps this machine's license state: it activates by license code or by account token, saves the
 * result as JSON under the user's local application data folder, and re-checks it with the server
 * on a 30-second heartbeat. Every license change goes through SetLicense, which also updates the
 * shared static admin, code and permission fields and the HTTP client's credential and
 * fingerprint. Server verdicts from VerifyWithOutcomeAsync set volatile expired, displaced and
 * kicked flags, and real changes raise LicenseInfoChanged and the static ExpiryBlockedChanged and
 * KickedChanged events. The most recently constructed instance is reachable through static members
 * such as Current, IsKickedNow and IsExpiredNow.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;

namespace Peltaren.Services
{
    public class LicenseService
    {
        private readonly PeltarenHttpClient _http;
        private readonly string _configPath;
        private System.Timers.Timer _heartbeatTimer;
        /// <summary>
        /// Keeps StartMonitoring from creating a second timer; StopMonitoring clears it.
        /// </summary>
        private bool _monitoring;

        /// <summary>
        /// 当前账号是否是管理员账号（权限等级 ≥ 999）。
        /// </summary>
        private static bool _currentIsAdmin;

        /// <summary>
        /// Static copies written only by SetLicense, so static readers see the values of whichever
        /// instance last set a license.
        /// </summary>
        private static string _currentCode;

        private static int _currentPermissionLevel;

        /// <summary>
        /// 还有几天到期就算临期？10 天。
        /// </summary>
        public const int ExpiringThresholdDays = 10;

        /// <summary>
        /// 最近一次服务器校验判定「已过期 → 拦截」，由 VerifyWithOutcomeAsync 置位。
        /// </summary>
        private volatile bool _serverExpired;

        /// <summary>服务器说这台设备被别的设备顶下时给的那句提示。</summary>
        private volatile string _displacedNotice;

        /// <summary>
        /// 服务器最近一次校验说这台设备已被下线。
        /// </summary>
        private volatile bool _serverKicked;

        /// <summary>下线时服务器给的那句提示。</summary>
        private volatile string _kickedNotice;

        /// <summary>服务器没给提示时，下线对外显示的话。</summary>
        public const string KickedDeniedText = "这台设备已被下线，插件暂时不能用。重新登录或重新输入授权码即可恢复。";

        /// <summary>到期时插件端对外说的话。</summary>
        public const string ExpiredDeniedText = "授权已过期，续期后自动恢复。请联系阿君续期";

        /// <summary>
        /// Account token and username held between a successful account login and a successful
        /// device activation. They are cleared when activation succeeds, when the server says the
        /// login is no longer valid, or on logout. Meanwhile CurrentAccountToken and
        /// CurrentAccountDisplayName fall back to them.
        /// </summary>
        private string _pendingAccountToken;
        private string _pendingAccountUsername;
        /// <summary>
        /// Used as an interlocked flag of 0 or 1 so only one TrySelfHealAsync runs at a time.
        /// </summary>
        private int _selfHealing;

        public const int HeartbeatIntervalMs = 30000;

        /// <summary>
        /// Raised only by HeartbeatCheck after a Revoked outcome, once the local license has
        /// already been cleared.
        /// </summary>
        public event Action LicenseInvalidated;

        /// <summary>
        /// Changed only through SetLicense; null means not activated.
        /// </summary>
        public Models.LicenseInfo CurrentLicense { get; private set; }
        public bool IsActivated => CurrentLicense != null;

        /// <summary>
        /// Both read the trial fields last copied from the server; TrialDaysRemaining is 0 when
        /// there is no license or no trial count.
        /// </summary>
        public bool IsTrialExpired => CurrentLicense?.TrialExpired == true;
        public int TrialDaysRemaining => CurrentLicense?.TrialDaysLeft ?? 0;

        public static bool CurrentIsAdmin => _currentIsAdmin;
        public static string CurrentCode => _currentCode;
        public static int CurrentPermissionLevel => _currentPermissionLevel;

        /// <summary>
        /// The single point where the license changes. It refreshes the static mirrors; admin means
        /// a permission level of at least 999, so 999 or 1000 count but 998 does not. For a
        /// non-null license it sets the HTTP client's credential to the license code, pins the
        /// machine identity to the stored fingerprint and reads it back. Clearing only unpins the
        /// identity, leaving the HTTP client's values as they were.
        /// </summary>
        private void SetLicense(Models.LicenseInfo lic)
        {
            CurrentLicense = lic;
            _currentIsAdmin = lic != null && lic.PermissionLevel >= 999;
            _currentCode = lic?.Code;
            _currentPermissionLevel = lic?.PermissionLevel ?? 0;
            if (lic != null)
            {
                _http.Credential = lic.Code;
                MachineIdentity.Pin(lic.MachineFingerprint);
                _http.MachineFingerprint = MachineIdentity.Current;
            }
            else
            {

                MachineIdentity.Unpin();
            }
        }

        /// <summary>
        /// Trial licenses report days from TrialDaysLeft, treating a missing or zero count as about
        /// to end. Other licenses show the expiry date when ExpiresAt parses with the current
        /// culture. They fall back to the permanent text when it is empty or cannot be parsed.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (!IsActivated)
                    return "未激活";
                if (CurrentLicense.Type == "trial")
                {
                    if (CurrentLicense.TrialExpired)
                        return "试用已到期 · 请联系阿君购买授权";
                    var days = CurrentLicense.TrialDaysLeft ?? 0;
                    if (days <= 0)
                        return "试用即将到期";
                    return days == 1 ? "试用剩余 1 天" : $"试用剩余 {days} 天";
                }

                if (!string.IsNullOrEmpty(CurrentLicense.ExpiresAt))
                {
                    try
                    {
                        var exp = DateTime.Parse(CurrentLicense.ExpiresAt);
                        return $"已激活 · 到期 {exp:yyyy-MM-dd}";
                    }
                    catch
                    {
                    }
                }
                return "已激活 · 永久授权";
            }
        }

        /// <summary>
        /// Rounds the remaining time up: 2.1 days left gives 3 and 0.5 gives 1, while 0.5 days past
        /// gives 0 and 1.5 days past gives -1. Without a parsable ExpiresAt, trial licenses fall
        /// back to the trial day count; anything else gives null, which callers treat as no expiry.
        /// </summary>
        public int? DaysLeft
        {
            get
            {
                var lic = CurrentLicense;
                if (lic == null) return null;
                var exp = ParseServerTime(lic.ExpiresAt);
                if (exp.HasValue)
                    return (int)Math.Ceiling((exp.Value - DateTime.Now).TotalDays);
                if (lic.Type == "trial" && lic.TrialDaysLeft.HasValue)
                    return lic.TrialDaysLeft.Value;
                return null;
            }
        }

        /// <summary>
        /// Already-expired licenses also count, since any value up to 10 qualifies, e.g. 10, 0 or
        /// -3; null never does.
        /// </summary>
        public bool IsExpiring
        {
            get
            {
                var d = DaysLeft;
                return d != null && d.Value <= ExpiringThresholdDays;
            }
        }


        /// <summary>
        /// The server verdict comes first: once VerifyWithOutcomeAsync has seen an expiry error,
        /// this stays true until something clears the flag, such as a valid verify, an account
        /// activation or a self-heal. Otherwise trials follow the server's trial-expired flag.
        /// Other licenses are blocked only when DaysLeft is negative, so the expiry day itself (0)
        /// still works.
        /// </summary>
        public bool IsExpiredBlocked
        {
            get
            {
                if (CurrentLicense == null)
                    return false;
                if (_serverExpired)
                    return true;
                if (CurrentLicense.Type == "trial")
                    return IsTrialExpired;
                var d = DaysLeft;
                return d != null && d.Value < 0;
            }
        }

        public bool IsDisplaced => !string.IsNullOrEmpty(_displacedNotice);

        public string DisplacedNotice => _displacedNotice ?? "";

        /// <summary>
        /// Stores null for a blank message and the trimmed text otherwise. It returns whether the
        /// stored notice changed, so callers raise events only on a real change. A non-empty notice
        /// is what makes IsDisplaced true.
        /// </summary>
        private bool SetDisplacedNotice(string msg)
        {
            var notice = string.IsNullOrWhiteSpace(msg) ? null : msg.Trim();
            if (string.Equals(_displacedNotice, notice, StringComparison.Ordinal))
                return false;
            _displacedNotice = notice;
            return true;
        }

        public bool IsKicked => _serverKicked;

        public string KickedNotice => _kickedNotice ?? "";

        /// <summary>
        /// Same change detection as SetDisplacedNotice, but a change in either the flag or the
        /// notice counts as a change.
        /// </summary>
        private bool SetKicked(bool on, string msg)
        {
            var notice = string.IsNullOrWhiteSpace(msg) ? null : msg.Trim();
            if (_serverKicked == on && string.Equals(_kickedNotice, notice, StringComparison.Ordinal))
                return false;
            _serverKicked = on;
            _kickedNotice = notice;
            return true;
        }

        /// <summary>
        /// Static views over the latest constructed instance; false when none exists yet.
        /// </summary>
        public static bool IsKickedNow
        {
            get
            {
                var svc = _current;
                return svc != null && svc.IsKicked;
            }
        }

        public static LicenseService Current => _current;

        public static bool IsExpiredNow
        {
            get
            {
                var svc = _current;
                return svc != null && svc.IsExpiredBlocked;
            }
        }

        /// <summary>
        /// Any exception while reading the days is turned into null.
        /// </summary>
        public static int? DaysLeftNow
        {
            get
            {
                try
                {
                    var svc = _current;
                    return svc != null ? svc.DaysLeft : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        public static event Action ExpiryBlockedChanged;

        /// <summary>
        /// Exceptions thrown by a handler are caught here, so they never reach the verify or
        /// heartbeat code that raised the event.
        /// </summary>
        private static void RaiseExpiryBlockedChanged()
        {
            try
            {
                ExpiryBlockedChanged?.Invoke();
            }
            catch
            {
            }
        }

        public static event Action KickedChanged;

        private static void RaiseKickedChanged()
        {
            try
            {
                KickedChanged?.Invoke();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Trials never show the badge. Expired licenses still do, because IsExpiring includes
        /// negative days.
        /// </summary>
        public bool ShowExpiryBadge => IsExpiring && CurrentLicense?.Type != "trial";

        /// <summary>
        /// DaysLeft.Value is non-null here because ShowExpiryBadge requires IsExpiring, which in
        /// turn requires a value.
        /// </summary>
        public string ExpiryBadgeText
        {
            get
            {
                if (!ShowExpiryBadge)
                    return "";
                var d = DaysLeft.Value;

                if (d < 0)
                    return "授权已过期，续期后恢复";
                if (d == 0)
                    return "授权今天到期";
                return "授权剩余 " + d + " 天";
            }
        }

        /// <summary>
        /// Tooltip form of the badge; an expired license shows the days past as a positive count,
        /// e.g. -3 becomes 3.
        /// </summary>
        public string ExpiryBadgeTip
        {
            get
            {
                if (!ShowExpiryBadge)
                    return "";
                var d = DaysLeft.Value;
                if (d < 0)
                    return "授权已过期 " + Math.Abs(d) + " 天。\n到期后插件将无法使用。如需续期请联系阿君。";
                if (d == 0)
                    return "授权今天到期。\n到期后插件将无法使用。如需续期请联系阿君。";
                return "授权剩余 " + d + " 天。\n到期后插件将无法使用。如需续期请联系阿君。";
            }
        }

        /// <summary>
        /// Treats a bare server timestamp as UTC. A string in the form yyyy-MM-dd HH:mm:ss has a
        /// dash at index 4, a space at index 10, is at least 19 characters and has no Z or plus.
        /// Such a string becomes yyyy-MM-ddTHH:mm:ssZ before parsing. Strings carrying Z or an
        /// offset keep their own zone through RoundtripKind. Any result still unspecified is taken
        /// as UTC, and the value is returned in local time. Empty, blank or unparsable input gives
        /// null.
        /// </summary>
        private static DateTime? ParseServerTime(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var trimmed = s.Trim();
            if (trimmed.Length == 0) return null;
            if (trimmed.Length >= 19 && trimmed[4] == '-' && trimmed[10] == ' '
                && trimmed.IndexOf('Z') < 0 && trimmed.IndexOf('+') < 0)
            {
                trimmed = trimmed.Replace(' ', 'T') + "Z";
            }
            DateTime dt;
            if (!DateTime.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture,
                                   System.Globalization.DateTimeStyles.RoundtripKind, out dt))
                return null;
            if (dt.Kind == DateTimeKind.Unspecified)
                dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            return dt.ToLocalTime();
        }


        public event Action LicenseInfoChanged;

        /// <summary>
        /// Registers itself as the static Current instance and loads any saved license at once, so
        /// state is ready before the first verify. The file is license.dat under a per-user local
        /// application data folder.
        /// </summary>
        public LicenseService(PeltarenHttpClient http)
        {
            _http = http;
            _current = this;
            _configPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Peltaren", "license.dat");
            LoadLocalLicense();
        }


        /// <summary>
        /// Returns an empty string instead of throwing when the machine name cannot be read.
        /// </summary>
        public static string GetDeviceName()
        {
            try
            {
                return (Environment.MachineName ?? "").Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Joins the two names as machine（user） with full-width brackets, falling back to whichever
        /// name is non-empty.
        /// </summary>
        public static string GetDefaultDeviceLabel()
        {
            try
            {
                var machine = (Environment.MachineName ?? "").Trim();
                var user = (Environment.UserName ?? "").Trim();
                if (machine.Length == 0)
                    return user;
                if (user.Length == 0)
                    return machine;
                return machine + "（" + user + "）";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Binds this machine to a license code using a freshly computed fingerprint. On success
        /// the license built from the response is installed and saved. Any exception becomes a
        /// failed response carrying the exception message, with NeedUnbind false, so callers never
        /// see it thrown.
        /// </summary>
        public async Task<Models.ActivateResponse> ActivateAsync(string code, string deviceLabel = null, string deviceName = null)
        {
            var fingerprint = MachineIdentity.Fresh;
            try
            {
                var result = await _http.PostAsync<Models.ActivateResponse>("/auth/activate", new
                {
                    code = code,
                    machineFingerprint = fingerprint,
                    deviceLabel = (deviceLabel ?? "").Trim(),
                    deviceName = (deviceName ?? "").Trim(),
                });
                if (result.Success)
                {
                    SetLicense(LicenseInfoFromActivate(code, fingerprint, result));
                    SaveLocalLicense();
                }

                return result;
            }
            catch (Exception ex)
            {
                return new Models.ActivateResponse { Error = ex.Message, NeedUnbind = false };
            }
        }


        public bool IsAccountMode => CurrentLicense?.IsAccountMode == true;

        public string CurrentAccountUsername => CurrentLicense?.AccountUsername ?? "";

        /// <summary>
        /// Prefers the saved account display name and falls back to the pending username while a
        /// login is still waiting for activation.
        /// </summary>
        public string CurrentAccountDisplayName
        {
            get
            {
                var s = CurrentLicense?.AccountDisplayName;
                if ((s ?? "").Length > 0) return s;
                return _pendingAccountUsername ?? "";
            }
        }

        /// <summary>
        /// True while a login is pending as well as once an account license is stored.
        /// </summary>
        public bool HasAccount => IsAccountMode || !string.IsNullOrEmpty(_pendingAccountToken);

        /// <summary>现在手里攥着的账号令牌。</summary>
        public string CurrentAccountToken
        {
            get
            {
                var at = CurrentLicense?.AccountToken;
                if (!string.IsNullOrEmpty(at)) return at;
                return _pendingAccountToken;
            }
        }

        private static AccountLoginResult Fail(string kind, string error)
        {
            return new AccountLoginResult { Kind = kind, Error = error };
        }

        /// <summary>
        /// 账号登录入口：账号 + 密码换一张账号令牌，再用令牌给本机授权。
        /// </summary>
        public async Task<AccountLoginResult> LoginWithAccountAsync(string username, string password, string deviceLabel = null, string deviceName = null)
        {
            // A blank username or an empty password is rejected locally without any request; the
            // password itself is not trimmed.
            username = (username ?? "").Trim();
            if (username.Length == 0 || string.IsNullOrEmpty(password))
                return Fail(AccountLoginResult.BadLogin, "请填账号和密码");
            var login = await _http.PostAccountResultAsync<AccountLoginResponse>("/account/login", new
            {
                username = username,
                password = password,
                clientName = (deviceLabel ?? "").Trim(),
                machineFingerprint = MachineIdentity.Fresh,
            });
            // Maps failures to result kinds in this order: network error, then status 429 as
            // rate-limited, 401 as bad login, and anything else as a server error.
            if (!login.Ok)
            {
                if (login.IsNetworkError) return Fail(AccountLoginResult.Network, "连不上服务器，请检查网络后重试");
                if (login.Status == 429) return Fail(AccountLoginResult.RateLimited, login.Error);
                if (login.Status == 401) return Fail(AccountLoginResult.BadLogin, login.Error);
                return Fail(AccountLoginResult.ServerBusy, login.Error);
            }
            var token = login.Data?.Token;
            if (string.IsNullOrEmpty(token))
                return Fail(AccountLoginResult.ServerBusy, "服务器没有返回登录凭证");
            // The token is kept as pending before activation. If activation then fails while the
            // login is still valid, the account stays known through HasAccount and
            // CurrentAccountToken.
            _pendingAccountToken = token;
            _pendingAccountUsername = username;
            return await ActivateByAccountTokenAsync(token, username, login.Data?.DisplayName, deviceLabel, deviceName);
        }

        /// <summary>
        /// 拿着账号令牌把本机绑到账号名下的授权上。
        /// </summary>
        public async Task<AccountLoginResult> ActivateByAccountTokenAsync(string token, string username, string displayName = null, string deviceLabel = null, string deviceName = null)
        {
            if (string.IsNullOrEmpty(token))
                return Fail(AccountLoginResult.BadLogin, "登录状态已失效，请重新登录");
            var fingerprint = MachineIdentity.Fresh;
            var act = await _http.PostAccountResultAsync<Models.ActivateResponse>("/account/activate", new
            {
                machineFingerprint = fingerprint,
                clientName = (deviceLabel ?? "").Trim(),
                deviceName = (deviceName ?? "").Trim(),
            }, token);
            // Success needs an OK reply whose body reports success and carries a credential. The
            // license built from it replaces the current one and is saved, the expired flag and
            // pending values are cleared, and the result reports a license count of 1.
            if (act.Ok && act.Data != null && act.Data.Success && !string.IsNullOrEmpty(act.Data.Credential))
            {
                var lic = LicenseInfoFromAccount(act.Data, username, displayName, token, fingerprint);
                SetLicense(lic);
                SaveLocalLicense();
                _serverExpired = false;
                _pendingAccountToken = null;
                _pendingAccountUsername = null;
                try { LicenseInfoChanged?.Invoke(); } catch { }
                return new AccountLoginResult
                {
                    Kind = AccountLoginResult.OkKind,
                    Username = username,
                    DisplayName = lic.AccountDisplayName,
                    LicenseCount = 1,
                    LoggedIn = true,
                };
            }
            // A login-required answer that is not a network failure discards the pending token, so
            // the user must log in again; LoggedIn in the result reflects this.
            var loggedOut = !act.IsNetworkError && act.NeedsLogin;
            if (loggedOut) { _pendingAccountToken = null; _pendingAccountUsername = null; }
            string kind;
            // The order matters: network, buy, renew or disabled, unbind, displaced, logged out,
            // then a generic server error. For example, a reply with both NeedBuy and NeedUnbind
            // maps to no-license.
            if (act.IsNetworkError) kind = AccountLoginResult.Network;
            else if (act.NeedBuy) kind = AccountLoginResult.NoLicense;
            else if (act.NeedRenew || act.Code == "DISABLED" || act.Code == "NOT_USABLE") kind = AccountLoginResult.NotUsable;
            else if (act.NeedUnbind) kind = AccountLoginResult.BoundLimit;
            else if (act.Displaced) kind = AccountLoginResult.Displaced;
            else if (loggedOut) kind = AccountLoginResult.BadLogin;
            else kind = AccountLoginResult.ServerBusy;
            // CanOpenWebsite is true only for the no-license and not-usable kinds. The network
            // case replaces the server error with a fixed message.
            return new AccountLoginResult
            {
                Kind = kind,
                Error = act.IsNetworkError ? "连不上服务器，请检查网络后重试" : act.Error,
                Username = username,
                DisplayName = displayName,
                LicenseCount = act.LicenseCount,
                CanOpenWebsite = kind == AccountLoginResult.NoLicense || kind == AccountLoginResult.NotUsable,
                LoggedIn = !loggedOut,
            };
        }

        /// <summary>
        /// Builds the license using the code the server reports, or an empty string when absent,
        /// then adds the account token, username and display name.
        /// </summary>
        private static Models.LicenseInfo LicenseInfoFromAccount(Models.ActivateResponse resp, string username, string displayName, string token, string fingerprint)
        {
            var lic = LicenseInfoFromActivate(resp.License.Code ?? "", fingerprint, resp);
            lic.AccountToken = token;
            lic.AccountUsername = username;
            lic.AccountName = displayName;
            return lic;
        }

        /// <summary>
        /// Asks the server to deactivate this machine and then to log out, ignoring any error from
        /// either call. The local license is cleared only if it was an account license, so a
        /// license-code activation stays in place. Pending login state and the displaced notice are
        /// cleared in every case.
        /// </summary>
        public async Task LogoutAccountAsync()
        {
            string token = CurrentAccountToken;
            var wasAccount = IsAccountMode;
            if (!string.IsNullOrEmpty(token))
            {
                try { await _http.PostAccountResultAsync<object>("/account/deactivate", new { machineFingerprint = MachineIdentity.Current }, token); } catch { }
                try { await _http.PostAccountResultAsync<object>("/account/logout", new { }, token); } catch { }
            }
            _pendingAccountToken = null;
            _pendingAccountUsername = null;

            _displacedNotice = null;
            if (wasAccount)
                Deactivate();
            try { LicenseInfoChanged?.Invoke(); } catch { }
        }



        /// <summary>
        /// Message of the last exception from a verify request; it is set only on failure and never
        /// cleared on success.
        /// </summary>
        public static string LastVerifyError { get; private set; }

        private class VerifyResponse
        {
            public bool Valid { get; set; }
            public Models.LicenseInfo License { get; set; }

            /// <summary>
            /// A possibly rotated credential; AdoptRefreshedCredential saves it when it differs
            /// from the stored one.
            /// </summary>
            public string Credential { get; set; }

            public bool CredentialRefreshed { get; set; }

            public string DisplacedMessage { get; set; }

            public bool Kicked { get; set; }
            public string KickedMessage { get; set; }

            public OnlineSnapshot Online { get; set; }
        }

        public class OnlineSnapshot
        {
            public int Max { get; set; }
            public int Count { get; set; }
            public bool Displaced { get; set; }
            public bool Denied { get; set; }
        }


        /// <summary>
        /// Copies the server's expiry, permission, trial and type fields into the existing local
        /// object only where they differ. Local-only fields such as the account token and
        /// credential are kept, and the type is taken only when the server sends one. If anything
        /// changed, the license is re-applied through SetLicense so the static mirrors follow, then
        /// saved and announced; otherwise nothing is written.
        /// </summary>
        private void ApplyServerLicense(Models.LicenseInfo srv)
        {
            var local = CurrentLicense;
            if (local == null || srv == null)
                return;
            var changed = false;
            if (!string.Equals(local.ExpiresAt, srv.ExpiresAt, StringComparison.Ordinal))
            {
                local.ExpiresAt = srv.ExpiresAt;
                changed = true;
            }
            if (local.PermissionLevel != srv.PermissionLevel)
            {
                local.PermissionLevel = srv.PermissionLevel;
                changed = true;
            }
            if (local.TrialExpired != srv.TrialExpired)
            {
                local.TrialExpired = srv.TrialExpired;
                changed = true;
            }
            if (!string.Equals(local.TrialExpiresAt, srv.TrialExpiresAt, StringComparison.Ordinal))
            {
                local.TrialExpiresAt = srv.TrialExpiresAt;
                changed = true;
            }
            if (local.TrialDaysLeft != srv.TrialDaysLeft)
            {
                local.TrialDaysLeft = srv.TrialDaysLeft;
                changed = true;
            }
            if (local.TrialVisibleAll != srv.TrialVisibleAll)
            {
                local.TrialVisibleAll = srv.TrialVisibleAll;
                changed = true;
            }
            if (local.TrialDownloadLimit != srv.TrialDownloadLimit)
            {
                local.TrialDownloadLimit = srv.TrialDownloadLimit;
                changed = true;
            }
            if (!string.IsNullOrEmpty(srv.Type) && !string.Equals(local.Type, srv.Type, StringComparison.Ordinal))
            {
                local.Type = srv.Type;
                changed = true;
            }
            if (!changed)
                return;
            SetLicense(local);
            SaveLocalLicense();
            try { LicenseInfoChanged?.Invoke(); } catch { }
        }


        /// <summary>
        /// Stores the credential from the verify reply only when it is non-empty and differs from
        /// the saved one, then persists it. Every failure is swallowed so the verify can go on.
        /// </summary>
        private void AdoptRefreshedCredential(VerifyResponse resp)
        {
            try
            {
                if (resp == null)
                    return;
                var fresh = resp.Credential;
                if (string.IsNullOrEmpty(fresh))
                    return;
                var lic = CurrentLicense;
                if (lic == null)
                    return;
                if (string.Equals(lic.Credential, fresh, StringComparison.Ordinal))
                    return;
                lic.Credential = fresh;
                SaveLocalLicense();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Static, so the ten-minute spacing between self-heal attempts is shared by all instances.
        /// The time is stamped before the request, so failed attempts also count toward the
        /// interval.
        /// </summary>
        private static DateTime _lastSelfHealUtc = DateTime.MinValue;
        private static readonly TimeSpan SelfHealMinInterval = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Tries to restore a license the server called disabled, deleted or invalid by
        /// re-activating with the saved code and the current fingerprint. It returns false when
        /// another attempt is running or the last one was under ten minutes ago. It also returns
        /// false when the reply lacks success, license data or a credential. On success the license
        /// is rebuilt and saved, and the expired flag cleared.
        /// </summary>
        private async Task<bool> TrySelfHealAsync()
        {
            var lic = CurrentLicense;
            if (lic == null || string.IsNullOrEmpty(lic.Code))
                return false;
            // Atomically swaps the flag from 0 to 1; a non-zero previous value means another heal
            // is in progress. The finally block resets it.
            if (System.Threading.Interlocked.CompareExchange(ref _selfHealing, 1, 0) != 0)
                return false;
            try
            {
                if (DateTime.UtcNow - _lastSelfHealUtc < SelfHealMinInterval)
                    return false;
                _lastSelfHealUtc = DateTime.UtcNow;
                Models.ActivateResponse resp;
                try
                {
                    resp = await _http.PostAsync<Models.ActivateResponse>("/auth/activate", new
                    {
                        code = lic.Code,
                        machineFingerprint = MachineIdentity.Current,
                        deviceLabel = "",
                        deviceName = GetDeviceName(),
                    });
                }
                catch
                {
                    return false;
                }
                if (resp == null || !resp.Success || resp.License == null
                    || string.IsNullOrEmpty(resp.Credential))
                    return false;
                SetLicense(LicenseInfoFromActivate(lic.Code, MachineIdentity.Current, resp));
                SaveLocalLicense();
                _serverExpired = false;
                try { LicenseInfoChanged?.Invoke(); } catch { }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _selfHealing, 0);
            }
        }

        /// <summary>
        /// Maps an activation response into a new license record. It dereferences resp.License, so
        /// the response must carry license data.
        /// </summary>
        private static Models.LicenseInfo LicenseInfoFromActivate(
            string code, string fingerprint, Models.ActivateResponse resp)
        {
            return new Models.LicenseInfo
            {
                Code = code,
                Type = resp.License.Type,
                Credential = resp.Credential,
                PermissionLevel = resp.License.PermissionLevel,
                TrialVisibleAll = resp.License.TrialVisibleAll,
                TrialDownloadLimit = resp.License.TrialDownloadLimit,
                TrialExpired = resp.License.TrialExpired,
                TrialExpiresAt = resp.License.TrialExpiresAt,
                TrialDaysLeft = resp.License.TrialDaysLeft,
                ExpiresAt = resp.License.ExpiresAt,
                ActivatedAt = resp.ActivatedAt,
                MachineFingerprint = fingerprint,
            };
        }

        /// <summary>
        /// Verify verdicts. HeartbeatCheck clears the license only on Revoked; Expired and Kicked
        /// leave it stored.
        /// </summary>
        public enum VerifyOutcome
        {
            Valid = 0,
            Revoked = 1,
            NetworkError = 2,
            Expired = 3,
            FingerprintChanged = 4,
            Kicked = 5,
        }

        /// <summary>
        /// Most recently constructed instance, set in the constructor and read by the static
        /// accessors.
        /// </summary>
        private static LicenseService _current;

        /// <summary>
        /// Sends the saved credential and current fingerprint to the verify endpoint. A valid reply
        /// clears the expired flag, merges the server's license fields, adopts a new credential and
        /// updates the displaced and kicked state, raising events only for actual changes. Errors
        /// arrive as exceptions and are sorted by message text: device-identity text gives
        /// FingerprintChanged, and expired text sets the blocking flag. Disabled, deleted or
        /// invalid text tries a self-heal first; anything else is NetworkError.
        /// </summary>
        public async Task<VerifyOutcome> VerifyWithOutcomeAsync()
        {
            if (CurrentLicense == null)
                return VerifyOutcome.Revoked;
            // Refreshes the HTTP client's fingerprint and credential from the current license
            // before each request.
            _http.MachineFingerprint = MachineIdentity.Current;
            _http.Credential = CurrentLicense.Code;
            try
            {
                var r = await _http.PostAsync<VerifyResponse>("/auth/verify", new
                {
                    credential = CurrentLicense.Credential,
                    machineFingerprint = MachineIdentity.Current,
                    deviceName = GetDeviceName()
                });
                bool v = false;
                if (r != null && r.Valid)
                {
                    bool wasExpired = _serverExpired;
                    _serverExpired = false;
                    ApplyServerLicense(r.License);
                    AdoptRefreshedCredential(r);
                    var displacedChanged = SetDisplacedNotice(r.DisplacedMessage);
                    if (wasExpired)
                    {
                        try { LicenseInfoChanged?.Invoke(); } catch { }
                        RaiseExpiryBlockedChanged();
                    }
                    if (displacedChanged)
                    {
                        try { LicenseInfoChanged?.Invoke(); } catch { }
                    }
                    v = r.Kicked;
                    // A kicked reply with no message stores KickedDeniedText; a reply that is not
                    // kicked stores no notice.
                    if (SetKicked(v, v ? (string.IsNullOrWhiteSpace(r.KickedMessage) ? KickedDeniedText : r.KickedMessage) : null))
                    {
                        try { LicenseInfoChanged?.Invoke(); } catch { }
                        RaiseKickedChanged();
                    }
                }
                return v ? VerifyOutcome.Kicked : VerifyOutcome.Valid;
            }
            catch (Exception ex)
            {
                var msg = ex.Message ?? "";
                LastVerifyError = msg;
                // The checks run in order, so a message mentioning the device identity counts as a
                // fingerprint change even if it also contains a later keyword.
                if (msg.Contains("设备标识"))
                    return VerifyOutcome.FingerprintChanged;
                // 「已过期」是凭据还合法、只是到期日过了 —— 要拦住，但不当成 Revoked 去清掉本地授权。
                if (msg.Contains("已过期"))
                {
                    if (!_serverExpired)
                    {
                        _serverExpired = true;
                        try { LicenseInfoChanged?.Invoke(); } catch { }
                        RaiseExpiryBlockedChanged();
                    }
                    return VerifyOutcome.Expired;
                }
                if (msg.Contains("已停用") || msg.Contains("已删除") || msg.Contains("无效"))
                {
                    // A successful self-heal turns the revoke into Valid. A heal skipped by the
                    // ten-minute limit still reports Revoked, which makes the heartbeat clear the
                    // license.
                    if (await TrySelfHealAsync())
                        return VerifyOutcome.Valid;
                    return VerifyOutcome.Revoked;
                }
                return VerifyOutcome.NetworkError;
            }
        }

        /// <summary>
        /// Only Valid counts; Kicked, Expired, FingerprintChanged, Revoked and network errors all
        /// give false.
        /// </summary>
        public async Task<bool> VerifyAsync()
            => (await VerifyWithOutcomeAsync()) == VerifyOutcome.Valid;

        /// <summary>
        /// Runs one check at once on the thread pool, then every 30 seconds on a timer. Calling it
        /// again while monitoring does nothing.
        /// </summary>
        public void StartMonitoring()
        {
            if (_monitoring)
                return;
            _monitoring = true;
            Task.Run(async () => await HeartbeatCheck());
            _heartbeatTimer = new System.Timers.Timer(30000);
            _heartbeatTimer.Elapsed += async (s, e) => await HeartbeatCheck();
            _heartbeatTimer.AutoReset = true;
            _heartbeatTimer.Start();
        }

        /// <summary>
        /// Clears the flag so a later StartMonitoring can run again, and disposes the timer if one
        /// exists.
        /// </summary>
        public void StopMonitoring()
        {
            _monitoring = false;
            if (_heartbeatTimer != null)
            {
                _heartbeatTimer.Stop();
                _heartbeatTimer.Dispose();
                _heartbeatTimer = null;
            }
        }

        /// <summary>
        /// Reads the blocked state before verifying so a change can be detected afterwards. Revoked
        /// clears the license and raises LicenseInvalidated, while a fingerprint change or a kick
        /// only notifies listeners and stops there. Otherwise a change in blocked state raises both
        /// change events, and FeaturePermissions.Tick is then called with errors ignored.
        /// </summary>
        private async Task HeartbeatCheck()
        {
            if (CurrentLicense == null)
                return;
            var wasBlocked = false;
            try
            {
                wasBlocked = IsExpiredBlocked;
            }
            catch
            {
            }
            var outcome = await VerifyWithOutcomeAsync();
            if (outcome == VerifyOutcome.Revoked)
            {
                Deactivate();
                LicenseInvalidated?.Invoke();
                return;
            }
            if (outcome == VerifyOutcome.FingerprintChanged)
            {
                try { LicenseInfoChanged?.Invoke(); } catch { }
                return;
            }
            if (outcome == VerifyOutcome.Kicked)
            {
                try { LicenseInfoChanged?.Invoke(); } catch { }
                return;
            }
            try
            {
                if (wasBlocked != IsExpiredBlocked)
                {
                    try { LicenseInfoChanged?.Invoke(); } catch { }
                    RaiseExpiryBlockedChanged();
                }
            }
            catch
            {
            }
            try
            {
                FeaturePermissions.Tick();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Separate from IsExpiredBlocked: it parses ExpiresAt with the current culture and
        /// compares it with local now. It returns false when there is no expiry or the value fails
        /// to parse.
        /// </summary>
        public bool IsExpired()
        {
            if (CurrentLicense?.ExpiresAt == null) return false;
            try
            {
                var expires = DateTime.Parse(CurrentLicense.ExpiresAt);
                return expires < DateTime.Now;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the in-memory license and deletes the saved file; unlike load and save, a file
        /// error here is not caught.
        /// </summary>
        public void Deactivate()
        {
            SetLicense(null);

            if (File.Exists(_configPath))
                File.Delete(_configPath);
        }

        /// <summary>
        /// A missing, unreadable or unparsable file leaves the service unactivated, with every
        /// error swallowed.
        /// </summary>
        private void LoadLocalLicense()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    var json = File.ReadAllText(_configPath);
                    var info = SimpleJson.Deserialize<Models.LicenseInfo>(json);
                    if (info != null)
                        SetLicense(info);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the current license as JSON, creating the folder first. Write errors are
        /// swallowed, so a failed save leaves only the in-memory state.
        /// </summary>
        public void SaveLocalLicense()
        {
            try
            {
                var dir = Path.GetDirectoryName(_configPath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var json = SimpleJson.Serialize(CurrentLicense);
                File.WriteAllText(_configPath, json);
            }
            catch
            {
            }
        }

    }

}
