/*
 * Keeps a per-user library index (entries plus group names that have no entries yet) in a JSON
 * file under local application data, and reads AutoCAD drawings to list the block definitions they
 * hold. Load or EnsureLoaded fills the static in-memory index; every query and edit after that
 * works on it, and each edit ends with Save writing the whole index back. A group exists either
 * through some entry's GroupKey or through the EmptyGroups list, so the group methods consult and
 * update both. Packages are read with ParseIndexJson and then applied by ReplaceAll or
 * MergeImport, each of which backs up the current file first. Scan and ScanCurrentDocument open a
 * drawing and report its named blocks and its model space object count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace Peltaren.Services
{
    public static class MyLibrary
    {
        /// <summary>
        /// Save stamps this into every written index, and ParseIndexJson compares a package's
        /// version against it to decide whether to warn.
        /// </summary>
        public const int IndexVersion = 4;
        /// <summary>
        /// Cleared when Load starts and after a successful Save; the editing methods copy it into
        /// their error output when Save fails.
        /// </summary>
        public static string LastError { get; private set; }
        /// <summary>
        /// Set as soon as Load starts, even if reading then fails, so EnsureLoaded does not retry a
        /// failed read.
        /// </summary>
        public static bool Loaded { get; private set; }
        public static string Dir
        {
            // Save creates this folder when it is missing, and BackupIndex puts its copies in a
            // backup subfolder here.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peltaren"); }
        }
        public static string IndexPath
        {
            get { return Path.Combine(Dir, "my_library.json"); }
        }
        public static List<MyLibraryEntry> Entries
        {
            // Hands out the live list, not a copy, so changes made through it stay in memory until
            // something calls Save; ReplaceAll, MergeImport and RemoveMany swap in a new list
            // object, which leaves a previously held reference pointing at the old one.
            get { return _index.Entries; }
        }
        /// <summary>
        /// Replaces the in-memory index with the file's contents, or with an empty index when there
        /// is no file or it cannot be read.
        /// </summary>
        public static void Load()
        {
            LastError = null;
            Loaded = true;
            _loadFailed = false;
            try
            {
                // A missing file is an ordinary empty library: no error is set and _loadFailed
                // stays false, so the first Save writes without taking a backup.
                if (!File.Exists(IndexPath))
                {
                    _index = new IndexFile();
                    return;
                }
                // Json.NET returns null for the JSON literal null, hence the fallback to an empty
                // index.
                _index = JsonConvert.DeserializeObject<IndexFile>(File.ReadAllText(IndexPath)) ?? new IndexFile();
                // Property initializers only cover missing properties; an explicit null in the
                // JSON would otherwise leave these lists null for every later call.
                if (_index.Entries == null) { _index.Entries = new List<MyLibraryEntry>(); }
                if (_index.EmptyGroups == null) { _index.EmptyGroups = new List<string>(); }
            }
            catch (Exception ex)
            {
                // The library is treated as empty, and _loadFailed makes the next Save copy the
                // unreadable file to backup before overwriting it.
                _index = new IndexFile();
                _loadFailed = true;
                LastError = "本地图库索引读不出来（已按空的处理，写入前会先把原文件备份到 backup）：" + ex.Message;
            }
        }
        public static void EnsureLoaded()
        {
            if (!Loaded) { Load(); }
        }
        /// <summary>
        /// Writes the whole in-memory index and reports success; on failure it returns false and
        /// leaves the reason in LastError.
        /// </summary>
        public static bool Save()
        {
            try
            {
                // The unreadable index is copied to backup/ before the first write replaces it.
                if (_loadFailed && File.Exists(IndexPath) && BackupIndex() == null)
                {
                    // Nothing is written here, so the unreadable original stays on disk;
                    // _loadFailed is still true, so each later Save tries the backup again.
                    LastError = "本地图库索引读不出来，原文件没备份成，为保留原文件暂不写入";
                    return false;
                }
                // Once the backup exists, or there was no file to protect, the flag is dropped so
                // later saves make no further backups.
                _loadFailed = false;
                if (!Directory.Exists(Dir)) { Directory.CreateDirectory(Dir); }
                _index.Version = IndexVersion;
                string json = JsonConvert.SerializeObject(_index, Formatting.Indented);
                // The JSON goes into a .tmp file first and only then replaces the index, so a
                // failure while writing the text leaves the existing index file as it was.
                string tmp = IndexPath + ".tmp";
                File.WriteAllText(tmp, json);
                if (File.Exists(IndexPath)) { File.Delete(IndexPath); }
                File.Move(tmp, IndexPath);
                LastError = null;
                return true;
            }
            catch (Exception ex)
            {
                LastError = "本地图库索引写不进去：" + ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Takes the largest number found after an "ML" prefix (prefix matched ignoring case) and
        /// returns the next one padded to four digits: with ML0007, ml0012 and X5 present the max
        /// is 12 and the result is ML0013. Gaps are not reused, ids like "ML" or "MLabc" are
        /// ignored, and past 9999 the result simply grows to five digits.
        /// </summary>
        public static string NewId()
        {
            int max = 0;
            foreach (var e in _index.Entries)
            {
                if (e == null || string.IsNullOrEmpty(e.Id)) { continue; }
                if (e.Id.Length <= 2) { continue; }
                if (!e.Id.StartsWith("ML", StringComparison.OrdinalIgnoreCase)) { continue; }
                int n;
                if (int.TryParse(e.Id.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > max) { max = n; }
            }
            return "ML" + (max + 1).ToString("D4", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Fills a missing Id through NewId and a missing AddedAt with the local time in sortable
        /// "s" format, rejects an Id already present (ignoring case), then appends and saves.
        /// </summary>
        public static bool Add(MyLibraryEntry e, out string error)
        {
            error = null;
            if (e == null) { error = "空条目"; return false; }
            if (string.IsNullOrEmpty(e.Id)) { e.Id = NewId(); }
            if (_index.Entries.Any(x => x != null && string.Equals(x.Id, e.Id, StringComparison.OrdinalIgnoreCase)))
            {
                error = "代号 " + e.Id + " 已存在";
                return false;
            }
            if (string.IsNullOrEmpty(e.AddedAt)) { e.AddedAt = DateTime.Now.ToString("s", CultureInfo.InvariantCulture); }
            _index.Entries.Add(e);
            if (!Save()) { error = LastError; return false; }
            return true;
        }
        /// <summary>
        /// Case-insensitive lookup returning the first match; null or empty ids give null.
        /// </summary>
        public static MyLibraryEntry Find(string id)
        {
            if (string.IsNullOrEmpty(id)) { return null; }
            return _index.Entries.FirstOrDefault(x => x != null && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Copies the listed fields from e onto the stored entry with the same Id, so the stored
        /// object stays in the list and e itself is never added; Id and AddedAt keep their stored
        /// values.
        /// </summary>
        public static bool Update(MyLibraryEntry e, out string error)
        {
            error = null;
            if (e == null) { error = "空条目"; return false; }
            var old = Find(e.Id);
            if (old == null) { error = "找不到条目 " + e.Id; return false; }
            old.Name = e.Name;
            old.FilePath = e.FilePath;
            old.BlockName = e.BlockName;
            old.ViewLabel = e.ViewLabel;
            old.GroupKey = e.GroupKey;
            old.Visibility = e.Visibility;
            old.Note = e.Note;
            old.LayerName = e.LayerName;
            old.FileStamp = e.FileStamp;
            old.FileSize = e.FileSize;
            old.BaseSet = e.BaseSet;
            old.BaseX = e.BaseX;
            old.BaseY = e.BaseY;
            old.BaseZ = e.BaseZ;
            old.BaseAdjustAt = e.BaseAdjustAt;
            old.LeadAdjustAt = e.LeadAdjustAt;
            old.LeadSet = e.LeadSet;
            old.LeadDeg = e.LeadDeg;
            old.LeadLenK = e.LeadLenK;
            if (!Save()) { error = LastError; return false; }
            return true;
        }
        /// <summary>
        /// Removes the first entry matching the id (ignoring case) and saves.
        /// </summary>
        public static bool Remove(string id, out string error)
        {
            error = null;
            var e = Find(id);
            if (e == null) { error = "找不到条目 " + id; return false; }
            _index.Entries.Remove(e);
            if (!Save()) { error = LastError; return false; }
            return true;
        }
        /// <summary>
        /// Returns the number of entries removed; 0 covers no usable ids, no matches and a failed
        /// save, and only the last of these sets error. Example: ids "ml0001", "ML0001", "ML0009"
        /// collapse to two keys, and if only ML0001 is stored the result is 1.
        /// </summary>
        public static int RemoveMany(IEnumerable<string> ids, out string error)
        {
            error = null;
            var drop = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ids != null)
            {
                foreach (var id in ids)
                {
                    if (!string.IsNullOrEmpty(id)) { drop.Add(id); }
                }
            }
            if (drop.Count == 0) { return 0; }
            // A filtered copy is built instead of removing in place, so the current list is
            // untouched until the swap; null entries are carried over as they are.
            var kept = new List<MyLibraryEntry>();
            int removed = 0;
            foreach (var e in _index.Entries)
            {
                if (e != null && drop.Contains(e.Id)) { removed++; }
                else { kept.Add(e); }
            }
            if (removed == 0) { return 0; }
            // Snapshot of the list that existed before the swap, put back if Save fails.
            var oldList = new List<MyLibraryEntry>(_index.Entries);
            _index.Entries = kept;
            if (!Save()) { _index.Entries = oldList; error = LastError; return 0; }
            return removed;
        }
        /// <summary>
        /// Copies the index to backup/my_library-&lt;local date and time&gt;.json, overwriting a
        /// copy taken in the same second; returns the copy's path, or null when there is no index
        /// file or any step throws.
        /// </summary>
        public static string BackupIndex()
        {
            try
            {
                if (!File.Exists(IndexPath)) { return null; }
                string backupDir = Path.Combine(Dir, "backup");
                if (!Directory.Exists(backupDir)) { Directory.CreateDirectory(backupDir); }
                string dest = Path.Combine(backupDir, "my_library-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
                File.Copy(IndexPath, dest, true);
                return dest;
            }
            catch { return null; }
        }
        /// <summary>
        /// Serializes the index as held in memory; Version is whatever was loaded until a Save sets
        /// it to IndexVersion.
        /// </summary>
        public static string CurrentIndexJson()
        {
            return JsonConvert.SerializeObject(_index, Formatting.Indented);
        }
        /// <summary>
        /// Reads a package's index without touching the local one. Null entries and entries without
        /// an Id are dropped; a newer Version still gives Ok with a Warning, while older versions
        /// are accepted silently, and a JSON without Version gets IndexVersion from the
        /// initializer.
        /// </summary>
        public static MyLibParseResult ParseIndexJson(string json)
        {
            var r = new MyLibParseResult();
            if (string.IsNullOrWhiteSpace(json))
            {
                r.Error = "包里的 library.json 是空的";
                return r;
            }
            try
            {
                var idx = JsonConvert.DeserializeObject<IndexFile>(json);
                if (idx == null) { r.Error = "包里的 library.json 读不出来"; return r; }
                var raw = idx.Entries ?? new List<MyLibraryEntry>();
                r.Entries = raw.Where(x => x != null && !string.IsNullOrEmpty(x.Id)).ToList();
                r.EmptyGroups = idx.EmptyGroups ?? new List<string>();
                if (idx.Version > IndexVersion)
                {
                    r.Warning = "这个包是更新版插件导出的（索引格式 v" + idx.Version + "，本机认到 v" + IndexVersion + "），可能有个别内容不认识。";
                }
                r.Ok = true;
                return r;
            }
            catch (Exception ex)
            {
                r.Error = "包里的 library.json 解析失败：" + ex.Message;
                return r;
            }
        }
        /// <summary>
        /// Discards the local entries and group records for the incoming ones. The first entry of
        /// each Id (ignoring case) is kept: for A, a, null, B the result is Added 2 and Skipped 2.
        /// A null BackupPath does not stop the replacement.
        /// </summary>
        public static MyLibImportResult ReplaceAll(List<MyLibraryEntry> entries, List<string> emptyGroups)
        {
            var r = new MyLibImportResult();
            var oldEntries = _index.Entries;
            var oldGroups = _index.EmptyGroups;
            r.BackupPath = BackupIndex();
            var list = new List<MyLibraryEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in entries ?? new List<MyLibraryEntry>())
            {
                if (e == null || string.IsNullOrEmpty(e.Id)) { r.Skipped++; continue; }
                if (!seen.Add(e.Id)) { r.Skipped++; continue; }
                if (string.IsNullOrEmpty(e.AddedAt)) { e.AddedAt = DateTime.Now.ToString("s", CultureInfo.InvariantCulture); }
                list.Add(e);
            }
            _index.Entries = list;
            // Local group names are dropped (null local list); the new records come from the
            // package's names plus the group keys of all incoming entries, including entries
            // skipped above.
            _index.EmptyGroups = MergeGroupNames(null, emptyGroups, entries);
            // The list and group objects captured before the change are put back, so the index in
            // memory matches the file that was left on disk.
            if (!Save())
            {
                _index.Entries = oldEntries;
                _index.EmptyGroups = oldGroups;
                r.Error = LastError;
                return r;
            }
            r.Ok = true;
            r.Added = list.Count;
            return r;
        }
        /// <summary>
        /// Adds incoming entries whose Id is new and never replaces a local entry with the same Id;
        /// from such a match only base point and lead data may be taken, each through its own
        /// timestamp rule. An incoming entry that merges neither counts as both SameId and Skipped.
        /// </summary>
        public static MyLibImportResult MergeImport(List<MyLibraryEntry> entries, List<string> emptyGroups)
        {
            var r = new MyLibImportResult();
            var oldEntries = _index.Entries;
            var oldGroups = _index.EmptyGroups;
            var map = new Dictionary<string, MyLibraryEntry>(StringComparer.OrdinalIgnoreCase);
            // When the local list repeats an Id, the first occurrence is the one incoming data
            // merges into.
            foreach (var e in _index.Entries)
            {
                if (e == null || string.IsNullOrEmpty(e.Id) || map.ContainsKey(e.Id)) { continue; }
                map[e.Id] = e;
            }
            r.BackupPath = BackupIndex();
            var append = new List<MyLibraryEntry>();
            foreach (var src in entries ?? new List<MyLibraryEntry>())
            {
                if (src == null || string.IsNullOrEmpty(src.Id)) { r.Skipped++; continue; }
                MyLibraryEntry dst;
                if (map.TryGetValue(src.Id, out dst))
                {
                    r.SameId++;
                    bool any = false;
                    if (MergeBasePoint(dst, src)) { r.BaseMerged++; any = true; }
                    if (MergeLead(dst, src)) { r.LeadMerged++; any = true; }
                    if (!any) { r.Skipped++; }
                    continue;
                }
                if (string.IsNullOrEmpty(src.AddedAt)) { src.AddedAt = DateTime.Now.ToString("s", CultureInfo.InvariantCulture); }
                append.Add(src);
                // Registering the appended entry means a later incoming duplicate of its Id counts
                // as SameId and merges into it instead of being appended twice.
                map[src.Id] = src;
            }
            // A new list object is built so oldEntries still holds the untouched original for the
            // restore below.
            var merged = new List<MyLibraryEntry>(_index.Entries);
            merged.AddRange(append);
            _index.Entries = merged;
            _index.EmptyGroups = MergeGroupNames(oldGroups, emptyGroups, entries);
            if (!Save())
            {
                _index.Entries = oldEntries;
                _index.EmptyGroups = oldGroups;
                r.Error = LastError;
                return r;
            }
            r.Ok = true;
            r.Added = append.Count;
            return r;
        }
        /// <summary>
        /// Missing or unparseable timestamps become DateTime.MinValue, so they lose to any real
        /// time.
        /// </summary>
        private static DateTime ParseAdjust(string s)
        {
            DateTime d;
            if (!string.IsNullOrEmpty(s) && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) { return d; }
            return DateTime.MinValue;
        }
        /// <summary>
        /// Takes the incoming base point only when it is set and the local timestamp is not later.
        /// Equal timestamps, including both missing, let the incoming value win, and the merge is
        /// reported even if the values were already the same.
        /// </summary>
        private static bool MergeBasePoint(MyLibraryEntry dst, MyLibraryEntry src)
        {
            if (dst == null || src == null) { return false; }
            if (!src.BaseSet) { return false; }
            if (ParseAdjust(dst.BaseAdjustAt) > ParseAdjust(src.BaseAdjustAt)) { return false; }
            dst.BaseSet = true;
            dst.BaseX = src.BaseX;
            dst.BaseY = src.BaseY;
            dst.BaseZ = src.BaseZ;
            dst.BaseAdjustAt = src.BaseAdjustAt;
            return true;
        }
        /// <summary>
        /// Same rule as MergeBasePoint, applied to the lead angle and length with their own
        /// timestamp.
        /// </summary>
        private static bool MergeLead(MyLibraryEntry dst, MyLibraryEntry src)
        {
            if (dst == null || src == null) { return false; }
            if (!src.LeadSet) { return false; }
            if (ParseAdjust(dst.LeadAdjustAt) > ParseAdjust(src.LeadAdjustAt)) { return false; }
            dst.LeadSet = true;
            dst.LeadDeg = src.LeadDeg;
            dst.LeadLenK = src.LeadLenK;
            dst.LeadAdjustAt = src.LeadAdjustAt;
            return true;
        }
        /// <summary>
        /// Starts from a copy of local and appends incoming names and then entry group keys,
        /// skipping empty names and case-insensitive repeats so the first spelling stays: local
        /// "Doors" plus incoming "doors" and "Windows" gives Doors, Windows.
        /// </summary>
        private static List<string> MergeGroupNames(List<string> local, List<string> incoming, List<MyLibraryEntry> entries)
        {
            var names = new List<string>(local ?? new List<string>());
            Action<string> add = delegate(string g)
            {
                if (string.IsNullOrEmpty(g)) { return; }
                if (names.Any(x => string.Equals(x, g, StringComparison.OrdinalIgnoreCase))) { return; }
                names.Add(g);
            };
            if (incoming != null)
            {
                foreach (var g in incoming) { add(g); }
            }
            if (entries != null)
            {
                foreach (var e in entries) { if (e != null) { add(e.GroupKey); } }
            }
            return names;
        }
        /// <summary>
        /// Union of entry group keys and recorded empty groups, deduplicated ignoring case (an
        /// entry's spelling wins over a record) and sorted by the current culture.
        /// </summary>
        public static List<string> Groups()
        {
            var list = new List<string>();
            foreach (var e in _index.Entries)
            {
                if (e == null || string.IsNullOrEmpty(e.GroupKey)) { continue; }
                if (!list.Any(g => string.Equals(g, e.GroupKey, StringComparison.OrdinalIgnoreCase))) { list.Add(e.GroupKey); }
            }
            if (_index.EmptyGroups != null)
            {
                foreach (var g in _index.EmptyGroups)
                {
                    if (string.IsNullOrEmpty(g)) { continue; }
                    if (!list.Any(x => string.Equals(x, g, StringComparison.OrdinalIgnoreCase))) { list.Add(g); }
                }
            }
            list.Sort(StringComparer.CurrentCulture);
            return list;
        }
        /// <summary>
        /// Matches names ignoring case against entry group keys first, then against the empty-group
        /// records.
        /// </summary>
        public static bool GroupExists(string name)
        {
            if (string.IsNullOrEmpty(name)) { return false; }
            foreach (var e in _index.Entries)
            {
                if (e != null && string.Equals(e.GroupKey, name, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            if (_index.EmptyGroups != null)
            {
                foreach (var g in _index.EmptyGroups)
                {
                    if (string.Equals(g, name, StringComparison.OrdinalIgnoreCase)) { return true; }
                }
            }
            return false;
        }
        /// <summary>
        /// Trims the name, rejects empty or existing names (ignoring case), records it as an empty
        /// group and removes that record again if Save fails.
        /// </summary>
        public static bool AddGroup(string name, out string error)
        {
            error = null;
            name = (name ?? "").Trim();
            if (name.Length == 0) { error = "组名不能为空"; return false; }
            if (GroupExists(name)) { error = "已经有一个叫「" + name + "」的分组了"; return false; }
            if (_index.EmptyGroups == null) { _index.EmptyGroups = new List<string>(); }
            _index.EmptyGroups.Add(name);
            if (!Save()) { _index.EmptyGroups.Remove(name); error = LastError; return false; }
            return true;
        }
        /// <summary>
        /// Removes every spelling of the name from the records, ignoring case; the caller saves.
        /// </summary>
        private static void DropEmptyGroupRecord(string name)
        {
            if (_index.EmptyGroups == null || string.IsNullOrEmpty(name)) { return; }
            _index.EmptyGroups.RemoveAll(delegate(string g) { return string.Equals(g, name, StringComparison.OrdinalIgnoreCase); });
        }
        /// <summary>
        /// Adds the name only when no spelling of it is recorded yet; the caller saves.
        /// </summary>
        private static void KeepEmptyGroupRecord(string name)
        {
            if (string.IsNullOrEmpty(name)) { return; }
            if (_index.EmptyGroups == null) { _index.EmptyGroups = new List<string>(); }
            if (_index.EmptyGroups.Any(g => string.Equals(g, name, StringComparison.OrdinalIgnoreCase))) { return; }
            _index.EmptyGroups.Add(name);
        }
        /// <summary>
        /// Counts entries per group ignoring case, shown with the spelling of the first entry
        /// found; recorded empty groups not already counted appear with 0.
        /// </summary>
        public static List<MyLibGroupStat> GroupsWithCount()
        {
            var list = new List<MyLibGroupStat>();
            foreach (var e in _index.Entries)
            {
                if (e == null || string.IsNullOrEmpty(e.GroupKey)) { continue; }
                var hit = list.FirstOrDefault(g => string.Equals(g.Name, e.GroupKey, StringComparison.OrdinalIgnoreCase));
                if (hit == null) { hit = new MyLibGroupStat { Name = e.GroupKey, Count = 0 }; list.Add(hit); }
                hit.Count++;
            }
            if (_index.EmptyGroups != null)
            {
                foreach (var g in _index.EmptyGroups)
                {
                    if (string.IsNullOrEmpty(g)) { continue; }
                    if (list.Any(x => string.Equals(x.Name, g, StringComparison.OrdinalIgnoreCase))) { continue; }
                    list.Add(new MyLibGroupStat { Name = g, Count = 0 });
                }
            }
            list.Sort(delegate(MyLibGroupStat a, MyLibGroupStat b)
            {
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
            });
            return list;
        }
        /// <summary>
        /// Moves every entry of oldName (ignoring case) to the trimmed newName; when newName
        /// already exists Merged is set and the entries join that group. A rename that differs only
        /// in case changes nothing and returns Ok with the note placed in Error, so callers decide
        /// by Ok.
        /// </summary>
        public static MyLibGroupResult RenameGroup(string oldName, string newName, out string error)
        {
            var r = new MyLibGroupResult();
            error = null;
            if (string.IsNullOrEmpty(oldName)) { error = "空组名"; r.Error = error; return r; }
            newName = (newName ?? "").Trim();
            if (newName.Length == 0) { error = "新组名不能为空 —— 想让这些图块变成「未分组」，请用「删 除」"; r.Error = error; return r; }
            if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase)) { r.Ok = true; r.Error = "新名字和原来一样，什么都没动"; error = r.Error; return r; }
            r.Merged = GroupExists(newName);
            // Group keys are saved by position and the records copied, so a failed Save can
            // restore both; the loop below changes entries in place.
            var entrySnap = new List<string>();
            foreach (var e in _index.Entries) { entrySnap.Add(e == null ? null : e.GroupKey); }
            var groupSnap = new List<string>(_index.EmptyGroups ?? new List<string>());
            int n = 0;
            for (int i = 0; i < _index.Entries.Count; i++)
            {
                var one = _index.Entries[i];
                if (one == null) { continue; }
                if (string.Equals(one.GroupKey, oldName, StringComparison.OrdinalIgnoreCase)) { one.GroupKey = newName; n++; }
            }
            r.Entries = n;
            int em = 0;
            // The empty-group record follows the rename, and KeepEmptyGroupRecord avoids a second
            // record when newName is already recorded.
            if (_index.EmptyGroups != null && _index.EmptyGroups.Any(g => string.Equals(g, oldName, StringComparison.OrdinalIgnoreCase)))
            {
                DropEmptyGroupRecord(oldName);
                KeepEmptyGroupRecord(newName);
                em = 1;
            }
            r.EmptyGroups = em;
            // Nothing matched, so nothing changed and no Save is attempted.
            if (n == 0 && em == 0) { error = "找不到分组「" + oldName + "」"; r.Error = error; return r; }
            if (!Save())
            {
                for (int i = 0; i < _index.Entries.Count && i < entrySnap.Count; i++)
                {
                    if (_index.Entries[i] != null) { _index.Entries[i].GroupKey = entrySnap[i]; }
                }
                _index.EmptyGroups = groupSnap;
                error = LastError;
                r.Error = error;
                return r;
            }
            r.Ok = true;
            return r;
        }
        /// <summary>
        /// Sets the group key of every matching entry to the empty string, which leaves those
        /// entries without a group, and drops the group's empty record; snapshots and restore work
        /// as in RenameGroup.
        /// </summary>
        public static MyLibGroupResult ClearGroup(string name, out string error)
        {
            var r = new MyLibGroupResult();
            error = null;
            if (string.IsNullOrEmpty(name)) { error = "空组名"; r.Error = error; return r; }
            var entrySnap = new List<string>();
            foreach (var e in _index.Entries) { entrySnap.Add(e == null ? null : e.GroupKey); }
            var groupSnap = new List<string>(_index.EmptyGroups ?? new List<string>());
            int n = 0;
            for (int i = 0; i < _index.Entries.Count; i++)
            {
                var one = _index.Entries[i];
                if (one == null) { continue; }
                if (string.Equals(one.GroupKey, name, StringComparison.OrdinalIgnoreCase)) { one.GroupKey = ""; n++; }
            }
            r.Entries = n;
            bool hadEmptyMark = _index.EmptyGroups != null && _index.EmptyGroups.Any(g => string.Equals(g, name, StringComparison.OrdinalIgnoreCase));
            if (hadEmptyMark) { DropEmptyGroupRecord(name); r.EmptyGroups = 1; }
            if (n == 0 && !hadEmptyMark) { error = "找不到分组「" + name + "」"; r.Error = error; return r; }
            if (!Save())
            {
                for (int i = 0; i < _index.Entries.Count && i < entrySnap.Count; i++)
                {
                    if (_index.Entries[i] != null) { _index.Entries[i].GroupKey = entrySnap[i]; }
                }
                _index.EmptyGroups = groupSnap;
                error = LastError;
                r.Error = error;
                return r;
            }
            r.Ok = true;
            return r;
        }
        /// <summary>
        /// False for a null entry, an empty path, a missing file or any exception from the check.
        /// </summary>
        public static bool FileExists(MyLibraryEntry e)
        {
            try { return e != null && !string.IsNullOrEmpty(e.FilePath) && File.Exists(e.FilePath); }
            catch { return false; }
        }
        /// <summary>
        /// UTC last write time in sortable "s" format, or an empty string when the file is missing
        /// or cannot be read.
        /// </summary>
        public static string StampOf(string path)
        {
            try
            {
                if (!File.Exists(path)) { return ""; }
                return File.GetLastWriteTimeUtc(path).ToString("s", CultureInfo.InvariantCulture);
            }
            catch { return ""; }
        }
        public static MyLibScanResult Scan(string path)
        {
            return Scan(path, false);
        }
        /// <summary>
        /// Opens the file through OpenForScan, runs ScanCore inside a transaction and turns every
        /// failure into r.Error instead of throwing.
        /// </summary>
        public static MyLibScanResult Scan(string path, bool includeAnonymous)
        {
            var r = new MyLibScanResult { FilePath = path };
            Document bg = null;
            Database db = null;
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    r.Error = "文件不存在：" + path;
                    return r;
                }
                string err;
                db = OpenForScan(path, out bg, out err);
                // OpenForScan leaves err null when it returns null without a message, hence the
                // generic text.
                if (db == null) { r.Error = err ?? "文件打不开（可能不是 dwg/dxf，或正被别的程序占用）"; return r; }
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    ScanCore(db, tr, includeAnonymous, r);
                    tr.Commit();
                }
                return r;
            }
            catch (Exception ex)
            {
                r.Error = "扫描失败：" + ex.Message;
                return r;
            }
            finally
            {
                // The database is disposed and any document OpenForScan reported is passed to
                // BlockInsertService.CloseOpenedDoc on every path, error paths included.
                try { if (db != null) { db.Dispose(); } } catch { }
                BlockInsertService.CloseOpenedDoc(bg);
            }
        }
        public static MyLibScanResult ScanCurrentDocument()
        {
            return ScanCurrentDocument(false);
        }
        /// <summary>
        /// Scans the active drawing's own database in place, so nothing is opened or disposed here.
        /// </summary>
        public static MyLibScanResult ScanCurrentDocument(bool includeAnonymous)
        {
            var r = new MyLibScanResult();
            try
            {
                Document doc = null;
                try { doc = AcApp.DocumentManager.MdiActiveDocument; } catch { }
                if (doc == null) { r.Error = "当前没有打开的图纸。"; return r; }
                r.FilePath = doc.Name ?? "";
                Database db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    ScanCore(db, tr, includeAnonymous, r);
                    tr.Commit();
                }
                return r;
            }
            catch (Exception ex)
            {
                r.Error = "扫描当前图纸失败：" + ex.Message;
                return r;
            }
        }
        /// <summary>
        /// Adds each named, non-empty block definition to res.Blocks, skipping erased records,
        /// layouts and external references, then counts model space entities and sorts the blocks
        /// by name in the current culture.
        /// </summary>
        private static void ScanCore(Database db, Transaction tr, bool includeAnonymous, MyLibScanResult res)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in bt)
            {
                var rec = tr.GetObject(id, OpenMode.ForRead, false) as BlockTableRecord;
                if (rec == null) { continue; }
                if (rec.IsErased || rec.IsLayout || rec.IsFromExternalReference) { continue; }
                // Records flagged IsAnonymous or named with a leading "*" count as anonymous; the
                // flag only reaches the result when includeAnonymous lets them through.
                bool anon = rec.IsAnonymous || (!string.IsNullOrEmpty(rec.Name) && rec.Name.StartsWith("*", StringComparison.Ordinal));
                if (!includeAnonymous)
                {
                    if (rec.IsAnonymous || string.IsNullOrEmpty(rec.Name)) { continue; }
                    if (rec.Name.StartsWith("*", StringComparison.Ordinal)) { continue; }
                }
                else
                {
                    if (string.IsNullOrEmpty(rec.Name)) { continue; }
                }
                // The model space and paper space records are also dropped by name, ignoring case.
                if (string.Equals(rec.Name, BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase)) { continue; }
                if (string.Equals(rec.Name, BlockTableRecord.PaperSpace, StringComparison.OrdinalIgnoreCase)) { continue; }
                int c = 0;
                foreach (ObjectId eid in rec) { c++; }
                // Definitions with no objects are not listed.
                if (c == 0) { continue; }
                res.Blocks.Add(new MyLibBlockItem { Name = rec.Name, EntityCount = c, IsAnonymous = anon });
            }
            var msId = SymbolUtilityServices.GetBlockModelSpaceId(db);
            var ms = tr.GetObject(msId, OpenMode.ForRead, false) as BlockTableRecord;
            if (ms != null)
            {
                foreach (ObjectId id in ms)
                {
                    // Only objects that are entities and not erased are counted.
                    var ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (ent == null || ent.IsErased) { continue; }
                    res.ModelSpaceCount++;
                }
            }
            res.Blocks.Sort(delegate(MyLibBlockItem a, MyLibBlockItem b)
            {
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
            });
        }
        /// <summary>
        /// Chooses the reader by a ".dxf" ending (ignoring case); anything else is read as DWG.
        /// Each path builds a database with no default drawing and no document; the caller owns the
        /// returned database and any document placed in doc.
        /// </summary>
        internal static Database OpenForScan(string path, out Document doc, out string err)
        {
            doc = null;
            err = null;
            if ((path ?? "").ToLowerInvariant().EndsWith(".dxf"))
            {
                try
                {
                    var db = new Database(false, true);
                    string log = Path.Combine(Path.GetTempPath(), "peltaren_dxfin.log");
                    // DxfIn writes its log to a fixed file in the temp folder.
                    db.DxfIn(path, log);
                    return db;
                }
                catch (Exception ex)
                {
                    err = "DXF 读取失败：" + ex.Message;
                }
                // If DxfIn fails, BlockInsertService.OpenSourceForRead is tried next; success
                // clears the DXF error, and a failure adds its message after the DXF one.
                try
                {
                    var db = BlockInsertService.OpenSourceForRead(path, out doc);
                    if (db != null) { err = null; return db; }
                }
                catch (Exception ex)
                {
                    err = err + " / 兜底也失败：" + ex.Message;
                }
                return null;
            }
            else
            {
                try
                {
                    var db = new Database(false, true);
                    // Reads with FileShare.Read, code page conversion allowed and an empty
                    // password.
                    db.ReadDwgFile(path, FileShare.Read, true, "");
                    return db;
                }
                catch (Exception ex)
                {
                    err = "DWG 读取失败：" + ex.Message;
                    return null;
                }
            }
        }
        /// <summary>
        /// The single index shared by all members; Load replaces it, and the editing methods change
        /// it in place or swap its lists.
        /// </summary>
        private static IndexFile _index = new IndexFile();
        /// <summary>
        /// Set by a failed Load and cleared by the first Save that gets past the backup step.
        /// </summary>
        private static bool _loadFailed;
        /// <summary>
        /// Shape of the JSON file; the initializers supply defaults for properties the JSON omits.
        /// </summary>
        private sealed class IndexFile
        {
            public int Version { get; set; } = IndexVersion;
            public List<MyLibraryEntry> Entries { get; set; } = new List<MyLibraryEntry>();
            public List<string> EmptyGroups { get; set; } = new List<string>();
        }
        /// <summary>
        /// Ok is true only when parsing succeeded; Warning can be set alongside Ok, and the lists
        /// are never null.
        /// </summary>
        public sealed class MyLibParseResult
        {
            public bool Ok;
            public string Error;
            public string Warning;
            public List<MyLibraryEntry> Entries = new List<MyLibraryEntry>();
            public List<string> EmptyGroups = new List<string>();
        }
        /// <summary>
        /// Added counts appended entries, SameId incoming entries matching a local Id, and Skipped
        /// those unusable, duplicated or merging nothing; BackupPath is null when no backup was
        /// made.
        /// </summary>
        public sealed class MyLibImportResult
        {
            public bool Ok;
            public string Error;
            public int Added;
            public int Skipped;
            public int SameId;
            public int BaseMerged;
            public int LeadMerged;
            public string BackupPath;
        }
        public sealed class MyLibGroupStat
        {
            public string Name { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Lets list controls display the group by name.
            /// </summary>
            public override string ToString()
            {
                return Name ?? "";
            }
        }
        /// <summary>
        /// Entries counts regrouped entries, EmptyGroups is 1 when an empty-group record changed,
        /// and Merged is set only by RenameGroup.
        /// </summary>
        public sealed class MyLibGroupResult
        {
            public bool Ok;
            public int Entries;
            public int EmptyGroups;
            public bool Merged;
            public string Error;
        }
    }
}
