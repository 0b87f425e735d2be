/*
 * Shows an editing panel for a set of board entities in the drawing. It builds its WPF layout in
 * code and keeps one DefineRowVm per row in Rows. In new-definition mode each board starts as its
 * own row; when editing existing definitions, boards that share a number start as one row. Grid
 * selection, checkboxes and picks made in the model set the row flags IsPicked, IsChecked and
 * IsCurrentRow. RefreshFocus then turns the highlighted rows into focus groups, passes them to
 * CommandsBoardDefine.ApplyFocus and regenerates the drawing. Bulk row rebuilds run with _loading
 * set, which suppresses SelectionChanged and the other guarded handlers; each such path calls
 * RefreshFocus itself afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Peltaren.Services;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren
{
    /// <summary>「板件定义」内嵌 WPF 面板（嵌进 CAD 自己的浮动面板里，DataGrid + 板块高亮）。
    /// 面板非模态：点「确定并写入」/「取消」通过事件交回调用方。
    /// 点表格某行 → CAD 里这一组板件全部实心、其余板半透明淡出；
    /// 反向：在 CAD 里点选一块板 → 表格自动跳到它所在的那一行。
    /// </summary>
    public partial class BoardDefineControl : UserControl
    {
        /// <summary>
        /// Drawing database that every row's ObjectIds belong to; visibility edits in SetRowHidden
        /// open their transactions on it.
        /// </summary>
        private readonly Database _db;
        /// <summary>
        /// Full board list supplied by the caller; rows are built from it once, and it is passed
        /// unchanged to every ApplyFocus call alongside the focus set.
        /// </summary>
        private readonly List<CommandsBoardDefine.DefineBoard> _boards;
        /// <summary>
        /// Chooses between the two modes: true keeps existing numbers and groups by number, false
        /// renumbers positions from 01 after every reorder.
        /// </summary>
        private readonly bool _editExisting;
        private TextBox _prefixBox;
        private DataGrid _grid;
        private DataGridTemplateColumn _eyeCol;
        private TextBlock _status;
        /// <summary>
        /// Re-entrancy guard: while true, SelectionChanged, RefreshFocus, SetRowHidden,
        /// ApplySeqConflict and SyncFromModelSelection do nothing, so bulk edits to Rows don't
        /// trigger per-item refreshes.
        /// </summary>
        private bool _loading;
        private Button _undoBtn;

        /// <summary>一次「把编号改成已有号」= 把原来挂着那个号的行的编号清空。
        /// 本栈记下每次这样的操作前的值，可逐次撤销（面板内「撤销改号」）。
        /// 只覆盖面板上、尚未「确定并写入」的改动。</summary>
        private sealed class SeqUndo
        {
            /// <summary>
            /// Label shown in the undo status text, e.g. "编号 05" for a conflict on number 05.
            /// </summary>
            public string What = "";
            /// <summary>
            /// Parallel to OldSeqs: OldSeqs[i] is the number Rows[i] had before the conflict; index
            /// 0 is always the row the user edited, the rest are the rows whose numbers were
            /// cleared.
            /// </summary>
            public readonly List<DefineRowVm> Rows = new List<DefineRowVm>();
            public readonly List<string> OldSeqs = new List<string>();
        }
        /// <summary>
        /// Newest conflict on top, so each undo reverts the latest one; merge and split empty it
        /// because they remove row objects that entries would still point at.
        /// </summary>
        private readonly Stack<SeqUndo> _seqUndo = new Stack<SeqUndo>();
        /// <summary>
        /// Header data read from the drawing; replaced only when a reload reports no read error.
        /// </summary>
        private BomHeaderData _hdr;
        /// <summary>
        /// Set in BeginningEdit for the number column and consumed (then cleared) in
        /// CellEditEnding, so the pre-edit number survives until the new value is known.
        /// </summary>
        private DefineRowVm _editingRow;
        private string _editingOldSeq;

        /// <summary>向命令行输出提示（由调用方设置）。</summary>
        internal Action<string> Talk;

        /// <summary>
        /// Used both as the number column's header and by IsSeqColumn to recognise that column, so
        /// the conflict hook only fires on it.
        /// </summary>
        private const string SeqColumnHeader = "序号(编号)";

        private void EditCompanyInfo()
        {
            BomHeaderEntry.EditCompanyInfo(_db, s => AfterHeaderEdit(s, "公司信息"));
        }
        private void EditProductInfo()
        {
            BomHeaderEntry.EditProductInfo(_db, s => AfterHeaderEdit(s, "产品信息"));
        }
        /// <summary>
        /// Callback for the header editors: an empty message means the edit was cancelled, anything
        /// else is shown as-is and echoed through Talk.
        /// </summary>
        private void AfterHeaderEdit(string msg, string what)
        {
            if (Talk != null) Talk(msg);
            var h = BomHeader.LoadStandalone(_db);
            // LastReadError is read right after LoadStandalone, so the check refers to this load;
            // on failure the previous _hdr stays in use.
            if (string.IsNullOrEmpty(BomHeader.LastReadError)) _hdr = h;   // 读失败时保留原 _hdr，别里外不一
            _status.Text = string.IsNullOrEmpty(msg) ? "[" + what + "] 已取消，未改动。" : msg;
        }

        /// <summary>结果前缀（点「确定并写入」时读取）。</summary>
        public string ResultPrefix => _prefixBox?.Text;
        /// <summary>点「确定并写入」时触发（由 CommandsBoardDefine 订阅）。</summary>
        public event Action Commit;
        /// <summary>点「取消」时触发。</summary>
        public event Action Cancel;

        /// <summary>
        /// Bound as the grid's ItemsSource; its order is the display order, and in new-definition
        /// mode ReorderRows derives every number from it.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<DefineRowVm> Rows { get; } =
            new System.Collections.ObjectModel.ObservableCollection<DefineRowVm>();

        /// <summary>
        /// Builds the layout top to bottom, loads the rows, then reads the header; startSeq only
        /// feeds the initial numbering in BuildInitialRows.
        /// </summary>
        internal BoardDefineControl(Database db, List<CommandsBoardDefine.DefineBoard> boards,
            int startSeq, bool editExisting)
        {
            _db = db;
            _boards = boards;
            _editExisting = editExisting;
            Background = new SolidColorBrush(Color.FromRgb(0x21, 0x28, 0x30));

            // Six layout rows; only row 3 (the DataGrid) is star-sized, so the grid takes whatever
            // height the fixed rows leave.
            var root = new Grid { Margin = new Thickness(12) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 说明
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 前缀
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 合并勾选工具条
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 状态
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 按钮

            // The intro text differs by mode: the edit-existing text says numbers are kept, the
            // new-definition text explains which rows get checkboxes.
            var intro = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(0x9a, 0xa5, 0xb0)),
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
                Text = (editExisting
                    ? "【编辑已有】图上定义过的板件已按编号还原：同编号的板合成一行（件数 = 组内实体数）。编号一律保留、不重排，只改你要改的字段。"
                    : "同规格+同材料的板已自动排在一起：重复的行前面带勾选格（可能是同号候选），独一规格行无格。"
                    + "可互换的板勾选后「合并为同号」；镜像/孔位不同、或材料不同的板即使同规格也不能合并，保持分开编号。")
                    + "工艺名 / 材料 / 序号【单击即可输入】（不用双击）；"
                    + "工艺名选标准词或自由填，非标准词自动建别名。"
                    + "【改编号会撞号】把一行的编号改成已经有人在用的号 ⇒ 原来那个号所在的行「编号被清空」（那一行还在表里、件数不变，只是没号了，等你自己再给它一个新号；不会自动合并）；在点「确定并写入」之前随时可以点底部「撤销改号」退回去。"
                    + "点行 → CAD 中该组所有板高亮（其余半透明淡出）；在 CAD 里点一块板 → 表格自动跳到对应行（双向联动）。"
                    + "【1.1.45】在 CAD 里选板 → 对应行**同时高亮并自动打勾**（按 Esc 清空选择集 = 高亮与勾选一并清空）；行首【小眼睛】点一下 = 把这组板隐藏（在 CAD 里就选不中它，不干扰继续选板），再点一下恢复；点「确定并写入」/「取消」后，被隐藏的板会**自动全部恢复显示**。",
            };
            Grid.SetRow(intro, 0);
            root.Children.Add(intro);

            var prefixPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 6),
            };
            // 编辑已有时前缀默认值不写死 "C"：取原定义里第一个带「-」的编码的前缀作为初始显示；
            // 取不到仍用 "C"。
            var defaultPrefix = "C";
            // Derives the prefix from the first code whose dash is not at index 0, e.g. "CB-03"
            // gives "CB"; codes like "-03" are skipped by the IndexOf > 0 test.
            if (editExisting)
            {
                string firstCode = _boards.Select(b => b.PanelCode ?? "")
                                          .FirstOrDefault(c => c.IndexOf('-') > 0);
                if (!string.IsNullOrWhiteSpace(firstCode))
                    defaultPrefix = firstCode.Substring(0, firstCode.IndexOf('-'));
                // A prefix that comes out blank, e.g. from " -03" where the dash sits at index 1
                // and the substring is " ", falls back to "C".
                if (string.IsNullOrWhiteSpace(defaultPrefix)) defaultPrefix = "C";
            }
            // Read back only through ResultPrefix when the subscriber handles Commit; nothing in
            // the panel validates it.
            _prefixBox = new TextBox { Text = defaultPrefix, Width = 80, Background = new SolidColorBrush(Colors.White), Foreground = new SolidColorBrush(Colors.Black), Padding = new Thickness(4, 2, 4, 2) };
            prefixPanel.Children.Add(new TextBlock
            {
                Text = "编码前缀：",
                Foreground = new SolidColorBrush(Colors.White),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            });
            prefixPanel.Children.Add(_prefixBox);
            prefixPanel.Children.Add(new TextBlock
            {
                Text = editExisting
                    ? "  （最终编码 = 前缀-序号；已自动沿用图纸上的原前缀，编号不变就别动它）"
                    : "  （最终编码 = 前缀-序号，如 C-01）",
                Foreground = new SolidColorBrush(Color.FromRgb(0x9a, 0xa5, 0xb0)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
            });
            Grid.SetRow(prefixPanel, 1);
            root.Children.Add(prefixPanel);

            var mergeBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 6),
            };
            // Merge acts on checked rows; Split acts on the single selected row, so the two
            // buttons use different row-picking rules.
            var merge = new Button
            {
                Content = "合并为同号",
                Width = 100, Height = 26, Margin = new Thickness(0, 0, 6, 0),
                Background = new SolidColorBrush(Color.FromRgb(45, 168, 144)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
            };
            merge.Click += (s, e) => MergeCheckedRows();
            var split = new Button
            {
                Content = "拆开选中组",
                Width = 100, Height = 26, Margin = new Thickness(0, 0, 6, 0),
            };
            UiButton.Skin(split, UiBtnKind.Secondary);
            split.Click += (s, e) => SplitSelectedRow();
            mergeBar.Children.Add(merge);
            mergeBar.Children.Add(split);
            mergeBar.Children.Add(new TextBlock
            {
                Text = "勾选多行点「合并为同号」（自动重排+重新编号）；点选一行「拆开」还原逐块。合并后可点行首小眼睛把这组板暂时藏起来（不干扰继续选板）。★ 按 Esc 取消所有选择（表格 + 模型一起清），模型保持淡显。",
                Foreground = new SolidColorBrush(Color.FromRgb(0x8b, 0x94, 0xa0)),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
            });
            Grid.SetRow(mergeBar, 2);
            root.Children.Add(mergeBar);

            _grid = BuildGrid();
            Grid.SetRow(_grid, 3);
            root.Children.Add(_grid);

            _status = new TextBlock
            {
                Text = "点行 → CAD 中该组所有板高亮（实心），其余板半透明淡出；"
                     + "反向也行：在 CAD 里点一块板 → 这里自动跳到对应行",
                Foreground = new SolidColorBrush(Color.FromRgb(0x8b, 0x94, 0xa0)),
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 4),
            };
            Grid.SetRow(_status, 4);
            root.Children.Add(_status);

            // Three columns: the star column in the middle pushes the button panel in column 2 to
            // the right edge.
            var btns = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            btns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            btns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var rightPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // 撤销改号：退回「把编号改成已有号」那一次——被清空编号的行拿回原号。
            _undoBtn = new Button
            {
                Content = "撤销改号",
                Width = 100, Height = 30, Margin = new Thickness(0, 0, 8, 0),
                IsEnabled = false,
                ToolTip = "退回上一次改编号的全部连带影响（把被顶掉的那一行的编号还回去）。\n"
                        + "★ 只覆盖还没点「确定并写入」的改动；已经落盘的要撤销，请在命令行输 U 再回车。",
            };
            UiButton.Skin(_undoBtn, UiBtnKind.Secondary);
            _undoBtn.Click += (s, e) => UndoSeqChange();
            var ok = new Button
            {
                Content = "确定并写入",
                Width = 120, Height = 30, Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Color.FromRgb(59, 130, 246)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
            };
            // Only raises the event; writing to the drawing and reading ResultPrefix and Rows is
            // up to the subscriber.
            ok.Click += (s, e) => Commit?.Invoke();
            var cancel = new Button { Content = "取消", Width = 80, Height = 30 };
            UiButton.Skin(cancel, UiBtnKind.Secondary);
            // Cancel likewise only raises its event; the panel does not undo anything itself.
            cancel.Click += (s, e) => Cancel?.Invoke();
            rightPanel.Children.Add(_undoBtn);
            rightPanel.Children.Add(ok);
            rightPanel.Children.Add(cancel);
            Grid.SetColumn(rightPanel, 2);
            btns.Children.Add(rightPanel);
            Grid.SetRow(btns, 5);
            root.Children.Add(btns);

            // 面板里任何地方按 Esc ⇒ 表格选中行 + 打勾 + 模型高亮一起清掉（模型保持淡显），
            // Esc 由 WPF 吃掉，不穿到 CAD。
            // 例外：正在单元格里编辑时不拦截 —— 交给控件自己处理（退出编辑/关下拉）。
            root.AddHandler(UIElement.PreviewKeyDownEvent,
                new System.Windows.Input.KeyEventHandler((s, e) =>
                {
                    // The handler is registered with handledEventsToo, so it still sees Esc when a
                    // child control has already marked the key handled; exceptions are swallowed
                    // so a closed drawing can't break key handling.
                    try
                    {
                        if (e.Key != System.Windows.Input.Key.Escape) return;
                        if (IsEditingCell()) return;       // 正在编辑 ⇒ 让开 Esc
                        ClearAllSelection();               // 清表格 + 模型选择与高亮
                        e.Handled = true;                  // WPF 吃掉，别让 Esc 穿到 CAD
                    }
                    catch { }
                }), true);

            // Content is set before LoadRows, so the grid already exists while rows are added;
            // _loading inside LoadRows keeps SelectionChanged quiet during that.
            Content = root;
            LoadRows(startSeq);
            // 读图纸已存的公司/产品表头；读失败时在状态行说明原因。
            _hdr = BomHeader.LoadStandalone(db);
            // Without a read error the status line mentions the header only when it has content;
            // with an error it shows BomHeader's description instead.
            if (string.IsNullOrEmpty(BomHeader.LastReadError))
            {
                if (!_hdr.IsEmpty)
                    _status.Text = $"表头：本图纸已存公司/产品信息 {_hdr.FilledCount} 项（要改请到「功能 按 钮」面板最上面的「基 础 信 息」）。";
            }
            else _status.Text = BomHeader.DescribeReadError();

            // Selecting the first row once the control is loaded runs SelectionChanged with
            // _loading off, so SyncPickedFromSelection and RefreshFocus apply the first focus to
            // the drawing.
            Loaded += (s, e) =>
            {
                if (Rows.Count > 0)
                {
                    _grid.SelectedIndex = 0;
                    _grid.ScrollIntoView(_grid.SelectedItem);
                }
            };
        }

        /// <summary>
        /// Merges every checked row into one new row whose Ids are the union of theirs; at least
        /// two checked rows with the same spec, material and edge band are required.
        /// </summary>
        private void MergeCheckedRows()
        {
            var checkedRows = Rows.Where(r => r.IsChecked).ToList();
            if (checkedRows.Count < 2)
            {
                _status.Text = "请先勾选至少两行再合并（同规格可互换的板才能同号）。";
                return;
            }
            // SamePartKey covers spec, material and edge band, so rows differing in any of them
            // are refused before anything changes.
            if (checkedRows.Select(SamePartKey).Distinct().Count() > 1)
            {
                _status.Text = "勾选的行规格/材料/封边不一致，不能合并为同号。";
                return;
            }
            ResetSeqUndo();   // 重排 = 面板上的一次新起点，旧的撤销记录作废
            DefineRowVm target = null;
            // Read before the rows are removed; the hidden state is applied after _loading is
            // cleared, because SetRowHidden returns early while _loading is set.
            bool anyHidden = checkedRows.Any(r => r.IsHidden);
            _loading = true;
            try
            {
                // Picks the smallest non-blank number by ordinal comparison, e.g. "03" and "01"
                // give "01"; ordinal order puts "10" before "9". If all are blank, the first
                // checked row's value is used.
                var seq = checkedRows.Where(r => !string.IsNullOrWhiteSpace(r.Seq))
                    .Select(r => r.Seq).OrderBy(s => s, StringComparer.Ordinal).FirstOrDefault() ?? "";
                if (seq == "") seq = checkedRows.First().Seq;
                // Name, material and edge band take the first non-blank value among the checked
                // rows, in Rows order; spec is the same for all by the key check.
                string name     = checkedRows.Select(r => r.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "";
                string material = checkedRows.Select(r => r.Material).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "";
                string edge     = checkedRows.Select(r => r.EdgeBand).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "";
                var spec = checkedRows[0].Spec;

                target = new DefineRowVm { Seq = seq, Name = name, Material = material, EdgeBand = edge, Spec = spec };
                foreach (var r in checkedRows) target.Ids.AddRange(r.Ids);
                foreach (var r in checkedRows) Rows.Remove(r);
                // The old rows are removed and the merged row appended; ReorderRows then places
                // it, and in new-definition mode renumbers every row by position, replacing the
                // number chosen above.
                Rows.Add(target);

                ReorderRows();
                _grid.SelectedItem = target;
                // The count reported is the number of merged rows, while target.Ids.Count is the
                // total board count, e.g. 3 rows of 2 boards each give "3 行" and "6 件".
                _status.Text = $"已合并 {checkedRows.Count} 行 → 同号组 {seq}（{target.Ids.Count} 件）";
            }
            finally { _loading = false; }
            // 被合并的行里有隐藏的 ⇒ 合并后的新组保持隐藏（不输出提示）
            if (anyHidden && target != null) SetRowHidden(target, hidden: true, talkative: false);
            // 合并后重新同步高亮/勾选
            SyncPickedFromSelection();
            // SyncPickedFromSelection makes the merged, selected row the only picked row before
            // RefreshFocus redraws the focus.
            RefreshFocus();
        }

        /// <summary>
        /// Splits the selected row into one row per board id; a row with a single board is reported
        /// and left alone.
        /// </summary>
        private void SplitSelectedRow()
        {
            if (_loading || _grid.SelectedIndex < 0) return;
            var row = _grid.SelectedItem as DefineRowVm;
            if (row == null) return;
            if (row.Ids.Count <= 1) { _status.Text = "该组只有 1 块，无需拆开。"; return; }
            ResetSeqUndo();   // 拆开 = 面板上的一次新起点
            _loading = true;
            // 原组是隐藏的 ⇒ 拆出的每一行都保持隐藏。
            bool wasHidden = row.IsHidden;
            try
            {
                var seq = row.Seq;
                var ids = row.Ids.ToList();
                // 编辑已有：第 1 块沿用原编号，其余每块取「当前表中最大编号 + 1」起的新号。
                int next = _editExisting
                    ? Rows.Select(r => SeqNum(r.Seq)).Where(n => n > 0).DefaultIfEmpty(0).Max() + 1
                    : 0;
                Rows.Remove(row);
                for (int i = 0; i < ids.Count; i++)
                {
                    // Example in edit mode: row "05" with 3 boards becomes "05", "13", "14"; D2
                    // pads only to two digits, so 123 stays "123". In new mode every piece keeps
                    // the old number until ReorderRows renumbers them.
                    var r = new DefineRowVm
                    {
                        Seq = (i == 0 && _editExisting) ? seq
                              : (_editExisting ? next++.ToString("D2") : seq),
                        Name = row.Name, Material = row.Material,
                        EdgeBand = row.EdgeBand, Spec = row.Spec,
                        IsHidden = wasHidden,
                    };
                    r.Ids.Add(ids[i]);
                    Rows.Add(r);
                }
                ReorderRows();
                _status.Text = _editExisting
                    ? $"已拆开：{seq} → {ids.Count} 行；第 1 片留 {seq}，其余各片取了新空号（可自行改成想要的号）。"
                    : $"已拆开：{seq} → 每块独立一行（{ids.Count} 行），请分别调整编号/名称。";
            }
            finally { _loading = false; }
            SyncPickedFromSelection();
            RefreshFocus();
        }

        /// <summary>刷新高亮：高亮行的全部板件实心，其余淡出。</summary>
        private void RefreshFocus()
        {
            // Skipped while _loading or before the grid exists; callers that change rows under
            // _loading call it once afterwards.
            if (_loading || _grid == null) return;
            var hidden = HiddenIds();
            // 每个高亮行 = 一组；图上这一组一起亮、其余淡。
            var focusSet = new HashSet<ObjectId>();
            // One set per highlighted row, so each row lights up as its own group; focusSet is
            // their union, with boards shared by two rows counted once.
            var focusGroups = new List<HashSet<ObjectId>>();
            foreach (var r in Rows)
            {
                if (!r.IsHighlighted) continue;
                var g = new HashSet<ObjectId>(r.Ids);
                if (g.Count == 0) continue;
                focusGroups.Add(g);
                foreach (var id in g) focusSet.Add(id);
            }
            // No highlighted row: ApplyFocus gets the empty set and a null group list, then the
            // drawing is regenerated and the status shows the hidden count if any.
            if (focusSet.Count == 0)  // 没有高亮行 ⇒ 全淡出
            {
                try { CommandsBoardDefine.ApplyFocus(_db, _boards, focusSet, null, hidden); }
                catch { /* 可能图纸已关 */ }
                try { AcApp.DocumentManager.MdiActiveDocument?.Editor.Regen(); } catch { }
                try
                {
                    _status.Text = hidden.Count > 0
                        ? $"当前没有高亮的行：全部板淡显（已隐藏 {hidden.Count} 块，点行首眼睛可恢复）。"
                              + "勾选表格行或在 CAD 里选板件即可高亮。"
                        : "当前没有高亮的行：全部板淡显。勾选表格行，或在 CAD 里选板件即可高亮。";
                }
                catch { /* 面板已关闭/未就绪 */ }
                return;
            }
            // Exceptions from ApplyFocus are written to the command line rather than thrown, so a
            // failure still falls through to Regen and the status update.
            try { CommandsBoardDefine.ApplyFocus(_db, _boards, focusSet, focusGroups, hidden); }
            catch (System.Exception e)
            {
                try
                {
                    AcApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n[高亮异常] {e.Message}");
                }
                catch { /* 可能图纸已关 */ }
            }
            try { AcApp.DocumentManager.MdiActiveDocument?.Editor.Regen(); } catch { }
            // 状态行写清这次高亮针对哪一行 + 序号（同时高亮多行时列出它们）。
            try
            {
                var lit = Rows.Where(r => r.IsHighlighted).ToList();
                string hiddenNote = hidden.Count > 0 ? $"｜已隐藏 {hidden.Count} 块" : "";
                // One lit row shows its 1-based position, e.g. "第 3/12 行"; several lit rows list
                // at most 10 numbers, with " …" appended when there are more.
                if (lit.Count == 1)
                {
                    var r = lit[0];
                    string mat = string.IsNullOrWhiteSpace(r.Material) ? "未填材料" : r.Material.Trim();
                    _status.Text =
                        $"第 {Rows.IndexOf(r) + 1}/{Rows.Count} 行 → 编号 {r.Seq ?? ""}  " +
                        $"{r.Name ?? ""}  {mat}（{r.Spec ?? ""}mm={r.Ids.Count}（件））{hiddenNote}";
                }
                else
                {
                    string ids = string.Join("、",
                        lit.Select(r => string.IsNullOrWhiteSpace(r.Seq) ? "(无号)" : r.Seq.Trim()).Take(10));
                    if (lit.Count > 10) ids += " …";
                    _status.Text = $"同时高亮 {lit.Count} 行 / {focusSet.Count} 块板：编号 {ids}{hiddenNote}";
                }
            }
            catch { /* 面板已关闭/未就绪 */ }
        }

        /// <summary>当前被隐藏的全部板件。</summary>
        private HashSet<ObjectId> HiddenIds()
        {
            // Union of the Ids of all rows flagged hidden; a board in two hidden rows is counted
            // once.
            var set = new HashSet<ObjectId>();
            for (int i = 0; i < Rows.Count; i++)
            {
                if (!Rows[i].IsHidden) continue;
                foreach (var id in Rows[i].Ids) set.Add(id);
            }
            return set;
        }

        /// <summary>行首小眼睛：切换这一组板的隐藏状态。</summary>
        private void ToggleRowHidden(DefineRowVm row)
        {
            // Entry point for the eye column; it always reports the result on the status line.
            if (_loading || row == null) return;
            SetRowHidden(row, !row.IsHidden, true);
        }

        /// <summary>把一组板在图上隐藏/恢复显示（隐藏后在 CAD 里选不中）。</summary>
        private void SetRowHidden(DefineRowVm row, bool hidden, bool talkative)
        {
            // The flag is set before the drawing is touched, so it flips even if the transaction
            // fails; the count in the status message then shows how many entities actually
            // changed.
            if (_loading || row == null) return;
            row.IsHidden = hidden;
            bool visible = !hidden;
            int changed = 0;
            try
            {
                // The active document is locked because the panel is modeless and writes outside a
                // command; with no active document the exception lands in the outer catch.
                using (AcApp.DocumentManager.MdiActiveDocument.LockDocument())
                {
                    using (var tr = _db.TransactionManager.StartTransaction())
                    {
                        foreach (var id in row.Ids)
                        {
                            // Each entity has its own try so one erased or unreadable id doesn't
                            // stop the rest; changed counts only those that were set.
                            try
                            {
                                var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                                if (ent == null) continue;
                                ent.Visible = visible;
                                // Marks the entity's graphics as modified so the visibility change
                                // is redrawn; Regen below refreshes the view.
                                ent.RecordGraphicsModified(true);
                                changed++;
                            }
                            catch { }
                        }
                        tr.Commit();
                    }
                }
            }
            catch (System.Exception e)
            {
                try { AcApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n[隐藏板件异常] {e.Message}"); }
                catch { }
            }
            // RefreshFocus recomputes the hidden set, so ApplyFocus receives the new hidden ids
            // along with the focus groups.
            RefreshFocus();
            try { AcApp.DocumentManager.MdiActiveDocument?.Editor.Regen(); } catch { }
            // Merge passes talkative false so its own status message is not overwritten.
            if (!talkative) return;
            try
            {
                int total = HiddenIds().Count;
                _status.Text = hidden
                    ? $"已隐藏编号 {row.Seq ?? ""} 的 {changed} 块板（在 CAD 里选不中了）。再点一下眼睛可恢复；共隐藏 {total} 块。"
                    : $"已恢复显示编号 {row.Seq ?? ""} 的 {changed} 块板。当前还剩 {total} 块处于隐藏。";
            }
            catch { /* 面板已关闭/未就绪 */ }
        }

        /// <summary>清掉所有行的隐藏标记（只改面板状态）。</summary>
        internal void ClearAllRowHidden()
        {
            // Clears only the row flags; entity visibility in the drawing is not changed here.
            for (int i = 0; i < Rows.Count; i++)
            {
                if (Rows[i].IsHidden) Rows[i].IsHidden = false;
            }
        }

        // ---------------- 反向联动：CAD 里选板 → 表格自动定位行 ----------------

        private void SyncPickedFromSelection()
        {
            // The grid's selected row becomes the only picked and current row; every other row
            // loses both flags, and a null selection clears them all. Values are only assigned
            // when they differ.
            if (_grid == null) return;
            var focus = _grid.SelectedItem as DefineRowVm;
            for (int i = 0; i < Rows.Count; i++)
            {
                bool on = ReferenceEquals(Rows[i], focus);
                if (Rows[i].IsPicked != on) Rows[i].IsPicked = on;
                if (Rows[i].IsCurrentRow != on) Rows[i].IsCurrentRow = on;
            }
        }

        /// <summary>
        /// 只把 cur 标成当前行，其余行取消当前行标记。
        /// </summary>
        private void UpdateCurrentRow(DefineRowVm cur)
        {
            // Passing null clears the current-row marker on every row.
            for (int i = 0; i < Rows.Count; i++)
            {
                bool on = ReferenceEquals(Rows[i], cur);
                if (Rows[i].IsCurrentRow != on) Rows[i].IsCurrentRow = on;
            }
        }

        /// <summary>
        /// 在 CAD 里选板 → 含这些板的行同时高亮并自动打勾，表格跳到第一条命中行。
        /// </summary>
        internal void SyncFromModelSelection(ObjectId[] pickedIds)
        {
            // Empty or null pick lists are ignored here; clearing on an empty selection is
            // ClearModelHighlight's job.
            if (_loading || _grid == null) return;
            if (pickedIds == null || pickedIds.Length == 0) return;
            var picked = new HashSet<ObjectId>(pickedIds);
            int matched = 0;
            int checkedCount = 0;
            DefineRowVm firstMatched = null;
            // _loading is set so that assigning SelectedItem below does not run
            // SyncPickedFromSelection, which would reduce the picks to just the selected row.
            _loading = true;
            try
            {
                for (int i = 0; i < Rows.Count; i++)
                {
                    var row = Rows[i];
                    bool hit = false;
                    for (int j = 0; j < row.Ids.Count; j++)
                    {
                        // A row counts as hit if any one of its boards was picked, e.g. picking 1
                        // of a 4-board group lights the whole group.
                        if (picked.Contains(row.Ids[j])) { hit = true; break; }
                    }
                    row.IsPicked = hit;          // 匹配到选中板的行 → 行高亮
                    if (hit)
                    {
                        matched++;
                        if (firstMatched == null) firstMatched = row;
                    }

                    // 在 CAD 里选中 = 同时自动打勾（仅有勾选框的行）；没选中的行取消勾选。
                    bool nowChecked = hit && row.ShowCheck;
                    if (row.IsChecked != nowChecked) row.IsChecked = nowChecked;
                    if (nowChecked) checkedCount++;
                }
                if (firstMatched != null)
                {
                    if (!ReferenceEquals(_grid.SelectedItem, firstMatched))
                        _grid.SelectedItem = firstMatched;
                    try { _grid.ScrollIntoView(firstMatched); }
                    catch { }
                }
                UpdateCurrentRow(firstMatched);
            }
            finally { _loading = false; }

            // With no match all row flags have already been cleared in the loop, and the method
            // returns without calling RefreshFocus.
            if (matched == 0)
            {
                try
                {
                    _status.Text = $"模型里选了 {pickedIds.Length} 块板，但都不在本次面板范围内"
                                 + $"（本次共 {Rows.Count} 行）。要改它请用「板件定义」右键 → 编辑已定义板件。";
                }
                catch { /* 图纸已关/面板未就绪 */ }
                return;
            }

            RefreshFocus();   // 模型高亮跟随
            try
            {
                // Example: picks landing in two checkable rows and one single row give matched 3,
                // checkedCount 2, miss 1.
                int miss = matched - checkedCount;
                _status.Text = miss > 0
                    ? $"模型里选中 {pickedIds.Length} 块 → 面板 {matched} 行高亮、"
                        + $"其中 {checkedCount} 行已自动打勾；另 {miss} 行是独一规格（没有勾选框，不能合并）。"
                    : $"模型里选中 {pickedIds.Length} 块 → 面板 {matched} 行同时高亮并自动打勾，可点「合并为同号」。";
            }
            catch { /* 面板已关闭/未就绪 */ }
        }

        /// <summary>
        /// 把反向联动的「高亮 + 打勾」全部清空（Esc）。
        /// 模型里的选择集也一并清空。
        /// </summary>
        internal void ClearAllSelection()
        {
            // Row state is cleared first, then the drawing's implied selection is set to empty,
            // then the focus is redrawn; any refers only to row state.
            if (_grid == null) return;
            bool any = ClearRowSelectionState();
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc != null) doc.Editor.SetImpliedSelection(new ObjectId[0]);   // 清空选择集
            }
            catch { }
            RefreshFocus();
            try
            {
                _status.Text = any
                    ? "已按 Esc 取消所有选择：模型里没有高亮的板，全部板保持淡显（重新选板或点表格行即可再高亮）。"
                    : "当前没有任何选择（Esc 已确认清空）。在模型里点选板件，或点表格行即可高亮。";
            }
            catch { /* 面板已关闭/未就绪 */ }
        }

        /// <summary>
        /// 是否正在单元格里编辑：焦点在正在编辑的 DataGridCell 里，或焦点在文本框上。
        /// 此时 Esc 不拦截，交给控件自己退出编辑 / 关下拉。
        /// </summary>
        private static bool IsEditingCell()
        {
            // Walks up the visual tree from the focused element; a TextBoxBase anywhere above
            // counts, so Esc in the prefix box is also left to the TextBox. An exception during
            // the walk falls through to false.
            try
            {
                DependencyObject o = System.Windows.Input.Keyboard.FocusedElement as DependencyObject;
                while (o != null)
                {
                    if (o is DataGridCell cell && cell.IsEditing) return true;
                    // 焦点在文本框上（含 ComboBox 内部的 TextBox）→ 也算在编辑
                    if (o is System.Windows.Controls.Primitives.TextBoxBase) return true;
                    o = VisualTreeHelper.GetParent(o);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 只清行状态，不动模型选择集。
        /// </summary>
        private bool ClearRowSelectionState()
        {
            // Returns false without touching anything when no row is selected or flagged, which
            // lets callers skip the refresh and status update.
            if (_grid == null) return false;
            bool any = _grid.SelectedItem != null;
            for (int i = 0; !any && i < Rows.Count; i++)
            {
                if (Rows[i].IsPicked || Rows[i].IsChecked || Rows[i].IsCurrentRow) any = true;
            }
            if (!any) return false;

            // _loading keeps UnselectAll from triggering SelectionChanged's refresh; the caller
            // refreshes once afterwards.
            _loading = true;
            try
            {
                try { _grid.UnselectAll(); } catch { }
                try { _grid.CurrentCell = new DataGridCellInfo(); } catch { }
                for (int i = 0; i < Rows.Count; i++)
                {
                    Rows[i].IsPicked = false;
                    Rows[i].IsChecked = false;
                    Rows[i].IsCurrentRow = false;
                }
            }
            finally { _loading = false; }
            return true;
        }

        /// <summary>模型选择集被清空时：清掉行的高亮与勾选。</summary>
        internal void ClearModelHighlight()
        {
            // Does nothing when no row state was set, so repeated empty selections don't overwrite
            // the status or force a regen.
            if (_loading || _grid == null) return;
            if (!ClearRowSelectionState()) return;
            RefreshFocus();
            try { _status.Text = "已清空选择集：高亮与勾选一并清空（在模型里重新选板，或直接点表格行）。"; }
            catch { /* 面板已关闭/未就绪 */ }
        }

        internal void ReportModelPickUnreadable()
        {
            try { _status.Text = "读不到 CAD 的选择集（SelectImplied 未返回结果）。请在模型里重新选一次板件。"; }
            catch { /* 面板已关闭/未就绪 */ }
        }

        // ---------------- 控件构建 ----------------

        /// <summary>给「序号」列挂上撞号处理：编辑开始记下旧号，提交时若新号已被别的行使用，
        /// 就把那些行的编号清空（不合并），并记入撤销栈。</summary>
        private void HookSeqConflict(DataGrid g)
        {
            // BeginningEdit resets the saved values first, so an edit in another column never
            // leaves a stale row for CellEditEnding.
            g.BeginningEdit += (s, e) =>
            {
                try
                {
                    _editingRow = null; _editingOldSeq = null;
                    if (!IsSeqColumn(e.Column)) return;
                    var row = e.Row.Item as DefineRowVm;
                    if (row == null) return;
                    _editingRow = row;
                    _editingOldSeq = row.Seq ?? "";
                }
                catch { }
            };
            g.CellEditEnding += (s, e) =>
            {
                try
                {
                    var row = _editingRow;
                    string oldSeq = _editingOldSeq;
                    _editingRow = null; _editingOldSeq = null;
                    // Cancelled edits (Esc) make no change; a mismatched row means the saved state
                    // belongs to another edit.
                    if (e.EditAction != DataGridEditAction.Commit) return;
                    if (row == null || !ReferenceEquals(e.Row.Item, row)) return;
                    // 直接读编辑框里的新号
                    string raw = (e.EditingElement as TextBox)?.Text ?? row.Seq ?? "";
                    string typed = raw.Trim();
                    ApplySeqConflict(row, oldSeq, typed);
                }
                catch { }
            };
        }

        private static bool IsSeqColumn(DataGridColumn col)
        {
            if (col == null) return false;
            var hdr = col.Header;
            // Supports both plain string headers and TextBlock headers; the number column is
            // created with a string header.
            if (hdr is TextBlock tb) return tb.Text == SeqColumnHeader;
            return string.Equals(hdr as string, SeqColumnHeader, StringComparison.Ordinal);
        }

        /// <summary>编号比较（支持 C-05 风格前缀）：都能解析出数字时按数比较（01 == 1），
        /// 否则按忽略大小写的文本比较。</summary>
        private static bool CollideSeq(string a, string b)
        {
            // Blank numbers never collide. Numeric parts win when both are positive: "C-05" and
            // "5" collide, and so do "C-05" and "D-05". Otherwise the comparison is
            // case-insensitive text, e.g. "A" and "a"; "0" and "00" do not collide.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            int na = SeqNum(a), nb = SeqNum(b);
            if (na > 0 && nb > 0) return na == nb;      // 按数比较：01 == 1
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 编号被抢：把原来挂着这个号的其他行的编号清空（不合并），记下旧值以便撤销。
        /// </summary>
        private bool ApplySeqConflict(DefineRowVm row, string oldSeq, string newSeq)
        {
            // Returns true only when other rows lost their number; an unchanged value (trimmed old
            // equals new) or an empty new value never counts as a conflict.
            if (_loading || row == null) return false;
            if (string.Equals((oldSeq ?? "").Trim(), newSeq, StringComparison.Ordinal)) return false;
            if (newSeq.Length == 0) return false;
            var losers = new List<DefineRowVm>();
            foreach (var r in Rows)
            {
                // Example: rows 01, 02, 03; typing "2" into row 03 makes row 02 a loser because
                // SeqNum gives 2 for both.
                if (!ReferenceEquals(r, row) && !string.IsNullOrWhiteSpace(r.Seq) && CollideSeq(r.Seq, newSeq))
                    losers.Add(r);
            }
            if (losers.Count == 0) return false;
            var u = new SeqUndo();
            // The edited row goes in at index 0 with its pre-edit number, so undo restores it as
            // well as the rows that were cleared.
            u.Rows.Add(row);
            u.OldSeqs.Add(oldSeq ?? "");
            foreach (var r in losers)
            {
                u.Rows.Add(r);
                u.OldSeqs.Add(r.Seq);
                // Clearing to "" rather than null also fires the row style's grey text trigger,
                // which matches only "".
                r.Seq = "";
            }
            u.What = "编号 " + newSeq;
            _seqUndo.Push(u);
            if (_undoBtn != null) _undoBtn.IsEnabled = true;
            int pieces = losers.Sum(r => r.Ids.Count);
            _status.Text = $"★ 编号 {newSeq} 被抢：原来挂着 {newSeq} 的 {losers.Count} 行编号已清空（{pieces} 件，仍在表里、不合并），要退就点「撤销改号」。";
            if (Talk != null) Talk($"★ 编号 {newSeq} 被抢：原来挂着 {newSeq} 的 {losers.Count} 行编号已清空（共 {pieces} 件，未删除 / 未合并 / 未挪位）；面板「撤销改号」可退回，或命令行输 U 撤销上一次写入。");
            return true;
        }

        /// <summary>撤销上一次改号：相关各行的编号回到改号前的值。
        /// 只管面板上、尚未点「确定并写入」的改动。</summary>
        private void UndoSeqChange()
        {
            // Pops one entry and restores its rows in stored order; the rows are still in the
            // table because merge and split clear the stack.
            if (_seqUndo.Count == 0) { _status.Text = "没有可撤销的改号。"; return; }
            var u = _seqUndo.Pop();
            _loading = true;
            try
            {
                // Runs under _loading so ApplySeqConflict cannot react to the restored values.
                for (int i = 0; i < u.Rows.Count; i++) u.Rows[i].Seq = u.OldSeqs[i];
            }
            finally { _loading = false; }
            if (_undoBtn != null) _undoBtn.IsEnabled = _seqUndo.Count > 0;
            _status.Text = $"已撤销上一次改号（{u.What}）：{u.Rows.Count} 行的编号回到原值；还没写进图纸，可继续改。";
            if (Talk != null) Talk($"已撤销上一次改号（{u.What}）：{u.Rows.Count} 行的编号回到原值（未写入图纸）。");
            SyncPickedFromSelection();
            RefreshFocus();
        }

        /// <summary>合并/拆开重排后，之前的改号不再能撤回。</summary>
        private void ResetSeqUndo()
        {
            // Called by merge and split, which replace row objects that older entries still
            // reference.
            _seqUndo.Clear();
            if (_undoBtn != null) _undoBtn.IsEnabled = false;
        }

        /// <summary>
        /// Columns in order: eye, highlight tick, checkbox, number, name, material, edge band,
        /// spec. Only the number, name, material and edge band columns are editable.
        /// </summary>
        private System.Windows.Controls.DataGrid BuildGrid()
        {
            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                Background = new SolidColorBrush(Color.FromRgb(0x1a, 0x20, 0x28)),
                Foreground = Brushes.White,
                FontSize = 12.5,
                RowHeight = 28,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(0x2e, 0x38, 0x44)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x3a, 0x44, 0x50)),
                BorderThickness = new Thickness(1),
            };

            var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush(Color.FromRgb(0x2b, 0x35, 0x41))));
            headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
            headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 0, 6, 0)));
            grid.ColumnHeaderStyle = headerStyle;

            var rowStyle = new Style(typeof(DataGridRow));
            rowStyle.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush(Color.FromRgb(0x1a, 0x20, 0x28))));
            rowStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            // Highlight changes the background and hidden changes the opacity, so a highlighted
            // hidden row shows both.
            var row2Trigger = new DataTrigger
            { Binding = new System.Windows.Data.Binding("IsHighlighted"), Value = true };
            row2Trigger.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush(Color.FromRgb(0x14, 0x33, 0x31))));
            rowStyle.Triggers.Add(row2Trigger);
            var hiddenTrigger = new DataTrigger
            { Binding = new System.Windows.Data.Binding("IsHidden"), Value = true };
            hiddenTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            rowStyle.Triggers.Add(hiddenTrigger);
            // 「还没编号」的行字是灰的
            var noSeqTrigger = new DataTrigger
            { Binding = new System.Windows.Data.Binding("Seq"), Value = "" };
            noSeqTrigger.Setters.Add(new Setter(Control.ForegroundProperty,
                new SolidColorBrush(Color.FromRgb(0x7a, 0x85, 0x92))));
            rowStyle.Triggers.Add(noSeqTrigger);
            grid.RowStyle = rowStyle;

            // Kept in a field so the mouse handler below can tell eye-column clicks from other
            // cells.
            _eyeCol = new DataGridTemplateColumn
            {
                Header = "",
                Width = new DataGridLength(30),
                CellTemplate = EyeTemplate(),
            };
            grid.Columns.Add(_eyeCol);
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "",
                Width = new DataGridLength(12),
                CellTemplate = HighlightTickTemplate(),
            });
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "选",
                Width = new DataGridLength(38),
                CellTemplate = CheckTemplate(),
            });
            // PropertyChanged pushes each keystroke to the row, but conflict handling still waits
            // for CellEditEnding.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = SeqColumnHeader,
                Width = new DataGridLength(86),
                Binding = new System.Windows.Data.Binding("Seq") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                EditingElementStyle = WhiteBox(),
            });
            // Editable combos: picking a preset or typing free text both go through the Text
            // binding.
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "工艺名（标准词/自由填）",
                Width = new DataGridLength(1.5, DataGridLengthUnitType.Star),
                CellTemplate = TextDisplay(nameof(DefineRowVm.Name)),
                CellEditingTemplate = EditCombo(nameof(DefineRowVm.Name), BoardRoles.StandardRoles),
            });
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "材料",
                Width = new DataGridLength(1.05, DataGridLengthUnitType.Star),
                CellTemplate = TextDisplay(nameof(DefineRowVm.Material)),
                CellEditingTemplate = EditCombo(nameof(DefineRowVm.Material), BoardRoles.AllMaterials),
            });
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = new TextBlock
                {
                    Text = "封边",
                    ToolTip = "按长边/短边 + 数量填，例如：\n"
                            + "  2长2短 = 四边全封\n"
                            + "  2长1短 = 两条长边 + 一条短边\n"
                            + "  2长    = 只封两条长边\n"
                            + "  1短    = 只封一条短边\n"
                            + "数量为 0 的部分可以省略；也可以直接写「四边」「两长一短」，保存时自动转成规范写法。",
                    VerticalAlignment = VerticalAlignment.Center,
                },
                Width = new DataGridLength(0.95, DataGridLengthUnitType.Star),
                CellTemplate = TextDisplay(nameof(DefineRowVm.EdgeBand)),
                CellEditingTemplate = EditCombo(nameof(DefineRowVm.EdgeBand), EdgeBandPresets),
            });
            // Read-only, so HookSingleClickEdit and HookEnterNextRow leave this column to the
            // DataGrid.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "规格（长×宽×厚mm=件数）",
                Width = new DataGridLength(1.6, DataGridLengthUnitType.Star),
                Binding = new System.Windows.Data.Binding(nameof(DefineRowVm.SpecQty)),
                IsReadOnly = true,
            });

            grid.ItemsSource = Rows;

            // Selection drives the highlight: the selected row becomes picked and RefreshFocus
            // updates the drawing, except during bulk changes.
            grid.SelectionChanged += (s, e) =>
            {
                if (_loading) return;
                SyncPickedFromSelection();
                RefreshFocus();
            };

            // handledEventsToo lets the eye click work even if a cell already handled the press;
            // marking it handled keeps the click from selecting the row or starting an edit.
            grid.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                new System.Windows.Input.MouseButtonEventHandler((s, e) =>
                {
                    try
                    {
                        var cell = FindAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
                        if (cell == null || cell.Column != _eyeCol) return;
                        var rowVm = (cell.DataContext as DefineRowVm);
                        if (rowVm == null) return;
                        ToggleRowHidden(rowVm);
                        e.Handled = true;
                    }
                    catch { /* 图纸已关闭/未就绪 */ }
                }), true);

            // Registration order decides the order of the PreviewMouseLeftButtonDown handlers on
            // the grid; the single-click handler only runs on presses that are not yet handled.
            HookSingleClickEdit(grid);
            HookSeqConflict(grid);
            HookEnterNextRow(grid);
            return grid;
        }

        /// <summary>
        /// 让表格单击就能进入编辑（不用双击）：
        /// 单击一个可编辑单元格 ⇒ 立刻进编辑态；Enter 提交、Esc 取消、点别处失焦 = 提交。
        /// </summary>
        private void HookSingleClickEdit(DataGrid g)
        {
            // Only single clicks are handled here; double clicks go to the DataGrid's own editing.
            g.PreviewMouseLeftButtonDown += (s, e) =>
            {
                try
                {
                    if (e.ClickCount != 1) return;          // 双击交给 DataGrid 原生编辑，这里不重复触发
                    var cell = FindAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
                    if (cell == null || cell.Column == null) return;
                    if (cell.IsEditing || cell.Column.IsReadOnly) return;
                    var tcol = cell.Column as DataGridTemplateColumn;
                    // Template columns without an editing template (eye, tick, checkbox) are
                    // skipped, so the checkbox toggles itself instead of entering edit mode.
                    if (tcol != null && tcol.CellEditingTemplate == null) return;   // 非编辑列（图标 / 打勾）
                    // 已经是当前单元格且有焦点 ⇒ 交给 DataGrid 默认处理
                    if (ReferenceEquals(g.CurrentCell.Item, cell.DataContext) && cell.IsFocused) return;
                    // Setting SelectedItem here runs SelectionChanged, so clicking into a cell
                    // also moves the highlight; BeginEdit gets the mouse args so the editor sees
                    // the click.
                    g.CurrentCell = new DataGridCellInfo(cell);
                    g.SelectedItem = cell.DataContext;
                    cell.Focus();
                    g.BeginEdit(e);
                    e.Handled = true;
                }
                catch { /* 图纸已关 */ }
            };
        }

        /// <summary>
        /// 编辑态下按 Enter：提交当前单元格，并在下一行的同一列直接进入编辑。
        /// 最后一行 Enter ⇒ 不跳（保留默认行为）。
        /// 提交与跳转放进 Dispatcher.BeginInvoke，等表格刷新完再进下一行编辑。
        /// </summary>
        private void HookEnterNextRow(DataGrid g)
        {
            // Plain Enter in an editable cell commits and moves the edit to the same column in the
            // next row; on the last row Enter keeps its default behaviour.
            g.PreviewKeyDown += (s, e) =>
            {
                try
                {
                    if (e.Key != System.Windows.Input.Key.Enter) return;
                    if (System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None) return;
                    var focused = System.Windows.Input.Keyboard.FocusedElement as DependencyObject;
                    var cell = FindAncestor<DataGridCell>(focused);   // 用焦点找单元格，别用 CurrentCell
                    if (cell == null || cell.Column == null) return;
                    if (cell.Column.IsReadOnly) return;                 // 只读列 Enter：交给默认
                    var combo = FindAncestor<ComboBox>(focused);
                    if (combo != null && combo.IsDropDownOpen) return; // 下拉开启时 Enter 用于选中项 → 让开
                    // Row index comes from the focused cell's item rather than CurrentCell, which
                    // can lag behind the focus.
                    int rowIdx = g.Items.IndexOf(cell.DataContext);
                    if (rowIdx < 0 || rowIdx >= g.Items.Count - 1) return;
                    e.Handled = true;                                   // 吃掉默认 Enter 行为
                    int next = rowIdx + 1;
                    System.Windows.Controls.DataGridColumn col = cell.Column;
                    // Deferred at Input priority so this key event finishes first; the cell commit
                    // then raises CellEditEnding, which also runs the number conflict check.
                    g.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                        new Action(() =>
                        {
                            try { g.CommitEdit(DataGridEditingUnit.Cell, true); } catch { }
                            try { g.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
                            EditCellAt(g, next, col);
                        }));
                }
                catch { }
            };
        }

        /// <summary>把指定行、指定列的单元格设为当前并进入编辑。</summary>
        private static void EditCellAt(DataGrid g, int rowIndex, DataGridColumn col)
        {
            // Out-of-range indexes or a missing column are ignored.
            if (g == null || col == null) return;
            if (rowIndex < 0 || rowIndex >= g.Items.Count) return;
            try
            {
                var item = g.Items[rowIndex];
                // ScrollIntoView plus UpdateLayout forces the row container to exist under
                // virtualization; one extra layout pass is tried if it is still missing.
                g.ScrollIntoView(item);
                g.UpdateLayout();
                var row = g.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;
                if (row == null)
                {
                    g.UpdateLayout();
                    row = g.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;
                }
                if (row == null) return;
                var cell = FindIn<DataGridCell>(row, c => c.Column == col);
                if (cell == null) return;
                g.CurrentCell = new DataGridCellInfo(cell);
                g.SelectedItem = item;
                cell.Focus();
                // After BeginEdit the editing template exists, so FocusInnerTextBox can find the
                // combo inside it.
                g.BeginEdit();
                FocusInnerTextBox(cell);
            }
            catch { }
        }

        /// <summary>可编辑下拉框：把焦点放进它内部的文本框，光标移到末尾。</summary>
        private static void FocusInnerTextBox(DataGridCell cell)
        {
            // Only acts on editable ComboBox cells; text columns have none and return early.
            if (cell == null) return;
            try
            {
                var combo = FindIn<ComboBox>(cell, c => c.IsEditable);
                if (combo == null) return;
                combo.ApplyTemplate();
                // PART_EditableTextBox is the standard template part of an editable WPF ComboBox;
                // ApplyTemplate above makes sure the template exists before the lookup.
                var box = combo.Template.FindName("PART_EditableTextBox", combo) as TextBox;
                if (box == null) return;
                box.Focus();
                // Caret at the end lets typing continue the existing value instead of replacing
                // it.
                box.CaretIndex = string.IsNullOrEmpty(box.Text) ? 0 : box.Text.Length;
            }
            catch { }
        }

        /// <summary>高亮标记列：高亮行显示青色竖条，当前行再显示一条白色竖条。</summary>
        private DataTemplate HighlightTickTemplate()
        {
            // Two bars side by side, both transparent by default; the first turns coloured on
            // IsHighlighted, the second white on IsCurrentRow, so each flag shows on its own.
            var tpl = new DataTemplate();
            var host = new FrameworkElementFactory(typeof(StackPanel));
            host.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            host.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            host.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            // 高亮竖条：仅当 IsHighlighted 为真时显示
            var accentActive = new Style(typeof(Border));
            accentActive.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.Transparent));
            var accentTrigger = new DataTrigger
            { Binding = new System.Windows.Data.Binding(nameof(DefineRowVm.IsHighlighted)), Value = true };
            accentTrigger.Setters.Add(new Setter(Border.BackgroundProperty,
                new SolidColorBrush(Color.FromRgb(0x2d, 0xd4, 0xbf))));
            accentActive.Triggers.Add(accentTrigger);

            var accent = new FrameworkElementFactory(typeof(Border));
            accent.SetValue(FrameworkElement.WidthProperty, 4.0);
            accent.SetValue(FrameworkElement.HeightProperty, 16.0);
            accent.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            accent.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            accent.SetValue(FrameworkElement.StyleProperty, accentActive);
            host.AppendChild(accent);

            // 当前行竖条：仅当 IsCurrentRow 为真时显示
            var currentStyle = new Style(typeof(Border));
            currentStyle.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.Transparent));
            var currentTrigger = new DataTrigger
            { Binding = new System.Windows.Data.Binding(nameof(DefineRowVm.IsCurrentRow)), Value = true };
            currentTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.White));
            currentStyle.Triggers.Add(currentTrigger);

            var current = new FrameworkElementFactory(typeof(Border));
            current.SetValue(FrameworkElement.WidthProperty, 3.0);
            current.SetValue(FrameworkElement.HeightProperty, 22.0);
            current.SetValue(Border.CornerRadiusProperty, new CornerRadius(1.5));
            current.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 0, 0));
            current.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            current.SetValue(FrameworkElement.StyleProperty, currentStyle);
            host.AppendChild(current);

            tpl.VisualTree = host;
            return tpl;
        }

        /// <summary>行首小眼睛：未隐藏时显示睁眼，隐藏时显示闭眼。</summary>
        private DataTemplate EyeTemplate()
        {
            // Both eye shapes sit in one Grid cell; the open eye collapses and the closed one
            // becomes visible when IsHidden is true, so only one shows at a time.
            var tpl = new DataTemplate();
            var host = new FrameworkElementFactory(typeof(Grid));
            host.SetValue(FrameworkElement.WidthProperty, 26.0);
            host.SetValue(FrameworkElement.HeightProperty, 22.0);
            host.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            host.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            host.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
            host.SetValue(FrameworkElement.ToolTipProperty,
                "点一下：隐藏这组板（在 CAD 里将选不中它）\n再点一下：恢复显示\n「确定并写入」/「取消」后会自动全部恢复。");

            // 睁眼：隐藏时折叠
            var openEye = new FrameworkElementFactory(typeof(Grid));
            var openStyle = new Style(typeof(Grid));
            var openTrigger = new DataTrigger
            { Binding = new System.Windows.Data.Binding(nameof(DefineRowVm.IsHidden)), Value = true };
            openTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, System.Windows.Visibility.Collapsed));
            openStyle.Triggers.Add(openTrigger);
            openEye.SetValue(FrameworkElement.StyleProperty, openStyle);

            var outline = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            outline.SetValue(System.Windows.Shapes.Path.DataProperty,
                System.Windows.Media.Geometry.Parse("M 2,11 C 5,5 13,5 16,11 C 13,17 5,17 2,11 Z"));
            outline.SetValue(System.Windows.Shapes.Shape.StrokeProperty, new SolidColorBrush(Color.FromRgb(200, 210, 220)));
            outline.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.4);
            outline.SetValue(System.Windows.Shapes.Shape.FillProperty, new SolidColorBrush(Color.FromRgb(40, 52, 64)));
            outline.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            outline.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            openEye.AppendChild(outline);

            var pupil = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
            pupil.SetValue(FrameworkElement.WidthProperty, 4.0);
            pupil.SetValue(FrameworkElement.HeightProperty, 4.0);
            pupil.SetValue(System.Windows.Shapes.Shape.FillProperty, new SolidColorBrush(Color.FromRgb(0x2d, 0xd4, 0xbf)));
            pupil.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            pupil.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            openEye.AppendChild(pupil);
            host.AppendChild(openEye);

            // 闭眼：仅隐藏时显示
            var closedEye = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            closedEye.SetValue(System.Windows.Shapes.Path.DataProperty,
                System.Windows.Media.Geometry.Parse("M 2,12 C 6,16 12,16 16,12"));
            closedEye.SetValue(System.Windows.Shapes.Shape.StrokeProperty, new SolidColorBrush(Color.FromRgb(138, 148, 158)));
            closedEye.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.6);
            closedEye.SetValue(System.Windows.Shapes.Shape.StrokeStartLineCapProperty, PenLineCap.Round);
            closedEye.SetValue(System.Windows.Shapes.Shape.StrokeEndLineCapProperty, PenLineCap.Round);
            closedEye.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            closedEye.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            var closedStyle = new Style(typeof(System.Windows.Shapes.Path));
            closedStyle.Setters.Add(new Setter(UIElement.VisibilityProperty, System.Windows.Visibility.Collapsed));
            var closedTrigger = new DataTrigger
            { Binding = new System.Windows.Data.Binding(nameof(DefineRowVm.IsHidden)), Value = true };
            closedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, System.Windows.Visibility.Visible));
            closedStyle.Triggers.Add(closedTrigger);
            closedEye.SetValue(FrameworkElement.StyleProperty, closedStyle);
            host.AppendChild(closedEye);

            tpl.VisualTree = host;
            return tpl;
        }

        /// <summary>
        /// IsChecked on ToggleButton binds two-way by default, so clicking the box writes IsChecked
        /// on the row; rows with ShowCheck false collapse the box.
        /// </summary>
        private DataTemplate CheckTemplate()
        {
            var tpl = new DataTemplate();
            var cb = new FrameworkElementFactory(typeof(CheckBox));
            cb.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding(nameof(DefineRowVm.IsChecked)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            var cbStyle = new Style(typeof(CheckBox));
            var cbVis = new DataTrigger { Binding = new System.Windows.Data.Binding(nameof(DefineRowVm.ShowCheck)), Value = false };
            cbVis.Setters.Add(new Setter(UIElement.VisibilityProperty, System.Windows.Visibility.Collapsed));
            cbStyle.Triggers.Add(cbVis);
            cb.SetValue(FrameworkElement.StyleProperty, cbStyle);
            cb.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            cb.SetValue(Control.ForegroundProperty, Brushes.White);
            tpl.VisualTree = cb;
            return tpl;
        }

        /// <summary>
        /// Editing style for the number column only; the other editable columns use combos.
        /// </summary>
        private Style WhiteBox()
        {
            var s = new Style(typeof(TextBox));
            s.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
            s.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
            s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 2, 4, 2)));
            return s;
        }

        /// <summary>
        /// Display template shared by the name, material and edge band columns; long text is cut
        /// with an ellipsis.
        /// </summary>
        private DataTemplate TextDisplay(string path)
        {
            var tpl = new DataTemplate();
            var txt = new FrameworkElementFactory(typeof(TextBlock));
            txt.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(path));
            txt.SetValue(TextBlock.ForegroundProperty, Brushes.White);
            txt.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            txt.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
            txt.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            tpl.VisualTree = txt;
            return tpl;
        }

        /// <summary>
        /// Editable ComboBox over a fixed preset list; the same array instance feeds every row's
        /// dropdown.
        /// </summary>
        private DataTemplate EditCombo(string path, string[] items)
        {
            var tpl = new DataTemplate();
            var cb = new FrameworkElementFactory(typeof(ComboBox));
            cb.SetValue(ComboBox.IsEditableProperty, true);
            cb.SetBinding(ComboBox.TextProperty,
                new System.Windows.Data.Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            cb.SetValue(ItemsControl.ItemsSourceProperty, items);
            cb.SetValue(Control.BackgroundProperty, Brushes.White);
            cb.SetValue(Control.ForegroundProperty, Brushes.Black);
            var style = new Style(typeof(ComboBoxItem));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
            cb.SetValue(ItemsControl.ItemContainerStyleProperty, style);
            tpl.VisualTree = cb;
            return tpl;
        }

        // ---------------- 行数据 ----------------

        private void LoadRows(int startSeq)
        {
            // Clear, fill and reorder all run under _loading, so the grid's selection handler
            // stays quiet until the table is complete.
            _loading = true;
            try
            {
                Rows.Clear();
                foreach (var r in BuildInitialRows(startSeq)) Rows.Add(r);
                ReorderRows();
            }
            finally { _loading = false; }
        }

        /// <summary>编辑已有：同编号的板合成一行（没编号的各自一行）；新定义：每块板一行，从 startSeq 起编号。</summary>
        private List<DefineRowVm> BuildInitialRows(int startSeq)
        {
            var list = new List<DefineRowVm>();
            if (_editExisting)
            {
                // Grouping key: the trimmed number, so "05" and " 05" merge; an unnumbered board
                // is keyed by a control character plus its handle, so it stays its own row and
                // cannot match a real number.
                var groups = _boards.GroupBy(b => !string.IsNullOrWhiteSpace(b.Seq)
                    ? b.Seq.Trim()
                    : "\u0001" + b.Id.Handle.Value.ToString());
                foreach (var grp in groups)
                {
                    var members = grp.ToList();
                    var first = members[0];
                    // Row fields come from the first board of each group; the stored number is
                    // that board's untrimmed value.
                    var vm = new DefineRowVm
                    {
                        Seq = first.Seq ?? "",
                        Name = first.Name ?? "",
                        Material = first.Material ?? "",
                        EdgeBand = first.EdgeBand ?? "",
                        Spec = SpecOfBoard(first),
                    };
                    foreach (var b in members) vm.Ids.Add(b.Id);
                    list.Add(vm);
                }
                return list;
            }
            // New mode: RowIndex keeps the original board order, which ReorderRows uses as the
            // tie-breaker; numbers are padded to two digits.
            for (int i = 0; i < _boards.Count; i++)
            {
                var b = _boards[i];
                var vm = new DefineRowVm
                {
                    RowIndex = i,
                    Seq = (startSeq + i).ToString("D2"),
                    Name = b.Name ?? "",
                    Material = b.Material ?? "",
                    EdgeBand = b.EdgeBand ?? "",
                    Spec = SpecOfBoard(b),
                };
                vm.Ids.Add(b.Id);
                list.Add(vm);
            }
            return list;
        }

        /// <summary>
        /// 标出可合并的行（同规格 + 同材料 + 同封边出现两次以上才带勾选框），再排序：
        /// 编辑已有按编号排、编号不变；新定义时可合并的行排在前面，其后按原顺序，并从 01 起重新编号。
        /// </summary>
        private void ReorderRows()
        {
            // A checkbox appears only when at least two rows share a SamePartKey; rows that lose
            // their checkbox are unchecked so a hidden box can't stay checked.
            if (Rows.Count == 0) return;
            var counts = Rows.GroupBy(SamePartKey).ToDictionary(g => g.Key, g => g.Count());
            foreach (var r in Rows) r.ShowCheck = counts[SamePartKey(r)] >= 2;
            foreach (var r in Rows)
            {
                if (!r.ShowCheck && r.IsChecked) r.IsChecked = false;
            }
            if (_editExisting)
            {
                // Edit mode keeps numbers: numbered rows first, by numeric part, then by ordinal
                // text, e.g. "C-10", "02", "C-2" sort as 02, C-2, C-10; blank numbers go last.
                var ordered = Rows.OrderBy(r => string.IsNullOrWhiteSpace(r.Seq) ? 1 : 0)
                    .ThenBy(r => SeqNum(r.Seq))
                    .ThenBy(r => r.Seq ?? "", StringComparer.Ordinal)
                    .ToList();
                Rows.Clear();
                foreach (var r in ordered) Rows.Add(r);
                return;
            }
            // New mode: checkable rows are ordered by spec, then material, then original index;
            // edge band is not a sort key. Single rows follow in original order.
            var mergeable = Rows.Where(r => r.ShowCheck)
                .OrderBy(r => r.Spec, StringComparer.Ordinal)
                .ThenBy(r => r.Material ?? "", StringComparer.Ordinal)
                .ThenBy(r => r.RowIndex)
                .ToList();
            var singles = Rows.Where(r => !r.ShowCheck).OrderBy(r => r.RowIndex).ToList();
            Rows.Clear();
            foreach (var r in mergeable) Rows.Add(r);
            foreach (var r in singles) Rows.Add(r);
            // Every row is renumbered from its position, e.g. the 9th row becomes "09".
            for (int i = 0; i < Rows.Count; i++) Rows[i].Seq = (i + 1).ToString("D2");
        }

        private static string SamePartKey(DefineRowVm r)
        {
            // The separator keeps fields apart, so ("AB","C") and ("A","BC") give different keys;
            // null and "" produce the same key.
            return r.Spec + "\u0002" + r.Material + "\u0002" + r.EdgeBand;
        }

        /// <summary>编号里的数字部分（支持 C-05 风格前缀）；取不到返回 0。</summary>
        internal static int SeqNum(string seq)
        {
            // Takes the part after the last dash: "C-05" gives 5, "12" gives 12, "A-B" gives 0; 0
            // also means "no number" to callers.
            if (string.IsNullOrWhiteSpace(seq)) return 0;
            string s = seq.Trim();
            int dash = s.LastIndexOf('-');
            if (dash >= 0) s = s.Substring(dash + 1);
            int n;
            if (!int.TryParse(s, out n)) return 0;
            return n;
        }

        private static string SpecText(double a, double b, double c)
        {
            return ViewMarker.SpecText(a, b, c);
        }

        /// <summary>
        /// Shape 2 and Shape 0 append a note to the spec text; since spec is part of SamePartKey,
        /// those boards only group with boards carrying the same note.
        /// </summary>
        private static string SpecOfBoard(CommandsBoardDefine.DefineBoard b)
        {
            string spec = SpecText(b.Dx, b.Dy, b.Dz);
            if (b.Shape == 2) spec += "（异形·包络）";
            else if (b.Shape == 0) spec += "（板形未判出）";
            return spec;
        }

        /// <summary>
        /// Presets in the long/short count notation described in the edge band column tooltip.
        /// </summary>
        private static readonly string[] EdgeBandPresets =
            { "2长2短", "2长1短", "1长2短", "1长1短", "2长", "2短", "1长", "1短" };

        /// <summary>从 o（含自身）往上找第一个 T：可视元素走可视树，其余走逻辑树。</summary>
        internal static T FindAncestor<T>(DependencyObject o) where T : DependencyObject
        {
            // Starts with o itself; Visual and Visual3D nodes climb the visual tree, and other
            // nodes such as content elements climb the logical tree.
            while (o != null && !(o is T))
                o = o is Visual || o is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o);
            return o as T;
        }

        /// <summary>在 root 的可视子树里深度优先找第一个满足 pick 的 T（pick 为空 = 第一个 T）。</summary>
        internal static T FindIn<T>(DependencyObject root, Func<T, bool> pick) where T : DependencyObject
        {
            // Depth-first: each child is tested before its descendants, and the first match wins;
            // a null pick accepts the first T found.
            if (root == null) return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var c = VisualTreeHelper.GetChild(root, i);
                if (c is T t && (pick == null || pick(t))) return t;
                var hit = FindIn(c, pick);
                if (hit != null) return hit;
            }
            return null;
        }
    }
}
