// Stand-in for the plug-in's server (the address in PluginSettings.ServerUrl), on 127.0.0.1 only.
// Licence and account routes always refuse, with the error body PeltarenHttpClient reads: this server grants no licence.
// Content routes serve and update a folder given on the command line:
//   library/manifest.json        {"version","updated_at","blocks":[{"id","code","updated_at","thumb_2d_url",...}]}
//   library/blocks/<code>_<2d|3d>.dwg   block files (sent AES-256-GCM encrypted, as CacheService decrypts them)
//   library/thumbs/<name>        served at /library/thumb/<name>
//   library/regen/<code>.dxf     written by /library/regen-thumbs (the stand-in stores the DXF; it renders no views)
//   plugin/version.json          {"version","releaseNotes","notify"}; sizes come from plugin/lorvitor.dll and plugin/bundle.zip
//   plugin/feature-perms.json    served as is
//   plugin/settings.json         served as is: the About window's keys (about_title, about_author, about_qrcode, ...)
//   hole-viz/<kind>.png|.json    hole reference images; PUT /hole-viz/json/<kind> rewrites the JSON
//   hw3d/models.json             the 3D catalogue's list (PluginSettings.Hw3DListUrl = <url>/wp-json/velbelio/v1/cad-models), in
//                                Hw3DLibrary's form {"count","models":[{"id","title","hw_code","dwg_name","cats",...}]}; sent with count,
//                                and for a model whose hw3d/files/<dwg_name> exists its has_dwg, dwg_size, updated_at (file time) and
//                                dwg_url; a <dwg_name stem>.png there gives has_preview and preview_url. hw3d/files/<name> is /hw3d/file/<name>
// Run: mono PeltarenServerStub.exe <folder> [port, default 5081]; tests use StubServer.Start(folder) (free port) and Stop().
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Peltaren.Services;

namespace Peltaren.ServerStub
{
    /// <summary>
    /// Serves a folder over HTTP on a loopback address. Start, when given port 0, briefly binds a
    /// TcpListener to port 0 to learn a free port, then starts the HttpListener on it and a
    /// background thread whose Loop accepts requests and hands each one to the thread pool. Loop
    /// ends when Stop closes the listener, because GetContext then throws. Handle matches the path,
    /// with any trailing slash trimmed, against the fixed routes first, then against the prefix
    /// routes that need GET or PUT, and answers 404 otherwise. A missing file or folder turns into
    /// a JSON 404, any other exception into a JSON 400. Handlers run at the same time on pool
    /// threads, so the manifest, the model list and the rewritten JSON files are read and written
    /// under the shared _lock.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        public const string LicenceRefused = "授权码无效：本服务器不发放授权";
        public const string LoginRefused = "账号或密码不正确：本服务器不发放授权";
        public const string SessionRefused = "登录已失效：本服务器不发放授权";

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();

        public string Folder { get; }
        public int Port { get; }
        public string Url => "http://127.0.0.1:" + Port;

        private StubServer(string folder, int port)
        {
            Folder = Path.GetFullPath(folder);
            Port = port;
        }

        /// <summary>Starts serving <paramref name="folder"/>; port 0 takes a free loopback port.</summary>
        public static StubServer Start(string folder, int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var s = new StubServer(folder, port);
            s._listener.Prefixes.Add(s.Url + "/");
            s._listener.Start();
            new Thread(s.Loop) { IsBackground = true, Name = "PeltarenServerStub" }.Start();
            return s;
        }

        public void Stop() { try { _listener.Close(); } catch { } }
        public void Dispose() => Stop();

