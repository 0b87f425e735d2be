/*
 * Builds a modal WPF window that packs a list of library entries into one .zip through MyLibPack,
 * optionally including their source drawing files. The constructor lays out the grid, fills the
 * save path from remembered preferences and calls RefreshPlan so the count and size preview match
 * the checkbox. StartExport validates the path, asks for confirmation on very large packs that
 * include files, saves preferences, then runs MyLibPack.Export on a background thread over a copy
 * of the entries. Progress and the final result return to the UI thread through Dispatcher.Invoke.
 * The shared _cancel flag lets the Close button, relabelled while busy, stop the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Peltaren.Services;

namespace Peltaren.Palette {

    // ===================================================================
    //  一键打包导出「我的图库」
    //
    //  导出的是「图块文件（dwg 原件）」+「名单」一起打成一个 .zip，
    //  换电脑时在那边用「导入」选这个包即可。
    // ===================================================================
    public class MyLibExportDialog : Window {

        /// <summary>
        /// Never null after the constructor. The export itself works on a snapshot copy taken when
        /// it starts, not on this list.
        /// </summary>
        private readonly List<MyLibraryEntry> _entries;
        private readonly string _scope;          // "all" 或 "group"
        private readonly string _scopeGroup;     // _scope=="group" 时的分组名

        private readonly CheckBox _withFiles;
        private readonly TextBox _pathBox;
        private readonly TextBlock _stat;
        private readonly TextBlock _missing;
        private readonly TextBlock _status;
        private readonly ScrollViewer _missingScroll;
        private readonly ProgressBar _bar;
        private readonly Button _go, _close, _open;

        /// <summary>
        /// Volatile because the worker thread reads it through the cancel callback and OnProgress
        /// while the UI thread sets it from the Close button.
        /// </summary>
        private volatile bool _cancel;
        /// <summary>
        /// Only touched on the UI thread. It blocks a second StartExport and makes the Close button
        /// request cancellation instead of closing.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set only after a successful export and read by OpenFolder, so the folder button has
        /// nothing to open before then.
        /// </summary>
        private string _donePath;

        /// <summary>导出成功时为 true（调用方据此决定要不要提示下一步）。</summary>
        public bool Exported { get; private set; }

        /// <param name="entries">要打包的条目（调用方已按当前搜索 / 分组筛选）</param>
        /// <param name="scope">"all" 或 "group"</param>
        /// <param name="scopeGroup">当 scope=="group" 时的分组名</param>
        public MyLibExportDialog(List<MyLibraryEntry> entries, string scope, string scopeGroup) {
            // A null list becomes empty so that Count and Plan still work. StartExport then
            // refuses to run with a warning.
            _entries = entries ?? new List<MyLibraryEntry>();
            _scope = scope;
            _scopeGroup = scopeGroup;
            MyLibrary.EnsureLoaded();

            Title = "导出我的图库";
            Width = 640; Height = 500;
            MinWidth = 580; MinHeight = 440;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = MyLibPackSkin.Bg;
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI, Arial");
            ShowInTaskbar = false;

            var root = new Grid { Margin = new Thickness(16) };
            // Rows 0 to 7 hold, in order, the title, subtitle, options, path row, missing-file
            // list, progress bar, status text and buttons.
            for (int i = 0; i < 8; i++) root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions[4] = new RowDefinition(); // 缺失文件清单吃剩余高度
            // The wording is chosen by whether _scopeGroup is non-null, not by _scope. A group
            // name therefore yields the group sentence even if scope says "all".
            string head = _scopeGroup != null ? "只导出分组「" + _scopeGroup + "」的 " + _entries.Count + " 条。"
                                              : "把「我的图库」全部 " + _entries.Count + " 条打成一个 .zip。";

            var h1 = MyLibPackSkin.Txt("导 出 我 的 图 库", 14, MyLibPackSkin.TextMain, wrap: false);
            h1.FontWeight = FontWeights.Bold;
            h1.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(h1, 0); root.Children.Add(h1);

            var sub = MyLibPackSkin.Txt(head + " 换电脑时，在那边用「导入」选这个包即可。", 11, MyLibPackSkin.TextDim, wrap: true);
            sub.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(sub, 1); root.Children.Add(sub);

            // 选项
            var optBox = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            _withFiles = new CheckBox {
                Content = "包含图块文件（dwg 原件）—— 换机后不用再搬文件，直接能用",
                Foreground = MyLibPackSkin.TextMain, FontSize = 12,
                IsChecked = ReadWithFilesPref()
            };
            _withFiles.Margin = new Thickness(0, 0, 0, 4);
            // Both events re-run RefreshPlan, so the count, the size and the missing list follow
            // the checkbox at once.
            _withFiles.Checked += (s, e) => RefreshPlan();
            _withFiles.Unchecked += (s, e) => RefreshPlan();
            optBox.Children.Add(_withFiles);
            var h2 = MyLibPackSkin.Txt("\u3000不勾 = 只导一份名单（包很小、微信能传），但新电脑上还得你自己把 dwg 搬过去，\n\u3000否则那些图块点开只会提示「找不到源文件」。",
                11, MyLibPackSkin.TextDim, wrap: true);
            h2.Margin = new Thickness(0, 0, 0, 6);
            optBox.Children.Add(h2);
            _stat = MyLibPackSkin.Txt("", 12, MyLibPackSkin.Accent, wrap: true);
            optBox.Children.Add(_stat);
            Grid.SetRow(optBox, 2); root.Children.Add(optBox);

            // 目标 zip
            var pathRow = MyLibPackSkin.Row("存到：", out _pathBox, "另 存 为…", Browse);
            Grid.SetRow(pathRow, 3); root.Children.Add(pathRow);

            // 缺失文件清单（可滚动）
            _missing = MyLibPackSkin.Txt("", 11, MyLibPackSkin.Warn, wrap: true);
            _missingScroll = new ScrollViewer {
                MaxHeight = 118, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _missing, Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 0, 0, 6)
            };
            Grid.SetRow(_missingScroll, 4); root.Children.Add(_missingScroll);

            _bar = MyLibPackSkin.Bar();
            _bar.Margin = new Thickness(0, 0, 0, 4);
            Grid.SetRow(_bar, 5); root.Children.Add(_bar);

            _status = MyLibPackSkin.Txt("先确认上面的数字，没问题就点「开 始 导 出」。", 11, MyLibPackSkin.TextDim, wrap: true);
            _status.Margin = new Thickness(0, 0, 0, 6);
            Grid.SetRow(_status, 6); root.Children.Add(_status);

            _open = MyLibPackSkin.MakeButton("打开所在文件夹", 128, MyLibPackSkin.Neutral, MyLibPackSkin.TextMain);
            _open.Margin = new Thickness(0, 0, 8, 0);
            _open.Visibility = Visibility.Collapsed;
            _open.Click += (s, e) => OpenFolder();

            _go = MyLibPackSkin.MakeButton("开 始 导 出", 116, MyLibPackSkin.Accent, MyLibPackSkin.AccentInk);
            _go.Margin = new Thickness(0, 0, 8, 0);
            _go.Click += (s, e) => StartExport();

            _close = MyLibPackSkin.MakeButton("关 闭", 90, MyLibPackSkin.Neutral, MyLibPackSkin.TextMain);
            _close.Click += (s, e) => {
                // While busy, this only raises the flag. The window stays open until Finish clears
                // _busy, after which the same button closes it.
                if (_busy) { _cancel = true; _status.Text = "正在收尾…（会把这个半截包删掉）"; }
                else Close();
            };

            var br = MyLibPackSkin.ButtonRow(_open, _go, _close);
            Grid.SetRow(br, 7); root.Children.Add(br);

            Content = root;

            // This must run after MyLibPackSkin.Row has created _pathBox through its out
            // parameter.
            _pathBox.Text = SuggestPath();
            RefreshPlan();
        }

        // ---------------- 默认路径 ----------------

        private static bool ReadWithFilesPref() {
            // Any failure reading preferences falls back to including the drawing files.
            try { return PreferencesService.Current.MyLibPackWithFiles; } catch { return true; }
        }

        private string SuggestPath() {
            string dir = "";
            try { dir = PreferencesService.Current.MyLibPackLastDir; } catch { }
            // Falls back to the desktop when the remembered directory is blank or no longer
            // exists. If that also fails, only the bare file name is returned.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) {
                try { dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } catch { dir = ""; }
            }
            string name = MyLibPack.SuggestFileName(_scopeGroup, DateTime.Now);
            try { return string.IsNullOrWhiteSpace(dir) ? name : Path.Combine(dir, name); }
            catch { return name; }
        }

        // ---------------- 「将打包 N 条，含 …」----------------

        private void RefreshPlan() {
            // Any exception from Plan is shown in _stat rather than escaping a constructor or a
            // checkbox handler.
            try {
                bool withFiles = _withFiles.IsChecked == true;
                MyLibPackPlan p = MyLibPack.Plan(_entries, withFiles);
                _stat.Text = "将打包 " + p.Entries + " 条" +
                             (withFiles
                                 ? "，含 " + p.Files + " 个图块文件，约 " + MyLibPackSkin.SizeText(p.Bytes)
                                 : "，不含图块文件（包很小）");
                // The missing list appears only when files are included. It shows the first 20
                // names and then a count of the rest; for example, 27 missing shows 20 lines plus
                // "7 more".
                if (withFiles && p.HasMissing) {
                    var sb = new StringBuilder();
                    sb.Append("! 有 " + p.Missing.Count + " 条的源文件在这台电脑上已经找不到了，它们不会被打进包（到新机器上仍然点不开）：\n");
                    foreach (string m in p.Missing.Take(20)) sb.Append("   · " + m + "\n");
                    if (p.Missing.Count > 20) sb.Append("   …还有 " + (p.Missing.Count - 20) + " 条\n");
                    _missing.Text = sb.ToString();
                    _missingScroll.Visibility = Visibility.Visible;
                }
                else _missingScroll.Visibility = Visibility.Collapsed;
            } catch (Exception ex) { _stat.Text = "算不出来：" + ex.Message; }
        }

        // ---------------- 选路径 ----------------

        private void Browse() {
            var dlg = new Microsoft.Win32.SaveFileDialog {
                Title = "把图库包存到哪儿",
                Filter = "图库包 (*.zip)|*.zip",
                DefaultExt = ".zip",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = Path.GetFileName(_pathBox.Text)
            };
            try {
                string d = Path.GetDirectoryName(_pathBox.Text);
                if (!string.IsNullOrWhiteSpace(d) && Directory.Exists(d)) dlg.InitialDirectory = d;
            } catch { }
            // ShowDialog returns a nullable bool, so only an explicit true replaces the path.
            if (dlg.ShowDialog(this) == true) _pathBox.Text = dlg.FileName;
        }

        // ---------------- 导出 ----------------

        private void StartExport() {
            if (_busy) return;
            string path = (_pathBox.Text ?? "").Trim();
            if (path.Length == 0) { Warn("先指定把包存到哪儿。"); return; }
            // For example, "pack" becomes "pack.zip", while "pack.ZIP" is kept unchanged because
            // the comparison ignores case.
            if (!path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) path += ".zip"; // 只补一次
            try {
                string d = Path.GetDirectoryName(path);
                // A bare file name has an empty directory and passes this check without being
                // tested.
                if (!string.IsNullOrWhiteSpace(d) && !Directory.Exists(d)) {
                    Warn("这个目录不存在：\n" + d); return;
                }
            } catch (Exception ex) { Warn("这个路径不能用：\n" + ex.Message); return; }

            bool withFiles = _withFiles.IsChecked == true;
            // The empty check runs only after the path is accepted, so path problems are reported
            // first.
            if (_entries.Count == 0) { Warn("「我的图库」现在是空的，没什么可导出的。"); return; }

            // 体积过大提示（不硬拦）
            if (withFiles) {
                // The plan is recomputed at click time, so the size reflects the files as they are
                // now rather than the earlier preview.
                MyLibPackPlan p = MyLibPack.Plan(_entries, true);
                // 512L * 1024 * 1024 is 536,870,912 bytes, computed as long. The dialog only asks;
                // pressing OK continues with the export.
                if (p.Bytes > 512L * 1024 * 1024) {
                    if (MessageBox.Show(this,
                            "这个包大约 " + MyLibPackSkin.SizeText(p.Bytes) + "。\n\n★ 这么大的包微信 / QQ 一般传不动，建议直接拷到 U 盘或同步盘里。\n\n继续导出吗？",
                            "导出我的图库", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
                        return;
                }
            }

            // 记住偏好 / 最近目录
            try {
                // Preferences are saved before the export runs, so they are remembered even if the
                // export later fails or is cancelled. Save errors are ignored.
                PreferencesService.Current.MyLibPackWithFiles = withFiles;
                string d = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(d)) PreferencesService.Current.MyLibPackLastDir = d;
                PreferencesService.Save();
            } catch { }

            // The UI switches to its busy state before the thread starts, so a second click finds
            // _busy already set.
            _busy = true; _cancel = false;
            _go.IsEnabled = false; _open.Visibility = Visibility.Collapsed;
            _close.Content = "中 止";
            _bar.Value = 0;
            _status.Text = "正在准备…";

            // The worker iterates this copy, so later changes to the caller's list cannot affect
            // the export in flight.
            var snapshot = new List<MyLibraryEntry>(_entries);
            // An empty or null scope is passed to Export as "all".
            string scope = string.IsNullOrEmpty(_scope) ? "all" : _scope;
            string grp = _scopeGroup;

            var th = new Thread(() => {
                MyLibPackResult r;
                try {
                    // The cancel callback reads the volatile flag on every call, and progress is
                    // forwarded to OnProgress on this worker thread.
                    r = MyLibPack.Export(path, snapshot, withFiles, scope, grp,
                        () => _cancel,
                        (done, total, label) => OnProgress(done, total, label));
                } catch (Exception ex) {
                    // An exception becomes a failed result, so Finish still runs and the buttons
                    // are unlocked.
                    r = new MyLibPackResult { Ok = false, Error = ex.Message };
                }
                var fin = r;
                // Any exception from Invoke is swallowed, so the worker thread never ends by
                // throwing.
                try { Dispatcher.Invoke(new Action(() => Finish(fin, path))); } catch { }
            });
            // As a background thread, the worker does not keep the process alive if the
            // application exits.
            th.IsBackground = true;
            th.Start();
        }

        private void OnProgress(int done, int total, string label) {
            // Once cancellation is requested, updates are dropped so they cannot overwrite the
            // message set by the Close button.
            if (_cancel) return;
            try {
                Dispatcher.Invoke(new Action(() => {
                    // The percentage is clamped to the range 0 to 100. For example, 3 of 12 gives
                    // 25, and a total of 0 gives 0 instead of dividing by zero.
                    _bar.Value = total <= 0 ? 0 : Math.Max(0, Math.Min(100, done * 100.0 / total));
                    if (!string.IsNullOrEmpty(label)) _status.Text = label;
                }));
            } catch { }
        }

        private void Finish(MyLibPackResult r, string path) {
            _busy = false;
            _go.IsEnabled = true;
            _close.Content = "关 闭";
            // The cancel and error paths return before Exported is set. The bar is left where it
            // stopped and the open-folder button stays hidden.
            if (r.Cancelled) { _status.Text = "已中止，半截的包已经删掉了（你的图库和 dwg 都没动）。"; return; }
            if (!r.Ok) { _status.Text = "没导出成功：" + r.Error; return; }

            Exported = true;
            _donePath = path;
            _bar.Value = 100;
            var sb = new StringBuilder();
            sb.Append("✔ 导出完成：" + path + "\n");
            sb.Append("   共 " + r.Entries + " 条");
            // A FileCount of 0 is reported as "no files included", whether files were left out by
            // choice or none were found.
            if (r.FileCount > 0) sb.Append("，图块文件 " + r.FileCount + " 个（" + MyLibPackSkin.SizeText(r.Bytes) + "）");
            else sb.Append("，未含图块文件");
            sb.Append("\n   带上了你调过的：基点 " + r.BaseSetCount + " 条、引线 " + r.LeadSetCount + " 条。");
            if (r.Missing.Count > 0) sb.Append("；另有 " + r.Missing.Count + " 条源文件没找到、没进包");
            sb.Append("\n★ 把这个 .zip 拷到新电脑（U 盘 / 同步盘都行），在那边用「导入」选它即可。");
            _status.Text = sb.ToString();
            _status.Foreground = MyLibPackSkin.TextMain;
            _open.Visibility = Visibility.Visible;
        }

        private void OpenFolder() {
            try {
                if (string.IsNullOrEmpty(_donePath)) return;
                // Explorer's /select switch opens the folder with the file highlighted. The path
                // is quoted so that spaces survive.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _donePath + "\"");
            } catch { }
        }

        private void Warn(string s) {
            // The message box is owned by this window, so it stays on top of the dialog and blocks
            // it until dismissed.
            MessageBox.Show(this, s, "导出我的图库", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
