/*
 * Restores a library package (.zip) into the local library through a modal WPF window. Picking a
 * zip calls MyLibPack.Peek, which reads only the package manifest into _man. The manifest decides
 * whether the import replaces the whole list or merges into it, and unlocks the start button.
 * StartImport re-reads the manifest, asks for confirmation in replace mode and saves the
 * destination folder to preferences. It then runs MyLibPack.Import on a background thread, which
 * polls the shared _cancel flag and reports progress back through the Dispatcher. Finish runs on
 * the UI thread, reports the counts and sets Imported, while _busy keeps the window from closing
 * during the run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Peltaren.Services;
using WinForms = System.Windows.Forms;

namespace Peltaren.Palette
{
    /// <summary>
    /// 「导入我的图库」窗口。
    /// 把之前「导出我的图库」生成的包解开还原：图块文件放进用户指定的目录 + 合并名单。
    /// 不碰用户原有的 dwg。
    /// </summary>
    public class MyLibImportDialog : Window
    {
        readonly TextBox _zipBox, _dirBox;
        readonly TextBlock _peek, _status;
        readonly ProgressBar _bar;
        readonly Button _go, _close;
        /// <summary>
        /// Written on the UI thread and read by the worker through the cancel callback passed to
        /// Import, hence volatile.
        /// </summary>
        volatile bool _cancel;
        /// <summary>
        /// Touched only on the UI thread; true from StartImport until Finish, blocking a second
        /// start and any close.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Manifest from the most recent peek; null means the chosen file could not be read as a
        /// package.
        /// </summary>
        MyLibPackManifest _man;
        /// <summary>
        /// Derived from _man.Scope in PeekNow; true means the import swaps the whole local list for
        /// the package's.
        /// </summary>
        bool _replaceMode;

        /// <summary>这次窗口里有没有真的导入过（调用方据此刷新面板）。</summary>
        public bool Imported { get; private set; }

        /// <summary>
        /// Builds a nine-row grid, wires the buttons and pre-fills both paths, but does not peek at
        /// the pre-filled zip; that happens on Browse or when the import starts.
        /// </summary>
        public MyLibImportDialog()
        {
            // Called before any UI work so MyLibrary.Entries and MyLibrary.Dir, used by the peek
            // and the default folder, are ready.
            MyLibrary.EnsureLoaded();

            Title = "导入我的图库";
            Width = 660; Height = 540; MinWidth = 600; MinHeight = 470;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = MyLibPackSkin.Bg;
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI, Arial");
            ShowInTaskbar = false;

            var root = new Grid { Margin = new Thickness(16) };
            for (int i = 0; i < 9; i++)
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Row 2 is swapped for a default star-sized row so the peek box takes all leftover
            // height while the other eight rows size to content.
            root.RowDefinitions[2] = new RowDefinition();      // peek fills

            var t1 = MyLibPackSkin.Txt("导 入 我 的 图 库", 14, MyLibPackSkin.TextMain, false);
            t1.FontWeight = FontWeights.Bold; t1.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(t1, 0); root.Children.Add(t1);

            var sub = MyLibPackSkin.Txt(
                "选一个之前用「导出我的图库」生成的 .zip。\n" +
                "★ 导入只是把「名单」恢复过来、把包里的 dwg 复制到你指定的目录 ——不会删你电脑上现有的任何 dwg 文件。",
                11, MyLibPackSkin.TextDim, true);
            sub.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(sub, 1); root.Children.Add(sub);

            // 窥视区：先看一眼包里有什么，再让人选地方
            _peek = MyLibPackSkin.Txt("", 11, MyLibPackSkin.TextMain, true);
            var pk = new Border { Background = MyLibPackSkin.CtrlBg, BorderBrush = MyLibPackSkin.BorderClr,
                                  BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                                  Padding = new Thickness(10), Child = _peek, Margin = new Thickness(0, 0, 0, 10) };
            Grid.SetRow(pk, 2); root.Children.Add(pk);

            var zp = MyLibPackSkin.Row("图库包：", out _zipBox, "浏 览…", () => BrowseZip());
            Grid.SetRow(zp, 3); root.Children.Add(zp);

            var dp = MyLibPackSkin.Row("图块放：", out _dirBox, "选目录…", () => BrowseDir());
            Grid.SetRow(dp, 4); root.Children.Add(dp);
            var dh = MyLibPackSkin.Txt(
                "　包里的 dwg 会复制到这个目录，导入后每条图块都指向这里（换机后就不用再自己搬文件了）。",
                11, MyLibPackSkin.TextDim, true);
            dh.Margin = new Thickness(0, 2, 0, 8);
            Grid.SetRow(dh, 5); root.Children.Add(dh);

            _bar = MyLibPackSkin.Bar(); _bar.Margin = new Thickness(0, 0, 0, 4);
            Grid.SetRow(_bar, 6); root.Children.Add(_bar);
            _status = MyLibPackSkin.Txt("", 11, MyLibPackSkin.TextDim, true);
            _status.Margin = new Thickness(0, 0, 0, 6);
            Grid.SetRow(_status, 7); root.Children.Add(_status);

            _go = MyLibPackSkin.MakeButton("开 始 导 入", 116, MyLibPackSkin.Accent, MyLibPackSkin.AccentInk);
            _go.Margin = new Thickness(0, 0, 8, 0);
            _go.Click += (s, e) => StartImport();
            _close = MyLibPackSkin.MakeButton("关 闭", 90, MyLibPackSkin.Neutral, MyLibPackSkin.TextMain);
            // While an import runs, this button only requests cancellation; the worker sees the
            // flag, and Finish restores the caption.
            _close.Click += (s, e) => { if (_busy) { _cancel = true; _status.Text = "正在收尾…"; } else Close(); };
            // Refuses to close while busy, so the worker never calls Finish on a closed window;
            // the user closes again after Finish clears _busy.
            Closing += (s, e) => { if (_busy) { _cancel = true; _status.Text = "正在收尾…"; e.Cancel = true; } };
            var btns = MyLibPackSkin.ButtonRow(_go, _close);
            Grid.SetRow(btns, 8); root.Children.Add(btns);

            Content = root;

            try
            {
                // Suggests a fixed file name inside the last folder used by the pack feature; any
                // preference failure just leaves the box empty.
                string d = PreferencesService.Current?.MyLibPackLastDir;
                if (!string.IsNullOrWhiteSpace(d)) _zipBox.Text = System.IO.Path.Combine(d, "我的图库.zip");
            }
            catch { }
            _dirBox.Text = DefaultDestDir();
            _status.Text = "选好包和目录，我先看一眼里面有多少东西，再让你决定。";
        }

        /// <summary>
        /// Uses the saved folder only if it still exists, otherwise a subfolder of MyLibrary.Dir;
        /// on any exception it returns "", which StartImport rejects as an empty folder.
        /// </summary>
        static string DefaultDestDir()
        {
            try
            {
                string d = PreferencesService.Current.MyLibPackFileDir;
                if (!string.IsNullOrWhiteSpace(d) && Directory.Exists(d)) return d;
                return System.IO.Path.Combine(MyLibrary.Dir, "mylibrary_files");
            }
            catch { return ""; }
        }

        void BrowseZip()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选一个图库包",
                Filter = "图库包 (*.zip)|*.zip|所有文件 (*.*)|*.*",
                CheckFileExists = true,
            };
            try
            {
                // GetDirectoryName can throw on malformed text typed into the box, so the start
                // folder is set inside the try.
                string d = System.IO.Path.GetDirectoryName(_zipBox.Text);
                if (!string.IsNullOrWhiteSpace(d) && Directory.Exists(d)) dlg.InitialDirectory = d;
            }
            catch { }
            if (dlg.ShowDialog(this) == true)
            {
                _zipBox.Text = dlg.FileName;
                PeekNow();
            }
        }

        void BrowseDir()
        {
            using (var fb = new WinForms.FolderBrowserDialog())
            {
                fb.Description = "把图块文件复制到哪个目录";
                fb.ShowNewFolderButton = true;
                try
                {
                    string cur = _dirBox.Text;
                    if (!string.IsNullOrWhiteSpace(cur) && Directory.Exists(cur)) fb.SelectedPath = cur;
                }
                catch { }
                if (fb.ShowDialog() == WinForms.DialogResult.OK)
                {
                    _dirBox.Text = fb.SelectedPath;
                    // The chosen folder is remembered at once, even if no import follows.
                    try { PreferencesService.Current.MyLibPackFileDir = fb.SelectedPath; PreferencesService.Save(); }
                    catch { }
                }
            }
        }

        /// <summary>选中包文件后立刻窥视一次 ⇒ 让用户心里有数（几条 / 多大 / 有没有文件）。不解压。</summary>
        void PeekNow()
        {
            // Trimmed so stray spaces from hand-typed paths still resolve; a null manifest
            // disables the start button and clears replace mode.
            string path = (_zipBox.Text ?? "").Trim();
            _man = MyLibPack.Peek(path);
            if (_man == null)
            {
                _peek.Foreground = MyLibPackSkin.Warn;
                _peek.Text = "! 这个文件不是「我的图库」的包（读不到清单）。\n　请选之前用「导出我的图库」生成的那个 .zip。";
                _replaceMode = false; _go.IsEnabled = false;
                return;
            }

            // Case-insensitive; any other scope, including null, counts as a whole-library pack.
            // For example, "Group" gives merge mode and "all" gives replace mode.
            bool groupPack = string.Equals(_man.Scope, "group", StringComparison.OrdinalIgnoreCase);
            // 分组包 ⇒ 只能合并（清空会把别的分组一起没掉）。整库包 ⇒ 沿用导出时的口径：换成包里的名单。
            _replaceMode = !groupPack;

            var sb = new StringBuilder();
            sb.Append("这个包里有 " + _man.EntryCount + " 条");
            if (_man.WithFiles) sb.Append("，图块文件 " + _man.FileCount + " 个（" + MyLibPackSkin.SizeText(_man.FileBytes) + "）");
            else sb.Append("，不含图块文件（只有名单）");
            sb.Append("\n包里的自定义设置：基点 " + _man.BaseSetCount + " 条、引线 " + _man.LeadSetCount + " 条。");
            // Only when the package claims zero base and zero lead settings are local counts
            // compared; if counting throws both stay 0 and no warning is added.
            if (_man.BaseSetCount == 0 && _man.LeadSetCount == 0)
            {
                int myBase = 0, myLead = 0;
                try
                {
                    myBase = MyLibrary.Entries.Count(x => x != null && x.BaseSet);
                    myLead = MyLibrary.Entries.Count(x => x != null && x.LeadSet);
                }
                catch { }
                if (myBase + myLead > 0)
                {
                    sb.Append("\n! 本机有 " + myBase + " 条基点、" + myLead + " 条引线设置，但这个包说是 0 条。");
                    sb.Append("\n　多半是这个包用早期版本插件导的（早期版本不写这两样）。");
                    sb.Append("\n　想让它们跟着走：在原机器上用现在这版插件重新「导出」一次。");
                }
            }
            sb.Append("\n");
            sb.Append("\n导出时间：" + (string.IsNullOrEmpty(_man.ExportedAt) ? "未知" : _man.ExportedAt)
                   + "　来自：" + (string.IsNullOrEmpty(_man.Machine) ? "未知机器" : _man.Machine));
            if (!string.IsNullOrEmpty(_man.AppVersion)) sb.Append("　插件 " + _man.AppVersion);
            if (groupPack) sb.Append("\n范围：只有分组「" + _man.ScopeGroup + "」");
            sb.Append("\n\n");

            // The text here must match how Import is called, since replace later receives this
            // same _replaceMode value.
            if (_replaceMode)
            {
                sb.Append("★ 导入时会先清空本机现有的图库名单，再换成包里的（= 完整恢复这份备份）。\n");
                sb.Append("· 动手前会自动备份一份本机索引，导错了能找回；\n· 只清名单 —— 你电脑上现有的 dwg 文件一个都不会删；\n· 包里带着的基点/引线设置会一起恢复过来。");
            }
            else
            {
                sb.Append("★ 这是个分组包（不是整库），所以只能合并导入：\n");
                sb.Append("· 新的代号加进来；\n");
                sb.Append("· 同一个代号已经在本机的，只更新「基点 / 引线」这一小块；\n");
                sb.Append("· 谁更新听时间戳的 —— 包里的那次调整比你本机的更新才盖过来，\n　你本机刚调过的不会被盖（其它内容：分组、视图标签、图层、备注等一律不动）；\n");
                sb.Append("· 不会清空本机图库（清空会把别的分组一起弄没）。");
            }
            // A list-only package turns the whole peek text warning-coloured; otherwise the colour
            // is reset after any earlier warning.
            if (!_man.WithFiles)
            {
                sb.Append("\n! 包里没有 dwg 文件 ⇒ 导入后这些图块会提示「找不到源文件」，");
                sb.Append("\n　需要你自己把文件按原名放到上面那个目录里。");
                _peek.Foreground = MyLibPackSkin.Warn;
            }
            else _peek.Foreground = MyLibPackSkin.TextMain;

            _peek.Text = sb.ToString();
            _go.IsEnabled = true;
        }

        void StartImport()
        {
            // Path checks come first, so a missing file or an empty folder never reaches the peek
            // or the worker.
            if (_busy) return;
            string zip = (_zipBox.Text ?? "").Trim();
            string dir = (_dirBox.Text ?? "").Trim();
            if (zip.Length == 0) { Warn("先选一个图库包。"); return; }
            if (!File.Exists(zip)) { Warn("找不到这个文件：\n" + zip); return; }
            if (dir.Length == 0) { Warn("先指定图块文件放哪个目录。"); return; }

            // Re-reads the package so a path typed or edited by hand uses its own manifest.
            PeekNow();
            // PeekNow also recomputes _replaceMode, so the mode always matches the file actually
            // being imported.
            if (_man == null) { Warn("这个文件不是「我的图库」的包，没法导入。"); return; }

            if (_replaceMode)
            {
                // Counts non-null entries only, matching how the local list is counted elsewhere
                // in this dialog; a failed count shows 0 rather than blocking the prompt.
                int cur = 0;
                try { cur = MyLibrary.Entries.Count(x => x != null); } catch { }
                var ok = MessageBox.Show(this,
                    "本机现在有 " + cur + " 条图块。\n\n" +
                    "导入会把这份名单整个换成包里的 " + _man.EntryCount + " 条" +
                    "（含包里的基点 " + _man.BaseSetCount + " 条、引线 " + _man.LeadSetCount + " 条设置）。\n" +
                    "· 动手前会自动备份本机索引；\n· 只换名单，不会删你电脑上的 dwg 文件。\n\n确定要导入吗？",
                    "导入我的图库", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (ok != MessageBoxResult.OK) return;
            }
            // Saved before the import starts, so the folder is remembered even if the import is
            // cancelled or fails.
            try { PreferencesService.Current.MyLibPackFileDir = dir; PreferencesService.Save(); } catch { }

            _busy = true; _cancel = false;
            _go.IsEnabled = false; _close.Content = "中 止"; _bar.Value = 0;
            _status.Text = "正在准备…";

            // Copied into locals so the worker keeps the start-time values if the user browses to
            // another zip while it runs.
            var replace = _replaceMode;
            var th = new Thread(() =>
            {
                MyLibPackResult r;
                // Exceptions become a failed result, so Finish is reached on every path and _busy
                // is always cleared.
                try { r = MyLibPack.Import(zip, dir, replace, () => _cancel,
                                           (d, t, l) => OnProgress(d, t, l)); }
                catch (Exception ex) { r = new MyLibPackResult { Ok = false, Error = ex.Message }; }
                var fin = r;
                // Invoke marshals Finish to the UI thread; a failure here, such as a dispatcher
                // that has shut down, is swallowed because the worker has nothing left to do.
                try { Dispatcher.Invoke(new Action(() => Finish(fin))); }
                catch { }
            }) { IsBackground = true };
            th.Start();
        }

        /// <summary>
        /// Runs on the worker thread; Invoke blocks it until the UI applies the update, and updates
        /// are dropped once cancel is requested.
        /// </summary>
        void OnProgress(int done, int total, string label)
        {
            if (_cancel) return;
            try
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    // Percentage clamped to 0–100: done 3 of total 12 gives 25; a total of 0 or
                    // less shows 0 instead of dividing by zero.
                    _bar.Value = total <= 0 ? 0 : Math.Max(0, Math.Min(100, done * 100.0 / total));
                    if (!string.IsNullOrEmpty(label)) _status.Text = label;
                }));
            }
            catch { }
        }

        /// <summary>
        /// The cancelled and failed branches re-enable the start button for a retry; only success
        /// sets Imported for the caller.
        /// </summary>
        void Finish(MyLibPackResult r)
        {
            _busy = false; _close.Content = "关 闭";
            if (r.Cancelled)
            {
                _go.IsEnabled = true;
                _status.Text = "已中止 —— 本机图库保持原样（已经解出来的文件留在目标目录里，不影响使用）。";
                return;
            }
            if (!r.Ok)
            {
                _go.IsEnabled = true;
                _status.Text = "没导入成功：" + r.Error;
                // The warning colour stays after a failure until a later success resets it at the
                // end of this method.
                _status.Foreground = MyLibPackSkin.Warn;
                return;
            }

            Imported = true;
            _bar.Value = 100;
            var sb = new StringBuilder();
            sb.Append("✔ 导入完成：新增 " + r.Added + " 条");
            // SameId counts package entries whose code already existed locally; only BaseMerged
            // and LeadMerged of them actually changed.
            if (r.SameId > 0)
                sb.Append("\n   同号的 " + r.SameId + " 条里：基点更新 " + r.BaseMerged + " 条、引线更新 " + r.LeadMerged
                        + " 条（其余按时间戳判定为本机的更新，保持不动）");
            if (r.Skipped > 0) sb.Append("\n   另有 " + r.Skipped + " 条确实没有任何变化。");
            sb.Append("。");
            // Unresolved lists entries whose source file is still missing after the copy, so the
            // user is pointed at DestDir.
            if (r.Unresolved.Count > 0)
            {
                sb.Append("\n! 有 " + r.Unresolved.Count + " 条的源文件仍然没找到（包是只导索引的，或者包里缺了它）");
                sb.Append("—— 需要你自己把文件放到：\n   " + r.DestDir);
            }
            if (!string.IsNullOrEmpty(r.BackupPath))
                sb.Append("\n· 导入前的本机索引已备份到：" + r.BackupPath);
            foreach (var w in r.Warnings) sb.Append("\n· " + w);
            sb.Append("\n现在可以关掉这个窗，回面板看了。");

            _status.Text = sb.ToString();
            // Success text turns warning-coloured only when some files remain unresolved.
            _status.Foreground = r.Unresolved.Count > 0 ? MyLibPackSkin.Warn : MyLibPackSkin.TextMain;
        }

        void Warn(string s) => MessageBox.Show(this, s, "导入我的图库", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
