/*
 * Shows the cloud hardware model library as a category list, with a side status area and an insert
 * button. On load or when shown, it first applies a locally cached list. It then runs FetchAll on
 * a background task, and the Dispatcher hands the result to Finish, which saves and applies a good
 * result or keeps the earlier snapshot on failure. Apply rebuilds the category rows, restores the
 * previous slug, clears the chosen model and raises DataReady and CategorySelected.
 * SelectModelById picks a model from outside, and ApplySelectionState then decides whether the
 * button inserts, downloads then inserts, or in pick-part mode hands the model to PickConfirmed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Peltaren.Services;
using static Peltaren.Services.Hw3DLibrary;

namespace Peltaren.Palette
{
    /// <summary>v2 云端款库（分类树）—— 页签 CLOUD「云 端 款 库」。</summary>
    public partial class Hw3DPanel : UserControl
    {
        /// <summary>
        /// One bound item per CatList row; Slug is what RestoreSelection matches after a rebuild
        /// and what SyncCategory reports through CategorySelected.
        /// </summary>
        public sealed class Row
        {
            public CatRow C { get; set; }
            public string Name { get; set; }
            public string CountText { get; set; }
            public string Slug { get; set; }
            public bool IsAll { get; set; }
        }

        private ListResult _data;
        private Model _selected;          // 右栏当前看的那款
        /// <summary>
        /// True only while Apply swaps ItemsSource and restores the selection, so
        /// CatList_SelectionChanged ignores those programmatic changes.
        /// </summary>
        private bool _quiet;
        /// <summary>
        /// Set by Apply once any list (cache or fetched) is shown; Refresh_Click clears it so a
        /// later EnsureLoaded can run again.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// True from Fetch until the Dispatcher callback runs; it keeps at most one background
        /// fetch in flight.
        /// </summary>
        private bool _loading;
        private bool _insertIsDownload;   // 这款是"可插但还在站上"—— 点一下下载完再插
        /// <summary>
        /// The entry handed to MyLibInsertService through a delegate; it is kept while the service
        /// reports IsBusy.
        /// </summary>
        private MyLibraryEntry _want;
        private bool _pickPartMode;

        // 门户"拖一款进来"模式：按钮变成「用 这 款」，点了把选中的款交给门户。
        public bool PickPartMode
        {
            get { return _pickPartMode; }
            set
            {
                // Re-running ApplySelectionState switches the button text and hint at once,
                // without waiting for a new click.
                _pickPartMode = value;
                try { ApplySelectionState(null); }
                catch { }
            }
        }

        /// <summary>门户（配置调色盘）用：目标格子的轴地址（如 a.1）。只在拖拽模式的提示里出现 —— 平时一个字不多。</summary>
        public string PickPartRole
        {
            get { return _pickPartRole; }
            set
            {
                // Null becomes empty, so the hint falls back to the generic cell wording.
                _pickPartRole = value ?? "";
                try { ApplySelectionState(null); }
                catch { }
            }
        }
        private string _pickPartRole = "";

        /// <summary>三维添加模式下，「用 这 款」确认时触发 —— 把选中的款交给宿主填格子。</summary>
        public event System.Action<Peltaren.Services.Hw3DLibrary.Model> PickConfirmed;
        public event Action<string> CategorySelected;     // 切到哪个分类（主面板据此留着）
        public event Action<ListResult> DataReady;        // 款清单到位

        private string _curSlug = "";

        public Hw3DPanel()
        {
            InitializeComponent();
            // 不依赖 OnShown 也要自己补一次拉取：Loaded 一发生就看有没有缓存、没有就去拉一次。
            Loaded += delegate
            {
                // Any failure here is swallowed so a bad cache or network state cannot break
                // control construction.
                try { EnsureLoaded(); }
                catch { }
            };
        }

        /// <summary>
        /// 切换到这一页签时调一次。
        /// 1) 先读本地缓存秒出 —— 不联网也有款可看；
        /// 2) 再到 v2 站拉一次最新的（失败保留缓存，不会把功能搅坏）。
        /// </summary>
        public void OnShown()
        {
            try
            {
                // On a first show EnsureLoaded has already started a fetch, so the Fetch(true)
                // below returns at its _loading check.
                EnsureLoaded();
                Fetch(true);
                // 刚露面时右栏若还显示初始提示，按当前有无选中同步一次（不依赖面板是否可见 —— 再次切出去再切回来，必须立刻更新，不能等下一次点选）
                ApplySelectionState();
                SyncCategory();
            }
            catch { }
        }

        private void EnsureLoaded()
        {
            // Skips when data is already on screen or a fetch is running, so repeated Loaded
            // events do not re-read the cache.
            if (_loaded || _loading) return;
            try
            {
                ListResult cached = LoadCache();
                // The cache is applied before any network result, so the list appears even
                // offline; a failed cache read shows the empty box with its error.
                if (cached.Ok) Apply(cached);
                else ShowEmpty("还没读到过款库", cached.Error);
            }
            catch { }
            // Runs even when the cache was applied, so a fresh list replaces the snapshot when it
            // arrives.
            Fetch(true);
        }

        /// <summary>在后台拉一次；<paramref name="manual"/> 为 true 时给个"正在刷新"的提示。</summary>
        private void Fetch(bool manual)
        {
            if (_loading) return;
            _loading = true;
            if (manual) TxtSource.Text = "正在从 v2 站拉款清单…";
            // FetchAll runs on the thread pool and so does the continuation, which is why the UI
            // is touched only through Dispatcher.BeginInvoke.
            System.Threading.Tasks.Task.Run(delegate { return FetchAll(); })
              .ContinueWith(delegate(System.Threading.Tasks.Task<ListResult> t)
              {
                  // IsFaulted is tested first, so t.Result is not read on a faulted task; the
                  // inner exception message is used because Task wraps errors in an
                  // AggregateException.
                  ListResult r = (t.IsFaulted || t.Result == null)
                      ? new ListResult { Ok = false, Error = t.Exception != null && t.Exception.InnerException != null ? t.Exception.InnerException.Message : "拉取款库时出错" }
                      : t.Result;
                  // _loading is reset on the UI thread right before Finish, so Finish and anything
                  // it triggers may start another fetch.
                  try { Dispatcher.BeginInvoke(new Action(delegate { _loading = false; Finish(r); })); }
                  catch { }
              });
        }

        private void Finish(ListResult r)
        {
            try
            {
                // A good result is written to the cache before Apply, so the next start can show
                // it offline.
                if (r.Ok)
                {
                    SaveCache(r);
                    Apply(r);
                    return;
                }
                // On failure with an earlier good list, that list stays and the note shows its
                // time, e.g. "03-14 09:30"; without one the empty state is shown.
                if (_data != null && _data.Ok)
                {
                    TxtSource.Text = "⚠ 拉取失败：" + r.Error + "｜下面显示的是上次的快照（" + _data.FetchedAt.ToString("MM-dd HH:mm") + "）";
                }
                else
                {
                    ShowEmpty("款库读不到", r.Error);
                    TxtSource.Text = "";
                }
            }
            catch { }
        }

        private void Apply(ListResult r)
        {
            _data = r;
            _loaded = true;

            List<Row> rows = new List<Row>();
            // Null categories are skipped; an empty name gets a placeholder, and a count of 12
            // becomes "12 款".
            foreach (CatRow c in BuildCategories(r))
            {
                if (c == null) continue;
                rows.Add(new Row
                {
                    C = c,
                    Name = string.IsNullOrEmpty(c.Name) ? "（未命名分类）" : c.Name,
                    CountText = c.Count + " 款",
                    Slug = c.Slug ?? "",
                    IsAll = c.IsAll,
                });
            }

            _quiet = true;
            try
            {
                CatList.ItemsSource = rows;
                RestoreSelection();
            }
            finally { _quiet = false; }

            // Shows the total model count next to the count the list reports as insertable.
            int n = r.InsertableCount;
            TxtCount.Text = "共 " + r.Models.Count + " 款 · 可 插 入 " + n + " 款";
            TxtSource.Text = "读于 " + r.FetchedAt.ToString("MM-dd HH:mm") + (r.FromCache ? "（本地快照）" : "（刚从 v2 站拉到）");

            // The empty box is hidden whenever at least one category row exists.
            EmptyBox.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (rows.Count == 0)
            {
                TxtEmptyTitle.Text = "款库里没有分类";
                TxtEmptyMsg.Text = "v2 站上的款还没挂分类，或者款库是空的。";
                BtnRetry.Visibility = Visibility.Visible;
            }

            // 清单重建后 _selected 引用的是旧对象 —— 直接清掉
            // （不然面板停在一张早已不存在的卡上，画面和状态都是过期的）
            _selected = null;
            ApplySelectionState();

            // DataReady fires after the UI is rebuilt, then SyncCategory reports whichever row
            // RestoreSelection picked.
            RaiseData(r);
            SyncCategory();
        }

        private void RaiseData(ListResult r)
        {
            try
            {
                // The handler is copied to a local before the null check, and exceptions from
                // listeners are swallowed so they cannot abort Apply.
                Action<ListResult> h = DataReady;
                if (h != null) h(r);
            }
            catch { }
        }

        private void SyncCategory()
        {
            try
            {
                Row row = CatList.SelectedItem as Row;
                // The slug is remembered in _curSlug so the next Apply can reselect the same
                // category; with no selection it is empty.
                _curSlug = row != null ? (row.Slug ?? "") : "";
                Action<string> h = CategorySelected;
                if (h != null) h(_curSlug);
            }
            catch { }
        }

        private void ShowEmpty(string title, string msg)
        {
            EmptyBox.Visibility = Visibility.Visible;
            TxtEmptyTitle.Text = title ?? "";
            TxtEmptyMsg.Text = msg ?? "";
            BtnRetry.Visibility = Visibility.Visible;
            TxtCount.Text = "款库还没读到";
            _selected = null;
            ApplySelectionState();
            // Listeners get null, meaning no list is available; _data itself is left as it was.
            RaiseData(null);
            SyncCategory();
        }

        private void RestoreSelection()
        {
            try
            {
                // Rows are matched by slug; if the old slug is gone or empty, the first row is
                // selected instead.
                if (!string.IsNullOrEmpty(_curSlug))
                {
                    foreach (object o in CatList.Items)
                    {
                        Row row = o as Row;
                        if (row != null && row.Slug == _curSlug) { CatList.SelectedItem = row; return; }
                    }
                }
                if (CatList.Items.Count > 0) CatList.SelectedItem = CatList.Items[0];
            }
            catch { }
        }

        private void CatList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Programmatic selection during Apply is ignored; a user change clears the chosen
                // model and reports the new slug.
                if (_quiet) return;
                _selected = null;
                ApplySelectionState();
                SyncCategory();
            }
            catch { }
        }

        /// <summary>标签页网格那边点了哪一款 —— 按 Id 找过来、记为当前选中，右栏状态跟着亮。
        /// （选中原本只在云端款卡片区点击才会设；这里补上这条入口，让网格点击后同样启用「插入画布」。）</summary>
        public void SelectModelById(int id)
        {
            try
            {
                // Linear search through the current list; the first model with a matching Id wins.
                Model found = null;
                if (_data != null && _data.Models != null)
                    foreach (Model m in _data.Models)
                        if (m != null && m.Id == id) { found = m; break; }
                // An Id missing from the current list, for example after a refresh, clears the
                // selection and shows a custom hint.
                if (found == null)
                {
                    _selected = null;
                    ApplySelectionState("这张卡不在当前款库里（可能刚刷新过）—— 点一下「刷新」再试。");
                    return;
                }
                _selected = found;
                ApplySelectionState();
            }
            catch { }
        }

        // ================= 右栏 =================

        /// <summary>
        /// 按当前选中款刷新右栏（「插入画布」按钮状态 + 可插/不可插的原因）。
        /// SelectionChanged 只在**选中的值变了**时才触发，而右栏现在是全站共享的 —— 离开云端页签再回来时
        /// 必须显式调一次，否则按钮灰就灰着、提示词停在旧话。传 whyOverride 可直接塞一条自定义提示。
        /// </summary>
        private void ApplySelectionState(string whyOverride = null)
        {
            try
            {
                // The hint is built in layers: default or override, then CanInsert's reason, then
                // the download texts, and pick-part mode overrides everything last.
                string why = whyOverride ?? "先在右边点一张卡。";
                bool canInsert = false;

                if (_selected != null)
                {
                    canInsert = CanInsert(_selected, out why);
                    if (canInsert)
                    {
                        why = "点一下，然后到图上落点（比例 / 引线跟随「五金图库」页的设置）。";
                        string wrongServer;
                        // Only for an insertable model; the warning names the reported server when
                        // IsOutdated gives one.
                        if (IsOutdated(_selected, out wrongServer))
                            why = "⚠ 站上这一款有新版" + (string.IsNullOrEmpty(wrongServer) ? "" : "（" + wrongServer + "）") + "，点一下会先换成新版再插到图上。";
                    }
                }

                // Download mode means the model cannot be inserted as is but has a DwgUrl; the
                // hint then depends on whether LocalPathOf already finds a file.
                _insertIsDownload = _selected != null && !canInsert && !string.IsNullOrEmpty(_selected.DwgUrl);
                if (_insertIsDownload)
                    why = string.IsNullOrEmpty(LocalPathOf(_selected))
                        ? "站上有这款的 dwg（" + MyLibPackSkin.SizeText(_selected.DwgSize) + "），点一下下到本地款库再插到图上。"
                        : "本地款库已经有这份 dwg 了，点一下直接插。";
                else if (_selected != null && !canInsert)
                    why = _selected.HasDwg
                        ? "站上有这款的 dwg，但插件没拿到直链。点「刷 新」重拉列表；仍不行就是站点没认出插件标识头。"
                        : "站上这款还没传 dwg，插不了。右栏卡片右下角的放大镜可以看它的三维样子。";

                // The button stays usable for both a direct insert and a download-then-insert.
                BtnInsert.IsEnabled = canInsert || _insertIsDownload;
                BtnInsert.Content = _insertIsDownload ? "下 载 并 插 入" : (canInsert ? "插 入 画 布" : "不 能 插 入");
                TxtWhy.Text = why;

                if (_pickPartMode)
                {
                    // In pick-part mode the button works whenever any model is chosen, insertable
                    // or not.
                    BtnInsert.IsEnabled = _selected != null;
                    BtnInsert.Content = "用 这 款";
                    TxtWhy.Text = _selected == null
                        ? "先在右边点一张卡（模型会自动慢慢转，也可以按住鼠标拖着转），再点这里。"
                        : "点「用 这 款」填给「" + (string.IsNullOrEmpty(_pickPartRole) ? "这一格" : _pickPartRole) + "」。" + (canInsert ? "" : "这一款还没下到本地，点的时候会先下载。");
                }
            }
            catch { }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A refresh during a running fetch only shows a wait note rather than queueing
                // another one.
                if (_loading) { TxtSource.Text = "正在拉取，稍等一下…"; return; }
                _loaded = false;
                Fetch(true);
            }
            catch { }
        }

        private MyLibraryEntry EntryOf(Model m)
        {
            // Returns null when the model cannot become a part or has no dwg path; model Id 57
            // gives entry Id "HW3D_57".
            if (m == null) return null;
            HwPartLibrary.Part p = ToPart(m);
            if (p == null) return null;
            // 款的路径一律走 HwPartLibrary.DwgPathOf —— 不自己拼文件名。
            string dwg = HwPartLibrary.DwgPathOf(p);
            if (string.IsNullOrEmpty(dwg)) return null;
            return new MyLibraryEntry
            {
                Id = "HW3D_" + m.Id,
                Name = m.Title,
                FilePath = dwg,
                BlockName = m.BlockName,
                LayerName = "HARDWARE",
                BaseSet = false,
                LeadSet = false,
            };
        }

        /// <summary>🔍 体检：跑一遍五金款库体检，出错时把原因写在提示栏。</summary>
        private void Audit_Click(object sender, RoutedEventArgs e)
        {
            // Audit errors are written to the hint line instead of escaping the click handler.
            try { CommandsHwAudit.RunAudit(); }
            catch (Exception ex) { try { TxtWhy.Text = "体检失败：" + ex.Message; } catch { } }
        }

        private void Insert_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ===== 门户「拖一款进来」：点这里不插画布，而是把这款给门户（它会填到拖落点那格） =====
                if (_pickPartMode)
                {
                    // Pick-part mode never inserts here; the chosen model goes to PickConfirmed
                    // and the handler returns.
                    Model pickM = _selected;
                    if (pickM == null) { TxtWhy.Text = "先在右边点一张卡，再点「用 这 款」。"; return; }
                    Action<Model> pop = PickConfirmed;
                    if (pop != null) pop(pickM);   // 交给门户；插入/落点由门户的流程接手
                    return;
                }

                // ===== 可插但还在站上 → 先下到本地款库，再把下载到的那份当成普通本地款插进去 =====
                if (_insertIsDownload) { DownloadThenInsert(); return; }

                Model m = _selected;
                if (m == null) return;
                string reason;
                // Insertability is checked again because the list or local files may have changed
                // since the hint was drawn.
                if (!CanInsert(m, out reason)) { TxtWhy.Text = reason; return; }

                MyLibraryEntry entry = EntryOf(m);
                if (entry == null)
                {
                    TxtWhy.Text = "取不到款文件（" + m.BlockName + ".dwg）。";
                    return;
                }

                // Run reads the entry through a delegate returning _want, so the field must hold
                // it for as long as the service uses it.
                _want = entry;
                try
                {
                    MyLibInsertService.Run(
                        delegate { return _want; },
                        PaletteView.InsertService,
                        delegate(string s) { try { TxtWhy.Text = s; } catch { } },
                        LicenseGate,
                        true,
                        true);
                }
                finally
                {
                    if (!MyLibInsertService.IsBusy) _want = null; // 真没在跑才清；board 还开着就别删
                }
            }
            catch (Exception ex)
            {
                try { TxtWhy.Text = "插入失败：" + ex.Message; } catch { }
            }
        }

        private async void DownloadThenInsert()
        {
            // Works on the model chosen at click time; the button is disabled so a second click
            // cannot start a parallel download.
            Model m = _selected;
            if (m == null) return;
            string label = LocalFileNameOf(m); if (string.IsNullOrEmpty(label)) label = "这款";
            BtnInsert.IsEnabled = false;
            try { TxtWhy.Text = "正在核对 " + label + " 的站上版本…"; } catch { }
            string err = "";
            string metaErr = "";
            string path = null;

            // 1) 后台：先刷新这一款的站上条目，再确保本地有它的 dwg（没有就下载）
            try
            {
                // Metadata refresh runs before EnsureLocalDwg; both error texts are captured into
                // locals because they are produced on the worker thread.
                path = await System.Threading.Tasks.Task.Run(delegate
                {
                    string me;
                    RefreshOneMeta(m, out me);
                    metaErr = me;
                    string de;
                    string p = EnsureLocalDwg(m, out de);
                    err = de;
                    return p;
                });
            }
            catch (Exception ex) { err = ex.Message; }

            // No path means failure; the download error is shown first, then the metadata error,
            // then a generic text.
            if (string.IsNullOrEmpty(path))
            {
                try
                {
                    string why = string.IsNullOrEmpty(err) ? "" : err;
                    if (string.IsNullOrEmpty(why)) why = metaErr;
                    TxtWhy.Text = "下载失败：" + (string.IsNullOrEmpty(why) ? "没拿到原因" : why);
                }
                catch { }
                ApplySelectionState(null);
                return;
            }

            // 2) 按下载到的文件名记本地账，再重拼一次条目
            try { m.LocalDwgFile = System.IO.Path.GetFileName(path); } catch { }
            // Rebuilt after LocalDwgFile is set to the downloaded file name, so the entry points
            // at the new file.
            MyLibraryEntry entry = EntryOf(m);
            if (entry == null)
            {
                try { TxtWhy.Text = "下到了，但取不到款文件（" + label + "）。"; } catch { }
                ApplySelectionState(null);
                return;
            }

            // 3) 清掉标签页"未下载"字样
            try
            {
                // Tells the tab host the model is now local, clearing its not-downloaded mark.
                Hw3DTabHost host = PaletteHost.Hw3DHost;
                if (host != null) host.MarkLocal(m.Id, false);
            }
            catch { }

            ApplySelectionState(null);

            // Disabled again because ApplySelectionState above may have re-enabled it before the
            // insert starts.
            try { BtnInsert.IsEnabled = false; } catch { }
            _want = entry;
            try
            {
                MyLibInsertService.Run(
                    delegate { return _want; },
                    PaletteView.InsertService,
                    delegate(string s) { try { TxtWhy.Text = s; } catch { } },
                    LicenseGate,
                    true,
                    true);
            }
            finally
            {
                // The hint and button are redrawn whether the insert ran, threw or is still busy.
                if (!MyLibInsertService.IsBusy) _want = null;
                ApplySelectionState(null);
            }
        }

        /// <summary>插入前的授权检查：没激活就提示并打开授权对话框。</summary>
        private bool LicenseGate()
        {
            bool ok = true;
            // If the activation check itself throws, insertion is allowed; only an explicit false
            // blocks it.
            try { ok = FeaturePermissions.IsActivatedNow; }
            catch { ok = true; }
            if (ok) return true;
            try { TxtWhy.Text = "请先激活授权码"; } catch { }
            try
            {
                PaletteView view = PaletteHost.View;
                if (view != null) view.ShowLicenseDialog();
            }
            catch { }
            // False is returned to MyLibInsertService.Run, which is handed this method as its
            // gate.
            return false;
        }
    }
}
