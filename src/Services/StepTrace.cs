/*
 * Turns the state of one assembly step (DemoResult, ScanResult, StepPrep, DemoPlan) into a small
 * JSON record and writes it under the local application-data folder. It also appends a one-line
 * summary to an index file. Write has Build drive the private JB writer through a fixed run of
 * sections, then saves the text to an overwritten last file and a timestamped per-step file,
 * appends Summary to the index and prunes old files. WriteCrash takes a shorter path for an
 * exception: a reduced body and no per-step copy. Disk and assembly errors in both are caught so
 * tracing cannot fail the caller; Write reports them only through dr.TraceNote, which Banner turns
 * into a message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 生成过程现场记录 —— 一步一份、落到磁盘，不靠截图、不靠复述。
    ///
    /// 自动化不能每个状态都盯屏幕，盯屏幕也只能看、看不到结构。
    ///
    /// 所以每一步都把"看见了什么、记作了什么、据此算出了什么"整棵写成一个小 JSON，
    /// 落在 %LOCALAPPDATA%\lorvitor\trace\ 下。出问题时直接读它，不用再猜。
    ///
    /// 关闭只需把 Enabled 改 false。
    /// </summary>
    public static class StepTrace
    {
        /// <summary>对所有人开着：这是给机器和日志看的现场，与界面开关无关。关掉只改这一处。</summary>
        public static bool Enabled { get { return true; } }
        /// <summary>字段版本，改名/改结构时加一，读的人才知道这份文件长什么样。</summary>
        public const int Schema = 1;
        /// <summary>最多留下最近这么多份文件；每敲一次"一步"就多一份，不设上限的话磁盘是在默默被写满。</summary>
        public const int MaxKeep = 60;
        /// <summary>
        /// The per-step file names are built from this prefix, and Prune searches with the same
        /// text written out literally, so the last file also matches that search and counts toward
        /// MaxKeep.
        /// </summary>
        private const string Prefix = "step_trace_";
        /// <summary>永远覆盖的那一份 ——"我只想看上一步"时不用翻历史。每一步都有自己的文件，不靠这一份留存。</summary>
        private const string LastName = "step_trace_last.json";
        /// <summary>机器可读的一行摘要，一边跑一边追加。</summary>
        private const string IndexName = "step_trace_index.ndjson";

        /// <summary>现场记录落在哪。</summary>
        public static string Dir
        {
            get
            {
                try
                {
                    // Combining an empty folder would produce a relative path, so an empty or
                    // failing lookup yields "" instead; Write, WriteCrash and LastPath all test
                    // Length == 0 before using it.
                    string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    if (string.IsNullOrEmpty(local)) return "";
                    return Path.Combine(Path.Combine(local, "lorvitor"), "trace");
                }
                catch { return ""; }
            }
        }

        /// <summary>永远覆盖的那一份。</summary>
        public static string LastPath
        {
            get
            {
                string d = Dir;
                // Follows Dir: when the folder cannot be found the path is "" rather than a bare
                // file name relative to the working directory.
                return d.Length == 0 ? "" : Path.Combine(d, LastName);
            }
        }

        /// <summary>
        /// 写下这一步的现场。
        ///
        /// 任何一步失败都只写说明，绝不影响图纸已经生成的结果 ——
        /// 记录是旁证，不是产品；不能因为记录写不出来让生成步骤跟着失败。
        /// </summary>
        public static string Write(StepAssembly.DemoResult dr, StepAssembly.ScanResult r,
            StepAssembly.StepPrep sp, StepAssembly.DemoPlan plan)
        {
            // Returns the path of the overwritten last file on success and "" otherwise. A null dr
            // has nowhere to hold a note, so it returns without setting TraceNote.
            if (!Enabled || dr == null) return "";
            string dir = Dir;
            if (dir.Length == 0)
            {
                dr.TraceNote = "取不到 %LOCALAPPDATA% 目录";
                return "";
            }
            string json;
            // Build runs before any disk access, so a failure while assembling the JSON leaves the
            // previous files untouched and is reported as 组装失败.
            try { json = Build(dr, r, sp, plan); }
            catch (Exception ex)
            {
                dr.TraceNote = "组装失败：" + ex.Message;
                return "";
            }
            // The last file is the only write whose failure counts. An exception from
            // CreateDirectory or from this write jumps to the outer catch and reports 写盘失败. The
            // per-step copy, the index line and pruning below each swallow their own errors.
            string last = Path.Combine(dir, LastName);
            try
            {
                Directory.CreateDirectory(dir);
                // UTF8Encoding(false) omits the byte-order mark, so each file begins directly with
                // '{' and readers that reject a BOM still parse it.
                var utf8 = new UTF8Encoding(false);
                File.WriteAllText(last, json, utf8);
                // 每一步另存一份，带上时间和第几步，事后才查得到。
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                // For step 3 the name is step_trace_<yyyyMMdd_HHmmss>_s3.json. The stamp is
                // zero-padded local time, so sorting names by text also sorts them by time, which
                // is what Prune relies on.
                string stepFile = Prefix + stamp + "_s" + dr.StepNo + ".json";
                string stepPath = Path.Combine(dir, stepFile);
                // On a clash the suffixes _1, _2, … are tried in turn. If ..._s3.json exists the
                // copy becomes ..._s3_1.json; a third write in the same second becomes
                // ..._s3_2.json.
                int dup = 1;
                while (File.Exists(stepPath))                 // 同一秒两步（误触再敲一下）也不互相盖
                {
                    stepPath = Path.Combine(dir, Prefix + stamp + "_s" + dr.StepNo + "_" + dup + ".json");
                    dup++;
                }
                try { File.WriteAllText(stepPath, json, utf8); } catch { }
                // 只追加一行摘要 —— "跑了几步、哪步塌、塌在什么输入上"读这个就行，
                // 不用把全部 JSON 都读一遍。
                try
                {
                    File.AppendAllText(Path.Combine(dir, IndexName),
                        Summary(dr) + Environment.NewLine, utf8);
                }
                catch { }
                // Pruning runs after the new files exist, so they are counted. Because they carry
                // the newest stamps, they are never among the oldest names that get deleted.
                try { Prune(dir); } catch { }
            }
            catch (Exception ex2)
            {
                dr.TraceNote = "写盘失败：" + ex2.Message;
                return "";
            }
            // Clearing the note on success stops a failure reason left by an earlier call on the
            // same result from reaching Banner.
            dr.TraceNote = "";
            return last;
        }

        /// <summary>生成过程中抛异常时落一份，作为事后查找的线索。</summary>
        public static void WriteCrash(StepAssembly.ScanResult r, string[] keys, Exception ex)
        {
            // Unlike Write, nothing is returned or noted: a missing folder or any later failure
            // simply leaves no crash record.
            if (!Enabled || ex == null) return;
            string dir = Dir;
            if (dir.Length == 0) return;
            try
            {
                // The crash record has the same schema number but sets ok=false, crash=true and
                // stepNo 0. Its input holds only the requested keys and scan sizes, so a reader
                // can tell it apart from a normal step record.
                var o = new JB();
                o.Obj();
                o.Key("schema").I(Schema);
                o.Key("ver").S(Ver());
                o.Key("at").S(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                o.Key("ok").B(false);
                o.Key("crash").B(true);
                o.Key("stepNo").I(0);
                o.Key("note").S("生成过程中抛异常（Core 内，没走到任何 return）—— 详见 exception");
                o.Key("input").Obj();
                o.Key("keys").Arr();
                if (keys != null) foreach (string k in keys) o.S(k);
                o.EndArr();
                // A null scan result is recorded as zero panels and zero contacts rather than
                // aborting the crash record.
                o.Key("scanPanels").I(r == null ? 0 : r.Panels.Count);
                o.Key("scanContacts").I(r == null ? 0 : r.Contacts.Count);
                o.EndObj();
                o.Key("exception").Obj();
                o.Key("type").S(ex.GetType().FullName);
                o.Key("message").S(ex.Message);
                // Exception.ToString() includes the type, message, stack trace and inner
                // exceptions, so stack carries the full text; inner repeats only the immediate
                // inner exception.
                o.Key("stack").S(ex.ToString());
                o.Key("inner").S(ex.InnerException == null ? "" : ex.InnerException.ToString());
                o.EndObj();
                o.EndObj();
                var utf8 = new UTF8Encoding(false);
                Directory.CreateDirectory(dir);
                // Only the last file is written; there is no per-step copy. The next successful
                // step overwrites this record, which leaves the index line as its lasting trace.
                File.WriteAllText(Path.Combine(dir, LastName), o.ToString(), utf8);
                try
                {
                    // Matches the layout of Summary lines but with step=0 CRASH. The error is
                    // flattened to one line and cut at 120 characters so each index entry stays on
                    // a single line.
                    File.AppendAllText(Path.Combine(dir, IndexName),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        + " step=0 CRASH in=[" + (keys == null ? "" : string.Join(",", keys)) + "] err="
                        + OneLine(ex.GetType().Name + ": " + ex.Message, 120) + Environment.NewLine, utf8);
                }
                catch { }
                try { Prune(dir); } catch { }
            }
            catch { }
        }

        /// <summary>机器可读的一行摘要，给摘要文件和命令框提示用。</summary>
        public static string Summary(StepAssembly.DemoResult dr)
        {
            // A finished line looks like "<time> step=3 ok in=[A,B] boards=2 groups=1 contacts=4
            // drop=0 axis=X moveOut=(1200,0,0) lockX=0"; the third moveOut component is always
            // written as 0.
            if (dr == null) return "";
            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.Append(" step=").Append(dr.StepNo);
            sb.Append(dr.Found ? " ok" : " FAIL");
            sb.Append(" in=[").Append(string.Join(",", dr.Inputs.ToArray())).Append(']');
            sb.Append(" boards=").Append(dr.Panels);
            sb.Append(" groups=").Append(dr.BoardGroupCount);
            sb.Append(" contacts=").Append(dr.Groups);
            sb.Append(" drop=").Append(dr.DoneContactsDropped);
            sb.Append(" axis=").Append(dr.LayoutAxisX ? "X" : "Y");
            // N formats with the invariant culture, so the decimal point is always '.' and never
            // clashes with the ',' that separates the components.
            sb.Append(" moveOut=(").Append(N(dr.MoveOutX)).Append(',').Append(N(dr.MoveOutY)).Append(",0)");
            sb.Append(" lockX=").Append(dr.LockXSep ? 1 : 0);
            // A reason is appended only for a failed step with a non-empty note. OneLine keeps it
            // on one line so the index stays one record per line.
            if (!dr.Found && !string.IsNullOrEmpty(dr.Note)) sb.Append(" why=").Append(OneLine(dr.Note, 120));
            return sb.ToString();
        }

        /// <summary>
        /// 命令框底部留下的那一行：这一步的记录文件路径，或没写成的原因。
        /// </summary>
        public static string Banner(StepAssembly.DemoResult dr)
        {
            if (dr == null) return "";
            // A written file takes precedence over a failure note. When both are empty the banner
            // is "", and the caller has nothing to show.
            if (!string.IsNullOrEmpty(dr.TraceFile))
                return "★ 现场记录 · " + dr.TraceFile
                    + "\n    （这一步挑哪块板、算到几条贴合面、谁跟谁同组、每块分到多少位移，全在这个文件里；"
                    + "出问题时先读它，不用再猜。同目录另有 step_trace_index.ndjson 记每一行的摘要。）";
            if (!string.IsNullOrEmpty(dr.TraceNote))
                return "★ 现场记录 · 没写成（" + dr.TraceNote + "）—— 不影响本步生成。";
            return "";
        }

        // ------------------------------------------------------------------
        private static string Build(StepAssembly.DemoResult dr, StepAssembly.ScanResult r,
            StepAssembly.StepPrep sp, StepAssembly.DemoPlan plan)
        {
            // JB does not check structure: each Key needs exactly one following value or
            // container, and every Obj or Arr needs its matching End call. An unbalanced edit here
            // yields broken JSON without any exception.
            var o = new JB();
            o.Obj();
            o.Key("schema").I(Schema);
            o.Key("ver").S(Ver());
            o.Key("at").S(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            o.Key("ok").B(dr.Found);
            o.Key("stepNo").I(dr.StepNo);
            o.Key("note").S(dr.Note);
            o.Key("preStep").B(dr.PreStep);

            // 输入 + 场景有多大 —— 塌下去的时候先看这两段就知道这一步本来要干的是什么。
            o.Key("input").Obj();
            o.Key("keys").Arr();
            foreach (string k in dr.Inputs) o.S(k);
            o.EndArr();
            o.Key("onBoard").Arr();
            foreach (string k in dr.KeysOnBoard) o.S(k);
            o.EndArr();
            o.Key("unknown").Arr();
            foreach (string k in dr.UnknownKeys) o.S(k);
            o.EndArr();
            o.Key("requested").I(dr.RequestedKeys);
            o.Key("matched").I(dr.MatchedKeys);
            o.Key("inputDiffers").B(dr.InputDiffers);
            o.EndObj();

            // r may be null, for example when no scan was made; both counts then read 0, so the
            // scene object is always present.
            o.Key("scene").Obj();
            o.Key("scanPanels").I(r == null ? 0 : r.Panels.Count);
            o.Key("scanContacts").I(r == null ? 0 : r.Contacts.Count);
            o.EndObj();

            // 排布方向和按当前方向算出来的量。
            o.Key("layout").Obj();
            o.Key("axis").S(dr.LayoutAxisX ? "X" : "Y");
            o.Key("stepNoFromTable").I(dr.LayoutStepFromTable);
            o.Key("firstGapUsed").I(dr.FirstGapUsed);
            o.Key("earlierByStepNo").I(dr.EarlierByStepNo);
            o.Key("earlierMissing").I(dr.EarlierMissing);
            // Bounds use NN rather than N: a non-finite value or double.MinValue/MaxValue becomes
            // null instead of a huge number. N would write 0 for non-finite values and print the
            // extremes as digits.
            o.Key("modelMaxX").NN(dr.ModelMaxX);
            o.Key("modelInBlock").I(dr.ModelInBlock);
            o.Key("sceneMaxX").NN(dr.SceneMaxX);
            o.Key("productMaxX").NN(dr.ProductMaxX);
            o.Key("earlierMaxX").NN(dr.EarlierMaxX);
            o.Key("baseMaxX").NN(dr.BaseMaxX);
            o.Key("groupMinX").NN(dr.GroupMinX);
            o.Key("gapUser").N(dr.GapUserMm);
            o.Key("gapNeed").N(dr.GapNeedMm);
            o.Key("gap").N(dr.GapMm);
            o.Key("moveOutX").N(dr.MoveOutX);
            o.Key("sceneMinY").NN(dr.SceneMinY);
            o.Key("productMinY").NN(dr.ProductMinY);
            o.Key("baseMinY").NN(dr.BaseMinY);
            o.Key("groupMaxY").NN(dr.GroupMaxY);
            o.Key("moveOutY").N(dr.MoveOutY);
            o.Key("lockXSep").B(dr.LockXSep);
            o.Key("installedGroupItems").I(dr.InstalledGroupItems);
            o.EndObj();

            // ---- 本次读到的 Done 步（步号 + 该步的 Sources 句柄）。
            o.Key("doneSteps").Arr();
            // With no StepPrep the array is still opened and closed, so readers always find the
            // doneSteps key, possibly as [].
            if (sp != null && sp.DoneStepsSeen != null)
            {
                foreach (var ds in sp.DoneStepsSeen)
                {
                    if (ds == null) continue;
                    o.Obj();
                    o.Key("no").I(ds.No);
                    o.Key("preFlat").B(ds.PreFlat);
                    o.Key("keys").Arr();
                    foreach (string k in ds.Keys) o.S(k);
                    o.EndArr();
                    o.Key("src").Arr();
                    foreach (string s in ds.SrcHandles) o.S(s);
                    o.EndArr();
                    o.EndObj();
                }
            }
            o.EndArr();

            // ---- 这一轮的全部候选 + 评分。"这块板为什么不能动"的答案就在这里。
            o.Key("candidates").Arr();
            if (sp != null && sp.CandTrace != null)
            {
                foreach (var c in sp.CandTrace)
                {
                    // Null entries are skipped rather than written as null, so every element of
                    // candidates is an object with the same keys.
                    if (c == null) continue;
                    o.Obj();
                    o.Key("key").S(c.Key);
                    o.Key("handle").S(c.Handle);
                    o.Key("installed").B(c.Installed);
                    o.Key("score").N(c.Score);
                    o.Key("chosen").B(c.Chosen);
                    o.Key("min").Nums(c.MinX, c.MinY, c.MinZ);
                    o.Key("max").Nums(c.MaxX, c.MaxY, c.MaxZ);
                    o.EndObj();
                }
            }
            o.EndArr();

            // 挑中的每块板：身份（装没装、同哪组）+ 几何 + 算出的位移。
            o.Key("picked").Arr();
            if (sp != null)
            {
                for (int i = 0; i < sp.Picked.Count; i++)
                {
                    var p = sp.Picked[i];
                    if (p == null) continue;
                    // ItemOf finds the plan item by reference. A picked board with no item is
                    // written with group -1, groupInstalled false, and zero move and center.
                    StepAssembly.MoveItem it = ItemOf(plan, p);
                    o.Obj();
                    o.Key("i").I(i);
                    o.Key("key").S(p.Key);
                    // Handles are written as their text form; a null panel, null id or any failure
                    // gives "" (see H).
                    o.Key("handle").S(H(p));
                    o.Key("name").S(p.Name);
                    o.Key("code").S(p.PanelCode);
                    o.Key("installed").B(InstalledOf(sp, p));
                    o.Key("group").I(it == null ? -1 : it.Group);
                    o.Key("groupInstalled").B(GroupInstalledOf(plan, it));
                    o.Key("shape").S(BoardShapeGeom.ShapeText(p.Shape));
                    o.Key("fill").NN(p.Fill);
                    o.Key("min").Nums(p.Min.X, p.Min.Y, p.Min.Z);
                    o.Key("max").Nums(p.Max.X, p.Max.Y, p.Max.Z);
                    o.Key("size").Nums(p.Size(0), p.Size(1), p.Size(2));
                    o.Key("move").Nums(it == null ? 0 : it.Move.X, it == null ? 0 : it.Move.Y, it == null ? 0 : it.Move.Z);
                    o.Key("center").Nums(it == null ? 0 : it.Center.X, it == null ? 0 : it.Center.Y, it == null ? 0 : it.Center.Z);
                    o.EndObj();
                }
            }
            o.EndArr();

            // 这一步的全部贴合面：哪两块、平面位置、有没有被丢掉、是否进了计划。
            o.Key("contacts").Arr();
            if (sp != null && sp.AllContacts != null)
            {
                for (int i = 0; i < sp.AllContacts.Count; i++)
                {
                    var c = sp.AllContacts[i];
                    if (c == null) continue;
                    o.Obj();
                    o.Key("i").I(i);
                    o.Key("a").S(H(c.A));
                    o.Key("b").S(H(c.B));
                    o.Key("ak").S(c.A == null ? "" : c.A.Key);
                    o.Key("bk").S(c.B == null ? "" : c.B.Key);
                    o.Key("axis").S(c.AxisName);
                    o.Key("planeAt").N(c.PlaneAt);
                    o.Key("ov1").N(c.Ov1);
                    o.Key("ov2").N(c.Ov2);
                    o.Key("area").N(c.Area);
                    o.Key("dirA").I(c.DirA);
                    o.Key("holes").I(c.Holes == null ? 0 : c.Holes.Count);
                    // dropped means the contact object is not present by reference in sp.Contacts.
                    // inPlan means some plan pair references this exact contact object.
                    o.Key("dropped").B(!InRefList(sp.Contacts, c));
                    o.Key("inPlan").B(InPlan(plan, c));
                    o.EndObj();
                }
            }
            o.EndArr();

            // 每组的成员、分到的位移（Sep）、是否混合（Mixed）、是否按表"按柜子装"（Installed）。
            o.Key("groups").Arr();
            if (plan != null)
            {
                foreach (StepAssembly.MoveGroup g in plan.MoveGroups)
                {
                    if (g == null) continue;
                    o.Obj();
                    o.Key("id").I(g.Id);
                    o.Key("text").S(g.Text);
                    o.Key("installed").B(GroupInstalledOf(plan, g.Id));
                    o.Key("separated").B(g.Separated);
                    o.Key("sep").Nums(g.Sep.X, g.Sep.Y, g.Sep.Z);
                    o.Key("sepMixed").B(g.Mixed);
                    o.Key("back").B(g.Back);
                    o.Key("members").Arr();
                    foreach (StepAssembly.MoveItem it in g.Items) o.S(H(it.Panel));
                    o.EndArr();
                    o.Key("itemSeps").Arr();
                    foreach (StepAssembly.MoveItem it in g.Items)
                    {
                        // Example: a board whose Move is (1500,0,0) under a MoveOut of (1200,0,0)
                        // records sep (300,0,0).
                        Vector3d s = it.Move - plan.MoveOut;       // 这一块在整体移出量之外的位移（0=原位）
                        o.Obj();
                        o.Key("id").S(H(it.Panel));
                        o.Key("sep").Nums(s.X, s.Y, s.Z);
                        o.EndObj();
                    }
                    o.EndArr();
                    o.EndObj();
                }
            }
            o.EndArr();

            o.Key("backs").Arr();
            if (plan != null)
            {
                foreach (StepAssembly.MoveItem it in plan.BackItems)
                {
                    if (it == null) continue;
                    Vector3d s = it.Move - plan.MoveOut;
                    StepAssembly.BackWay w = null;
                    // TryGetValue leaves w null when the panel has no entry, so that back item
                    // gets wrapN 0, no wrap keys, axis -1, sign 0, fallback false and clear 0.
                    if (plan.BackWays != null) plan.BackWays.TryGetValue(it.Panel, out w);
                    o.Obj();
                    o.Key("id").S(H(it.Panel));
                    o.Key("key").S(it.Key);
                    o.Key("vec").Nums(s.X, s.Y, s.Z);
                    o.Key("wrapN").I(w == null ? 0 : w.WrapN);
                    o.Key("wrapKeys").Arr();
                    if (w != null && w.WrapKeys != null) foreach (string kk in w.WrapKeys) o.S(kk);
                    o.EndArr();
                    o.Key("axis").I(w == null ? -1 : w.Axis);
                    o.Key("sign").I(w == null ? 0 : w.Sign);
                    o.Key("fallback").B(w != null && w.Fallback);
                    // A clearance above 1e30 is written as -1, so a value like double.MaxValue
                    // becomes -1 while 35.5 stays 35.5.
                    o.Key("clear").N(w == null ? 0 : (w.ClearMm > 1e30 ? -1 : w.ClearMm));
                    o.EndObj();
                }
            }
            o.EndArr();

            // 落了什么、顺手收了什么 —— 出问题时对着这一段就知道生成文件变成什么样了
            o.Key("counts").Obj();
            o.Key("panels").I(dr.Panels);
            o.Key("groups").I(dr.Groups);
            o.Key("boardGroupCount").I(dr.BoardGroupCount);
            o.Key("moved").I(dr.Moved);
            o.Key("applied").I(plan == null ? 0 : plan.Applied);
            o.Key("deduped").I(dr.Deduped);
            o.Key("copies").I(dr.Copies);
            o.Key("dashes").I(dr.Dashes);
            o.Key("dashesHidden").I(dr.DashesHidden);
            o.Key("marks").I(dr.Marks);
            o.Key("labels").I(dr.Labels);
            o.Key("tagRings").I(dr.TagRings);
            o.Key("keptContacts").I(dr.KeptContacts);
            o.Key("droppedContacts").I(dr.DroppedContacts);
            o.Key("doneStepCount").I(dr.DoneStepCount);
            o.Key("doneContactsDropped").I(dr.DoneContactsDropped);
            o.Key("preFlatDoneSkipped").I(dr.PreFlatDoneSkipped);
            o.Key("multiKeyCount").I(dr.MultiKeyCount);
            o.Key("duplicateKeys").I(dr.DuplicateKeys);
            o.Key("sameKeySkipped").I(dr.SameKeySkipped);
            o.Key("sameKeyKeptInstalled").I(dr.SameKeyKeptInstalled);
            o.Key("sameKeyContactKept").I(dr.SameKeyContactKept);
            o.Key("sameKeyMultiKept").I(dr.SameKeyMultiKept);
            o.Key("sameKeyContactInstalled").I(dr.SameKeyContactInstalled);
            o.Key("stepMaxBefore").I(dr.StepMaxBefore);
            o.Key("productsBefore").I(dr.ProductsBefore);
            // Only the number of entries in SeqOnCopies is recorded, not its contents.
            o.Key("seqOnCopies").I(dr.SeqOnCopies.Count);
            o.Key("seqMismatch").I(dr.SeqMismatch);
            o.Key("stepNoTagged").I(dr.StepNoTagged);
            o.Key("hwBlocks").I(dr.HwBlocks);
            o.Key("hwRods").I(dr.HwRods);
            o.Key("hwShownRods").I(dr.HwShownRods);
            o.Key("hwCams").I(dr.HwCams);
            o.Key("hwShownCams").I(dr.HwShownCams);
            o.Key("hwPlugs").I(dr.HwPlugs);
            o.Key("hwShownPlugs").I(dr.HwShownPlugs);
            o.Key("plugGapMax").N(dr.HwPlugGapMax);
            o.Key("hwOutside").I(dr.HwOutside);
            o.Key("hwNotMine").I(dr.HwNotMine);
            o.Key("hwRodOtherFace").I(dr.HwRodOtherFace);
            o.Key("hwRodNotOnFace").I(dr.HwRodNotOnFace);
            o.Key("hwRodByInstall").I(dr.HwRodByInstall);
            o.Key("hwRodByFace").I(dr.HwRodByFace);
            o.Key("hwRodOwnerOk").I(dr.HwRodOwnerOk);
            o.Key("hwRodOwnerDeferred").I(dr.HwRodOwnerDeferred);
            o.Key("hwRodOwnerFallback").I(dr.HwRodOwnerFallback);
            o.Key("hwScrewHiddenPre").I(dr.HwScrewHiddenPre);
            o.Key("hwScrewBoardHidden").I(dr.HwScrewBoardHidden);
            o.Key("plugOwnerHit").I(dr.HwPlugOwnerHit);
            o.Key("plugDeferred").I(dr.HwPlugDeferred);
            o.Key("plugOwnerFallback").I(dr.HwPlugOwnerFallback);
            o.Key("hwCamOwnerOk").I(dr.HwCamOwnerOk);
            o.Key("hwCamOwnerDeferred").I(dr.HwCamOwnerDeferred);
            o.Key("hwCamOwnerFallback").I(dr.HwCamOwnerFallback);
            o.Key("hwCamShownDeferred").I(dr.HwCamShownDeferred);
            o.Key("hwScrews").I(dr.HwScrews);
            o.Key("hwShownScrews").I(dr.HwShownScrews);
            o.Key("preFlatApplied").I(dr.PreFlatApplied);
            o.Key("preFlatBoards").I(dr.PreFlatBoards);

            // problems sits inside the counts object, because counts is only closed by the EndObj
            // that follows; readers find it at counts.problems.
            o.Key("problems").Arr();
            foreach (string pb in dr.Problems) o.S(pb);
            o.EndArr();
            o.EndObj();

            // Closes the root object opened at the start; every section above must be balanced for
            // this to match.
            o.EndObj();
            return o.ToString();
        }

        // ---- 取值 -------------------------------------------------------------
        private static string Ver()
        {
            try
            {
                var v = typeof(StepTrace).Assembly.GetName().Version;
                return v == null ? "" : v.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Matches by reference and returns the first hit, so a panel object that is equal but
        /// distinct from the plan's own is treated as having no item.
        /// </summary>
        private static StepAssembly.MoveItem ItemOf(StepAssembly.DemoPlan plan, StepAssembly.PanelInfo p)
        {
            if (plan == null || p == null) return null;
            for (int i = 0; i < plan.Items.Count; i++)
                if (object.ReferenceEquals(plan.Items[i].Panel, p)) return plan.Items[i];
            return null;
        }

        /// <summary>这一块所在的组是否标为"本柜已装"。</summary>
        private static bool GroupInstalledOf(StepAssembly.DemoPlan plan, StepAssembly.MoveItem it)
        {
            if (plan == null || it == null) return false;
            return GroupInstalledOf(plan, it.Group);
        }

        private static bool GroupInstalledOf(StepAssembly.DemoPlan plan, int group)
        {
            if (plan == null || plan.GroupInstalled == null) return false;
            // A group id missing from the map reads as not installed, as does a null map.
            bool v; return plan.GroupInstalled.TryGetValue(group, out v) && v;
        }

        /// <summary>
        /// PickedInstalled is read as a list parallel to Picked. A panel found at an index beyond
        /// the end of PickedInstalled, or not found at all, counts as not installed.
        /// </summary>
        private static bool InstalledOf(StepAssembly.StepPrep sp, StepAssembly.PanelInfo p)
        {
            if (sp == null || sp.PickedInstalled == null) return false;
            for (int i = 0; i < sp.Picked.Count; i++)
                if (object.ReferenceEquals(sp.Picked[i], p))
                    return i < sp.PickedInstalled.Count && sp.PickedInstalled[i];
            return false;
        }

        /// <summary>
        /// Uses reference identity, so a contact counts as kept only if this very object is in the
        /// list; an equal copy does not.
        /// </summary>
        private static bool InRefList(List<StepAssembly.Contact> list, StepAssembly.Contact c)
        {
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
                if (object.ReferenceEquals(list[i], c)) return true;
            return false;
        }

        /// <summary>
        /// Scans every pair for the same contact object by reference; a null plan means no contact
        /// is in a plan.
        /// </summary>
        private static bool InPlan(StepAssembly.DemoPlan plan, StepAssembly.Contact c)
        {
            if (plan == null) return false;
            for (int i = 0; i < plan.Pairs.Count; i++)
                if (object.ReferenceEquals(plan.Pairs[i].Contact, c)) return true;
            return false;
        }

        /// <summary>
        /// A null panel, a null object id or any exception while reading the handle all yield "",
        /// so one bad board does not abort the record.
        /// </summary>
        private static string H(StepAssembly.PanelInfo p)
        {
            try
            {
                if (p == null) return "";
                if (p.Id.IsNull) return "";
                return p.Id.Handle.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Example: "a\r\n  b" becomes "a    b", the loop reduces it to "a b", and that is
        /// returned; a null string gives "".
        /// </summary>
        private static string OneLine(string s, int max)
        {
            if (s == null) return "";
            string t = s.Replace("\r", " ").Replace("\n", " ");
            while (t.IndexOf("  ") >= 0) t = t.Replace("  ", " ");
            // Truncation happens before Trim, so the "…" is kept and the result can be max + 1
            // characters long.
            if (t.Length > max) t = t.Substring(0, max) + "…";
            return t.Trim();
        }

        /// <summary>
        /// Non-finite values are written as 0 because JSON has no NaN. Otherwise up to four
        /// decimals with trailing zeros dropped: 1.23456 gives "1.2346" and 2.5000 gives "2.5".
        /// </summary>
        internal static string N(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Wraps the text in quotes with JSON escapes; a null string becomes the bare literal null.
        /// Characters from 0x20 upward, including Chinese, are copied unchanged, and the UTF-8
        /// encoding on write carries them.
        /// </summary>
        internal static string Q(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder(s.Length + 8);
            sb.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Keeps only the MaxKeep newest matching files; below or at the limit nothing is touched.
        /// </summary>
        private static void Prune(string dir)
        {
            string[] fs = Directory.GetFiles(dir, "step_trace_*.json");
            if (fs.Length <= MaxKeep) return;
            // Ordinal sorting of the timestamped names is chronological. step_trace_last.json
            // sorts after all of them because 'L' comes after the digits, so it is the last
            // candidate for deletion.
            Array.Sort(fs, StringComparer.OrdinalIgnoreCase);
            int extra = fs.Length - MaxKeep;
            // With 65 matching files, extra is 5 and the five oldest names are deleted. A file
            // that cannot be deleted is skipped, so the folder may briefly stay above the limit.
            for (int i = 0; i < extra; i++)
            {
                try { File.Delete(fs[i]); } catch { }
            }
        }

        /// <summary>极简的 JSON 书写器：中文按 UTF-8 直接落，不做额外转义。</summary>
        private sealed class JB
        {
            /// <summary>
            /// Output buffer; it starts at 16K characters because a step record with many boards
            /// and contacts is usually that size or larger.
            /// </summary>
            private readonly StringBuilder _s = new StringBuilder(16 * 1024);
            /// <summary>
            /// One entry per open object or array, true once that container holds an element;
            /// Obj/Arr push and EndObj/EndArr pop.
            /// </summary>
            private readonly List<bool> _has = new List<bool>();
            private bool _topHas;
            /// <summary>
            /// Set by Key so the value that follows is written straight after the colon and not
            /// preceded by a comma.
            /// </summary>
            private bool _pendingName;

            /// <summary>
            /// Trace: Obj() pushes false; Key("a") finds false, writes no comma and sets true; I(1)
            /// consumes the pending name; Key("b") finds true and writes ','. The result is
            /// {"a":1,"b":…}.
            /// </summary>
            private void Sep()
            {
                if (_pendingName) { _pendingName = false; return; }
                // With no container open, _topHas does the same job for top-level values, so
                // several root values would be separated by commas.
                if (_has.Count == 0) { if (_topHas) _s.Append(','); _topHas = true; return; }
                int i = _has.Count - 1;
                if (_has[i]) _s.Append(',');
                _has[i] = true;
            }

            public JB Key(string n) { Sep(); _s.Append(StepTrace.Q(n)).Append(':'); _pendingName = true; return this; }
            public JB S(string v) { Sep(); _s.Append(StepTrace.Q(v)); return this; }
            public JB I(int v) { Sep(); _s.Append(v.ToString(CultureInfo.InvariantCulture)); return this; }
            public JB B(bool v) { Sep(); _s.Append(v ? "true" : "false"); return this; }
            public JB N(double v) { Sep(); _s.Append(StepTrace.N(v)); return this; }
            /// <summary>允许"这一项没有值"（NaN/无穷/极值 → null），免得一行 NaN 把整个文件毁掉。</summary>
            public JB NN(double v)
            {
                Sep();
                // The extremes count as missing values as well as NaN and infinity, so min/max
                // bounds that were never set appear as null instead of 1.7976931348623157E+308
                // written out in full.
                if (double.IsNaN(v) || double.IsInfinity(v) || v == double.MinValue || v == double.MaxValue)
                    _s.Append("null");
                else
                    _s.Append(StepTrace.N(v));
                return this;
            }
            public JB Nums(double a, double b, double c)
            {
                // Writes a three-element array through NN, so any coordinate can be null; after
                // Key, Arr's Sep consumes the pending name and no comma is written.
                Arr(); NN(a); NN(b); NN(c); EndArr(); return this;
            }
            public JB Obj() { Sep(); _s.Append('{'); _has.Add(false); return this; }
            public JB Arr() { Sep(); _s.Append('['); _has.Add(false); return this; }
            /// <summary>
            /// The count check keeps a surplus End call from throwing, but the stray bracket is
            /// still appended to the output.
            /// </summary>
            public JB EndObj() { _s.Append('}'); if (_has.Count > 0) _has.RemoveAt(_has.Count - 1); return this; }
            public JB EndArr() { _s.Append(']'); if (_has.Count > 0) _has.RemoveAt(_has.Count - 1); return this; }
            public override string ToString() { return _s.ToString(); }
        }
    }
}
