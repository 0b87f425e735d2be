/*
 * Regenerates a block's six-view PNGs. RegenAsync takes a dwg either from a local path or from the
 * server through the cache, converts it to dxf with the console converter that FindAccoreConsole
 * locates, and uploads the dxf for re-rendering. A lazily loaded map from code to local path,
 * stored as JSON in local app data, lets the menu reuse a dwg chosen earlier for the same code;
 * Remember and Forget rewrite the whole file. Each run works in its own temp folder, which is
 * deleted at the end, and failures come back through the log callback and a false result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Peltaren.Models;

namespace Peltaren.Services
{
    /// <summary>
    /// 单个图块重出六视图 PNG（shift+右键 → “重出六视图”）。
    /// </summary>
    public static class ThumbRegen
    {
        // ===== 代号 → 原图 dwg 记录（~/AppData/Local/lorvitor/thumb_source.json）=====
        //
        // key 用 trim().ToLowerInvariant()。
        private static Dictionary<string, string> _map;

        private static string StorePath
        {
            get
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, "lorvitor", "thumb_source.json");
            }
        }

        /// <summary>
        /// Loaded from disk on first access only; a missing or unreadable file, or one that
        /// deserializes to null, yields an empty map, which is then kept for the rest of the
        /// process.
        /// </summary>
        private static Dictionary<string, string> Map
        {
            get
            {
                if (_map != null) return _map;
                try
                {
                    if (File.Exists(StorePath))
                        _map = SimpleJson.Deserialize<Dictionary<string, string>>(
                                   File.ReadAllText(StorePath)) ?? new Dictionary<string, string>();
                }
                catch { /* ignore */ }
                _map = _map ?? new Dictionary<string, string>();
                return _map;
            }
        }

        /// <summary>这个代号上次菜单里选「用本地 dwg…」选过哪个文件；没有返回 null。</summary>
        public static string RememberedDwg(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            string p;
            // Uses the same trimmed, lower-cased key as Remember, so " AB12 " and "ab12" hit the
            // same entry.
            return Map.TryGetValue(code.Trim().ToLowerInvariant(), out p) ? p : null;
        }

        /// <summary>菜单里选了本地 dwg 之后记下来，下次同代号直接用。</summary>
        public static void Remember(string code, string dwgPath)
        {
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(dwgPath)) return;
            try
            {
                // The map is changed in memory first, so if the write below fails the entry still
                // holds until the process ends.
                Map[code.Trim().ToLowerInvariant()] = dwgPath;
                string dir = Path.GetDirectoryName(StorePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(StorePath, SimpleJson.Serialize(Map),
                                  System.Text.Encoding.UTF8);
            }
            catch { /* ignore */ }
        }

        // ===== accoreconsole 查找 + dwg → dxf =====

        /// <summary>装在 C:\Program Files\Autodesk\AutoCAD 20xx\accoreconsole.exe，多装版本时取最新。</summary>
        public static bool FindAccoreConsole(out string exe)
        {
            exe = null;
            var roots = new List<string>();
            try
            {
                string pf = Environment.GetEnvironmentVariable("ProgramFiles");   // = "C:\Program Files"
                if (!string.IsNullOrEmpty(pf)) roots.Add(pf);
                string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                if (!string.IsNullOrEmpty(pf86)) roots.Add(pf86);
            }
            catch { /* ignore */ }
            // The search roots are the Program Files folders from the environment plus the same
            // folder name on drives D to F; roots without an Autodesk folder are skipped.
            foreach (string d in new[] { "D:\\Program Files", "E:\\Program Files", "F:\\Program Files" })
                roots.Add(d);
            string best = null;
            int bestYear = -1;
            foreach (string root in roots)
            {
                try
                {
                    string dir = Path.Combine(root, "Autodesk");
                    if (!Directory.Exists(dir)) continue;
                    foreach (string d in Directory.GetDirectories(dir, "AutoCAD *"))
                    {
                        string cand = Path.Combine(d, "accoreconsole.exe");
                        if (!File.Exists(cand)) continue;
                        int year = 0;
                        string base_ = Path.GetFileName(d);
                        // The year comes from the folder name's last four characters, so "AutoCAD
                        // 2024" gives 2024. Non-digits leave 0, which still beats the initial -1,
                        // so such a folder wins only if no parsable year is found. On equal years
                        // the first folder found is kept.
                        int.TryParse(base_.Substring(base_.Length >= 4 ? base_.Length - 4 : 0), out year);
                        if (year > bestYear) { bestYear = year; best = cand; }
                    }
                }
                catch { /* 忽略一个盘 */ }
            }
            exe = best;
            return best != null;
        }

        /// <summary>
        /// dwg → dxf（accoreconsole 脚本模式，约 5~20 秒）。
        ///
        /// 靠哨兵文件判跑没跑成功。
        /// </summary>
        public static bool DwgToDxf(string dwgPath, string dxfPath, out string message,
                                    int timeoutMs = 180000)
        {
            message = null;
            string exe;
            if (!FindAccoreConsole(out exe))
            {
                message = "没找到 accoreconsole.exe（AutoCAD 自带的命令行转换器）。"
                        + "装的是完整版 AutoCAD 就会有它；如果是精简版/WPS 版可能确实没有。";
                return false;
            }
            if (!File.Exists(dwgPath)) { message = "dwg 文件不存在：" + dwgPath; return false; }

            string dir = Path.GetDirectoryName(dxfPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string scr = Path.ChangeExtension(dxfPath, ".scr");
            string sentinel = Path.ChangeExtension(dxfPath, ".sentinel");
            // Removing any old dxf and sentinel first means the checks after the run only see
            // files produced by this run.
            foreach (string stale in new[] { dxfPath, sentinel })
                try { if (File.Exists(stale)) File.Delete(stale); } catch { /* ignore */ }

            var sb = new System.Text.StringBuilder();
            // Turning off FILEDIA and CMDDIA makes commands take their answers from the script
            // instead of opening dialogs.
            sb.AppendLine("(setvar \"FILEDIA\" 0)");
            sb.AppendLine("(setvar \"CMDDIA\" 0)");
            // Paths use forward slashes because a backslash inside a LISP string starts an escape;
            // the values after the file name answer DXFOUT's further prompts.
            sb.AppendLine("(command \"_.DXFOUT\" \"" + dxfPath.Replace('\\', '/') + "\" \"16\" \"\")");
            // The script runs line by line, so the sentinel is written only after DXFOUT returns,
            // and its presence is the success signal checked below.
            sb.AppendLine("(setq fp (open \"" + sentinel.Replace('\\', '/') + "\" \"w\"))");
            sb.AppendLine("(write-line \"DONE\" fp)");
            sb.AppendLine("(close fp)");
            sb.AppendLine("(princ)");
            File.WriteAllText(scr, sb.ToString(), System.Text.Encoding.Default);

            try
            {
                var psi = new ProcessStartInfo(exe, "/i \"" + dwgPath + "\" /s \"" + scr + "\" /nologo")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (var proc = Process.Start(psi))
                {
                    // Both streams are drained asynchronously so that a full output pipe cannot
                    // stall the child while WaitForExit waits; their text is not used.
                    var stdout = proc.StandardOutput.ReadToEndAsync();
                    var stderr = proc.StandardError.ReadToEndAsync();
                    if (!proc.WaitForExit(timeoutMs))
                    {
                        // After the kill, the finally block below still removes the script and the
                        // .dwl files.
                        try { proc.Kill(); } catch { /* ignore */ }
                        message = "accoreconsole 超时（" + (timeoutMs / 1000) + " 秒）";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                message = "accoreconsole 调用失败：" + ex.Message;
                return false;
            }
            finally
            {
                // ChangeExtension with null strips the extension, so C:\w\A1.dwg gives C:\w\A1,
                // and the .dwl and .dwl2 files beside the input are removed.
                string stem = Path.ChangeExtension(dwgPath, null);
                foreach (string ext in new[] { ".dwl", ".dwl2" })
                    try { if (File.Exists(stem + ext)) File.Delete(stem + ext); } catch { /* ignore */ }
                try { if (File.Exists(scr)) File.Delete(scr); } catch { /* ignore */ }
            }

            if (!File.Exists(sentinel))
            {
                message = "DXFOUT 没跑成功（可能是 dwg 正被 CAD 打开着、或者文件损坏）。"
                        + "把要重出的那张图先保存并关闭，再试一次。";
                return false;
            }
            try { File.Delete(sentinel); } catch { /* ignore */ }
            // A dxf under 1024 bytes counts as a failed or cancelled export, even though the
            // sentinel exists.
            if (!File.Exists(dxfPath) || new FileInfo(dxfPath).Length < 1024)
            {
                message = "DXF 没生成或过小，DXFOUT 可能被中途取消了。";
                return false;
            }
            // Integer division: a 5000-byte file reports "OK 4 KB".
            message = "OK " + (new FileInfo(dxfPath).Length / 1024) + " KB";
            return true;
        }

        // ===== 完整流水线 =====

        private class RegenResult
        {
            public string[] Views { get; set; }
            /// <summary>
            /// Joins the view names with the ideographic comma; a null Views gives an empty string.
            /// </summary>
            public string ViewsJoined { get { return Views != null ? string.Join("、", Views) : ""; } }
        }

        /// <summary>
        /// 给了本地 dwg 就用本地的，否则从服务器取原图；
        /// 转 dxf、上传重渲染六视图。失败时返回 false。
        /// </summary>
        public static async Task<bool> RegenAsync(PeltarenHttpClient http, CacheService cache,
                                                  int blockId, string code, string localDwg,
                                                  Action<String> log)
        {
            if (string.IsNullOrEmpty(code)) { log("这个图块没有代号，没法重出"); return false; }
            // Each run gets its own folder named by code and time: code A12 at 14:30:05 gives
            // PeltarenRegen\A12_143005 under the temp path.
            string work = Path.Combine(Path.GetTempPath(), "PeltarenRegen", code + "_" + DateTime.Now.ToString("HHmmss"));
            string dwg = null;
            string dxf = Path.Combine(work, code + ".dxf");
            try
            {
                if (!Directory.Exists(work)) Directory.CreateDirectory(work);

                if (!string.IsNullOrEmpty(localDwg))
                {
                    if (!File.Exists(localDwg)) { log("本地 dwg 找不到了：" + localDwg); return false; }
                    // Copying into the work folder makes the converter open the copy, so its side
                    // files land there and not next to the user's file.
                    dwg = Path.Combine(work, code + ".dwg");
                    File.Copy(localDwg, dwg, true);
                    // The path is remembered only after the copy succeeds, so a failed copy leaves
                    // the map unchanged.
                    Remember(code, localDwg);
                }
                else
                {
                    log("正在从服务器取 " + code + " 的 dwg …");
                    BlockDownloadResponse resp =
                        await http.GetAsync<BlockDownloadResponse>(
                            "/block/download?id=" + blockId + "&type=2d", true);
                    if (resp == null || string.IsNullOrEmpty(resp.EncryptedData))
                    {
                        log("服务器上没有这个件的 dwg。可以在右键菜单里选「用本地 dwg…」");
                        return false;
                    }
                    // The download is stored encrypted in the cache and then decrypted to a temp
                    // file; an empty or missing result from that step is reported as a key
                    // problem.
                    cache.SaveEncryptedBlock(code, "2d",
                                             Convert.FromBase64String(resp.EncryptedData),
                                             resp.Iv, resp.Tag);
                    string tmp = cache.DecryptToTempFile(code, "2d");
                    if (string.IsNullOrEmpty(tmp) || !File.Exists(tmp))
                    {
                        log("服务器上的 dwg 解不开（密钥不匹配），"
                          + "请重新输一次授权码后重试");
                        return false;
                    }
                    dwg = Path.Combine(work, code + ".dwg");
                    File.Copy(tmp, dwg, true);
                    // The decrypted temp file is deleted once the work copy exists, and the work
                    // folder itself is removed in the finally block.
                    try { File.Delete(tmp); } catch { /* ignore */ }
                }

                log("正在转 DXF（accoreconsole，约 5~20 秒）…");
                // DwgToDxf blocks for up to its timeout, so it runs on a pool thread, and the log
                // callback may be called from that thread.
                bool converted = await Task.Run(() =>
                {
                    string m;
                    bool ok = DwgToDxf(dwg, dxf, out m);
                    if (!ok) log("转 DXF 失败：" + m);
                    return ok;
                });
                if (!converted) return false;

                log("正在上传并渲染六视图…");
                string raw = await http.PostRegenThumbsAsync("/library/regen-thumbs", code, dxf);
                if (raw == null) { log("服务器没有返回结果"); return false; }
                string joined = "";
                // The view list is optional: a body that does not parse still counts as success,
                // just without the names in the message.
                try { var r = SimpleJson.Deserialize<RegenResult>(raw); if (r != null) joined = r.ViewsJoined; }
                catch { /* ignore */ }
                log("六视图已重出：" + code + (string.IsNullOrEmpty(joined) ? "" : "（" + joined + "）"));
                return true;
            }
            catch (Exception ex)
            {
                log("重出失败：" + ex.Message);
                return false;
            }
            finally
            {
                // Runs on every exit path, including early returns, so the copied dwg and the
                // generated dxf are removed unless the deletion itself fails.
                try { if (Directory.Exists(work)) Directory.Delete(work, true); }
                catch { /* ignore */ }
            }
        }

        /// <summary>把这个代号记下的本地 dwg 记录清掉。</summary>
        public static void Forget(string code)
        {
            if (string.IsNullOrEmpty(code)) return;
            try
            {
                // The file is rewritten only when a key was actually removed; an unknown code
                // changes nothing.
                if (Map.Remove(code.Trim().ToLowerInvariant()))
                {
                    string dir = Path.GetDirectoryName(StorePath);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(StorePath, SimpleJson.Serialize(Map),
                                      System.Text.Encoding.UTF8);
                }
            }
            catch { /* ignore */ }
        }
    }
}
