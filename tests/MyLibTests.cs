using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    /// <summary>Job 10, my library: what LORVITOR_MYLIB_TAKE/PACK and the panel's add/export/import run beneath the guard and the windows.</summary>
    [Collection("host")]
    public class MyLibTests
    {
        /// <summary>
        /// Opens the owner for write, appends the entity, registers it with the transaction and
        /// returns its id.
        /// </summary>
        static ObjectId Add(Database db, Transaction tr, ObjectId owner, Entity en)
        {
            var id = ((BlockTableRecord)tr.GetObject(owner, OpenMode.ForWrite)).AppendEntity(en);
            tr.AddNewlyCreatedDBObject(en, true);
            return id;
        }

        static Extents3d ExtentsOf(string dwg, out int count)
        {
            // Reads into a separate database with no document, so the stored file can be measured
            // without opening it.
            var db = new Database(false, true);
            db.ReadDwgFile(dwg, FileShare.Read, true, "");
            var box = new Extents3d();
            count = 0;
            using (var tr = db.TransactionManager.StartTransaction())
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    var ge = ((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents;
                    // The first entity starts the box and later ones are merged in, so the box
                    // covers only what the file holds; count ends as the entity total.
                    if (count++ == 0) box = ge; else box.AddExtents(ge);
                }
            return box;
        }

        /// <summary>
        /// Points within 1e-6 of each other count as equal.
        /// </summary>
        static void Near(Point3d want, Point3d got) => Assert.True(want.DistanceTo(got) < 1e-6, "want " + want + " got " + got);

        static MyLibraryEntry Store(Database db, ObjectIdCollection ids, string name)
        {
            MyLibrary.EnsureLoaded();
            // One id names both the stored file and the entry, so it is made before storing.
            string id = MyLibrary.NewId();
            MyLibStore.StoreResult sr;
            using (var tr = db.TransactionManager.StartTransaction()) { sr = MyLibStore.StoreEntities(tr, db, ids, id, true); tr.Commit(); }
            Assert.True(sr.Ok, sr.Error);
            var e = MyLibStore.MakeEntry(id, sr, name, "", "", "");
            Assert.True(MyLibrary.Add(e, out string err), err);
            return e;
        }

        // LORVITOR_MYLIB_TAKE / PACK right behind their licence check: the entries that the run added to the library.
        static List<MyLibraryEntry> Run(Autodesk.AutoCAD.ApplicationServices.Document doc, bool whole, string answer)
        {
            MyLibrary.EnsureLoaded();
            // Ids are taken before the run, so the entries returned are only the ones it added.
            var before = MyLibrary.Entries.Select(e => e.Id).ToList();
            // The answer is queued before the command so that its selection prompt finds it.
            TestHost.Answer(answer);
            CommandsMyLib.RunCore(doc, whole);
            return MyLibrary.Entries.Where(e => !before.Contains(e.Id)).ToList();
        }

        [Fact]
        public void TakeStoresTheBlockAsDrawnAroundItsOwnOrigin()
        {
            var doc = TestHost.Open("Take.dwg");
            Database db = doc.Database;
            ObjectId refId;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var def = new BlockTableRecord { Name = "HINGE" };
                bt.Add(def);
                tr.AddNewlyCreatedDBObject(def, true);
                // In block coordinates the line runs x 0–100 and the circle (centre 50,20, radius
                // 10) reaches y 10–30, so the extents are 0,0 to 100,30.
                Add(db, tr, def.ObjectId, new Line(new Point3d(0, 0, 0), new Point3d(100, 0, 0)));
                Add(db, tr, def.ObjectId, new Circle(new Point3d(50, 20, 0), Vector3d.ZAxis, 10));
                // A quarter turn maps (x, y) to (−y, x), so the stored box is x −30 to 0, y 0 to
                // 100; the insertion point 1000,500 must not show in it.
                var br = new BlockReference(new Point3d(1000, 500, 0), def.ObjectId) { Rotation = Math.PI / 2 };
                refId = Add(db, tr, SymbolUtilityServices.GetBlockModelSpaceId(db), br);
                tr.Commit();
            }
            MyLibraryEntry e = Run(doc, false, refId.Handle.ToString()).Single();
            Assert.Equal("HINGE", e.Name);
            Assert.StartsWith(MyLibStore.BlocksDir, e.FilePath);
            Assert.True(MyLibraryPreview.Get(e.Id).HasVector);

            // turned a quarter as in the drawing, not moved to where the reference stands
            var box = ExtentsOf(e.FilePath, out int n);
            // The line and the circle are stored as two entities, not as one reference.
            Assert.Equal(2, n);
            Near(new Point3d(-30, 0, 0), box.MinPoint);
            Near(new Point3d(0, 100, 0), box.MaxPoint);
            TestHost.Close(doc);
        }

        [Fact]
        public void PackCentresTheSelectionAndLaysATiltedSheetFlat()
        {
            var doc = TestHost.Open("Pack.dwg");
            Database db = doc.Database;
            var ids = new List<ObjectId>();
            var tilt = new Vector3d(0, -1, 1).GetNormal();   // 45° off the XY plane
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = SymbolUtilityServices.GetBlockModelSpaceId(db);
                // Both circles share a centre far from the origin; after packing they must be
                // centred at 0,0 on Z 0, with the larger giving ±40.
                ids.Add(Add(db, tr, ms, new Circle(new Point3d(2000, 300, 300), tilt, 40)));
                ids.Add(Add(db, tr, ms, new Circle(new Point3d(2000, 300, 300), tilt, 20)));
                tr.Commit();
            }
            // Saved as a preference, so the setting also holds for later runs.
            PreferencesService.SaveMyLibPlanar(true);   // the panel's switch: lay planar shapes flat
            MyLibraryEntry e = Run(doc, true, string.Join(" ", ids.Select(i => i.Handle.ToString()))).Single();
            var box = ExtentsOf(e.FilePath, out int n);
            Assert.Equal(2, n);
            Near(new Point3d(-40, -40, 0), box.MinPoint);
            Near(new Point3d(40, 40, 0), box.MaxPoint);
            TestHost.Close(doc);
        }

        [Fact]
        public void AddFromFileStoresEachTickedBlockAndReportsUnknownOnes()
        {
            var src = new Database(true, true);
            using (var tr = src.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(src.BlockTableId, OpenMode.ForWrite);
                var def = new BlockTableRecord { Name = "拉手" };
                bt.Add(def);
                tr.AddNewlyCreatedDBObject(def, true);
                Add(src, tr, def.ObjectId, new Line(new Point3d(0, 0, 0), new Point3d(128, 0, 0)));
                tr.Commit();
            }
            string path = Path.Combine(TestEnv.Root, "handles.dwg");
            src.SaveAs(path, DwgVersion.Current);

            var drafts = new List<MyLibStore.StoreRequest>
            {
                new MyLibStore.StoreRequest { BlockName = "拉手", Name = "拉手", GroupKey = "五金", ViewLabel = "正视", Note = "" },
                new MyLibStore.StoreRequest { BlockName = "没有", Name = "没有", GroupKey = "五金" },
            };
            var res = MyLibStore.CommitDrafts(drafts, path, false, false, out string err);
            Assert.Null(err);
            Assert.True(res[0].Ok, res[0].Error);
            Assert.False(res[1].Ok);
            var e = MyLibrary.Find(res[0].EntryId);
            Assert.Equal("五金", e.GroupKey);
            Assert.True(e.IsWholeFile);
            // The entry points at a copy in the library, not at the source drawing.
            Assert.NotEqual(path, e.FilePath);
            Assert.True(MyLibraryPreview.Get(e.Id).HasAny);
        }

        [Fact]
        public void ExportedPackRestoresIntoAnEmptyLibrary()
        {
            var db = new Database(true, true);
            var ids = new ObjectIdCollection();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                ids.Add(Add(db, tr, SymbolUtilityServices.GetBlockModelSpaceId(db), new Line(new Point3d(0, 0, 0), new Point3d(60, 30, 0))));
                tr.Commit();
            }
            // Both entries store the same line, yet each gets its own file, hence FileCount 2.
            var a = Store(db, ids, "铰链");
            a.BaseSet = true; a.BaseX = 5; a.BaseAdjustAt = "2024-05-01T09:30:00";
            Assert.True(MyLibrary.Update(a, out string err), err);
            var b = Store(db, ids, "合页");
            var entries = new List<MyLibraryEntry> { a, b };

            string zip = Path.Combine(TestEnv.Root, MyLibPack.SuggestFileName(null, DateTime.Now));
            // The cancel callback answers yes: the export reports Cancelled and leaves no zip
            // behind.
            Assert.True(MyLibPack.Export(zip, entries, true, "all", null, () => true, null).Cancelled);
            Assert.False(File.Exists(zip));
            var ex = MyLibPack.Export(zip, entries, true, "all", null, () => false, null);
            Assert.True(ex.Ok, ex.Error);
            var man = MyLibPack.Peek(zip);
            Assert.Equal(2, man.EntryCount);
            Assert.Equal(2, man.FileCount);
            // Only a has its base set.
            Assert.Equal(1, man.BaseSetCount);

            // Clears the whole library, not just these two, so the import starts from empty and
            // Added is exactly 2.
            MyLibrary.RemoveMany(MyLibrary.Entries.Select(x => x.Id).ToList(), out err);
            Assert.Empty(MyLibrary.Entries);
            string dest = Path.Combine(TestEnv.Root, "restored");
            var im = MyLibPack.Import(zip, dest, true, () => false, null);
            Assert.True(im.Ok, im.Error);
            Assert.Equal(2, im.Added);
            Assert.Empty(im.Unresolved);
            var back = MyLibrary.Find(a.Id);
            // Restored files keep their names but move under the chosen folder, and the base
            // offset comes back with them.
            Assert.Equal(Path.Combine(dest, Path.GetFileName(a.FilePath)), back.FilePath);
            Assert.True(File.Exists(back.FilePath));
            Assert.Equal(5, back.BaseX);
            Assert.True(MyLibraryPreview.Rebuild(back.Id));
        }

        // An index file that cannot be read: the next change is still written, and the unreadable file is kept in backup/ first.
        [Fact]
        public void UnreadableIndexIsBackedUpBeforeTheNextChangeIsWritten()
        {
            MyLibrary.EnsureLoaded();
            // The current index is kept so that finally can put it back.
            string keep = File.Exists(MyLibrary.IndexPath) ? File.ReadAllText(MyLibrary.IndexPath) : null;
            try
            {
                Directory.CreateDirectory(MyLibrary.Dir);
                File.WriteAllText(MyLibrary.IndexPath, "{ broken");
                // Loading the broken index records LastError rather than throwing.
                MyLibrary.Load();
                Assert.NotNull(MyLibrary.LastError);
                Assert.True(MyLibrary.AddGroup("损坏后新建", out string err), err);
                // The backup holds the broken text exactly as it was.
                Assert.Contains(Directory.GetFiles(Path.Combine(MyLibrary.Dir, "backup")), f => File.ReadAllText(f) == "{ broken");
            }
            finally
            {
                if (keep != null) File.WriteAllText(MyLibrary.IndexPath, keep); else File.Delete(MyLibrary.IndexPath);
                // Reloads so that later tests see the restored index, not the broken one still in
                // memory.
                MyLibrary.Load();
            }
        }
    }
}
