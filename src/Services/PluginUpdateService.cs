/*
 * Checks a server for a newer plugin version, downloads it, and hands the real file replacement to
 * a generated batch script that runs once acad.exe has exited. CheckUpdateAsync records the
 * server's version, bundle size and notify flag in static and instance state. DownloadUpdateAsync
 * then asks for the bundle size again and chooses either the whole-bundle zip path or the
 * single-DLL path. Both paths download into a staging location, check the result, build update.bat
 * in the Contents folder from the shared header, notify and bad-root pieces, and start it hidden
 * in auto mode.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;

namespace Peltaren.Services;

public class PluginUpdateService
{
    private readonly PeltarenHttpClient _http;
    private readonly string _currentVersion;

    /// <summary>
    /// 检查更新时发现的新版本号；没有更新或检查失败时为 null。
    /// </summary>
    public static string PendingVersion { get; private set; } = null;

    /// <summary>
    /// 是否允许弹“插件更新”提示框（服务端下发，管理员可在后台控制）。
    /// </summary>
    public static bool NotifyEnabled { get; private set; } = true;

    /// <summary>
    /// Shape of the /plugin/version reply. Notify is nullable so that a reply without the field can
    /// be told apart from an explicit false.
    /// </summary>
    private class VersionResponse
    {
        public string Version { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string ReleaseNotes { get; set; }
        public long BundleSize { get; set; }           // 整包 zip 大小（服务端自管打包）
        public bool? Notify { get; set; }              // 服务端下发的“更新通知”开关
    }

    public class UpdateInfo
    {
        public bool HasUpdate { get; set; }
        public string LatestVersion { get; set; }
        public long FileSize { get; set; }
        public string ReleaseNotes { get; set; }
        public long BundleSize { get; set; }            // 整包 zip 大小（>0 表示服务端开了整包下发）
    }

    public enum UpdateStage
    {
        Downloading,
        Verifying,
        Extracting,
        Ready
    }

    public class UpdateProgress
    {
        public UpdateStage Stage { get; set; }
        public int Percent { get; set; }             // 0-100
        public long Received { get; set; }
        public long Total { get; set; }              // 0 = 服务端没返回大小，前端要做跑马灯
        public double BytesPerSecond { get; set; }

        /// <summary>
        /// In the single-DLL path an unknown size leaves every Downloading report at Percent 0; the
        /// bundle path always has a positive fallback size.
        /// </summary>
        public bool TotalKnown => Total > 0;
    }

    public PluginUpdateService(PeltarenHttpClient http, string currentVersion)
    {
        _http = http;
        // With null the version becomes 0.0.0, so any server version with a positive part compares
        // as newer.
        _currentVersion = currentVersion ?? "0.0.0";
    }

    private static void Report(Action<UpdateProgress> cb, UpdateStage stage, int percent, long got, long total, double speed)
    {
        if (cb == null) return;
        try
        {
            cb(new UpdateProgress
            {
                Stage = stage,
                Percent = percent,
                Received = got,
                Total = total,
                BytesPerSecond = speed,
            });
        }
        catch { /* 进度回调出错不能影响更新流程 */ }
    }

    // ----- 路径约定 -----
    public static string BundleRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk", "ApplicationPlugins", "LorvitorFurniture.bundle");

    /// <summary>
    /// All of these paths derive from BundleRoot in the roaming application-data plugin folder. The
    /// batch script recomputes the same root from its own location instead of using these values.
    /// </summary>
    public static string ContentsDir => Path.Combine(BundleRoot, "Contents");
    public static string InstallPath => Path.Combine(ContentsDir, "lorvitor.dll");
    public static string StagingPath => InstallPath + ".new";

    /// <summary>
    /// _update holds the zip, the extracted tree and the failure log. The successful bundle script
    /// deletes this folder, which works because update.bat itself lives in Contents.
    /// </summary>
    public static string UpdateWorkDir => Path.Combine(BundleRoot, "_update");
    public static string BundleZipPath => Path.Combine(UpdateWorkDir, "bundle.zip");
    public static string BundleStageDir => Path.Combine(UpdateWorkDir, "staged");
    public static string UpdateBatPath => Path.Combine(ContentsDir, "update.bat");

    private static bool StageLayoutValid()
    {
        // The zip must contain a top-level LorvitorFurniture.bundle folder. xcopy later copies
        // that folder's contents over the bundle root, so a zip laid out any other way fails here
        // before anything is replaced.
        var src = Path.Combine(BundleStageDir, "LorvitorFurniture.bundle");
        return File.Exists(Path.Combine(src, "PackageContents.xml"))
               && File.Exists(Path.Combine(src, "Contents", "lorvitor.dll"));
    }

    public async Task<UpdateInfo> CheckUpdateAsync()
    {
        try
        {
            var resp = await _http.GetAsync<VersionResponse>("/plugin/version", true);
            // An empty reply clears PendingVersion but leaves NotifyEnabled and _bundleSize at
            // their previous values.
            if (resp == null || string.IsNullOrEmpty(resp.Version))
            {
                PendingVersion = null;
                return new UpdateInfo { HasUpdate = false };
            }

            _bundleSize = resp.BundleSize;
            // Null and true both enable notices; only an explicit false disables them.
            NotifyEnabled = resp.Notify != false; // 没带这个字段 = 旧服务端 = 默认允许

            // Only a strictly newer version counts. Equal or older versions, and any version
            // CompareVersions cannot parse (it returns 0), give no update.
            var hasUpdate = CompareVersions(resp.Version, _currentVersion) > 0;
            if (hasUpdate)
                PendingVersion = resp.Version;
            else
                PendingVersion = null;
            return new UpdateInfo
            {
                HasUpdate = hasUpdate,
                LatestVersion = resp.Version,
                FileSize = resp.FileSize,
                ReleaseNotes = resp.ReleaseNotes,
                BundleSize = resp.BundleSize,
            };
        }
        catch
        {
            PendingVersion = null;
            return new UpdateInfo { HasUpdate = false };
        }
    }

    /// <summary>
    /// The last bundle size seen from either version request. A value of 0 means the server offered
    /// no zip, which sends DownloadUpdateAsync to the single-DLL path.
    /// </summary>
    private long _bundleSize = 0;

    /// <summary>取整包 zip 大小：重新请求一次版本信息，失败时返回上次记录的值。</summary>
    private async Task<long> ResolveBundleSizeAsync()
    {
        try
        {
            // Queried again at download time so that a server-side change made after the check is
            // picked up. A null reply or an exception falls back to the remembered value.
            var resp = await _http.GetAsync<VersionResponse>("/plugin/version", true);
            if (resp != null)
            {
                _bundleSize = resp.BundleSize;
                return resp.BundleSize;
            }
        }
        catch { /* 拿不到就退回旧的单 dll 方案 */ }
        return _bundleSize;
    }

    /// <summary>
    /// 下载更新：优先整包（bundle 全目录，保证 json/logo 同步更）；
    /// 拿不到大小则退回旧的单 dll 方案（只换核心 dll）。
    /// </summary>
    public async Task<(bool ok, string message)> DownloadUpdateAsync(Action<UpdateProgress> onProgress = null)
    {
        var bundleSize = await ResolveBundleSizeAsync();
        // A positive size selects the zip path. Zero or a negative value falls back to downloading
        // only lorvitor.dll.
        if (bundleSize > 0)
            return await DownloadBundleAsync(bundleSize, onProgress);
        return await DownloadSingleDllAsync(onProgress);
    }

    /// <summary>整包方案：下载 zip → 解压到 staged → 校验 → 生成更新脚本并在 AutoCAD 退出后替换。</summary>
    private async Task<(bool ok, string message)> DownloadBundleAsync(long bundleSize, Action<UpdateProgress> onProgress)
    {
        try
        {
            if (!Directory.Exists(UpdateWorkDir))
                Directory.CreateDirectory(UpdateWorkDir);

            // A leftover zip is removed so that an old file cannot satisfy the later existence and
            // size checks. A failed delete is ignored.
            if (File.Exists(BundleZipPath))
                try { File.Delete(BundleZipPath); } catch { }

            Report(onProgress, UpdateStage.Downloading, 0, 0, bundleSize, 0);

            var url = _http.ServerUrl + "/plugin/download?fmt=zip";
            await _http.DownloadToFileWithProgressAsync(url, BundleZipPath, (got, total, speed) =>
            {
                // Prefers the size reported by the download and falls back to the server's bundle
                // size. Example: 5,000,000 of 20,000,000 bytes gives 500,000,000 / 20,000,000 =
                // 25. The product is computed in long, and the result is clamped to 0..100.
                var total2 = total > 0 ? total : bundleSize;
                var pct = total2 > 0 ? (int)(got * 100 / total2) : 0;
                if (pct > 100) pct = 100;
                if (pct < 0) pct = 0;
                Report(onProgress, UpdateStage.Downloading, pct, got, total2, speed);
            }, false);

            Report(onProgress, UpdateStage.Verifying, 100, 0, bundleSize, 0);

            if (!File.Exists(BundleZipPath))
                return (false, "下载的更新包不完整，请重试");

            var fi = new FileInfo(BundleZipPath);
            // 保底校验：太小的文件肯定不是完整的更新包
            if (fi.Length < 1024)
                return (false, "下载的更新包不完整，请重试");

            // —— 先把 zip 解到 staged，校验通过才生成替换脚本；校验不过则不动原插件 ——
            long zipLen = fi.Length;
            Report(onProgress, UpdateStage.Extracting, 100, zipLen, zipLen, 0);

            // 清理上次残留的解压目录
            if (Directory.Exists(BundleStageDir))
            {
                // The two-argument ZipFile.ExtractToDirectory throws when a target file already
                // exists, so the previous staged tree must be gone first. A locked leftover ends
                // the update here with nothing changed.
                try { Directory.Delete(BundleStageDir, true); }
                catch (Exception ex1)
                {
                    return (false, "清理上次的更新缓存失败，请关闭 CAD 后重试：" + ex1.Message);
                }
            }
            Directory.CreateDirectory(BundleStageDir);
            await Task.Run(() => ZipFile.ExtractToDirectory(BundleZipPath, BundleStageDir));

            if (!StageLayoutValid())
            {
                // 核心 dll 不在预期位置（zip 坏了/版本偏）→ 不碰旧文件，直接放弃
                return (false, "更新包结构异常：未找到 PackageContents.xml / Contents\\lorvitor.dll，已取消更新（原插件未做任何改动）");
            }

            // —— staged 已通过校验 → 生成更新脚本并拉起，真正替换在 AutoCAD 退出后执行 ——
            CreateBundleUpdateBatch();
            // The script is written before it is started, and it waits for acad.exe to exit, so
            // Ready is reported while the old files are still in place.
            LaunchUpdateBatchAuto();
            Report(onProgress, UpdateStage.Ready, 100, zipLen, zipLen, 0);
            return (true, "更新包已就绪：保存图纸后关闭 AutoCAD，会自动替换并弹窗提示");
        }
        catch (Exception ex)
        {
            // Any exception, including a corrupt zip during extraction, removes the whole _update
            // folder so the next attempt starts clean.
            try { if (Directory.Exists(UpdateWorkDir)) Directory.Delete(UpdateWorkDir, true); } catch { }
            return (false, "下载失败: " + ex.Message);
        }
    }

    /// <summary>旧方案：只下载核心 dll 到 .new，靠 update.bat 替换。</summary>
    private async Task<(bool ok, string message)> DownloadSingleDllAsync(Action<UpdateProgress> onProgress)
    {
        try
        {
            var dir = Path.GetDirectoryName(StagingPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            Report(onProgress, UpdateStage.Downloading, 0, 0, 0, 0);

            var url = _http.ServerUrl + "/plugin/download";
            await _http.DownloadToFileWithProgressAsync(url, StagingPath, (got, total, speed) =>
            {
                // There is no fallback size here. An unknown total keeps Percent at 0 throughout,
                // and Total 0 tells the caller the size is unknown.
                var pct = total > 0 ? (int)(got * 100 / total) : 0;
                if (pct > 100) pct = 100;
                Report(onProgress, UpdateStage.Downloading, pct, got, total, speed);
            }, false);

            Report(onProgress, UpdateStage.Verifying, 100, 0, 0, 0);

            if (!File.Exists(StagingPath))
                return (false, "下载的更新包不完整，请重试");

            var fi = new FileInfo(StagingPath);
            if (fi.Length < 1024)
                return (false, "下载的更新包不完整，请重试");

            // The script copies %DLL%.new over %DLL%, which is the StagingPath file written above,
            // and deletes the .new file only after a successful copy.
            CreateSingleDllUpdateBatch();
            LaunchUpdateBatchAuto();
            Report(onProgress, UpdateStage.Ready, 100, 0, 0, 0);
            return (true, "更新包已就绪：保存图纸后关闭 AutoCAD，会自动替换并弹窗提示");
        }
        catch (Exception ex)
        {
            return (false, "下载失败: " + ex.Message);
        }
    }

    /// <summary>把暂存的 .new 换成当前 dll（旧文件留一份 .old）</summary>
    public static bool ApplyStagedUpdate()
    {
        try
        {
            // This replaces the DLL in-process rather than through the script. If the installed
            // DLL is locked, File.Delete throws after the .old copy has already been made, and the
            // method returns false with the install left in place.
            if (!File.Exists(StagingPath)) return false;

            if (File.Exists(InstallPath))
            {
                File.Copy(InstallPath, InstallPath + ".old", true);
                File.Delete(InstallPath);
            }

            File.Move(StagingPath, InstallPath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>整包更新脚本：用 xcopy 把 staged 的整个 LorvitorFurniture.bundle 复制到目标（失败重试 3 次）。</summary>
    private void CreateBundleUpdateBatch()
    {
        // SRC is passed as the header's setup text, so it is set after ROOT is known. The body
        // begins at :replace because manual mode jumps there and auto mode falls into it from
        // :proceed. The copy loop makes at most three xcopy attempts, 3 seconds apart: cnt reaches
        // 1 and 2 with retries, and at 3 the loop exits with OK undefined. Success also requires
        // both key files to exist, and then _update is removed. The failure branch writes
        // update_log.txt into _update, which the download step created.
        var bat = BatHeader(
            @"set ""SRC=%ROOT%\_update\staged\LorvitorFurniture.bundle""" + "\r\n") +
            "echo.\r\n" +
            ":replace\r\n" +
            "taskkill /IM LorvitorNotify.exe /F >nul 2>&1\r\n" +
            // 覆盖前先把当前版本留一份（.old），万一新包装上后还是起不了，人工可以手动退回旧文件
            "echo Backing up current files...\r\n" +
            "if exist \"%ROOT%\\PackageContents.xml\" copy /Y \"%ROOT%\\PackageContents.xml\" \"%ROOT%\\PackageContents.xml.old\" >nul\r\n" +
            "if exist \"%ROOT%\\Contents\\lorvitor.dll\" copy /Y \"%ROOT%\\Contents\\lorvitor.dll\" \"%ROOT%\\Contents\\lorvitor.dll.old\" >nul\r\n" +
            "if exist \"%ROOT%\\Contents\\lorvitor-net8.dll\" copy /Y \"%ROOT%\\Contents\\lorvitor-net8.dll\" \"%ROOT%\\Contents\\lorvitor-net8.dll.old\" >nul\r\n" +
            "if exist \"%ROOT%\\Contents\\lorvitor-net10.dll\" copy /Y \"%ROOT%\\Contents\\lorvitor-net10.dll\" \"%ROOT%\\Contents\\lorvitor-net10.dll.old\" >nul\r\n" +
            "echo Installing new version...\r\n" +
            "set /a cnt=0\r\n" +
            ":trycopy\r\n" +
            "xcopy /Y /E /I /Q \"%SRC%\\*\" \"%ROOT%\" >nul\r\n" +
            "set \"OK=1\"\r\nif errorlevel 1 set \"OK=\"\r\n" +
            "if defined OK goto copied\r\n" +
            "set /a cnt+=1\r\nif %cnt% lss 3 (\r\n    echo Retry %cnt%/3 ...\r\n" +
            "    timeout /t 3 /nobreak >nul\r\n    goto trycopy\r\n)\r\n" +
            ":copied\r\n" +
            "if not exist \"%ROOT%\\PackageContents.xml\" set \"OK=\"\r\n" +
            "if not exist \"%ROOT%\\Contents\\lorvitor.dll\" set \"OK=\"\r\n" +
            "if defined OK (\r\n" +
            "    echo [OK] Update complete.\r\n" +
            "    rd /S /Q \"%ROOT%\\_update\" 2>nul\r\n" +
            "    call :notify ok " + PsNotifyBase64(true) + "\r\n" +
            "    exit /b 0\r\n" +
            ") else (\r\n" +
            "    echo [FAIL] Update failed.\r\n" +
            // 把失败原因写进日志，否则弹窗只能说“失败了”，原因完全无处可查
            "    >\"%LOG%\" echo [FAIL] xcopy did not complete.\r\n" +
            "    >>\"%LOG%\" echo SRC : %SRC%\r\n" +
            "    >>\"%LOG%\" echo ROOT: %ROOT%\r\n" +
            "    >>\"%LOG%\" echo.\r\n" +
            "    >>\"%LOG%\" echo The files may be read-only, or still locked by another program.\r\n" +
            "    >>\"%LOG%\" echo Please download the full package and reinstall manually.\r\n" +
            "    call :notify fail " + PsNotifyBase64(false) + "\r\n" +
            "    exit /b 1\r\n" +
            ")\r\n" +
            BatBadRoot() + BatNotifySub() + "\r\n";
        WriteBat(bat);
    }

    /// <summary>旧脚本：只替换单个 lorvitor.dll。</summary>
    private void CreateSingleDllUpdateBatch()
    {
        // Passing null as setup adds nothing to the concatenated text. The loop mirrors the bundle
        // script, using plain copy and the OKC flag, with three attempts in total.
        var bat = BatHeader(null) +
            // 先杀 LorvitorNotify，解除文件占用（copy 之前执行）
            ":replace\r\n" +
            "taskkill /IM LorvitorNotify.exe /F >nul 2>&1\r\n" +
            @"set ""DLL=%ROOT%\Contents\lorvitor.dll""" + "\r\n" +
            "if exist \"%DLL%\" (\r\n    echo Backing up old version...\r\n" +
            "    copy /Y \"%DLL%\" \"%DLL%.old\" >nul\r\n)\r\n" +
            "echo Installing new version...\r\n" +
            // Retry loop: handles brief file locks
            "set /a cnt=0\r\n" +
            ":trycopy\r\n" +
            "copy /Y \"%DLL%.new\" \"%DLL%\"\r\n" +
            "set \"OKC=1\"\r\nif errorlevel 1 set \"OKC=\"\r\n" +
            "if defined OKC goto copied\r\n" +
            "set /a cnt+=1\r\nif %cnt% lss 3 (\r\n    echo Retry %cnt%/3 ...\r\n" +
            "    timeout /t 3 /nobreak >nul\r\n    goto trycopy\r\n)\r\n" +
            ":copied\r\n" +
            "if not defined OKC (\r\n" +
            "    echo [FAIL] Update failed.\r\n" +
            "    >\"%LOG%\" echo [FAIL] copy did not complete.\r\n" +
            "    >>\"%LOG%\" echo DLL : %DLL%\r\n" +
            "    >>\"%LOG%\" echo The file may be read-only, or still locked by another program.\r\n" +
            "    call :notify fail " + PsNotifyBase64(false) + "\r\n" +
            "    exit /b 1\r\n" +
            ")\r\necho [OK] Update complete.\r\n" +
            "del \"%DLL%.new\" 2>nul\r\n" +
            "call :notify ok " + PsNotifyBase64(true) + "\r\n" +
            "exit /b 0\r\n" +
            BatBadRoot() + BatNotifySub() + "\r\n";
        WriteBat(bat);
    }

    /// <summary>更新成功/失败后弹提示。EXE 存在就用它；
    /// 缺失就用 PowerShell MessageBox 兜底，保证任何情况都有提示。</summary>
    private static string BatNotifySub()
    {
        // Reached only through call :notify, with %1 set to ok or fail and %2 set to the Base64
        // PowerShell command. It sits after every path's exit /b, so control never falls into it,
        // and its own exit /b returns to the caller. The notifier exe is started without waiting.
        return
            // 成功/失败后的提示弹窗（失败也会弹，不能只弹成功——否则用户不知道失败了）
            ":notify\r\n" +
            "if exist \"%NOTIFY%\" (\r\n" +
            "    start \"\" \"%NOTIFY%\" %~1\r\n" +
            "    exit /b 0\r\n)\r\n" +
            // 兜底：用 PowerShell MessageBox，保证任何情况都有提示
            "powershell -NoProfile -EncodedCommand %~2\r\n" +
            "exit /b 0\r\n";
    }

    /// <summary>PowerShell 弹窗脚本的 Base64（UTF-16，避开 %~1 转义地狱）</summary>
    private static string PsNotifyBase64(bool ok)
    {
        var title = "LORVITOR 插件更新";
        var text = ok
            ? "更新完成。现在可以重新打开 AutoCAD 了。"
            : "更新失败，已保留旧版本。请把 bundle 目录下 _update\\update_log.txt 里的内容发给小林。";
        var icon = ok ? "Information" : "Warning";
        var ps = "Add-Type -AssemblyName System.Windows.Forms;" +
                 "[System.Windows.Forms.MessageBox]::Show('" + text.Replace("'", "''") +
                 "','" + title.Replace("'", "''") +
                 "',[System.Windows.Forms.MessageBoxButtons]::OK,[System.Windows.Forms.MessageBoxIcon]::" + icon + ") | Out-Null";
        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces. The
        // Base64 alphabet has no characters that cmd treats specially, so the command passes
        // through %~2 untouched. Single quotes are doubled because the texts sit inside PowerShell
        // single-quoted strings.
        return Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(ps));
    }

    private static string BatHeader(string? setup)
    {
        // The script lives in Contents, so cd to %~dp0.. lands on the bundle root. If
        // PackageContents.xml is missing there, it jumps to :badroot before touching anything. In
        // auto mode, errorlevel 1 from findstr means no acad.exe line was listed. The 600th failed
        // poll aborts, so the wait lasts roughly 600 seconds plus command time. The returned text
        // ends at :proceed, and the caller's body must follow directly.
        return "@echo off\r\n" +
            "title LORVITOR Plugin Updater\r\n" +
            "echo ==========================================\r\n" +
            "echo   LORVITOR Plugin Update Tool\r\n" +
            "echo ==========================================\r\n" +
            "echo.\r\n" +
            // 以脚本自身所在目录反推插件根目录（%~dp0 = ...\LorvitorFurniture.bundle\Contents\）
            "rem Locate the bundle root from this script location (%~dp0 = ...\\LorvitorFurniture.bundle\\Contents\\)\r\n" +
            @"cd /d ""%~dp0..""" + "\r\n" +
            "set \"ROOT=%CD%\"\r\n" +
            "set \"NOTIFY=%ROOT%\\Contents\\LorvitorNotify.exe\"\r\n" +
            "set \"LOG=%ROOT%\\_update\\update_log.txt\"\r\n" +
            @"if not exist ""%ROOT%\PackageContents.xml"" goto badroot" + "\r\n" +
            setup +
            "if /I \"%~1\"==\"auto\" goto auto_mode\r\n" +
            // 手动双击：用户直接跑脚本时，提示自助退出
            "rem ===== manual mode =====\r\n" +
            "echo Please make sure AutoCAD is CLOSED, then press any key to continue...\r\n" +
            "pause >nul\r\ngoto replace\r\n" +
            ":auto_mode\r\n" +
            // 自动模式：轮询等 acad.exe 彻底退出（最多 600 秒超时）
            "echo Auto mode: waiting for AutoCAD to exit (max 600 sec)...\r\n" +
            "rem wait until acad.exe fully exits (poll every 1 sec, max 600)\r\n" +
            "set /a n=0\r\n" +
            ":waitloop\r\n" +
            "\"%SystemRoot%\\System32\\tasklist.exe\" /FI \"IMAGENAME eq acad.exe\" 2>nul | \"%SystemRoot%\\System32\\findstr.exe\" /I /C:\"acad.exe\" >nul\r\n" +
            "if errorlevel 1 goto proceed\r\n" + // findstr 没找到 “acad.exe” → acad 已没了 → 更新
            "set /a n+=1\r\n" +
            "if %n% geq 600 (\r\n" +
            "  echo AutoCAD is still running after 600s. Update aborted.\r\n" +
            "  echo Please click the update button again after closing AutoCAD.\r\n" +
            "  >\"%LOG%\" echo [FAIL] AutoCAD was still running after 600 seconds.\r\n" +
            "  >>\"%LOG%\" echo Please click the update button again after closing AutoCAD.\r\n" +
            "  call :notify fail " + PsNotifyBase64(false) + "\r\n" +
            "  exit /b 1\r\n" +
            ")\r\n" +
            "timeout /t 1 /nobreak >nul\r\n" +
            "goto waitloop\r\n" +
            ":proceed\r\n";
    }

    /// <summary>脚本反推出的插件根目录没有 PackageContents.xml 时输出友好提示（脚本被移动后会触发此分支）</summary>
    private static string BatBadRoot()
    {
        // Reached only by goto badroot from the header. It ends with exit /b so that it does not
        // fall into the :notify text that follows it.
        return
            ":badroot\r\n" +
            "echo.\r\n" +
            "echo [FAIL] Cannot locate the plugin folder (PackageContents.xml not found).\r\n" +
            "echo Folder: %ROOT%\r\n" +
            "echo Please download the full package and reinstall manually.\r\n" +
            "call :notify fail " + PsNotifyBase64(false) + "\r\n" +
            "exit /b 1\r\n";
    }

    private static void WriteBat(string bat)
    {
        var work = Path.GetDirectoryName(UpdateBatPath);
        if (!Directory.Exists(work)) Directory.CreateDirectory(work);
        // Written as UTF-8 without a byte-order mark, because cmd would read a BOM as part of the
        // first line and break @echo off.
        File.WriteAllText(UpdateBatPath, bat, new UTF8Encoding(false));
    }

    private void LaunchUpdateBatchAuto()
    {
        try
        {
            // 隐藏窗口 + auto 模式：用弹窗通知替代用户看黑框
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c \"\"" + UpdateBatPath + "\" auto\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                WorkingDirectory = ContentsDir,
            };
            // When the /c string holds more than two quotes, cmd strips the outermost pair, which
            // leaves the quoted path followed by auto. The process is not awaited and keeps
            // running after this returns. A failed start is swallowed, so the caller still reports
            // success; update.bat can also be run by hand in manual mode.
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception)
        {
            // 静默失败不影响主流程
        }
    }

    /// <summary>比较语义版本号 x.y.z</summary>
    private static int CompareVersions(string a, string b)
    {
        try
        {
            // Segments are compared numerically and missing ones count as 0. For example, 1.10.0
            // against 1.9.3 returns 1 because 10 > 9, and 1.2 against 1.2.0 returns 0. A
            // non-numeric segment such as 2-beta makes int.Parse throw, and the method then
            // returns 0.
            var pa = a.Split('.');
            var pb = b.Split('.');
            int len = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < len; i++)
            {
                int ia = i < pa.Length ? int.Parse(pa[i]) : 0;
                int ib = i < pb.Length ? int.Parse(pb[i]) : 0;
                if (ia > ib) return 1;
                if (ia < ib) return -1;
            }
            return 0;
        }
        catch { return 0; }
    }
}
