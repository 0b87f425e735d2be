namespace Peltaren.Models;

/// <summary>
/// 本机授权：服务器 /auth/activate、/auth/verify 返回的 license 对象，也原样存进 license.dat。
/// </summary>
public class LicenseInfo
{
    public string Code { get; set; }
    /// <summary>"trial" 为试用，其它为正式授权。</summary>
    public string Type { get; set; }
    public string Credential { get; set; }
    public string ExpiresAt { get; set; }
    public string ActivatedAt { get; set; }
    /// <summary>激活时绑定的机器指纹（之后请求一直用它）。</summary>
    public string MachineFingerprint { get; set; }
    /// <summary>≥ 999 为管理员。</summary>
    public int PermissionLevel { get; set; }

    public bool TrialVisibleAll { get; set; }
    public int TrialDownloadLimit { get; set; }
    public bool TrialExpired { get; set; }
    public string TrialExpiresAt { get; set; }
    public int? TrialDaysLeft { get; set; }

    // 账号模式（账号登录后给本机授权）
    public string AccountToken { get; set; }
    public string AccountUsername { get; set; }
    public string AccountName { get; set; }
    public bool IsAccountMode => !string.IsNullOrEmpty(AccountToken);
    /// <summary>显示名，没有就用账号。</summary>
    public string AccountDisplayName => string.IsNullOrEmpty(AccountName) ? AccountUsername : AccountName;
}
