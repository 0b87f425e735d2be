/*
 * Inserts, deletes or moves a step by changing the step table and the drawn step products inside
 * the caller's transaction. Each action first loads the table and adds rows for steps that exist
 * only on the drawing. It then changes the table to get a map from old step numbers to new ones.
 * Finally, ApplyOrder renumbers the drawn steps through that map and saves the table. Each action
 * returns a message for the user, and when ok comes back false the caller should not commit.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Peltaren.Services
{
    /// <summary>
    /// 步序动作（插入空位 / 删一步 / 换序）：表和图在同一个事务里一起改。
    /// 位置（1 起）按「图上已生成的 ∪ 表里计划的」按步号排好的那份清单算，与面板的行一一对应。
    /// ok = false 时调用方不要提交事务。
    /// </summary>
    public static partial class StepAssembly
    {
        public static string InsertStepAt(Database db, Transaction tr, int atPos, out bool ok)
        {
            List<int> drawn;
            // OrderTable runs first so that positions also count steps that are drawn but were
            // never planned.
            StepPlanData plan = OrderTable(db, tr, out drawn, out ok);
            if (!ok) return TableError();
            int landed;
            var map = StepPlan.InsertStep(plan, atPos, null, "", out landed);
            return ApplyOrder(db, tr, plan, map, drawn, "在第 " + landed + " 位插了一个空位（后面的步骤编号 ＋1，位置不动）。", out ok);
        }

        public static string DeleteStepAt(Database db, Transaction tr, int no, out bool ok)
        {
            List<int> drawn;
            StepPlanData plan = OrderTable(db, tr, out drawn, out ok);
            if (!ok) return TableError();
            // Products are erased before the table row is removed, so ok = false must lead to a
            // rollback to undo the erase.
            int erased = EraseStepProducts(db, tr, no);
            // Each row's number is recorded before removal, keyed by the row object. After
            // RemoveStep, every surviving row's old number can then be paired with its current
            // one. The removed row drops out of the map.
            var oldNo = plan.Steps.ToDictionary(s => s, s => s.No);
            // This fails only when the step is missing from both the table and the drawing. A step
            // found in just one of them still counts as deleted.
            if (!StepPlan.RemoveStep(plan, no) && erased == 0) { ok = false; return "第 " + no + " 步在表里和图上都找不到 —— 没删任何东西。"; }
            var map = new Dictionary<int, int>();
            foreach (StepRow s in plan.Steps) map[oldNo[s]] = s.No;
            // The deleted number leaves the drawn list because its products were just erased, so
            // there is nothing to reflow for it.
            return ApplyOrder(db, tr, plan, map, drawn.Where(n => n != no).ToList(),
                "删掉了第 " + no + " 步（擦掉图上产物 " + erased + " 个），后面的步骤编号各减 1。", out ok);
        }

        public static string MoveStepTo(Database db, Transaction tr, int fromPos, int toPos, out bool ok)
        {
            List<int> drawn;
            StepPlanData plan = OrderTable(db, tr, out drawn, out ok);
            if (!ok) return TableError();
            var map = StepPlan.MoveStep(plan, fromPos, toPos);
            // A null map means there is nothing to apply, so the table is not saved.
            if (map == null) { ok = false; return "没有换序 —— 第 " + fromPos + " 位不存在。"; }
            return ApplyOrder(db, tr, plan, map, drawn, "把第 " + fromPos + " 位挪到了第 " + toPos + " 位。", out ok);
        }

        private static string TableError() => "★ 步骤表读不出来：" + StepPlan.LastReadError + "（一个字节都没改）";

        /// <summary>读表，并把图上有、表里没有的步按原步号补进表（这样位置与步号两边对得上）。</summary>
        private static StepPlanData OrderTable(Database db, Transaction tr, out List<int> drawn, out bool ok)
        {
            StepPlanData plan = StepPlan.Load(db, tr);
            // Success is judged by whether Load left a read error, not by the returned plan.
            ok = string.IsNullOrEmpty(StepPlan.LastReadError);
            var done = DoneSteps(db, tr);
            drawn = done.Select(d => d.No).ToList();
            // Rows are added at the drawn step's own number, carrying the keys read from its
            // marker text.
            foreach (DoneStep d in done) StepPlan.EnsureRowAt(plan, d.No, d.Keys, "按图上标记补行");
            return plan;
        }

        /// <summary>图上已生成的那几步跟着表改号（换序时整组搬到新格子），再存表。</summary>
        private static string ApplyOrder(Database db, Transaction tr, StepPlanData plan, Dictionary<int, int> map,
            List<int> drawn, string what, out bool ok)
        {
            ok = true;
            // Only steps that exist on the drawing need reflowing. For example, map {3→4, 4→5}
            // with drawn [3] gives {3→4}.
            var onDrawing = map.Where(kv => drawn.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
            string reflow = "";
            // Reflow is skipped when no drawn step changes its number, but the table is still
            // saved.
            if (onDrawing.Any(kv => kv.Key != kv.Value))
            {
                int moved, renumbered, relabeled;
                reflow = StepLineArt.ReflowSteps(db, tr, onDrawing, out ok, out moved, out renumbered, out relabeled);
                // If reflow fails, this returns before Save with ok false, leaving the table
                // unsaved.
                if (!ok) return reflow;
            }
            StepPlan.Save(db, tr, plan);
            return what + "\n" + reflow + StepPlan.Describe(plan);
        }
    }
}
