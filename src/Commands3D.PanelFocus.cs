/*
 * Greys out and focuses panels one at a time while they are labelled, and prepares numbering
 * layers. InitFade records each entity's colour in _origColors and fades it, and FocusPanel
 * repaints only the current and previous indices. ClearFade puts back the recorded colours, so it
 * depends on InitFade having run first. All three write through Paint, which opens each id for
 * write in one transaction and commits once. The layer helpers clean the name, then reuse or
 * create the layer switched off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace Peltaren;

/// <summary>
/// 板件标注 / 编号用的小工具：逐块标注时的淡显与聚焦，编号图层（建成关闭状态、名字去掉非法字符）。
/// </summary>
public partial class Commands3D
{
    /// <summary>Opaque / Faded 记的是透明程度（0 = 不透明），换成 Transparency 的 alpha。</summary>
    static Transparency Alpha(byte level) => new Transparency((byte)(255 - level));

    /// <summary>全部待标注板记下原色，再灰显淡出。</summary>
    public static void InitFade(Database db, List<ObjectId> ids)
    {
        // Colours from an earlier run are dropped, so ClearFade restores only what this run
        // recorded.
        _origColors.Clear();
        Paint(db, ids, (id, e) =>
        {
            _origColors[id] = e.Color;
            e.Color = FadedColor;
            e.Transparency = Alpha(Faded);
        });
    }

    /// <summary>当前这块红色不透明；上一块（prev，-1 = 没有）退回淡显。</summary>
    public static void FocusPanel(Database db, List<ObjectId> ids, int idx, int prev)
    {
        // Only the items at idx and prev pass the filter, and prev = -1 matches no index. idx must
        // be a valid index because ids[idx] is read.
        Paint(db, ids.Where((id, i) => i == idx || i == prev), (id, e) =>
        {
            bool on = id == ids[idx];
            e.Color = on ? FocusColor : FadedColor;
            e.Transparency = Alpha(on ? Opaque : Faded);
        });
    }

    /// <summary>颜色还原成 InitFade 记下的原色，透明度回到不透明。</summary>
    public static void ClearFade(Database db, List<ObjectId> ids)
    {
        Paint(db, ids, (id, e) =>
        {
            // Entities without a recorded colour keep their current colour and get only the
            // opacity reset; each restored entry is removed from the map.
            if (_origColors.TryGetValue(id, out var c)) { e.Color = c; _origColors.Remove(id); }
            e.Transparency = Alpha(Opaque);
        });
    }

    static void Paint(Database db, IEnumerable<ObjectId> ids, Action<ObjectId, Entity> act)
    {
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                // 一块改不动（已删除、锁定图层）不影响其余。
                try { if (tr.GetObject(id, OpenMode.ForWrite) is Entity e) act(id, e); } catch { }
            }
            // A single commit after the loop keeps every entity that was changed, even when some
            // ids failed.
            tr.Commit();
        }
    }

    /// <summary>
    /// 编号图层：名字先去掉非法字符；已有就沿用并关掉，没有就新建成关闭状态。lt 须已按写打开。
    /// </summary>
    public static ObjectId EnsureHiddenLayer(LayerTable lt, Transaction tr, string name)
    {
        // The lookup and the new record both use the cleaned name, so Has matches the name that is
        // actually stored.
        name = SanitizeLayerName(name);
        if (lt.Has(name))
        {
            ObjectId id = lt[name];
            ((LayerTableRecord)tr.GetObject(id, OpenMode.ForWrite)).IsOff = true;
            return id;
        }
        var rec = new LayerTableRecord { Name = name, IsOff = true };
        ObjectId nid = lt.Add(rec);
        // lt must already be open for write because Add modifies it.
        tr.AddNewlyCreatedDBObject(rec, true);
        return nid;
    }

    /// <summary>图层实际存的名字；读不到返回空串。</summary>
    public static string ActualLayerName(Transaction tr, ObjectId id)
    {
        try { return ((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name; }
        catch { return ""; }
    }

    /// <summary>图层名里不许出现的字符（&lt;&gt;/\":;?*|,=` 与控制字符）换成下划线，去首尾空白；空名给 "_"。</summary>
    public static string SanitizeLayerName(string s)
    {
        // Null becomes empty and the name is trimmed before replacement. For example, " a:b "
        // becomes "a_b", and an all-blank name becomes "_".
        var sb = new StringBuilder((s ?? "").Trim());
        for (int i = 0; i < sb.Length; i++)
            if ("<>/\\\":;?*|,=`".IndexOf(sb[i]) >= 0 || char.IsControl(sb[i])) sb[i] = '_';
        return sb.Length > 0 ? sb.ToString() : "_";
    }
}
