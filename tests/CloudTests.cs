/*
 * Runs the plug-in's network services against a local HTTP server that serves a folder built on
 * disk. ServerFixture writes a manifest, one block drawing, thumbnails, plug-in version and
 * permission files, a zipped bundle and hole images, then starts StubServer on that folder and
 * points PluginSettings.ServerUrl at it. The "server" collection shares one fixture across every
 * test in it and stops the server when the collection ends. Each test builds its own service
 * objects, so the server folder and static settings are what tests share; ThumbRegen also writes
 * back into that folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Peltaren.ServerStub;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    /// <summary>One server stand-in (stubs/Server) on a free loopback port for every test that talks to the server; plugin_settings.json points at it.</summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Every path passed to Write is resolved against this folder, which is also the root the
        /// server serves.
        /// </summary>
        public readonly string Folder = Path.Combine(TestEnv.Root, "server");
        /// <summary>
        /// 3000 bytes where byte i is i*7 truncated to 8 bits, e.g. i=40 gives 280, stored as 24;
        /// downloaded, decrypted and converted files are compared against it byte for byte.
        /// </summary>
        public readonly byte[] Block2d = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        public readonly StubServer Server;

        public ServerFixture()
        {
            Write("library/manifest.json", "{\"version\":\"3\",\"updated_at\":\"2025-05-01 08:00:00\",\"blocks\":[{\"id\":7,\"code\":\"HG-01\","
                + "\"updated_at\":\"2025-05-01 08:00:00\",\"thumb_2d_url\":\"/library/thumb/HG-01.png\",\"thumb_2d_views\":{\"F\":\"/library/thumb/HG-01.png\"}}]}");
            Write("library/blocks/HG-01_2d.dwg", Block2d);
            Write("library/thumbs/HG-01.png", new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            Write("plugin/version.json", "{\"version\":\"9.1.0\",\"releaseNotes\":\"新版\"}");
            Write("plugin/feature-perms.json", "{\"tiers\":{\"0\":[\"LORVITOR_LIBRARY\"]}}");
            string bundle = Path.Combine(TestEnv.Root, "bundle-src");
            // Paths are relative to Folder, so ../bundle-src lands at the bundle directory
            // computed just above, outside the served tree.
            Write("../bundle-src/LorvitorFurniture.bundle/PackageContents.xml", "<ApplicationPackage />");
            var dll = new byte[4096];
            new Random(7).NextBytes(dll);
            Write("../bundle-src/LorvitorFurniture.bundle/Contents/lorvitor.dll", dll);
            // The bundle folder is zipped only after both its files are written, and into plugin/,
            // which the version.json write has already created; CreateFromDirectory needs that
            // folder to exist. The zip holds LorvitorFurniture.bundle at its top level, the layout
            // the update test looks for after staging.
            ZipFile.CreateFromDirectory(bundle, Path.Combine(Folder, "plugin", "bundle.zip"));
            Write("hole-viz/Through.png", new byte[] { 0x89, 0x50, 0x4E, 0x47, 1 });
            Write("hole-viz/Through.json", "{\"a\":1}");
            // ServerUrl is set from the running server's address, and stays set for the whole
            // collection.
            Server = StubServer.Start(Folder);
            PluginSettings.ServerUrl = Server.Url;
        }

        private void Write(string rel, object content)
        {
            string p = Path.Combine(Folder, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            // Anything other than a byte array is cast to string, so another type throws
            // InvalidCastException; the parent directory is created first because File.WriteAll*
            // does not create it.
            if (content is byte[] b) File.WriteAllBytes(p, b); else File.WriteAllText(p, (string)content);
        }

        /// <summary>
        /// Polls the condition every 50 ms up to 200 times, about 10 seconds, returning true on the
        /// first success and false on timeout. An IOException from the check counts as not yet,
        /// since a background writer may still hold the file.
        /// </summary>
        public static async Task<bool> Until(Func<bool> ok)
        {
            for (int i = 0; i < 200; i++) { try { if (ok()) return true; } catch (IOException) { } await Task.Delay(50); }
            return false;
        }

        public void Dispose() => Server.Stop();
    }

    /// <summary>
    /// Ties the fixture to the "server" name so xUnit creates one ServerFixture for all classes in
    /// that collection and disposes it, stopping the server, after the last one.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    [Collection("server")]
    public class CloudTests
    {
        private readonly ServerFixture _f;
        public CloudTests(ServerFixture f) { _f = f; }

        [Fact]
        public async Task SyncChecksTheVersionRefusesWithoutALicenceAndDownloadsBlocks()
        {
            var http = new PeltarenHttpClient();
            var cache = new CacheService();
            var sync = new SyncService(http, cache, new LicenseService(http));
            string said = null;
            // Keeps only the last progress message, which the refusal check below expects to be
            // the not-activated text.
            sync.OnProgress = (m, a, b) => said = m;
            Assert.True(await sync.CheckUpdateAsync());
            // With a fresh LicenseService the full sync is expected to refuse, while the
            // single-block download below still succeeds.
            Assert.False(await sync.SyncAsync());
            Assert.Equal("未激活授权码，无法同步", said);
            var (ok, err) = await sync.DownloadBlockAsync(7, "HG-01", "2d");
            Assert.True(ok, err);
            // The cache keeps the block encrypted; decrypting to a temp file and comparing with
            // Block2d proves the round trip, and the temp file is removed afterwards.
            string plain = cache.DecryptToTempFile("HG-01", "2d");
            Assert.Equal(_f.Block2d, File.ReadAllBytes(plain));
            cache.CleanupTempFile(plain);
        }

        [Fact]
        public async Task RegenFetchesTheBlockConvertsItAndUploadsTheDxf()
        {
            // the host's script console is stubs/AcCoreConsole, put where ThumbRegen looks for it
            string pf = Path.Combine(TestEnv.Root, "pf"), exe = Path.Combine(pf, "Autodesk", "AutoCAD 2099", "accoreconsole.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy(Path.Combine(TestEnv.RepoRoot, "stubs", "AcCoreConsole", "accoreconsole.sh"), exe, true);
            // The copied script keeps its shell form under an .exe name, so it is marked
            // executable for the loader on Unix.
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            string oldPf = Environment.GetEnvironmentVariable("ProgramFiles");
            // ThumbRegen finds the console through ProgramFiles; the old value is restored in
            // finally so a failed regen does not leave later tests pointing at the test folder.
            Environment.SetEnvironmentVariable("ProgramFiles", pf);
            var log = new List<string>();

            // The collected log becomes the assertion message, so a failed regen shows each step
            // it reported.
            try { Assert.True(await ThumbRegen.RegenAsync(new PeltarenHttpClient(), new CacheService(), 7, "HG-01", null, log.Add), string.Join("\n", log)); }
            finally { Environment.SetEnvironmentVariable("ProgramFiles", oldPf); }
            // The converted DXF is expected on the server under library/regen with the block's
            // bytes unchanged.
            Assert.Equal(_f.Block2d, File.ReadAllBytes(Path.Combine(_f.Folder, "library", "regen", "HG-01.dxf")));
            Assert.Equal("六视图已重出：HG-01（F）", log.Last());
            var manifest = JObject.Parse(File.ReadAllText(Path.Combine(_f.Folder, "library", "manifest.json")));
            // After the upload the manifest's 2D thumbnail URL carries a ?v= query.
            Assert.Contains("?v=", (string)manifest["blocks"][0]["thumb_2d_url"]);
        }

        // A drawing converted into a folder with Chinese characters in its name, such as a Chinese user's %TEMP% or a block code.
        [Fact]
        public void ConvertWritesTheDxfIntoAFolderWithChineseCharacters()
        {
            string pf = Path.Combine(TestEnv.Root, "pf"), exe = Path.Combine(pf, "Autodesk", "AutoCAD 2099", "accoreconsole.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy(Path.Combine(TestEnv.RepoRoot, "stubs", "AcCoreConsole", "accoreconsole.sh"), exe, true);
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            string dir = Path.Combine(TestEnv.Root, "用户", "铰链-01"), dwg = Path.Combine(dir, "铰链-01.dwg"), dxf = Path.Combine(dir, "铰链-01.dxf");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(dwg, _f.Block2d);
            string oldPf = Environment.GetEnvironmentVariable("ProgramFiles");
            Environment.SetEnvironmentVariable("ProgramFiles", pf);
            try { Assert.True(ThumbRegen.DwgToDxf(dwg, dxf, out string msg), msg); }
            finally { Environment.SetEnvironmentVariable("ProgramFiles", oldPf); }
            Assert.Equal(_f.Block2d, File.ReadAllBytes(dxf));
        }

        [Fact]
        public async Task UpdateCheckDownloadsAndStagesTheBundle()
        {
            // Reporting 1.0.0 as the running version makes the server's 9.1.0 an update;
            // PendingVersion is static and keeps that value.
            var upd = new PluginUpdateService(new PeltarenHttpClient(), "1.0.0");
            var info = await upd.CheckUpdateAsync();
            Assert.True(info.HasUpdate);
            Assert.Equal("9.1.0", PluginUpdateService.PendingVersion);
            var stages = new List<PluginUpdateService.UpdateStage>();
            var (ok, msg) = await upd.DownloadUpdateAsync(p => stages.Add(p.Stage));
            Assert.True(ok, msg);
            Assert.True(File.Exists(Path.Combine(PluginUpdateService.BundleStageDir, "LorvitorFurniture.bundle", "Contents", "lorvitor.dll")));
            // The generated batch script names the staged bundle with a Windows path, backslashes
            // included, whatever system the test runs on.
            Assert.Contains(@"_update\staged\LorvitorFurniture.bundle", File.ReadAllText(PluginUpdateService.UpdateBatPath));
            // Stages are collected in the order the callback fires, and the last one must be
            // Ready.
            Assert.Equal(PluginUpdateService.UpdateStage.Ready, stages.Last());
        }

        [Fact]
        public async Task StartUpRefreshPullsChangedHoleImages()
        {
            string dir = HoleVizCloud.LocalDir, json = Path.Combine(dir, "Through.json"), png = Path.Combine(dir, "Through.png");
            Directory.CreateDirectory(dir);
            // Local JSON that differs from the server's gives the refresh something to replace.
            File.WriteAllText(json, "{\"old\":1}");
            HoleVizCloud.RefreshBackground();
            // RefreshBackground returns before its work is done, so the test polls until the PNG
            // exists and the JSON holds the server's text.
            Assert.True(await ServerFixture.Until(() => File.Exists(png) && File.ReadAllText(json) == "{\"a\":1}"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_f.Folder, "hole-viz", "Through.png")), File.ReadAllBytes(png));
        }
    }
}
