/*
 * Turns hidden edges into dashed polylines on a hidden layer. Curves of solo blocks are sampled
 * into grid indexes, split by whether the host layer starts with "PH". Each curve of a PH-layer
 * profile block is then sampled, and only the pieces that lie along visible solo geometry, and not
 * along PH solo geometry, are emitted. Afterwards the solo blocks are erased and their PH layers
 * are turned off. PvIndex answers the "is this point on some indexed line, running this way"
 * queries that PvCovers and EmitClassifiedRuns rely on. The other members are sampling and
 * formatting helpers and plain data holders.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Peltaren.Services;

namespace Peltaren.Services
{
    internal static partial class StepLineArt
    {
        /// <summary>
        /// Returns 14 box sample points in a fixed order. First come the eight corners. Then the
        /// two midpoints of the X edges on the min-Z face (at y0, y1), the two midpoints of the Y
        /// edges on that face (at x0, x1), and the two midpoints of the Z edges on the min-Y face
        /// (at x0, x1). For a box 0..10 on every axis, the ninth point is (5,0,0). A flat box
        /// yields coincident points.
        /// </summary>
        private static List<Point3d> SampleBoxPoints(Extents3d e)
        {
            double x0 = e.MinPoint.X, y0 = e.MinPoint.Y, z0 = e.MinPoint.Z;
            double x1 = e.MaxPoint.X, y1 = e.MaxPoint.Y, z1 = e.MaxPoint.Z;
            double mx = (x0 + x1) * 0.5, my = (y0 + y1) * 0.5, mz = (z0 + z1) * 0.5;
            return new List<Point3d>
            {
                new Point3d(x0, y0, z0), new Point3d(x1, y0, z0),
                new Point3d(x0, y1, z0), new Point3d(x1, y1, z0),
                new Point3d(x0, y0, z1), new Point3d(x1, y0, z1),
                new Point3d(x0, y1, z1), new Point3d(x1, y1, z1),
                new Point3d(mx, y0, z0), new Point3d(mx, y1, z0),
                new Point3d(x0, my, z0), new Point3d(x1, my, z0),
                new Point3d(x0, y0, mz), new Point3d(x1, y0, mz),
            };
        }

        // Hidden edges are drawn dashed on the hidden layer.
        private static List<ObjectId> DrawOccludedDashed(Database db, Transaction tr, BlockTableRecord ms,
            List<ObjectId> profIds, List<ObjectId> soloIds,
            out int hidPieces, out int skippedCurves, out int hidFromMain)
        {
            // Adds dashed polylines to ms inside the caller's transaction and returns their ids.
            // hidPieces counts the polylines created. skippedCurves counts PH curves that were too
            // short or gave under two points. hidFromMain counts PH curves that were classified.
            // Nothing persists unless the caller commits.
            hidPieces = 0; skippedCurves = 0; hidFromMain = 0;
            var made = new List<ObjectId>();
            // With both lists empty or null, no layer or linetype is created.
            if ((profIds == null || profIds.Count == 0) && (soloIds == null || soloIds.Count == 0)) return made;

            string ltName = null;
            // If the dashed linetype cannot be ensured, ltName stays null, so the layer is still
            // made and hidden edges draw solid.
            try { ltName = CommandsPack.EnsureDashed(db, tr); } catch { }
            var hidLayerId = CommandsPanelIso.EnsureLayer(db, tr, HiddenLayer, aci: 8, linetype: ltName, lw: -1.0);
            if (hidLayerId.IsNull)
                hidLayerId = CommandsPanelIso.EnsureLayer(db, tr, HiddenLayer, aci: 8, linetype: null, lw: -1.0);
            if (hidLayerId.IsNull) return made;

            string hidLayerName = HiddenLayer;
            // Linetype scale chosen so one dash period is about 12 drawing units.
            double dashK = DashScaleFor(db, tr, 12.0);

            var pv = new PvIndex();
            if (profIds != null)
            {
                foreach (var bid in profIds)
                {
                    BlockReference br;
                    try { br = tr.GetObject(bid, OpenMode.ForRead, false) as BlockReference; } catch { continue; }
                    // PH-layer profile blocks are left out of this pass; they supply the
                    // hidden-edge candidates below.
                    if (br != null && (br.Layer ?? "").StartsWith("PH", StringComparison.OrdinalIgnoreCase)) continue;
                    CollectBlockCurves(tr, bid, pv);
                }
            }
            // Solo curves on PH layers go to selfHid, and a piece lying on them is never drawn.
            // Other solo curves go to soloVis, which a piece must lie on to be drawn.
            var soloVis = new PvIndex();
            var selfHid = new PvIndex();
            if (soloIds != null)
            {
                foreach (var bid in soloIds)
                {
                    BlockReference br;
                    try { br = tr.GetObject(bid, OpenMode.ForRead, false) as BlockReference; } catch { continue; }
                    if (br == null) continue;
                    bool ph = (br.Layer ?? "").StartsWith("PH", StringComparison.OrdinalIgnoreCase);
                    CollectBlockCurves(tr, bid, ph ? selfHid : soloVis);
                }
            }

            // The second profile pass keeps only PH-layer references and treats each curve of
            // their block definition as a hidden-edge candidate.
            if (profIds != null)
            {
                foreach (var bid in profIds)
                {
                    BlockReference br;
                    try { br = tr.GetObject(bid, OpenMode.ForRead, false) as BlockReference; } catch { continue; }
                    if (br == null) continue;
                    if (!(br.Layer ?? "").StartsWith("PH", StringComparison.OrdinalIgnoreCase)) continue;
                    BlockTableRecord phBtr;
                    try { phBtr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead, false); } catch { continue; }
                    foreach (ObjectId eid in phBtr)
                    {
                        Curve cv;
                        try { cv = tr.GetObject(eid, OpenMode.ForRead, false) as Curve; } catch { continue; }
                        if (cv == null || cv.IsErased) continue;
                        double arcLen = 0;
                        try { arcLen = cv.GetDistanceAtParameter(cv.EndParam); } catch { continue; }
                        // Curves shorter than MinHidCurveLen are counted as skipped and never
                        // sampled.
                        if (arcLen < MinHidCurveLen) { skippedCurves++; continue; }
                        // MaxSoloPerStep sets the number of chords, giving MaxSoloPerStep+1
                        // points.
                        var pts = DiscretizeCurve(cv, MaxSoloPerStep);
                        if (pts.Count < 2) { skippedCurves++; continue; }
                        // Coverage tolerance 1.5 units; runs shorter than 0.5 units are dropped.
                        EmitClassifiedRuns(ms, tr, hidLayerName, soloVis, selfHid, pts, 1.5, 0.5, dashK, made, ref hidPieces);
                        hidFromMain++;
                    }
                }
            }

            // This must follow classification, because the loops above read these blocks'
            // definitions. Each reference is erased, along with its definition when the name
            // starts with "*" (anonymous), and a PH host layer is switched off. A failure on one
            // block is swallowed, so the rest are still processed.
            if (soloIds != null)
            {
                foreach (var bid in soloIds)
                {
                    try
                    {
                        var br = tr.GetObject(bid, OpenMode.ForWrite, false) as BlockReference;
                        if (br == null) continue;
                        ObjectId btrId = br.BlockTableRecord;
                        string hostLayer = br.Layer ?? "";
                        br.Erase();
                        var btr = tr.GetObject(btrId, OpenMode.ForWrite, false) as BlockTableRecord;
                        if (btr != null && (btr.Name ?? "").StartsWith("*", StringComparison.Ordinal))
                            btr.Erase();
                        if (hostLayer.StartsWith("PH", StringComparison.OrdinalIgnoreCase))
                        {
                            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                            if (lt.Has(hostLayer))
                                ((LayerTableRecord)tr.GetObject(lt[hostLayer], OpenMode.ForWrite)).IsOff = true;
                        }
                    }
                    catch { }
                }
            }
            return made;
        }
        /// <summary>
        /// Adds every non-erased curve of the referenced definition to pv as 16 chords. The points
        /// are taken from the definition's entities as read; no block transform is applied here.
        /// Unreadable references or definitions add nothing.
        /// </summary>
        private static void CollectBlockCurves(Transaction tr, ObjectId brId, PvIndex pv)
        {
            BlockReference br;
            try { br = tr.GetObject(brId, OpenMode.ForRead, false) as BlockReference; } catch { return; }
            if (br == null) return;
            BlockTableRecord btr;
            try { btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead, false); } catch { return; }
            foreach (ObjectId eid in btr)
            {
                Curve cv;
                try { cv = tr.GetObject(eid, OpenMode.ForRead, false) as Curve; } catch { continue; }
                if (cv == null || cv.IsErased) continue;
                var pts = DiscretizeCurve(cv, 16);
                for (int i = 0; i + 1 < pts.Count; i++) pv.Add(pts[i], pts[i + 1]);
            }
        }
        /// <summary>
        /// Samples n+1 points at equal arc-length steps. The last point is taken as EndPoint
        /// exactly, so rounding leaves no gap. For example, arc length 32 with n = 16 gives a point
        /// every 2 units. A curve shorter than 1e-6 returns an empty list. If any call throws, the
        /// list falls back to the start and end points, or is empty if those fail too.
        /// </summary>
        private static List<Point3d> DiscretizeCurve(Curve cv, int n)
        {
            var pts = new List<Point3d>();
            try
            {
                double arcLen = cv.GetDistanceAtParameter(cv.EndParam);
                if (arcLen < 1e-6) return pts;
                for (int i = 0; i <= n; i++)
                {
                    double d = arcLen * i / n;
                    Point3d p = i == n ? cv.EndPoint : cv.GetPointAtDist(d);
                    pts.Add(p);
                }
            }
            catch { pts.Clear(); try { pts.Add(cv.StartPoint); pts.Add(cv.EndPoint); } catch { } }
            return pts;
        }
        // Scales DASHED so that one pattern period is targetPeriod long.
        private static double DashScaleFor(Database db, Transaction tr, double targetPeriod)
        {
            // In AutoCAD the drawn period is pattern length × LTSCALE × entity linetype scale, so
            // k = target / (pattern × LTSCALE). With pattern 0.5, LTSCALE 2 and target 12, k = 12.
            // A missing DASHED linetype, a zero pattern length or any error gives 1.0. The result
            // is clamped to [0.0001, 10000].
            try
            {
                double g = 1.0;
                try { g = db.Ltscale; } catch { }
                // A zero or tiny LTSCALE is treated as 1 so the division below stays finite.
                if (g < 1e-6) g = 1.0;
                double pl = 0.0;
                try
                {
                    var ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                    if (ltt.Has("DASHED"))
                    {
                        var ltr = tr.GetObject(ltt["DASHED"], OpenMode.ForRead, false) as LinetypeTableRecord;
                        if (ltr != null) pl = ltr.PatternLength;
                    }
                }
                catch { }
                if (pl < 1e-6) return 1.0;
                double k = targetPeriod / (pl * g);
                if (k < 0.0001) k = 0.0001;
                if (k > 10000) k = 10000;
                return k;
            }
            catch { return 1.0; }
        }

        /// <summary>
        /// Opens and commits its own transaction on db and returns every layer name starting with
        /// PH, ignoring case. If enumeration fails, the names gathered so far are returned.
        /// </summary>
        private static List<string> SnapshotPhLayerNames(Database db)
        {
            var names = new List<string>();
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId lid in lt)
                    {
                        try
                        {
                            var ltr = tr.GetObject(lid, OpenMode.ForRead, false) as LayerTableRecord;
                            if (ltr == null) continue;
                            string nm = ltr.Name ?? "";
                            if (nm.StartsWith("PH", StringComparison.OrdinalIgnoreCase))
                                names.Add(nm);
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }
            catch { }
            return names;
        }
        /// <summary>
        /// True only if each point in [from, to] lies within tol of an indexed segment running
        /// roughly along the path there. The direction at i comes from neighbours i-1 and i+1,
        /// one-sided at the list ends. Indices are clamped to the list. A null input, an empty
        /// index or fewer than two points in range gives false.
        /// </summary>
        private static bool PvCovers(PvIndex pv, List<Point3d> pts, int from, int to, double tol)
        {
            if (pts == null || pv == null || pv.Count == 0) return false;
            if (from < 0) from = 0;
            if (to >= pts.Count) to = pts.Count - 1;
            if (to - from < 1) return false;
            for (int i = from; i <= to; i++)
            {
                int a = i == 0 ? 0 : i - 1, b = i == pts.Count - 1 ? i : i + 1;
                double dx = pts[b].X - pts[a].X, dy = pts[b].Y - pts[a].Y;
                double dl = Math.Sqrt(dx * dx + dy * dy);
                if (dl > 1e-12) { dx /= dl; dy /= dl; } else { dx = dy = 0; }
                if (!pv.PointNear(pts[i], tol, dx, dy)) return false;
            }
            return true;
        }

        // Both ends and the midpoint covered -> the segment is covered.
        private static bool PvCovers(PvIndex pv, Point3d a, Point3d b, double tol)
        {
            // The a→b direction is normalised, so only indexed segments within 30 degrees of
            // parallel count. A zero-length a-b turns the direction test off.
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double dl = Math.Sqrt(dx * dx + dy * dy);
            if (dl > 1e-12) { dx /= dl; dy /= dl; } else { dx = dy = 0; }
            var mid = new Point3d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, 0);
            return pv.PointNear(a, tol, dx, dy)
                && pv.PointNear(b, tol, dx, dy)
                && pv.PointNear(mid, tol, dx, dy);
        }

        // 2D distance from p to segment a-b (ignores Z).
        private static double SegDist(Point3d p, Point3d a, Point3d b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double px = p.X - a.X, py = p.Y - a.Y;
            double l2 = dx * dx + dy * dy;
            // t is p's projection onto a-b, clamped to [0,1]; a zero-length segment measures to a.
            // For p=(5,3), a=(0,0), b=(10,0): t=0.5, giving distance 3. For p=(12,0), t clamps to
            // 1, giving distance 2.
            double t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (px * dx + py * dy) / l2));
            double cx = px - t * dx, cy = py - t * dy;
            return Math.Sqrt(cx * cx + cy * cy);
        }

        /// <summary>
        /// A point pair is drawn when it lies on soloVis and not on selfHid. Consecutive drawn
        /// pairs join one run, and any undrawn pair closes it. For example, pairs drawn, drawn,
        /// undrawn, drawn give runs p0-p1-p2 and p3-p4, each kept only if at least minRun long.
        /// </summary>
        private static void EmitClassifiedRuns(BlockTableRecord ms, Transaction tr, string layerName,
            PvIndex soloVis, PvIndex selfHid, List<Point3d> pts,
            double coverTol, double minRun, double dashK,
            List<ObjectId> made, ref int hidPieces)
        {
            if (pts == null || pts.Count < 2) return;
            var run = new List<Point3d>();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                bool drawn = !PvCovers(selfHid, pts[i], pts[i + 1], coverTol)
                    && PvCovers(soloVis, pts[i], pts[i + 1], coverTol);
                if (drawn)
                {
                    if (run.Count == 0) run.Add(pts[i]);
                    run.Add(pts[i + 1]);
                }
                else
                {
                    AddDashedPoly(ms, tr, layerName, run, made, minRun, dashK, ref hidPieces);
                    run.Clear();
                }
            }
            // Flushes the last run, since the loop only closes a run on an undrawn pair.
            AddDashedPoly(ms, tr, layerName, run, made, minRun, dashK, ref hidPieces);
        }

        /// <summary>
        /// Builds a lightweight polyline from X and Y only, so Z is dropped. It records the id and
        /// bumps hidPieces. Runs whose plan length is below minRun are ignored. If an exception
        /// occurs, nothing is added to made or counted.
        /// </summary>
        private static void AddDashedPoly(BlockTableRecord ms, Transaction tr, string layerName,
            List<Point3d> pts, List<ObjectId> made, double minRun, double dashK, ref int hidPieces)
        {
            if (pts == null || pts.Count < 2) return;
            double runLen = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
                runLen += Math.Sqrt(Math.Pow(pts[i + 1].X - pts[i].X, 2) + Math.Pow(pts[i + 1].Y - pts[i].Y, 2));
            if (runLen < minRun) return;

            try
            {
                var pl = new Polyline();
                for (int i = 0; i < pts.Count; i++)
                    pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
                ms.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                // The layer is assigned after the entity joins the database; the name must already
                // exist, which the caller ensures.
                pl.Layer = layerName;
                try { pl.LinetypeScale = dashK; } catch { }
                made.Add(pl.ObjectId);
                hidPieces++;
            }
            catch { }
        }

        /// <summary>
        /// Formats with at most two decimals in the current culture: 3.14159 gives "3.14" and 2.0
        /// gives "2".
        /// </summary>
        private static string N(double v)
        {
            return v.ToString("0.##");
        }

        private static readonly Vector3d FlipStepAxisX = Vector3d.XAxis;
        private static readonly Vector3d FlipStepAxisY = Vector3d.YAxis;
        private static readonly List<Autodesk.AutoCAD.GraphicsInterface.Drawable> _stepFocusBox
            = new List<Autodesk.AutoCAD.GraphicsInterface.Drawable>();
        private static readonly Color StepFocusColor = Color.FromRgb(0, 200, 255);
        /// <summary>
        /// Paired by index: four axis directions, then four diagonals whose components are not
        /// normalised to length 1.
        /// </summary>
        private static readonly double[] HwDirX = { 0, 1, -1, 0, 1, -1, 1, -1 };
        private static readonly double[] HwDirY = { 1, 0, 0, -1, 1, 1, -1, -1 };
        /// <summary>
        /// The constructor collapses the box onto P with HasBox false; SetBox copies real extents
        /// and sets the flag.
        /// </summary>
        private struct HwTag
        {
            public string Kind;
            public Point3d P;
            public Point3d BoxMin, BoxMax;
            public bool HasBox;
            public bool Earlier;
            public HwTag(string k, Point3d p) { Kind = k; P = p; BoxMin = p; BoxMax = p; HasBox = false; Earlier = false; }
            public void SetBox(Extents3d ex) { BoxMin = ex.MinPoint; BoxMax = ex.MaxPoint; HasBox = true; }
        }

        /// <summary>
        /// Kind is a plain int; the parameterless constructor leaves P at the origin.
        /// </summary>
        public sealed class InstPt
        {
            public int Kind;
            public Point3d P;
            public InstPt() { }
            public InstPt(int kind, Point3d p) { Kind = kind; P = p; }
        }
        /// <summary>
        /// The id and handle lists are created once and are readonly, so callers fill them in
        /// place.
        /// </summary>
        private sealed class Group
        {
            public int No;
            public bool PreFlat;
            public readonly List<ObjectId> Solids = new List<ObjectId>();
            public readonly List<ObjectId> Extras = new List<ObjectId>();
            public readonly List<ObjectId> Marks = new List<ObjectId>();
            public readonly List<string> SrcHandles = new List<string>();
        }

        /// <summary>
        /// Ids is not initialised and stays null until assigned.
        /// </summary>
        private sealed class Laid
        {
            public int No;
            public List<ObjectId> Ids;
            public double W, H, Cx, Cy, NewCx, NewCy;
            public int Dashes, Drawn, Rings, OldKeys, OldRings, HiddenSegs,
                       SkipCircle, Pv;
            public double UsedGapY, UsedLeadY, UsedTagGapY;
        }

        private sealed class StepSlot
        {
            public int No;
            public Point3d Center;
            public readonly List<ObjectId> Solids = new List<ObjectId>();
            public readonly List<ObjectId> Products = new List<ObjectId>();
            public readonly List<ObjectId> MarkIds = new List<ObjectId>();
        }

        /// <summary>
        /// The id lists start null and must be assigned by whoever builds the job.
        /// </summary>
        private sealed class GroupJob
        {
            public Group G;
            public List<ObjectId> ProfIds;
            public List<ObjectId> SoloIds;
            public List<ObjectId> Feed;
            public int SoloRuns;
        }

        // Grid-bucket visibility index, cell in drawing units.
        private sealed class PvIndex
        {
            /// <summary>
            /// Each segment is stored in every 20-unit cell its bounding box touches. Segments
            /// touching more than 64 cells go to _long, which every query scans. For example,
            /// (0,0)-(45,10) touches cells x 0..2, y 0, so three cells.
            /// </summary>
            private const double Cell = 20.0;
            private const int MaxCellsPerSeg = 64;
            private readonly Dictionary<long, List<KeyValuePair<Point3d, Point3d>>> _cells
                = new Dictionary<long, List<KeyValuePair<Point3d, Point3d>>>();
            private readonly List<KeyValuePair<Point3d, Point3d>> _long
                = new List<KeyValuePair<Point3d, Point3d>>();
            public int Count { get; private set; }

            private static int CellOf(double v) { return (int)Math.Floor(v / Cell); }
            /// <summary>
            /// ix fills the high 32 bits and iy the low 32 as unsigned, so a negative iy cannot
            /// spill into the ix bits.
            /// </summary>
            private static long KeyOf(int ix, int iy) { return ((long)ix << 32) ^ (uint)iy; }

            public void Add(Point3d a, Point3d b)
            {
                Count++;
                int x0 = CellOf(Math.Min(a.X, b.X)), x1 = CellOf(Math.Max(a.X, b.X));
                int y0 = CellOf(Math.Min(a.Y, b.Y)), y1 = CellOf(Math.Max(a.Y, b.Y));
                if ((long)(x1 - x0 + 1) * (long)(y1 - y0 + 1) > MaxCellsPerSeg)
                { _long.Add(new KeyValuePair<Point3d, Point3d>(a, b)); return; }
                for (int ix = x0; ix <= x1; ix++)
                    for (int iy = y0; iy <= y1; iy++)
                    {
                        long k = KeyOf(ix, iy);
                        List<KeyValuePair<Point3d, Point3d>> lst;
                        if (!_cells.TryGetValue(k, out lst))
                        { lst = new List<KeyValuePair<Point3d, Point3d>>(); _cells[k] = lst; }
                        lst.Add(new KeyValuePair<Point3d, Point3d>(a, b));
                    }
            }

            // (qx,qy): required segment direction; (0,0) = any direction.
            public bool PointNear(Point3d p, double tol, double qx, double qy)
            {
                // Checking the 3×3 block of cells around p finds every bucketed segment within
                // tol, provided tol does not exceed Cell. The long list is checked last.
                bool useDir = qx * qx + qy * qy > 1e-12;
                int ix = CellOf(p.X), iy = CellOf(p.Y);
                for (int a = ix - 1; a <= ix + 1; a++)
                    for (int b = iy - 1; b <= iy + 1; b++)
                    {
                        List<KeyValuePair<Point3d, Point3d>> lst;
                        if (_cells.TryGetValue(KeyOf(a, b), out lst) && Scan(lst, p, tol, useDir, qx, qy))
                            return true;
                    }
                return Scan(_long, p, tol, useDir, qx, qy);
            }
            private static bool Scan(List<KeyValuePair<Point3d, Point3d>> segs, Point3d p,
                double tol, bool useDir, double qx, double qy)
            {
                for (int k = 0; k < segs.Count; k++)
                {
                    var s = segs[k];
                    if (useDir)
                    {
                        double sx = s.Value.X - s.Key.X, sy = s.Value.Y - s.Key.Y;
                        double sl = Math.Sqrt(sx * sx + sy * sy);
                        // For a unit q, |q × s| / |s| is the sine of the angle between them.
                        // Segments more than 30 degrees off are skipped, in either orientation,
                        // and zero-length stored segments skip this test.
                        if (sl > 1e-9 && Math.Abs(qx * sy - qy * sx) / sl > 0.5) continue;
                    }
                    if (SegDist(p, s.Key, s.Value) <= tol) return true;
                }
                return false;
            }
        }
    }
}
