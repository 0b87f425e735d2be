/*
 * Turns a set of picked drawing objects into an ordered list of panel keys, counting the rejected
 * picks by reason. It also builds a user-facing text report from that result and wraps step
 * generation with crash and trace logging. The keys and counts from KeysFromIds are the inputs
 * PickedKeysReport expects. BuildStepDemo stands apart and delegates to BuildStepDemoCore.
 */
using System;
using System.Collections.Generic;

namespace Peltaren.Services
{
    /// <summary>
    /// 分步装配。
    /// </summary>
    public static partial class StepAssembly
    {
        /// <summary>
        /// 「点选」列表 → 板件编号列表。
        /// 产物层（PELTAREN_STEP / PELTAREN_STEP_PREVIEW）上的实体一律不算：那是上一步的产物，
        /// 别把产物当原料再喂一遍。按点选出现的先后记下（多选时这就是「谁先谁后」）。
        /// 同一个编号只记一次。
        /// 返回的 noKey 是「点到但没有编号」的实体数，
        /// product 是「点到产物层上」的个数，notSolid 是点到的非 3D 实体个数。
        /// </summary>
        public static List<string> KeysFromIds(Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.ObjectId[] ids,
            out int noKey, out int product, out int notSolid)
        {
            // Counters are zeroed before the empty check so every out parameter is assigned on
            // every return path. Null or empty ids give an empty list with all three counts at
            // zero.
            noKey = 0;
            product = 0;
            notSolid = 0;
            var keys = new List<string>();
            if (ids == null || ids.Length == 0) return keys;
            foreach (var id in ids)
            {
                // Null or invalid ids are counted as notSolid, so the report lists them together
                // with non-solid picks.
                if (id.IsNull || !id.IsValid) { notSolid++; continue; }
                Autodesk.AutoCAD.DatabaseServices.Entity ent = null;
                // A failed open, or an object that is not an Entity, is also counted as notSolid
                // and skipped, so one bad id does not abort the whole loop.
                try { ent = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                    as Autodesk.AutoCAD.DatabaseServices.Entity; }
                catch { notSolid++; continue; }
                if (ent == null) { notSolid++; continue; }
                // The layer test runs before the solid test, so a 3D solid on a product layer
                // counts as product rather than notSolid. Each id raises at most one counter or
                // adds one key.
                if (IsProductLayer(ent.Layer)) { product++; continue; }
                // 板件本体是 3D 实体；非实体（文字 / 虚线 / 别的图元）不算板件
                if (!(ent is Autodesk.AutoCAD.DatabaseServices.Solid3d)) { notSolid++; continue; }
                var k = StepAssembly.KeyOfEntity(ent);
                // Example: picks of a solid keyed "3", a text object and an unkeyed solid give
                // keys ["3"], notSolid 1 and noKey 1.
                if (k.Length == 0) { noKey++; continue; }
                AddKeyOnce(keys, k);
            }
            return keys;
        }

        /// <summary>
        /// 「点选」按钮（自由点选）的文字体检 —— 讲出点到了几个编号、为什么不是它。
        /// 这里说「点到了谁、没点到谁、下一步干什么」；不写术语。
        /// noKey：点到了但还没定义编号（没跑过「板件定义」）；product：点到了步骤产物；
        /// notSolid：点到了不是板件的东西（文字 / 虚线 / 别的图元）。
        /// </summary>
        public static string PickedKeysReport(List<string> keys, int noKey, int product, int notSolid)
        {
            var sb = new System.Text.StringBuilder();
            // A null list is treated like an empty one, with zero keys.
            int have = keys == null ? 0 : keys.Count;
            sb.AppendLine("证据 · 从图上读到 " + have + " 个板件编号：" + (have > 0 ? "「"
                + FormatKeys(keys, "」「") + "」" : "（一个都没有）"));
            // Each extra line appears only when its count is positive, so a clean pick prints just
            // the evidence, conclusion and action lines.
            if (noKey > 0)
                sb.AppendLine("      另有 " + noKey + " 块板还没有编号（没跑过「板件定义」）→ 先定义它们。");
            if (product > 0)
                sb.AppendLine("      另有 " + product + " 个是步骤产物（图层 PELTAREN_STEP / PELTAREN_STEP_PREVIEW）→ 已自动排除，别点产物，要点源板件。");
            if (notSolid > 0)
                sb.AppendLine("      另有 " + notSolid + " 个不是 3D 实体（文字 / 虚线 / 别的图元）→ 已跳过。");
            if (have == 0)
                sb.AppendLine("结论 · 没有可用的编号，输入框保持原样（没覆盖）。");
            else
                sb.AppendLine("结论 · 已回填到「编号」框；点够了按「生 成」（一块也能做 —— 单块板只整体搬离、不与谁分离）。");
            // The action line depends on have. With zero keys it points to selecting again, or to
            // panel definition when noKey > 0. With one key it reports 2 - 1 = 1 panel still
            // missing. With two or more it points to generating.
            if (have == 0)
                sb.AppendLine("动作 · 先在图上点选（或框选）那几块板（Shift 点击可加选），再来按一次「点 选」；" +
                    (noKey > 0 ? "若明明点到了却报没编号，先去「板件定义」给它们定义编号。"
                        : "也可以直接手敲编号（如 1 2 3）。"));
            else if (have < 2)
                sb.AppendLine("动作 · 只凑到 " + have + " 块、还差 " + (2 - have) + " 块 —— 再在图上补选一块、回来再按一次「点 选」。");
            else
                sb.AppendLine("动作 · 按「生 成」出这一步；想先改参数，先按行末的「参 数」。");
            return sb.ToString();
        }

        /// 五金与接头总是随装配一起处理。
        public static bool AutoHardware { get { return true; } }

        /// <summary>
        /// 生成一步：交给核心流程生成；出错时留下崩溃说明再重抛，
        /// 生成后写一份这一步的追踪记录。
        /// </summary>
        public static DemoResult BuildStepDemo(Autodesk.AutoCAD.DatabaseServices.Database db,
                                                Autodesk.AutoCAD.DatabaseServices.Transaction tr,
                                                ScanResult r, string[] keys, double sep,
                                                List<int> keepContacts = null, StepRow row = null,
                                                IEnumerable<string> hwSel = null,
                                                HwPartLibrary.Pick hwPick = null, bool preStep = false, int forceStepNo = 0,
                                                Autodesk.AutoCAD.Geometry.Point3d? pinCenter = null)
        {
            DemoResult res;
            try
            {
                // Any exception from the core is logged by WriteCrash inside its own try, so a
                // failing crash log cannot replace the original error.
                res = BuildStepDemoCore(db, tr, r, keys, sep, keepContacts, row, hwSel, hwPick, preStep, forceStepNo, pinCenter);
            }
            catch (System.Exception ex)
            {
                // 炸了就留下说明再重抛
                try { StepTrace.WriteCrash(r, keys, ex); } catch { }
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
            // 这一步算出了什么都写一份给人看
            try { res.TraceFile = StepTrace.Write(res, res.TraceScanObj, res.TracePrepObj, res.TracePlanObj); }
            catch (System.Exception tex) { res.TraceNote = tex.Message; }
            // A failed trace write does not fail the step; its message goes to TraceNote and the
            // built result is still returned.
            return res;
        }
    }
}
