/*
 * Forms the main library page of the palette. The constructor wires services: it reuses the shared
 * HTTP client and license service, creates its own cache, sync and update services, and publishes
 * a static BlockInsertService for other pages. The manifest is fetched on the first Loaded event.
 * After that, RefreshBlockGrid filters its blocks by the current view — recent, a favorites group,
 * a category, or all — into the bound _cards collection. Selecting a card fills the six-view
 * buttons. An insert either downloads first or decrypts the cached file to a temp path, calls
 * InsertService.Insert, then deletes the temp file. The static quick parameters, display switches
 * and transient ghost preview are shared with other pages. License and permission events are
 * marshalled to the UI thread, where they refresh gates and cards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Peltaren.Models;
using Peltaren.Services;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren.Palette
{
    /// <summary>
    /// 五金图库页（面板第一页）的主体：建起插件的服务（HTTP、缓存、授权、同步、更新），
    /// 分类 / 收藏 / 最近，图块卡片的下载、预览、插入，以及给其他页共用的快捷参数与外观开关。
    /// </summary>
    public partial class PaletteView : UserControl
    {
        private readonly PeltarenHttpClient _http;
        private readonly CacheService _cache;
        private readonly LicenseService _license;
        private readonly SyncService _sync;
        private readonly PluginUpdateService _update;
        private readonly PartListService _partList = new PartListService();
        /// <summary>
        /// This stays null until a manifest loads, and the Loaded handler uses it to decide whether
        /// to fetch again. A failed first load is therefore retried on the next Loaded.
        /// </summary>
        private LibraryManifest _manifest;
        private BlockCardViewModel _selectedBlock;
        private FrameworkElement _menuCardBorder;
        /// <summary>
        /// Maps each favorites group name to the block ids in it, and starts with the default group
        /// already present.
        /// </summary>
        private Dictionary<string, List<int>> _favoriteGroups = new Dictionary<string, List<int>> { ["默认"] = new List<int>() };
        /// <summary>
        /// Holds block ids in most-recent-first order for the recent view; the order is kept when
        /// filtering.
        /// </summary>
        private List<int> _recentUsed = new List<int>();
        private string _activeFavoriteGroup = "默认";
        private bool _showFavorites, _showRecent, _aboutAutoCheckUpdate;
        private string _activeCategory;                 // null = 全部
        private PartCardService.Template _cardTemplate = new PartCardService.Template();
        private readonly ObservableCollection<BlockCardViewModel> _cards = new ObservableCollection<BlockCardViewModel>();
        private readonly ObservableCollection<ViewButtonItem> _views = new ObservableCollection<ViewButtonItem>();

        /// <summary>
        /// This is static so static helpers and other pages reach the same instance. Each
        /// constructed PaletteView replaces it.
        /// </summary>
        public static BlockInsertService InsertService { get; private set; }
        public static bool WipeoutHidden { get => _wipeoutHidden; set => _wipeoutHidden = value; }
        /// <summary>快捷参数（比例、引线…）在别处被改了：功能页据此刷新输入框。</summary>
        public static event Action QuickParamsChanged;
        /// <summary>
        /// The one transient block reference currently drawn as a preview. RefreshGhostPreview
        /// erases and disposes it before drawing a new one.
        /// </summary>
        private static Autodesk.AutoCAD.DatabaseServices.BlockReference _ghost;

        public PaletteView()
        {
            InitializeComponent();
            // 客户端与授权服务由启动（Commands.Initialize）建好，面板用同一份
            _http = Commands.Http;
            _cache = new CacheService();
            _license = LicenseService.Current;
            _sync = new SyncService(_http, _cache, _license);
            // Progress text is posted through Dispatcher.BeginInvoke, so ActionStatus is only
            // touched on the UI thread.
            _sync.OnProgress = (msg, a, b) => Dispatcher.BeginInvoke(new Action(() => ActionStatus.Text = msg));
            _update = new PluginUpdateService(_http, Commands.PluginVersion);
            InsertService = new BlockInsertService();
            BlockGrid.ItemsSource = _cards;
            ViewList.ItemsSource = _views;

            if (PreferencesService.Current == null) PreferencesService.Load();
            // A missing saved card mode falls back to "small".
            CardMode = PreferencesService.Current.LastUsed.CardMode ?? "small";
            ApplyLoadedPreferences();
            LoadFavoritesAndRecent();

            // One delegate serves five license and permission events. It posts to the dispatcher
            // and swallows any failure while refreshing every panel's gate and the card grid.
            Action gates = () => Dispatcher.BeginInvoke(new Action(() => { try { PaletteHost.RefreshAllPanelGates(); RefreshBlockGrid(); } catch { } }));
            _license.LicenseInfoChanged += gates;
            _license.LicenseInvalidated += gates;
            FeaturePermissions.Changed += gates;
            LicenseService.ExpiryBlockedChanged += gates;
            LicenseService.KickedChanged += gates;
            _license.StartMonitoring();
            FeaturePermissions.Tick();

            Loaded += async (s, e) =>
            {
                try
                {
                    // The saved width is clamped to 80–280, so 300 becomes 280 and 50 becomes 80.
                    CategoryColumn.Width = new GridLength(Math.Max(80, Math.Min(280, PreferencesService.Current.CategoryPanelWidth)));
                    ApplyCardModeLocal();
                    RefreshGates();
                    if (_manifest != null) return;   // 切页再显示时不重拉
                    await LoadManifestAsync();
                    // The update check runs only after the manifest load has been attempted.
                    await _update.CheckUpdateAsync();
                    PaletteHost.RefreshAllFooters();
                }
                catch (Exception ex) { Log("Load", ex.Message); }
            };
        }

        // ===================== 图库索引 / 分类 / 卡片 =====================

        private async Task LoadManifestAsync()
        {
            // If the fetch fails, _manifest keeps its previous value and the tree and grid are
            // still rebuilt, empty when nothing was loaded before.
            try { _manifest = await _http.GetAsync<LibraryManifest>("/library/manifest", true); }
            catch (Exception ex) { ActionStatus.Text = "图库索引没拉到：" + ex.Message + "（点「同步」重试）"; }
            BuildCategoryTree();
            RefreshBlockGrid();
        }

        private async void BtnSync_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the whole sync, and the finally block re-enables it
            // even after an exception.
            BtnSync.IsEnabled = false;
            try
            {
                // The manifest and views are replaced only when SyncAsync reports success.
                if (await _sync.SyncAsync()) { _manifest = _sync.Manifest; BuildCategoryTree(); RefreshBlockGrid(); }
            }
            finally { BtnSync.IsEnabled = true; }
        }

        /// <summary>分类 = 编码第一段（"HG-01" → "HG"）。</summary>
        private static string CategoryOf(string code)
        {
            // Null becomes "". With no dash, or a dash at index 0, the whole code is the category,
            // so "HG-01-A" gives "HG" and "-X" gives "-X".
            code = code ?? "";
            int i = code.IndexOf('-');
            return i > 0 ? code.Substring(0, i) : code;
        }

        /// <summary>
        /// Every view reads blocks through this, which gives an empty list before any manifest
        /// arrives.
        /// </summary>
        private List<BlockInfo> Blocks => _manifest?.Blocks ?? new List<BlockInfo>();

        private void BuildCategoryTree()
        {
            var dim = new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8));
            CategoryTree.Items.Clear();
            CategoryTree.Items.Add(new TreeViewItem { Header = BuildCategoryHeader("全部", Blocks.Count, Brushes.White, true, false, null), Tag = 0 });
            // The favorites count is summed over all groups, so an id kept in two groups is
            // counted twice.
            CategoryTree.Items.Add(new TreeViewItem { Header = BuildCategoryHeader("收藏", _favoriteGroups.Values.Sum(g => g.Count), Brushes.Gold, true, true, null), Tag = -1 });
            RefreshFavoritesTree();
            // Categories are listed in case-insensitive name order, each item tagged with the
            // category string.
            foreach (var g in Blocks.GroupBy(b => CategoryOf(b.Code)).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                CategoryTree.Items.Add(new TreeViewItem { Header = BuildCategoryHeader(g.Key, g.Count(), dim, false, false, g.Key), Tag = g.Key });
        }

        /// <summary>分类行：名字 + 条数；star 时前面带 ★，tip 作悬停提示。</summary>
        private object BuildCategoryHeader(string name, int count, Brush color, bool bold, bool star, string tip)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, ToolTip = tip };
            sp.Children.Add(new TextBlock { Text = (star ? "★ " : "") + name, Foreground = color, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal });
            sp.Children.Add(new TextBlock { Text = " (" + count + ")", Foreground = Brushes.Gray, FontSize = 10, VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }

        // Tag：0 = 全部，-1 = 收藏（默认组），收藏下的子项是组名，其余是分类名。
        private void CategoryTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var tvi = e.NewValue as TreeViewItem;
            if (tvi == null) return;
            // && binds tighter than ||, so this is true for the favorites root (Tag -1) or any
            // direct child of it.
            bool fav = tvi.Tag is int t && t == -1 || tvi.Parent is TreeViewItem p && p.Tag is int pt && pt == -1;
            _showRecent = false;
            _showFavorites = fav;
            // The root's Tag is an int, so `as string` is null and the default group is used.
            // Likewise, "All" (Tag 0) sets _activeCategory to null, meaning every block is shown.
            if (fav) _activeFavoriteGroup = tvi.Tag as string ?? "默认";
            else _activeCategory = tvi.Tag as string;
            RefreshBlockGrid();
        }

        /// <summary>按当前视图（最近 / 收藏组 / 分类 / 全部）重建卡片，保留选中。</summary>
        private void RefreshBlockGrid()
        {
            IEnumerable<BlockInfo> list = Blocks;
            // Recent ids that are no longer in the manifest are dropped silently.
            if (_showRecent) list = _recentUsed.Select(id => Blocks.FirstOrDefault(b => b.Id == id)).Where(b => b != null);
            else if (_showFavorites)
            {
                // An unknown group leaves ids null, which yields an empty list.
                _favoriteGroups.TryGetValue(_activeFavoriteGroup ?? "默认", out var ids);
                list = Blocks.Where(b => ids != null && ids.Contains(b.Id));
            }
            else if (_activeCategory != null) list = Blocks.Where(b => CategoryOf(b.Code) == _activeCategory);
            // int.MinValue is the "no selection" marker. The previously selected block is
            // re-selected only if it survives the new filter.
            int keep = _selectedBlock?.Id ?? int.MinValue;
            bool canDownload = FeaturePermissions.IsActivatedNow;
            _cards.Clear();
            _selectedBlock = null;
            foreach (var b in list)
            {
                var vm = new BlockCardViewModel
                {
                    Id = b.Id, Code = b.Code, Name = b.Code, CategoryId = b.Id, FileHash = b.FileHash, UpdatedAt = b.UpdatedAt,
                    Thumb2dUrl = b.Thumb2dUrl, Thumb2dViews = b.Thumb2dViews, Has2d = true, Has3d = !string.IsNullOrEmpty(b.Thumb3dUrl),
                    CanDownload = canDownload, IsCached2d = _cache.IsCached(b.Code, "2d"), IsCached3d = _cache.IsCached(b.Code, "3d"),
                };
                // Only a block whose 2D file is cached can be stale.
                bool stale = vm.IsCached2d && _cache.NeedsRefresh(b.Code, "2d", b.FileHash, b.UpdatedAt);
                // The footer follows this order: a newer version beats "downloaded", which beats
                // "double-click to download", which beats the not-activated text. The footer is
                // shown as a warning when stale or when downloading is not allowed.
                vm.CardFooter = stale ? "有新版，点「同步」" : vm.IsCached2d ? "已下载" : canDownload ? "双击下载并插入" : "激活后可下载";
                vm.CardFooterWarn = stale || !canDownload;
                vm.UpdateCardSize(CardMode);
                vm.UpdateThumbImage(_cache, true);
                if (b.Id == keep) { vm.IsSelected = true; _selectedBlock = vm; }
                _cards.Add(vm);
            }
            // The six-view buttons are cleared only when the previous selection is no longer among
            // the cards.
            if (_selectedBlock == null) _views.Clear();
            if (_showRecent) ActionStatus.Text = "最近使用：" + _cards.Count + " 个";
        }

        private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var vm = (sender as FrameworkElement)?.DataContext as BlockCardViewModel;
            if (vm == null) return;
            SelectCard(vm);
            // A double-click selects the card on the first press and inserts the 2D block on the
            // second.
            if (e.ClickCount == 2) InsertSelected("2d");
        }

        private void SelectCard(BlockCardViewModel vm)
        {
            if (_selectedBlock != null) _selectedBlock.IsSelected = false;
            _selectedBlock = vm;
            vm.IsSelected = true;
            // 六视图按钮（F/B/L/R/T/U），图取缓存里的缩略图
            _views.Clear();
            foreach (var kv in vm.Thumb2dViews ?? new Dictionary<string, string>())
            {
                // A view with an empty URL gets no path. If the bitmap fails to load, Source stays
                // null and the button keeps only its label.
                string path = string.IsNullOrEmpty(kv.Value) ? null : _cache.GetCachedThumbnailPath(kv.Value);
                ImageSource src = null;
                try { if (path != null) src = new BitmapImage(new Uri(path)); } catch { }
                _views.Add(new ViewButtonItem { View = kv.Key, Label = LeaderAngle.ViewName(kv.Key), ThumbPath = path, Source = src, BoxSize = 36 });
            }
        }

        private void ViewButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = (sender as FrameworkElement)?.DataContext as ViewButtonItem;
            if (item == null) return;
            // The chosen view is remembered for later inserts. A single click previews it, and a
            // double-click inserts with it.
            _ghostView = item.View;
            if (e.ClickCount == 2) InsertSelected("2d");
            else ShowSelectedGhostPreview(item.View);
        }

        private void BtnInsert2d_Click(object sender, RoutedEventArgs e) => InsertSelected("2d");
        private void BtnInsert3d_Click(object sender, RoutedEventArgs e) => InsertSelected("3d");

        /// <summary>已缓存就直接插，否则先下载（3D 下完再插）。</summary>
        private async void InsertSelected(string type)
        {
            // The checks run in this order: a selection, activation, then 3D availability for 3D
            // requests.
            if (_selectedBlock == null) { ActionStatus.Text = "先点选一个图块"; return; }
            if (!FeaturePermissions.IsActivatedNow) { ActionStatus.Text = FeaturePermissions.NotActivatedText; return; }
            if (type == "3d" && !_selectedBlock.Has3d) { ActionStatus.Text = "这个图块没有 3D 模型"; return; }
            // A cached file is inserted at once. A missing 3D file is downloaded first, and a
            // callback marks it cached and inserts it; a missing 2D file takes the combined
            // download-and-insert path.
            if (_cache.IsCached(_selectedBlock.Code, type)) DoInsert(type, false);
            else if (type == "3d") await Download3dAsync(type, () => { _selectedBlock.IsCached3d = true; DoInsert(type, false); });
            else await DownloadAndInsertAsync(type);
        }

        /// <summary>解密缓存的图块文件并插入当前视图（3D 无视图）；repeat = 连续放到 ESC。</summary>
        private void DoInsert(string type, bool repeat)
        {
            var vm = _selectedBlock;
            if (vm == null || InsertService == null) return;
            string path;
            // A decrypt failure is shown and logged, and the method returns before anything is
            // inserted.
            try { path = _cache.DecryptToTempFile(vm.Code, type); }
            catch (Exception ex) { ActionStatus.Text = "图块解不开：" + ex.Message; Log("Insert", vm.Code + " " + ex.Message); return; }
            try
            {
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                bool is3d = type == "3d";
                // For 3D, both the optional name argument and the view are null. A false result
                // means the user cancelled, and only successful inserts are added to recent use.
                bool ok = InsertService.Insert(InsertSource.FromCloud(vm.Code, type, is3d ? null : vm.Code), path, is3d ? null : _ghostView, repeat);
                if (ok) AddRecent(vm.Id);
                ActionStatus.Text = ok ? "已插入：" + vm.Code : "插入已取消";
            }
            catch (Exception ex) { ActionStatus.Text = "插入失败：" + ex.Message; Log("Insert", ex.ToString()); }
            finally { _cache.CleanupTempFile(path); }
        }

        private void Card_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Handled stops the right-click from bubbling to parent elements.
            e.Handled = true;
            _menuCardBorder = sender as FrameworkElement;
            var vm = _menuCardBorder?.DataContext as BlockCardViewModel;
            if (vm == null) return;
            SelectCard(vm);
            var menu = new ContextMenu();
            void Item(string text, Action act) { var mi = new MenuItem { Header = text }; mi.Click += (s, a) => act(); menu.Items.Add(mi); }
            Item("插入 2D", () => InsertSelected("2d"));
            if (vm.Has3d) Item("插入 3D", () => InsertSelected("3d"));
            // Repeated insert is offered only for a cached 2D file, because DoInsert reads
            // straight from the cache and never downloads.
            if (vm.IsCached2d) Item("连续插入 2D（ESC 结束）", () => DoInsert("2d", true));
            // The menu label depends on whether the card is in the active favorites group.
            bool inFav = _favoriteGroups.TryGetValue(_activeFavoriteGroup ?? "默认", out var fav) && fav.Contains(vm.Id);
            Item(inFav ? "移出收藏" : "快捷收藏", FavQuickForMenuCard);
            if (LicenseService.CurrentIsAdmin)
            {
                Item("重出六视图", async () => await RegenSixViewsAsync(false));
                Item("用本地 dwg 重出六视图…", async () => await RegenSixViewsAsync(true));
            }
            menu.IsOpen = true;
        }

        /// <summary>卡片在当前收藏组里就移出，否则收进去。</summary>
        private void FavQuickForCard(BlockCardViewModel vm)
        {
            string g = _activeFavoriteGroup ?? "默认";
            // An unknown group is created on first use.
            if (!_favoriteGroups.TryGetValue(g, out var ids)) _favoriteGroups[g] = ids = new List<int>();
            bool remove = ids.Contains(vm.Id);
            if (remove) ids.Remove(vm.Id); else ids.Add(vm.Id);
            SaveFavoritesAndRecent();
            RefreshFavoritesTree();
            // The grid is rebuilt only in the favorites view; the other views are unaffected by
            // the change.
            if (_showFavorites) RefreshBlockGrid();
            ActionStatus.Text = (remove ? "已移出收藏「" : "已收藏到「") + g + "」：" + vm.Code;
        }

        // ===================== 预览（图上的虚影） =====================

        /// <summary>在视图中心用临时图形显示该图块的某个视图；块要已在本图（插入过一次）。</summary>
        private void ShowGhostPreview(BlockCardViewModel vm, string view)
        {
            if (vm == null) return;
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { ActionStatus.Text = "需要先打开 DWG"; return; }
            _ghostBlockCode = vm.Code;
            _ghostView = string.IsNullOrEmpty(view) ? "F" : view;
            // For the front view, a name is first searched for on the code without its view
            // suffix. Otherwise, or if none is found, the name is code + "-2D-" + view, e.g.
            // "HG-01" with view "T" gives "HG-01-2D-T".
            string name = _ghostView == "F" ? FindFrontBlockName(doc.Database, StripViewSuffix(vm.Code)) : null;
            name = name ?? vm.Code + "-2D-" + _ghostView;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                // A missing definition leaves ObjectId.Null. The RefreshGhostPreview call below
                // then only erases any old ghost.
                _ghostDefId = bt.Has(name) ? bt[name] : ObjectId.Null;
                tr.Commit();
            }
            if (_ghostDefId.IsNull) { RefreshGhostPreview(); ActionStatus.Text = name + " 还没进本图，插入一次后可预览"; return; }
            _ghostBlockName = name;
            using (var v = doc.Editor.GetCurrentView())
                _ghostPosition = new Point3d(v.CenterPoint.X, v.CenterPoint.Y, 0) + v.Target.GetAsVector();
            RefreshGhostPreview();
            ActionStatus.Text = "预览：" + name + "（双击视图按钮插入）";
        }

        /// <summary>按当前比例重画预览虚影（参数改了就调）。</summary>
        public static void RefreshGhostPreview()
        {
            var tm = TransientManager.CurrentTransientManager;
            // The old ghost is always erased and disposed first, with failures ignored, so at most
            // one transient exists at a time.
            if (_ghost != null) { try { tm.EraseTransient(_ghost, new IntegerCollection()); _ghost.Dispose(); } catch { } _ghost = null; }
            // Nothing is drawn when there is no definition, the definition has been erased, or no
            // insert service exists.
            if (_ghostDefId.IsNull || _ghostDefId.IsErased || InsertService == null) return;
            double s = InsertService.Scale;
            // The preview uses InsertService.Scale uniformly on all three axes, so calling this
            // after a scale change redraws the ghost at the new size.
            _ghost = new Autodesk.AutoCAD.DatabaseServices.BlockReference(_ghostPosition, _ghostDefId) { ScaleFactors = new Scale3d(s, s, s) };
            tm.AddTransient(_ghost, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
        }

        // ===================== 快捷参数 / 外观开关（各页共用） =====================

        private static void PushLeaderToService()
        {
            var svc = InsertService;
            if (svc == null) return;
            svc.LeaderMode = LeaderMode;
            svc.LeaderLenK = LeaderLenK;
            // The service receives a Clone of the angles rather than the shared static instance.
            svc.LeaderAngles = LeaderAngles.Clone();
        }

        public static void ApplyLeaderPrefsToService()
        {
            PushLeaderToService();
            try { RefreshGhostPreview(); } catch { }
        }

        /// <summary>线型比例写进当前图（LTSCALE）；commit 时再重生成并存为「上次所用」。</summary>
        public static bool ApplyLtScale(double value, bool commit)
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            // There is no change when no drawing is open or the value is zero or negative.
            if (doc == null || value <= 0) return false;
            // Palette code runs outside a command, so the document is locked before the system
            // variable is written.
            try { using (doc.LockDocument()) doc.Database.Ltscale = value; }
            catch { return false; }
            // Only a commit regenerates the drawing and saves the quick parameters; live edits
            // just set LTSCALE.
            if (commit) { try { doc.Editor.Regen(); } catch { } SaveQuickParams(); }
            return true;
        }

        private static void SaveQuickParams()
        {
            try
            {
                // All quick parameters are written together. Scale falls back to 1.0 when no
                // insert service exists, and any failure is ignored.
                PreferencesService.UpdateLastUsed(InsertService?.Scale ?? 1.0, LetterAssignments.LabelHeight, CardMode, LtScaleValue,
                    WipeoutHidden, LeaderMode, LeaderLenK, LeaderAngles, LetterAssignments.AutoLabelEnabled);
            }
            catch { }
        }

        public static void OpenLeaderAngleDialog()
        {
            var dlg = new LeaderAngleDialog(LeaderAngles, LeaderLenK);
            // If the dialog is cancelled or returns no result, the leader settings are left
            // unchanged.
            if (MyLibLibraryActions.ShowDialogSafe(dlg) != true || dlg.Result == null) return;
            LeaderAngles = dlg.Result.Clone();
            LeaderLenK = dlg.ResultLenK;
            ApplyLeaderPrefsToService();
            SaveQuickParams();
            // Other pages are notified so their inputs re-read the values; exceptions thrown by
            // subscribers are swallowed.
            try { QuickParamsChanged?.Invoke(); } catch { }
        }

        public static string BuildLeaderAngleStatus()
        {
            // Each view shows its angle formatted "0.#", so 30 gives "30°" and 12.5 gives "12.5°".
            // A missing angle shows "?".
            var parts = LeaderAngle.Views.Select(v => LeaderAngle.ViewName(v) + " " + (LeaderAngles.TryGet(v, out double d) ? d.ToString("0.#") : "?") + "°");
            return "引线方向：" + string.Join("  ", parts) + "；长度 " + LeaderLenK.ToString("0.##") + "×比例";
        }

        /// <summary>两页的外观开关一起刷新。</summary>
        public static void RefreshGallerySwitches() => PaletteHost.RefreshGallerySwitchVisuals();

        /// <summary>图里已有遮罩时，遮罩边框的显隐以 CAD 的 WIPEOUTFRAME 为准；跟上了返回 true。</summary>
        public static bool SyncWipeoutFromCad()
        {
            try
            {
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;
                bool any = false;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    // Every block table record is scanned, including layouts, and the scan stops
                    // at the first Wipeout found.
                    foreach (ObjectId bid in bt)
                    {
                        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead))
                            if (tr.GetObject(id, OpenMode.ForRead) is Wipeout) { any = true; break; }
                        if (any) break;
                    }
                    tr.Commit();
                }
                // Without any wipeout, _wipeoutHidden keeps its value and false is returned.
                if (!any) return false;
                // A WIPEOUTFRAME value of 0 means the frames are hidden.
                _wipeoutHidden = Convert.ToInt32(AcApp.GetSystemVariable("WIPEOUTFRAME")) == 0;
                return true;
            }
            catch { return false; }
        }

        public static string SetCardMode(string mode)
        {
            // Any mode other than "medium" or "large", including null, becomes "small".
            CardMode = mode == "medium" || mode == "large" ? mode : "small";
            try { PaletteHost.RefreshCardModeEverywhere(); } catch { }
            SaveQuickParams();
            return "卡片尺寸：" + (CardMode == "large" ? "大" : CardMode == "medium" ? "中" : "小");
        }

        public static string ToggleWipeoutFrame()
        {
            WipeoutHidden = !WipeoutHidden;
            // The system variable is set as a short: 0 hides frames and 1 shows them.
            try { AcApp.SetSystemVariable("WIPEOUTFRAME", (short)(WipeoutHidden ? 0 : 1)); } catch { }
            PartListDialog.PersistGallerySwitches();
            return WipeoutHidden ? "遮罩边框：隐藏（白色遮罩不出框线）" : "遮罩边框：显示";
        }

        public static string CycleLeaderMode()
        {
            // The mode cycles 0 → 1 → 2 → 0, which is none, drag to place, then fixed direction
            // and length.
            LeaderMode = (LeaderMode + 1) % 3;
            PushLeaderToService();
            PartListDialog.PersistGallerySwitches();
            return "牵引线：" + LeaderModeText();
        }

        private static string LeaderModeText() => LeaderMode == 1 ? "拖拽定位" : LeaderMode == 2 ? "固定方向与长度" : "不带";

        public static string ToggleAutoLabel()
        {
            LetterAssignments.AutoLabelEnabled = !LetterAssignments.AutoLabelEnabled;
            PartListDialog.PersistGallerySwitches();
            return LetterAssignments.AutoLabelEnabled ? "自动编号：开（插入五金时自动贴字母）" : "自动编号：关";
        }

        public static void ApplySwitchVisuals(ToggleButton wipeout, ToggleButton leader, ToggleButton letter)
        {
            if (wipeout != null) wipeout.IsChecked = WipeoutHidden;
            // The toggle shows as checked for any leader mode other than 0.
            if (leader != null) { leader.IsChecked = LeaderMode != 0; leader.ToolTip = "牵引线：" + LeaderModeText() + "（右键改方向）"; }
            if (letter != null) letter.IsChecked = LetterAssignments.AutoLabelEnabled;
        }

        public static T FindChild<T>(DependencyObject root) where T : DependencyObject => BoardDefineControl.FindIn<T>(root, null);

        /// <summary>
        /// Card widths are 100 for small, 140 for medium and 200 for large; unknown modes get the
        /// small width.
        /// </summary>
        public static double CardItemWidth(string mode) => mode == "large" ? 200 : mode == "medium" ? 140 : 100;

        public static void SyncSizeButtons(string mode, Button small, Button medium, Button large)
        {
            var on = new SolidColorBrush(Color.FromRgb(0x2d, 0xd4, 0xbf));
            // The matching button gets the accent border and the others get a transparent one.
            // Null buttons are skipped.
            foreach (var (b, m) in new[] { (small, "small"), (medium, "medium"), (large, "large") })
                if (b != null) b.BorderBrush = m == mode ? on : Brushes.Transparent;
        }

        public void RefreshSwitchState() => ApplySwitchVisuals(BtnWipeout, BtnLeader, BtnLetter);

        public void ApplyCardModeLocal()
        {
            var wrap = FindChild<WrapPanel>(BlockGrid);
            // The item width is applied only when a WrapPanel is found inside BlockGrid; the card
            // view models are resized regardless.
            if (wrap != null) wrap.ItemWidth = CardItemWidth(CardMode);
            foreach (var vm in _cards) vm.UpdateCardSize(CardMode);
            SyncSizeButtons(CardMode, BtnSizeSmall, BtnSizeMedium, BtnSizeLarge);
        }

        private void SizeSmall_Click(object sender, RoutedEventArgs e) => ActionStatus.Text = SetCardMode("small");
        private void SizeMedium_Click(object sender, RoutedEventArgs e) => ActionStatus.Text = SetCardMode("medium");
        private void SizeLarge_Click(object sender, RoutedEventArgs e) => ActionStatus.Text = SetCardMode("large");
        private void Wipeout_Click(object sender, RoutedEventArgs e) => ActionStatus.Text = ToggleWipeoutFrame();
        private void Leader_Click(object sender, RoutedEventArgs e) => ActionStatus.Text = CycleLeaderMode();
        private void Letter_Click(object sender, RoutedEventArgs e) => ActionStatus.Text = ToggleAutoLabel();
        private void Leader_RightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OpenLeaderAngleDialog();
            ActionStatus.Text = BuildLeaderAngleStatus();
        }

        // ===================== 授权 / 关于 / 更新 =====================

        /// <summary>未激活、被下线、已过期或档位不含图库时盖上遮罩。</summary>
        public void RefreshGates()
        {
            try { PaletteHost.RefreshAllFooters(); } catch { }
            bool kicked = false, expired = false, active = true, denied = false;
            // Each status read has its own try. A failure keeps the optimistic defaults, meaning
            // not kicked, not expired, active and not denied.
            try { kicked = LicenseService.IsKickedNow; expired = LicenseService.IsExpiredNow; } catch { }
            // Denied can be true only for an activated licence.
            try { active = FeaturePermissions.IsActivatedNow; denied = active && FeaturePermissions.LibraryBlocked; } catch { }
            bool on = kicked || expired || !active || denied;
            ExpiredOverlay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (!on) return;
            string kickNote = _license.KickedNotice;
            // The title follows this priority: kicked, then expired, then not activated, then a
            // tier without the library.
            ExpiredTitle.Text = kicked ? "这台设备已被下线" : expired ? "授权已过期" : !active ? FeaturePermissions.NotActivatedTitle : "当前档位不含五金图库";
            // When kicked, the server's notice is preferred, with the generic text used only when
            // the notice is blank.
            ExpiredHint.Text = kicked ? (string.IsNullOrWhiteSpace(kickNote) ? LicenseService.KickedDeniedText : kickNote)
                : expired ? LicenseService.ExpiredDeniedText : !active ? FeaturePermissions.NotActivatedText : FeaturePermissions.DeniedText;
            // The second hint line appears only for the plain not-activated case.
            ExpiredHint2.Text = !active && !kicked && !expired ? FeaturePermissions.NotActivatedHint2 : "";
            ExpiredRelicenseBtn.Content = kicked || !active ? FeaturePermissions.NotActivatedLoginBtn : "输入新的授权码";
        }

        private void Relicense_Click(object sender, RoutedEventArgs e)
        {
            // Kicked or inactive users go through ReloginOrRelicense, which currently opens the
            // same licence dialog. The gates are refreshed afterwards in either case.
            if (LicenseService.IsKickedNow || !FeaturePermissions.IsActivatedNow) ReloginOrRelicense();
            else ShowLicenseDialog();
            RefreshGates();
        }

        public void ShowLicenseDialog()
        {
            var dlg = new LicenseDialog(_license, _http.ServerUrl) { Owner = Window.GetWindow(this) };
            dlg.LicenseChanged = () => { try { PaletteHost.RefreshAllPanelGates(); RefreshBlockGrid(); } catch { } };
            ShowDialogSafe(dlg);
        }

        /// <summary>被下线 / 未激活：账号登录和授权码都在授权窗里，重新登录就是打开它。</summary>
        public void ReloginOrRelicense() => ShowLicenseDialog();

        public async void ShowAboutDialog()
        {
            // Both About entry points set this flag before the info window is built.
            _aboutAutoCheckUpdate = true;
            Dictionary<string, object> settings = null;
            string err = null;
            // If fetching the settings fails, the window still opens, with null settings and the
            // error text.
            try { settings = await _http.GetAsync<Dictionary<string, object>>("/plugin/settings", false); }
            catch (Exception ex) { err = "关于信息没拉到：" + ex.Message; }
            ShowInfoWindow(settings, err);
        }

        /// <summary>更新徽标：打开「关于」，窗口一出来就检查并下载更新。</summary>
        public void ShowAboutDialogAndCheckUpdate() => ShowAboutDialog();

        private async Task RunUpdateCheckAsync(Button btn, TextBlock status, ProgressBar bar, TextBlock detail, Window owner)
        {
            // The button stays disabled for the whole check. It is re-enabled when no update
            // exists, and after a download only when that download failed, so a retry is possible.
            btn.IsEnabled = false;
            status.Visibility = Visibility.Visible;
            status.Text = "正在检查更新…";
            var info = await _update.CheckUpdateAsync();
            try { PaletteHost.RefreshAllFooters(); } catch { }
            if (!info.HasUpdate)
            {
                status.Text = "已是最新版本 v" + Commands.PluginVersion;
                btn.IsEnabled = true;
                return;
            }
            status.Text = "发现新版本 v" + info.LatestVersion + "，正在下载…";
            bar.Visibility = detail.Visibility = Visibility.Visible;
            // Progress callbacks are posted through the owner window's dispatcher before they
            // touch the bar and the text.
            var (ok, msg) = await _update.DownloadUpdateAsync(p => owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                bar.Value = p.Percent;
                // With a known total the detail shows a percentage; otherwise it shows whole KB
                // received, e.g. 2048000 bytes gives "2000 KB".
                detail.Text = p.Stage + "  " + (p.TotalKnown ? p.Percent + "%" : (p.Received / 1024) + " KB");
            })));
            status.Text = ok ? "v" + info.LatestVersion + " 已下载" : "更新没成功";
            detail.Text = msg;
            btn.IsEnabled = !ok;
        }

        public void ShowBatchRegenDialog()
        {
            ShowDialogSafe(new ThumbRegenDialog(_http, _cache, Blocks) { Owner = Window.GetWindow(this) });
            // The grid is rebuilt after the regeneration dialog so new thumbnails are shown.
            RefreshBlockGrid();
        }

        private bool? ShowDialogSafe(Window dlg) => MyLibLibraryActions.ShowDialogSafe(dlg);

        public void ReloadMyLibrary() => PaletteHost.RefreshMyLibraryPage();

        // ===================== 功能页的五金按钮 =====================

        /// <summary>「标注」：五金清单（扫描 / 排序 / 计数 / 插表）与图上字母标签、五金卡的编号同步。</summary>
        public void BtnPlabel_Click(object sender, RoutedEventArgs e)
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { ActionStatus.Text = "需要先打开 DWG"; return; }
            var status = new TextBlock { Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            var list = new Button { Content = "五金清单…", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
            var sync = new Button { Content = "同步图上编号", Padding = new Thickness(12, 4, 12, 4) };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(list);
            row.Children.Add(sync);
            var w = new Window
            {
                Title = "五金编号", Width = 360, SizeToContent = SizeToContent.Height, Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = new SolidColorBrush(Color.FromRgb(33, 40, 48)),
                Content = new StackPanel { Margin = new Thickness(12), Children = { row, status } },
            };
            // The list dialog is opened modeless, owned by the small window, for the document
            // captured when that window opened.
            list.Click += (s, a) => new PartListDialog(_partList, doc) { Owner = w }.Show();
            sync.Click += (s, a) => SyncLetterBlocks(status);
            w.Show();
        }

        public void BtnCount_Click(object sender, RoutedEventArgs e) => DoSimpleCount();

        public void BtnCard_Click(object sender, RoutedEventArgs e) => DoCardCountWithTemplate(_cardTemplate);

        /// <summary>「更新卡片」：按编号表刷新图上五金卡（和字母标签）的字母。</summary>
        public void BtnCardUpdate_Click(object sender, RoutedEventArgs e) => SyncLetterBlocks(ActionStatus);

        /// <summary>选卡片模板（内置框，或本图里名字带 CARD / 卡 的块），选好接着做标签卡。</summary>
        public async Task ShowCardPicker()
        {
            // The default card block always comes first. It is followed by each non-layout,
            // non-anonymous block of the active drawing whose name contains "CARD" (any case) or
            // "卡", with duplicates skipped.
            var names = new List<string> { PartCardService.DefaultBlockName };
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc != null)
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead))
                    {
                        var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        string n = btr.Name;
                        if (!btr.IsLayout && !btr.IsAnonymous && !names.Contains(n) && (n.IndexOf("CARD", StringComparison.OrdinalIgnoreCase) >= 0 || n.Contains("卡")))
                            names.Add(n);
                    }
                    tr.Commit();
                }
            // The list starts selected on the current template's block.
            var box = new ListBox { ItemsSource = names, SelectedItem = _cardTemplate.BlockName, Height = 160 };
            var scale = new TextBox { Text = _cardTemplate.ThumbScale.ToString("0.##"), Width = 60 };
            var ok = new Button { Content = "用这个模板", IsDefault = true, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 0, 0) };
            var w = new Window
            {
                Title = "五金卡模板", Width = 300, SizeToContent = SizeToContent.Height, Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel { Margin = new Thickness(12), Children = { box, new TextBlock { Text = "示意图缩放" }, scale, ok } },
            };
            ok.Click += (s, a) => w.DialogResult = true;
            // A cancelled dialog or an empty selection leaves the template unchanged.
            if (ShowDialogSafe(w) != true || box.SelectedItem == null) return;
            _cardTemplate = new PartCardService.Template
            {
                BlockName = (string)box.SelectedItem,
                ThumbScale = double.TryParse(scale.Text, out double sc) && sc > 0 ? sc : _cardTemplate.ThumbScale,
            };
            // 等对话框关掉、焦点回到图上再开始取点
            await System.Windows.Threading.Dispatcher.Yield();
            DoCardCountWithTemplate(_cardTemplate);
        }

        private static void Log(string tag, string msg)
        {
            try
            {
                // The log is appended under a trace folder in local application data, with one
                // timestamped, tagged line per call. Any I/O failure is ignored.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorvitor", "trace");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "palette.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + tag + "] " + msg + Environment.NewLine);
            }
            catch { }
        }
    }
}
