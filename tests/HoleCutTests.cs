/*
 * Runs the 3D commands' core workers for flipping, batch hole cutting, slot probing and inset
 * boards on box solids built in a drawing opened through TestHost, checking both the printed
 * report and the resulting volumes or hole and slot manifests. Each test queues its prompt answers
 * with TestHost.Answer, captures output with TestHost.Output, and reads solids back through Read.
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
    /// <summary>Jobs 21 and 32-34: flipping, batch hole cutting, the slot probe and the inset board, from the workers
    /// right after their guard, on boxes in a stand-in drawing.</summary>
    [Collection("host")]
    public class HoleCutTests
    {
        /// <summary>
        /// Opens the solid read-only in its own transaction, applies f and commits; f must copy out
        /// what it needs, since the solid is opened only through this transaction.
        /// </summary>
        static T Read<T>(Database db, ObjectId id, Func<Solid3d, T> f)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                T r = f((Solid3d)tr.GetObject(id, OpenMode.ForRead));
                tr.Commit();
                return r;
            }
        }

        [Fact]
        public void CutSubtractsHoleBlocksFromEachBoardTheyEnterAndListsTheHoles()
        {
            Document doc = TestHost.Open("Cut.dwg");
            Database db = doc.Database;
            // Board a fills z 0..18 and board b sits on it in z 18..36, the two sharing the face z
            // = 18.
            ObjectId a = TestHost.Box(db, new Point3d(0, 0, 0), new Point3d(600, 400, 18));
            ObjectId b = TestHost.Box(db, new Point3d(0, 0, 18), new Point3d(600, 400, 36));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // a through hole and a blind one in the lower board, a wood plug across the joint into both
                HoleLibrary.InsertHole(db, tr, HoleLibrary.EnsureHoleBlock(db, tr, 8, true, 18), new Point3d(100, 100, 18), -Vector3d.ZAxis, default(Vector3d));
                HoleLibrary.InsertHole(db, tr, HoleLibrary.EnsureHoleBlock(db, tr, 5, false, 12), new Point3d(200, 100, 0), Vector3d.ZAxis, default(Vector3d));
                HoleLibrary.InsertHole(db, tr, HoleLibrary.EnsureHoleBlockWp(db, tr, 8, 10, 15), new Point3d(300, 200, 18), Vector3d.ZAxis, default(Vector3d));
                tr.Commit();
            }
            // ALL selects both boards and the three hole blocks.
            TestHost.Answer("ALL");
            string said = TestHost.Output(() => new Commands3D().BatchCutHolesCore(doc));

            // The plug counts once for each board it enters, so three blocks report four holes.
            Assert.Contains("识别板件 2 块、孔 4 个", said);
            Assert.Contains("全部孔已消耗", said);
            double full = 600 * 400 * 18;
            // Each hole removes π × radius² × length: 4² × 18, 2.5² × 12 and 4² × 10 from a, 4² ×
            // 15 from b.
            Assert.Equal(full - Math.PI * (16 * 18 + 6.25 * 12 + 16 * 10), Read(db, a, s => s.MassProperties.Volume), 3);
            Assert.Equal(full - Math.PI * 16 * 15, Read(db, b, s => s.MassProperties.Volume), 3);
            // Sorted by X the holes come in insert order at x 100, 200 and 300; the through hole
            // records depth 0.
            var la = Read(db, a, ShopDrawing.ExtractHolesFromManifest).OrderBy(h => h.Center.X).ToList();
            Assert.Equal(new[] { (8.0, true, 0.0), (5.0, false, 12.0), (8.0, false, 10.0) }, la.Select(h => (Math.Round(h.OpenDia, 6), h.Through, Math.Round(h.Depth, 6))));
            Assert.Equal((200.0, 100.0, 1.0), (la[1].Center.X, la[1].Center.Y, Math.Abs(la[1].Axis.Z)));
            var lb = Read(db, b, ShopDrawing.ExtractHolesFromManifest).Single();
            Assert.Equal((8.0, 15.0, 300.0, 200.0), (Math.Round(lb.OpenDia, 6), Math.Round(lb.Depth, 6), lb.Center.X, lb.Center.Y));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // the blocks were exploded and erased, the used-up cutters erased too: model space holds the two boards alone
                var left = ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead)).ToList();
                // Only the two boards remain, in their original order, each still holding a body.
                Assert.Equal(new[] { a, b }, left.Select(o => o.ObjectId));
                Assert.All(left, o => Assert.False(((Solid3d)o).IsNull));
                tr.Commit();
            }
            TestHost.Close(doc);
        }

        [Fact]
        public void FlipTurnsTheBoardAndItsHoleAndSlotListsAboutY()
        {
            Document doc = TestHost.Open("Flip.dwg");
            Database db = doc.Database;
            ObjectId a = TestHost.Box(db, new Point3d(0, 0, 0), new Point3d(600, 400, 18));
            // The hole app is registered before any manifest is written on the board.
            ShopDrawing.EnsureHolesRegApp(db);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // A blind Ø8 hole drilled down from the top face at (100,50) and a through slot
                // 600 long on the top face.
                ShopDrawing.WriteHoleManifest((Solid3d)tr.GetObject(a, OpenMode.ForWrite), new List<ShopDrawing.HoleMeta> {
                    new ShopDrawing.HoleMeta { Name = "PL_HOLE_B8_12", Pos = new Point3d(100, 50, 18), Axis = -Vector3d.ZAxis, Dia = 8, Depth = 12 } });
                ShopDrawing.ReplaceSlotManifest((Solid3d)tr.GetObject(a, OpenMode.ForWrite), new List<ShopDrawing.SlotMeta> { new ShopDrawing.SlotMeta {
                    Center = new Point3d(300, 380, 18), Normal = -Vector3d.ZAxis, U = Vector3d.XAxis, V = Vector3d.YAxis, Width = 8, Length = 600, Depth = 18, Through = true } });
                tr.Commit();
            }
            TestHost.Answer("ALL");
            string said = TestHost.Output(() => new Commands3D().FlipPanelsCore(doc));

            Assert.Contains("已垂直翻转 1 块板件", said);
            HoleRec h = Read(db, a, ShopDrawing.ExtractHolesFromManifest).Single();
            // Turning this 600 × 18 board about Y in place maps x to 600 − x and z to 18 − z:
            // (100,50,18) becomes (500,50,0) and the downward axis turns to +Z.
            Assert.True(h.Center.DistanceTo(new Point3d(500, 50, 0)) < 1e-6 && (h.Axis - Vector3d.ZAxis).Length < 1e-9, h.Center + " " + h.Axis);
            ShopDrawing.SlotMeta slot = Read(db, a, ShopDrawing.ExtractSlotsFromManifest).Single();
            // The slot at x 300 lies on the turning line, so only its z moves, from 18 to 0.
            Assert.True(slot.Through && slot.Center.DistanceTo(new Point3d(300, 380, 0)) < 1e-6, slot.Through + " " + slot.Center);
            // The board keeps its place: its extents still start at the origin.
            Assert.True(Read(db, a, s => s.GeometricExtents.MinPoint).DistanceTo(Point3d.Origin) < 1e-6);
            TestHost.Close(doc);
        }

        [Fact]
        public void SlotProbeComparesTheRealOverlapWithTheBoxOverlap()
        {
            Document doc = TestHost.Open("Probe.dwg");
            Database db = doc.Database;
            // Side board x 0..18, y 0..400, z 0..300.
            TestHost.Box(db, new Point3d(0, 0, 0), new Point3d(18, 400, 300));
            // an L-shaped drawer bottom reaching 8 into the side: its box overlaps far more than the board does
            ObjectId l = TestHost.Box(db, new Point3d(10, 0, 50), new Point3d(300, 400, 59));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var up = new Solid3d();
                up.CreateBox(10, 400, 41);
                // Upright piece x 290..300, z 59..100, united onto the bottom x 10..300, z 50..59
                // to form the L.
                up.TransformBy(Matrix3d.Displacement(new Vector3d(295, 200, 79.5)));
                ((Solid3d)tr.GetObject(l, OpenMode.ForWrite)).BooleanOperation(BooleanOperationType.BoolUnite, up);
                tr.Commit();
            }
            TestHost.Answer("ALL");
            string said = TestHost.Output(() => new Commands3D().SlotProbeCore(doc));

            Assert.Contains("共 2 块", said);
            // The real overlap is the bottom's 8 mm inside the side: 8 × 400 × 9 = 28800.
            Assert.Contains("真实相交体积  28800", said);
            // The L's box spans z 50..100, overlapping 8 × 400 × 50 = 160000, and 160000 / 28800 ≈
            // 5.56.
            Assert.Contains("倍数 5.56", said);
            TestHost.Close(doc);
        }

        [Fact]
        public void InsetBoardFindsTheSpaceFourBoardsEncloseAndEscChangesNothing()
        {
            Document doc = TestHost.Open("Embed.dwg");
            Database db = doc.Database;
            // Sides at x 0..18 and 482..500 and boards at y 0..18 and 382..400 leave an opening of
            // 464 × 364.
            TestHost.Box(db, new Point3d(0, 0, 0), new Point3d(18, 400, 200));
            TestHost.Box(db, new Point3d(482, 0, 0), new Point3d(500, 400, 200));
            TestHost.Box(db, new Point3d(18, 0, 0), new Point3d(482, 18, 200));
            TestHost.Box(db, new Point3d(18, 382, 0), new Point3d(482, 400, 200));
            // one click flips the arrow, Esc ends before the parameter window
            TestHost.Answer("ALL", "250,200,100", "*cancel*");
            string said = TestHost.Output(() => new Commands3D().EmbedBoardCore(doc));

            Assert.Contains("认出 1 个围蔽空间", said);
            Assert.Contains("内空：464 × 364", said);
            Assert.Contains("箭头已翻转：方向 -Z", said);
            Assert.Contains("已取消，图上没有任何改动", said);
            TestHost.Close(doc);
        }
    }
}
