/*
 * Shows a reference image for each hole kind in a WPF control. When a JSON anchor file with the
 * same name sits beside the PNG, it overlays each parameter's current value at that parameter's
 * anchor point. Refresh stores the kind, values, definitions and label formats, then Render
 * rebuilds the title, image area and bottom row from scratch. That image area shows anchored
 * labels, a plain scaled image, or a missing-file hint. In normal mode, clicking a label opens an
 * inline text box on a separate top layer and reports the new value through OnValueEdited. In
 * admin-only position mode, labels are dragged or wheel-resized, and each change is patched into
 * the JSON text before re-rendering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Peltaren.Services;

namespace Peltaren
{
    /// <summary>
    /// 选孔型时连带下方独立弹出的「参考图」区：用户自行标注（放到 %APPDATA%\Peltaren\HoleViz\）的孔型图。
    /// 同目录同名 .json 锚点（x/y 像素 或 0~1 比例；size/align）→ 把各参数当前值
    /// **用原始 ParamDefs 标签格式**（如 "d={0}mm"）贴到排版位置。
    /// PositionMode=true 时（管理员"调位置"）：标签可拖 + 滚轮调字号 + 自动写回 JSON。
    /// </summary>
    public class HoleVizHost : UserControl
    {
        /// <summary>
        /// Maps hole kinds to image file names. A kind missing from this table falls back to its
        /// enum name plus ".png", both in Render and in AnchorJsonPathOf.
        /// </summary>
        private static readonly Dictionary<HoleLibrary.HoleKind, string> HoleVizFiles =
            new Dictionary<HoleLibrary.HoleKind, string>
            {
                { HoleLibrary.HoleKind.Through,     "Through.png" },
                { HoleLibrary.HoleKind.Counterbore, "Counterbore.png" },
                { HoleLibrary.HoleKind.Minifix,     "Minifix.png" },
                { HoleLibrary.HoleKind.WoodPlug,    "WoodPlug.png" },
            };

        /// <summary>
        /// Subfolder under the application's folder in ApplicationData. The PNG and its anchor JSON
        /// are both looked up there.
        /// </summary>
        public static readonly string HoleVizSubDir = "HoleViz";

        /// <summary>
        /// Holds the three rows (title, image, bottom line) and is cleared and refilled on every
        /// Render.
        /// </summary>
        private Grid _root;
        /// <summary>
        /// Drag state shared by all label handlers. _vizDragKey names the anchor being dragged, so
        /// MouseMove or MouseLeftButtonUp on any other label is ignored.
        /// </summary>
        private bool _vizDragging;
        private string _vizDragKey;
        /// <summary>
        /// Offset from the label's top-left corner to the grab point at press time, so the label
        /// keeps the same spot under the pointer while dragging instead of jumping to its corner.
        /// </summary>
        private double _vizDragOffX;
        private double _vizDragOffY;
        /// <summary>
        /// Closer of the inline editor currently open, or null. A new edit invokes it first, so at
        /// most one text box is shown.
        /// </summary>
        private Action _closeCurrentEdit;
        /// <summary>
        /// Stacks _root and _editLayer in the same cell and clips them. Its PreviewMouseDown is
        /// used to detect presses outside an open editor.
        /// </summary>
        private Grid _outer;
        /// <summary>
        /// Added after _root so it draws on top. Render only clears _root, so an open editor stays
        /// on this layer across a re-render until it is closed.
        /// </summary>
        private Canvas _editLayer;

        /// <summary>
        /// Parameter values keyed by definition key. Each value is converted to an invariant string
        /// and parsed as double when labels are built.
        /// </summary>
        public Dictionary<string, object> Params   { get; private set; }
        /// <summary>
        /// Definitions whose key matches both Params keys and anchor names in the JSON; my is the
        /// text shown when no number can be parsed. Defs and Tags are walked in parallel up to the
        /// shorter length.
        /// </summary>
        public (string key, string tag, string my)[] Defs  { get; private set; }
        public string[] Tags { get; private set; }
        /// <summary>
        /// Invoked by the inline editor with the key and parsed number whenever a non-cancelled
        /// entry parses, even when the number did not change.
        /// </summary>
        public Action<string, double> OnValueEdited { get; private set; }
        public HoleLibrary.HoleKind Kind { get; private set; }
        public string KindName { get; private set; }
        /// <summary>当前 kind 锚点 JSON 的完整路径（与 PNG 同目录同主名）。</summary>
        public string AnchorJsonPath { get; private set; }

        /// <summary>
        /// 调位置模式。仅管理员可置 true（其它用户即使传 true 也按 false 渲染）。
        /// 进入后：①标签可拖；②标签 MouseWheel +1/-1（Shift 跳 5）字号并写回 JSON；
        /// ③MouseLeftUp 时把当前 Canvas.Left/Top 反算回 anchor 的 (x, y) 写回 JSON。
        /// 否则（默认）：单击标签就地改数值。
        /// </summary>
        public bool PositionMode { get; private set; }

        /// <summary>
        /// Decoded images keyed by hole kind, not by path. Filled by LoadBitmap and emptied by
        /// InvalidateBitmapCache or the reload button.
        /// </summary>
        private readonly Dictionary<HoleLibrary.HoleKind, BitmapImage> _bmpCache
            = new Dictionary<HoleLibrary.HoleKind, BitmapImage>();

        /// <summary>
        /// Builds only the fixed layout: background, three-row grid and overlay canvas. Nothing is
        /// shown until Refresh or SetPositionMode calls Render.
        /// </summary>
        public HoleVizHost()
        {
            Background = new SolidColorBrush(Color.FromRgb(33, 40, 48));
            _root = new Grid();
            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // 标题
            _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 图片（可拉伸）
            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // 当前值行
            _outer = new Grid { ClipToBounds = true };
            _outer.Children.Add(_root);

            // 编辑 Canvas 永远在 outer 最上层，用于放就地编辑的文本框。
            _editLayer = new Canvas
            {
                Background = null,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            _outer.Children.Add(_editLayer);
            Content = _outer;
        }

        /// <summary>
        /// Stores every input and redraws at once. Null defs or tags make Render show only the
        /// placeholder text.
        /// </summary>
        public void Refresh(HoleLibrary.HoleKind kind,
                            Dictionary<string, object> p,
                            (string key, string tag, string my)[] defs,
                            string[] tags,
                            Action<string, double> onValueEdited,
                            string kindName = null)
        {
            Kind = kind; Params = p; Defs = defs; Tags = tags;
            OnValueEdited = onValueEdited;
            // The title falls back to the enum name, e.g. HoleKind.Minifix is shown as "Minifix".
            KindName = kindName ?? kind.ToString();
            Render();
        }

        /// <summary>切换"调位置"模式（仅管理员生效；其他用户即使传 true 也按 false 渲染）。</summary>
        public void SetPositionMode(bool on)
        {
            // Position mode turns on only when both the request and LicenseService.CurrentIsAdmin
            // are true. SetPositionMode(true) for a non-admin therefore renders normal
            // click-to-edit labels.
            bool wouldBeAdmin = LicenseService.CurrentIsAdmin;
            PositionMode = on && wouldBeAdmin;
            Render();
        }

        /// <summary>清缓存（删图/覆盖同名图时调，保证取最新）。</summary>
        public void InvalidateBitmapCache() { _bmpCache.Clear(); }

        /// <summary>
        /// Rebuilds the whole view from current state and the files on disk. It runs again after
        /// Refresh, mode changes, drags, size edits and changed values, so labels and their
        /// handlers are recreated each time.
        /// </summary>
        private void Render()
        {
            // 幂等：确保内置示意图已落盘 %APPDATA%\Peltaren\HoleViz。
            HoleVizResources.EnsureSeeded();

            _root.Children.Clear();
            // This early return leaves AnchorJsonPath at its previous value, because it is only
            // assigned further down.
            if (Defs == null || Tags == null)
            {
                _root.Children.Add(new TextBlock
                {
                    Text = "（无示意图：选择孔型后自动加载）",
                    FontSize = 11.5,
                    Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 176)),
                    Margin = new Thickness(14, 14, 8, 0),
                    TextWrapping = TextWrapping.Wrap,
                });
                return;
            }

            // —— 行 0：标题 —— ↻刷新按钮（重读 PNG / JSON，改完图不用重启 CAD）
            var titleBar = new Grid { Margin = new Thickness(12, 10, 12, 4) };
            titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleBar.Children.Add(new TextBlock
            {
                Text = KindName + " — 三视图示意",
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(139, 92, 246)),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var btnReload = new Button
            {
                Content = "↻ 刷新", FontSize = 10.5, Height = 22,
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background    = new SolidColorBrush(Color.FromRgb(44, 54, 66)),
                Foreground    = Brushes.White,
                BorderBrush   = new SolidColorBrush(Color.FromRgb(74, 84, 96)),
                BorderThickness = new Thickness(1),
                ToolTip       = "重读示意图 PNG / 锚点 JSON — 改完图或锚点后点这里即生效，无需重启 CAD",
            };
            // Clearing the cache makes LoadBitmap decode the PNG again. The anchor JSON is reread
            // on every Render anyway.
            btnReload.Click += (s, e) => { _bmpCache.Clear(); Render(); };
            Grid.SetColumn(btnReload, 1);
            titleBar.Children.Add(btnReload);
            Grid.SetRow(titleBar, 0);
            _root.Children.Add(titleBar);

            // ===== 图片层：先解析路径+缓存，决定走锚点贴值(A)还是普通缩放(B) =====
            string jsonDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peltaren", HoleVizSubDir);
            string fileName = HoleVizFiles.TryGetValue(Kind, out var vf) ? vf : (Kind + ".png");
            string fullPath = Path.Combine(jsonDir, fileName);
            // 锚点 JSON 路径 = 与 PNG 同目录同主名 .json。位置模式拖动/滚轮改字号会写回这份文件。
            AnchorJsonPath = Path.ChangeExtension(fullPath, ".json");
            string loadErr;
            // loadErr is null on success or a cache hit. It is "notfound" when the file is absent,
            // or the exception message when decoding throws, and it feeds the hint branch.
            var bmp = LoadBitmap(Kind, fullPath, out loadErr);
            var anchors = LoadAnchors(AnchorJsonPath);

            // LoadAnchors already returns null for an empty anchor map, so useAnchor means the
            // JSON parsed with at least one anchor. It also picks the bottom-row style, even when
            // the image failed to load.
            bool useAnchor = (anchors != null && anchors.Anchors != null && anchors.Anchors.Count > 0);
            if (bmp != null && useAnchor)
            {
                // ===== A：固定舞台（图 + Canvas 同坐标系，按比例 Viewbox 缩放）=====
                double SW = anchors.W > 0 ? anchors.W : (bmp.PixelWidth  > 0 ? bmp.PixelWidth  : 1000);
                double SH = anchors.H > 0 ? anchors.H : (bmp.PixelHeight > 0 ? bmp.PixelHeight : 800);

                // The image is Uniform-stretched inside the stage. When W/H differ in aspect from
                // the PNG, it is centred with empty bands, and anchor coordinates refer to the
                // stage, not the raw image.
                var stage = new Grid { Width = SW, Height = SH };
                stage.Children.Add(new Image
                {
                    Source = bmp, Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center,
                });

                var anchorCanvas = new Canvas
                {
                    Width = SW, Height = SH,
                    Background = Brushes.Transparent,
                };

                // Walks definitions and label formats together, stopping at the shorter array.
                for (int i = 0; i < Defs.Length && i < Tags.Length; i++)
                {
                    VizAnchor a;
                    // A definition with no anchor entry is not drawn on the image.
                    if (!anchors.Anchors.TryGetValue(Defs[i].key, out a)) continue;

                    // Converting to an invariant string first lets boxed ints, doubles and numeric
                    // strings all parse the same way. A missing key or a failed parse leaves drOk
                    // false.
                    double v = 0; bool drOk = (Params != null && Params.TryGetValue(Defs[i].key, out var raw)
                        && double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out v));
                    bool off = drOk && HoleParamRules.IsOff(v);
                    // "0.##" drops trailing zeros and rounds to two places, e.g. 8.0 becomes "8"
                    // and 12.345 becomes "12.35". Tags[i] is a format string whose {0} receives
                    // this text.
                    string poolValue = drOk ? v.ToString("0.##", CultureInfo.InvariantCulture) : Defs[i].my;
                    var tb = new TextBlock
                    {
                        Text = string.Format(Tags[i], poolValue) + (off ? "（不打）" : ""),
                        FontSize = a.Size > 0 ? a.Size : 13,
                        Foreground = new SolidColorBrush(off
                            ? Color.FromRgb(138, 147, 158)
                            : Color.FromRgb(255, 228, 138)),
                        FontWeight = off ? FontWeights.Normal : FontWeights.SemiBold,
                    };
                    // Measuring with unbounded size gives the label's natural width and height
                    // before layout, which the alignment offsets below need.
                    tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    double tw = tb.DesiredSize.Width, th = tb.DesiredSize.Height;

                    // x/y 既可写 0~1 比例（相对舞台），也可写像素（绝对数字）。
                    double px = Math.Abs(a.X) > 1.0 ? a.X : (Math.Max(0, Math.Min(1, a.X)) * SW);
                    double py = Math.Abs(a.Y) > 1.0 ? a.Y : (Math.Max(0, Math.Min(1, a.Y)) * SH);
                    double dx = 0, dy = 0;
                    // Align says which side of the anchor point the label sits on; a missing or
                    // unknown value centres it. For a 40x16 label, "top" gives dx = -20 and dy =
                    // -18, so the label's bottom edge sits 2 px above the point.
                    switch ((a.Align ?? "center").Trim().ToLower())
                    {
                        case "top":    dx = -tw / 2; dy = -th - 2; break;
                        case "right":  dx = -tw - 4; dy = -th / 2; break;
                        case "bottom": dx = -tw / 2; dy = 4;       break;
                        case "left":   dx = 4;      dy = -th / 2;  break;
                        default:       dx = -tw / 2; dy = -th / 2; break;
                    }
                    Canvas.SetLeft(tb, px + dx);
                    Canvas.SetTop(tb,  py + dy);

                    // —— 事件行为按"非位置模式 / 位置模式"分流 ——
                    // 非位置模式（默认）：单击标签就地改数值。
                    // 位置模式（管理员专属）：可拖移 / 滚轮改字号并写回 JSON。
                    bool isAdmin = LicenseService.CurrentIsAdmin;
                    if (PositionMode)
                    {
                        tb.Cursor = Cursors.SizeAll;
                        tb.ToolTip = "拖动调整位置；滚轮调整该标注字号（自动写回 " + Path.GetFileName(AnchorJsonPath) + "）";

                        // 1) 鼠标按下：捕获鼠标 + 记录拖拽偏移 + 切换拖拽状态
                        string capturedKey = Defs[i].key;
                        // Per-iteration copies for the closures. capturedDx/Dy are the alignment
                        // offsets needed to turn a dropped label's corner back into its anchor
                        // point.
                        double capturedDx = dx, capturedDy = dy;
                        tb.MouseLeftButtonDown += (s2, e2) =>
                        {
                            var pos = e2.GetPosition(stage);
                            _vizDragging    = true;
                            _vizDragKey     = capturedKey;
                            // The offset is taken in stage coordinates, the same space as
                            // Canvas.Left/Top, so Viewbox scaling does not distort the drag.
                            // Capturing the mouse keeps move and release events coming to this
                            // label after the pointer leaves it.
                            _vizDragOffX    = pos.X - Canvas.GetLeft(tb);
                            _vizDragOffY    = pos.Y - Canvas.GetTop(tb);
                            tb.CaptureMouse();
                            e2.Handled = true;
                        };

                        // 2) 鼠标移动：拖拽中 → 跟随鼠标移动 (Canvas.SetLeft/SetTop)
                        tb.MouseMove += (s2, e2) =>
                        {
                            // While a drag is active, only the label named by _vizDragKey follows
                            // the pointer.
                            if (!_vizDragging || _vizDragKey != capturedKey) return;
                            var pos = e2.GetPosition(stage);
                            Canvas.SetLeft(tb, pos.X - _vizDragOffX);
                            Canvas.SetTop (tb, pos.Y - _vizDragOffY);
                            e2.Handled = true;
                        };

                        // 3) 鼠标松开：反算 (Canvas.Left, Canvas.Top) → anchor 像素；写回 JSON；重新 Render()
                        tb.MouseLeftButtonUp += (s2, e2) =>
                        {
                            if (!_vizDragging || _vizDragKey != capturedKey) return;
                            tb.ReleaseMouseCapture();
                            _vizDragging = false; _vizDragKey = null;
                            e2.Handled = true;
                            double left = Canvas.GetLeft(tb), top = Canvas.GetTop(tb);
                            // Subtracting the alignment offset stores the anchor point, not the
                            // label corner, as rounded pixels. E.g. a centred 40x16 label dropped
                            // at left 480, top 292 saves x = 500, y = 300. Render then redraws
                            // from the rewritten JSON.
                            SaveAnchorPixel(AnchorJsonPath, capturedKey, Math.Round(left - capturedDx), Math.Round(top - capturedDy));
                            Render(); // 重新布局（锚点就是最新的拖出位置）
                        };

                        // 4) 鼠标滚轮：增减该标注字号，写回该 JSON 的 size 字段
                        tb.MouseWheel += (s2, e2) =>
                        {
                            // Each wheel event changes the size by 1, or by 5 with Shift held,
                            // upward when Delta is positive. AdjustAnchorSize clamps the result
                            // and re-renders.
                            int step = ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) ? 5 : 1;
                            AdjustAnchorSize(AnchorJsonPath, capturedKey, e2.Delta > 0 ? step : -step);
                            e2.Handled = true;
                        };
                    }
                    else
                    {
                        // 普通模式：标签可单击改值；不改 JSON。
                        string editKey = Defs[i].key;
                        tb.Cursor = Cursors.Hand;
                        tb.ToolTip = off
                            ? "这一段填了 0 ⇒ 不打孔。单击这里可以改回别的值"
                            : (isAdmin ? "单击修改数值（拖位置请开调位置）" : "单击修改数值");
                        // The click opens the inline editor prefilled with the shown value. When
                        // the parameter had no parseable number, that is the definition's my text.
                        tb.MouseLeftButtonUp += (s2, e2) => { e2.Handled = true; StartAnchorValueEdit(tb, editKey, poolValue, a.Size > 0 ? a.Size : 13); };
                    }
                    anchorCanvas.Children.Add(tb);
                }
                stage.Children.Add(anchorCanvas);

                // Uniform stretch keeps the stage's aspect ratio, so stage x and y scale by the
                // same factor.
                var viewbox = new Viewbox
                {
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(10, 2, 10, 4),
                    Child = stage,
                };
                Grid.SetRow(viewbox, 1);
                _root.Children.Add(viewbox);
            }
            else if (bmp != null)
            {
                // ===== B：没锚点 → 普通等比缩放（只能看，不绑参数）=====
                var img = new Image
                {
                    Source = bmp, Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 2, 10, 4),
                };
                Grid.SetRow(img, 1);
                _root.Children.Add(img);
            }
            else
            {
                // ===== 没图：提示 =====
                var hint = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Margin = new Thickness(12, 4, 10, 4),
                    Content = new TextBlock
                    {
                        Text = BuildVizHint(fullPath, loadErr),
                        FontSize = 11.5,
                        Foreground = new SolidColorBrush(Color.FromRgb(201, 209, 217)),
                        TextWrapping = TextWrapping.Wrap,
                    }
                };
                Grid.SetRow(hint, 1);
                _root.Children.Add(hint);
            }

            // ===== 底部行：有锚点 = 状态提示（位置模式高亮）；无锚点 = 只读"当前值" =====
            if (useAnchor)
            {
                // Only admins see the hint about position mode. The orange colour is used only
                // while an admin is in position mode; green otherwise.
                var noWayUserHint = LicenseService.CurrentIsAdmin;
                _root.Children.Add(new TextBlock
                {
                    Text = noWayUserHint
                        ? (PositionMode
                            ? "✎ 位置模式：拖动调位置、滚轮调该条字号（自动写回 JSON）"
                            : "✓ 已按锚点贴值。点数字直接改参数；调位置请开「✎ 调位置」")
                        : "✓ 已按锚点贴值。点数字可直接改参数（标注位置已锁定）",
                    FontSize = 10, Foreground = new SolidColorBrush(PositionMode && noWayUserHint
                        ? Color.FromRgb(255, 208, 122)   // 调位置中 = 柔橙提示
                        : Color.FromRgb(124, 214, 138)), // 就绪 = 绿
                    Margin = new Thickness(12, 6, 6, 8),
                });
                // The status TextBlock is the child just added, so its row is set on the last
                // child.
                Grid.SetRow(_root.Children[_root.Children.Count - 1], 2);
            }
            else
            {
                var valLines = new List<string>();
                // Counts values that HoleParamRules.IsOff does not flag. Unparsable values also
                // count as active.
                int effectiveCount = 0;
                for (int i = 0; i < Defs.Length && i < Tags.Length; i++)
                {
                    double v = 0;
                    string def;
                    bool ok = (Params != null && Params.TryGetValue(Defs[i].key, out var raw)
                        && double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out v));
                    bool off = ok && HoleParamRules.IsOff(v);
                    // 0 = "这一段不打"；面板显示「（不打）」替代字面 0
                    if (!off) effectiveCount++;
                    def = ok ? v.ToString("0.##", CultureInfo.InvariantCulture) : Defs[i].my;
                    valLines.Add(string.Format(Tags[i], def) + (off ? "（不打）" : ""));
                }
                // The all-off note is added only when there is at least one line and none counted
                // as active. With no definitions at all, a placeholder replaces the list instead.
                bool allZero = valLines.Count > 0 && effectiveCount == 0;
                if (valLines.Count == 0) valLines.Add("（无参数）");
                var bottom = new StackPanel { Margin = new Thickness(12, 4, 6, 8) };
                bottom.Children.Add(new TextBlock
                {
                    Text = "当前值：" + string.Join("\u3000\u3000", valLines) + (allZero ? "\u3000\u3000（全部填 0：这一槽不打孔）" : ""),
                    FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(230, 230, 230)),
                    TextWrapping = TextWrapping.Wrap,
                });
                bottom.Children.Add(new TextBlock
                {
                    Text = "想贴图内?放同名 " + Path.GetFileName(AnchorJsonPath) + " 写锚点（x/y 可写像素，见标题「↻ 刷新」悬停说明）",
                    FontSize = 9.5, Foreground = new SolidColorBrush(Color.FromRgb(124, 214, 138)),
                    Margin = new Thickness(0, 2, 0, 0),
                });
                Grid.SetRow(bottom, 2);
                _root.Children.Add(bottom);
            }
        }

        private BitmapImage LoadBitmap(HoleLibrary.HoleKind kind, string fullPath, out string error)
        {
            error = null;
            // Existence is checked before the cache, so a deleted PNG reports notfound even if a
            // decoded copy is still cached.
            if (!File.Exists(fullPath)) { error = "notfound"; return null; }
            // Because the cache is keyed by kind, a PNG replaced on disk keeps showing the old
            // image until the cache is cleared.
            if (_bmpCache.TryGetValue(kind, out var c)) return c;   // 删图/覆盖时 InvalidateBitmapCache 清掉，保证取最新
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri(fullPath, UriKind.Absolute);
                // OnLoad decodes the whole file during EndInit and releases it afterwards, so the
                // PNG can be overwritten while shown. Freeze makes the image read-only.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                _bmpCache[kind] = bi;
                return bi;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>同目录同名 .json 锚点文件 → VizAnchorFile。读不到/解析不成功 = null（→ 走普通缩放，不贴参数）。</summary>
        private VizAnchorFile LoadAnchors(string jsonPath)
        {
            VizAnchorFile f = null;
            try
            {
                if (!File.Exists(jsonPath)) return null;
                string txt = File.ReadAllText(jsonPath, Encoding.UTF8);
                // Unknown members and null values are ignored, so extra or empty fields in a
                // hand-edited file do not stop loading. Any exception makes the result null, which
                // sends Render to the plain-image branch.
                f = JsonConvert.DeserializeObject<VizAnchorFile>(txt, new JsonSerializerSettings
                {
                    MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore,
                    NullValueHandling     = Newtonsoft.Json.NullValueHandling.Ignore,
                });
                // A file without anchors is treated the same as no file.
                if (f != null && (f.Anchors == null || f.Anchors.Count == 0)) f = null;
            }
            catch { f = null; }
            return f;
        }

        /// <summary>
        /// Builds hint text naming the expected file and folder. When loadErr is null, the detail
        /// reads as file not found.
        /// </summary>
        private static string BuildVizHint(string fullPath, string loadErr)
        {
            string name = Path.GetFileName(fullPath);
            return "未找到 / 解码失败：" + name + "\n\n"
                + "放法：把画好的三视图 PNG 命名为 " + name + "，放进\n%APPDATA%\\Peltaren\\HoleViz\\\n\n"
                + "想图上可点改值 / 拖动调位置 / 滚轮调字号 —— 同一目录再放同名 .json 写锚点（key 须与代码 ParamDefs 一致）。\n\n"
                + "错误详情：" + (loadErr ?? "文件不存在");
        }

        /// <summary>编辑层里就地弹文本框改该锚点参数值（回车/点外面提交→OnValueEdited→值有变则重绘；Esc 取消）</summary>
        private void StartAnchorValueEdit(TextBlock anchor, string key, string curValue, double fontSize)
        {
            // Every failure inside is swallowed, so a click can fail to open an editor without
            // showing any error.
            try
            {
                // Closing the previous editor first commits its text, if it parses, before the new
                // box opens.
                _closeCurrentEdit?.Invoke(); _closeCurrentEdit = null;
                if (_editLayer == null) return;
                var box = new TextBox {
                    Text = curValue ?? "", Width = 110, Height = 26, FontSize = 13,
                    Padding = new Thickness(4, 0, 4, 0), VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                    Background = new SolidColorBrush(Colors.White), Foreground = new SolidColorBrush(Colors.Black),
                    CaretBrush = new SolidColorBrush(Colors.Black), BorderBrush = new SolidColorBrush(Color.FromRgb(255, 183, 74)),
                    BorderThickness = new Thickness(2),
                };
                // committed makes close run only once, even when Enter, Escape, an outside press
                // and a later edit all reach it. orig is the displayed value, used to skip the
                // redraw when nothing changed.
                bool committed = false; double orig = 0; bool hasOrig = double.TryParse((curValue ?? "").Trim(), out orig);
                Action close = null;
                MouseButtonEventHandler outsideDown = null;
                close = () => {
                    if (committed) return; committed = true;
                    try { _editLayer.Children.Remove(box); } catch { }
                    try { if (_outer != null) _outer.PreviewMouseDown -= outsideDown; } catch { }
                    // Clears the shared slot only if it still points at this editor, leaving a
                    // newer editor's closer alone.
                    if (_closeCurrentEdit == close) _closeCurrentEdit = null;
                    bool changed = false;
                    // Tag is set only by Escape, marking a cancel. A parsed value is reported even
                    // when equal to the original; only the redraw depends on a change, e.g. orig 8
                    // and entry 8 reports the value but does not re-render.
                    if (box.Tag == null && HoleParamRules.TryParse(box.Text, out double nv))
                    {
                        if (!hasOrig || Math.Abs(nv - orig) > 1e-9) changed = true;
                        try { OnValueEdited?.Invoke(key, nv); } catch { }
                    }
                    // Render is queued at Background priority, so it runs after the current key or
                    // mouse event finishes rather than inside it.
                    if (changed) Dispatcher.BeginInvoke(new Action(() => { try { Render(); } catch { } }), System.Windows.Threading.DispatcherPriority.Background);
                };
                // Runs on the tunnelling PreviewMouseDown of _outer, so it sees every press before
                // any label does. Presses on the box or its inner parts keep it open; any other
                // press commits.
                outsideDown = (s2, e2) => {
                    if (!(e2.OriginalSource is DependencyObject dp)) return;
                    if (dp != box && !box.IsAncestorOf(dp)) close();
                };
                box.KeyDown += (s2, e2) => {
                    if (e2.Key == System.Windows.Input.Key.Enter) { close(); e2.Handled = true; }
                    else if (e2.Key == System.Windows.Input.Key.Escape) { box.Tag = "cancel"; close(); e2.Handled = true; }  // Esc = 取消原地编辑，不提交
                };
                // Subscribed here and removed in close, so each editor has one outside-press
                // handler attached only while it is open.
                if (_outer != null) _outer.PreviewMouseDown += outsideDown;
                _closeCurrentEdit = close;
                box.Loaded += (s2, e2) => { try { box.Focus(); box.SelectAll(); } catch { } };
                double ox = 0, oy = 0, lineH = 16;
                try
                {
                    // Before first layout ActualWidth/Height are 0, so 60x16 is used instead. The
                    // label's rectangle is mapped into _editLayer coordinates, which include the
                    // Viewbox scaling.
                    double w = anchor.ActualWidth > 0 ? anchor.ActualWidth : 60, h = anchor.ActualHeight > 0 ? anchor.ActualHeight : 16;
                    var r = anchor.TransformToVisual(_editLayer).TransformBounds(new Rect(0, 0, w, h));
                    ox = r.Left; oy = r.Top; lineH = r.Height > 0 ? r.Height : 16;
                }
                catch { }
                double bw = 110, bh = 26;
                // The box opens 2 px below the label and 8 px left of it, clamped horizontally
                // into the layer; e.g. ox = 300 with layer width 350 gives min(240, 292) = 240. If
                // it would overflow the bottom, it flips to 2 px above the label.
                double placeX = ox - 8, placeY = oy + lineH + 2;
                double clw = _editLayer.ActualWidth, clh = _editLayer.ActualHeight;
                if (clw > 0) placeX = Math.Max(0, Math.Min(clw - bw, placeX)); else placeX = Math.Max(0, placeX);
                if (clh > 0 && placeY + bh > clh) placeY = oy - bh - 2;
                Canvas.SetLeft(box, Math.Max(0, placeX));
                Canvas.SetTop(box, Math.Max(0, placeY));
                _editLayer.Children.Add(box);
                // Focus and selection are also requested through the dispatcher after adding,
                // alongside the Loaded handler, so the text ends up selected once the box is in
                // the visual tree.
                box.Dispatcher.BeginInvoke(new Action(() => { try { box.Focus(); box.SelectAll(); } catch { } }));
            }
            catch { }
        }

        /// <summary>位置模式下：拖一个标签落点后，把 Canvas 像素写回同名 JSON 中该 key 的 x / y。</summary>
        private void SaveAnchorPixel(string jsonPath, string key, double px, double py)
        {
            try
            {
                // Without the file there is nothing to patch, so the dragged position is not kept
                // after the next Render.
                if (!File.Exists(jsonPath)) return;
                string txt = File.ReadAllText(jsonPath, Encoding.UTF8);
                // 简易字符串定位 "key": { ... }，替换里面的 "x" / "y" 字段，保留其他原样。
                Match m = Regex.Match(txt, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\{[^}]*\\}", RegexOptions.Singleline);
                // The pattern finds the quoted key followed by a brace block containing no closing
                // brace, so only flat anchor objects match. With no match, nothing is written.
                if (!m.Success) return;
                string seg = m.Value;
                // Only the x and y numbers inside that block are replaced; other fields and
                // formatting stay as written. A field missing from the block is not added.
                string newSeg = SetNumField(seg, "x", px);
                newSeg = SetNumField(newSeg, "y", py);
                // Unchanged numbers mean no write and no HoleVizCloud notification.
                if (newSeg == seg) return;
                // Replace swaps every identical occurrence of the block text in the file.
                txt = txt.Replace(seg, newSeg);
                WriteJsonAtomic(jsonPath, txt);
                HoleVizCloud.NotifyJsonChanged(jsonPath);
            }
            catch { }
        }

        /// <summary>批量把某孔型 JSON 中全部标签的字号同时加减 delta（写回该 JSON）</summary>
        public void AdjustAllAnchorSizes(HoleLibrary.HoleKind kind, int delta)
        {
            try
            {
                // Uses the static path helper for the given kind, which may differ from the kind
                // on screen. The Render at the end redraws the current kind.
                string p = AnchorJsonPathOf(kind);
                if (!File.Exists(p)) return;
                string txt = File.ReadAllText(p, Encoding.UTF8);
                // Every integer "size" value in the file gets delta added and is clamped to 8..80.
                // E.g. sizes 13 and 78 with delta +5 become 18 and 80.
                string changed = Regex.Replace(txt, "\"size\"\\s*:\\s*(\\d+)", m =>
                {
                    int v = int.Parse(m.Groups[1].Value);
                    return "\"size\": " + ClampSize(v + delta);
                });
                // Unchanged text, e.g. when every size already sits at a clamp limit, means no
                // write and no redraw.
                if (changed == txt) return;
                WriteJsonAtomic(p, changed);
                HoleVizCloud.NotifyJsonChanged(p);
                Render();
            }
            catch { }
        }

        /// <summary>位置模式下：滚轮调**单条**标签的 size 字段（写回同名 JSON）</summary>
        private void AdjustAnchorSize(string jsonPath, string key, int delta)
        {
            try
            {
                if (!File.Exists(jsonPath)) return;
                string txt = File.ReadAllText(jsonPath, Encoding.UTF8);
                // Same flat-block lookup as SaveAnchorPixel; a key without its own block is left
                // alone.
                Match m = Regex.Match(txt, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\{[^}]*\\}", RegexOptions.Singleline);
                if (!m.Success) return;
                string seg = m.Value;
                Match sm = Regex.Match(seg, "\"size\"\\s*:\\s*(\\d+)");
                // A missing size is treated as 13, the same default Render uses for label font
                // size.
                int cur = sm.Success ? int.Parse(sm.Groups[1].Value) : 13;
                int v = ClampSize(cur + delta);
                // At a clamp limit the size does not change and nothing is written, e.g. 80 with
                // +5 stays 80.
                if (v == cur) return;
                // With no size field, the closing brace is trimmed and a size appended. E.g. {"x":
                // 500, "y": 300} with +1 becomes {"x": 500, "y": 300, "size": 14 }.
                string newSeg = sm.Success ? SetNumField(seg, "size", v) : (seg.TrimEnd().TrimEnd('}').TrimEnd() + ", \"size\": " + v + " }");
                if (newSeg == seg) return;
                txt = txt.Replace(seg, newSeg);
                WriteJsonAtomic(jsonPath, txt);
                HoleVizCloud.NotifyJsonChanged(jsonPath);
                Render();
            }
            catch { }
        }

        /// <summary>
        /// Same path rule as Render: the kind's PNG name, or its enum name plus .png, in the viz
        /// folder, with the extension switched to .json. EnsureSeeded runs first, as in Render.
        /// </summary>
        public static string AnchorJsonPathOf(HoleLibrary.HoleKind kind)
        {
            HoleVizResources.EnsureSeeded();
            string json = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peltaren", HoleVizSubDir,
                HoleVizFiles.TryGetValue(kind, out var f) ? f : (kind + ".png"));
            return Path.ChangeExtension(json, ".json");
        }

        /// <summary>
        /// Font size limits for all size edits: below 8 becomes 8, and above 80 becomes 80.
        /// </summary>
        private static int ClampSize(int v) { return Math.Max(8, Math.Min(80, v)); }

        /// <summary>
        /// The text is written to a side .tmp file and then copied over the target, so a write that
        /// throws partway leaves the existing JSON as it was. A .tmp file that cannot be deleted is
        /// ignored.
        /// </summary>
        private static void WriteJsonAtomic(string jsonPath, string txt)
        {
            string tmp = jsonPath + ".tmp";
            File.WriteAllText(tmp, txt, Encoding.UTF8);
            File.Copy(tmp, jsonPath, true);
            try { File.Delete(tmp); } catch { }
        }

        private static string SetNumField(string seg, string field, double val)
        {
            string num = val.ToString("0.##", CultureInfo.InvariantCulture);
            // Matches the field name, optionally in single or double quotes, then a colon and a
            // number. Only the number is replaced, with val formatted as "0.##", e.g. "x": 12.5
            // with 480 becomes "x": 480. Every match in seg is replaced.
            var rg = new Regex("([\"']?" + field + "[\"']?\\s*:\\s*)[-+]?[0-9]*\\.?[0-9]+([eE][-+]?[0-9]+)?");
            return rg.Replace(seg, m => m.Groups[1].Value + num);
        }
    }
}
