/*
 * Shows a modal WPF dialog that collects a code prefix and a number for one panel in a numbered
 * sequence, together with a letter that is passed in and cannot be edited. The constructor builds
 * the whole layout in code, links edits in both text boxes to a live preview, and maps buttons and
 * keys to three outcomes. Confirm stores the trimmed values and returns true. Skip returns false
 * with Skipped set. Cancel and Esc close with Skipped left false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peltaren
{
    /// <summary>板件标注对话框：逐个弹出，填编码，支持跳过（Enter 确认 / Esc 取消）</summary>
    public class PanelMetaDialog : Window
    {
        /// <summary>
        /// These initial values stand until Confirm runs, so after a skip or cancel they do not
        /// reflect what was typed, except ResultLetter, which the constructor sets.
        /// </summary>
        public string ResultPrefix { get; private set; } = "P";
        public string ResultNumber { get; private set; } = "01";
        public string ResultLetter { get; private set; } = "A";
        /// <summary>True only when the Skip button closed the dialog.</summary>
        public bool Skipped { get; private set; }

        /// <summary>
        /// Kept as fields so UpdatePreview and Confirm can read the boxes after construction.
        /// </summary>
        private readonly TextBox _prefixBox;
        private readonly TextBox _numBox;
        private readonly TextBlock _preview;

        public PanelMetaDialog(int index, int total, string defaultPrefix, string defaultNumber, string defaultLetter)
        {
            // Index and total are shown exactly as given and are not checked, so 3 and 10 give "3
            // / 10".
            Title = $"板件标注  {index} / {total}";
            Width = 340; Height = 248;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(33, 40, 48));
            Foreground = new SolidColorBrush(Color.FromRgb(230, 230, 230));
            ResizeMode = ResizeMode.NoResize;
            FontFamily = new FontFamily("Microsoft YaHei, Segoe UI, sans-serif");

            var grid = new Grid { Margin = new Thickness(16) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 标题
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 标签
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 输入行
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 字母提示
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 预览
            // This star row takes up whatever height the fixed 248-pixel, non-resizable window has
            // left, which keeps the button row at the bottom.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 弹性空间
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 按钮
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var title = new TextBlock
            {
                Text = $"正在标注第 {index} 块 / 共 {total} 块",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x8B, 0x5C, 0xF6)),
                Margin = new Thickness(0, 0, 0, 12)
            };
            Grid.SetRow(title, 0); Grid.SetColumnSpan(title, 2);
            grid.Children.Add(title);

            var labPrefix = new TextBlock { Text = "编码前缀", Margin = new Thickness(0, 0, 0, 4), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(labPrefix, 1); Grid.SetColumn(labPrefix, 0);

            _prefixBox = new TextBox
            {
                Text = defaultPrefix,
                Height = 30,
                Padding = new Thickness(6),
                Background = new SolidColorBrush(Color.FromRgb(44, 52, 64)),
                Foreground = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush(Color.FromRgb(58, 68, 80)),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(_prefixBox, 2); Grid.SetColumn(_prefixBox, 0);

            grid.Children.Add(labPrefix);
            grid.Children.Add(_prefixBox);

            var labNum = new TextBlock { Text = "编号", Margin = new Thickness(8, 0, 0, 4), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(labNum, 1); Grid.SetColumn(labNum, 1);

            _numBox = new TextBox
            {
                Text = defaultNumber,
                Height = 30,
                Padding = new Thickness(6),
                Background = new SolidColorBrush(Color.FromRgb(44, 52, 64)),
                Foreground = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush(Color.FromRgb(58, 68, 80)),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(_numBox, 2); Grid.SetColumn(_numBox, 1);

            grid.Children.Add(labNum);
            grid.Children.Add(_numBox);

            var labLetter = new TextBlock
            {
                Text = "字母标签：" + defaultLetter + "（按序自动分配）",
                Margin = new Thickness(0, 12, 0, 4),
                FontSize = 12
            };
            Grid.SetRow(labLetter, 3); Grid.SetColumnSpan(labLetter, 2);
            grid.Children.Add(labLetter);
            // No control edits the letter, so the value fixed here is used by both the preview and
            // the result.
            ResultLetter = defaultLetter;

            // Until the first text change the preview shows the defaults exactly as passed in. The
            // blank-input fallbacks in UpdatePreview only apply after an edit, so a blank
            // defaultPrefix shows "-01" at first rather than "P-01".
            _preview = new TextBlock
            {
                Text = $"将写入：{defaultPrefix}-{defaultNumber}   （字母 {defaultLetter}）",
                Margin = new Thickness(0, 0, 0, 8),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(154, 208, 255))
            };
            Grid.SetRow(_preview, 4); Grid.SetColumnSpan(_preview, 2);
            grid.Children.Add(_preview);

            // IsDefault marks this as the window's Enter button. The PreviewKeyDown handler below
            // also confirms on Enter and Space itself.
            var okBtn = new Button { Content = "确认 (空格/回车)", Height = 34, Margin = new Thickness(0, 0, 4, 0), Background = new SolidColorBrush(Color.FromRgb(0x8B, 0x5C, 0xF6)), Foreground = new SolidColorBrush(Colors.White), BorderThickness = new Thickness(0), FontWeight = FontWeights.SemiBold, IsDefault = true };
            okBtn.Click += (s, e) => Confirm();
            var skipBtn = new Button { Content = "跳过", Height = 34, Margin = new Thickness(4, 0, 4, 0) };
            UiButton.Skin(skipBtn, UiBtnKind.Secondary);
            // True comes only from Confirm. A window closed without a result also returns false,
            // so Skipped tells a skip of this panel apart from a cancel of the whole run.
            skipBtn.Click += (s, e) => { Skipped = true; DialogResult = false; Close(); };
            var cancelBtn = new Button { Content = "取消", Height = 34, Margin = new Thickness(4, 0, 0, 0) };
            UiButton.Skin(cancelBtn, UiBtnKind.Secondary);
            // Cancel leaves Skipped false, so it reads as the run-ending outcome rather than a
            // skip.
            cancelBtn.Click += (s, e) => { DialogResult = null; Close(); };

            var btnGrid = new Grid();
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition());
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition());
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(okBtn, 0); Grid.SetColumn(skipBtn, 1); Grid.SetColumn(cancelBtn, 2);
            btnGrid.Children.Add(okBtn); btnGrid.Children.Add(skipBtn); btnGrid.Children.Add(cancelBtn);

            Grid.SetRow(btnGrid, 6); Grid.SetColumnSpan(btnGrid, 2);
            grid.Children.Add(btnGrid);

            Content = grid;

            _prefixBox.TextChanged += (s, e) => UpdatePreview();
            _numBox.TextChanged += (s, e) => UpdatePreview();
            // Focusing the number box and selecting all of it lets typing replace the default
            // number straight away.
            Loaded += (s, e) => { _numBox.Focus(); _numBox.SelectAll(); };
            PreviewKeyDown += (s, e) =>
            {
                // This handler runs in the tunnelling phase before either text box sees the key.
                // Marking Space as handled means a space can never be typed into the prefix or the
                // number.
                if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Space)
                {
                    e.Handled = true;
                    Confirm();
                }
                else if (e.Key == System.Windows.Input.Key.Escape)
                {
                    e.Handled = true;
                    // Esc means the same as the Cancel button: Skipped stays false, so the whole
                    // run stops rather than just this panel.
                    DialogResult = null;
                    Close();
                }
            };
        }

        private void UpdatePreview()
        {
            // Blank or whitespace-only input falls back to "P" for the prefix and "?" for the
            // number, and other text is trimmed. For example, " B2 " and "" show "B2-?".
            string pre = string.IsNullOrWhiteSpace(_prefixBox.Text) ? "P" : _prefixBox.Text.Trim();
            string num = string.IsNullOrWhiteSpace(_numBox.Text) ? "?" : _numBox.Text.Trim();
            _preview.Text = $"将写入：{pre}-{num}   （字母 {ResultLetter}）";
        }

        private void Confirm()
        {
            // Uses the same prefix fallback as the preview, but a blank number is stored as "01",
            // not the "?" the preview showed. For example, "  " and "" give "P" and "01", while "
            // C " and " 7 " give "C" and "7".
            ResultPrefix = string.IsNullOrWhiteSpace(_prefixBox.Text) ? "P" : _prefixBox.Text.Trim();
            ResultNumber = string.IsNullOrWhiteSpace(_numBox.Text) ? "01" : _numBox.Text.Trim();
            // This is the only place that sets DialogResult to true, so ShowDialog returns true
            // only after Confirm.
            DialogResult = true;
            Close();
        }
    }
}
