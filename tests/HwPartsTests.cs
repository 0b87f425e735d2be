using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Peltaren.ServerStub;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    /// <summary>The parts library folder (%LOCALAPPDATA%\lorvitor\hwp) with part drawings saved by the host stand-in.</summary>
    [Collection("host")]
    public class HwPartsTests
    {
        /// <summary>
        /// Rod carries a title before its code and Cam is a bare code; the drawing file names below
        /// are built from these.
        /// </summary>
        const string Rod = "三合一杆 JGJ-MF-R-8-33-01", Cam = "JGJ-MF-C-15-13";

        /// <summary>
        /// Every test wipes and recreates the library folder, so downloads, parts.ini and the audit
        /// table from earlier tests never carry over.
        /// </summary>
        static string FreshLibrary()
        {
            string dir = HwPartLibrary.DefaultLibraryDir();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A part drawing: one box per pair of corners, saved as the console's SAVE does.</summary>
        static void SavePart(string dir, string name, params Point3d[] corners)
        {
            var db = new Database(true, true);
            // Corners are taken in pairs; an odd last corner is ignored.
            for (int i = 0; i + 1 < corners.Length; i += 2) TestHost.Box(db, corners[i], corners[i + 1]);
            db.SaveAs(Path.Combine(dir, name + ".dwg"), DwgVersion.Current);
        }

        [Fact]
        public void CatalogueSnapshotFindsLocalDrawingsAndInsertsThePart()
        {
            string dir = FreshLibrary();
            // Corners at ±5, ±5, ±20 give a 10×10×40 part, the size checked on the inserted block
            // below.
            SavePart(dir, Rod, new Point3d(-5, -5, -20), new Point3d(5, 5, 20));
            // The rod's dwg_name matches the saved file. The cam says has_dwg but has no dwg_name
            // and no drawing, so it is listed yet not insertable.
            Hw3DLibrary.SaveCache(new Hw3DLibrary.ListResult { Ok = true, Raw = "{\"ok\":true,\"count\":2,\"models\":["
                + "{\"id\":5,\"title\":\"三合一杆\",\"hw_code\":\"JGJ-MF-R-8-33-01\",\"has_dwg\":true,\"dwg_name\":\"" + Rod + ".dwg\",\"cats\":[{\"id\":3,\"slug\":\"mf\",\"name\":\"三合一\"}]},"
                + "{\"id\":6,\"title\":\"锁扣\",\"hw_code\":\"" + Cam + "\",\"has_dwg\":true,\"cats\":[{\"id\":3,\"slug\":\"mf\",\"name\":\"三合一\"}]}]}" });

            var res = Hw3DLibrary.LoadCache();
            Assert.True(res.Ok, res.Error);
            // Both models share category 3, so exactly one entry follows the all-parts entry.
            Assert.Equal(new[] { "全 部", "三合一" }, Hw3DLibrary.BuildCategories(res).ConvertAll(c => c.Name));
            Hw3DLibrary.Model rod = res.Models[0], cam = res.Models[1];
            Assert.True(Hw3DLibrary.CanInsert(rod));
            Assert.False(Hw3DLibrary.CanInsert(cam, out string why));
            // With no dwg_name, the file looked for is the code plus -3D.dwg.
            Assert.Equal("款库里没有 " + Cam + "-3D.dwg", why);
            Assert.Equal(1, res.InsertableCount);
            // A part that cannot be inserted is still offered from the cache.
            Assert.Contains(Hw3DLibrary.PartsFromCache(), p => p.Role == "锁扣" && p.Code == Cam);
            var local = Hw3DLibrary.LocalResult().Models;
            Assert.Equal("lr", Assert.Single(local).Cats[0].Slug);   // 杆 (R) bucket

            var doc = TestHost.Open("Catalogue.dwg");
            var db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                string name = HwPartLibrary.EnsureBlock(db, tr, Hw3DLibrary.ToPart(rod), out string err);
                Assert.Equal(rod.BlockName, name);
                var br = new BlockReference(Point3d.Origin, HwPartLibrary.FindBlockId(db, tr, name));
                Assert.Equal("10.0×10.0×40.0", HwPartLibrary.BoxOf(br).SizeText());
                // With no drawing for the cam, EnsureBlock returns null and fills err instead of
                // throwing.
                Assert.Null(HwPartLibrary.EnsureBlock(db, tr, Hw3DLibrary.ToPart(cam), out err));
                tr.Commit();
            }
            TestHost.Close(doc);

            // the card page the WebView2 host opens
            Assert.Contains("postMessage", File.ReadAllText(Path.Combine(Hw3DWebFiles.Ensure(), Hw3DWebFiles.HtmlName)));
        }

        [Fact]
        public void RefreshFillsTheSnapshotFromTheServerStandInAndDownloadsThePart()
        {
            // The list and the rod's drawing live under hw3d in the folder given to
            // StubServer.Start; the library itself starts empty.
            string lib = FreshLibrary(), folder = Path.Combine(TestEnv.Root, "hw3d-server"), files = Path.Combine(folder, "hw3d", "files");
            Directory.CreateDirectory(files);
            SavePart(files, Rod, new Point3d(-5, -5, -20), new Point3d(5, 5, 20));
            // This list has no has_dwg fields and the cam has no cats; the fetch must still
            // succeed.
            File.WriteAllText(Path.Combine(folder, "hw3d", "models.json"), "{\"models\":[{\"id\":5,\"title\":\"三合一杆\",\"hw_code\":\"JGJ-MF-R-8-33-01\",\"dwg_name\":\""
                + Rod + ".dwg\",\"cats\":[{\"id\":3,\"slug\":\"mf\",\"name\":\"三合一\"}]},{\"id\":6,\"title\":\"锁扣\",\"hw_code\":\"" + Cam + "\"}]}");
            using (var server = StubServer.Start(folder))
            {
                PluginSettings.Hw3DListUrl = server.Url + "/wp-json/velbelio/v1/cad-models";
                var res = Hw3DLibrary.FetchAll();
                Assert.True(res.Ok, res.Error);
                Hw3DLibrary.SaveCache(res);
                Assert.Equal(new[] { "三合一杆", "锁扣" }, Hw3DLibrary.LoadCache().Models.ConvertAll(m => m.Title));
                // The download lands in the library folder under the rod's dwg_name and matches
                // the served file byte for byte.
                Assert.Equal(Path.Combine(lib, Rod + ".dwg"), Hw3DLibrary.EnsureLocalDwg(res.Models[0], out string err));
                Assert.Equal(File.ReadAllBytes(Path.Combine(files, Rod + ".dwg")), File.ReadAllBytes(Path.Combine(lib, Rod + ".dwg")));
                // The library was empty before, so the rod becomes insertable only through the
                // download.
                Assert.True(Hw3DLibrary.CanInsert(res.Models[0]));
            }
        }

        [Fact]
        public void AuditJudgesEachPartDrawingAndWritesTheTable()
        {
            string dir = FreshLibrary();
            // With the folder gone, the audit fails before it reads any drawing.
            Directory.Delete(dir);
            var ex = Assert.Throws<InvalidOperationException>(() => CommandsHwAudit.RunAudit());
            Assert.StartsWith("款库目录不存在", ex.Message);

            Directory.CreateDirectory(dir);
            SavePart(dir, Rod, new Point3d(-5, -5, -20), new Point3d(5, 5, 20));
            // Two boxes, 40×10×10 and 2×2×2: two solids, long along X, which the audit marks as an
            // error.
            SavePart(dir, Cam, new Point3d(0, 0, 0), new Point3d(40, 10, 10), new Point3d(50, 0, 0), new Point3d(52, 2, 2));
            var doc = TestHost.Open("Audit.dwg");
            CommandsHwAudit.RunAudit();
            TestHost.Close(doc);
            string[] rows = File.ReadAllLines(Path.Combine(dir, CommandsHwAudit.CsvName));
            // A header line plus one row per drawing.
            Assert.Equal(3, rows.Length);
            // The cam's error sorts ahead of the rod's warning.
            Assert.StartsWith(Cam + ".dwg,2,3DSOLID×2,X,", rows[1]);          // worst first
            Assert.Contains("✕ 多实体 2 个", rows[1]);
            // The rod is one solid, long along Z, 10×10×40.
            Assert.StartsWith(Rod + ".dwg,1,3DSOLID×1,Z ✓,10.00×10.00×40.00,0.00,", rows[2]);
            Assert.Contains("! 基点没设", rows[2]);
        }

        [Fact]
        public void CodesRolesPicksAndPartsIniDecideHowAPartIsPlaced()
        {
            string dir = FreshLibrary();
            // Saved with the -3D suffix, which ExtractCode strips.
            SavePart(dir, Cam + "-3D", new Point3d(0, 0, 0), new Point3d(30, 10, 10));
            Assert.Equal(Cam, HwPartLibrary.ExtractCode(Cam + "-3D"));
            Assert.Equal("", HwPartLibrary.ExtractCode("层板托 大号"));
            Assert.Equal("杆", HwPartLibrary.RoleOfCode("JGJ-MF-R-8-33-01"));
            Assert.Equal("", HwPartLibrary.RoleOfCode("JGJ-MF-Q-1"));

            // what the picker stores for a role comes back as the same part
            var part = Assert.Single(HwPartLibrary.ScanLocalParts());
            // 门铰 points at a key no local part has, so it is the one reported as chosen but not
            // ready.
            HwPickStore.SaveMap(new Dictionary<string, string> { ["锁扣"] = HwPartLibrary.KeyOf(part), ["门铰"] = "X" });
            Assert.Equal(part.File, HwPartLibrary.ByCode(HwPickStore.Read().Get("锁扣")).File);
            Assert.Equal(new List<string> { "门铰" }, HwPickStore.SelectedButNotReady());

            var doc = TestHost.Open("Pose.dwg");
            var db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                string name = HwPartLibrary.EnsureBlock(db, tr, part, out string err);
                var br = new BlockReference(Point3d.Origin, HwPartLibrary.FindBlockId(db, tr, name));
                Assert.True(double.IsNaN(HwPartLibrary.SeatForPart(part, name)));     // base point at 0, no :seat
                // The 30 side runs along X; y90 turns it onto Z, giving 10×10×30.
                string pose = HwPartLibrary.AutoAxisPose(HwPartLibrary.BoxOf(br), HwPartLibrary.CountEnts(tr, br.BlockTableRecord));
                Assert.Equal("y90", pose);
                br.TransformBy(HwPartLibrary.PoseMatrix(pose));
                Assert.Equal("10.0×10.0×30.0", HwPartLibrary.BoxOf(br).SizeText());
                // parts.ini is written only after the block exists and is still honoured: z90
                // replaces the automatic pose and :seat sets 2.5. The # line does not disturb the
                // part's line.
                File.WriteAllText(Path.Combine(dir, "parts.ini"), "# 朝向 / 肩面\n" + Cam + " = z90 :seat 2.5\n");
                Assert.Equal("z90", HwPartLibrary.PoseOf(part));
                Assert.Equal(2.5, HwPartLibrary.SeatForPart(part, name));
                tr.Commit();
            }
            TestHost.Close(doc);
        }
    }
}
