/*
 * A modal window, built entirely in code, that asks for a new group name. Validation runs only in
 * Confirm, reached by the OK button or by Enter in the text box. Confirm rejects a name that is
 * empty after trimming, or one that matches an existing name when case is ignored. On rejection it
 * shows a warning line; any edit hides that warning again. On success it stores the trimmed name
 * and sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Peltaren.Palette
{
    /// <summary>新建分组时问一个名字的小对话框 —— 单行输入 + 确定/取消。
    /// 名字不能跟已有的分组重名（不分大小写）；留空也不让过。
    /// 用法：var d = new GroupNameDialog(已有分组名字列表); if (d.ShowDialog() == true) 用 d.GroupName。</summary>
    internal class GroupNameDialog : Window
    {
        private static readonly Brush CtrlBg   = new SolidColorBrush(Color.FromRgb(0x16, 0x1b, 0x22));
        private static readonly Brush BorderClr = new SolidColorBrush(Color.FromRgb(0x3a, 0x42, 0x50));
        private static readonly Brush TextMain = new SolidColorBrush(Color.FromRgb(0xE6, 0xED, 0xF3));
        private static readonly Brush TextDim  = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
        private static readonly Brush Warn     = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
        private static readonly Brush Accent   = new SolidColorBrush(Color.FromRgb(0x2D, 0xD4, 0xBF));

        /// <summary>
        /// Kept as the caller's list; null entries in it are skipped during the duplicate check.
        /// </summary>
        private readonly List<string> _existing;
        private readonly TextBox _box;
        private readonly TextBlock _warn;
        private readonly Button _ok;

        /// <summary>输入框里的名字；点「建立」或按回车且验证通过后是去掉首尾空白的名字。</summary>
        public string GroupName { get; private set; }

        /// <param name="existing">已有的分组名（比较时不分大小写）。</param>
        public GroupNameDialog(List<string> existing)
        {
            // A null list becomes empty, so only the empty-name rule can reject input.
            _existing = existing ?? new List<string>();
            Title = "新建分组";
            // Height follows content, so the window grows when the wrapped warning line becomes
            // visible.
            Width = 380; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize; Background = new SolidColorBrush(Color.FromRgb(0x21, 0x28, 0x30));
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI, Arial");

            var root = new StackPanel { Margin = new Thickness(14) };

            root.Children.Add(new TextBlock { Text = "给这个分组取个名字（比如「三合一连接件」「铰链」）。", FontSize = 12, Foreground = TextDim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });

            _box = new TextBox { FontSize = 13, Background = CtrlBg, Foreground = TextMain, CaretBrush = TextMain, BorderBrush = BorderClr, Padding = new Thickness(6, 4, 6, 4) };
            // This handler reads _warn, which is assigned further down; that works because the
            // text does not change before construction finishes. While typing, GroupName holds the
            // raw, untrimmed text, so only after a successful confirm does it hold the trimmed
            // name.
            _box.TextChanged += (s, e) => { GroupName = _box.Text; _warn.Visibility = Visibility.Collapsed; };
            _box.KeyDown += (s, e) =>
            {
                // Raising the Click routed event on the OK button sends Enter through the same
                // Confirm path as a mouse click, including validation.
                if (e.Key == Key.Enter) _ok.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            };
            root.Children.Add(_box);

            _warn = new TextBlock { FontSize = 11, Foreground = Warn, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
            root.Children.Add(_warn);

            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            var cancel = new Button { Content = "取消", Padding = new Thickness(16, 5, 16, 5), Margin = new Thickness(0, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand, Background = new SolidColorBrush(Color.FromRgb(0x3a, 0x42, 0x50)), Foreground = TextMain, BorderThickness = new Thickness(0), FontSize = 12 };
            // Setting DialogResult closes a window shown with ShowDialog, which then returns
            // false.
            cancel.Click += (s, e) => { DialogResult = false; };
            _ok = new Button { Content = "建 立", Padding = new Thickness(16, 5, 16, 5), Cursor = System.Windows.Input.Cursors.Hand, Background = Accent, Foreground = new SolidColorBrush(Color.FromRgb(0x03, 0x20, 0x1c)), BorderThickness = new Thickness(0), FontSize = 12, FontWeight = FontWeights.SemiBold };
            _ok.Click += (s, e) => Confirm();
            row.Children.Add(cancel);
            row.Children.Add(_ok);
            root.Children.Add(row);

            Content = root;
            // Focus is deferred to Loaded because the box cannot take keyboard focus before the
            // window is shown.
            Loaded += (s, e) => _box.Focus();
        }

        private void Confirm()
        {
            // Trimming turns whitespace-only input into the empty name rejected below.
            var name = (_box.Text ?? "").Trim();
            if (name.Length == 0)
            {
                _warn.Text = "名字不能是空的。";
                _warn.Visibility = Visibility.Visible;
                _box.Focus();
                return;
            }
            // Stops at the first match. For example, with "Hinge" already present, the input "
            // hinge " trims to "hinge", matches, and the warning quotes the existing spelling
            // "Hinge".
            foreach (var ex in _existing)
            {
                if (ex != null && string.Equals(ex, name, StringComparison.OrdinalIgnoreCase))
                {
                    _warn.Text = "已经有叫「" + ex + "」的分组了 —— 换个名字，或者直接在上面选它。";
                    _warn.Visibility = Visibility.Visible;
                    _box.Focus();
                    return;
                }
            }
            GroupName = name;
            DialogResult = true;
        }
    }
}
