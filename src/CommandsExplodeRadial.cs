/*
 * Runs an interactive AutoCAD command that pushes a group of 3D solids outward from a shared
 * center, each along its own radial direction, and writes the new positions back into the drawing.
 * The entry method collects the solids, either from the user's selection or from every model-space
 * solid that carries panel metadata. It rebuilds each solid's assembled position from that
 * metadata and takes the center as the mean of those positions. It then checks whether the
 * existing offsets already form one uniform radial layout that can be continued. A loop alternates
 * a keyword/pick jig with a drag jig that turns cursor radius into a distance. Every commit goes
 * through ApplyRadial, which moves each solid, moves its linked label and merges the new offset
 * into the metadata. All static helpers and both jigs share the static session, which the entry
 * method clears in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.GraphicsInterface;
using Peltaren.Services;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Peltaren
{
    /// <summary>
    /// 3D 径向爆炸法。
    ///
    /// 沿着爆炸中心 → 各板件几何中心的半径方向把板件外扩；与<b>轴×距离法</b>（CommandsExplodeExpand）
    /// 在同一套数据模型上运作：每块板都带着 <see cref="ModelMeta.PanelMeta"/>（装配原位 OrigPos +
    /// 累计偏移 ExplodeVec）。本命令据此把当前位置 P 反算回装配原位 O = P − 累计偏移，爆炸中心 =
    /// 选中板自中心（与"三轴距离"法一致，看总装图、查装配关系更直观），再把 O 沿 (O − 中心) 方向
    /// 推到半径 d。同一样品不轴/径向交替爆炸都逆回装配原位，互不累积。
    ///
    /// 为什么再加这一法：板数多、又有转角板的门板，统一轴距法会把不同转角板送进同一块重叠区；
    /// 径向法按各自到中心的方位把板件沿各自的外法向推开，重叠区天然清空。
    ///
    /// 操作：选整套模型（板件自动计算爆炸中心）→ 移动鼠标（离中心越远板件胀得越开，实时预览）→
    /// 点一下落盘 → 可继续调 / 复位 / 切预览 / 输数值 / 完成（空格 / Esc）。
    /// </summary>
    public partial class CommandsExplodeRadial
    {
        /// <summary>
        /// Above 40 panels the drag preview starts in bounding-box wireframe mode (the mode the
        /// Mode toggle labels as fast) instead of drawing every solid clone.
        /// </summary>
        const int WireLimit = 40;
        /// <summary>
        /// Relative tolerance for the radial-alignment test: tol = max(1, |projection| × 0.01). For
        /// example, a projection of 500 gives tol 5, and a projection of 50 gives the floor of 1.
        /// </summary>
        const double DirTolRel = 0.01;

        /// <summary>
        /// The one active session, shared by the static helpers and the jigs. It is null outside
        /// the command, and the helpers return early when it is null.
        /// </summary>
        static Session _s;

        /// <summary>
        /// Per-panel working state. It is built once at command start and then updated in place by
        /// ApplyRadial and by the drag preview.
        /// </summary>
        sealed class PanelRef
        {
            public ObjectId Id;
            public Point3d Orig;     // 该板的装配原位（世界系）
            public Vector3d Dir;     // 自爆炸中心指向该板的单位几何外法向（零向量 = 重合无方位）
            public Vector3d CurVec;  // 当前累计偏移（重建当前位置用）
            /// <summary>
            /// Ghost is an in-memory clone that the drag preview draws. GhostVec is the offset the
            /// clone currently sits at, so later moves apply only the difference.
            /// </summary>
            public Entity Ghost;     // 拖动预览用的克隆
            public Vector3d GhostVec;
            /// <summary>
            /// Holds the 8 corners × 3 coordinates (24 doubles) from BoxCorners, in world space at
            /// the panel's current position. ApplyRadial shifts these by each move rather than
            /// re-reading the extents.
            /// </summary>
            public double[] Box;
        }

        sealed class Session
        {
            public Point3d Center;       // 爆炸中心 = 各板装配原位的平均值
            /// <summary>
            /// Scale of the gizmo: 35% of the largest model dimension, clamped to 120..1200.
            /// </summary>
            public double  ArrowLen;
            public double  MaxDim;
            public double  MaxR;         // 离中心最远的板到中心的距离（建议爆炸距离）
            public double  Dist;         // 当前广义距离（zoom/距离/拖动 都改它）
            public bool    Wire;
            /// <summary>
            /// True when Dist matches an applied radial layout. It is set at start when the
            /// continuation test passes, and after every ApplyRadial.
            /// </summary>
            public bool    Cont;
            /// <summary>
            /// Records whether any panel had a non-zero offset at start. It only selects which
            /// start-up message is printed.
            /// </summary>
            public bool    HadExploded;
            public Vector3d ViewDir;     // Gizmo 平面法向（当前视图方向）
            public readonly List<PanelRef> Panels = new List<PanelRef>();
        }

        /// <summary>
        /// Flow of the command: select or auto-collect solids, build the session inside one
        /// read-only transaction, print guidance, run the interaction loop, then clean up in
        /// finally.
        /// </summary>
        [CommandMethod("PELTAREN_3D_EXPLODE", CommandFlags.Modal)]
        public void ExplodeRadial()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;   // 专业版有效期检测（与其它命令一致）

            Database db = doc.Database;
            Editor ed = doc.Editor;

            // 确保图形区（而非浮动面板）拿到键盘输入 —— 进 Jig 的键盘提示必须发到图形区
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

            // 选源
            var ss = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") });
            // Pressing Enter gives no selection, which leaves explicitIds empty and triggers
            // auto-collection below. Only Cancel aborts; other non-OK statuses fall through the
            // same way.
            ed.WriteMessage("\n[径向爆炸] 框选整套模型（3DSOLID；直接回车=自动收集全图已带板件元数据的实体）: ");
            var explicitIds = new List<ObjectId>();
            try
            {
                var psr = ed.GetSelection(ss);
                if (psr.Status == PromptStatus.Cancel) { ed.WriteMessage("\n已取消。"); return; }
                if (psr.Status == PromptStatus.OK && psr.Value != null && psr.Value.Count > 0)
                    explicitIds.AddRange(psr.Value.GetObjectIds());
            }
            catch (System.Exception e) { ed.WriteMessage("\n选择出错: " + e.Message); return; }

            // The session is created before the try block, so the finally block can always walk
            // its panel list, even after an early return.
            _s = new Session();
            Extents3d totalExt = new Extents3d();
            // The first usable panel's extents seed totalExt, and later panels are merged in with
            // AddExtents.
            bool extInit = true;
            int noMetaCount = 0;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // 没框选 → 自动收集全图所有带板件元数据且体（Solid3d）的实体（含已爆炸的）
                    if (explicitIds.Count == 0)
                    {
                        // Walks every entity in model space, keeping only non-erased Solid3d
                        // objects that have panel metadata, including ones that are already
                        // exploded.
                        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
                            SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                        {
                            Entity e = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                            if (e == null || e.IsErased) continue;
                            if (!(e is Solid3d)) continue;
                            if (!ModelMeta.HasMeta(e)) continue;
                            explicitIds.Add(id);
                        }
                        ed.WriteMessage($"\n自动收集到 {explicitIds.Count} 块带元数据的板件");
                    }

                    // The transaction only read objects, so committing it here changes nothing in
                    // the drawing.
                    if (explicitIds.Count < 2)
                    {
                        ed.WriteMessage($"\n至少需要 2 块板才有爆炸意义（当前 {explicitIds.Count} 块），已取消。");
                        tr.Commit(); return;
                    }

                    // 收板件几何外框 + 元数据
                    foreach (var id in explicitIds.Distinct())
                    {
                        Entity e = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                        if (e == null || e.IsErased || !(e is Solid3d)) continue;
                        Extents3d ext;
                        // Solids whose extents throw are skipped and get no panel entry.
                        try { ext = e.GeometricExtents; }
                        catch { continue; }

                        var pr = new PanelRef { Id = id };
                        var pm = ModelMeta.ReadMeta(e);
                        // 装配原位 + 累计偏移（无元数据/已归零 → 用当前几何中心作装配原位，与 Expand 一致）
                        if (pm != null && (pm.Value.Exploded || pm.Value.OrigPos.DistanceTo(Point3d.Origin) > 1e-6))
                        {
                            // Stored metadata is used when it is marked exploded or has a
                            // non-origin OrigPos. An unexploded panel keeps a zero CurVec, so its
                            // current position equals its assembled position.
                            pr.Orig   = pm.Value.OrigPos;
                            pr.CurVec = pm.Value.Exploded ? pm.Value.ExplodeVec : new Vector3d(0, 0, 0);
                        }
                        else
                        {
                            // Otherwise the current extents center becomes the assembled position.
                            // noMetaCount counts only panels with no metadata at all, not panels
                            // whose metadata has a zero OrigPos.
                            pr.Orig   = new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2,
                                                    (ext.MinPoint.Y + ext.MaxPoint.Y) / 2,
                                                    (ext.MinPoint.Z + ext.MaxPoint.Z) / 2);
                            pr.CurVec = new Vector3d(0, 0, 0);
                            if (pm == null) noMetaCount++;
                        }
                        pr.Box = BoxCorners(ext);

                        // 拖动预览用的克隆（线框 / 实体切换）
                        try
                        {
                            // The clone starts at the entity's current position, which is why
                            // GhostVec starts equal to CurVec. If cloning fails, Ghost stays null
                            // and only the wireframe box is previewed for that panel.
                            pr.Ghost = (Entity)e.Clone();
                            pr.Ghost.LayerId = e.LayerId;
                            pr.GhostVec = pr.CurVec;
                        }
                        catch { pr.Ghost = null; }

                        _s.Panels.Add(pr);
                        if (extInit) { totalExt = ext; extInit = false; }
                        else totalExt.AddExtents(ext);
                    }

                    // Panels skipped above for errors or wrong type can leave fewer than two.
                    if (_s.Panels.Count < 2)
                    {
                        ed.WriteMessage("\n有效板件不足 2 块，已取消。");
                        tr.Commit(); return;
                    }

                    // 爆炸中心 = 各板装配原位的平均值
                    _s.Center = new Point3d(_s.Panels.Average(x => x.Orig.X),
                                            _s.Panels.Average(x => x.Orig.Y),
                                            _s.Panels.Average(x => x.Orig.Z));
                    // A panel within 1e-6 of the center gets a zero Dir. Both ApplyRadial and the
                    // drag preview skip such panels, so they never move.
                    _s.MaxR = 0;
                    foreach (var pr in _s.Panels)
                    {
                        var ofs = pr.Orig - _s.Center;
                        double rr = ofs.Length;
                        pr.Dir = (rr < 1e-6) ? new Vector3d(0, 0, 0) : ofs.GetNormal();
                        if (rr > _s.MaxR) _s.MaxR = rr;
                    }
                    double maxDim = Math.Max(totalExt.MaxPoint.X - totalExt.MinPoint.X,
                                     Math.Max(totalExt.MaxPoint.Y - totalExt.MinPoint.Y,
                                              totalExt.MaxPoint.Z - totalExt.MinPoint.Z));
                    _s.MaxDim = maxDim;
                    // Worked values: a largest side of 2000 gives 700; 200 gives 120 (the floor);
                    // 5000 gives 1200 (the cap).
                    _s.ArrowLen = Math.Min(Math.Max(maxDim * 0.35, 120), 1200);
                    _s.Wire = _s.Panels.Count > WireLimit;
                    _s.ViewDir = ReadViewDir();

                    bool hasEx = _s.Panels.Any(x => x.CurVec.Length > 1e-6);
                    _s.HadExploded = hasEx;
                    // 已有爆炸且全部位移都沿径方向 ⇒ 续调；否则按最远板 MaxR 断开重开
                    double? common = null;
                    bool aligned = true;
                    int motion = 0;
                    // Continuation test over panels that have moved. Each offset must lie along
                    // its Dir within tol, and every projection onto Dir must match the first one
                    // within tol. For example, Dir (1,0,0) and CurVec (500,3,0) give a projection
                    // of 500, tol 5 and a residual of 3, which passes. A second panel projecting
                    // to 520 differs by 20, which fails.
                    foreach (var pr in _s.Panels)
                    {
                        if (pr.CurVec.Length < 1e-6) continue;
                        if (pr.Dir.Length < 1e-6) { aligned = false; break; }   // 真中心板带爆炸 ⇒ 定不了方向
                        motion++;
                        double dotv = pr.CurVec.DotProduct(pr.Dir);
                        double tol = Math.Max(1.0, Math.Abs(dotv) * DirTolRel);
                        Vector3d resid = pr.CurVec - pr.Dir * dotv;
                        if (resid.Length > tol) { aligned = false; break; }
                        if (common == null) common = dotv;
                        else if (Math.Abs(common.Value - dotv) > tol) { aligned = false; break; }
                    }
                    // All moved panels share one radial distance, so that distance (possibly
                    // negative) becomes Dist and later edits start from it.
                    if (aligned && motion > 0 && common != null)
                    {
                        _s.Dist = common.Value;
                        _s.Cont = true;
                    }
                    else
                    {
                        // When MaxR is 1 or less, a fixed 300 is suggested. Nothing is applied
                        // until the user drags or types a value.
                        _s.Dist = (_s.MaxR > 1) ? _s.MaxR : 300.0;  // 首次/不对齐 ⇒ 建议按最远板 MaxR 断开重排（不轴/径向交替爆炸回这里会被逆回装配原位）
                        _s.Cont = false;
                    }

                    tr.Commit();
                }

                if (_s.Panels.Count < 2)
                {
                    ed.WriteMessage("\n有效板件不足 2 块，已取消。");
                    return;
                }
                ed.WriteMessage($"\n[径向爆炸] {_s.Panels.Count} 块板；爆炸中心 = 选中板自中心；离中心最远的板 {_s.MaxR:0} mm");
                if (_s.Cont)
                    ed.WriteMessage("\n[径向爆炸] 检测到当前爆炸就是径向的（距离 " + _s.Dist.ToString("0") + " mm）⇒ 本次是【续调】，可以在这个距离上继续往外拉 / 往里收");
                else if (_s.HadExploded)
                    ed.WriteMessage("\n[径向爆炸] 检测到场景里已有爆炸，但方向对不上径向（多半是三轴爆炸炸的）⇒ 当前建议距离 "
                                   + _s.Dist.ToString("0") + " mm（【尚未应用】；一旦拖动或输入数值，就按径向重新排布）");
                else
                    ed.WriteMessage("\n[径向爆炸] 当前建议距离 " + _s.Dist.ToString("0") + " mm（【尚未应用】；进命令不改动场景，拖了或输了数值才落盘）");
                if (noMetaCount > 0)
                    ed.WriteMessage($"\n提示：{noMetaCount} 块板没有板件元数据，已按当前位置记录装配原位（建议先跑「板件定义」）。");
                ed.WriteMessage("\n操作：移动鼠标（离中心越远 → 板件沿各自径向胀得越开，实时预览）→ 点一下落盘");
                ed.WriteMessage("\n\u3000\u3000\u3000★ 在画面上【任意位置点一下】就能开始拖（径向不需要选轴）；");
                ed.WriteMessage("\n\u3000\u3000\u3000\u3000D=拖拽 / V=输入数值 / R=复位（回装配原位）/ M=线框-实体切换 / 空格=完成");
                ed.WriteMessage("\n\u3000\u3000\u3000★ 提示处【直接空格/回车 = 完成并退出】；Esc 也可结束（已完成的部分保留）。");

                // The loop runs outside the start-up lock and transaction. Each commit opens its
                // own.
                RunLoop(ed);
            }
            finally
            {
                // Runs even if the loop throws, so originals hidden during a drag are shown again.
                // Clones are then disposed, and clearing _s ends the session for every static
                // helper.
                SetPanelsVisible(true);
                foreach (var pr in _s.Panels)
                {
                    try { if (pr.Ghost != null) { pr.Ghost.Dispose(); pr.Ghost = null; } } catch { }
                }
                _s = null;
                try { ed.Regen(); } catch { }
            }
        }

        // ─── 同窗口保活 ─────────────────────────────────────────
        void RunLoop(Editor ed)
        {
            // Keywords end the jig through a Cancel status with Kw set, so Kw is checked before
            // the status. A Cancel with no keyword means Esc, and a picked point goes straight
            // into a drag.
            while (_s != null)
            {
                var jig = new PickRadialJig(_s);
                var res = ed.Drag(jig);
                string kw = jig.Kw;

                if (!string.IsNullOrEmpty(kw))
                {
                    switch (kw)
                    {
                        case "Done": ed.WriteMessage("\n径向爆炸结束。"); return;
                        case "Reset": ApplyRadial(ed, 0, "复位（回到装配原位）"); break;
                        case "Mode":
                            _s.Wire = !_s.Wire;
                            ed.WriteMessage("\n拖动预览：" + (_s.Wire ? "包围盒线框（快）" : "实体（真实）"));
                            break;
                        case "Value":
                            // InputValue returns true only when the value prompt is cancelled,
                            // which ends the command.
                            if (InputValue(ed)) { ed.WriteMessage("\n径向爆炸结束。"); return; }
                            break;
                        case "Drag": DragRadial(ed); break;
                    }
                    continue;
                }
                if (res.Status == PromptStatus.Cancel) { ed.WriteMessage("\n径向爆炸结束。"); return; }
                if (res.Status == PromptStatus.OK) { DragRadial(ed); continue; }
                return;
            }
        }

        /// <summary>
        /// SyncGhosts first moves the clones to the committed offsets, for example after a Reset or
        /// a typed value. The originals are then hidden so only the preview shows. The finally
        /// block syncs again because WorldDraw left the clones at the last preview distance.
        /// </summary>
        static void DragRadial(Editor ed)
        {
            SyncGhosts();
            var dj = new DragRadialJig(_s);
            SetPanelsVisible(false);              // 拖动期间原件隐藏，只留 Gizmo
            try
            {
                if (ed.Drag(dj).Status == PromptStatus.OK) ApplyRadial(ed, dj.Dist, "径向距离 " + dj.Dist.ToString("0") + " mm");
                else ed.WriteMessage("\n本次拖动已取消（距离保持 " + _s.Dist.ToString("0") + " mm）。");
            }
            finally
            {
                SyncGhosts();
                SetPanelsVisible(true);
            }
        }

        /// <summary>把预览克隆体刷到当累计偏移的位置（dV = 当前位置 − 上次预览位置，自带正确旋转）。</summary>
        static void SyncGhosts()
        {
            if (_s == null) return;
            foreach (var pr in _s.Panels)
            {
                if (pr.Ghost == null) continue;
                // Example: CurVec (300,400,0) and GhostVec (100,0,0) move the clone by
                // (200,400,0).
                Vector3d dV = pr.CurVec - pr.GhostVec;
                if (dV.Length > 1e-12)
                {
                    try { pr.Ghost.TransformBy(Matrix3d.Displacement(dV)); } catch { }
                }
                pr.GhostVec = pr.CurVec;
            }
        }

        // ─── 落盘：移动板件 + 写回 OrigPos/ExplodeVec/Exploded ───
        static void ApplyRadial(Editor ed, double dist, string what)
        {
            // The distance is absolute, not incremental: each panel goes to target Dir × dist and
            // moves by target − CurVec. For example, Dir (0.6,0.8,0) and dist 500 give target
            // (300,400,0); with CurVec (100,0,0) the move is (200,400,0). A dist of 0 returns
            // every panel to its assembled position.
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            int moved = 0;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ModelMeta.EnsureRegApp(db, tr);   // 旧图没注册组时此处兜底
                foreach (var pr in _s.Panels)
                {
                    // Panels sitting at the center are skipped completely, so they get neither a
                    // move nor a metadata write.
                    if (pr.Dir.Length < 1e-6) continue;
                    Entity e = tr.GetObject(pr.Id, OpenMode.ForWrite, false) as Entity;
                    if (e == null || e.IsErased) continue;

                    Vector3d target = pr.Dir * dist;          // 目标累计偏移 = 径向单位向量 × 距离
                    Vector3d dV = target - pr.CurVec;
                    Matrix3d mx = Matrix3d.Displacement(dV);
                    // Moves below 1e-9 are not applied and not counted, but the metadata below is
                    // still written.
                    if (dV.Length > 1e-9)
                    {
                        e.TransformBy(mx);
                        moved++;
                        // 标签文字跟着板件移，避免标签留在板件原位
                        if (CommandsAutoHole.BoardToLabel.TryGetValue(pr.Id, out var lblId))
                        {
                            try
                            {
                                // The label is found through a board-to-label map from another
                                // command. A missing or unopenable label is ignored.
                                var lbl = tr.GetObject(lblId, OpenMode.ForWrite, false) as DBText;
                                if (lbl != null && !lbl.IsErased) lbl.TransformBy(mx);
                            }
                            catch { }
                        }
                    }

                    // 元数据：写回累计偏移（merge，不丢 Role/SpanU/...）。
                    // 装配原位 OrigPos 保持不变 —— 后续无论取轴法还是径向法，都从 OrigPos 算新位置
                    var existing = ModelMeta.ReadMeta(e);
                    // A panel without metadata gets a new record. Its OrigPos is the extents
                    // center recorded at start, so later runs treat that point as its assembled
                    // position.
                    ModelMeta.PanelMeta mp = existing ?? new ModelMeta.PanelMeta();
                    mp.OrigPos = pr.Orig;
                    mp.ExplodeVec = target;
                    // A target of zero clears the exploded flag, so after a reset the panel reads
                    // as not exploded at the next start.
                    mp.Exploded = target.Length > 1e-9;
                    ModelMeta.MergeWriteMeta(e, mp);

                    // 推进 CurVec + 包围盒（只加 dV，不重算）
                    pr.CurVec = target;
                    // Only the commit shifts the box corners, keeping them in step with CurVec for
                    // the next preview.
                    if (pr.Box != null)
                        for (int k = 0; k < pr.Box.Length; k += 3)
                        {
                            pr.Box[k]     += dV.X;
                            pr.Box[k + 1] += dV.Y;
                            pr.Box[k + 2] += dV.Z;
                        }
                }
                tr.Commit();
            }
            // Dist and Cont are updated after any commit, including a reset to 0.
            if (_s != null) { _s.Dist = dist; _s.Cont = true; }
            ed.WriteMessage($"\n[径向爆炸] {what}（实际移动 {moved} 块）  当前距离 {dist:0} mm");
        }

        // ─── 数值输入 ─────────────────────────────────────────
        static bool InputValue(Editor ed)
        {
            // Pressing Enter re-applies the current Dist, which moves nothing if the panels are
            // already there. A negative value multiplies each Dir and pulls panels inward.
            var po = new PromptDoubleOptions("\n径向爆炸距离（mm，可负 = 向内收；直接回车 = 保持当前值 " + _s.Dist.ToString("0") + "）: ");
            po.DefaultValue = _s.Dist;
            po.UseDefaultValue = true;
            PromptDoubleResult vr = ed.GetDouble(po);
            if (vr.Status != PromptStatus.OK) return true;     // 取消
            ApplyRadial(ed, vr.Value, "径向距离 " + vr.Value.ToString("0") + " mm");
            return false;      // 设完数值 = 进入下一轮 Jig 继续
        }

        // ─── 拖动期间隐藏 / 恢复原件（只改可见性，不建/删实体）───
        static void SetPanelsVisible(bool visible)
        {
            // Only entities whose visibility differs are changed. Errors are swallowed so cleanup
            // in finally cannot throw from here.
            if (_s == null) return;
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var pr in _s.Panels)
                    {
                        var e = tr.GetObject(pr.Id, OpenMode.ForWrite, false) as Entity;
                        if (e != null && !e.IsErased && e.Visible != visible) e.Visible = visible;
                    }
                    tr.Commit();
                }
            }
            catch { }
        }

        // ─── Gizmo / WorldDraw ───────────────────────────────────
        /// <summary>把世界点 p 投到「过爆炸中心且法向 = 视图方向」的平面上 —— Gizmo 的理论平面。</summary>
        static Point3d ToViewPlane(Session s, Point3d p)
        {
            // Moves p along the view direction into the plane through the center. With a view
            // direction of (0,0,1), a center at z 0 and p at z 50, along = −50, so the result
            // lands at z 0.
            if (s == null) return p;
            Vector3d vd = s.ViewDir;
            if (vd.Length < 1e-9) return p;
            double along = (s.Center - p).DotProduct(vd);      // p 相对中心平面的（带符号）高度
            return p + vd * along;                             // 沿视线方向平移到中心平面
        }

        /// <summary>
        /// Returns two unit axes spanning the plane normal to v, crossing with X and then Y when v
        /// is parallel to Z. For v = Z: Z×Z is zero, Z×X = Y gives a = (0,1,0), and b = Z×Y =
        /// (−1,0,0).
        /// </summary>
        static Vector3d[] ViewPlaneAxes(Vector3d v)
        {
            Vector3d a = v.CrossProduct(Vector3d.ZAxis);
            if (a.Length < 1e-6) a = v.CrossProduct(Vector3d.XAxis);
            if (a.Length < 1e-6) a = v.CrossProduct(Vector3d.YAxis);
            a = a.GetNormal();
            Vector3d b = v.CrossProduct(a);
            if (b.Length < 1e-6) b = Vector3d.YAxis;
            b = b.GetNormal();
            return new[] { a, b };
        }

        /// <summary>
        /// Drawing errors are swallowed so a failure inside the gizmo does not abort the jig.
        /// </summary>
        static void DrawRadialGizmo(WorldDraw draw, Session s, bool dragging, double dist, Point3d cursor, bool hasCursor)
        {
            try { DrawRadialGizmoCore(draw, s, dragging, dist, cursor, hasCursor); } catch { }
        }

        static void DrawRadialGizmoCore(WorldDraw draw, Session s, bool dragging, double dist,
                                        Point3d cursor, bool hasCursor)
        {
            double L = s.ArrowLen;
            // The cross arm is 6% of the arrow length with a minimum of 8. For example, L 700
            // gives 42.
            double arm = Math.Max(L * 0.06, 8);

            Vector3d[] ax = ViewPlaneAxes(s.ViewDir);

            // 中心十字（在当前视图平面内）
            draw.Geometry.WorldLine(s.Center + ax[0] * arm, s.Center - ax[0] * arm);
            draw.Geometry.WorldLine(s.Center + ax[1] * arm, s.Center - ax[1] * arm);

            // The circle uses |dist|, so a negative distance draws the same radius as a positive
            // one. It is built from 48 line segments in the view plane.
            double d = Math.Abs(dist);
            if (d > 1e-6)
            {
                // 半径参考圆（在当前视图平面上）
                const int N = 48;
                Point3d pp = s.Center + ax[0] * d;
                for (int i = 1; i <= N; i++)
                {
                    double t = 2 * Math.PI * i / N;
                    var q = s.Center + ax[0] * (d * Math.Cos(t)) + ax[1] * (d * Math.Sin(t));
                    draw.Geometry.WorldLine(pp, q); pp = q;
                }
            }

            // 拖动：中心到光标（投到理论平面）的实时半径引导线
            if (dragging && hasCursor)
            {
                Point3d c = ToViewPlane(s, cursor);
                if (c.DistanceTo(s.Center) > 1e-6) draw.Geometry.WorldLine(s.Center, c);
            }

            // 数值说明（沿视图右方向偏一点）
            double textAlong = Math.Min(Math.Max(d, L * 0.4), L * 1.3);
            Point3d tp = s.Center + ax[0] * textAlong + ax[1] * (arm * 1.5);
            string tag = "径向距离 " + dist.ToString("0") + (dragging ? " mm  （点一下落盘 / Esc 取消）" : " mm");
            DrawText(draw, tp, tag, Math.Max(L * 0.09, 26), hot: true);
        }

        /// <summary>
        /// Corner index = i·4 + j·2 + m, where bit 4 selects max X, bit 2 max Y and bit 1 max Z.
        /// DrawBox relies on this layout.
        /// </summary>
        static double[] BoxCorners(Extents3d e)
        {
            var r = new double[24]; int k = 0;
            for (int i = 0; i < 2; i++)
            for (int j = 0; j < 2; j++)
            for (int m = 0; m < 2; m++)
            {
                r[k++] = i == 0 ? e.MinPoint.X : e.MaxPoint.X;
                r[k++] = j == 0 ? e.MinPoint.Y : e.MaxPoint.Y;
                r[k++] = m == 0 ? e.MinPoint.Z : e.MaxPoint.Z;
            }
            return r;
        }

        /// <summary>
        /// Two corners share an edge when their indices differ in exactly one bit. The j &gt; i
        /// check draws each of the 12 edges once.
        /// </summary>
        static void DrawBox(WorldDraw draw, double[] b)
        {
            for (int i = 0; i < 8; i++)
                for (int bit = 1; bit <= 4; bit <<= 1)
                {
                    int j = i ^ bit;
                    if (j > i)
                        draw.Geometry.WorldLine(new Point3d(b[i * 3], b[i * 3 + 1], b[i * 3 + 2]),
                                                new Point3d(b[j * 3], b[j * 3 + 1], b[j * 3 + 2]));
                }
        }

        static void DrawText(WorldDraw draw, Point3d pos, string s, double h, bool hot)
        {
            // The text is a temporary object outside the database. It is drawn once and then
            // disposed.
            var t = new DBText { Position = pos, Height = h, TextString = s, WidthFactor = 1.0 };
            t.Color = hot ? Color.FromRgb(255, 214, 0) : Color.FromRgb(230, 237, 243);
            using (t) { draw.Geometry.Draw(t); }
        }

        // ─── 拖动交互：确定点一下落盘 ────────────────────────────
        sealed class PickRadialJig : DrawJig
        {
            /// <summary>
            /// Pick jig: it only reads a point or keyword, and its WorldDraw shows the gizmo at the
            /// session's current Dist.
            /// </summary>
            readonly Session _s;
            Point3d _last = Point3d.Origin;
            public string Kw;
            bool _first = true;
            public PickRadialJig(Session s) { _s = s; }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                var o = new JigPromptPointOptions("\n径向爆炸 [拖拽(Drag) 数值(Value) 复位(Reset) 显示(Mode) 完成(Done)] <空格=完成，Esc=结束>: ");
                o.UserInputControls = UserInputControls.Accept3dCoordinates;
                o.Keywords.Add("Drag"); o.Keywords.Add("Value"); o.Keywords.Add("Reset");
                o.Keywords.Add("Mode"); o.Keywords.Add("Done");
                o.Keywords.Default = "Done";
                PromptPointResult r = prompts.AcquirePoint(o);
                // An empty keyword string is treated as Done, matching the default keyword.
                if (r.Status == PromptStatus.Keyword) { Kw = string.IsNullOrEmpty(r.StringResult) ? "Done" : r.StringResult; return SamplerStatus.Cancel; }
                if (r.Status != PromptStatus.OK) { Kw = null; return SamplerStatus.Cancel; }
                // The first sample always returns OK so the gizmo draws at least once. After that,
                // an unmoved cursor returns NoChange.
                bool unchanged = !_first && _last.DistanceTo(r.Value) < 1e-6;
                _last = r.Value; _first = false;
                return unchanged ? SamplerStatus.NoChange : SamplerStatus.OK;
            }

            protected override bool WorldDraw(WorldDraw draw)
            {
                DrawRadialGizmo(draw, _s, dragging: false, dist: _s.Dist, cursor: Point3d.Origin, hasCursor: false);
                return true;
            }
        }

        /// <summary>
        /// Drag jig that works relative to the cursor. The first sample records a bias so the
        /// distance starts at the session Dist wherever the cursor is, and later samples use radius
        /// + bias.
        /// </summary>
        sealed class DragRadialJig : DrawJig
        {
            readonly Session _s;
            double _bias;            // Dist = |p - center| + bias
            Point3d _cur;
            public double Dist;
            double _r0 = double.NaN;
            double _last = double.NaN;

            public DragRadialJig(Session s) { _s = s; Dist = s.Dist; }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                var o = new JigPromptPointOptions("\n移动鼠标：离中心越远板件胀得越开（实时预览）→ 点一下落盘；Esc 取消本次: ");
                o.UserInputControls = UserInputControls.Accept3dCoordinates;
                PromptPointResult r = prompts.AcquirePoint(o);
                if (r.Status != PromptStatus.OK) return SamplerStatus.Cancel;

                Point3d pp = ToViewPlane(_s, r.Value);   // 投到 Gizmo 理论平面再量距离
                _cur = pp;
                double dr = (pp - _s.Center).Length;     // 光标沿半径方向的距离
                // Example: Dist 500 and a first radius of 200 give a bias of 300. A later radius
                // of 350 then gives 650, and the center gives 300.
                if (double.IsNaN(_r0)) { _r0 = dr; _bias = _s.Dist - dr; _last = _s.Dist; Dist = _s.Dist; return SamplerStatus.OK; }
                double d = dr + _bias;
                // Dragging never produces a negative distance, but a negative starting Dist is
                // kept until the first move.
                if (d < 0) d = 0;
                if (Math.Abs(d - _last) < 1e-6) return SamplerStatus.NoChange;
                _last = d; Dist = d;
                return SamplerStatus.OK;
            }

            protected override bool WorldDraw(WorldDraw draw)
            {
                // Boxes are drawn in both modes from the committed corners plus the preview move.
                // In solid mode the clones are moved to the preview target and GhostVec is
                // updated, so SyncGhosts can later bring them back to CurVec.
                foreach (var pr in _s.Panels)
                {
                    if (pr.Dir.Length < 1e-6) continue;
                    Vector3d target = pr.Dir * Dist;
                    Vector3d dV = target - pr.CurVec;

                    if (pr.Box != null)
                    {
                        var p = new double[pr.Box.Length];
                        for (int k = 0; k < pr.Box.Length; k += 3) { p[k] = pr.Box[k] + dV.X; p[k + 1] = pr.Box[k + 1] + dV.Y; p[k + 2] = pr.Box[k + 2] + dV.Z; }
                        DrawBox(draw, p);
                    }
                    if (!_s.Wire && pr.Ghost != null)
                    {
                        Vector3d gv = target - pr.GhostVec;
                        if (gv.Length > 1e-12)
                        {
                            try { pr.Ghost.TransformBy(Matrix3d.Displacement(gv)); pr.GhostVec = target; }
                            catch { }
                        }
                        try { draw.Geometry.Draw(pr.Ghost); }
                        catch { }
                    }
                }
                DrawRadialGizmo(draw, _s, dragging: true, dist: Dist, cursor: _cur, hasCursor: true);
                return true;
            }
        }
    }
}
