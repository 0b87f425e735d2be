/*
 * Exercises CommandsExport on boxes made in a test drawing: exporting chosen formats for a
 * selection, and a diagnose mode that only prints a report. Results are read back from disk, the
 * DWG through a separate database, and the source drawing is checked to be unmoved.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace Peltaren.Tests
{
    [Collection("host")]
    public class ExportTests
    {
        [Fact]
        public void ChosenFormatsExportTheSelectedSolidsMovedToTheBasePoint()
        {
            var doc = TestHost.Open("Export.dwg");
            var db = doc.Database;
            // Box a spans 100 by 50 by 18 from corner (10,20,5).
            var a = TestHost.Box(db, new Point3d(10, 20, 5), new Point3d(110, 70, 23));
            var b = TestHost.Box(db, new Point3d(200, 20, 5), new Point3d(260, 40, 15));
            TestHost.Box(db, new Point3d(0, 0, 0), new Point3d(1, 1, 1));   // not selected
            string dir = Path.Combine(TestEnv.Root, "export");
            var formats = new List<ExportFormatItem>
            {
                new ExportFormatItem { Key = "IGES", Checked = true },
                new ExportFormatItem { Key = "DWG", Checked = true },
            };
            // IGESEXPORT asks for the file name (the host's save box); the user types the one the panel showed
            TestHost.Answer(Path.Combine(dir, "柜子.igs"));
            // With extmin as base mode, the selection's lowest corner, (10,20,5) from box a, is
            // moved to the given base point, the origin, in the DWG output.
            CommandsExport.ExportChosen(doc, new[] { a, b }, formats, dir, "柜子", "extmin", Point3d.Origin);

            string igs = File.ReadAllText(Path.Combine(dir, "柜子.igs"));
            // One line starting with 150, per selected solid, so the unselected third box must not
            // appear.
            Assert.Equal(2, igs.Split('\n').Count(l => l.StartsWith("150,")));
            // Box a's line lists 100,50,18, i.e. 110-10, 70-20 and 23-5, followed by its corner
            // 10,20,5.
            Assert.Contains("150,100,50,18,10,20,5,", igs);

            // A database with no default drawing and no document, used only to read the exported
            // file.
            var outDb = new Database(false, true);
            outDb.ReadDwgFile(Path.Combine(dir, "柜子.dwg"), FileShare.Read, true, "");
            using (var tr = outDb.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(outDb), OpenMode.ForRead);
                var ext = ms.Cast<ObjectId>().Select(i => ((Entity)tr.GetObject(i, OpenMode.ForRead)).GeometricExtents).ToList();
                Assert.Equal(2, ext.Count);
                // the lower-left corner of both boxes lands on the new drawing's origin
                Assert.Equal(new Point3d(0, 0, 0), new Point3d(ext.Min(e => e.MinPoint.X), ext.Min(e => e.MinPoint.Y), ext.Min(e => e.MinPoint.Z)));
                tr.Commit();
            }
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The export must leave the source solid where it was.
                Assert.Equal(new Point3d(10, 20, 5), ((Entity)tr.GetObject(a, OpenMode.ForRead)).GeometricExtents.MinPoint);
                tr.Commit();
            }

            // a second export never overwrites: the DWG gets the next free name
            CommandsExport.ExportChosen(doc, new[] { a }, new List<ExportFormatItem> { formats[1] }, dir, "柜子", "origin", Point3d.Origin);
            // The first run's 柜子.dwg already exists, so this DWG-only run with origin as base mode
            // writes 柜子_2.dwg.
            Assert.True(File.Exists(Path.Combine(dir, "柜子_2.dwg")));
            TestHost.Close(doc);
        }

        [Fact]
        public void DiagnoseModeOnlyReportsWhatItFinds()
        {
            var doc = TestHost.Open("Diagnose.dwg");
            TestHost.Box(doc.Database, new Point3d(0, 0, 0), new Point3d(10, 10, 10));
            TestHost.Box(doc.Database, new Point3d(20, 0, 0), new Point3d(30, 10, 10));
            var was = System.Console.Out;
            var log = new StringWriter();
            // The diagnose report goes to Console, so it is captured in a StringWriter and the
            // original writer is restored in finally.
            System.Console.SetOut(log);
            try { CommandsExport.RunCore(doc, true); }
            finally { System.Console.SetOut(was); }
            string s = log.ToString();
            Assert.Contains("实体 2 个，其中 3DSOLID 2 个", s);
            Assert.Contains("IGESEXPORT   = 已注册", s);
            // The report also states that the export flow was not entered.
            Assert.Contains("未进入导出流程", s);
            TestHost.Close(doc);
        }
    }
}
