/*
 * Keeps the local block cache in step with the server library. The constructor reloads a version
 * key and sync time from a small JSON state file, and CheckUpdateAsync compares that key with the
 * server's. SyncAsync downloads the manifest, fetches thumbnails that are missing from the cache,
 * and re-downloads only the blocks that are already cached and flagged for refresh, then stores
 * the new state. DownloadBlockAsync fetches one block and stores its encrypted bytes and metadata.
 * Both sync paths report progress through OnProgress as a message with current and total counts.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Peltaren.Models;

namespace Peltaren.Services
{
    public class SyncService
    {
        private readonly PeltarenHttpClient _http;
        private readonly CacheService _cache;
        private readonly LicenseService _license;

        public LibraryManifest Manifest { get; private set; }
        public string LocalVersion { get; private set; }
        public DateTime LastSyncTime { get; private set; }

        // Progress callback
        public Action<string, int, int> OnProgress;

        public SyncService(PeltarenHttpClient http, CacheService cache, LicenseService license)
        {
            _http = http;
            _cache = cache;
            _license = license;
            // State must be loaded here so CachedVersion is ready before any update check runs.
            LoadLocalState();
        }

        private class SyncState
        {
            public string Version { get; set; }
            public string LastSyncTime { get; set; }
        }

        private string _statePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peltaren", "sync_state.dat");

        public string CachedVersion { get; private set; }

        /// <summary>
        /// If the file is missing or unreadable, CachedVersion stays null and LastSyncTime stays at
        /// its default. Any exception, including malformed JSON or an unparsable date, is
        /// swallowed.
        /// </summary>
        private void LoadLocalState()
        {
            try
            {
                if (File.Exists(_statePath))
                {
                    var json = File.ReadAllText(_statePath);
                    var state = SimpleJson.Deserialize<SyncState>(json);
                    // The key takes the form "version_time", with "0" for a missing part, so a
                    // state file with version "2" and no time yields "2_0".
                    CachedVersion = (state.Version ?? "0") + "_" + (state.LastSyncTime ?? "0");
                    LastSyncTime = !string.IsNullOrEmpty(state.LastSyncTime) ? DateTime.Parse(state.LastSyncTime) : DateTime.MinValue;
                }
            }
            catch { }
        }

        private void SaveLocalState(string latestBlockAt)
        {
            try
            {
                var dir = Path.GetDirectoryName(_statePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // The version is written from the manifest, or as "1.0.0" when none is loaded; the
                // time falls back to the current UTC time in round-trip format when the manifest gives none.
                var state = new SyncState { Version = Manifest?.Version ?? "1.0.0", LastSyncTime = latestBlockAt ?? DateTime.UtcNow.ToString("o") };
                File.WriteAllText(_statePath, SimpleJson.Serialize(state));
            }
            catch { }
        }

        /// <summary>
        /// The key checked here is the server version joined to LatestBlockAt in the same "a_b"
        /// form. A null CachedVersion never matches, so a first run reports an update, while any
        /// request failure reports none.
        /// </summary>
        public async Task<bool> CheckUpdateAsync()
        {
            try
            {
                var ver = await _http.GetAsync<VersionResponse>("/library/version", true);
                var serverVersion = ver.Version + "_" + (ver.LatestBlockAt ?? "0");
                return serverVersion != CachedVersion;
            }
            catch { return false; }
        }

        public async Task<string> GetServerVersionAsync()
        {
            try
            {
                // Returns null instead of throwing when the request fails.
                var ver = await _http.GetAsync<VersionResponse>("/library/version", true);
                return ver.Version;
            }
            catch { return null; }
        }

        public async Task<bool> SyncAsync()
        {
            // Without activation the method reports a message and returns false before making any
            // request.
            if (!_license.IsActivated)
            {
                OnProgress?.Invoke("未激活授权码，无法同步", 0, 0);
                return false;
            }
            try
            {
                OnProgress?.Invoke("正在获取图库索引...", 0, 0);
                // A failure while fetching the manifest, or a null manifest or block list, lands
                // in the outer catch and fails the whole sync.
                Manifest = await _http.GetAsync<LibraryManifest>("/library/manifest", true);

                var total = Manifest.Blocks.Count;
                var current = 0;
                var thumbDownloaded = 0;
                var blockRefreshed = 0;

                foreach (var block in Manifest.Blocks)
                {
                    current++;
                    OnProgress?.Invoke($"同步缩略图 {current}/{total}...", current, total);

                    // Download thumbnails if missing
                    if (!string.IsNullOrEmpty(block.Thumb2dUrl) && _cache.GetCachedThumbnailPath(block.Thumb2dUrl) == null)
                    {
                        // Each thumbnail download has its own catch, so one bad URL does not stop
                        // the loop. Only 2D thumbnails add to the count that is reported.
                        try
                        {
                            var thumbData = await _http.DownloadFileAsync(block.Thumb2dUrl);
                            _cache.CacheThumbnail(block.Thumb2dUrl, thumbData);
                            thumbDownloaded++;
                        }
                        catch { }
                    }

                    if (block.Thumb2dViews != null)
                    {
                        foreach (var kv in block.Thumb2dViews)
                        {
                            if (!string.IsNullOrEmpty(kv.Value) && _cache.GetCachedThumbnailPath(kv.Value) == null)
                            {
                                try
                                {
                                    var thumbData = await _http.DownloadFileAsync(kv.Value);
                                    _cache.CacheThumbnail(kv.Value, thumbData);
                                    thumbDownloaded++;
                                }
                                catch { }
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(block.Thumb3dUrl) && _cache.GetCachedThumbnailPath(block.Thumb3dUrl) == null)
                    {
                        try
                        {
                            var thumbData = await _http.DownloadFileAsync(block.Thumb3dUrl);
                            _cache.CacheThumbnail(block.Thumb3dUrl, thumbData);
                        }
                        catch { }
                    }

                    if (!string.IsNullOrEmpty(block.Thumb3dFramesUrl) && _cache.GetCachedThumbnailPath(block.Thumb3dFramesUrl) == null)
                    {
                        try
                        {
                            var thumbData = await _http.DownloadFileAsync(block.Thumb3dFramesUrl);
                            _cache.CacheThumbnail(block.Thumb3dFramesUrl, thumbData);
                        }
                        catch { }
                    }

                    // Re-download cached blocks that need refreshing.
                    foreach (var type in new[] { "2d", "3d" })
                    {
                        // Blocks that were never downloaded are skipped, so a sync only refreshes
                        // the local cache and does not fill it.
                        if (!_cache.IsCached(block.Code, type)) continue;
                        if (!_cache.NeedsRefresh(block.Code, type, block.FileHash, block.UpdatedAt)) continue;
                        OnProgress?.Invoke($"图块已更新，重新下载 {block.Code}...", current, total);
                        // A failed refresh has already reported its error through
                        // DownloadBlockAsync and is simply left out of the count.
                        var (ok, _) = await DownloadBlockAsync(block.Id, block.Code, type, block.FileHash, block.UpdatedAt);
                        if (ok) blockRefreshed++;
                    }
                }

                // The key falls back from the manifest's UpdatedAt to LocalVersion and then to
                // "0". SaveLocalState writes the same pair, so the key is rebuilt in the same form
                // after a restart.
                CachedVersion = Manifest.Version + "_" + (Manifest.UpdatedAt ?? LocalVersion ?? "0");
                LastSyncTime = DateTime.Now;
                SaveLocalState(Manifest.UpdatedAt);
                OnProgress?.Invoke($"同步完成：{thumbDownloaded} 个新缩略图、{blockRefreshed} 个图块已更新，版本 {Manifest.Version}", total, total);
                return true;
            }
            catch (Exception ex)
            {
                OnProgress?.Invoke("同步失败: " + ex.Message, 0, 0);
                return false;
            }
        }

        public async Task<(bool ok, string error)> DownloadBlockAsync(int blockId, string blockCode, string type, string serverHash = null, string serverUpdatedAt = null)
        {
            try
            {
                OnProgress?.Invoke($"正在下载 {blockCode} ({type})...", 0, 1);
                // The response carries the block as Base64 together with the IV and tag, which are
                // passed to the cache with the decoded bytes.
                var dl = await _http.GetAsync<BlockDownloadResponse>($"/block/download?id={blockId}&type={type}", true);
                var encryptedData = Convert.FromBase64String(dl.EncryptedData);
                _cache.SaveEncryptedBlock(blockCode, type, encryptedData, dl.Iv, dl.Tag);
                // The hash from the response is preferred, and the caller's serverHash is only a
                // fallback when the response has none.
                _cache.WriteCachedMeta(blockCode, type, string.IsNullOrEmpty(dl.Hash) ? serverHash : dl.Hash, serverUpdatedAt);
                OnProgress?.Invoke($"{blockCode} ({type}) 下载完成", 1, 1);
                return (true, null);
            }
            catch (Exception ex)
            {
                // Errors, including invalid Base64, are returned as a message instead of being
                // thrown, so callers such as SyncAsync can carry on.
                var detail = ex.Message ?? "未知错误";
                OnProgress?.Invoke("下载失败: " + detail, 0, 1);
                return (false, detail);
            }
        }
    }
}
