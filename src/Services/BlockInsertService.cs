using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren.Services
{
    /// <summary>
    /// 五金图块插入：从源文件（云端解密后的缓存 / 我的图库的 dwg）取块定义，拖拽放置，
    /// 按开关自动贴字母标签（可带引线）；另有抓基点与字母标签 / 五金卡的编号同步。
    /// 引线参数由面板推进来（PaletteView.PushLeaderToService），本类不碰 WPF。
    /// </summary>
    public class BlockInsertService
    {
        public const string LabelLayer = "PELTAREN_LABEL";
        public const string LabelPrefix = "PELTAREN_LABEL_";
        public const string LabelApp = "PELTAREN_LABEL";

        public double Scale { get; set; } = 1.0;
        /// <summary>度，绕 Z 逆时针。</summary>
        public double Rotation { get; set; }
        /// <summary>源没指定图层时用它（再没有就是 HARDWARE）。</summary>
        public string TargetLayer { get; set; }

        // 引线：0 = 不带引线，1 = 拖拽定标签位置，2 = 固定（按视图角度、长度 LeaderLenK × 比例）
        public int LeaderMode { get; set; }
        public double LeaderLenK { get; set; } = 100.0;
        public LeaderAngleTable LeaderAngles { get; set; } = new LeaderAngleTable();

        /// <summary>
        /// The jig's Sampler reads this on every cursor sample. It is volatile so a set made
        /// outside the drag is seen on the next sample.
        /// </summary>
        private static volatile bool _abort;

        /// <summary>正在拖拽放置（面板据此暂停改引线参数）。</summary>
        public static bool InDrag { get; private set; }

        /// <summary>让正在进行的拖拽立刻结束（按取消处理）。</summary>
        public static void RequestAbort() { _abort = true; }
        /// <summary>
        /// Must be called before a new insert after an abort. Otherwise Sampler keeps returning
        /// Cancel.
        /// </summary>
        public static void ClearAbort() { _abort = false; }

        /// <summary>把文件当图纸读进一个旁路数据库（DXF 读不进时 MyLibrary.OpenForScan 拿它兜底）。不开文档，doc 总是 null。</summary>
        public static Database OpenSourceForRead(string path, out Document doc)
        {
            doc = null;
            // No default drawing contents and no document, so the file is read into a database the
            // user never sees.
            var db = new Database(false, true);
            try { db.ReadDwgFile(path, FileShare.Read, true, ""); return db; }
            catch { db.Dispose(); throw; }
        }

        /// <summary>关掉读源文件时顺带打开的文档（不存盘）。</summary>
        public static void CloseOpenedDoc(Document doc)
        {
            if (doc == null) return;
            try { doc.CloseAndDiscard(); } catch { }
        }

        public bool InsertFromLocalFile(string path, string blockName, string wrapBlockName, string layerName,
            bool baseSet, double baseX, double baseY, double baseZ, bool leadSet, double leadDeg, double leadLenK,
            bool modelOnly, bool baseBottomCenter)
        {
            var src = InsertSource.FromLocalFile(path, blockName, wrapBlockName, layerName, baseSet, baseX, baseY, baseZ,
                leadSet, leadDeg, leadLenK, modelOnly, baseBottomCenter);
            return Insert(src, path, null, false);
        }

        /// <summary>
        /// 从 path 取 src 的块（视图 view，本地 / 3D 忽略）放进当前图纸：拖拽定点，repeat 时连续放到 ESC。
        /// 放下至少一个返回 true。
        /// </summary>
        public bool Insert(InsertSource src, string path, string view, bool repeat)
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null || src == null) return false;
            Editor ed = doc.Editor;
            ObjectId defId = ImportDef(doc, src, path, view);
            if (defId.IsNull) return false;
            // The result is written back onto src, so a later insert with the same src skips this.
            if (src.BaseAutoBottomCenter && !src.BaseSet) SetBottomCenterBase(src, defId);

            int placed = 0;
            do
            {
                // Recomputed on every pass so each placement uses the Scale and Rotation current
                // at that moment.
                Vector3d off = src.BaseOffsetWorld(Scale, Rotation);
                var preview = NewRef(defId, Point3d.Origin);
                // The preview sits at the origin and the jig starts with the base point (origin +
                // off) under the cursor, so the block is dragged by its base point rather than its
                // insertion point.
                var jig = new BlockDragJig(preview, Point3d.Origin + off);
                PromptResult r;
                InDrag = true;
                try { r = ed.Drag(jig); }
                finally { InDrag = false; preview.Dispose(); }
                if (r.Status != PromptStatus.OK) break;
                Point3d at = jig.GetInsertPoint();
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Database db = doc.Database;
                    ObjectId spaceId = src.ModelOnly ? SymbolUtilityServices.GetBlockModelSpaceId(db) : db.CurrentSpaceId;
                    var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite);
                    var br = NewRef(defId, at);
                    br.Layer = EnsureLayer(db, tr, !string.IsNullOrEmpty(src.LayerName) ? src.LayerName : (string.IsNullOrEmpty(TargetLayer) ? "HARDWARE" : TargetLayer));
                    space.AppendEntity(br);
                    tr.AddNewlyCreatedDBObject(br, true);
                    if (LetterAssignments.AutoLabelEnabled)
                        AddLabel(ed, db, tr, space, br.Name, at + off, view, src);
                    tr.Commit();
                }
                placed++;
            }
            while (repeat && !_abort);
            return placed > 0;
        }

        private BlockReference NewRef(ObjectId defId, Point3d at)
        {
            return new BlockReference(at, defId)
            {
                ScaleFactors = new Scale3d(Scale, Scale, Scale),
                Rotation = Rotation * Math.PI / 180.0,
            };
        }

        /// <summary>块定义已在本图就直接用；否则从源文件拷过来（要整个文件时包成一个块）。</summary>
        private static ObjectId ImportDef(Document doc, InsertSource src, string path, string view)
        {
            string name = src.ResolveBlockName(string.IsNullOrEmpty(view) ? "F" : view);
            Database db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // A definition already in the drawing is reused as is. Later edits to the source
                // file do not reach it.
                if (bt.Has(name)) return bt[name];
            }
            Document bg;
            string err;
            Database sdb = MyLibrary.OpenForScan(path, out bg, out err);
            if (sdb == null) { doc.Editor.WriteMessage("\n" + (err ?? "源文件打不开：" + path)); return ObjectId.Null; }
            try
            {
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                    ObjectId id = ObjectId.Null;
                    using (var str = sdb.TransactionManager.StartTransaction())
                    {
                        var sbt = (BlockTable)str.GetObject(sdb.BlockTableId, OpenMode.ForRead);
                        if (!src.WrapNeeded && sbt.Has(name))
                        {
                            var sdef = (BlockTableRecord)str.GetObject(sbt[name], OpenMode.ForRead);
                            // The new record keeps the source Origin, so the block's base point is
                            // preserved. Only the entities are cloned into it.
                            var def = new BlockTableRecord { Name = name, Origin = sdef.Origin };
                            id = bt.Add(def);
                            tr.AddNewlyCreatedDBObject(def, true);
                            var ids = new ObjectIdCollection();
                            foreach (ObjectId e in sdef) ids.Add(e);
                            // Ignore keeps this drawing's existing layers and styles when names
                            // collide. false means ids are translated now, not deferred.
                            sdb.WblockCloneObjects(ids, id, new IdMapping(), DuplicateRecordCloning.Ignore, false);
                        }
                        str.Commit();
                    }
                    // 源里没有这个块名（整文件 / 3D 模型）：整个模型空间包成块
                    if (id.IsNull) id = db.Insert(name, sdb, true);
                    tr.Commit();
                    return id;
                }
            }
            catch (Exception ex) { doc.Editor.WriteMessage("\n取块失败：" + ex.Message); return ObjectId.Null; }
            finally { sdb.Dispose(); CloseOpenedDoc(bg); }
        }

        /// <summary>基点取块的底面中心（X/Y 居中，Z 最低），以块自身坐标记。</summary>
        private static void SetBottomCenterBase(InsertSource src, ObjectId defId)
        {
            try
            {
                using (var br = new BlockReference(Point3d.Origin, defId))
                {
                    // The reference is at the origin with no scale or rotation, so its extents are
                    // in block coordinates. Example: extents (-10,-5,0)–(30,15,20) give base
                    // (10,5,0).
                    Extents3d e = br.GeometricExtents;
                    // BaseSet is set before the coordinates are computed. If extents throw, the
                    // catch below leaves the flag set with the coordinates unchanged.
                    src.BaseSet = true;
                    src.BaseX = (e.MinPoint.X + e.MaxPoint.X) / 2;
                    src.BaseY = (e.MinPoint.Y + e.MaxPoint.Y) / 2;
                    src.BaseZ = e.MinPoint.Z;
                }
            }
            catch { }
        }

        /// <summary>
        /// 在 anchor 处给刚放下的五金贴字母标签：字母取 LetterAssignments.Map，没有就分配下一个空闲字母。
        /// 引线方向 / 长度优先用条目自己记的（src.LeadSet），否则用面板的视图角度表和 LeaderLenK。
        /// </summary>
        private void AddLabel(Editor ed, Database db, Transaction tr, BlockTableRecord space, string blockName,
            Point3d anchor, string view, InsertSource src)
        {
            // Blocks with no base code get no label and are not counted.
            string code = PartListService.ExtractBaseCode(blockName);
            if (string.IsNullOrEmpty(code)) return;
            string letter;
            if (!LetterAssignments.Map.TryGetValue(code, out letter) || string.IsNullOrEmpty(letter))
                LetterAssignments.Map[code] = letter = NextFreeLetter();
            // Counts every label placed for this code, including repeats in one drag session.
            LetterAssignments.CurrentCount[code] = (LetterAssignments.CurrentCount.TryGetValue(code, out int n) ? n : 0) + 1;

            double h = LetterAssignments.LabelHeight;
            // Without a leader, the label sits 1.5 label heights above the anchor. With h = 2.5
            // that is 3.75 units.
            Point3d at = anchor + new Vector3d(0, 1.5 * h, 0);
            if (LeaderMode != 0)
            {
                double deg = src.LeadSet ? src.LeadDeg : 0;
                // Angle precedence: the entry's own angle, then the panel table for the view
                // (default "F"), then LeaderAngle.DefaultF.
                if (!src.LeadSet && !LeaderAngles.TryGet(string.IsNullOrEmpty(view) ? "F" : view, out deg)) deg = LeaderAngle.DefaultF;
                Vector3d dir = LeaderAngle.ToWorldVector(deg, ed.GetCurrentView().ViewDirection);
                // Leader length follows the block scale. LeadLenK 100 at Scale 0.5 gives 50 units.
                at = anchor + dir * ((src.LeadSet ? src.LeadLenK : LeaderLenK) * Scale);
                if (LeaderMode == 1)
                {
                    var r = ed.GetPoint(new PromptPointOptions("\n指定标签位置（回车 = 按默认方向）") { BasePoint = anchor, UseBasePoint = true, AllowNone = true });
                    // Enter or ESC both keep the computed default position, and the leader line is
                    // still drawn.
                    if (r.Status == PromptStatus.OK) at = r.Value;
                }
                var line = new Line(anchor, at) { Layer = EnsureLayer(db, tr, LabelLayer) };
                space.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
            }
            // The label definition is unit size (circle radius 0.75, text 0.8), so scaling by h
            // sets its drawn size.
            var label = new BlockReference(at, EnsureLabelDef(db, tr, letter)) { ScaleFactors = new Scale3d(h, h, h), Layer = EnsureLayer(db, tr, LabelLayer) };
            space.AppendEntity(label);
            tr.AddNewlyCreatedDBObject(label, true);
            // The regapp must be registered before XData naming it can be attached.
            ShopDrawing.EnsureRegApp(db, LabelApp);
            // The code stored here is what SyncLetterBlocksEx uses to find and re-letter the
            // label.
            label.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, LabelApp),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, code));
        }

        private static string NextFreeLetter()
        {
            var used = new HashSet<string>(LetterAssignments.Map.Values, StringComparer.OrdinalIgnoreCase);
            // Ends only when LetterAt yields a letter not already in Map, compared
            // case-insensitively.
            for (int i = 0; ; i++) { string l = PartListService.LetterAt(i); if (!used.Contains(l)) return l; }
        }

        /// <summary>字母标签块 PELTAREN_LABEL_X：单位大小（按 LabelHeight 缩放插入），白色遮罩 + 圆圈 + 居中字母。</summary>
        internal static ObjectId EnsureLabelDef(Database db, Transaction tr, string letter)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            string name = LabelPrefix + letter;
            // Existing definitions are returned untouched, so changing the geometry below does not
            // alter labels already in a drawing.
            if (bt.Has(name)) return bt[name];
            bt.UpgradeOpen();
            var def = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
            ObjectId id = bt.Add(def);
            tr.AddNewlyCreatedDBObject(def, true);
            var mask = new Wipeout();
            var pts = new Point2dCollection();
            // A closed square of half-width 0.75 matches the circle radius, so the mask covers the
            // whole circle.
            foreach (var p in new[] { new Point2d(-0.75, -0.75), new Point2d(0.75, -0.75), new Point2d(0.75, 0.75), new Point2d(-0.75, 0.75), new Point2d(-0.75, -0.75) }) pts.Add(p);
            mask.SetFrom(pts, Vector3d.ZAxis);
            var text = new DBText
            {
                TextString = letter, Height = 0.8, Position = Point3d.Origin, AlignmentPoint = Point3d.Origin,
                HorizontalMode = TextHorizontalMode.TextCenter, VerticalMode = TextVerticalMode.TextVerticalMid,
            };
            foreach (Entity e in new Entity[] { mask, new Circle(Point3d.Origin, Vector3d.ZAxis, 0.75), text })
            {
                // Entities on layer 0 take their display properties from the label reference's
                // layer.
                e.Layer = "0";
                def.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
            }
            return id;
        }

        internal static string EnsureLayer(Database db, Transaction tr, string name)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // Existing layers are returned as they are. New ones get default properties.
            if (lt.Has(name)) return name;
            lt.UpgradeOpen();
            var rec = new LayerTableRecord { Name = name };
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
            return name;
        }

        /// <summary>实体上某个应用的第 index 个字符串 XData（没有就 null）。</summary>
        internal static string XString(Entity e, string app, int index = 0)
        {
            ResultBuffer rb = e.XData;
            if (rb == null) return null;
            bool inApp = false;
            foreach (TypedValue tv in rb)
            {
                if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName) { inApp = tv.Value as string == app; continue; }
                // Only ASCII strings inside this app's group are counted. index 1 returns the
                // second such string.
                if (inApp && tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString && index-- == 0) return tv.Value as string;
            }
            return null;
        }

        /// <summary>
        /// 抓基点：把源块按 displayScale 临时摆在 placeAt（默认视图中心），用户在块上点基点，
        /// 再从基点拉出引线方向与长度（ESC = 引线不改）。临时块最后删掉。
        /// </summary>
        public BaseCaptureResult CaptureBasePoint(InsertSource src, double displayScale, Point3d? placeAt)
        {
            var res = new BaseCaptureResult();
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null || src == null) { res.Message = "需要先打开 DWG"; return res; }
            Editor ed = doc.Editor;
            Database db = doc.Database;
            ObjectId defId = ImportDef(doc, src, src.LocalPath, null);
            if (defId.IsNull) { res.Message = "取不到这个块"; return res; }
            // Non-positive values fall back to 1, which keeps the divisions below from being by
            // zero or negative.
            if (displayScale <= 0) displayScale = 1.0;
            ObjectId tmpId;
            Point3d at = placeAt ?? ViewCenter(ed);
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var br = new BlockReference(at, defId) { ScaleFactors = new Scale3d(displayScale, displayScale, displayScale) };
                // Committed so the temporary block is visible while the user picks points.
                tmpId = ms.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                tr.Commit();
            }
            try
            {
                var p = ed.GetPoint(new PromptPointOptions("\n在块上点一下作为基点："));
                if (p.Status != PromptStatus.OK) { res.Message = "基点没改。"; return res; }
                // 临时块没旋转：块自身坐标里的偏移 = 世界偏移 / 显示比例（与 InsertSource.ToPosition 对得上）
                res.LocalOffset = (p.Value - at) * (1.0 / displayScale);
                res.Ok = true;
                var q = ed.GetPoint(new PromptPointOptions("\n引线方向与长度（ESC = 引线不改）：") { BasePoint = p.Value, UseBasePoint = true });
                // A zero-length pick leaves the leader unchanged.
                if (q.Status == PromptStatus.OK && q.Value.DistanceTo(p.Value) > 1e-9)
                {
                    Vector3d d = q.Value - p.Value;
                    res.LeaderSet = true;
                    res.LeaderDeg = LeaderAngle.FromWorldVector(d, ed.GetCurrentView().ViewDirection);
                    // Stored in block units, the same units as LeaderLenK, so that Scale
                    // multiplies it at insert time.
                    res.LeaderLenK = d.Length / displayScale;
                }
                return res;
            }
            finally
            {
                // Erases the temporary block on every exit, including a cancelled pick.
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    tr.GetObject(tmpId, OpenMode.ForWrite).Erase();
                    tr.Commit();
                }
            }
        }

        private static Point3d ViewCenter(Editor ed)
        {
            using (ViewTableRecord v = ed.GetCurrentView())
                return new Point3d(v.CenterPoint.X, v.CenterPoint.Y, 0) + v.Target.GetAsVector();
        }

        /// <summary>
        /// 按 LetterAssignments.Map 重新对齐模型空间里的字母标签块（XData 记着五金编码）
        /// 与五金卡上的字母（PartCardService 放的字母文字）。
        /// </summary>
        public static LetterSyncResult SyncLetterBlocksEx(Database db, Transaction tr)
        {
            var r = new LetterSyncResult();
            try
            {
                // Only model space is scanned. Labels and cards in layouts are not synced.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null || ent.IsErased) continue;
                    string code = XString(ent, LabelApp), letter;
                    if (code != null && ent is BlockReference lb)
                    {
                        r.LabelBlocks++;
                        if (!LetterAssignments.Map.TryGetValue(code, out letter) || string.IsNullOrEmpty(letter)
                            || string.Equals(lb.Name, LabelPrefix + letter, StringComparison.OrdinalIgnoreCase)) continue;
                        lb.UpgradeOpen();
                        // Swapping the definition keeps the label's position, scale, layer and
                        // XData.
                        lb.BlockTableRecord = EnsureLabelDef(db, tr, letter);
                        r.LabelChanged++;
                        continue;
                    }
                    string role = XString(ent, PartCardService.CardApp);
                    if (role == "C") r.Cards++;
                    // Role "C" is counted as a card. Role "L" is the card's letter text, with the
                    // code as the second string.
                    if (role != "L" || !(ent is DBText t)) continue;
                    code = XString(ent, PartCardService.CardApp, 1);
                    if (code == null || !LetterAssignments.Map.TryGetValue(code, out letter) || string.IsNullOrEmpty(letter) || t.TextString == letter) continue;
                    t.UpgradeOpen();
                    t.TextString = letter;
                    r.CardChanged++;
                }
            }
            catch (Exception ex) { r.Error = ex.Message; }
            r.Changed = r.LabelChanged + r.CardChanged;
            return r;
        }

        public class LetterSyncResult
        {
            public int Changed, LabelBlocks, Cards, LabelChanged, CardChanged;
            public string Error;
        }

        /// <summary>拖着块走：块的 basePoint（世界坐标里相对插入点的那一点）跟着光标。</summary>
        public class BlockDragJig : EntityJig
        {
            private readonly Vector3d _offset;
            private Point3d _cursor;

            public BlockDragJig(BlockReference br, Point3d basePoint) : base(br)
            {
                _offset = basePoint - Point3d.Origin;
                // The cursor starts at the base point, so a first sample at the same spot returns
                // NoChange.
                _cursor = br.Position + _offset;
            }

            /// <summary>
            /// Returns the reference position (cursor minus offset), not the cursor itself.
            /// </summary>
            public Point3d GetInsertPoint() => ((BlockReference)Entity).Position;

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                if (_abort) return SamplerStatus.Cancel;
                var r = prompts.AcquirePoint(new JigPromptPointOptions("\n指定插入点："));
                if (r.Status != PromptStatus.OK || _abort) return SamplerStatus.Cancel;
                // An unchanged cursor skips the update and redraw.
                if (r.Value.DistanceTo(_cursor) < 1e-9) return SamplerStatus.NoChange;
                _cursor = r.Value;
                return SamplerStatus.OK;
            }

            protected override bool Update()
            {
                ((BlockReference)Entity).Position = _cursor - _offset;
                return true;
            }
        }
    }
}
