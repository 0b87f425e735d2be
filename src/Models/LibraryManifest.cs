using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peltaren.Models;

/// <summary>云图库索引（GET /library/manifest）。</summary>
public class LibraryManifest
{
    [JsonProperty("version")] public string Version { get; set; }
    [JsonProperty("updated_at")] public string UpdatedAt { get; set; }
    [JsonProperty("blocks")] public List<BlockInfo> Blocks { get; set; } = new List<BlockInfo>();
}

public class BlockInfo
{
    [JsonProperty("id")] public int Id { get; set; }
    [JsonProperty("code")] public string Code { get; set; }
    /// <summary>图块文件内容哈希，缓存据此判断要不要重拉。</summary>
    [JsonProperty("file_hash")] public string FileHash { get; set; }
    [JsonProperty("updated_at")] public string UpdatedAt { get; set; }
    [JsonProperty("thumb_2d_url")] public string Thumb2dUrl { get; set; }
    [JsonProperty("thumb_3d_url")] public string Thumb3dUrl { get; set; }
    [JsonProperty("thumb_3d_frames_url")] public string Thumb3dFramesUrl { get; set; }
    /// <summary>视图名 → 缩略图地址。</summary>
    [JsonProperty("thumb_2d_views")] public Dictionary<string, string> Thumb2dViews { get; set; }
}

/// <summary>GET /library/version。</summary>
public class VersionResponse
{
    [JsonProperty("version")] public string Version { get; set; }
    [JsonProperty("latest_block_at")] public string LatestBlockAt { get; set; }
}

/// <summary>GET /block/download：AES-256-GCM 密文（base64）+ nonce/tag（hex），见 CacheService。</summary>
public class BlockDownloadResponse
{
    [JsonProperty("encrypted_data")] public string EncryptedData { get; set; }
    [JsonProperty("iv")] public string Iv { get; set; }
    [JsonProperty("tag")] public string Tag { get; set; }
    [JsonProperty("hash")] public string Hash { get; set; }
}
