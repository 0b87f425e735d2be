/*
 * A WPF window that lists layout presets from a list it shares with its caller, lets the user load
 * one row into three text boxes, and saves or deletes entries. The constructor builds the whole UI
 * in code. Selecting a row copies its name, scale and label height into the boxes and remembers
 * that row as the one being edited. Save and delete change the shared list in place, persist
 * through PreferencesService, rebuild the grid through RefreshList and clear the selection, so the
 * next save adds a new entry unless a row is picked again.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Peltaren.Services;

namespace Peltaren.Palette
{
    public class PresetManagerDialog : Window
    {
        /// <summary>
        /// This is the caller's own list, not a copy, so edits made by SaveCurrent and
        /// DeleteSelected are visible to the caller after the dialog closes.
        /// </summary>
        private readonly List<PreferencesService.Preset> _presets;
        /// <summary>
        /// Name of the preset currently in use; DeleteSelected refuses to remove it.
        /// </summary>
        private readonly string _activeName;
        private ListView _list;
        private TextBox _nameBox, _scaleBox, _heightBox;
        /// <summary>
        /// This holds a display copy made by RefreshList, not an element of _presets, so every
        /// lookup into _presets matches on Name.
        /// </summary>
        private PreferencesService.Preset _selectedPreset;

        public PresetManagerDialog(List<PreferencesService.Preset> presets, string activeName)
        {
            _presets = presets;
            _activeName = activeName;
            Title = "排版预设管理"; Width = 420; Height = 400;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(33, 40, 48));

            var g = new Grid { Margin = new Thickness(12) };
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition());
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var title = new TextBlock { Text = "预设管理（点击行编辑参数后保存）", FontWeight = FontWeights.Bold, FontSize = 12, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(title, 0); g.Children.Add(title);

            _list = new ListView
            {
                Background = new SolidColorBrush(Color.FromRgb(30, 37, 48)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(58, 68, 80)),
                BorderThickness = new Thickness(1),
                Foreground = Brushes.White,
                FontSize = 12,
            };

            var itemStyle = new Style(typeof(ListViewItem));
            itemStyle.Setters.Add(new Setter(ListViewItem.ForegroundProperty, Brushes.White));
            itemStyle.Setters.Add(new Setter(ListViewItem.BackgroundProperty, new SolidColorBrush(Color.FromRgb(30, 37, 48))));
            itemStyle.Setters.Add(new Setter(ListViewItem.PaddingProperty, new Thickness(4, 2, 4, 2)));
            // Because the hover trigger is added after this one, it wins while both apply, so a
            // selected row under the mouse shows the hover background.
            itemStyle.Triggers.Add(new Trigger { Property = ListViewItem.IsSelectedProperty, Value = true, Setters = { new Setter(ListViewItem.BackgroundProperty, new SolidColorBrush(Color.FromRgb(45, 212, 191))), new Setter(ListViewItem.ForegroundProperty, new SolidColorBrush(Color.FromRgb(3, 32, 28))) }});
            itemStyle.Triggers.Add(new Trigger { Property = ListViewItem.IsMouseOverProperty, Value = true, Setters = { new Setter(ListViewItem.BackgroundProperty, new SolidColorBrush(Color.FromRgb(45, 55, 72))) }});
            _list.ItemContainerStyle = itemStyle;

            var gridView = new GridView();
            // Each column binds by property name on the Preset copies that RefreshList supplies.
            gridView.Columns.Add(new GridViewColumn { Header = "名称", Width = 140, DisplayMemberBinding = new System.Windows.Data.Binding("Name") });
            gridView.Columns.Add(new GridViewColumn { Header = "比例", Width = 70, DisplayMemberBinding = new System.Windows.Data.Binding("Scale") });
            gridView.Columns.Add(new GridViewColumn { Header = "字母高", Width = 70, DisplayMemberBinding = new System.Windows.Data.Binding("LabelHeight") });
            gridView.Columns.Add(new GridViewColumn { Header = "LTScale", Width = 70, DisplayMemberBinding = new System.Windows.Data.Binding("LtScale") });
            _list.View = gridView;
            _list.SelectionChanged += (s, e) =>
            {
                // A null selection leaves the boxes and _selectedPreset unchanged. The scale shows
                // up to two decimals (2.5 gives "2.5", 1.0 gives "1") and the height is rounded to
                // a whole number (25.6 gives "26"). LtScale is shown in the grid but has no box.
                var sel = _list.SelectedItem as PreferencesService.Preset;
                if (sel != null) { _selectedPreset = sel; _nameBox.Text = sel.Name; _scaleBox.Text = sel.Scale.ToString("0.##"); _heightBox.Text = sel.LabelHeight.ToString("0"); }
            };

            RefreshList();
            Grid.SetRow(_list, 1); g.Children.Add(_list);

            var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };

            var inputRow = new StackPanel { Orientation = Orientation.Horizontal };
            inputRow.Children.Add(WL("名称:")); _nameBox = WBox(80); inputRow.Children.Add(_nameBox);
            inputRow.Children.Add(WL("比例:")); _scaleBox = WBox(50); inputRow.Children.Add(_scaleBox);
            inputRow.Children.Add(WL("字母:")); _heightBox = WBox(50); inputRow.Children.Add(_heightBox);
            bottom.Children.Add(inputRow);

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var saveBtn = WBtn("保存", "#10B981"); saveBtn.Click += (s, e) => SaveCurrent();
            var delBtn = WBtn("删除", "#EF4444"); delBtn.Margin = new Thickness(4, 0, 0, 0); delBtn.Click += (s, e) => DeleteSelected();
            btnRow.Children.Add(saveBtn); btnRow.Children.Add(delBtn);
            DockPanel.SetDock(btnRow, Dock.Right);
            bottom.Children.Add(btnRow);

            Grid.SetRow(bottom, 2); g.Children.Add(bottom);
            Content = g;
        }

        private TextBlock WL(string text) => new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 2, 0) };
        private TextBox WBox(double w) => new TextBox { Width = w, Margin = new Thickness(0, 0, 6, 0), Background = new SolidColorBrush(Color.FromRgb(45, 55, 72)), Foreground = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(58, 68, 80)), BorderThickness = new Thickness(1), Padding = new Thickness(2, 1, 2, 1) };
        /// <summary>
        /// The hex string goes through ColorConverter, so it must be a colour string WPF can parse,
        /// such as "#10B981".
        /// </summary>
        private Button WBtn(string text, string hex) => new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)), Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, FontSize = 11 };

        private void RefreshList()
        {
            // The grid gets field-by-field copies rather than the shared objects. LeaderAngles is
            // cloned, or replaced by a fresh table when it is null.
            var items = new List<PreferencesService.Preset>();
            foreach (var p in _presets)
                items.Add(new PreferencesService.Preset { Name = p.Name, Scale = p.Scale, LabelHeight = p.LabelHeight, CardMode = p.CardMode, LtScale = p.LtScale, WipeoutHidden = p.WipeoutHidden, LeaderMode = p.LeaderMode, LeaderLenK = p.LeaderLenK, AutoLabelEnabled = p.AutoLabelEnabled, LeaderAngles = p.LeaderAngles?.Clone() ?? new LeaderAngleTable() });
            _list.ItemsSource = items;
        }

        private void SaveCurrent()
        {
            string name = _nameBox.Text?.Trim();
            if (string.IsNullOrEmpty(name)) { MessageBox.Show("请输入预设名称", "提示"); return; }
            // An unparsable or non-positive scale falls back to 1.0, so "abc", "0" and "-2" all
            // save as 1.0. Parsing follows the current culture.
            if (!double.TryParse(_scaleBox.Text, out double scale) || scale <= 0) scale = 1.0;
            // Heights below 5 or unparsable text become 25: "4" saves as 25, while "5" stays 5.
            if (!double.TryParse(_heightBox.Text, out double height) || height < 5) height = 25;
            // When a selected row was renamed, its old entry is removed first. If Find returns
            // null, Remove returns false and the list is left unchanged.
            if (_selectedPreset != null && name != _selectedPreset.Name) _presets.Remove(_presets.Find(p => p.Name == _selectedPreset.Name));
            // Saving under a name that already exists, the edited row's own included, replaces that
            // entry instead of adding a duplicate.
            var existing = _presets.Find(p => p.Name == name);
            if (existing != null) _presets.Remove(existing);
            // Only name, scale and height come from the boxes. Every other field is reset to fixed
            // values instead of being carried over from the edited preset, so a preset with
            // LtScale 2 saves back with 1.0.
            _presets.Add(new PreferencesService.Preset
            {
                Name = name, Scale = scale, LabelHeight = height,
                CardMode = "Medium", LtScale = 1.0, WipeoutHidden = true,
                LeaderMode = 0, AutoLabelEnabled = false, LeaderLenK = 100,
                LeaderAngles = new LeaderAngleTable()
            });
            _selectedPreset = null;
            PreferencesService.Save();
            RefreshList();
            // The boxes are reset to the same values the parsing falls back to.
            _nameBox.Text = ""; _scaleBox.Text = "1.0"; _heightBox.Text = "25";
        }

        private void DeleteSelected()
        {
            if (_selectedPreset == null) return;
            // The preset named "按实大小" and the active preset are both protected from deletion.
            if (_selectedPreset.Name == "按实大小" || _selectedPreset.Name == _activeName)
            { MessageBox.Show("默认预设或当前活动预设不可删除", "提示"); return; }
            // The entry is removed from the shared list by name, then PreferencesService is told
            // to delete the same name. _selectedPreset is still set here, so both calls see its
            // name before it is cleared.
            _presets.Remove(_presets.Find(p => p.Name == _selectedPreset.Name));
            PreferencesService.DeletePreset(_selectedPreset.Name);
            _selectedPreset = null;
            RefreshList();
            _nameBox.Text = ""; _scaleBox.Text = "1.0"; _heightBox.Text = "25";
        }
    }
}
