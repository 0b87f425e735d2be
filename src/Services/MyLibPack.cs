/*
 * Packs library entries into a zip file and imports them back. Plan estimates counts and sizes,
 * and Export writes dwg copies under files/, a library.json of copied entries pointing into the
 * package, and manifest.json, all into a .part file that is renamed only at the end. Peek reads
 * just the manifest. Import parses library.json, extracts the referenced files through Extract,
 * points the entries at them, then passes the list to MyLibrary.ReplaceAll or MergeImport and
 * drops the previews of the entries it processed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Peltaren.Services
{
    /// <summary>导出前的估算：几条、几个文件、多大，哪些条目的源文件已经不在了。</summary>
    public sealed class MyLibPackPlan
    {
        /// <summary>
        /// Entries counts non-null entries; Files and Bytes count each existing source file once,
        /// and only when files are included.
        /// </summary>
        public int Entries, Files;
        public long Bytes;
        public List<string> Missing = new List<string>();
        public bool HasMissing { get { return Missing.Count > 0; } }
    }

    /// <summary>包里的 manifest.json：导入窗口先看它再决定怎么导。</summary>
    public sealed class MyLibPackManifest
    {
        /// <summary>
        /// Export fills these fields; ExportedAt is local time as "yyyy-MM-dd HH:mm".
        /// </summary>
        public string AppVersion, ExportedAt, Machine, Scope, ScopeGroup;
        public int EntryCount, FileCount, BaseSetCount, LeadSetCount;
        public long FileBytes;
        public bool WithFiles;
    }

    public sealed class MyLibPackResult
    {
        public bool Ok, Cancelled;
        public string Error, BackupPath, DestDir;
        /// <summary>
        /// Added, SameId, Skipped, BaseMerged and LeadMerged are copied from MyLibrary's import
        /// result.
        /// </summary>
        public int Entries, FileCount, Added, SameId, Skipped, BaseMerged, LeadMerged, BaseSetCount, LeadSetCount;
        public long Bytes;
        public List<string> Missing = new List<string>(), Unresolved = new List<string>(), Warnings = new List<string>();
    }

    /// <summary>
    /// 图库包（.zip）：manifest.json（清单）＋ library.json（名单，格式同 my_library.json）＋ files/（dwg 原件）。
    /// 打进包的条目，名单里的 FilePath 写成包内路径 files/xxx；没打进去的保留原路径，导入时按原名去目标目录找。
    /// </summary>
    public static class MyLibPack
    {
        private const string ManifestName = "manifest.json", IndexName = "library.json", FilesDir = "files/";

        public static string SuggestFileName(string group, DateTime at)
        {
            // Characters that are invalid in file names become _, and a null or empty group leaves
            // out the group part; the result has the form "我的图库-<group>-<yyyyMMdd-HHmm>.zip".
            string g = string.IsNullOrEmpty(group) ? "" : "-" + string.Concat(group.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            return "我的图库" + g + "-" + at.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".zip";
        }

        public static MyLibPackPlan Plan(List<MyLibraryEntry> entries, bool withFiles)
        {
            var p = new MyLibPackPlan();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null list counts as empty and null entries are skipped.
            foreach (var e in entries ?? new List<MyLibraryEntry>())
            {
                if (e == null) continue;
                p.Entries++;
                if (!MyLibrary.FileExists(e)) { p.Missing.Add(MissingText(e)); continue; }
                // The file check runs before GetFullPath, and seen compares full paths ignoring
                // case, so two entries that share a file add its size once.
                if (withFiles && seen.Add(Path.GetFullPath(e.FilePath))) { p.Files++; p.Bytes += new FileInfo(e.FilePath).Length; }
            }
            return p;
        }

        private static string MissingText(MyLibraryEntry e) { return e.Id + "  " + e.DisplayName + "（" + e.FilePath + "）"; }

        /// <summary>只读清单，不解压。不是图库包（或读不了）就返回 null。</summary>
        public static MyLibPackManifest Peek(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                using (var zip = ZipFile.OpenRead(path))
                {
                    var m = zip.GetEntry(ManifestName);
                    // Any failure to open the zip or parse the JSON gives null, as a missing
                    // manifest does.
                    return m == null ? null : JsonConvert.DeserializeObject<MyLibPackManifest>(ReadText(m));
                }
            }
            catch { return null; }
        }

        private static string ReadText(ZipArchiveEntry ze)
        {
            using (var r = new StreamReader(ze.Open(), Encoding.UTF8)) return r.ReadToEnd();
        }

        private static void WriteText(ZipArchive zip, string name, string text)
        {
            // UTF8Encoding(false) writes no byte-order mark.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text);
        }

        /// <summary>
        /// 先写到旁边的 .part 文件，写完才换成 path：中止或出错时删掉半截的包，原来同名的文件不受影响。
        /// </summary>
        public static MyLibPackResult Export(string path, List<MyLibraryEntry> entries, bool withFiles, string scope, string scopeGroup,
                                             Func<bool> cancel, Action<int, int, string> progress)
        {
            var r = new MyLibPackResult();
            string tmp = path + ".part";
            try
            {
                var list = (entries ?? new List<MyLibraryEntry>()).Where(x => x != null).ToList();
                // 名单写的是副本：改 FilePath 不碰图库里的条目
                var copies = JsonConvert.DeserializeObject<List<MyLibraryEntry>>(JsonConvert.SerializeObject(list));
                // A source file is packed once; later entries with the same full path reuse its
                // package name.
                var packed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // 源文件 → 包内名
                using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
                {
                    for (int i = 0; i < copies.Count; i++)
                    {
                        // Cancel is checked before each entry; once cancelled, no index or
                        // manifest is written and the .part file is deleted.
                        if (cancel != null && cancel()) { r.Cancelled = true; break; }
                        var c = copies[i];
                        if (progress != null) progress(i, copies.Count, "正在打包 " + (i + 1) + "/" + copies.Count + "：" + c.DisplayName);
                        // Base and lead counts include every entry, even missing ones and ones
                        // exported without files.
                        if (c.BaseSet) r.BaseSetCount++;
                        if (c.LeadSet) r.LeadSetCount++;
                        // A missing entry stays in the list with its original FilePath.
                        if (!MyLibrary.FileExists(c)) { r.Missing.Add(MissingText(c)); continue; }
                        // Without files, entries keep their original paths, and Import later looks
                        // for them by file name in destDir.
                        if (!withFiles) continue;
                        string full = Path.GetFullPath(c.FilePath), zn;
                        if (!packed.TryGetValue(full, out zn))
                        {
                            zn = Path.GetFileName(full);
                            string stem = Path.GetFileNameWithoutExtension(full), ext = Path.GetExtension(full);
                            // Two different sources both named a.dwg get the package names a.dwg
                            // and a (2).dwg; a third gets a (3).dwg.
                            for (int k = 2; packed.Values.Contains(zn, StringComparer.OrdinalIgnoreCase); k++) zn = stem + " (" + k + ")" + ext;
                            packed[full] = zn;
                            zip.CreateEntryFromFile(full, FilesDir + zn);
                            r.FileCount++;
                            r.Bytes += new FileInfo(full).Length;
                        }
                        c.FilePath = FilesDir + zn;
                    }
                    if (!r.Cancelled)
                    {
                        // Empty groups are exported only when scope is "all", read from the
                        // current index JSON.
                        var groups = scope == "all" ? MyLibrary.ParseIndexJson(MyLibrary.CurrentIndexJson()).EmptyGroups : new List<string>();
                        // The index is written with MyLibrary.IndexVersion in the same layout as
                        // my_library.json, so Import can parse it with ParseIndexJson.
                        WriteText(zip, IndexName, JsonConvert.SerializeObject(new { Version = MyLibrary.IndexVersion, Entries = copies, EmptyGroups = groups }, Formatting.Indented));
                        WriteText(zip, ManifestName, JsonConvert.SerializeObject(new MyLibPackManifest
                        {
                            AppVersion = typeof(MyLibPack).Assembly.GetName().Version.ToString(),
                            ExportedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                            Machine = Environment.MachineName, Scope = scope, ScopeGroup = scopeGroup,
                            EntryCount = copies.Count, FileCount = r.FileCount, BaseSetCount = r.BaseSetCount, LeadSetCount = r.LeadSetCount,
                            FileBytes = r.Bytes, WithFiles = withFiles,
                        }, Formatting.Indented));
                    }
                }
                if (r.Cancelled) { File.Delete(tmp); return r; }
                // Any existing file at path is deleted only after the package is complete, and the
                // move follows straight after.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                r.Entries = copies.Count;
                r.Ok = true;
                if (progress != null) progress(copies.Count, copies.Count, "导出完成");
            }
            catch (Exception ex)
            {
                r.Error = ex.Message;
                // Cleanup is best effort; a failed delete does not replace the original error.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
            return r;
        }

        /// <summary>
        /// replace = 整个名单换成包里的（MyLibrary.ReplaceAll）；否则合并（MyLibrary.MergeImport：
        /// 本机已有的代号只并基点/引线，它的文件也不解）。包里的 dwg 解到 destDir，条目改指向那里。
        /// 中止时本机名单不动，已经解出来的文件留着。
        /// </summary>
        public static MyLibPackResult Import(string zipPath, string destDir, bool replace, Func<bool> cancel, Action<int, int, string> progress)
        {
            var r = new MyLibPackResult { DestDir = destDir };
            try
            {
                MyLibrary.MyLibParseResult parsed;
                var fresh = new List<string>();   // 文件换了的条目 → 旧预览作废
                using (var zip = ZipFile.OpenRead(zipPath))
                {
                    var idx = zip.GetEntry(IndexName);
                    // A zip counts as a library package only when it has both the manifest and the
                    // index.
                    if (zip.GetEntry(ManifestName) == null || idx == null) { r.Error = "这个文件不是「我的图库」的包（读不到清单）"; return r; }
                    parsed = MyLibrary.ParseIndexJson(ReadText(idx));
                    if (!parsed.Ok) { r.Error = parsed.Error; return r; }
                    if (!string.IsNullOrEmpty(parsed.Warning)) r.Warnings.Add(parsed.Warning);
                    // The local library must be loaded before Find can tell which ids already
                    // exist.
                    MyLibrary.EnsureLoaded();
                    Directory.CreateDirectory(destDir);
                    var done = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // 包内名 → 解出的文件
                    int n = parsed.Entries.Count;
                    for (int i = 0; i < n; i++)
                    {
                        // Returning here skips ReplaceAll and MergeImport, so the local list stays
                        // as it was.
                        if (cancel != null && cancel()) { r.Cancelled = true; return r; }
                        var e = parsed.Entries[i];
                        if (progress != null) progress(i, n, "正在导入 " + (i + 1) + "/" + n + "：" + e.DisplayName);
                        // In merge mode an id that already exists locally is skipped here, with no
                        // extraction and no path rewrite, and is not added to fresh; MergeImport
                        // then decides what to merge for it.
                        if (!replace && MyLibrary.Find(e.Id) != null) continue;
                        fresh.Add(e.Id);
                        string fp = e.FilePath ?? "", dest;
                        // Only paths starting with "files/" (compared exactly) are looked up in
                        // the zip; other paths, and files/ paths with no matching zip entry, are
                        // resolved by file name in destDir.
                        var ze = fp.StartsWith(FilesDir, StringComparison.Ordinal) ? zip.GetEntry(fp) : null;
                        if (ze == null) dest = Path.Combine(destDir, Path.GetFileName(fp));
                        else if (!done.TryGetValue(fp, out dest))
                        {
                            // done is keyed by package name, so a file shared by several entries
                            // is extracted once.
                            done[fp] = dest = Extract(ze, destDir);
                            r.FileCount++;
                            r.Bytes += ze.Length;
                        }
                        e.FilePath = dest;
                        // Stamp and size are read from the file found at dest; an entry whose file
                        // is missing is still imported with that path and listed in Unresolved.
                        if (File.Exists(dest)) { e.FileStamp = MyLibrary.StampOf(dest); e.FileSize = new FileInfo(dest).Length; }
                        else r.Unresolved.Add(MissingText(e));
                    }
                }
                var ir = replace ? MyLibrary.ReplaceAll(parsed.Entries, parsed.EmptyGroups) : MyLibrary.MergeImport(parsed.Entries, parsed.EmptyGroups);
                r.BackupPath = ir.BackupPath;
                if (!ir.Ok) { r.Error = ir.Error; return r; }
                // Previews are dropped only for ids processed in this run, and Drop failures are
                // ignored.
                foreach (var id in fresh) { try { MyLibraryPreview.Drop(id); } catch { } }
                r.Ok = true;
                r.Entries = parsed.Entries.Count;
                r.Added = ir.Added; r.SameId = ir.SameId; r.Skipped = ir.Skipped; r.BaseMerged = ir.BaseMerged; r.LeadMerged = ir.LeadMerged;
                // These counts cover every parsed entry, including ones skipped in merge mode.
                r.BaseSetCount = parsed.Entries.Count(x => x.BaseSet);
                r.LeadSetCount = parsed.Entries.Count(x => x.LeadSet);
                if (progress != null) progress(r.Entries, r.Entries, "导入完成");
            }
            catch (Exception ex) { r.Error = ex.Message; }
            return r;
        }

        /// <summary>按原名解到 dir；同名文件已在：内容一样就直接用它（同一个包导两次），不一样就另起 “名字 (2)”。</summary>
        private static string Extract(ZipArchiveEntry ze, string dir)
        {
            byte[] data;
            using (var s = ze.Open())
            using (var ms = new MemoryStream()) { s.CopyTo(ms); data = ms.ToArray(); }
            string stem = Path.GetFileNameWithoutExtension(ze.Name), ext = Path.GetExtension(ze.Name);
            for (int k = 1; ; k++)
            {
                // Trace: k = 1 tries the original name. An existing file with equal bytes is
                // reused, a free name is written, and otherwise the loop tries "name (2).ext",
                // "name (3).ext" and so on.
                string dest = Path.Combine(dir, k == 1 ? ze.Name : stem + " (" + k + ")" + ext);
                if (!File.Exists(dest)) { File.WriteAllBytes(dest, data); return dest; }
                if (File.ReadAllBytes(dest).SequenceEqual(data)) return dest;
            }
        }
    }
}
