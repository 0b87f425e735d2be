/*
 * Builds the shared look and sizing behaviour for the add-in's AutoCAD palettes. Create wraps a
 * WPF element in a WinForms ElementHost inside a hidden PaletteSet, sizes it from the measured WPF
 * content plus an estimated frame, and returns a LorvitorPalette holding the set, host, limits and
 * an 80 ms one-shot timer. Show makes the set visible and restarts that timer; its tick runs
 * ApplyFitAndCenter, which measures the real frame once, resizes to content and, when requested,
 * undocks and moves the set to the right of the AutoCAD main window. A static focus guard toggles
 * KeepFocus on registered palettes as keyboard focus enters or leaves text entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Peltaren.Services;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Windows;
using DrawLib = Autodesk.AutoCAD.DatabaseServices.Line;
using DrawText = Autodesk.AutoCAD.DatabaseServices.DBText;
using DrawMText = Autodesk.AutoCAD.DatabaseServices.MText;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Palette
{
    /// <summary>
    /// UI-Studio 调色板风格内核（与 DrawingScaleLayout / CrossDimChain 单窗口同款）：
    ///   · DWG 调色板 = 原生标题栏 + WPF 内容本体
    ///   · 尺寸按 WPF 内容量出，不超过 CAD 主窗口
    ///   · 图标单色（禁 emoji）· 色板（孔雀青 #2DD4BF 品牌色）· 信息标记 ? 悬浮气泡
    /// </summary>
    public static class LorvitorPaletteKit
    {
        // 深青 + 极少量孔雀青点缀（海光佳境 · SEA DEEPENING）
        // 黑青磨砂底（不再"页面刷成黑"）：底面是 Graphite #212830，与邻列的深青 #13233A 明拉开；
        // 孔雀青 A 只做点题——主按钮 / 选中 / hover / badge / 链接 / 进度条 / 焦点环。
        public const string HexBg = "#212830";       // 磨砂底 · 中性深灰黑（与邻列拉开的关键）
        public const string HexCtrl = "#1E2530";     // 输入框槽
        public const string HexBorder = "#3A4450";   // 细描边（低调）
        public const string HexText = "#E6EDF3";     // 冷近白正文（浅色，叠在 #212830 底上对比足）
        public const string HexDim = "#9AA5B0";      // 次要冷灰
        public const string HexAccent = "#2DD4BF";   // 孔雀青 Peacock A · 少量点题唯一强强调

        // 原生标题栏 + host 边距的估计壳尺寸（量不出来时使用）
        private const int EstChromeW = 26;
        /// <summary>
        /// Used as the frame guess for the first size in Create, and as the fallback when
        /// ApplyFitAndCenter cannot get a plausible measured frame difference.
        /// </summary>
        private const int EstChromeH = 10;

        /// <summary>
        /// Same colour as HexBg (0x21, 0x28, 0x30 = 33, 40, 48), so the WinForms host behind the
        /// ElementHost matches the WPF background.
        /// </summary>
        public static readonly System.Drawing.Color HostBg = System.Drawing.Color.FromArgb(33, 40, 48); // 磨砂底色（调色板无 chrome 时 host 自绘）

        /// <summary>
        /// Any failure while building the brush yields a white brush instead of an exception.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush Br(string hex)
        {
            try { return new System.Windows.Media.SolidColorBrush(Clr(hex)); } catch { return System.Windows.Media.Brushes.White; }
        }
        public static System.Windows.Media.Color Clr(string hex)
        {
            try
            {
                // Accepts "#RRGGBB" or "RRGGBB", and null becomes empty. Any other length (3-digit
                // or 8-digit ARGB forms) or a non-hex digit falls through to white. For example,
                // "#2DD4BF" gives RGB 45, 212, 191.
                hex = (hex ?? "").TrimStart('#');
                if (hex.Length == 6)
                    return System.Windows.Media.Color.FromRgb(Convert.ToByte(hex.Substring(0, 2), 16), Convert.ToByte(hex.Substring(2, 2), 16), Convert.ToByte(hex.Substring(4, 2), 16));
            }
            catch { }
            return System.Windows.Media.Colors.White;
        }

        /// <summary>
        /// 创建 PaletteSet（参考 CrossDimChain）：原生标题栏 + WPF 内容。
        /// 初始尺寸按 WPF 内容量出（夹在 MinW/MinH 与 MaxW/MaxH 之间）。
        /// </summary>
        public static LorvitorPalette Create(string title, string cmdName, Guid guid,
            System.Windows.FrameworkElement wpf, int maxW, int maxH, int minW = 0, int minH = 0)
        {
            // WinForms container that PaletteSet.Add accepts; the ElementHost inside it carries
            // the WPF content and fills it.
            var host = new System.Windows.Forms.UserControl
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                BackColor = HostBg
            };
            var eh = new System.Windows.Forms.Integration.ElementHost
            {
                Child = wpf,
                Dock = System.Windows.Forms.DockStyle.Fill,
                BackColorTransparent = false
            };
            host.Controls.Add(eh);
            // Limits are in WPF units. maxW is floored at 320 and maxH at 240. Without an explicit
            // minimum, MinW = max(340, maxW − 160), so maxW 600 gives 440, and MinH = max(240,
            // maxH / 3), so maxH 900 gives 300. With maxW 320, MinW (340) exceeds MaxW;
            // ContentSize then applies Math.Min last, so MaxW wins.
            var ap = new LorvitorPalette
            {
                Host = host, Wpf = wpf,
                MaxW = Math.Max(320, maxW), MaxH = Math.Max(240, maxH),
                MinW = minW > 0 ? minW : Math.Max(340, maxW - 160),
                MinH = minH > 0 ? minH : Math.Max(240, maxH / 3),
                FitToContent = true,
            };

            var set = new PaletteSet(title, cmdName, guid);
            set.Style = PaletteSetStyles.NameEditable | PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton;
            set.TitleBarLocation = PaletteSetTitleBarLocation.Left;
            // Kept hidden while docking, content, size and focus guarding are set up, so nothing
            // is shown half-configured.
            set.Visible = false;   // 先初始化完成再显示
            var pal = set;
            // Clears docking and snapping before the content is added.
            NoSnap(pal);
            pal.Add(title, host);
            ap.Ps = pal;
            // Registers this set with the shared guard so typing in its text boxes keeps keyboard
            // focus in the palette.
            WatchTextFocus(pal);        // 输入框聚焦守卫：下拉打字不让 CAD 命令行抢回键盘

            // 初始尺寸 = 内容尺寸 + 估计的壳尺寸。
            try {
                // At this point the frame is not measurable yet, so the estimated frame size is
                // added. The result is saved as InitW/InitH, which later ContentSize calls fall
                // back to when WPF measurement yields nothing.
                var i = ContentSize(ap, EstChromeW, EstChromeH);
                ap.InitW = i.Width; ap.InitH = i.Height;
                pal.Size = i;
            } catch { }
            // 最小尺寸不大于初始尺寸。
            try { pal.MinimumSize = new System.Drawing.Size(Math.Min(ap.MinW, ap.InitW), Math.Min(ap.MinH, ap.InitH)); } catch { }

            // One-shot debounce: the tick stops the timer before fitting, and Show restarts it, so
            // several quick Show calls collapse into one fit that runs on a later message-loop
            // pass rather than inside Show.
            ap.Timer = new System.Windows.Forms.Timer { Interval = 80 };
            ap.Timer.Tick += (s, e) => { try { ap.Timer.Stop(); } catch { } ApplyFitAndCenter(ap); };
            return ap;
        }

        // 打开前自动量出 WPF 内容的期望尺寸（to-content），再加上壳尺寸，
        // 最终不超过 CAD 主窗口外框减 24。
        private static System.Drawing.Size ContentSize(LorvitorPalette ap, int chromeW, int chromeH)
        {
            // Measures twice. First, with infinite space, to get the natural width, which is
            // clamped to [MinW, MaxW] and rounded up. Then at that width, to get the wrapped
            // height, which is clamped to [MinH, MaxH]. Both are scaled by DPI. Example: desired
            // width 512.3 with limits 440–600 gives 513, and 513 × 1.25 gives 641 physical pixels.
            double k = DpiK();
            int phyW = 0, phyH = 0;
            if (ap.FitToContent && ap.Wpf != null)
            {
                try {
                    ap.Wpf.Measure(new System.Windows.Size(double.PositiveInfinity,
                                                            double.PositiveInfinity));
                    int wk = (int)Math.Ceiling(Math.Min(Math.Max(ap.Wpf.DesiredSize.Width, ap.MinW),
                                                         ap.MaxW));
                    // 用 wk 重新 measure 一次才能拿到与该宽度一致的高度（换行会改变高度）
                    ap.Wpf.Measure(new System.Windows.Size(wk, double.PositiveInfinity));
                    var hk = ap.Wpf.DesiredSize.Height;
                    // Rejects a zero, NaN or infinite height, which leaves phyW/phyH at 0 so the
                    // InitW/InitH fallback below applies.
                    if (wk > 0 && hk > 0 && !double.IsNaN(hk) && !double.IsInfinity(hk)) {
                        phyW = (int)Math.Round(wk * k);
                        phyH = (int)Math.Round(Math.Min(Math.Max(hk, ap.MinH), ap.MaxH) * k);
                    }
                } catch { }
            }
            // WPF 没量出来就退到初始尺寸。
            if (phyW <= 0) phyW = (int)Math.Round(ap.InitW * k);
            if (phyH <= 0) phyH = (int)Math.Round(ap.InitH * k);
            // The frame is added after DPI scaling because it is already in physical pixels. The
            // total is capped at the AutoCAD frame minus 24, floored at 320 × 240. Example: 641 +
            // 26 = 667 against a 1920-wide frame (cap 1896) stays 667.
            var frame = CadFrameRect();
            int maxW = Math.Max(320, frame.Width - 24);
            int maxH = Math.Max(240, frame.Height - 24);
            return new System.Drawing.Size(Math.Min(phyW + chromeW, maxW), Math.Min(phyH + chromeH, maxH));
        }

        /// <summary>
        /// Null-safe: a palette without a set is ignored.
        /// </summary>
        public static void Show(LorvitorPalette ap, bool center = true)
        {
            if (ap == null || ap.Ps == null) return;
            // 无论首次打开还是隐藏后再次打开，都按 center 决定是否重新定位。
            ap.WantCenter = center;

            // Made visible before Activate and before the fit, so the set has a live window when
            // its size and client area are read.
            ap.Ps.Visible = true;
            try { ap.Ps.Activate(0); } catch { }
            // If the timer cannot be restarted, the fit runs synchronously instead, so the palette
            // is still sized.
            try { ap.Timer.Stop(); ap.Timer.Start(); }
            catch { try { ApplyFitAndCenter(ap); } catch { } }
        }

        // UI-Studio：
        //   · 浮起 = 内容定高
        //   · 布局恢复/停靠来的极小边框 → 恢复到内容尺寸（避免「像一条缝」）
        //   · 标记为需要定位时 → 取消停靠并挪到 CAD 窗口右侧吸附位
        private static int _chromeW = -1;
        /// <summary>
        /// Measured frame size, shared by all palettes and cached after the first fit; −1 means not
        /// yet measured.
        /// </summary>
        private static int _chromeH = -1;
        /// <summary>
        /// Field order matches the Win32 RECT that GetWindowRect fills in.
        /// </summary>
        private struct RECT { public int Left, Top, Right, Bottom; }
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT r);

        /// <summary>
        /// Runs from the timer tick (or directly from Show as a fallback). Every failure is
        /// swallowed, leaving the current size and position.
        /// </summary>
        private static void ApplyFitAndCenter(LorvitorPalette ap)
        {
            if (ap == null || ap.Ps == null) return;
            var ps = ap.Ps;
            try
            {
                if (_chromeW < 0)
                {
                    // 量 chrome 差：set.Size − host.ClientSize。
                    // 有效范围 [0,240)；无效则取估计值。
                    int goodW = -1, goodH = -1;
                    try {
                        // Frame = set size − host client size; for example, set 560×700 with
                        // client 534×690 gives 26×10. Values are accepted only if both fall in [0,
                        // 240). Otherwise the estimate is stored, and because _chromeW is then
                        // non-negative, no later call measures again.
                        var cs = ap.Host != null ? ap.Host.ClientSize : System.Drawing.Size.Empty;
                        if (cs.Width > 0 && cs.Height > 0) {
                            goodW = ps.Size.Width  - cs.Width;
                            goodH = ps.Size.Height - cs.Height;
                        }
                    } catch { }
                    if (goodW >= 0 && goodW < 240 && goodH >= 0 && goodH < 240) {
                        _chromeW = goodW; _chromeH = goodH;
                    } else {
                        _chromeW = EstChromeW; _chromeH = EstChromeH;
                    }
                }
                System.Drawing.Size want;
                try { want = ContentSize(ap, _chromeW, _chromeH); }
                catch { want = ps.Size; }
                // Assigns only when the size differs, avoiding a redundant resize.
                try { if (ps.Size != want) ps.Size = want; } catch { }
                // Undocks first so Location applies to a floating window, and positions using the
                // wanted size, not the size before resizing.
                if (ap.WantCenter)
                {
                    try { ps.Dock = DockSides.None; } catch { }
                    try { ps.Location = RightDockPoint(want); } catch { }
                }
            }
            catch { }
        }

        // 屏幕 DPI 相对 96dpi 的缩放系数，用于把设备无关单位换成物理像素。
        private static double DpiK()
        {
            // Reads the screen device context via FromHwnd(IntPtr.Zero). For example, 144 dpi
            // gives 1.5. The X DPI is used for both axes, and 1.0 is the fallback.
            try
            {
                using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                    if (g != null && g.DpiX > 0) return g.DpiX / 96.0;
            }
            catch { }
            return 1.0;
        }

        // 取 AutoCAD 主窗口的真实外框（含 Ribbon/菜单/标题栏）。
        // 用 Application.MainWindow + GetWindowRect 取外框；备用再用光标所在屏幕的 WorkingArea。
        private static System.Drawing.Rectangle CadFrameRect()
        {
            // Fallback order: the AutoCAD main window's outer rectangle, then the working area of
            // the screen under the cursor, then the whole virtual screen. An empty or inverted
            // window rectangle is rejected.
            try
            {
                var main = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow;
                if (main != null)
                {
                    IntPtr h = main.Handle;
                    if (h != IntPtr.Zero)
                    {
                        RECT r;
                        if (GetWindowRect(h, out r) && r.Right > r.Left && r.Bottom > r.Top)
                            return System.Drawing.Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
                    }
                }
            }
            catch { }
            try { return System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea; }
            catch { }
            return System.Windows.Forms.SystemInformation.VirtualScreen;
        }

        // 关停靠与吸附：禁用所有停靠边，并清掉 Snappable 样式位。
        public static void NoSnap(PaletteSet ps)
        {
            // Disables every dock side and clears the Snappable style bit; each step is tried
            // separately so one failure does not skip the other.
            if (ps == null) return;
            try { ps.DockEnabled = DockSides.None; } catch { }
            try { ps.Style = ps.Style & ~PaletteSetStyles.Snappable; } catch { }
        }

        // ── 调色板内「游离键盘焦点」守卫（全系统通用，挂在共享层一次覆盖所有窗口）──
        // 原生 AutoCAD 在调色板内点输入框 / 下拉打字时，会把键盘焦点抬到命令行，
        // 可见属性的下拉/输入框就「不能打字或选择」。PaletteSet.KeepFocus 会把
        // 键盘焦点锁在调色板。
        // 只在真正的文本入口（TextBox / PasswordBox / 可编辑 ComboBox）获得键盘焦点时
        // 打开 KeepFocus；焦点离开文本入口时关闭，不让调色板按钮/勾选改变键盘路由。
        private static bool _textFocusHooked;
        /// <summary>
        /// Dispatcher of the thread that first registered a palette; used to post focus rechecks.
        /// </summary>
        private static System.Windows.Threading.Dispatcher _textFocusDispatcher;

        /// <summary>
        /// Static list shared by every palette registered through Create or WatchTextFocus.
        /// </summary>
        private static readonly System.Collections.Generic.List<PaletteSet> _textFocusGuards =
            new System.Collections.Generic.List<PaletteSet>();

        /// <summary>登记一个需要守卫键盘游离焦点的调色板（幂等）。</summary>
        public static void WatchTextFocus(PaletteSet ps)
        {
            if (ps == null) return;
            // The Contains check makes repeated registration harmless.
            if (!_textFocusGuards.Contains(ps)) _textFocusGuards.Add(ps);
            HookTextFocusOnce();
        }

        /// <summary>从守卫列表移除（窗口 Dispose 时调用，免得悬空引用）。</summary>
        public static void UnwatchTextFocus(PaletteSet ps)
        {
            // Only removes the entry; any KeepFocus value already set on the set is left as it is.
            try { if (ps != null) _textFocusGuards.Remove(ps); } catch { }
        }

        private static void HookTextFocusOnce()
        {
            // Class handlers are process-wide, so they are registered once. The flag is set before
            // the try, so a failed registration is not retried.
            if (_textFocusHooked) return;
            _textFocusHooked = true;
            try { _textFocusDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher; } catch { }
            try
            {
                // 按类型注册 class handler（含已处理的事件）。
                // 同时挂 Got/Lost：Got 立即判定，Lost 推迟复核。
                System.Windows.Input.KeyboardFocusChangedEventHandler onGot = (s, e) =>
                {
                    // Decides from the new focus target. For example, focusing a non-editable
                    // ComboBox evaluates to false and turns KeepFocus off.
                    try { ApplyTextKeepFocus(IsTextEntry(e.NewFocus)); } catch { }
                };
                System.Windows.Input.KeyboardFocusChangedEventHandler onLost = (s, e) =>
                {
                    // 失焦当下焦点尚未落定；推迟到消息泵再复核，再决定是否关 KeepFocus。
                    try { DeferTextKeepRecheck(); } catch { }
                };
                // ComboBox is hooked so focus changes into its editable text part are seen.
                // IsTextEntry still rejects the non-editable case.
                foreach (var t in new Type[]
                {
                    typeof(System.Windows.Controls.Primitives.TextBoxBase),
                    typeof(System.Windows.Controls.PasswordBox),
                    typeof(System.Windows.Controls.ComboBox),
                })
                {
                    System.Windows.EventManager.RegisterClassHandler(
                        t, System.Windows.Input.Keyboard.GotKeyboardFocusEvent, onGot, true);
                    // The final true makes the handlers run even for events a control has already
                    // marked handled.
                    System.Windows.EventManager.RegisterClassHandler(
                        t, System.Windows.Input.Keyboard.LostKeyboardFocusEvent, onLost, true);
                }
            }
            catch { }
        }

        /// <summary>从 focus 沿 Visual 父链向上，命中文本入口型类型即视为「键盘焦点在文本入口内」。</summary>
        private static bool IsTextEntry(object focused)
        {
            // Walks the visual parent chain from the focused element. A non-editable ComboBox does
            // not end the walk, so an editable ancestor can still match.
            // VisualTreeHelper.GetParent throws for non-Visual objects, which counts as "not
            // text".
            var d = focused as System.Windows.DependencyObject;
            while (d != null)
            {
                if (d is System.Windows.Controls.Primitives.TextBoxBase) return true;
                if (d is System.Windows.Controls.PasswordBox) return true;
                var cb = d as System.Windows.Controls.ComboBox;
                if (cb != null && cb.IsEditable) return true;
                try { d = System.Windows.Media.VisualTreeHelper.GetParent(d); }
                catch { return false; }
            }
            return false;
        }

        /// <summary>对所有可见的已登记调色板设置 KeepFocus；已失效的登记项剔除。</summary>
        private static void ApplyTextKeepFocus(bool on)
        {
            // Iterates backwards so that RemoveAt does not skip the next entry. Only null entries
            // are removed.
            for (int i = _textFocusGuards.Count - 1; i >= 0; i--)
            {
                PaletteSet ps = _textFocusGuards[i];
                if (ps == null)
                {
                    _textFocusGuards.RemoveAt(i);
                    continue;
                }
                // Touches only visible sets, and only when the value changes; hidden sets keep
                // their previous KeepFocus.
                try { if (ps.Visible && ps.KeepFocus != on) ps.KeepFocus = on; }
                catch { }
            }
        }

        private static void DeferTextKeepRecheck()
        {
            // Without a captured dispatcher, the recheck runs at once, which may see focus before
            // it has moved.
            var d = _textFocusDispatcher;
            if (d == null)
            {
                ApplyTextKeepFocus(IsTextEntry(System.Windows.Input.Keyboard.FocusedElement));
                return;
            }
            // Posted at Input priority so it runs after the focus change completes. For example,
            // tabbing from a TextBox to a Button reads the Button, gives false, and turns
            // KeepFocus off.
            d.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                (System.Action)(() =>
                {
                    try { ApplyTextKeepFocus(IsTextEntry(System.Windows.Input.Keyboard.FocusedElement)); }
                    catch { }
                }));
        }

        // 固定右侧吸附：CAD 主窗口外框最右，垂直居中
        public static System.Drawing.Point RightDockPoint(System.Drawing.Size sz)
        {
            // Example: a frame at (0, 0) sized 1920×1080 with a palette of 667×700 gives x = 1920
            // − 667 − 24 = 1229 and y = (1080 − 700) / 2 = 190.
            var b = CadFrameRect();
            int x = b.Right - sz.Width - 24;       // 右边框另外空出 24，方便拉大/拖动
            // A palette wider than the frame is pinned to its left edge. The Math.Max below keeps
            // a taller palette from going above the frame top.
            if (x < b.Left) x = b.Left;
            return new System.Drawing.Point(x, b.Top + Math.Max(0, (b.Height - sz.Height) / 2));
        }

        /// <summary>把浮动面板放到右侧吸附位（CAD 主窗口最右）。</summary>
        public static void CenterFloating(PaletteSet ps)
        {
            // Deferred by a self-disposing 80 ms one-shot timer. It uses the set's size at tick
            // time, so a resize made in between is respected.
            if (ps == null) return;
            var t = new System.Windows.Forms.Timer { Interval = 80 };
            t.Tick += (s, e) =>
            {
                // 固定右侧吸附（与 ApplyFitAndCenter 一致）
                try { t.Stop(); t.Dispose(); } catch { }
                try { ps.Dock = DockSides.None; ps.Location = RightDockPoint(ps.Size); }
                catch { }
            };
            try { t.Start(); } catch { }
        }

        public static void Hide(LorvitorPalette ap)
        {
            // Only hides the set; the LorvitorPalette stays usable for a later Show.
            try { if (ap != null && ap.Ps != null) ap.Ps.Visible = false; } catch { }
        }

        // HelpIcon = 「原位 ?」：小**实心**灰圆内嵌白 ? 气泡（贴页面磨砂底，
        // #2B3441 / #3A4450 同款；不再用 ⓘ 字，避免裸描边透磨砂底）。
        public static System.Windows.FrameworkElement HelpIcon(string tip)
        {
            // 不传提示 = 零尺寸占位，不占视觉。
            if (string.IsNullOrEmpty(tip))
            {
                // A zero-size element, so callers like SectionHeader can always add the result
                // without checking for a tip.
                var ghost = new System.Windows.Controls.Border
                {
                    Width = 0, Height = 0
                };
                return ghost;
            }

            // 小圆 ? 灰气泡：灰填充、白 ? 居中。
            var q = new System.Windows.Controls.TextBlock
            {
                Text = "?",
                FontSize = 10.0,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = Br("#D7E0EA"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                // 视觉微调：上移 1，整体落在圆框中心
                Margin = new System.Windows.Thickness(0, -1, 0, 0)
            };
            // 15×15 with corner radius 8 (over half of 15) renders as a circle.
            var bubble = new System.Windows.Controls.Border
            {
                Width = 15,
                Height = 15,
                CornerRadius = new System.Windows.CornerRadius(8.0),
                Background = Br("#2B3441"),
                BorderBrush = Br(HexBorder),
                BorderThickness = new System.Windows.Thickness(1),
                Child = q,
                Margin = new System.Windows.Thickness(6, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                // 磨砂底 #212830 上**实框灰气泡 + 白 ?**。
                ToolTip = MakeTip(tip),
                SnapsToDevicePixels = true,
            };
            // Softer bubble behaviour: short initial delay, hold for ~30s once shown
            // so the user has plenty of time to read the full content.
            System.Windows.Controls.ToolTipService.SetInitialShowDelay(bubble, 150);
            // Tooltips stay up for 30000 ms (30 s); a BetweenShowDelay of 0 shows the next
            // bubble's tip at once when moving between bubbles.
            System.Windows.Controls.ToolTipService.SetShowDuration(bubble, 30000);
            System.Windows.Controls.ToolTipService.SetBetweenShowDelay(bubble, 0);
            return bubble;
        }

        public static System.Windows.Controls.ToolTip MakeTip(string tip)
        {
            // Wraps at 400 units so long help text grows taller instead of wider.
            var tb = new System.Windows.Controls.TextBlock
            {
                Text = tip ?? "",
                TextWrapping = System.Windows.TextWrapping.Wrap,
                MaxWidth = 400,
                FontSize = 12,
                LineHeight = 17,
                Foreground = Br(HexText),
            };
            // Uses the palette's own background, border and text colours; Placement Mouse opens
            // the tip at the pointer.
            var t = new System.Windows.Controls.ToolTip
            {
                Content = tb,
                Background = Br(HexBg),
                BorderBrush = Br(HexBorder),
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(10, 8, 10, 8),
                HasDropShadow = true,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
            };
            return t;
        }

        /// <summary>「标签 + ?」小标题行：用一个 StackPanel(Horizontal) 包标签和 HelpIcon。
        /// 返回容器本身，可嵌入 Grid 行。</summary>
        public static System.Windows.Controls.StackPanel SectionHeader(string text, string tip,
            System.Windows.Media.Brush fg = null, double fontSize = 12.5)
        {
            // The 6-unit top margin separates consecutive headers from the rows above them.
            var sp = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 6, 0, 2)
            };
            sp.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = fg ?? Br(HexText),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            // With an empty tip this adds the zero-size placeholder, so the header holds only the
            // label visually.
            var help = HelpIcon(tip);
            sp.Children.Add(help);
            return sp;
        }
    }

    // 测量边框：高度约束为 Infinity 时改用 CapHeight，让 WPF 取 DesiredSize 时高度有确定上限。
    public class MeasureCap : System.Windows.Controls.Decorator
    {
        /// <summary>
        /// 0 or less disables the cap.
        /// </summary>
        public double CapHeight { get; set; }
        protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
        {
            var c = constraint;
            // Only an infinite height is replaced; a finite constraint from the parent passes
            // through unchanged.
            if (CapHeight > 0 && double.IsInfinity(c.Height)) c.Height = CapHeight;
            return base.MeasureOverride(c);
        }
    }
}
