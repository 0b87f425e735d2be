/*
 * Tests for the three-view, re-dimension, mark-listing and preview commands. Each test builds a
 * fresh drawing of panel-coded boxes, queues prompt answers with TestHost.Answer, then calls a
 * command's Core method and checks the result. Results are checked by counting or measuring
 * model-space entities by layer, or by reading the group snapshots that ViewMarker stores. The
 * queued answers and LayoutManager.Current.CurrentLayout are shared host state, so answers must be
 * queued before the Core call, and the "host" collection runs these tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    /// <summary>Job 26: three views with marks, dimensions and frames; re-dimension; print marks; live preview.</summary>
    [Collection("host")]
    public class ViewsFlatTests
    {
        // Two boards with panel codes (their identity in the marks): 600×18×720 and 18×400×720.
        static Document NewDrawing(out ObjectId a, out ObjectId b)
        {
            // Box takes opposite corners, so board a spans 600 in X, 18 in Y and 720 in Z, and
            // board b spans 18 in X and 400 in Y; both start at the origin.
            var doc = TestHost.Open();
            a = TestHost.Box(doc.Database, new Point3d(0, 0, 0), new Point3d(600, 18, 720));
            b = TestHost.Box(doc.Database, new Point3d(0, 0, 0), new Point3d(18, 400, 720));
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The registration and both panel codes go through one transaction, and the codes
                // become visible to later reads only once it commits.
                ModelMeta.EnsureRegApp(doc.Database, tr);
                ModelMeta.WriteMeta((Entity)tr.GetObject(a, OpenMode.ForWrite), new ModelMeta.PanelMeta { PanelCode = "A1" });
                ModelMeta.WriteMeta((Entity)tr.GetObject(b, OpenMode.ForWrite), new ModelMeta.PanelMeta { PanelCode = "B1" });
                tr.Commit();
            }
            return doc;
        }

        // One board, main view picked as F, placed where it was drawn.
        static CommandsViewsFlat ThreeViews(Document doc, ObjectId board)
        {
            // The current layout is set to Layout1 because in Model the command only reports that
            // it is in Model space, as the first test checks.
            var cmd = new CommandsViewsFlat();
            LayoutManager.Current.CurrentLayout = "Layout1";
            // The answers are consumed in prompt order: the board's handle as the selection, F as
            // the main view, and an empty line to accept the placement.
            TestHost.Answer(board.Handle.ToString(), "F", "");
            cmd.ThreeViewsCore(doc);
            return cmd;
        }

        /// <summary>
        /// The caller owns the transaction; every model-space entity is opened for read and kept
        /// only if its layer name matches exactly.
        /// </summary>
        static List<Entity> OnLayer(Database db, Transaction tr, string layer) =>
            ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                .Cast<ObjectId>().Select(i => (Entity)tr.GetObject(i, OpenMode.ForRead)).Where(e => e.Layer == layer).ToList();

        /// <summary>
        /// Count opens and commits its own transaction, so it must not be called while another
        /// transaction on the same database is open.
        /// </summary>
        static int Count(Database db, string layer)
        {
            using (var tr = db.TransactionManager.StartTransaction()) { int n = OnLayer(db, tr, layer).Count; tr.Commit(); return n; }
        }

        [Fact]
        public void ThreeViewsRunOnlyInALayoutAndRecordWhereEachViewLies()
        {
            var doc = NewDrawing(out ObjectId board, out _);
            Database db = doc.Database;
            LayoutManager.Current.CurrentLayout = "Model";
            // No answers are queued here; the test only checks the message written while the
            // current layout is Model.
            Assert.Contains("当前在 Model 空间", TestHost.Output(() => new CommandsViewsFlat().ThreeViewsCore(doc)));

            ThreeViews(doc, board);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Single also asserts that exactly one view group exists after one board.
                ViewMarker.GroupSnap g = ViewMarker.Load(db, tr, ViewMarker.ListGroups(db, tr).Single());
                Assert.Equal(new[] { "前视", "左视", "右视", "俯视", "仰视", "后视", "西南等轴测" }, g.Views.Select(v => v.Name));
                var front = g.Views[0];
                // first angle: the left view sits right of the front view, the top view below it
                Assert.True(g.Views[1].OffX > front.OffX && g.Views[2].OffX < front.OffX && g.Views[3].OffY < front.OffY);
                // the record maps the board's corners onto the drawn outline of the front view
                var blocks = ViewMarker.CollectTaggedBlocks(db, tr, g.Group).Select(i => (Entity)tr.GetObject(i, OpenMode.ForRead)).ToList();
                // Block keys have the form group number, a bar, then the view name, so G1|前视 is
                // group 1's front view.
                Extents3d ext = blocks.Single(e => ViewMarker.ReadBlockKey(e) == "G1|前视").GeometricExtents;
                // Corners (0,0,0) and (600,0,720) lie on the board's front face y=0, so their
                // projections should match the drawn outline's extents to three decimals.
                Point2d lo = front.Project(new Point3d(0, 0, 0)), hi = front.Project(new Point3d(600, 0, 720));
                Assert.Equal(ext.MinPoint.X, lo.X, 3); Assert.Equal(ext.MinPoint.Y, lo.Y, 3);
                Assert.Equal(ext.MaxPoint.X, hi.X, 3); Assert.Equal(ext.MaxPoint.Y, hi.Y, 3);
                // a box hides nothing face-on: hidden lines only in the iso view
                Assert.All(blocks.Where(e => e.Layer == "PH-3VIEWS"), e => Assert.Equal("G1|西南等轴测", ViewMarker.ReadBlockKey(e)));
                tr.Commit();
            }
            // Only lower bounds are checked: at least 14 dimensions and some info entities.
            Assert.True(Count(db, "LORVITOR_DIM") >= 14 && Count(db, "LORVITOR_INFO") > 0);
        }

        [Fact]
        public void ForOneBoardOnlyTheMainViewAndFacesWithHoleOpeningsAreDrawn()
        {
            var doc = NewDrawing(out ObjectId board, out _);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var drill = new Solid3d();
                drill.CreateFrustum(24, 4, 4, 4);   // Φ8, 12 deep from the top face
                // The frustum's centre sits on the top face at mid-thickness (y=9 of 18), so half
                // its height of 24 cuts into the board.
                drill.TransformBy(Matrix3d.Displacement(new Vector3d(300, 9, 720)));
                ((Solid3d)tr.GetObject(board, OpenMode.ForWrite)).BooleanOperation(BooleanOperationType.BoolSubtract, drill);
                tr.Commit();
            }
            ThreeViews(doc, board);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // With one drilled board the group holds only front, top and iso; group 1 is read
                // directly because it is the only group.
                Assert.Equal(new[] { "前视", "俯视", "西南等轴测" }, ViewMarker.Load(doc.Database, tr, 1).Views.Select(v => v.Name));
                tr.Commit();
            }
        }

        [Fact]
        public void EachBoardGetsItsOwnGroupAndAFrameThatKeepsClearOfTheNext()
        {
            var doc = NewDrawing(out ObjectId a, out ObjectId b);
            Database db = doc.Database;
            LayoutManager.Current.CurrentLayout = "Layout1";
            // Both handles go in one answer, separated by a space, with B as the main view for
            // both boards.
            TestHost.Answer(a.Handle.ToString() + " " + b.Handle.ToString(), "B", "");
            new CommandsViewsFlat().ThreeViewsCore(doc);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Groups are numbered from 1 in the order the boards were given.
                Assert.Equal(new[] { 1, 2 }, ViewMarker.ListGroups(db, tr));
                var polys = OnLayer(db, tr, "LORVITOR_FRAME").OfType<Polyline>().Select(p => p.GeometricExtents).ToList();
                // The extents of all of a group's tagged blocks are merged, and the widest frame
                // polyline enclosing them is taken as that group's frame.
                Func<int, Extents3d> frameOf = g =>
                {
                    Extents3d v = ViewMarker.CollectTaggedBlocks(db, tr, g).Select(i => ((Entity)tr.GetObject(i, OpenMode.ForRead)).GeometricExtents)
                        .Aggregate((x, y) => { x.AddExtents(y); return x; });
                    return polys.Where(f => f.MinPoint.X <= v.MinPoint.X && f.MaxPoint.X >= v.MaxPoint.X && f.MinPoint.Y <= v.MinPoint.Y && f.MaxPoint.Y >= v.MaxPoint.Y)
                        .OrderBy(f => f.MaxPoint.X - f.MinPoint.X).Last();
                };
                // Group 1's frame must end strictly left of where group 2's frame begins.
                Assert.True(frameOf(1).MaxPoint.X < frameOf(2).MinPoint.X);
                Assert.Contains(OnLayer(db, tr, "LORVITOR_INFO").OfType<DBText>(), t => t.TextString == "视图");
                tr.Commit();
            }
        }

        [Fact]
        public void DimRedrawsTheLastGroupAndWithoutMarksOnlyTheOutline()
        {
            var doc = NewDrawing(out ObjectId board, out ObjectId other);
            Database db = doc.Database;
            var cmd = ThreeViews(doc, board);
            int dims = Count(db, "LORVITOR_DIM");
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Only the dimensions are erased; the view blocks and the group record stay, so
                // the re-dimension has marks to work from.
                foreach (Entity e in OnLayer(db, tr, "LORVITOR_DIM")) { e.UpgradeOpen(); e.Erase(); }
                tr.Commit();
            }
            // The empty answer accepts the default group, which the test name gives as the last
            // one.
            TestHost.Answer("");
            cmd.AutoDimCore(doc);
            // Re-dimensioning must restore exactly as many dimensions as the first run made.
            Assert.Equal(dims, Count(db, "LORVITOR_DIM"));

            var bare = TestHost.Open();
            // A bare box in a new drawing has no view marks, so AutoDim can only dimension its
            // outline, giving two dimensions.
            ObjectId box = TestHost.Box(bare.Database, new Point3d(0, 0, 0), new Point3d(500, 300, 18));
            TestHost.Answer(box.Handle.ToString());
            new CommandsViewsFlat().AutoDimCore(bare);
            Assert.Equal(2, Count(bare.Database, "LORVITOR_DIM"));
        }

        [Fact]
        public void DimOnSeveralGroupsKeepsTheOtherGroupsAnnotationsAndFrames()
        {
            var doc = NewDrawing(out ObjectId a, out ObjectId b);
            Database db = doc.Database;
            LayoutManager.Current.CurrentLayout = "Layout1";
            TestHost.Answer(a.Handle.ToString() + " " + b.Handle.ToString(), "B", "");
            var cmd = new CommandsViewsFlat();
            cmd.ThreeViewsCore(doc);
            // Both counts are taken over both groups together, so a change to either group's
            // dimensions or frames shows up.
            int dims = Count(db, "LORVITOR_DIM"), frames = Count(db, "LORVITOR_FRAME");
            TestHost.Answer("");
            cmd.AutoDimCore(doc);
            Assert.Equal(frames, Count(db, "LORVITOR_FRAME"));
            Assert.Equal(dims, Count(db, "LORVITOR_DIM"));
        }

        [Fact]
        public void OutlineDimensionClearsTheStaggeredTierOfAHoleChainAndHolesAreNotReportedMissing()
        {
            var doc = NewDrawing(out ObjectId board, out _);
            Database db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Holes at 32 and 48 are only 16 apart, which gives the chain close neighbours;
                // 300 and 568 complete it along the 600 side.
                foreach (double x in new[] { 32.0, 48.0, 300.0, 568.0 })
                {
                    var drill = new Solid3d();
                    drill.CreateFrustum(24, 4, 4, 4);   // Φ8, 12 deep from the top face
                    drill.TransformBy(Matrix3d.Displacement(new Vector3d(x, 9, 720)));
                    ((Solid3d)tr.GetObject(board, OpenMode.ForWrite)).BooleanOperation(BooleanOperationType.BoolSubtract, drill);
                }
                tr.Commit();
            }
            ThreeViews(doc, board);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (Entity e in OnLayer(db, tr, "LORVITOR_DIM")) { e.UpgradeOpen(); e.Erase(); }
                // The group's dimensions are redrawn directly on group 1, inside this test's own
                // transaction, after erasing the ones the command made.
                ViewDim.DimResult res = ViewDim.Annotate(db, tr, ViewMarker.Load(db, tr, 1), 0, null, false);
                Assert.DoesNotContain("没进任何视图", res.Summary());
                // Vertical dimensions are picked by a rotation of π/2 within 1e-9.
                var vert = OnLayer(db, tr, "LORVITOR_DIM").OfType<RotatedDimension>().Where(d => Math.Abs(d.Rotation - Math.PI / 2) < 1e-9).ToList();
                // the chain along the board's 600 side is staggered: the outline dimension keeps clear of its outer tier's text
                var chain = vert.Where(d => string.IsNullOrEmpty(d.DimensionText)).ToList();
                Assert.True(chain.Select(d => d.DimLinePoint.X).Distinct().Count() > 1);
                double anchor = chain[0].XLine1Point.X;
                // Of the 600 dimensions, the one nearest the chain's first extension line is
                // taken, so it is the outline on the same side as the chain.
                RotatedDimension outline = vert.Where(d => d.DimensionText == "600").OrderBy(d => Math.Abs(d.XLine1Point.X - anchor)).First();
                // Dimension lines on this side lie at smaller X, so the outline must sit at least
                // (TextEscapeK + InnerClearK) × TextH below the chain's lowest tier.
                Assert.True(outline.DimLinePoint.X <= chain.Min(d => d.DimLinePoint.X) - (ViewDim.TextEscapeK + ViewDim.InnerClearK) * res.TextH + 1e-6);
                tr.Commit();
            }
        }

        [Fact]
        public void MarksListEachViewAndItsTaggedBlocks()
        {
            var doc = NewDrawing(out ObjectId board, out _);
            // Before any views exist the command reports that there are no marks.
            Assert.Contains("没有任何三视图标记", TestHost.Output(() => new CommandsViewsFlat().ShowMarksCore(doc)));
            var cmd = ThreeViews(doc, board);
            string s = TestHost.Output(() => cmd.ShowMarksCore(doc));
            // The left view's direction is printed to two decimals, here along +X.
            Assert.Contains("[左视] 方向 1.00,0.00,0.00", s);
            Assert.Contains("G1|前视 → 1 块", s);
        }

        [Fact]
        public void PreviewRedrawsOnlyTheDimensionsAndStopsWithoutALicence()
        {
            var doc = NewDrawing(out ObjectId board, out _);
            ThreeViews(doc, board);
            // The settings are changed only for the redraw and restored in finally, so a failed
            // assertion cannot carry the zero text height into later tests.
            var s = ViewsFlatSettings.Load();
            double paper = s.DimTextPaperMM;
            s.DimTextPaperMM = 0;
            int dims = Count(doc.Database, "LORVITOR_DIM");
            try
            {
                // Redrawing must succeed, say it worked from the in-memory snapshot, and leave the
                // dimension count unchanged.
                Assert.True(CommandsViewsFlat.RedrawDimsCore(doc, out string detail));
                Assert.Contains("内存快照", detail);
                Assert.Equal(dims, Count(doc.Database, "LORVITOR_DIM"));
            }
            finally { s.DimTextPaperMM = paper; }

            string seen = null;
            // The handler records the last status message and is detached straight after RunNow,
            // so it cannot outlive this test.
            Action<string> h = x => seen = x;
            DimPreview.StatusChanged += h;
            DimPreview.RunNow();
            DimPreview.StatusChanged -= h;
            // The preview stops with a licence-expired status and must not change any dimensions.
            Assert.Contains("授权已到期", seen);
            Assert.Equal(dims, Count(doc.Database, "LORVITOR_DIM"));
        }
    }
}
