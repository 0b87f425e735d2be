/*
 * Checks the hole library: blocks HoleLibrary builds for each hole kind, their cylinders once
 * placed by the single-hole and hinge workers, how their names parse back through ShopDrawing, the
 * seeded reference pictures, and the conflicts HoleConflict finds in a planned row. Placed blocks
 * are judged by exploding them with Pieces and comparing the world extents of each cylinder. Hole
 * specs are passed as dictionaries, and prompts are queued through TestHost.Answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Peltaren.Services;
using Xunit;
using Kind = Peltaren.Services.HoleLibrary.HoleKind;

namespace Peltaren.Tests
{
    /// <summary>Jobs 29-31: hole blocks of the hole library, placed as PELTAREN_3D_HOLE's worker and the row / hinge
    /// commands place them, and the conflict rules the hole row checks before it drills.</summary>
    [Collection("host")]
    public class HoleTests
    {
        // World boxes of the cylinders inside a placed hole block (what PELTAREN_3D_CUT subtracts).
        static List<Extents3d> Pieces(BlockReference br)
        {
            // Explode yields new solids outside the database and leaves the reference in place;
            // each piece is one cylinder, and a piece that is not a solid would make Cast throw.
            var c = new DBObjectCollection();
            br.Explode(c);
            return c.Cast<Solid3d>().Select(s => s.GeometricExtents).ToList();
        }

        /// <summary>
        /// Every block reference in model space, not only hole blocks.
        /// </summary>
        static List<BlockReference> Holes(Database db, Transaction tr) =>
            ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                .Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>().ToList();

        /// <summary>
        /// Compares within 1e-6 and prints both points on failure.
        /// </summary>
        static void Near(Point3d want, Point3d got) => Assert.True(want.DistanceTo(got) < 1e-6, want + " != " + got);

        [Fact]
        public void SingleHolesGoWhereTheyArePickedAndEscEndsTheRun()
        {
            Document doc = TestHost.Open("Hole.dwg");
            TestHost.Box(doc.Database, new Point3d(0, 0, 0), new Point3d(600, 400, 18));
            // what the panel exports for a blind hole; two holes, the second pick of the axis pointing down into the board
            var spec = new Dictionary<string, object> { ["Kind"] = Kind.Blind, ["Diam"] = 8.0, ["Depth"] = 12.0 };
            // Each hole takes a base point and an axis point; the axis pick sets only the
            // direction, so 0 and -5 give the same hole. The cancel ends the run after two holes.
            TestHost.Answer("100,50,18", "100,50,0", "300,50,18", "300,50,-5", "*cancel*");
            new Commands3D().PlaceHoleCore(doc, spec);

            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var holes = Holes(doc.Database, tr).OrderBy(h => h.Position.X).ToList();
                Assert.Equal(2, holes.Count);
                // Both holes reuse one block whose name carries kind, diameter and depth.
                Assert.All(holes, h => Assert.Equal("PL_HOLE_B8_12", h.Name));
                Extents3d e = Pieces(holes[1]).Single();
                // Radius 4 around (300,50) gives x and y 296..304, and a depth of 12 down from z
                // 18 ends at z 6.
                Near(new Point3d(296, 46, 6), e.MinPoint);
                Near(new Point3d(304, 54, 18), e.MaxPoint);
                tr.Commit();
            }
            TestHost.Close(doc);
        }

        [Fact]
        public void MinifixTakesTheRodFromTheSecondPickAndTheLockFaceFromTheThird()
        {
            Document doc = TestHost.Open("Minifix.dwg");
            // Rod Ø8 × 33 and lock Ø15 × 13 in an 18 board, plus an install hole Ø8 × 10 into the
            // mating board.
            var spec = new Dictionary<string, object> { ["Kind"] = Kind.Minifix, ["RodDia"] = 8.0, ["RodDepth"] = 33.0, ["LockDia"] = 15.0,
                ["LockDepth"] = 13.0, ["BoardThick"] = 18.0, ["RodInstallDia"] = 8.0, ["RodInstallDepth"] = 10.0 };
            // base on the joint face at mid thickness of an 18 board lying in z 0..18; rod toward +X, lock face up
            TestHost.Answer("0,200,9", "50,200,9", "0,200,60", "*cancel*");
            new Commands3D().PlaceHoleCore(doc, spec);

            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var p = Pieces(Holes(doc.Database, tr).Single()).OrderBy(e => e.MinPoint.X).ToList();
                // Sorted by lowest X: install hole x −10..0, rod 0..33, then the lock centred on
                // the rod end at x 33.
                Near(new Point3d(-10, 196, 5), p[0].MinPoint);      // install hole into the other board
                Near(new Point3d(0, 196, 5), p[1].MinPoint);        // rod hole up to the lock centre
                Near(new Point3d(33, 204, 13), p[1].MaxPoint);
                // Lock radius 7.5 around x 33 gives 25.5..40.5; the face is 9 above the
                // mid-thickness base, so a 13 deep lock ends at z 5.
                Near(new Point3d(25.5, 192.5, 5), p[2].MinPoint);   // lock, its mouth flush with the face z = 18
                Near(new Point3d(40.5, 207.5, 18), p[2].MaxPoint);
                tr.Commit();
            }
            TestHost.Close(doc);
        }

        [Fact]
        public void HingeScrewHolesSitOnTheBoardSideWhicheverEdgePointComesFirst()
        {
            Document doc = TestHost.Open("Hinge.dwg");
            Database db = doc.Database;
            var hinge = new Dictionary<string, object> { ["CupDia"] = 35.0 };
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // as LORVITOR_3D_HINGEOK on a door in y 0..400, z 0..18: the edge y = 0 picked both ways, the board side, then its back
                string blk = HoleLibrary.EnsureHoleBlockHg(db, tr, 35, 12, 5, 12, 48, 9.5);
                // One edge given in both directions must give the same holes, so the board side
                // comes from the third and fourth points, not from the edge order.
                foreach (var (a, b) in new[] { (new Point3d(0, 0, 18), new Point3d(800, 0, 18)), (new Point3d(800, 0, 18), new Point3d(0, 0, 18)) })
                {
                    // 22.5 is the cup centre's distance from the edge and 200 and 400 the
                    // positions along it; x and z orient each inserted block.
                    Assert.True(Commands3D.HingeGeometryOf(a, b, new Point3d(400, 200, 18), new Point3d(400, 200, 0), 22.5, new List<double> { 200, 400 }, null,
                        hinge, out Vector3d x, out _, out Vector3d z, out List<Point3d> centers, out _));
                    foreach (Point3d c in centers)
                    {
                        var p = Pieces(HoleLibrary.InsertHole(db, tr, blk, c, z, x)).OrderBy(e => e.MinPoint.X).ToList();
                        Assert.Equal(3, p.Count);
                        // Cup centre y 22.5 less radius 17.5 gives 5; depth 12 from z 18 gives 6.
                        Near(new Point3d(c.X - 17.5, 5, 6), p[1].MinPoint);                 // cup Ø35 × 12, 22.5 in from the edge
                        // Screws at c ∓ 24 with radius 2.5 give x c − 26.5 and c + 26.5; their
                        // centre y 22.5 + 9.5 = 32 gives 29.5..34.5.
                        Near(new Point3d(c.X - 26.5, 29.5, 6), p[0].MinPoint);              // screws at x ∓ 24, 9.5 further into the board
                        Near(new Point3d(c.X + 26.5, 34.5, 18), p[2].MaxPoint);
                    }
                }
                Assert.Equal(Kind.HingeCup, HoleLibrary.KindOf(blk));
                tr.Commit();
            }
            TestHost.Close(doc);
        }

        [Fact]
        public void BlockNamesReadBackAsShopDrawingAndTheHardwareStepsReadThem()
        {
            Document doc = TestHost.Open("Names.dwg");
            Database db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                string t = HoleLibrary.EnsureHoleBlock(db, tr, 8, true, 18), b = HoleLibrary.EnsureHoleBlock(db, tr, 5, false, 12.5);
                // Both names parse back to kind and diameter, the third value 0 for each.
                Assert.Equal((Kind.Through, 8.0, 0.0), ShopDrawing.ParseHoleName(t));
                Assert.Equal((Kind.Blind, 5.0, 0.0), ShopDrawing.ParseHoleName(b));
                // A fractional depth survives the name round trip.
                Assert.Equal(12.5, ShopDrawing.ParseHoleDepth(b));
                string dw = HoleLibrary.EnsureHoleBlockDw(db, tr, 8, 25), hg = HoleLibrary.EnsureHoleBlockHg(db, tr, 35, 12, 5, 12, 48, 9.5);
                // Shop drawings see the dowel as a plain blind hole 25 deep, while KindOf still
                // tells it apart; the hinge cup reads as a blind Ø35 × 12.
                Assert.Equal((Kind.Dowel, Kind.Blind, 25.0), (HoleLibrary.KindOf(dw), ShopDrawing.ParseHoleName(dw).Kind, ShopDrawing.ParseHoleDepth(dw)));
                Assert.Equal((Kind.Blind, 35.0, 12.0), (ShopDrawing.ParseHoleName(hg).Kind, ShopDrawing.ParseHoleName(hg).OpenDia, ShopDrawing.ParseHoleDepth(hg)));

                string cb = HoleLibrary.EnsureHoleBlockCb(db, tr, 10, 3, 5, 18, 0, 0);
                // The sixth value, passed as 0, reads back as 5, the same as the third; the fifth
                // stays 0.
                Assert.True(ShopDrawing.TryParseCounterboreEx(cb, out double ld, out double cd, out double sd, out double id, out double d2, out double sd2));
                Assert.Equal((10.0, 3.0, 5.0, 18.0, 0.0, 5.0), (ld, cd, sd, id, d2, sd2));
                Assert.Equal(Kind.Counterbore, HoleLibrary.KindOf(cb));
                string mf = HoleLibrary.EnsureHoleBlockMf(db, tr, 8, 33, 15, 13, 18, 8, 10);
                // Every minifix argument reads back unchanged and in order.
                Assert.True(ShopDrawing.TryParseMinifix(mf, out double rd, out double rp, out double kd, out double kp, out double th, out double ri, out double rip));
                Assert.Equal((8.0, 33.0, 15.0, 13.0, 18.0, 8.0, 10.0), (rd, rp, kd, kp, th, ri, rip));
                string wp = HoleLibrary.EnsureHoleBlockWp(db, tr, 8, 10, 20);
                Assert.True(ShopDrawing.TryParseWoodPlug(wp, out double wd, out double wn, out double wf));
                Assert.Equal((8.0, 10.0, 20.0, Kind.WoodPlug), (wd, wn, wf, HoleLibrary.KindOf(wp)));
                // A hardware code such as HG-01 is not a hole block.
                Assert.True(HoleLibrary.IsHoleBlock(wp) && !HoleLibrary.IsHoleBlock("HG-01"));

                // 0 = this segment is not drilled: the second segment is left out, a hole with nothing left has no block
                BlockReference cbr = HoleLibrary.InsertHole(db, tr, cb, Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis);
                Assert.Equal(2, Pieces(cbr).Count);
                // A through hole in a 0 thick board and a minifix with 0 board thickness give no
                // name, and InsertHole returns null for a null name.
                Assert.Null(HoleLibrary.EnsureHoleBlock(db, tr, 8, true, 0));
                Assert.Null(HoleLibrary.EnsureHoleBlockMf(db, tr, 8, 33, 15, 13, 0, 8, 10));
                Assert.Null(HoleLibrary.InsertHole(db, tr, null, Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis));

                // the hardware cylinders of the step drawings sit where the block's holes are
                var mfp = Pieces(HoleLibrary.InsertHole(db, tr, mf, Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis));
                HoleLibrary.LocalCyl cam = HoleLibrary.MfCam(15, 13, 18, 33), rod = HoleLibrary.MfRodWhole(8, 33, 8, 10);
                // The cam's far end lies at the rod depth 33 on the board's mid-plane z 9, half of
                // 18.
                Near(new Point3d(33, 0, 9), cam.Center + cam.Axis * cam.Len / 2);
                // The exploded block has the matching piece: lock radius 7.5 back from 33 gives x
                // 25.5, with its top at z 9.
                Assert.Contains(mfp, e => System.Math.Abs(e.MaxPoint.Z - 9) < 1e-9 && System.Math.Abs(e.MinPoint.X - 25.5) < 1e-9);
                // The whole rod spans the 10 install length behind the base and the 33 rod length
                // ahead: −10..33.
                Assert.Equal((-10.0, 33.0), (rod.Center.X - rod.Len / 2, rod.Center.X + rod.Len / 2));
                HoleLibrary.LocalCyl plug = HoleLibrary.WpWhole(8, 10, 20);
                // The whole plug spans 10 below the joint and 20 above it along Z.
                Assert.Equal((-10.0, 20.0), (plug.Center.Z - plug.Len / 2, plug.Center.Z + plug.Len / 2));
                tr.Commit();
            }
            TestHost.Close(doc);
        }

        [Fact]
        public void EveryHoleKindHasItsPictureAndAnchorsSeeded()
        {
            // the start seeds %APPDATA%\Peltaren\HoleViz from the embedded Peltaren.HoleViz.* for the hole panels' reference area
            HoleVizResources.EnsureSeeded();
            foreach (Kind k in Enum.GetValues(typeof(Kind)))
            {
                Assert.True(File.Exists(HoleVizResources.LocalPath(k + ".png")), k + ".png");
                Assert.NotNull(JsonConvert.DeserializeObject<VizAnchorFile>(File.ReadAllText(HoleVizResources.LocalPath(k + ".json"))).Anchors);
            }
        }

        [Fact]
        public void AHoleWhollyInAPocketIsReportedButOneInTheBoardInANotchIsNot()
        {
            Document doc = TestHost.Open("Pocket.dwg");
            Database db = doc.Database;
            ObjectId board = TestHost.Box(db, new Point3d(0, 0, 0), new Point3d(600, 400, 18));
            // an L-shaped board (1000..1600 x 0..400 without 1300..1600 x 0..200) and a board in its notch
            ObjectId lLong = TestHost.Box(db, new Point3d(1000, 200, 0), new Point3d(1600, 400, 18));
            ObjectId lShort = TestHost.Box(db, new Point3d(1000, 0, 0), new Point3d(1300, 200, 18));
            // The board filling the notch is a separate solid, so a hole there lands in solid
            // material.
            TestHost.Box(db, new Point3d(1300, 0, 0), new Point3d(1600, 200, 18));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var s = (Solid3d)tr.GetObject(board, OpenMode.ForWrite);
                var pocket = new Solid3d();
                pocket.CreateBox(100, 80, 6);
                // The pocket spans x 50..150, y 290..370, z 12..18, 6 deep from the top face.
                pocket.TransformBy(Matrix3d.Displacement(new Vector3d(100, 330, 15)));
                s.BooleanOperation(BooleanOperationType.BoolSubtract, pocket);
                ((Solid3d)tr.GetObject(lLong, OpenMode.ForWrite)).BooleanOperation(BooleanOperationType.BoolUnite, (Solid3d)tr.GetObject(lShort, OpenMode.ForWrite));
                string blk = HoleLibrary.EnsureHoleBlock(db, tr, 8, false, 5);
                var at = new[] { new Point3d(100, 330, 18), new Point3d(1450, 100, 18) };
                // Probes are numbered from 1 in pick order, each drilled down from the top face.
                var probes = at.Select((c, i) => HoleConflict.MakeProbe(db, tr, i + 1, blk, "盲孔", c, -Vector3d.ZAxis, Vector3d.ZAxis, false)).ToList();
                HoleConflict.Report rep = HoleConflict.Check(db, tr, probes, true);
                // Hole 1 lies wholly in the 6 deep pocket; hole 2, in the notch board, raises
                // nothing.
                Assert.Equal(new[] { (1, HoleConflict.Kind.DeepHollow) }, rep.Hits.Select(h => (h.Index, h.Kind)));
                // All 5 mm of hole 1 lie in the void, reported as 100; in the row test 6 of 12 mm
                // gives 50.
                Assert.Equal(100, rep.Hits[0].Overlap, 6);
                tr.Commit();
            }
            TestHost.Close(doc);
        }

        [Fact]
        public void HoleRowConflictsAreFoundPerHoleBeforeDrilling()
        {
            Document doc = TestHost.Open("Row.dwg");
            Database db = doc.Database;
            ObjectId board = TestHost.Box(db, new Point3d(0, 0, 0), new Point3d(600, 400, 18));
            // The slot app is registered before the slot manifest is appended below.
            ShopDrawing.EnsureSlotsRegApp(db);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var s = (Solid3d)tr.GetObject(board, OpenMode.ForWrite);
                // a pocket 6 deep at one corner, and a groove 8 wide along X at y = 350 in the slot list
                var pocket = new Solid3d();
                pocket.CreateBox(100, 80, 6);
                // This pocket spans x 0..100, y 250..330, z 12..18.
                pocket.TransformBy(Matrix3d.Displacement(new Vector3d(50, 290, 15)));
                s.BooleanOperation(BooleanOperationType.BoolSubtract, pocket);
                ShopDrawing.AppendSlotManifest(s, new List<ShopDrawing.SlotMeta> { new ShopDrawing.SlotMeta { Center = new Point3d(300, 350, 18),
                    Normal = Vector3d.ZAxis, U = Vector3d.YAxis, V = Vector3d.XAxis, Width = 8, Length = 600, Depth = 8 } }, out int added, out int dup);
                string blk = HoleLibrary.EnsureHoleBlock(db, tr, 8, false, 12);
                // An existing through hole at (300,200) for the row to run into.
                HoleLibrary.InsertHole(db, tr, HoleLibrary.EnsureHoleBlock(db, tr, 8, true, 18), new Point3d(300, 200, 18), -Vector3d.ZAxis, default(Vector3d));

                // the row as LORVITOR_3D_HOLECONFIRM probes it: drilled from the top face
                var at = new[] { new Point3d(100, 100, 18), new Point3d(105, 100, 18), new Point3d(300, 204, 18),
                    new Point3d(500, 350, 18), new Point3d(700, 100, 18), new Point3d(50, 290, 18) };
                var probes = at.Select((c, i) => HoleConflict.MakeProbe(db, tr, i + 1, blk, "盲孔", c, -Vector3d.ZAxis, Vector3d.ZAxis, false)).ToList();
                HoleConflict.Report rep = HoleConflict.Check(db, tr, probes, true);
                Assert.Equal(new[] { (2, HoleConflict.Kind.SameRow), (3, HoleConflict.Kind.CrossRow), (4, HoleConflict.Kind.Slot),
                    (5, HoleConflict.Kind.OffBoard), (6, HoleConflict.Kind.DeepHollow) }, rep.Hits.Select(h => (h.Index, h.Kind)));
                // Hits[1] is hole 3, and its text names the through hole it meets.
                Assert.Contains("通孔", rep.Hits[1].Text);
                // Hole 6 is 12 deep and only its top 6 mm fall in the pocket, giving 50.
                Assert.Equal(50, rep.Hits[4].Overlap, 6);

                // the row's spacing: each slot keeps N × 32 to the one before, unless it gives its own mm
                var slots = new List<HoleTimelineDialog.HoleSlot> { new HoleTimelineDialog.HoleSlot(),
                    new HoleTimelineDialog.HoleSlot { PrecedingGapN = 2 }, new HoleTimelineDialog.HoleSlot { PrecedingGapN = 3, GapMmOverride = 5 } };
                // Slot 1's gap is 2 × 32 = 64; slot 2's own 5 mm replaces 3 × 32; the span adds
                // the gaps after the first: 64 + 5 = 69.
                Assert.Equal((64.0, 5.0, 69.0), (HoleTimelineDialog.GapMmOf(slots[1]), HoleTimelineDialog.GapMmOf(slots[2]), HoleTimelineDialog.SpanOfSlots(slots)));
                tr.Commit();
            }
            TestHost.Close(doc);
        }
    }
}
