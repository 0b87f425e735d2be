/*
 * Turns a packing layout into AutoCAD 3D solids and later reads those solids back to build a
 * packing-material list and flattened step line drawings. The drawing commands follow one path.
 * PrepareRows gathers the picked numbered panels, and BuildFromRows runs PackLayout.Compute,
 * PackModel3D.Build and Validate. Then, inside one transaction, PurgePack clears the command's own
 * layer set and DrawBox creates the solids. Every solid gets a PackMeta XData group holding step,
 * layer, kind, code and spec. The BOM and line-art commands rely only on that group, so it is the
 * contract between the writers and the readers. The static _sess keeps the edit command's picked
 * parts and layer numbers between runs on the same file. The line-art command must be run inside a
 * layout viewport, and it works in a fixed order: collect by step, measure, SOLPROF per view and
 * step, then flatten and lay out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;

using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using PackRec = (string Code, int Kind, Autodesk.AutoCAD.Geometry.Point3d Center, int Layer, double DX, double DY, double DZ, string Spec);
using Peltaren.Palette;
using Peltaren.Services;

namespace Peltaren
{
    /// <summary>
    /// 包装箱 3D 出图 —— 把 PackLayout 算好的分层排布摆成实体（整箱 / 分步 / 微调），
    /// 并从图上已有的包装成果出包材清单和步骤线稿。
    /// </summary>
    public class CommandsPack3D
    {
        #region 图层与常量

        /// <summary>本族图层的统一前缀。</summary>
        internal const string LY_PREFIX = "LORVITOR_PACK3D_";

        /// <summary>
        /// LY_PREFIX equals the SetBox3D prefix, so these names are the box command's layers.
        /// DrawBox takes its layer names from the PackLayerSet it is given, not from these
        /// constants, which are only printed in the box command's completion message.
        /// </summary>
        private const string LY_BOX    = LY_PREFIX + "BOX";     // 箱体 —— RGB 橙
        private const string LY_FOAM   = LY_PREFIX + "FOAM";    // 填充泡沫块 —— 天蓝
        private const string LY_BOARD  = LY_PREFIX + "BOARD";   // 板件实体 —— 绿
        private const string LY_PAD    = LY_PREFIX + "PAD";     // 补差泡沫 —— 黄
        private const string LY_GAP    = LY_PREFIX + "GAP";     // 任意空隙泡沫 —— RGB 蓝

        /// <summary>
        /// The corner, EVA and text layer names follow the same prefix rule. A separate hardware
        /// layer exists only through PackLayerSet.Hw, so there is no constant for it here.
        /// </summary>
        private const string LY_CORNER = LY_PREFIX + "CORNER";  // 四角纸护角 —— 朱红
        private const string LY_EVA    = LY_PREFIX + "EVA";     // 顶/底边 EVA 棉 —— 玫红
        private const string LY_TXT    = LY_PREFIX + "TXT";     // 编号文字 —— 灰

        // 实体图层在 DrawBox 图层数组里的下标
        private const int LI_BOX = 0, LI_FOAM = 1, LI_BOARD = 2, LI_PAD = 3, LI_GAP = 4,
                          LI_CORNER = 5, LI_EVA = 6, LI_HW = 7, LI_N = 8;

        /// <summary>
        /// Each colour is a 0xRRGGBB true-colour value. EnsureLayer splits it into red, green and
        /// blue bytes only when it creates a layer. A layer that already exists keeps whatever
        /// colour it has, and these values are never applied to it.
        /// </summary>
        private const uint C_ORANGE  = 0xE69700; // 箱体
        private const uint C_SKY     = 0x56B4E9; // 天蓝 —— 填充泡沫
        private const uint C_GREEN   = 0x009E73; // 绿   —— 板件
        private const uint C_YELLOW  = 0xF0E442; // 黄   —— 补差泡沫
        private const uint C_BLUE    = 0x0072B2; // RGB 蓝 —— 任意空隙泡沫
        private const uint C_GRAY    = 0x999999; // 灰   —— 文字
        private const uint C_VERMILION = 0xD55E00; // 朱红 —— 纸护角
        private const uint C_PINK    = 0xCC79A7; // 玫红 —— EVA
        /// <summary>
        /// This colour is internal rather than private, so it can be used outside this class.
        /// Inside DrawBox it colours the hardware layer from the set.
        /// </summary>
        internal const uint C_RED    = 0xD00000; // 红   —— 五金包

        /// <summary>
        /// 新箱体放在现有模型最右边再往 +X 让出的距离（mm），与原模型同底，不叠到原图上。
        /// </summary>
        private const double StartOffset = 1000.0;

        // 箱体标题字高 = 短边 × ThK，夹在 ThMin~ThMax；逐块编号字高 = 标题 × TagK
        private const double ThK = 0.035;
        /// <summary>
        /// Worked example for a 1200×800 box: the short side 800 × 0.035 = 28, which lies inside
        /// 15..60, so the title is 28 high. The per-piece tags are 28 × 0.55 = 15.4 high. A tag is
        /// skipped when the piece's short side is under 15.4 × 2.5 = 38.5.
        /// </summary>
        private const double ThMin = 15.0;
        private const double ThMax = 60.0;
        /// <summary>
        /// TagK is used a second time in PackLabelHitsBoard, where it scales a label's estimated
        /// width into the half-width used for the overlap test against board rings.
        /// </summary>
        private const double TagK = 0.55;
        /// <summary>实体短边不到 编号字高 × TagMinK 就不写编号。</summary>
        private const double TagMinK = 2.5;
        /// <summary>克隆源板摆好后的包围盒与目标盒允许的相对误差。</summary>
        private const double RealBoxTol = 0.02;

        /// <summary>包装实体上 XData（步号/层号/种类/编号/规格）的注册应用名。</summary>
        internal const string MET_APP = "PELTAREN_PACKMET";

        /// <summary>分步 3D：相邻两只箱子之间的空隙 = 箱长 × StepGapK（至少 300）。</summary>
        private const double StepGapK = 0.35;
        /// <summary>纸箱壳的透明度（0~90）。</summary>
        private const int CartonSeeThrough = 60;

        /// <summary>排布微调：同一张图上一次的框选与层号。</summary>
        private static PackSession _sess;

        /// <summary>
        /// This title is passed unchanged to both BomExportService.DrawTable and WriteXlsx, so the
        /// drawn table and the Excel sheet carry the same heading.
        /// </summary>
        internal const string PackBomTitle = "包材清单";

        // 步骤线稿
        private const string LY_PLINE = "PELTAREN_PACK_LINE";
        /// <summary>
        /// The line-art command erases both of these layers before each run. Anything a user places
        /// on them by hand is removed the next time the command runs.
        /// </summary>
        private const string LY_PLINETXT = "PELTAREN_PACK_LINETXT";
        /// <summary>
        /// The line-art spacing factors are multiplied by the diagonal of the largest flattened
        /// cell or by text heights. For a 1000×750 cell the diagonal is 1250. Rows then sit max(80,
        /// 1250 × 0.175 = 218.75) apart and columns max(50, 1250 × 0.52 = 650) apart.
        /// </summary>
        private const double RowGapK = 0.175;
        private const double ColGapK = 0.52;
        /// <summary>
        /// The step title sits below the cell's bottom edge by titleH × 2.5. With a 55 high title
        /// that is 137.5.
        /// </summary>
        private const double TitleDropK = 2.5;
        /// <summary>
        /// Q2DetailK sets the gap from a table's heading to its first row (lineStep × 1.6).
        /// PackLabelFitsBox also uses it as the minimum short side, in text heights, for a label to
        /// be written inside a block.
        /// </summary>
        private const double Q2DetailK = 1.6;
        /// <summary>
        /// A leader's landing is placed 1.8 text heights above the label's anchor point.
        /// AssignLeaderYs also widens the cell's allowed band by this amount above and below.
        /// </summary>
        private const double LeaderSlantK = 1.8;
        /// <summary>
        /// This gap drops the whole line-art grid below the existing content's bottom edge:
        /// max(200, diagonal × 0.3). For a diagonal of 1250 that is 375.
        /// </summary>
        private const double LineLeadK = 0.3;

        /// <summary>
        /// The three prefixes are separate, so each command purges and redraws only its own solids.
        /// The box, step and edit results can therefore sit in one drawing at the same time.
        /// </summary>
        internal static readonly PackLayerSet SetBox3D = new PackLayerSet("LORVITOR_PACK3D_");
        internal static readonly PackLayerSet SetStep = new PackLayerSet("LORVITOR_PACKSTEP_");
        internal static readonly PackLayerSet SetEdit = new PackLayerSet("LORVITOR_PACKEDIT_");
        /// <summary>
        /// IsPackLayerName uses this list to accept the output of any of the three sets. It repeats
        /// the three prefixes as literals, so it must be kept in step with SetBox3D, SetStep and
        /// SetEdit.
        /// </summary>
        internal static readonly string[] PackPrefixes = new string[] { "LORVITOR_PACK3D_", "LORVITOR_PACKSTEP_", "LORVITOR_PACKEDIT_" };

        #endregion

        #region 包装主线：三维整箱（PELTAREN_PACK3D）

        /// <summary>命令：框选已编号板件 ⇒ 算一层层的包装排布 ⇒ 竖排成箱体。</summary>
        [CommandMethod("PELTAREN_PACK3D", CommandFlags.Modal)]
        public void PackBox3D()
        {
            // Each command entry returns quietly when there is no active document or when
            // ExpiryGuard.Allow() refuses. Otherwise it hands off to the public Core method, which
            // does the work.
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            PackBox3DCore(doc);
        }

        /// <summary>三维整箱的主体（授权检查之后）。</summary>
        public void PackBox3DCore(Document doc)
        {

            Database db = doc.Database;
            Editor ed = doc.Editor;

            ed.WriteMessage("\n[3D 包装箱] 开始。");

            Dictionary<string, ObjectId> samples;
            PackLayout.Options opt; PackLayout.Result r; PackModel3D.Box3D box;
            // PreparePack has already printed the reason when it returns false. Nothing has been
            // opened for write at that point, so the drawing is untouched.
            if (!PreparePack(db, ed, out samples, out opt, out r, out box)) return;

            ed.WriteMessage("\n══════════ 3D 包装箱 ══════════");
            ed.WriteMessage($"\n  箱内净空   {r.InnerL:0.#} × {r.InnerW:0.#} × {r.RealHeight:0.#} mm（长 × 宽 × 高）");
            ed.WriteMessage($"\n  净空构成   纸护角 {opt.CornerThk:0.#} + EVA {opt.EvaThk:0.#} = 每侧 {PackLayout.PackRingOf(opt):0.#}（护角贴住纸箱；护角/EVA/侧泡沫 **通高**）");
            // The side-foam lengths printed here are the inner clear size minus the clearance
            // PackSideClearOf gives on each side, with one value for the width walls and one for
            // the length walls.
            ed.WriteMessage($"\n  侧泡沫     厚 {PackLayout.PackSideFoamThk(opt):0.#}（= EVA 厚）｜长 = 两 EVA 之间：左右 {r.InnerW - 2 * PackLayout.PackSideClearOf(opt, false):0.#}，前后 {r.InnerL - 2 * PackLayout.PackSideClearOf(opt, true):0.#}");
            ed.WriteMessage($"\n  箱体外廓   {box.OuterL:0.#} × {box.OuterW:0.#} × {box.OuterH:0.#} mm（含纸板厚 {box.WallThk:0.#} mm）");
            ed.WriteMessage($"\n  分层       {r.Layers.Count} 层");

            // A board counts as rotated when its placed length L differs from its original length
            // OL by more than 0.05 mm. For example, OL 600 placed as L 400 counts. Foam and
            // hardware rows are skipped.
            int rot = 0;
            foreach (var ly in r.Layers)
                foreach (var p in ly.Boards)
                    if (!p.IsFoam && !p.IsHw && Math.Abs(p.L - p.OL) > 0.05) rot++;
            ed.WriteMessage($"\n  旋转 90°   {rot} 块（层内自动挑更省空间的方向）");
            ed.WriteMessage("\n  层高明细   " + PackModel3D.BandText(box));
            ed.WriteMessage("\n  实体构成   " + PackModel3D.Breakdown(box));
            foreach (var n in r.Notes) ed.WriteMessage("\n  ! " + n);

            DrawStats stats = new DrawStats();

            // The purge and the drawing share one transaction. If DrawBox throws before Commit,
            // disposing the transaction aborts it, and the previous run's solids come back along
            // with everything else.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Only the nine SetBox3D layers are purged. Step and edit output on their own
                // prefixes stay in place.
                int erased = PurgePack(db, tr, SetBox3D);
                if (erased > 0) ed.WriteMessage($"\n已清理上一轮 3D 包装箱 {erased} 个图元，避免重复叠层。");
                // Step number 0 is written into every solid's PackMeta. The BOM reader then treats
                // the whole box as a single step.
                DrawBox(db, tr, box, ed, samples, stats, SetBox3D, 0);
                tr.Commit();
            }

            ed.WriteMessage($"\n已生成 {stats.Made} 个实体（图层 {LY_BOX} / {LY_FOAM} / {LY_BOARD} / {LY_PAD} / {LY_GAP} / {LY_CORNER} / {LY_EVA}）{(stats.Failed > 0 ? $"，★ {stats.Failed} 块生成失败（已在命令行计数，未静默吞）" : "")}。");
            ed.WriteMessage($"\n  板件几何  真实体 {stats.RealMade} 块（克隆源板·带真孔）｜ 降级为简化盒 {stats.RealFall} 块（共 {stats.BoardTotal} 块）");
            if (stats.RealFall > 0) ed.WriteMessage("\n  ！降级的那些块**不是**真实体（朝向没推准，宁可摆方盒子也不摆错真板）—— 请把这一行发我。");
            ed.WriteMessage($"\n  纸护角    {stats.CornerMerged} 根**整体**（同编号两块已并成一根 L）｜ 退回两块 {stats.CornerFall} 根（共 {stats.CornerMerged + stats.CornerFall} 根）");
            if (stats.CornerFall > 0) ed.WriteMessage("\n  ！没并成的那几根在三维里会看到拼缝（已按两块出）—— 请把这一行发我。");
            if (stats.TagSkipped > 0) ed.WriteMessage($"\n  （{stats.TagSkipped} 块太小放不下编号，已只出实体不写字）");
            ed.WriteMessage($"\n放在原模型右侧（X + {StartOffset:0}）与它同底，原模型未改动。");
            ed.WriteMessage("\n（五金箱预留位 = 后续批次，本批未做。）");

            // ShowAsSolid is called only after Commit, so the new solids exist in the database
            // when the visual style and view change.
            ShowAsSolid(doc, db, ed, SetBox3D, PackFlow.Box3D);

            ed.WriteMessage("\n[3D 包装箱] 完成。");
        }

        /// <summary>
        /// 出图后切成能看懂的样子：实体着色视觉样式；能在布局里演示就演示，
        /// 不行再退回模型空间的西南等轴测。
        /// </summary>
        private static void ShowAsSolid(Document doc, Database db, Editor ed, PackLayerSet set, PackFlow flow)
        {
            // ① 着色视觉样式 = 实体
            string vis;
            // The solid or shaded visual style is switched first, so whichever view follows shows
            // filled solids rather than wireframe.
            if (CommandsBoardTag.SwitchToSolidStyle(db, out vis))
                ed.WriteMessage($"\n已切「{vis}」视觉样式。");
            else
                ed.WriteMessage("\n! 当前 CAD 找不到「真实/着色」视觉样式，未能自动切换 —— 请手动在视图菜单切「真实」再看箱体。");

            // A failed Regen is ignored. The style switch has already been applied and the solids
            // are committed.
            try { ed.Regen(); } catch { }

            // ② 先在布局里演示；不成再切西南等轴测
            if (PackAnim.TryPlay(doc, ed, set, flow))
                return;

            try
            {
                // SendStringToExecute only queues the -VIEW command, which runs after the current
                // command returns. The message below is therefore printed before the view has
                // actually changed.
                doc.SendStringToExecute("-VIEW\n_SWISO\n", true, false, false);
                // UCSFOLLOW 0 stops the view change from also re-planning the view to the UCS. A
                // failure to set it is ignored.
                try { AcAp.SetSystemVariable("UCSFOLLOW", 0); } catch { }
                ed.WriteMessage("\n已切西南等轴测（若命令行上方有提示，按回车即可）。");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n! 视图切换未完成：{ex.Message}（箱体已经出来了，手动切视图即可）");
            }
        }

        #endregion

        #region 排布准备

        /// <summary>排布 + 自检；任一步不过就停下（不出一张错图）。</summary>
        private static bool PreparePack(Database db, Editor ed, out Dictionary<string, ObjectId> samples,
                                        out PackLayout.Options opt, out PackLayout.Result r, out PackModel3D.Box3D box)
        {
            // The out parameters r and box are set to null first, so every early return leaves
            // them defined. PrepareRows sets samples and opt itself.
            r = null; box = null;
            List<PackLayout.Part> rows;
            if (!PrepareRows(db, ed, out samples, out opt, out rows)) return false;
            return BuildFromRows(ed, rows, opt, null, out r, out box);
        }

        /// <summary>
        /// 包装的默认参数：偏好里有就用偏好里的（五金包 / 护角 / EVA），读不到就用 Options 自带的默认值。
        /// 几条摆箱命令共用这一份。
        /// </summary>
        internal static PackLayout.Options DefaultPackOptions()
        {
            // A fresh Options starts with its own defaults. If reading preferences throws partway,
            // the fields copied so far keep their preference values and the rest keep the
            // defaults.
            var o = new PackLayout.Options();
            try
            {
                var pf = PreferencesService.Current;
                if (pf != null)
                {
                    o.HwOn      = pf.PackHwOn;
                    o.HwL       = pf.PackHwL;
                    o.HwW       = pf.PackHwW;
                    o.HwH       = pf.PackHwH;
                    o.HwUpright = pf.PackHwUpright;
                    o.CornerThk = pf.PackCornerThk;
                    o.CornerArmW= pf.PackCornerArmW;
                    o.EvaThk    = pf.PackEvaThk;
                    o.EvaLen1   = pf.PackEvaLen1;
                    o.EvaLen2   = pf.PackEvaLen2;
                }
            }
            catch { }
            return o;
        }

        /// <summary>框选 + 建零件行。Esc / 没有编号 ⇒ false，命令行已说原因。</summary>
        private static bool PrepareRows(Database db, Editor ed, out Dictionary<string, ObjectId> samples,
                                        out PackLayout.Options opt, out List<PackLayout.Part> rows)
        {
            // Sample solids are keyed by panel code without regard to case. Codes that differ only
            // in case share one sample, and MakeRealBoard looks up k.Code in this dictionary.
            samples = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            opt = DefaultPackOptions();
            rows = null;

            List<ObjectId> ids;
            // Only the Cancelled pick mode stops the command. Any other mode goes on to collect
            // parts from the returned ids.
            var mode = CommandsPack.PickPanels(ed, out ids);
            if (mode == CommandsPack.PickMode.Cancelled)
            {
                ed.WriteMessage("\n已取消。");
                return false;
            }

            int skippedNoCode;
            // CollectParts returns one row per code and fills samples with a source solid for each
            // code. Panels without a code are counted in skippedNoCode instead of becoming rows.
            rows = CommandsPack.CollectParts(db, ids, out skippedNoCode, samples);
            if (rows.Count == 0)
            {
                ed.WriteMessage("\n没有找到已编号板件，请先用『板件定义』编号后再算包装。");
                return false;
            }
            // rows.Count is the number of distinct codes. The sum of Qty is the physical piece
            // count, so 3 codes with Qty 2, 1 and 4 print 3 codes and 7 pieces.
            ed.WriteMessage($"\n共 {rows.Count} 个编号（{rows.Sum(p => p.Qty)} 件实物）参与排布{(skippedNoCode > 0 ? $"，跳过未编号板件 {skippedNoCode} 块" : "")}。");
            return true;
        }

        /// <summary>
        /// 排布 + 自检。layerOf 非 null 时按它的层号分层（排布微调窗口的结果）。
        /// 自检不过 ⇒ 不出一张错箱体。
        /// </summary>
        private static bool BuildFromRows(Editor ed, IList<PackLayout.Part> rows, PackLayout.Options opt,
                                          IList<int> layerOf, out PackLayout.Result r, out PackModel3D.Box3D box)
        {
            // A null layerOf lets PackLayout assign layers itself. A list from the edit dialog
            // forces each row's layer instead.
            r = PackLayout.Compute(rows, opt, layerOf);
            box = null;
            if (r.Layers.Count == 0)
            {
                ed.WriteMessage("\n没有排出任何一层，已中止。");
                return false;
            }
            // Build uses a default BoxSpec. Validate returns a list of problems, and any entry
            // aborts before a transaction is opened, so nothing is drawn.
            box = PackModel3D.Build(r, opt, new PackModel3D.BoxSpec());
            var probs = PackModel3D.Validate(box);
            if (probs.Count > 0)
            {
                ed.WriteMessage("\n！3D 真值自检未通过，**已中止，没有生成任何实体**：");
                foreach (var pr in probs) ed.WriteMessage("\n   · " + pr);
                ed.WriteMessage("\n   请把上面这几行发给我（宁可不出图，也不出一张错的箱体图）。");
                return false;
            }
            return true;
        }

        /// <summary>清掉上一轮本族图层上的所有图元（重跑不叠层）—— 只删本工具自己的图层，原模型不受影响。</summary>
        internal static int PurgePack(Database db, Transaction tr, PackLayerSet set)
        {
            // The count is summed over all nine names in set.All, including the TXT and HW layers.
            int erased = 0;
            foreach (string ly in set.All) erased += Commands3D.EraseLayerEntities(db, tr, ly);
            return erased;
        }

        #endregion

        #region 包装实体标记（PackMeta，XData）

        /// <summary>
        /// AutoCAD rejects XData whose application name is not registered. The RegApp record is
        /// therefore added once per drawing, and only when it is missing.
        /// </summary>
        private static void EnsurePackRegApp(Database db, Transaction tr)
        {
            var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead, false);
            if (rat.Has(MET_APP)) return;
            rat.UpgradeOpen();
            var rec = new RegAppTableRecord();
            rec.Name = MET_APP;
            rat.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        /// <summary>给实体写上 步号 / 层号 / 种类 / 编号 / 规格；别的应用的 XData 原样保留。</summary>
        private static void TagPackEntity(Database db, Transaction tr, Entity ent, int step, int layerIdx, int kind, string code, string spec)
        {
            if (ent == null) return;
            // The name is registered before XData is built, so the assignment at the end of the
            // method cannot fail on an unregistered name.
            EnsurePackRegApp(db, tr);

            // The XData is rebuilt as one list. Groups from other applications are copied through,
            // and this application's old group is dropped, so tagging twice leaves exactly one
            // PackMeta group.
            var vals = new List<TypedValue>();
            try
            {
                ResultBuffer old = ent.XData;
                if (old != null)
                {
                    TypedValue[] arr = old.AsArray();
                    int i = 0;
                    while (i < arr.Length)
                    {
                        // A 1001 value starts an application's group. When the group is MET_APP,
                        // the index skips forward to the next 1001 or the end, which discards that
                        // whole group.
                        if (arr[i].TypeCode == 1001 && string.Equals(arr[i].Value as string, MET_APP, StringComparison.Ordinal))
                        {
                            // 跳过本应用旧的那一段
                            i++;
                            while (i < arr.Length && arr[i].TypeCode != 1001) i++;
                        }
                        else
                        {
                            vals.Add(arr[i]);
                            i++;
                        }
                    }
                }
            }
            catch { }

            // TryReadPackMeta reads by position: three 1070 integers (step, layer index, kind),
            // then two 1000 strings (code, spec). Code 1070 holds a 16-bit integer, so every value
            // written here must fit that range.
            vals.Add(new TypedValue(1001, MET_APP));
            vals.Add(new TypedValue(1070, step));
            vals.Add(new TypedValue(1070, layerIdx));
            vals.Add(new TypedValue(1070, kind));
            // A null code or spec is stored as an empty string. Readers treat an empty code as "no
            // label".
            vals.Add(new TypedValue(1000, code ?? ""));
            vals.Add(new TypedValue(1000, spec ?? ""));
            ent.XData = new ResultBuffer(vals.ToArray());
        }

        /// <summary>
        /// Callers that do not need the spec string use this overload, which delegates and discards
        /// it.
        /// </summary>
        internal static bool TryReadPackMeta(Entity ent, out int step, out int layerIdx, out int kind, out string code)
        {
            string spec;
            return TryReadPackMeta(ent, out step, out layerIdx, out kind, out code, out spec);
        }

        internal static bool TryReadPackMeta(Entity ent, out int step, out int layerIdx, out int kind, out string code, out string spec)
        {
            // Defaults of step -1 and kind -1 mark missing values. TryLoadPackBoxFromDrawing
            // rejects a kind below 0 and so never guesses a kind.
            step = -1;
            layerIdx = 0;
            kind = -1;
            code = "";
            spec = "";
            if (ent == null) return false;

            ResultBuffer rb = null;
            // GetXDataForApplication returns only this application's group. Its leading 1001 name
            // is neither 1070 nor 1000, so the counters below ignore it.
            try { rb = ent.GetXDataForApplication(MET_APP); } catch { }
            if (rb == null) return false;

            int nInt = 0, nStr = 0;
            // Values are matched by their order within each type code. The first 1070 is the step,
            // the second the layer, the third the kind, and any further integers are ignored.
            foreach (TypedValue tv in rb)
            {
                if (tv.TypeCode == 1070)
                {
                    int v = Convert.ToInt32(tv.Value);
                    if (nInt == 0) step = v;
                    else if (nInt == 1) layerIdx = v;
                    else if (nInt == 2) kind = v;
                    nInt++;
                }
                else if (tv.TypeCode == 1000)
                {
                    if (nStr == 0) code = Convert.ToString(tv.Value) ?? "";
                    else if (nStr == 1) spec = Convert.ToString(tv.Value) ?? "";
                    nStr++;
                }
            }
            // A group with no integers reads as untagged. A group holding only a step still
            // succeeds, with kind -1.
            return nInt > 0;
        }

        internal static bool IsPackLayerName(string name)
        {
            // Null or empty names are not pack layers. The prefix test ignores case, so
            // "lorvitor_pack3d_box" also matches.
            if (string.IsNullOrEmpty(name)) return false;
            foreach (string pre in PackPrefixes)
                if (name.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        #endregion

        #region 三维分步（PELTAREN_PACK_STEP）：空箱 + 逐层装板，一排箱子摆出装箱过程

        /// <summary>第 1~m 层里一共有多少块板件。</summary>
        private static int BoardsUpTo(PackModel3D.Box3D b, int m)
        {
            // Only Board blocks with a layer index from 1 to m are counted. If layers 1, 2 and 3
            // hold 4, 3 and 5 boards, BoardsUpTo(b, 2) returns 7.
            int n = 0;
            foreach (PackModel3D.Block k in b.Blocks)
                if (k.Kind == PackModel3D.Kind.Board && k.LayerIndex >= 1 && k.LayerIndex <= m) n++;
            return n;
        }

        /// <summary>第 m 步要画哪些块：通高件 + 第 1~m 层；箱面泡沫只在最后一步出现。</summary>
        private static Func<PackModel3D.Block, bool> FilterFor(int m, int lastStep)
        {
            // Layer index 0 marks full-height parts, which appear in every step. Layered parts
            // appear from their own layer's step onward, and TopFoam appears only from lastStep.
            // With 3 layers (lastStep 4), step 0 shows only full-height parts, step 2 adds layers
            // 1 and 2, and TopFoam first shows at step 4.
            return k => (k.LayerIndex == 0 || k.LayerIndex <= m)
                        && (k.Kind != PackModel3D.Kind.TopFoam || m >= lastStep);
        }

        [CommandMethod("PELTAREN_PACK_STEP", CommandFlags.Modal)]
        public void PackSteps3D()
        {
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            PackSteps3DCore(doc);
        }

        /// <summary>三维分步的主体（授权检查之后）。</summary>
        public void PackSteps3DCore(Document doc)
        {

            Database db = doc.Database;
            Editor ed = doc.Editor;

            ed.WriteMessage("\n[包装步骤 3D] 开始 —— 一次摆出「空箱 + 每装一层」的一排箱子。");

            Dictionary<string, ObjectId> samples;
            PackLayout.Options opt; PackLayout.Result r; PackModel3D.Box3D box;
            if (!PreparePack(db, ed, out samples, out opt, out r, out box)) return;

            // A run with n layers draws n + 2 boxes: step 0 is the empty box, steps 1..n add one
            // layer each, and step n + 1 adds the top foam.
            int nLayers = r.Layers.Count;
            int boardTotal = box.Count(PackModel3D.Kind.Board);

            ed.WriteMessage("\n══════════ 包装步骤（3D）══════════");
            ed.WriteMessage($"\n  共 {nLayers} 层 ⇒ 摆 {nLayers + 2} 个箱体（第 0 个 = 空箱；第 1~{nLayers} 步每步多装一层；第 {nLayers + 1} 步单独盖箱面泡沫）");
            ed.WriteMessage($"\n  箱体外廓   {box.OuterL:0.#} × {box.OuterW:0.#} × {box.OuterH:0.#} mm（含纸板厚 {box.WallThk:0.#} mm）");
            ed.WriteMessage("\n  层高明细   " + PackModel3D.BandText(box));
            foreach (var n in r.Notes) ed.WriteMessage("\n  ! " + n);

            DrawStats stats = new DrawStats();
            // Boxes repeat along X at a pitch of the outer length plus max(300, 0.35 × length).
            // For length 1200 the gap is 420 and the pitch 1620. For length 600 the gap is held at
            // 300.
            double pitch = box.OuterL + Math.Max(300.0, box.OuterL * StepGapK);

            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    int erased = PurgePack(db, tr, SetStep);
                    if (erased > 0) ed.WriteMessage($"\n已清理上一轮 3D 包装 {erased} 个图元，避免重复叠层。");

                    // The base point is measured once, before any box is drawn. DrawBox gets it as
                    // baseOverride and skips MeasureBase, so earlier boxes do not push later ones
                    // further right.
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    Point3d origin = MeasureBase(db, tr, ms);

                    // The loop runs nLayers + 2 times. Each box is offset by step × pitch, so step
                    // 0 starts at the measured base.
                    for (int step = 0; step <= nLayers + 1; step++)
                    {
                        var filter = FilterFor(step, nLayers + 1);
                        var at = new Point3d(origin.X + step * pitch, origin.Y, origin.Z);
                        string title;
                        if (step == 0)
                            title = $"第 0 步 · 空箱   纸箱 + 纸护角 + EVA + 泡沫（一块板都没装）   外廓 {box.OuterL:0.#}×{box.OuterW:0.#}×{box.OuterH:0.#}";
                        else if (step == nLayers + 1)
                            title = $"第 {step} 步 · 盖箱面泡沫（封箱）   板件 {boardTotal} / {boardTotal} 件";
                        else
                            title = $"第 {step} 步 · 已装 1~{step} 层 / 共 {nLayers} 层   板件 {BoardsUpTo(box, step)} / {boardTotal} 件";
                        // The step number goes into every solid's PackMeta. The BOM reader later
                        // picks the largest step, which here is the sealed box.
                        DrawBox(db, tr, box, ed, samples, stats, at, filter, title, SetStep, step);
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n出图失败：" + ex.Message);
                return;
            }

            ed.WriteMessage($"\n已生成 {stats.Made} 个实体，分成 {nLayers + 2} 个箱体（箱距 {pitch - box.OuterL:0.#}）。");
            ed.WriteMessage($"\n  板件几何  真实体 {stats.RealMade} 块（克隆源板·带真孔）｜ 降级为简化盒 {stats.RealFall} 块");
            ed.WriteMessage($"\n  纸护角    {stats.CornerMerged} 根**整体**｜ 退回两块 {stats.CornerFall} 根");
            // SeeThroughFall counts cartons whose Transparency could not be set. Those shells
            // block the view of the contents.
            if (stats.SeeThroughFall > 0)
                ed.WriteMessage($"\n  ！有 {stats.SeeThroughFall} 块纸箱壳没能设成半透明 —— 箱子里装的东西会被挡住（请把这一行发给我）");
            if (stats.TagSkipped > 0) ed.WriteMessage($"\n  （{stats.TagSkipped} 块太小放不下编号，已只出实体不写字）");
            ed.WriteMessage($"\n排在原模型右侧（X + {StartOffset:0}），原模型未改动。");
            ed.WriteMessage("\n★ 与「三维整箱」共用同一批图层 —— 跑哪条都会清掉另一条的结果（一张图只留一套）。");

            ShowAsSolid(doc, db, ed, SetStep, PackFlow.Steps3D);

            ed.WriteMessage("\n[包装步骤 3D] 完成。");
        }

        #endregion

        #region 排布微调（PELTAREN_PACK_EDIT）

        /// <summary>命令：在窗口里改每块板的层号 ⇒ 按改过的层号重排 ⇒ 出图。框选与层号在本图内记住。</summary>
        [CommandMethod("PELTAREN_PACK_EDIT", CommandFlags.Modal)]
        public void PackEdit()
        {
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            PackEditCore(doc);
        }

        /// <summary>排布微调的主体（授权检查之后；窗口是 WPF）。</summary>
        public void PackEditCore(Document doc)
        {

            Database db = doc.Database;
            Editor ed = doc.Editor;

            ed.WriteMessage("\n[排布微调] 开始。");

            // The session is keyed by the drawing's file name. If reading Filename throws, an
            // empty key is used.
            string docKey = "";
            try { docKey = db.Filename ?? ""; } catch { }

            // The last session is reused only when it belongs to the same file name and holds at
            // least one row. Otherwise the panels are picked again.
            PackSession sess = (_sess != null && _sess.Doc == docKey && _sess.Rows != null && _sess.Rows.Count > 0) ? _sess : null;
            PackEditDialog dlg;
            // The loop repeats only when the dialog asks to reselect. Clearing sess forces
            // PrepareRows to prompt again on the next pass.
            while (true)
            {
                if (sess == null)
                {
                    Dictionary<string, ObjectId> samples;
                    PackLayout.Options opt;
                    List<PackLayout.Part> rows;
                    if (!PrepareRows(db, ed, out samples, out opt, out rows)) return;
                    // AutoGrowBox is switched on only for edit sessions. The box and step commands
                    // keep the value from DefaultPackOptions.
                    opt.AutoGrowBox = true;
                    sess = new PackSession { Doc = docKey, Rows = rows, Opt = opt, Samples = samples, LayerOf = null };
                }
                else
                {
                    ed.WriteMessage("\n沿用上一次的框选结果（要重新框请点窗里的「重 新 框 选」）。");
                }

                // The dialog gets the rows, options and previous layer assignment. A first run
                // passes null LayerOf.
                dlg = new PackEditDialog(sess.Rows, sess.Opt, sess.LayerOf);
                try
                {
                    MyLibLibraryActions.ShowDialogSafe(dlg);
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\n打开「排布微调」窗口失败：" + ex.Message);
                    return;
                }
                if (!dlg.WantReselect) break;
                sess = null;
            }

            // On cancel the session is kept with its earlier LayerOf, so the next run reopens the
            // same selection without changes.
            if (!dlg.Accepted || dlg.LayerOf == null)
            {
                ed.WriteMessage("\n已取消，图上没有改动。");
                _sess = sess;
                return;
            }

            PackLayout.Result r; PackModel3D.Box3D box;
            // Building with dlg.LayerOf forces each row into the layer the user chose. A failed
            // self-check returns here before the session is updated.
            if (!BuildFromRows(ed, sess.Rows, sess.Opt, dlg.LayerOf, out r, out box)) return;

            // OverrideProblems lists rows that do not fit the layer forced on them. The session is
            // stored, but LayerOf is not updated, so the next dialog opens with the last accepted
            // assignment.
            if (r.OverrideProblems.Count > 0)
            {
                ed.WriteMessage("\n！有板件在你指定的那一层放不下，已中止（图上没有改动）：");
                foreach (var pr in r.OverrideProblems) ed.WriteMessage("\n   · " + pr);
                ed.WriteMessage("\n   把层号改小一点、或把它挪到别的层，再敲一次命令继续改。");
                _sess = sess;
                return;
            }

            // The new layer numbers are saved only after they have built and validated, so the
            // static session always holds a workable assignment.
            sess.LayerOf = dlg.LayerOf;
            _sess = sess;

            ed.WriteMessage("\n══════════ 排布微调 ══════════");
            ed.WriteMessage($"\n  箱内净空   {r.InnerL:0.#} × {r.InnerW:0.#} × {r.RealHeight:0.#} mm（长 × 宽 × 高）");
            ed.WriteMessage($"\n  箱底排布区 {r.AreaL:0.#} × {r.AreaW:0.#} mm（自动基准 {r.AreaAutoL:0.#} × {r.AreaAutoW:0.#}）");
            if (!string.IsNullOrEmpty(r.AreaFitNote)) ed.WriteMessage("\n  " + r.AreaFitNote);
            ed.WriteMessage($"\n  箱体外廓   {box.OuterL:0.#} × {box.OuterW:0.#} × {box.OuterH:0.#} mm（含纸板厚 {box.WallThk:0.#} mm）");
            ed.WriteMessage($"\n  分层       {r.Layers.Count} 层（**按你改的层号**重算，不是自动排的）");
            ed.WriteMessage("\n  层高明细   " + PackModel3D.BandText(box));
            ed.WriteMessage("\n  实体构成   " + PackModel3D.Breakdown(box));
            foreach (var n in r.Notes) ed.WriteMessage("\n  ! " + n);

            DrawStats stats = new DrawStats();
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    int erased = PurgePack(db, tr, SetEdit);
                    if (erased > 0) ed.WriteMessage($"\n已清理上一轮 3D 包装 {erased} 个图元，避免重复叠层。");
                    // Edit output uses SetEdit and step 0. Rerunning the edit command replaces
                    // only its own previous result.
                    DrawBox(db, tr, box, ed, sess.Samples, stats, SetEdit, 0);
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n出图失败：" + ex.Message);
                return;
            }

            ed.WriteMessage($"\n已生成 {stats.Made} 个实体 ｜ 板件几何 真实体 {stats.RealMade} 块（克隆源板·带真孔）｜ 降级为简化盒 {stats.RealFall} 块 ｜ 纸护角整体 {stats.CornerMerged} 根");
            if (stats.RealFall > 0) ed.WriteMessage("\n  ！降级的那些块**不是**真实体（朝向没推准，宁可摆方盒子也不摆错真板）—— 请把这一行发我。");
            if (stats.SeeThroughFall > 0)
                ed.WriteMessage($"\n  ！有 {stats.SeeThroughFall} 块纸箱壳没能设成半透明 —— 箱子里装的东西会被挡住（请把这一行发我）");
            if (stats.TagSkipped > 0) ed.WriteMessage($"\n  （{stats.TagSkipped} 块太小放不下编号，已只出实体不写字）");
            ed.WriteMessage($"\n放在原模型右侧（X + {StartOffset:0}）与它同底，原模型未改动。");
            ed.WriteMessage("\n★ 还要接着改就再敲一次 PELTAREN_PACK_EDIT —— 本次框选与层号已记住，不用重选。");

            ShowAsSolid(doc, db, ed, SetEdit, PackFlow.Edit);

            ed.WriteMessage("\n[排布微调] 完成。");
        }

        #endregion

        #region 包材清单（PELTAREN_PACK_BOM）—— 按三维图上的包装实体算

        /// <summary>图上一件包材的中文名。</summary>
        private static string PackNameOf(PackModel3D.Kind k)
        {
            // Kinds not listed, such as Board, fall to the generic foam name. BuildPackRows skips
            // boards before calling this.
            switch (k)
            {
                case PackModel3D.Kind.Carton:     return "纸箱";
                case PackModel3D.Kind.Corner:     return "纸护角";
                case PackModel3D.Kind.Eva:        return "EVA 棉";
                case PackModel3D.Kind.BottomFoam: return "泡沫（箱底）";
                case PackModel3D.Kind.TopFoam:    return "泡沫（箱面）";
                case PackModel3D.Kind.SideFoam:   return "泡沫（侧）";
                case PackModel3D.Kind.PadFoam:    return "泡沫（补差）";
                case PackModel3D.Kind.GapFoam:    return "泡沫（空隙）";
                case PackModel3D.Kind.Hardware:   return "五金包";
                default:                          return "泡沫";
            }
        }

        /// <summary>图上一件包材的材质。</summary>
        private static string PackMaterialOf(PackModel3D.Kind k)
        {
            // Every foam kind shares the default material. Only carton, corner, EVA and hardware
            // are named separately.
            switch (k)
            {
                case PackModel3D.Kind.Carton:   return "瓦楞纸板";
                case PackModel3D.Kind.Corner:   return "纸板";
                case PackModel3D.Kind.Eva:      return "EVA";
                case PackModel3D.Kind.Hardware: return "成品五金";
                default:                        return "泡沫";
            }
        }

        /// <summary>一块实体最大的那一面（mm²），作包材单件面积。</summary>
        private static double MaxFaceOf(PackModel3D.Block k)
        {
            // The largest of the three faces is taken. A 1000×50×200 block gives faces 50000,
            // 200000 and 10000, so 200000 mm², which callers divide by 1e6 to get 0.2 m².
            double a = k.DX * k.DY, b = k.DX * k.DZ, c = k.DY * k.DZ;
            return Math.Max(a, Math.Max(b, c));
        }

        /// <summary>规格文字：DX×DY×DZ。</summary>
        private static string PackSizeText(PackModel3D.Block k)
        {
            // This keeps DX×DY×DZ in axis order, unlike SpecOfExtents, which sorts the sizes.
            // Blocks from the drawing already carry a sorted Spec, so this is used only when Spec
            // is empty.
            return $"{k.DX:0.#}×{k.DY:0.#}×{k.DZ:0.#}";
        }

        /// <summary>
        /// 从包装实体建「包材清单」行（不含板件）—— 画什么算什么。
        /// 纸护角：同编号的几块算**一件**（三维里是一根整体 L）。
        /// 同种类 + 同规格 + 同层的合并成一行，备注里串起各自的编号。
        /// </summary>
        private static List<BomRow> BuildPackRows(PackModel3D.Box3D b)
        {
            // The carton is always added first as row 0, so the list is never empty. The
            // dictionary maps each grouping key to its row position.
            var rows = new List<BomRow>();
            // Keys are compared ordinally, so the kind, spec and layer must match exactly to be
            // merged.
            var rowIndexByKey = new Dictionary<string, int>(StringComparer.Ordinal);

            // ── 纸箱（单件）──
            rows.Add(new BomRow
            {
                Seq = "纸箱", Name = PackNameOf(PackModel3D.Kind.Carton),
                Material = "瓦楞纸板", EdgeBand = "全箱",
                Spec = $"{b.OuterL:0.#}×{b.OuterW:0.#}×{b.OuterH:0.#}",
                Count = 1, Remark = $"纸板厚 {b.WallThk:0.#}mm"
            });
            // Carton surface area in m²: 2(LW + LH + WH) / 1e6, rounded to 3 decimals. A
            // 1200×800×600 box gives 2 × (960000 + 720000 + 480000) / 1e6 = 4.32.
            double boxArea = Math.Round((2.0 * b.OuterL * b.OuterW
                                         + 2.0 * b.OuterL * b.OuterH
                                         + 2.0 * b.OuterW * b.OuterH) / 1e6, 3);
            rows[0].AreaOne = boxArea;
            rows[0].AreaAll = boxArea;

            // The first block seen for each corner code is counted and later blocks with that code
            // are skipped, so a two-piece L counts once. Corners with an empty code are each
            // counted.
            var cornerSeen = new HashSet<string>(StringComparer.Ordinal);
            foreach (PackModel3D.Block k in b.Blocks)
            {
                if (k.Kind == PackModel3D.Kind.Board || k.Kind == PackModel3D.Kind.Carton) continue;
                // 护角 = 「整体」：同编号第二块起不再计数
                if (k.Kind == PackModel3D.Kind.Corner && !string.IsNullOrEmpty(k.Code) && !cornerSeen.Add(k.Code)) continue;

                // The layer text says "full box" (全箱) for index 0 or below, and otherwise names
                // the layer.
                string spec = string.IsNullOrEmpty(k.Spec) ? PackSizeText(k) : k.Spec;
                string stack = k.LayerIndex <= 0 ? "全箱" : $"第 {k.LayerIndex} 层";
                // The key joins the kind number, spec and layer. Identical foam in layers 1 and 2
                // stays as two rows, while identical pads within one layer merge.
                string key = ((int)k.Kind).ToString() + "|" + spec
                              + "|" + k.LayerIndex;
                int idx;
                if (!rowIndexByKey.TryGetValue(key, out idx))
                {
                    idx = rows.Count;
                    rowIndexByKey[key] = idx;
                    // A new row takes the first block's code as its sequence entry and starts at
                    // Count 0. The increment after the if/else brings it to 1.
                    var bomR = new BomRow
                    {
                        Seq = string.IsNullOrEmpty(k.Code) ? "—" : k.Code,
                        Name = PackNameOf(k.Kind),
                        Material = PackMaterialOf(k.Kind),
                        EdgeBand = stack,
                        Spec = spec,
                        Remark = string.IsNullOrEmpty(k.Code) ? "" : k.Code
                    };
                    // Hardware has area 0. Every other row's single-piece area is the largest face
                    // in m², rounded to 3 decimals.
                    bomR.AreaOne = (k.Kind == PackModel3D.Kind.Hardware)
                        ? 0d : Math.Round(MaxFaceOf(k) / 1e6, 3);
                    rows.Add(bomR);
                }
                else
                {
                    var old = rows[idx];
                    // Further codes are appended to the remark with " / " until it reaches 60
                    // characters. After that a single " …" is added and later codes are dropped.
                    if (!string.IsNullOrEmpty(k.Code) && !old.Remark.Contains(k.Code))
                    {
                        if (old.Remark.Length == 0) old.Remark = k.Code;
                        else if (old.Remark.Length < 60)
                            old.Remark = $"{old.Remark} / {k.Code}";
                        else if (!old.Remark.EndsWith("…")) old.Remark += " …";
                    }
                }
                // The count rises for both new and merged rows, so a row ends with one count per
                // block that reached it.
                rows[idx].Count++;
            }

            // The total area is the single-piece area times the count, rounded again. The carton
            // row keeps 1 × its box area.
            foreach (var r2 in rows)
                r2.AreaAll = Math.Round(r2.AreaOne * r2.Count, 3);
            return rows;
        }

        /// <summary>
        /// 包材清单从**图上已有的包装成果**取数：扫本族图层上带 PackMeta 标记的实体，
        /// 取步号最大的那一箱（分步出图里就是封箱那一步），量出外廓与每一件。
        /// 纸板厚取纸箱实体最薄的一边，量不出按 5mm。图上没有成果 ⇒ false，由调用方退回框选。
        /// </summary>
        private static bool TryLoadPackBoxFromDrawing(Database db, Editor ed, out PackModel3D.Box3D box)
        {
            // The box is rebuilt purely from tagged solids in the drawing, so the list matches
            // what was drawn, including any solids that fell back to plain boxes.
            box = null;

            // ① 扫图上带 PackMeta 标记的实体，按步号分箱
            var boxes = new SortedDictionary<int, List<(int Kind, int Layer, string Code,
                                                        double W, double D, double H, double X, double Y, double Z)>>();
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    ObjectId msId = SymbolUtilityServices.GetBlockModelSpaceId(db);
                    var ms = (BlockTableRecord)tr.GetObject(msId, OpenMode.ForRead);
                    // Only model space is scanned, and only solids on the three pack prefixes with
                    // a kind recorded are used.
                    foreach (ObjectId id in ms)
                    {
                        Entity ent = null;
                        try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { }
                        if (ent == null) continue;
                        string layer = "";
                        try { layer = ent.Layer; } catch { }
                        if (!IsPackLayerName(layer)) continue;      // 只认本族图层

                        int step, layerIdx, kind;
                        string code;
                        if (!TryReadPackMeta(ent, out step, out layerIdx, out kind, out code))
                            continue;                                // 没打标记 = 步号未知
                        if (kind < 0) continue;                      // 缺种类不靠名字猜

                        Extents3d ext;
                        // A solid whose extents cannot be read gives no size and is skipped
                        // instead of failing the whole scan.
                        try { ext = ent.GeometricExtents; } catch { continue; }   // 退化实体量不出盒子
                        if (!boxes.TryGetValue(step, out var list))
                        {
                            list = new();
                            boxes[step] = list;
                        }
                        // Each entry stores its world extents size and min corner. The sizes are
                        // axis-aligned, so the spec later reads the bounding box, not any inner
                        // geometry.
                        list.Add((kind, layerIdx, code ?? "",
                                  ext.MaxPoint.X - ext.MinPoint.X,
                                  ext.MaxPoint.Y - ext.MinPoint.Y,
                                  ext.MaxPoint.Z - ext.MinPoint.Z,
                                  ext.MinPoint.X, ext.MinPoint.Y, ext.MinPoint.Z));
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n读取图上已有包装实体失败：" + ex.Message);
                return false;
            }
            // An empty result returns false so the BOM command falls back to picking panels and
            // recomputing.
            if (boxes.Count == 0) return false;

            // ② 取步号最大的那一箱
            int bestStep = 0;
            // The largest step is chosen. After a step run this is the sealed box (nLayers + 1).
            // After a box or edit run everything is step 0. Solids from different prefixes that
            // share the chosen step all go into one list.
            foreach (int step in boxes.Keys)
                if (step > bestStep) bestStep = step;
            var best = boxes[bestStep];
            if (best.Count == 0) return false;

            // The overall extents of the chosen step give the outer size. Block coordinates are
            // then re-based on that min corner, so they are box-relative like a freshly built
            // Box3D.
            double gx0 = double.MaxValue, gy0 = double.MaxValue, gz0 = double.MaxValue;
            double gx1 = double.MinValue, gy1 = double.MinValue, gz1 = double.MinValue;
            foreach (var t in best)
            {
                gx0 = Math.Min(gx0, t.X);
                gy0 = Math.Min(gy0, t.Y);
                gz0 = Math.Min(gz0, t.Z);
                gx1 = Math.Max(gx1, t.X + t.W);
                gy1 = Math.Max(gy1, t.Y + t.D);
                gz1 = Math.Max(gz1, t.Z + t.H);
            }

            // WallThk starts at 0 so the first positive carton dimension sets it.
            var b3 = new PackModel3D.Box3D();
            b3.OuterL = gx1 - gx0;
            b3.OuterW = gy1 - gy0;
            b3.OuterH = gz1 - gz0;
            b3.WallThk = 0;
            foreach (var t in best)
            {
                PackModel3D.Kind k = (PackModel3D.Kind)t.Kind;
                b3.Blocks.Add(new PackModel3D.Block
                {
                    Kind = k,
                    X = t.X - gx0,
                    Y = t.Y - gy0,
                    Z = t.Z - gz0,
                    DX = t.W,
                    DY = t.D,
                    DZ = t.H,
                    Code = t.Code,
                    Name = PackNameOf(k),
                    LayerIndex = t.Layer,
                    Spec = SpecOfExtents(t.W, t.D, t.H)
                });
                // The wall thickness is the smallest extents dimension over 0.01 found on any
                // carton solid. A carton panel measuring 1210×5×610 gives 5.
                if (k == PackModel3D.Kind.Carton)
                {
                    double thin = Math.Min(t.W, Math.Min(t.D, t.H));
                    if (thin > 0.01 && (b3.WallThk <= 0 || thin < b3.WallThk))
                        b3.WallThk = thin;
                }
            }
            // If no carton dimension was usable, the wall thickness defaults to 5 mm.
            if (b3.WallThk <= 0) b3.WallThk = 5.0;
            box = b3;
            return true;
        }

        /// <summary>
        /// Excel 存到哪里：一次性 SaveFileDialog，初始目录 = 上次导出清单所在目录；
        /// 选好后把新目录记回偏好。取消 / 出错 ⇒ ""。
        /// </summary>
        private static string AskPackXlsxPath()
        {
            // The suggested file name carries today's date as yyyyMMdd. OverwritePrompt asks
            // before replacing an existing file.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "包材清单存到哪里",
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                FileName = "包材清单_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx",
                OverwritePrompt = true
            };
            try
            {
                // The last export folder is used only if it still exists. Otherwise the dialog
                // keeps its own default folder.
                var pf = PreferencesService.Current;
                if (pf != null && !string.IsNullOrEmpty(pf.BomExportLastDir)
                    && System.IO.Directory.Exists(pf.BomExportLastDir))
                    dlg.InitialDirectory = pf.BomExportLastDir;
            }
            catch { }
            // ShowDialog returns a nullable bool. Any value other than true, or an exception,
            // means no path and an empty string.
            try { if (dlg.ShowDialog() != true) return ""; }
            catch { return ""; }

            var chosen = dlg.FileName;
            try
            {
                var pf = PreferencesService.Current;
                if (pf != null)
                {
                    // The chosen folder is saved to preferences only when it can be taken from the
                    // path. A failed save is ignored and the path is still returned.
                    string d = System.IO.Path.GetDirectoryName(chosen);
                    if (!string.IsNullOrEmpty(d)) { pf.BomExportLastDir = d; PreferencesService.Save(); }
                }
            }
            catch { }
            return chosen;
        }

        /// <summary>命令：包材清单 —— 先从图上已有成果取，没有再框选重算；可画到图上、导出 Excel 或两者都出。</summary>
        [CommandMethod("PELTAREN_PACK_BOM", CommandFlags.Modal)]
        public void PackMaterialList()
        {
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            PackMaterialListCore(doc);
        }

        /// <summary>包材清单的主体（授权检查之后）。</summary>
        public void PackMaterialListCore(Document doc)
        {

            Database db = doc.Database;
            Editor ed = doc.Editor;

            ed.WriteMessage("\n[包材清单] 开始。");

            PackModel3D.Box3D box = null;
            // The drawing's existing result is tried first. If that fails, including after a read
            // error it has already reported, the command picks panels and recomputes through
            // PreparePack.
            if (TryLoadPackBoxFromDrawing(db, ed, out box))
            {
                ed.WriteMessage($"\n从图上**已有包装成果**提取（步号最大的那一箱，不再框选）：{box.Blocks.Count} 个包材实体，外廓 {box.OuterL:0.#}×{box.OuterW:0.#}×{box.OuterH:0.#} mm。");
            }
            else
            {
                ed.WriteMessage("\n图上没有找到包装成果（先跑一次「三维整箱」或「三维分步」就不用框选了） ⇒ 这次退回框选板件从头算一遍。");
                Dictionary<string, ObjectId> samples;
                PackLayout.Options opt; PackLayout.Result r;
                if (!PreparePack(db, ed, out samples, out opt, out r, out box)) return;
            }

            List<BomRow> rows = BuildPackRows(box);
            if (rows.Count == 0)
            {
                ed.WriteMessage("\n没有算出任何包装材料，已中止。");
                return;
            }

            ed.WriteMessage("\n══════════ 包材清单 ══════════");
            int pieces = 0;
            foreach (BomRow row in rows)
            {
                pieces += row.Count;
                // Each row is printed with fixed column widths. The EdgeBand field holds the layer
                // text set in BuildPackRows.
                ed.WriteMessage(string.Format("\n  {0,-12} {1,-14} {2,-20} {3,-10} ×{4}", row.Name, row.Material, row.Spec, row.EdgeBand, row.Count));
            }
            ed.WriteMessage($"\n  合计 {rows.Count} 行 / {pieces} 件");
            ed.WriteMessage("\n  （填充泡沫的「第几层」在『所在层』一列；通高包材显示『全箱』。）");

            // AllowNone lets Enter through with a None status. The code below turns every result
            // other than a non-empty OK into "B", so Enter outputs both.
            var pko = new PromptKeywordOptions("\n包材清单怎么出？[画到图上(H)/导出Excel(X)/两个都出(B)]") { AllowNone = true };
            pko.Keywords.Add("H");
            pko.Keywords.Add("X");
            pko.Keywords.Add("B");
            pko.Keywords.Default = "B";
            PromptResult pkr = ed.GetKeywords(pko);
            // Only Esc stops the command. The list has already been printed to the command line.
            if (pkr.Status == PromptStatus.Cancel)
            {
                ed.WriteMessage("\n已取消（清单已在上面列出）。");
                return;
            }
            // The keyword is upper-cased before comparison. "h" or "H" picks the drawing only, "X"
            // Excel only, and "B" both.
            string pick = (pkr.Status == PromptStatus.OK && !string.IsNullOrEmpty(pkr.StringResult))
                ? pkr.StringResult.ToUpperInvariant() : "B";
            bool toDwg = pick == "H" || pick == "B";
            bool toXlsx = pick == "X" || pick == "B";

            // The header, date and headings are built once and shared by the drawn table and the
            // Excel file.
            BomHeaderData header = BomHeaderEntry.LoadFresh(db);
            string today = BomExportService.TodayText();
            string[] heads = BomExportService.PackHeaders();
            var done = new List<string>();

            try
            {
                // The width is measured only for the advice message. A failure skips the message
                // and nothing else.
                double w = BomExportService.MeasureTableWidth(rows, heads);
                ed.WriteMessage($"\n  表格宽度 {w:0.#} mm（列宽按内容自适应，未设上下限）—— 太长就往图里挪一挪，或把备注写短些。");
            }
            catch { }

            if (toDwg)
            {
                // Focus goes to the drawing window before GetPoint, so the point can be picked
                // right after the keyword prompt.
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                var ppo = new PromptPointOptions("\n点一下包材清单的左上角位置（Esc = 这次不画表）: ") { AllowNone = true };
                PromptPointResult ppr = ed.GetPoint(ppo);
                if (ppr.Status == PromptStatus.OK)
                {
                    // The new table is drawn first. Its ids are passed as the keep set, so
                    // removing older exported tables leaves the new one in place.
                    HashSet<ObjectId> keep = BomExportService.DrawTable(db, ppr.Value, rows, header, today, heads, PackBomTitle);
                    int removed = BomExportService.RemoveExistingTables(db, keep);
                    done.Add($"已画到图上：{rows.Count} 行 + 合计行");
                    if (removed > 0) done.Add($"顺手清掉上一次导出的 {removed} 个图元");
                }
                else
                {
                    done.Add("画表已跳过（没点插入点）");
                }
            }

            if (toXlsx)
            {
                // An empty path from the save dialog skips Excel and notes it in the summary.
                string path = AskPackXlsxPath();
                if (string.IsNullOrEmpty(path))
                {
                    done.Add("Excel 已跳过（没选路径）");
                }
                else
                {
                    try
                    {
                        // Write errors are caught and reported in the summary, so a failed file
                        // does not undo a table already drawn.
                        BomExportService.WriteXlsx(path, rows, header, today, heads, PackBomTitle);
                        done.Add("Excel 已存：" + path);
                    }
                    catch (System.Exception ex)
                    {
                        done.Add("! Excel 写出失败：" + ex.Message);
                    }
                }
            }

            ed.WriteMessage("\n══════════ 完成 ══════════");
            foreach (string s in done) ed.WriteMessage("\n  " + s);
            ed.WriteMessage("\n[包材清单] 完成。");
        }

        #endregion

        #region 包装步骤线稿（PELTAREN_PACK_LINE）—— 图上已有的 3D 压平成线稿

        //
        // 图上已有的 3D 成果（BOX / FOAM / BOARD / PAD / GAP / CORNER / EVA / HW）原样保留 ——
        // 线稿 = 把「第 0 步空箱 + 第 1…N 步」每一步 SOLPROF 出来，压平、重新排版，
        // 西南等轴测一行、正俯视一行，带编号、泡沫 / 板件 / 包材小表和可选填充。
        //
        // 唯一输入源是图上已有的、带 PackMeta 标记的包装实体；本命令不框选、不重新排布。
        // 图上没成果 ⇒ 提示「先跑一次三维整箱/分步」并中止。
        //
        // SOLPROF 只能在布局里、且已进视口（CVPORT ≠ 1）时运行。
        //

        [CommandMethod("PELTAREN_PACK_LINE", CommandFlags.Modal)]
        public void PackStepsLineArt()
        {
            // Like the other commands, this needs an active document and ExpiryGuard approval
            // before the work starts.
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            PackStepsLineArtCore(doc);
        }

        /// <summary>步骤线稿的主体（授权检查之后）。</summary>
        public void PackStepsLineArtCore(Document doc)
        {

            Database db = doc.Database;
            Editor ed = doc.Editor;

            string space; bool inViewport;
            // SpaceAllowsLineArt reports the current layout name and whether a viewport is active.
            // The command stops before touching the drawing unless SOLPROF can run.
            if (!StepLineArt.SpaceAllowsLineArt(out space, out inViewport))
            {
                ed.WriteMessage("\n没有出线稿 —— " + (StepLineArt.IsModelSpace(space) ? "现在在【模型】空间，SOLPROF 跑不了。" : "已经在布局【" + space + "】，但还没进视口。"));
                ed.WriteMessage("\n  证据：布局 = " + space + (StepLineArt.IsModelSpace(space) ? "" : "，CVPORT = 1（还在纸空间）"));
                ed.WriteMessage("\n  这是 CAD 自己的规矩：SOLPROF 只能在布局里、而且要先双击进视口（MSPACE）。");
                ed.WriteMessage("\n  你要做的：① 切到一个布局  ② 双击布局里的视口（状态栏出现 MSPACE）  ③ 再点一次「步骤线稿」。");
                ed.WriteMessage("\n  图上的东西一个字节都没动。");
                return;
            }

            ed.WriteMessage("\n[包装步骤线稿] 开始 —— 出「西南等轴测 + 正俯视」两套。");

            // The three lists are indexed by position in ascending step order, not by the step
            // number itself. Index s is the s-th distinct step found, which equals the step number
            // when the steps run 0..N without gaps.
            var stepIds = new List<List<ObjectId>>();      // 每一步的实体
            var stepTagged = new List<List<PackRec>>();    // 每一步带编号的实体
            var stepAll = new List<List<PackRec>>();       // 每一步全部实体
            var centers = new List<Point3d>();
            var radii = new List<double>();
            int lastStep = 0;
            int total = 0;
            int untagged = 0;

            // ① 按步号收集图上已有的 3D 成果
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    var idsBy = new SortedDictionary<int, List<ObjectId>>();
                    var taggedBy = new SortedDictionary<int, List<PackRec>>();
                    var allBy = new SortedDictionary<int, List<PackRec>>();
                    foreach (ObjectId id in ms)
                    {
                        Entity ent = null;
                        try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { }
                        if (ent == null) continue;
                        string layer = "";
                        try { layer = ent.Layer; } catch { }
                        if (!IsPackLayerName(layer)) continue;

                        int step, layerIdx, kind;
                        string code, spec;
                        // Solids on pack layers without PackMeta are counted and left out of every
                        // step.
                        if (!TryReadPackMeta(ent, out step, out layerIdx, out kind, out code, out spec))
                        {
                            untagged++;
                            continue;
                        }
                        // The first time a step number appears, all three lists for it are created
                        // together, so the later lookups by kv.Key cannot miss.
                        if (!idsBy.ContainsKey(step))
                        {
                            idsBy[step] = new List<ObjectId>();
                            taggedBy[step] = new List<PackRec>();
                            allBy[step] = new List<PackRec>();
                        }
                        // The id is added before extents are read. A solid whose extents fail
                        // stays in the SOLPROF group but has no record for labels or tables.
                        idsBy[step].Add(id);
                        try
                        {
                            Extents3d ext = ent.GeometricExtents;
                            // Each record keeps the world extents centre and size. Centres are
                            // later transformed by the flatten matrix to place labels.
                            PackRec rec = (code ?? "", kind,
                                           new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2.0,
                                                       (ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0,
                                                       (ext.MinPoint.Z + ext.MaxPoint.Z) / 2.0),
                                           layerIdx,
                                           ext.MaxPoint.X - ext.MinPoint.X,
                                           ext.MaxPoint.Y - ext.MinPoint.Y,
                                           ext.MaxPoint.Z - ext.MinPoint.Z,
                                           spec ?? "");
                            allBy[step].Add(rec);
                            // Only records with a code join the tagged list, which drives
                            // numbering, tables and labels.
                            if (!string.IsNullOrEmpty(code)) taggedBy[step].Add(rec);
                        }
                        catch { }
                    }
                    // SortedDictionary enumerates steps in ascending order, so stepIds[0] is the
                    // lowest step.
                    foreach (var kv in idsBy)
                    {
                        stepIds.Add(kv.Value);
                        stepTagged.Add(taggedBy[kv.Key]);
                        stepAll.Add(allBy[kv.Key]);
                        total += kv.Value.Count;
                    }
                    // lastStep is the last index, one less than the number of steps found.
                    lastStep = stepIds.Count - 1;
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n读取图上已有包装实体失败：" + ex.Message);
                return;
            }

            if (total == 0)
            {
                ed.WriteMessage("\n没有找到可用的 3D 包装成果 —— 请先跑一次「三维整箱」或「三维分步」，再来出步骤线稿。");
                ed.WriteMessage("\n  （本命令**不再**重新框选、也不再自己造箱子：线稿永远从图上**已有的**那套 3D 提取。）");
                ed.WriteMessage("\n  图上的东西一个字节都没动。");
                return;
            }
            ed.WriteMessage($"\n从图上已有成果提取：{total} 个实体、分 {stepIds.Count} 步{(untagged > 0 ? $"（另有 {untagged} 个在该族图层上但没标记的实体，已跳过）" : "")}。");

            // ② 清掉上一轮线稿，量每一步的包围盒（定视角用）
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The previous line art is erased and committed before SOLPROF runs. A later
                    // abort leaves no old line art behind.
                    Commands3D.EraseLayerEntities(db, tr, LY_PLINE);
                    Commands3D.EraseLayerEntities(db, tr, LY_PLINETXT);
                    foreach (List<ObjectId> ids in stepIds)
                    {
                        // A per-step bounding box sets each view's centre and zoom, so every step
                        // is framed on its own box.
                        double x0 = double.MaxValue, x1 = double.MinValue;
                        double y0 = double.MaxValue, y1 = double.MinValue;
                        double z0 = double.MaxValue, z1 = double.MinValue;
                        bool any = false;
                        foreach (ObjectId id in ids)
                        {
                            try
                            {
                                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                                if (ent == null) continue;
                                Extents3d ext = ent.GeometricExtents;
                                x0 = Math.Min(x0, ext.MinPoint.X);
                                x1 = Math.Max(x1, ext.MaxPoint.X);
                                y0 = Math.Min(y0, ext.MinPoint.Y);
                                y1 = Math.Max(y1, ext.MaxPoint.Y);
                                z0 = Math.Min(z0, ext.MinPoint.Z);
                                z1 = Math.Max(z1, ext.MaxPoint.Z);
                                any = true;
                            }
                            catch { }
                        }
                        // A step whose extents could not be read gets a zero box at the origin, so
                        // its centre and radius are still defined.
                        if (!any) x0 = x1 = y0 = y1 = z0 = z1 = 0.0;
                        centers.Add(new Point3d((x0 + x1) / 2.0, (y0 + y1) / 2.0, (z0 + z1) / 2.0));
                        // The radius is the half-diagonal × 2.5. For a 1200×800×600 box that is
                        // sqrt(600² + 400² + 300²) ≈ 781, so about 1953.
                        radii.Add(Math.Sqrt(Math.Pow((x1 - x0) / 2.0, 2) + Math.Pow((y1 - y0) / 2.0, 2) + Math.Pow((z1 - z0) / 2.0, 2)) * 2.5);
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n量包围盒 / 清旧线稿失败：" + ex.Message);
                return;
            }

            // ③ 两个视角 × 每一步：设视角 → SOLPROF
            string[] viewNames = { "西南等轴测", "正俯视" };
            // View 0 looks from (-1, -1, 1), the southwest isometric. View 1 looks straight down
            // along +Z, the top view.
            Vector3d[] viewDirs = { new Vector3d(-1, -1, 1).GetNormal(), new Vector3d(0, 0, 1).GetNormal() };
            var profiles = new List<List<List<ObjectId>>>();
            int misses = 0;
            for (int vi = 0; vi < viewDirs.Length; vi++)
            {
                var perStep = new List<List<ObjectId>>();
                ed.WriteMessage("\n── " + viewNames[vi] + " ──");
                for (int s = 0; s <= lastStep; s++)
                {
                    // When setting the view fails, an empty list is added so profiles[vi][s] stays
                    // aligned with the step index.
                    if (!CommandsPanelIso.SetViewDirection(ed, centers[s], viewDirs[vi], radii[s]))
                    {
                        ed.WriteMessage($"\n  ! 第 {s} 步设视角失败，跳过。");
                        perStep.Add(new List<ObjectId>());
                        misses++;
                        continue;
                    }
                    // SOLPROF runs on exactly the solids of step s under the current view. The
                    // returned ids are the profile objects it produced.
                    List<ObjectId> got = CommandsPanelIso.SolprofGroup(ed, stepIds[s]);
                    if (got.Count == 0) misses++;
                    perStep.Add(got);
                    ed.WriteMessage($"\n  [{s + 1}/{lastStep + 1}] 第 {s} 步 → {got.Count} 个线稿块");
                }
                profiles.Add(perStep);
            }
            // The implied selection is cleared so the profiles are not left selected when the
            // command ends.
            try { ed.SetImpliedSelection(new ObjectId[0]); } catch { }

            int made = 0;
            foreach (var perView in profiles)
                foreach (var grp in perView) made += grp.Count;
            // With nothing produced the command stops. The old line art was already erased in the
            // committed transaction above.
            if (made == 0)
            {
                ed.WriteMessage("\n❌ 一张线稿都没产出。请确认：① 已在布局视口内（MSPACE）② 箱体在视口可见范围内。");
                return;
            }
            if (misses > 0) ed.WriteMessage($"\n（{misses} 次没产出线稿，已跳过）");

            int filled = 0, fillFailed = 0, covered = 0;
            var fillIds = new List<ObjectId>();
            ViewsFlatSettings.Load();

            // ④ 压平、排版、写编号 / 小表 / 引线 / 填充
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // A null model space id aborts inside the transaction. Nothing is committed.
                    ObjectId msId = CommandsPanelIso.ModelSpaceId(db, tr);
                    if (msId.IsNull)
                    {
                        ed.WriteMessage("\n取模型空间失败，已中止。");
                        return;
                    }
                    var ms = (BlockTableRecord)tr.GetObject(msId, OpenMode.ForWrite);
                    ObjectId lyLine = EnsureLayer(db, tr, LY_PLINE, C_BLUE);
                    ObjectId lyTxt = EnsureLayer(db, tr, LY_PLINETXT, C_GRAY);
                    ObjectId cnStyle = ObjectId.Null;
                    try { cnStyle = CommandsAutoHole.CreateCnStyle(db, tr); } catch { }
                    if (cnStyle == ObjectId.Null)
                        ed.WriteMessage("\n  ! 未取到中文字样式，步骤线稿的编号「泡沫N」与标题会显示成问号。");

                    double contentBottom, contentMidX; bool hasContent;
                    // The bottom and middle X of the existing content anchor the grid below it.
                    // Without content the grid is centred on X 0 below Y 0.
                    CommandsPanelIso.TryGetContentExtents(db, tr, out contentBottom, out contentMidX, out hasContent);

                    // 每一张：视角 / 步号 / 线稿块 / 压平矩阵 / 中心 / 宽高 / 压平后的 Z 回零量
                    var cells = new List<(int View, int Step, List<ObjectId> Ids, Matrix3d Flat,
                                          double Cx, double Cy, double W, double H, double Dz)>();
                    // Each view gets its own axes and flatten matrix. FlattenGroup changes the
                    // profile geometry, and the extents are read after flattening.
                    for (int vi = 0; vi < viewDirs.Length; vi++)
                    {
                        Vector3d xAx, yAx;
                        CommandsViewsFlat.ViewAxes(viewDirs[vi], out xAx, out yAx);
                        Matrix3d flat = CommandsPanelIso.FlattenMatrix(xAx, yAx, viewDirs[vi]);
                        for (int s = 0; s <= lastStep; s++)
                        {
                            List<ObjectId> grp = profiles[vi][s];
                            if (grp == null || grp.Count == 0) continue;
                            CommandsPanelIso.FlattenGroup(tr, grp, xAx, yAx, viewDirs[vi]);
                            Extents3d ge;
                            if (!CommandsPanelIso.TryGetGroupExtents(tr, grp, out ge)) continue;
                            // Dz is the negated mid Z of the flattened group, so MoveGroup brings
                            // the sheet back to Z 0.
                            cells.Add((vi, s, grp, flat,
                                       (ge.MinPoint.X + ge.MaxPoint.X) / 2.0,
                                       (ge.MinPoint.Y + ge.MaxPoint.Y) / 2.0,
                                       ge.MaxPoint.X - ge.MinPoint.X,
                                       ge.MaxPoint.Y - ge.MinPoint.Y,
                                       -(ge.MinPoint.Z + ge.MaxPoint.Z) / 2.0));
                        }
                    }
                    if (cells.Count == 0)
                    {
                        ed.WriteMessage("\n线稿转平后无有效图幅，已中止。");
                        return;
                    }

                    // multiStep is true with two or more steps. A single step (box or edit output)
                    // treats every part as new.
                    bool multiStep = lastStep >= 1;
                    // 第 m 步里看得见这一件吗：通高件 + 已装的层；箱面泡沫只在最后一步
                    Func<int, int, int, bool> shownAt = (li, kindNo, m) =>
                        (li == 0 || li <= m) && (kindNo != (int)PackModel3D.Kind.TopFoam || m >= lastStep);

                    // 板件编号：每一步按 层号 → 从上到下 → 从左到右 编 1、2、3…
                    var boardNo = new List<Dictionary<PackRec, int>>();
                    // The short side of every visible board, across all steps, is collected so the
                    // tag height can come from the median.
                    var boardShort = new List<double>();
                    for (int s = 0; s <= lastStep; s++)
                    {
                        var boards = new List<PackRec>();
                        foreach (var t in stepTagged[s])
                        {
                            if (t.Kind == (int)PackModel3D.Kind.Board && shownAt(t.Layer, t.Kind, s))
                            {
                                boards.Add(t);
                                boardShort.Add(Math.Min(t.DX, t.DY));
                            }
                        }
                        // Boards are numbered by layer ascending, then top to bottom by Y, then
                        // left to right by X. In one layer, boards at (0, 500) and (300, 500) get
                        // 1 and 2, and one at (0, 100) gets 3.
                        boards.Sort((r1, r2) =>
                        {
                            int c = r1.Layer.CompareTo(r2.Layer);
                            if (c != 0) return c;
                            c = r2.Center.Y.CompareTo(r1.Center.Y);
                            if (c != 0) return c;
                            return r1.Center.X.CompareTo(r2.Center.X);
                        });
                        var numbers = new Dictionary<PackRec, int>();
                        // PackRec is a value tuple, so dictionary keys compare by value. Two
                        // identical records share the first number assigned.
                        for (int x = 0; x < boards.Count; x++)
                            if (!numbers.ContainsKey(boards[x])) numbers[boards[x]] = x + 1;
                        boardNo.Add(numbers);
                    }

                    // 每一步新放进去的泡沫：泡沫号 / 规格 / 件数
                    var foamRows = new List<List<(int No, string Spec, int Qty)>>();
                    // Only foam new to step s is counted: visible at s and not at s - 1. At s = 0,
                    // shownAt(…, -1) still holds for layer-0 parts, so step 0's foam list stays
                    // empty when multiStep is true. Its table comes from BuildPackMatRows instead.
                    for (int s = 0; s <= lastStep; s++)
                    {
                        var qty = new Dictionary<int, int>();
                        var specOf = new Dictionary<int, string>();
                        var order = new List<int>();
                        foreach (var t in stepTagged[s])
                        {
                            if (!PackModel3D.IsFoamKind((PackModel3D.Kind)t.Kind) || !shownAt(t.Layer, t.Kind, s)) continue;
                            if (multiStep && shownAt(t.Layer, t.Kind, s - 1)) continue;
                            // Only codes of the form foam + number (泡沫N) are counted. Pieces are
                            // grouped by N, with the spec from the first piece and a running
                            // count.
                            int no = FoamNoOf(t.Code);
                            if (no <= 0) continue;
                            if (!qty.ContainsKey(no))
                            {
                                qty[no] = 0;
                                specOf[no] = SpecOfExtents(t.DX, t.DY, t.DZ);
                                order.Add(no);
                            }
                            qty[no]++;
                        }
                        // Foam rows are sorted by number, so "泡沫2" comes before "泡沫10".
                        order.Sort();
                        var list = new List<(int No, string Spec, int Qty)>();
                        foreach (int no in order) list.Add((no, specOf[no], qty[no]));
                        foamRows.Add(list);
                    }
                    int maxFoamRows = 0;
                    foreach (var fr in foamRows) maxFoamRows = Math.Max(maxFoamRows, fr.Count);

                    // 每一步新放进去的板件：编号 / 规格
                    var boardRows = new List<List<(int No, string Spec)>>();
                    // The board rows list each newly placed board's number and spec once per step,
                    // sorted by number.
                    for (int s = 0; s <= lastStep; s++)
                    {
                        var list = new List<(int No, string Spec)>();
                        var seen = new HashSet<int>();
                        foreach (var t in stepTagged[s])
                        {
                            if (t.Kind != (int)PackModel3D.Kind.Board || !shownAt(t.Layer, t.Kind, s)) continue;
                            if (multiStep && shownAt(t.Layer, t.Kind, s - 1)) continue;
                            int no = 0;
                            boardNo[s].TryGetValue(t, out no);
                            if (no > 0 && seen.Add(no))
                                list.Add((no, SpecOfExtents(t.DX, t.DY, t.DZ)));
                        }
                        list.Sort((r1, r2) => r1.No.CompareTo(r2.No));
                        boardRows.Add(list);
                    }
                    int maxBoardRows = 0;
                    foreach (var br in boardRows) maxBoardRows = Math.Max(maxBoardRows, br.Count);

                    // 第 0 步下面的包材表
                    bool showMat = multiStep;
                    // The material table is built only for multi-step output, from everything in
                    // the first step, which is the empty box.
                    var matRows = showMat ? BuildPackMatRows(stepAll.Count > 0 ? stepAll[0] : null)
                                          : new List<(string Name, string Spec, int Qty)>();
                    int matCount = matRows.Count;

                    // 排版尺度
                    double cellW = 0, cellH = 0;
                    // Every cell uses the largest flattened width and height, so all sheets share
                    // one grid pitch.
                    foreach (var cell in cells)
                    {
                        cellW = Math.Max(cellW, cell.W);
                        cellH = Math.Max(cellH, cell.H);
                    }
                    // Worked example with cell 1000×750: diagonal 1250, colGap 650, rowGap 218.75,
                    // lead 375. The title is clamp(1000 × 0.055, 25, 110) = 55 and the text 34.1.
                    // lineStep is 58.65 and titleDrop 137.5.
                    double diag = Math.Sqrt(cellW * cellW + cellH * cellH);
                    double colGap = Math.Max(50.0, diag * ColGapK);
                    double rowGap = Math.Max(80.0, diag * RowGapK);
                    double lead = Math.Max(200.0, diag * LineLeadK);
                    double titleH = Math.Max(25.0, Math.Min(110.0, Math.Max(cellW, cellH) * 0.055));
                    double textH = titleH * 0.62;
                    double boardTagH = Math.Min(textH, 25.0);
                    if (boardShort.Count > 0)
                    {
                        boardShort.Sort();
                        // The tag height is a quarter of the median board short side, clamped to
                        // 12..70. A median of 300 gives 75, held at 70. A median of 40 gives 10,
                        // raised to 12.
                        boardTagH = Math.Max(12.0, Math.Min(70.0, boardShort[boardShort.Count / 2] * 0.25));
                    }
                    double lineStep = textH * 1.72;
                    double titleDrop = titleH * TitleDropK;
                    double headGap = lineStep * Q2DetailK;
                    double blockGap = lineStep * 0.9;
                    // tableH reserves room below each sheet for the tallest material, foam and
                    // board lists of any step, so the rows line up.
                    double tableH = titleDrop + titleH
                        + (matCount > 0 ? titleH * 0.75 + headGap + Math.Max(0, matCount - 1) * lineStep + textH : 0.0)
                        + (maxFoamRows > 0 ? titleH * 0.75 + headGap + Math.Max(0, maxFoamRows - 1) * lineStep + textH : 0.0)
                        + (maxBoardRows > 0 ? (maxFoamRows > 0 ? blockGap : 0.0) + titleH * 0.75 + headGap + Math.Max(0, maxBoardRows - 1) * lineStep + textH : 0.0);
                    // pitchY stacks a sheet, its row gap and its table height. View 0 fills the
                    // upper row and view 1 the lower one.
                    double pitchX = cellW + colGap;
                    double pitchY = cellH + rowGap + tableH;
                    // The grid is centred on the content: with pitchX 1650 and 4 steps, the first
                    // column starts at midX − 3300.
                    double startX = hasContent ? contentMidX - pitchX * (lastStep + 1) / 2.0 : -pitchX * (lastStep + 1) / 2.0;
                    double startY = hasContent ? contentBottom - lead : -lead;

                    // 包材填充（偏好里开了才填）
                    bool fillOn = false;
                    // Fill settings are keyed by kind number. Kinds without an entry, such as
                    // boards, carton and hardware, are never filled.
                    var fills = new Dictionary<int, (string Pat, double Scale, double Angle)>();
                    try
                    {
                        var pf = PreferencesService.Current;
                        if (pf != null && pf.PackFillOn)
                        {
                            fillOn = true;
                            fills[(int)PackModel3D.Kind.Corner] = (pf.PackFillCorner, pf.PackFillCornerScale, pf.PackFillCornerAngle);
                            fills[(int)PackModel3D.Kind.Eva] = (pf.PackFillEva, pf.PackFillEvaScale, pf.PackFillEvaAngle);
                            foreach (int fk in new[] { (int)PackModel3D.Kind.BottomFoam, (int)PackModel3D.Kind.SideFoam,
                                                       (int)PackModel3D.Kind.TopFoam, (int)PackModel3D.Kind.PadFoam,
                                                       (int)PackModel3D.Kind.GapFoam })
                                fills[fk] = (pf.PackFillFoam, pf.PackFillFoamScale, pf.PackFillFoamAngle);
                        }
                    }
                    catch { }

                    int placed = 0;
                    foreach (var cell in cells)
                    {
                        // The column comes from the step and the row from the view. Adding tableH
                        // / 2 lifts the sheet centre so its table fits below within the same row.
                        double cx = startX + cell.Step * pitchX + pitchX / 2.0;
                        double cy = startY - cell.View * pitchY - pitchY / 2.0 + tableH / 2.0;
                        double dx = cx - cell.Cx;
                        double dy = cy - cell.Cy;
                        // The same dx and dy are reused below to shift label points and fill
                        // outlines computed from the 3D solids.
                        CommandsPanelIso.MoveGroup(tr, cell.Ids, dx, dy, cell.Dz);
                        // Profiles are moved onto the line layer one block reference at a time.
                        // Ids that are not block references are left on their own layer.
                        foreach (ObjectId id in cell.Ids)
                        {
                            try
                            {
                                var bref = tr.GetObject(id, OpenMode.ForWrite, false) as BlockReference;
                                if (bref != null) bref.LayerId = lyLine;
                            }
                            catch { }
                        }
                        placed++;

                        // 填充：被上层的件压住的不填
                        if (fillOn)
                        {
                            // Fills come from the step's original 3D solids, not the profiles. A
                            // solid is filled only when it is tagged, its kind has a pattern, it
                            // is visible in this step, and it is not mostly covered from above.
                            foreach (ObjectId id in stepIds[cell.Step])
                            {
                                Entity src = null;
                                try { src = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { }
                                int st, li, kindNo; string code;
                                if (src == null || !TryReadPackMeta(src, out st, out li, out kindNo, out code)
                                    || !fills.ContainsKey(kindNo) || !shownAt(li, kindNo, cell.Step)) continue;
                                if (IsCoveredAbove(tr, stepIds[cell.Step], id, src))
                                {
                                    covered++;
                                    continue;
                                }
                                var fs = fills[kindNo];
                                // The fill outline is the convex hull of the solid's bounding box
                                // projected with this view's flatten matrix, so it outlines the
                                // bounding box rather than any holes.
                                List<Point2d> hull = PackShapeHull(tr, id, cell.Flat, dx, dy);
                                ObjectId hid;
                                if (hull != null && AddPackFill(db, tr, ms, lyLine, fs.Pat, fs.Scale, fs.Angle, hull, out hid))
                                {
                                    filled++;
                                    fillIds.Add(hid);
                                }
                                else
                                {
                                    fillFailed++;
                                }
                            }
                        }

                        // 步骤标题
                        double top = cy - cellH / 2.0 - titleDrop;
                        try
                        {
                            // The step title is centred over the column, with its top edge at the
                            // computed top.
                            AddPackText(db, ms, tr, lyTxt, cnStyle,
                                        cell.Step == 0 ? "第 0 步 · 空箱" : "第 " + cell.Step + " 步",
                                        cx, top, titleH, TextVerticalMode.TextTop);
                        }
                        catch { }

                        // Tables and labels are written only when the Chinese text style exists.
                        // Without it only titles and fills appear.
                        if (cnStyle != ObjectId.Null)
                        {
                            // 包材表（第 0 步）或本步泡沫表
                            try
                            {
                                var foams = foamRows[cell.Step];
                                // Step 0 shows the material table when there is one. Every other
                                // step shows its new-foam table, if it has any.
                                if (showMat && cell.Step == 0 && matRows.Count > 0)
                                {
                                    int sum = 0;
                                    foreach (var mr in matRows) sum += mr.Qty;
                                    AddPackText(db, ms, tr, lyTxt, cnStyle, "包材 " + matRows.Count + " 类 · 共 " + sum + " 件",
                                                cx, top - titleH * 1.75, textH, TextVerticalMode.TextTop);
                                    // The cells are first placed at cx, then CenterColumns shifts
                                    // each column sideways so the block of columns is centred on
                                    // the sheet.
                                    var colName = new List<DBText>();
                                    var colSpec = new List<DBText>();
                                    var colQty = new List<DBText>();
                                    double y = top - titleH * 1.75 - headGap;
                                    foreach (var mr in matRows)
                                    {
                                        colName.Add(AddPackText(db, ms, tr, lyTxt, cnStyle, mr.Name, cx, y, textH, TextVerticalMode.TextTop));
                                        colSpec.Add(AddPackText(db, ms, tr, lyTxt, cnStyle, mr.Spec, cx, y, textH, TextVerticalMode.TextTop));
                                        colQty.Add(AddPackText(db, ms, tr, lyTxt, cnStyle, mr.Qty + " 件", cx, y, textH, TextVerticalMode.TextTop));
                                        y -= lineStep;
                                    }
                                    CenterColumns(cx, textH, colName, colSpec, colQty);
                                }
                                else if (foams.Count > 0)
                                {
                                    double left = cx - cellW / 2.0;
                                    int sum = 0;
                                    foreach (var fr in foams) sum += fr.Qty;
                                    AddPackText(db, ms, tr, lyTxt, cnStyle, "泡沫 " + foams.Count + " 款 · 共 " + sum + " 件",
                                                cx, top - titleH * 1.75, textH, TextVerticalMode.TextTop);
                                    var colNo = new List<DBText>();
                                    var colSpec = new List<DBText>();
                                    var colQty = new List<DBText>();
                                    double y = top - titleH * 1.75 - headGap;
                                    foreach (var fr in foams)
                                    {
                                        colNo.Add(AddPackText(db, ms, tr, lyTxt, cnStyle, "泡沫" + fr.No, left, y, textH, TextVerticalMode.TextTop));
                                        colSpec.Add(AddPackText(db, ms, tr, lyTxt, cnStyle, fr.Spec, left, y, textH, TextVerticalMode.TextTop));
                                        colQty.Add(AddPackText(db, ms, tr, lyTxt, cnStyle, fr.Qty + " 件", left, y, textH, TextVerticalMode.TextTop));
                                        y -= lineStep;
                                    }
                                    CenterColumns(cx, textH, colNo, colSpec, colQty);
                                }
                            }
                            catch { }

                            // 本步板件表（接在泡沫表下面）
                            try
                            {
                                var boards = boardRows[cell.Step];
                                if (boards.Count > 0)
                                {
                                    var foams = foamRows[cell.Step];
                                    // The board table starts below the foam table's last row plus
                                    // blockGap. Without foam it starts where the foam heading
                                    // would be.
                                    double y0 = foams.Count > 0
                                        ? top - titleH * 1.75 - headGap - Math.Max(0, foams.Count - 1) * lineStep - textH - blockGap
                                        : top - titleH * 1.75;
                                    AddPackText(db, ms, tr, lyTxt, cnStyle, "板件 " + boards.Count + " 件", cx, y0, textH, TextVerticalMode.TextTop);
                                    var colNo = new List<DBText>();
                                    var colSpec = new List<DBText>();
                                    double y = y0 - headGap;
                                    foreach (var bd in boards)
                                    {
                                        colNo.Add(AddPackText(db, ms, tr, lyTxt, cnStyle, bd.No.ToString(), cx, y, textH, TextVerticalMode.TextTop));
                                        colSpec.Add(AddPackText(db, ms, tr, lyTxt, cnStyle, bd.Spec, cx, y, textH, TextVerticalMode.TextTop));
                                        y -= lineStep;
                                    }
                                    CenterColumns(cx, textH, colNo, colSpec);
                                }
                            }
                            catch { }

                            // 图上的编号：板件带圈，泡沫 / 五金放不下就走引线
                            var leaders = new List<(string Label, double X, double Y, double H)>();
                            var boardPts = new List<(double X, double Y, double H, string Label)>();
                            // In the top view, new board positions are gathered first so foam and
                            // hardware labels can avoid their rings.
                            if (cell.View == 1)
                            {
                                foreach (var t in stepTagged[cell.Step])
                                {
                                    if (t.Kind != (int)PackModel3D.Kind.Board) continue;
                                    // A board is fresh when it is visible now and was not one step
                                    // earlier. With a single step every board is fresh.
                                    bool fresh = !multiStep || (shownAt(t.Layer, t.Kind, cell.Step) && !shownAt(t.Layer, t.Kind, cell.Step - 1));
                                    if (!fresh) continue;
                                    int no = 0;
                                    boardNo[cell.Step].TryGetValue(t, out no);
                                    if (no > 0)
                                    {
                                        Point3d p = t.Center.TransformBy(cell.Flat);
                                        boardPts.Add((p.X + dx, p.Y + dy, boardTagH, no.ToString()));
                                    }
                                }
                            }
                            foreach (var t in stepTagged[cell.Step])
                            {
                                bool isBoard = t.Kind == (int)PackModel3D.Kind.Board;
                                // Step 0 labels everything. In later steps only parts new to that
                                // step get labels.
                                bool fresh = !multiStep || cell.Step <= 0
                                             || (shownAt(t.Layer, t.Kind, cell.Step) && !shownAt(t.Layer, t.Kind, cell.Step - 1));
                                if (!fresh) continue;
                                // The top view labels only boards, foam and hardware. The carton,
                                // corners and EVA are labelled in the isometric row.
                                if (cell.View == 1 && !isBoard && !IsFoamKind(t.Kind) && t.Kind != (int)PackModel3D.Kind.Hardware) continue;
                                // Full-height fixed parts get no new labels after step 1.
                                if (!isBoard && IsFixedPackKind(t.Kind) && cell.Step > 1) continue;
                                try
                                {
                                    Point3d p = t.Center.TransformBy(cell.Flat);
                                    double h = isBoard ? boardTagH : textH;
                                    // Non-board labels in the isometric view are 15% taller than
                                    // the base text height.
                                    if (cell.View == 0 && !isBoard) h = textH * 1.15;
                                    string label = t.Code;
                                    if (isBoard)
                                    {
                                        int no = 0;
                                        boardNo[cell.Step].TryGetValue(t, out no);
                                        if (no > 0) label = no.ToString();
                                    }
                                    bool isFoam = IsFoamKind(t.Kind);
                                    bool isHw = t.Kind == (int)PackModel3D.Kind.Hardware;
                                    double px = p.X + dx, py = p.Y + dy;
                                    if (cell.View == 1 && (isFoam || isHw))
                                    {
                                        // A top-view foam or hardware label goes inside its block
                                        // when it fits and clears every board ring. Otherwise it
                                        // is collected for a leader.
                                        if (PackLabelFitsBox(label, h, t.DX, t.DY) && !PackLabelHitsBoard(label, h, px, py, boardPts))
                                            AddPackText(db, ms, tr, lyTxt, cnStyle, label, px, py, h, TextVerticalMode.TextVerticalMid);
                                        else
                                            leaders.Add((label, px, py, h));
                                        continue;
                                    }
                                    // In the isometric view foam and hardware always use leaders.
                                    if (isFoam || isHw)
                                    {
                                        leaders.Add((label, px, py, h));
                                        continue;
                                    }
                                    // Boards and any remaining kinds get a centred label, and
                                    // boards also get a ring.
                                    DBText tag = AddPackText(db, ms, tr, lyTxt, cnStyle, label, px, py, h, TextVerticalMode.TextVerticalMid);
                                    if (isBoard) AddBoardRing(db, ms, tr, lyTxt, tag, h);
                                }
                                catch { }
                            }
                            if (leaders.Count > 0)
                            {
                                // Leaders are split by whether the anchor is right or left of the
                                // cell centre. Each side gets its own Y spacing.
                                foreach (bool right in new[] { true, false })
                                {
                                    var side = new List<(string Label, double X, double Y, double H)>();
                                    foreach (var ld in leaders)
                                        if ((ld.X >= cx) == right) side.Add(ld);
                                    if (side.Count == 0) continue;
                                    // The Y values come back in the same order as side, so ys[x]
                                    // belongs to side[x].
                                    List<double> ys = AssignLeaderYs(side, cy, cellH);
                                    for (int x = 0; x < side.Count && x < ys.Count; x++)
                                        AddFoamLeader(db, ms, tr, lyTxt, cnStyle, side[x].Label, side[x].X, side[x].Y, ys[x], side[x].H, cx, cellW);
                                }
                            }
                        }
                    }

                    // 填充压到最底下，不挡线稿
                    if (fillIds.Count > 0)
                    {
                        try
                        {
                            // Moving the fills to the bottom of the draw order keeps profile lines
                            // and text drawn over the hatches.
                            var dot = tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite) as DrawOrderTable;
                            if (dot != null)
                            {
                                var coll = new ObjectIdCollection();
                                foreach (ObjectId fid in fillIds) coll.Add(fid);
                                dot.MoveToBottom(coll);
                            }
                        }
                        catch { }
                    }
                    tr.Commit();
                    ed.WriteMessage($"\n已压平排布 {placed} 张（{viewDirs.Length} 套 × 每套最多 {lastStep + 1} 张）。");
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n压平 / 排版失败：" + ex.Message);
                return;
            }

            try { ed.Regen(); } catch { }

            ed.WriteMessage("\n══════════ 包装步骤线稿 ══════════");
            // lastStep is printed as the layer count here, since steps 0..lastStep make lastStep +
            // 1 sheets per view.
            ed.WriteMessage($"\n  共 {lastStep} 层 ⇒ 每套 {lastStep + 1} 张，两套共 {(lastStep + 1) * 2} 张（西南等轴测一行、正俯视一行）。");
            ed.WriteMessage("\n  线稿在图层 PELTAREN_PACK_LINE；编号 / 标题在图层 PELTAREN_PACK_LINETXT。");
            if (filled > 0 || fillFailed > 0 || covered > 0)
                ed.WriteMessage($"\n  包材填充 {filled} 片{(covered > 0 ? $"（另有 {covered} 片被上层的件压住，按口径**故意不填**）" : "")}{(fillFailed > 0 ? $"（{fillFailed} 片没填上 —— 多半是图案名不在 acad.pat 里）" : "")}。");
            ed.WriteMessage("\n  排在既有图形下方，1:1 真实比例；线稿是块参照，可整体 MOVE，要编辑就 EXPLODE。");
            ed.WriteMessage("\n  图上的 3D 成果原样保留（一个都没动）—— 线稿是从它复制出来另压平的。");
            ed.WriteMessage("\n  重跑本命令会先清掉上一轮线稿，不会越跑越叠。");
            ed.WriteMessage("\n[包装步骤线稿] 完成。");

            // 几列文字并排、整体以 midX 居中，列距 = 字高 × 1.3
            static void CenterColumns(double midX, double h, params List<DBText>[] cols)
            {
                // Worked example with widths 100, 200 and 50 at h 30: the gap is 39 and the total
                // 428. The column centres land at mid − 164, mid + 25 and mid + 189.
                double gap = h * 1.3;
                var widths = new double[cols.Length];
                double totalW = gap * (cols.Length - 1);
                for (int c = 0; c < cols.Length; c++)
                {
                    widths[c] = MaxPackTextW(cols[c], h);
                    totalW += widths[c];
                }
                double x = midX - totalW / 2.0;
                for (int c = 0; c < cols.Length; c++)
                {
                    foreach (DBText t in cols[c]) MovePackTextX(t, x + widths[c] * 0.5);
                    x += widths[c] + gap;
                }
            }
        }

        /// <summary>
        /// Empty text returns null and adds nothing. Callers pass that null on to CenterColumns and
        /// AddBoardRing, which both accept it.
        /// </summary>
        private static DBText AddPackText(Database db, BlockTableRecord btr, Transaction tr, ObjectId lyTxt, ObjectId cnStyleId,
                                          string s, double x, double y, double h, TextVerticalMode vMode,
                                          TextHorizontalMode hMode = TextHorizontalMode.TextCenter)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var t = new DBText();
            t.SetDatabaseDefaults(db);
            t.TextStyleId = cnStyleId;
            t.TextString = s;
            t.Height = h;
            t.HorizontalMode = hMode;
            t.VerticalMode = vMode;
            // With non-left alignment the AlignmentPoint positions the text, so CenterColumns
            // later moves only that point.
            t.AlignmentPoint = new Point3d(x, y, 0);
            btr.AppendEntity(t);
            tr.AddNewlyCreatedDBObject(t, true);
            t.LayerId = lyTxt;
            return t;
        }

        /// <summary>文字实际宽度；量不出来就按字数估。</summary>
        private static double PackTextW(DBText tx, double h)
        {
            // Measured extents are preferred. If they are zero or unreadable, the width is
            // estimated from the character count.
            if (tx == null) return 0;
            try
            {
                Extents3d ext = tx.GeometricExtents;
                double w = ext.MaxPoint.X - ext.MinPoint.X;
                if (w > 1e-6) return w;
            }
            catch { }
            string s = "";
            try { s = tx.TextString ?? ""; } catch { }
            return PackTextWEstimate(s, h);
        }

        /// <summary>按字数估宽：半角 0.58 个字高，全角 1 个字高。</summary>
        private static double PackTextWEstimate(string s, double h)
        {
            // For example, "泡沫12" at h 10 gives 2 × 10 + 2 × 5.8 = 31.6.
            if (string.IsNullOrEmpty(s) || h <= 1e-9) return 0;
            double w = 0;
            foreach (char ch in s)
                w += (ch < 128 ? 0.58 : 1.0) * h;
            return w;
        }

        /// <summary>编号能不能直接写在这块里面（短边够字宽、也够字高 × Q2DetailK）。</summary>
        private static bool PackLabelFitsBox(string label, double h, double sideA, double sideB)
        {
            // The label must fit inside the short side with 5% spare and the short side must be at
            // least 1.6 text heights. "泡沫3" at h 10 is about 25.8 wide, so it needs a short side
            // of at least 27.1.
            double w = PackTextWEstimate(label, h);
            if (w <= 1e-9) return false;
            double shortSide = Math.Min(sideA, sideB);
            return shortSide >= w * 1.05 && shortSide >= h * Q2DetailK;
        }

        /// <summary>编号写在 (x, y) 会不会压到板件编号的圈。</summary>
        private static bool PackLabelHitsBoard(string label, double h, double x, double y, List<(double X, double Y, double H, string Label)> boardPts)
        {
            if (boardPts == null || boardPts.Count == 0) return false;
            double w = PackTextWEstimate(label, h);
            if (w <= 1e-9) return false;
            foreach (var c in boardPts)
            {
                // The ring radius repeats AddBoardRing's estimate: max(chars × 0.58 × H / 2, H /
                // 2) + 0.16H. For "12" at H 20 this is 11.6 + 3.2 = 14.8. The label half-width is
                // taken as width × TagK.
                double ring = Math.Max(Math.Max(1, c.Label.Length) * 0.58 * c.H * 0.5, c.H * 0.5) + c.H * 0.16;
                if (Math.Abs(x - c.X) < w * TagK + ring && Math.Abs(y - c.Y) < h * 0.5 + ring)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// MaxPackTextW returns the widest text in a column. A null list gives 0.
        /// </summary>
        private static double MaxPackTextW(List<DBText> l, double h)
        {
            double w = 0;
            if (l == null) return w;
            foreach (DBText t in l) w = Math.Max(w, PackTextW(t, h));
            return w;
        }

        /// <summary>
        /// Only the X of the alignment point changes, which keeps a row's Y and any text mode other
        /// than left.
        /// </summary>
        private static void MovePackTextX(DBText tx, double x)
        {
            if (tx == null) return;
            try
            {
                Point3d p = tx.AlignmentPoint;
                tx.AlignmentPoint = new Point3d(x, p.Y, p.Z);
            }
            catch { }
        }

        /// <summary>
        /// This takes the kind as an int, matching PackRec.Kind. Elsewhere PackModel3D.IsFoamKind
        /// takes the enum.
        /// </summary>
        private static bool IsFoamKind(int k)
        {
            return k == (int)PackModel3D.Kind.BottomFoam || k == (int)PackModel3D.Kind.SideFoam
                || k == (int)PackModel3D.Kind.TopFoam || k == (int)PackModel3D.Kind.PadFoam
                || k == (int)PackModel3D.Kind.GapFoam;
        }

        /// <summary>空箱里就有、之后每步不再重复标注的件：纸箱 / 护角 / EVA / 侧泡沫 / 底泡沫。</summary>
        private static bool IsFixedPackKind(int k)
        {
            // These kinds are already in the empty box. TopFoam, PadFoam and GapFoam are left out
            // because they arrive with later layers.
            return k == (int)PackModel3D.Kind.Carton || k == (int)PackModel3D.Kind.Corner
                || k == (int)PackModel3D.Kind.Eva || k == (int)PackModel3D.Kind.SideFoam
                || k == (int)PackModel3D.Kind.BottomFoam;
        }

        /// <summary>第 0 步（空箱）下面那张包材表：纸箱、纸护角、EVA、长/短边泡沫、底面泡沫，同规格合并计数。</summary>
        private static List<(string Name, string Spec, int Qty)> BuildPackMatRows(List<PackRec> raw)
        {
            // A null or empty input gives an empty table, and the step 0 sheet then shows no
            // material table.
            var rows = new List<(string Name, string Spec, int Qty)>();
            if (raw == null || raw.Count == 0) return rows;

            // 一组实体的规格：组里记的规格都一样就直接用；否则（或强制时）量合并包围盒
            static string SpecOf(List<PackRec> g, bool forceUnion)
            {
                // Equal non-empty specs are used as they are. Otherwise, or when forced, the
                // group's union box is measured from centres and sizes and named with
                // SpecOfExtents.
                if (g.Count == 0) return "";
                if (!forceUnion)
                {
                    string first = g[0].Spec;
                    bool same = !string.IsNullOrEmpty(first);
                    for (int i = 1; same && i < g.Count; i++)
                        if (!string.Equals(g[i].Spec, first, StringComparison.Ordinal)) same = false;
                    if (same) return first;
                }
                double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
                double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
                foreach (var t in g)
                {
                    x0 = Math.Min(x0, t.Center.X - t.DX / 2.0);
                    y0 = Math.Min(y0, t.Center.Y - t.DY / 2.0);
                    z0 = Math.Min(z0, t.Center.Z - t.DZ / 2.0);
                    x1 = Math.Max(x1, t.Center.X + t.DX / 2.0);
                    y1 = Math.Max(y1, t.Center.Y + t.DY / 2.0);
                    z1 = Math.Max(z1, t.Center.Z + t.DZ / 2.0);
                }
                return SpecOfExtents(x1 - x0, y1 - y0, z1 - z0);
            }

            // 一组 = 一件；同规格的件合并成一行
            void AddRows(string name, List<List<PackRec>> groups, bool forceUnion)
            {
                // The first appearance decides row order. Groups with the same spec add to one
                // count.
                var order = new List<string>();
                var count = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var g in groups)
                {
                    if (g == null || g.Count == 0) continue;
                    string spec = SpecOf(g, forceUnion);
                    if (string.IsNullOrEmpty(spec)) continue;
                    if (!count.ContainsKey(spec))
                    {
                        count[spec] = 0;
                        order.Add(spec);
                    }
                    count[spec]++;
                }
                foreach (string spec in order)
                    rows.Add((name, spec, count[spec]));
            }

            // Singles wraps each record in its own group, so each solid counts as one piece.
            static List<List<PackRec>> Singles(List<PackRec> items)
            {
                var groups = new List<List<PackRec>>();
                foreach (var t in items) groups.Add(new List<PackRec> { t });
                return groups;
            }

            var cartons = raw.FindAll(t => t.Kind == (int)PackModel3D.Kind.Carton);
            // All carton solids are forced into one union box, which gives exactly one carton row
            // with count 1.
            if (cartons.Count > 0) AddRows("纸箱", new List<List<PackRec>> { cartons }, true);

            // 纸护角：同编号的几块是一根
            var cornerGroups = new List<List<PackRec>>();
            var byCode = new Dictionary<string, List<PackRec>>(StringComparer.Ordinal);
            var codeOrder = new List<string>();
            foreach (var t in raw)
            {
                if (t.Kind != (int)PackModel3D.Kind.Corner) continue;
                // Corner pieces are grouped by code, so a two-piece L is one item. All corners
                // without a code go into one "#" group and count once.
                string key = string.IsNullOrEmpty(t.Code) ? "#" : t.Code;
                if (!byCode.ContainsKey(key))
                {
                    byCode[key] = new List<PackRec>();
                    codeOrder.Add(key);
                }
                byCode[key].Add(t);
            }
            foreach (string key in codeOrder) cornerGroups.Add(byCode[key]);
            AddRows("纸护角", cornerGroups, false);

            AddRows("EVA", Singles(raw.FindAll(t => t.Kind == (int)PackModel3D.Kind.Eva)), false);

            var longSide = new List<PackRec>();
            var shortSide = new List<PackRec>();
            foreach (var t in raw)
            {
                if (t.Kind != (int)PackModel3D.Kind.SideFoam) continue;
                // Side foam is split by world extents: DX at least DY goes to the long-side rows,
                // the rest to the short-side rows.
                if (t.DX >= t.DY) longSide.Add(t);
                else shortSide.Add(t);
            }
            AddRows("长边泡沫", Singles(longSide), false);
            AddRows("短边泡沫", Singles(shortSide), false);
            AddRows("底面泡沫", Singles(raw.FindAll(t => t.Kind == (int)PackModel3D.Kind.BottomFoam)), false);
            return rows;
        }

        /// <summary>
        /// 一侧引线的落点 Y：从上到下依次排开（相邻至少隔 2.2 个字高），
        /// 整体再平移回本格高度 ± 斜出量之内。
        /// </summary>
        private static List<double> AssignLeaderYs(List<(string Label, double X, double Y, double H)> grp, double cellCy, double maxH)
        {
            // Anchors are taken top to bottom, with ties broken left to right. Each wants a
            // landing 1.8 H above its anchor and at least 2.2 H below the previous one. With H 10
            // and anchors at 100, 95 and 40, the landings are 118, 96 and 58.
            var ys = new List<double>();
            if (grp == null || grp.Count == 0) return ys;

            var order = new List<int>();
            for (int i = 0; i < grp.Count; i++) order.Add(i);
            order.Sort((ia, ib) =>
            {
                int c = grp[ib].Y.CompareTo(grp[ia].Y);
                if (c == 0) return grp[ia].X.CompareTo(grp[ib].X);
                return c;
            });

            double hMax = 0;
            foreach (var p in grp) hMax = Math.Max(hMax, p.H);
            double slant = hMax * LeaderSlantK;

            var want = new double[grp.Count];
            double prev = double.MaxValue;
            foreach (int i in order)
            {
                double y = grp[i].Y + grp[i].H * LeaderSlantK;
                double sep = grp[i].H * 2.2;
                double v = Math.Min(y, prev - sep);
                want[i] = v;
                prev = v;
            }

            // The allowed band is the cell height plus the slant above and below. Points over the
            // top are shifted down first. If that drops them below the bottom, they are pushed
            // back up, so the bottom limit wins.
            double lo = cellCy - maxH * 0.5 - slant;
            double hi = cellCy + maxH * 0.5 + slant;
            double yMin = double.MaxValue, yMax = double.MinValue;
            foreach (double v in want)
            {
                yMin = Math.Min(yMin, v);
                yMax = Math.Max(yMax, v);
            }
            double shift = 0;
            if (yMax > hi) shift -= yMax - hi;
            if (yMin + shift < lo) shift += lo - (yMin + shift);
            foreach (double v in want) ys.Add(v + shift);
            return ys;
        }

        /// <summary>泡沫 / 五金的编号放不进块里：拉一根多重引线到格子外侧。</summary>
        private static void AddFoamLeader(Database db, BlockTableRecord btr, Transaction tr, ObjectId lyTxt, ObjectId cnStyle,
                                          string label, double px, double py, double y, double h, double cellCx, double maxW)
        {
            try
            {
                if (string.IsNullOrEmpty(label)) return;
                // The landing X lies outside the cell on the anchor's side, at half the cell width
                // plus 2 text heights from the centre.
                bool right = px >= cellCx;
                double landing = h * 0.9;
                double x = cellCx + (right ? 1.0 : -1.0) * (maxW * 0.5 + h * 2.0);
                // The leader style is fetched or created for this text height. A null style skips
                // the leader silently.
                ObjectId style = MLeaderUtil.EnsureStyle(db, tr, h, cnStyle, "LORVITOR PACK LEADER");
                if (style.IsNull) return;
                MLeaderUtil.Add(btr, tr, db, style, new Point2d(px, py), new Point2d(x, y), right, landing, label, h, lyTxt, cnStyle);
            }
            catch { }
        }

        /// <summary>板件编号外面画一个圈。</summary>
        private static void AddBoardRing(Database db, BlockTableRecord btr, Transaction tr, ObjectId lyTxt, DBText tx, double h)
        {
            // The ring uses the measured text width and height. If the extents throw, it estimates
            // 0.58 h per character. A zero width becomes h.
            if (tx == null) return;
            double w = 0;
            double th = h;
            try
            {
                Extents3d ext = tx.GeometricExtents;
                w = ext.MaxPoint.X - ext.MinPoint.X;
                double eh = ext.MaxPoint.Y - ext.MinPoint.Y;
                if (eh > 1e-6) th = eh;
            }
            catch
            {
                string s = "";
                try { s = tx.TextString ?? ""; } catch { }
                w = Math.Max(1, s.Length) * h * 0.58;
            }
            if (w <= 1e-6) w = h;
            // radius = max(w / 2, th / 2) + 0.16 th. Text 30 wide and 20 high gives 15 + 3.2 =
            // 18.2.
            double radius = Math.Max(w * 0.5, th * 0.5) + th * 0.16;
            try
            {
                Point3d p = tx.AlignmentPoint;
                var c = new Circle(new Point3d(p.X, p.Y, p.Z), Vector3d.ZAxis, radius);
                c.SetDatabaseDefaults(db);
                c.LayerId = lyTxt;
                btr.AppendEntity(c);
                tr.AddNewlyCreatedDBObject(c, true);
            }
            catch { }
        }

        /// <summary>规格文字：三向尺寸从大到小。</summary>
        private static string SpecOfExtents(double dx, double dy, double dz)
        {
            // The sizes are sorted, so orientation does not matter: 50, 600 and 300 give
            // "600×300×50" in any order.
            double[] d = { dx, dy, dz };
            Array.Sort(d);
            return $"{d[2]:0.#}×{d[1]:0.#}×{d[0]:0.#}";
        }

        /// <summary>「泡沫N」⇒ N；不是这个格式 ⇒ 0。</summary>
        private static int FoamNoOf(string code)
        {
            // The two-character prefix is removed before parsing. "泡沫3" gives 3, while "泡沫" and
            // "泡沫0" give 0.
            if (string.IsNullOrEmpty(code)) return 0;
            if (!code.StartsWith("泡沫")) return 0;
            int n;
            if (!int.TryParse(code.Substring(2), out n) || n < 1) return 0;
            return n;
        }

        /// <summary>按凸包画一片非关联填充；图案名不对等任何失败 ⇒ 删掉半成品、返回 false。</summary>
        private static bool AddPackFill(Database db, Transaction tr, BlockTableRecord btr, ObjectId layer, string pat,
                                        double scale, double angDeg, List<Point2d> hull, out ObjectId hid)
        {
            // Empty pattern names, non-positive scales and outlines with fewer than 3 points are
            // refused before anything is added.
            hid = ObjectId.Null;
            if (string.IsNullOrEmpty(pat)) return false;
            if (scale <= 0) return false;
            if (hull == null || hull.Count < 3) return false;

            Hatch hatch = null;
            bool added = false;
            try
            {
                hatch = new Hatch();
                // The hatch is appended before the pattern is set. The added flag tells the catch
                // block whether it must Erase a half-built hatch.
                btr.AppendEntity(hatch);
                tr.AddNewlyCreatedDBObject(hatch, true);
                added = true;
                hatch.SetDatabaseDefaults(db);
                hatch.SetHatchPattern(HatchPatternType.PreDefined, pat);
                hatch.Associative = false;
                hatch.PatternScale = scale;
                // The stored angle is in degrees and the hatch takes radians, so 45 becomes π/4.
                hatch.PatternAngle = angDeg * Math.PI / 180.0;
                var pts = new Point2dCollection();
                var bulges = new DoubleCollection();
                foreach (Point2d p in hull)
                {
                    pts.Add(p);
                    bulges.Add(0);
                }
                // The outline is one closed polyline loop with zero bulges, so every edge is
                // straight.
                hatch.AppendLoop(HatchLoopTypes.Polyline, pts, bulges);
                hatch.EvaluateHatch(true);
                hatch.LayerId = layer;
                hid = hatch.ObjectId;
                return true;
            }
            catch
            {
                if (added && hatch != null)
                {
                    try { hatch.Erase(); } catch { }
                }
                return false;
            }
        }

        /// <summary>实体包围盒 8 个角点经压平矩阵投影、再平移 (dx, dy) 后的凸包。</summary>
        private static List<Point2d> PackShapeHull(Transaction tr, ObjectId id, Matrix3d m, double dx, double dy)
        {
            // Erased or missing solids give null, and the caller counts that as a failed fill.
            Entity ent = null;
            try { ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity; } catch { }
            if (ent == null || ent.IsErased) return null;

            Extents3d ext;
            try { ext = ent.GeometricExtents; } catch { return null; }
            // A solid with no extent in X and Y has no footprint and is rejected.
            if (ext.MaxPoint.X - ext.MinPoint.X < 1e-9 && ext.MaxPoint.Y - ext.MinPoint.Y < 1e-9) return null;

            var pts = new List<Point2d>(8);
            for (int c = 0; c < 8; c++)
            {
                // The corner index c selects min or max per axis by its bits 1, 2 and 4. For
                // example, c = 5 picks (MaxX, MinY, MaxZ).
                double x = (c & 1) == 0 ? ext.MinPoint.X : ext.MaxPoint.X;
                double y = (c & 2) == 0 ? ext.MinPoint.Y : ext.MaxPoint.Y;
                double z = (c & 4) == 0 ? ext.MinPoint.Z : ext.MaxPoint.Z;
                try
                {
                    Point3d p = new Point3d(x, y, z).TransformBy(m);
                    pts.Add(new Point2d(p.X + dx, p.Y + dy));
                }
                catch { }
            }
            if (pts.Count < 3) return null;
            List<Point2d> hull = Hull2d(pts);
            if (hull.Count < 3) return null;
            return hull;
        }

        /// <summary>同一步里有没有别的件压在它上面、并且盖住了它俯视面积的 60% 以上。</summary>
        private static bool IsCoveredAbove(Transaction tr, List<ObjectId> all, ObjectId self, Entity me)
        {
            // Another solid counts as covering when its bottom is within 0.5 mm below this one's
            // top, or higher, and it overlaps at least 60% of this footprint. A 100×100 piece with
            // an 80×80 overlap gives 64%, so it is covered.
            Extents3d ext;
            try { ext = me.GeometricExtents; } catch { return false; }
            double x0 = ext.MinPoint.X, x1 = ext.MaxPoint.X;
            double y0 = ext.MinPoint.Y, y1 = ext.MaxPoint.Y;
            double top = ext.MaxPoint.Z;
            double area = (x1 - x0) * (y1 - y0);
            if (area <= 1e-9) return false;
            if (all == null) return false;

            foreach (ObjectId id in all)
            {
                // The piece itself is skipped by id. All other pieces of the same step are tested,
                // whatever their kind.
                if (id == self) continue;
                Entity other = null;
                try { other = tr.GetObject(id, OpenMode.ForRead, false) as Entity; } catch { }
                if (other == null || other.IsErased) continue;
                Extents3d oe;
                try { oe = other.GeometricExtents; } catch { continue; }
                if (oe.MinPoint.Z < top - 0.5) continue;
                double ix0 = Math.Max(x0, oe.MinPoint.X);
                double ix1 = Math.Min(x1, oe.MaxPoint.X);
                double iy0 = Math.Max(y0, oe.MinPoint.Y);
                double iy1 = Math.Min(y1, oe.MaxPoint.Y);
                if (ix1 > ix0 && iy1 > iy0 && (ix1 - ix0) * (iy1 - iy0) / area >= 0.6)
                    return true;
            }
            return false;
        }

        /// <summary>二维凸包（单调链），逆时针，不含共线点。</summary>
        private static List<Point2d> Hull2d(List<Point2d> pts)
        {
            // This builds Andrew's monotone chain: points sorted by X then Y, a lower chain, then
            // an upper chain. A cross product of zero or less pops the last point, which also
            // drops collinear points.
            var p = new List<Point2d>(pts);
            p.Sort((pa, pb) => pa.X == pb.X ? pa.Y.CompareTo(pb.Y) : pa.X.CompareTo(pb.X));
            if (p.Count < 3) return p;

            var hull = new List<Point2d>();
            for (int i = 0; i < p.Count; i++)
            {
                while (hull.Count >= 2 && Cross2(hull[hull.Count - 2], hull[hull.Count - 1], p[i]) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p[i]);
            }
            // lowerEnd keeps the upper chain from popping into the finished lower chain. The final
            // RemoveAt drops the repeated start point.
            int lowerEnd = hull.Count + 1;
            for (int i = p.Count - 2; i >= 0; i--)
            {
                while (hull.Count >= lowerEnd && Cross2(hull[hull.Count - 2], hull[hull.Count - 1], p[i]) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p[i]);
            }
            hull.RemoveAt(hull.Count - 1);
            return hull;
        }

        private static double Cross2(Point2d o, Point2d a, Point2d b)
        {
            // The result is positive when o → a → b turns counter-clockwise, zero when the points
            // are collinear, and negative for a clockwise turn.
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }

        #endregion

        #region 画箱体

        /// <summary>新箱体的基点：现有模型最右边 + StartOffset，与模型同底（最小 Y / 最小 Z）。</summary>
        internal static Point3d MeasureBase(Database db, Transaction tr, BlockTableRecord btr)
        {
            // The first entity sets the starting values. An empty space returns (StartOffset, 0,
            // 0). An entity whose extents throw ends the scan with the values gathered so far.
            double maxX = 0, minY = 0, minZ = 0;
            try
            {
                bool first = true;
                foreach (ObjectId id in btr)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    Extents3d ext = ent.GeometricExtents;
                    if (first)
                    {
                        maxX = ext.MaxPoint.X;
                        minY = ext.MinPoint.Y;
                        minZ = ext.MinPoint.Z;
                        first = false;
                    }
                    else
                    {
                        maxX = Math.Max(maxX, ext.MaxPoint.X);
                        minY = Math.Min(minY, ext.MinPoint.Y);
                        minZ = Math.Min(minZ, ext.MinPoint.Z);
                    }
                }
            }
            catch { }
            maxX += StartOffset;
            // Only X is offset. Y and Z stay at the model's minimum, so the new box shares the
            // model's floor.
            return new Point3d(maxX, minY, minZ);
        }

        private static void DrawBox(Database db, Transaction tr, PackModel3D.Box3D b, Editor ed,
                                    IDictionary<string, ObjectId> samples, DrawStats st, PackLayerSet set, int stepNo)
        {
            // This overload draws one whole box at the measured base, with no filter and the
            // default title.
            DrawBox(db, tr, b, ed, samples, st, null, null, null, set, stepNo);
        }

        /// <summary>
        /// 把一只箱子画成实体：板件优先克隆源板（带真孔），纸护角同编号并成一根，
        /// 其余（及失败的）按轴向方盒出；每个实体打上 PackMeta，可写编号与箱体标题。
        /// baseOverride / filter / titleOverride 供分步出图用。
        /// </summary>
        private static void DrawBox(Database db, Transaction tr, PackModel3D.Box3D b, Editor ed,
                                    IDictionary<string, ObjectId> samples, DrawStats st, Point3d? baseOverride,
                                    Func<PackModel3D.Block, bool> filter, string titleOverride, PackLayerSet set, int stepNo)
        {
            // A null stats object is replaced, so counters can always be written. A null or empty
            // box returns before any layer is created.
            if (st == null) st = new DrawStats();
            if (b == null || b.Blocks.Count == 0) return;
            if (set == null) set = SetBox3D;

            // The array positions follow the LI_ constants. LayerOf maps each kind to one of these
            // slots.
            var lys = new ObjectId[LI_N];
            lys[LI_BOX]    = EnsureLayer(db, tr, set.Box, C_ORANGE);
            lys[LI_FOAM]   = EnsureLayer(db, tr, set.Foam, C_SKY);
            lys[LI_BOARD]  = EnsureLayer(db, tr, set.Board, C_GREEN);
            lys[LI_PAD]    = EnsureLayer(db, tr, set.Pad, C_YELLOW);
            lys[LI_GAP]    = EnsureLayer(db, tr, set.Gap, C_BLUE);
            lys[LI_CORNER] = EnsureLayer(db, tr, set.Corner, C_VERMILION);
            lys[LI_EVA]    = EnsureLayer(db, tr, set.Eva, C_PINK);
            lys[LI_HW]     = EnsureLayer(db, tr, set.Hw, C_RED);
            ObjectId lyTxt = EnsureLayer(db, tr, set.Txt, C_GRAY);

            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            // The step run passes its own base point. Otherwise the base is measured here from the
            // current model space.
            Point3d origin = baseOverride ?? MeasureBase(db, tr, ms);
            double bx = origin.X, by = origin.Y, bz = origin.Z;

            ObjectId cnStyle = ObjectId.Null;
            try { cnStyle = CommandsAutoHole.CreateCnStyle(db, tr); } catch { }
            if (cnStyle == ObjectId.Null)
                ed.WriteMessage("\n  ! 未取到中文字样式，箱体概要与逐块编号可能显示为问号。");

            // The title height is 3.5% of the outer short side, clamped to 15..60. The tag height
            // is 0.55 of it.
            double titleH = Math.Min(b.OuterL, b.OuterW) * ThK;
            if (titleH < ThMin) titleH = ThMin;
            if (titleH > ThMax) titleH = ThMax;
            double tagH = titleH * TagK;

            var cornerDone = new HashSet<string>();
            // Blocks are drawn in the box's own order. Corner pieces whose code has already been
            // drawn are skipped because the first one builds the whole L.
            foreach (PackModel3D.Block k in b.Blocks)
            {
                if (filter != null && !filter(k)) continue;

                bool isCorner = k.Kind == PackModel3D.Kind.Corner;
                // 护角同编号只出一根（整体 L）
                if (isCorner && !string.IsNullOrEmpty(k.Code) && !cornerDone.Add(k.Code)) continue;

                // A null layer id, from a failed layer or an unmapped kind, skips the block
                // without counting it as made or failed.
                ObjectId ly = LayerOf(k.Kind, lys);
                if (ly.IsNull) continue;

                Solid3d sol = null;
                bool appended = false;
                bool ok = false;
                try
                {
                    // Every board counts toward BoardTotal. A real clone counts as RealMade, and a
                    // missing sample or failed clone as RealFall.
                    if (k.Kind == PackModel3D.Kind.Board)
                    {
                        st.BoardTotal++;
                        if (samples != null && samples.Count > 0)
                        {
                            try { sol = MakeRealBoard(tr, samples, k, bx, by, bz); } catch { sol = null; }
                            if (sol != null) st.RealMade++;
                            else st.RealFall++;
                        }
                        else
                        {
                            st.RealFall++;
                        }
                    }
                    // Corners try a merged L first. A null result counts as CornerFall and drops
                    // through to a single axis box.
                    if (sol == null && isCorner)
                    {
                        try { sol = MakeCornerSolid(b, k, bx, by, bz); } catch { sol = null; }
                        if (sol != null) st.CornerMerged++;
                        else st.CornerFall++;
                    }
                    // The axis box is the common fallback for failed boards and corners and the
                    // normal shape for every other kind.
                    if (sol == null)
                        sol = Commands3D.MakeAxisBox(k.DX, k.DY, k.DZ, bx + k.X, by + k.Y, bz + k.Z);
                    if (sol == null)
                    {
                        st.Failed++;
                        continue;
                    }

                    // appended is set right after AppendEntity. The catch disposes only solids
                    // that never reached the database.
                    ms.AppendEntity(sol);
                    appended = true;
                    tr.AddNewlyCreatedDBObject(sol, true);
                    sol.LayerId = ly;

                    string spec = string.IsNullOrEmpty(k.Spec) ? SpecOfExtents(k.DX, k.DY, k.DZ) : k.Spec;
                    // The stored spec is the block's own spec or its sorted extents. A tagging
                    // failure leaves the solid in place without PackMeta.
                    try { TagPackEntity(db, tr, sol, stepNo, k.LayerIndex, (int)k.Kind, k.Code, spec); } catch { }

                    if (k.Kind == PackModel3D.Kind.Carton)
                    {
                        // Only cartons get transparency, so the parts inside stay visible. A
                        // failure is counted, not fatal.
                        try { sol.Transparency = CommandsBoardDefine.UiTransp(CartonSeeThrough); }
                        catch { st.SeeThroughFall++; }
                    }
                    st.Made++;
                    st.Ids.Add(sol.ObjectId);
                    ok = true;
                }
                catch
                {
                    st.Failed++;
                    if (!appended && sol != null)
                    {
                        try { sol.Dispose(); } catch { }
                    }
                }

                // Tags are written only for solids that were created, when the text style exists
                // and the block has a code.
                if (ok && cnStyle != ObjectId.Null && !string.IsNullOrEmpty(k.Code))
                {
                    double tx = k.CX, ty = k.CY, tz = k.MaxZ;
                    double shortSide = Math.Min(k.DX, k.DY);
                    double x0, y0, z0, x1, y1, z1;
                    // A corner's tag uses the centre and footprint of the whole L, not of the
                    // piece that happened to come first.
                    if (isCorner && CornerUnion(b, k.Code, out x0, out y0, out z0, out x1, out y1, out z1))
                    {
                        tx = (x0 + x1) / 2.0;
                        ty = (y0 + y1) / 2.0;
                        tz = z1;
                        shortSide = Math.Min(x1 - x0, y1 - y0);
                    }
                    // A tag is written 0.15 tag heights above the top face, or skipped and counted
                    // when the short side is under 2.5 tag heights.
                    if (shortSide < tagH * TagMinK)
                        st.TagSkipped++;
                    else
                        AddText3d(db, tr, ms, cnStyle, lyTxt, bx + tx, by + ty, bz + tz + tagH * 0.15, k.Code, tagH);
                }
            }

            try
            {
                // The title sits under the box's front edge, 2 title heights below the base Y, at
                // base Z.
                string title = titleOverride ?? $"包装箱 {b.Index}   外廓 {b.OuterL:0.#}×{b.OuterW:0.#}×{b.OuterH:0.#}   板件 {b.Count(PackModel3D.Kind.Board)} 件   {b.Bands.Count} 层";
                AddText3d(db, tr, ms, cnStyle, lyTxt, bx + b.OuterL / 2.0, by - titleH * 2.0, bz, title, titleH);
            }
            catch { }
        }

        /// <summary>
        /// 克隆源板（带真孔）摆到箱里这一块的位置：源板按自身 长/宽/法向 对齐到世界 X/Y/Z，
        /// 摆好后包围盒与目标盒差太多 ⇒ 不用（返回 null，调用方改出方盒）。
        /// </summary>
        private static Solid3d MakeRealBoard(Transaction tr, IDictionary<string, ObjectId> samples, PackModel3D.Block k,
                                             double bx, double by, double bz)
        {
            // A missing code, a missing sample or a sample that is not a Solid3d returns null, and
            // DrawBox then draws a plain box.
            if (samples == null || string.IsNullOrEmpty(k.Code)) return null;
            ObjectId srcId;
            if (!samples.TryGetValue(k.Code, out srcId) || srcId.IsNull) return null;
            var src = tr.GetObject(srcId, OpenMode.ForRead, false) as Solid3d;
            if (src == null) return null;

            Vector3d lenDir, nrmDir;
            try
            {
                // Item1 is taken as the board's length direction and Item2 as its normal.
                // Zero-length vectors return null.
                var o = Commands3D.ComputeOrientationCore(src, false);
                lenDir = o.Item1;
                nrmDir = o.Item2;
            }
            catch { return null; }
            if (lenDir.Length < 1e-6 || nrmDir.Length < 1e-6) return null;
            lenDir = lenDir.GetNormal();
            nrmDir = nrmDir.GetNormal();
            // width = normal × length, so (length, width, normal) forms a right-handed frame that
            // can map onto X, Y, Z.
            Vector3d widDir = nrmDir.CrossProduct(lenDir);
            if (widDir.Length < 1e-6) return null;
            widDir = widDir.GetNormal();

            Point3d from;
            try
            {
                Extents3d se = src.GeometricExtents;
                from = new Point3d((se.MinPoint.X + se.MaxPoint.X) / 2.0,
                                   (se.MinPoint.Y + se.MaxPoint.Y) / 2.0,
                                   (se.MinPoint.Z + se.MaxPoint.Z) / 2.0);
            }
            catch { return null; }
            // The target is the centre of the block's box in world coordinates.
            var to = new Point3d(bx + k.X + k.DX / 2.0, by + k.Y + k.DY / 2.0, bz + k.Z + k.DZ / 2.0);

            Solid3d copy = null;
            try
            {
                copy = (Solid3d)src.Clone();
                // The matrix moves the source centre to the target and turns length to X, width to
                // Y and normal to Z.
                Matrix3d m = Matrix3d.AlignCoordinateSystem(from, lenDir, widDir, nrmDir,
                                                            to, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
                copy.TransformBy(m);
            }
            catch
            {
                if (copy != null)
                {
                    try { copy.Dispose(); } catch { }
                }
                return null;
            }

            try
            {
                Extents3d ce = copy.GeometricExtents;
                double w = Math.Abs(ce.MaxPoint.X - ce.MinPoint.X);
                double d = Math.Abs(ce.MaxPoint.Y - ce.MinPoint.Y);
                double h = Math.Abs(ce.MaxPoint.Z - ce.MinPoint.Z);
                // Each placed size must be within 2% of DX, DY and DZ. A clone measuring
                // 400×600×18 for a 600×400×18 slot fails on X, and a plain box is used instead.
                if (!Near(w, k.DX) || !Near(d, k.DY) || !Near(h, k.DZ))
                {
                    try { copy.Dispose(); } catch { }
                    return null;
                }
            }
            catch
            {
                try { copy.Dispose(); } catch { }
                return null;
            }
            return copy;
        }

        /// <summary>同编号护角几块的合并包围盒（箱内坐标）。</summary>
        private static bool CornerUnion(PackModel3D.Box3D b, string code, out double x0, out double y0, out double z0,
                                        out double x1, out double y1, out double z1)
        {
            // The union starts inverted, so any matching block sets it. A null box or empty code
            // returns false with these sentinel values.
            x0 = y0 = z0 = double.MaxValue;
            x1 = y1 = z1 = double.MinValue;
            if (b == null || string.IsNullOrEmpty(code)) return false;

            bool found = false;
            foreach (PackModel3D.Block k in b.Blocks)
            {
                // Corner blocks are matched by exact code. The union is in box-relative
                // coordinates, using each block's max edges.
                if (k.Kind != PackModel3D.Kind.Corner || !string.Equals(k.Code, code, StringComparison.Ordinal)) continue;
                found = true;
                if (k.X < x0) x0 = k.X;
                if (k.MaxX > x1) x1 = k.MaxX;
                if (k.Y < y0) y0 = k.Y;
                if (k.MaxY > y1) y1 = k.MaxY;
                if (k.Z < z0) z0 = k.Z;
                if (k.MaxZ > z1) z1 = k.MaxZ;
            }
            return found;
        }

        /// <summary>同编号的护角块并成一根整体实体；并出来的包围盒对不上 ⇒ null。</summary>
        private static Solid3d MakeCornerSolid(PackModel3D.Box3D b, PackModel3D.Block k, double bx, double by, double bz)
        {
            // Each piece with the same code becomes an axis box and is united into the first. Each
            // added piece is disposed after the union.
            if (b == null || k == null || string.IsNullOrEmpty(k.Code)) return null;

            Solid3d merged = null;
            try
            {
                foreach (PackModel3D.Block part in b.Blocks)
                {
                    if (part.Kind != PackModel3D.Kind.Corner || !string.Equals(part.Code, k.Code, StringComparison.Ordinal)) continue;
                    Solid3d piece = Commands3D.MakeAxisBox(part.DX, part.DY, part.DZ, bx + part.X, by + part.Y, bz + part.Z);
                    if (piece == null) continue;
                    if (merged == null)
                    {
                        merged = piece;
                    }
                    else
                    {
                        try
                        {
                            merged.BooleanOperation(BooleanOperationType.BoolUnite, piece);
                        }
                        finally
                        {
                            try { piece.Dispose(); } catch { }
                        }
                    }
                }
            }
            catch { }
            // Exceptions while merging are swallowed. The bounding-box check below rejects any
            // partial result.
            if (merged == null) return null;

            try
            {
                double x0, y0, z0, x1, y1, z1;
                if (!CornerUnion(b, k.Code, out x0, out y0, out z0, out x1, out y1, out z1))
                {
                    try { merged.Dispose(); } catch { }
                    return null;
                }
                Extents3d me = merged.GeometricExtents;
                // The merged solid must match the union's sizes within 2%, and its min corner must
                // lie within 1e-4 of the expected world position.
                bool bad = !Near(me.MaxPoint.X - me.MinPoint.X, x1 - x0)
                        || !Near(me.MaxPoint.Y - me.MinPoint.Y, y1 - y0)
                        || !Near(me.MaxPoint.Z - me.MinPoint.Z, z1 - z0)
                        || Math.Abs(me.MinPoint.X - (bx + x0)) > 1e-4
                        || Math.Abs(me.MinPoint.Y - (by + y0)) > 1e-4
                        || Math.Abs(me.MinPoint.Z - (bz + z0)) > 1e-4;
                if (bad)
                {
                    try { merged.Dispose(); } catch { }
                    return null;
                }
            }
            catch
            {
                try { merged.Dispose(); } catch { }
                return null;
            }
            return merged;
        }

        /// <summary>相对误差不超过 RealBoxTol 算相等（两个都近 0 时按绝对误差）。</summary>
        private static bool Near(double a, double b)
        {
            // Worked example: 600 against 611 differs by 11 / 611 ≈ 1.8%, which passes. 600
            // against 620 differs by 3.2%, which fails. Two values both under 1e-6 are compared by
            // absolute difference.
            double diff = Math.Abs(a - b);
            double mag = Math.Max(Math.Abs(a), Math.Abs(b));
            if (mag < 1e-6) return diff < 1e-6;
            return diff / mag <= RealBoxTol;
        }

        private static ObjectId LayerOf(PackModel3D.Kind k, ObjectId[] lys)
        {
            if (lys == null) return ObjectId.Null;
            // The bottom, side and top foams share the FOAM layer. Pad, gap and the other kinds
            // each have their own layer.
            switch (k)
            {
                case PackModel3D.Kind.Carton:     return lys[LI_BOX];
                case PackModel3D.Kind.BottomFoam: return lys[LI_FOAM];
                case PackModel3D.Kind.SideFoam:   return lys[LI_FOAM];
                case PackModel3D.Kind.TopFoam:    return lys[LI_FOAM];
                case PackModel3D.Kind.Board:      return lys[LI_BOARD];
                case PackModel3D.Kind.PadFoam:    return lys[LI_PAD];
                case PackModel3D.Kind.GapFoam:    return lys[LI_GAP];
                case PackModel3D.Kind.Corner:     return lys[LI_CORNER];
                case PackModel3D.Kind.Eva:        return lys[LI_EVA];
                case PackModel3D.Kind.Hardware:   return lys[LI_HW];
                default:                          return ObjectId.Null;
            }
        }

        /// <summary>有就取，没有就建（真彩色）；出错 ⇒ Null。</summary>
        private static ObjectId EnsureLayer(Database db, Transaction tr, string name, uint rgb)
        {
            try
            {
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // An existing layer is returned as it is, with its colour unchanged.
                if (lt.Has(name)) return lt[name];

                lt.UpgradeOpen();
                var ltr = new LayerTableRecord();
                ltr.Name = name;
                // For example, 0xRRGGBB splits into (rgb >> 16) & 0xFF for red, (rgb >> 8) & 0xFF
                // for green and rgb & 0xFF for blue.
                byte r = (byte)((rgb >> 16) & 0xFF);
                byte g = (byte)((rgb >> 8) & 0xFF);
                byte bl = (byte)(rgb & 0xFF);
                // A colour failure is ignored, so the layer is still created in the default
                // colour.
                try { ltr.Color = Color.FromRgb(r, g, bl); } catch { }
                lt.Add(ltr);
                tr.AddNewlyCreatedDBObject(ltr, true);
                return ltr.ObjectId;
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        private static void AddText3d(Database db, Transaction tr, BlockTableRecord btr, ObjectId style, ObjectId layer,
                                      double x, double y, double z, string txt, double h)
        {
            // This returns silently without a text style, which is how DrawBox skips tags and
            // titles when no Chinese style was found.
            if (btr == null || style == ObjectId.Null || string.IsNullOrEmpty(txt)) return;
            try
            {
                var t = new DBText();
                t.SetDatabaseDefaults(db);
                t.TextStyleId = style;
                t.Height = h;
                t.TextString = txt;
                t.HorizontalMode = TextHorizontalMode.TextCenter;
                t.VerticalMode = TextVerticalMode.TextVerticalMid;
                // Both AlignmentPoint and Position get the same point, so the text is centred
                // there.
                t.AlignmentPoint = new Point3d(x, y, z);
                t.Position = new Point3d(x, y, z);
                btr.AppendEntity(t);
                tr.AddNewlyCreatedDBObject(t, true);
                t.LayerId = layer;
            }
            catch { }
        }

        #endregion

        #region 图层集 / 会话 / 统计

        /// <summary>一条出图命令自己的一套图层（同一前缀 + BOX/FOAM/…）。</summary>
        internal sealed class PackLayerSet
        {
            /// <summary>
            /// Every layer name is built from this prefix. A set serves both for creating layers in
            /// DrawBox and for purging them.
            /// </summary>
            public readonly string Prefix;

            public PackLayerSet(string prefix)
            {
                Prefix = prefix;
            }

            public string Box    { get { return Prefix + "BOX"; } }
            public string Foam   { get { return Prefix + "FOAM"; } }
            public string Board  { get { return Prefix + "BOARD"; } }
            public string Pad    { get { return Prefix + "PAD"; } }
            public string Gap    { get { return Prefix + "GAP"; } }
            public string Corner { get { return Prefix + "CORNER"; } }
            public string Eva    { get { return Prefix + "EVA"; } }
            public string Txt    { get { return Prefix + "TXT"; } }
            public string Hw     { get { return Prefix + "HW"; } }

            public string[] All
            {
                // All returns a new array of the nine names each time. PurgePack erases all of
                // them, including TXT and HW.
                get { return new string[] { Box, Foam, Board, Pad, Gap, Corner, Eva, Txt, Hw }; }
            }

            public override string ToString()
            {
                // ToString shows the prefix with a wildcard.
                return Prefix + "*";
            }
        }

        /// <summary>排布微调记住的框选结果与层号。</summary>
        private sealed class PackSession
        {
            /// <summary>
            /// Doc holds the file name the session belongs to, compared against db.Filename when
            /// the edit command starts.
            /// </summary>
            public string Doc;
            public List<PackLayout.Part> Rows;
            public PackLayout.Options Opt;
            public Dictionary<string, ObjectId> Samples;
            /// <summary>
            /// LayerOf is null until an assignment has built and passed validation.
            /// </summary>
            public List<int> LayerOf;
        }

        /// <summary>一次出图的计数（命令行汇报用）。</summary>
        private class DrawStats
        {
            /// <summary>
            /// These counters are filled by DrawBox and read back in the commands' summary
            /// messages. Ids collects every solid that was created.
            /// </summary>
            public int Made;
            public int Failed;
            public int TagSkipped;
            public int BoardTotal;
            public int RealMade;
            public int RealFall;
            public int CornerMerged;
            public int CornerFall;
            public int SeeThroughFall;
            public readonly List<ObjectId> Ids = new List<ObjectId>();
        }

        /// <summary>出图后演示用的流程标识。</summary>
        internal enum PackFlow
        {
            /// <summary>
            /// The flow tells PackAnim.TryPlay which command produced the layer set it should
            /// present.
            /// </summary>
            Box3D,
            Steps3D,
            Edit
        }

        #endregion
    }
}
