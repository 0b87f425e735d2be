/*
 * Shows a modal window that edits one leader angle for each of six views plus one leader length,
 * and hands back the accepted values through Result and ResultLenK. The constructor builds the
 * whole UI in code: a 3×2 grid of angle boxes from BuildGrid/AddCell, a length row from
 * BuildLenRow, and a button row. Every angle box is registered in _boxes by its view key.
 * TryCommit is the single exit path that validates and writes, reached from OK or from Enter in
 * any box. Values are written only after every box has passed its check.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Peltaren.Services;

namespace Peltaren.Palette
{
    /// <summary>
    /// 引线角度对话框：6 个视图各一个逆时针角度（0° = 屏幕向右）。
    /// 只作用于「引线 固定」模式。
    /// </summary>
    public class LeaderAngleDialog : Window
    {
        /// <summary>
        /// Maps a view key such as "F" to its angle TextBox; AddCell fills it, and TryCommit and
        /// the reset button read it by key.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, TextBox> _boxes =
            new System.Collections.Generic.Dictionary<string, TextBox>();

        /// <summary>
        /// Assigned only by BuildLenRow; TryCommit still guards against null before reading it.
        /// </summary>
        private TextBox _lenBox;

        /// <summary>用户点「确定」后的角度表。</summary>
        public LeaderAngleTable Result { get; private set; }

        /// <summary>用户点「确定」后的引线长度（K）。</summary>
        public double ResultLenK { get; private set; }

        /// <summary>
        /// The caller's table is never edited: Result starts as a clone, so Cancel leaves Result
        /// holding the original values rather than null.
        /// </summary>
        public LeaderAngleDialog(LeaderAngleTable initial, double initialLenK = 100.0)
        {
            Result     = (initial ?? new LeaderAngleTable()).Clone();
            // A starting length below 1 falls back to 100; a NaN argument also fails the >= 1 test
            // and becomes 100.
            ResultLenK = initialLenK >= 1 ? initialLenK : 100.0;

            Title = "引线角度（固定引线）";
            Width = 366;
            // Only the width is fixed; the height follows the stacked content.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(CBg);

            var content = new StackPanel { Margin = new Thickness(14) };

            content.Children.Add(new TextBlock
            {
                Text = "每个视图一个角度（逆时针，0° = 屏幕向右）",
                FontSize = 11,
                Foreground = new SolidColorBrush(CFaint),
                Margin = new Thickness(0, 0, 0, 4),
            });
            content.Children.Add(new TextBlock
            {
                Text = "只作用于「引线 固定」模式",
                FontSize = 11,
                Foreground = new SolidColorBrush(CFaint),
                Margin = new Thickness(0, 0, 0, 10),
            });

            content.Children.Add(BuildGrid());

            var hint = new TextBlock
            {
                Text = "六个默认值两两相差 180°（F↔B、L↔R、T↔U）",
                FontSize = 11,
                Foreground = new SolidColorBrush(CFaint),
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            };
            content.Children.Add(hint);

            content.Children.Add(BuildLenRow());

            var btnRow = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            btnRow.ColumnDefinitions.Add(new ColumnDefinition());

            var resetBtn = MakeButton("恢复默认", false);
            resetBtn.HorizontalAlignment = HorizontalAlignment.Left;
            // Reset only refills the angle text boxes with defaults, formatted like AddCell does.
            // It leaves the length box alone and commits nothing, so Cancel still discards it.
            resetBtn.Click += (s, e) =>
            {
                foreach (var v in LeaderAngle.Views)
                {
                    double d;
                    // A view is skipped unless it has both a default value and a box.
                    if (LeaderAngle.DefaultTryGet(v, out d) && _boxes.TryGetValue(v, out var box))
                        box.Text = d.ToString("0.##", CultureInfo.InvariantCulture);
                }
            };
            Grid.SetColumn(resetBtn, 0);
            btnRow.Children.Add(resetBtn);

            var right = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            var cancel = MakeButton("取消", false);
            cancel.Margin = new Thickness(0, 0, 8, 0);
            // Setting DialogResult closes the window; in WPF this throws if the window was opened
            // with Show instead of ShowDialog.
            cancel.Click += (s, e) => { DialogResult = false; };

            var ok = MakeButton("确 定", true);
            ok.Click += (s, e) =>
            {
                // On a failed check TryCommit has already shown a warning and focused the bad box,
                // so the dialog stays open.
                if (!TryCommit()) return;
                DialogResult = true;
            };
            right.Children.Add(cancel);
            right.Children.Add(ok);
            Grid.SetColumn(right, 1);
            btnRow.Children.Add(right);

            content.Children.Add(btnRow);
            Content = content;

            Loaded += (s, e) =>
            {
                // Puts the caret in the front-view box with its text selected, so typing replaces
                // the value.
                if (_boxes.TryGetValue("F", out var f)) { f.Focus(); f.SelectAll(); }
            };
        }

        /// <summary>引线长度输入行：「引线长度 [100]」</summary>
        private Grid BuildLenRow()
        {
            var g = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
            g.ColumnDefinitions.Add(new ColumnDefinition());

            var label = new TextBlock
            {
                Text = "引线长度",
                FontSize = 12,
                Foreground = new SolidColorBrush(CText),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(label, 0);
            g.Children.Add(label);

            // Shown with "0.##" in invariant culture, so 100 becomes "100" and 12.345 becomes
            // "12.35".
            _lenBox = new TextBox
            {
                Text = ResultLenK.ToString("0.##", CultureInfo.InvariantCulture),
                TextAlignment = TextAlignment.Center,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(CBox),
                Foreground = new SolidColorBrush(CValue),
                BorderBrush = new SolidColorBrush(CLine),
                BorderThickness = new Thickness(1),
                Height = 22,
            };
            _lenBox.KeyDown += (s, e) =>
            {
                // Enter here runs the same commit as OK, and Handled stops the key from going any
                // further.
                if (e.Key == Key.Enter) { e.Handled = true; if (TryCommit()) DialogResult = true; }
            };
            Grid.SetColumn(_lenBox, 1);
            g.Children.Add(_lenBox);

            var hint = new TextBlock
            {
                Text = "× 插入比例 = 实际长度（固定引线模式）",
                FontSize = 11,
                Foreground = new SolidColorBrush(CFaint),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetColumn(hint, 2);
            g.Children.Add(hint);

            return g;
        }

        /// <summary>3 行 × 2 列，左 F/B/L，右 R/T/U。</summary>
        private Grid BuildGrid()
        {
            var g = new Grid();
            // Seven columns: name, tag and box for the left set at columns 0–2, an 18-unit gap at
            // column 3, then the same three for the right set at columns 4–6.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });

            for (int r = 0; r < 3; r++)
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            string[] left  = { "F", "B", "L" };
            string[] right = { "R", "T", "U" };
            for (int r = 0; r < 3; r++)
            {
                AddCell(g, r, 0, left[r]);
                // AddCell places its three controls at col0, col0+1 and col0+2, so col0 = 4 fills
                // columns 4–6.
                AddCell(g, r, 4, right[r]);
            }

            return g;
        }

        /// <summary>一行：[中文名称]  [缩写]  [角度输入框]</summary>
        private void AddCell(Grid g, int row, int col0, string view)
        {
            // A view missing from the table is shown as 0, and TryCommit will then write that 0
            // back.
            if (!Result.TryGet(view, out double cur)) cur = 0;

            var name = new TextBlock
            {
                Text = LeaderAngle.ViewName(view),
                FontSize = 12,
                Foreground = new SolidColorBrush(CText),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 3),
            };
            Grid.SetRow(name, row);
            Grid.SetColumn(name, col0);
            g.Children.Add(name);

            var tag = new TextBlock
            {
                Text = view,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(CAccent),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(tag, row);
            Grid.SetColumn(tag, col0 + 1);
            g.Children.Add(tag);

            var box = new TextBox
            {
                Text = cur.ToString("0.##", CultureInfo.InvariantCulture),
                TextAlignment = TextAlignment.Center,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(CBox),
                Foreground = new SolidColorBrush(CValue),
                BorderBrush = new SolidColorBrush(CLine),
                BorderThickness = new Thickness(1),
                Height = 22,
                Margin = new Thickness(0, 3, 0, 3),
            };
            box.KeyDown += (s, e) =>
            {
                // Enter in any angle box commits the whole dialog, not just this field.
                if (e.Key == Key.Enter) { e.Handled = true; if (TryCommit()) DialogResult = true; }
            };
            Grid.SetRow(box, row);
            Grid.SetColumn(box, col0 + 2);
            g.Children.Add(box);

            // The indexer overwrites, so a view added twice keeps only its last box.
            _boxes[view] = box;
        }

        private static Button MakeButton(string text, bool primary)
        {
            var b = new Button
            {
                Content = text,
                FontSize = 12,
                Padding = new Thickness(14, 5, 14, 5),
                Cursor = System.Windows.Input.Cursors.Hand,
                Foreground =
                    primary ? new SolidColorBrush(Color.FromRgb(0x03, 0x20, 0x1c))
                            : new SolidColorBrush(CText),
                Background =
                    primary ? new SolidColorBrush(CAccent) : new SolidColorBrush(CLine),
                BorderThickness = new Thickness(0),
            };
            return b;
        }

        /// <summary>读盒子 → 校验 → 写入 Result + ResultLenK。</summary>
        private bool TryCommit()
        {
            // Parsed angles are held here and written to Result only after every box and the
            // length pass, so a failed check never leaves Result partly updated.
            var vals = new System.Collections.Generic.Dictionary<string, double>();
            foreach (var v in LeaderAngle.Views)
            {
                // Views with no box are skipped and keep their value in Result.
                if (!_boxes.TryGetValue(v, out var box)) continue;
                double d;
                var s = (box.Text ?? "").Trim();
                // NumberStyles.Any with invariant culture accepts surrounding whitespace, a
                // leading sign, thousands separators and exponents, so "1,5e1" parses as 15, while
                // a comma decimal like "12,5" is read as 125.
                if (!double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d)
                    || !LeaderAngle.IsValidDeg(d))
                {
                    MessageBox.Show(this,
                        $"「{LeaderAngle.ViewName(v)}」的角度填得不对（{box.Text}）。\n"
                        + "请填 −360 ~ 360 之间的数字。",
                        "引线角度", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Only the first bad box is reported, because the method returns at once.
                    box.Focus();
                    box.SelectAll();
                    return false;
                }
                vals[v] = d;
            }
            // 引线长度
            double lenK;
            // A missing box or null text becomes an empty string, which fails the parse below.
            var ls = (_lenBox == null ? "" : _lenBox.Text ?? "").Trim();
            // Both ends are inclusive: 1 and 5000 are accepted, while 0.5 and 5001 are rejected.
            if (_lenBox == null || !double.TryParse(ls, NumberStyles.Any, CultureInfo.InvariantCulture, out lenK)
                || lenK < 1.0 || lenK > 5000.0)
            {
                MessageBox.Show(this,
                    $"「引线长度」填得不对（{(_lenBox == null ? "" : _lenBox.Text)}）。\n"
                    + "请填 1 ~ 5000 之间的数字。",
                    "引线角度", MessageBoxButton.OK, MessageBoxImage.Warning);
                if (_lenBox != null) { _lenBox.Focus(); _lenBox.SelectAll(); }
                return false;
            }
            // The length is stored before the angles, but both happen only after every check has
            // passed.
            ResultLenK = lenK;

            // Set is called only for views that had a box and passed validation.
            foreach (var kv in vals) Result.Set(kv.Key, kv.Value);
            return true;
        }

        // 跟面板同色系
        static readonly Color CBg     = Color.FromRgb(0x16, 0x1b, 0x22);
        /// <summary>
        /// CLine is used for text box borders and for the background of the non-primary buttons.
        /// </summary>
        static readonly Color CLine   = Color.FromRgb(0x3a, 0x42, 0x50);
        static readonly Color CBox    = Color.FromRgb(0x0d, 0x11, 0x17);
        /// <summary>
        /// CText is used for labels and for the text of the non-primary buttons.
        /// </summary>
        static readonly Color CText   = Color.FromRgb(0xe6, 0xed, 0xf3);
        static readonly Color CFaint  = Color.FromRgb(0x8b, 0x94, 0x9e);
        /// <summary>
        /// CAccent colours the view-key tags and the primary button background.
        /// </summary>
        static readonly Color CAccent = Color.FromRgb(0x2d, 0xd4, 0xbf);
        /// <summary>
        /// CValue is the text colour inside the angle and length boxes.
        /// </summary>
        static readonly Color CValue  = Color.FromRgb(0x3b, 0x82, 0xf6);
    }
}