        public static int Main(string[] args)
        {
            if (args.Length < 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: PeltarenServerStub <content-folder> [port, default 5081]");
                return 2;
            }
            var s = Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 5081);
            Console.WriteLine("PeltarenServerStub listening on " + s.Url + "/ serving " + s.Folder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath.TrimEnd('/'), m = req.HttpMethod;
            try
            {
                switch (path)
                {
                    case "/auth/activate": Json(ctx, 403, new { success = false, error = LicenceRefused, needUnbind = false }); return;
                    case "/auth/verify": Json(ctx, 403, new { valid = false, error = LicenceRefused }); return;
                    case "/account/login": Json(ctx, 401, new { ok = false, error = LoginRefused, code = "BAD_LOGIN" }); return;
                    case "/account/activate":
                    case "/account/deactivate":
                    case "/account/logout": Json(ctx, 401, new { ok = false, error = SessionRefused, code = "NEED_LOGIN", needLogin = true }); return;
                    case "/library/version":
                        var man = Manifest();
                        Json(ctx, 200, new { version = (string)man["version"], latest_block_at = (string)man["updated_at"] });
                        return;
                    case "/library/manifest": Json(ctx, 200, Manifest()); return;
                    case "/block/download": BlockDownload(ctx); return;
                    case "/library/regen-thumbs": Regen(ctx); return;
                    case "/plugin/version": PluginVersion(ctx); return;
                    case "/plugin/download": Serve(ctx, Path.Combine("plugin", req.QueryString["fmt"] == "zip" ? "bundle.zip" : "lorvitor.dll")); return;
                    case "/plugin/feature-perms": Serve(ctx, Path.Combine("plugin", "feature-perms.json")); return;
                    case "/plugin/settings": Serve(ctx, Path.Combine("plugin", "settings.json")); return;
                    case "/hole-viz/manifest": HoleVizManifest(ctx); return;
                    case "/wp-json/velbelio/v1/cad-models": Hw3DList(ctx); return;
                }
                if (path.StartsWith("/library/thumb/") && m == "GET") { Serve(ctx, Path.Combine("library", "thumbs", Name(path, "/library/thumb/"))); return; }
                if (path.StartsWith("/hole-viz/file/") && m == "GET") { Serve(ctx, Path.Combine("hole-viz", Name(path, "/hole-viz/file/"))); return; }
                if (path.StartsWith("/hw3d/file/") && m == "GET") { Serve(ctx, Path.Combine("hw3d", "files", Name(path, "/hw3d/file/"))); return; }
                if (path.StartsWith("/hole-viz/json/") && m == "PUT")
                {
                    var o = JObject.Parse(new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd());
                    string dest = Full(Path.Combine("hole-viz", Name(path, "/hole-viz/json/") + ".json"));
                    lock (_lock) File.WriteAllText(dest, o.ToString(Formatting.Indented), new UTF8Encoding(false));
                    Json(ctx, 200, new { ok = true, sha1 = Hex(SHA1.Create(), File.ReadAllBytes(dest)) });
                    return;
                }
                Json(ctx, 404, new { error = "没有这个接口：" + m + " " + path });
            }
            catch (IOException ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException) { Json(ctx, 404, new { error = ex is FileNotFoundException f && f.FileName != null ? "文件不存在：" + Path.GetFileName(f.FileName) : ex.Message }); }
            catch (Exception ex) { Json(ctx, 400, new { error = ex.Message }); }
        }

        // ===== library =====

        private JObject Manifest()
        {
            lock (_lock) return JObject.Parse(File.ReadAllText(Full(Path.Combine("library", "manifest.json"))));
        }

        private JObject BlockOf(JObject manifest, int id)
            => manifest["blocks"]?.OfType<JObject>().FirstOrDefault(b => (int?)b["id"] == id)
               ?? throw new FileNotFoundException("图库里没有这个图块：id=" + id);

