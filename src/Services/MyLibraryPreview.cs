/*
 * Builds vector line previews for MyLibrary entries and keeps them in memory and as one json file
 * per entry id. A preview is made by walking a block definition or model space. Curves become
 * sampled x,y,z point lists, nested block references are expanded with their transforms, and solid
 * edges become separate strokes. The result then goes through MyLibNormalize. Get fills the cache
 * lazily from disk, Rebuild regenerates a preview and overwrites both copies, and Drop removes
 * both. BuildMany opens one drawing for several previews, and like Rebuild it disposes the
 * database and closes the opened document in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Peltaren.Services
{
    /// <summary>
    /// 「我的图库」每条的预览（MyLibPreview）：内存里一份，磁盘上按条目代号各存一个 json。
    /// 线条从块定义几何直出（曲线采样、块参照展开、实体取棱边），再经 MyLibNormalize 归一。
    /// </summary>
    public static class MyLibraryPreview
    {
        /// <summary>
        /// Keyed ignoring case, so ids that differ only in case share one entry. This dictionary is
        /// also the lock object for every cache access.
        /// </summary>
        private static readonly Dictionary<string, MyLibPreview> _cache = new Dictionary<string, MyLibPreview>(StringComparer.OrdinalIgnoreCase);

        private static string Dir
        {
            get { return Path.Combine(MyLibrary.Dir, "mylib_previews"); }
        }

        /// <summary>
        /// The id is used directly as the file name, so entry abc maps to mylib_previews/abc.json
        /// under MyLibrary.Dir.
        /// </summary>
        private static string FileOf(string id) { return Path.Combine(Dir, id + ".json"); }

        /// <summary>没有（或读不出）就返回 null。</summary>
        public static MyLibPreview Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_cache)
            {
                MyLibPreview p;
                // A cached value is returned without looking at the disk; only Drop or Rebuild
                // replaces it.
                if (_cache.TryGetValue(id, out p)) return p;
                // A missing file or any read or parse failure leaves p null. Null is not cached,
                // so the next call tries the disk again.
                try { if (File.Exists(FileOf(id))) p = JsonConvert.DeserializeObject<MyLibPreview>(File.ReadAllText(FileOf(id))); }
                catch { p = null; }
                if (p != null) _cache[id] = p;
                return p;
            }
        }

        public static void Drop(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (_cache) _cache.Remove(id);
            // The cached copy is removed first, so a later Get returns null until Rebuild writes a
            // new file.
            if (File.Exists(FileOf(id))) File.Delete(FileOf(id));
        }

        /// <summary>从条目的文件重新生成并存下。画不出东西也存（Note 里写着原因），返回 false。</summary>
        public static bool Rebuild(string id)
        {
            var e = MyLibrary.Find(id);
            // With no entry or no source file, nothing is written and any previous preview stays
            // as it was.
            if (e == null || !MyLibrary.FileExists(e)) return false;
            Document bg = null;
            Database db = null;
            MyLibPreview p;
            try
            {
                string err;
                db = MyLibrary.OpenForScan(e.FilePath, out bg, out err);
                // A failed open still produces a preview holding only the open error in Note, and
                // it is saved below like any other result.
                p = db == null ? new MyLibPreview { Note = err } : BuildFromDb(db, e.BlockName, PreferencesService.GetMyLibPlanarAuto());
            }
            finally
            {
                // Disposal errors are swallowed so that the opened document is still closed.
                try { if (db != null) db.Dispose(); } catch { }
                BlockInsertService.CloseOpenedDoc(bg);
            }
            Directory.CreateDirectory(Dir);
            // Written even when no strokes came out, so the Note with the reason survives on disk.
            // A write exception propagates before the cache is touched.
            File.WriteAllText(FileOf(e.Id), JsonConvert.SerializeObject(p));
            lock (_cache) _cache[e.Id] = p;
            return p.HasVector;
        }

        /// <summary>blockName 为空 = 模型空间。segs 是一整段曲线最多采几段。</summary>
        public static MyLibPreview BuildFromDb(Database db, string blockName, bool planar, int segs = 48)
        {
            var strokes = new List<List<double>>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // An empty name selects model space. A name missing from the block table yields
                // ObjectId.Null and an early preview carrying only a Note.
                ObjectId btrId = string.IsNullOrEmpty(blockName) ? SymbolUtilityServices.GetBlockModelSpaceId(db)
                               : bt.Has(blockName) ? bt[blockName] : ObjectId.Null;
                if (btrId.IsNull) return new MyLibPreview { Note = "找不到块「" + blockName + "」" };
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead))
                    Collect(tr, tr.GetObject(id, OpenMode.ForRead) as Entity, Matrix3d.Identity, strokes, segs, 0);
                tr.Commit();
            }
            string why;
            bool iso;
            // Returns normalised strokes, a reason text and whether an isometric view was used;
            // the Source label below reflects that choice.
            var s2 = MyLibNormalize.Run(strokes, out why, out iso, planar);
            return new MyLibPreview { Strokes = s2, Source = iso ? "几何直出（等轴测）" : "几何直出", Note = why };
        }

        /// <summary>一个文件只开一次，给每个块名（"" = 模型空间）各建一张。文件打不开就是空表。</summary>
        public static Dictionary<string, MyLibPreview> BuildMany(string path, List<string> keys, int segs, bool planar)
        {
            var map = new Dictionary<string, MyLibPreview>(StringComparer.OrdinalIgnoreCase);
            Document bg = null;
            Database db = null;
            try
            {
                string err;
                db = MyLibrary.OpenForScan(path, out bg, out err);
                if (db == null) return map;
                // A null key list yields an empty map. A null key is stored under "" and builds
                // model space, because BuildFromDb treats an empty name that way.
                foreach (var k in keys ?? new List<string>())
                {
                    // A key that throws is left out of the map instead of stopping the rest. Keys
                    // differing only in case overwrite each other.
                    try { map[k ?? ""] = BuildFromDb(db, k, planar, segs); } catch { }
                }
                return map;
            }
            finally
            {
                try { if (db != null) db.Dispose(); } catch { }
                BlockInsertService.CloseOpenedDoc(bg);
            }
        }

        /// <summary>把一个实体的线条（世界坐标经 m 变换，x,y,z 连排）加进 strokes。认不得的实体（文字、填充…）跳过。</summary>
        internal static void Collect(Transaction tr, Entity en, Matrix3d m, List<List<double>> strokes, int segs, int depth)
        {
            // Rays and xlines are unbounded, so they have no finite points to sample.
            if (en == null || en.IsErased || en is Ray || en is Xline) return;
            var st = new List<double>();
            // Every point is mapped through m, so contents of nested blocks land in the
            // coordinates of the outermost space.
            Action<Point3d> add = p => { p = p.TransformBy(m); st.Add(p.X); st.Add(p.Y); st.Add(p.Z); };
            try
            {
                if (en is BlockReference br)
                {
                    // Nesting deeper than 8 levels is dropped silently, which also ends recursion
                    // through a definition that contains itself.
                    if (depth > 8) return;
                    var def = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    if (def != null)
                        foreach (ObjectId id in def) Collect(tr, tr.GetObject(id, OpenMode.ForRead) as Entity, m * br.BlockTransform, strokes, segs, depth + 1);
                    return;
                }
                if (en is Solid3d)
                {
                    using (var brep = new Brep(en))
                        foreach (Edge ed in brep.Edges)
                        {
                            // Each edge gets a new list. The add lambda captures the variable st,
                            // so it writes into this new list.
                            st = new List<double>();
                            // A straight edge needs only its two ends; any other edge gets segs+1
                            // samples, which is 49 with the default 48.
                            foreach (PointOnCurve3d pc in ed.Curve.GetSamplePoints(ed.Curve is LineSegment3d ? 2 : segs + 1)) add(pc.Point);
                            strokes.Add(st);
                        }
                    return;
                }
                if (en is Line ln) { add(ln.StartPoint); add(ln.EndPoint); }
                else if (en is Polyline pl)
                {
                    // 直段只要顶点；带凸度的段按参数补中间点
                    int n = pl.NumberOfVertices, last = pl.Closed ? n : n - 1;
                    for (int i = 0; i < n; i++)
                    {
                        add(pl.GetPoint3dAt(i));
                        // For a 3-vertex open polyline last is 2, so only segments 0 and 1 can get
                        // extra points. A closed one also checks segment 2, which runs back to
                        // vertex 0.
                        if (i < last && Math.Abs(pl.GetBulgeAt(i)) > 1e-9)
                            for (int j = 1; j < 8; j++) add(pl.GetPointAtParameter(i + j / 8.0));
                    }
                    // Repeating the first vertex closes the drawn loop.
                    if (pl.Closed && n > 0) add(pl.GetPoint3dAt(0));
                }
                else if (en is Curve c)
                {
                    double a = c.StartParam, b = c.EndParam;
                    // Samples segs+1 evenly spaced parameters from start to end; the default 48
                    // gives 49 points.
                    for (int i = 0; i <= segs; i++) add(c.GetPointAtParameter(a + (b - a) * i / segs));
                }
                else return;
            }
            catch { return; }
            // Fewer than 6 values means fewer than two points, which cannot draw a line.
            if (st.Count >= 6) strokes.Add(st);
        }
    }
}
