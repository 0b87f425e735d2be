/*
 * Checks a list of planned hole placements (probes) against the solids and hole blocks already in
 * the current drawing space, and returns a report of conflicts. Check first treats every Solid3d
 * in the current space as a board. It then runs the same-row, off-board, slot and existing-hole
 * checks, plus an optional boolean volume check, each wrapped so that a failure in one leaves the
 * others running. MakeProbe builds probes from a hole block definition, giving each a local frame,
 * radius and axial depth range; ProbeFromBlockRef does the same for existing hole references.
 * Consolidate merges the hits per probe index, and the helpers at the end supply box extents and
 * segment distances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    public static class HoleConflict
    {
        /// <summary>
        /// Conflict categories; Rank orders them when several hits for one probe are merged.
        /// </summary>
        public enum Kind { SameRow, Slot, CrossRow, OffBoard, DeepHollow, Unverified }

        /// <summary>
        /// Maps a conflict kind to its Chinese display label; any value not listed falls back to
        /// the generic label.
        /// </summary>
        public static string KindName(Kind k)
        {
            switch (k)
            {
                case Kind.SameRow:
                    return "同排互侵";
                case Kind.Slot:
                    return "压到槽上";
                case Kind.CrossRow:
                    return "与已有孔重合";
                case Kind.OffBoard:
                    return "落点悬空";
                case Kind.DeepHollow:
                    return "落在空处";
                case Kind.Unverified:
                    return "未能精检";
                default:
                    return "冲突";
            }
        }

        /// <summary>
        /// Maps a hole library kind to the Chinese label used in existing-hole messages; unmatched
        /// kinds get the generic label.
        /// </summary>
        public static string HoleKindName(HoleLibrary.HoleKind k)
        {
            switch (k)
            {
                case HoleLibrary.HoleKind.Through:
                    return "通孔";
                case HoleLibrary.HoleKind.Blind:
                    return "盲孔";
                case HoleLibrary.HoleKind.Counterbore:
                    return "沉孔";
                case HoleLibrary.HoleKind.Minifix:
                    return "三合一";
                case HoleLibrary.HoleKind.WoodPlug:
                    return "木塞孔";
                case HoleLibrary.HoleKind.ShelfPin:
                    return "层板孔";
                case HoleLibrary.HoleKind.ShelfPinBlind:
                    return "层板盲孔";
                case HoleLibrary.HoleKind.Dowel:
                    return "木销孔";
                case HoleLibrary.HoleKind.HingeCup:
                    return "门铰孔";
                default:
                    return "孔";
            }
        }

        /// <summary>
        /// One hole placement to test. Pos is the hole mouth, Axis a unit direction, and Xf maps
        /// block-local coordinates to world. Radius is the largest local x or y bound of the block
        /// geometry, and ZMin/ZMax give its local z range along Axis. Valid is false when the block
        /// or its geometry could not be read; every check skips invalid probes.
        /// </summary>
        public class Probe
        {
            public int Index;
            public string BlockName = "";
            public string KindLabel = "";
            public Point3d Pos;
            public Vector3d Axis = Vector3d.ZAxis;
            public Matrix3d Xf = Matrix3d.Identity;
            public Extents3d Ext;
            public double Radius;
            public double ZMin;
            public double ZMax;
            public bool Valid;

            /// <summary>
            /// P0 and P1 are the ends of the hole's axial segment, used as the core of a capsule in
            /// distance tests. For example, Pos at the origin, Axis +Z, ZMin -12 and ZMax 0 give P0
            /// (0,0,-12) and P1 at the origin.
            /// </summary>
            public Point3d P0 { get { return Pos + Axis * ZMin; } }
            public Point3d P1 { get { return Pos + Axis * ZMax; } }
        }

        /// <summary>
        /// A single finding. Index ties it to a probe, and Mark, MarkRadius and MarkNormal describe
        /// a circle at the hole mouth for display. Overlap is in mm, except for DeepHollow hits,
        /// where it is the percentage of hole volume in empty space.
        /// </summary>
        public class Hit
        {
            public int Index;
            public Kind Kind;
            public string Text = "";
            public Point3d Mark;
            public Vector3d MarkNormal = Vector3d.ZAxis;
            public double Overlap;
            public double MarkRadius;
        }

        /// <summary>
        /// DeepBoards, DeepSkipped and DeepFailed are filled only by DeepCheck; the other checks
        /// only add hits.
        /// </summary>
        public class Report
        {
            public List<Hit> Hits = new List<Hit>();
            public int ProbeCount;
            public int DeepBoards;
            public int DeepSkipped;
            public int DeepFailed;

            public bool Any { get { return Hits.Count > 0; } }
        }

        /// <summary>
        /// Per-solid data gathered once per Check call. Dip marks solids whose volume is clearly
        /// below that of their axis-aligned box. Slots and BoxSolid are filled on first use and
        /// then reused for every later probe.
        /// </summary>
        private class BoardInfo
        {
            public Solid3d Solid;
            public Extents3d Ext;
            public double Vol;
            public double AabbVol;
            public bool Dip;
            public List<ShopDrawing.SlotMeta> Slots;
            public bool SlotsLoaded;
            public Solid3d BoxSolid;
        }

        /// <summary>
        /// Clearance in mm: distances within this amount of touching are not reported, so holes
        /// that merely touch a neighbour or a slot are not flagged.
        /// </summary>
        private const double AxialTouchTol = 0.05;
        /// <summary>
        /// Probes whose Index exceeds this are not boolean-tested in DeepCheck; they are only
        /// counted as skipped, which bounds the number of solid booleans.
        /// </summary>
        private const int DeepMaxProbes = 60;

        /// <summary>
        /// Builds a probe for a hole block to be inserted at pos along axis. Pos and Axis are
        /// always set. The probe stays invalid when the name is empty or missing from the block
        /// table, when the definition has no measurable geometry, or when any call throws.
        /// </summary>
        public static Probe MakeProbe(Database db, Transaction tr, int index,
            string blockName, string kindLabel, Point3d pos, Vector3d axis,
            Vector3d branch, bool hasBranch)
        {
            var p = new Probe
            {
                Index = index,
                BlockName = blockName ?? "",
                KindLabel = kindLabel ?? "",
            };
            // A zero-length axis falls back to +Z through Normal, so the frame below never divides
            // by zero.
            p.Axis = Normal(axis);
            p.Pos = pos;
            try
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (string.IsNullOrEmpty(blockName) || !bt.Has(blockName))
                    return p;
                Vector3d z = p.Axis;
                Vector3d x, y;
                // A branch direction sets the local X axis once its component along the hole axis
                // is removed. For example, with axis +Z and branch (1,0,1), the normal
                // (0.707,0,0.707) minus 0.707·Z leaves (0.707,0,0), which becomes +X.
                if (hasBranch && branch.Length > 1e-6)
                {
                    x = branch.GetNormal();
                    x = x - z * x.DotProduct(z);
                    // A branch parallel to the axis projects to nothing, so a reference axis is
                    // used instead: X, or Z when the axis lies close to X.
                    if (x.Length <= 1e-9)
                        x = Math.Abs(z.X) < 0.9 ? Vector3d.XAxis : Vector3d.ZAxis;
                    x = x.GetNormal();
                }
                else
                {
                    // With no branch, X is reference × Z, which is perpendicular to Z. The
                    // reference switches to Z when |z.X| ≥ 0.9 (within about 26° of X), so that
                    // the cross product does not vanish.
                    Vector3d nref = Math.Abs(z.X) < 0.9 ? Vector3d.XAxis : Vector3d.ZAxis;
                    x = nref.CrossProduct(z).GetNormal();
                }
                // z × x completes a right-handed frame, so y needs no separate normalising.
                y = z.CrossProduct(x);
                // Xf maps the block origin to pos and block X/Y/Z to x/y/z, so block-local z runs
                // along the hole axis and ZMin/ZMax become depths.
                p.Xf = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, pos, x, y, z);
                var btr = (BlockTableRecord)tr.GetObject(bt[blockName], OpenMode.ForRead);
                double x0, x1, y0, y1, z0, z1;
                if (!LocalBox(tr, btr, out x0, out x1, out y0, out y1, out z0, out z1))
                    return p;
                // Radius is measured from the block origin, not from the box centre. For example,
                // x in [-4,4] and y in [-4,4] give 4, while x in [-2,6] gives 6.
                p.Radius = Math.Max(Math.Max(Math.Abs(x0), Math.Abs(x1)), Math.Max(Math.Abs(y0), Math.Abs(y1)));
                p.ZMin = z0;
                p.ZMax = z1;
                // The world AABB of the eight transformed corners of the local box is used as a
                // cheap pre-filter against boards and existing holes.
                p.Ext = ExtentsOfLocalBox(p.Xf, x0, x1, y0, y1, z0, z1);
                p.Valid = true;
            }
            catch { }
            return p;
        }

        /// <summary>
        /// Builds a probe for an existing hole reference from its block transform. Unlike
        /// MakeProbe, it stays Valid when the definition cannot be found, with zero radius and zero
        /// depth range. Ext comes from the reference's own geometric extents, not from a local box.
        /// </summary>
        private static Probe ProbeFromBlockRef(Database db, Transaction tr, BlockReference br)
        {
            var p = new Probe { Index = 0, BlockName = SafeBlockName(br) };
            try
            {
                p.Xf = br.BlockTransform;
                // The block origin gives the mouth, and the block's transformed Z gives the axis.
                p.Pos = Point3d.Origin.TransformBy(p.Xf);
                p.Axis = Normal(Vector3d.ZAxis.TransformBy(p.Xf));
                p.Ext = br.GeometricExtents;
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (string.IsNullOrEmpty(p.BlockName) || !bt.Has(p.BlockName))
                {
                    p.Valid = true;
                    return p;
                }
                var btr = (BlockTableRecord)tr.GetObject(bt[p.BlockName], OpenMode.ForRead);
                double x0, x1, y0, y1, z0, z1;
                if (LocalBox(tr, btr, out x0, out x1, out y0, out y1, out z0, out z1))
                {
                    p.Radius = Math.Max(Math.Max(Math.Abs(x0), Math.Abs(x1)), Math.Max(Math.Abs(y0), Math.Abs(y1)));
                    p.ZMin = z0;
                    p.ZMax = z1;
                }
                p.Valid = true;
            }
            catch { p.Valid = false; }
            return p;
        }

        /// <summary>
        /// Runs each check and returns the merged report. A null or empty probe list returns an
        /// empty report with ProbeCount 0. If collecting boards throws, the board-based checks see
        /// an empty list, so OffBoard, Slot and DeepHollow find nothing. Exceptions in a check are
        /// swallowed, and any hits it had already added are kept.
        /// </summary>
        public static Report Check(Database db, Transaction tr, List<Probe> probes, bool deep)
        {
            var rep = new Report();
            if (probes == null || probes.Count == 0)
                return rep;
            rep.ProbeCount = probes.Count;
            List<BoardInfo> boards;
            try { boards = CollectBoards(db, tr); }
            catch { boards = new List<BoardInfo>(); }
            try { CheckSameRow(probes, rep); } catch { }
            try { CheckOffBoard(probes, boards, rep); } catch { }
            try { CheckSlots(tr, probes, boards, rep); } catch { }
            try { CheckCrossRow(db, tr, probes, rep); } catch { }
            if (deep)
            {
                try { DeepCheck(db, tr, probes, boards, rep); } catch { }
            }
            // Merging runs last, because it needs the hits from every check to pick one per probe.
            Consolidate(rep);
            return rep;
        }

        /// <summary>
        /// Groups hits by probe index. Where a probe has several hits, the one of highest Rank is
        /// kept, the other messages are appended after a separator, and the largest Overlap is
        /// kept.
        /// </summary>
        private static void Consolidate(Report rep)
        {
            if (rep.Hits.Count <= 1)
                return;
            var byIdx = new Dictionary<int, List<Hit>>();
            foreach (var h in rep.Hits)
            {
                List<Hit> l;
                if (!byIdx.TryGetValue(h.Index, out l))
                {
                    l = new List<Hit>();
                    byIdx[h.Index] = l;
                }
                l.Add(h);
            }
            var kept = new List<Hit>();
            foreach (var kv in byIdx)
            {
                List<Hit> l = kv.Value;
                if (l.Count == 1)
                {
                    kept.Add(l[0]);
                    continue;
                }
                // Only a strictly higher rank replaces best, so among equal ranks the earliest hit
                // wins, which is the one from the check that ran first.
                Hit best = l[0];
                foreach (var h in l)
                    if (Rank(h.Kind) > Rank(best.Kind))
                        best = h;
                var sb = new StringBuilder(best.Text);
                foreach (var h in l)
                    if (!ReferenceEquals(h, best))
                    {
                        sb.Append("；另：").Append(h.Text);
                        best.Overlap = Math.Max(best.Overlap, h.Overlap);
                    }
                best.Text = sb.ToString();
                kept.Add(best);
            }
            // Dictionary enumeration order is not guaranteed, so the hits are sorted back into
            // probe index order.
            kept.Sort((a, b) => a.Index.CompareTo(b.Index));
            rep.Hits = kept;
        }

        /// <summary>
        /// A higher value means a more severe conflict. OffBoard ranks highest, and Unverified or
        /// any unlisted kind ranks lowest.
        /// </summary>
        private static int Rank(Kind k)
        {
            switch (k)
            {
                case Kind.OffBoard:
                    return 6;
                case Kind.DeepHollow:
                    return 5;
                case Kind.CrossRow:
                    return 4;
                case Kind.SameRow:
                    return 3;
                case Kind.Slot:
                    return 2;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Compares only consecutive probes in list order, so non-adjacent pairs are never tested.
        /// A hit is reported on the later probe b. For example, radii 4 and 4 with centres 7.5 mm
        /// apart give 7.5 &lt; 7.95, an overlap of 0.5 mm, provided the depth ranges overlap.
        /// </summary>
        private static void CheckSameRow(List<Probe> probes, Report rep)
        {
            for (int i = 1; i < probes.Count; i++)
            {
                Probe a = probes[i - 1], b = probes[i];
                if (!a.Valid || !b.Valid)
                    continue;
                double d = (b.Pos - a.Pos).Length;
                double sum = a.Radius + b.Radius;
                if (d >= sum - AxialTouchTol)
                    continue;
                // Local depth ranges are compared directly. This matches world depth only when
                // both holes share the same axis and mouth plane.
                double zlo = Math.Max(a.ZMin, b.ZMin);
                double zhi = Math.Min(a.ZMax, b.ZMax);
                if (zhi <= zlo + 1e-6)
                    continue;
                rep.Hits.Add(new Hit
                {
                    Index = b.Index,
                    Kind = Kind.SameRow,
                    Overlap = sum - d,
                    Mark = b.Pos,
                    MarkRadius = b.Radius,
                    MarkNormal = b.Axis,
                    Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "第 {0} 位 {1} 与第 {2} 位 {3} 靠太近：中心距 {4:0.##}mm < 两孔半径和 {5:0.##}mm，重叠约 {6:0.##}mm",
                        b.Index, b.KindLabel, a.Index, a.KindLabel, d, sum, sum - d)
                });
            }
        }

        /// <summary>
        /// For each valid probe, and each board whose box (grown by 0.8 mm) contains the mouth,
        /// compares the hole's axial segment with every slot. A slot closer than radius minus
        /// tolerance is reported. After the first such slot the loop moves to the next board, so
        /// other boards can still add hits for the same probe.
        /// </summary>
        private static void CheckSlots(Transaction tr, List<Probe> probes, List<BoardInfo> boards, Report rep)
        {
            foreach (Probe p in probes)
            {
                if (!p.Valid)
                    continue;
                foreach (BoardInfo bd in boards)
                {
                    if (!AabbContains(bd.Ext, p.Pos, 0.8))
                        continue;
                    List<ShopDrawing.SlotMeta> slots = LoadSlots(bd);
                    if (slots == null || slots.Count == 0)
                        continue;
                    foreach (ShopDrawing.SlotMeta s in slots)
                    {
                        double d = SegBoxMinDist(p.P0, p.P1, s);
                        if (d >= p.Radius - AxialTouchTol)
                            continue;
                        rep.Hits.Add(new Hit
                        {
                            Index = p.Index,
                            Kind = Kind.Slot,
                            Overlap = p.Radius - d,
                            Mark = p.Pos,
                            MarkRadius = p.Radius,
                            MarkNormal = p.Axis,
                            Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "第 {0} 位 {1} 压在板上已有的槽上（槽宽 {2:0.##} × 槽深 {3:0.##}，槽长 {4:0.##}），侵入约 {5:0.##}mm",
                                p.Index, p.KindLabel, s.Width, s.Depth, s.Length, p.Radius - d)
                        });
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads a board's slot metadata only once. SlotsLoaded is set before the extraction, so a
        /// throwing or null extraction is not retried for later probes.
        /// </summary>
        private static List<ShopDrawing.SlotMeta> LoadSlots(BoardInfo bd)
        {
            if (bd.SlotsLoaded)
                return bd.Slots;
            bd.SlotsLoaded = true;
            try { bd.Slots = ShopDrawing.ExtractSlotsFromManifest(bd.Solid); }
            catch { bd.Slots = null; }
            return bd.Slots;
        }

        /// <summary>
        /// Gathers the hole block references already in the current space as probes, up to 4000,
        /// and reports for each new probe the existing hole with the largest overlap. Any failure
        /// while reading the space ends the whole check without hits.
        /// </summary>
        private static void CheckCrossRow(Database db, Transaction tr, List<Probe> probes, Report rep)
        {
            var existing = new List<Probe>();
            try
            {
                var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in btr)
                {
                    BlockReference br;
                    try { br = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference; }
                    catch { continue; }
                    if (br == null)
                        continue;
                    if (!HoleLibrary.IsHoleBlock(SafeBlockName(br)))
                        continue;
                    Probe ep = ProbeFromBlockRef(db, tr, br);
                    if (ep != null && ep.Valid)
                        existing.Add(ep);
                    // The cap bounds the cost of the pairwise loop below; references after it are
                    // ignored.
                    if (existing.Count >= 4000)
                        break;
                }
            }
            catch { return; }
            if (existing.Count == 0)
                return;
            foreach (Probe p in probes)
            {
                if (!p.Valid)
                    continue;
                double bestOv = 0;
                Probe hitEp = null;
                foreach (Probe ep in existing)
                {
                    // The box pre-filter skips the distance search for holes that are clearly
                    // apart.
                    if (!AabbOverlap(p.Ext, ep.Ext))
                        continue;
                    double sum = p.Radius + ep.Radius;
                    // If the axial segments are closer than the sum of the radii, the two capsules
                    // intersect.
                    double d = SegSegDist(p.P0, p.P1, ep.P0, ep.P1);
                    if (d >= sum - AxialTouchTol)
                        continue;
                    double ov;
                    double alphaN = Math.Abs(p.Axis.DotProduct(ep.Axis));
                    // For nearly parallel axes (|cos| ≥ 0.9), the overlap is the shared length of
                    // both segments projected onto the new axis. Pairs with no real shared depth
                    // are dropped. For example, spans 0..12 and 10..20 give an overlap of 2.
                    if (alphaN >= 0.9)
                    {
                        double a0 = p.P0.GetAsVector().DotProduct(p.Axis);
                        double a1 = p.P1.GetAsVector().DotProduct(p.Axis);
                        double b0 = ep.P0.GetAsVector().DotProduct(p.Axis);
                        double b1 = ep.P1.GetAsVector().DotProduct(p.Axis);
                        double lo = Math.Max(Math.Min(a0, a1), Math.Min(b0, b1));
                        double hi = Math.Min(Math.Max(a0, a1), Math.Max(b0, b1));
                        ov = hi - lo;
                        if (ov <= AxialTouchTol)
                            continue;
                    }
                    else
                    {
                        // For oblique axes, the overlap is the radial penetration, sum of radii
                        // minus axis distance.
                        ov = sum - d;
                    }
                    if (ov > bestOv)
                    {
                        bestOv = ov;
                        hitEp = ep;
                    }
                }
                if (hitEp == null)
                    continue;
                string kt = HoleKindName(HoleLibrary.KindOf(hitEp.BlockName));
                // Opposed axes (dot < -0.9) mean holes drilled from opposite faces, and the
                // message notes that they meet through the thickness.
                string flip = p.Axis.DotProduct(hitEp.Axis) < -0.9 ? "（两孔方向相反 ⇒ 板厚方向已打通）" : "";
                rep.Hits.Add(new Hit
                {
                    Index = p.Index,
                    Kind = Kind.CrossRow,
                    Overlap = bestOv,
                    Mark = p.Pos,
                    MarkRadius = p.Radius,
                    MarkNormal = p.Axis,
                    Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "第 {0} 位 {1} 与本图已有 {2}（{3}）重合约 {4:0.##}mm{5}",
                        p.Index, p.KindLabel, kt, hitEp.BlockName, bestOv, flip)
                });
            }
        }

        /// <summary>
        /// Reports a probe whose mouth lies outside every board's box grown by 0.8 mm. Only boxes
        /// are tested, so a mouth inside a box but over an empty part of the solid passes here.
        /// With no boards at all, nothing is reported.
        /// </summary>
        private static void CheckOffBoard(List<Probe> probes, List<BoardInfo> boards, Report rep)
        {
            if (boards.Count == 0)
                return;
            foreach (Probe p in probes)
            {
                if (!p.Valid)
                    continue;
                bool on = false;
                foreach (BoardInfo bd in boards)
                {
                    if (AabbContains(bd.Ext, p.Pos, 0.8))
                    {
                        on = true;
                        break;
                    }
                }
                if (on)
                    continue;
                rep.Hits.Add(new Hit
                {
                    Index = p.Index,
                    Kind = Kind.OffBoard,
                    Overlap = 0,
                    Mark = p.Pos,
                    MarkRadius = p.Radius,
                    MarkNormal = p.Axis,
                    Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "第 {0} 位 {1} 的孔口点 ({2:0.##},{3:0.##},{4:0.##}) **不在任何板件上** —— 这一刀会落在空中",
                        p.Index, p.KindLabel, p.Pos.X, p.Pos.Y, p.Pos.Z)
                });
            }
        }

        /// <summary>
        /// For boards flagged Dip, boolean-intersects each overlapping probe's hole solids with the
        /// board and with the board's bounding box. If vol/volb falls below 0.9, more than 10% of
        /// the hole lies in empty space within the box. For example, volb 100 and vol 70 give frac
        /// 0.7 and an Overlap of 30 (%). DeepBoards counts boards where at least one probe was
        /// actually tested.
        /// </summary>
        private static void DeepCheck(Database db, Transaction tr, List<Probe> probes, List<BoardInfo> boards, Report rep)
        {
            foreach (BoardInfo bd in boards)
            {
                if (!bd.Dip)
                    continue;
                bool counted = false;
                foreach (Probe p in probes)
                {
                    if (!p.Valid || !AabbOverlap(p.Ext, bd.Ext))
                        continue;
                    // The limit applies to the probe's Index, not to how many probes have been
                    // tested so far.
                    if (p.Index > DeepMaxProbes)
                    {
                        rep.DeepSkipped++;
                        continue;
                    }
                    if (!counted)
                    {
                        rep.DeepBoards++;
                        counted = true;
                    }
                    bool ok;
                    double vol = HoleVolumeIn(db, tr, p, bd.Solid, out ok);
                    if (!ok)
                    {
                        rep.DeepFailed++;
                        continue;
                    }
                    // A hole that does not reach into this board but into another board's solid
                    // is that board's hole, not one in this board's hollow.
                    if (vol <= 1e-6 && InOtherBoard(db, tr, p, boards, bd))
                        continue;
                    // The box solid is built once per board and reused for every probe.
                    Solid3d boxSolid = GetBoxSolid(bd);
                    if (boxSolid == null)
                        continue;
                    bool okb;
                    double volb = HoleVolumeIn(db, tr, p, boxSolid, out okb);
                    // A hole that does not reach into the board's bounding box at all is left to
                    // the OffBoard check rather than reported here.
                    if (okb && vol <= 1e-6 && volb <= 1e-6)
                        continue;
                    // A failed box intersection, or a zero box volume, counts as failed, and this
                    // also keeps frac from dividing by zero.
                    if (!okb || volb <= 1e-6)
                    {
                        rep.DeepFailed++;
                        continue;
                    }
                    double frac = vol / volb;
                    if (frac >= 0.9)
                        continue;
                    rep.Hits.Add(new Hit
                    {
                        Index = p.Index,
                        Kind = Kind.DeepHollow,
                        Overlap = (1.0 - frac) * 100.0,
                        Mark = p.Pos,
                        MarkRadius = p.Radius,
                        MarkNormal = p.Axis,
                        Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "第 {0} 位 {1} 有约 {2:0.#}% 的体积落在板上**已经空的地方**（手工挖的槽 / 已打的孔 / 板外）",
                            p.Index, p.KindLabel, (1.0 - frac) * 100.0)
                    });
                }
            }
        }

        /// <summary>
        /// Returns true when the hole's solids intersect some other board with positive volume.
        /// Only boards whose boxes overlap the probe are tried, and a failed intersection counts as
        /// no contact.
        /// </summary>
        private static bool InOtherBoard(Database db, Transaction tr, Probe p, List<BoardInfo> boards, BoardInfo self)
        {
            foreach (BoardInfo ob in boards)
            {
                if (ob == self || !AabbOverlap(p.Ext, ob.Ext))
                    continue;
                bool ok;
                if (HoleVolumeIn(db, tr, p, ob.Solid, out ok) > 1e-6)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Clones each Solid3d in the probe's block definition, moves it to world with Xf,
        /// intersects a clone of target with it, and sums the volumes. Target itself is never
        /// changed, and the temporary solids are disposed. ok is true when at least one
        /// intersection completed. A missing block, or a block with no solids, returns 0 with ok
        /// false.
        /// </summary>
        private static double HoleVolumeIn(Database db, Transaction tr, Probe p, Solid3d target, out bool ok)
        {
            ok = false;
            double total = 0;
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (!bt.Has(p.BlockName))
                return 0;
            var btr = (BlockTableRecord)tr.GetObject(bt[p.BlockName], OpenMode.ForRead);
            var boxes = new List<Solid3d>();
            try
            {
                foreach (ObjectId oid in btr)
                {
                    Solid3d bs = tr.GetObject(oid, OpenMode.ForRead, false) as Solid3d;
                    if (bs == null)
                        continue;
                    try
                    {
                        Solid3d c = (Solid3d)bs.Clone();
                        c.TransformBy(p.Xf);
                        boxes.Add(c);
                    }
                    catch { }
                }
            }
            catch { }
            if (boxes.Count == 0)
                return 0;
            bool any = false;
            foreach (Solid3d bx in boxes)
            {
                Solid3d w = null;
                try
                {
                    w = (Solid3d)target.Clone();
                    w.BooleanOperation(BooleanOperationType.BoolIntersect, bx);
                    total += SafeVolume(w);
                    any = true;
                }
                catch { }
                finally
                {
                    if (w != null)
                        try { w.Dispose(); } catch { }
                }
            }
            foreach (Solid3d bx in boxes)
                try { bx.Dispose(); } catch { }
            ok = any;
            return total;
        }

        /// <summary>
        /// Builds a box solid filling the board's axis-aligned extents. CreateBox centres the box
        /// at the origin, so it is moved to the extents' centre. Degenerate extents return null,
        /// and a null result is not cached, so each later call tries again.
        /// </summary>
        private static Solid3d GetBoxSolid(BoardInfo bd)
        {
            if (bd.BoxSolid != null)
                return bd.BoxSolid;
            try
            {
                double dx = bd.Ext.MaxPoint.X - bd.Ext.MinPoint.X;
                double dy = bd.Ext.MaxPoint.Y - bd.Ext.MinPoint.Y;
                double dz = bd.Ext.MaxPoint.Z - bd.Ext.MinPoint.Z;
                if (dx <= 1e-6 || dy <= 1e-6 || dz <= 1e-6)
                    return null;
                var bx = new Solid3d();
                bx.CreateBox(dx, dy, dz);
                Point3d c = new Point3d(
                    (bd.Ext.MinPoint.X + bd.Ext.MaxPoint.X) / 2.0,
                    (bd.Ext.MinPoint.Y + bd.Ext.MaxPoint.Y) / 2.0,
                    (bd.Ext.MinPoint.Z + bd.Ext.MaxPoint.Z) / 2.0);
                bx.TransformBy(Matrix3d.Displacement(c - Point3d.Origin));
                bd.BoxSolid = bx;
                return bx;
            }
            catch { return null; }
        }

        /// <summary>
        /// Treats every readable Solid3d in the current space as a board and skips solids that are
        /// flat along any world axis. Dip is set when volume / box volume &lt; 0.995. For example,
        /// a 600×400×18 box (4,320,000 mm³) with an 8,000 mm³ groove keeps a ratio of about 0.998
        /// and is not Dip. A board not aligned with the world axes has a larger box, and so usually
        /// is Dip.
        /// </summary>
        private static List<BoardInfo> CollectBoards(Database db, Transaction tr)
        {
            var list = new List<BoardInfo>();
            var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in btr)
            {
                Solid3d s;
                try { s = tr.GetObject(id, OpenMode.ForRead, false) as Solid3d; }
                catch { continue; }
                if (s == null)
                    continue;
                var bd = new BoardInfo { Solid = s };
                try { bd.Ext = s.GeometricExtents; }
                catch { continue; }
                bd.Vol = SafeVolume(s);
                double wx = bd.Ext.MaxPoint.X - bd.Ext.MinPoint.X;
                double wy = bd.Ext.MaxPoint.Y - bd.Ext.MinPoint.Y;
                double wz = bd.Ext.MaxPoint.Z - bd.Ext.MinPoint.Z;
                if (wx <= 1e-6 || wy <= 1e-6 || wz <= 1e-6)
                    continue;
                bd.AabbVol = wx * wy * wz;
                bd.Dip = bd.AabbVol > 0 && (bd.Vol / bd.AabbVol) < 0.995;
                list.Add(bd);
            }
            return list;
        }

        /// <summary>
        /// Returns 0 when the mass properties cannot be computed. In CollectBoards this makes the
        /// ratio 0, so such a solid is flagged Dip.
        /// </summary>
        private static double SafeVolume(Solid3d s)
        {
            try
            {
                var mp = s.MassProperties;
                return mp.Volume;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Zero-length vectors become +Z instead of throwing, which keeps the frame and slot axes
        /// defined.
        /// </summary>
        private static Vector3d Normal(Vector3d v)
        {
            if (v.Length <= 1e-9)
                return Vector3d.ZAxis;
            return v.GetNormal();
        }

        /// <summary>
        /// Prefers the dynamic block's definition name, so that anonymous variants report their
        /// base name. It then falls back to the reference's own definition, and finally to an empty
        /// name.
        /// </summary>
        private static string SafeBlockName(BlockReference br)
        {
            try
            {
                var dyn = (BlockTableRecord)br.DynamicBlockTableRecord.GetObject(OpenMode.ForRead);
                return dyn != null ? dyn.Name : "";
            }
            catch
            {
                try
                {
                    var bt = (BlockTableRecord)br.BlockTableRecord.GetObject(OpenMode.ForRead);
                    return bt != null ? bt.Name : "";
                }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Unions the geometric extents of readable entities in the definition's own coordinates.
        /// Entities without extents are skipped. Returns false, with all bounds at zero, when none
        /// contribute.
        /// </summary>
        private static bool LocalBox(Transaction tr, BlockTableRecord btr,
            out double x0, out double x1, out double y0, out double y1, out double z0, out double z1)
        {
            x0 = x1 = y0 = y1 = z0 = z1 = 0;
            bool any = false;
            foreach (ObjectId id in btr)
            {
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                catch { continue; }
                if (e == null)
                    continue;
                Extents3d b;
                try { b = e.GeometricExtents; }
                catch { continue; }
                if (!any)
                {
                    x0 = b.MinPoint.X;
                    x1 = b.MaxPoint.X;
                    y0 = b.MinPoint.Y;
                    y1 = b.MaxPoint.Y;
                    z0 = b.MinPoint.Z;
                    z1 = b.MaxPoint.Z;
                    any = true;
                }
                else
                {
                    if (b.MinPoint.X < x0) x0 = b.MinPoint.X;
                    if (b.MaxPoint.X > x1) x1 = b.MaxPoint.X;
                    if (b.MinPoint.Y < y0) y0 = b.MinPoint.Y;
                    if (b.MaxPoint.Y > y1) y1 = b.MaxPoint.Y;
                    if (b.MinPoint.Z < z0) z0 = b.MinPoint.Z;
                    if (b.MaxPoint.Z > z1) z1 = b.MaxPoint.Z;
                }
            }
            return any;
        }

        /// <summary>
        /// The bits of i choose the corner: bit 0 picks x, bit 1 picks y and bit 2 picks z. For
        /// example, i = 5 (binary 101) gives (x1, y0, z1).
        /// </summary>
        private static Extents3d ExtentsOfLocalBox(Matrix3d xf,
            double x0, double x1, double y0, double y1, double z0, double z1)
        {
            var ext = new Extents3d();
            for (int i = 0; i < 8; i++)
            {
                double x = (i & 1) == 0 ? x0 : x1;
                double y = (i & 2) == 0 ? y0 : y1;
                double z = (i & 4) == 0 ? z0 : z1;
                ext.AddPoint(new Point3d(x, y, z).TransformBy(xf));
            }
            return ext;
        }

        /// <summary>
        /// The intervals are closed, so boxes that only touch count as overlapping.
        /// </summary>
        private static bool AabbOverlap(Extents3d a, Extents3d b)
        {
            return a.MinPoint.X <= b.MaxPoint.X && a.MaxPoint.X >= b.MinPoint.X
                && a.MinPoint.Y <= b.MaxPoint.Y && a.MaxPoint.Y >= b.MinPoint.Y
                && a.MinPoint.Z <= b.MaxPoint.Z && a.MaxPoint.Z >= b.MinPoint.Z;
        }

        /// <summary>
        /// tol grows the box on every side; the callers use 0.8 mm so that a mouth lying on a board
        /// face still counts as on the board.
        /// </summary>
        private static bool AabbContains(Extents3d a, Point3d p, double tol)
        {
            return p.X >= a.MinPoint.X - tol && p.X <= a.MaxPoint.X + tol
                && p.Y >= a.MinPoint.Y - tol && p.Y <= a.MaxPoint.Y + tol
                && p.Z >= a.MinPoint.Z - tol && p.Z <= a.MaxPoint.Z + tol;
        }

        /// <summary>
        /// Treats a slot as an oriented box: Width across U, Length along V, and Depth along
        /// Normal. The centre o sits Depth/2 behind s.Center, so the box runs from s.Center back
        /// into -Normal. Clamping the point's local coordinates gives the nearest box point, and 0
        /// when inside. For example, half-width 3 and a point 5 along U give 2.
        /// </summary>
        private static double PointSlotDist(Point3d pt, ShopDrawing.SlotMeta s)
        {
            Vector3d n = Normal(s.Normal);
            Vector3d u = Normal(s.U);
            Vector3d v = Normal(s.V);
            Point3d o = s.Center - n * (s.Depth / 2.0);
            double hw = Math.Abs(s.Width) / 2.0;
            double hl = Math.Abs(s.Length) / 2.0;
            double hd = Math.Abs(s.Depth) / 2.0;
            Vector3d d = pt - o;
            double pu = Clamp(d.DotProduct(u), -hw, hw);
            double pv = Clamp(d.DotProduct(v), -hl, hl);
            double pn = Clamp(d.DotProduct(n), -hd, hd);
            Point3d cl = o + u * pu + v * pv + n * pn;
            return (pt - cl).Length;
        }

        /// <summary>
        /// Ternary search over t in [0,1] for the segment point nearest the box. Distance to a
        /// convex box is convex along a segment, and 48 rounds shrink the interval to about 3.5e-9
        /// of its length.
        /// </summary>
        private static double SegBoxMinDist(Point3d a, Point3d b, ShopDrawing.SlotMeta s)
        {
            double lo = 0, hi = 1;
            for (int iter = 0; iter < 48; iter++)
            {
                double m1 = lo + (hi - lo) / 3.0;
                double m2 = hi - (hi - lo) / 3.0;
                Point3d p1 = a + (b - a) * m1;
                Point3d p2 = a + (b - a) * m2;
                if (PointSlotDist(p1, s) <= PointSlotDist(p2, s))
                    hi = m2;
                else
                    lo = m1;
            }
            return PointSlotDist(a + (b - a) * ((lo + hi) / 2.0), s);
        }

        /// <summary>
        /// Handles degenerate segments and parallel segments exactly; otherwise it uses a ternary
        /// search along segment a.
        /// </summary>
        private static double SegSegDist(Point3d a0, Point3d a1, Point3d b0, Point3d b1)
        {
            Vector3d du = a1 - a0;
            Vector3d dv = b1 - b0;
            double u = du.Length;
            double v = dv.Length;
            if (u <= 1e-9 && v <= 1e-9)
                return (a0 - b0).Length;
            if (u <= 1e-9)
                return PointSegDist(a0, b0, b1);
            if (v <= 1e-9)
                return PointSegDist(b0, a0, a1);
            Vector3d ud = du / u;
            Vector3d vd = dv / v;
            // For parallel segments, d0 = |(b0-a0) × ud| is the lateral offset, and gap is the
            // separation of the two spans projected onto ud. For example, spans 0..10 and 12..15
            // with offset 3 give sqrt(9 + 4) ≈ 3.61.
            if (Math.Abs(Math.Abs(ud.DotProduct(vd)) - 1.0) < 1e-6)
            {
                Vector3d n = (b0 - a0).CrossProduct(ud);
                double d0 = n.Length;
                double a0p = 0, a1p = u;
                double b0p = (b0 - a0).DotProduct(ud);
                double b1p = (b1 - a0).DotProduct(ud);
                double lo = Math.Min(a0p, a1p);
                double hi = Math.Max(a0p, a1p);
                double lo2 = Math.Min(b0p, b1p);
                double hi2 = Math.Max(b0p, b1p);
                double gap = Math.Max(0, Math.Max(lo - hi2, lo2 - hi));
                return Math.Sqrt(d0 * d0 + gap * gap);
            }
            // Forty rounds of ternary search. The best sampled value is also tracked, so the
            // result never exceeds any distance seen along the way.
            double ta = 0, tb = 1;
            double best = double.MaxValue;
            for (int iter = 0; iter < 40; iter++)
            {
                double m1 = ta + (tb - ta) / 3.0;
                double m2 = tb - (tb - ta) / 3.0;
                double f1 = PointSegDist(a0 + du * m1, b0, b1);
                double f2 = PointSegDist(a0 + du * m2, b0, b1);
                if (f1 < best) best = f1;
                if (f2 < best) best = f2;
                if (f1 <= f2)
                    tb = m2;
                else
                    ta = m1;
            }
            best = Math.Min(best, PointSegDist(a0 + du * ((ta + tb) / 2.0), b0, b1));
            return best;
        }

        /// <summary>
        /// The projection parameter is clamped to [0,1], so the nearest point stays on the segment.
        /// A zero-length segment falls back to the distance to a.
        /// </summary>
        private static double PointSegDist(Point3d p, Point3d a, Point3d b)
        {
            Vector3d ab = b - a;
            double den = ab.DotProduct(ab);
            if (den <= 1e-12)
                return (p - a).Length;
            double t = (p - a).DotProduct(ab) / den;
            t = Clamp(t, 0, 1);
            return (p - (a + ab * t)).Length;
        }

        /// <summary>
        /// Expects lo ≤ hi; the callers pass symmetric half-sizes or [0,1].
        /// </summary>
        private static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }
    }
}
