/*
 * Sends requests to the plugin server and reads its replies. Req resolves relative paths against
 * ServerUrl and adds the fingerprint header; it adds the licence code only when auth is set and a
 * code exists. SendAsync turns any non-2xx reply into an HttpRequestException carrying the
 * server's error or message text. The JSON helpers, downloads and the form upload go through these
 * two methods. PostAccountResultAsync calls the shared HttpClient itself and reports the outcome
 * in an AccountResult instead of throwing. All instances share one static HttpClient with a
 * 60-second timeout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peltaren.Services
{
    /// <summary>
    /// 插件服务器（PluginSettings.ServerUrl）的客户端：JSON 接口、下载、上传。
    /// 每个请求都带机器指纹（服务器按它加密图块，见 CacheService）；auth 时再带授权码。
    /// 非 2xx 抛异常，消息是服务器给的 error —— LicenseService 按这句话判断校验结果。
    /// </summary>
    public class PeltarenHttpClient
    {
        private const string FingerprintHeader = "X-Machine-Fingerprint";
        private const string CredentialHeader = "X-License-Code";

        /// <summary>
        /// With ResponseHeadersRead the timeout covers only the wait for headers, so reading a long
        /// streamed download is not cut off at 60 seconds.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private string _fingerprint;

        /// <summary>每次现读设置，改了地址不用重建客户端。</summary>
        public string ServerUrl => (PluginSettings.ServerUrl ?? "").Trim().TrimEnd('/');

        /// <summary>授权码（LicenseService 激活后设置）。</summary>
        public string Credential { get; set; }

        /// <summary>没设置过就用 MachineIdentity.Current。</summary>
        public string MachineFingerprint
        {
            // An empty value set here also falls back to MachineIdentity.Current.
            get => string.IsNullOrEmpty(_fingerprint) ? MachineIdentity.Current : _fingerprint;
            set => _fingerprint = value;
        }

        /// <summary>本机指纹：机器名 + CPU 数 + 平台的 SHA-256 前 32 位（大写 hex）。</summary>
        public static string GenerateMachineFingerprint()
        {
            // Joined with | into one string, for example PC|8|Win32NT.
            string raw = (Environment.MachineName ?? "") + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion.Platform;
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "").Substring(0, 32);
        }

        // ===== JSON =====

        public async Task<T> GetAsync<T>(string path, bool auth)
            => JsonConvert.DeserializeObject<T>(await TextAsync(Req(HttpMethod.Get, path, auth)).ConfigureAwait(false));

        /// <summary>
        /// Always sends the licence code when one is set, unlike GetAsync and PutAsync, which take
        /// an auth flag.
        /// </summary>
        public async Task<T> PostAsync<T>(string path, object body)
            => JsonConvert.DeserializeObject<T>(await TextAsync(Req(HttpMethod.Post, path, true, Json(body))).ConfigureAwait(false));

        public async Task<T> PutAsync<T>(string path, JObject body, bool auth)
            => JsonConvert.DeserializeObject<T>(await TextAsync(Req(HttpMethod.Put, path, auth, Json(body))).ConfigureAwait(false));

        public Task<string> GetStringAsync(string path, bool auth) => TextAsync(Req(HttpMethod.Get, path, auth));

        /// <summary>
        /// 账号接口：不抛异常。连不上 → IsNetworkError；服务器拒绝 → Ok=false，Error/Code/各标志取自响应体；
        /// 成功时 Data 是整个响应体。
        /// </summary>
        public async Task<AccountResult<T>> PostAccountResultAsync<T>(string path, object body, string bearer = null)
        {
            var r = new AccountResult<T>();
            string text;
            try
            {
                // auth is false, so only the fingerprint and an optional Bearer header identify
                // the caller.
                using (var req = Req(HttpMethod.Post, path, false, Json(body), bearer))
                using (var resp = await _client.SendAsync(req).ConfigureAwait(false))
                {
                    r.Status = (int)resp.StatusCode;
                    r.Ok = resp.IsSuccessStatusCode;
                    text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Any send or read exception, including a timeout, ends here with Status still 0.
                r.IsNetworkError = true;
                r.Error = ex.Message;
                return r;
            }
            JObject o = null;
            // A body that is not a JSON object leaves o null, so every field below takes its
            // fallback.
            try { o = JObject.Parse(text); } catch { }
            // Prefers error, then message. A success with neither field leaves Error null; a
            // failure gets the status text.
            r.Error = Str(o, "error") ?? Str(o, "message") ?? (r.Ok ? null : "服务器返回 " + r.Status);
            r.Code = Str(o, "code");
            // A 401 status implies login is needed whatever the body says.
            r.NeedsLogin = r.Status == 401 || Flag(o, "needLogin");
            r.NeedBuy = Flag(o, "needBuy");
            r.NeedRenew = Flag(o, "needRenew");
            r.NeedUnbind = Flag(o, "needUnbind");
            r.Displaced = Flag(o, "displaced");
            // Parsed from text, so both 3 and "3" work. A missing or non-numeric value leaves -1.
            if (int.TryParse(Str(o, "licenseCount"), out int n)) r.LicenseCount = n;
            if (r.Ok)
            {
                // Data is the whole body read as T. If parsing fails, Ok becomes false even though
                // the HTTP call succeeded.
                try { r.Data = JsonConvert.DeserializeObject<T>(text); }
                catch (Exception ex) { r.Ok = false; r.Error = "服务器返回的数据无法解析：" + ex.Message; }
            }
            return r;
        }

        // ===== 下载 / 上传 =====

        /// <summary>url 可以是完整地址，也可以是服务器上的相对路径。</summary>
        public async Task<byte[]> DownloadFileAsync(string url)
        {
            // Downloads always send the licence code when one is set.
            using (var req = Req(HttpMethod.Get, url, true))
            using (var resp = await SendAsync(req).ConfigureAwait(false))
                return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        public async Task DownloadToFileAsync(string url, string path)
            => File.WriteAllBytes(path, await DownloadFileAsync(url).ConfigureAwait(false));

        /// <summary>边下边写；progress(已收, 总数（未知为 0）, 字节/秒)。</summary>
        public async Task DownloadToFileWithProgressAsync(string url, string path, Action<long, long, double> progress, bool auth)
        {
            using (var req = Req(HttpMethod.Get, url, auth))
            using (var resp = await SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var dst = File.Create(path))
            {
                // total is 0 when the server sends no Content-Length.
                long total = resp.Content.Headers.ContentLength ?? 0, got = 0;
                var sw = Stopwatch.StartNew();
                var buf = new byte[81920];
                int n;
                while ((n = await src.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf, 0, n).ConfigureAwait(false);
                    got += n;
                    // Rate is the total so far divided by the elapsed time, floored at 1 ms. For
                    // example, 2,000,000 bytes after 4 s gives 500,000 bytes per second.
                    progress?.Invoke(got, total, got / Math.Max(sw.Elapsed.TotalSeconds, 0.001));
                }
            }
        }

        /// <summary>把 dxf 连同代号传给服务器重出六视图，返回服务器的原始回复。</summary>
        public async Task<string> PostRegenThumbsAsync(string path, string code, string dxfPath)
        {
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(code ?? "", Encoding.UTF8), "code");
            // The whole dxf is read into memory before sending.
            form.Add(new ByteArrayContent(File.ReadAllBytes(dxfPath)), "file", Path.GetFileName(dxfPath));
            return await TextAsync(Req(HttpMethod.Post, path, true, form)).ConfigureAwait(false);
        }

        // ===== 私有 =====

        private HttpRequestMessage Req(HttpMethod method, string pathOrUrl, bool auth, HttpContent content = null, string bearer = null)
        {
            string url = pathOrUrl ?? "";
            // Absolute http or https URLs are used as they are. files/a becomes ServerUrl/files/a,
            // and /files/a gets no extra slash.
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = ServerUrl + (url.StartsWith("/") ? "" : "/") + url;
            var req = new HttpRequestMessage(method, url) { Content = content };
            // Added without validation, so the header is sent even when the fingerprint is empty.
            req.Headers.TryAddWithoutValidation(FingerprintHeader, MachineFingerprint ?? "");
            if (auth && !string.IsNullOrEmpty(Credential)) req.Headers.TryAddWithoutValidation(CredentialHeader, Credential);
            if (!string.IsNullOrEmpty(bearer)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            return req;
        }

        /// <summary>
        /// A null body is serialized as {}.
        /// </summary>
        private static HttpContent Json(object body)
            => new StringContent(JsonConvert.SerializeObject(body ?? new { }), Encoding.UTF8, "application/json");

        /// <summary>非 2xx 抛出服务器给的 error（没有就是状态码）。</summary>
        private static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, HttpCompletionOption opt = HttpCompletionOption.ResponseContentRead)
        {
            var resp = await _client.SendAsync(req, opt).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return resp;
            // The failed response is disposed here; a successful one is returned for the caller to
            // dispose.
            using (resp)
            {
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject o = null;
                try { o = JObject.Parse(body); } catch { }
                throw new HttpRequestException(Str(o, "error") ?? Str(o, "message") ?? "服务器返回 " + (int)resp.StatusCode);
            }
        }

        /// <summary>
        /// The request is disposed as well, so a request passed here cannot be sent again.
        /// </summary>
        private static async Task<string> TextAsync(HttpRequestMessage req)
        {
            using (req)
            using (var resp = await SendAsync(req).ConfigureAwait(false))
                return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        private static string Str(JObject o, string key)
        {
            var t = o?[key];
            // JSON null counts as missing; any other value, including numbers and booleans, is
            // returned as its text.
            return t == null || t.Type == JTokenType.Null ? null : t.ToString();
        }

        private static bool Flag(JObject o, string key)
            => string.Equals(Str(o, key), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>PeltarenHttpClient.PostAccountResultAsync 的结果。LicenseCount 为 -1 表示服务器没给。</summary>
    public class AccountResult<T>
    {
        public bool Ok { get; set; }
        public bool IsNetworkError { get; set; }
        public int Status { get; set; }
        public string Error { get; set; }
        public string Code { get; set; }
        public bool NeedsLogin { get; set; }
        public bool NeedBuy { get; set; }
        public bool NeedRenew { get; set; }
        public bool NeedUnbind { get; set; }
        public bool Displaced { get; set; }
        /// <summary>
        /// Stays -1 unless the reply carries a parseable licenseCount.
        /// </summary>
        public int LicenseCount { get; set; } = -1;
        public T Data { get; set; }
    }
}
