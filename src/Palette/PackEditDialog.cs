using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Peltaren.Services;

namespace Peltaren.Palette
{
    /// <summary>
    /// “装箱结果微调”（「排 布 微 调」）：
    /// 出完 3D 箱子之后还不放心、想**改**的人用的 —— 打开就是这一次排出的那一箱：
    /// ① 挪**整层**：层号可以直接敲，也能用 ↑↓ 逐层挪 ——
    ///    指定的层放不下时给出提示，这时不能确定出图；
    /// ②「锁」只对**重新自动排布**起作用：勾上的板保持现在的层号，其余重算；
    /// ③ 模型改过了可以回到图纸重新框选。
    /// 只是**辅助改一下**：改动只作用于这一次，不写进图纸、不留给下次。
    /// </summary>
    public class PackEditDialog : Window
    {
        public bool Accepted { get; private set; }

        /// <summary>想按箱子里的块回到图纸重新框选（模型改过了就用这个）。</summary>
        public bool WantReselect { get; private set; }

        /// <summary>用户挪过之后**仍然认可**的每件放哪层（按**件序**）。Accepted 为真才有意义。</summary>
        public List<int> LayerOf { get; private set; }

        private readonly List<Peltaren.Services.PackLayout.Part> _parts;
        private readonly Peltaren.Services.PackLayout.Options _opt;

        private readonly StackPanel _listPanel = new StackPanel();
        private readonly TextBlock _sumLine;
        private readonly TextBlock _banner;
        private readonly Button _okBtn;

        private sealed class Row
        {
            /// <summary>件序（与 Peltaren.Services.PackLayout.Expand 同序）</summary>
            public int Inst;
            public string Code;       // 编号（只用于显示）
            public string Name;       // 板件名
            public string Spec;       // “长 × 宽 × 厚”
            public double T;          // 厚（排序用：厚的放下面）
            public double Area;       // 底面积（排序用：大的在前）
            public int    Layer;      // 1 起
            public bool   Locked;     // 锁：重新自动排布时保持这一层
            public TextBox Box;       // 列表里那一格
        }

        private readonly List<Row> _rows = new List<Row>();

        // 表格列宽（表头 / 行同一套宽度）
        private const double W_CODE  =  78;
        private const double W_SPEC  = 150;
        private const double W_LAYER =  60;
        private const double W_MOVE  =  62;
        private const double W_LOCK  =  40;

        // 行底色（奇数层和偶数层各一档 —— 只区分“这一层”）
        private static readonly Brush RowBgOdd  = new SolidColorBrush(Color.FromRgb(27, 32, 39));   // #1b2027
        private static readonly Brush RowBgEven = new SolidColorBrush(Color.FromRgb(21, 26, 33));   // #151a21

        /// <param name="parts">本次框到的板件（按图纸顺序，0 起）</param>
        /// <param name="opt">本次用的排布参数</param>
        /// <param name="layerOf">本次落位给出的**每件实际层号**（1 起）；传 null 就重排</param>
        public PackEditDialog(IList<Peltaren.Services.PackLayout.Part> parts, Peltaren.Services.PackLayout.Options opt, IList<int> layerOf)
        {
            _parts = new List<Peltaren.Services.PackLayout.Part>();
            if (parts != null) foreach (var p in parts) _parts.Add(p);
            // Without options, the command's defaults are used, so Expand and Compute always get a
            // non-null argument.
            _opt = opt ?? CommandsPack3D.DefaultPackOptions();

            Title = "排布微调 · 包装";
            Width = 726;            // 最初设定的宽度 ×1.1（660×1.1 = 726，只横向放大）
            Height = 640;           // 加高：多几行，列表框更从容（可再拖大）
            MinWidth = 640;
            MinHeight = 460;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Palette.MyLibPackSkin.Bg;
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI, Arial");
            ShowInTaskbar = false;

            // ---- 件序（与排布的登记顺序完全一致）和每件默认层 ----
            var insts = Peltaren.Services.PackLayout.Expand(Peltaren.Services.PackLayout.WithHardware(_parts, _opt));
            var init = new List<int>();
            // The supplied layers are used only when there is exactly one per instance. Otherwise
            // the automatic result is used, and any instances it does not cover go to layer 1.
            if (layerOf != null && layerOf.Count == insts.Count)
                foreach (var k in layerOf) init.Add(k);
            else
            {
                var rs = Peltaren.Services.PackLayout.Compute(_parts, _opt);
                if (rs.InstanceLayer.Count == insts.Count)
                    foreach (var k in rs.InstanceLayer) init.Add(k);
                for (int i = init.Count; i < insts.Count; i++) init.Add(1);
            }

            // The first pass counts how often each code occurs, so that only codes that repeat get
            // a running suffix. Codes are compared case-insensitively. For example, two pieces
            // coded A are shown as, while a single B stays B.
            var cnt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var total = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in insts)
            {
                var c0 = it.Code ?? "";
                int t0; total.TryGetValue(c0, out t0); total[c0] = t0 + 1;
            }
            for (int i = 0; i < insts.Count; i++)
            {
                var it = insts[i];
                var code = it.Code ?? "";
                int k0; cnt.TryGetValue(code, out k0); cnt[code] = k0 + 1;      // 同编号：第几件的标记
                // An empty or null code is shown as "—". All empty codes share one count, so
                // several of them become —-1, —-2 and so on.
                var code1 = string.IsNullOrEmpty(code) ? "—" : code;
                if (total[code] > 1) code1 = code1 + "-" + (k0 + 1).ToString(CultureInfo.InvariantCulture);
                int layer = i < init.Count ? init[i] : 1;
                _rows.Add(new Row
                {
                    Inst  = i,
                    Code  = code1,
                    Name  = string.IsNullOrEmpty(it.Name) ? "—" : it.Name,
                    Spec  = string.Format("{0:0.#}×{1:0.#}×{2:0.#}", it.L, it.W, it.T),
                    T     = it.T,
                    Area  = it.L * it.W,
                    Layer = layer < 1 ? 1 : layer,
                });
            }

