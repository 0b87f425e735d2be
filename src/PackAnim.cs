/*
 * Plays a purely visual packing animation in the editor after a packing command, then puts the
 * drawing back the way it found it. TryPlay gathers tagged entities from the current space into
 * per-step groups and hides them. It turns the view to south-west isometric, then hands off to one
 * of three playback routines that reveal groups and move them along Z frame by frame, sleeping
 * between frames. Committed Z moves are summed per entity in _dispZ and every id passed to
 * SetVisible lands in _touched, so TryPlay's finally can reverse all displacement, show those
 * entities and reset the view target and height from the snapshot taken at entry. Abort, checked
 * per frame and between groups, stops playback at the 45-second cap or when CancelRequested is
 * set; everything runs on the calling thread, so the command waits until playback ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Peltaren;
using Peltaren.Palette;
using Peltaren.Services;

namespace Peltaren
{
    // ================================================================
    //  PackAnim —— 装箱动效“只管演给你看，绝不碰出图管线”
    //  这里只做视觉：箱体/泡沫/内容先藏，切到西南等轴测，逐块往上拎、往下落。
    //  45 秒封顶；收尾必把块按累计位移完整归位、必把被藏的块显示回来、视野归位。
    //  实体一律走 acdbmgd（Database.TransactionManager.StartTransaction）。
    // ================================================================
    internal static class PackAnim
    {
        // 整段动效的硬顶（毫秒）
        private const double MaxMs = 45000;
        // 超过这个数就直接跳过动效（逐块演一遍会很久）
        private const int BigCount = 900;
        // 每块拎起/落下的帧数
        private const int DropFrames = 14;
        // 每层内容下落的总毫秒
        private const double LayerMs = 850;
        // 该组整组落下的总毫秒
        private const double PackMs = 780;
        // 相邻两组之间的停顿
        private const int PackPauseMs = 140;
        // 箱壳显示后、内容沉入箱内前的停顿
        private const double BoxInMs = 650;
        // 内容整体沉入箱内的总毫秒
        private const double SinkMs = 1200;
        // 沉入的帧数
        private const int SinkFrames = 20;
        // 推近镜头的总毫秒
        private const double PushMs = 820;
        // 切镜头聚焦箱体的终态：箱体占视野的目标比例
        private const double FocusRatio = 0.95;
        // 切镜头的帧数
        private const int FocusFrames = 12;
        // 取不到屏幕尺寸时的视窗宽高比
        private const double AspectFallback = 1.6;
        // 第一步切镜头的毫秒
        private const double FocusMsStep0 = 1000;
        // 后续各步切镜头的毫秒
        private const double FocusMsStepN = 820;
        // 逐层下落前的悬停毫秒
        private const int HoldMs = 320;

        /// <summary>
        /// Public cancel flag polled by Abort on every frame and between groups; setting it true
        /// ends the current animation at its next check, and TryPlay's finally resets it to false.
        /// </summary>
        public static bool CancelRequested;

        /// <summary>
        /// Frame count shown in TryPlay's status line; FocusOn takes its single-jump branch only
        /// when this is 1 or less, while its animated branch steps by FocusFrames.
        /// </summary>
        private static readonly int FocusFramesRt = 12;
        /// <summary>
        /// Ids whose visibility SetVisible has written; RestoreVisible makes each of them visible
        /// again at the end, whatever its state was before, then empties the set.
        /// </summary>
        private static readonly HashSet<ObjectId> _touched = new HashSet<ObjectId>();
        /// <summary>
        /// Net Z displacement per entity, summed over committed ShiftZ calls; RestorePos moves each
        /// entity back by this amount. Static, so it is shared by every call and must be emptied at
        /// the end of a run, which RestorePos does in its finally.
        /// </summary>
        private static readonly Dictionary<ObjectId, double> _dispZ = new Dictionary<ObjectId, double>();

        // 视野上方余量按箱高算：最低一档的块要有地方下落，不能只比箱顶高一点点
        private static double AboveBoxMargin(double boxH)
        {
            // 10% of box height, kept within 6..40 drawing units: a 200-high box gives 20, a
            // 30-high box gives 3 which is raised to 6, a 600-high box gives 60 which is capped at
            // 40.
            return Clamp(boxH * 0.1, 6, 40);
        }

        // 镜头取景在箱顶之上留出的高度按箱高算：恒高于箱顶，眼在箱口上方
        private static double AboveBoxFrame(double boxH)
        {
            // 22% of box height, kept within 10..80: a 200-high box gives 44, a 500-high box gives
            // 110 which is capped at 80. Passed to FocusOn as extraTop so the framed envelope
            // reaches above the box top.
            return Clamp(boxH * 0.22, 10, 80);
        }

        /// <summary>
        /// 命令尾部调用。动效关闭、doc/ed/set 为 null、或没有带标记的块时返回 false；
        /// 超过 900 个块时跳过动效并返回 true。TryPlay 内部绝不向上抛，任何异常都在这里吞掉、只在命令行打一行字。
        /// 按工作流分发：Steps3D 按步逐层演，Edit 仅逐层下落，其余（Box3D）整箱装配。
        /// </summary>
        public static bool TryPlay(
            Document doc,
            Editor ed,
            CommandsPack3D.PackLayerSet set,
            CommandsPack3D.PackFlow flow)
        {
            // 动画开关
            if (!PreferencesService.GetAnimOn()) return false;
            // Returns before any snapshot or state change, so nothing needs restoring on these
            // paths.
            if (doc == null || ed == null || set == null) return false;

            // Started before collection and focusing, so the MaxMs cap checked by Abort covers the
            // whole run, camera moves included.
            var clock = Stopwatch.StartNew();
            Point3d initTarget = Point3d.Origin;
            // Stays 0 if the view cannot be read, which makes RestoreCam skip the camera reset at
            // the end.
            double initHeight = 0;
            try
            {
                using (var vtr = ed.GetCurrentView())
                {
                    initTarget = vtr.Target;
                    initHeight = vtr.Height;
                }
            }
            catch { }

            try
            {
                // Keyed by step number in ascending order, so PlaySteps3D plays the lowest step
                // first and later steps in numeric order.
                var all = new SortedDictionary<int, StepGroup>();
                int n = Collect(doc, set, all);
                // Zero means no entity on the family's layers carried readable pack metadata with
                // a positive layer number or a handled kind; nothing has been hidden or moved yet.
                if (n == 0)
                {
                    ed.WriteMessage("\n（动效跳过：本族图层里没扫到带标记的实体 —— 箱体照常出。）");
                    return false;
                }

                // 面板浮在绘图区上时，记下被遮住的宽度，切镜头时把内容往未遮挡的一侧挪
                int padPx = 0;
                bool onLeft = true;
                string ovNote = "";
                try
                {
                    // OverlayPx reports 0 for a docked palette, so padPx is non-zero only for a
                    // palette floating over the drawing area; it feeds only this message, since
                    // FocusOn computes its own overlay.
                    padPx = OverlayPx(ScreenPxWidth(), out onLeft, out ovNote);
                }
                catch
                {
                    padPx = 0;
                }
                if (padPx > 0)
                    ovNote += $" ⇒ 内容向{(onLeft ? "右" : "左")}移 {padPx / 2}px";

                ed.WriteMessage($"\n（动效：实体 {n} 块，切镜 {FocusFramesRt} 帧{(string.IsNullOrEmpty(ovNote) ? "" : "，" + ovNote)}）");

                var textIds = new List<ObjectId>();
                if (!string.IsNullOrEmpty(set.Txt)) CollectTexts(doc, set.Txt, textIds);
                // Hidden through SetVisible so the ids land in _touched and RestoreVisible shows
                // them again in finally, on every exit path below.
                if (textIds.Count > 0) SetVisible(doc, ed, textIds, false);  // 文字拎起会满天飞，动效全程先藏

                // 切等轴测一次，视角固定一次不抖
                SetSwIso(ed);

                // Checked after texts are hidden and the view is turned isometric; returning true
                // here still runs finally, which shows the texts again and resets target and
                // height.
                if (n > BigCount)
                {
                    ed.WriteMessage($"\n（实体 {n} 块，超过 {BigCount} —— 动效已略过，箱体照常出。想全看请分箱。）");
                    return true;
                }

                // Edit and Box3D use only the step-0 group; if no entity was tagged with step 0, g
                // stays null and those flows play nothing yet TryPlay still returns true.
                StepGroup g; all.TryGetValue(0, out g);
                switch (flow)
                {
                    case CommandsPack3D.PackFlow.Steps3D:
                        PlaySteps3D(doc, ed, all, clock);
                        break;
                    case CommandsPack3D.PackFlow.Edit:
                        if (g != null) PlayEdit(doc, ed, g, clock);
                        break;
                    case CommandsPack3D.PackFlow.Box3D:
                    default:
                        if (g != null) PlayBox3D(doc, ed, g, clock);
                        break;
                }

                // Elapsed time can pass MaxMs slightly because Abort is checked only between
                // frames and sleeps.
                try { ed.WriteMessage($"\n（动效用时 {clock.ElapsedMilliseconds / 1000.0:0.0} 秒，上限 {MaxMs / 1000.0:0} 秒）"); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from playback become one command-line message and false; finally
                // still restores positions, visibility and camera.
                try { ed.WriteMessage("\n（动效已中止 —— 箱体本身没问题：" + ex.Message + "）"); } catch { }
                return false;
            }
            finally
            {
                // 收尾：块真实回到原位 + 被藏的显示回来 + 视野按 TryPlay 开头的快照归位
                RestorePos(doc);
                RestoreVisible(doc);
                RestoreCam(ed, initTarget, initHeight);
                // Cleared so a cancel request from this run does not stop the next one.
                CancelRequested = false;
            }
        }

        /// <summary>
        /// 平面图只做一段推近镜头。
        /// </summary>
        public static bool TryPlayFlat(Document doc, Editor ed)
        {
            // Same gating as TryPlay; no entity is hidden or moved on this path, so there is
            // nothing to restore.
            if (!PreferencesService.GetAnimOn()) return false;
            if (doc == null || ed == null) return false;

            var clock = Stopwatch.StartNew();
            try
            {
                // PushIn eases back to the height it read at its start, so a completed run ends at
                // the original zoom.
                PushIn(ed, clock);
                return true;
            }
            catch (Exception ex)
            {
                try { ed.WriteMessage("\n（推近动效已中止：" + ex.Message + "）"); } catch { }
                return false;
            }
        }

        private static void PlayBox3D(Document doc, Editor ed, StepGroup g, Stopwatch clock)
        {
            // Content is the layered items plus side, EVA, corner and top packing; shell is carton
            // plus bottom foam. Both feed one envelope so the camera frames the whole box.
            var contentIds = g.ContentIds();
            var shellIds = g.ShellIds();

            var ids = new List<ObjectId>(contentIds);
            ids.AddRange(shellIds);
            bool has = BBoxOf(doc, ids, out Point3d gmin, out Point3d gmax);
            // Envelope height with a floor of 1 so the clamps below get a positive base; 100 is
            // used when no extents could be read.
            double gH = has ? Math.Max(1, Math.Abs(gmax.Z - gmin.Z)) : 100;
            // Worked: gH 300 gives lowestBase 60 (kept in 8..100) and raiseH 135 (kept in
            // 20..220); gH 20 gives 8 and 20.
            double lowestBase = Clamp(gH * 0.2, 8, 100);   // 每组在拎起位置之上的下落行程
            double raiseH = Clamp(gH * 0.45, 20, 220);    // 内容整体先拎到箱顶之上的高度
            // Both hidden before the camera moves so the box is framed empty; the ids enter
            // _touched and come back on at the end even if playback stops early.
            SetVisible(doc, ed, contentIds, false);
            SetVisible(doc, ed, shellIds, false);
            if (has)
            {
                // extraTop covers the raised content plus each group's extra drop height, so the
                // highest starting point stays in frame; false means Abort fired during the camera
                // move.
                if (!FocusOn(ed, gmin, gmax, raiseH + lowestBase, PushMs, clock)) return;
            }
            else if (!PushIn(ed, clock)) return;

            // 内容整组往上拎起来，逐组落到拎起位置，最后整体沉入箱内
            ShiftZ(doc, ed, contentIds, raiseH);

            // Layers play in ascending layer number; each DropGroup shows the layer, lifts it
            // lowestBase above the already raised level, then eases it back to that level, so it
            // lands still raiseH above its true position.
            foreach (var kv in g.ByLayer)
            {
                // Checked before each group so an over-time run stops between groups; anything
                // left lifted is brought back by RestorePos from _dispZ.
                if (Abort(clock)) return;
                DropGroup(doc, ed, kv.Value, lowestBase, LayerMs, clock);
                Thread.Sleep(PackPauseMs);
            }
            if (Abort(clock)) return;
            // Packing falls after all content layers, in the order side, EVA, corner, top.
            DropGroup(doc, ed, g.Side, lowestBase, PackMs, clock);
            Thread.Sleep(PackPauseMs);
            if (Abort(clock)) return;
            DropGroup(doc, ed, g.Eva, lowestBase, PackMs, clock);
            Thread.Sleep(PackPauseMs);
            if (Abort(clock)) return;
            DropGroup(doc, ed, g.Corner, lowestBase, PackMs, clock);
            Thread.Sleep(PackPauseMs);
            if (Abort(clock)) return;
            DropGroup(doc, ed, g.Top, lowestBase, PackMs, clock);
            Thread.Sleep(227);
            if (Abort(clock)) return;
            // 箱壳亮出，再让内容在箱子头顶悬停片刻再沉入
            SetVisible(doc, ed, shellIds, true);
            Thread.Sleep((int)BoxInMs);
            if (Abort(clock)) return;
            // Lowers all content by exactly raiseH, cancelling the earlier lift so the net _dispZ
            // for these ids returns to about zero.
            SinkIn(doc, ed, contentIds, raiseH, clock);
        }

        /// <summary>
        /// 分步装箱的动效：第一步亮出箱壳，四角、EVA、侧泡沫、顶泡沫依次落下；
        /// 之后每一步先显示前面各步留下的材料，再让本步的内容层自箱顶之上落下。
        /// </summary>
        private static void PlaySteps3D(Document doc, Editor ed, SortedDictionary<int, StepGroup> byStep, Stopwatch clock)
        {
            if (byStep.Count == 0) return;
            // Every step's content and shell are hidden up front so later steps are not seen
            // before their turn.
            foreach (var kv in byStep)
            {
                SetVisible(doc, ed, kv.Value.ContentIds(), false);
                SetVisible(doc, ed, kv.Value.ShellIds(), false);
            }
            // One pass per step in ascending step order; a break on Abort or on an interrupted
            // focus ends the whole sequence and leaves the restore to TryPlay.
            foreach (var kv in byStep)
            {
                if (Abort(clock)) break;
                var g = kv.Value;
                var contentIds = g.ContentIds();
                var shellIds = g.ShellIds();

                var ids = new List<ObjectId>(contentIds);
                ids.AddRange(shellIds);
                bool has = BBoxOf(doc, ids, out Point3d gmin, out Point3d gmax);
                // Step envelope height, 60 without extents; baseTop is the envelope top, or 0
                // without extents, and is the level FallFromTop starts groups above. Worked: an
                // envelope from Z 0 to 200 gives baseTop 200, margin 20, frameTop 44.
                double gH = has ? Math.Max(1, Math.Abs(gmax.Z - gmin.Z)) : 60;
                double baseTop = has ? gmax.Z : 0;
                double margin = AboveBoxMargin(gH);
                double frameTop = AboveBoxFrame(gH);

                if (g.Step <= 0)
                {
                    // 第一步：先亮出箱壳，再把包材逐组落进去
                    SetVisible(doc, ed, shellIds, true);
                    // 镜头对准这一步箱体
                    if (has && !FocusOn(ed, gmin, gmax, frameTop, FocusMsStep0, clock)) break;
                    Thread.Sleep(PackPauseMs);
                    // Each packing kind starts at least margin above baseTop and hovers HoldMs
                    // before falling; an empty list makes FallFromTop return 0 and DropGroup
                    // return at once.
                    DropGroup(doc, ed, g.Corner, FallFromTop(doc, g.Corner, baseTop, margin), PackMs, clock, HoldMs);
                    Thread.Sleep(PackPauseMs);
                    DropGroup(doc, ed, g.Eva, FallFromTop(doc, g.Eva, baseTop, margin), PackMs, clock, HoldMs);
                    Thread.Sleep(PackPauseMs);
                    DropGroup(doc, ed, g.Side, FallFromTop(doc, g.Side, baseTop, margin), PackMs, clock, HoldMs);
                    Thread.Sleep(PackPauseMs);
                    DropGroup(doc, ed, g.Top, FallFromTop(doc, g.Top, baseTop, margin), PackMs, clock, HoldMs);
                }
                else
                {
                    // 二步起：箱壳、包材和前面各步的内容层先全部现形
                    SetVisible(doc, ed, shellIds, true);
                    // Packing of later steps is shown in place at its true Z, without a drop.
                    SetVisible(doc, ed, g.Side, true);
                    SetVisible(doc, ed, g.Eva, true);
                    SetVisible(doc, ed, g.Corner, true);
                    SetVisible(doc, ed, g.Top, true);
                    // ByLayer holds only this step's own layers, so only those numbered below the
                    // step are revealed here.
                    foreach (var lk in g.ByLayer)
                        if (lk.Key < g.Step) SetVisible(doc, ed, lk.Value, true);
                    // 聚焦在全内容包络上（含已留下的前步材料），视野更稳
                    if (has && !FocusOn(ed, gmin, gmax, frameTop, FocusMsStepN, clock)) break;
                    var curLayer = new List<ObjectId>();
                    // TryGetValue replaces the empty list; when the step has no layer with its own
                    // number, only a pause is played.
                    if (g.ByLayer.TryGetValue(g.Step, out curLayer))
                        DropGroup(doc, ed, curLayer, FallFromTop(doc, curLayer, baseTop, margin), LayerMs, clock, HoldMs);
                    else
                        Thread.Sleep(PackPauseMs);
                }
            }
        }

        private static void PlayEdit(Document doc, Editor ed, StepGroup g, Stopwatch clock)
        {
            // Drop height comes from the current view height, not from an envelope; this flow
            // never moves the camera.
            double dropH = DropHeightOf(ed);
            var layerIds = new List<ObjectId>();
            foreach (var kv in g.ByLayer)
                layerIds.AddRange(kv.Value);
            // All layers hidden first so each appears only at its own drop; packing and shell
            // entities are left as they are.
            SetVisible(doc, ed, layerIds, false);
            foreach (var kv in g.ByLayer)
            {
                if (Abort(clock)) return;
                // Layers in ascending number; each starts dropH above its place and lands back
                // exactly there.
                DropGroup(doc, ed, kv.Value, dropH, LayerMs, clock);
            }
        }

        /// <summary>
        /// With no stopwatch only the cancel flag counts; otherwise time beyond MaxMs also stops
        /// playback.
        /// </summary>
        private static bool Abort(Stopwatch clock)
        {
            if (clock == null) return CancelRequested;
            return CancelRequested || clock.ElapsedMilliseconds > MaxMs;
        }

        /// <summary>
        /// Quadratic ease-out 1 - (1 - t)^2, clamped to 0..1: t 0.5 gives 0.75, so motion is fast
        /// early and slows toward the end.
        /// </summary>
        private static double EaseOut(double t)
        {
            if (t <= 0) return 0;
            if (t >= 1) return 1;
            double inv = 1 - t;
            return 1 - inv * inv;
        }

        /// <summary>
        /// Bounds v into lo..hi; every call site passes lo below hi.
        /// </summary>
        private static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        /// <summary>
        /// Returns 0 when the view cannot be read; callers treat 0 or less as no usable view.
        /// </summary>
        private static double ViewHeightOf(Editor ed)
        {
            double h = 0;
            try
            {
                using (var vtr = ed.GetCurrentView())
                {
                    h = vtr.Height;
                }
            }
            catch { }
            return h;
        }

        // 下落高度按当前视野高度取比例；视野不可得时退化为 60
        private static double DropHeightOf(Editor ed)
        {
            // Worked: view height 400 gives 80; 50 gives 10, raised to 20; 1000 gives 200, capped
            // at 120.
            double h = ViewHeightOf(ed);
            if (h <= 0) return 60;
            return Clamp(h * 0.2, 20, 120);
        }

        // 从 1.6 倍视野高度推近到当前视野
        private static bool PushIn(Editor ed, Stopwatch clock)
        {
            // The end height is the current height and the animation starts 1.6 times higher; with
            // no readable view it returns true without animating.
            double baseH = ViewHeightOf(ed);
            if (baseH <= 0) return true;
            int frames = 18;
            // 820 / 18 truncates to 45 ms per frame; the loop runs 19 frames (i from 0 to 18) so
            // the last one sets exactly baseH.
            int frameMs = (int)Math.Max(10, PushMs / frames);
            for (int i = 0; i <= frames; i++)
            {
                // Returns false on abort so the caller stops its sequence as well.
                if (Abort(clock)) return false;
                double t = (double)i / frames;
                // Scale runs from 1.6 at t 0 to 1 at t 1; at t 0.5 EaseOut is 0.75, so the scale
                // is 1.15.
                double scale = 1 + 0.6 * (1 - EaseOut(t));
                try
                {
                    using (var vtr = ed.GetCurrentView())
                    {
                        vtr.Height = baseH * scale;
                        ed.SetCurrentView(vtr);
                    }
                }
                catch { }
                Thread.Sleep(frameMs);
            }
            return true;
        }

        /// <summary>
        /// Union of the geometric extents of all readable entities; returns false when none could
        /// be read, leaving min and max at the origin.
        /// </summary>
        private static bool BBoxOf(Document doc, IList<ObjectId> ids, out Point3d min, out Point3d max)
        {
            min = Point3d.Origin;
            max = Point3d.Origin;
            if (doc == null || ids == null || ids.Count == 0) return false;
            Database db = doc.Database;
            if (db == null) return false;

            bool any = false;
            double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
            try
            {
                // Read-only pass; the commit only closes the transaction.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in ids)
                    {
                        try
                        {
                            // With false as the third argument erased objects are not opened;
                            // those, and entities whose extents cannot be computed, are skipped by
                            // the catch.
                            var ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                            if (ent == null) continue;
                            Extents3d ext = ent.GeometricExtents;
                            // The first extents seed all six bounds so the origin never leaks into
                            // the union.
                            if (!any)
                            {
                                minX = ext.MinPoint.X;
                                minY = ext.MinPoint.Y;
                                minZ = ext.MinPoint.Z;
                                maxX = ext.MaxPoint.X;
                                maxY = ext.MaxPoint.Y;
                                maxZ = ext.MaxPoint.Z;
                                any = true;
                            }
                            else
                            {
                                if (ext.MinPoint.X < minX) minX = ext.MinPoint.X;
                                if (ext.MinPoint.Y < minY) minY = ext.MinPoint.Y;
                                if (ext.MinPoint.Z < minZ) minZ = ext.MinPoint.Z;
                                if (ext.MaxPoint.X > maxX) maxX = ext.MaxPoint.X;
                                if (ext.MaxPoint.Y > maxY) maxY = ext.MaxPoint.Y;
                                if (ext.MaxPoint.Z > maxZ) maxZ = ext.MaxPoint.Z;
                            }
                        }
                        catch { }
                    }
                    try { tr.Commit(); } catch { }
                }
            }
            catch
            {
                return false;
            }
            if (!any) return false;
            min = new Point3d(minX, minY, minZ);
            max = new Point3d(maxX, maxY, maxZ);
            return true;
        }

        // 面板浮在绘图区上时返回被遮住的像素宽；面板吸附（绘图区已让位）时返回 0
        private static int OverlayPx(double screenPxX, out bool onLeft, out string note)
        {
            onLeft = true;
            note = "";
            int overlay = 0;
            try
            {
                // TryGetOverlayPx supplies the overlay width and its side; when it reports failure
                // its note is still passed on but no overlay is used.
                if (!PaletteHost.TryGetOverlayPx(out overlay, out onLeft))
                {
                    note = PaletteHost.LastOverlayNote;
                    return 0;
                }
                note = PaletteHost.LastOverlayNote;
            }
            catch
            {
                return 0;
            }
            if (overlay <= 0) return 0;

            // Compares the main window's client width with the drawing-area width from SCREENSIZE:
            // a gap of at least half the overlay means the palette is docked. Worked: client 1920,
            // drawing 1520, gap 400, overlay 300, and 400 >= 150 returns 0; a gap of 0 with the
            // same overlay returns 300.
            int clientW = ClientWidthPx();
            // Without both widths the overlay is returned unchecked.
            if (clientW > 0 && screenPxX > 1)
            {
                int diff = clientW - (int)screenPxX;
                if (diff >= overlay / 2)
                {
                    note += $"；主窗客户宽 {clientW} − 绘图区 {(int)screenPxX} = {diff}px ⇒ 面板吸附、绘图区已让位，不扣";
                    return 0;
                }
                note += $"；主窗客户宽 {clientW} − 绘图区 {(int)screenPxX} = {diff}px ⇒ 面板浮在图上，扣";
            }
            return overlay;
        }

        private static int ClientWidthPx()
        {
            try
            {
                // The main window handle is wrapped as a WinForms control; Control.FromHandle
                // gives null when the handle belongs to no WinForms control, and then 0 is
                // returned.
                var win = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow;
                if (win == null) return 0;
                var ctl = System.Windows.Forms.Control.FromHandle(win.Handle);
                if (ctl != null && ctl.ClientSize.Width > 0)
                    return ctl.ClientSize.Width;
            }
            catch { }
            return 0;
        }

        private static double ScreenPxWidth()
        {
            try
            {
                // SCREENSIZE gives the current viewport size in pixels; it may come back as
                // Point2d or Point3d, both handled, and anything else yields 0.
                object size = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE");
                if (size is Point2d p2) return p2.X;
                if (size is Point3d p3) return p3.X;
            }
            catch { }
            return 0;
        }

        // 把镜头平滑切到箱体包络（箱顶之上再留 extraTop），箱体占视野 FocusRatio
        private static bool FocusOn(Editor ed, Point3d min, Point3d max, double extraTop, double ms, Stopwatch clock)
        {
            // Every failure path returns true so callers keep playing with the camera unchanged;
            // only an abort returns false.
            if (ed == null) return true;

            Point3d fromTarget = Point3d.Origin;
            double fromHeight = 0;
            Vector3d viewDir = new Vector3d(-1, -1, 1);
            Vector3d up = Vector3d.ZAxis;
            try
            {
                using (var vtr = ed.GetCurrentView())
                {
                    fromTarget = vtr.Target;
                    fromHeight = vtr.Height;
                    viewDir = vtr.ViewDirection;
                }
            }
            catch
            {
                return true;
            }
            if (fromHeight <= 0) return true;

            try
            {
                // Up is world Z with its component along the view direction removed, i.e. Z
                // projected onto the screen plane; when looking straight along Z that projection
                // vanishes and Y is projected instead.
                Vector3d dirN = viewDir.GetNormal();
                Vector3d upRaw = Vector3d.ZAxis - dirN * dirN.DotProduct(Vector3d.ZAxis);
                if (upRaw.Length < 1e-6)
                    upRaw = Vector3d.YAxis - dirN * dirN.DotProduct(Vector3d.YAxis);
                up = upRaw.GetNormal();
            }
            catch
            {
                up = Vector3d.ZAxis;
            }

            // Min and max are taken again so swapped corners still give a proper box; only the top
            // is raised, by extraTop clamped to non-negative.
            double x0 = Math.Min(min.X, max.X);
            double x1 = Math.Max(min.X, max.X);
            double y0 = Math.Min(min.Y, max.Y);
            double y1 = Math.Max(min.Y, max.Y);
            double z0 = Math.Min(min.Z, max.Z);
            double z1 = Math.Max(min.Z, max.Z) + Math.Max(0, extraTop);

            Vector3d axisV = Vector3d.YAxis;
            Vector3d axisU = Vector3d.XAxis;
            try
            {
                Vector3d v = up.GetNormal();
                // axisU is perpendicular to both view direction and up; since ViewDirection points
                // from target toward the eye, this cross product points to screen left, which the
                // overlay shift below relies on.
                Vector3d u = viewDir.CrossProduct(up).GetNormal();
                if (v.Length > 1e-9) axisV = v;
                if (u.Length > 1e-9) axisU = u;
            }
            catch { }

            double vMin = double.MaxValue, vMax = double.MinValue;
            double uMin = double.MaxValue, uMax = double.MinValue;
            // Bits of the index pick each corner: bit 0 chooses x0 or x1, bit 1 y, bit 2 z.
            // Projecting the eight corners on the screen axes gives the on-screen height (spanV)
            // and width (spanU).
            for (int corner = 0; corner < 8; corner++)
            {
                var p = new Point3d(
                    (corner & 1) == 0 ? x0 : x1,
                    (corner & 2) == 0 ? y0 : y1,
                    (corner & 4) == 0 ? z0 : z1);
                double pv = p.X * axisV.X + p.Y * axisV.Y + p.Z * axisV.Z;
                double pu = p.X * axisU.X + p.Y * axisU.Y + p.Z * axisU.Z;
                if (pv < vMin) vMin = pv;
                if (pv > vMax) vMax = pv;
                if (pu < uMin) uMin = pu;
                if (pu > uMax) uMax = pu;
            }
            double spanV = vMax - vMin;
            double spanU = uMax - uMin;
            // A box with no on-screen extent leaves the camera alone.
            if (spanV < 1e-6 && spanU < 1e-6) return true;

            double aspect = AspectFallback;
            double screenW = 0;
            try
            {
                object sz = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE");
                Point2d size = default(Point2d);
                bool ok = false;
                if (sz is Point2d p2)
                {
                    size = p2;
                    ok = true;
                }
                else if (sz is Point3d p3)
                {
                    size = new Point2d(p3.X, p3.Y);
                    ok = true;
                }
                // Aspect is width over height of the drawing area in pixels; values outside 0.3..5
                // are treated as unreadable and the 1.6 fallback is used.
                if (ok && size.X > 1 && size.Y > 1)
                {
                    aspect = size.X / size.Y;
                    screenW = size.X;
                }
            }
            catch { }
            if (aspect < 0.3 || aspect > 5) aspect = AspectFallback;

            double visibleFrac = 1;
            // The overlay shrinks the usable horizontal fraction, kept within 0.35..1. Worked:
            // screen 1600 px with a 400 px overlay gives 0.75.
            int overlay = OverlayPx(screenW, out bool onLeft, out _);
            if (overlay > 0 && screenW > 1)
                visibleFrac = Clamp((screenW - overlay) / screenW, 0.35, 1);
            else
                overlay = 0;

            // View height that fits both spans, where width needs spanU / (aspect * visible
            // fraction). Worked: spanV 40, spanU 100, aspect 1.6, fraction 0.75 gives max(40,
            // 83.3) = 83.3; dividing by FocusRatio 0.95 gives about 87.7.
            double need = Math.Max(spanV, spanU / (aspect * visibleFrac));
            if (need < 1e-6) return true;
            double ratio = Clamp(FocusRatio, 0.3, 1);
            double toHeight = need / ratio;
            // Centre of the box including the extra top room, so the space for falling groups
            // stays inside the frame.
            var toTarget = new Point3d((x0 + x1) / 2, (y0 + y1) / 2, (z0 + z1) / 2);

            // 面板遮住一侧时，目标往被遮一侧挪半个遮挡宽，内容落回可见区中心
            if (visibleFrac < 1 && overlay > 0 && screenW > 1)
            {
                // Converts half the overlay from pixels to drawing units. Continuing the example:
                // view width 87.7 * 1.6 = 140.3, shift 200 * 140.3 / 1600 ≈ 17.5 units toward the
                // covered side.
                double viewW = toHeight * aspect;
                double shift = overlay / 2.0 * viewW / screenW;
                try
                {
                    toTarget += axisU * (onLeft ? shift : -shift);
                }
                catch { }
            }

            if (FocusFramesRt <= 1)
            {
                try
                {
                    using (var vtr = ed.GetCurrentView())
                    {
                        vtr.Target = toTarget;
                        vtr.Height = toHeight;
                        ed.SetCurrentView(vtr);
                    }
                    try { ed.UpdateScreen(); } catch { }
                }
                catch { }
                return true;
            }

            // At least 120 ms overall and 10 ms per frame; 1000 ms over 12 frames gives 83 ms
            // each, and the loop runs 13 frames so the last one lands exactly on the target pose.
            int totalMs = (int)Math.Max(120, ms);
            int frameMs = Math.Max(10, totalMs / FocusFrames);
            for (int i = 0; i <= FocusFrames; i++)
            {
                if (Abort(clock)) return false;
                // Target and height are interpolated linearly from the pose read at start,
                // weighted by the eased fraction.
                double t = EaseOut(i / (double)FocusFrames);
                try
                {
                    using (var vtr = ed.GetCurrentView())
                    {
                        vtr.Target = new Point3d(
                            fromTarget.X + (toTarget.X - fromTarget.X) * t,
                            fromTarget.Y + (toTarget.Y - fromTarget.Y) * t,
                            fromTarget.Z + (toTarget.Z - fromTarget.Z) * t);
                        vtr.Height = fromHeight + (toHeight - fromHeight) * t;
                        ed.SetCurrentView(vtr);
                    }
                    try { ed.UpdateScreen(); } catch { }
                }
                catch { }
                Thread.Sleep(frameMs);
            }
            return true;
        }

        private static void RestoreCam(Editor ed, Point3d target, double h)
        {
            // A height of 0 marks a failed snapshot and the view is left alone; only target and
            // height are reset.
            if (ed == null || h <= 0) return;
            try
            {
                using (var vtr = ed.GetCurrentView())
                {
                    vtr.Target = target;
                    vtr.Height = h;
                    ed.SetCurrentView(vtr);
                }
            }
            catch { }
        }

        // 让该组从箱顶之上 margin 处开始下落：返回需要拎起的高度（至少 margin）
        private static double FallFromTop(Document doc, IList<ObjectId> ids, double boxTop, double margin)
        {
            // An empty group returns 0, which DropGroup treats as nothing to drop.
            if (ids == null || ids.Count == 0) return 0;
            if (margin <= 0) margin = 10;
            // Without extents the group is treated as already at boxTop, so the lift comes out as
            // margin.
            double groupTop = BBoxOf(doc, ids, out Point3d gmin, out Point3d gmax) ? gmax.Z : boxTop;
            // The lift brings the group top to margin above the box top, never less than margin.
            // Worked: box top 100, margin 20, group top 90 gives 30; group top 115 gives 5, raised
            // to 20.
            double lift = boxTop + margin - groupTop;
            return lift < margin ? margin : lift;
        }

        /// <summary>
        /// Shows the group, lifts it by dropH, optionally hovers, then eases it down over
        /// DropFrames frames; every move goes through ShiftZ so _dispZ stays in step, and the group
        /// ends at the Z it had before the call.
        /// </summary>
        private static void DropGroup(Document doc, Editor ed, IList<ObjectId> ids, double dropH, double ms, Stopwatch clock, int holdMs = 0)
        {
            if (ids == null || ids.Count == 0) return;
            // Zero or negative height only reveals the group.
            if (dropH <= 0)
            {
                SetVisible(doc, ed, ids, true);
                return;
            }
            SetVisible(doc, ed, ids, true);
            ShiftZ(doc, ed, ids, dropH);
            double cur = dropH;
            if (holdMs > 0 && !Abort(clock))
                Thread.Sleep(holdMs);

            // 850 ms over 14 frames truncates to 60 ms per frame; 780 gives 55.
            int frameMs = (int)Math.Max(8, ms / DropFrames);
            for (int i = 1; i <= DropFrames; i++)
            {
                if (Abort(clock)) break;
                double t = i / (double)DropFrames;
                // Offset still above rest: at i 7 (t 0.5) EaseOut is 0.75, so a 50-unit drop has
                // 12.5 left; each frame moves by the difference from the previous offset.
                double next = dropH * (1 - EaseOut(t));
                ShiftZ(doc, ed, ids, next - cur);
                cur = next;
                Thread.Sleep(frameMs);
            }
            // When the loop breaks on abort, the leftover offset is removed in one move so the
            // group still lands at rest.
            if (Math.Abs(cur) > 1e-9)
                ShiftZ(doc, ed, ids, -cur);
        }

        private static void SinkIn(Document doc, Editor ed, IList<ObjectId> ids, double liftH, Stopwatch clock)
        {
            if (ids == null || ids.Count == 0 || liftH <= 0) return;
            double done = 0;
            // 1200 ms over 20 frames gives 60 ms each; done tracks how far the content has been
            // lowered so far.
            int frameMs = (int)Math.Max(10, SinkMs / SinkFrames);
            for (int i = 1; i <= SinkFrames; i++)
            {
                if (Abort(clock)) break;
                double t = i / (double)SinkFrames;
                double next = liftH * EaseOut(t);
                ShiftZ(doc, ed, ids, -(next - done));
                done = next;
                Thread.Sleep(frameMs);
            }
            // After an abort the rest of liftH is lowered at once, so the sink completes even when
            // cut short.
            if (Math.Abs(done - liftH) > 1e-9)
                ShiftZ(doc, ed, ids, -(liftH - done));
        }

        private static void SetSwIso(Editor ed)
        {
            try
            {
                // Normalised (-1, -1, 1) looks from south-west and above, the south-west isometric
                // view; the regen redraws with the new direction.
                Vector3d dir = new Vector3d(-1, -1, 1).GetNormal();
                using (var vtr = ed.GetCurrentView())
                {
                    vtr.ViewDirection = dir;
                    ed.SetCurrentView(vtr);
                }
                try { ed.Regen(); } catch { }
            }
            catch { }
        }

        // 沿 Z 平移，并把位移累计到 _dispZ，收尾时按累计量归位
        private static void ShiftZ(Document doc, Editor ed, IList<ObjectId> ids, double dz)
        {
            if (doc == null || ids == null || ids.Count == 0) return;
            // Moves below 1e-12 are skipped, so they are neither applied nor recorded.
            if (Math.Abs(dz) < 1e-12) return;
            Database db = doc.Database;
            if (db == null) return;

            // One displacement matrix for the whole batch, applied in a single transaction.
            Matrix3d move = Matrix3d.Displacement(new Vector3d(0, 0, dz));
            var moved = new List<ObjectId>();
            bool committed = false;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    try
                    {
                        var ent = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                        if (ent == null) continue;
                        ent.TransformBy(move);
                        // Only ids actually transformed are remembered, and they enter _dispZ only
                        // after a successful commit, so RestorePos reverses exactly what was
                        // committed.
                        moved.Add(id);
                    }
                    catch { }
                }
                try
                {
                    tr.Commit();
                    committed = true;
                }
                catch { }
            }
            if (committed)
            {
                foreach (ObjectId id in moved)
                {
                    double prev;
                    if (!_dispZ.TryGetValue(id, out prev)) prev = 0;
                    // Displacements add up: raising by 135 and later sinking by 135 leaves 0 for
                    // that id.
                    _dispZ[id] = prev + dz;
                }
            }
            try { ed.UpdateScreen(); } catch { }
        }

        private static void SetVisible(Document doc, Editor ed, IList<ObjectId> ids, bool vis)
        {
            if (doc == null || ids == null || ids.Count == 0) return;
            Database db = doc.Database;
            if (db == null) return;

            // Ids are recorded before the write, so even those that fail to open here are tried
            // again by RestoreVisible.
            foreach (ObjectId id in ids)
                _touched.Add(id);

            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    try
                    {
                        var ent = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                        // Visible only changes display; the entity stays in the drawing.
                        if (ent != null) ent.Visible = vis;
                    }
                    catch { }
                }
                try { tr.Commit(); } catch { }
            }
            try { ed.UpdateScreen(); } catch { }
        }

        private static void RestorePos(Document doc)
        {
            if (doc == null || _dispZ.Count == 0)
            {
                _dispZ.Clear();
                return;
            }
            try
            {
                Database db = doc.Database;
                if (db == null)
                {
                    _dispZ.Clear();
                    return;
                }

                // 按相同位移分组，每组一次事务移回
                var byOffset = new Dictionary<double, List<ObjectId>>();
                foreach (var kv in _dispZ)
                {
                    // Entries whose net displacement is about zero, such as content lifted and
                    // fully sunk back, are not moved.
                    if (Math.Abs(kv.Value) < 1e-9) continue;
                    // Rounding to 6 places lets ids with equal offsets share one key and one
                    // transaction; 135.0000001 and 135.0 both fall under 135.
                    double key = Math.Round(kv.Value, 6);
                    List<ObjectId> list;
                    if (!byOffset.TryGetValue(key, out list))
                    {
                        list = new List<ObjectId>();
                        byOffset[key] = list;
                    }
                    list.Add(kv.Key);
                }

                foreach (var kv in byOffset)
                {
                    // Moves each id in the group down by its key, undoing the accumulated lift.
                    Matrix3d back = Matrix3d.Displacement(new Vector3d(0, 0, -kv.Key));
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in kv.Value)
                        {
                            try
                            {
                                var ent = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                                if (ent != null) ent.TransformBy(back);
                            }
                            catch { }
                        }
                        try { tr.Commit(); } catch { }
                    }
                }
                try { doc.Editor.UpdateScreen(); } catch { }
            }
            catch { }
            finally
            {
                // Cleared even if restoring threw, so the next run starts empty.
                _dispZ.Clear();
            }
        }

        private static void RestoreVisible(Document doc)
        {
            if (doc == null || _touched.Count == 0)
            {
                _touched.Clear();
                return;
            }
            try
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in _touched)
                    {
                        try
                        {
                            var ent = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                            // Only invisible entities are written; every touched one ends visible,
                            // including any that were hidden before the animation.
                            if (ent != null && !ent.Visible) ent.Visible = true;
                        }
                        catch { }
                    }
                    try { tr.Commit(); } catch { }
                }
                try { doc.Editor.UpdateScreen(); } catch { }
            }
            catch { }
            finally
            {
                _touched.Clear();
            }
        }

        // 扫当前空间里本族图层（文字层除外）带装箱标记的实体，按步、按层、按种类分组
        private static int Collect(Document doc, CommandsPack3D.PackLayerSet set, SortedDictionary<int, StepGroup> byStep)
        {
            // Counts only entities placed into a group; this is the n TryPlay compares with 0 and
            // BigCount.
            int count = 0;
            Database db = doc.Database;
            var layers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string layer in set.All)
                layers.Add(layer);
            // The text layer is excluded from the scan; texts are gathered by CollectTexts and
            // only hidden, never moved. Layer names compare case-insensitively.
            layers.Remove(set.Txt);

            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Scans only the current space block record.
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead, false);
                foreach (ObjectId id in space)
                {
                    Entity ent = null;
                    try
                    {
                        ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    }
                    catch { }
                    if (ent == null) continue;

                    int step, layerNo, kind;
                    string tag;
                    // Entities off the family's layers or without readable pack metadata are
                    // skipped.
                    if (!layers.Contains(ent.Layer ?? "") || !CommandsPack3D.TryReadPackMeta(ent, out step, out layerNo, out kind, out tag))
                        continue;

                    StepGroup grp;
                    // A group is created the first time a step number appears, even if that entity
                    // then matches no kind and is not counted.
                    if (!byStep.TryGetValue(step, out grp))
                    {
                        grp = new StepGroup();
                        grp.Step = step;
                        byStep[step] = grp;
                    }

                    // A positive layer number wins over the kind: such entities go to ByLayer
                    // under that number whatever their kind.
                    if (layerNo > 0)
                    {
                        List<ObjectId> list;
                        if (!grp.ByLayer.TryGetValue(layerNo, out list))
                        {
                            list = new List<ObjectId>();
                            grp.ByLayer[layerNo] = list;
                        }
                        list.Add(id);
                        count++;
                    }
                    else
                    {
                        // Kinds not listed fall through uncounted and are never animated.
                        switch ((PackModel3D.Kind)kind)
                        {
                            case PackModel3D.Kind.Carton:
                                grp.Carton.Add(id);
                                count++;
                                break;
                            case PackModel3D.Kind.BottomFoam:
                                grp.Bottom.Add(id);
                                count++;
                                break;
                            case PackModel3D.Kind.SideFoam:
                                grp.Side.Add(id);
                                count++;
                                break;
                            case PackModel3D.Kind.TopFoam:
                                grp.Top.Add(id);
                                count++;
                                break;
                            case PackModel3D.Kind.Corner:
                                grp.Corner.Add(id);
                                count++;
                                break;
                            case PackModel3D.Kind.Eva:
                                grp.Eva.Add(id);
                                count++;
                                break;
                        }
                    }
                }
                try { tr.Commit(); } catch { }
            }
            return count;
        }

        /// <summary>
        /// Gathers every entity on the text layer in the current space, with no metadata check, so
        /// all of them are hidden during playback.
        /// </summary>
        private static void CollectTexts(Document doc, string txtLayer, List<ObjectId> outp)
        {
            if (doc == null || string.IsNullOrEmpty(txtLayer) || outp == null) return;
            try
            {
                Database db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead, false);
                    foreach (ObjectId id in space)
                    {
                        Entity ent = null;
                        try
                        {
                            ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                        }
                        catch { }
                        if (ent == null) continue;
                        if (string.Equals(ent.Layer ?? "", txtLayer, StringComparison.OrdinalIgnoreCase))
                            outp.Add(id);
                    }
                    try { tr.Commit(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Ids of one step's entities split by role; Collect fills the lists and the play routines
        /// read them.
        /// </summary>
        private sealed class StepGroup
        {
            public int Step;
            /// <summary>
            /// Layered content keyed by layer number, sorted so playback takes the lowest number
            /// first.
            /// </summary>
            public readonly SortedDictionary<int, List<ObjectId>> ByLayer = new SortedDictionary<int, List<ObjectId>>();
            public readonly List<ObjectId> Carton = new List<ObjectId>();
            public readonly List<ObjectId> Bottom = new List<ObjectId>();
            public readonly List<ObjectId> Side = new List<ObjectId>();
            public readonly List<ObjectId> Top = new List<ObjectId>();
            public readonly List<ObjectId> Corner = new List<ObjectId>();
            public readonly List<ObjectId> Eva = new List<ObjectId>();

            /// <summary>
            /// Order: layers by ascending number, then side, EVA, corner, top; carton and bottom
            /// foam are left out.
            /// </summary>
            public List<ObjectId> ContentIds()
            {
                var ids = new List<ObjectId>();
                foreach (var kv in ByLayer)
                    ids.AddRange(kv.Value);
                ids.AddRange(Side);
                ids.AddRange(Eva);
                ids.AddRange(Corner);
                ids.AddRange(Top);
                return ids;
            }

            /// <summary>
            /// Carton and bottom foam, which the play routines reveal in place without dropping.
            /// </summary>
            public List<ObjectId> ShellIds()
            {
                var ids = new List<ObjectId>();
                ids.AddRange(Carton);
                ids.AddRange(Bottom);
                return ids;
            }

            /// <summary>
            /// Total of all lists, matching how Collect counts this group's entities.
            /// </summary>
            public int Count
            {
                get
                {
                    int n = Carton.Count + Bottom.Count + Side.Count + Top.Count + Corner.Count + Eva.Count;
                    foreach (var kv in ByLayer)
                        n += kv.Value.Count;
                    return n;
                }
            }
        }
    }
}
