/*
 * Builds the step-definition palette for AutoCAD as a WPF control. It has a title row, a four-tab
 * strip, four pages stacked in one grid cell, a shared area below them and a footer note. The
 * constructor builds every page once, then selects the parameters page and refreshes. SelectTab
 * switches which page is visible and calls LeavePage and EnterPage around watched pages. Parameter
 * edits and the two checkboxes write straight to PluginSettings. The static ShowPanel creates a
 * single instance lazily and hosts it in a palette set, and NotifyStepsChanged refreshes that
 * instance only while its palette is visible.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using WinForms = System.Windows.Forms;
using Peltaren.Services;

namespace Peltaren.Palette {
    /// <summary>
    /// 步骤定义面板：
    ///   命令行版（-1 ~ -8）一行没动，两边换着用。
    /// </summary>
    public partial class StepPanel : UserControl {
        /// <summary>
        /// These two statics are shared by every caller. ShowPanel fills them together on first
        /// use, and NotifyStepsChanged reads them to reach the live instance.
        /// </summary>
        static LorvitorPalette _ps;
        static StepPanel _inst;

        /// <summary>
        /// The page constants serve three purposes: they are indexes into _tabBar, _tabUnder,
        /// _tabText and _pages; they set each tab's left-to-right position in the strip; and they
        /// are the values SelectTab accepts. TabCount must match how many there are.
        /// </summary>
        const int TabCount = 4;
        const int PageParams = 0;
        const int PageSplit = 1;
        const int PageBoards = 2;
        const int PageDiag = 3;
        /// <summary>
        /// There are ten numeric parameter rows. Each is added with its own index from 0 to 9, and
        /// _pBox and _pHint are sized by this constant.
        /// </summary>
        const int ParamCount = 10;

        CheckBox _cPad;
        CheckBox _cAxisX;
        TextBlock _paramState;
        TextBox _inKeys;
        TextBlock _hwNewState;
        TextBlock _hwPickNote;
        StackPanel _tblHost;
        TextBlock _tblState;
        int _spSel;
        bool _spModelOn;
        ObjectId[] _spFocusIds;
        int _spDragFrom;
        bool _spQueued;
        int _spQueuedAt;
        /// <summary>
        /// Timing limits in milliseconds, kept beside the queue and drag state they belong to.
        /// </summary>
        const int QueueGiveUpMs = 8000;
        const string BlankMark = "○";
        const string DragHandleMark = "≡";
        const string RowNoFormat = "PELTAREN_3D_STEP_ROWNO";
        int _spDragAt;
        const int DragClickGuardMs = 800;
        Canvas _dragLayer;
        FrameworkElement _dragGhost;
        Border _dragSlot;
        Border _dragSrcRow;
        double _dragGrabX;
        double _dragGrabY;
        double _dragRowW;
        double _dragRowH;
        bool _dragVisualsOk;
        /// <summary>
        /// Drag-visual tuning: a 12 px gap and two opacities, 0.35 and 0.85.
        /// </summary>
        const double DragGapPx = 12;
        const double DragSourceOpacity = 0.35;
        const double DragGhostOpacity = 0.85;
        StackPanel _bdHost;
        TextBlock _bdState;
        List<CommandsBoardDefine.DefineBoard> _bdAll;
        HashSet<ObjectId> _bdSel;
        bool _bdModelOn;
        System.Windows.Threading.DispatcherTimer _pgWatch;
        bool _pgPickDirty;
        ObjectId[] _pgPendingPick;
        bool _pgHasPending;
        Autodesk.AutoCAD.ApplicationServices.Document _pgHookedDoc;
        bool _pgWarned;
        TextBox _receipt;
        TextBlock _actState;
        bool _busy;
        bool _sync;
        CheckBox _chkPre;
        bool _preSilent;
        TextBlock _preState;
        const string ActiveMark = "◆";
        bool _spFocusBoards;
        int _spKeepNo;
        bool _spKeepBoards;
        const double SepNudgeMm = 50;

        /// <summary>
        /// Parallel per-tab arrays. BuildTabStrip fills the first three, the constructor fills
        /// _pages, and SelectTab rewrites all four whenever the page changes.
        /// </summary>
        readonly Border[] _tabBar = new Border[TabCount];
        readonly Border[] _tabUnder = new Border[TabCount];
        readonly TextBlock[] _tabText = new TextBlock[TabCount];
        readonly FrameworkElement[] _pages = new FrameworkElement[TabCount];
        /// <summary>
        /// The start value of -1 means no page is selected yet. Without it, the constructor's first
        /// SelectTab(PageParams) would match _cur == 0 and return without showing anything.
        /// </summary>
        int _cur = -1;
        /// <summary>
        /// Indexed by the parameter row number that is passed to AddNumRow.
        /// </summary>
        readonly TextBox[] _pBox = new TextBox[ParamCount];
        readonly TextBlock[] _pHint = new TextBlock[ParamCount];
        readonly List<Button> _actBtns = new List<Button>();
        readonly CheckBox[] _hwNew = new CheckBox[3];
        readonly List<Button> _rowBtns = new List<Button>();
        readonly List<int> _spRowNos = new List<int>();
        readonly List<Border> _spRowBg = new List<Border>();
        readonly List<TextBlock> _spRowSeq = new List<TextBlock>();
        readonly List<TextBlock> _spRowArrow = new List<TextBlock>();
        readonly List<bool> _spRowBlank = new List<bool>();
        readonly List<double> _dragMidY = new List<double>();
        readonly List<Thickness> _dragMargin = new List<Thickness>();
        int _spDragGap = -1;
        readonly List<BoardRowVm> _bdRows = new List<BoardRowVm>();
        string _bdPlanNote = "";
        readonly List<Border> _bdRowBg = new List<Border>();
        readonly List<Border> _bdRowBar = new List<Border>();
        readonly List<TextBlock> _bdRowSeq = new List<TextBlock>();
        string _pgPickKey = "";
        int _preFor = -1;
        /// <summary>
        /// Stores per-key booleans for the pre-step state. It is keyed by int, and _preFor starts
        /// at -1.
        /// </summary>
        readonly Dictionary<int, bool> _preUser = new Dictionary<int, bool>();

        public StepPanel() {
            Background = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBg);
            UseLayoutRounding = true;
            var root = new Grid { Margin = new Thickness(10, 8, 10, 8) };
            // There are five rows. Only the page area is star-sized, so it takes all the height
            // left after the title, tabs, shared area and note.
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 标题
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 标签栏
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 页面区
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 页面共用区
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 免责

            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            head.Children.Add(new TextBlock {
                Text = "步骤定义", FontSize = 13.5, FontWeight = FontWeights.Bold,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText), VerticalAlignment = VerticalAlignment.Center
            });
            head.Children.Add(LorvitorPaletteKit.HelpIcon(
                "把装配过程编排成「第 N 步要做哪几块板」，并从这里生成每一步的演示件、出线稿、翻页往下做。\n"
              + "参数改完立刻生效（存在本机，不是图纸里）。\n"
              + "「板 件」页：按编号列出图上已经定义过的板；点一行就在模型里认出是哪一块。\n"
              + "命令行版（命令里输 -1 ~ -8）一行没动，随时可以两边换着用。"));
            // The title and help icon sit in row 0. The help text explains that parameters are
            // stored on this machine rather than in the drawing.
            root.Children.Add(head); Grid.SetRow(head, 0);

            var strip = BuildTabStrip();
            root.Children.Add(strip); Grid.SetRow(strip, 1);

            // 页面区：四页同占，只切可见性
            var area = new Border {
                MinHeight = 440, Background = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBg),
                BorderBrush = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBorder), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 6, 8, 6)
            };
            // All four pages share one Grid cell and start collapsed. Switching tabs only flips
            // Visibility, so each page keeps its controls and state between visits.
            var pages = new Grid();
            _pages[PageParams] = BuildParamsPage();
            _pages[PageSplit] = BuildSplitPage();
            _pages[PageBoards] = BuildBoardsPage();
            _pages[PageDiag] = BuildDiagPage();
            for (int i = 0; i < TabCount; i++) {
                _pages[i].Visibility = Visibility.Collapsed;
                pages.Children.Add(_pages[i]);
            }
            area.Child = pages;
            // The bordered page area is wrapped in a MeasureCap with CapHeight 500. Together with
            // the border's MinHeight of 440, this bounds the height the page area takes.
            var cap = new MeasureCap { CapHeight = 500, Child = area };
            root.Children.Add(cap); Grid.SetRow(cap, 2);

            var shared = BuildSharedArea();
            root.Children.Add(shared); Grid.SetRow(shared, 3);

            var note = new TextBlock {
                Text = "面板只写「计划表」与参数，绝不删图上已经生成的产物；"
                     + "「板 件」页的黄框与半透是临时显示状态，切页或关面板自动恢复",
                FontSize = 11, Margin = new Thickness(2, 6, 0, 0), TextWrapping = TextWrapping.Wrap,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim)
            };
            root.Children.Add(note); Grid.SetRow(note, 4);

            Content = root;
            // Selecting the first page before RefreshAll makes sure exactly one page is visible
            // when the first refresh runs.
            SelectTab(PageParams);
            RefreshAll();
        }

        // 标签栏：四格等宽铺开，当前页 = 左侧青条 + 加粗 + 底部青条
        FrameworkElement BuildTabStrip() {
            // A one-row UniformGrid gives each of the four tabs an equal width, whatever the
            // length of its label.
            var bar = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = TabCount, Margin = new Thickness(0, 0, 0, 6) };
            for (int i = 0; i < TabCount; i++) {
                // The lambda below needs its own copy of the index. All iterations of a C# for
                // loop share one loop variable, so capturing i directly would make every tab call
                // SelectTab(4) after the loop ends, and SelectTab rejects that value as out of
                // range.
                int idx = i;
                var under = new Border {
                    Width = 3, Background = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexAccent), Visibility = Visibility.Collapsed,
                    VerticalAlignment = VerticalAlignment.Stretch, Margin = new Thickness(0, 2, 6, 2)
                };
                var txt = new TextBlock {
                    Text = TabNames[i], FontSize = 12.5, FontWeight = FontWeights.Normal,
                    Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim), VerticalAlignment = VerticalAlignment.Center
                };
                var inner = new StackPanel { Orientation = Orientation.Horizontal };
                inner.Children.Add(under);
                inner.Children.Add(txt);
                _tabBar[i] = under; _tabText[i] = txt;
                // The 2 px bottom strip is transparent until SelectTab paints it in the accent
                // colour. It is added to the cell before the label row so that it draws
                // underneath.
                var bottom = new Border { Height = 2, Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Bottom };
                _tabUnder[i] = bottom;
                var cell = new Grid { Height = 30 };
                cell.Children.Add(bottom);
                cell.Children.Add(inner);
                var tab = new Border {
                    Child = cell,
                    Background = Brushes.Transparent, CornerRadius = new CornerRadius(4, 4, 0, 0),
                    Margin = new Thickness(0, 0, 3, 0), Padding = new Thickness(6, 0, 6, 0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                tab.MouseLeftButtonUp += (s, e) => SelectTab(idx);
                bar.Children.Add(tab);
            }
            return bar;
        }

        void SelectTab(int i) {
            // Out-of-range indexes are ignored, and so is a click on the current tab. As a result,
            // re-clicking the active tab never triggers Leave and Enter again.
            if (i < 0 || i >= TabCount || i == _cur) return;
            // 离开受监视的页 → 先退出，把屏幕还原
            if (IsWatchedPage(_cur)) LeavePage(_cur);
            _cur = i;
            for (int k = 0; k < TabCount; k++) {
                bool on = k == i;
                _tabBar[k].Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                _tabUnder[k].Background = on ? (Brush)LorvitorPaletteKit.Br(LorvitorPaletteKit.HexAccent) : Brushes.Transparent;
                _tabText[k].FontWeight = on ? FontWeights.Bold : FontWeights.Normal;
                _tabText[k].Foreground = LorvitorPaletteKit.Br(on ? "#E6EDF3" : "#9AA5B0");
                _pages[k].Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            }
            // EnterPage runs only after the new page is visible and _cur already points to it.
            if (IsWatchedPage(i)) EnterPage(i);
        }

        // 页 0：参数
        FrameworkElement BuildParamsPage() {
            var page = new StackPanel { Orientation = Orientation.Vertical };
            page.Children.Add(LorvitorPaletteKit.SectionHeader("参  数",
                "改完立刻生效并存到本机（不是图纸里）。\n"
              + "出厂值就是老版写死的那些数 —— 一个都不改的话，产出与以前逐像素一样。\n"
              + "框里留空 = 用出厂值；填超出范围的数会被夹到边界（框里会显示夹取后的实际值，所见即所得）。",
                null, 12.5));

            // Each call passes a row index, a label, a default, a minimum and a maximum, plus a
            // setter that writes the value into PluginSettings. Here the default is 60 and the
            // range is 0.1 to 100000.
            AddNumRow(page, 0, "分离距离", 60, 0.1, 100000, v => PluginSettings.SepDistanceMm = v,
                "共面对的两块板沿贴合面法线让开多少 mm（-2 预览 / -3 生成本步 / -6 翻页都用它）。");
            AddNumRow(page, 1, "线稿行距", 120, 1, 5000, v => PluginSettings.StepGapY = v,
                "出线稿时（-4）上下两个步骤之间留多少 mm。");
            AddNumRow(page, 2, "线稿留白", 560, 1, 100000, v => PluginSettings.StepLeadY = v,
                "线稿与既有图形之间的最小留白 mm（-4）。线稿永远排在既有图形下方，绝不压图。");
            // The help text is built at run time. 5d.ToString("0.#") yields "5", and the 12d used
            // further down yields "12". The "0.#" format prints no decimal for whole numbers.
            AddNumRow(page, 3, "步骤标记间距", 27, 1, 5000, v => PluginSettings.StepTagGapY = v,
                "步骤标记（第N步 01+03）顶边离图形下边界多少 mm（-3）。27 是量出来的。\n"
              + "★ q1043 起这个数是**下限**：本步图形越高，程序自动放大（图形高 × " + 5d.ToString("0.#")
              + "%），**只会变大、绝不会比你填的更小**。");
            AddNumRow(page, 4, "虚线周期", 24, 0.1, 500, v => PluginSettings.StepDashPeriodMm = v,
                "每块板背面的孔轴线虚线，期望每隔多少 mm 一个划。\n"
              + "★ 段太短（放不下两个周期）时按「这一段放 3 个划」反算，所以短段也不会变成实线。");
            AddNumRow(page, 5, "步骤间距", 120, 1, 100000, v => PluginSettings.StepSpanMm = v,
                "生成新步骤时（-3），这一步整体落在上一步产物的下方，两步之间留多少 mm。\n"
              + "★ 与「分离距离」是两个独立的数：分离距离管本步内两块板让开多少，这个管两步之间隔多远（以前这里是写死的「2 × 分离距离」，改一个必然动另一个）。\n"
              + "★ 与「线稿行距」也不是一回事：那个管 -4 出线稿时线稿行与行之间。\n"
              + "★ q1043 起这个数是**下限**：本步内容越高，程序自动放大（组高 × " + 12d.ToString("0.#")
              + "%），**只会变大、绝不会比你填的更小**。");
            // The hardware-number row sits between parameter rows 5 and 6. Its controls live in
            // _hwNew, _hwNewState and _hwPickNote, not in _pBox.
            AddHwNoRow(page);
            AddNumRow(page, 6, "五金拉出距离", 0, 0.1, 5000, v => PluginSettings.HwPullOutMm = v,
                "生成步骤时（-3），每个五金件沿「它自己的孔轴」从孔里拔出来多少 mm。\n"
              + "★ 出厂 0 = 不拔（五金照原位画在孔里，与 q28~q30b 逐像素一样）。\n"
              + "★ 两块板以上成步、单板成步都生效 —— 它的用途是「让五金从孔里露出来、看得见」。");
            AddNumRow(page, 7, "大面外移距离", 0, 0.1, 5000, v => PluginSettings.HwFaceOutMm = v,
                "只在「单板成步」时生效：把板「大面」上的三合一杆顺着它自己的孔轴再往外挪多少 mm，\n"
              + "并从杆孔口画一条虚线曲线连到挪过去的杆近端（一眼看出这根杆插在这个孔里）。\n"
              + "★ 出厂 0 = 不挪。★ 与上面「五金拉出距离」是叠加关系（先拔、再外移），不是二选一。\n"
              + "★ 两块板以上成步时故意不生效 —— 那时杆的两截各在自己板里，再外移反而把杆拔出孔了。\n"
              + "★ 单板成步时不显示木塞（木塞是两块板拼一起时堵在接缝上的件，单板这一步本来就不装）。");
            AddNumRow(page, 8, "前置步杆未到位", 20, 0.1, 5000, v => PluginSettings.HwPreInsMm = v,
                "勾了「前置步骤」时，杆沿它自己的孔轴**还没插到底**多少 mm，\n"
              + "并从孔口到杆底画一条虚线 —— 画的是「正在装」，不是「装好了」。\n"
              + "★ 出厂 20。★ 与上面「五金拉出距离」**不是**一回事：那个是展览用的大距离（你本机 80，一根 33mm 的杆会整根飞出去），前置步的杆**只认这一格**。");
            AddNumRow(page, 9, "第一步与模型间距", 1500, 1, 100000, v => PluginSettings.StepFirstGapMm = v,
                "还**一块产物都没有**的那一步，与整体模型之间留多少 mm。\n"
              + "★ 出厂 300。★ 第二步起改用「步骤间距」—— 两个旋钮管两件事：\n"
              + "  这个管「第一步离家多远」，那个管「两步之间隔多远」。\n"
              + "★ 与「步骤间距」一样是**下限**：本步内容更大时程序自动放大，只放大不缩小。");

            var axisRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 10, 0, 0) };
            _cAxisX = new CheckBox {
                Content = "步骤往右排（沿 X：第 1 步在模型右边，第 2 步再往右）", FontSize = 12,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText), VerticalAlignment = VerticalAlignment.Center
            };
            // When _sync is set, the handler returns without saving. A failed save is caught and
            // reported in the status line instead of escaping the event.
            _cAxisX.Click += (s, e) => {
                if (_sync) return;
                try {
                    bool on = _cAxisX.IsChecked.GetValueOrDefault();
                    // The new orientation is written immediately. Per the help text, it applies
                    // only to steps generated from now on.
                    PluginSettings.StepLayoutX = on;
                    SetParamState("排布方向 = " + (on ? "往右（沿 X）" : "往下（沿 Y，老口径）") + "，已生效。");
                } catch (System.Exception ex) {
                    SetParamState("★ 保存失败：" + ex.Message);
                }
            };
            axisRow.Children.Add(_cAxisX);
            axisRow.Children.Add(LorvitorPaletteKit.HelpIcon(
                "生成新步骤时，产物往哪个方向排。\n"
              + "勾 = 沿 +X 往右（像板件平铺那样，从左到右就是装配顺序）。\n"
              + "不勾 = 沿 -Y 往下（q14 ~ q1074 的老口径，已生成的老图按这个方向重生成）。\n"
              + "★ 只影响**新生成**的步骤，已生成的不会被回改。"));
            page.Children.Add(axisRow);

            var padRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 12, 0, 0) };
            _cPad = new CheckBox {
                Content = "编号补零（10 以下显示成 01 / 02）", FontSize = 12,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText), VerticalAlignment = VerticalAlignment.Center
            };
            _cPad.Click += (s, e) => {
                if (_sync) return;
                try {
                    bool on = _cPad.IsChecked.GetValueOrDefault();
                    PluginSettings.KeyPadZeros = on;
                    SetParamState("编号补零 = " + (on ? "开（01）" : "关（1）") + "，已生效。");
                } catch (System.Exception ex) {
                    SetParamState("★ 保存失败：" + ex.Message);
                }
            };
            padRow.Children.Add(_cPad);
            padRow.Children.Add(LorvitorPaletteKit.HelpIcon("板件编号 10 以下要不要补零。关掉后显示 1 / 2 / 3（与早期版本一致）。"));
            page.Children.Add(padRow);

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 14, 0, 0) };
            // The reset writes 0 to every numeric setting, true to both flags and an empty pick
            // text. It then reloads the boxes from PluginSettings, so they show whatever values
            // the settings now report.
            btnRow.Children.Add(MakeBtn("恢复出厂值", 110, () => {
                try {
                    PluginSettings.SepDistanceMm = 0;
                    PluginSettings.StepGapY = 0;
                    PluginSettings.StepLeadY = 0;
                    PluginSettings.StepTagGapY = 0;
                    PluginSettings.StepDashPeriodMm = 0;
                    PluginSettings.StepSpanMm = 0;
                    PluginSettings.HwPullOutMm = 0;
                    PluginSettings.HwFaceOutMm = 0;
                    PluginSettings.HwPreInsMm = 0;
                    PluginSettings.StepFirstGapMm = 0;
                    PluginSettings.StepLayoutX = true;
                    PluginSettings.KeyPadZeros = true;
                    PluginSettings.HwPickText = "";
                    // A failure while refreshing the pick note is swallowed so that it cannot stop
                    // the parameter boxes from reloading.
                    try { RefreshHwPickNote(); } catch { }
                    LoadParamsFromSettings();
                    SetParamState("已恢复出厂值。" + FactorySummary());
                } catch (System.Exception ex) {
                    SetParamState("★ 恢复失败：" + ex.Message);
                }
            }));
            page.Children.Add(btnRow);

            _paramState = new TextBlock {
                FontSize = 11, Margin = new Thickness(2, 10, 0, 0), TextWrapping = TextWrapping.Wrap,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText)
            };
            page.Children.Add(_paramState);
            // The status line is given the factory summary as soon as it exists, so it is never
            // blank when the page first appears.
            SetParamState(FactorySummary());

            // The page scrolls vertically only. With horizontal scrolling disabled, long help
            // lines and the wrapping status text have to wrap within the palette's width.
            return new ScrollViewer {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = page
            };
        }

        /// <summary>
        /// Creates the panel and its palette set once, with a title, a key, PanelGuid and four size
        /// numbers. Later calls only show it again. It refreshes on every call so the panel
        /// reflects the drawing at the moment it is shown. Any exception is swallowed.
        /// </summary>
        public static void ShowPanel() {
            try {
                // The palette set and the instance are created together, so a non-null _ps implies
                // _inst was assigned in the same block.
                if (_ps == null) {
                    _inst = new StepPanel();
                    _ps = LorvitorPaletteKit.Create("步骤定义", "PELTAREN_3D_STEP_PANEL", PanelGuid,
                                                _inst, 620, 760, 576, 420);
                }
                LorvitorPaletteKit.Show(_ps, true);
                if (_inst != null) _inst.RefreshAll();
            } catch {
            }
        }

        /// <summary>
        /// Other code calls this after steps change. It does nothing if the panel was never
        /// created, or if its palette set is missing or hidden.
        /// </summary>
        public static void NotifyStepsChanged() {
            try {
                var me = _inst;
                if (me == null) return;
                if (_ps == null || _ps.Ps == null || !_ps.Ps.Visible) return;
                // The queued flag is cleared before the refresh, so a pending queued refresh is
                // replaced by this immediate one.
                me._spQueued = false;
                me.RefreshAll();
            } catch {
            }
        }
    }
}
