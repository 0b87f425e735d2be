/*
 * Builds a WPF panel that lists hole kinds on the left, editable numeric parameters for the
 * selected kind on the right, and a reference drawing below them. Each kind's values are cached in
 * _vals. They are created on first use from defaults overlaid by saved text. Edits from a text box
 * or from the drawing go through Set, which updates the cache and rebuilds both rows and drawing.
 * The place button saves the current kind's values and then raises Confirmed, so the caller can
 * read ExportCurrentParams.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Peltaren.Services;
using Kind = Peltaren.Services.HoleLibrary.HoleKind;

namespace Peltaren
{
    /// <summary>
    /// 单孔选项面板：左列孔型，右列该孔型的参数，下方参考图（HoleVizHost，图上数字可点改）。
    /// 「放  置」= Confirmed（命令侧读 ExportCurrentParams 后进图择点），「关  闭」= Cancelled。
    /// 参数键与 Commands3D.BuildHoleBlock 读的一致；填 0 = 这一段不打。上次的值按孔型存盘。
    /// </summary>
    public class HoleDialogBase : UserControl
    {
        /// <summary>
        /// Raised even when saving throws, because save exceptions are swallowed first.
        /// </summary>
        public event Action Confirmed;
        public event Action Cancelled;

        /// <summary>
        /// Replaced by the first ParamDefs kind once the constructor selects index 0.
        /// </summary>
        Kind _kind = Kind.Through;
        /// <summary>
        /// The cache outlives kind switches, so edits survive switching away and back while this
        /// panel exists.
        /// </summary>
        readonly Dictionary<Kind, Dictionary<string, object>> _vals = new Dictionary<Kind, Dictionary<string, object>>();
        readonly StackPanel _rows = new StackPanel { Margin = new Thickness(8, 4, 8, 4) };
        readonly HoleVizHost _viz = new HoleVizHost { MinHeight = 220 };

        public HoleDialogBase()
        {
            Background = new SolidColorBrush(Color.FromRgb(33, 40, 48));
            Foreground = new SolidColorBrush(Color.FromRgb(230, 237, 243));
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var kinds = new ListBox { Margin = new Thickness(6), Background = Brushes.Transparent, Foreground = Foreground };
            foreach (Kind k in HoleLibrary.ParamDefs.Keys) kinds.Items.Add(new ListBoxItem { Content = HoleConflict.HoleKindName(k), Tag = k });
            // The Tag carries the kind, so selection never depends on display text.
            kinds.SelectionChanged += (s, e) => { if (kinds.SelectedItem is ListBoxItem it) { _kind = (Kind)it.Tag; Rebuild(); } };
            Grid.SetRowSpan(kinds, 2);
            grid.Children.Add(kinds);

            var right = new StackPanel();
            right.Children.Add(_rows);
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 2, 8, 6) };
            var ok = new Button { Content = "放  置", Width = 96, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
            var no = new Button { Content = "关  闭", Width = 80, Height = 28 };
            ok.Click += (s, e) => { try { HoleLibrary.SaveHoleParams(_kind, Vals(_kind)); } catch { } Confirmed?.Invoke(); };
            no.Click += (s, e) => Cancelled?.Invoke();
            bar.Children.Add(ok);
            bar.Children.Add(no);
            right.Children.Add(bar);
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);
            Grid.SetColumn(_viz, 1);
            Grid.SetRow(_viz, 1);
            grid.Children.Add(_viz);
            Content = grid;
            // This is set last, so the SelectionChanged-driven Rebuild runs only after _rows and
            // _viz are in the layout.
            kinds.SelectedIndex = 0;
        }

        /// <summary>当前孔型与参数："Kind" = HoleKind（装箱），其余键 = double。</summary>
        public Dictionary<string, object> ExportCurrentParams()
        {
            // This is a copy, so the added "Kind" entry and any caller changes never reach the
            // cache.
            var d = new Dictionary<string, object>(Vals(_kind));
            d["Kind"] = _kind;
            return d;
        }

        // 该孔型的当前值：先缺省，再盖上次存盘的值
        Dictionary<string, object> Vals(Kind k)
        {
            // Returns the cached dictionary itself, so Set's writes land in the cache.
            if (_vals.TryGetValue(k, out var v)) return v;
            v = new Dictionary<string, object>();
            Dictionary<string, string> saved = HoleLibrary.LoadHoleParams(k);
            foreach (var d in HoleLibrary.ParamDefs[k])
            {
                // Saved text takes precedence over the default d.my when present.
                string txt = saved.TryGetValue(d.key, out var s) ? s : d.my;
                // If the saved text fails invariant-culture parsing or HoleParamRules.Ok, the
                // default is used instead. For example, a saved "abc" gives the parsed d.my.
                v[d.key] = double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) && HoleParamRules.Ok(x)
                    ? x : double.Parse(d.my, CultureInfo.InvariantCulture);
            }
            return _vals[k] = v;
        }

        void Set(string key, double v)
        {
            // A full Rebuild follows, so every box and the drawing show the new value.
            Vals(_kind)[key] = v;
            Rebuild();
        }

        void Rebuild()
        {
            var defs = HoleLibrary.ParamDefs[_kind];
            var vals = Vals(_kind);
            _rows.Children.Clear();
            _rows.Children.Add(new TextBlock { Text = HoleConflict.HoleKindName(_kind) + " · 参数（mm，填 0 = 这一段不打）", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            var wrap = new WrapPanel();
            foreach (var d in defs)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 12, 2) };
                // The tag is a format string; filling its placeholder with "" and trimming gives
                // the label.
                row.Children.Add(new TextBlock { Text = string.Format(d.tag, "").Trim(), Width = 76, VerticalAlignment = VerticalAlignment.Center });
                var box = new TextBox { Text = HoleParamRules.Format((double)vals[d.key]), Width = 60 };
                string key = d.key;
                // Commits only a parseable value differing by more than 1e-9. The comparison reads
                // the cache at event time, not the vals captured at build time.
                box.LostFocus += (s, e) => { if (HoleParamRules.TryParse(box.Text, out double v) && Math.Abs(v - (double)Vals(_kind)[key]) > 1e-9) Set(key, v); };
                row.Children.Add(box);
                wrap.Children.Add(row);
            }
            _rows.Children.Add(wrap);
            var tags = new string[defs.Length];
            for (int i = 0; i < defs.Length; i++) tags[i] = defs[i].tag;
            // Set is passed so clicked drawing numbers follow the same path. Drawing errors are
            // ignored so the rows remain usable.
            try { _viz.Refresh(_kind, vals, defs, tags, Set, HoleConflict.HoleKindName(_kind)); } catch { }
        }
    }
}
