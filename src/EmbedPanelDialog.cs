/*
 * Collects the parameters for an embedded panel (drawer bottom or back panel) and its matching
 * slots in one WPF dialog built in code. The constructor lays out a nine-row grid and seeds the
 * boxes from EmbedPanelData, using defaults where thickness or offset is missing. Each text edit,
 * kind switch and through-slot toggle calls Refresh. Refresh reparses all five boxes, checks them
 * against fixed limits and limits derived from the context, enables the OK button, and shows
 * either a size preview or the first rule that failed. Only the OK button runs TryCommit, which
 * validates again and fills Result; the flip button closes with FlipRequested set instead.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peltaren
{
    // ============================================================
    //  内嵌板弹窗参数 + 结果
    //
    //  板厚 / 插入量 / 距端 / 两个余量在一个窗里填，
    //  槽由这些值当场算出，所以板和槽永远对得上。
    //  抽底板与背板各记各的板厚和距端。
    // ============================================================

    /// <summary>弹窗要显示的上下文（按板类型）。</summary>
    public class EmbedPanelData
    {
        public double CavityA, CavityB;     // 内空 W × D
        public double TubeDepth;            // 可用延出深度
        public double WallThin;             // 四周板里最薄那块（槽深不能把它挖穿）
        public int    Kind;                 // 0底板 1背板
        /// <summary>
        /// Remembered thickness and offset for each kind, plus the shared insert; the constructor
        /// replaces a thickness of zero or less, or a negative offset, with its own defaults.
        /// </summary>
        public double ThickDrawer, ThickBack, Insert;
        public double OffsetDrawer, OffsetBack, Wm, Dm;
        public bool   Through;
        /// <summary>
        /// These texts are shown as context lines; an empty string is shown as a placeholder.
        /// </summary>
        public string SpaceText      = "";
        public string DirectionText  = "";
        public string BoardsText     = "";
    }

    /// <summary>对话框关闭后从这里读结果。</summary>
    public class EmbedParam
    {
        public int    Kind;      // 0底板 1背板
        public double Thickness;
        public double Insert;
        public double Offset;
        public double Wm, Dm;
        public bool   Through;   // true=通槽（两端打通到壁板边）；false=不通槽（默认）
    }

    /// <summary>内嵌板参数弹窗。</summary>
    public class EmbedPanelDialog : Window
    {
        /// <summary>
        /// Never null after construction, because a null argument is replaced by an empty
        /// EmbedPanelData.
        /// </summary>
        readonly EmbedPanelData _d;
        TextBox _tBox, _iBox, _oBox, _wBox, _dBox;
        TextBlock _hint, _preview, _warn;
        Button _okBtn;
        CheckBox _through;
        int _kind;
        /// <summary>
        /// The remembered pair for each kind; the boxes show only the active kind's pair, and the
        /// other pair waits here until SwitchKind swaps it back.
        /// </summary>
        double _thickDrawer, _thickBack, _offDrawer, _offBack;
        /// <summary>
        /// True while SwitchKind rewrites the boxes, so Refresh calls driven by TextChanged, and
        /// any re-entry into SwitchKind, are skipped until both boxes hold the new kind's values.
        /// </summary>
        bool _silent;

        /// <summary>对话框结果。点「反向」返回 false 且 FlipRequested=true，
        /// 调用方据此去翻方向再弹，不影响现有的确定/取消语义。</summary>
        public bool Confirmed { get; private set; }
        public bool FlipRequested { get; private set; }
        /// <summary>
        /// Filled only by a successful TryCommit; after cancel or flip it keeps its default zero
        /// values.
        /// </summary>
        public EmbedParam Result { get { return _out; } }
        readonly EmbedParam _out = new EmbedParam();

        // 用户至少要能把板嵌出去一点（≥ 0.5）且余量非负。
        // 插入量上限不是常数，取决于「槽深 = 插入量+槽深余量」何时会把四周板打穿。
        const double MarginMax = 5,     // 槽宽余量 / 槽深余量的上限
                     ThickMin = 1, ThickMax = 60,
                     InsertMin = 0.5;

        public EmbedPanelDialog(EmbedPanelData data)
        {
            _d = data ?? new EmbedPanelData();
            // Any Kind other than 1 is treated as a drawer bottom (0).
            _kind = _d.Kind == 1 ? 1 : 0;
            // A thickness of 0 or less counts as not remembered, so 18 (drawer) or 9 (back) is
            // used; an offset of 0 is kept, and 10 or 12 is used only when the offset is negative.
            _thickDrawer = _d.ThickDrawer > 0 ? _d.ThickDrawer : 18;
            _thickBack   = _d.ThickBack   > 0 ? _d.ThickBack   : 9;
            _offDrawer   = _d.OffsetDrawer >= 0 ? _d.OffsetDrawer : 10;
            _offBack     = _d.OffsetBack   >= 0 ? _d.OffsetBack   : 12;

            Title = "内嵌板";
            Width = 720;
            Height = 630;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(33, 40, 48));
            ResizeMode = ResizeMode.NoResize;

            var root = new Grid { Margin = new Thickness(14) };
            // Rows: 0 title, 1 context, 2 kind, 3 form, 4 offset hint, 5 through slot, 6 preview,
            // 7 warning, 8 buttons.
            for (int i = 0; i < 9; i++)
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // 0 标题
            var head = new TextBlock {
                Text = "生成内嵌板的参数（板与槽同一次算出来，所以永远不会对不上）",
                Foreground = Brushes.White, FontWeight = FontWeights.Bold,
                Margin = new Thickness(0,0,0,8)
            };
            Grid.SetRow(head, 0); root.Children.Add(head);

            // 1 上下文（自动算，不用手填）
            var space = new StackPanel { Margin = new Thickness(0,0,0,10) };
            space.Children.Add(InfoLine(_d.SpaceText, Color.FromRgb(156, 195, 224)));
            space.Children.Add(InfoLine(_d.DirectionText, Color.FromRgb(255, 190, 0)));
            space.Children.Add(InfoLine("四周板：" + _d.BoardsText, Color.FromRgb(139, 148, 158)));
            Grid.SetRow(space, 1); root.Children.Add(space);

            // 2 类型（抽底板 / 背板 二选一）
            var kindRow = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(0,0,0,10) };
            kindRow.Children.Add(new TextBlock { Text = "类  型", Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,10,0) });
            var r0 = new RadioButton { Content = "抽底板", GroupName = "embedKind", IsChecked = _kind == 0,
                Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0,0,18,0) };
            var r1 = new RadioButton { Content = "背  板", GroupName = "embedKind", IsChecked = _kind == 1,
                Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0,0,18,0) };
            // Checked fires only for the button being selected, and SwitchKind ignores a kind that
            // is already active.
            r0.Checked += (s, e) => SwitchKind(0);
            r1.Checked += (s, e) => SwitchKind(1);
            kindRow.Children.Add(r0); kindRow.Children.Add(r1);
            kindRow.Children.Add(new TextBlock { Text = "两类各记各的上次值（板厚 / 距端 分开记）",
                Foreground = new SolidColorBrush(Color.FromRgb(139, 148, 158)), FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center });
            Grid.SetRow(kindRow, 2); root.Children.Add(kindRow);

            // 3 要填的量
            var form = new Grid { Margin = new Thickness(0,0,0,4) };
            // Columns alternate between a 96 px label and a star-sized box, giving two label/box
            // pairs per row.
            for (int c = 0; c < 4; c++)
                form.ColumnDefinitions.Add(new ColumnDefinition {
                    Width = c % 2 == 0 ? new GridLength(96) : new GridLength(1, GridUnitType.Star) });
            for (int r = 0; r < 3; r++)
                form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The thickness and offset boxes start from the active kind's remembered values; the
            // insert and both margins are shared by both kinds.
            _tBox = NumBox(_kind == 0 ? _thickDrawer : _thickBack);
            _iBox = NumBox(_d.Insert);
            _oBox = NumBox(_kind == 0 ? _offDrawer : _offBack);
            _wBox = NumBox(_d.Wm);
            _dBox = NumBox(_d.Dm);

            AddCell(form, 0, 0, "板  厚", _tBox, "新板的厚度（mm）");
            AddCell(form, 0, 2, "插入量", _iBox, "每一边**嵌进**四周板多少 ⇒ 就是每条槽的净槽深（mm）");
            AddCell(form, 1, 0, "距  端", _oBox, "新板**外表面**到四周板末端的距离（mm）");
            AddCell(form, 2, 0, "槽宽余量", _wBox, "总量：槽宽 = 板厚 + 本值，两侧各分一半");
            AddCell(form, 2, 2, "槽深余量", _dBox, "单向：槽深 = 插入量 + 本值，只往壁板里让");

            Grid.SetRow(form, 3); root.Children.Add(form);

            // 4 距端说明
            _hint = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(180,178,169)),
                TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0,4,0,8) };
            Grid.SetRow(_hint, 4); root.Children.Add(_hint);

            // 5 通槽开关，默认不勾
            var tRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,0,0,8) };
            _through = new CheckBox { Content = "通  槽（默认不勾）", IsChecked = false,
                Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "勾上 = 每条槽沿**槽长方向**两端打通到壁板板边；不勾 = 槽长就是新板实际伸进去那一截（正常就该不勾）" };
            _through.Checked += (s,e)=>Refresh();
            _through.Unchecked += (s,e)=>Refresh();
            tRow.Children.Add(_through);
            tRow.Children.Add(new TextBlock { Text = "  ── 不勾就是真实的槽长（被壁板自身长度夹住是正常的搭接关系）",
                Foreground = new SolidColorBrush(Color.FromRgb(139,148,158)), FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center });
            Grid.SetRow(tRow, 5); root.Children.Add(tRow);

            // 6 预览 + 7 警报（插入量顶着四周板最薄那块壁板的厚度走）
            _preview = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(159,225,203)),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,6) };
            Grid.SetRow(_preview, 6); root.Children.Add(_preview);
            _warn = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(224,160,96)),
                TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0,0,0,8) };
            Grid.SetRow(_warn, 7); root.Children.Add(_warn);

            // 8 按钮行：反向 / 取消 / 确定
            var bar = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0,8,0,0) };
            var flipBtn = new Button { Content = "反  向", Width = 84, Height = 30, Margin = new Thickness(0,0,8,0) };
            UiButton.Skin(flipBtn, UiBtnKind.Tool);
            flipBtn.ToolTip = "把方向翻过来（= 板放到另一侧）。点完会回到图上看箭头，再进来设参数。";
            // Both flip and cancel close with DialogResult false, so the caller can tell a flip
            // from a cancel only through FlipRequested.
            flipBtn.Click += (s,e)=>{ FlipRequested=true; Confirmed=false; DialogResult=false; Close(); };
            var cancel = new Button { Content = "取消", Width = 80, Height = 30, Margin = new Thickness(0,0,8,0) };
            UiButton.Skin(cancel, UiBtnKind.Secondary);
            cancel.Click += (s,e)=>{ Confirmed=false; DialogResult=false; Close(); };
            _okBtn = new Button { Content = "开槽并生成板", Width = 120, Height = 30,
                Background = new SolidColorBrush(Color.FromRgb(59,130,246)),
                Foreground = Brushes.White, FontWeight = FontWeights.Bold };
            // The button is already disabled while the inputs are invalid, but TryCommit validates
            // again, and the window stays open if that fails.
            _okBtn.Click += (s,e)=>{ if (TryCommit()) { Confirmed=true; DialogResult=true; Close(); } };
            bar.Children.Add(flipBtn); bar.Children.Add(cancel); bar.Children.Add(_okBtn);
            var footer = new Grid(); footer.Children.Add(bar);
            root.Children.Add(footer);
            Grid.SetRow(footer, 8);
            Content = root;

            // Runs once after all controls exist, so the hint, button state and preview match the
            // seeded values before the window first appears.
            Refresh();
            // Focuses and selects the thickness box once the window has loaded; any failure to
            // focus is swallowed.
            Loaded += (s,e)=>{ try{ _tBox.Focus(); _tBox.SelectAll(); }catch{} };
        }

        // ---- 两类各记各的，记忆不能互相覆盖 ----
        void SwitchKind(int kind)
        {
            if (_silent || kind == _kind) return;
            _silent = true;
            try
            {
                double v;
                // The outgoing kind keeps a new thickness only if it parses and is positive, and a
                // new offset only if it parses and is non-negative, so an invalid entry never
                // overwrites a remembered value. Example: with the drawer kind active and 16 in
                // the thickness box, switching to back stores 16 as the drawer thickness and loads
                // the back thickness, such as 9.
                if (TryNum(_tBox, out v) && v > 0)
                {
                    if (_kind == 0) _thickDrawer = v; else _thickBack = v;
                }
                if (TryNum(_oBox, out v) && v >= 0)
                {
                    if (_kind == 0) _offDrawer = v; else _offBack = v;
                }
                _kind = kind;
                // Writing Text raises TextChanged; _silent makes those Refresh calls return early,
                // and the single Refresh after the finally runs once both boxes are updated.
                _tBox.Text = Mm(kind == 0 ? _thickDrawer : _thickBack);
                _oBox.Text = Mm(kind == 0 ? _offDrawer : _offBack);
            }
            finally { _silent = false; }
            Refresh();
        }

        // 按不变区域解析，'.' 总是小数点
        bool TryNum(TextBox tb, out double v)
        {
            // A null box or null text parses as empty and fails; surrounding whitespace is
            // trimmed, and a comma is not accepted as a decimal separator.
            return double.TryParse((tb == null ? "" : tb.Text ?? "").Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        // ---- 限幅 ----
        double OffsetMax(double thick) { return Math.Max(0, _d.TubeDepth - thick); }
        /// <summary>
        /// The slot depth (insert + dm) must leave 0.5 of the thinnest wall: WallThin 18 and dm 1
        /// give a maximum insert of 16.5. The result never drops below InsertMin, so a very thin
        /// wall still allows 0.5. The offset limit above is TubeDepth minus the thickness, floored
        /// at 0: 100 − 18 = 82.
        /// </summary>
        double InsertMaxFor(double dm) { return Math.Max(InsertMin, _d.WallThin - dm - 0.5); }

        bool TryCommit()
        {
            double t, ins, off, wm, dm;
            // The non-short-circuit & makes every TryNum run, so all five values are assigned, and
            // any box that fails to parse rejects the commit.
            if (!(TryNum(_tBox, out t) & TryNum(_iBox, out ins) & TryNum(_oBox, out off)
                  & TryNum(_wBox, out wm) & TryNum(_dBox, out dm))) return false;
            if (!Valid(t, ins, off, wm, dm)) return false;

            _out.Kind = _kind; _out.Thickness = t; _out.Insert = ins;
            _out.Offset = off; _out.Wm = wm; _out.Dm = dm;
            // Read from the checkbox at commit time; the checkbox always starts unchecked.
            _out.Through = (_through != null && _through.IsChecked == true);
            return true;
        }

        bool Valid(double t, double ins, double off, double wm, double dm)
        {
            if (t < ThickMin || t > ThickMax) return false;
            // The 1e-9 tolerance lets a value exactly at a computed limit pass despite
            // floating-point rounding. The insert limit depends on dm, so raising the depth margin
            // can invalidate an insert that was accepted before.
            if (ins < InsertMin || ins > InsertMaxFor(dm) + 1e-9) return false;
            if (off < 0 || off > OffsetMax(t) + 1e-9) return false;
            if (wm < 0 || wm > MarginMax) return false;
            if (dm < 0 || dm > MarginMax) return false;
            return true;
        }

        void Refresh()
        {
            if (_silent) return;
            double t, ins, off, wm, dm;
            bool tOk = TryNum(_tBox, out t);
            // & binds tighter than &&, so all five parses run first, and Valid is called only when
            // every one of them succeeds.
            bool ok = tOk & TryNum(_iBox, out ins) & TryNum(_oBox, out off)
                      & TryNum(_wBox, out wm) & TryNum(_dBox, out dm)
                      && Valid(t, ins, off, wm, dm);

            if (_hint != null)
            {
                // 距端上界 = 可用深度 − 板厚
                string whichEnd = _kind == 0
                    ? "距端 = 抽底板**下表面** → 抽侧板**下端面**（量底板的下表面到抽侧板的下端面）"
                    : "距端 = 背板**后表面** → 旁板**后端面**（背板从旁板后端往前让多少）";
                // If the thickness box does not parse, the hint uses 18 as the thickness when it
                // states the offset range.
                _hint.Text = whichEnd + "　可用 " + Mm(0) + " ~ "
                    + Mm(OffsetMax(tOk ? t : 18)) + "mm（可用深度 " + Mm(_d.TubeDepth)
                    + " − 板厚 " + Mm(tOk ? t : 18) + "）";
            }
            if (_okBtn != null) _okBtn.IsEnabled = ok;

            if (_preview == null) return;
            if (!ok)
            {
                // 告诉用户为什么不行
                string why = "";
                // Parses again and tests the rules in the same order as Valid, so the message
                // names the first rule that failed; a failure that reaches the last branch can
                // only be a margin outside 0 to MarginMax.
                if (!(TryNum(_tBox,out t) & TryNum(_iBox,out ins) & TryNum(_oBox,out off)
                      & TryNum(_wBox,out wm) & TryNum(_dBox,out dm))) why = "有格子填的不是数字。";
                else if (t < ThickMin || t > ThickMax) why = "板厚要 " + Mm(ThickMin) + " ~ " + Mm(ThickMax) + "。";
                else if (ins < InsertMin) why = "插入量至少要 " + Mm(InsertMin) + "（等于 0 就没有槽了）。";
                else if (ins > InsertMaxFor(dm) + 1e-9)
                    why = "插入量最多 " + Mm(InsertMaxFor(dm)) + "：四周板最薄的那块只有 " + Mm(_d.WallThin)
                        + "mm，再算上槽深余量 " + Mm(dm) + " 就把那块板**挖穿**了。";
                else if (off < 0) why = "距端不能是负数。";
                else if (off > OffsetMax(t) + 1e-9)
                    why = "距端最多 " + Mm(OffsetMax(t)) + "：可用深度 " + Mm(_d.TubeDepth)
                        + " 减掉板厚 " + Mm(t) + " 就到头了。";
                else why = "两个余量都要 0 ~ " + Mm(MarginMax) + " 之间。";
                _preview.Text = "参数不对 —— " + why;
                // Clears any earlier warning so that it does not stay next to an error message.
                if (_warn != null) _warn.Text = "";
                return;
            }

            // Example: a cavity of 500 × 400 with an insert of 8 gives a 516 × 416 panel.
            double outerW = _d.CavityA + 2 * ins;   // 新板外形 = 内空 + 两边插入量
            double outerD = _d.CavityB + 2 * ins;
            // Slot depth is the insert plus dm; slot width is the thickness plus wm, split evenly.
            // For example, t 18 and wm 1 give a width of 19, with 0.5 on each side.
            _preview.Text = "将生成：" + Mm(outerW) + " × " + Mm(outerD) + " × " + Mm(t) + "（厚）　—— 内空 "
                + Mm(_d.CavityA) + " × " + Mm(_d.CavityB) + " 两边各伸 " + Mm(ins) + " 进壁板里\n"
                + "四块板上各开一条槽：槽深 " + Mm(ins + dm) + "、槽宽 " + Mm(t + wm) + "（两侧各 " + Mm(wm / 2) + "）、槽长 = 新板在那一向的实际伸出量"
                + (_through != null && _through.IsChecked == true ? "；**勾了通槽** ⇒ 槽长两端顶到壁板板边" : "");
            // Shows a note when the insert plus dm exceeds WallThin − 0.5. For example, WallThin
            // 0.8, dm 0 and an insert of 0.5 pass validation through the 0.5 floor, but they
            // trigger the note because 0.5 > 0.3.
            if (_warn != null)
            {
                // 槽深接近最薄那块壁板的厚度时提醒
                if (ins + dm > _d.WallThin - 0.5)
                    _warn.Text = "提示：插入量 " + Mm(ins) + " + 槽深余量 " + Mm(dm) + " = " + Mm(ins + dm)
                        + "，已经很接近最薄那块壁板的厚度 " + Mm(_d.WallThin) + "mm 了。";
                else _warn.Text = "";
            }
        }

        // ---- UI 小工厂 ----
        TextBox NumBox(double value)
        {
            // Text is set before the handler is attached, so creating a box does not trigger
            // Refresh; every later edit does.
            var tb = new TextBox { Text = Mm(value), Width = 74, Margin = new Thickness(0,0,16,6),
                Background = Brushes.White, Foreground = Brushes.Black, Padding = new Thickness(4,2,4,2),
                VerticalAlignment = VerticalAlignment.Center };
            tb.TextChanged += (s,e)=>Refresh();
            return tb;
        }

        /// <summary>
        /// Puts the label in column col and the box in col + 1, with the tip on both; a null box
        /// adds only the label.
        /// </summary>
        static void AddCell(Grid g, int row, int col, string label, TextBox box, string tip)
        {
            var lab = new TextBlock { Text = label, Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(col == 0 ? 0 : 16, 0, 6, 6) };
            if (!string.IsNullOrEmpty(tip)) lab.ToolTip = tip;
            Grid.SetRow(lab, row); Grid.SetColumn(lab, col); g.Children.Add(lab);
            if (box == null) return;
            if (!string.IsNullOrEmpty(tip)) box.ToolTip = tip;
            Grid.SetRow(box, row); Grid.SetColumn(box, col + 1); g.Children.Add(box);
        }

        static TextBlock InfoLine(string text, Color c)
        {
            // Null or empty text is shown as "（无）", so each context line keeps its row.
            return new TextBlock { Text = string.IsNullOrEmpty(text) ? "（无）" : text,
                Foreground = new SolidColorBrush(c), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0,0,0,2) };
        }

        static string Mm(double v)
        {
            // Formats with at most two decimals and no trailing zeros, e.g. 12.345 → "12.35" and
            // 18.0 → "18"; a small negative that rounds to "-0" is shown as "0".
            string s = v.ToString("0.##", CultureInfo.InvariantCulture);
            return s == "-0" ? "0" : s;
        }
    }
}
