using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    /// <summary>Job 35: PELTAREN_3D_STEP's worker after the guard (-3 generates a step) and the panel's reorder action.</summary>
    [Collection("host")]
    public class StepTests
    {
        // A box numbered as 板件定义 writes it.
        static ObjectId Board(Database db, string seq, Point3d a, Point3d b)
        {
            ObjectId id = TestHost.Box(db, a, b);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForWrite);
                if (!rat.Has(CommandsBoardDefine.AppName))
                {
                    var rec = new RegAppTableRecord { Name = CommandsBoardDefine.AppName };
                    rat.Add(rec);
                    tr.AddNewlyCreatedDBObject(rec, true);
                }
                ((Entity)tr.GetObject(id, OpenMode.ForWrite)).XData = new ResultBuffer(new TypedValue(1001, CommandsBoardDefine.AppName),
                    new TypedValue(1000, "SEQ"), new TypedValue(1000, seq), new TypedValue(1000, "NAME"), new TypedValue(1000, "侧板"));
                tr.Commit();
            }
            return id;
        }

        // Products on PELTAREN_STEP: solids by step number, with the source board's handle.
        static List<(int No, string Src, Extents3d Ext)> Copies(Database db)
        {
            var list = new List<(int, string, Extents3d)>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    var s = tr.GetObject(id, OpenMode.ForRead) as Solid3d;
                    if (s == null || s.Layer != StepAssembly.StepLayer) continue;
                    HwBackfill.TryReadSeg(s, StepAssembly.SrcApp, out string src);
                    list.Add((System.Convert.ToInt32(s.GetXDataForApplication("PELTAREN_STEPNO").AsArray()[1].Value), src, s.GeometricExtents));
                }
                tr.Commit();
            }
            return list.OrderBy(c => c.Item3.MinPoint.X).ToList();
        }

        static (Document, ObjectId, ObjectId) Cabinet()
        {
            Document doc = TestHost.Open("Step.dwg");
            ObjectId side = Board(doc.Database, "1", new Point3d(0, 0, 0), new Point3d(18, 400, 700));
            ObjectId bottom = Board(doc.Database, "2", new Point3d(18, 0, 0), new Point3d(582, 400, 18));   // end face on the side
            return (doc, side, bottom);
        }

        [Fact]
        public void GenerateCopiesTheTouchingBoardsApartBesideTheModel()
        {
            var (doc, side, bottom) = Cabinet();
            TestHost.Answer("-3", "1 2");
            CommandsStep.Run(doc);

            var c = Copies(doc.Database);
            Assert.Equal(2, c.Count);
            Assert.All(c, x => Assert.Equal(1, x.No));
            Assert.Equal(new[] { side.Handle.ToString(), bottom.Handle.ToString() }, c.Select(x => x.Src));
            // the pair moves apart by the separation along the contact normal, then the group lands one first-step gap right of the model
            Assert.Equal(StepAssembly.DefaultSep(0), c[1].Ext.MinPoint.X - c[0].Ext.MaxPoint.X, 6);
            Assert.Equal(582 + StepAssembly.StepHwFirstGapMm(0), c[0].Ext.MinPoint.X, 6);
            Assert.Equal(0, c[0].Ext.MinPoint.Y, 6);
            var mark = StepAssembly.ScanStepsOnDrawing(doc.Database).Single();
            Assert.Equal(1, mark.No);
            Assert.Equal("01+02", mark.KeysText);

            TestHost.Answer("-3", "7");                      // no such board: nothing is drawn
            CommandsStep.Run(doc);
            Assert.Equal(2, Copies(doc.Database).Count);
            TestHost.Close(doc);
        }

        [Fact]
        public void MovingAStepSwapsItsProductsIntoTheOtherSlotAndRenumbersTheTable()
        {
            var (doc, side, bottom) = Cabinet();
            TestHost.Answer("-3", "1", "-3", "2");
            CommandsStep.Run(doc);
            CommandsStep.Run(doc);
            var before = Copies(doc.Database);
            Assert.Equal(new[] { 1, 2 }, before.Select(x => x.No));

            string text;
            bool ok;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                text = StepAssembly.MoveStepTo(doc.Database, tr, 2, 1, out ok);     // the panel's ↑ on the second row
                tr.Commit();
            }
            Assert.True(ok, text);
            var after = Copies(doc.Database);
            Assert.Equal(new[] { 1, 2 }, after.Select(x => x.No));
            Assert.Equal(bottom.Handle.ToString(), after[0].Src);                   // board 2 now sits in step 1's slot
            Assert.Equal((before[0].Ext.MinPoint.X + before[0].Ext.MaxPoint.X) / 2, (after[0].Ext.MinPoint.X + after[0].Ext.MaxPoint.X) / 2, 6);
            Assert.Equal(new[] { "02", "01" }, StepAssembly.ScanStepsOnDrawing(doc.Database).Select(m => m.KeysText));
            var plan = StepPlan.LoadStandalone(doc.Database);
            Assert.Equal(new[] { "02", "01" }, plan.Steps.Select(s => s.KeysText));
            TestHost.Close(doc);
        }

        [Fact]
        public void HardwareComesFromTheHoleBlocksAndAfterCuttingFromTheHoleListsAlike()
        {
            var drawn = new List<List<(int, string, Extents3d)>>();
            foreach (bool cut in new[] { false, true })
            {
                Document doc = HwDefineTests.HoledCabinet(out _, out _);
                TestHost.Answer("ALL");
                if (cut) new Commands3D().BatchCutHolesCore(doc);
                TestHost.Answer("-3", "1 3");
                string said = TestHost.Output(() => CommandsStep.Run(doc));
                Assert.Contains("本步备好：杆 2 根、锁扣 2 个", said);   // one rod and one cam per Minifix hole pair
                if (!cut) Assert.Contains("按「杆安装孔那一侧」判到 2 条", said);   // the blocks pair by the install-hole side
                Assert.Contains("锁扣 cos=1.000", said);              // the cam faces along its own board's thickness
                Assert.Contains("实际位置与出厂公式的偏差 0.00 mm", said);  // and sits at the cam mouth
                drawn.Add(Copies(doc.Database));
                TestHost.Close(doc);
            }
            // from the hole lists the rods and cams land exactly where the blocks put them
            Assert.Equal(drawn[0].Select(c => c.Item3.ToString()), drawn[1].Select(c => c.Item3.ToString()));
        }
    }
}
