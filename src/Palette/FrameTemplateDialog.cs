/*
 * Shows a modal WPF window inside AutoCAD for building and choosing frame templates;
 * StartFromPanel opens it only when a drawing is active. Buttons made by CmdButton send a
 * LORVITOR_FRAME_* command string to the active document through RunFrameCmd. Before sending,
 * RunFrameCmd arms a static CommandEnded hook with ArmReopen and then closes the window, and when
 * that command ends the hook opens a fresh dialog through ShowOnce. Library actions (import, open
 * folder, pick a template) call FrameTemplate directly and report in the status line. The template
 * combo is rebuilt by RefreshTemplates from FrameTemplate.ListLocal, and the picked name is saved
 * to PreferencesService.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.Win32;
using Peltaren.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren.Palette
{
    /// <summary>
    /// 图框模板（另开的模态小窗）。
    ///
    /// 做的事是两档：
    ///  ① 图上的活 ——「标内容区 / 映射清单 / 填一遍看看」等按钮把 LORVITOR_FRAME_* 命令送进 CAD 执行；
    ///     点下去窗口会自动关掉，CAD 那边这条命令做完会再把它弹回来。
    ///  ② 模板库的活（导入 / 打开文件夹 / 选模板）—— 这里直接调
    ///     FrameTemplate，结果写在下面的状态行。
    /// </summary>
    public class FrameTemplateDialog : Window
    {
        /// <summary>
        /// Bottom status line for the results and errors of library actions and command launches;
        /// the content-mark scan also writes its failure here.
        /// </summary>
        private readonly TextBlock _status;
        private readonly TextBlock _contentHint;   // 内容区标记 状态行，RefreshStatus 刷新
        private readonly TextBlock _tplHint;       // 模板下拉框下面那行状态，RefreshTemplates 刷新

        // ===== 模板库那几个按钮要用的控件 =====
        private readonly ComboBox _tplCombo;
        private bool _tplSubscribed;            // 模板库 改动 事件是不是已订阅
        /// <summary>
        /// FrameTemplate.LibrarySignature value from the last full rebuild; it starts null, so the
        /// first unforced RefreshTemplates call still rebuilds the list.
        /// </summary>
        private string _tplSig;                 // 目录内容签名，没变就不重刷

        /// <summary>
        /// Message sink handed in by the panel; the reopen hook passes it on, so the dialog that
        /// comes back after a command reports to the same place.
        /// </summary>
        private readonly Action<string> _talk;

        // 「命令做完把窗开回来」挂在哪份图纸的 CommandEnded 上
        private static CommandEventHandler _reopenHook;
        /// <summary>
        /// Static so the hook outlives the window that armed it, which is closed while the command
        /// runs; ArmReopen calls UnarmReopen first, so at most one hook is attached at a time.
        /// </summary>
        private static Document _reopenHookDoc;

        // ==============================================================
        // 入口 —— 先确认有打开的图纸，再弹出模态窗口。
        // ==============================================================
        public static void StartFromPanel(Action<string> talk)
        {
            // Any exception while reading the document manager is reported through talk rather
            // than thrown back to the panel.
            try
            {
                if (Application.DocumentManager.MdiActiveDocument == null) { Talk(talk,"需要先打开一张图纸（DWG）"); return; }
            }
            catch (Exception ex) { Talk(talk,"[图框模板] 打不开：" + ex.Message); return; }
            // Reached only when an active document exists.
            ShowOnce(talk);
        }

        /// <summary>
        /// Builds a new dialog on every call and shows it modally, so the call returns only after
        /// that window closes; construction or display failures go to talk.
        /// </summary>
        private static void ShowOnce(Action<string> talk)
        {
            // A new instance is needed each time because a closed WPF window cannot be shown
            // again.
            try { Application.ShowModalWindow(new FrameTemplateDialog(talk)); }
            catch (Exception ex) { Talk(talk,"[图框模板] 窗口打不开：" + ex.Message); }
        }

        /// <summary>
        /// A null sink is ignored and exceptions thrown by the sink are swallowed, so reporting
        /// never throws.
        /// </summary>
        private static void Talk(Action<string> talk, string msg)
        { try { if (talk != null) talk(msg); } catch { } }

        /// <summary>
        /// Builds the whole layout in code: a four-row grid holding the title, the intro text, a
        /// scrolling body and a status row with the close button. The last steps hook the library
        /// event, unhook it on Closed, and fill the content-mark hint and the template list.
        /// </summary>
        public FrameTemplateDialog(Action<string> talk)
        {
            _talk                 = talk;
            Title                 = "图框模板";
            Width                 = 680;
            Height                = 470;
            MinWidth              = 600;
            MinHeight             = 400;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background            = Bg;
            ResizeMode            = ResizeMode.CanResize;
            FontFamily            = new FontFamily("Microsoft YaHei UI, Segoe UI, Arial");
            ShowInTaskbar         = false;

            var root = new Grid { Margin = new Thickness(14) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 标题
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 说明句
            // This row has no fixed height, so it takes whatever height is left; only the body
            // scrolls when the window shrinks.
            root.RowDefinitions.Add(new RowDefinition());                              // 主体
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 状态

            var title = new TextBlock
            {
                Text       = "图 框 模 板",
                FontSize   = 14,
                FontWeight = FontWeights.Bold,
                Foreground = TextMain,
                Margin     = new Thickness(0, 0, 0, 6),
            };
            Grid.SetRow(title, 0); root.Children.Add(title);

            var intro = new TextBlock
            {
                Text  = "模板 = 一份 dwg：图框几何 ＋ 你摆好的映射占位点 ＋ **恰好 1 个**内容区标记。\n"
                      + "· 图上要动手的那几个按钮：点下去窗会先关掉，做完 CAD 那边的活**自动把窗开回来**。\n"
                      + "· 缺字段 / 没标内容区**不会报错**（缺的格子留空、没内容区套图时被拒）—— 所以下面把它写清楚了。",
                FontSize     = 11,
                Foreground   = TextDim,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 10),
            };
            Grid.SetRow(intro, 1); root.Children.Add(intro);

            var body = new StackPanel();

            // ---- 内容区 + 三个图上的按钮 ----
            _contentHint = new TextBlock
            {
                Text         = "内容区：还没标 ✗ —— 点下面〔标内容区〕，在图形区圈出内容区（做图框模板必须先标这一个）",
                FontSize     = 11,
                Foreground   = TextDim,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 4),
            };
            body.Children.Add(_contentHint);

            var markRow = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            // Each CmdButton pairs a command string ending in a space, which submits it on the
            // command line, with a sentence that is shown only when the reopen hook could not be
            // armed.
            markRow.Children.Add(CmdButton("标内容区", 92,
                "在图形区点两个对角点，圈出「图往哪摆」的内容区。做一张图框模板必须先标这一个（恰好 1 个）。已经标过的话会先问你要不要重标。",
                "LORVITOR_FRAME_CONTENT ", "标内容区：请在图形区点两个对角点圈出内容区（回车 / ESC 取消）。"));
            markRow.Children.Add(CmdButton("映射清单", 92,
                "在命令行列出 17 个字段各放了几个、每个点在哪、块里有没有，并检查内容区对不对。末尾可以选「C」把所有占位点清掉重来。",
                "LORVITOR_FRAME_FIELDS ", "映射清单：请看命令行（末尾可输入 C 把所有占位点清掉重来）。"));
            markRow.Children.Add(CmdButton("填一遍看看", 100,
                "按映射把真实值填进占位文字（公司名、产品名、图号…），当场看看填出来长什么样。这一步会真的改文字，反悔按 CAD 的 U。",
                "LORVITOR_FRAME_FILL ", "填一遍看看：按映射把真实值填进占位文字（真的会改文字，反悔按 CAD 的 U）。"));
            body.Children.Add(markRow);

            // ---- 模板库 ----
            body.Children.Add(new Border { Height = 1, Background = BorderClr, Margin = new Thickness(0, 10, 0, 10) });

            var libGrid = new Grid();
            libGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            libGrid.ColumnDefinitions.Add(new ColumnDefinition());

            var comboLbl = new TextBlock
            {
                Text = "模\u3000板", FontSize = 12, Foreground = TextMain,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
            Grid.SetColumn(comboLbl, 0); libGrid.Children.Add(comboLbl);

            // Items are added by RefreshTemplates, each ComboBoxItem carrying its FrameTplEntry in
            // Tag; SelectedTemplate reads it back from there.
            _tplCombo = new ComboBox
            {
                Height = 26, FontSize = 12,
                Background = new SolidColorBrush(Color.FromRgb(250, 250, 250)),
                Foreground = System.Windows.Media.Brushes.Black,
                BorderBrush = BorderClr, BorderThickness = new Thickness(1),
                VerticalContentAlignment = VerticalAlignment.Center,
                ItemContainerStyle = MakeComboItemStyle(),
                ToolTip = "选一份图框模板。列表 = 插件自带 + 本机模板库（%LOCALAPPDATA%\\Peltaren\\frames）。\n"
                        + "选好后点〔套用到当前图〕把它盖到图纸上。",
            };
            // Attached before any items exist, so every SelectedIndex change made by
            // RefreshTemplates or SelectTemplateByName runs this handler and may save the name to
            // preferences.
            _tplCombo.SelectionChanged += TplCombo_SelectionChanged;
            Grid.SetColumn(_tplCombo, 1); libGrid.Children.Add(_tplCombo);
            body.Children.Add(libGrid);

            var libRow = new WrapPanel { Margin = new Thickness(0, 6, 0, 2) };
            libRow.Children.Add(CmdButton("存为模板…", 100,
                "在图上框选整块图框（图框 + 你摆好的映射点，一起框），回车结束。插件会校验「恰好 1 个内容区 + ≥ 1 个映射点」，然后连几何带标记存成一份 dwg。",
                "LORVITOR_FRAME_TPL_SAVE ", "存为模板：请在图上框选整块图框（图框 + 你摆好的映射点一起框），回车结束。"));
            // Import and open-folder act inside this window, so they use plain MakeButton buttons
            // instead of CmdButton and keep the window open.
            var importBtn = MakeButton("导入 dwg…", 92, Neutral, TextMain);
            importBtn.ToolTip = "把别人给你的 / 你另画的图框 dwg 拷进本机模板库。\n★ 那份 dwg 里要有「恰好 1 个」内容区标记，否则能选但套图时会被拒。";
            importBtn.Click += ImportTemplate_Click;
            libRow.Children.Add(importBtn);
            libRow.Children.Add(CmdButton("套用到当前图", 108,
                "把选中的模板盖到当前图纸上。\n"
                + "· 图上有框 → 问你要不要全换（旧框连同旧标题栏一起删）；\n"
                + "· 图上没有框 → 让你在图上点一下落点。\n"
                + "· 内容 1:1 不动，框等比缩到装得下，标题栏字高跟着框走。",
                "LORVITOR_FRAME_TPL_APPLY ", "套用到当前图：图上有框会问你要不要全换；没有框会让你在图上点一下落点。"));
            var folderBtn = MakeButton("打开文件夹", 92, Neutral, TextMain);
            folderBtn.ToolTip = "打开本机模板库目录（可以自己看看、手动删掉不要的）。";
            folderBtn.Click += OpenTplFolder_Click;
            libRow.Children.Add(folderBtn);
            body.Children.Add(libRow);

            _tplHint = new TextBlock
            {
                FontSize = 11, Foreground = TextDim, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 2),
            };
            body.Children.Add(_tplHint);

            // Horizontal scrolling is disabled so the wrapping text blocks wrap to the window
            // width instead of growing sideways.
            var bodyScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = PanelBg,
                Padding    = new Thickness(8),
                Content    = body,
            };
            Grid.SetRow(bodyScroll, 2);
            root.Children.Add(bodyScroll);

            var statusGrid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition());
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _status = new TextBlock
            {
                FontSize      = 11,
                Foreground    = TextDim,
                TextWrapping  = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin        = new Thickness(0, 0, 10, 0),
            };
            Grid.SetColumn(_status, 0); statusGrid.Children.Add(_status);

            var closeBtn = MakeButton("关 闭", 74, Neutral, TextMain);
            // Close errors are swallowed so a failing close cannot raise out of the click handler.
            closeBtn.Click += (s, e) => { try { Close(); } catch { } };
            Grid.SetColumn(closeBtn, 1); statusGrid.Children.Add(closeBtn);

            Grid.SetRow(statusGrid, 3);
            root.Children.Add(statusGrid);

            Content = root;

            // Subscribe first and unsubscribe on Closed, so a closed window is not left registered
            // on the static LibraryChanged event.
            SubscribeLibrary();
            Closed += (s, e) => UnsubscribeLibrary();
            RefreshStatus();
            // Unforced, yet it still rebuilds here because _tplSig is still null.
            RefreshTemplates(force: false);
        }

        // ==============================================================
        // 状态行 —— 这张图上的内容区标记个数（0 / 1 / 多个 看得出来）
        // ==============================================================
        private void RefreshStatus()
        {
            // Counts the content-area marks in model space inside a transaction and recolours
            // _contentHint: exactly one gives Accent, zero or several give Warn. Any failure goes
            // to the status line instead.
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // With no active drawing the hint says so and the scan is skipped.
                if (doc == null)
                {
                    if (_contentHint != null)
                    {
                        _contentHint.Text       = "没有打开的图纸 —— 先开一张 dwg。";
                        _contentHint.Foreground = Warn;
                    }
                    return;
                }
                var db = doc.Database;
                int content = 0;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var marks = FrameFieldMark.ScanModelSpace(db, tr);
                    // CountByKey groups the marks by key; if the content key is absent,
                    // TryGetValue sets content to 0, which the next branch shows as not marked.
                    var by = FrameFieldMark.CountByKey(marks);
                    by.TryGetValue("__content__", out content);
                    tr.Commit();
                }

                // Exactly one mark counts as valid; the else branch covers two or more.
                if (content == 1)
                {
                    _contentHint.Text       = "内容区：已标 ✓（换框/对齐时按它认图形区）";
                    _contentHint.Foreground = Accent;
                }
                else if (content == 0)
                {
                    _contentHint.Text       = "内容区：还没标 ✗ —— 点〔标内容区〕，在图形区圈出内容区（做图框模板必须先标这一个）";
                    _contentHint.Foreground = Warn;
                }
                else
                {
                    // Example: three marks give "内容区：3 个 ✗ …"; invariant culture keeps the digits
                    // plain.
                    _contentHint.Text       = "内容区：" + content.ToString(CultureInfo.InvariantCulture)
                                            + " 个 ✗ —— 只能有 1 个；点〔标内容区〕选「重标」会清掉旧的";
                    _contentHint.Foreground = Warn;
                }
            }
            catch (Exception ex) { try { _status.Text = "扫图失败：" + ex.Message; } catch { } }
        }

        // ==============================================================
        // 模板下拉框（填前清空 / 选项带 Tag / 上次选中按名找回 / 找不到就选第一项）
        // ==============================================================
        private void SubscribeLibrary()
        {
            // Prevents a second subscription from adding the handler twice.
            if (_tplSubscribed) return;
            // The flag is set only after += succeeds.
            try { FrameTemplate.LibraryChanged += OnLibraryChanged; _tplSubscribed = true; }
            catch { }
        }

        private void UnsubscribeLibrary()
        {
            if (!_tplSubscribed) return;
            try { FrameTemplate.LibraryChanged -= OnLibraryChanged; }
            catch { }
            // The flag is cleared even if removing the handler threw.
            _tplSubscribed = false;
        }

        // 库改动事件可能来自别的线程 —— 经 RunOnUi 回界面线程再刷
        private void OnLibraryChanged()
        {
            // Forced, because the signature may already have changed on disk.
            RunOnUi(delegate { RefreshTemplates(force: true); });
        }

        /// <summary>
        /// Runs the action inline when already on this window's dispatcher thread, otherwise queues
        /// it at Background priority; null actions and dispatcher failures are ignored.
        /// </summary>
        private void RunOnUi(Action act)
        {
            if (act == null) return;
            try
            {
                if (Dispatcher.CheckAccess()) { act(); return; }
                // The cast to Delegate selects the BeginInvoke(priority, Delegate) overload.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Delegate)act);
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the combo from FrameTemplate.ListLocal. When force is false and the library
        /// signature matches the last rebuild, it only refreshes the hint line.
        /// </summary>
        private void RefreshTemplates(bool force)
        {
            if (_tplCombo == null) return;
            try
            {
                string sig = FrameTemplate.LibrarySignature();
                if (!force && _tplSig != null && string.Equals(_tplSig, sig, StringComparison.Ordinal))
                {
                    UpdateTplHint();
                    return;
                }

                // Read before Items.Clear, which drops the selection; with nothing selected, as on
                // first open, the name saved in preferences is used instead.
                string prev = SelectedTemplateName();
                var pref = PreferencesService.Current;
                if (string.IsNullOrEmpty(prev) && pref != null) prev = pref.FrameTemplateName;

                var entries = FrameTemplate.ListLocal();
                // Defaults to the first item when the previous name is not found. Example: entries
                // A, B, C with prev "B" give pickIndex 1. With duplicate names, the last match
                // wins.
                int pickIndex = 0;

                _tplCombo.Items.Clear();
                for (int i = 0; i < entries.Count; i++)
                {
                    var e = entries[i];
                    // Null entries are skipped, so pickIndex is taken from Items.Count rather than
                    // i, keeping it aligned with the combo.
                    if (e == null) continue;
                    _tplCombo.Items.Add(new ComboBoxItem { Content = e.Display(), Tag = e });
                    if (!string.IsNullOrEmpty(prev) && string.Equals(e.Name, prev, StringComparison.Ordinal))
                        pickIndex = _tplCombo.Items.Count - 1;
                }
                // An empty list leaves the combo with no selection, and UpdateTplHint then clears
                // the hint.
                if (_tplCombo.Items.Count > 0) _tplCombo.SelectedIndex = pickIndex;

                // Stored only after a full rebuild, so a later unforced call with the same
                // signature skips the work.
                _tplSig = sig;
                // Shows a LastError left by listing; an empty LastError leaves the status line
                // unchanged.
                if (!string.IsNullOrEmpty(FrameTemplate.LastError)) _status.Text = FrameTemplate.LastError;
                UpdateTplHint();
            }
            catch { }
        }

        /// <summary>
        /// Returns the entry stored in the selected item's Tag, or null when nothing is selected or
        /// the Tag is not a FrameTplEntry.
        /// </summary>
        private FrameTplEntry SelectedTemplate()
        {
            try
            {
                var sel = _tplCombo == null ? null : _tplCombo.SelectedItem as ComboBoxItem;
                return sel == null ? null : sel.Tag as FrameTplEntry;
            }
            catch { return null; }
        }

        /// <summary>
        /// Never returns null: gives "" when no template is selected or the entry has no name.
        /// </summary>
        private string SelectedTemplateName()
        {
            var e = SelectedTemplate();
            return e == null ? "" : (e.Name ?? "");
        }

        /// <summary>
        /// Selects the first item whose entry name matches exactly, using ordinal comparison; an
        /// unknown or empty name leaves the selection unchanged.
        /// </summary>
        private void SelectTemplateByName(string name)
        {
            if (string.IsNullOrEmpty(name) || _tplCombo == null) return;
            try
            {
                for (int i = 0; i < _tplCombo.Items.Count; i++)
                {
                    var it = _tplCombo.Items[i] as ComboBoxItem;
                    var e = it == null ? null : it.Tag as FrameTplEntry;
                    if (e != null && string.Equals(e.Name, name, StringComparison.Ordinal))
                    { _tplCombo.SelectedIndex = i; return; }
                }
            }
            catch { }
        }

        // 选中模板的一句话 —— 读不动 / 自带 / 本机那份写清能不能套（★ 标起来）
        private void UpdateTplHint()
        {
            // Checks in order: unreadable, then built-in, each returning early, then content size
            // and missing fields. Either of the last two problems turns the text Warn.
            if (_tplHint == null) return;
            try
            {
                var e = SelectedTemplate();
                if (e == null) { _tplHint.Text = ""; return; }

                if (!e.Readable)
                {
                    _tplHint.Text       = "★ 这份模板读不动：" + (e.Error ?? "未知原因") + " —— 点〔套用到当前图〕会被拦下。";
                    _tplHint.Foreground = Warn;
                    return;
                }
                if (e.IsBuiltin)
                {
                    _tplHint.Text       = "自带这份是「出图时现画」的，没有 dwg，所以不能套到图上。"
                                        + "想让它变成能套的模板：把映射点摆好 →〔标内容区〕→〔存为模板…〕。";
                    _tplHint.Foreground = TextDim;
                    return;
                }

                var sb = new StringBuilder();
                sb.Append("内容区 ").Append(N(e.Cw)).Append("×").Append(N(e.Ch));
                // Example: Cw 420 and Ch 297.04 give "内容区 420×297" and the scaling note; Cw 0
                // gives the "没标" warning.
                bool bad = e.Cw <= 0 || e.Ch <= 0;
                if (bad) sb.Append(" ✗ 没标 —— 能选，但套图时会被拒（不知道图该往哪摆）");
                else     sb.Append("；套用时按它自动缩放：内容 1:1 不动，框等比缩到装得下，标题栏字高跟着框走");

                // A null MissingLabels list counts as zero missing fields.
                int miss = e.MissingLabels == null ? 0 : e.MissingLabels.Count;
                if (miss > 0)
                {
                    bad = true;
                    sb.Append("。★ 缺 ").Append(miss.ToString(CultureInfo.InvariantCulture))
                      .Append(" 个字段：").Append(string.Join("、", e.MissingLabels.ToArray()))
                      .Append("（套上去这些格子会留空，不报错）");
                }
                _tplHint.Text       = sb.ToString();
                _tplHint.Foreground = bad ? Warn : TextDim;
            }
            catch { }
        }

        /// <summary>
        /// Formats with at most one decimal and a dot separator, e.g. 420.5 gives "420.5" and 297.0
        /// gives "297".
        /// </summary>
        private static string N(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Refreshes the hint, then saves the entry name to preferences only when it differs from
        /// the stored one, so the reselection after each rebuild does not rewrite the file.
        /// </summary>
        private void TplCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                UpdateTplHint();

                var ent = SelectedTemplate();
                // A cleared selection, as during Items.Clear, only updates the hint.
                if (ent == null || string.IsNullOrEmpty(ent.Name)) return;

                var pref = PreferencesService.Current;
                if (pref == null) return;
                if (string.Equals(pref.FrameTemplateName, ent.Name, StringComparison.Ordinal)) return;

                pref.FrameTemplateName = ent.Name;
                PreferencesService.Save();
            }
            catch { }
        }

        // 点按钮 → 命令串发进 CAD（活要在 CAD 那边做）→ 关本窗口 → CAD 做完再弹回来
        private Button CmdButton(string text, double width, string tip, string cmd, string doing)
        {
            // The command and status strings are captured by the click lambda; RunFrameCmd decides
            // whether to close or report.
            var btn = MakeButton(text, width, Neutral, TextMain);
            btn.ToolTip = tip;
            btn.Click += (s, e) => RunFrameCmd(cmd, doing);
            return btn;
        }

        /// <summary>
        /// Guards run in order: license, active document, no command already running. For apply, it
        /// also checks the selected entry and passes its name through
        /// CommandsFrame.PendingTemplateName before sending the command.
        /// </summary>
        private void RunFrameCmd(string cmd, string doing)
        {
            if (string.IsNullOrEmpty(cmd)) return;
            if (IsExpiryBlocked()) { _status.Text = "授权已过期，续期后自动恢复。请联系林工续期"; return; }

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { _status.Text = "需要先打开一张图纸（DWG）"; return; }
            if (CommandsFrame.IsCmdActive())
            { _status.Text = "CAD 正在执行另一条命令 —— 先按 ESC 结束它，再点这个按钮。"; return; }

            // Example: "LORVITOR_FRAME_FILL " gives "LORVITOR_FRAME_FILL"; the token is used both
            // for the apply check and for matching in the reopen hook.
            string token = FirstToken(cmd);

            // 套用：先检查选中的模板能不能套，把名字记下给命令用，再发命令
            bool isApply = string.Equals(token, "LORVITOR_FRAME_TPL_APPLY", StringComparison.OrdinalIgnoreCase);
            if (isApply)
            {
                var ent = SelectedTemplate();
                if (ent == null) { _status.Text = "先在上面「模板」里选一份。"; return; }
                // Built-in entries have no dwg behind them, so apply is refused here before any
                // command is sent.
                if (ent.IsBuiltin)
                {
                    _status.Text = "「插件自带（A4 横）」是出图时现画的，套不到图上；要套请先把它存成你自己的模板（点〔存为模板…〕）。";
                    return;
                }
                if (!ent.Readable)
                { _status.Text = "这份模板读不动，不能套：" + (ent.Error ?? "未知原因"); return; }

                CommandsFrame.PendingTemplateName = ent.Name ?? "";
            }

            // Returns false when no hook could be attached; the window then stays open and shows
            // the doing text instead of closing.
            bool reopen = ArmReopen(token);          // 得先武装好，命令一发出去就可能已经跑完

            // Moves keyboard focus to the drawing view before the command starts; a failure here
            // is ignored.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            try { doc.SendStringToExecute(cmd, /*activate*/ true, /*wrap*/ false, /*echo*/ false); }
            catch (Exception ex)
            {
                // Detaches the hook so it does not wait for a command that never started.
                UnarmReopen();
                // PendingTemplateName is the only hand-off of the chosen template to
                // LORVITOR_FRAME_TPL_APPLY. It is reset on failure so a later apply cannot pick up
                // a stale name.
                if (isApply) CommandsFrame.PendingTemplateName = "";
                _status.Text = "没能启动命令：" + ex.Message;
                return;
            }

            // Closes only when a hook is armed, because that hook is what brings the dialog back.
            if (reopen) { try { Close(); } catch { } }
            else _status.Text = doing;
        }

        // 武装「命令一做完就把窗开回来」：按命令名认是不是发出去的那条；
        // 连着 8 条都不是就摘掉钩子不再等。
        private bool ArmReopen(string cmdToken)
        {
            // Attaches a CommandEnded handler to the active document that counts ended commands.
            // The first matching command, or the eighth ended command of any kind, detaches it,
            // and only a match queues ShowOnce on the UI thread.
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null || string.IsNullOrEmpty(cmdToken)) return false;
                // Captured while the window is alive, so the handler can still queue work on the
                // UI thread after this window has closed.
                var ui = Dispatcher;
                // Drops any hook left from an earlier press, even one on another document.
                UnarmReopen();
                int seen = 0;
                // Declared as null first so the delegate can refer to itself when it unsubscribes.
                CommandEventHandler h = null;
                h = delegate(object s, CommandEventArgs e)
                {
                    try
                    {
                        seen++;
                        bool ours = IsSameCommand(e == null ? null : e.GlobalCommandName, cmdToken);
                        // Example: seven unrelated commands return here; on the eighth, seen is 8,
                        // and the hook detaches without reopening.
                        if (!ours && seen < 8) return;

                        try { doc.CommandEnded -= h; } catch { }
                        // Clears the static only if no newer hook has replaced this one.
                        if (ReferenceEquals(_reopenHook, h)) _reopenHook = null;
                        if (!ours) return;

                        if (ui == null) return;
                        // Queued so ShowOnce, which blocks until the new window closes, runs after
                        // this CommandEnded handler has returned.
                        ui.BeginInvoke(DispatcherPriority.Background, (Action)(delegate
                        {
                            // Uses the talk sink of the instance that armed the hook.
                            try { FrameTemplateDialog.ShowOnce(_talk); } catch { }
                        }));
                    }
                    catch { }
                };
                doc.CommandEnded += h;
                _reopenHook    = h;
                _reopenHookDoc = doc;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Removes the stored hook from the document it was attached to, and clears both statics
        /// even if the removal throws.
        /// </summary>
        private static void UnarmReopen()
        {
            try { if (_reopenHook != null && _reopenHookDoc != null) _reopenHookDoc.CommandEnded -= _reopenHook; }
            catch { }
            _reopenHook    = null;
            _reopenHookDoc = null;
        }

        /// <summary>
        /// Trims the string and cuts it at the first space. Example: " LORVITOR_FRAME_FIELDS "
        /// gives "LORVITOR_FRAME_FIELDS"; null or empty gives "".
        /// </summary>
        private static string FirstToken(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) return "";
            string s = cmd.Trim();
            int p = s.IndexOf(' ');
            return p > 0 ? s.Substring(0, p) : s;
        }

        // 全局命令名可能带前缀（"xxx.命令名"）—— 句点前若有缀再比一次
        private static bool IsSameCommand(string got, string want)
        {
            // Null or empty names never match, so a missing GlobalCommandName only counts toward
            // the eight-command limit.
            if (string.IsNullOrEmpty(got) || string.IsNullOrEmpty(want)) return false;
            if (string.Equals(got, want, StringComparison.OrdinalIgnoreCase)) return true;
            // Example: "ACAD.LORVITOR_FRAME_FILL" matches "LORVITOR_FRAME_FILL". The comparison
            // ignores case, matching how command names are compared elsewhere here.
            return got.EndsWith("." + want, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies one or more chosen dwg files into the local library, asking first when a name
        /// already exists. It then rebuilds the list, selects the last imported name, and sums up
        /// the result in the status line.
        /// </summary>
        private void ImportTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (IsExpiryBlocked()) { _status.Text = "授权已过期，续期后自动恢复。请联系林工续期"; return; }

            var dlg = new OpenFileDialog
            {
                Title            = "选一份图框 dwg（图框 + 映射点 + 内容区标记都在里面）",
                Filter           = "AutoCAD 图纸|*.dwg|所有文件|*.*",
                CheckFileExists  = true,
                Multiselect      = true,
            };
            // ShowDialog returns a nullable bool; only true continues, and cancel or close does
            // nothing.
            if (dlg.ShowDialog(this) != true) return;

            int done = 0, skipped = 0;
            var notes = new List<string>();
            string lastName = "";
            foreach (string src in dlg.FileNames)
            {
                // The library name is the file name without extension, so "A3横.dwg" is stored as
                // "A3横".
                string name = Path.GetFileNameWithoutExtension(src);
                if (File.Exists(FrameMeta.LocalDwg(name)))
                {
                    var r = MessageBox.Show(this,
                        "库里已经有一份叫「" + name + "」的模板。\n\n"
                        + "继续 = 用这份 dwg 换掉原来那份（原来那份就找不回来了）。\n"
                        + "想两份都留，点「否」，回头把要导的这份改个名再导一次。\n\n要覆盖吗？",
                        "模板重名", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    // Answering No counts the file as skipped and moves to the next one.
                    if (r != MessageBoxResult.Yes) { skipped++; continue; }
                }

                // Returns the entry or null. LastError is read right after each call, so on
                // success a non-empty value is kept as a note and on failure it is the reason
                // given.
                var ent = FrameTemplate.Import(src, name);
                if (ent != null)
                {
                    done++;
                    lastName = name;
                    if (!string.IsNullOrEmpty(FrameTemplate.LastError)) notes.Add("「" + name + "」：" + FrameTemplate.LastError);
                }
                else
                {
                    skipped++;
                    notes.Add("「" + name + "」：" + (FrameTemplate.LastError ?? "导入失败"));
                }
            }

            // Forced so the new files appear even if the signature check would miss them.
            // Selecting the last name runs SelectionChanged, which also saves it to preferences.
            RefreshTemplates(force: true);
            if (!string.IsNullOrEmpty(lastName)) SelectTemplateByName(lastName);

            // Example: three files, two imported and one declined, give "导入完成：成功 2 份，跳过 1 份".
            string msg = "导入完成：成功 " + done.ToString(CultureInfo.InvariantCulture) + " 份";
            if (skipped > 0) msg += "，跳过 " + skipped.ToString(CultureInfo.InvariantCulture) + " 份";
            _status.Text = notes.Count > 0 ? msg + " —— " + string.Join("；", notes.ToArray()) : msg;
        }

        private void OpenTplFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // OpenFolder reports success as a bool; on false the reason comes from LastError.
                if (FrameTemplate.OpenFolder()) _status.Text = "已打开模板文件夹。";
                else                            _status.Text = "打不开：" + (FrameTemplate.LastError ?? "未知原因");
            }
            catch (Exception ex) { _status.Text = "打不开：" + ex.Message; }
        }

        private static bool IsExpiryBlocked()
        {
            // An exception while checking the license counts as not expired.
            try { return LicenseService.IsExpiredNow; } catch { return false; }
        }

        // ---------- 样式 ----------

        private static readonly Brush Bg         = new SolidColorBrush(Color.FromRgb(33,  40,  48));
        /// <summary>
        /// Static brushes shared by every instance; Bg is also the disabled background in
        /// MakeButton.
        /// </summary>
        private static readonly Brush PanelBg    = new SolidColorBrush(Color.FromRgb(30,  37,  48));
        private static readonly Brush BorderClr  = new SolidColorBrush(Color.FromRgb(58,  66,  80));
        private static readonly Brush TextMain   = new SolidColorBrush(Color.FromRgb(230, 237, 243));
        private static readonly Brush TextDim    = new SolidColorBrush(Color.FromRgb(148, 163, 184));
        private static readonly Brush Accent     = new SolidColorBrush(Color.FromRgb( 45, 212, 191));
        private static readonly Brush Neutral    = new SolidColorBrush(Color.FromRgb( 58,  66,  80));
        private static readonly Brush Hover      = new SolidColorBrush(Color.FromRgb(107, 115, 128));
        private static readonly Brush Warn       = new SolidColorBrush(Color.FromRgb(245, 158,  11));
        /// <summary>
        /// Text colour MakeButton uses for a disabled button.
        /// </summary>
        private static readonly Brush DisabledInk = new SolidColorBrush(Color.FromRgb(74,  84,  98));

        // 下拉项固定浅底黑字，悬停换浅蓝底
        private static Style MakeComboItemStyle()
        {
            // Builds a new style on each call; it keeps item text black on a light background,
            // even inside the dark window.
            var style = new Style(typeof(ComboBoxItem));
            style.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.Black));
            style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(250, 250, 250))));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 2, 4, 2)));
            // Applies while the item is highlighted by mouse or keyboard, and reverts when it is
            // not.
            var hover = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(201, 215, 232))));
            hover.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.Black));
            style.Triggers.Add(hover);
            return style;
        }

        // 禁用时换暗底灰字；鼠标移上去变亮
        private static Button MakeButton(string text, double width, Brush bg, Brush fg)
        {
            // bg and fg are captured by the handlers below, so enable, hover and leave all restore
            // the colours passed in here.
            var btn = new Button
            {
                Content   = text,
                Width     = width,
                Height    = 26,
                Margin    = new Thickness(0, 0, 6, 0),
                Background = bg,
                Foreground = fg,
                BorderThickness = new Thickness(0),
                Cursor     = Cursors.Hand,
                Padding    = new Thickness(0),
                FontSize   = 12,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment   = VerticalAlignment.Center,
            };
            // On every enable change the colours are reset, so a button disabled while hovered
            // does not keep the hover colour.
            btn.IsEnabledChanged += (s, e) =>
            {
                if (btn.IsEnabled) { btn.Background = bg;    btn.Foreground = fg;        }
                else               { btn.Background = Bg;    btn.Foreground = DisabledInk; }
            };
            // Hover is ignored while disabled, so disabled buttons keep their dim colours.
            btn.MouseEnter += (s, e) => { if (btn.IsEnabled) { btn.Background = Hover; btn.Foreground = TextMain; } };
            btn.MouseLeave += (s, e) => { if (btn.IsEnabled) { btn.Background = bg;    btn.Foreground = fg;       } };
            return btn;
        }
    }
}
