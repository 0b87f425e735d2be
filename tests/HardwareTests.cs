/*
 * Exercises the hardware-library services without the palette window: BlockInsertService placing
 * downloaded or local blocks with scale, base offset and letter labels, PartListService counting
 * and listing codes, PartCardService building count cards, and the letter sync that rewrites
 * labels and cards once letters change. Each test opens a document through TestHost, queues its
 * prompt answers with TestHost.Answer before the call that reads them, and reads model space back
 * with All<T>. Source writes throwaway drawing files for inserts to read, while Place and Def
 * build references directly in the open drawing. LetterAssignments is static, so the constructor
 * resets its switches before every test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Peltaren.Palette;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    /// <summary>The hardware-library tab's work beneath the window: insert with letter labels, count, cards, list and letter sync.</summary>
    [Collection("host")]
    public class HardwareTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so these static settings are restored before each
        /// one; tests that want labels turn AutoLabelEnabled on themselves, and tests in the host
        /// collection run one after another, so this shared state is never changed by two at once.
        /// </summary>
        public HardwareTests()
        {
            LetterAssignments.HookDocumentEvents();
            LetterAssignments.AutoLabelEnabled = false;
            LetterAssignments.LabelHeight = 10;
        }

        /// <summary>A drawing file holding one block per name (a 20×10 line each), as a downloaded 2D block file.</summary>
        private static string Source(params string[] blocks)
        {
            // A fresh GUID in the name keeps each call's file distinct, so a file from an earlier
            // call is never overwritten or read again.
            string path = Path.Combine(TestEnv.Root, "src-" + System.Guid.NewGuid().ToString("N") + ".dwg");
            // The (true, true) database starts with default tables and belongs to no open
            // document, so it is saved straight to disk and disposed.
            using (var db = new Database(true, true))
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Def skips names already present, so a repeated name yields one definition;
                    // with no names the file holds only the model-space line added next.
                    foreach (var n in blocks) Def(db, tr, n);
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    var l = new Line(Point3d.Origin, new Point3d(20, 10, 0));
                    ms.AppendEntity(l);
                    tr.AddNewlyCreatedDBObject(l, true);
                    tr.Commit();
                }
                db.SaveAs(path, DwgVersion.Current);
            }
            return path;
        }

        /// <summary>
        /// Returns the id of the named definition, creating it with one 20×10 line when absent; an
        /// existing definition comes back unchanged, which lets Place be called repeatedly with one
        /// name. The block table is opened for write even when the name is found, so the caller's
        /// transaction must allow writes.
        /// </summary>
        private static ObjectId Def(Database db, Transaction tr, string name)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            if (bt.Has(name)) return bt[name];
            var def = new BlockTableRecord { Name = name };
            var id = bt.Add(def);
            tr.AddNewlyCreatedDBObject(def, true);
            var l = new Line(Point3d.Origin, new Point3d(20, 10, 0));
            def.AppendEntity(l);
            tr.AddNewlyCreatedDBObject(l, true);
            return id;
        }

        /// <summary>
        /// Adds one unscaled, unrotated reference at the given point in its own committed
        /// transaction, so later transactions see it.
        /// </summary>
        private static void Place(Database db, string name, Point3d at)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var br = new BlockReference(at, Def(db, tr, name));
                ms.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                tr.Commit();
            }
        }

        /// <summary>
        /// Lists model-space entities of type T that are not erased; ToList runs inside the
        /// transaction because the objects are opened through it. Nothing is opened for write, so
        /// leaving the transaction uncommitted changes nothing.
        /// </summary>
        private static List<T> All<T>(Database db) where T : Entity
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                return ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().Where(e => !e.IsErased).ToList();
            }
        }

        [Fact]
        public void InsertingADownloadedBlockPlacesTheViewScaledWithItsLetterOnAFixedLeader()
        {
            Document doc = TestHost.Open();
            string path = Source("HG-02-2D-F", "HG-02-2D-L");
            // Labels are off from the constructor; turning them on makes Insert give HG-02 a
            // letter and place its label block.
            LetterAssignments.AutoLabelEnabled = true;
            // LeaderLenK 10 at Scale 2 puts the label 10 × 2 = 20 from the insertion point, as
            // checked below.
            var svc = new BlockInsertService { Scale = 2, LeaderMode = 2, LeaderLenK = 10 };
            TestHost.Answer("100,50");   // the drag's point

            // PaletteView.DoInsert: the decrypted cache file as a cloud source, view L
            Assert.True(svc.Insert(InsertSource.FromCloud("HG-02", "2d", "HG-02"), path, "L", false));

            var refs = All<BlockReference>(doc.Database);
            // Only the L view is placed, although the file defines both F and L.
            var part = refs.Single(r => r.Name == "HG-02-2D-L");
            Assert.Equal(new Point3d(100, 50, 0), part.Position);
            Assert.Equal(2, part.ScaleFactors.X);
            // The part goes on a layer named after its code.
            Assert.Equal("HG-02", part.Layer);
            Assert.Equal("A", LetterAssignments.Map["HG-02"]);
            var label = refs.Single(r => r.Name == "PELTAREN_LABEL_A");
            // The label sits 20 out from (100,50) along LeaderAngle.DefaultL turned into a world
            // vector about Z.
            Vector3d dir = LeaderAngle.ToWorldVector(LeaderAngle.DefaultL, Vector3d.ZAxis);
            Assert.True(label.Position.DistanceTo(new Point3d(100, 50, 0) + dir * 20) < 1e-9);
            Assert.Equal(BlockInsertService.LabelLayer, label.Layer);
            // Exactly one Line is present in model space afterwards.
            Assert.Single(All<Line>(doc.Database));
            TestHost.Close(doc);
        }

        [Fact]
        public void AnAbortedDragPlacesNothing()
        {
            Document doc = TestHost.Open();
            var svc = new BlockInsertService();
            // The abort flag is raised before Insert starts, so Insert reports false even though a
            // point is queued.
            BlockInsertService.RequestAbort();
            TestHost.Answer("5,5");
            try { Assert.False(svc.Insert(InsertSource.FromCloud("HG-03", "2d", "HG-03"), Source("HG-03-2D-F"), "F", false)); }
            finally { BlockInsertService.ClearAbort(); HostInputDrain(); }
            Assert.Empty(All<BlockReference>(doc.Database));
            TestHost.Close(doc);
        }

        /// <summary>
        /// Discards queued host input until none is pending.
        /// </summary>
        private static void HostInputDrain() { while (Autodesk.AutoCAD.HostInput.Pending) Autodesk.AutoCAD.HostInput.Next(out _); }

        [Fact]
        public void MyLibraryBaseCapturedOnTheBlockLandsOnThePickedPointAtInsert()
        {
            Document doc = TestHost.Open();
            // With no block names the file holds just the 20×10 model-space line, shown whole
            // while the base point is picked.
            string path = Source();
            var svc = new BlockInsertService { Scale = 2 };
            // MyLibBasePointCapture: the whole file shown at 0,0 at scale 2; base picked at 10,4, leader to 10,24
            TestHost.Answer("10,4", "10,24");
            var c = svc.CaptureBasePoint(InsertSource.FromLocalFile(path, null, "PELTAREN_MY_7"), 2, Point3d.Origin);
            Assert.True(c.Ok);
            // The offset is in block units: the pick (10,4) divided by the preview scale 2 gives
            // (5,2).
            Assert.True((c.LocalOffset - new Vector3d(5, 2, 0)).Length < 1e-9);
            Assert.True(c.LeaderSet);
            // The leader (0,20) points along +Y, giving 90°; its length 20 over scale 2 gives
            // LeaderLenK 10.
            Assert.Equal(90, c.LeaderDeg, 6);
            Assert.Equal(10, c.LeaderLenK, 6);
            Assert.Empty(All<BlockReference>(doc.Database));   // the shown block is taken away again

            TestHost.Answer("100,100");
            // The 5 and 2 passed here are the captured offset; at scale 2 the block is shifted
            // back by (10,4), so the captured base lands on the pick.
            Assert.True(svc.InsertFromLocalFile(path, null, "PELTAREN_MY_7", null, true, 5, 2, 0, false, 0, 0, false, false));
            var br = All<BlockReference>(doc.Database).Single();
            Assert.Equal(new Point3d(90, 96, 0), br.Position);   // base (5,2)×2 on the pick
            Assert.Equal("HARDWARE", br.Layer);
            TestHost.Close(doc);
        }

        [Fact]
        public void CountGroupsViewsOfOneCodeAndLeavesLabelsAndPluginBlocksOut()
        {
            // Base codes drop a trailing view part such as -2D-F, -3D or -F; a name with none
            // comes back whole, and label and anonymous blocks give an empty code so they are
            // never counted.
            Assert.Equal("150-S", PartListService.ExtractBaseCode("150-S-2D-F"));
            Assert.Equal("150-S", PartListService.ExtractBaseCode("150-S-3D"));
            Assert.Equal("150-S", PartListService.ExtractBaseCode("150-S-F"));
            Assert.Equal("CN-SK-15MM", PartListService.ExtractBaseCode("CN-SK-15MM"));
            Assert.Equal("", PartListService.ExtractBaseCode("PELTAREN_LABEL_A"));
            Assert.Equal("", PartListService.ExtractBaseCode("*U12"));

            Document doc = TestHost.Open();
            Database db = doc.Database;
            // Three views of 150-S, one of HG-01, a label and a PELTAREN_MY block; Place reuses
            // definitions, so each name gets one.
            foreach (var n in new[] { "150-S-2D-F", "150-S-2D-L", "150-S-3D", "HG-01-2D-F", "PELTAREN_LABEL_A", "PELTAREN_MY_3" })
                Place(db, n, Point3d.Origin);
            // ALL answers the selection prompt, selecting every placed reference.
            TestHost.Answer("ALL");
            Dictionary<string, int> counts;
            using (var tr = db.TransactionManager.StartTransaction())
                counts = new PartListService().CountInSelection(db, tr);
            // The label and the PELTAREN_MY block add no key, leaving two codes, and 150-S counts
            // each of its three views.
            Assert.Equal(2, counts.Count);
            Assert.Equal(3, counts["150-S"]);
            Assert.Equal(1, counts["HG-01"]);
            TestHost.Close(doc);
        }

        [Fact]
        public void CardCarriesTheLetterAndCountAndTheScaleJigSizesThePartByTheCursor()
        {
            Document doc = TestHost.Open();
            Database db = doc.Database;
            LetterAssignments.Map["150-S"] = "B";
            var tmpl = new PartCardService.Template();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // A template naming a block that can't be found makes EnsureTemplateBlock return
                // false; the default template succeeds.
                Assert.False(PartCardService.EnsureTemplateBlock(db, tr, new PartCardService.Template { BlockName = "NO_SUCH_CARD" }));
                Assert.True(PartCardService.EnsureTemplateBlock(db, tr, tmpl));
                // Letter B and count 4 become the two texts read back below, the count prefixed
                // with ×.
                Assert.NotNull(PartCardService.InsertCard(db, tr, tmpl, new Point3d(0, 0, 0), "B", 4, ObjectId.Null, 0));
                tr.Commit();
            }
            var card = All<BlockReference>(db).Single();
            Assert.Equal(PartCardService.DefaultBlockName, card.Name);
            var texts = All<DBText>(db).Select(t => t.TextString).ToList();
            // The order is checked too: the letter text comes before the count text in model
            // space.
            Assert.Equal(new[] { "B", "×4" }, texts);

            // DoCardCountInternal step C: the part's size follows the cursor's distance from its point
            using (var preview = new BlockReference(Point3d.Origin, card.BlockTableRecord) { ScaleFactors = new Scale3d(0.5, 0.5, 0.5) })
            {
                // The scale follows the cursor's distance from the base point divided by the
                // card's width: 90 / 60 = 1.5, replacing the starting 0.5.
                var jig = new PointScaleJig(preview, Point3d.Origin, 0.5);
                TestHost.Answer("90,0");
                Assert.Equal(PromptStatus.OK, doc.Editor.Drag(jig).Status);
                Assert.Equal(1.5, jig.CurrentScale, 6);   // 90 ÷ the 60-wide card
            }
            TestHost.Close(doc);
        }

        [Fact]
        public void ListLettersTheCodesAndLetterSyncFollowsTheNewLettersOnLabelsAndCards()
        {
            Document doc = TestHost.Open();
            Database db = doc.Database;
            // B-1 twice and A-9 once through Place; the labelled insert below adds a third B-1.
            Place(db, "B-1-2D-F", new Point3d(0, 0, 0));
            Place(db, "B-1-2D-F", new Point3d(50, 0, 0));
            Place(db, "A-9-2D-F", new Point3d(100, 0, 0));
            // a labelled insert and a card made while B-1 had the letter C
            LetterAssignments.Map["B-1"] = "C";
            LetterAssignments.AutoLabelEnabled = true;
            TestHost.Answer("0,100");
            Assert.True(new BlockInsertService().Insert(InsertSource.FromCloud("B-1", "2d", "B-1"), Source(), "F", false));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // A card made with the stale letter C and count 3.
                PartCardService.InsertCard(db, tr, new PartCardService.Template(), new Point3d(0, -100, 0), "C", 3, ObjectId.Null, 0);
                tr.Commit();
            }

            // PartListDialog: scan, letter A→Z, write back to the letter table
            var svc = new PartListService();
            List<PartListService.BlockGroup> groups;
            using (var tr = db.TransactionManager.StartTransaction())
                groups = svc.ScanModelspace(db, tr);
            // Letters follow code order: A-9 takes A and B-1 takes B, so B-1 moves from C to B.
            PartListService.AutoAssignLetters(groups);
            Assert.Equal(new[] { "A-9:A:1", "B-1:B:3" }, groups.Select(g => g.BaseCode + ":" + g.Letter + ":" + g.Quantity));
            // The sync below reads the letters from this map, so they are written back first.
            foreach (var g in groups) LetterAssignments.Map[g.BaseCode] = g.Letter;

            BlockInsertService.LetterSyncResult r;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Rewrites the label blocks and cards whose letter no longer matches the map.
                r = BlockInsertService.SyncLetterBlocksEx(db, tr);
                tr.Commit();
            }
            Assert.Null(r.Error);
            // One label block and one card are found, each changed once, two changes in all.
            Assert.Equal((1, 1, 1, 1, 2), (r.LabelBlocks, r.Cards, r.LabelChanged, r.CardChanged, r.Changed));
            Assert.Contains(All<BlockReference>(db), b => b.Name == "PELTAREN_LABEL_B");
            Assert.Contains(All<DBText>(db), t => t.TextString == "B");

            // Builds the table from the groups; its cells are read back as DBText.
            svc.InsertPartListTable(db, new Point3d(0, 300, 0), groups);
            var cells = All<DBText>(db).Select(t => t.TextString).ToList();
            Assert.Contains("A-9", cells);
            Assert.Contains("五金编码", cells);
            TestHost.Close(doc);
        }
    }
}
