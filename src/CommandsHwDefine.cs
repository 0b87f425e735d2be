/*
 * Opens the hardware definition panel, and places three-in-one holes between two picked boards.
 * PlaceHoles builds a plan with HwPlanner.MakePlan and, when the panel has set PlanToApply,
 * applies that scheme and lays the plan out again. It stores the plan in LastPlan, prints the
 * report and, after confirmation, executes it in the same transaction. Both commands first need an
 * active document and ExpiryGuard.Allow.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Peltaren.Services;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren
{
    /// <summary>
    /// 五金定义（功能页「五金定义」）：打开五金定义面板（各角色选款、导入款、布孔方案）。
    /// 面板的「选两块板布孔」排进 PELTAREN_HW_DEFINE_HOLES：按两板角色的五金规则（可套用面板里选的方案）布好三合一孔位。
    /// </summary>
    public static class CommandsHwDefine
    {
        /// <summary>面板里选的布孔方案；null = 照规则本身布。</summary>
        public static HwPlanData PlanToApply;
        /// <summary>上一次布孔的计划（面板「存成方案」取它的规则）。</summary>
        public static HwPlanner.Plan LastPlan;

        [CommandMethod("PELTAREN_HW_DEFINE")]
        public static void HwDefine()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            Run(doc);
        }

        public static void Run(Document doc)
        {
            Editor ed = doc.Editor;
            // When LibraryDir returns null, the expected default folder is shown instead.
            ed.WriteMessage("\n[五金定义] 选款：" + HwPickStore.Describe(HwPartLibrary.RoleReady) + "｜款库："
                + (HwPartLibrary.LibraryDir() ?? "还没有（应为 " + HwPartLibrary.DefaultLibraryDir() + "）"));
            // 面板是 WPF：打不开（例如没有 WPF 的环境）只报一句。
            try { OpenPanel(); }
            catch (System.Exception ex) { ed.WriteMessage("\n[五金定义] 面板打不开：" + ex.Message); }
        }

        private static void OpenPanel() { Palette.HwDefinePanel.ShowPanel(); }

        [CommandMethod("PELTAREN_HW_DEFINE_HOLES")]
        public static void HwDefineHoles()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            PlaceHoles(doc);
        }

        /// <summary>选两块板 → 布点计划（回执打到命令行）→ 确认后落孔块。返回落下的孔数。</summary>
        public static int PlaceHoles(Document doc)
        {
            Editor ed = doc.Editor;
            var a = ed.GetEntity(new PromptEntityOptions("\n选第一块板: "));
            // A cancelled pick ends with 0 holes before any transaction is opened.
            if (a.Status != PromptStatus.OK) return 0;
            var b = ed.GetEntity(new PromptEntityOptions("\n选第二块板: "));
            if (b.Status != PromptStatus.OK) return 0;
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                HwPlanner.Plan p = HwPlanner.MakePlan(db, tr, a.ObjectId, b.ObjectId);
                HwPlanData plan = PlanToApply;
                // A scheme is applied only to a plan that succeeded. Apply gets the run length
                // RunHi - RunLo, and Relayout follows so the placements match the changed rule.
                if (plan != null && p.Ok)
                {
                    List<string> notes;
                    HwPlanLibrary.Apply(plan, p.Rule, p.RunHi - p.RunLo, out notes);
                    HwPlanner.Relayout(p);
                    p.Note("套用方案「" + plan.Name + "」");
                    notes.ForEach(p.Note);
                }
                // LastPlan is stored even when the plan failed, so the panel always sees the
                // latest attempt.
                LastPlan = p;
                ed.WriteMessage("\n" + HwPlanner.Report(p));
                // Returning before Commit leaves the transaction uncommitted, so nothing is added.
                if (!p.Ok) return 0;
                var go = ed.GetKeywords(new PromptKeywordOptions("\n落孔？[是(Y)/否(N)] <Y>: ", "Y N") { AllowNone = true });
                // Enter (a None status) means yes; only N or cancel stop here.
                if (go.Status == PromptStatus.Cancel || (go.Status == PromptStatus.OK && go.StringResult == "N")) return 0;
                string err;
                int n = HwPlanner.Execute(db, tr, p, out err);
                // Commit follows Execute so the placed holes are kept; a non-empty err is printed
                // after the count.
                tr.Commit();
                ed.WriteMessage("\n[五金定义] 落了 " + n + " 个孔" + (string.IsNullOrEmpty(err) ? "。" : "：" + err));
                return n;
            }
        }
    }
}
