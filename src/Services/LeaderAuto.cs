/*
 * Chooses a leader direction from the bounding boxes of the block references that ViewMarker tags
 * in each group. CollectCandidates reads those boxes in a single transaction and skips any entry
 * that fails. Resolve first looks for boxes that contain the start point, padded by 2% of each
 * box's diagonal, and keeps the one with the shortest diagonal. Otherwise it takes the nearest
 * box, but gives up if that box is more than half its diagonal away. The result is the outward
 * normal of the box edge closest to the start point. When Resolve returns false, dir points right
 * (+X) and src holds SrcRight.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 说明线引线方向的自动定位。
    ///
    /// 扫描全图出图块的 bbox 作为板件候选：起点落在某块板内（含少量容差）时取对角线最短的那块，
    /// 否则取离起点最近的那块（太远则放弃）；方向取离起点最近那条边的外法向。
    /// </summary>
    public static class LeaderAuto
    {
        /// <summary>
        /// Returned through Resolve's src so callers can report which rule decided the direction.
        /// </summary>
        public const string SrcBoard = "按板件边走";
        public const string SrcRight = "未认出板件，兜底朝右";

        /// <summary>板件 bbox 的一条候选。</summary>
        public struct Candidate
        {
            /// <summary>
            /// World X/Y extents taken from GeometricExtents. Diagonal is used both to rank
            /// containing boxes and to size the tolerances in Resolve.
            /// </summary>
            public double MinX, MinY, MaxX, MaxY;
            public string BlockName;
            public double Width => MaxX - MinX;
            public double Height => MaxY - MinY;
            public double Diagonal => System.Math.Sqrt(Width * Width + Height * Height);
        }

        // ─── 纯算法 ───
        public static Autodesk.AutoCAD.Geometry.Vector2d NearestEdgeOutward(double minX, double minY, double maxX, double maxY, double px, double py)
        {
            // Signed distances to each edge. For a point outside the box one of them is negative,
            // so the smallest still picks the side the point lies beyond. Ties go to left, then
            // right, then bottom, then top. Example: box 0..100 × 0..50 and point (90,20) give 90,
            // 10, 20, 30, so the result is right (1,0). Point (120,20) gives dR = -20, which is
            // also right.
            double dL = px - minX, dR = maxX - px, dB = py - minY, dT = maxY - py;
            double best = System.Math.Min(System.Math.Min(dL, dR), System.Math.Min(dB, dT));
            if (best == dL) return new Autodesk.AutoCAD.Geometry.Vector2d(-1, 0);
            if (best == dR) return new Autodesk.AutoCAD.Geometry.Vector2d(1, 0);
            if (best == dB) return new Autodesk.AutoCAD.Geometry.Vector2d(0, -1);
            return new Autodesk.AutoCAD.Geometry.Vector2d(0, 1);
        }

        /// <summary>
        /// Bounds are inclusive, and pad widens all four sides equally.
        /// </summary>
        public static bool RectContains(double minX, double minY, double maxX, double maxY,
            double px, double py, double pad)
            => px >= minX - pad && px <= maxX + pad && py >= minY - pad && py <= maxY + pad;

        public static double RectDistance(double minX, double minY, double maxX, double maxY,
            double px, double py)
        {
            // Each axis contributes only when the point is outside that axis's range, so points
            // inside give 0. Example: box 0..100 × 0..50 and point (110,60) give dx=10, dy=10,
            // distance ≈14.14.
            double dx = System.Math.Max(System.Math.Max(minX - px, px - maxX), 0);
            double dy = System.Math.Max(System.Math.Max(minY - py, py - maxY), 0);
            return System.Math.Sqrt(dx * dx + dy * dy);
        }

        private static List<Candidate> CollectCandidates(Database db)
        {
            var list = new List<Candidate>();
            // A block tagged in more than one group is added only once.
            var seen = new HashSet<ObjectId>();
            try
            {
                using var tr = db.TransactionManager.StartTransaction();
                foreach (int g in ViewMarker.ListGroups(db, tr))
                    foreach (var id in ViewMarker.CollectTaggedBlocks(db, tr, g))
                    {
                        if (id.IsNull || id.IsErased || !seen.Add(id)) continue;
                        try
                        {
                            // Objects that are not block references are skipped. A failure on one
                            // entry drops only that entry.
                            if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
                            var ext = br.GeometricExtents;
                            string nm = "";
                            // If the block name cannot be read, BlockName stays "".
                            try { nm = ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Name; } catch { }
                            list.Add(new Candidate
                            {
                                MinX = ext.MinPoint.X, MinY = ext.MinPoint.Y,
                                MaxX = ext.MaxPoint.X, MaxY = ext.MaxPoint.Y,
                                BlockName = nm ?? ""
                            });
                        }
                        catch { }
                    }
                // Only reads are made, so the commit writes nothing.
                tr.Commit();
            }
            catch { }
            return list;
        }

        /// <summary>
        /// 该把说明线往哪儿引，以及判据来源。
        /// 返回 false = 没有板件候选，或起点离最近的板件太远；此时 dir 为朝右、src 为兜底说明。
        /// </summary>
        public static bool Resolve(Database db, Point3d start,
            out Autodesk.AutoCAD.Geometry.Vector2d dir, out string src)
        {
            dir = new Autodesk.AutoCAD.Geometry.Vector2d(1, 0);
            src = SrcRight;
            var candidates = CollectCandidates(db);
            if (candidates.Count == 0) return false;

            const double pad = 1e-9;
            Candidate? hit = null;
            double bestDist = double.MaxValue;
            foreach (var c in candidates)
            {
                // Padding is 2% of the diagonal. For a 100 × 50 box (diagonal ≈111.8) that is
                // about 2.24 units, so a start point just outside an edge still counts as inside.
                if (RectContains(c.MinX, c.MinY, c.MaxX, c.MaxY, start.X, start.Y, c.Diagonal * 0.02 + pad))
                {
                    // 起点在矩形内（含落在边沿）→ 优先挑对角线最短的
                    if (hit == null || c.Diagonal < hit.Value.Diagonal) hit = c;
                }
            }
            // 起点不在任何板件内 → 取离起点最近的板件
            if (hit == null)
            {
                foreach (var c in candidates)
                {
                    double d = RectDistance(c.MinX, c.MinY, c.MaxX, c.MaxY, start.X, start.Y);
                    if (d < bestDist) { bestDist = d; hit = c; }
                }
                if (hit != null)
                {
                    var b0 = hit.Value;
                    // For the 100 × 50 box, a start point more than about 55.9 units away falls
                    // back to the rightward default.
                    if (bestDist > b0.Diagonal * 0.5) return false;   // 远到不像这块板 → 去兜底
                }
            }
            if (hit == null) return false;

            var b = hit.Value;
            dir = NearestEdgeOutward(b.MinX, b.MinY, b.MaxX, b.MaxY, start.X, start.Y);
            src = SrcBoard;
            return true;
        }
    }
}
