using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    [Collection("host")]
    public class BomTests
    {
        static List<BomRow> Rows() => new List<BomRow>
        {
            new BomRow { Seq = "A-1", Name = "侧板", Material = "颗粒板", EdgeBand = "四封", Spec = "720×560×18", Count = 2, AreaOne = 0.403, AreaAll = 0.806 },
            new BomRow { Seq = "A-2", Name = "顶板", Material = "颗粒板", Spec = "800×560×18", Count = 1, AreaOne = 0.448, AreaAll = 0.448 },
        };

        static List<string> Texts(Database db, IEnumerable<ObjectId> ids)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var t = ids.Select(i => tr.GetObject(i, OpenMode.ForRead)).OfType<DBText>().Select(x => x.TextString).ToList();
                tr.Commit();
                return t;
            }
        }

        [Fact]
        public void CompanyAndProductInfoTravelWithTheDrawingAndDefaultsPrefillANewOne()
        {
            var doc = TestHost.Open("Header.dwg");
            var h = new BomHeaderData { CompanyName = "某某家具", Designer = "李工", ProductName = "衣柜", ProductCode = "A-2026-001", LogoBase64 = new string('Q', 450) };
            // what EditCompanyInfoOnce / EditProductInfoOnce do after OK
            Assert.True(BomHeader.SaveStandalone(doc.Database, h));
            Assert.True(CompanyDefaults.CaptureAndSave(h));
            string file = Path.Combine(TestEnv.Root, "header.dwg");
            doc.Database.SaveAs(file, DwgVersion.Current);
            TestHost.Close(doc);

            // Reading the saved file into a separate database shows the header is stored in the
            // drawing itself.
            var db = new Database(false, true);
            db.ReadDwgFile(file, FileShare.Read, true, "");
            var back = BomHeader.LoadStandalone(db);
            Assert.Equal("", BomHeader.LastReadError);
            Assert.Equal("衣柜", back.ProductName);
            Assert.Equal("A-2026-001", back.ProductCode);
            Assert.Equal(h.LogoBase64, back.LogoBase64);   // stored in chunks
            // Five fields are set: company, designer, product name, product code and logo.
            Assert.Equal(5, back.FilledCount);

            // a new drawing has no header: the company part is prefilled from the remembered defaults, the product part is not
            var fresh = BomHeader.LoadStandalone(new Database(true, true));
            Assert.True(CompanyDefaults.Prefill(fresh));
            Assert.Equal("某某家具", fresh.CompanyName);
            Assert.Equal("", fresh.ProductName);
            // Prefill returns false when the header already holds company data.
            Assert.False(CompanyDefaults.Prefill(back));
        }

        [Fact]
        public void BomTableIsDrawnOnceAndTheXlsxReadsBack()
        {
            var doc = TestHost.Open("Bom.dwg");
            var db = doc.Database;
            var rows = Rows();
            var hdr = new BomHeaderData { CompanyName = "某某家具", ProductName = "衣柜" };
            var first = BomExportService.DrawTable(db, new Point3d(0, 0, 0), rows, hdr, "2026-01-02");
            var texts = Texts(db, first);
            Assert.Contains("公司：某某家具", texts);
            Assert.Contains("产品：衣柜", texts);
            // 0.806 + 0.448 = 1.254.
            Assert.Contains("1.254", texts);   // total area
            Assert.Contains("—", texts);       // the empty edge band
            // The packing list is drawn with its own headers and title, so the BOM redraw below
            // has something it must leave alone.
            var pack = BomExportService.DrawTable(db, new Point3d(500, 0, 0), rows, hdr, "2026-01-02", BomExportService.PackHeaders(), "包材清单");
            Assert.Contains("所在层", Texts(db, pack));

            // drawing the BOM again removes the earlier BOM table and leaves the packing list alone
            var second = BomExportService.DrawTable(db, new Point3d(0, -300, 0), rows, hdr, "2026-01-02");
            // Only the first BOM table is removed. The packing list and the table passed in
            // survive, so the count equals what the first draw returned.
            Assert.Equal(first.Count, BomExportService.RemoveExistingTables(db, second));
            // A second pass finds nothing left to remove.
            Assert.Equal(0, BomExportService.RemoveExistingTables(db, second));
            // Null headers measure with the default BOM columns, which must match the drawn width.
            Assert.Equal(BomExportService.MeasureTableWidth(rows, null), Extent(db, second), 6);
            TestHost.Close(doc);

            string xlsx = Path.Combine(TestEnv.Root, "bom", "衣柜_BOM.xlsx");
            BomExportService.WriteXlsx(xlsx, rows, hdr, "2026-01-02");
            using (var x = SpreadsheetDocument.Open(xlsx, false))
            {
                var sheet = x.WorkbookPart.Workbook.Descendants<Sheet>().Single();
                Assert.Equal(BomExportService.DefaultTitle, sheet.Name.Value);
                var ws = (WorksheetPart)x.WorkbookPart.GetPartById(sheet.Id);
                var read = ws.Worksheet.Descendants<Row>().Select(r => r.Elements<Cell>().Select(c => c.InnerText).ToList()).ToList();
                Assert.Equal(new[] { "公司：某某家具" }, read[1]);
                // The heading row is found by its first cell instead of by a fixed position.
                int head = read.FindIndex(r => r.FirstOrDefault() == "序号");
                Assert.Equal(new[] { "A-1", "侧板", "颗粒板", "四封", "720×560×18", "2", "0.403", "0.806", "—" }, read[head + 1]);
                // The totals row comes after the two data rows: 2 + 1 = 3 pieces and 1.254 m². It
                // holds only these three cells.
                Assert.Equal(new[] { "合计", "3", "1.254" }, read[head + 3]);
            }
        }

        /// <summary>
        /// The width runs from the leftmost line start to the rightmost line end. This relies on
        /// each line starting at its left end.
        /// </summary>
        static double Extent(Database db, IEnumerable<ObjectId> ids)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var lines = ids.Select(i => tr.GetObject(i, OpenMode.ForRead)).OfType<Line>().ToList();
                tr.Commit();
                return lines.Max(l => l.EndPoint.X) - lines.Min(l => l.StartPoint.X);
            }
        }
    }
}
