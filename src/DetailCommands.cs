/*
 * Implements an AutoCAD detail-magnify command. The user picks a circle or closed polyline as the
 * region and enters a factor k. Every entity of the owning space that reaches into the region is
 * then clipped, scaled by k about the region centre and copied into a new DETAIL_n block whose
 * contents are centred on the origin. A frame and a "k×" label are added and raised in the block,
 * and a reference is inserted and dragged by a jig; its position is then corrected so the frame
 * centre lands on the clicked point, and a leader joins the original region to the detail. All
 * writes share one transaction, committed only after a successful placement, while a DetailStat
 * collects the counters that Run prints.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Peltaren.Services;
using static Peltaren.Services.DetailRegion;

namespace Peltaren
{
    /// <summary>
    /// Holds both command entry points and the static helpers they share; nothing is kept on the
    /// instance, and per-run state travels through the transaction, the block records and the
    /// DetailStat passed as arguments.
    /// </summary>
    public class DetailCommands
    {
        /// <summary>
        /// Layer for the inserted detail reference, the leader and the temporary cutting tool;
        /// entities on this layer and the two below are skipped while scanning, so an earlier
        /// detail is never copied into a new one.
        /// </summary>
        internal const string LayerDetail = "PELTAREN_DETAIL";
        /// <summary>
        /// Layer for the frame and the scale label inside the block definition.
        /// </summary>
        internal const string LayerMark = "PELTAREN_DETAIL_MARK";
        /// <summary>
        /// Only tested by IsOwnLayer; EnsureLayers does not create this layer.
        /// </summary>
        internal const string LayerRegion = "PELTAREN_DETAIL_REGION";
        /// <summary>
        /// Linetype given to the leader when dashing is not requested or the dashed linetype cannot
        /// be registered.
        /// </summary>
        internal const string LtContinuous = "Continuous";

        /// <summary>工具条按钮入口</summary>
        [CommandMethod("LORVITOR_DETAIL_RUN")]
        public void RunFromPanel()
        {
            // Any exception escaping Run is reported on the command line instead of reaching
            // AutoCAD; the command-line entry below has the same body.
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // When ExpiryGuard.Allow returns false the command ends without a message.
                if (!ExpiryGuard.Allow()) return;
                Run(doc);
            }
            catch (System.Exception ex) { Msg("区域放大出错：" + ex.Message); }
        }

        /// <summary>命令行入口</summary>
        [CommandMethod("PELTAREN_3D_DETAIL")]
        public void RunFromCommandLine()
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                if (!ExpiryGuard.Allow()) return;
                Run(doc);
            }
            catch (System.Exception ex) { Msg("区域放大出错：" + ex.Message); }
        }

        /// <summary>选圆 ⇒ 输倍数 ⇒ 圆里的图元整个搬到圆外面 ⇒ 摆到落点 ⇒ 合成块 ⇒ 留一段连接线</summary>
        public static void Run(Document doc)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // PickRegion returns null on cancel or when the picked entity has zero-size extents;
            // both end the command before any transaction is opened.
            DetailPick pick = PickRegion(ed);
            if (pick == null || pick.Shape == null) { ed.WriteMessage("\n已取消（未选区域）。"); return; }

            PromptDoubleOptions opt = new PromptDoubleOptions("\n放大倍数 <3>");
            // AllowNone lets Enter accept the default shown in the prompt; the prompt itself
            // refuses zero and negative values.
            opt.AllowNone = true; opt.AllowZero = false; opt.AllowNegative = false;
            PromptDoubleResult pr = ed.GetDouble(opt);
            if (pr.Status == PromptStatus.Cancel) { ed.WriteMessage("\n已取消。"); return; }
            // Enter (status None) falls back to 3, and ClampScale keeps the result within
            // 0.1..100, so 250 becomes 100 and 0.05 becomes 0.1.
            double k = ClampScale(pr.Status == PromptStatus.OK ? pr.Value : 3.0);

            string blockName = null;
            DetailStat stat = new DetailStat();
            // Layers, the block definition, the reference and the leader are all written in this
            // one transaction; leaving the using block without Commit aborts every one of them,
            // which is why a cancelled drag leaves nothing on the drawing.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // The reference and leader go into the space that owns the picked region,
                    // which may differ from the current space.
                    ObjectId sid = ResolveSpaceId(tr, db, pick.Id);
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(sid, OpenMode.ForWrite);
                    EnsureLayers(tr, db);

                    bool cancelled;
                    // DoDetail returns false both when the drag is abandoned and when the block
                    // definition cannot be made; the out flag chooses between the two messages.
                    if (!DoDetail(ed, tr, db, btr, pick, k, stat, out blockName, out cancelled))
                    {
                        if (cancelled)
                            ed.WriteMessage("\n已取消（未落位，图上不留痕迹）。");
                        else
                            ed.WriteMessage("\n[ 区域放大 ] 圆里没有可搬的图元（放大图未生成）。");
                        return;
                    }
                    // Commit runs only after DoDetail succeeds; any exception in this block skips
                    // it and the catch reports the exception type and message.
                    tr.Commit();
                }
                catch (System.Exception ex) { ed.WriteMessage("\n[ 区域放大 ] 出错：" + ex.GetType().Name + " — " + ex.Message); return; }
            }

            // Prints every counter DetailStat gathered during the run; these numbers are reporting
            // only and change nothing in the drawing.
            ed.WriteMessage("\n[ 区域放大 ] " + Fmt(k) + " 倍：扫到 " + stat.Scanned + " 个（块 " + stat.Blocks + " 个：出图 " + stat.BlockHit + "／异常 " + stat.BlockFail + "），搬出 " + stat.Made + " 个（断开 " + stat.PolySplit + "）；次序 原图读到 " + stat.OrderRead + " 条／漏补 " + stat.OrderMiss + "（块内次序命中 " + stat.InnerOrder + " 次、读表失败 " + stat.OrderFail + "、方向自纠 " + stat.OrderFlip + "）；遮罩 " + stat.WipeOn + " 个；置顶 " + stat.MarkTop + " 个；曲线裁断 " + stat.CurveClip + " 条／构造线剔除 " + stat.CurveDrop + " 条／退回整搬 " + stat.CurveFall + " 条；连接线 " + stat.LeadMode + "；边框 " + stat.FrameMode + "。");
            // The dash facts are read only when a dashed frame or leader was used. The effective
            // period is DashPeriod × LTSCALE × DashK, e.g. 10 × 2 × 1.5 gives 30.
            if (stat.DashUsed)
                ed.WriteMessage("\n[ 区域放大 ] 虚线比例 " + Fmt(stat.DashK) + " 倍（DASHED 定义周期 " + N(stat.DashPeriod) + "／LTSCALE " + N(stat.LtScale) + "／MSLTSCALE " + (stat.MsLtScale ? "1" : "0") + " ⇒ 周期实长 " + N(stat.DashPeriod * stat.LtScale * stat.DashK) + "）。");
            ed.WriteMessage(blockName != null ? "\n[ 区域放大 ] 已合成块 " + blockName + "（可直接 MOVE / 双击编辑）。" : "\n[ 区域放大 ] 未能建块。");
            // Resid is zeroed in DoDetail when it is under 0.1% of the frame half-size, so any
            // positive value means the detail centre still misses the picked point.
            if (stat.Resid > 0)
                ed.WriteMessage("\n[ 区域放大 ] ⚠ 摆位未收敛：放大图圆心仍偏离落点 " + N(stat.Resid) + " —— 请把这行发我。");
        }

        static bool DoDetail(Editor ed, Transaction tr, Database db, BlockTableRecord space, DetailPick pick, double k, DetailStat st, out string blockName, out bool cancelled)
        {
            // Builds the detail inside the caller's transaction in this order: scan and copy,
            // frame and label, reference at the region centre, drag, centre correction, leader.
            // Returning false with cancelled set means the drag was abandoned, and the caller must
            // not commit.
            blockName = null;
            cancelled = false;
            DetailShape shape = pick.Shape;
            // Scaling is about the centre of the region's bounds, so that centre is the fixed
            // point of the magnification.
            Point3d basePt = shape.CenterOfBounds();
            // Half-size from OutHalf times k; for a circle region it sets both frame half-sizes,
            // and a value at or below 1e-9 suppresses the frame and the label.
            double outHalf = OutHalf(shape) * k;
            double halfHNew = outHalf, halfWNew = outHalf;
            // A rectangle keeps its own aspect ratio. A 40 × 20 box at k = 2 gives halfWNew 40 and
            // halfHNew 20.
            if (shape.Kind == ShapeKind.Rectangle)
            {
                Point3d r1, r2; shape.Bounds(out r1, out r2);
                halfWNew = Math.Abs(r2.X - r1.X) * 0.5 * k;
                halfHNew = Math.Abs(r2.Y - r1.Y) * 0.5 * k;
            }

            // Each copy is scaled by k about basePt and then shifted by −basePt, putting the
            // region centre on the definition origin. Example: basePt (10,10), k = 2, source point
            // (12,10) → (14,10) → (4,0).
            Matrix3d mScale = Matrix3d.Scaling(k, basePt);
            Vector3d keepAtOrigin = new Vector3d(-basePt.X, -basePt.Y, -basePt.Z);

            // Null comes back when no free DETAIL_n name exists or creation fails; that path
            // returns false without setting cancelled.
            ObjectId blkId = CreateDetailBlock(tr, db, out blockName);
            if (blkId == ObjectId.Null) { blockName = null; return false; }
            BlockTableRecord blk = null;
            try { blk = (BlockTableRecord)tr.GetObject(blkId, OpenMode.ForWrite); } catch { }
            if (blk == null) { blockName = null; return false; }
            List<ObjectId> newIds = new List<ObjectId>();

            List<ObjectId> rawOrder = new List<ObjectId>();
            // Snapshot of the space's ids taken before anything is added here; it is the fallback
            // scan order and supplies ids the draw-order table does not list.
            foreach (ObjectId oid in space) rawOrder.Add(oid);
            // Walking the space in draw order appends the copies to the block in the source's
            // stacking order.
            foreach (ObjectId oid in BuildScanOrder(tr, space, rawOrder, st))
            {
                // The region boundary itself is never copied.
                if (oid == pick.Id) continue;
                Entity e = null;
                try { e = tr.GetObject(oid, OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null || e.IsErased) continue;
                if (IsOwnLayer(e.Layer)) continue;
                st.Scanned++;
                // WipeOn only counts wipeouts met; they are then processed like any other entity.
                if (IsWipeout(e)) st.WipeOn++;
                BlockReference br = e as BlockReference;
                if (br != null)
                {
                    st.Blocks++;
                    int made0 = st.Made;
                    // A block reference is never copied as a reference. ExpandBlock returns copies
                    // of its contents, already transformed into space coordinates and belonging to
                    // no database. Each copy is clipped on its own and then disposed here,
                    // whatever TryMakeDetail did with it.
                    foreach (Entity work in ExpandBlock(tr, br, 0, st))
                    {
                        try { st.Made += TryMakeDetail(tr, blk, work, shape, mScale, keepAtOrigin, newIds, st); }
                        finally { try { work.Dispose(); } catch { } }
                    }
                    // BlockHit counts references that contributed at least one piece.
                    if (st.Made > made0) st.BlockHit++;
                    continue;
                }
                st.Made += TryMakeDetail(tr, blk, e, shape, mScale, keepAtOrigin, newIds, st);
            }

            // markIds holds only the frame and the label, the ids raised to the top of the block's
            // draw order.
            List<ObjectId> markIds = new List<ObjectId>();
            Peltaren.Services.DetailSettings.Settings ds = Peltaren.Services.DetailSettings.Load();
            // With no settings the dash scale is 1.0, still passed through ClampDashScale.
            double dashK = Peltaren.Services.DetailSettings.ClampDashScale(ds == null ? 1.0 : ds.DashScale);
            st.DashK = dashK;
            bool frameDash = ds != null && ds.FrameDashed;
            string dashLtName = null;
            if (frameDash)
            {
                dashLtName = db == null ? null : CommandsPack.EnsureDashed(db, tr);
                if (string.IsNullOrEmpty(dashLtName)) frameDash = false; // 线型表注册不成⇒仍画实线边框，绝不因它丢底图
            }

            if (outHalf > 1e-9)
            {
                try
                {
                    // The frame is built around the origin to match the shifted copies: a
                    // 2·halfWNew × 2·halfHNew closed polyline or a circle of radius outHalf.
                    Entity frame = null;
                    if (shape.Kind == ShapeKind.Rectangle)
                    {
                        Polyline prec = new Polyline();
                        prec.AddVertexAt(0, new Point2d(-halfWNew, -halfHNew), 0, 0, 0);
                        prec.AddVertexAt(1, new Point2d(halfWNew, -halfHNew), 0, 0, 0);
                        prec.AddVertexAt(2, new Point2d(halfWNew, halfHNew), 0, 0, 0);
                        prec.AddVertexAt(3, new Point2d(-halfWNew, halfHNew), 0, 0, 0);
                        prec.Closed = true;
                        frame = prec;
                    }
                    else
                    {
                        frame = new Circle(Point3d.Origin, Vector3d.ZAxis, outHalf);
                    }
                    frame.Layer = LayerMark;
                    if (frameDash)
                    {
                        // Linetype and scale are set separately; if either assignment fails the
                        // frame keeps its previous value while FrameMode still reports dashed.
                        try { frame.Linetype = dashLtName; } catch { }
                        try { frame.LinetypeScale = dashK; } catch { }
                        st.FrameMode = "虚线";
                        st.DashUsed = true;
                    }
                    else st.FrameMode = "实线";
                    // The frame id also enters newIds, so the frame takes part in the centre
                    // computation used when correcting placement.
                    ObjectId fid = Append(blk, frame, tr);
                    markIds.Add(fid);
                    newIds.Add(fid);
                }
                catch { /* 边框失败不影响其余 */ }
            }

            if (outHalf > 1e-9)
            {
                try
                {
                    // Label height is 0.32 × outHalf with a floor of 3.5: outHalf 20 gives 6.4,
                    // and outHalf 5 gives 3.5.
                    double ts = Math.Max(3.5, outHalf * 0.32);
                    // The label's middle sits 0.56 × height below the frame's bottom edge, e.g.
                    // halfHNew 20 and height 6.4 give y = −23.584.
                    Point3d tp = new Point3d(0, -(halfHNew + ts * 0.56), 0);
                    DBText txt = new DBText();
                    // With centred alignment AutoCAD places the text by AlignmentPoint, so both
                    // points are set to the same value.
                    txt.Position = tp; txt.AlignmentPoint = tp;
                    txt.TextString = Fmt(k) + "×";
                    txt.Height = ts;
                    txt.HorizontalMode = TextHorizontalMode.TextCenter;
                    txt.VerticalMode = TextVerticalMode.TextVerticalMid;
                    txt.Layer = LayerMark;
                    ObjectId tid = Append(blk, txt, tr);
                    markIds.Add(tid);
                    newIds.Add(tid);
                }
                catch { }
            }

            // Raises the frame and label above the copied geometry in the block's own draw order;
            // this needs the block to already have a draw-order table.
            FixBlockDrawOrder(tr, blk, newIds, markIds, st);

            BlockReference refr = null;
            try
            {
                // Inserted at basePt with no extra scale or rotation, so the shifted, scaled
                // copies reappear centred on the original region until the user drags them.
                refr = new BlockReference(basePt, blkId);
                refr.Layer = LayerDetail;
                Append(space, refr, tr);
            }
            catch (System.Exception ex)
            {
                // The wrapped exception reaches Run's catch, which skips Commit.
                throw new System.Exception("块参照创建失败（放大图看不见）：" + ex.Message, ex);
            }

            Vector3d off = new Vector3d(0, 0, 0);
            try
            {
                // rel is where the definition origin lands relative to the insertion point. For
                // the plain reference just created it is normally zero, and a value longer than
                // 2·outHalf is ignored.
                Vector3d rel = Point3d.Origin.TransformBy(refr.BlockTransform) - refr.Position;
                if (outHalf > 1e-9 && rel.Length <= outHalf * 2) off = rel;
            }
            catch { off = new Vector3d(0, 0, 0); }
            Point3d anchor = basePt;

            bool placed = false;
            try
            {
                // The jig keeps Position + off under the cursor; on OK, anchor becomes the clicked
                // point.
                DetailPlaceJig jig = new DetailPlaceJig(refr, off);
                if (ed.Drag(jig).Status == PromptStatus.OK) { anchor = jig.Cursor; placed = true; }
            }
            catch (System.Exception ex) { ed.WriteMessage("\n[ 区域放大 ] 拖动落位失败：" + ex.GetType().Name + " — " + ex.Message); }
            // Any non-OK drag, including a jig exception, is treated as a cancel.
            if (!placed) { cancelled = true; return false; }

            try
            {
                // Up to three passes move the reference so that rc − uc, its effective translation
                // (the reference's world centre minus the contents' definition centre), equals
                // anchor. Example: anchor (100,50) with rc − uc = (98,50) gives a move of (2,0).
                // The loop stops early under 1e-7 or when either centre cannot be read.
                for (int pass = 0; pass < 3; pass++)
                {
                    Point3d uc; Point3d rc;
                    if (!TryUnionCenter(tr, newIds, out uc)) break;
                    if (!TryRefCenter(refr, out rc)) break;
                    double dx = anchor.X - (rc.X - uc.X);
                    double dy = anchor.Y - (rc.Y - uc.Y);
                    if (Math.Abs(dx) < 1e-7 && Math.Abs(dy) < 1e-7) break;
                    refr.TransformBy(Matrix3d.Displacement(new Vector3d(dx, dy, 0)));
                    st.CorrX += dx; st.CorrY += dy;
                }
                // Residual after the passes. The threshold is 1e-3 × outHalf, so with outHalf 20
                // any residual under 0.02 counts as zero.
                Point3d uc2, rc2;
                if (TryUnionCenter(tr, newIds, out uc2) && TryRefCenter(refr, out rc2))
                {
                    double dx = (rc2.X - uc2.X) - anchor.X;
                    double dy = (rc2.Y - uc2.Y) - anchor.Y;
                    st.Resid = Math.Sqrt(dx * dx + dy * dy);
                    if (outHalf > 1e-9 && st.Resid < outHalf * 1e-3) st.Resid = 0; // <0.1% ⇒ 视作收敛
                }
            }
            catch { }

            // The leader goes to anchor, the chosen detail centre, and lives in the space, outside
            // the block.
            DrawLead(tr, space, shape, anchor, k, st);
            if (st.DashUsed) ReadDashFacts(tr, db, st);
            return true;
        }

        /// <summary>全局图序（DrawOrderTable）。受遮罩保护的图元全在第一个遮罩之前时整表反转。
        /// 取不到返回 null（调用方退回原顺序）。</summary>
        static List<ObjectId> ReadDrawOrder(Transaction tr, BlockTableRecord btr, out bool flipped)
        {
            // The table is read with GetFullDrawOrder and copied to a list; lists with fewer than
            // two ids are returned as read. Wipeouts and entities passing LooksProtectedByMask are
            // located. When both kinds exist and the last protected entity precedes the first
            // wipeout, the list is reversed: [P, P, W, X] has maxIx 1 < fw 2 and becomes [X, W, P,
            // P]. Null means no table, an empty order or a read failure.
            flipped = false;
            if (tr == null || btr == null) return null;
            try
            {
                if (btr.DrawOrderTableId == ObjectId.Null) return null;
                DrawOrderTable dot = tr.GetObject(btr.DrawOrderTableId, OpenMode.ForRead) as DrawOrderTable;
                if (dot == null) return null;
                ObjectIdCollection col;
                try { col = dot.GetFullDrawOrder(0x7F); }
                catch { return null; }
                if (col == null || col.Count == 0) return null;
                List<ObjectId> uncle = new List<ObjectId>(col.Count);
                foreach (ObjectId o in col) uncle.Add(o);
                if (uncle.Count < 2) return uncle;
                int fw = -1; int wipes = 0; int prot = 0; int minIx = int.MaxValue; int maxIx = -1;
                for (int i = 0; i < uncle.Count; i++)
                {
                    Entity w = null;
                    try { w = tr.GetObject(uncle[i], OpenMode.ForRead) as Entity; } catch { continue; }
                    if (w == null) continue;
                    if (IsWipeout(w)) { wipes++; if (fw < 0) fw = i; continue; }
                    if (LooksProtectedByMask(w)) { prot++; if (i < minIx) minIx = i; if (i > maxIx) maxIx = i; }
                }
                if (wipes > 0 && prot > 0 && maxIx < fw) { uncle.Reverse(); flipped = true; }
                return uncle;
            }
            catch { return null; }
        }

        /// <summary>扫描顺序：读到的全局图序放最前，再补进没被列到的；每个 ObjectId 只进一次。
        /// 读不到表回原顺序。</summary>
        static List<ObjectId> BuildScanOrder(Transaction tr, BlockTableRecord space, List<ObjectId> snapshot, DetailStat st)
        {
            // Table ids come first, in table order, with duplicates dropped; then every snapshot
            // id the table missed is appended in snapshot order. Example: the table lists 5 of the
            // space's 7 ids, so OrderRead is 5 and OrderMiss is 2. Without a table OrderFail is
            // counted and the snapshot itself is returned.
            bool flipped;
            List<ObjectId> uncle = ReadDrawOrder(tr, space, out flipped);
            if (uncle == null) { if (st != null) st.OrderFail++; return snapshot; }
            if (st != null) { st.OrderRead = uncle.Count; if (flipped) st.OrderFlip++; }
            List<ObjectId> newUncle = new List<ObjectId>(snapshot.Count + 8);
            HashSet<ObjectId> done = new HashSet<ObjectId>();
            foreach (ObjectId id in uncle) if (done.Add(id)) newUncle.Add(id);
            int readN = newUncle.Count;
            foreach (ObjectId id in snapshot) if (done.Add(id)) newUncle.Add(id);
            if (st != null) st.OrderMiss = newUncle.Count - readN;
            return newUncle;
        }

        /// <summary>把边框／倍数文字在块定义内部置顶。</summary>
        static void FixBlockDrawOrder(Transaction tr, BlockTableRecord btr, List<ObjectId> blockIds, List<ObjectId> markIds, DetailStat st)
        {
            // Without a draw-order table on the definition, or with no marks, nothing moves and
            // MarkTop stays unset; failures while moving are swallowed.
            if (btr == null || btr.DrawOrderTableId == ObjectId.Null) return;
            if (markIds == null || markIds.Count == 0) return;
            try
            {
                ObjectIdCollection movs = new ObjectIdCollection();
                foreach (ObjectId o in markIds) movs.Add(o);
                DrawOrderTable ot = (DrawOrderTable)tr.GetObject(btr.DrawOrderTableId, OpenMode.ForWrite);
                ot.MoveToTop(movs);
                if (st != null) st.MarkTop = movs.Count;
            }
            catch { /* 置顶失败不致命 */ }
        }

        /// <summary>
        /// Matches on the runtime type name containing "wipeout" in any case, so any Entity
        /// subclass with that in its name counts.
        /// </summary>
        internal static bool IsWipeout(Entity e)
        {
            if (e == null) return false;
            try
            {
                string typeName = e.GetType().Name;
                return !string.IsNullOrEmpty(typeName) && typeName.IndexOf("wipeout", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        static bool BlockIsMaskedProduct(Transaction tr, BlockReference br, int depth, Dictionary<ObjectId, bool> cache, DetailStat st)
        {
            // True only when the definition holds at least one wipeout and every other readable
            // entity passes LooksProtectedByMask, so an empty definition gives false. Results are
            // cached per definition id, with false stored first so that a lookup of the same id
            // during evaluation sees false. A depth above 8 gives false.
            if (br == null || depth > 8) return false;
            ObjectId tableId = ObjectId.Null;
            BlockTableRecord def = null;
            try { tableId = br.BlockTableRecord; } catch { return false; }
            if (tableId == ObjectId.Null) return false;
            try { def = tr.GetObject(tableId, OpenMode.ForRead) as BlockTableRecord; } catch { return false; }
            if (def == null) return false;

            bool cached;
            if (cache != null && cache.TryGetValue(tableId, out cached)) return cached;
            if (cache != null) cache[tableId] = false; // 先占位，防死循环

            bool hasWipeout = false;
            bool allProtected = true;
            try
            {
                foreach (ObjectId oid in def)
                {
                    Entity e = null;
                    try { e = tr.GetObject(oid, OpenMode.ForRead) as Entity; } catch { continue; }
                    if (e == null) continue;
                    if (IsWipeout(e)) { hasWipeout = true; continue; }
                    if (!LooksProtectedByMask(e)) allProtected = false;
                }
            }
            catch { if (st != null) st.BlockFail++; }

            bool masked = hasWipeout && allProtected;
            if (cache != null) cache[tableId] = masked;
            return masked;
        }

        // 图层 0 且颜色、线型、线宽全为 ByBlock 的图元。
        internal static bool LooksProtectedByMask(Entity e)
        {
            // All four tests must pass: a line on layer 0 with ByBlock colour and linetype but a
            // fixed lineweight returns false. Any exception gives false.
            if (e == null) return false;
            try
            {
                if (!string.Equals(e.Layer, "0", StringComparison.OrdinalIgnoreCase)) return false;
                if (!e.Color.IsByBlock) return false;
                if (!string.Equals(e.Linetype, "ByBlock", StringComparison.OrdinalIgnoreCase)) return false;
                return e.LineWeight == LineWeight.ByBlock;
            }
            catch { return false; }
        }

        /// <summary>把一个图元裁到区域内、放大后加入块定义；返回加入的个数。</summary>
        static int TryMakeDetail(Transaction tr, BlockTableRecord btr, Entity src, DetailShape shape, Matrix3d mScale, Vector3d shift, List<ObjectId> outIds, DetailStat st)
        {
            // Dispatches on entity type; every branch clips, scales through CopyScaled and appends
            // through AddWork. The return value counts the pieces appended, and an exception
            // returns the count reached so far. ltsK is k (see UniformScaleOf).
            if (src == null || outIds == null) return 0;
            int made = 0;
            double ltsK = UniformScaleOf(mScale);
            try
            {
                Line srcLine = src as Line;
                if (srcLine != null)
                {
                    Point3d cc, dd;
                    // A line wholly outside gives nothing; otherwise only the clipped segment is
                    // scaled and appended.
                    if (!ClipSegmentToShape(srcLine.StartPoint, srcLine.EndPoint, shape, out cc, out dd)) return 0;
                    Line work = new Line(cc, dd);
                    try { if (AddWork(btr, CopyScaled(work, mScale, shift), srcLine, tr, outIds, mScale)) made++; }
                    finally { try { work.Dispose(); } catch { } }
                    return made;
                }
                Polyline srcPol = src as Polyline;
                if (srcPol != null)
                {
                    int runsMade;
                    // runsMade counts separate inside runs; more than one means the polyline came
                    // out in several pieces, which PolySplit records.
                    List<Polyline> pieces = ClipPolylineRuns(srcPol, shape, out runsMade, ltsK);
                    foreach (Polyline piece in pieces)
                    {
                        try { if (AddWork(btr, CopyScaled(piece, mScale, shift), srcPol, tr, outIds, mScale)) made++; }
                        finally { try { piece.Dispose(); } catch { } }
                    }
                    if (runsMade > 1 && st != null) st.PolySplit++;
                    return made;
                }
                Circle srcCir = src as Circle;
                if (srcCir != null)
                {
                    if (shape.Kind == ShapeKind.Circle || shape.Kind == ShapeKind.Rectangle)
                    {
                        if (srcCir.Radius > 1e-12)
                            foreach (AngRange rr in ClipCircularToShape(srcCir.Center, srcCir.Radius, true, 0, 0, shape))
                            {
                                if (rr.Sweep >= Math.PI * 2 - 1e-9)
                                { if (AddWork(btr, CopyScaled(srcCir, mScale, shift), srcCir, tr, outIds, mScale)) made++; }
                                else
                                {
                                    Arc aarr = new Arc(srcCir.Center, Vector3d.ZAxis, srcCir.Radius, rr.Start, rr.Start + rr.Sweep);
                                    if (AddWork(btr, CopyScaled(aarr, mScale, shift), srcCir, tr, outIds, mScale)) made++;
                                }
                            }
                        else if (AddWork(btr, CopyScaled(srcCir, mScale, shift), srcCir, tr, outIds, mScale)) made++;
                    }
                    else if (AddWork(btr, CopyScaled(srcCir, mScale, shift), srcCir, tr, outIds, mScale)) made++;
                    return made;
                }
                Arc srcArc = src as Arc;
                if (srcArc != null)
                {
                    if (shape.Kind == ShapeKind.Circle || shape.Kind == ShapeKind.Rectangle)
                    {
                        if (srcArc.Radius > 1e-12)
                        {
                            // The sweep is normalised into (0, 2π]. In degrees, start 350 and end
                            // 10 give −340, then 20.
                            double s0 = srcArc.StartAngle; double sw = srcArc.EndAngle - srcArc.StartAngle;
                            for (; sw <= 0; sw += Math.PI * 2) { }
                            if (sw > Math.PI * 2) sw = Math.PI * 2;
                            foreach (AngRange rr in ClipCircularToShape(srcArc.Center, srcArc.Radius, false, s0, sw, shape))
                            {
                                Arc aarr = new Arc(srcArc.Center, Vector3d.ZAxis, srcArc.Radius, rr.Start, rr.Start + rr.Sweep);
                                if (AddWork(btr, CopyScaled(aarr, mScale, shift), srcArc, tr, outIds, mScale)) made++;
                            }
                        }
                        else if (AddWork(btr, CopyScaled(srcArc, mScale, shift), srcArc, tr, outIds, mScale)) made++;
                    }
                    else if (AddWork(btr, CopyScaled(srcArc, mScale, shift), srcArc, tr, outIds, mScale)) made++;
                    return made;
                }
                // 标注：按外接框判断是否保留，保留则整个搬。
                if (src is Dimension)
                {
                    Point3d mn, mxx;
                    if (!TryExtents(src, out mn, out mxx)) return 0;
                    if (!DimensionKept(shape, mn, mxx)) return 0;
                    if (AddWork(btr, CopyScaled(src, mScale, shift), src, tr, outIds, mScale)) made++;
                    return made;
                }
                // 构造线／射线无界，不搬。
                Xline srcXline = src as Xline;
                // Unbounded construction lines and rays are always dropped and counted as
                // CurveDrop.
                if (srcXline != null) { if (st != null) st.CurveDrop++; return 0; }
                Ray srcRay = src as Ray;
                if (srcRay != null) { if (st != null) st.CurveDrop++; return 0; }
                if (src is Curve)
                {
                    // Other curves are cut by TryClipCurveToShape; −1 means it could not cut,
                    // which is counted as CurveFall and settled whole below.
                    int split = TryClipCurveToShape(tr, btr, src, shape, mScale, shift, outIds, st);
                    if (split >= 0) return split;
                    if (st != null) st.CurveFall++;
                }
                // 其余图元：按离区域中心最近的点或外接框中心判定。
                bool keep = false;
                Curve srcCurve = src as Curve;
                if (srcCurve != null)
                {
                    try
                    {
                        Point3d cn = srcCurve.GetClosestPointTo(shape.Center, false);
                        keep = ContainsPoint(shape, cn);
                    }
                    catch { keep = false; }
                }
                Point3d emn, emx;
                if (!keep && TryExtents(src, out emn, out emx)) keep = KeepByCenter(shape, emn, emx);
                if (!keep) return 0;
                if (AddWork(btr, CopyScaled(src, mScale, shift), src, tr, outIds, mScale)) made++;
                return made;
            }
            catch { return made; }
        }

        static int TryClipCurveToShape(Transaction tr, BlockTableRecord btr, Entity src, DetailShape shape, Matrix3d mScale, Vector3d shift, List<ObjectId> outIds, DetailStat st)
        {
            // Cuts a general curve against a temporary boundary: a circle, or a closed polyline
            // from the region bounds. The boundary is appended to the target block so
            // IntersectWith has a database-resident operand, then erased in finally. Returns the
            // pieces added, 0 when nothing lies inside, or −1 when the curve cannot be split.
            Curve sc = src as Curve;
            if (sc == null) return -1;
            ObjectId toolId = ObjectId.Null;
            Entity tool = null;
            try
            {
                if (shape.Kind == ShapeKind.Circle) tool = new Circle(shape.Center, Vector3d.ZAxis, shape.Radius);
                else
                {
                    Point3d r1, r2;
                    shape.Bounds(out r1, out r2);
                    Polyline rec = new Polyline();
                    rec.AddVertexAt(0, new Point2d(r1.X, r1.Y), 0, 0, 0);
                    rec.AddVertexAt(1, new Point2d(r2.X, r1.Y), 0, 0, 0);
                    rec.AddVertexAt(2, new Point2d(r2.X, r2.Y), 0, 0, 0);
                    rec.AddVertexAt(3, new Point2d(r1.X, r2.Y), 0, 0, 0);
                    rec.Closed = true;
                    tool = rec;
                }
                tool.Layer = LayerDetail;
                toolId = Append(btr, tool, tr);
                Point3dCollection xp = new Point3dCollection();
                sc.IntersectWith(tool, Intersect.OnBothOperands, xp, IntPtr.Zero, IntPtr.Zero);
                // With no crossing the curve lies wholly in or out, decided by its parameter
                // midpoint.
                if (xp.Count == 0)
                {
                    if (!ContainsPoint(shape, MidOfCurve(sc))) return 0;
                    return AddWork(btr, CopyScaled(src, mScale, shift), src, tr, outIds, mScale) ? 1 : 0;
                }
                DBObjectCollection split;
                // Pieces come from GetSplitCurves at the crossing points; each is kept when its
                // parameter midpoint is inside and disposed after copying.
                try { split = sc.GetSplitCurves(xp); }
                catch { return -1; }
                if (split == null || split.Count == 0) return -1;
                int made = 0;
                foreach (DBObject o in split)
                {
                    Curve pc = o as Curve;
                    if (pc == null) { try { o.Dispose(); } catch { } continue; }
                    bool keep = false;
                    try { keep = ContainsPoint(shape, MidOfCurve(pc)); } catch { keep = false; }
                    if (keep && AddWork(btr, CopyScaled(pc, mScale, shift), src, tr, outIds, mScale)) made++;
                    try { pc.Dispose(); } catch { }
                }
                // CurveClip counts curves handled here, even when no piece was kept.
                if (st != null) st.CurveClip++;
                return made;
            }
            catch { return -1; }
            finally
            {
                try
                {
                    if (toolId != ObjectId.Null)
                    {
                        Entity tEnt = tr.GetObject(toolId, OpenMode.ForWrite) as Entity;
                        if (tEnt != null && !tEnt.IsErased) tEnt.Erase();
                    }
                }
                catch { }
                try { if (tool != null) tool.Dispose(); } catch { }
            }
        }

        static Point3d MidOfCurve(Curve c)
        {
            // Midpoint in parameter space, not along arc length; for splines and polylines the two
            // can differ.
            double s = c.StartParam, e = c.EndParam;
            return c.GetPointAtParameter(s + (e - s) * 0.5);
        }

        static bool TryExtents(Entity e, out Point3d min, out Point3d max)
        {
            min = Point3d.Origin; max = Point3d.Origin;
            try
            {
                // GeometricExtents throws for entities without extents, which gives false here.
                Extents3d ext = e.GeometricExtents;
                min = ext.MinPoint; max = ext.MaxPoint;
                return true;
            }
            catch { return false; }
        }

        static Entity CopyScaled(Entity src, Matrix3d mScale, Vector3d shift)
        {
            if (src == null) return null;
            // The copy gets the scaling first; the displacement is applied only when the shift is
            // nonzero.
            Entity copy = src.GetTransformedCopy(mScale);
            if (copy == null) return null;
            if (Math.Abs(shift.X) > 0 || Math.Abs(shift.Y) > 0 || Math.Abs(shift.Z) > 0)
                copy.TransformBy(Matrix3d.Displacement(shift));
            return copy;
        }

        static bool AddWork(BlockTableRecord btr, Entity work, Entity styleFrom, Transaction tr, List<ObjectId> outIds, Matrix3d mScale)
        {
            // Styles work from styleFrom with the linetype scale multiplied by k, then appends it.
            // On failure work is disposed and false returned, so outIds only ever gets ids of
            // appended entities.
            if (work == null) return false;
            try
            {
                CopyStyle(styleFrom, work, UniformScaleOf(mScale));
                outIds.Add(Append(btr, work, tr));
                return true;
            }
            catch
            {
                try { work.Dispose(); } catch { }
                return false;
            }
        }

        // mScale 只有放大倍数 k ⇒ 线型比例须 ×k
        static double UniformScaleOf(Matrix3d m)
        {
            try
            {
                // For Matrix3d.Scaling(k, p) the transformed X axis has length k, so k = 3 gives
                // 3; a zero, infinite or NaN length falls back to 1.
                double sx = m.CoordinateSystem3d.Xaxis.Length;
                if (sx > 1e-9 && !double.IsInfinity(sx) && !double.IsNaN(sx)) return sx;
            }
            catch { }
            return 1.0;
        }

        static List<Polyline> ClipPolylineRuns(Polyline src, DetailShape shape, out int runsMade, double ltsK)
        {
            // Clips each vertex-to-vertex segment with ClipSegmentToShape and chains clipped
            // segments whose ends meet within 1e-9 into runs, each of which becomes an open
            // polyline. Every run point records its source vertex index when it coincides with an
            // original vertex, and −1 when it is a cut point.
            runsMade = 0;
            List<Polyline> result = new List<Polyline>();
            try
            {
                int n = src.NumberOfVertices;
                if (n < 2) return result;
                // 闭合 ⇒ 每段末点落到下一顶点须取模回绕；否则最后一段缺失。
                bool isClosed = false;
                try { isClosed = src.Closed; } catch { }
                // A closed polyline has n segments, the last joining vertex n−1 back to 0; an open
                // one has n−1.
                int segCount = isClosed ? n : n - 1;
                List<List<Point3d>> runs = new List<List<Point3d>>();
                List<List<int>> srcIdx = new List<List<int>>();
                List<Point3d> curRun = null;
                List<int> curIdx = null;
                for (int i = 0; i < segCount; i++)
                {
                    int j = (i + 1) % n; // % n 仅为防御；正常 Closed 下 segCount==n，(i+1)%n==i+1
                    Point3d a, b;
                    try { a = src.GetPoint3dAt(i); b = src.GetPoint3dAt(j); } catch { curRun = null; curIdx = null; continue; }
                    Point3d a2, b2;
                    if (!ClipSegmentToShape(a, b, shape, out a2, out b2)) { curRun = null; curIdx = null; continue; }
                    // A new run starts after a segment that is outside or unreadable, or when the
                    // clipped start does not meet the previous end.
                    if (curRun == null || curRun[curRun.Count - 1].DistanceTo(a2) > 1e-9)
                    {
                        curRun = new List<Point3d>();
                        curIdx = new List<int>();
                        curRun.Add(a2); curIdx.Add(IsSamePt(a2, a) ? i : -1);
                        runs.Add(curRun); srcIdx.Add(curIdx);
                    }
                    curRun.Add(b2); curIdx.Add(IsSamePt(b2, b) ? j : -1);
                }
                runsMade = runs.Count;
                for (int r = 0; r < runs.Count; r++)
                {
                    List<Point3d> pts = runs[r];
                    List<int> ix = srcIdx[r];
                    if (pts.Count < 2) continue;
                    Polyline piece = new Polyline();
                    for (int k2 = 0; k2 < pts.Count; k2++)
                    {
                        double bulge = 0;
                        int idx = ix[k2];
                        // Bulge is copied only when both ends of this piece segment are
                        // consecutive original vertices, that is when the segment was not cut.
                        // Example: ix [2, 3, −1] keeps bulge 2 on segment 2–3, while the segment
                        // from 3 to the cut point gets 0.
                        if (idx >= 0 && k2 + 1 < pts.Count && ix[k2 + 1] == (idx + 1) % n)
                        {
                            try { bulge = src.GetBulgeAt(idx); } catch { bulge = 0; }
                        }
                        piece.AddVertexAt(k2, new Point2d(pts[k2].X, pts[k2].Y), bulge, 0, 0);
                    }
                    // Output pieces are always open, even when the whole closed source lay inside.
                    try { piece.Closed = false; } catch { }
                    CopyStyle(src, piece, ltsK);
                    result.Add(piece);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Same 1e-9 tolerance that ClipPolylineRuns uses to chain runs.
        /// </summary>
        static bool IsSamePt(Point3d a, Point3d b) { return a.DistanceTo(b) <= 1e-9; }

        static void CopyStyle(Entity from, Entity to, double ltsK)
        {
            // Each property is copied in its own try so that one failure does not stop the rest;
            // the linetype scale is multiplied by ltsK.
            try { to.Layer = from.Layer; } catch { }
            try { to.Linetype = from.Linetype; } catch { }
            try { to.Color = from.Color; } catch { }
            try { to.LineWeight = from.LineWeight; } catch { }
            try { to.LinetypeScale = from.LinetypeScale * ltsK; } catch { }
        }

        // 块参照展开：按块内图序取定义里的图元，经 BlockTransform 变换成副本；嵌套块递归（最多 8 层）。
        static List<Entity> ExpandBlock(Transaction tr, BlockReference br, int depth, DetailStat st)
        {
            List<Entity> result = new List<Entity>();
            if (br == null) return result;
            // References nested below depth 8 (the top reference is depth 0) yield nothing and
            // count as BlockFail. The returned copies belong to no database, and the caller must
            // dispose them.
            if (depth > 8) { if (st != null) st.BlockFail++; return result; }
            try
            {
                BlockTableRecord def = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                if (def == null) { if (st != null) st.BlockFail++; return result; }
                Matrix3d xf = br.BlockTransform;
                List<ObjectId> raw = new List<ObjectId>();
                foreach (ObjectId oid in def) raw.Add(oid);
                bool flipped;
                // Uses the definition's draw-order table with any unlisted ids appended, or the
                // definition's own enumeration order when there is no table.
                List<ObjectId> order = ReadDrawOrder(tr, def, out flipped);
                if (order == null) order = raw;
                else
                {
                    if (st != null) { st.InnerOrder++; if (flipped) st.OrderFlip++; }
                    HashSet<ObjectId> seen = new HashSet<ObjectId>();
                    foreach (ObjectId id in order) seen.Add(id);
                    foreach (ObjectId id in raw) if (seen.Add(id)) order.Add(id);
                }
                foreach (ObjectId oid in order)
                {
                    Entity e = null;
                    try { e = tr.GetObject(oid, OpenMode.ForRead) as Entity; } catch { continue; }
                    if (e == null) continue;
                    BlockReference inner = e as BlockReference;
                    if (inner != null)
                    {
                        // The inner call has already applied the inner reference's transform, so
                        // applying xf here composes inner then outer.
                        foreach (Entity sub in ExpandBlock(tr, inner, depth + 1, st))
                        {
                            try { sub.TransformBy(xf); result.Add(sub); }
                            catch { if (st != null) st.BlockFail++; }
                        }
                        continue;
                    }
                    try
                    {
                        Entity copy = e.GetTransformedCopy(xf);
                        if (copy != null) result.Add(copy);
                    }
                    catch { if (st != null) st.BlockFail++; }
                }
            }
            catch { if (st != null) st.BlockFail++; }
            return result;
        }

        // 新建块定义 DETAIL_n（取第一个未被占用的编号）。
        static ObjectId CreateDetailBlock(Transaction tr, Database db, out string name)
        {
            // Takes the first free name from DETAIL_1 to DETAIL_9999, so gaps fill first: with
            // DETAIL_1 and DETAIL_3 present it picks DETAIL_2. The origin at (0,0,0) matches the
            // −basePt shift applied to the copies.
            name = null;
            try
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                string free = null;
                for (int i = 1; i < 10000; i++)
                {
                    string cand = "DETAIL_" + i;
                    if (!bt.Has(cand)) { free = cand; break; }
                }
                if (free == null) return ObjectId.Null;
                bt.UpgradeOpen();
                BlockTableRecord rec = new BlockTableRecord();
                rec.Name = free;
                rec.Origin = Point3d.Origin;
                ObjectId id = bt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                name = free;
                return id;
            }
            catch { return ObjectId.Null; }
        }

        static bool TryUnionCenter(Transaction tr, List<ObjectId> ids, out Point3d c)
        {
            // Centre of the combined extents of ids in definition coordinates, with Z forced to 0.
            // Unreadable, erased or extent-less ids are skipped, and false means none contributed.
            c = Point3d.Origin;
            if (ids == null || ids.Count == 0) return false;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            int got = 0;
            foreach (ObjectId id in ids)
            {
                try
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || e.IsErased) continue;
                    Extents3d ext = e.GeometricExtents;
                    if (ext.MinPoint.X < minX) minX = ext.MinPoint.X;
                    if (ext.MinPoint.Y < minY) minY = ext.MinPoint.Y;
                    if (ext.MaxPoint.X > maxX) maxX = ext.MaxPoint.X;
                    if (ext.MaxPoint.Y > maxY) maxY = ext.MaxPoint.Y;
                    got++;
                }
                catch { }
            }
            if (got == 0) return false;
            c = new Point3d((minX + maxX) / 2, (minY + maxY) / 2, 0);
            return true;
        }

        static bool TryRefCenter(BlockReference br, out Point3d c)
        {
            // World-space centre of the reference's extents, Z forced to 0.
            c = Point3d.Origin;
            if (br == null) return false;
            try
            {
                Extents3d ext = br.GeometricExtents;
                c = new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2, 0);
                return true;
            }
            catch { return false; }
        }

        /// <summary>连接线：原区域边界 ⇒ 放大图边界；直线或 S 形样条，可选虚线（按设置）。</summary>
        static void DrawLead(Transaction tr, BlockTableRecord space, DetailShape shape, Point3d basePt, double k, DetailStat st)
        {
            try
            {
                // basePt here is the placement anchor. The direction runs from region centre to
                // anchor, or +Y when they coincide, and rb is BoundaryHit along it. The leader
                // runs from centre + d·rb to anchor − d·rb·k; if rb is 5 with k 3, centre (0,0)
                // and anchor (100,0), that is (5,0) to (85,0).
                Point3d center = shape.CenterOfBounds();
                OutHalf(shape);
                Point3d near = new Point3d(basePt.X, basePt.Y, basePt.Z);
                Vector3d d = near - center;
                double len = d.Length;
                d = len < 1e-9 ? Vector3d.YAxis : d * (1.0 / len);
                double rb = BoundaryHit(shape, d);
                if (rb < 1e-9) rb = 0;
                double cutN = rb * k;

                // 起点在原区域边界上，终点在放大图边界上
                Point3d p0 = new Point3d(center.X + d.X * rb, center.Y + d.Y * rb, center.Z);
                Point3d p1 = new Point3d(basePt.X - d.X * cutN, basePt.Y - d.Y * cutN, basePt.Z);
                // Settings are loaded again here; without them the leader is a solid straight
                // line.
                Peltaren.Services.DetailSettings.Settings lsLead = Peltaren.Services.DetailSettings.Load();
                bool splineL = lsLead != null && lsLead.SplineLead;
                bool dashedL = lsLead != null && lsLead.DashedLead;
                double dashK = Peltaren.Services.DetailSettings.ClampDashScale(lsLead == null ? 1.0 : lsLead.DashScale);
                Entity lead = splineL ? (Entity)BuildSLead(p0, p1) : (Entity)new Line(p0, p1);
                if (lead == null) return;
                try
                {
                    lead.Layer = LayerDetail;
                    string ltName = LtContinuous;
                    if (dashedL)
                    {
                        string nm = space == null || space.Database == null ? null : CommandsPack.EnsureDashed(space.Database, tr);
                        if (!string.IsNullOrEmpty(nm)) ltName = nm; else dashedL = false; // 虚线型建不成 ⇒ 实线
                    }
                    try { lead.Linetype = ltName; }
                    catch { }
                    // DashUsed makes DoDetail read the dash facts for the summary.
                    if (dashedL) { try { lead.LinetypeScale = dashK; } catch { } if (st != null) st.DashUsed = true; }
                    if (st != null) st.LeadMode = (splineL ? "S形样条" : "直线") + "/" + (dashedL ? "虚线" : "实线");
                    Append(space, lead, tr);
                }
                catch { try { lead.Dispose(); } catch { } }
            }
            catch { }
        }

        static Entity BuildSLead(Point3d p0, Point3d p1)
        {
            // 五个拟合点：两端、中点，1/4 与 3/4 处向两侧各偏 0.12×长度 ⇒ S 形
            try
            {
                // Fit points for p0 (0,0) to p1 (100,0): u is (1,0) and n is (0,1), giving (0,0),
                // (25,12), (50,0), (75,−12), (100,0).
                Vector3d d = p1 - p0;
                double len = d.Length;
                // A zero-length leader falls back to a degenerate line.
                if (len < 1e-9)
                    return new Line(p0, p1);
                Vector3d u = d * (1.0 / len);
                Vector3d n = new Vector3d(-u.Y, u.X, 0);
                double nl = n.Length;
                if (nl < 1e-9)
                    return new Line(p0, p1);
                n = n * (1.0 / nl);

                double offset = len * 0.12;
                double l1 = len * 0.25;
                double l2 = len * 0.5;
                double l3 = len * 0.75;
                Point3dCollection pts = new Point3dCollection();
                pts.Add(p0); pts.Add(new Point3d(p0.X + u.X * l1 + n.X * offset, p0.Y + u.Y * l1 + n.Y * offset, p0.Z + u.Z * l1));
                pts.Add(new Point3d(p0.X + u.X * l2, p0.Y + u.Y * l2, p0.Z + u.Z * l2));
                pts.Add(new Point3d(p0.X + u.X * l3 - n.X * offset, p0.Y + u.Y * l3 - n.Y * offset, p0.Z + u.Z * l3));
                pts.Add(p1);
                // Spline through the fit points with tangent u at both ends, degree 3 and fit
                // tolerance 0; a null on failure makes DrawLead draw nothing.
                return new Spline(pts, u, u, KnotParameterizationEnum.Chord, 3, 0.0);
            }
            catch
            {
                return null;
            }
        }

        static DetailPick PickRegion(Editor ed)
        {
            // A circle is used as is. A closed polyline with non-zero width and height becomes a
            // Rectangle from its axis-aligned extents, whatever its vertex count. Anything else
            // becomes the circle around its extents: a 6 × 8 box gives radius 5. Reading uses a
            // separate OpenCloseTransaction.
            PromptEntityOptions peo = new PromptEntityOptions("\n★ 点一下你画好的那个圆或矩形（放大区域）: ");
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK || per.ObjectId == ObjectId.Null) return null;
            Database db = ed.Document.Database;
            using (OpenCloseTransaction tao = db.TransactionManager.StartOpenCloseTransaction())
            {
                Entity ent = tao.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                if (ent == null) return null;
                Circle c = ent as Circle;
                if (c != null)
                    return new DetailPick { Id = per.ObjectId, Shape = new DetailShape { Kind = ShapeKind.Circle, Center = c.Center, Radius = c.Radius } };
                Polyline rec = ent as Polyline;
                if (rec != null && rec.Closed)
                {
                    Point3d r1, r2;
                    try { Extents3d ext = rec.GeometricExtents; r1 = ext.MinPoint; r2 = ext.MaxPoint; }
                    catch { r1 = Point3d.Origin; r2 = Point3d.Origin; }
                    if (Math.Abs(r2.X - r1.X) > 1e-9 && Math.Abs(r2.Y - r1.Y) > 1e-9)
                        return new DetailPick { Id = per.ObjectId, Shape = new DetailShape { Kind = ShapeKind.Rectangle, Center = new Point3d((r1.X + r2.X) / 2, (r1.Y + r2.Y) / 2, r1.Z), R1 = r1, R2 = r2 } };
                }
                Point3d mn, mx;
                try { Extents3d ext = ent.GeometricExtents; mn = ext.MinPoint; mx = ext.MaxPoint; }
                catch { return null; }
                Point3d cen = new Point3d((mn.X + mx.X) / 2, (mn.Y + mx.Y) / 2, mn.Z);
                double r0 = Math.Sqrt(Math.Pow(mx.X - mn.X, 2) + Math.Pow(mx.Y - mn.Y, 2)) / 2;
                if (r0 < 1e-9) return null;
                ed.WriteMessage("\n[ 区域放大 ] 你选的既不是圆、也不是闭合矩形，已按它的外接圆处理。");
                return new DetailPick { Id = per.ObjectId, Shape = new DetailShape { Kind = ShapeKind.Circle, Center = cen, Radius = r0 } };
            }
        }

        static ObjectId ResolveSpaceId(Transaction tr, Database db, ObjectId picked)
        {
            // Returns the picked entity's owner when that owner is the current space or a layout's
            // block; any other owner, or any failure, gives the current space.
            if (picked == ObjectId.Null) return db.CurrentSpaceId;
            try
            {
                Entity pe = tr.GetObject(picked, OpenMode.ForRead) as Entity;
                if (pe == null) return db.CurrentSpaceId;
                ObjectId owner = pe.OwnerId;
                if (owner == db.CurrentSpaceId) return owner;
                DBDictionary lys = tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead) as DBDictionary;
                if (lys == null) return db.CurrentSpaceId;
                foreach (DBDictionaryEntry en in lys)
                {
                    Layout lay = tr.GetObject(en.Value, OpenMode.ForRead) as Layout;
                    if (lay != null && lay.BlockTableRecordId == owner) return owner;
                }
            }
            catch { }
            return db.CurrentSpaceId;
        }

        static ObjectId Append(BlockTableRecord owner, Entity ent, Transaction tr)
        {
            // owner must already be open for write in tr.
            owner.AppendEntity(ent);
            tr.AddNewlyCreatedDBObject(ent, true);
            return ent.ObjectId;
        }

        static void EnsureLayers(Transaction tr, Database db)
        {
            // Creates only the detail and mark layers, with default properties; a failure leaves
            // new entities on layers that may not exist.
            try
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                string[] names = new string[] { LayerDetail, LayerMark };
                foreach (string n in names)
                {
                    if (!lt.Has(n))
                    {
                        if (!lt.IsWriteEnabled) lt.UpgradeOpen();
                        LayerTableRecord rec = new LayerTableRecord { Name = n };
                        lt.Add(rec);
                        tr.AddNewlyCreatedDBObject(rec, true);
                    }
                }
            }
            catch { /* 图层建不了就用默认图层，也不影响生成 */ }
        }

        static bool IsOwnLayer(string layer)
        {
            // Case-insensitive match against the three detail layers; an empty name never matches.
            if (string.IsNullOrEmpty(layer)) return false;
            return string.Equals(layer, LayerRegion, StringComparison.OrdinalIgnoreCase)
                || string.Equals(layer, LayerDetail, StringComparison.OrdinalIgnoreCase)
                || string.Equals(layer, LayerMark, StringComparison.OrdinalIgnoreCase);
        }

        static double ClampScale(double v)
        {
            // NaN, infinite or non-positive values give the default 3; others are limited to
            // 0.1..100.
            if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0) return 3;
            if (v < 0.1) return 0.1;
            if (v > 100) return 100;
            return v;
        }

        /// <summary>读虚线相关事实：LTSCALE、MSLTSCALE 与 DASHED 线型的周期长度。只读。</summary>
        static void ReadDashFacts(Transaction tr, Database db, DetailStat st)
        {
            // LTSCALE and MSLTSCALE come from the database; the period is the pattern length of a
            // linetype named exactly "DASHED", left unset when no such linetype exists.
            if (st == null || db == null) return;
            try { st.LtScale = db.Ltscale; } catch { }
            try { st.MsLtScale = db.MsLtScale; } catch { }
            try
            {
                LinetypeTable tb = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                if (tb != null && tb.Has("DASHED"))
                {
                    LinetypeTableRecord ltr = (LinetypeTableRecord)tr.GetObject(tb["DASHED"], OpenMode.ForRead);
                    if (ltr != null) st.DashPeriod = ltr.PatternLength;
                }
            }
            catch { }
        }

        static string Fmt(double v)
        {
            // Whole values print without decimals (3.0 → "3"); others keep up to two (1.234 →
            // "1.23", 2.5 → "2.5").
            if (Math.Abs(v - Math.Round(v)) < 1e-9) return ((int)Math.Round(v)).ToString();
            return v.ToString("0.##");
        }

        static string N(double v)
        {
            // Values under 1e-7 print as "0"; others keep one decimal (12.34 → "12.3").
            if (Math.Abs(v) < 1e-7) return "0";
            return v.ToString("0.#");
        }

        static void Msg(string s)
        {
            // Reports to the active document when there is one; failures are swallowed because it
            // runs inside catch blocks.
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null) doc.Editor.WriteMessage("\n" + s);
            }
            catch { }
        }

        /// <summary>
        /// Drags the detail reference. The constant _off keeps Position and the cursor apart, so
        /// the point under the cursor is where the definition origin lands.
        /// </summary>
        sealed class DetailPlaceJig : EntityJig
        {
            readonly BlockReference _br;
            readonly Vector3d _off;
            Point3d _cursor;
            public Point3d Cursor { get { return _cursor; } }

            public DetailPlaceJig(BlockReference br, Vector3d off) : base(br) { _br = br; _off = off; _cursor = br.Position + off; }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                try
                {
                    JigPromptPointOptions o = new JigPromptPointOptions("\n放大图放到哪里（点一下落位 / ESC 取消）: ");
                    o.UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.NoNegativeResponseAccepted | UserInputControls.NoZeroResponseAccepted | UserInputControls.GovernedByOrthoMode;
                    // The rubber band starts from the last accepted cursor point.
                    o.UseBasePoint = true; o.BasePoint = _cursor;
                    PromptPointResult r = prompts.AcquirePoint(o);
                    if (r.Status != PromptStatus.OK) return SamplerStatus.Cancel;
                    // Moves under 1e-9 return NoChange, so Update is not called for them.
                    if (r.Value.DistanceTo(_cursor) < 1e-9) return SamplerStatus.NoChange;
                    _cursor = r.Value;
                    return SamplerStatus.OK;
                }
                catch { return SamplerStatus.NoChange; }
            }

            protected override bool Update()
            {
                // Position = cursor − off, the inverse of the constructor's cursor = Position +
                // off.
                _br.Position = _cursor - _off;
                return true;
            }
        }
    }
}
