/*
 * A WPF panel that edits how the detail magnification is drawn: an S-curve or straight connecting
 * line, solid or dashed line and frame, and a shared dash-scale multiplier. The constructor builds
 * the whole visual tree in code, then clears _loading and draws the first preview. Every edit
 * writes straight into the settings object passed in and raises Saved, whose handler does the
 * persisting. After that the panel refreshes the status line and rebuilds the preview canvas.
 * Checkbox changes reach OnAnyEdit through routed handlers on the root grid, while dash-scale
 * changes go through ApplyK; the _loading and _saving flags keep both paths from saving during
 * construction or re-entering themselves.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf = System.Windows.Controls;

namespace Peltaren.Palette
{
    /// <summary>
    /// Holds a reference to the caller's settings object rather than its own state, so every change
    /// made here is visible to the code that created the panel as soon as Saved fires.
    /// </summary>
    public class DetailSettingsDialog : UserControl
    {
        /// <summary>
        /// Edited in place by OnAnyEdit and ApplyK; when the constructor receives null, this is a
        /// fresh default instance instead.
        /// </summary>
        private readonly Peltaren.Services.DetailSettings.Settings _s;
        /// <summary>
        /// True while an edit is being applied, so Checked/Unchecked or dash-scale updates raised
        /// from inside a Saved handler return early instead of saving again recursively.
        /// </summary>
        private bool _saving;

        private CheckBox _chkSpline;
        private CheckBox _chkDashed;
        private CheckBox _chkFrame;
        /// <summary>
        /// After each ApplyK this box is rewritten with the clamped value, so it shows the stored
        /// number rather than what was typed.
        /// </summary>
        private TextBox _tbK;
        private TextBlock _tbSaved;

        private TextBlock _tbPreviewLabel;
        private Border _cvHost;
        private Canvas _cv;

        /// <summary>
        /// Preview geometry in canvas pixels: the canvas is 330×78, and both circles are centred on
        /// y = 39 with radii 20 and 34.
        /// </summary>
        private const double PvW = 330.0;
        private const double PvH = 78.0;
        private const double RSmall = 20.0;
        private const double RBig = 34.0;
        private const double PvCy = 39.0;
        /// <summary>
        /// Amount the − and ＋ buttons add to or subtract from the stored dash scale.
        /// </summary>
        private const double DashStep = 0.5;
        /// <summary>
        /// Limits applied only to the preview's dash pattern, so extreme stored scales still draw
        /// visibly; the stored value is not touched.
        /// </summary>
        private const double PvKMin = 0.2;
        private const double PvKMax = 5.0;

        /// <summary>设置有改动时触发 —— 由调用方负责保存。</summary>
        public event Action Saved;

        /// <summary>
        /// Starts true so nothing raised while BuildUi assigns initial checkbox states is treated
        /// as a user edit.
        /// </summary>
        private bool _loading = true;

        public DetailSettingsDialog(Peltaren.Services.DetailSettings.Settings s)
        {
            // Falling back to a default instance lets the rest of the class use _s without null
            // checks.
            _s = s ?? new Peltaren.Services.DetailSettings.Settings();
            BuildUi();
            // _loading is cleared only after the UI exists, and RedrawPreview runs afterwards
            // because it needs _cv and the three checkboxes.
            _loading = false;
            RedrawPreview();
        }

        private void BuildUi()
        {
            Background = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBg);

            var rootGrid = new Grid();
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Row 0 sizes to the controls; the star row below takes the remaining height for the
            // save note.
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // ===== 上区：两个开关 + 线型比例 + 示意图 =====
            var sp = new StackPanel
            {
                Margin = new Thickness(14, 10, 16, 4),
            };
            Grid.SetRow(sp, 0);
            rootGrid.Children.Add(sp);

            sp.Children.Add(LorvitorPaletteKit.SectionHeader(
                "连接线形状",
                "放大图与原来的圆（矩形）之间那根线画成什么样。\n" +
                "· 不勾 = 直线（一直是这个，保持不变）\n" +
                "· 勾上 = S 形样条曲线，先往一侧弯、过中点再往另一侧弯（“两次弯曲”）\n" +
                "两端位置完全一样：都落在各自的边界上，只有中间那段形状变了。", null, 12.5));
            _chkSpline = MakeChk(
                "连接线用 S 形样条曲线（不勾＝直线）",
                _s.SplineLead,
                "勾上：连接线画成 S 形样条（两次弯曲）。\n" +
                "不勾：直线（默认，与以前完全一样）。");
            sp.Children.Add(_chkSpline);

            sp.Children.Add(LorvitorPaletteKit.SectionHeader(
                "线型",
                "连接线、以及放大图的外框（圆或矩形），各自用实线还是虚线。\n" +
                "· 不勾 = 实线（默认，和以前完全一样）\n" +
                "· 勾上 = 虚线（DASHED）\n" +
                "两块虚线用同一个疏密，由下面的「虚线比例」统一决定。\n" +
                "★ 如果这份图纸的线型表里没有 DASHED 且加载失败，会自动退回实线，命令行回执里会写明“实线”，不会让线画不出来。", null, 12.5));
            _chkDashed = MakeChk(
                "连接线用虚线（不勾＝实线）",
                _s.DashedLead,
                "勾上：连接线用 DASHED 虚线。\n不勾：实线（默认）。");
            sp.Children.Add(_chkDashed);
            _chkFrame = MakeChk(
                "放大图边框（圆或矩形）用虚线（不勾＝实线）",
                _s.FrameDashed,
                "勾上：放大图那圈外框（圆或矩形）用 DASHED 虚线。\n不勾：实线（默认）。\n" +
                "★ 框内的图形内容不受影响 —— 它们一律沿用原图的线型。");
            sp.Children.Add(_chkFrame);

            sp.Children.Add(LorvitorPaletteKit.SectionHeader(
                "虚线比例",
                "上面两块虚线（连接线 + 边框）的疏密，用倍数表示。\n" +
                "· 1 = 不放大也不缩小（默认）\n" +
                "· 小于 1 → 划更短、更密；大于 1 → 划更长、更稀\n" +
                "★ 只管区域放大自己画出来的这两处虚线，写的是实体自己的比例；\n" +
                "   不动这份图纸的全局线型比例（LTSCALE），也不动线型表。\n" +
                "★ 已经画好的旧放大图不会被动改动 —— 改了比例请重新做一次。", null, 12.5));
            sp.Children.Add(MakeKRow());
            sp.Children.Add(new TextBlock
            {
                Text = "只作用于区域放大自己画的虚线（连接线 + 边框）；不动图纸的全局线型比例。",
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
                Margin = new Thickness(1, 3, 0, 0),
            });

            sp.Children.Add(LorvitorPaletteKit.SectionHeader(
                "效果示意",
                "左边小圆＝你画的放大区域（原图），右边大圆＝放大图的外框，中间那根就是连接线。\n" +
                "边框圆与连接线的实线/虚线会跟着上面的勾选变；虚线的疏密跟着「虚线比例」变。\n" +
                "本图只示意这三样，不预览整个放大图结果。", null, 12.5));
            _cv = new Canvas { Width = PvW, Height = PvH };
            _cvHost = new Border
            {
                Background = LorvitorPaletteKit.Br("#1E2530"),
                BorderBrush = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(0),
                Child = _cv,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 0),
            };
            sp.Children.Add(_cvHost);
            _tbPreviewLabel = new TextBlock
            {
                FontSize = 11.5,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
                Margin = new Thickness(1, 4, 0, 0),
            };
            sp.Children.Add(_tbPreviewLabel);

            sp.Children.Add(new TextBlock
            {
                Text = "★ 设置只对之后新做的放大图生效（已有的连接线不会被动改动）。",
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
                Margin = new Thickness(0, 8, 0, 0),
            });

            try
            {
                // The handler is attached once on the root grid with handledEventsToo set to true,
                // so Checked/Unchecked events bubbling from all three checkboxes reach OnAnyEdit
                // even if something marked them handled. Any ToggleButton later added to this tree
                // would trigger a save too.
                rootGrid.AddHandler(
                    Wpf.Primitives.ToggleButton.CheckedEvent, new RoutedEventHandler(OnAnyEdit), true);
                rootGrid.AddHandler(
                    Wpf.Primitives.ToggleButton.UncheckedEvent, new RoutedEventHandler(OnAnyEdit), true);
            }
            catch { }

            // ===== 下区：保存提示 =====
            _tbSaved = new TextBlock
            {
                FontSize = 11.5,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
                Margin = new Thickness(14, 2, 16, 10),
                Text = "改动会立刻保存 —— 直接关掉本面板即可",
            };
            var bottom = new StackPanel();
            bottom.Children.Add(_tbSaved);
            Grid.SetRow(bottom, 1);
            rootGrid.Children.Add(bottom);

            Content = rootGrid;
        }

        /// <summary>
        /// Shared factory for the three option checkboxes; the tooltip is skipped when tip is null
        /// or empty.
        /// </summary>
        private static CheckBox MakeChk(string text, bool init, string tip)
        {
            var cb = new CheckBox
            {
                Content = text,
                IsChecked = init,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
                FontSize = 12.0,
                Margin = new Thickness(2, 4, 0, 2),
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            if (!string.IsNullOrEmpty(tip))
            {
                cb.ToolTip = LorvitorPaletteKit.MakeTip(tip);
            }
            return cb;
        }

        /// <summary>
        /// Reads all three checkboxes, not just the sender, so the settings always mirror the full
        /// UI state. The fields are written before Saved fires so the handler persists the new
        /// values. An exception from the handler is swallowed so the status line and preview still
        /// update.
        /// </summary>
        private void OnAnyEdit(object sender, RoutedEventArgs e)
        {
            if (_loading || _saving) { return; }
            _saving = true;
            try
            {
                _s.SplineLead = _chkSpline.IsChecked == true;
                _s.DashedLead = _chkDashed.IsChecked == true;
                _s.FrameDashed = _chkFrame.IsChecked == true;
                var h = Saved;
                if (h != null)
                {
                    try { h(); } catch { }
                }
                TouchSavedLine();
                RedrawPreview();
            }
            catch { }
            finally { _saving = false; }
        }

        /// <summary>
        /// Clamps through DetailSettings.ClampDashScale first, then echoes the result into the text
        /// box. During loading, or while a save is already running, only the value is stored: there
        /// is no Saved event, status update or redraw. Otherwise it follows the same save, status
        /// and preview sequence as OnAnyEdit.
        /// </summary>
        private void ApplyK(double v)
        {
            var clamped = Peltaren.Services.DetailSettings.ClampDashScale(v);
            if (_tbK != null) { _tbK.Text = FmtK(clamped); }
            if (_loading || _saving)
            {
                _s.DashScale = clamped;
                return;
            }
            _saving = true;
            try
            {
                _s.DashScale = clamped;
                var h = Saved;
                if (h != null)
                {
                    try { h(); } catch { }
                }
                TouchSavedLine();
                RedrawPreview();
            }
            catch { }
            finally { _saving = false; }
        }

        /// <summary>
        /// A step that would reach zero or below becomes 0.01 before clamping; for example 0.5 −
        /// 0.5 = 0 becomes 0.01, while 1 + 0.5 gives 1.5.
        /// </summary>
        private void StepK(double delta)
        {
            var v = _s.DashScale + delta;
            if (v <= 0) { v = 0.01; }
            ApplyK(v);
        }

        /// <summary>
        /// Text that does not parse as a double in the current culture falls back to the stored
        /// DashScale, so ApplyK rewrites the box with the old value and the bad input is reverted.
        /// Enter and loss of focus both commit, so the same value can be applied and saved twice.
        /// </summary>
        private void CommitKFromText()
        {
            if (_tbK == null) { return; }
            double v;
            if (!double.TryParse((_tbK.Text ?? "").Trim(), out v)) { v = _s.DashScale; }
            ApplyK(v);
        }

        /// <summary>
        /// Uses the local clock, so the user can see that each edit produced a fresh save.
        /// </summary>
        private void TouchSavedLine()
        {
            if (_tbSaved != null)
            {
                _tbSaved.Text = "✓ 改动已实时保存 " + DateTime.Now.ToString("HH:mm:ss") + " —— 直接关掉本面板即可";
            }
        }

        /// <summary>
        /// Builds the dash-scale row: a − button, the value box, a ＋ button, the unit label and a
        /// reset button. Every path in this row ends in ApplyK.
        /// </summary>
        private StackPanel MakeKRow()
        {
            var row = new StackPanel
            {
                Orientation = Wpf.Orientation.Horizontal,
                Margin = new Thickness(2, 3, 0, 1),
            };

            // FmtK turns the two bounds into "0.01" and "1000" for this tooltip text.
            var tip = "虚线比例（倍数）—— 上面两块虚线（连接线 + 边框）共用这一个数字。\n" +
                "· 1 = 不放大也不缩小（默认）\n" +
                "· 小于 1 → 划更短、更密；大于 1 → 划更长、更稀\n" +
                "· 允许 " + FmtK(0.01) + " ~ " + FmtK(1000.0) + "，超出会夹到这个范围；填 0 或负数会被当成没填，按 1 处理\n" +
                "· 直接敲数字后回车（或点别处）即可生效\n" +
                "★ 只管区域放大自己画的虚线：不动图纸的全局线型比例（LTSCALE），也不动线型表。";

            var btnMinus = MakeKBtn("−", 30, tip);
            btnMinus.Click += (_, __) => StepK(-DashStep);
            row.Children.Add(btnMinus);

            _tbK = new TextBox
            {
                Text = FmtK(_s.DashScale),
                Width = 64,
                Height = 24,
                FontSize = 12,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
                Background = LorvitorPaletteKit.Br("#1E2530"),
                BorderBrush = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBorder),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(5, 0, 5, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                CaretBrush = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
                ToolTip = LorvitorPaletteKit.MakeTip(tip),
            };
            _tbK.LostFocus += (_, __) => CommitKFromText();
            // Enter is marked handled once committed, so the key press goes no further.
            _tbK.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    CommitKFromText();
                    e.Handled = true;
                }
            };
            row.Children.Add(_tbK);

            var btnPlus = MakeKBtn("＋", 30, tip);
            btnPlus.Click += (_, __) => StepK(DashStep);
            row.Children.Add(btnPlus);

            row.Children.Add(new TextBlock
            {
                Text = "倍",
                FontSize = 12,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
                Margin = new Thickness(7, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });

            var btnReset = MakeKBtn("复位 1×", 64, "把虚线比例改回 1（不放大也不缩小）。");
            btnReset.Margin = new Thickness(14, 0, 0, 0);
            // Reset goes through ApplyK, so it is clamped, saved and previewed like any other
            // edit.
            btnReset.Click += (_, __) => ApplyK(1.0);
            row.Children.Add(btnReset);

            return row;
        }

        /// <summary>
        /// Shared button factory; the border switches to the accent colour on hover and back on
        /// leave, with brush errors ignored.
        /// </summary>
        private static Button MakeKBtn(string text, double w, string tip)
        {
            var b = new Button
            {
                Content = text,
                Width = w,
                Height = 24,
                FontSize = 12,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
                Background = LorvitorPaletteKit.Br("#1E2530"),
                BorderBrush = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBorder),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            if (!string.IsNullOrEmpty(tip))
            {
                b.ToolTip = LorvitorPaletteKit.MakeTip(tip);
            }
            b.MouseEnter += (_, __) =>
            {
                try { b.BorderBrush = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexAccent); } catch { }
            };
            b.MouseLeave += (_, __) =>
            {
                try { b.BorderBrush = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBorder); } catch { }
            };
            return b;
        }

        /// <summary>
        /// Values within 1e-9 of a whole number print with no decimals, so 2.0000000001 gives "2".
        /// Other values keep up to three decimals, so 1.23456 gives "1.235". Both forms use the
        /// current culture.
        /// </summary>
        private static string FmtK(double v)
        {
            if (Math.Abs(v - Math.Round(v)) < 1e-9)
            {
                return ((long)Math.Round(v)).ToString();
            }
            return v.ToString("0.###");
        }

        /// <summary>
        /// Rebuilds the canvas from scratch on every call. The three on/off states are read from
        /// the checkboxes, but the dash scale is read from _s.
        /// </summary>
        private void RedrawPreview()
        {
            if (_cv == null) { return; }
            try
            {
                _cv.Children.Clear();
                var spline = _chkSpline != null && _chkSpline.IsChecked == true;
                var dashed = _chkDashed != null && _chkDashed.IsChecked == true;
                var frameDashed = _chkFrame != null && _chkFrame.IsChecked == true;
                var rawK = _s.DashScale;
                // Preview-only clamp: a stored 10 draws as 5 and a stored 0.1 draws as 0.2, and
                // the label below then reports the displayed value.
                var visK = Math.Min(Math.Max(rawK, PvKMin), PvKMax);

                var fg = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText);
                var thin = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim);

                // 两个圆（原圆小，放大框大），让两块虚线（连接线 + 边框）都看得出来
                const double cyCircle = PvCy;
                const double xSmall = 32.0;
                const double xBig = 284.0;
                const double rSmall = RSmall;
                const double rBig = RBig;

                // The small "original" circle is always drawn dotted with a 2,2 pattern, whatever
                // the settings.
                var circS = new System.Windows.Shapes.Ellipse
                {
                    Width = rSmall * 2, Height = rSmall * 2,
                    Stroke = thin, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 2, 2 },
                };
                Canvas.SetLeft(circS, xSmall - rSmall); Canvas.SetTop(circS, cyCircle - rSmall);
                _cv.Children.Add(circS);

                var circB = new System.Windows.Shapes.Ellipse
                {
                    Width = rBig * 2, Height = rBig * 2,
                    Stroke = thin, StrokeThickness = 1.4,
                };
                if (frameDashed)
                {
                    // A 4:3 dash pattern scaled by visK, so visK = 2 gives 8,6. WPF measures these
                    // in multiples of the stroke thickness.
                    circB.StrokeDashArray = new DoubleCollection { 4.0 * visK, 3.0 * visK };
                }
                Canvas.SetLeft(circB, xBig - rBig); Canvas.SetTop(circB, cyCircle - rBig);
                _cv.Children.Add(circB);

                _cv.Children.Add(MkText("原", xSmall, cyCircle, thin));
                _cv.Children.Add(MkText("放大", xBig, cyCircle, thin));

                // 连接线（两个圆环边界之间那一段）
                double p0x = xSmall + rSmall, p1x = xBig - rBig;
                double span = p1x - p0x;
                // Returning here skips both the connecting line and the label update; with the
                // current constants the span is 198, so this branch is not taken.
                if (span < 4) { return; }

                var fig = new System.Windows.Media.PathFigure { StartPoint = new System.Windows.Point(p0x, cyCircle), IsClosed = false, IsFilled = false };
                if (spline)
                {
                    // amp = 198 × 0.18 ≈ 35.6. With control points at the thirds (x = 118 and
                    // 184), one point is pushed below the centre line and the other above it,
                    // because y grows downward in WPF. This produces the two-bend S shape.
                    var amp = span * 0.12 * 1.5;
                    fig.Segments.Add(new System.Windows.Media.BezierSegment(
                        new System.Windows.Point(p0x + span / 3.0, cyCircle + amp),
                        new System.Windows.Point(p1x - span / 3.0, cyCircle - amp),
                        new System.Windows.Point(p1x, cyCircle), true));
                }
                else
                {
                    fig.Segments.Add(new System.Windows.Media.LineSegment(new System.Windows.Point(p1x, cyCircle), true));
                }
                var geo = new System.Windows.Media.PathGeometry();
                geo.Figures.Add(fig);

                var path = new System.Windows.Shapes.Path
                {
                    Data = geo,
                    Stroke = fg,
                    StrokeThickness = 1.6,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                };
                if (dashed)
                {
                    // Uses the same 4:3 pattern as the frame, so both dashed parts share one
                    // scale, as the settings do.
                    path.StrokeDashArray = new DoubleCollection { 4.0 * visK, 3.0 * visK };
                }
                _cv.Children.Add(path);

                if (_tbPreviewLabel != null)
                {
                    // The note appears only when the preview clamp changed the scale, so the label
                    // never hides the real stored value.
                    var kHint = Math.Abs(visK - rawK) > 1e-9
                        ? "（示意图按 " + FmtK(visK) + "× 显示）"
                        : "";
                    _tbPreviewLabel.Text =
                        "当前：连接线 " + (spline ? "S 形样条" : "直线") +
                        " ＋ " + (dashed ? "虚线" : "实线") +
                        "；边框 " + (frameDashed ? "虚线" : "实线") +
                        "；虚线比例 " + FmtK(rawK) + "×" + kHint;
                }
            }
            catch { }
        }

        /// <summary>
        /// Roughly centres a short label on (cx, cy) with fixed offsets instead of measuring: 11 px
        /// left for multi-character text, 5.5 px for a single character, and 8 px up.
        /// </summary>
        private static TextBlock MkText(string s, double cx, double cy, Brush fg)
        {
            var tb = new TextBlock { Text = s, FontSize = 10.5, Foreground = fg };
            Canvas.SetLeft(tb, cx - (s.Length > 1 ? 11 : 5.5));
            Canvas.SetTop(tb, cy - 8);
            return tb;
        }
    }
}
