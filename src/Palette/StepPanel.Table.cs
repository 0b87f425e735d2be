/*
 * Builds the step panel's controls: the pre-step toggle row, the hardware-pick note, the reorder
 * bar, the shared receipt area, the diagnosis page and the merged step table. The pre-step
 * checkbox remembers manual choices per step number in _preUser. ApplyPreDefault re-derives the
 * checkbox only when the next step number changes, and _preSilent keeps its own changes from being
 * recorded as user choices. RefreshTable joins steps scanned from the drawing with steps read from
 * the plan, keyed by step number, then rebuilds every row. Action buttons are collected in
 * _actBtns and row flip buttons in _rowBtns, so each group can be locked together while a command
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Peltaren.Services;

namespace Peltaren.Palette
{
    /// <summary>
    /// 「分步出图面板」。
    ///
    /// 仍然是原生控件、原生操作。所有动作复用 <see cref="StepAssembly"/>，面板按钮执行的
    /// 与命令行动词一致，**不会和命令版行为分叉**。
    /// </summary>
    public partial class StepPanel : UserControl
    {
        #region 前置步骤开关

        /// <summary>「分步出图」那张卡底下的□ 行：开关本身 + 一句白话 + ⓘ 逐条说明。</summary>
        private FrameworkElement BuildPreStepRow()
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(26, 4, 0, 0) };
            row.Children.Add(new TextBlock
            {
                Text = "本 步",
                FontSize = 11.5,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
            });
            // Stored in a field. RefreshPreState, MarkPreTouched and ApplyPreDefault all check it
            // for null, so they do nothing until this row has been built.
            _chkPre = new CheckBox
            {
                Content = "前置步骤",
                FontSize = 11.5,
                Margin = new Thickness(0, 0, 10, 0),
                IsChecked = false,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
            };
            // 手动改过的值记在按步号记的字典里。
            // 改完顺手刷一遍状态行 —— 不等下一次「出图」，用户立刻看见「这一步算前置还是组合」。
            _chkPre.Checked += (a, b) => { MarkPreTouched(); RefreshPreState(); };
            // Both directions are hooked, so unticking is remembered as well. Setting IsChecked
            // from code also raises these events, which is why MarkPreTouched checks _preSilent.
            _chkPre.Unchecked += (a, b) => { MarkPreTouched(); RefreshPreState(); };
            row.Children.Add(_chkPre);
            // The status line that RefreshPreState rewrites. It is created before the first
            // refresh, because RefreshPreState returns at once while it is null.
            _preState = new TextBlock
            {
                FontSize = 10.5,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
            };
            row.Children.Add(_preState);
            row.Children.Add(LorvitorPaletteKit.HelpIcon(
                "勾上 = 前置步骤：这一步**专门给选中的板装杆**，别的一件都不装。\n" +
                "  · 杆按「参数 → 五金拉出距离」拔出来\n" +
                "  · 豆孔到杆画一条虚线\n" +
                "  · 锁扣、木塞这一步不显示（组合那一步才装）\n" +
                "不勾 = 组合步：杆回到孔里（不拔出）。\n" +
                "  · 杆帽到对方板的杆孔画一条虚线\n" +
                "  · 锁扣按五金拉出距离外移，木塞照常装\n" +
                "★ 这个勾写进图上那行「第N步」，换序 / 删步 / 转翻都跟着走。\n" +
                "★ 勾上前置步骤时**不再声称**「为下一步预装」—— 它自己就是独立的一步，回执里印「前置步骤 · 本步（第 N 步）只给这几块板装杆」。\n" +
                "★ 多件板要一起装杆：生成时在图上**框选/加选**那几块板，编号会一起填进「编号」框 —— 一步就能装完，不用一件一步。同编号的多件板会**一起出、一起摆**。\n" +
                "★ **只要是前置步骤，板就平躺**（豆孔朝世界 +Z），底面共面、沿 +X 一行排开：\n" +
                "  · 板上有杆且方向一致 ⇒ 按**杆轴**转平（这就是豆孔那一面朝上）\n" +
                "  · 板上没杆、或几根杆方向打架 ⇒ 按**板的大面**（最薄方向）兜底转平 —— 这两种情形没有正反可言，躺平就是这一步要的\n" +
                "  · 本来就朝上的板**一个字节都不转**\n" +
                "  回执里印「转平 X / 本来就朝上 Y / 按大面兜底 Z / 判不出 W 块」，四个数加起来 = 板数。\n" +
                "  · 这时**不画跨板那条虚线**（板已经排开、不再互相接触，那条线失去含义）——孔心圆照画，杆装哪几个孔照样看得清。\n" +
                "★ 请把「要装杆的那几块板」点进来 —— 孔位判不出归属板时会退回离它最近的那块板，但这层兜底**有距离上限**（20 mm）：离这几块板再远的孔，本步**不认、也不造件**。回执照样会印「另有 N 个不在这几块板上、本步没管（不是丢了）」。\n" +
                "★ 你手改过一次的步骤，这次 CAD 里就一直按你改的算，刷新不会给你顶回去。"));
            // Fills the status line at once. Before any step number is known, _preFor is 0, so the
            // text has no step prefix and just reads as a combination step, since the box starts
            // unticked.
            RefreshPreState();
            return row;
        }

        /// <summary>刷状态行：显示「这一步算前置 / 组合」。只改文案，不碰数据。</summary>
        private void RefreshPreState()
        {
            if (_preState == null) return;
            // IsChecked is a nullable bool. Comparing with true treats both null and false as a
            // combination step.
            bool pre = _chkPre != null && _chkPre.IsChecked == true;
            // Example: _preFor = 3 gives the prefix "第3步 · ". Zero or negative gives no prefix.
            string head = _preFor > 0 ? "第" + _preFor + "步 · " : "";
            _preState.Text = head + (pre ? "前置步骤（只装杆）" : "组合步（锁扣外移，木塞照常）");
        }

        /// <summary>记下用户手动改过的值（留到这次面板的生命周期结束）。</summary>
        private void MarkPreTouched()
        {
            if (_preSilent) return;                  // 程序自己碰开关时，别记成用户操作
            // With no step number there is no key to store the choice under, so a click before any
            // step is known is not remembered.
            if (_preFor <= 0) return;
            // Keyed by step number, so repeated clicks on the same step overwrite each other and
            // the last state wins.
            _preUser[_preFor] = _chkPre != null && _chkPre.IsChecked == true;
        }

        /// <summary>派生默认值：用户手动定过的按步号优先；否则第 1 步算前置。
        /// 只在「下一步步号」变了的时候重派生一次 —— 轮询 / 刷新 /
        /// 切页都会调到这里，不能每次都把用户刚点的值顶回去。</summary>
        private void ApplyPreDefault(int nextStep)
        {
            if (_chkPre == null) return;
            // Leaves _preFor and the checkbox as they are. The user's current tick survives a
            // refresh that finds no valid next step.
            if (nextStep <= 0) { RefreshPreState(); return; }              // 没有图 / 表不干净
            // Polling and refresh reach here with the same step number. Returning keeps a tick the
            // user has just changed.
            if (_preFor == nextStep) { RefreshPreState(); return; }        // 同一步 = 没有新东西可派生
            bool def;
            // Worked cases: step 1 with no stored entry gives true; step 4 with no stored entry
            // gives false; step 4 with a stored true gives true.
            if (!_preUser.TryGetValue(nextStep, out def))
                def = (nextStep == 1);                                     // 第 1 步 == 前置
            // Updated before the checkbox changes, so the event handlers' RefreshPreState already
            // shows the new step number.
            _preFor = nextStep;
            // The flag marks the coming IsChecked change as coming from code. Without it,
            // MarkPreTouched would store the default as if the user had chosen it, and it would
            // then override later defaults for that step.
            _preSilent = true;
            try
            {
                // Assigned only when different, so no Checked/Unchecked event fires when nothing
                // changes.
                if (_chkPre.IsChecked != def) _chkPre.IsChecked = def;
            }
            finally { _preSilent = false; }
            RefreshPreState();
        }
        #endregion

        #region 选款：搬到「五金定义」面板，这里只剩一句说明

        /// <summary>选款这一行：只显示当前用哪一款，右边的按钮打开五金定义面板。</summary>
        private FrameworkElement BuildHwPickNoteRow()
        {
            var note = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(26, 3, 0, 0) };
            note.Children.Add(new TextBlock
            {
                Text = "选 款",
                FontSize = 11.5,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
            });
            // Kept in a field so RefreshHwPickNote can rewrite the text later.
            _hwPickNote = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                MaxWidth = 330,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
            };
            note.Children.Add(_hwPickNote);
            // Called before the button is added, so the note shows the current pick as soon as the
            // row appears.
            RefreshHwPickNote();
            note.Children.Add(MakeBtn("改 →", 54, OpenHwDefinePanel));
            note.Children.Add(LorvitorPaletteKit.HelpIcon(
                "这一行**只是告诉你现在用哪一款**，在这里改不了（q1025h 起选款搬到「五金定义」面板）。\n" +
                "★ 右边「改 →」＝ 打开五金定义面板（选款 ＋ 选板 ＋ 回填五金 都在那里）。\n" +
                "★ 两块面板读写**同一份**设置 ⇒ 在那边改完，回来按「生 成」用的就是新选的那一款，不用重启。\n" +
                "★ 显示「（都是圆柱示意）」＝ 一样都没选款，与换面板之前的行为一模一样。"));
            return note;
        }

        private void RefreshHwPickNote()
        {
            if (_hwPickNote == null) return;
            // Any exception leaves the note showing its previous text.
            try
            {
                string t = HwPickStore.Describe(HwPartLibrary.RoleReady);
                var stale = HwPickStore.SelectedButNotReady();
                // Example: if SelectedButNotReady returns A and B, the text gets "（其中 A、B
                // 这版还生成不了）" appended after the description.
                if (stale.Count > 0)
                    t += "（其中 " + string.Join("、", stale.ToArray()) + " 这版还生成不了）";   // 选了但这版生成不了
                _hwPickNote.Text = t;
            }
            catch { }
        }

        /// <summary>打开五金定义面板 —— 选款 ＋ 选板 ＋ 回填五金 都在那一块面板里。</summary>
        private void OpenHwDefinePanel()
        {
            try
            {
                // A failure to open is reported in the parameter state line, not thrown out of the
                // click handler.
                HwDefinePanel.ShowPanel();
            }
            catch (Exception ex) { SetParamState("★ 打开五金定义面板失败：" + ex.Message); }
        }

        /// <summary>当前选的款。</summary>
        private HwPartLibrary.Pick ReadHwPick() => HwPickStore.Read();
        #endregion

        #region 调序条（做在板上，不再指路走设置页）

        /// <summary>
        /// 「换序 / 插入」原先做在「设置 → 设计」页里，那只是
        /// 一次「点击 → 新开一页」的**指路**。分步出图必定会有板不合装配师预期、
        /// 必定要换顺序，要他每换一次序跑回设置页再跳一次，是反直觉的。
        /// 现在做在这里，作用于下面那张**同份**表格。
        /// </summary>
        private FrameworkElement BuildStepOrderBar()
        {
            var stk = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 2) };
            stk.Children.Add(new TextBlock
            {
                Text = "调 序",
                Width = 44,
                FontSize = 11.5,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            // Made with MakeActBtn, so the three reorder buttons are locked along with the other
            // action buttons. -1 moves the active row up one place and +1 moves it down one place.
            stk.Children.Add(MakeActBtn("↑ 上移", 56, () => MoveActiveStep(-1)));
            stk.Children.Add(MakeActBtn("↓ 下移", 56, () => MoveActiveStep(+1)));
            stk.Children.Add(MakeActBtn("插 入", 56, () => InsertAtActive()));
            stk.Children.Add(LorvitorPaletteKit.HelpIcon(
                "这三个按钮都作用于「当前选中的那一行」（先在下面清单里点一行，它会亮起来）。\n" +
                "「↑ 上移 / ↓ 下移」= 和上 / 下一行换位置，一次挪一格。\n" +
                "「插 入」= 在选中那一行之后空出一格（表里多一行空的，后面的步骤编号 ＋1）。\n" +
                "★ 想挪得远（比如从第 8 步拖到第 2 步）：直接从行首那个「≡」拖过去。\n" +
                "★ 图上的位置怎么动：换序 = 产物一起搬家；插入 = 只改编号文字、位置不动。\n" +
                "★ 换序 / 插入都是一次一个可撤销操作 —— 做错了按 U 就回去了。"));
            return stk;
        }

        /// <summary>
        /// 动作的回执共用这一块：上面一行状态，下面一个只读的回执框。
        /// 完整回执同时写进命令行。
        /// </summary>
        private FrameworkElement BuildSharedArea()
        {
            var stk = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            _actState = new TextBlock
            {
                FontSize = 11.5,
                Margin = new Thickness(2, 6, 0, 4),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
            };
            stk.Children.Add(_actState);
            // Read-only and not wrapped, with both scrollbars on Auto, so long receipt lines
            // scroll sideways and are not broken. The monospaced font keeps columns in the receipt
            // aligned.
            _receipt = new TextBox
            {
                Height = 112,
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = System.Windows.TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontSize = 11.5,
                FontFamily = new FontFamily("Consolas"),
                Background = LorvitorPaletteKit.Br("#1E2530"),
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
                BorderBrush = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBorder),
                BorderThickness = new Thickness(1),
                Text = "（还没做过动作。完整回执会显示在这里，同时写进命令行。）",
            };
            stk.Children.Add(_receipt);
            return stk;
        }
        #endregion

        #region —— 诊断

        /// <summary>
        /// The two actions sit inside a vertical-only ScrollViewer. Horizontal scrolling is
        /// disabled, so the wrapped descriptions fit the panel width.
        /// </summary>
        private FrameworkElement BuildDiagPage()
        {
            var stk = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            stk.Children.Add(LorvitorPaletteKit.SectionHeader("诊  断",
                "这两件事都属于「先看看、再动手」，所以和「真去改图纸」分开摆，免得误按。\n" +
                "① 诊断：一个字节都不改，只数一数（几块板、几对贴合面、几对对应孔）。\n" +
                "② 预览到图上：画到 PELTAREN_STEP_PREVIEW 层，画之前先清该层，已经生成的第 1、2、3 步一个都不动。\n" +
                "★ 命令行版这两件事就是 -1 与 -2，一行没改。", null, 12.5));
            // Both buttons go through MakeActBtn, so diagnosis and preview are locked together
            // with the other action buttons.
            stk.Children.Add(MakeActRow("1", "诊断（只读）",
                "不改图纸任何字节：数一数找到几块板、几对贴合面、几对对应孔。",
                MakeActBtn("诊 断", 96, DoDiagnose)));
            stk.Children.Add(MakeActRow("2", "预览到图上",
                "把贴合面画到 PELTAREN_STEP_PREVIEW 层（先清后画，不动已生成的步骤）。",
                MakeActBtn("画 到 图 上", 96, DoPreview)));
            var sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            sv.Content = stk;
            return sv;
        }

        /// <summary>
        /// Lays out one numbered action: a badge, a name column 88 wide, then the given control.
        /// The description goes underneath.
        /// </summary>
        private FrameworkElement MakeActRow(string no, string name, string desc, FrameworkElement right)
        {
            var box = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical,
                Margin = new Thickness(0, 4, 0, 4) };
            var line = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var badge = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(3),
                Background = LorvitorPaletteKit.Br("#1E2530"), BorderBrush = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexAccent),
                BorderThickness = new Thickness(1), Margin = new Thickness(2, 0, 6, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new TextBlock { Text = no, FontSize = 11, FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexAccent),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center },
            };
            line.Children.Add(badge);
            line.Children.Add(new TextBlock { Text = name, Width = 88, FontSize = 12,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap });
            line.Children.Add(right);
            box.Children.Add(line);
            // The left margin of 26 equals the badge's 2 + 18 + 6, so the description lines up
            // under the name column.
            box.Children.Add(new TextBlock { Text = desc, FontSize = 11,
                Margin = new Thickness(26, 1, 0, 0), TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim) });
            return box;
        }
        #endregion

        #region —— 小控件工厂

        /// <summary>
        /// An empty or null tip gives a null ToolTip, so no blank tooltip pops up.
        /// </summary>
        private static System.Windows.Controls.TextBox MakeInput(double width, string tip)
        {
            return new TextBox { Width = width, FontSize = 12, Margin = new Thickness(0, 0, 6, 0),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Background = LorvitorPaletteKit.Br("#1E2530"), Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
                BorderBrush = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBorder), BorderThickness = new Thickness(1),
                ToolTip = string.IsNullOrEmpty(tip) ? null : tip };
        }
        private static Button MakeBtn(string text, double width, Action onClick)
        {
            var b = new Button { Content = text, Width = width, Height = 24, FontSize = 12,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = LorvitorPaletteKit.Br("#1E2530"), Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
                BorderBrush = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBorder), BorderThickness = new Thickness(1) };
            // Runs the action inside try, with a null-conditional call. An exception from the
            // action goes no further than this click handler.
            b.Click += (s, e) => { try { onClick?.Invoke(); } catch { } };
            return b;
        }
        /// <summary>干活的按钮（调序 / 诊断 / 预览 等）—— 收进 _actBtns，
        /// 有命令在跑的时候一起锁掉，免得「撞命令」。</summary>
        private Button MakeActBtn(string text, double width, Action onClick)
        {
            var b = MakeBtn(text, width, onClick);
            // Registered here so the caller can disable every action button at once while a
            // command is running.
            _actBtns.Add(b);
            return b;
        }

        /// <summary>
        /// Rebuilds the step list from scratch each time it is called. It reads the drawing's
        /// generated step marks and the standalone plan, merges them by step number and adds one
        /// row per step.
        /// </summary>
        private void RefreshTable()
        {
            try
            {
                if (_tblHost == null) return;
                // 表一旦重建，「哪个按钮正亮着」这件事就不再成立 —— 无条件灭掉。
                try { ClearStepFocus(true); } catch { }
                _tblHost.Children.Clear();
                // MakeStepRow fills these lists again for each new row. Clearing them first keeps
                // them from holding controls of rows that were removed.
                _rowBtns.Clear();                                  // 二排按钮每次重建都重挂
                _spRowNos.Clear();
                _spRowBg.Clear(); _spRowSeq.Clear(); _spRowArrow.Clear(); _spRowBlank.Clear();
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active document the table stays empty and only the state line explains
                // why.
                if (doc == null)
                {
                    if (_tblState != null) _tblState.Text = "需要先打开 DWG。";
                    return;
                }
                // Generated steps come from marks found in the drawing's database.
                List<StepAssembly.StepMark> done = StepAssembly.ScanStepsOnDrawing(doc.Database);
                // 读数只用**独立读取**（不碰命令壳里那份共享缓存、不写回）。
                StepPlanData fileData = StepPlan.LoadStandalone(doc.Database);
                // A non-empty LastReadError counts as a failed read. Null is turned into "" so the
                // Length check below holds.
                string fileErr = StepPlan.LastReadError ?? "";
                bool fileBad = fileErr.Length > 0;

                // 图上扫出来的「做出来了的」和表里计划的「要做的」，按步号合成一张总账，
                // 谁是谁在状态列点明，不再让装配师自己头脑里对表。
                var byNo = new Dictionary<int, StepView>();
                // Drawing marks go in first. Numbers of zero or below are skipped, and a repeated
                // number keeps the later mark.
                foreach (var m in done)
                {
                    if (m == null || m.No <= 0) continue;
                    byNo[m.No] = new StepView { No = m.No, Keys = m.KeysText ?? "", Done = true };
                }
                // The plan is merged only when it was read without error and holds steps. On a bad
                // read the table lists only the generated steps.
                if (!fileBad && fileData != null && !fileData.IsEmpty)
                {
                    foreach (var r in fileData.Steps)
                    {
                        if (r == null) continue;
                        string keys = StepAssembly.FormatKeys(r.Keys, "+");
                        // Example: the drawing has step 2 with no keys and the plan has step 2
                        // with keys "A+B". The row becomes Plan and Done with keys "A+B". Keys
                        // already on the drawing are kept. A step found only in the plan gets a
                        // new row with Done false.
                        if (byNo.TryGetValue(r.No, out var v))
                        {
                            v.Plan = true;
                            if (v.Keys.Length == 0) v.Keys = keys;
                            if (v.Note.Length == 0) v.Note = r.Note ?? "";   // 图上没有备注信息 ⇒ 读表
                        }
                        else byNo[r.No] = new StepView { No = r.No, Keys = keys, Plan = true, Note = r.Note ?? "" };
                    }
                }
                var views = new List<StepView>(byNo.Values);
                // Sorted ascending by step number, so row position follows step order.
                views.Sort((a, b) => a.No.CompareTo(b.No));        // 按步号排

                if (_tblState != null)
                {
                    var sb = new StringBuilder();
                    if (fileBad)
                    {
                        sb.AppendLine("★ 表读不出来：" + fileErr);
                        sb.AppendLine("  本次只列图上已生成的步骤，没动它一个字节。");
                    }
                    if (views.Count == 0)
                    {
                        sb.AppendLine("图上还没生成过步骤，表里也是空的（这不算错误）。");
                        sb.Append("  该做什么：在「分  步」页按「生成这一步」，或在命令行编表（-5）。");
                    }
                    else
                    {
                        int nDone = 0, nPlan = 0;
                        // A step can be both generated and planned, so the two counts may add up
                        // to more than the rows. Example: generated {1,2} and planned {2,3} gives
                        // 2, 2 and 3 rows.
                        foreach (var v in views) { if (v.Done) nDone++; if (v.Plan) nPlan++; }
                        sb.AppendLine("图上已生成 " + nDone + " 步；表里计划 " + nPlan + " 步；这里按步号并成 " + views.Count + " 行。");
                        sb.Append("  带左竖条、写着［已生成］的 = 图上真做过了；只写［还没做］的 = 表里的计划。");
                        if (nDone == 0) { sb.AppendLine(); sb.Append("  ★ 但图上一步都还没生成过 —— 现在按「出线稿」没东西可出；先按「生成这一步」做一步（= 命令行 -3）。"); }
                    }
                    _tblState.Text = sb.ToString();
                }

                for (int i = 0; i < views.Count; i++)
                {
                    var v = views[i];
                    // Pos is the 1-based place in the sorted list. It differs from No when numbers
                    // have gaps: steps 1 and 3 get Pos 1 and 2.
                    v.Pos = i + 1;
                    // Blank marks a planned step that has not been generated and has no keys, that
                    // is, an empty slot in the plan.
                    v.Blank = v.Plan && !v.Done && string.IsNullOrEmpty(v.Keys);
                    _tblHost.Children.Add(MakeStepRow(v));
                }
                // Runs after every row exists, so the row marking can see the whole table.
                MarkStepRows();
            }
            catch (Exception ex)
            {
                // A refresh failure is shown in the state line. Writing that text is itself
                // wrapped, so the handler cannot throw.
                try { if (_tblState != null) _tblState.Text = "★ 刷新失败：" + ex.Message; } catch { }
            }
        }

        /// <summary>「转 X / 转 Y」：每点一次把这一步整体转 90°，
        /// 连点回原位。</summary>
        /// <param name="axisName">图纸上的旋转轴（供人读）。</param>
        /// <param name="whichEdge">转的是哪一条折线（供人读）。</param>
        private Button MakeFlipBtn(StepView v, bool aroundY, string axisName, string whichEdge)
        {
            // Formatted with the invariant culture, so 90.0 always shows as "90" whatever the
            // system locale.
            string ang = 90.0.ToString("0.##", CultureInfo.InvariantCulture);
            // The lambda captures this row's view. A click passes its step number, its generated
            // flag and the chosen axis to DoFlipStep.
            var b = MakeBtn(aroundY ? "转Y" : "转X", 30, () => DoFlipStep(v.No, v.Done, aroundY));
            // The tooltip depends on Done. A planned step that has not been generated gets a note
            // that the button only reports this.
            b.ToolTip = v.Done
                ? "把第 " + v.No + " 步整体转 " + ang + "°（绕" + axisName + "、绕本步产物的包围盒中心 —— 绕组自己的中心转，不会跑出图外）。\n" +
                  "★ 绕" + axisName + "立起来的是" + whichEdge + "方向。\n" +
                  "板副本 + 编号 + 虚线 + 孔心圆 + 步骤标记一起转；板上的孔 / 槽清单也跟着转。\n" +
                  "★ 点一下转一次，连点 4 次回原位。转错了按 U —— 一次转就是一个可撤销的操作。"
                : "图上还没有第 " + v.No + " 步的产物 —— 按下去只会告诉你这件事，不会发命令、也不会写坏任何东西。";
            // Added to _rowBtns, so flip buttons are locked together with the other row buttons
            // during generate or retry. RefreshTable clears this list before rebuilding.
            _rowBtns.Add(b);            // 生成/重试时连二排一起锁
            return b;
        }
        #endregion
    }
}
