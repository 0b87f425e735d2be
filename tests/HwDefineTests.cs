using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    [Collection("host")]
    public class HwDefineTests
    {
        [Fact]
        public void HoleLayoutBetweenASideAndAShelfPlacesTheRuleHoles()
        {
            var doc = TestHost.Open("HwDefine.dwg");
            var db = doc.Database;
            // The side spans x 0–18 and the shelf starts at x 18, so the shelf's end sits flush on
            // the side's inner face, 300 up.
            ObjectId side = TestHost.Box(db, new Point3d(0, 0, 0), new Point3d(18, 400, 600));
            ObjectId shelf = TestHost.Box(db, new Point3d(18, 0, 300), new Point3d(518, 400, 318));
            // The board names pick the hole rule; 侧板 × 层板 is the pair whose rule the asserts below
            // check.
            var rows = new List<DefineRowVm> { new DefineRowVm { Name = "侧板" }, new DefineRowVm { Name = "层板" } };
            rows[0].Ids.Add(side);
            rows[1].Ids.Add(shelf);
            CommandsBoardDefine.Commit(db, rows, "", null);

            CommandsHwDefine.Run(doc);          // PELTAREN_HW_DEFINE after the guard: the panel cannot open here, the command goes on
            // PELTAREN_HW_DEFINE_HOLES after the guard (the panel's button): pick two boards, then confirm
            TestHost.Answer(side.Handle.ToString(), shelf.Handle.ToString(), "Y");
            // Two holes come back here, and the model-space count below expects the same two as
            // block references.
            Assert.Equal(2, CommandsHwDefine.PlaceHoles(doc));
            HwPlanner.Plan plan = CommandsHwDefine.LastPlan;
            Assert.True(plan.Ok, HwPlanner.Report(plan));
            Assert.Same(plan.B, plan.Cam);                                    // the shelf's end meets the side
            // Along the 400 depth: 50 from the front end and 400 − 50 = 350 from the back end.
            Assert.Equal(new[] { 50.0, 350.0 }, plan.Holes.ConvertAll(h => h.At));   // 侧板 × 层板: 2 holes, 50 from each end
            int refs = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Only block references are counted and the boards are not among them, so the
                // total tracks the placed holes alone.
                foreach (ObjectId id in ms) if (tr.GetObject(id, OpenMode.ForRead) is BlockReference) refs++;
                tr.Commit();
            }
            Assert.Equal(2, refs);
            TestHost.Close(doc);
        }

        // A five-board cabinet numbered 1-5 in 板件定义, then PELTAREN_HW_DEFINE_HOLES after the guard on side 1, then bottom 3.
        internal static Document HoledCabinet(out ObjectId side, out ObjectId bottom)
        {
            var doc = TestHost.Open("Cabinet.dwg");
            // The sides take x 0–18 and 582–600, and the bottom, top and shelf fill the 564
            // between them. The shelf is 380 deep; the rest are 400.
            var boxes = new[] { (0, 0, 0, 18, 400, 700, "侧板"), (582, 0, 0, 600, 400, 700, "侧板"), (18, 0, 0, 582, 400, 18, "底板"),
                                (18, 0, 682, 582, 400, 700, "顶板"), (18, 0, 340, 582, 380, 358, "层板") };
            var rows = new List<DefineRowVm>();
            foreach (var b in boxes)
            {
                // Seq is taken before the row is added, so the rows are numbered 1 to 5 in box
                // order.
                rows.Add(new DefineRowVm { Seq = (rows.Count + 1).ToString(), Name = b.Item7 });
                rows[rows.Count - 1].Ids.Add(TestHost.Box(doc.Database, new Point3d(b.Item1, b.Item2, b.Item3), new Point3d(b.Item4, b.Item5, b.Item6)));
            }
            CommandsBoardDefine.Commit(doc.Database, rows, "", null);
            side = rows[0].Ids[0];
            bottom = rows[2].Ids[0];
            // The handles answer the prompts in order: first pick, second pick, then the
            // confirmation.
            TestHost.Answer(side.Handle.ToString(), bottom.Handle.ToString(), "Y");
            Assert.Equal(2, CommandsHwDefine.PlaceHoles(doc));
            return doc;
        }

        [Fact]
        public void HoleLayoutOnASideAndTheBottomDrillsRodAndCamIntoTheBottomAndTheShortHoleIntoTheSide()
        {
            Document doc = HoledCabinet(out ObjectId side, out ObjectId bottom);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                Extents3d s = ((Entity)tr.GetObject(side, OpenMode.ForRead)).GeometricExtents, b = ((Entity)tr.GetObject(bottom, OpenMode.ForRead)).GeometricExtents;
                // Containment with 1e-6 of slack, so a hole flush with a board face still counts
                // as inside that board.
                System.Func<Extents3d, Extents3d, bool> within = (e, box) => e.MinPoint.X >= box.MinPoint.X - 1e-6 && e.MinPoint.Y >= box.MinPoint.Y - 1e-6
                    && e.MinPoint.Z >= box.MinPoint.Z - 1e-6 && e.MaxPoint.X <= box.MaxPoint.X + 1e-6 && e.MaxPoint.Y <= box.MaxPoint.Y + 1e-6 && e.MaxPoint.Z <= box.MaxPoint.Z + 1e-6;
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead))
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is BlockReference br)) continue;
                    var c = new DBObjectCollection();
                    br.Explode(c);
                    // Cast throws if an exploded reference holds anything but 3D solids.
                    var pieces = c.Cast<Solid3d>().Select(x => x.GeometricExtents).ToList();
                    // Single: exactly one piece of each reference lies in the side.
                    Extents3d inSide = pieces.Single(e => within(e, s));
                    // 10 of the side's 18 along X.
                    Assert.Equal(10, inSide.MaxPoint.X - inSide.MinPoint.X, 6);      // the rod's install hole, 10 into the side
                    Assert.Equal(2, pieces.Count(e => within(e, b)));                // the 33 rod hole and the Ø15 cam
                }
                tr.Commit();
            }
            TestHost.Close(doc);
        }
    }
}
