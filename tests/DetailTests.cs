/*
 * Checks the detail command on a circle of radius 10 at the origin and a line crossing it from
 * x=-30 to 30. The queued answers pick the circle, give a scale and a drop point; the test then
 * reads model space and the new block definition to check clipping, scaling, frame, label and
 * leader. A second test cancels the placement and expects the drawing unchanged, block table
 * included.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    [Collection("host")]
    public class DetailTests
    {
        /// <summary>
        /// Each entity gets its own committed transaction, so it is in the database before the
        /// command runs and the returned id stays valid afterwards.
        /// </summary>
        static ObjectId Add(Database db, Entity e)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var id = ms.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                tr.Commit();
                return id;
            }
        }

        static string HandleOf(ObjectId id) => id.Handle.ToString();

        [Fact]
        public void DetailEnlargesTheCircleContentIntoABlockWithDashedFrameAndLeader()
        {
            var doc = TestHost.Open("Detail.dwg");
            var db = doc.Database;
            var circle = Add(db, new Circle(Point3d.Origin, Vector3d.ZAxis, 10));
            Add(db, new Line(new Point3d(-30, 0, 0), new Point3d(30, 0, 0)));
            var ds = DetailSettings.Load();
            // Both dashed options are switched on for this run and set back to false in finally
            // whatever the outcome.
            ds.FrameDashed = true; ds.DashedLead = true;
            try
            {
                // the circle, scale 2, then the jig's drop point
                TestHost.Answer(HandleOf(circle), "2", "100,0");
                DetailCommands.Run(doc);
            }
            finally { ds.FrameDashed = false; ds.DashedLead = false; }

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                var ents = ms.Cast<ObjectId>().Select(i => (Entity)tr.GetObject(i, OpenMode.ForRead)).ToList();
                var br = ents.OfType<BlockReference>().Single();
                Assert.Equal("PELTAREN_DETAIL", br.Layer);
                // The block's horizontal centre lands on the drop point x=100.
                Assert.Equal(100, (br.GeometricExtents.MinPoint.X + br.GeometricExtents.MaxPoint.X) / 2, 6);
                var def = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                var inside = def.Cast<ObjectId>().Select(i => (Entity)tr.GetObject(i, OpenMode.ForRead)).ToList();
                // the line is cut at the circle (-10..10) and doubled about the centre
                var cut = inside.OfType<Line>().Single();
                // Clipped to -10..10 the line is 20 long, and scale 2 makes it 40.
                Assert.Equal(40, cut.Length, 6);
                var frame = inside.OfType<Circle>().Single();
                // The frame radius is the circle's 10 times the scale 2.
                Assert.Equal(20, frame.Radius, 6);
                Assert.Equal("DASHED", frame.Linetype);
                Assert.Equal("2×", inside.OfType<DBText>().Single().TextString);
                // the leader runs from the region's edge to the detail's edge, dashed too
                var lead = ents.OfType<Line>().Single(l => l.Layer == "PELTAREN_DETAIL");
                // From (10,0), the circle's right edge, to (80,0), the drop point 100 less the
                // scaled radius 20.
                Assert.Equal(new Point3d(10, 0, 0), lead.StartPoint);
                Assert.Equal(new Point3d(80, 0, 0), lead.EndPoint);
                Assert.Equal("DASHED", lead.Linetype);
                tr.Commit();
            }
            TestHost.Close(doc);
        }

        [Fact]
        public void CancellingThePlacementLeavesTheDrawingAsItWas()
        {
            var doc = TestHost.Open("DetailCancel.dwg");
            var db = doc.Database;
            var circle = Add(db, new Circle(Point3d.Origin, Vector3d.ZAxis, 10));
            Add(db, new Line(new Point3d(-30, 0, 0), new Point3d(30, 0, 0)));
            // The empty answer accepts the scale prompt's default; *cancel* aborts the placement.
            TestHost.Answer(HandleOf(circle), "", "*cancel*");
            DetailCommands.Run(doc);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Only the circle and the line remain.
                Assert.Equal(2, ms.Cast<ObjectId>().Count());
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                Assert.Equal(2, bt.Cast<ObjectId>().Count());   // model and paper space only
                tr.Commit();
            }
            TestHost.Close(doc);
        }
    }
}
