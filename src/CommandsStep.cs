using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Peltaren.Services;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren
{
    /// <summary>
    /// 分步装配命令版（与「步骤定义」面板两边换着用）。子项：
    ///   -1 诊断（只读）  -2 预览到 PELTAREN_STEP_PREVIEW  -3 生成一步  -4 出线稿
    ///   -5 编表  -6 照表往下做（回车 = 下一步，ESC = 停）  -7 打开步骤面板  -8 清掉预览层
    /// </summary>
    public class CommandsStep
    {
        [CommandMethod("PELTAREN_3D_STEP")]
        public void Step()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            try { Run(doc); }
            catch (System.Exception ex) { doc.Editor.WriteMessage("\n分步装配出错：" + ex.Message); }
        }

        /// <summary>读子项并执行；面板的 阶梯板 按钮发的是 -7。</summary>
        public static void Run(Document doc)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            PromptResult pr = ed.GetString("\n子项 [-1 诊断/-2 预览/-3 生成一步/-4 出线稿/-5 编表/-6 照表往下做/-7 步骤面板/-8 清预览] <-7>: ");
            if (pr.Status != PromptStatus.OK) return;
            string verb = pr.StringResult.Trim();
            switch (verb.Length == 0 ? "-7" : verb)
            {
                case "-1":
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        ed.WriteMessage(StepAssembly.Report(StepAssembly.Scan(db, tr, ed)));
                        tr.Commit();
                    }
                    break;
                case "-2":
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        var res = StepAssembly.Preview(db, tr, StepAssembly.Scan(db, tr, ed));
                        tr.Commit();
                        ed.WriteMessage(StepAssembly.Report(res));
                    }
                    break;
                case "-3": Generate(doc, AskKeys(doc), StepAssembly.RowForNextStep(db), 0); break;
                case "-4":
                    PromptResult ps = ed.GetString(new PromptStringOptions("\n出哪几步（步号空格分开，回车 = 全部）: ") { AllowSpaces = true });
                    if (ps.Status != PromptStatus.OK) return;
                    ed.WriteMessage(StepLineArt.Run(db, ed, ps.StringResult.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)));
                    NotifyPanel();
                    break;
                case "-5": EditTable(doc); break;
                case "-6": PlayTable(doc); break;
                case "-7": ShowPanel(ed); break;
                case "-8":
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                        var ids = ms.Cast<ObjectId>().Where(id => (tr.GetObject(id, OpenMode.ForRead) as Entity)?.Layer == StepAssembly.PreviewLayer).ToList();
                        foreach (ObjectId id in ids) tr.GetObject(id, OpenMode.ForWrite).Erase();
                        int n = ids.Count;
                        tr.Commit();
                        ed.WriteMessage("\n已清掉预览层 " + StepAssembly.PreviewLayer + " 上的 " + n + " 个图元；已生成的步骤一个都没动。");
                    }
                    break;
                default: ed.WriteMessage("\n没有子项「" + verb + "」—— 填 -1 ~ -8。"); break;
            }
        }

        /// <summary>这一步的编号：直接敲，或回车后去图上点选板。</summary>
        static string[] AskKeys(Document doc)
        {
            Editor ed = doc.Editor;
            PromptResult pr = ed.GetString(new PromptStringOptions("\n这一步的板件编号（空格分开；回车 = 去图上选板）: ") { AllowSpaces = true });
            if (pr.Status != PromptStatus.OK) return new string[0];
            string[] keys = pr.StringResult.Split(new[] { ' ', '+', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (keys.Length > 0) return keys;
            PromptSelectionResult sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n选这一步的板: " });
            if (sel.Status != PromptStatus.OK) return keys;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                int noKey, product, notSolid;
                var picked = StepAssembly.KeysFromIds(doc.Database, tr, sel.Value.GetObjectIds(), out noKey, out product, out notSolid);
                tr.Commit();
                ed.WriteMessage("\n" + StepAssembly.PickedKeysReport(picked, noKey, product, notSolid));
                return picked.ToArray();
            }
        }

        /// <summary>生成一步（no = 0 → 图上最大步号 + 1）；没生成就整批撤回。</summary>
        static bool Generate(Document doc, string[] keys, StepRow row, int no)
        {
            if (keys == null || keys.Length == 0) { doc.Editor.WriteMessage("\n没有编号 —— 这一步没生成。"); return false; }
            Database db = doc.Database;
            double sep = StepAssembly.DefaultSep(row != null ? row.SepMm : 0);
            StepAssembly.DemoResult res;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                res = StepAssembly.BuildStepDemo(db, tr, StepAssembly.Scan(db, tr, doc.Editor), keys, sep, null, row, null,
                    HwPickStore.Read(), false, no);
                if (res.Found) tr.Commit(); else tr.Abort();
            }
            doc.Editor.WriteMessage(StepAssembly.DemoReport(res, sep));
            NotifyPanel();
            return res.Found;
        }

        /// <summary>-5：编步骤表（只改表，不动图上已生成的步骤）。一行一个动作，如「A 1 2」。</summary>
        static void EditTable(Document doc)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            while (true)
            {
                StepPlanData plan = StepPlan.LoadStandalone(db);
                ed.WriteMessage("\n" + StepPlan.Describe(plan));
                if (StepPlan.LastReadError.Length > 0) return;
                PromptResult pr = ed.GetString(new PromptStringOptions("\n编表：A 编号… = 加一步 / I 位置 编号… = 插入 / D 步号 = 删 / M 从 到 = 换序 / R 步号 编号… = 改编号 / U = 删最后一步 / S = 并入图上的步骤 / 回车 = 完: ") { AllowSpaces = true });
                string[] t = pr.Status == PromptStatus.OK ? pr.StringResult.Split(new[] { ' ', '+', ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                if (t.Length == 0) return;
                int a = 0, b = 0;
                bool na = t.Length > 1 && int.TryParse(t[1], out a), nb = t.Length > 2 && int.TryParse(t[2], out b);
                bool changed;
                switch (t[0].ToUpperInvariant())
                {
                    case "A": changed = StepPlan.AddStep(plan, t.Skip(1), "") > 0; break;
                    case "I": changed = na && StepPlan.InsertStep(plan, a, t.Skip(2), "", out _) != null; break;
                    case "D": changed = na && StepPlan.RemoveStep(plan, a); break;
                    case "M": changed = na && nb && StepPlan.MoveStep(plan, a, b) != null; break;
                    case "R": changed = na && StepPlan.ReplaceKeys(plan, a, t.Skip(2)); break;
                    case "U": changed = StepPlan.RemoveLastStep(plan); break;
                    case "S":
                        var drawn = StepAssembly.ScanStepsOnDrawing(db).ToDictionary(m => m.No,
                            m => m.KeysText.Split(new[] { '+', ' ', '、', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList());
                        int skipped;
                        changed = StepPlan.UnionDrawingSteps(plan, drawn, out skipped) > 0;
                        break;
                    default: ed.WriteMessage("\n认不出「" + t[0] + "」。"); continue;
                }
                if (!changed) ed.WriteMessage("\n这一下没改动表（步号 / 位置不对，或没给编号）。");
                else if (!StepPlan.SaveStandalone(db, plan)) ed.WriteMessage("\n★ 存不进图纸：" + StepPlan.LastReadError);
                NotifyPanel();
            }
        }

        /// <summary>-6：照表往下做 —— 表里「图上最大步号 + 1」那一行，回车生成，ESC 停。</summary>
        static void PlayTable(Document doc)
        {
            Database db = doc.Database;
            while (true)
            {
                int next = StepAssembly.MaxStepOnDrawing(db) + 1;
                StepRow row = StepPlan.LoadStandalone(db).Find(next);
                if (row == null || row.Keys.Count == 0)
                {
                    doc.Editor.WriteMessage("\n表里没有第 " + next + " 步（或那一行是空位）—— 照表做到这里为止；-5 编表。");
                    return;
                }
                PromptResult pr = doc.Editor.GetString("\n回车 = 生成第 " + next + " 步（" + row.KeysText + "），ESC = 停: ");
                if (pr.Status != PromptStatus.OK) return;
                if (!Generate(doc, row.Keys.ToArray(), row, next)) return;
            }
        }

        // 面板是 WPF：放在单独的方法里，没有 WPF 的地方（Mono）命令照样能跑。
        static void ShowPanel(Editor ed)
        {
            try { ShowPanelCore(); }
            catch (System.Exception ex) { ed.WriteMessage("\n步骤面板打不开：" + ex.Message + "（命令行子项 -1 ~ -6、-8 照样可用）"); }
        }

        static void ShowPanelCore() { Palette.StepPanel.ShowPanel(); }

        static void NotifyPanel()
        {
            try { NotifyPanelCore(); } catch { }
        }

        static void NotifyPanelCore() { Palette.StepPanel.NotifyStepsChanged(); }
    }
}
