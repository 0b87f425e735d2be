using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    [Collection("host")]
    public class BomLoadTests
    {
        [Fact]
        public void DefinedBoardsGroupIntoOneRowPerNumber()
        {
            var doc = TestHost.Open("BomLoad.dwg");
            var db = doc.Database;
            var side1 = TestHost.Box(db, new Point3d(0, 0, 0), new Point3d(18, 560, 720));
            var side2 = TestHost.Box(db, new Point3d(800, 0, 0), new Point3d(818, 560, 720));
            var top = TestHost.Box(db, new Point3d(0, 0, 720), new Point3d(800, 560, 738));
            var loose = TestHost.Box(db, new Point3d(0, 0, 0), new Point3d(10, 10, 10));
            // what the board-definition panel writes on 确定并写入
            var rows = new List<DefineRowVm>
            {
                new DefineRowVm { Seq = "10", Name = "顶板", Material = "颗粒板" },
                new DefineRowVm { Seq = "2", Name = "侧板", Material = "颗粒板", EdgeBand = "四边" },
                new DefineRowVm { Seq = "", Name = "背板" },
            };
            rows[0].Ids.Add(top); rows[1].Ids.Add(side1); rows[1].Ids.Add(side2); rows[2].Ids.Add(loose);
            // The "A" given here becomes the prefix of each sequence, so "10" turns into "A-10".
            CommandsBoardDefine.Commit(db, rows, "A", n => "");

            var bom = BomExportService.LoadFromDrawing(db, out var notes);
            // Numbered rows sort by their number, so A-2 comes before A-10. The board with no
            // number comes last, with an empty sequence.
            Assert.Equal(new[] { "A-2", "A-10", "" }, bom.Select(r => r.Seq).ToArray());
            Assert.Equal("720×560×18", bom[0].Spec);
            // The side boards' four-sided band is reported as 2长2短.
            Assert.Equal("2长2短", bom[0].EdgeBand);
            Assert.Equal(2, bom[0].Count);
            // Each side is 0.72 m × 0.56 m = 0.4032 m², and the two together give 0.806 to three
            // places.
            Assert.Equal(0.806, bom[0].AreaAll, 6);
            Assert.Equal(new[] { side1, side2 }, bom[0].Ids.OrderBy(i => i.Handle.Value).ToArray());
            // 2 sides + 1 top + 1 unnumbered board = 4, so boards without a number still count.
            Assert.Equal(4, BomExportService.TotalPieces(bom));
            Assert.Contains(notes, n => n.StartsWith("1 块板没有编号"));
            TestHost.Close(doc);
        }
    }
}
