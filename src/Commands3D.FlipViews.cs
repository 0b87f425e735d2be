/*
 * Adds AutoCAD commands that act on selected 3D solid panels. One flips each panel 180° about Y,
 * one flattens each panel's top face to a wireframe at Z=0, and one draws a top view plus left
 * and/or right end views below the selection. Each command takes the active document, stops when
 * ExpiryGuard.Allow refuses, filters the selection to 3DSOLID, and writes inside one transaction.
 * Each solid is wrapped in its own try/catch, so a failing panel is skipped instead of aborting
 * the rest; the command then commits, regenerates and reports counts. Other helpers read panel
 * codes and role names, build and measure labels, place them below boards, and erase or create
 * layers.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Peltaren.Services;
using Db = Autodesk.AutoCAD.DatabaseServices;
using Ed = Autodesk.AutoCAD.EditorInput;
using Geo = Autodesk.AutoCAD.Geometry;
using Bre = Autodesk.AutoCAD.BoundaryRepresentation;

namespace Peltaren
{
    public partial class Commands3D
    {
        /// <summary>
        /// Erases every model-space entity whose layer name matches layerName, ignoring case, and
        /// returns how many were erased. A missing layer returns 0. Entities in paper space or
        /// inside block definitions are not touched. Any failure outside the loop returns the count
        /// reached so far.
        /// </summary>
        internal static int EraseLayerEntities(Database db, Transaction tr, string layerName)
        {
            int erased = 0;
            try
            {
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (!lt.Has(layerName)) return 0;
                var rec = (LayerTableRecord)tr.GetObject(lt[layerName], OpenMode.ForRead);
                // The layer is unlocked first so the later UpgradeOpen/Erase calls are not refused
                // on a locked layer. The layer stays unlocked after the transaction commits.
                if (rec.IsLocked) { rec.UpgradeOpen(); rec.IsLocked = false; }
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId oid in ms)
                {
                    try
                    {
                        // An entity that fails to open or erase is skipped by the inner catch, and
                        // the loop goes on with the next id.
                        var ent = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;
                        if (!string.Equals(ent.Layer, layerName, StringComparison.OrdinalIgnoreCase)) continue;
                        ent.UpgradeOpen(); ent.Erase(); erased++;
                    }
                    catch { }
                }
            }
            catch { }
            return erased;
        }

        /// <summary>从板件实体上读 Panel 编号（XData / ModelMeta）。</summary>
        internal static string ReadPanelLabelCode(Entity ent)
        {
            // XData is tried first, through the first out value of ParseRoleFromXData. If that is
            // blank or throws, the code falls back to ModelMeta's PanelCode. The result is
            // trimmed, and null comes back when neither source gives a non-blank code.
            try
            {
                var xd = ent.XData;
                if (xd != null)
                {
                    CommandsBoardDefine.ParseRoleFromXData(xd.AsArray(), out var lbl, out _, out _);
                    if (!string.IsNullOrWhiteSpace(lbl)) return lbl.Trim();
                }
            }
            catch { }
            try
            {
                var m = Services.ModelMeta.ReadMeta(ent);
                if (m.HasValue && !string.IsNullOrWhiteSpace(m.Value.PanelCode)) return m.Value.PanelCode.Trim();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Takes the second out value of ParseRoleFromXData. It returns "" rather than null when
        /// there is no XData or parsing throws, so callers can concatenate the result directly.
        /// </summary>
        internal static string ReadPanelRoleName(Entity ent)
        {
            try
            {
                var xd = ent.XData;
                if (xd == null) return "";
                CommandsBoardDefine.ParseRoleFromXData(xd.AsArray(), out _, out var rn, out _);
                return (rn ?? "").Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Splits the code on '-' and parses the first two parts as numbers. For example, "12-3"
        /// gives main 12 and sub 3, and "5" gives 5 and 0. A part that does not parse is left at 0,
        /// because TryParse writes 0 on failure, so "A-2" gives 0 and 2. Parts after the second are
        /// ignored.
        /// </summary>
        private static void SortKeyFrom(string code, out double main, out double sub)
        {
            main = 0; sub = 0;
            if (string.IsNullOrEmpty(code)) return;
            var parts = code.Split('-');
            double.TryParse(parts[0], out main);
            if (parts.Length > 1) double.TryParse(parts[1], out sub);
        }

        /// <summary>
        /// Builds "code name  X×Y×Z" with one optional decimal per size. For example, 600, 18, 400
        /// with code "3-1" and no name gives "3-1  600×18×400". With qty 2 the text ends in "  ×2".
        /// </summary>
        private static string SpreadLabelText(double sx, double sy, double sz, string code, string name, int qty)
        {
            string dim = (sx).ToString("0.#") + "×" + sy.ToString("0.#") + "×" + sz.ToString("0.#");
            string t = string.IsNullOrEmpty(name)
                ? code + "  " + dim
                : code + " " + name + "  " + dim;
            if (qty > 1) t += ("  ×" + qty);     // 多个同款名标一个，加倍数
            return t;
        }
        /// <summary>
        /// Width factor at text height 1. Callers multiply it by the real height to get the run
        /// length.
        /// </summary>
        private static double SpreadLabelRunK(double sx, double sy, double sz, string code, string name, int qty)
            => SpreadLabelWidth(SpreadLabelText(sx, sy, sz, code, name, qty), 1.0);
        /// <summary>
        /// Estimates the drawn width by summing per-character factors and scaling by h. The symbol
        /// test comes before the &lt; 0x100 test because ×, Ø and ° lie below 0x100 and would
        /// otherwise be measured as ASCII. Everything above 0x100 that is not a listed symbol or
        /// Greek letter, such as Chinese text, uses LblCjkK.
        /// </summary>
        private static double SpreadLabelWidth(string s, double h)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            double k = 0;
            foreach (var ch in s)
            {
                if (ch == 0x00D7 /*×*/ || ch == 0x00D8 /*Ø*/ || ch == 0x00B0 /*°*/ || ch == 0x2212 /*−*/ || (ch >= 0x0391 && ch <= 0x03C9))
                    k += LblSymbolK;
                else if (ch < 0x100)
                    k += LblAsciiK;
                else
                    k += LblCjkK;
            }
            return k * h;
        }

        private static void PlaceSpreadLabel(Database db, Transaction tr, BlockTableRecord btr, ObjectId txtLayerId, ObjectId cnStyleId, double centerX, double boardBottomY, double boardTopZ, double spanX, double spanY, double spanZ, string code, string name, int qty, double height)
        {
            // A missing target record or text style makes the method return quietly. A null layer
            // id throws instead, and so does an id returned as Null by EnsurePlainLayer.
            if (btr == null || cnStyleId == ObjectId.Null) return;
            if (txtLayerId.IsNull) throw new System.Exception("标签图层 " + SPREAD_TXT_LAYER + " 未建立");
            // Panels with no X or Y extent get no label.
            if (spanX <= 0 || spanY <= 0) return;
            var text = SpreadLabelText(spanX, spanY, spanZ, code, name, qty);
            // A non-positive height falls back to LabelMinH.
            double h = height > 0 ? height : LabelMinH;
            var txt = new DBText();
            txt.SetDatabaseDefaults(db);
            txt.TextStyleId = cnStyleId;
            txt.Height = h;
            txt.TextString = text;
            // With centered horizontal alignment, AutoCAD places the text from AlignmentPoint, so
            // both points are set to the same base.
            txt.HorizontalMode = TextHorizontalMode.TextCenter;
            double gap = Math.Max(LabelGap, h * LabelGapK);             // 离板件留安全距离
            // The baseline sits gap + h below the board's bottom edge, so the top of the text
            // stays about gap clear of the board. For example, bottom 1000, gap 20 and h 50 put
            // the baseline at 930. The text is placed at the board's top Z so it lies on the same
            // plane as the top view.
            double pos = boardBottomY - gap - h;
            var txtBase = new Point3d(centerX, pos, boardTopZ);
            txt.Position = txtBase;
            txt.AlignmentPoint = txtBase;
            btr.AppendEntity(txt);
            tr.AddNewlyCreatedDBObject(txt, true);
            // The layer is assigned by name, so SPREAD_TXT_LAYER must already exist in this
            // database.
            txt.Layer = SPREAD_TXT_LAYER;
        }
        /// <summary>
        /// Returns the id of an existing layer, or creates one with default properties. Any failure
        /// returns ObjectId.Null.
        /// </summary>
        private static ObjectId EnsurePlainLayer(Database db, Transaction tr, string layerName)
        {
            try
            {
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (lt.Has(layerName)) return lt[layerName];
                lt.UpgradeOpen();
                var rec = new LayerTableRecord { Name = layerName };
                lt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                return rec.Id;
            }
            catch { return ObjectId.Null; }
        }

        [CommandMethod("PELTAREN_3D_FLIP", CommandFlags.Modal)]
        public void FlipPanels()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // When the guard refuses, the command ends without writing any message here.
            if (!Services.ExpiryGuard.Allow()) return;
            FlipPanelsCore(doc);
        }

        /// <summary>板件翻转的主体（授权检查之后）。</summary>
        public void FlipPanelsCore(Document doc)
        {
            var db = doc.Database;
            var ed = doc.Editor;

            var flt = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") });
            ed.WriteMessage("\n选择要垂直翻转的板件（可框选/多选，空格确认；Esc 取消）: ");
            PromptSelectionResult sel;
            try { sel = ed.GetSelection(flt); }
            catch (System.Exception ex) { ed.WriteMessage("\n选择出错: " + ex.Message); return; }
            // Esc, a failed prompt or an empty selection ends the command before the document is
            // locked.
            if (sel.Status != PromptStatus.OK || sel.Value.Count == 0) return;

            int count = 0;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in sel.Value.GetObjectIds())
                {
                    try
                    {
                        // The selection filter only admits 3DSOLID, so the cast is expected to
                        // hold. Any exception for one solid skips it without counting it.
                        var sol = (Db.Solid3d)tr.GetObject(id, OpenMode.ForWrite);
                        var bb = sol.GeometricExtents;
                        // The pivot is the centre of the bounding box, not the mass centroid. A
                        // 180° turn about Y through this point mirrors X and Z around it, so the
                        // extents box keeps its place. For example, a corner at (c.X+300, y,
                        // c.Z+9) moves to (c.X−300, y, c.Z−9).
                        var c = new Point3d((bb.MinPoint.X + bb.MaxPoint.X) / 2, (bb.MinPoint.Y + bb.MaxPoint.Y) / 2, (bb.MinPoint.Z + bb.MaxPoint.Z) / 2);
                        // 绕几何中心点沿 Y 轴做 180° 翻转
                        var m = Geo.Matrix3d.Rotation(System.Math.PI, Geo.Vector3d.YAxis, c);
                        sol.TransformBy(m);
                        // The hole and slot manifests get the same matrix as the solid, after the
                        // solid itself has moved. If either call throws, the solid stays flipped
                        // but is not included in count.
                        MoveHoleManifestWith(sol, m);
                        MoveSlotManifestWith(sol, m);
                        count++;
                    }
                    catch { }
                }
                // One commit covers every panel that was transformed.
                tr.Commit();
            }
            try { ed.Regen(); } catch { }
            ed.WriteMessage($"\n✅ 已垂直翻转 {count} 块板件。");
        }

        // ── 9.3 PELTAREN_3D_TOPVIEW：板件 → 俯视线框 ──────
        [CommandMethod("PELTAREN_3D_TOPVIEW", CommandFlags.Modal)]
        public void TopViewWire()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!Services.ExpiryGuard.Allow()) return;
            var db = doc.Database;
            var ed = doc.Editor;

            var flt = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") });
            ed.WriteMessage("\n选择要提取俯视线框的板件（可框选/多选，空格确认；Esc 取消）: ");
            PromptSelectionResult sel;
            try { sel = ed.GetSelection(flt); }
            catch (System.Exception ex) { ed.WriteMessage("\n选择出错: " + ex.Message); return; }
            if (sel.Status != PromptStatus.OK || sel.Value.Count == 0) return;

            int lineCount = 0;
            int solidCount = 0;

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Model space is opened for write because the projected lines are appended to it.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                foreach (ObjectId id in sel.Value.GetObjectIds())
                {
                    try
                    {
                        var sol = (Db.Solid3d)tr.GetObject(id, OpenMode.ForRead);
                        // 利用 Brep 遍历面（只读）
                        using (var brep = new Bre.Brep(sol))
                        {
                            // The top face is the one with the highest average Z over its edge
                            // endpoints. Each edge adds both of its vertices, so shared corners
                            // are counted more than once. For a slab from Z 0 to 18, the top face
                            // averages 18, the sides 9 and the bottom 0, so the top face wins. The
                            // choice does not look at normal direction.
                            Bre.Face topFace = null;
                            double maxZ = double.MinValue;

                            foreach (var face in brep.Faces)
                            {
                                try
                                {
                                    // A face whose normal or edge walk throws is skipped by the
                                    // per-face catch.
                                    var normal = BrepFaceNormal(face);

                                    // 跳过求不出法向的面
                                    if (normal.Length < 0.000001) continue;

                                    double cz = 0; int vc = 0;
                                    foreach (Bre.BoundaryLoop loop in face.Loops)
                                    {
                                        foreach (Bre.Edge e in loop.Edges)
                                        {
                                            cz += e.Vertex1.Point.Z; cz += e.Vertex2.Point.Z; vc += 2;
                                        }
                                    }
                                    if (vc > 0)
                                    {
                                        double avgZ = cz / vc;
                                        if (avgZ > maxZ) { maxZ = avgZ; topFace = face; }
                                    }
                                }
                                catch { }
                            }

                            // 如果找到顶面，则投影其边沿环（通常为外环 + 所有的钻孔）
                            if (topFace != null)
                            {
                                // Every loop of the top face is projected, inner hole loops as
                                // well as the outer boundary. Points keep their X and Y and are
                                // flattened to Z=0, so the wireframe lies directly under the panel
                                // in plan. ProjectLoopToPlane's return value is added to the line
                                // count.
                                foreach (Bre.BoundaryLoop loop in topFace.Loops)
                                {
                                    // 投影到 Z=0 平面
                                    lineCount += ProjectLoopToPlane(loop, ms, tr, delegate (Point3d p) { return new Point3d(p.X, p.Y, 0); }, Vector3d.ZAxis);
                                }

                                // Only panels where a top face was found are counted.
                                solidCount++;
                            }
                        }
                    }
                    catch { }
                }

                tr.Commit();
            }

            try { ed.Regen(); } catch { }
            ed.WriteMessage($"\n✅ 俯视线框提取完成：{solidCount} 块板件 → {lineCount} 条线。");
        }

        // ── 9.4 PELTAREN_3D_VIEWPAIR：板件 → 俯视图 + 左/右视侧面线框 ──────
        [CommandMethod("PELTAREN_3D_VIEWPAIR", CommandFlags.Modal)]
        public void ViewPair()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!Services.ExpiryGuard.Allow()) return;
            ViewPairCore(doc);
        }

        /// <summary>俯视 + 侧视线框的主体（授权检查之后）。</summary>
        public void ViewPairCore(Document doc)
        {
            var db = doc.Database;
            var ed = doc.Editor;

            // 侧视图方向：默认左，可选右或两侧
            bool leftSide = true, rightSide = false;
            ed.WriteMessage("\n侧视图方向：输入 左/右/两（回车默认 左）: ");
            // The prompt text was already written above, so GetString only shows a space.
            var kw = ed.GetString(" ");
            if (kw.Status == PromptStatus.OK && !string.IsNullOrEmpty(kw.StringResult))
            {
                // The reply is trimmed and lower-cased. 右, r or right selects right only, and 两,
                // both or b selects both sides. Anything else, including 左, an empty reply or Esc,
                // keeps the default left view.
                string v = kw.StringResult.Trim().ToLowerInvariant();
                if (v == "右" || v == "r" || v == "right") { leftSide = false; rightSide = true; }
                else if (v == "两" || v == "both" || v == "b") { leftSide = true; rightSide = true; }
            }

            var flt = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") });
            ed.WriteMessage("\n选择要生成工艺视图的板件（可框选/多选，空格确认；Esc 取消）: ");
            PromptSelectionResult sel;
            try { sel = ed.GetSelection(flt); }
            catch (System.Exception ex) { ed.WriteMessage("\n选择出错: " + ex.Message); return; }
            if (sel.Status != PromptStatus.OK || sel.Value.Count == 0) return;
            // 先求全部选中板 y 范围 → 视图整体下移（范围 + 800）
            var allIds = sel.Value.GetObjectIds();
            double globalYMin = double.MaxValue, globalYMax = double.MinValue;
            // This first pass only reads extents, in its own transaction, to find the Y range of
            // the whole selection. Solids that fail to open are left out of the range.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in allIds)
                {
                    try
                    {
                        var e = ((Db.Solid3d)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents;
                        globalYMin = Math.Min(globalYMin, e.MinPoint.Y);
                        globalYMax = Math.Max(globalYMax, e.MaxPoint.Y);
                    }
                    catch { }
                }
                tr.Commit();
            }
            // If no extents could be read, nothing is drawn.
            if (globalYMin == double.MaxValue) return;
            // Every view is shifted down by the Y span plus 800, so the group's top edge lands 800
            // below the selection's bottom. For example, a selection spanning Y 0 to 1200 gives
            // offsetY 2000, and the shifted range becomes −2000 to −800.
            double offsetY = globalYMax - globalYMin + 800;

            int lineCount = 0;
            int solidCount = 0;

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                foreach (ObjectId id in allIds)
                {
                    try
                    {
                        var sol = (Db.Solid3d)tr.GetObject(id, OpenMode.ForRead);
                        var bb = sol.GeometricExtents;
                        double maxX = bb.MaxPoint.X;
                        double minZ = bb.MinPoint.Z, maxZ = bb.MaxPoint.Z;
                        // spanZ is the panel thickness along Z, which becomes the width of each
                        // side view.
                        double spanZ = maxZ - minZ;

                        using (var brep = new Bre.Brep(sol))
                        {
                            // 1. 俯视图：找 Z 坐标平均值最高的面
                            var topFace = FindExtremeFace(brep, delegate (Bre.Face f) { return FaceAvgCoord(f, 2); });
                            if (topFace != null)
                            {
                                foreach (Bre.BoundaryLoop loop in topFace.Loops)
                                {
                                    // 将顶面边沿环向 Z=0 和 Y-offsetY 平面上投影
                                    lineCount += ProjectLoopToPlane(loop, ms, tr, delegate (Point3d p) { return new Point3d(p.X, p.Y - offsetY, 0); }, Vector3d.ZAxis);
                                }
                            }

                            // 2. 侧视图：放在板件 +X 方向（间距 150）
                            double sideBaseX = maxX + 150;

                            // 取出端面（X = maxX）
                            if (leftSide)
                            {
                                // The left view is taken from the face lying at the panel's
                                // maximum X.
                                var endFace = FindEndFace(brep, maxX, 1);
                                if (endFace != null)
                                {
                                    foreach (Bre.BoundaryLoop loop in endFace.Loops)
                                    {
                                        lineCount += ProjectLoopToPlane(loop, ms, tr, delegate (Point3d p)
                                        {
                                            // 映射关系：前视图 Y = 3D Y - offsetY，侧视图 X = 3D Z - minZ + sideBaseX
                                            return new Point3d(p.Z - minZ + sideBaseX, p.Y - offsetY, 0);
                                        }, Vector3d.ZAxis);
                                    }
                                }

                                // 若未识别出端面边线，则只画外框
                                if (endFace == null)
                                {
                                    lineCount += DrawEndFrameRect(sideBaseX, minZ, bb, offsetY, ms, tr, false);
                                }

                                // 绘制左视图中的螺钉孔
                                lineCount += DrawSideHoles(brep, bb, minZ, sideBaseX, offsetY, ms, tr, false);
                            }

                            // 取出另一个端面（X = minX）
                            if (rightSide)
                            {
                                // With both sides requested, the right view starts spanZ + 150
                                // past the left one. In the example above it starts at 750 + 18 +
                                // 150 = 918; with only the right side it takes the left view's
                                // position.
                                double rightSideBaseX = leftSide ? sideBaseX + spanZ + 150 : sideBaseX;
                                var endFace = FindEndFace(brep, bb.MinPoint.X, 1);
                                if (endFace != null)
                                {
                                    foreach (Bre.BoundaryLoop loop in endFace.Loops)
                                    {
                                        lineCount += ProjectLoopToPlane(loop, ms, tr, delegate (Point3d p)
                                        {
                                            // Z is mirrored, maxZ − p.Z, so the right view reads
                                            // as seen from the opposite end. Here p.Z = maxZ maps
                                            // to rightSideBaseX and p.Z = minZ maps to
                                            // rightSideBaseX + spanZ.
                                            return new Point3d(maxZ - p.Z + rightSideBaseX, p.Y - offsetY, 0);
                                        }, Vector3d.ZAxis);
                                    }
                                }

                                // 若未识别出端面边线，则只画外框
                                if (endFace == null)
                                {
                                    lineCount += DrawEndFrameRect(rightSideBaseX, minZ, bb, offsetY, ms, tr, true);
                                }

                                // 绘制右视图中的螺钉孔
                                lineCount += DrawSideHoles(brep, bb, minZ, rightSideBaseX, offsetY, ms, tr, true);
                            }

                            // A panel counts once its Brep opens, even when neither a top face nor
                            // an end face was found. This differs from TopViewWire, which counts
                            // only panels with a top face.
                            solidCount++;
                        }
                    }
                    catch { }
                }

                tr.Commit();
            }

            try { ed.Regen(); } catch { }
            // The summary names the side views that were requested, not the ones that produced
            // lines.
            string desc = leftSide && rightSide ? "左+右视图" : rightSide ? "右视图" : "左视图";
            ed.WriteMessage($"\n✅ 工艺视图完成：{solidCount} 块板件 → {lineCount} 条线（俯视图+{desc}，宽度对齐，间距 150）。");
        }
    }
}
