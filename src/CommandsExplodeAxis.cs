/*
 * Spreads a set of 3D solid panels apart along X, Y and Z in an AutoCAD drawing and records the
 * result on each panel. ExplodeAxisCore collects the panels, either from a selection or from
 * model-space solids carrying panel metadata, and groups each axis's assembly coordinates into
 * levels with ComputeRel. It then hands control to RunLoop. RunLoop alternates PickAxisJig, which
 * highlights the axis under the cursor, with DragAxis or PromptAxisValue, which set one axis's
 * step; ApplySteps then moves the panels to Rel × step and writes their metadata. All of these
 * share the static Session _s, which lives from loading until the finally block restores
 * visibility, disposes the ghost clones and sets it back to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Peltaren.Services;

namespace Peltaren
{
    /// <summary>
    /// 三轴爆炸：每块板按原始坐标在 X / Y / Z 三个方向上分档（坐标相差不超过容差 = 同一档），
    /// 位移 = (相对档位X × 步距X, 相对档位Y × 步距Y, 相对档位Z × 步距Z)。
    ///
    /// 交互：选轴（光标靠近某根轴 → 左键锁定，或键入 X / Y / Z）→ 移动鼠标（克隆的 Ghost 实时预览）→ 再点一下落盘。
    /// 三根轴的步距各自记账，写进板件元数据（OrigPos / ExplodeVec / StepX / StepY / StepZ）。
    /// 俯视/仰视时视线与 Z 轴重合，鼠标指定不了 Z 深度，Z 轴改为直接输入步距。
    /// </summary>
    public partial class CommandsExplodeAxis
    {
        /// <summary>
        /// Besides grouping coordinates into levels, the same value is the minimum arrowhead size
        /// in DrawGizmoCore, so changing it also changes the gizmo when ArrowLen is small.
        /// </summary>
        private const double Tol = 10.0;                 // 同档判定容差（mm）
        private const int WireLimit = 40;                // 总件数超过这个数，拖动预览自动切包围盒线框（保流畅）

        /// <summary>
        /// Indexed by the axis number used throughout: 0 = X, 1 = Y, 2 = Z.
        /// </summary>
        private static readonly string[] AxisName = { "X", "Y", "Z" };

        /// <summary>
        /// Per-panel state for one session: where the panel sits in the assembly, which
        /// displacement has been committed to the drawing, and its preview aids.
        /// </summary>
        private sealed class PanelRef
        {
            public ObjectId Id;
            public Point3d Orig;         // 装配原位（增量的基准）
            public Vector3d CurVec;      // 当前已落盘的爆炸位移向量 = (RelX*stepX, RelY*stepY, RelZ*stepZ)
            /// <summary>
            /// Signed level offsets from ComputeRel; multiplying one by the matching step gives
            /// that axis's displacement, so RelX = -1.5 with StepX = 100 puts the panel 150 below
            /// its origin in X.
            /// </summary>
            public double RelX, RelY, RelZ;   // 相对档位（第几档 - 档位平均）
            public Entity Ghost;                              // 跟随预览的克隆，null=本次拖动不可用
            /// <summary>
            /// Displacement the ghost has been moved through since it was cloned; SyncGhosts and
            /// DragAxisJig move the ghost by the difference to a target and then store the target
            /// here.
            /// </summary>
            public Vector3d GhostVec;
            /// <summary>
            /// Eight corners as 24 doubles in BoxCorners order; ApplySteps shifts them by every
            /// committed move so they stay with the entity.
            /// </summary>
            public double[] Box;         // 包围盒线框缓存（x,y,z 一组）
        }

        /// <summary>
        /// Everything one run of the command shares; the static _s points at it from loading until
        /// the finally block clears it, and both jigs read it.
        /// </summary>
        private sealed class Session
        {
            public Point3d Center;
            public double ArrowLen;
            public double MaxDim;
            /// <summary>
            /// Current committed step per axis; ApplySteps overwrites all three together.
            /// </summary>
            public double StepX, StepY, StepZ;
            /// <summary>
            /// Number of coordinate levels ComputeRel found per axis; here it is only shown in the
            /// diagnostic message.
            /// </summary>
            public int NX, NY, NZ;
            /// <summary>
            /// True means only bounding-box wireframes are drawn while dragging; the Mode keyword
            /// toggles it.
            /// </summary>
            public bool Wire;
            public Vector3d ViewDir;                      // 相机方向向量（视线方向）
            public readonly List<PanelRef> Panels = new List<PanelRef>();
        }

        /// <summary>
        /// Static so the static helpers and the jigs can reach the session; it is null outside a
        /// run, which the null checks in SyncGhosts, SetPanelsVisible and IsViewAlongZ guard
        /// against.
        /// </summary>
        private static Session _s;

        /// <summary>
        /// Maps 0 to X and 1 to Y; any other value falls through to Z.
        /// </summary>
        private static Vector3d AxisDir(int ax)
        {
            switch (ax)
            {
                case 0: return Vector3d.XAxis;
                case 1: return Vector3d.YAxis;
                default: return Vector3d.ZAxis;
            }
        }

        // 箭头与文字的横向偏移方向：X→Y、Y→X、Z→X
        private static Vector3d AxisPerp(int ax)
        {
            switch (ax)
            {
                case 1: return Vector3d.XAxis;
                case 0: return Vector3d.YAxis;
                default: return Vector3d.XAxis;
            }
        }

        /// <summary>
        /// Entry point; with no active document, or when ExpiryGuard.Allow returns false, the
        /// command ends without prompting.
        /// </summary>
        [CommandMethod("PELTAREN_3D_EXPLODE_AXIS", CommandFlags.Modal)]
        public void ExplodeAxis()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            ExplodeAxisCore(doc);
        }

        /// <summary>三轴爆炸的主体（授权检查之后）。</summary>
        public void ExplodeAxisCore(Document doc)
        {
            var db = doc.Database;
            var ed = doc.Editor;

            // A failure to focus the drawing view is ignored and the selection prompt still runs.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

            // 1) 选对象：整个柜体框一下（3DSOLID）；直接回车 = 自动收集全图已带元数据的板件
            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") });
            ed.WriteMessage("\n[三轴爆炸] 框选整个柜体（3DSOLID；直接回车=自动收集全图已带板件元数据的实体）: ");
            var ids = new List<ObjectId>();
            try
            {
                // Cancel ends the command; any other non-OK status, such as pressing Enter, leaves
                // ids empty, and that triggers model-space collection below.
                var psr = ed.GetSelection(filter);
                if (psr.Status == PromptStatus.Cancel) { ed.WriteMessage("\n已取消。"); return; }
                if (psr.Status == PromptStatus.OK && psr.Value != null && psr.Value.Count > 0)
                    ids.AddRange(psr.Value.GetObjectIds());
            }
            catch (System.Exception ex) { ed.WriteMessage("\n选择出错: " + ex.Message); return; }

            // A new session replaces any previous one; bigExt becomes the union of all accepted
            // panel extents, seeded by the first one.
            _s = new Session();
            var bigExt = new Extents3d();
            bool extInit = true;
            int missingMeta = 0;
            try
            {
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Enter at the selection prompt: gather every non-erased Solid3d in model
                    // space for which ModelMeta.HasMeta is true.
                    if (ids.Count == 0)
                    {
                        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                        foreach (ObjectId mid in ms)
                        {
                            var e = tr.GetObject(mid, OpenMode.ForRead, false) as Entity;
                            if (e == null || e.IsErased) continue;
                            if (e is Solid3d && ModelMeta.HasMeta(e)) ids.Add(mid);
                        }
                        ED(ed, "自动收集到 " + ids.Count + " 块带元数据的板件");
                    }

                    // This check counts raw ids, duplicates included; the second check after the
                    // loop catches cases where too few panels survive filtering.
                    if (ids.Count < 2)
                    {
                        ed.WriteMessage("\n至少需要 2 块板才有爆炸意义（当前 " + ids.Count + " 块），已取消。");
                        tr.Commit(); return;
                    }

                    // Distinct drops repeated ids so one panel is never moved twice; entities
                    // whose extents throw are skipped entirely.
                    foreach (var id in ids.Distinct())
                    {
                        var e = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                        if (e == null || e.IsErased || !(e is Solid3d)) continue;
                        Extents3d ee;
                        try { ee = e.GeometricExtents; } catch { continue; }
                        var pr = new PanelRef { Id = id };
                        var meta = ModelMeta.ReadMeta(e);
                        // Stored metadata is used when it marks the panel exploded or records a
                        // non-origin OrigPos; the session steps come from such panels, so with
                        // several of them the last one read wins.
                        if (meta.HasValue && (meta.Value.Exploded || meta.Value.OrigPos.DistanceTo(Point3d.Origin) > 1e-6))
                        {
                            pr.Orig = meta.Value.OrigPos;
                            pr.CurVec = meta.Value.Exploded ? meta.Value.ExplodeVec : new Vector3d(0, 0, 0);
                            _s.StepX = meta.Value.StepX; _s.StepY = meta.Value.StepY; _s.StepZ = meta.Value.StepZ;
                        }
                        else
                        {
                            // 没有板件元数据：以当前位置为装配原位
                            pr.Orig = new Point3d((ee.MinPoint.X + ee.MaxPoint.X) / 2.0,
                                                  (ee.MinPoint.Y + ee.MaxPoint.Y) / 2.0,
                                                  (ee.MinPoint.Z + ee.MaxPoint.Z) / 2.0);
                            // Panels without usable metadata start unexploded; only panels with no
                            // metadata at all are counted for the warning, not those whose
                            // metadata has a zero OrigPos and no exploded flag.
                            pr.CurVec = new Vector3d(0, 0, 0);
                            if (!meta.HasValue) missingMeta++;
                        }
                        // Corners come from the extents at the panel's current position, so the
                        // box matches CurVec from the start.
                        pr.Box = BoxCorners(ee);
                        // The clone is the solid preview; if cloning fails, the panel still moves
                        // but is previewed only by its box.
                        try { pr.Ghost = (Entity)e.Clone(); pr.Ghost.LayerId = e.LayerId; }
                        catch { pr.Ghost = null; }
                        _s.Panels.Add(pr);
                        if (extInit) { bigExt = ee; extInit = false; }
                        else bigExt.AddExtents(ee);
                    }
                    tr.Commit();
                }

                if (_s.Panels.Count < 2) { ed.WriteMessage("\n有效板件不足 2 块，已取消。"); return; }

                // 2) 每个轴的「档位」与相对第几档 —— 按 Tol 容差聚拢
                var xs = _s.Panels.Select(p => p.Orig.X).ToList();
                var ys = _s.Panels.Select(p => p.Orig.Y).ToList();
                var zsv = _s.Panels.Select(p => p.Orig.Z).ToList();
                var relX = ComputeRel(xs, Tol, out _s.NX);
                var relY = ComputeRel(ys, Tol, out _s.NY);
                var relZ = ComputeRel(zsv, Tol, out _s.NZ);
                for (int i = 0; i < _s.Panels.Count; i++)
                {
                    _s.Panels[i].RelX = relX[i];
                    _s.Panels[i].RelY = relY[i];
                    _s.Panels[i].RelZ = relZ[i];
                }

                // 3) 会话常量
                var center = new Point3d((bigExt.MinPoint.X + bigExt.MaxPoint.X) / 2.0,
                                         (bigExt.MinPoint.Y + bigExt.MaxPoint.Y) / 2.0,
                                         (bigExt.MinPoint.Z + bigExt.MaxPoint.Z) / 2.0);
                // Largest side of the overall extents; it sizes the gizmo.
                var dim = Math.Max(bigExt.MaxPoint.X - bigExt.MinPoint.X, Math.Max(bigExt.MaxPoint.Y - bigExt.MinPoint.Y, bigExt.MaxPoint.Z - bigExt.MinPoint.Z));
                _s.Center = center;
                _s.MaxDim = dim;
                // Arrow length is 35% of that size clamped to 120..1200: 2000 gives 700, 100 gives
                // 120, 5000 gives 1200.
                _s.ArrowLen = Math.Min(Math.Max(dim * 0.35, 120.0), 1200.0);
                _s.Wire = _s.Panels.Count > WireLimit;
                // Read once, so changing the view during the command does not update hit testing
                // or the Z-axis fallback.
                _s.ViewDir = ReadViewDir();

                // 4) 布局诊断文字
                var spanX = _s.Panels.Max(p => p.Orig.X) - _s.Panels.Min(p => p.Orig.X);
                var spanY = _s.Panels.Max(p => p.Orig.Y) - _s.Panels.Min(p => p.Orig.Y);
                var spanZ = _s.Panels.Max(p => p.Orig.Z) - _s.Panels.Min(p => p.Orig.Z);
                ed.WriteMessage(string.Format("\n[三轴爆炸] {0} 块板；档位：X {1} 档（跨度 {2:0}）/ Y {3} 档（{4:0}）/ Z {5} 档（{6:0}）",
                    _s.Panels.Count, _s.NX, spanX, _s.NY, spanY, _s.NZ, spanZ));
                // A positive Z component in ViewDir is reported as looking up, anything else as
                // looking down.
                ed.WriteMessage(string.Format("\n[三轴爆炸] 视线 {0}（{1}）", _s.ViewDir.Z > 0 ? "仰视" : "俯视",
                    IsViewAlongZ() ? "视线与 Z 轴重合 —— Z 轴箭头会缩成一点、鼠标指定不了 Z 深度" : "斜视 —— 三轴都可拖"));
                if (missingMeta > 0) ed.WriteMessage("\n提示：" + missingMeta + " 块板没有板件元数据，已按当前位置记录装配原位（建议先跑「板件定义」）。");
                ed.WriteMessage("\n当前步距：X " + _s.StepX.ToString("0") + " / Y " + _s.StepY.ToString("0") + " / Z " + _s.StepZ.ToString("0") + " mm（★ 三根轴各自记账，换轴不会把已调好的轴还原）");
                ed.WriteMessage("\n操作：移动光标靠近某根轴 → 左键点一下锁定 → 移动鼠标（板件实时跟着走）→ 再点一下落盘；换轴重复");
                ed.WriteMessage("\n　　　★ 选轴提示处**直接空格 = 完成并退出**；Esc 也可结束。");
                if (IsViewAlongZ()) ed.WriteMessage("\n★ 拖 Z 轴请先把视图切到「西南等轴测」（视线与 Z 轴重合时，屏幕上沿 Z 走不产生任何像素位移，鼠标物理上没法指定 Z 深度）；也可以直接键入 Z 输入步距。");

                // Blocks until the user finishes; the finally block below runs whether RunLoop
                // returns or throws.
                RunLoop(ed);
            }
            finally
            {
                // The order matters: visibility is restored and ghosts are disposed while _s is
                // still set, because SetPanelsVisible returns early once _s is null.
                SetPanelsVisible(true);
                foreach (var p in _s.Panels)
                {
                    try { if (p.Ghost != null) { p.Ghost.Dispose(); p.Ghost = null; } } catch { }
                }
                _s = null;
                try { ed.Regen(); } catch { }
            }
        }

        // ---------------------------------------------------------------
        // 交互主循环：选轴 → 拖动 / 键入数值 / 复位 / 模式
        // ---------------------------------------------------------------
        private void RunLoop(Editor ed)
        {
            // Each pass builds a fresh PickAxisJig; the loop leaves by return on Done, Cancel, a
            // finished value input or any other status.
            while (_s != null)
            {
                var jig = new PickAxisJig(_s);
                var pr = ed.Drag(jig);   // ★ 必须用 Drag：静态 Jig 会把「上一个命令的空格重复」当成空字符串返回
                // A keyword makes the jig's sampler return Cancel, so Kw is checked before
                // pr.Status; otherwise a keyword would be read as Esc.
                var kw = jig.Kw;
                if (!string.IsNullOrEmpty(kw))
                {
                    if (kw == "Done") { ed.WriteMessage("\n三轴爆炸结束。"); return; }
                    else if (kw == "Reset") { ApplySteps(ed, 0, 0, 0, "复位（回到装配原位）"); }
                    else if (kw == "Mode")
                    {
                        // This only affects the solid ghosts in DragAxisJig; box wireframes are
                        // drawn in both modes.
                        _s.Wire = !_s.Wire;
                        ed.WriteMessage("\n拖动预览：" + (_s.Wire ? "包围盒线框（快）" : "实体（真实）"));
                    }
                    else if (kw == "Value")
                    {
                        // InputValue returns true when the user ends the command at its prompt.
                        if (InputValue(ed)) { ed.WriteMessage("\n三轴爆炸结束。"); return; }
                    }
                    else if (kw == "X" || kw == "Y" || kw == "Z")
                    {
                        DragAxis(ed, kw == "X" ? 0 : (kw == "Y" ? 1 : 2));
                    }
                    continue;
                }

                if (pr.Status == PromptStatus.Cancel) { ed.WriteMessage("\n三轴爆炸结束。"); return; }
                if (pr.Status == PromptStatus.OK)
                {
                    // A click takes the axis HitAxis last reported; -1 means no axis qualified.
                    if (jig.Active >= 0) DragAxis(ed, jig.Active);
                    else ed.WriteMessage("\n光标离三轴都太远（或太靠近箭头根部）——请靠近某根轴的中段再点，或直接键入 X / Y / Z 选轴。");
                    continue;
                }
                // Any status other than Cancel or OK also ends the command.
                return;
            }
        }

        private static void DragAxis(Editor ed, int ax)
        {
            if (ax == 2 && IsViewAlongZ())    // 视线与 Z 轴重合：鼠标给不出 Z 深度，改为输入步距
            {
                ed.WriteMessage("\n当前是俯视/仰视图：视线与 Z 轴重合，鼠标无法指定 Z 深度。请直接输入步距（也可以先切到「西南等轴测」再拖）。");
                PromptAxisValue(ed, 2);
                return;
            }
            // Ghosts start at the committed displacement so the preview begins where the panels
            // are.
            SyncGhosts();
            var jig = new DragAxisJig(_s, ax);
            SetPanelsVisible(false);     // 真实实体先藏起来，预览全靠 Ghost
            // A cancelled drag can leave ghosts at an uncommitted preview position; the finally
            // block pulls them back to CurVec and shows the real entities again.
            try
            {
                var r = ed.Drag(jig);
                if (r.Status == PromptStatus.OK)
                {
                    double newAx;
                    // Only the dragged axis changed; the other two steps pass through from the jig
                    // with their session values.
                    switch (ax) { case 1: newAx = jig.StepY; break; case 2: newAx = jig.StepZ; break; default: newAx = jig.StepX; break; }
                    ApplySteps(ed, jig.StepX, jig.StepY, jig.StepZ, AxisName[ax] + " 步距 " + newAx.ToString("0") + " mm");
                }
                else ed.WriteMessage("\n本次" + AxisName[ax] + "轴拖动已取消。");
            }
            finally { SyncGhosts(); SetPanelsVisible(true); }
        }

        // 把 Ghost 对齐到已落盘的位移
        private static void SyncGhosts()
        {
            if (_s == null) return;
            foreach (var p in _s.Panels)
            {
                if (p.Ghost == null) continue;
                // Moves by the difference only, so calling it when ghosts are already aligned does
                // nothing.
                var d = p.CurVec - p.GhostVec;
                if (d.Length > 1e-12)
                {
                    try { p.Ghost.TransformBy(Matrix3d.Displacement(d)); } catch { }
                }
                p.GhostVec = p.CurVec;
            }
        }

        // 真正落盘：每块板移到 档位×新步距，并写回元数据
        private static void ApplySteps(Editor ed, double sx, double sy, double sz, string what)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            int moved = 0;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Runs once per call, before any MergeWriteMeta below.
                ModelMeta.EnsureRegApp(db, tr);
                foreach (var p in _s.Panels)
                {
                    var e = tr.GetObject(p.Id, OpenMode.ForWrite, false) as Entity;
                    if (e == null || e.IsErased) continue;
                    // Targets are absolute and only the difference from CurVec is applied, so
                    // repeating the same steps moves nothing. Example: RelX = -1, old StepX 100,
                    // new 200: CurVec.X is -100, want is -200, so the move is -100.
                    var want = new Vector3d(p.RelX * sx, p.RelY * sy, p.RelZ * sz);
                    var move = want - p.CurVec;
                    var mat = Matrix3d.Displacement(move);
                    // Moves below 1e-9 skip the transform, but the metadata is still rewritten
                    // with the new steps.
                    if (move.Length > 1e-9)
                    {
                        e.TransformBy(mat);
                        moved++;
                        ObjectId labId;
                        // If CommandsAutoHole.BoardToLabel maps this panel to a text id, that
                        // DBText gets the same displacement; failures there are ignored so the
                        // panel move still commits.
                        if (CommandsAutoHole.BoardToLabel.TryGetValue(p.Id, out labId))
                        {
                            try { var lab = tr.GetObject(labId, OpenMode.ForWrite, false) as DBText; if (lab != null && !lab.IsErased) lab.TransformBy(mat); } catch { }
                        }
                    }
                    // Existing metadata is read and only position, vector, flag and steps are
                    // replaced; a panel without metadata gets a new PanelMeta.
                    var mm = ModelMeta.ReadMeta(e) ?? new ModelMeta.PanelMeta();
                    mm.OrigPos = p.Orig;
                    mm.ExplodeVec = want;
                    // The flag is true whenever the target vector is non-zero, so Reset (steps 0,
                    // 0, 0) clears it.
                    mm.Exploded = want.Length > 1e-9;
                    mm.StepX = sx; mm.StepY = sy; mm.StepZ = sz;
                    ModelMeta.MergeWriteMeta(e, mm);
                    // CurVec becomes the base for the next incremental move and for the drag
                    // preview.
                    p.CurVec = want;
                    if (p.Box != null)
                        for (int i = 0; i < p.Box.Length; i += 3) { p.Box[i] += move.X; p.Box[i + 1] += move.Y; p.Box[i + 2] += move.Z; }
                }
                tr.Commit();
            }
            // Session steps change only after the commit; the next drag starts from these values.
            if (_s != null) { _s.StepX = sx; _s.StepY = sy; _s.StepZ = sz; }
            ed.WriteMessage("\n[三轴爆炸] " + what + "（实际移动 " + moved + " 块）  当前步距 X " + sx.ToString("0") + " / Y " + sy.ToString("0") + " / Z " + sz.ToString("0"));
        }

        // 键入某轴的步距；返回 true = 结束整个命令
        private static bool InputValue(Editor ed)
        {
            var pko = new PromptKeywordOptions("\n输入哪根轴的步距 [X/Y/Z]（直接空格 = 完成并退出）: ");
            pko.Keywords.Add("X"); pko.Keywords.Add("Y"); pko.Keywords.Add("Z");
            var res = ed.GetKeywords(pko);
            // Any non-OK result, including Esc, ends the whole command, as does an empty keyword.
            if (res.Status != PromptStatus.OK) return true;
            string up = (res.StringResult ?? "").Trim().ToUpper();
            if (up.Length == 0) return true;
            if (up != "X" && up != "Y" && up != "Z") return false;
            PromptAxisValue(ed, up == "Y" ? 1 : (up == "Z" ? 2 : 0));
            return false;
        }

        private static void PromptAxisValue(Editor ed, int ax)
        {
            double curMain = ax == 0 ? _s.StepX : (ax == 1 ? _s.StepY : _s.StepZ);
            var pdo = new PromptDoubleOptions("\n" + AxisName[ax] + " 轴步距（mm，可负；直接回车 = 保持当前值 " + curMain.ToString("0") + "）: ");
            // Enter keeps the current value, which re-applies the same steps and moves nothing.
            pdo.DefaultValue = curMain;
            pdo.UseDefaultValue = true;
            var res = ed.GetDouble(pdo);
            if (res.Status != PromptStatus.OK) return;
            // Only the chosen axis changes; the other two keep their current session values.
            double sx = _s.StepX, sy = _s.StepY, sz = _s.StepZ;
            if (ax == 0) sx = res.Value;
            else if (ax == 1) sy = res.Value;
            else sz = res.Value;
            ApplySteps(ed, sx, sy, sz, AxisName[ax] + " 步距 " + res.Value.ToString("0") + " mm");
        }

        // 坐标聚档：返回每个值的相对档位（档号 − 档位平均），n = 档数
        private static double[] ComputeRel(List<double> vals, double tol, out int n)
        {
            // Sorting lets each value be compared only with the first value of the latest level; a
            // value starts a new level when it exceeds that anchor by more than tol, so a chain 0,
            // 8, 16 with tol 10 forms two levels, 0 and 16.
            var sorted = vals.OrderBy(v => v).ToList();
            var levels = new List<double>();
            foreach (var v in sorted)
            {
                if (levels.Count == 0 || v - levels[levels.Count - 1] > tol) levels.Add(v);
            }
            n = levels.Count;
            var rel = new double[vals.Count];
            // With zero or one level every offset stays zero, so that axis never moves.
            if (n <= 1) return rel;
            // Offsets are centred: levels 0, 300, 600 give mid = 1, so values 0, 5, 300, 600 get
            // -1, -1, 0, 1; with two levels the offsets are -0.5 and +0.5.
            double mid = (n - 1) / 2.0;
            for (int i = 0; i < vals.Count; i++)
            {
                int best = 0;
                double bestD = double.MaxValue;
                // Each original value takes its nearest level; on a tie the lower level wins
                // because only a strictly smaller distance replaces best.
                for (int k = 0; k < n; k++)
                {
                    double d = Math.Abs(vals[i] - levels[k]);
                    if (d < bestD) { bestD = d; best = k; }
                }
                rel[i] = best - mid;
            }
            return rel;
        }

        /// <summary>
        /// Errors are swallowed so the finally block in ExplodeAxisCore always continues; entities
        /// already in the requested state are left unchanged.
        /// </summary>
        private static void SetPanelsVisible(bool visible)
        {
            if (_s == null) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            try
            {
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var p in _s.Panels)
                    {
                        var e = tr.GetObject(p.Id, OpenMode.ForWrite, false) as Entity;
                        if (e == null || e.IsErased || e.Visible == visible) continue;
                        e.Visible = visible;
                    }
                    tr.Commit();
                }
            }
            catch { }
        }

        private static double[] BoxCorners(Extents3d e)
        {
            // Corner index is ix*4 + iy*2 + iz, so each index bit picks min or max on one axis: 4
            // for X, 2 for Y, 1 for Z.
            var box = new double[24];
            int k = 0;
            for (int ix = 0; ix < 2; ix++)
                for (int iy = 0; iy < 2; iy++)
                    for (int iz = 0; iz < 2; iz++)
                    {
                        box[k++] = ix == 0 ? e.MinPoint.X : e.MaxPoint.X;
                        box[k++] = iy == 0 ? e.MinPoint.Y : e.MaxPoint.Y;
                        box[k++] = iz == 0 ? e.MinPoint.Z : e.MaxPoint.Z;
                    }
            return box;
        }

        private static void DrawBox(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw, double[] b)
        {
            // Two corners share an edge when their indices differ in exactly one bit; flipping
            // each bit and drawing only when j > i yields each of the 12 edges once.
            for (int i = 0; i < 8; i++)
            {
                for (int bit = 1; bit <= 4; bit <<= 1)
                {
                    int j = i ^ bit;
                    if (j > i)
                        draw.Geometry.WorldLine(new Point3d(b[i * 3], b[i * 3 + 1], b[i * 3 + 2]), new Point3d(b[j * 3], b[j * 3 + 1], b[j * 3 + 2]));
                }
            }
        }

        private static void DrawText(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw, Point3d pos, string s, double h, bool hot)
        {
            // A temporary DBText is built only to be drawn, then disposed.
            var txt = new DBText { Position = pos, Height = h, TextString = s, WidthFactor = 1.0 };
            txt.Color = hot ? Autodesk.AutoCAD.Colors.Color.FromRgb(255, 214, 0) : Autodesk.AutoCAD.Colors.Color.FromRgb(230, 237, 243);
            draw.Geometry.Draw(txt);
            txt.Dispose();
        }

        /// <summary>
        /// Drawing errors are swallowed so a failing gizmo never aborts the jig's redraw.
        /// </summary>
        private static void DrawGizmo(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw, Session s, int active, int locked, double sx, double sy, double sz)
        {
            try { DrawGizmoCore(draw, s, active, locked, sx, sy, sz); } catch { }
        }

        private static void DrawGizmoCore(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw, Session s, int active, int locked, double sx, double sy, double sz)
        {
            // With ArrowLen 700 the head is 49 and the thickening gap 7; a 120 arrow gets head 10
            // and gap 1.5.
            double len = s.ArrowLen;
            double head = Math.Max(len * 0.07, Tol);
            double gap = Math.Max(len * 0.01, 1.5);
            for (int ax = 0; ax < 3; ax++)
            {
                var dir = AxisDir(ax);
                var perp = AxisPerp(ax);
                // An axis is highlighted when hovered in PickAxisJig (active) or dragged in
                // DragAxisJig (locked); each jig passes -1 for the other.
                bool hot = ax == active || ax == locked;
                var tip = s.Center + dir * len;
                int lines = hot ? 3 : 1;   // 高亮轴画三道并排线加粗
                for (int k = 0; k < lines; k++)
                {
                    // Three lines sit at offsets -gap, 0 and +gap along the perpendicular.
                    var off = lines == 1 ? new Vector3d(0, 0, 0) : perp * ((k - 1) * gap);
                    var from = s.Center + off;
                    var to = tip + off;
                    draw.Geometry.WorldLine(from, to);
                    // Both barbs run back from the tip by head along the axis and out by 0.55 ×
                    // head sideways.
                    var back = tip + dir.Negate() * head;
                    draw.Geometry.WorldLine(to, back + perp * (head * 0.55));
                    draw.Geometry.WorldLine(to, back + perp * (-head * 0.55));
                }
                double step = ax == 0 ? sx : (ax == 1 ? sy : sz);
                string name = AxisName[ax];
                string label = hot ? "[" + name + "]" : name;
                double th = head * (hot ? 1.9 : 1.3);
                var pos = tip + dir * (head * 0.9) + perp * (th * 0.5);
                DrawText(draw, pos, label, th, hot);
                // Only the dragged axis shows its live step, with an explicit plus sign for values
                // of zero or more.
                if (ax == locked)
                {
                    string val = (step >= 0 ? "+" : "") + step.ToString("0");
                    var vpos = s.Center + dir * (len * 0.55) + perp * (head * 1.1);
                    DrawText(draw, vpos, name + " " + val, head * 1.2, true);
                }
            }
        }

        private static double DistToSeg(Point3d p, Point3d a, Point3d b)
        {
            // Projects p onto the line through a and b and clamps the parameter to 0..1 so the
            // nearest point stays on the segment; a degenerate segment falls back to the distance
            // to a.
            var ab = b - a;
            var ap = p - a;
            double len2 = ab.DotProduct(ab);
            if (len2 < 1e-12) return p.DistanceTo(a);
            double t = ab.DotProduct(ap) / len2;
            if (t < 0) t = 0;
            else if (t > 1) t = 1;
            return p.DistanceTo(a + ab * t);
        }

        private static bool IsViewAlongZ()
        {
            // 0.995 is about 5.7 degrees from the Z axis; inside that cone the view is treated as
            // top or bottom.
            return _s != null && Math.Abs(_s.ViewDir.Z) > 0.995;
        }

        // 沿视线把光标点投到过柜体中心、垂直视线的平面上
        private static Point3d ToViewPlane(Session s, Point3d p)
        {
            if (s == null) return p;
            var v = s.ViewDir;
            if (v.Length < 1e-9) return p;
            // When v has unit length, t is the signed distance along v from p to the plane through
            // Center perpendicular to the view, and p + v*t lands on that plane.
            double t = (s.Center - p).DotProduct(v);
            return p + v * t;
        }

        // 光标命中哪根轴（-1 = 都不中；箭头根部与过远处不算）
        private static int HitAxis(Session s, Point3d pRaw)
        {
            // The cursor is first moved onto the view plane through the centre, so depth along the
            // sight line does not change the distance.
            var p = ToViewPlane(s, pRaw);
            double len = s.ArrowLen;
            // With ArrowLen 700 the pick radius is 154 and the projection along an axis must lie
            // between 105 and 945, excluding the root where all three axes meet and points well
            // past the tip.
            double pick = Math.Max(len * 0.22, 60.0);
            int best = -1;
            double bestD = double.MaxValue;
            for (int ax = 0; ax < 3; ax++)
            {
                var dir = AxisDir(ax);
                double along = (p - s.Center).DotProduct(dir);
                if (along < len * 0.15 || along > len * 1.35) continue;
                double d = DistToSeg(p, s.Center, s.Center + dir * len);
                if (d < bestD) { bestD = d; best = ax; }
            }
            // The nearest qualifying axis is accepted only within the pick radius.
            return bestD <= pick ? best : -1;
        }

        private static void ED(Editor ed, string msg)
        {
            ed.WriteMessage("\n" + msg);
        }

        // 选轴：光标靠近哪根轴就高亮哪根，左键确认
        private sealed class PickAxisJig : DrawJig
        {
            private readonly Session _s;
            private Point3d _last;
            public string Kw;
            public int Active = -1;

            public PickAxisJig(Session s) { _s = s; }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                var opts = new JigPromptPointOptions("\n选轴 [X/Y/Z 数值(Value) 复位(Reset) 显示(Mode) 完成(Done)] <空格=完成，Esc=结束>: ");
                opts.UserInputControls = UserInputControls.Accept3dCoordinates;
                opts.Keywords.Add("X");
                opts.Keywords.Add("Y");
                opts.Keywords.Add("Z");
                opts.Keywords.Add("Value");
                opts.Keywords.Add("Reset");
                opts.Keywords.Add("Mode");
                opts.Keywords.Add("Done");
                // The default keyword Done lets Space or Enter end the command; an empty keyword
                // string is also treated as Done.
                opts.Keywords.Default = "Done";
                var res = prompts.AcquirePoint(opts);
                if (res.Status == PromptStatus.Keyword)
                {
                    Kw = string.IsNullOrEmpty(res.StringResult) ? "Done" : res.StringResult;
                    return SamplerStatus.Cancel;
                }
                if (res.Status != PromptStatus.OK)
                {
                    Kw = null;
                    return SamplerStatus.Cancel;
                }
                int hit = HitAxis(_s, res.Value);
                // Returning NoChange when both the cursor and the hit axis are unchanged avoids a
                // redraw.
                bool same = hit == Active && _last.DistanceTo(res.Value) < 1e-6;
                _last = res.Value;
                Active = hit;
                return same ? SamplerStatus.NoChange : SamplerStatus.OK;
            }

            protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
            {
                DrawGizmo(draw, _s, Active, -1, _s.StepX, _s.StepY, _s.StepZ);
                return true;
            }
        }

        // 沿锁定轴拖动：步距 = 起始步距 + 光标沿轴的位移
        private sealed class DragAxisJig : DrawJig
        {
            private readonly Session _s;
            private readonly int _ax;
            /// <summary>
            /// _base is the dragged axis's step at the start; the Step fields hold all three and
            /// DragAxis reads them after the drag.
            /// </summary>
            private readonly double _base;
            public double StepX;
            public double StepY;
            public double StepZ;
            /// <summary>
            /// NaN marks that no point has been sampled yet.
            /// </summary>
            private double _t0 = double.NaN;
            private double _lastT = double.NaN;

            public DragAxisJig(Session s, int ax)
            {
                _s = s;
                _ax = ax;
                _base = ax == 0 ? s.StepX : (ax == 1 ? s.StepY : s.StepZ);
                StepX = s.StepX;
                StepY = s.StepY;
                StepZ = s.StepZ;
            }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                var opts = new JigPromptPointOptions("\n沿 " + AxisName[_ax] + " 轴移动鼠标（实时预览）→ 点一下落盘；Esc 取消本次: ");
                opts.UserInputControls = UserInputControls.Accept3dCoordinates;
                var res = prompts.AcquirePoint(opts);
                if (res.Status != PromptStatus.OK) return SamplerStatus.Cancel;
                var dir = AxisDir(_ax);
                // t is the cursor's position along the axis from the centre, measured after
                // projecting onto the view plane.
                double t = (ToViewPlane(_s, res.Value) - _s.Center).DotProduct(dir);
                // The first sample only records the start, so the step begins at its current value
                // wherever the cursor is; afterwards step = _base + (t − _t0), e.g. base 200 and a
                // 150 move give 350, and moving back can go negative.
                if (double.IsNaN(_t0))
                {
                    _t0 = t;
                    _lastT = t;
                    return SamplerStatus.OK;
                }
                if (Math.Abs(t - _lastT) < 1e-6) return SamplerStatus.NoChange;
                _lastT = t;
                double step = _base + (t - _t0);
                if (_ax == 0) StepX = step;
                else if (_ax == 1) StepY = step;
                else StepZ = step;
                return SamplerStatus.OK;
            }

            protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
            {
                double sx = StepX, sy = StepY, sz = StepZ;
                foreach (var p in _s.Panels)
                {
                    // Uses the same Rel × step rule as ApplySteps, offset from CurVec, so nothing
                    // in the drawing changes until the click.
                    var want = new Vector3d(p.RelX * sx, p.RelY * sy, p.RelZ * sz);
                    var d = want - p.CurVec;
                    if (p.Box != null)
                    {
                        // A fresh array keeps p.Box at the committed position.
                        var box = new double[p.Box.Length];
                        for (int i = 0; i < p.Box.Length; i += 3)
                        {
                            box[i] = p.Box[i] + d.X;
                            box[i + 1] = p.Box[i + 1] + d.Y;
                            box[i + 2] = p.Box[i + 2] + d.Z;
                        }
                        DrawBox(draw, box);
                    }
                    // Ghosts are moved incrementally and left displaced; SyncGhosts in DragAxis
                    // brings them back afterwards.
                    if (!_s.Wire && p.Ghost != null)
                    {
                        var g = want - p.GhostVec;
                        if (g.Length > 1e-12)
                        {
                            try
                            {
                                p.Ghost.TransformBy(Matrix3d.Displacement(g));
                                p.GhostVec = want;
                            }
                            catch { }
                        }
                        try { draw.Geometry.Draw(p.Ghost); } catch { }
                    }
                }
                DrawGizmo(draw, _s, -1, _ax, sx, sy, sz);
                return true;
            }
        }
    }
}
