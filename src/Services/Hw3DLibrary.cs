/*
 * Fetches the model library list over HTTP, turns the JSON into Model records, and keeps the last
 * good response as a local snapshot so the list can still be shown offline. Insertion decisions go
 * through the local library: a model is usable when a dwg file name can be derived for it and the
 * library resolves that file. EnsureLocalDwg downloads a model's dwg into that library under a
 * per-file-name lock and moves any older copy aside. It then records the listed size and update
 * text in a tab-separated tracker file, which later checks compare against to tell whether the
 * site has a newer copy.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Peltaren.Services
{
    /// <summary>
    /// 3D 模型库（款库）的取数层：拉款库清单、存取本地快照、
    /// 把款对应的模型 dwg 落到本机款库，并判断本机那份是否落后于站上。
    /// </summary>
    public static class Hw3DLibrary
    {
        /// <summary>站点根。列表接口 / 款详情页都从这里拼。</summary>
        public const string V2Base = "https://v2.cad-library.example";

        /// <summary>列表接口（默认；实际用 PluginSettings.Hw3DListUrl）。</summary>
        public const string ListApi = "https://v2.cad-library.example/wp-json/velbelio/v1/cad-models";

        /// <summary>插件标识。</summary>
        public const string PluginKey = "YOUR_PLUGIN_KEY";

        /// <summary>款详情页路径前缀。</summary>
        public const string ModelPathPrefix = "/cad-model/";

        /// <summary>嵌入查询串。</summary>
        public const string EmbedQuery = "?velbelio_embed=1";

        // ---------- 取数 ----------

        /// <summary>拿款库清单（异步）。</summary>
        public static async Task<ListResult> FetchAllAsync()
        {
            // Ok starts false, and only Fill sets it true, after every consistency check has
            // passed.
            var res = new ListResult();
            try
            {
                // The list URL comes from settings rather than from ListApi, and FetchAll uses the
                // same query.
                string url = PluginSettings.Hw3DListUrl + "?per_page=100";
                // GetStringAsync throws on a non-success status, so HTTP errors land in the catch
                // below as the exception message, with Raw left empty.
                string json = await _http.Value.GetStringAsync(url).ConfigureAwait(false);
                Fill(res, json);
            }
            catch (Exception ex)
            {
                res.Ok = false;
                res.Error = "连不上款库：" + ex.Message;
            }
            return res;
        }

        /// <summary>拿款库清单（同步）。</summary>
        public static ListResult FetchAll()
        {
            // This synchronous counterpart is used by RefreshOneMeta. Unlike FetchAllAsync, it
            // reports non-success status codes itself.
            var res = new ListResult();
            try
            {
                string url = PluginSettings.Hw3DListUrl + "?per_page=100";
                // Blocks the calling thread until the response arrives.
                using (var resp = _http.Value.GetAsync(url).ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    // The body is read before the status check, so on an error the response text
                    // is still kept in Raw.
                    string json = resp.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    if (!resp.IsSuccessStatusCode)
                    {
                        res.Ok = false;
                        res.Error = "款库返回 HTTP " + (int)resp.StatusCode;
                        res.Raw = json;
                        return res;
                    }
                    Fill(res, json);
                }
            }
            catch (Exception ex)
            {
                res.Ok = false;
                res.Error = "连不上款库：" + ex.Message;
            }
            return res;
        }

        /// <summary>
        /// Parses a list response into res and decides Ok. Raw is stored first, so even a response
        /// that fails to parse is kept, while SaveCache writes Raw to disk only when Ok is true.
        /// </summary>
        private static void Fill(ListResult res, string json)
        {
            res.Raw = json;
            try
            {
                var dto = SimpleJson.Deserialize<Dto>(json);
                if (dto == null)
                {
                    res.Ok = false;
                    res.Error = "款库返回的内容是空的";
                    return;
                }
                // LoggedIn and Count are copied before the model checks run, so they are set even
                // when the result is then marked failed.
                res.LoggedIn = dto.LoggedIn;
                res.Count = dto.Count;
                if (dto.Models != null)
                {
                    foreach (var m in dto.Models)
                    {
                        // Null entries are skipped and do not count toward the parsed total, so
                        // they can trip the count check below.
                        if (m == null) continue;
                        res.Models.Add(new Model
                        {
                            Id = m.Id,
                            Title = m.Title,
                            Slug = m.Slug,
                            HwCode = m.HwCode,
                            HasDwg = m.HasDwg,
                            HasIges = m.HasIges,
                            HasPreview = m.HasPreview,
                            DwgSize = m.DwgSize,
                            IgesSize = m.IgesSize,
                            ModelUp = ModelUpNorm(m.ModelUp),
                            PreviewUrl = m.PreviewUrl,
                            DwgUrl = m.DwgUrl,
                            DwgName = m.DwgName,
                            UpdatedAt = m.UpdatedAt,
                            Cats = ToCats(m.Cats)
                        });
                    }
                }
                // 解出的款数与 count 对不上就判错。
                if (dto.Count > 0 && res.Models.Count != dto.Count)
                {
                    // Example: the response says count 12 but one entry was null, so 11 models are
                    // parsed and the whole result fails. A count of 0 disables this check.
                    res.Ok = false;
                    res.Error = "款库说 " + dto.Count + " 款，只解出 " + res.Models.Count + " 款（接口结构可能变了）";
                    return;
                }
                // 返回里明明有非空 cats，却一款分类都没解出来，判错，别当成「没有分类」吞掉。
                if (Regex.IsMatch(json, "\"cats\"\\s*:\\s*\\[\\s*\\{"))
                {
                    // The regex only shows that some cats array starts with an object. If not one
                    // parsed model ended up with a category, the nested mapping is treated as
                    // broken rather than the data having none.
                    int catLike = 0;
                    foreach (var m in res.Models)
                    {
                        if (m.Cats != null && m.Cats.Count > 0) catLike++;
                    }
                    if (catLike == 0)
                    {
                        res.Ok = false;
                        res.Error = "款库返回里有非空的 cats 分类，却一款都没解出来（嵌套结构可能变了）";
                        return;
                    }
                }
                // FetchedAt is set only on success, and LoadCache may overwrite it with the
                // snapshot's stamp.
                res.Ok = true;
                res.FetchedAt = DateTime.Now;
            }
            catch (Exception ex)
            {
                res.Ok = false;
                res.Error = "款库返回的内容看不懂：" + ex.Message;
            }
        }

        /// <summary>
        /// Copies category entries and skips nulls. A null source gives an empty list, never null,
        /// so Model.Cats stays non-null for parsed models.
        /// </summary>
        private static List<Cat> ToCats(List<CatDto> src)
        {
            var dst = new List<Cat>();
            if (src == null) return dst;
            foreach (var c in src)
            {
                if (c == null) continue;
                dst.Add(new Cat { Id = c.Id, Slug = c.Slug, Name = c.Name });
            }
            return dst;
        }

        // ---------- 本地快照 ----------

        private static string CacheDir()
        {
            // The snapshot folder is lorvitor\hw3d under the user's local application data. It is
            // null when that folder cannot be resolved, and every caller treats null as having no
            // cache.
            try
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(local)) return null;
                return System.IO.Path.Combine(System.IO.Path.Combine(local, "lorvitor"), "hw3d");
            }
            catch { return null; }
        }

        private static string CacheJsonPath()
        {
            string dir = CacheDir();
            return dir != null ? System.IO.Path.Combine(dir, "models.json") : null;
        }

        private static string CacheStampPath()
        {
            string dir = CacheDir();
            return dir != null ? System.IO.Path.Combine(dir, "models.stamp") : null;
        }

        /// <summary>把拉到的清单原文存成本地快照（只存成功的）。</summary>
        public static void SaveCache(ListResult res)
        {
            // Only successful results that carry a raw body are written, so a failed fetch never
            // replaces a good snapshot.
            if (res == null || !res.Ok || string.IsNullOrEmpty(res.Raw)) return;
            try
            {
                string dir = CacheDir();
                if (dir == null) return;
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                string jsonPath = CacheJsonPath();
                string stampPath = CacheStampPath();
                // The body goes to a .tmp file first and is then moved into place, so a failed
                // write leaves no half-written models.json.
                string tmp = jsonPath + ".tmp";
                // Written as UTF-8 without a byte order mark, and LoadCache reads it back as
                // UTF-8.
                System.IO.File.WriteAllText(tmp, res.Raw, new UTF8Encoding(false));
                if (System.IO.File.Exists(jsonPath)) System.IO.File.Delete(jsonPath);
                System.IO.File.Move(tmp, jsonPath);
                // The stamp is written in round-trip format after the json, and LoadCache parses
                // it back as the fetch time.
                System.IO.File.WriteAllText(stampPath, DateTime.Now.ToString("o"));
            }
            catch { }
        }

        /// <summary>读本地快照。</summary>
        public static ListResult LoadCache()
        {
            var res = new ListResult();
            try
            {
                string jsonPath = CacheJsonPath();
                string stampPath = CacheStampPath();
                // A missing snapshot yields Ok false with an explanatory error rather than an
                // empty successful list.
                if (string.IsNullOrEmpty(jsonPath) || !System.IO.File.Exists(jsonPath))
                {
                    res.Ok = false;
                    res.Error = "本地还没有款库快照（需要先联网拉一次）";
                    return res;
                }
                string json = System.IO.File.ReadAllText(jsonPath, Encoding.UTF8);
                // The snapshot goes through the same Fill checks as a live response, so a snapshot
                // in a shape Fill cannot map is reported as failed.
                Fill(res, json);
                res.FromCache = true;
                try
                {
                    // Fill sets FetchedAt to the current time on success, and a readable stamp
                    // replaces it with the time the list was actually fetched.
                    DateTime stamp;
                    if (!string.IsNullOrEmpty(stampPath) && System.IO.File.Exists(stampPath)
                        && DateTime.TryParse(System.IO.File.ReadAllText(stampPath), out stamp))
                        res.FetchedAt = stamp;
                }
                catch { }
                // The file's last-write time is used only when FetchedAt was left unset, which
                // happens when Fill did not succeed.
                if (res.FetchedAt == default(DateTime))
                    res.FetchedAt = System.IO.File.GetLastWriteTime(jsonPath);
            }
            catch (Exception ex)
            {
                res.Ok = false;
                res.Error = "读本地款库快照失败：" + ex.Message;
            }
            return res;
        }

        // ---------- 预览图 ----------

        /// <summary>款详情页直链（整页 URL，只给浏览器 / 外部开）。</summary>
        public static string PageUrlOf(Model m)
        {
            if (m == null || string.IsNullOrEmpty(m.Slug)) return null;
            // Example: slug "abc" gives V2Base + "/cad-model/abc/?velbelio_embed=1". An empty slug
            // (as with local models) gives null.
            return V2Base + ModelPathPrefix + m.Slug + "/" + EmbedQuery;
        }

        /// <summary>预览图直链（站上给的 preview_url）。</summary>
        public static string PreviewUrlOf(Model m)
        {
            if (m == null) return null;
            return m.PreviewUrl;
        }

        // ---------- 款编码 / 插入判定 ----------

        /// <summary>能不能插入：本机款库里得找得到这款的 dwg。</summary>
        public static bool CanInsert(Model m)
        {
            // This overload discards the reason text and is used by ListResult.InsertableCount.
            string why;
            return CanInsert(m, out why);
        }

        /// <summary>能不能插入；why 是给界面看的原因文案。</summary>
        public static bool CanInsert(Model m, out string why)
        {
            // Checks run in order: a model must be selected, it needs either a local identity or a
            // code, and then the library must resolve a dwg path for its Part. The reason text
            // stays empty only on success.
            why = "";
            if (m == null) { why = "没有选中款"; return false; }
            // 本机有身份的款即使没填款编码也放行。
            if (!HasLocalIdentity(m) && !m.HasCode)
            { why = "这款在 v2 后台还没填款编码，插件不知道去款库取哪一个"; return false; }
            // 插入走本机款库文件的真实路径。
            if (!string.IsNullOrEmpty(HwPartLibrary.DwgPathOf(ToPart(m)))) return true;
            // The failure message tells a missing library folder apart from a missing file, and
            // names the file by the model's block name.
            string dir = HwPartLibrary.LibraryDir();
            why = dir == null
                ? "款库目录还没有（应为 %LOCALAPPDATA%\\lorvitor\\hwp），缺 " + m.BlockName + ".dwg"
                : "款库里没有 " + m.BlockName + ".dwg";
            return false;
        }

        /// <summary>款在本机款库里有身份？（本机文件名，或本机款库里找得到它的 dwg。）</summary>
        public static bool HasLocalIdentity(Model m)
        {
            // LocalFile marks a model from a local scan, and LocalDwgFile a known local name.
            // Otherwise the library is asked for a path, which touches the disk.
            if (m == null) return false;
            if (!string.IsNullOrEmpty(m.LocalFile)) return true;
            if (!string.IsNullOrEmpty(m.LocalDwgFile)) return true;
            return !string.IsNullOrEmpty(LocalPathOf(m));
        }

        /// <summary>
        /// 把本地款库快照摊平成 <see cref="HwPartLibrary.Part"/> 列表。
        /// 只读快照，不触网。
        /// </summary>
        public static List<HwPartLibrary.Part> PartsFromCache()
        {
            // Reads the snapshot without network access. A missing or failed snapshot, or any
            // exception, yields an empty list.
            var parts = new List<HwPartLibrary.Part>();
            try
            {
                var res = LoadCache();
                if (res == null || !res.Ok) return parts;
                foreach (var m in res.Models)
                {
                    if (m == null) continue;
                    var p = ToPart(m);
                    // ToPart returns null for snapshot models with neither a derivable file name
                    // nor a code, and those are left out.
                    if (p != null) parts.Add(p);
                }
            }
            catch { /* 读不到就空 */ }
            return parts;
        }

        /// <summary>
        /// 扫本机款库目录，把扫到的款拼成一份清单（按角色归进分类）。
        /// </summary>
        public static Hw3DLibrary.ListResult LocalResult()
        {
            // The result is built as successful and not from cache, with the current time as the
            // fetch time.
            var res = new Hw3DLibrary.ListResult();
            res.Ok = true;
            res.FromCache = false;
            res.FetchedAt = DateTime.Now;

            string dir = HwPartLibrary.LibraryDir();
            // With no library folder, the result stays Ok with zero models and only a hint in
            // Error, so the list shows empty rather than failed.
            if (string.IsNullOrEmpty(dir))
            { res.Error = "款库目录还没有（应为 %LOCALAPPDATA%\\lorvitor\\hwp）—— 点「导 入 款」放几个 dwg 进去。"; return res; }

            List<HwPartLibrary.Part> parts;
            // Only an exception from the scan turns the result into a failure.
            try { parts = HwPartLibrary.ScanLocalParts(); }
            catch (Exception ex) { res.Ok = false; res.Error = ex.Message; return res; }

            int i = 0;
            foreach (var p in parts)
            {
                if (p == null) continue;
                // Ids run 1, 2, 3 in scan order and count only non-null parts, so they are unique
                // within this result but unrelated to site ids.
                i++;
                int catId; string slug, catName;
                // Each local model gets exactly one category, derived from its role.
                RoleBucketOf(p.Role, out catId, out slug, out catName);
                var m = new Hw3DLibrary.Model
                {
                    Id = i,
                    Title = string.IsNullOrEmpty(p.Label) ? "款 " + i : p.Label,
                    Slug = "",                  // 本机款没有站侧详情页
                    HwCode = p.Code ?? "",
                    LocalFile = p.File,
                    HasDwg = true,
                    HasPreview = false,
                    PreviewUrl = null,           // 本机款没有预览图
                    UpdatedAt = ""
                };
                m.Cats.Add(new Hw3DLibrary.Cat { Id = catId, Slug = slug, Name = catName });
                res.Models.Add(m);
            }
            res.Count = res.Models.Count;
            return res;
        }

        /// <summary>
        /// Maps a role to a category id, slug and name. Known roles get their 1-based position in
        /// HwPartLibrary.RoleTable, and empty or unknown roles share the id one past the table.
        /// Example: with a 5-entry table, a role at index 2 gets id 3, and an unknown role gets id
        /// 6 with slug lx.
        /// </summary>
        private static void RoleBucketOf(string role, out int catId, out string slug, out string name)
        {
            catId = HwPartLibrary.RoleTable.Length + 1;   // 「未识别」科目固定尾位
            slug = "lx"; name = "未识别";
            // An empty role keeps the fixed unrecognized name. A non-empty unknown role keeps its
            // own text as the name but takes the shared id and slug.
            if (string.IsNullOrEmpty(role)) return;
            name = role;
            for (int i = 0; i < HwPartLibrary.RoleTable.Length; i++)
            {
                var d = HwPartLibrary.RoleTable[i];
                // The comparison is ordinal, so role text must match the table exactly, including
                // case.
                if (string.Equals(d.Role, role, StringComparison.Ordinal))
                {
                    catId = i + 1;
                    // The slug is l plus the lowercased first letter of the role's code. Appending
                    // x first keeps Substring in range when the code is empty or null, which
                    // yields lx. Example: code Bolt gives lb.
                    slug = "l" + (d.Code + "x").Substring(0, 1).ToLowerInvariant();
                    return;
                }
            }
        }

        /// <summary>
        /// 快照里认不出角色的款数；noCode 是没填款编码的款数。供界面显示。
        /// </summary>
        public static int SkippedByRole(out int noCode)
        {
            // Counts over the snapshot. Models without a code go to noCode and are not
            // role-checked, and the return value counts coded models whose code maps to no role.
            // Any failure returns 0, with noCode holding whatever was counted so far.
            noCode = 0;
            int noRole = 0;
            try
            {
                var res = LoadCache();
                if (res == null || !res.Ok) return 0;
                foreach (var m in res.Models)
                {
                    if (m == null) continue;
                    if (!m.HasCode) { noCode = noCode + 1; continue; }
                    if (string.IsNullOrEmpty(HwPartLibrary.RoleOfCode(m.HwCode))) noRole++;
                }
            }
            catch { }
            return noRole;
        }

        /// <summary>
        /// 把款翻译成插入动作需要的 <see cref="HwPartLibrary.Part"/>。
        /// </summary>
        public static HwPartLibrary.Part ToPart(Model m)
        {
            // Builds the Part in three tiers: a scanned local file, then a known or derived dwg
            // file name, then a code-only Part with an empty role and no file. Only a model with
            // neither a name nor a code gives null.
            if (m == null) return null;
            // 本机款自带文件名，直接走它。
            if (!string.IsNullOrEmpty(m.LocalFile))
                return new HwPartLibrary.Part
                {
                    Role = HwPartLibrary.RoleOfCode(m.HwCode),
                    Code = m.HwCode,
                    Label = m.Title,
                    File = m.LocalFile
                };
            // 有本机文件名或能算出文件名，就按文件名交给本地库。
            string backName = m.LocalDwgFile;
            // LocalFileNameOf prefers the site's dwg name and falls back to the code plus -3D.dwg.
            if (string.IsNullOrEmpty(backName)) backName = LocalFileNameOf(m);
            if (!string.IsNullOrEmpty(backName))
                return new HwPartLibrary.Part
                {
                    Role = HwPartLibrary.RoleOfCode(m.HwCode),
                    Code = m.HwCode,
                    Label = m.Title,
                    File = backName
                };
            // 只有有款编码时才构造 Part。
            if (!m.HasCode) return null;
            return new HwPartLibrary.Part
            {
                Role = "",
                Code = m.HwCode,
                Label = m.Title
            };
        }

        // ---------- 本地款库 ----------

        /// <summary>
        /// 这款 dwg 在本机款库里叫什么文件名。
        ///
        /// 优先用站上真名 dwg_name；没有再退回款码拼（{款码}-3D.dwg）。都没拿到 null。
        /// </summary>
        public static string LocalFileNameOf(Model m)
        {
            // Example: with DwgName null and HwCode K12 the result is K12-3D.dwg, and DwgName
            // models\part gives part.dwg.
            if (m == null) return null;
            string raw = m.DwgName;
            if (string.IsNullOrEmpty(raw))
                raw = string.IsNullOrEmpty(m.HwCode) ? null : m.HwCode + "-3D.dwg";
            if (string.IsNullOrEmpty(raw)) return null;

            string fn;
            // Backslashes become forward slashes, so any folder part in the site's name is dropped
            // and only the last segment remains.
            try { fn = System.IO.Path.GetFileName(raw.Replace('\\', '/')); }
            catch { return null; }
            if (string.IsNullOrEmpty(fn)) return null;

            // 替换文件名里不允许的字符。
            try
            {
                // Each character that is invalid in a file name becomes an underscore; for
                // example, a colon in A:1.dwg gives A_1.dwg.
                char[] bad = System.IO.Path.GetInvalidFileNameChars();
                for (int i = 0; i < bad.Length; i++) fn = fn.Replace(bad[i], '_');
            }
            catch { }
            fn = fn.Trim();

            if (string.IsNullOrEmpty(fn)) return null;
            // A name without the extension gets .dwg appended. The check ignores case, so PART.DWG
            // is kept as is.
            if (!fn.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) fn += ".dwg";

            // 文件名里不许带路径分隔符。
            if (fn.IndexOf('/') >= 0 || fn.IndexOf('\\') >= 0) return null;
            // A name that is nothing but the extension is rejected, since it names no model.
            if (fn.Equals(".dwg", StringComparison.OrdinalIgnoreCase)) return null;
            return fn;
        }

        /// <summary>款码 → 本地款库文件名（查快照；没找到或算不出返回 null）。</summary>
        public static string LocalFileNameOfCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            try
            {
                // Reads and parses the snapshot on every call. The first model whose code matches,
                // ignoring case, decides the result, even if its file name comes out null.
                var res = LoadCache();
                if (res == null || !res.Ok || res.Models == null) return null;
                foreach (var m in res.Models)
                {
                    if (m == null) continue;
                    if (!string.Equals(m.HwCode, code, StringComparison.OrdinalIgnoreCase)) continue;
                    return LocalFileNameOf(m);
                }
            }
            catch { }
            return null;
        }

        /// <summary>款在本机款库里的路径（找不到返回 null）。</summary>
        public static string LocalPathOf(Model m)
        {
            try
            {
                // Resolves only by file name through the library. It returns null when no name can
                // be derived or the library returns no path, and any exception also becomes null.
                string fn = LocalFileNameOf(m);
                if (string.IsNullOrEmpty(fn)) return null;
                return HwPartLibrary.DwgPathOf(new HwPartLibrary.Part { File = fn });
            }
            catch { return null; }
        }

        // ---------- 换新 ----------

        /// <summary>上次换新的说明。</summary>
        public static string LastSwapNote { get { try { return _lastSwap; } catch { return ""; } } }

        /// <summary>
        /// 跟踪器路径：{款库目录}\.remote_index.txt。
        /// </summary>
        private static string RemoteIndexPath()
        {
            // The tracker sits in the default library folder under a name with a leading dot. The
            // path is null when that folder is unknown.
            try
            {
                string lib = HwPartLibrary.DefaultLibraryDir();
                if (string.IsNullOrEmpty(lib)) return null;
                return System.IO.Path.Combine(lib, ".remote_index.txt");
            }
            catch { return null; }
        }

        /// <summary>读整份跟踪器。返回 name → [size-字符串, updatedAt原文]；读不到就空。</summary>
        private static Dictionary<string, string[]> RemoteIndexLoad()
        {
            // Keys compare ignoring case, matching how Windows treats file names.
            var map = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // The lock is held across the file read, so a concurrent RemoteIndexPut cannot rewrite
            // the file mid-read.
            lock (_riLock)
            {
                try
                {
                    string path = RemoteIndexPath();
                    if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return map;
                    foreach (string line in System.IO.File.ReadAllLines(path, Encoding.UTF8))
                    {
                        if (string.IsNullOrEmpty(line)) continue;
                        // Each line holds name, size and update text separated by tabs, for
                        // example K12-3D.dwg, 204800 and the site's update text. Lines with fewer
                        // than two fields or no name are skipped, a missing third field reads as
                        // empty, and a later line for the same name replaces an earlier one.
                        string[] f = line.Split('\t');
                        if (f.Length < 2) continue;
                        string name = f[0];
                        if (string.IsNullOrEmpty(name)) continue;
                        map[name] = new string[] { f[1], f.Length > 2 ? f[2] : "" };
                    }
                }
                catch { }
            }
            return map;
        }

        /// <summary>更新跟踪器里一行（size + updatedAt 原文），整份重写回去。</summary>
        private static void RemoteIndexPut(string fileName, long size, string updated)
        {
            // Read, change and rewrite all happen under the same lock, so two concurrent puts
            // cannot drop each other's line.
            if (string.IsNullOrEmpty(fileName)) return;
            lock (_riLock)
            {
                try
                {
                    string path = RemoteIndexPath();
                    if (string.IsNullOrEmpty(path)) return;

                    // Values keep the raw tab-joined tail, so unchanged lines are written back as
                    // they were.
                    var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        if (System.IO.File.Exists(path))
                        {
                            foreach (string line in System.IO.File.ReadAllLines(path, Encoding.UTF8))
                            {
                                if (string.IsNullOrEmpty(line)) continue;
                                string[] f = line.Split('\t');
                                if (f.Length < 2) continue;
                                string name = f[0];
                                if (string.IsNullOrEmpty(name)) continue;
                                map[name] = f[1] + "\t" + (f.Length > 2 ? f[2] : "");
                            }
                        }
                    }
                    catch { }
                    // The new entry replaces any existing one for this name, regardless of case.
                    map[fileName] = size.ToString() + "\t" + updated;

                    var sb = new StringBuilder();
                    foreach (var kv in map) { sb.Append(kv.Key).Append('\t').Append(kv.Value).Append('\n'); }
                    // The whole file is rewritten without a byte order mark. Failures are
                    // swallowed, so callers never see a tracker error.
                    System.IO.File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                }
                catch { }
            }
        }

        /// <summary>清单里记的 dwg 大小 / 修改时间与本地记录不符 → 算「站上换过新版」。</summary>
        private static bool RemoteChanged(Model m, string localPath, out string why)
        {
            // This writable variant may seed the tracker on a first sighting that has no record.
            return RemoteChangedCore(m, localPath, RemoteIndexLoad(), out why, false);
        }

        /// <summary>
        /// Decides whether the site's copy differs from the local file. With a tracker record it
        /// compares sizes, then update texts; without one it compares the listed size to the file's
        /// actual length. Each comparison is skipped when either side is missing, zero or empty, so
        /// incomplete data counts as unchanged.
        /// </summary>
        private static bool RemoteChangedCore(Model m, string localPath,
            Dictionary<string, string[]> idx, out string why, bool readOnly)
        {
            why = "";
            try
            {
                if (m == null || string.IsNullOrEmpty(localPath)) return false;

                long remoteSize = m.DwgSize;
                // The update text is trimmed on both sides and compared ordinally; it is never
                // parsed as a date.
                string updated = (m.UpdatedAt == null ? "" : m.UpdatedAt.Trim());

                string fileName = System.IO.Path.GetFileName(localPath);
                if (string.IsNullOrEmpty(fileName)) return false;

                string[] rec;
                if (idx != null && idx.TryGetValue(fileName, out rec))
                {
                    // 跟踪器里有记录 → 按记录比对。
                    long recSize = -1;
                    // On a parse failure, TryParse sets recSize to 0, which disables the size
                    // comparison below.
                    try { long.TryParse(rec[0], out recSize); } catch { }
                    string recUpd = (rec.Length > 1 ? (rec[1] == null ? "" : rec[1].Trim()) : "");

                    // Example: the record says 204800 and the list now says 210000, so the copy is
                    // outdated and both sizes go into the reason.
                    if (remoteSize > 0 && recSize > 0 && remoteSize != recSize)
                    {
                        why = "站上这份换了大小（" + recSize.ToString() + " → " + remoteSize.ToString() + " 字节）";
                        return true;
                    }
                    if (updated.Length > 0 && recUpd.Length > 0 && !string.Equals(updated, recUpd, StringComparison.Ordinal))
                    {
                        why = "站上这份改过（" + recUpd + " → " + updated + "）";
                        return true;
                    }
                    return false;
                }

                // 跟踪器里没记录 —— 按本地文件大小比兜底。
                long localSize = 0;
                try { localSize = new System.IO.FileInfo(localPath).Length; } catch { }
                // Fallback example: the local file is 204800 bytes and the list says 210000, so
                // the copy is outdated. Here the file's length is compared, not a recorded size.
                if (remoteSize > 0 && localSize > 0 && remoteSize != localSize)
                {
                    why = "本机这份 " + localSize.ToString() + " 字节，站上现在是 " + remoteSize.ToString() + " 字节";
                    return true;
                }
                // When sizes agree or cannot be compared, the listed size and update text are
                // recorded as the baseline, so later changes to the update text are noticed. A
                // mismatch is not recorded here; the download path records one after replacing the
                // file.
                if (!readOnly) RemoteIndexPut(fileName, remoteSize, updated);
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// 只读探针：站上这份是否比本机那份新。不落文件、不写跟踪器。
        /// </summary>
        public static bool IsOutdated(Model m, out string why)
        {
            why = "";
            try
            {
                // This read-only check reloads the tracker on every call, whereas OutdatedScanner
                // loads it once for many models.
                if (m == null) return false;
                string local = LocalPathOf(m);
                if (string.IsNullOrEmpty(local)) return false;
                return RemoteChangedCore(m, local, RemoteIndexLoad(), out why, true);
            }
            catch { why = ""; return false; }
        }

        /// <summary>旧 .dwg 让位：搬进同目录的 _replaced_{日期}\ 子目录。</summary>
        private static string ParkReplaced(string localPath)
        {
            // Moves the old file into a _replaced_ folder named for today's date beside it and
            // returns the new path. It returns null if anything fails, which callers treat as the
            // old file still being in place.
            try
            {
                if (string.IsNullOrEmpty(localPath) || !System.IO.File.Exists(localPath)) return null;
                string dir = System.IO.Path.GetDirectoryName(localPath);
                if (string.IsNullOrEmpty(dir)) return null;
                string bak = System.IO.Path.Combine(dir, "_replaced_" + DateTime.Now.ToString("yyyyMMdd"));
                System.IO.Directory.CreateDirectory(bak);
                string name = System.IO.Path.GetFileName(localPath);
                string dest = System.IO.Path.Combine(bak, name);
                // A name already parked today gets the time appended; for example, K12-3D.dwg
                // parked at 14:03:07 becomes K12-3D_140307.dwg.
                if (System.IO.File.Exists(dest))
                    dest = System.IO.Path.Combine(bak, System.IO.Path.GetFileNameWithoutExtension(name)
                        + "_" + DateTime.Now.ToString("HHmmss") + System.IO.Path.GetExtension(name));
                System.IO.File.Move(localPath, dest);
                return dest;
            }
            catch { return null; }
        }

        // ---------- 卡片刷新（只刷元数据，不下载）----------

        /// <summary>
        /// 重取这一款的站侧元数据。不下载、不写盘。
        /// 按 Id 匹配；找不到、或 ok=false，就如实回失败。
        /// </summary>
        public static bool RefreshOneMeta(Model m, out string err)
        {
            err = "";
            if (m == null) { err = "没有选中款"; return false; }
            // 本机款没有站上 id，不走这条路。
            if (m.Id <= 0) { err = "这款没有站上 id（本地款不走这条路）"; return false; }

            try
            {
                // Fetches the whole list synchronously on the calling thread, then matches by Id.
                // No snapshot is written.
                var res = FetchAll();
                if (res == null) { err = "拉不到款库清单"; return false; }
                if (!res.Ok)
                {
                    err = string.IsNullOrEmpty(res.Error) ? "拉不到款库清单" : res.Error;
                    return false;
                }

                Model hit = null;
                if (res.Models != null)
                {
                    foreach (var x in res.Models)
                    {
                        if (x != null && x.Id == m.Id) { hit = x; break; }
                    }
                }
                if (hit == null) { err = "站上已经找不到这一款（可能被删了）"; return false; }

                // Copies site metadata onto the caller's model in place, leaving LocalFile,
                // LocalDwgFile and Id untouched. Cats is assigned the fetched list itself rather
                // than a copy.
                m.DwgSize = hit.DwgSize;
                m.UpdatedAt = hit.UpdatedAt;
                m.DwgUrl = hit.DwgUrl;
                m.DwgName = hit.DwgName;
                m.HasDwg = hit.HasDwg;
                m.HasIges = hit.HasIges;
                m.HasPreview = hit.HasPreview;
                m.IgesSize = hit.IgesSize;
                m.PreviewUrl = hit.PreviewUrl;
                m.Title = hit.Title;
                m.Slug = hit.Slug;
                m.HwCode = hit.HwCode;
                m.ModelUp = ModelUpNorm(hit.ModelUp);
                m.Cats = hit.Cats;
                return true;
            }
            catch (Exception ex)
            {
                err = "重取这款元数据时出错：" + ex.Message;
                return false;
            }
        }

        // 不许两条路同时写一个名字的 .part。按名分锁：不同名照样可以并行下。
        private static readonly object _dlLockRoot = new object();
        /// <summary>
        /// Holds one lock object per file name, created on first use and kept for the life of the
        /// process; _dlLockRoot guards only this dictionary.
        /// </summary>
        private static readonly Dictionary<string, object> _dlLocks =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys ignore case, so names that differ only in case share a lock, just as they share a
        /// file on Windows.
        /// </summary>
        private static object DlLockOf(string fileName)
        {
            lock (_dlLockRoot)
            {
                object o;
                if (!_dlLocks.TryGetValue(fileName, out o))
                {
                    o = new object();
                    _dlLocks[fileName] = o;
                }
                return o;
            }
        }

        /// <summary>
        /// 把款对应的模型 dwg 落到本机款库。
        /// 本机已有且站上没换新就直接用本机的；否则按 dwg_url 下载，旧的那份挪进 _replaced_{日期}\。
        /// </summary>
        public static string EnsureLocalDwg(Model m, out string err)
        {
            err = "";
            if (m == null) { err = "没有选中款"; return null; }
            // 按本地文件名加锁。
            string lockName = LocalFileNameOf(m);
            if (string.IsNullOrEmpty(lockName)) { err = "站上这份 dwg 没有可用的文件名"; return null; }
            // The lock is held for the whole check, download and replace sequence, including the
            // transfer, so a second call for the same name waits and then normally finds the fresh
            // file unchanged.
            lock (DlLockOf(lockName))
            {
                return EnsureLocalDwgCore(m, out err);
            }
        }

        /// <summary>EnsureLocalDwg 的本体（已在本文件名的锁内）。</summary>
        private static string EnsureLocalDwgCore(Model m, out string err)
        {
            err = "";
            if (m == null) { err = "没有选中款"; return null; }

            // The name is recomputed from the same model, so it matches the one EnsureLocalDwg
            // locked on.
            string fileName = LocalFileNameOf(m);
            if (string.IsNullOrEmpty(fileName)) { err = "站上这份 dwg 没有可用的文件名"; return null; }

            // 本机款库里已有这份文件？站上没换新就用它。
            bool hasLocal = false;
            string localPath = null;
            try
            {
                string dir = HwPartLibrary.LibraryDir();
                if (!string.IsNullOrEmpty(dir))
                {
                    // The existing-copy check looks in LibraryDir, while the download below goes
                    // to DefaultLibraryDir.
                    localPath = System.IO.Path.Combine(dir, fileName);
                    hasLocal = System.IO.File.Exists(localPath);
                }
            }
            catch { }

            string why = "";
            if (hasLocal)
            {
                // RemoteChanged may seed the tracker here when no record exists yet.
                if (!RemoteChanged(m, localPath, out why)) return localPath;   // 没变 —— 用本机的
                // 站上这份换了新版 —— 往下走：按最新的下载，再让出本机旧的那份。
            }

            // An empty download URL stops here, even when a local copy exists that was judged
            // outdated, and that copy is kept.
            if (string.IsNullOrEmpty(m.DwgUrl))
            { err = "站上这款还没有 dwg（或插件标识头没被站点认出来）"; return null; }

            string saveDir = HwPartLibrary.DefaultLibraryDir();
            if (string.IsNullOrEmpty(saveDir))
            { err = "算不出款库目录（应为 %LOCALAPPDATA%\\lorvitor\\hwp）"; return null; }

            try
            {
                System.IO.Directory.CreateDirectory(saveDir);
            }
            catch (Exception ex) { err = "建款库目录失败：" + ex.Message; return null; }

            // The download lands in a .part file next to the target, so the target is replaced
            // only after a complete, non-empty download.
            string finalPath = System.IO.Path.Combine(saveDir, fileName);
            string tmpPath = finalPath + ".part";

            try
            {
                // ResponseHeadersRead lets the body stream straight to disk instead of being
                // buffered in memory first.
                using (var resp = _http.Value.GetAsync(m.DwgUrl, HttpCompletionOption.ResponseHeadersRead)
                    .ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        // A 403 gets an extra hint to refresh the list, since the dwg link comes
                        // from the list.
                        err = "站点返回 HTTP " + (int)resp.StatusCode +
                              (resp.StatusCode == HttpStatusCode.Forbidden ? "（直链已过期，点「刷 新」重拉列表即可）" : "");
                        return null;
                    }
                    // 记下站点给的长度，下完对一对，对不上就是下了半截。
                    long expected = -1;
                    try
                    {
                        if (resp.Content.Headers.ContentLength.HasValue)
                            expected = resp.Content.Headers.ContentLength.Value;
                    }
                    catch { }

                    using (var src = resp.Content.ReadAsStreamAsync().ConfigureAwait(false).GetAwaiter().GetResult())
                    using (var dst = new System.IO.FileStream(tmpPath, System.IO.FileMode.Create,
                        System.IO.FileAccess.Write, System.IO.FileShare.None))
                    {
                        src.CopyTo(dst);
                    }

                    long size = 0;
                    try { size = new System.IO.FileInfo(tmpPath).Length; } catch { }
                    // Example: the header says 1048576 bytes but only 524288 arrive, so the .part
                    // is deleted and the call fails. Without a length header, only the empty-file
                    // check applies.
                    if (expected >= 0 && size != expected)
                    {
                        try { System.IO.File.Delete(tmpPath); } catch { }
                        err = "下载不完整（收到 " + size + " / 应为 " + expected + " 字节），已丢弃半截文件";
                        return null;
                    }
                    if (size <= 0)
                    {
                        try { System.IO.File.Delete(tmpPath); } catch { }
                        err = "下载到的文件是空的";
                        return null;
                    }
                }

                // 替换前先让位。
                if (System.IO.File.Exists(finalPath))
                {
                    // If a local copy existed it is parked rather than deleted; otherwise an
                    // existing target is deleted outright.
                    if (hasLocal)
                    {
                        // 本机原文件 = 上一份。不删，搬进 _replaced_{日期}\ 子目录。
                        string parked = ParkReplaced(finalPath);
                        // 搬不动 → 不替换，清掉 .part 作罢。
                        if (string.IsNullOrEmpty(parked))
                        {
                            try { System.IO.File.Delete(tmpPath); } catch { }
                            err = "站上这份更新了，但本机原文件没让位（可能正被占用），这次没有替换："
                                + fileName + "。关掉占用的程序后再点一次即可。";
                            return null;
                        }
                        try
                        {
                            // The note behind LastSwapNote names the file, the parking folder and
                            // the reason, falling back to a generic text when no reason was given.
                            _lastSwap = fileName + "\u3000旧的那份已存到 "
                                + System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(parked))
                                + "\\" + (string.IsNullOrEmpty(why) ? "（站上新版）" : "（" + why + "）");
                        }
                        catch { }
                    }
                    else
                    {
                        // A failed delete is ignored. File.Move then throws because the target
                        // still exists, and the catch removes the .part.
                        try { System.IO.File.Delete(finalPath); } catch { }
                    }
                }

                System.IO.File.Move(tmpPath, finalPath);
            }
            catch (Exception ex)
            {
                // Any failure, including the move, removes a leftover .part so the next attempt
                // starts clean.
                try { if (System.IO.File.Exists(tmpPath)) System.IO.File.Delete(tmpPath); } catch { }
                err = "下载失败：" + ex.Message;
                return null;
            }

            try
            {
                if (!System.IO.File.Exists(finalPath)) { err = "文件没落到位"; return null; }
            }
            catch { }

            // 新落地的这份（size + updatedAt）记进跟踪器，下次能判新。
            RemoteIndexPut(System.IO.Path.GetFileName(finalPath), m.DwgSize, (m.UpdatedAt == null ? "" : m.UpdatedAt.Trim()));

            return finalPath;
        }

        /// <summary>
        /// Created on first use and shared by all requests. Lazy's default mode runs the factory
        /// once, even under concurrent first access.
        /// </summary>
        private static readonly Lazy<HttpClient> _http = new Lazy<HttpClient>(() =>
        {
            var c = new HttpClient();
            // The 20-second timeout applies to list fetches and dwg downloads alike.
            c.Timeout = TimeSpan.FromSeconds(20);
            try
            {
                // 显式开启 TLS1.2/1.3。
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
            }
            catch { }
            try
            {
                // The User-Agent carries the assembly version. If adding it fails, the client
                // works without it.
                string v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                c.DefaultRequestHeaders.Add("User-Agent", "LorvitorCAD/" + v + " (Hw3DLibrary)");
            }
            catch { }
            try
            {
                // Every request carries the plugin key header, and EnsureLocalDwg's missing-URL
                // message points to this header not being recognized.
                c.DefaultRequestHeaders.Add("X-Lorvitor-Plugin", PluginKey);
            }
            catch { }
            return c;
        });

        /// <summary>最近一次换新留下的说明。</summary>
        private static string _lastSwap = "";

        /// <summary>跟踪器读写的互斥锁。</summary>
        private static readonly object _riLock = new object();

        // ---------- 款库条目 / 清单 / 行过滤 ----------

        /// <summary>款库里的一款（站上款或本机款）。</summary>
        public sealed class Model
        {
            /// <summary>站上款 id；本机款是扫描序号。</summary>
            public int Id;
            public string Title;
            public string Slug;
            /// <summary>站侧填的款编码。没填是 null。</summary>
            public string HwCode;
            public bool HasDwg;
            public bool HasIges;
            public bool HasPreview;
            /// <summary>
            /// Size in bytes from the list. A value of 0 disables size comparisons in
            /// RemoteChangedCore.
            /// </summary>
            public long DwgSize;
            public long IgesSize;
            public string PreviewUrl;
            public string DwgUrl;
            /// <summary>
            /// File name offered by the site, which LocalFileNameOf prefers over the code-based
            /// name.
            /// </summary>
            public string DwgName;
            /// <summary>
            /// Kept as the site's raw text and only compared for equality after trimming.
            /// </summary>
            public string UpdatedAt;
            /// <summary>本机款的文件名。</summary>
            public string LocalFile;
            /// <summary>
            /// Name of the model's dwg in the local library when known. ToPart and HasLocalIdentity
            /// use it ahead of deriving a name.
            /// </summary>
            public string LocalDwgFile;

            public Model() { }

            /// <summary>款编码非空。</summary>
            public bool HasCode { get { return !string.IsNullOrEmpty(HwCode); } }

            /// <summary>块名，见 <see cref="HwPartLibrary.BlockNameOf"/>。</summary>
            public string BlockName
            {
                // Computed through ToPart on every read, so it follows the current field values.
                get { return HwPartLibrary.BlockNameOf(Hw3DLibrary.ToPart(this)); }
            }

            /// <summary>款编码列文案。</summary>
            public string CodeText { get { return HasCode ? HwCode : "还没填编码"; } }
            /// <summary>模型朝向；没给等于 y+，见 <see cref="Hw3DLibrary.ModelUpNorm"/>。</summary>
            public string ModelUp = "y+";
            /// <summary>
            /// Never null for models built by Fill or LocalResult; RefreshOneMeta replaces it with
            /// the fetched list.
            /// </summary>
            public List<Cat> Cats = new List<Cat>();
        }

        /// <summary>款分类（cats 里解出来的一项）。</summary>
        public sealed class Cat
        {
            public Cat() { }
            public int Id;
            public string Slug;
            public string Name;
        }

        /// <summary>款库清单解码结果。</summary>
        public sealed class ListResult
        {
            public ListResult() { }

            /// <summary>
            /// True only after Fill passed every check, or for a local scan result even when the
            /// library folder is missing.
            /// </summary>
            public bool Ok;
            public bool LoggedIn;
            /// <summary>
            /// The count reported by the server for live or cached lists, or the number of scanned
            /// models for a local list.
            /// </summary>
            public int Count;
            public string Error;
            /// <summary>原始响应体。</summary>
            public string Raw;
            /// <summary>这份清单是否读自本地快照。</summary>
            public bool FromCache;
            /// <summary>清单拿到的时刻（本地时间）；快照是其记录的拉取时刻。</summary>
            public DateTime FetchedAt;
            public List<Model> Models = new List<Model>();

            /// <summary>能插入的款数。</summary>
            public int InsertableCount
            {
                // Recomputed on each read with a disk check per model, so reading it in a loop
                // repeats that work.
                get
                {
                    int n = 0;
                    foreach (var m in Models)
                        if (CanInsert(m)) n++;
                    return n;
                }
            }
        }

        /// <summary>分类行（「全部」 + 各分类）。</summary>
        public sealed class CatRow
        {
            public CatRow() { }

            /// <summary>
            /// Matches the row BuildCategories adds first, with id 0 and an empty slug.
            /// </summary>
            public bool IsAll { get { return Id == 0 && string.IsNullOrEmpty(Slug); } }
            public int Id;
            public string Slug;
            public string Name;
            public int Count;
        }

        /// <summary>
        /// The shape the JSON is deserialized into. Fill copies it into Model and Cat, so callers
        /// never see these types.
        /// </summary>
        private sealed class Dto
        {
            public bool Ok { get; set; }
            public bool LoggedIn { get; set; }
            public int Count { get; set; }
            public List<Item> Models { get; set; }
        }
        private sealed class Item
        {
            public int Id { get; set; }
            public string Title { get; set; }
            public string Slug { get; set; }
            public string HwCode { get; set; }
            public bool HasDwg { get; set; }
            public bool HasIges { get; set; }
            public bool HasPreview { get; set; }
            public long DwgSize { get; set; }
            public long IgesSize { get; set; }
            public string ModelUp { get; set; }
            public string PreviewUrl { get; set; }
            public string DwgUrl { get; set; }
            public string DwgName { get; set; }
            public string UpdatedAt { get; set; }
            public List<CatDto> Cats { get; set; }
        }
        private sealed class CatDto
        {
            public int Id { get; set; }
            public string Slug { get; set; }
            public string Name { get; set; }
        }


        // ---------- 模型朝向 / 分类 ----------

        /// <summary>把站上 <c>model_up</c> 规范成六个里的一个；缺或乱写一律按 <c>y+</c>。</summary>
        public static string ModelUpNorm(string v)
        {
            // Trims and lowercases, then maps bare axes to their positive direction. Example: " X
            // " gives x+, z- stays z-, and anything else, including null, gives y+.
            string s = (v == null ? "" : v.Trim()).ToLowerInvariant();
            switch (s)
            {
                case "y+": case "y-": case "x+": case "x-": case "z+": case "z-": return s;
                case "x": return "x+"; case "y": return "y+"; case "z": return "z+";
                default: return "y+";
            }
        }

        /// <summary>站点分类 → 分类行（"全部" + 各分类，按款数降序）。</summary>
        public static List<CatRow> BuildCategories(ListResult res)
        {
            var list = new List<CatRow>();
            if (res == null) return list;
            // The all row counts every model, including models with no category.
            list.Add(new CatRow { Id = 0, Slug = "", Name = "全 部", Count = res.Models.Count });

            // Rows are merged by category id, and a later non-empty name overwrites an earlier one
            // for the same id.
            var agg = new Dictionary<int, CatRow>();
            var order = new List<int>();
            foreach (var m in res.Models)
            {
                if (m == null || m.Cats == null) continue;
                foreach (var c in m.Cats)
                {
                    if (c == null) continue;
                    CatRow row;
                    if (!agg.TryGetValue(c.Id, out row))
                    {
                        row = new CatRow { Id = c.Id, Slug = c.Slug, Name = c.Name, Count = 0 };
                        agg[c.Id] = row;
                        order.Add(c.Id);
                    }
                    row.Count++;
                    if (!string.IsNullOrEmpty(c.Name)) row.Name = c.Name;
                }
            }

            var rows = new List<CatRow>();
            foreach (int id in order) rows.Add(agg[id]);
            // Sorted by model count in descending order, with ties broken by ascending id.
            // Example: id 3 with 5 models, id 1 with 5 and id 2 with 7 give the order 2, 1, 3.
            rows.Sort(delegate (CatRow a, CatRow b)
            {
                int n = b.Count.CompareTo(a.Count);
                if (n == 0) n = a.Id.CompareTo(b.Id);
                return n;
            });
            list.AddRange(rows);
            return list;
        }

        /// <summary>
        /// 批量判新：构造时只读一次跟踪器，之后逐款判断都复用这一份，不碰盘、不写跟踪器。
        /// </summary>
        public sealed class OutdatedScanner
        {
            /// <summary>
            /// Tracker contents are read once at construction, so later tracker writes are not seen
            /// by this instance.
            /// </summary>
            private readonly Dictionary<string, string[]> _idx;

            public OutdatedScanner()
            {
                // On failure the scanner uses an empty case-insensitive map, so every model is
                // judged by the file-size fallback.
                try { _idx = Hw3DLibrary.RemoteIndexLoad(); }
                catch { _idx = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase); }
            }

            public bool IsOutdated(Hw3DLibrary.Model m, out string why)
            {
                why = "";
                try
                {
                    if (m == null) return false;
                    string local = Hw3DLibrary.LocalPathOf(m);
                    if (string.IsNullOrEmpty(local)) return false;
                    // Passing readOnly as true keeps the scan from seeding the tracker.
                    return Hw3DLibrary.RemoteChangedCore(m, local, _idx, out why, true);
                }
                catch { why = ""; return false; }
            }

            /// <summary>把 models 里被 IsOutdated 判到的项列出来。</summary>
            public List<Hw3DLibrary.Model> Collect(List<Hw3DLibrary.Model> models)
            {
                var outdated = new List<Hw3DLibrary.Model>();
                // A null list gives an empty result rather than null.
                if (models == null) return outdated;
                foreach (var m in models)
                {
                    string why;
                    if (IsOutdated(m, out why)) outdated.Add(m);
                }
                return outdated;
            }
        }
    }
}
