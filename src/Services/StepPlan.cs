/*
 * Stores an assembly step plan as text lines in one Xrecord of a drawing's named objects
 * dictionary, and edits that plan in memory. Load reads the Xrecord, accepts any of seven version
 * headers and passes the lines to Parse, which rebuilds one StepRow per "S" line. Save goes the
 * other way through BuildBuffer and always writes the newest header. The editing methods change
 * only the StepPlanData passed in, so a caller must follow them with Save inside its own
 * transaction or with SaveStandalone. Read and write failures are recorded in the shared static
 * LastReadError, which Describe checks before it lists any rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace Peltaren.Services
{
    // 【StepPlan · 装配步骤编排表（存在 DWG 里）】
    //
    // 【存储】NamedObjectsDictionary 下一个 Xrecord，键 "LORVITOR_STEPPLAN"。
    //   · 图里没有这个键 → 返回空表，不报错（还没编排过）。
    //   · 头行不匹配 → 记下原因，照样按行解析。
    //
    // 本表只存相对量（毫米量 / 角度 / 板件编号），不存任何世界坐标。
    //
    // 【格式】
    //   #AJUNSTEPPLAN|7                              ← 版本头写在第一格 1000
    //   S|序号|板件编号,…,板件编号|备注|SepMm|GapYMm|LeadYMm|TagGapYMm|DashMm|SpanMm|RotZDeg|RotXDeg|RotYDeg|K@P,K@P
    //     备注：`%` → `%25`、`|` → `%7C`、回车换行 → `%0D`/`%0A`。
    //     SepMm/GapYMm/LeadYMm/TagGapYMm/DashMm/SpanMm = 间距参数；**0 = 本步没单独设，沿用全局**。
    //     旧格式缺的列读成 0。
    //     RotZDeg/RotXDeg/RotYDeg = 本步的三个转角。
    //     K@P = 某板件编号钉住的滑轨句柄。
    public static class StepPlan
    {
        /// <summary>
        /// Load and Save both look for the Xrecord under this dictionary key; a plan stored under
        /// any other key would not be found.
        /// </summary>
        public const string Key         = "LORVITOR_STEPPLAN";
        /// <summary>
        /// Save writes only this header. Load accepts it and the six older ones, and parses all of
        /// them with the same column-by-column reader.
        /// </summary>
        public const string HeadLine    = "#AJUNSTEPPLAN|7";
        public const string HeadLineV6  = "#AJUNSTEPPLAN|6";
        public const string HeadLineV5  = "#AJUNSTEPPLAN|5";
        public const string HeadLineV4  = "#AJUNSTEPPLAN|4";
        public const string HeadLineV3  = "#AJUNSTEPPLAN|3";
        public const string HeadLineV2  = "#AJUNSTEPPLAN|2";
        public const string HeadLineV1  = "#AJUNSTEPPLAN|1";

        /// <summary>
        /// Parse keeps only lines whose first field equals this tag exactly.
        /// </summary>
        private const string RowTag = "S";   // 行标签

        // ──── 最近一次读取的失败说明（空 = 读得正常）──────────────────
        // 用来区分「真的没编排」和「表在但读丢了」。
        public static string LastReadError = "";

        public static void ClearReadError()
        {
            LastReadError = "";
        }

        /// <summary>
        /// Only the first reason is kept: once LastReadError is set, later calls leave it alone
        /// until ClearReadError runs, so the message names the earliest failure of the operation.
        /// </summary>
        private static void NoteReadError(string why)
        {
            if (string.IsNullOrEmpty(LastReadError))
            {
                LastReadError = why;
            }
        }

        // 读不出时**一律返回一张空表**（绝不返回 null），调用端不用判空就能用；
        // 但**留下原因**，在「编排表状态」里叫出来，绝不装成功。
        public static StepPlanData Load(Database db, Transaction tr)
        {
            // Clearing first stops an error from an earlier read or write from being reported
            // against this one.
            ClearReadError();
            if (db == null || tr == null)
            {
                NoteReadError("没有数据库或事务");
                return new StepPlanData();
            }
            try
            {
                DBDictionary nod = (DBDictionary)tr.GetObject(
                    db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (nod == null)
                {
                    NoteReadError("NamedObjectsDictionary 打不开");
                    return new StepPlanData();
                }
                // This is the one empty result that leaves LastReadError empty, which is how
                // Describe tells "never planned" apart from "failed to read".
                if (!nod.Contains(Key))
                {
                    return new StepPlanData();   // 还没编排过——**没报错**
                }
                // The `as` cast turns an object of another type stored under the same key into
                // null, which the next check handles, instead of throwing.
                Xrecord xr = tr.GetObject(nod.GetAt(Key), OpenMode.ForRead, false) as Xrecord;
                if (xr == null)
                {
                    NoteReadError("LORVITOR_STEPPLAN 不是 Xrecord（可能被别的插件占了同名键）");
                    return new StepPlanData();
                }
                if (xr.Data == null)
                {
                    NoteReadError("LORVITOR_STEPPLAN 的 Data 为空");
                    return new StepPlanData();
                }
                TypedValue[] vals = xr.Data.AsArray();
                if (vals.Length == 0)
                {
                    NoteReadError("LORVITOR_STEPPLAN 里没有任何记录");
                    return new StepPlanData();
                }
                // A first value that is not a string becomes "", which then fails the header
                // check.
                string head = vals[0].Value as string ?? "";
                // A header mismatch only records the reason; the lines are still parsed by their
                // "S" tag. The returned plan can therefore hold rows while LastReadError is set,
                // and Describe then shows the failure instead of the rows.
                if (!string.Equals(head, HeadLine, StringComparison.Ordinal)
                    && !string.Equals(head, HeadLineV6, StringComparison.Ordinal)
                    && !string.Equals(head, HeadLineV5, StringComparison.Ordinal)
                    && !string.Equals(head, HeadLineV4, StringComparison.Ordinal)
                    && !string.Equals(head, HeadLineV3, StringComparison.Ordinal)
                    && !string.Equals(head, HeadLineV2, StringComparison.Ordinal)
                    && !string.Equals(head, HeadLineV1, StringComparison.Ordinal))
                {
                    NoteReadError("版本头不符：读到「" + head + "」，期望「#AJUNSTEPPLAN|7」");
                }
                // Parse skips index 0, the header, and starts from the first row.
                return Parse(vals);
            }
            catch (Exception ex)
            {
                // Any exception inside the read becomes an empty plan plus the message, so Load
                // never throws and never returns null to its callers.
                NoteReadError("读取异常：" + ex.Message);
                return new StepPlanData();
            }
        }

        /// <summary>
        /// Writes into the caller's transaction, so nothing reaches the drawing until that
        /// transaction commits. Null arguments make it return without doing anything and without
        /// reporting.
        /// </summary>
        public static void Save(Database db, Transaction tr, StepPlanData d)
        {
            if (db == null || tr == null || d == null)
            {
                return;
            }
            DBDictionary nod = (DBDictionary)tr.GetObject(
                db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            if (nod == null)
            {
                return;
            }
            // The whole plan is rebuilt into one buffer on every save; single rows are never
            // updated on their own.
            ResultBuffer buf = BuildBuffer(d);
            if (nod.Contains(Key))
            {
                Xrecord existing =
                    tr.GetObject(nod.GetAt(Key), OpenMode.ForWrite, false) as Xrecord;
                // Only a live Xrecord under the key is reused, by replacing its Data. Anything
                // else under the key, or an erased record, falls through to SetAt, which points
                // the key at a fresh Xrecord.
                if (existing != null && !existing.IsErased)
                {
                    existing.Data = buf;
                    return;
                }
            }
            Xrecord xr = new Xrecord();
            xr.Data = buf;
            nod.SetAt(Key, xr);
            // A new object added with SetAt must also be registered with the transaction so that
            // it is kept when the transaction commits.
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        // ──── 自开事务 ────
        public static StepPlanData LoadStandalone(Database db)
        {
            if (db == null)
            {
                NoteReadError("没有数据库");
                return new StepPlanData();
            }
            try
            {
                // The lock is taken before the transaction and, because of how the using blocks
                // nest, released after the transaction is disposed.
                using (IDisposable lk = TryLock())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    StepPlanData d = Load(db, tr);
                    // Load already catches its own exceptions, so the catch below mostly sees
                    // failures from locking, starting or committing the transaction.
                    tr.Commit();
                    return d;
                }
            }
            catch (Exception ex)
            {
                NoteReadError("自开事务读取失败：" + ex.Message);
                return new StepPlanData();
            }
        }

        /// <summary>
        /// Returns false on null input or when any exception escapes, with the message kept in
        /// LastReadError. True means Save and Commit both ran without throwing.
        /// </summary>
        public static bool SaveStandalone(Database db, StepPlanData d)
        {
            if (db == null || d == null)
            {
                return false;
            }
            // LastReadError also serves as the write-error slot, so it is cleared here so that
            // Describe reflects this save.
            ClearReadError();
            try
            {
                using (IDisposable lk = TryLock())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Save(db, tr, d);
                    tr.Commit();
                    return true;
                }
            }
            catch (Exception ex)
            {
                NoteReadError("自开事务写入失败：" + ex.Message);
                return false;
            }
        }

        // 有活动文档就锁上；拿不到就不锁继续。
        private static IDisposable TryLock()
        {
            try
            {
                // The lock is taken on whichever document is active; it is not looked up from the
                // database the caller passed.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    return doc.LockDocument();
                }
            }
            catch
            {
                // 文档锁不可用时仍走无锁路径
            }
            // Returning a do-nothing disposable keeps the callers' using blocks the same whether
            // or not a lock was obtained.
            return new NoopLock();
        }

        private sealed class NoopLock : IDisposable
        {
            public void Dispose()
            {
            }
        }

        // ──── 编排器录入（纯内存，调用方负责存盘）────
        //
        // keys：板件编号（可多个）。返回这一步的序号；没有有效编号返回 0。

        public static int AddStep(StepPlanData d, IEnumerable<string> keys, string note)
        {
            if (d == null)
            {
                return 0;
            }
            // Keys are trimmed and blanks are dropped, but duplicates stay in the row; JoinKeys
            // removes them when the plan is saved.
            StepRow row = new StepRow();
            if (keys != null)
            {
                foreach (string k in keys)
                {
                    string t = (k ?? "").Trim();
                    if (t.Length > 0)
                    {
                        row.Keys.Add(t);
                    }
                }
            }
            // A step with no usable key is never added, and 0 tells the caller that nothing
            // changed.
            if (row.Keys.Count == 0)
            {
                return 0;
            }
            row.Note = note ?? "";
            // The number comes from d.NextNo, and the row is appended at the end of the list
            // without sorting.
            row.No = d.NextNo;
            d.Steps.Add(row);
            return row.No;
        }

        // 按指定步号补一行，之后按步号排序。
        // 返回 1=补了一行，0=no 已有 / no<=0 / keys 全空
        public static int EnsureRowAt(StepPlanData d, int no, IEnumerable<string> keys, string note)
        {
            if (d == null || no <= 0)
            {
                return 0;
            }
            // An existing step with this number wins: nothing is replaced and 0 is returned.
            if (d.Find(no) != null)
            {
                return 0;
            }
            StepRow row = new StepRow();
            if (keys != null)
            {
                foreach (string k in keys)
                {
                    string t = (k ?? "").Trim();
                    if (t.Length > 0)
                    {
                        row.Keys.Add(t);
                    }
                }
            }
            if (row.Keys.Count == 0)
            {
                return 0;
            }
            row.Note = note ?? "";
            row.No = no;
            d.Steps.Add(row);
            // Sorting restores ascending order but nothing is renumbered, so gaps stay. For
            // example, with steps 1, 2, 5, EnsureRowAt(d, 3, …) gives 1, 2, 3, 5.
            d.Steps.Sort((a, b) => a.No.CompareTo(b.No));
            return 1;
        }

        // ──── 中间插入一步 ────
        //
        // 在 atPos（1 起）插入新行，后面的步顺延，整表按列表顺序从 1 重编。
        // 返回 旧步号 → 新步号 的映射（新插入的行不在其中）；
        // d 为 null 时返回 null。landedPos 输出插入后的落位（1 起）。
        public static System.Collections.Generic.Dictionary<int, int> InsertStep(
            StepPlanData d,
            int atPos,
            System.Collections.Generic.IEnumerable<string> keys,
            string note,
            out int landedPos)
        {
            landedPos = 0;
            if (d == null)
            {
                return null;
            }
            // Unlike AddStep and EnsureRowAt, this method does not require keys: an empty or
            // all-blank list still inserts a row with no keys.
            StepRow row = new StepRow();
            if (keys != null)
            {
                foreach (string k in keys)
                {
                    string t = (k ?? "").Trim();
                    if (t.Length > 0)
                    {
                        row.Keys.Add(t);
                    }
                }
            }
            row.Note = note ?? "";
            // Ordered returns a sorted copy without null entries, but it holds the same row
            // objects, so Renumber below changes those rows directly.
            List<StepRow> ord = Ordered(d);
            // Positions are clamped rather than rejected. With three steps, atPos 0 becomes 1 and
            // atPos 9 becomes 4, which is an append.
            if (atPos < 1)
            {
                atPos = 1;
            }
            if (atPos > ord.Count + 1)
            {
                atPos = ord.Count + 1;
            }
            // 记每行的「重编前步号」
            Dictionary<StepRow, int> rawNo = new Dictionary<StepRow, int>();
            foreach (StepRow sr in ord)
            {
                rawNo[sr] = sr.No;
            }
            // Subtracting one turns the 1-based position into a list index, so atPos N+1 appends.
            ord.Insert(atPos - 1, row);
            // Renumbering also closes gaps. For example, steps 1, 2, 4 with an insert at position
            // 2 become 1, new, 3, 4, and the returned map is {1→1, 2→3, 4→4}.
            Renumber(ord);
            // The new list replaces d.Steps, which also drops any null entries the old list held.
            d.Steps = ord;
            landedPos = atPos;
            Dictionary<int, int> map = new Dictionary<int, int>();
            foreach (StepRow sr in ord)
            {
                int oldNo;
                // The inserted row was never captured, so TryGetValue skips it and it stays out of
                // the map.
                if (rawNo.TryGetValue(sr, out oldNo))
                {
                    map[oldNo] = sr.No;
                }
            }
            return map;
        }

        // ──── 挪位 ────
        // fromNo 所在步移到 toNo（都是 1 起）。其余各步保持相对先后不变
        // ，序号整体重编成 1..N。
        //
        // 返回 旧步号 → 新步号 的映射；没动时返回 null。
        public static System.Collections.Generic.Dictionary<int, int> MoveStep(
            StepPlanData d, int fromNo, int toNo)
        {
            if (d == null)
            {
                return null;
            }
            List<StepRow> ord = Ordered(d);
            if (ord.Count == 0)
            {
                return null;
            }
            // fromNo is checked and used as a position in the sorted list, not looked up as a step
            // number. With steps 1, 3, 5, fromNo 3 picks the row numbered 5.
            if (fromNo < 1 || fromNo > ord.Count)
            {
                return null;
            }
            // toNo is clamped into 1..N instead of being rejected. Any valid fromNo yields a map,
            // even when fromNo equals toNo.
            if (toNo < 1)
            {
                toNo = 1;
            }
            if (toNo > ord.Count)
            {
                toNo = ord.Count;
            }
            Dictionary<StepRow, int> rawNo = new Dictionary<StepRow, int>();
            foreach (StepRow sr in ord)
            {
                rawNo[sr] = sr.No;
            }
            StepRow mv = ord[fromNo - 1];
            ord.RemoveAt(fromNo - 1);
            // The row is removed first, so toNo indexes the shortened list. For example, with four
            // steps, MoveStep(d, 1, 3) gives the order 2, 3, 1, 4 and the map {2→1, 3→2, 1→3,
            // 4→4}.
            ord.Insert(toNo - 1, mv);
            Renumber(ord);
            d.Steps = ord;
            Dictionary<int, int> map = new Dictionary<int, int>();
            foreach (StepRow sr in ord)
            {
                // Every row in ord was captured above, so this indexer cannot miss.
                map[rawNo[sr]] = sr.No;
            }
            return map;
        }

        // 把图纸里识别到的「第N步」批量并入表。
        // drawingKeysText：图号 → 该步板件编号。
        // 只补表里没有的图号，**不覆盖既有行的 Keys**；按图号顺序插入。
        // 返回：本次新增的行数。skippedNoKeys：没有板件编号而跳过的图号数。
        public static int UnionDrawingSteps(
            StepPlanData d,
            System.Collections.Generic.IDictionary<int, System.Collections.Generic.List<string>> drawingKeysText,
            out int skippedNoKeys)
        {
            skippedNoKeys = 0;
            if (d == null || drawingKeysText == null || drawingKeysText.Count == 0)
            {
                return 0;
            }
            // The existing numbers are read once, before any insert, and they only decide which
            // drawing numbers count as missing.
            HashSet<int> existing = new HashSet<int>();
            foreach (StepRow sr in d.Steps)
            {
                if (sr != null)
                {
                    existing.Add(sr.No);
                }
            }
            List<int> missing = new List<int>();
            foreach (KeyValuePair<int, System.Collections.Generic.List<string>> kv in drawingKeysText)
            {
                if (!existing.Contains(kv.Key))
                {
                    missing.Add(kv.Key);
                }
            }
            // Missing numbers are handled in ascending order, so each lower step is already in
            // place before the next position is counted.
            missing.Sort();
            int added = 0;
            foreach (int no in missing)
            {
                List<string> keys;
                // A drawing number whose key list is missing or empty counts in skippedNoKeys and
                // not in the returned count.
                if (!drawingKeysText.TryGetValue(no, out keys) || keys == null || keys.Count == 0)
                {
                    skippedNoKeys++;  // 没有板件编号——跳过
                    continue;
                }
                // The position is the number of rows numbered below the drawing number, plus one,
                // counted on the table as the previous insert left it. For example, with table {2,
                // 5} and drawing steps {1, 3}, step 1 goes to position 1 (the table becomes 1, 2,
                // 3). Step 3 then has two rows below it, lands at position 3, and pushes the old 5
                // to 4.
                int at = 1;
                foreach (StepRow sr in d.Steps)
                {
                    if (sr != null && sr.No < no)
                    {
                        at++;
                    }
                }
                int landed;
                // The old-to-new map from InsertStep is discarded here, so callers are not told
                // how existing rows were renumbered.
                InsertStep(d, at, keys, "", out landed);
                added++;
            }
            return added;
        }

        // 按步号顺序的副本（不改 d.Steps）
        private static List<StepRow> Ordered(StepPlanData d)
        {
            List<StepRow> r = new List<StepRow>();
            foreach (StepRow sr in d.Steps)
            {
                if (sr != null)
                {
                    r.Add(sr);
                }
            }
            // The sort compares No only, so List.Sort gives no fixed relative order between rows
            // that share a number.
            r.Sort((a, b) => a.No.CompareTo(b.No));
            return r;
        }

        /// <summary>
        /// Overwrites each row's No with its list position plus one; callers capture the old
        /// numbers beforehand when they need a map.
        /// </summary>
        private static void Renumber(List<StepRow> ord)
        {
            for (int i = 0; i < ord.Count; i++)
            {
                ord[i].No = i + 1;
            }
        }

        /// <summary>
        /// Matches by step number rather than by position, unlike MoveStep, and leaves any
        /// re-ordering or renumbering of the remaining rows to d.Normalize.
        /// </summary>
        public static bool RemoveStep(StepPlanData d, int no)
        {
            if (d == null)
            {
                return false;
            }
            int idx = -1;
            for (int i = 0; i < d.Steps.Count; i++)
            {
                if (d.Steps[i].No == no)
                {
                    idx = i;
                    break;
                }
            }
            if (idx < 0)
            {
                return false;
            }
            d.Steps.RemoveAt(idx);
            // 摘掉后整表规整
            d.Normalize();
            return true;
        }

        // 删掉最后一步，整体从 1 重编；空表返回 false。
        public static bool RemoveLastStep(StepPlanData d)
        {
            if (d == null)
            {
                return false;
            }
            // The last step is the one with the highest number, found through the sorted copy, and
            // the remaining rows are renumbered 1..N right here.
            List<StepRow> ord = Ordered(d);
            if (ord.Count == 0)
            {
                return false;
            }
            ord.RemoveAt(ord.Count - 1);
            Renumber(ord);
            d.Steps = ord;
            return true;
        }

        // 改一步的板件编号清单（覆盖原有整组；至少 1 个）
        // ★ 同步修剪该步的 Pin 清单（钉的键消失 → 该键钉作废）
        public static bool ReplaceKeys(StepPlanData d, int no, IEnumerable<string> keys)
        {
            if (d == null)
            {
                return false;
            }
            StepRow row = d.Find(no);
            if (row == null)
            {
                return false;
            }
            List<string> clean = new List<string>();
            if (keys != null)
            {
                foreach (string k in keys)
                {
                    string t = (k ?? "").Trim();
                    if (t.Length > 0)
                    {
                        clean.Add(t);
                    }
                }
            }
            // An all-blank list is refused and the row keeps its old keys and pins, so this method
            // never leaves a step without keys.
            if (clean.Count == 0)
            {
                return false;
            }
            row.Keys = clean;
            // 已有钉里仍在 Keys 的保留，多出来的丢了
            if (row.Pins != null && row.Pins.Count > 0)
            {
                Dictionary<string, List<string>> fix =
                    new Dictionary<string, List<string>>();
                foreach (string k in clean)
                {
                    List<string> pl;
                    if (row.Pins.TryGetValue(k, out pl) && pl != null && pl.Count > 0)
                    {
                        fix[k] = new List<string>(pl);
                    }
                }
                row.Pins = fix;
            }
            return true;
        }

        // 设置某键钉哪些滑轨句柄（去重）。
        // handles 为空 = 去掉该键的钉。找不到步号或键为空返回 false
        public static bool SetPins(StepPlanData d, int no, string key, IEnumerable<string> handles)
        {
            if (d == null)
            {
                return false;
            }
            StepRow row = d.Find(no);
            if (row == null)
            {
                return false;
            }
            // The key is trimmed but not checked against row.Keys, so a pin can be set for a key
            // the step does not list.
            string k = (key ?? "").Trim();
            if (k.Length == 0)
            {
                return false;
            }
            if (row.Pins == null)
            {
                row.Pins = new Dictionary<string, List<string>>();
            }
            List<string> clean = new List<string>();
            if (handles != null)
            {
                foreach (string h in handles)
                {
                    string t = (h ?? "").Trim();
                    // Handles are trimmed, blanks are dropped and duplicates are removed with
                    // order kept; for example "2F", " 2F ", "" gives just 2F.
                    if (t.Length > 0 && !clean.Contains(t))
                    {
                        clean.Add(t);
                    }
                }
            }
            // Removing an absent key does nothing, so clearing pins still returns true once the
            // step and key are valid.
            if (clean.Count == 0)
            {
                row.Pins.Remove(k);
            }
            else
            {
                row.Pins[k] = clean;
            }
            return true;
        }

        // 单格参数补齐（0 = 沿用全局）
        // 找不到步号返回 false
        public static bool SetOverrides(StepPlanData d, int no,
            double sep, double gapY, double leadY, double tagGap, double dash, double span)
        {
            if (d == null)
            {
                return false;
            }
            StepRow row = d.Find(no);
            if (row == null)
            {
                return false;
            }
            // Each value passes through SanitizeOverride, so a sep of -5 or NaN is stored as 0,
            // meaning the global value applies.
            row.SepMm = SanitizeOverride(sep);
            row.GapYMm = SanitizeOverride(gapY);
            row.LeadYMm = SanitizeOverride(leadY);
            row.TagGapYMm = SanitizeOverride(tagGap);
            row.DashMm = SanitizeOverride(dash);
            row.SpanMm = SanitizeOverride(span);
            return true;
        }

        // 单格转角：RotZDeg / RotXDeg / RotYDeg，值经 NormDeg 归一；
        // 找不到步号返回 false
        public static bool SetRot(StepPlanData d, int no, double rz, double rx, double ry)
        {
            if (d == null)
            {
                return false;
            }
            StepRow row = d.Find(no);
            if (row == null)
            {
                return false;
            }
            // Angles are normalised on the way in. ParseDeg does not normalise, so a loaded value
            // such as 450 stays 450 until it is set again here.
            row.RotZDeg = NormDeg(rz);
            row.RotXDeg = NormDeg(rx);
            row.RotYDeg = NormDeg(ry);
            return true;
        }

        // 角度统一归到 [0, 360)，并把 360 吸回 0。
        public static double NormDeg(double v)
        {
            // NaN and infinity map to 0 instead of propagating into the stored angles.
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                return 0;
            }
            // C# % keeps the sign of the dividend, hence the correction below. For example, -90 %
            // 360 is -90, and adding 360 gives 270; 725 gives 5.
            double n = v % 360.0;
            if (n < 0)
            {
                n += 360.0;
            }
            // The tolerance catches values that land just below 360 after the correction. For
            // example, -1e-12 becomes 359.999999999999 and is returned as 0.
            if (Math.Abs(n) < 1e-9 || Math.Abs(n - 360.0) < 1e-9)
            {
                return 0;
            }
            return n;
        }

        // ──── 序列化 ────

        // 版本头 + 每步一行
        private static ResultBuffer BuildBuffer(StepPlanData d)
        {
            List<TypedValue> list = new List<TypedValue>();
            // The header always carries version 7, so saving a plan that was loaded under an older
            // header upgrades it.
            list.Add(new TypedValue((int)DxfCode.Text, HeadLine));
            // Rows are written in list order, not sorted; Parse sorts them on load.
            foreach (StepRow row in d.Steps)
            {
                if (row == null)
                {
                    continue;
                }
                // Each row becomes 14 fields. The note is escaped and keys and pins are stripped
                // of '|', so the field count survives. Example:
                // "S|2|A1,B3|left|0|12.5|0|0|0|0|90|0|0|A1@2F".
                string s = RowTag + "|"
                    + row.No.ToString(CultureInfo.InvariantCulture) + "|"
                    + JoinKeys(row.Keys) + "|"
                    + Esc(row.Note) + "|"
                    + Mm(row.SepMm) + "|"
                    + Mm(row.GapYMm) + "|"
                    + Mm(row.LeadYMm) + "|"
                    + Mm(row.TagGapYMm) + "|"
                    + Mm(row.DashMm) + "|"
                    + Mm(row.SpanMm) + "|"
                    + Deg(row.RotZDeg) + "|"
                    + Deg(row.RotXDeg) + "|"
                    + Deg(row.RotYDeg) + "|"
                    + JoinPins(row.Pins);
                list.Add(new TypedValue((int)DxfCode.Text, s));
            }
            return new ResultBuffer(list.ToArray());
        }

        private static StepPlanData Parse(TypedValue[] vals)
        {
            StepPlanData d = new StepPlanData();
            if (vals == null)
            {
                return d;
            }
            // Index 0 holds the header and is skipped.
            for (int i = 1; i < vals.Length; i++)
            {
                string line = vals[i].Value as string ?? "";
                if (line.Length == 0)
                {
                    continue;
                }
                // Splitting on '|' works only because Esc, JoinKeys and JoinPins keep '|' out of
                // every field.
                string[] p = line.Split('|');
                if (p.Length < 2 || p[0] != RowTag)
                {
                    continue;   // 没认出来 → 跳过该行
                }
                int no;
                // A row whose number is not a positive integer is dropped entirely.
                if (!int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out no)
                    || no <= 0)
                {
                    continue;
                }
                StepRow row = new StepRow();
                row.No = no;
                // Each column is read only if present, so a shorter row from an older version
                // keeps the StepRow defaults for the columns it lacks.
                if (p.Length > 2)
                {
                    row.Keys = SplitKeys(p[2]);
                }
                if (p.Length > 3)
                {
                    row.Note = Unesc(p[3]);
                }
                if (p.Length > 4)
                {
                    row.SepMm = ParseMm(p[4]);
                }
                if (p.Length > 5)
                {
                    row.GapYMm = ParseMm(p[5]);
                }
                if (p.Length > 6)
                {
                    row.LeadYMm = ParseMm(p[6]);
                }
                if (p.Length > 7)
                {
                    row.TagGapYMm = ParseMm(p[7]);
                }
                if (p.Length > 8)
                {
                    row.DashMm = ParseMm(p[8]);
                }
                if (p.Length > 9)
                {
                    row.SpanMm = ParseMm(p[9]);
                }
                if (p.Length > 10)
                {
                    row.RotZDeg = ParseDeg(p[10]);
                }
                if (p.Length > 11)
                {
                    row.RotXDeg = ParseDeg(p[11]);
                }
                if (p.Length > 12)
                {
                    row.RotYDeg = ParseDeg(p[12]);
                }
                if (p.Length > 13)
                {
                    row.Pins = SplitPins(p[13]);
                }
                d.Steps.Add(row);
            }
            // Rows that share a number are both kept. Sorting gives ascending order, but no fixed
            // order between such duplicates.
            d.Steps.Sort((a, b) => a.No.CompareTo(b.No));
            return d;
        }

        // 板件编号用 ',' 拼接
        private static string JoinKeys(List<string> keys)
        {
            List<string> outK = new List<string>();
            foreach (string k in keys)
            {
                string t = (k ?? "").Trim();
                if (t.Length == 0)
                {
                    continue;
                }
                // 逗号是分隔符，压成空格；同时去重（保序）
                t = t.Replace(",", " ").Replace("|", " ").Trim();
                if (t.Length == 0)
                {
                    continue;
                }
                // Duplicates are compared after cleaning, using exact, case-sensitive matching.
                if (!outK.Contains(t))
                {
                    outK.Add(t);
                }
            }
            // SplitKeys also splits on spaces and tabs, so a key containing a space, or a comma
            // turned into one above, reads back as separate keys. For example, "A,B" is written as
            // "A B" and loads as A and B.
            return string.Join(",", outK.ToArray());
        }

        private static List<string> SplitKeys(string s)
        {
            List<string> outK = new List<string>();
            if (string.IsNullOrEmpty(s))
            {
                return outK;
            }
            // Space and tab are separators as well as the comma, and empty pieces are removed, so
            // runs of separators never create empty keys.
            char[] seps = new char[] { ',', ' ', '\t' };
            string[] parts = s.Split(seps, StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in parts)
            {
                string t = p.Trim();
                if (t.Length > 0 && !outK.Contains(t))
                {
                    outK.Add(t);
                }
            }
            return outK;
        }

        // 钉清单写成 Key@Handle，逗号分隔；两段里的 @ , | 都压成空格。
        private static string JoinPins(Dictionary<string, List<string>> pins)
        {
            if (pins == null || pins.Count == 0)
            {
                return "";
            }
            // Each handle becomes its own Key@Handle item. For example, A1 with handles 2F and 30
            // gives "A1@2F,A1@30". An empty pin set writes an empty last field.
            List<string> outP = new List<string>();
            foreach (KeyValuePair<string, List<string>> kvp in pins)
            {
                string key = (kvp.Key ?? "").Trim();
                key = key.Replace("@", " ").Replace(",", " ").Replace("|", " ").Trim();
                if (key.Length == 0 || kvp.Value == null)
                {
                    continue;
                }
                foreach (string h in kvp.Value)
                {
                    string hh = (h ?? "").Trim();
                    hh = hh.Replace("@", " ").Replace(",", " ").Replace("|", " ").Trim();
                    if (hh.Length == 0)
                    {
                        continue;
                    }
                    string one = key + "@" + hh;
                    if (!outP.Contains(one))
                    {
                        outP.Add(one);
                    }
                }
            }
            return string.Join(",", outP.ToArray());
        }

        private static Dictionary<string, List<string>> SplitPins(string s)
        {
            Dictionary<string, List<string>> outP = new Dictionary<string, List<string>>();
            if (string.IsNullOrEmpty(s))
            {
                return outP;
            }
            string[] parts = s.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in parts)
            {
                string t = raw.Trim();
                // The pair is split at the first '@'. Items with no '@', or with '@' first or
                // last, are skipped. JoinPins removes '@' from both parts, so a written item has
                // exactly one.
                int at = t.IndexOf('@');
                if (at <= 0 || at >= t.Length - 1)
                {
                    continue;
                }
                string key = t.Substring(0, at).Trim();
                string h = t.Substring(at + 1).Trim();
                if (key.Length == 0 || h.Length == 0)
                {
                    continue;
                }
                List<string> lst;
                // Several items with the same key are collected into one list, with repeated
                // handles dropped.
                if (!outP.TryGetValue(key, out lst) || lst == null)
                {
                    lst = new List<string>();
                    outP[key] = lst;
                }
                if (!lst.Contains(h))
                {
                    lst.Add(h);
                }
            }
            return outP;
        }

        // 毫米量统一用这套格式落图（0 / 负 / 非数 = 沿用全局，落 0）
        private static string Mm(double v)
        {
            // Non-positive and non-finite values all collapse to "0", the marker for "no
            // override".
            if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0)
            {
                return "0";
            }
            // "0.###" keeps at most three decimals, so 12.34567 is stored as 12.346. A value of
            // 0.0004 is stored as 0, which reads back as "use the global value".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // 角度统一格式落图
        private static string Deg(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                return "0";
            }
            // Negative angles are written as they are, for example -90 as "-90"; only NaN and
            // infinity become 0.
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static double ParseMm(string s)
        {
            string t = (s ?? "").Trim();
            if (t.Length == 0)
            {
                return 0;
            }
            double v;
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                return 0;   // 没认出来 = 沿用全局
            }
            // The same sanitising as SetOverrides applies, so a stored negative value loads as 0.
            return SanitizeOverride(v);
        }

        private static double ParseDeg(string s)
        {
            string t = (s ?? "").Trim();
            if (t.Length == 0)
            {
                return 0;
            }
            double v;
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                return 0;   // 没认出来 = 0
            }
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                return 0;
            }
            return v;
        }

        // 单步参数：NaN / 负数 / 无穷 → 0 沿用全局
        public static double SanitizeOverride(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                return 0;
            }
            if (v <= 0)
            {
                return 0;   // 0/负 = 沿用全局
            }
            return v;
        }

        // 备注转义：% 先转（否则就把自己转义掉了），再转分隔符
        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            // Example: "50%|x" becomes "50%25%7Cx".
            return s.Replace("%", "%25")
                    .Replace("|", "%7C")
                    .Replace("\r", "%0D")
                    .Replace("\n", "%0A");
        }

        private static string Unesc(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            // Undoing %25 last keeps an escaped literal intact. An original "%7C" is stored as
            // "%257C", no earlier replacement matches inside it, and only the final step turns it
            // back into "%7C".
            return s.Replace("%0A", "\n")
                    .Replace("%0D", "\r")
                    .Replace("%7C", "|")
                    .Replace("%25", "%");
        }

        // ──────────────────────────────────────────────────────────
        // 供状态栏 / 日志用的概述
        // ──────────────────────────────────────────────────────────
        public static string Describe(StepPlanData d)
        {
            // LastReadError comes from the most recent load or save, not from d, so this should be
            // called right after the Load that produced d.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("════ 步骤编排表（存在图纸里，名 LORVITOR_STEPPLAN）════");
            // A recorded error takes precedence over d's contents: even a plan with rows is then
            // reported only as a failure.
            if (!string.IsNullOrEmpty(LastReadError))
            {
                // ——读失败和「没编排」必须分开说——
                sb.AppendLine("★ 读取失败：" + LastReadError);
                sb.AppendLine("  （LORVITOR_STEPPLAN 里可能没有记录，也可能被别的东西占了；本次按空表处理，没动它一个字节。）");
                sb.AppendLine("════════════════════════════════════════");
                return sb.ToString();
            }
            if (d == null || d.IsEmpty)
            {
                sb.AppendLine("表里现在是空的（还没编排过，这不算错误）。");
                sb.AppendLine("想编排：再跑一次本命令，子项填 -5。");
                sb.AppendLine("════════════════════════════════════════");
                return sb.ToString();
            }
            sb.AppendLine("共 " + d.Steps.Count.ToString() + " 步：");
            // Rows are listed in d.Steps order as stored, and a row with no keys shows a
            // placeholder instead.
            foreach (StepRow row in d.Steps)
            {
                string noteTxt = string.IsNullOrWhiteSpace(row.Note) ? "" : "   ★" + row.Note;
                string ov = row.HasOverrides ? "   [本步参数已单独设置]" : "";
                string keysTxt = row.Keys.Count > 0 ? row.KeysText : "（空位：还没配上板件编号）";
                sb.AppendLine("  第 " + row.No.ToString() + " 步：" + keysTxt + noteTxt + ov);
            }
            sb.AppendLine("★ 注意：这是「计划」，不是「已经做了」。图上真做出来的是 `第N步` 标记文字（两者按板件编号对账）。");
            sb.AppendLine("  想照表往下做：子项填 -6（回车 = 下一步，ESC = 停）。");
            sb.AppendLine("════════════════════════════════════════");
            return sb.ToString();
        }
    }
}
