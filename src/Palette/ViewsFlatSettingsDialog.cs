/*
 * Builds, entirely in code, the WPF settings page for three-view drawing output and keeps one
 * shared ViewsFlatSettings.Settings object in step with it. The constructor seeds every control
 * from that object. After that, class-level routed handlers on the root catch any check, text or
 * selection change and send it to OnAnyEdit, which calls ApplyToSettings to copy every control
 * back into the same object and then raises Saved. The _loading, _saving and _sync flags keep
 * construction, the batch reset and slider/text-box mirroring from setting off nested or early
 * saves. Dropdowns store either their label string or a value looked up by index in a parallel
 * array, so the order of those arrays is part of what gets saved.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Peltaren.Services;

namespace Peltaren.Palette
{
    /// <summary>三视图排版设置页（纯手写 WPF 控件树）。</summary>
    public class ViewsFlatSettingsDialog : UserControl
    {
        /// <summary>
        /// The settings object is passed in by the host and changed in place on every save; the
        /// dialog never swaps it for a new instance. The host reads the same object after Saved
        /// fires.
        /// </summary>
        readonly ViewsFlatSettings.Settings _s;

        /// <summary>每次改动应用到设置之后触发。</summary>
        public event Action Saved;
        /// <summary>点「立刻重画一次」时触发。</summary>
        public event Action PreviewNow;
        /// <summary>
        /// _saving blocks a re-entrant OnAnyEdit while a save or batch reset is running; _sync
        /// stops a slider and its text box from echoing changes back and forth endlessly.
        /// </summary>
        bool _saving, _sync;
        /// <summary>
        /// Starts true so the selections, texts and slider positions set while building the page do
        /// not trigger saves; the last line of the constructor clears it.
        /// </summary>
        bool _loading = true;
        TextBlock _tbSaved;

        /// <summary>
        /// ApplyToSettings saves the chosen label text itself, not its index, and the *IndexOf
        /// lookups match that text exactly, so editing these strings changes both what is stored
        /// and what older stored values map back to.
        /// </summary>
        public static readonly string[] LayoutDirNames = { "自动", "不转（竖排）", "转 90°（横排）" };
        public static readonly string[] ProjectionNames = { "第一角", "第三角" };
        public static readonly string[] LeadSideNames = { "自动", "一律左侧", "一律右侧" };

        CheckBox _chkFront, _chkBack, _chkLeft, _chkRight, _chkTop, _chkBottom, _chkIso;
        CheckBox _chkUpright;    // 左/右视竖放（进深转 90°）
        CheckBox _chkAutoMain;   // 主视图自动取孔最多的面
        CheckBox _chkLivePreview; TextBlock _tbPreviewStatus;
        CheckBox _chkMLeader;    // 孔加工引线用 CAD 原生多重引线（可编辑）
        TextBox _tbCenterExt;    // 圆心标记伸出量系数（× 半径）
        TextBox _tbDimTextH;     // A4 打印后字高（mm）
        TextBox _tbViewGap;      // 预留间距倍数
        ComboBox _cbFontStyle, _cbDimStyle, _cbLeaderStyle; // 三类样式（出厂 LORVITOR FONT / DIM / LEADER）
        TextBox _tbLeadAngle, _tbLeadExt;                   // 孔引线双口径：斜段角度 / 引出长度(×字高)
        ComboBox _cbLeadSide;                               // 文字侧：自动 / 一律左侧 / 一律右侧
        ComboBox _cbTextCol, _cbTextLt;                     // 颜色/线型（三类）
        ComboBox _cbDimCol, _cbDimLt;
        ComboBox _cbLeadCol, _cbLeadLt;
        ComboBox _cbLayoutDir, _cbProjection;
        /// <summary>
        /// One record per row in the fine-tuning section, in the order AddTunRow creates them.
        /// ApplyToSettings walks this list to push each box value through its setter.
        /// </summary>
        List<TunRow> _tuns = new List<TunRow>();            // 「标注排版细调」22 项
        TextBlock _tbTunDerived;
        /// <summary>
        /// Label of the first entry in each style dropdown. ComboToName turns it back into an empty
        /// name, so it is never saved as a real style.
        /// </summary>
        const string UseLorvitor = "（用插件的 LORVITOR 默认）";
        ComboBox _isoKind;
        ComboBox _pvColor, _pvLt, _pvLw, _phColor, _phLt, _phLw;
        Border _pvSwatch, _phSwatch;
        RadioButton _rbAuto, _rbManual;
        TextBox _tbManual;
        RadioButton _rbOnce, _rbCont;

        static readonly Color Bg = Color.FromRgb(0x21, 0x28, 0x30);
        static readonly Color CtrlBg = Color.FromRgb(0x1E, 0x25, 0x30);
        static readonly Color BorderClr = Color.FromRgb(0x3A, 0x44, 0x50);
        static readonly Color Accent = Color.FromRgb(0x3B, 0x82, 0xF6);
        static readonly Brush White = Brushes.White;
        static readonly Brush Black = Brushes.Black;
        static readonly Brush Gray = new SolidColorBrush(Color.FromRgb(0x9A, 0xA5, 0xB0));

        public static readonly string[] ViewNames = { "前视", "后视", "左视", "右视", "俯视", "仰视", "西南等轴测", "东南等轴测" };
        public static readonly string[] IsoNames = { "西南等轴测", "东南等轴测" };

        /// <summary>
        /// The order of this table fixes the index of each colour in the PV/PH colour dropdowns and
        /// in ApplyToSettings, so entries cannot be reordered without changing what a stored index
        /// means. EcAciValues also places these after its two leading entries.
        /// </summary>
        static readonly short[] AciValues = {
            1,2,3,4,5,6,7,8,9,
            30,40,50,60,70,80,
            31,41,51,61,71,81,
            32,42,52,62,72,82,
            33,43,53,63,73,83,
            34,44,54,64,74,84,
            35,45,55,65,75,85,
            36,46,56,66,76,86,
            37,47,57,67,77,87,
            38,48,58,68,78,88,
            39,49,59,69,79,89
        };

        /// <summary>
        /// Linetype names for the PV/PH groups. The dropdown index maps straight into this array
        /// and the stored value is the name.
        /// </summary>
        static readonly string[] LineTypes = { "Continuous", "Dashed", "Hidden", "Center", "Phantom" };

        // 「线型」下拉：值 = CAD 线型名，ByLayer = 不改（建图层/样式时写它 = 随层）
        static readonly string[] EcLinetypeValues = { "ByLayer", "Continuous", "Dashed", "Hidden", "Center", "Phantom" };
        /// <summary>
        /// Display labels index-aligned with EcLinetypeValues. EcLinetypeOf returns
        /// EcLinetypeValues[SelectedIndex], so both arrays must keep the same length and order.
        /// </summary>
        static readonly string[] EcLinetypeLabels = { "不指定（随层）", "Continuous 实线", "Dashed 虚线", "Hidden 隐藏线", "Center 中心线", "Phantom 双点划线" };
        /// <summary>
        /// Lineweights paired with LwLabels by index; -1 is the entry labelled as following the
        /// layer. StyleGroup matches a stored value within 0.001, so 0.3 selects the 0.30 mm entry
        /// at index 4.
        /// </summary>
        static readonly double[] LwValues = { -1, 0.13, 0.18, 0.25, 0.30, 0.35, 0.50, 0.70 };
        static readonly string[] LwLabels = { "随层", "0.13 mm", "0.18 mm", "0.25 mm", "0.30 mm", "0.35 mm", "0.50 mm", "0.70 mm" };

        static string[] AciLabels()
        {
            string[] o = new string[AciValues.Length];
            for (int i = 0; i < AciValues.Length; i++) o[i] = AciLabel(AciValues[i]);
            return o;
        }

        /// <summary>
        /// ACI 1 to 9 get a number plus a colour name; every other index is shown as its bare
        /// number, so 30 appears as "30".
        /// </summary>
        static string AciLabel(short aci)
        {
            switch (aci)
            {
                case 1: return "1 Red";
                case 2: return "2 Yellow";
                case 3: return "3 Green";
                case 4: return "4 Cyan";
                case 5: return "5 Blue";
                case 6: return "6 Magenta";
                case 7: return "7 White";
                case 8: return "8 Gray";
                case 9: return "9 LightGray";
                default: return aci.ToString();
            }
        }

        static System.Drawing.Color AciToDrawingColor(short aci)
        {
            var rgb = ColorHelper.AciToRgb(aci);
            return System.Drawing.Color.FromArgb(rgb.Item1, rgb.Item2, rgb.Item3);
        }

        /// <summary>
        /// 「颜色」下拉的**值**（与 <see cref="EcLabels"/> 严格同序）：
        /// [0] = 256「随层 BYLAYER」（出厂默认 = 什么都不干）
        /// [1] = 0  「随块 BYBLOCK」
        /// [2..] = <see cref="AciValues"/> 的 ACI 索引色
        /// </summary>
        static short[] EcAciValues()
        {
            // Prepends 256 and 0 to AciValues, so dropdown index 0 is 256, index 1 is 0, and index
            // 2 is AciValues[0], which is ACI 1. The array is rebuilt on each call, and EcColorOf
            // relies on getting the same order every time.
            var v = new List<short> { 256, 0 };
            v.AddRange(AciValues);
            return v.ToArray();
        }

        /// <summary>「颜色」下拉显示文字（顺序同 <see cref="EcAciValues"/>）。</summary>
        static string[] EcLabels()
        {
            // Labels are built from the same EcAciValues array, so label i always describes value
            // i. 256 and 0 get their own wording; all others go through AciLabel.
            short[] v = EcAciValues();
            string[] o = new string[v.Length];
            for (int i = 0; i < v.Length; i++)
                o[i] = v[i] == 256 ? "256 随层 BYLAYER"
                     : v[i] == 0   ? "0 随块 BYBLOCK"
                     : AciLabel(v[i]);
            return o;
        }

        /// <summary>
        /// Builds the whole control tree top-down, reading each initial value from the settings.
        /// Event wiring that saves is attached only at the end, once every control exists, because
        /// ApplyToSettings reads all the controls and would fail on one that is still null.
        /// </summary>
        public ViewsFlatSettingsDialog(ViewsFlatSettings.Settings s)
        {
            _s = s;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
            Background = new SolidColorBrush(Bg);

            var grid = new Grid { Margin = new Thickness(14) };
            // Seven auto rows are created here and three more are added just before sections ⓪, ⑥
            // and ⑦. That gives ten rows for the ten row++ placements, running from the title at 0
            // to the save line at 9.
            for (int i = 0; i < 7; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Running row index for the outer grid. Each section takes the current value and bumps
            // it, so inserting a section needs one more RowDefinition.
            int row = 0;
            var liveTitle = GroupTitle("PH / PV 图层样式、视图组合、轴测缩放、出图模式与自动标注（★ 已出过三视图的图纸：改标注参数会立刻重画已标的标注）");
            Grid.SetRow(liveTitle, row++);
            grid.Children.Add(liveTitle);
            // ============ ⓪ 实时预览标注（置顶 —— 是本组最常用的开关）============
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var prevSP = new StackPanel { Margin = new Thickness(0, 2, 0, 8) };
            prevSP.Children.Add(SectionTitle("⓪ 标注实时预览（出过三视图之后，改下面任何标注参数都会立刻重画）",
                "每改一处参数，插件等 400ms（手指停下）就按新参数重画一遍本组标注 —— 不用重新出图。\n\n" +
                "· 只重画「标注」：尺寸 / 孔位尺寸链 / 孔加工引线 / 圆心标记 / 左下信息表。\n" +
                "  线稿、3D 模型、图框都不动。\n" +
                "· 每重画一次 = 一步撤销（按 U 会退回上一次参数的样子）—— 这是实时预览的固有代价。\n" +
                "· 你在图上正跑着别的命令时，本次会自动让路（松手后再改一次参数即可）。\n" +
                "· 本图纸还没出过三视图时，什么都不做（不会报错刷屏）。\n" +
                "· 改完参数后「图框」不会跟着重算尺寸 —— 若本组带图框，请重出图或用「更新图纸」。\n" +
                "· 关掉这个勾选之后，用右边「立刻重画一次」手动刷。"));
            var prevRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 4, 0, 0) };
            _chkLivePreview = MakeChk("实时预览标注", _s.LivePreviewDim,
                "勾上（默认）：改动下面任何标注参数时，自动重画已出的标注。\n取消：只保存参数，不重画（可随时点右边按钮手动刷）。");
            _chkLivePreview.VerticalAlignment = VerticalAlignment.Center;
            prevRow.Children.Add(_chkLivePreview);
            var btPrev = MakeButton("立刻重画一次", new SolidColorBrush(UiButton.SecondaryFg), UiButton.SecondaryBg);
            btPrev.Margin = new Thickness(14, 0, 0, 0);
            btPrev.VerticalAlignment = VerticalAlignment.Center;
            btPrev.ToolTip = "按当前参数重画本图纸「最后一组」标注。\n★ 本按钮不受左边那个勾选影响 —— 勾选管的是「自动」，这是你明确要求的「现在画一次」。";
            // Raises PreviewNow no matter how the live-preview box is set. The delegate is copied
            // to a local first, and any exception from the host's handler is swallowed so a failed
            // redraw does not break the click.
            btPrev.Click += (se, ev) =>
            {
                var h = PreviewNow;
                if (h != null) { try { h(); } catch { } }
            };
            prevRow.Children.Add(btPrev);
            prevSP.Children.Add(prevRow);
            _tbPreviewStatus = new TextBlock
            {
                Text = "（还没预览过）",
                FontSize = 11.5, Foreground = Gray,
                Margin = new Thickness(6, 7, 6, 0), TextWrapping = TextWrapping.Wrap
            };
            prevSP.Children.Add(_tbPreviewStatus);
            Grid.SetRow(prevSP, row++);
            grid.Children.Add(prevSP);

            var vgSP = new StackPanel { Margin = new Thickness(0, 2, 0, 4) };
            vgSP.Children.Add(SectionTitle("① 视图组合（只勾「出哪几张」，位置自动排）", "位置一律自动排（第一角投影 / GB/T 4458.1）：\n" +
                              "              仰 视\n     右 视   主视图   左 视   后 视\n              俯 视         等轴测 → 整组右上角\n\n" +
                              "· 主视图 = 出图时你在线稿里点选的那一张（勾了「主视图自动」则由孔最多的面决定，不用点选）。\n" +
                              "· 单板件时插件会自动识别该出哪几个面（只出有孔的面），此时下面的勾选不参与；\n  多板件才按勾选走（勾哪个面就出哪个面）。\n" +
                              "· 勾「左右视竖放」后：主视图点俯视/仰视时，细长的左右视会竖起来（转 90°），\n  高度与主视图上下沿齐平 —— 属非国标画法，只对细长横条生效。"));

            var g = new Grid { Margin = new Thickness(6, 4, 0, 0) };
            // A three-column view grid that starts with three rows. Rows 3 to 6 are added one at a
            // time just before the auto-main, gap, layout and projection rows that use them.
            for (int i = 0; i < 3; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < 3; i++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _chkFront = MakeChkCell(g, 0, 0, "前视", _s.ShowFront, "观察方向 +Y（柜子正面朝 +Y 建模时的正面）");
            _chkTop = MakeChkCell(g, 0, 1, "俯视", _s.ShowTop, "摆在主视图下方");
            _chkLeft = MakeChkCell(g, 0, 2, "左视", _s.ShowLeft, "摆在主视图右边");
            _chkBack = MakeChkCell(g, 1, 0, "后视", _s.ShowBack, "摆在左视图右边（最右一格）");
            _chkBottom = MakeChkCell(g, 1, 1, "仰视", _s.ShowBottom, "摆在主视图上方");
            _chkRight = MakeChkCell(g, 1, 2, "右视", _s.ShowRight, "摆在主视图左边");

            // 等轴测 + 角度下拉放在第 3 行
            var isoRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 3, 6, 3) };
            _chkIso = MakeChk("等轴测", _s.ShowIso, "放在整组右上角，不与正交视图混排");
            _isoKind = MakeCombo(IsoNames, 0);
            _isoKind.Width = 104;
            _isoKind.Margin = new Thickness(6, 0, 0, 0);
            // Only the exact trimmed text of IsoNames[1] selects the second entry; null, an empty
            // string or anything else falls back to index 0.
            _isoKind.SelectedIndex = string.Equals((_s.IsoKind ?? "").Trim(), "东南等轴测", StringComparison.Ordinal) ? 1 : 0;
            _isoKind.IsEnabled = _s.ShowIso;
            // The kind dropdown is enabled only while the isometric box is checked. Both states
            // also bubble to the root handler, so they save as well.
            _chkIso.Checked += (se, ev) => _isoKind.IsEnabled = true;
            _chkIso.Unchecked += (se, ev) => _isoKind.IsEnabled = false;
            isoRow.Children.Add(_chkIso);
            isoRow.Children.Add(_isoKind);
            Grid.SetRow(isoRow, 2);
            Grid.SetColumn(isoRow, 0);
            Grid.SetColumnSpan(isoRow, 2);
            g.Children.Add(isoRow);

            // 左右视竖放（进深转 90°，非国标画法）
            _chkUpright = MakeChkCell(g, 2, 2, "左右视竖放", _s.UprightSideViews,
                "把左右视图的进深竖起来（转 90°），与主视图竖直方向对齐 —— 只对细长横条生效；非国标画法");

            // Adds row 3 before MakeChkRow places into it, so the checkbox does not fall into an
            // undefined row.
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _chkAutoMain = MakeChkRow(g, 3, "主视图自动（取孔最多的面）", _s.AutoMainView,
                "勾上后出图不再让你点选主视图：按孔口几何统计，取「孔最多的那个面」当主视图；平手（并列最多）或读不到孔 → 退回「板件面积最大的面」。不勾 = 手动点选（默认）");

            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var gapRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 3, 6, 3) };
            gapRow.Children.Add(new TextBlock { Text = "视图间距倍数", Foreground = White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            _tbViewGap = new TextBox
            {
                Width = 62, FontSize = 12, Margin = new Thickness(2, 0, 0, 0),
                Background = new SolidColorBrush(CtrlBg), Foreground = White,
                BorderBrush = new SolidColorBrush(BorderClr), BorderThickness = new Thickness(1),
                Text = _s.ViewGapScale.ToString("0.###"), VerticalContentAlignment = VerticalAlignment.Center
            };
            gapRow.Children.Add(_tbViewGap);
            // The slider range 0.5–10 matches the range ApplyToSettings accepts for ViewGapScale.
            // Typing 12 leaves the saved value unchanged and only moves the slider to its end.
            AttachSlider(gapRow, _tbViewGap, 0.5, 10, 0.1);
            gapRow.Children.Add(LorvitorPaletteKit.HelpIcon(
                "相邻视图之间的空隙 = 自动算出的「标注占位光环 × 1.15 安全系数」× 这个倍数。\n" +
                "· 填 1 = 最紧凑：刚好放得下四周标注，一点不多（= 上一版的行为）。\n" +
                "· 填 2.5 = 本版默认（比最紧凑放宽到 2.5 倍）。\n" +
                "· 程序侧夹到 0.5 ~ 10：填 0 或 999 都会被夹回边界，不会把视图叠死或甩飞。\n" +
                "★ 一个倍数管全部：主视图↔上下左右、后视对位、等轴测 —— 一起等比变。\n" +
                "★ 改完要**重跑一次出三视图**才生效（已经摆好的视图不会自己挪开）。\n" +
                "★ 取舍：间距大 = 看图清爽但占地方；间距小 = 省地方但相邻视图的标注容易挤。"));
            Grid.SetRow(gapRow, 4);
            Grid.SetColumn(gapRow, 0);
            Grid.SetColumnSpan(gapRow, 3);
            g.Children.Add(gapRow);

            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var layoutRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 3, 6, 3) };
            layoutRow.Children.Add(new TextBlock { Text = "排版方向", Foreground = White, FontSize = 12, Width = 58, VerticalAlignment = VerticalAlignment.Center });
            // The stored direction string is mapped back to an index by LayoutDirIndexOf; unknown
            // text shows as index 0.
            _cbLayoutDir = MakeCombo(LayoutDirNames, LayoutDirIndexOf(_s.LayoutDirection));
            _cbLayoutDir.Width = 110;
            _cbLayoutDir.Margin = new Thickness(6, 0, 8, 0);
            layoutRow.Children.Add(_cbLayoutDir);
            layoutRow.Children.Add(LorvitorPaletteKit.HelpIcon(
                "整组图要不要「转 90°（把图纸横过来）」（转的是图纸，视图与标注一起转）：\n" +
                "· 自动（默认）= 出图前先判一遍：把「不转」与「转 90°」两个方向各预演一次，\n" +
                "  各自按 A4 图框算一次占地，取占地更小的那个（相差不到 5% 就保持不转）。\n" +
                "  为什么必须真的算两遍：A4 横框锁 1.414 比例、且高度方向还要多背标题栏，\n" +
                "  所以内容一高就变成\"高向刚好、宽向大留白\"；而\"转\"与\"不转\"两个盒的宽高\n" +
                "  「不是简单互换」（300×15 的横条视图宽高差 20 倍），不能只看哪一边更长。\n" +
                "· 不转（竖排）= 老行为（1.1.66 及以前）：俯视在主视图下方、仰视在上方（国标第一角位置）。\n" +
                "· 转 90°（横排）= 不管占位，一律整组转 90°。\n" +
                "★ 转 90° = 各视图「连内容一起」在图纸平面内转（俯/仰的横条会变成竖条）；\n" +
                "  位置也随之改（俯/仰不再在主视图上下）—— 排版优先时才用。\n" +
                "★ 标注与引线是转完「在新姿态下重新生成」的 ⇒ 文字仍水平、引线斜段角度仍按上面的设置。\n" +
                "★ 命令行会打印判定过程（两个方向的内容盒各是 W×H、两种框占地各多少 m²、省还是费），可对照。\n" +
                "★ 改完要重跑一次出三视图才生效。"));
            Grid.SetRow(layoutRow, 5);
            Grid.SetColumn(layoutRow, 0);
            Grid.SetColumnSpan(layoutRow, 3);
            g.Children.Add(layoutRow);

            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var projRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 3, 6, 3) };
            projRow.Children.Add(new TextBlock { Text = "投影角", Foreground = White, FontSize = 12, Width = 58, VerticalAlignment = VerticalAlignment.Center });
            _cbProjection = MakeCombo(ProjectionNames, ProjIndexOf(_s.ProjectionAngle));
            _cbProjection.Width = 110;
            _cbProjection.Margin = new Thickness(6, 0, 8, 0);
            projRow.Children.Add(_cbProjection);
            projRow.Children.Add(LorvitorPaletteKit.HelpIcon(
                "同一个立体，按哪国规矩摊到纸上：\n" +
                "· 第一角（默认，国标 GB/T 17451）= **看图的反侧**：\n" +
                "    从右边看到的「右视」画在主视图的**左边**，俯视画在**下方**。\n" +
                "· 第三角（美标 ASME / 日韩常用）= **看图的同侧**：\n" +
                "    右视画在**右边**、俯视画在**上方** —— 与第一角完全镜面对调。\n" +
                "★ 只换「摆在哪一侧」，**图的内容一个字都不动**（板上孔的位置不会镜像）。\n" +
                "★ 若你手上的参照图是「右边看到的视图画在右边」，就切到第三角。\n" +
                "★ 改完要重跑一次出三视图才生效。"));
            Grid.SetRow(projRow, 6);
            Grid.SetColumn(projRow, 0);
            Grid.SetColumnSpan(projRow, 3);
            g.Children.Add(projRow);

            vgSP.Children.Add(g);
            Grid.SetRow(vgSP, row++);
            grid.Children.Add(vgSP);

            // StyleGroup sets the returned grid's row from its last argument, so row++ here is
            // what places the PV block. The out parameters fill the PV fields that ApplyToSettings
            // reads.
            grid.Children.Add(StyleGroup("② PV 图层样式（可见轮廓线）", out _pvColor, out _pvSwatch, out _pvLt, out _pvLw,
                _s.PvColor, _s.PvLinetype, _s.PvLineweight, row++));
            grid.Children.Add(MakeSeparator());
            grid.Children.Add(StyleGroup("③ PH 图层样式（隐藏线虚线）", out _phColor, out _phSwatch, out _phLt, out _phLw,
                _s.PhColor, _s.PhLinetype, _s.PhLineweight, row++));

            // ============ ④ 等轴测缩放 ============
            var scSP = new StackPanel { Margin = new Thickness(0, 2, 0, 4) };
            scSP.Children.Add(SectionTitle("④ 轴测图缩放（提取转平后、落位前生效）"));
            // Both radio buttons share GroupName "isoScale", so checking one unchecks the other.
            // ApplyToSettings reads only _rbAuto, and manual mode is inferred when it is
            // unchecked.
            _rbAuto = new RadioButton
            {
                Content = "自动适配：宽度缩到与主视图一致", GroupName = "isoScale",
                Foreground = White, FontSize = 12, Margin = new Thickness(6, 4, 0, 0),
                IsChecked = _s.IsoAutoScale
            };
            var manRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 3, 0, 0) };
            _rbManual = new RadioButton
            {
                Content = "手动系数：", GroupName = "isoScale",
                Foreground = White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                IsChecked = !_s.IsoAutoScale
            };
            _tbManual = new TextBox
            {
                Width = 70, FontSize = 12, Margin = new Thickness(2, 0, 0, 0),
                Background = new SolidColorBrush(CtrlBg), Foreground = White,
                BorderBrush = new SolidColorBrush(BorderClr), BorderThickness = new Thickness(1),
                Text = _s.IsoManualScale.ToString("0.###"), VerticalContentAlignment = VerticalAlignment.Center
            };
            manRow.Children.Add(_rbManual);
            manRow.Children.Add(_tbManual);
            // Slider range 0.2–3.0, while ApplyToSettings accepts any value strictly between 0.01
            // and 100, so values outside the slider range can still be saved from the box.
            AttachSlider(manRow, _tbManual, 0.2, 3.0, 0.05);
            manRow.Children.Add(LorvitorPaletteKit.HelpIcon("手动缩放系数：1.0 = 原尺寸不缩放；0.8 = 缩小 20%；1.2 = 放大 20%。\n只在上面选「手动系数」时生效。\n选「自动适配」时插件会把轴测图宽度缩到与主视图一致，这一项不参与。"));
            scSP.Children.Add(_rbAuto);
            scSP.Children.Add(manRow);
            Grid.SetRow(scSP, row++);
            grid.Children.Add(scSP);

            // ============ ⑤ 出图模式 ============
            var modeSP = new StackPanel { Margin = new Thickness(0, 2, 0, 4) };
            modeSP.Children.Add(SectionTitle("⑤ 出图模式"));
            // Only _rbCont is read on save; the "once" button matters only because it clears
            // _rbCont through the shared "mode" group.
            _rbOnce = new RadioButton
            {
                Content = "单次：放置完一组（确认/回车后）即结束命令", GroupName = "mode",
                Foreground = White, FontSize = 12, Margin = new Thickness(6, 4, 0, 0),
                IsChecked = !_s.ContinuousMode
            };
            _rbCont = new RadioButton
            {
                Content = "连续：放置后询问是否继续出下一组（是→自动切回西南等轴测再框选）", GroupName = "mode",
                Foreground = White, FontSize = 12, Margin = new Thickness(6, 3, 0, 0),
                IsChecked = _s.ContinuousMode
            };
            modeSP.Children.Add(_rbOnce);
            modeSP.Children.Add(_rbCont);
            Grid.SetRow(modeSP, row++);
            grid.Children.Add(modeSP);

            // ============ ⑥ 自动标注（LORVITOR_3VIEWS_DIM / 出图时自动跑的标注） ============
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var annSP = new StackPanel { Margin = new Thickness(0, 2, 0, 4) };
            annSP.Children.Add(SectionTitle("⑥ 自动标注（LORVITOR_3VIEWS_DIM / 出图时自动跑的标注）"));

            var annGrid = new Grid { Margin = new Thickness(6, 4, 0, 0) };
            annGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // ⑥-0 A4 打印后字高
            annGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // ⑥-1 引线多重引线复选框
            annGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // ⑥-2 圆心标记伸出量
            // Three named rows plus eleven more give rows 0–13, which matches the highest annRow
            // used, 13, for the leader colour/linetype row.
            for (int i = 0; i < 11; i++) annGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // ⑥-3..⑥-13

            var dthRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 3, 6, 3) };
            dthRow.Children.Add(new TextBlock { Text = "A4 打印后字高", Foreground = White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            _tbDimTextH = new TextBox
            {
                Width = 54, FontSize = 12, Margin = new Thickness(2, 0, 0, 0),
                Background = new SolidColorBrush(CtrlBg), Foreground = White,
                BorderBrush = new SolidColorBrush(BorderClr), BorderThickness = new Thickness(1),
                Text = _s.DimTextPaperMM.ToString("0.##"), VerticalContentAlignment = VerticalAlignment.Center
            };
            dthRow.Children.Add(_tbDimTextH);
            dthRow.Children.Add(new TextBlock { Text = "mm（A4 上量出来的字高）", Foreground = White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0) });
            dthRow.Children.Add(LorvitorPaletteKit.HelpIcon(
                "这里填的是**纸面毫米**：A4 打印出来后，用尺子量那行尺寸数字的高度。\n" +
                "· 默认 4.0mm（国标 3.5 ~ 5 的中间档）；想更大填 5，想省地方填 3.5。\n" +
                "· 插件按「整组图形宽 + 标注带 + 图框页边距」反解出图上该用多大字 ——\n" +
                "  所以**板大板小，A4 上的字一样大**（这正是老版本做不到的）。\n" +
                "· 填 0 = 关掉自适应，退回老口径（最大视图宽 ÷ 设置里存的比例除数）。\n" +
                "★ 物理上限（别怪插件）：A4 只有 297×210。视图越多、上面的「视图间距倍数」\n" +
                "  调得越大，能分给字的宽度就越少。实测间距倍数 2.5 时 A4 上最多约 3.7mm；\n" +
                "  想真拿到 4.0mm，把间距倍数降到 2.0 以内。\n" +
                "★ 装不下时插件**不会偷偷缩小字装作达标** —— 命令行会如实报出实际字高并给办法。\n" +
                "★ 改完要**重跑一次自动标注/出三视图**才生效（已画好的尺寸不会回溯刷新）。"));
            Grid.SetRow(dthRow, 0);
            Grid.SetColumn(dthRow, 0);
            annGrid.Children.Add(dthRow);

            // 引线用「CAD 原生多重引线」画（可编辑）
            _chkMLeader = MakeChkRow(annGrid, 1, "孔引线用多重引线（CAD 原生）", _s.UseMLeader,
                "勾上 = 孔加工引线用 CAD 原生「多重引线」画（样式 LORVITOR_LEADER）：可以双击改文字、能加/删引线、改这一个样式就全图引线一起变。\n" +
                "不勾 = 用插件手画的引线（Line + 文字），形状与 1.1.39 完全一致，但文字不能双击编辑。\n" +
                "★ 勾上时若有单条引线造不出来，那一条会自动退回手画版，不会留空。");

            // 圆心标记「短伸出线长度 = 圆半径 × 系数」
            var cenRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 3, 6, 3) };
            cenRow.Children.Add(new TextBlock { Text = "圆心标记 / 中心线伸出量 = 半径 ×", Foreground = White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            _tbCenterExt = new TextBox
            {
                Width = 62, FontSize = 12, Margin = new Thickness(2, 0, 0, 0),
                Background = new SolidColorBrush(CtrlBg), Foreground = White,
                BorderBrush = new SolidColorBrush(BorderClr), BorderThickness = new Thickness(1),
                Text = _s.CenterExtK.ToString("0.###"), VerticalContentAlignment = VerticalAlignment.Center
            };
            cenRow.Children.Add(_tbCenterExt);
            cenRow.Children.Add(LorvitorPaletteKit.HelpIcon(
                "圆心标记 / 中心线的短伸出线长度 = 圆半径 × 这个系数。\n" +
                "CAD 原生命令的系统变量 CENTERMARKEXTO 默认就是 0.2；本程序再把结果夹到 0.3~5mm。\n" +
                "★ 实测真值参考（伸出总量）：Φ5 → 7.0mm，Φ8 → 10.0mm，Φ35 → 37.0mm。"));
            Grid.SetRow(cenRow, 2);
            Grid.SetColumn(cenRow, 0);
            annGrid.Children.Add(cenRow);

            var styTitle = new TextBlock
            {
                Text = "样式（不选 = 用插件自带的 LORVITOR FONT / LORVITOR DIM / LORVITOR LEADER）",
                Foreground = White, FontSize = 12, FontWeight = FontWeights.Bold,
                Margin = new Thickness(4, 10, 6, 2), TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(styTitle, 3);
            Grid.SetColumn(styTitle, 0);
            annGrid.Children.Add(styTitle);

            // Each style dropdown lists the plugin default first, then the names returned by
            // LorvitorStyles; a stored name that is not in that list shows as the default.
            _cbFontStyle = MakeStyleCombo(LorvitorStyles.ListTextStyles(null), _s.TextStyleName);
            var rowFont = MakeStyleRow("文字样式", _cbFontStyle,
                "尺寸数字、明细表、表格里的字都用它。\n" +
                "★ 插件默认 LORVITOR FONT：宋体，宽度因子 " + 0.7.ToString("0.##") + "、倾斜 " + 10.0.ToString("0.#") + "°。\n" +
                "★ 选了你自己的样式 → 插件**只引用、绝不修改**它。\n" +
                "★ 想用仿宋等其他字体：在本图里建好那个文字样式，\n" +
                "   再到这个下拉里选它即可。");
            Grid.SetRow(rowFont, 4);
            Grid.SetColumn(rowFont, 0);
            annGrid.Children.Add(rowFont);

            _cbDimStyle = MakeStyleCombo(LorvitorStyles.ListDimStyles(null), _s.DimStyleName);
            var rowDim = MakeStyleRow("标注样式", _cbDimStyle,
                "尺寸标注的箭头大小、尺寸界线长短、文字位置全由它决定。\n" +
                "★ 插件默认 LORVITOR DIM（**下面四个数都乘「图上实际字高」**）：\n" +
                "   箭头 0.625×字高、尺寸界线**超出尺寸线 " + 0.165.ToString("0.###") + "×字高**、" +
                "起点偏移量 " + 0.165.ToString("0.###") + "×字高、**固定长度 " + 0.4125.ToString("0.####") + "×字高**。\n" +
                "★ 三项**都跟字高走**：改了上面的「标注字高比例」，它们一起等比变（默认字高下 = 1.2mm / 1.2mm / 3mm，与你上一版看到的一样）。\n" +
                "★ 选了你自己的样式 → 只引用不改；此时上面的「标注字高」**对它不生效**，\n" +
                "   插件会读出你样式里的实际字高（DIMTXT×DIMSCALE）来排布尺寸。");
            Grid.SetRow(rowDim, 5);
            Grid.SetColumn(rowDim, 0);
            annGrid.Children.Add(rowDim);

            _cbLeaderStyle = MakeStyleCombo(LorvitorStyles.ListLeaderStyles(null), _s.LeaderStyleName);
            var rowLead = MakeStyleRow("引线样式", _cbLeaderStyle,
                "孔加工引线（多重引线）用的样式，箭头大小等由它决定。\n★ 插件默认 LORVITOR LEADER。\n★ 只在上面「孔引线用多重引线」勾着时才有意义。");
            Grid.SetRow(rowLead, 6);
            Grid.SetColumn(rowLead, 0);
            annGrid.Children.Add(rowLead);

            // ---- 孔引线的两个几何口径（仅影响「孔加工引线」这一族；尺寸/孔间距/外轮廓三族不受影响）----
            var leadTitle2 = new TextBlock
            {
                Text = "孔引线（角度 / 引出长度 / 文字侧）",
                Foreground = White, FontSize = 12, FontWeight = FontWeights.Bold,
                Margin = new Thickness(4, 10, 6, 2), TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(leadTitle2, 7);
            Grid.SetColumn(leadTitle2, 0);
            annGrid.Children.Add(leadTitle2);

            var ldRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 3, 6, 3) };
            ldRow.Children.Add(new TextBlock { Text = "斜段角度(°)", Foreground = White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            // Both boxes start from the saved numbers. Edits are only accepted within 10–80
            // degrees and 1–40 respectively; anything else leaves the previous value in place.
            _tbLeadAngle = MakeNumBox(_s.LeaderAngleDeg);
            ldRow.Children.Add(_tbLeadAngle);
            ldRow.Children.Add(new TextBlock { Text = "引出长度(×字高)", Foreground = White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 4, 0) });
            _tbLeadExt = MakeNumBox(_s.LeaderExtK);
            ldRow.Children.Add(_tbLeadExt);
            ldRow.Children.Add(LorvitorPaletteKit.HelpIcon(
                "引线的两个几何口径（只影响孔加工引线，不影响尺寸标注）：\n" +
                "· **斜段角度** = 引线斜段与水平线的夹角。默认 45° = 等腰斜拉，\n" +
                "  所有引线的斜段**互相平行**，看上去整齐；越小越平、越大越陡。\n" +
                "  程序夹到 10°~80°。\n" +
                "· **引出长度** = 折点（斜段拐成水平线的地方）离**板边**往外多远，\n" +
                "  单位是「字高」的倍数。默认 8。它保证文字**永远落在板外**、不压住图形。\n" +
                "  程序夹到 1~40。\n" +
                "★ 两条引线的文字行撞在一起时，程序会沿**水平方向**把那一条再往外推一档 ——\n" +
                "  角度始终不变，只是那条引线略长。\n" +
                "★ 改完要**重跑一次出图/标注**才生效。"));
            Grid.SetRow(ldRow, 8);
            Grid.SetColumn(ldRow, 0);
            annGrid.Children.Add(ldRow);

            var sideRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 3, 6, 3) };
            sideRow.Children.Add(new TextBlock { Text = "文字侧", Foreground = White, FontSize = 12, Width = 58, VerticalAlignment = VerticalAlignment.Center });
            sideRow.Children.Add(LorvitorPaletteKit.HelpIcon(
                "孔引线的文字放在板件的哪一侧：\n" +
                "· **自动**（默认）= 每个孔按它在板件**竖向中线**的哪一侧决定 ——\n" +
                "  在中线左边就往左引、右边就往右引。引线最短，**绝不横穿板面**，\n" +
                "  而且同一侧的多条引线天然平行。\n" +
                "· **一律左侧 / 一律右侧** = 全部强制往这一侧引。\n" +
                "  只有当所有孔都靠近同一边时才用；否则远的那些引线会拖很长。\n" +
                "★ 改完要**重跑一次出图/标注**才生效。"));
            // The help icon is added before the dropdown, so in this row the icon sits to the left
            // of the control, unlike the other rows.
            _cbLeadSide = MakeCombo(LeadSideNames, LeadSideIndexOf(_s.LeaderSide));
            _cbLeadSide.Width = 130;
            _cbLeadSide.Margin = new Thickness(6, 0, 8, 0);
            sideRow.Children.Add(_cbLeadSide);
            Grid.SetRow(sideRow, 9);
            Grid.SetColumn(sideRow, 0);
            annGrid.Children.Add(sideRow);

            // ============ 颜色 / 线型（三类：文字 / 标注 / 多重引线）============
            var ecTitle = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 10, 6, 2) };
            var ecT = new TextBlock
            {
                Text = "颜色 / 线型（三类，默认都是「随层」= 跟图层走）",
                Foreground = White, FontSize = 12, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            ecTitle.Children.Add(ecT);
            ecTitle.Children.Add(LorvitorPaletteKit.HelpIcon(
                "给插件**自带的**三套 LORVITOR 样式指定颜色与线型。\n" +
                "★ 默认都是「256 随层」/「不指定（随层）」= **什么都不改**，\n" +
                "  跟 1.1.59f 及以前的表现完全一样。想改才改，选完就生效。\n\n" +
                "── 三类分别落在哪里 ──\n" +
                "· **文字**：落在文字**实体**上。\n" +
                "  文字样式（LORVITOR FONT）里**没有**颜色/线型字段（CAD 只管字体与形状），\n" +
                "  所以颜色/线型由 图层 → 实体 两级决定 —— 插件新建文字时顺手写实体属性。\n" +
                "  ★ 只对**新建**的文字生效，已画好的不会回溯变色（改完要重跑一次出图）。\n" +
                "  ★ 线型的实际观感：宋体/仿宋是 TrueType 字体，CAD **一般不画字体线型**\n" +
                "    （仍按实线渲染）；要看出线型得用 SHX 字体。不影响图纸数据，只是【看着没变】。\n" +
                "· **标注**：落在 LORVITOR DIM 样式上 —— 颜色一次刷三项\n" +
                "  （尺寸线+箭头、尺寸界线、尺寸数字），线型刷尺寸线与两条尺寸界线。\n" +
                "· **多重引线**：颜色落在 LORVITOR LEADER 样式上 —— 一次刷**引线**与**引线里的文字**两项。\n" +
                "  线型则落在每条**引线实例**上（CAD 的引线样式里没有可写的线型字段），效果一样。\n\n" +
                "★ 若上面三个「样式」下拉里选了**你自己的**样式，这里的颜色/线型\n" +
                "  **对它不生效** —— 你的样式插件只引用、一个属性都不改。\n" +
                "★ 改完要**重跑一次出图 / 自动标注**才生效（已画好的对象不会回溯刷新）。"));
            Grid.SetRow(ecTitle, 10);
            Grid.SetColumn(ecTitle, 0);
            annGrid.Children.Add(ecTitle);

            // Three colour/linetype pairs share the same builders. Each pair reads and writes its
            // own settings fields, so they are independent.
            _cbTextCol = MakeEcColorCombo(_s.TextColor);
            _cbTextLt = MakeEcLinetypeCombo(_s.TextLinetype);
            annGrid.Children.Add(MakeEcRow("文字", _cbTextCol, _cbTextLt, 11));
            _cbDimCol = MakeEcColorCombo(_s.DimColor);
            _cbDimLt = MakeEcLinetypeCombo(_s.DimLinetype);
            annGrid.Children.Add(MakeEcRow("标注", _cbDimCol, _cbDimLt, 12));
            _cbLeadCol = MakeEcColorCombo(_s.LeaderColor);
            _cbLeadLt = MakeEcLinetypeCombo(_s.LeaderLinetype);
            annGrid.Children.Add(MakeEcRow("多重引线", _cbLeadCol, _cbLeadLt, 13));

            annSP.Children.Add(annGrid);
            Grid.SetRow(annSP, row++);
            grid.Children.Add(annSP);

            // ============ ⑦ 标注排版细调（22 项 / 填 0 = 用出厂值）============
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var tunSP = new StackPanel { Margin = new Thickness(0, 2, 0, 4) };
            tunSP.Children.Add(SectionTitle("⑦ 标注排版细调（22 项；填 0 或留空 = 用出厂值）",
                "这里是自动标注**内部怎么排**的间距，单位一律是「**字高的倍数**」（× 图上实际字高）。\n" +
                "填 0 或留空 = 用插件的出厂值 ⇒ 老图什么都不填时，出图结果与**升级前一模一样**。\n\n" +
                "★ 唯二例外，单位是**毫米**：最后两项「圆心伸出量的上下限」。\n" +
                "★ 改完要**重跑一次自动标注 / 出图**才生效（已画好的尺寸不会回溯刷新）。\n\n" +
                "★★ 层梯子是**派生**的，不要在这里找它：\n" +
                "  层与层之间、板外每条链的位置 **全部**跟着「最内层净空」与「文字与线间隙」走 ——\n" +
                "  填完看下面那行「当前生效」就知道它变成多少了（面板不重算、直接问插件）。\n" +
                "  所以想让标注整体更紧，**只调「最内层净空」一个数**往往就够了。\n\n" +
                "★ 右侧灰字「出厂 X」= 这一项现在的默认；改动之后变成青绿「覆盖 → 生效 Y」。"));
            var tunG = new Grid { Margin = new Thickness(6, 4, 0, 0) };
            tunG.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tunG.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tunG.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The list is cleared before rows are added, so it holds only the rows created by this
            // constructor, in the order they appear.
            _tuns.Clear();

            AddTunHead(tunG, "── 组 1：层与链的间距（最常调；改「最内层净空」整族跟着走）──");
            // cur is the saved value and 1.0 is the factory default used for the hint and the
            // slider fallback. If the saved value is 0 the box shows "0" and the hint shows the
            // factory value, meaning the factory default is in effect.
            AddTunRow(tunG, "最内层净空", _s.TunInnerClearK, 1.0, false,
                v => _s.TunInnerClearK = v,
                "★ 层梯子的**第一项**，也是这一组里最该动的一个数。\n" +
                "文字外沿离板边的净空：出厂 1.0 字高 ⇒ 配合间隙与文字占宽，层梯子 = 2.15625 字高。\n" +
                "· 想整体更紧：调到 0.6~0.8（再小文字会贴着图形）。\n" +
                "· 想更松：1.5~2.0。\n" +
                "★ 改它 = 层与层、板外每条链的位置**一起**变（这是设计，不是 bug）——\n" +
                "  所以视图之间的预留间距也会跟着变宽/变窄，属正常。");
            AddTunRow(tunG, "文字与线间隙", _s.TunDimGapK, 0.15625, false, v => _s.TunDimGapK = v,
                "标注样式里的 DIMGAP：**文字与尺寸线之间**留的缝（出厂 0.15625 字高）。\n" +
                "★ 这一项会**同时写进标注样式**，不必再去样式表里手改 —— 两处永远同一个值。\n" +
                "★ 它与「最内层净空」一起决定层梯子，所以改它也会让层间距跟着变。");
            AddTunRow(tunG, "链离孔排距离", _s.TunChainNearK, 2.0, false, v => _s.TunChainNearK = v,
                "孔位尺寸链离**它自己那一排孔**多远（出厂 2.0 字高，照你案例实测的 1.96~2.54 取的）。\n" +
                "太小 ⇒ 链上的文字会压到孔；太大 ⇒ 链飘得远、看不出在量哪一排。");
            AddTunRow(tunG, "链离板边净空", _s.TunChainEdgePadK, 2.2, false, v => _s.TunChainEdgePadK = v,
                "链摆到**板内**时，离板边至少留这么多（出厂 2.2 字高）—— 要给链上的文字留位置。\n" +
                "★ 板内塞不下时，链会自动翻到板外（那一段由下面几项管）。");
            // Four rows use ViewDim.DefLayerStepK as their factory value, so their hints and
            // slider ranges follow that constant rather than a number written here.
            AddTunRow(tunG, "板外第 1 层链", _s.TunChainOutK, ViewDim.DefLayerStepK, false, v => _s.TunChainOutK = v,
                "翻到**板外**时，第一条链的尺寸线离板边多远（出厂 2.15625 字高）。\n" +
                "★ 出厂值就是层梯子（净空 + 间隙 + 1 字高）—— 跟着「最内层净空」自动走，一般不用单独填。");
            AddTunRow(tunG, "链外推步长", _s.TunChainStepK, ViewDim.DefLayerStepK, false, v => _s.TunChainStepK = v,
                "同一侧还有别的链时，每多一条再往外挪多少（出厂 2.15625 字高＝层梯子）。\n" +
                "★★ **不要小于「两链最小间距」** —— 那会让同侧第二条链被反复外推、跑到很远的地方。\n" +
                "  （插件会强制它 ≥ 右边那一项，所以就算填小了也不会出错，只是会被顶回去。）");
            AddTunRow(tunG, "两链最小间距", _s.TunChainMinSepK, ViewDim.DefLayerStepK, false, v => _s.TunChainMinSepK = v,
                "两条链的尺寸线**至少**隔这么多（出厂 2.15625 字高）—— 保证里层的文字先放得下。\n" +
                "★ 必须 ≤ 「链外推步长」（插件已强制），否则同侧第二条链会被反复外推。");
            AddTunRow(tunG, "外形再外一层", _s.TunLevelStepK, ViewDim.DefLayerStepK, false, v => _s.TunLevelStepK = v,
                "板件**外形总尺寸**比「这一侧最靠外的那条链」再往外一层（出厂 2.15625 字高）。\n" +
                "★ 让外形尺寸永远在最外圈、不和链上的文字挤在一起。");
            AddTunRow(tunG, "无链时外形距离", _s.TunOuterGapK, ViewDim.DefLayerStepK, false, v => _s.TunOuterGapK = v,
                "这一侧**一条链都没有**（板上没孔/没槽）时，外形尺寸离轮廓多远（出厂 2.15625 字高）。\n" +
                "★ 有链的时候这一项不参与 —— 那时由上面「外形再外一层」决定。");
            AddTunRow(tunG, "短段错层步长", _s.TunTierStepK, 1.6, false, v => _s.TunTierStepK = v,
                "一段尺寸放不下它自己的数字时，相邻段的尺寸线要**错开**一个层高（出厂 1.6 字高）。\n" +
                "★ 必须 **大于 1.0**：两段文字要在字高方向拉开整一个字高才不重叠（1.4 你实测过太紧）。");
            AddTunRow(tunG, "短段判据净空", _s.TunTextFitClearK, 0.15, false, v => _s.TunTextFitClearK = v,
                "判断「这一段放不放得下它自己的数字」时，额外要求的净空（出厂 0.15 字高）。\n" +
                "· 调**大** ⇒ 更容易判成放不下、更多段被错层（更保守，宁多不错）。\n" +
                "· 调**小** ⇒ 更少错层，但两段文字可能骑在一起。");
            AddTunRow(tunG, "挤出文字占宽", _s.TunTextEscapeK, 2.0, false, v => _s.TunTextEscapeK = v,
                "文字被 CAD 挤到尺寸界线**外面**时，它还往外占多宽（出厂 2.0 字高，四次实测最坏 1.67×1.2）。\n" +
                "★ 它决定**外形总尺寸要给这类链让多远** —— 调小会让最外圈尺寸往里收（有压字风险）。");
            // The only integer row. ApplyToSettings already rounds and raises to at least 1 before
            // calling the setter, so the cast here receives a whole number or 0.
            AddTunRow(tunG, "每轴最多链数", _s.TunMaxChainsPerAxis, 6, true, v => _s.TunMaxChainsPerAxis = (int)Math.Round(v),
                "一个方向最多摆几条链，超过就退回「整板一条链」（出厂 6，防满板条纹）。\n" +
                "★ 整数，1~12 之间比较合理。");

            AddTunHead(tunG, "── 组 2：引线族（孔引线与槽引线共用，改一处两种一起变）──");
            AddTunRow(tunG, "引线文字行距", _s.TunLeaderRowK, 2.2, false, v => _s.TunLeaderRowK = v,
                "两条引线的**文字行**之间最小留多少（出厂 2.2 字高）—— 引线拥挤时的避让判据。\n" +
                "★ 孔引线与槽引线**共用**这一项：它们会互相避让，不会各排各的而撞字。");
            AddTunRow(tunG, "折点到文字", _s.TunLeaderTextK, 0.9, false, v => _s.TunLeaderTextK = v,
                "引线折点到文字靠孔那一端的间距（出厂 0.9 字高，照你给的参照图实测约 0.83 取的）。");
            AddTunRow(tunG, "文字离水平线", _s.TunLeaderTextUpK, 0.15, false, v => _s.TunLeaderTextUpK = v,
                "文字底离开引线水平段多高（出厂 0.15 字高）—— 文字压在线上方，像下划线那样。");
            AddTunRow(tunG, "箭头长度", _s.TunArrowK, 0.8, false, v => _s.TunArrowK = v,
                "引线尖端箭头有多长（出厂 0.8 字高，参照图实测约 0.77）。");
            AddTunRow(tunG, "箭头离轮廓", _s.TunArrowGapK, 0.2, false, v => _s.TunArrowGapK = v,
                "箭头尖端离孔/槽轮廓留的缝（出厂 0.2 字高）—— 别把箭头扎进图形里。");

            AddTunHead(tunG, "── 组 3：信息块 / 轴测 / 圆心伸出（用得少；最后两项单位是**毫米**）──");
            AddTunRow(tunG, "信息块余量", _s.TunInfoGapK, 2.5, false, v => _s.TunInfoGapK = v,
                "左下角明细表离**最外那圈尺寸**的余量（出厂 2.5 字高）。");
            AddTunRow(tunG, "轴测尺寸间隙", _s.TunIsoGapK, 1.8, false, v => _s.TunIsoGapK = v,
                "轴测图里尺寸线到轮廓棱的间隙（出厂 1.8 字高）—— 与孔位链同一档。");
            AddTunRow(tunG, "圆心伸出下限", _s.TunCenterExtMinMM, 0.3, false, v => _s.TunCenterExtMinMM = v,
                "★ **单位是毫米**（不是倍数）。圆心标记 / 中心线伸出量的下限（出厂 0.3mm）：\n小孔算出来的伸出量太小、打印看不见时，按这个值兜底。");
            AddTunRow(tunG, "圆心伸出上限", _s.TunCenterExtMaxMM, 5.0, false, v => _s.TunCenterExtMaxMM = v,
                "★ **单位是毫米**。伸出量的上限（出厂 5.0mm）：大孔（Φ35）不要伸得太夸张。\n★ 上下限填反了也不会出错 —— 插件会把上限顶到不低于下限。");

            tunSP.Children.Add(tunG);
            _tbTunDerived = new TextBlock
            {
                Text = "", FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x2D, 0xD4, 0xBF)),
                Margin = new Thickness(8, 8, 6, 0), TextWrapping = TextWrapping.Wrap
            };
            tunSP.Children.Add(_tbTunDerived);
            // Filled once here from the initial settings; ApplyToSettings calls it again after
            // every save so the line shows the values now in effect.
            RefreshTunDerived();
            var btTunReset = MakeButton("↺ 全部恢复出厂", new SolidColorBrush(UiButton.SecondaryFg), UiButton.SecondaryBg);
            btTunReset.Margin = new Thickness(6, 8, 6, 2);
            btTunReset.HorizontalAlignment = HorizontalAlignment.Left;
            // Resets only the fine-tuning rows; other sections are not touched.
            btTunReset.Click += (se, ev) => ResetAllTun();
            tunSP.Children.Add(btTunReset);
            Grid.SetRow(tunSP, row++);
            grid.Children.Add(tunSP);

            // 保存提示（实时生效）
            var saveRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, 0)
            };
            _tbSaved = new TextBlock
            {
                Text = "✓ 改动实时生效并已保存 —— 直接关掉本面板即可",
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x2D, 0xD4, 0xBF)),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            saveRow.Children.Add(_tbSaved);
            Grid.SetRow(saveRow, row++);
            grid.Children.Add(saveRow);
            // The save line is taken back out of the scrolling grid and placed below the scroll
            // area in the root's auto-height second row, so it stays visible however far the page
            // is scrolled.
            grid.Children.Remove(saveRow);

            grid.Margin = new Thickness(14, 14, 14, 0);
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 4, 0),
                Content = grid
            };
            // Two rows: a star row for the scrolling content and an auto row for the save status
            // line.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(scroll, 0);
            root.Children.Add(scroll);
            saveRow.Margin = new Thickness(14, 8, 16, 14);
            Grid.SetRow(saveRow, 1);
            root.Children.Add(saveRow);

            // The root is assigned before the handlers are attached and before _loading is
            // cleared, so no save can run while the tree is being built.
            Content = root;
            // 任意控件一改就自动保存（不用点保存）；_loading/_saving 门前拦着
            try
            {
                // handledEventsToo is true so changes still reach OnAnyEdit even when an inner
                // control has marked the event handled. CheckBox.CheckedEvent is the shared
                // toggle-button event, so radio buttons also trigger saves. A radio switch raises
                // both Checked and Unchecked, which causes two full saves, and the second one
                // reflects the final state.
                root.AddHandler(CheckBox.CheckedEvent, new RoutedEventHandler(OnAnyEdit), true);
                root.AddHandler(CheckBox.UncheckedEvent, new RoutedEventHandler(OnAnyEdit), true);
                root.AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(OnAnyEdit), true);
                root.AddHandler(Selector.SelectionChangedEvent, new RoutedEventHandler(OnAnyEdit), true);
            }
            catch { }
            // From here on, any edit saves immediately.
            _loading = false;
        }

        /// <summary>
        /// Called by the routed handlers and directly by ResetAllTun with a null argument; sender
        /// and e are not used.
        /// </summary>
        void OnAnyEdit(object sender, RoutedEventArgs e)
        {
            // Skips saving while building the page and while a save or batch reset is already
            // running, because ApplyToSettings itself can trigger further change events.
            if (_loading || _saving) return;
            _saving = true;
            try
            {
                // Writes every control back, not just the one that changed, so the settings always
                // match the whole page after any edit.
                ApplyToSettings();
                var h = Saved;
                if (h != null) { try { h(); } catch { } }   // 通知外部「已保存」
                // Shows the local time of the last save. Any exception from ApplyToSettings is
                // caught before this line, so the status keeps its previous time.
                if (_tbSaved != null) _tbSaved.Text = "✓ 改动已实时保存 " + DateTime.Now.ToString("HH:mm:ss") + " —— 直接关掉本面板即可";
            }
            catch { }
            finally { _saving = false; }
        }

        /// <summary>
        /// Copies every control into _s. Numeric boxes that fail to parse or fall outside their
        /// accepted range leave the old setting untouched instead of clamping it, so the page can
        /// show text that differs from the saved value until it is corrected.
        /// </summary>
        void ApplyToSettings()
        {
            _s.ShowFront = _chkFront.IsChecked == true;
            _s.ShowBack = _chkBack.IsChecked == true;
            _s.ShowLeft = _chkLeft.IsChecked == true;
            _s.ShowRight = _chkRight.IsChecked == true;
            _s.ShowTop = _chkTop.IsChecked == true;
            _s.ShowBottom = _chkBottom.IsChecked == true;
            _s.ShowIso = _chkIso.IsChecked == true;
            _s.UprightSideViews = _chkUpright.IsChecked == true;
            _s.AutoMainView = _chkAutoMain.IsChecked == true;
            _s.UseMLeader = _chkMLeader.IsChecked == true;
            _s.LivePreviewDim = _chkLivePreview.IsChecked == true;

            // A dropdown still on its first entry is saved as an empty name. A stored name that
            // was missing from the list therefore becomes empty on the next save of any field.
            _s.TextStyleName = ComboToName(_cbFontStyle);
            _s.DimStyleName = ComboToName(_cbDimStyle);
            _s.LeaderStyleName = ComboToName(_cbLeaderStyle);
            double th;
            // Any non-negative font height is accepted, including 0, and there is no upper limit.
            if (double.TryParse(_tbDimTextH.Text.Trim(), out th) && th >= 0) _s.DimTextPaperMM = th;
            double vg;
            // Same 0.5–10 range as the slider. For example, "0.3" is rejected and the previous
            // ViewGapScale stays.
            if (double.TryParse(_tbViewGap.Text.Trim(), out vg) && vg >= 0.5 && vg <= 10.0) _s.ViewGapScale = vg;
            double ce;
            if (double.TryParse(_tbCenterExt.Text.Trim(), out ce) && ce >= 0 && ce <= 5) _s.CenterExtK = ce;
            // 孔引线双口径
            double ldAng;
            // Both limits are inclusive: 10 and 80 degrees are accepted, while 9.9 and 80.1 are
            // ignored.
            if (double.TryParse(_tbLeadAngle.Text.Trim(), out ldAng) && ldAng >= 10 && ldAng <= 80) _s.LeaderAngleDeg = ldAng;
            double ldExt;
            if (double.TryParse(_tbLeadExt.Text.Trim(), out ldExt) && ldExt >= 1 && ldExt <= 40) _s.LeaderExtK = ldExt;
            // The index is clamped to the array bounds, so a cleared selection of -1 saves the
            // first name.
            _s.LeaderSide = LeadSideNames[Math.Max(0, Math.Min(_cbLeadSide.SelectedIndex, LeadSideNames.Length - 1))];
            _s.LayoutDirection = LayoutDirNames[Math.Max(0, Math.Min(_cbLayoutDir.SelectedIndex, LayoutDirNames.Length - 1))];
            _s.ProjectionAngle = ProjectionNames[Math.Max(0, Math.Min(_cbProjection.SelectedIndex, ProjectionNames.Length - 1))];
            // EcColorOf and EcLinetypeOf fall back to 256 and "ByLayer" when a combo is null or
            // has no valid selection.
            _s.TextColor = EcColorOf(_cbTextCol);
            _s.TextLinetype = EcLinetypeOf(_cbTextLt);
            _s.DimColor = EcColorOf(_cbDimCol);
            _s.DimLinetype = EcLinetypeOf(_cbDimLt);
            _s.LeaderColor = EcColorOf(_cbLeadCol);
            _s.LeaderLinetype = EcLinetypeOf(_cbLeadLt);
            // Saves the isometric name string; a selection of -1 is lifted to 0.
            _s.IsoKind = IsoNames[Math.Max(0, _isoKind.SelectedIndex)];
            // Each save clears the four slot fields, sets LayoutVersion to 2 and copies five Show
            // flags into the matching Enable fields, whatever those fields held before.
            _s.Slot0TopLeft = _s.Slot1TopRight = _s.Slot2BottomLeft = _s.Slot3BottomRight = null;
            _s.LayoutVersion = 2;
            _s.EnableFront = _s.ShowFront;
            _s.EnableLeft = _s.ShowLeft;
            _s.EnableRight = _s.ShowRight;
            _s.EnableTop = _s.ShowTop;
            _s.EnableIso = _s.ShowIso;
            // PV/PH combos list AciValues in order, so the selected index maps straight back to
            // the ACI value; -1 maps to AciValues[0].
            _s.PvColor = AciValues[Math.Max(0, _pvColor.SelectedIndex)];
            _s.PvLinetype = LineTypes[Math.Max(0, _pvLt.SelectedIndex)];
            _s.PvLineweight = LwValues[Math.Max(0, _pvLw.SelectedIndex)];
            _s.PhColor = AciValues[Math.Max(0, _phColor.SelectedIndex)];
            _s.PhLinetype = LineTypes[Math.Max(0, _phLt.SelectedIndex)];
            _s.PhLineweight = LwValues[Math.Max(0, _phLw.SelectedIndex)];
            _s.IsoAutoScale = _rbAuto.IsChecked == true;
            double mv;
            // Both limits are exclusive: 0.01 and 100 themselves are rejected.
            if (double.TryParse(_tbManual.Text.Trim(), out mv) && mv > 0.01 && mv < 100) _s.IsoManualScale = mv;
            _s.ContinuousMode = _rbCont.IsChecked == true;
            // 标注排版细调：填 0 或留空 = 清零 = 退回插件出厂默认
            foreach (TunRow t in _tuns)
            {
                // The box text is re-parsed for every row on every save. This is where the
                // fine-tuning values actually reach the settings through each row's Set delegate.
                string txt = t.Box == null ? "" : (t.Box.Text ?? "");
                double vv;
                // A positive value is kept; on the integer row it is rounded and raised to at
                // least 1, so "0.4" saves 1 and "2.5" saves 2 because Math.Round rounds halves to
                // even. A blank, non-numeric, zero or negative entry saves 0, which selects the
                // factory default.
                if (double.TryParse(txt.Trim(), out vv) && vv > 0) t.Set(t.IsInt ? Math.Max(1, Math.Round(vv)) : vv);
                else t.Set(0);
                RefreshTunHint(t);
            }
            // Runs last so the summary line reads settings that already include every row just
            // written.
            RefreshTunDerived();
        }

        static TextBlock GroupTitle(string t)
        {
            return new TextBlock
            {
                Text = t, FontWeight = FontWeights.Bold, FontSize = 13,
                Foreground = White, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 14)
            };
        }

        static TextBlock SectionTitle(string t)
        {
            return new TextBlock
            {
                Text = t, FontWeight = FontWeights.SemiBold, FontSize = 12,
                Foreground = new SolidColorBrush(Accent),
                Margin = new Thickness(0, 8, 0, 4)
            };
        }

        /// <summary>
        /// Wraps the plain title in a horizontal panel and adds a help icon only when the tip text
        /// is non-empty; the inner title's own margin is zeroed so the panel's margin is the only
        /// spacing.
        /// </summary>
        static StackPanel SectionTitle(string t, string tip)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 4) };
            var tb = SectionTitle(t);
            tb.Margin = new Thickness(0);
            tb.VerticalAlignment = VerticalAlignment.Center;
            sp.Children.Add(tb);
            if (!string.IsNullOrEmpty(tip)) sp.Children.Add(LorvitorPaletteKit.HelpIcon(tip));
            return sp;
        }

        static Border MakeSeparator()
        {
            return new Border
            {
                Height = 1, Background = new SolidColorBrush(BorderClr),
                Margin = new Thickness(0, 8, 0, 8)
            };
        }

        /// <summary>
        /// Places the checkbox in a single cell of g; the caller must have created that row and
        /// column already.
        /// </summary>
        CheckBox MakeChkCell(Grid g, int row, int col, string text, bool init, string tip)
        {
            var chk = MakeChk(text, init, tip);
            var sp = new StackPanel { Margin = new Thickness(0, 1, 6, 1) };
            sp.Children.Add(chk);
            Grid.SetRow(sp, row);
            Grid.SetColumn(sp, col);
            g.Children.Add(sp);
            return chk;
        }

        /// <summary>
        /// Like MakeChkCell, but the checkbox spans all three columns of g in column 0.
        /// </summary>
        CheckBox MakeChkRow(Grid g, int row, string text, bool init, string tip)
        {
            var chk = MakeChk(text, init, tip);
            var sp = new StackPanel { Margin = new Thickness(4, 3, 6, 1) };
            sp.Children.Add(chk);
            Grid.SetRow(sp, row);
            Grid.SetColumn(sp, 0);
            Grid.SetColumnSpan(sp, 3);
            g.Children.Add(sp);
            return chk;
        }

        /// <summary>
        /// The tooltip is set only for non-empty text, so passing null or "" leaves the checkbox
        /// without one.
        /// </summary>
        static CheckBox MakeChk(string text, bool init, string tip)
        {
            var c = new CheckBox
            {
                Content = text, IsChecked = init, Foreground = White, FontSize = 12,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            if (!string.IsNullOrEmpty(tip)) c.ToolTip = tip;
            return c;
        }

        /// <summary>
        /// Builds a colour, linetype and lineweight block and returns the controls through out
        /// parameters so the caller can keep them in fields. Unmatched stored linetypes or
        /// lineweights fall back to index 0.
        /// </summary>
        Grid StyleGroup(string title,
                        out ComboBox cColor, out Border swatch,
                        out ComboBox cLt, out ComboBox cLw,
                        short aci, string ltype, double mm, int gridRow)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < 3; i++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var t = SectionTitle(title);
            Grid.SetColumnSpan(t, 3);
            Grid.SetRow(t, 0);
            g.Children.Add(t);

            cColor = MakeColorCombo(aci);
            cLt = MakeCombo(LineTypes, 0);
            cLw = MakeCombo(LwLabels, 0);

            // Re-selects the stored ACI; when it is not in AciValues, the selection from
            // MakeColorCombo, which falls back to index 6, stays.
            for (int i = 0; i < AciValues.Length; i++)
                if (AciValues[i] == aci) { cColor.SelectedIndex = i; break; }
            for (int i = 0; i < LineTypes.Length; i++)
                if (string.Equals(LineTypes[i], ltype, StringComparison.OrdinalIgnoreCase)) { cLt.SelectedIndex = i; break; }
            if (cLt.SelectedIndex < 0) cLt.SelectedIndex = 0;
            // Lineweights are compared within 0.001 because they are doubles; -1 matches the first
            // entry.
            for (int i = 0; i < LwValues.Length; i++)
                if (Math.Abs(LwValues[i] - mm) < 0.001) { cLw.SelectedIndex = i; break; }
            if (cLw.SelectedIndex < 0) cLw.SelectedIndex = 0;

            var colHost = new StackPanel();
            colHost.Children.Add(MakeCellLabel("颜色（ACI）"));
            var rowC = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 4, 0) };
            swatch = new Border
            {
                Width = 28, Height = 22, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
                Background = AciToBrush(aci),
                BorderBrush = new SolidColorBrush(BorderClr),
                BorderThickness = new Thickness(1)
            };
            rowC.Children.Add(swatch);
            rowC.Children.Add(cColor);
            var pickBtn = new Button
            {
                Content = "…", Width = 24, Height = 24,
                Margin = new Thickness(4, 0, 0, 0),
                Background = new SolidColorBrush(CtrlBg), Foreground = White,
                FontWeight = FontWeights.Bold,
                BorderBrush = new SolidColorBrush(BorderClr), BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "打开 ACI 调色板子窗"
            };
            // Out parameters cannot be captured by lambdas in C#, so the combo and swatch are
            // copied into locals for the handlers below.
            var localColor = cColor; var localSwatch = swatch;
            cColor.SelectionChanged += (s, e) =>
            {
                int idx = localColor.SelectedIndex;
                if (idx >= 0 && idx < AciValues.Length)
                    localSwatch.Background = AciToBrush(AciValues[idx]);
            };
            // The palette button writes its pick back into the same combo and swatch that belong
            // to this group.
            pickBtn.Click += (s, e) => OpenPalette(localColor, localSwatch);
            rowC.Children.Add(pickBtn);
            colHost.Children.Add(rowC);
            Grid.SetColumn(colHost, 0);
            Grid.SetRow(colHost, 1);
            g.Children.Add(colHost);

            var ltHost = new StackPanel();
            ltHost.Children.Add(MakeCellLabel("线型"));
            var rowL = new StackPanel { Margin = new Thickness(0, 4, 4, 0) };
            rowL.Children.Add(cLt);
            ltHost.Children.Add(rowL);
            Grid.SetColumn(ltHost, 1);
            Grid.SetRow(ltHost, 1);
            g.Children.Add(ltHost);

            var lwHost = new StackPanel();
            lwHost.Children.Add(MakeCellLabel("线宽"));
            var rowW = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            rowW.Children.Add(cLw);
            lwHost.Children.Add(rowW);
            Grid.SetColumn(lwHost, 2);
            Grid.SetRow(lwHost, 1);
            g.Children.Add(lwHost);

            Grid.SetRow(g, gridRow);
            return g;
        }

        /// <summary>
        /// Opens the palette dialog starting from the combo's current colour, or 7 when nothing is
        /// selected. Setting SelectedIndex on a pick raises SelectionChanged, which also updates
        /// the swatch and bubbles up to trigger a save.
        /// </summary>
        void OpenPalette(ComboBox target, Border swatch)
        {
            try
            {
                int cur = target.SelectedIndex;
                // Index 6 of AciValues is ACI 7, so the fallback here and in MakeColorCombo point
                // at the same colour.
                short init = (cur >= 0 && cur < AciValues.Length) ? AciValues[cur] : (short)7;
                var dlg = new ColorPaletteDialog(init);
                try { var w = System.Windows.Window.GetWindow(this); if (w != null) dlg.Owner = w; } catch { }
                if (dlg.ShowDialog() == true)
                {
                    short picked = dlg.SelectedAci;
                    // The dialog's negative codes -1 and -2 are replaced with 7 before the lookup.
                    if (picked == -1 || picked == -2) picked = 7;
                    int idx = -1;
                    for (int i = 0; i < AciValues.Length; i++)
                        if (AciValues[i] == picked) { idx = i; break; }
                    // A picked value that is not in AciValues leaves both the combo and the swatch
                    // unchanged.
                    if (idx >= 0)
                    {
                        target.SelectedIndex = idx;
                        swatch.Background = AciToBrush(picked);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the swatch brush from the RGB triple that ColorHelper.AciToRgb returns for the
        /// index.
        /// </summary>
        static Brush AciToBrush(short aci)
        {
            var rgb = ColorHelper.AciToRgb(aci);
            return new SolidColorBrush(Color.FromRgb(rgb.Item1, rgb.Item2, rgb.Item3));
        }

        static TextBlock MakeCellLabel(string t)
        {
            return new TextBlock { Text = t, Foreground = Gray, FontSize = 11, Margin = new Thickness(4, 0, 0, 0) };
        }

        /// <summary>
        /// Lists only AciValues, without the two leading ByLayer and ByBlock entries, so its
        /// indices line up with AciValues directly.
        /// </summary>
        ComboBox MakeColorCombo(short initialAci)
        {
            var ac = new ComboBox
            {
                FontSize = 12, Height = 24, MinWidth = 110,
                Background = new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA)),
                Foreground = Black,
                BorderBrush = new SolidColorBrush(BorderClr),
                BorderThickness = new Thickness(1),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            ApplyReadableItemContainerStyle(ac);
            foreach (short aci in AciValues) ac.Items.Add(AciLabel(aci));
            for (int i = 0; i < AciValues.Length; i++)
                if (AciValues[i] == initialAci) { ac.SelectedIndex = i; break; }
            // When the ACI is missing, falls back to index 6, which is AciValues[6] = 7 and
            // labelled "7 White".
            if (ac.SelectedIndex < 0) ac.SelectedIndex = 6;
            return ac;
        }

        /// <summary>「颜色」下拉：首项 256「随层」/ 0「随块」+ <see cref="AciValues"/> 的 ACI 索引色。</summary>
        ComboBox MakeEcColorCombo(short aci)
        {
            var ac = new ComboBox
            {
                FontSize = 12, Height = 24, MinWidth = 128,
                Background = new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA)),
                Foreground = Black,
                BorderBrush = new SolidColorBrush(BorderClr),
                BorderThickness = new Thickness(1),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            ApplyReadableItemContainerStyle(ac);
            // Labels come from EcLabels, so index i matches EcAciValues()[i]; an unknown stored
            // value selects index 0, which is 256.
            foreach (string lab in EcLabels()) ac.Items.Add(lab);
            short[] vals = EcAciValues();
            for (int i = 0; i < vals.Length; i++)
                if (vals[i] == aci) { ac.SelectedIndex = i; break; }
            // Falls back to the first entry, 256, which leaves colour to the layer.
            if (ac.SelectedIndex < 0) ac.SelectedIndex = 0;
            return ac;
        }

        /// <summary>「颜色」下拉当前值（256 = 插件不指定）。</summary>
        static short EcColorOf(ComboBox cb)
        {
            // Maps the selected index through a fresh EcAciValues array; null, -1 or an
            // out-of-range index all return 256.
            try
            {
                if (cb == null) return 256;
                short[] v = EcAciValues();
                int idx = cb.SelectedIndex;
                return (idx >= 0 && idx < v.Length) ? v[idx] : (short)256;
            }
            catch { return 256; }
        }

        /// <summary>「线型」下拉（首项 ByLayer = 不指定 = 建图层/样式时不写线型 = 随层）。</summary>
        static ComboBox MakeEcLinetypeCombo(string cur)
        {
            // Matches the stored linetype name case-insensitively, so "hidden" selects Hidden;
            // blank or unknown text keeps index 0, which is ByLayer.
            var ac = MakeCombo(EcLinetypeLabels, 0);
            ac.MinWidth = 128;
            string want = (cur ?? "").Trim();
            if (want.Length > 0)
            {
                for (int i = 0; i < EcLinetypeValues.Length; i++)
                    if (string.Equals(EcLinetypeValues[i], want, StringComparison.OrdinalIgnoreCase))
                    { ac.SelectedIndex = i; break; }
            }
            if (ac.SelectedIndex < 0) ac.SelectedIndex = 0;
            return ac;
        }

        /// <summary>
        /// Returns the value name, not the display label, so what is saved is the plain linetype
        /// name.
        /// </summary>
        static string EcLinetypeOf(ComboBox cb)
        {
            try
            {
                if (cb == null) return "ByLayer";
                int idx = cb.SelectedIndex;
                return (idx >= 0 && idx < EcLinetypeValues.Length) ? EcLinetypeValues[idx] : "ByLayer";
            }
            catch { return "ByLayer"; }
        }

        /// <summary>
        /// Sets the margins of the combos passed in and sets the panel's row in annGrid; the caller
        /// still has to add the panel to the grid.
        /// </summary>
        static StackPanel MakeEcRow(string label, ComboBox color, ComboBox linetype, int annRow)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 3, 6, 3) };
            sp.Children.Add(new TextBlock
            {
                Text = label, Foreground = White, FontSize = 12, Width = 60,
                VerticalAlignment = VerticalAlignment.Center
            });
            color.Margin = new Thickness(2, 0, 6, 0);
            sp.Children.Add(color);
            linetype.Margin = new Thickness(0);
            sp.Children.Add(linetype);
            Grid.SetRow(sp, annRow);
            Grid.SetColumn(sp, 0);
            return sp;
        }

        /// <summary>
        /// Gives each combo its own item style with black text on a light background plus a
        /// highlight colour, so items stay readable on this dark page.
        /// </summary>
        static void ApplyReadableItemContainerStyle(ComboBox cb)
        {
            var style = new Style(typeof(ComboBoxItem));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Black));
            style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA))));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 2, 4, 2)));
            var trigger = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
            trigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xC9, 0xD7, 0xE8))));
            trigger.Setters.Add(new Setter(Control.ForegroundProperty, Black));
            style.Triggers.Add(trigger);
            cb.ItemContainerStyle = style;
        }

        /// <summary>
        /// An initial index outside the item range falls back to 0.
        /// </summary>
        static ComboBox MakeCombo(string[] items, int sel)
        {
            var cb = new ComboBox
            {
                FontSize = 12, Height = 24,
                Background = new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA)),
                Foreground = Black,
                BorderBrush = new SolidColorBrush(BorderClr),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            ApplyReadableItemContainerStyle(cb);
            foreach (string it in items) cb.Items.Add(it);
            // The bounds check lets callers pass a computed index, such as LayoutDirIndexOf's
            // result, without validating it first.
            cb.SelectedIndex = (sel >= 0 && sel < items.Length) ? sel : 0;
            return cb;
        }

        /// <summary>一行「文字样式/标注样式/多重引线样式」= 标签 + 帮助 + 下拉。</summary>
        static StackPanel MakeStyleRow(string label, ComboBox cb, string tip)
        {
            // The label has a fixed width of 58 so the help icons and dropdowns line up across the
            // three style rows; the combo width is set again here to 190.
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 3, 6, 3) };
            sp.Children.Add(new TextBlock
            {
                Text = label, Foreground = White, FontSize = 12, Width = 58,
                VerticalAlignment = VerticalAlignment.Center
            });
            sp.Children.Add(LorvitorPaletteKit.HelpIcon(tip));
            cb.Width = 190;
            cb.Margin = new Thickness(6, 0, 8, 0);
            sp.Children.Add(cb);
            return sp;
        }

        /// <summary>样式下拉：第一项永远是「插件默认」，其后列出图里真有的样式名。</summary>
        static ComboBox MakeStyleCombo(List<string> names, string cur)
        {
            // The default entry is always at index 0, so ComboToName can treat index ≤ 0 as "no
            // style chosen".
            var items = new List<string> { UseLorvitor };
            if (names != null) items.AddRange(names);
            var cb = MakeCombo(items.ToArray(), 0);
            cb.Width = 190;
            string want = (cur ?? "").Trim();
            int idx = 0;
            if (want.Length > 0)
            {
                // Case-insensitive, so a stored "standard" still finds "Standard"; the combo then
                // holds the list's spelling, and that spelling is what gets saved next time.
                int hit = items.FindIndex(x => string.Equals(x, want, StringComparison.OrdinalIgnoreCase));
                idx = (hit >= 0) ? hit : 0;   // 存的名字图里已不存在 → 退回默认
            }
            cb.SelectedIndex = idx;
            return cb;
        }

        static string ComboToName(ComboBox cb)
        {
            // A null combo or a cleared or default selection all come out as an empty name.
            if (cb == null) return "";
            if (cb.SelectedIndex <= 0) return "";                      // 第一项 = 不填
            string s = cb.SelectedItem as string;
            // The extra check against UseLorvitor keeps the default label from being saved as a
            // style name.
            return (s == null || string.Equals(s, UseLorvitor, StringComparison.Ordinal)) ? "" : s;
        }

        /// <summary>紧凑数值输入框（同风格）。</summary>
        static TextBox MakeNumBox(double v, double width = 62)
        {
            // Uses the "0.###" format, so 2.15625 shows as 2.156; the full value stays in the
            // settings unless the box is edited.
            return new TextBox
            {
                Width = width, FontSize = 12, Margin = new Thickness(2, 0, 0, 0),
                Background = new SolidColorBrush(CtrlBg), Foreground = White,
                BorderBrush = new SolidColorBrush(BorderClr), BorderThickness = new Thickness(1),
                Text = v.ToString("0.###"), VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>「标注排版细调」分组标题（整行）。</summary>
        static void AddTunHead(Grid g, string text)
        {
            // Appends a new auto row at the current count, so headings and rows stack in the order
            // they are called.
            int row = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var t = new TextBlock
            {
                Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xA5, 0xB0)),
                Margin = new Thickness(2, 10, 0, 2), TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(t, row);
            Grid.SetColumn(t, 0);
            Grid.SetColumnSpan(t, 3);
            g.Children.Add(t);
        }

        /// <summary>滑块范围：整数项 1 ~ max(12, 4×出厂)；小数项 max(0.02, ¼×出厂) ~ 4×出厂；出厂 ≤ 0 时 0 ~ 1。</summary>
        static void SliderRange(double def, bool isInt, out double lo, out double hi)
        {
            // Integer rows span 1 to max(12, 4×default); for a default of 6 that gives 1–24.
            if (isInt)
            {
                lo = 1;
                hi = Math.Max(12, Math.Round(def * 4));
                return;
            }
            if (def <= 0)
            {
                lo = 0;
                hi = 1;
                return;
            }
            // For a default of 2.2 the range is 0.55–8.8; for 0.15 it is 0.0375–0.6 because a
            // quarter of the default is above the 0.02 floor.
            lo = Math.Max(0.02, def * 0.25);
            hi = def * 4;
        }

        /// <summary>一行细调 = 标签 + 数值框 + 滑块 + 帮助，右侧一列显示「出厂 / 覆盖 → 生效」。</summary>
        void AddTunRow(Grid g, string label, double cur, double def, bool isInt, Action<double> set, string tip)
        {
            // Adds a row at the bottom of g, records it in _tuns, links the slider and the box,
            // then sets the slider and hint from the starting text.
            int row = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 2, 6, 2) };
            sp.Children.Add(new TextBlock
            {
                Text = label, Foreground = White, FontSize = 12, Width = 118,
                VerticalAlignment = VerticalAlignment.Center
            });
            var box = MakeNumBox(cur, 52);
            sp.Children.Add(box);
            double smin, smax;
            SliderRange(def, isInt, out smin, out smax);
            // Fractional rows use a step of one hundredth of the range, at least 0.01; for
            // 0.55–8.8 that is 0.0825 per small change.
            var bar = new Slider
            {
                Minimum = smin, Maximum = smax, Width = 104,
                Margin = new Thickness(4, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center,
                IsSnapToTickEnabled = isInt, TickFrequency = isInt ? 1 : 0,
                SmallChange = isInt ? 1 : Math.Max(0.01, (smax - smin) / 100.0),
                LargeChange = isInt ? 2 : Math.Max(0.05, (smax - smin) / 10.0),
                ToolTip = "拖动 = 改左边框里的值\n范围 " + smin.ToString("0.###") + " ~ " + smax.ToString("0.###") +
                          "（框里可以填超出范围的数，滑块只到两端）"
            };
            sp.Children.Add(bar);
            if (!string.IsNullOrEmpty(tip)) sp.Children.Add(LorvitorPaletteKit.HelpIcon(tip));
            Grid.SetRow(sp, row);
            Grid.SetColumn(sp, 0);
            Grid.SetColumnSpan(sp, 2);
            g.Children.Add(sp);

            var hint = new TextBlock
            {
                Text = "", FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetRow(hint, row);
            Grid.SetColumn(hint, 2);
            g.Children.Add(hint);

            // Keeps the box, slider, range, hint, setter and default together so ApplyToSettings,
            // RefreshTunHint and SyncBarFromBox can work on the row without looking up controls.
            var rec = new TunRow
            {
                Box = box, Bar = bar, Min = smin, Max = smax, Hint = hint,
                Set = set, Def = def, IsInt = isInt
            };
            _tuns.Add(rec);
            // 滑块 ↔ 输入框 双向联动
            bar.ValueChanged += (ss, ee) =>
            {
                // Ignored during construction so the initial slider position does not rewrite the
                // box text. Otherwise the slider writes a formatted value into the box, and that
                // text change bubbles to the root and saves.
                if (_sync || _loading) return; _sync = true;
                try { box.Text = isInt ? ((int)Math.Round(bar.Value)).ToString(System.Globalization.CultureInfo.InvariantCulture)
                                       : bar.Value.ToString("0.####"); }
                finally { _sync = false; }
            };
            box.TextChanged += (ss, ee) =>
            {
                // Under _sync, moving the slider to match the box does not write back into the
                // box, so a partly typed value such as "1." is left as typed.
                if (_sync) return; _sync = true;
                try { SyncBarFromBox(rec); }
                finally { _sync = false; }
            };
            // Sets the slider from the starting text; _loading is still true, so the slider
            // handler above does not rewrite the box.
            SyncBarFromBox(rec);
            RefreshTunHint(rec);
        }

        /// <summary>数值框填值 → 滑块对应取到（超出滑块范围就夹到两端，但数值本身不变）。
        /// 数值框里填了错字 ⇒ 滑块留在出厂默认。</summary>
        static void SyncBarFromBox(TunRow t)
        {
            // The box text is never changed here; only the slider moves.
            if (t == null || t.Bar == null || t.Box == null) return;
            double v;
            // A blank, invalid, zero or negative entry moves the slider to the factory default.
            // For example, "abc" on a row with default 2.2 sets it to 2.2; "20" on range 0.55–8.8
            // sets it to 8.8.
            if (!double.TryParse((t.Box.Text ?? "").Trim(), out v) || v <= 0) v = t.Def;
            if (v < t.Min) v = t.Min;
            if (v > t.Max) v = t.Max;
            t.Bar.Value = v;
        }

        /// <summary>给一个数值框在它右边接一根滑块，两者双向联动（框里可填超出范围的数，滑块只到两端）。</summary>
        void AttachSlider(StackPanel host, TextBox box, double lo, double hi, double step)
        {
            // Unlike the fine-tuning rows, this slider stays where it is when the box holds
            // invalid text.
            if (host == null || box == null) return;
            var bar = new Slider
            {
                Minimum = lo, Maximum = hi, Width = 100,
                Margin = new Thickness(6, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center,
                SmallChange = step, LargeChange = step * 5,
                IsSnapToTickEnabled = step >= 1, TickFrequency = step >= 1 ? step : 0
            };
            bar.ToolTip = "拖动 = 改左边框里的值\n范围 " + lo.ToString("0.###") + " ~ " + hi.ToString("0.###") +
                          "（框里可以填超出范围的数，滑块只到两端）";
            // Puts the slider directly after the box; when the box is not a child of host, the
            // slider is appended at the end.
            int idx = host.Children.IndexOf(box);
            if (idx >= 0) host.Children.Insert(idx + 1, bar);
            else host.Children.Add(bar);
            // Same guard as the fine-tuning sliders: during construction the box keeps its
            // original text.
            bar.ValueChanged += (ss, ee) =>
            {
                if (_sync || _loading) return; _sync = true;
                try { box.Text = bar.Value.ToString("0.####"); }
                finally { _sync = false; }
            };
            box.TextChanged += (ss, ee) =>
            {
                if (_sync) return; _sync = true;
                try
                {
                    double v;
                    // Only positive numbers move the slider, clamped to lo–hi; the number typed in
                    // the box is left unchanged.
                    if (double.TryParse((box.Text ?? "").Trim(), out v) && v > 0)
                        bar.Value = v < lo ? lo : (v > hi ? hi : v);
                }
                finally { _sync = false; }
            };
            // Sets the starting position from the box. Because _loading is still true when the
            // constructor calls this, the slider handler does not rewrite the box.
            double now;
            if (double.TryParse((box.Text ?? "").Trim(), out now) && now > 0)
                bar.Value = now < lo ? lo : (now > hi ? hi : now);
        }

        /// <summary>框里填了值 ⇒ 旁边显示「覆盖 → 生效 …」；留空/0 ⇒ 显示「出厂 …」。</summary>
        static void RefreshTunHint(TunRow t)
        {
            // The hint follows the box text, not the saved setting, so it updates on each save
            // through ApplyToSettings.
            if (t == null || t.Box == null || t.Hint == null) return;
            double v;
            if (double.TryParse((t.Box.Text ?? "").Trim(), out v) && v > 0)
            {
                // Integer rows show the rounded override; other rows show the value with up to
                // four decimals, for example "覆盖 → 生效 1.6".
                t.Hint.Text = t.IsInt ? ("覆盖 → " + ((int)Math.Round(v)).ToString())
                                      : ("覆盖 → 生效 " + v.ToString("0.####"));
                t.Hint.Foreground = new SolidColorBrush(Color.FromRgb(0x2D, 0xD4, 0xBF));
            }
            else
            {
                t.Hint.Text = "出厂 " + t.Def.ToString("0.####");
                t.Hint.Foreground = Gray;
            }
        }

        /// <summary>底部这行：按当前设置问 ViewDim.DescribeEffective，列出实际生效的层距等派生值。</summary>
        void RefreshTunDerived()
        {
            // The text comes from ViewDim.DescribeEffective on the current settings; any exception
            // leaves the line empty.
            if (_tbTunDerived == null) return;
            try { _tbTunDerived.Text = ViewDim.DescribeEffective(_s); }
            catch { _tbTunDerived.Text = ""; }
        }

        /// <summary>预览回执：每次预览之后由外部填进来；空 ⇒ 显示「还没预览过」。</summary>
        public void SetPreviewStatus(string text)
        {
            // The host calls this after a preview; null or empty text restores the placeholder.
            if (_tbPreviewStatus == null) return;
            try { _tbPreviewStatus.Text = string.IsNullOrEmpty(text) ? "（还没预览过）" : text; }
            catch { }
        }

        /// <summary>全部清零 ⇒ 每项都退回出厂默认，老图重建行为一个字不变。</summary>
        void ResetAllTun()
        {
            // With _saving set, each box change still moves its slider but does not save, so all
            // rows are reset before a single save runs.
            _saving = true;
            try { foreach (TunRow t in _tuns) if (t.Box != null) t.Box.Text = "0"; }
            finally { _saving = false; }
            // One explicit save after the batch writes 0 for every row and refreshes the hints and
            // summary line.
            OnAnyEdit(this, null);
        }

        /// <summary>配置串 ⇒ 文字侧下拉下标；认不得 ⇒ 0（自动）。</summary>
        static int LeadSideIndexOf(string side)
        {
            // Matched exactly after trimming; null or unknown text gives index 0, the first entry.
            string want = (side ?? "").Trim();
            for (int i = 0; i < LeadSideNames.Length; i++)
                if (string.Equals(LeadSideNames[i], want, StringComparison.Ordinal)) return i;
            return 0;   // 老串 / 没存过 ⇒ 自动（默认）
        }

        /// <summary>配置串 ⇒ 排版方向下拉下标。认得旧串「始终竖排/始终横排」
        /// ⇒ 退到对应新串；认不得 ⇒ 0（自动）。</summary>
        static int LayoutDirIndexOf(string dir)
        {
            string want = (dir ?? "").Trim();
            // Two extra strings are accepted and mapped to entries 1 and 2 before the exact match;
            // the next save writes the current name from LayoutDirNames.
            if (want == "始终竖排") want = LayoutDirNames[1];
            else if (want == "始终横排") want = LayoutDirNames[2];
            for (int i = 0; i < LayoutDirNames.Length; i++)
                if (string.Equals(LayoutDirNames[i], want, StringComparison.Ordinal)) return i;
            return 0;
        }

        static int ProjIndexOf(string s)
        {
            // Exact, case-sensitive match after trimming; anything else gives index 0.
            string want = (s ?? "").Trim();
            for (int i = 0; i < ProjectionNames.Length; i++)
                if (string.Equals(ProjectionNames[i], want, StringComparison.Ordinal)) return i;
            return 0;
        }

        static Button MakeButton(string text, Brush fg, Color bg)
        {
            // The foreground is passed as a brush and the background as a colour that is wrapped
            // in a new brush here.
            return new Button
            {
                Content = text, Foreground = fg, FontSize = 12, FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(bg), BorderThickness = new Thickness(0),
                Padding = new Thickness(16, 5, 16, 5), Margin = new Thickness(6, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
        }

        /// <summary>「标注排版细调」一行的控件与取值。</summary>
        class TunRow
        {
            /// <summary>
            /// Box and Bar are linked by AddTunRow. Min and Max are the slider limits used for
            /// clamping. Hint shows factory or override text. Set writes into the settings. Def is
            /// the factory value used for the hint and as the slider fallback. IsInt turns on
            /// rounding.
            /// </summary>
            public TextBox Box;
            public Slider Bar;
            public double Min;
            public double Max;
            public TextBlock Hint;
            public Action<double> Set;
            public double Def;
            public bool IsInt;
        }
    }
}
