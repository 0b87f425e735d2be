/*
 * Stores downloaded code blocks on disk as AES-GCM data under the user's local application data
 * folder, with a plain-text meta file for each block and an unencrypted thumbnail folder. A
 * block's .enc and .meta files share one file stem hashed from its code and type. The decryption
 * key is rebuilt from MachineIdentity.Current on every read, so the fingerprint in force when the
 * meta was written must still be current when the block is read. NeedsRefresh checks that
 * fingerprint before it compares content, and a failed DecryptToTempFile deletes both files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Peltaren.Services
{
    /// <summary>
    /// 代码块 AES-256-GCM 加密缓存。
    /// <para>
    /// 【密钥派生】SHA256(SERVER_SECRET + MachineIdentity.Current)。
    /// MachineIdentity.Current：已锁定指纹时用锁定值，否则用本机临时计算的机器指纹。
    /// </para>
    /// <para>
    /// 【安全约束】
    /// 1) meta 记录 contentHash|updatedAt|MachineIdentity.Current，写入时绑定加密所用指纹。
    /// 2) IsCached 只检查 .enc 文件存在；命中后必须调用 DecryptToTempFile，解密失败自动
    ///    清除 .enc 与 .meta，防止残留文件反复触发误报。
    /// 3) .enc 文件结构：nonce(12 bytes) + tag(16 bytes) + ciphertext。
    /// </para>
    /// </summary>
    public class CacheService
    {
        /// <summary>
        /// The root for every file this class writes. The constructor creates it, and ClearAllCache
        /// deletes and recreates it.
        /// </summary>
        private readonly string _cacheDir;
        private const string SERVER_SECRET = "REPLACE_WITH_SERVER_SECRET";

        public CacheService()
        {
            _cacheDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Peltaren", "cache");
            if (!Directory.Exists(_cacheDir))
                Directory.CreateDirectory(_cacheDir);
        }

        // ===== 缓存路径 =====

        public string GetCachedBlockPath(string blockCode, string type)
        {
            // Code and type are joined with "_" before hashing, so the .enc name is the first 16
            // lowercase hex characters of the SHA-256 of that string.
            string hash = GetHashName(blockCode + "_" + type);
            return Path.Combine(_cacheDir, hash + ".enc");
        }

        /// <summary>检查缓存文件是否存在（不校验 fingerprint）。</summary>
        public bool IsCached(string blockCode, string type)
        {
            // A true result only means the .enc file exists. It says nothing about whether the
            // file still decrypts with the current key.
            return File.Exists(GetCachedBlockPath(blockCode, type));
        }

        public string GetMetaPath(string blockCode, string type)
        {
            // Uses the same stem as GetCachedBlockPath, so a block's .meta file sits beside its
            // .enc file.
            string hash = GetHashName(blockCode + "_" + type);
            return Path.Combine(_cacheDir, hash + ".meta");
        }

        /// <summary>
        /// 读取缓存 meta，格式 "contentHash|updatedAt|machineFingerprint"；不存在或读取失败返回 null。
        /// </summary>
        public string ReadCachedMeta(string blockCode, string type)
        {
            try
            {
                string metaPath = GetMetaPath(blockCode, type);
                // Read errors are swallowed and give null, so NeedsRefresh treats an unreadable
                // meta the same as a missing one.
                return File.Exists(metaPath) ? File.ReadAllText(metaPath) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// 写入缓存 meta，绑定当前加密所用指纹（MachineIdentity.Current）。
        /// </summary>
        public void WriteCachedMeta(string blockCode, string type, string fileHash, string updatedAt)
        {
            try
            {
                string metaPath = GetMetaPath(blockCode, type);
                string fp = MachineIdentity.Current;
                // The fingerprint is the third field. NeedsRefresh splits the line on '|' to read
                // it back. Write errors are silently ignored.
                File.WriteAllText(metaPath, fileHash + "|" + updatedAt + "|" + fp);
            }
            catch { }
        }

        public void RemoveCachedBlock(string blockCode, string type)
        {
            try
            {
                // The .enc and .meta files are deleted in separate try blocks, so a failure on the
                // first does not stop the second.
                string metaPath = GetCachedBlockPath(blockCode, type);
                if (File.Exists(metaPath)) File.Delete(metaPath);
            }
            catch { }
            try
            {
                string metaPath = GetMetaPath(blockCode, type);
                if (File.Exists(metaPath)) File.Delete(metaPath);
            }
            catch { }
        }

        // ===== 过期判断 =====

        /// <summary>
        /// 判断缓存是否需要刷新（优先 ContentHash，降级到 updatedAt）。
        /// 额外校验 meta 第3段指纹：与当前指纹不一致 → 重拉。
        /// </summary>
        public bool NeedsRefresh(string blockCode, string type, string serverHash, string serverUpdatedAt)
        {
            // With no block code or no .enc file, there is nothing to refresh, so the result is
            // false. Fetching a block that is missing is left to the caller.
            if (string.IsNullOrEmpty(blockCode)) return false;
            if (!IsCached(blockCode, type)) return false;

            string cachedMeta = ReadCachedMeta(blockCode, type);
            // A cached block with no meta cannot be checked, so it is always refetched.
            if (string.IsNullOrEmpty(cachedMeta)) return true;

            string[] parts = cachedMeta.Split('|');
            string cachedHash = parts.Length > 0 ? parts[0] : "";
            string cachedUpdated = parts.Length > 1 ? parts[1] : "";
            string cachedFp = parts.Length > 2 ? parts[2] : "";   // 无第3段时为空（视为无指纹，触发重拉）

            // 指纹与当前不一致则重拉。
            string curFp = MachineIdentity.Current ?? "";
            // Example: a meta of "h|t" has no third field, so cachedFp is "". Whenever Current is
            // non-empty, the comparison fails and the block is refetched.
            if (!string.Equals(cachedFp, curFp, StringComparison.Ordinal)) return true;

            // A server hash, when present, decides the result alone, compared without regard to
            // case. For example, a cached "abc" against a server "ABC" needs no refresh.
            if (!string.IsNullOrEmpty(serverHash))
                return !string.Equals(cachedHash, serverHash, StringComparison.OrdinalIgnoreCase);

            // The fallback only returns true when both timestamps exist and differ. A missing
            // timestamp on either side keeps the cache.
            return !string.IsNullOrEmpty(serverUpdatedAt)
                   && !string.IsNullOrEmpty(cachedUpdated)
                   && !string.Equals(cachedUpdated, serverUpdatedAt, StringComparison.Ordinal);
        }

        // ===== 加密/解密 =====

        /// <summary>将加密数据写入缓存。文件结构：nonce(12) + tag(16) + ciphertext。</summary>
        public void SaveEncryptedBlock(string blockCode, string type, byte[] encryptedData, string iv, string tag)
        {
            string path = GetCachedBlockPath(blockCode, type);
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                // DecryptBytes reads fixed offsets 0, 12 and 28. So iv must be 24 hex characters
                // and tag 32, or the file will not decrypt later. FileMode.Create overwrites any
                // earlier block.
                byte[] nonce = HexToBytes(iv);
                byte[] tagB = HexToBytes(tag);
                fs.Write(nonce, 0, nonce.Length);
                fs.Write(tagB, 0, tagB.Length);
                fs.Write(encryptedData, 0, encryptedData.Length);
            }
        }

        /// <summary>
        /// 解密 .enc 文件写入 .dec 临时文件。调用前应先 IsCached。
        /// 解密失败时自动清除本地缓存，防止残留文件反复触发误报。
        /// </summary>
        public string DecryptToTempFile(string blockCode, string type)
        {
            string encPath = GetCachedBlockPath(blockCode, type);
            if (!File.Exists(encPath)) return null;

            try
            {
                // The plaintext is written next to the .enc file with a ".dec" suffix. The caller
                // deletes it later through CleanupTempFile.
                byte[] decrypted = DecryptBytes(File.ReadAllBytes(encPath));
                string tempPath = encPath + ".dec";
                File.WriteAllBytes(tempPath, decrypted);
                return tempPath;
            }
            catch (Exception ex)
            {
                // Any failure here, including a failed write of the temporary file, deletes both
                // cache files. The new message prefix is one of the markers IsDecryptFailure looks
                // for.
                RemoveCachedBlock(blockCode, type);
                throw new Exception("解密失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 校验缓存能否被当前机器解密；缓存文件不存在时视为可解密。
        /// </summary>
        public bool CanDecrypt(string blockCode, string type)
        {
            try
            {
                string encPath = GetCachedBlockPath(blockCode, type);
                // Unlike DecryptToTempFile, this check leaves the files in place when decryption
                // fails, and it discards the plaintext.
                if (!File.Exists(encPath)) return true;
                DecryptBytes(File.ReadAllBytes(encPath));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 判定异常（含内部异常）是否属于"解密失败/缓存损坏"，用于区分认证失败与一般网络/IO异常。
        /// 识别消息中的 "解密失败"、"tag mismatch"、"corrupt data"。
        /// </summary>
        public static bool IsDecryptFailure(Exception ex)
        {
            // Walks the whole InnerException chain, so the wrapper thrown by DecryptToTempFile is
            // recognised at any depth.
            for (Exception? cur = ex; cur != null; cur = cur.InnerException)
            {
                string msg = cur.Message ?? "";
                if (msg.Contains("解密失败")) return true;
                if (msg.Contains("tag mismatch")) return true;
                if (msg.Contains("corrupt data")) return true;
            }
            return false;
        }

        /// <summary>清理解密产生的临时文件。</summary>
        public void CleanupTempFile(string tempPath)
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
            catch { }
        }

        public void ClearAllCache()
        {
            try
            {
                if (Directory.Exists(_cacheDir))
                {
                    // Deletes the thumbnail subfolder too. If the folder does not exist, it is not
                    // recreated here.
                    Directory.Delete(_cacheDir, true);
                    Directory.CreateDirectory(_cacheDir);
                }
            }
            catch { }
        }

        // ===== 缩略图缓存（明文存储）=====

        public string GetThumbCacheDir()
        {
            string thumbDir = Path.Combine(_cacheDir, "_thumb");
            // Called on every thumbnail read and write, so the folder is recreated if
            // ClearAllCache removed it.
            if (!Directory.Exists(thumbDir)) Directory.CreateDirectory(thumbDir);
            return thumbDir;
        }

        public void CacheThumbnail(string url, byte[] data)
        {
            if (string.IsNullOrEmpty(url)) return;
            // The name is always .png, whatever format the bytes are in.
            string hash = GetHashName(url) + ".png";
            string path = Path.Combine(GetThumbCacheDir(), hash);
            File.WriteAllBytes(path, data);
        }

        public string GetCachedThumbnailPath(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            string hash = GetHashName(url) + ".png";
            string path = Path.Combine(GetThumbCacheDir(), hash);
            return File.Exists(path) ? path : null;
        }

        // ===== 私有辅助 =====

        /// <summary>解密 AES-256-GCM：nonce(12) || tag(16) || ciphertext。Decrypt 校验 tag，失败则异常。</summary>
        private static byte[] DecryptBytes(byte[] allBytes)
        {
            // 28 is the 12-byte nonce plus the 16-byte tag. For example, a 100-byte file leaves 72
            // bytes of ciphertext, and exactly 28 bytes gives an empty plaintext.
            if (allBytes.Length < 28) throw new InvalidDataException("加密文件损坏（长度不足）");

            byte[] nonce = new byte[12];
            byte[] tag = new byte[16];
            byte[] cipher = new byte[allBytes.Length - 28];

            Buffer.BlockCopy(allBytes, 0, nonce, 0, 12);
            Buffer.BlockCopy(allBytes, 12, tag, 0, 16);
            Buffer.BlockCopy(allBytes, 28, cipher, 0, cipher.Length);

            byte[] key = DeriveKey();
            var plaintext = new byte[cipher.Length];
            using var gcm = new AesGcm(key);
            // AesGcm.Decrypt checks the tag and throws if the key, nonce or data do not match.
            gcm.Decrypt(nonce, cipher, tag, plaintext);
            return plaintext;
        }

        /// <summary>
        /// 密钥派生：SHA256(SERVER_SECRET + MachineIdentity.Current)。
        /// Current 为已锁定指纹或临时机器指纹。
        /// </summary>
        private static byte[] DeriveKey()
        {
            using (var sha256 = SHA256.Create())
            {
                // SHA-256 gives 32 bytes, which is the AES-256 key size. Changing Current through
                // Pin or Unpin changes the key for blocks already on disk.
                string keyMaterial = SERVER_SECRET + MachineIdentity.Current;
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(keyMaterial));
            }
        }

        private string GetHashName(string input)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                string hex = BitConverter.ToString(hash).Replace("-", "").ToLower();
                // Keeps 8 of the 32 hash bytes.
                return hex.Substring(0, 16);
            }
        }

        private static byte[] HexToBytes(string hex)
        {
            // Each byte takes two characters, so "0a1B" gives {0x0A, 0x1B}. An odd final character
            // is ignored, and a non-hex pair throws FormatException.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }
    }
}
