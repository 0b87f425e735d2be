/*
 * Holds the BOM title-block fields and logo, and stores them as one Xrecord under the drawing's
 * named objects dictionary. Save turns the fields into a ResultBuffer through BuildBuffer, and
 * Load reads the Xrecord back through Parse. The Standalone variants wrap each call in its own
 * short transaction, with a document lock when one can be taken. Read problems never throw out of
 * Load: it returns an all-empty header and keeps the first failure reason in the shared static
 * LastReadError, which DescribeReadError turns into a user-facing line. Logo images are shrunk to
 * a width limit, PNG-encoded and kept as base64 split into numbered chunks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Peltaren.Services
{
    /// <summary>
    /// BOM 表头信息：公司、客户、设计、绘图、产品和 logo。
    /// 读不到时返回全空，绝不抛异常、绝不影响出表。
    /// </summary>
    public sealed class BomHeaderData
    {
        public string CompanyName = "";
        public string CustomerName = "";
        public string Designer = "";
        public string Drafter = "";
        public string ProductName = "";
        public string ProductCode = "";
        public string ProductSeries = "";
        public string LogoBase64 = "";

        /// <summary>
        /// True only when all eight fields are null, empty or whitespace, so a header holding
        /// nothing but spaces still counts as empty.
        /// </summary>
        public bool IsEmpty =>
            string.IsNullOrWhiteSpace(CompanyName) && string.IsNullOrWhiteSpace(CustomerName) &&
            string.IsNullOrWhiteSpace(Designer) && string.IsNullOrWhiteSpace(Drafter) &&
            string.IsNullOrWhiteSpace(ProductName) && string.IsNullOrWhiteSpace(ProductCode) &&
            string.IsNullOrWhiteSpace(ProductSeries) && string.IsNullOrWhiteSpace(LogoBase64);

        /// <summary>
        /// Counts the non-blank fields among the same eight that IsEmpty checks, so it ranges from
        /// 0 to 8 and is 0 exactly when IsEmpty is true.
        /// </summary>
        public int FilledCount
        {
            get
            {
                int n = 0;
                if (!string.IsNullOrWhiteSpace(CompanyName)) n++;
                if (!string.IsNullOrWhiteSpace(CustomerName)) n++;
                if (!string.IsNullOrWhiteSpace(Designer)) n++;
                if (!string.IsNullOrWhiteSpace(Drafter)) n++;
                if (!string.IsNullOrWhiteSpace(ProductName)) n++;
                if (!string.IsNullOrWhiteSpace(ProductCode)) n++;
                if (!string.IsNullOrWhiteSpace(ProductSeries)) n++;
                if (!string.IsNullOrWhiteSpace(LogoBase64)) n++;
                return n;
            }
        }

        /// <summary>深拷一份 —— 编辑时先改草稿，确认了才落库。</summary>
        public BomHeaderData Clone()
        {
            // Strings are immutable, so copying the references gives a draft that can be edited
            // without touching the original.
            return new BomHeaderData
            {
                CompanyName = CompanyName,
                CustomerName = CustomerName,
                Designer = Designer,
                Drafter = Drafter,
                ProductName = ProductName,
                ProductCode = ProductCode,
                ProductSeries = ProductSeries,
                LogoBase64 = LogoBase64,
            };
        }
    }

    public static class BomHeader
    {
        // 表头信息落成一条 Xrecord，挂在命名对象字典下（键见 Key）。
        // 第一条是版本戳 HeadLine，读到不符只记一条警告、照常解析。
        // logo 的 base64 拆成每块 ≤ LogoChunk 字符的 L 记录，另有一条 N 记录声明总块数。
        // 读取失败不抛异常：返回全空表头，原因记在 <see cref="LastReadError"/>，
        // 由 <see cref="DescribeReadError"/> 拿去给人看。
        public const string Key = "LORVITOR_BOMHDR";

        /// <summary>第一行：版本戳。读到不符只警告、不停用。</summary>
        public const string HeadLine = "#AJUNBOM|1";

        /// <summary>logo 分块的单块字符数上限。</summary>
        private const int LogoChunk = 200;

        /// <summary>logo 落库前的最大宽度 —— 只按宽收，高按等比。</summary>
        public const int LogoMaxWidth = 300;

        /// <summary>logo 编码后超过这个字节数会警告（200 KB）。</summary>
        public const int LogoWarnBytes = 200 * 1024;

        /// <summary>
        /// 最后一次读盘没读全的原因。<see cref="Load"/> 返回全空表头时填它，弹窗提示时消费。
        /// 只记第一条 —— 最先发生的那条才最能说明问题，后面的多半是连锁的。
        /// </summary>
        public static string LastReadError = "";

        /// <summary>
        /// Load and SaveStandalone call this first, so a reason left by an earlier call does not
        /// show up as the reason for the current one.
        /// </summary>
        public static void ClearReadError() => LastReadError = "";

        private static void NoteReadError(string why)
        {
            // Keeps only the first reason; later calls change nothing until ClearReadError empties
            // the field.
            if (string.IsNullOrEmpty(LastReadError)) LastReadError = why;
        }

        // ----------------------- 读写 -----------------------

        public static BomHeaderData Load(Database db, Transaction tr)
        {
            // Every early return below that notes a reason leaves LastReadError non-empty. The
            // missing-key case returns empty with no reason, which means the drawing simply has no
            // header yet.
            ClearReadError();
            if (db == null || tr == null) { NoteReadError("没有数据库或事务"); return new BomHeaderData(); }
            try
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (nod == null) { NoteReadError("NamedObjectsDictionary 打不开"); return new BomHeaderData(); }
                if (!nod.Contains(Key)) return new BomHeaderData();

                // Opened with openErased false and cast with as, so a non-Xrecord object under the
                // same key lands in the rec == null branch instead of throwing.
                var rec = tr.GetObject(nod.GetAt(Key), OpenMode.ForRead, false) as Xrecord;
                if (rec == null) { NoteReadError("LORVITOR_BOMHDR 不是 Xrecord（可能被别的插件占了同名键）"); return new BomHeaderData(); }
                if (rec.Data == null) { NoteReadError("LORVITOR_BOMHDR 的 Data 为空"); return new BomHeaderData(); }
                var vals = rec.Data.AsArray();
                if (vals.Length == 0) { NoteReadError("LORVITOR_BOMHDR 里没有任何记录"); return new BomHeaderData(); }

                // A mismatched or non-string first value is recorded, but parsing goes on and
                // Parse still reads every K, N and L record it recognizes.
                string head = vals[0].Value as string ?? "";
                if (!string.Equals(head, HeadLine, StringComparison.Ordinal))
                    NoteReadError($"版本头不符：读到「{head}」，期望「{HeadLine}」");

                return Parse(vals);
            }
            catch (System.Exception ex)
            {
                // AutoCAD and cast exceptions become an empty header plus a noted reason, so
                // callers building the table never see them.
                NoteReadError("读取异常：" + ex.Message);
                return new BomHeaderData();
            }
        }

        /// <summary>
        /// 写。Xrecord 已存在且没被擦除就改 Data，不存在或被擦除了才重建。
        /// 只覆盖命名对象字典里的同名键，不动图里别的任何东西。
        /// </summary>
        public static void Save(Database db, Transaction tr, BomHeaderData h)
        {
            // Does nothing on null input. Unlike Load it has no try block, so exceptions from
            // GetObject or SetAt reach the caller, and SaveStandalone is the one that catches
            // them.
            if (db == null || tr == null || h == null) return;
            // Opened for write even when an existing Xrecord is updated in place, because the
            // fresh-record path below needs to call SetAt.
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            if (nod == null) return;

            ResultBuffer buf = BuildBuffer(h);

            if (nod.Contains(Key))
            {
                var id = nod.GetAt(Key);
                var ex = tr.GetObject(id, OpenMode.ForWrite, false) as Xrecord;
                // Replacing Data on the live record keeps its ObjectId. Control falls through to
                // create a new record only when the key is absent, the object is not an Xrecord,
                // or it is erased.
                if (ex != null && !ex.IsErased)
                {
                    ex.Data = buf;
                    return;
                }
            }

            var fresh = new Xrecord();
            fresh.Data = buf;
            // SetAt points the key at the new record, and AddNewlyCreatedDBObject registers it
            // with the transaction so it is committed along with it.
            nod.SetAt(Key, fresh);
            tr.AddNewlyCreatedDBObject(fresh, true);
        }

        // ----------------------- 独立读写 -----------------------
        //
        // 这两个自己开一个短事务，不用先做一份 BOM 也能看 / 改表头。

        /// <summary>
        /// 读表头。能拿到文档锁就先锁上，拿不到也照样读。
        /// </summary>
        public static BomHeaderData LoadStandalone(Database db)
        {
            if (db == null) { NoteReadError("没有数据库"); return new BomHeaderData(); }
            try
            {
                // TryLock returns either a real document lock or a no-op, so the using block works
                // the same either way. The transaction is disposed before the lock is released.
                using (TryLock())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var h = Load(db, tr);
                    // The returned header is a plain object built by Parse, so it stays valid
                    // after the transaction closes.
                    tr.Commit();
                    return h;
                }
            }
            catch (System.Exception ex)
            {
                // Reached only for failures outside Load, such as starting or committing the
                // transaction, because Load catches its own.
                NoteReadError("自开事务读取失败：" + ex.Message);
                return new BomHeaderData();
            }
        }

        /// <summary>
        /// 单独落一次表头（不做 BOM）。失败返回 false 并记下原因、不弹错 —— 调用方自己提示就好。
        /// </summary>
        public static bool SaveStandalone(Database db, BomHeaderData h)
        {
            if (db == null || h == null) return false;
            // The write path reuses LastReadError as its failure slot, so it is cleared here and a
            // failed save leaves its reason there.
            ClearReadError();
            try
            {
                using (TryLock())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    Save(db, tr, h);
                    // Nothing Save changed becomes part of the drawing until this commit. If Save
                    // throws, the transaction is disposed without commit and the drawing keeps its
                    // old header.
                    tr.Commit();
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                NoteReadError("自开事务写入失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 自开事务前拿 DocumentLock。拿不到（没有活动文档）就返回空操作 dispose，
        /// 让调用方照常走完。
        /// </summary>
        private static IDisposable TryLock()
        {
            try
            {
                // Locks whichever document is active. If there is none, or the lookup throws, the
                // no-op lock below is returned instead.
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null) return doc.LockDocument();
            }
            catch
            {
                // 拿不到文档时退化为空操作。
            }
            return new NoopLock();
        }

        /// <summary>
        /// Disposable with an empty Dispose, returned by TryLock so callers can always wrap their
        /// work in a using block.
        /// </summary>
        private sealed class NoopLock : IDisposable
        {
            public void Dispose() {}
        }

        /// <summary>
        /// Outcome of LoadLogoFile. Ok and Base64 are set only on success, and Error holds the
        /// reason otherwise. Warn may be set alongside a successful result when the PNG is large.
        /// SrcW/SrcH hold the decoded size and OutW/OutH the size after any shrinking.
        /// </summary>
        public sealed class LogoResult
        {
            public bool Ok;
            public int SrcW;
            public int SrcH;
            public int OutW;
            public int OutH;
            public int Bytes;
            public bool Shrunk;
            public string Base64 = "";
            public string Error = "";
            public string Warn = "";
        }

        // ----------------------- logo -----------------------

        /// <summary>
        /// 把一张图缩到宽 ≤ <see cref="LogoMaxWidth"/>、编码为 png，转成 base64。
        /// </summary>
        public static LogoResult LoadLogoFile(string filePath, int maxWidth = LogoMaxWidth)
        {
            var r = new LogoResult();
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                { r.Error = "文件不存在：" + filePath; return r; }
                // A non-positive width would give a zero or negative scale, so it falls back to
                // LogoMaxWidth.
                if (maxWidth <= 0) maxWidth = LogoMaxWidth;

                // CacheOption.OnLoad 在 Create 返回前就读完，之后立刻 Dispose 流没问题；
                // 延迟解码的话，流一关图就坏了。
                BitmapSource img;
                // Reading the whole file into memory first means the file handle is closed before
                // decoding begins.
                using (var stream = new MemoryStream(File.ReadAllBytes(filePath)))
                {
                    var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    if (frame == null) { r.Error = $"认不出这个图片格式"; return r; }
                    img = frame;
                }
                r.SrcW = img.PixelWidth;
                r.SrcH = img.PixelHeight;

                // Only wider images are scaled, and the same factor on both axes keeps the aspect
                // ratio. For example, 1200×800 with maxWidth 300 gives s = 0.25 and a 300×200
                // result, while a 250-pixel-wide image is encoded at its own size.
                if (img.PixelWidth > maxWidth)
                {
                    double s = (double)maxWidth / img.PixelWidth;
                    img = new TransformedBitmap(img, new ScaleTransform(s, s));
                    r.Shrunk = true;
                }

                // Re-encoding produces PNG whatever the input format was.
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(img));
                byte[] bytes;
                using (var ms = new MemoryStream()) { enc.Save(ms); bytes = ms.ToArray(); }
                r.OutW = img.PixelWidth;
                r.OutH = img.PixelHeight;
                r.Bytes = bytes.Length;
                r.Base64 = Convert.ToBase64String(bytes);
                r.Ok = true;
                // The warning does not clear Ok, so an oversized logo is still returned. For
                // example, 300,000 bytes exceeds 204,800 and is reported as 293 KB.
                if (bytes.Length > LogoWarnBytes)
                    r.Warn = string.Format(CultureInfo.InvariantCulture, "压缩后仍有 {0:0.#} KB（超过 {1} KB），图纸体积会明显变大 —— 建议换一张更简单的 logo。", bytes.Length / 1024.0, LogoWarnBytes / 1024);
                return r;
            }
            catch (System.Exception ex) { r.Error = ex.Message; return r; }
        }

        /// <summary>把 base64 还原成位图。为空或解不出来返回 null。</summary>
        public static BitmapSource DecodeLogo(string base64)
        {
            try
            {
                // Blank input, malformed base64 and undecodable image data all end in null, so
                // callers only need a null check.
                if (string.IsNullOrWhiteSpace(base64)) return null;
                using (var ms = new MemoryStream(Convert.FromBase64String(base64)))
                // OnLoad：同 <see cref="LoadLogoFile"/> 的理由 —— 读完就关流。
                return BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            catch { return null; }
        }

        /// <summary>按 base64 长度估算原始体积（KB）。</summary>
        public static double LogoKb(string base64)
        {
            if (string.IsNullOrWhiteSpace(base64)) return 0;
            // Every 4 base64 characters carry 3 bytes, so 4096 characters give 3 KB. Padding
            // characters are counted too, so the figure can run slightly high.
            return base64.Length * 3.0 / 4.0 / 1024.0;
        }

        /// <summary>读不全时给一句话说清；读得全返回空串。弹窗提示行用它。</summary>
        public static string DescribeReadError()
        {
            // Reads the shared LastReadError, so it reflects whichever of Load, LoadStandalone or
            // SaveStandalone last noted a reason.
            if (string.IsNullOrEmpty(LastReadError)) return "";
            return $"表头读取有问题：{LastReadError}（已按空白处理，重新填一次并保存即可修复）";
        }

        // ----------------------- (de)serialize -----------------------
        //
        // 第一条是版本戳，后面每条都以 K / N / L 开头、用 | 分隔：
        //
        //   K|公司名|公司名值
        //   K|客户名|客户名值
        //   ...（其余键同理）
        //   N|3            ← logo 总块数（没 logo 就没有这一条）
        //   L|0|块0的base64
        //   L|1|块1的base64
        //
        // key 和 value 里的 % | \r \n 转义成 %25 / %7C / %0D / %0A —— 见 Esc/Unesc。

        private static ResultBuffer BuildBuffer(BomHeaderData h)
        {
            // The version stamp has to be the first value, because Load checks vals[0] against
            // HeadLine before handing the array to Parse.
            var list = new List<TypedValue> { new TypedValue((int)DxfCode.ExtendedDataAsciiString, HeadLine) };
            // These key labels must match the case labels in Parse exactly; a value written under
            // one spelling is ignored when read under another.
            list.Add(Kv("公司名", h.CompanyName));
            list.Add(Kv("客户名", h.CustomerName));
            list.Add(Kv("设计师", h.Designer));
            list.Add(Kv("绘图员", h.Drafter));
            list.Add(Kv("产品名", h.ProductName));
            list.Add(Kv("产品编号", h.ProductCode));
            list.Add(Kv("产品系列", h.ProductSeries));

            string b64 = h.LogoBase64 ?? "";
            if (b64.Length > 0)
            {
                // Ceiling division: 450 base64 characters give (450 + 199) / 200 = 3 chunks, of
                // 200, 200 and 50 characters.
                int total = (b64.Length + LogoChunk - 1) / LogoChunk;
                list.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "N|" + total.ToString(CultureInfo.InvariantCulture)));
                for (int i = 0; i < total; i++)
                {
                    // The last chunk takes only what is left, so Substring never runs past the
                    // end.
                    string part = b64.Substring(i * LogoChunk, Math.Min(LogoChunk, b64.Length - i * LogoChunk));
                    // Base64 contains no |, so the chunk text needs no escaping.
                    list.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "L|" + i.ToString(CultureInfo.InvariantCulture) + "|" + part));
                }
            }
            return new ResultBuffer(list.ToArray());
        }

        /// <summary>
        /// Both key and value are escaped, so a | or line break inside a value cannot split the
        /// record into extra fields.
        /// </summary>
        private static TypedValue Kv(string key, string val)
            => new TypedValue((int)DxfCode.ExtendedDataAsciiString, "K|" + Esc(key) + "|" + Esc(val));

        private static BomHeaderData Parse(TypedValue[] vals)
        {
            var h = new BomHeaderData();
            // Keyed by chunk index; a repeated index keeps the last value read.
            var chunks = new SortedDictionary<int, string>();
            // -1 means no N record was seen; it only feeds the completeness warning below.
            int total = -1;
            string head = "";

            foreach (var tv in vals)
            {
                // Values with another type code, or values that are not strings, are skipped
                // rather than rejected.
                if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString || !(tv.Value is string s)) continue;
                string[] f = s.Split('|');
                // A value with no | is taken as the version line. Only the first such value is
                // kept, and later ones are passed over.
                if (f.Length == 1) { if (head.Length == 0) head = f[0]; continue; }
                switch (f[0])
                {
                    case "K" when f.Length >= 3:
                    {
                        // Fields after the key are rejoined with |, and Unesc then restores the
                        // escaped characters. Unknown keys fall through the inner switch and are
                        // ignored, and a repeated key keeps the last value.
                        string k = Unesc(f[1]), v = Unesc(string.Join("|", f, 2, f.Length - 2));
                        switch (k)
                        {
                            case "公司名": h.CompanyName = v; break;
                            case "客户名": h.CustomerName = v; break;
                            case "设计师": h.Designer = v; break;
                            case "绘图员": h.Drafter = v; break;
                            case "产品名": h.ProductName = v; break;
                            case "产品编号": h.ProductCode = v; break;
                            case "产品系列": h.ProductSeries = v; break;
                        }
                        break;
                    }
                    case "N" when f.Length >= 2:
                        // A non-numeric count is ignored, and total keeps its previous value.
                        if (int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) total = n;
                        break;
                    case "L" when f.Length >= 3:
                        if (int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                            chunks[i] = string.Join("|", f, 2, f.Length - 2);
                        break;
                }
            }

            if (chunks.Count > 0)
            {
                var sb = new StringBuilder();
                // Appends chunks starting at index 0 and stops at the first missing index, so with
                // chunks 0, 1 and 3 only 0 and 1 are joined.
                for (int i = 0; i < chunks.Count + 8; i++)
                {
                    if (!chunks.TryGetValue(i, out string part)) break;
                    sb.Append(part);
                }
                h.LogoBase64 = sb.ToString();

                // Compares the number of stored chunks, not the joined run, against the declared
                // total. The logo assembled so far is kept either way.
                if (total > 0 && chunks.Count < total)
                    NoteReadError($"logo 分块不完整：声明 {total} 块，实际读到 {chunks.Count} 块");
            }
            return h;
        }

        // 只转义会破坏分隔符的字符；不引入外部转义格式，读起来一眼看得明白。
        private static string Esc(string s)
        {
            if (s == null) return "";
            // % is replaced first so the %XX sequences produced by the later replacements are not
            // escaped again; for example, "a|b" becomes "a%7Cb".
            return s.Replace("%", "%25").Replace("|", "%7C").Replace("\r", "%0D").Replace("\n", "%0A");
        }
        private static string Unesc(string s)
        {
            if (s == null) return "";
            // Runs in reverse order with %25 last, so a literal "%7C" in a value, stored as
            // "%257C", comes back as "%7C" rather than "|".
            return s.Replace("%0A", "\n").Replace("%0D", "\r").Replace("%7C", "|").Replace("%25", "%");
        }
    }
}
