/*
 * Assigns a number, process name, material and edge banding to 3D solid boards through a palette
 * and writes them back. Run gathers either the selected solids or the already defined boards in
 * model space, then opens the palette with a commit callback and a cancel callback. Commit turns
 * each process name into a standard role, asking once per unknown word, then writes the XData
 * section and ModelMeta to every id in each row. While the palette is open, ApplyFocus fades the
 * other boards and draws yellow frames, and RestoreState puts back what ReadBoards captured.
 * DefineRowVm is one palette row, and BoardRoles holds the word lists and the role-pair
 * three-in-one hardware rules.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Peltaren.Services;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren
{
    /// <summary>
    /// 板件定义：选板（或整图已定义的板）→ 面板里填 编号 / 工艺名 / 材料 / 封边 → 写回图纸。
    /// 编号、工艺名、标准词写在 XData「PELTAREN_BOARD」段（键/值成对）；
    /// 编码（前缀-编号）、材料、封边写进 ModelMeta（PELTAREN_3D 的 PANEL / MAT / EB）。
    /// </summary>
    public static class CommandsBoardDefine
    {
        /// <summary>
        /// This XData application name marks the board definition section; Commit registers it
        /// before any section is written.
        /// </summary>
        public const string AppName = "PELTAREN_BOARD";
        /// <summary>高亮时每块板的黄色外框所在图层（取消高亮时整层清掉）。</summary>
        private const string FocusLayer = "PELTAREN_BOARD_FOCUS";
        /// <summary>未高亮的板淡出到 70% 透明。</summary>
        private const int FadePct = 70;

        /// <summary>一块板：定义内容 + 尺寸 + 打开面板前的透明度 / 显示状态（RestoreState 还原用）。</summary>
        public sealed class DefineBoard
        {
            public ObjectId Id;
            /// <summary>
            /// Resolved holds the STD value from XData; PanelCode, Material and EdgeBand come from
            /// ModelMeta.
            /// </summary>
            public string Seq = "", Name = "", Material = "", EdgeBand = "", PanelCode = "", Resolved = "";
            public double Dx, Dy, Dz;
            /// <summary>
            /// Shape holds the value returned by BoardShapeGeom.Classify.
            /// </summary>
            public int Shape;
            /// <summary>
            /// Transp and Shown are captured when the board is read, before any fading, so
            /// RestoreState can put them back.
            /// </summary>
            internal Transparency Transp;
            internal bool Shown = true;
        }

        // 右键菜单发「LORVITOR_BOARD_DEFINE D/E」，左键只发命令名（回车 = D）。
        [CommandMethod("LORVITOR_BOARD_DEFINE")]
        public static void BoardDefine()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            Run(doc);
        }

        /// <summary>D = 选板新定义；E = 整图已定义的板按编号还原后编辑。</summary>
        public static void Run(Document doc)
        {
            Database db = doc.Database;
            Editor ed = doc.Editor;
            var kr = ed.GetKeywords(new PromptKeywordOptions("\n板件定义 [定义板件(D)/编辑已定义板件(E)] <D>: ", "D E") { AllowNone = true });
            if (kr.Status == PromptStatus.Cancel) return;
            // Only an explicit E edits; pressing Enter (a None status) or typing D defines new
            // boards.
            bool edit = kr.Status == PromptStatus.OK && kr.StringResult == "E";
            List<DefineBoard> boards;
            // A null id list scans all of model space and keeps only boards that already carry the
            // section.
            if (edit) boards = CollectDefinedBoards(db, null);
            else
            {
                var sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n框选要定义的板件（空格确认）: " },
                    new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") }));
                if (sel.Status != PromptStatus.OK) return;
                // definedOnly is false here, so selected solids are listed even before they have a
                // definition.
                boards = ReadBoards(db, sel.Value.GetObjectIds(), false);
            }
            if (boards.Count == 0)
            {
                ed.WriteMessage(edit ? "\n图上还没有定义过的板件 —— 先用「定义板件」。" : "\n没有选中三维实体板件。");
                return;
            }
            // 面板是 WPF：打不开（例如没有 WPF 的环境）只报一句，图纸不动。
            try
            {
                OpenPalette(db, ed, boards, edit);
                ed.WriteMessage($"\n[板件定义] {boards.Count} 块板已列进面板，改完点「确定并写入」。");
            }
            catch (System.Exception ex) { ed.WriteMessage($"\n[板件定义] {boards.Count} 块板，但面板打不开：" + ex.Message); }
        }

        private static void OpenPalette(Database db, Editor ed, List<DefineBoard> boards, bool edit)
        {
            // The alias dialog is modal; any result other than true gives "", which Commit stores
            // as "no mapping".
            Func<string, string> ask = name =>
            {
                var dlg = new AliasPickDialog(name);
                return AcApp.ShowModalWindow(dlg) == true ? dlg.ResultStandard : "";
            };
            // The commit callback passes the palette's rows and prefix to Commit and prints the
            // summary that Commit returns.
            BoardDefinePalette.Open(db, ed, boards, 1, edit,
                c => ed.WriteMessage("\n" + Commit(db, c.Rows.ToList(), c.ResultPrefix, ask)),
                () => ed.WriteMessage("\n[板件定义] 已取消，图纸没有改动。"));
        }

        /// <summary>
        /// 把面板的行写回图纸。工艺名不在标准词表时先查本图已有的映射，没有再问 askStd（每个词只问一次；
        /// 返回空 = 不映射）。编码 = 前缀-编号，编号为空时编码也清空。
        /// </summary>
        public static string Commit(Database db, IList<DefineRowVm> rows, string prefix, Func<string, string> askStd)
        {
            var alias = new Dictionary<string, string>();
            // Words already mapped on this drawing seed the map, so they are not asked again.
            // CollectDefinedBoards uses its own transaction, before Edit opens one.
            foreach (var b in CollectDefinedBoards(db, null))
                if (b.Name.Length > 0 && b.Resolved.Length > 0) alias[b.Name] = b.Resolved;
            var stds = new List<string>();
            foreach (var r in rows)
            {
                string name = (r.Name ?? "").Trim();
                // A standard word maps to itself and overrides any mapping from the drawing. An
                // unknown word is asked once and the answer is stored even if empty, so later rows
                // with the same word are not asked again.
                if (name.Length > 0 && Array.IndexOf(BoardRoles.StandardRoles, name) >= 0) alias[name] = name;
                else if (name.Length > 0 && !alias.ContainsKey(name)) alias[name] = (askStd?.Invoke(name) ?? "").Trim();
                // stds stays index-aligned with rows; a blank name gives "".
                stds.Add(name.Length > 0 ? alias[name] : "");
            }
            string pre = (prefix ?? "").Trim();
            int n = 0;
            Edit(db, tr =>
            {
                ModelMeta.EnsureRegApp(db, tr);
                ShopDrawing.EnsureRegApp(db, AppName);
                for (int i = 0; i < rows.Count; i++)
                {
                    var r = rows[i];
                    string seq = (r.Seq ?? "").Trim();
                    // With prefix "A" and number "12" the code is "A-12"; with an empty prefix it
                    // is "12"; with an empty number it is "" whatever the prefix.
                    string code = seq.Length == 0 ? "" : pre.Length == 0 ? seq : pre + "-" + seq;
                    // Every board in the row's group gets the row's values. Ids that cannot be
                    // opened for write are skipped and not counted.
                    foreach (var id in r.Ids)
                    {
                        var e = OpenW(tr, id);
                        if (e == null) continue;
                        // The raw name is written as NAME and the resolved word as STD.
                        WriteRole(e, seq, (r.Name ?? "").Trim(), stds[i]);
                        var old = ModelMeta.ReadMeta(e);
                        // A board without meta gets Z as its explode vector and its bounding-box
                        // centre as its original position. A board with meta keeps its other
                        // fields, and only the code, material and edge banding are replaced.
                        var m = old ?? new ModelMeta.PanelMeta { ExplodeVec = Vector3d.ZAxis, OrigPos = Center(e.GeometricExtents) };
                        m.PanelCode = code;
                        m.Material = (r.Material ?? "").Trim();
                        m.EdgeBand = NormEdge(r.EdgeBand);
                        ModelMeta.MergeWriteMeta(e, m);
                        // n counts boards, not rows, so one row of three boards adds 3.
                        n++;
                    }
                }
            });
            return $"[板件定义] 已写入 {n} 块板 / {rows.Count} 行（编码 = {(pre.Length > 0 ? pre + "-" : "")}编号）。";
        }

        /// <summary>整图（only 为空）或 only 里带板件定义的三维实体；产物图层与平铺层上的副本不算。</summary>
        public static List<DefineBoard> CollectDefinedBoards(Database db, IEnumerable<ObjectId> only)
        {
            return ReadBoards(db, only, true);
        }

        private static List<DefineBoard> ReadBoards(Database db, IEnumerable<ObjectId> ids, bool definedOnly)
        {
            var list = new List<DefineBoard>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                if (ids == null)
                    ids = ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)).Cast<ObjectId>().ToList();
                foreach (var id in ids)
                {
                    try
                    {
                        var s = tr.GetObject(id, OpenMode.ForRead) as Solid3d;
                        // 平铺副本（PELTAREN_SPREAD）带着原板的数据，不是另一块板：与平铺收板时一样跳过
                        if (s == null || s.IsErased || StepAssembly.IsProductLayer(s.Layer) || s.Layer == Commands3D.SPREAD_LAYER) continue;
                        var b = new DefineBoard { Id = id, Transp = s.Transparency, Shown = s.Visible };
                        // The three out values go straight into the board's fields.
                        bool has = ParseRoleFromXData(s.XData?.AsArray(), out b.Seq, out b.Name, out b.Resolved);
                        if (definedOnly && !has) continue;
                        var m = ModelMeta.ReadMeta(s);
                        if (m.HasValue)
                        {
                            b.PanelCode = m.Value.PanelCode ?? "";
                            b.Material = m.Value.Material ?? "";
                            b.EdgeBand = m.Value.EdgeBand ?? "";
                        }
                        var ext = s.GeometricExtents;
                        b.Dx = ext.MaxPoint.X - ext.MinPoint.X;
                        b.Dy = ext.MaxPoint.Y - ext.MinPoint.Y;
                        b.Dz = ext.MaxPoint.Z - ext.MinPoint.Z;
                        b.Shape = BoardShapeGeom.Classify(s, ext.MinPoint, ext.MaxPoint, out _);
                        list.Add(b);
                    }
                    catch { }
                }
                tr.Commit();
            }
            return list;
        }

        /// <summary>
        /// 高亮：focus 里的板实心，其余淡出；hidden 里的板不碰。groups 不为空时每块高亮板再画一个黄色外框。
        /// </summary>
        public static void ApplyFocus(Database db, List<DefineBoard> boards, HashSet<ObjectId> focus,
            List<HashSet<ObjectId>> groups, HashSet<ObjectId> hidden)
        {
            Edit(db, tr =>
            {
                // Old frames are removed first, so repeated calls leave frames only for the
                // current focus.
                EraseFrames(db, tr);
                BlockTableRecord ms = null;
                // The layer and model space are prepared only when frames are wanted; otherwise ms
                // stays null and no frame is drawn.
                if (groups != null)
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    if (!lt.Has(FocusLayer))
                    {
                        // The layer table is reopened for write only when the layer has to be
                        // added.
                        lt.UpgradeOpen();
                        var rec = new LayerTableRecord { Name = FocusLayer };
                        lt.Add(rec);
                        tr.AddNewlyCreatedDBObject(rec, true);
                    }
                    ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                }
                foreach (var b in boards)
                {
                    // Hidden boards keep whatever transparency they have.
                    if (hidden != null && hidden.Contains(b.Id)) continue;
                    var e = OpenW(tr, b.Id);
                    if (e == null) continue;
                    bool lit = focus != null && focus.Contains(b.Id);
                    // A lit board gets 0%, which maps to alpha 255 (opaque); the others get 70%.
                    e.Transparency = UiTransp(lit ? 0 : FadePct);
                    if (lit && ms != null) DrawFrame(tr, ms, e.GeometricExtents);
                }
            });
        }

        /// <summary>清外框，每块板回到打开面板前的透明度与显示状态。</summary>
        public static void RestoreState(Database db, List<DefineBoard> boards)
        {
            Edit(db, tr =>
            {
                EraseFrames(db, tr);
                // A null list only erases the frames.
                foreach (var b in boards ?? new List<DefineBoard>())
                {
                    var e = OpenW(tr, b.Id);
                    if (e == null) continue;
                    e.Transparency = b.Transp;
                    e.Visible = b.Shown;
                }
            });
        }

        public static void EraseFocusFrame(Database db)
        {
            Edit(db, tr => EraseFrames(db, tr));
        }

        /// <summary>读本段 XData：label = 编号，roleName = 工艺名（原话），std = 归一后的标准词。没有本段返回 false。</summary>
        public static bool ParseRoleFromXData(TypedValue[] vals, out string label, out string roleName, out string std)
        {
            label = ""; roleName = ""; std = "";
            if (vals == null) return false;
            // Only the section whose 1001 marker carries this application name is read; other
            // applications' sections are ignored.
            int i = Array.FindIndex(vals, v => v.TypeCode == 1001 && (v.Value as string) == AppName);
            if (i < 0) return false;
            // Key and value strings are read in pairs until the next 1001 marker or the end;
            // unknown keys are skipped. For example, 1001 PELTAREN_BOARD, "SEQ", "3", "NAME", "顶板"
            // gives label "3", roleName "顶板" and std "".
            for (i++; i + 1 < vals.Length && vals[i].TypeCode != 1001; i += 2)
            {
                string v = vals[i + 1].Value as string ?? "";
                switch (vals[i].Value as string)
                {
                    case "SEQ": label = v; break;
                    case "NAME": roleName = v; break;
                    case "STD": std = v; break;
                }
            }
            // The result is true as soon as the section exists, even if it holds no pairs.
            return true;
        }

        public static void ReadDefineInfo(Entity ent, out string seq, out string name, out string spec, out string material)
        {
            // This overload drops the edge banding value.
            ReadDefineInfo(ent, out seq, out name, out spec, out material, out _);
        }

        /// <summary>编号、工艺名（板件定义段）+ 规格（包围盒，长×宽×厚）+ 材料、封边（ModelMeta）。</summary>
        public static void ReadDefineInfo(Entity ent, out string seq, out string name, out string spec, out string material, out string edge)
        {
            // The standard word is read but discarded; only the number and raw name are returned.
            ParseRoleFromXData(ent.XData?.AsArray(), out seq, out name, out _);
            var m = ModelMeta.ReadMeta(ent);
            material = m.HasValue ? m.Value.Material ?? "" : "";
            edge = m.HasValue ? m.Value.EdgeBand ?? "" : "";
            spec = "";
            try
            {
                var x = ent.GeometricExtents;
                // The X, Y and Z extents are passed in that order. If reading the extents fails,
                // spec stays "".
                spec = ViewMarker.SpecText(x.MaxPoint.X - x.MinPoint.X, x.MaxPoint.Y - x.MinPoint.Y, x.MaxPoint.Z - x.MinPoint.Z);
            }
            catch { }
        }

        /// <summary>按 id 自开事务读编号 / 工艺名 / 标准词；读不到全为空。</summary>
        public static void ReadRoleSafe(ObjectId id, out string seq, out string rawRole, out string stdRole)
        {
            // The out values are set first so they stay empty if opening the object throws.
            seq = ""; rawRole = ""; stdRole = "";
            try
            {
                using (var tr = id.Database.TransactionManager.StartTransaction())
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e != null) ParseRoleFromXData(e.XData?.AsArray(), out seq, out rawRole, out stdRole);
                    tr.Commit();
                }
            }
            catch { }
        }

        /// <summary>界面上的透明度百分比（0 = 不透明，最大 90）→ Transparency。</summary>
        public static Transparency UiTransp(int pct)
        {
            // The percentage is clamped to 0–90. Examples: 0 gives alpha 255; 70 gives 76.5, which
            // rounds to 76 under the default round-to-even rule; 120 is clamped to 90 and gives
            // 25.5, which rounds to 26.
            pct = Math.Max(0, Math.Min(90, pct));
            return new Transparency((byte)Math.Round(255 * (100 - pct) / 100.0));
        }

        // 封边规范写法：「四边」→ 2长2短，「两长一短」→ 2长1短，「2长0短」→ 2长；认不出的原样保留。
        private static string NormEdge(string s)
        {
            string raw = (s ?? "").Trim();
            // Chinese numerals become digits and 条 and 边 are removed. For example, "两长一短" becomes
            // "2长1短", and "四边" becomes "四".
            string t = raw.Replace("两", "2").Replace("二", "2").Replace("一", "1").Replace("零", "0").Replace("条", "").Replace("边", "");
            if (t == "四" || t == "全" || t == "4") return "2长2短";
            // The pattern is an optional digit followed by 长, then an optional digit followed by
            // 短.
            var m = Regex.Match(t, @"^(?:(\d)长)?(?:(\d)短)?$");
            // If the text is empty after stripping, or does not match, the trimmed input is kept;
            // for example, "边" stays "边".
            if (t.Length == 0 || !m.Success) return raw;
            string l = m.Groups[1].Value, d = m.Groups[2].Value;
            // Zero counts are left out, so "2长0短" gives "2长" and "0长0短" gives "".
            return (l.Length > 0 && l != "0" ? l + "长" : "") + (d.Length > 0 && d != "0" ? d + "短" : "");
        }

        private static void WriteRole(Entity e, string seq, string name, string std)
        {
            // The XData is rebuilt: everything except this application's section is copied, and a
            // fresh section is appended at the end.
            var keep = new List<TypedValue>();
            var all = e.XData?.AsArray() ?? new TypedValue[0];
            for (int i = 0; i < all.Length; i++)
            {
                // 只换掉本段，其他应用的 XData 原样保留。
                if (all[i].TypeCode == 1001 && (all[i].Value as string) == AppName)
                {
                    while (i + 1 < all.Length && all[i + 1].TypeCode != 1001) i++;
                    // The inner loop has already stepped over the section's values; continue also
                    // skips its 1001 marker.
                    continue;
                }
                keep.Add(all[i]);
            }
            // The values are written as 1000 string pairs, the layout ParseRoleFromXData reads
            // back.
            keep.Add(new TypedValue(1001, AppName));
            keep.Add(new TypedValue(1000, "SEQ")); keep.Add(new TypedValue(1000, seq));
            keep.Add(new TypedValue(1000, "NAME")); keep.Add(new TypedValue(1000, name));
            keep.Add(new TypedValue(1000, "STD")); keep.Add(new TypedValue(1000, std));
            // Assigning XData needs the application name registered, which Commit does before
            // calling this.
            e.XData = new ResultBuffer(keep.ToArray());
        }

        private static void DrawFrame(Transaction tr, BlockTableRecord ms, Extents3d x)
        {
            var p = new Point3d[8];
            // Bit 0 of i picks X, bit 1 picks Y and bit 2 picks Z. For example, i = 5 (binary 101)
            // gives (MaxX, MinY, MaxZ).
            for (int i = 0; i < 8; i++)
                p[i] = new Point3d((i & 1) == 0 ? x.MinPoint.X : x.MaxPoint.X,
                                   (i & 2) == 0 ? x.MinPoint.Y : x.MaxPoint.Y,
                                   (i & 4) == 0 ? x.MinPoint.Z : x.MaxPoint.Z);
            // 8 个角点两两只差一位的连线 = 包围盒的 12 条棱。
            for (int i = 0; i < 8; i++)
                for (int bit = 1; bit < 8; bit <<= 1)
                {
                    // Each edge is drawn once, from the corner whose bit is clear.
                    if ((i & bit) != 0) continue;
                    var ln = new Line(p[i], p[i | bit]) { ColorIndex = 2 };
                    ms.AppendEntity(ln);
                    tr.AddNewlyCreatedDBObject(ln, true);
                    // FocusLayer must already exist; ApplyFocus creates it before any frame is
                    // drawn.
                    ln.Layer = FocusLayer;
                }
        }

        private static void EraseFrames(Database db, Transaction tr)
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // The ids are copied into a list first, so erasing does not disturb the model space
            // enumeration.
            foreach (var id in ms.Cast<ObjectId>().ToList())
            {
                try
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || e.Layer != FocusLayer) continue;
                    // Every entity on the focus layer is erased, not only the frames this code
                    // drew.
                    e.UpgradeOpen();
                    e.Erase();
                }
                catch { }
            }
        }

        private static Point3d Center(Extents3d x)
        {
            return new Point3d((x.MinPoint.X + x.MaxPoint.X) / 2, (x.MinPoint.Y + x.MaxPoint.Y) / 2, (x.MinPoint.Z + x.MaxPoint.Z) / 2);
        }

        private static Entity OpenW(Transaction tr, ObjectId id)
        {
            // A failed open, for example on an erased object or a locked layer, returns null, and
            // callers skip that board.
            try { return tr.GetObject(id, OpenMode.ForWrite) as Entity; } catch { return null; }
        }

        /// <summary>面板是非模态的：改图前锁当前文档（命令里再锁一次也无妨）。</summary>
        private static void Edit(Database db, Action<Transaction> act)
        {
            DocumentLock lk = null;
            // With no active document, or if locking fails, lk stays null; using on null is
            // allowed.
            try { lk = AcApp.DocumentManager.MdiActiveDocument?.LockDocument(); } catch { }
            using (lk)
            using (var tr = db.TransactionManager.StartTransaction())
            {
                act(tr);
                // The transaction commits only if act returns; an exception leaves it uncommitted,
                // so its changes are discarded.
                tr.Commit();
            }
        }
    }

    /// <summary>板件定义表格的一行（同号的一组板）。</summary>
    public sealed class DefineRowVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public int RowIndex;
        /// <summary>
        /// These are the boards grouped under this row; their count is the quantity shown in
        /// SpecQty.
        /// </summary>
        public readonly List<ObjectId> Ids = new List<ObjectId>();
        private string _seq = "", _name = "", _material = "", _edge = "", _spec = "";
        private bool _checked, _current, _hidden, _picked, _showCheck;

        public string Seq { get => _seq; set => Set(ref _seq, value, nameof(Seq)); }
        public string Name { get => _name; set => Set(ref _name, value, nameof(Name)); }
        public string Material { get => _material; set => Set(ref _material, value, nameof(Material)); }
        public string EdgeBand { get => _edge; set => Set(ref _edge, value, nameof(EdgeBand)); }
        /// <summary>
        /// SpecQty is derived from Spec, so it is raised as well. For example, Spec "600×400×18"
        /// with 3 ids shows "600×400×18mm=3".
        /// </summary>
        public string Spec { get => _spec; set { Set(ref _spec, value, nameof(Spec)); Raise(nameof(SpecQty)); } }
        /// <summary>规格列：长×宽×厚mm=件数。</summary>
        public string SpecQty => (Spec ?? "") + "mm=" + Ids.Count;
        /// <summary>
        /// IsHighlighted depends on both flags, so it is raised whenever either setter runs.
        /// </summary>
        public bool IsChecked { get => _checked; set { Set(ref _checked, value, nameof(IsChecked)); Raise(nameof(IsHighlighted)); } }
        public bool IsPicked { get => _picked; set { Set(ref _picked, value, nameof(IsPicked)); Raise(nameof(IsHighlighted)); } }
        /// <summary>高亮 = 打勾或被点选（表格 / 图上）。</summary>
        public bool IsHighlighted => _picked || _checked;
        public bool IsCurrentRow { get => _current; set => Set(ref _current, value, nameof(IsCurrentRow)); }
        public bool IsHidden { get => _hidden; set => Set(ref _hidden, value, nameof(IsHidden)); }
        public bool ShowCheck { get => _showCheck; set => Set(ref _showCheck, value, nameof(ShowCheck)); }

        private void Set<T>(ref T field, T value, string name)
        {
            // Nothing is raised when the value has not changed.
            if (Equals(field, value)) return;
            field = value;
            Raise(name);
        }
        private void Raise(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
    }

    /// <summary>工艺名 / 材料词表，以及两种角色之间的五金（三合一）规则。</summary>
    public static class BoardRoles
    {
        public sealed class HwRule
        {
            public string HoleKind = "Minifix";
            public bool CenterMode;
            public int CountN, GapN = 1;
            /// <summary>首末距；EndMmStart / EndMmEnd 小于 0 = 没单独设，用 EndMm。GapMm ≤ 0 = 按 GapN 档。</summary>
            public double EndMm, EndMmStart = -1, EndMmEnd = -1, GapMm;
            public Dictionary<string, double> Params;
            public List<double> SegGaps;
        }

        /// <summary>
        /// Commit treats an exact match with one of these names as already standard.
        /// </summary>
        public static readonly string[] StandardRoles =
            { "侧板", "顶板", "底板", "层板", "背板", "立板", "门板", "拉条", "踢脚板", "抽屉面板", "抽屉侧板", "抽屉背板", "抽屉底板" };
        public static readonly string[] AllMaterials =
            { "颗粒板", "多层板", "密度板", "生态板", "实木板", "欧松板", "指接板" };

        // 立板一方 × 横板一方 → 三合一：定 2 孔、首末距 50；拉条窄，居中 1 孔。
        private static readonly (string a, string b, int n, double end, bool center)[] Rules =
        {
            ("侧板", "顶板", 2, 50, false), ("侧板", "底板", 2, 50, false), ("侧板", "层板", 2, 50, false), ("侧板", "拉条", 1, 0, true),
            ("立板", "顶板", 2, 50, false), ("立板", "底板", 2, 50, false), ("立板", "层板", 2, 50, false), ("立板", "拉条", 1, 0, true),
        };

        /// <summary>按角色组合找规则（每次新给一份）；表里是反着登记的 swapped = true；没有返回 null。</summary>
        public static HwRule ResolveHwRule(string roleA, string roleB, out bool swapped)
        {
            // Null roles become empty, and both roles are trimmed before they are compared.
            string a = (roleA ?? "").Trim(), b = (roleB ?? "").Trim();
            swapped = false;
            foreach (var r in Rules)
            {
                bool fwd = r.a == a && r.b == b;
                if (!fwd && !(r.a == b && r.b == a)) continue;
                // A match found only in reverse sets swapped. For example, ("顶板", "侧板") matches
                // the rule ("侧板", "顶板") with swapped = true.
                swapped = !fwd;
                // A new rule is created on each call, so callers can change it without touching
                // the table; fields the rule table does not set keep their defaults.
                return new HwRule { CountN = r.n, EndMm = r.end, CenterMode = r.center };
            }
            return null;
        }
    }
}
