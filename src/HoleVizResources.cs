/*
 * Copies embedded resources whose names start with a fixed prefix out of the running assembly into
 * a per-user folder, on first access to LocalDir or EnsureSeeded. A state file in that folder
 * records the assembly version and the SHA-1 of each file present. On a version change, a file is
 * overwritten only if its current hash still equals the recorded one. Files edited or replaced
 * since the last seed are therefore kept, while missing files are written whenever the version
 * changes or not. The state is then rewritten from the files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Peltaren
{
    /// <summary>
    /// 将离线资源（HoleViz 预览 PNG 和它们的 sidecar JSON 等）打包在 DLL 资源里。
    ///
    /// · 首次用 `%AppData%\\Peltaren\\HoleViz\\` 作为本地目录并把内嵌资源落成真实文件（版本变化且
    ///   本地文件未被改动时重写）；
    /// · 这样调用方传文件路径即可。
    /// </summary>
    public static class HoleVizResources
    {
        public const string SubDir = "HoleViz";

        /// <summary>
        /// The prefix is matched case-insensitively, and only resources that carry it are
        /// extracted.
        /// </summary>
        private const string ResPrefix = "Peltaren.HoleViz.";
        private const string StateFile = ".factory_state.json";

        // ============ 获取落到磁盘上的路径 ============
        /// <summary>单例目录；首次访问会确保内嵌资源已提取。</summary>
        public static string LocalDir
        {
            get
            {
                EnsureSeeded();
                return _localDir;
            }
        }

        /// <summary>
        /// A null or empty name falls back to a fixed default file name; the resulting path is not
        /// checked for existence.
        /// </summary>
        public static string LocalPath(string fileName)
        {
            string n = string.IsNullOrEmpty(fileName) ? "_.png" : fileName;
            return Path.Combine(LocalDir, n);
        }

        /// <summary>确保只做一次种子。</summary>
        public static void EnsureSeeded()
        {
            if (_seeded) return;
            // Double-checked under the lock. _seeded is set even when SeedOnce throws, so seeding
            // runs at most once per process.
            lock (_lock)
            {
                if (_seeded) return;
                try { SeedOnce(); } catch { }
                _seeded = true;
            }
        }

        #region 实现

        // ---------- 内部状态 ----------
        private sealed class FactoryState
        {
            /// <summary>
            /// The lowercase names match the keys WriteState writes by hand, which lets ReadState
            /// deserialize them.
            /// </summary>
            public string version { get; set; }
            public Dictionary<string, string> files { get; set; }
        }

        private static readonly object _lock = new object();
        private static bool _seeded;
        /// <summary>
        /// Null until SeedOnce creates the folder, and it stays null if seeding returns before that
        /// point.
        /// </summary>
        private static string _localDir;

        // 确保本地目录和文件落地。
        private static void SeedOnce()
        {
            Assembly asm;
            try { asm = Assembly.GetExecutingAssembly(); } catch { return; }
            string ver = SafeVersion(asm);

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dir = Path.Combine(appData, "Peltaren", SubDir);
            try { Directory.CreateDirectory(dir); } catch { return; }
            _localDir = dir;

            string statePath = Path.Combine(dir, StateFile);
            FactoryState st = ReadState(statePath);
            // A missing or unreadable state file counts as a version change with no recorded
            // hashes. Existing files are then kept and only missing ones are written.
            bool versionChanged = (st == null || !string.Equals(st.version, ver, StringComparison.Ordinal));
            Dictionary<string, string> old = (st != null && st.files != null) ? st.files : new Dictionary<string, string>();

            string[] names;
            try { names = asm.GetManifestResourceNames(); } catch { return; }

            var nextState = new Dictionary<string, string>();
            string prefix = ResPrefix;

            for (int i = 0; i < names.Length; i++)
            {
                string rn = names[i];
                if (rn == null) continue;
                if (!rn.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;

                // Example: Peltaren.HoleViz.foo.png becomes foo.png; any further dots stay in the
                // file name, and no subfolders are made.
                string relName = rn.Substring(prefix.Length);
                if (string.IsNullOrEmpty(relName)) continue;
                // 拒绝路径穿越（防御性；资源名虽是我们 Resource 命名约定但以防万一）
                if (relName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;

                string localPath = Path.Combine(dir, relName);
                bool missing = !File.Exists(localPath);
                bool changed = false;
                string recorded;
                // Example after an upgrade: a.png recorded as abc and still hashing abc is
                // rewritten, while b.png now hashing def, or a file with no record, is kept.
                if (!missing && versionChanged
                    && old.TryGetValue(relName, out recorded)
                    && !string.IsNullOrEmpty(recorded)
                    && string.Equals(recorded, HashOf(localPath), StringComparison.OrdinalIgnoreCase))
                {
                    changed = true;
                }

                if (missing || changed)
                {
                    try { WriteEmbedded(asm, rn, localPath); }
                    catch { }
                }
                // Records the current hash of every file now present, whether written in this pass
                // or kept, so a kept edited file is stored with its edited hash.
                if (File.Exists(localPath))
                {
                    nextState[relName] = HashOf(localPath);
                }
            }

            // If writing the state fails, the previous state file stays as it was.
            try { WriteState(statePath, ver, nextState); } catch { }
        }

        private static string SafeVersion(Assembly asm)
        {
            try
            {
                Version v = asm.GetName().Version;
                // Uses major.minor.build, so a change in only the fourth component does not count
                // as a version change. Any failure yields "0".
                return v != null ? v.ToString(3) : "0";
            }
            catch { return "0"; }
        }

        private static void WriteEmbedded(Assembly asm, string resName, string localPath)
        {
            // A null stream writes nothing. FileMode.Create truncates an existing file before the
            // copy.
            using (Stream src = asm.GetManifestResourceStream(resName))
            {
                if (src == null) return;
                using (FileStream dst = new FileStream(localPath, FileMode.Create, FileAccess.Write))
                {
                    src.CopyTo(dst);
                }
            }
        }

        /// <summary>
        /// Returns lowercase hex, or an empty string on any read failure. SeedOnce treats an empty
        /// recorded hash as having no record.
        /// </summary>
        private static string HashOf(string path)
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

        private static FactoryState ReadState(string statePath)
        {
            try
            {
                if (!File.Exists(statePath)) return null;
                string json = File.ReadAllText(statePath, System.Text.Encoding.UTF8);
                FactoryState st = JsonConvert.DeserializeObject<FactoryState>(json);
                // A state without a version is treated as no state at all.
                if (st == null || string.IsNullOrEmpty(st.version)) return null;
                if (st.files == null) st.files = new Dictionary<string, string>();
                return st;
            }
            catch { return null; }
        }

        private static void WriteState(string statePath, string ver, Dictionary<string, string> files)
        {
            var sb = new System.Text.StringBuilder(256);
            sb.Append("{\"version\":\"").Append(ver).Append("\",\"files\":{");
            bool first = true;
            foreach (KeyValuePair<string, string> kv in files)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(kv.Key).Append("\":\"").Append(kv.Value).Append('"');
            }
            sb.Append("}}");

            // The full content goes to a temp file first and is then copied over the state file. A
            // failed delete of the temp file is ignored.
            string tmp = statePath + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), System.Text.Encoding.UTF8);
            File.Copy(tmp, statePath, true);
            try { File.Delete(tmp); } catch { }
        }

        #endregion
    }
}
