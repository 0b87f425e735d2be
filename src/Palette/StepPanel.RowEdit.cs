/*
 * Handles per-step edits to the step table stored in the drawing: recording a rotation, setting a
 * step's own parameters, and pinning which physical pieces stand for each board key. It also
 * redoes one generated step and clears the step focus, and it builds and reports the read-only
 * boards page. The edit methods share one pattern. They load the plan with
 * StepPlan.LoadStandalone, and if the step has no row they rebuild one from the keys written in
 * the drawing's step marks (MarkKeysOf plus EnsureRowAt), saving that row before anything else.
 * They then change the row, save again and report the outcome as status text through
 * SetTableState. When a step is already generated, a changed separation or piece choice hands off
 * to RedoStepWithNewSep, which erases and rebuilds the step inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Peltaren.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Peltaren.Palette
{
    public partial class StepPanel : UserControl
    {
        /// <summary>
        /// Adds deg to the step's cumulative angle on one axis and saves it, returning a status
        /// line instead of throwing. For example, a row holding RotZDeg 90 with axis 0 and deg 90
        /// is stored as 180.
        /// </summary>
        string RememberRot(Database db, int no, int axis, double deg)
        {
            try
            {
                // A null plan means no table is stored yet; r then stays null and the mark-based
                // fallback below decides.
                var plan = StepPlan.LoadStandalone(db);
                StepRow r = plan == null ? null : plan.Find(no);
                string _how = "";
                if (r == null)
                {
                    // The row is missing, so the board keys are taken from this step's mark on the
                    // drawing.
                    var _keys = MarkKeysOf(db, no);
                    if (_keys.Count > 0)
                    {
                        var _plan = plan ?? new StepPlanData();
                        // Only a positive return (a row was added) leads to saving and adopting
                        // the new plan; otherwise r stays null and the next check reports it.
                        if (StepPlan.EnsureRowAt(_plan, no, _keys, "q1099 转这一步时自动补行") > 0)
                        {
                            // The added row is saved on its own first, so it stays in the drawing
                            // even if SetRot or the second save fails later.
                            if (!StepPlan.SaveStandalone(db, _plan))
                            {
                                string _saveError = StepPlan.LastReadError ?? "";
                                return "★ 这一步不在步骤表里，想按图上标记补一行也**存不进图纸**"
                                    + (_saveError.Length > 0 ? "：" + _saveError : "")
                                    + "\n  ⇒ 这次旋转**没记住**，改板距重做时会被冲掉。";
                            }
                            // Switches to the plan that holds the added row so SetRot and the save
                            // below work on it.
                            plan = _plan;
                            r = _plan.Find(no);
                            _how = "（第 " + no + " 步原本不在步骤表里，已按图上标记里的板号自动补了一行）";
                        }
                    }
                }
                if (r == null)
                {
                    return "★ 第 " + no + " 步既不在步骤表里、图上标记里也没写板号 —— 这次旋转**没记住**，\n"
                        + "  改板距重做时会被冲掉。（先在「分  步」页生成这一步，标记里就会写上板号。）";
                }
                // Starts from the stored angles so the turn accumulates; only the chosen axis is
                // changed and the other two are written back unchanged.
                double z = r.RotZDeg, x = r.RotXDeg, y = r.RotYDeg;
                // Axis mapping: 0 is Z, 1 is X, and any other value is Y. The same mapping is used
                // for the report further down.
                if (axis == 0) z += deg; else if (axis == 1) x += deg; else y += deg;
                // SetRot looks the row up again by number; false means it is gone from this plan.
                if (!StepPlan.SetRot(plan, no, z, x, y))
                    return "★ 没找到第 " + no + " 步（表刚被别处改过）—— 这次旋转**没记住**，改板距重做时会被冲掉。";
                if (!StepPlan.SaveStandalone(db, plan))
                {
                    string be = StepPlan.LastReadError ?? "";
                    return "★ 旋转角度存不进图纸" + (be.Length > 0 ? "：" + be : "。")
                        + "\n  （这次旋转在图上有效；但改板距重做这一步时会丢）";
                }
                // Reads the row back after saving so the reported total is the stored value.
                var r2 = plan.Find(no);
                double now = axis == 1 ? r2.RotXDeg : (axis == 0 ? r2.RotZDeg : r2.RotYDeg);
                return "★ 旋转角已记进步骤表" + _how + "：绕 "
                    + (axis == 1 ? "X" : (axis == 0 ? "Z" : "Y"))
                    + " 累计 " + Num(now) + "° —— 以后改板距重做这一步会**自动转回这个姿态**。";
            }
            catch (System.Exception ex)
            {
                // Any exception becomes a message, so the caller always gets text.
                return "★ 记旋转角时出错：" + ex.Message + "\n  （这次旋转在图上有效；改板距重做时可能会丢）";
            }
        }

        /// <summary>
        /// Drops the step selection and model focus, repaints the row marks and removes the
        /// temporary highlight. tookSomething is captured before the fields are reset, so the
        /// redraw and the status message happen only when something was actually selected.
        /// </summary>
        void ClearStepFocus(bool quiet)
        {
            bool tookSomething = _spSel > 0 || _spModelOn;
            _spSel = 0;
            _spModelOn = false;
            _spFocusBoards = false;
            _spFocusIds = null;
            MarkStepRows();
            // Each UI teardown is guarded separately so a failure in one does not skip the rest.
            try { StepFocusBar.Hide(); } catch { }
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // The editor is passed only when something was selected and a document is open;
                // otherwise null is passed.
                StepLineArt.HideStepFocus(tookSomething && doc != null ? doc.Editor : null);
                if (tookSomething) FlushScreen(doc);
            }
            catch { }
            // quiet suppresses only the status text; the clearing itself always happens.
            if (!quiet && tookSomething)
                SetTableState("已取消选中：临时框和 CAD 选择集都撤掉了，图上别的什么都没动。");
        }

        /// <summary>
        /// Returns true when src or any visual ancestor is a Button. The walk stops at the first
        /// element that is neither Visual nor Visual3D, because VisualTreeHelper.GetParent accepts
        /// only those. Exceptions give false.
        /// </summary>
        static bool HitInsideButton(DependencyObject src)
        {
            try
            {
                DependencyObject o = src;
                while (o != null)
                {
                    if (o is Button) return true;
                    if (!(o is System.Windows.Media.Visual) && !(o is System.Windows.Media.Media3D.Visual3D)) break;
                    o = System.Windows.Media.VisualTreeHelper.GetParent(o);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Snapshot of ten global settings, each read with 0 or null instead of a step's own value.
        /// Positions 6 to 9 hold the four hardware values, the same positions EditRowParams treats
        /// as hardware in the dialog's values.
        /// </summary>
        static double[] GlobalNow()
        {
            return new double[]
            {
                StepAssembly.DefaultSep(0),
                StepLineArt.StepGapY(null),
                StepLineArt.StepLeadY(null),
                StepLineArt.TagGapY(null),
                StepAssembly.StepDashPeriodMm(0),
                StepAssembly.StepSpanMm(0),
                StepAssembly.StepHwPullMm(0),
                StepAssembly.StepHwFaceOutMm(0),
                StepAssembly.StepHwPreInsMm(0),
                StepAssembly.StepHwFirstGapMm(0)
            };
        }

        /// <summary>
        /// Finds the first step mark on the drawing whose number equals no and splits its key text
        /// on '+', space, tab, '、' and ','. Keys are trimmed and de-duplicated in their original
        /// order, so "A1+B2, A1" gives [A1, B2]. A null db, a non-positive number, no matching mark
        /// or any exception yields an empty list.
        /// </summary>
        static List<string> MarkKeysOf(Database db, int no)
        {
            var K = new List<string>();
            if (db == null || no <= 0) return K;
            try
            {
                List<StepAssembly.StepMark> scanned = StepAssembly.ScanStepsOnDrawing(db);
                if (scanned == null) return K;
                foreach (var mk in scanned)
                {
                    if (mk == null || mk.No != no) continue;
                    string[] toks = (mk.KeysText ?? "").Split(new char[] { '+', ' ', '\t', '、', ',' },
                        StringSplitOptions.RemoveEmptyEntries);
                    foreach (string raw in toks)
                    {
                        string k = raw.Trim();
                        if (k.Length > 0 && !K.Contains(k)) K.Add(k);
                    }
                    // Only the first matching mark is used.
                    break;
                }
            }
            catch { }
            return K;
        }

        /// <summary>
        /// Opens the parameter dialog for one step and stores the overrides in the table. The
        /// checks run in a fixed order before anything is written: open document, guard, busy flag,
        /// readable table.
        /// </summary>
        void EditRowParams(int no, bool done)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { SetTableState("需要先打开 DWG。"); return; }
            if (!ExpiryGuard.Allow()) { SetTableState("插件当前不可用（原因已写在命令行）。"); return; }
            if (_busy) { SetTableState("上一步还没结束 —— 请稍候再点。"); return; }
            StepPlanData plan = StepPlan.LoadStandalone(doc.Database);
            string se = StepPlan.LastReadError ?? "";
            // A read error stops the edit before any save, so a table that failed to load is never
            // overwritten by an empty or partial one.
            if (se.Length > 0) { SetTableState("★ 步骤表读不出来：" + se); return; }
            StepRow existing = plan == null ? null : plan.Find(no);
            string autoNote = "";
            // Unlike PickPiecesOf, a missing row is rebuilt from the marks only when the step is
            // already generated (done).
            if (existing == null && done)
            {
                var K = MarkKeysOf(doc.Database, no);
                if (K.Count > 0)
                {
                    var np = plan ?? new StepPlanData();
                    if (StepPlan.EnsureRowAt(np, no, K, "q1097 按图上标记自动补行") > 0)
                    {
                        if (!StepPlan.SaveStandalone(doc.Database, np))
                        {
                            string be = StepPlan.LastReadError ?? "";
                            SetTableState("★ 想按图上标记给第 " + no + " 步补一行，但**存不进图纸**"
                                + (be.Length > 0 ? "：" + be : "。") + "（本步参数这次设不了；图上别的东西一个字节没改）");
                            return;
                        }
                        plan = np;
                        existing = np.Find(no);
                        autoNote = "★ 第 " + no + " 步原本不在步骤表里 —— 已按**图上标记里的板号**（"
                            + string.Join("+", K.ToArray()) + "）自动补了一行，这一步的参数从此存在这一行上（不用再跑 -5 编表）。\n";
                    }
                }
            }
            if (existing == null)
            {
                SetTableState("第 " + no + " 步既不在步骤表里、图上标记里也没写板号 —— 没法给这一步单独存参数。\n"
                    + "  （表里那一行是参数的落点；板上没有板号时无从建起。出一次这一步的线稿/生成这一步之后，标记里就会写上板号。）");
                return;
            }
            bool hwEditWanted;
            // Null means cancelled. hwEditWanted lets the dialog hand the click over to the
            // hardware step editor instead of a plain cancel.
            var r = StepParamsDialog.Ask(no, existing, done, out hwEditWanted);
            if (r == null)
            {
                if (hwEditWanted) { DoHwStep(no, done); return; }
                SetTableState(autoNote + "第 " + no + " 步的参数：已取消，一个数都没改。");
                return;
            }
            double[] V = r.Vals;
            // Values 6 to 9 are never stored here; they only trigger the warning appended to the
            // final message.
            bool hwTouched = V[6] > 0 || V[7] > 0 || V[8] > 0 || V[9] > 0;
            // Only the first six dialog values go into the row.
            if (!StepPlan.SetOverrides(plan, no, V[0], V[1], V[2], V[3], V[4], V[5]))
            { SetTableState("★ 没找到第 " + no + " 步（表可能刚被别处改过）—— 已刷新，请重看一遍。"); RefreshTable(); return; }
            if (!StepPlan.SaveStandalone(doc.Database, plan))
            {
                string be = StepPlan.LastReadError ?? "";
                SetTableState("★ 保存失败" + (be.Length > 0 ? "：" + be : "。") + "（本次改动没进图纸）");
                return;
            }
            RefreshTable();
            double newSep = V[0];
            // The 1e-9 tolerance keeps floating-point noise from counting as a change.
            bool sepChanged = Math.Abs(newSep - existing.SepMm) > 1e-9;
            // A redo is triggered only for a generated step whose separation changed to a positive
            // value; everything else just reports what was saved.
            if (done && sepChanged && newSep > 0)
            {
                SetTableState(autoNote + "第 " + no + " 步的板距已存进图纸（" + Num(newSep) + " mm）—— 正在按新距离重做这一步…");
                RedoStepWithNewSep(no);
                return;
            }
            SetTableState(autoNote + "第 " + no + " 步的参数已存进图纸（键 LORVITOR_STEPPLAN）。"
                + DescribeRowOverrides(existing)
                + "下一步：照表播放（命令行 -6）走到这一步时就用这几个数；出线稿（命令行 -4，或本页行末「出 线 稿」）时"
                + "行距 / 留白 / 标记间距 也按它走。"
                + (hwTouched
                    ? "★ 注意：你刚才在「五金拉出距离」/「大面外移距离」/「前置步杆未到位」/「第一步与模型间距」那几格里填了数，这些数没有存进这一步 —— 它们是本机设置（管「怎么画」），不属于「这一步怎么装」，所以不进图纸的步骤表。要改它们：到【参 数】页改那几格（对所有步生效）。"
                    : ""));
        }

        /// <summary>
        /// Lets the user choose which physical panels stand for each of the step's keys when
        /// several panels share a key, and stores the choice as handle pins on the row. A missing
        /// row is rebuilt from the marks whether or not the step is done.
        /// </summary>
        void PickPiecesOf(int no, bool done)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { SetTableState("需要先打开 DWG。"); return; }
            if (!ExpiryGuard.Allow()) { SetTableState("插件当前不可用（原因已写在命令行）。"); return; }
            if (_busy) { SetTableState("上一步还没结束 —— 请稍候再点编号。"); return; }
            Database db = doc.Database;
            StepPlanData plan = StepPlan.LoadStandalone(db);
            string se = StepPlan.LastReadError ?? "";
            if (se.Length > 0) { SetTableState("★ 步骤表读不出来：" + se); return; }
            StepRow row = plan == null ? null : plan.Find(no);
            string autoNote = "";
            if (row == null)
            {
                var K = MarkKeysOf(db, no);
                if (K.Count > 0)
                {
                    var np = plan ?? new StepPlanData();
                    if (StepPlan.EnsureRowAt(np, no, K, "q1106 选件时自动补行") > 0)
                    {
                        if (!StepPlan.SaveStandalone(db, np))
                        { SetTableState("★ 想按图上标记给第 " + no + " 步补一行，但**存不进图纸**（本次一个字节都没改）。"); return; }
                        plan = np; row = np.Find(no);
                        autoNote = "★ 第 " + no + " 步原本不在步骤表里 —— 已按图上标记里的板号自动补了一行。\n";
                    }
                }
            }
            // A row without keys cannot be mapped to panels, so that case stops here just like a
            // missing row.
            if (row == null || row.Keys == null || row.Keys.Count == 0)
            {
                SetTableState("第 " + no + " 步没有板号（表里没有、图上标记也没写）—— 没法选件。\n  先「生成这一步」或出一次线稿，标记里就会写上板号。");
                return;
            }
            List<StepAssembly.PanelInfo> panels = new List<StepAssembly.PanelInfo>();
            try
            {
                // The model scan runs in its own transaction, which is committed and closed before
                // the dialog opens.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    StepAssembly.ScanResult scan = StepAssembly.Scan(db, tr, doc.Editor);
                    if (scan != null && scan.Panels != null) panels = scan.Panels;
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                SetTableState("★ 扫模型失败：" + ex.Message + "（本次一个字节都没改）");
                return;
            }
            var pieces = new List<StepPiecesDialog.Piece>();
            int sharedTot = 0;
            foreach (string kTxt in row.Keys)
            {
                var go = new List<StepAssembly.PanelInfo>();
                foreach (StepAssembly.PanelInfo p in panels)
                    if (StepAssembly.KeyEq(p.Key, kTxt)) go.Add(p);
                if (go.Count == 0) continue;
                // Orders panels by bounding-box centre X, then Y, then handle text, so the 1-based
                // Index shown for each piece is stable. Centres within 1e-6 count as equal: for
                // (100, 0) and (100.0000001, 50) the X values tie and Y decides.
                go.Sort(delegate(StepAssembly.PanelInfo a, StepAssembly.PanelInfo b)
                {
                    double xa = (a.Min.X + a.Max.X) * 0.5, xb = (b.Min.X + b.Max.X) * 0.5;
                    if (Math.Abs(xa - xb) > 1e-6) return xa.CompareTo(xb);
                    double ya = (a.Min.Y + a.Max.Y) * 0.5, yb = (b.Min.Y + b.Max.Y) * 0.5;
                    if (Math.Abs(ya - yb) > 1e-6) return ya.CompareTo(yb);
                    string ha = "", hb = "";
                    try { ha = a.Id.Handle.ToString(); } catch { }
                    try { hb = b.Id.Handle.ToString(); } catch { }
                    return string.CompareOrdinal(ha, hb);
                });
                // sharedTot counts keys that match more than one panel, which is the case the
                // dialog exists for.
                if (go.Count > 1) sharedTot++;
                // A piece starts checked when its handle is already pinned for this key. A piece
                // whose handle could not be read has an empty handle, so it is never pre-checked
                // and never saved.
                List<string> cur = row.PinsOf(kTxt);
                for (int i = 0; i < go.Count; i++)
                {
                    string h = "";
                    try { h = go[i].Id.Handle.ToString(); } catch { }
                    var pc = new StepPiecesDialog.Piece();
                    pc.Key = kTxt;
                    pc.Handle = h;
                    pc.Index = i + 1;
                    pc.Count = go.Count;
                    pc.Cx = (go[i].Min.X + go[i].Max.X) * 0.5;
                    pc.Cy = (go[i].Min.Y + go[i].Max.Y) * 0.5;
                    pc.Checked = h.Length > 0 && cur.Contains(h);
                    pieces.Add(pc);
                }
            }
            if (pieces.Count == 0)
            {
                SetTableState("这一行的编号在**模型里一块都找不到**（图上标记写着、模型已经改了？）—— 没法选件。");
                return;
            }
            List<StepPiecesDialog.Piece> r = StepPiecesDialog.Ask(no, pieces, sharedTot);
            if (r == null) { SetTableState(autoNote + "第 " + no + " 步的选件：已取消，一个字节都没改。"); return; }
            int setK = 0, setN = 0;
            // SetPins runs for every key, including those left with no pick. setK counts keys that
            // got at least one piece, and setN counts the pieces.
            foreach (string kTxt in row.Keys)
            {
                List<string> picked = new List<string>();
                foreach (StepPiecesDialog.Piece pc in r)
                    if (StepAssembly.KeyEq(pc.Key, kTxt) && pc.Checked && pc.Handle.Length > 0)
                        picked.Add(pc.Handle);
                if (StepPlan.SetPins(plan, no, kTxt, picked))
                { if (picked.Count > 0) { setK++; setN += picked.Count; } }
            }
            if (!StepPlan.SaveStandalone(db, plan))
            {
                string be = StepPlan.LastReadError ?? "";
                SetTableState("★ 选件保存失败" + (be.Length > 0 ? "：" + be : "。") + "（本次改动没进图纸）");
                return;
            }
            RefreshTable();
            // For 3 keys where 2 received 3 pieces in total, the message reports 2 keys with 3
            // pieces and 1 key left unpinned.
            int allK = row.Keys.Count;
            string msg = autoNote + "第 " + no + " 步的选件已存进图纸："
                + setK + " 个编号指定了件（共 " + setN + " 件）"
                + (setK < allK ? "，其余 " + (allK - setK) + " 个编号**没指定**（系统按编号挑一块）" : "") + "。\n";
            // For a generated step the new pins take effect only through a redo; otherwise they
            // apply the next time the step is generated.
            if (done)
            {
                SetTableState(msg + "正在按新的选件重做第 " + no + " 步…");
                RedoStepWithNewSep(no);
                return;
            }
            SetTableState(msg + "下一步「生成这一步」就会按你勾的装。");
        }

        /// <summary>
        /// Rebuilds one generated step using the separation and pins now in the table. The hardware
        /// and pre-step options are read from the panel before the action starts and captured for
        /// the delegate. The erase and the rebuild share one transaction under a document lock, so
        /// a failed rebuild aborts and leaves the old products untouched.
        /// </summary>
        void RedoStepWithNewSep(int no)
        {
            if (_busy)
            {
                SetTableState("板距已存好，但上一步还没结束 —— 等它完了再点一次「板 距」就会重做。");
                return;
            }
            var hwSel = ReadHwNew();
            var hwPick = ReadHwPick();
            bool preStep = _chkPre != null && _chkPre.IsChecked == true;
            RunAction("按新板距重做第 " + no + " 步", delegate(Document doc)
            {
                Database db = doc.Database;
                Editor ed = doc.Editor;
                // The plan is reloaded inside the action so it sees the separation or pins that
                // were just saved.
                StepPlanData plan = StepPlan.LoadStandalone(db);
                StepRow r = plan == null ? null : plan.Find(no);
                if (r == null || r.Keys == null || r.Keys.Count == 0)
                    return "★ 板距已存进图纸，但这一步在表里没有板号 —— 没法自动重做。（重做要按表里的编号重新挑板，表里没有就无从挑起。）";
                string[] keys = r.Keys.ToArray();
                // DefaultSep turns the row's stored separation into the effective value; the same
                // call with 0 is what GlobalNow reads as the global value.
                double sp = StepAssembly.DefaultSep(r.SepMm);
                int lastStep = 0;
                // lastStep is used only in the message for a step that had no products before.
                try { lastStep = StepAssembly.MaxStepOnDrawing(db); } catch { lastStep = 0; }
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    double rminX = 0, rmaxX = 0, rminY = 0, rmaxY = 0;
                    bool rbox = false;
                    // The old products' bounding box gives the centre passed to BuildStepDemo so
                    // the rebuilt group stays in place. When there was no box, oldCenter stays
                    // null.
                    try { rbox = StepAssembly.StepProductBox(db, tr, no, out rminX, out rmaxX, out rminY, out rmaxY); }
                    catch { rbox = false; }
                    bool bxLetter = true;
                    try { bxLetter = PluginSettings.StepLayoutX; } catch { bxLetter = true; }
                    Point3d? oldCenter = null;
                    if (rbox) oldCenter = new Point3d((rminX + rmaxX) * 0.5, (rminY + rmaxY) * 0.5, 0);
                    string conflictNote = "";
                    // Conflicting steps are collected before the erase, while the drawing still
                    // shows the current state.
                    try { conflictNote = ConflictStepsText(db, tr, no, keys); }
                    catch { conflictNote = ""; }
                    int erased = 0;
                    // If the erase throws, the method returns without committing, so the
                    // transaction is disposed and nothing changes.
                    try { erased = StepAssembly.EraseStepProducts(db, tr, no); }
                    catch (Exception ex)
                    { return "擦第 " + no + " 步的旧产物失败：" + ex.Message + "（这次一个字节都没改，板距已经存好了）"; }
                    StepAssembly.ScanResult scan = StepAssembly.Scan(db, tr, ed);
                    StepAssembly.DemoResult res = StepAssembly.BuildStepDemo(db, tr, scan, keys, sp, null, r,
                        hwSel, hwPick, preStep, no, oldCenter);
                    string rotNote = ReplayRot(db, tr, no, r);
                    // Without copies the abort also undoes the erase above, which is why the old
                    // products are still present.
                    if (!res.Found || res.Copies <= 0)
                    {
                        try { tr.Abort(); } catch { }
                        try { ed.Regen(); } catch { }
                        return "★ 第 " + no + " 步**没有重做** —— 它的旧产物原样还在（图上第 " + no + " 步一个字节都没动）。\n"
                            + "按 " + Num(sp) + " mm 重新生成时没成功，下面这段说原因：\n"
                            + (conflictNote.Length > 0
                                ? "★ 多半是这个原因 —— " + conflictNote + "。\n"
                                  + "  这几块板已经被算作「装过了」⇒ 再重做第 " + no + " 步时，它们之间的贴合面会被整批跳过、判不出可分离的关系。\n"
                                  + "  处置：先把上面那几步删掉（或改成不含这几块板），再回来重做这一步。\n"
                                : "")
                            + "板距 " + Num(sp) + " mm 已经存进步骤表了 —— 这一步只是没按新距离重画。\n"
                            + StepAssembly.DemoReport(res, sp);
                    }
                    // Commit only after a successful rebuild, so the erase and the new products
                    // form a single change.
                    tr.Commit();
                    try { ed.Regen(); } catch { }
                    // A nonzero Pinned means the group was re-centred on its old position; the
                    // alignment shift is mentioned only above 0.05 mm.
                    return "第 " + no + " 步已按新板距重做：擦掉旧产物 " + erased + " 个，按 " + Num(sp) + " mm 重新生成了一次（按 U 可整批撤回）。\n"
                        + (res.Pinned != 0
                            ? "★ 原位重做：这一组仍以**原来的位置**为中心（"
                              + (bxLetter ? "左右" : "上下") + "各长/缩一半），图上第 " + no + " 步以外的产物**一个字节都没动**"
                              + (Math.Abs(res.PinShift) > 0.05 ? "（对齐原中心时整体补了 " + Num(res.PinShift) + " mm）" : "") + "。\n"
                            : "★ 图上本来就没有第 " + no + " 步的产物（还没生成过）"
                              + "⇒ 按新板距接了新的一步，落位排在第 " + lastStep + " 步后面。\n")
                        + StepAssembly.DemoReport(res, sp) + (rotNote.Length > 0 ? "\n" + rotNote : "");
                }
            });
        }

        /// <summary>
        /// Describes other done steps that already use this step's keys. A step holding all keys is
        /// always listed, while partial overlaps are capped at three. With keys [A, B], step 2
        /// holding A and B counts as whole and step 3 holding only A counts as partial. Any failure
        /// or empty input gives "".
        /// </summary>
        static string ConflictStepsText(Database db, Transaction tr, int no, string[] keys)
        {
            if (db == null || tr == null || keys == null || keys.Length == 0) return "";
            List<StepAssembly.DoneStep> done;
            try { done = StepAssembly.DoneSteps(db, tr); }
            catch { return ""; }
            if (done == null || done.Count == 0) return "";
            string whole = "", partial = "";
            int partN = 0;
            foreach (StepAssembly.DoneStep ds in done)
            {
                // The step being redone and unnumbered entries are ignored.
                if (ds == null || ds.No <= 0 || ds.No == no) continue;
                List<string> hit = new List<string>();
                foreach (string k in keys)
                    if (ds.HasKey(k)) hit.Add(k);
                if (hit.Count == 0) continue;
                if (hit.Count == keys.Length)
                {
                    if (whole.Length > 0) whole += "；";
                    whole += "第 " + ds.No + " 步把这一步的 " + keys.Length + " 块板全装过一遍（" + string.Join("+", hit.ToArray()) + "）";
                }
                else if (partN < 3)
                {
                    if (partial.Length > 0) partial += "；";
                    partial += "第 " + ds.No + " 步用了其中的 " + string.Join("+", hit.ToArray());
                    partN++;
                }
            }
            if (whole.Length == 0 && partial.Length == 0) return "";
            if (whole.Length == 0) return partial;
            if (partial.Length == 0) return whole;
            return whole + "；另外 " + partial;
        }

        /// <summary>
        /// Lists each override; a value of 0 or less is shown as following the global setting,
        /// matching the "&gt; 0 means set" rule used throughout.
        /// </summary>
        static string DescribeRowOverrides(StepRow r)
        {
            if (r == null) return "";
            var sb = new StringBuilder();
            sb.Append("  本步参数：分离距离 ");
            sb.Append(r.SepMm > 0 ? Num(r.SepMm) + " mm（本步）" : "跟全局");
            sb.Append("；线稿行距 ");
            sb.Append(r.GapYMm > 0 ? Num(r.GapYMm) + " mm（本步）" : "跟全局");
            sb.Append("；线稿留白 ");
            sb.Append(r.LeadYMm > 0 ? Num(r.LeadYMm) + " mm（本步）" : "跟全局");
            sb.Append("；标记间距 ");
            sb.Append(r.TagGapYMm > 0 ? Num(r.TagGapYMm) + " mm（本步）" : "跟全局");
            sb.Append("；虚线周期 ");
            sb.Append(r.DashMm > 0 ? Num(r.DashMm) + " mm（本步）" : "跟全局");
            sb.Append("。");
            return sb.ToString();
        }

        /// <summary>
        /// Null-safe and exception-safe, so status updates can be called from any path, including
        /// error paths.
        /// </summary>
        void SetTableState(string s)
        {
            try { if (_tblState != null) _tblState.Text = s; }
            catch { }
        }

        /// <summary>
        /// Builds the boards page and assigns _bdState and _bdHost, which SetBdState and the
        /// row-building code rely on; before this runs, SetBdState does nothing. Horizontal
        /// scrolling is disabled so the long help text wraps to the palette width.
        /// </summary>
        FrameworkElement BuildBoardsPage()
        {
            var root = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            root.Children.Add(LorvitorPaletteKit.SectionHeader("板  件",
                "全图纸已经定义过的板件（判据与「板件定义」完全一致：带 PELTAREN_3D 元数据 + 有编号）。按编号列出，一行一号；同号有好几块会在后面写清件数。\n"
                + "点一行：模型里这一号的板全部实心 + 每块一个亮黄外框、其余板半透，方便在柜体里认出是哪一块。\n"
                + "在模型里点板：对应行跟着选中（多选、框选都认）。\n"
                + "黄框与半透都只是临时显示状态：切页、关面板、在图上按 Esc 都会自动恢复，绝不动你的图。\n"
                + "板件只在这里看；要改编号 / 工艺名 / 材料，仍去「板件定义」。\n"
                + "⚠ 别和「板件定义」面板同时开着做高亮 —— 两边共用同一套黄框机制，后动的一方会接管。",
                null, 12.5));
            var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 4, 0, 0) };
            bar.Children.Add(MakeBtn("刷 新", 62, delegate { RefreshBoards(); }));
            bar.Children.Add(MakeActBtn("取 消 高 亮", 92, delegate { ClearBoardFocus(false); }));
            bar.Children.Add(LorvitorPaletteKit.HelpIcon(
                "「刷 新」= 重新扫一遍全图纸。刚在「板件定义」里编过号，按一下就能看到。\n"
                + "「取 消 高 亮」= 删掉黄框、所有板恢复不透明（和你在图上按 Esc 一个效果）。"));
            root.Children.Add(bar);
            _bdState = new TextBlock
            {
                FontSize = 11.5,
                Margin = new System.Windows.Thickness(2, 6, 0, 6),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText)
            };
            root.Children.Add(_bdState);
            _bdHost = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            root.Children.Add(_bdHost);
            var sv = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            sv.Content = root;
            return sv;
        }

        void SetBdState(string s)
        {
            try { if (_bdState != null) _bdState.Text = s ?? ""; }
            catch { }
        }

        /// <summary>
        /// Kinds are the rows and pieces are the sum of each row's Ids. Rows with 3 and 1 ids give
        /// 2 kinds and 4 pieces.
        /// </summary>
        string BdSummary()
        {
            int n = 0;
            for (int i = 0; i < _bdRows.Count; i++) n += _bdRows[i].Ids.Count;
            return "全图纸已定义 " + _bdRows.Count + " 种 / 共 " + n + " 块板（按编号排）。点一行就在模型里认出来。";
        }

        /// <summary>
        /// The plan note is added on its own line only when it is non-empty.
        /// </summary>
        void SetBdSummary()
        {
            SetBdState(BdSummary() + (_bdPlanNote.Length > 0 ? "\n" + _bdPlanNote : ""));
        }

        /// <summary>
        /// Empty or null input shows "—". Otherwise the key goes through the shared key formatter,
        /// falling back to the raw text when that returns empty or throws.
        /// </summary>
        static string KeyOf(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "—";
            try
            {
                string txt = StepAssembly.FormatKeys(new List<string> { raw }, "+");
                return txt.Length > 0 ? txt : raw;
            }
            catch { return raw; }
        }

        /// <summary>
        /// Adds the " · " separator only between items, never before the first.
        /// </summary>
        static void Dot(StringBuilder sb) { if (sb.Length > 0) sb.Append(" · "); }
    }
}
