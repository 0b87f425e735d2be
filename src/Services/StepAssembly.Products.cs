/*
 * Helpers for a step-assembly feature that read and edit model space in an AutoCAD drawing. They
 * read step numbers from 第N步 DBText labels on the step layer, and they find, measure or erase
 * entities tagged with a given step number. They also compute extents such as minimum Y and
 * maximum X, match key sets against a stored step plan, and copy entities onto a preview layer.
 * Most methods work inside a transaction and model-space record supplied by the caller, and they
 * skip any entity that fails to open. MaxStepOnDrawing and ScanStepsOnDrawing instead start their
 * own transaction, under a lock on the active document. Errors are swallowed and reported as 0,
 * false, an empty result or a double.MinValue/MaxValue sentinel.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    public static partial class StepAssembly
    {
        /// <summary>清掉指定图层上的全部实体。layer 参数可选（默认预览图层）。</summary>
        private static int ClearLayer(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms, string layer = null)
        {
            // Ids are collected first and erased in a second pass, so model space is not changed
            // while it is being enumerated; the layer test is an exact, case-sensitive string
            // comparison.
            string want = layer ?? PreviewLayer; List<Autodesk.AutoCAD.DatabaseServices.ObjectId> ids = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms) { Entity e = null; try { e = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Entity; } catch { continue; } if (e != null && e.Layer == want) ids.Add(id); }
            // A failed erase is ignored and not counted, so the result is the number of entities
            // actually erased.
            int n = 0; foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ids) { try { tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite).Erase(); n++; } catch { } }
            return n;
        }

        /// <summary>从"第N步"文字里取出步骤号 N；解析不出返回 0。</summary>
        public static int StepIndexOf(string text)
        {
            // Worked example: "第12步 A,B" gives start 0, end 3, Substring(1, 2) = "12", result 12.
            // "第 3 步" trims to "3". Chinese numerals such as "第三步" fail TryParse and give 0. Only
            // the first 第 is considered.
            if (string.IsNullOrEmpty(text)) return 0;
            int start = text.IndexOf("第", StringComparison.Ordinal);
            if (start < 0) return 0;
            // The search for 步 starts after 第, so a 步 that appears earlier in the text is not
            // taken as the end.
            int end = text.IndexOf("步", start + "第".Length, StringComparison.Ordinal);
            if (end < 0) return 0;
            int n;
            // The length is end - start - 1; "第步" gives an empty substring, which fails to parse
            // and returns 0. A signed value like "第-2步" parses to -2, which callers drop because
            // they keep only positive numbers.
            if (!int.TryParse(text.Substring(start + "第".Length, end - start - "第".Length).Trim(), out n)) return 0;
            return n;
        }

        /// <summary>扫步骤图层：统计该图层上的实体个数，并从其中 DBText 的"第N步"文字里取最大步骤号。</summary>
        private static int ScanStepLayer(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms, out int entityCount)
        {
            // max starts at 0, so labels with no number or a negative number never raise it.
            // entityCount counts every entity on the step layer, not only the labels.
            int max = 0;
            entityCount = 0;

            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
            {
                Entity e = null;
                try { e = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null || e.Layer != StepLayer) continue;
                entityCount++;
                // Only single-line DBText is parsed; other entity types, MText included, add to
                // the count but contribute no step number.
                DBText t = e as DBText; if (t == null) continue;
                int n = StepIndexOf(t.TextString);
                if (n > max) max = n;
            }
            return max;
        }

        /// <summary>删除图样中第 no 步对应的器件（按步骤号精确匹配）。返回被删个数。</summary>
        public static int EraseStepProducts(Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction tr, int no)
        {
            // Rejecting no <= 0 matters because failures of ReadStepNo are mapped to 0 below; a
            // call with 0 would otherwise erase every entity that yields 0 or throws.
            if (db == null || tr == null || no <= 0) return 0;
            Autodesk.AutoCAD.DatabaseServices.BlockTable bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            List<Autodesk.AutoCAD.DatabaseServices.ObjectId> ids = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            // There is no layer filter: any model-space entity whose step number equals no is
            // erased, labels included.
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
            {
                Entity e = null;
                try { e = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Entity; } catch { e = null; }
                if (e == null) continue;
                int n;
                // A throwing read counts as 0, which can never equal the positive no.
                try { n = StepLineArt.ReadStepNo(e); } catch { n = 0; }
                if (n == no) ids.Add(id);
            }
            int erased = 0;
            // Second pass: opening for write and erasing happen after enumeration has finished.
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ids)
            {
                try {
                    Entity e2 = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite) as Entity;
                    if (e2 == null) continue;
                    e2.Erase(); erased++;
                } catch { }
            }
            return erased;
        }

        /// <summary>取图样上第 no 步对应器件（按步骤号精确匹配，跳过 DBText / MText）的 XY 包络。没找到返回 false。</summary>
        public static bool StepProductBox(Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction tr, int no, out double loX, out double hiX, out double loY, out double hiY)
        {
            // The sentinels ensure that the first contributing box overwrites all four bounds.
            // They are also the values the out parameters keep when the method returns false.
            loX = double.MaxValue; hiX = double.MinValue; loY = double.MaxValue; hiY = double.MinValue;
            if (db == null || tr == null || no <= 0) return false;
            try {
                Autodesk.AutoCAD.DatabaseServices.BlockTable bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
                {
                    Entity e = null;
                    try { e = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Entity; } catch { e = null; }
                    // Text is excluded so that step labels do not enlarge the product box;
                    // already-erased entities are skipped as well.
                    if (e == null || e.IsErased || e is DBText || e is Autodesk.AutoCAD.DatabaseServices.MText) continue;
                    int n;
                    try { n = StepLineArt.ReadStepNo(e); } catch { n = 0; }
                    if (n != no) continue;
                    Extents3d ext;
                    // Entities whose GeometricExtents throws are left out rather than aborting the
                    // scan.
                    try { ext = e.GeometricExtents; } catch { continue; }
                    // Only boxes whose min and max points are identical are dropped; a line along
                    // X still counts.
                    if (ext.MaxPoint == ext.MinPoint) continue;
                    if (ext.MinPoint.X < loX) loX = ext.MinPoint.X;
                    if (ext.MaxPoint.X > hiX) hiX = ext.MaxPoint.X;
                    if (ext.MinPoint.Y < loY) loY = ext.MinPoint.Y;
                    // Example: boxes X[0,10] Y[0,5] and X[20,30] Y[-2,3] give loX 0, hiX 30, loY
                    // -2, hiY 5.
                    if (ext.MaxPoint.Y > hiY) hiY = ext.MaxPoint.Y;
                }
                // This is true only if at least one entity contributed, since the sentinels
                // otherwise leave loX > hiX.
                return loX <= hiX && loY <= hiY;
            } catch { return false; }
        }

        /// <summary>图样上步骤图层里的最大步骤号；出错返回 0。</summary>
        public static int MaxStepOnDrawing(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            if (db == null) return 0;
            // The lock is on the active document, which need not own db. A failure to lock is
            // ignored, and the scan then runs without a lock.
            IDisposable docLock = null;
            try
            {
                try {
                    Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null) docLock = doc.LockDocument();
                } catch { }
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.BlockTable bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    int count;
                    // Only the maximum is used here; the entity count is discarded.
                    int max = ScanStepLayer(tr, ms, out count);
                    // The transaction is committed although it only reads.
                    tr.Commit();
                    return max;
                }
            }
            catch { return 0; }
            finally
            {
                // The using block has already disposed the transaction when this finally releases
                // the lock, so the transaction ends before the unlock.
                try { if (docLock != null) docLock.Dispose(); } catch { }
            }
        }

        /// <summary>列出步骤图层上"第N步"文字标出的全部步骤（每个步骤号一条，带其后的键文字），按步骤号升序。</summary>
        public static List<StepAssembly.StepMark> ScanStepsOnDrawing(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // Labels gathered before an exception stay in the list and are still sorted and
            // returned; a null db or an early failure yields an empty list.
            List<StepAssembly.StepMark> marks = new List<StepAssembly.StepMark>();
            if (db == null) return marks;
            IDisposable docLock = null;
            try
            {
                try {
                    Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null) docLock = doc.LockDocument();
                } catch { }
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.BlockTable bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    // This maps each step number to its position in marks, so several labels for
                    // one step merge into a single entry.
                    Dictionary<int, int> indexByNo = new Dictionary<int, int>();
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
                    {
                        Entity e = null;
                        try { e = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Entity; } catch { continue; }
                        if (e == null || e.Layer != StepLayer) continue;
                        DBText t = e as DBText; if (t == null) continue;
                        int n = StepIndexOf(t.TextString);
                        // Labels that do not parse, and labels with zero or negative numbers, are
                        // skipped.
                        if (n <= 0) continue;
                        string keys = KeysAfterStep(t.TextString);
                        int idx;
                        if (indexByNo.TryGetValue(n, out idx))
                        {
                            // The first non-empty keys text wins. For "第2步", then "第2步 A B", then
                            // "第2步 C", the entry for step 2 ends up with the keys "A B".
                            try { if (marks[idx].KeysText.Length == 0 && keys.Length > 0) marks[idx].KeysText = keys; } catch { }
                            continue;
                        }
                        // Records the index before Add, which is where the new mark lands.
                        indexByNo[n] = marks.Count;
                        marks.Add(new StepAssembly.StepMark { No = n, KeysText = keys });
                    }
                    tr.Commit();
                }
            }
            catch { }
            finally
            {
                try { if (docLock != null) docLock.Dispose(); } catch { }
            }
            // Sorting happens after the lock is released; step numbers are unique here, so the
            // order is fully determined.
            marks.Sort((a, b) => a.No.CompareTo(b.No));
            return marks;
        }

        /// <summary>取"第N步"之后的文字（去掉首尾空白）；没有返回空串。</summary>
        private static string KeysAfterStep(string text)
        {
            // Uses the same 第…步 search as StepIndexOf but returns the trimmed remainder. "第3步  A,B
            // " gives "A,B". The number is not checked, so "第x步 K" gives "K".
            if (string.IsNullOrEmpty(text)) return "";
            int start = text.IndexOf("第", StringComparison.Ordinal);
            if (start < 0) return "";
            int end = text.IndexOf("步", start + "第".Length, StringComparison.Ordinal);
            if (end < 0) return "";
            return text.Substring(end + "步".Length).Trim();
        }

        /// <summary>步骤图层上（跳过平面预览件）产品的最小 Y。</summary>
        private static double ScanProductMinY(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms)
        {
            // Returns double.MaxValue when no step-layer entity yields extents, so callers must
            // test for that sentinel. Labels on the layer are not excluded.
            double minY = double.MaxValue;
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
            {
                Entity e = null;
                try { e = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null || e.Layer != StepLayer) continue;
                // If IsPreFlat throws, the entity is treated as a product and measured.
                try { if (StepLineArt.IsPreFlat(e)) continue; } catch { }
                try { Extents3d ext = e.GeometricExtents; if (ext.MinPoint.Y < minY) minY = ext.MinPoint.Y; } catch { }
            }
            return minY;
        }

        /// <summary>步骤图层上（跳过平面预览件）产品的最大 X。</summary>
        private static double ScanProductMaxX(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms)
        {
            // Returns double.MinValue when nothing on the step layer yields extents.
            double maxX = double.MinValue;
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
            {
                Entity e = null;
                try { e = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null || e.Layer != StepLayer) continue;
                try { if (StepLineArt.IsPreFlat(e)) continue; } catch { }
                try { Extents3d ext = e.GeometricExtents; if (ext.MaxPoint.X > maxX) maxX = ext.MaxPoint.X; } catch { }
            }
            return maxX;
        }

        /// <summary>模型空间里带身份或元数据的 3D 实体（含块参照内部的，跳过孔块与产品图层）的最大 X；insideBlock 记块内命中数。</summary>
        private static double ScanModelMaxX(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms, out int insideBlock)
        {
            // insideBlock counts only solids found inside block references; top-level solids raise
            // maxX but not the count.
            insideBlock = 0;
            double maxX = double.MinValue;
            if (tr == null || ms == null) return maxX;
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
            {
                Entity e = null;
                try { e = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null) continue;
                // If IsProductLayer throws, the entity is not skipped.
                try { if (IsProductLayer(e.Layer)) continue; } catch { }
                Autodesk.AutoCAD.DatabaseServices.Solid3d solid = e as Autodesk.AutoCAD.DatabaseServices.Solid3d;
                if (solid != null)
                {
                    string name, code, spec, material;
                    bool hasIdentity = false;
                    bool hasMeta = false;
                    try {
                        // Identity qualifies only with a non-blank name or code; spec or material
                        // alone do not. If either read throws, both flags reset and the solid is
                        // ignored.
                        hasIdentity = TryReadIdentity(solid, out name, out code, out spec, out material) && (!string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(code));
                        hasMeta = ModelMeta.ReadMeta(solid).HasValue;
                    } catch { hasIdentity = false; hasMeta = false; }
                    if (hasIdentity || hasMeta)
                    {
                        try { Extents3d ext = solid.GeometricExtents; if (ext.MaxPoint.X > maxX) maxX = ext.MaxPoint.X; } catch { }
                    }
                    // Every top-level solid stops here, whether or not it qualified; only block
                    // references go on.
                    continue;
                }
                Autodesk.AutoCAD.DatabaseServices.BlockReference br = e as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                if (br == null) continue;
                Matrix3d xform;
                Autodesk.AutoCAD.DatabaseServices.BlockTableRecord def = null;
                string blockName = null;
                try {
                    // BlockTransform maps block-definition coordinates into model space; it is
                    // applied to each inner solid's extents below.
                    xform = br.BlockTransform;
                    def = tr.GetObject(br.BlockTableRecord, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                    if (def != null) blockName = def.Name;
                } catch { continue; }
                if (def == null) continue;
                if (!string.IsNullOrEmpty(blockName))
                {
                    bool isHole = false;
                    // Hole blocks are skipped entirely. If IsHoleBlock throws, the block is
                    // treated as not a hole.
                    try { isHole = HoleLibrary.IsHoleBlock(blockName); } catch { }
                    if (isHole) continue;
                }
                // Only Solid3d entities directly inside the definition are examined; nested block
                // references inside it are not descended into.
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId subId in def)
                {
                    Entity sub = null;
                    try { sub = tr.GetObject(subId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Entity; } catch { continue; }
                    Autodesk.AutoCAD.DatabaseServices.Solid3d subSolid = sub as Autodesk.AutoCAD.DatabaseServices.Solid3d;
                    if (subSolid == null) continue;
                    try { if (IsProductLayer(subSolid.Layer)) continue; } catch { }
                    string name, code, spec, material;
                    bool hasIdentity = false;
                    bool hasMeta = false;
                    try {
                        hasIdentity = TryReadIdentity(subSolid, out name, out code, out spec, out material) && (!string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(code));
                        hasMeta = ModelMeta.ReadMeta(subSolid).HasValue;
                    } catch { hasIdentity = false; hasMeta = false; }
                    if (!hasIdentity && !hasMeta) continue;
                    try {
                        Extents3d ext = subSolid.GeometricExtents;
                        // Extents are taken in definition space and then moved by the insertion
                        // transform, so they can be compared with the top-level solids.
                        ext.TransformBy(xform);
                        if (ext.MaxPoint.X > maxX) maxX = ext.MaxPoint.X;
                        // The count is per reference: a block inserted twice adds its qualifying
                        // solids twice.
                        insideBlock++;
                    } catch { }
                }
            }
            return maxX;
        }

        /// <summary>步骤图层上步骤号小于 beforeNo 的产品的最大 X；按步骤号找不到时退回 ScanProductMaxX（byStepNo=false）。</summary>
        private static double ScanProductMaxXBefore(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms, int beforeNo, out bool byStepNo)
        {
            byStepNo = false;
            double maxX = double.MinValue;
            // For beforeNo <= 1 no positive step can come before it, so MinValue returns at once
            // with byStepNo false and without the fallback scan.
            if (tr == null || ms == null || beforeNo <= 1) return maxX;
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
            {
                Entity e = null;
                try { e = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null || e.Layer != StepLayer) continue;
                int n = 0;
                try { n = StepLineArt.ReadStepNo(e); } catch { n = 0; }
                // Only steps 1 through beforeNo - 1 count; for beforeNo 4 that is steps 1, 2 and
                // 3.
                if (n <= 0 || n >= beforeNo) continue;
                try { Extents3d ext = e.GeometricExtents; if (ext.MaxPoint.X > maxX) maxX = ext.MaxPoint.X; } catch { }
            }
            // maxX still at MinValue means no earlier step gave extents. The fallback then
            // measures every non-preflat entity on the step layer, which can itself return
            // MinValue.
            if (maxX > double.MinValue) { byStepNo = true; return maxX; }
            return ScanProductMaxX(tr, ms);
        }

        /// <summary>在已存的步骤计划里为一组键找步骤号：先找键集合完全相同的步骤，再找包含全部键的步骤；当前行命中优先，否则取最小步骤号。找不到返回 0。</summary>
        private static int PlanStepNoForKeys(Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction tr, string[] keys, StepRow row)
        {
            if (db == null || tr == null || keys == null || keys.Length == 0) return 0;
            StepPlanData plan = null;
            // The value of StepPlan.LastReadError from before the call is put back in finally, so
            // this lookup leaves that field as it found it whatever Load does.
            string lastError = StepPlan.LastReadError;
            try { plan = StepPlan.Load(db, tr); }
            catch { plan = null; }
            finally { try { StepPlan.LastReadError = lastError; } catch { } }
            if (plan == null || plan.IsEmpty || plan.Steps == null) return 0;

            // Example: keys {A,B}, plan steps 3:{B,A}, 5:{A,B} and 7:{A,B,C}. With row.No 5 the
            // result is 5; with no row it is 3. With keys {C}, no exact set matches, and the
            // second pass returns 7.
            int found = 0;
            bool rowHit = false;
            foreach (StepRow s in plan.Steps)
            {
                if (s == null || s.Keys == null || s.Keys.Count == 0 || !SameKeySet(s.Keys, keys)) continue;
                // Once the row's own step matches, rowHit stops smaller step numbers from
                // replacing it, while a row match found later still overrides an earlier smaller
                // one.
                if (row != null && s.No == row.No) { rowHit = true; found = s.No; }
                else if (!rowHit && (found == 0 || s.No < found)) found = s.No;
            }
            // A non-zero found here comes from an exact match, and it beats every looser match
            // below; otherwise found is still 0 for the second pass.
            if (found > 0) return found;

            foreach (StepRow s in plan.Steps)
            {
                if (s == null || s.Keys == null || s.Keys.Count == 0) continue;
                bool all = true;
                foreach (string k in keys)
                {
                    bool hit = false;
                    foreach (string sk in s.Keys) { if (KeyEq(sk, k)) { hit = true; break; } }
                    if (!hit) { all = false; break; }
                }
                if (!all) continue;
                // In the containment pass the row's own step returns at once, without looking
                // further.
                if (row != null && s.No == row.No) return s.No;
                if (found == 0 || s.No < found) found = s.No;
            }
            return found;
        }

        /// <summary>两组键个数相同且 b 的每个键都能在 a 中找到（KeyEq）。</summary>
        private static bool SameKeySet(List<string> a, string[] b)
        {
            if (a == null || b == null) return false;
            // Counts must be equal, and each key of b must have a KeyEq match in a, so "7" and
            // "07" count as the same key.
            if (a.Count != b.Length) return false;
            foreach (string k in b)
            {
                bool hit = false;
                foreach (string ak in a) { if (KeyEq(ak, k)) { hit = true; break; } }
                if (!hit) return false;
            }
            return true;
        }

        /// <summary>按 place 复制一个实体到 layer（默认预览图层），带上孔/槽清单，记下来源句柄并置顶显示。失败返回 null 并记入 dr.Problems（最多 5 条）。</summary>
        private static Entity CloneMoved(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms, Autodesk.AutoCAD.DatabaseServices.ObjectId id, Matrix3d place, StepAssembly.DemoResult dr, string layer = null)
        {
            try
            {
                // The source is only read; GetTransformedCopy produces a new entity, so the
                // original stays in place.
                Entity src = (Entity)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                Matrix3d m = place;
                Entity copy = src.GetTransformedCopy(m);
                if (copy != null)
                {
                    Autodesk.AutoCAD.DatabaseServices.Solid3d solid = copy as Autodesk.AutoCAD.DatabaseServices.Solid3d;
                    if (solid != null)
                    {
                        // Hole and slot manifests are moved by the same matrix only for solids;
                        // failures leave the copy without them but do not abort the clone.
                        try { Commands3D.MoveHoleManifestWith(solid, m); } catch { }
                        try { Commands3D.MoveSlotManifestWith(solid, m); } catch { }
                    }
                    copy.Layer = layer ?? PreviewLayer;
                    // AppendEntity needs ms open for write, so the caller must supply it that way.
                    ms.AppendEntity(copy);
                    tr.AddNewlyCreatedDBObject(copy, true);
                    // The source handle is recorded on the copy under SrcApp after it has been
                    // added to the database; failures are ignored.
                    try { HwBackfill.WriteSeg(copy, SrcApp, src.Handle.ToString()); } catch { }
                    try {
                        // Moving the copy to the top of the draw order lets it draw over the
                        // entities it overlaps; failures are ignored.
                        Autodesk.AutoCAD.DatabaseServices.DrawOrderTable dot = (Autodesk.AutoCAD.DatabaseServices.DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                        dot.MoveToTop(new Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection { copy.Id });
                    } catch { }
                    // Copies counts only clones that were actually built.
                    dr.Copies++;
                }
                return copy;
            }
            catch (Exception ex)
            {
                // At most five messages are kept; later failures still return null but add no
                // message.
                if (dr.Problems.Count < 5) dr.Problems.Add("复制：" + ex.Message);
                return null;
            }
        }

        /// <summary>键比较：去空白后都是整数则按数值比，否则不区分大小写比；任一为空视为不等。</summary>
        public static bool KeyEq(string a, string b)
        {
            // Null becomes empty, and empty on either side is unequal, so two blank keys never
            // match.
            a = (a ?? "").Trim();
            b = (b ?? "").Trim();
            if (a.Length == 0 || b.Length == 0) return false;
            long la, lb;
            // Example: " 007 " and "7" both parse, so they are equal. "7" and "7a" fall to text
            // comparison and differ. Digits beyond the range of long also fall to text comparison.
            if (long.TryParse(a, out la) && long.TryParse(b, out lb)) return la == lb;
            // Non-numeric keys match without regard to case, so "abc" equals "ABC".
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>读实体上的定义序号，用于提示文字。</summary>
        private static string ReadSeq(Entity e)
        {
            // Fixed placeholder texts are returned instead of throwing, since the result only
            // feeds messages.
            if (e == null) return "(副本没建成)";
            try
            {
                string seq, name, spec, extra;
                CommandsBoardDefine.ReadDefineInfo(e, out seq, out name, out spec, out extra);
                // A blank sequence gives a placeholder; any exception from the read is turned into
                // a message string that carries the exception text.
                return string.IsNullOrWhiteSpace(seq) ? "(空)" : seq;
            }
            catch (Exception ex)
            {
                return "(读取失败：" + ex.Message + ")";
            }
        }
    }
}
