using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Peltaren.Services;

namespace Peltaren
{
    /// <summary>
    /// 公司信息 / logo —— 只对「当前这张图纸」生效。
    ///
    /// 公司名 / 客户名 / 设计师 / 绘图员 四个文本框 + 一行 logo。
    /// </summary>
    public class CompanyInfoDialog : Window
    {
        /// <summary>
        /// Holds whatever `Clone()` returns for the header passed in, or for a new `BomHeaderData`
        /// when null is passed. Every edit lands on this object, and `Result` exposes it. The logo
        /// buttons write to it at once, while the four text boxes reach it only through `Collect`.
        /// So after Cancel, `Result` still carries any logo pick or clear but none of the typed
        /// text.
        /// </summary>
        private readonly BomHeaderData _hdr;
        private readonly TextBox _company, _customer, _designer, _drafter;
        private readonly Image _logoPreview;
        private readonly TextBlock _logoInfo;
        /// <summary>
        /// Stored only so the constructor can add one extra hint line; nothing else in the dialog
        /// reads it.
        /// </summary>
        public readonly bool Prefilled;     // 这次是「照记忆文件把旧值带进来的」（给窗加一行提示，免得以为字是丢的）
        // 用户点了某行的「映射」：窗先把内容存进图纸，再关掉，由调用方去建带字段标记的文字。
        public string WantsField = "";

        public BomHeaderData Result => _hdr;

