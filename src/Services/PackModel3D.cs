/*
 * Turns a finished packing layout into an explicit 3D model of one box, then checks that model on
 * its own terms. Build places the carton shell, the bottom and top foam, the side foam strips, the
 * corner guards and the EVA pieces. It then walks the layers to stack boards, hardware packs, pad
 * foam and gap foam, recording one height band per layer. It ends by merging vertically touching
 * foam pieces and renumbering all foam by size. Validate reads only the resulting Box3D (plus its
 * Src piece count) and returns readable problem messages, an empty list when none, while Breakdown
 * and BandText summarise the same model as text.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace Peltaren.Services
{
    /// <summary>
    /// 包装箱三维结构模型 —— 排布通过之后，把一箱货还原成
    /// 纸箱壳 + 上下泡沫 + 侧泡沫 + 纸护角/EVA 棉 + 一块一块具名字的板件 + 补差/空隙泡沫。
    ///
    /// 每块是一个有身份的实体，而非零散的尺寸参数；Validate 在模型上独立再验一遍：
    /// 越出内腔、实体重叠、箱高自洽、护角/EVA/侧泡沫的块数与位置、泡沫编号。
    ///
    /// 坐标系（单位 mm）：原点在箱外轮廓的角上，X 沿箱长、Y 沿箱宽、Z 往上。
    /// </summary>
    public static class PackModel3D
    {
        /// <summary>
        /// The integer values are part of the grouping key in MergeStackedFoams, so pad foam and
        /// gap foam never merge with each other.
        /// </summary>
        public enum Kind
        {
            Carton = 0,      // 纸箱壳（四壁 + 箱底 + 箱盖）
            BottomFoam = 1,  // 箱底泡沫（整箱铺一层）
            SideFoam = 2,    // 侧泡沫（贴护角内侧的条）
            TopFoam = 3,     // 箱面泡沫（整箱铺一层）
            Board = 4,       // 板件
            PadFoam = 5,     // 补差泡沫（板面之上补到层高）
            GapFoam = 6,     // 空隙泡沫
            Corner = 7,      // 纸护角（每角两块拼成 L 形）
            Eva = 8,         // EVA 棉（每角两块，贴在护角内侧）
            Hardware = 9,    // 五金包
        }

        /// <summary>一个实体。(X,Y,Z) 为最小角，单位 mm。</summary>
        public class Block
        {
            public Kind Kind;
            /// <summary>
            /// Position is the minimum corner and DX/DY/DZ the extents along X/Y/Z; Validate treats
            /// any extent at or below Eps as degenerate, and Add never creates such a block.
            /// </summary>
            public double X, Y, Z, DX, DY, DZ;
            public int LayerIndex;   // 所在层号；0 = 不属于任何层
            /// <summary>
            /// Code is the identity CheckCodes works on: foam gets 泡沫N after renumbering, both
            /// guard pieces at a corner share 护角1..4, and EVA pieces get EVA1, EVA2, EVA5, EVA6 and
            /// so on, four apart per corner.
            /// </summary>
            public string Code = "";
            public string Name = "";
            /// <summary>规格串，格式 `长×宽×厚`。</summary>
            public string Spec = "";
            /// <summary>
            /// Centres and maxima are computed on each access from the minimum corner and extent,
            /// so changing DZ (as merging does) updates MaxZ at once.
            /// </summary>
            public double CX { get { return X + DX / 2; } }
            public double CY { get { return Y + DY / 2; } }
            public double CZ { get { return Z + DZ / 2; } }
            public double MaxX { get { return X + DX; } }
            public double MaxY { get { return Y + DY; } }
            public double MaxZ { get { return Z + DZ; } }
            public double Volume { get { return DX * DY * DZ; } }
        }

        /// <summary>一层的高度带。</summary>
        public class LayerBand
        {
            public int Index;
            /// <summary>
            /// Build appends bands in layer order, and Validate expects each Z0 to equal the
            /// previous Z1, with the first starting on the top face of the bottom foam.
            /// </summary>
            public double Z0, Z1;      // 带的下沿/上沿
            public double Height { get { return Z1 - Z0; } }
        }

        public class BoxSpec
        {
            public double WallThk = 5;     // mm，纸箱壳厚；WallThkOf 会夹到 [0.5,50]
            public bool DrawLid;           // 要不要画箱盖
            /// <summary>
            /// Copies both settings into a new instance, so changing the copy leaves the original
            /// untouched.
            /// </summary>
            public BoxSpec Clone()
            {
                return new BoxSpec { WallThk = WallThk, DrawLid = DrawLid };
            }
        }

        /// <summary>建好的箱体模型。坐标与口径见类顶注。</summary>
        public class Box3D
        {
            public double WallThk;
            public double OuterL, OuterW, OuterH;          // 外轮廓（含纸箱壳）
            public double InnerL, InnerW, InnerH;          // 内腔
            /// <summary>
            /// Build sets all three to the wall thickness, so the cavity spans [t, t+InnerL] in X
            /// and likewise in Y and Z.
            /// </summary>
            public double CavityX0, CavityY0, CavityZ0;    // 内腔起点 = 壁厚
            public int Index = 1;                           // 第几箱
            public double PackCornerThk;                    // 纸护角厚（0=无护角）
            public double PackCornerArmW;                   // 纸护角腿宽
            public double PackEvaThk;                       // EVA 厚
            public double PackEvaLen1;                      // EVA 边长 L1
            public double PackEvaLen2;                      // EVA 边长 L2
            public double PackSideFoam;                     // 侧泡沫厚（0=无侧泡沫）
            public double PackSideClearX;                   // 前后侧泡沫条离内腔两端的距离
            public double PackSideClearY;                   // 左右侧泡沫条离内腔两端的距离
            /// <summary>
            /// Boards, hardware and pad/gap foam are offset by this amount from the cavity origin;
            /// Validate requires them to stay inside the cavity shrunk by it on every side.
            /// </summary>
            public double PackRing;                         // 排布区离内腔边的那一圈
            /// <summary>
            /// Validate compares the board plus hardware count against Src.Pieces only when this is
            /// non-null.
            /// </summary>
            public PackLayout.Result Src;                   // 对应的排布结果
            /// <summary>
            /// Linear scan over Blocks; used for the tallies in Validate and Breakdown.
            /// </summary>
            public int Count(Kind k)
            {
                int n = 0;
                for (int i = 0; i < Blocks.Count; i++)
                {
                    if (Blocks[i].Kind == k) n++;
                }
                return n;
            }
            /// <summary>
            /// Upper cavity bounds; CavityZ1 is t + RealHeight, which is where the lid starts when
            /// one is drawn.
            /// </summary>
            public double CavityX1 { get { return CavityX0 + InnerL; } }
            public double CavityY1 { get { return CavityY0 + InnerW; } }
            public double CavityZ1 { get { return CavityZ0 + InnerH; } }
            public List<Block> Blocks = new List<Block>();
            public List<LayerBand> Bands = new List<LayerBand>();
        }

        /// <summary>
        /// Eps rejects zero-size dimensions, OvEps absorbs floating noise in overlap and stacking
        /// tests, and ZEps is the looser tolerance for height and position checks.
        /// </summary>
        private const double Eps = 1e-6;
        private const double OvEps = 1e-4;     // 重叠容差（mm），只兜浮点误差
        private const double ZEps = 0.01;      // 高度对账容差（mm）

        /// <summary>
        /// A null spec means the default 5 mm; anything outside [0.5, 50] is clamped, so 0.2
        /// becomes 0.5 and 80 becomes 50.
        /// </summary>
        public static double WallThkOf(BoxSpec bs)
        {
            double t = bs == null ? 5 : bs.WallThk;
            if (t < 0.5) t = 0.5;
            if (t > 50) t = 50;
            return t;
        }

        /// <summary>由排布结果 + 壁厚算出外轮廓三尺寸（Build 与报告共用同一口径）。</summary>
        public static void OuterOf(PackLayout.Result r, BoxSpec bs, out double L, out double W, out double H)
        {
            // All three outputs are zero for a null result, so callers always get defined sizes.
            L = W = H = 0;
            if (r == null) return;
            if (bs == null) bs = new BoxSpec();
            double t = WallThkOf(bs);
            // Length and width add one wall on each side; for example, InnerL 1200 with t 5 gives
            // 1210.
            L = r.InnerL + 2 * t;
            W = r.InnerW + 2 * t;
            // Height always adds one wall for the bottom and a second only when the lid is drawn:
            // with RealHeight 300 and t 5 that is 310 with a lid and 305 without.
            H = r.RealHeight + t + (bs.DrawLid ? t : 0);
        }

        /// <summary>
        /// 把排布结果摆成一个实体箱。
        /// </summary>
        public static Box3D Build(PackLayout.Result r, PackLayout.Options opt, BoxSpec bs)
        {
            // A null result yields an empty model with zero dimensions, which Validate then
            // reports as having no entities.
            Box3D b = new Box3D();
            if (r == null) return b;
            if (opt == null) opt = new PackLayout.Options();
            if (bs == null) bs = new BoxSpec();

            double t = WallThkOf(bs);
            // Negative option values are treated as zero so every later size is non-negative; a
            // zero thickness later makes Add skip the matching blocks.
            double foamB = Math.Max(0, opt.FoamBottom);
            double foamT = Math.Max(0, opt.FoamTop);
            double cT = Math.Max(0, opt.CornerThk);
            double cW = Math.Max(0, opt.CornerArmW);      // 护角腿宽
            double eT = Math.Max(0, opt.EvaThk);           // EVA 厚
            double e1 = Math.Max(0, opt.EvaLen1);          // EVA 边长 L1
            double e2 = Math.Max(0, opt.EvaLen2);          // EVA 边长 L2
            double ring = PackLayout.PackRingOf(opt);      // 排布区离内腔边的那一圈
            double fS = PackLayout.PackSideFoamThk(opt);   // 侧泡沫厚（0=无）
            // 侧泡沫条两端离内腔端面的距离，至少 = 护角厚 + 侧泡沫厚
            double mgX = Math.Max(PackLayout.PackSideClearOf(opt, true), cT + fS);
            double mgY = Math.Max(PackLayout.PackSideClearOf(opt, false), cT + fS);

            b.WallThk = t;
            // Inner height is the layout's RealHeight; Validate later requires the band heights
            // plus bottom and top foam to add up to exactly this value.
            b.InnerL = r.InnerL; b.InnerW = r.InnerW; b.InnerH = r.RealHeight;
            b.CavityX0 = t; b.CavityY0 = t; b.CavityZ0 = t;
            // Outer size comes from OuterOf, so the model and any report use the same formula.
            OuterOf(r, bs, out b.OuterL, out b.OuterW, out b.OuterH);
            b.Src = r;
            b.PackCornerThk = cT; b.PackCornerArmW = cW;
            b.PackEvaThk = eT; b.PackEvaLen1 = e1; b.PackEvaLen2 = e2;
            b.PackSideFoam = fS; b.PackSideClearX = mgX; b.PackSideClearY = mgY;
            b.PackRing = ring;
            // A layout with no usable interior still returns the model with sizes and options
            // filled in, but with no blocks.
            if (r.InnerL <= Eps || r.InnerW <= Eps || r.RealHeight <= Eps) return b;

            // ── 纸箱壳：箱底 + 四壁，需要时加箱盖 ──
            Add(b, Kind.Carton, 0, 0, 0, b.OuterL, b.OuterW, t, "", "纸箱底", "");
            // The two end walls span the full outer width and the two side walls fit between them,
            // so the shell pieces meet without overlapping; all walls start above the bottom panel
            // and stop at t + RealHeight.
            Add(b, Kind.Carton, 0, 0, t, t, b.OuterW, r.RealHeight, "", "纸箱壁", "");
            Add(b, Kind.Carton, b.OuterL - t, 0, t, t, b.OuterW, r.RealHeight, "", "纸箱壁", "");
            Add(b, Kind.Carton, t, 0, t, b.OuterL - 2 * t, t, r.RealHeight, "", "纸箱壁", "");
            Add(b, Kind.Carton, t, b.OuterW - t, t, b.OuterL - 2 * t, t, r.RealHeight, "", "纸箱壁", "");
            // OuterH - t equals t + RealHeight, so the lid sits directly on top of the walls.
            if (bs.DrawLid)
                Add(b, Kind.Carton, 0, 0, b.OuterH - t, b.OuterL, b.OuterW, t, "", "纸箱盖", "");

            // ── 箱底/箱面泡沫 = 内腔全宽 ──
            double yBot = t + foamB;
            double yTop = t + r.RealHeight - foamT;
            int foamSeq = 0;
            // A zero foam thickness makes AddFoam skip the block without advancing foamSeq; FoamOf
            // then reads that thickness as zero.
            AddFoam(b, Kind.BottomFoam, t, t, t, r.InnerL, r.InnerW, foamB, "泡沫底", "", 0, ref foamSeq);
            AddFoam(b, Kind.TopFoam, t, t, t + r.RealHeight - foamT, r.InnerL, r.InnerW, foamT, "泡沫面", "", 0, ref foamSeq);

            // ── 侧泡沫 —— 四条贴在护角内侧，高度填满上下泡沫之间 ──
            double spH = yTop - yBot;              // 侧泡沫条的高度
            double spZ = t + foamB;                // 条底 = 箱底泡沫顶面
            // With fS zero no strips are placed, and Validate skips its side-foam checks.
            if (fS > Eps)
            {
                // Left and right strips sit just inside the corner guard thickness and run along
                // Y, inset mgY from each end; if InnerW - 2*mgY is not positive, Add drops them,
                // which matches the count Validate expects.
                AddFoam(b, Kind.SideFoam, t + cT, t + mgY, spZ, fS, r.InnerW - 2 * mgY, spH,
                    "泡沫侧", "", 0, ref foamSeq);        // 左
                AddFoam(b, Kind.SideFoam, t + r.InnerL - cT - fS, t + mgY, spZ, fS,
                    r.InnerW - 2 * mgY, spH,
                    "泡沫侧", "", 0, ref foamSeq);        // 右
                // Front and back strips mirror this along X, inset mgX from each end.
                AddFoam(b, Kind.SideFoam, t + mgX, t + cT, spZ, r.InnerL - 2 * mgX, fS, spH,
                    "泡沫侧", "", 0, ref foamSeq);        // 前
                AddFoam(b, Kind.SideFoam, t + mgX, t + r.InnerW - cT - fS, spZ, r.InnerL - 2 * mgX, fS,
                    spH,
                    "泡沫侧", "", 0, ref foamSeq);        // 后
            }

            // ── 四角纸护角（两块拼成 L 形）+ EVA 棉（两块），高度填满上下泡沫之间 ──
            double vArmW = cW - cT;                     // 第一块护角的长 = 腿宽 − 护角厚
            // Corners are handled in the order (x0,y0), (x1,y0), (x0,y1), (x1,y1); sX and sY give
            // the direction from each corner point into the cavity, so one set of placement
            // formulas serves all four.
            double cx0 = t, cy0 = t, cx1 = t + r.InnerL, cy1 = t + r.InnerW;
            double[] aX = { cx0, cx1, cx0, cx1 };   // 四角的拐点 X
            double[] aY = { cy0, cy0, cy1, cy1 };   // 四角的拐点 Y
            double[] sX = { 1, -1,  1, -1 };        // 向 +X/-X 延伸
            double[] sY = { 1,  1, -1, -1 };        // 向 +Y/-Y 延伸
            // All corner pieces share one spec built from the full arm width and strip height;
            // each of the two EVA sizes gets its own spec.
            string lSpec = string.Format("{0:0.#}×{1:0.#}×{2:0.#}", cT, cW, spH);
            string eTxt = string.Format("{0:0.#}×{1:0.#}×{2:0.#}", eT, e1, spH);
            string eTxt2 = string.Format("{0:0.#}×{1:0.#}×{2:0.#}", eT, e2, spH);
            // Example for corner 1 with t 5, cT 5, cW 50: the second piece covers X[5,55] Y[5,10]
            // and the first covers X[5,10] Y[10,55]. Together they form an L with both arms cW
            // long, and the two pieces do not overlap.
            for (int i = 0; i < 4; i++)
            {
                double px = aX[i], py = aY[i], ux = sX[i], uy = sY[i];
                // Both guard pieces at a corner share this code, which CheckCodes uses to count
                // pieces per corner.
                string nm = "护角" + (i + 1);
                // 护角第一块：X 向厚 = 护角厚，沿 Y 向接在第二块之后
                Add(b, Kind.Corner,
                    ux > 0 ? px : px - cT, uy > 0 ? py + cT : py - cW, yBot,
                    cT, vArmW, spH, nm, "纸护角", lSpec);
                // 护角第二块：X 向长 = 腿宽，Y 向厚 = 护角厚
                Add(b, Kind.Corner,
                    ux > 0 ? px : px - cW, uy > 0 ? py : py - cT, yBot,
                    cW, cT, spH, nm, "纸护角", lSpec);
                // EVA 棉两块，贴在护角内侧
                Add(b, Kind.Eva,
                    ux > 0 ? px + cT : px - cT - e2, uy > 0 ? py + cT : py - cT - eT, yBot,
                    e2, eT, spH, "EVA" + (4 * i + 1), "EVA棉", eTxt2);
                // The second EVA piece starts eT further in along Y, so it butts against the first
                // instead of overlapping it. For example, at corner 1 with t 5, cT 5, eT 10, e2
                // 80, e1 60, the first covers X[10,90] Y[10,20] and the second X[10,20] Y[20,80].
                Add(b, Kind.Eva,
                    ux > 0 ? px + cT : px - cT - eT, uy > 0 ? py + cT + eT : py - cT - eT - e1, yBot,
                    eT, e1, spH, "EVA" + (4 * i + 2), "EVA棉", eTxt);
            }

            // ── 每层的板件 + 板面之上的补差泡沫 + 空隙泡沫 ──
            double zTop0 = t + foamB;                       // 第 1 层块底 = 内腔底 + 箱底泡沫
            // Layers are stacked in list order, and each band starts where the previous layer
            // ended.
            foreach (PackLayout.Layer L in r.Layers)
            {
                // Null or zero-height layers get no band and do not advance the height, so they
                // leave no gap in the stack.
                if (L == null || L.Height <= Eps) continue;
                b.Bands.Add(new LayerBand { Index = L.Index, Z0 = zTop0, Z1 = zTop0 + L.Height });
                foreach (PackLayout.Rc p in L.Boards)
                {
                    if (p == null) continue;
                    // Layout coordinates are relative to the packing area, so the wall and the
                    // ring are added to place pieces in the cavity.
                    double x = t + ring + p.X, y = t + ring + p.Y;
                    Add(b, p.IsHw ? Kind.Hardware : Kind.Board, x, y, zTop0,
                        p.L, p.W, p.Thk, p.Code, p.Name, PackLayout.SpecOf(p), L.Index);
                    // Pad foam sits directly on the board face at zTop0 + Thk; PadThk at or below
                    // OvEps adds nothing.
                    if (!p.IsHw && p.PadThk > OvEps)        // 五金包不补泡沫
                        AddFoam(b, Kind.PadFoam, x, y, zTop0 + p.Thk, p.L, p.W, p.PadThk,
                            "泡沫", string.Format("{0:0.#}×{1:0.#}×{2:0.#}", p.L, p.W, p.PadThk), L.Index, ref foamSeq);
                }
                foreach (PackLayout.Rc g in L.Foams)
                {
                    if (g == null) continue;
                    // Gap foam fills the whole layer height over its footprint.
                    AddFoam(b, Kind.GapFoam, t + ring + g.X, t + ring + g.Y, zTop0, g.L, g.W, L.Height,
                        "泡沫", PackLayout.FoamSpecOf(g), L.Index, ref foamSeq);
                }
                zTop0 += L.Height;
            }
            // Merging has to come before the final renumbering, because merged pieces get new
            // heights and therefore new size keys.
            MergeStackedFoams(b);
            RenumberFoams(b);
            return b;
        }

        // 同位置、同底面尺寸、上下首尾相接（误差 < OvEps）的补差/空隙泡沫合并成一块。
        static void MergeStackedFoams(Box3D b)
        {
            // Nothing to merge with fewer than two blocks.
            if (b == null || b.Blocks == null || b.Blocks.Count < 2) return;
            Dictionary<string, List<Block>> byKey = new Dictionary<string, List<Block>>();
            foreach (Block k in b.Blocks)
            {
                if (k == null) continue;
                if (k.Kind != Kind.PadFoam && k.Kind != Kind.GapFoam) continue;
                // Pieces are grouped by kind plus X, Y, DX and DY rounded to 6 decimals, so only
                // identical footprints of the same kind can merge.
                string key = ((int)k.Kind)
                           + "|" + Math.Round(k.X, 6).ToString("0.######")
                           + "|" + Math.Round(k.Y, 6).ToString("0.######")
                           + "|" + Math.Round(k.DX, 6).ToString("0.######")
                           + "|" + Math.Round(k.DY, 6).ToString("0.######");
                List<Block> named;
                if (!byKey.TryGetValue(key, out named)) { named = new List<Block>(); byKey[key] = named; }
                named.Add(k);
            }
            List<Block> removed = new List<Block>();
            HashSet<Block> keepers = new HashSet<Block>();
            foreach (KeyValuePair<string, List<Block>> p in byKey)
            {
                List<Block> arr = p.Value;
                if (arr.Count < 2) continue;
                // Sorting each group by Z lets one pass keep extending the current piece while the
                // next one starts at its top.
                arr.Sort(delegate(Block a, Block c) { return a.Z.CompareTo(c.Z); });
                Block into = arr[0];
                for (int i = 1; i < arr.Count; i++)
                {
                    Block k = arr[i];
                    // A gap starts a new run, and the later piece becomes the new merge target.
                    // For example, pieces at Z 10–30, 30–50 and 60–70 become 10–50 and 60–70.
                    if (Math.Abs(k.Z - into.MaxZ) > OvEps) { into = k; continue; }
                    // The lower piece keeps its position, layer index and code and grows up to the
                    // top of the absorbed one.
                    into.DZ = k.MaxZ - into.Z;
                    removed.Add(k);
                    keepers.Add(into);
                }
            }
            if (removed.Count == 0) return;
            foreach (Block k in removed) b.Blocks.Remove(k);
            foreach (Block k in keepers)
                k.Spec = string.Format("{0:0.#}×{1:0.#}×{2:0.#}", k.DX, k.DY, k.DZ);
            // Build renumbers once more after this; the result is the same, because numbering
            // depends only on block order and sizes.
            RenumberFoams(b);
        }

        // 全箱泡沫按出现顺序编号 泡沫1..N；相同规格共用一个号
        static void RenumberFoams(Box3D b)
        {
            if (b == null || b.Blocks == null) return;
            Dictionary<string, int> fmap = new Dictionary<string, int>(StringComparer.Ordinal);
            int next = 0;
            foreach (Block k in b.Blocks)
            {
                if (k == null || !IsFoamKind(k.Kind)) continue;
                // The key is the sorted dimensions, so the same piece in any orientation shares a
                // number, handed out in Blocks order. For example, foam 1200×800×20 becomes 泡沫1,
                // and a later 800×20×1200 piece is also 泡沫1.
                string key = FoamKindKey(k);
                int num;
                if (!fmap.TryGetValue(key, out num))
                {
                    next++;
                    num = next;
                    fmap[key] = num;
                }
                k.Code = "泡沫" + num;
            }
        }

        /// <summary>
        /// Rounds each size to 0.1 mm before sorting, so tiny float differences do not split one
        /// size into two numbers; returns an empty string for null.
        /// </summary>
        internal static string FoamKindKey(Block k)
        {
            if (k == null) return "";
            double[] d = { Math.Round(k.DX, 1), Math.Round(k.DY, 1), Math.Round(k.DZ, 1) };
            Array.Sort(d);
            return string.Format("{0:0.#}×{1:0.#}×{2:0.#}", d[2], d[1], d[0]);   // 三边降序，"长×宽×厚"
        }

        /// <summary>
        /// Every block is created here: it returns null and adds nothing when any extent is at or
        /// below Eps, which is how zero-thickness options drop pieces; null strings become empty.
        /// </summary>
        static Block Add(Box3D b, Kind k, double x, double y, double z,
                         double dx, double dy, double dz, string code, string name, string spec, int layer = 0)
        {
            if (dx <= Eps || dy <= Eps || dz <= Eps) return null;   // 退化块不成立
            Block m = new Block
            {
                Kind = k, X = x, Y = y, Z = z, DX = dx, DY = dy, DZ = dz,
                Code = code ?? "", Name = name ?? "", Spec = spec ?? "", LayerIndex = layer
            };
            b.Blocks.Add(m);
            return m;
        }

        /// <summary>加一块泡沫，并按出现顺序给它一个临时编号。</summary>
        static Block AddFoam(Box3D b, Kind k, double x, double y, double z,
                             double dx, double dy, double dz, string name, string spec,
                             int layer, ref int seq)
        {
            Block m = Add(b, k, x, y, z, dx, dy, dz, "", name, spec, layer);
            // seq advances only for blocks actually added; RenumberFoams replaces these codes at
            // the end of Build.
            if (m == null) return null;
            seq++;
            m.Code = "泡沫" + seq;
            return m;
        }

        /// <summary>泡沫这一族（不含 Corner / Eva / Hardware / Carton / Board）。</summary>
        internal static bool IsFoamKind(Kind k)
        {
            return k == Kind.BottomFoam || k == Kind.SideFoam || k == Kind.TopFoam
                || k == Kind.PadFoam   || k == Kind.GapFoam;
        }

        // ════════════════ 独立验证 ══════════════════
        /// <summary>
        /// 在模型上独立验一遍。空 = 合格。查：
        ///   ① 退化块；非箱壳块全部在内腔内
        ///   ② 没有两块实体重叠
        ///   ③ Σ层高 + 上下泡沫 = 内腔高，层带首尾相接
        ///   ④ 件数、护角/EVA/侧泡沫的块数与位置、排布区、编号
        /// </summary>
        public static List<string> Validate(Box3D b)
        {
            List<string> bad = new List<string>();
            if (b == null) { bad.Add("模型为空（null）。"); return bad; }
            // An empty block list stops here, so the later checks can assume blocks exist.
            if (b.Blocks.Count == 0) { bad.Add("模型里一个实体都没有。"); return bad; }

            foreach (Block m in b.Blocks)
            {
                if (m.DX <= Eps || m.DY <= Eps || m.DZ <= Eps)
                    bad.Add(string.Format("退化块：{0} 尺寸 {1:0.###}×{2:0.###}×{3:0.###}", KName(m.Kind), m.DX, m.DY, m.DZ));
            }

            foreach (Block m in b.Blocks)
            {
                // Shell pieces lie outside the cavity by design, so only interior blocks are
                // bounds-checked, with OvEps slack.
                if (m.Kind == Kind.Carton) continue;
                if (m.X < b.CavityX0 - OvEps || m.MaxX > b.CavityX1 + OvEps ||
                    m.Y < b.CavityY0 - OvEps || m.MaxY > b.CavityY1 + OvEps ||
                    m.Z < b.CavityZ0 - OvEps || m.MaxZ > b.CavityZ1 + OvEps)
                    bad.Add(string.Format("超出内腔：{0}（层{1}）X[{2:0.##},{3:0.##}] Y[{4:0.##},{5:0.##}] Z[{6:0.##},{7:0.##}] 内腔 X[{8:0.##},{9:0.##}] Y[{10:0.##},{11:0.##}] Z[{12:0.##},{13:0.##}]",
                        KName(m.Kind), m.LayerIndex, m.X, m.MaxX, m.Y, m.MaxY, m.Z, m.MaxZ,
                        b.CavityX0, b.CavityX1, b.CavityY0, b.CavityY1, b.CavityZ0, b.CavityZ1));
            }

            // Sorting a copy by Z lets the inner loop stop at the first block starting at or above
            // the current block's top, because all following blocks start higher still.
            List<Block> blocks = new List<Block>(b.Blocks);
            blocks.Sort(delegate (Block a, Block c) { return a.Z.CompareTo(c.Z); });
            for (int i = 0; i < blocks.Count; i++)
            {
                for (int j = i + 1; j < blocks.Count; j++)
                {
                    Block k1 = blocks[i], k2 = blocks[j];
                    if (k2.Z >= k1.MaxZ - OvEps) break;
                    double ox = Math.Min(k1.MaxX, k2.MaxX) - Math.Max(k1.X, k2.X);
                    double oy = Math.Min(k1.MaxY, k2.MaxY) - Math.Max(k1.Y, k2.Y);
                    double oz = Math.Min(k1.MaxZ, k2.MaxZ) - Math.Max(k1.Z, k2.Z);
                    // Only a positive overlap on all three axes counts, so blocks that merely
                    // share a face pass.
                    if (ox > OvEps && oy > OvEps && oz > OvEps)
                        bad.Add(string.Format("实体重叠：{0}（层{1}）与 {2}（层{3}），重叠 {4:0.###}×{5:0.###}×{6:0.###}",
                            KName(k1.Kind), k1.LayerIndex, KName(k2.Kind), k2.LayerIndex, ox, oy, oz));
                }
            }

            // Example: bands of 100 and 150 with 20 mm foam below and above require an InnerH of
            // 290, within ZEps.
            double sumH = 0;
            for (int i = 0; i < b.Bands.Count; i++) sumH += b.Bands[i].Height;
            double expH = sumH + FoamOf(b, Kind.BottomFoam) + FoamOf(b, Kind.TopFoam);
            if (Math.Abs(expH - b.InnerH) > ZEps)
                bad.Add(string.Format("箱高对不上：Σ层高+上下泡沫 = {0:0.###}，内腔高 = {1:0.###}", expH, b.InnerH));

            // zc walks up the bands: each must start where the previous one ended, the first at
            // the bottom foam top, and the last must end at the top foam underside.
            double zc = b.CavityZ0 + FoamOf(b, Kind.BottomFoam);
            double zt = b.CavityZ1 - FoamOf(b, Kind.TopFoam);
            for (int i = 0; i < b.Bands.Count; i++)
            {
                LayerBand lb = b.Bands[i];
                if (Math.Abs(lb.Z0 - zc) > ZEps || lb.Z1 - lb.Z0 <= Eps)
                    bad.Add(string.Format("层带第 {0} 段不连续：Z0 = {1:0.###}，期望 {2:0.###}", i + 1, lb.Z0, zc));
                zc = lb.Z1;
            }
            if (b.Bands.Count > 0 && Math.Abs(zc - zt) > ZEps)
                bad.Add(string.Format("层带顶面 = {0:0.###}，期望 {1:0.###}（上泡沫底）", zc, zt));

            if (b.Src != null)
            {
                // Boards and hardware are both counted, since Src.Pieces is compared against their
                // sum.
                int cnt = b.Count(Kind.Board) + b.Count(Kind.Hardware);
                if (cnt != b.Src.Pieces)
                    bad.Add(string.Format("板件件数 {0} ≠ 排布结果 {1}（板件 {2} + 五金包 {3}）",
                        cnt, b.Src.Pieces, b.Count(Kind.Board), b.Count(Kind.Hardware)));
            }

            // 护角/EVA 块数：上下泡沫之间有高度时，每角护角 1~2 块、EVA 按边长 0~2 块
            bool hasMidHeight = b.InnerH - FoamOf(b, Kind.BottomFoam) - FoamOf(b, Kind.TopFoam) > Eps;
            double eG = b.PackCornerArmW - b.PackCornerThk;   // 护角腿宽 − 护角厚
            int wantC = 0, wantE = 0;
            // Expected counts mirror Build: four second pieces whenever guards have thickness,
            // four first pieces only when the arm width exceeds that thickness, and four EVA
            // pieces for each positive EVA length.
            if (hasMidHeight && b.PackCornerThk > Eps)
            {
                wantC += 4;
                if (eG > Eps) wantC += 4;
            }
            if (hasMidHeight && b.PackEvaThk > Eps)
            {
                if (b.PackEvaLen2 > Eps) wantE += 4;
                if (b.PackEvaLen1 > Eps) wantE += 4;
            }
            int haveC = b.Count(Kind.Corner);
            int haveE = b.Count(Kind.Eva);
            if (haveC != wantC)
                bad.Add(string.Format("纸护角块数 {0} ≠ 期望 {1}（四角 × 每根块数）", haveC, wantC));
            if (haveE != wantE)
                bad.Add(string.Format("EVA 块数 {0} ≠ 期望 {1}（四角 × 每角 2 块）", haveE, wantE));
            // Corner, EVA and side foam blocks must each span exactly from the bottom foam top to
            // the top foam underside.
            if (hasMidHeight)
            {
                double yBot = b.CavityZ0 + FoamOf(b, Kind.BottomFoam);   // 箱底泡沫顶面
                double yTop = b.CavityZ1 - FoamOf(b, Kind.TopFoam);      // 箱面泡沫底面
                for (int i = 0; i < b.Blocks.Count; i++)
                {
                    Block m = b.Blocks[i];
                    if (m.Kind != Kind.Corner && m.Kind != Kind.Eva && m.Kind != Kind.SideFoam) continue;
                    if (Math.Abs(m.Z - yBot) > ZEps || Math.Abs(m.MaxZ - yTop) > ZEps)
                        bad.Add(string.Format("{0} 没通高：Z[{1:0.###},{2:0.###}]，期望 [{3:0.###},{4:0.###}]",
                            KName(m.Kind), m.Z, m.MaxZ, yBot, yTop));
                }
            }

            // The packing area is the cavity shrunk by PackRing on every side; boards, hardware,
            // pad foam and gap foam must stay inside it within ZEps.
            double rx = b.CavityX0 + b.PackRing, ry = b.CavityY0 + b.PackRing;
            double rx1 = b.CavityX1 - b.PackRing, ry1 = b.CavityY1 - b.PackRing;
            for (int i = 0; i < b.Blocks.Count; i++)
            {
                Block m = b.Blocks[i];
                if (m.Kind != Kind.Board && m.Kind != Kind.Hardware
                    && m.Kind != Kind.PadFoam && m.Kind != Kind.GapFoam) continue;
                if (m.X < rx - ZEps || m.MaxX > rx1 + ZEps || m.Y < ry - ZEps || m.MaxY > ry1 + ZEps)
                    bad.Add(string.Format("越出排布区：{0}（层{1}）X[{2:0.##},{3:0.##}] Y[{4:0.##},{5:0.##}] 排布区 X[{6:0.##},{7:0.##}] Y[{8:0.##},{9:0.##}]",
                        KName(m.Kind), m.LayerIndex, m.X, m.MaxX, m.Y, m.MaxY, rx, rx1, ry, ry1));
            }

            // The code checks add their findings to the same list as every other check.
            CheckCodes(b, bad);

            // 侧泡沫：护角厚 + 侧泡沫厚 = 圈厚；块数与位置
            if (b.PackSideFoam > Eps)
            {
                // The ring must equal corner thickness plus side foam thickness, so that the
                // strips end exactly at the packing area edge.
                if (Math.Abs(b.PackCornerThk + b.PackSideFoam - b.PackRing) > ZEps)
                    bad.Add(string.Format("侧泡沫与 EVA 不同层：护角 {0:0.###} + 侧泡沫 {1:0.###} = {2:0.###} ≠ 圈厚 {3:0.###}",
                        b.PackCornerThk, b.PackSideFoam, b.PackCornerThk + b.PackSideFoam, b.PackRing));
                // 侧泡沫块数 = 左右 2 + 前后 2，放不下的那一对没有
                int nSpad = 0;
                // A pair is expected only when its length after both end clearances is positive,
                // matching Add dropping degenerate strips.
                if (b.InnerW - 2 * b.PackSideClearY > Eps) nSpad += 2;
                if (b.InnerL - 2 * b.PackSideClearX > Eps) nSpad += 2;
                int haveSf = b.Count(Kind.SideFoam);
                if (haveSf != nSpad)
                    bad.Add(string.Format("侧泡沫块数 {0} ≠ 期望 {1}（左右 2 + 前后 2，放不下就没有）", haveSf, nSpad));
                for (int i = 0; i < b.Blocks.Count; i++)
                {
                    Block m = b.Blocks[i];
                    if (m.Kind != Kind.SideFoam) continue;
                    // The smaller horizontal side tells the strips apart: a smaller DY means a
                    // front/back strip whose thickness runs along Y; otherwise it is a left/right
                    // strip.
                    bool shortIsY = m.DY < m.DX;
                    double along = shortIsY ? m.Y : m.X, adep = shortIsY ? m.DY : m.DX;
                    double nearW = shortIsY ? b.CavityY0 : b.CavityX0;
                    double farW = shortIsY ? b.CavityY1 : b.CavityX1;
                    // 条贴在护角内侧：近墙起点 = 内壁 + 护角厚；远墙起点 = 内壁 − 护角厚 − 侧泡沫厚
                    double nearClear = nearW + b.PackCornerThk;
                    double farClear = farW - b.PackCornerThk - b.PackSideFoam;
                    bool onNear = Math.Abs(along - nearClear) <= ZEps;
                    bool onFar = Math.Abs(along - farClear) <= ZEps;
                    if (!(onNear || onFar) || Math.Abs(adep - b.PackSideFoam) > ZEps)
                        bad.Add(string.Format("侧泡沫径向不对：起点 {0:0.###}（期望 近墙 {1:0.###} 或 远墙 {2:0.###}），厚 {3:0.###}（期望 {4:0.###}）",
                            along, nearClear, farClear, adep, b.PackSideFoam));
                    // Along its length a strip must start at the side clearance and run the cavity
                    // length minus both clearances.
                    double crossClear = shortIsY ? b.CavityX0 + b.PackSideClearX : b.CavityY0 + b.PackSideClearY;
                    double crossLen = shortIsY ? b.InnerL - 2 * b.PackSideClearX : b.InnerW - 2 * b.PackSideClearY;
                    double cross = shortIsY ? m.X : m.Y, crossLen0 = shortIsY ? m.DX : m.DY;
                    if (Math.Abs(cross - crossClear) > ZEps || Math.Abs(crossLen0 - crossLen) > ZEps)
                        bad.Add(string.Format("侧泡沫长度不对：起点 {0:0.###}（期望 {1:0.###}），长 {2:0.###}（期望 {3:0.###}）",
                            cross, crossClear, crossLen0, crossLen));
                }
            }

            // 护角贴住纸箱内壁：X 或 Y 方向至少一边贴着内腔边界
            {
                // In Build, the first piece of each L touches the X wall and the second touches
                // both walls, so both pass this test.
                for (int i = 0; i < b.Blocks.Count; i++)
                {
                    Block m = b.Blocks[i];
                    if (m.Kind != Kind.Corner) continue;
                    bool atWallX = Math.Abs(m.X - b.CavityX0) <= ZEps || Math.Abs(m.MaxX - b.CavityX1) <= ZEps;
                    bool atWallY = Math.Abs(m.Y - b.CavityY0) <= ZEps || Math.Abs(m.MaxY - b.CavityY1) <= ZEps;
                    if (!atWallX && !atWallY)
                        bad.Add(string.Format("纸护角没贴住纸箱内壁：X[{0:0.###},{1:0.###}] Y[{2:0.###},{3:0.###}]（腔壁 X[{4:0.###},{5:0.###}] Y[{6:0.###},{7:0.###}]）",
                            m.X, m.MaxX, m.Y, m.MaxY, b.CavityX0, b.CavityX1, b.CavityY0, b.CavityY1));
                }
            }

            return bad;
        }

        /// <summary>
        /// Appends to the caller's list instead of returning one; it checks foam codes, then corner
        /// grouping, then EVA uniqueness.
        /// </summary>
        static void CheckCodes(Box3D b, List<string> bad)
        {
            // 泡沫编号：形如 泡沫N，同号同规格，款号从 1 连排
            {
                List<int> ids = new List<int>();
                Dictionary<int, string> specOf = new Dictionary<int, string>();
                for (int i = 0; i < b.Blocks.Count; i++)
                {
                    Block m = b.Blocks[i];
                    if (!IsFoamKind(m.Kind)) continue;
                    int n;
                    // Substring(2) skips the two-character 泡沫 prefix; a missing or non-numeric
                    // suffix, or a number below 1, is reported and left out of the sequence check.
                    if (string.IsNullOrEmpty(m.Code) || !m.Code.StartsWith("泡沫")
                        || !int.TryParse(m.Code.Substring(2), out n) || n < 1)
                    {
                        bad.Add(string.Format("{0} 的编号不成体系：`{1}`（应为 `泡沫N`）", KName(m.Kind), m.Code));
                        continue;
                    }
                    ids.Add(n);
                    string sp = FoamKindKey(m);
                    string seen;
                    // All blocks that share a number must have the same orientation-independent
                    // size key.
                    if (!specOf.TryGetValue(n, out seen)) specOf[n] = sp;
                    else if (!string.Equals(seen, sp, StringComparison.Ordinal))
                        bad.Add(string.Format("泡沫{0} 底下有两款不同规格（{1} / {2}）—— 只有同款才能共号", n, seen, sp));
                }
                // After sorting and removing duplicates, the numbers must be exactly 1..k; for
                // example, 1, 2, 4 is reported at the third number, and only the first break is
                // reported.
                ids.Sort();
                List<int> distinct = new List<int>();
                for (int i = 0; i < ids.Count; i++)
                    if (distinct.Count == 0 || distinct[distinct.Count - 1] != ids[i]) distinct.Add(ids[i]);
                for (int i = 0; i < distinct.Count; i++)
                    if (distinct[i] != i + 1)
                    {
                        bad.Add(string.Format("泡沫款号不连续：第 {0} 个款号是 泡沫{1}（应从 1 连排到 {2} 款）", i + 1, distinct[i], distinct.Count));
                        break;
                    }
            }

            // 护角：每根 L 形护角由 1~2 块拼成，四个角都要有
            Dictionary<string, int> cCount = new Dictionary<string, int>();
            for (int i = 0; i < b.Blocks.Count; i++)
            {
                Block m = b.Blocks[i];
                if (m.Kind != Kind.Corner) continue;
                if (!cCount.ContainsKey(m.Code)) cCount[m.Code] = 0;
                cCount[m.Code]++;
            }
            foreach (KeyValuePair<string, int> p in cCount)
                if (p.Value < 1 || p.Value > 2)
                    bad.Add(string.Format("{0} 有 {1} 块（一根 L 形护角最多由 2 块拼成）", p.Key, p.Value));
            // The four-corner check runs only when some guard piece exists, since zero-thickness
            // guards produce none.
            if (cCount.Count > 0)
                for (int i = 1; i <= 4; i++)
                    if (!cCount.ContainsKey("护角" + i))
                        bad.Add("缺 护角" + i + "（四个角都要有一根）");

            // EVA 编号不重复
            List<string> cEc = new List<string>();
            for (int i = 0; i < b.Blocks.Count; i++)
            {
                Block m = b.Blocks[i];
                if (m.Kind != Kind.Eva) continue;
                cEc.Add(m.Code);
            }
            HashSet<string> cUs = new HashSet<string>();
            for (int i = 0; i < cEc.Count; i++) cUs.Add(cEc[i]);
            // A repeated code shows up as fewer distinct codes than EVA blocks.
            if (cUs.Count != cEc.Count)
                bad.Add(string.Format("EVA 编号有重复：{0} 块却只有 {1} 个不同的号", cEc.Count, cUs.Count));
        }

        /// <summary>
        /// Returns the DZ of the first block of that kind, or 0 when none exists, which matches
        /// Build omitting zero-thickness foam; Build adds at most one bottom and one top foam
        /// block.
        /// </summary>
        static double FoamOf(Box3D b, Kind k)
        {
            for (int i = 0; i < b.Blocks.Count; i++) if (b.Blocks[i].Kind == k) return b.Blocks[i].DZ;
            return 0;
        }

        /// <summary>
        /// Display names for messages; an unknown value falls back to "?".
        /// </summary>
        static string KName(Kind k)
        {
            switch (k)
            {
                case Kind.Carton: return "箱壳";
                case Kind.BottomFoam: return "箱底泡沫";
                case Kind.SideFoam:
                    return "侧泡沫";
                case Kind.TopFoam: return "箱面泡沫";
                case Kind.Board: return "板件";
                case Kind.PadFoam: return "补差泡沫";
                case Kind.GapFoam: return "空隙泡沫";
                case Kind.Corner: return "纸护角";
                case Kind.Eva: return "EVA棉";
                case Kind.Hardware: return "五金包";
                default: return "?";
            }
        }

        // ════════════════ 人读：分解 / 层带 ══════════════════
        /// <summary>一箱里各种块的数量。</summary>
        public static string Breakdown(Box3D b)
        {
            // Counts every kind plus the total block count, all in one line.
            if (b == null) return "（空）";
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("箱壳 {0} ｜ 箱底泡沫 {1} ｜ 侧泡沫 {2} ｜ 箱面泡沫 {3} ｜ 纸护角 {4} ｜ EVA {5} ｜ 板件 {6} ｜ 五金包 {7} ｜ 补差泡沫 {8} ｜ 空隙泡沫 {9} ｜ 合计 {10}",
                b.Count(Kind.Carton), b.Count(Kind.BottomFoam), b.Count(Kind.SideFoam), b.Count(Kind.TopFoam),
                b.Count(Kind.Corner), b.Count(Kind.Eva),
                b.Count(Kind.Board), b.Count(Kind.Hardware), b.Count(Kind.PadFoam), b.Count(Kind.GapFoam),
                b.Blocks.Count);
            return sb.ToString();
        }

        /// <summary>层带一览。</summary>
        public static string BandText(Box3D b)
        {
            // A null model or one without bands returns a fixed placeholder; otherwise there is
            // one entry per band, in band order.
            if (b == null || b.Bands.Count == 0) return "（没有层）";
            List<string> parts = new List<string>();
            for (int i = 0; i < b.Bands.Count; i++)
            {
                LayerBand lb = b.Bands[i];
                parts.Add(string.Format("第{0}层 {1:0.#}（Z {2:0.#}→{3:0.#}）", lb.Index, lb.Height, lb.Z0, lb.Z1));
            }
            return string.Join(" ｜ ", parts.ToArray());
        }
    }
}
