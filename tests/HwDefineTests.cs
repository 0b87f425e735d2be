using System.Collections.Generic;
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
            ObjectId side = TestHost.Box(db, new Point3d(0, 0, 0), new Point3d(18, 400, 600));
            ObjectId shelf = TestHost.Box(db, new Point3d(18, 0, 300), new Point3d(518, 400, 318));
            var rows = new List<DefineRowVm> { new DefineRowVm { Name = "侧板" }, new DefineRowVm { Name = "层板" } };
            rows[0].Ids.Add(side);
            rows[1].Ids.Add(shelf);
            CommandsBoardDefine.Commit(db, rows, "", null);

            CommandsHwDefine.Run(doc);          // PELTAREN_HW_DEFINE after the guard: the panel cannot open here, the command goes on
            // PELTAREN_HW_DEFINE_HOLES after the guard (the panel's button): pick two boards, then confirm
            TestHost.Answer(side.Handle.ToString(), shelf.Handle.ToString(), "Y");
            Assert.Equal(2, CommandsHwDefine.PlaceHoles(doc));
            HwPlanner.Plan plan = CommandsHwDefine.LastPlan;
            Assert.True(plan.Ok, HwPlanner.Report(plan));
            Assert.Same(plan.B, plan.Cam);                                    // the shelf's end meets the side
            Assert.Equal(new[] { 50.0, 350.0 }, plan.Holes.ConvertAll(h => h.At));   // 侧板 × 层板: 2 holes, 50 from each end
            int refs = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms) if (tr.GetObject(id, OpenMode.ForRead) is BlockReference) refs++;
                tr.Commit();
            }
            Assert.Equal(2, refs);
            TestHost.Close(doc);
        }
    }
}
