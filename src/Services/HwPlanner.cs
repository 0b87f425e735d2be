/*
 * Plans and places cam-lock (Minifix) hole blocks along the joint between two selected panels.
 * MakePlan reads both solids' boxes and roles through ReadBoard, finds their contact face with
 * StepAssembly.FindContacts, picks the cam board and hole directions, resolves the role-pair rule,
 * loads hole parameters, and intersects the boards along the run axis. LayoutHoles then turns
 * SolveLayout's offsets into world insertion points stored on the Plan; when the rule lists
 * per-segment gaps, SolveBySegments supplies the offsets instead. The Plan is the state shared
 * between steps: Relayout and Execute expect one that MakePlan has built, and Execute only acts
 * when Ok is set. Report renders whatever the plan reached, along with its notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Peltaren.Services
{
    /// <summary>
    /// **板件配五金 · 一次性布点器**：选两块板，自动判断连接方式，再按规则里的间距、孔数、孔型
    /// 一次布好孔位。
    ///
    /// **只做「布点」**：只落孔位块，不碰五金块。当前实现的孔型是**三合一**（`Minifix`）。
    ///
    /// ── 布点器自己认这四件事 ──
    ///   ① **贴合面 + 排孔方向 = 两板的交集几何推导**：复用 `StepAssembly.FindContacts`。
    ///   ② **谁是锁扣板 = 板厚方向看**：板厚方向不沿贴合面法向的那块（端面贴在邻板上）是锁扣板。
    ///      几何判不出时退到标准角色词（层板 / 底板 / 顶板 / 抽屉底板 / 拉条 算「横板」）。
    ///   ③ **首距 / 末端距 / 孔距 / 孔数 / 逐段孔距 / 居中 = 规则说了算**，这里不写死。
    ///   ④ **孔深 / 直径 = 规则参数 → 保存的三合一孔参数 → 默认值**；板厚优先取锁扣板的实际厚度。
    /// </summary>
    public static class HwPlanner
    {
        /// <summary>一块板的物证：实体 id + 轴对齐包围盒 + 板厚轴。不是三维实体或包围盒
        /// 取不到时这块板不是布点对象。</summary>
        public sealed class Board
        {
            public ObjectId Id;
            public Point3d Min, Max;
            public double Thick;   // 最短那条边 = 板厚

            /// <summary>
            /// Axis index 0 maps to X, 1 to Y and anything else to Z; Hi and Size follow the same
            /// mapping.
            /// </summary>
            public double Lo(int ax)  { return ax == 1 ? Min.Y : (ax == 0 ? Min.X : Min.Z); }
            public double Hi(int ax)  { return ax == 1 ? Max.Y : (ax == 0 ? Max.X : Max.Z); }
            public double Size(int ax) { return Hi(ax) - Lo(ax); }
            public string Label
            {
                get
                {
                    // 工艺流程序号 + 板件定义工艺名：两个都填就拼起来，一个都没填回「未定义板」。
                    string seq = string.IsNullOrWhiteSpace(Seq) ? "" : Seq.Trim();
                    string rl  = string.IsNullOrWhiteSpace(RoleRaw) ? "" : RoleRaw.Trim();
                    if (seq.Length == 0 && rl.Length == 0) return "未定义板";
                    // Example: Seq "3" and RoleRaw "侧板" give "3 侧板"; with only RoleRaw set, the
                    // outer Trim drops the leading blank and yields "侧板".
                    return (seq + (rl.Length > 0 ? " " + rl : "")).Trim();
                }
            }
            public string Seq = "";
            public string RoleRaw = "";            // 板件定义的工艺名（用户原话）
            public string RoleStd = "";            // 归一后的标准词（查规则用）
            /// <summary>
            /// The default of 2 is replaced by ReadBoard, which sets it from MinAxis before
            /// computing Thick.
            /// </summary>
            public int ThickAxis = 2;              // 最小边的轴：0=X / 1=Y / 2=Z
        }

        public sealed class HoleItem
        {
            public Point3d  Pos;   // 世界坐标里的插入点（贴合面上、锁扣板板厚中线）
            public Vector3d Gx;    // 杆的深度方向（+X）
            public Vector3d Gz;    // 锁扣（壳体）正面朝向（+Z）
            /// <summary>
            /// At is measured from RunLo, so it matches the offsets SolveLayout returned and is
            /// what Report lists.
            /// </summary>
            public double   At;    // 沿排孔方向距区间起点的距离
        }

        /// <summary>一段布点的全部产物。<c>Holes</c> 已经带好每个孔的插入点与方向，落块只管插。</summary>
        public sealed class Plan
        {
            public Board   A, B;             // 两块原板（板A = 先选中的第一块）
            public bool    CamIsA;           // true = 板A 是锁扣板
            public Board   Cam, Rod;         // 锁扣板 / 杆板
            public BoardRoles.HwRule Rule;   // 命中的规则（null = 这组合还没有）
            public int     Axis = -1;        // 贴合面法向
            public int     RunAxis = -1;     // 排孔方向
            public int     ThickAxis = -1;   // 锁扣板的板厚轴
            public double  PlaneAt;          // 贴合面坐标
            public int     DirA;             // 板A 在贴合面法向的 +1 / -1 侧
            public double  RunLo, RunHi;     // 两块板在排孔方向上的公共段
            /// <summary>
            /// Gx and Gz are set in MakePlan and copied unchanged into every HoleItem.
            /// </summary>
            public Vector3d Gx, Gz;          // 本次布点共用的孔方向
            public List<HoleItem> Holes = new List<HoleItem>();

            public double GapStart;      // 第一个孔距区间起点的距离
            public double GapEnd;        // 最后一个孔距区间终点的距离
            public double StepMm;        // 第 1 段孔距
            public bool   Centered;      // 首距 / 末端距是否按整条板等分（居中）
            public bool   BySegments;    // 是不是「逐段孔距」模式
            public List<HoleTimelineDialog.HoleSlot> Slots = new List<HoleTimelineDialog.HoleSlot>();
                                         // 由 SolveLayout 生成的孔槽
            public List<double> Segs = new List<double>();       // 每段孔距（段数 = 孔数 - 1）
            public List<string> Notes = new List<string>();      // 落在回执里（参数/判断理由）
            public string  Kind = "Minifix"; // 孔型（规则里的 HoleKind）
            // 落孔参数（杆 / 锁扣 / 板厚 / 杆安装孔）。
            public double RodDia = 8, RodDepth = 33;
            public double LockDia = 15, LockDepth = 13;
            public double BoardThick = 18;
            public double RodInstallDia = 8, RodInstallDepth = 10;
            public void Note(string s) { if (!string.IsNullOrEmpty(s)) Notes.Add(s); }
            /// <summary>
            /// Ok stays false on every early exit of MakePlan; only LayoutHoles sets it, and only
            /// to true once at least one hole was produced.
            /// </summary>
            public bool Ok;
        }

        /// <summary>排孔的结果：孔数、孔距、首末距、各孔坐标（区间起点算起）、孔槽、每段孔距与说明。</summary>
        public sealed class LayoutSolve
        {
            /// <summary>
            /// N is at least 1 on every return path, but Points is empty when SolveLayout rejects a
            /// null rule or a non-positive length.
            /// </summary>
            public int N;
            public double Gap;
            public double Start;
            public double End;
            public List<double> Points = new List<double>();
            public List<HoleTimelineDialog.HoleSlot> Slots = new List<HoleTimelineDialog.HoleSlot>();
            public List<double> Segs = new List<double>();
            public List<string> Notes = new List<string>();
        }

        // ───────────────────────── 读板 ─────────────────────────

        /// <summary>读一块实体：包围盒 + 板厚轴 + 工艺流程序号 + 板件定义工艺名。</summary>
        public static Board ReadBoard(Database db, Transaction tr, ObjectId id)
        {
            Solid3d s = null;
            // A failing lookup and an object that is not a Solid3d both yield null, which MakePlan
            // reports as a non-panel selection.
            try { s = tr.GetObject(id, OpenMode.ForRead, false) as Solid3d; } catch { /* 非实体 */ }
            if (s == null) return null;

            Extents3d ex;
            // Extents that cannot be computed also disqualify the object.
            try { ex = s.GeometricExtents; } catch { return null; }

            Board b = new Board { Id = id, Min = ex.MinPoint, Max = ex.MaxPoint };
            // ThickAxis must be set first because Thick is the box size along it.
            b.ThickAxis = MinAxis(b);
            b.Thick = b.Size(b.ThickAxis);
            try
            {
                string seq, rawRole, stdRole;
                // If role reading throws, all three strings stay empty and Label falls back to
                // 未定义板.
                CommandsBoardDefine.ReadRoleSafe(id, out seq, out rawRole, out stdRole);
                b.Seq     = (seq     ?? "").Trim();
                b.RoleRaw = (rawRole ?? "").Trim();   // 用户写的原词，显示用
                b.RoleStd = (stdRole ?? "").Trim();   // 归一后的标准词，查规则用
            }
            catch { /* 拿不到角色：板照样能布点，角色留空 */ }
            return b;
        }
        /// <summary>
        /// Ties favour X, then Y: a 600×18×18 box gives Y, and a cube gives X.
        /// </summary>
        static int MinAxis(Board b)
        {
            double x = b.Size(0), y = b.Size(1), z = b.Size(2);
            if (x <= y && x <= z) return 0;
            return y <= z ? 1 : 2;
        }
        static Vector3d Unit(int ax)
        {
            return ax == 1 ? Vector3d.YAxis : (ax == 0 ? Vector3d.XAxis : Vector3d.ZAxis);
        }
        /// <summary>
        /// Matching is exact on the trimmed standardized word, so raw user spellings are not
        /// recognised here.
        /// </summary>
        static bool IsHorizontalRole(string resolved)
        {
            string t = (resolved ?? "").Trim();
            if (t.Length == 0) return false;
            return t == "层板" || t == "底板" || t == "顶板" || t == "抽屉底板" || t == "拉条";
        }

        // ───────────────────────── 计划（纯计算，不落库、不画图） ─────────────────────────

        /// <summary>根据两块板算出一份布点计划。任何一步判不出来就给出理由
        /// （<see cref="Plan.Ok"/> = false），绝不猜一个孔位出来。</summary>
        public static Plan MakePlan(Database db, Transaction tr, ObjectId idA, ObjectId idB)
        {
            // The plan starts with Ok false; each failed check below adds a reason to Notes and
            // returns the partial plan.
            Plan p = new Plan();
            p.A = ReadBoard(db, tr, idA);
            p.B = ReadBoard(db, tr, idB);
            if (p.A == null || p.B == null)
            {
                p.Note("选中的对象里有不是三维实体（Solid3d）的，或者取不到包围盒 —— 布点只认板件实体。");
                return p;
            }
            if (p.A.Id == p.B.Id)
            {
                p.Note("两次选到了同一块板。");
                return p;
            }

            // ① 交集几何 = 贴合面 + 排孔方向。只认排在最前的那一对接触。
            StepAssembly.PanelInfo pa = new StepAssembly.PanelInfo
                { Id = p.A.Id, Min = p.A.Min, Max = p.A.Max, Holes = new List<HoleRec>() };
            StepAssembly.PanelInfo pb = new StepAssembly.PanelInfo
                { Id = p.B.Id, Min = p.B.Min, Max = p.B.Max, Holes = new List<HoleRec>() };
            List<StepAssembly.Contact> cts;
            // Both boxes go in with empty hole lists; an exception from FindContacts is treated
            // the same as finding no contact.
            try { cts = StepAssembly.FindContacts(new List<StepAssembly.PanelInfo> { pa, pb }); }
            catch { cts = null; }

            if (cts == null || cts.Count == 0)
            {
                p.Note("这两块板没有贴合面：要么没靠在一起（距离超出容差），要么贴上了但面内重叠太小。");
                return p;
            }
            // Only the first contact returned is used, even if FindContacts reports more.
            StepAssembly.Contact ct = cts[0];

            p.Axis    = ct.Axis;
            p.PlaneAt = ct.PlaneAt;
            p.DirA    = ct.DirA;
            // Example: a side panel thick along X and a shelf thick along Z meet on an X-normal
            // face; the side gets false, the shelf gets true, so the shelf becomes the cam board.
            bool thickA = (p.A.ThickAxis != ct.Axis);   // 板A 的板厚方向 ≠ 贴合面法向 → 板A 是锁扣板
            bool thickB = (p.B.ThickAxis != ct.Axis);

            // ② 谁是锁扣板：板厚方向不沿贴合面法向 = 端面贴在邻板上 = 锁扣板。
            //    两块板关系相同时退到标准角色词：层板 / 底板 / 顶板 / 抽屉底板 / 拉条 算横板。
            if (thickA && !thickB)      p.CamIsA = true;
            else if (thickB && !thickA) p.CamIsA = false;
            else
            {
                bool aHoriz = IsHorizontalRole(p.A.RoleStd);
                bool bHoriz = IsHorizontalRole(p.B.RoleStd);
                // The role fallback is reached when both boards or neither board has its thickness
                // across the face, and it needs exactly one horizontal role to decide.
                if (aHoriz && !bHoriz)      p.CamIsA = true;
                else if (bHoriz && !aHoriz) p.CamIsA = false;
                else
                {
                    p.Note("判不出哪块是横板（两块板的板厚方向与贴合面关系相同，且工艺名也没有区分）。"
                         + "请先把这两块板的「板件定义」工艺名填成 侧板 / 层板 这类标准词，再布点。");
                    return p;
                }
                p.Note("几何判不出横板，按工艺名判定 —— 落孔前请看一眼预览。");
            }
            // Cam and ThickAxis must be set here because ReadParams and LayoutHoles read the cam
            // board's thickness and its thickness axis.
            p.Cam = p.CamIsA ? p.A : p.B;
            p.Rod = p.CamIsA ? p.B : p.A;
            p.ThickAxis = p.Cam.ThickAxis;

            // ③ 孔方向：杆 +X 沿贴合面法向，锁扣正面 +Z 沿锁扣板的板厚轴。
            Vector3d normal = Unit(p.Axis).MultiplyBy(ct.DirA);
            // Gx flips with the cam choice: it is the contact axis scaled by DirA when board A is
            // the cam board, and its negation when board B is.
            p.Gx = p.CamIsA ? normal : normal.Negate();
            Vector3d gz = Unit(p.ThickAxis);
            // Unit axis vectors have a dot product of 0 or ±1, so this rejects a cam thickness
            // axis equal to the contact normal; the geometric choice above already rules that out,
            // so only the role fallback can reach this.
            if (Math.Abs(gz.DotProduct(p.Gx)) > 0.5)
            {
                p.Note("锁扣板的板厚方向与贴合面法向同轴 —— 这不是「端面贴在邻板上」的三合一场景，"
                     + "布点器暂不处理（比如横板整个大面压在立板端面上）。");
                return p;
            }
            if (gz.Z < -1e-9) gz = gz.Negate();   // 让正面朝正向
            p.Gz = gz;

            // ④ 排孔方向 = 剩下的那条轴。
            p.RunAxis = 3 - p.Axis - p.ThickAxis;
            // The three axis indices sum to 3, so the remaining one is 3 minus the other two; for
            // example, Axis 0 with ThickAxis 2 gives RunAxis 1.
            if (p.RunAxis < 0 || p.RunAxis > 2)
            {
                p.Note("排孔方向算不出来（贴合面轴与板厚轴重合）。");
                return p;
            }

            // ⑤ 规则 + 孔参数。
            string roleA = p.A.RoleStd.Length > 0 ? p.A.RoleStd : p.A.RoleRaw;
            // Each side prefers the standardized role and falls back to the user's raw word when
            // none was resolved.
            string roleB = p.B.RoleStd.Length > 0 ? p.B.RoleStd : p.B.RoleRaw;
            bool swapped;
            // A null rule stops the plan here; swapped only adds a note.
            p.Rule = BoardRoles.ResolveHwRule(roleA, roleB, out swapped);
            if (p.Rule == null)
            {
                p.Note("这两块板的角色组合（" + (roleA.Length > 0 ? roleA : "空") + " × "
                     + (roleB.Length > 0 ? roleB : "空") + "）还没有五金规则 —— "
                     + "先在 BoardRoles 里补一条，或把工艺名填成标准词。");
                return p;
            }
            if (swapped) p.Note("规则表里这条是按相反的角色顺序登记的，已自动对调杆/锁扣侧。");

            // A missing HoleKind counts as Minifix; any other kind is only noted, and the layout
            // proceeds as Minifix.
            p.Kind = p.Rule.HoleKind ?? "Minifix";
            if (p.Kind != "Minifix")
                p.Note("这条规则配的孔型是 " + p.Kind + "，第 1 期布点器只实现了三合一（Minifix）—— "
                     + "先按三合一处理，孔型留到第 2 期接。");
            // ReadParams needs Rule and Cam, both set above, and must run before LayoutHoles
            // because LockDia sets the minimum hole spacing.
            ReadParams(p);

            // ⑥ 公共段 = 两块板在排孔方向上的交集。
            double lo = Math.Max(p.A.Lo(p.RunAxis), p.B.Lo(p.RunAxis));
            double hi = Math.Min(p.A.Hi(p.RunAxis), p.B.Hi(p.RunAxis));
            // Example: A spans 0..600 and B spans 20..580 along the run axis, giving lo 20, hi 580
            // and a 560 mm common stretch.
            if (hi - lo < 1.0)
            {
                p.Note("贴合面在排孔方向上的重叠还不到 1mm，排不下孔。");
                return p;
            }
            p.RunLo = lo;        // 排孔方向的坐标基准（区间起点）
            p.RunHi = hi;        // 排孔方向的坐标基准（区间终点）

            // ⑦ 按规则排孔。
            LayoutHoles(p);
            return p;
        }

        /// <summary>按规则在长度 <paramref name="total"/> 上排孔：定孔数 / 定孔距、居中 / 首末定距，
        /// 规则带逐段孔距时走 <see cref="SolveBySegments"/>。</summary>
        public static LayoutSolve SolveLayout(BoardRoles.HwRule rule, double total, double lockDia)
        {
            LayoutSolve sv = new LayoutSolve();
            // With no rule, or a non-positive or NaN length, N is 1 but Points stays empty, so
            // LayoutHoles produces no holes.
            if (rule == null || double.IsNaN(total) || total <= 0) { sv.N = 1; return sv; }
            // A negative per-end distance means unset and falls back to the shared EndMm, clamped
            // at 0.
            double start = rule.EndMmStart >= 0 ? rule.EndMmStart : Math.Max(0.0, rule.EndMm);
            double end   = rule.EndMmEnd   >= 0 ? rule.EndMmEnd   : Math.Max(0.0, rule.EndMm);
            if (start < 0) start = 0; if (end < 0) end = 0;
            // An explicit positive GapMm wins; otherwise the gap comes from
            // HoleTimelineDialog.GapMm for GapN, taken as at least 1.
            double gap = rule.GapMm > 0 ? rule.GapMm : HoleTimelineDialog.GapMm(Math.Max(1, rule.GapN));
            int count = Math.Max(0, rule.CountN);
            bool center = rule.CenterMode;
            // 相邻两孔至少 锁扣直径 + 2mm
            double minGap = Math.Max(1.0, lockDia + 2.0);

            // Per-segment gaps override count, gap and the minimum-spacing check; the fixed-count,
            // fixed-ends branch below is the only one that uses minGap.
            if (rule.SegGaps != null && rule.SegGaps.Count > 0)
                return SolveBySegments(rule, total, lockDia, start, end);
            //==================== 定孔数 / 定孔距 ====================
            double[] per;                                     // 每个内部间隙
            List<HoleTimelineDialog.HoleSlot> slots;
            List<double> pts = new List<double>();
            if (count > 0)
            { // ---- 定孔数
                if (center)
                {
                    // 居中：孔距不变，首末距把剩下的长度平分
                    double occGap = count > 1 ? (count - 1) * gap : 0.0;
                    // Example: 4 holes at 300 mm need 900 mm but total is 800, so gap becomes
                    // 800/3×0.98 ≈ 261.3 and start = end = (800 − 784)/2 = 8.
                    if (occGap > total && count > 1)
                    {   // 孔距放不下就按板长压
                        gap = Math.Max(0.0, total) / (count - 1) * 0.98;
                        sv.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                            "孔距 {0:0.#}mm × {1} 段放不进 {2:0.#}mm ⇒ 已按板长压到 {3:0.#}mm。",
                            occGap, count - 1, total, gap));
                    }
                    start = end = Math.Max(0.0, (total - (count > 1 ? (count - 1) * gap : 0.0)) / 2.0);
                }
                else
                {// 首末定距：孔在可用长里等分
                    double usable = total - start - end;
                    if (count > 1)
                    {   // 可用长太短
                        // Example: total 300 with start = end = 37 gives usable 226; with lockDia
                        // 15, minGap is 17, so 20 holes would need 323 and drop to floor(226/17)+1
                        // = 14, spaced 226/13 ≈ 17.4.
                        if (usable < minGap * (count - 1))
                        {   // 减少孔数直到放得下
                            int fit = usable <= 0.0 ? 1 : (int)Math.Floor(usable / minGap) + 1;
                            sv.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                                "可用长只剩 {0:0.#}mm（首距 {1:0.#} + 末端距 {2:0.#} 已占掉 {3:0.#}），放不下 {4} 个孔（相邻至少 {5:0.#}mm）⇒ 改为 {6} 个。",
                                usable, start, end, total - usable,
                                count, minGap, Math.Max(1, fit)));
                            count = Math.Max(1, fit);
                        }
                        gap = count > 1 ? Math.Max(0.0, usable) / (count - 1) : 0.0;
                    }
                    else gap = 0.0;
                }
            }
            else
            {   //---- 定孔距，孔数按长度推算
                if (center)
                {
                    // Example: total 560 and gap 128 give floor(4.375)+1 = 5 holes spanning 512,
                    // leaving start = end = 24.
                    if (gap > total)
                    {   // 一段孔距就超过板长：中间一个孔
                        sv.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                            "单段孔距 {0:0.#}mm 就超过板长 {1:0.#}mm ⇒ 改为中间一个孔。", gap, total));
                        count = 1;
                    }
                    else
                    {
                        count = (int)Math.Floor(total / gap) + 1;
                        // 居中：首末距平分剩下的长度
                        start = end = Math.Max(0.0, (total - (count - 1) * gap) / 2.0);
                    }
                }
                else
                {// 首末定距
                    double usable = total - start - end;
                    // Without centering, only start and end are fixed. For example, total 560,
                    // start = end = 37 and gap 128 give usable 486 and 4 holes at 37, 165, 293 and
                    // 421. The actual end distance is then 139, which LayoutHoles reports from the
                    // points rather than from End.
                    if (usable < 1.0)
                    {  // 首距 + 末端距已经吃掉整条：中间一个孔
                        sv.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                            "可用长只有 {0:0.#}mm（总长 {1:0.#} − 首距 {2:0.#} − 末端距 {3:0.#}）⇒ 改为中间一个孔。", usable, total, start, end));
                        count = 1;
                    }
                    else count = (int)Math.Floor(usable / gap) + 1;// 首末距固定，按孔距推算孔数
                }
            }
            if (count < 1) count = 1;

            // sv.Gap may still change below: the overflow check rewrites it and FillSegs resets it
            // to the first segment.
            sv.N = count; sv.Gap = gap; sv.Start = start; sv.End = end;
            per = new double[Math.Max(0, count - 1)];
            for (int i = 0; i < per.Length; i++) per[i] = gap;
            slots = MakeSlots(per, rule.GapN);
            // A single hole always sits at the middle, ignoring start and end.
            if (count == 1)
            {   // 中间一颗
                pts.Add(total / 2.0);
            }
            else
            {   // 首距 + 跨距 + 末端距 超过板长就按板长重算
                double occ = HoleTimelineDialog.SpanOfSlots(slots);
                // Overrunning the length by more than 0.01 mm re-derives a uniform gap from total
                // − start − end, keeping both end distances.
                if (start + occ + end > total + 0.01)
                {   // 按比例压缩
                    gap = Math.Max(0.0, total - start - end) / (count - 1);
                    for (int i = 0; i < per.Length; i++) per[i] = gap;
                    slots = MakeSlots(per, rule.GapN);
                    sv.Notes.Add("布点越界（首距 + 跨距 + 末端距 > 板长），已按板长重算间距。");
                    sv.Gap = gap;
                }
                pts = PointsOf(slots, start);
            }
            // Segs is read back from the slots so it matches whatever gaps the points were built
            // from.
            sv.Points = pts; sv.Slots = slots; FillSegs(sv);
            return sv;
        }
        /// <summary>逐段孔距模式的排孔。
        /// <para>孔数 = 段数 + 1；非正数的段按相邻最小间距兜底；居中时放不下就等比压、两头平分；
        /// 否则以首距为准，放不下可用长就等比压，末端距取剩下的长度。</para></summary>
        static LayoutSolve SolveBySegments(BoardRoles.HwRule rule, double total,
                                           double lockDia, double start, double end)
        {
            LayoutSolve sv = new LayoutSolve();
            double minGap = Math.Max(1.0, lockDia + 2.0);
            List<double> use = new List<double>();
            int weird = 0;
            foreach (double g in rule.SegGaps)
            {
                // Non-finite or non-positive entries become minGap and are counted for one summary
                // note.
                if (double.IsNaN(g) || double.IsInfinity(g) || g <= 0.0) { use.Add(minGap); weird++; }
                else use.Add(g);
            }
            if (weird > 0)
                sv.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                    "有 {0} 段孔距不是正数 ⇒ 按相邻最小 {1:0.#}mm 兜底（Φ{2:0.#} 的两孔中心距再近就连成腰形孔了）。",
                    weird, minGap, lockDia));
            // Segments shorter than minGap are only warned about and kept as given.
            for (int i = 0; i < use.Count; i++)
                if (use[i] < minGap)
                    sv.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                        "第 {0} 段只有 {1:0.#}mm（Φ{2:0.#} 两孔净距 {3:0.#}mm）—— 会连成腰形孔，确认一下是不是真要这么密。",
                        i + 1, use[i], lockDia, use[i] - lockDia));
            double occ = 0.0;
            foreach (double g in use) occ += g;
            if (rule.CenterMode)
            {   // 居中：总长放不下就等比压，再两头摊平
                // Multiplying occ by Scale's factor keeps it equal to the new sum; a factor of 1
                // means nothing was scaled. Example: segments 300, 300 and 300 in 800 give k ≈
                // 0.871, each ≈ 261.3, occ 784, start = end = 8.
                if (occ > total && occ > 0) occ *= Scale(use, total / occ * 0.98, sv);
                start = end = Math.Max(0.0, (total - occ) / 2.0);
            }
            else
            {
                // The configured end distance is not used here: start is kept, and end becomes
                // whatever length remains after the segments.
                double usable = total - start;
                if (usable <= 0.0)
                {   // 首距吃掉整条 ⇒ 没地方排孔
                    sv.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                        "首距 {0:0.#}mm 已经吃掉整条 {1:0.#}mm ⇒ 没地方排孔，改为中间一个孔。", start, total));
                    // This early return leaves Slots and Segs empty, so LayoutHoles still places
                    // one hole but GapLine shows no gap.
                    sv.N = 1;
                    sv.Start = sv.End = total / 2.0;
                    sv.Points.Add(total / 2.0);
                    return sv;
                }
                // Unlike the centered case there is no 0.98 margin, so a scaled run ends exactly
                // at total and end becomes 0.
                if (occ > usable && occ > 0) occ *= Scale(use, usable / occ, sv);
                end = Math.Max(0.0, total - start - occ);
            }
            // n is the segment count plus one, so scaled or substituted segments never change the
            // hole count.
            int n = use.Count + 1;
            sv.N = n; sv.Start = start; sv.End = end;
            sv.Slots = MakeSlots(use.ToArray(), rule.GapN);
            sv.Points = PointsOf(sv.Slots, start);
            FillSegs(sv);
            return sv;
        }
        /// <summary>放不下时把各段按系数 <paramref name="k"/> 等比压缩。返回实际用到的系数
        /// （系数不在 (0, 1) 之间时不压，返回 1）。</summary>
        static double Scale(List<double> use, double k, LayoutSolve sv)
        {
            // Factors outside (0, 1) would not shrink anything, so the list is left untouched and
            // 1 is returned for the caller's multiplication.
            if (k >= 1.0 || k <= 0.0) return 1.0;
            double occ = 0.0;
            foreach (double g in use) occ += g;
            // The caller's list is changed in place, which is how the scaled gaps reach MakeSlots.
            for (int i = 0; i < use.Count; i++) use[i] *= k;
            sv.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                "逐段间距合计 {0:0.#}mm 放不下 ⇒ 已按 {1:0.#}% **等比**压到 {2:0.#}mm（各段相对比例不变）。",
                occ, k * 100.0, occ * k));
            return k;
        }
        /// <summary>由逐段长度生成孔槽：孔数 = 段数 + 1，第 i 个孔带上它前面那一段的孔距。</summary>
        static List<HoleTimelineDialog.HoleSlot> MakeSlots(double[] per, int gapN)
        {
            List<HoleTimelineDialog.HoleSlot> slots = new List<HoleTimelineDialog.HoleSlot>();
            // A null or empty gap array still yields one slot.
            int n = (per == null ? 0 : per.Length) + 1;
            for (int i = 0; i < n; i++)
            {
                HoleTimelineDialog.HoleSlot k = new HoleTimelineDialog.HoleSlot();
                // Every slot is marked Minifix regardless of the rule's HoleKind.
                k.Kind = HoleLibrary.HoleKind.Minifix;
                k.PrecedingGapN = Math.Max(1, gapN);
                // The first slot carries no gap override; slot i takes the gap between hole i−1
                // and hole i.
                if (i > 0 && per != null && i - 1 < per.Length)
                    k.GapMmOverride = per[i - 1];
                slots.Add(k);
            }
            return slots;
        }
        /// <summary>各孔沿板边的坐标（区间起点算起）= 按段累加。</summary>
        static List<double> PointsOf(List<HoleTimelineDialog.HoleSlot> slots, double start)
        {
            List<double> pts = new List<double>();
            if (slots == null || slots.Count == 0) return pts;
            // Example: start 37 with slot gaps of 100 and 150 gives positions 37, 137 and 287.
            double acc = start;
            pts.Add(acc);
            for (int i = 1; i < slots.Count; i++)
            {
                acc += HoleTimelineDialog.GapMmOf(slots[i]);
                pts.Add(acc);
            }
            return pts;
        }
        /// <summary>从已定好的孔槽提出每段孔距 ⇒ <see cref="LayoutSolve.Segs"/>（段数 = 孔数 - 1），
        /// 有段时 <see cref="LayoutSolve.Gap"/> 取第一段。</summary>
        static void FillSegs(LayoutSolve sv)
        {
            sv.Segs.Clear();
            // Slot 0 has no preceding gap, so Segs has one entry fewer than Slots.
            for (int i = 1; i < sv.Slots.Count; i++)
                sv.Segs.Add(HoleTimelineDialog.GapMmOf(sv.Slots[i]));
            if (sv.Segs.Count > 0) sv.Gap = sv.Segs[0];
        }
        /// <summary>按当前规则重算布点（清掉旧孔位和说明）。</summary>
        public static void Relayout(Plan p)
        {
            // Only the layout is redone: contact, cam choice and hole parameters from MakePlan are
            // reused. Earlier notes, such as the role-fallback warning, are cleared.
            if (p == null || p.Rule == null) return;
            p.Holes.Clear();
            p.Notes.Clear();
            LayoutHoles(p);
        }

        /// <summary>按规则把孔位排进公共段（<see cref="SolveLayout"/>），再换算成世界坐标的插入点。</summary>
        static void LayoutHoles(Plan p)
        {
            BoardRoles.HwRule rule = p.Rule;
            if (rule == null) return;
            double span      = p.RunHi - p.RunLo;
            LayoutSolve sv   = SolveLayout(rule, span, p.LockDia);
            // Solver notes are copied first so they come before the summary added at the end.
            foreach (string s in sv.Notes) p.Note(s);

            bool center      = rule.CenterMode;
            // 孔位换算到排孔方向的坐标
            List<double> pts = new List<double>();
            foreach (double t in sv.Points) pts.Add(p.RunLo + t);
            // An empty point list returns before any plan field is updated.
            if (pts.Count == 0) return;

            p.Slots     = sv.Slots;
            p.GapStart  = sv.Points[0];                                 // 首距 = 第一个孔距区间起点
            // GapEnd comes from the last point, not from sv.End, so it reflects where the holes
            // actually landed.
            p.GapEnd    = span - sv.Points[sv.Points.Count - 1];        // 末端距 = 区间长 − 最后孔位

            p.Segs      = new List<double>(sv.Segs);
            p.BySegments= rule.SegGaps != null && rule.SegGaps.Count > 0;
            p.StepMm    = p.Segs.Count > 0 ? p.Segs[0] : 0.0;
            p.Centered  = center;

            // Holes sit on the cam board's mid-plane across its thickness.
            double yMid = (p.Cam.Lo(p.ThickAxis) + p.Cam.Hi(p.ThickAxis)) / 2.0;

            // 世界坐标的插入点
            foreach (double a in pts)
            {
                // Axis, RunAxis and ThickAxis are distinct, so each coordinate is filled once; for
                // example, Axis 0 at 600, RunAxis 1 at 137 and ThickAxis 2 mid 9 give (600, 137,
                // 9).
                double[] o = { 0, 0, 0 };
                o[p.Axis]     = p.PlaneAt;
                o[p.RunAxis]  = a;
                o[p.ThickAxis]= yMid;
                p.Holes.Add(new HoleItem
                {
                    Pos = new Point3d(o[0], o[1], o[2]),
                    Gx  = p.Gx,
                    Gz  = p.Gz,
                    At  = a - p.RunLo
                });
            }
            p.Ok = p.Holes.Count > 0;
            if (p.Ok)
            {
                p.Note(string.Format(CultureInfo.InvariantCulture,
                    "共 {0} 个孔｜首距 {1:0.#}｜末端距 {2:0.#}｜{3}{4}",
                    p.Holes.Count, p.GapStart, p.GapEnd,
                    GapLine(p), center ? "（首末等距居中）" : ""));
                if (p.BySegments)
                    p.Note(string.Format("孔距是按你逐段填的打的（孔数 = 段数 + 1 = {0} 个）—— "
                         + "要改某一段，按 S 打开参数。", p.Holes.Count));
                else if (rule.CountN <= 0)
                    p.Note("孔数是按间距排出来的（不是你定的）—— 要定孔数/孔距/两头距边，按 S 打开参数。");
            }
        }

        // ───────────────────────── 间距文字 ─────────────────────────

        /// <summary>间距的显示文字：定距模式给第一段孔距，逐段模式列出各段。</summary>
        public static string GapLine(Plan p)
        {
            // Fixed-gap mode shows only the first gap because every segment there shares one
            // value.
            if (p == null || p.Segs.Count == 0) return "间距 —";
            if (!p.BySegments)
                return "间距 " + p.Segs[0].ToString("0.#", CultureInfo.InvariantCulture);
            return "逐段间距 " + SegText(p.Segs);
        }
        public static string SegText(List<double> segs)
        {
            if (segs == null || segs.Count == 0) return "—";
            StringBuilder sb = new StringBuilder();
            // At most 8 values are shown; 10 segments print the first 8 followed by a total-count
            // suffix.
            int shown = Math.Min(segs.Count, 8);
            for (int i = 0; i < shown; i++)
            {    
                if (i > 0) sb.Append(" · ");
                sb.Append(segs[i].ToString("0.#", CultureInfo.InvariantCulture));
            }
            if (segs.Count > shown) sb.Append(" …（共 " + segs.Count.ToString(CultureInfo.InvariantCulture) + " 段）");
            return sb.ToString();
        }
        static void ReadParams(Plan p)
        {
            Dictionary<string, string> saved = null;
            // A failure loading the saved Minifix parameters leaves saved null, so lookups fall
            // through to the defaults.
            try { saved = HoleLibrary.LoadHoleParams(HoleLibrary.HoleKind.Minifix); }
            catch { saved = null; }

            // Lookup order is rule parameter, then saved value, then default. Saved values are
            // parsed with invariant culture and accepted only if positive; rule values are taken
            // without that positivity check.
            Func<string, double, double> read = (key, def) =>
            {
                double v;
                if (p.Rule != null && p.Rule.Params != null && p.Rule.Params.ContainsKey(key)) return p.Rule.Params[key];
                if (saved != null && saved.ContainsKey(key) && double.TryParse(saved[key], NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0) return v;
                return def;
            };
            p.RodDia         = read("RodDia", 8);   p.RodDepth       = read("RodDepth", 33);
            p.LockDia        = read("LockDia", 15);  p.LockDepth      = read("LockDepth", 13);
            // The cam board's measured thickness is preferred when it is above 1 mm; otherwise the
            // parameter chain decides.
            p.BoardThick     = Math.Abs(p.Cam.Thick) > 1 ? p.Cam.Thick : read("BoardThick", 18);
            p.RodInstallDia  = read("RodInstallDia", 8); p.RodInstallDepth = read("RodInstallDepth", 10);
        }

        // ───────────────────────── 落孔 ─────────────────────────

        /// <summary>把一份计划落下去：建好孔块，再按每个孔的插入点与方向逐个插入。返回成功插入的个数。</summary>
        public static int Execute(Database db, Transaction tr, Plan p, out string err)
        {
            err = "";
            if (p == null || !p.Ok) { err = "计划不成立，没有可落的孔。"; return 0; }

            string blockName;
            // One hole block is built from the plan's parameters and shared by every insertion.
            try { blockName = HoleLibrary.EnsureHoleBlockMf(db, tr, p.RodDia, p.RodDepth, p.LockDia, p.LockDepth, p.BoardThick, p.RodInstallDia, p.RodInstallDepth); }
            catch (System.Exception ex) { err = "建孔块失败：" + ex.Message; return 0; }
            if (string.IsNullOrEmpty(blockName)) { err = "建孔块返回空（三段参数可能全是 0，或者板厚取不到）。"; return 0; }

            int count = 0;
            // Each insertion is tried on its own. A failure records its message in err,
            // overwriting any earlier one, and the loop continues, so a count below Holes.Count
            // signals partial placement.
            foreach (HoleItem h in p.Holes)
            {
                try
                {
                    BlockReference br = HoleLibrary.InsertHole(db, tr, blockName, h.Pos, h.Gz, h.Gx);
                    if (br != null) count++;
                }
                catch (System.Exception ex) { err = "插入孔块失败：" + ex.Message; }
            }
            return count;
        }

        // ───────────────────────── 回执文案 ─────────────────────────

        public static string Report(Plan p)
        {
            StringBuilder sb = new StringBuilder();
            if (p == null) return "（没有计划）";
            sb.AppendLine("── 布点回执 ──");
            sb.AppendLine(string.Format("  板A：{0}（{1:0.#}×{2:0.#}×{3:0.#}，板厚轴 {4}）",
                p.A != null ? p.A.Label : "?",
                p.A != null ? p.A.Size(0) : 0, p.A != null ? p.A.Size(1) : 0, p.A != null ? p.A.Size(2) : 0,
                p.A != null ? "XYZ"[p.A.ThickAxis].ToString() : "?"));
            sb.AppendLine(string.Format("  板B：{0}（{1:0.#}×{2:0.#}×{3:0.#}，板厚轴 {4}）",
                p.B != null ? p.B.Label : "?",
                p.B != null ? p.B.Size(0) : 0, p.B != null ? p.B.Size(1) : 0, p.B != null ? p.B.Size(2) : 0,
                p.B != null ? "XYZ"[p.B.ThickAxis].ToString() : "?"));
            // The contact section prints once the contact step has set Axis, even when a later
            // step stopped the plan.
            if (p.Ok || p.Axis >= 0)
            {
                sb.AppendLine(string.Format("  贴合面：法向 {0}，面在 {1:0.###}；排孔方向 {2}；锁扣板 = {3}",
                    "XYZ"[p.Axis], p.PlaneAt, p.RunAxis >= 0 ? "XYZ"[p.RunAxis].ToString() : "?",
                    p.Cam != null ? p.Cam.Label : "?"));
                if (p.Holes.Count > 0)
                {
                    HoleItem k = p.Holes[0];
                    sb.AppendLine(string.Format("  杆方向 +X = ({0:0.##},{1:0.##},{2:0.##})；锁扣正面 +Z = ({3:0.##},{4:0.##},{5:0.##})",
                        k.Gx.X, k.Gx.Y, k.Gx.Z, k.Gz.X, k.Gz.Y, k.Gz.Z));
                }
                sb.AppendLine(string.Format("  参数：杆 Φ{0:0.#}×{1:0.#}，锁扣 Φ{2:0.#}×{3:0.#}，板厚 {4:0.#}，杆安装 Φ{5:0.#}×{6:0.#}",
                    p.RodDia, p.RodDepth, p.LockDia, p.LockDepth, p.BoardThick, p.RodInstallDia, p.RodInstallDepth));
            }
            if (p.Holes.Count > 0)
            {
                sb.AppendLine(string.Format("  布点：{0} 个孔｜首距 {1:0.#}｜末端距 {2:0.#}｜{3}{4}",
                    p.Holes.Count, p.GapStart, p.GapEnd, GapLine(p),
                    p.Centered ? "（首末等距居中）" : ""));
                sb.Append("  孔位：");
                // Positions are At values, measured from the start of the common stretch.
                for (int i = 0; i < p.Holes.Count; i++)
                {
                    if (i > 0) sb.Append(" · ");
                    sb.Append(string.Format("{0:0.#}", p.Holes[i].At));
                }
                sb.AppendLine("（距区间起点，mm）");
            }
            // Notes come last, in the order the steps added them.
            foreach (string s in p.Notes) sb.AppendLine("  · " + s);
            return sb.ToString();
        }
    }
}
