/*
 * Builds the panel and keeps its license and feature gating in sync. The constructor loads the
 * quick-parameter boxes, wires the debounce timers, clamps the saved font scale and subscribes to
 * static license, permission and parameter events. Those events can arrive off the UI thread, so
 * the handlers post their work to the Dispatcher. ApplyGates combines the blocking overlay for
 * not-activated, kicked or expired states with per-element greying based on each element's Tag.
 * Greyed elements keep their first-seen opacity and tooltip so ungating restores them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Peltaren.Services;

namespace Peltaren.Palette
{
    /// <summary>功能面板</summary>
    public partial class FunctionPanel : UserControl
    {
        public FunctionPanel()
        {
            // InitializeComponent must come first so the named boxes exist for
            // InitializeQuickAdjust. The font scale is only clamped here and is applied on Loaded,
            // when the visual tree exists.
            InitializeComponent();
            InitializeQuickAdjust();
            InitDebounceTimers();
            // 按钮字体缩放
            _fontScale = PreferencesService.Current.ButtonFontScale;
            if (_fontScale < 0.7) _fontScale = 0.7;
            if (_fontScale > 1.8) _fontScale = 1.8;

            Loaded += FunctionPanel_Loaded;
            // 授权实时状态变更 → 主线程上刷新功能门禁置灰
            try { FeaturePermissions.Changed += OnFeaturePermissionsChanged; } catch { }
            // 过期/下线状态变更
            try { LicenseService.ExpiryBlockedChanged += OnExpiryBlockedChanged; } catch { }
            // Kicked and expiry changes share one handler because both can change which overlay
            // message applies.
            try { LicenseService.KickedChanged += OnExpiryBlockedChanged; } catch { }
            // 参数被外部改动后，把最新数值推到面板输入框里
            try { Peltaren.Palette.PaletteView.QuickParamsChanged -= RefreshQuickParamBoxes; Peltaren.Palette.PaletteView.QuickParamsChanged += RefreshQuickParamBoxes; } catch { }
        }

        private void OnExpiryBlockedChanged()
        {
            // 过期/下线状态改变 → 切回主线程重新评估遮罩与门禁
            try
            {
                var dp = Dispatcher;
                if (dp == null) return;
                // Runs the full ApplyGates, not just the overlay, so button greying and the
                // footers follow the new license state.
                dp.BeginInvoke(new Action(() => { try { ApplyGates(); } catch { } }));
            }
            catch { }
        }

        /// <summary>过期、被下线或未激活时显示遮罩覆盖全部功能，恢复后自动隐藏。</summary>
        private void ApplyExpiryGate()
        {
            if (ExpiredOverlay == null) return;
            try
            {
                bool kicked = IsKicked();
                // 未激活同样弹遮罩挡住所有按钮（并提供登录入口）
                bool notAct = !FeaturePermissions.IsActivatedNow;
                // Any of the three states shows the overlay. The message then follows a fixed
                // precedence: the not-activated text appears only when the device is neither
                // kicked nor expired, and kicked wins over expired.
                bool blocked = kicked || IsExpiryBlocked() || notAct;
                ExpiredOverlay.Visibility = blocked ? Visibility.Visible : Visibility.Collapsed;
                if (blocked)
                {
                    // 仅未激活：提示登录
                    if (notAct && !kicked && !IsExpiryBlocked())
                    {
                        if (ExpiredTitle != null) ExpiredTitle.Text = "尚未激活";
                        if (ExpiredHint != null) ExpiredHint.Text = "尚未激活，请登录云舟软件官网注册的账号密码。";
                        if (ExpiredHint2 != null) ExpiredHint2.Text = "登录后立即生效，无需重启 CAD。";
                        if (ExpiredRelicenseBtn != null) ExpiredRelicenseBtn.Content = "登录";
                        return;
                    }
                    if (kicked)
                    {
                        string notice = null;
                        // A non-blank kicked notice from the license service replaces the default
                        // text.
                        try { var c = LicenseService.Current; if (c != null && !string.IsNullOrWhiteSpace(c.KickedNotice)) notice = c.KickedNotice; } catch { }
                        if (string.IsNullOrWhiteSpace(notice)) notice = "这台设备已被下线，插件暂时不能用。重新登录或重新输入授权码即可恢复。";
                        if (ExpiredTitle != null) ExpiredTitle.Text = "这台设备已被下线";
                        if (ExpiredHint != null) ExpiredHint.Text = notice;
                        if (ExpiredHint2 != null) ExpiredHint2.Text = "可能是你自己在网站上点的下线。授权本身没变，不用重新购买。";
                        if (ExpiredRelicenseBtn != null)
                        {
                            bool acct = false;
                            // The button reads as a re-login in account mode and as re-entering a
                            // license code otherwise.
                            try { var c = LicenseService.Current; acct = c != null && c.IsAccountMode; } catch { }
                            ExpiredRelicenseBtn.Content = acct ? "重新登录" : "重新输入授权码";
                        }
                    }
                    else
                    {
                        if (ExpiredTitle != null)
                        {
                            string t = "授权已过期";
                            // A negative day count shows how long ago expiry happened, e.g. -3 →
                            // "授权已过期 3 天". Otherwise, or on error, the plain title is used.
                            try { int? d = LicenseService.DaysLeftNow; if (d.HasValue && d.Value < 0) t = "授权已过期 " + Math.Abs(d.Value) + " 天"; } catch { }
                            ExpiredTitle.Text = t;
                        }
                        if (ExpiredHint != null) ExpiredHint.Text = "插件功能已暂停。";
                        if (ExpiredHint2 != null) ExpiredHint2.Text = "联系小周续期后自动恢复；如已拿到新授权码，可直接在下面输入。";
                        if (ExpiredRelicenseBtn != null) ExpiredRelicenseBtn.Content = "输入新的授权码";
                    }
                }
            }
            catch { }
        }

        /// <summary>统一刷新：到期遮罩 + 功能门禁置灰。</summary>
        public void ApplyGates()
        {
            ApplyExpiryGate();
            ApplyFeatureGating();
            try { PaletteHost.RefreshAllFooters(); } catch { }   // 刷新页脚状态
        }

        private static bool IsExpiryBlocked()
        {
            // A failed license query counts as not expired, so an error never raises the overlay.
            // IsKicked below uses the same fallback.
            try { return LicenseService.IsExpiredNow; } catch { return false; }
        }

        private static bool IsKicked()
        {
            try { return LicenseService.IsKickedNow; } catch { return false; }
        }

        private void ExpiredRelicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var view = PaletteHost.View;
                if (view == null) { ActionStatus.Text = "面板未就绪，请重新输入 LORVITOR 打开面板"; return; }
                // 下线/未激活 → 重新登录；过期 → 授权窗
                if (IsKicked() || !FeaturePermissions.IsActivatedNow) view.ReloginOrRelicense();
                else view.ShowLicenseDialog();
                ApplyGates();
            }
            catch (Exception ex) { try { ActionStatus.Text = "打开授权窗口失败: " + ex.Message; } catch { } }
        }

        /// <summary>授权拉取线程触发的变更通知 → 切回主线程刷新图标</summary>
        private void OnFeaturePermissionsChanged()
        {
            try
            {
                var dp = Dispatcher;
                if (dp == null) return;
                dp.BeginInvoke(new Action(() => { try { ApplyFeatureGating(); } catch { } }));
            }
            catch { }
        }

        /// <summary>
        /// 按当前授权档位刷新按钮置灰（遍历带 Tag 的元素，Tag = 功能 key）。
        /// IsAllowed 出错时按放行处理。
        /// </summary>
        public void ApplyFeatureGating()
        {
            try
            {
                var list = new List<FrameworkElement>();
                CollectTagged(this, list);
                foreach (var el in list)
                {
                    string tag = (el.Tag as string ?? "").Trim();
                    if (tag.Length == 0) continue;
                    bool allowed;
                    // A permission lookup error allows the element rather than greying it.
                    try { allowed = FeaturePermissions.IsAllowed(tag); } catch { allowed = true; }
                    SetElementGated(el, !allowed);
                }
                // 管理员专属：批量重出按钮没管理员 key 不可见（与 IsAllowed 门禁放行无关）
                if (BtnRegenBatchThumbs != null)
                    BtnRegenBatchThumbs.Visibility = LicenseService.CurrentIsAdmin
                        ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Collects every descendant FrameworkElement whose Tag is a string, not the root itself.
        /// Collected elements are still descended into, so tagged elements nested inside a tagged
        /// container are gated too.
        /// </summary>
        private static void CollectTagged(DependencyObject root, List<FrameworkElement> sink)
        {
            if (root == null) return;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is FrameworkElement fe)
                {
                    if (fe.Tag is string) sink.Add(fe);
                    CollectTagged(fe, sink);
                }
                else
                {
                    CollectTagged(child, sink);
                }
            }
        }

        /// <summary>
        /// First-seen opacity and tooltip of each gated element, captured before any change, so
        /// ungating restores the true originals even after many toggles.
        /// </summary>
        private readonly Dictionary<FrameworkElement, object[]> _gateOriginal = new Dictionary<FrameworkElement, object[]>();

        private void SetElementGated(FrameworkElement el, bool gated)
        {
            try
            {
                if (!_gateOriginal.TryGetValue(el, out var orig))
                {
                    orig = new object[] { el.Opacity, el.ToolTip };
                    _gateOriginal[el] = orig;
                }
                if (gated)
                {
                    el.IsEnabled = false;
                    // Greyed elements are disabled and dimmed, and get an explanatory tooltip in
                    // place of their own.
                    el.Opacity = 0.35;
                    el.ToolTip = "当前授权档位不含此功能，如需开通请联系小周升级授权";
                }
                else
                {
                    el.IsEnabled = true;
                    el.Opacity = (double)orig[0];
                    el.ToolTip = orig[1];
                }
            }
            catch { }
        }

        private void FunctionPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Both steps need the realized visual tree, which is why they run on Loaded rather
            // than in the constructor.
            ApplyFontScale();
            ApplyGates();
        }
    }
}
