/*
 * Lets the user pick a folder and copies the top-level .dwg files in it into the part library
 * directory from HwPartLibrary.DefaultLibraryDir, keeping their original names. The constructor
 * builds the window, resolves the target directory once into _targetDir and then runs Scan. Scan
 * runs again after each folder choice and after each import. It rebuilds the shared lists _items,
 * _noCode, _sameName and _inplace and the _overwrite count, and BuildPreview turns that state into
 * the preview text. DoImport copies each entry of _items with overwrite allowed, stores the
 * success count in ImportedCount, then rescans through ScanKeepStatus so the result message
 * survives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Peltaren.Services;

namespace Peltaren.Palette
{
    /// <summary>「从文件夹导入款」：用户选一个放着 dwg 的文件夹，把里面的 dwg 原样复制进款库目录。
    /// 导入完就能在「三合一杆 / 木塞 / 门铰…」的面板里用、插到图上。
    ///
    /// 为什么要做这个：
    ///   1. 款库是按 <see cref="HwPartLibrary.ExtractCode"/> 取出的款编码按角色记的 —— 面板上哪个角色有什么尺寸，
    ///      全看款库目录里有没有带对应款编码的 dwg。没有归到角色，就插不了。
    ///   2. 角色之外，还有一批零散成品，放进款库目录后就一直在那里，不用每次从硬盘另选。
    /// 两条需求是同一件事：让外部的 dwg 进到款库目录里。
    ///
    /// 绝不删用户的文件：只把「源文件夹里的 dwg」复制到款库目录。源文件夹里的子文件夹一概不动。
    /// **文件名里没有款编码的 dwg 也能导** —— 它们照样插得上图；只是不会自动归到「三合一杆 / 木塞 / 门铰…」某个角色里。
    /// 这里把它们单独点出来让用户知道。
    /// 款库目录里已有的同名文件会被覆盖 —— 动手前在预览里把「会被覆盖哪几个」列出来，好让用户心里有数。
    /// 导完**不自动插图** —— 这一步只动款库目录里的文件，不碰图、不不经提示地删东西。</summary>
    public class HwImportPartsDialog : Window
    {
        /// <summary>
        /// Created by MyLibPackSkin.Row through its out parameter; Scan reads its trimmed text as
        /// the source folder.
        /// </summary>
        private readonly TextBox _srcBox;
        private readonly TextBlock _dirText;
        /// <summary>
        /// Holds the text from BuildPreview inside a ScrollViewer with horizontal scrolling
        /// disabled, so long file lists wrap and scroll vertically.
        /// </summary>
        private readonly TextBlock _peek;
        private readonly TextBlock _status;
        private readonly Button _go, _close;
        /// <summary>本次确实导进去的 dwg 个数 —— 给菜单 / 回调「按需刷新面板」用。</summary>
        public int ImportedCount { get; private set; }

        /// <summary>
        /// Counted in Scan from whether the target file exists at scan time; BuildPreview subtracts
        /// it from _items.Count to get the number of new files.
        /// </summary>
        private int _overwrite;                       // 预览里「会被覆盖」的个数
        /// <summary>
        /// Set once in the constructor; null or empty means no library directory could be resolved,
        /// and both Scan and DoImport stop in that case.
        /// </summary>
        private string _targetDir;                    // 款库目录
        /// <summary>
        /// Only these entries are copied by DoImport; _sameName and _inplace names never reach it,
        /// while _noCode names are added here as well.
        /// </summary>
        private readonly List<Item> _items = new List<Item>();
        private readonly List<string> _noCode = new List<string>();      // 同批里「没有款编码」的 dwg（照样导，只是不进角色）
        /// <summary>
        /// Names whose case-insensitive form already appeared earlier in the sorted list; only the
        /// first one seen is imported.
        /// </summary>
        private readonly List<string> _sameName = new List<string>();    // 同批里「只差大小写」的重名（本来就是一个文件）
        private readonly List<string> _inplace = new List<string>();     // 源就是款库里已有的那份 —— 不用导
        /// <summary>
        /// Blocks a second DoImport from starting while the copy loop is still running.
        /// </summary>
        private bool _busy;

        public HwImportPartsDialog()
        {
            Title = "从文件夹导入款";
            Width = 700; Height = 570; MinWidth = 620; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = MyLibPackSkin.Bg;
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Segoe UI, Arial");
            ShowInTaskbar = false;

            Grid root = new Grid { Margin = new Thickness(16) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 0 标题
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 1 说明
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 2 选文件夹行
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 3 目标库目录行
            // The only star-sized row, so the preview takes all extra height when the window is
            // resized.
            root.RowDefinitions.Add(new RowDefinition());                             // 4 预览（撑满）
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 5 状态
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 6 按钮

            TextBlock title = MyLibPackSkin.Txt("从 文 件 夹 导 入 款", 14, MyLibPackSkin.TextMain, false);
            title.FontWeight = System.Windows.FontWeights.Bold;
            title.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(title, 0); root.Children.Add(title);

            TextBlock info = MyLibPackSkin.Txt(
                "选一个放着款 dwg 的文件夹。软件会把它们按原文件名复制到款库目录 —— 叫什么进去就叫什么，不再改名。\n" +
                "★ 文件名里带中文没关系（例：三合一杆 JGJ-MF-R-8-33-01.dwg），插件就按这个名字认它。\n" +
                "★ 只读你的文件夹、只往款库目录里写，不会删你任何文件。\n" +
                "★ 款库目录里同名文件会被新的替换 —— 动手前下面会先列出替换几个、替换掉的是哪一份。\n" +
                "★ 文件名里没有款编码（JGJ-… 那种）也能导 —— 能插到图上，只是不会自动归到某个「角色」。",
                11, MyLibPackSkin.TextDim, true);
            info.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(info, 1); root.Children.Add(info);

            Grid srcRow = MyLibPackSkin.Row("款文件在：", out _srcBox, "选文件夹…", BrowseSrc);
            Grid.SetRow(srcRow, 2); root.Children.Add(srcRow);

            StackPanel dirRow = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            dirRow.Children.Add(MyLibPackSkin.Txt("存到款库：", 12, MyLibPackSkin.TextMain, false));
            _dirText = MyLibPackSkin.Txt("", 11, MyLibPackSkin.TextDim, true);
            _dirText.Margin = new Thickness(14, 2, 0, 0);
            dirRow.Children.Add(_dirText);
            Grid.SetRow(dirRow, 3); root.Children.Add(dirRow);

            ScrollViewer previewScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility  = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            _peek = MyLibPackSkin.Txt("", 11, MyLibPackSkin.TextMain, true);
            previewScroll.Content = _peek;
            Border peekBorder = new Border
            {
                Background = MyLibPackSkin.CtrlBg,
                BorderBrush = MyLibPackSkin.BorderClr,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10),
                Child = previewScroll,
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(peekBorder, 4); root.Children.Add(peekBorder);

            _status = MyLibPackSkin.Txt("", 11, MyLibPackSkin.TextMain, true);
            _status.Margin = new Thickness(0, 0, 0, 6);
            Grid.SetRow(_status, 5); root.Children.Add(_status);

            _go = MyLibPackSkin.MakeButton("导 入", 96, MyLibPackSkin.Accent, MyLibPackSkin.AccentInk);
            // Stays disabled until Scan finds at least one importable file.
            _go.IsEnabled = false;
            _go.Margin = new Thickness(0, 0, 8, 0);
            _go.Click += (a, b) => DoImport();
            _close = MyLibPackSkin.MakeButton("关 闭", 88, MyLibPackSkin.Neutral, MyLibPackSkin.TextMain);
            // Any exception from Close is swallowed so the click handler never throws.
            _close.Click += (a, b) => { try { Close(); } catch { } };
            StackPanel btnRow = MyLibPackSkin.ButtonRow(_go, _close);
            Grid.SetRow(btnRow, 6); root.Children.Add(btnRow);

            Content = root;

            try
            {
                // Resolved only here; a directory that does not exist yet is shown with a note and
                // is created later in DoImport.
                _targetDir = HwPartLibrary.DefaultLibraryDir();
                _dirText.Text = string.IsNullOrEmpty(_targetDir)
                    ? "★ 算不出来（这台机器的 LOCALAPPDATA 取不到），导入没法进行。"
                    : _targetDir + (Directory.Exists(_targetDir) ? "" : "   ← 这个目录还没有，导入时会建出来");
            }
            catch { _dirText.Text = ""; }

            // The source box is empty at this point, so this only shows the pick-a-folder prompt,
            // or the no-library message when _targetDir is empty.
            Scan();
        }

        private void BrowseSrc()
        {
            try
            {
                using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dlg.Description = "选一个放着款 dwg 的文件夹";
                    dlg.ShowNewFolderButton = false;
                    try
                    {
                        // Opens the picker on the current folder only if it exists; any failure is
                        // ignored so the picker still opens.
                        string cur = (_srcBox.Text ?? "").Trim();
                        if (!string.IsNullOrWhiteSpace(cur) && Directory.Exists(cur)) dlg.SelectedPath = cur;
                    }
                    catch { }
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        _srcBox.Text = dlg.SelectedPath;
                        // Rescans only on OK; cancelling keeps the previous preview and state.
                        Scan();
                    }
                }
            }
            catch (Exception ex) { _status.Text = "选文件夹时出错：" + ex.Message; }
        }

        private void Scan()
        {
            // Resetting here means choosing another folder after an import clears ImportedCount;
            // ScanKeepStatus restores it after the post-import rescan.
            ImportedCount = 0;
            _items.Clear(); _noCode.Clear(); _sameName.Clear(); _inplace.Clear(); _overwrite = 0;
            _status.Text = "";

            if (string.IsNullOrEmpty(_targetDir))
            {
                _peek.Text = "★ 算不出款库目录，没法导入。";
                _go.IsEnabled = false;
                return;
            }
            string src = (_srcBox.Text ?? "").Trim();
            if (string.IsNullOrEmpty(src) || !Directory.Exists(src))
            {
                _peek.Text = "先选一个放着款 dwg 的文件夹，这里会列出「将要导入哪些」。";
                _go.IsEnabled = false;
                return;
            }

            string[] files;
            // TopDirectoryOnly means subfolders are neither listed nor copied. A read error such
            // as denied access shows the message and leaves import disabled.
            try { files = Directory.GetFiles(src, "*.dwg", SearchOption.TopDirectoryOnly); }
            catch (Exception ex) { _peek.Text = "读这个文件夹出错：" + ex.Message; _go.IsEnabled = false; return; }
            // Gives the preview a case-insensitive alphabetical order.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string f in files)
            {
                string name = Path.GetFileName(f);
                string code = "";
                // If ExtractCode throws, the code stays empty, so the file is still imported and
                // listed in _noCode.
                try { code = HwPartLibrary.ExtractCode(Path.GetFileNameWithoutExtension(f)); } catch { }

                // 同批里两个文件名只差大小写：Windows 会当成同一个文件，不判重就会把前一个静默覆盖掉
                if (!seen.Add(name))
                {
                    _sameName.Add(name);
                    continue;
                }

                // 源文件本来就在款库目录里：再导一次等于自己覆盖自己，没有任何改变
                try
                {
                    // The full paths are compared case-insensitively. If the user picks the
                    // library directory itself as the source, every file lands in _inplace, _items
                    // stays empty and import is disabled. If GetFullPath throws, the file is
                    // treated as an ordinary item.
                    string libFull = Path.GetFullPath(Path.Combine(_targetDir, name));
                    if (string.Equals(Path.GetFullPath(f), libFull, StringComparison.OrdinalIgnoreCase))
                    {
                        _inplace.Add(name);
                        continue;
                    }
                }
                catch { }

                // A one-time check used only for the header counts; BuildPreview checks each
                // target again for its per-line label.
                if (SafeExists(Path.Combine(_targetDir, name))) _overwrite++;
                if (string.IsNullOrEmpty(code)) _noCode.Add(name);
                _items.Add(new Item { Name = name, Src = f });
            }

            _peek.Text = BuildPreview();
            // For example, a folder whose files are all in-place or case duplicates yields an
            // empty _items, so import stays off.
            _go.IsEnabled = _items.Count > 0;
        }

        /// <summary>
        /// Any exception from File.Exists is reported as the file not existing.
        /// </summary>
        private static bool SafeExists(string p)
        {
            try { return File.Exists(p); } catch { return false; }
        }

        private string BuildPreview()
        {
            StringBuilder sb = new StringBuilder();
            if (_items.Count == 0)
            {
                sb.Append("✕ 这个文件夹里没有可导入的款 dwg。");
            }
            else
            {
                sb.Append("✓ 将导入 " + _items.Count + " 个款 dwg"
                    + "（新增 " + (_items.Count - _overwrite) + "、覆盖 " + _overwrite + "）");
                sb.Append("\n\n");
                foreach (Item it in _items)
                {
                    string dst = Path.Combine(_targetDir, it.Name);
                    bool over = SafeExists(dst);
                    sb.Append(over ? "  [覆盖]  " : "  [新增]  ");
                    sb.Append(it.Name);
                    // Shows the existing file's size and time so the user can tell which copy will
                    // be replaced.
                    if (over) sb.Append("      ← 现有这份 " + DescribeFile(dst) + "，会被替换");
                    sb.Append("\n");
                }
            }
            if (_inplace.Count > 0)
                sb.Append("\n✓ 另有 " + _inplace.Count + " 个已经在款库目录里、名字也一样，不用动：" + string.Join("、", _inplace.ToArray()));
            if (_sameName.Count > 0)
            {
                sb.Append("\n！ 有 " + _sameName.Count + " 个文件名与同批里另一个重复（只差大小写），只导了排在前面的那个：");
                foreach (string n in _sameName) sb.Append("\n  · " + n);
            }
            if (_noCode.Count > 0)
            {
                sb.Append("\n！ 有 " + _noCode.Count + " 个文件名里没有款编码 —— **照样导入、照样能插**，只是不会归到「三合一杆 / 木塞 / 门铰…」某个角色里，要靠你自己认名字：");
                foreach (string n in _noCode) sb.Append("\n  · " + n);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns size plus last-write time, for example "1.5 MB / 03-14 09:30". It returns （读不到）
        /// when the file is missing or cannot be read.
        /// </summary>
        private static string DescribeFile(string p)
        {
            try
            {
                FileInfo fi = new FileInfo(p);
                if (!fi.Exists) return "（读不到）";
                // The MM-dd HH:mm pattern has no year, and the invariant culture keeps the
                // separators fixed.
                return FormatSize(fi.Length) + " / " + fi.LastWriteTime.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture);
            }
            catch { return "（读不到）"; }
        }

        private static string FormatSize(long bytes)
        {
            // 1,572,864 bytes gives "1.5 MB"; 1,500 bytes gives "1 KB" because of the "0" pattern;
            // 1,023 bytes gives "1023 B".
            if (bytes >= 1024 * 1024) return (bytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            if (bytes >= 1024) return (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        }

        private void DoImport()
        {
            // Re-entry and empty-list guards; the button is normally disabled in both cases
            // anyway.
            if (_busy) return;
            if (_items.Count == 0) return;
            if (string.IsNullOrEmpty(_targetDir))
            {
                _status.Text = "算不款库目录，没法导入。";
                return;
            }
            _busy = true;
            _go.IsEnabled = false;
            // Both buttons stay disabled while copying; the finally block turns them back on.
            _close.IsEnabled = false;
            try
            {
                // Does nothing if the directory already exists. If it throws, no file is copied
                // and the outer catch reports the error.
                Directory.CreateDirectory(_targetDir);
                int ok = 0;
                List<string> fail = new List<string>();
                foreach (Item it in _items)
                {
                    string dst = Path.Combine(_targetDir, it.Name);
                    // Overwrite is true, so a library file with the same name is replaced. A
                    // failure on one file is recorded and the loop moves on to the next.
                    try { File.Copy(it.Src, dst, true); ok++; }
                    catch (Exception ex) { fail.Add(it.Name + "（" + ex.Message + "）"); }
                }
                // Counts successful copies only: 5 items with one failure gives 4.
                ImportedCount = ok;

                StringBuilder msg = new StringBuilder();
                msg.Append("✓ 导入完成：写进 " + ok + " 个款 dwg。");
                if (fail.Count > 0) msg.Append("  有 " + fail.Count + " 个没写成功：" + string.Join("；", fail.ToArray()));
                if (_noCode.Count > 0) msg.Append("  另有 " + _noCode.Count + " 个文件名里没有款编码 —— 它们照样导进去了，只是不会自动归到某个角色（见上）。");
                _status.Text = msg.ToString();
                // Warn colour is used only when at least one copy failed; otherwise the normal
                // text colour is restored.
                _status.Foreground = fail.Count > 0 ? MyLibPackSkin.Warn : MyLibPackSkin.TextMain;
            }
            catch (Exception ex)
            {
                _status.Text = "★ 导入出错：" + ex.Message;
                _status.Foreground = MyLibPackSkin.Warn;
            }
            finally
            {
                _busy = false;
                // This is immediately overridden by the rescan, which enables import only if
                // _items is non-empty.
                _go.IsEnabled = true;
                _close.IsEnabled = true;
                // After a successful import the copied files now exist in the library, so a rescan
                // lists them as overwrites. An exception from the rescan is swallowed so the
                // finally block always completes.
                try { ScanKeepStatus(); } catch { }
            }
        }

        /// <summary>重新扫款目录但**不清掉**刚显示的导入结果。</summary>
        private void ScanKeepStatus()
        {
            // Scan clears both the status text and ImportedCount, so they are saved here and put
            // back afterwards.
            string keep = _status.Text;
            int keepCount = ImportedCount;
            Scan();
            _status.Text = keep;
            ImportedCount = keepCount;
        }

        /// <summary>
        /// Pairs the target file name (Name) with the full source path (Src) that DoImport copies
        /// from.
        /// </summary>
        private sealed class Item { public string Name, Src; }
    }
}
