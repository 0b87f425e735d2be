/*
 * Shows a WPF dialog, built entirely in code in the constructor, that collects a base file name,
 * one or more export formats and an output folder before a model export. The caller's format list
 * is kept as-is, and the checkboxes write their state straight into those same item objects, so
 * the caller sees the choices without copying anything back. Every edit to the name, the folder or
 * a checkbox calls RefreshHint, which rechecks the inputs and turns the OK button on or off.
 * TryConfirm runs the same checks, creates the folder if needed, then sets OutDir, BaseName and
 * Confirmed and closes. The base point mode and point are only displayed here, never changed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren
{
    /// <summary>
    /// 导出格式选项：一个格式对应对话框里的一个勾选框。
    /// </summary>
    public class ExportFormatItem
    {
        /// <summary>
        /// Key appears only in the checkbox tooltip, while Label and ExtHint together form the
        /// visible checkbox text.
        /// </summary>
        public string Key;       // 格式键
        public string Label;     // 显示名
        public string ExtHint;   // 扩展名提示
        /// <summary>
        /// Holds the initial tick state, and the checkbox handlers overwrite it while the dialog is
        /// open, so after closing it reflects the user's final choice.
        /// </summary>
        public bool Checked;
    }

    /// <summary>
    /// 点「导出模型」后弹出的工作窗口：文件名 / 格式（多选） / 存储路径，并显示基点方式。
    /// </summary>
    public class ExportModelDialog : Window
    {
        /// <summary>
        /// Static brushes are shared by every instance of the dialog, so they must not be changed
        /// per window.
        /// </summary>
        private static readonly SolidColorBrush BgDeep = new SolidColorBrush(Color.FromRgb(0x21, 0x28, 0x30));
        private static readonly SolidColorBrush BgCard = new SolidColorBrush(Color.FromRgb(0x2A, 0x32, 0x3C));
        private static readonly SolidColorBrush FgMain = new SolidColorBrush(Color.FromRgb(0xE6, 0xED, 0xF3));
        private static readonly SolidColorBrush FgDim = new SolidColorBrush(Color.FromRgb(0x9A, 0xA4, 0xB0));
        private static readonly SolidColorBrush Brd = new SolidColorBrush(Color.FromRgb(0x3A, 0x42, 0x50));
        private static readonly SolidColorBrush Accent = new SolidColorBrush(Color.FromRgb(0x2D, 0xD4, 0xBF));
        private static readonly SolidColorBrush Warn = new SolidColorBrush(Color.FromRgb(0xF8, 0x51, 0x49));

        /// <summary>
        /// The name box, folder box, hint text and OK button are kept as fields because RefreshHint
        /// and TryConfirm read or restyle them after the constructor finishes.
        /// </summary>
        private readonly TextBox _nameBox;
        private readonly TextBox _dirBox;
        private readonly TextBlock _hint;
        private readonly Button _okBtn;

        /// <summary>
        /// Becomes true only in TryConfirm after every check passes and the folder exists; cancel
        /// and Esc set it to false.
        /// </summary>
        public bool Confirmed { get; private set; }

        /// <summary>
        /// This is the very list passed to the constructor, or a new empty one when null was
        /// passed.
        /// </summary>
        public List<ExportFormatItem> Formats { get; private set; }

        /// <summary>用户最终确认的存储路径（绝对目录）。</summary>
        public string OutDir { get; private set; }

        /// <summary>用户最终确认的文件名（不含扩展名）。</summary>
        public string BaseName { get; private set; }

        /// <summary>
        /// 基点方式：origin = 世界原点；pick = 手动拾取点；其余（默认 extmin）= 包围盒左下角。
        /// </summary>
        public string BasePointMode { get; private set; }

        /// <summary>
        /// 手动拾取的基点（仅 BasePointMode == "pick" 时有意义），由调用方传入。
        /// </summary>
        public Point3d BasePoint { get; private set; }

        /// <summary>
        /// 把一个三维点格式化成「(X, Y, Z)」，基点预览里用。
        /// </summary>
        public static string FmtPt(Point3d p)
        {
            // "0.###" prints at most three decimals and drops trailing zeros, so (12.5, 3,
            // 0.12345) prints as "(12.5, 3, 0.123)"; the decimal separator follows the current
            // culture.
            return "(" + p.X.ToString("0.###") + ", " + p.Y.ToString("0.###") + ", " + p.Z.ToString("0.###") + ")";
        }

        /// <summary>
        /// Passes Point3d.Origin as the base point, so in "pick" mode this overload previews "(0,
        /// 0, 0)".
        /// </summary>
        public ExportModelDialog(int solidCount, string defaultDir, List<ExportFormatItem> fmtDefaults,
                                 string defaultName, string defaultBaseMode)
            : this(solidCount, defaultDir, fmtDefaults, defaultName, defaultBaseMode, Point3d.Origin)
        {
        }

        /// <param name="basePoint">手动拾取的基点，基点方式为 pick 时用于预览。</param>
        public ExportModelDialog(int solidCount, string defaultDir, List<ExportFormatItem> fmtDefaults,
                                 string defaultName, string defaultBaseMode, Point3d basePoint)
        {
            Title = "导出模型";
            Width = 470;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Background = BgDeep;
            Foreground = FgMain;
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei, Segoe UI, sans-serif");

            // With a null list no checkboxes are built, the count of checked formats stays 0, and
            // the OK button can never be enabled.
            Formats = fmtDefaults ?? new List<ExportFormatItem>();
            // A null or empty mode falls back to "extmin"; any value other than "origin" or "pick"
            // is labelled as the bounding-box corner in both previews.
            BasePointMode = string.IsNullOrEmpty(defaultBaseMode) ? "extmin" : defaultBaseMode;
            BasePoint = basePoint;

            StackPanel root = new StackPanel { Margin = new Thickness(18, 16, 18, 16) };

            // ---------- 标题 ----------
            root.Children.Add(new TextBlock
            {
                Text = "导 出 模 型",
                FontSize = 14.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Accent,
                Margin = new Thickness(0, 0, 0, 2),
            });
            // A count of zero or less only changes this message and its colour; it does not block
            // confirmation.
            root.Children.Add(new TextBlock
            {
                Text = solidCount > 0
                    ? "已选 " + solidCount + " 个三维模型，将按下面的格式逐个导出。"
                    : "当前选择集为空（请先选模型再点确定）。",
                FontSize = 11,
                Foreground = solidCount > 0 ? FgDim : Warn,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4),
            });
            // The base point label is worked out here and again in RefreshHint; the two must stay
            // the same.
            root.Children.Add(new TextBlock
            {
                Text = "基点：" + (BasePointMode == "origin" ? "世界原点"
                                  : BasePointMode == "pick" ? "手动拾取 " + FmtPt(BasePoint)
                                  : "包围盒左下角"),
                FontSize = 11,
                Foreground = Accent,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14),
            });

            // ---------- ① 文件名 ----------
            root.Children.Add(SectionLabel("① 文件名（不含扩展名，扩展名按格式自动补）"));
            // The default text is set in the initializer, before the TextChanged handler is
            // attached, so the constructor does not run the handler; the Loaded handler shows the
            // first hint instead.
            _nameBox = new TextBox
            {
                Text = string.IsNullOrEmpty(defaultName) ? "" : defaultName,
                Height = 32,
                FontSize = 12,
                Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x20, 0x28)),
                Foreground = FgMain,
                BorderBrush = Brd,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 0, 8, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14),
                ToolTip = "导出文件叫什么名字。留空不能导出。非法字符 \\ / : * ? \" < > | 会自动换成下划线。",
            };
            // 输入时即时把非法字符换成下划线
            _nameBox.TextChanged += (s, e) =>
            {
                // Setting Text from inside TextChanged re-enters this handler once; the second
                // pass finds the text stable (it contains no illegal chars any more), so the loop
                // ends there. Spaces are kept while typing; SanitizeName trims on confirm.
                string clean = _nameBox.Text ?? "";
                // Uses the same nine characters as SanitizeName, so what the user sees while
                // typing matches the name used at confirm.
                foreach (char x in new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) clean = clean.Replace(x, '_');
                if (clean != _nameBox.Text)
                {
                    // Each replacement swaps one character for one character, so the length does
                    // not change and the caret stays in place; for example, typing "/" into "ab"
                    // at index 1 gives "a_b" with the caret at 2.
                    int caret = _nameBox.CaretIndex;
                    _nameBox.Text = clean;
                    // The caret is clamped so that a CaretIndex past the end, which would be out
                    // of range, is never set.
                    _nameBox.CaretIndex = Math.Min(caret, clean.Length);
                }
                // When a replacement happened, this runs twice: once in the re-entered pass and
                // once here.
                RefreshHint();
            };
            root.Children.Add(_nameBox);

            // ---------- ② 格式（多选） ----------
            root.Children.Add(SectionLabel("② 导出格式（可多选，勾几个就出几个文件）"));
            Border fmtBox = new Border
            {
                Background = BgCard,
                BorderBrush = Brd,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 14),
            };
            StackPanel fmtPanel = new StackPanel();
            // Builds one checkbox per item, in list order.
            foreach (ExportFormatItem fi in Formats)
            {
                CheckBox cb = new CheckBox
                {
                    Content = fi.Label + "    " + fi.ExtHint,
                    IsChecked = fi.Checked,
                    Foreground = FgMain,
                    FontSize = 12,
                    Margin = new Thickness(0, 3, 0, 3),
                    ToolTip = "导出为 " + fi.Key + " 格式",
                };
                // These per-iteration copies make each lambda capture its own checkbox and item,
                // whatever the foreach capture rules of the language version.
                CheckBox cap = cb;
                ExportFormatItem fcap = fi;
                // IsChecked was set before these handlers were attached, so the initial state
                // fires no event; later toggles update the shared item and then the hint.
                cap.Checked += (s, e) => { fcap.Checked = true; RefreshHint(); };
                cap.Unchecked += (s, e) => { fcap.Checked = false; RefreshHint(); };
                fmtPanel.Children.Add(cap);
            }
            fmtBox.Child = fmtPanel;
            root.Children.Add(fmtBox);

            // ---------- ③ 存储路径（必填） ----------
            root.Children.Add(SectionLabel("③ 存储路径"));
            // The star column lets the path box take all the leftover width, and the auto column
            // sizes to the browse button.
            Grid pathRow = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _dirBox = new TextBox
            {
                Text = string.IsNullOrEmpty(defaultDir) ? "" : defaultDir,
                Height = 32,
                FontSize = 11.5,
                Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x20, 0x28)),
                Foreground = FgMain,
                BorderBrush = Brd,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 0, 8, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "导出文件存到哪个文件夹（也可直接手改）",
            };
            // Both typing a path and picking one with BrowseDir go through this handler, because
            // BrowseDir sets Text.
            _dirBox.TextChanged += (s, e) => RefreshHint();
            Grid.SetColumn(_dirBox, 0);
            pathRow.Children.Add(_dirBox);

            Button browse = new Button
            {
                Content = "浏 览…",
                Height = 32,
                Width = 84,
                Margin = new Thickness(8, 0, 0, 0),
                Cursor = Cursors.Hand,
            };
            UiButton.Skin(browse, UiBtnKind.Tool);
            browse.Click += (s, e) => BrowseDir();
            Grid.SetColumn(browse, 1);
            pathRow.Children.Add(browse);
            root.Children.Add(pathRow);

            _hint = new TextBlock
            {
                FontSize = 10.5,
                Foreground = FgDim,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
            };
            root.Children.Add(_hint);

            // ---------- 操作按钮 ----------
            StackPanel btnRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // IsDefault makes Enter click this button, but only while RefreshHint has it enabled.
            Button ok = new Button
            {
                Content = "开 始 导 出",
                Height = 34,
                Width = 110,
                Margin = new Thickness(0, 0, 8, 0),
                Background = Accent,
                Foreground = new SolidColorBrush(Color.FromRgb(0x10, 0x18, 0x1C)),
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                IsDefault = true,
                Cursor = Cursors.Hand,
            };
            // RefreshHint null-checks this field because the name and folder handlers are attached
            // before it is assigned.
            _okBtn = ok;
            Button cancel = new Button
            {
                Content = "取 消",
                Height = 34,
                Width = 84,
                IsCancel = true,
                Cursor = Cursors.Hand,
            };
            UiButton.Skin(cancel, UiBtnKind.Secondary);

            ok.Click += (s, e) => TryConfirm();
            cancel.Click += (s, e) =>
            {
                Confirmed = false;
                // Setting DialogResult closes a window opened with ShowDialog and throws
                // otherwise; the empty catch ignores that exception.
                try { DialogResult = false; } catch { }
            };
            btnRow.Children.Add(ok);
            btnRow.Children.Add(cancel);
            root.Children.Add(btnRow);

            Content = root;

            // Esc 直接取消并关闭窗口
            PreviewKeyDown += (s, e) =>
            {
                // PreviewKeyDown tunnels, so Esc is caught here before any child control; marking
                // it handled stops the key from reaching child controls.
                if (e.Key == Key.Escape)
                {
                    Confirmed = false;
                    e.Handled = true;
                    try { DialogResult = false; } catch { }
                }
            };

            // 窗口显示后把校验预览刷出来
            Loaded += (s, e) => RefreshHint();
        }

        /// <summary>
        /// Gives every section heading the same font, colour and bottom margin.
        /// </summary>
        private static TextBlock SectionLabel(string t)
        {
            return new TextBlock
            {
                Text = t,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = FgDim,
                Margin = new Thickness(0, 0, 0, 6),
            };
        }

        /// <summary>
        /// 把文件名里不能当文件名用的字符换成下划线（\\ / : * ? " &lt; &gt; |），并去掉首尾空白。
        /// 只换非法字符，不动合法字符。留空返回空串，由调用方校验。
        /// </summary>
        public static string SanitizeName(string s)
        {
            // Null and empty both return "", which both callers treat as a missing name.
            if (string.IsNullOrEmpty(s)) return "";
            char[] illegal = new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                bool bad = false;
                // A linear scan over nine characters, where each illegal character becomes exactly
                // one underscore.
                foreach (char x in illegal) { if (c == x) { bad = true; break; } }
                sb.Append(bad ? '_' : c);
            }
            // The trim runs after replacement, so " a:b " becomes "a_b" and a name made only of
            // spaces becomes "", which counts as missing.
            return sb.ToString().Trim();
        }

        /// <summary>刷新底部校验提示：是否已选路径、会导出几个文件。</summary>
        private void RefreshHint()
        {
            // Counts checked formats from the shared items, not from the checkboxes, so the two
            // cannot disagree.
            int n = 0;
            foreach (ExportFormatItem f in Formats) { if (f.Checked) n++; }
            string name = SanitizeName(_nameBox.Text);
            string dir = (_dirBox.Text ?? "").Trim();

            string warn = null;
            // The checks run in order name, formats, folder, and only the first missing input is
            // reported.
            if (name.Length == 0) warn = "还没填文件名：文件名是必填的，填好才能导出。";
            else if (n == 0) warn = "还没勾格式：请至少勾选一种（勾几个就出几个文件）。";
            else if (dir.Length == 0) warn = "还没选路径：请点「浏 览…」选一个文件夹。";

            if (warn != null)
            {
                _hint.Text = warn;
                _hint.Foreground = Warn;
                // The OK button is both disabled and dimmed whenever a required input is missing.
                if (_okBtn != null) { _okBtn.IsEnabled = false; _okBtn.Opacity = 0.45; }
                return;
            }
            if (_okBtn != null) { _okBtn.IsEnabled = true; _okBtn.Opacity = 1.0; }
            string baseLbl = BasePointMode == "origin" ? "世界原点"
                          : BasePointMode == "pick" ? "手动拾取 " + FmtPt(BasePoint)
                          : "包围盒左下角";
            // The name shown is the sanitized, trimmed form that TryConfirm would store.
            _hint.Text = "将导出 " + n + " 个文件：" + name + ".igs / .dwg …\n"
                       + "存到：" + dir + "\n"
                       + "基点：" + baseLbl;
            _hint.Foreground = FgDim;
        }

        /// <summary>弹出系统文件夹选择对话框，选中后写回路径框。</summary>
        private void BrowseDir()
        {
            try
            {
                // The current text is used as the starting folder only if it already exists on
                // disk.
                string initial = (_dirBox.Text ?? "").Trim();
                // The using block disposes the WinForms folder picker when it closes.
                using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
                {
                    fbd.Description = "选择导出文件的存放文件夹";
                    fbd.ShowNewFolderButton = true;
                    if (!string.IsNullOrEmpty(initial) && System.IO.Directory.Exists(initial))
                        fbd.SelectedPath = initial;
                    // Picking a folder updates the text box, and that triggers RefreshHint through
                    // its TextChanged handler.
                    if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        _dirBox.Text = fbd.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                // 万一对话框本身拉不起来（极少见），至少别让用户卡死
                MessageBox.Show("打开文件夹选择器失败：" + ex.Message, "导出模型", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Repeats RefreshHint's checks in the same order, but with message boxes, so even a call
        /// that skips the disabled button cannot confirm with missing input.
        /// </summary>
        private void TryConfirm()
        {
            string name = SanitizeName(_nameBox.Text);
            if (name.Length == 0)
            {
                MessageBox.Show("请先填写文件名（文件名是必填的）。", "导出模型", MessageBoxButton.OK, MessageBoxImage.Information);
                // Focus moves to the name box, since that is the input to fix; the other failures
                // leave focus as it is.
                _nameBox.Focus();
                return;
            }
            int n = 0;
            foreach (ExportFormatItem f in Formats) { if (f.Checked) n++; }
            if (n == 0)
            {
                MessageBox.Show("请至少勾选一种导出格式。", "导出模型", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string dir = (_dirBox.Text ?? "").Trim();
            if (dir.Length == 0)
            {
                MessageBox.Show("请先选择存储路径。", "导出模型", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // 目录若不存在就当场建出来
            try
            {
                // CreateDirectory also creates any missing parent folders; a bad or inaccessible
                // path lands in the catch, and the dialog stays open.
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                MessageBox.Show("这个路径没法用：" + ex.Message + "\n请换一个文件夹。", "导出模型", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // OutDir and BaseName are set only here, so after a cancel they keep their default of
            // null.
            OutDir = dir;
            BaseName = name;
            // Confirmed is set before DialogResult, so it is already true even if setting
            // DialogResult throws and is ignored.
            Confirmed = true;
            // 显式设 DialogResult，让 ShowDialog 立刻返回
            try { DialogResult = true; } catch { }
        }
    }
}
