using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    [Collection("host")]
    public class PackTests
    {
        // A cabinet: sides "1" (×2) and top "2" numbered as PELTAREN_3D_DEFINE writes them, one box without a number.
        static Document Cabinet(string name, out ObjectId[] ids)
        {
            PreferencesService.SaveAnimOn(false);
            var doc = TestHost.Open(name);
            var db = doc.Database;
            ids = new[]
            {
                TestHost.Box(db, new Point3d(0, 0, 0), new Point3d(18, 560, 720)),
                TestHost.Box(db, new Point3d(782, 0, 0), new Point3d(800, 560, 720)),
                TestHost.Box(db, new Point3d(0, 0, 720), new Point3d(800, 560, 738)),
            };
            TestHost.Box(db, new Point3d(0, 0, 0), new Point3d(100, 100, 100));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                ModelMeta.EnsureRegApp(db, tr);
                for (int i = 0; i < 3; i++)
                    ModelMeta.WriteMeta((Entity)tr.GetObject(ids[i], OpenMode.ForWrite), new ModelMeta.PanelMeta { PanelCode = i < 2 ? "1" : "2", Letter = "" });
                tr.Commit();
            }
            return doc;
        }

        // What the console prints while a run goes, and then what the plug-in sent runs as the console runs it.
        static string Run(Document doc, Action run)
        {
            var old = Console.Out;
            var w = new StringWriter();
            Console.SetOut(w);
            try
            {
                run();
                for (HostInput.FlushSent(); HostInput.Pending; HostInput.FlushSent()) HostMain.Dispatch(doc, HostInput.Next(out _));
            }
            finally { Console.SetOut(old); }
            return w.ToString();
        }

        static int Count(string list, string what) => Regex.Matches(list, Regex.Escape(what)).Count;

        // Job 37: the packing settings add a hardware kit; PELTAREN_PACK3D cartons every numbered panel, STEP draws one box per step.
        [Fact]
        public void Pack3DCartonsTheNumberedPanelsAndStepsShowEachLayer()
        {
            PreferencesService.SaveHwPack(true, 300, 200, 150, true);
            var doc = Cabinet("Pack3D.dwg", out _);
            TestHost.Answer("");   // Enter: every numbered panel of the drawing
            string said = Run(doc, () => new CommandsPack3D().PackBox3DCore(doc));
            Assert.Contains("共 2 个编号（3 件实物）参与排布，跳过未编号板件 1 块", said);
            Assert.Contains("真实体 3 块", said);
            Assert.Contains("已切西南等轴测", said);   // animation switched off: straight to the SW iso view

            string list = Run(doc, () => HostMain.Dispatch(doc, "LIST"));
            Assert.Equal(3, Count(list, "Solid3d  layer=LORVITOR_PACK3D_BOARD"));
            Assert.Equal(1, Count(list, "Solid3d  layer=LORVITOR_PACK3D_HW"));
            Assert.Equal(5, Count(list, "Solid3d  layer=LORVITOR_PACK3D_BOX"));   // bottom and four walls
            Assert.Equal(4, Count(list, "Solid3d  layer=LORVITOR_PACK3D_CORNER"));
            Assert.Equal(Count(list, "Solid3d  layer=LORVITOR_PACK3D_"), Count(list, "PELTAREN_PACKMET"));
            Assert.Equal(4, Count(list, "Solid3d  layer=0 "));   // the model is left as it was

            TestHost.Answer("");
            said = Run(doc, () => new CommandsPack3D().PackSteps3DCore(doc));
            Assert.Contains("共 4 层 ⇒ 摆 6 个箱体", said);   // top, side, side, then the kit on a layer of its own
            list = Run(doc, () => HostMain.Dispatch(doc, "LIST"));
            Assert.Equal(5 * 6, Count(list, "Solid3d  layer=LORVITOR_PACKSTEP_BOX"));
            // the top (layer 1) shows from step 1 on, the sides (layers 2 and 3) from steps 2 and 3, of steps 0..5
            Assert.Equal(5 + 4 + 3, Count(list, "Solid3d  layer=LORVITOR_PACKSTEP_BOARD"));
            PreferencesService.SaveHwPack(false, 300, 200, 150, true);
            TestHost.Close(doc);
        }

        // Job 38: PELTAREN_PACK_BOM takes the carton already drawn and draws its material list.
        [Fact]
        public void PackBomListsTheDrawnCartonsMaterials()
        {
            var doc = Cabinet("PackBom.dwg", out var ids);
            TestHost.Answer(string.Join(" ", ids.Select(i => i.Handle.ToString())));   // the three panels picked
            Assert.Contains("共 2 个编号（3 件实物）参与排布。", Run(doc, () => new CommandsPack3D().PackBox3DCore(doc)));
            TestHost.Answer("H", "-2000,0");
            string said = Run(doc, () => new CommandsPack3D().PackMaterialListCore(doc));
            Assert.Contains("从图上**已有包装成果**提取", said);
            Assert.Contains("已画到图上", said);

            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var texts = ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead))
                    .Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<DBText>().Select(t => t.TextString).ToList();
                Assert.Contains("包材清单", texts);
                Assert.Contains("纸箱", texts);
                Assert.Contains("纸护角", texts);
                Assert.Contains("EVA 棉", texts);
                Assert.DoesNotContain("板件", texts);   // boards are not packing material
                tr.Commit();
            }
            TestHost.Close(doc);
        }

        // Job 39: in a layout viewport PELTAREN_PACK_LINE profiles every step and lays the line art out flat.
        [Fact]
        public void PackLineProfilesEveryStep()
        {
            var doc = Cabinet("PackLine.dwg", out _);
            TestHost.Answer("");
            Run(doc, () => new CommandsPack3D().PackSteps3DCore(doc));
            LayoutManager.Current.CurrentLayout = "Layout1";   // and CVPORT 2: inside its viewport
            string said = Run(doc, () => new CommandsPack3D().PackStepsLineArtCore(doc));
            int steps = int.Parse(Regex.Match(said, @"分 (\d+) 步").Groups[1].Value);
            Assert.Contains($"已压平排布 {2 * steps} 张", said);   // SW iso and top, each step
            string list = Run(doc, () => HostMain.Dispatch(doc, "LIST"));
            Assert.True(Count(list, "BlockReference  layer=PELTAREN_PACK_LINE ") >= 2 * steps);
            Assert.True(Count(list, "DBText  layer=PELTAREN_PACK_LINETXT") > 0);
            TestHost.Close(doc);
        }
    }
}
