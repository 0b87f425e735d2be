/*
 * Checks the explode-axis command and the metadata it records on panels. One test explodes three
 * boxes along X and reads the recorded step and original position back; the other writes metadata
 * under a German culture and reads it back, so number formatting must not depend on the thread's
 * culture.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    [Collection("host")]
    public class DrawingViewsTests
    {
        /// <summary>
        /// Returns the midpoint of an entity's X extents; the transaction is only read from and is
        /// never committed.
        /// </summary>
        static double CenterX(Database db, ObjectId id)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var e = ((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents;
                return (e.MinPoint.X + e.MaxPoint.X) / 2;
            }
        }

        // Job 25: three panels on three X levels; a typed X step of 300 moves them -300, 0, +300 and records it.
        [Fact]
        public void ExplodeAxisMovesEachLevelByItsStep()
        {
            Document doc = TestHost.Open();
            TestHost.Activate(doc);
            Database db = doc.Database;
            // Boxes 600 wide starting at x 0, 1000 and 2000 have centres 300, 1300 and 2300.
            var ids = new[] { 0, 1000, 2000 }.Select(x => TestHost.Box(db, new Point3d(x, 0, 0), new Point3d(x + 600, 400, 18))).ToArray();
            // All handles go in one selection answer, then the Value option, axis X, step 300, and
            // Enter to finish.
            TestHost.Answer(string.Join(" ", ids.Select(i => i.Handle.ToString())), "Value", "X", "300", "");
            new CommandsExplodeAxis().ExplodeAxisCore(doc);

            // 300-300=0, 1300 unchanged, 2300+300=2600: the middle level stays put.
            Assert.Equal(new[] { 0.0, 1300, 2600 }, ids.Select(i => CenterX(db, i)));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var meta = ModelMeta.ReadMeta((Entity)tr.GetObject(ids[2], OpenMode.ForRead)).Value;
                Assert.True(meta.Exploded);
                Assert.Equal(300, meta.StepX);
                // OrigPos holds the third box's centre from before the move.
                Assert.Equal(2300, meta.OrigPos.X);
            }
            TestHost.Close(doc);
        }

        // Job 25's record read back on a machine whose culture writes a comma as the decimal sign.
        [Fact]
        public void ExplodeRecordKeepsFractionsUnderACommaDecimalCulture()
        {
            Document doc = TestHost.Open();
            Database db = doc.Database;
            ObjectId id = TestHost.Box(db, new Point3d(0, 0, 0), new Point3d(600, 400, 18));
            CultureInfo old = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 12.5 as 12,5, so reading back exact fractions shows the metadata is
            // written and parsed independently of the culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The registered application must exist before extended data naming it is
                    // written.
                    ModelMeta.EnsureRegApp(db, tr);
                    ModelMeta.WriteMeta((Entity)tr.GetObject(id, OpenMode.ForWrite), new ModelMeta.PanelMeta
                        { Exploded = true, ExplodeVec = new Vector3d(0.5, 0, 1), OrigPos = new Point3d(2300.5, 0, 9), StepX = 12.5 });
                    tr.Commit();
                }
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var meta = ModelMeta.ReadMeta((Entity)tr.GetObject(id, OpenMode.ForRead)).Value;
                    Assert.Equal(new Vector3d(0.5, 0, 1), meta.ExplodeVec);
                    Assert.Equal(new Point3d(2300.5, 0, 9), meta.OrigPos);
                    Assert.Equal(12.5, meta.StepX);
                }
            }
            finally { Thread.CurrentThread.CurrentCulture = old; }
            TestHost.Close(doc);
        }
    }
}
