/*
 * Copies a block definition or a group of entities into a new dwg in BlocksDir, named after the
 * entry id, and records it as a library entry. CommitDrafts opens the source (the active drawing,
 * or a file through MyLibrary.OpenForScan). For each request it chooses StoreEntities for the
 * whole model space or StoreBlockDef for a named block, then calls MakeEntry and MyLibrary.Add,
 * deleting the copy when Add refuses it, and builds previews at the end. Both store paths run
 * Snapshot, which clones into a side database, transforms, optionally flattens and centres, then
 * saves. The global alias lets MyLibDraft name StoreRequest across the project.
 */
global using MyLibDraft = Peltaren.Services.MyLibStore.StoreRequest;
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren.Services
{
    /// <summary>
    /// 入库器：把块定义或一批图形【抄一份】存成图库目录里的一个 dwg（每条一份，名字 = 条目代号），
    /// 源图纸不动。存下来的是整份图（条目的 BlockName 为空）。
    /// </summary>
    public static class MyLibStore
    {
        public static string BlocksDir
        {
            // The path is built from MyLibrary.Dir on every read.
            get { return Path.Combine(MyLibrary.Dir, "mylib_blocks"); }
        }

        /// <summary>一条入库请求（「添加图块」窗口里的 MyLibDraft 就是它）。BlockName 为空 = 整个模型空间。</summary>
        public class StoreRequest
        {
            public string BlockName { get; set; }
            public string Name { get; set; }
            public string GroupKey { get; set; }
            public string ViewLabel { get; set; }
            public string Note { get; set; }
        }

        public class StoreResult
        {
            public bool Ok;
            public string Error, FilePath;
            public int EntityCount;
        }

        public class StoreOutcome
        {
            public string Name, EntryId, Error;
            public bool Ok;
            public int EntityCount;
            public MyLibraryEntry Entry;
        }

        /// <summary>
        /// 块定义入库。xform 是图上那个块参照的变换：抄出来的样子跟图上看到的一样（转角、比例、镜像），
        /// 但去掉平移，块自身原点仍是原点。
        /// </summary>
        public static StoreResult StoreBlockDef(Transaction tr, ObjectId defId, string id, Matrix3d? xform, bool planar)
        {
            var btr = tr.GetObject(defId, OpenMode.ForRead, false) as BlockTableRecord;
            if (btr == null) return Fail("块定义打不开");
            var ids = new ObjectIdCollection();
            foreach (ObjectId eid in btr) ids.Add(eid);
            // Pre-multiplying by the reverse translation keeps rotation, scale and mirroring but
            // removes the move: a reference at (100,50,0) rotated 30° gives a copy rotated 30°
            // about the block's own origin. A null xform gives the identity, which is what
            // CommitDrafts passes.
            Matrix3d m = xform.HasValue ? Matrix3d.Displacement(-xform.Value.Translation) * xform.Value : Matrix3d.Identity;
            return Snapshot(btr.Database, ids, id, m, planar, false);
        }

        /// <summary>一批图形合成一条。散图形没有自己的原点，抄出来后把外框中心挪到原点（和命令里摆块的锚点一致）。</summary>
        public static StoreResult StoreEntities(Transaction tr, Database db, ObjectIdCollection ids, string id, bool planar)
        {
            return Snapshot(db, ids, id, Matrix3d.Identity, planar, true);
        }

        private static StoreResult Snapshot(Database src, ObjectIdCollection ids, string id, Matrix3d m, bool planar, bool center)
        {
            if (ids == null || ids.Count == 0) return Fail("没有可入库的图形");
            string path = Path.Combine(BlocksDir, id + ".dwg");
            try
            {
                Directory.CreateDirectory(BlocksDir);
                int n = 0;
                // The side database is created with default objects and no document, and is
                // disposed after SaveAs or on any failure.
                using (var side = new Database(true, true))
                {
                    ObjectId msId = SymbolUtilityServices.GetBlockModelSpaceId(side);
                    // Clones go into the side model space; DuplicateRecordCloning.Ignore keeps the
                    // side database's own record when a name already exists there.
                    src.WblockCloneObjects(ids, msId, new IdMapping(), DuplicateRecordCloning.Ignore, false);
                    using (var tr = side.TransactionManager.StartTransaction())
                    {
                        var ents = new List<Entity>();
                        foreach (ObjectId eid in (BlockTableRecord)tr.GetObject(msId, OpenMode.ForRead))
                        {
                            var en = tr.GetObject(eid, OpenMode.ForWrite) as Entity;
                            // Only Entity objects are transformed, and only they are counted in
                            // EntityCount.
                            if (en != null) { en.TransformBy(m); ents.Add(en); }
                        }
                        if (planar)
                        {
                            // 整批恰好是一张斜着的平面图 ⇒ 转到 XY 平面上（绕原点转，不挪原点）
                            var strokes = new List<List<double>>();
                            foreach (var en in ents) MyLibraryPreview.Collect(tr, en, Matrix3d.Identity, strokes, 48, 0);
                            var info = MyLibPlanar.Analyze(strokes);
                            // MyLibPlanar.Analyze decides from the sampled preview strokes whether
                            // the batch lies in one tilted plane; when Fire is false, nothing
                            // changes.
                            if (info.Fire)
                            {
                                // The alignment maps the frame (Right, Up, N) at the origin onto
                                // world X, Y and Z, so the detected plane lands on XY while the
                                // origin stays put.
                                var flat = Matrix3d.AlignCoordinateSystem(Point3d.Origin, V(info.Right), V(info.Up), V(info.N),
                                    Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
                                foreach (var en in ents) en.TransformBy(flat);
                            }
                        }
                        if (center)
                        {
                            bool have = false;
                            var box = new Extents3d();
                            foreach (var en in ents)
                            {
                                // Entities whose extents throw are left out of the box but still
                                // moved.
                                try { var ge = en.GeometricExtents; if (have) box.AddExtents(ge); else { box = ge; have = true; } }
                                catch { }
                            }
                            if (have)
                            {
                                // Trace: a box from (10,0,0) to (30,20,4) has its middle at
                                // (20,10,2), so every entity shifts by (-20,-10,-2).
                                var mid = box.MinPoint + (box.MaxPoint - box.MinPoint) * 0.5;
                                foreach (var en in ents) en.TransformBy(Matrix3d.Displacement(Point3d.Origin - mid));
                            }
                        }
                        n = ents.Count;
                        tr.Commit();
                    }
                    // Returning before SaveAs means no file is written when nothing was copied.
                    if (n == 0) return Fail("没有可入库的图形");
                    side.SaveAs(path, DwgVersion.Current);
                }
                return new StoreResult { Ok = true, FilePath = path, EntityCount = n };
            }
            catch (Exception ex)
            {
                // On failure any file already written at path is removed before the error is
                // returned.
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                return Fail("抄图失败：" + ex.Message);
            }
        }

        private static Vector3d V(double[] a) { return new Vector3d(a[0], a[1], a[2]); }

        private static StoreResult Fail(string why) { return new StoreResult { Error = why }; }

        public static MyLibraryEntry MakeEntry(string id, StoreResult sr, string name, string groupKey, string viewLabel, string note)
        {
            long size = 0;
            // The size stays 0 when the file cannot be read.
            try { size = new FileInfo(sr.FilePath).Length; } catch { }
            return new MyLibraryEntry
            {
                Id = id, Name = name, FilePath = sr.FilePath, BlockName = "",
                GroupKey = groupKey ?? "", ViewLabel = viewLabel ?? "", Note = note ?? "",
                FileStamp = MyLibrary.StampOf(sr.FilePath), FileSize = size,
            };
        }

        /// <summary>入库没成（图库拒收）时删掉刚抄出来的那份 —— 只删图库目录里的，用户自己的文件绝不碰。</summary>
        public static void DeleteSnapshot(string id, string filePath)
        {
            // The file is deleted only when its folder is exactly BlocksDir (full paths, ignoring
            // case), so files in subfolders or elsewhere stay; the preview is dropped in every
            // case.
            if (!string.IsNullOrEmpty(filePath)
                && string.Equals(Path.GetDirectoryName(Path.GetFullPath(filePath)), Path.GetFullPath(BlocksDir), StringComparison.OrdinalIgnoreCase)
                && File.Exists(filePath))
                File.Delete(filePath);
            MyLibraryPreview.Drop(id);
        }

        /// <summary>给入库成功的每条生成预览，返回生成成功的条数。</summary>
        public static int FillPreviews(List<StoreOutcome> outcomes)
        {
            int n = 0;
            foreach (var o in outcomes ?? new List<StoreOutcome>())
            {
                if (o == null || !o.Ok) continue;
                // An exception from Rebuild counts as a failed preview and does not stop the loop.
                try { if (MyLibraryPreview.Rebuild(o.EntryId)) n++; } catch { }
            }
            return n;
        }

        /// <summary>
        /// 「添加图块」窗口的入库：来源是磁盘上的文件或当前图纸，每条请求存一条。
        /// 打不开来源时返回空表，原因放在 commitErr。
        /// </summary>
        public static List<StoreOutcome> CommitDrafts(List<StoreRequest> reqs, string filePath, bool fromCurrentDoc, bool planarAuto, out string commitErr)
        {
            commitErr = null;
            var results = new List<StoreOutcome>();
            MyLibrary.EnsureLoaded();
            Document bg = null;
            Database db = null;
            try
            {
                if (fromCurrentDoc)
                {
                    // Any exception while reading the active document counts as having no drawing.
                    try { db = AcApp.DocumentManager.MdiActiveDocument.Database; } catch { }
                    if (db == null) { commitErr = "当前没有打开的图纸。"; return results; }
                }
                else
                {
                    string err;
                    // bg receives whatever OpenForScan opened, and the finally block passes it to
                    // CloseOpenedDoc.
                    db = MyLibrary.OpenForScan(filePath, out bg, out err);
                    if (db == null) { commitErr = err ?? "文件打不开：" + filePath; return results; }
                }
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (var q in reqs ?? new List<StoreRequest>())
                    {
                        if (q == null) continue;
                        var oc = new StoreOutcome { Name = q.Name };
                        results.Add(oc);
                        // Every request gets a new id, even one that later fails; a failure
                        // creates no library entry.
                        string id = MyLibrary.NewId();
                        StoreResult sr;
                        if (string.IsNullOrEmpty(q.BlockName))
                        {
                            var ids = new ObjectIdCollection();
                            // An empty block name takes every object in model space as one entry,
                            // centred and flattened as planarAuto says.
                            foreach (ObjectId eid in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)) ids.Add(eid);
                            sr = StoreEntities(tr, db, ids, id, planarAuto);
                        }
                        else if (bt.Has(q.BlockName)) sr = StoreBlockDef(tr, bt[q.BlockName], id, null, planarAuto);
                        else sr = Fail("图里找不到块「" + q.BlockName + "」");
                        if (!sr.Ok) { oc.Error = sr.Error; continue; }
                        var entry = MakeEntry(id, sr, q.Name, q.GroupKey, q.ViewLabel, q.Note);
                        string addErr;
                        if (!MyLibrary.Add(entry, out addErr))
                        {
                            oc.Error = addErr;
                            // A failed delete is ignored and the entry is still reported as
                            // failed.
                            try { DeleteSnapshot(id, sr.FilePath); } catch { }
                            continue;
                        }
                        oc.Ok = true; oc.EntryId = id; oc.EntityCount = sr.EntityCount; oc.Entry = entry;
                    }
                    tr.Commit();
                }
            }
            finally
            {
                // Only a database opened from a file is disposed here; the active drawing's
                // database is left open.
                if (!fromCurrentDoc) { try { if (db != null) db.Dispose(); } catch { } }
                BlockInsertService.CloseOpenedDoc(bg);
            }
            // Previews are built after the transaction has ended and the source has been released,
            // and only for entries stored successfully.
            FillPreviews(results);
            return results;
        }
    }
}
