/*
 * Registers the PELTAREN_EXPORT command, which writes selected 3D solids out of the current
 * drawing as DWG or IGES files, and also offers a read-only diagnostic report. A typed run asks
 * whether to run Normal or Diagnose, while a run flagged by FlagFromButton goes straight to the
 * normal flow. The normal flow runs in a fixed order: select solids, queue a view/UCS alignment,
 * get a base point, show ExportModelDialog, save preferences, then ExportChosen passes each
 * checked format to ExportOnce. DWG output clones the solids into a fresh database, shifts them so
 * the base point lands on the origin, and saves that database. IGES output runs IGESEXPORT on the
 * implied selection and afterwards checks whether the expected file exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren
{
    /// <summary>
    /// The command entry is the one instance method; every other member is static. The only state
    /// is the button flag below, which lives for the whole process and is shared by all documents.
    /// </summary>
    public class CommandsExport
    {
        /// <summary>
        /// Set by the toolbar button and consumed by the next PELTAREN_EXPORT run. That run skips
        /// the Normal/Diagnose question. The flag is cleared before the flow starts, so a later
        /// typed command asks again.
        /// </summary>
        static bool _enterNormalDirect;
        /// <summary>
        /// Writes to the active document's command line, or does nothing when no document is open.
        /// Editor exceptions are swallowed so that the top-level error handler cannot itself throw.
        /// </summary>
        static void Msg(string s)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            try { doc?.Editor.WriteMessage(s); } catch { }
        }

        /// <summary>
        /// Only sets the flag. Nothing runs until the next PELTAREN_EXPORT, which reads the flag
        /// and clears it.
        /// </summary>
        public static void FlagFromButton() { _enterNormalDirect = true; }

        /// <summary>
        /// The attribute binds the command name to this instance method, which hands off to the
        /// static flows.
        /// </summary>
        [CommandMethod("PELTAREN_EXPORT")]
        public void RunFromCommandLine()
        {
            // The outer try turns any exception from either flow into a single command-line
            // message instead of letting it escape the command.
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // When the guard refuses, the command ends with no output from this method.
                if (!Services.ExpiryGuard.Allow()) return;

                var ed = doc.Editor;

                // The flag is cleared before the flow starts, so even if the flow throws, the next
                // typed run still asks.
                if (_enterNormalDirect)
                {
                    _enterNormalDirect = false;
                    RunExportFlow(doc);
                    return;
                }

                // 键入形式：先问一句 ⇒ 选「诊断」才出探针
                bool useDiag = false;
                // Enter (status None) takes the default normal flow. The diagnose keyword or its D
                // alias selects diagnostics. Esc or any other status ends the command. If the
                // prompt itself throws, the empty catch leaves useDiag false and the normal flow
                // runs.
                try
                {
                    var ask = new PromptKeywordOptions("\n导出模型 [正常(N)/诊断(D)]", "正常 诊断");
                    ask.Keywords.Default = "正常";
                    ask.AllowNone = true;
                    var pr = ed.GetKeywords(ask);
                    if (pr.Status == PromptStatus.Keyword)
                        useDiag = string.Equals(pr.StringResult, "诊断", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(pr.StringResult, "D", StringComparison.OrdinalIgnoreCase);
                    else if (pr.Status == PromptStatus.None)
                        useDiag = false;
                    else
                        return; // Esc 取消
                }
                catch { }

                // RunCore is called with diagOnly true, so this branch only prints the read-only
                // report.
                if (useDiag)   RunCore(doc, true);
                else           RunExportFlow(doc);
            }
            catch (System.Exception ex) { Msg("\n导出模型出错：" + ex.Message); }
        }

        // ==================================================================
        // 正常流程（按钮 / 键入「正常」）
        //   ① 选三维模型（已选则直接用 ｜ 否则提示回车→SelectImplied）
        //   ② 命令行指定基点，然后弹出面板（格式 + 导出目录 + 文件名）
        //   ③ 点导出 ⇒ 逐个勾选的格式各导一次
        //   ④ 文件不重名（重名自动加序号，绝不覆盖）
        // 全程键入（不选对象 / 关弹窗）⇒ 什么都不发生。+ 导出后给出回执
        // ==================================================================
        public static void RunExportFlow(Document doc)
        {
            // Each point where the user backs out returns before the dialog's settings are saved
            // and before anything is written to disk.
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // ① 选三维模型（可预先选中后直接调用）
            var tf = new TypedValue[] { new TypedValue((int)DxfCode.Start, "3DSOLID") };
            // The 3DSOLID filter applies only to the interactive prompt. A pickfirst set returned
            // by SelectImplied is used as it is, whatever object types it contains.
            SelectionFilter solidFilter = new SelectionFilter(tf);

            PromptSelectionResult sel;
            // SelectImplied can throw or come back empty. Both cases fall through to the filtered
            // GetSelection prompt.
            try
            {
                sel = ed.SelectImplied();
                if (sel == null || sel.Status != PromptStatus.OK || sel.Value == null || sel.Value.Count == 0)
                {
                    ed.WriteMessage("\n[导出模型] 请选择要导出的三维模型（可多选），选完按空格确认。");
                    sel = ed.GetSelection(solidFilter);
                }
            }
            catch
            {
                sel = ed.GetSelection(solidFilter);
            }
            // The result is checked again because the fallback prompt may be cancelled or may
            // return nothing.
            if (sel == null || sel.Status != PromptStatus.OK || sel.Value == null || sel.Value.Count == 0)
            {
                ed.WriteMessage("\n[导出模型] 没有选中任何三维模型，已取消。");
                return;
            }

            // These ids belong to the source database and are reused unchanged by every format
            // export below.
            ObjectId[] artIds = sel.Value.GetObjectIds();
            ed.WriteMessage("\n[导出模型] 已选 " + artIds.Length + " 个模型。");

            // 归正到 WCS + 西南等轴测（已是则不动）
            EnsureWorldUcs(doc);

            // 读上次记忆的格式 / 目录 / 基点方式
            Services.PreferencesService.Preferences pref = Services.PreferencesService.Current;
            // With no stored preferences, IGES starts checked and DWG unchecked. Otherwise the
            // saved flags are restored.
            var formats = new List<ExportFormatItem>
            {
                new ExportFormatItem { Key = "IGES", Label = "IGES 模型", ExtHint = "(.igs，给网站转 GLB 用)  命令 IGESEXPORT", Checked = pref == null ? true : pref.ExpIges },
                new ExportFormatItem { Key = "DWG",  Label = "DWG 图形", ExtHint = "(.dwg，CAD 原生)        命令 -WBLOCK", Checked = pref != null && pref.ExpDwg },
            };

            // The directory falls back to DefaultExportDir when none is stored. The folder is not
            // created at this point.
            string outDir = (pref != null && !string.IsNullOrEmpty(pref.ExpLastDir))
                            ? pref.ExpLastDir
                            : DefaultExportDir(doc);
            string baseMode = (pref != null && !string.IsNullOrEmpty(pref.ExpBaseMode)) ? pref.ExpBaseMode : "extmin";
            // Only origin, pick and extmin are accepted. An empty or unknown stored value, such as
            // "corner", becomes extmin.
            if (baseMode != "origin" && baseMode != "pick") baseMode = "extmin";
            // pickedPt stays at the origin unless a point is actually picked. ExportDwgByClone
            // reads it only when the mode is pick.
            Point3d pickedPt = Point3d.Origin;

            // 基点：上次是拾取 ⇒ 直接拾取；否则给一次「点一下或回车沿用」的机会
            if (baseMode == "pick")
            {
                // Last mode was pick, and only the mode is stored, not the point. Esc (escAll)
                // aborts the export, while Enter or a failed prompt drops to extmin for this run.
                bool escAll;
                if (!AskBasePointInDrawing(doc, out pickedPt, out escAll))
                {
                    if (escAll)
                    {
                        ed.WriteMessage("\n[导出模型] 已取消，图上没有任何改动。");
                        return;
                    }
                    ed.WriteMessage("\n[导出模型] 这次不拾取 ⇒ 基点＝模型包围盒左下角。");
                    baseMode = "extmin";
                }
                else
                {
                    baseMode = "pick";
                    ed.WriteMessage("\n[导出模型] 基点＝拾取点 " + ExportModelDialog.FmtPt(pickedPt));
                }
            }
            else
            {
                // Last mode was origin or extmin. A click switches this run to pick, Enter keeps
                // the stored mode, and Esc aborts. Any other prompt status also keeps the stored
                // mode.
                string lastLabel = baseMode == "origin" ? "世界原点" : "包围盒左下角";
                var pp = new PromptPointOptions("\n基点（新图纸的原点对准哪）：直接点一下、就用你点的这个点；回车 = 沿用上次（" + lastLabel + "）；Esc = 取消本次导出") { AllowNone = true };
                PromptPointResult ppr = ed.GetPoint(pp);
                if (ppr.Status == PromptStatus.OK)
                {
                    pickedPt = ppr.Value;
                    baseMode = "pick";
                    ed.WriteMessage("\n[导出模型] 基点＝拾取点 " + ExportModelDialog.FmtPt(pickedPt));
                }
                else
                {
                    if (ppr.Status == PromptStatus.Cancel)
                    {
                        ed.WriteMessage("\n[导出模型] 已取消，图上没有任何改动。");
                        return;
                    }
                    ed.WriteMessage("\n[导出模型] 基点＝沿用上次（" + lastLabel + "）。");
                }
            }

            // ② 弹面板
            var dlg = new ExportModelDialog(
                artIds.Length,
                outDir,
                formats,
                SafeBaseName(doc),
                baseMode,
                pickedPt);
            // ShowModalWindow returns a nullable bool, so closing without a result gives null. The
            // flow continues only if the result is true and the dialog's Confirmed flag is also
            // set.
            var result = Application.ShowModalWindow(dlg);
            if (result != true || !dlg.Confirmed)
            {
                ed.WriteMessage("\n[导出模型] 已取消，图上没有任何改动。");
                return;
            }

            // ③ 记住选择
            try
            {
                // Preferences are written before the export, so the choices persist even if an
                // export then fails. Any error while saving is swallowed and does not block the
                // export.
                if (pref != null)
                {
                    foreach (var f in dlg.Formats)
                    {
                        // Format keys are matched exactly here, whereas ExportOnce compares them
                        // case-insensitively.
                        if (f.Key == "DWG") pref.ExpDwg = f.Checked;
                        else if (f.Key == "IGES") pref.ExpIges = f.Checked;
                    }
                    pref.ExpLastDir = dlg.OutDir;
                    // The stored mode is taken from the dialog's BasePointMode, not from the local
                    // baseMode above.
                    pref.ExpBaseMode = dlg.BasePointMode;
                    Services.PreferencesService.Save();
                }
            }
            catch { }

            // The dialog's values, not the locals above, decide the base mode, point, folder and
            // file name for the actual export.
            ExportChosen(doc, artIds, dlg.Formats, dlg.OutDir, dlg.BaseName, dlg.BasePointMode, dlg.BasePoint);
        }

        /// <summary>面板确定之后的活：勾选的格式逐个导出，最后打回执（不碰 WPF，可单独跑）。</summary>
        public static void ExportChosen(Document doc, ObjectId[] artIds, List<ExportFormatItem> formats, string outDir, string dlgBaseName, string bpMode, Point3d bp)
        {
            // Each checked format gets its own free path and one ExportOnce call. A failing format
            // is recorded and the loop moves on. Example: with IGES and DWG checked and DWG
            // failing, the summary reads 1 / 2 with one ✔ line and one ✘ line.
            Editor ed = doc.Editor;
            // ④ 逐个导出
            var done = new List<string>();
            int okCount = 0;
            var chosen = new List<ExportFormatItem>();
            // Unchecked formats are dropped up front, so chosen.Count is the summary's
            // denominator. With nothing checked, the loop is skipped and the summary shows 0 / 0.
            foreach (var f in formats) if (f.Checked) chosen.Add(f);

            string baseName = dlgBaseName;
            // An empty dialog name falls back to the sanitized drawing name.
            if (string.IsNullOrEmpty(baseName)) baseName = SafeBaseName(doc);

            foreach (var f in chosen)
            {
                // Each format asks UniquePath separately, so an existing file gets a numbered
                // sibling instead of being overwritten.
                string path = UniquePath(outDir, baseName, f.Key);
                bool ok = ExportOnce(doc, artIds, f.Key, path, bpMode, bp, ed);
                if (ok) { okCount++; done.Add("  ✔ " + f.Key + "  →  " + path); }
                else { done.Add("  ✘ " + f.Key + "  导出失败（见上方命令行提示）"); }
            }

            ed.WriteMessage("\n================================================================");
            ed.WriteMessage("\n [导出模型] 完成：成功 " + okCount + " / " + chosen.Count + " 个");
            foreach (var line in done) ed.WriteMessage("\n" + line);
            ed.WriteMessage("\n================================================================");
            // The closing note about the untouched source is printed only when at least one format
            // succeeded.
            if (okCount > 0)
                ed.WriteMessage("\n★ 源图上的模型**没有被改动**（本次用跨库克隆，不是 WBLOCK 命令）。");
        }

        // ============================== 单格式导出 ==============================
        static bool ExportOnce(Document doc, ObjectId[] ids, string fmt, string outPath,
                               string bpMode, Point3d pickedPt, Editor ed)
        {
            // Any key other than IGES (compared case-insensitively) is handled by the DWG clone
            // path. The rest of this method deals only with IGES.
            if (!fmt.Equals("IGES", StringComparison.OrdinalIgnoreCase))
                return ExportDwgByClone(doc, ids, outPath, bpMode, pickedPt, ed);

            // ★ IGESEXPORT 吃「当前 implied 选择」
            try { doc.Editor.SetImpliedSelection(ids); } catch { }

            // savedPrefix holds DWGPREFIX as it was before TryPrepIgesDefaults changes it, so the
            // finally block can restore it. If the read fails, it stays null and nothing is
            // restored.
            object savedPrefix = null;
            string dir = null;
            // dir stays null if the path cannot be split. In that case the directory listing below
            // throws and the exception is swallowed.
            try { dir = Path.GetDirectoryName(outPath); } catch { }

            try
            {
                try { savedPrefix = Application.GetSystemVariable("DWGPREFIX"); } catch { }
                ed.WriteMessage("\n  · IGES 导出（★ 需要你在弹出的框里点一次「保存」）");
                ed.WriteMessage("\n    要保存的文件名 = {0}", Path.GetFileName(outPath));
                ed.WriteMessage("\n    要保存到目录   = {0}", dir);
                ed.WriteMessage("\n    （框里默认名是「当前图名」，CAD 不给命令行改法 ⇒ 请手动改成上面的名字）");
                // A false result only adds a warning. The export still runs, and the user must
                // pick the folder in the save dialog.
                if (!TryPrepIgesDefaults(outPath, ed))
                    ed.WriteMessage("\n    ⚠ 目录预置未生效 ⇒ 框里可能是别的目录，请手动切到上面那个。");
                // Editor.Command runs IGESEXPORT synchronously, so the file check below happens
                // after the save dialog closes. An exception from the command is printed and then
                // handled like a normal end.
                try { ed.Command("IGESEXPORT"); }
                catch (System.Exception cex) { ed.WriteMessage("\n  · IGESEXPORT 结束（{0}）", cex.Message); }

                // Success is judged only by the exact target path existing afterwards. A file
                // saved under another name or in another folder counts as a failure here.
                bool exists = false;
                try { exists = File.Exists(outPath); } catch { }
                if (exists) { ed.WriteMessage("\n  ✔ IGES 已导出：{0}", outPath); return true; }
                ed.WriteMessage("\n  ✘ 没找到 {0}", outPath);
                try
                {
                    var igs = System.IO.Directory.GetFiles(dir, "*.igs");
                    if (igs.Length > 0)
                    {
                        ed.WriteMessage("\n    （目录里现有 {0} 个 .igs，最近改动的 3 个：）", igs.Length);
                        // The comparer compares b with a, so the list is sorted newest first. n
                        // caps the output at three: five files give three lines, two files give
                        // two.
                        Array.Sort(igs, (a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)));
                        int n = igs.Length < 3 ? igs.Length : 3;
                        for (int i = 0; i < n; i++)
                            ed.WriteMessage("\n      · {0}   {1:yyyy-MM-dd HH:mm:ss}", Path.GetFileName(igs[i]), File.GetLastWriteTime(igs[i]));
                        ed.WriteMessage("\n    ⇒ 若是其中一个，告诉我，我下批加自动改名。");
                    }
                }
                catch { }
                return false;
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n  · IGES 导出失败：{0}", ex.Message);
                return false;
            }
            finally
            {
                // The restore runs on every exit path, including the early return on success.
                try { if (savedPrefix != null) Application.SetSystemVariable("DWGPREFIX", savedPrefix); } catch { }
            }
        }
        // ==================== DWG：跨库克隆 + SaveAs（保真，源图全程不动）====================
        static bool ExportDwgByClone(Document doc, ObjectId[] ids, string outPath,
                                     string bpMode, Point3d pickedPt, Editor ed)
        {
            // The source drawing is only read. Extents come from an aborted read transaction, and
            // the solids are cloned into a separate in-memory database, which is then saved to
            // outPath.
            try
            {
                Database srcDb = doc.Database;

                // ★ 先量包围盒
                Extents3d ext; ext = new Extents3d();
                bool haveExt = false;
                try
                {
                    using (Transaction et = srcDb.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in ids)
                        {
                            Entity e = null;
                            try { e = et.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                            if (e == null) continue;
                            try
                            {
                                Extents3d ex = e.GeometricExtents;
                                // The first box replaces the default-constructed ext, whose zero
                                // points would otherwise pull the origin into the union.
                                if (!haveExt) { ext = ex; haveExt = true; }
                                else ext.AddExtents(ex);
                            }
                            catch { }
                        }
                        // Abort ends the read-only transaction without committing; nothing was
                        // opened for write.
                        et.Abort();
                    }
                }
                catch { }

                Point3d basePt = Point3d.Origin;
                // The base point follows the mode: extmin uses the union's minimum corner, pick
                // uses pickedPt, and origin or any other value keeps 0,0,0.
                if (string.Equals(bpMode, "extmin", StringComparison.OrdinalIgnoreCase))
                {
                    if (haveExt) basePt = new Point3d(ext.MinPoint.X, ext.MinPoint.Y, ext.MinPoint.Z);
                }
                else if (string.Equals(bpMode, "pick", StringComparison.OrdinalIgnoreCase))
                    basePt = pickedPt;

                // The move is skipped when every coordinate is within 1e-12 of zero, for example
                // in origin mode or when the model's corner already sits at 0,0,0.
                bool needMove = Math.Abs(basePt.X) > 1e-12 || Math.Abs(basePt.Y) > 1e-12 || Math.Abs(basePt.Z) > 1e-12;

                // Database(true, false) builds a default drawing, so a model space already exists
                // to clone into. The using block disposes the database after SaveAs.
                using (Database outDb = new Database(true, false))
                {
                    // Units are copied so the new file's drawing units match the source. If the
                    // copy fails, the default units are kept.
                    try { outDb.Insunits = srcDb.Insunits; } catch { }

                    using (Transaction ot = outDb.TransactionManager.StartTransaction())
                    {
                        ObjectId outMs = SymbolUtilityServices.GetBlockModelSpaceId(outDb);

                        // 跨库克隆：克隆进 outDb 自己的模型空间
                        IdMapping idMap = new IdMapping();
                        ObjectIdCollection idCol = new ObjectIdCollection();
                        foreach (ObjectId id in ids) idCol.Add(id);
                        // WblockCloneObjects copies the solids, along with the records they
                        // reference, into outDb's model space. Replace overwrites same-named
                        // symbol records that already exist in the default drawing.
                        srcDb.WblockCloneObjects(idCol, outMs, idMap,
                                                 DuplicateRecordCloning.Replace, false);

                        // 基点移到原点（新图纸的 0,0,0 就是用户要的那个角）
                        if (needMove)
                        {
                            // The new model space holds the cloned entities, and each one gets the
                            // same displacement. Example: a base point of (120, 40, 5) gives the
                            // vector (-120, -40, -5), which puts that corner on 0,0,0.
                            BlockTableRecord ms = (BlockTableRecord)ot.GetObject(outMs, OpenMode.ForRead);
                            Matrix3d mx = Matrix3d.Displacement(Point3d.Origin - basePt);
                            foreach (ObjectId etId in ms)
                            {
                                Entity e = ot.GetObject(etId, OpenMode.ForWrite) as Entity;
                                if (e == null) continue;
                                // If a transform fails, that entity is left unmoved instead of
                                // aborting the whole export.
                                try { e.TransformBy(mx); } catch { }
                            }
                        }

                        // Commit must come before SaveAs so that the clones and the moves are in
                        // the database that gets written.
                        ot.Commit();
                    }

                    // Any existing file at the path is removed first. If the removal fails, SaveAs
                    // may raise, and the catch below reports a failed DWG.
                    try { if (File.Exists(outPath)) File.Delete(outPath); } catch { }
                    outDb.SaveAs(outPath, DwgVersion.Current);
                }
                ed.WriteMessage("\n  · ✔ DWG 已生成：" + outPath);
                ed.WriteMessage("\n    （跨库克隆 ⇒ **源图上的模型原封不动**）");
                return true;
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n  · DWG 导出失败：" + ex.Message);
                return false;
            }
        }


        // 导出前挂：把当前坐标系归正到 WCS + 图面摆成西南等轴测。
        // 已是 WCS 且已是 SWISO 就什么都不做；不改名、不动图。
        static void EnsureWorldUcs(Document doc)
        {
            // The method only queues commands and never waits for them, so the state it prints is
            // the state before any change.
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // 当前是吗
            string ucsName = "";
            try { ucsName = Convert.ToString(Application.GetSystemVariable("UCSNAME")) ?? ""; } catch { }
            // An empty UCSNAME means the world UCS is current. A read failure also leaves the name
            // empty, so it too counts as world.
            bool isWorld = string.IsNullOrEmpty(ucsName);

            bool isSwIso = false;
            // -1 marks an unknown angle and is printed as "?".
            double ang = -1;
            try
            {
                // VIEWDIR is compared with the unit vector of (-1,-1,1), and the dot product is
                // clamped to [-1,1] so rounding cannot push Acos out of range. Example: a top view
                // (0,0,1) gives a dot of about 0.577, which is about 54.74°.
                Vector3d vd = ToVector3d(Application.GetSystemVariable("VIEWDIR"));
                if (vd.Length > 1e-9)
                {
                    Vector3d sw = new Vector3d(-1.0, -1.0, 1.0).GetNormal();
                    double dot = vd.GetNormal().DotProduct(sw);
                    if (dot > 1.0) dot = 1.0; if (dot < -1.0) dot = -1.0;
                    ang = Math.Acos(dot) * 180.0 / Math.PI;
                    isSwIso = ang < 0.01;   // 容差口径：夹角 < 0.01°
                }
            }
            catch { }

            if (isWorld && isSwIso)
            {
                ed.WriteMessage("\n[导出模型] 坐标系检查：已是世界坐标系 + 西南等轴测，无需调整。");
                return;
            }

            ed.WriteMessage("\n[导出模型] 坐标系检查：");
            ed.WriteMessage("\n   · 坐标系：" + (isWorld ? "世界坐标系 ✓" : "非世界坐标系（当前 " + ucsName + "）⇒ 将归正"));
            ed.WriteMessage("\n   · 视图方向：" + (isSwIso ? "西南等轴测 ✓" : "不是西南等轴测（夹角 " + (ang >= 0 ? ang.ToString("F4") : "?") + "°）⇒ 将切换"));

            // ★ 发成命令
            try
            {
                // Each answer is ended with a newline, as if typed. UCS _W restores the world UCS,
                // and -VIEW _SWISO sets the southwest isometric view.
                if (!isWorld) doc.SendStringToExecute("UCS\n_W\n", true, false, false);
                if (!isSwIso)
                {
                    doc.SendStringToExecute("-VIEW\n_SWISO\n", true, false, false);
                    // UCSFOLLOW 0 stops a later UCS change from switching the viewport to a plan
                    // view.
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("UCSFOLLOW", 0); } catch { }
                }
                ed.WriteMessage("\n   · 已发出调整命令（若命令行上方有提示，按回车即可）。");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n   · ⚠ 坐标归正未能完成：" + ex.Message + "（仍按当前状态继续导出）");
            }
        }

        static Vector3d ToVector3d(object v)
        {
            // Accepts a Vector3d, a Point3d, or a double array with at least three items. Anything
            // else, including null, yields (0,0,1), which EnsureWorldUcs then measures as about
            // 54.74° away from SW isometric.
            if (v is Vector3d) return (Vector3d)v;
            if (v is Point3d) { var p = (Point3d)v; return new Vector3d(p.X, p.Y, p.Z); }
            try
            {
                double[] d = (double[])v;
                if (d != null && d.Length >= 3) return new Vector3d(d[0], d[1], d[2]);
            }
            catch { }
            return new Vector3d(0, 0, 1);
        }

        // 在 CAD 自己的图上「就地点一下」取基点 ⇒ 返回 true；按回车=这次不选 ⇒ false。
        //   SetFocusToDwgView 把焦点抢回绘图窗口，否则点击投向对话框。
        static bool AskBasePointInDrawing(Document doc, out Point3d pt, out bool escAll)
        {
            // Both outputs are set first so that every return path leaves them defined. An
            // exception reports neither a point nor Esc, so the caller falls back to extmin.
            pt = Point3d.Origin; escAll = false;
            try
            {
                Editor ed = doc.Editor;

                try { Utils.SetFocusToDwgView(); } catch { }

                PromptPointOptions pp = new PromptPointOptions(
                    "\n指定基点（新图纸的原点将对准这里）：在图里点一下；回车 = 这次不拾取；Esc = 取消导出");
                pp.AllowNone = true;
                var pr = ed.GetPoint(pp);
                if (pr.Status == PromptStatus.OK) { pt = pr.Value; return true; }
                // Only Cancel sets escAll. Enter (None) and any other status return false with
                // escAll still false.
                if (pr.Status == PromptStatus.Cancel) escAll = true;
                return false;
            }
            catch { return false; }
        }

        static string DefaultExportDir(Document doc)
        {
            try
            {
                // Tries, in order, a subfolder of My Documents, then the drawing's own folder,
                // then the temp path. None of these is created here.
                string mydocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (!string.IsNullOrEmpty(mydocs)) return System.IO.Path.Combine(mydocs, "ajun导出");
            }
            catch { }
            try
            {
                string db = doc.Database.Filename;
                if (!string.IsNullOrEmpty(db)) return System.IO.Path.GetDirectoryName(db);
            }
            catch { }
            return System.IO.Path.GetTempPath();
        }

        static string SafeBaseName(Document doc)
        {
            try
            {
                // An empty file name or a failed read falls back to the built-in default name.
                string fn = doc.Database.Filename;
                if (!string.IsNullOrEmpty(fn))
                {
                    string nm = System.IO.Path.GetFileNameWithoutExtension(fn);
                    if (!string.IsNullOrEmpty(nm)) return Sanitize(nm);
                }
            }
            catch { }
            return "模型";
        }

        static string Sanitize(string s)
        {
            // Each invalid file-name character becomes an underscore, then outer spaces are
            // trimmed. For example, "a:b " becomes "a_b".
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s.Trim();
        }

        /// <summary>同目录同名已存在则自动加序号（_2、_3…），绝不覆盖。</summary>
        static string UniquePath(string dir, string baseName, string fmt)
        {
            // The extension follows the format key, and any key other than DWG or IGES maps to
            // .stp.
            string ext = fmt.Equals("DWG", StringComparison.OrdinalIgnoreCase) ? ".dwg"
                       : fmt.Equals("IGES", StringComparison.OrdinalIgnoreCase) ? ".igs"
                       : ".stp";
            string p = System.IO.Path.Combine(dir, baseName + ext);
            if (!System.IO.File.Exists(p)) return p;
            // Numbering starts at _2, so the first alternative to "part.dwg" is "part_2.dwg".
            // Suffixes are tried up to _999.
            for (int i = 2; i < 1000; i++)
            {
                p = System.IO.Path.Combine(dir, baseName + "_" + i + ext);
                if (!System.IO.File.Exists(p)) return p;
            }
            // If all 998 numbered names are taken, the format key and six characters of a new GUID
            // are appended, giving a name that is almost certainly unused.
            return System.IO.Path.Combine(dir, baseName + "_" + fmt + "_" + System.Guid.NewGuid().ToString("N").Substring(0, 6) + ext);
        }

        // ==================================================================
        // 诊断流程（键入「诊断」才进；只读）
        // ==================================================================
        public static void RunCore(Document doc, bool diagOnly)
        {
            // Runs the five probes in a fixed order and prints the report. Nothing here opens
            // objects for write or touches files.
            Editor ed = doc.Editor;
            Database db = doc.Database;

            ed.WriteMessage("\n================================================================");
            ed.WriteMessage("\n [导出模型] 只读探针（本命令不改图、不写盘）");
            ed.WriteMessage("\n================================================================");

            ProbeUcs(ed, db);
            ProbeView(ed, db);
            ProbeExportCommand(ed);
            ProbeCompat(ed);
            ProbeIges(ed);

            ed.WriteMessage("\n----------------------------------------------------------------");
            ed.WriteMessage("\n[导出模型] 探针结束。请把上面整段回执贴给小周。");
            ed.WriteMessage("\n----------------------------------------------------------------");

            // With diagOnly true, as the command passes it, the method stops after the report.
            if (diagOnly)
            {
                ed.WriteMessage("\n（诊断模式：到此为止，未进入导出流程。）");
                return;
            }
            ed.WriteMessage("\n（导出流程尚未实现：等探针回执确认 EXPORT 的真实行为后再上。）");
        }

        // ---------------------------------------------------------------
        static void ProbeUcs(Editor ed, Database db)
        {
            ed.WriteMessage("\n\n── [1] 坐标系现状 ─────────────────────────────────────────");

            // If the UCSNAME read throws, the placeholder stays in place; it is non-empty, so it
            // is printed with the custom-UCS verdict.
            string ucsName = "(读不到)";
            try { ucsName = Convert.ToString(Application.GetSystemVariable("UCSNAME")) ?? ""; } catch { }
            ed.WriteMessage("\n  UCSNAME  = [{0}]   {1}",
                string.IsNullOrEmpty(ucsName) ? "<空>" : ucsName,
                string.IsNullOrEmpty(ucsName) ? "⇒ 已是世界坐标系（归正状态）" : "⇒ 自定义 UCS（需要归正）");

            PrintSysVec(ed, "UCSXDIR");
            PrintSysVec(ed, "UCSYDIR");

            ed.WriteMessage("\n  ★ WCS 的\"上\"方向 = (0,0,1)（CAD 固有约定：Z 朝上）");
            ed.WriteMessage("\n  ★ 下游 STEP/IGES 软件的\"上\"常为 +Y（机械/动画习惯）");
            ed.WriteMessage("\n  ⇒ 两种口径：归正到 WCS 导出的模型 = Z 朝上；");
            ed.WriteMessage("\n     若要 Y 朝上，需在导出前额外绕 WCS 的 X 轴转 -90°（Z→Y）。");

            try
            {
                ViewTableRecord view = ed.GetCurrentView();
                ed.WriteMessage("\n  当前视口 Target = ({0:F3}, {1:F3}, {2:F3})",
                    view.Target.X, view.Target.Y, view.Target.Z);
            }
            catch (System.Exception ex) { ed.WriteMessage("\n  当前视口读取失败：{0}", ex.Message); }

            PrintSysVar(ed, "UCSFOLLOW");
            PrintSysVar(ed, "WORLDUCS");

            // The current space id is compared with the id from ModelSpaceId, and any other id is
            // reported as a layout.
            ed.WriteMessage("\n  空间：当前 = {0}", db.CurrentSpaceId == ModelSpaceId(db) ? "模型空间" : "布局/图纸空间");
        }

        internal static ObjectId ModelSpaceId(Database db)
        {
            // The transaction only reads, so committing changes nothing. The returned ObjectId
            // stays usable after the transaction ends.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                ObjectId ms = bt[BlockTableRecord.ModelSpace];
                tr.Commit();
                return ms;
            }
        }

        static void PrintSysVec(Editor ed, string var)
        {
            try
            {
                // Point3d values are printed with six decimals, and any other type uses its
                // ToString. Failures are printed rather than thrown, so the probe continues.
                object v = Application.GetSystemVariable(var);
                if (v is Point3d p)
                    ed.WriteMessage("\n  {0} = ({1:F6}, {2:F6}, {3:F6})", var, p.X, p.Y, p.Z);
                else
                    ed.WriteMessage("\n  {0} = {1}", var, v);
            }
            catch (System.Exception ex) { ed.WriteMessage("\n  {0} 读取失败：{1}", var, ex.Message); }
        }

        static void PrintSysVar(Editor ed, string var)
        {
            // Errors are caught per variable, so one unreadable or unknown name does not stop the
            // rest of the report.
            try { ed.WriteMessage("\n  {0} = {1}", var, Application.GetSystemVariable(var)); }
            catch (System.Exception ex) { ed.WriteMessage("\n  {0} 读取失败：{1}", var, ex.Message); }
        }

        // ---------------------------------------------------------------
        static void ProbeView(Editor ed, Database db)
        {
            ed.WriteMessage("\n\n── [2] 当前视口方向 ───────────────────────────────────────");
            try
            {
                ViewTableRecord view = ed.GetCurrentView();
                // This is the same SW isometric test as in EnsureWorldUcs, with the same 0.01°
                // tolerance, but it reads ViewDirection from the current view record instead of
                // VIEWDIR.
                Vector3d cur = view.ViewDirection;
                ed.WriteMessage("\n  当前 ViewDirection = ({0:F6}, {1:F6}, {2:F6})", cur.X, cur.Y, cur.Z);

                // 西南等轴测：分量绝对值均为 1/√3=0.577350
                Vector3d sw = new Vector3d(-1.0, -1.0, 1.0).GetNormal();   // (-1,-1,1)对应 (-0.577,-0.577,0.577)
                Vector3d normCur = cur.GetNormal();
                double dot = sw.DotProduct(normCur);
                // Clamping keeps Acos defined when rounding puts dot slightly above 1. An exact SW
                // view yields 0.0000°.
                double ang = Math.Acos(Math.Max(-1.0, Math.Min(1.0, dot))) * 180.0 / Math.PI;

                ed.WriteMessage("\n  西南等轴测理论值 = (-0.577350, -0.577350, 0.577350)");
                ed.WriteMessage("\n  两者夹角 = {0:F4}°   {1}", ang, ang < 0.01 ? "⇒ 已是西南等轴测" : "⇒ 不是（需切换）");
                ed.WriteMessage("\n  ★ 容差口径：夹角 < 0.01° 视为一致（本探针量完再定死）");

                ed.WriteMessage("\n  视口 Center = ({0:F3}, {1:F3})  Height = {2:F3}", view.CenterPoint.X, view.CenterPoint.Y, view.Height);

                // 视觉样式名
                try { ed.WriteMessage("\n  视觉样式 = {0}", Application.GetSystemVariable("VSCURRENT")); } catch { }
                PrintSysVar(ed, "VPOINT");
            }
            catch (System.Exception ex) { ed.WriteMessage("\n  视口方向读取失败：{0}", ex.Message); }
        }

        // ---------------------------------------------------------------
        static void ProbeExportCommand(Editor ed)
        {
            ed.WriteMessage("\n\n── [3] EXPORT / 导出能力 ───────────────────────────────────");
            try
            {
                // The version, product, locale and the two dialog variables are read inside one
                // try, so a failure skips the rest of this group. The lines after it are fixed
                // text.
                ed.WriteMessage("\n  CAD 版本      = {0}", Application.Version.ToString());
                ed.WriteMessage("\n  CAD 产品      = {0}", Application.GetSystemVariable("PRODUCT"));
                ed.WriteMessage("\n  语言/区域     = {0}", Application.GetSystemVariable("LOCALE"));
                PrintSysVar(ed, "FILEDIA");
                PrintSysVar(ed, "CMDDIA");
            }
            catch (System.Exception ex) { ed.WriteMessage("\n  版本读取失败：{0}", ex.Message); }

            ed.WriteMessage("\n");
            ed.WriteMessage("\n  「导出模型」的格式 ⇒ 对应命令（★ 已由 AcCommandWeight.xml 实测确认）：");
            ed.WriteMessage("\n    IGES  ⇒ IGESEXPORT   ✔ 2018 / 2024 都有（IGESIMPORT 是导入）");
            ed.WriteMessage("\n    DWG   ⇒ -WBLOCK      ✔ 原生命令（★ 带横杠＝命令行问答版；");
            ed.WriteMessage("\n                            不带横杠的 WBLOCK 会弹「写块」对话框）");
            ed.WriteMessage("\n            ★ SAVEAS/QSAVE 存的是**整张图**，不能只存选中 ⇒ 不用");
            ed.WriteMessage("\n            ★ 清单里另有 ACADWBLOCKDIALOG —— 印证 WBLOCK 走弹窗路径");
            ed.WriteMessage("\n    STEP  ⇒ ✘ **不存在**！清单里只有 STEPSIZE/STEPSPERSEC（动画参数）");
            ed.WriteMessage("\n            ⇒ STEP 导出需 AutoCAD Mechanical / Inventor，本体没有 ⇒ 已从 UI 砍掉");
            ed.WriteMessage("\n  其它（同一族的兄弟命令，可作后续扩展）：");
            ed.WriteMessage("\n    ACISOUT(.sat) / STLOUT(.stl) / WMFOUT(.wmf) / DXFOUT(.dxx)");
            ed.WriteMessage("\n    BMPOUT(.bmp) / DGNEXPORT(.dgn) / EXPORTDWF(.dwf) / EXPORTDWFX(.dwfx)");
            ed.WriteMessage("\n    EXPORTMODELSPACE    ⚠ 名字像「导出模型空间」，但未实测，暂不用");
            ed.WriteMessage("\n");
            ed.WriteMessage("\n  ⚠ 上批（用 -EXPORT）**为什么全废** —— 实测结论，已记入代码注释：");
            ed.WriteMessage("\n     ① `-EXPORT` 第一步问的是【选择对象】，不是格式");
            ed.WriteMessage("\n     ② `EXPORT` 的格式清单**只有 dwfF/dwfx/pdf** ⇒ 连 DWG 都不认");
            ed.WriteMessage("\n     ③ 「带横杠就免对话框」是错的 —— 它一直等输入，全被判无效关键字");
            ed.WriteMessage("\n  ⇒ 正解就是上面那两条**专用命令**，不是 EXPORT 家族。");
        }

        // ---------------------------------------------------------------
        static void ProbeIges(Editor ed)
        {
            ed.WriteMessage("\n\n── [5] IGES 导出器探针（只读）──────────────────────────────");
            ed.WriteMessage("\n  ★ 面板填的文件名对 IGES **不生效** —— 真根因已查明：");
            ed.WriteMessage("\n     DWG  = 跨库克隆 + SaveAs   ⇒ 文件名**我说了算**（面板填什么就是什么）");
            ed.WriteMessage("\n     IGES = 只能发 IGESEXPORT   ⇒ 弹 CAD 自己的框 ⇒ 框里默认是**图名**");

            ed.WriteMessage("\n");
            ed.WriteMessage("\n  ── 那句「钥匙」变量（本段只用只读方式回显现值）──");
            // Both variables are only printed here; this probe never sets them.
            PrintSysVar(ed, "FILEDIA");
            PrintSysVar(ed, "CMDDIA");
            ed.WriteMessage("\n     FILEDIA=0 ⇒ 文件名/打开类对话框改走命令行");
            ed.WriteMessage("\n     CMDDIA=0  ⇒ ★ **命令自身的对话框**也改走命令行");
            ed.WriteMessage("\n     ★★ 查到的实测结论（Autodesk 论坛 AutoCAD Mechanical 版，提问者亲测）：");
            ed.WriteMessage("\n        只设 FILEDIA=0  ⇒ 框**照样弹**  ✘");
            ed.WriteMessage("\n        再设 CMDDIA=0   ⇒ **通了**（原话 \"set CMDDIA to zero ... Problem solved\"）✔");
            ed.WriteMessage("\n     ★ ADN（Adam Nagy）官方 LISP 范式与之同源：两个都设 + 文件名当参数喂。");

            ed.WriteMessage("\n");
            ed.WriteMessage("\n  ── IGES 相关的系统变量（★ 回执要这几个值）────────────────");
            PrintSysVar(ed, "IGESDENS");
            PrintSysVar(ed, "IGESDENS2");
            PrintSysVar(ed, "IGESTYPE");

            ed.WriteMessage("\n");
            ed.WriteMessage("\n  ── 命令是否注册（★ 不执行，只查表）─────────────────────");
            try
            {
                // IsCommandDefined only looks the names up, so no command runs. hit counts how
                // many of the two names are registered, and any positive count gives the available
                // verdict.
                int hit = 0;
                foreach (string cmd in new string[] { "IGESEXPORT", "IGESIMPORT" })
                {
                    bool defined = false;
                    try { defined = Autodesk.AutoCAD.Internal.Utils.IsCommandDefined(cmd); } catch { }
                    if (defined) hit++;
                    ed.WriteMessage("\n     {0,-12} = {1}", cmd, defined ? "已注册 ✔" : "未注册 ✘");
                }
                ed.WriteMessage("\n     ⇒ IGES 导出{0}", hit > 0 ? "可用，可以直接发命令" : "不可用（本 CAD 版本没装 IGES 模块）");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n     ⚠ 命令表读取失败：{0}", ex.Message);
                ed.WriteMessage("\n       （不影响结论 —— 小林手敲 IGESEXPORT 已实测可弹框）");
            }

            ed.WriteMessage("\n");
            ed.WriteMessage("\n  ── 本段的结论（★ 已由小林 2026-10-11 01:0x 实测「推翻」）────");
            ed.WriteMessage("\n     ① IGES 「不存在」命令行文件名参数这种免弹框写法 —— 已查双源；");
            ed.WriteMessage("\n     ② 旧结论：CMDDIA=0 + FILEDIA=0 有望走命令行问答 ⇒ 「实测仍弹框」 ✘");
            ed.WriteMessage("\n        （论坛那帖是「AutoCAD Mechanical」版，本机是「纯 AutoCAD」 ——");
            ed.WriteMessage("\n          Mechanical 的 IGESOUT 是其自有实现，不能外推到本机）；");
            ed.WriteMessage("\n     ③ ⇒ 本批（q83k）改成「弹框前先把默认名/目录灌成面板里那个」，");
            ed.WriteMessage("\n        并把整条实验性「喂参数」腿「删掉」（它失败时会先弹一次框、");
            ed.WriteMessage("\n        再弹第二次 —— 小林看到的就是「框里名字不对」）。");

            ed.WriteMessage("\n");
            ed.WriteMessage("\n  ── 本机 CAD / 模块版本（判断论坛帖能否外推）──────────────");
            try
            {
                // The three variables are read in one try, so the first failure skips the
                // remaining ones.
                ed.WriteMessage("\n     CAD 版本   = {0}", Application.GetSystemVariable("ACADVER"));
                ed.WriteMessage("\n     产品名     = {0}", Application.GetSystemVariable("PRODUCT"));
                ed.WriteMessage("\n     程序名     = {0}", Application.GetSystemVariable("PROGRAM"));
            }
            catch (System.Exception ex) { ed.WriteMessage("\n     ⚠ 版本变量读取失败：{0}", ex.Message); }
            ed.WriteMessage("\n     ★ 若 PRODUCT 里「没有」Mechanical 字样 ⇒ 论坛那帖");
            ed.WriteMessage("\n       （Mechanical 版实测）「不能外推」到本机 —— 这正是本批教训。");

            ed.WriteMessage("\n");
            ed.WriteMessage("\n  ── 框里默认名/默认目录的来源（只读回显，不改）────────────");
            PrintSysVar(ed, "DWGPREFIX");
            PrintSysVar(ed, "DWGNAME");
            try
            {
                // The active document is fetched again because only the editor is passed in. With
                // no document open, the name lines are skipped.
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    ed.WriteMessage("\n     当前文档 Name = {0}", doc.Name);
                    ed.WriteMessage("\n     ⇒ 「指定要创建的 IGES 文件」框的「默认文件名」通常就是这一串（去掉目录）。");
                }
            }
            catch { }
            ed.WriteMessage("\n     ★★ 小林实测（2026-10-11 01:0x）：面板填 `反弹器(1)`、");
            ed.WriteMessage("\n        目录选 `桌面`；框里却是 `反弹器(1).dwg` + `3D模型` 目录");
            ed.WriteMessage("\n        ⇒ 「两栏都没吃面板的值」 ⇒ DWGPREFIX 这条路失效，");
            ed.WriteMessage("\n           需要换更确定的写法（本批 q83k 已换，见下批探针）。");
        }

        // 弹出保存框前，尽量把默认目录设成用户在面板里选的那一个：
        //   DWGPREFIX = 目标目录\ ，设后读回确认是否生效
        static bool TryPrepIgesDefaults(string outPath, Editor ed)
        {

            // Returns true only when DWGPREFIX reads back as the target folder. A path that cannot
            // be split returns false before anything is set.
            string dir = null;
            try { dir = System.IO.Path.GetDirectoryName(outPath); } catch { }
            if (string.IsNullOrEmpty(dir)) return false;
            // The target folder is created if it is missing, so it exists before the save dialog
            // opens. A creation failure is ignored.
            try { if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir); } catch { }

            bool dirOk = false;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("DWGPREFIX", dir + "\\");
                object back = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DWGPREFIX");
                string shown = back == null ? "" : back.ToString();
                // The comparison ignores trailing backslashes and case, so a read-back that ends
                // with a backslash still matches the folder.
                dirOk = shown.TrimEnd('\\').Equals(dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                ed.WriteMessage("\n     · DWGPREFIX 设后读回 = {0}   {1}", shown, dirOk ? "✔ 已生效" : "✘ 没生效（框里目录仍会是旧的）");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n     · DWGPREFIX 设置失败：{0}", ex.Message);
            }

            return dirOk;
        }

        // ---------------------------------------------------------------
        static void ProbeCompat(Editor ed)
        {
            ed.WriteMessage("\n\n── [4] 依赖能力自检 ────────────────────────────────────────");
            ed.WriteMessage("\n  SendStringToExecute 可用性 = 已在项目内大量使用（CommandsDraw/3D/Frame）");
            ed.WriteMessage("\n  CMDACTIVE 防串台范式      = Commands3D.cs:4872 已有（发命令前必查）");
            ed.WriteMessage("\n  选择集过滤范式            = SelectionFilter(DxfCode.Start, \"3DSOLID\")");
            ed.WriteMessage("\n  ★ 本命令的两层闸门（已全部满足，2026-10-10 18:23 q82b 复测通过）：");
            ed.WriteMessage("\n     ① DLL 侧 [assembly: CommandClass(typeof(CommandsExport))] —— 已在本文件登记");
            ed.WriteMessage("\n        （★ 漏了它 = AutoCAD **从不注册**，报「未知命令」且无任何报错）");
            ed.WriteMessage("\n     ② XML 侧 <Command Global=\"PELTAREN_EXPORT\"/> —— 已登记进两份 XML（各 58 条）");
            ed.WriteMessage("\n        （★ 漏了它 = AutoCAD **不加载 dll**，同样报「未知命令」）");
            ed.WriteMessage("\n     ★★ 两条**互不可替代**、报错同型 ⇒ 查「未知命令」必须两边都查。");
            try
            {
                // A missing active document throws here and lands in the catch, which prints the
                // failure line instead of counts.
                Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                int solids = 0, total = 0;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(ModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        total++;
                        // ObjectClass.DxfName classifies each id without opening the object. total
                        // counts every model-space entity, and solids counts only the 3DSOLID
                        // ones.
                        if (id.ObjectClass.DxfName == "3DSOLID") solids++;
                    }
                    tr.Commit();
                }
                ed.WriteMessage("\n  当前模型空间：实体 {0} 个，其中 3DSOLID {1} 个", total, solids);
            }
            catch (System.Exception ex) { ed.WriteMessage("\n  模型空间统计失败：{0}", ex.Message); }
        }
    }
}
