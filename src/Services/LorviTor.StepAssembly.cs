/*
 * Holds the data types of assembly-step planning, plus a few geometry and drawing helpers for
 * AutoCAD. VisibleSpans splits a segment A-B into the parameter ranges that no panel box of a
 * DemoPlan covers. It calls SegmentBoxHit once for each panel and merges the ranges that are hit.
 * EnsureLayer finds or creates a named layer inside the caller's transaction, and CurveLeadImpl
 * draws lead lines through AddLine using the dash settings of a DashCfg. The nested classes carry
 * panels, contacts, move plans and result counters, and DemoPlan caches each panel's move and
 * placement on the first lookup.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;

namespace Peltaren.Services
{
    public static partial class StepAssembly
    {
        /// <summary>
        /// Returns the parts of segment A-B that lie outside every panel box of the plan, as ranges
        /// of t in [0,1] on a + t·(b - a). cut receives the number of panels whose box the segment
        /// crosses, not the number of spans. A null plan or null Items gives one span (0,1) and cut
        /// 0. A segment lying wholly inside one box yields an empty list.
        /// </summary>
        private static List<SegSpan> VisibleSpans(Point3d a, Point3d b,
            DemoPlan plan, out int cut)
        {
            cut = 0;
            var cuts = new List<SegSpan>();
            if (plan != null && plan.Items != null)
            {
                var d3 = b - a;
                foreach (var m in plan.Items)
                {
                    var p = m.Panel;
                    if (p == null) continue;
                    // Each panel's box comes from its Min/Max together with the plan's placement
                    // matrix for it, so panels are tested where the plan puts them. A panel with
                    // no plan item gets the identity placement.
                    PreFlatLayout.BoxOf(p.Min, p.Max, plan.PlaceOf(p), out var lo, out var hi);
                    double t0, t1;
                    // Misses, and segments that only touch a box at one point, are skipped. Each
                    // hit adds one range and counts once in cut, even when the ranges of different
                    // panels overlap.
                    if (!SegmentBoxHit(a, d3, lo, hi, out t0, out t1))
                        continue;
                    cuts.Add(new SegSpan(t0, t1));
                    cut++;
                }
            }
            var spans = new List<SegSpan>();
            if (cuts.Count == 0)
            {
                spans.Add(new SegSpan(0.0, 1.0));
                return spans;
            }
            // Sorting by start lets a single sweep merge overlapping ranges: cur is the end of the
            // region covered so far, and any gap before the next range's start becomes a visible
            // span. Example: hits (0.2,0.4) and (0.3,0.6) leave cur at 0.4 after the first, find
            // no gap before 0.3, move cur to 0.6, and so give spans (0,0.2) and (0.6,1).
            cuts.Sort((x, y) => x.T0.CompareTo(y.T0));
            double cur = 0.0;
            foreach (var cs in cuts)
            {
                // Gaps no longer than 1e-9 are dropped, so boxes that touch end to end leave no
                // sliver spans.
                if (cs.T0 > cur + 1e-9)
                    spans.Add(new SegSpan(cur, Math.Min(cs.T0, 1.0)));
                // cur only moves forward, so a range nested inside an earlier one changes nothing.
                if (cs.T1 > cur) cur = cs.T1;
            }
            // The tail after the last covered range is visible unless coverage already reaches 1
            // within tolerance.
            if (cur < 1.0 - 1e-9)
                spans.Add(new SegSpan(cur, 1.0));
            return spans;
        }

        /// <summary>
        /// 線分 A-B（p = a + t·d, t∈[0,1]）と軸整列ボックスの交差区間（スラブ法）。
        /// 交差しない場合は false。
        /// </summary>
        private static bool SegmentBoxHit(Point3d a, Vector3d d,
            Point3d lo, Point3d hi, out double t0, out double t1)
        {
            // Starting from [0,1] clips the result to the segment itself: the slab tests only
            // narrow this range, so t0 and t1 never leave it.
            t0 = 0.0; t1 = 1.0;
            double[] av = { a.X, a.Y, a.Z };
            double[] dv = { d.X, d.Y, d.Z };
            double[] lv = { lo.X, lo.Y, lo.Z };
            double[] hv = { hi.X, hi.Y, hi.Z };
            for (int ax = 0; ax < 3; ax++)
            {
                // A direction component below 1e-12 means the segment runs parallel to this axis's
                // slab. It then hits only if its start lies between lo and hi, with 1e-9 slack on
                // both sides, and this axis puts no limit on t.
                if (Math.Abs(dv[ax]) < 1e-12)
                {
                    if (av[ax] < lv[ax] - 1e-9 || av[ax] > hv[ax] + 1e-9)
                        return false;
                    continue;
                }
                // These are the parameters where the line crosses the low and high planes of this
                // axis. With a negative direction component the low plane is reached later, hence
                // the swap.
                double t1a = (lv[ax] - av[ax]) / dv[ax];
                double t2a = (hv[ax] - av[ax]) / dv[ax];
                if (t1a > t2a) { var tmp = t1a; t1a = t2a; t2a = tmp; }
                // Entry is the latest of the per-axis entries and exit the earliest of the exits;
                // once entry passes exit, the segment misses the box. Example: a=(0,0,0),
                // d=(10,0,0) and x in [2,4] give t from 0.2 to 0.4, and if the y and z ranges
                // contain 0 the result is (0.2,0.4).
                if (t1a > t0) t0 = t1a;
                if (t2a < t1) t1 = t2a;
                if (t0 > t1) return false;
            }
            // The strict comparison reports a single touching point, where t0 equals t1, as no
            // hit.
            return t1 > t0;
        }

        /// <summary>
        /// Finds or creates a layer inside the caller's transaction and returns its id. An existing
        /// layer is returned as is and keeps its color; a new one gets the given ACI color. The
        /// table is opened for read and upgraded only when a record must be added. The new record
        /// is registered with the transaction, so it is saved only if the caller commits.
        /// </summary>
        public static ObjectId EnsureLayer(Database db, Transaction tr, string name, short aci)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (lt.Has(name)) return lt[name];
            lt.UpgradeOpen();
            var rec = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, aci) };
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
            return rec.Id;
        }

        /// <summary>
        /// Formats with at most two decimals and no trailing zeros, using the current culture:
        /// 3.456 gives "3.46" and 2.0 gives "2".
        /// </summary>
        private static string F(double v) => v.ToString("0.##");

        public sealed class PanelInfo
        {
            public ObjectId Id;
            public string Seq = "";
            public int Step;
            public bool HasDefine;
            public Point3d Min, Max;

            /// <summary>
            /// Axis index 0 is X, 1 is Y and any other value counts as Z, so Size(2) and Size(7)
            /// both return Max.Z - Min.Z.
            /// </summary>
            public double Lo(int ax) { return ax == 0 ? Min.X : ax == 1 ? Min.Y : Min.Z; }
            public double Hi(int ax) { return ax == 0 ? Max.X : ax == 1 ? Max.Y : Max.Z; }
            public double Size(int ax) { return Hi(ax) - Lo(ax); }

            public string Resolved = "";

            public string Material = "";
            public string PanelCode = "";
            public string Letter = "";
            public double Fill = -1;
            public List<HoleRec> Holes = new List<HoleRec>();

            public string Name = "";
            /// <summary>
            /// Key is the trimmed Seq when it has non-blank text, otherwise the trimmed PanelCode,
            /// otherwise empty. A blank Seq therefore never hides a PanelCode.
            /// </summary>
            public string Key
            {
                get
                {
                    if (!string.IsNullOrWhiteSpace(Seq)) return Seq.Trim();
                    if (!string.IsNullOrWhiteSpace(PanelCode)) return PanelCode.Trim();
                    return "";
                }
            }
            /// <summary>
            /// Builds the key, or a fixed placeholder when the key is empty, then the name with a
            /// leading space, then the step suffix only when Step is positive. Example: Seq " A3 ",
            /// Name "Door" and Step 2 give "A3 Door 第2步".
            /// </summary>
            public string Label
            {
                get
                {
                    string k = Key; if (k.Length == 0) k = "(无编号)";
                    string n = string.IsNullOrWhiteSpace(Name) ? "" : " " + Name;
                    string s = Step > 0 ? " 第" + Step + "步" : "";
                    return k + n + s;
                }
            }
            public int Shape;
            public BoardFace Face;
        }

        public sealed class HolePair
        {
            public HoleRec A, B;
            public double InPlane;
        }

        /// <summary>
        /// Axis, PlaneAt and the two overlap lengths Ov1 and Ov2 describe where panels A and B
        /// meet. Area is the product of the two overlaps, so 300 by 18 gives 5400.
        /// </summary>
        public sealed class Contact
        {
            public PanelInfo A, B;
            public int Axis;
            public double PlaneAt;
            public double Ov1, Ov2;
            public int DirA;
            public double Area { get { return Ov1 * Ov2; } }
            /// <summary>
            /// As in PanelInfo.Lo, any Axis other than 0 or 1 is named Z.
            /// </summary>
            public string AxisName { get { return Axis == 0 ? "X" : Axis == 1 ? "Y" : "Z"; } }

            public List<HolePair> Holes = new List<HolePair>();
        }

        /// <summary>
        /// Totals and lists from one scan. The lists start empty rather than null, so callers can
        /// add to them or enumerate them without checks.
        /// </summary>
        public sealed class ScanResult
        {
            public int SolidTotal;
            public int ProductTotal;
            public int NotPanelTotal;
            public int NoKeyTotal;
            public int FillSuspect;
            public int FillUnknown;
            public int AcDeepOff;
            public int IrregularTotal;
            public int FaceFlatTotal;
            public int FaceCurvedTotal;
            public int FaceUnknownTotal;
            public double FaceMs;
            public int HolePairsTotal;
            public int ContactsWithHoles;
            public List<PanelInfo> Panels = new List<PanelInfo>();
            public List<Contact> Contacts = new List<Contact>();
            public List<PanelInfo> IrregularList = new List<PanelInfo>();
            public List<PanelInfo> FaceDiffList = new List<PanelInfo>();
        }

        public sealed class PreviewResult
        {
            public int ContactsDrawn;
            public int RectLines;
            public int HoleMarks;
            public int GuideLines;
            public int Labels;
            public int RemovedOld;
            public List<string> Problems = new List<string>();
            public string Note = "";
        }

        public sealed class MoveItem
        {
            public int Index;
            public int Group;
            public PanelInfo Panel;
            public Vector3d Move;
            public Point3d Center;
            public bool Separated;
            /// <summary>
            /// Starts as the identity matrix, which is also what DemoPlan.PlaceOf returns for a
            /// panel without an item.
            /// </summary>
            public Matrix3d Place = Matrix3d.Identity;
            public string Key = "";
        }

        public sealed class PlanPair
        {
            public Contact Contact;
            public List<HolePair> Holes = new List<HolePair>();
        }

        public sealed class DoneStep
        {
            public int No;
            public List<string> Keys = new List<string>();
            public List<string> SrcHandles = new List<string>();
            public bool PreFlat;

            /// <summary>
            /// Blank keys never match. Otherwise each stored key is compared with KeyEq, so the
            /// matching rule is whatever KeyEq defines rather than plain string equality.
            /// </summary>
            public bool HasKey(string k)
            {
                if (string.IsNullOrWhiteSpace(k)) return false;
                foreach (var e in Keys) if (KeyEq(e, k)) return true;
                return false;
            }
            /// <summary>
            /// Ignores blank keys and keys that HasKey already finds, so Keys holds each key once,
            /// stored trimmed.
            /// </summary>
            public void AddKey(string k)
            {
                if (string.IsNullOrWhiteSpace(k)) return;
                if (HasKey(k)) return;
                Keys.Add(k.Trim());
            }
        }

        public sealed class StepMark
        {
            public int No;
            public string KeysText = "";
        }

        public sealed class MoveGroup
        {
            public int Id;
            public Vector3d Sep;
            public bool Separated;
            public bool Mixed;
            public bool Back;
            public List<MoveItem> Items = new List<MoveItem>();
            public string Text = "";
        }

        public sealed class DemoPlan
        {
            public Vector3d MoveOut;
            public int RequestedKeys;
            public int Applied;
            public int Deduped;
            public bool LockX;
            public List<MoveItem> Items = new List<MoveItem>();
            public List<PlanPair> Pairs = new List<PlanPair>();
            public List<MoveGroup> MoveGroups = new List<MoveGroup>();
            public List<MoveItem> BackItems = new List<MoveItem>();
            public Dictionary<PanelInfo, BackWay> BackWays = new Dictionary<PanelInfo, BackWay>();
            /// <summary>
            /// _mv and _pl are filled from Items on the first MoveOf or PlaceOf call and never
            /// rebuilt. Items must therefore be complete before the first lookup; items added or
            /// changed afterwards are not seen.
            /// </summary>
            private Dictionary<PanelInfo, Vector3d> _mv;
            public Vector3d MoveOf(PanelInfo p)
            {
                if (_mv == null)
                {
                    _mv = new Dictionary<PanelInfo, Vector3d>();
                    // When several items share a panel, the last one wins.
                    foreach (var m in Items) _mv[m.Panel] = m.Move;
                }
                Vector3d v;
                // A null panel, or one without an item, gets a zero move.
                return p != null && _mv.TryGetValue(p, out v) ? v : new Vector3d(0, 0, 0);
            }
            public Matrix3d PlaceOf(PanelInfo p)
            {
                if (_pl == null)
                {
                    _pl = new Dictionary<PanelInfo, Matrix3d>();
                    foreach (var m in Items) _pl[m.Panel] = m.Place;
                }
                Matrix3d v;
                // A null panel, or one without an item, gets the identity placement, so it stays
                // where it is.
                return p != null && _pl.TryGetValue(p, out v) ? v : Matrix3d.Identity;
            }
            private Dictionary<PanelInfo, Matrix3d> _pl;
            public Dictionary<int, bool> GroupInstalled = new Dictionary<int, bool>();
        }

        public sealed class BackWay
        {
            public Vector3d Vec;
            public int WrapN;
            public int Sign;
            public double ClearMm;
            public List<string> WrapKeys = new List<string>();
            public bool Fallback;
            /// <summary>
            /// ThkAxis and Axis start at -1, which lies outside the axis indexes 0 to 2 used by
            /// PanelInfo and Contact.
            /// </summary>
            public int ThkAxis = -1;
            public int Axis = -1;
        }

        /// <summary>
        /// Counters, measures and text lines reported for one step. Numeric fields start at zero
        /// except KeptContacts, HwCamDirCos, HwPlugDirCos, HwCamMouthGap and
        /// HwPreHostFallbackMaxMm, which start at -1, and LineScale, which starts at 1.
        /// </summary>
        public sealed class DemoResult
        {
            public bool Found;
            public int RequestedKeys;
            public int MatchedKeys;
            public int MultiKeyCount;
            public int DuplicateKeys;
            public int SameKeySkipped;
            public int SameKeyKeptInstalled;
            public int SameKeyContactKept;
            public int SameKeyMultiKept;
            public int SameKeyContactInstalled;
            public int PinnedKept;
            public int PinMissed;
            public int SameKeyOneOnly;
            public bool InputDiffers;
            public int Panels;
            public int Groups;
            public int Moved;
            public int Deduped; public int Copies, Dashes; public int Marks;
            public int DroppedContacts;
            public int Labels;
            public int StepNo;
            public int StepMaxBefore;
            public int ProductsBefore;
            public int SeqMismatch;
            public int BoardGroupCount;
            public double MoveOutY;
            public bool LockXSep;
            public int InstalledGroupItems;
            public double SceneMinY, ProductMinY, BaseMinY;
            public double GroupMaxY;
            public double GapMm, GapUserMm, GapNeedMm;
            public bool LayoutAxisX;
            public int FirstGapUsed;
            public double SceneMaxX, ProductMaxX, BaseMaxX, GroupMinX;
            public double MoveOutX;
            public int Pinned;
            public double PinShift;
            public int LayoutStepNo, LayoutStepFromTable;
            public double EarlierMaxX;
            public int EarlierByStepNo, EarlierMissing;
            public double ModelMaxX;
            public int ModelInBlock;
            public int UprightApplied;
            public int PreFlatApplied;
            public int PreFlatBoards;
            public int PreFlatTurned;
            public int PreFlatAlready;
            public int PreFlatUnknown;
            public int PreFlatFallback;
            public int PreFlatProbeMf;
            public int PreFlatProbeFallback;
            public int PreFlatMarked;
            public int PreFlatDoneSkipped;
            public bool UprightAlready;
            public double UprightAgree;
            public int UprightGeom;
            public double UprightDeg;
            public int UprightTexts;
            public Vector3d HwPreAxisSum;
            public int HwPreAxisCount;
            public int DashesHidden;
            public int TagRings;
            public int StepNoTagged;
            public int DoneStepCount;
            public int DoneContactsDropped;
            public int HwBlocks;
            public int HwMf, HwWp;
            public int HwOutside;
            public int HwRodOtherFace;
            public int HwRodNotOnFace;
            public int HwRodByInstall;
            public int HwRodByFace;
            public int HwRodOwnerOk;
            public int HwRodOwnerDeferred;
            public int HwRodOwnerFallback;
            public int HwScrewHiddenPre;
            public int HwNotMine;
            public int HwNotMineMf; public int HwNotMineWp;
            public int HwNoParse;
            public int HwFailed;
            public int HwRods, HwCams, HwPlugs;
            public int HwShownRods, HwShownCams, HwShownPlugs;
            public int HwScrews;
            public int HwScrewBoardHidden;
            public int HwShownScrews;
            public int HwFromBlocks, HwFromManifest;
            public int HwManifestRecs;
            public int HwManifestNoPose;
            public int HwManifestSkip;
            public int HwEzDegenerate;
            public int HwCamPoseUnknown;
            public int HwInstWrote;
            public int HwInstBack;
            public int HwRodInstRead;
            public int HwCamInstRead;
            public int HwCamShownInstalled;
            public int PreStepNo;
            public int HwUseKeys;
            public int HwHidUnused;
            public double HwPullMm;
            public double HwPreInsMm;
            public bool HwSingle;
            public double HwFaceOutMm;
            public int HwFaceRods;
            public int HwFaceOutRods;
            public int HwPlugHiddenBySingle;
            public int HwPlugDeferred;
            public int HwPlugOwnerFallback;
            public int HwPlugOwnerHit;
            public int HwCamOwnerOk;
            public int HwCamOwnerDeferred;
            public int HwCamOwnerFallback;
            public int HwCamShownDeferred;
            public int HwPlugRodFlips;
            public int HwPlugRodFallback;
            public int HwCurveLeads;
            public int HwEdgeLeads;
            public int HwFaceOutCams;
            public int HwFaceOutPlugs;
            public double HwPlugGapMax;
            public int HwCamLeads;
            public int HwPairAxes;
            public int HwPlugAcross;
            public int HwPlugOnSeam;
            public int HwFaceRodHit;
            public int HwCamDirDeg;
            public int HwPlugDirDeg;
            public int HwRodWantHit;
            public int HwRodFiltered;
            public int HwRodHiddenSingle;
            public int HwRodInstalledEarlier;
            public int HwRodNotInstalled;
            public double HwInsetMm;
            public int HwCurNoSeen;
            public int HwEarlierKeys;
            public bool PreStep;
            public bool HwPreStep;
            public int HwRodReset;
            public int HwPreHostFallback;
            public bool PreMarkBack;
            /// <summary>
            /// Internal references to the scan, preparation and plan objects, kept alongside the
            /// counters.
            /// </summary>
            internal ScanResult TraceScanObj;
            internal StepPrep TracePrepObj;
            internal DemoPlan TracePlanObj;
            public List<string> Inputs = new List<string>();
            public List<string> KeysOnBoard = new List<string>();
            public List<string> UnknownKeys = new List<string>();
            public List<string> ChoiceNote = new List<string>();
            public string ShapeWarn = "";
            public int KeptContacts = -1;
            public List<string> SeqOnCopies = new List<string>();
            public List<string> SeparationLines = new List<string>();
            public List<string> BoardGroups = new List<string>();
            public List<string> BackLines = new List<string>();
            public List<string> PreFlatNotes = new List<string>();
            public double LineScale = 1.0;
            public string LineNote = "";
            public List<string> DoneContactsText = new List<string>();
            internal List<StepLineArt.InstPt> HwInstPts = new List<StepLineArt.InstPt>();
            public string HwPairAxisText = "";
            public string HwPlugAxes = "";
            public string HwCamDirText = "";
            public string HwPlugDirText = "";
            public double HwCamDirCos = -1;
            public double HwPlugDirCos = -1;
            public double HwCamMouthGap = -1;
            public double HwPreHostFallbackMaxMm = -1;
            public string HwSel = "";
            public string Note = "";
            public List<string> Problems = new List<string>();
            public string TraceFile = "";
            public string TraceNote = "";
        }

        public sealed class StepPrep
        {
            public bool Ok;
            public int MultiKeyCount;
            public int DuplicateKeys;
            public int RequestedKeys;
            public int MatchedKeys;
            public bool InputDiffers;
            public int SameKeySkipped;
            public int SameKeyKeptInstalled;
            public int SameKeyContactKept;
            public int SameKeyMultiKept;
            public int SameKeyContactInstalled;
            public int PinnedKept;
            public int PinMissed;
            public int SameKeyOneOnly;
            public int DoneContactsDropped;
            /// <summary>
            /// Unlike the other lists here, DoneStepsSeen has no initializer and stays null until
            /// it is assigned.
            /// </summary>
            public List<DoneStep> DoneStepsSeen;
            public string Note = "";
            public List<string> Inputs = new List<string>();
            public List<string> UnknownKeys = new List<string>();
            public List<string> KeysOnBoard = new List<string>();
            public List<PanelInfo> Picked = new List<PanelInfo>();
            public List<Contact> Contacts = new List<Contact>();
            public List<string> ChoiceNote = new List<string>();
            public List<PanelInfo> IrregularPicked = new List<PanelInfo>();
            public string ShapeWarn = "";
            public List<string> DoneContactsText = new List<string>();
            public List<Contact> AllContacts = new List<Contact>();
            public List<bool> PickedInstalled = new List<bool>();
            public List<TraceCand> CandTrace = new List<TraceCand>();
            /// <summary>
            /// One candidate panel: its key, installed flag, score, whether it was chosen, its
            /// handle and its box extents.
            /// </summary>
            public sealed class TraceCand
            {
                public string Key = ""; public bool Installed; public double Score; public bool Chosen;
                public string Handle = "";
                public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
            }
        }

        /// <summary>
        /// Lets StepHardware draw lead lines through AddLine. It holds the transaction, block
        /// record, layer, entity list and dash settings given at construction, so it can be used
        /// only while that transaction is open.
        /// </summary>
        private sealed class CurveLeadImpl : StepHardware.ICurveLead
        {
            private readonly Transaction _tr;
            private readonly BlockTableRecord _ms;
            private readonly string _layer;
            private readonly List<Entity> _bag;
            private readonly DashCfg _dcfg;
            private readonly double _dashOv;

            public CurveLeadImpl(Transaction tr, BlockTableRecord ms, string layer,
                List<Entity> bag, DashCfg dcfg, double dashOv)
            {
                _tr = tr;
                _ms = ms;
                _layer = layer;
                _bag = bag;
                _dcfg = dcfg;
                _dashOv = dashOv;
            }

            /// <summary>
            /// Draws one line from from to to and reports whether AddLine added anything. Leads
            /// shorter than 0.01 are refused. DashScaleFor computes the dash scale for each line
            /// from its length. The configured linetype name is passed only when the DashCfg is Ok,
            /// otherwise an empty name is passed. Any exception is caught and reported as false, so
            /// a failed lead does not stop the caller.
            /// </summary>
            public bool Lead(Point3d from, Point3d to)
            {
                try
                {
                    double len = (to - from).Length;
                    if (len < 0.01) return false;
                    double scale = DashScaleFor(_dcfg, len, _dashOv);
                    string ltype = _dcfg.Ok ? _dcfg.Name : "";
                    return AddLine(_tr, _ms, from, to, ltype, scale, _layer, _bag) > 0;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Ok starts false, so until it is set CurveLeadImpl passes an empty linetype name even
        /// though Name defaults to CONTINUOUS.
        /// </summary>
        public sealed class DashCfg
        {
            public double Pattern;
            public bool Ok;
            public string Name = "CONTINUOUS";
            public double Ltscale = 1.0;
            public string Diag = "";
        }

        /// <summary>
        /// A parameter range [T0, T1] along a segment. The ranges that VisibleSpans and
        /// SegmentBoxHit produce keep both ends within 0 to 1.
        /// </summary>
        public struct SegSpan
        {
            public double T0;
            public double T1;
            public SegSpan(double t0, double t1)
            {
                T0 = t0;
                T1 = t1;
            }
        }
    }
}