        /// <summary>Encrypts for the fingerprint PeltarenHttpClient sends, with CacheService's key rule SHA256(its SERVER_SECRET + fingerprint); the secret is read from the plug-in.</summary>
        private void BlockDownload(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            string type = q["type"] == "3d" ? "3d" : "2d";
            var block = BlockOf(Manifest(), int.Parse(q["id"] ?? ""));
            byte[] plain = File.ReadAllBytes(Full(Path.Combine("library", "blocks", Name((string)block["code"]) + "_" + type + ".dwg")));
            string secret = (string)typeof(CacheService).GetField("SERVER_SECRET", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
            byte[] key, nonce = new byte[12];
            using (var sha = SHA256.Create()) key = sha.ComputeHash(Encoding.UTF8.GetBytes(secret + (ctx.Request.Headers["X-Machine-Fingerprint"] ?? "")));
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce));
            var output = new byte[gcm.GetOutputSize(plain.Length)];
            gcm.DoFinal(output, gcm.ProcessBytes(plain, 0, plain.Length, output, 0));
            int n = output.Length - 16;
            Json(ctx, 200, new
            {
                encrypted_data = Convert.ToBase64String(output, 0, n),
                iv = Hex(nonce),
                tag = Hex(output.Skip(n).ToArray()),
                hash = (string)block["file_hash"] ?? Hex(SHA256.Create(), plain),
            });
        }

        /// <summary>Stores the uploaded DXF and marks the block updated (new time, thumbnail URL with a new version).</summary>
        private void Regen(HttpListenerContext ctx)
        {
            var parts = Multipart(ctx.Request);
            string code = parts.TryGetValue("code", out var c) ? Encoding.UTF8.GetString(c).Trim() : "";
            if (code.Length == 0 || !parts.TryGetValue("file", out var dxf) || dxf.Length == 0) { Json(ctx, 400, new { error = "缺少代号或 dxf 文件" }); return; }
            string dir = Full(Path.Combine("library", "regen"));
            Directory.CreateDirectory(dir);
            lock (_lock)
            {
                File.WriteAllBytes(Path.Combine(dir, Name(code) + ".dxf"), dxf);
                string mp = Full(Path.Combine("library", "manifest.json"));
                var man = JObject.Parse(File.ReadAllText(mp));
                var block = man["blocks"]?.OfType<JObject>().FirstOrDefault(b => string.Equals((string)b["code"], code, StringComparison.OrdinalIgnoreCase));
                if (block == null) { Json(ctx, 404, new { error = "图库里没有这个代号：" + code }); return; }
                string stamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                block["updated_at"] = stamp;
                string thumb = (string)block["thumb_2d_url"];
                if (!string.IsNullOrEmpty(thumb)) block["thumb_2d_url"] = thumb.Split('?')[0] + "?v=" + DateTime.UtcNow.Ticks;
                File.WriteAllText(mp, man.ToString(Formatting.Indented), new UTF8Encoding(false));
                var views = (block["thumb_2d_views"] as JObject)?.Properties().Select(p => p.Name).ToArray() ?? new string[0];
                Json(ctx, 200, new { ok = true, code, views });
            }
        }

        // ===== plugin / hole-viz =====

        private void PluginVersion(HttpListenerContext ctx)
        {
            var o = JObject.Parse(File.ReadAllText(Full(Path.Combine("plugin", "version.json"))));
            FileInfo dll = new FileInfo(Full(Path.Combine("plugin", "lorvitor.dll"))), zip = new FileInfo(Full(Path.Combine("plugin", "bundle.zip")));
            o["fileName"] = "lorvitor.dll";
            o["fileSize"] = dll.Exists ? dll.Length : 0;
            o["bundleSize"] = zip.Exists ? zip.Length : 0;
            Json(ctx, 200, o);
        }

        private void HoleVizManifest(HttpListenerContext ctx)
        {
            string dir = Full("hole-viz");
            var kinds = new JArray();
            if (Directory.Exists(dir))
                foreach (var g in Directory.GetFiles(dir).Where(f => f.EndsWith(".png") || f.EndsWith(".json")).GroupBy(Path.GetFileNameWithoutExtension).OrderBy(g => g.Key))
                {
                    var k = new JObject { ["file"] = g.Key };
                    foreach (var ext in new[] { "png", "json" })
                    {
                        string f = g.FirstOrDefault(x => x.EndsWith("." + ext));
                        k[ext] = f == null ? null : new JObject { ["sha1"] = Hex(SHA1.Create(), File.ReadAllBytes(f)) };
                    }
                    kinds.Add(k);
                }
            Json(ctx, 200, new JObject { ["kinds"] = kinds });
        }

        // ===== 3D catalogue =====

        /// <summary>hw3d/models.json with the count, and each model's dwg and preview facts and URLs taken from hw3d/files.</summary>
        private void Hw3DList(HttpListenerContext ctx)
        {
            JObject o;
            lock (_lock) o = JObject.Parse(File.ReadAllText(Full(Path.Combine("hw3d", "models.json"))));
            var models = o["models"] as JArray ?? new JArray();
            foreach (var mo in models.OfType<JObject>())
            {
                string dwg = (string)mo["dwg_name"] ?? "", png = Path.ChangeExtension(dwg, ".png");
                var f = new FileInfo(Full(Path.Combine("hw3d", "files", dwg)));
                if (f.Exists)
                {
                    mo["has_dwg"] = true;
                    mo["dwg_size"] = f.Length;
                    mo["updated_at"] = f.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss");
                    mo["dwg_url"] = Url + "/hw3d/file/" + Uri.EscapeDataString(dwg);
                }
                if (File.Exists(Full(Path.Combine("hw3d", "files", png)))) { mo["has_preview"] = true; mo["preview_url"] = Url + "/hw3d/file/" + Uri.EscapeDataString(png); }
            }
            o["count"] = models.Count;
            Json(ctx, 200, o);
        }

        // ===== helpers =====

        /// <summary>A plain file name from the request; anything with a path part is refused.</summary>
        private static string Name(string s, string prefix = "")
        {
            string n = Uri.UnescapeDataString(s.Substring(prefix.Length));
            if (n.Length == 0 || n.Contains("..") || n.IndexOfAny(new[] { '/', '\\' }) >= 0) throw new ArgumentException("名称不合法：" + n);
            return n;
        }

        private string Full(string rel) => Path.Combine(Folder, rel);

        private void Serve(HttpListenerContext ctx, string rel)
        {
            byte[] data;
            lock (_lock) data = File.ReadAllBytes(Full(rel));
            Send(ctx, 200, rel.EndsWith(".json") ? "application/json; charset=utf-8" : "application/octet-stream", data);
        }

        private static void Json(HttpListenerContext ctx, int status, object body)
            => Send(ctx, status, "application/json; charset=utf-8", new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(body)));

        private static void Send(HttpListenerContext ctx, int status, string type, byte[] data)
        {
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
            }
            finally { try { ctx.Response.Close(); } catch { } }
        }

        private static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        private static string Hex(HashAlgorithm h, byte[] b) { using (h) return Hex(h.ComputeHash(b)); }

        /// <summary>Just enough multipart/form-data for the regen upload: part name → bytes.</summary>
        private static Dictionary<string, byte[]> Multipart(HttpListenerRequest req)
        {
            var parts = new Dictionary<string, byte[]>();
            var ms = new MemoryStream();
            req.InputStream.CopyTo(ms);
            byte[] body = ms.ToArray();
            var bm = Regex.Match(req.ContentType ?? "", "boundary=\"?([^\";]+)\"?");
            if (!bm.Success) return parts;
            byte[] delim = Encoding.ASCII.GetBytes("--" + bm.Groups[1].Value), sep = Encoding.ASCII.GetBytes("\r\n\r\n");
            for (int pos = Find(body, delim, 0), next; pos >= 0; pos = next)
            {
                int start = pos + delim.Length;
                next = Find(body, delim, start);
                int head = Find(body, sep, start);
                if (next < 0 || head < 0 || head > next) break;
                var nm = Regex.Match(Encoding.UTF8.GetString(body, start, head - start), "(?<![a-z*])name=\"?([^\";\\r\\n]+)\"?");
                int from = head + 4, len = next - 2 - from;
                if (nm.Success && len >= 0) parts[nm.Groups[1].Value] = body.Skip(from).Take(len).ToArray();
            }
            return parts;
        }

        private static int Find(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
