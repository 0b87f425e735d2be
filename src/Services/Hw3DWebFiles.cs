/*
 * Writes an HTML page embedded in the assembly into a folder under the local application data
 * directory, so a WebView2 virtual host mapping can serve it at LocalUrl. Ensure runs SeedOnce
 * once per process behind a double-checked lock on _tried, caches the resulting directory or null,
 * and leaves the reason for a failure in LastError. SeedOnce reads the resource and compares it by
 * length and SHA-1 with the file already on disk. It rewrites the file through a temporary copy
 * only when the two differ.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Peltaren.Services
{
    /// <summary>
    /// 投放「三维模型图库」的网页（Hw3DCards.html，内嵌在插件 dll 里）到 %LOCALAPPDATA%，供 WebView2 加载：
    /// https://&lt;主机名&gt;/&lt;页面名&gt; 的虚机域名映射到这里给的目录。
    /// 文件内容与本地不同就覆盖，相同就跳过，并且只做一次（静态工具类）。
    /// </summary>
    public static class Hw3DWebFiles
    {
        /// <summary>虚机域名（WebView2 把它映射到本地目录）</summary>
        public const string HostName = "lorvitor.local";
        public const string HtmlName = "Hw3DCards.html";
        /// <summary>内嵌资源名</summary>
        public const string ResourceName = "Peltaren.Palette.Hw3DCards.html";

        /// <summary>拼出某张卡的「放大看」地址（`?zoom=款号`）；款号无效时给页面本身的地址。</summary>
        public static string ZoomUrl(int id)
        {
            // Ids of zero or less get the plain page; id 42 gives ".../Hw3DCards.html?zoom=42",
            // and invariant culture keeps the digits plain.
            if (id <= 0) return LocalUrl;
            return "https://" + HostName + "/" + HtmlName + "?zoom=" + id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>页面的虚机地址</summary>
        public const string LocalUrl = "https://" + HostName + "/" + HtmlName;

        /// <summary>没装上时的原因（null = 装上了）</summary>
        public static string LastError { get; private set; }

        /// <summary>
        /// _lock guards the one-time seeding; _tried and _dir hold its outcome for every later
        /// call.
        /// </summary>
        private static readonly object _lock = new object();
        private static bool _tried;
        private static string _dir;

        /// <summary>文件所在目录 —— 装成功了才有值，WebView2 据此做虚机域名映射</summary>
        public static string Dir { get { Ensure(); return _dir; } }

        /// <summary>确保文件已就位。返回目录；装不上返回 null（原因在 LastError）</summary>
        public static string Ensure()
        {
            // Fast path without the lock; the second check inside the lock stops two threads from
            // both seeding.
            if (_tried) return _dir;
            lock (_lock)
            {
                if (_tried) return _dir;
                try { _dir = SeedOnce(); }
                catch (Exception ex)
                {
                    LastError = "投放三维图库页面时出错：" + ex.Message;
                    _dir = null;
                }
                // Set even after a failure, so seeding is never retried in this process and Dir
                // stays null.
                _tried = true;
                return _dir;
            }
        }

        private static string SeedOnce()
        {
            // Cleared at the start so a success reports null; each failure path below sets its own
            // text.
            LastError = null;

            string local = null;
            try { local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
            catch { }
            if (string.IsNullOrEmpty(local))
            {
                LastError = "取不到 %LOCALAPPDATA%（本地应用数据目录），没地方放三维图库的页面文件";
                return null;
            }

            // The page lands in %LOCALAPPDATA%\lorvitor\hw3d\web, the folder WebView2 maps the
            // virtual host to.
            string dir = Path.Combine(Path.Combine(local, "lorvitor"), "hw3d", "web");
            // CreateDirectory also succeeds when the folder already exists.
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex)
            {
                LastError = "建不了目录 " + dir + "：" + ex.Message;
                return null;
            }

            // ReadEmbedded has already set LastError when it returns null.
            byte[] bytes = ReadEmbedded();
            if (bytes == null) return null;

            string path = Path.Combine(dir, HtmlName);
            // An identical file is left untouched and its folder is returned.
            if (SameAsLocal(path, bytes))
            {
                // 已经和 dll 里的一样 —— 一个字节不动（盘上这份就是最新的）
                return dir;
            }

            try
            {
                // 先写临时文件再拷过去，拷完删掉临时文件
                string tmp = path + ".tmp";
                // The full bytes go to a .tmp file first, then overwrite the page; removing the
                // temp file is best effort.
                File.WriteAllBytes(tmp, bytes);
                File.Copy(tmp, path, true);
                try { File.Delete(tmp); } catch { }
            }
            catch (Exception ex)
            {
                LastError = "写不出页面文件 " + path + "：" + ex.Message + "（若这个文件正被别的程序打开，关掉它再重开 CAD 即可）";
                return null;
            }

            return dir;
        }

        private static byte[] ReadEmbedded()
        {
            Stream s = null;
            try { s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName); }
            catch (Exception ex) { LastError = "读不出内嵌的 Hw3DCards.html：" + ex.Message; return null; }

            // A missing resource gives a null stream rather than an exception, so it is checked
            // separately.
            if (s == null)
            {
                LastError = "dll 里没有内嵌 Hw3DCards.html（找的资源名：" + ResourceName + "）—— 打包时漏了这条 EmbeddedResource";
                return null;
            }
            try
            {
                using (s)
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    byte[] b = ms.ToArray();
                    // A zero-byte resource counts as a failure, not as a page to write.
                    if (b.Length == 0) { LastError = "内嵌的 Hw3DCards.html 是空的（0 字节）"; return null; }
                    return b;
                }
            }
            catch (Exception ex) { LastError = "读内嵌的 Hw3DCards.html 时出错：" + ex.Message; return null; }
        }

        /// <summary>盘上这份和 dll 里的一样 → 不重写</summary>
        private static bool SameAsLocal(string path, byte[] bytes)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                // Differing lengths skip hashing; any read error returns false, which forces a
                // rewrite.
                if (!fi.Exists || fi.Length != bytes.Length) return false;
                return string.Equals(HashOf(File.ReadAllBytes(path)), HashOf(bytes), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static string HashOf(byte[] data)
        {
            // SHA-1 as uppercase hex without dashes; the caller compares the two strings ignoring
            // case.
            using (SHA1 sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }
    }
}
