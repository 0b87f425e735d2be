/*
 * Works out how flat parts and an optional hardware pack fit into a crate, layer by layer, with
 * foam filling the gaps. Compute is the entry point. It adds the hardware pack through
 * WithHardware, splits each entry into single instances, and takes the layout area as the largest
 * length by the largest width. It then packs layers either from a caller's layer plan
 * (GroupByLayer, with optional base growth via FitArea) or automatically, thickest pieces first.
 * Each layer goes through PackLayer → PackLayerCore → MaxRects, then CenterLayer and BuildFoams,
 * and FinishLayer records its pad fill. Hardware in automatic mode is placed last, and layer
 * heights plus top and bottom foam give the box height.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peltaren.Services;

/// <summary>
/// 板箱包装排布算法。
/// 固定步骤：①拆成单件 ②底面积取最大长×最大宽 ③按分层把板件铺进每一层（可自动放大箱底）
/// ④每层空处铺泡沫 ⑤算实际箱高。
/// </summary>
public static class PackLayout
{
    /// <summary>
    /// Default thickness in mm for the top, bottom and general foam options.
    /// </summary>
    public const double DefaultFoam = 20;
    public const double FoamSliverRatio = 0.004;   // 面积小于排布区这个比例的泡沫碎片不铺
    /// <summary>
    /// Tolerance used in every size comparison, so values that differ only by floating-point noise
    /// count as equal.
    /// </summary>
    const double Eps = 1e-6;
    const double FitStep = 10;                     // 箱底放大步长
    /// <summary>
    /// Code given to the hardware-pack part that WithHardware appends.
    /// </summary>
    public const string HwCode = "五金包1";

    /// <summary>
    /// Settings read by Compute and the packing helpers; Compute replaces a null instance with
    /// these defaults.
    /// </summary>
    public class Options
    {
        public bool AutoGrowBox;              // 箱底面积不够时自动加大
        public double FoamThk = DefaultFoam;  // EVA/泡沫厚度
        /// <summary>
        /// FoamTop and FoamBottom are added once each to both VolHeight and RealHeight.
        /// </summary>
        public double FoamTop = DefaultFoam;
        public double FoamBottom = DefaultFoam;
        public double CornerThk = 5;          // 角包厚度
        public double CornerArmW = 50;        // 角包腿部宽度
        public double EvaThk = 10;            // EVA 框厚度
        public double EvaLen1 = 50;           // 左右两边 EVA 长度
        public double EvaLen2 = 50;           // 上下两边 EVA 长度
        /// <summary>
        /// Lets the packer and the fit checks turn a non-square piece 90 degrees.
        /// </summary>
        public bool AllowRotate = true;
        public double HwL = 300, HwW = 200, HwH = 150;   // 五金包尺寸
        /// <summary>
        /// True makes HwH the thickness; false makes the smallest of the three sizes the thickness.
        /// </summary>
        public bool HwUpright = true;
        /// <summary>
        /// Gate checked by WithHardware; when false no hardware pack is added.
        /// </summary>
        public bool HwOn;
    }

    /// <summary>一侧的包装圈厚度（角包 + EVA 框）。</summary>
    public static double PackRingOf(Options opt) => opt == null ? 0 : Math.Max(0, opt.CornerThk) + Math.Max(0, opt.EvaThk);

    /// <summary>侧面泡沫厚度（EVA 厚度）。</summary>
    public static double PackSideFoamThk(Options opt) => opt == null ? 0 : Math.Max(0, opt.EvaThk);

    /// <summary>有泡沫一侧到板件净区的距离。</summary>
    public static double PackSideClearOf(Options opt, bool foamAlongX)
    {
        // With default options, foam along X gives 5 + 50 = 55, and otherwise 5 + 10 + 50 = 65.
        if (opt is null) return 0;
        double t = Math.Max(0, opt.CornerThk), e = Math.Max(0, opt.EvaThk);
        return foamAlongX ? t + Math.Max(0, opt.EvaLen2) : t + e + Math.Max(0, opt.EvaLen1);
    }

    /// <summary>按数量拆成单件；尺寸写成长≥宽，无效尺寸跳过。</summary>
    public static List<Part> Expand(IList<Part> parts)
    {
        // Each kept entry becomes Qty identical copies with L ≥ W. For example, 300×600 with Qty 3
        // gives three 600×300 pieces.
        var list = new List<Part>();
        if (parts == null) return list;
        foreach (var a in parts)
        {
            // Pieces with a non-positive length or width are dropped, not repaired.
            if (a.L <= Eps || a.W <= Eps) continue;
            // Part is a struct, so p is a copy and the caller's list is not changed.
            var p = a;
            p.L = Math.Max(a.L, a.W); p.W = Math.Min(a.L, a.W);
            // A quantity below 1 still yields one piece.
            p.Qty = a.Qty < 1 ? 1 : a.Qty;
            for (int k = 0; k < p.Qty; k++) list.Add(p);
        }
        return list;
    }

    /// <summary>五金包落地尺寸：竖放时高度为厚；否则最小边为厚，其余两边从大到小为长、宽。</summary>
    public static bool HwSizeOf(Options opt, out double L, out double W, out double T)
    {
        // Outputs are zero whenever false is returned.
        L = W = T = 0;
        if (opt == null) return false;
        double a = HwClampDim(opt.HwL), b = HwClampDim(opt.HwW), c = HwClampDim(opt.HwH);
        // Any size that clamps to 0 (non-positive, NaN or infinite) means no hardware pack.
        if (a <= 0 || b <= 0 || c <= 0) return false;
        // With sizes 100, 200, 300: upright gives T=300, L=200, W=100, and flat gives T=100,
        // L=300, W=200.
        if (opt.HwUpright)
        {
            T = c;
            L = Math.Max(a, b);
            W = Math.Min(a, b);
        }
        else
        {
            T = Math.Min(a, Math.Min(b, c));
            var dims = new List<double> { a, b, c };
            dims.Sort((p, q) => q.CompareTo(p));
            L = dims[0];
            W = dims[1];
        }
        return true;
    }

    /// <summary>
    /// Maps NaN, infinity and non-positive values to 0, raises values under 10 to 10 and caps
    /// values at 5000.
    /// </summary>
    static double HwClampDim(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return 0;
        if (v <= 0) return 0;
        if (v < 10) return 10;
        if (v > 5000) return 5000;
        return v;
    }

    /// <summary>五金包临时并入板件清单（清单里已有五金包则不再加）。</summary>
    public static List<Part> WithHardware(IList<Part> parts, Options opt)
    {
        // Works on a copy of the list, so appending the hardware pack never touches the caller's
        // list.
        var list = new List<Part>();
        if (parts != null) foreach (var p in parts) list.Add(p);
        if (opt == null || !opt.HwOn) return list;
        // If any entry is already flagged as hardware, a second one is not appended.
        foreach (var p in list) if (p.IsHw) return list;
        if (!HwSizeOf(opt, out double l, out double w, out double t)) return list;
        list.Add(new Part { Code = HwCode, Name = "", L = l, W = w, T = t, Qty = 1, IsHw = true });
        return list;
    }

    /// <summary>
    /// Automatic layering; same as passing no layer plan.
    /// </summary>
    public static Result Compute(IList<Part> parts, Options opt)
    {
        return Compute(parts, opt, null);
    }

    /// <summary>
    /// layerOf, when given, holds one layer number per expanded piece, in the same order Expand
    /// produces them.
    /// </summary>
    public static Result Compute(IList<Part> parts, Options opt, IList<int> layerOf)
    {
        var res = new Result();
        if (opt == null) opt = new Options();

        // Hardware is added here, so it counts toward the area maximums, Pieces and the layer plan
        // length.
        var all = WithHardware(parts, opt);    // 五金包临时并入（只改本次计算）
        if (all.Count == 0) { res.Notes.Add("没有可排的板件。"); return res; }

        // 过滤无效尺寸；尺寸写成长≥宽
        var valid = new List<Part>();
        // Same filter and normalization as Expand, so valid lists the distinct entries that Expand
        // later multiplies by quantity.
        foreach (var a in all)
        {
            if (a.L <= Eps || a.W <= Eps) continue;
            var p = a;
            double l = Math.Max(a.L, a.W), w = Math.Min(a.L, a.W);
            p.L = l; p.W = w;
            p.Qty = a.Qty < 1 ? 1 : a.Qty;
            valid.Add(p);
        }
        if (valid.Count == 0) { res.Notes.Add("没有有效尺寸的板件。"); return res; }
        // Codes counts valid part entries excluding hardware, not pieces.
        int codeCount = 0; foreach (var p in valid) if (!p.IsHw) ++codeCount;
        res.Codes = codeCount;

        var insts = new List<Inst>();
        foreach (var p in Expand(all)) insts.Add(new Inst { P = p, I = insts.Count });
        res.Pieces = insts.Count;
        // Starts every piece at layer 0, which stays the marker for a piece that was never placed.
        res.InstanceLayer = new List<int>(new int[insts.Count]);

        var placed = new List<Inst>();   // 待自动分层的件

        // --- 分层 ---
        var internalF = layerOf;
        // A plan whose length differs from the piece count is dropped entirely, and packing falls
        // back to automatic.
        if (internalF != null && internalF.Count != insts.Count)
        {
            res.Notes.Add(
                $"分层表给了 {internalF.Count} 层号、实际有 {insts.Count} 件，对不上 ⇒ 本次按**自动分层**排（分层表已忽略）。");
            internalF = null;
        }

        var layerPlan = new int[insts.Count];
        // byN is non-null only in planned mode, and base growth depends on it.
        var byN = internalF != null ? GroupByLayer(internalF, insts, layerPlan) : null;
        // Length and width maxima may come from different parts. For example, 1200×600 and 900×800
        // give an area of 1200×800.
        res.AreaL = valid.Max(p => p.L);
        res.AreaW = valid.Max(p => p.W);
        res.AreaAutoL = res.AreaL; res.AreaAutoW = res.AreaW;
        // Base growth runs only with a layer plan, because automatic layering always starts a new
        // layer for what does not fit.
        if (opt.AutoGrowBox && byN != null)
        {
            double needL, needW; int fatL;
            var ok = FitArea(byN, opt, res.AreaL, res.AreaW, out needL, out needW, out fatL);
            if (ok)
            {
                // Area fields change only when FitArea returned something strictly larger.
                if (needL > res.AreaL + Eps || needW > res.AreaW + Eps)
                {
                    res.AreaL = needL; res.AreaW = needW; res.AreaGrowLayer = fatL;
                    // f is the area ratio. For example, 1200×800 grown to 1200×900 gives ×1.125.
                    var f = res.AreaAutoL * res.AreaAutoW > Eps ? (needL * needW) / (res.AreaAutoL * res.AreaAutoW) : 1;
                    res.AreaFitNote = $"箱底按第 {fatL} 层放大：排布区 {needL:0.#} × {needW:0.#} mm（原 {res.AreaAutoL:0.#} × {res.AreaAutoW:0.#}，面积 ×{f:0.##}）";
                }
            }
            else res.Notes.Add("箱底放大搜到上限仍装不下（算法异常，请把这一行发我）。");
        }

        // 内框
        double ring = PackRingOf(opt);   // 一侧包装圈（角包 + EVA 框）
        // Default ring is 5 + 10 = 15 per side, so an area of 1200 becomes an inner size of 1230.
        res.InnerL = res.AreaL + 2 * ring;
        res.InnerW = res.AreaW + 2 * ring;

        // 理论高度 = 板件体积 ÷ 底面积 + 上下泡沫
        double volSum = 0;
        // Hardware is excluded from the board volume.
        foreach (var i in insts) if (!i.P.IsHw) volSum += i.P.L * i.P.W * i.P.T;
        res.BoardVolume = volSum;
        // For example, 19,200,000 mm³ on 1200×800 gives 20, plus 20 + 20 foam = 60.
        res.VolHeight = volSum / (res.AreaL * res.AreaW) + opt.FoamTop + opt.FoamBottom;

        // --- 逐层打包 ---
        var layerInsts = new List<List<Inst>>();
        var special = new List<Inst>();
        // Only automatic mode holds hardware back; in planned mode the hardware pack is packed in
        // its planned layer like any board.
        if (internalF == null)
        {
            foreach (var i in insts) { if (i.P.IsHw) special.Add(i); else placed.Add(i); }
        }
        else
        {
            // Planned layers are packed first at the height of their thickest piece; pieces that
            // do not fit go to placed and become extra layers after them.
            for (int fi = 1; fi <= byN.Count; fi++)
            {
                var bucket = byN[fi - 1];
                if (bucket.Count == 0) continue;
                double lh = bucket.Max(x => x.P.T);
                var layer = new Layer { Index = res.Layers.Count + 1, Height = lh };
                var acc = PackLayer(layer, bucket, res.AreaL, res.AreaW, opt, ref res.SliversSkipped);

                foreach (var x in acc) res.InstanceLayer[x.I] = layer.Index;
                // Inst is a class, so Contains and Remove match by reference and identical parts
                // stay distinct.
                foreach (var x in bucket) if (!acc.Contains(x)) placed.Add(x);
                FinishLayer(layer, res);
                res.Layers.Add(layer); layerInsts.Add(new List<Inst>(acc));
            }
        }

        // guard caps the loop at 10000 layers.
        int guard = 0;
        while (placed.Count > 0 && guard < 10000)
        {
            guard++;
            // Each automatic layer takes the thickest remaining piece's height, and thinner pieces
            // fill in beside it with a top pad.
            double lh = placed.Max(x => x.P.T);
            var layer = new Layer { Index = res.Layers.Count + 1, Height = lh };
            var acc = PackLayer(layer, placed, res.AreaL, res.AreaW, opt, ref res.SliversSkipped);
            // An empty result means even the thickest remaining piece cannot be placed; the rest
            // keep layer 0.
            if (acc.Count == 0) { res.Notes.Add("有板件放不进排布区，已停止（请检查箱底长宽设置）。"); break; }

            foreach (var x in acc) { placed.Remove(x); res.InstanceLayer[x.I] = layer.Index; }
            FinishLayer(layer, res);
            res.Layers.Add(layer); layerInsts.Add(new List<Inst>(acc));
        }
        // 五金包：先塞进高度够的层；再试把较矮的层加高；都不行才单独占一层
        foreach (var hw in special)
        {
            bool done = false;
            for (int li = 0; li < res.Layers.Count; li++)
            {
                var layer = res.Layers[li];
                // Stage one only uses layers already at least as tall as the hardware pack.
                if (layer.Height < hw.P.T - Eps) continue;
                // The layer is repacked from scratch with the hardware pack added, and the result
                // is accepted only if every earlier piece is still placed.
                var attempt = new List<Inst>(layerInsts[li]) { hw };
                var layer2 = new Layer { Index = layer.Index, Height = layer.Height };
                // Repacks use a local sliver counter, so SliversSkipped is not changed by these
                // retries.
                int s = 0;
                var used = PackLayer(layer2, attempt, res.AreaL, res.AreaW, opt, ref s);
                if (!used.Contains(hw) || !KeptAll(layerInsts[li], used)) continue;
                // Boards and foams are replaced, but the height is kept.
                layer.Boards = layer2.Boards; layer.Foams = layer2.Foams; layerInsts[li] = used;
                res.InstanceLayer[hw.I] = layer.Index;
                FinishLayer(layer, res);
                done = true; break;
            }
            // Stage two tries lower layers raised to the hardware pack's thickness.
            if (!done && res.Layers.Count > 0)
            {
                var cand = new List<int>();
                for (int li = 0; li < res.Layers.Count; li++)
                    if (res.Layers[li].Height < hw.P.T - Eps) cand.Add(li);
                // 加高最少的层优先，同样加高时板件面积小的优先
                cand.Sort((p, q) =>
                {
                    // With hardware 150 thick, layers of 18 and 25 need raises of 132 and 125, so
                    // the 25 layer is tried first.
                    double dp = hw.P.T - res.Layers[p].Height, dq = hw.P.T - res.Layers[q].Height;
                    if (Math.Abs(dp - dq) > Eps) return dp.CompareTo(dq);
                    return AreaOf(layerInsts[p]).CompareTo(AreaOf(layerInsts[q]));
                });
                foreach (int li in cand)
                {
                    var layer = res.Layers[li];
                    double gives = layer.Height;
                    var attempt = new List<Inst>(layerInsts[li]) { hw };
                    // The repacked layer is set to the hardware thickness, so boards in it get
                    // larger top pads.
                    var att = new Layer { Index = layer.Index, Height = hw.P.T };
                    int s = 0;
                    var h2 = PackLayer(att, attempt, res.AreaL, res.AreaW, opt, ref s);
                    if (h2.Contains(hw) && KeptAll(layerInsts[li], h2))
                    {
                        layer.Height = hw.P.T; layer.Boards = att.Boards; layer.Foams = att.Foams; layerInsts[li] = h2;
                        res.InstanceLayer[hw.I] = layer.Index;
                        FinishLayer(layer, res);
                        res.Notes.Add(
                            $"五金包（厚 {hw.P.T:0.#}mm）并进第 {layer.Index} 层：该层由 {gives:0.#} 长高到 {hw.P.T:0.#}mm，箱高只多 {hw.P.T - gives:0.#}mm（比单独一层省 {gives:0.#}mm）。");
                        done = true; break;
                    }
                }
            }
            // Stage three puts the hardware pack in a layer of its own; if even that fails it
            // stays at layer 0.
            if (!done)
            {
                var layer = new Layer { Index = res.Layers.Count + 1, Height = hw.P.T };
                int s = 0;
                var used = PackLayer(layer, new List<Inst>(new[] { hw }), res.AreaL, res.AreaW, opt, ref s);
                if (used.Count > 0)
                {
                    res.InstanceLayer[hw.I] = layer.Index;
                    FinishLayer(layer, res);
                    res.Layers.Add(layer);
                    layerInsts.Add(new List<Inst>(used));
                    res.Notes.Add(
                        $"五金包厚 {hw.P.T:0.#}mm，已有各层就算让它长高也摆不下（平面面积不够）⇒ 只能单独占一层。" +
                        $"想让它跟板件挤同一层，把它改成「横放」或减小尺寸。");
                }
                else res.Notes.Add($"五金包 {hw.P.L:0.#}×{hw.P.W:0.#}×{hw.P.T:0.#} 放不进排布区，本次已跳过。");
            }
        }

        // GroupByLayer never returns an empty group, so planned layer indexes equal the compressed
        // plan numbers, and any mismatch (moved to an extra layer or unplaced) is reported.
        if (byN != null)
            foreach (var i in insts)
                if (res.InstanceLayer[i.I] != layerPlan[i.I]) res.OverrideProblems.Add($"第 {layerPlan[i.I]} 层放不下 {(string.IsNullOrEmpty(i.P.Code) ? "板件" : i.P.Code)} {i.P.L:0.#}×{i.P.W:0.#}×{i.P.T:0.#}（那一层已经摆到边了）");

        // 实际箱高 = 各层高度累加 + 上下泡沫
        double hsum = 0; foreach (var L in res.Layers) hsum += L.Height;
        // Uses actual layer heights, including any raise made for the hardware pack.
        res.RealHeight = hsum + opt.FoamTop + opt.FoamBottom;

        if (res.Layers.Count == 0) res.Notes.Add("没有排出任何一层。");
        return res;
    }

    // ---------- 分层 ----------
    /// <summary>按给定层号分组（层号小于 1 按 1 算，层号压缩成连续的 1..n）；plan 记下每件希望落在哪层。</summary>
    static List<List<Inst>> GroupByLayer(IList<int> assigned, List<Inst> insts, int[] plan)
    {
        // Layer numbers below 1 are treated as 1. For example, {3, 0, 7, 3} gives distinct values
        // {1, 3, 7}, mapped to 2, 1, 3, 2.
        var dis = new List<int>();
        foreach (int c in assigned)
        {
            int f = c < 1 ? 1 : c;
            if (!dis.Contains(f)) dis.Add(f);
        }
        dis.Sort();
        var map = new Dictionary<int, int>();                 // 原层号 → 连续层号
        for (int i = 0; i < dis.Count; i++) map[dis[i]] = i + 1;

        var result = new List<List<Inst>>();
        for (int fi = 1; fi <= dis.Count; fi++)
        {
            var grp = new List<Inst>();
            foreach (var x in insts)
            {
                // Relies on assigned having one entry per piece, which Compute checks before
                // calling.
                int f = assigned[x.I] < 1 ? 1 : assigned[x.I];
                if (map[f] != fi) continue;
                grp.Add(x);
                if (plan != null) plan[x.I] = fi;   // 希望落在哪层
            }
            result.Add(grp);
        }
        return result;
    }

    /// <summary>
    /// Rounds up to a multiple of step; the 1e-9 keeps exact multiples from moving. For example,
    /// 805 gives 810 and 800 stays 800.
    /// </summary>
    static double RoundUpTo(double v, double step)
    {
        if (step <= Eps) return v;
        return Math.Ceiling(v / step - 1e-9) * step;
    }

    /// <summary>箱底放大：分别试只加宽、只加长，取面积较小的方案。</summary>
    static bool FitArea(List<List<Inst>> groups, Options opt, double baseL, double baseW,
                        out double needL, out double needW, out int byLayer)
    {
        // Outputs start at the base size, so an empty plan returns success unchanged.
        needL = baseL; needW = baseW; byLayer = 0;
        if (groups == null || groups.Count == 0) return true;
        double dimByW, dimByL; int fatW, fatL;
        bool okW = FitAlong(groups, opt, baseL, baseW, true, out dimByW, out fatW);
        bool okL = FitAlong(groups, opt, baseL, baseW, false, out dimByL, out fatL);
        if (!okW && !okL) return false;
        // Compares the two grown areas. For example, base 1200×800 widened to 900 gives 1,080,000
        // and lengthened to 1300 gives 1,040,000, so lengthening is chosen.
        if (okW && (!okL || baseL * dimByW <= dimByL * baseW + Eps))   // 面积相同时加宽优先
        { needL = baseL; needW = dimByW; byLayer = fatW; }
        else { needL = dimByL; needW = baseW; byLayer = fatL; }
        return true;
    }

    // 沿一个方向按 FitStep 逐步放大，直到各层都装得下；上限为各层板件边长之和
    static bool FitAlong(List<List<Inst>> groups, Options opt, double baseL, double baseW,
                         bool growW, out double gotDim, out int byLayer)
    {
        // baseBy is the dimension being grown and cross is the one held fixed.
        double baseBy = growW ? baseW : baseL; double cross = growW ? baseL : baseW;
        gotDim = baseBy; byLayer = 0;
        // byLayer stays 0 when no growth is needed.
        if (FirstLayerThatFails(groups, opt, baseL, baseW) < 0) return true;   // 原尺寸够用
        // Upper bound: the base plus the largest per-layer sum of the grown side, as if that
        // layer's pieces lay end to end.
        double sumBy = baseBy;
        foreach (var g in groups)
        {
            double s = baseBy;
            foreach (var i in g) s += growW ? i.P.W : i.P.L;
            if (s > sumBy) sumBy = s;
        }
        double a = RoundUpTo(baseBy, FitStep), b = RoundUpTo(sumBy, FitStep);
        // Tries sizes in FitStep steps; the first size that fits every layer wins.
        for (double d = a; d <= b + Eps; d += FitStep)
        {
            double L2 = growW ? cross : d, W2 = growW ? d : cross;
            if (FirstLayerThatFails(groups, opt, L2, W2) < 0)
            {
                gotDim = d;   // 装得下
                if (d > baseBy + Eps)
                {
                    // The layer that fails one step smaller is reported, 1-based, as the one that
                    // forced the growth.
                    double py = d - FitStep;   // 上一步还装不下的层就是撑大箱底的层
                    int G = FirstLayerThatFails(groups, opt, growW ? cross : py, growW ? py : cross);
                    byLayer = G + 1;
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>第一个装不下的层（下标），都装得下返回 −1。</summary>
    static int FirstLayerThatFails(List<List<Inst>> groups, Options opt, double L, double W)
    {
        // A degenerate area fails at the first layer.
        if (L <= Eps || W <= Eps) return 0;
        for (int gi = 0; gi < groups.Count; gi++)
        {
            var bucket = groups[gi];
            if (bucket.Count == 0) continue;
            double area = 0;
            bool dimFail = false;
            // Cheap checks (each piece's size, then total area) run before the trial packing.
            foreach (var x in bucket)
            {
                area += x.P.L * x.P.W;
                bool fits = x.P.L <= L + Eps && x.P.W <= W + Eps;
                // Rotation counts only when allowed and the piece is not square.
                bool fitsRot = opt.AllowRotate && Math.Abs(x.P.L - x.P.W) > Eps
                               && x.P.L <= W + Eps && x.P.W <= L + Eps;
                if (!fits && !fitsRot) { dimFail = true; break; }
            }
            if (dimFail) return gi;                        // 单件尺寸放不下
            if (area > L * W + Eps) return gi;             // 面积不够
            // The probe gets the real 1-based index, so the even-layer rotated attempt matches the
            // final packing; makeFoams false skips foam.
            var probe = new Layer { Index = gi + 1 };
            probe.Height = bucket.Max(x => x.P.T);
            int slivers = 0;
            if (PackLayer(probe, bucket, L, W, opt, ref slivers, false).Count != bucket.Count) return gi;
        }
        return -1;
    }

    /// <summary>排一层并铺泡沫。</summary>
    static List<Inst> PackLayer(Layer layer, List<Inst> group, double areaL, double areaW, Options opt, ref int slivers)
    {
        // Always builds foam.
        return PackLayer(layer, group, areaL, areaW, opt, ref slivers, true);
    }

    /// <summary>偶数层先试转 90 度排（能全装下才用），否则按常规方向排。</summary>
    static List<Inst> PackLayer(Layer layer, List<Inst> group, double areaL, double areaW, Options opt, ref int slivers, bool makeFoams)
    {
        // On even layers with more than one piece, packing on the 90-degree-turned area is tried
        // first.
        if (layer.Index % 2 == 0 && group != null && group.Count > 1)
        {
            int saved = slivers;
            var rotLayer = new Layer { Index = layer.Index, Height = layer.Height };
            var acc = PackLayerCore(rotLayer, group, areaL, areaW, opt, ref slivers, makeFoams, true);
            int fit = 0;
            // fit counts pieces thin enough for this layer. PackLayerCore skips thicker ones, so
            // reaching fit means every eligible piece was placed.
            foreach (var i in group) if (i.P.T <= layer.Height + Eps) fit++;
            if (fit > 0 && acc.Count >= fit)
            {
                layer.Boards = rotLayer.Boards;
                layer.Foams = rotLayer.Foams;
                return acc;
            }
            // The rejected rotated attempt already added its slivers, so the counter is restored.
            slivers = saved;
        }
        return PackLayerCore(layer, group, areaL, areaW, opt, ref slivers, makeFoams, false);
    }

    /// <summary>把整层板件平移到排布区中央。</summary>
    static void CenterLayer(List<Rc> bs, double areaL, double areaW)
    {
        if (bs == null || bs.Count == 0) return;
        // Takes the bounding box of all boards.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var r in bs)
        {
            minX = Math.Min(minX, r.X); minY = Math.Min(minY, r.Y);
            maxX = Math.Max(maxX, r.X + r.L); maxY = Math.Max(maxY, r.Y + r.W);
        }
        // For example, an area of 1200 with boards spanning 0..1000 gives dx = 100.
        double dx = (areaL - (maxX - minX)) * 0.5 - minX;
        double dy = (areaW - (maxY - minY)) * 0.5 - minY;
        if (Math.Abs(dx) <= Eps && Math.Abs(dy) <= Eps) return;
        foreach (var r in bs) { r.X += dx; r.Y += dy; }
    }

    /// <summary>核心排布（rot90：在转 90 度的排布区里排，落地时再转回来）。返回已摆的件。</summary>
    static List<Inst> PackLayerCore(Layer layer, List<Inst> group, double areaL, double areaW, Options opt, ref int slivers, bool makeFoams, bool rot90)
    {
        var acc = new List<Inst>();
        // When rot90 is set, the packer's area is W×L instead of L×W.
        var mr = new MaxRects(rot90 ? areaW : areaL, rot90 ? areaL : areaW);
        double h = layer.Height;
        // Thickest first, then larger footprint. ToList takes a snapshot of the order.
        foreach (var i in group.OrderByDescending(x => x.P.T).ThenByDescending(x => x.P.L * x.P.W).ToList())
        {
            // Pieces thicker than the layer are left out of acc.
            if (i.P.T > h + Eps) continue;
            double ox, oy, ow, oh;
            if (!mr.Insert(i.P.L, i.P.W, opt.AllowRotate, out ox, out oy, out ow, out oh)) continue;
            // 转回「长沿 X、宽沿 Y」的坐标
            double ax = rot90 ? areaL - oy - oh : ox;
            double ay = rot90 ? ox : oy;
            double ow2 = rot90 ? oh : ow;
            double oh2 = rot90 ? ow : oh;
            layer.Boards.Add(new Rc { X = ax, Y = ay, L = ow2, W = oh2, OL = i.P.L, OW = i.P.W,
                Code = i.P.Code, Name = i.P.Name, Qty = i.P.Qty, IsFoam = false,IsHw = i.P.IsHw, Thk = i.P.T,
                PadThk = i.P.IsHw || h - i.P.T <= .05 ? 0 : h - i.P.T });
            acc.Add(i);
        }
        // Centering runs before foam, so foam fills the margins on both sides.
        CenterLayer(layer.Boards, areaL, areaW);
        if (makeFoams)
            layer.Foams = BuildFoams(layer.Boards, areaL, areaW, h, ref slivers);
        return acc;
    }

    static void FinishLayer(Layer layer, Result r)
    {
        // PadFill is total pad volume over the area. For example, a 1000×500 board with a 7 mm pad
        // on 1200×800 gives about 3.65 mm.
        double pad = 0;
        foreach (var b in layer.Boards) if (b.PadThk > 0) pad += b.L * b.W * b.PadThk;
        layer.PadFill = r.AreaL * r.AreaW > Eps ? pad / (r.AreaL * r.AreaW) : 0;
    }
    static bool KeptAll(List<Inst> before, List<Inst> after)
    {
        // Matches by reference; an empty or null list of earlier pieces always counts as kept.
        if (before == null || before.Count == 0) return true;
        foreach (var x in before) if (!after.Contains(x)) return false;   // 原有的件必须都还在
        return true;
    }
    static double AreaOf(List<Inst> list)
    {
        double s = 0;
        if (list == null) return 0;
        // Hardware and null entries do not count toward the area used for sorting.
        foreach (var x in list) if (x != null && !x.P.IsHw) s += x.P.L * x.P.W;
        return s;
    }

    // 网格化：按板件边线切格子，空格子横向、纵向合并成泡沫块
    static List<Rc> BuildFoams(List<Rc> boards, double blkW, double blkH, double thk, ref int slivers)
    {
        // Foam blocks are as thick as the layer and cover only free cells of a grid cut at every
        // board edge.
        var segs = new List<Rc>();
        if (blkW <= Eps || blkH <= Eps) return segs;
        var xs = new SortedSet<double> { 0, blkW };
        var ys = new SortedSet<double> { 0, blkH };
        foreach (var r in boards)
        {
            // Edges are rounded to 6 decimals so nearly equal coordinates collapse into one grid
            // line.
            xs.Add(Math.Round(r.X, 6)); xs.Add(Math.Round(r.X + r.L, 6));
            ys.Add(Math.Round(r.Y, 6)); ys.Add(Math.Round(r.Y + r.W, 6));
        }
        var Xs = xs.ToList(); var Ys = ys.ToList();
        int nx = Xs.Count - 1, ny = Ys.Count - 1;
        if (nx <= 0 || ny <= 0) return segs;
        var occ = new bool[nx, ny];
        for (int ix = 0; ix < nx; ix++)
            for (int iy = 0; iy < ny; iy++)
            {
                // A cell counts as covered if its centre lies inside any board, within Eps.
                double cx = (Xs[ix] + Xs[ix + 1]) / 2, cy = (Ys[iy] + Ys[iy + 1]) / 2;
                foreach (var r in boards)
                    if (cx > r.X - Eps && cx < r.X + r.L + Eps && cy > r.Y - Eps && cy < r.Y + r.W + Eps)
                    { occ[ix, iy] = true; break; }
            }

        // For example, 1200×800 × 0.004 = 3840 mm², so a 20×150 strip (3000) is dropped.
        double sliverCap = blkW * blkH * FoamSliverRatio;
        for (int ix = 0; ix < nx; ix++)
            for (int iy = 0; iy < ny; iy++)
            {
                if (occ[ix, iy]) continue;
                int x2 = ix;
                while (x2 + 1 < nx && !occ[x2 + 1, iy]) x2++;
                int y2 = iy; bool up = true;
                while (up && y2 + 1 < ny) { for (int x = ix; x <= x2; x++) if (occ[x, y2 + 1]) { up = false; break; } if (up) y2++; }
                // Merged cells are marked as covered so no later block reuses them.
                for (int x = ix; x <= x2; x++) for (int y = iy; y <= y2; y++) occ[x, y] = true;
                double tw = Xs[x2 + 1] - Xs[ix]; double th = Ys[y2 + 1] - Ys[iy];
                if (tw * th < sliverCap) { slivers++; continue; }    // 碎片不铺，只计数
                segs.Add(new Rc { X = Xs[ix], Y = Ys[iy], L = tw, W = th, Code = "", Name = "泡沫", Qty = 1, IsFoam = true, Thk = thk });
            }
        return segs;
    }

    /// <summary>板件规格「长×宽×厚」（按原始尺寸）。</summary>
    public static string SpecOf(Rc b)
    {
        // Boards carry OL and OW, the part's long and short sides; foam has them at 0 and falls
        // back to its placed size.
        double L = b.OL > Eps ? b.OL : b.L, W = b.OW > Eps ? b.OW : b.W;
        return $"{L:0.#}×{W:0.#}×{b.Thk:0.#}";
    }
    /// <summary>泡沫规格「长×宽×厚」。</summary>
    public static string FoamSpecOf(Rc f)
    {
        return $"{f.L:0.#}×{f.W:0.#}×{f.Thk:0.#}";
    }

    public class Result
    {
        public double AreaL, AreaW;           // 排布区尺寸
        public double InnerL, InnerW;         // 内框尺寸
        public double AreaAutoL, AreaAutoW;   // 自动放大前的尺寸
        /// <summary>
        /// Set from FitAlong's 1-based failing layer when the base grew.
        /// </summary>
        public int AreaGrowLayer;             // 哪一层把箱底撑大（0 = 没放大过）
        public double RealHeight;             // 实际箱高：各层高度 + 上下泡沫
        public double VolHeight;              // 板件体积 ÷ 底面积 + 上下泡沫
        public double BoardVolume;            // 板件总体积
        /// <summary>
        /// Pieces counts expanded pieces, hardware included.
        /// </summary>
        public int Pieces;
        public int Codes;
        /// <summary>
        /// Foam fragments dropped as slivers; hardware retries are not counted.
        /// </summary>
        public int SliversSkipped;
        public List<Layer> Layers = new List<Layer>();
        public string AreaFitNote = "";
        public List<string> Notes = new List<string>();
        /// <summary>
        /// 1-based layer for each piece in expansion order; 0 means not placed.
        /// </summary>
        public List<int> InstanceLayer = new List<int>();
        /// <summary>
        /// Filled only in planned mode, one line per piece not in its planned layer.
        /// </summary>
        public List<string> OverrideProblems = new List<string>();
    }

    /// <summary>一层的板件与泡沫。</summary>
    public class Layer
    {
        /// <summary>
        /// 1-based; even indexes trigger the rotated packing attempt.
        /// </summary>
        public int Index;
        /// <summary>
        /// Thickest piece in the layer, or the hardware thickness if the layer was raised.
        /// </summary>
        public double Height;
        /// <summary>板件上方补垫泡沫体积 ÷ 排布区面积。</summary>
        public double PadFill;
        /// <summary>
        /// Includes the hardware pack's footprint when it shares the layer.
        /// </summary>
        public double BoardArea => Boards.Sum(b => b.L * b.W);
        public List<Rc> Boards = new List<Rc>();
        public List<Rc> Foams = new List<Rc>();
    }

    public class Rc
    {
        public double X, Y, L, W;                             // 左下角坐标与摆放后的长宽
        public string Code, Name;
        public int Qty;
        /// <summary>
        /// IsFoam separates foam blocks from boards in the same type.
        /// </summary>
        public bool IsFoam, IsHw;
        public double Thk;
        public double PadThk;                                 // 板件上方补垫厚度（层高 − 板厚）
        public double OL, OW;                                 // 原始长宽
    }

    class Inst
    {
        /// <summary>
        /// Copy of the normalized part (L ≥ W).
        /// </summary>
        public Part P;
        /// <summary>
        /// Position in Compute's piece list.
        /// </summary>
        public int I;
    }

    /// <summary>MaxRects 装箱（最短边贴合优先）。</summary>
    class MaxRects
    {
        /// <summary>
        /// Each entry is {x, y, width, height}; entries may overlap, and each stays a maximal free
        /// rectangle.
        /// </summary>
        readonly List<double[]> _free = new List<double[]>();

        public MaxRects(double bw, double bh)
        {
            _free.Add(new[] { 0, 0, bw, bh });
        }

        /// <summary>
        /// Picks the free rectangle that leaves the smallest short-side gap, with the long-side gap
        /// as tie-break, and places the piece at its lower-left corner.
        /// </summary>
        public bool Insert(double w, double h, bool rot, out double ox, out double oy, out double ow, out double oh)
        {
            ox = oy = 0;
            ow = w; oh = h;
            double bestShort = double.MaxValue, bestLong = double.MaxValue;
            int best = -1;
            double bw = w, bh = h;
            for (int i = 0; i < _free.Count; i++)
            {
                var fr = _free[i];
                // For example, in a 1200×800 free area a 600×300 piece leaves a short gap of 500
                // upright but 200 turned, so the turned 300×600 placement wins.
                if (fr[2] >= w - Eps && fr[3] >= h - Eps)
                {
                    double s = Math.Min(fr[2] - w, fr[3] - h);
                    double l = Math.Max(fr[2] - w, fr[3] - h);
                    if (s < bestShort - Eps || Math.Abs(s - bestShort) <= Eps && l < bestLong - Eps)
                    { bestShort = s; bestLong = l; best = i; bw = w; bh = h; }
                }
                if (rot && Math.Abs(w - h) > Eps && fr[2] >= h - Eps && fr[3] >= w - Eps)
                {
                    double s = Math.Min(fr[2] - h, fr[3] - w);
                    double l = Math.Max(fr[2] - h, fr[3] - w);
                    if (s < bestShort - Eps || Math.Abs(s - bestShort) <= Eps && l < bestLong - Eps)
                    { bestShort = s; bestLong = l; best = i; bw = h; bh = w; }
                }
            }
            // Returns false when no free rectangle fits in either orientation.
            if (best < 0) return false;
            var pick = _free[best];
            ox = pick[0]; oy = pick[1];
            ow = bw; oh = bh;
            Split(ox, oy, ow, oh);
            return true;
        }

        void Split(double x, double y, double w, double h)
        {
            var next = new List<double[]>();
            foreach (var c in _free)
            {
                // Free rectangles not overlapping the placed piece are kept as they are.
                if (x >= c[0] + c[2] - Eps || x + w <= c[0] + Eps || y >= c[1] + c[3] - Eps || y + h <= c[1] + Eps)
                {
                    next.Add(c);
                    continue;
                }
                // Each overlapped rectangle becomes up to four strips (below, above, left, right),
                // each spanning its full other side, so the strips overlap.
                if (y > c[1] + Eps) next.Add(new[] { c[0], c[1], c[2], y - c[1] });
                if (y + h < c[1] + c[3] - Eps) next.Add(new[] { c[0], y + h, c[2], c[1] + c[3] - (y + h) });
                if (x > c[0] + Eps) next.Add(new[] { c[0], c[1], x - c[0], c[3] });
                if (x + w < c[0] + c[2] - Eps) next.Add(new[] { x + w, c[1], c[0] + c[2] - (x + w), c[3] });
            }
            _free.Clear();
            // Zero-width or zero-height strips are dropped before pruning.
            foreach (var d in next) if (d[2] > Eps && d[3] > Eps) _free.Add(d);
            Prune();
        }

        // 去掉被其他空闲矩形完全包含的矩形
        void Prune()
        {
            // Removes any rectangle contained in another. Of two identical rectangles the higher
            // index is removed first, so one always survives.
            for (int i = _free.Count - 1; i >= 0; i--)
                for (int j = _free.Count - 1; j >= 0; j--)
                {
                    if (i == j) continue;
                    var a = _free[i]; var b = _free[j];
                    if (a[0] >= b[0] - Eps && a[1] >= b[1] - Eps && a[0] + a[2] <= b[0] + b[2] + Eps && a[1] + a[3] <= b[1] + b[3] + Eps)
                    { _free.RemoveAt(i); break; }
                }
        }
    }

    /// <summary>
    /// Value type: assignments copy it, which Expand and Compute rely on when normalizing.
    /// </summary>
    public struct Part
    {
        public string Code;
        public string Name;
        public double L;
        public double W;
        public double T;
        public int Qty;
        public bool IsHw;
    }
}
