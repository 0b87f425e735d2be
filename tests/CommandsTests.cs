/*
 * Drives the plug-in's Commands class inside TestHost: opening drawings, queueing the user's
 * answers with TestHost.Answer and capturing command output with TestHost.Output. Tests build
 * entities in model space inside a transaction, run a command core against the document, then open
 * a new transaction to inspect what the command left. Startup and shutdown are checked through the
 * licence state, the idle-time palette attempt and the saved preferences file; the other tests
 * cover the palette commands, the six-view blocks and the wipeout. Each test opens its own
 * document and closes it at the end, and the "host" collection keeps them from running in parallel
 * with the other host tests.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Peltaren.Services;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren.Tests
{
    /// <summary>The start and the commands of Commands.cs, as the host's console runs them (no WPF under Mono).</summary>
    [Collection("host")]
    public class CommandsTests
    {
        /// <summary>
        /// Selection prompts are answered with an entity's handle in text form, which is what
        /// TestHost.Answer receives.
        /// </summary>
        private static string H(ObjectId id) => id.Handle.ToString();

        /// <summary>
        /// AppendEntity comes before AddNewlyCreatedDBObject so the transaction takes ownership of
        /// an object already in model space; the id is returned for later lookups.
        /// </summary>
        private static ObjectId Add(Transaction tr, BlockTableRecord ms, Entity e)
        {
            var id = ms.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
            return id;
        }

        [Fact]
        public void TheStartRunsToItsReadyLineWithoutAPaletteAndTheEndSavesThePanelState()
        {
            // the start refreshes hole images from the server: never the built-in address
            if (!PluginSettings.ServerUrl.StartsWith("http://127.0.0.1")) PluginSettings.ServerUrl = "http://127.0.0.1:9";
            PreferencesService.Load().PanelVisibleOnExit = true;   // the last session ended with the palette open
            PreferencesService.Save();
            Document doc = TestHost.Open();
            TestHost.Activate(doc);
            var app = new Commands();
            // The instance held before Initialize is kept so the test can show that startup
            // replaced LicenseService.Current with a newly read one.
            LicenseService before = LicenseService.Current;
            Assert.Contains("已就绪 输入命令lorvitor即可呼出插件面板", TestHost.Output(app.Initialize));
            // the start reads the licence state itself, with no palette; with no stored licence a guarded command stops
            Assert.NotNull(LicenseService.Current);
            Assert.NotSame(before, LicenseService.Current);
            Assert.Contains(FeaturePermissions.NotActivatedText, TestHost.Output(app.MakeSixViews));
            // the palette is tried once the host is idle; here it cannot open, and that is all
            Assert.Contains("面板打开失败", TestHost.Output(AcApp.RaiseIdle));

            string prefs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorvitor", "preferences.json");
            // Deleting the file first means its existence after Terminate can only come from
            // Terminate saving it.
            File.Delete(prefs);
            app.Terminate();
            Assert.True(File.Exists(prefs));
            // The palette never opened in this run, so the saved state is false although the
            // previous session ended with it visible.
            Assert.False(PreferencesService.Load().PanelVisibleOnExit);
            TestHost.Close(doc);
        }

        [Fact]
        public void PaletteCommandsPrintTheVersionOrDiagnosticsAndReportThatThePaletteCannotOpen()
        {
            Document doc = TestHost.Open();
            var app = new Commands();
            string said = TestHost.Output(app.TogglePalette);
            Assert.Contains("LORVITOR CAD 家具制图插件 " + Commands.PluginVersion, said);
            // Without a palette the command reports the failure as an alert line next to the
            // version banner.
            Assert.Contains("[alert]", said);
            // With LORVITOR_DIAG=1 the same command adds a diagnostic line with the assembly
            // version; setting it to null in finally removes the variable for later tests.
            Environment.SetEnvironmentVariable("LORVITOR_DIAG", "1");
            try { said = TestHost.Output(app.TogglePalette); }
            finally { Environment.SetEnvironmentVariable("LORVITOR_DIAG", null); }
            Assert.Contains("[诊断] 版本 = " + typeof(Commands).Assembly.GetName().Version, said);
            // Relicense also needs the palette, so it reports the same opening failure.
            Assert.Contains("面板打开失败", TestHost.Output(app.Relicense));
            TestHost.Close(doc);
        }

        [Fact]
        public void SixViewsMakesTheSixBlocksInAGridAndClearsTheSource()
        {
            Document doc = TestHost.Open();
            Database db = doc.Database;
            ObjectId f, b;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                f = Add(tr, ms, new Line(new Point3d(0, 0, 0), new Point3d(40, 20, 0)));
                b = Add(tr, ms, new Line(new Point3d(100, 0, 0), new Point3d(130, 10, 0)));
                tr.Commit();
            }
            // Answers in prompt order: front source by handle, its base point, back source by
            // handle, its base point, then the code typed in lower case, which the block names
            // show upper-cased.
            TestHost.Answer(H(f), "0,0", H(b), "100,0", "cn-sk-15mm");
            new Commands().MakeSixViewsCore(doc);

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Every object still in model space after the command must be a block reference,
                // which shows the two source lines were erased.
                var refs = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).Where(o => !o.IsErased).ToList();
                Assert.All(refs, o => Assert.IsType<BlockReference>(o));
                var names = refs.Cast<BlockReference>().Select(r => r.Name).OrderBy(n => n).ToArray();
                // Names are sorted so the check does not depend on insertion order; each is the
                // upper-cased code, -2D- and one view letter.
                Assert.Equal(new[] { "B", "F", "L", "R", "T", "U" }.Select(v => "CN-SK-15MM-2D-" + v), names);
                // Keyed by the last character of each name, the view letter.
                var byName = refs.Cast<BlockReference>().ToDictionary(r => r.Name.Substring(r.Name.Length - 1));
                // Grid layout: T sits below L and L below F, while F lies left of B.
                Assert.True(byName["T"].Position.Y < byName["L"].Position.Y && byName["L"].Position.Y < byName["F"].Position.Y);
                Assert.True(byName["F"].Position.X < byName["B"].Position.X);
            }
            TestHost.Close(doc);
        }

        [Fact]
        public void SixViewsUnderACodeWhoseBlocksExistKeepsTheSelectedSource()
        {
            Document doc = TestHost.Open();
            Database db = doc.Database;
            // Each call adds a fresh pair of lines, so the second run gets sources distinct from
            // the first run's.
            ObjectId[] Lines()
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    var ids = new[] { Add(tr, ms, new Line(new Point3d(0, 0, 0), new Point3d(40, 20, 0))),
                                      Add(tr, ms, new Line(new Point3d(100, 0, 0), new Point3d(130, 10, 0))) };
                    tr.Commit();
                    return ids;
                }
            }
            var first = Lines();
            TestHost.Answer(H(first[0]), "0,0", H(first[1]), "100,0", "cn-sk-15mm");
            new Commands().MakeSixViewsCore(doc);
            // the same code again: its six blocks are there already, so nothing new is made and nothing is cleared
            var again = Lines();
            TestHost.Answer(H(again[0]), "0,0", H(again[1]), "100,0", "cn-sk-15mm");
            new Commands().MakeSixViewsCore(doc);

            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The third argument opens erased objects too; without it GetObject throws on an
                // erased id instead of letting IsErased be checked.
                Assert.All(again, id => Assert.False(tr.GetObject(id, OpenMode.ForRead, true).IsErased));
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Still six block references in total, so the second run added none.
                Assert.Equal(6, ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).Count(o => !o.IsErased && o is BlockReference));
            }
            TestHost.Close(doc);
        }

        [Fact]
        public void WipeoutGoesBehindTheSelectionWithATwoUnitMargin()
        {
            Document doc = TestHost.Open();
            Database db = doc.Database;
            ObjectId a;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                a = Add(tr, ms, new Line(new Point3d(0, 0, 0), new Point3d(10, 5, 0)));
                tr.Commit();
            }
            // Only the selection is answered before the wipeout command runs.
            TestHost.Answer(H(a));
            Assert.Contains("✓ WPT 完成", TestHost.Output(() => new Commands().WipeoutToBackCore(doc)));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                var w = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Wipeout>().Single();
                // The line spans 0..10 by 0..5; a margin of 2 on each side gives -2..12 by -2..7.
                Assert.Equal(new Point3d(-2, -2, 0), w.GeometricExtents.MinPoint);
                Assert.Equal(new Point3d(12, 7, 0), w.GeometricExtents.MaxPoint);
            }
            TestHost.Close(doc);
        }
    }
}
