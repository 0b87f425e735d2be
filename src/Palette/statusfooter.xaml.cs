/*
 * Drives the palette's bottom status row. Refresh reads LicenseService.Current and
 * PluginUpdateService to set the status text and its colour, an update badge, an expiry badge and
 * a three-state role badge, then resyncs the animation toggle. The About, License and update-badge
 * clicks are only relayed as events for the hosting window to act on. The animation button flips a
 * saved preference and sets PackAnim.CancelRequested. Service calls are wrapped in try/catch, so a
 * failing service leaves the footer partly updated instead of throwing.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Peltaren.Services;
using Peltaren.Palette;

namespace Peltaren.Palette
{
    /// <summary>
    /// 灰黑色 CAD 调色板风格的底部状态行。
    /// 显示授权、版本更新、用户等级与「关于 / 授权 / 动效」操作。
    /// </summary>
    public partial class StatusFooter : System.Windows.Controls.UserControl
    {
        public event EventHandler AboutClicked;
        public event EventHandler LicenseClicked;
        public event EventHandler UpdateClicked;

        public StatusFooter()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each block first checks that its named XAML elements exist, so the footer tolerates
        /// elements missing from the markup.
        /// </summary>
        public void Refresh()
        {
            try
            {
                var svc = LicenseService.Current;
                bool activated = svc != null && svc.IsActivated;
                // With no service, the row shows "not activated" text and the role badge falls to
                // its not-activated state.
                string statusText = svc != null ? svc.StatusText : "未激活";
                if (StatusText != null)
                {
                    StatusText.Text = statusText;
                    bool warn = false;
                    try { warn = svc != null && svc.IsExpiring; } catch { }
                    // An expiring licence turns the text amber; otherwise it stays slate grey.
                    StatusText.Foreground = warn
                        ? new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24))
                        : new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
                }

                if (UpdateBadge != null && UpdateBadgeText != null)
                {
                    // notifyOn defaults to true, but if reading PendingVersion throws, v stays
                    // null and the badge is hidden.
                    string v = null; bool notifyOn = true;
                    try { v = PluginUpdateService.PendingVersion; notifyOn = PluginUpdateService.NotifyEnabled; } catch { }
                    bool showUpdate = notifyOn && !string.IsNullOrEmpty(v);
                    UpdateBadge.Visibility = showUpdate ? Visibility.Visible : Visibility.Collapsed;
                    if (showUpdate)
                    {
                        UpdateBadgeText.Text = "新版 " + v;
                        UpdateBadge.ToolTip = "点击更新到 " + v + "（当前 " + Commands.PluginVersion + "）";
                    }
                }

                if (ExpiryBadge != null)
                {
                    bool showBadge = false;
                    try { showBadge = svc != null && svc.ShowExpiryBadge; } catch { }
                    ExpiryBadge.Visibility = showBadge ? Visibility.Visible : Visibility.Collapsed;
                    if (showBadge)
                    {
                        try { ExpiryBadgeText.Text = svc.ExpiryBadgeText; } catch { }
                        try { ExpiryBadge.ToolTip = svc.ExpiryBadgeTip; } catch { }
                    }
                }

                if (RoleBadge != null && RoleBadgeText != null)
                {
                    RoleBadge.Visibility = Visibility.Visible;  // 三重态：未激活 / 正式 / 管理员
                    bool isAdmin = false;
                    // Admin requires an activated licence whose PermissionLevel is at least 999;
                    // any lookup failure counts as not admin.
                    try { isAdmin = activated && svc.CurrentLicense != null && svc.CurrentLicense.PermissionLevel >= 999; } catch { }
                    if (isAdmin)
                    {
                        RoleBadge.Background = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0x2D, 0xD4, 0xBF));
                        RoleBadgeText.Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0x03, 0x20, 0x1C));
                        RoleBadgeText.Text = "★ 管理员";
                    }
                    else if (activated)
                    {
                        RoleBadge.Background = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0x3A, 0x44, 0x50));
                        RoleBadgeText.Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0xE2, 0xE8, 0xF0));
                        RoleBadgeText.Text = "✓ 正式用户";
                    }
                    else
                    {
                        RoleBadge.Background = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0x1E, 0x25, 0x30));
                        RoleBadgeText.Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0x94, 0xA3, 0xB8));
                        RoleBadgeText.Text = "✗ 未激活";
                    }
                }
            }
            catch { }
            // Outside the try, so the animation button is resynced even when a badge update
            // throws; ApplyAnimState has its own guard.
            ApplyAnimState();
        }

        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            try { AboutClicked?.Invoke(this, EventArgs.Empty); } catch { }
        }

        private void BtnLicense_Click(object sender, RoutedEventArgs e)
        {
            try { LicenseClicked?.Invoke(this, EventArgs.Empty); } catch { }
        }

        private void BtnAnim_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reads then writes the preference, so each click inverts whatever is currently
                // saved.
                bool on = PreferencesService.GetAnimOn();
                PreferencesService.SaveAnimOn(!on);
                ApplyAnimState();
                // 立即生效：打断正在跑的排布
                try { PackAnim.CancelRequested = true; } catch { }
            }
            catch { }
        }

        /// <summary>把动效偏好同步到按钮的开/关表现。</summary>
        public void ApplyAnimState()
        {
            try
            {
                // Returns quietly when the button is absent, so Refresh can always call this.
                if (BtnAnim == null) return;
                bool on = PreferencesService.GetAnimOn();
                BtnAnim.Content = on ? "☑ 动 效" : "☐ 动 效";
                BtnAnim.Foreground = on
                    ? new SolidColorBrush(Color.FromRgb(0x2D, 0xD4, 0xBF))
                    : new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
                BtnAnim.ToolTip = on
                    ? "包装出图的过渡动效（逐层落位 + 环绕 60°）—— 现在**开着**，点一下关掉。"
                    : "包装出图的过渡动效 —— 现在**关着**（出图更快、视角完全不动），点一下打开。";
            }
            catch { }
        }

        private void UpdateBadge_Click(object sender, RoutedEventArgs e)
        {
            // Copies the delegate first so an unsubscribe between the null check and the call
            // cannot cause a null invocation.
            var h = UpdateClicked;
            if (h == null) return;
            try { h(this, System.EventArgs.Empty); }
            catch (System.Exception) { }
        }

    }
}
