/*
 * Builds the board-number page of the step panel and keeps the panel in step with the model's
 * selection. RefreshBoards collects the drawing's defined boards, groups them into one row per
 * board number, labels each row with the plan steps that use that number, and registers each row's
 * background, bar and number text in lists that share the row's index in _bdRows. Clicking a row
 * focuses that number in the model; ClearBoardFocus undoes the focus through the same _bdAll list.
 * While page 1 or 2 is shown, a 200 ms dispatcher timer drains picks captured by the
 * ImpliedSelectionChanged handler and syncs either the board rows or the step highlight. RunAction
 * wraps each action with a busy guard and disabled buttons, then shows a receipt and refreshes the
 * panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Aw = Autodesk.AutoCAD.Windows;
using Wc = System.Windows.Controls;
using Wm = System.Windows.Media;
using Wi = System.Windows.Input;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using Entities = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace Peltaren.Palette
{
    /// Board-number page, page watch (model pick ↔ rows), action runner and
    /// receipt strip of the step panel.
    public partial class StepPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Adds name, material, spec and steps only when non-empty, with Dot calls between the
        /// parts, while the piece count is always added. Example: name "侧板", empty material, spec
        /// text S, 2 ids and steps "第 3 步" give "侧板", S, "2 件" and "第 3 步" in that order.
        /// </summary>
        static string BdDetailText(BoardRowVm r)
        {
            StringBuilder sb = new StringBuilder();
            if ((r.Name ?? "").Length > 0) sb.Append(r.Name);
            if ((r.Material ?? "").Length > 0) { Dot(sb); sb.Append(r.Material); }
            if ((r.Spec ?? "").Length > 0) { Dot(sb); sb.Append(r.Spec); }
            Dot(sb);
            sb.Append(r.Ids.Count).Append(" 件");
            if ((r.Steps ?? "").Length > 0) { Dot(sb); sb.Append(r.Steps); }
            return sb.ToString();
        }

        /// One row per board number; boards without a number get a row each.
        /// Numbered rows first, in numeric order.
        static List<BoardRowVm> BuildBoardRows(List<CommandsBoardDefine.DefineBoard> boards)
        {
            // A null board list yields an empty row list, which RefreshBoards reports as "no
            // defined boards".
            List<BoardRowVm> rows = new List<BoardRowVm>();
            if (boards == null) return rows;
            // Rows are keyed by the trimmed board number with ordinal comparison, so "3" and " 3 "
            // share a row but "03" and "3" do not.
            Dictionary<string, BoardRowVm> byKey = new Dictionary<string, BoardRowVm>(StringComparer.Ordinal);
            for (int i = 0; i < boards.Count; i++)
            {
                CommandsBoardDefine.DefineBoard board = boards[i];
                if (board == null) continue;
                string seq = (board.Seq ?? "").Trim();
                // A board without a number gets a key made from its handle value. Handles are
                // unique in a database, so each unnumbered board ends up in its own row.
                string key = seq.Length > 0 ? seq : "\u0001" + board.Id.Handle.Value.ToString();
                BoardRowVm row;
                if (!byKey.TryGetValue(key, out row))
                {
                    // The first board seen for a key supplies the row's name, material and spec;
                    // later boards with the same number only add their ids.
                    row = new BoardRowVm { Seq = seq, Key = KeyOf(seq) };
                    // Falls back to board.Resolved when the board has no name of its own.
                    row.Name = (board.Name ?? "").Length > 0 ? board.Name : (board.Resolved ?? "");
                    row.Material = board.Material ?? "";
                    row.Spec = Peltaren.Services.ViewMarker.SpecText(board.Dx, board.Dy, board.Dz);
                    byKey[key] = row;
                    rows.Add(row);
                }
                // Every board with this key lands here, and BdDetailText shows the count of these
                // ids as "件".
                row.Ids.Add(board.Id);
            }
            // Comparer: a row with a number sorts before one without (hasY - hasX is -1 when only
            // x has a number), then by the SeqNum value, then by ordinal text to break ties.
            rows.Sort(delegate (BoardRowVm x, BoardRowVm y) {
                int hasX = x.Seq.Length > 0 ? 1 : 0;
                int hasY = y.Seq.Length > 0 ? 1 : 0;
                if (hasX != hasY) return hasY - hasX;
                int nx = BoardDefineControl.SeqNum(x.Seq);
                int ny = BoardDefineControl.SeqNum(y.Seq);
                if (nx != ny) return nx - ny;
                return string.Compare(x.Seq ?? "", y.Seq ?? "", StringComparison.Ordinal);
            });
            return rows;
        }

        /// Board number → the step numbers of the plan that use it.
        static Dictionary<string, List<int>> BuildSeqToSteps(Database db, out string note)
        {
            // The note goes back through the out parameter so the caller can explain why the map
            // is empty.
            Dictionary<string, List<int>> map = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            note = "";
            try
            {
                Peltaren.Services.StepPlanData plan = Peltaren.Services.StepPlan.LoadStandalone(db);
                // LastReadError is read right after LoadStandalone; any non-empty text means the
                // plan could not be read, so the map stays empty and the note says so.
                string err = Peltaren.Services.StepPlan.LastReadError ?? "";
                if (err.Length > 0)
                {
                    note = "计划表读不出来（" + err + "）—— 这一页只列图上已经定义过的板。";
                    return map;
                }
                if (plan == null || plan.IsEmpty)
                {
                    note = "计划表还是空的 —— 命令行输 -5 编表，编完这里就会显示每一步用到哪几号。";
                    return map;
                }
                foreach (Peltaren.Services.StepRow step in plan.Steps)
                {
                    if (step == null) continue;
                    // The step's keys are joined with "+" and then split back, with each part
                    // trimmed and empty parts skipped. Example: step 2 with keys formatted as
                    // "3+5" adds 2 to both "3" and "5".
                    string keys = Peltaren.Services.StepAssembly.FormatKeys(step.Keys, "+");
                    if (keys.Length == 0) continue;
                    foreach (string part in keys.Split(new[] { '+' }, StringSplitOptions.None))
                    {
                        string k = (part ?? "").Trim();
                        if (k.Length == 0) continue;
                        List<int> nos;
                        if (!map.TryGetValue(k, out nos))
                        {
                            nos = new List<int>();
                            map[k] = nos;
                        }
                        // A step number is recorded once per key, even if the same key appears
                        // twice in one step.
                        if (!nos.Contains(step.No)) nos.Add(step.No);
                    }
                }
            }
            catch
            {
                // Any exception lands here, and the map keeps whatever entries were built before
                // the failure.
                note = "计划表读不出来 —— 这一页只列图上已经定义过的板。";
            }
            return map;
        }

        /// <summary>
        /// Rebuilds the whole page from the active drawing and drops any focus or row styling from
        /// the previous build.
        /// </summary>
        void RefreshBoards()
        {
            if (_bdHost == null) return;
            // The focus must be cleared while _bdAll still holds the previous boards, because
            // ClearBoardFocus restores through that list. _bdAll is nulled only a few lines later.
            try { ClearBoardFocus(true); } catch { }
            // These four lists are parallel: index i in each refers to the same row, and
            // MarkBoardRows relies on that.
            _bdHost.Children.Clear();
            _bdRows.Clear();
            _bdRowBg.Clear();
            _bdRowBar.Clear();
            _bdRowSeq.Clear();
            _bdAll = null;
            _bdPlanNote = "";

            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                SetBdState("需要先打开 DWG。");
                return;
            }

            List<CommandsBoardDefine.DefineBoard> boards = null;
            // If collection fails, boards stays null, which gives zero rows and the "no defined
            // boards" message.
            try { boards = CommandsBoardDefine.CollectDefinedBoards(doc.Database, null); } catch { }
            _bdAll = boards;

            List<BoardRowVm> rows = BuildBoardRows(boards);
            Dictionary<string, List<int>> seqToSteps = BuildSeqToSteps(doc.Database, out _bdPlanNote);
            if (rows.Count == 0)
            {
                SetBdState("图上还没有定义过的板件 —— 先在「板件定义」里把板编上号，再回这里按「刷 新」。"
                    + (_bdPlanNote.Length > 0 ? "\n" + _bdPlanNote : ""));
                return;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                BoardRowVm row = rows[i];
                int idx = i;
                _bdRows.Add(row);
                List<int> steps;
                // The lookup uses row.Key, so a row picks up steps only when KeyOf(seq) equals a
                // key text produced by FormatKeys for the plan.
                if (seqToSteps.TryGetValue(row.Key, out steps) && steps.Count > 0)
                {
                    // Step numbers are sorted ascending before joining. Example: [5, 2] becomes "第
                    // 2、5 步".
                    steps.Sort();
                    StringBuilder sb = new StringBuilder();
                    for (int j = 0; j < steps.Count; j++)
                    {
                        if (j > 0) sb.Append("、");
                        sb.Append(steps[j]);
                    }
                    row.Steps = "第 " + sb.ToString() + " 步";
                }
                else
                {
                    row.Steps = "未进步骤";
                }
                // The loop index is passed so that the row's click handler addresses the same
                // position in _bdRows.
                try { _bdHost.Children.Add(BuildBoardRow(row, idx)); } catch { }
            }
            // _bdSel was nulled by ClearBoardFocus, so every new row starts unmarked.
            MarkBoardRows();
            SetBdSummary();
        }

        /// <summary>
        /// Lays out four grid columns: a 3-px accent bar (hidden until the row is marked), a 6-px
        /// gap, a 46-px number column and a star-width detail column trimmed with an ellipsis.
        /// </summary>
        System.Windows.FrameworkElement BuildBoardRow(BoardRowVm r, int idx)
        {
            Wc.Border bar = new Wc.Border
            {
                Width = 3,
                Background = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexAccent),
                Visibility = System.Windows.Visibility.Collapsed,
                Margin = new System.Windows.Thickness(0, 1, 0, 1)
            };
            Wc.TextBlock seq = new Wc.TextBlock
            {
                Text = r.Key,
                FontSize = 11.5,
                FontWeight = System.Windows.FontWeights.Normal,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            string detail = BdDetailText(r);
            Wc.TextBlock detailText = new Wc.TextBlock
            {
                Text = detail,
                FontSize = 11.5,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            Wc.Grid grid = new Wc.Grid();
            grid.ColumnDefinitions.Add(new Wc.ColumnDefinition { Width = new System.Windows.GridLength(3) });
            grid.ColumnDefinitions.Add(new Wc.ColumnDefinition { Width = new System.Windows.GridLength(6) });
            grid.ColumnDefinitions.Add(new Wc.ColumnDefinition { Width = new System.Windows.GridLength(46) });
            grid.ColumnDefinitions.Add(new Wc.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            Wc.Grid.SetColumn(bar, 0);
            Wc.Grid.SetColumn(seq, 2);
            Wc.Grid.SetColumn(detailText, 3);
            grid.Children.Add(bar);
            grid.Children.Add(seq);
            grid.Children.Add(detailText);

            Wc.Border bg = new Wc.Border
            {
                Child = grid,
                Background = Wm.Brushes.Transparent,
                CornerRadius = new System.Windows.CornerRadius(4),
                Padding = new System.Windows.Thickness(6, 3, 6, 3),
                Margin = new System.Windows.Thickness(0, 1, 0, 1),
                Cursor = Wi.Cursors.Hand,
                ToolTip = r.Key + "\n" + detail + "\n点一下：在图上认出这一号。"
            };
            // The handler captures idx rather than the row object, so a click resolves through
            // _bdRows at the time of the click.
            bg.MouseLeftButtonUp += (s, e) => {
                try { FocusBoardRow(idx); } catch { }
            };
            // These three registrations must happen in the same order as _bdRows.Add in
            // RefreshBoards to keep the parallel lists aligned.
            _bdRowBg.Add(bg);
            _bdRowBar.Add(bar);
            _bdRowSeq.Add(seq);
            return bg;
        }

        /// Styles every row that holds a selected board: background, left bar, bold number.
        void MarkBoardRows()
        {
            // A row is marked when any one of its ids is in _bdSel. A null _bdSel unmarks every
            // row, and the index guard skips style entries that have no matching row.
            for (int i = 0; i < _bdRowBg.Count; i++)
            {
                bool on = false;
                if (_bdSel != null && i < _bdRows.Count)
                {
                    List<ObjectId> ids = _bdRows[i].Ids;
                    for (int j = 0; j < ids.Count; j++)
                    {
                        if (_bdSel.Contains(ids[j])) { on = true; break; }
                    }
                }
                try
                {
                    _bdRowBg[i].Background = on ? (Wm.Brush)LorvitorPaletteKit.Br("#3A4450") : Wm.Brushes.Transparent;
                    _bdRowBar[i].Visibility = on ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    _bdRowSeq[i].FontWeight = on ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
                }
                catch { }
            }
        }

        /// <summary>
        /// A click is ignored while RunAction is running (_busy), so a row click cannot reach the
        /// model in the middle of an action.
        /// </summary>
        void FocusBoardRow(int idx)
        {
            if (_busy) return;
            if (idx < 0 || idx >= _bdRows.Count) return;
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                SetBdState("需要先打开 DWG。");
                return;
            }
            BoardRowVm row = _bdRows[idx];
            try
            {
                // With no collected boards there is nothing to apply focus against, so only the
                // summary is shown again.
                if (_bdAll == null || _bdAll.Count == 0)
                {
                    SetBdSummary();
                    return;
                }
                // The row's ids are passed to ApplyFocus both as the selection and as the only
                // group.
                HashSet<ObjectId> sel = new HashSet<ObjectId>();
                for (int i = 0; i < row.Ids.Count; i++) sel.Add(row.Ids[i]);
                List<HashSet<ObjectId>> groups = new List<HashSet<ObjectId>>();
                groups.Add(sel);
                CommandsBoardDefine.ApplyFocus(doc.Database, _bdAll, sel, groups, null);
                // _bdModelOn records that the model now shows focus. Later picks re-apply focus
                // only while it is set, and ClearBoardFocus reports only when it or a selection
                // was present.
                _bdSel = sel;
                _bdModelOn = true;
                MarkBoardRows();
                SetBdState("已认：第 " + row.Key + " 号 · " + BdDetailText(row)
                    + "\n图上：这一号的板实心 + 每块一个亮黄外框，其余板半透。想恢复：按「取 消 高 亮」，或在图上按 Esc。");
                try { doc.Editor.Regen(); } catch { }
            }
            catch (Exception ex)
            {
                // The model is left as it was and _bdSel/_bdModelOn are not updated, so the user
                // can click again.
                SetBdState("在图上认这一号时出错：" + ex.Message + "\n图上别的都没动，可以再点一次试试。");
            }
        }

        /// <summary>
        /// wasOn and hadSel are captured before the reset, so the non-quiet message appears only
        /// when something was actually focused or selected. The model restore runs only when a
        /// document and a non-empty _bdAll exist.
        /// </summary>
        void ClearBoardFocus(bool quiet)
        {
            bool wasOn = _bdModelOn;
            bool hadSel = _bdSel != null && _bdSel.Count > 0;
            _bdSel = null;
            _bdModelOn = false;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null && _bdAll != null && _bdAll.Count > 0)
                {
                    CommandsBoardDefine.RestoreState(doc.Database, _bdAll);
                    try { doc.Editor.Regen(); } catch { }
                }
            }
            catch { }
            MarkBoardRows();
            if (!quiet && (wasOn || hadSel))
                SetBdState("已取消高亮：黄框删掉了，所有板恢复不透明。\n" + BdSummary());
        }

        // --- page watch: pages 1 (split) and 2 (board numbers) follow the model's pick

        static bool IsWatchedPage(int i)
        {
            // Only these page indexes get the timer and the pick hook: 1 is the split page and 2
            // is the board-number page.
            return i == 1 || i == 2;
        }

        /// <summary>
        /// Any other page index does nothing, and the same holds for LeavePage.
        /// </summary>
        void EnterPage(int i)
        {
            if (i == 1) { EnterSplitPage(); return; }
            if (i == 2) EnterBoardsPage();
        }

        void LeavePage(int i)
        {
            if (i == 1) { LeaveSplitPage(); return; }
            if (i == 2) LeaveBoardsPage();
        }

        /// <summary>
        /// Refreshes the table first, then starts the timer, then hooks picks, so the first tick
        /// sees the rebuilt state.
        /// </summary>
        void EnterSplitPage()
        {
            try { RefreshTable(); } catch { }
            StartPageWatch();
            HookPagePick();
        }

        /// <summary>
        /// Clears the step focus quietly before the timer stops, so no highlight stays in the model
        /// after the page is left.
        /// </summary>
        void LeaveSplitPage()
        {
            try { ClearStepFocus(true); } catch { }
            StopPageWatch();
            UnhookPagePick();
        }

        /// <summary>
        /// Same order as EnterSplitPage: rebuild rows, start the timer, hook picks.
        /// </summary>
        void EnterBoardsPage()
        {
            try { RefreshBoards(); } catch { }
            StartPageWatch();
            HookPagePick();
        }

        /// <summary>
        /// Clears the board focus quietly, so the model's focus styling is undone before the page
        /// is left.
        /// </summary>
        void LeaveBoardsPage()
        {
            try { ClearBoardFocus(true); } catch { }
            StopPageWatch();
            UnhookPagePick();
        }

        /// <summary>
        /// The timer is created and given its Tick handler only once and is then reused, so
        /// repeated page entries do not stack handlers.
        /// </summary>
        void StartPageWatch()
        {
            if (_pgWatch == null)
            {
                _pgWatch = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                _pgWatch.Tick += (s, e) => {
                    try { PageWatchTick(); } catch { }
                };
            }
            // The pick key is reset to "", so an empty model selection on the first tick matches
            // it and leaves the page untouched.
            _pgPickKey = "";
            _pgPickDirty = false;
            _pgPendingPick = null;
            _pgHasPending = false;
            _pgWarned = false;
            try { _pgWatch.Start(); } catch { }
        }

        /// <summary>
        /// Also drops the queued-command wait, so it does not carry over to the next page visit.
        /// </summary>
        void StopPageWatch()
        {
            try { if (_pgWatch != null) _pgWatch.Stop(); } catch { }
            _pgPickKey = "";
            _pgPickDirty = false;
            _pgPendingPick = null;
            _pgHasPending = false;
            _spQueued = false;
        }

        /// <summary>
        /// The timer stops itself when the palette is hidden or the current page is not 1 or 2. In
        /// that case LeavePage does nothing for other pages, and the explicit Stop/Unhook calls do
        /// the cleanup.
        /// </summary>
        void PageWatchTick()
        {
            if (_ps == null || _ps.Ps == null || !_ps.Ps.Visible || !IsWatchedPage(_cur))
            {
                try { LeavePage(_cur); } catch { }
                StopPageWatch();
                UnhookPagePick();
                return;
            }
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Re-hooks when the active document has changed since the last hook. This also retries
            // after a failed hook, because _pgHookedDoc is then null.
            if (doc != null && (object)doc != (object)_pgHookedDoc) HookPagePick();

            // The dirty flag and the pending pick are taken and cleared together, so each captured
            // pick is processed by exactly one tick.
            bool force = _pgPickDirty;
            _pgPickDirty = false;
            ObjectId[] pending = null;
            if (_pgHasPending)
            {
                pending = _pgPendingPick;
                _pgPendingPick = null;
                _pgHasPending = false;
            }

            // a queued command that never ran: stop waiting and redraw the table
            if (_spQueued && !CommandsFrame.IsCmdActive()
                && Environment.TickCount - _spQueuedAt > QueueGiveUpMs)
            {
                _spQueued = false;
                try { RefreshTable(); } catch { }
            }

            // Only the page that is showing is synced; the other page's state is left alone.
            if (_cur == 2)
            {
                try { SyncBoardsFromModel(force, pending); } catch { }
            }
            else if (_cur == 1)
            {
                try { SyncStepsFromModel(force, pending); } catch { }
            }
        }

        /// Hooks ImpliedSelectionChanged on the active document; follows a change of document.
        void HookPagePick()
        {
            // Only one document is hooked at a time: the previous one is unhooked before
            // subscribing, so the handler never receives events from two drawings.
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if ((object)doc == (object)_pgHookedDoc) return;
            UnhookPagePick();
            try
            {
                doc.ImpliedSelectionChanged += OnPagePickChanged;
                _pgHookedDoc = doc;
            }
            catch
            {
                _pgHookedDoc = null;
            }
        }

        /// <summary>
        /// _pgHookedDoc is nulled even if the removal throws, so the next HookPagePick subscribes
        /// again.
        /// </summary>
        void UnhookPagePick()
        {
            try
            {
                if (_pgHookedDoc != null) _pgHookedDoc.ImpliedSelectionChanged -= OnPagePickChanged;
            }
            catch { }
            _pgHookedDoc = null;
        }

        /// Reads the pick right away and leaves it for the next tick.
        void OnPagePickChanged(object sender, EventArgs e)
        {
            // The dirty flag makes the next tick sync even when the pick key is unchanged, and
            // resetting _pgWarned lets a fresh read failure be reported again.
            _pgPickDirty = true;
            _pgWarned = false;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc =
                    sender as Autodesk.AutoCAD.ApplicationServices.Document
                    ?? Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // If the read fails (null), nothing is queued and the tick tries to read the
                // selection itself.
                ObjectId[] ids = TryReadImpliedIds(doc);
                if (ids != null)
                {
                    _pgPendingPick = ids;
                    _pgHasPending = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Has three outcomes: the picked ids, an empty array for "nothing picked", or null when
        /// the selection cannot be read. The selection set is disposed after its ids have been
        /// copied out.
        /// </summary>
        static Autodesk.AutoCAD.DatabaseServices.ObjectId[] TryReadImpliedIds(
            Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            try {
                Autodesk.AutoCAD.EditorInput.PromptSelectionResult r =
                    doc.Editor.SelectImplied();
                if (r.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK
                    && r.Value != null)
                {
                    Autodesk.AutoCAD.DatabaseServices.ObjectId[] ids = r.Value.GetObjectIds();
                    try { r.Value.Dispose(); } catch { }
                    return ids;
                }
                // nothing selected is a real answer — the caller clears 焦
                return new Autodesk.AutoCAD.DatabaseServices.ObjectId[0];
            } catch {
                return null; // read-busy (mid command) — caller decides
            }
        }

        /// <summary>
        /// Joins decimal handle values with commas. Example: handles 0x1A and 0x2B give "26,43",
        /// and an empty pick gives "". The key depends on order, so the same objects in a different
        /// order count as a new pick.
        /// </summary>
        static string PickKeyOf(ObjectId[] ids)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < ids.Length; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append(ids[i].Handle.Value.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Prefers the pick captured by the event handler; it reads the selection directly only
        /// when nothing was captured.
        /// </summary>
        void SyncBoardsFromModel(bool force, ObjectId[] pre)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || _bdHost == null) return;

            ObjectId[] ids = pre;
            if (ids == null)
            {
                ids = TryReadImpliedIds(doc);
                if (ids == null)
                {
                    // Warns only once per failure streak, so the 200 ms tick does not overwrite
                    // the message again and again.
                    if (!_pgWarned)
                    {
                        _pgWarned = true;
                        SetBdState("模型里选了东西，但这一刻读不出选择集（多半是正停在别的命令里）。\n退出那个命令再点一次板就会跟上。\n" + BdSummary());
                    }
                    return;
                }
            }

            string key = PickKeyOf(ids);
            // An unchanged pick is skipped unless the handler marked it dirty.
            if (!force && key == _pgPickKey) return;
            _pgPickKey = key;
            // An empty pick clears the focus non-quietly, so the user sees the "cancelled" message
            // if something had been focused.
            if (key.Length == 0)
            {
                ClearBoardFocus(false);
                return;
            }

            HashSet<ObjectId> picked = new HashSet<ObjectId>();
            for (int i = 0; i < ids.Length; i++) picked.Add(ids[i]);
            HashSet<ObjectId> sel = new HashSet<ObjectId>();
            // Only picked ids that belong to a row are kept; other picked objects are ignored.
            for (int i = 0; i < _bdRows.Count; i++)
            {
                BoardRowVm row = _bdRows[i];
                for (int j = 0; j < row.Ids.Count; j++)
                {
                    if (picked.Contains(row.Ids[j])) sel.Add(row.Ids[j]);
                }
            }
            if (sel.Count == 0)
            {
                // When nothing picked is a defined board, only the row marks are cleared.
                // _bdModelOn and the model's focus styling are left as they were.
                _bdSel = null;
                MarkBoardRows();
                SetBdState("模型里选中的对象里没有已定义的板件（已定义的板要带 PELTAREN_3D 元数据且有编号）。\n" + BdSummary());
                return;
            }

            _bdSel = sel;
            // Focus is re-applied in the model only after a row click has turned it on; otherwise
            // the pick only marks rows.
            if (_bdModelOn && _bdAll != null && _bdAll.Count > 0)
            {
                List<HashSet<ObjectId>> groups = new List<HashSet<ObjectId>>();
                groups.Add(sel);
                try
                {
                    CommandsBoardDefine.ApplyFocus(doc.Database, _bdAll, sel, groups, null);
                    try { doc.Editor.Regen(); } catch { }
                }
                catch { }
            }
            MarkBoardRows();
            SetBdState("模型里选中的板已对应到下面这些行（底色 + 左竖条 + 加粗）。\n" + BdSummary());
        }

        /// Drops the step highlight once the model's pick no longer touches the focused step.
        void SyncStepsFromModel(bool force, ObjectId[] pre)
        {
            // Does nothing unless a step is focused (_spSel > 0), so picks on the split page are
            // ignored otherwise.
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || _tblHost == null) return;
            if (_spSel <= 0) return;

            ObjectId[] ids = pre;
            if (ids == null)
            {
                ids = TryReadImpliedIds(doc);
                if (ids == null)
                {
                    if (!_pgWarned)
                    {
                        _pgWarned = true;
                        SetTableState("模型里的选择集变了，但这一刻读不出来（多半是正停在别的命令里）。\n退出那个命令，这一步的高亮就会跟着对上。");
                    }
                    return;
                }
            }

            string key = PickKeyOf(ids);
            if (!force && key == _pgPickKey) return;
            _pgPickKey = key;
            // Checks the length rather than the key, so an empty pick always drops the step focus.
            if (ids.Length == 0)
            {
                ClearStepFocus(true);
                return;
            }

            // The step stays focused if any picked id appears in _spFocusIds. If _spFocusIds is
            // null, touches stays false and the focus is dropped.
            bool touches = false;
            if (_spFocusIds != null)
            {
                for (int i = 0; i < ids.Length && !touches; i++)
                {
                    for (int j = 0; j < _spFocusIds.Length; j++)
                    {
                        if (_spFocusIds[j] == ids[i]) { touches = true; break; }
                    }
                }
            }
            if (!touches) ClearStepFocus(true);
        }

        /// <summary>
        /// Each refresh has its own try, so a failure in one still lets the later ones run.
        /// </summary>
        void RefreshAll()
        {
            try { LoadParamsFromSettings(); } catch { }
            try { RefreshTable(); } catch { }
            try { RefreshBoards(); } catch { }
            try { RefreshNextStepHint(); } catch { }
            try { RefreshHwPickNote(); } catch { }
        }

        /// <summary>
        /// Example: a drawing whose highest generated step is 4 shows "next is step 5", and
        /// ApplyPreDefault receives 5.
        /// </summary>
        void RefreshNextStepHint()
        {
            if (_actState == null) return;
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                _actState.Text = "需要先打开 DWG。";
                return;
            }
            int max = Peltaren.Services.StepAssembly.MaxStepOnDrawing(doc.Database);
            _actState.Text = "图上已生成 " + max.ToString() + " 步 → 下一步就是第 " + (max + 1).ToString() + " 步。";
            try { ApplyPreDefault(max + 1); } catch { }
        }

        /// Runs one action with the buttons throttled, then shows its receipt and
        /// restores the step that was kept across the run.
        void RunAction(string title, Func<Autodesk.AutoCAD.ApplicationServices.Document, string> body)
        {
            // The guards run in this order: busy, no document, expiry. Each one reports through a
            // receipt without touching buttons or state.
            if (_busy)
            {
                ShowReceipt(title, "上一步还没结束 —— 请稍候再点。");
                return;
            }
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                ShowReceipt(title, "需要先打开 DWG。");
                return;
            }
            if (!Peltaren.Services.ExpiryGuard.Allow())
            {
                ShowReceipt(title, "插件当前不可用（原因已写在命令行）。");
                return;
            }
            _busy = true;
            SetActionsEnabled(false);
            // The kept step is captured before the body runs, so the restore uses the values in
            // effect when the action started.
            int keepNo = _spKeepNo;
            bool keepBoards = _spKeepBoards;
            try
            {
                // Moves focus to the drawing view before the body runs; a failure here does not
                // stop the action.
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                string text = body(doc);
                ShowReceipt(title, text);
            }
            catch (Exception ex)
            {
                ShowReceipt(title, "★ 出错：" + ex.Message);
            }
            finally
            {
                // These steps run whether the body returned or threw: the buttons are re-enabled
                // and the hint and table are rebuilt.
                _busy = false;
                SetActionsEnabled(true);
                try { RefreshNextStepHint(); } catch { }
                try { RefreshTable(); } catch { }
                if (keepNo > 0)
                {
                    // _spKeepNo is zeroed before the restore, so the kept step is refocused only
                    // once.
                    _spKeepNo = 0;
                    try
                    {
                        // The selection and board-focus flags are zeroed first, so FocusStepRow
                        // starts from no focused step.
                        _spSel = 0;
                        _spFocusBoards = false;
                        FocusStepRow(keepNo, keepBoards);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Toggles both the action buttons and the per-row buttons, each in its own try so one
        /// failed control does not block the rest.
        /// </summary>
        void SetActionsEnabled(bool on)
        {
            for (int i = 0; i < _actBtns.Count; i++)
            {
                try { _actBtns[i].IsEnabled = on; } catch { }
            }
            for (int i = 0; i < _rowBtns.Count; i++)
            {
                try { _rowBtns[i].IsEnabled = on; } catch { }
            }
        }

        /// <summary>
        /// Sends the receipt to the palette and to the command line.
        /// </summary>
        void ShowReceipt(string title, string text)
        {
            ShowReceiptCore(title, text, true);
        }

        /// <summary>
        /// Shows the receipt on the palette only.
        /// </summary>
        void ShowReceiptPanel(string title, string text)
        {
            ShowReceiptCore(title, text, false);
        }

        /// <summary>
        /// Empty text is replaced with a placeholder, and every "**" pair is removed. Example:
        /// "**完成**" becomes "完成". The palette strip shows "【title】text", and the command line gets
        /// the same text on a new line.
        /// </summary>
        void ShowReceiptCore(string title, string text, bool alsoCmdLine)
        {
            if (string.IsNullOrEmpty(text)) text = "（没有回执）";
            text = text.Replace(new string('*', 2), "");
            try
            {
                if (_receipt != null) _receipt.Text = "【" + title + "】" + text;
            }
            catch { }
            if (!alsoCmdLine) return;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null) doc.Editor.WriteMessage("\n【" + title + "】" + text);
            }
            catch { }
        }

        /// <summary>
        /// The body runs from a palette, outside any command, so it locks the document and uses its
        /// own transaction. The scan report becomes the receipt text, and the view is regenerated
        /// afterwards.
        /// </summary>
        void DoDiagnose()
        {
            RunAction("诊断", doc => {
                Database db = doc.Database;
                Editor ed = doc.Editor;
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    string report = Peltaren.Services.StepAssembly.Report(
                        Peltaren.Services.StepAssembly.Scan(db, tr, ed));
                    tr.Commit();
                    try { ed.Regen(); } catch { }
                    return report;
                }
            });
        }
    }
}
