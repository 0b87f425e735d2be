/*
 * Gates plugin commands on licence state. Allow reads the expiry, device-kick and activation
 * flags. It returns true when all of them are clear, or when reading them throws. Otherwise it
 * writes one message to the active document's command line and returns false.
 */
using Autodesk.AutoCAD.ApplicationServices;

namespace Peltaren.Services
{
    /// <summary>
    /// 授权过期、设备被下线或尚未激活时返回 false 并在命令行提示；读取状态出错时放行。
    /// </summary>
    internal static class ExpiryGuard
    {
        internal static bool Allow()
        {
            bool expired = false;
            bool kicked = false;
            bool notActivated = false;
            try
            {
                expired = LicenseService.IsExpiredNow;
                kicked = LicenseService.IsKickedNow;
                notActivated = !FeaturePermissions.IsActivatedNow;
            }
            catch
            {
                return true;
            }
            if (!expired && !kicked && !notActivated) { return true; }

            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // The not-activated text is used only when it is the sole problem. A kicked device
                // takes priority over expiry, so a licence that is both expired and kicked shows
                // the kicked text.
                string msg = notActivated && !expired && !kicked
                    ? Peltaren.Services.FeaturePermissions.NotActivatedText
                    : kicked
                        ? "这台设备已被下线，插件暂时不能用。重新登录或重新输入授权码即可恢复。"
                        : "授权已过期，续期后自动恢复。请联系管理员续期";
                if (doc != null) { doc.Editor.WriteMessage("\n" + msg + "\n"); }
            }
            catch { }
            return false;
        }
    }
}
