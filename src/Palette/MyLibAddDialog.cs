/*
 * A WPF window in which the user picks a CAD source (a dwg/dxf file from disk, or the active
 * drawing in memory), ticks the blocks to add, and fills in group, view label and note; Confirm
 * then turns the result into a list of MyLibDraft for the caller. Every source change goes through
 * ScanNow, which resets selection and search, calls MyLibrary to scan, builds all previews once
 * with FillPreviews, and draws the list with RebuildBlockList. Filtering and switching between
 * tile and list view only redraw from the shared _scan, Previews and _checkedKeys, so ticks
 * survive both. When the source has no blocks but its model space has content, _wholeFileFallback
 * lets OK proceed and adds a single draft with an empty block name. Setting DialogResult closes
 * the window, so it is meant to be opened with ShowDialog, and callers read Drafts and PlanarAuto
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Peltaren.Services;

namespace Peltaren.Palette
{
    /// <summary>加图块面板 —— 用户从【自己电脑上】选一个 CAD 文件。
    /// 选完后把文件里的每个块列出来给他勾（一个文件通常装着同款五金的四个阶段）。
    /// 不用起名字：收进去的时候名字会用数据库里的真实块名（所以不怕重名）。</summary>
    public class MyLibAddDialog : Window
    {
        // ===== 输入 =====
        /// <summary>他选中的文件（绝对路径）；若来自当前图纸则为 MdiActiveDocument 的文件名。</summary>
        public string FilePath { get; private set; }

        /// <summary>是不是用「当前图纸」做来源（而不是从硬盘上挑的文件）。
        ///  true 时不存在磁盘路径，缩略图走数据库路线。</summary>
        public bool FromCurrentDocument { get; private set; }

        /// <summary>现在有没有交给它读的东西 —— 文件路径或当前图纸至少得有一个。</summary>
        private bool CanScan => FromCurrentDocument || !string.IsNullOrEmpty(FilePath);

        // ===== 输出（点「添加」时才有）=====
        /// <summary>点「添加」后是非空的；主程序照着它逐块入库。</summary>
        public List<MyLibDraft> Drafts { get; private set; } = new List<MyLibDraft>();

        // ===== 运行时 =====
        private readonly List<string> _existingGroups;
        private TextBlock _pathText, _statusText, _hintText;

        /// <summary>块列表的承载控件 —— 平铺时是 WrapPanel，列表时是 StackPanel。
        ///  切视图就是换一个面板、把里面的项目按新视图重建一遍。</summary>
        private Panel _blockHost;

        /// <summary>按块名筛选（不分大小写，边打边筛）—— 图纸里常有几百上千个块，
        ///  没有搜索就是在一个灰色阵列里肉眼找字符。</summary>
        private string _viewMode = "tile";   // "tile" | "list"
        /// <summary>
        /// Current search text as typed; RebuildBlockList trims it and matches it anywhere in the
        /// block name, ignoring case, so "  " behaves like no filter at all.
        /// </summary>
        private string _searchText = "";
        /// <summary>
        /// Disabled until a scan returns at least one block, so the user cannot filter an empty or
        /// failed result.
        /// </summary>
        private TextBox _searchBox;
        private TextBlock _searchInfo;
        private Button _tileBtn, _listBtn;
        private ScrollViewer _scroll;

        /// <summary>块名 → 预览（含宽高比）。打开时全量建一遍，之后筛选/切视图都从这里取
        ///  —— 只筛显示不重建预览，否则每敲一个字母都要重开文件、卡得没法用。</summary>
        public Dictionary<string, MyLibPreview> Previews { get; private set; }
                               = new Dictionary<string, MyLibPreview>(StringComparer.OrdinalIgnoreCase);

        /// <summary>平铺视图下的一个图块：一张本体居中的缩略图 + 下面一行块名。
        ///  整块都是可点区域，点哪儿都切换勾选。
        ///
        ///  ★ 用户只挑 <c>Key</c>（块名），绝不由此决定插入什么图 ——
        ///    真正收进图库时是按这个块名从他选的文件/当前图纸里取块定义。
        ///    预览只是看一眼，没接进任何插入路线。</summary>
        private sealed class BlockTile : Border
        {
            /// <summary>
            /// The block name this tile stands for; it is also the key passed back in Changed and
            /// stored in the dialog's _checkedKeys set.
            /// </summary>
            public readonly string Key;
            private readonly Border _box;
            private readonly TextBlock _tick;
            public bool IsChecked { get; private set; }
            /// <summary>用户点了这块的勾选框时触发。</summary>
            public event Action<string, bool> Changed;

            /// <summary>
            /// Fixed tile size in device-independent units: 100 wide by 124 tall, which leaves a
            /// roughly square image area above the single auto-height name row.
            /// </summary>
            private const double W = 100, H = 124;
            /// <summary>
            /// Builds the tile's whole visual tree in code: a two-row grid with the image host in
            /// row 0, the name in row 1, and the tick box overlaid on row 0 in the top-right
            /// corner, so the box sits on top of the thumbnail.
            /// </summary>
            public BlockTile(string key, ImageSource preview, bool isChecked)
            {
                Key = key;
                IsChecked = isChecked;
                Width = W; Height = H;
                Margin = new Thickness(3);
                CornerRadius = new CornerRadius(6);
                BorderThickness = new Thickness(1);
                Background = CtrlBg;
                Cursor = Cursors.Hand;
                ToolTip = key;

                var grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition());
                grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });

                // ---- 缩略图区 ----
                var imgHost = new Border
                {
                    Background = PanelBg,
                    BorderBrush = BorderClr,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    CornerRadius = new CornerRadius(5, 5, 0, 0),
                    Margin = new Thickness(1, 1, 1, 0),
                };
                var inner = new Grid();
                imgHost.Child = inner;
                var img = new Image
                {
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(8),
                };
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                // A null preview leaves the Image without a source, so the tile still shows its
                // empty framed image area and its name rather than failing.
                if (preview != null) img.Source = preview;
                inner.Children.Add(img);
                Grid.SetRow(imgHost, 0);
                grid.Children.Add(imgHost);

                // ---- 块名 ----
                var nameBlock = new TextBlock
                {
                    Text = key,
                    FontSize = 11,
                    Foreground = TextMain,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(5, 3, 5, 4),
                };
                Grid.SetRow(nameBlock, 1);
                grid.Children.Add(nameBlock);

                // ---- 勾选标记（角上小方框）----
                _box = new Border
                {
                    Width = 20, Height = 20,
                    CornerRadius = new CornerRadius(4),
                    BorderThickness = new Thickness(1),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Margin = new Thickness(0, 4, 4, 0),
                };
                _tick = new TextBlock
                {
                    Text = "✓",
                    FontSize = 13, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                _box.Child = _tick;
                Grid.SetRow(_box, 0);
                grid.Children.Add(_box);

                Child = grid;

                // A click anywhere on the tile toggles it; marking the event handled stops it from
                // bubbling further up to the WrapPanel or ScrollViewer.
                MouseLeftButtonUp += (_, e) => { SetChecked(!IsChecked); e.Handled = true; };

                // Paint runs once here so the initial IsChecked value is drawn; Changed is not
                // raised from the constructor, so restoring a tick while rebuilding the list does
                // not write back into _checkedKeys.
                Paint();
            }

            /// <summary>
            /// Changes the tick state and notifies listeners; the dialog uses Changed to keep
            /// _checkedKeys and the OK button in step with the tiles.
            /// </summary>
            public void SetChecked(bool v)
            {
                // Setting the same value again is a no-op, so Changed fires only on a real change
                // and never twice for one click.
                if (IsChecked == v) return;
                IsChecked = v;
                Paint();
                Changed?.Invoke(Key, v);
            }

            /// <summary>
            /// Redraws the tile from IsChecked alone: a checked tile gets the accent border, two
            /// units thick instead of one, and a filled box with a visible tick; unchecked hides
            /// the tick by painting it transparent rather than removing it.
            /// </summary>
            private void Paint()
            {
                BorderBrush = IsChecked ? Accent : BorderClr;
                BorderThickness = new Thickness(IsChecked ? 2 : 1);
                _box.Background = IsChecked ? Accent : CtrlBg;
                _box.BorderBrush = IsChecked ? Accent : BorderClr;
                _tick.Foreground = IsChecked ? AccentInk : Brushes.Transparent;
            }
        }
        private CheckBox _anonCheck;
        /// <summary>
        /// Mirrors _anonCheck and is passed to MyLibrary on every scan; changing it triggers a
        /// rescan, which clears all ticks.
        /// </summary>
        private bool _showAnonymous;
        private ComboBox _groupBox;
        private TextBox _viewBox, _noteBox;
        private Button _okBtn;

        private MyLibScanResult _scan;
        /// <summary>
        /// Names the user has ticked, compared without case, so "Hinge" and "hinge" are one entry.
        /// It outlives filtering and view switches, and Confirm reads it against every scanned
        /// block, so a ticked block hidden by the current search is still added.
        /// </summary>
        private readonly HashSet<string> _checkedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>块列表里是不是空的 —— 是的话就按整份文件当一个图块收进来。</summary>
        private bool _wholeFileFallback;

        /// <summary>「斜置平面自动摆正」—— 入库时把画在斜置平面（等轴测视角画的）上的图块转正。</summary>
        private CheckBox _planarCheck;
        /// <summary>
        /// Starts true but is overwritten in the constructor from the saved preference before any
        /// scan can read it.
        /// </summary>
        private bool _planarAuto = true;
        /// <summary>
        /// Read by the caller after the dialog closes to decide whether blocks are straightened on
        /// import; it holds the last state of the checkbox.
        /// </summary>
        public bool PlanarAuto => _planarAuto;

        // ===== 颜色（配色仿照「设置」对话框，深色底 + 品牌绿强调）=====
        private static readonly Brush Bg        = new SolidColorBrush(Color.FromRgb(0x21, 0x28, 0x30));
        private static readonly Brush PanelBg   = new SolidColorBrush(Color.FromRgb(0x1e, 0x25, 0x30));
        private static readonly Brush CtrlBg    = new SolidColorBrush(Color.FromRgb(0x16, 0x1b, 0x22));
        private static readonly Brush BorderClr = new SolidColorBrush(Color.FromRgb(0x3a, 0x42, 0x50));
        private static readonly Brush TextMain  = new SolidColorBrush(Color.FromRgb(0xe6, 0xed, 0xf3));
        private static readonly Brush TextDim   = new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8));
        private static readonly Brush Accent    = new SolidColorBrush(Color.FromRgb(0x2d, 0xd4, 0xbf));
        private static readonly Brush AccentInk = new SolidColorBrush(Color.FromRgb(0x03, 0x20, 0x1c));
        private static readonly Brush Warn      = new SolidColorBrush(Color.FromRgb(0xf5, 0x9e, 0x0b));

        /// <summary>
        /// Builds the whole layout in code: a six-row root grid (intro, source row, planar option,
        /// block list taking the remaining height, form, buttons). Nothing is scanned here; the
        /// list stays empty until a source is chosen.
        /// </summary>
        public MyLibAddDialog(List<string> existingGroups)
        {
            // A null group list is treated as no existing groups, so the combo box simply starts
            // empty.
            _existingGroups = existingGroups ?? new List<string>();

            Title = "添加图块到我的图库";
            Width = 640; Height = 700;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Bg;
            ResizeMode = ResizeMode.CanResize;
            MinWidth = 520; MinHeight = 560;
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Segoe UI, Arial");

            var root = new Grid { Margin = new Thickness(12) };
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });   // 说明
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });   // 文件
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });   // 斜置平面摆正
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 块列表
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });   // 表单
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });   // 按钮

            // ===== 说明 =====
            var intro = new TextBlock
            {
                Text = "两个来源，点哪个都行：\n" +
                       "· 选择 CAD 文件… —— 从硬盘上挑一个 dwg / dxf；\n" +
                       "· 用当前图纸 —— 直接用 CAD 里正开着的那张图（不用先保存）。\n" +
                       "勾选要放进图库的图块。不用管命名规则；一个命名块都没有也没关系 —— 会自动把整本当一个图块收进来。",
                FontSize = 12, Foreground = TextDim, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
            };
            Grid.SetRow(intro, 0);
            root.Children.Add(intro);

            // ===== 文件行：选择 CAD 文件… + 用当前图纸 + 路径 =====
            var fileRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var pickBtn = new Button
            {
                Content = "选择 CAD 文件…",
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = Cursors.Hand,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(0x3b, 0x82, 0xf6)),
                BorderThickness = new Thickness(0),
                FontSize = 12, FontWeight = FontWeights.SemiBold,
            };
            // Picking a file runs PickFile, which rescans only if the user actually chose a file
            // in the open dialog.
            pickBtn.Click += (_, __) => PickFile();
            DockPanel.SetDock(pickBtn, Dock.Left);
            fileRow.Children.Add(pickBtn);

            // ★ 直接用「当前打开的图纸」作为来源，不用先存成外部文件再去挑。
            //  ★ 与 pickBtn 并排、不藏在弹窗里。
            var curBtn = new Button
            {
                Content = "用当前图纸",
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = Cursors.Hand,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(0x11, 0x82, 0x7a)),
                BorderThickness = new Thickness(0),
                FontSize = 12, FontWeight = FontWeights.SemiBold,
                ToolTip = "不选文件 —— 直接就用在 CAD 里正开着的那张图纸：\n" +
                          "· 图里的命名块、无名块（*U12 那种）都会列出来供你勾\n" +
                          "· 没存过盘的新图也能用（不需要先保存）\n" +
                          "★ 只是把图形抄一份进图库，不动你这张图。",
            };
            // Switches the source to the active drawing; if no drawing is open, only the status
            // line changes and the previous source stays in place.
            curBtn.Click += (_, __) => UseCurrentDrawing();
            DockPanel.SetDock(curBtn, Dock.Left);
            fileRow.Children.Add(curBtn);

            // ★ 「列出无名块」放在文件行右侧，一眼就能看到。
            _anonCheck = new CheckBox
            {
                Content = "也列出无名块",
                Foreground = TextMain,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                Cursor = Cursors.Hand,
                ToolTip = "无名块 = CAD 自己编号的块（界面里看不到名字，形如 *U12）。\n" +
                          "默认不列出来 —— 图纸里常有成百上千个（标注块之类），全列会淹没你要找的。\n" +
                          "勾上之后，列表里会多出「*U12 · 无名块」这样的条目，勾哪个就收哪个。",
            };
            // Both handlers set the flag first and only rescan when a source exists, so ticking
            // the box before choosing a file just stores the choice for the first scan.
            _anonCheck.Checked   += (_, __) => { _showAnonymous = true;  if (CanScan) ScanNow(); };
            _anonCheck.Unchecked += (_, __) => { _showAnonymous = false; if (CanScan) ScanNow(); };
            DockPanel.SetDock(_anonCheck, Dock.Right);
            fileRow.Children.Add(_anonCheck);

            // Shows only the file name; the full path goes into the tooltip in PickFile and
            // UseCurrentDrawing.
            _pathText = new TextBlock
            {
                Text = "还没有选文件",
                FontSize = 11, Foreground = TextDim,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = "选中的文件（鼠标停在这里可看完整路径）",
            };
            fileRow.Children.Add(_pathText);
            Grid.SetRow(fileRow, 1);
            root.Children.Add(fileRow);

            // ===== 斜置平面自动摆正（单独一行，下面带一句说明）=====
            var planarRow = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            // IsChecked is set from the saved preference inside the initializer, before the
            // Checked/Unchecked handlers are attached further down, so loading the preference does
            // not save it again or rebuild previews.
            _planarCheck = new CheckBox
            {
                Content = "斜置平面自动摆正",
                Foreground = TextMain,
                FontSize = 12,
                Cursor = Cursors.Hand,
                ToolTip =
                    "有些图块是照着等轴测（斜着看）的视角画的 —— 整张图其实躺在一个斜着的平面上。\n" +
                    "这种块存进图库、插到图纸里之后，俯视图下看是斜的、压扁约 42%。\n\n" +
                    "勾上：入库时自动把它转平，俯视图里看到的就是正的、不变形。\n" +
                    "不勾：原样存进去（跟以前版本一样）。\n\n" +
                    "★ 只在「整批内容恰好是一张斜着的平面图」时才转 ——\n" +
                    "  混着别的方向的内容（比如斜的 + 平的框在一起）不会被转，请放心。",
                IsChecked = PreferencesService.GetMyLibPlanarAuto(),
            };
            // Copies the loaded preference into the field; IsChecked is a nullable bool, and
            // anything but true counts as off.
            _planarAuto = _planarCheck.IsChecked == true;
            // Attached only after the initial value is in place, so from now on every toggle saves
            // the preference and refreshes the previews.
            _planarCheck.Checked += (_, __) => OnPlanarToggled(on: true);
            _planarCheck.Unchecked += (_, __) => OnPlanarToggled(on: false);
            planarRow.Children.Add(_planarCheck);
            planarRow.Children.Add(new TextBlock
            {
                Text = "把画在斜置平面上的图块转正，俯视图下就是正的",
                FontSize = 11, Foreground = TextDim,
                Margin = new Thickness(22, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });
            Grid.SetRow(planarRow, 2);
            root.Children.Add(planarRow);

            // ===== 块列表 =====
            var listBox = new Border
            {
                Background = PanelBg,
                BorderBrush = BorderClr,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
            };
            var listGrid = new Grid();
            listGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            listGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            listGrid.RowDefinitions.Add(new RowDefinition());

            // 工具条：「N 个块」+ 视图切换（平铺 / 列表）
            var toolbar = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            toolbar.ColumnDefinitions.Add(new ColumnDefinition());
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

            _statusText = new TextBlock
            {
                Text = "等待选文件…", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = TextMain, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            Grid.SetColumn(_statusText, 0);
            toolbar.Children.Add(_statusText);

            var modePanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            _tileBtn = MakeModeBtn("▦ 平铺", active: true,  onClick: () => SetViewMode("tile"));
            _listBtn = MakeModeBtn("☰ 列表", active: false, onClick: () => SetViewMode("list"));
            modePanel.Children.Add(_tileBtn);
            modePanel.Children.Add(_listBtn);
            Grid.SetColumn(modePanel, 1);
            toolbar.Children.Add(modePanel);

            // 搜索框（图纸里几百上千个块，肉眼找不了）
            var searchPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _searchBox = new TextBox
            {
                Width = 132, FontSize = 12,
                Background = CtrlBg, Foreground = TextMain, CaretBrush = TextMain,
                BorderBrush = BorderClr, Padding = new Thickness(4, 2, 4, 2),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "按块名过滤（边打边筛，不分大小写）",
                IsEnabled = false,
            };
            // Each keystroke stores the text and redraws the list straight from the existing scan
            // and previews, with no file access, which keeps typing responsive on large drawings.
            _searchBox.TextChanged += (_, __) => { _searchText = _searchBox.Text ?? ""; RebuildBlockList(); };
            searchPanel.Children.Add(_searchBox);
            _searchInfo = new TextBlock
            {
                FontSize = 11, Foreground = TextDim,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
            };
            searchPanel.Children.Add(_searchInfo);
            Grid.SetColumn(searchPanel, 2);
            toolbar.Children.Add(searchPanel);

            Grid.SetRow(toolbar, 0);
            listGrid.Children.Add(toolbar);

            _hintText = new TextBlock
            {
                Text = "", FontSize = 11, Foreground = TextDim,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
                Visibility = Visibility.Collapsed,
            };
            Grid.SetRow(_hintText, 1);
            listGrid.Children.Add(_hintText);

            // The initial host is a WrapPanel to match the default "tile" mode; RebuildBlockList
            // swaps it for a StackPanel when the mode is "list".
            _blockHost = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Horizontal scrolling is disabled so the WrapPanel is held to the viewport width and
            // wraps tiles into rows instead of laying them out on one long line.
            _scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MinHeight = 210,
                Content = _blockHost,
            };
            Grid.SetRow(_scroll, 2);
            listGrid.Children.Add(_scroll);

            listBox.Child = listGrid;
            Grid.SetRow(listBox, 3);
            root.Children.Add(listBox);

            // ===== 表单 =====
            var form = new Grid { Margin = new Thickness(0, 10, 0, 4) };
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            form.ColumnDefinitions.Add(new ColumnDefinition());
            form.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            form.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            form.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });

            AddFieldLabel(form, 0, "分组");
            var groupRow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            groupRow.ColumnDefinitions.Add(new ColumnDefinition());
            groupRow.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            groupRow.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

            // Editable, so the user may type a group name that is not in the list; Confirm reads
            // Text rather than SelectedItem for that reason.
            _groupBox = new ComboBox
            {
                IsEditable = true,
                FontSize = 12,
                Height = 26,
                Background = new SolidColorBrush(Color.FromRgb(0xfa, 0xfa, 0xfa)),   // ← 收起来态浅灰（不是纯白，免得刺眼）
                Foreground = Brushes.Black,
                BorderBrush = BorderClr,
                VerticalContentAlignment = VerticalAlignment.Center,
                ItemContainerStyle = MakeComboItemStyle(),                           // ← 下拉项：浅底 + 黑字
                ToolTip = "同款五金可以取同一个分组名，面板左侧会按分组展开。留空也行。",
            };
            // 已有分组的候选项
            foreach (var g in _existingGroups)
                _groupBox.Items.Add(g);

            Grid.SetRow(_groupBox, 0);
            Grid.SetColumn(_groupBox, 0);
            groupRow.Children.Add(_groupBox);

            var newBtn = new Button
            {
                Content = "＋ 新建",
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(6, 0, 0, 0),
                Cursor = Cursors.Hand,
                FontSize = 12,
                Background = new SolidColorBrush(Color.FromRgb(0x3a, 0x42, 0x50)),
                Foreground = TextMain,
                BorderThickness = new Thickness(0),
                ToolTip = "新建一个分组名（会立刻加进上面的下拉并选中）",
            };
            newBtn.Click += (_, __) => NewGroup();
            Grid.SetColumn(newBtn, 1);
            groupRow.Children.Add(newBtn);

            var manageBtn = new Button
            {
                Content = "管理分组…",
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(6, 0, 0, 0),
                Cursor = Cursors.Hand,
                FontSize = 12,
                Background = new SolidColorBrush(Color.FromRgb(0x3a, 0x42, 0x50)),
                Foreground = TextMain,
                BorderThickness = new Thickness(0),
                ToolTip = "改名、删除分组（删除只清组名，图块一条都不会少）。把名字改成另一个分组的名字就等于并组。",
            };
            manageBtn.Click += (_, __) => ManageGroups();
            Grid.SetColumn(manageBtn, 2);
            groupRow.Children.Add(manageBtn);

            Grid.SetRow(groupRow, 0);
            Grid.SetColumn(groupRow, 1);
            form.Children.Add(groupRow);

            AddFieldLabel(form, 1, "视图标签");
            _viewBox = new TextBox
            {
                FontSize = 12, Background = CtrlBg, Foreground = TextMain,
                CaretBrush = TextMain, BorderBrush = BorderClr,
                Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(4, 2, 4, 2),
                ToolTip = "随便写：正视图 / 俯视 / 侧面 / F… 留空也行。你的图有几个视图就写几个，不要求六个。",
            };
            Grid.SetRow(_viewBox, 1);
            Grid.SetColumn(_viewBox, 1);
            form.Children.Add(_viewBox);

            AddFieldLabel(form, 2, "备注");
            _noteBox = new TextBox
            {
                FontSize = 12, Background = CtrlBg, Foreground = TextMain,
                CaretBrush = TextMain, BorderBrush = BorderClr,
                Padding = new Thickness(4, 2, 4, 2),
                ToolTip = "给自己看的备注，比如规格、品牌、在哪个柜子上用过。",
            };
            Grid.SetRow(_noteBox, 2);
            Grid.SetColumn(_noteBox, 1);
            form.Children.Add(_noteBox);

            Grid.SetRow(form, 4);
            root.Children.Add(form);

            // ===== 按钮行 =====
            // ★ 「也列出无名块」在文件行右侧（紧挨着「选择 CAD 文件…」那一行），这里只剩确认/取消。
            var btnRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0),
            };

            var cancel = new Button
            {
                Content = "取消", Padding = new Thickness(16, 5, 16, 5),
                Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand,
                Background = new SolidColorBrush(Color.FromRgb(0x3a, 0x42, 0x50)),
                Foreground = TextMain, BorderThickness = new Thickness(0), FontSize = 12,
            };
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return false; Drafts stays empty.
            cancel.Click += (_, __) => { DialogResult = false; };
            btnRow.Children.Add(cancel);

            // Starts disabled; only UpdateOkState enables it, after a successful scan that either
            // has ticks or falls back to importing the whole file.
            _okBtn = new Button
            {
                Content = "添加到我的图库", Padding = new Thickness(16, 5, 16, 5),
                Cursor = Cursors.Hand,
                Background = Accent, Foreground = AccentInk,
                BorderThickness = new Thickness(0), FontSize = 12, FontWeight = FontWeights.SemiBold,
                IsEnabled = false,
            };
            // Confirm may return without closing (nothing to add), so the button can be clicked
            // again after changing the selection.
            _okBtn.Click += (_, __) => Confirm();
            btnRow.Children.Add(_okBtn);

            Grid.SetRow(btnRow, 5);
            root.Children.Add(btnRow);

            Content = root;
        }

        /// <summary>
        /// Puts a fixed-width label in column 0 of the given row so the form's input boxes line up
        /// in column 1.
        /// </summary>
        private static void AddFieldLabel(Grid g, int row, string text)
        {
            var tb = new TextBlock
            {
                Text = text, FontSize = 12, Foreground = TextDim, Width = 64,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 6),
            };
            Grid.SetRow(tb, row); Grid.SetColumn(tb, 0);
            g.Children.Add(tb);
        }

        /// <summary>分组下拉里每一项的样式：浅底 + 黑字，鼠标悬停时换成浅蓝底。</summary>
        private static Style MakeComboItemStyle()
        {
            // The style targets ComboBoxItem, so it only affects the drop-down entries, not the
            // edit box, which gets its own background in the constructor.
            var style = new Style(typeof(ComboBoxItem));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
            style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xfa, 0xfa, 0xfa))));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 2, 4, 2)));

            // IsHighlighted covers both mouse hover and keyboard navigation, so the highlighted
            // item gets the light-blue background either way.
            var hover = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xc9, 0xd7, 0xe8))));
            hover.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
            style.Triggers.Add(hover);
            return style;
        }

        // =============================================================
        // 选文件
        // =============================================================

        private void PickFile()
        {
            // CheckFileExists makes the standard dialog reject names typed for files that do not
            // exist, so ScanNow always gets a path to an existing file.
            var dlg = new OpenFileDialog
            {
                Title = "选一个你自己的 CAD 图块文件",
                Filter = "CAD 图块文件|*.dwg;*.dxf|AutoCAD 图纸 (*.dwg)|*.dwg|图形交换文件 (*.dxf)|*.dxf|所有文件|*.*",
                CheckFileExists = true,
            };
            // A cancelled dialog returns without touching the current source, scan or ticks.
            if (dlg.ShowDialog() != true) return;
            // Clears the active-drawing mode before setting the path, so ScanNow and FillPreviews
            // take the file route.
            FromCurrentDocument = false;
            FilePath = dlg.FileName;
            _pathText.Text = Path.GetFileName(FilePath);
            _pathText.ToolTip = FilePath;
            ScanNow();
        }

        /// <summary>把「当前打开并激活的图纸」当成来源。
        ///  不需要先存盘 —— 图上的块可以直接从内存里读出来收进图库。
        ///  文件路径一栏照样显示，新建图纸就显示「当前图纸（还没存盘）」。</summary>
        private void UseCurrentDrawing()
        {
            // Reading the document manager may throw outside a normal drawing context; the
            // exception is swallowed and treated as no open drawing.
            Autodesk.AutoCAD.ApplicationServices.Document doc = null;
            try { doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; }
            catch { }
            // No drawing open: show a warning and leave FromCurrentDocument, FilePath and the
            // current list as they were.
            if (doc == null)
            {
                _statusText.Text = "现在没有打开的图纸 —— 先用「选择 CAD 文件…」从硬盘上选一个。";
                _statusText.Foreground = Warn;
                return;
            }
            FromCurrentDocument = true;
            // FilePath holds the document name here only as a label for display and for the
            // whole-file draft name; the scan and previews read the in-memory database, not this
            // path.
            try { FilePath = doc.Name ?? ""; } catch { FilePath = ""; }

            string fileLabel = "";
            try { fileLabel = Path.GetFileName(doc.Name ?? ""); } catch { }
            // An empty name, or one whose file-name part cannot be read, is shown as an unsaved
            // drawing.
            if (string.IsNullOrEmpty(fileLabel)) fileLabel = "当前图纸（还没存盘）";
            _pathText.Text = fileLabel + "（当前图纸）";
            _pathText.ToolTip = (FilePath ?? "") + "\n★ 取的是这张图纸【内存里】的内容，本机文件没动。";
            ScanNow();
        }

        /// <summary>扫一遍文件和模型空间，把块列表画出来</summary>
        private void ScanNow()
        {
            // Resets every piece of per-scan state before scanning, so a failed scan never leaves
            // ticks, filters or an enabled OK button from the previous source.
            _statusText.Text = FromCurrentDocument ? "正在读当前图纸…" : "正在读取文件…";
            _hintText.Visibility = Visibility.Collapsed;
            _blockHost.Children.Clear();
            // Ticks are dropped on every rescan, including a toggle of the unnamed-block option,
            // because names from the old scan may not exist in the new one.
            _checkedKeys.Clear();
            // _searchText is cleared before the box text, so if clearing the box fires
            // TextChanged, the handler already sees an empty filter.
            _searchText = "";
            _searchBox.Text = "";
            _searchBox.IsEnabled = false;
            _searchInfo.Text = "";
            _wholeFileFallback = false;
            _okBtn.IsEnabled = false;
            _tileBtn.IsEnabled = false;
            _listBtn.IsEnabled = false;

            // 几百上千个块要打开一遍文件、取扩展包围盒 —— 光标给个「正在忙」的反馈
            Mouse.OverrideCursor = Cursors.Wait;
            // The finally block resets the wait cursor even if the scan or preview build throws.
            try
            {
                if (FromCurrentDocument)
                    _scan = MyLibrary.ScanCurrentDocument(_showAnonymous);   // ★ 用当前活动图纸
                else
                    _scan = MyLibrary.Scan(FilePath, _showAnonymous);

                // Previews are built once per scan here; filtering and view changes reuse them
                // later without reopening the source.
                FillPreviews();
            }
            finally { Mouse.OverrideCursor = null; }

            // A null result and a result with Ok false are reported the same way; the list stays
            // cleared and the search, view and OK controls remain disabled.
            if (_scan == null || !_scan.Ok)
            {
                _statusText.Text = (FromCurrentDocument ? "这张图纸读不了：" : "这个文件读不了：") + (_scan == null ? "未知原因" : _scan.Error);
                _statusText.Foreground = Warn;
                return;
            }
            // Undoes a warning colour left over from an earlier failed scan or from
            // UseCurrentDrawing finding no document.
            _statusText.Foreground = TextMain;
            _searchBox.IsEnabled = _scan.Blocks.Count > 0;
            _tileBtn.IsEnabled = true;
            _listBtn.IsEnabled = true;

            // Whole-file mode needs both conditions: no blocks listed and model space not empty.
            // For example, 0 blocks and 57 model-space entries gives true; 0 and 0 gives false and
            // nothing can be added.
            _wholeFileFallback = _scan.Blocks.Count == 0 && _scan.ModelSpaceCount > 0;
            string sourceLabel = FromCurrentDocument ? "这张图纸" : "这个文件";
            if (_scan.Blocks.Count > 0)
            {
                int anon = 0;
                foreach (var x in _scan.Blocks) if (x.IsAnonymous) anon++;
                // Counts unnamed blocks in the result only for the status line; with 12 blocks of
                // which 3 are unnamed, the message reports both numbers.
                _statusText.Text = anon > 0
                    ? $"{sourceLabel} 里找到 {_scan.Blocks.Count} 个块（其中 {anon} 个是无名块）"
                    : $"{sourceLabel} 里找到 {_scan.Blocks.Count} 个命名块";

                // ★ 提示：看到了「-2D- / -3D」这类命名，是云端图库的命名规则
                //  不是 bug，让用户知道他/她也可以勾勾看收进来
                foreach (var x in _scan.Blocks)
                    if (x.Name.IndexOf("-2D-", StringComparison.OrdinalIgnoreCase) >= 0
                     || x.Name.IndexOf("-3D",  StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // One matching name is enough; the loop stops after the first, so the hint
                        // is shown once however many blocks match.
                        _hintText.Text =
                            "提示：这里边有 -2D- / -3D 命名的块（那是云端图库的命名规则）。" +
                            "你用不用它都行 —— 勾哪个就插哪个。";
                        _hintText.Visibility = Visibility.Visible;
                        break;
                    }
            }
            else if (_wholeFileFallback)
            {
                _statusText.Text = sourceLabel + "里没有命名块，已按整体收进来";
            }
            else
            {
                _statusText.Text = sourceLabel + "里没有可用的图块";
            }

            // 解释：为什么这次是「整份当一个图块」 —— 文件里一个命名块都没有。
            if (_wholeFileFallback)
            {
                // This overwrites the naming-pattern hint, which cannot be set in this branch
                // anyway because whole-file mode means the block list is empty.
                _hintText.Text =
                    sourceLabel + "里没有命名块（整本都是散图），所以会把整" +
                    (FromCurrentDocument ? "张图纸" : "个文件") + "当成一个图块收进来。\n" +
                    "如果图里其实有块、只是名字看不见 —— 把上面那个「也列出无名块」勾上再看看。";
                _hintText.Visibility = Visibility.Visible;
            }
            else if (_scan.Blocks.Count == 0)
            {
                _hintText.Text = sourceLabel + "里既没有命名块、模型空间也是空的，没什么可加的。";
                _hintText.Visibility = Visibility.Visible;
            }

            // 只有一个块的时候，默认就勾上它（最省事的单图块情形）
            if (_scan.Blocks.Count == 1)
                _checkedKeys.Add(_scan.Blocks[0].Name);

            // The list is drawn only after the single-block auto-tick above, so that tile appears
            // already checked, and then the OK button is re-evaluated.
            RebuildBlockList();
            UpdateOkState();
        }

        /// <summary>把 _scan 里每个块的缩略图 + 宽高比一次建好（平铺视图和列表视图都要它）。
        ///  打开新文件 / 用当前图纸 / 切开关「无名块」/ 切「斜置平面自动摆正」时重建一遍；
        ///  ★ 筛选和切视图各自只改显示方式，不碰它。</summary>
        private void FillPreviews()
        {
            // A failed scan gets an empty, case-insensitive dictionary rather than null, so
            // lookups in PreviewOf and MakeRow find nothing and show blank thumbnails.
            if (_scan == null || !_scan.Ok)
            {
                Previews = new Dictionary<string, MyLibPreview>(StringComparer.OrdinalIgnoreCase);
                return;
            }

            // ★ 「用当前图纸」—— 没有磁盘路径，预览直接从当前图纸的数据库建。
            if (FromCurrentDocument)
            {
                // Built in a local dictionary and assigned at the end, so Previews is never left
                // half-filled between blocks.
                var doc = new Dictionary<string, MyLibPreview>(StringComparer.OrdinalIgnoreCase);
                Autodesk.AutoCAD.DatabaseServices.Database db = null;
                try { db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database; }
                catch { }
                // If the active drawing's database cannot be read, the result is an empty preview
                // set and the blocks are listed without thumbnails.
                if (db != null)
                    foreach (var it in _scan.Blocks)
                    {
                        // Each block is built in its own try, so one block that fails to render
                        // loses only its own thumbnail; a null result is skipped the same way.
                        try
                        {
                            var p = MyLibraryPreview.BuildFromDb(db, it.Name, _planarAuto);
                            if (p != null) doc[it.Name] = p;
                        }
                        catch { }
                    }
                Previews = doc;
                return;
            }

            // In file mode all previews come from one BuildMany call with the block names in scan
            // order, at a size parameter of 96.
            var keys = new List<string>();
            foreach (var it in _scan.Blocks) keys.Add(it.Name);
            // The empty key stands for the whole model space and is requested along with the block
            // names, so a preview also exists under "".
            keys.Add("");   // 整个模型空间，也收一张图，不然「整体收进来」那种情形就是空白格子
            Previews = MyLibraryPreview.BuildMany(FilePath, keys, 96, _planarAuto);
        }

        /// <summary>★「斜置平面自动摆正」checkbox 变动时调用。
        ///  ★ 只要切换了 checkbox 状态：
        ///    1) 更新 _planarAuto（供下游使用）
        ///    2) 持久化到 PreferencesService（下次打开还是同样状态）
        ///    3) 重建预览 —— 转正之后缩略图轮廓会变，
        ///       所以得立刻把列表里的图块缩略图刷一遍，不然用户看着是错的。</summary>
        private void OnPlanarToggled(bool on)
        {
            // The field is updated before anything else, so the next scan or preview build uses
            // the new setting even if saving the preference fails.
            _planarAuto = on;
            // ★ 记下来下次打开也按这个选。
            try { PreferencesService.SaveMyLibPlanar(on); } catch { }

            // Without a source, or before the first scan, only the preference is saved; the first
            // ScanNow will pick up the new value.
            if (!CanScan) return;
            if (_scan == null) return;   // 还没扫过任何文件就别重建（白跑一次）

            // 只有已经扫过文件才要刷缩略图；扫描态下重建预览由 ScanNow 统一接管。
            RebuildPreviews();
        }

        /// <summary>重建预览（斜置摆正 checkbox 触发）。涉及逐块读图再渲染，
        ///  所以用 Mouse.OverrideCursor=Wait 给即时反馈。</summary>
        private void RebuildPreviews()
        {
            // A full rebuild of every thumbnail, not just a redraw, because straightening changes
            // each block's outline.
            Mouse.OverrideCursor = Cursors.Wait;
            try { FillPreviews(); }
            finally { Mouse.OverrideCursor = null; }

            // 块列表已经建好了 → 重建它才能让新预览落到 BlockTile 里
            try { RebuildBlockList(); }
            catch { /* 列表还没建好时忽略 */ }
        }

        // =============================================================
        // 视图模式 / 搜索 / 块列表
        // =============================================================

        private void SetViewMode(string mode)
        {
            // Clicking the active mode does nothing, which avoids a needless rebuild.
            if (_viewMode == mode) return;
            _viewMode = mode;
            ApplyModeBtnLook(_tileBtn, mode == "tile");
            ApplyModeBtnLook(_listBtn, mode == "list");
            RebuildBlockList();
        }

        private void RebuildBlockList()
        {
            // Guards against calls made while the constructor is still building the layout.
            if (_blockHost == null) return;

            // With no valid scan the host is simply emptied and the search counter cleared; no
            // placeholder text is added.
            if (_scan == null || !_scan.Ok)
            {
                _blockHost.Children.Clear();
                UpdateSearchInfo(0, 0);
                return;
            }

            // Any mode other than "list" is treated as tile view.
            bool tile = _viewMode != "list";
            // 承载控件和视图模式对不上 → 新建一个（WrapPanel 与 StackPanel 互换）
            bool needRebuild = tile ? !(_blockHost is WrapPanel)
                                    : !(_blockHost is StackPanel);
            // Only a host of the wrong panel type is replaced; the new panel must also become the
            // ScrollViewer's content, or it would never be shown.
            if (needRebuild)
            {
                Panel host;
                if (tile)
                    host = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                else
                {
                    var sp = new StackPanel();
                    sp.Orientation = System.Windows.Controls.Orientation.Vertical;
                    host = sp;
                }
                _blockHost = host;
                _scroll.Content = _blockHost;
            }

            _blockHost.Children.Clear();

            // With 300 blocks and the search "hinge", only names containing "hinge" in any case
            // are added, and the counter shows the hit count out of 300.
            string key = (_searchText ?? "").Trim();
            int total = _scan.Blocks.Count;
            int shown = 0;

            foreach (var b in _scan.Blocks)
            {
                if (key.Length > 0 &&
                    b.Name.IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                shown++;

                // The tick state comes from _checkedKeys, not from the old controls, which is why
                // ticks survive filtering and view switches even though every control is
                // recreated.
                bool wasChecked = _checkedKeys.Contains(b.Name);

                if (tile)
                {
                    // Thumbnails in tile view are requested at a size parameter of 72; a missing
                    // preview gives a tile with an empty image area.
                    var tile2 = new BlockTile(b.Name, PreviewOf(b.Name), wasChecked);
                    // Each new tile writes its own ticks back into the shared set and refreshes
                    // the OK button; old tiles are discarded together with their handlers when the
                    // host is cleared.
                    tile2.Changed += (k, v) =>
                    {
                        if (v) _checkedKeys.Add(k);
                        else _checkedKeys.Remove(k);
                        UpdateOkState();
                    };
                    _blockHost.Children.Add(tile2);
                }
                else
                {
                    // The block name goes into Tag and the label comes from DisplayName, so ticks
                    // are always keyed by the real block name whatever text is shown.
                    var cb = new CheckBox
                    {
                        Content = MakeRow(b.Name, b.DisplayName),
                        Tag = b.Name,
                        IsChecked = wasChecked,
                        Foreground = TextMain,
                        FontSize = 12,
                        Margin = new Thickness(2, 3, 0, 0),
                    };
                    // The key is read back from the sender's Tag; setting IsChecked in the
                    // initializer happens before these handlers are attached, so restoring a tick
                    // does not fire them.
                    cb.Checked   += (s, __) => { _checkedKeys.Add((string)((CheckBox)s).Tag); UpdateOkState(); };
                    cb.Unchecked += (s, __) => { _checkedKeys.Remove((string)((CheckBox)s).Tag); UpdateOkState(); };
                    _blockHost.Children.Add(cb);
                }
            }

            // Total zero means the scan found no blocks at all, which is a different message from
            // a search that merely hides everything.
            if (total == 0)
            {
                _blockHost.Children.Add(new TextBlock
                {
                    Text = "（没有命名块 —— 会按整体收进来）",
                    FontSize = 11, Foreground = TextDim,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(2, 2, 0, 0),
                });
            }
            else if (shown == 0)
            {
                // The untrimmed text is not shown; the message quotes the trimmed key that was
                // actually matched.
                _blockHost.Children.Add(new TextBlock
                {
                    Text = "没有块名包含「" + key + "」的图块。",
                    FontSize = 11, Foreground = TextDim,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(2, 2, 0, 0),
                });
            }

            // Runs on every rebuild, so the counter always reflects the current filter.
            UpdateSearchInfo(shown, total);
        }

        private void UpdateSearchInfo(int hit, int total)
        {
            if (_searchInfo == null) return;
            // Empty when there are no blocks; otherwise the full count is shown alone, or hits
            // over total while a filter narrows the list.
            if (total == 0) { _searchInfo.Text = ""; return; }
            _searchInfo.Text = hit == total
                ? $"共 {total}"
                : $"命中 {hit} / 共 {total}";
        }

        /// <summary>取出一个块的缩略图；取不到 → null（图块只显示空白的缩略图区）。
        ///  ★ 缩略图由我们自己从块定义几何直出，不依赖 DWG 自带的 BMP。</summary>
        private ImageSource PreviewOf(string key)
        {
            try
            {
                // A missing key leaves p null; the result is whatever MyLibThumb.ForPreview
                // returns for that, and any exception becomes a null image.
                MyLibPreview p = null;
                if (Previews != null) Previews.TryGetValue(key ?? "", out p);
                return MyLibThumb.ForPreview(p, 72);
            }
            catch { return null; }
        }

        /// <summary>列表视图里每一行的内容：有缩略图 → 「小图 + 块名」的横排；否则直接是块名（原样字符串）。</summary>
        private object MakeRow(string key, string text)
        {
            try
            {
                MyLibPreview p = null;
                if (Previews != null) Previews.TryGetValue(key ?? "", out p);
                // List rows use a smaller thumbnail size of 40 than the tiles' 72.
                var img = MyLibThumb.ForPreview(p, 40);
                // With no image, the row content is the plain string, which the CheckBox shows as
                // text.
                if (img == null) return text;
                var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                panel.Children.Add(new Image
                {
                    Source = img, Width = 40, Height = 40,
                    Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                });
                panel.Children.Add(new TextBlock
                {
                    Text = text, Foreground = TextMain, FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                return panel;
            }
            catch { return text; }
        }

        /// <summary>平铺 / 列表两个按钮外观；active = 当前视图</summary>
        private static void ApplyModeBtnLook(Button b, bool active)
        {
            // The active button gets the accent fill; the inactive one is transparent, so the pair
            // reads as a segmented toggle.
            b.Background = active ? Accent : Brushes.Transparent;
            b.Foreground = active ? AccentInk : TextDim;
        }

        private static Button MakeModeBtn(string text, bool active, Action onClick)
        {
            // Mode buttons start disabled and are only enabled by ScanNow after a successful scan.
            var b = new Button
            {
                Content = text,
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                IsEnabled = false,
            };
            // The click is routed to the supplied action, so the factory does not need to know
            // about SetViewMode.
            b.Click += (_, __) => onClick();
            ApplyModeBtnLook(b, active);
            return b;
        }

        private void UpdateOkState()
        {
            // OK needs a successful scan and either at least one tick or the whole-file fallback.
            _okBtn.IsEnabled = _scan != null && _scan.Ok && (_checkedKeys.Count > 0 || _wholeFileFallback);
            // A disabled button is also dimmed to 0.42 opacity so the state is visible against the
            // dark background.
            _okBtn.Opacity = _okBtn.IsEnabled ? 1.0 : 0.42;
        }

        // =============================================================
        // 新建分组
        // =============================================================

        /// <summary>「＋ 新建」—— 弹一个小对话框取分组名，而不是直接在下拉框里敲字。</summary>
        private void NewGroup()
        {
            // The dialog is given the names currently in the drop-down, so it can check for
            // duplicates against what the user sees.
            var dlg = new GroupNameDialog(LiveGroups()) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // A null or blank name after trimming is treated as a cancel.
            string name = (dlg.GroupName ?? "").Trim();
            if (name.Length == 0) return;

            // 已经存在 → 直接选中（免得在下拉里出现重复项，后面收进去分成两个组）
            foreach (var it in _groupBox.Items)
            {
                // An existing name that differs only in case is selected in its existing spelling:
                // typing "hinge" when "Hinge" exists selects "Hinge" and adds nothing.
                var s = it as string;
                if (s != null && string.Equals(s, name, StringComparison.OrdinalIgnoreCase))
                {
                    _groupBox.Text = s;
                    return;
                }
            }

            // The group is registered with MyLibrary before it appears in the drop-down; the out
            // value is discarded, so the name is added to the list whatever it reports.
            MyLibrary.AddGroup(name, out _);        // 加进图库的分组
            _groupBox.Items.Add(name);
            _groupBox.Text = name;
        }

        /// <summary>当前下拉里的所有分组（用来在「新建」对话框里查同名）</summary>
        private List<string> LiveGroups()
        {
            // Only non-empty string items are returned.
            var all = new List<string>();
            foreach (var it in _groupBox.Items)
            {
                if (it is string s && !string.IsNullOrEmpty(s)) all.Add(s);
            }
            return all;
        }

        /// <summary>「管理分组…」—— 改名 / 删除分组就是在这里完成的。
        ///  之后重填分组下拉，并把用户原来填的分组放回去，不让它消失。</summary>
        private void ManageGroups()
        {
            // Remembers the typed or selected group before the dialog can rename or delete
            // entries.
            string pick = _groupBox.Text ?? "";
            var dlg = new MyLibGroupDialog { Owner = this };
            dlg.ShowDialog();

            // The drop-down is refilled from MyLibrary.Groups() after the dialog closes, whether
            // or not anything was changed.
            _groupBox.Items.Clear();
            foreach (var g in MyLibrary.Groups()) _groupBox.Items.Add(g);
            // The previous text is put back even if that group was just renamed or deleted; being
            // editable, the combo box keeps it as typed text.
            _groupBox.Text = pick;

            if (dlg.Changed && _hintText != null)
            {
                _hintText.Text = "分组已经改好了 —— 下拉里的候选是最新的（刚改名/删掉的组都跟着变了）。";
                _hintText.Visibility = Visibility.Visible;
            }
        }

        // =============================================================
        // 确定
        // =============================================================

        private void Confirm()
        {
            // Defensive; the OK button is disabled in the same case.
            if (_scan == null || !_scan.Ok) return;

            // Group, view label and note are trimmed, and the same three values are copied into
            // every draft of this batch.
            string group = (_groupBox.Text ?? "").Trim();
            string view = (_viewBox.Text ?? "").Trim();
            string note = (_noteBox.Text ?? "").Trim();

            var drafts = new List<MyLibDraft>();

            // Drafts follow scan order, not the order of ticking; hidden blocks that are still
            // ticked are included.
            foreach (var b in _scan.Blocks)
            {
                if (!_checkedKeys.Contains(b.Name)) continue;
                drafts.Add(new MyLibDraft
                {
                    BlockName = b.Name,
                    Name = b.Name,           // ← 用真实块名，不需要用户输入
                    GroupKey = group,
                    ViewLabel = view,
                    Note = note,
                });
            }

            // 一个命名块都没有 → 把整份文件按一个图块收进来
            if (_wholeFileFallback)
            {
                // The whole-file draft is named after the file without its extension, so
                // "hinge.dwg" becomes "hinge"; an empty or missing path falls back to a fixed
                // label for the current drawing or for a file.
                string wholeName = Path.GetFileNameWithoutExtension(FilePath ?? "");
                if (string.IsNullOrEmpty(wholeName))
                    wholeName = FromCurrentDocument ? "当前图纸" : "整个文件";
                // An empty BlockName marks the draft that takes the whole model space, matching
                // the empty preview key used in FillPreviews.
                drafts.Add(new MyLibDraft
                {
                    BlockName = "",          // ← 空块名 = 整个模型空间
                    Name = wholeName,
                    GroupKey = group,
                    ViewLabel = view,
                    Note = note,
                });
            }

            // Nothing to add leaves the dialog open and Drafts unchanged.
            if (drafts.Count == 0) return;

            // Drafts is replaced only here, just before DialogResult true closes the window, so a
            // cancelled or closed dialog always leaves the initial empty list.
            Drafts = drafts;
            DialogResult = true;
        }
    }
}
