/*
 * Shows a confirmation window before slot cutting, with one row per SlotCutRow holding a pick
 * checkbox, the target name, a live size preview and a through-slot checkbox, plus width and depth
 * margin boxes. The checkboxes write straight into the caller's row objects. The margins are
 * published through WidthMargin and DepthMargin only when the start button passes validation. Each
 * margin edit, through-slot toggle or select-all runs Refresh. Refresh re-parses both margins,
 * rewrites the warning line, enables or disables the start button and recomputes each row's
 * preview text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peltaren
{
    /// <summary>
    /// 一行虚槽 = 一组 (参考板 target, 刀体 tool)。
    /// </summary>
    public class SlotCutRow
    {
        public string ToolName = "";
        public string TargetName = "";
        public string ShapeTag = "";
        /// <summary>
        /// BaseWidth and BaseDepth are the slot size before margins; Refresh adds the width margin
        /// and the depth margin to them for the preview.
        /// </summary>
        public double BaseWidth;
        public double BaseDepth;
        /// <summary>
        /// Length is shown as the slot length for a normal slot, and is also the fallback for a
        /// through slot whose BoardLengthAlongSlot is not above 1e-6.
        /// </summary>
        public double Length;
        /// <summary>
        /// Starts true, so a row is picked unless the caller clears it; the row's checkbox writes
        /// it back both ways.
        /// </summary>
        public bool Picked = true;
        public bool TurnThrough;
        public double BoardLengthAlongSlot;
    }

    /// <summary>
    /// 挖槽前的确认窗口：逐行勾选要挖的目标板、是否通槽，并设置槽宽 / 槽深余量，实时预览槽尺寸。
    ///
    /// 窗口：DockPanel(顶部工具栏) + ScrollViewer(行) + Grid(底部两个余量) + StackPanel(两个按钮)。
    /// </summary>
    public class SlotCutDialog : Window
    {
        private readonly List<SlotCutRow> _rows;
        /// <summary>
        /// Gets one preview TextBlock per row, added in the same order as _rows, so index i in both
        /// lists refers to the same row; Refresh depends on this pairing.
        /// </summary>
        private readonly List<TextBlock> _dimTexts = new List<TextBlock>();
        private readonly List<CheckBox> _checks = new List<CheckBox>();

        private TextBox _wBox;
        private TextBox _dBox;
        private TextBlock _warn;
        private Button _okBtn;

        public bool Confirmed { get; private set; }

        /// <summary>
        /// Both stay at 0 until the start button succeeds, because only TryReadMargins assigns
        /// them; the constructor's margin arguments only seed the text boxes.
        /// </summary>
        public double WidthMargin { get; private set; }
        public double DepthMargin { get; private set; }

        // 余量上下限
        private const double MarginMin = 0.0;
        /// <summary>
        /// Both bounds are inclusive and apply to both margins; the same range check is written out
        /// in TryReadMargins and in Refresh.
        /// </summary>
        private const double MarginMax = 5.0;

        public SlotCutDialog(List<SlotCutRow> rows, string toolSummary, double widthMargin, double depthMargin)
        {
            // A non-null list is kept as the same instance, so the Picked and TurnThrough changes
            // made here are visible in the caller's list after the dialog closes; a null list
            // gives an empty dialog.
            _rows = rows ?? new List<SlotCutRow>();
            Title = "板件挖槽";
            Width = 720;
            Height = 580;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(0x21, 0x28, 0x30));
            ResizeMode = ResizeMode.NoResize;

            // Six rows: 0 toolbar, 1 tool summary, 2 scrolling row list (the only star row, so it
            // takes the leftover height), 3 margins, 4 warning text, 5 buttons.
            var root = new Grid { Margin = new Thickness(14) };
            for (int i = 0; i < 6; i++)
                root.RowDefinitions.Add(new RowDefinition
                {
                    Height = i == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
                });

            // —— 顶部 —— 全选/全不选 在标题栏同一行靠右 ——
            var topBar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var allBtn = SmallLink("全选", () => SetAll(true));
            var noneBtn = SmallLink("全不选", () => SetAll(false));
            // Both buttons dock right in insertion order, so the select-none button ends up at the
            // far right with select-all to its left; the title TextBlock is added last and fills
            // the remaining space.
            DockPanel.SetDock(noneBtn, Dock.Right);
            DockPanel.SetDock(allBtn, Dock.Right);
            topBar.Children.Add(noneBtn);
            topBar.Children.Add(allBtn);
            topBar.Children.Add(new TextBlock
            {
                Text = "确认要挖的槽（取消勾选 = 这块不挖）",
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetRow(topBar, 0);
            root.Children.Add(topBar);

            var toolTb = new TextBlock
            {
                Text = "刀体（要嵌进去的板）：" + (string.IsNullOrEmpty(toolSummary) ? "（无）" : toolSummary),
                Foreground = new SolidColorBrush(Color.FromRgb(0x9C, 0xC3, 0xE0)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(toolTb, 1);
            root.Children.Add(toolTb);

            // —— 中间：每行 = 是否挖 + 目标板名 + 槽尺寸 + 通槽 ——
            // 列：0=是否挖 1=目标板 2=尺寸 3=通槽
            var header = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            // Same four column kinds as each row grid below, so the headings line up with the
            // controls under them.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            string[] heads = { "挖", "目标板", "尺寸（宽×深×长）", "通 槽" };
            for (int c = 0; c < heads.Length; c++)
            {
                var hb = new TextBlock
                {
                    Text = heads[c],
                    Foreground = new SolidColorBrush(Color.FromRgb(0x8B, 0x94, 0x9E)),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = c == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    Margin = new Thickness(c == 0 ? 2 : 10, 0, c == 3 ? 20 : (c == 0 ? 6 : 0), 0)
                };
                Grid.SetColumn(hb, c);
                header.Children.Add(hb);
            }

            var rowsHost = new StackPanel();
            rowsHost.Children.Add(header);
            rowsHost.Children.Add(new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x4A, 0x55, 0x63)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Margin = new Thickness(0, 0, 0, 2)
            });

            foreach (var r in _rows)
            {
                var g = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var chk = new CheckBox
                {
                    IsChecked = r.Picked,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                // Pick changes do not call Refresh because the preview text does not depend on
                // Picked.
                chk.Checked += (s, e) => r.Picked = true;
                chk.Unchecked += (s, e) => r.Picked = false;
                _checks.Add(chk);
                Grid.SetColumn(chk, 0);
                g.Children.Add(chk);

                var nameTb = new TextBlock
                {
                    Text = r.TargetName + r.ShapeTag,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = r.TargetName + r.ShapeTag + "\n（刀体：" + r.ToolName + "）"
                };
                Grid.SetColumn(nameTb, 1);
                g.Children.Add(nameTb);

                var startTb = new TextBlock
                {
                    Foreground = new SolidColorBrush(Color.FromRgb(0x9F, 0xE1, 0xCB)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0)
                };
                _dimTexts.Add(startTb);
                Grid.SetColumn(startTb, 2);
                g.Children.Add(startTb);

                var turnChk = new CheckBox
                {
                    IsChecked = r.TurnThrough,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 20, 0),
                    ToolTip =
                        "勾上 = 通槽：沿**槽长轴**两端打通，槽长取整块板的长（不是把板厚打穿）"
                };
                // Through-slot toggles must call Refresh because they change the length part of
                // this row's preview.
                turnChk.Checked += (s, e) => { r.TurnThrough = true; Refresh(); };
                turnChk.Unchecked += (s, e) => { r.TurnThrough = false; Refresh(); };
                Grid.SetColumn(turnChk, 3);
                g.Children.Add(turnChk);

                rowsHost.Children.Add(g);
                rowsHost.Children.Add(new Border
                {
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0x2E, 0x36, 0x40)),
                    BorderThickness = new Thickness(0, 0, 0, 1)
                });
            }

            var scroll = new ScrollViewer
            {
                Content = rowsHost,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 6, 0)
            };
            Grid.SetRow(scroll, 2);
            root.Children.Add(scroll);

            // —— 底部余量两行 ——
            var marginGrid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            // Even columns are auto-sized labels, odd columns are star-sized and hold the two
            // margin boxes.
            for (int c = 0; c < 4; c++)
                marginGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = (c % 2 == 0) ? GridLength.Auto : new GridLength(1, GridUnitType.Star)
                });

            _wBox = MarginBox(widthMargin);
            _dBox = MarginBox(depthMargin);

            marginGrid.Children.Add(Label("槽宽余量", 0));
            Grid.SetColumn(_wBox, 1);
            marginGrid.Children.Add(_wBox);
            marginGrid.Children.Add(Label("槽深余量", 2));
            Grid.SetColumn(_dBox, 3);
            marginGrid.Children.Add(_dBox);
            Grid.SetRow(marginGrid, 3);
            root.Children.Add(marginGrid);

            _warn = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(0xB4, 0xB2, 0xA9)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            };
            Grid.SetRow(_warn, 4);
            root.Children.Add(_warn);

            // —— 底栏两个按钮 ——
            var btnRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            _okBtn = new Button
            {
                Content = "开始挖槽",
                Width = 96,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold
            };
            _okBtn.Click += (s, e) =>
            {
                // Invalid margins leave the dialog open with nothing changed; Refresh has normally
                // already disabled the button in that case.
                if (!TryReadMargins()) return;
                Confirmed = true;
                // Setting DialogResult to true is what makes a ShowDialog call return true.
                DialogResult = true;
                Close();
            };
            var cancelBtn = new Button { Content = "取消", Width = 80, Height = 30 };
            UiButton.Skin(cancelBtn, UiBtnKind.Secondary);
            cancelBtn.Click += (s, e) => { Confirmed = false; DialogResult = false; Close(); };
            btnRow.Children.Add(cancelBtn);
            btnRow.Children.Add(_okBtn);
            Grid.SetRow(btnRow, 5);
            root.Children.Add(btnRow);

            Content = root;
            Refresh();

            Loaded += (s, e) =>
            {
                // Any exception from focusing or selecting is swallowed so a focus failure cannot
                // stop the window from opening.
                try { _wBox.Focus(); _wBox.SelectAll(); } catch { }
            };

        }

        private TextBox MarginBox(double value)
        {
            // Formatting with "0.##" shows at most two decimals, so 0.5 shows as "0.5", 1 as "1",
            // and 0.126 as "0.13", which is then the value parsed back.
            var tb = new TextBox
            {
                Text = value.ToString("0.##", CultureInfo.InvariantCulture),
                Width = 70,
                Margin = new Thickness(0, 0, 16, 0),
                Background = Brushes.White,
                Foreground = Brushes.Black,
                Padding = new Thickness(4, 2, 4, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Each keystroke re-validates and updates the previews and the start button.
            tb.TextChanged += (s, e) => Refresh();
            return tb;
        }

        private TextBlock Label(string text, int col)
        {
            var t = new TextBlock
            {
                Text = text,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(col == 0 ? 0 : 12, 0, 6, 0)
            };
            Grid.SetColumn(t, col);
            return t;
        }

        private Button SmallLink(string text, Action onClick)
        {
            var b = new Button
            {
                Content = text,
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(8, 1, 8, 1)
            };
            UiButton.Skin(b, UiBtnKind.Tool);
            b.Click += (s, e) => onClick();
            return b;
        }

        private void SetAll(bool on)
        {
            // Setting IsChecked raises each box's Checked or Unchecked handler, which updates
            // Picked on its row.
            foreach (var c in _checks) c.IsChecked = on;
            Refresh();
        }

        private bool TryReadMargins()
        {
            // The depth box is only parsed when the width box parses.
            if (!TryParse(_wBox.Text, out double w) || !TryParse(_dBox.Text, out double d)) return false;
            if (w < MarginMin || w > MarginMax || d < MarginMin || d > MarginMax) return false;
            WidthMargin = w;
            DepthMargin = d;
            return true;
        }

        private static bool TryParse(string s, out double v)
        {
            // Invariant culture with NumberStyles.Float accepts a sign, a dot decimal and an
            // exponent such as "5e-1", but not a comma decimal or thousands separators; a null
            // text becomes empty and fails.
            return double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        private void Refresh()
        {
            // The null-conditional reads let Refresh run even when a box is not yet assigned; a
            // missing box parses as a failure, so the state counts as invalid.
            bool okW = TryParse(_wBox?.Text, out double w);
            bool okD = TryParse(_dBox?.Text, out double d);
            bool valid = okW && okD &&
                         w >= MarginMin && w <= MarginMax &&
                         d >= MarginMin && d <= MarginMax;

            if (_warn != null)
            {
                if (!valid)
                    _warn.Text = "参数非法：两个余量都要填 " + MarginMin.ToString("0.##") + " ~ " +
                                 MarginMax.ToString("0.##") +
                                 " 之间的数（槽宽余量 0.5 = 槽比板厚多 0.5，两侧各 0.25）。";
                else
                    _warn.Text = "槽宽余量是**总量**（两侧各分一半）；槽深余量是**单向**（只往目标板里让）。 槽长方向的余量不放开——两端放缝会漏光。";
            }
            if (_okBtn != null) _okBtn.IsEnabled = valid;

            // Bounded by both counts so a length mismatch cannot index past either list.
            for (int i = 0; i < _rows.Count && i < _dimTexts.Count; i++)
            {
                var r = _rows[i];
                // With invalid margins no size is computed; every row shows question marks, and
                // through-slot rows are still marked as through slots.
                if (!valid)
                {
                    _dimTexts[i].Text = "槽宽 ? × 槽深 ? × 长 " + (r.TurnThrough ? "通槽 ?" : "?");
                    continue;
                }

                // Example: BaseWidth 18 with width margin 0.5 gives 18.5, and BaseDepth 10 with
                // depth margin 0.2 gives 10.2; a normal slot of Length 600 then reads "槽宽 18.5 ×
                // 槽深 10.2 × 长 600".
                double width = r.BaseWidth + w;
                double depth = r.BaseDepth + d;

                string lengthPart;
                if (r.TurnThrough)
                {
                    // BoardLengthAlongSlot 未设时退回槽长，并以问号标出
                    if (r.BoardLengthAlongSlot > 1e-6)
                        lengthPart = Mm(r.BoardLengthAlongSlot) + " 通槽";
                    else
                        lengthPart = Mm(r.Length) + " 通槽?";
                }
                else
                {
                    lengthPart = Mm(r.Length);
                }

                _dimTexts[i].Text = "槽宽 " + Mm(width) + " × 槽深 " + Mm(depth) + " × 长 " + lengthPart;
            }

            // The empty-list message replaces the warning only when the margins are also invalid;
            // otherwise the normal margin note stays.
            if (!valid && _rows.Count == 0 && _warn != null)
                _warn.Text = "没有找到可挖的目标板。";
        }

        private static string Mm(double v)
        {
            // A tiny negative value such as -0.001 rounds to "-0" under this format, so that exact
            // string is mapped to "0"; other values pass through with at most two decimals.
            var s = v.ToString("0.##", CultureInfo.InvariantCulture);
            return s == "-0" ? "0" : s;
        }
    }
}
