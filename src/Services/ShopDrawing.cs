/*
 * Turns a panel Solid3d into data for shop drawings: a world-aligned frame from its bounding box,
 * projected 3D edge entities flagged visible or hidden, and six 2D view profiles that are
 * recentred and then emitted as entities or drawn as a drag preview. Hole records come from three
 * sources (full circles in the solid's boundary, a hole list stored in the solid's XData, and
 * hole-library block references in model space), which are filtered to the panel's box and merged.
 * Hole and slot lists are written back to XData as one group per registered application name,
 * copying other applications' groups unchanged. Each call overwrites the static Last* diagnostic
 * fields, which reflect only the most recent call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Face = Autodesk.AutoCAD.BoundaryRepresentation.Face;
using Edge = Autodesk.AutoCAD.BoundaryRepresentation.Edge;

namespace Peltaren.Services
{
    public static class ShopDrawing
    {
        // ============================================================
        // 墙板三视图 — 提取层
        // ============================================================

        #region 0. 常量

        /// <summary>孔库块名前缀。</summary>
        const string Prefix = "PL_HOLE";
        /// <summary>
        /// XData application names that group the records. Readers switch into a group at each
        /// registered-application-name entry and out of it at the next one, so only ASCII strings
        /// between the matching name and the next name are treated as hole or slot records.
        /// </summary>
        const string HolesApp = "PELTAREN_3D_HOLES";
        const string SlotsApp = "PELTAREN_3D_SLOTS";
        /// <summary>
        /// Writers always start slot records with SlotHead. Records starting with SlotHeadLegacy
        /// are only counted by CountLegacySlotRecords; ParseSlotRecord rejects them.
        /// </summary>
        const string SlotHead = "SLOT2";
        const string SlotHeadLegacy = "SLOT1";

        #endregion

        #region 1. 几何计算

        /// <summary>取板体（Solid3d）的 PanelFrame：包围盒中心 + 三个局部轴</summary>
        public static PanelFrame ExtractFrame(Solid3d solid)
        {
            // The extents are the solid's world-axis bounding box, so the frame axes are always
            // world axes, whatever the panel's orientation.
            Extents3d ext = solid.GeometricExtents;
            Point3d center = new Point3d(
                (ext.MinPoint.X + ext.MaxPoint.X) / 2.0,
                (ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0,
                (ext.MinPoint.Z + ext.MaxPoint.Z) / 2.0);
            // Box side lengths. Example: a 600 × 18 × 720 box gives lx=600, ly=18, lz=720; the Y
            // branch below is taken, so N=Y, U=X, V=Z, Lu=600, Lv=720, T=18.
            double lx = ext.MaxPoint.X - ext.MinPoint.X;
            double ly = ext.MaxPoint.Y - ext.MinPoint.Y;
            double lz = ext.MaxPoint.Z - ext.MinPoint.Z;

            // 厚度方向取包围盒最短边。
            Vector3d N; Vector3d U; Vector3d V; double Lu, Lv, T;
            // Ties go to Z first and then Y, so a cube takes Z as its thickness direction.
            if (lz <= lx && lz <= ly)
            {
                N = Vector3d.ZAxis; U = Vector3d.XAxis; V = Vector3d.YAxis;
                Lu = lx; Lv = ly; T = lz;
            }
            else if (ly <= lx && ly <= lz)
            {
                N = Vector3d.YAxis; U = Vector3d.XAxis; V = Vector3d.ZAxis;
                Lu = lx; Lv = lz; T = ly;
            }
            else
            {
                N = Vector3d.XAxis; U = Vector3d.YAxis; V = Vector3d.ZAxis;
                Lu = ly; Lv = lz; T = lx;
            }

            var frame = new PanelFrame
            {
                Center = center,
                U = U,
                V = V,
                N = N,
                Lu = Lu,
                Lv = Lv,
                T = T
            };

            // Six planes, one through the centre of each box face with an outward normal, in the
            // order −X, +X, −Y, +Y, −Z, +Z.
            var faces = new List<Plane>();
            faces.Add(new Plane(new Point3d(ext.MinPoint.X, center.Y, center.Z), Vector3d.XAxis.Negate()));
            faces.Add(new Plane(new Point3d(ext.MaxPoint.X, center.Y, center.Z), Vector3d.XAxis));
            faces.Add(new Plane(new Point3d(center.X, ext.MinPoint.Y, center.Z), Vector3d.YAxis.Negate()));
            faces.Add(new Plane(new Point3d(center.X, ext.MaxPoint.Y, center.Z), Vector3d.YAxis));
            faces.Add(new Plane(new Point3d(center.X, center.Y, ext.MinPoint.Z), Vector3d.ZAxis.Negate()));
            faces.Add(new Plane(new Point3d(center.X, center.Y, ext.MaxPoint.Z), Vector3d.ZAxis));
            frame.Faces = faces;
            return frame;
        }

        /// <summary>
        /// 从实体边界（Brep）提取投影到指定方向视图的边缘实体列表，并处理"隐藏线"判断。
        /// projOrigin: 返回的投影原点
        /// </summary>
        public static List<ProjectedEntity> ExtractViewEntities(Solid3d solid, Vector3d viewDir, out Point3d projOrigin)
        {
            // A null solid returns an empty list and leaves projOrigin at the world origin.
            var result = new List<ProjectedEntity>();
            projOrigin = Point3d.Origin;
            if (solid == null) return result;

            PanelFrame frame     = ExtractFrame(solid);
            Vector3d   vd        = viewDir.GetNormal();
            // The projection plane passes through the box centre and is perpendicular to the view
            // direction. Every projected entity below is a 3D world entity lying on that plane,
            // not a 2D drawing in paper coordinates.
            BuildProjectionAxes(vd, out Vector3d xp, out Vector3d yp);
            projOrigin = frame.Center;

            // Any failure while building the Brep or walking its faces clears the whole result. A
            // failure on a single edge in step 2 only skips that edge.
            try
            {
                using (var brep = new Brep(solid))
                {
                    // ── 第 1 步：建立"边 → 邻接面外法向"映射，判断隐藏/可见 ──
                    var edgeNormals = new Dictionary<string, List<Vector3d>>();
                    // Each face's normal is recorded under every edge of its loops, so an edge
                    // shared by two faces collects two normals. Faces whose normal cannot be
                    // computed come back as a zero vector and contribute nothing, so their edges
                    // may carry only one normal or none.
                    foreach (Face face in brep.Faces)
                    {
                        Vector3d faceNormal = FaceNormal(face);
                        if (faceNormal.Length < 1e-6) continue;
                        faceNormal = faceNormal.GetNormal();

                        foreach (BoundaryLoop loop in face.Loops)
                        {
                            foreach (Edge edge in loop.Edges)
                            {
                                AddEdgeNormal(edgeNormals, edge, faceNormal);
                            }
                        }
                    }

                    // ── 第 2 步：提取边并投影 ──
                    var seenEdge = new HashSet<string>();
                    // Edges are deduplicated by their endpoint key. Any two edges with the same
                    // rounded endpoints, such as a line and an arc between the same vertices,
                    // produce only the first entity met.
                    foreach (Edge edge in brep.Edges)
                    {
                        string eKey = EdgeKey(edge);
                        if (seenEdge.Contains(eKey)) continue;
                        seenEdge.Add(eKey);

                        // Visibility comes from EdgeVisible: the edge is visible if any adjacent
                        // face normal has a positive dot product with the view direction, or if no
                        // normal was recorded for it.
                        bool visible = EdgeVisible(edgeNormals, edge, vd);

                        try
                        {
                            Curve3d cv = BrepGeom.NativeCurve(edge);
                            if (cv == null) continue;

                            Entity projEnt = CreateProjectedEntity(cv, xp, yp, projOrigin);
                            if (projEnt != null)
                                result.Add(new ProjectedEntity { Entity = projEnt, Visible = visible });
                        }
                        catch { }
                    }
                }
            }
            catch
            {
                result.Clear();
            }
            return result;
        }

        /// <summary>
        /// up is X unless the view runs along X, in which case it is Y. Because xp ⊥ viewDir, xp ×
        /// yp equals viewDir. Example: viewDir = +Z gives xp = X × Z = −Y and yp = Z × (−Y) = +X.
        /// </summary>
        public static void BuildProjectionAxes(Vector3d viewDir, out Vector3d xp, out Vector3d yp)
        {
            Vector3d up = Vector3d.XAxis;
            if (viewDir.IsParallelTo(Vector3d.XAxis, new Tolerance(0.001, 0.001)))
                up = Vector3d.YAxis;
            xp = up.CrossProduct(viewDir).GetNormal();
            yp = viewDir.CrossProduct(xp).GetNormal();
        }

        /// <summary>
        /// Line segments stay exact lines, circular arcs get special cases, elliptical arcs become
        /// 64-segment polylines, and any other curve type becomes a 48-segment polyline.
        /// </summary>
        static Entity CreateProjectedEntity(Curve3d cv, Vector3d xp, Vector3d yp, Point3d origin)
        {
            if (cv is LineSegment3d seg)
            {
                Point3d p1 = ProjectPoint(seg.StartPoint, xp, yp, origin);
                Point3d p2 = ProjectPoint(seg.EndPoint, xp, yp, origin);
                return new Line(p1, p2);
            }
            if (cv is CircularArc3d circ)
                return CreateProjectedCircularArc(circ, xp, yp, origin);
            if (cv is EllipticalArc3d ell)
                return CreateProjectedEllipticalArc(ell, xp, yp, origin);
            return CreateProjectedPolyline(cv, xp, yp, origin, 48);
        }

        /// <summary>
        /// Removes the component of (pt − origin) along xp × yp, leaving a world point on the
        /// projection plane. Example: origin at 0, xp=−Y, yp=X, pt=(10,20,30) gives px=−20 and
        /// py=10, and the result is (10,20,0).
        /// </summary>
        static Point3d ProjectPoint(Point3d pt, Vector3d xp, Vector3d yp, Point3d origin)
        {
            Vector3d rel = pt - origin;
            double px = rel.DotProduct(xp);
            double py = rel.DotProduct(yp);
            return origin + px * xp + py * yp;
        }

        /// <summary>
        /// align is |cos| of the angle between the arc's plane normal and the view direction. Above
        /// 0.9999 the arc faces the viewer and keeps its true size. Below 0.001 it is seen edge-on
        /// as a line. Anything in between becomes a sampled polyline.
        /// </summary>
        static Entity CreateProjectedCircularArc(CircularArc3d circ, Vector3d xp, Vector3d yp, Point3d origin)
        {
            Point3d c = circ.Center;
            Vector3d n = circ.Normal.GetNormal();
            double radius = circ.Radius;
            double align = Math.Abs(n.DotProduct(xp.CrossProduct(yp)));

            if (align > 0.9999)
            {
                Point3d projC = ProjectPoint(c, xp, yp, origin);
                Point3d refPt = c + radius * circ.ReferenceVector;
                Vector3d refV = ProjectPoint(refPt, xp, yp, origin) - projC;
                // The rotation is the angle of the projected reference vector, taken from its
                // world X and Y components. It is added to the arc's own start and end angles.
                double rotAngle = Math.Atan2(refV.Y, refV.X);

                // The full-circle test must come first, because an Arc built from angles 0 to 2π
                // is not a Circle entity.
                if (IsFullCircle(circ))
                    return new Circle(projC, xp.CrossProduct(yp).GetNormal(), radius);
                return new Arc(projC, xp.CrossProduct(yp).GetNormal(), radius, circ.StartAngle + rotAngle, circ.EndAngle + rotAngle);
            }

            if (align < 0.001)
            {
                // The edge-on case draws the diameter between the two ends of the arc's reference
                // vector as a single projected line.
                Point3d pA = c + radius * circ.ReferenceVector;
                Point3d pB = c - radius * circ.ReferenceVector;
                return new Line(ProjectPoint(pA, xp, yp, origin), ProjectPoint(pB, xp, yp, origin));
            }

            return CreateProjectedEllipseApprox(circ, xp, yp, origin, 48);
        }

        static Entity CreateProjectedEllipticalArc(EllipticalArc3d ell, Vector3d xp, Vector3d yp, Point3d origin)
        {
            return CreateProjectedPolyline(ell, xp, yp, origin, 64);
        }

        /// <summary>
        /// Fewer than two sample points, for example when the curve's parameter interval is
        /// infinite, yields null, and the caller then adds nothing.
        /// </summary>
        static Entity CreateProjectedPolyline(Curve3d cv, Vector3d xp, Vector3d yp, Point3d origin, int segments)
        {
            Point3dCollection pts = SampleCurve(cv, segments);
            if (pts.Count < 2) return null;
            var pl = new Polyline();
            Vector3d nrm = xp.CrossProduct(yp).GetNormal();
            pl.Normal = nrm;
            // Vertices must be given in the polyline's own coordinate system. WorldToPlane maps
            // the projected points into it: X and Y become the vertex and Z becomes the elevation.
            // All points lie on one plane, so each iteration writes the same elevation.
            Matrix3d toOcs = Matrix3d.WorldToPlane(nrm);
            for (int j = 0; j < pts.Count; j++)
            {
                Point3d proj = ProjectPoint(pts[j], xp, yp, origin).TransformBy(toOcs);
                // The projected point is taken into the polyline's own coordinate system, so the
                // polyline lies on the projection plane.
                pl.AddVertexAt(j, new Point2d(proj.X, proj.Y), 0, 0, 0);
                pl.Elevation = proj.Z;
            }
            pl.Closed = false;
            return pl;
        }

        /// <summary>
        /// Samples n+1 points over a whole turn (angle 0 to 2π), using the reference vector and
        /// refV × normal as the two in-plane directions. The last point repeats the first, and the
        /// polyline is also marked Closed.
        /// </summary>
        static Entity CreateProjectedEllipseApprox(CircularArc3d circ, Vector3d xp, Vector3d yp, Point3d origin, int n)
        {
            Point3d c = circ.Center;
            double r = circ.Radius;
            Vector3d refV = circ.ReferenceVector;
            var pts = new Point3dCollection();
            for (int j = 0; j <= n; j++)
            {
                double angle = 2 * Math.PI * j / n;
                Point3d p = c + r * (Math.Cos(angle) * refV + Math.Sin(angle) * refV.CrossProduct(circ.Normal));
                pts.Add(ProjectPoint(p, xp, yp, origin));
            }
            var pl = new Polyline();
            Vector3d nrm = xp.CrossProduct(yp).GetNormal();
            pl.Normal = nrm;
            Matrix3d toOcs = Matrix3d.WorldToPlane(nrm);
            for (int j = 0; j < pts.Count; j++)
            {
                Point3d q = pts[j].TransformBy(toOcs);
                pl.AddVertexAt(j, new Point2d(q.X, q.Y), 0, 0, 0);
                pl.Elevation = q.Z;
            }
            pl.Closed = true;
            return pl;
        }

        /// <summary>
        /// A sweep counts as full when it is within 1e-6 of 2π or above 6.28 (2π ≈ 6.2832). If
        /// reading the angles throws, the arc is treated as not full.
        /// </summary>
        static bool IsFullCircle(CircularArc3d circ)
        {
            try
            {
                double span = Math.Abs(circ.EndAngle - circ.StartAngle);
                return Math.Abs(span - 2 * Math.PI) < 1e-6 || span > 6.28;
            }
            catch { return false; }
        }

        /// <summary>
        /// Takes n+1 evenly spaced parameters with both ends included. Example: n=2 on [0,10]
        /// evaluates 0, 5 and 10. An infinite interval returns an empty collection.
        /// </summary>
        static Point3dCollection SampleCurve(Curve3d cv, int n)
        {
            var pts = new Point3dCollection();
            try
            {
                Interval iv = cv.GetInterval();
                double p1 = iv.LowerBound, p2 = iv.UpperBound;
                if (double.IsInfinity(p1) || double.IsInfinity(p2)) return pts;
                for (int j = 0; j <= n; j++)
                {
                    double p = p1 + (p2 - p1) * j / n;
                    pts.Add(cv.EvaluatePoint(p));
                }
            }
            catch
            {
                try
                {
                    foreach (PointOnCurve3d pc in cv.GetSamplePoints(n))
                        pts.Add(pc.Point);
                }
                catch { }
            }
            return pts;
        }

        /// <summary>
        /// 封边符号：bandEdges[0..3] 依次为 +V、-V、-U、+U 边，每条封边画三处短线。
        /// </summary>
        public static List<BandSymbol> GetEdgeBandSymbols(PanelFrame frame, bool[] bandEdges, double tickLen = 4.0)
        {
            // A null array or one shorter than four returns no symbols. Ticks lie in the frame's
            // U–V plane through the centre, not on the panel surface.
            var result = new List<BandSymbol>();
            if (bandEdges == null || bandEdges.Length < 4) return result;

            double hu = frame.Lu / 2.0;
            double hv = frame.Lv / 2.0;
            double t = tickLen;
            Point3d c = frame.Center;
            Vector3d u = frame.U;
            Vector3d v = frame.V;

            // Each enabled edge gets ticks at its middle and at ±80% of its half length. Each tick
            // is offset tickLen outward from the edge and runs 1.4·tickLen parallel to it.
            // Example: Lu=600, tickLen=4 puts +V ticks at s = 0, ±240 along U, 4 mm beyond the
            // edge, spanning ±2.8 along U.
            if (bandEdges[0])
            {
                foreach (double s in new[] { 0.0, hu * 0.8, -hu * 0.8 })
                {
                    Point3d p = c + s * u + hv * v;
                    result.Add(new BandSymbol { P1 = p + t * 0.7 * u + t * v, P2 = p - t * 0.7 * u + t * v });
                }
            }
            if (bandEdges[1])
            {
                foreach (double s in new[] { 0.0, hu * 0.8, -hu * 0.8 })
                {
                    Point3d p = c + s * u - hv * v;
                    result.Add(new BandSymbol { P1 = p + t * 0.7 * u - t * v, P2 = p - t * 0.7 * u - t * v });
                }
            }
            if (bandEdges[2])
            {
                foreach (double s in new[] { 0.0, hv * 0.8, -hv * 0.8 })
                {
                    Point3d p = c - hu * u + s * v;
                    result.Add(new BandSymbol { P1 = p - t * u + t * 0.7 * v, P2 = p - t * u - t * 0.7 * v });
                }
            }
            if (bandEdges[3])
            {
                foreach (double s in new[] { 0.0, hv * 0.8, -hv * 0.8 })
                {
                    Point3d p = c + hu * u + s * v;
                    result.Add(new BandSymbol { P1 = p + t * u + t * 0.7 * v, P2 = p + t * u - t * 0.7 * v });
                }
            }
            return result;
        }

        #endregion

        #region 2. 孔数据 & 备份（XData）

        /// <summary>Solid3d 上 PELTAREN_3D_HOLES 的一条记录。</summary>
        public class HoleMeta
        {
            public Point3d Pos;      // 开口点
            public Vector3d Axis;    // 指向板内
            public double Dia;       // 开口直径
            public double Depth;     // 板内深度 mm；0 = 未知或穿透
            public bool Through;     // 穿透孔
            public string Name = ""; // 原始块名
        }

        /// <summary>板边槽备份记录（SLOT2）。</summary>
        public class SlotMeta
        {
            public Point3d Center;    // 开口矩形中心
            public Vector3d Normal;   // 槽内法向（由开口指向板内）
            public Vector3d U;        // 开口矩形的槽长方向
            public Vector3d V;        // 开口矩形的槽宽方向
            public double Width;      // 槽宽
            public double Length;     // 槽长
            public double Depth;      // 槽深
            public bool Through;      // 是否过板
        }

        /// <summary>
        /// Reset at the start of each ExtractHolesFromGeometry call. They hold the exception text
        /// and the number of full circles found by that call.
        /// </summary>
        public static string LastGeomHoleError = "";
        public static int LastGeomCircleCount = 0;

        /// <summary>最近一次写孔清单/槽清单的错误，供命令帮助诊断。</summary>
        public static string LastHoleManifestError = "";
        /// <summary>
        /// Reset by AppendSlotManifest and ReplaceSlotManifest, and set only when assigning the
        /// XData throws.
        /// </summary>
        public static string LastSlotManifestError = "";

        /// <summary>
        /// Uses invariant culture and up to three decimals, with trailing zeros dropped. Example:
        /// 12.5000 gives "12.5" and 1.23456 gives "1.235". Slot centres and sizes are stored at
        /// this precision, vectors at six decimals.
        /// </summary>
        static string Fmt3(double v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        static string Fmt6(double v)
        {
            return v.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fields are comma-joined. This works only because invariant culture always uses '.' for
        /// decimals, so the reader's split on ',' stays unambiguous.
        /// </summary>
        static string FmtP(Point3d p)
        {
            return Fmt3(p.X) + "," + Fmt3(p.Y) + "," + Fmt3(p.Z);
        }

        static string FmtV(Vector3d v)
        {
            return Fmt6(v.X) + "," + Fmt6(v.Y) + "," + Fmt6(v.Z);
        }

        /// <summary>孔收集统计。</summary>
        public class HoleCollectStats
        {
            /// <summary>
            /// Filled by CollectHolesUnified. FromManifest is set only when the manifest yields
            /// holes inside the box; otherwise FromBlocks is set from the block fallback. Dropped
            /// totals holes lost to the box filters and to failed matching.
            /// </summary>
            public int FromManifest;
            public int FromBlocks;
            public int FromGeometry;
            public int Dropped;
            public int Repaired;
            /// <summary>清单原件数（未经框内筛选）。</summary>
            public int RawManifest;
            /// <summary>几何原件数（未经框内筛选）。</summary>
            public int RawGeometry;
            /// <summary>被摆正的轴样例。</summary>
            public string RepairedSample = "";
        }

        /// <summary>从模型空间里落在板包围盒（外扩 2mm）内的孔库块读孔。</summary>
        public static List<HoleRec> ExtractHolesFromBlocks(Database db, Transaction tr, Solid3d panel)
        {
            // The box is grown by 2 mm on every side, and only each block's insertion point is
            // tested against it.
            Extents3d ext = panel.GeometricExtents;
            Point3d lo = new Point3d(ext.MinPoint.X - 2.0, ext.MinPoint.Y - 2.0, ext.MinPoint.Z - 2.0);
            Point3d hi = new Point3d(ext.MaxPoint.X + 2.0, ext.MaxPoint.Y + 2.0, ext.MaxPoint.Z + 2.0);
            var result = new List<HoleRec>();

            BlockTableRecord ms = null;
            try
            {
                // If model space cannot be opened, the result is an empty list rather than an
                // exception.
                ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            }
            catch { }
            if (ms == null) return result;

            foreach (ObjectId id in ms)
            {
                // Only model-space entities whose class name is exactly a block reference are
                // opened. Other entity types are filtered out before GetObject.
                if (id.ObjectClass.Name != "AcDbBlockReference") continue;
                var br = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                if (!HoleLibrary.IsHoleBlock(br.Name)) continue;

                Point3d pos = br.Position;
                if (pos.X < lo.X || pos.X > hi.X || pos.Y < lo.Y || pos.Y > hi.Y || pos.Z < lo.Z || pos.Z > hi.Z)
                    continue;

                Vector3d axis = Vector3d.ZAxis;
                try
                {
                    // The hole axis is the block's own Z axis after its transform. A zero-length
                    // or unreadable axis falls back to world Z.
                    axis = br.BlockTransform.CoordinateSystem3d.Zaxis;
                    axis = axis.Length < 1e-6 ? Vector3d.ZAxis : axis.GetNormal();
                }
                catch { }

                var parsed = ParseHoleName(br.Name);
                // Through holes get depth 0. Other holes take the depth from the second field of a
                // T/B block name, which is 0 for other name forms.
                bool through = parsed.Kind == HoleLibrary.HoleKind.Through;
                result.Add(new HoleRec
                {
                    Center = pos,
                    Axis = axis,
                    Kind = parsed.Kind,
                    OpenDia = parsed.OpenDia,
                    InnerDia = parsed.InnerDia,
                    BlockName = br.Name,
                    Depth = through ? 0.0 : ParseHoleDepth(br.Name),
                    Through = through,
                    Src = "孔块"
                });
            }
            return result;
        }

        /// <summary>从板实体 XData 的孔清单读孔。</summary>
        public static List<HoleRec> ExtractHolesFromManifest(Solid3d panel)
        {
            var result = new List<HoleRec>();
            ResultBuffer rb = panel.XData;
            if (rb == null) return result;

            // Walks the whole XData array. inHoles turns on at the HolesApp name and off at any
            // other application name, so records of other applications are never parsed.
            bool inHoles = false;
            foreach (TypedValue tv in rb.AsArray())
            {
                if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                {
                    inHoles = (string)tv.Value == HolesApp;
                    continue;
                }
                if (!inHoles || tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString) continue;

                // Record layout is name|x,y,z|ax,ay,az, optionally followed by |dia|depth|through.
                // Records with fewer than three fields, or any coordinate that fails to parse, are
                // skipped silently.
                string[] f = ((string)tv.Value).Split('|');
                if (f.Length < 3) continue;
                string[] ps = f[1].Split(',');
                string[] ax = f[2].Split(',');
                double px, py, pz, vx, vy, vz;
                if (ps.Length != 3 || ax.Length != 3 ||
                    !TryNum(ps[0], out px) || !TryNum(ps[1], out py) || !TryNum(ps[2], out pz) ||
                    !TryNum(ax[0], out vx) || !TryNum(ax[1], out vy) || !TryNum(ax[2], out vz))
                    continue;

                var parsed = ParseHoleName(f[0]);
                double openDia = parsed.OpenDia;
                double depth;
                bool through;
                // Six-field records, as written by WriteHoleManifest, take the stored diameter
                // when it is above 0.01 and the diameter from the name otherwise. A stored through
                // flag of "1" forces depth to 0. Example: "…|0|12|0" keeps the name's diameter
                // with depth 12, blind.
                if (f.Length >= 6)
                {
                    double dia;
                    TryNum(f[3], out dia);
                    openDia = dia > 0.01 ? dia : parsed.OpenDia;
                    TryNum(f[4], out depth);
                    through = f[5] == "1";
                    if (through) depth = 0.0;
                }
                else
                {
                    // Records with three to five fields derive through and depth from the block
                    // name alone.
                    through = parsed.Kind == HoleLibrary.HoleKind.Through;
                    depth = through ? 0.0 : ParseHoleDepth(f[0]);
                }

                result.Add(new HoleRec
                {
                    Center = new Point3d(px, py, pz),
                    Axis = new Vector3d(vx, vy, vz).GetNormal(),
                    Kind = parsed.Kind,
                    OpenDia = openDia,
                    InnerDia = parsed.InnerDia,
                    BlockName = f[0],
                    Depth = depth,
                    Through = through,
                    Src = "清单"
                });
            }
            return result;
        }

        /// <summary>从板实体几何（整圆端面）读孔。</summary>
        public static List<HoleRec> ExtractHolesFromGeometry(Solid3d panel)
        {
            // Builds holes from full circles in the solid's boundary. Arcs are merged into circles
            // first, then coaxial circles of equal radius are grouped. Any exception yields an
            // empty list and leaves its text in LastGeomHoleError.
            var result = new List<HoleRec>();
            LastGeomHoleError = "";
            LastGeomCircleCount = 0;
            try
            {
                using (var brep = new Brep(panel))
                {
                    var circles = CollectCirclesForHoles(brep);
                    LastGeomCircleCount = circles == null ? 0 : circles.Count;
                    result = GroupCirclesToHoles(circles, panel) ?? result;
                }
            }
            catch (System.Exception ex)
            {
                LastGeomHoleError = ex.GetType().Name + ": " + ex.Message;
                result = new List<HoleRec>();
            }
            foreach (HoleRec h in result)
                h.Src = "几何";
            return result;
        }

        /// <summary>从 "PL_HOLE_T..."/"PL_HOLE_B..." 块名读孔深（第二段），读不到为 0。</summary>
        public static double ParseHoleDepth(string name)
        {
            // Example: "PL_HOLE_B8_12" leaves body "B8_12", side 'B', parts "8" and "12", depth
            // 12. "PL_HOLE_B8" has one part and returns 0. The prefix match ignores case, and
            // names whose body starts with any letter other than T or B return 0.
            if (string.IsNullOrEmpty(name) || !name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return 0.0;
            string body = name.Substring(Prefix.Length).TrimStart('_');
            if (body.Length == 0) return 0.0;
            char side = char.ToUpperInvariant(body[0]);
            if (side != 'T' && side != 'B') return 0.0;
            string[] parts = body.Substring(1).Split('_');
            if (parts.Length < 2) return 0.0;
            double depth;
            if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out depth)) return 0.0;
            return depth;
        }

        /// <summary>
        /// 把孔写进 3D 板实体 XData：本应用名下的记录整组替换，其它应用名下的记录原样保留。
        /// </summary>
        public static void WriteHoleManifest(Solid3d panel, List<HoleMeta> holes)
        {
            LastHoleManifestError = "";
            // A null or empty list returns before XData is touched, so an existing hole list is
            // left in place rather than cleared.
            if (holes == null || holes.Count == 0) return;
            // The application name must be in the drawing's RegApp table before XData can be
            // attached under it, so registration comes first.
            EnsureHolesRegApp(panel == null ? null : panel.Database);
            CultureInfo inv = CultureInfo.InvariantCulture;
            var recs = new List<TypedValue> { new TypedValue((int)DxfCode.ExtendedDataRegAppName, HolesApp) };
            foreach (HoleMeta h in holes)
            {
                if (h == null) continue;
                // Doubles use the "R" round-trip format, so reading the record back returns the
                // exact values written. Null entries are skipped.
                string rec =
                    (h.Name ?? "") + "|" +
                    h.Pos.X.ToString("R", inv) + "," + h.Pos.Y.ToString("R", inv) + "," + h.Pos.Z.ToString("R", inv) + "|" +
                    h.Axis.X.ToString("R", inv) + "," + h.Axis.Y.ToString("R", inv) + "," + h.Axis.Z.ToString("R", inv) + "|" +
                    h.Dia.ToString("R", inv) + "|" +
                    h.Depth.ToString("R", inv) + "|" +
                    (h.Through ? "1" : "0");
                recs.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, rec));
            }
            // 保留其它应用名下的记录
            try
            {
                // The new hole group goes first, followed by every old entry outside the previous
                // HolesApp group, in its original order. Assigning XData needs the panel open for
                // write; any failure is kept as text in LastHoleManifestError.
                ResultBuffer old = panel.XData;
                if (old != null)
                {
                    TypedValue[] arr = old.AsArray();
                    bool inPeltaren = false;
                    // inPeltaren covers the span from the HolesApp name up to the next application
                    // name. Entries inside that span, the old hole records, are dropped, and all
                    // other groups are copied as they are.
                    for (int i = 0; i < arr.Length; i++)
                    {
                        if (arr[i].TypeCode == (int)DxfCode.ExtendedDataRegAppName && (string)arr[i].Value == HolesApp)
                            inPeltaren = true;
                        else if (inPeltaren && arr[i].TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                            inPeltaren = false;
                        if (!inPeltaren) recs.Add(arr[i]);
                    }
                }
                panel.XData = new ResultBuffer(recs.ToArray());
            }
            catch (System.Exception ex)
            {
                LastHoleManifestError = ex.Message;
            }
        }

        /// <summary>薄封装：(块名, 位置, 轴) → HoleMeta 后复用真实实现。</summary>
        public static void WriteHoleManifest(Solid3d panel,
            List<(string name, Point3d center, Vector3d axis)> holes)
        {
            // Dia is written as 0. When the record is read back, a diameter of 0.01 or less falls
            // back to the one parsed from the block name.
            if (holes == null || holes.Count == 0) { LastHoleManifestError = ""; return; }
            var list = new List<HoleMeta>(holes.Count);
            foreach (var h in holes)
            {
                bool through = ParseHoleName(h.name).Kind == HoleLibrary.HoleKind.Through;
                list.Add(new HoleMeta
                {
                    Name = h.name,
                    Pos = h.center,
                    Axis = h.axis,
                    Dia = 0.0,
                    Depth = through ? 0.0 : ParseHoleDepth(h.name),
                    Through = through
                });
            }
            WriteHoleManifest(panel, list);
        }

        public static void EnsureHolesRegApp(Database db) { EnsureRegApp(db, HolesApp); }
        public static void EnsureSlotsRegApp(Database db) { EnsureRegApp(db, SlotsApp); }

        /// <summary>
        /// Runs its own transaction and commits it whether or not a record was added. Any failure
        /// is swallowed, so a later XData assignment may be the first place an error shows up.
        /// </summary>
        public static void EnsureRegApp(Database db, string appName)
        {
            if (db == null || string.IsNullOrEmpty(appName)) return;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var rt = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                    if (!rt.Has(appName))
                    {
                        rt.UpgradeOpen();
                        var rec = new RegAppTableRecord { Name = appName };
                        rt.Add(rec);
                        tr.AddNewlyCreatedDBObject(rec, true);
                    }
                    tr.Commit();
                }
            }
            catch { }
        }

        /// <summary>
        /// 把新认出的槽追加到板的槽清单（XData）。已有的槽记录保留，
        /// 中心 0.2mm 内 + 法向同向 + 长度/宽度/深度 0.02mm 内视为同一条。
        /// 有新记录时才写回。
        /// </summary>
        public static void AppendSlotManifest(Solid3d panel, List<SlotMeta> news,
            out int added, out int dup)
        {
            // Counts start at zero, and a null panel or an empty list returns at once with nothing
            // written.
            added = 0;
            dup = 0;
            LastSlotManifestError = "";
            if (panel == null || news == null || news.Count == 0) return;

            // The existing list holds only records that parse as usable SLOT2. When the group is
            // rewritten below, SLOT1 and unusable records from the old group are not carried over.
            List<SlotMeta> all = ExtractSlotsFromManifest(panel);

            // 校验 + 追加（带去重）
            foreach (SlotMeta s in news)
            {
                if (!IsUsableSlot(s)) continue;
                bool dupFound = false;
                // all includes slots accepted earlier in this loop, so duplicates within news
                // itself are also counted in dup.
                for (int i = 0; i < all.Count; i++)
                {
                    if (SameSlot(all[i], s)) { dupFound = true; break; }
                }
                if (dupFound) { dup++; continue; }
                all.Add(s);
                added++;
            }

            // Nothing new means no write, and the XData stays as it was.
            if (added == 0) return;

            EnsureSlotsRegApp(panel.Database);
            var recs = new List<TypedValue> { new TypedValue((int)DxfCode.ExtendedDataRegAppName, SlotsApp) };
            // 本应用名下的记录整组重写为 SLOT2。
            for (int i = 0; i < all.Count; i++)
                recs.Add(SlotRecord(all[i]));

            // 其它应用名下的记录原样保留。
            try
            {
                ResultBuffer old = panel.XData;
                if (old != null)
                {
                    TypedValue[] arr = old.AsArray();
                    bool inPeltaren = false;
                    for (int i = 0; i < arr.Length; i++)
                    {
                        if (arr[i].TypeCode == (int)DxfCode.ExtendedDataRegAppName && (string)arr[i].Value == SlotsApp)
                            inPeltaren = true;
                        else if (inPeltaren && arr[i].TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                            inPeltaren = false;
                        if (!inPeltaren) recs.Add(arr[i]);
                    }
                }
                panel.XData = new ResultBuffer(recs.ToArray());
            }
            catch (System.Exception ex)
            {
                LastSlotManifestError = ex.Message;
                // If the write fails, both counts are reset to zero, so callers cannot report
                // slots that were never stored.
                added = 0; dup = 0;
            }
        }

        static TypedValue SlotRecord(SlotMeta s)
        {
            // Example output: "SLOT2|10,20,0|0,0,1|1,0,0|0,1,0|8|100|10|0". Centre and sizes keep
            // three decimals, vectors six.
            string rec = SlotHead + "|" +
                FmtP(s.Center) + "|" +
                FmtV(s.Normal) + "|" +
                FmtV(s.U) + "|" +
                FmtV(s.V) + "|" +
                Fmt3(s.Width) + "|" + Fmt3(s.Length) + "|" + Fmt3(s.Depth) + "|" +
                (s.Through ? "1" : "0");
            return new TypedValue((int)DxfCode.ExtendedDataAsciiString, rec);
        }

        public static void ReplaceSlotManifest(Solid3d panel, List<SlotMeta> slots)
        {
            LastSlotManifestError = "";
            // An empty list returns without clearing the existing slot group. Slots are written
            // without the IsUsableSlot check, so a record with a zero size is stored but then
            // rejected when read.
            if (panel == null || slots == null || slots.Count == 0) return;

            EnsureSlotsRegApp(panel.Database);
            var recs = new List<TypedValue> { new TypedValue((int)DxfCode.ExtendedDataRegAppName, SlotsApp) };
            for (int i = 0; i < slots.Count; i++)
                recs.Add(SlotRecord(slots[i]));

            try
            {
                ResultBuffer old = panel.XData;
                if (old != null)
                {
                    TypedValue[] arr = old.AsArray();
                    bool inPeltaren = false;
                    for (int i = 0; i < arr.Length; i++)
                    {
                        if (arr[i].TypeCode == (int)DxfCode.ExtendedDataRegAppName && (string)arr[i].Value == SlotsApp)
                            inPeltaren = true;
                        else if (inPeltaren && arr[i].TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                            inPeltaren = false;
                        // 保留其它应用名下的记录（孔清单等）；只替换本应用名组
                        // 包括旧格式 SLOT1 记录。
                        if (!inPeltaren) recs.Add(arr[i]);
                    }
                }
                panel.XData = new ResultBuffer(recs.ToArray());
            }
            catch (System.Exception ex)
            {
                LastSlotManifestError = ex.Message;
            }
        }

        /// <summary>
        /// 槽能不能装在这块板上：
        ///  1. 槽在 X/Y/Z 各方向所占尺寸不超过板的包围盒；
        ///  2. 槽心在板的包围盒内；
        ///  3. 开口矩形中心沿法向主方向落在板的某个面上。
        /// 包围盒任一边不大于 tol 时不检，直接通过。
        /// </summary>
        public static bool SlotFitsBoard(SlotMeta s, Point3d bMin, Point3d bMax,
            double tol, out string why)
        {
            why = "";
            if (s == null) { why = "记录为空"; return false; }

            // If any box side is tol or less, boxOk is false, every check below is skipped, and
            // the method returns true.
            double sx = bMax.X - bMin.X, sy = bMax.Y - bMin.Y, sz = bMax.Z - bMin.Z;
            bool boxOk = sx > tol && sy > tol && sz > tol;

            // 1) 各方向所占尺寸
            Vector3d nz = s.Normal.Length > 1e-9 ? s.Normal.GetNormal() : Vector3d.ZAxis;
            Vector3d nx = s.U.Length > 1e-9 ? s.U.GetNormal() : Vector3d.XAxis;
            Vector3d ny = s.V.Length > 1e-9 ? s.V.GetNormal() : Vector3d.YAxis;
            double[] need  = new double[3];
            double[] avail = new double[3];
            // Each world-axis requirement sums the slot's three dimensions weighted by the
            // absolute components of its unit directions. Example: U=X, V=Y, normal Z with width
            // 8, length 100 and depth 10 gives need (8, 100, 10).
            need[0]  = Math.Abs(nx.X) * s.Width + Math.Abs(ny.X) * s.Length + Math.Abs(nz.X) * s.Depth;
            need[1]  = Math.Abs(nx.Y) * s.Width + Math.Abs(ny.Y) * s.Length + Math.Abs(nz.Y) * s.Depth;
            need[2]  = Math.Abs(nx.Z) * s.Width + Math.Abs(ny.Z) * s.Length + Math.Abs(nz.Z) * s.Depth;
            avail[0] = sx; avail[1] = sy; avail[2] = sz;
            if (boxOk)
            {
                string[] axisName = { "X", "Y", "Z" };
                for (int i = 0; i < 3; i++)
                {
                    if (need[i] > avail[i] + tol)
                    {
                        why = "槽在 " + axisName[i] + " 方向要占 " + Fmt3(need[i]) +
                            "，而这块板在该方向只有 " + Fmt3(avail[i]);
                        return false;
                    }
                }
            }

            if (boxOk)
            {
                // 2) 槽心在板包围盒内
                Point3d c = s.Center;
                bool inside = c.X >= bMin.X - tol && c.X <= bMax.X + tol &&
                              c.Y >= bMin.Y - tol && c.Y <= bMax.Y + tol &&
                              c.Z >= bMin.Z - tol && c.Z <= bMax.Z + tol;
                if (!inside)
                {
                    why = "槽心 (" + Fmt3(c.X) + "," + Fmt3(c.Y) + "," + Fmt3(c.Z) +
                        ") 落在这块板的包围盒之外";
                    return false;
                }

                // 3) 法向主方向上，开口矩形中心到板面的距离要小
                int dom;
                double cur, min, max;
                // The dominant axis of the normal picks which pair of box faces the opening must
                // sit on. Ties go to X before Y and Y before Z.
                if (Math.Abs(nz.X) >= Math.Abs(nz.Y) && Math.Abs(nz.X) >= Math.Abs(nz.Z))
                { dom = 0; cur = c.X; min = bMin.X; max = bMax.X; }
                else if (Math.Abs(nz.Y) >= Math.Abs(nz.Z))
                { dom = 1; cur = c.Y; min = bMin.Y; max = bMax.Y; }
                else
                { dom = 2; cur = c.Z; min = bMin.Z; max = bMax.Z; }

                // gap is the distance from the centre to the nearer of the two faces. Example: box
                // Z from 0 to 18 with centre z=17.9 gives a gap of 0.1, which passes whenever tol
                // ≥ 0.1.
                double gap = Math.Min(Math.Abs(cur - min), Math.Abs(cur - max));
                if (gap > tol)
                {
                    string[] axisName = { "X", "Y", "Z" };
                    why = "开口矩形中心离板在 " + axisName[dom] + " 方向的两个面都有 " +
                        Fmt3(gap) + "mm（开口面应当落在板面上）";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 从板实体的 XData 读槽清单记录（一条一个 "|" 分字段的 AsciiString）。
        /// </summary>
        public static List<SlotMeta> ExtractSlotsFromManifest(Entity panel)
        {
            var result = new List<SlotMeta>();
            if (panel == null) return result;

            // Failures reading the XData or converting it to an array return an empty list instead
            // of throwing.
            ResultBuffer rb;
            try { rb = panel.XData; }
            catch { return result; }
            if (rb == null) return result;

            TypedValue[] arr;
            try { arr = rb.AsArray(); }
            catch { return result; }

            // 只收得出 SLOT2 记录
            bool inPeltaren = false;
            for (int i = 0; i < arr.Length; i++)
            {
                TypedValue tv = arr[i];
                if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                {
                    inPeltaren = (string)tv.Value == SlotsApp;
                    continue;
                }
                if (!inPeltaren || tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString) continue;
                // ParseSlotRecord returns null for SLOT1 records, short records, unparsable
                // numbers and unusable sizes, and each of these is left out.
                SlotMeta s = ParseSlotRecord((string)tv.Value);
                if (s != null) result.Add(s);
            }
            return result;
        }

        /// <summary>
        /// 解析 "SLOT2|cx,cy,cz|nx,ny,nz|ux,uy,uz|vx,vy,vz|w|l|d|through" 这一行。
        /// 不是 SLOT2 开头 / 元素数不足 9 / 任一数字解析不了 / 尺寸非法 → 返回 null。
        /// </summary>
        static SlotMeta ParseSlotRecord(string rec)
        {
            if (string.IsNullOrEmpty(rec)) return null;
            string[] p = rec.Split('|');
            // Fields beyond the ninth are ignored. The through flag is true only for exactly "1".
            if (p.Length < 9) return null;
            if (p[0] != SlotHead) return null;

            Point3d center;
            Vector3d n, u, v;
            double w, l, d;
            if (!TryPt3(p[1], out center)) return null;
            if (!TryVec3(p[2], out n)) return null;
            if (!TryVec3(p[3], out u)) return null;
            if (!TryVec3(p[4], out v)) return null;
            if (!TryNum(p[5], out w)) return null;
            if (!TryNum(p[6], out l)) return null;
            if (!TryNum(p[7], out d)) return null;
            bool through = p[8] == "1";

            var s = new SlotMeta
            {
                Center = center,
                Normal = n,
                U = u,
                V = v,
                Width = w,
                Length = l,
                Depth = d,
                Through = through
            };
            if (!IsUsableSlot(s)) return null;
            return s;
        }

        /// <summary>槽清单里旧格式（SLOT1）记录的条数。</summary>
        public static int CountLegacySlotRecords(Entity panel)
        {
            // Counts ASCII records inside the SlotsApp group whose first field is SLOT1. Any
            // exception resets the count to 0.
            if (panel == null) return 0;
            int count = 0;
            try
            {
                ResultBuffer rb = panel.XData;
                if (rb == null) return 0;
                bool inSlots = false;
                foreach (TypedValue tv in rb.AsArray())
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                    {
                        inSlots = (string)tv.Value == SlotsApp;
                    }
                    else if (inSlots && tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                    {
                        string rec = tv.Value as string;
                        if (string.IsNullOrEmpty(rec)) continue;
                        string[] p = rec.Split('|');
                        if (p.Length != 0 && p[0] == SlotHeadLegacy) count++;
                    }
                }
            }
            catch
            {
                count = 0;
            }
            return count;
        }

        /// <summary>
        /// Needs exactly three comma-separated numbers. On failure the out value is the origin for
        /// points and world Z for vectors.
        /// </summary>
        static bool TryPt3(string s, out Point3d v)
        {
            v = Point3d.Origin;
            if (string.IsNullOrEmpty(s)) return false;
            string[] p = s.Split(',');
            if (p.Length != 3) return false;
            double x, y, z;
            if (!TryNum(p[0], out x) || !TryNum(p[1], out y) || !TryNum(p[2], out z)) return false;
            v = new Point3d(x, y, z);
            return true;
        }

        static bool TryVec3(string s, out Vector3d v)
        {
            v = Vector3d.ZAxis;
            if (string.IsNullOrEmpty(s)) return false;
            string[] p = s.Split(',');
            if (p.Length != 3) return false;
            double x, y, z;
            if (!TryNum(p[0], out x) || !TryNum(p[1], out y) || !TryNum(p[2], out z)) return false;
            v = new Vector3d(x, y, z);
            return true;
        }

        /// <summary>清单里尺寸/向量非法的槽记录解不出几何 — 跳过。</summary>
        static bool IsUsableSlot(SlotMeta s)
        {
            // All three sizes must exceed 1e-6 and all three direction vectors must be non-zero,
            // otherwise the slot cannot be rebuilt as geometry.
            if (s == null) return false;
            if (s.Width <= 1e-6 || s.Length <= 1e-6 || s.Depth <= 1e-6) return false;
            if (s.Normal.Length < 1e-9 || s.U.Length < 1e-9 || s.V.Length < 1e-9) return false;
            return true;
        }

        /// <summary>
        /// 同一槽去重：中心 0.2mm 内 + 法向同向 + 长度/宽度/深度 0.02mm 内。
        /// </summary>
        static bool SameSlot(SlotMeta a, SlotMeta b)
        {
            // Centres must be within 0.2 mm of each other. Normals must point the same way with a
            // dot product of at least 0.999, about 2.6°, so opposite normals are different slots;
            // the normal test is skipped if either normal is zero. The U and V directions are not
            // compared.
            if (a == null || b == null) return false;
            if (a.Center.DistanceTo(b.Center) > 0.2) return false;
            Vector3d n1 = a.Normal, n2 = b.Normal;
            if (n1.Length > 1e-9 && n2.Length > 1e-9)
                if (n1.GetNormal().DotProduct(n2.GetNormal()) < 0.999) return false;
            if (Math.Abs(a.Width  - b.Width)  > 0.02) return false;
            if (Math.Abs(a.Length - b.Length) > 0.02) return false;
            if (Math.Abs(a.Depth  - b.Depth)  > 0.02) return false;
            return true;
        }

        /// <summary>Double.TryParse 用不变区域，防中文文化下小数点变逗号。</summary>
        public static bool TryNum(string s, out double v)
        {
            // NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding
            // whitespace, but not thousands separators. The out value is 0 whenever false is
            // returned.
            v = 0;
            if (string.IsNullOrEmpty(s)) return false;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Returns 0 on failure, so a field that fails to parse cannot be told apart from a written
        /// 0.
        /// </summary>
        static double ParseNum(string s)
        {
            double v;
            TryNum(s, out v);
            return v;
        }

        /// <summary>
        /// 从孔库单个圆柱体实体里读出孔参数：
        ///  - 端面整圆 → 半径 & 轴向，端圆圆心沿轴的最大间距 = 深度；
        ///  - 没有整圆时按包围盒推轴向与直径；
        ///  - 开口点 = 沿轴两端中离板包围盒表面较近的一端。
        /// </summary>
        public static HoleMeta MeasureHoleCylinder(Solid3d cyl, Solid3d board, string blockName)
        {
            // A null cylinder returns a record carrying only the name. Through always comes back
            // false; MarkThrough sets it afterwards.
            var m = new HoleMeta { Name = blockName ?? "" };
            if (cyl == null) return m;

            Extents3d cb;
            try { cb = cyl.GeometricExtents; }
            catch { return m; }

            // 板体包围盒 — 没有板时用圆柱自身
            Extents3d bb;
            try
            {
                // With no board, the cylinder's own box stands in when choosing the opening end.
                bb = board == null ? cb : board.GeometricExtents;
            }
            catch { bb = cb; }

            Vector3d axis = Vector3d.ZAxis;
            double radius = 0.0, depth = 0.0;
            bool gotCircles = false;

            try
            {
                using (var brep = new Brep(cyl))
                {
                    // Normal signs are made canonical by CollectCirclesForHoles, so both end
                    // circles share one axis direction. With several radii, as in a stepped bore,
                    // the axis and radius come from whichever full circle is listed first.
                    var circles = CollectCirclesForHoles(brep);
                    if (circles.Count > 0)
                    {
                        axis = circles[0].n;
                        radius = circles[0].r;
                        double maxProj = 0.0;
                        // Depth is the largest axial separation between any two full-circle
                        // centres. Example: end circles at z=0 and z=12 give 12. A single circle,
                        // or all circles in one plane, falls back to the cylinder's box length
                        // along the axis.
                        for (int i = 0; i < circles.Count; i++)
                            for (int j = 0; j < circles.Count; j++)
                            {
                                double p = Math.Abs((circles[i].c - circles[j].c).DotProduct(axis));
                                if (p > maxProj) maxProj = p;
                            }
                        // 端圆缩成一点时用包围盒沿轴长度兜底
                        if (maxProj <= 1e-6) maxProj = ExtentAlongAxis(cb, axis);
                        depth = maxProj;
                        gotCircles = true;
                    }
                }
            }
            catch { }

            if (!gotCircles)
            {
                // 没有整圆 — 从包围盒推方向与尺寸
                double lx = cb.MaxPoint.X - cb.MinPoint.X;
                double ly = cb.MaxPoint.Y - cb.MinPoint.Y;
                double lz = cb.MaxPoint.Z - cb.MinPoint.Z;
                double[] ext = { lx, ly, lz };

                // The axis is the box side that differs from the other two. If that cannot be
                // decided, the longest side is used.
                int axIdx = PickCylinderAxisByBBox(ext);
                if (axIdx < 0)
                {
                    // 退而求其次：直接挑最长包围盒边
                    axIdx = 0;
                    if (ext[1] > ext[axIdx]) axIdx = 1;
                    if (ext[2] > ext[axIdx]) axIdx = 2;
                }
                switch (axIdx) { case 0: axis = Vector3d.XAxis; break; case 1: axis = Vector3d.YAxis; break; default: axis = Vector3d.ZAxis; break; }

                double depthLen = ExtentAlongAxis(cb, axis);
                double a, b;
                if (axIdx == 0) { a = ext[1]; b = ext[2]; }
                else if (axIdx == 1) { a = ext[0]; b = ext[2]; }
                else { a = ext[0]; b = ext[1]; }

                // Example: a box of 10 × 10 × 35 picks Z, so depth is 35 and the radius is
                // (10+10)/4 = 5.
                depth = depthLen;
                // 半径取断面两边的平均值之半
                radius = (a + b) / 4.0;
            }

            Point3d bbCenter = new Point3d(
                (cb.MinPoint.X + cb.MaxPoint.X) / 2.0,
                (cb.MinPoint.Y + cb.MaxPoint.Y) / 2.0,
                (cb.MinPoint.Z + cb.MaxPoint.Z) / 2.0);
            // The two ends of the axis segment through the cylinder's box centre are candidate
            // openings. The end nearer a face plane of the board box becomes the entry, with ties
            // going to p1, and the stored axis then points from that end into the board.
            Point3d p1 = bbCenter + axis * (depth * 0.5);
            Point3d p2 = bbCenter - axis * (depth * 0.5);
            double d1 = DistToBoxSurface(bb, p1);
            double d2 = DistToBoxSurface(bb, p2);
            // 离板包围盒表面较近的一端就是开口点
            Point3d entry = d1 <= d2 ? p1 : p2;
            Vector3d insideDir = d1 <= d2 ? axis.Negate() : axis;

            m.Pos = entry;
            m.Axis = insideDir;
            m.Dia = radius * 2.0;
            m.Depth = depth;
            m.Through = false;
            return m;
        }

        /// <summary>
        /// 按包围盒尺寸判断圆柱轴。
        /// 判据：三个方向里恰好两个方向尺寸相等（容差 max(0.5, 5%·最长边)）。
        /// 只有一个组合时返回对应轴；否则返回 -1，交调用方退到「最长轴」兜底。
        /// </summary>
        public static int PickCylinderAxisByBBox(double[] d)
        {
            // Example {10, 10, 35}: big 35, tol max(0.5, 1.75) = 1.75, only X and Y match, so 2
            // (Z) is returned. A cube matches all three pairs and returns −1, as do three clearly
            // different sides.
            if (d == null || d.Length != 3) return -1;
            double big = Math.Max(d[0], Math.Max(d[1], d[2]));
            if (big <= 1e-6) return -1;
            double tol = Math.Max(0.5, 0.05 * big);
            bool xyEq = Math.Abs(d[0] - d[1]) <= tol;
            bool xzEq = Math.Abs(d[0] - d[2]) <= tol;
            bool yzEq = Math.Abs(d[1] - d[2]) <= tol;
            int n = (xyEq ? 1 : 0) + (xzEq ? 1 : 0) + (yzEq ? 1 : 0);
            if (n != 1) return -1;
            if (xyEq) return 2; // Z 是柱身
            if (xzEq) return 1; // Y 是柱身
            return 0;            // yzEq: X 是柱身
        }

        /// <summary>
        /// 清单孔的轴写错时（记下的深度实为孔径、孔沿板面方向摆放），
        /// 把它摆正到离孔中点最近的板面：新深度 = 中点到该面距离的两倍，原深度当作开口直径。
        /// </summary>
        public static bool RepairListedAxis(HoleRec h, Point3d bMin, Point3d bMax, out string why)
        {
            why = "";
            // Only holes with a depth above 0.1 and a non-zero axis are considered, inside a
            // non-degenerate box.
            if (h == null || h.Depth <= 0.1) return false;
            Vector3d axis = h.Axis;
            if (axis.Length < 1e-9) return false;

            double[] lo = { bMin.X, bMin.Y, bMin.Z };
            double[] hi = { bMax.X, bMax.Y, bMax.Z };
            double[] size = { hi[0] - lo[0], hi[1] - lo[1], hi[2] - lo[2] };
            if (size[0] <= 1e-6 || size[1] <= 1e-6 || size[2] <= 1e-6) return false;

            double[] c = { h.Center.X, h.Center.Y, h.Center.Z };
            double margin = 1.5;
            // The recorded point must lie more than 1.5 mm from every face plane. A hole already
            // recorded on a face is left alone.
            for (int i = 0; i < 3; i++)
            {
                if (Math.Min(c[i] - lo[i], hi[i] - c[i]) <= margin) return false;
            }

            axis = axis.GetNormal();
            Point3d mid = h.Center + axis * (h.Depth * 0.5);
            double[] m = { mid.X, mid.Y, mid.Z };
            int face = -1;
            int side = 0;
            double best = double.MaxValue;
            // Finds the face plane nearest to the bore midpoint; ties keep the earlier axis. A
            // midpoint outside the box rejects the repair.
            for (int i = 0; i < 3; i++)
            {
                double toLo = m[i] - lo[i];
                double toHi = hi[i] - m[i];
                if (toLo < -1e-6 || toHi < -1e-6) return false;
                double near = Math.Min(toLo, toHi);
                if (near < best)
                {
                    best = near;
                    face = i;
                    side = toHi < toLo ? 1 : 0;
                }
            }
            if (face < 0 || best <= 0.1) return false;

            // Example: box Y from 0 to 18, centre (100, 12, 400), axis +X, depth 15, diameter 15.
            // The midpoint (107.5, 12, 400) is 6 from Y=18, so newDepth is 12, which is within
            // 15+0.5 and 18+0.5, and 15 ≥ 15−0.5.
            double newDepth = 2.0 * best;
            double oldDepth = h.Depth;
            if (oldDepth <= 0.1 || newDepth > oldDepth + 0.5) return false;
            if (newDepth > size[face] + 0.5) return false;
            if (oldDepth < h.OpenDia - 0.5) return false;

            double halfDia = oldDepth * 0.5;
            // The old depth, now read as a diameter, must fit within the box around the midpoint
            // across the two other axes.
            for (int i = 0; i < 3; i++)
            {
                if (i != face && halfDia > Math.Min(m[i] - lo[i], hi[i] - m[i]) + 1e-6) return false;
            }

            // The entry point is the midpoint moved onto the chosen face, with the axis pointing
            // inward. In the example above that gives (107.5, 18, 400), axis (0, −1, 0), OpenDia
            // 15 and Depth 12.
            double[] entry = { m[0], m[1], m[2] };
            entry[face] = side == 1 ? hi[face] : lo[face];
            int sign = side == 1 ? -1 : 1;
            Vector3d newAxis = new Vector3d(face == 0 ? sign : 0, face == 1 ? sign : 0, face == 2 ? sign : 0);

            why = string.Format(CultureInfo.InvariantCulture, "轴→({0:F0},{1:F0},{2:F0}) Φ{3:F0} 深{4:F0}",
                newAxis.X, newAxis.Y, newAxis.Z, oldDepth, newDepth);
            h.Center = new Point3d(entry[0], entry[1], entry[2]);
            h.Axis = newAxis;
            h.OpenDia = oldDepth;
            h.Depth = newDepth;
            h.Through = false;
            h.Src = "清单·已修轴";
            return true;
        }

        static double DistToBoxSurface(Extents3d b, Point3d p)
        {
            return FaceDist(b.MinPoint, b.MaxPoint, p);
        }

        /// <summary>点到包围盒六个面所在平面的最小距离。</summary>
        public static double FaceDist(Point3d min, Point3d max, Point3d p)
        {
            // Uses absolute distances to each face plane, so a point outside the box reports the
            // distance to the nearest plane. Example: box 0..10 on all axes with p=(5, 5, 12)
            // gives 2.
            double dx = Math.Min(Math.Abs(p.X - min.X), Math.Abs(max.X - p.X));
            double dy = Math.Min(Math.Abs(p.Y - min.Y), Math.Abs(max.Y - p.Y));
            double dz = Math.Min(Math.Abs(p.Z - min.Z), Math.Abs(max.Z - p.Z));
            return Math.Min(dx, Math.Min(dy, dz));
        }

        /// <summary>点到包围盒外部的距离；在盒内为 0。</summary>
        public static double BoxOutsideDist(Point3d min, Point3d max, Point3d p)
        {
            // Euclidean distance to the nearest point of the box. Example: box 0..10 with p=(13,
            // 14, 5) gives dx=3, dy=4 and a result of 5.
            double dx = Math.Max(0.0, Math.Max(min.X - p.X, p.X - max.X));
            double dy = Math.Max(0.0, Math.Max(min.Y - p.Y, p.Y - max.Y));
            double dz = Math.Max(0.0, Math.Max(min.Z - p.Z, p.Z - max.Z));
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>孔深达到板沿孔轴方向的厚度（0.5mm 容差）即标为穿透，深度置 0。</summary>
        public static void MarkThrough(HoleMeta m, Solid3d board)
        {
            if (m == null || board == null) return;
            double thick;
            // Thickness is the board box's span along the hole axis. Example: thickness 18 and
            // depth 17.6 gives through, with depth reset to 0. A tilted axis spans more than the
            // true thickness.
            try { thick = ExtentAlongAxis(board.GeometricExtents, m.Axis); }
            catch { return; }
            m.Through = thick > 1e-6 && m.Depth >= thick - 0.5;
            if (m.Through) m.Depth = 0.0;
        }

        /// <summary>从孔库块名解析孔类型、开口直径、内径。</summary>
        public static (HoleLibrary.HoleKind Kind, double OpenDia, double InnerDia) ParseHoleName(string name)
        {
            // Names without the prefix parse as Through with both diameters 0.
            if (string.IsNullOrEmpty(name) || !name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                return (HoleLibrary.HoleKind.Through, 0.0, 0.0);
            string body = name.Substring(Prefix.Length).TrimStart('_');

            if (body.StartsWith("CB", StringComparison.OrdinalIgnoreCase))
            {
                // Counterbore: the open diameter is the first field, and the inner diameter (third
                // field) is read only when at least five fields exist. Example:
                // "PL_HOLE_CB35_3_8_12_18" gives open 35 and inner 8.
                string[] f = body.Substring(2).Split('_');
                if (f.Length >= 5)
                    return (HoleLibrary.HoleKind.Counterbore, ParseNum(f[0]), ParseNum(f[2]));
                return (HoleLibrary.HoleKind.Counterbore, f.Length >= 1 ? ParseNum(f[0]) : 0.0, 0.0);
            }
            if (body.StartsWith("MF", StringComparison.OrdinalIgnoreCase))
            {
                string[] f = body.Substring(2).Split('_');
                // Minifix: with at least three fields the open diameter is the third field, which
                // TryParseMinifix reads as the lock diameter. Otherwise it is 15.
                if (f.Length >= 3)
                    return (HoleLibrary.HoleKind.Minifix, ParseNum(f[2]), 0.0);
                return (HoleLibrary.HoleKind.Minifix, 15.0, 0.0);
            }
            if (body.StartsWith("WP", StringComparison.OrdinalIgnoreCase))
            {
                string[] f = body.Substring(2).Split('_');
                if (f.Length >= 1)
                    return (HoleLibrary.HoleKind.WoodPlug, ParseNum(f[0]), 0.0);
                return (HoleLibrary.HoleKind.WoodPlug, 8.0, 0.0);
            }

            // Plain holes: a leading T means through and B means blind. Without a side letter, a
            // second field above 0.5 means through. The diameter is always the first field.
            bool top = false;
            bool hasSide = false;
            if (body.Length > 0)
            {
                char ch = char.ToUpperInvariant(body[0]);
                if (ch == 'T' || ch == 'B')
                {
                    hasSide = true;
                    top = ch == 'T';
                    body = body.Substring(1);
                }
            }
            string[] parts = body.Split('_');
            double dia = parts.Length >= 1 ? ParseNum(parts[0]) : 0.0;
            bool through = hasSide ? top : (parts.Length >= 2 && ParseNum(parts[1]) > 0.5);
            return (through ? HoleLibrary.HoleKind.Through : HoleLibrary.HoleKind.Blind, dia, 0.0);
        }

        /// <summary>
        /// Needs at least four fields: large diameter, counterbore depth, small diameter and small
        /// depth. It succeeds only when both diameters exceed 0.01.
        /// </summary>
        public static bool TryParseCounterbore(string name, out double largeDia, out double cbDepth,
            out double smallDia, out double smallDepth)
        {
            largeDia = cbDepth = smallDia = smallDepth = 0.0;
            if (string.IsNullOrEmpty(name) || !name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
            string body = name.Substring(Prefix.Length).TrimStart('_');
            if (!body.StartsWith("CB", StringComparison.OrdinalIgnoreCase)) return false;
            string[] f = body.Substring(2).Split('_');
            if (f.Length < 4) return false;
            largeDia = ParseNum(f[0]);
            cbDepth = ParseNum(f[1]);
            smallDia = ParseNum(f[2]);
            smallDepth = ParseNum(f[3]);
            return largeDia > 0.01 && smallDia > 0.01;
        }

        public static bool TryParseCounterboreEx(string name, out double largeDia, out double cbDepth,
            out double smallDia, out double innerDepth, out double secondDepth, out double secondDia)
        {
            largeDia = cbDepth = smallDia = innerDepth = secondDepth = secondDia = 0.0;
            if (string.IsNullOrEmpty(name) || !name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
            string body = name.Substring(Prefix.Length).TrimStart('_');
            if (!body.StartsWith("CB", StringComparison.OrdinalIgnoreCase)) return false;
            string[] f = body.Substring(2).Split('_');
            if (f.Length < 4) return false;
            largeDia = ParseNum(f[0]);
            cbDepth = ParseNum(f[1]);
            smallDia = ParseNum(f[2]);
            innerDepth = ParseNum(f[3]);
            // An optional fifth field is a second depth, and an optional sixth a second diameter.
            // That diameter falls back to the small diameter when missing or not above 0.01.
            if (f.Length > 4) secondDepth = ParseNum(f[4]);
            secondDia = smallDia;
            if (f.Length > 5)
            {
                double d = ParseNum(f[5]);
                if (d > 0.01) secondDia = d;
            }
            return largeDia > 0.01 && smallDia > 0.01;
        }

        public static bool TryParseMinifix(string name, out double rodDia, out double rodDepth,
            out double lockDia, out double lockDepth, out double boardThick,
            out double rodInstallDia, out double rodInstallDepth)
        {
            // Outputs are zeroed, and the two install values start at 8 and 10 before any check,
            // so a failed parse still returns those defaults.
            rodDia = rodDepth = lockDia = lockDepth = boardThick = 0.0;
            rodInstallDia = 8.0;
            rodInstallDepth = 10.0;
            if (string.IsNullOrEmpty(name) || !name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
            string body = name.Substring(Prefix.Length).TrimStart('_');
            if (!body.StartsWith("MF", StringComparison.OrdinalIgnoreCase)) return false;
            string[] f = body.Substring(2).Split('_');
            if (f.Length < 4) return false;
            rodDia = ParseNum(f[0]);
            rodDepth = ParseNum(f[1]);
            lockDia = ParseNum(f[2]);
            lockDepth = ParseNum(f[3]);
            if (f.Length > 4) boardThick = ParseNum(f[4]);
            if (f.Length > 5) rodInstallDia = ParseNum(f[5]);
            if (f.Length > 6) rodInstallDepth = ParseNum(f[6]);
            // The defaults depend on order: lockDepth falls back to lockDia before boardThick
            // falls back to lockDepth + 4. Example: "PL_HOLE_MF8_0_15_0" gives rod 8, rod depth
            // 40, lock 15, lock depth 15 and board thickness 19.
            if (lockDepth <= 0.0) lockDepth = lockDia;
            if (rodDepth <= 0.0) rodDepth = 40.0;
            if (boardThick <= 0.0) boardThick = lockDepth + 4.0;
            if (rodInstallDia <= 0.0) rodInstallDia = 8.0;
            if (rodInstallDepth <= 0.0) rodInstallDepth = 10.0;
            return rodDia > 0.01 && lockDia > 0.01;
        }

        public static bool TryParseWoodPlug(string name, out double dia, out double nearDepth, out double farDepth)
        {
            dia = 0.0;
            nearDepth = 10.0;
            farDepth = 0.0;
            if (string.IsNullOrEmpty(name) || !name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
            string body = name.Substring(Prefix.Length).TrimStart('_');
            if (!body.StartsWith("WP", StringComparison.OrdinalIgnoreCase)) return false;
            string[] f = body.Substring(2).Split('_');
            if (f.Length < 1) return false;
            dia = ParseNum(f[0]);
            if (f.Length > 1) nearDepth = ParseNum(f[1]);
            if (f.Length > 2) farDepth = ParseNum(f[2]);
            // Example: "PL_HOLE_WP8" gives diameter 8, near depth 10 and far depth 20. A near
            // depth in (0, 2] gives a far depth of 20 instead of doubling.
            if (nearDepth <= 0.0) nearDepth = 10.0;
            if (farDepth <= 0.0) farDepth = nearDepth > 2.0 ? nearDepth * 2.0 : 20.0;
            return dia > 0.01;
        }

        /// <summary>
        /// 按圆心/半径/法向归并实体边界上的圆弧，扫角累计满一圈的当作整圆返回。
        /// </summary>
        static List<(Point3d c, double r, Vector3d n)> CollectCirclesForHoles(Brep brep)
        {
            var circles = new Dictionary<string, (Point3d, double, Vector3d, double)>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (Edge edge in brep.Edges)
            {
                CircularArc3d circ = null;
                try { circ = BrepGeom.NativeCurve(edge) as CircularArc3d; } catch { }
                if (circ == null) continue;

                Vector3d n;
                try { n = circ.Normal.GetNormal(); }
                catch { continue; }
                // Flips the normal so that its first non-zero component, checked in Z, Y, X order,
                // is positive. An arc with normal −Z then lands in the same group as one with +Z.
                if (n.Z < -1e-9 || (Math.Abs(n.Z) <= 1e-9 && n.Y < -1e-9) ||
                    (Math.Abs(n.Z) <= 1e-9 && Math.Abs(n.Y) <= 1e-9 && n.X < 0))
                    n = new Vector3d(-n.X, -n.Y, -n.Z);
                // The key rounds the centre to 0.01, the radius to 0.001 and the normal components
                // to 0.001. Arcs of the same circle split into several edges therefore add their
                // sweeps together.
                string key =
                    Math.Round(circ.Center.X, 2).ToString(CultureInfo.InvariantCulture) + "," +
                    Math.Round(circ.Center.Y, 2).ToString(CultureInfo.InvariantCulture) + "," +
                    Math.Round(circ.Center.Z, 2).ToString(CultureInfo.InvariantCulture) + "|" +
                    Math.Round(circ.Radius, 3).ToString(CultureInfo.InvariantCulture) + "|" +
                    Math.Round(n.X, 3).ToString(CultureInfo.InvariantCulture) + "," +
                    Math.Round(n.Y, 3).ToString(CultureInfo.InvariantCulture) + "," +
                    Math.Round(n.Z, 3).ToString(CultureInfo.InvariantCulture);
                double sweep = Math.Abs(circ.EndAngle - circ.StartAngle);
                (Point3d, double, Vector3d, double) acc;
                if (circles.TryGetValue(key, out acc))
                {
                    circles[key] = (acc.Item1, acc.Item2, acc.Item3, acc.Item4 + sweep);
                }
                else
                {
                    circles[key] = (circ.Center, circ.Radius, n, sweep);
                    order.Add(key);
                }
            }

            var result = new List<(Point3d c, double r, Vector3d n)>();
            foreach (string key in order)
            {
                (Point3d, double, Vector3d, double) g = circles[key];
                // Groups whose total sweep reaches at least 2π − 0.05 count as full circles,
                // returned in first-seen order. Partial arcs such as fillets are dropped.
                if (g.Item4 >= Math.PI * 2.0 - 0.05)
                    result.Add((g.Item1, g.Item2, g.Item3));
            }
            return result;
        }

        #endregion

        #region 3. 边与面

        static void AddEdgeNormal(Dictionary<string, List<Vector3d>> map, Edge e, Vector3d nrm)
        {
            string key = EdgeKey(e);
            List<Vector3d> list;
            if (!map.TryGetValue(key, out list))
            {
                list = new List<Vector3d>();
                map[key] = list;
            }
            list.Add(nrm);
        }

        /// <summary>两端点按坐标排序后拼出的边键，与边的方向无关。</summary>
        static string EdgeKey(Edge e)
        {
            // The endpoints are sorted lexicographically by X, Y, Z, so both orientations of an
            // edge give the same key. The key depends only on the endpoints, so a full circle
            // whose two vertices coincide shares its key with any other closed edge starting at
            // that point.
            Point3d a = e.Vertex1.Point;
            Point3d b = e.Vertex2.Point;
            if (a.X > b.X || (a.X == b.X && a.Y > b.Y) || (a.X == b.X && a.Y == b.Y && a.Z > b.Z))
            {
                Point3d t = a;
                a = b;
                b = t;
            }
            // Formatted with the current culture. Keys are only ever compared with each other
            // within the same run, so separator style does not matter.
            return $"{a.X:F3},{a.Y:F3},{a.Z:F3}|{b.X:F3},{b.Y:F3},{b.Z:F3}";
        }

        /// <summary>任一邻接面朝向观察方向即可见；没有邻接面记录时也算可见。</summary>
        static bool EdgeVisible(Dictionary<string, List<Vector3d>> map, Edge e, Vector3d vd)
        {
            // An edge with no recorded normals is treated as visible rather than dropped.
            List<Vector3d> normals;
            if (!map.TryGetValue(EdgeKey(e), out normals) || normals.Count == 0) return true;
            foreach (Vector3d n in normals)
            {
                if (n.DotProduct(vd) > 0.0) return true;
            }
            return false;
        }

        /// <summary>由面的一个环上前两条不共线边的叉积求面法向；求不出返回零向量。</summary>
        static Vector3d FaceNormal(Face face) => BrepGeom.FaceNormal(face);

        #endregion

        #region 4. 六向轮廓

        public static Vector3d LookFromOf(string dir, PanelFrame frame)
        {
            // Returns fixed world directions pointing toward the viewer: front −Y, back +Y, left
            // +X, right −X, top +Z, bottom −Z. Any other label gives +Z.
            switch (dir)
            {
                case "前": return Vector3d.YAxis.Negate();
                case "后": return Vector3d.YAxis;
                case "左": return Vector3d.XAxis;
                case "右": return Vector3d.XAxis.Negate();
                case "上": return Vector3d.ZAxis;
                case "下": return Vector3d.ZAxis.Negate();
                default: return Vector3d.ZAxis;
            }
        }

        public static void ComputePlaneBasis(Vector3d viewDir, out Vector3d right, out Vector3d up)
        {
            Vector3d vd = viewDir.GetNormal();
            Vector3d back = vd.Negate();
            // Y is the reference up unless the view runs almost along Y. Example: viewDir = +Z
            // gives back = −Z, right = (−Z) × Y = X and up = X × (−Z) = Y.
            Vector3d refUp = Math.Abs(vd.Y) > 0.99 ? Vector3d.ZAxis : Vector3d.YAxis;
            right = back.CrossProduct(refUp).GetNormal();
            up = right.CrossProduct(back).GetNormal();
        }

        public static Dictionary<string, ViewProfile> ExtractSixProfiles(Database db, Transaction tr, Editor ed,
            Solid3d solid, PanelFrame frame)
        {
            var holes = new List<HoleRec>();
            // Block and list holes are collected once and shared by all six views; each source may
            // fail independently. Geometry holes are added separately inside BrepFallback. Holes
            // are not merged here, so a hole known to more than one source is drawn once per
            // source.
            try { holes.AddRange(ExtractHolesFromBlocks(db, tr, solid)); } catch { }
            try { holes.AddRange(ExtractHolesFromManifest(solid)); } catch { }

            var result = new Dictionary<string, ViewProfile>();
            foreach (string dir in new[] { "上", "下", "前", "后", "左", "右" })
            {
                Vector3d right, up;
                // Opposite views share one basis, so bottom, back and right use the same right/up
                // axes as top, front and left.
                DirectionBasis(dir, frame, out right, out up);
                Vector3d look = LookFromOf(dir, frame).GetNormal();
                ViewProfile prof = BrepFallback(solid, right, up, frame.Center, look) ?? new ViewProfile();
                AddHolesToProfile(prof, holes, right, up, look, frame.Center, frame.T);
                Recenter(prof);
                result[dir] = prof;
            }
            return result;
        }

        /// <summary>轴向正对视线的孔画圆；轴向与视线垂直的孔画成隐藏线矩形。</summary>
        static void AddHolesToProfile(ViewProfile prof, List<HoleRec> holes, Vector3d right, Vector3d up,
            Vector3d viewDir, Point3d center, double fallbackLen)
        {
            if (holes == null || holes.Count == 0) return;
            // u and v are the hole's position relative to the profile centre. Holes whose axis is
            // neither within about 26° of the view direction nor near-perpendicular to it are not
            // drawn.
            foreach (HoleRec h in holes)
            {
                Vector3d rel = h.Center - center;
                double u = rel.DotProduct(right);
                double v = rel.DotProduct(up);
                double along = h.Axis.DotProduct(viewDir);
                if (Math.Abs(along) > 0.9)
                {
                    // A hole facing the viewer draws its opening circle, plus a concentric inner
                    // circle when an inner diameter is known. Both are marked visible, even for
                    // holes entering from the far side.
                    prof.Circles.Add(new ProfileCircle { Uc = u, Vc = v, R = h.OpenDia / 2.0, Hidden = false });
                    if (h.InnerDia > 1e-6)
                        prof.Circles.Add(new ProfileCircle { Uc = u, Vc = v, R = h.InnerDia / 2.0, Hidden = false });
                }
                else if (Math.Abs(along) < 0.1)
                {
                    Vector3d inPlane = h.Axis - along * viewDir;
                    double ua = inPlane.DotProduct(up);
                    double ur = inPlane.DotProduct(right);
                    double len = inPlane.Length;
                    if (len < 1e-6) continue;
                    // (nur, nua) is the unit axis direction on the sheet, and (pur, pua) is that
                    // direction turned 90°, used for the width of the bore rectangle.
                    double nur = ur / len;
                    double nua = ua / len;
                    double pur = -nua;
                    double pua = nur;
                    // Holes with no depth use fallbackLen, which is the panel thickness from
                    // ExtractSixProfiles and 0 from BrepFallback. Through holes found in geometry
                    // therefore draw no rectangle in BrepFallback.
                    double boreLen = h.Depth > 1e-6 ? h.Depth : fallbackLen;
                    if (boreLen < 1e-6) continue;
                    // Block and list records stand at the opening, so their bore runs from it into the
                    // board; measured holes (mid-bore) and the Minifix block (joint point) stay centred.
                    double mid = h.Src == "几何" || h.Src == "孔块" && h.Kind == HoleLibrary.HoleKind.Minifix ? 0.0 : boreLen / 2.0;
                    // Example: a list hole at u=100, v=0 with axis along right, depth 12 and
                    // diameter 5 has mid = 6. Its rectangle is centred at (106, 0) and spans u
                    // 100..112 and v −2.5..2.5.
                    AddBoreRect(prof, u + nur * mid, v + nua * mid, nur, nua, pur, pua, boreLen, h.OpenDia / 2.0);
                }
            }
        }

        /// <summary>
        /// Corners a and b lie on the +perpendicular side and c and d on the other, so a→b→c→d
        /// traces the rectangle. It is always drawn as a hidden, closed polygon.
        /// </summary>
        static void AddBoreRect(ViewProfile prof, double u, double v, double nur, double nua,
            double pur, double pua, double len, double half)
        {
            // The rectangle is centred on (u, v), the bore's middle, and stretches half the bore
            // length each way along the axis.
            double hl = len / 2.0;
            double u0 = u - nur * hl;
            double v0 = v - nua * hl;
            double u1 = u + nur * hl;
            double v1 = v + nua * hl;
            Point2d a = new Point2d(u0 + pur * half, v0 + pua * half);
            Point2d b = new Point2d(u1 + pur * half, v1 + pua * half);
            Point2d c = new Point2d(u1 - pur * half, v1 - pua * half);
            Point2d d = new Point2d(u0 - pur * half, v0 - pua * half);
            var poly = new ProfilePoly { Closed = true, Hidden = true };
            poly.Pts.Add(a);
            poly.Pts.Add(b);
            poly.Pts.Add(c);
            poly.Pts.Add(d);
            prof.Polys.Add(poly);
        }

        public static void DirectionBasis(string dir, PanelFrame frame, out Vector3d right, out Vector3d up)
        {
            switch (dir)
            {
                case "上":
                case "下":
                    right = Vector3d.XAxis;
                    up = Vector3d.YAxis;
                    return;
                case "前":
                case "后":
                    right = Vector3d.XAxis;
                    up = Vector3d.ZAxis;
                    return;
                case "左":
                case "右":
                    right = Vector3d.YAxis;
                    up = Vector3d.ZAxis;
                    return;
                default:
                    right = Vector3d.XAxis;
                    up = Vector3d.YAxis;
                    return;
            }
        }

        static Point2d ProjectToUV(Point3d p, Vector3d right, Vector3d up, Point3d center)
        {
            // Drops the component along the view direction and keeps the offsets from center along
            // right and up.
            Vector3d rel = p - center;
            return new Point2d(rel.DotProduct(right), rel.DotProduct(up));
        }

        /// <summary>把轮廓平移到以自身包围框中心为原点。</summary>
        static void Recenter(ViewProfile prof)
        {
            // An empty profile is left untouched. Otherwise the bounds cover every polyline vertex
            // and every circle's full extent. Example: u from 0 to 600 and v from −9 to 9 shifts
            // all points by (−300, 0).
            if (prof.Polys.Count == 0 && prof.Circles.Count == 0) return;
            double minU = double.MaxValue, maxU = double.MinValue;
            double minV = double.MaxValue, maxV = double.MinValue;
            foreach (ProfilePoly poly in prof.Polys)
            {
                foreach (Point2d p in poly.Pts)
                {
                    minU = Math.Min(minU, p.X);
                    maxU = Math.Max(maxU, p.X);
                    minV = Math.Min(minV, p.Y);
                    maxV = Math.Max(maxV, p.Y);
                }
            }
            foreach (ProfileCircle c in prof.Circles)
            {
                minU = Math.Min(minU, c.Uc - c.R);
                maxU = Math.Max(maxU, c.Uc + c.R);
                minV = Math.Min(minV, c.Vc - c.R);
                maxV = Math.Max(maxV, c.Vc + c.R);
            }
            double cu = (minU + maxU) / 2.0;
            double cv = (minV + maxV) / 2.0;
            foreach (ProfilePoly poly in prof.Polys)
            {
                for (int i = 0; i < poly.Pts.Count; i++)
                    poly.Pts[i] = new Point2d(poly.Pts[i].X - cu, poly.Pts[i].Y - cv);
            }
            foreach (ProfileCircle c in prof.Circles)
            {
                c.Uc = c.Uc - cu;
                c.Vc = c.Vc - cv;
            }
        }

        /// <summary>
        /// Errors while building the Brep or collecting circles leave the profile empty or partly
        /// filled. Errors on a single edge only skip that edge.
        /// </summary>
        internal static ViewProfile BrepFallback(Solid3d solid, Vector3d right, Vector3d up, Point3d center, Vector3d viewDir)
        {
            Vector3d vd = viewDir.GetNormal();
            var prof = new ViewProfile();
            try
            {
                using (var brep = new Brep(solid))
                {
                    // Full circles here are single edges that pass IsFullCircle, with no arc
                    // merging, and their grouped holes are drawn after the edge outlines.
                    var fullCircles = CollectFullCircles(brep);
                    List<HoleRec> holes = GroupCirclesToHoles(fullCircles, solid);

                    var edgeNormals = new Dictionary<string, List<Vector3d>>();
                    foreach (Face face in brep.Faces)
                    {
                        Vector3d faceNormal = FaceNormal(face);
                        if (faceNormal.Length < 1e-6) continue;
                        faceNormal = faceNormal.GetNormal();

                        foreach (BoundaryLoop loop in face.Loops)
                        {
                            foreach (Edge edge in loop.Edges)
                            {
                                AddEdgeNormal(edgeNormals, edge, faceNormal);
                            }
                        }
                    }

                    var segs = new List<UVSegment>();
                    var seenEdge = new HashSet<string>();
                    foreach (Edge edge in brep.Edges)
                    {
                        string eKey = EdgeKey(edge);
                        if (seenEdge.Contains(eKey)) continue;
                        seenEdge.Add(eKey);

                        try
                        {
                            Curve3d cv = BrepGeom.NativeCurve(edge);
                            if (cv == null) continue;

                            CircularArc3d circ = cv as CircularArc3d;
                            if (circ != null && IsFullCircle(circ))
                            {
                                // Full-circle edges are found in the list built from the same Brep
                                // and skipped. Holes therefore reach the profile through the
                                // grouped hole records, not as edge circles.
                                if (CircleIsHole(circ, fullCircles)) continue;
                                VisClass cvis = ClassifyEdgeVisibility(edgeNormals, edge, vd);
                                if (cvis == VisClass.Skip) continue;
                                Point2d uc = ProjectToUV(circ.Center, right, up, center);
                                prof.Circles.Add(new ProfileCircle { Uc = uc.X, Vc = uc.Y, R = circ.Radius, Hidden = cvis == VisClass.Hidden });
                                continue;
                            }

                            // Silhouette edges are kept as visible. Skip edges, which the view
                            // sees side-on, are omitted.
                            VisClass vis = ClassifyEdgeVisibility(edgeNormals, edge, vd);
                            if (vis == VisClass.Skip) continue;
                            // Line segments are sampled with 2 segments (3 points) and other
                            // curves with 48.
                            int n = cv is LineSegment3d ? 2 : 48;
                            Point3dCollection pts = SampleCurve(cv, n);
                            if (pts.Count < 2) continue;
                            var uv = new List<Point2d>(pts.Count);
                            foreach (Point3d p in pts)
                                uv.Add(ProjectToUV(p, right, up, center));
                            segs.Add(new UVSegment { Pts = uv, Hidden = vis == VisClass.Hidden });
                        }
                        catch { }
                    }

                    // Joins the sampled segments into polylines first, then overlays the grouped
                    // holes with a fallback length of 0.
                    ChainSegments(segs, prof);
                    AddHolesToProfile(prof, holes, right, up, vd, center, 0.0);
                }
            }
            catch { }
            return prof;
        }

        /// <summary>
        /// Unlike CollectCirclesForHoles, this keeps each circle's normal sign as returned and does
        /// not merge arcs.
        /// </summary>
        static List<(Point3d c, double r, Vector3d n)> CollectFullCircles(Brep brep)
        {
            var result = new List<(Point3d c, double r, Vector3d n)>();
            foreach (Edge edge in brep.Edges)
            {
                CircularArc3d circ = BrepGeom.NativeCurve(edge) as CircularArc3d;
                if (circ != null && IsFullCircle(circ))
                    result.Add((circ.Center, circ.Radius, circ.Normal.GetNormal()));
            }
            return result;
        }

        static bool CircleIsHole(CircularArc3d circ, List<(Point3d c, double r, Vector3d n)> allCircles)
        {
            foreach (var c in allCircles)
            {
                // Only centre and radius are compared, each within 0.001; the normal is ignored.
                if (Math.Abs(c.r - circ.Radius) < 0.001 &&
                    Math.Abs(c.c.X - circ.Center.X) < 0.001 &&
                    Math.Abs(c.c.Y - circ.Center.Y) < 0.001 &&
                    Math.Abs(c.c.Z - circ.Center.Z) < 0.001)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 同半径、同轴的整圆归为一个孔；端圆间距达到板沿轴厚度（0.5mm 容差）即为穿透。
        /// </summary>
        static List<HoleRec> GroupCirclesToHoles(List<(Point3d c, double r, Vector3d n)> allCircles, Solid3d solid)
        {
            var result = new List<HoleRec>();
            if (allCircles == null || allCircles.Count == 0) return result;

            Extents3d ext;
            try { ext = solid.GeometricExtents; }
            catch { return result; }

            // Greedy grouping: each unused circle seeds a group and absorbs later circles of the
            // same radius (within 0.001), with parallel normals of either sign, whose centres lie
            // within 0.01 of the seed's axis line.
            bool[] used = new bool[allCircles.Count];
            for (int i = 0; i < allCircles.Count; i++)
            {
                if (used[i]) continue;
                used[i] = true;
                Point3d c0 = allCircles[i].c;
                double r0 = allCircles[i].r;
                Vector3d n0 = allCircles[i].n;
                var group = new List<(Point3d c, double r, Vector3d n)> { allCircles[i] };

                for (int j = i + 1; j < allCircles.Count; j++)
                {
                    if (used[j] || Math.Abs(allCircles[j].r - r0) > 0.001) continue;
                    if (Math.Abs(allCircles[j].n.DotProduct(n0)) < 0.999) continue;
                    Vector3d off = allCircles[j].c - c0;
                    Vector3d perp = off - n0 * off.DotProduct(n0);
                    if (perp.Length > 0.01) continue;
                    used[j] = true;
                    group.Add(allCircles[j]);
                }

                double lo = double.MaxValue, hi = double.MinValue;
                foreach (var g in group)
                {
                    double t = (g.c - c0).DotProduct(n0);
                    if (t < lo) lo = t;
                    if (t > hi) hi = t;
                }
                double span = hi - lo;
                double thick = ExtentAlongAxis(ext, n0);
                // Example: board thickness 18 along Z with circles of radius 2.5 at z=0 and z=18
                // gives span 18 ≥ 17.5, so the hole is through with depth 0, centre z=9 and
                // diameter 5. A lone circle gives a blind hole of depth 0.
                bool through = group.Count >= 2 && thick > 1e-6 && span >= thick - 0.5;
                double depth = through ? 0.0 : span;

                Vector3d sum = new Vector3d(0.0, 0.0, 0.0);
                foreach (var g in group)
                    sum += g.c - Point3d.Origin;
                // The centre is the average of the group's circle centres, the middle of the bore
                // rather than its opening. AddHolesToProfile relies on this by not shifting holes
                // from this source.
                Point3d center = Point3d.Origin + sum / group.Count;

                result.Add(new HoleRec
                {
                    Center = center,
                    Axis = n0,
                    OpenDia = 2.0 * r0,
                    InnerDia = 0.0,
                    Depth = depth,
                    Through = through,
                    Kind = through ? HoleLibrary.HoleKind.Through : HoleLibrary.HoleKind.Blind,
                    Src = "几何"
                });
            }
            return result;
        }

        /// <summary>包围盒八个角点沿轴投影的跨度。</summary>
        static double ExtentAlongAxis(Extents3d ext, Vector3d ax)
        {
            // Projects all eight box corners, with bit i selecting min or max per axis, and
            // returns the span. Example: axis (0.6, 0.8, 0) on a 10 × 20 box gives 0.6·10 + 0.8·20
            // = 22. Non-positive or NaN spans return 0.
            double lo = double.MaxValue, hi = double.MinValue;
            for (int i = 0; i < 8; i++)
            {
                double x = (i & 1) == 0 ? ext.MinPoint.X : ext.MaxPoint.X;
                double y = (i & 2) == 0 ? ext.MinPoint.Y : ext.MaxPoint.Y;
                double z = (i & 4) == 0 ? ext.MinPoint.Z : ext.MaxPoint.Z;
                double p = x * ax.X + y * ax.Y + z * ax.Z;
                if (p < lo) lo = p;
                if (p > hi) hi = p;
            }
            if (!(hi > lo)) return 0.0;
            return hi - lo;
        }

        #endregion

        #region 5. 孔清单归并

        static bool SameAxisAndDia(HoleRec a, HoleRec b)
        {
            if (a == null || b == null) return false;
            // Parallel or opposite axes pass when |dot| ≥ 0.9, about 26° for unit axes. Diameters
            // must agree within 1 mm, checked only when both are known.
            if (a.Axis.Length > 0.0 && b.Axis.Length > 0.0 && Math.Abs(a.Axis.DotProduct(b.Axis)) < 0.9) return false;
            if (a.OpenDia > 0.01 && b.OpenDia > 0.01 && Math.Abs(a.OpenDia - b.OpenDia) > 1.0) return false;
            return true;
        }

        static double PerpDistToAxis(HoleRec a, HoleRec b)
        {
            // Distance from b's centre to the line through a's centre along a's axis. An opening
            // point and a bore midpoint on the same axis therefore measure 0.
            Vector3d rel = a.Center - b.Center;
            Vector3d ax = a.Axis.Length > 1e-9 ? a.Axis.GetNormal() : Vector3d.ZAxis;
            return (rel - ax * rel.DotProduct(ax)).Length;
        }

        static bool SameHole(HoleRec a, HoleRec b)
        {
            if (!SameAxisAndDia(a, b)) return false;
            // Example: diameters 35 and 8 give a tolerance of max(3, 17.5) = 17.5.
            double tol = Math.Max(3.0, Math.Max(a.OpenDia, b.OpenDia) * 0.5);
            return PerpDistToAxis(a, b) <= tol;
        }

        /// <summary>
        /// 清单孔与几何孔配对：配上的以几何为准、保留清单的孔口、朝板内的轴向、块名和内径；
        /// 配不上的清单孔计入 dropped；未配上的几何孔原样保留。
        /// </summary>
        public static List<HoleRec> MergeMeasuredWithListed(List<HoleRec> listed, List<HoleRec> measured, out int dropped)
        {
            dropped = 0;
            var result = new List<HoleRec>();
            // With no measured holes, listed holes are returned as they are, with a missing source
            // filled in as the list source.
            if (measured == null || measured.Count == 0)
            {
                if (listed != null)
                {
                    foreach (HoleRec h in listed)
                    {
                        if (h == null) continue;
                        if (string.IsNullOrEmpty(h.Src)) h.Src = "清单";
                        result.Add(h);
                    }
                }
                return result;
            }

            bool[] used = new bool[measured.Count];
            if (listed != null)
            {
                // Listed holes are taken in order, and each claims the nearest unclaimed measured
                // hole with a compatible axis and diameter. Earlier entries therefore win
                // contested matches.
                foreach (HoleRec h in listed)
                {
                    if (h == null) continue;
                    int bestIdx = -1;
                    double bestDist = double.MaxValue;
                    for (int i = 0; i < measured.Count; i++)
                    {
                        if (used[i]) continue;
                        HoleRec m = measured[i];
                        if (!SameAxisAndDia(m, h)) continue;
                        double d = PerpDistToAxis(m, h);
                        if (d < bestDist)
                        {
                            bestDist = d;
                            bestIdx = i;
                        }
                    }
                    // When no candidate exists, index 0 only supplies a tolerance value, and the
                    // bestIdx test that follows rejects the match.
                    double tol = Math.Max(3.0, measured[bestIdx < 0 ? 0 : bestIdx].OpenDia * 0.5);
                    if (bestIdx >= 0 && bestDist <= tol)
                    {
                        used[bestIdx] = true;
                        HoleRec m = measured[bestIdx];
                        // A matched record keeps the listed centre and axis, the opening and its
                        // inward direction, plus the block name and inner diameter. Kind, depth
                        // and through come from the geometry, as does the diameter when it is
                        // known.
                        result.Add(new HoleRec
                        {
                            Center = h.Center,
                            Axis = h.Axis,
                            Kind = m.Kind,
                            OpenDia = m.OpenDia > 0.01 ? m.OpenDia : h.OpenDia,
                            InnerDia = h.InnerDia,
                            Depth = m.Depth,
                            Through = m.Through,
                            BlockName = h.BlockName ?? "",
                            Src = "几何+清单"
                        });
                    }
                    else
                    {
                        dropped++;
                    }
                }
            }

            // Measured holes that no listed hole claimed are appended after all matched records.
            for (int i = 0; i < measured.Count; i++)
            {
                if (!used[i]) result.Add(measured[i]);
            }
            return result;
        }

        /// <summary>几何孔 ∪ 清单孔；重复的合并为一条，以几何位置为准。</summary>
        public static List<HoleRec> UnionHoles(List<HoleRec> listed, List<HoleRec> measured, out int dups)
        {
            dups = 0;
            var result = new List<HoleRec>();
            if (measured != null)
            {
                foreach (HoleRec h in measured)
                {
                    if (h != null) result.Add(h);
                }
            }
            if (listed == null || listed.Count == 0) return result;
            if (result.Count == 0)
            {
                foreach (HoleRec h in listed)
                {
                    if (h != null) result.Add(h);
                }
                return result;
            }

            // Each listed hole merges into the first SameHole match rather than the nearest.
            // Unmatched listed holes are appended to result, so a later listed hole can merge into
            // an earlier listed one.
            foreach (HoleRec h in listed)
            {
                if (h == null) continue;
                int idx = -1;
                for (int i = 0; i < result.Count; i++)
                {
                    if (SameHole(h, result[i])) { idx = i; break; }
                }
                if (idx < 0)
                {
                    result.Add(h);
                    continue;
                }
                dups++;
                HoleRec g = result[idx];
                // The merged record keeps the existing entry's position, axis, kind, depth and
                // through flag. Missing diameters and the block name are filled from the listed
                // hole, and its inner diameter wins when known.
                result[idx] = new HoleRec
                {
                    Center = g.Center,
                    Axis = g.Axis,
                    Kind = g.Kind,
                    OpenDia = g.OpenDia > 0.01 ? g.OpenDia : h.OpenDia,
                    InnerDia = h.InnerDia > 0.01 ? h.InnerDia : g.InnerDia,
                    Depth = g.Depth,
                    Through = g.Through,
                    BlockName = string.IsNullOrEmpty(g.BlockName) ? (h.BlockName ?? "") : g.BlockName,
                    Src = "合并"
                };
            }
            return result;
        }

        /// <summary>只留孔位在包围盒（外扩 tol）内的孔；包围盒退化时全部保留。</summary>
        static List<HoleRec> KeepHolesInsideBox(List<HoleRec> src, Point3d bMin, Point3d bMax, double tol)
        {
            var result = new List<HoleRec>();
            if (src == null || src.Count == 0) return result;
            // If any box side is not larger than tol, no filtering happens and the source list is
            // copied as is.
            if (!(bMax.X - bMin.X > tol && bMax.Y - bMin.Y > tol && bMax.Z - bMin.Z > tol))
            {
                result.AddRange(src);
                return result;
            }
            foreach (HoleRec h in src)
            {
                if (h == null) continue;
                Point3d c = h.Center;
                if (c.X < bMin.X - tol || c.X > bMax.X + tol ||
                    c.Y < bMin.Y - tol || c.Y > bMax.Y + tol ||
                    c.Z < bMin.Z - tol || c.Z > bMax.Z + tol)
                    continue;
                result.Add(h);
            }
            return result;
        }

        /// <summary>
        /// 孔收集统一入口：几何孔 + 清单孔（清单为空时退到孔库块），
        /// 清单孔先摆正写错的轴，再与几何孔配对归并，最后筛掉板外的孔。
        /// </summary>
        public static List<HoleRec> CollectHolesUnified(Solid3d solid, Database db, Transaction tr,
            Point3d bMin, Point3d bMax, HoleCollectStats st, out int dropped)
        {
            dropped = 0;
            if (solid == null) return new List<HoleRec>();

            var measured = new List<HoleRec>();
            var listed = new List<HoleRec>();
            // Each source may fail on its own and then contributes an empty list. The raw counts
            // are taken before any box filtering.
            try { measured = ExtractHolesFromGeometry(solid) ?? measured; } catch { }
            try { listed = ExtractHolesFromManifest(solid) ?? listed; } catch { }
            if (st != null)
            {
                st.RawManifest = listed.Count;
                st.RawGeometry = measured.Count;
            }

            int lost = 0;
            int rawListed = listed.Count;
            listed = KeepHolesInsideBox(listed, bMin, bMax, 2.0);
            lost += rawListed - listed.Count;
            int fromManifest = listed.Count;

            // Hole-library blocks are read only when the manifest has no holes inside the box.
            if (listed.Count == 0)
            {
                try { listed = ExtractHolesFromBlocks(db, tr, solid) ?? listed; } catch { }
                int rawBlocks = listed.Count;
                listed = KeepHolesInsideBox(listed, bMin, bMax, 2.0);
                lost += rawBlocks - listed.Count;
                if (st != null) st.FromBlocks = listed.Count;
            }
            else if (st != null)
            {
                st.FromManifest = fromManifest;
            }
            if (st != null) st.FromGeometry = measured.Count;

            // Axis repair runs only for a box wider than 2 mm on every side. RepairedSample is
            // length-checked before each append, so it can end somewhat past 160 characters.
            if (bMax.X - bMin.X > 2.0 && bMax.Y - bMin.Y > 2.0 && bMax.Z - bMin.Z > 2.0 && listed.Count > 0)
            {
                foreach (HoleRec h in listed)
                {
                    string why;
                    if (RepairListedAxis(h, bMin, bMax, out why) && st != null)
                    {
                        st.Repaired++;
                        if (!string.IsNullOrEmpty(h.BlockName) && st.RepairedSample.Length < 160)
                            st.RepairedSample = st.RepairedSample + (st.RepairedSample.Length > 0 ? "；" : "") + h.BlockName + " " + why;
                    }
                }
            }

            int mergeDropped;
            // The final box filter also removes unmatched geometry holes that fall outside.
            // dropped and st.Dropped both sum the losses from all three filters and from matching.
            List<HoleRec> merged = MergeMeasuredWithListed(listed, measured, out mergeDropped);
            lost += mergeDropped;
            int beforeBox = merged.Count;
            merged = KeepHolesInsideBox(merged, bMin, bMax, 2.0);
            lost += beforeBox - merged.Count;

            if (st != null) st.Dropped = lost;
            dropped = lost;
            return merged;
        }

        public static HoleMeta ToHoleMeta(HoleRec h)
        {
            if (h == null) return null;
            // Kind, inner diameter and source are not carried over; ToHoleRec derives kind and
            // inner diameter again from the name.
            return new HoleMeta
            {
                Name = h.BlockName ?? "",
                Pos = h.Center,
                Axis = h.Axis,
                Dia = h.OpenDia,
                Depth = h.Depth,
                Through = h.Through
            };
        }

        public static HoleRec ToHoleRec(HoleMeta m)
        {
            if (m == null) return null;
            // A diameter of 0.01 or less falls back to the one parsed from the name.
            var parsed = ParseHoleName(m.Name ?? "");
            return new HoleRec
            {
                Center = m.Pos,
                Axis = m.Axis,
                Kind = parsed.Kind,
                OpenDia = m.Dia > 0.01 ? m.Dia : parsed.OpenDia,
                InnerDia = parsed.InnerDia,
                BlockName = m.Name ?? "",
                Depth = m.Depth,
                Through = m.Through,
                Src = "本次"
            };
        }

        #endregion

        #region 6. 轮廓可见性与输出

        /// <summary>
        /// 按邻接面法向与视线的点积分类：侧面（|点积| ≤ 0.15）不定可见性，
        /// 两面一正一背为轮廓线，全背对为隐藏线。
        /// </summary>
        static VisClass ClassifyEdgeVisibility(Dictionary<string, List<Vector3d>> map, Edge e, Vector3d vd)
        {
            List<Vector3d> normals;
            // Only the first two normals are used. Example: in the top view (vd=+Z), a top edge
            // joins the top face (dot 1) and a side face (dot 0), so it is visible. A bottom edge
            // is hidden, and a vertical edge between two side faces is skipped because it projects
            // to a point.
            if (!map.TryGetValue(EdgeKey(e), out normals) || normals.Count == 0) return VisClass.Visible;

            double d0 = normals[0].DotProduct(vd);
            bool front0 = d0 > 0.15;
            bool side0 = Math.Abs(d0) <= 0.15;
            if (normals.Count >= 2)
            {
                double d1 = normals[1].DotProduct(vd);
                bool front1 = d1 > 0.15;
                bool side1 = Math.Abs(d1) <= 0.15;
                if (side0 && side1) return VisClass.Skip;
                if (side0) return front1 ? VisClass.Visible : VisClass.Hidden;
                if (side1) return front0 ? VisClass.Visible : VisClass.Hidden;
                if (front0 != front1) return VisClass.Silhouette;
                return front0 ? VisClass.Visible : VisClass.Hidden;
            }
            // An edge with a single side-on face is skipped; with no normals recorded it counts as
            // visible.
            if (side0) return VisClass.Skip;
            return front0 ? VisClass.Visible : VisClass.Hidden;
        }

        static double Dist2D(Point2d a, Point2d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>首尾相接（0.05 内）且可见性相同的线段串成多段线。</summary>
        static void ChainSegments(List<UVSegment> segs, ViewProfile prof)
        {
            if (segs.Count == 0) return;
            bool[] used = new bool[segs.Count];
            // Each unused segment starts a chain that repeatedly takes the first matching unused
            // segment of the same visibility, with ends within 0.05. The segment is appended at
            // the tail or prepended at the head, reversed when needed.
            for (int i = 0; i < segs.Count; i++)
            {
                if (used[i]) continue;
                used[i] = true;
                var chain = new List<Point2d>(segs[i].Pts);
                bool closed = false;
                bool hidden = segs[i].Hidden;
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    Point2d tail = chain[chain.Count - 1];
                    Point2d head = chain[0];
                    for (int j = 0; j < segs.Count; j++)
                    {
                        if (used[j]) continue;
                        UVSegment s = segs[j];
                        if (s.Hidden != hidden) continue;
                        Point2d s0 = s.Pts[0];
                        Point2d s1 = s.Pts[s.Pts.Count - 1];
                        if (Dist2D(tail, s0) < 0.05)
                        {
                            for (int k = 1; k < s.Pts.Count; k++) chain.Add(s.Pts[k]);
                            used[j] = true; grew = true; break;
                        }
                        if (Dist2D(tail, s1) < 0.05)
                        {
                            for (int k = s.Pts.Count - 2; k >= 0; k--) chain.Add(s.Pts[k]);
                            used[j] = true; grew = true; break;
                        }
                        if (Dist2D(s1, head) < 0.05)
                        {
                            // Inserting at positions 0..k keeps the segment's order in front of
                            // the head, and its last point, equal to the head, is not copied.
                            for (int k = 0; k < s.Pts.Count - 1; k++) chain.Insert(k, s.Pts[k]);
                            used[j] = true; grew = true; break;
                        }
                        if (Dist2D(s0, head) < 0.05)
                        {
                            for (int k = 1; k < s.Pts.Count; k++) chain.Insert(0, s.Pts[k]);
                            used[j] = true; grew = true; break;
                        }
                    }
                    // Growth stops once a chain of more than two points returns to its start. The
                    // chain then keeps the repeated end point and is marked closed.
                    if (chain.Count > 2 && Dist2D(chain[0], chain[chain.Count - 1]) < 0.05)
                    {
                        closed = true;
                        break;
                    }
                }
                if (chain.Count >= 2)
                    prof.Polys.Add(new ProfilePoly { Pts = chain, Closed = closed, Hidden = hidden });
            }
        }

        /// <summary>把轮廓放到 cursor 处生成实体；隐藏线用 HIDDEN 线型、8 号色。</summary>
        public static List<Entity> ProfileToEntities(ViewProfile prof, Point3d cursor)
        {
            // The entities are new and not yet in any database; the caller must add them.
            // Polylines sit at elevation 0 while circles use cursor.Z.
            var result = new List<Entity>();
            foreach (ProfilePoly poly in prof.Polys)
            {
                if (poly.Pts.Count < 2) continue;
                var pl = new Polyline();
                pl.Normal = Vector3d.ZAxis;
                for (int i = 0; i < poly.Pts.Count; i++)
                    pl.AddVertexAt(i, new Point2d(cursor.X + poly.Pts[i].X, cursor.Y + poly.Pts[i].Y), 0, 0, 0);
                if (poly.Closed) pl.Closed = true;
                if (poly.Hidden)
                {
                    // If the HIDDEN linetype cannot be assigned, for example because it is not
                    // loaded in the drawing, the entity keeps its default linetype and colour 8 is
                    // still tried.
                    try { pl.Linetype = "HIDDEN"; } catch { }
                    try { pl.ColorIndex = 8; } catch { }
                }
                result.Add(pl);
            }
            foreach (ProfileCircle c in prof.Circles)
            {
                var circle = new Circle(new Point3d(cursor.X + c.Uc, cursor.Y + c.Vc, cursor.Z), Vector3d.ZAxis, c.R);
                if (c.Hidden)
                {
                    try { circle.Linetype = "HIDDEN"; } catch { }
                    try { circle.ColorIndex = 8; } catch { }
                }
                result.Add(circle);
            }
            return result;
        }

        /// <summary>拖动预览：在 cursor 处用直线段画出轮廓，圆按 48 段折线画。</summary>
        public static void ProfileDraw(WorldDraw w, ViewProfile prof, Point3d cursor)
        {
            // The preview draws hidden and visible geometry alike. Closed polylines get an extra
            // closing segment, and circles are drawn as 48 chords in the world XY plane at
            // cursor.Z.
            if (w == null || w.Geometry == null || prof == null) return;
            WorldGeometry geo = w.Geometry;
            foreach (ProfilePoly poly in prof.Polys)
            {
                for (int i = 0; i + 1 < poly.Pts.Count; i++)
                {
                    Point3d a = new Point3d(cursor.X + poly.Pts[i].X, cursor.Y + poly.Pts[i].Y, cursor.Z);
                    Point3d b = new Point3d(cursor.X + poly.Pts[i + 1].X, cursor.Y + poly.Pts[i + 1].Y, cursor.Z);
                    geo.WorldLine(a, b);
                }
                if (poly.Closed && poly.Pts.Count > 2)
                {
                    Point3d a = new Point3d(cursor.X + poly.Pts[poly.Pts.Count - 1].X, cursor.Y + poly.Pts[poly.Pts.Count - 1].Y, cursor.Z);
                    Point3d b = new Point3d(cursor.X + poly.Pts[0].X, cursor.Y + poly.Pts[0].Y, cursor.Z);
                    geo.WorldLine(a, b);
                }
            }
            foreach (ProfileCircle c in prof.Circles)
            {
                Point3d center = new Point3d(cursor.X + c.Uc, cursor.Y + c.Vc, cursor.Z);
                for (int i = 0; i < 48; i++)
                {
                    double a0 = 2 * Math.PI * i / 48.0;
                    double a1 = 2 * Math.PI * (i + 1) / 48.0;
                    Point3d p0 = center + c.R * Math.Cos(a0) * Vector3d.XAxis + c.R * Math.Sin(a0) * Vector3d.YAxis;
                    Point3d p1 = center + c.R * Math.Cos(a1) * Vector3d.XAxis + c.R * Math.Sin(a1) * Vector3d.YAxis;
                    geo.WorldLine(p0, p1);
                }
            }
        }

        class UVSegment
        {
            /// <summary>
            /// Points are in the view's right/up coordinates relative to the profile centre, before
            /// recentring.
            /// </summary>
            public List<Point2d> Pts;
            public bool Hidden;
        }

        enum VisClass
        {
            Visible = 0,
            Hidden = 1,
            /// <summary>
            /// Silhouette edges, one adjacent face toward the viewer and one away, are drawn like
            /// visible edges. Skip edges are omitted.
            /// </summary>
            Silhouette = 2,
            Skip = 3
        }

        #endregion
    }
}
