/*
 * Tests frame templates built from field marks, placeholder texts filled from a drawing's BOM
 * header. Marks are placed and filled in one drawing, its entities saved as a named template, and
 * the template applied in a second drawing whose header supplies new values; the second test
 * checks that applying a template removes a frame drawn by ViewFrame. Marks collects the marked
 * texts afresh on each call, and sorting by text keeps the comparisons independent of entity
 * order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    [Collection("host")]
    public class FrameTests
    {
        /// <summary>
        /// Returns the DBText entities in model space for which FrameFieldMark.IsMarked holds.
        /// </summary>
        static List<DBText> Marks(Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                var t = ms.Cast<ObjectId>().Select(i => tr.GetObject(i, OpenMode.ForRead)).OfType<DBText>().Where(FrameFieldMark.IsMarked).ToList();
                tr.Commit();
                return t;
            }
        }

        [Fact]
        public void FieldMarksAreFilledFromTheHeaderSavedAsTemplateAndAppliedToAnotherDrawing()
        {
            var doc = TestHost.Open("Frame.dwg");
            var db = doc.Database;
            // typed by hand: field list, key (by number or name), text height, points, Enter
            TestHost.Answer("1", "", "10,10", "10,20", "");
            CommandsFrame.PlaceFieldMarks();
            // The key is given by name this time, with text height 5 and a single point.
            TestHost.Answer("product", "5", "10,30", "");
            CommandsFrame.PlaceFieldMarks();
            // Two corners of the content area.
            TestHost.Answer("0,40", "280,200");
            CommandsFrame.MarkContentArea();
            // Key 1 placed two company marks at its two points, the second call one product mark.
            Assert.Equal(new[] { "〔产品名〕", "〔公司名〕", "〔公司名〕" }, Marks(db).Select(t => t.TextString).OrderBy(s => s).ToArray());
            Assert.Equal(5, Marks(db).Single(t => t.TextString == "〔产品名〕").Height, 6);

            BomHeader.SaveStandalone(db, new BomHeaderData { CompanyName = "某某家具" });
            // Only CompanyName is set, so only those two marks change.
            CommandsFrame.FillMarks();
            // a field without a value keeps its placeholder
            Assert.Equal(new[] { "〔产品名〕", "某某家具", "某某家具" }, Marks(db).Select(t => t.TextString).OrderBy(s => s).ToArray());

            var ids = new List<string>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                ids.AddRange(ms.Cast<ObjectId>().Select(i => i.Handle.ToString()));
                tr.Commit();
            }
            // Every model-space entity's handle is answered at once, then the template name.
            TestHost.Answer(string.Join(" ", ids), "我的框");
            CommandsFrame.SaveFrameTemplate();
            // The template is stored as a local DWG named after it.
            Assert.True(File.Exists(FrameMeta.LocalDwg("我的框")));
            TestHost.Close(doc);

            var other = TestHost.Open("Other.dwg");
            BomHeader.SaveStandalone(other.Database, new BomHeaderData { CompanyName = "别家", ProductName = "书柜" });
            TestHost.Answer("我的框", "500,500");
            // The filled texts still count as marks, so the new drawing's header fills all three
            // again.
            CommandsFrame.ApplyFrameTemplate();
            Assert.Equal(new[] { "书柜", "别家", "别家" }, Marks(other.Database).Select(t => t.TextString).OrderBy(s => s).ToArray());
            TestHost.Close(other);
        }

        [Fact]
        public void ApplyingATemplateReplacesAFrameDrawnWithoutIdentityStamp()
        {
            var doc = TestHost.Open("Tpl2.dwg");
            TestHost.Answer("1", "", "10,10", "");
            CommandsFrame.PlaceFieldMarks();
            TestHost.Answer("10,20", "287,200");
            CommandsFrame.MarkContentArea();
            var ids = new List<string>();
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                ids.AddRange(ms.Cast<ObjectId>().Select(i => i.Handle.ToString()));
                tr.Commit();
            }
            TestHost.Answer(string.Join(" ", ids), "新框");
            CommandsFrame.SaveFrameTemplate();
            TestHost.Close(doc);

            // the plug-in's own frame from an earlier output: outer and inner border, title block, no identity stamp
            var other = TestHost.Open("Old.dwg");
            var db = other.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var art = new Line(new Point3d(0, 0, 0), new Point3d(600, 400, 0));
                ms.AppendEntity(art);
                tr.AddNewlyCreatedDBObject(art, true);
                // The frame is drawn around the line's 600 by 400 extents.
                ViewFrame.Draw(db, tr, new Extents3d(new Point3d(0, 0, 0), new Point3d(600, 400, 0)), 3.5, 2, new ViewFrame.FrameInfo { BoardName = "侧板", Qty = "2" });
                tr.Commit();
            }
            // The template name, then an empty answer for the next prompt.
            TestHost.Answer("新框", "");
            CommandsFrame.ApplyFrameTemplate();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                var ents = ms.Cast<ObjectId>().Select(i => (Entity)tr.GetObject(i, OpenMode.ForRead)).ToList();
                // Nothing may remain on the old frame's layers, while at least one entity carries
                // the template's FrameMeta.
                Assert.DoesNotContain(ents, e => e.Layer == "LORVITOR_FRAME" || e.Layer == "LORVITOR_INFO");
                Assert.Contains(ents, e => FrameMeta.Read(e) != null);
                // The drawing's own line survives exactly once on layer 0.
                Assert.Single(ents, e => e is Line && e.Layer == "0");
                tr.Commit();
            }
            TestHost.Close(other);
        }
    }
}
