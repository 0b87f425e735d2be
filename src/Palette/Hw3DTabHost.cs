/*
 * Hosts a two-pane library tab, with a WPF category list on the left of a splitter and a web view
 * of model thumbnails on the right. A hidden notice panel covers the web view when it fails. When
 * the list reports loaded models, they are cached in _lastModels, reduced to a small JSON message
 * and sent to the page, and category selections become filter messages. Messages coming back from
 * the page select a card, resend data after a reload, open a single zoom window or start a
 * background update of outdated drawings, with progress sent to the page. Tab show and hide calls
 * resume and pause the web view, and Shutdown or Dispose closes the zoom window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Peltaren.Services;
using static Peltaren.Services.Hw3DLibrary;
using WinFormsPanel = System.Windows.Forms.Panel;
using WpfIntegration = System.Windows.Forms.Integration.ElementHost;

namespace Peltaren.Palette
{
    /// <summary>3D 五金图库标签页：左侧分类列表（WPF），右侧 WebView2 缩略图网格。</summary>
    public sealed class Hw3DTabHost : UserControl
    {
        // 左侧分栏宽度：默认 120、下限 112、右侧预览下限 260。
        private const int ListWidthDefault = 120;
        private const int ListMinWidth = 112;
        private const int PreviewMinWidth = 260;
        private const string WebView2SetupUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        private readonly SplitContainer _split;
        private readonly WpfIntegration _host;        // 内嵌 WPF 的分类列表
        private readonly Hw3DWebHost _web;            // 右侧缩略图 WebView
        private readonly Hw3DPanel _view;             // 左侧分类列表
        private readonly WinFormsPanel _fallback;     // 右侧运行环境不可用时的安装引导
        private readonly Label _fallbackText;         // fallback 提示文字
        private readonly Button _fallbackBtn;         // 一键打开微软官网下载
        private bool _splitInit;                      // 左侧分栏宽度只设一次（之后保留用户拖动值）
        private Hw3DZoomWindow _zoomWin;              // 放大查看小窗（非模态，最多一个）
        private List<Model> _lastModels;              // 最近一次发给页面的 models，供小窗进入时复用
        private bool _sawReady;                       // 页面是否已 ready 过（之后再 ready 时重送数据）
        private bool _updating;                       // 防并发一键更新
        public Hw3DPanel Panel { get { return _view; } }

        /// <summary>左键点卡片时给出款 id。</summary>
        public event Action<int> CardPicked;

        /// <summary>"点 CAD 零件直挂选中件"模式开关。</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool PickPartMode
        {
            // Any exception from the list control reads as off instead of escaping to the caller.
            get { try { return _view != null && _view.PickPartMode; } catch { return false; } }
            set { try { if (_view != null) _view.PickPartMode = value; } catch { } }
        }

        /// <summary>点零件时对应的 role。</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string PickPartRole
        {
            // A null role reads back as an empty string and null writes are stored as empty, so
            // callers never get null here.
            get { try { return _view == null || _view.PickPartRole == null ? "" : _view.PickPartRole; } catch { return ""; } }
            set { try { if (_view != null) _view.PickPartRole = value ?? ""; } catch { } }
        }

        /// <summary>确认选定款时给出 model。</summary>
        public event Action<Model> PickConfirmed;

        /// <summary>转发列表确认的 model。</summary>
        private void OnPickConfirmed(Model m)
        {
            // Copying the delegate first keeps the null check and the call on the same handler set
            // if a subscriber detaches in between.
            var a = PickConfirmed;
            if (a != null) a(m);
        }

        public Hw3DTabHost()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(0x21, 0x28, 0x30);

            _web = new Hw3DWebHost { Dock = DockStyle.Fill };

            _fallbackText = new Label
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(0x21, 0x28, 0x30),
                ForeColor = Color.FromArgb(0xe6, 0xed, 0xf3),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9f),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Padding = new System.Windows.Forms.Padding(14),
                Text = "",
            };
            var inst = new Button
            {
                Dock = DockStyle.Bottom,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0x12, 0x40, 0x3A),
                ForeColor = Color.FromArgb(0xe6, 0xed, 0xf3),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9f, System.Drawing.FontStyle.Bold),
                Text = "去 安 装 WebView2（微软官方）",
                Cursor = System.Windows.Forms.Cursors.Hand,
                Visible = false,
            };
            _fallbackBtn = inst;
            // Only the border colour is guarded, so a styling failure cannot stop construction.
            try { _fallbackBtn.FlatAppearance.BorderColor = Color.FromArgb(0x2d, 0xd4, 0xbf); } catch { }
            _fallbackBtn.Click += delegate { OpenSetupPage(); };
            _fallback = new WinFormsPanel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(0x21, 0x28, 0x30) };
            _fallback.Controls.Add(_fallbackText);
            _fallback.Controls.Add(_fallbackBtn);
            _fallback.Visible = false; // 默认隐藏；运行环境不可用时显示

            _view = new Hw3DPanel();
            // ElementHost lets the WPF list sit inside a WinForms splitter panel.
            _host = new WpfIntegration
            {
                Child = _view,
                Dock = DockStyle.Fill,
                BackColorTransparent = false,
            };

            // 左右分栏：左侧默认 120、下限 112、右侧 ≥260
            _split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                BorderStyle = System.Windows.Forms.BorderStyle.None,
                SplitterWidth = 4,
                FixedPanel = FixedPanel.Panel1,
                BackColor = Color.FromArgb(0x4b, 0x55, 0x63),
            };
            // Each minimum is set separately and its failure ignored, because these setters can
            // throw when the value does not fit the splitter's current width before layout.
            try { _split.Panel1MinSize = ListMinWidth; } catch { }
            try { _split.Panel2MinSize = PreviewMinWidth; } catch { }
            _split.Panel1.BackColor = Color.FromArgb(0x16, 0x1b, 0x22);
            _split.Panel2.BackColor = Color.FromArgb(0x21, 0x28, 0x30);
            _split.Panel1.Controls.Add(_host);
            _split.Panel2.Controls.Add(_web);
            // The fallback shares Panel2 with the web view; ShowFallback brings it to the front so
            // it covers the web view.
            _split.Panel2.Controls.Add(_fallback);
            Controls.Add(_split);

            _view.DataReady += OnDataReady;
            _view.CategorySelected += OnCategorySelected;
            _web.MessageFromPage += OnPageMessage;
            _web.Failed += OnWebFailed;
            _view.PickConfirmed += OnPickConfirmed;

            // 先接好数据与消息事件，再起 WebView
            _web.NavigateLocal();

            // 句柄创建后再初始化左侧分栏
            HandleCreated += delegate
            {
                // InitSplit does nothing while the width is still zero, and any exception here is
                // swallowed.
                try { InitSplit(); } catch { }
            };
        }

        private void InitSplit()
        {
            if (_splitInit) return;
            int w = _split.Width;
            // _splitInit stays false on this path, so a later call can still apply the default
            // width.
            if (w <= 0) return; // 尚未布局
            _splitInit = true;

            int want = ListWidthDefault;                     // 默认左栏 120
            // Largest left width that still leaves the preview its minimum, e.g. width 500 and
            // splitter 4 give 500-4-260=236, so 120 is kept; width 380 gives 116, so the left pane
            // becomes 116; width 350 gives 86, raised to 112.
            int max = w - _split.SplitterWidth - PreviewMinWidth;
            if (max < ListMinWidth) max = ListMinWidth;
            if (want > max) want = max;
            if (want < ListMinWidth) want = ListMinWidth;
            // If SplitterDistance rejects the value, the splitter stays where it was.
            try { _split.SplitterDistance = want; } catch { }
        }

        private void OnDataReady(ListResult r)
        {
            try
            {
                // A null result clears the cache, so later resends and the zoom window get an
                // items array with no entries.
                _lastModels = r == null ? null : r.Models;
                _web.NavigateLocal();
                _web.SendToPage(BuildModelsJson(_lastModels));
            }
            catch { }
        }

        // 只发页面需要的字段，不把完整实体对象送到页面
        private static string BuildModelsJson(List<Model> models)
        {
            // Anonymous objects carry only the fields the page uses; a null list and a serializer
            // failure both yield a models message with no items.
            var list = new List<object>();
            OutdatedScanner scanner = null;
            // One scanner serves the whole batch; if it cannot be created, every model is reported
            // as not outdated.
            try { scanner = new OutdatedScanner(); } catch { }
            if (models != null)
            {
                foreach (Model m in models)
                {
                    if (m == null) continue;
                    var cats = new List<string>();
                    if (m.Cats != null)
                        foreach (Cat c in m.Cats)
                            if (c != null && !string.IsNullOrEmpty(c.Slug)) cats.Add(c.Slug);
                    bool localDwg = false;
                    // A model counts as local when LocalPathOf returns a non-empty path; an
                    // exception counts as not local.
                    try { localDwg = !string.IsNullOrEmpty(LocalPathOf(m)); } catch { }
                    // Only a flag is sent, not the download address itself.
                    bool dwgUrl = !string.IsNullOrEmpty(m.DwgUrl);
                    bool outdated = false;
                    string outdatedPath = "";
                    // The outdated check runs only for local drawings, so outdatedPath stays empty
                    // for models that are not on disk.
                    if (localDwg && scanner != null)
                    {
                        try { outdated = scanner.IsOutdated(m, out outdatedPath); } catch { outdated = false; }
                    }
                    list.Add(new
                    {
                        id = m.Id,
                        title = string.IsNullOrEmpty(m.Title) ? "款 #" + m.Id : m.Title,
                        slug = m.Slug,
                        cats = cats,
                        preview = m.PreviewUrl,
                        modelUp = m.ModelUp,
                        localDwg = localDwg,
                        dwgUrl = dwgUrl,
                        outdated = outdated,
                        outdatedPath = outdatedPath,
                    });
                }
            }
            try
            {
                return SimpleJson.Serialize(new { type = "models", items = list });
            }
            catch { return "{\"type\":\"models\",\"items\":[]}"; }
        }

        /// <summary>同步图库页的分类过滤（交给前端 filterBar）。</summary>
        public void SetFilter(string slug)
        {
            // A null slug is sent as an empty string.
            try { _web.SendToPage(SimpleJson.Serialize(new { type = "filter", slug = slug ?? "" })); } catch { }
        }

        /// <summary>通知页面某款已落盘本地（可带过期标记）。</summary>
        public void MarkLocal(int id, bool outdated = false)
        {
            // Ids of zero or below are ignored.
            if (id <= 0) return;
            try { _web.SendToPage(SimpleJson.Serialize(new { type = "mark", id = id, localDwg = true, outdated = outdated })); }
            catch { }
        }

        public void UpdateOutdatedAll()
        {
            // The flag blocks a second run while one is in progress; it is cleared only inside the
            // callbacks posted to the UI thread below.
            if (_updating) return;
            // The task works on the list reference captured here, even if OnDataReady replaces
            // _lastModels while it runs.
            var models = _lastModels;
            if (models == null) return;
            _updating = true;
            // An initial running message with zero counts tells the page the check has begun.
            SendUpdateProgress(0, 0, 0, 0, true, "正在核对站上版本…");
            System.Threading.Tasks.Task.Run(delegate
            {
                int total = 0, done = 0, ok = 0, fail = 0;
                try
                {
                    List<Model> cands;
                    // A scanner failure gives an empty candidate list, which ends the run at the
                    // next check.
                    try { var scanner = new OutdatedScanner(); cands = scanner.Collect(models); }
                    catch { cands = new List<Model>(); }
                    total = cands.Count;
                    if (total <= 0)
                    {
                        // With nothing to update, the page gets a stopped progress message and the
                        // flag is cleared on the UI thread.
                        PostToUi(delegate { SendUpdateProgress(0, 0, 0, 0, false, ""); _updating = false; });
                        return;
                    }
                    foreach (Model m in cands)
                    {
                        // done counts the item being started, so with 5 candidates the first
                        // message reads 1/5 before its download finishes.
                        done++;
                        string label = ""; try { label = m.Title; } catch { }
                        SendUpdateProgress(done, total, ok, fail, true, label);
                        string msg;
                        try
                        {
                            // Metadata is refreshed first, then the local drawing is ensured; an
                            // empty returned path counts as failed, a non-empty one as ok, and an
                            // exception from either call counts as failed.
                            Hw3DLibrary.RefreshOneMeta(m, out msg);
                            string r = Hw3DLibrary.EnsureLocalDwg(m, out msg);
                            if (string.IsNullOrEmpty(r)) fail++; else ok++;
                        }
                        catch { fail++; }
                    }
                }
                catch { }
                finally
                {
                    // The finally block also runs after the early return above; it resends the
                    // model list with the refreshed outdated flags, reports total/total as stopped
                    // and clears the flag.
                    PostToUi(delegate
                    {
                        try { _web.SendToPage(BuildModelsJson(_lastModels)); } catch { }
                        SendUpdateProgress(total, total, ok, fail, false, "");
                        _updating = false;
                    });
                }
            });
        }

        private void PostToUi(Action a)
        {
            if (a == null) return;
            try
            {
                // Actions arriving after disposal has begun are dropped.
                if (IsDisposed || Disposing) return;
                // From a worker thread the action is queued with BeginInvoke; on the UI thread it
                // runs at once.
                if (InvokeRequired) BeginInvoke(a);
                else a();
            }
            catch { }
        }

        private void SendUpdateProgress(int done, int total, int ok, int fail, bool running, string name)
        {
            // A null name is sent as an empty string, and serialization or send failures are
            // ignored.
            try { _web.SendToPage(SimpleJson.Serialize(new { type = "updateProgress", done = done, total = total, ok = ok, fail = fail, running = running, name = name ?? "" })); }
            catch { }
        }

        private void OnCategorySelected(string slug)
        {
            try { SetFilter(slug); } catch { }
        }

        private void OnPageMessage(Hw3DWebHost.PageMessage pm)
        {
            try
            {
                // Unknown message types have no effect, and any handler exception is swallowed so
                // a page message cannot break the host.
                if (pm == null) return;
                if (pm.Type == "pick")
                {
                    // The list selection is synced first, then CardPicked is raised with the same
                    // id.
                    try { if (_view != null) _view.SelectModelById(pm.Id); } catch { }
                    var a = CardPicked;
                    if (a != null) a(pm.Id);
                }
                else if (pm.Type == "ready")
                {
                    // 页面再次就绪 → 重送数据，首次由 OnDataReady 推送
                    if (_sawReady) _web.SendToPage(BuildModelsJson(_lastModels));
                    // The first ready sends nothing here; from the second on, the cached models
                    // are resent.
                    _sawReady = true;
                }
                else if (pm.Type == "zoomopen")
                {
                    OpenZoomWindow(pm.Id);
                }
                else if (pm.Type == "updateall")
                {
                    UpdateOutdatedAll();
                }
            }
            catch { }
        }

        /// <summary>打开放大查看小窗（非模态；复用上次 models）。</summary>
        private void OpenZoomWindow(int id)
        {
            if (id <= 0) return;
            try
            {
                // Any existing zoom window is closed first, which keeps at most one open.
                CloseZoomWindow();
                string title = null;
                try
                {
                    // The first model with a matching id supplies the title; with no match the
                    // title stays null.
                    if (_lastModels != null)
                        foreach (Model m in _lastModels)
                            if (m != null && m.Id == id) { title = m.Title; break; }
                }
                catch { }
                // The window receives the same models JSON the page gets, built from the current
                // cache.
                var win = new Hw3DZoomWindow(id, BuildModelsJson(_lastModels), title);
                win.FormClosed += delegate (object s, FormClosedEventArgs e)
                {
                    // Comparing with the sender keeps a newer window's reference when an older,
                    // replaced window finishes closing.
                    if (_zoomWin == s) _zoomWin = null;
                };
                _zoomWin = win;
                // Owner is AutoCAD's main window, or null when its handle cannot be obtained.
                win.Show(CadOwnerWindow());
            }
            catch { }
        }

        private void CloseZoomWindow()
        {
            Hw3DZoomWindow w = _zoomWin;
            // The field is cleared before Close, so the FormClosed handler finds nothing to clear
            // and a repeated call does not close the same window twice.
            _zoomWin = null;
            try { if (w != null && !w.IsDisposed) w.Close(); } catch { }
        }

        /// <summary>把 AutoCAD 主窗体当 owner，小窗始终盖在图库/CAD 之上、不被主窗遮住。</summary>
        private static IWin32Window CadOwnerWindow()
        {
            try
            {
                var mw = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow;
                // A missing window, a zero handle or any exception yields null.
                if (mw == null) return null;
                IntPtr h = mw.Handle;
                if (h == IntPtr.Zero) return null;
                return new BareWindow(h);
            }
            catch { return null; }
        }

        /// <summary>
        /// Wraps a raw window handle so it can be passed where an IWin32Window owner is required.
        /// </summary>
        private sealed class BareWindow : IWin32Window
        {
            private readonly IntPtr _h;
            public BareWindow(IntPtr h) { _h = h; }
            public IntPtr Handle { get { return _h; } }
        }

        /// <summary>右侧环境不可用：显示说明，需要装运行时则给出打开微软官方下载页的按钮。</summary>
        private void OnWebFailed(string why)
        {
            // Holds NeedsRuntimeInstall: when true the install button and a no-restart hint are
            // shown; when false the text says installing the runtime will not help.
            bool runtimeOk = false;
            try { runtimeOk = _web.NeedsRuntimeInstall; } catch { }
            ShowFallback(
                "3D 预览现在用不了\r\n\r\n" + why + "\r\n\r\n"
                + (runtimeOk
                    ? "装好之后不用重启 CAD，切到别的页再切回来即可。"
                    : "（这不是「没装 WebView2」的问题，装运行时也解决不了。）"),
                runtimeOk);
        }

        private void ShowFallback(string text, bool showInstallBtn)
        {
            try
            {
                _fallbackText.Text = text ?? "";
                _fallbackBtn.Visible = showInstallBtn;
                // Showing and raising the panel is enough to hide the web view behind it.
                _fallback.Visible = true;
                _fallback.BringToFront();
            }
            catch { }
        }

        private void OpenSetupPage()
        {
            // Opening the address through the shell hands it to the default browser; if that
            // throws, the address is shown in a message box for manual entry.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(WebView2SetupUrl) { UseShellExecute = true }); }
            catch
            {
                try { MessageBox.Show("打不开浏览器，请手动访问这个地址下载安装：\r\n\r\n" + WebView2SetupUrl, "LORVITOR 三维五金图库", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { }
            }
        }

        public void OnShown()
        {
            // The list is notified first, independently of the web view.
            try { if (_view != null) _view.OnShown(); } catch { }
            try
            {
                // Navigation and resume are skipped when the web view reports itself dead.
                if (_web != null && !_web.IsDead) { _web.NavigateLocal(); _web.Resume(); }
            }
            catch { }
        }

        public void OnHidden()
        {
            // Hiding the tab suspends the web view; OnShown resumes it.
            try { if (_web != null) _web.Suspend(); } catch { }
        }

        public void Shutdown()
        {
            // The zoom window is closed before the web view is shut down.
            CloseZoomWindow();
            try { if (_web != null) _web.Shutdown(); }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            // Other forms are touched only on explicit disposal, not from the finalizer path.
            if (disposing) CloseZoomWindow();
            base.Dispose(disposing);
        }
    }
}
