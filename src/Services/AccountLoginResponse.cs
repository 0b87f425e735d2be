/*
 * Holds the data shapes of the account login flow. AccountLoginResponse and AccountUserInfo carry
 * what the login endpoint returns. AccountLoginResult carries the outcome handed back to callers,
 * with Kind holding one of a fixed set of string codes.
 */
using System.Net.Http;

namespace Peltaren.Services
{
    /// <summary>
    /// 账号登录成功后服务器返回的结果 —— 一张账号令牌（<c>token</c>）+ 过期时间 + 用户信息。
    /// </summary>
    public class AccountLoginResponse
    {
        public bool Ok { get; set; }

        /// <summary>账号令牌。</summary>
        public string Token { get; set; }

        /// <summary>本次令牌的过期时间字符串。</summary>
        public string ExpiresAt { get; set; }

        public int TokenDays { get; set; }

        public AccountUserInfo User { get; set; }

        /// <summary>展示用的显示名（取自 User.Name）。</summary>
        public string DisplayName
        {
            // Returns null rather than throwing when the server sent no user object, so callers
            // must handle a null display name.
            get { return User == null ? null : User.Name; }
        }
    }

    public class AccountUserInfo
    {
        public int Id { get; set; }
        public string Username { get; set; }
        /// <summary>显示名。</summary>
        public string Name { get; set; }
    }

    /// <summary>
    /// <see cref="LicenseService.LoginWithAccountAsync"/> 的返回结果，<see cref="Kind"/> 的取值：
    ///   ok         → 登录成功、本机已授权
    ///   bad-login  → 账号或密码不对，或登录已失效
    ///   rate       → 登录太频繁被限流
    ///   no-license → 该账号下没有授权，可去购买页
    ///   not-usable → 授权已停用或需续期，可去购买页
    ///   bound      → 设备数已达上限，需先解绑一台
    ///   displaced  → 被别的设备顶下
    ///   network    → 连不上服务器
    ///   server     → 其它错误
    /// </summary>
    public class AccountLoginResult
    {
        public const string OkKind = "ok";
        public const string BadLogin = "bad-login";
        public const string RateLimited = "rate";
        public const string NoLicense = "no-license";
        public const string NotUsable = "not-usable";
        public const string BoundLimit = "bound";
        public const string Displaced = "displaced";
        public const string Network = "network";
        public const string ServerBusy = "server";

        /// <summary>
        /// Should hold one of the constants above; any other value, including null, makes Ok false.
        /// </summary>
        public string Kind { get; set; }
        public string Error { get; set; }

        public string Username { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Defaults to -1 so a result built without a count, such as one from Fail in
        /// LicenseService, can be told apart from a real count of zero.
        /// </summary>
        public int LicenseCount { get; set; } = -1;
        public bool CanOpenWebsite { get; set; }
        public bool LoggedIn { get; set; }

        public bool Ok { get { return Kind == OkKind; } }
    }
}