            // ---- 版面 ----
            var root = new Grid { Margin = new Thickness(14, 12, 14, 12) };
            for (int i = 0; i < 5; i++) root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());                                  // 无限行
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var title = MyLibPackSkin.Txt("排 布 微 调", 14, MyLibPackSkin.TextMain, false);
            title.FontWeight = FontWeights.Bold;
            title.Margin = new Thickness(0, 0, 0, 4);
            Grid.SetRow(title, 0); root.Children.Add(title);

            var sub = MyLibPackSkin.Txt("改「层」这一格就行：层号可以直接敲，也能用 ↑↓ 逐层挪。改完按右下角「确 定 并 出 图」，箱子会整套重算重画。", 11, MyLibPackSkin.TextDim, true);
            sub.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(sub, 1); root.Children.Add(sub);

            _sumLine = MyLibPackSkin.Txt("", 11, MyLibPackSkin.TextMain, true);
            _sumLine.Margin = new Thickness(0, 0, 0, 6);
            Grid.SetRow(_sumLine, 2); root.Children.Add(_sumLine);

            _banner = MyLibPackSkin.Txt("", 11, MyLibPackSkin.TextDim, true);
            _banner.MinHeight = 18;
            _banner.Margin = new Thickness(0, 0, 0, 6);
            Grid.SetRow(_banner, 3); root.Children.Add(_banner);

            // ---- 表头 ----
            var head = BuildGrid();
            AddCell(head, 0, MyLibPackSkin.Txt("编号", 11, MyLibPackSkin.TextDim, false));
            AddCell(head, 1, MyLibPackSkin.Txt("名称", 11, MyLibPackSkin.TextDim, false));
            AddCell(head, 2, MyLibPackSkin.Txt("规格（长×宽×厚）", 11, MyLibPackSkin.TextDim, false));
            AddCell(head, 3, MyLibPackSkin.Txt("层", 11, MyLibPackSkin.TextDim, false));
            AddCell(head, 4, MyLibPackSkin.Txt("挪层", 11, MyLibPackSkin.TextDim, false));
            AddCell(head, 5, MyLibPackSkin.Txt("锁", 11, MyLibPackSkin.TextDim, false));
            var headB = new Border
            {
                Child = head, Padding = new Thickness(4, 0, 4, 4),
                BorderBrush = MyLibPackSkin.BorderClr, BorderThickness = new Thickness(0, 0, 0, 1),
                Margin = new Thickness(0, 0, 0, 2),
            };
            Grid.SetRow(headB, 4); root.Children.Add(headB);

