using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Peltaren.Services;
using Kind = Peltaren.Services.HoleLibrary.HoleKind;

namespace Peltaren
{
    /// <summary>
    /// 排孔时间轴面板（PELTAREN_3D_HOLEROW）：沿拾取的中线从起点排一串孔位，每个孔位有孔型、参数和
    /// 与前一孔的间距（PrecedingGapN × 32mm，或直接给 mm）。拾取 / 确认等按钮只发事件，由命令侧排队执行。
    /// 本类只管状态与事件（不是 WPF 类型，HoleSlot 与静态间距算法在没有 WPF 的地方也能用）；
    /// 画面是内嵌的 View，放进 ElementHost 时经隐式转换取得。草稿随面板隐藏存到 %APPDATA%\Peltaren\HoleViz\hole_timeline.json。
    /// </summary>
    public class HoleTimelineDialog
    {
        /// <summary>一个孔位（存盘形式见 HoleTemplateSlotData）。</summary>
        public class HoleSlot
        {
            public Kind Kind = Kind.Through;
            public int PrecedingGapN = 1;
            public double GapMmOverride = -1;   // <0 = PrecedingGapN × 32
            public Dictionary<string, object> Params = new Dictionary<string, object>();
        }

        const double Pitch = 32.0;   // 32mm 系统

        public static double GapMm(int n) { return n * Pitch; }

        /// <summary>该孔位与前一孔圆心的距离。</summary>
        public static double GapMmOf(HoleSlot s)
        {
            if (s == null) return 0;
            return s.GapMmOverride >= 0 ? s.GapMmOverride : GapMm(s.PrecedingGapN);
        }

        /// <summary>首孔到末孔的跨距（第一个孔位自己的间距不算）。</summary>
        public static double SpanOfSlots(List<HoleSlot> slots)
        {
            double span = 0;
            if (slots != null) for (int i = 1; i < slots.Count; i++) span += GapMmOf(slots[i]);
            return span;
        }

        // ── 拾取状态 ──
        public Point3d? StartPt, EndPt;
        public Vector3d? MidlineDir, HoleAxisDir, LockAxisDir;
        public bool HasHoleAxis, HasLockAxis;
        public double MidlineLen;
        public double StartToFirstMm = 37;
        public List<HoleSlot> Slots = new List<HoleSlot>();

        public event Action PickMidlineRequested, PickHoleAxisRequested, PickLockAxisRequested;
        public event Action ConfirmRequested, CancelRequested, ResetDraftRequested, OpenTemplateLibraryRequested;
        public event Action PreviewInvalidated;
        public Action<string> QuickLoadTemplate, QuickSaveTemplate;

        // 画面（View，首次放进 ElementHost 时才建）挂上来的重画 / 提示回调；没有画面时只改状态
        object _view;
        Action _redraw;
        Action<string, bool> _diag;
        Action<string> _status;
        Action<IEnumerable<string>> _templates;

        static string TimelinePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peltaren", "HoleViz", "hole_timeline.json");
        }

        public HoleTimelineDialog()
        {
            try { LoadTemplate(JsonConvert.DeserializeObject<HoleTemplateData>(File.ReadAllText(TimelinePath()))); } catch { }
            if (Slots.Count == 0) Slots.Add(NewSlot(Kind.Through, 1));
        }

        public static implicit operator UIElement(HoleTimelineDialog d)
        {
            if (d == null) return null;
            if (d._view == null) d._view = new View(d);
            return (View)d._view;
        }

        public void SetMidline(Point3d p0, Point3d p1)
        {
            StartPt = p0;
            EndPt = p1;
            MidlineLen = p0.DistanceTo(p1);
            MidlineDir = MidlineLen > 1e-9 ? (Vector3d?)(p1 - p0).GetNormal() : null;
            RefreshInfo();
        }

        public void SetHoleAxis(Point3d p0, Point3d p)
        {
            if ((p - p0).Length < 1e-6) return;
            HoleAxisDir = (p - p0).GetNormal();
            HasHoleAxis = true;
            RefreshInfo();
        }

        public void SetLockAxis(Point3d p0, Point3d p)
        {
            if ((p - p0).Length < 1e-6) return;
            LockAxisDir = (p - p0).GetNormal();
            HasLockAxis = true;
            RefreshInfo();
        }

        public void SetPickDiag(string text, bool warn) { _diag?.Invoke(text ?? "", warn); }

        public void ShowStatus(string text) { _status?.Invoke(text ?? ""); }

        public void RefreshInfo() { _redraw?.Invoke(); }

        public void RefreshTemplateList(IEnumerable<string> names) { _templates?.Invoke(names); }

