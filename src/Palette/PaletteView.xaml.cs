/*
 * Lets the user count one kind of hardware block in a drawing and record the result, either as
 * plain centred count text or as a label card with a scaled illustration of the part. Both flows
 * identify the part by passing a block name through PartListService.ExtractBaseCode, then count
 * the INSERTs in a user window whose names reduce to the same code. The card flow looks for an
 * F-face block definition in the drawing and imports one from a cached source DWG when it is
 * missing. It then looks up the letter already assigned in LetterAssignments.Map, inserts the card
 * through PartCardService, and drags previews to set the illustration's position and scale. Each
 * flow ends quietly when a prompt is cancelled and reports through ActionStatus and Log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Microsoft.Win32;
using Peltaren.Services;
using Newtonsoft.Json;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren.Palette
{
    /// <summary>
    /// 调色板主视图：编号列表
    /// </summary>
    public partial class PaletteView : UserControl
    {
        /// <summary>
        /// Runs three prompts in a fixed order: pick a sample block, window the blocks to count,
        /// then pick a point for the text. Cancelling any prompt returns without changing the
        /// drawing. Only the last step writes, so only that step locks the document.
        /// </summary>
        private void DoSimpleCount()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { ActionStatus.Text = "需要先打开 DWG"; return; }

            var ed = doc.Editor;
            var db = doc.Database;
            // Moves focus from the palette to the drawing view before prompting. Any failure of
            // this internal call is ignored, so prompting still goes ahead.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

            // Step 1: 选种类示例
            var para = new Autodesk.AutoCAD.EditorInput.PromptSelectionOptions { MessageForAdding = "\n选择一种五金作为统计目标" };
            // DXF group code 0 with INSERT limits the selection to block references; the same
            // filter is used again for the counting window.
            var filter = new Autodesk.AutoCAD.DatabaseServices.TypedValue[] { new Autodesk.AutoCAD.DatabaseServices.TypedValue(0, "INSERT") };
            var r1 = ed.GetSelection(para, new Autodesk.AutoCAD.EditorInput.SelectionFilter(filter));
            if (r1.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

            string targetCode;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Only the first picked object serves as the sample, even if the user picks
                // several.
                var br = tr.GetObject(r1.Value[0].ObjectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                if (br == null) return;
                // The sample is reduced to its base code so that differently named variants
                // sharing that code count as one kind.
                targetCode = PartListService.ExtractBaseCode(br.Name);
                if (string.IsNullOrEmpty(targetCode)) { ActionStatus.Text = "无法识别该五金编码"; return; }
            }

            // Step 2: 框选统计范围
            var para2 = new Autodesk.AutoCAD.EditorInput.PromptSelectionOptions { MessageForAdding = "\n框选统计范围 (Esc 取消)" };
            var r2 = ed.GetSelection(para2, new Autodesk.AutoCAD.EditorInput.SelectionFilter(filter));
            if (r2.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

            int count = 0;
            using (var tr2 = db.TransactionManager.StartTransaction())
            {
                foreach (Autodesk.AutoCAD.EditorInput.SelectedObject so in r2.Value)
                {
                    var br = tr2.GetObject(so.ObjectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                    if (br == null) continue;
                    // Compares base codes, so the sample itself is counted if it lies inside the
                    // window, and objects that are not block references are skipped. This
                    // read-only transaction changes nothing and is left uncommitted.
                    if (PartListService.ExtractBaseCode(br.Name) == targetCode) count++;
                }
            }

            // Step 3: 指定文字插入位置
            var ppo = new Autodesk.AutoCAD.EditorInput.PromptPointOptions("\n指定数量文字插入位置");
            var ppr = ed.GetPoint(ppo);
            if (ppr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

            // Writing from the palette needs the document lock; the lock and the transaction are
            // both released when the using blocks end.
            using (doc.LockDocument())
            using (var tr3 = db.TransactionManager.StartTransaction())
            {
                var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr3.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                var btr = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr3.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);

                // 确保图层
                var lt = (Autodesk.AutoCAD.DatabaseServices.LayerTable)tr3.GetObject(db.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                // Creates the count layer only on first use. The table is opened for write just in
                // that case, so an existing layer keeps its own colour.
                if (!lt.Has("PELTAREN_COUNT"))
                {
                    lt.UpgradeOpen();
                    var ltr = new Autodesk.AutoCAD.DatabaseServices.LayerTableRecord { Name = "PELTAREN_COUNT" };
                    ltr.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 3); // 绿色
                    lt.Add(ltr);
                    tr3.AddNewlyCreatedDBObject(ltr, true);
                }

                // The text is 5 drawing units high, centred on the picked point, and always goes
                // into model space.
                var txt = new Autodesk.AutoCAD.DatabaseServices.DBText
                {
                    Position = ppr.Value,
                    Height = 5.0,
                    TextString = count.ToString(),
                    Layer = "PELTAREN_COUNT",
                    HorizontalMode = Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextCenter,
                    VerticalMode = Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextVerticalMid,
                };
                // With centre/middle justification AutoCAD places text by AlignmentPoint rather
                // than Position, so this must be set too or the text would not sit on the picked
                // point.
                txt.AlignmentPoint = ppr.Value;
                btr.AppendEntity(txt);
                tr3.AddNewlyCreatedDBObject(txt, true);
                tr3.Commit();
            }

            // A count of zero is still inserted and reported here; the card flow rejects zero
            // instead.
            ActionStatus.Text = $"已插入数量: {count}";
        }

        #region 五金标签卡（高级数量统计）

        /// <summary>外层：吞任何异常并记日志，方便用户反馈问题。</summary>
        private void DoCardCountWithTemplate(PartCardService.Template tmpl)
        {
            // Catches any exception from the card flow, logs its message and stack trace under
            // PartCard, and shows the message in the status line, so failures do not propagate
            // beyond this method.
            try { DoCardCountInternal(tmpl); }
            catch (Exception ex)
            {
                Log("PartCard", "DoCardCountWithTemplate 异常: " + ex.Message + "\n" + ex.StackTrace);
                ActionStatus.Text = "面板异常: " + ex.Message;
            }
        }

        /// <summary>
        /// Order of the card flow: identify the part, secure a sample definition, count, resolve
        /// the letter, insert the card, then let the user place and scale an illustration. Every
        /// cancelled prompt returns early, and each write happens inside a document lock.
        /// </summary>
        private void DoCardCountInternal(PartCardService.Template tmpl)
        {
            // 去掉末尾的变体后缀（如 -4F、-D）以及 -2D/-3D 后缀
            string NormalizeKey(string key)
            {
                if (string.IsNullOrEmpty(key)) return key;
                // The first pass drops a trailing run of separators, optional digits and one of D,
                // F, X, A or B, so "150-S-4F" and "150-S-D" both become "150-S". The second pass
                // strips a trailing 2D or 3D in any case. Null or empty keys come back unchanged.
                key = System.Text.RegularExpressions.Regex.Replace(key, "[-_]+\\d*[DdFfXxAaBb]$", "");
                key = System.Text.RegularExpressions.Regex.Replace(key, "[-_]+(2D|3D|2d|3d)$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                return key.Trim();
            }

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { ActionStatus.Text = "需要先打开 DWG"; return; }

            var ed = doc.Editor;
            var db = doc.Database;
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

            // ===== Step 1: 选五金图块 =====
            var para = new Autodesk.AutoCAD.EditorInput.PromptSelectionOptions { MessageForAdding = "\n选择一种五金作为统计目标" };
            var filter = new Autodesk.AutoCAD.DatabaseServices.TypedValue[] { new Autodesk.AutoCAD.DatabaseServices.TypedValue(0, "INSERT") };
            var r1 = ed.GetSelection(para, new Autodesk.AutoCAD.EditorInput.SelectionFilter(filter));
            if (r1.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

            // 五金样本块定义（优先 F 面，找不到时用选中块的定义）
            var sampleDefId = Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;

            string baseCode;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var br = tr.GetObject(r1.Value[0].ObjectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                    as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                if (br == null) return;

                // 选中的是字母标签块（PELTAREN_LABEL_A 这种）时提示重选
                var n = br.Name ?? "";
                // Label blocks are rejected by their name prefix before the base code is
                // extracted, so a card's letter block is never taken as the part.
                if (n.StartsWith("PELTAREN_LABEL_", StringComparison.OrdinalIgnoreCase))
                {
                    ActionStatus.Text = "请选择五金图块，不要选字母标签";
                    return;
                }

                baseCode = PartListService.ExtractBaseCode(n);
                tr.Commit();
            }
            // Checked after the read transaction has been committed, so the early return leaves
            // nothing open.
            if (string.IsNullOrEmpty(baseCode)) { ActionStatus.Text = "无法识别该五金编码"; return; }

            // 在块记录里搜 baseCode-F / baseCode-2D-F。
            string FindFBlock(Database bs)
            {
                // Exact names are tried first, in this order; for baseCode "150-S" they are
                // "150-S-2D-F", "150-S-F" and "150-S2D-F".
                var fCandidates = new[] { baseCode + "-2D-F", baseCode + "-F", baseCode + "2D-F" };
                using (var tr = bs.TransactionManager.StartTransaction())
                {
                    var btx = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(bs.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    foreach (var name in fCandidates)
                    {
                        if (btx.Has(name)) { tr.Commit(); return name; }
                    }
                    // 也搜其他含 baseCode 的 F 面块名
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId bid in btx)
                    {
                        var bdef = tr.GetObject(bid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                        if (bdef == null || bdef.IsAnonymous) continue;
                        var bn = bdef.Name;
                        if ((bn.StartsWith(baseCode + "-", StringComparison.OrdinalIgnoreCase) || bn.StartsWith(baseCode + "_", StringComparison.OrdinalIgnoreCase))
                            && (bn.EndsWith("-F", StringComparison.OrdinalIgnoreCase) || bn.EndsWith("-f", StringComparison.OrdinalIgnoreCase)))
                        { tr.Commit(); return bn; }
                    }
                    tr.Commit();
                }
                return null;
            }

            // ===== 查找 F 面：先看当前 DWG，没有再从缓存源文件读取 =====
            string fBlockName = FindFBlock(db); // 先看当前 DWG 有没有
            Log("PartCard", $"F面搜索 baseCode={baseCode} → fBlockName={fBlockName ?? "NULL"}");
            if (fBlockName == null)
            {
                // 当前 DWG 没有 F 面块，尝试解密缓存源文件并读取
                fBlockName = baseCode + "-F";
                string tempDwg = null;
                // A failure here is logged and leaves tempDwg null, which skips the whole import
                // while the flow continues.
                try { tempDwg = _cache.DecryptToTempFile(baseCode, "2d"); }
                catch (Exception ex) { Log("PartCard", $"解密失败: {ex.Message}"); }

                if (!string.IsNullOrEmpty(tempDwg) && File.Exists(tempDwg))
                {
                    // 打开解密后的源文件，读出 F 面块的实体
                    var extractedEntities = new System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.Entity>();
                    try
                    {
                        // Reads the temporary file into a side database with no default objects
                        // and no document. That database is disposed when this block ends, which
                        // is why the entities are cloned below.
                        using (var srcDb = new Autodesk.AutoCAD.DatabaseServices.Database(false, true))
                        {
                            srcDb.ReadDwgFile(tempDwg, FileShare.Read, true, "");
                            using (var srcTr = srcDb.TransactionManager.StartTransaction())
                            {
                                var srcBt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)
                                    srcTr.GetObject(srcDb.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

                                string fName = null;
                                // Uses the same lookup order as FindFBlock, but tries only the two
                                // dash forms before scanning.
                                foreach (var cand in new[] { baseCode + "-2D-F", baseCode + "-F" })
                                {
                                    if (srcBt.Has(cand)) { fName = cand; break; }
                                }
                                if (fName == null)
                                {
                                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId bid in srcBt)
                                    {
                                        var bdef = srcTr.GetObject(bid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                                        if (bdef == null || bdef.IsAnonymous) continue;
                                        var bn = bdef.Name;
                                        if ((bn.StartsWith(baseCode + "-", StringComparison.OrdinalIgnoreCase) || bn.StartsWith(baseCode + "_", StringComparison.OrdinalIgnoreCase))
                                            && bn.EndsWith("-F", StringComparison.OrdinalIgnoreCase))
                                        { fName = bn; break; }
                                    }
                                }
                                if (fName != null)
                                {
                                    var srcBtr = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                                        srcTr.GetObject(srcBt[fName], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId eid in srcBtr)
                                    {
                                        var ent = srcTr.GetObject(eid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                                        if (ent != null)
                                        {
                                            // Clone gives a copy that is not in any database, but
                                            // its layer, linetype and other table ids still point
                                            // into srcDb. The current drawing's defaults replace
                                            // them before srcDb goes; the colour is kept.
                                            var c = ent.Clone() as Autodesk.AutoCAD.DatabaseServices.Entity;
                                            // SetDatabaseDefaults also sets colour, so the colour
                                            // is copied out first and written back afterwards.
                                            if (c != null) { var color = c.Color; c.SetDatabaseDefaults(db); c.Color = color; extractedEntities.Add(c); }
                                        }
                                    }
                                    Log("PartCard", $"源DWG中找到F面块 [{fName}], {extractedEntities.Count}个实体");
                                }
                            }
                        }
                    }
                    catch (Exception ex) { Log("PartCard", $"读源DWG失败: {ex.Message}"); }

                    // 把提取的实体转移到当前 DWG 作为块定义
                    if (extractedEntities.Count > 0)
                    {
                        // The clones become the contents of a new definition only if no block by
                        // that name exists yet; otherwise the commit adds nothing.
                        using (doc.LockDocument())
                        using (var tr3 = db.TransactionManager.StartTransaction())
                        {
                            try
                            {
                                var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)
                                    tr3.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                                if (!bt.Has(fBlockName))
                                {
                                    var newFBtr = new Autodesk.AutoCAD.DatabaseServices.BlockTableRecord
                                    {
                                        Name = fBlockName,
                                        Origin = Autodesk.AutoCAD.Geometry.Point3d.Origin
                                    };
                                    bt.Add(newFBtr);
                                    tr3.AddNewlyCreatedDBObject(newFBtr, true);
                                    foreach (var ent in extractedEntities)
                                    {
                                        newFBtr.AppendEntity(ent);
                                        tr3.AddNewlyCreatedDBObject(ent, true);
                                    }
                                }
                                tr3.Commit();
                                Log("PartCard", $"F面 [{fBlockName}] 导入成功 ({extractedEntities.Count}实体)");
                            }
                            catch (Exception ex) { Log("PartCard", "创建块失败: " + ex.Message); tr3.Abort(); extractedEntities.ForEach(e => e.Dispose()); }
                        }
                    }
                    // 清理临时文件
                    try { _cache.CleanupTempFile(tempDwg); } catch { }
                }
                // 源文件也没有 F 面 → 下一步回退到选中块的定义。
            }

            // ===== Step 1.5: 确定样本块定义 =====
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Prefers the F-face definition if a block by that name now exists. Otherwise the
                // picked reference's own definition is used, and sampleDefId stays Null if that
                // object is no longer a block reference.
                if (fBlockName != null)
                {
                    var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    if (bt.Has(fBlockName))
                        sampleDefId = bt[fBlockName];
                }
                // 还没拿到 F 面 → 用用户原选中的 insert 块定义作为备用
                if (sampleDefId.IsNull)
                    sampleDefId = (tr.GetObject(r1.Value[0].ObjectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                        as Autodesk.AutoCAD.DatabaseServices.BlockReference)?.BlockTableRecord ?? Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
                tr.Commit();
            }
            Log("PartCard", $"最终 sampleDefId={(sampleDefId.IsNull ? "NULL(用选中面)" : "F面OK")}");

            // ===== Step 2: 框选统计范围 =====
            var para2 = new Autodesk.AutoCAD.EditorInput.PromptSelectionOptions { MessageForAdding = "\n框选统计范围 (Esc 取消)" };
            var r2 = ed.GetSelection(para2, new Autodesk.AutoCAD.EditorInput.SelectionFilter(filter));
            if (r2.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

            int count = 0;
            using (var tr2 = db.TransactionManager.StartTransaction())
            {
                foreach (Autodesk.AutoCAD.EditorInput.SelectedObject so in r2.Value)
                {
                    var br = tr2.GetObject(so.ObjectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                    if (br == null) continue;
                    if (PartListService.ExtractBaseCode(br.Name) == baseCode) count++;
                }
            }
            // A zero count stops the flow here, before any letter lookup or change to the drawing.
            if (count == 0) { ActionStatus.Text = "范围里没有同类五金"; return; }

            // ===== Step 3: 直接取用户已分配好的字母 =====
            // 插入标签卡时复用已分配字母，不再弹输入框。
            //
            // 字母查找策略（按优先级）：
            //   1) 精确匹配 key = baseCode
            //   2) 大小写不敏感匹配
            //   3) baseCode 是某个 key 的前缀（key 以 baseCode + "-" 开头）
            //   4) 变体归一化：两边都去掉变体后缀后比较
            string letter = null;
            string matchedKey = null;
            // Computed once for stage 4. Each stage runs only while no non-empty letter has been
            // found, and within a stage the first match in map enumeration order wins.
            string normalizedBase = NormalizeKey(baseCode);

            // 1) 精确匹配
            if (LetterAssignments.Map.TryGetValue(baseCode, out letter) && !string.IsNullOrEmpty(letter))
            {
                // An exact key wins outright. An empty stored letter counts as no match, so the
                // later stages still run.
                matchedKey = baseCode;
            }
            // 2) 大小写不敏感
            if (string.IsNullOrEmpty(letter))
            {
                foreach (var kv in LetterAssignments.Map)
                {
                    if (string.Equals(kv.Key, baseCode, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(kv.Value))
                    {
                        letter = kv.Value; matchedKey = kv.Key; break;
                    }
                }
            }
            // 3) baseCode 是分配 key 的前缀（如选中 "150-S"，分配在 "150-S-16DF" 上）
            if (string.IsNullOrEmpty(letter))
            {
                foreach (var kv in LetterAssignments.Map)
                {
                    // The key must continue with a dash right after baseCode, so a key such as
                    // "150-SX" does not match baseCode "150-S".
                    if (kv.Key.StartsWith(baseCode + "-", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(kv.Value))
                    {
                        letter = kv.Value; matchedKey = kv.Key; break;
                    }
                }
            }
            // 4) 变体归一化
            if (string.IsNullOrEmpty(letter))
            {
                foreach (var kv in LetterAssignments.Map)
                {
                    // Normalises both sides; with baseCode "150-S", the key "150-S-4F" matches
                    // here because it reduces to "150-S".
                    if (string.Equals(NormalizeKey(kv.Key), normalizedBase, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(kv.Value))
                    {
                        letter = kv.Value; matchedKey = kv.Key; break;
                    }
                }
            }

            // 如果 key 与 baseCode 不同但可以匹配（变体后缀 / 前缀关系），
            // 把分配迁移到 baseCode 上，避免永久性的映射失联。
            if (!string.IsNullOrEmpty(letter) && matchedKey != null && matchedKey != baseCode)
            {
                // Moves the letter onto baseCode whenever it was found under another key,
                // including a key that differs only in case. This happens before the card prompt,
                // so the map change persists even if the user cancels later.
                LetterAssignments.Map.Remove(matchedKey);
                LetterAssignments.Map[baseCode] = letter;
                Log("PartCard", $"修正Map key: {matchedKey} → {baseCode}");
            }

            if (string.IsNullOrEmpty(letter))
            {
                // Logs every existing key so that a failed lookup can be traced, then asks the
                // user to assign a letter in the numbering panel first.
                var mapKeys = string.Join(", ", LetterAssignments.Map.Keys);
                Log("PartCard", $"Map中没有 baseCode=[{baseCode}], normalized=[{normalizedBase}], 现有keys=[{mapKeys}]");
                ActionStatus.Text = $"请先在『五金编号』面板中给 {baseCode} 分配字母";
                return;
            }
            Log("PartCard", $"标签卡字母: baseCode={baseCode}, letter={letter}");

            // ===== Step A: 指定位置插入标签卡 =====
            var placeOpt = new PromptPointOptions("\n指定标签卡插入位置");
            var placeRes = ed.GetPoint(placeOpt);
            if (placeRes.Status != PromptStatus.OK) return;

            var insertedCard = Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
            var cardAnchor = placeRes.Value;
            using (doc.LockDocument())
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Returning inside the using block disposes the transaction uncommitted, so
                    // nothing from this attempt is kept.
                    if (!PartCardService.EnsureTemplateBlock(db, tr, tmpl))
                    {
                        ActionStatus.Text = $"插入模板 {tmpl.BlockName} 失败：DWG 里可能没有这个块名的块";
                        return;
                    }
                    // The card receives the resolved letter and the count; the last two arguments
                    // are passed as Null and 0.
                    var br = PartCardService.InsertCard(db, tr, tmpl, cardAnchor, letter, count,
                        Autodesk.AutoCAD.DatabaseServices.ObjectId.Null, 0);
                    if (br != null) insertedCard = br.ObjectId;
                    tr.Commit();
                }

                // A null result from InsertCard leaves insertedCard Null. The transaction has
                // already committed, but the flow stops here.
                if (insertedCard == Autodesk.AutoCAD.DatabaseServices.ObjectId.Null)
                {
                    ActionStatus.Text = "插入标签卡失败";
                    return;
                }
            }

            // ===== Step B: 拖拽放置五金 =====
            // 初始位置 = 标签卡位置，初始缩放 = 模板缩略比例。
            var illustrationPos = cardAnchor;
            var sharedScale = tmpl.ThumbScale;

            // Each preview is built in memory from the sample definition and never added to the
            // drawing, so it is disposed right after its drag.
            var movePreview = new Autodesk.AutoCAD.DatabaseServices.BlockReference(cardAnchor, sampleDefId)
            {
                ScaleFactors = new Autodesk.AutoCAD.Geometry.Scale3d(tmpl.ThumbScale, tmpl.ThumbScale, tmpl.ThumbScale),
                Layer = "0"
            };
            var moveJig = new BlockInsertService.BlockDragJig(movePreview, Point3d.Origin);
            // POLARMODE is set before each drag, and errors from setting it are ignored.
            try { Application.SetSystemVariable("POLARMODE", 3); } catch { }
            // If the drag is cancelled, the illustration keeps the card's anchor point and the
            // flow continues.
            if (ed.Drag(moveJig).Status == PromptStatus.OK)
                illustrationPos = moveJig.GetInsertPoint();
            movePreview.Dispose();

            // ===== Step C: 拖拽调整五金缩放 =====
            var scalePreview = new Autodesk.AutoCAD.DatabaseServices.BlockReference(illustrationPos, sampleDefId)
            {
                ScaleFactors = new Autodesk.AutoCAD.Geometry.Scale3d(tmpl.ThumbScale, tmpl.ThumbScale, tmpl.ThumbScale),
                Layer = "0"
            };
            // The scale jig starts from ThumbScale around the chosen point; cancelling leaves
            // sharedScale at ThumbScale.
            var scaleJig = new PointScaleJig(scalePreview, illustrationPos, tmpl.ThumbScale);
            if (ed.Drag(scaleJig).Status == PromptStatus.OK)
                sharedScale = scaleJig.CurrentScale;
            scalePreview.Dispose();

            // ===== Step C2: 按新缩放再次微调位置 =====
            var finePreview = new Autodesk.AutoCAD.DatabaseServices.BlockReference(illustrationPos, sampleDefId)
            {
                ScaleFactors = new Autodesk.AutoCAD.Geometry.Scale3d(sharedScale, sharedScale, sharedScale),
                Layer = "0"
            };
            // A second move with the preview at the chosen scale lets the user correct placement
            // after scaling; cancelling keeps the position from step B.
            var fineJig = new BlockInsertService.BlockDragJig(finePreview, Point3d.Origin);
            try { Application.SetSystemVariable("POLARMODE", 3); } catch { }
            if (ed.Drag(fineJig).Status == PromptStatus.OK)
                illustrationPos = fineJig.GetInsertPoint();
            finePreview.Dispose();

            // ===== Step D: 插正式「五金」块 (拖拽位置 + 缩放) =====
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var btx = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                        tr.GetObject(db.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                    // Goes into the current space, not always model space as the count text does,
                    // on layer 0 with the uniform scale chosen above. A failure is logged with its
                    // stack trace and ends the flow before the map is written.
                    var brp = new Autodesk.AutoCAD.DatabaseServices.BlockReference(illustrationPos, sampleDefId)
                    {
                        ScaleFactors = new Autodesk.AutoCAD.Geometry.Scale3d(sharedScale, sharedScale, sharedScale),
                        Layer = "0"
                    };
                    btx.AppendEntity(brp);
                    tr.AddNewlyCreatedDBObject(brp, true);
                    tr.Commit();
                }
                catch (Exception ex)
                {
                    Log("PartCard", "五金提交失败: " + ex.Message + "\n" + ex.StackTrace);
                    ActionStatus.Text = "五金提交失败: " + ex.Message;
                    return;
                }
            }

            // Writes the same letter back under baseCode, which is already its key after the
            // migration in step 3.
            LetterAssignments.Map[baseCode] = letter;
            // Regenerates the view so the new card and illustration are displayed; any failure is
            // ignored.
            try { ed.Regen(); } catch { }
            ActionStatus.Text = $"已插入标签卡: {letter} x {count}";
        }

        #endregion
    }
}
