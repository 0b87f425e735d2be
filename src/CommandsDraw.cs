/*
 * Provides AutoCAD commands that turn one picked 3D solid into orthographic shop-drawing views.
 * The selection command records the solid's id in static session fields and clears cached data;
 * each placement command then reads that id and PendingPlaceDir, a direction name. There are
 * several routes to a view: dragging a cached profile, queuing FLATSHOT and then a drag of its
 * block, queuing VIEWBASE in a layout and then a fix-up, projecting the solid's Brep edges
 * straight into model space, and cut-and-paste of SOLPROF blocks from paper space. Command strings
 * queued with SendStringToExecute run only after the current command returns, which is why each
 * follow-up command is queued after the command it depends on. EndSession clears the session
 * state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.Internal;
using Peltaren.Services;

namespace Peltaren
{
    public partial class CommandsDraw
    {
        /// <summary>
        /// Written into the temp-folder log on every panel selection, together with the loaded
        /// assembly's location, so a log shows which build produced it.
        /// </summary>
        public const string BUILD_TAG = "2026-08-09T07-15-POLY3D-OFFSET-v99";
        /// <summary>
        /// EnsureLayout creates and switches to this layout when the user is on the model tab, so
        /// VIEWBASE views land in paper space.
        /// </summary>
        internal const string LAYOUT_NAME = "Peltaren工程图";
        /// <summary>提取完成后通知 UI 可选方向 / 生成视图</summary>
        public static event System.Action ProfilesExtracted;

        // ---- 工程图常驻会话状态 ----
        public static ObjectId SelectedPanelId = ObjectId.Null;
        /// <summary>
        /// Set only by DrawShopDrawingCore and cleared by EndSession; PlaceModelSpaceCore,
        /// PlaceFlatShot, PlaceViewBase and PlaceSolProf refuse to run unless it is true and
        /// SelectedPanelId is set.
        /// </summary>
        public static bool ShopDrawActive = false;
        /// <summary>
        /// Holds one of the six direction names or null. The helpers treat anything else in
        /// different ways: OrthoViewOf, OrthoViewWord and the projection code fall back to the top
        /// view, while OrientWord and VPointOf reject it.
        /// </summary>
        public static string PendingPlaceDir = null;
        /// <summary>
        /// Keyed by direction name and read only by PlaceModelSpaceCore; a new panel selection
        /// resets it to null so profiles of an earlier panel are not reused.
        /// </summary>
        public static Dictionary<string, ViewProfile> CachedProfiles = null;
        /// <summary>
        /// Reset together with the other session fields on each selection and in EndSession.
        /// </summary>
        public static PanelFrame CachedFrame = null;

        /// <summary>
        /// Command entry point; the shared work lives in DrawShopDrawingCore so it can also be run
        /// with a given document.
        /// </summary>
        [CommandMethod("PELTAREN_3D_DRAW")]
        public void DrawShopDrawing()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // When ExpiryGuard.Allow returns false the command ends silently, before any prompt is
            // shown.
            if (!ExpiryGuard.Allow()) return;
            DrawShopDrawingCore(doc);
        }

        /// <summary>单板工程图选板的主体（授权检查之后）。</summary>
        public void DrawShopDrawingCore(Document doc)
        {
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // A failure to move focus to the drawing is ignored, so the selection prompt still
            // appears.
            try { Utils.SetFocusToDwgView(); } catch { }

            // A filter on the DXF start code, so the selection only accepts 3DSOLID entities.
            SelectionFilter filter = new SelectionFilter(new TypedValue[] { new TypedValue((int)DxfCode.Start, "3DSOLID") });
            PromptSelectionResult selRes = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n点选要出工程图的板件（空格确认）: " }, filter);
            // A cancelled or empty selection returns before any session field is touched, so an
            // earlier session stays as it was.
            if (selRes.Status != PromptStatus.OK || selRes.Value.Count == 0) return;
            // Only the first selected solid is kept when several are picked.
            SelectedPanelId = selRes.Value.GetObjectIds()[0];
            ShopDrawActive = true;
            PendingPlaceDir = null;
            // The caches and the direction are cleared so that nothing extracted for a previous
            // panel is used with the new one.
            CachedProfiles = null;
            CachedFrame = null;
            try
            {
                // WriteAllText replaces the temp log at each selection; the later diagnostics in
                // this class append to the same file. Write errors are swallowed.
                var loaded = System.Reflection.Assembly.GetExecutingAssembly();
                System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peltaren_debug.txt"),
                    "PELTAREN_3D_DRAW loaded @ " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                    "  BUILD=" + BUILD_TAG + "\n" +
                    "LOADED_DLL=" + loaded.Location + "\n" +
                    "CODEBASE=" + loaded.CodeBase + "\n");
            }
            catch { }
            // Instructs the user to pick a direction in the panel that the ProfilesExtracted event
            // brings up.
            ed.WriteMessage("\n✅ 已记录板件，请在弹出的面板中选择方向（SOLPROF 精确提取：自动布局+设方向+SOLPROF→剪切→回模型放置）。");
            // Raised after the session state has been reset, so subscribers see the new panel id;
            // exceptions from handlers are swallowed.
            try { ProfilesExtracted?.Invoke(); } catch { }
        }

        // ---- 选方向后拖动放置缓存的投影视图 ----
        [CommandMethod("PELTAREN_3D_PLACE")]
        public void PlaceModelSpace()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            PlaceModelSpaceCore(doc);
        }

        /// <summary>缓存投影放到模型空间的主体（授权检查之后）。</summary>
        public void PlaceModelSpaceCore(Document doc)
        {
            Editor ed = doc.Editor;
            // The panel must have been picked through DrawShopDrawingCore in this session.
            if (!ShopDrawActive || SelectedPanelId.IsNull) { ed.WriteMessage("\n没有可用的工程图板件，请先点击「工程图」选择板件。"); return; }
            // No direction chosen yet, no profiles or none for that direction all take the message
            // (ContainsKey would throw on a null key).
            if (CachedProfiles == null || PendingPlaceDir == null || !CachedProfiles.ContainsKey(PendingPlaceDir)) { ed.WriteMessage("\n没有【" + PendingPlaceDir + "】方向的投影数据，请重新选择板件提取。"); return; }
            try { Utils.SetFocusToDwgView(); } catch { }
            // Safe to index here because the check above has proven that the key is present.
            ViewProfile prof = CachedProfiles[PendingPlaceDir];

            // 光标第一次移动前为世界原点。
            ShopDrawJig jig = new ShopDrawJig(prof);
            // Drag calls the jig's Sampler and WorldDraw repeatedly; the status is OK only when
            // the user clicks a point.
            PromptStatus ps = ed.Drag(jig).Status;
            if (ps == PromptStatus.OK)
            {
                // Entities are built only after the drag has ended, at the final cursor point that
                // the jig recorded.
                System.Collections.Generic.List<Entity> ents = ShopDrawing.ProfileToEntities(prof, jig.CursorPos);
                // When the profile yields no entities nothing is added and no message is printed.
                if (ents.Count > 0)
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // Each new entity is appended to model space and registered with the
                        // transaction; nothing becomes permanent until Commit.
                        var mspace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                        foreach (var en in ents) { mspace.AppendEntity(en); tr.AddNewlyCreatedDBObject(en, true); }
                        tr.Commit();
                    }
                    ed.WriteMessage("\n✅ 已在模型空间放置【" + PendingPlaceDir + "】视图。返回面板继续选择，或点「完成」退出。");
                    return;
                }
            }
            else { ed.WriteMessage("\n已取消放置。"); }
        }

        // =====================================================
        // OPTION A: Native FLATSHOT (solid hidden-line OUTPUT).
        // FLATSHOT projects the solid from a view through its own
        // AutoCAD solid hidden-line engine and places the GEOMETRY
        // (not a live dynamic viewport) as a block. The queued
        // PELTAREN_FSMOVE command then grabs the newest FLATSHOT
        // block and jigs it so the user places it.
        // =====================================================
        [CommandMethod("PELTAREN_FLATSHOT")]
        public void PlaceFlatShot()
        {
            // Unlike PlaceModelSpaceCore, this route does not need CachedProfiles; it depends only
            // on the panel and the direction.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            Editor ed = doc.Editor;
            if (!ShopDrawActive || SelectedPanelId.IsNull) { ed.WriteMessage("\n没有可用的工程图板件，请先点击「工程图」选择板件。"); return; }
            // VPointOf returns null for a null or unknown direction, and the command stops before
            // queuing anything.
            var viewWord = VPointOf(PendingPlaceDir);
            if (!viewWord.HasValue) { ed.WriteMessage("\n未选择有效的视图方向。"); return; }
            try { Utils.SetFocusToDwgView(); } catch { }
            // VPOINT so the FLATSHOT dialog pops up already in the
            // desired orthographic view.
            doc.SendStringToExecute("_.VPOINT " + viewWord.Value.X + "," + viewWord.Value.Y + "," + viewWord.Value.Z + " ", true, false, false);
            // The queued string answers FLATSHOT's prompts with an insertion point of 0,0,
            // followed by two further answers, and then queues PELTAREN_FSMOVE, so the move
            // command runs only after FLATSHOT has finished.
            doc.SendStringToExecute("_.FLATSHOT \n0,0\n1\n0\nPELTAREN_FSMOVE\n", true, false, false);
            // Printed right away, before the queued VPOINT and FLATSHOT strings have run.
            ed.WriteMessage("\n请在弹出的 FLATSHOT 对话框点【创建】/确定；随后线稿会实时跟随光标，点击即可放置【" + PendingPlaceDir + "】视图（含孔隐藏线虚线）。");
        }

        /// <summary>
        /// Runs as the last part of the string that PlaceFlatShot queued; it does not check the
        /// session flags and only needs a FLATSHOT block in model space.
        /// </summary>
        [CommandMethod("PELTAREN_FSMOVE")]
        public void MoveFlatShot()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // The last FLATSHOT block is the newest BlockReference in model space.
            ObjectId brId = FindLastFlatShotBlock(db);
            // A null id means that model space holds no reference to a FLATSHOT-named block.
            if (brId.IsNull) { ed.WriteMessage("\n未找到刚生成的 FLATSHOT 投影块（可能你在对话框取消了）。请重新点方向。"); return; }
            try { Utils.SetFocusToDwgView(); } catch { }
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Opened for write in this transaction, so the position changes that the jig makes
                // are either committed or rolled back together.
                BlockReference br = (BlockReference)tr.GetObject(brId, OpenMode.ForWrite);
                // The drag starts anchored where FLATSHOT left the geometry.
                var move = new FSMoveJig(br);
                // FSMoveJig moves the block itself on each cursor sample, so what the user sees is
                // the real geometry.
                var ps = ed.Drag(move).Status;
                if (ps == PromptStatus.OK)
                {
                    // Commit keeps the position from the last Update call.
                    tr.Commit();
                    ed.WriteMessage("\n✅ 已放置【" + PendingPlaceDir + "】视图（FLATSHOT 原生投影，含孔隐藏线）。返回面板继续选择，或点「完成」退出。");
                }
                else
                {
                    // Abort discards the jig's moves, and the block goes back to where FLATSHOT
                    // put it.
                    tr.Abort();
                    ed.WriteMessage("\n已取消放置。");
                }
            }
        }

        /// <summary>Newest FLATSHOT* BlockReference in model space = the last projection.</summary>
        private static ObjectId FindLastFlatShotBlock(Database db)
        {
            // Stays null when no matching reference is found, and the caller reports this case.
            ObjectId bestId = ObjectId.Null;
            // Because the comparison below is >=, the first match replaces this starting value of
            // 0.
            long bestKey = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord mspace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId eid in mspace)
                {
                    // The class name is checked before opening, so other entities are never opened
                    // or cast.
                    if (eid.ObjectClass == null || !eid.ObjectClass.Name.EndsWith("BlockReference")) continue;
                    var br = (BlockReference)tr.GetObject(eid, OpenMode.ForRead);
                    // Matches by the name of the block definition, with a case-insensitive
                    // FLATSHOT prefix; the layer of the reference does not matter.
                    if (!(tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) is BlockTableRecord bt) || !bt.Name.StartsWith("FLATSHOT", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The highest handle is taken as the newest block.
                    long key = eid.Handle.Value;
                    // For example, matching handles with values 673 and 688 give back the
                    // reference whose handle is 688.
                    if (key >= bestKey) { bestKey = key; bestId = eid; }
                }
                tr.Commit();
            }
            return bestId;
        }

        // =====================================================
        // OPTION B: a live projection served by a model-space
        // solid in a layout VIEWPORT.
        // =====================================================
        [CommandMethod("PELTAREN_VIEWBASE")]
        public void PlaceViewBase()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            if (!ShopDrawActive || SelectedPanelId.IsNull) { ed.WriteMessage("\n没有可用的工程图板件，请先点击「工程图」选择板件。"); return; }
            // Item1 is false for a null or unknown direction; Item2 is the orientation keyword
            // that VIEWBASE takes.
            var orient = OrientWord(PendingPlaceDir);
            if (!orient.Item1) { ed.WriteMessage("\n未选择有效的视图方向。"); return; }
            try { Utils.SetFocusToDwgView(); } catch { }

            // Runs before the point prompt so that the picked point is in the coordinates of the
            // layout, where VIEWBASE will place the view.
            EnsureLayout(db, ed);

            // Pressing Esc returns here, before anything is queued.
            var ppr = ed.GetPoint(new PromptPointOptions("\n指定该视图在布局中的放置位置（Esc 取消）: "));
            if (ppr.Status != PromptStatus.OK) return;

            // (a) queue the native VIEWBASE (creates live viewport),
            // (b) queue the fix-up command.
            string vbCmd = "_.VIEWBASE _T _B _O " + orient.Item2 + " " + ppr.Value.X + "," + ppr.Value.Y + " ";
            // The queued string gives the Top base-view options and then the orientation and
            // picked point, ending with a space to confirm.
            doc.SendStringToExecute(vbCmd, true, false, false);
            // Queued second so that it runs after VIEWBASE has finished and can find the new view.
            doc.SendStringToExecute("PELTAREN_VBFIXUP ", true, false, false);
            // Printed before either of the queued commands has run.
            ed.WriteMessage("\n✅ 已在布局生成【" + PendingPlaceDir + "】视图。返回面板可继续选择方向，或点「完成」退出。");
        }
        [CommandMethod("PELTAREN_VBFIXUP")]
        public void FixupViewBase()
        {
            // Locate the last ViewBase in paper space of the CURRENT
            // layout and force hidden-line representation + scale.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // This command can also be run alone, and it then acts on whatever ViewBase exists in
            // the current layout.
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            try
            {
                // The document lock and the transaction are both needed because this command
                // writes to the view entity.
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Null when the current layout cannot be resolved, in which case there is
                    // nothing to fix up.
                    BlockTableRecord paper = GetCurrentLayoutPaperBtr(db, tr);
                    if (paper == null) { tr.Commit(); return; }
                    ObjectId pickId = ObjectId.Null;
                    // Each ViewBase found overwrites pickId, so the last one in the paper space's
                    // iteration order is the one modified.
                    foreach (ObjectId eid in paper)
                    {
                        // Matched by type name through reflection-free string comparison, so no
                        // compile-time reference to the ViewBase type is needed.
                        using (Entity e = (Entity)tr.GetObject(eid, OpenMode.ForRead))
                            if (e != null && e.GetType().Name == "ViewBase") { pickId = eid; }
                    }
                    if (pickId.IsNull) { tr.Commit(); return; }
                    // Reopened for write only once the target is known; SetHiddenLines and
                    // SetScale change it through reflection.
                    Entity vb = (Entity)tr.GetObject(pickId, OpenMode.ForWrite);
                    // HiddenLines enum (latest) — fall back to any available enum value.
                    SetHiddenLines(vb);
                    // Scale so the frame fits ~320mm within the 420 paper.
                    SetScale(vb, db, tr);
                    // Commits whatever the two helpers managed to set; a property they could not
                    // find is simply left as it was.
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { ed.WriteMessage("\n视图修正提示(视图已生成，可手动在属性里调隐藏线/比例): " + ex.Message); }
        }

        // =====================================================
        // OPTION C: project the solid's edges orthographically via the
        // .NET API and place the resulting polylines in model space.
        // =====================================================
        [CommandMethod("PELTAREN_SOLPROF")]
        public void PlaceSolProf()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            // This check is the only gate; RunSolProfCore itself checks just the panel id.
            if (!ShopDrawActive || SelectedPanelId.IsNull) { doc.Editor.WriteMessage("\n没有可用的工程图板件，请先点击「工程图」选择板件。"); return; }
            RunSolProfCore();
        }

        // ===== 正交投影核心：由板件边线生成线稿并放到模型空间 =====
        public static void RunSolProfCore()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // The static direction and panel id are copied once, so every step below works on the
            // same values.
            string dir = PendingPlaceDir;
            ObjectId panelId = SelectedPanelId;
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peltaren_debug.txt"),
                "\n--- RunSolProfCore v98 ENTER @ " + System.DateTime.Now.ToString("HH:mm:ss") + " dir=" + dir + " panelId=" + panelId + " ---\n"); } catch { }

            if (panelId.IsNull) { ed.WriteMessage("\n未选板件。"); return; }

            List<Entity> projected = null;
            // Filled from the solid inside the transaction; it sets the spacing used for placement
            // below.
            Extents3d solidExt = new Extents3d();
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The cast with as gives null for a non-solid id; the return then leaves the
                    // transaction uncommitted.
                    Solid3d sol = tr.GetObject(panelId, OpenMode.ForRead) as Solid3d;
                    if (sol == null) { ed.WriteMessage("\n板件不是 Solid3d。"); return; }
                    solidExt = sol.GeometricExtents;
                    // Projected in the same transaction as the solid; the results are new objects
                    // that are not in the database.
                    projected = ProjectSolidOrtho(sol, dir, db, tr);
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peltaren_debug.txt"),
                    "v98: projection FAIL: " + ex.Message + "\n"); } catch { }
                ed.WriteMessage("\n投影失败: " + ex.Message);
                return;
            }
            // This covers a failed projection as well, because ProjectSolidOrtho can fall back to
            // an empty rectangle list.
            if (projected == null || projected.Count == 0) { ed.WriteMessage("\n投影生成 0 条线稿。"); return; }
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peltaren_debug.txt"),
                "v98: projected " + projected.Count + " polylines\n"); } catch { }

            try
            {
                // Locked because the model space is opened for write.
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord mspace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    // Starts the union from the first entity's extents and widens it with each
                    // next one; for example, (0,0,0)-(5,5,0) and (-2,3,0)-(4,9,0) merge to
                    // (-2,0,0)-(5,9,0).
                    Extents3d all = projected[0].GeometricExtents;
                    for (int i = 1; i < projected.Count; i++)
                    {
                        Extents3d ex = projected[i].GeometricExtents;
                        all = new Extents3d(
                            new Point3d(Math.Min(all.MinPoint.X, ex.MinPoint.X), Math.Min(all.MinPoint.Y, ex.MinPoint.Y), Math.Min(all.MinPoint.Z, ex.MinPoint.Z)),
                            new Point3d(Math.Max(all.MaxPoint.X, ex.MaxPoint.X), Math.Max(all.MaxPoint.Y, ex.MaxPoint.Y), Math.Max(all.MaxPoint.Z, ex.MaxPoint.Z)));
                    }
                    // 每个方向的视图按板件最大尺寸 + 100 错开放置
                    double gap = Math.Max(solidExt.MaxPoint.X - solidExt.MinPoint.X, solidExt.MaxPoint.Y - solidExt.MinPoint.Y);
                    // Gap is the largest extent of the solid plus 100; for a 600 x 400 x 18 panel
                    // this is 600 + 100 = 700.
                    gap = Math.Max(gap, solidExt.MaxPoint.Z - solidExt.MinPoint.Z) + 100.0;
                    Vector3d target = new Vector3d(0, 0, 0);
                    // Each direction has its own target corner, so views of different directions
                    // don't overlap; the top view and unknown names sit at the origin.
                    switch (dir)
                    {
                        case "上": target = new Vector3d(0, 0, 0); break;
                        case "下": target = new Vector3d(0, 0, gap); break;
                        case "后": target = new Vector3d(gap, 0, 0); break;
                        case "前": target = new Vector3d(-gap, 0, 0); break;
                        case "左": target = new Vector3d(0, gap, 0); break;
                        case "右": target = new Vector3d(0, -gap, 0); break;
                        default: target = new Vector3d(0, 0, 0); break;
                    }
                    // Moves the minimum corner of the union onto the target; for example, min
                    // (120,-30,0) with target (0,700,0) gives a shift of (-120,730,0).
                    Vector3d shift = target - new Vector3d(all.MinPoint.X, all.MinPoint.Y, all.MinPoint.Z);
                    int placed = 0;
                    foreach (Entity src in projected)
                    {
                        // Each projected entity is cloned, moved and appended; the originals in
                        // the list are never added to the database.
                        Entity copy = (Entity)src.Clone();
                        copy.TransformBy(Matrix3d.Displacement(shift));
                        // ACI 7 is shown as white or black depending on the background.
                        copy.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
                        // A failure to set the linetype is ignored, and the entity keeps its
                        // default linetype.
                        try { copy.Linetype = "Continuous"; } catch { }
                        mspace.AppendEntity(copy);
                        tr.AddNewlyCreatedDBObject(copy, true);
                        placed++;
                    }
                    tr.Commit();
                    try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peltaren_debug.txt"),
                        "v98: placed " + placed + " polylines to model space\n"); } catch { }
                }
            }
            catch (System.Exception ex)
            {
                try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peltaren_debug.txt"),
                    "v98: place FAIL: " + ex.Message + "\n"); } catch { }
                ed.WriteMessage("\n放置线稿失败: " + ex.Message);
                return;
            }
            // A regen is forced so the new lines show at once; failures are ignored.
            try { ed.Regen(); } catch { }
            ed.WriteMessage("\n✅ 已放置【" + dir + "】视图正交投影线稿（" + projected.Count + " 条）到模型空间 v98 .NET API 投影。无 GetPoint 直接放原点。");
        }

        /// <summary>Samples each Brep edge and flattens it along the view axis; falls back to the bounding box.</summary>
        private static List<Entity> ProjectSolidOrtho(Solid3d solid, string dir, Database db, Transaction tr)
        {
            List<Entity> result = new List<Entity>();
            Brep brep = null;
            // Any exception while building the Brep sends the result to the bounding-box
            // rectangle.
            try { brep = new Brep(solid); }
            catch (System.Exception ex)
            {
                try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peltaren_debug.txt"),
                    "v98 Brep init FAIL: " + ex.Message + " (fallback to AABB)\n"); } catch { }
                return SolidAabbProjection(solid, dir);
            }
            if (brep == null) return SolidAabbProjection(solid, dir);

            // 0 = 压平 X，1 = 压平 Y，2 = 压平 Z
            int axis;
            // Top and bottom views flatten Z, front and back flatten Y, and left and right flatten
            // X; unknown names are treated as top.
            switch (dir)
            {
                case "上": case "下": axis = 2; break;
                case "前": case "后": axis = 1; break;
                case "左": case "右": axis = 0; break;
                default: axis = 2; break;
            }
            // A cap on the number of edges that are projected; any edges past it are skipped.
            int maxEdges = 500;
            int edgeCount = 0;
            foreach (Edge edge in brep.Edges)
            {
                edgeCount++;
                // The counter is incremented before the test, so when the cap is hit it reads 501,
                // and the log line below clamps it to 500.
                if (edgeCount > maxEdges) break;
                try
                {
                    Curve3d curve = edge.Curve;
                    if (curve == null) continue;
                    List<Point3d> samples = new List<Point3d>();
                    // Eight segments give nine sample points per edge, including both ends.
                    int segs = 8;
                    for (int i = 0; i <= segs; i++)
                    {
                        // t runs over 0..1 and is mapped onto the curve's own parameter interval
                        // before evaluation, so the whole edge is sampled.
                        double t = (double)i / segs;
                        Point3d pt;
                        // When the interval or evaluation throws, the point is interpolated on the
                        // straight line from the start to the end point instead, so curved edges
                        // become chords.
                        try { Interval iv = curve.GetInterval(); pt = curve.EvaluatePoint(iv.LowerBound + (iv.UpperBound - iv.LowerBound) * t); }
                        catch
                        {
                            pt = new Point3d(
                                curve.StartPoint.X + (curve.EndPoint.X - curve.StartPoint.X) * t,
                                curve.StartPoint.Y + (curve.EndPoint.Y - curve.StartPoint.Y) * t,
                                curve.StartPoint.Z + (curve.EndPoint.Z - curve.StartPoint.Z) * t);
                        }
                        samples.Add(pt);
                    }
                    Point3dCollection pts = new Point3dCollection();
                    foreach (Point3d p in samples)
                    {
                        // The flattened coordinate is set to zero; for example (10,20,30) becomes
                        // (10,0,30) when axis is 1.
                        if (axis == 0) pts.Add(new Point3d(0, p.Y, p.Z));
                        else if (axis == 1) pts.Add(new Point3d(p.X, 0, p.Z));
                        else pts.Add(new Point3d(p.X, p.Y, 0));
                    }
                    // An open simple 3D polyline through the nine flattened points; closed edges
                    // still end where they started.
                    Polyline3d pl = new Polyline3d(Poly3dType.SimplePoly, pts, false);
                    result.Add(pl);
                }
                catch { }
            }
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peltaren_debug.txt"),
                "v98: " + result.Count + " polylines from " + Math.Min(edgeCount, maxEdges) + " edges\n"); } catch { }
            // When no edge gives a polyline, the bounding-box rectangle is returned instead.
            if (result.Count == 0) result = SolidAabbProjection(solid, dir);
            return result;
        }

        /// <summary>Bounding-box rectangle of the solid seen from the given direction.</summary>
        private static List<Entity> SolidAabbProjection(Solid3d solid, string dir)
        {
            // Stays empty when reading the extents throws.
            List<Entity> result = new List<Entity>();
            try
            {
                // Uses the world-axis extents, so for a rotated solid the rectangle is larger than
                // the panel.
                Extents3d ext = solid.GeometricExtents;
                double minX = ext.MinPoint.X, maxX = ext.MaxPoint.X;
                double minY = ext.MinPoint.Y, maxY = ext.MaxPoint.Y;
                double minZ = ext.MinPoint.Z, maxZ = ext.MaxPoint.Z;
                List<Point2d> corners = new List<Point2d>();
                switch (dir)
                {
                    // Front and back use X and Z. The rectangle is built as a 2D polyline, so
                    // these values end up in its X and Y.
                    case "前":
                    case "后":
                        corners.Add(new Point2d(minX, minZ)); corners.Add(new Point2d(maxX, minZ));
                        corners.Add(new Point2d(maxX, maxZ)); corners.Add(new Point2d(minX, maxZ));
                        break;
                    // Left and right use Y and Z as the two rectangle axes.
                    case "左":
                    case "右":
                        corners.Add(new Point2d(minY, minZ)); corners.Add(new Point2d(maxY, minZ));
                        corners.Add(new Point2d(maxY, maxZ)); corners.Add(new Point2d(minY, maxZ));
                        break;
                    // Top, bottom and any unknown name use X and Y.
                    default:
                        corners.Add(new Point2d(minX, minY)); corners.Add(new Point2d(maxX, minY));
                        corners.Add(new Point2d(maxX, maxY)); corners.Add(new Point2d(minX, maxY));
                        break;
                }
                Autodesk.AutoCAD.DatabaseServices.Polyline rect = new Autodesk.AutoCAD.DatabaseServices.Polyline(4);
                // The four corners are added counter-clockwise as seen on screen, with no bulge
                // and no width.
                for (int i = 0; i < 4; i++) rect.AddVertexAt(i, corners[i], 0, 0, 0);
                rect.Closed = true;
                result.Add(rect);
            }
            catch { }
            return result;
        }

        // ===== SOLPROF output layers: Visible (PV-) = white continuous, Hidden (PH-) = grey dashed.
        private static void StyleSolProfOutput(Database db)
        {
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    LinetypeTable ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                    // HIDDEN is loaded from acad.lin only when it is missing; if the load fails,
                    // PH- layers keep their linetype.
                    if (!ltt.Has("HIDDEN")) { try { db.LoadLineTypeFile("HIDDEN", "acad.lin"); } catch { } }
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId lid in lt)
                    {
                        var ltr = (LayerTableRecord)tr.GetObject(lid, OpenMode.ForRead);
                        // Layer names are matched by prefix without regard to case; other layers
                        // are not touched.
                        if (ltr.Name.StartsWith("PH-", StringComparison.OrdinalIgnoreCase))
                        {
                            // Upgraded to write only for the layers that will change.
                            var ltrWrite = (LayerTableRecord)tr.GetObject(lid, OpenMode.ForWrite);
                            ltrWrite.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(89, 89, 89); // dark grey
                            try { if (ltt.Has("HIDDEN")) ltrWrite.LinetypeObjectId = ltt["HIDDEN"]; } catch { }
                        }
                        else if (ltr.Name.StartsWith("PV-", StringComparison.OrdinalIgnoreCase))
                        {
                            var ltrWrite = (LayerTableRecord)tr.GetObject(lid, OpenMode.ForWrite);
                            ltrWrite.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, 7);
                            try { if (ltt.Has("Continuous")) ltrWrite.LinetypeObjectId = ltt["Continuous"]; } catch { }
                        }
                    }
                    tr.Commit();
                }
            }
            catch { }
        }

        // ---- 备用方法: find SOLPROF blocks (PH-/PV-) & copy into model space ----
        [CommandMethod("PELTAREN_SOLCOPY", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public void SolProfCopy()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peltaren_debug.txt"),
                "\n--- PELTAREN_SOLCOPY @ " + System.DateTime.Now.ToString("HH:mm:ss") + " ---\n"); } catch { }

            // Gives the references from the first layout that has any, with the current layout
            // searched first.
            List<ObjectId> ents = FindSolProfBlocks(db);
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peltaren_debug.txt"),
                "PH/PV blocks found: " + ents.Count + "\n"); } catch { }

            // With nothing found, the drawing still returns to model space so that the user is not
            // left in a layout.
            if (ents.Count == 0)
            {
                ed.WriteMessage("\n未找到 SOLPROF 生成的 PH/PV 线稿块（可能 SOLPROF 取消了或选择集为空）。请重新点方向。");
                doc.SendStringToExecute("_.MODEL ", true, false, false);
                return;
            }

            // Setting the implied selection makes the queued CUTCLIP act on these blocks without
            // asking.
            try { ed.SetImpliedSelection(ents.ToArray()); } catch { }
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peltaren_debug.txt"),
                    "ImpliedSelection set, queueing CUTCLIP+MODEL+PASTECLIP\n"); } catch { }
            // Cut, switch to model space, paste: the order matters because the blocks must leave
            // the layout before model space becomes current. PASTECLIP then asks for the insertion
            // point.
            doc.SendStringToExecute("_.CUTCLIP \n", true, false, false);
            doc.SendStringToExecute("_.MODEL ", true, false, false);
            doc.SendStringToExecute("_.PASTECLIP ", true, false, false);
            ed.WriteMessage("\n已自动回到模型空间，请点击放置 SOLPROF 线稿（可见线实线 + 孔隐藏线虚线）。");
        }

        // ===== 辅助方法 =====

        /// <summary>OrthographicView enum for a direction name.</summary>
        private static OrthographicView OrthoViewOf(string dir)
        {
            // Unknown or null names give TopView.
            switch (dir) { case "上": return OrthographicView.TopView; case "下": return OrthographicView.BottomView;
                case "前": return OrthographicView.FrontView; case "后": return OrthographicView.BackView;
                case "左": return OrthographicView.LeftView; case "右": return OrthographicView.RightView; default: return OrthographicView.TopView; }
        }

        /// <summary>Command-line keyword of the orthographic view for a direction name.</summary>
        private static string OrthoViewWord(string dir)
        {
            // Unknown or null names give the underscore-prefixed Top keyword.
            switch (dir) { case "上": return "_Top"; case "下": return "_Bottom"; case "前": return "_Front";
                case "后": return "_Back"; case "左": return "_Left"; case "右": return "_Right"; default: return "_Top"; }
        }

        /// <summary>
        /// Collects the PH-/PV- BlockReference entities SOLPROF leaves in a paper space layout,
        /// searching the current layout first and then the other layouts.
        /// </summary>
        private static List<ObjectId> FindSolProfBlocks(Database db)
        {
            List<ObjectId> ids = new List<ObjectId>();
            LayoutManager lm = LayoutManager.Current;
            // Read once, so the sort below can move this layout to the front.
            string curName = lm.CurrentLayout;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var layouts = new List<(ObjectId Id, string Name)>();
                foreach (ObjectId id in bt)
                {
                    var btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    // Only block records that belong to layouts are considered.
                    if (btr == null || !btr.IsLayout) continue;
                    // Skip model space; we want paperspace layouts only.
                    try { if (btr.Name.StartsWith("*Model")) continue; } catch { }
                    string nm = btr.Name;
                    try { nm = ((Layout)tr.GetObject(id, OpenMode.ForRead)).LayoutName; } catch { /* keep paper name */ }
                    layouts.Add((id, nm));
                }
                // Put current layout first
                layouts.Sort((a, b) => a.Name == curName ? -1 : (b.Name == curName ? 1 : 0));
                // The search stops after the first layout that gives at least one PV- or PH-
                // reference, so blocks in later layouts are never collected.
                foreach (var (paperId, paperName) in layouts)
                {
                    try
                    {
                        BlockTableRecord paper = (BlockTableRecord)tr.GetObject(paperId, OpenMode.ForRead);
                        foreach (ObjectId eid in paper)
                        {
                            // Only block references are opened; other paper-space entities are
                            // skipped by their class name.
                            if (eid.ObjectClass == null || !eid.ObjectClass.Name.EndsWith("BlockReference")) continue;
                            var br = (BlockReference)tr.GetObject(eid, OpenMode.ForRead);
                            // Matched by the layer of the reference, with a case-insensitive
                            // prefix.
                            if (br.Layer.StartsWith("PV-", StringComparison.OrdinalIgnoreCase) || br.Layer.StartsWith("PH-", StringComparison.OrdinalIgnoreCase))
                                ids.Add(eid);
                        }
                    }
                    catch { }
                    if (ids.Count > 0) { try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                            "peltaren_debug.txt"), "Found in layout: " + paperName + "\n"); } catch { } break; }
                }
                tr.Commit();
            }
            return ids;
        }

        /// <summary>
        /// Gives the same vectors as VPointOf in text form; anything other than the five listed
        /// names, null included, gives "0,0,1".
        /// </summary>
        private static string VPointWord(string dir)
        {
            switch (dir) { case "下": return "0,0,-1";case "前": return "0,-1,0";case "后": return "0,1,0";case "左": return "1,0,0";case "右": return "-1,0,0";default: return "0,0,1";}
        }

        // ---- 外部关闭会话（关闭工程图面板时调用） ----
        public static void EndSession()
        {
            // Clears every session field that DrawShopDrawingCore sets, so the commands that are
            // gated report that no panel is selected.
            ShopDrawActive = false;
            SelectedPanelId = ObjectId.Null;
            PendingPlaceDir = null;
            CachedProfiles = null;
            CachedFrame = null;
        }

        /// <summary>VIEWBASE orientation keyword for a direction name.</summary>
        private static System.ValueTuple<bool, string> OrientWord(string dir)
        {
            // Item1 is false for a null or unknown name, and Item2 is then empty.
            switch (dir) { case "上": return (true, "Top"); case "下": return (true, "Bottom"); case "前": return (true, "Front");
                case "后": return (true, "Back"); case "左": return (true, "Left"); case "右": return (true, "Right"); default: return (false, ""); }
        }

        private static Vector3d? VPointOf(string dir)
        {
            // The left view looks from +X and the right view from -X; front looks from -Y. Null or
            // unknown names give null.
            switch (dir) { case "上": return new Vector3d(0, 0, 1); case "下": return new Vector3d(0, 0, -1);
                case "前": return new Vector3d(0, -1, 0); case "后": return new Vector3d(0, 1, 0);
                case "左": return new Vector3d(1, 0, 0); case "右": return new Vector3d(-1, 0, 0); default: return null; }
        }

        /// <summary>Ensure the user is in the Peltaren工程图 layout before placing a view.</summary>
        private static void EnsureLayout(Database db, Editor ed)
        {
            try
            {
                LayoutManager lm = LayoutManager.Current;
                // Switching happens only from the model tab or when TileMode is on; when a layout
                // is already active it is left unchanged.
                if (lm.CurrentLayout == "Model" || db.TileMode)
                {
                    // An error from CreateLayout is ignored, so when a layout of that name already
                    // exists it is simply made current.
                    try { lm.CreateLayout(LAYOUT_NAME); } catch { }
                    lm.CurrentLayout = LAYOUT_NAME;
                }
            }
            catch (System.Exception ex) { ed.WriteMessage("\n切换到布局失败(尝试 Layout1): " + ex.Message);
                // fall back to Layout1
                try { LayoutManager lm = LayoutManager.Current;
                    // After any failure above, the same steps are tried with Layout1; errors here
                    // are swallowed too.
                    try { lm.CreateLayout("Layout1"); } catch { }
                    lm.CurrentLayout = "Layout1"; } catch { } }
        }

        /// <summary>
        /// Gives the paper-space block record of the current layout, or null when any step throws.
        /// </summary>
        private static BlockTableRecord GetCurrentLayoutPaperBtr(Database db, Transaction tr)
        {
            try
            {
                LayoutManager lm = LayoutManager.Current;
                ObjectId lid = lm.GetLayoutId(lm.CurrentLayout);
                Layout layout = (Layout)tr.GetObject(lid, OpenMode.ForRead);
                return (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
            }
            catch { return null; }
        }

        /// <summary>
        /// Sets the hidden-line mode of a view entity through reflection, so no compile-time
        /// dependency on its type is needed.
        /// </summary>
        private static void SetHiddenLines(Entity vb)
        {
            Type t = vb.GetType();
            // Two property names are tried, and without either one the entity is left unchanged.
            PropertyInfo pi = t.GetProperty("HiddenLines") ?? t.GetProperty("HiddenLine");
            if (pi == null) return;
            Type et = pi.PropertyType;
            object val = null;
            // The candidate enum names are tried in order; the first one that parses is used, and
            // when none parse the property stays as it was.
            foreach (string name in new[] { "VisibleAndHidden", "VisibleAndHiddenLines", "All", "VisibleAndHiddenLinesVisible" })
                try { val = Enum.Parse(et, name); break; } catch { continue; }
            if (val != null) try { pi.SetValue(vb, val); } catch { }
        }

        private static void SetScale(Entity vb, Database db, Transaction tr)
        {
            try
            {
                // Stays 1 when no panel is selected, which gives a scale of 1 below.
                double panelMax = 1.0;
                if (!SelectedPanelId.IsNull)
                {
                    using (Solid3d sol = (Solid3d)tr.GetObject(SelectedPanelId, OpenMode.ForRead))
                    {
                        Extents3d e = sol.GeometricExtents;
                        Vector3d d = e.MaxPoint - e.MinPoint;
                        // The largest of the three world-axis extents of the panel.
                        panelMax = Math.Max(d.X, Math.Max(d.Y, d.Z));
                    }
                }
                // The scale fits the largest side into 320 and never enlarges; for example, 800
                // gives 320/800 = 0.4, while 200 gives min(1, 1.6) = 1.
                double want = panelMax > 0 ? Math.Min(1.0, 320.0 / panelMax) : 1.0; // fit ~320mm into the 420 paper
                PropertyInfo pi = vb.GetType().GetProperty("Scale");
                // Set only when the entity has a Scale property of type double.
                if (pi != null && pi.PropertyType == typeof(double)) pi.SetValue(vb, want);
            }
            catch { }
        }

        // ---------------- FSMoveJig：FLATSHOT 块跟随光标移动 ----------------
        internal class FSMoveJig : EntityJig
        {
            /// <summary>
            /// The block reference that is being dragged; Update writes the cursor position into it
            /// directly.
            /// </summary>
            private BlockReference _br;
            public Point3d Cursor { get; private set; }
            /// <summary>
            /// The cursor starts at the block's current position, so a sample that has not moved
            /// reports NoChange.
            /// </summary>
            internal FSMoveJig(BlockReference br) : base(br) { _br = br; Cursor = br.Position; }
            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                var opts = new JigPromptPointOptions("\n线稿跟随光标，点击放置（Esc 取消）: ");
                PromptPointResult res = prompts.AcquirePoint(opts);
                // Esc and an empty response both end the drag, and Drag then gives back a status
                // other than OK.
                if (res.Status == PromptStatus.Cancel || res.Status == PromptStatus.None)
                    return SamplerStatus.Cancel;
                // Movements of 0.0001 or less are ignored, which avoids needless updates while the
                // mouse is still.
                if (Cursor.DistanceTo(res.Value) > 0.0001) { Cursor = res.Value; return SamplerStatus.OK; }
                return SamplerStatus.NoChange;
            }
            protected override bool Update()
            {
                // Moves the block's insertion point to the cursor, so the geometry follows the
                // mouse.
                _br.Position = Cursor;
                return true;
            }
        }

        // ---------------- ShopDrawJig：光标跟随位置预览 ----------------
        internal class ShopDrawJig : DrawJig
        {
            /// <summary>
            /// The profile drawn as a preview; it is not changed or added to the database by the
            /// jig.
            /// </summary>
            private ViewProfile _prof;
            public Point3d CursorPos { get; private set; }
            /// <summary>
            /// The preview starts at the world origin until the first cursor sample.
            /// </summary>
            internal ShopDrawJig(ViewProfile prof) { _prof = prof; CursorPos = Point3d.Origin; }
            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                var opts = new JigPromptPointOptions("\n指定放置位置（光标预览跟随）: ");
                PromptPointResult res = prompts.AcquirePoint(opts);
                if (res.Status == PromptStatus.Cancel || res.Status == PromptStatus.None) return SamplerStatus.Cancel;
                // The threshold is 0.001 here, coarser than the one in FSMoveJig.
                if (CursorPos.DistanceTo(res.Value) > 0.001) { CursorPos = res.Value; return SamplerStatus.OK; }
                return SamplerStatus.NoChange;
            }
            /// <summary>
            /// Redrawn for each accepted sample, with the profile placed at the current cursor
            /// point.
            /// </summary>
            protected override bool WorldDraw(WorldDraw draw) { ShopDrawing.ProfileDraw(draw, _prof, CursorPos); return true; }
        }
    }
}
