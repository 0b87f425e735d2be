/*
 * Builds, entirely in code, a WPF panel for laying out hinge cup holes along a board edge that the
 * host command picks, and holds the layout and hole-size state that the command reads back. Every
 * numeric box commits through CommitAll on focus loss or Enter. CommitAll parses and clamps the
 * values, writes normalised text back into the boxes, recomputes the derived summary and warnings
 * through RefreshDerived, saves preferences and raises PreviewInvalidated. The step box has its
 * own path through CommitStepBox, guarded by edit flags. The host answers the pick event by
 * calling SetEdge with four points, which fixes BoardLen. ComputeLayout then turns the chosen mode
 * into a list of offsets along the edge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.Geometry;

using Peltaren.Services;

namespace Peltaren
{
    public class HingeCupDialog : UserControl
    {
        // ===== 状态 =====
        public bool ModeByGap = true;
        /// <summary>
        /// Kept within 1..20 by ParseI, StepGroups and LoadPrefs.
        /// </summary>
        public int GroupCount = 2;
        /// <summary>
        /// Distance between adjacent groups along the edge; ComputeLayout reads it only in mode A.
        /// </summary>
        public double CupGap = 400.0;
        /// <summary>
        /// Mode A only. When BoardLen is known, it shifts the first group so the first and last
        /// groups sit the same distance from the two ends.
        /// </summary>
        public bool Centered = true;
        public double TopDist = 100.0;
        public double BotDist = 100.0;

        /// <summary>
        /// Perpendicular distance from the cup centre to the picked edge. RefreshDerived compares
        /// it with the cup radius.
        /// </summary>
        public double EdgeDist = 22.5;
        /// <summary>
        /// Read here only by the cup-depth warning in RefreshDerived.
        /// </summary>
        public double BoardThick = 18.0;
        /// <summary>
        /// Amount the gap +/- buttons add to CupGap; ClampStep keeps it within 0.1..9999.
        /// </summary>
        public double StepMm = 32.0;
        /// <summary>
        /// Hole dimensions, stored as doubles. The literals here match the fallbacks used by Pd,
        /// CommitAll and LoadPrefs.
        /// </summary>
        public Dictionary<string, object> Params = new Dictionary<string, object>
        {
            { "CupDia", 35.0 }, { "CupDepth", 12.0 },
            { "ScrewDia", 5.0 }, { "ScrewDepth", 12.0 },
            { "ScrewGap", 48.0 }, { "CupToScrew", 9.5 }
        };

        /// <summary>
        /// Edge end points; null until SetEdge runs, and reset to null by ClearDraft.
        /// </summary>
        public Point3d? EdgePt1;
        public Point3d? EdgePt2;
        public Point3d? BoardSidePt;   // 点③：板体那一侧
        public Point3d? BoreDirPt;     // 点④：板的背面
        /// <summary>
        /// Unit vector from EdgePt1 to EdgePt2; null when the two points coincide.
        /// </summary>
        public Vector3d? EdgeDir;
        /// <summary>
        /// Distance between the edge points. A value of 1 or less is treated everywhere as "not
        /// picked yet".
        /// </summary>
        public double BoardLen;

        // ===== 控件 =====
        private TextBox _boxGroups;
        private TextBox _boxGap;
        private TextBox _boxTop;
        private TextBox _boxBot;
        private TextBox _boxEdge;
        private TextBox _boxThick;
        private TextBox _stepBox;
        private TextBox _boxCupDia;
        private TextBox _boxCupDepth;
        private TextBox _boxScrDia;
        private TextBox _boxScrDepth;
        private TextBox _boxScrGap;
        private TextBox _boxCupToScr;
        private CheckBox _chkCentered;
        private Border _modeBtnA;
        private Border _modeBtnB;
        private TextBlock _modeHintA;
        private TextBlock _modeHintB;
        private TextBlock _derivedText;
        private TextBlock _statusText;
        private TextBlock _warnText;
        /// <summary>
        /// Guard set while CommitAll or a stepper rewrites box text. While it is set, CommitAll and
        /// the checkbox handlers return early instead of re-entering.
        /// </summary>
        private bool _suppress;
        /// <summary>
        /// Set by PreviewKeyDown when an editing key reaches the step box. CommitStepBox ignores
        /// the box unless this is true, so focus passing through the box without typing leaves
        /// StepMm alone.
        /// </summary>
        private bool _stepBoxEdited;
        /// <summary>
        /// Set while SyncStepBox writes the step text, so the LostFocus handler does not commit
        /// during that write.
        /// </summary>
        private bool _suppressStepSync;

        /// <summary>
        /// Returns a fresh brush on every call.
        /// </summary>
        private static SolidColorBrush Br(Color c) { return new SolidColorBrush(c); }

        /// <summary>
        /// Palette shared by all the builders and by the restyling in SetMode and RefreshDerived.
        /// </summary>
        private static class K
        {
            public static readonly Color Bg      = Color.FromRgb(33, 40, 48);
            public static readonly Color Ctrl    = Color.FromRgb(22, 27, 34);
            public static readonly Color Border  = Color.FromRgb(58, 66, 80);
            public static readonly Color Text    = Color.FromRgb(230, 237, 243);
            public static readonly Color Dim     = Color.FromRgb(139, 148, 158);
            public static readonly Color Accent  = Color.FromRgb(45, 212, 191);
            public static readonly Color Cup     = Color.FromRgb(224, 144, 112);
            public static readonly Color Pick    = Color.FromRgb(31, 111, 235);
            public static readonly Color Warn    = Color.FromRgb(240, 149, 149);
            public static readonly Color Ok      = Color.FromRgb(124, 214, 138);
        }

        // ===== 事件 =====
        public event Action PickEdgeRequested;
        public event Action ConfirmRequested;
        public event Action CancelRequested;
        public event Action PreviewInvalidated;   // 布点参数变了 ⇒ 提示命令侧刷新预览
        public event Action ShowAgainRequested;   // 重新拾取 ⇒ 跳回拾取界面

        // ==================== 构建 UI ====================
        public HingeCupDialog()
        {
            // This must run before any control is created, because each box below is seeded from
            // the fields that LoadPrefs overwrites.
            LoadPrefs();                          // 启动即还原上次参数（缺则用默认值）
            Background = Br(K.Bg);
            Foreground = Br(K.Text);
            FontFamily = new FontFamily("Microsoft YaHei, Segoe UI, sans-serif");

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(4)
            };
            var root = new StackPanel { Margin = new Thickness(6, 4, 6, 8) };

            // 标题
            root.Children.Add(new TextBlock
            {
                Text = "门 铰 孔", FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = Br(K.Accent), Margin = new Thickness(0, 0, 0, 2)
            });
            root.Children.Add(new TextBlock
            {
                Text = "孔从板面往板内打；杯孔圆心离板边有固定距离 —— 不用「中线」那套。",
                FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = Br(K.Dim), Margin = new Thickness(0, 0, 0, 6)
            });

            // ---- ① 拾取 ----
            root.Children.Add(Sep());
            root.Children.Add(Header("① 拾 取 边 线"));
            root.Children.Add(new TextBlock
            {
                Text = "4 次点击：①② 板侧面 × 开孔面 的交线两端点（间距 = 板长）；\n" +
                       "③ 点向板体一侧（定开孔面）；④ 点板的背面（孔往里钻的那一侧，定孔轴）。",
                FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = Br(K.Dim), Margin = new Thickness(0, 0, 0, 4)
            });
            var pickRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
            var btnPick = Btn("拾 取 边 线", K.Pick, Colors.White);
            // The handler runs inside try/catch, so an exception thrown by a subscriber is
            // swallowed instead of escaping the click.
            btnPick.Click += new RoutedEventHandler((s, e) => { try { if (PickEdgeRequested != null) PickEdgeRequested(); } catch { } });
            pickRow.Children.Add(btnPick); btnPick.Width = 110; btnPick.Height = 30;
            _statusText = new TextBlock { FontSize = 11.5, Foreground = Br(K.Dim), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), Text = "未拾取" };
            pickRow.Children.Add(_statusText);
            root.Children.Add(pickRow);

            // ---- ② 模式 + 组数 ----
            root.Children.Add(Header("② 排 布 模 式"));
            var modeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            // The initial look comes from the restored ModeByGap; SetMode restyles both buttons
            // later.
            _modeBtnA = ModeBtn("模式 A · 按 间 距", ModeByGap, () => SetMode(true));
            _modeBtnB = ModeBtn("模式 B · 按 上 下 距", !ModeByGap, () => SetMode(false));
            _modeBtnA.Margin = new Thickness(0, 0, 6, 0);
            modeRow.Children.Add(_modeBtnA);
            modeRow.Children.Add(_modeBtnB);
            root.Children.Add(modeRow);

            var gRow = Row("组 数（一扇门 2 个门铰 = 2 组）");
            var gMinus = SmallBtn("−"); gMinus.Width = 28; gMinus.Height = 26;
            gMinus.ToolTip = "组数 −1";
            gMinus.Click += new RoutedEventHandler((s, e) => StepGroups(-1));
            // An unparsable or out-of-range entry reverts to the current GroupCount when CommitAll
            // runs.
            _boxGroups = NumBox(GroupCount.ToString(CultureInfo.InvariantCulture), 52);
            _boxGroups.Margin = new Thickness(4, 0, 4, 0);
            _boxGroups.LostFocus += new RoutedEventHandler((s, e) => CommitAll());
            _boxGroups.KeyDown += new KeyEventHandler((s, e) =>
            {
                // Handled stops Enter from travelling further once the value has been committed.
                if (e.Key == Key.Return) { CommitAll(); e.Handled = true; }
            });
            var gPlus = SmallBtn("+"); gPlus.Width = 28; gPlus.Height = 26;
            gPlus.ToolTip = "组数 +1";
            gPlus.Click += new RoutedEventHandler((s, e) => StepGroups(1));
            gRow.Children.Add(gMinus); gRow.Children.Add(_boxGroups); gRow.Children.Add(gPlus);
            root.Children.Add(gRow);

            // ---- 模式 A 参数 ----
            var gapRow = Row("杯孔间距 (mm)");
            _boxGap = NumBox(Fmt(CupGap), 70);
            _boxGap.LostFocus += new RoutedEventHandler((s, e) => CommitAll());
            _boxGap.KeyDown += new KeyEventHandler((s, e) => { if (e.Key == Key.Return) { CommitAll(); e.Handled = true; } });
            gapRow.Children.Add(_boxGap);
            gapRow.Children.Add(new TextBlock { Text = "  步进", FontSize = 11, Foreground = Br(K.Dim), VerticalAlignment = VerticalAlignment.Center });
            // The step box is not read by CommitAll. Its value reaches StepMm only through
            // CommitStepBox.
            _stepBox = NumBox(Fmt(StepMm), 48);
            _stepBox.ToolTip = "加减号一次走多少 mm（0.1 ~ 9999）";
            // Skipped while SyncStepBox is writing, so the programmatic text change cannot commit
            // itself.
            _stepBox.LostFocus += new RoutedEventHandler((s2, e) => { if (!_suppressStepSync) CommitStepBox(false); });
            _stepBox.PreviewKeyDown += new KeyEventHandler((s2, e) =>
            {
                Key k = e.Key;
                // Digits, letters, separators, Backspace, Delete, Space and any Ctrl chord such as
                // paste count as edits. Enter, Escape and Tab do not, so they leave the flag
                // untouched.
                bool edit = k == Key.Back || k == Key.Delete || k == Key.Space ||
                            (k >= Key.D0 && k <= Key.D9) || (k >= Key.NumPad0 && k <= Key.NumPad9) ||
                            (k >= Key.A && k <= Key.Z) || k == Key.OemPeriod || k == Key.OemMinus ||
                            k == Key.Subtract || k == Key.Decimal ||
                            (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                if (edit) _stepBoxEdited = true;
            });
            _stepBox.KeyDown += new KeyEventHandler((s2, e) =>
            {
                // Enter and Escape both commit an edited value. Escape then runs SyncStepBox
                // again, leaving the text equal to StepMm.
                if (e.Key == Key.Return || e.Key == Key.Escape)
                {
                    bool esc = e.Key == Key.Escape;
                    CommitStepBox(false);
                    e.Handled = true;
                    if (esc) SyncStepBox();
                }
            });
            gapRow.Children.Add(_stepBox);
            gapRow.Children.Add(new TextBlock { Text = "mm", FontSize = 11, Foreground = Br(K.Accent),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0) });
            // These go through StepGap, which does nothing outside mode A.
            var gapMinus = SmallBtn("−"); var gapPlus = SmallBtn("+");
            gapMinus.Click += new RoutedEventHandler((s, e) => StepGap(-1));
            gapPlus.Click += new RoutedEventHandler((s, e) => StepGap(1));
            gapRow.Children.Add(gapMinus); gapRow.Children.Add(gapPlus);
            root.Children.Add(gapRow);

            var cRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 4) };
            _chkCentered = new CheckBox
            {
                Content = "居中分布（首末等距）", IsChecked = Centered,
                Foreground = Br(K.Text), FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            // Ignored while _suppress is set, so a programmatic check change during a commit
            // cannot start a nested CommitAll.
            _chkCentered.Checked += new RoutedEventHandler((s, e) => { if (!_suppress) CommitAll(); });
            _chkCentered.Unchecked += new RoutedEventHandler((s, e) => { if (!_suppress) CommitAll(); });
            cRow.Children.Add(_chkCentered);
            root.Children.Add(cRow);

            _modeHintA = new TextBlock { FontSize = 11, Foreground = Br(K.Dim), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 3) };
            root.Children.Add(_modeHintA);

            // ---- 模式 B 参数 ----
            var topRow = Row("上 距 (mm)");
            _boxTop = NumBox(Fmt(TopDist), 70);
            _boxTop.LostFocus += new RoutedEventHandler((s, e) => CommitAll());
            _boxTop.KeyDown += new KeyEventHandler((s, e) => { if (e.Key == Key.Return) { CommitAll(); e.Handled = true; } });
            topRow.Children.Add(_boxTop);
            topRow.Children.Add(new TextBlock { Text = "下 距 (mm)", FontSize = 12, Foreground = Br(K.Text), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 6, 0) });
            _boxBot = NumBox(Fmt(BotDist), 70);
            _boxBot.LostFocus += new RoutedEventHandler((s, e) => CommitAll());
            _boxBot.KeyDown += new KeyEventHandler((s, e) => { if (e.Key == Key.Return) { CommitAll(); e.Handled = true; } });
            topRow.Children.Add(_boxBot);
            root.Children.Add(topRow);

            _modeHintB = new TextBlock { FontSize = 11, Foreground = Br(K.Dim), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 3) };
            root.Children.Add(_modeHintB);

            // ---- 派生结果 ----
            _derivedText = new TextBlock
            {
                FontSize = 11.5, Foreground = Br(K.Accent), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 4)
            };
            root.Children.Add(_derivedText);

            // ---- ③ 参数 ----
            root.Children.Add(Header("③ 门 铰 参 数"));
            root.Children.Add(new TextBlock
            {
                Text = "距板边＝杯孔圆心到拾取边线的垂直距离；板厚只用于越界提醒，不参与落孔坐标。",
                FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = Br(K.Dim), Margin = new Thickness(0, 0, 0, 6)
            });

            // The out parameters assign the box fields. Each box is wired to CommitAll inside
            // ParamCell.
            var r1 = ParamRow("距板边 (mm)", Fmt(EdgeDist), out _boxEdge,
                              "板厚 (mm)",   Fmt(BoardThick), out _boxThick);
            // Pd reads the values LoadPrefs restored and falls back to the literal when a value is
            // missing or not positive.
            var r2 = ParamRow("杯孔直径 (mm)", Fmt(Pd("CupDia", 35)), out _boxCupDia,
                              "杯孔深度 (mm)", Fmt(Pd("CupDepth", 12)), out _boxCupDepth);
            var r3 = ParamRow("螺丝孔直径 (mm)", Fmt(Pd("ScrewDia", 5)), out _boxScrDia,
                              "螺丝孔深度 (mm)", Fmt(Pd("ScrewDepth", 12)), out _boxScrDepth);
            var r4 = ParamRow("螺丝孔间距 (mm)", Fmt(Pd("ScrewGap", 48)), out _boxScrGap,
                              "杯心到螺丝 (mm)", Fmt(Pd("CupToScrew", 9.5)), out _boxCupToScr);

            root.Children.Add(r1);
            root.Children.Add(r2);
            root.Children.Add(r3);
            root.Children.Add(r4);

            _warnText = new TextBlock
            {
                FontSize = 11.5, Foreground = Br(K.Warn), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 2), Visibility = Visibility.Collapsed
            };
            root.Children.Add(_warnText);

            // ---- ④ 操作 ----
            root.Children.Add(Sep());
            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 2) };
            var bOk = Btn("确 认 放 孔", Color.FromRgb(35, 134, 54), Colors.White);
            bOk.Click += new RoutedEventHandler((s, e) => { try { if (ConfirmRequested != null) ConfirmRequested(); } catch { } });
            var bShow = Btn("重 新 拾 取", Color.FromRgb(44, 54, 66), K.Text);
            bShow.Click += new RoutedEventHandler((s, e) => { try { if (ShowAgainRequested != null) ShowAgainRequested(); } catch { } });
            var bCancel = Btn("取 消", Color.FromRgb(44, 54, 66), K.Text);
            bCancel.Click += new RoutedEventHandler((s, e) => { try { if (CancelRequested != null) CancelRequested(); } catch { } });
            bOk.Width = 110; bShow.Width = 100; bCancel.Width = 70;
            bShow.Margin = new Thickness(6, 0, 0, 0); bCancel.Margin = new Thickness(6, 0, 0, 0);
            btnRow.Children.Add(bOk); btnRow.Children.Add(bShow); btnRow.Children.Add(bCancel);
            root.Children.Add(btnRow);

            scroll.Content = root;
            Content = scroll;

            // The direct call below sets the enabled states, hints and derived text at once. The
            // Loaded handler repeats this each time the control is loaded.
            Loaded += (s, e) => SetMode(ModeByGap);
            SetMode(ModeByGap);
        }

        // ==================== UI 辅助 ====================
        static Border Sep()
        {
            return new Border { Height = 1, Background = Br(K.Border), Margin = new Thickness(0, 7, 0, 7) };
        }

        static TextBlock Header(string s)
        {
            return new TextBlock
            {
                Text = s, FontSize = 11.5, FontWeight = FontWeights.Bold,
                Foreground = Br(K.Dim), Margin = new Thickness(0, 6, 0, 4)
            };
        }

        /// <summary>
        /// The label's MinWidth of 118 lines up the input columns of the rows that use this
        /// builder.
        /// </summary>
        static StackPanel Row(string label)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 3) };
            sp.Children.Add(new TextBlock
            {
                Text = label, FontSize = 12, Foreground = Br(K.Text),
                VerticalAlignment = VerticalAlignment.Center, MinWidth = 118
            });
            return sp;
        }

        /// <summary>
        /// The box does not filter keystrokes; any text is accepted and only checked when a commit
        /// parses it.
        /// </summary>
        TextBox NumBox(string init, double w)
        {
            var t = new TextBox
            {
                Text = init, Width = w, Height = 24, Padding = new Thickness(5, 0, 5, 0),
                Background = Br(Colors.White), Foreground = Br(Colors.Black),
                BorderBrush = Br(Color.FromRgb(74, 90, 106)), BorderThickness = new Thickness(1),
                FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center
            };
            return t;
        }

        StackPanel ParamRow(string lLabel, string lDef, out TextBox lBox,
                            string rLabel, string rDef, out TextBox rBox)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 3) };
            lBox = ParamCell(sp, lLabel, lDef);
            // Transparent 10-pixel spacer between the left and right cells.
            sp.Children.Add(new Border { Width = 10, Height = 1, Background = Br(Colors.Transparent), Margin = new Thickness(0) });
            rBox = ParamCell(sp, rLabel, rDef);
            return sp;
        }

        /// <summary>
        /// A fixed label width of 96 with ellipsis trimming keeps both cells of every ParamRow
        /// aligned.
        /// </summary>
        TextBox ParamCell(StackPanel host, string label, string def)
        {
            host.Children.Add(new TextBlock
            {
                Text = label, FontSize = 11, Foreground = Br(K.Text),
                VerticalAlignment = VerticalAlignment.Center, Width = 96,
                TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap
            });
            var t = NumBox(def, 54);
            t.LostFocus += new RoutedEventHandler((s, e) => CommitAll());
            t.KeyDown += new KeyEventHandler((s, e) => { if (e.Key == Key.Return) { CommitAll(); e.Handled = true; } });
            host.Children.Add(t);
            return t;
        }

        static Button Btn(string text, Color bg, Color fg)
        {
            var b = new Button
            {
                Content = text, Height = 28, Padding = new Thickness(10, 0, 10, 0),
                Background = Br(bg), Foreground = Br(fg), BorderThickness = new Thickness(1),
                BorderBrush = Br(K.Border), FontSize = 12, Cursor = Cursors.Hand
            };
            return b;
        }

        static Button SmallBtn(string text)
        {
            var b = new Button
            {
                Content = text, Width = 26, Height = 24, Margin = new Thickness(3, 0, 0, 0),
                Padding = new Thickness(0), Background = Br(Color.FromRgb(44, 54, 66)),
                Foreground = Br(K.Text), BorderThickness = new Thickness(1),
                BorderBrush = Br(K.Border), FontSize = 13, FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand
            };
            return b;
        }

        /// <summary>
        /// A clickable Border rather than a Button. Its styling has to stay in step with
        /// UpdateModeBtn, which restyles it after the first build.
        /// </summary>
        Border ModeBtn(string text, bool active, Action onClick)
        {
            var inner = new TextBlock
            {
                Text = (active ? "● " : "○ ") + text, FontSize = 12,
                Foreground = Br(active ? Colors.White : K.Dim)
            };
            var brd = new Border
            {
                Child = inner, Padding = new Thickness(12, 6, 12, 6),
                CornerRadius = new CornerRadius(5),
                Background = Br(active ? K.Pick : Color.FromRgb(44, 54, 66)),
                BorderBrush = Br(active ? K.Accent : K.Border),
                BorderThickness = new Thickness(active ? 2 : 1),
                Cursor = Cursors.Hand
            };
            // The click fires on mouse-up, and any exception from the action is swallowed.
            brd.MouseLeftButtonUp += new MouseButtonEventHandler((s, e) => { try { onClick(); } catch { } });
            return brd;
        }

        // ==================== 行为 ====================
        public void SetMode(bool byGap)
        {
            // Assigned before the try, so the mode changes even if restyling fails on a missing
            // control.
            ModeByGap = byGap;
            try
            {
                UpdateModeBtn(_modeBtnA, byGap, "模式 A · 按 间 距");
                UpdateModeBtn(_modeBtnB, !byGap, "模式 B · 按 上 下 距");
                // Only the active mode's inputs stay enabled. The inactive boxes also get a grey
                // background.
                _boxGap.IsEnabled = byGap;
                _chkCentered.IsEnabled = byGap;
                _boxTop.IsEnabled = !byGap;
                _boxBot.IsEnabled = !byGap;
                _boxGap.Background = Br(byGap ? Colors.White : Color.FromRgb(216, 216, 216));
                _boxTop.Background = Br(byGap ? Color.FromRgb(216, 216, 216) : Colors.White);
                _boxBot.Background = Br(byGap ? Color.FromRgb(216, 216, 216) : Colors.White);
                _modeHintA.Text = byGap
                    ? "当前生效：填「杯孔间距」，勾「居中分布」时首末自动等距。"
                    : "（模式 A 未生效）";
                _modeHintA.Foreground = Br(byGap ? K.Accent : K.Dim);
                _modeHintB.Text = byGap
                    ? "（模式 B 未生效）"
                    : "当前生效：填「上距 + 下距」，杯孔间距由板长反推。";
                _modeHintB.Foreground = Br(byGap ? K.Dim : K.Accent);
            }
            catch { }
            // Runs after the try, so the summary reflects the new mode even if restyling threw.
            RefreshDerived();
        }

        /// <summary>
        /// Returns silently when the border is null, which covers calls made before the control
        /// exists.
        /// </summary>
        static void UpdateModeBtn(Border b, bool active, string text)
        {
            if (b == null) return;
            var inner = b.Child as TextBlock;
            if (inner != null)
            {
                inner.Text = (active ? "● " : "○ ") + text;
                inner.Foreground = Br(active ? Colors.White : K.Dim);
            }
            b.Background = Br(active ? K.Pick : Color.FromRgb(44, 54, 66));
            b.BorderBrush = Br(active ? K.Accent : K.Border);
            b.BorderThickness = new Thickness(active ? 2 : 1);
        }

        /// <summary>
        /// Returns def for blank or unparsable text, and for values of zero or less unless
        /// allowZero is set. Example: "0" gives def for the cup gap but 0 for the cup diameter.
        /// </summary>
        static double ParseD(string s, double def, bool allowZero = false)
        {
            if (string.IsNullOrWhiteSpace(s)) return def;
            double v;
            if (HoleParamRules.TryParse(s, out v) && (allowZero || v > 0)) return v;
            return def;
        }

        /// <summary>
        /// Trims the text and requires an integer within lo..hi; anything else yields def. Example:
        /// "25" with the range 1..20 keeps the previous count.
        /// </summary>
        static int ParseI(string s, int def, int lo, int hi)
        {
            int v;
            if (int.TryParse((s ?? "").Trim(), out v) && v >= lo && v <= hi) return v;
            return def;
        }

        /// <summary>从所有输入框读值到状态。解析失败的框复原为上次值或默认值。</summary>
        public void CommitAll()
        {
            // Writing the normalised text back below fires focus and check handlers; this early
            // return stops them from re-entering.
            if (_suppress) return;
            _suppress = true;
            try
            {
                // The fallback is the current value, so a bad entry simply reverts.
                GroupCount = ParseI(_boxGroups.Text, GroupCount, 1, 20);
                _boxGroups.Text = GroupCount.ToString();

                CupGap = ParseD(_boxGap.Text, CupGap, false);
                TopDist = ParseD(_boxTop.Text, TopDist, false);
                BotDist = ParseD(_boxBot.Text, BotDist, false);
                EdgeDist = ParseD(_boxEdge.Text, EdgeDist, false);
                BoardThick = ParseD(_boxThick.Text, BoardThick, false);

                // Hole sizes fall back to fixed defaults rather than to their previous values.
                // Diameters and depths may be zero, while the screw gap and the cup-to-screw
                // distance must be positive.
                double cupDia = ParseD(_boxCupDia.Text, 35.0, true);
                double cupDepth = ParseD(_boxCupDepth.Text, 12.0, true);
                double scrDia = ParseD(_boxScrDia.Text, 5.0, true);
                double scrDepth = ParseD(_boxScrDepth.Text, 12.0, true);
                double scrGap = ParseD(_boxScrGap.Text, 48.0, false);
                double cupToScr = ParseD(_boxCupToScr.Text, 9.5, false);
                Centered = (_chkCentered.IsChecked == true);

                Params["CupDia"] = cupDia;
                Params["CupDepth"] = cupDepth;
                Params["ScrewDia"] = scrDia;
                Params["ScrewDepth"] = scrDepth;
                Params["ScrewGap"] = scrGap;
                Params["CupToScrew"] = cupToScr;

                // Writes accepted values back in canonical form, so "400.0" becomes "400" and
                // rejected text is replaced.
                _boxGap.Text = Fmt(CupGap);
                _boxTop.Text = Fmt(TopDist);
                _boxBot.Text = Fmt(BotDist);
                _boxEdge.Text = Fmt(EdgeDist);
                _boxThick.Text = Fmt(BoardThick);
                _boxCupDia.Text = Fmt(cupDia);
                _boxCupDepth.Text = Fmt(cupDepth);
                _boxScrDia.Text = Fmt(scrDia);
                _boxScrDepth.Text = Fmt(scrDepth);
                _boxScrGap.Text = Fmt(scrGap);
                _boxCupToScr.Text = Fmt(cupToScr);
            }
            catch { }
            finally { _suppress = false; }

            // These run after the finally block, so the summary, the saved preferences and the
            // preview notice still update even if parsing threw.
            RefreshDerived();
            SavePrefs();
            try { if (PreviewInvalidated != null) PreviewInvalidated(); } catch { }
        }

        public static string Fmt(double v)
        {
            // Whole numbers print without decimals; anything else prints up to three decimals in
            // invariant culture. Examples: 22.5 gives "22.5" and 1/3 gives "0.333".
            if (Math.Abs(v - Math.Round(v)) < 1e-9) return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // ----- 参数记忆（上次参数自动还原）-----
        void LoadPrefs()
        {
            try
            {
                // With no service instance or no hinge section, the field initialisers stay in
                // effect.
                var p = PreferencesService.Current;
                var h = p == null ? null : p.Hinge;
                if (h == null) return;
                ModeByGap = h.ByGap;
                // Clamped into 1..20, the same range that ParseI enforces.
                GroupCount = Math.Min(Math.Max(h.GroupCount, 1), 20);
                // Pos replaces a stored value that is zero, negative or non-finite with the
                // current default.
                CupGap = Pos(h.CupGap, CupGap);
                Centered = h.Centered;
                TopDist = Pos(h.TopDist, TopDist);
                BotDist = Pos(h.BotDist, BotDist);
                EdgeDist = Pos(h.EdgeDist, EdgeDist);
                BoardThick = Pos(h.BoardThick, BoardThick);
                StepMm = ClampStep(h.StepMm);
                Params["CupDia"] = Pos(h.CupDia, 35);
                Params["CupDepth"] = Pos(h.CupDepth, 12);
                Params["ScrewDia"] = Pos(h.ScrewDia, 5);
                Params["ScrewDepth"] = Pos(h.ScrewDepth, 12);
                Params["ScrewGap"] = Pos(h.ScrewGap, 48);
                Params["CupToScrew"] = Pos(h.CupToScrew, 9.5);
            }
            catch { }
        }

        void SavePrefs()
        {
            try
            {
                // Persists the whole current state in one call. Failures are swallowed, so an
                // error while saving does not affect the panel.
                PreferencesService.SaveHingeParams(
                    ModeByGap, GroupCount, CupGap, Centered, TopDist, BotDist,
                    EdgeDist, BoardThick, StepMm,
                    Pd("CupDia", 35), Pd("CupDepth", 12), Pd("ScrewDia", 5), Pd("ScrewDepth", 12),
                    Pd("ScrewGap", 48), Pd("CupToScrew", 9.5));
            }
            catch { }
        }

        static double Pos(double v, double def)
        {
            // Accepts only finite positive values. Example: Pos(0, 35) gives 35.
            return (double.IsNaN(v) || double.IsInfinity(v) || v <= 0) ? def : v;
        }

        /// <summary>
        /// Accepts a stored double directly, or anything whose invariant string form parses as a
        /// float. Missing, unparsable or non-positive values yield def.
        /// </summary>
        double Pd(string key, double def)
        {
            try
            {
                if (Params != null && Params.ContainsKey(key))
                {
                    var raw = Params[key];
                    double d;
                    if (raw is double) return Pos((double)raw, def);
                    if (double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return Pos(d, def);
                }
            }
            catch { }
            return def;
        }

        const double StepMinValid = 0.1;   // 步长下限

        /// <summary>
        /// Non-finite or non-positive input resets to 32; anything else is clamped to [0.1, 9999].
        /// Examples: 0.05 gives 0.1, and 12000 gives 9999.
        /// </summary>
        static double ClampStep(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0) return 32.0;
            return Math.Min(Math.Max(v, StepMinValid), 9999.0);
        }

        void SyncStepBox()
        {
            if (_stepBox == null) return;
            try
            {
                // Suppress the LostFocus commit and clear the edit flag before overwriting the
                // text, so this write is not taken for a user edit.
                _suppressStepSync = true;
                _stepBoxEdited = false;
                _stepBox.Text = Fmt(StepMm);
            }
            catch { }
            finally { _suppressStepSync = false; }
        }

        public void CommitStepBox(bool silent = false)
        {
            if (_stepBox == null) return;
            if (!_stepBoxEdited) return;            // 步进框未改动，不跟随 StepMm
            double v;
            // Parsed in invariant culture. Text such as "1,5" does not parse, so StepMm falls back
            // to 32.
            if (double.TryParse((_stepBox.Text ?? "").Trim(),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                && !double.IsNaN(v) && !double.IsInfinity(v) && v > 0)
                StepMm = ClampStep(v);
            else
                StepMm = 32.0;                      // 空/非法 -> 恢复 32
            SyncStepBox();                          // 输入框与 StepMm 对齐（空则补成 32）
            SavePrefs();                            // 持久化，下次启动 LoadPrefs 读回
        }

        /// <summary>组数步长（固定 1）：仅改组数，不动步进输入框。</summary>
        void StepGroups(int sign)
        {
            // Commits every box first, so values still typed into other boxes are not lost by the
            // step.
            CommitAll();
            int g = GroupCount + sign;
            // Keeps the count within 1..20; stepping below 1 or above 20 has no further effect.
            if (g < 1) g = 1; if (g > 20) g = 20;
            GroupCount = g;
            // Suppressed so that rewriting the box text does not trigger another commit.
            _suppress = true;
            try { _boxGroups.Text = g.ToString(); }
            catch { }
            finally { _suppress = false; }
            RefreshDerived();
            try { if (PreviewInvalidated != null) PreviewInvalidated(); }
            catch { }
        }

        /// <summary>间距按步进 StepMm 加减（仅模式 A）；先提交步进框的改动。</summary>
        void StepGap(int sign)
        {
            // In mode B the gap is derived from BoardLen, so the +/- buttons do nothing.
            if (!ModeByGap) return;
            // Applies a freshly typed step before it is used.
            CommitStepBox();
            if (_stepBoxEdited) SyncStepBox();
            // Example: CupGap 400 with StepMm 32 gives 368 for minus and 432 for plus.
            double g = CupGap + sign * StepMm;
            // The gap cannot drop below 1 mm.
            if (g < 1) g = 1;
            CupGap = g;
            _suppress = true;
            try { _boxGap.Text = Fmt(CupGap); }
            catch { }
            finally { _suppress = false; }
            RefreshDerived();
            try { if (PreviewInvalidated != null) PreviewInvalidated(); }
            catch { }
        }

        /// <summary>
        /// 按当前模式计算各组沿边线的偏移：首项为首组到边线起点的距离，其余为相邻两组的间距。
        ///   模式 A：居中分布 ⇒ 首项 = (板长 − 间距×(组数−1))/2，否则为 0；
        ///   模式 B：首项 = 上距，间距由板长反推。
        /// 返回 null 时 err 给出说明。
        /// </summary>
        public List<double> ComputeLayout(out string err)
        {
            // The first entry is measured from EdgePt1, and each later entry is the distance from
            // the previous group. Running sums give the absolute positions along the edge.
            err = null;
            var offs = new List<double>();
            // A GroupCount of zero or less is treated as a single group.
            int n = Math.Max(1, GroupCount);

            // 只有一组 ⇒ 落在板长中点，不受模式与居中影响。
            if (n == 1)
            {
                // Before a pick there is no board length, so the single group lands at offset 0.
                double one = BoardLen > 1 ? BoardLen / 2.0 : 0.0;
                offs.Add(one);
                return offs;
            }

            if (ModeByGap)
            {
                // Example: a gap of 400 with 3 groups spans 800. On a 700 mm board this returns
                // the does-not-fit error.
                double totalSpan = CupGap * (n - 1);
                // The fit check runs only once an edge has been picked.
                if (BoardLen > 1 && totalSpan > BoardLen)
                { err = string.Format(CultureInfo.InvariantCulture,
                    "放不下：间距 {0} × ({1}−1) = {2} > 板长 {3}。请减小间距或组数。",
                    Fmt(CupGap), n, Fmt(totalSpan), Fmt(BoardLen)); return null; }

                if (Centered && BoardLen > 1)
                {
                    // Example: board 1000, gap 400, 2 groups gives a first offset of 300 and
                    // offsets [300, 400]. The second group sits at 700, also 300 from the far end.
                    double first = (BoardLen - totalSpan) / 2.0;
                    offs.Add(first);
                }
                else
                {
                    // Without centring, or before a pick, the first group sits at the edge start.
                    offs.Add(0.0);
                }
                for (int i = 1; i < n; i++) offs.Add(CupGap);
            }
            else
            {
                // Only used after the board-length check below.
                double free = BoardLen - TopDist - BotDist;
                if (BoardLen <= 1)
                { err = "尚未拾取边线 —— 模式 B 需要板长才能反推间距，请先拾取。"; return null; }
                if (free <= 0)
                { err = string.Format(CultureInfo.InvariantCulture,
                    "上距 {0} + 下距 {1} = {2} 已超过板长 {3}。", Fmt(TopDist), Fmt(BotDist),
                    Fmt(TopDist + BotDist), Fmt(BoardLen)); return null; }

                // Example: board 1000, top 100, bottom 100, 3 groups gives free 800, pitch 400 and
                // offsets [100, 400, 400]. The last group ends exactly 100 from the far end.
                double pitch = free / (n - 1);
                offs.Add(TopDist);
                for (int i = 1; i < n; i++) offs.Add(pitch);
            }
            return offs;
        }

        /// <summary>
        /// Recomputes the layout and updates the status, summary and warning texts from the current
        /// fields. Every change path calls it, and any exception inside is swallowed.
        /// </summary>
        public void RefreshDerived()
        {
            try
            {
                string err;
                var offs = ComputeLayout(out err);

                if (_statusText != null)
                {
                    // The status depends only on BoardLen, so text set through SetStatus is
                    // overwritten here.
                    _statusText.Text = BoardLen > 1
                        ? string.Format(CultureInfo.InvariantCulture, "已拾取：板长 {0} mm", Fmt(BoardLen))
                        : "未拾取";
                    _statusText.Foreground = Br(BoardLen > 1 ? K.Ok : K.Dim);
                }

                if (_derivedText != null)
                {
                    if (err != null)
                    {
                        _derivedText.Text = "⚠ " + err;
                        _derivedText.Foreground = Br(K.Warn);
                    }
                    else if (offs == null) { _derivedText.Text = ""; }
                    else
                    {
                        var sb = new StringBuilder();
                        if (ModeByGap)
                        {
                            // For a single group this shows a gap of 0, because offs holds only
                            // one entry.
                            double gap = offs.Count > 1 ? offs[1] : 0.0;
                            sb.Append("间距 ").Append(Fmt(gap));
                            if (Centered && offs.Count > 0)
                                sb.Append("\u3000居中 ⇒ 首末各 ").Append(Fmt(offs[0]));
                            sb.Append("\u3000共 ").Append(GroupCount).Append(" 组");
                        }
                        else
                        {
                            double pitch = offs.Count > 1 ? offs[1] : 0.0;
                            sb.Append("⇒ 反推杯孔间距 ").Append(Fmt(pitch));
                            sb.Append("\u3000（上距 ").Append(Fmt(TopDist))
                              .Append(" + 下距 ").Append(Fmt(BotDist)).Append("）");
                            sb.Append("\u3000共 ").Append(GroupCount).Append(" 组");
                        }
                        _derivedText.Text = sb.ToString();
                        _derivedText.Foreground = Br(K.Accent);
                    }
                }

                // —— 越界提醒 ——
                if (_warnText != null)
                {
                    var warns = new List<string>();

                    // 杯孔中心距板边 < 杯孔半径 ⇒ 杯孔切到板外
                    double cupR = (Params.ContainsKey("CupDia") ? Convert.ToDouble(Params["CupDia"]) : 35.0) / 2.0;
                    double gap1 = EdgeDist - cupR;
                    if (gap1 < 0) warns.Add(string.Format(CultureInfo.InvariantCulture,
                        "杯孔越界：距板边 {0} < 杯孔半径 {1} ⇒ 杯孔会切到板侧，请增大距板边。",
                        Fmt(EdgeDist), Fmt(cupR)));
                    else if (gap1 < 1) warns.Add(string.Format(CultureInfo.InvariantCulture,
                        "杯孔几乎贴边：仅余 {0} mm。", Fmt(gap1)));

                    // 杯孔打穿板件 ⇒ 穿底
                    double cupDepth = Params.ContainsKey("CupDepth") ? Convert.ToDouble(Params["CupDepth"]) : 12.0;
                    // Example: board 18 with a cup depth of 12 leaves 6. A depth of 20 leaves −2
                    // and gives the through-hole warning.
                    double leftBottom = BoardThick - cupDepth;
                    if (leftBottom < 0) warns.Add(string.Format(CultureInfo.InvariantCulture,
                        "杯孔打穿板件：板厚 {0} − 杯深 {1} = {2} mm（会穿透板背）。若本意如此可忽略。",
                        Fmt(BoardThick), Fmt(cupDepth), Fmt(leftBottom)));

                    // The layout error goes first, so it appears both in the summary line and at
                    // the top of the warning block.
                    if (err != null) warns.Insert(0, err);

                    _warnText.Text = warns.Count > 0 ? "⚠ " + string.Join("\n⚠ ", warns) : "";
                    // The block stays collapsed when there are no warnings, so it takes no space
                    // in the panel.
                    _warnText.Visibility = warns.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch { }
        }

        /// <summary>由命令侧拾取四点后注入。</summary>
        public void SetEdge(Point3d p1, Point3d p2, Point3d bore, Point3d bottomBack)
        {
            EdgePt1 = p1; EdgePt2 = p2;
            // The third argument is stored as BoardSidePt and the fourth as BoreDirPt.
            BoardSidePt = bore; BoreDirPt = bottomBack;
            // BoardLen is measured between the two edge points only; the third and fourth points
            // do not affect it.
            BoardLen = p1.DistanceTo(p2);
            Vector3d d = p2 - p1;
            // Coincident points leave EdgeDir null, and BoardLen 0 keeps the status in the
            // not-picked state.
            EdgeDir = d.Length > 1e-9 ? (Vector3d?)d.GetNormal() : null;
            RefreshDerived();
        }

        /// <summary>
        /// 「重新拾取」用：清空已拾取的边线与点，界面回到「未拾取」；布点与孔参数保持不变。
        /// </summary>
        public void ClearDraft()
        {
            EdgePt1 = null; EdgePt2 = null;
            BoardSidePt = null; BoreDirPt = null;
            EdgeDir = null;
            // Setting BoardLen to 0 switches the status back to not picked, and mode B then
            // reports that a pick is needed.
            BoardLen = 0;
            RefreshDerived();
        }

        /// <summary>
        /// Shows a custom message in green, or in the warning colour; the next RefreshDerived
        /// replaces it.
        /// </summary>
        public void SetStatus(string s, bool warn)
        {
            try
            {
                if (_statusText == null) return;
                _statusText.Text = s;
                _statusText.Foreground = Br(warn ? K.Warn : K.Ok);
            }
            catch { }
        }
    }
}
