/*
 * Asks for a display name for this machine in a single prefilled text box. Pressing Enter in the
 * box or clicking OK runs Confirm, which trims the text into Remark and closes with a true result.
 * Cancel closes with false and leaves Remark at its initial empty string. Once loaded, the window
 * focuses the box and selects its text, so typing replaces the suggested name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Peltaren.Palette
{
    /// <summary>激活 / 改设备名时问一句「这台设备叫什么」—— 单行输入（预填默认名）+ 确定/取消。
    /// 用法：var d = new DeviceRemarkDialog(默认名, 机器名); d.ShowDialog(); 用 d.Remark（取消时为空）。</summary>
    internal class DeviceRemarkDialog : Window
    {
        /// <summary>
        /// These brushes are static and are shared by every instance of the dialog.
        /// </summary>
        private static readonly Brush CtrlBg   = new SolidColorBrush(Color.FromRgb(0x16, 0x1b, 0x22));
        private static readonly Brush BorderClr = new SolidColorBrush(Color.FromRgb(0x3a, 0x42, 0x50));
        private static readonly Brush TextMain = new SolidColorBrush(Color.FromRgb(0xE6, 0xED, 0xF3));
        private static readonly Brush TextDim  = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
        private static readonly Brush Accent   = new SolidColorBrush(Color.FromRgb(0x2D, 0xD4, 0xBF));

        private readonly TextBox _box;

        /// <summary>点「确定」或回车后是去掉首尾空白的名字；取消或关窗为空串。</summary>
        public string Remark { get; private set; } = "";

        public DeviceRemarkDialog(string label, string deviceName)
        {
            Title = "设备名称";
            Width = 380; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize; Background = new SolidColorBrush(Color.FromRgb(0x21, 0x28, 0x30));
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI, Arial");

            var root = new StackPanel { Margin = new Thickness(14) };
            root.Children.Add(new TextBlock { Text = "给这台设备起个好认的名字（在设备列表里显示，比如「办公室电脑」）。", FontSize = 12, Foreground = TextDim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
            // The computer-name line is added only when a non-empty device name is passed.
            if (!string.IsNullOrEmpty(deviceName))
                root.Children.Add(new TextBlock { Text = "计算机名：" + deviceName, FontSize = 11, Foreground = TextDim, Margin = new Thickness(0, 0, 0, 8) });

            // A null label prefills an empty box instead of failing.
            _box = new TextBox { Text = label ?? "", FontSize = 13, Background = CtrlBg, Foreground = TextMain, CaretBrush = TextMain, BorderBrush = BorderClr, Padding = new Thickness(6, 4, 6, 4) };
            // KeyDown on the box makes Enter confirm even though no button is marked IsDefault.
            _box.KeyDown += (s, e) => { if (e.Key == Key.Enter) Confirm(); };
            root.Children.Add(_box);

            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            var cancel = new Button { Content = "取消", Padding = new Thickness(16, 5, 16, 5), Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand, Background = new SolidColorBrush(Color.FromRgb(0x3a, 0x42, 0x50)), Foreground = TextMain, BorderThickness = new Thickness(0), FontSize = 12 };
            // Setting DialogResult closes the window; Remark is left untouched here, so it stays
            // empty.
            cancel.Click += (s, e) => { DialogResult = false; };
            var ok = new Button { Content = "确 定", Padding = new Thickness(16, 5, 16, 5), Cursor = Cursors.Hand, Background = Accent, Foreground = new SolidColorBrush(Color.FromRgb(0x03, 0x20, 0x1c)), BorderThickness = new Thickness(0), FontSize = 12, FontWeight = FontWeights.SemiBold };
            ok.Click += (s, e) => Confirm();
            row.Children.Add(cancel);
            row.Children.Add(ok);
            root.Children.Add(row);

            Content = root;
            // Focus and SelectAll are deferred to Loaded because the box cannot take keyboard
            // focus before the window is shown.
            Loaded += (s, e) => { _box.Focus(); _box.SelectAll(); };
        }

        private void Confirm()
        {
            // The null guard and Trim mean a name entered as "  office " is stored as "office".
            // Setting DialogResult then closes the window, which works only when it was opened
            // with ShowDialog.
            Remark = (_box.Text ?? "").Trim();
            DialogResult = true;
        }
    }
}