        /// <summary>把当前孔位草稿存盘（下次打开面板还原）。</summary>
        public void SaveTimeline()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TimelinePath()));
                File.WriteAllText(TimelinePath(), JsonConvert.SerializeObject(ToTemplate(""), Formatting.Indented));
            }
            catch { }
        }

        internal HoleTemplateData ToTemplate(string name)
        {
            var t = new HoleTemplateData { Name = name ?? "", StartToFirstMm = StartToFirstMm, MidlineLen = MidlineLen };
            foreach (HoleSlot s in Slots)
            {
                var d = new HoleTemplateSlotData { Kind = s.Kind.ToString(), PrecedingGapN = s.PrecedingGapN, GapMmOverride = s.GapMmOverride };
                foreach (var kv in s.Params) if (kv.Value is double v) d.Params[kv.Key] = v;
                t.Slots.Add(d);
            }
            return t;
        }

        internal void LoadTemplate(HoleTemplateData t)
        {
            if (t == null || t.Slots == null || t.Slots.Count == 0) return;
            StartToFirstMm = t.StartToFirstMm;
            Slots = new List<HoleSlot>();
            foreach (HoleTemplateSlotData d in t.Slots)
            {
                Kind k;
                if (!Enum.TryParse(d.Kind, out k)) k = Kind.Through;
                HoleSlot s = NewSlot(k, Math.Max(1, d.PrecedingGapN));
                s.GapMmOverride = d.GapMmOverride;
                if (d.Params != null) foreach (var kv in d.Params) s.Params[kv.Key] = kv.Value;
                Slots.Add(s);
            }
            Changed();
        }

        static HoleSlot NewSlot(Kind k, int gapN)
        {
            var s = new HoleSlot { Kind = k, PrecedingGapN = gapN };
            foreach (var d in HoleLibrary.ParamDefs[k]) s.Params[d.key] = double.Parse(d.my, CultureInfo.InvariantCulture);
            return s;
        }

        void Changed()
        {
            RefreshInfo();
            PreviewInvalidated?.Invoke();
        }

        /// <summary>面板画面：工具条、信息行、起点→第一孔、孔位行（孔型 / 间距 / 参数）、模板、确认 / 取消。</summary>
        sealed class View : UserControl
        {
            readonly HoleTimelineDialog _d;
            readonly TextBlock _info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 2) };
            readonly TextBlock _diag = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
            readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 4, 0, 0) };
            readonly StackPanel _slotRows = new StackPanel();
            readonly ComboBox _tplBox = new ComboBox { Width = 140, IsEditable = true, Margin = new Thickness(0, 0, 6, 0) };
            readonly TextBox _firstBox = new TextBox { Width = 60 };

            public View(HoleTimelineDialog d)
            {
                _d = d;
                Background = new SolidColorBrush(Color.FromRgb(33, 40, 48));
                Foreground = new SolidColorBrush(Color.FromRgb(230, 237, 243));
                var root = new StackPanel { Margin = new Thickness(8) };
                root.Children.Add(Bar(Btn("拾取中线", () => d.PickMidlineRequested), Btn("孔轴朝向", () => d.PickHoleAxisRequested),
                    Btn("锁扣朝向", () => d.PickLockAxisRequested), Btn("重新拾取", () => d.ResetDraftRequested)));
                root.Children.Add(_info);
                root.Children.Add(_diag);
                _firstBox.LostFocus += (s, e) => { if (HoleParamRules.TryParse(_firstBox.Text, out double v)) { d.StartToFirstMm = v; d.Changed(); } };
                root.Children.Add(Bar(new TextBlock { Text = "起点→第一孔 (mm) ", VerticalAlignment = VerticalAlignment.Center }, _firstBox));
                root.Children.Add(new ScrollViewer { Content = _slotRows, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
                root.Children.Add(Bar(Btn("+ 加孔位", () => { d.Slots.Add(NewSlot(d.Slots.Count > 0 ? d.Slots[d.Slots.Count - 1].Kind : Kind.Through, 1)); d.Changed(); return null; }),
                    Btn("− 删末位", () => { if (d.Slots.Count > 1) { d.Slots.RemoveAt(d.Slots.Count - 1); d.Changed(); } return null; })));
                root.Children.Add(Bar(new TextBlock { Text = "模板 ", VerticalAlignment = VerticalAlignment.Center }, _tplBox,
                    Btn("载入", () => { d.QuickLoadTemplate?.Invoke(_tplBox.Text); return null; }),
                    Btn("存为模板", () => { d.QuickSaveTemplate?.Invoke(_tplBox.Text); return null; }),
                    Btn("模板库…", () => d.OpenTemplateLibraryRequested)));
                root.Children.Add(Bar(Btn("确认布置", () => d.ConfirmRequested), Btn("取消", () => d.CancelRequested)));
                root.Children.Add(_status);
                Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                d._redraw = Redraw;
                d._diag = (t, warn) => { _diag.Text = t; _diag.Foreground = new SolidColorBrush(warn ? Color.FromRgb(240, 149, 149) : Color.FromRgb(139, 148, 158)); };
                d._status = t => _status.Text = t;
                d._templates = names =>
                {
                    string cur = _tplBox.Text;
                    _tplBox.Items.Clear();
                    if (names != null) foreach (string n in names) _tplBox.Items.Add(n);
                    _tplBox.Text = cur;
                };
                Redraw();
            }

            void Redraw()
            {
                _firstBox.Text = HoleParamRules.Format(_d.StartToFirstMm);
                double span = _d.StartToFirstMm + SpanOfSlots(_d.Slots);
                _info.Text = (_d.StartPt.HasValue ? string.Format(CultureInfo.InvariantCulture, "中线 {0:0.#} mm", _d.MidlineLen) : "未拾取中线")
                    + string.Format(CultureInfo.InvariantCulture, " · {0} 个孔位 · 起点到末孔 {1:0.#} mm", _d.Slots.Count, span)
                    + (_d.StartPt.HasValue && span > _d.MidlineLen + 1e-6 ? "（超出中线）" : "")
                    + " · 孔轴" + (_d.HasHoleAxis ? "已指定" : "沿中线") + " · 锁扣" + (_d.HasLockAxis ? "已指定" : "沿 +Z");
                // 每个孔位一行：序号、孔型、间距（N 档或 mm）、参数
                _slotRows.Children.Clear();
                for (int i = 0; i < _d.Slots.Count; i++)
                {
                    HoleSlot s = _d.Slots[i];
                    var row = new WrapPanel { Margin = new Thickness(0, 3, 0, 3) };
                    row.Children.Add(new TextBlock { Text = "#" + (i + 1) + " ", Width = 28, VerticalAlignment = VerticalAlignment.Center });
                    var kind = new ComboBox { Width = 90, Margin = new Thickness(0, 0, 6, 0) };
                    foreach (Kind k in HoleLibrary.ParamDefs.Keys) kind.Items.Add(new ComboBoxItem { Content = HoleConflict.HoleKindName(k), Tag = k });
                    foreach (ComboBoxItem it in kind.Items) if ((Kind)it.Tag == s.Kind) kind.SelectedItem = it;
                    kind.SelectionChanged += (o, e) =>
                    {
                        var k = (Kind)((ComboBoxItem)kind.SelectedItem).Tag;
                        if (k == s.Kind) return;
                        s.Kind = k;
                        s.Params = NewSlot(k, s.PrecedingGapN).Params;
                        _d.Changed();
                    };
                    row.Children.Add(kind);
                    if (i > 0)
                    {
                        row.Children.Add(Num("间距 ×32", s.PrecedingGapN, v => { s.PrecedingGapN = Math.Max(1, (int)Math.Round(v)); s.GapMmOverride = -1; }));
                        row.Children.Add(Num("或 mm", GapMmOf(s), v => s.GapMmOverride = v));
                    }
                    foreach (var d in HoleLibrary.ParamDefs[s.Kind])
                    {
                        string key = d.key;
                        double cur = s.Params.TryGetValue(key, out object o) && o is double x ? x : double.Parse(d.my, CultureInfo.InvariantCulture);
                        row.Children.Add(Num(string.Format(d.tag, "").Trim(), cur, v => s.Params[key] = v));
                    }
                    _slotRows.Children.Add(row);
                }
            }

            FrameworkElement Num(string label, double value, Action<double> set)
            {
                var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 0) };
                p.Children.Add(new TextBlock { Text = label + " ", VerticalAlignment = VerticalAlignment.Center, FontSize = 11 });
                var box = new TextBox { Text = HoleParamRules.Format(value), Width = 46 };
                box.LostFocus += (o, e) => { if (HoleParamRules.TryParse(box.Text, out double v) && Math.Abs(v - value) > 1e-9) { set(v); _d.Changed(); } };
                p.Children.Add(box);
                return p;
            }

            static Button Btn(string text, Func<Action> ev)
            {
                var b = new Button { Content = text, Height = 26, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 0, 6, 0) };
                b.Click += (s, e) => { try { ev()?.Invoke(); } catch { } };
                return b;
            }

            static StackPanel Bar(params UIElement[] items)
            {
                var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
                foreach (UIElement e in items) p.Children.Add(e);
                return p;
            }
        }
    }
}
