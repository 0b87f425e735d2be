/*
 * Shows the library's groups with their entry counts and lets the user rename, merge or clear the
 * selected one. The constructor builds the whole layout in code, then ReloadList fills the list
 * from MyLibrary.GroupsWithCount and tags each item with its stat, which SelectedStat reads back.
 * Renaming is a two-step state held in _renameMode and _renamingSource. EnterRenameMode captures
 * the selected name, then Enter or a second click on the same button runs DoRenameConfirm and
 * ApplyRename. Escape, or selecting a different group, leaves that state. Delete asks for
 * confirmation, backs up the index, then clears the group. Every successful write sets Changed and
 * rebuilds the list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Peltaren.Services;

namespace Peltaren.Palette
{
    /// <summary>
    /// v1.1.23 —— “管理分组 · 我的图库”弹窗。
    ///
    ///   · 重命名 / 并组：把所有 group 等于旧名的条目改成新名；
    ///   · 删除：把这组下所有条目的 group 清掉（=“未分组”），条目本身一条都不动；
    /// 写回走的是 MyLibrary.RenameGroup / ClearGroup。
    /// </summary>
    public class MyLibGroupDialog : Window
    {
        /// <summary>
        /// Each entry is a ListBoxItem whose Content is the row built by BuildRow and whose Tag is
        /// the group stat, so display and data stay separate.
        /// </summary>
        private readonly ListBox _list;
        private readonly TextBox _nameBox;
        private readonly TextBlock _status;
        private readonly Button _renameBtn;
        private readonly Button _delBtn;
        /// <summary>
        /// These two fields are set together in EnterRenameMode and cleared together in
        /// ResetRenameMode. The rename always targets the name captured on entry, not whatever is
        /// typed or selected later.
        /// </summary>
        private bool _renameMode;
        private string _renamingSource;                 // 进入改名状态时被选中的组名

        /// <summary>弹窗里做过改名/合并/清空之一才为 true，调用方据此刷新图库（否则关窗即弃）。</summary>
        public bool Changed { get; private set; }

        /// <summary>
        /// All controls must exist before ReloadList runs at the end, because it calls
        /// OnSelectionChanged, which touches both action buttons.
        /// </summary>
        public MyLibGroupDialog()
        {
            // Called before anything reads group data, so the GroupsWithCount call inside
            // ReloadList works on a loaded library.
            MyLibrary.EnsureLoaded();
            Title = "管理分组 · 我的图库";
            Width = 470; Height = 540;
            MinWidth = 410; MinHeight = 430;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Bg;
            ResizeMode = ResizeMode.CanResize;
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI, Arial");
            ShowInTaskbar = false;

            var root = new Grid { Margin = new Thickness(14) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 标题
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 说明
            // The star row lets the group list take all height the auto-sized rows leave over, so
            // resizing only stretches the list.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 列表
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 改名/删除
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 状态行 + 关闭

            var header = new TextBlock
            {
                Text       = "管 理 分 组",
                FontSize   = 14, FontWeight = FontWeights.Bold, Foreground = TextMain,
                Margin     = new Thickness(0, 0, 0, 6)
            };
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            var hint = new TextBlock
            {
                Text = "分组只是图块身上的一个名字，改它、删它都不会碰到你的 dwg 文件。\n" +
                       "· 改 名：选中一行 → 点「重命名」，按钮变成「确 定」，改完按回车（或再点一下它）。\n" +
                       "· 并 组：把名字改成另一个分组的名字，两个组就并成一个。\n" +
                       "· 删 组：只把组名清掉，那些图块变成「未分组」，图块本身一条都不会少。\n" +
                       "· 新建组：请到「我 的 图 库」页，点工具条上的「＋ 建组」。",
                FontSize = 11, Foreground = TextDim, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(hint, 1);
            root.Children.Add(hint);

            var panel = new Border
            {
                Background      = CtrlBg,
                BorderBrush     = BorderClr,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6)
            };
            _list = new ListBox
            {
                Background      = Brushes.Transparent,
                Foreground      = TextMain,
                BorderThickness = new Thickness(0),
                Padding         = new Thickness(2),
                ItemContainerStyle = MakeItemStyle()
            };
            // Keeps the enabled state of both buttons and the rename state in step with the
            // current selection.
            _list.SelectionChanged += (s, e) => OnSelectionChanged();
            panel.Child = _list;
            Grid.SetRow(panel, 2);
            root.Children.Add(panel);

            // —— 改名那一行：一个输入框 + 一个动作按钮（按模式切文本） + 一个删除按钮 ——
            var row3 = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            row3.ColumnDefinitions.Add(new ColumnDefinition());                                      // 输入框撑满
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _nameBox = new TextBox
            {
                FontSize        = 12, Height = 26,
                Background      = CtrlBg, Foreground = TextMain, CaretBrush = TextMain,
                BorderBrush     = BorderClr,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding         = new Thickness(4, 0, 4, 0),
                ToolTip         = "选中一行后点「重命名」，这里会填上原组名；改完按回车（Esc 取消）。"
            };
            _nameBox.KeyDown += (s, e) =>
            {
                // Enter is marked handled even outside rename mode, so a stray Enter in the box
                // does nothing. Escape is only consumed while renaming; otherwise it is left to
                // the rest of the window.
                if (e.Key == Key.Enter) { if (_renameMode) DoRenameConfirm(); e.Handled = true; }
                else if (e.Key == Key.Escape && _renameMode) { ResetRenameMode(); e.Handled = true; }
            };
            Grid.SetColumn(_nameBox, 0);
            row3.Children.Add(_nameBox);

            _renameBtn = MakeButton("重命名", 76, Neutral, TextMain);
            _renameBtn.Margin = new Thickness(6, 0, 0, 0);
            // Both action buttons start disabled; ReloadList then calls OnSelectionChanged, which
            // enables them once a group is selected.
            _renameBtn.IsEnabled = false;
            // One button serves both steps: the first click enters rename mode and relabels it,
            // the second confirms.
            _renameBtn.Click += (s, e) => { if (_renameMode) DoRenameConfirm(); else EnterRenameMode(); };
            Grid.SetColumn(_renameBtn, 1);
            row3.Children.Add(_renameBtn);

            _delBtn = MakeButton("删 除", 66, Danger, Brushes.White);
            _delBtn.Margin = new Thickness(6, 0, 0, 0);
            _delBtn.IsEnabled = false;
            _delBtn.Click += (s, e) => DeleteSelectedGroup();
            Grid.SetColumn(_delBtn, 2);
            row3.Children.Add(_delBtn);

            Grid.SetRow(row3, 3);
            root.Children.Add(row3);

            // —— 底部：左侧状态行 + 右侧“关闭”——
            var row4 = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            row4.ColumnDefinitions.Add(new ColumnDefinition());
            row4.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _status = new TextBlock
            {
                FontSize          = 11, Foreground = TextDim,
                TextWrapping      = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(_status, 0);
            row4.Children.Add(_status);

            var close = MakeButton("关闭", 84, Neutral, TextMain);
            close.Click += (s, e) => Close();
            Grid.SetColumn(close, 1);
            row4.Children.Add(close);

            Grid.SetRow(row4, 4);
            root.Children.Add(row4);

            Content = root;
            // Called with no name to keep, so the first group, if any, ends up selected. The
            // status then reports the count, e.g. three groups give "共 3 个分组。".
            ReloadList();
            if (_list.Items.Count == 0)
                _status.Text = "还没有任何分组 —— 到「我 的 图 库」页点工具条上的「＋ 建组」就能建一个，或在「添加图块」里给图块填个分组名。";
            else
                _status.Text = $"共 {_list.Items.Count} 个分组。";
        }

        // ---------- UI 小工具 ----------

        private static Button MakeButton(string text, double width, Brush bg, Brush fg)
        {
            // Colours are captured in the handlers below and swapped by hand, since the button's
            // own template is left as is.
            var b = new Button
            {
                Content                 = text, Width = width, Height = 26,
                Background              = bg, Foreground = fg,
                BorderThickness         = new Thickness(0),
                Cursor                  = Cursors.Hand,
                Padding                 = new Thickness(0),
                FontSize                = 12,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment   = VerticalAlignment.Center
            };
            // Disabling paints the button in the window background with DisabledInk text;
            // re-enabling restores the bg and fg passed in.
            b.IsEnabledChanged += (s, e) =>
            {
                if (b.IsEnabled) { b.Background = bg; b.Foreground = fg; }
                else             { b.Background = Bg; b.Foreground = DisabledInk; }
            };
            // Hover and leave only recolour an enabled button, so a disabled one keeps its dim
            // look under the mouse.
            b.MouseEnter += (s, e) => { if (b.IsEnabled) { b.Background = Hover;  b.Foreground = TextMain; } };
            b.MouseLeave += (s, e) => { if (b.IsEnabled) { b.Background = bg;     b.Foreground = fg; } };
            return b;
        }

        // 列表项样式：未选中≈文字，选中额外一道竖条 + 底色。
        private static Style MakeItemStyle()
        {
            // The template is replaced with a single Border named "bd" so the triggers below can
            // target it by name.
            var style = new Style(typeof(ListBoxItem));
            style.Setters.Add(new Setter(Control.ForegroundProperty, TextMain));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));

            var tpl = new ControlTemplate(typeof(ListBoxItem));
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.Name = "bd";
            bd.SetValue(Border.BackgroundProperty,  Brushes.Transparent);
            // A 3-pixel left-only border is reserved even when transparent, so the accent bar on
            // selection does not shift the row content sideways.
            bd.SetValue(Border.BorderThicknessProperty, new Thickness(3, 0, 0, 0));
            bd.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            bd.AppendChild(cp);
            tpl.VisualTree = bd;

            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, PanelBg, "bd"));
            tpl.Triggers.Add(hover);

            // Foreground and bold are set on the item and inherited by the row's TextBlocks. The
            // count text sets its own TextDim foreground, so only the group name turns Accent.
            var sel = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            sel.Setters.Add(new Setter(Border.BackgroundProperty, PanelBg, "bd"));
            sel.Setters.Add(new Setter(Border.BorderBrushProperty, Accent, "bd"));
            sel.Setters.Add(new Setter(Control.ForegroundProperty, Accent));
            sel.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
            tpl.Triggers.Add(sel);

            style.Setters.Add(new Setter(Control.TemplateProperty, tpl));
            return style;
        }

        /// <summary>
        /// Builds one two-column row: the name takes the spare width and trims with an ellipsis,
        /// and the count sits at its natural width on the right. For example, Count 5 shows "共 5
        /// 条", and Count 0 shows the empty-group label.
        /// </summary>
        private static Grid BuildRow(MyLibrary.MyLibGroupStat stat)
        {
            var g = new Grid { Margin = new Thickness(8, 4, 8, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var name = new TextBlock
            {
                Text              = stat.Name,
                FontSize          = 12,
                TextTrimming      = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(name, 0);
            g.Children.Add(name);

            var count = new TextBlock
            {
                Text              = stat.Count > 0 ? $"共 {stat.Count} 条" : "空组 · 还没放图块",
                FontSize          = 11,
                Foreground        = TextDim,
                Margin            = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(count, 1);
            g.Children.Add(count);
            return g;
        }

        // ---------- 数据 ----------

        private void ReloadList(string keepName = null)
        {
            // The list is rebuilt from scratch on every call, so every item and its stat always
            // come from a fresh GroupsWithCount result.
            _list.Items.Clear();
            var stats = MyLibrary.GroupsWithCount();
            ListBoxItem hit = null;
            foreach (var stat in stats)
            {
                var item = new ListBoxItem { Content = BuildRow(stat), Tag = stat };
                _list.Items.Add(item);
                // keepName is matched case-insensitively and the first match wins. A null or empty
                // keepName never matches.
                if (hit == null && !string.IsNullOrEmpty(keepName) &&
                    string.Equals(stat.Name, keepName, StringComparison.OrdinalIgnoreCase))
                    hit = item;
            }
            // If no match is found, the first group is selected instead. An empty list leaves
            // nothing selected.
            if (hit == null && _list.Items.Count > 0) hit = (ListBoxItem)_list.Items[0];
            if (hit != null) _list.SelectedItem = hit;
            // Called explicitly so the button state matches the final selection even when no
            // selection event fires, e.g. on an empty list both buttons stay disabled.
            OnSelectionChanged();
        }

        /// <summary>
        /// Null when nothing is selected or the selected item's Tag is not a group stat; every
        /// action checks for that null.
        /// </summary>
        private MyLibrary.MyLibGroupStat SelectedStat =>
            (_list.SelectedItem as ListBoxItem)?.Tag as MyLibrary.MyLibGroupStat;

        private void OnSelectionChanged()
        {
            var stat = SelectedStat;
            bool any = stat != null;
            _delBtn.IsEnabled = any;
            _renameBtn.IsEnabled = any;
            // With no selection there is nothing to rename, so rename mode is dropped along with
            // the disabled buttons.
            if (!any) { ResetRenameMode(); return; }
            // 选了别的组 → 退出改名状态，避免错位地改到另一个组上。
            if (_renameMode && !string.Equals(stat.Name, _renamingSource, StringComparison.OrdinalIgnoreCase))
                ResetRenameMode();
        }

        // ---------- 改 名 ----------

        private void EnterRenameMode()
        {
            var stat = SelectedStat;
            if (stat == null) return;
            _renameMode = true;
            _renamingSource = stat.Name;
            _renameBtn.Content = "确 定";
            // The box is prefilled with the current name and fully selected, so typing replaces it
            // while arrow keys allow small edits.
            _nameBox.Text = stat.Name;
            _nameBox.Focus();
            _nameBox.SelectAll();
            _status.Text = $"正在改「{stat.Name}」的名字 —— 改完按回车，或再点一下「确 定」（Esc 取消）。";
        }

        private void ResetRenameMode()
        {
            _renameMode = false;
            _renamingSource = null;
            _renameBtn.Content = "重命名";
        }

        private void DoRenameConfirm()
        {
            // The typed name is trimmed first, so "  Parts  " is sent as "Parts" and a box of
            // spaces counts as empty.
            string target = _nameBox.Text.Trim();
            // Without a captured source there is nothing to rename, so the state is simply
            // cleared.
            if (string.IsNullOrEmpty(_renamingSource)) { ResetRenameMode(); return; }
            // An empty name keeps rename mode on so the user can type again; clearing a group goes
            // through delete instead.
            if (target.Length == 0)
            {
                _status.Text = "组名不能留空 —— 想让这些图块变成「未分组」，请点右边的「删 除」。";
                return;
            }
            ApplyRename(_renamingSource, target);
        }

        private void ApplyRename(string oldName, string newName)
        {
            // The comparison ignores case, so renaming "Parts" to "parts" counts as unchanged and
            // nothing is written.
            if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
            {
                ResetRenameMode();
                _status.Text = "名字没变，什么都没动。";
                return;
            }
            var r = MyLibrary.RenameGroup(oldName, newName, out string reason);
            // On failure, rename mode and the typed text are kept so the user can correct the name
            // and confirm again. An empty reason is shown as "未知原因".
            if (!r.Ok)
            {
                _status.Text = "没改成：" + (string.IsNullOrEmpty(reason) ? "未知原因" : reason);
                return;
            }
            Changed = true;
            ResetRenameMode();
            // r.Merged picks the wording, and r.Entries picks between the count message and the
            // empty-group message. For example, 4 moved entries give "…——4 条图块跟着改了。".
            string verb = r.Merged ? $"已把「{oldName}」并入「{newName}」" : $"已把「{oldName}」改名为「{newName}」";
            _status.Text = r.Entries > 0
                ? $"{verb}——{r.Entries} 条图块跟着改了。"
                : $"{verb}——这是个空组，没有图块要动。";
            // Reloading with the new name reselects the renamed or merged group, matched
            // case-insensitively.
            ReloadList(newName);
        }

        // ---------- 删 除 ----------

        private void DeleteSelectedGroup()
        {
            // The stat is read before the message box opens, so the name and count shown and
            // cleared are those of the row selected at click time.
            var stat = SelectedStat;
            if (stat == null) return;
            string detail = stat.Count > 0
                ? $"这个组下有 {stat.Count} 条图块。\n\n" +
                  "只会把这些图块的分组名清空 —— 它们变成「未分组」，在图库列表里照旧找得到；\n" +
                  "不会删掉任何图块，也不会碰你的 dwg 文件。\n"
                : "这个组里还没有图块（就是个空组）。\n\n" +
                  "删掉它只是把「记住的这个名字」忘掉，不会碰任何图块、也不会碰你的 dwg 文件。\n";
            var ok = MessageBox.Show(this,
                         $"删除分组「{stat.Name}」？\n\n{detail}\n" +
                         "删除前会自动备份一份索引（万一要还原，见 %LOCALAPPDATA%\\Peltaren\\backup\\）。",
                         "删除分组", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            // Only OK continues; Cancel or closing the box leaves everything untouched.
            if (ok != MessageBoxResult.OK) return;

            // A null or empty return is treated as a failed backup. The clear still goes ahead,
            // and a warning is appended to the status text.
            string backup = MyLibrary.BackupIndex();   // 落盘前先备一份，写坏/误删都能还原
            var r = MyLibrary.ClearGroup(stat.Name, out string reason);
            // On failure, Changed and the list stay as they were, and the status shows the
            // returned reason or the "未知原因" fallback.
            if (!r.Ok)
            {
                _status.Text = "没删成：" + (string.IsNullOrEmpty(reason) ? "未知原因" : reason);
                return;
            }
            Changed = true;
            _status.Text = (r.Entries > 0
                               ? $"已删除分组「{stat.Name}」——{r.Entries} 条图块变成「未分组」，一条都没少。"
                               : $"已删除空组「{stat.Name}」，没有任何图块受影响。") +
                           (string.IsNullOrEmpty(backup) ? "（索引没备份成，请留意磁盘权限）" : "");
            // No name is kept, so the selection falls back to the first group in the rebuilt list.
            ReloadList();
        }

        // ---------- 配色 ----------
        private static readonly Brush Bg = new SolidColorBrush(Color.FromRgb(33, 40, 48));
        /// <summary>
        /// The static brushes are shared by every dialog instance. PanelBg fills list rows on hover
        /// and selection, and Bg doubles as a disabled button's background.
        /// </summary>
        private static readonly Brush PanelBg = new SolidColorBrush(Color.FromRgb(30, 37, 48));
        private static readonly Brush CtrlBg = new SolidColorBrush(Color.FromRgb(22, 27, 34));
        private static readonly Brush BorderClr = new SolidColorBrush(Color.FromRgb(58, 66, 80));
        private static readonly Brush TextMain = new SolidColorBrush(Color.FromRgb(230, 237, 243));
        private static readonly Brush TextDim = new SolidColorBrush(Color.FromRgb(148, 163, 184));
        /// <summary>
        /// Accent draws the left bar and the bold name of the selected row.
        /// </summary>
        private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(45, 212, 191));
        private static readonly Brush Neutral = new SolidColorBrush(Color.FromRgb(58, 66, 80));
        private static readonly Brush Hover = new SolidColorBrush(Color.FromRgb(107, 115, 128));
        /// <summary>
        /// Danger is used only for the delete button's enabled background.
        /// </summary>
        private static readonly Brush Danger = new SolidColorBrush(Color.FromRgb(239, 68, 68));
        private static readonly Brush DisabledInk = new SolidColorBrush(Color.FromRgb(74, 84, 98));
    }
}
