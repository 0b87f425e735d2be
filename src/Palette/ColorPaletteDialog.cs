/*
 * Shows a modal grid of AutoCAD Color Index swatches and reports the chosen index through
 * SelectedAci. Every swatch and both text buttons route through Pick, which stores the value and
 * updates the preview box and label together. A double-click on a swatch picks it and closes with
 * a true result. The OK button also closes with true, and the IsCancel button closes with false.
 * The constructor seeds SelectedAci from its argument and ends with Pick(aci), so the preview
 * starts on the incoming value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Peltaren.Palette
{
    /// <summary>
    /// ACI 选色板：标准色 1–9、灰阶 250–255、色环 10–249，另有随层 / 随块。
    /// 点色块选中，双击或「确定」返回；SelectedAci：1–255，随层 = -1，随块 = -2。
    /// </summary>
    internal class ColorPaletteDialog : Window
    {
        /// <summary>
        /// Pick overwrites this on every click, and cancelling does not restore the constructor
        /// value, so callers should read it only after a true dialog result.
        /// </summary>
        public short SelectedAci { get; private set; }
        private readonly Border _preview;
        private readonly TextBlock _label;

        public ColorPaletteDialog(short aci)
        {
            SelectedAci = aci;
            Title = "选择颜色";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(0x21, 0x28, 0x30));
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI, Arial");
            var root = new StackPanel { Margin = new Thickness(12) };

            // 色环：24 列 × 10 行（10–249）
            var wheel = new UniformGrid { Columns = 24, Rows = 10 };
            // The grid fills row by row, and the index is 10 + c*10 + r, so each column holds ten
            // consecutive indices. For example, r=0,c=0 gives 10; r=0,c=1 gives 20; r=9,c=23 gives
            // 249.
            for (int r = 0; r < 10; r++)
                for (int c = 0; c < 24; c++) wheel.Children.Add(Swatch((short)(10 + c * 10 + r), 14));
            root.Children.Add(wheel);

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            for (short i = 1; i <= 9; i++) row.Children.Add(Swatch(i, 20));
            // A fixed-width empty Border separates indices 1–9 from the grayscale run 250–255.
            row.Children.Add(new Border { Width = 12 });
            for (short i = 250; i <= 255; i++) row.Children.Add(Swatch(i, 20));
            root.Children.Add(row);

            var bottom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            bottom.Children.Add(TextButton("随层", -1));
            bottom.Children.Add(TextButton("随块", -2));
            _preview = new Border { Width = 28, Height = 20, Margin = new Thickness(14, 0, 6, 0), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
            _label = new TextBlock { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Width = 90 };
            bottom.Children.Add(_preview);
            bottom.Children.Add(_label);
            var ok = new Button { Content = "确定", Width = 64, Margin = new Thickness(6, 0, 6, 0), IsDefault = true };
            ok.Click += (s, e) => DialogResult = true;
            var cancel = new Button { Content = "取消", Width = 64, IsCancel = true };
            bottom.Children.Add(ok);
            bottom.Children.Add(cancel);
            root.Children.Add(bottom);
            Content = root;
            // This must come after _preview and _label are created, because Pick writes to both.
            Pick(aci);
        }

        private static Brush BrushOf(short aci)
        {
            // ColorHelper.AciToRgb supplies the R, G and B components, which are rebuilt into a
            // WPF Color for the swatch fill.
            var c = ColorHelper.AciToRgb(aci);
            return new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B));
        }

        private Border Swatch(short aci, double size)
        {
            var b = new Border { Width = size, Height = size, Margin = new Thickness(1), Background = BrushOf(aci), ToolTip = "颜色 " + aci, Cursor = System.Windows.Input.Cursors.Hand };
            // A plain click selects on button release without closing the window.
            b.MouseLeftButtonUp += (s, e) => Pick(aci);
            // On a double-click, the second press arrives with ClickCount 2, which picks the
            // colour and closes with a true result.
            b.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 2) { Pick(aci); DialogResult = true; } };
            return b;
        }

        private Button TextButton(string text, short aci)
        {
            var b = new Button { Content = text, Width = 56, Margin = new Thickness(0, 0, 6, 0) };
            b.Click += (s, e) => Pick(aci);
            return b;
        }

        private void Pick(short aci)
        {
            SelectedAci = aci;
            // Values of zero or below, such as -1 and -2, have no fixed colour, so the preview is
            // shown transparent.
            _preview.Background = aci > 0 ? BrushOf(aci) : Brushes.Transparent;
            // Any value other than -1 and -2 is labelled with its number, e.g. 7 becomes "颜色 7".
            _label.Text = aci == -1 ? "随层" : aci == -2 ? "随块" : "颜色 " + aci;
        }
    }
}
