/*
 * Shows the user's own library entries as cards, filtered by a group navigator on the left.
 * RefreshAll first rebuilds the group chips from MyLibrary.Entries and then refills the card
 * collection bound to BlockGrid, filtering by _activeGroup and restoring the selection and pick
 * state by entry Id. In normal mode a card click inserts the entry through MyLibInsertService; in
 * multi-pick mode it toggles the Id in _picked, which the delete button and the card menu's group
 * move both read. One inline edit row serves both creating and renaming groups. License events are
 * sent to the UI thread, where they switch a lock overlay on or off.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Peltaren.Services;

namespace Peltaren.Palette
{
    /// <summary>
    /// 「我的图库」面板：按分组浏览自己收进来的图块；单击插入、右键菜单（加分组等）、
    /// 多选删除、文件取块 / 本图取块 / 本图框选、导出 / 导入，分组的新建、改名、删除，
    /// 以及授权过期 / 未激活 / 被下线时的遮罩浮层。
    /// </summary>
    public partial class MyLibraryPanel : UserControl
    {
        /// <summary>null = 显示全部；""（空串）= 未分组条目；否则该组名。</summary>
        private string _activeGroup;

        /// <summary>
        /// Bound as BlockGrid's ItemsSource in the constructor, so RefreshCards clears and refills
        /// this one instance rather than replacing it. Its order is the on-screen order, which
        /// CurrentPickList and MultiRemove follow.
        /// </summary>
        private readonly ObservableCollection<BlockCardViewModel> _cards = new ObservableCollection<BlockCardViewModel>();
        /// <summary>
        /// The one highlighted card in normal mode. RefreshCards, Activate and SetMulti each reset
        /// it, so at most one view model has IsSelected set.
        /// </summary>
        private BlockCardViewModel _selected;
        /// <summary>
        /// While true, card clicks toggle picks instead of inserting, and every card view model
        /// carries IsMultiPick so it can draw its tick.
        /// </summary>
        private bool _multi;
        /// <summary>
        /// Holds entry Ids, not view models, because RefreshCards builds new view models on every
        /// refresh and the picks must outlive them. The comparer ignores case, like the Id match in
        /// RefreshCards. Picks on cards hidden by the group filter stay in the set, but only Ids
        /// present in _cards are acted on.
        /// </summary>
        private readonly HashSet<string> _picked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The entry that InsertOne hands to MyLibInsertService.Run through a getter closure. It is
        /// released after Run unless the service still reports busy, in which case the closure may
        /// read it later.
        /// </summary>
        private MyLibraryEntry _wantInsert;

        private Border _menuCard;          // 被右键的卡片

        /// <summary>图块卡右键菜单：一级、二级同在一个 <see cref="_menuPopup"/> 里，
        /// 二级是 Grid 第 2 列的并排 Border，按带二级那一行的位置往下对齐。</summary>
        private Popup _menuPopup;
        private StackPanel _menuPanel;        // 一级
        /// <summary>
        /// Collapsed until FillSubMenu shows it. AlignSubMenu sets its top margin so it lines up
        /// with the row that owns the submenu.
        /// </summary>
        private Border _menuSubBox;           // 二级画布，平时 Collapsed；第 2 列
        private StackPanel _menuSubPanel;     // 二级子项
        /// <summary>带二级的那一行在一级菜单里的下标（-1 = 没有）。</summary>
        private int _subRowIndex = -1;

        // 分组导航右键菜单（改名 / 删除）：所有分组共用一个 Popup，只换里头的行。
        private Popup _groupMenuPopup;
        /// <summary>
        /// Cleared and refilled on every ShowGroupMenu call, so the rename and delete closures
        /// always capture the group that was right-clicked.
        /// </summary>
        private StackPanel _groupMenuPanel;

        /// <summary>行内新建 / 改名分组的编辑条，摆在 GroupList 第一个子项的位置。</summary>
        private Border _groupEditRow;
        /// <summary>
        /// Non-null only while an inline edit row exists. BeginGroupEdit builds a new row when this
        /// is null, and EndGroupEdit nulls it together with _groupEditRow.
        /// </summary>
        private TextBox _groupEditBox;
        private string _groupEditSource;            // null = 新建；非空 = 这条组名要改名
        /// <summary>
        /// When set, GroupEditCommit hands the new name to this callback instead of refreshing and
        /// reporting by itself.
        /// </summary>
        private Action<string> _groupEditDone;      // 新建成功后的后续动作

        /// <summary>
        /// Binds the card collection and subscribes one handler to both the expiry and the kicked
        /// events. Each subscription sits in its own try, so a throwing LicenseService still lets
        /// the panel be built.
        /// </summary>
        public MyLibraryPanel()
        {
            InitializeComponent();
            BlockGrid.ItemsSource = _cards;
            // 授权过期 / 被下线时切换遮罩浮层。
            try { LicenseService.ExpiryBlockedChanged += OnExpiryChanged; } catch { }
            try { LicenseService.KickedChanged += OnExpiryChanged; } catch { }
            ApplyGroupWidth();
            // Loaded runs the same steps as OnShown, plus the width again, inside a single try. If
            // an early step throws, the later steps are skipped for this load.
            Loaded += (s, e) =>
            {
                try
                {
                    ApplyGroupWidth();
                    RefreshAll();
                    ApplyGates();
                    RefreshLocalSwitches();
                    ApplyCardModeLocal();
                }
                catch { }
            };
        }

        /// <summary>面板显示时被外层调一次：重建分组导航 + 卡片（数据可能刚导入 / 改过）。</summary>
        public void OnShown()
        {
            // ApplyCardModeLocal walks _cards, so it has to run after RefreshAll to reach the view
            // models that were just built.
            RefreshAll();
            ApplyGates();
            RefreshLocalSwitches();
            ApplyCardModeLocal();
        }

        private void RefreshAll()
        {
            // Groups are rebuilt before cards. This also re-inserts any open edit row at the top
            // of the group list.
            RefreshGroups();
            RefreshCards();
        }

        // ===================== 分组导航 =====================

        /// <summary>重建左侧分组导航：「全 部」「未分组」和各分组，各带条数。</summary>
        private void RefreshGroups()
        {
            // If the list can't even be cleared, nothing is added, which avoids a second set of
            // chips piling on the old ones.
            try { GroupList.Children.Clear(); }
            catch { return; }
            // 行内编辑条摆在第一个子项的位置。
            if (_groupEditRow != null)
            {
                // Added before any chip so it stays the first child. Clear has just removed it, so
                // re-adding the same Border doesn't clash with an existing parent.
                try { GroupList.Children.Add(_groupEditRow); }
                catch { }
            }

            // If loading or enumerating throws, the counts keep whatever was gathered and groups
            // stays empty, so only the built-in chips appear.
            int allCount = 0, noneCount = 0;
            var groups = new List<string>();
            try
            {
                MyLibrary.EnsureLoaded();
                foreach (var e in MyLibrary.Entries)
                {
                    if (e == null) continue;
                    allCount++;
                    // A null GroupKey and an empty one both count as ungrouped, which matches the
                    // `?? ""` rule in InActiveGroup, so the chip count equals the number of cards
                    // shown.
                    if (string.IsNullOrEmpty(e.GroupKey)) noneCount++;
                }
                groups = MyLibrary.Groups();
            }
            catch { }

            // The All chip is active only when _activeGroup is null, and it is never editable.
            GroupList.Children.Add(MakeChip("全 部", allCount, _activeGroup == null, () => Activate(null), editable: false));
            // 「未分组」在没有任何未分组图块、也没选中它时不占位
            if (noneCount > 0 || (_activeGroup != null && _activeGroup.Length == 0))
                GroupList.Children.Add(MakeChip("未分组", noneCount, _activeGroup != null && _activeGroup.Length == 0,
                    () => Activate(string.Empty), editable: false));
            // Each named group gets its own case-insensitive pass over all entries. A group with
            // no entries still gets a chip showing 0. Empty names are skipped because "" stands
            // for the ungrouped view.
            foreach (var g in groups)
            {
                if (string.IsNullOrEmpty(g)) continue;
                int gc = 0;
                // For example, entries keyed "Doors" and "doors" both count toward a group named
                // "Doors". nm is copied so the lambda gets its own variable.
                try { string nm = g; gc = MyLibrary.Entries.Count(e => e != null && string.Equals(e.GroupKey ?? "", nm, StringComparison.OrdinalIgnoreCase)); }
                catch { }
                // Only named groups pass editable: true, so rename and delete are never offered on
                // the All or Ungrouped chips.
                GroupList.Children.Add(MakeChip(g, gc, IsActiveGroup(g), () => Activate(g), editable: true));
            }
        }

        /// <summary>
        /// Returns false for both null (All) and "" (Ungrouped), so it only ever matches a named
        /// group. Rename and delete use it to decide whether the viewed group has to follow the
        /// change.
        /// </summary>
        private bool IsActiveGroup(string g)
            => _activeGroup != null && _activeGroup.Length > 0
               && string.Equals(_activeGroup, g, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Rebuilds the cards from MyLibraryCards.BuildAll, keeps only entries in the viewed group,
        /// copies the panel's pick state onto each one, and then restores the single selection by
        /// Id.
        /// </summary>
        private void RefreshCards()
        {
            // 刷新卡片时保留已选条目（按 Id）
            string keepId = (_selected != null && _selected.MyEntry != null) ? _selected.MyEntry.Id : null;
            // Clearing the bound collection empties the grid. It is refilled in BuildAll order.
            _cards.Clear();
            foreach (var vm in MyLibraryCards.BuildAll())
            {
                if (vm == null || vm.MyEntry == null) continue;
                if (!InActiveGroup(vm.MyEntry)) continue;
                // BuildAll returns fresh view models that know nothing of the panel's state, so
                // the mode flag and the tick are copied onto each one here.
                vm.IsMultiPick = _multi;
                vm.IsPicked = _picked.Contains(vm.MyEntry.Id);
                _cards.Add(vm);
            }
            // 还原选中
            _selected = null;
            // The selection comes back only if the kept Id is still visible. If the selected entry
            // has moved out of the viewed group, no card stays selected.
            if (!string.IsNullOrEmpty(keepId))
            {
                foreach (var vm in _cards)
                {
                    if (vm.MyEntry != null && string.Equals(vm.MyEntry.Id, keepId, StringComparison.OrdinalIgnoreCase))
                    {
                        vm.IsSelected = true;
                        _selected = vm;
                        break;
                    }
                }
            }
            // 空态提示
            var empty = _cards.Count == 0;
            // The hint shows only when the filtered list is empty. Its wording depends on which
            // view is active.
            EmptyHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            if (empty) EmptyHint.Text = EmptyHintText();
            // Called after every rebuild, so the delete button follows _picked even when a caller
            // has just cleared it.
            UpdateMultiUI();
        }

        /// <summary>
        /// Three texts that match the three meanings of _activeGroup: null for all entries, "" for
        /// ungrouped, otherwise a group name.
        /// </summary>
        private string EmptyHintText()
        {
            if (_activeGroup == null)
                return "这里还没有你自己的图块。\n点上面的「＋ 文件取块」，或者「＋ 本图取块」把图上现成的东西收进来。";
            if (_activeGroup.Length == 0)
                return "「未分组」里现在没有图块。\n凡是没指定分组的图块都会落在这里。";
            return "分组「" + _activeGroup + "」里现在没有图块。\n点上面「全 部」看看别的，或者给图块改分组。";
        }

        /// <summary>视图过滤：条目是否属于当前看的分组。只看，不改文件。</summary>
        private bool InActiveGroup(MyLibraryEntry e)
        {
            if (e == null) return false;
            if (_activeGroup == null) return true;          // 全部
            // Null counts as "", so an entry with a null GroupKey shows under Ungrouped, and under
            // All, but never under a named group.
            string g = e.GroupKey ?? "";
            if (_activeGroup.Length == 0) return g.Length == 0;   // 未分组
            return string.Equals(g, _activeGroup, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Switches the viewed group. _picked is left alone, so picks made in another group survive
        /// and reappear when that group is viewed again.
        /// </summary>
        private void Activate(string group)
        {
            _activeGroup = group;
            // 换组就清单选，免得看不见的东西仍被选中
            if (_selected != null) { _selected.IsSelected = false; _selected = null; }
            // Groups are rebuilt to move the active marker; cards are rebuilt to apply the new
            // filter.
            RefreshGroups();
            RefreshCards();
            // Builds the "viewing" label. In multi-pick mode it adds a reminder that clicks now
            // tick cards.
            string name = group == null ? "全部图块"
                : (group.Length == 0 ? "未分组的图块" : "分组「" + group + "」");
            ActionStatus.Text = _multi
                ? ("正在看：" + name + "（多选中：点卡片是勾选）")
                : ("正在看：" + name);
        }

        // ===================== 单击 =====================

        private void Card_Click(object sender, MouseButtonEventArgs e)
        {
            // The sender is the card Border from the item template, and its DataContext carries
            // the view model.
            var border = sender as Border;
            var vm = (border == null ? null : border.DataContext) as BlockCardViewModel;
            if (vm == null || vm.MyEntry == null) return;

            // In multi-pick mode the click only toggles the pick; Handled is set and nothing is
            // inserted.
            if (_multi)
            {
                TogglePick(vm);
                e.Handled = true;
                return;
            }

            // Clicking the already selected card keeps the selection as it is. Every click in
            // normal mode inserts, even a repeated one.
            if (!ReferenceEquals(_selected, vm))
            {
                if (_selected != null) _selected.IsSelected = false;
                _selected = vm;
                vm.IsSelected = true;
            }
            InsertOne(vm.MyEntry);
        }

        private void Card_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var border = sender as Border;
            if (border == null) return;
            // 标 Handled，免得上层别的右键菜单抢先弹出。
            e.Handled = true;
            ShowCardMenu(border);
        }

        /// <summary>
        /// Stores the entry, then runs the insert with a getter, the shared insert service, a
        /// status writer and LicenseGate as the permission check.
        /// </summary>
        private void InsertOne(MyLibraryEntry e)
        {
            if (e == null) return;
            _wantInsert = e;
            try
            {
                MyLibInsertService.Run(() => _wantInsert,
                    PaletteView.InsertService,
                    msg => ActionStatus.Text = msg,
                    LicenseGate, false, false);
            }
            finally
            {
                // Runs even if Run throws. The entry is dropped unless the service is still busy
                // and may still call the getter.
                if (!MyLibInsertService.IsBusy) _wantInsert = null;
            }
        }

        /// <summary>
        /// Passed to MyLibInsertService.Run as the gate. On a false result it has already written
        /// the status line and tried to open the license dialog through PaletteHost.View.
        /// </summary>
        private bool LicenseGate()
        {
            // 查不到激活状态时放行；确认未激活才拦下。
            bool pass = true;
            try { pass = FeaturePermissions.IsActivatedNow; } catch { pass = true; }
            if (pass) return true;
            ActionStatus.Text = "请先激活授权码";
            // 直接弹授权码输入框。
            try { var v = PaletteHost.View; if (v != null) v.ShowLicenseDialog(); } catch { }
            return false;
        }

        // ===================== 多选 / 删除 =====================

        private void Multi_Click(object sender, RoutedEventArgs e)
            => SetMulti(BtnMulti != null && BtnMulti.IsChecked == true);

        /// <summary>
        /// Turning the mode on drops the single selection. Turning it off clears _picked, so the
        /// next multi-pick session starts with nothing ticked.
        /// </summary>
        private void SetMulti(bool on)
        {
            _multi = on;
            if (on)
            {
                if (_selected != null) { _selected.IsSelected = false; _selected = null; }
            }
            else
            {
                _picked.Clear();
            }
            // 开关文案显示当前状态
            try { if (BtnMulti != null) BtnMulti.Content = on ? "● 多选" : "○ 多选"; } catch { }
            // Every current card gets the new mode. IsPicked can be true only while the mode is
            // on, so leaving the mode removes every tick at once.
            foreach (var vm in _cards)
            {
                vm.IsMultiPick = on;
                vm.IsPicked = on && vm.MyEntry != null && _picked.Contains(vm.MyEntry.Id);
            }
            UpdateMultiUI();
            ActionStatus.Text = on ? "多选中：点卡片是勾选（不是插入），勾完点「删 除 勾 选」一次拿掉。" : "已退出多选，点卡片 = 插到图上。";
        }

        /// <summary>
        /// Flips the Id in or out of the set, then reads the tick back from the set. For example,
        /// ticking and then unticking the only picked card brings the count back to 0 and hides the
        /// delete button.
        /// </summary>
        private void TogglePick(BlockCardViewModel vm)
        {
            if (vm == null || vm.MyEntry == null) return;
            string id = vm.MyEntry.Id;
            if (_picked.Contains(id)) _picked.Remove(id); else _picked.Add(id);
            vm.IsPicked = _picked.Contains(id);
            UpdateMultiUI();
            ActionStatus.Text = "已勾 " + _picked.Count + " 条" + (_picked.Count > 0 ? "（点「删 除 勾 选」一次拿掉）" : "");
        }

        /// <summary>「删除勾选」只在多选且至少勾了一条时显示。</summary>
        private void UpdateMultiUI()
        {
            try
            {
                if (BtnDeletePicked != null)
                    BtnDeletePicked.Visibility = (_multi && _picked.Count > 0)
                        ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>「删除勾选」：删掉多选勾中的图块。</summary>
        private void DeletePicked_Click(object sender, RoutedEventArgs e)
        {
            MultiRemove();
        }

        /// <summary>
        /// Targets are collected in on-screen order from _cards, so picked Ids whose cards are
        /// hidden by the current group filter are not removed.
        /// </summary>
        private void MultiRemove()
        {
            var targets = new List<MyLibraryEntry>();
            foreach (var vm in _cards)
                if (vm.MyEntry != null && _picked.Contains(vm.MyEntry.Id))
                    targets.Add(vm.MyEntry);

            // 确认 / 备份 / 逐条删除全走 MyLibEntryActions，完成后清空勾选并刷新。
            MyLibEntryActions.RemoveMany(targets, msg => ActionStatus.Text = msg, () =>
            {
                _picked.Clear();
                RefreshAll();
            });
        }

        // ===================== 顶部按钮 =====================

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilds everything, then reports the number of cards in the current view, not in
            // the whole library.
            RefreshAll();
            ActionStatus.Text = "已刷新：当前 " + _cards.Count + " 条";
        }

        /// <summary>「文件取块」：从文件里挑块 → 入库。</summary>
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // When the add finishes, the view resets to All, so the new entries are visible
            // whatever their group.
            MyLibLibraryActions.AddBlocks(
                msg => ActionStatus.Text = msg,
                () => { _activeGroup = null; RefreshAll(); });
        }

        /// <summary>「本图取块」：在图形区点选 / 框选 → 入库。</summary>
        private void Take_Click(object sender, RoutedEventArgs e)
        {
            // Sends a command name to the host drawing app through MyLibCmdLauncher, with the
            // instruction text. The panel isn't refreshed here; the launcher's messages go to the
            // status line.
            MyLibCmdLauncher.Send("LORVITOR_MYLIB_TAKE",
                "本图取块：请在图形区点选 / 框选要放进图库的东西（回车确认，ESC 取消）。",
                msg => ActionStatus.Text = msg);
        }

        /// <summary>「本图框选」：框一批图形 → 整批打包成图库里的一条。</summary>
        private void Pack_Click(object sender, RoutedEventArgs e)
        {
            // Same path as Take_Click, with the pack command name and its own instruction text.
            MyLibCmdLauncher.Send("LORVITOR_MYLIB_PACK",
                "本图框选：请在图形区框选一批图形，整批打包成图库里的一条（回车确认，ESC 取消）。",
                msg => ActionStatus.Text = msg);
        }

        /// <summary>
        /// Like Add and Import, completion resets the view to All and rebuilds, since groups may
        /// have been renamed or removed.
        /// </summary>
        private void Groups_Click(object sender, RoutedEventArgs e)
            => MyLibLibraryActions.ManageGroups(
                msg => ActionStatus.Text = msg,
                () => { _activeGroup = null; RefreshAll(); });

        /// <summary>
        /// Export passes null as its first argument, and its messages go to the status line.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
            => MyLibLibraryActions.Export(null, msg => ActionStatus.Text = msg);

        private void Import_Click(object sender, RoutedEventArgs e)
            => MyLibLibraryActions.Import(
                msg => ActionStatus.Text = msg,
                () => { _activeGroup = null; RefreshAll(); });

        // ===================== 卡片尺寸 / 外观开关 =====================
        private void MySizeSmall_Click(object sender, RoutedEventArgs e) => SizeFromButton("small");
        private void MySizeMedium_Click(object sender, RoutedEventArgs e) => SizeFromButton("medium");
        private void MySizeLarge_Click(object sender, RoutedEventArgs e) => SizeFromButton("large");

        /// <summary>
        /// The size buttons pass "small", "medium" or "large" to PaletteView.SetCardMode and show
        /// whatever message it returns.
        /// </summary>
        private void SizeFromButton(string mode)
        {
            string msg = PaletteView.SetCardMode(mode);
            if (ActionStatus != null) ActionStatus.Text = msg;
        }

        private void MyWipeout_Click(object sender, RoutedEventArgs e)
        {
            // The wipeout, leader and letter toggles live in PaletteView, so they are shared with
            // the rest of the palette. A message is shown only when one comes back.
            string msg = PaletteView.ToggleWipeoutFrame();
            if (!string.IsNullOrEmpty(msg) && ActionStatus != null) ActionStatus.Text = msg;
        }

        private void MyLeader_Click(object sender, RoutedEventArgs e)
        {
            string msg = PaletteView.CycleLeaderMode();
            if (!string.IsNullOrEmpty(msg) && ActionStatus != null) ActionStatus.Text = msg;
        }

        private void MyLetter_Click(object sender, RoutedEventArgs e)
        {
            string msg = PaletteView.ToggleAutoLabel();
            if (!string.IsNullOrEmpty(msg) && ActionStatus != null) ActionStatus.Text = msg;
        }

        /// <summary>牵引线按钮右键：弹方向夹角对话框。同时标 Handled，免得事件继续往上冒。</summary>
        private void MyLeader_RightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            try
            {
                // Opens the dialog first, then shows the leader-angle status built after it
                // closes, so the line reflects the new setting.
                PaletteView.OpenLeaderAngleDialog();
                if (ActionStatus != null)
                    ActionStatus.Text = PaletteView.BuildLeaderAngleStatus();
            }
            catch { }
        }

        /// <summary>刷新 3 个外观开关的高亮。</summary>
        internal void RefreshLocalSwitches()
            => PaletteView.ApplySwitchVisuals(MyBtnWipeout, MyBtnLeader, MyBtnLetter);

        /// <summary>把当前卡片尺寸套到卡片区和尺寸按钮上。</summary>
        internal void ApplyCardModeLocal()
        {
            try
            {
                // Looks for the WrapPanel inside BlockGrid and sets its ItemWidth for the current
                // mode. This step has its own try, so a missing panel still lets the view models
                // resize.
                var wrap = PaletteView.FindChild<WrapPanel>(BlockGrid);
                if (wrap != null) wrap.ItemWidth = PaletteView.CardItemWidth(PaletteView.CardMode);
            }
            catch { }
            try
            {
                // Each view model resizes to the same mode. Cards added by a later refresh only
                // get this when ApplyCardModeLocal runs again.
                foreach (var vm in _cards) vm.UpdateCardSize(PaletteView.CardMode);
            }
            catch { }
            // Highlights the size button that matches the current mode. This call is outside the
            // try blocks.
            PaletteView.SyncSizeButtons(PaletteView.CardMode, MyBtnSizeSmall, MyBtnSizeMedium, MyBtnSizeLarge);
        }

        // ===================== 图块卡右键菜单 =====================
        private void ShowCardMenu(Border card)
        {
            // Records the card and resets the submenu row index. The popup itself is built once,
            // on the first right-click, and then reused.
            _menuCard = card;
            _subRowIndex = -1;
            if (_menuPopup == null)
            {
                _menuPanel = new StackPanel();
                // 二级子菜单只放在它自己的画布里，不进一级菜单结构。
                _menuSubPanel = new StackPanel();

                // The submenu box draws only a left border and rounds only its right corners, so
                // it reads as a continuation of the main menu.
                _menuSubBox = new Border
                {
                    Child = _menuSubPanel,
                    Background = new SolidColorBrush(Color.FromRgb(30, 37, 48)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(58, 68, 80)),
                    BorderThickness = new Thickness(1, 0, 0, 0),
                    CornerRadius = new CornerRadius(0, 6, 6, 0),
                    MinWidth = 128,
                    VerticalAlignment = VerticalAlignment.Top
                };

                // Two Auto columns: the popup widens when the submenu box becomes visible and
                // narrows when it collapses again.
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(_menuPanel, 0);
                grid.Children.Add(_menuPanel);
                Grid.SetColumn(_menuSubBox, 1);
                grid.Children.Add(_menuSubBox);

                var content = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(30, 37, 48)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(58, 68, 80)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    MinWidth = 150,
                    Child = grid,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 8,
                        ShadowDepth = 2,
                        Opacity = 0.35,
                        Color = Colors.Black
                    }
                };

                // MousePoint placement puts it under the cursor. StaysOpen false closes it on any
                // click outside.
                _menuPopup = new Popup
                {
                    Placement = PlacementMode.MousePoint,
                    AllowsTransparency = true,
                    StaysOpen = false,
                    Child = content
                };
                // 打开后等布局完成再对齐二级。
                _menuPopup.Opened += (s, ev) =>
                {
                    try
                    {
                        // Dispatched at Loaded priority so ActualHeight values are measured before
                        // AlignSubMenu reads them.
                        if (_menuSubBox != null)
                            _menuSubBox.Dispatcher.BeginInvoke(new Action(AlignSubMenu), System.Windows.Threading.DispatcherPriority.Loaded);
                    }
                    catch { }
                };
            }
            // Removes the rows from the previous opening and collapses any submenu still showing.
            _menuPanel.Children.Clear();
            HideSubMenu();

            var vm = (card != null ? card.DataContext : null) as BlockCardViewModel;
            MyLibraryEntry e = vm == null ? null : vm.MyEntry;

            // 多选有勾选时，「添加到分组」作用于勾选的那些条目。
            List<MyLibraryEntry> batch = CurrentPickList();
            // The submenu row shows this title, not the row text from BuildMenu. With 3 picks, for
            // example, it reads "添加到分组（勾选的 3 条）".
            string subTitle = batch != null
                ? ("添加到分组（勾选的 " + batch.Count + " 条）")
                : "添加到分组";

            // The move and create callbacks capture e and batch at open time, so ticks changed
            // while the menu is open don't alter its target.
            var rows = MyLibEntryActions.BuildMenu(e, PaletteView.InsertService,
                msg => ActionStatus.Text = msg,
                () => RefreshAll(),
                new MyLibGroupChoice
                {
                    Groups = SafeGroups(),
                    OnMoveTo = g => MoveToGroup(e, batch, g),
                    OnCreateNew = () => NewGroupThenMove(e, batch)
                });
            // A row with children becomes the expandable row, and _subRowIndex records the
            // position it takes in _menuPanel. Other rows become plain clickable rows.
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row == null) continue;
                var act = row.OnClick;
                if (row.Children != null && row.Children.Count > 0)
                {
                    // 记住这行下标，二级画布按它算上边距。
                    _subRowIndex = _menuPanel.Children.Count;
                    AddSubMenuRow(subTitle, row.Children);
                }
                else
                {
                    // OnClick is copied into a local. A row whose OnClick is null just closes the
                    // popup when clicked.
                    AddMenuRow(_menuPanel, _menuPopup, row.Text, () => { if (act != null) act(); });
                }
            }
            // 先关再开，保证每次都在新位置弹出。
            _menuPopup.IsOpen = false;
            // Opening triggers the Opened handler, which schedules the submenu alignment.
            _menuPopup.IsOpen = true;
        }

        /// <summary>多选且有勾选时，按屏幕顺序返回勾选的条目；否则返回 null。</summary>
        private List<MyLibraryEntry> CurrentPickList()
        {
            // Returns null when multi-pick is off, when nothing is ticked, or when no ticked card
            // is in the current view. The callers then fall back to the single right-clicked
            // entry.
            if (!_multi || _picked.Count == 0) return null;
            var list = new List<MyLibraryEntry>();
            // 按屏幕顺序（_cards）而不是 HashSet 枚举序。
            foreach (var vm in _cards)
            {
                if (vm == null || vm.MyEntry == null) continue;
                if (_picked.Contains(vm.MyEntry.Id)) list.Add(vm.MyEntry);
            }
            return list.Count > 0 ? list : null;
        }

        /// <summary>
        /// Both a null result and an exception become an empty list, so the menu builder always
        /// gets a list.
        /// </summary>
        private List<string> SafeGroups()
        {
            try { return MyLibrary.Groups() ?? new List<string>(); }
            catch { return new List<string>(); }
        }

        /// <summary>菜单一行：处理悬停高亮与点击；动作出错时写到状态行。</summary>
        /// <param name="popup">点击后要关掉的弹层；传 null 则不关。</param>
        /// <param name="hideSubOnEnter">悬停时是否收起二级（一级行为 true）。</param>
        private void AddMenuRow(StackPanel panel, Popup popup, string text, Action onClick, bool hideSubOnEnter = true)
        {
            // Builds one clickable row in the given panel. The hover colours are set in code
            // because these rows live in a popup built at runtime.
            var tb = new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                FontSize = 13
            };
            var item = new Border
            {
                Background = Brushes.Transparent,
                Padding = new Thickness(14, 7, 28, 7),
                Cursor = Cursors.Hand,
                Child = tb
            };
            item.MouseEnter += (s, ev) =>
            {
                item.Background = new SolidColorBrush(Color.FromRgb(45, 212, 191));
                tb.Foreground = new SolidColorBrush(Color.FromRgb(2, 16, 20));
                // Main-menu rows collapse the submenu when hovered. Submenu rows pass false, so
                // moving along them keeps it open.
                if (hideSubOnEnter) HideSubMenu();
            };
            item.MouseLeave += (s, ev) =>
            {
                item.Background = Brushes.Transparent;
                tb.Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240));
            };
            item.MouseLeftButtonUp += (s, ev) =>
            {
                // The popup closes before the action runs. An exception from the action is written
                // to the status line with its message.
                if (popup != null) popup.IsOpen = false;
                try { onClick(); }
                catch (Exception ex) { try { ActionStatus.Text = "操作失败：" + ex.Message; } catch { } }
            };
            panel.Children.Add(item);
        }

        /// <summary>一级「添加到分组」行：右侧一个 ▸ 提示有子级；悬停或点击时在同一弹层的
        /// 二级画布 <see cref="_menuSubBox"/> 里展开子项。</summary>
        private void AddSubMenuRow(string text, List<MyLibMenuRow> children)
        {
            // The row's text takes the star column and the arrow the Auto column, so the arrow
            // sits against the right edge.
            var tb = new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                FontSize = 13
            };
            var arrow = new TextBlock
            {
                Text = "▸",
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(tb, 0);
            grid.Children.Add(tb);
            Grid.SetColumn(arrow, 1);
            grid.Children.Add(arrow);
            var item = new Border
            {
                Background = Brushes.Transparent,
                Padding = new Thickness(14, 7, 14, 7),
                Cursor = Cursors.Hand,
                Child = grid
            };
            item.MouseEnter += (s, ev) =>
            {
                item.Background = new SolidColorBrush(Color.FromRgb(45, 212, 191));
                tb.Foreground = new SolidColorBrush(Color.FromRgb(2, 16, 20));
                arrow.Foreground = new SolidColorBrush(Color.FromRgb(2, 16, 20));
                // Hovering rebuilds and shows the submenu right away, so no click is needed.
                FillSubMenu(children);
            };
            item.MouseLeave += (s, ev) =>
            {
                item.Background = Brushes.Transparent;
                tb.Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240));
                arrow.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            };
            // 点击不关闭弹层，只展开二级。
            item.MouseLeftButtonUp += (s, ev) => { FillSubMenu(children); ev.Handled = true; };
            // Added straight to _menuPanel at the index that ShowCardMenu recorded just before
            // this call.
            _menuPanel.Children.Add(item);
        }

        /// <summary>按已测量的一级行高算二级画布的上边距：从带二级那一行开始往下摆，
        /// 超出一级菜单底边时往上挪，但不高过顶部。</summary>
        private void AlignSubMenu()
        {
            // Nothing to align when the menu hasn't been built or no row owns a submenu.
            if (_menuSubBox == null || _menuPanel == null) return;
            if (_subRowIndex < 0 || _subRowIndex > _menuPanel.Children.Count) return;

            double offset = 0.0;
            double itemsSum = 0.0;
            // Sums the row heights above the owning row and the height of the whole menu. For
            // example, with five 30-high rows, owner at index 2 and a submenu 120 high: offset 60,
            // total 150, top = min(60, max(0, 30)) = 30. With a 200-high submenu, top becomes 0.
            for (int i = 0; i < _menuPanel.Children.Count; i++)
            {
                var fe = _menuPanel.Children[i] as FrameworkElement;
                if (fe == null || double.IsNaN(fe.ActualHeight)) continue;
                if (i < _subRowIndex) offset += fe.ActualHeight;                 // 这一行之上的高度
                itemsSum += fe.ActualHeight;                                     // 整个一级菜单高
            }
            // 二级内容还没测量时高度为 0，先摆在这一行的位置。
            double boxH = _menuSubPanel == null ? 0.0 : _menuSubPanel.ActualHeight;
            double top = offset;
            // The shift upward is skipped while either height is still unmeasured, which leaves
            // the box level with its row.
            if (itemsSum > 0 && boxH > 0 && !double.IsNaN(boxH))
                top = Math.Min(offset, Math.Max(0.0, itemsSum - boxH));
            _menuSubBox.Margin = new Thickness(0, top, 0, 0);
        }

        /// <summary>重建二级子菜单内容并显示，随后对齐位置。</summary>
        private void FillSubMenu(List<MyLibMenuRow> children)
        {
            // Rebuilds the rows on every hover. An empty or null child list hides the box instead
            // of showing it empty.
            if (_menuSubPanel == null || _menuSubBox == null) return;
            if (children == null || children.Count == 0) { HideSubMenu(); return; }
            _menuSubPanel.Children.Clear();
            foreach (var row in children)
            {
                if (row == null) continue;
                var act = row.OnClick;
                // Passing _menuPopup makes a submenu click close the whole menu. False keeps the
                // submenu open while the pointer moves over it.
                AddMenuRow(_menuSubPanel, _menuPopup, row.Text, () => { if (act != null) act(); }, false);
            }
            _menuSubBox.Visibility = Visibility.Visible;
            // Alignment is deferred until the newly visible box has been measured, so its
            // ActualHeight is real.
            _menuSubBox.Dispatcher.BeginInvoke(new Action(AlignSubMenu), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void HideSubMenu()
        {
            try { if (_menuSubBox != null) _menuSubBox.Visibility = Visibility.Collapsed; }
            catch { }
        }

        // ===================== 分组导航格子 =====================

        /// <summary>一格分组：左组名 + 右计数。可编辑的分组挂右键菜单（改名 / 删除）。</summary>
        private Border MakeChip(string text, int count, bool active, Action onClick, bool editable = true)
        {
            // The active chip gets a dot prefix and bold text. Its count pill swaps to the
            // highlight colours.
            var nameTb = new TextBlock
            {
                Text = (active ? "● " : "") + text,
                FontSize = 11,
                FontWeight = active ? FontWeights.Bold : FontWeights.Normal,
                Foreground = new SolidColorBrush(active ? Color.FromRgb(45, 212, 191) : Color.FromRgb(230, 237, 243)),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var countTb = new TextBlock
            {
                Text = count.ToString(),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(active ? Color.FromRgb(22, 27, 34) : Color.FromRgb(148, 163, 184))
            };
            var countPill = new Border
            {
                Child = countTb,
                Background = new SolidColorBrush(active ? Color.FromRgb(45, 212, 191) : Color.FromRgb(42, 51, 65)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(5, 0, 5, 0),
                Margin = new Thickness(6, 0, 0, 0),
                MinWidth = 20,
                VerticalAlignment = VerticalAlignment.Center
            };
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(nameTb, 0);
            row.Children.Add(nameTb);
            Grid.SetColumn(countPill, 1);
            row.Children.Add(countPill);
            // The tooltip mentions right-click only for editable chips, matching where the handler
            // is attached.
            var chip = new Border
            {
                Child = row,
                Padding = new Thickness(8, 4, 6, 4),
                Margin = new Thickness(6, 0, 6, 3),
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(active ? Color.FromRgb(28, 42, 48) : Color.FromRgb(37, 46, 56)),
                BorderBrush = new SolidColorBrush(active ? Color.FromRgb(45, 212, 191) : Color.FromRgb(58, 66, 80)),
                BorderThickness = new Thickness(active ? 2 : 1),
                Cursor = Cursors.Hand,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                ToolTip = text + " —— 点一下：只看这一组" + (editable ? "；右键：改名 / 删除" : "")
            };
            // Handled stops the click from bubbling. Errors from the action are swallowed.
            chip.MouseLeftButtonUp += (s, e) => { e.Handled = true; try { if (onClick != null) onClick(); } catch { } };
            if (editable)
                chip.MouseRightButtonUp += (s2, e2) => { e2.Handled = true; ShowGroupMenu(text); };
            return chip;
        }

        // ------------------------------------------------------------
        // 行内新建 / 改名分组：编辑条摆在 GroupList 第一个子项的位置。
        // ------------------------------------------------------------

        /// <summary>左侧「＋ 新建分组」：开一个新建编辑条。</summary>
        private void NewGroup_Click(object sender, RoutedEventArgs e) => BeginAddGroup(null);

        /// <summary>开一个新建编辑条；建好后调用 afterCreate（可为 null）。</summary>
        private void BeginAddGroup(Action<string> afterCreate = null)
        {
            // Starts an empty edit row with no source, which GroupEditCommit reads as a create.
            BeginGroupEdit(null, "", "输入新分组的名字，回车建好（Esc 取消）。",
                "输入分组名，按回车建好（Esc 取消）。建好的空分组也会一直留着。", afterCreate);
        }

        /// <summary>分组右键菜单「重命名…」：旧名进编辑条、全选，改完回车。</summary>
        private void BeginRenameGroup(string oldName)
        {
            // Starts the edit row prefilled with the old name. BeginGroupEdit then selects all of
            // it, so typing replaces it.
            if (string.IsNullOrEmpty(oldName)) return;
            BeginGroupEdit(oldName, oldName,
                "改完按回车（改成另一个分组的名字 = 两个组合并；Esc 取消）。",
                "改「" + oldName + "」的名字，按回车确认（Esc 取消）。", null);
        }

        /// <summary>source：null = 新建；非空 = 这条分组要改名。</summary>
        private void BeginGroupEdit(string source, string initial, string boxTip, string statusText, Action<string> afterCommit)
        {
            // 编辑条不在时才新建
            if (_groupEditBox == null) _groupEditRow = BuildGroupEditRow();
            // Source and callback are overwritten, so starting a rename while a create row is open
            // reuses the row and drops the earlier callback.
            _groupEditSource = source;
            _groupEditDone = afterCommit;
            if (_groupEditBox != null)
            {
                _groupEditBox.Text = initial ?? "";
                _groupEditBox.ToolTip = boxTip;
            }
            // RefreshGroups 会把编辑条摆到 GroupList 第一个子项
            RefreshGroups();
            // Focus comes after RefreshGroups because the row has to be in the visual tree first.
            if (_groupEditBox != null)
            {
                _groupEditBox.Focus();
                _groupEditBox.SelectAll();
            }
            ActionStatus.Text = statusText;
        }

        /// <summary>建行内编辑条：输入框 + 一行提示；回车提交，Esc 取消。</summary>
        private Border BuildGroupEditRow()
        {
            // The row is a TextBox over a small tip line, framed by a Border that RefreshGroups
            // puts first in GroupList.
            var row = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(31, 41, 55)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(45, 212, 191)),
                BorderThickness = new Thickness(2, 1, 1, 1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(6, 3, 6, 3),
                Padding = new Thickness(4, 4, 4, 3)
            };
            var box = new TextBox
            {
                FontSize = 12,
                Height = 22,
                Background = new SolidColorBrush(Color.FromRgb(22, 27, 34)),
                Foreground = new SolidColorBrush(Color.FromRgb(230, 237, 243)),
                CaretBrush = new SolidColorBrush(Color.FromRgb(230, 237, 243)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(70, 83, 106)),
                BorderThickness = new Thickness(1),
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(4, 0, 4, 0)
            };
            box.KeyDown += (s, e) =>
            {
                // Enter commits and Escape cancels. Both are marked handled so the keys go no
                // further.
                if (e.Key == Key.Enter) { GroupEditCommit(); e.Handled = true; return; }
                if (e.Key == Key.Escape) { GroupEditCancel(); e.Handled = true; }
            };
            // Assigned here, during the build, which is how BeginGroupEdit sees a non-null box
            // right after calling this method.
            _groupEditBox = box;
            var tip = new TextBlock
            {
                Text = "回车建好 · Esc 取消",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(1, 3, 0, 0)
            };
            var stack = new StackPanel();
            stack.Children.Add(box);
            stack.Children.Add(tip);
            row.Child = stack;
            return row;
        }

        /// <summary>收起编辑条：字段清空，下次 RefreshGroups 就不再摆它。</summary>
        private void EndGroupEdit()
        {
            // Only clears the fields. The row stays in GroupList until the next RefreshGroups,
            // which no longer adds it.
            _groupEditRow = null;
            _groupEditBox = null;
            _groupEditSource = null;
            _groupEditDone = null;
        }

        private void GroupEditCommit()
        {
            if (_groupEditBox == null) return;
            // The text is trimmed, so a name of only spaces counts as empty. Empty input keeps the
            // row and refocuses it, with a different hint for create and for rename.
            string name = (_groupEditBox.Text == null ? "" : _groupEditBox.Text).Trim();
            string source = _groupEditSource;
            if (name.Length == 0)
            {
                ActionStatus.Text = source == null
                    ? "组名不能留空 —— 输个名字再回车，或按 Esc 取消。"
                    : "新名字不能留空 —— 想让这些图块变成「未分组」，请在那个分组上按右键选「删 除」。";
                _groupEditBox.Focus();
                return;
            }
            // A rename goes through CommitGroupRename. Everything below handles creation.
            if (source != null) { CommitGroupRename(source, name); return; }

            string err;
            // A failed AddGroup keeps the row open with its text, so the user can correct it.
            if (!MyLibrary.AddGroup(name, out err))
            {
                // 保留编辑条，不弹窗
                ActionStatus.Text = "没建成：" + (string.IsNullOrEmpty(err) ? "未知原因" : err);
                _groupEditBox.Focus();
                return;
            }
            // The callback is captured before EndGroupEdit clears it. With a callback, the caller
            // takes over refreshing and status.
            var done = _groupEditDone;
            EndGroupEdit();
            if (done != null) { done(name); return; }
            RefreshGroups();
            ActionStatus.Text = "已新建分组「" + name + "」——它是个空组，给图块选分组时就能选到它。";
        }

        private void CommitGroupRename(string oldName, string newName)
        {
            // The check ignores case, so changing only the case of a name, such as "doors" to
            // "Doors", counts as no change and nothing is renamed.
            if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
            {
                EndGroupEdit();
                RefreshGroups();
                ActionStatus.Text = "名字没变，什么都没动。";
                return;
            }
            string err;
            // The result carries Ok, Merged when the new name already existed, and Entries, the
            // number of entries whose group changed.
            Peltaren.Services.MyLibrary.MyLibGroupResult r = MyLibrary.RenameGroup(oldName, newName, out err);
            if (!r.Ok)
            {
                ActionStatus.Text = "没改成：" + (string.IsNullOrEmpty(err) ? "未知原因" : err);
                _groupEditBox.Focus();
                return;
            }
            EndGroupEdit();
            if (IsActiveGroup(oldName)) _activeGroup = newName;    // 正看着的组跟着走，免得卡片跳没了
            RefreshAll();
            string head = r.Merged ? ("已把「" + oldName + "」并入「" + newName + "」") : ("已把「" + oldName + "」改名为「" + newName + "」");
            // The message distinguishes merge from rename and reports how many entries moved, or
            // that the group was empty.
            ActionStatus.Text = r.Entries > 0 ? (head + "——" + r.Entries + " 条图块跟着改了。") : (head + "——这是个空组，没有图块要动。");
        }

        private void GroupEditCancel()
        {
            // Does nothing when no edit row is open. Otherwise it closes the row and reports which
            // kind of edit was dropped.
            if (_groupEditRow == null) return;
            bool wasRename = _groupEditSource != null;
            string old = _groupEditSource;
            EndGroupEdit();
            RefreshGroups();
            ActionStatus.Text = wasRename ? ("已取消，「" + old + "」的名字没动。") : "已取消，分组没动。";
        }

        // ------------------------------------------------------------
        // 图块卡右键菜单的归组 / 新建并归入
        // ------------------------------------------------------------

        /// <summary>把一条或勾选的一批图块改到指定分组（"" = 未分组），返回改成的条数。</summary>
        private int MoveToGroup(MyLibraryEntry one, List<MyLibraryEntry> batch, string group)
        {
            // A non-empty batch wins over the single entry. With neither, the method returns 0
            // without changing the status line.
            var list = batch != null && batch.Count > 0
                ? batch
                : (one != null ? new List<MyLibraryEntry> { one } : new List<MyLibraryEntry>());
            if (list.Count == 0) return 0;
            string target = group ?? "";
            string label = target.Length == 0 ? "「未分组」" : "「" + target + "」";
            int moved = 0, failed = 0, skipped = 0;
            string first = null;   // 只成一条时拿来报
            foreach (var b in list)
            {
                if (b == null) continue;
                // Entries already in the target, compared ignoring case, are counted as skipped
                // and not updated.
                if (string.Equals(b.GroupKey ?? "", target, StringComparison.OrdinalIgnoreCase)) { skipped++; continue; }
                b.GroupKey = target;
                string err;
                // Each entry is saved on its own, so some can succeed while others fail. The first
                // success's Id is kept for the one-entry message.
                if (MyLibrary.Update(b, out err)) { moved++; if (first == null) first = b.Id; }
                else failed++;
            }
            RefreshAll();
            // Reports failures first, then the case where nothing moved, then success. For
            // example, 3 picked, 1 already there and 2 moved gives the two-moved text with a note
            // about the 1 skipped.
            if (failed > 0)
            {
                ActionStatus.Text = "有 " + failed + " 条没改成（" + moved + " 条成功）——重开面板再试一次。";
                return moved;
            }
            if (moved == 0)
            {
                ActionStatus.Text = skipped > 0 ? ("这 " + skipped + " 条本来就在" + label + "里，没动。") : "没找到要改的图块。";
                return 0;
            }
            ActionStatus.Text = moved == 1
                ? ("已把 " + first + " 放到" + label + "里。")
                : ("已把 " + moved + " 条图块放到" + label + "里。" + (skipped > 0 ? "（另有 " + skipped + " 条本来就在那儿）" : ""));
            return moved;
        }

        /// <summary>归入新分组：先问名字；没填直接中止；建好后把图块放进去。</summary>
        private void NewGroupThenMove(MyLibraryEntry one, List<MyLibraryEntry> batch)
        {
            // The count shown in the name prompt is the batch size, else 1 for a single entry,
            // else 0. An empty or cancelled name stops here.
            string name = MyLibLibraryActions.AskNewGroupName(batch != null && batch.Count > 0 ? batch.Count : (one != null ? 1 : 0),
                msg => ActionStatus.Text = msg);
            if (string.IsNullOrEmpty(name)) return;
            string err;
            if (!MyLibrary.AddGroup(name, out err))
            {
                ActionStatus.Text = "没建成：" + (string.IsNullOrEmpty(err) ? "未知原因" : err);
                return;
            }
            // MoveToGroup writes its own status. When nothing moved, that text is appended to the
            // creation message.
            int n = MoveToGroup(one, batch, name);
            if (n > 0)
                ActionStatus.Text = "已新建分组「" + name + "」，并把 " + n + " 条图块放了进去。";
            else
            {
                string lastOk = ActionStatus.Text;
                ActionStatus.Text = "已新建分组「" + name + "」，但图块没放进去 —— " + lastOk;
            }
        }

        /// <summary>分组导航一格组名上的右键菜单：重命名 / 删除。所有分组共用一个 Popup。</summary>
        private void ShowGroupMenu(string name)
        {
            // The shared group popup is built once. Only its two rows are rebuilt per call.
            if (string.IsNullOrEmpty(name)) return;
            if (_groupMenuPopup == null)
            {
                _groupMenuPanel = new StackPanel();
                var content = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(30, 37, 48)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(58, 68, 80)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    MinWidth = 132,
                    Child = _groupMenuPanel,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 8,
                        ShadowDepth = 2,
                        Opacity = 0.35,
                        Color = Colors.Black
                    }
                };
                _groupMenuPopup = new Popup
                {
                    Placement = PlacementMode.MousePoint,
                    AllowsTransparency = true,
                    StaysOpen = false,
                    Child = content
                };
            }
            _groupMenuPanel.Children.Clear();
            AddMenuRow(_groupMenuPanel, _groupMenuPopup, "重命名…", () => BeginRenameGroup(name));
            AddMenuRow(_groupMenuPanel, _groupMenuPopup, "删 除", () => DeleteGroupFromChip(name));
            _groupMenuPopup.IsOpen = false;
            _groupMenuPopup.IsOpen = true;
        }

        /// <summary>右键菜单「删 除」：先确认，备份索引，再清掉这个组 —— 组下图块只清组名、不删图块。</summary>
        private void DeleteGroupFromChip(string name)
        {
            // Counts the group's entries, ignoring case, only to pick the wording of the
            // confirmation.
            if (string.IsNullOrEmpty(name)) return;
            int cnt = 0;
            try { cnt = MyLibrary.Entries.Count(e => e != null && string.Equals(e.GroupKey ?? "", name, StringComparison.OrdinalIgnoreCase)); }
            catch { }
            string hint = cnt > 0
                ? ("这个组下有 " + cnt + " 条图块。\n\n只会把这些图块的分组名清空 —— 它们变成「未分组」，在图库列表里照旧找得到；\n不会删掉任何图块，也不会碰你的 dwg 文件。\n")
                : ("这个组里还没有图块（就是个空组）。\n\n删掉它只是把「记住的这个名字」忘掉，不会碰任何图块、也不会碰你的 dwg 文件。\n");
            // Any answer other than OK leaves the group untouched.
            if (MessageBox.Show("删除分组「" + name + "」？\n\n" + hint + "\n删除前会自动备份一份索引（万一要还原，见 %LOCALAPPDATA%\\Peltaren\\backup\\）。",
                    "删除分组", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;
            string bak = null;
            // A backup failure doesn't stop the delete; a null path only adds a warning to the
            // final status.
            try { bak = MyLibrary.BackupIndex(); } catch { }
            string err;
            // 空组也要删 —— 从名字表里拿掉
            var res = MyLibrary.ClearGroup(name, out err);
            if (!res.Ok)
            {
                ActionStatus.Text = "没删成：" + (string.IsNullOrEmpty(err) ? "未知原因" : err);
                return;
            }
            // If the viewed group was deleted, the view falls back to All, so it doesn't show an
            // empty filter.
            if (IsActiveGroup(name)) _activeGroup = null;
            RefreshAll();
            ActionStatus.Text = (res.Entries > 0
                    ? ("已删除分组「" + name + "」——" + res.Entries + " 条图块变成「未分组」，一条都没少。")
                    : ("已删除空组「" + name + "」，没有任何图块受影响。"))
                + (string.IsNullOrEmpty(bak) ? "（索引没备份成，请留意磁盘权限）" : "");
        }

        // ------------------------------------------------------------
        // 左侧分组栏宽度
        // ------------------------------------------------------------

        /// <summary>把保存的分组栏宽度套到 GroupColumn（钳在 MinWidth / MaxWidth 之间）。</summary>
        private void ApplyGroupWidth()
        {
            try
            {
                // Clamps the saved width to the column bounds. For example, a saved 40 with
                // MinWidth 80 becomes 80. WPF defaults are MinWidth 0 and MaxWidth infinity, so
                // bounds that aren't set don't clamp.
                double w = PreferencesService.Current.MyLibPanelGroupWidth;
                double min = GroupColumn.MinWidth, max = GroupColumn.MaxWidth;
                if (!double.IsNaN(min) && w < min) w = min;
                if (!double.IsNaN(max) && w > max) w = max;
                GroupColumn.Width = new GridLength(w);
            }
            catch { }
        }

        /// <summary>拖完分割条：把实际宽度存下来，下次打开面板沿用。</summary>
        private void GroupSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            try
            {
                // Saves the actual width after dragging, clamped the same way, and persists it at
                // once so the next panel opens at that width.
                double w = GroupColumn.ActualWidth;
                double min = GroupColumn.MinWidth, max = GroupColumn.MaxWidth;
                if (!double.IsNaN(min) && w < min) w = min;
                if (!double.IsNaN(max) && w > max) w = max;
                PreferencesService.Current.MyLibPanelGroupWidth = w;
                PreferencesService.Save();
            }
            catch { }
        }

        // =====================================================================
        // 授权遮罩浮层
        // =====================================================================

        /// <summary>授权状态变化的推送 → 回 UI 线程刷新浮层。</summary>
        private void OnExpiryChanged()
        {
            try
            {
                // License events may arrive on another thread. The check runs inline on the UI
                // thread; otherwise it is queued through the dispatcher with its own try.
                var disp = Dispatcher;
                if (disp == null) return;
                if (disp.CheckAccess()) { ApplyGates(); }
                else disp.BeginInvoke(new Action(() => { try { ApplyGates(); } catch { } }));
            }
            catch { }
        }

        /// <summary>按当前授权状态（未激活 / 被下线 / 过期）显示或隐藏遮罩浮层，并换对应文案。</summary>
        public void ApplyGates()
        {
            // Footers are refreshed first and on their own, so a failure there doesn't block the
            // overlay update.
            try { PaletteHost.RefreshAllFooters(); } catch { }
            try
            {
                if (ExpiredOverlay == null) return;
                bool kicked = IsKicked();
                bool unlicensed = !FeaturePermissions.IsActivatedNow;
                // The overlay shows when any one of kicked, expired or not activated holds, and
                // hides only when none does.
                bool lockOn = kicked || IsExpiryBlocked() || unlicensed;
                ExpiredOverlay.Visibility = lockOn ? Visibility.Visible : Visibility.Collapsed;
                if (!lockOn) return;
                // The not-activated text appears only when neither of the other states holds.
                // Kicked takes priority over expired, so a device that is both kicked and expired
                // shows the kicked text.
                if (unlicensed && !kicked && !IsExpiryBlocked())
                {
                    // 未激活
                    if (ExpiredTitle != null) ExpiredTitle.Text = "尚未激活";
                    if (ExpiredHint != null) ExpiredHint.Text = "尚未激活，请登录示例团队官网注册的账号密码。";
                    if (ExpiredHint2 != null) ExpiredHint2.Text = "登录后立即生效，无需重启 CAD。";
                    if (ExpiredRelicenseBtn != null) ExpiredRelicenseBtn.Content = "登录";
                    return;
                }
                if (kicked)
                {
                    string notice = null;
                    // Uses the server notice when it has text, else a fixed message.
                    try { LicenseService lic = LicenseService.Current; if (lic != null && !string.IsNullOrWhiteSpace(lic.KickedNotice)) notice = lic.KickedNotice; } catch { }
                    if (string.IsNullOrWhiteSpace(notice)) notice = "这台设备已被下线，插件暂时不能用。重新登录或重新输入授权码即可恢复。";
                    if (ExpiredTitle != null) ExpiredTitle.Text = "这台设备已被下线";
                    if (ExpiredHint2 != null) ExpiredHint2.Text = notice;
                    if (ExpiredRelicenseBtn != null)
                    {
                        bool acct = false;
                        try { LicenseService lic = LicenseService.Current; acct = lic != null && lic.IsAccountMode; } catch { }
                        // The button label depends on whether the license is in account mode.
                        ExpiredRelicenseBtn.Content = acct ? "重新登录" : "重新输入授权码";
                    }
                    return;
                }
                if (ExpiredTitle != null)
                {
                    string title = "授权已过期";
                    // A negative day count puts the days overdue into the title; -3, for example,
                    // shows 3 days. A null or non-negative value keeps the plain title.
                    try { int? dl = LicenseService.DaysLeftNow; if (dl.HasValue && dl.Value < 0) title = "授权已过期 " + Math.Abs(dl.Value) + " 天"; }
                    catch { }
                    ExpiredTitle.Text = title;
                }
                if (ExpiredHint2 != null) ExpiredHint2.Text = "联系李明续期后自动恢复；如已拿到新授权码，可直接在下面输入。";
                if (ExpiredRelicenseBtn != null) ExpiredRelicenseBtn.Content = "输入新的授权码";
            }
            catch { }
        }

        /// <summary>授权是否已过期（<see cref="LicenseService.IsExpiredNow"/>）。</summary>
        private static bool IsExpiryBlocked()
        {
            // A query that throws counts as not expired, so an error alone never raises the
            // overlay.
            try { return LicenseService.IsExpiredNow; }
            catch { return false; }
        }

        /// <summary>设备是否被踢下线（<see cref="LicenseService.IsKickedNow"/>）。</summary>
        private static bool IsKicked()
        {
            // As with expiry, an exception here counts as not kicked.
            try { return LicenseService.IsKickedNow; }
            catch { return false; }
        }

        /// <summary>浮层按钮：被下线或未激活时走重新登录 / 授权，否则弹授权码输入框；之后刷新浮层。</summary>
        private void Relicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var v = PaletteHost.View;
                // The status text asks the user to reopen the panel with the LORVITOR command.
                if (v == null) { ActionStatus.Text = "面板未就绪，请重新输入 LORVITOR 打开面板"; return; }
                // Kicked or not activated leads to re-login or re-license; otherwise the license
                // dialog opens. ApplyGates then re-reads the state, so the overlay clears if
                // access came back.
                if (IsKicked() || !FeaturePermissions.IsActivatedNow) { v.ReloginOrRelicense(); }
                else { v.ShowLicenseDialog(); }
                ApplyGates();
            }
            catch (Exception ex) { try { ActionStatus.Text = "打开授权窗口失败：" + ex.Message; } catch { } }
        }
    }
}
