using System.Linq;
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
            var ids = new[] { 0, 1000, 2000 }.Select(x => TestHost.Box(db, new Point3d(x, 0, 0), new Point3d(x + 600, 400, 18))).ToArray();
            TestHost.Answer(string.Join(" ", ids.Select(i => i.Handle.ToString())), "Value", "X", "300", "");
            new CommandsExplodeAxis().ExplodeAxisCore(doc);

            Assert.Equal(new[] { 0.0, 1300, 2600 }, ids.Select(i => CenterX(db, i)));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var meta = ModelMeta.ReadMeta((Entity)tr.GetObject(ids[2], OpenMode.ForRead)).Value;
                Assert.True(meta.Exploded);
                Assert.Equal(300, meta.StepX);
                Assert.Equal(2300, meta.OrigPos.X);
            }
            TestHost.Close(doc);
        }
    }
}
