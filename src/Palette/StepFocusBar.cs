/*
 * Keeps one small floating toolbar beside the current step's box in the drawing, next to a
 * lower-left anchor given in world coordinates. Show creates the single shared instance on first
 * use, stores the step number, anchor and the two callbacks, builds the window once, then places
 * it. A 250 ms background timer keeps calling Reposition so the bar follows the view as it moves.
 * Button clicks hand a kind string to the caller's action, and the distance box parses typed text
 * and hands the number to the setter. Hide drops the shared instance before closing it, so the
 * next Show starts from a fresh window.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Palette {
    /// 步骤操作条 —— 蓝框旁边一条紧贴的小工具条，按钮 = 步骤面板行末那几个：
    /// 转Z / 转X / 转Y / 距±50，中间夹一个可直接改的距离框，末尾「×」收起。
    ///
    /// 做法：
    /// ① 世界坐标锚点 = 这一步蓝框矩形的左下角，由调用方随 Show 传进来；Hide 时作废。
    /// ② 换算：世界 → 屏幕用 AutoCAD 自己的 Editor.PointToScreen(Point3d, 1)（1 = 当前视区）。
    ///    换算失败就退到固定位置并在命令行如实写一行（只写一次）。
    /// ③ 条窗口：无边框 + AllowsTransparency + Topmost=false + ShowInTaskbar=false +
    ///    ShowActivated=false + Focusable=false —— 不抢焦点 / 不进任务栏。
    ///    Owner = CAD 主窗口。DispatcherTimer 定时按锚点重新摆放；关掉时停表。
    internal sealed class StepFocusBar {
        /// <summary>
        /// The single live bar; null while no bar is open, and replaced by a new instance after
        /// each Hide.
        /// </summary>
        private static StepFocusBar _one;

        private Window _w;
        private Border _root;
        private TextBlock _cap;
        private DispatcherTimer _tick;
        /// <summary>
        /// Last accepted DPI scale; stays 1.0 until GetDpi returns a value between 0.1 and 10, and
        /// keeps its previous value when a later read is out of range or fails.
        /// </summary>
        private double _dpi = 1.0;
        private Action<string> _act;
        private int _no;
        private Point3d _anchor;           // 蓝框矩形左下角（世界坐标）
        /// <summary>
        /// Reposition does nothing while this is false; Show sets it and CloseIt clears it.
        /// </summary>
        private bool _hasAnchor;
        /// <summary>
        /// Kept per instance, so each new bar after a Hide may write the fallback message once
        /// more.
        /// </summary>
        private bool _posFailWarned;
        private TextBox _sepBox;           // 条上的"距离"输入框 —— 改后 Enter 即时生效
        private Action<double> _setSep;
        /// <summary>
        /// Last value known from outside or committed here; CommitSepBox compares against it and
        /// hands it back to SetSepText when input is rejected.
        /// </summary>
        private double _lastSep;
        /// <summary>
        /// True only while SetSepText writes the box, so that write neither marks the box dirty nor
        /// runs a commit.
        /// </summary>
        private bool _suppress;
        private bool _dirty;               // 用户正在框里打字、且还没提交 → 外部带来的旧值到了也不顶他
        /// <summary>
        /// Set the first time the box asks for input; the window then stays focusable until
        /// CloseIt.
        /// </summary>
        private bool _typingArmed;

        private const int TickMs = 250;
        private const double OffX = 14.0;  // 条左上角到蓝框左下角 的偏移（向右）
        private const double OffY = 34.0;  //                          （向上）

        /// 显示 / 更新条：sep = 这一步此刻的板件距离，setSep = 在条上改距离后的真实写回动作。
        internal static void Show(int no, Point3d anchor, Action<string> act, double sep, Action<double> setSep) {
            // Every failure is swallowed, so a caller never sees an exception; the bar may simply
            // not appear.
            try {
                if (_one == null) _one = new StepFocusBar();
                _one._no = no; _one._anchor = anchor; _one._hasAnchor = true; _one._act = act;
                _one._setSep = setSep;
                // The window must exist first, because SetSepText and Reposition both return early
                // while the box or window is null.
                _one.EnsureWindow();
                _one.SetSepText(sep);
                _one.Reposition();
            } catch { }
        }

        /// 距离被别处改了 → 只刷这一个框的显示，改过但还没生效的不顶掉。
        internal static void PushSep(double v) { try { if (_one != null) _one.SetSepText(v); } catch { } }

        internal static void Hide() {
            StepFocusBar one = _one;
            // The shared reference is cleared before closing, so a Show triggered during the close
            // builds a new bar instead of reusing this one.
            _one = null;
            if (one == null) return;
            try { one.CloseIt(); } catch { }
        }

        private void EnsureWindow() {
            // Built once per instance; later Show calls only refresh the text and the position.
            if (_w != null) return;
            _cap = new TextBlock {
                Text = "", FontSize = 11, Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 6, 0)
            };
            StackPanel bar = new StackPanel { Orientation = Orientation.Horizontal };
            bar.Children.Add(_cap);
            bar.Children.Add(MkBtn("转Z", "绕 Z 轴把这一步整体转 90°（面板行末「转Z」同一个动作）", "rotZ"));
            bar.Children.Add(MkBtn("转X", "绕 X 轴把这一步整体转 90°（面板行末「转X」同一个动作）", "rotX"));
            bar.Children.Add(MkBtn("转Y", "绕 Y 轴把这一步整体转 90°（面板行末「转Y」同一个动作）", "rotY"));
            bar.Children.Add(MkBtn("距 -50", "板件让开距离减少 50mm，并按新距离重做这一步", "sepDown"));

            // 距离输入框：改这里 + Enter（或点到别处），就按新距离重做这一步。
            _sepBox = new TextBox {
                Width = 58, FontSize = 11, Padding = new Thickness(2, 1, 2, 1), Margin = new Thickness(2, 0, 2, 0),
                TextAlignment = System.Windows.TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText), Background = LorvitorPaletteKit.Br("#1E2530"),
                BorderBrush = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBorder), BorderThickness = new Thickness(1),
                ToolTip = "这一步的板件让开距离（mm）。改完按回车、或点到别处就立刻按新距离重做这一步。\n下限 1mm；留空 / 看不懂的数字会退回原值，图上什么都不动。",
                Focusable = true
            };
            // 用户用鼠标点一下这个框时才去拿输入焦点 —— 平时一律不抢。
            _sepBox.PreviewMouseLeftButtonDown += (s, e) => ArmTyping();
            // Keyboard focus can also arrive without a mouse press, so both paths arm typing;
            // ArmTyping ignores repeats.
            _sepBox.GotKeyboardFocus += (s, e) => ArmTyping();
            // Programmatic writes run under _suppress, so only user edits set the dirty flag.
            _sepBox.TextChanged += (s, e) => { if (!_suppress) _dirty = true; };
            _sepBox.KeyDown += OnSepBoxKeyDown;
            // Leaving the box also commits, with fromEnter false so the text is not reselected.
            _sepBox.LostKeyboardFocus += (s, e) => CommitSepBox(false);
            bar.Children.Add(_sepBox);
            bar.Children.Add(MkBtn("距 +50", "板件让开距离增加 50mm，并按新距离重做这一步", "sepUp"));
            bar.Children.Add(MkBtn("×", "收起这条悬浮条（原面板行末的按钮一个都没少，随时还能用）", "close"));

            _root = new Border {
                Background = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBg), BorderBrush = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexAccent),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 3, 4, 3), Opacity = 0.96
            };
            _root.Child = bar;
            _w = new Window {
                WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent, ShowInTaskbar = false,
                ShowActivated = false, Focusable = false, ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight, Topmost = false, Content = _root,
                Title = "Peltaren 步骤操作条"
            };
            try {
                System.IntPtr cad = IntPtr.Zero;
                try { cad = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
                // Owning the bar ties it to the CAD main window; if the handle cannot be read, the
                // bar just has no owner.
                if (cad != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(_w).Owner = cad;
            } catch { }
            // 距离框外任意位置可按下拖动（按在距离框里不拖；Click 由 Button 自己认）
            try {
                _root.MouseLeftButtonDown += (s, e) => {
                    try {
                        // Presses inside the box are left for caret placement and text selection,
                        // which DragMove would otherwise swallow.
                        if (IsInsideSepBox(e.OriginalSource as DependencyObject)) return;
                        if (_w != null) _w.DragMove();
                    } catch { }
                };
            } catch { }
            // If showing fails, the window is discarded and no timer starts, so the next Show
            // tries to build it again.
            try { _w.Show(); } catch { _w = null; return; }
            _tick = new DispatcherTimer(DispatcherPriority.Background) { Interval = System.TimeSpan.FromMilliseconds(TickMs) };
            _tick.Tick += (s, e) => Reposition();
            try { _tick.Start(); } catch { }
        }

        private Button MkBtn(string text, string tip, string kind) {
            // Focusable false keeps a click from pulling keyboard focus away from the drawing
            // editor.
            Button b = new Button {
                Content = text, FontSize = 11, Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(2, 0, 2, 0),
                MinWidth = 0, Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText), Background = LorvitorPaletteKit.Br("#1E2530"),
                BorderBrush = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBorder), BorderThickness = new Thickness(1),
                ToolTip = tip, Cursor = System.Windows.Input.Cursors.Hand, Focusable = false
            };
            b.Click += (s, e) => {
                // The action and step number are read before the callback runs, because the
                // callback may call Show or Hide and replace them.
                Action<string> fire = _act; int keepNo = _no;
                // 「×」收起在这里做（不依赖调用方回调）；别的转动作调完不清空——
                // 同一个锚点接着按"转X"再"转Y"是正常用法。
                if (string.Equals(kind, "close", StringComparison.Ordinal)) { Hide(); return; }
                if (fire == null) return;
                try { fire(kind); } catch { }
                // If the callback called Show with a different number, this overwrites it with the
                // number from before the click.
                _no = keepNo;                 // 条这边保住步号，紧接着再按能继续
            };
            return b;
        }

        // ═ 距离框行为 ═
        private void ArmTyping() {
            if (_w == null || _typingArmed) return;
            _typingArmed = true;
            // The window starts non-focusable and is not activated when shown; only here does it
            // become activatable, so the box can receive typed keys.
            try { _w.Focusable = true; _w.ShowActivated = true; _w.Activate(); } catch { }
        }

        private bool IsInsideSepBox(DependencyObject d) {
            try {
                // Walks up the visual parents from the pressed element; meeting a non-Visual
                // element ends the search with false.
                while (d != null) {
                    if (ReferenceEquals(d, _sepBox)) return true;
                    System.Windows.Media.Visual v = d as System.Windows.Media.Visual;
                    if (v == null) return false;
                    d = System.Windows.Media.VisualTreeHelper.GetParent(v);
                }
            } catch { }
            return false;
        }

        private void OnSepBoxKeyDown(object s, System.Windows.Input.KeyEventArgs e) {
            try {
                // Enter is marked handled so it goes no further, and the commit reselects the
                // text.
                if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; CommitSepBox(true); return; }
                if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; SetSepText(_lastSep); }
            } catch { }
        }

        private void CommitSepBox(bool fromEnter) {
            if (_suppress || _sepBox == null) return;
            // Zero, negative, blank and unparsable text all count as not ok.
            double v; bool ok = TryParseSep(_sepBox.Text, out v) && v > 0.0;
            if (!ok) { SetSepText(_lastSep); return; }
            // Same value within 1e-9: nothing is sent, the dirty flag drops and the text is
            // rewritten in canonical form, so a typed 200.0 becomes 200.
            if (Math.Abs(v - _lastSep) < 1e-9) { _dirty = false; SetSepText(_lastSep); return; }
            Action<double> set = _setSep;
            if (set == null) { SetSepText(_lastSep); return; }
            // The new value is recorded before the setter runs, so a PushSep from inside that
            // setter wins. Example: _lastSep 200, typed 250, and set(250) runs once.
            _dirty = false; _lastSep = v;
            try { set(v); } catch { }
            if (fromEnter) { try { _sepBox.SelectAll(); } catch { } }
        }

        private static bool TryParseSep(string s, out double v) {
            v = 0.0;
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Trim(); if (s.Length == 0) return false;
            // 先按本机区域读，再按点小数读；都不认就当看不懂 → 退回原值。
            if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out v)) return true;
            if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) return true;
            return false;
        }

        private void SetSepText(double v) {
            if (_sepBox == null) return;
            _lastSep = v;
            // The value is already recorded above, so a later rejected entry still refers to it.
            if (_dirty) return;                                  // 用户正在改，外部来的旧值不顶他
            // Invariant format with at most two decimals: 123.456 shows as 123.46, and 50 as 50.
            string t = v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            if (string.Equals(_sepBox.Text, t, StringComparison.Ordinal)) return;
            _suppress = true;
            try { _sepBox.Text = t; } catch { } finally { _suppress = false; }
        }

        private void CloseIt() {
            // The timer is stopped first so no pending tick works on the window during or after
            // Close.
            try { if (_tick != null) _tick.Stop(); } catch { }
            _tick = null;
            try { if (_w != null) _w.Close(); } catch { }
            _w = null; _root = null; _cap = null; _act = null;
            _sepBox = null; _setSep = null;
            _dirty = false; _typingArmed = false;
            _hasAnchor = false;
        }

        private void Reposition() {
            if (_w == null || !_hasAnchor) return;
            try {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active drawing there is no view to follow, so the bar closes itself.
                if (doc == null) { Hide(); return; }
                System.Windows.Point sp;
                try {
                    // The second argument selects the current viewport; the result is in physical
                    // pixels.
                    sp = doc.Editor.PointToScreen(_anchor, 1);
                } catch {
                    FallbackPlace();
                    if (!_posFailWarned) {
                        _posFailWarned = true;
                        try { doc.Editor.WriteMessage("\n[步骤操作条] 这一版取不到蓝框的屏幕坐标，已把操作条放到 CAD 窗口左上角。按面板行末的按钮功能完全一样。\n"); }
                        catch { }
                    }
                    return;
                }
                // 跟随系统 DPI（PointToScreen 给的是物理像素，要换成 WPF 逻辑单位）
                try {
                    System.Windows.DpiScale ds = System.Windows.Media.VisualTreeHelper.GetDpi(_w);
                    // The horizontal scale is used for both axes.
                    if (ds.DpiScaleX > 0.1 && ds.DpiScaleX < 10.0) _dpi = ds.DpiScaleX;
                } catch { }
                // Example: physical (1500, 900) at scale 1.5 gives (1000, 600), and the offsets
                // then give (1014, 566).
                double x = sp.X / _dpi + OffX;
                double y = sp.Y / _dpi - OffY;
                // 别把条甩出虚拟屏外
                try {
                    double vw = SystemParameters.VirtualScreenWidth, vh = SystemParameters.VirtualScreenHeight;
                    double vl = SystemParameters.VirtualScreenLeft, vt = SystemParameters.VirtualScreenTop;
                    // Keeps at least 80 units of width and 40 of height inside the right and
                    // bottom edges; a size of 100 or less skips that clamp.
                    if (vw > 100.0 && x > vl + vw - 80.0) x = vl + vw - 80.0;
                    if (vh > 100.0 && y > vt + vh - 40.0) y = vt + vh - 40.0;
                    if (x < vl) x = vl;
                    if (y < vt) y = vt;
                } catch { }
                _w.Left = x; _w.Top = y;
                if (_cap != null) _cap.Text = "第 " + _no + " 步";
                try { if (!_w.IsVisible) _w.Show(); } catch { }
            } catch { }
        }

        private void FallbackPlace() {
            if (_w == null) return;
            try {
                // Fixed logical position used whenever the screen point cannot be computed; it is
                // set again on every failing tick.
                _w.Left = 120.0; _w.Top = 160.0;
                if (_cap != null) _cap.Text = "第 " + _no + " 步";
            } catch { }
        }
    }
}