            // ---- 列表（件很多时可滚动）----
            var scrollW = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _listPanel,
                Background = MyLibPackSkin.CtrlBg, Margin = new Thickness(0, 0, 0, 4),
            };
            var listB = new Border
            {
                Child = scrollW,
                BorderBrush = MyLibPackSkin.BorderClr, BorderThickness = new Thickness(1),
            };
            Grid.SetRow(listB, 5); root.Children.Add(listB);

            var foot = MyLibPackSkin.Txt("「锁」只对「重 新 自 动 排 布」起作用：勾上的板保持现在的层号，其余回自动结果。\n本窗的改动只作用于这一次，不写进图纸、不留到下次开图。", 10.5, MyLibPackSkin.TextDim, true);
            foot.Margin = new Thickness(0, 0, 0, 6);
            Grid.SetRow(foot, 6); root.Children.Add(foot);

            // ---- 底部按钮 ----
            var btnRow = new Grid();
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            btnRow.ColumnDefinitions.Add(new ColumnDefinition());
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var bLeft = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var bRecon = MyLibPackSkin.MakeButton("重 新 框 选", 96, MyLibPackSkin.Neutral, MyLibPackSkin.TextMain);
            bRecon.Margin = new Thickness(0, 0, 8, 0);
            bRecon.ToolTip = "回到图纸重新框一遍板件（模型改过了就用这个）。";
            // This closes with Accepted left false. The caller should check WantReselect first.
            bRecon.Click += delegate { WantReselect = true; Close(); };
            bLeft.Children.Add(bRecon);
            var bAuto = MyLibPackSkin.MakeButton("重 新 自 动 排 布", 122, MyLibPackSkin.Neutral, MyLibPackSkin.TextMain);
            bAuto.ToolTip = "按自动算法重排一遍；勾了「锁」的那几件保持现在的层号。";
            bAuto.Click += delegate { AutoRedo(); };
            bLeft.Children.Add(bAuto);
            Grid.SetColumn(bLeft, 0); btnRow.Children.Add(bLeft);

            var bRight = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            var bCancel = MyLibPackSkin.MakeButton("取 消", 88, MyLibPackSkin.Neutral, MyLibPackSkin.TextMain);
            bCancel.Margin = new Thickness(0, 0, 8, 0);
            bCancel.ToolTip = "什么都不改，直接关窗（图上已出的箱子保持原样）。";
            bCancel.Click += delegate { Close(); };
            bRight.Children.Add(bCancel);
            _okBtn = MyLibPackSkin.MakeButton("确 定 并 出 图", 132, MyLibPackSkin.Accent, MyLibPackSkin.AccentInk);
            _okBtn.ToolTip = "按这张表重算排布，并把 3D 箱子重新画一遍（先清掉上一轮的）。";
            _okBtn.Click += delegate { Accept(); };
            bRight.Children.Add(_okBtn);
            Grid.SetColumn(bRight, 2); btnRow.Children.Add(bRight);

            Grid.SetRow(btnRow, 7);
            root.Children.Add(btnRow);

            Content = root;
            // Esc closes the same way as Cancel: Accepted stays false and LayerOf stays null.
            PreviewKeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };

            Normalize();
            Rebuild();
            Recompute();
        }

        // ================================ 表格行 ================================

        private static Grid BuildGrid()
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(W_CODE) });                 // 编号
            g.ColumnDefinitions.Add(new ColumnDefinition());                                                 // 名称
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(W_SPEC) });                // 规格
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(W_LAYER) });               // 层 ∪ 输入框
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(W_MOVE) });                // 挪层 ∪ ↑↓
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(W_LOCK) });                // 锁
            return g;
        }

        private static void AddCell(Grid g, int col, UIElement el)
        {
            if (el is FrameworkElement fe)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
                fe.Margin = new Thickness(col == 0 ? 0 : 6, 0, 0, 0);                                       // 列与列之间的留白
            }
            Grid.SetColumn(el, col);
            g.Children.Add(el);
        }

        /// <summary>把列表按 (层, 厚, 底面积, 件序) 排好序再铺（放在列表框里各条不错位）。</summary>
        private void Rebuild()
        {
            // Clearing the list removes the text boxes, and a focused box then fires LostFocus.
            // _busy keeps that late Commit from re-entering while the rows are being rebuilt.
            _busy = true;
            try
            {
                _rows.Sort(CompareRows);
                _listPanel.Children.Clear();
                foreach (var r in _rows) _listPanel.Children.Add(BuildRowVisual(r));
            }
            finally { _busy = false; }
        }

        private static int CompareRows(Row a, Row b)
        {
            if (a.Layer != b.Layer) return a.Layer.CompareTo(b.Layer);
            // Thicker boards sort first, so they are listed as the bottom of their layer. The 1e-6
            // tolerance keeps tiny floating-point differences in T or area from reordering equal
            // pieces. Inst is the final tie-break, which keeps the order stable.
            if (Math.Abs(a.T - b.T) > 1e-6) return b.T.CompareTo(a.T);          // 厚在下面
            if (Math.Abs(a.Area - b.Area) > 1e-6) return b.Area.CompareTo(a.Area);
            return a.Inst.CompareTo(b.Inst);
        }

        private UIElement BuildRowVisual(Row r)
        {
            var g = BuildGrid();
            AddCell(g, 0, MyLibPackSkin.Txt(r.Code, 11.5, MyLibPackSkin.TextMain, false));
            AddCell(g, 1, MyLibPackSkin.Txt(r.Name, 11.5, MyLibPackSkin.TextDim, false));
            AddCell(g, 2, MyLibPackSkin.Txt(r.Spec, 11.5, MyLibPackSkin.TextMain, false));

            var txt = new TextBox
            {
                Text = r.Layer.ToString(CultureInfo.InvariantCulture),
                Width = W_LOCK, Height = 22, FontSize = 11.5, TextAlignment = TextAlignment.Center,
                Background = MyLibPackSkin.CtrlBg, Foreground = MyLibPackSkin.TextMain,
                CaretBrush = MyLibPackSkin.TextMain, BorderBrush = MyLibPackSkin.BorderClr, BorderThickness = new Thickness(1),
                VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(0),
                ToolTip = "这一件放在第几层（1 起）。留空或乱打一律回到原来的层号。",
            };
            r.Box = txt;
            // Losing focus commits without re-sorting, so the list does not jump under the user.
            // Pressing Enter commits and re-sorts.
            txt.LostFocus += delegate { Commit(r, false); };
            txt.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Enter) { Commit(r, true); e.Handled = true; return; }
                if (e.Key == Key.Up)    { Move(r, -1); e.Handled = true; return; }
                if (e.Key == Key.Down)  { Move(r, +1); e.Handled = true; return; }
            };
            AddCell(g, 3, txt);

            var moveP = new StackPanel { Orientation = Orientation.Horizontal };
            var up = MyLibPackSkin.MakeButton("↑", 26, MyLibPackSkin.Neutral, MyLibPackSkin.TextMain);
            up.Height = 22; up.FontSize = 11.5; up.Margin = new Thickness(0, 0, 2, 0);
            up.ToolTip = "移到上一层";
            up.Click += delegate { Move(r, -1); };
            moveP.Children.Add(up);
            var down = MyLibPackSkin.MakeButton("↓", 26, MyLibPackSkin.Neutral, MyLibPackSkin.TextMain);
            down.Height = 22; down.FontSize = 11.5;
            down.ToolTip = "移到下一层";
            down.Click += delegate { Move(r, +1); };
            moveP.Children.Add(down);
            AddCell(g, 4, moveP);

            var lock_ = new CheckBox { IsChecked = r.Locked, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                                        Foreground = MyLibPackSkin.TextMain, ToolTip = "勾上 ⇒ 点「重 新 自 动 排 布」时这一件保持现在的层号" };
            lock_.Checked   += delegate { r.Locked = true; };
            lock_.Unchecked += delegate { r.Locked = false; };
            AddCell(g, 5, lock_);

            var row = new Border
            {
                Child = g,
                Background = (r.Layer % 2 == 1) ? RowBgOdd : RowBgEven,
                Padding = new Thickness(4, 3, 4, 3),
                BorderBrush = MyLibPackSkin.CtrlBg, BorderThickness = new Thickness(0, 0, 0, 1),
            };
            return row;
        }

        // ================================ 放层规则 ================================

        private bool _busy;

        /// <summary>把所有格子里的数按行重写一遍。</summary>
        private void SyncBoxes()
        {
            // The previous _busy value is restored rather than cleared, because SyncBoxes runs
            // inside Commit and may be nested in other guarded work. Rewriting Text here must not
            // trigger another commit.
            var save = _busy; _busy = true;
            try
            {
                foreach (var r in _rows) if (r.Box != null) r.Box.Text = r.Layer.ToString(CultureInfo.InvariantCulture);
            }
            finally { _busy = save; }
        }

        private int MaxLayer()
        {
            int m = 1;
            foreach (var r in _rows) if (r.Layer > m) m = r.Layer;
            return m;
        }

        /// <summary>把层号收紧成「从 1 起连续」（空层收掉）。</summary>
        private void Normalize()
        {
            var used = new List<int>();
            // Layers are remapped in ascending order, and each used value is at least its new
            // number. A row renumbered earlier therefore never matches a later used value. For
            // example, {1, 3, 4} becomes {1, 2, 3}.
            foreach (var r in _rows) if (!used.Contains(r.Layer)) used.Add(r.Layer);
            used.Sort();
            for (int i = 0; i < used.Count; i++)
                foreach (var r in _rows) if (r.Layer == used[i]) r.Layer = i + 1;
        }

        /// <summary>把格子里的字落到那一行上；resort 为真时顺手再排一次序。</summary>
        private void Commit(Row r, bool resort)
        {
            if (_busy || r == null) return;
            int v;
            if (!int.TryParse(r.Box == null ? "" : (r.Box.Text ?? "").Trim(),
                              NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) v = r.Layer;
            if (v < 1) v = 1;
            // A piece may go at most one layer above the current top, so it can open one new layer
            // but cannot leave a gap. With layers 1 to 3, typing 9 gives 4. Blank or non-numeric
            // text keeps the old layer, and 0 or negative values become 1.
            var max = MaxLayer() + 1;            // 「最多比现有最大层高一层」—— 不允许跳
            if (v > max) v = max;
            r.Layer = v;
            Normalize();
            if (resort) Rebuild(); else SyncBoxes();
            Recompute();
        }

        private void Move(Row r, int delta)
        {
            if (_busy || r == null) return;
            // Any half-typed number in the box is applied first, so the step of one layer counts
            // from what the user sees. Commit clamps that value, and the move is then clamped
            // again to the range 1 to max+1.
            Commit(r, false);
            int v = r.Layer + delta;
            if (v < 1) v = 1;
            var max = MaxLayer() + 1;
            if (v > max) v = max;
            r.Layer = v;
            Normalize();
            Rebuild();
            Recompute();
        }

        private void AutoRedo()
        {
            if (_busy) return;
            // Compute is given no layer list here, so this is a fresh automatic run. Locked rows
            // then overwrite their own instance slot with their current layer.
            var rs = Peltaren.Services.PackLayout.Compute(_parts, _opt);
            var withLocks = new List<int>();
            if (rs.InstanceLayer.Count == _rows.Count) foreach (var k in rs.InstanceLayer) withLocks.Add(k);
            // If the automatic result has the wrong count, every unlocked piece falls back to
            // layer 1.
            for (int i = withLocks.Count; i < _rows.Count; i++) withLocks.Add(1);
            foreach (var r in _rows)
                if (r.Locked && r.Inst >= 0 && r.Inst < withLocks.Count) withLocks[r.Inst] = r.Layer;   // 锁住的归原位，其余采新
            if (withLocks.Count == _rows.Count)
                for (int i = 0; i < _rows.Count; i++)
                {
                    var inst = _rows[i].Inst;
                    var k = inst >= 0 && inst < withLocks.Count ? withLocks[inst] : 1;
                    _rows[i].Layer = k < 1 ? 1 : k;
                }
            Normalize();
            Rebuild();
            Recompute();
        }

        /// <summary>从列表框读回每件的层号（按**件序**排好）。</summary>
        private List<int> CurrentLayers()
        {
            // Layers are returned by instance order, not by display order, because the display is
            // re-sorted. Any slot that no row covers stays at 1.
            var layers = new int[_rows.Count]; for (int i = 0; i < layers.Length; i++) layers[i] = 1;
            foreach (var r in _rows) if (r.Inst >= 0 && r.Inst < layers.Length) layers[r.Inst] = r.Layer;
            return new List<int>(layers);
        }

        private Peltaren.Services.PackLayout.Result _last;

        private void Recompute()
        {
            var layers = CurrentLayers();
            // The layout is recalculated with the forced layers, and the result is kept so that
            // Accept can check it. Every edit ends here, so the summary, the banner and the OK
            // button always match the table.
            _last = Peltaren.Services.PackLayout.Compute(_parts, _opt, layers);
            var r = _last;
            // ---- 顶部统计 ----
            var sb = new System.Text.StringBuilder();
            sb.AppendFormat("件数 {0} ｜ 层数 {1} ｜ 真实高 {2:0.#} mm", r.Pieces, r.Layers.Count, r.RealHeight);
            if (_opt.AutoGrowBox)
            {
                double oL, oW, oH;
                // The outer size is estimated with a default BoxSpec, so it is only a preview.
                Peltaren.Services.PackModel3D.OuterOf(r, new Peltaren.Services.PackModel3D.BoxSpec(), out oL, out oW, out oH);
                sb.AppendFormat("\n箱底排布区 {0:0.#} × {1:0.#} mm ｜ 箱内净空 {2:0.#} × {3:0.#} mm ｜ 预计外廓 {4:0.#} × {5:0.#} × {6:0.#} mm",
                                r.AreaL, r.AreaW, r.InnerL, r.InnerW, oL, oW, oH);
            }
            else sb.AppendFormat(" ｜ 箱内净空 {0:0.#} × {1:0.#} mm", r.InnerL, r.InnerW);
            sb.Append("\n层占用：");
            for (int i = 0; i < r.Layers.Count; i++)
            {
                var L = r.Layers[i]; double used = 0;
                foreach (var b in L.Boards) used += b.L * b.W;
                // This guard stops a division by zero when the layout area is empty; the fill then
                // shows 0%. Fill is the sum of the boards' L×W divided by the layout area. For
                // example, 0.6 m² of boards on a 1000×1000 mm base shows 60%.
                var pct = (r.AreaL * r.AreaW > 1e-6) ? used / (r.AreaL * r.AreaW) * 100 : 0;
                if (i > 0) sb.Append("　｜　");
                sb.AppendFormat("第{0}层 {1}件 {2:0}% 高{3:0.#}", L.Index, L.Boards.Count, pct, L.Height);
            }
            _sumLine.Text = sb.ToString();
            // ---- 警示栏 ----
            if (r.OverrideProblems.Count > 0)
            {
                var ep = new System.Text.StringBuilder();
                // Only the first three problems are listed, followed by a count of the rest. While
                // any problem remains, OK is disabled, so an impossible layout cannot be accepted.
                ep.Append("⚠ 这样放不下 —— 下面这些板件的**底面积**在指定的那一层已经摆满了。改小层号，或把它挪到别的层：");
                int k = 0;
                foreach (var p in r.OverrideProblems)
                {
                    if (k >= 3) { ep.AppendFormat("\n· …另有 {0} 条（改好后这个提示会自己消失）", r.OverrideProblems.Count - k); break; }
                    ep.Append("\n· ").Append(p); k++;
                }
                _banner.Text = ep.ToString();
                _banner.Foreground = Palette.MyLibPackSkin.Warn;
                _okBtn.IsEnabled = false;
            }
            else if (r.AreaGrowLayer > 0)
            {
                // 某层装不下、在**横向**面积里续住了 → 箱底比自动排布更大了，
                // 也就是**马上要出一个更大的箱子**。
                var grew = r.AreaAutoL * r.AreaAutoW > 1e-6 ? r.AreaL * r.AreaW / (r.AreaAutoL * r.AreaAutoW) : 1;
                var eg = new System.Text.StringBuilder();
                eg.Append("✔ 每件都塞得进了 —— ").Append(r.AreaFitNote).Append("。");
                // The warning appears when the base area grows to more than twice the automatic
                // base. For example, going from 1000×600 to 1500×900 is 2.25 times, which triggers
                // it. The dim colour is used when the growth is smaller. If the automatic area is
                // zero, the ratio is taken as 1.
                if (grew > 2.0)
                    eg.AppendFormat("\n⚠ 箱底面积已经到原来的 {0:0.#} 倍（{1:0.#} × {2:0.#} mm），这么大的纸箱厂能不能做请先确认；想小一点就把挤在一起的那几件挪到别的层。", grew, r.AreaL, r.AreaW);
                _banner.Text = eg.ToString();
                _banner.Foreground = grew > 2.0 ? Palette.MyLibPackSkin.Warn : Palette.MyLibPackSkin.TextDim;
                _okBtn.IsEnabled = true;
            }
            else
            {
                _banner.Text = "✔ 每件都塞得进指定的那一层 —— 可以按「确 定 并 出 图」。";
                _banner.Foreground = Palette.MyLibPackSkin.TextDim;
                _okBtn.IsEnabled = true;
            }
        }

        private void Accept()
        {
            // This repeats the disabled-button rule in case Accept is reached while problems
            // remain or before any computation. LayerOf is set only on a real accept.
            if (_last == null || _last.OverrideProblems.Count > 0) return;
            LayerOf = CurrentLayers();
            Accepted = true;
            Close();
        }
    }
}
