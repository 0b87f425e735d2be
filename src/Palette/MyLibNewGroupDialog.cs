/*
 * Builds a fixed-width WPF dialog that asks for the name of a new group in the user's library,
 * laid out as five grid rows: heading, note, name row, tip line and buttons. Each edit re-runs
 * `CheckName` so the tip line can warn about a duplicate name. Enter or OK goes through
 * `TryAccept`, which sets `GroupName` only for a non-empty, non-duplicate trimmed name and then
 * closes. Cancel or Esc close without setting it, so `Accepted` stays false.
 * `MyLibrary.EnsureLoaded` is attempted before any duplicate check runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Peltaren.Services;

namespace Peltaren.Palette
{
    /// <summary>
    /// 我的图库：新 开 一 组 那 一 扇 窗。
    /// 名字框 + 说明 摆齐。确定键 回车 直接认。
    /// </summary>
    public class MyLibNewGroupDialog : Window
    {
        /// <summary>
        /// Kept as fields because `RefreshTip` and `TryAccept` read and restyle them after
        /// construction.
        /// </summary>
        private readonly TextBox _nameBox;
        private readonly TextBlock _tipLine;
        private readonly Button _okBtn;

        /// <summary>确认后的分组名（已去掉首尾空白）。</summary>
        public string GroupName { get; private set; }

        /// <summary>按回车或点确定、组名有效时为真。</summary>
        public bool Accepted { get { return !string.IsNullOrEmpty(GroupName); } }

        /// <summary>
        /// `willMove` only chooses the note wording: positive gives the "will move N items" text,
        /// and zero or negative gives the empty-group text. `initial` pre-fills the box, with null
        /// becoming empty.
        /// </summary>
        public MyLibNewGroupDialog(int willMove, string initial)
        {
            // A load failure is ignored and the dialog still opens.
            try { MyLibrary.EnsureLoaded(); } catch { }

            Title = "新建分组 · 我的图库";
            Width = 380;
            // Width is fixed at 380 while the height follows the content.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = MyLibPackSkin.Bg;
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Segoe UI, Arial");
            ShowInTaskbar = false;

            var panel = new Grid { Margin = new Thickness(14, 12, 14, 12) };
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var title = MyLibPackSkin.Txt("新 建 分 组", 14, MyLibPackSkin.TextMain, false);
            title.FontWeight = System.Windows.FontWeights.Bold;
            title.Margin = new Thickness(0, 0, 0, 6);
            Grid.SetRow(title, 0);
            panel.Children.Add(title);

            // With `willMove` 3, the note reads "…刚才选的 3 条图块…", followed by the line saying groups
            // don't touch dwg files.
            var note = MyLibPackSkin.Txt((willMove > 0 ? "建好后会把刚才选的 " + willMove.ToString() + " 条图块放进这个新组里。" : "建好一个空组（里面暂时没有图块，之后随时可以往里放）。")
                                 + "\n分组只是图块身上的一个名字，不会动你的 dwg 文件。", 11, MyLibPackSkin.TextDim, true);
            note.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(note, 1);
            panel.Children.Add(note);

            // 名字框
            var nameRow = new Grid();
            nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            nameRow.ColumnDefinitions.Add(new ColumnDefinition());

            var nameLabel = MyLibPackSkin.Txt("分 组 名", 12, MyLibPackSkin.TextMain, false);
            nameLabel.VerticalAlignment = VerticalAlignment.Center;
            nameLabel.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(nameLabel, 0);
            nameRow.Children.Add(nameLabel);

            _nameBox = new TextBox
            {
                Text = initial ?? "",
                FontSize = 13, Height = 28,
                Background = MyLibPackSkin.CtrlBg,
                Foreground = MyLibPackSkin.TextMain,
                CaretBrush = MyLibPackSkin.TextMain,
                BorderBrush = MyLibPackSkin.BorderClr,
                BorderThickness = new Thickness(1),
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(5, 0, 5, 0)
            };
            // Enter in the name box accepts; marking it handled stops the key going any further.
            _nameBox.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter) { TryAccept(); e.Handled = true; }
            };
            // The tip is rechecked on every change, so `GroupExists` runs once per keystroke.
            _nameBox.TextChanged += (s, e) => RefreshTip();
            Grid.SetColumn(_nameBox, 1);
            nameRow.Children.Add(_nameBox);

            nameRow.Margin = new Thickness(0, 0, 0, 4);
            Grid.SetRow(nameRow, 2);
            panel.Children.Add(nameRow);

            _tipLine = MyLibPackSkin.Txt("", 11, MyLibPackSkin.TextDim, true);
            // The fixed height keeps the window from resizing when the tip switches between
            // one-line and two-line messages.
            _tipLine.Height = 30;
            Grid.SetRow(_tipLine, 3);
            panel.Children.Add(_tipLine);

            _okBtn = MyLibPackSkin.MakeButton("确 定", 96, MyLibPackSkin.Accent, MyLibPackSkin.AccentInk);
            _okBtn.Margin = new Thickness(0, 0, 8, 0);
            // OK and Enter share `TryAccept`, so both get the same validation.
            _okBtn.Click += (s, e) => TryAccept();

            var cancel = MyLibPackSkin.MakeButton("取 消", 88, MyLibPackSkin.Neutral, MyLibPackSkin.TextMain);
            // Closing here leaves `GroupName` null, so `Accepted` reads false.
            cancel.Click += (s, e) => Close();

            var row = MyLibPackSkin.ButtonRow(_okBtn, cancel);
            Grid.SetRow(row, 4);
            panel.Children.Add(row);

            Content = panel;

            // Esc 就关窗（等同于「取 消」）
            PreviewKeyDown += (s, e) =>
            {
                // Handled at window level in preview, so Esc closes even while the text box has
                // focus.
                if (e.Key == System.Windows.Input.Key.Escape) { Close(); e.Handled = true; }
            };

            Loaded += (s, e) =>
            {
                // Deferring to Input priority after `Loaded` lets the focus take hold, and
                // selecting all means typing replaces the pre-filled name.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        _nameBox.Focus();
                        _nameBox.SelectAll();
                    }
                    catch { }
                }), System.Windows.Threading.DispatcherPriority.Input);
            };
            // Run once up front, so a duplicate pre-filled name is flagged as soon as the dialog
            // shows.
            RefreshTip();
        }

        // 组名重了就返回提示字，否则返回 null
        private static string CheckName(string raw)
        {
            // A blank name returns null here, meaning "not a duplicate"; `TryAccept` reports
            // blanks separately.
            var nm = (raw ?? "").Trim();
            if (nm.Length == 0) return null;
            bool dup = false;
            // If `GroupExists` throws, the name is treated as new.
            try { dup = MyLibrary.GroupExists(nm); } catch { }
            if (!dup) return null;
            // 名重
            return "⚠ 已经有一个叫「" + nm + "」的分组了 —— 上面那份分组清单里直接点它就行，不用新建。";
        }

        private void RefreshTip()
        {
            var dup = CheckName(_nameBox.Text);
            if (dup != null)
            {
                _tipLine.Text = dup;
                _tipLine.Foreground = MyLibPackSkin.Warn;
            }
            else
            {
                _tipLine.Text = "打进名字后按回车建好 · 想放弃按 Esc（等同于「取 消」）";
                _tipLine.Foreground = MyLibPackSkin.TextDim;
            }
        }

        private void TryAccept()
        {
            // Trimmed before checking, so "  Doors " is checked and stored as "Doors".
            var nm = (_nameBox.Text ?? "").Trim();
            if (nm.Length == 0)
            {
                _tipLine.Text = "⚠ 组名不能留空 —— 打一个名字再按回车，或按 Esc 取消。";
                _tipLine.Foreground = MyLibPackSkin.Warn;
                _nameBox.Focus();
                return;
            }
            var dup = CheckName(nm);
            if (dup != null)
            {
                _tipLine.Text = dup;
                _tipLine.Foreground = MyLibPackSkin.Warn;
                _nameBox.Focus();
                // Selecting the duplicate lets the next keystroke replace it outright.
                _nameBox.SelectAll();
                return;
            }
            // The only place `GroupName` is set, just before closing.
            GroupName = nm;
            Close();
        }
    }
}