        /// <summary>
        /// Builds the whole window in code, top to bottom: intro text, the optional prefilled hint,
        /// four text rows, the logo block, then OK and Cancel. The text rows read `_hdr`, so the
        /// clone must be made first.
        /// </summary>
        public CompanyInfoDialog(BomHeaderData current, bool prefilled = false)
        {
            _hdr = (current ?? new BomHeaderData()).Clone();
            Prefilled = prefilled;
            Title = "公司信息（只对当前图纸生效）";
            Width = 620; Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Bg);
            ResizeMode = ResizeMode.NoResize;

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = "这些信息写在「本张图纸文件」里（换电脑 / 把图发给别人都不会丢）；导出 BOM 与图框用的是同一份。\n" +
                       "每行末尾的〔映射〕按钮：点它 → 先存好本窗内容 → 在图上点位置放一个占位文字，把它摆进你自己图框标题栏的格子里，出图时会自动填上这里的真实内容（放完会自动回到本窗）。",
                Foreground = new SolidColorBrush(Dim), FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14),
            });
            // `prefilled` is read here as the parameter; the `Prefilled` field set above carries
            // the same value.
            if (prefilled)
                panel.Children.Add(new TextBlock
                {
                    Text = "★ 下面这些是照你上回填好的内容**先填上**的（本图原来一个字都没填）。直接改就行；点「确定」后，这一份会变成下次的默认值。",
                    Foreground = new SolidColorBrush(Accent), FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 12),
                });

            // Each row's last argument is the field key a mapping button copies into `WantsField`;
            // the returned box is what `Collect` later reads.
            _company = AddRow(panel, "公司名", _hdr.CompanyName, "例：广州市某某家具有限公司", "company");
            _customer = AddRow(panel, "客户名", _hdr.CustomerName, "例：张先生 / 某某装饰公司", "customer");
            _designer = AddRow(panel, "设计师", _hdr.Designer, "例：李工", "designer");
            _drafter = AddRow(panel, "绘图员", _hdr.Drafter, "例：小王", "drafter");

            // ── 公司 logo（只对本张图纸生效）──
            var logoTitle = new TextBlock
            {
                Text = "公司 logo", Foreground = new SolidColorBrush(Fg),
                VerticalAlignment = VerticalAlignment.Top, Width = 66, Margin = new Thickness(0, 4, 0, 0),
            };
            // The logo title uses the same width of 66 as the text-row labels, so the logo block
            // lines up with the text boxes.
            var logoRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            logoRow.Children.Add(logoTitle);
            var logoBox = new StackPanel { Orientation = Orientation.Vertical };

            var logoBtns = new StackPanel { Orientation = Orientation.Horizontal };
            var pickBtn = MakeBtn("选择图片…", Accent, Colors.Black, 0, false);
            pickBtn.Click += (s, e) => PickLogo();
            var clearBtn = MakeBtn("清除 logo", Line, Fg, 0, false);
            // Clearing stores an empty string, which `RefreshLogoPreview` treats as no logo, so
            // the preview empties and shows the no-logo hint.
            clearBtn.Click += (s, e) => { _hdr.LogoBase64 = ""; RefreshLogoPreview(); };
            logoBtns.Children.Add(pickBtn); logoBtns.Children.Add(clearBtn);
            logoBox.Children.Add(logoBtns);

            var previewBorder = new Border
            {
                BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1),
                Height = 96, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(4),
                Background = new SolidColorBrush(Color.FromRgb(0x16, 0x1b, 0x22)),
            };
            // `Uniform` scales the image to fit inside the fixed 96-high border without changing
            // its aspect ratio.
            _logoPreview = new Image { Stretch = Stretch.Uniform };
            previewBorder.Child = _logoPreview;
            logoBox.Children.Add(previewBorder);

            _logoInfo = new TextBlock
            {
                Foreground = new SolidColorBrush(Dim), FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            };
            logoBox.Children.Add(_logoInfo);

            logoRow.Children.Add(logoBox);
            panel.Children.Add(logoRow);

            panel.Children.Add(new TextBlock
            {
                Text = "★ 图片存进来之前会自动压到「最宽 300 像素」的 PNG（太大图纸会变胖）。只支持 PNG / JPG / BMP / GIF / TIFF。",
                Foreground = new SolidColorBrush(Dim), FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0),
            });

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            var ok = MakeBtn("确定", Blue, Colors.White, 96, true);
            // `Collect` has to run before `DialogResult` is set, because setting it closes the
            // window and the caller reads `Result` right after.
            ok.Click += (s, e) => { Collect(); DialogResult = true; };
            var cancel = MakeBtn("取消", UiButton.SecondaryBg, UiButton.SecondaryFg, 80, true);
            // Cancel skips `Collect`, so text typed into the boxes never reaches `_hdr`.
            cancel.Click += (s, e) => DialogResult = false;
            btnRow.Children.Add(ok); btnRow.Children.Add(cancel);
            panel.Children.Add(btnRow);

            Content = panel;
            // Runs last because it needs `_logoPreview` and `_logoInfo`, which were created above.
            // With no argument, it reports either the stored size or a decode failure.
            RefreshLogoPreview();
        }

        /// <summary>点「选择图片…」：选一张图，存成「最宽 300px 的 PNG」的 base64。</summary>
        private void PickLogo()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选一张公司 logo 图片",
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*",
                CheckFileExists = true,
            };
            // `ShowDialog` returns a nullable bool; anything other than true means the picker was
            // dismissed, and `_hdr` stays untouched.
            if (dlg.ShowDialog(this) != true) return;

            // The 300 passed here matches the maximum width promised in the UI text. The result
            // carries `Ok`/`Error`, the `Base64` data, an optional `Warn`, and the source and
            // output sizes.
            var r = BomHeader.LoadLogoFile(dlg.FileName, 300);
            // On failure, the stored logo and its preview stay exactly as they were.
            if (!r.Ok)
            {
                MessageBox.Show(this, "这张图片读不了：\n" + r.Error + "\n\n换一张再试（常用 PNG / JPG）。",
                    "logo 载入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _hdr.LogoBase64 = r.Base64;
            // Passes the load result so the info line can report the source size, the output size
            // and whether the image was shrunk.
            RefreshLogoPreview(r);

            // The size warning appears only after the new logo is already stored and previewed; it
            // does not undo the pick.
            if (!string.IsNullOrEmpty(r.Warn))
                MessageBox.Show(this, r.Warn, "logo 偏大", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>刷新 logo 预览（图 + 一行说明：原图多大、压成了多大、存了多少 KB）。</summary>
        private void RefreshLogoPreview(BomHeader.LogoResult justLoaded = null)
        {
            // A whitespace-only string counts as no logo, just like an empty one.
            if (string.IsNullOrWhiteSpace(_hdr.LogoBase64))
            {
                _logoPreview.Source = null;
                _logoInfo.Text = "还没有 logo（留空也行，BOM 表头就不画 logo）。";
                return;
            }
            var bmp = BomHeader.DecodeLogo(_hdr.LogoBase64);
            _logoPreview.Source = bmp;
            // `0.#` with the invariant culture gives at most one decimal and always a dot. For
            // example, 12.34 becomes "12.3 KB" and 12.0 becomes "12 KB".
            string kb = string.Format(CultureInfo.InvariantCulture, "{0:0.#} KB", BomHeader.LogoKb(_hdr.LogoBase64));
            // Right after a pick, the text describes the load result. Otherwise it depends on
            // whether the stored data decoded; this branch does not check `bmp` for null.
            if (justLoaded != null)
            {
                string shrink = justLoaded.Shrunk
                    ? string.Format(CultureInfo.InvariantCulture, "已从 {0}×{1} 压到 {2}×{3}（最宽 300px）",
                        justLoaded.SrcW, justLoaded.SrcH, justLoaded.OutW, justLoaded.OutH)
                    : string.Format(CultureInfo.InvariantCulture, "原图 {0}×{1}，本来就没超过 300px 宽，保持原样",
                        justLoaded.SrcW, justLoaded.SrcH);
                _logoInfo.Text = shrink + "，存进图纸 " + kb + "。";
            }
            else
            {
                // A null bitmap from `DecodeLogo` is the only sign here that the stored base64 is
                // unreadable.
                _logoInfo.Text = bmp == null
                    ? "⚠ 存着的 logo 数据解不开（可能被别的软件改坏了）—— 请重新选一张。"
                    : "当前 logo 占图纸 " + kb + "。";
            }
        }

        /// <summary>
        /// 一行「标签 + 输入框」，再加一个不挡视线的「映射」小按钮：
        /// 窗先关掉（顺手把本窗内容存进图纸），再在图上点位置放一个「〔公司名〕」一类的占位文字。
        /// </summary>
        private TextBox AddRow(Panel parent, string label, string val, string hint, string fieldKey)
        {
            // The label width of 66 matches the logo title, keeping every input in one column.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(new TextBlock { Text = label, Foreground = new SolidColorBrush(Fg), VerticalAlignment = VerticalAlignment.Center, Width = 66 });
            var tb = new TextBox
            {
                Text = val ?? "", Width = 380,
                Background = Brushes.White, Foreground = Brushes.Black, Padding = new Thickness(4, 2, 4, 2),
                ToolTip = hint,
            };
            row.Children.Add(tb);

            // An empty key gives a plain row with no mapping button; every call in this dialog
            // passes a key.
            if (!string.IsNullOrEmpty(fieldKey))
            {
                // The key is copied into a local that the click handler captures, so each button
                // closes over its own field key.
                var key = fieldKey;
                var map = new Button
                {
                    Content = "映射", Height = 26, Margin = new Thickness(6, 0, 0, 0),
                    Padding = new Thickness(10, 0, 10, 0),
                    Background = new SolidColorBrush(Color.FromRgb(0x25, 0x2e, 0x38)),
                    Foreground = new SolidColorBrush(Accent),
                    BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1),
                    ToolTip = "点一下 = 先存好本窗内容 → 在图上点位置放一个「〔" + FrameFields.LabelOf(key) + "〕」占位文字。\n把它挪进你自己图框标题栏的格子里，连图框一起存成 dwg 就是模板；出图时自动填真实内容。\n放完会自动回到这个窗，可以接着放别的字段。",
                };
                // The order matters. `Collect` saves the text first, `WantsField` is set next, and
                // setting `DialogResult` closes the window last. WPF throws if `DialogResult` is
                // set on a window not opened with `ShowDialog`.
                map.Click += (s, e) =>
                {
                    Collect();                 // 先把窗内容存进图纸（下一次打开还在，绝不丢）
                    WantsField = key;
                    DialogResult = true;       // 这次「确定」带「只放占位 + 存内容」的意思
                };
                row.Children.Add(map);
            }

            parent.Children.Add(row);
            return tb;
        }

        /// <summary>
        /// Copies the four boxes into `_hdr`, turning null into "" and trimming. For example, "
        /// abc " is stored as "abc", and whitespace alone becomes "".
        /// </summary>
        private void Collect()
        {
            _hdr.CompanyName = (_company.Text ?? "").Trim();
            _hdr.CustomerName = (_customer.Text ?? "").Trim();
            _hdr.Designer = (_designer.Text ?? "").Trim();
            _hdr.Drafter = (_drafter.Text ?? "").Trim();
        }

        /// <summary>
        /// Shared with `ProductInfoDialog`. A width of 0 or less leaves the width automatic and
        /// adds 12 units of horizontal padding instead. The right margin of 8 spaces buttons placed
        /// side by side.
        /// </summary>
        internal static Button MakeBtn(string text, Color bg, Color fg, double width = 0, bool bold = false)
        {
            var b = new Button
            {
                Content = text, Height = 30, Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(bg), Foreground = new SolidColorBrush(fg),
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            };
            if (width > 0) b.Width = width; else b.Padding = new Thickness(12, 0, 12, 0);
            return b;
        }

        /// <summary>
        /// One palette for this dialog. `ProductInfoDialog` repeats the same RGB values inline, so
        /// a colour change must be made in both places.
        /// </summary>
        private static readonly Color Bg = Color.FromRgb(0x21, 0x28, 0x30);
        private static readonly Color Line = Color.FromRgb(0x3a, 0x44, 0x50);
        private static readonly Color Fg = Color.FromRgb(0xe6, 0xed, 0xf3);
        private static readonly Color Dim = Color.FromRgb(0x9a, 0xa5, 0xb0);
        private static readonly Color Accent = Color.FromRgb(0x2d, 0xd4, 0xbf);
        private static readonly Color Blue = Color.FromRgb(0x3b, 0x82, 0xf6);
    }

    /// <summary>
    /// 产品信息（产品名 / 编号 / 系列）—— 也是只对当前图纸生效。
    /// </summary>
    public class ProductInfoDialog : Window
    {
        /// <summary>
        /// Same `Clone()`-based copy as the company dialog. Having no logo buttons, this dialog
        /// changes `_hdr` only through `Collect`, so Cancel leaves it as cloned.
        /// </summary>
        private readonly BomHeaderData _hdr;
        private readonly TextBox _pName, _pCode, _pSeries;
        // 用户点了某行的「映射」：窗先把内容存进图纸，再关掉，由调用方去建带字段标记的文字。
        public string WantsField = "";

        public BomHeaderData Result => _hdr;

        public ProductInfoDialog(BomHeaderData current)
        {
            // A null argument starts from a new `BomHeaderData`; the rows below read its product
            // fields.
            _hdr = (current ?? new BomHeaderData()).Clone();
            Title = "产品信息（只对当前图纸生效）";
            Width = 620; Height = 340;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(0x21, 0x28, 0x30));
            ResizeMode = ResizeMode.NoResize;

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = "写在当前图纸里；导出 BOM 与图框用的是同一份。\n每行末尾的〔映射〕按钮：点它就能在图上放一个占位文字，把它摆进你自己图框标题栏的格子里，出图时会自动填上这里的真实内容。",
                Foreground = new SolidColorBrush(Color.FromRgb(0x9a, 0xa5, 0xb0)), FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14),
            });

            // The field keys passed here are what `WantsField` reports when a mapping button is
            // used.
            _pName = AddRow(panel, "产品名", _hdr.ProductName, "例：衣柜 / 电视柜", "product");
            _pCode = AddRow(panel, "产品编号", _hdr.ProductCode, "例：A-2026-001", "productcode");
            _pSeries = AddRow(panel, "产品系列", _hdr.ProductSeries, "例：北欧简约系列", "productseries");

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            var ok = CompanyInfoDialog.MakeBtn("确定", Color.FromRgb(0x3b, 0x82, 0xf6), Colors.White, 96, true);
            ok.Click += (s, e) => { Collect(); DialogResult = true; };
            // Unlike the company dialog, Cancel here is created with bold set to false.
            var cancel = CompanyInfoDialog.MakeBtn("取消", UiButton.SecondaryBg, UiButton.SecondaryFg, 80, false);
            cancel.Click += (s, e) => DialogResult = false;
            btnRow.Children.Add(ok); btnRow.Children.Add(cancel);
            panel.Children.Add(btnRow);

            Content = panel;
        }

        /// <summary>一行「标签 + 输入框」，再加一个不挡视线的「映射」小按钮（见公司信息窗的同名方法）。</summary>
        private TextBox AddRow(Panel parent, string label, string val, string hint, string fieldKey)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(new TextBlock { Text = label, Foreground = new SolidColorBrush(Color.FromRgb(0xe6, 0xed, 0xf3)), VerticalAlignment = VerticalAlignment.Center, Width = 66 });
            // A null value shows as an empty box.
            var tb = new TextBox { Text = val ?? "", Width = 380, Background = Brushes.White, Foreground = Brushes.Black, Padding = new Thickness(4, 2, 4, 2), ToolTip = hint };
            row.Children.Add(tb);

            if (!string.IsNullOrEmpty(fieldKey))
            {
                var key = fieldKey;
                var map = new Button
                {
                    Content = "映射", Height = 26, Margin = new Thickness(6, 0, 0, 0),
                    Padding = new Thickness(10, 0, 10, 0),
                    Background = new SolidColorBrush(Color.FromRgb(0x25, 0x2e, 0x38)),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x2d, 0xd4, 0xbf)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0x3a, 0x44, 0x50)), BorderThickness = new Thickness(1),
                    ToolTip = "点一下 = 先存好本窗内容 → 在图上点位置放一个「〔" + FrameFields.LabelOf(key) + "〕」占位文字。\n把它挪进你自己图框标题栏的格子里，连图框一起存成 dwg 就是模板；出图时自动填真实内容。\n放完会自动回到这个窗，可以接着放别的字段。",
                };
                // Same save, set key, then close order as in the company dialog; setting
                // `DialogResult` ends `ShowDialog`.
                map.Click += (s, e) =>
                {
                    Collect();                 // 先把窗内容存进图纸（下一次打开还在，绝不丢）
                    WantsField = key;
                    DialogResult = true;       // 这次「确定」带「只放占位 + 存内容」
                };
                row.Children.Add(map);
            }

            parent.Children.Add(row);
            return tb;
        }

        /// <summary>
        /// Same rule as the company dialog: null becomes "" and surrounding whitespace is trimmed
        /// before the three product fields are stored.
        /// </summary>
        private void Collect()
        {
            _hdr.ProductName = (_pName.Text ?? "").Trim();
            _hdr.ProductCode = (_pCode.Text ?? "").Trim();
            _hdr.ProductSeries = (_pSeries.Text ?? "").Trim();
        }
    }
}
