/*
 * Reorders the step list by drag and drop, and provides two modal dialogs: one picks which
 * same-key pieces a step installs, the other sets per-step parameters. During a drag, DragOver
 * feeds each pointer position to UpdateDragVisuals. It moves the ghost (a frozen bitmap of the
 * pressed row) and, only when GapIndexAt reports a new gap, calls ApplyDragGap, which rewrites row
 * margins from the cached absolute values and calls PlaceDragSlot. The drag shares state across
 * these methods: the row midlines in _dragMidY, the cached margins in _dragMargin, the current gap
 * in _spDragGap, and the _dragVisualsOk flag. On drop, the gap under the pointer becomes a target
 * position through GapToPos and is handed to DoMoveStep. Both dialogs run through AutoCAD's
 * ShowModalWindow and give back a result only when their window closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.XPath;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Microsoft.Win32;
using Newtonsoft.Json;
using Peltaren.Services;

namespace Peltaren.Palette
{
    public partial class StepPanel
    {
        // ================================================================
        //  拖拽改步序
        //  幽灵跟着指针走（Canvas.SetLeft/Top —— 不走布局）；只有落点变了，
        //  才从记下的绝对 Margin 重写每行（不 +=，怎么拖都不累积），再给落点让出一道缝。
        // ================================================================
        private FrameworkElement MakeDragGhost(System.Windows.Controls.Border rowBorder)
        {
            // An unmeasured row (width or height at most 1 DIP) yields no ghost; UpdateDragVisuals
            // then simply skips moving it.
            if (_dragRowW <= 1 || _dragRowH <= 1) return null;
            var dpi = VisualTreeHelper.GetDpi(rowBorder);
            // A DPI scale of zero or less falls back to 1 so the bitmap size below never
            // collapses.
            double sx = dpi.DpiScaleX <= 0 ? 1 : dpi.DpiScaleX;
            double sy = dpi.DpiScaleY <= 0 ? 1 : dpi.DpiScaleY;
            // Pixel size is the DIP size times the DPI scale, rounded up. For example, a 300×24
            // DIP row at scale 1.5 gives 450×36 pixels, and 96×1.5 = 144 DPI maps that back to
            // 300×24 DIP, so the snapshot is neither blurred nor resized.
            int pw = Math.Max(1, (int)Math.Ceiling(_dragRowW * sx));
            int ph = Math.Max(1, (int)Math.Ceiling(_dragRowH * sy));
            var rtb = new RenderTargetBitmap(pw, ph, 96.0 * sx, 96.0 * sy, PixelFormats.Pbgra32);
            rtb.Render(rowBorder);
            // Frozen, the bitmap is read-only from here on and is drawn as one fixed snapshot of
            // the row as it looked when the drag began.
            rtb.Freeze();

            // The ghost is not hit-testable, so hit tests pass through it to the list below
            // instead of landing on the ghost under the pointer.
            var ghost = new Grid
            {
                Width = _dragRowW, Height = _dragRowH, Opacity = DragGhostOpacity, IsHitTestVisible = false,
            };
            ghost.Children.Add(new System.Windows.Controls.Image
            {
                Source = rtb, Width = _dragRowW, Height = _dragRowH, Stretch = Stretch.Fill,
            });
            // 一圈细边：这一行「浮起来了」
            ghost.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Width = Math.Max(0, _dragRowW - 1), Height = Math.Max(0, _dragRowH - 1),
                Stroke = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexAccent), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 2 },
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
            });
            // A soft black shadow under the snapshot, together with the dashed accent outline,
            // marks the ghost as lifted above the list.
            ghost.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black, BlurRadius = 8, ShadowDepth = 3, Opacity = 0.55,
            };
            return ghost;
        }

        /// <summary>每次指针移动：① 幽灵跟着走；② 落点变了才挪一次缝隙。</summary>
        private void UpdateDragVisuals(Point p)
        {
            // Without the drag layer there is no coordinate space to place either the ghost or the
            // slot in.
            if (_dragLayer == null) return;
            if (_dragGhost != null)
            {
                try
                {
                    // Subtracting the grab offset keeps the pressed point of the row under the
                    // pointer. Grabbed 40 right of the row's left edge with the pointer at x 200,
                    // the ghost's left edge sits at 160.
                    Canvas.SetLeft(_dragGhost, p.X - _dragGrabX);
                    Canvas.SetTop(_dragGhost, p.Y - _dragGrabY);
                }
                catch { }
            }
            // The gap is recomputed on every move, but margins are rewritten only when it differs
            // from _spDragGap, so small moves inside one gap cause no relayout.
            int gap = GapIndexAt(p.Y);
            if (gap != _spDragGap) ApplyDragGap(gap);
        }

        /// <summary>y 越过了几条中心线，就落在「那条缝隙」上（0 = 首行之前）。</summary>
        private int GapIndexAt(double y)
        {
            // The scan assumes _dragMidY holds row midlines in drag-layer coordinates in ascending
            // order. With midlines 10, 30 and 50, y = 35 passes 10 and 30 and stops at 50, giving
            // gap 2. y = 5 gives 0, and an empty list always gives 0.
            int gap = 0;
            for (int i = 0; i < _dragMidY.Count; i++)
            {
                if (_dragMidY[i] < 0) continue;      // 没量到的行跳过
                if (y >= _dragMidY[i]) gap = i + 1; else break;
            }
            return gap;
        }

        /// <summary>把插入缝隙移到新位置：① 写 Margin ② 摆落点标记。gap = -1 → 收起。</summary>
        private void ApplyDragGap(int gapIdx)
        {
            // Every row first gets its cached absolute margin back, so moving the gap many times
            // never stacks extra space. The loop stops at the shorter of the two lists.
            for (int i = 0; i < _spRowBg.Count && i < _dragMargin.Count; i++)
            {
                try { _spRowBg[i].Margin = _dragMargin[i]; } catch { }
            }
            if (gapIdx >= 0 && _spRowBg.Count > 0)
            {
                try
                {
                    // Gap 0 opens space above the first row as extra top margin. Gap k opens it
                    // below row k-1 as extra bottom margin; gap 3 adds DragGapPx under the row at
                    // index 2. An index past the end throws and is swallowed, leaving all rows
                    // restored with no gap.
                    bool first = gapIdx <= 0;
                    var host = first ? _spRowBg[0] : _spRowBg[gapIdx - 1];
                    var m = host.Margin;
                    host.Margin = first
                        ? new Thickness(m.Left, m.Top + DragGapPx, m.Right, m.Bottom)
                        : new Thickness(m.Left, m.Top, m.Right, m.Bottom + DragGapPx);
                }
                catch { }
            }
            // The gap is recorded even when it is -1, so the next DragOver with any real gap
            // differs from it and opens the space again.
            _spDragGap = gapIdx;
            PlaceDragSlot(gapIdx);
        }

        private void PlaceDragSlot(int gapIdx)
        {
            if (_dragSlot == null) return;
            // Gap -1, an empty list, or a gap past the last row hides the slot instead of placing
            // it.
            if (gapIdx < 0 || _spRowBg.Count == 0 || gapIdx > _spRowBg.Count)
            {
                try { _dragSlot.Visibility = Visibility.Collapsed; } catch { }
                return;
            }
            double left = 0, top = 0, w = _dragRowW;
            try
            {
                bool first = gapIdx <= 0;
                var host = first ? _spRowBg[0] : _spRowBg[gapIdx - 1];
                // The slot's anchor is the host row's top-left (first gap) or bottom-left (any
                // other gap), mapped into the drag layer so Canvas coordinates match the ghost's.
                System.Windows.Point p0 = first
                    ? host.TranslatePoint(new System.Windows.Point(0, 0), _dragLayer)
                    : host.TranslatePoint(new System.Windows.Point(0, host.ActualHeight), _dragLayer);
                left = p0.X;
                w = host.ActualWidth;
                // 首行之前的缝隙要往上顶 DragGapPx（那一段是 host 上面的 Margin）
                top = first ? p0.Y - DragGapPx : p0.Y;
            }
            catch
            {
                try { _dragSlot.Visibility = Visibility.Collapsed; } catch { }
                return;
            }
            // Width falls back to the dragged row's width. If that is also unusable, the method
            // returns and leaves the slot's visibility as it was.
            if (w <= 1) w = _dragRowW;
            if (w <= 1) return;
            try
            {
                // The slot is exactly DragGapPx tall, the same height as the margin ApplyDragGap
                // opened, so it fills that space.
                _dragSlot.Width = w;
                _dragSlot.Height = DragGapPx;
                Canvas.SetLeft(_dragSlot, left);
                Canvas.SetTop(_dragSlot, top);
                _dragSlot.Visibility = Visibility.Visible;
            }
            catch { }
        }

        /// <summary>不管怎么收场（松手 / 拖出窗外）都要复原：从按下那一刻缓存的绝对 Margin
        ///  整份写回去（不是 -=）；拖着的那一行复原不透明度，卸下幽灵和落点标记。</summary>
        private void EndDragVisuals()
        {
            // The restore writes the absolute cached margins, the same way ApplyDragGap resets
            // rows, rather than subtracting the gap.
            for (int i = 0; i < _spRowBg.Count && i < _dragMargin.Count; i++)
            {
                try { _spRowBg[i].Margin = _dragMargin[i]; } catch { }
            }
            if (_dragSrcRow != null)
            {
                try { _dragSrcRow.Opacity = 1.0; } catch { }
            }
            try { if (_dragGhost != null && _dragLayer != null) _dragLayer.Children.Remove(_dragGhost); } catch { }
            try { if (_dragSlot != null && _dragLayer != null) _dragLayer.Children.Remove(_dragSlot); } catch { }
            // Clearing the midlines and cached margins, setting _spDragGap to -1 and dropping
            // _dragVisualsOk means a later drop is refused until the visuals are set up again.
            _dragGhost = null;
            _dragSlot = null;
            _dragSrcRow = null;
            _dragMidY.Clear();
            _dragMargin.Clear();
            _spDragGap = -1;
            _dragVisualsOk = false;
        }

        /// <summary>
        /// A negative gap counts as 0. Traced: gap 2 with fromPos 5 gives 3, gap 2 with fromPos 1
        /// gives 2, and gap -1 with fromPos 3 gives 1.
        /// </summary>
        static int GapToPos(int gapIdx, int fromPos)
        {
            if (gapIdx < 0) gapIdx = 0;
            return gapIdx + (fromPos > gapIdx ? 1 : 0);
        }

        /// <summary>
        /// Only data carrying RowNoFormat is accepted as a Move; anything else, or an error while
        /// reading the data, shows None. The event is marked handled either way.
        /// </summary>
        private void OnStepListDragOver(object s, System.Windows.DragEventArgs e)
        {
            bool ok = false;
            try { ok = e.Data.GetDataPresent(RowNoFormat); } catch { }
            e.Effects = ok ? System.Windows.DragDropEffects.Move : System.Windows.DragDropEffects.None;
            e.Handled = true;
            if (!ok) return;
            try
            {
                UpdateDragVisuals(e.GetPosition(_dragLayer));
            }
            catch { }
        }
        private void OnStepListDragLeave(object s, System.Windows.DragEventArgs e)
        {
            try
            {
                // Leaving closes the gap and hides the slot but keeps the ghost, the caches and
                // _dragVisualsOk, so dragging back in resumes from the same state.
                ApplyDragGap(-1);
            }
            catch { }
        }
        private void OnStepListDrop(object s, System.Windows.DragEventArgs e)
        {
            e.Handled = true;
            // A row number that is missing, unreadable or not above zero ends the drop with
            // nothing moved.
            int no = 0;
            try { if (e.Data.GetDataPresent(RowNoFormat)) no = (int)e.Data.GetData(RowNoFormat); } catch { }
            if (no <= 0) { return; }
            // If no row positions were recorded when the drag started, the user gets a receipt
            // explaining this, and the step is not moved.
            if (!_dragVisualsOk)
            {
                ShowReceipt("换序", "拖拽落点没记下来 —— 这一步没有挪。\n"
                    + "  证据：起手那一刻没能读到行的位置（面板刚重建过？）。\n"
                    + "  你要做的：先按一次「刷 新」，再拖一次。");
                return;
            }
            // The gap is measured again at the release point, and the last gap seen during
            // DragOver is kept only if reading the position throws.
            int gap = _spDragGap;                       // 松手前最后一个落点
            try { gap = GapIndexAt(e.GetPosition(_dragLayer).Y); } catch { }
            int from = PosOfNo(no);
            int to = GapToPos(gap, from);               // 序位移动
            // Any failure while moving is swallowed, leaving the step order as DoMoveStep left it.
            try { DoMoveStep(from, to); } catch { }
        }

        private static readonly Guid PanelGuid = new Guid("{F6A7B8C9-0D1E-2345-FABC-456789012346}");
        private static readonly string[] TabNames = { "参  数", "分  步", "板  件", "诊  断" };
        /// <summary>
        /// One board row: the strings default to empty rather than null, and Ids is a fixed list
        /// that is filled in place.
        /// </summary>
        private sealed class BoardRowVm
        {
            public string Seq = "";          // 序号（1,2,3…）
            public string Key = "";          // 编号
            public string Name = "";         // 名称
            public string Material = "";     // 材质
            public string Spec = "";         // 规格
            public readonly List<ObjectId> Ids = new List<ObjectId>();
            public string Steps = "";
        }
        /// <summary>
        /// A step as shown in the list: its number, position, state flags, key text and note.
        /// </summary>
        private sealed class StepView { public int No; public bool Done, Plan, Blank; public int Pos; public string Keys = "", Note = ""; }

        /// <summary>
        /// A modal checklist of pieces grouped by key, in which the user ticks the pieces a step
        /// installs.
        /// </summary>
        private sealed class StepPiecesDialog
        {
            public sealed class Piece
            {
                public int Index, Count;
                public double Cx, Cy;     // 件的中心
                public bool Checked;      // 改动只落在这里；确定时才写进来
                public string Key = "";
                public string Handle = ""; // 件的句柄
            }
            private readonly System.Windows.Window _w;
            private List<Piece> _result;
            private System.Windows.Controls.TextBlock _state;
            /// <summary>
            /// Returns the pieces only after OK. Cancel, closing the window, or an exception from
            /// ShowModalWindow all return null. On OK the Checked flags are written into the same
            /// Piece objects the caller passed in.
            /// </summary>
            public static List<Piece> Ask(int no, List<Piece> pieces, int multiKeys)
            {
                var dlg = new StepPiecesDialog(no, pieces, multiKeys);
                bool? ret = null;
                try { ret = Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg._w); } catch { }
                return ret == true ? dlg._result : null;
            }
            private StepPiecesDialog(int no, List<Piece> pieces, int multiKeys)
            {
                _w = new System.Windows.Window
                {
                    Title = "第 " + no + " 步 · 选件（同号板装哪一件）",
                    Width = 496, SizeToContent = SizeToContent.Height, MaxHeight = 620,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ShowInTaskbar = false,
                    Background = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBg),
                    FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Segoe UI, Arial"),
                };
                var root = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
                root.Children.Add(new TextBlock
                {
                    Text = "第 " + no + " 步 · 装哪几件",
                    FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
                });
                // The extra phrase about picking only one of several same-key boards appears only
                // when multiKeys is positive.
                root.Children.Add(new TextBlock
                {
                    Text = "勾上的才装。一件都不勾 = 这个编号交给系统按编号挑一块"
                         + (multiKeys > 0 ? "（同号多块时只挑一块）" : "")
                         + "。\n勾选只写进步骤表（跟着 dwg 走），图上不加标记、不显示。",
                    FontSize = 11, Margin = new Thickness(0, 4, 0, 8),
                    Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim), TextWrapping = System.Windows.TextWrapping.Wrap,
                });
                var box = new StackPanel();
                // Groups pieces by key while keeping the order in which keys first appear; the
                // order list, not dictionary enumeration, drives the display. Keys A, B, A show
                // group A (2 pieces) and then B (1 piece).
                var order = new List<string>();
                var byKey = new Dictionary<string, List<Piece>>();
                foreach (var p in pieces)
                {
                    List<Piece> grp;
                    if (!byKey.TryGetValue(p.Key, out grp) || grp == null) { grp = new List<Piece>(); byKey[p.Key] = grp; order.Add(p.Key); }
                    grp.Add(p);
                }
                var boxes = new List<System.Windows.Controls.CheckBox>();
                foreach (var k in order)
                {
                    var grp = byKey[k];
                    box.Children.Add(new TextBlock
                    {
                        Text = "「" + k + "」图上 " + grp.Count + " 块" + (grp.Count > 1 ? " —— 勾要装的那几件：" : "（只有一块）"),
                        FontSize = 11.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 3),
                        Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
                    });
                    foreach (var p in grp)
                    {
                        // Each box shows the piece's index and count, its handle (or a placeholder
                        // when the handle is empty) and its centre. Tag holds the Piece so OK can
                        // write back to it.
                        var cb = new System.Windows.Controls.CheckBox
                        {
                            Content = "件 " + p.Index + "/" + p.Count + "　句柄 " + (p.Handle.Length > 0 ? p.Handle : "(读不到)") + "　中心 X=" + StepPanel.Num(p.Cx) + " Y=" + StepPanel.Num(p.Cy),
                            IsChecked = p.Checked, FontSize = 11.5, Margin = new Thickness(10, 2, 0, 2),
                            Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText), Tag = p,
                        };
                        boxes.Add(cb);
                        box.Children.Add(cb);
                    }
                }
                // The list scrolls past 400, which keeps the window within its 620 height cap.
                root.Children.Add(new ScrollViewer { MaxHeight = 400, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = box });
                _state = new TextBlock
                {
                    Text = "改完按「确 定」。", FontSize = 11, Margin = new Thickness(0, 8, 0, 6),
                    TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
                };
                root.Children.Add(_state);
                var opt = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                };
                // Cancel closes with false, so Ask returns null and no Checked flag changes.
                opt.Children.Add(StepPanel.MakeBtn("取 消", 62, () => { try { _w.DialogResult = false; } catch { } }));
                opt.Children.Add(StepPanel.MakeBtn("确 定", 62, () =>
                {
                    // Every tagged piece is returned, ticked or not, each with its new Checked
                    // flag. With nothing ticked, all flags are false, which per the hint text
                    // leaves the key to the system's own pick.
                    var r = new List<Piece>();
                    foreach (var cb in boxes)
                    {
                        var p = cb.Tag as Piece;
                        if (p == null) continue;
                        p.Checked = cb.IsChecked == true;
                        r.Add(p);
                    }
                    _result = r;
                    try { _w.DialogResult = true; } catch { }
                }));
                root.Children.Add(opt);
                _w.Content = root;
            }
        }

        /// <summary>
        /// 这一步单独改参数（存进图 · LORVITOR_STEPPLAN）。
        /// 空框 = 跟全局走；填值才单独一份。存进图纸，换电脑跟着 dwg 走。
        /// </summary>
        private sealed class StepParamsDialog
        {
            /// <summary>
            /// Per-step parameter editor. The labels, lower bounds and upper bounds are parallel
            /// ten-entry arrays, and index i means the same parameter in every array, including
            /// _box, _hint and _glob.
            /// </summary>
            private readonly System.Windows.Window _w;
            /// <summary>一槽一个输入框。空框 = 跟全局走。</summary>
            private readonly System.Windows.Controls.TextBox[] _box = new System.Windows.Controls.TextBox[10];
            /// <summary>
            /// One hint per slot, kept so ClearAll can rewrite it.
            /// </summary>
            private readonly System.Windows.Controls.TextBlock[] _hint = new System.Windows.Controls.TextBlock[10];
            /// <summary>
            /// Global values are read once when the dialog opens and are indexed like PNames.
            /// </summary>
            private readonly double[] _glob;
            private readonly System.Windows.Controls.TextBlock _state;
            /// <summary>点了「这一步显示哪几样五金…」：不是改参数，关掉本窗交给调用方。</summary>
            private bool _openHw;
            private RowParams _result;
            private static readonly string[] PNames = {
                "分离距离", "线稿行距", "线稿留白", "步骤标记间距", "虚线周期", "步骤间距",
                "五金拉出距离", "大面外移距离", "前置步杆未到位",
                "第一步与模型间距",
            };
            private static readonly double[] PLo = {
                0.1, 1, 1,
                1, 0.1, 1,
                0.1, 0.1, 0.1, 1,
            };
            private static readonly double[] PHi = {
                100000, 5000, 100000,
                5000, 500, 100000,
                5000, 5000, 5000, 100000,
            };
            public sealed class RowParams { public double[] Vals; }

            /// <summary>
            /// openHw is reported even when the result is null. The hardware button closes with
            /// false, so the caller sees a null result with openHw set.
            /// </summary>
            public static RowParams Ask(int no, Peltaren.Services.StepRow row, bool done, out bool openHw)
            {
                openHw = false;
                var dlg = new StepParamsDialog(no, row, done);
                bool? r = null;
                try { r = Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg._w); } catch { }
                openHw = dlg._openHw;
                return r == true ? dlg._result : null;
            }
            private StepParamsDialog(int no, Peltaren.Services.StepRow row, bool done)
            {
                // _glob must be filled before the rows are built, because OneRow reads _glob[i]
                // for its hint.
                _glob = StepPanel.GlobalNow();
                _w = new System.Windows.Window
                {
                    Title = "第 " + no + " 步 · 板 距 / 参数",
                    Width = 476, SizeToContent = SizeToContent.Height,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ShowInTaskbar = false,
                    Background = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBg),
                    FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Segoe UI, Arial"),
                };
                var root = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
                root.Children.Add(new TextBlock
                {
                    Text = "给第 " + no + " 步单独设参数 —— 框里留空 = 跟全局走。",
                    FontSize = 12.5, FontWeight = FontWeights.Bold,
                    TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
                });
                root.Children.Add(new TextBlock
                {
                    Text = "只影响这一步。分离距离 / 步骤间距 / 虚线周期 在生成这一步时用；行距 / 留白 / 标记间距 在出线稿时用。存进图纸（键 LORVITOR_STEPPLAN），换电脑跟着 dwg 走。",
                    FontSize = 11, Margin = new Thickness(0, 4, 0, 8),
                    TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
                });
                // Only the first six slots come from the stored row; the last four always start at
                // 0, so their boxes open empty and show only the global value.
                double[] cur = { row.SepMm, row.GapYMm, row.LeadYMm, row.TagGapYMm, row.DashMm, row.SpanMm, 0, 0, 0, 0 };
                for (int i = 0; i < ParamCount; i++)
                    root.Children.Add(OneRow(i, cur[i]));
                // The hardware-selection button is offered only for a step marked done.
                if (done)
                {
                    var hw = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0),
                    };
                    hw.Children.Add(StepPanel.MakeBtn("这一步显示哪几样五金…", 172, () =>
                    {
                        _openHw = true;
                        try { _w.DialogResult = false; } catch { }
                    }));
                    root.Children.Add(hw);
                }
                _state = new TextBlock
                {
                    FontSize = 11, Margin = new Thickness(0, 10, 0, 0),
                    TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
                    Text = "改完按「确 定」；框里留空的那几项 = 这一步跟全局走。",
                };
                root.Children.Add(_state);
                var opt = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new Thickness(0, 10, 0, 0),
                };
                // Reset only empties the boxes. Nothing is saved until OK runs Accept.
                opt.Children.Add(StepPanel.MakeBtn("全部恢复继承", 108, () => ClearAll()));
                opt.Children.Add(StepPanel.MakeBtn("取 消", 62, () => { try { _w.DialogResult = false; } catch { } }));
                opt.Children.Add(StepPanel.MakeBtn("确 定", 62, () => Accept()));
                root.Children.Add(opt);
                _w.Content = root;
            }
            private System.Windows.FrameworkElement OneRow(int i, double cur)
            {
                var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
                panel.Children.Add(new TextBlock
                {
                    Text = PNames[i], Width = 100, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
                });
                // A value of 0 or less opens as an empty box, meaning the slot follows the global
                // value.
                var box = new TextBox
                {
                    Width = 64, FontSize = 12, Background = LorvitorPaletteKit.Br("#1E2530"),
                    Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText), BorderBrush = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBorder),
                    BorderThickness = new Thickness(1), VerticalContentAlignment = VerticalAlignment.Center,
                    Text = cur > 0 ? StepPanel.Num(cur) : "",
                };
                _box[i] = box;
                panel.Children.Add(box);
                panel.Children.Add(new TextBlock  // lint:allow-raw
                {
                    Text = "mm", FontSize = 11, Margin = new Thickness(4, 0, 0, 0), Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                // The hint shows this step's value (when it is positive), then the global value,
                // then the allowed range, so a user can compare the three at a glance.
                var hint = new TextBlock // lint:allow-raw
                {
                    FontSize = 11, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
                    Text = (cur > 0 ? "本步 " + StepPanel.Num(cur) + "；" : "")
                         + "全局 " + StepPanel.Num(_glob[i])
                         + "（范围 " + StepPanel.Num(PLo[i]) + " ~ " + StepPanel.Num(PHi[i]) + "）",
                };
                _hint[i] = hint;
                panel.Children.Add(hint);
                return panel;
            }
            /// <summary>十个框全清空 = 这一步各项都跟全局走（这就是「继承」状态）。</summary>
            private void ClearAll()
            {
                // Rewrites each hint to its global-only form and dims it, matching how an empty
                // box reads after Accept.
                for (int i = 0; i < ParamCount; i++)
                {
                    try { _box[i].Text = ""; } catch { }
                    if (_hint[i] != null)
                    {
                        _hint[i].Text = "跟全局 " + StepPanel.Num(_glob[i])
                                      + "（范围 " + StepPanel.Num(PLo[i]) + " ~ " + StepPanel.Num(PHi[i]) + "）";
                        _hint[i].Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim);
                    }
                }
                _state.Text = "所有的框都清空了 = 这一步完全跟全局走。按「确 定」保存这个状态。";
            }
            /// <summary>收齐十个框：空 = 0（跟全局走）；有值 = 夹到本项范围内、交给调用方存进图。</summary>
            private void Accept()
            {
                double[] vals = new double[ParamCount];
                for (int i = 0; i < ParamCount; i++)
                {
                    // A null or all-blank box counts as empty and stores 0 for that slot.
                    var t = (_box[i].Text ?? "").Trim();
                    if (t.Length == 0) { vals[i] = 0; continue; }    // ★ 空 = 跟全局走
                    double v;
                    // Parsing uses the invariant culture with Float style, so the decimal mark
                    // must be '.', and a value such as "1,5" is rejected rather than read as one
                    // and a half.
                    if (!double.TryParse(t, System.Globalization.NumberStyles.Float,
                                         System.Globalization.CultureInfo.InvariantCulture, out v))
                    { _state.Text = "「" + PNames[i] + "」框里填的不是数字（填的是 " + t + "）—— 没保存，改好再按「确 定」。";
                      // A bad entry stops the whole save at that slot and focuses it; boxes after
                      // it are not checked until the next OK.
                      try { _box[i].Focus(); } catch { } return; }
                    // If StepMm returns a positive value different from what was typed, the box is
                    // rewritten to that value and the save stops, so the user sees the change and
                    // has to press OK a second time.
                    double cl = PluginSettings.StepMm(v, v, PLo[i], PHi[i]);
                    if (cl > 0 && Math.Abs(cl - v) > 1e-9)
                    {
                        _box[i].Text = StepPanel.Num(cl);
                        _state.Text = "「" + PNames[i] + "」超出范围（" + StepPanel.Num(PLo[i]) + " ~ " + StepPanel.Num(PHi[i]) + "）"
                                    + " —— 已改成 " + StepPanel.Num(cl) + "，再按一次「确 定」就保存。";
                        try { _box[i].Focus(); } catch { }
                        return;
                    }
                    // A non-positive result from StepMm is stored as 0, the same as an empty box,
                    // so that slot follows the global value.
                    vals[i] = cl > 0 ? cl : 0;
                }
                // The result carries one value per slot, where 0 means inherit; only this path
                // closes the window with true.
                _result = new RowParams { Vals = vals };
                try { _w.DialogResult = true; } catch { }
            }
        }
        private sealed partial class HwDialog
        {
            private System.Windows.Window _w;
            private List<string> _result;
            private readonly int _unknown;
            private TextBlock _hint;
        }
    }
}
