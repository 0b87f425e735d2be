/*
 * Places hole blocks in a 3D AutoCAD drawing and hosts the hole-row timeline palette. The
 * single-hole command runs twice per placement. The first run opens an option palette whose Place
 * button hides it, sets a one-shot intent flag and queues the same command. The second run exports
 * the palette's parameters, and PlaceHoleCore builds the hole block, then loops through point
 * prompts that depend on the hole kind, inserting each hole inside one transaction. The hole-row
 * command builds a new timeline dialog, hosts it beside a template-library page in a two-tab
 * palette, and turns the dialog's requests into queued commands through QueueHoleRowCmd, which
 * refuses while another command is active. Static fields shared across calls hold the palettes,
 * the dialogs and the lists of transient preview graphics, which the clear helpers erase and
 * dispose.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Peltaren.Services;
using static Peltaren.Commands3D.WpfPanels;

namespace Peltaren
{
    // ─────────────────────────────────────────────────────────────────────
    //  PELTAREN_3D_HOLE
    //   单孔放置：在选项面板选好孔规格后，按孔类型（直孔 / 三合一 / 木塞 /
    //   沉孔等）生成孔块，逐个择点与方向插入；之后运行『批量打孔』炸开并减孔。
    //  PELTAREN_3D_HOLEROW
    //   排孔时间轴面板（含模板库页）。
    // ─────────────────────────────────────────────────────────────────────
    public partial class Commands3D
    {
        /// <summary>单孔入口：首次运行打开孔规格选择面板；面板上点「放  置」后
        /// 经命令队列再次进入本命令，按孔类型逐个择点放孔，Esc 结束后回到面板。</summary>
        [CommandMethod("PELTAREN_3D_HOLE")]
        public void PlaceHole()
        {
            // The guards run before any panel code. With no active document, or when the
            // ExpiryGuard check refuses, the command ends without writing any message.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }
            if (!Services.ExpiryGuard.Allow())
            {
                return;
            }
            PlaceHoleWithPanel(doc);
        }

        // 面板（WPF）只在这一层碰：命令本身在没有 WPF 的地方也能走到授权检查。
        private void PlaceHoleWithPanel(Document doc)
        {
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // Focus goes back to the drawing view because this command is usually started from a
            // palette button. A failure here is ignored so the command still proceeds.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            // The intent flag is read and cleared in one step, so it acts once. A Place click sets
            // it and queues this command, and that run places holes. A later run typed by hand
            // sees false and only opens the panel. A null dialog also falls back to opening the
            // panel, since there are then no parameters to export.
            bool placeIntent = _holePlaceIntent;
            _holePlaceIntent = false;
            if (!placeIntent || _holeSelDlg == null)
            {
                ShowHoleSelectPanel();
                ed.WriteMessage("\n已打开「单孔放置」面板 —— 选好孔规格后点面板上的「放  置」即可进图放孔。");
                return;
            }

            // The current panel values are copied into a key/value dictionary. PlaceHoleCore reads
            // the Kind key and, for wood plugs, the two depth keys from it.
            Dictionary<string, object> dict = _holeSelDlg.ExportCurrentParams();
            // 收工还原：放孔后回到本面板，随时换规格再放（尺寸为 0 没落孔时不还原）。
            if (PlaceHoleCore(doc, dict)) RestoreHolePanel();
        }

        /// <summary>单孔放置的主体（面板给出孔型与参数之后）：建孔块，逐个择点插入；没建成孔块时返回 false。</summary>
        public bool PlaceHoleCore(Document doc, Dictionary<string, object> dict)
        {
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // The lock and the single transaction span the whole placement loop, so every hole
            // inserted before Esc is committed together once the loop ends.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // A missing Kind key falls back to a straight hole. A present key must hold a
                // HoleKind value, or the unboxing cast throws.
                HoleLibrary.HoleKind kind = dict.ContainsKey("Kind")
                    ? (HoleLibrary.HoleKind)dict["Kind"]
                    : HoleLibrary.HoleKind.Straight;

                double diameter, plugDiameter, coreDia;
                // BuildHoleBlock returns the block name and, through the out parameters, diameters
                // that the summary messages quote.
                string holeName = BuildHoleBlock(ed, db, tr, dict, kind,
                    out diameter, out plugDiameter, out coreDia);
                // An empty name means a size of 0 left nothing to build. The transaction is still
                // committed, and false is returned so the caller does not restore the panel.
                if (string.IsNullOrEmpty(holeName))
                {
                    tr.Commit();
                    ed.WriteMessage("\n这一段尺寸填了 0（＝不打这一段），本次没有落孔。把该尺寸改回正数即可继续放置。");
                    try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                    return false;
                }
                try { ed.Regen(); } catch { }

                int count = 0;
                // The preview list and the stage fields are shared instance state. They are reset
                // here and again at the start of every pass, so nothing from a previous hole
                // carries into the next prompt.
                _holePreview = new List<Autodesk.AutoCAD.GraphicsInterface.Drawable>();
                _holePhase = 0;
                _holeG1Pt = null;
                _holeG2Pt = null;
                PointMonitorEventHandler holeMon = new PointMonitorEventHandler(HoleMon);
                // Each pass places at most one hole: a base point, then one direction point, or
                // two for a minifix. Cancel at any prompt ends the loop. Any other non-OK status
                // restarts from the base-point prompt without counting a hole.
                while (true)
                {
                    _holePhase = 0;
                    _holeG1Pt = null;
                    _holeG2Pt = null;
                    // The point monitor is attached only for the span of each GetPoint and
                    // detached right after it. No subscription therefore survives when the loop
                    // leaves through break or continue.
                    ed.PointMonitor += holeMon;
                    PromptPointOptions ppo;
                    if (kind == HoleLibrary.HoleKind.Minifix)
                    {
                        ppo = new PromptPointOptions(
                            "\n三合一基点（锁柄孔与邻板孔交接处，即两块板连接面/杆孔与邻板孔接口）: ");
                    }
                    else if (kind == HoleLibrary.HoleKind.WoodPlug)
                    {
                        ppo = new PromptPointOptions(
                            "\n木塞基点（两段相接处，即两板交界处）: ");
                    }
                    else if (kind == HoleLibrary.HoleKind.Counterbore)
                    {
                        ppo = new PromptPointOptions(
                            "\n沉孔基点（两段相接处，即本板背面/内孔出口、两块板连接面）: ");
                    }
                    else
                    {
                        ppo = new PromptPointOptions("\n孔中心点（捕捉板面，即端面圆心）: ");
                    }
                    PromptPointResult ppr = ed.GetPoint(ppo);
                    ed.PointMonitor -= holeMon;
                    // The placement preview is cleared after every prompt, whatever the prompt's
                    // result was.
                    HoleClearPlacePreview();
                    if (ppr.Status == PromptStatus.Cancel)
                    {
                        break;
                    }
                    if (ppr.Status != PromptStatus.OK)
                    {
                        continue;
                    }

                    // The base point is stored in the shared field before any direction prompt.
                    // The stage number is raised for each later prompt, so the shared state always
                    // names the prompt that is open.
                    _holeG1Pt = ppr.Value;
                    if (kind == HoleLibrary.HoleKind.Minifix)
                    {
                        // A minifix needs two directions from the same base point. The rod
                        // direction becomes the long X direction and the lock-face direction
                        // becomes the face Y direction. Stages 1 and 2 mark which of the two
                        // prompts is open.
                        _holePhase = 1;
                        _holeG2Pt = null;
                        ed.PointMonitor += holeMon;
                        PromptPointResult ppr1 = ed.GetPoint(new PromptPointOptions(
                            "\n杆孔方向（从基点指向锁扣侧，即连接杆伸入本板方向）: ")
                        { BasePoint = ppr.Value, UseBasePoint = true });
                        ed.PointMonitor -= holeMon;
                        HoleClearPlacePreview();
                        if (ppr1.Status == PromptStatus.Cancel)
                        {
                            break;
                        }
                        if (ppr1.Status != PromptStatus.OK)
                        {
                            continue;
                        }
                        _holeG2Pt = ppr1.Value;

                        _holePhase = 2;
                        ed.PointMonitor += holeMon;
                        PromptPointResult ppr2 = ed.GetPoint(new PromptPointOptions(
                            "\n锁扣方向（光标指向=锁扣正面，即与板面平齐的开口面）: ")
                        { BasePoint = ppr.Value, UseBasePoint = true });
                        ed.PointMonitor -= holeMon;
                        HoleClearPlacePreview();
                        if (ppr2.Status == PromptStatus.Cancel)
                        {
                            break;
                        }
                        if (ppr2.Status != PromptStatus.OK)
                        {
                            continue;
                        }

                        // Example: base (0,0,0), rod point (50,0,0) and face point (0,0,10) give
                        // longXDir (1,0,0) and faceYDir (0,0,1). The face direction is passed
                        // exactly as picked, and nothing here forces it to be perpendicular to the
                        // rod.
                        Vector3d axisLen = ppr1.Value - ppr.Value;
                        Vector3d longXDir = axisLen.GetNormal();
                        Vector3d faceYDir = (ppr2.Value - ppr.Value).GetNormal();
                        // A direction point on top of the base point gives no usable axis. That
                        // hole is skipped, and the loop asks for a new base point.
                        if (faceYDir.Length < 1e-6 || longXDir.Length < 1e-6)
                        {
                            continue;
                        }
                        // The argument order is face direction first and rod direction second.
                        HoleLibrary.InsertHole(db, tr, holeName,
                            ppr.Value, faceYDir, longXDir);
                    }
                    else if (kind == HoleLibrary.HoleKind.WoodPlug)
                    {
                        // Wood plug, counterbore and the remaining kinds need only one direction:
                        // the hole axis from the base point toward the picked point.
                        _holePhase = 1;
                        ed.PointMonitor += holeMon;
                        PromptPointResult pprW = ed.GetPoint(new PromptPointOptions(
                            "\n木塞方向（指向远端板）: ") { BasePoint = ppr.Value, UseBasePoint = true });
                        ed.PointMonitor -= holeMon;
                        HoleClearPlacePreview();
                        if (pprW.Status == PromptStatus.Cancel)
                        {
                            break;
                        }
                        if (pprW.Status != PromptStatus.OK)
                        {
                            continue;
                        }
                        Vector3d axW = (pprW.Value - ppr.Value).GetNormal();
                        if (axW.Length < 1e-6)
                        {
                            continue;
                        }
                        // A zero vector fills the second direction slot, because the single-axis
                        // kinds supply no branch direction.
                        HoleLibrary.InsertHole(db, tr, holeName, ppr.Value, axW, new Vector3d(0, 0, 0));
                    }
                    else if (kind == HoleLibrary.HoleKind.Counterbore)
                    {
                        _holePhase = 1;
                        ed.PointMonitor += holeMon;
                        PromptPointResult pprC = ed.GetPoint(new PromptPointOptions(
                            "\n沉孔方向（指向板内，从板面穿过本板到邻板；基点已在本板背面相接处）: ")
                        { BasePoint = ppr.Value, UseBasePoint = true });
                        ed.PointMonitor -= holeMon;
                        HoleClearPlacePreview();
                        if (pprC.Status == PromptStatus.Cancel)
                        {
                            break;
                        }
                        if (pprC.Status != PromptStatus.OK)
                        {
                            continue;
                        }
                        Vector3d axC = (pprC.Value - ppr.Value).GetNormal();
                        if (axC.Length < 1e-6)
                        {
                            continue;
                        }
                        HoleLibrary.InsertHole(db, tr, holeName, ppr.Value, axC, new Vector3d(0, 0, 0));
                    }
                    else
                    {
                        // Straight holes, hinge cups, dowels, shelf pins and any other kinds share
                        // this single-axis branch. Here they differ only in the block they insert,
                        // and later in the summary message.
                        _holePhase = 1;
                        ed.PointMonitor += holeMon;
                        PromptPointResult ppr1 = ed.GetPoint(new PromptPointOptions("\n孔轴方向（指向板内）: ")
                        { BasePoint = ppr.Value, UseBasePoint = true });
                        ed.PointMonitor -= holeMon;
                        HoleClearPlacePreview();
                        if (ppr1.Status == PromptStatus.Cancel)
                        {
                            break;
                        }
                        if (ppr1.Status != PromptStatus.OK)
                        {
                            continue;
                        }
                        Vector3d axisDir = (ppr1.Value - ppr.Value).GetNormal();
                        if (axisDir.Length < 1e-6)
                        {
                            continue;
                        }
                        HoleLibrary.InsertHole(db, tr, holeName, ppr.Value, axisDir, new Vector3d(0, 0, 0));
                    }
                    // The count rises only after an insert. Skipped and restarted passes leave it
                    // unchanged.
                    count++;
                }

                // Committing after the loop keeps every hole placed before Esc.
                tr.Commit();
                if (count > 0)
                {
                    if (kind == HoleLibrary.HoleKind.Minifix)
                    {
                        ed.WriteMessage(
                            $"\n已放置 {count} 组组合器孔：L 形孔（本板）+ 另一块板杆安装孔（反方向10mm，Ø{diameter:F0}）。" +
                            "运行『批量打孔』自动炸开并减孔。");
                    }
                    else if (kind == HoleLibrary.HoleKind.WoodPlug)
                    {
                        // The depths are read only for this message and default to 10 and 20 when
                        // the keys are absent.
                        double nd = dict.ContainsKey("WpNearDepth") ? (double)dict["WpNearDepth"] : 10.0;
                        double fd = dict.ContainsKey("WpFarDepth") ? (double)dict["WpFarDepth"] : 20.0;
                        ed.WriteMessage(
                            $"\n已放置 {count} 组木塞孔：近板{nd:F0}mm + 远端板{fd:F0}mm（Ø{plugDiameter:F0}）。" +
                            "运行『批量打孔』自动炸开并减孔。");
                    }
                    else if (kind == HoleLibrary.HoleKind.Counterbore)
                    {
                        ed.WriteMessage(
                            $"\n已放置 {count} 组沉孔：第一段（外沉孔+内孔通孔）+ 第二段同心圆柱（同方向）。" +
                            "运行『批量打孔』自动炸开并减孔。");
                    }
                    else if (kind == HoleLibrary.HoleKind.HingeCup)
                    {
                        ed.WriteMessage(
                            $"\n已放置 {count} 组门铰孔：杯孔 + 两侧对称 2 个螺丝孔（同一面，共 3 段圆柱）。" +
                            "运行『批量打孔』自动炸开并减孔。");
                    }
                    else if (kind == HoleLibrary.HoleKind.Dowel)
                    {
                        // For dowel, shelf-pin and generic kinds, DescribeBlock supplies the
                        // bracketed text, which is derived from the block name.
                        ed.WriteMessage(
                            $"\n已放置 {count} 个木销孔（{HoleLibrary.DescribeBlock(holeName)}）。" +
                            "运行『批量打孔』自动炸开并减孔。");
                    }
                    else if (kind == HoleLibrary.HoleKind.ShelfPin
                             || kind == HoleLibrary.HoleKind.ShelfPinBlind)
                    {
                        ed.WriteMessage(
                            $"\n已放置 {count} 个活动层板孔（{HoleLibrary.DescribeBlock(holeName)}）。" +
                            "运行『批量打孔』自动炸开并减孔。");
                    }
                    else
                    {
                        ed.WriteMessage(
                            $"\n已放置 {count} 个孔（{HoleLibrary.DescribeBlock(holeName)}）。" +
                            "运行『批量打孔』自动炸开并减孔。");
                    }
                }
                else
                {
                    ed.WriteMessage("\n未放置孔。");
                }
            }

            try { ed.Regen(); } catch { }
            // True is returned even when Esc came before any hole was placed, so the caller
            // restores the panel in that case too. Only the empty-name path returns false.
            return true;
        }

        // ─── 孔参数选择面板（LorvitorPalette）──

        /// <summary>显示单孔选项面板（首次创建）。</summary>
        private static void ShowHoleSelectPanel()
        {
            // The dialog and its palette are created once, keyed on the palette field. Later calls
            // only show the existing palette, so the same dialog instance is reused.
            if (_holeSelPs == null)
            {
                _holeSelDlg = new HoleSelectDialog();
                // Place is routed through HolePlaceFromPanel. Cancel only hides the palette and
                // clears no state.
                _holeSelDlg.Confirmed += HolePlaceFromPanel;
                _holeSelDlg.Cancelled += () =>
                {
                    Palette.LorvitorPaletteKit.Hide(_holeSelPs);
                };
                _holeSelPs = Palette.LorvitorPaletteKit.Create(
                    "单孔放置", "PELTAREN_3D_HOLE_PANEL", HoleSelPsGuid,
                    _holeSelDlg, 820, 560, 520, 320);
            }
            Palette.LorvitorPaletteKit.Show(_holeSelPs, true);
        }

        /// <summary>单孔选项面板「放  置」：隐藏面板、置放置意图，再经命令队列异步执行
        /// PELTAREN_3D_HOLE；排队失败时撤销意图并还原面板。</summary>
        private static void HolePlaceFromPanel()
        {
            // The panel hides first so it is out of the way while points are picked in the
            // drawing. The flag must be set before queuing, because the queued command reads it
            // when it runs. If queuing fails, for example because another command is active, the
            // flag is cleared so a later manual run does not place holes, and the panel is shown
            // again.
            Palette.LorvitorPaletteKit.Hide(_holeSelPs);
            _holePlaceIntent = true;
            if (!QueueHoleRowCmd("PELTAREN_3D_HOLE"))
            {
                _holePlaceIntent = false;
                try { RestoreHolePanel(); } catch { }
            }
        }

        /// <summary>重新显示单孔选项面板。</summary>
        private static void RestoreHolePanel()
        {
            try
            {
                // Failures while showing are swallowed, so PlaceHoleWithPanel cannot fail after
                // its holes are already committed.
                if (_holeSelPs != null)
                {
                    Palette.LorvitorPaletteKit.Show(_holeSelPs, false);
                }
            }
            catch
            {
            }
        }

        // ─── PELTAREN_3D_HOLEROW：排孔时间轴面板 ──────────────────────────
        // 用 ElementHost 承载 HoleTimelineDialog（WPF）
        [CommandMethod("PELTAREN_3D_HOLEROW")]
        public void PlaceHoleRow()
        {

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }
            if (!Services.ExpiryGuard.Allow())
            {
                return;
            }
            // 开场先擦上一轮残留的预览。
            try { HoleClearPreview(); } catch { }

            // Each run builds a new dialog and a new preview list. EnsureHolePalette reuses the
            // palette built by the first run and only swaps in this dialog.
            HoleTimelineDialog dlg = new HoleTimelineDialog();
            _holerowDlg = dlg;
            _holerowPreview = new List<Autodesk.AutoCAD.GraphicsInterface.Drawable>();
            // The three pick requests hide the palette and queue a separate pick command, so the
            // picking runs in a command of its own rather than inside the palette event. Confirm
            // and preview refresh are queued without hiding the panel. Cancel and draft reset run
            // directly.
            dlg.PickMidlineRequested += () =>
            {
                HideHoleRowPanel();
                QueueHoleRowCmd("LORVITOR_3D_HOLEMID");
            };
            dlg.PickHoleAxisRequested += () =>
            {
                HideHoleRowPanel();
                QueueHoleRowCmd("LORVITOR_3D_HOLEAXIS");
            };
            dlg.PickLockAxisRequested += () =>
            {
                HideHoleRowPanel();
                QueueHoleRowCmd("LORVITOR_3D_HOLELOCK");
            };
            dlg.ConfirmRequested += () => QueueHoleRowCmd("LORVITOR_3D_HOLECONFIRM");
            dlg.CancelRequested += () =>
            {
                try { HoleClosePanel(); } catch { }
            };
            dlg.ResetDraftRequested += () =>
            {
                try { HoleResetDraftKeepPanel(); } catch { }
            };
            dlg.PreviewInvalidated += () => QueueHoleRowCmd("LORVITOR_3D_HOLEREFRESH");
            // 面板内请求打开模板库 → 跳到模板库页
            dlg.OpenTemplateLibraryRequested += HoleShowTemplateTab;
            EnsureHolePalette(dlg);
            // The null-forgiving operator relies on EnsureHolePalette having created the palette
            // on its first call.
            _holerowPs!.Visible = true;
            // 把新面板摆到屏幕正中，免得它留在上次拖过的旧位置以为没打开。
            try { Palette.LorvitorPaletteKit.CenterFloating(_holerowPs); } catch { }
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
        }

        /// <summary>把一条命令排进命令队列异步执行。
        /// 已有命令在运行（CMDACTIVE ≠ 0）或无活动文档时不排队，返回 false。</summary>
        private static bool QueueHoleRowCmd(string cmdName)
        {
            // Every failure, including a missing document, yields false instead of an exception,
            // so palette handlers can call this without their own guards.
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    return false;
                }
                int cmdActive = 0;
                // If CMDACTIVE cannot be read, the value stays 0 and the command is queued anyway.
                try { cmdActive = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE")); }
                catch { }
                if (cmdActive != 0)
                {
                    return false;
                }
                // The trailing space acts as Enter and submits the command name. The flags ask to
                // activate the document, not to wrap up an inactive one, and not to echo the
                // command.
                doc.SendStringToExecute(cmdName + " ", true, false, false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>只隐藏排孔面板（Visible=false），不关闭。</summary>
        private static void HideHoleRowPanel()
        {
            // Hiding keeps the palette and its hosted dialog alive, so the palette can be shown
            // again with the same dialog.
            try
            {
                if (_holerowPs != null)
                {
                    _holerowPs.Visible = false;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// This is the counterpart of HideHoleRowPanel and swallows errors the same way.
        /// </summary>
        private static void RestoreHoleRowPanel()
        {
            try
            {
                if (_holerowPs != null)
                {
                    _holerowPs.Visible = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The first call builds a two-page palette. Page 0 hosts the timeline dialog through an
        /// ElementHost, and page 1 hosts the template manager. The Add order below is what
        /// Activate(0) and Activate(1) rely on. Later calls keep the palette and only replace the
        /// hosted dialog. Every call then wires the template manager and the quick load and save
        /// delegates to the given dialog.
        /// </summary>
        private static void EnsureHolePalette(HoleTimelineDialog dlg)
        {
            if (_holerowPs == null)
            {
                _holerowHost = new System.Windows.Forms.UserControl
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    BackColor = System.Drawing.Color.FromArgb(33, 40, 48)
                };
                _holerowElem = new System.Windows.Forms.Integration.ElementHost
                {
                    Child = dlg,
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    BackColorTransparent = false
                };
                _holerowHost.Controls.Add(_holerowElem);

                // 第二页「模板库」
                _tplMgr = new HoleTemplateManager();
                System.Windows.Forms.UserControl tplHost = new System.Windows.Forms.UserControl
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    BackColor = System.Drawing.Color.FromArgb(33, 40, 48)
                };
                System.Windows.Forms.Integration.ElementHost tplElem = new System.Windows.Forms.Integration.ElementHost
                {
                    Child = _tplMgr,
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    BackColorTransparent = false
                };
                tplHost.Controls.Add(tplElem);

                // The fixed GUID identifies this palette set, so AutoCAD can keep its size and
                // docking state between sessions.
                PaletteSet ps = new PaletteSet(
                    "排孔布局（时间轴）",
                    "PELTAREN_HOLEROW",
                    HolerowPsGuid);
                ps.Style = PaletteSetStyles.ShowPropertiesMenu
                           | PaletteSetStyles.ShowAutoHideButton
                           | PaletteSetStyles.ShowCloseButton
                           | PaletteSetStyles.Snappable;
                ps.MinimumSize = new System.Drawing.Size(500, 460);
                ps.Size = new System.Drawing.Size(780, 660);
                ps.TitleBarLocation = PaletteSetTitleBarLocation.Left;

                // The palette starts hidden. PlaceHoleRow makes it visible after this method
                // returns.
                ps.Visible = false;
                _holerowPs = ps;
                _holerowPs.Add("排 孔", _holerowHost);
                _holerowPs.Add("模 板 库", tplHost);
                try { Palette.LorvitorPaletteKit.NoSnap(_holerowPs); } catch { }

                // When the timeline host becomes hidden, the timeline is saved first. The handler
                // reads the dialog field rather than a captured dialog, so it saves whichever
                // dialog is current.
                _holerowHost.VisibleChanged += (s, e) =>
                {
                    if (!_holerowHost.Visible)
                    {
                        try { if (_holerowDlg != null) { _holerowDlg.SaveTimeline(); } } catch { }
                    }
                };

                // 模板库要求回到排孔页 → 切到第一页
                _tplMgr.RequestShowTimelineTab += () =>
                {
                    try { if (_holerowPs != null) { _holerowPs.Activate(0); } } catch { }
                };
            }
            else
            {
                // The element host already exists from the first call, so only its child changes.
                _holerowElem!.Child = dlg;
            }

            // 把当前排孔对话框交给模板管理器
            try { if (_tplMgr != null) _tplMgr.Timeline = dlg; }
            catch { }
            dlg.QuickLoadTemplate = (name) =>
            {
                if (_tplMgr == null) return;
                _tplMgr.LoadByName(name);
            };
            dlg.QuickSaveTemplate = (name) =>
            {
                if (_tplMgr == null) return;
                try
                {
                    // A successful save reports the name on the dialog, and a false result shows
                    // nothing. An exception becomes a status message instead of escaping the
                    // delegate.
                    if (_tplMgr.SaveCurrentAsNewTemplate(name))
                        dlg.ShowStatus("✓ 已保存模板到库：" + name);
                }
                catch (System.Exception ex) { try { dlg.ShowStatus("⚠ 保存模板失败：" + ex.Message); } catch { } }
            };
            // 初始填充下拉
            try { dlg.RefreshTemplateList(_tplMgr?.AllTemplateNames()); } catch { }
        }

        /// <summary>显示「模板库」Tab 页（第二页）。</summary>
        private static void HoleShowTemplateTab()
        {
            // Index 1 is the template page because it was added second. Reloading from disk after
            // the switch shows templates saved since the last load.
            try { if (_holerowPs != null) { _holerowPs.Activate(1); } } catch { }
            try { if (_tplMgr != null) { _tplMgr.RefreshFromDisk(); } } catch { }
        }

        /// <summary>关闭排孔面板：保存时间轴、擦预览、清状态并隐藏面板。</summary>
        private static void HoleClosePanel()
        {
            // The order matters. The timeline is saved while the dialog field is still set, and
            // the preview is cleared before the list field is nulled, because HoleClearPreview
            // reads that field.
            try { if (_holerowDlg != null) { _holerowDlg.SaveTimeline(); } } catch { }
            try { HoleClearPreview(); } catch { }
            _holerowDlg = null;
            _holerowPreview = null;
            try { if (_holerowPs != null) { _holerowPs.Visible = false; } } catch { }
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
        }

        private static void HoleResetDraftKeepPanel()
        {
            // The dialog is copied into a local so the whole reset works on one object. A null
            // field means no panel is open, so there is nothing to reset.
            var d = _holerowDlg;
            if (d == null)
            {
                return;
            }
            try
            {
                // Clearing both end points, the midline, both axes and both flags returns the
                // draft to its state before any pick, while the panel stays open.
                d.StartPt = null;
                d.EndPt = null;
                d.MidlineDir = null;
                d.HoleAxisDir = null;
                d.LockAxisDir = null;
                d.HasHoleAxis = false;
                d.HasLockAxis = false;
            }
            catch
            {
            }

            try { HoleClearPreview(); } catch { }
            try { d.RefreshInfo(); } catch { }
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
        }

        /// <summary>按轴向 zAxis 与分支方向 branch（作局部 X 轴）生成对齐的孔块参照，
        /// 不加入图纸。块不存在时返回 null。</summary>
        private static BlockReference? HoleMakeAligned(
            Transaction tr, Database db, Point3d pt, string blockName,
            Vector3d zAxis, Vector3d? branch)
        {
            // Null is returned when the block is not defined. The reference is created but never
            // added to a space, so the caller owns it.
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (!bt.Has(blockName))
            {
                return null;
            }

            BlockReference br = new BlockReference(Point3d.Origin, bt[blockName]);
            // Z is the hole axis, and a usable branch is projected onto the plane across Z to
            // become X. Example: Z (0,0,1) and branch (1,0,1) normalize to (0.707,0,0.707).
            // Removing the Z part leaves (0.707,0,0), so X is (1,0,0) and Y = Z × X is (0,1,0).
            Vector3d Z = zAxis.GetNormal();
            Vector3d X;
            if (branch.HasValue && branch.Value.Length > 1e-6)
            {
                X = branch.Value.GetNormal();
                X = X - Z * X.DotProduct(Z);
                if (X.Length <= 1e-9)
                {
                    // A branch parallel to Z projects to almost nothing, so a world axis is taken
                    // instead: X when Z is not mostly along X, otherwise Z.
                    X = Math.Abs(Z.X) < 0.9 ? Vector3d.XAxis : Vector3d.ZAxis;
                }
                X = X.GetNormal();
            }
            else
            {
                // Without a branch, X is a world axis crossed with Z. Example: Z (0,0,1) gives
                // XAxis × Z = (0,-1,0) as X, and then Y = Z × X = (1,0,0). The 0.9 test avoids
                // crossing with an axis nearly parallel to Z.
                X = (Math.Abs(Z.X) < 0.9 ? Vector3d.XAxis : Vector3d.ZAxis)
                    .CrossProduct(Z).GetNormal();
            }
            // Y from Z × X completes a right-handed frame. The matrix maps the block's world frame
            // onto that frame with its origin at pt.
            Vector3d Y = Z.CrossProduct(X);
            Matrix3d m = Matrix3d.AlignCoordinateSystem(
                Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                pt, X, Y, Z);
            br.BlockTransform = m;
            return br;
        }

        /// <summary>添加瞬态图元（预览专用，不插图纸）。返回句柄用于擦除。</summary>
        private static Autodesk.AutoCAD.GraphicsInterface.Drawable? HoleAddTransient(
            BlockReference br)
        {
            if (br == null)
            {
                return null;
            }

            try
            {
                // A colour failure is ignored, so the preview still appears in its default colour.
                br.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(0, 200, 255);
            }
            catch
            {
            }
            // The reference itself is registered as the transient and returned. The caller must
            // keep it in a preview list so HoleClearPreview can erase and dispose it later.
            Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager.AddTransient(
                br,
                Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectTopmost,
                128,
                new Autodesk.AutoCAD.Geometry.IntegerCollection());
            return br;
        }

        /// <summary>擦除并 Dispose 排孔预览瞬态图元。</summary>
        private static void HoleClearPreview()
        {
            // A null or empty list returns early, so repeated calls are harmless.
            if (_holerowPreview == null || _holerowPreview.Count == 0)
            {
                return;
            }

            Autodesk.AutoCAD.GraphicsInterface.TransientManager tm =
                Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
            foreach (var d in _holerowPreview)
            {
                // Erase and Dispose each sit in their own try, so one bad item does not stop the
                // rest. The list is cleared afterwards, so nothing is erased twice.
                try
                {
                    tm.EraseTransient(d, new Autodesk.AutoCAD.Geometry.IntegerCollection());
                }
                catch
                {
                }
                try
                {
                    d.Dispose();
                }
                catch
                {
                }
            }
            _holerowPreview.Clear();
        }

        /// <summary>擦除并 Dispose 冲突红标瞬态图元。</summary>
        private static void HoleClearConflictMarks()
        {
            // This works like HoleClearPreview, but on the conflict-mark list, and leaves the row
            // preview untouched.
            if (_conflictMarks == null || _conflictMarks.Count == 0)
            {
                return;
            }

            Autodesk.AutoCAD.GraphicsInterface.TransientManager tm =
                Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
            foreach (var d in _conflictMarks)
            {
                try
                {
                    tm.EraseTransient(d, new Autodesk.AutoCAD.Geometry.IntegerCollection());
                }
                catch
                {
                }
                try
                {
                    d.Dispose();
                }
                catch
                {
                }
            }
            _conflictMarks.Clear();
        }
    }
}
