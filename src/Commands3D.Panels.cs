/*
 * Implements two interactive AutoCAD commands that attach panel metadata to 3D solids. The first
 * walks a box selection one solid at a time through a modal dialog, prefilled from any meta the
 * solid already carries, and commits each result in its own transaction. The second loops over
 * part numbers: it collects a selection for each number, can split a frame parent into child
 * groups by a geometric signature, moves the solids onto per-number layers, writes meta, and
 * switches those layers back on at the end. Short read-only transactions in the helpers supply
 * extents, centers and existing meta, and two further helpers re-express hole and slot manifests
 * after a rigid transform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Peltaren.Palette;
using Peltaren.Services;
using static Peltaren.Services.ModelMeta;
using Brep = Autodesk.AutoCAD.BoundaryRepresentation.Brep;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using Core = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using static Peltaren.Commands3D.WpfPanels;

namespace Peltaren;

/// <summary>
/// 板件标注与编号：框选多件连续标 a/b/c，按编号归入图层。
/// </summary>
public partial class Commands3D
{
    /// <summary>
    /// Letter defaults are indexed by position, so index 0 gives "A" and index 25 gives "Z"; past
    /// 26 the callers fall back to "#" plus the index or number.
    /// </summary>
    const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    internal const string SPREAD_LAYER = "PELTAREN_SPREAD";
    const string SPREAD_TXT_LAYER = "PELTAREN_SPREAD_TXT";
    const double SpreadGap = 500d;
    const double LabelGap = 8d;
    const double LabelGapK = 1d;
    const double LabelHeightK = 0.08;
    const double LabelMinH = 18d;
    const double LabelMaxH = 50d;
    const double LabelHardMinH = 12d;
    const double LblCjkK = 1.35;
    const double LblAsciiK = 0.68;
    const double LblSymbolK = 1d;
    const byte Opaque = 0;
    const byte Faded = 220;

    /// <summary>
    /// These static fields persist across command invocations for as long as the class stays
    /// loaded, so palette, host and preview state is shared between calls.
    /// </summary>
    static bool _slotCutIntent;
    static bool _holePlaceIntent;
    static Autodesk.AutoCAD.Windows.PaletteSet _holerowPs;
    static System.Windows.Forms.UserControl _holerowHost;
    static List<Autodesk.AutoCAD.GraphicsInterface.Drawable> _holerowPreview;
    static HoleTimelineDialog _holerowDlg;   // not a WPF type: its view is built only when the palette hosts it
    static Autodesk.AutoCAD.Windows.PaletteSet _hingePs;
    static System.Windows.Forms.UserControl _hingeHost;

    // The WPF-typed panel state has a class of its own (reached through `using static`): a class whose
    // fields name WPF types cannot load where WPF is absent, and Commands3D must load for its other commands.
    internal static class WpfPanels
    {
        internal static LorvitorPalette _holeSelPs;
        internal static HoleSelectDialog _holeSelDlg;
        internal static System.Windows.Forms.Integration.ElementHost _holerowElem;
        internal static HoleTemplateManager _tplMgr;
        internal static System.Windows.Forms.Integration.ElementHost _hingeElem;
        internal static HingeCupDialog _hingeDlg;
    }
    static bool _HingeLastAxisByPick;
    static bool _HingeSideMismatch;
    static bool BoreAxisAmbiguous;
    static List<Autodesk.AutoCAD.GraphicsInterface.Drawable> _hingePreview;

    // 框选板件，逐块弹窗填写编号/字母并写入元数据
    [CommandMethod("PELTAREN_3D_META")]
    public void TagPanels()
    {
        // With no active drawing there is nothing to select, so the command returns.
        var doc = Core.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        // The command stops silently when ExpiryGuard.Allow returns false.
        if (!ExpiryGuard.Allow()) return;
        TagPanelsCore(doc);
    }

    // The work after the guard has a method of its own: its WPF dialogs keep it from loading where WPF is absent.
    public void TagPanelsCore(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        var db = doc.Database;
        var ed = doc.Editor;
        // Moves focus to the drawing view so the selection prompt takes input at once; a failure
        // here is ignored because it only affects focus.
        try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

        // Only entities whose DXF start name is 3DSOLID can be picked.
        var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") });
        var opts = new PromptSelectionOptions { MessageForAdding = "\n框选要标注的板件实体（空格确认）: " };
        var sel = ed.GetSelection(opts, filter);
        if (sel.Status != PromptStatus.OK) return;
        var ids = new List<ObjectId>(sel.Value.GetObjectIds());
        if (ids.Count == 0) return;

        // InitFade is paired with ClearFade after the loop, which runs after both normal
        // completion and a cancel break.
        InitFade(db, ids);
        // The prefix confirmed for one panel becomes the default for the next, starting from "P".
        string lastPrefix = "P";
        int tagged = 0;
        int skipped = 0;
        // Index of the panel shown previously, handed to FocusPanel; -1 means no panel has been
        // shown yet.
        int prev = -1;
        for (int idx = 0; idx < ids.Count; idx++)
        {
            FocusPanel(db, ids, idx, prev);
            // Pre-selecting the current solid highlights which panel the dialog refers to.
            try { ed.SetImpliedSelection(new[] { ids[idx] }); } catch { }
            try { ed.Regen(); } catch { }

            var old = ReadMetaSafe(db, ids[idx]);
            string prefix = lastPrefix;
            // Defaults come from the loop position: idx 4 gives number "05" and letter "E", while
            // idx 26 gives letter "#26".
            string number = (idx + 1).ToString("D2");
            string letter = idx < Letters.Length ? Letters[idx].ToString() : $"#{idx}";
            if (old.HasValue)
            {
                // A stored code splits on '-' only when it has exactly two parts: "P-03" yields
                // prefix "P" and number "03", but a plain "7" written by the define command keeps
                // the positional defaults.
                var parts = (old.Value.PanelCode ?? "").Split('-');
                if (parts.Length == 2 && !string.IsNullOrEmpty(parts[0]))
                {
                    prefix = parts[0];
                    number = parts[1];
                }
                if (!string.IsNullOrEmpty(old.Value.Letter))
                    letter = old.Value.Letter;
            }

            // The dialog receives the 1-based position and the total count, for example 3 of 8.
            var dlg = new PanelMetaDialog(idx + 1, ids.Count, prefix, number, letter);
            bool? res = Core.ShowModalWindow(dlg);
            // Skip moves on to the next panel. Cancel, Esc or closing the window stops the
            // whole loop, but panels already committed keep their meta.
            if (res != true)
            {
                if (!dlg.Skipped)
                {
                    ed.WriteMessage("\n已取消，未写入任何板件。");
                    break;
                }
                skipped++;
                prev = idx;
                continue;
            }

            lastPrefix = dlg.ResultPrefix;
            // HwCode and the explode state carry over from the old meta. When the panel is flagged
            // Exploded, its stored OrigPos is kept instead of being recomputed from its current
            // extents.
            var meta = new PanelMeta
            {
                PanelCode = dlg.ResultPrefix + "-" + dlg.ResultNumber,
                Letter = dlg.ResultLetter,
                Step = idx + 1,
                HwCode = old.HasValue ? old.Value.HwCode : "",
                ExplodeVec = old.HasValue ? old.Value.ExplodeVec : Vector3d.ZAxis,
                OrigPos = old.HasValue && old.Value.Exploded ? old.Value.OrigPos : GetCenter(db, ids[idx]),
                Exploded = old.HasValue && old.Value.Exploded
            };
            // Each panel gets its own locked transaction and commit, so earlier commits stand on
            // their own.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The registered application is ensured inside the same transaction before
                // WriteMeta runs.
                ModelMeta.EnsureRegApp(db, tr);
                ModelMeta.WriteMeta((Entity)tr.GetObject(ids[idx], OpenMode.ForWrite), meta);
                tr.Commit();
            }
            tagged++;
            prev = idx;
        }

        ClearFade(db, ids);
        try { ed.SetImpliedSelection(new ObjectId[0]); } catch { }
        // Tagged plus skipped can be less than the total when the loop was cancelled partway.
        ed.WriteMessage($"\n完成：标注 {tagged} 个，跳过 {skipped} 个（共 {ids.Count} 块）。后续用『爆炸图 / 分步图 / 还原』");
        try { ed.Regen(); } catch { }
    }

    // 按编号逐组选板件：每个编号建一个隐藏图层并归入，拼框父件按结构拆成子件图层
    [CommandMethod("PELTAREN_3D_DEFINE")]
    public void DefinePanels()
    {
        var doc = Core.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        if (!ExpiryGuard.Allow()) return;
        DefinePanelsCore(doc);
    }

    // The work after the guard has a method of its own: its WPF dialogs keep it from loading where WPF is absent.
    public void DefinePanelsCore(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        var db = doc.Database;
        var ed = doc.Editor;
        try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
        // Any number panel left open by an earlier run is closed before a new one is created.
        PanelNumberPanel.CloseCurrent();

        var names = new Dictionary<int, string>();          // 编号 → 板件名
        var counts = new Dictionary<int, int>();            // 编号 → 件数
        var numLayers = new Dictionary<int, ObjectId>();    // 编号 → 图层
        var childLayers = new HashSet<ObjectId>();          // 拼框子件图层
        var numbered = new Dictionary<ObjectId, int>();     // 板件 → 编号
        // Holds solids numbered during this run, so selecting them again neither renumbers them
        // nor counts them as skipped.
        var done = new HashSet<ObjectId>();
        // Highest number used so far; after each group the default becomes maxNum + 1. Typing 10
        // and then accepting defaults gives 11, and typing 3 after 10 still leads to 11 next.
        int maxNum = 0;
        int step = 0;
        int skipped = 0;
        int num = 1;

        var panel = new PanelNumberPanel();
        try
        {
            // Failure to show the modeless list is swallowed, and numbering continues without it.
            Core.ShowModelessWindow(panel);
            PanelNumberPanel.Current = panel;
        }
        catch { }

        while (true)
        {
            // Enter on an empty string keeps the current number and Esc ends the loop; non-numeric
            // or non-positive input keeps the current number and prints a note.
            var pr = ed.GetString($"\n编号 [{num}]（回车确认或输入新编号；Esc 结束）: ");
            if (pr.Status == PromptStatus.Cancel) break;
            if (pr.Status == PromptStatus.OK && !string.IsNullOrEmpty(pr.StringResult))
            {
                if (int.TryParse(pr.StringResult.Trim(), out int typed) && typed > 0)
                    num = typed;
                else
                    ed.WriteMessage($"\n无效编号，保留 {num}");
            }
            if (num > maxNum) maxNum = num;

            // The name is asked only the first time a number appears, so later groups with the
            // same number reuse it.
            if (!names.ContainsKey(num))
            {
                var nr = ed.GetString($"\n编号 {num} 的板件名（如 侧板/顶板/层板，回车默认 板件{num}）: ");
                // The name becomes part of a layer name, so it goes through SanitizeLayerName.
                names[num] = SanitizeLayerName(nr.Status == PromptStatus.OK && !string.IsNullOrEmpty(nr.StringResult)
                    ? nr.StringResult.Trim() : $"板件{num}");
            }

            ed.WriteMessage($"\n选择编号 {num} 的板件（可框选/多选，空格确认；Esc 结束）: ");
            // The list panel is hidden while picking and shown again afterwards, whether or not
            // the pick succeeded.
            try { if (panel.IsVisible) panel.Hide(); } catch { }
            PromptSelectionResult sel = null;
            // The selection gets at most two attempts, with pending WinForms messages pumped by
            // DoEvents before each one; if both throw, sel stays null and the whole loop ends.
            for (int attempt = 0; attempt < 2 && sel == null; attempt++)
            {
                try
                {
                    System.Windows.Forms.Application.DoEvents();
                    sel = ed.GetSelection(new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") }));
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\n选择出错: " + ex.Message + "（" + (attempt + 1) + "/2）");
                }
            }
            try { if (!panel.IsVisible) panel.Show(); } catch { }
            // Any selection status other than OK, including Esc, ends numbering for good.
            if (sel == null || sel.Status != PromptStatus.OK) break;

            // Solids already handled in this run are dropped quietly, while solids that already
            // carry meta from elsewhere are counted as skipped and left untouched.
            var fresh = new List<ObjectId>();
            foreach (var id in sel.Value.GetObjectIds())
            {
                if (done.Contains(id)) continue;
                if (ReadMetaSafe(db, id).HasValue) skipped++;
                else fresh.Add(id);
            }
            // Continuing here skips the update to maxNum + 1, so the same number is offered again.
            if (fresh.Count == 0)
            {
                ed.WriteMessage("\n未选中任何未编号板件，请重新选择。");
                continue;
            }

            bool isFrame = false;
            try
            {
                // AllowNone lets Enter take the default, which is N.
                var kw = new PromptKeywordOptions("\n这组是拼框父件吗？（子件自动按结构分号）[是(Y)/否(N)] <N>: ", "Y N") { AllowNone = true };
                var kr = ed.GetKeywords(kw);
                isFrame = kr.Status == PromptStatus.OK && kr.StringResult == "Y";
            }
            catch { }

            var children = new List<(List<ObjectId> ids, string name)>();
            if (isFrame)
            {
                // Solids with identical StructureSig strings share a child group, and groups are
                // numbered in the order their first member appears. For example, two identical
                // uprights and two identical rails give two groups.
                var sigIndex = new Dictionary<string, int>();
                var groups = new List<List<ObjectId>>();
                foreach (var id in fresh)
                {
                    string sig = StructureSig(db, id);
                    if (!sigIndex.TryGetValue(sig, out int slot))
                    {
                        slot = groups.Count;
                        sigIndex[sig] = slot;
                        groups.Add(new List<ObjectId>());
                    }
                    groups[slot].Add(id);
                }
                for (int gi = 0; gi < groups.Count; gi++)
                {
                    var cr = ed.GetString($"\n编号 {num} 的子件 {gi + 1} 名称（如 竖框/横框/芯板，回车默认 子件{gi + 1}）: ");
                    string childName = SanitizeLayerName(cr.Status == PromptStatus.OK && !string.IsNullOrEmpty(cr.StringResult)
                        ? cr.StringResult.Trim() : $"子件{gi + 1}");
                    children.Add((groups[gi], childName));
                }
            }

            try
            {
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    ModelMeta.EnsureRegApp(db, tr);
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                    if (isFrame)
                    {
                        for (int ci = 0; ci < children.Count; ci++)
                        {
                            var (childIds, childName) = children[ci];
                            int sub = ci + 1;
                            // With num 3, the second group named 横框 and two solids, the layer name
                            // is "03-2-横框-2件".
                            string layerName = $"{num:D2}-{sub}-{childName}-{childIds.Count}件";
                            var layerId = EnsureHiddenLayer(lt, tr, layerName);
                            childLayers.Add(layerId);
                            // The name stored on the layer is read back; an empty result falls
                            // back to the requested name before entities are assigned to it.
                            string actual = ActualLayerName(tr, layerId);
                            if (string.IsNullOrEmpty(actual)) actual = layerName;
                            foreach (var id in childIds)
                            {
                                var ent = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                                ent.Layer = actual;
                                numbered[id] = num;
                                done.Add(id);
                                step++;
                                // A child's code is "number-sub", for example "3-2". The letter
                                // follows the number, not the child, so num 3 gives "C" and num 27
                                // gives "#27".
                                ModelMeta.WriteMeta(ent, new PanelMeta
                                {
                                    PanelCode = $"{num}-{sub}",
                                    Letter = num <= Letters.Length ? Letters[num - 1].ToString() : "#" + num,
                                    Step = step,
                                    HwCode = "",
                                    ExplodeVec = Vector3d.ZAxis,
                                    OrigPos = GetCenter(db, id),
                                    Exploded = false
                                });
                            }
                        }
                    }
                    else
                    {
                        // Counts add up across groups with the same number, so 2 solids and then 3
                        // more make a total of 5, and the layer is renamed to "05-侧板-5件".
                        int total = (counts.ContainsKey(num) ? counts[num] : 0) + fresh.Count;
                        counts[num] = total;
                        string layerName = $"{num:D2}-{names[num]}-{total}件";
                        // The layer is created the first time a number is seen. On later groups
                        // the existing record is renamed to the new total and switched off again.
                        if (!numLayers.TryGetValue(num, out var layerId) || layerId.IsNull)
                        {
                            layerId = EnsureHiddenLayer(lt, tr, layerName);
                            numLayers[num] = layerId;
                        }
                        else
                        {
                            var ltr = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForWrite);
                            if (ltr.Name != layerName) ltr.Name = layerName;
                            ltr.IsOff = true;
                        }
                        string actual = ActualLayerName(tr, layerId);
                        if (string.IsNullOrEmpty(actual)) actual = layerName;
                        foreach (var id in fresh)
                        {
                            var ent = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                            ent.Layer = actual;
                            numbered[id] = num;
                            done.Add(id);
                            step++;
                            ModelMeta.WriteMeta(ent, new PanelMeta
                            {
                                PanelCode = num.ToString(),
                                Letter = num <= Letters.Length ? Letters[num - 1].ToString() : "#" + num,
                                Step = step,
                                HwCode = "",
                                ExplodeVec = Vector3d.ZAxis,
                                OrigPos = GetCenter(db, id),
                                Exploded = false
                            });
                        }
                    }
                    // Everything for the group commits together. On an exception the message is
                    // printed and the loop moves on to the next number.
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n建图层/编号失败: " + ex.Message);
            }
            try { ed.Regen(); } catch { }

            try
            {
                ed.WriteMessage("\n--- 已编编号 ---");
                var lines = new List<string>();
                foreach (int k in numbered.Values.Distinct().OrderBy(x => x))
                {
                    string nm = names.ContainsKey(k) ? names[k] : $"板件{k}";
                    // Frame groups never update counts, so their totals are counted from the
                    // numbered map instead.
                    int cnt = counts.ContainsKey(k) ? counts[k] : numbered.Values.Count(v => v == k);
                    ed.WriteMessage($"\n{k:D2} {nm} = {cnt}件");
                    lines.Add($"{k:D2} {nm} = {cnt}件");
                }
                ed.WriteMessage("\n--------------");
                try { panel.SetNumbers(lines); } catch { }
            }
            catch { }
            // The next prompt defaults to one past the highest number used so far.
            num = maxNum + 1;
        }

        // 结束后恢复所有编号图层的显示
        try
        {
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                // The set of number layers and child layers is switched back on, each layer
                // guarded separately so one failure does not stop the rest.
                var toShow = new HashSet<ObjectId>(numLayers.Values);
                foreach (var id in childLayers) toShow.Add(id);
                foreach (var id in toShow)
                {
                    try { ((LayerTableRecord)tr.GetObject(id, OpenMode.ForWrite)).IsOff = false; } catch { }
                }
                tr.Commit();
            }
        }
        catch { }
        try { PanelNumberPanel.CloseCurrent(); } catch { }
        try { ed.SetImpliedSelection(new ObjectId[0]); } catch { }
        try { ed.Regen(); } catch { }

        // Counts distinct numbers actually assigned; numbers that were entered but never received
        // a selection are not included.
        int numCount = numbered.Values.Distinct().Count();
        string skipNote = skipped > 0 ? $"（另跳过 {skipped} 块已编号板件）" : "";
        ed.WriteMessage($"\n完成：{numbered.Count} 块板件 → {numCount} 个编号，图层已建并归入、已恢复显示。{skipNote}");
    }

    // 板件结构签名：排序后的三向尺寸 + 体积 + 整圆边（相对包围盒最小点），用于拼框子件分组
    static string StructureSig(Database db, ObjectId id)
    {
        // Builds a string that is equal for solids of the same shape. It holds the three extent
        // sizes sorted, so axis order does not matter, then the volume to two decimals, then each
        // full-circle edge as an offset from the extents minimum point plus its radius, rounded to
        // 3 places. For example, extents of 600 by 18 by 300 start the string with "18x300x600".
        // The circle offsets stay in world axes, so identical parts lying in different
        // orientations can differ in that part of the string.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
            var ext = ent.GeometricExtents;
            var min = ext.MinPoint;
            double vol = 0d;
            var circles = new List<(double, double, double, double)>();
            try
            {
                // An entity that is not a Solid3d keeps volume 0 and no circles. An exception
                // partway through the edge scan keeps the circles gathered so far.
                if (ent is Solid3d solid)
                {
                    vol = solid.MassProperties.Volume;
                    using (var brep = new Brep(solid))
                    {
                        foreach (var edge in brep.Edges)
                        {
                            if (BrepGeom.NativeCurve(edge) is CircularArc3d arc && IsFullCircle(arc))
                                circles.Add((Math.Round(arc.Center.X - min.X, 3),
                                             Math.Round(arc.Center.Y - min.Y, 3),
                                             Math.Round(arc.Center.Z - min.Z, 3),
                                             Math.Round(arc.Radius, 3)));
                        }
                    }
                }
            }
            catch { }
            tr.Commit();

            // Sorting the tuples makes the string independent of the order in which brep edges are
            // enumerated.
            circles.Sort();
            var dims = new[] { ext.MaxPoint.X - min.X, ext.MaxPoint.Y - min.Y, ext.MaxPoint.Z - min.Z };
            Array.Sort(dims);
            var sb = new StringBuilder();
            sb.Append($"{dims[0]:0.###}x{dims[1]:0.###}x{dims[2]:0.###}|{vol:0.##}|");
            foreach (var c in circles)
                sb.Append($"{c.Item1},{c.Item2},{c.Item3}:{c.Item4};");
            return sb.ToString();
        }
    }

    static bool IsFullCircle(CircularArc3d circ)
    {
        try
        {
            // An arc counts as a full circle when its sweep is within 1e-06 of 2π or above 6.28,
            // which also accepts sweeps about 0.003 radians short of a full turn. If reading the
            // angles throws, the arc is treated as not full.
            double sweep = Math.Abs(circ.EndAngle - circ.StartAngle);
            return Math.Abs(sweep - 2 * Math.PI) < 1e-06 || sweep > 6.28;
        }
        catch
        {
            return false;
        }
    }

    // 计算板件的中心点（用包围盒求出中心）
    static Point3d GetCenter(Database db, Autodesk.AutoCAD.DatabaseServices.ObjectId id)
    {
        // Returns the midpoint of the axis-aligned extents, not the mass centroid: min (0,0,0) and
        // max (600,18,300) give (300,9,150).
        Extents3d e;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            e = ((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents;
            tr.Commit();
        }
        return new Point3d((e.MinPoint.X + e.MaxPoint.X) / 2,
                           (e.MinPoint.Y + e.MaxPoint.Y) / 2,
                           (e.MinPoint.Z + e.MaxPoint.Z) / 2);
    }

    // 读 meta，无则返回 null
    static PanelMeta? ReadMetaSafe(Database db, Autodesk.AutoCAD.DatabaseServices.ObjectId id)
    {
        // Opens a read-only transaction just for this lookup and returns whatever ReadMeta gives,
        // including null when the entity has no meta.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var meta = ModelMeta.ReadMeta((Entity)tr.GetObject(id, OpenMode.ForRead));
            tr.Commit();
            return meta;
        }
    }

    /// <summary>整体刚体变换后把孔清单一起换算；清单为空时不改写。</summary>
    internal static void MoveHoleManifestWith(Solid3d panel, Matrix3d m)
    {
        // Each hole's center and axis are transformed by m. Axis is a vector, so translation in m
        // does not affect it. Name, diameter, depth and the through flag are copied unchanged,
        // with BlockName mapped to Name and OpenDia to Dia. Null rows are dropped, and an empty
        // manifest leaves the panel as it is. Any exception is swallowed, so the caller continues
        // either way.
        try
        {
            var cur = ShopDrawing.ExtractHolesFromManifest(panel);
            if (cur == null || cur.Count == 0) return;
            var fix = new List<ShopDrawing.HoleMeta>(cur.Count);
            foreach (var r in cur)
            {
                if (r == null) continue;
                fix.Add(new ShopDrawing.HoleMeta
                {
                    Name = r.BlockName ?? "",
                    Pos = r.Center.TransformBy(m),
                    Axis = r.Axis.TransformBy(m),
                    Dia = r.OpenDia,
                    Depth = r.Depth,
                    Through = r.Through
                });
            }
            if (fix.Count > 0) ShopDrawing.WriteHoleManifest(panel, fix);
        }
        catch { }
    }

    /// <summary>Transform 之后槽中心/方向也要一起搬，
    /// 否则平移/旋转后的板件还会拿旧坐标导出槽。</summary>
    internal static void MoveSlotManifestWith(Solid3d panel, Matrix3d m)
    {
        // Works the same way for slots: the center point and the Normal, U and V vectors are
        // transformed by m, while width, length, depth and the through flag stay as they are under
        // a rigid transform. The rebuilt list replaces the stored slot manifest only when it has
        // at least one entry.
        try
        {
            var cur = ShopDrawing.ExtractSlotsFromManifest(panel);
            if (cur == null || cur.Count == 0) return;
            var fix = new List<ShopDrawing.SlotMeta>(cur.Count);
            foreach (var r in cur)
            {
                if (r == null) continue;
                fix.Add(new ShopDrawing.SlotMeta
                {
                    Center = r.Center.TransformBy(m),
                    Normal = r.Normal.TransformBy(m),
                    U = r.U.TransformBy(m),
                    V = r.V.TransformBy(m),
                    Width = r.Width,
                    Length = r.Length,
                    Depth = r.Depth,
                    Through = r.Through
                });
            }
            if (fix.Count > 0) ShopDrawing.ReplaceSlotManifest(panel, fix);
        }
        catch { }
    }
}
