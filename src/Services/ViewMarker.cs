/*
 * Stores a group of three-view drawings as text lines in one Xrecord of the named objects
 * dictionary, reads the group back, and checks it against the live drawing. Build turns picked
 * solids and view placements into a GroupSnap, Save writes it through BuildBuffer, and Load turns
 * it back into a GroupSnap through Parse. Both sides share the "|"-separated field layout, so a
 * field change must be made in both. Handles, block keys and bounding boxes tie the record back to
 * live entities. LastReadError is shared static state: ListGroups and Load append to it and
 * ClearReadError resets it, so Describe clears it before reading.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Generic;
using System.Globalization;

namespace Peltaren.Services
{
    /// <summary>
    /// 三视图底账的**存取层**。
    ///
    /// ## 存在哪儿
    ///
    /// **图纸级命名字典**里的一条 **Xrecord**，键为 `LORVITOR_3VIEWS|G<组号>`，`Data` 是一组 1000 的行。
    /// （一组三视图 = 组号 + 板列表 + 孔列表 + 视图列表，取出来再写回去，整条覆盖。）
    ///
    /// ## 视图记录
    ///
    /// 每张投影图记下自己的**视向 + 右/上单位向量 + 缩放 + 中心 + 偏移**，
    /// 世界坐标里的点就能按同一套规矩投到图上（见 ViewSnap.Project）。
    ///
    /// ## Handle
    ///
    /// 板件按记录里的 Handle（十六进制）用 `db.TryGetObjectId` 找回；找不回的照样列出原因。
    /// </summary>
    public static class ViewMarker
    {
        /// <summary>Xrecord 的键前缀（NOD 里全找这个前缀就能列出所有组）。</summary>
        public const string GroupKeyPrefix = "LORVITOR_3VIEWS|";

        /// <summary>**块内实体**的 XDATA 应用名。</summary>
        public const string BlockApp = "LORVITOR_VIEW";

        /// <summary>Xrecord 第一行的哨兵，读的时候靠它确认这确实是本工具写的。</summary>
        public const string HeadLine = "#LORVITOR3V|1";

        /// <summary>
        /// 清掉上一次读底账的错误说明——否则这一次的诊断会顶着**上一次失败的**「读底账出错了」报警。
        /// </summary>
        public static void ClearReadError()
        {
            LastReadError = "";
        }

        /// <summary>
        /// Appends rather than overwrites, so several failures within one Describe run are all
        /// kept, joined by "；". An empty reason is ignored, so it never adds a stray separator.
        /// </summary>
        private static void NoteReadError(string why)
        {
            if (string.IsNullOrEmpty(why)) return;
            LastReadError = LastReadError.Length == 0 ? why : LastReadError + "；" + why;
        }

        /// <summary>登记应用名 LORVITOR_VIEW（写块内实体的 XDATA 之前必须先登记）。</summary>
        public static void EnsureBlockRegApp(Database db, Transaction tr)
        {
            var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // The table is opened for read and upgraded only when the name is missing, so repeated
            // calls add the record at most once per database.
            if (!rat.Has(BlockApp))
            {
                rat.UpgradeOpen();
                var r = new RegAppTableRecord { Name = BlockApp };
                rat.Add(r);
                tr.AddNewlyCreatedDBObject(r, true);
            }
        }

        /// <summary>
        /// 把短键写进实体 XDATA 的 `LORVITOR_VIEW` 段。
        /// 删旧的 `LORVITOR_VIEW` 段后**整体重排**，别的应用的段原样保留。
        /// </summary>
        public static void MergeWriteBlockKey(Entity ent, string key)
        {
            if (ent == null) return;
            // Rebuilds the whole XDATA list. Entries of other applications are copied in order,
            // every entry in a LORVITOR_VIEW segment is dropped, and one fresh segment holding the
            // key is appended at the end.
            var lst = new List<TypedValue>();
            var rb0 = ent.XData;
            if (rb0 != null)
            {
                var ent2 = rb0.AsArray();
                bool skipping = false;
                for (int i = 0; i < ent2.Length; i++)
                {
                    // A registered-application name starts a new segment. Skipping stays on for
                    // every following value until the next application name, so the old key and
                    // any extra values in that segment are all removed.
                    if (ent2[i].TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                    {
                        skipping = string.Equals((string)ent2[i].Value, BlockApp, System.StringComparison.Ordinal);
                        if (skipping) continue;
                    }
                    if (!skipping) lst.Add(ent2[i]);
                }
            }
            lst.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, BlockApp));
            // A null key is written as an empty string, which ReadBlockKey then reports the same
            // way as a missing tag.
            lst.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, key ?? ""));
            ent.XData = new ResultBuffer(lst.ToArray());
        }

        /// <summary>
        /// 从实体的 XDATA 读 `LORVITOR_VIEW` 段里的短键；读不到或出错都返回空串。
        /// </summary>
        public static string ReadBlockKey(Entity ent)
        {
            try
            {
                // Returns the first ASCII string found after the LORVITOR_VIEW application name
                // and passes over other type codes in that segment. A cast failure lands in the
                // catch and yields an empty string.
                var rb = ent != null ? ent.XData : null;
                if (rb == null) return "";
                bool inApp = false;
                foreach (var tv in rb.AsArray())
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                        inApp = string.Equals((string)tv.Value, BlockApp, System.StringComparison.Ordinal);
                    else if (inApp && tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                        return ((string)tv.Value) ?? "";
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// 给本组每张视图的实体打上短键，方便按分组清理。
        /// 键 `"G组号|视图名"`。返回打上的实体数。
        /// </summary>
        public static int TagBlocks(Transaction tr, GroupSnap g)
        {
            int n = 0;
            foreach (var v in g.Views)
            {
                // For group 3 and a view named Top the key is "G3|Top"; CollectTaggedBlocks
                // matches on the "G3|" prefix of this form.
                string key = "G" + g.Group.ToString(CultureInfo.InvariantCulture) + "|" + v.Name;
                foreach (ObjectId id in v.Ids)
                {
                    try
                    {
                        // Entities are opened for write because their XDATA is replaced. Ids that
                        // fail to open, erased entities and non-entities are skipped without
                        // counting, so the return value can be smaller than the total number of
                        // ids.
                        var e = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                        if (e == null || e.IsErased) continue;
                        MergeWriteBlockKey(e, key);
                        n++;
                    }
                    catch { }
                }
            }
            return n;
        }

        // ================================================================ 写

        /// <summary>
        /// 把这一组写进图纸级 Xrecord。已存在就**覆盖**——重出一组三视图时旧的那条要清掉。
        /// </summary>
        public static void Save(Database db, Transaction tr, GroupSnap g)
        {
            if (db == null || g == null) return;
            // Group 3 is stored under "LORVITOR_3VIEWS|G3", the same form that Load and ListGroups
            // rebuild and parse.
            string key = GroupKeyPrefix + "G" + g.Group.ToString(CultureInfo.InvariantCulture);

            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            if (nod == null) return;

            var buf = BuildBuffer(g);

            // An existing live Xrecord is reused and only its Data is replaced, so the dictionary
            // entry keeps its object. When the entry is missing, erased or not an Xrecord, a new
            // Xrecord is set under the key instead.
            if (nod.Contains(key))
            {
                var old = tr.GetObject(nod.GetAt(key), OpenMode.ForWrite, false) as Xrecord;
                if (old != null && !old.IsErased)
                {
                    old.Data = buf;
                    return;
                }
            }

            var xr = new Xrecord { Data = buf };
            nod.SetAt(key, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        /// <summary>
        /// Line layout, with fields split on "|": G|group|created;
        /// B|handle|seq|name|material|edge|panel|spec|dx,dy,dz|min|max (11 fields);
        /// H|board|block|point|axis|dia|depth|through (8 fields);
        /// V|name|dir|right|up|scale|cx,cy|offx,offy (8 fields). Parse checks these counts. Numbers
        /// are rounded to four decimals by N. SlotX/SlotY, the view Ids and the hole-source
        /// counters are not written.
        /// </summary>
        private static ResultBuffer BuildBuffer(GroupSnap g)
        {
            var lst = new List<TypedValue>
            {
                new TypedValue(1000, HeadLine),
                new TypedValue(1000, "G|" + g.Group.ToString(CultureInfo.InvariantCulture) + "|" + F(g.Created)),
            };

            foreach (var b in g.Boards)
                lst.Add(new TypedValue(1000, Line("B",
                    F(b.Handle), F(b.Seq), F(b.Name), F(b.Material), F(b.EdgeBand), F(b.PanelCode), F(b.Spec),
                    N(b.Dx) + "," + N(b.Dy) + "," + N(b.Dz),
                    P3(b.Min), P3(b.Max))));

            // The hole's Board is written as a plain list index, and Parse resolves it against the
            // boards in the order they are read back.
            foreach (var h in g.Holes)
                lst.Add(new TypedValue(1000, Line("H",
                    h.Board.ToString(CultureInfo.InvariantCulture), F(h.Block),
                    P3(h.P), P3(h.Axis.X, h.Axis.Y, h.Axis.Z),
                    N(h.Dia), N(h.Depth), h.Through ? "1" : "0")));

            foreach (var v in g.Views)
                lst.Add(new TypedValue(1000, Line("V",
                    F(v.Name),
                    P3(v.Dir.X, v.Dir.Y, v.Dir.Z),
                    P3(v.Right.X, v.Right.Y, v.Right.Z),
                    P3(v.Up.X, v.Up.Y, v.Up.Z),
                    N(v.Scale),
                    N(v.Cx) + "," + N(v.Cy),
                    N(v.OffX) + "," + N(v.OffY))));

            return new ResultBuffer(lst.ToArray());
        }

        // ================================================================ 读

        /// <summary>本图纸里有几组（按组号升序）。</summary>
        public static List<int> ListGroups(Database db, Transaction tr)
        {
            var nos = new List<int>();
            try
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry e in nod)
                {
                    if (!e.Key.StartsWith(GroupKeyPrefix, System.StringComparison.Ordinal)) continue;
                    // After the prefix the rest is "G<number>". For "LORVITOR_3VIEWS|G12",
                    // TrimStart removes the G and 12 is parsed; keys whose remainder is not an
                    // integer are passed over silently.
                    if (int.TryParse(e.Key.Substring(GroupKeyPrefix.Length).TrimStart('G'),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) nos.Add(n);
                }
            }
            catch (System.Exception ex)
            {
                // An exception ends the scan, but the groups found so far are still sorted and
                // returned, with the reason recorded in LastReadError.
                NoteReadError("列组号失败（" + ex.GetType().Name + "：" + ex.Message + "）");
            }
            nos.Sort();
            return nos;
        }

        /// <summary>
        /// 读一组回来。**不认识的行直接跳过。**
        /// 没这一组、不是 Xrecord、内容为空或读出错都返回 null（出错的原因记进 LastReadError）。
        /// </summary>
        public static GroupSnap Load(Database db, Transaction tr, int groupNo)
        {
            try
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                string key = GroupKeyPrefix + "G" + groupNo.ToString(CultureInfo.InvariantCulture);
                // A missing key means the group does not exist, so it returns null without
                // recording an error. Only a wrong object type, empty data or an exception are
                // recorded.
                if (!nod.Contains(key)) return null;

                var xr = tr.GetObject(nod.GetAt(key), OpenMode.ForRead) as Xrecord;
                if (xr == null) { NoteReadError("G" + groupNo.ToString() + " 不是 Xrecord"); return null; }
                if (xr.Data == null) { NoteReadError("G" + groupNo.ToString() + " 的 Data 为空（记录在、内容空）"); return null; }

                return Parse(xr.Data.AsArray());
            }
            catch (System.Exception ex)
            {
                NoteReadError("读 G" + groupNo.ToString() + " 失败（" + ex.GetType().Name + "：" + ex.Message + "）");
                return null;
            }
        }

        /// <summary>
        /// Builds a GroupSnap from whatever lines it recognises and never throws on a bad field.
        /// Numbers go through D or TryParse and fall back to 0, points fall back to the origin and
        /// vectors to +Z.
        /// </summary>
        private static GroupSnap Parse(TypedValue[] vals)
        {
            var g = new GroupSnap();
            foreach (var tv in vals)
            {
                if (tv.TypeCode != 1000) continue;
                string s = tv.Value as string;
                // Lines starting with '#', HeadLine among them, are skipped; nothing here checks
                // the header's content.
                if (string.IsNullOrEmpty(s) || s[0] == '#') continue;

                var f = s.Split('|');
                if (f.Length < 2) continue;

                switch (f[0])
                {
                    case "G":
                        // TryParse writes 0 into Group when the number is malformed, so a damaged
                        // G line yields group 0 rather than an exception.
                        int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out g.Group);
                        if (f.Length > 2) g.Created = f[2];
                        break;

                    case "B":
                        // Board lines with fewer than 11 fields are dropped entirely. Holes refer
                        // to boards by list position, so positions count only the board lines that
                        // were kept.
                        if (f.Length < 11) break;
                        var b = new BoardSnap
                        {
                            Handle = f[1], Seq = f[2], Name = f[3], Material = f[4], EdgeBand = f[5], PanelCode = f[6], Spec = f[7],
                        };
                        var dd = f[8].Split(',');
                        // The size triple is used only when it has exactly three parts; otherwise
                        // Dx, Dy and Dz stay 0.
                        if (dd.Length == 3) { b.Dx = D(dd[0]); b.Dy = D(dd[1]); b.Dz = D(dd[2]); }
                        b.Min = ReadP3(f[9]); b.Max = ReadP3(f[10]);
                        g.Boards.Add(b);
                        break;

                    case "H":
                        if (f.Length < 7) break;
                        var h = new HoleSnap
                        {
                            Block = f[2], P = ReadP3(f[3]), Axis = ReadV3(f[4]), Dia = D(f[5]), Depth = D(f[6]),
                        };
                        // A line with eight fields carries the through flag. A seven-field line
                        // lacks it, so the flag is taken from the hole kind parsed out of the
                        // block name, and a through hole then gets depth 0.
                        if (f.Length >= 8)
                            h.Through = f[7] == "1";
                        else
                        {
                            h.Through = ShopDrawing.ParseHoleName(h.Block).Item1 == HoleLibrary.HoleKind.Through;   // 老记录没这个字段
                            if (h.Through) h.Depth = 0;                                   // 老记录的通孔深度按 0
                        }
                        h.Src = "记录";
                        // A malformed board index becomes 0, which attaches the hole to the first
                        // board.
                        int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out h.Board);
                        g.Holes.Add(h);
                        break;

                    case "V":
                        if (f.Length < 8) break;
                        var vw = new ViewSnap
                        {
                            Name = f[1], Dir = ReadV3(f[2]), Right = ReadV3(f[3]), Up = ReadV3(f[4]),
                            Scale = D(f[5]),
                        };
                        var cc = f[6].Split(',');
                        // Centre and offset are each used only when they split into exactly two
                        // parts; otherwise they stay 0. A bad scale reads as 0 from D, not as the
                        // field default of 1.
                        if (cc.Length == 2) { vw.Cx = D(cc[0]); vw.Cy = D(cc[1]); }
                        var oo = f[7].Split(',');
                        if (oo.Length == 2) { vw.OffX = D(oo[0]); vw.OffY = D(oo[1]); }
                        g.Views.Add(vw);
                        break;
                }
            }
            return g;
        }

        /// <summary>
        /// 扫模型空间里的块参照，读它们 XDATA 里的 `LORVITOR_VIEW` 短键，按键计数。
        /// 返回 (key → 出现次数)。
        /// </summary>
        public static Dictionary<string, int> ScanTaggedBlocks(Database db, Transaction tr)
        {
            // Counts keys on block references in model space only, so other entity types tagged by
            // TagBlocks are not counted. Two references tagged "G1|Front" and one tagged "G1|Top"
            // give {G1|Front: 2, G1|Top: 1}. An exception stops the scan and returns the counts
            // gathered so far.
            var dict = new Dictionary<string, int>(System.StringComparer.Ordinal);
            try
            {
                var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in btr)
                {
                    var br = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                    if (br == null) continue;             // 只扫**块参照**
                    string k = ReadBlockKey(br);          // 块参照自己 XDATA 里的短键
                    if (string.IsNullOrEmpty(k)) continue;
                    dict.TryGetValue(k, out int c);
                    dict[k] = c + 1;
                }
            }
            catch { }                                      // 扫块异常不算异常
            return dict;
        }

        /// <summary>
        /// 在模型空间里找短键以 `G组号|` 开头的**块参照**。
        /// 返回那些块参照的 ObjectId。
        /// </summary>
        public static List<ObjectId> CollectTaggedBlocks(Database db, Transaction tr, int groupNo)
        {
            var ids = new List<ObjectId>();
            try
            {
                // The trailing "|" keeps group 3 from matching keys of group 31, since "G31|Top"
                // does not start with "G3|".
                var prefix = "G" + groupNo.ToString(CultureInfo.InvariantCulture) + "|";
                var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in btr)
                {
                    var br = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                    if (br == null) continue;
                    string k = ReadBlockKey(br);          // 块参照自己 XDATA 里的短键
                    if (k.Length > 0 && k.StartsWith(prefix, System.StringComparison.Ordinal)) ids.Add(id);
                }
            }
            catch { }
            return ids;
        }

        // ================================================================ 板能不能物归原主

        /// <summary>
        /// 账上记的每一块板，用记录里的 Handle **直接捞**实体。
        ///
        /// 拿到的实体先过一道**身份核**：它的号 / 板号对不对得上记录。
        ///   · 对不上 → 归「Handle 已被别的实体占用」；
        ///   · 记录**压根没存身份**（只剩 Handle）→ 只能信 Handle，单独计数。
        ///
        /// 返回：捞到的 id；`missing` 逐块写明**缺了些什么、为什么**，`weakMatched` 是只靠 Handle 匹配上的个数。
        /// </summary>
        public static List<ObjectId> FindBoardsBySnap(Database db, Transaction tr, GroupSnap g,
            out List<string> missing, out int weakMatched)
        {
            missing = new List<string>();
            weakMatched = 0;
            var ids = new List<ObjectId>();
            // Boards are handled one by one, and each failure adds one line to missing naming the
            // board and the reason before the loop goes on. The returned ids follow the order of
            // the boards that were found, not their indices in g.Boards.
            if (db == null || tr == null || g == null) return ids;

            foreach (var b in g.Boards)
            {
                if (b == null) continue;
                string desc = DescribeBoard(b);

                if (string.IsNullOrEmpty(b.Handle))
                {
                    missing.Add(desc + " —— 记录里没有 Handle，找不回来");
                    continue;
                }

                ObjectId id = ObjectId.Null;
                try
                {
                    // Stored handles are hexadecimal text, so "1A3F" becomes 6719. Text that is
                    // not hex makes Convert throw, and this is reported as a parse failure instead
                    // of as a deleted board.
                    if (!db.TryGetObjectId(new Handle(System.Convert.ToInt64(b.Handle, 16)), out id))
                    {
                        missing.Add(desc + " —— Handle " + b.Handle + " 已不存在（板件被删掉了？）");
                        continue;
                    }
                }
                catch
                {
                    missing.Add(desc + " —— Handle " + b.Handle + " 解析失败");
                    continue;
                }

                Entity ent = null;
                try { ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity; } catch { }
                if (ent == null || ent.IsErased)
                {
                    missing.Add(desc + " —— Handle " + b.Handle + " 指向的实体已删除");
                    continue;
                }

                // Only records with some identity are checked against the live entity. A
                // handle-only record is accepted on the handle alone and counted in weakMatched,
                // so callers can tell how many matches are unverified.
                if (b.HasIdentity)
                {
                    var live = ReadBoard(ent);
                    if (!SameIdentity(b, live))
                    {
                        missing.Add(desc + " —— Handle " + b.Handle + " 已被别的实体占用（身份不符，现在是 " + DescribeBoard(live) + "）");
                        continue;
                    }
                }
                else
                {
                    weakMatched++;
                }

                ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// 身份**硬核**：号 + 板号对得上才算同一块。两边只要有一边空就**不拿它当否决条件**。
        /// </summary>
        private static bool SameIdentity(BoardSnap a, BoardSnap b)
        {
            // Compares only Seq and PanelCode; Name takes no part. A field blocks the match only
            // when both sides have it and the values differ. A record Seq of "12" passes against a
            // live Seq of "", but fails against "13".
            if (a == null || b == null) return false;
            if (!string.IsNullOrEmpty(a.Seq) && !string.IsNullOrEmpty(b.Seq) && a.Seq != b.Seq) return false;
            if (!string.IsNullOrEmpty(a.PanelCode) && !string.IsNullOrEmpty(b.PanelCode) && a.PanelCode != b.PanelCode) return false;
            return true;
        }

        /// <summary>一块板的人话描述（号 + 板名，没有就用板号）。</summary>
        public static string DescribeBoard(BoardSnap b)
        {
            // Seq "12" with Name "Side" gives "12# Side". Only PanelCode "P7" gives "板号 P7". None
            // of the three gives "(未命名)".
            if (b == null) return "(空记录)";
            string s = "";
            if (!string.IsNullOrEmpty(b.Seq)) s = b.Seq + "#";
            if (!string.IsNullOrEmpty(b.Name)) s = s + (s.Length > 0 ? " " : "") + b.Name;
            if (s.Length == 0 && !string.IsNullOrEmpty(b.PanelCode)) s = "板号 " + b.PanelCode;
            if (s.Length == 0) s = "(未命名)";
            return s;
        }

        // ================================================================ 诊断：底账到底在不在

        /// <summary>最近一次读底账出的错（列组号 / 读组时记下，ClearReadError 清空）。</summary>
        public static string LastReadError = "";

        /// <summary>把「这张图纸里到底有没有三视图底账」照实说出来；读出错时说出错误，而不是说「没有」。</summary>
        public static string Describe(Database db, Transaction tr)
        {
            // Clearing first means the error text reported below comes only from reads made in
            // this call.
            ClearReadError();

            var sb = new System.Text.StringBuilder();
            var groups = ListGroups(db, tr);

            if (groups.Count == 0)
            {
                // 「没有底账」分几种：
                //   · 读出错了 —— 把错误说出来；
                //   · 线稿短键还在 —— 底账是**丢了**（不是压根没有）；
                //   · 两样都没有 —— 才真是一张没出过三视图的图。
                if (LastReadError.Length > 0)
                    return "⚠ 读底账**出错**了（不是「没有」）：" + LastReadError + "\n  ⇒ 先别急着重出三视图，把这一行发给我。";
                var tagged = ScanTaggedBlocks(db, tr);
                if (tagged.Count > 0)
                    return "本图纸没有图纸级记录，但有 " + tagged.Count + " 种线稿块短键 —— 记录可能被删了，建议重出一次三视图。";
                return "本图纸里没有任何三视图标记（出三视图时没写入，或是旧版本出的）。";
            }

            sb.AppendLine($"本图纸共 {groups.Count} 组三视图标记：");
            foreach (int g in groups)
            {
                var snap = Load(db, tr, g);
                // A failed group shows the whole LastReadError text, which at that point also
                // holds reasons from earlier groups in the same call.
                if (snap == null) { sb.AppendLine($"  G{g}：读取失败{(LastReadError.Length > 0 ? "（" + LastReadError + "）" : "")}"); continue; }
                sb.AppendLine("  " + snap.Summary());

                foreach (var v in snap.Views)                       // 逐张列出视向，最容易看出哪张是错的
                {
                    // A hole counts as facing when |axis·Dir| exceeds 0.9. For unit vectors that
                    // is within about 25.8 degrees of the view direction, pointing either way
                    // along it.
                    int facing = 0;
                    foreach (var hh in snap.Holes)
                        if (v.IsFacing(hh.Axis)) facing++;
                    sb.AppendLine($"     · [{v.Name}] 方向 {v.Dir.X:F2},{v.Dir.Y:F2},{v.Dir.Z:F2}  缩放 x{v.Scale:0.###}  正对孔 {facing}/{snap.Holes.Count}");
                }
            }

            // 读回来的账和当前图里带短键的块核一下：图里没有 ⇒ 线稿被炸开或删了。
            var per = ScanTaggedBlocks(db, tr);
            if (per.Count == 0)
                sb.AppendLine("  ⚠ 模型空间里没有任何块带视图短键 —— 线稿可能被炸开或删了，标注会找不到目标。");
            else
            {
                // Sum gives the total number of tagged blocks, while per.Count is the number of
                // distinct keys.
                sb.AppendLine($"  模型空间里共 {per.Count} 种短键、{Sum(per)} 个线稿块：");
                foreach (var kv in per) sb.AppendLine("     · " + kv.Key + " → " + kv.Value + " 块");
            }
            return sb.ToString().TrimEnd();
        }

        private static int Sum(Dictionary<string, int> d)
        {
            int n = 0;
            foreach (var kv in d) n += kv.Value;
            return n;
        }

        // ================================================================ 从活实体重建

        /// <summary>
        /// 把这一轮建出来的三视图压进一组快照。
        /// **只记被选的那批板 + 它们自己的孔**；孔由 CollectHoles 采集并去重，
        /// 各来源的孔数记进组的诊断计数。
        /// </summary>
        public static GroupSnap Build(int groupNo, Transaction tr, IList<ObjectId> boardIds,
                                      IList<ViewSnap> views, double dragDx, double dragDy)
        {
            // Created uses local time in a fixed invariant format. PickCount records how many ids
            // were passed in, before any are skipped.
            var g = new GroupSnap
            {
                Group = groupNo,
                Created = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                PickCount = boardIds == null ? 0 : boardIds.Count,
            };

            if (boardIds != null)
            {
                foreach (ObjectId id in boardIds)
                {
                    Entity ent;
                    try { ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                    catch { continue; }
                    if (ent == null || ent.IsErased) continue;

                    var meta = ReadBoard(ent);

                    var holes = new List<HoleRec>();
                    try
                    {
                        // Holes are collected only for Solid3d entities, so other entities
                        // contribute only board data. CollectHoles also updates the group's
                        // diagnostic counters.
                        if (ent is Solid3d s)
                            holes = CollectHoles(s, s.Database, tr, g, meta);   // 统计进组的诊断计数
                    }
                    catch { }
                    holes = DedupeHoles(holes);

                    // **一块板没身份、也没孔 ⇒ 不算。**
                    // 没身份但**有孔**的板要留（孔还要用）；有身份没孔的板照样留。
                    bool hasHoles = holes.Count > 0;
                    if (!meta.HasIdentity && !hasHoles) { g.Skipped++; continue; }

                    // The index is taken before the board is added, so it equals the board's
                    // position in g.Boards. That position is what BuildBuffer writes for each hole
                    // and what Parse reads back.
                    int bIdx = g.Boards.Count;
                    g.Boards.Add(meta);

                    foreach (var hr in holes)
                    {
                        g.Holes.Add(new HoleSnap
                        {
                            Block = hr.BlockName ?? "",
                            P = hr.Center, Axis = hr.Axis, Dia = hr.OpenDia, Depth = hr.Depth, Through = hr.Through,
                            Src = hr.Src ?? "",
                            Board = bIdx,
                        });
                    }
                }
            }

            if (views != null)
            {
                foreach (var v in views)
                {
                    if (v == null) continue;
                    // For SlotX 500 and dragDx 120, OffX becomes 620. The caller's ViewSnap
                    // objects are changed in place and added to the group directly, not copied.
                    v.OffX = v.SlotX + dragDx;     // 最终偏移 = 槽位 + 拖过的距离
                    v.OffY = v.SlotY + dragDy;
                    g.Views.Add(v);
                }
            }

            return g;
        }

        /// <summary>
        /// 按底账记的 Handle 捞回每块板的实体，包围盒与记录的盒对上（容差 1）后，从实体上重新采孔补进本组。
        /// 返回补回来的孔数；mismatched 输出捞不回 / 盒对不上 / 不是三维实体的板数。
        /// </summary>
        public static int RefillHolesFromLiveSolids(Database db, Transaction tr, GroupSnap g, out int mismatched)
        {
            mismatched = 0;
            // Each board is looked up by its stored handle and its index bi is kept, so each
            // refilled hole points at the same board entry. Holes already in g.Holes are not
            // removed here.
            if (db == null || tr == null || g == null || g.Boards.Count == 0) return 0;
            int refilled = 0;
            for (int bi = 0; bi < g.Boards.Count; bi++)
            {
                var meta = g.Boards[bi];
                ObjectId id = ObjectId.Null;
                try
                {
                    if (string.IsNullOrEmpty(meta.Handle)) { mismatched++; continue; }
                    if (!db.TryGetObjectId(new Handle(System.Convert.ToInt64(meta.Handle, 16)), out id)) { mismatched++; continue; }
                }
                catch { mismatched++; continue; }
                Entity ent = null;
                try { ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity; } catch { }
                if (ent == null || ent.IsErased) { mismatched++; continue; }

                try
                {
                    // All six extents coordinates must lie within 1 unit of the stored box. A
                    // stored Min.X of 100 accepts a live 100.8 but rejects 101.5. This keeps a
                    // handle that now points at a different or moved entity from being used.
                    var ext = ent.GeometricExtents;
                    const double tol = 1.0;   // 盒对盒容差
                    if (System.Math.Abs(ext.MinPoint.X - meta.Min.X) > tol ||
                        System.Math.Abs(ext.MinPoint.Y - meta.Min.Y) > tol ||
                        System.Math.Abs(ext.MinPoint.Z - meta.Min.Z) > tol ||
                        System.Math.Abs(ext.MaxPoint.X - meta.Max.X) > tol ||
                        System.Math.Abs(ext.MaxPoint.Y - meta.Max.Y) > tol ||
                        System.Math.Abs(ext.MaxPoint.Z - meta.Max.Z) > tol) { mismatched++; continue; }
                }
                catch { mismatched++; continue; }

                var solid = ent as Solid3d;
                // The box check runs before the type check, so a non-solid whose box matches is
                // also counted in mismatched, once.
                if (solid == null) { mismatched++; continue; }        // 底账指到的不是三维实体
                var sub = new List<HoleRec>();
                try { sub = CollectHoles(solid, db, tr, g, meta); } catch { }
                foreach (var hr in DedupeHoles(sub))
                {
                    g.Holes.Add(new HoleSnap
                    {
                        Block    = hr.BlockName ?? "",
                        P        = hr.Center, Axis = hr.Axis, Dia = hr.OpenDia, Depth = hr.Depth, Through = hr.Through,
                        Src      = hr.Src ?? "",
                        Board    = bi,
                    });
                    refilled++;
                }
            }
            return refilled;
        }

        // ================================================================ 按孔口判主视向

        /// <summary>
        /// 按孔口数判主视向：所选实体合并包围盒里面积最大的那对面垂直于 X / Y / Z 中的一根轴，
        /// 数这两张面上的孔口，孔口多的那一面的朝向即主视向。
        /// 读不到包围盒、包围盒退化、两根轴并列、一个孔口都没有、两面平手时返回 null；`detail` 写明依据。
        /// </summary>
        public static Vector3d? PickMainDirByHoles(Database db, Transaction tr, ObjectId[] ids, out string detail)
        {
            detail = "";
            // The first pass takes the union of the bounding boxes of every readable Solid3d among
            // the ids. Ids that are not solids, or whose extents throw, are left out.
            if (ids == null || ids.Length == 0) return null;

            var dirs = new[]
            {
                new Vector3d(1, 0, 0), new Vector3d(-1, 0, 0),
                new Vector3d(0, 1, 0), new Vector3d(0, -1, 0),
                new Vector3d(0, 0, 1), new Vector3d(0, 0, -1),
            };

            double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
            bool any = false;
            foreach (ObjectId id in ids)
            {
                Solid3d s = null;
                try { s = tr.GetObject(id, OpenMode.ForRead, false) as Solid3d; } catch { }
                if (s == null) continue;
                Extents3d ext;
                try { ext = s.GeometricExtents; } catch { continue; }
                if (!any)
                {
                    minX = ext.MinPoint.X; minY = ext.MinPoint.Y; minZ = ext.MinPoint.Z;
                    maxX = ext.MaxPoint.X; maxY = ext.MaxPoint.Y; maxZ = ext.MaxPoint.Z;
                    any = true;
                }
                else
                {
                    if (ext.MinPoint.X < minX) minX = ext.MinPoint.X;
                    if (ext.MinPoint.Y < minY) minY = ext.MinPoint.Y;
                    if (ext.MinPoint.Z < minZ) minZ = ext.MinPoint.Z;
                    if (ext.MaxPoint.X > maxX) maxX = ext.MaxPoint.X;
                    if (ext.MaxPoint.Y > maxY) maxY = ext.MaxPoint.Y;
                    if (ext.MaxPoint.Z > maxZ) maxZ = ext.MaxPoint.Z;
                }
            }
            if (!any) { detail = "读不到实体包围盒"; return null; }

            double dx = maxX - minX, dy = maxY - minY, dz = maxZ - minZ;
            // An extent of 1e-6 or less on any axis leaves no box with three real dimensions to
            // choose faces from.
            if (dx <= 1e-6 || dy <= 1e-6 || dz <= 1e-6) { detail = "包围盒退化，判不出板面"; return null; }

            // A union box of 600×400×18 (dx, dy, dz) gives areas 7200, 10800 and 240000, so the Z
            // faces are largest and axis is 2. On an exact tie the earlier axis wins the
            // comparison, and the tie count below then rejects it.
            var area = new[] { dy * dz, dx * dz, dx * dy };      // 垂直于 X / Y / Z 的面
            int axis = 0;
            if (area[1] > area[axis]) axis = 1;
            if (area[2] > area[axis]) axis = 2;
            int ties = 0;
            // The tie count includes the chosen axis itself, so ties greater than 1 means another
            // axis's area is equal within a relative 1e-6.
            for (int i = 0; i < 3; i++)
                if (System.Math.Abs(area[i] - area[axis]) <= 1e-6 * System.Math.Max(1.0, area[axis])) ties++;

            string axisName = axis == 0 ? "X" : axis == 1 ? "Y" : "Z";
            string basis = string.Format("板 {0:F0}×{1:F0}×{2:F0} ⇒ 面积最大的两张面垂直于 {3} 轴", dx, dy, dz, axisName);
            if (ties > 1) { detail = basis + "（有两根轴并列，判不出）"; return null; }

            var counts = new int[6];
            int total = 0;
            // A throwaway group absorbs the hole-source counters that CollectHoles updates, so
            // this probe changes no real group.
            var scratch = new GroupSnap();
            foreach (ObjectId id in ids)
            {
                Solid3d s = null;
                try { s = tr.GetObject(id, OpenMode.ForRead, false) as Solid3d; } catch { }
                if (s == null) continue;

                BoardSnap box = null;
                try
                {
                    var ext = s.GeometricExtents;
                    // If extents cannot be read, box stays null and CollectHoles is given the
                    // origin as both corners.
                    box = new BoardSnap { Min = ext.MinPoint, Max = ext.MaxPoint };
                }
                catch { }

                List<HoleRec> holes = null;
                try { holes = DedupeHoles(CollectHoles(s, db, tr, scratch, box)); } catch { }
                if (holes == null) continue;

                foreach (var hr in holes)
                {
                    Vector3d n = hr.Axis.GetNormal();
                    double along = axis == 0 ? n.X : axis == 1 ? n.Y : n.Z;
                    // Only holes whose normalised axis has a component of magnitude 0.9 or more
                    // along the chosen axis are counted toward the two large faces.
                    if (System.Math.Abs(along) < 0.9) continue;   // 孔轴不垂直于这两张面
                    // The opening is counted on the face opposite the axis direction: an axis of
                    // (0,0,-1) maps to slot 5 (-Z), so slot 4 (+Z) gets the count. A through hole
                    // also counts on its own slot's face. total counts holes, not openings.
                    int slot = NearestAxisSlot(dirs, n);
                    int opposite = slot % 2 == 0 ? slot + 1 : slot - 1;
                    counts[opposite]++;
                    total++;
                    if (hr.Through) counts[slot]++;               // 通孔两面都有孔口
                }
            }

            if (total == 0) { detail = basis + "；但这两张面上一个孔口都没读到"; return null; }

            // dirs lists each axis as a +/- pair, so for axis 2 the candidates are slot 4 (+Z) and
            // slot 5 (-Z). The face with more openings gives the direction, and equal counts
            // return null.
            int pos = axis * 2, neg = axis * 2 + 1;
            string posName = "+" + axisName, negName = "-" + axisName;
            detail = basis + "；这两张面的孔口数 " + posName + "=" + counts[pos].ToString() + " / " + negName + "=" + counts[neg].ToString();
            if (counts[pos] == counts[neg])
            {
                detail = detail + "（平手）";
                return null;
            }
            return dirs[counts[pos] > counts[neg] ? pos : neg];
        }

        private static int NearestAxisSlot(Vector3d[] dirs, Vector3d v)
        {
            // Picks the direction with the largest dot product, and exact ties keep the earlier
            // index. With six unit axes this is the axis nearest to v.
            int best = 0;
            double bestDot = double.MinValue;
            for (int i = 0; i < dirs.Length; i++)
            {
                double dot = dirs[i].DotProduct(v);
                if (dot > bestDot) { bestDot = dot; best = i; }
            }
            return best;
        }

        // ================================================================ 采孔 / 读板

        private static List<HoleRec> CollectHoles(Solid3d solid, Database db, Transaction tr, GroupSnap g, BoardSnap board)
        {
            var stats = new ShopDrawing.HoleCollectStats();
            Point3d min = Point3d.Origin, max = Point3d.Origin;
            // Without a board, the origin is passed as both box corners.
            if (board != null) { min = board.Min; max = board.Max; }

            var holes = ShopDrawing.CollectHolesUnified(solid, db, tr, min, max, stats, out int dropped);
            // The counters add up across calls, so after Build or a refill they hold totals for
            // every board processed into g.
            g.HoleFromManifest += stats.FromManifest;
            g.HoleFromBlocks += stats.FromBlocks;
            g.HoleFromGeometry += stats.FromGeometry;
            g.HoleDropped += dropped;
            g.HoleRepaired += stats.Repaired;
            // The sample grows only while it is shorter than 160 characters. The last append can
            // take it past that length, after which nothing more is added.
            if (stats.RepairedSample.Length > 0 && g.RepairedSample.Length < 160)
                g.RepairedSample = g.RepairedSample + (g.RepairedSample.Length > 0 ? "；" : "") + stats.RepairedSample;
            return holes;
        }

        /// <summary>按孔心 + 孔轴（统一朝向）+ 孔口直径去重，保留先出现的那条。</summary>
        private static List<HoleRec> DedupeHoles(List<HoleRec> src)
        {
            var result = new List<HoleRec>();
            if (src == null || src.Count == 0) return result;

            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var hr in src)
            {
                if (hr == null) continue;
                Vector3d ax = hr.Axis;
                // Axes are folded onto one sign so that opposite directions of the same hole give
                // the same key. Negative Z flips; with Z near zero, negative Y flips; with both
                // near zero, negative X flips. Thus (0,0,-1) and (0,0,1) both become (0,0,1).
                if (ax.Z < -1e-9 || (System.Math.Abs(ax.Z) <= 1e-9 && (ax.Y < -1e-9 || (System.Math.Abs(ax.Y) <= 1e-9 && ax.X < 0))))
                    ax = new Vector3d(-ax.X, -ax.Y, -ax.Z);

                // Values are rounded to two decimals, so centres at 10.001 and 10.004 share "10",
                // while 10.006 becomes "10.01" and counts as a different hole.
                string key = R2(hr.Center.X) + "," + R2(hr.Center.Y) + "," + R2(hr.Center.Z) + "|"
                           + R2(ax.X) + "," + R2(ax.Y) + "," + R2(ax.Z) + "|" + R2(hr.OpenDia);
                if (seen.Add(key)) result.Add(hr);
            }
            return result;
        }

        private static string R2(double v)
        {
            return System.Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static BoardSnap ReadBoard(Entity ent)
        {
            var b = new BoardSnap();
            // Each piece of data is read in its own try block, so a failure leaves only that field
            // at its default and the rest are still filled. The handle string is hexadecimal,
            // matching the base-16 parse used when finding boards again.
            try { b.Handle = ent.Handle.ToString(); } catch { }
            try
            {
                CommandsBoardDefine.ReadDefineInfo(ent, out string seq, out string name, out _, out string material, out string edge);
                b.Seq = seq ?? "";
                b.Name = name ?? "";
                b.Material = material ?? "";
                b.EdgeBand = edge ?? "";
            }
            catch { }
            try
            {
                var meta = ModelMeta.ReadMeta(ent);
                if (meta.HasValue) b.PanelCode = meta.Value.PanelCode ?? "";
            }
            catch { }
            try
            {
                // The size is measured along the world axes from the extents, so a board turned
                // off the axes reports its box, not its own length and width.
                var ext = ent.GeometricExtents;
                b.Min = ext.MinPoint;
                b.Max = ext.MaxPoint;
                b.Dx = ext.MaxPoint.X - ext.MinPoint.X;
                b.Dy = ext.MaxPoint.Y - ext.MinPoint.Y;
                b.Dz = ext.MaxPoint.Z - ext.MinPoint.Z;
                b.Spec = SpecText(b.Dx, b.Dy, b.Dz);
            }
            catch { }
            return b;
        }

        /// <summary>规格文字：长×宽×厚（从大到小）。</summary>
        public static string SpecText(double a, double b, double c)
        {
            // Sorts the three values by subtraction. For (18, 600, 400), longest is 600 and
            // shortest is 18, so middle is 1018 − 600 − 18 = 400, giving "600×400×18". Repeated
            // values work too: (600, 600, 18) gives "600×600×18".
            double longest = System.Math.Max(a, System.Math.Max(b, c));
            double shortest = System.Math.Min(a, System.Math.Min(b, c));
            double middle = a + b + c - longest - shortest;
            return string.Format("{0:0.##}×{1:0.##}×{2:0.##}", longest, middle, shortest);
        }

        // ================================================================ 行格式

        private static string F(string s)
        {
            // "|" becomes "¦" and line breaks become spaces, so a value can never add a field or a
            // line to the record. Null and empty both become "".
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace('|', '¦').Replace('\r', ' ').Replace('\n', ' ');
        }

        private static string N(double v)
        {
            // Writes at most four decimals, with no trailing zeros and an invariant point:
            // 0.123456 is written as "0.1235" and 2.5 as "2.5".
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }

        private static string P3(Point3d p)
        {
            return N(p.X) + "," + N(p.Y) + "," + N(p.Z);
        }

        private static string P3(double x, double y, double z)
        {
            return N(x) + "," + N(y) + "," + N(z);
        }

        private static string Line(params string[] parts)
        {
            return string.Join("|", parts);
        }

        private static double D(string s)
        {
            // Text that cannot be parsed reads as 0 instead of throwing, so a damaged number never
            // stops a whole record from loading.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
        }

        private static Point3d ReadP3(string s)
        {
            var p = (s ?? "").Split(',');
            // Any count other than three parts gives the origin; ReadV3 below falls back to +Z in
            // the same case.
            if (p.Length != 3) return Point3d.Origin;
            return new Point3d(D(p[0]), D(p[1]), D(p[2]));
        }

        private static Vector3d ReadV3(string s)
        {
            var p = (s ?? "").Split(',');
            if (p.Length != 3) return Vector3d.ZAxis;
            return new Vector3d(D(p[0]), D(p[1]), D(p[2]));
        }

        // ================================================================ 快照类型

        public class HoleSnap
        {
            public Point3d P;
            public Vector3d Axis;
            public double Dia;
            public double Depth;
            public bool Through;
            /// <summary>
            /// Index into the owning group's Boards list, not a handle.
            /// </summary>
            public int Board;
            public string Block = "";
            /// <summary>
            /// Build copies the collector's source label here, while Parse sets one fixed label on
            /// every hole read from the record.
            /// </summary>
            public string Src = "";
        }

        public class BoardSnap
        {
            public double Dx;
            public double Dy;
            public double Dz;
            public Point3d Min;
            public Point3d Max;

            /// <summary>
            /// Handle and size do not count as identity; any one of Seq, Name or PanelCode does.
            /// FindBoardsBySnap checks the live entity only when this is true.
            /// </summary>
            public bool HasIdentity
            {
                get { return !string.IsNullOrEmpty(Seq) || !string.IsNullOrEmpty(Name) || !string.IsNullOrEmpty(PanelCode); }
            }

            public string SpecQty(int qty)
            {
                // With Spec "600×400×18" and qty 2 the text is "600×400×18mm=2（件）".
                return string.Format("{0}mm={1}（件）", Spec ?? "", qty);
            }

            public string Handle = "";
            public string Seq = "";
            public string Name = "";
            public string Material = "";
            public string EdgeBand = "";
            public string PanelCode = "";
            public string Spec = "";
        }

        public class ViewSnap
        {
            public Vector3d Dir;
            public Vector3d Right;
            public Vector3d Up;
            public double Cx;
            public double Cy;
            public double OffX;
            public double OffY;
            /// <summary>
            /// Slot position before the drag; Build adds the drag distance to it to get OffX/OffY.
            /// The slot values and Ids are not written to the record, so they are empty after Load.
            /// </summary>
            public double SlotX;
            public double SlotY;

            /// <summary>世界坐标点投到这张视图上。</summary>
            public Point2d Project(Point3d p)
            {
                // Takes the dot products with Right and Up, then subtracts the centre, scales and
                // adds the offset. Point (100,50,0) with Right (1,0,0), Up (0,1,0), centre (0,0),
                // Scale 0.5 and offset (1000,0) gives (1050, 25). Dir is not used here.
                double u = p.X * Right.X + p.Y * Right.Y + p.Z * Right.Z;
                double w = p.X * Up.X + p.Y * Up.Y + p.Z * Up.Z;
                return new Point2d((u - Cx) * Scale + OffX, (w - Cy) * Scale + OffY);
            }

            /// <summary>孔轴是否正对这张视图的视向。</summary>
            public bool IsFacing(Vector3d axis)
            {
                // Uses the absolute value, so holes pointing toward or away from the viewer both
                // count.
                return System.Math.Abs(axis.DotProduct(Dir)) > 0.9;
            }

            public string Name = "";
            public double Scale = 1.0;
            public List<ObjectId> Ids = new List<ObjectId>();
        }

        public class GroupSnap
        {
            public int Group;
            /// <summary>
            /// These counters live in memory only. BuildBuffer does not write them, so a group
            /// returned by Load has them all at 0.
            /// </summary>
            public int PickCount;
            public int Skipped;
            public int HoleFromManifest;
            public int HoleFromBlocks;
            public int HoleFromGeometry;
            public int HoleDropped;
            public int HoleRepaired;

            public string Summary()
            {
                // Counts views whose Scale differs from 1 by more than 1e-6.
                int scaled = 0;
                foreach (var v in Views)
                    if (System.Math.Abs(v.Scale - 1.0) > 1e-6) scaled++;

                string src = "";
                // The source breakdown appears only when something came from blocks or geometry,
                // or was dropped; a group whose holes all came from the manifest leaves it out.
                if (HoleFromBlocks + HoleFromGeometry + HoleDropped > 0)
                    src = "；孔来源 清单 " + HoleFromManifest + "／孔块 " + HoleFromBlocks + "／几何实测 " + HoleFromGeometry
                        + (HoleDropped > 0 ? "（丢弃了 " + HoleDropped + " 条对不上实体的清单记录）" : "");
                if (HoleFromGeometry == 0)
                    src += ShopDrawing.LastGeomHoleError.Length > 0
                        ? "；⚠ 几何采孔**抛异常**：" + ShopDrawing.LastGeomHoleError
                        : "；⚠ 几何采孔认出 0 个圆口（Brep 里没有完整圆边）";
                if (HoleRepaired > 0)
                    src = src + "；★ 已修 " + HoleRepaired + " 条**孔轴写反**的旧清单记录（" + RepairedSample + "）";

                return string.Format("第 {0} 组视图标记：{1} 张视图 / {2} 块板 / {3} 个孔{4}{5}{6}",
                    Group, Views.Count, Boards.Count, Holes.Count,
                    scaled > 0 ? "（" + scaled + " 张被缩放）" : "",
                    Skipped > 0 ? "；另跳过 " + Skipped + " 个无身份信息且无孔的实体" : "",
                    src);
            }

            public string Created = "";
            public List<BoardSnap> Boards = new List<BoardSnap>();
            public List<HoleSnap> Holes = new List<HoleSnap>();
            public List<ViewSnap> Views = new List<ViewSnap>();
            public string RepairedSample = "";
        }
    }
}
