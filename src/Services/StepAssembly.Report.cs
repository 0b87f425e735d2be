/*
 * Turns one finished or refused demo step, held in a DemoResult plus the separation distance, into
 * a multi-line Chinese text report. DemoReport only reads the result and appends to a local
 * StringBuilder, so calling it has no side effects on the drawing. If the step was not produced,
 * it prints the reason, the problems, the choice notes and the trace banner, then returns early.
 * Otherwise it writes sections in a fixed order: board selection, copying and layout, grouping and
 * separation, the layout baseline with its arithmetic, line type, a copy self-check, a long
 * hardware diagnosis and the undo and export hints. Numbers are formatted through the shared
 * helpers F and CosText.
 */
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;

namespace Peltaren.Services
{
    public static partial class StepAssembly
    {
        // ====================================================================
        //  演示报告文字
        // ====================================================================

        public static string DemoReport(DemoResult dr, double sep)
        {
            // Every line goes through AppendLine, so each section ends in a newline, and the
            // report begins with one blank line.
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("════ 复制 + 分离演示（每次生成一个新步骤；按 U 逐步撤回）════");
            // Inputs are the keys as typed and Panels is the number of boards matched, so a line
            // can read 3 keys leading to 4 boards when one key matches several boards.
            sb.AppendLine($"本步点名 {dr.RequestedKeys} 个编号：「{string.Join("」「", dr.Inputs)}」 → 图上找到 {dr.Panels} 块板");

            // Failure path. It returns before any step number, layout or hardware lines, so none
            // of the later fields are read when Found is false.
            if (!dr.Found)
            {
                sb.AppendLine("★ 未生成：" + dr.Note);
                foreach (var p in dr.Problems)
                    sb.AppendLine("★ " + p);
                // Choice notes are printed even on failure, because they explain which of several
                // same-key boards was picked before the step was refused.
                if (dr.ChoiceNote.Count > 0)
                {
                    sb.AppendLine("    挑块明细（同号多块 —— 实际挑中哪一块）：");
                    foreach (var c in dr.ChoiceNote)
                        sb.AppendLine("      · " + c);
                }
                // StepTrace.Banner can return an empty string. A line is appended only when there
                // is text, so no blank line is left behind.
                var noBanner = StepTrace.Banner(dr);
                if (noBanner.Length > 0) sb.AppendLine(noBanner);
                sb.AppendLine("════════════════════════════════════════════════════");
                return sb.ToString();
            }

            sb.AppendLine($"【第 {dr.StepNo} 步】本步共 {dr.Panels} 块：「{string.Join("」「", dr.KeysOnBoard)}」");
            if (dr.InputDiffers)
                sb.AppendLine("（你敲的写法与板上不一致（板上写作上面那串）—— 编号容错匹配认了，无需重敲。）");
            // Each same-key counter below gets its own line only when it is positive, so an
            // ordinary step with unique keys prints none of them.
            if (dr.MultiKeyCount > 0)
                sb.AppendLine($"（有 {dr.MultiKeyCount} 个编号在图上对应多块板 —— **先看贴不贴**：只要有一块真贴着本步别的板，就只在贴着的里面挑（几块都贴着时，已装过的那块优先）；一块都不贴就按原序挑第一块。★ 只装一块 —— 要几块都进这一步：面板「件」列勾上要的那几件。）");
            if (dr.DuplicateKeys > 0)
                sb.AppendLine($"（有 {dr.DuplicateKeys} 个编号重复填写，只算一次。）");
            if (dr.SameKeySkipped > 0)
                sb.AppendLine($"（有同号多块 —— 已把 {dr.SameKeySkipped} 块在更早步骤里**装过**的让开，本步从没装过的里挑；老图产物认不出具体块时照旧。）");
            if (dr.SameKeyKeptInstalled > 0)
                sb.AppendLine($"（同号多块 · **保留了 {dr.SameKeyKeptInstalled} 块「已经装好、且与本步别的板同属一个装配体」的** —— 这样它和那几块才还在装配位置（客户甲 10-31 问题 3：30 号板不该离 20 号板很远）。）");
            if (dr.SameKeyContactKept > 0)
                sb.AppendLine($"（同号多块 · **按几何挑块 {dr.SameKeyContactKept} 个编号** —— 有一块真贴着本步别的板，就只在贴着的里面挑，不再拿一块不贴的同号板顶替（q1080）。其中 {dr.SameKeyContactInstalled} 个挑中的是**已经装过**的那块。）");
            if (dr.PinnedKept > 0)
                sb.AppendLine($"（本步有 {dr.PinnedKept} 块是你在面板「件」列**明确勾选**的 —— 按你选的装，系统不再自己挑、也不会把同号其他块拉进来。）");
            if (dr.PinMissed > 0)
                sb.AppendLine($"（有 {dr.PinMissed} 个编号你勾了件，但那些句柄在**图上已经找不到了**（板被重画、删掉或换过名？）⇒ 退回按编号挑，只装一块。要装的那几件请重新在「件」列勾一次。）");
            if (dr.SameKeyOneOnly > 0)
                sb.AppendLine($"（有 {dr.SameKeyOneOnly} 个编号在图上有多块、你**没指定装哪件** ⇒ **只装了一块**（不会再把同号全拉进来）。要几块都进这一步：面板「件」列勾上要的那几件。）");
            if (dr.ChoiceNote.Count > 0)
            {
                sb.AppendLine("    挑块明细：");
                foreach (var c in dr.ChoiceNote)
                    sb.AppendLine("      · " + c);
            }
            // The copy summary has two wordings. With LayoutAxisX the group moves by MoveOutX
            // along +X. Otherwise it moves by MoveOutY along −Y. LockXSep further changes the X
            // wording so that only the newly installed boards shift by sep.
            if (dr.LayoutAxisX)
            {
                // The hidden-dash note is inserted only when DashesHidden is above zero. Dashes
                // alone gives the visible count.
                sb.AppendLine($"已做：复制副本 {dr.Copies} 个 —— 先整组沿 **+X 往右**挪 {F(dr.MoveOutX)} mm（沿 Y 一点不动），"
                    + (dr.LockXSep ? $"再让**本步新装的**那几块**沿 +X** 让开 {F(sep)} mm（**已装组一动不动**）；" : $"再按共面对各自让开 {F(sep)} mm；")
                    + $"组内共面对 {dr.Groups} 条；虚线 {dr.Dashes} 条" + (dr.DashesHidden > 0 ? $"（另有 {dr.DashesHidden} 段被板件挡住，按你的要求没画）" : "")
                    + $"；孔心小圆 {dr.Marks} 个；编号/步骤文字 {dr.Labels} 个（其中带外圈的 {dr.TagRings} 个）。");
            }
            else
            {
                sb.AppendLine($"已做：复制副本 {dr.Copies} 个 —— 先整组沿 -Y 搬到摆放基准下方（平移 {F(dr.MoveOutY)} mm），再按共面对各自让开 {F(sep)} mm；"
                    + $"组内共面对 {dr.Groups} 条；虚线 {dr.Dashes} 条" + (dr.DashesHidden > 0 ? $"（另有 {dr.DashesHidden} 段被板件挡住，按你的要求没画）" : "")
                    + $"；孔心小圆 {dr.Marks} 个；编号/步骤文字 {dr.Labels} 个（其中带外圈的 {dr.TagRings} 个）。");
            }
            // KeptContacts works as a switch. A negative value suppresses the manual-contact line,
            // while zero still reports that no faces were clicked.
            if (dr.KeptContacts >= 0)
                sb.AppendLine($"★ 手动指定共面对面：你点中了 {dr.KeptContacts} 条" + (dr.DroppedContacts > 0 ? $"（另有 {dr.DroppedContacts} 条没点中，本次不参与让开）" : "") + "。");
            // The grouping section appears only when at least two boards share a group. For
            // example, 5 panels in 2 groups qualifies, but 5 panels in 5 groups does not.
            if (dr.BoardGroupCount > 0 && dr.BoardGroupCount < dr.Panels)
            {
                sb.AppendLine("★ 分组（q1079 口径：**已装组 / 新装组**）：");
                sb.AppendLine($"    证据 · 判「装没装过」只认 PELTAREN_STEP 层产物上的步号与编号 ——图上已生成 {dr.DoneStepCount} 步。");
                sb.AppendLine($"    结论 · 本步 {dr.Panels} 块板分成 {dr.BoardGroupCount} 组：**已装好的合成一组**（互相一条面都不拉，保持上一步装好的姿态）；**本步新装的合成另一组**（作为一整片从已装件上让开）。");
                if (dr.BoardGroups.Count > 0)
                    sb.AppendLine("           分组：" + string.Join(" ／ ", dr.BoardGroups));
                if (dr.LockXSep)
                    sb.AppendLine($"           分离方向 · **只沿一根轴**：新装组整体挪 {F(sep)} mm，已装组补 0（另一根轴一个字节都不动）——沿的是**它与已装组那条接触面的法线**（多条时优先 X）。客户甲 10-31：「7 号 8 号往 X 走是对的、往 Y 走是错的」；11-01：「16 和 15 应该朝 39 上方移开，不是往右边」。");
                if (dr.DoneContactsDropped > 0)
                {
                    sb.AppendLine($"           其中 {dr.DoneContactsDropped} 条贴合面落在组的内部 → 它们之间**不让开**。");
                    if (dr.DoneContactsText.Count > 0)
                        sb.AppendLine("           组内贴合的是：" + string.Join("；", dr.DoneContactsText));
                }
                // With one group every board is on the same side, either all installed or all new,
                // so nothing separates inside the step.
                if (dr.BoardGroupCount == 1)
                    sb.AppendLine("    动作 · 本步全是同一类（都装过 / 都没装过）⇒ 不互相让开；想看清各自的形状，请把这一批**拆成两步**生成。");
                else
                    sb.AppendLine("    动作 · 新装的那组会整体让开（距离 = 「分离距离」旋钮）；已装组保持原位姿态。");
            }
            // The header text depends on LockXSep: a single-axis move for the new group, or
            // deduplication per axis and direction.
            sb.AppendLine("★ 分离明细（**同组**的板共用同一份位移、当作一个刚体；组 = 已装组 / 新装组（q1079/q1081）；" +
                (dr.LockXSep ? "**只沿一根轴** —— 已装组补 0、新装组沿它与已装组接触面的法线让开（多条轴优先 X；同一次只让一根轴，多轴会让装配关系散架）" : "一块板贴好几块时同「轴 × 方向」只算一次") + "）：");
            // An empty SeparationLines list still produces a placeholder line, so the section is
            // never left headless.
            if (dr.SeparationLines.Count == 0) sb.AppendLine("    （本步没有需要让开的板）");
            foreach (var s in dr.SeparationLines)
                sb.AppendLine("    " + s);
            if (dr.BackLines.Count > 0)
            {
                // The 8 mm figure is only printed through F as the thickness limit stated for back
                // panels. BackLines holds the rows already prepared for them.
                sb.AppendLine($"★ 背板（薄板 · 厚 ≤ {F(8d)} mm）—— 它嵌在槽里、没有贴合面，所以**不参与让开**，而是整块移出模型（呈「还没推进槽里」）：");
                foreach (var s in dr.BackLines)
                    sb.AppendLine("    " + s);
            }

            // Each coplanar pair gives two separation components. For example, Groups = 5 gives 10
            // components; with Deduped = 3 the report says 7 were accumulated.
            if (dr.Deduped > 0)
                sb.AppendLine($"    去重：{dr.Groups} 条共面对面共产生 {dr.Groups * 2} 条分离分量，其中 {dr.Deduped} 条与已有「同组 × 轴 × 方向」重复 → 只累加了 {dr.Groups * 2 - dr.Deduped} 条。");
            sb.AppendLine($"★ 摆放口径 · 本批按 **{(dr.LayoutAxisX ? "沿 X 往右排" : "沿 Y 往下排")}**（面板【参 数】页「步骤往右排」开关，出厂＝往右）。");
            // The X layout explains its baseline. Step 1 uses the model's right edge, a later step
            // uses earlier products, and there is a special case when the earlier step is missing.
            if (dr.LayoutAxisX)
            {
                // LayoutStepFromTable is an integer flag. When it is 1, the step number came from
                // the step table. Any other value prints the fallback of the highest drawn step
                // number plus one.
                sb.AppendLine($"    步号 · 本步按**第 {dr.LayoutStepNo} 步**排" + (dr.LayoutStepFromTable == 1 ? "（步号取自**步骤表**里编号相同那一行）" : "（⚠ 表里没有这一步 ⇒ 退回「图上最大步号 + 1」）")
                    + (dr.LayoutStepNo <= 1 ? "；第 1 步 ⇒ 基准只认**整体模型**右边界" : "；第 N 步 ⇒ 基准认**更早步骤产物**右边界"));
                if (dr.LayoutStepNo <= 1)
                {
                    // ModelMaxX equal to double.MinValue marks that no board sits inside a block
                    // reference, so the text states that there are none instead of printing that
                    // value.
                    sb.AppendLine($"    证据 · 整体模型最右 {F(dr.SceneMaxX)}" + (dr.ModelMaxX > double.MinValue ? $"（含块参照里的 {dr.ModelInBlock} 块 ⇒ {F(dr.ModelMaxX)}）" : "（没有块参照里的板件）")
                        + $" → 基准 {F(dr.BaseMaxX)}（图上残留的旧产物**不参与**，免得把第 1 步越推越远）");
                    // Worked check: with BaseMaxX 1200 and GapMm 300, the new product's left edge
                    // should land at 1500.
                    sb.AppendLine($"    落位 · 基准 {F(dr.BaseMaxX)} ＋ 间距 {F(dr.GapMm)} ＝ {F(dr.BaseMaxX + dr.GapMm)}"
                        + $"（本步产物左边缘应当落在这里；本组源最左 {F(dr.GroupMinX)}、位移 {F(dr.MoveOutX)}）");
                }
                else if (dr.EarlierMissing == 1)
                    sb.AppendLine($"    ★ 上一步还没生成 ⇒ 按 A① 贴**整体模型**右侧排：基准 {F(dr.BaseMaxX)}，间距用「第一步与模型间距」。做完上一步后想让它归位：把这一步 U 掉再重新生成。");
                else
                    sb.AppendLine($"    证据 · 更早步骤产物最右 {F(dr.EarlierMaxX)}" + (dr.EarlierByStepNo == 1 ? "（按步号认的）" : "（⚠ 老图产物没有步号 ⇒ 退回整层口径）")
                        + $"、柜体最右 {F(dr.SceneMaxX)} → 基准取较大者 {F(dr.BaseMaxX)}");
                // GroupMinX is the source group's leftmost point. MoveOutX is the shift that
                // places it at the baseline plus the gap.
                sb.AppendLine($"    结论 · 本组各板自身的最左点（{F(dr.GroupMinX)}）对齐到「基准 + 间距 = {F(dr.GapMm)} mm」 → 平移 +{F(dr.MoveOutX)} mm");
                // FirstGapUsed == 1 names the first-step-to-model gap, and any other value names
                // the between-steps gap. Both read GapMm, which is a different number from sep.
                sb.AppendLine($"    说明 · 间距取自「{(dr.FirstGapUsed == 1 ? "第一步与整体模型间距" : "步骤间距")}」（现在 {F(dr.GapMm)} mm）；「分离距离」（现在 {F(sep)} mm）管本步内两块板让开多少，是三件事里的另一件。");
                sb.AppendLine($"    所以第 1 步排在原模型**右边**、第 2 步排在第 1 步右边 —— 依次往右排开，既不会压原模型，也不会和上一步重叠。");
            }
            else
            {
                // The Y layout picks the lower of the source bottom and the product bottom.
                // ProductMinY still at double.MaxValue means no step products exist yet, so only
                // SceneMinY is mentioned.
                sb.AppendLine($"    证据 · 源板件下边界 {F(dr.SceneMinY)}" + (dr.ProductMinY < double.MaxValue ? $"，已有步骤产物下边界 {F(dr.ProductMinY)}" : "，暂无步骤产物") + $" → 实际基准取较小者 {F(dr.BaseMinY)}");
                sb.AppendLine($"    结论 · 本组各板自身的 Y 最大点（{F(dr.GroupMaxY)}）对齐到「基准 - 间距 = {F(dr.GapMm)} mm」 → 平移 {F(dr.MoveOutY)} mm");
                sb.AppendLine($"    说明 · 间距取自「{(dr.FirstGapUsed == 1 ? "第一步与整体模型间距" : "步骤间距")}」（现在 {F(dr.GapMm)} mm）与「分离距离」（现在 {F(sep)} mm）是两个独立的数：前者管两步之间隔多远，后者管本步内两块板让开多少；都在面板「参 数」页上可改。");
                sb.AppendLine($"    所以第 1 步贴原模型下方、第 2 步贴第 1 步下方 —— 依次往下排开，既不会压原模型，也不会和上一步重叠。");
            }
            // ProductsBefore and StepMaxBefore describe the step layer before this step ran. They
            // show that earlier steps were kept.
            sb.AppendLine($"★ 步骤累加：这是第 {dr.StepNo} 步（本步动手前，该层已有 {dr.ProductsBefore} 个图元、最大步骤号 {dr.StepMaxBefore}）—— 之前生成的步骤原样保留，没有被替换掉。");
            // An empty LineNote is replaced by a placeholder rather than printed blank.
            sb.AppendLine($"★ 线型：{(dr.LineNote.Length > 0 ? dr.LineNote : "（无诊断信息）")}");
            // StepDashPeriodMm(0d) is called only to print the current dash period.
            sb.AppendLine($"    结论 · 虚线周期（面板可设）{F(StepDashPeriodMm(0d))} mm；实体比例按「每段自己」的长度反算 —— 段比 2 个周期还短时，改成「这一段放 3 个划」，否则一段只落进一个划里、看着就是实线。");
            sb.AppendLine($"    动作 · 嫌划太长或太密，就改设置里的「线稿虚线周期」（面板做好后在面板上改）；只影响「新生成」的步骤，已经画好的不动。");

            // SeqOnCopies are the numbers read back from the copies. A SeqMismatch of zero is
            // taken as proof that cloning carried the XData across.
            sb.AppendLine($"运行时自检 · 副本上的编号：「{string.Join("」「", dr.SeqOnCopies)}」"
                + (dr.SeqMismatch == 0 ? "（与板上原编号一致 → 克隆把 XData 带过来了）" : $"（★ 有 {dr.SeqMismatch} 个与原编号不一致 → 编号没随克隆走，需换克隆方式）"));
            if (dr.Note.Length > 0) sb.AppendLine("★ " + dr.Note);
            // ShapeWarn gets a blank line before it so it stands apart from the notes above.
            if (dr.ShapeWarn.Length > 0) { sb.AppendLine(); sb.AppendLine("★ " + dr.ShapeWarn); }
            foreach (var p in dr.Problems)
                sb.AppendLine("★ " + p);
            // An empty HwSel is reported as all three hardware kinds wanted, the same reading used
            // for the plug check further down.
            sb.AppendLine("★ 五金件示意图（本步选择：" + (dr.HwSel.Length > 0 ? dr.HwSel : "三样全要") + "）：");
            // The two sources are listed together: hole blocks found on the drawing, and manifest
            // records turned into groups. The no-pose and skip counts appear only when positive.
            sb.AppendLine($"    来源 · 图上孔块 {dr.HwFromBlocks} 组；板上孔清单 {dr.HwManifestRecs} 条记录 → 定出 {dr.HwFromManifest} 组" + (dr.HwManifestNoPose > 0 ? $"（另有 {dr.HwManifestNoPose} 条认不出姿态）" : "") + (dr.HwManifestSkip > 0 ? $"（{dr.HwManifestSkip} 组孔块已画过，不重复画）" : "") + "。");
            // The fallback for the rod pose is described. The cam-skip clause appears only when
            // HwCamPoseUnknown is positive, otherwise the cams are said to be drawn as usual.
            if (dr.HwEzDegenerate > 0)
                sb.AppendLine($"    姿态兜底 · 杆轴与板厚法向平行（锁扣孔不在本步这几块板的清单里）的 {dr.HwEzDegenerate} 枚：按「任取一条垂直于杆轴的方向」兜回来 —— 杆照画（圆柱绕自身轴旋转对称，位置与朝向不受影响）；" + (dr.HwCamPoseUnknown > 0 ? $"锁扣这一步不画 {dr.HwCamPoseUnknown} 个（姿态不明时画它会被镜像到板的另一面）。" : "锁扣照常。"));
            if (dr.HwEzDegenerate > 0)
                sb.AppendLine("    读法 · 「姿态兜底」不为 0 是**正常**的：装杆步常常只点一块板，而锁扣孔天然在**另一块板**上；等那一步的板进来，锁扣自己就出现了。");
            if (dr.PreStepNo > 0)
                sb.AppendLine($"    前置步骤 · 本步（第 {dr.PreStepNo} 步）**只给这几块板装杆**：{FormatKeys(dr.KeysOnBoard, "+")}。杆按五金拉出距离拔出来、豆孔到杆画虚线；锁扣与木塞不在本步显示。");
            // The installed-hardware block is shown when any write or read counter is positive.
            // Written and read-back counts are compared for equality to print a pass or mismatch
            // mark.
            if (dr.HwInstWrote > 0 || dr.HwInstBack > 0 || dr.HwCamInstRead > 0)
            {
                sb.AppendLine($"    已装五金 · 本步记进「第{dr.StepNo}步」标记 {dr.HwInstWrote} 条、回读 {dr.HwInstBack} 条" + (dr.HwInstWrote == dr.HwInstBack ? " ✓（后面的步骤读得到）" : " ⛔ 对不上") + $"；更早步骤已记：杆 {dr.HwRodInstRead} 条 / 锁扣 {dr.HwCamInstRead} 条。");
                if (dr.HwCamShownInstalled > 0)
                    sb.AppendLine($"    锁扣已装 · 有 {dr.HwCamShownInstalled} 个锁扣是**更早步骤装好的**，本步按「已装」显示（不外移、不画连线）。★ 旧版这些会被「本步没用到这组孔」静默过滤掉。");
            }
            // The 1e-9 margin keeps equal doubles from reporting an enlargement. The line says the
            // gap only grows and never shrinks.
            if (dr.GapNeedMm > dr.GapUserMm + 1e-9)
                sb.AppendLine($"    步骤间距 · 你填 {F(dr.GapUserMm)} mm，本步内容尺寸 {F(dr.GapNeedMm / StepSpanK)} mm ⇒ 按 {F(12d)}% 自动放大到 {F(dr.GapMm)} mm（**只放大、不缩小**）。");
            // Pre-step diagnostics. The first branch whose condition holds wins: per-board
            // flattening, whole-step rotation, already upright, no rods, rods disagreeing, then an
            // unexplained failure.
            if (dr.PreStep)
            {
                if (dr.PreFlatApplied != 0)
                {
                    sb.AppendLine($"    豆孔朝上 · ★ 本步按「**每块板各自摆平**」出图：共 {dr.PreFlatBoards} 块板，底面共面、沿 +X 一行排开。");
                    // fb only picks which criterion sentence follows. It does not change the
                    // counts shown.
                    bool fb = dr.PreFlatFallback > 0;
                    sb.AppendLine($"        其中 · 转平 {dr.PreFlatTurned} 块 / 本来就朝上 {dr.PreFlatAlready} 块 / 按大面兜底平躺 {dr.PreFlatFallback} 块"
                        + (dr.PreFlatUnknown > 0 ? $" / **判不出 {dr.PreFlatUnknown} 块（没转，原样摆着）**" : " / 判不出 0 块") + "。");
                    sb.AppendLine($"        判据 · 板上杆轴一致 ⇒ **杆轴**转 +Z（豆孔朝上，一致性门槛 {F(98.5)}%）；"
                        + (fb
                            ? "板上没杆、或几根杆方向打架 ⇒ 按**板的大面**（最薄方向）转平 —— 这两类没有正反可言，躺平就是本步要的。"
                            : "板上没杆 / 杆方向打架的那些，本步一块都没有。"));
                    foreach (var pn in dr.PreFlatNotes) sb.AppendLine("        · " + pn);
                    // A probe count of zero or below means no three-in-one hole blocks were
                    // recognised. The rod-axis path then cannot run, and boards fall back to lying
                    // on their large face.
                    if (dr.PreFlatProbeMf <= 0)
                        sb.AppendLine("        ⚠ 前置探针**一个三合一孔块都没认到**（扫到的三合一 0 个） ⇒ 杆轴那条路整步都走不了（板照样按大面兜底平躺）。若这一步确实该装杆，先跑 -1 只读诊断看「孔块」那一段。");
                    else
                        sb.AppendLine($"        证据 · 前置探针认得三合一孔块 {dr.PreFlatProbeMf} 个（其中按最近板兜底的 {dr.PreFlatProbeFallback} 个）。");
                }
                else if (dr.UprightApplied != 0)
                    sb.AppendLine($"    豆孔朝上 · 本步**已转平 {F(dr.UprightDeg)}°**（几何 {dr.UprightGeom} 个实体跟着转，文字 {dr.UprightTexts} 个按新位置重摆）—— 装杆的那一面现在朝上。");
                else if (dr.UprightAlready)
                    sb.AppendLine("    豆孔朝上 · 本步豆孔**本来就朝上**，一个字节都没转（这是正常结果，不是漏做）。");
                else if (dr.HwPreAxisCount <= 0)
                    sb.AppendLine("    豆孔朝上 · 本步**一根杆都没有** ⇒ 没有可朝上的豆孔，没转。");
                else if (dr.UprightAgree < UprightAgreeMin)
                    sb.AppendLine($"    豆孔朝上 · ⛔ 本步几块板的**杆轴互相打架**（一致性 {F(dr.UprightAgree * BackMinSpanMm)}%）⇒ 定不出该朝哪面，**没转**。先确认这一步的几块板是不是真的都该装杆。");
                else
                    sb.AppendLine($"    豆孔朝上 · ⛔ 杆轴认出来了（一致性 {F(dr.UprightAgree * BackMinSpanMm)}%），但**没转成**（量不到本步几何的包围盒）—— 请把这行回执发给开发者。");
                // This can fire together with the applied branch above. The rotation happened, but
                // agreement was under UprightAgreeMin, so a minority of boards may still face
                // sideways.
                if (dr.UprightApplied != 0 && dr.UprightAgree < UprightAgreeMin)
                    sb.AppendLine($"    ⚠ 提醒 · 本步几块板的豆孔方向并不一致（一致性 {F(dr.UprightAgree * BackMinSpanMm)}%），现在按**占多数的那一面**转平 ⇒ 少数板上豆孔可能仍朝侧面。");
                sb.AppendLine($"    只看不参与 · 本步产物**不进**后续步骤的「已装五金 / 共面对面 / 搬离基准」（打了 {dr.PreFlatMarked} 件标记）。前置步是「看板」，后面的步骤一律以**柜体原坐标**为准。");
                // Zero exclusion marks means later steps would still read this pre-step's
                // products, so the report asks for the line to be sent on.
                if (dr.PreFlatMarked <= 0)
                    sb.AppendLine("        ⛔ 一件标记都没打上 ⇒ 后续步骤仍会被本步污染，请把这行发给开发者。");
                if (dr.PreFlatDoneSkipped > 0)
                    sb.AppendLine($"        （本步扫到图上已有 {dr.PreFlatDoneSkipped} 个前置步产物，已全部跳过。）");
            }
            // Math.Max clamps the on-these-boards count at zero, so a HwNotMine larger than
            // HwBlocks never prints a negative number. Each trailing clause appears only when its
            // own counter is positive.
            sb.AppendLine($"    证据 · 图上认出的孔块 {dr.HwBlocks} 个（三合一 {dr.HwMf} / 木塞 {dr.HwWp}）：**落在本步这几块板上的 {Math.Max(0, dr.HwBlocks - dr.HwNotMine)} 个**；另有 {dr.HwNotMine} 个（三合一 {dr.HwNotMineMf} / 木塞 {dr.HwNotMineWp}）**不在这几块板上、本步没管**（★ 不是丢了 —— 它们归装它们的那几步）；名字解析不出的 {dr.HwNoParse} 个、造型失败 {dr.HwFailed} 个" + (dr.HwOutside > 0 ? $"；挨着板、但归属还是判不出的 {dr.HwOutside} 个" : "") + (dr.HwRodOtherFace > 0 ? $"；**杆孔打在端面上、不算这块板的 {dr.HwRodOtherFace} 个**（不是丢了 —— 那是**对面那块板**要装的，留到装它那一步显示）" : "") + (dr.HwRodNotOnFace > 0 ? $"；**孔口落在板体内、不贴这块板大面 ⇒ 归属判不出的 {dr.HwRodNotOnFace} 个**（不显示；这几块板的包围盒在接缝处本来就重叠，判不出就不猜 —— 它属于隔壁那块板）" : "") + "。");
            sb.AppendLine($"    结论 · 本步备好：杆 {dr.HwRods} 根、锁扣 {dr.HwCams} 个、木塞 {dr.HwPlugs} 个；其中这时显示：杆 {dr.HwShownRods} 根、锁扣 {dr.HwShownCams} 个、木塞 {dr.HwShownPlugs} 个。");
            // Rod ownership by the install-hole side is reported first. HwRodByFace counts the
            // rods that fell back to the older face-contact rule.
            if (dr.HwRodByInstall > 0 || dr.HwRodByFace > 0)
                sb.AppendLine($"    杆归属 · **按「杆安装孔那一侧」判到 {dr.HwRodByInstall} 条**（＝杆旋进去的那块板；孔块局部 −X 侧）" + (dr.HwRodByFace > 0 ? $"；⚠ 杆安装孔那一段判不出来 ⇒ 退回老口径（孔口贴面）{dr.HwRodByFace} 条 —— 请检查这批孔的「杆安装孔深度」参数" : "。"));
            // The owner-step line appears when the three rod owner counts sum above zero. Deferred
            // rods show in the later step that installs their host board.
            if (dr.HwRodOwnerOk + dr.HwRodOwnerDeferred + dr.HwRodOwnerFallback > 0)
                sb.AppendLine($"    杆归属步 · 判出宿主 **{dr.HwRodOwnerOk} 根**（本步该显示）；**延后 {dr.HwRodOwnerDeferred} 根**（宿主板还没轮到，等装那块板那一步才出现）" + (dr.HwRodOwnerFallback > 0 ? $"；判不出 {dr.HwRodOwnerFallback} 根（大面杆的常态，照常显示）" : "") + "。");
            if (dr.HwScrewHiddenPre > 0)
                sb.AppendLine($"    前置步骤 · **沉孔螺丝 / 过山丝 {dr.HwScrewHiddenPre} 件被压掉**（前置步骤就是只装杆 —— 过山丝不在这步装）。");
            // Same pattern for cams. The suppressed-deferred and fallback clauses show only when
            // positive.
            if (dr.HwCamOwnerOk + dr.HwCamOwnerDeferred + dr.HwCamOwnerFallback > 0)
                sb.AppendLine($"    锁扣归属步 · 判出归属步 **{dr.HwCamOwnerOk} 枚**（本步该显示）；**延后 {dr.HwCamOwnerDeferred} 枚**（它跨的另一块板还没轮到，等装那块板那一步才出现）" + (dr.HwCamShownDeferred > 0 ? $"，其中 **{dr.HwCamShownDeferred} 枚原本会画出来、已被压掉**" : "") + (dr.HwCamOwnerFallback > 0 ? $"；判不出 {dr.HwCamOwnerFallback} 枚（两块板有一块不在步号表，照常显示）" : "") + "。");
            // The tail depends on the step kind. A pre-step shows the not-yet-seated distance
            // HwPreInsMm. Otherwise a positive HwPullMm shows the pull-out distance, and zero says
            // hardware stays in its holes.
            sb.AppendLine($"    判据 · 本步用到 {dr.HwUseKeys} 个孔口（＝孔轴线两端，同源）；另因「这组孔本步没用到」而没显示的有 {dr.HwHidUnused} 件" + (dr.PreStep ? $"；杆按「**安装过程**」画：沿孔轴还没到位 {F(dr.HwPreInsMm)} mm（不是装好的终态；孔口→杆底一条虚线）。这个数在【参 数】页「前置步杆未到位」可调。" : (dr.HwPullMm > 0 ? $"；五金已沿各自孔轴拔出 {F(dr.HwPullMm)} mm。" : "；五金按原位画在孔里（拉出距离 0 ＝ 不拔，可调）。")));
            // The lead total is HwCurveLeads plus HwCamLeads, printed next to each part. A face
            // offset of zero prints as switched off.
            sb.AppendLine($"    大面 · 外移 {(dr.HwFaceOutMm > 0 ? F(dr.HwFaceOutMm) + " mm" : "关着（0）")}；认出来是「大面杆」的 {dr.HwFaceRodHit} 条，其中够额外移的 {dr.HwFaceRods} 条（杆只在单板成步时外移" + (dr.HwFaceOutRods > 0 ? $"，其中 {dr.HwFaceOutRods} 条已外移" : "") + $"）；锁扣外移 {dr.HwFaceOutCams} 个、木塞外移 {dr.HwFaceOutPlugs} 个；画出连线 {dr.HwCurveLeads + dr.HwCamLeads} 条（杆 {dr.HwCurveLeads} ＋ 锁扣 {dr.HwCamLeads}），其中 {dr.HwEdgeLeads} 条的端点已让开五金（从轮廓外起步）。");
            // An empty direction text prints as a dash. The report says this means nothing was
            // moved out this round.
            sb.AppendLine($"    方向 · 锁扣沿「{(dr.HwCamDirText.Length > 0 ? dr.HwCamDirText : "—")}」、木塞沿「{(dr.HwPlugDirText.Length > 0 ? dr.HwPlugDirText : "—")}」往外挪。"
                + "★ 带符号读法：同一批锁扣里若同时出现 `+` 和 `-` 两种号，说明它们的「朝外」符号不一致 —— 那正是「同一个方向参数、有的步骤挪对了、有的挪反了」的来源；本批先把这件事如实报出来，好让下一批照着这一行去修（不再靠猜）。"
                + "`—` = 这一轮没有任何一件外移，多半是外移量关着、或这些件这时不显示。");
            sb.AppendLine($"    自证 · 外移方向与「该板板厚法向」的夹角：锁扣 cos={CosText(dr.HwCamDirCos)}" + (dr.HwCamDirDeg > 0 ? $"，其中方向没算出来的 {dr.HwCamDirDeg} 个" : "") + $"；木塞 cos={CosText(dr.HwPlugDirCos)}" + (dr.HwPlugDirDeg > 0 ? $"，其中方向没算出来的 {dr.HwPlugDirDeg} 个" : "") + "。"
                + "★ 读法：1.000 = 外移方向与板面法向平行（那才是对的 —— 锁扣该垂直板面外挪）；明显小于 1 = 方向歪了。"
                + "★ 这一行的参照物是板件自己的厚度（板上最短那根），它不读孔清单 ——清单轴错、姿态歪，它都不会跟着错；`没算出来` = 那几件的方向是零向量，不是挪歪而是压根没算。");
            // A negative HwCamMouthGap means the gap could not be measured. Otherwise it is
            // printed with two decimals in invariant culture, so 0.5 appears as 0.50.
            sb.AppendLine($"    锁扣自证 · 实际位置与出厂公式的偏差 {(dr.HwCamMouthGap < 0 ? "量不到" : dr.HwCamMouthGap.ToString("F2", CultureInfo.InvariantCulture) + " mm")}。"
                + "★ 读法：接近 0 = 锁扣就画在锁扣孔口上（位置是对的）；≈ 板厚 = 少了板厚那一项；≈ 杆孔深 = 少了杆方向那一项；≈ 锁扣深 = 锁扣件自身的中心算错了。"
                + "★ 这一行量的是「孔口到外移起点」那一段，不含外移量（外移那60 mm 是另一件事）。");
            // HwPreStep picks the pre-step or combined-step wording. The mark read-back clause is
            // added only when PreStep is set.
            sb.AppendLine("    本步 · " + (dr.HwPreStep
                    ? "前置步骤（只装杆）：杆按五金拉出距离拔出来、豆孔到杆画虚线；锁扣和木塞这一步不显示。"
                    : "组合步：杆归位（拉出 0，回到孔里）、杆帽到对方板的杆孔画虚线；锁扣按五金拉出距离外移。")
                + (dr.PreStep ? "★ 标记回读：" + (dr.PreMarkBack ? "已写进图上那行「第N步」（后读得到）" : "**没写进去**（见下面的红字）") : "")
                + "★ 改主意：在面板「生成这一步」那一行重新勾/取消「前置步骤」再生成一次。");
            // The pulled count is HwRods minus HwRodReset, clamped at zero. The fallback distance
            // and its limit are printed only when HwPreHostFallback is positive.
            sb.AppendLine($"    杆安装 · 本步步号 {dr.HwCurNoSeen}；按归位画的 {dr.HwRodReset} 条（组合步）；按拉出画的 {(dr.HwRods > dr.HwRodReset ? dr.HwRods - dr.HwRodReset : 0)} 条（装杆步）；装杆步里孔位判不出归属板、退回最近那块板的 {dr.HwPreHostFallback} 条" + (dr.HwPreHostFallback > 0 ? $"（其中退得最远的一条距本步板 {F(dr.HwPreHostFallbackMaxMm)} mm；门限 {F(20d)} mm，超了就**不认**）" : "（这一轮没有发生兜底）")
                + $"。 ★ 旧口径（只作诊断、不再参与决策）：扫到更早步五金 {dr.HwEarlierKeys} 处、按坐标认出装过 {dr.HwRodInstalledEarlier} 条 ——这个数**恒为 0 是正常的**：每一步产物都整组搬到了图下方（几百 mm），拿世界坐标比对本步孔位当然差几百 mm（这正是 q1039 改用「前置步骤」勾选的原因）。");
            sb.AppendLine($"    杆可见 · 勾了「杆」的 {dr.HwRodWantHit} 个；被这一步的孔位过滤掉 {dr.HwRodFiltered} 个；单板闸门压掉 {dr.HwRodHiddenSingle} 个。★ 读法：三个数加起来不该少于备好的杆数；「勾了」是 0 = 面板没勾「杆」；「被过滤掉」不为 0 = 这一步的配对孔口里没有它们的位置（那才是没显示的真正原因，不是「没画」）。");
            sb.AppendLine($"    引线 · 杆 {dr.HwCurveLeads} 条、锁扣 {dr.HwCamLeads} 条；形状 = 从孔口到挪出去那一端的一条直线（线型 DASHED，疏密与孔轴线同一份算法）。杆这条要四个条件同时成立才会画：判据认出是大面杆（本步 {dr.HwFaceRodHit} 条）／本步是单板成步（{(dr.HwSingle ? "是" : "否")}）／外移量大于 0（{(dr.HwFaceOutMm > 0 ? F(dr.HwFaceOutMm) + " mm" : "关着")}）／这根杆这时显示（可显示的杆 {dr.HwShownRods} 根）。锁扣那条只要「外移量大于 0」且「锁扣这时显示」两条。");
            // Plugs count as requested when HwSel is empty, meaning all three kinds, or when it
            // contains the plug name. So an empty selection passes test one.
            bool planAsked = dr.HwSel.Length == 0 || dr.HwSel.IndexOf("木塞") >= 0;
            // The explanation tail is one nested ternary and its order matters. It checks not
            // requested, then no plug holes at all, then holes only on other boards, then no
            // seams, then neither direction nor position evidence, then deferral, and finally a
            // pass.
            sb.AppendLine($"    木塞 · 判据①勾了「木塞」：{(planAsked ? "是" : "否")}；判据②本步接缝 {dr.HwPairAxes} 条" + (dr.HwPairAxisText.Length > 0 ? $"（{dr.HwPairAxisText}）" : "") + (dr.DoneContactsDropped > 0 ? $"（另有 {dr.DoneContactsDropped} 条因「已聚整体」被放掉" + (dr.DoneContactsText.Count > 0 ? $"：{string.Join("；", dr.DoneContactsText)}" : "") + "）" : "")
                + $"；判据③方向证 {dr.HwPlugAcross} 枚、位置证 {dr.HwPlugOnSeam} 枚（候选孔轴 {(dr.HwPlugAxes.Length > 0 ? dr.HwPlugAxes : "—")}）；归属闸 · 判出归属步 {dr.HwPlugDeferred + dr.HwPlugOwnerHit} 枚（其中**推迟到后面步** {dr.HwPlugDeferred} 枚）、判不出照老规矩放行 {dr.HwPlugOwnerFallback} 枚；外移朝装杆板 {dr.HwPlugRodFlips} 枚（判不出装杆板、方向照旧 {dr.HwPlugRodFallback} 枚） ⇒ 备好 {dr.HwPlugs} 个、其中显示 {dr.HwShownPlugs} 个" + ((!planAsked) ? " —— 判据①没过：本步的五金选择里没有勾「木塞」（选择 = " + dr.HwSel + "）。要在面板上把「木塞」勾上；命令行那条路不传选择就是「三样全要」。" : dr.HwPlugs == 0 && dr.HwWp == 0 ? $" —— 别急着看②③：这几块板上「一个木塞孔都没有」（图上扫到木塞孔块 {dr.HwWp} 个）。木塞是照着孔画的，没孔就画不出来 ⇒ 先确认排孔那一步给这批板排过木塞孔，并且跑过「批量打孔」。" : dr.HwPlugs == 0 ? $" —— 图上「有」 {dr.HwWp} 个木塞孔块，但都不属于本步这几块板（不属于本步的 {dr.HwOutside} 个）⇒ 木塞跟着它那块板走，本步的板上没有它。" : dr.HwPairAxes == 0 ? (dr.DoneContactsDropped > 0 ? $" —— 判据②没过：这几块板之间本来有 {dr.DoneContactsDropped} 条贴合面，但它们在模型里是**装在一起的**⇒ 同组内不互相拉开（q1079：已装组/新装组）。木塞是堵接缝的件、照旧该显示 —— 这一条 q37 已修（接缝的参照物改用「未过滤的全部共面对面」）。" : " —— 判据②没过：这几块板之间没有互相贴合的面 ⇒ 没有接缝可堵，木塞一律不加（木塞是堵接缝的件）。") : dr.HwPlugAcross == 0 && dr.HwPlugOnSeam == 0 ? $" —— 判据③没过（方向、位置两条都不成立）：本步接缝是「{dr.HwPairAxisText}」，而这 {dr.HwPlugs} 枚木塞候选的孔轴分布是「{dr.HwPlugAxes}」⇒ 没有一枚的孔轴落在本步接缝那根轴上，也没有一枚的孔口落在本步的配对孔上。★ 结论：这几枚木塞跨的是「别的接缝」，不是本步点名的{string.Join("／", dr.KeysOnBoard)} 之间那一条 —— 木塞是堵接缝的件，它跟着「它那条接缝」走、不跟着板走。⇒ 想看它们，就生成「它们真正跨的那两块板」那一步。★ 本批已把判据从「方向一条」放开成「方向 ＋ 位置，任一成立即显示」；两条都不成立 ⇒ 就不是「清单把孔轴记错了」那一类问题。" : dr.HwPlugDeferred > 0 ? $" —— 判据①②③都过了，但「归属板闸」把它们**推迟**了：这 {dr.HwPlugDeferred} 枚木塞插进的两块板里，**有一块要更晚的步骤才装** ⇒ 木塞属于那一步（客户甲 10-26：「第二步左边的木塞是在第三步中才会用到的，所以要显示到第三步中去」）。⇒ 生成那块板的那一步，它们自然就出来了。这不是「被删」，是「还没轮到」。" : " —— 判据③过了（方向证 " + dr.HwPlugAcross + " 枚 ／ 位置证 " + dr.HwPlugOnSeam + " 枚，任一成立即显示）。若还是看不见，看上面「结论」行里「其中这时显示」那个数：为 0 就是被「藏 N 件」那条路藏了。"));
            // The single-board line also reports plugs hidden by the single-board rule, but only
            // when that count is positive.
            if (dr.HwSingle)
                sb.AppendLine($"    单板 · 这一步是单板成步 —— 画出曲线引线 {dr.HwCurveLeads} 条" + (dr.HwPlugHiddenBySingle > 0 ? $"；按「单板不加木塞」没显示木塞 {dr.HwPlugHiddenBySingle} 件。" : "。") + "★ 说明 · 杆的大面外移只在单板成步时生效（两块板以上成步时杆的两截各在自己板里，再外移反而把杆拔出孔了）；木塞在单板这一步本来就不装。");
            // With zero used hole mouths but some hardware prepared, the used-or-unused filter did
            // not run at all.
            if (dr.HwUseKeys == 0 && (dr.HwRods + dr.HwCams + dr.HwPlugs) > 0)
                sb.AppendLine("    ★ 本步一条配对孔都没有 ⇒ 这一轮的「用没用到」判据没生效（不做过滤）。");
            // When nothing was prepared, the advice depends on which sources were empty: both,
            // only the hole blocks, or neither.
            if ((dr.HwRods + dr.HwCams + dr.HwPlugs) == 0)
            {
                if (dr.HwBlocks == 0 && dr.HwManifestRecs == 0)
                {
                    sb.AppendLine("    结论 · 两条来源都是空的（图上没孔块，这几块板上也没孔清单） —— 五金是照着孔画的，一块都没照着。");
                    sb.AppendLine("    你要做的：确认这几块板「打过孔」（排孔 / 插孔之后要跑一次「批量打孔」）。★ 打过孔的，孔块会被打孔收掉 —— 那是正常的：参数会记进板上的孔清单，本版起照旧认得出来；认不出的只有「压根没打过孔」的板。");
                }
                else if (dr.HwBlocks == 0)
                {
                    sb.AppendLine($"    结论 · 孔清单里读到 {dr.HwManifestRecs} 条记录，但没有一条能定出三合一 / 木塞的姿态（认不出的 {dr.HwManifestNoPose} 条）。");
                    sb.AppendLine("    你要做的：把这几块板的孔清单发我 —— 里面有认不出的规格。");
                }
                else
                {
                    sb.AppendLine("    你要做的：这几块板上的孔块都不属于本步 —— 先确认孔块确实在这几块板上。");
                    sb.AppendLine("    （本步五金三样都备着；就算选了「无」也只是不显示 —— 按这一步行末的「五 金」随时能开回来。）");
                }
            }
            sb.AppendLine("    说明 · 杆按整根画（含伸进邻板的那截 = 杆孔深 + 杆安装孔深）；五金跟着它那块板本步的位移走；单块成步时伸出去的那截悬空 = 与实物一致。");
            sb.AppendLine("    说明 · 五金是三维实体，所以跟着板件一起转Z/转X/转Y、翻X/翻Y、换序、删除；但不参与出线稿（-4 只投影板件，五金不进二维图）。");
            sb.AppendLine("    说明 · 想改这一步显示哪几样：面板「步骤定义」→ 分 步页 → 那一步行末的「五 金」，随时开关；三样都留在图上，勾回来立刻出来。");
            sb.AppendLine("★ 原件一个字节没动；步骤产物都在图层 PELTAREN_STEP 上（-2 的诊断预览在 PELTAREN_STEP_PREVIEW，两层分开，互不干扰）。");
            sb.AppendLine("★ 撤回：按 U 撤掉最近这一步 —— 每次 -3 是独立事务，可以一步一步往回撤。");
            // StepNoTagged above zero means step numbers were written to the products. The export
            // hint then says to enter StepNo; otherwise it describes grouping by the nearest
            // step-label text.
            sb.AppendLine(dr.StepNoTagged > 0
                ? "★ 出线稿（第 7 条 · -4）：本步 " + dr.StepNoTagged + " 个产物已登记步号 —— 切到布局 → 双击进视口（状态栏出现 MSPACE）→ 跑 -4，填 " + dr.StepNo + " 只出这一步，直接回车出全部步骤。"
                : "★ 出线稿（第 7 条 · -4）：本步产物的步号没能登记上（XData 写失败）—— 跑 -4 时按「第N步 标记文字就近归组」的兜底处理。");
            {
            // The banner uses its own block scope, so this variable does not collide with noBanner
            // from the failure path.
            var banner = StepTrace.Banner(dr);
            if (banner.Length > 0) sb.AppendLine(banner);
            }
            // Both return paths end with the same closing rule line.
            sb.AppendLine("════════════════════════════════════════════════════");
            return sb.ToString();
        }
    }
}
