/*
 * Builds the rows of the step list in a WPF palette inside AutoCAD, highlights the selected row,
 * and handles clicks that focus a step either on its generated output or on its source-model
 * boards. MakeStepRow adds each row's number, border, sequence label, marker and blank flag to
 * five parallel lists, and MarkStepRows walks those lists against _spSel. FocusStepRow sets
 * _spSel, _spFocusBoards and _spFocusIds and shows StepFocusBar. The bar calls back
 * OnFocusBarAction or OnFocusBarSetSep, which record _spKeepNo and _spKeepBoards before acting.
 * Spacing changes go through NudgeStepSepCore, which saves the plan to the drawing and then calls
 * RedoStepWithNewSep.
 */
#nullable enable
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Windows.Controls;
using Peltaren.Services;
using AppCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using FontWeights = System.Windows.FontWeights;
using Key = System.Windows.Input.Key;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Peltaren.Palette
{
    /// <summary>
    /// 「分步」页：每一步一行（拖动手柄 / 件 / 状态 / 按钮），当前行的高亮，
    /// 以及悬浮条上的「转」和「板距」。
    /// </summary>
public partial class StepPanel : UserControl
    {
        // ==================================== 一行 ====================================

        /// <summary>一行：三横手柄 + 「第 N 步」 + 件 + 状态 + 出线稿 / 板距 / 转 / 插入 / 删除。</summary>
        private System.Windows.FrameworkElement MakeStepRow(StepView v)
        {
            // Every horizontal cell of the row goes into grip, so the order of the Add calls is
            // the left-to-right order on screen.
            var grip = new System.Windows.Controls.StackPanel { Orientation = Orientation.Horizontal };

            var handle = new TextBlock
            {
                Text = "≡", Width = 12, FontSize = 12,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 2, 0), Cursor = Cursors.SizeAll,
                ToolTip = "拖这一格 = 换顺序（把这一步拖到别处）。\n" +
                          "拖到两条之间：那儿会先让出一条缝 —— 缝在哪儿，这一步就落在第几位。\n" +
                          "拖动时原位那一行会变淡、另有一份副本跟着手走。\n" +
                          "★ 只点一下（不拖）= 选中这一**步的产物**（蓝框里那一堆，就是图纸空间里这一步）。\n" +
                          "★ 想看**源模型**上对应的板 —— 点这一行的「第 N 步」那一格。\n" +
                          "★ 一次拖 = 一个可撤销操作，拖错了按 U。",
            };
            // The handle is also passed to HookRowDrag below and has its own click handler, which
            // marks the event handled so the row's click handler ignores it.
            grip.Children.Add(handle);

            // 当前行 / 空位行的小记号（见 MarkStepRows）。
            var arrow = new TextBlock
            {
                Text = "", Width = 10, FontSize = 9, Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexAccent),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The marker text starts empty; MarkStepRows later sets it to ◆ or ○ through
            // _spRowArrow.
            grip.Children.Add(arrow);

            // 已生成的行左边一条青色竖条。
            var stripe = new Border
            {
                Width = 3, MinHeight = 16,
                Background = v.Done ? LorvitorPaletteKit.Br(LorvitorPaletteKit.HexAccent) : Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Stretch, Margin = new System.Windows.Thickness(0, 0, 6, 0),
            };
            grip.Children.Add(stripe);

            // This label is kept in _spRowSeq so that MarkStepRows can make the selected row bold.
            var seq = new TextBlock
            {
                Text = "第 " + v.No + " 步", Width = 46, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText), VerticalAlignment = VerticalAlignment.Center,
            };
            grip.Children.Add(seq);

            var keysTb = new TextBlock
            {
                Text = string.IsNullOrEmpty(v.Keys) ? "(没写板件)" : v.Keys,
                FontSize = 12, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
                VerticalAlignment = VerticalAlignment.Center,
            };

            var pickBtn = new Border
            {
                Width = 66, Background = Brushes.Transparent, Cursor = Cursors.Hand,
                ToolTip = "点这里选「件」：同号的板在图上有多块时，勾上要装的那几件。\n" +
                          "勾选只写进步骤表（换个电脑跟着 dwg 走），图上**不加任何标记、不显示**。\n" +
                          "不勾 = 系统按编号自己挑一块。",
            };
            pickBtn.Child = keysTb;
            // The piece cell passes both the step number and the Done flag, so PickPiecesOf can
            // treat steps that are not generated yet differently.
            pickBtn.MouseLeftButtonUp += (s, e) => PickPiecesOf(v.No, v.Done);
            grip.Children.Add(pickBtn);

            grip.Children.Add(new TextBlock
            {
                Text = v.Done ? "［已生成］" : "［还没做］", Width = 62, FontSize = 11,
                Foreground = LorvitorPaletteKit.Br(v.Done ? "#E6EDF3" : "#9AA5B0"),
                VerticalAlignment = VerticalAlignment.Center,
            });

            // Blank rows get no line-art, spacing, rotate or flip buttons; the else branch
            // reserves the same five widths so the insert and delete buttons still line up.
            if (!v.Blank)
            {
                var lineBtn = MakeBtn("出 线 稿", 62, () => DoLineArtFor(v.No, v.Done));
                lineBtn.ToolTip = v.Done
                    ? "只出第 " + v.No + " 步的线稿（交给命令行执行 —— 完整回执在命令行，按 F2 看全文）。\n" +
                      "硬约束：必须在【布局】里、且已经进过视口。"
                    : "图上还没有第 " + v.No + " 步 —— 按下去只会告诉你这件事，不会发命令、也不会写坏任何东西。";
                _rowBtns.Add(lineBtn);
                grip.Children.Add(lineBtn);

                var paramsBtn = MakeBtn("板 距", 48, () => EditRowParams(v.No, v.Done));
                paramsBtn.ToolTip = v.Plan
                    ? "给第 " + v.No + " 步单独设参数：分离距离 / 线稿行距 / 线稿留白 / 步骤标记间距 / 虚线周期。\n" +
                      "留空 = 跟「参 数」页里的全局值走。改完存进图纸，换电脑跟着 dwg 走。"
                    : "第 " + v.No + " 步在图上已生成，但不在步骤表里 —— 单独参数是存在表上那一行的，\n" +
                      "所以这一步现在没地方存。按下去会告诉你怎么办。";
                _rowBtns.Add(paramsBtn);
                grip.Children.Add(paramsBtn);

                // Formatting with InvariantCulture and "0.##" turns 90.0 into "90", so the tooltip
                // reads 90° whatever the machine's locale.
                var rotText = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.##}", 90.0);
                var rotBtn = MakeBtn("转Z", 30, () => DoRotateStep(v.No, v.Done));
                rotBtn.ToolTip = v.Done
                        ? "把第 " + v.No + " 步整体转 " + rotText + "°（绕世界 Z 轴、绕本步产物的包围盒中心 —— 原地转，不会跑出图外）。\n" +
                          "板副本 + 编号 + 虚线 + 孔心圆 + 步骤标记一起转；板上的孔 / 槽清单也跟着转。\n" +
                          "★ 点一下转一次，连点 4 次回原位。转错了按 U —— 一次转就是一个可撤销的操作。"
                    : "图上还没有第 " + v.No + " 步的产物 —— 按下去只会告诉你这件事，不会发命令、也不会写坏任何东西。";
                _rowBtns.Add(rotBtn);
                grip.Children.Add(rotBtn);

                // The flag passed here matches the one DoFlipStep gets from the floating bar:
                // false for the X flip and true for the Y flip.
                grip.Children.Add(MakeFlipBtn(v, false, "世界 X 轴", "「深度」"));
                grip.Children.Add(MakeFlipBtn(v, true, "世界 Y 轴", "「长度」"));
            }
            else
            {
                // 空位行没有这几个按钮 —— 留出同样宽的空格，让后面的按钮对齐。
                foreach (var w in new[] { 62.0, 48.0, 30.0, 30.0, 30.0 })
                    grip.Children.Add(new Border { Width = w });
            }

            // The new slot is requested at this row's Pos plus one, directly after it; a row at
            // Pos 3, for example, asks for slot 4.
            var insert = MakeBtn("插 入", 34, () => DoInsertStep(v.Pos + 1));
            insert.ToolTip = v.Blank
                ? "在第 " + v.No + " 步这个空位后面，再留一个空位。\n★ 空位在图上没有产物 —— 这一下只在表里动，图上一个字节都不改。"
                : "在第 " + v.No + " 步后面插一个空位：它后面的步骤整体往后让一格（编号 ＋1）。\n" +
                  "★ 图上的位置不会动，只有编号文字跟着变 —— 想让位置也挪，用拖拽或页头的 ↑↓。\n" +
                  "★ 插出来的空位可以把别的步骤拖进去，也可以先放着。";
            _rowBtns.Add(insert);
            grip.Children.Add(insert);

            // Delete receives the whole StepView rather than just the number, so the handler can
            // tell a blank slot from a real step.
            var del = MakeBtn("删 除", 34, () => DoDeleteStep(v));
            del.ToolTip = v.Blank
                ? "把第 " + v.No + " 步这个空位收回 —— 它后面的步骤编号各减 1。\n★ 空位在图上没有产物，所以这一下只在表里动。\n★ 按下去会先问你一句，确认后才发命令。"
                : "删掉第 " + v.No + " 步 —— 它图上的东西会一起擦掉：板副本 / 孔轴线虚线 / 编号 /「第N步」标记文字。\n" +
                  "★ 它后面的步骤会整体往前挪一格、编号各减 1（表和图一起改）。\n" +
                  "★ 按下去会先问你一句；确认后是一次可撤销操作，按 U 能整批回来。";
            _rowBtns.Add(del);
            grip.Children.Add(del);

            var outer = new System.Windows.Controls.StackPanel { Orientation = Orientation.Vertical };
            outer.Children.Add(grip);
            // The note line is added only when the step has a note, so rows without one keep a
            // single line.
            if (!string.IsNullOrEmpty(v.Note))
                outer.Children.Add(new TextBlock
                {
                    Text = "备注：" + v.Note, FontSize = 11, Margin = new System.Windows.Thickness(9, 2, 0, 0), TextWrapping = System.Windows.TextWrapping.Wrap,
                    Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
                });

            // 整行做成一个「点下去就聚焦它画的那些线」的目标 —— 按钮和拖动手柄另算，由 HitInsideButton 挡掉。
            var row = new Border
            {
                Background = LorvitorPaletteKit.Br("#1E2530"), BorderBrush = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBorder),
                BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(4),
                Padding = new System.Windows.Thickness(6, 4, 6, 4), Margin = new System.Windows.Thickness(0, 0, 0, 4),
                Cursor = Cursors.Hand, ToolTip = v.Done
                    ? "第 " + v.No + " 步。点这一行：在图上把这一步的产物选中（CAD 原生高亮），并在外面画一个临时方框圈出范围。\n再点这一行 / 在图上按 Esc / 切到别的页 —— 三种都会撤掉；临时方框不是实体，不进你的撤销栈。"
                    : "第 " + v.No + " 步（表里的计划，图上还没生成）—— 点这一行只会告诉你这件事。",
                Child = v.Blank ? (System.Windows.UIElement)WrapDashed(outer) : outer,
            };
            // A click anywhere on the row that is not a button or the handle focuses the
            // source-model boards of this step.
            row.MouseLeftButtonUp += (s, e) =>
            {
                // The handle's own handler sets Handled on the same mouse-up as it bubbles up to
                // this Border, so this check keeps the row from acting a second time.
                if (e.Handled) return;
                // Buttons inside the row handle their own clicks and must not also trigger focus.
                if (HitInsideButton(e.OriginalSource as System.Windows.DependencyObject)) return;
                // A mouse-up that comes within DragClickGuardMs milliseconds of a drag
                // (_spDragFrom nonzero, timed from _spDragAt) ends that drag and is not a click;
                // the drag state is reset and the click is dropped.
                if (_spDragFrom != 0 && System.Environment.TickCount - _spDragAt < DragClickGuardMs) { _spDragFrom = 0; return; }
                _spDragFrom = 0;
                // Errors are swallowed so that a failed focus cannot escape from the WPF event
                // handler.
                try { FocusStepRow(v.No); } catch { }
            };
            // 只点三横（不拖）= 选这一步的产物。
            handle.MouseLeftButtonUp += (s, e) =>
            {
                // Marking the event handled stops the row's handler, which runs next on the same
                // bubbling event.
                e.Handled = true;
                if (_spDragFrom != 0 && System.Environment.TickCount - _spDragAt < DragClickGuardMs) { _spDragFrom = 0; return; }
                _spDragFrom = 0;
                // Passing false selects this step's generated output instead of the source boards.
                try { FocusStepRow(v.No, false); } catch { }
            };
            HookRowDrag(row, handle, v);

            // The five lists are appended together, so index i refers to the same row in each of
            // them; MarkStepRows depends on that alignment.
            _spRowNos.Add(v.No);
            _spRowBg.Add(row);
            _spRowSeq.Add(seq);
            _spRowArrow.Add(arrow);
            _spRowBlank.Add(v.Blank);
            return row;
        }

        /// <summary>按 <see cref="_spSel"/> 给各行上色：当前行灰底 + 青边 + 粗体 + ◆；空位行画 ○。</summary>
        private void MarkStepRows()
        {
            // The loop runs over _spRowBg; _spRowNos and _spRowBlank are bounds-checked, and any
            // other mismatch is caught per row so the remaining rows still get styled.
            for (int i = 0; i < _spRowBg.Count; i++)
            {
                bool on = false;
                // When _spSel is 0 nothing is selected, so every row gets the plain style.
                try { on = _spSel > 0 && i < _spRowNos.Count && _spRowNos[i] == _spSel; } catch { }
                try
                {
                    _spRowBg[i].Background = LorvitorPaletteKit.Br(on ? "#3A4450" : "#1E2530");
                    _spRowBg[i].BorderBrush = LorvitorPaletteKit.Br(on ? "#2DD4BF" : "#3A4450");
                    _spRowSeq[i].FontWeight = on ? FontWeights.Bold : FontWeights.SemiBold;
                    bool blank = i < _spRowBlank.Count && _spRowBlank[i];
                    // The selection diamond takes priority over the blank-slot circle; a selected
                    // blank row shows ◆.
                    _spRowArrow[i].Text = on ? "◆" : (blank ? "○" : "");
                }
                catch { }
            }
        }

        // ----------------------------------------------------------------
        // 当前行的「聚焦」（点这一行 / 点三横）
        // ----------------------------------------------------------------

        /// <summary>让 CAD 立刻重画屏幕。</summary>
        private static void FlushScreen(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            // UpdateScreen is called after the implied selection changes so that the highlight
            // appears at once.
            try { if (doc != null && doc.Editor != null) doc.Editor.UpdateScreen(); }
            catch (System.Exception) { }
        }

        /// <summary>点这一行 = 选源模型上的板。</summary>
        private void FocusStepRow(int no) { FocusStepRow(no, wantBoards: true); }

        /// <summary>wantBoards = true 选源模型上的板，false 选这一步的产物；同一处再点一次 = 撤掉。</summary>
        private void FocusStepRow(int no, bool wantBoards)
        {
            // Clicks are ignored while another action is running, and step numbers below 1 are
            // rejected.
            if (_busy) return;
            if (no <= 0) return;

            // Clicking the same step in the same mode clears the focus. Clicking the same step in
            // the other mode, such as the handle after the row, switches mode instead.
            if (_spSel == no && _spFocusBoards == wantBoards)
            {
                ClearStepFocus(false);
                return;
            }

            var doc = AppCore.DocumentManager.MdiActiveDocument;
            if (doc == null) { SetTableState("需要先打开 DWG。"); return; }
            if (!Peltaren.Services.ExpiryGuard.Allow()) { SetTableState("插件当前不可用（原因已写在命令行）。"); return; }

            System.Collections.Generic.List<ObjectId>? ids;
            string warn;
            bool perfect;
            Point3d mn = Point3d.Origin, mx = Point3d.Origin;
            // ShowStepFocus reports whether the step was recognised in the drawing, together with
            // its entities, a warning and the extents; an exception is treated as not recognised,
            // with its message used as the warning.
            try { perfect = StepLineArt.ShowStepFocus(doc.Database, no, out ids, out warn, out mn, out mx); }
            catch (System.Exception ex) { perfect = false; ids = null; warn = ex.Message; }

            // On failure all focus state is reset and the rows are restyled, so no row stays
            // highlighted for a step that was not found.
            if (!perfect)
            {
                _spSel = 0; _spModelOn = false; _spFocusBoards = false;
                _spFocusIds = null; MarkStepRows();
                SetTableState("图上认不出第 " + no + " 步 —— " + warn +
                    "\n（这一行可能只是表里的计划、图还没生成过；只有图上生成过的步骤才认得出。）");
                return;
            }

            _spSel = no;
            _spModelOn = true;
            _spFocusBoards = wantBoards;
            // The ids are stored as an array; in boards mode they are replaced below by the model
            // board ids when any are found.
            _spFocusIds = ids == null ? null : ids.ToArray();
            _pgPickKey = "";
            MarkStepRows();

            // 产物范围的顶上放悬浮条（转 / 板距）。
            try
            {
                // The bar is placed at the XY centre of the extents at the top Z; mn (0,0,0) and
                // mx (100,40,20) put it at (50,20,20). The bar starts with the step's current
                // spacing from SepOfStep.
                StepFocusBar.Show(no, new Point3d((mn.X + mx.X) * 0.5, (mn.Y + mx.Y) * 0.5, mx.Z),
                    OnFocusBarAction, SepOfStep(no), OnFocusBarSetSep);
            }
            catch { }

            if (!wantBoards)
            {
                // In output mode a null id list becomes an empty selection. A selection error is
                // turned into a warning and does not stop the method.
                try { doc.Editor.SetImpliedSelection(ids?.ToArray() ?? System.Array.Empty<ObjectId>()); }
                catch (System.Exception ex) { warn = "设选择集时出错：" + ex.Message; }
                FlushScreen(doc);
                var ok = new System.Text.StringBuilder();
                ok.AppendLine("已选中第 " + no + " 步的**产物**（" + (ids?.Count ?? 0) + " 个实体，CAD 原生高亮）；外面那个青色方框 = 这一步的范围。");
                ok.AppendLine("★ 想看**源模型**上对应的板 —— 点这一行的「第 N 步」那一格（两个概念分开点）。");
                ok.Append("再点三横 / 在图上按 Esc / 切到别的页 —— 三种都会撤掉；临时框不进撤销栈，按 U 不受影响。");
                if (!string.IsNullOrEmpty(warn)) ok.AppendLine().Append(warn);
                SetTableState(ok.ToString());
                return;
            }

            // n stays 0 unless model boards are found, and that chooses the fallback message
            // further down.
            int n = 0; string note = "";
            try
            {
                System.Collections.Generic.List<string>? wanted = null;
                var standalone = Peltaren.Services.StepPlan.LoadStandalone(doc.Database);
                var row = standalone == null ? null : standalone.Find(no);
                // Board keys come from the step's plan row when it has any; otherwise they are
                // read from the step's marks in the drawing.
                if (row != null && row.Keys != null && row.Keys.Count > 0) wanted = new System.Collections.Generic.List<string>(row.Keys);
                else wanted = MarkKeysOf(doc.Database, no);
                if (wanted != null && wanted.Count > 0)
                {
                    string why;
                    // ModelPanelIds resolves the keys to model entities; its explanation, if any,
                    // is shown to the user as a note.
                    var mp = StepAssembly.ModelPanelIds(doc.Database, doc.Editor, wanted, out why);
                    note = why ?? "";
                    if (mp != null && mp.Count > 0)
                    {
                        doc.Editor.SetImpliedSelection(mp.ToArray());
                        FlushScreen(doc);
                        // Focus ids and ids now point at the model boards, so the count in the
                        // message refers to boards and not to output entities.
                        _spFocusIds = mp.ToArray();
                        ids = mp; n = mp.Count;
                    }
                }
                else
                {
                    note = "这一步的表里和图上标记里都没有板号 —— 只在图上框出了产物，没选中任何板。";
                }
            }
            catch (System.Exception ex) { note = "选原模型板时出错：" + ex.Message; }

            var msg = new System.Text.StringBuilder();
            if (n > 0)
            {
                msg.AppendLine("已选中第 " + no + " 步在**原模型**上的 " + n + " 块板（CAD 原生高亮）；外面那个青色方框 = 这一步产物的范围。");
                msg.AppendLine("★ 想选**这一步的产物**（蓝框里那一堆）—— 点这一行最左边的三横。");
            }
            else
            {
                msg.AppendLine("已选中第 " + no + " 步的产物（" + (ids?.Count ?? 0) + " 个实体，CAD 原生高亮）；外面那个青色方框 = 这一步的范围。");
                if (!string.IsNullOrEmpty(note)) msg.AppendLine("（" + note + "）");
            }
            msg.Append("再点这一行 / 在图上按 Esc / 切到别的页 —— 三种都会撤掉；临时框不进撤销栈，按 U 不受影响。");
            if (!string.IsNullOrEmpty(warn)) msg.AppendLine().Append(warn);
            SetTableState(msg.ToString());
        }

        // ----------------------------------------------------------------
        // 悬浮条：转 / 板距
        // ----------------------------------------------------------------

        /// <summary>悬浮条上的按钮：rotZ / rotX / rotY / sepDown / sepUp。</summary>
        private void OnFocusBarAction(string kind)
        {
            // The bar always acts on the step that is focused at that moment.
            int no = _spSel;
            if (no <= 0) return;
            if (string.IsNullOrEmpty(kind)) return;

            // The step and the focus mode are recorded before the action runs; NudgeStepSepCore
            // resets _spKeepNo to 0 on its early exits.
            _spKeepNo = no;
            _spKeepBoards = _spFocusBoards;
            switch (kind)
            {
                case "rotZ": DoRotateStep(no, true); break;
                case "rotX": DoFlipStep(no, true, false); break;
                case "rotY": DoFlipStep(no, true, true); break;
                // Nudges go through NudgeStepSepCore with target 0, so the core adds ±SepNudgeMm
                // to the current value.
                case "sepDown": NudgeStepSep(no, -SepNudgeMm); break;
                case "sepUp": NudgeStepSep(no, SepNudgeMm); break;
            }
        }

        /// <summary>悬浮条上直接输入的板距。</summary>
        private void OnFocusBarSetSep(double v)
        {
            int no = _spSel;
            if (no <= 0) return;

            _spKeepNo = no;
            _spKeepBoards = _spFocusBoards;
            SetStepSep(no, v);
        }

        /// <summary>这一步当前的板距（表里没写就用全局值）。</summary>
        private double SepOfStep(int no)
        {
            try
            {
                var doc = AppCore.DocumentManager.MdiActiveDocument;
                // Without a document, or when reading fails, DefaultSep gets 0; otherwise it gets
                // the row's SepMm.
                if (doc == null) return StepAssembly.DefaultSep(0);
                var plan = StepPlan.LoadStandalone(doc.Database);
                var row = plan == null ? null : plan.Find(no);
                return StepAssembly.DefaultSep(row != null ? row.SepMm : 0);
            }
            catch
            {
                return StepAssembly.DefaultSep(0);
            }
        }

        /// <summary>按表里记的角度把重做后的这一步转回原姿态（固定 Z→X→Y）；返回给用户看的一句话。</summary>
        private string ReplayRot(Database db, Transaction tr, int no, StepRow? row)
        {
            // Nothing is replayed when there is no row or no rotation has been recorded.
            if (row == null || !row.HasRot) return "";
            try
            {
                var done = new System.Collections.Generic.List<string>();
                // The Z angle is applied as is, and only when it is not effectively zero.
                if (System.Math.Abs(row.RotZDeg) > 1e-9)
                {
                    StepLineArt.RotateStep(db, tr, no, row.RotZDeg);
                    done.Add("绕 Z " + Num(row.RotZDeg) + "°");
                }

                // X and Y are replayed as whole quarter turns: 180° gives 2 flips. Math.Round
                // rounds halves to the even number, so 45° gives round(0.5) = 0 and no flip.
                int xTurns = (int)System.Math.Round(row.RotXDeg / 90.0);
                for (int i = 0; i < xTurns; i++) StepLineArt.FlipStepX(db, tr, no);
                if (xTurns != 0) done.Add("绕 X " + Num(row.RotXDeg) + "°");

                int yTurns = (int)System.Math.Round(row.RotYDeg / 90.0);
                for (int i = 0; i < yTurns; i++) StepLineArt.FlipStepY(db, tr, no);
                if (yTurns != 0) done.Add("绕 Y " + Num(row.RotYDeg) + "°");

                if (done.Count == 0) return "";
                return "★ 已按表里记的角度把这步转回原姿态：" + string.Join("、", done.ToArray()) + "（重放顺序固定 Z→X→Y）。";
            }
            catch (System.Exception ex)
            {
                // A failure becomes a message for the user rather than an exception; the step has
                // already been rebuilt at the new spacing.
                return "★ 旋转重放失败：" + ex.Message + "（产物已按新板距生成，但姿态没转回来 —— 再点一次「转」即可）";
            }
        }

        /// <summary>
        /// Target 0 tells the core to add delta instead of setting an absolute value.
        /// </summary>
        private void NudgeStepSep(int no, double delta) { NudgeStepSepCore(no, delta, 0); }

        private void SetStepSep(int no, double target)
        {
            // The negated comparison also turns NaN into 1; the value is clamped to 1 to 100000
            // mm.
            if (!(target >= 1)) target = 1;
            if (target > 100000) target = 100000;
            NudgeStepSepCore(no, 0, target);
        }

        /// <summary>改这一步的板距（target &gt; 0 = 直接设成它，否则在原值上加 delta），存进图纸后按新距离重做。
        ///   这一步不在表里时，按图上标记里的板号先补一行。</summary>
        private void NudgeStepSepCore(int no, double delta, double target)
        {
            // While busy, the bar's value is reset to the stored spacing, so a typed value that
            // was not applied does not stay on screen.
            if (_busy)
            {
                _spKeepNo = 0;
                StepFocusBar.PushSep(SepOfStep(no));
                SetTableState("上一个动作还没结束 —— 等它完了再点「距 ±50」或再按一次回车。");
                return;
            }

            var doc = AppCore.DocumentManager.MdiActiveDocument;
            if (doc == null) { _spKeepNo = 0; SetTableState("需要先打开 DWG。"); return; }
            if (!Peltaren.Services.ExpiryGuard.Allow()) { _spKeepNo = 0; SetTableState("插件当前不可用（原因已写在命令行）。"); return; }

            var plan = StepPlan.LoadStandalone(doc.Database);
            var row = plan == null ? null : plan.Find(no);
            string prefix = "";

            // A step missing from the plan gets a row built from the board keys in its marks; if
            // no plan exists yet, a new StepPlanData is created.
            if (row == null)
            {
                var keys = MarkKeysOf(doc.Database, no);
                if (keys.Count > 0)
                {
                    var fresh = plan ?? new StepPlanData();
                    if (StepPlan.EnsureRowAt(fresh, no, keys, "q1098 悬浮条改板距时自动补行") > 0)
                    {
                        // If saving the new row fails, the method stops before the spacing
                        // changes.
                        if (!StepPlan.SaveStandalone(doc.Database, fresh))
                        {
                            string err = StepPlan.LastReadError ?? "";
                            SetTableState("★ 想按图上标记给第 " + no + " 步补一行再改板距，但**存不进图纸**" +
                                (err.Length > 0 ? "：" + err : "。") + "（板距这次没变；图上别的东西一个字节没改）");
                            return;
                        }
                        plan = fresh;
                        row = fresh.Find(no);
                        prefix = "★ 第 " + no + " 步原本不在步骤表里 —— 已按图上标记里的板号（" + string.Join("+", keys.ToArray()) + "）自动补了一行。\n";
                    }
                }
            }

            // Still no row means there is nowhere to store the value, so the bar goes back to the
            // current spacing.
            if (row == null)
            {
                StepFocusBar.PushSep(SepOfStep(no));
                SetTableState("第 " + no + " 步既不在步骤表里、图上标记里也没写板号 —— 板距没地方存。\n  （先在「分  步」页生成这一步，标记里就会写上板号。）");
                return;
            }

            // next is the target when one was given, otherwise old plus delta, clamped to
            // 1..100000; old 200 with delta −50 gives 150, and old 30 with delta −50 gives −20,
            // clamped to 1.
            double old = StepAssembly.DefaultSep(row.SepMm);
            double next = target > 0 ? target : old + delta;
            if (next < 1) next = 1;
            if (next > 100000) next = 100000;

            // When the value does not change, only the bar is refreshed and nothing is saved or
            // rebuilt.
            if (System.Math.Abs(next - old) < 1e-9)
            {
                StepFocusBar.PushSep(old);
                SetTableState(target > 0
                    ? "板距本来就是 " + Num(old) + " mm —— 这次没有变化（下限 1mm、上限 " + Num(100000.0) + "mm），图上一个字节没动。"
                    : "板距已经是 " + Num(old) + " mm —— 再往这个方向调不动了（下限 1mm）。");
                return;
            }

            // plan is non-null here because row was found in it or in fresh. The row's other
            // override values are passed back unchanged, so only the spacing changes.
            if (!StepPlan.SetOverrides(plan!, no, next, row.GapYMm, row.LeadYMm, row.TagGapYMm, row.DashMm, row.SpanMm))
            {
                SetTableState("★ 没找到第 " + no + " 步（表可能刚被别处改过）—— 已刷新，请重看一遍。");
                RefreshTable();
                return;
            }
            // If the save fails, the bar goes back to the old value.
            if (!StepPlan.SaveStandalone(doc.Database, plan!))
            {
                string err = StepPlan.LastReadError ?? "";
                StepFocusBar.PushSep(old);
                SetTableState("★ 保存失败" + (err.Length > 0 ? "：" + err : "。") + "（板距没变）");
                return;
            }

            // The table and the bar are refreshed before RedoStepWithNewSep, so both show the
            // saved value while the step is rebuilt.
            RefreshTable();
            StepFocusBar.PushSep(next);
            SetTableState(prefix + "第 " + no + " 步的板距 " + Num(old) + " → **" + Num(next) + " mm** 已存进图纸 —— 正在按新距离重做这一步…");
            RedoStepWithNewSep(no);
        }
    }
}
