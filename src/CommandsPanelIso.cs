using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Peltaren
{
    /// <summary>成组线稿的公用件：模型空间、图层、成组量范围 / 平移 / 变换 / 压平、设视角、SOLPROF、缩放。</summary>
    public static class CommandsPanelIso
    {
        /// <summary>模型空间（布局里也显式取模型空间）；取不到 ⇒ Null。</summary>
        public static ObjectId ModelSpaceId(Database db, Transaction tr)
        {
            try { return CommandsExport.ModelSpaceId(db); }
            catch { return ObjectId.Null; }
        }

        /// <summary>有就取（不改它）；没有就建：颜色 aci、线型 linetype（null = 默认）、线宽 lw 毫米（&lt;0 = 默认）。线型没加载或出错 ⇒ Null。</summary>
        public static ObjectId EnsureLayer(Database db, Transaction tr, string name, short aci, string linetype, double lw)
        {
            try
            {
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (lt.Has(name)) return lt[name];
                var rec = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, aci) };
                if (!string.IsNullOrEmpty(linetype))
                {
                    var ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                    if (!ltt.Has(linetype)) return ObjectId.Null;
                    rec.LinetypeObjectId = ltt[linetype];
                }
                if (lw >= 0) rec.LineWeight = (LineWeight)(int)Math.Round(lw * 100);
                lt.UpgradeOpen();
                lt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                return rec.Id;
            }
            catch { return ObjectId.Null; }
        }

        /// <summary>一组图元的合并包围盒；一个也量不到 ⇒ false。</summary>
        public static bool TryGetGroupExtents(Transaction tr, IEnumerable<ObjectId> ids, out Extents3d ext)
        {
            ext = new Extents3d();
            bool any = false;
            foreach (ObjectId id in ids)
            {
                try
                {
                    var e = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (e == null || e.IsErased) continue;
                    Extents3d x = e.GeometricExtents;
                    if (any) ext.AddExtents(x); else { ext = x; any = true; }
                }
                catch { }
            }
            return any;
        }

        /// <summary>模型空间已有内容的最低 Y 与水平中点；空图 ⇒ hasContent = false。</summary>
        public static bool TryGetContentExtents(Database db, Transaction tr, out double minY, out double midX, out bool hasContent)
        {
            minY = midX = 0;
            ObjectId ms = ModelSpaceId(db, tr);
            Extents3d ext = new Extents3d();
            hasContent = !ms.IsNull && TryGetGroupExtents(tr, ((BlockTableRecord)tr.GetObject(ms, OpenMode.ForRead)).Cast<ObjectId>(), out ext);
            if (hasContent) { minY = ext.MinPoint.Y; midX = (ext.MinPoint.X + ext.MaxPoint.X) / 2; }
            return hasContent;
        }

        public static void MoveGroup(Transaction tr, List<ObjectId> ids, double dx, double dy, double dz)
            => ApplyMatrixToGroup(tr, ids, Matrix3d.Displacement(new Vector3d(dx, dy, dz)));

        public static void ApplyMatrixToGroup(Transaction tr, List<ObjectId> ids, Matrix3d m)
        {
            foreach (ObjectId id in ids)
            {
                try
                {
                    var e = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                    if (e != null && !e.IsErased) e.TransformBy(m);
                }
                catch { }
            }
        }

        /// <summary>世界 → 视图坐标：X = 右、Y = 上、Z = 视线方向上的深度（压平后再按需把 Z 移回 0）。</summary>
        public static Matrix3d FlattenMatrix(Vector3d axisX, Vector3d axisY, Vector3d viewDir)
            => Matrix3d.AlignCoordinateSystem(Point3d.Origin, axisX, axisY, viewDir, Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);

        public static void FlattenGroup(Transaction tr, List<ObjectId> ids, Vector3d axisX, Vector3d axisY, Vector3d viewDir)
            => ApplyMatrixToGroup(tr, ids, FlattenMatrix(axisX, axisY, viewDir));

        /// <summary>当前视口改看 viewDir 方向、以 center 为目标、视高 distance；失败 ⇒ false。</summary>
        public static bool SetViewDirection(Editor ed, Point3d center, Vector3d viewDir, double distance)
        {
            try
            {
                using (ViewTableRecord v = ed.GetCurrentView())
                {
                    double k = v.Height > 1e-9 ? v.Width / v.Height : 1.0;
                    v.ViewDirection = viewDir.GetNormal();
                    v.Target = center;
                    v.CenterPoint = new Point2d(0, 0);
                    v.Height = distance;
                    v.Width = distance * k;
                    ed.SetCurrentView(v);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>以当前视角对这些实体跑一次 SOLPROF（隐藏线分层、投影到平面），返回它新出的 PV-/PH- 线稿块。</summary>
        public static List<ObjectId> SolprofGroup(Editor ed, IEnumerable<ObjectId> ids)
        {
            var made = new List<ObjectId>();
            try
            {
                Database db = ed.Document.Database;
                var before = new HashSet<ObjectId>(SpaceEntities(db));
                ed.SetImpliedSelection(ids.ToArray());
                ed.Command("_.SOLPROF", "_Y", "_Y", "_Y");
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in SpaceEntities(db))
                    {
                        var br = before.Contains(id) ? null : tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                        if (br != null && (br.Layer.StartsWith("PV-", StringComparison.OrdinalIgnoreCase) || br.Layer.StartsWith("PH-", StringComparison.OrdinalIgnoreCase)))
                            made.Add(id);
                    }
                    tr.Commit();
                }
            }
            catch { }
            return made;
        }

        // 当前空间与模型空间里的全部图元
        static List<ObjectId> SpaceEntities(Database db)
        {
            var ids = new List<ObjectId>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId sp in new[] { ModelSpaceId(db, tr), db.CurrentSpaceId }.Distinct())
                    if (!sp.IsNull) ids.AddRange(((BlockTableRecord)tr.GetObject(sp, OpenMode.ForRead)).Cast<ObjectId>());
                tr.Commit();
            }
            return ids;
        }

        /// <summary>当前视口缩放到这块范围（视线方向不变）。</summary>
        public static void ZoomToExtents(Extents3d ext)
        {
            try
            {
                Editor ed = AcApp.DocumentManager.MdiActiveDocument.Editor;
                using (ViewTableRecord v = ed.GetCurrentView())
                {
                    Vector3d d = v.ViewDirection.GetNormal(), x = Vector3d.ZAxis.CrossProduct(d);
                    x = x.Length < 1e-9 ? Vector3d.XAxis : x.GetNormal();
                    Vector3d y = d.CrossProduct(x), s = ext.MaxPoint - ext.MinPoint;
                    double w = Math.Abs(s.X * x.X) + Math.Abs(s.Y * x.Y) + Math.Abs(s.Z * x.Z);
                    double h = Math.Abs(s.X * y.X) + Math.Abs(s.Y * y.Y) + Math.Abs(s.Z * y.Z);
                    double k = v.Height > 1e-9 ? v.Width / v.Height : 1.0;
                    v.Target = ext.MinPoint + s * 0.5;
                    v.CenterPoint = new Point2d(0, 0);
                    v.Height = Math.Max(Math.Max(h, w / k), 1e-6) * 1.05;
                    v.Width = v.Height * k;
                    ed.SetCurrentView(v);
                }
            }
            catch { }
        }
    }
}
