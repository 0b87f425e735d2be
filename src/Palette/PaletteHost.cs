/*
 * Builds and manages one AutoCAD palette set with four tabs; each tab is a content area plus a WPF
 * status footer whose height is fitted to its content. All state is static: the first show creates
 * the palette set and every page, and later shows only re-display it, dock it left and activate a
 * tab. Tab activations are mapped back to an index, which lazily loaded pages are notified about
 * and which is saved with the visibility flag when the application quits. At startup, those saved
 * values reopen the palette on an idle event once a document exists or a timeout passes. The
 * public Refresh methods forward gate, switch and card-mode changes to whichever pages exist.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ElementHost = System.Windows.Forms.Integration.ElementHost;
using static Peltaren.Palette.PaletteHost.WpfTabs;

namespace Peltaren.Palette;

public class PaletteHost
{
    /// <summary>
    /// Fixed identifier handed to the PaletteSet constructor; AutoCAD keys the set's saved size and
    /// docking on it.
    /// </summary>
    private static readonly Guid PaletteGuid = new Guid("{D4E5F6A7-8B9C-0123-CDEF-234567890124}");
    /// <summary>
    /// Null until the first show, and its null state decides between building everything and merely
    /// re-showing.
    /// </summary>
    private static PaletteSet? _paletteSet;
    /// <summary>
    /// WinForms container of the first tab; Bounds measures its screen rectangle and
    /// TryGetOverlayPx finds its screen from it.
    /// </summary>
    private static UserControl? _hostControl;
    /// <summary>
    /// Tab handles are kept so that IndexOfTab can map an activated palette back to a tab index.
    /// </summary>
    private static Autodesk.AutoCAD.Windows.Palette? _tabLibrary;
    private static Autodesk.AutoCAD.Windows.Palette? _tabMyLib;
    private static Autodesk.AutoCAD.Windows.Palette? _tabFunction;
    private static Autodesk.AutoCAD.Windows.Palette? _tabHw3D;
    private static Hw3DTabHost? _hw3dTab;
    /// <summary>
    /// Startup restore request, set by RestoreFromPreferences and consumed once by OnStartupIdle.
    /// </summary>
    private static bool _startupWantShow;
    /// <summary>
    /// Stays -1 until a tab is activated, and CaptureAndPersist saves it as it stands.
    /// </summary>
    private static int _lastActivatedTabIndex = -1;                               // 最后激活的选项卡序号
    private static int _startupWantTab = -1;
    /// <summary>
    /// MinValue means the startup wait has not begun; the first idle event stamps the current time.
    /// </summary>
    private static DateTime _idleSince = DateTime.MinValue;

    /// <summary>
    /// These indexes must match the order of the AddTab calls in CreatePaletteSet, which adds the
    /// library tab first as index 0.
    /// </summary>
    private const int MyLibTabIndex = 1;
    private const int FunctionTabIndex = 2;
    private const int Hw3DTabIndex = 3;
    /// <summary>
    /// Height in DIP assumed when the footer measures 1 DIP or less, for example before it has
    /// loaded.
    /// </summary>
    private const double FooterFallbackDip = 80d;

    // The WPF-typed page state has a class of its own (reached through `using static`): a class whose fields
    // name WPF types cannot load where WPF is absent (Mono), and the start needs PaletteHost to load.
    internal static class WpfTabs
    {
        internal static PaletteView? _view;
        internal static MyLibraryPanel? _myLibView;
        internal static FunctionPanel? _funcView;
        internal static readonly List<StatusFooter> _footers = new List<StatusFooter>();
    }
    private static readonly System.Drawing.Color FooterShellColor = System.Drawing.Color.FromArgb(33, 40, 48);
    /// <summary>
    /// Diagnostic text rewritten by each FooterHeightPx call and quoted in the height-change
    /// message of SyncFooterHeight.
    /// </summary>
    private static string _lastFooterNote = "";

    /// <summary>
    /// Bounds is an instance property, so TryGetOverlayPx reads it through this single instance.
    /// </summary>
    public static PaletteHost Instance { get; } = new PaletteHost();

    /// <summary>刷新面板内所有闸门状态（公式加载成功后调用）</summary>
    public static void RefreshAllPanelGates()
    {
        // Each page call has its own try, so a failure in one page still lets the others and the
        // footers refresh; before the palette is built the pages are null and are skipped.
        try { _view?.RefreshGates(); } catch { }
        try { _myLibView?.ApplyGates(); } catch { }
        try { _funcView?.ApplyGates(); } catch { }
        RefreshAllFooters();
    }

    /// <summary>刷新“我的图库”页。</summary>
    public static void RefreshMyLibraryPage()
    {
        try { _myLibView?.OnShown(); } catch { }
    }

    /// <summary>只刷新图库开关的外观。</summary>
    public static void RefreshGallerySwitchVisuals()
    {
        try { _view?.RefreshSwitchState(); } catch { }
        try { _myLibView?.RefreshLocalSwitches(); } catch { }
    }

    /// <summary>卡片模式切换后，两个页面同步套用</summary>
    public static void RefreshCardModeEverywhere()
    {
        try { _view?.ApplyCardModeLocal(); } catch { }
        try { _myLibView?.ApplyCardModeLocal(); } catch { }
    }

    // ==================== 底部状态条 ====================

    /// <summary>刷新所有选项卡上的底栏</summary>
    public static void RefreshAllFooters()
    {
        // The list holds one footer per added tab, and each refresh is caught on its own so one
        // failing footer does not stop the rest.
        for (int _i = 0; _i < _footers.Count; _i++)
        {
            try { if (_footers[_i] != null) _footers[_i].Refresh(); } catch { }
        }
    }

    /// <summary>给状态条挂上“关于 / 授权 / 更新”点击事件（先摘后挂，防重复）</summary>
    private static void WireFooter(StatusFooter footer)
    {
        if (footer == null) return;
        try
        {
            // Removing before adding leaves exactly one subscription per event, even if this runs
            // more than once for the same footer.
            footer.AboutClicked -= OnFooterAbout;
            footer.LicenseClicked -= OnFooterLicense;
            footer.UpdateClicked -= OnFooterUpdate;
            footer.AboutClicked += OnFooterAbout;
            footer.LicenseClicked += OnFooterLicense;
            footer.UpdateClicked += OnFooterUpdate;
            footer.Refresh();
        }
        catch { }
    }

    private static void OnFooterAbout(object? sender, EventArgs e)
    {
        try
        {
            // Dialogs open through the library page's view, so nothing opens if the palette has
            // not been created.
            var _v = View;
            if (_v != null) _v.ShowAboutDialog();
        }
        catch { }
    }

    private static void OnFooterLicense(object? sender, EventArgs e)
    {
        try
        {
            var _v = View;
            if (_v != null) _v.ShowLicenseDialog();
        }
        catch { }
    }

    private static void OnFooterUpdate(object? sender, EventArgs e)
    {
        try
        {
            var _v = View;
            if (_v != null) _v.ShowAboutDialogAndCheckUpdate();
        }
        catch { }
    }

    public static PaletteView? View
    {
        get { return _view; }
    }

    public static Hw3DTabHost? Hw3DHost
    {
        get { return _hw3dTab; }
    }

    /// <summary>面板内容区在屏幕上的矩形；宿主句柄未建时退回主屏工作区</summary>
    public System.Drawing.Rectangle Bounds
    {
        get
        {
            try
            {
                // Before the host handle exists the control has no screen position, so the primary
                // screen's work area is returned instead; TryGetOverlayPx recognises that fallback
                // by its width.
                if (_hostControl != null && _hostControl.IsHandleCreated)
                    return _hostControl.RectangleToScreen(_hostControl.ClientRectangle);
            }
            catch { }
            return System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
        }
    }

    public void ToggleTopMost(bool topmost)
    {
    }

    /// <summary>计算面板挡住绘图区的像素宽度。
    /// 拿到有效值时返回 true，拿不到返回 false。
    /// onLeft 按面板中心点落在屏幕哪一侧来判。</summary>
    public static bool TryGetOverlayPx(out int widthPx, out bool onLeft)
    {
        // The outputs and the note are reset first, so every early return leaves defined values.
        widthPx = 0;
        onLeft = true;
        LastOverlayNote = "";
        try
        {
            if (_paletteSet == null) { LastOverlayNote = "面板未创建"; return false; }
            if (!_paletteSet.Visible) { LastOverlayNote = "面板没显示"; return false; }
            // 停靠在左右两侧时绘图区已经让位，不再扣除。
            Autodesk.AutoCAD.Windows.DockSides _dock = _paletteSet.Dock;
            // A palette docked left or right already narrows the drawing area, so no overlay width
            // is reported.
            if (_dock == Autodesk.AutoCAD.Windows.DockSides.Left || _dock == Autodesk.AutoCAD.Windows.DockSides.Right)
            {
                LastOverlayNote = "面板吸附（" + _dock.ToString() + "）⇒ 绘图区已让位，不扣";
                return false;
            }
            var _bounds = Instance.Bounds;
            var _workArea = System.Drawing.Rectangle.Empty;
            // The work area stays Empty, with width 0, if the screen lookup fails; the later
            // checks treat width 0 as unknown.
            try { _workArea = System.Windows.Forms.Screen.FromControl(_hostControl).WorkingArea; }
            catch { }
            if (_bounds.Width <= 0) { LastOverlayNote = "拿不到面板矩形"; return false; }
            // A width within 8 px of the full work area is taken as the Bounds fallback, not a
            // real palette; for example, a 1920 px work area rejects widths from 1912 px up.
            if (_workArea.Width > 0 && _bounds.Width >= _workArea.Width - 8)
            {
                // 宿主句柄还没建出来时 Bounds 回退成整块 WorkingArea，不能当成面板真有那么宽。
                LastOverlayNote = "面板矩形等于整屏（宿主句柄还没建）⇒ 不扣";
                return false;
            }
            // Example: a palette 540 px wide reports 562 px.
            widthPx = _bounds.Width + 22;  // 边距 + 阴影 + DPI 舍入缓冲
            // Left side when the palette's horizontal centre lies left of the work area's centre,
            // or when the work area is unknown; a palette spanning 100 to 640 has its centre at
            // 370, left of 960 on a 1920 px area.
            onLeft = _workArea.Width <= 0 || _bounds.Left + _bounds.Width / 2 < _workArea.Left + _workArea.Width / 2;
            if (widthPx > 4000) { widthPx = 0; LastOverlayNote = "面板宽异常 ⇒ 不扣"; return false; }  // 防止异常大值
            LastOverlayNote = "面板浮动（Dock=" + _dock.ToString() + "）在" + (onLeft ? "左" : "右") + "侧，让位 " + widthPx.ToString() + "px";
            return widthPx > 0;
        }
        catch (Exception ex)
        {
            // Outputs are reset again because the exception may have come after widthPx was
            // assigned.
            widthPx = 0; onLeft = true;
            LastOverlayNote = "判定异常：" + ex.Message;
            return false;
        }
    }

    /// <summary>最近一次 TryGetOverlayPx 的判定说明</summary>
    public static string LastOverlayNote { get; private set; } = "";

    /// <summary>显示面板</summary>
    public static void ShowPalette() { ShowPaletteCore(-1); }

    /// <summary>显示面板并跳到指定选项卡</summary>
    public static void ShowPaletteAtTab(int activateTab) { ShowPaletteCore(activateTab); }

    /// <summary>显示面板并跳到「我的图库」选项卡</summary>
    public static void ShowMyLibraryTab() { ShowPaletteCore(1); }

    /// <summary>添加一个选项卡：内容区 + 贴在最底部的常驻状态条。</summary>
    private static Autodesk.AutoCAD.Windows.Palette AddTab(string title, System.Windows.Forms.Control content)
    {
        // Wraps the given content in a panel with an ElementHost holding a new WPF footer,
        // registers the footer and wires its clicks; _paletteSet must already exist when this is
        // called.
        var footer = new StatusFooter();
        var footerHost = new ElementHost
        {
            Child = footer,
            Dock = DockStyle.Bottom,
            BackColor = Color.FromArgb(30, 39, 49),
        };

        // 把宿主高度对准状态条内容所需高度：建好时、尺寸变化时、状态条装载时各校正一次。
        bool _inSync = false;  // 防止重入
        // The flag stops a height change from re-entering through SizeChanged while
        // SyncFooterHeight is itself setting host.Height.
        Action _syncFooter = () =>
        {
            if (_inSync) { return; }
            _inSync = true;
            try { SyncFooterHeight(footerHost, footer, false); }
            finally { _inSync = false; }
        };
        // The first sizing uses whatever can be measured before the host has a handle or the
        // footer has loaded.
        _syncFooter();
        footerHost.HandleCreated += (s, e) => _syncFooter();
        footerHost.SizeChanged += (s, e) => _syncFooter();
        // Once the footer has loaded its real width is known, so sizing is redone with announce
        // set; this handler raises the guard itself and runs regardless of the guard's state.
        footer.Loaded += (s, e) =>
        {
            _inSync = true;
            try { SyncFooterHeight(footerHost, footer, announce: true); }
            finally { _inSync = false; }
        };

        var panel = new UserControl
        {
            BackColor = Color.FromArgb(33, 40, 48),
        };
        // WinForms docks the last-added control first, so the footer claims its bottom strip
        // before the Fill content takes the rest; reversing the two Adds would let the content
        // cover the footer.
        content.Dock = DockStyle.Fill;
        panel.Controls.Add(content);  // 先放 content(Fill)，再放 footerHost(Bottom)
        panel.Controls.Add(footerHost);

        // The position of this call among the AddTab calls decides the tab index that the tab
        // constants refer to.
        var tab = _paletteSet!.Add(title, panel);
        _footers.Add(footer);
        WireFooter(footer);
        return tab;
    }

    /// <summary>状态条应占的设备像素高度：内容 DIP 高 × 折算系数。</summary>
    private static int FooterHeightPx(ElementHost host, StatusFooter footer)
    {
        // The scale from FooterScale turns the host width into DIP, the footer is measured at that
        // width, and its desired height is turned back into pixels.
        double _scale = FooterScale(host, footer);

        double _wDip = 0;
        try { _wDip = host.ClientSize.Width / _scale; } catch { _wDip = 0; }

        double _hDip = 0;
        try
        {
            // A width of 8 DIP or less counts as unknown, and the footer is then measured with
            // unbounded width.
            footer.Measure(new System.Windows.Size(_wDip > 8 ? _wDip : double.PositiveInfinity, double.PositiveInfinity));
            _hDip = footer.DesiredSize.Height;
        }
        catch { }
        if (_hDip <= 1) _hDip = FooterFallbackDip;

        // Example: 52 DIP at a scale of 1.5 gives ceil(78) + 6 = 84 px; any result below 20 px is
        // raised to 20.
        int _heightPx = (int)Math.Ceiling(_hDip * _scale) + 6;  // 向上取整再留 6px 余量
        if (_heightPx < 20) _heightPx = 20;
        try
        {
            // Only the diagnostic note is built here; a failure does not change the returned
            // height.
            int _dpi = 96;
            try { _dpi = host.DeviceDpi; } catch { }
            int _clientWidthPx = 0;
            try { _clientWidthPx = host.ClientSize.Width; } catch { }
            double _footerWidthDip = 0;
            try { _footerWidthDip = footer.ActualWidth; } catch { }
            _lastFooterNote = "内容 " + _hDip.ToString("0.#") + " DIP × 缩放 " + _scale.ToString("0.###") + "（客户宽 " + _clientWidthPx.ToString() + "px ÷ 状态条宽 " + _footerWidthDip.ToString("0.#") + "DIP；DeviceDpi=" + _dpi.ToString() + "） ⇒ 应占 " + _heightPx.ToString() + "px";
        }
        catch { }
        return _heightPx;
    }

    /// <summary>折算系数 = 宿主客户宽 / 状态条实际宽；拿不到时退回 DeviceDpi/96。</summary>
    private static double FooterScale(ElementHost host, StatusFooter footer)
    {
        // The scale is pixels per DIP measured directly: for example, a 330 px host client over a
        // 220 DIP footer gives 1.5.
        double _scale = 0;
        try
        {
            double _hostWidthPx = host.ClientSize.Width;
            double _footerWidthDip = footer.ActualWidth;
            if (_hostWidthPx > 8 && _footerWidthDip > 8) _scale = _hostWidthPx / _footerWidthDip;
        }
        catch { }
        // Ratios outside (0.5, 4] count as unusable, as when the footer is not laid out yet, and
        // DeviceDpi/96 is used instead; 144 DPI gives 1.5.
        if (_scale <= 0.5 || _scale > 4.0)
        {
            try { _scale = host.DeviceDpi / 96.0; } catch { _scale = 1.0; }
        }
        // If even the DPI ratio is out of range 1.0 is used, so the result always lies in (0.5,
        // 4].
        if (_scale <= 0.5 || _scale > 4.0) _scale = 1.0;
        return _scale;
    }

    /// <summary>把 ElementHost 的高度对准 StatusFooter 需要的高度（最多校正 3 轮）；
    /// announce 为 true 且高度确有变化时在命令行提示。</summary>
    private static void SyncFooterHeight(ElementHost host, StatusFooter footer, bool announce = false)
    {
        if (host == null || footer == null) return;
        // The starting height is kept to decide afterwards whether a change is announced.
        int _htStart;
        try { _htStart = host.Height; }
        catch { return; }
        // Up to three passes are made because setting the height lays out the footer again, which
        // can change its measurement.
        for (int _pass = 0; _pass < 3; _pass++)
        {
            int _targetPx = FooterHeightPx(host, footer);
            int _currentPx;
            try { _currentPx = host.Height; }
            catch { return; }
            // The height is accepted when the host is at most 1 px shorter or at most 10 px taller
            // than the target; a target of 84 accepts 83 to 94 and resizes at 82 or 95.
            if (_targetPx - _currentPx < 2 && _currentPx - _targetPx <= 10) break;
            try { host.Height = _targetPx; host.PerformLayout(); footer.UpdateLayout(); }
            catch { break; }
        }
        // 按最新尺寸再复算一次
        try { FooterHeightPx(host, footer); }
        catch { }
        if (announce)
        {
            try
            {
                int _htAfter = host.Height;
                // Only changes of 2 px or more are reported, and only when there is an active
                // document to print to.
                if (Math.Abs(_htAfter - _htStart) >= 2)
                {
                    var _doc = Application.DocumentManager.MdiActiveDocument;
                    _doc?.Editor.WriteMessage("\n[ peltaren ] 状态条高度自校正：" + _htStart.ToString() + "px → " + _htAfter.ToString() + "px（" + _lastFooterNote + "）");
                }
            }
            catch { }
        }
    }

    private static void ShowPaletteCore(int activateTab)
    {
        try
        {
            // 强制 FILEDIA=1，选文件时用系统对话框而不是命令行输路径。
            try { Application.SetSystemVariable("FILEDIA", 1); } catch { }
            // The first call builds the palette set; later calls only show it, dock it left again
            // and switch tab.
            if (_paletteSet == null)
                CreatePaletteSet(activateTab);
            else
            {
                _paletteSet.Visible = true;
                _paletteSet.Dock = Autodesk.AutoCAD.Windows.DockSides.Left;
                try { ApplyTab(activateTab); }
                catch { }
            }
        }
        catch (Exception ex)
        {
            // Any failure, including one thrown while building pages in CreatePaletteSet, ends in
            // this single alert.
            Application.ShowAlertDialog("peltaren 面板打开失败: " + ex.Message);
        }
    }

    // 建面板与四页：单独成方法，WPF 不在（Mono）时 ShowPaletteCore 的 catch 照样接得住
    private static void CreatePaletteSet(int activateTab)
    {
                // Order matters: the palette set must exist before AddTab, and tabs are added in
                // index order 0 to 3 to match the tab constants.
                _hostControl = new System.Windows.Forms.UserControl
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    BackColor = System.Drawing.Color.FromArgb(33, 40, 48),
                };
                _view = new PaletteView { Name = "PaletteView" };
                var _host = new ElementHost
                {
                    Child = _view,
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    BackColorTransparent = false,
                };
                _hostControl.Controls.Add(_host);

                _paletteSet = new Autodesk.AutoCAD.Windows.PaletteSet("LORVITOR CAD家具制图插件", "PELTAREN", PaletteGuid)
                {
                    Style = PaletteSetStyles.ShowPropertiesMenu
                          | PaletteSetStyles.ShowAutoHideButton
                          | PaletteSetStyles.ShowCloseButton
                          | PaletteSetStyles.Snappable,
                    MinimumSize = new System.Drawing.Size(460, 480),
                    Size = new System.Drawing.Size(660, 700),
                    TitleBarLocation = PaletteSetTitleBarLocation.Left,
                };
                // 初始不显示，布局完成后再显示并停靠。
                _paletteSet.Visible = false;
                try { LorvitorPaletteKit.WatchTextFocus(_paletteSet); } catch { }

                _tabLibrary = AddTab("五 金 图 库", _hostControl);

                // 第二页：我的图库
                _myLibView = new MyLibraryPanel();
                var _myLibHostHost = new System.Windows.Forms.UserControl
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    BackColor = System.Drawing.Color.FromArgb(33, 40, 48),
                };
                var _myLibHost = new ElementHost
                {
                    Child = _myLibView,
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    BackColorTransparent = false,
                };
                _myLibHostHost.Controls.Add(_myLibHost);
                _tabMyLib = AddTab("我 的 图 库", _myLibHostHost);

                // 第三页：功能按钮
                var _funcPanel = new FunctionPanel();
                _funcView = _funcPanel;
                var _funcHostHost = new System.Windows.Forms.UserControl
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    BackColor = System.Drawing.Color.FromArgb(33, 40, 48),
                };
                var _funcHost = new ElementHost
                {
                    Child = _funcPanel,
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    BackColorTransparent = false,
                };
                _funcHostHost.Controls.Add(_funcHost);
                _tabFunction = AddTab("功 能 按 钮", _funcHostHost);

                // 第四页：三维五金（WebView2）。缺组件时这一页显示提示，其余三页照常可用。
                try
                {
                    // If the fourth page cannot be built, a label tab with the same title takes
                    // its place, so the palette keeps four tabs and index 3 stays valid; _hw3dTab
                    // is left null, so OnShown and OnHidden are skipped.
                    _hw3dTab = new Hw3DTabHost();
                    _tabHw3D = AddTab("三 维 五 金", _hw3dTab);
                } catch (Exception _e3)
                {
                    _hw3dTab = null;
                    var _tip3 = new System.Windows.Forms.Label
                    {
                        Dock = System.Windows.Forms.DockStyle.Fill,
                        TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                        ForeColor = System.Drawing.Color.FromArgb(230, 237, 243),
                        BackColor = System.Drawing.Color.FromArgb(33, 40, 48),
                        Text = "三维五金这一页需要 WebView2 组件\n\n"
                             + "缺的是：Microsoft.Web.WebView2.Core.dll ／ WebView2Loader.dll\n\n"
                             + "· 把插件更新到最新版（新版的安装包里已带上这两个文件）\n"
                             + "· 若已是最新版，请再装一次 Microsoft Edge WebView2 运行时\n\n"
                             + "（其余页面不受影响，可以正常使用）",
                    };
                    _tabHw3D = AddTab("三 维 五 金", _tip3);
                    try
                    {
                        var _doc3 = Application.DocumentManager.MdiActiveDocument;
                        if (_doc3 != null) _doc3.Editor.WriteMessage("\n[ peltaren ] 三维五金页没能建起来：" + _e3.Message + "\n  ⇒ 缺 WebView2 组件（Microsoft.Web.WebView2.Core.dll ／ WebView2Loader.dll）。其余页面不受影响。");
                    }
                    catch { }
                }

                // 用户点选项卡时触发
                try { _paletteSet.PaletteActivated += OnPaletteActivated; } catch { }

                // 推迟到布局完成后再显示、停靠并切到指定页。
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (System.Action)(() =>
                {
                    // This runs at Loaded dispatcher priority, after pending layout, so the
                    // palette appears already laid out; activateTab is captured from the call that
                    // created the set.
                    try { _paletteSet.Visible = true; _paletteSet.Dock = Autodesk.AutoCAD.Windows.DockSides.Left; }
                    catch { }
                    try { ApplyTab(activateTab); }
                    catch { }
                }));
    }

    /// <summary>隐藏面板</summary>
    public static void HidePalette()
    {
        try
        {
            if (_paletteSet != null)
                _paletteSet.Visible = false;
        }
        catch { }
    }

    /// <summary>切换面板显示/隐藏</summary>
    public static void TogglePalette()
    {
        try
        {
            // A palette that was never created or is hidden gets shown; a visible one gets hidden.
            if (_paletteSet == null || !_paletteSet.Visible)
            {
                ShowPalette();
            }
            else
            {
                HidePalette();
            }
        }
        catch (Exception ex)
        {
            Application.ShowAlertDialog("peltaren 命令执行失败: " + ex.Message);
        }
    }

    /// <summary>用户点了选项卡时触发：记下当前页，离开三维五金页时通知其隐藏，并通知新页已显示。</summary>
    private static void OnPaletteActivated(object? sender, Autodesk.AutoCAD.Windows.PaletteActivatedEventArgs? e)
    {
        try
        {
            // An unrecognised palette gives -1 and is ignored, which leaves the recorded index
            // unchanged.
            int _idx = IndexOfTab(e?.Activated);
            if (_idx >= 0)
            {
                _lastActivatedTabIndex = _idx;
                // OnHidden is sent on every activation of another known tab, not only when leaving
                // the 3D tab.
                if (_idx != Hw3DTabIndex)
                {
                    try { if (_hw3dTab != null) _hw3dTab.OnHidden(); } catch { }
                }
                NotifyTabShown(_idx);
            }
        }
        catch { }
    }

    /// <summary>切页时通知需要懒加载的选项卡：1=我的图库，3=三维五金</summary>
    private static void NotifyTabShown(int idx)
    {
        // Only tabs 1 and 3 react here; activating tab 0 or tab 2 does nothing.
        if (idx == MyLibTabIndex)   // 第 2 页：我的图库
        {
            try { if (_myLibView != null) _myLibView.OnShown(); }
            catch { }
            return;
        }
        if (idx == Hw3DTabIndex)   // 第 4 页：三维五金
        {
            try { if (_hw3dTab != null) _hw3dTab.OnShown(); }
            catch { }
        }
    }

    // 判断选项卡是第几页：先按引用判，再按名称判。
    private static int IndexOfTab(Autodesk.AutoCAD.Windows.Palette? p)
    {
        if (p == null) return -1;
        try
        {
            // References are compared first, and the name comparison below is reached only when no
            // stored tab is the same object.
            if (_tabLibrary != null && ReferenceEquals(p, _tabLibrary)) return 0;
            if (_tabMyLib != null && ReferenceEquals(p, _tabMyLib)) return MyLibTabIndex;
            if (_tabFunction != null && ReferenceEquals(p, _tabFunction)) return FunctionTabIndex;
            if (_tabHw3D != null && ReferenceEquals(p, _tabHw3D)) return Hw3DTabIndex;
        }
        catch { }
        string? _nm = null;
        try { _nm = p.Name; } catch { }
        if (!string.IsNullOrEmpty(_nm))
        {
            try { if (_tabLibrary != null && _tabLibrary.Name == _nm) return 0; } catch { }
            try { if (_tabMyLib != null && _tabMyLib.Name == _nm) return MyLibTabIndex; } catch { }
            try { if (_tabFunction != null && _tabFunction.Name == _nm) return FunctionTabIndex; } catch { }
            try { if (_tabHw3D != null && _tabHw3D.Name == _nm) return Hw3DTabIndex; } catch { }
        }
        return -1;
    }

    /// <summary>激活指定页（索引越界时落到末页）</summary>
    private static void ApplyTab(int idx)
    {
        // A negative index, such as -1 from ShowPalette or a saved index that was never set,
        // leaves the current tab as it is.
        if (idx < 0 || _paletteSet == null) return;
        try
        {
            int _cnt = _paletteSet.Count;
            if (_cnt <= 0) return;
            // Example: index 7 with four tabs activates tab 3.
            if (idx >= _cnt) idx = _cnt - 1;
        }
        catch { return; }
        try
        {
            _paletteSet.Activate(idx);
            _lastActivatedTabIndex = idx;
            NotifyTabShown(idx);
        }
        catch { }
    }

    /// <summary>保存面板是否打开以及最后所在的页。</summary>
    public static void CaptureAndPersist()
    {
        try
        {
            // A visibility read that fails counts as closed.
            bool _open = false;
            try { _open = _paletteSet != null && _paletteSet.Visible; } catch { }
            var _prefs = Peltaren.Services.PreferencesService.Current;
            if (_prefs == null) return;
            _prefs.PanelVisibleOnExit = _open;
            // -1 is stored if no tab was activated during the session, and ApplyTab ignores it on
            // the next start.
            _prefs.LastPaletteTabIndex = _lastActivatedTabIndex;
            Peltaren.Services.PreferencesService.Save();
        }
        catch { }
    }

    /// <summary>挂上退出前采样：程序退出前保存面板状态。</summary>
    public static void HookQuitSampling()
    {
        try
        {
            // Removing before adding keeps one subscription if this is called more than once.
            try { Application.QuitWillStart -= OnQuitWillStart; } catch { }
            try { Application.QuitWillStart += OnQuitWillStart; } catch { }
        }
        catch { }
    }

    private static void OnQuitWillStart(object? sender, EventArgs e)
    {
        CaptureAndPersist();
    }

    // ==================== 偏好恢复 ====================

    /// <summary>启动恢复：上次退出时面板开着才重新打开同一页；
    /// 等到有活动文档（最多约 20 秒）再打开。</summary>
    public static void RestoreFromPreferences()
    {
        try
        {
            // The idle handler is attached even when nothing will be shown; after the wait it
            // detaches itself on its first run.
            try { Application.Idle -= OnStartupIdle; } catch { }
            try { Application.Idle += OnStartupIdle; } catch { }
            // State is reset before the preferences are read, so missing preferences or a closed
            // palette leave no pending request.
            _startupWantShow = false;
            _startupWantTab = -1;
            _idleSince = DateTime.MinValue;
            var _prefs = Peltaren.Services.PreferencesService.Current;
            if (_prefs == null) return;
            if (!_prefs.PanelVisibleOnExit) return;
            _startupWantShow = true;
            _startupWantTab = _prefs.LastPaletteTabIndex;
        }
        catch { }
    }

    private static void OnStartupIdle(object? sender, EventArgs e)
    {
        try
        {
            bool _docUp = false;
            try
            {
                var _docs = Application.DocumentManager;
                _docUp = _docs != null && _docs.MdiActiveDocument != null;
            }
            catch { }
            // The 20-second clock starts at the first idle event, not when RestoreFromPreferences
            // runs.
            if (_idleSince == DateTime.MinValue) _idleSince = DateTime.Now;
            if (!_docUp)
            {
                // Without an active document the handler keeps waiting but proceeds after 20 s; a
                // document that appears at 3 s opens the palette then, and if none appears it
                // opens at 20 s.
                if ((DateTime.Now - _idleSince).TotalSeconds < 20) return;   // 兜底
            }
            // The handler is detached and the flags are cleared before ShowPaletteAtTab, so the
            // request is handled only once.
            try { Application.Idle -= OnStartupIdle; } catch { }
            if (!_startupWantShow) return;
            int _tab = _startupWantTab;
            _startupWantShow = false;
            _startupWantTab = -1;
            ShowPaletteAtTab(_tab);
        }
        catch { }
    }
}
