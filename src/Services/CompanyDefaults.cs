/*
 * Keeps one process-wide set of company defaults (company, customer, designer, drafter, logo),
 * loads it lazily from a JSON file under the local application data folder, and copies it into a
 * BomHeaderData only when that header's whole company block is blank. The first use of Current,
 * Save or CaptureAndSave triggers EnsureLoaded. CaptureAndSave overwrites the shared cached
 * instance and then calls Save to write it back. Failures do not throw: they set LastError and
 * either return false or fall back to empty defaults.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Peltaren.Services
{
    /// <summary>
    /// 公司信息四项（公司名称 / 客户名称 / 设计者 / 制图者）加 Logo 的固定默认值。
    /// 这一整块（= <see cref="BomHeaderData"/> 里的四个公司字段 + LogoBase64）
    /// 存在本机应用数据目录下的一个 JSON 文件里。
    ///
    /// <see cref="CaptureAndSave"/> 把当前填的公司信息记成默认值；
    /// 公司四项+Logo 都为空时，<see cref="Prefill"/> 用默认值补上。
    /// </summary>
    public static class CompanyDefaults
    {
        /// <summary>
        /// Holds the text of the latest load or save failure; a successful Save clears it, but a
        /// successful load does not.
        /// </summary>
        public static string LastError = "";

        /// <summary>
        /// Sets the file's shape: the lower-case field names are the JSON keys, so a renamed field
        /// no longer matches old files and loads as an empty string.
        /// </summary>
        private sealed class Dto
        {
            public string company;
            public string customer;
            public string designer;
            public string drafter;
            public string logo;
        }

        /// <summary>
        /// Current hands out this same instance rather than a copy, so any caller that edits it
        /// also changes what the next Save writes.
        /// </summary>
        private static CompanyDefaultsData _cur;
        private static bool _loaded;
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "lorvitor",
            "company_default.json");

        public static CompanyDefaultsData Current
        {
            get
            {
                EnsureLoaded();
                return _cur;
            }
        }

        public static string FilePathOf => FilePath;

        /// <summary>
        /// The flag is set before reading, so a missing, broken or empty file is never retried in
        /// this process.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            _cur = new CompanyDefaultsData();
            try
            {
                // A missing or blank file is not treated as an error and leaves LastError as it
                // was.
                if (!File.Exists(FilePath)) return;
                string t = File.ReadAllText(FilePath);
                if (string.IsNullOrWhiteSpace(t)) return;
                var d = JsonConvert.DeserializeObject<Dto>(t);
                if (d == null)
                {
                    LastError = "公司信息默认值文件解出来是空的（" + FilePath + "）。";
                    return;
                }
                // Names are trimmed on load, but the logo is kept exactly as stored, with only
                // null replaced.
                _cur.CompanyName = N(d.company);
                _cur.CustomerName = N(d.customer);
                _cur.Designer = N(d.designer);
                _cur.Drafter = N(d.drafter);
                _cur.LogoBase64 = d.logo ?? "";
            }
            catch (Exception ex)
            {
                LastError = "公司信息默认值读不动：" + ex.Message + "（文件：" + FilePath + "）";
                // Replaces any partly filled object, so a failure midway leaves every field empty.
                _cur = new CompanyDefaultsData();
            }
        }

        public static bool Save()
        {
            EnsureLoaded();
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var d = new Dto
                {
                    company = _cur.CompanyName ?? "",
                    customer = _cur.CustomerName ?? "",
                    designer = _cur.Designer ?? "",
                    drafter = _cur.Drafter ?? "",
                    logo = _cur.LogoBase64 ?? ""
                };
                // All five keys are always written, with null stored as an empty string.
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(d, Formatting.Indented));
                LastError = "";
                return true;
            }
            catch (Exception ex)
            {
                LastError = "公司信息默认值存不下：" + ex.Message + "（文件：" + FilePath + "）";
                return false;
            }
        }

        /// <summary>四个公司字段加 Logo 都空着 = 公司信息这一整块还没填。</summary>
        public static bool IsCompanyPartEmpty(BomHeaderData h)
        {
            // A null header and whitespace-only values both count as empty.
            if (h == null) return true;
            return string.IsNullOrWhiteSpace(h.CompanyName)
                && string.IsNullOrWhiteSpace(h.CustomerName)
                && string.IsNullOrWhiteSpace(h.Designer)
                && string.IsNullOrWhiteSpace(h.Drafter)
                && string.IsNullOrWhiteSpace(h.LogoBase64);
        }

        /// <summary>
        /// 公司信息这一块当前值是“全空”时，把固定默认值装进 <paramref name="h"/>，
        /// 返回 true；本来就填着了、或者默认值本身是空的，原样返回 false、什么都不改。
        /// </summary>
        public static bool Prefill(BomHeaderData h)
        {
            if (h == null) return false;
            // If, say, only Drafter has text, nothing is filled in, so defaults are never mixed
            // into a partly filled header.
            if (!IsCompanyPartEmpty(h)) return false;
            var d = Current;
            // When no defaults were ever saved, this leaves a blank header unchanged and returns
            // false.
            if (d == null || d.IsEmpty) return false;
            h.CompanyName = d.CompanyName ?? "";
            h.CustomerName = d.CustomerName ?? "";
            h.Designer = d.Designer ?? "";
            h.Drafter = d.Drafter ?? "";
            h.LogoBase64 = d.LogoBase64 ?? "";
            return true;
        }

        /// <summary>
        /// 手动“保存公司信息默认值”：把目前填的这套公司信息（含 Logo）
        /// 原样记下来当作固定默认值，之后的 <see cref="Prefill"/> 就用它补。
        /// </summary>
        public static bool CaptureAndSave(BomHeaderData h)
        {
            EnsureLoaded();
            if (h == null) return false;
            // Values are copied without trimming; trimming happens only when they are next read
            // back from the file.
            _cur.CompanyName = h.CompanyName ?? "";
            _cur.CustomerName = h.CustomerName ?? "";
            _cur.Designer = h.Designer ?? "";
            _cur.Drafter = h.Drafter ?? "";
            _cur.LogoBase64 = h.LogoBase64 ?? "";
            // The cache is updated before writing, so if Save fails, Prefill still uses the new
            // values until the process ends.
            return Save();
        }

        private static string N(string s) => s == null ? "" : s.Trim();
    }

    /// <summary>公司信息默认值这一整块。</summary>
    public sealed class CompanyDefaultsData
    {
        public string CompanyName = "";
        public string CustomerName = "";
        public string Designer = "";
        public string Drafter = "";
        public string LogoBase64 = "";

        /// <summary>
        /// Uses the same all-blank rule as IsCompanyPartEmpty, applied to the stored defaults.
        /// </summary>
        public bool IsEmpty =>
            string.IsNullOrWhiteSpace(CompanyName)
            && string.IsNullOrWhiteSpace(CustomerName)
            && string.IsNullOrWhiteSpace(Designer)
            && string.IsNullOrWhiteSpace(Drafter)
            && string.IsNullOrWhiteSpace(LogoBase64);

        /// <summary>
        /// Returns a separate object with nulls turned into empty strings, so it can be edited
        /// without touching the cached instance.
        /// </summary>
        public CompanyDefaultsData Clone() => new CompanyDefaultsData
        {
            CompanyName = CompanyName ?? "",
            CustomerName = CustomerName ?? "",
            Designer = Designer ?? "",
            Drafter = Drafter ?? "",
            LogoBase64 = LogoBase64 ?? ""
        };
    }
}
