/*
 * Runs a docked board-definition palette and two small modal dialogs used alongside it. Open
 * resets all static state, builds the WPF list control inside a PaletteSet, subscribes to the
 * active document's implied-selection event and starts a 200 ms timer. The event handler only
 * flags a change and prefetches the selected ObjectIds, and the timer consumes that flag and
 * prefetch to drive the list highlight. Commit, the control's Cancel, and hiding the palette by
 * its close button all run the same cleanup of focus frame, saved state and regen, and the
 * _committed and _cancelled flags keep onCommit and onCancel from both running. Close unhooks the
 * event, hides the palette and clears every static field, and Open calls it first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using WPBrushes = System.Windows.Media.Brushes;

namespace Peltaren
{
    /// <summary>
    /// 板件定义面板：在列表框里选行；图纸选择集变化时同步列表高亮。
    /// </summary>
    public class BoardDefinePalette
    {
        /// <summary>
        /// Only one palette session lives in these statics at a time; a second Open replaces them
        /// after Close.
        /// </summary>
        private static PaletteSet? _ps;
        private static BoardDefineControl? _ctrl;
        /// <summary>
        /// Fixed identifier passed to the PaletteSet constructor, so every Open uses the same id.
        /// </summary>
        private static readonly Guid PaletteGuid = new Guid("{E5F6A7B8-9C0D-1234-EFAB-345678901235}");
        /// <summary>面板已确定 / 已取消。</summary>
        private static bool _committed;
        /// <summary>
        /// The three exit paths read these two flags so that commit and cancel stay mutually
        /// exclusive.
        /// </summary>
        private static bool _cancelled;
        /// <summary>图纸选择集是否变化：ImpliedSelectionChanged 置位，定时器消费。</summary>
        private static bool _pickDirty;
        /// <summary>ImpliedSelectionChanged 触发时预读的选择集，定时器优先使用；
        /// 用 _hasPendingPick 区分"还没预取过"。</summary>
        private static ObjectId[]? _pendingPick;
        /// <summary>
        /// Needed because a null _pendingPick can't tell "no prefetch yet" apart; only a successful
        /// read sets it, so a failed read at event time leaves the timer to read the selection
        /// itself.
        /// </summary>
        private static bool _hasPendingPick;
        /// <summary>挂了 ImpliedSelectionChanged 的文档。</summary>
        private static Document? _hookedDoc;

        /// <summary>
        /// Session entry point: db and boards are captured by the commit, cancel and timer
        /// closures, which pass them to RestoreState on every exit path.
        /// </summary>
        internal static void Open(Database db, Editor ed, List<CommandsBoardDefine.DefineBoard> boards,
            int startSeq, bool editExisting,
            Action<BoardDefineControl> onCommit, Action onCancel)
        {
            // Tears down any previous session first; its timer then sees _ps replaced and stops on
            // its next tick.
            try { Close(); } catch { }
            _committed = false; _cancelled = false;
            _lastPickKey = ""; _pickDirty = false;
            // Clearing _warnedUnreadable lets the first unreadable selection in this session be
            // reported again.
            _pendingPick = null; _hasPendingPick = false; _warnedUnreadable = false;

            _ctrl = new BoardDefineControl(db, boards, startSeq, editExisting);
            // 消息输出到命令行。
            _ctrl.Talk = m => { try { ed.WriteMessage("\n" + m); } catch { } };

            // 默认挂载图纸选择集变化事件。
            HookImpliedSelectionChanged(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);

            // The WPF control is wrapped in an ElementHost inside a WinForms UserControl, and that
            // UserControl is what ps.Add receives below.
            var host = new System.Windows.Forms.UserControl { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = System.Drawing.Color.FromArgb(33, 40, 48) };
            var eh = new System.Windows.Forms.Integration.ElementHost { Child = _ctrl, Dock = System.Windows.Forms.DockStyle.Fill, BackColorTransparent = false };
            host.Controls.Add(eh);

            var ps = new PaletteSet(editExisting ? "板件定义 · 编辑已有（编号/工艺名/材料）" : "板件定义（编码+工艺名+材料）", "PELTAREN_BOARD_DEFINE", PaletteGuid)
            {
                Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowCloseButton,
                MinimumSize = new System.Drawing.Size(560, 420),
                Size = new System.Drawing.Size(720, 560),
                TitleBarLocation = PaletteSetTitleBarLocation.Left,
            };
            // The set stays hidden while the helper calls run and the page is added, and is shown
            // only afterwards; each helper call is wrapped so a failure there doesn't stop the
            // palette from opening.
            ps.Visible = false;
            _ps = ps;
            try { Palette.LorvitorPaletteKit.NoSnap(_ps); } catch { }
            try { Palette.LorvitorPaletteKit.WatchTextFocus(_ps); } catch { }
            ps.Add("板 件 列 表", host);
            ps.Visible = true;
            try { Palette.LorvitorPaletteKit.CenterFloating(_ps); } catch { }
            // 200 ms 轮询：面板可见时按图纸选择集同步列表高亮；面板被关掉时当作取消。
            var watch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            watch.Tick += (s, e) =>
            {
                // A later Open or Close replaces or nulls _ps, so a timer left from an older
                // session stops here instead of acting on the new palette.
                if (_ps == null || _ps != ps) { watch.Stop(); return; }
                if (_ps.Visible && _ctrl != null)
                {
                    // 面板可见 → 按图纸选择集同步列表框高亮
                    bool dirty = _pickDirty;
                    // The flag and prefetch are taken and cleared before syncing, so one selection
                    // change drives at most one forced sync; a change arriving later sets them
                    // again for the next tick.
                    _pickDirty = false;
                    ObjectId[]? pre = null;
                    if (_hasPendingPick) { pre = _pendingPick; _pendingPick = null; _hasPendingPick = false; }
                    try { SyncSelectionFromModel(_ctrl, dirty, pre); } catch { }
                }
                // While visible there is nothing more to do; a hidden palette means the session
                // ended by commit, cancel or the close button.
                if (_ps.Visible) return;
                // 用户 X 掉（既非 commit 也非 cancel）→ 当 cancel
                if (_committed || _cancelled) { watch.Stop(); return; }
                // Reached when the palette is hidden but neither flag is set; it runs the same
                // cleanup as the Cancel handler and stops the timer first so it can't run twice.
                _cancelled = true; watch.Stop();
                try { _ctrl?.ClearAllRowHidden(); } catch { }
                try { CommandsBoardDefine.EraseFocusFrame(db); } catch { }
                try { CommandsBoardDefine.RestoreState(db, boards); } catch { }
                try { ed.Regen(); } catch { }
                try { onCancel?.Invoke(); } catch { }
            };
            watch.Start();

            _ctrl.Commit += () =>
            {
                if (_cancelled) return;                       // 与 cancel 互斥，cancel 优先
                // Set before the palette is hidden so the timer, seeing Visible false, stops
                // instead of treating it as a close-button cancel.
                _committed = true;
                try { _ctrl?.ClearAllRowHidden(); } catch { }
                try { CommandsBoardDefine.EraseFocusFrame(db); } catch { }
                try { CommandsBoardDefine.RestoreState(db, boards); } catch { }
                try { ed.Regen(); } catch { }
                try { _ps.Visible = false; } catch { }
                // The control is handed over and the static cleared, so the timer stops syncing
                // into it while onCommit still receives the control.
                var committedCtrl = _ctrl; _ctrl = null;
                try { onCommit?.Invoke(committedCtrl!); } catch { }
            };
            _ctrl.Cancel += () =>
            {
                if (_committed) return;                        // commit 已完成，忽略迟到的 cancel
                // Set before hiding for the same reason as _committed in Commit, so the timer
                // stops rather than invoking onCancel a second time.
                _cancelled = true;
                try { _ctrl?.ClearAllRowHidden(); } catch { }
                try { CommandsBoardDefine.EraseFocusFrame(db); } catch { }
                try { CommandsBoardDefine.RestoreState(db, boards); } catch { }
                try { ed.Regen(); } catch { }
                try { _ps.Visible = false; } catch { }
                try { onCancel?.Invoke(); } catch { }
            };
        }

        /// <summary>挂 ImpliedSelectionChanged（先摘掉旧的）。</summary>
        private static void HookImpliedSelectionChanged(Document? doc)
        {
            // Unhooking first means at most one document carries the handler, the one held in
            // _hookedDoc.
            UnhookImpliedSelectionChanged();
            if (doc == null) return;
            // _hookedDoc is recorded only when the subscription succeeded, so Unhook never
            // detaches from a document that wasn't hooked.
            try { doc.ImpliedSelectionChanged += OnImpliedSelectionChanged; _hookedDoc = doc; }
            catch { _hookedDoc = null; }
        }
        private static void UnhookImpliedSelectionChanged()
        {
            try { if (_hookedDoc != null) _hookedDoc.ImpliedSelectionChanged -= OnImpliedSelectionChanged; } catch { }
            _hookedDoc = null;
        }
        /// <summary>
        /// Runs on each selection change in the hooked document; it only records state for the
        /// timer and swallows all errors so the definition flow continues.
        /// </summary>
        private static void OnImpliedSelectionChanged(object? sender, EventArgs e)
        {
            _pickDirty = true;
            _warnedUnreadable = false; // 新的图纸点选重新判断一次是否可读
            try
            {
                // Falls back to the active document when the sender isn't a Document.
                var doc = sender as Document ?? Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                var ids = TryReadImpliedIds(doc);
                // A null result means the read failed; any earlier prefetch is left untouched.
                if (ids != null) { _pendingPick = ids; _hasPendingPick = true; }
            }
            catch { /* 事件不破定义流程 */ }
        }

        /// <summary>读图纸选择集 → ObjectId 数组；读取失败返回 null。</summary>
        private static ObjectId[]? TryReadImpliedIds(Document doc)
        {
            try
            {
                // A non-OK status or a null value is treated as an empty selection; only an
                // exception produces null.
                var psr = doc.Editor.SelectImplied();
                if (psr.Status == PromptStatus.OK && psr.Value != null)
                {
                    var arr = psr.Value.GetObjectIds();
                    // The id array is taken before the selection set is disposed.
                    try { psr.Value.Dispose(); } catch { }
                    return arr;
                }
                // 没有选择集不等于读不到——返回空数组，让定时器照常走 ClearModelHighlight。
                return new ObjectId[0];
            }
            catch { return null; }
        }

        /// <summary>把图纸上现选的板件同步到定义面板列表框：
        /// 变化 → 列表选中并高亮命中板件；清空 → 清高亮；读不到 → 原样保持（只提示一次）。</summary>
        private static string _lastPickKey = "";
        /// <summary>选择集不可读只提示一次。</summary>
        private static bool _warnedUnreadable;
        /// <summary>
        /// Reads from the active document rather than _hookedDoc, and pre, when given, replaces
        /// that read. force comes from the dirty flag, so a selection event always re-renders even
        /// when the handle list matches the last one.
        /// </summary>
        private static void SyncSelectionFromModel(BoardDefineControl ctrl, bool force, ObjectId[]? pre)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            ObjectId[]? ids = pre ?? TryReadImpliedIds(doc);
            // Unreadable: the list keeps its current highlight and the control is told once, until
            // the next selection event clears _warnedUnreadable.
            if (ids == null)
            {
                if (!_warnedUnreadable)
                { _warnedUnreadable = true; try { ctrl.ReportModelPickUnreadable(); } catch { } }
                return;
            }
            // Key is the decimal handle values joined by commas in array order, e.g. handles 0x1A
            // and 0x2B give "26,43"; an empty selection gives "", the same as the reset value of
            // _lastPickKey.
            string key = ids.Length == 0 ? "" : string.Join(",", Array.ConvertAll(ids, x => x.Handle.Value.ToString()));
            if (!force && key == _lastPickKey) return; // 选择集没变化且未置位时不重渲染
            _lastPickKey = key;
            // With _lastPickKey reset to "", an empty selection on an unforced tick is skipped
            // above; once a non-empty selection was shown, clearing it changes the key and clears
            // the highlight here.
            if (key.Length == 0){ try { ctrl.ClearModelHighlight(); } catch { } return; }
            ctrl.SyncFromModelSelection(ids);
        }

        /// <summary>关闭面板并复位全部状态。</summary>
        public static void Close()
        {
            // Unhooking comes first so no selection event records state for a session that is
            // being torn down.
            UnhookImpliedSelectionChanged();
            try { Peltaren.Palette.LorvitorPaletteKit.UnwatchTextFocus(_ps); } catch { }
            try
            {
                // Because _ps is nulled before the timer ticks again, the old timer just stops,
                // and closing this way runs neither the cancel cleanup nor onCancel.
                if (_ps != null) { _ps.Visible = false; _ps = null; }
            }
            catch { }
            _ctrl = null;
            _committed = false; _cancelled = false;
            _lastPickKey = ""; _pickDirty = false;
            _pendingPick = null; _hasPendingPick = false; _warnedUnreadable = false;
        }
    }

    /// <summary>定义单块板件对话框：编码 + 工艺名 + 材料，以及定义后是否隐藏。</summary>
    public class BoardDefineSingleDialog : System.Windows.Window
    {
        private readonly System.Windows.Controls.TextBox _codeBox;
        private readonly System.Windows.Controls.ComboBox _nameBox;
        private readonly System.Windows.Controls.ComboBox _matBox;

        /// <summary>
        /// Read after ShowDialog returns; the editable combos' Text holds either a picked list item
        /// or freely typed text.
        /// </summary>
        public string? ResultCode => _codeBox?.Text;
        public string? ResultName => _nameBox?.Text;
        public string? ResultMaterial => _matBox?.Text;
        private readonly System.Windows.Controls.CheckBox _hideBox;
        /// <summary>定义后隐藏这块板（避免被后续点选/框选误命中）。</summary>
        public bool ResultHide => _hideBox?.IsChecked == true;

        /// <summary>
        /// Shorthand for the full constructor with the hide box unchecked.
        /// </summary>
        public BoardDefineSingleDialog(string defCode, string defName, string defMaterial)
            : this(defCode, defName, defMaterial, false) { }

        public BoardDefineSingleDialog(string defCode, string defName, string defMaterial, bool defHide)
        {
            Title = "定义单块板件";
            Width = 380;
            Height = 300;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 40, 48));
            ResizeMode = ResizeMode.NoResize;

            var stack = new StackPanel { Margin = new Thickness(14) };

            // 编码
            var codeRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 10),
            };
            codeRow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "编码：",
                Foreground = WPBrushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 60,
            });
            _codeBox = new System.Windows.Controls.TextBox
            {
                Text = defCode,
                Width = 220,
                Background = new SolidColorBrush(System.Windows.Media.Colors.White),
                Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black),
                Padding = new Thickness(4, 2, 4, 2),
            };
            codeRow.Children.Add(_codeBox);
            stack.Children.Add(codeRow);

            // 名称
            var nameRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 10),
            };
            nameRow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "工艺名：",
                Foreground = WPBrushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 60,
            });
            _nameBox = new System.Windows.Controls.ComboBox
            {
                Width = 240,
                IsEditable = true,
                Text = defName,
                Background = new SolidColorBrush(System.Windows.Media.Colors.White),
                Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black),
            };
            // The standard roles are only suggestions, because IsEditable lets any name be typed.
            _nameBox.ItemsSource = BoardRoles.StandardRoles;
            nameRow.Children.Add(_nameBox);
            stack.Children.Add(nameRow);

            // 材料
            var matRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 14),
            };
            matRow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "材料：",
                Foreground = WPBrushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 60,
            });
            // A null default material shows as an empty box, while defName is assigned as given.
            _matBox = new System.Windows.Controls.ComboBox
            {
                Width = 240,
                IsEditable = true,
                Text = defMaterial ?? "",
                Background = new SolidColorBrush(System.Windows.Media.Colors.White),
                Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black),
            };
            _matBox.ItemsSource = BoardRoles.AllMaterials;
            matRow.Children.Add(_matBox);
            stack.Children.Add(matRow);

            // 隐藏本块板件
            var hideRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 12),
            };
            // An empty 60-wide label keeps the check box aligned with the input boxes above it.
            hideRow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "",
                Width = 60,
                Foreground = System.Windows.Media.Brushes.White,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            _hideBox = new System.Windows.Controls.CheckBox
            {
                Content = "定义后隐藏这块板（避免被后续点选/框选打到）",
                IsChecked = defHide,
                Foreground = System.Windows.Media.Brushes.White,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 12,
            };
            hideRow.Children.Add(_hideBox);
            stack.Children.Add(hideRow);

            // 按钮区
            var btnRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            var okBtn = new System.Windows.Controls.Button
            {
                Content = "确定",
                Width = 90,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(59, 130, 246)),
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = System.Windows.FontWeights.Bold,
            };
            // Setting DialogResult closes a window opened with ShowDialog and becomes its return
            // value; nothing is validated here, so callers check the result strings themselves.
            okBtn.Click += (s, e) =>
            {
                DialogResult = true;
            };
            var cancelBtn = new System.Windows.Controls.Button
            {
                Content = "取消",
                Width = 80,
                Height = 30,
            };
            UiButton.Skin(cancelBtn, UiBtnKind.Secondary);
            cancelBtn.Click += (s, e) =>
            {
                DialogResult = false;
            };
            btnRow.Children.Add(okBtn);
            btnRow.Children.Add(cancelBtn);
            stack.Children.Add(btnRow);

            Content = stack;
        }
    }

    /// <summary>名称不在标准词表时，让用户从标准词表选一个建立映射（或保留原值不映射）。</summary>
    public class AliasPickDialog : System.Windows.Window
    {
        private readonly System.Windows.Controls.ComboBox _cb;
        /// <summary>
        /// An empty string means keep the original name; otherwise it holds the chosen standard
        /// word. Only OK assigns it, so after cancel it keeps its default.
        /// </summary>
        public string ResultStandard { get; private set; }

        public AliasPickDialog(string freeName)
        {
            Title = "建立名称映射";
            Width = 380;
            Height = 180;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 40, 48));
            ResizeMode = ResizeMode.NoResize;

            var stack = new StackPanel { Margin = new Thickness(14) };
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"「{freeName}」不在标准词表。选对应标准词建映射（原值仍保留）；或选「保留原值」不映射。",
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 224, 77)),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
            });
            // The keep-original option is appended after all standard roles, and SelectedIndex 0
            // preselects the first standard role, or this option when the role list is empty.
            var opts = new List<string>(BoardRoles.StandardRoles) { "保留原值（不建映射）" };
            _cb = new System.Windows.Controls.ComboBox
            {
                Width = 320,
                IsEditable = false,
                ItemsSource = opts,
                SelectedIndex = 0,
                Background = new SolidColorBrush(System.Windows.Media.Colors.White),
                Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black),
            };
            stack.Children.Add(_cb);

            var btnRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0),
            };
            var okBtn = new System.Windows.Controls.Button
            {
                Content = "确定", Width = 90, Height = 30, Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(59, 130, 246)),
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = System.Windows.FontWeights.Bold,
            };
            okBtn.Click += (s, e) =>
            {
                // 取值收口在确定时（关闭前）
                var sel = _cb.SelectedItem as string;
                // Prefix matching maps the keep-original entry to "": picking the last item yields
                // "", while picking a role returns that role's text.
                ResultStandard = sel != null && sel.StartsWith("保留原值") ? "" : sel;
                DialogResult = true;
            };
            var cancelBtn = new System.Windows.Controls.Button { Content = "取消", Width = 80, Height = 30 };
            UiButton.Skin(cancelBtn, UiBtnKind.Secondary);
            cancelBtn.Click += (s, e) => { DialogResult = false; };
            btnRow.Children.Add(okBtn);
            btnRow.Children.Add(cancelBtn);
            stack.Children.Add(btnRow);

            Content = stack;
        }
    }
}
