/*
 * Keeps a local folder of preview images and their JSON sidecars in step with a server, and pushes
 * edited sidecars back to it. RefreshBackground starts a background thread that fetches a
 * manifest, compares each listed file's SHA-1 with the local copy and downloads only the files
 * that differ. After a successful pass it is throttled to once per ten minutes. NotifyJsonChanged
 * works only for admin licenses: it records the edited sidecar name and debounces uploads through
 * a dispatcher timer, whose tick hands the actual PUT to a background thread. _lock guards the
 * throttle timestamp and the pending upload name that these paths share. Exceptions in the sync
 * and upload workers are caught and ignored.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Peltaren;
using Peltaren.Services;
using SD = System.Drawing;
using SDI = System.Drawing.Imaging;
using WF = System.Windows.Forms;
using Path = System.IO.Path;

namespace Peltaren
{
    /// <summary>
    /// 热同步：开机/静默周期从云端比 sha1，差异则拉 PNG+JSON。
    /// </summary>
    public static class HoleVizCloud
    {
        /// <summary>
        /// Created lazily by Http, which applies the license code on creation; UploadWorker applies
        /// it again before each upload.
        /// </summary>
        private static Services.PeltarenHttpClient _http;
        private static readonly object _lock = new object();
        /// <summary>
        /// Start time of the last sync. Together with _syncedOk it throttles RefreshBackground, and
        /// it is read and written under _lock.
        /// </summary>
        private static DateTime _lastAttempt = DateTime.MinValue;
        /// <summary>
        /// Set after SyncNow has walked the whole manifest, even if single-file downloads failed;
        /// nothing resets it.
        /// </summary>
        private static bool _syncedOk;
        private const int RefreshMinMinutes = 10;
        // PUT 去抖计时器 & 上传时间戳（详见 NotifyJsonChanged 与 ScheduleUpload）
        private static DateTime _lastUpload = DateTime.MinValue;
        /// <summary>
        /// The single JSON file name waiting to be uploaded, or null when nothing is pending; the
        /// timer tick takes and clears it under _lock.
        /// </summary>
        private static string _pendingUploadFile;
        private static DispatcherTimer _uploadTimer;

        /// <summary>
        /// Builds the path on every access without creating the folder; SyncNow creates it before
        /// writing.
        /// </summary>
        public static string LocalDir
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "Peltaren", "HoleViz");
            }
        }

        private static Services.PeltarenHttpClient Http
        {
            get
            {
                if (_http == null)
                {
                    _http = new Services.PeltarenHttpClient();
                    RefreshCredential();
                }
                return _http;
            }
        }

        /// <summary>
        /// Copies the current license code onto the client only when it is non-empty, so an empty
        /// code keeps the previous credential; exceptions from the lookup are ignored.
        /// </summary>
        private static void RefreshCredential()
        {
            try
            {
                string code = Peltaren.Services.LicenseService.CurrentCode;
                if (!string.IsNullOrEmpty(code))
                    _http.Credential = code;
            }
            catch { }
        }

        public static void RefreshBackground()
        {
            // Example: after a successful pass at 09:00, a call at 09:05 returns at once and a
            // call at 09:11 starts a new pass; until a pass succeeds, every call starts one.
            lock (_lock)
            {
                // 已经同步成功且没超过刷新最小间隔的话，跳过以避免重复打
                if (_syncedOk && (DateTime.Now - _lastAttempt).TotalMinutes < RefreshMinMinutes) return;
                _lastAttempt = DateTime.Now;
            }
            try
            {
                // Runs the sync off the caller's thread so the caller never waits on the network;
                // as a background thread it does not keep the process alive.
                var th = new System.Threading.Thread(SyncWorker);
                th.IsBackground = true;
                th.Start();
            }
            catch { }
        }

        private static void SyncWorker()
        {
            // Blocks this worker thread on the async sync. A failed manifest fetch or unparsable
            // JSON ends the pass and leaves _syncedOk unchanged.
            try { SyncNow().GetAwaiter().GetResult(); }
            catch { }
        }

        private static async Task SyncNow()
        {
            // 先拿 manifest
            string manifestJson = await Http.GetStringAsync("/hole-viz/manifest", false);
            // Expected shape is a kinds array whose items carry file plus optional png and json
            // objects, each with a sha1; without kinds the pass ends and is not marked successful.
            JObject m = JObject.Parse(manifestJson);
            var kinds = m["kinds"] as JArray;
            if (kinds == null) return;

            string dir = LocalDir;
            Directory.CreateDirectory(dir);

            foreach (JToken item in kinds)
            {
                string file = (string)item["file"];
                if (string.IsNullOrEmpty(file)) continue;
                var png = item["png"];
                var json = item["json"];
                // 文件形式是 "<kind>.<ext>"
                SyncOne(file, "png", png, dir);
                SyncOne(file, "json", json, dir);
            }
            _syncedOk = true;
        }

        /// <summary>
        /// Downloads kind.ext only when the manifest gives a non-empty sha1 that differs, ignoring
        /// case, from the local hash. A local file that cannot be hashed yields an empty string and
        /// is downloaded again.
        /// </summary>
        private static void SyncOne(string kind, string ext, JToken st, string dir)
        {
            if (st == null || st.Type == JTokenType.Null) return;
            string sha = (string)st["sha1"];
            if (string.IsNullOrEmpty(sha)) return;

            string remoteFile = kind + "." + ext;
            string localPath = Path.Combine(dir, remoteFile);
            // A kind such as ../x would resolve outside the folder, so it is skipped.
            if (!IsInsideDir(dir, localPath)) return;

            if (File.Exists(localPath) && string.Equals(Sha1(localPath), sha, StringComparison.OrdinalIgnoreCase))
                return; // 已是最新

            try
            {
                string url = Http.ServerUrl + "/hole-viz/file/" + remoteFile;
                // Waits synchronously, which is acceptable here because this runs on the sync
                // worker thread.
                Http.DownloadToFileAsync(url, localPath).GetAwaiter().GetResult();
            }
            catch { /* 单个文件失败不影响其它 */ }
        }

        private static bool IsInsideDir(string dir, string path)
        {
            try
            {
                string baseDir = Path.GetFullPath(dir);
                // The trailing separator stops a sibling such as ...\HoleViz2\a.png from passing
                // the prefix test. A path that cannot be normalized counts as outside.
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                    baseDir += Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns 40 lowercase hex characters, or an empty string when the file cannot be opened
        /// or read.
        /// </summary>
        internal static string Sha1(string path)
        {
            try
            {
                using (SHA1 sha = SHA1.Create())
                using (FileStream fs = File.OpenRead(path))
                {
                    byte[] h = sha.ComputeHash(fs);
                    return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// 从插件 SaveConfig 端调，把"sidecar 被向导改了"的消息推到云。
        /// 实现细节：
        /// ① 立刻记下待上传文件名；
        /// ② 用一个 900ms 的 DispatcherTimer 去抖——连续 N 次保存只合并成最后一次 PUT；
        /// ③ 同时还有一个独立的"最小间隔 2 秒"闸门，防止连点时仍高频打服务器。
        /// 失败全静默。
        /// </summary>
        public static void NotifyJsonChanged(string kindOrJsonPath)
        {
            try
            {
                if (!Peltaren.Services.LicenseService.CurrentIsAdmin) return;
                // Only the base name is used, so "foo", "foo.json" and "C:\x\foo.json" all queue
                // foo.json from the local folder.
                string name = Path.GetFileNameWithoutExtension(kindOrJsonPath);
                if (string.IsNullOrEmpty(name)) return;

                lock (_lock)
                {
                    // Only one name is held, so saving another kind before the tick replaces the
                    // earlier name.
                    _pendingUploadFile = name + ".json";
                }
                ScheduleUpload();
            }
            catch { }
        }

        /// <summary>(用 IsAdmin 过后) —— 重置去抖计时器，900ms 后真正发一次 PUT。</summary>
        private static void ScheduleUpload()
        {
            // The timer binds to the dispatcher of the thread that first calls this method, and
            // its ticks run on that thread. That thread must therefore run a WPF dispatcher loop.
            if (_uploadTimer == null)
            {
                _uploadTimer = new DispatcherTimer();
                _uploadTimer.Interval = TimeSpan.FromMilliseconds(900);
                _uploadTimer.Tick += delegate
                {
                    _uploadTimer.Stop();
                    string f;
                    // Taking and clearing the name under the lock lets a save arriving during the
                    // tick queue a fresh upload instead of being dropped.
                    lock (_lock) { f = _pendingUploadFile; _pendingUploadFile = null; }
                    if (string.IsNullOrEmpty(f)) return;
                    // 最小间隔 2s
                    if ((DateTime.Now - _lastUpload).TotalSeconds < 2)
                    {
                        // If under 2 s have passed since the last PUT, the timer is re-armed for
                        // another 900 ms. The pending name is put back unless a newer save set one.
                        lock (_lock) { if (_pendingUploadFile == null) _pendingUploadFile = f; }
                        ScheduleUpload();
                        return;
                    }
                    // Stamped when the upload thread starts, not when the PUT finishes, so the
                    // 2-second gap is measured between starts.
                    _lastUpload = DateTime.Now;
                    try
                    {
                        // The PUT blocks, so it runs on a background thread to keep the dispatcher
                        // responsive.
                        var th = new System.Threading.Thread(() => UploadWorker(f));
                        th.IsBackground = true;
                        th.Start();
                    }
                    catch { }
                };
            }
            try
            {
                // Stop followed by Start restarts the 900 ms countdown. Example: saves at 0, 300
                // and 600 ms produce one tick at about 1500 ms.
                _uploadTimer.Stop();
                _uploadTimer.Start();
            }
            catch { }
        }

        private static void UploadWorker(string jsonFile)
        {
            try
            {
                RefreshCredential();
                string path = Path.Combine(LocalDir, jsonFile);
                if (!File.Exists(path)) return;
                string txt = File.ReadAllText(path, Encoding.UTF8);
                // Parsing before sending means a file that is not valid JSON throws, and no
                // request is made.
                JObject o = JObject.Parse(txt);
                string kind = Path.GetFileNameWithoutExtension(jsonFile);
                // The kind is the file name without its extension, so foo.json is sent to
                // /hole-viz/json/foo.
                Http.PutAsync<JObject>("/hole-viz/json/" + kind, o, true).GetAwaiter().GetResult();
            }
            catch { }
        }
    }
}
