/*
 * Builds a WPF license window entirely in code and rebuilds its whole content whenever license
 * state changes. Render clears the root panel and picks one of three views from LicenseService
 * state: activated, signed into an account without a usable license, or not signed in. It then
 * appends the shared status line, a button row chosen by the same state, a collapsible
 * activation-code section and footer links. The async handlers (login, retry, rename, logout, code
 * activation) share the _busy guard, call LicenseService, keep any failed account result in
 * _lastFail and call Render, whose views read that result. Successful login, retry and code
 * activation notify listeners through LicenseChanged.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Peltaren.Models;
using Peltaren.Services;

namespace Peltaren.Palette
{
    public class LicenseDialog : Window
    {
        /// <summary>
        /// The only source of license state; each render reads its flags again, so the view always
        /// follows the service.
        /// </summary>
        private readonly LicenseService _license;
        /// <summary>
        /// Used only to build the docs link in the footer; with the default empty value the
        /// combined string is not an absolute URI and the link gets no target.
        /// </summary>
        private readonly string _serverUrl;

        /// <summary>
        /// The single panel Render fills; each render clears it, so controls from the previous view
        /// are discarded.
        /// </summary>
        private StackPanel _root;
        /// <summary>
        /// The input controls are recreated on every render, so typed text does not survive a
        /// re-render; only the username is restored, from _lastFail.
        /// </summary>
        private TextBox _userBox;
        private PasswordBox _pwdBox;
        private TextBox _codeBox;
        /// <summary>
        /// Recreated by every Render, so a status set before Render is lost; handlers that
        /// re-render set their final status afterwards.
        /// </summary>
        private TextBlock _statusText;
        /// <summary>
        /// Assigned only when the login view is rendered; SetBusy uses it to show progress.
        /// </summary>
        private Button _primaryBtn;

        /// <summary>
        /// Kept across renders so the code section stays open or closed while the view is rebuilt.
        /// </summary>
        private bool _codeFoldOpen;
        /// <summary>
        /// Set for the duration of a network action; every action handler returns immediately while
        /// it is true, which stops Enter presses and clicks from starting overlapping requests.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Last failed account result, or null after success, logout or deactivation; it drives the
        /// pending view's wording, which buttons appear, and the error line under the login fields.
        /// </summary>
        private AccountLoginResult _lastFail;

        /// <summary>
        /// Raised only after a successful login, retry or code activation; logout and deactivation
        /// do not raise it.
        /// </summary>
        public System.Action LicenseChanged;

        private void RaiseLicenseChanged()
        {
            // Copies the delegate before the null check and swallows subscriber exceptions, so a
            // failing listener cannot break the dialog's flow.
            try { var cb = LicenseChanged; if (cb != null) cb(); } catch { }
        }

        /// <summary>
        /// Fixed size with no resizing; the root panel sits in a scroll viewer so taller views,
        /// such as the open code section, scroll within the 640-pixel height.
        /// </summary>
        public LicenseDialog(LicenseService license, string serverUrl = "")
        {
            _license = license;
            _serverUrl = serverUrl;
            Title = "LORVITOR CAD家具制图插件 - 授权";
            Width = 400;
            Height = 640;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush(CPanel);

            _root = new StackPanel { Margin = new Thickness(20) };
            var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            sv.Content = _root;
            Content = sv;

            Render();
        }

        private static SolidColorBrush Br(Color c) { return new SolidColorBrush(c); }

        /// <summary>
        /// Creates a new Style on each call. When several triggers apply at once, WPF lets the
        /// later trigger win, so the focus border overrides the hover border and the disabled
        /// colors override both.
        /// </summary>
        private static Style DarkInputStyle(Type target)
        {
            var s = new Style(target);
            s.Setters.Add(new Setter(Control.BackgroundProperty, Br(CField)));
            s.Setters.Add(new Setter(Control.ForegroundProperty, Br(CInk)));
            s.Setters.Add(new Setter(Control.BorderBrushProperty, Br(CLine)));
            s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)));
            s.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BorderBrushProperty, Br(CFaint)));
            s.Triggers.Add(hover);
            var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focus.Setters.Add(new Setter(Control.BorderBrushProperty, Br(CAccent)));
            s.Triggers.Add(focus);
            var dis = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            dis.Setters.Add(new Setter(Control.BackgroundProperty, Br(CLine)));
            dis.Setters.Add(new Setter(Control.ForegroundProperty, Br(CFaint)));
            s.Triggers.Add(dis);
            return s;
        }

        /// <summary>
        /// Wrapping text block with only top and bottom margins, used for every label and message
        /// line.
        /// </summary>
        private static TextBlock Txt(string text, double size, Color color,
                                     double top = 0, double bottom = 0)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = Br(color),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, top, 0, bottom),
            };
        }

        /// <summary>
        /// The right margin of 8 spaces buttons placed side by side in a wrap row; primary buttons
        /// get the accent background and a matching ink color.
        /// </summary>
        private static Button Btn(string text, bool primary, double top = 0)
        {
            var b = new Button
            {
                Content = text,
                Padding = new Thickness(16, 6, 16, 6),
                MinWidth = 90,
                FontSize = 12,
                Margin = new Thickness(0, top, 8, 8),
                Background = Br(primary ? CAccent : CLine),
                Foreground = primary ? ColorHelper.InkOnAccent : Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            return b;
        }

        private void OpenUrl(string url)
        {
            // UseShellExecute lets the system open the URL in its default handler; any failure is
            // ignored, so nothing is shown to the user.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        /// <summary>购买页地址：优先读插件设置里的 BuyUrl，否则默认商店。</summary>
        private string BuyUrl
        {
            get
            {
                try
                {
                    var u = PluginSettings.BuyUrl;
                    if (!string.IsNullOrWhiteSpace(u)) return u.Trim();
                }
                catch { }
                return "https://v2.cadtools.example/";
            }
        }

        /// <summary>
        /// Same fallback pattern as BuyUrl: a blank setting, or an exception while reading it,
        /// gives the built-in address.
        /// </summary>
        private string ClaimUrl
        {
            get
            {
                try
                {
                    var u = PluginSettings.ClaimUrl;
                    if (!string.IsNullOrWhiteSpace(u)) return u.Trim();
                }
                catch { }
                return "https://v2.cadtools.example/account/?tab=plugin#claimBox";
            }
        }

        private void SetStatus(string text, Color color)
        {
            // A no-op before the first render, when the status block does not exist yet; null text
            // is shown as empty.
            if (_statusText == null) return;
            _statusText.Text = text ?? "";
            _statusText.Foreground = Br(color);
        }

        // ---------- 渲染 ----------

        private void Render()
        {
            _root.Children.Clear();
            // Created first so actions can target it, but added after the state view, so it
            // appears between that view and the buttons.
            _statusText = Txt("", 12, CBad, top: 8, bottom: 4);

            _root.Children.Add(Txt("LORVITOR CAD家具制图插件", 15, CInk, bottom: 4));
            _root.Children.Add(Txt("家具五金图库与建模 · 示例软件团队", 11, CFaint, bottom: 12));

            // Activation takes precedence, so an activated license never shows the pending view
            // even when an account is stored.
            if (_license.IsActivated)
                RenderActivated();
            else if (_license.HasAccount)
                RenderPending();
            else
                RenderLogin();

            _root.Children.Add(_statusText);

            RenderButtons();
            RenderCodeFold();
            RenderFooter();
        }

        // 情形 A：还没登录账号
        private void RenderLogin()
        {
            _root.Children.Add(Txt("登录账号即可使用", 13, CInk, top: 4, bottom: 4));
            _root.Children.Add(Txt(
                "用「示例软件团队」的账号登录，授权会自动认到这台电脑。\n以后换电脑不用再找作者要码。",
                11, CMuted, bottom: 12));

            _root.Children.Add(Txt("账号（用户名或邮箱）", 11, CMuted, bottom: 2));
            // Prefilled from the last failure so a rejected login keeps the username; the password
            // box always starts empty.
            _userBox = new TextBox { Style = DarkInputStyle(typeof(TextBox)), FontSize = 13,
                Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 8),
                Text = _lastFail != null ? (_lastFail.Username ?? "") : "" };
            // Enter in either field submits; the _busy check inside DoLogin stops repeated presses
            // from sending twice.
            _userBox.KeyDown += async (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter) await DoLogin();
            };
            _root.Children.Add(_userBox);

            _root.Children.Add(Txt("密码", 11, CMuted, bottom: 2));
            _pwdBox = new PasswordBox { Style = DarkInputStyle(typeof(PasswordBox)), FontSize = 13,
                Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 6) };
            _pwdBox.KeyDown += async (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter) await DoLogin();
            };
            _root.Children.Add(_pwdBox);

            // The failure message is drawn here rather than in the status line, because DoLogin
            // clears the status and re-renders.
            if (_lastFail != null && !string.IsNullOrEmpty(_lastFail.Error))
                _root.Children.Add(Txt("! " + _lastFail.Error, 11, CBad, top: 2, bottom: 4));
        }

        // 情形 B：有账号，但没页面授权（或授权被别的设备占着）
        private void RenderPending()
        {
            var name = _license.CurrentAccountDisplayName;
            if (string.IsNullOrEmpty(name)) name = "当前账号";

            // 随登录结果带过来的服务端提示；续费后重试，也走的它，所以分 kind
            var kind = _lastFail != null ? _lastFail.Kind : "no-license";
            string mark;
            Color markColor;
            string head, tail;
            if (kind == "not-usable")
            {
                mark = "!"; markColor = CWarn;
                head = "账号名下的授权已到期";
                tail = "续费后自动恢复，不用重新登录。";
            }
            else if (kind == "bound")
            {
                mark = "!"; markColor = CWarn;
                head = "这个账号的授权已达设备台数上限";
                tail = "请联系作者解绑不再使用的那台设备。";
            }
            else if (kind == "displaced")
            {
                mark = "!"; markColor = CWarn;
                head = "这张授权正在另一台电脑上使用";
                tail = "在那台设备上退出后，本机即可使用。";
            }
            else
            {
                mark = "!"; markColor = CWarn;
                head = "账号 " + name + " 名下还没有授权";
                tail = "开通后点「重试」即可，不用重新登录。";
            }

            _root.Children.Add(Txt(mark + " " + head, 13, markColor, top: 4, bottom: 4));
            _root.Children.Add(Txt(tail, 11, CMuted, bottom: 10));

            if (kind == "no-license")
                _root.Children.Add(Txt(
                    "以前买过授权码的，可以绑到账号上，以后换电脑直接登录。", 11, CWarn, bottom: 10));

            // 服务端原话与标题不同时，作补充说明
            if (_lastFail != null && !string.IsNullOrEmpty(_lastFail.Error)
                && _lastFail.Error != head)
                _root.Children.Add(Txt("服务端提示：" + _lastFail.Error, 10, CFaint, bottom: 8));
        }

        // 情形 C：已激活（账号或授权码）
        private void RenderActivated()
        {
            // Relies on CurrentLicense being set whenever IsActivated is true.
            var lic = _license.CurrentLicense;
            string mark;
            Color markColor;
            string statusText = _license.StatusText;

            if (lic.IsAccountMode)
            {
                var name = lic.AccountDisplayName;
                _root.Children.Add(Txt("✓ 已登录：" + (string.IsNullOrEmpty(name) ? "账号" : name),
                                       13, COk, top: 4, bottom: 2));
                // The username line appears only when it differs from the display name; otherwise
                // a 1-point empty block keeps similar spacing.
                if (!string.IsNullOrEmpty(lic.AccountUsername) && lic.AccountUsername != name)
                    _root.Children.Add(Txt("账号 " + lic.AccountUsername, 10, CFaint, bottom: 6));
                else
                    _root.Children.Add(Txt("", 1, CFaint, bottom: 4));
            }
            else
            {
                _root.Children.Add(Txt("✓ 已用授权码激活", 13, COk, top: 4, bottom: 2));
                _root.Children.Add(Txt(MaskCode(lic.Code), 11, CWarn, bottom: 6));
            }

            // 已到期时用客户端文案覆盖服务端说法
            if (_license.IsExpiredBlocked)
            {
                mark = "✕"; markColor = CBad;
                statusText = "授权已到期，续期后自动恢复";
            }
            else if (_license.IsExpiring)
            {
                mark = "!"; markColor = CWarn;
            }
            else
            {
                mark = "✓"; markColor = COk;
            }

            _root.Children.Add(Txt(mark + " " + statusText, 12, markColor, top: 2, bottom: 4));

            // Negative days count as overdue, zero as due today, positive as remaining; for
            // example -3 gives the "expired 3 days" line. Trial licenses with a day count show no
            // line, and a null count means permanent whatever the type.
            int? days = _license.DaysLeft;
            if (days.HasValue && lic.Type != "trial")
            {
                string line = days.Value < 0
                    ? "已过期 " + Math.Abs(days.Value) + " 天"
                    : (days.Value == 0 ? "今天到期" : "还可用 " + days.Value + " 天");
                _root.Children.Add(Txt(line, 11, _license.IsExpiring ? CWarn : CMuted, bottom: 4));
            }
            else if (!days.HasValue)
            {
                _root.Children.Add(Txt("永久授权", 11, CMuted, bottom: 4));
            }

            if (_license.IsDisplaced)
                _root.Children.Add(Txt("! " + _license.DisplacedNotice, 11, CWarn, top: 4, bottom: 4));

            // 账号模式补充说明登录有效期
            if (lic.IsAccountMode)
                _root.Children.Add(Txt(AccountValidityText(), 10, CFaint, top: 4, bottom: 4));

        }

        private static string AccountValidityText()
        {
            return "登录长期有效，服务端会沿用同一账号";
        }

        /// <summary>
        /// Codes of 8 characters or fewer are shown in full; a 16-character code keeps its first
        /// and last 4 with four stars between, 12 characters in total.
        /// </summary>
        private static string MaskCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            if (code.Length <= 8) return code;
            return code.Substring(0, 4) + "****" + code.Substring(code.Length - 4);
        }

        /// <summary>
        /// Mirrors Render's three branches, so the buttons always match the view drawn above them.
        /// </summary>
        private void RenderButtons()
        {
            var row = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };

            if (_license.IsActivated)
            {
                if (_license.IsAccountMode)
                {
                    var rename = Btn("给这台设备起个名", false);
                    rename.Click += async (s, e) => await DoRenameDevice();
                    row.Children.Add(rename);

                    var logout = Btn("退出账号", false);
                    logout.Click += async (s, e) => await DoLogout();
                    row.Children.Add(logout);
                }
                else
                {
                    var deact = Btn("退出授权", false);
                    // Deactivation is synchronous; it clears the failure and re-renders at once,
                    // without notifying LicenseChanged.
                    deact.Click += (s, e) => { _license.Deactivate(); _lastFail = null; Render(); };
                    row.Children.Add(deact);
                }
            }
            else if (_license.HasAccount)
            {
                // 续费/开通都去网站
                if (_lastFail == null || _lastFail.CanOpenWebsite)
                {
                    var upgrade = Btn(_lastFail != null && _lastFail.Kind == "not-usable"
                        ? "去续费" : "去开通", true);
                    upgrade.Click += (s, e) => OpenUrl(BuyUrl);
                    row.Children.Add(upgrade);
                }

                // 老用户：有码没绑账号，直接给绑码入口
                if (_lastFail == null || _lastFail.Kind == "no-license")
                {
                    var claim = Btn("绑定授权码", false);
                    claim.Click += (s, e) => OpenUrl(ClaimUrl);
                    row.Children.Add(claim);
                }

                var retry = Btn("重 试", false);
                retry.Click += async (s, e) => await DoRetry();

                var logout = Btn("退出登录", false);
                logout.Click += async (s, e) => await DoLogout();

                // Retry and logout share an inner panel, so they wrap onto a new line together.
                var sp = new StackPanel { Orientation = Orientation.Horizontal };
                sp.Children.Add(retry);
                sp.Children.Add(logout);
                row.Children.Add(sp);
            }
            else
            {
                _primaryBtn = Btn("登 录", true);
                _primaryBtn.Click += async (s, e) => await DoLogin();
                row.Children.Add(_primaryBtn);

                var cancel = Btn("取 消", false);
                cancel.Click += (s, e) => Close();
                row.Children.Add(cancel);
            }

            // Added last, so in the activated state Close follows the account or code buttons.
            if (_license.IsActivated)
            {
                var close = Btn("关 闭", true);
                close.Click += (s, e) => Close();
                row.Children.Add(close);
            }

            _root.Children.Add(row);
        }

        // 老用户折叠：保留旧的授权码激活通道
        private void RenderCodeFold()
        {
            _root.Children.Add(new TextBlock
            {
                Text = "────────────────────────",
                Foreground = Br(CLine),
                FontSize = 10,
                Margin = new Thickness(0, 16, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            var foldBtn = new Button
            {
                Content = (_codeFoldOpen ? "▾ " : "▸ ") + "我有授权码（老用户）",
                FontSize = 11,
                Padding = new Thickness(8, 4, 8, 4),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = Br(CAccent),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Toggling clears the status and rebuilds the view, which adds or removes the code
            // input.
            foldBtn.Click += (s, e) =>
            {
                _codeFoldOpen = !_codeFoldOpen;
                SetStatus("", CBad);
                Render();
            };
            _root.Children.Add(foldBtn);

            if (!_codeFoldOpen) return;

            _root.Children.Add(Txt("输入授权码", 11, CMuted, top: 6, bottom: 2));
            _codeBox = new TextBox { Style = DarkInputStyle(typeof(TextBox)), FontSize = 13,
                Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 8),
                FontFamily = new System.Windows.Media.FontFamily("Consolas, Courier New") };
            _codeBox.KeyDown += async (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter) await DoActivateCode();
            };
            _root.Children.Add(_codeBox);

            var activateBtn = Btn("激 活", true);
            activateBtn.Click += async (s, e) => await DoActivateCode();
            _root.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { activateBtn } });

            // The copy button appears only for a license activated by code that has a code;
            // account licenses never offer it.
            if (!string.IsNullOrEmpty(_license.CurrentLicense?.Code) && !_license.CurrentLicense.IsAccountMode)
            {
                var copyBtn = Btn("复制当前授权码", false, 6);
                copyBtn.Click += (s, e) =>
                {
                    try { System.Windows.Clipboard.SetText(_license.CurrentLicense.Code); SetStatus("已复制 ✓", COk); }
                    catch (Exception ex) { SetStatus("复制失败：" + ex.Message, CBad); }
                };
                _root.Children.Add(copyBtn);
            }

            // Runs on every render while the section is open, including re-renders after other
            // actions.
            _codeBox.Focus();
        }

        private void RenderFooter()
        {
            Uri docsUri;
            // On failure docsUri stays null; the navigate handler checks for that before opening
            // anything.
            Uri.TryCreate(_serverUrl + "/docs", UriKind.Absolute, out docsUri);
            var link = new Hyperlink(new Run("toolbox.cadtools.example/docs"))
            { NavigateUri = docsUri };
            link.RequestNavigate += (s, e) => { if (e.Uri != null) OpenUrl(e.Uri.ToString()); e.Handled = true; };

            var links = new TextBlock { FontSize = 11, Margin = new Thickness(0, 14, 0, 4) };
            links.Inlines.Add(new Run("使用说明：") { Foreground = Br(CMuted) });
            links.Inlines.Add(link);
            _root.Children.Add(links);

            var site = new Hyperlink(new Run("www.cadtools.example"))
            { NavigateUri = new Uri("http://www.cadtools.example") };
            // No null check here because the target is a fixed absolute URI.
            site.RequestNavigate += (s, e) => { OpenUrl(e.Uri.ToString()); e.Handled = true; };
            var siteLine = new TextBlock { FontSize = 11, Margin = new Thickness(0, 0, 0, 2) };
            siteLine.Inlines.Add(new Run("网站：") { Foreground = Br(CMuted) });
            siteLine.Inlines.Add(site);
            _root.Children.Add(siteLine);

            _root.Children.Add(Txt("如需开通授权请联系作者：微信 cad_support", 11, CMuted, bottom: 0));
        }

        /// <summary>
        /// Only the login button shows the busy state; other buttons stay enabled and rely on their
        /// handlers' _busy check.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            if (_primaryBtn != null)
            {
                _primaryBtn.IsEnabled = !busy;
                _primaryBtn.Content = busy ? "登录中…" : "登 录";
            }
        }

        // ---------- 动作 ----------

        private async System.Threading.Tasks.Task DoLogin()
        {
            // The username is trimmed and the password is not; either one empty stops before any
            // network call.
            if (_busy) return;
            var user = _userBox != null ? _userBox.Text.Trim() : "";
            var pwd = _pwdBox != null ? _pwdBox.Password : "";
            if (user.Length == 0 || pwd.Length == 0)
            {
                SetStatus("请填账号和密码", CBad);
                return;
            }

            SetBusy(true);
            SetStatus("正在登录…", CMuted);
            try
            {
                AccountLoginResult r = await _license.LoginWithAccountAsync(
                    user, pwd, LicenseService.GetDefaultDeviceLabel(), LicenseService.GetDeviceName());
                // A successful result clears the failure; a failed one is kept whole so the
                // re-render can show its kind and message.
                _lastFail = r.Ok ? null : r;
                if (r.Ok)
                {
                    SetStatus("", CBad);
                    RaiseLicenseChanged();
                }
                else
                {
                    SetStatus("", CBad); // 错误已经在 _lastFail 里，重绘时显示
                }
            }
            catch (Exception ex)
            {
                // Exceptions become a "server" failure, so the message appears through the same
                // render path as a rejected login.
                _lastFail = new AccountLoginResult { Kind = "server", Error = ex.Message };
            }
            finally
            {
                SetBusy(false);
            }
            // Runs after finally, so the busy state is already reset when the new view is built.
            Render();
        }

        private async System.Threading.Tasks.Task DoRetry()
        {
            // Without a stored token no request is sent; a "bad-login" failure is recorded and the
            // view rebuilt to show it.
            if (_busy) return;
            var token = _license.CurrentAccountToken;
            if (string.IsNullOrEmpty(token))
            {
                _lastFail = new AccountLoginResult { Kind = "bad-login", Error = "登录状态已失效，请重新登录" };
                Render();
                return;
            }

            SetBusy(true);
            SetStatus("正在重试…", CMuted);
            try
            {
                AccountLoginResult r = await _license.ActivateByAccountTokenAsync(
                    token, _license.CurrentAccountUsername,
                    null, LicenseService.GetDefaultDeviceLabel(), LicenseService.GetDeviceName());
                _lastFail = r.Ok ? null : r;
            }
            catch (Exception ex) { _lastFail = new AccountLoginResult { Kind = "server", Error = ex.Message }; }
            finally { SetBusy(false); }
            // Status is cleared and listeners are notified only when the retry succeeded; the
            // rebuilt view shows either the activated state or the new failure.
            SetStatus("", CBad);
            if (_lastFail == null) RaiseLicenseChanged();
            Render();
        }

        /// <summary>
        /// Returns silently when no token is stored or the name dialog yields no name, for example
        /// when it is cancelled.
        /// </summary>
        private async System.Threading.Tasks.Task DoRenameDevice()
        {
            if (_busy) return;
            var token = _license.CurrentAccountToken;
            if (string.IsNullOrEmpty(token)) return;

            string newName = "";
            try
            {
                var dlg = new DeviceRemarkDialog(
                    string.IsNullOrEmpty(_license.CurrentLicense?.Code) ? LicenseService.GetDefaultDeviceLabel() : LicenseService.GetDefaultDeviceLabel(),
                    LicenseService.GetDeviceName()) { Owner = this };
                dlg.ShowDialog();
                newName = dlg.Remark;
            }
            catch { }
            if (string.IsNullOrEmpty(newName)) return;

            string doneText = "设备名已更新 ✓";
            Color doneColor = COk;
            SetBusy(true);
            SetStatus("正在更新设备名…", CMuted);
            try
            {
                await _license.ActivateByAccountTokenAsync(
                    token, _license.CurrentAccountUsername, null, newName, LicenseService.GetDeviceName());
                // This status is set on the old status block; it is reapplied after Render below,
                // because Render creates a new one.
                SetStatus("设备名已更新 ✓", COk);
            }
            catch (Exception ex)
            {
                doneText = "更新失败：" + ex.Message;
                doneColor = CBad;
                SetStatus(doneText, CBad);
            }
            finally { SetBusy(false); }
            Render();
            // Reapplied after the rebuild so the success or failure message stays visible.
            SetStatus(doneText, doneColor);
        }

        private async System.Threading.Tasks.Task DoLogout()
        {
            // Logout errors are ignored; the failure is cleared and the view rebuilt whether or
            // not the service call succeeded.
            if (_busy) return;
            SetBusy(true);
            SetStatus("正在退出…", CMuted);
            try { await _license.LogoutAccountAsync(); }
            catch { }
            finally { SetBusy(false); }
            _lastFail = null;
            Render();
            SetStatus("", CBad);
        }

        /// <summary>
        /// The code is trimmed and must be non-empty before the device-name dialog opens.
        /// </summary>
        private async System.Threading.Tasks.Task DoActivateCode()
        {
            if (_busy) return;
            var code = _codeBox != null ? _codeBox.Text.Trim() : "";
            if (string.IsNullOrEmpty(code))
            {
                SetStatus("请输入授权码", CBad);
                return;
            }

            // 激活码模式：弹窗填设备名
            string remark = "";
            string deviceName = "";
            // Dialog errors are ignored and activation still proceeds; unlike renaming, an empty
            // remark does not stop it.
            try
            {
                deviceName = LicenseService.GetDeviceName();
                var dlg = new DeviceRemarkDialog(LicenseService.GetDefaultDeviceLabel(), deviceName) { Owner = this };
                dlg.ShowDialog();
                remark = dlg.Remark;
            }
            catch { }

            SetBusy(true);
            SetStatus("正在激活…", CMuted);
            try
            {
                ActivateResponse r = await _license.ActivateAsync(code, remark, deviceName);
                if (r.Success)
                {
                    _lastFail = null;
                    // Renders before setting the status so the success message lands on the new
                    // status block. On failure there is no re-render, so the typed code stays in
                    // the box.
                    Render();
                    SetStatus("激活成功 ✓", COk);
                    RaiseLicenseChanged();
                }
                else
                {
                    SetStatus(r.Error ?? "激活失败", CBad);
                }
            }
            catch (Exception ex) { SetStatus(ex.Message, CBad); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Fixed palette shared by the window background, input style, text and buttons.
        /// </summary>
        private static readonly Color CInk = Color.FromRgb(230, 237, 243);
        private static readonly Color CMuted = Color.FromRgb(148, 163, 184);
        private static readonly Color CFaint = Color.FromRgb(100, 116, 139);
        private static readonly Color CLine = Color.FromRgb(58, 66, 80);
        private static readonly Color CPanel = Color.FromRgb(45, 55, 72);
        private static readonly Color CField = Color.FromRgb(33, 40, 48);
        private static readonly Color CAccent = Color.FromRgb(45, 212, 191);
        private static readonly Color COk = Color.FromRgb(34, 197, 94);
        private static readonly Color CWarn = Color.FromRgb(251, 191, 36);
        private static readonly Color CBad = Color.FromRgb(239, 68, 68);
    }
}
