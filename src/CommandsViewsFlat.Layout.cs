/*
 * Lays out a part's orthographic views around a main view and moves the finished group into model
 * space. PlanLayout first estimates the text height and the gap between views. It then picks which
 * faces to output and marks side views to stand upright. It runs PlaceOrthoViews twice, unrotated
 * and turned 90°, compares the framed area of each, and runs it a third time with the chosen
 * orientation and logging. Isometric views are stacked at the top-right corner. CenterTasksOn or
 * PlaceTasksAtCursor then shift every view by one shared offset; the latter advances a batch
 * cursor that can start from TryGetBatchStart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Peltaren.Services;

namespace Peltaren
{
    /// <summary>
    /// 视图输出：主视图 + 正交视图的分组摆位、排版方向判定（竖排 / 整组转 90°），
    /// 以及按批次把整组视图落到当前视口右侧。
    /// </summary>
    public partial class CommandsViewsFlat
    {
        // ============================================================================
        //  主视图 + 正交视图的分组摆位
        // ============================================================================

        /// <summary>视图任务合集：[主视 + 各正交视]。</summary>
        private static List<CommandsViewsFlat.ViewTask> PlaceOrthoViews(Vector3d f, Vector3d objSize, double gap,
            List<KeyValuePair<string, Vector3d>> others,
            Dictionary<string, Vector3d> uprightUp, bool swapAxes,
            Action<string> log, out List<KeyValuePair<string, Vector3d>> isoList,
            out double minX, out double minY, out double maxX, out double maxY)
        {
            // PlanLayout passes null for its two trial runs, so a no-op logger lets every later
            // call skip null checks.
            if (log == null) log = _ => { };
            List<CommandsViewsFlat.ViewTask> tasks = new List<CommandsViewsFlat.ViewTask>();
            isoList = new List<KeyValuePair<string, Vector3d>>();

            // right and upAxis span the main view's plane; each other view's direction is
            // projected onto them to decide which side of the main view it goes on.
            ViewAxes(f, out Vector3d right, out Vector3d upAxis);
            // Third-angle placement only applies when the setting matches that exact string; a
            // null config or any other value gives first-angle placement.
            bool thirdAngle = _cfg != null && string.Equals(_cfg.ProjectionAngle, "第三角", StringComparison.Ordinal);

            // 主视图占一号格位
            string mainName = DirToViewName(f) ?? "主视图";
            // The main view always sits at the origin with no upright axis, and its slot size
            // seeds the occupied cell.
            CommandsViewsFlat.ViewTask mainTask = MakeViewTask(mainName, f, new Point2d(0, 0),
                null, swapAxes);
            ViewSlotSize(f, objSize, mainTask.SwapWH, out double Mw, out double Mh);
            tasks.Add(mainTask);
            log($"主视图 = {mainName}（尺寸 {Mw:0.#} × {Mh:0.#}，视平面右轴 {FmtVec(right)}、上轴 {FmtVec(upAxis)}）");

            // 四个边界（先让主视图占掉 1×画面宽 × 1×画面高，再往外摆）
            double cellL = -Mw * 0.5, cellR = Mw * 0.5;
            // The cell edges start at the main view's half extents: Mw = 400 and Mh = 200 give
            // cellL = -200, cellR = 200, cellT = 100 and cellB = -100.
            double cellT = Mh * 0.5, cellB = -Mh * 0.5;

            // 沿四个方向外推；同侧多个视图时后摆的再往外推
            double leftX = cellL, rightX = cellR;
            // These running edges only grow outward, so a second view on the same side is stacked
            // beyond the first, one gap apart.
            double upY = cellT, downY = cellB;

            // Holds the view that looks against f until every other view is placed, because it has
            // no in-plane side of its own.
            KeyValuePair<string, Vector3d>? backView = null;

            foreach (var kv in others)
            {
                // Names containing the isometric marker skip placement and go into isoList for the
                // caller to position.
                Vector3d dir = kv.Value;
                string name = kv.Key;

                // 轴测视图：追加在末尾（名含「轴测」）
                if (name.Contains("轴测")) { isoList.Add(kv); continue; }

                // 视向在视平面上的投影 · 摆位靠它
                double prX = -dir.DotProduct(right);
                // Example without swap or third-angle: dir = right gives prX = -1 and prY = 0, so
                // the view lands right of the main view; dir = upAxis gives prY = 1, so it lands
                // below.
                double prY = dir.DotProduct(upAxis);
                // Taken before the 90° swap, so it reflects the unrotated projection; it only
                // chooses srcUp below.
                bool hAxisMain = Math.Abs(prY) > Math.Abs(prX); // 上轴为主 = 垂直摆
                // 整组转 90°：把投影也一起转（(p_r, p_u) → (-p_u, p_r)）
                if (swapAxes) { double tmp = prX; prX = -prY; prY = tmp; }

                // 视向与主视方向相反（后视）：平面内无方位，单独处理
                double alongF = dir.DotProduct(f);
                // A direction within about 8° of -f (dot below -0.99) projects to almost nothing
                // in the plane, so it cannot pick a side by the rule below.
                if (Math.Abs(alongF) > 0.99 && alongF < 0)
                {
                    backView = kv;
                    continue; // 单摆，完事后再退到它的位置
                }

                // uprightUp comes from PlanLayout and names the side views that are turned to
                // stand upright.
                bool hasUpright = uprightUp.TryGetValue(name, out Vector3d uprightAxis);
                string uprightLog = hasUpright
                    ? "竖放"
                    : "";
                // The view is built once with the candidate up axis and once with the current
                // choice. If the two disagree on swapping width and height, the candidate turns
                // the view 90° relative to the current choice, and it is adopted.
                if (_cfg is not null && _cfg.UprightSideViews)
                {
                    // For views stacked vertically the candidate up is dir × right, normalised;
                    // otherwise it is the main view's up axis.
                    Vector3d srcUp = hAxisMain ? (dir.CrossProduct(right).GetNormal()) : upAxis;
                    bool swapOk = MakeViewTask(name, dir, new Point2d(0, 0), srcUp, swapAxes).SwapWH,
                         keepOk = MakeViewTask(name, dir, new Point2d(0, 0), hasUpright ? uprightAxis : (Vector3d?)null, swapAxes).SwapWH;
                    if (swapOk != keepOk)
                    {
                        uprightAxis = srcUp;
                        hasUpright = true;
                        uprightLog = "长边对长边→转90°";
                    }
                }
                // The center stays at the origin until the side and stacking position are known.
                var task = MakeViewTask(name, dir, new Point2d(0, 0), hasUpright ? uprightAxis : (Vector3d?)null, swapAxes);
                // w and h already account for SwapWH, so the running edge grows by the size the
                // view actually occupies.
                ViewSlotSize(dir, objSize, task.SwapWH, out double w, out double h);
                string why = swapAxes
                    ? $"整组转 90° 后 pr = {prX:0.###}、pu = {prY:0.###}"
                    : $"d·{(Math.Abs(prY) > Math.Abs(prX) ? "上轴" : "右轴")} = {(Math.Abs(prY) > Math.Abs(prX) ? prY : prX):0.###}";

                // 第三角在此参与翻侧。
                if (thirdAngle)
                {
                    // Mirroring both projections sends each view to the opposite side from
                    // first-angle. It runs after `why` is built, so the log shows the unflipped
                    // values.
                    prX = -prX;
                    prY = -prY; // 第三角摆位上下、左右对调
                }
                // The larger projection component chooses vertical or horizontal stacking; an
                // exact tie goes horizontal.
                if (Math.Abs(prY) > Math.Abs(prX))
                {
                    double centerY;
                    // Example: downY = -100, gap = 20, h = 150 give centerY = -100 - 20 - 75 =
                    // -195 and a new downY of -270.
                    if (prY > 0) { centerY = downY - gap - h * 0.5; downY = centerY - h * 0.5; }
                    else { centerY = upY + gap + h * 0.5; upY = centerY + h * 0.5; }
                    // Vertical neighbours share the main view's x = 0, and horizontal ones share y
                    // = 0.
                    task.Center = new Point2d(0, centerY);
                    tasks.Add(task);
                    log($"{name} → 主视图{(prY > 0 ? "下方" : "上方")}（{why}）{(thirdAngle ? "｜第三角" : "")}{(uprightLog.Length > 0 ? $"｜{uprightLog}" : "")}");
                }
                else
                {
                    double centerX;
                    // Example: leftX = -200, gap = 20, w = 300 give centerX = -370 and a new leftX
                    // of -520.
                    if (prX > 0) { centerX = leftX - gap - w * 0.5; leftX = centerX - w * 0.5; }
                    else { centerX = rightX + gap + w * 0.5; rightX = centerX + w * 0.5; }
                    task.Center = new Point2d(centerX, 0);
                    tasks.Add(task);
                    log($"{name} → 主视图{(prX > 0 ? "左方" : "右方")}（{why}）{(thirdAngle ? "｜第三角" : "")}{(uprightLog.Length > 0 ? $"｜{uprightLog}" : "")}");
                }
            }

            // 后视退到右侧那一摞的右边（`rightX` 已含所有右侧视图）；整组转 90° 时摆到上方。
            if (backView is KeyValuePair<string, Vector3d> bv)
            {
                // Because it is placed last, rightX or upY already includes every view on that
                // side, so the back view goes outermost.
                Vector3d dir = bv.Value;
                CommandsViewsFlat.ViewTask task = MakeViewTask(bv.Key, dir, new Point2d(0, 0),
                    null, swapAxes);
                ViewSlotSize(dir, objSize, task.SwapWH, out double w, out double h);
                // When the whole group is turned 90°, the right-hand stack becomes the upper one,
                // so the back view moves above.
                if (swapAxes)
                {
                    double centerY = upY + gap + h * 0.5;
                    upY = centerY + h * 0.5;
                    task.Center = new Point2d(0, centerY);
                }
                else
                {
                    double centerX = rightX + gap + w * 0.5;
                    rightX = centerX + w * 0.5;
                    task.Center = new Point2d(centerX, 0);
                }
                tasks.Add(task);
                log($"{bv.Key} → {(swapAxes ? "整组转 90° 后 · 主视图上方对位" : (bv.Key == "后视" ? "左视图右边（第一角后视标准位）" : "主视图右侧对位"))}（d ≈ -主视方向，平面内无方位）");
            }

            // The bounds cover the main cell and every placed orthographic view, but not the
            // isometric views left in isoList.
            minX = leftX;
            maxX = Math.Max(cellR, rightX);
            minY = downY;
            maxY = Math.Max(cellT, upY);
            return tasks;
        }

        // ============================================================================
        //  占地预估与排版方向（自动判定竖排 / 整组转 90°）
        // ============================================================================
        #region 占地预估 / 排版方向

        /// <summary>
        /// 排版：估字高与视图间隙 → 选出要出的面 → 竖排 / 横排两种摆位比较框占地 → 轴测视图补到整组右上角。
        /// </summary>
        private List<CommandsViewsFlat.ViewTask> PlanLayout(Vector3d f, Vector3d objSize, double cellSize, double frameMarginK, out List<string> log)
        {
            // Entries are appended in processing order, and the final PlaceOrthoViews run appends
            // to the same list through log.Add.
            log = new List<string>();
            // Normalising f lets the dot-product tests against 1 and -1 here and in
            // PlaceOrthoViews work as angle checks.
            f = f.GetNormal();
            ViewAxes(f, out Vector3d right, out Vector3d upAxis);

            // 估字高的参考：六个基本视图里最宽的那个
            double maxViewW = 0;
            // The widest unswapped slot of the six standard views drives the text-height estimate,
            // so the gap scales with annotation size.
            foreach (string stdName in new[] { "前视", "后视", "左视", "右视", "俯视", "仰视" })
            {
                Vector3d? stdDir = ViewNameToDir(stdName);
                if (stdDir.HasValue)
                {
                    ViewSlotSize(stdDir.Value, objSize, false, out double sw, out _);
                    if (sw > maxViewW) maxViewW = sw;
                }
            }
            if (_cfg != null && _cfg.ShowIso)
            {
                Vector3d? isoDir = ViewNameToDir(_cfg.IsoKind);
                if (isoDir.HasValue)
                {
                    ViewSlotSize(isoDir.Value, objSize, false, out double isoW, out _);
                    // Auto-scale gives a factor of 0, so only a manual scale, clamped to 0..1, can
                    // let the isometric view raise maxViewW.
                    double isoScale = _cfg.IsoAutoScale ? 0 : Math.Max(0, Math.Min(1, _cfg.IsoManualScale));
                    if (isoW * isoScale > maxViewW) maxViewW = isoW * isoScale;
                }
            }

            // 相邻视图间隙：按标注光环自动算
            double th = ViewDim.EstimateTh(maxViewW, _cfg == null ? 0 : _cfg.DimTextDiv);
            // The halo is the annotation band around each view, derived from the estimated text
            // height.
            double halo = ViewDim.EstimateHalo(th, 1.5);
            double oldGap = cellSize * 0.12;
            // With no config the gap scale defaults to 2.5, and it is clamped to 0.5..10 so
            // extreme settings cannot collapse or blow up the spacing.
            double gapScale = _cfg == null ? 2.5 : _cfg.ViewGapScale;
            if (gapScale < 0.5) gapScale = 0.5;
            if (gapScale > 10) gapScale = 10;
            // Example: cellSize = 100 and halo = 40 give baseGap = max(15, 46) = 46, and a scale
            // of 2.5 gives a gap of 115.
            double baseGap = Math.Max(cellSize * 0.15, halo * 1.15);
            double gap = baseGap * gapScale;
            // oldGap only feeds this log comparison and does not affect placement.
            string gapChange = gap > oldGap + 0.5
                ? $"放大 {gap / Math.Max(oldGap, 0.01):0.##} 倍"
                : "未变";
            log.Add($"相邻视图间隙 = {gap:0.#}mm（按标注光环自动算：估计字高 {th:0.##} → 单侧标注光环 {halo:0.#}mm（含链文字被挤出的 {ViewDim.TextEscapeK:0.##}×字高），× 1.15 安全系数 = {baseGap:0.#}mm，× 视图间距倍数 {gapScale:0.###}；老口径 cellSize×0.12 = {oldGap:0.#}mm，本次{gapChange}）");

            // 勾选的视图
            string mainName = DirToViewName(f) ?? "主视图";
            List<KeyValuePair<string, Vector3d>> others = new List<KeyValuePair<string, Vector3d>>();
            bool mainChecked = false;
            // A name whose direction matches f within 1e-6 marks the main view; every other known
            // name becomes a candidate, and unknown names are skipped with a log entry.
            foreach (string name in ViewsFlatSettings.EnabledNames(_cfg))
            {
                Vector3d? dir = ViewNameToDir(name);
                if (!dir.HasValue)
                {
                    log.Add("未知视图名「" + name + "」已跳过。");
                    continue;
                }
                Vector3d d = dir.Value.GetNormal();
                if (Math.Abs(d.DotProduct(f) - 1) < 1e-06) mainChecked = true;
                else others.Add(new KeyValuePair<string, Vector3d>(name, d));
            }
            // The main view is placed at the origin whatever the enabled list says, because every
            // other view is positioned relative to it.
            if (!mainChecked)
                log.Add("主视图【" + mainName + "】不在勾选里 —— 主视图是摆位基准，本组仍强制出它。");

            // 单板件：按孔 / 槽自动识别要出的面，勾选表不参与（轴测照留）
            if (_sel.Length == 1)
            {
                // With exactly one selected part the enabled list is replaced. Every standard face
                // other than the main view that has holes or an opening slot is picked, and
                // isometric entries from the list are carried over.
                List<KeyValuePair<string, Vector3d>> picked = new List<KeyValuePair<string, Vector3d>>();
                List<string> pickedNames = new List<string>();
                List<string> slotOnlyNames = new List<string>();
                foreach (string stdName in new[] { "前视", "后视", "左视", "右视", "俯视", "仰视" })
                {
                    Vector3d? stdDir = ViewNameToDir(stdName);
                    if (!stdDir.HasValue) continue;
                    Vector3d d = stdDir.Value.GetNormal();
                    if (Math.Abs(d.DotProduct(f) - 1) < 1e-06) continue;
                    bool hasHoles = FaceHasHoles(d, false);
                    if (hasHoles || FaceHasSlotOpen(d))
                    {
                        picked.Add(new KeyValuePair<string, Vector3d>(stdName, d));
                        pickedNames.Add(stdName);
                        if (!hasHoles) slotOnlyNames.Add(stdName);
                    }
                }
                foreach (var kv in others)
                {
                    if (kv.Key.Contains("轴测")) picked.Add(kv);
                }
                log.Add("单板件 → 自动识别出面：" + (pickedNames.Count > 0 ? string.Join("、", pickedNames) : "（除主视图外没有带孔的面）")
                    + (slotOnlyNames.Count > 0 ? "（其中 " + string.Join("、", slotOnlyNames) + " 是因槽才补出来的）" : "")
                    + "；勾选表本次不参与（多板件时才按勾选走）");
                others = picked;
            }

            // 只出有孔（或有槽口朝它）的面
            List<KeyValuePair<string, Vector3d>> kept = new List<KeyValuePair<string, Vector3d>>();
            // This filter runs in both cases and drops any non-isometric face with neither holes
            // nor a slot opening toward it; a face with only a slot is kept and logged.
            foreach (var kv in others)
            {
                if (!kv.Key.Contains("轴测"))
                {
                    bool hasHoles = FaceHasHoles(kv.Value, false);
                    bool hasSlot = FaceHasSlotOpen(kv.Value);
                    if (!hasHoles && !hasSlot)
                    {
                        log.Add(kv.Key + " → 该面没有孔 → 跳过（只出有孔的面；老周 2026-09-18 规则 4）");
                        continue;
                    }
                    if (!hasHoles && hasSlot)
                        log.Add(kv.Key + " → 该面没有孔，但有「槽口朝它」→ 本版照样出图（槽少了这张图就一条尺寸都标不出）");
                }
                kept.Add(kv);
            }
            others = kept;

            // 左 / 右视竖放：进深竖起来、与主视图竖直方向对齐
            Dictionary<string, Vector3d> uprightUp = new Dictionary<string, Vector3d>();
            // A side view stands upright only when its own up axis is perpendicular to the main up
            // (|dot| ≤ 0.01) and its projected width/height ratio reaches UprightMinRatio; a
            // near-zero height is skipped before dividing.
            if (_cfg.UprightSideViews)
            {
                foreach (var kv in others)
                {
                    if (kv.Key != "左视" && kv.Key != "右视") continue;
                    ViewAxes(kv.Value, out Vector3d sideRight, out Vector3d sideUp);
                    if (Math.Abs(sideUp.DotProduct(upAxis)) > 0.01) continue;
                    ProjectedSize(kv.Value, objSize, out double pw, out double ph);
                    if (ph < 1e-09 || pw / ph < _cfg.UprightMinRatio) continue;
                    uprightUp[kv.Key] = upAxis;
                    log.Add(kv.Key + " → 竖放 90°（进深竖起来、与主视图竖直方向对齐；非国标画法）");
                }
            }

            // 竖排 / 横排各试摆一次，比较框占地
            PlaceOrthoViews(f, objSize, gap, others, uprightUp, false, null, out _,
                out double vMinX, out double vMinY, out double vMaxX, out double vMaxY);
            // Both trial runs pass a null logger and discard isoList; they exist only to measure
            // the two content boxes.
            PlaceOrthoViews(f, objSize, gap, others, uprightUp, true, null, out _,
                out double hMinX, out double hMinY, out double hMaxX, out double hMaxY);
            double vW = vMaxX - vMinX, vH = vMaxY - vMinY;
            double hW = hMaxX - hMinX, hH = hMaxY - hMinY;
            // Each content box is padded on both sides by a wide halo plus half a text height
            // before its frame area is estimated.
            double pad = ViewDim.EstimateHalo(th, 3.5) + 0.5 * th;
            double vArea = FrameAreaOf(vW + 2 * pad, vH + 2 * pad, th, frameMarginK);
            double hArea = FrameAreaOf(hW + 2 * pad, hH + 2 * pad, th, frameMarginK);

            string mode = "自动";
            try
            {
                // The mode falls back to automatic when the setting is null or empty, and any
                // exception while reading it is swallowed with automatic left in place.
                if (_cfg != null && !string.IsNullOrEmpty(_cfg.LayoutDirection))
                    mode = _cfg.LayoutDirection.Trim();
            }
            catch { }

            bool swap;
            string reason;
            // Two strings each force the horizontal or vertical layout; any other value uses the
            // automatic comparison.
            if (mode == "始终横排" || mode == "转 90°（横排）")
            {
                swap = true;
                reason = "设置里选了「" + mode + "」";
            }
            else if (mode == "始终竖排" || mode == "不转（竖排）")
            {
                swap = false;
                reason = "设置里选了「" + mode + "」（= 1.1.66 及以前的行为）";
            }
            else
            {
                // Rotating must save a margin, not just tie: the horizontal area has to fall below
                // vArea times AutoSwapGainRatio.
                swap = hArea < vArea * AutoSwapGainRatio;
                string verdict;
                if (double.IsInfinity(vArea) || double.IsInfinity(hArea))
                {
                    verdict = "有一侧内容盒非法、算不出占地 ⇒ 按「保持竖排」处理";
                }
                else
                {
                    // Example: vArea = 1000 and hArea = 800 give savePct = 20, logged as
                    // horizontal saving 20%.
                    double savePct = (1 - hArea / vArea) * 100;
                    verdict = Math.Abs(savePct) < 0.05
                        ? "两向相当"
                        : (savePct > 0 ? "横排省 " : "横排费 ") + Math.Abs(savePct).ToString("0.#") + "%";
                }
                reason = "自动判定：竖排内容盒 " + vW.ToString("0.#") + " × " + vH.ToString("0.#") + " ⇒ 框占地 " + AreaText(vArea)
                    + "；横排内容盒 " + hW.ToString("0.#") + " × " + hH.ToString("0.#") + " ⇒ 框占地 " + AreaText(hArea)
                    + "（" + verdict + "）⇒ " + (swap ? "改为「整组转 90°」" : "保持不转");
            }
            log.Add("排版方向【" + mode + "】→ " + (swap ? "整组转 90°（把图纸横过来）" : "不转（竖向叠放、国标第一角位）") + "｜" + reason);
            if (swap)
                log.Add("  ★ 整组转 90° = 各视图「连内容一起」在图纸平面内转 90°（俯/仰的横条变竖条、主视图内部构图也转）；尺寸与引线的文字仍按水平生成、引线斜段仍按设置里那个角度。");

            // The final run uses the chosen orientation and the real logger; only its upper bounds
            // and the isometric list are kept for the next step.
            List<CommandsViewsFlat.ViewTask> tasks = PlaceOrthoViews(f, objSize, gap, others, uprightUp, swap, log.Add,
                out List<KeyValuePair<string, Vector3d>> isoList, out _, out _, out double maxX, out double maxY);

            // 轴测视图：整组右上角，自上而下叠放
            double isoX = maxX + gap;
            double isoY = maxY + gap;
            foreach (var kv in isoList)
            {
                CommandsViewsFlat.ViewTask isoTask = MakeViewTask(kv.Key, kv.Value, new Point2d(0, 0), null, swap);
                ViewSlotSize(kv.Value, objSize, isoTask.SwapWH, out double w, out double h);
                double cx = isoX + w * 0.5;
                double cy = isoY - h * 0.5;
                isoY = cy - h * 0.5 - gap;
                isoTask.Center = new Point2d(cx, cy);
                tasks.Add(isoTask);
                log.Add(kv.Key + " → 整组右上角（不与正交视图混排）");
            }
            return tasks;
        }

        /// <summary>把整组视图的外包中心平移到 anchor。</summary>
        private void CenterTasksOn(List<CommandsViewsFlat.ViewTask> tasks, Vector3d objSize, Point2d anchor)
        {
            // An empty or null list returns unchanged. Otherwise the slot bounding box is
            // measured, and one offset moves its center onto anchor, so relative positions are
            // kept.
            if (tasks == null || tasks.Count == 0) return;
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            foreach (var t in tasks)
            {
                ViewSlotSize(t.Dir, objSize, t.SwapWH, out double w, out double h);
                if (t.Center.X - w * 0.5 < minX) minX = t.Center.X - w * 0.5;
                if (t.Center.X + w * 0.5 > maxX) maxX = t.Center.X + w * 0.5;
                if (t.Center.Y - h * 0.5 < minY) minY = t.Center.Y - h * 0.5;
                if (t.Center.Y + h * 0.5 > maxY) maxY = t.Center.Y + h * 0.5;
            }
            double dx = anchor.X - (minX + maxX) * 0.5;
            double dy = anchor.Y - (minY + maxY) * 0.5;
            for (int i = 0; i < tasks.Count; i++)
            {
                // Each element is read, moved and stored back, so the change holds whether the
                // list holds values or references.
                var t = tasks[i];
                t.Center = new Point2d(t.Center.X + dx, t.Center.Y + dy);
                tasks[i] = t;
            }
        }

        /// <summary>整组视图的外包盒；空组时全为 0。</summary>
        private void TasksBox(List<CommandsViewsFlat.ViewTask> tasks, Vector3d objSize,
            out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = double.MaxValue;
            maxX = double.MinValue;
            minY = double.MaxValue;
            maxY = double.MinValue;
            // An empty group reports a zero box instead of leaving the MaxValue and MinValue
            // sentinels, so callers get a zero width instead of an overflowed one.
            if (tasks == null || tasks.Count == 0)
            {
                minX = minY = maxX = maxY = 0;
                return;
            }
            foreach (var t in tasks)
            {
                ViewSlotSize(t.Dir, objSize, t.SwapWH, out double w, out double h);
                if (t.Center.X - w * 0.5 < minX) minX = t.Center.X - w * 0.5;
                if (t.Center.X + w * 0.5 > maxX) maxX = t.Center.X + w * 0.5;
                if (t.Center.Y - h * 0.5 < minY) minY = t.Center.Y - h * 0.5;
                if (t.Center.Y + h * 0.5 > maxY) maxY = t.Center.Y + h * 0.5;
            }
        }

        /// <summary>组内最宽视图的占位宽。</summary>
        private static double MaxViewSlotW(List<CommandsViewsFlat.ViewTask> tasks, Vector3d objSize)
        {
            double maxW = 0;
            // A null list gives 0 rather than throwing.
            if (tasks == null) return maxW;
            foreach (var t in tasks)
            {
                ViewSlotSize(t.Dir, objSize, t.SwapWH, out double w, out _);
                if (w > maxW) maxW = w;
            }
            return maxW;
        }

        /// <summary>把本块排到批次光标右侧（留出单侧预留），并推进光标。</summary>
        private void PlaceTasksAtCursor(Editor ed, List<CommandsViewsFlat.ViewTask> tasks, Vector3d objSize, CommandsViewsFlat.BatchCtx batch, int round)
        {
            // Text height comes from the widest view; when a paper text size is set above 0.01 mm,
            // the larger of that estimate and the paper-derived height is used.
            TasksBox(tasks, objSize, out double minX, out double minY, out double maxX, out double maxY);
            double boxW = maxX - minX;
            double boxH = maxY - minY;
            double maxW = MaxViewSlotW(tasks, objSize);
            double th = ViewDim.EstimateTh(maxW, _cfg == null ? 0 : _cfg.DimTextDiv);
            double paperMm = _cfg == null ? 0 : _cfg.DimTextPaperMM;
            if (paperMm > 0.01)
            {
                double thPaper = ViewDim.ThFromPaperMM(boxW, Math.Min(boxW, boxH), paperMm, ViewDim.BandKOutOfViews(1.5, 6), out _);
                if (thPaper > th) th = thPaper;
            }
            // A non-positive predicted reserve falls back to a halo plus the margin and one text
            // height, so blocks always keep some clearance.
            double reserve = ViewFrame.PredictReserveOneSide(boxW, boxH, th, batch.MarginK, out double halo, out double frameOut);
            if (reserve <= 0)
            {
                halo = ViewDim.EstimateHalo(th, 3.5) + 0.5 * th;
                reserve = halo + th * batch.MarginK + th;
            }
            // The left edge lands at the cursor plus the previous block's right reserve plus this
            // block's own reserve, with the bottom on BaseY. Example: CursorX = 1000, ReserveRight
            // = 50, reserve = 60 and minX = -300 give dx = 1410 and a left edge at 1110.
            double dx = batch.CursorX + batch.ReserveRight + reserve - minX;
            double dy = batch.BaseY - minY;
            for (int i = 0; i < tasks.Count; i++)
            {
                var t = tasks[i];
                t.Center = new Point2d(t.Center.X + dx, t.Center.Y + dy);
                tasks[i] = t;
            }
            // The cursor moves to this block's right edge and its reserve is stored, so the next
            // block leaves room for both sides.
            batch.CursorX = maxX + dx;
            batch.ReserveRight = reserve;
            ed.WriteMessage($"\n  · 本块排在第 {batch.Out.Count + 1} 格：左 {minX + dx:0.#}，底 {minY + dy:0.#}，视图占位 {boxW:0.#}×{boxH:0.#}，最大视图宽 {maxW:0.#}（单侧预留 {reserve:0.#} = 光环 {halo:0.#} + 图框外扩 {frameOut:0.#} + 半格净间隙）");
        }

        /// <summary>批次起点：当前视口右缘再往右 8% 视口宽，底边对齐视口底。</summary>
        private static bool TryGetBatchStart(Editor ed, out double startX, out double baseY)
        {
            startX = 0;
            baseY = 0;
            try
            {
                // Example: a view centered at x = 500 with width 1000 gives startX = 500 + 500 +
                // 80 = 1080 and a baseY at the view's bottom edge. Any exception returns false
                // with both values 0.
                using (ViewTableRecord view = ed.GetCurrentView())
                {
                    double cx = view.CenterPoint.X;
                    double cy = view.CenterPoint.Y;
                    double w = view.Width;
                    double h = view.Height;
                    startX = cx + w * 0.5 + w * 0.08;
                    baseY = cy - h * 0.5;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>自动定主视方向：先按孔挑面，挑不出则取垂直于最短轴的面。</summary>
        private Vector3d ResolveAutoMainDir(Database db, Vector3d objSize, out string det)
        {
            Vector3d? picked = null;
            det = "";
            try
            {
                // Holes are scanned inside a read transaction that is committed. If the scan
                // throws, its message goes into det and the size-based fallback is used.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    picked = ViewMarker.PickMainDirByHoles(db, tr, _sel, out det);
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                det = "扫孔失败：" + ex.Message;
            }
            if (picked.HasValue)
            {
                det = det + " ⇒ 取「面积最大的两张面里孔最多的那张」" + FmtVec(picked.Value);
                return picked.Value;
            }
            Vector3d dir;
            // The axis with the smallest extent is taken, with ties going to X and then Y.
            // Example: (600, 18, 400) picks Y, and (10, 10, 50) picks X.
            if (objSize.X <= objSize.Y && objSize.X <= objSize.Z) dir = new Vector3d(1, 0, 0);
            else if (objSize.Y <= objSize.Z) dir = new Vector3d(0, 1, 0);
            else dir = new Vector3d(0, 0, 1);
            det = (det.Length > 0 ? det + "；" : "") + "⇒ 退用「面积最大的面」（垂直于最短轴 " + FmtVec(dir) + "）";
            return dir;
        }

        #endregion
    }
}
