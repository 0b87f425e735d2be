using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Peltaren.Services;

namespace Peltaren
{
    /// <summary>包装：取板件（框选或全图）并按编号建排布行。</summary>
    public static partial class CommandsPack
    {
        /// <summary>板件从哪来：取消 / 框选 / 回车取全图。</summary>
        public enum PickMode { Cancelled, Selected, WholeDrawing }

        /// <summary>框选三维实体板件；直接回车 = 模型空间全部实体（由 CollectParts 挑已编号的），Esc = Cancelled。</summary>
        public static PickMode PickPanels(Editor ed, out List<ObjectId> ids)
        {
            ids = new List<ObjectId>();
            var flt = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") });
            var opts = new PromptSelectionOptions { MessageForAdding = "\n框选要装箱的已编号板件（直接回车 = 全图已编号板件；Esc 取消）: " };
            PromptSelectionResult sel = ed.GetSelection(opts, flt);
            if (sel.Status == PromptStatus.Cancel) return PickMode.Cancelled;
            if (sel.Status == PromptStatus.OK && sel.Value.Count > 0)
            {
                ids.AddRange(sel.Value.GetObjectIds());
                return PickMode.Selected;
            }
            Database db = ed.Document.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                    ids.Add(id);
                tr.Commit();
            }
            return PickMode.WholeDrawing;
        }

        /// <summary>
        /// 已编号板件按编号（不分大小写）合并成排布行：Qty = 同号块数，长/宽/厚按第一块自身的长轴/法向量；
        /// samples 记下每个编号的第一块（出图时克隆它）。包装、平铺、步骤图层上的副本不算；没编号的只计数。
        /// </summary>
        public static List<PackLayout.Part> CollectParts(Database db, List<ObjectId> ids, out int skippedNoCode, Dictionary<string, ObjectId> samples)
        {
            skippedNoCode = 0;
            var rows = new List<PackLayout.Part>();
            var rowOf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids ?? new List<ObjectId>())
                {
                    Solid3d s = null;
                    try { s = tr.GetObject(id, OpenMode.ForRead) as Solid3d; } catch { }
                    if (s == null || s.IsErased) continue;
                    string ly = s.Layer ?? "";
                    if (CommandsPack3D.IsPackLayerName(ly) || StepAssembly.IsProductLayer(ly)
                        || ly.StartsWith("PELTAREN_SPREAD", StringComparison.OrdinalIgnoreCase)) continue;
                    string code = Commands3D.ReadPanelLabelCode(s);
                    if (string.IsNullOrEmpty(code)) { skippedNoCode++; continue; }
                    if (rowOf.TryGetValue(code, out int at))
                    {
                        // Part is a struct: the copy is changed and put back.
                        var p = rows[at]; p.Qty++; rows[at] = p;
                        continue;
                    }
                    double l, w, t;
                    SizeOf(s, out l, out w, out t);
                    rowOf[code] = rows.Count;
                    rows.Add(new PackLayout.Part { Code = code, Name = Commands3D.ReadPanelRoleName(s), L = l, W = w, T = t, Qty = 1 });
                    if (samples != null) samples[code] = id;
                }
                tr.Commit();
            }
            return rows;
        }

        /// <summary>
        /// 板在自身坐标里的长、宽、厚：克隆一份，按 长轴→X、法向×长轴→Y、法向→Z 摆正（与 CommandsPack3D.MakeRealBoard 同一摆法）再量外包；
        /// 求不出姿态就按世界外包从大到小取。
        /// </summary>
        private static void SizeOf(Solid3d s, out double l, out double w, out double t)
        {
            Extents3d e = s.GeometricExtents;
            try
            {
                var o = Commands3D.ComputeOrientationCore(s, false);
                Vector3d x = o.Item1.GetNormal(), z = o.Item2.GetNormal(), y = z.CrossProduct(x).GetNormal();
                using (var c = (Solid3d)s.Clone())
                {
                    c.TransformBy(Matrix3d.AlignCoordinateSystem(Point3d.Origin, x, y, z, Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis));
                    e = c.GeometricExtents;
                }
                l = e.MaxPoint.X - e.MinPoint.X; w = e.MaxPoint.Y - e.MinPoint.Y; t = e.MaxPoint.Z - e.MinPoint.Z;
            }
            catch
            {
                var d = new[] { e.MaxPoint.X - e.MinPoint.X, e.MaxPoint.Y - e.MinPoint.Y, e.MaxPoint.Z - e.MinPoint.Z };
                Array.Sort(d);
                l = d[2]; w = d[1]; t = d[0];
            }
        }
    }
}
