/*
 * Builds, reads back and toggles the hardware solids that go with an AutoCAD assembly step: rods,
 * cams, wood plugs and counterbore screws. Build scans model space for hole block references near
 * the step's panels and decodes minifix or wood-plug sizes from each block name. It picks a host
 * panel, decides visibility from the selection, earlier steps and which step each board joins, and
 * inserts one solid or part block per piece through AddOne, AddSet and AddPiece. It then fills in
 * hardware from each panel's hole list for holes whose blocks are gone, skipping positions already
 * built through a shared key set. Every built entity carries a hardware mark with its kind, and
 * HwResult gathers counters, notes and dump lines. Read and Apply later find the marked entities
 * of one step and flip only their Visible flag to match a new selection, without redrawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 步骤五金显隐（杆 / 锁扣 / 木塞）：生成步骤时造型、读回本步五金、按设置开关显示。
    /// </summary>
    public static class StepHardware
    {
        /// <summary>
        /// These kind keys serve as the user's selection tokens and as the kind string written into
        /// each hardware mark. IsKnownKind compares marks against these exact strings, so an entity
        /// marked with any other string counts as unknown in Read.
        /// </summary>
        public const string KeyRod = "杆";
        public const string KeyCam = "锁扣";
        public const string KeyPlug = "木塞";
        /// <summary>
        /// Selection token that switches every kind off in WantSet, even when other keys are picked
        /// alongside it.
        /// </summary>
        public const string KeyNone = "无";
        /// <summary>
        /// Slack in mm added to every side of a panel's bounding box by InPanel when Host,
        /// HostInside and HostOnFace test containment.
        /// </summary>
        public const double Tol = 1.0;
        /// <summary>
        /// Largest distance outside every panel box at which a hole block still belongs to this
        /// step's panels. NearestPanel uses the same reach for its fallback host.
        /// </summary>
        public const double PreScanReachMm = 20.0;
        /// <summary>
        /// Cosine threshold, about 10 degrees, for treating a unit vector as lying along a world
        /// axis in AxisIndexOf, AxSignIndex and IsFace.
        /// </summary>
        private const double ParTol = 0.985;
        /// <summary>
        /// Clearance added to the hardware radius when LeadHwEdge pulls a leader end back from the
        /// hardware.
        /// </summary>
        private const double LeadHwGapMm = 2.0;
        /// <summary>
        /// Cosine threshold, about 26 degrees, for AxisIsThick. FromManifest also uses it to decide
        /// when an axis is close enough to Z that world Y must serve as the up vector.
        /// </summary>
        private const double ThickAxisCosMin = 0.9;
        /// <summary>
        /// HostOnFace rejects its nearest panel when the probe point lies farther than this from
        /// that panel's nearer thickness face.
        /// </summary>
        private const double FaceOnTolMm = 3.0;

        /// <summary>
        /// The order of this array fixes the order of kinds in WantSet's text and in Apply's
        /// per-kind summary.
        /// </summary>
        public static readonly string[] AllKeys = new string[] { KeyRod, KeyCam, KeyPlug };
        /// <summary>
        /// Indexed by the result of AxisIndexOf; AxText appends the non-axis count after these
        /// names.
        /// </summary>
        private static readonly string[] AxName = new string[] { "X", "Y", "Z" };
        /// <summary>
        /// Indexed by AxSignIndex results 0 to 5. Index 6, oblique or zero, has no entry here, and
        /// AxSignText prints it separately.
        /// </summary>
        private static readonly string[] AxSignName = new string[] { "+X", "-X", "+Y", "-Y", "+Z", "-Z" };
        /// <summary>
        /// CbPickRole tries these roles in order, and the first one that has a non-empty code in
        /// the pick wins.
        /// </summary>
        private static readonly string[] CbPickRoles = new string[] { "自攻丝", "过山丝" };

        // 选择 → 集合
        public static HashSet<string> WantSet(IEnumerable<string> sel, out string text)
        {
            // A null selection, or one holding only blanks, returns all three kinds with empty
            // text. Any KeyNone token empties the set and sets the text to KeyNone. Otherwise
            // unknown tokens are dropped, and the text joins the recognised keys in AllKeys order.
            // Example: {" 木塞", "杆", "xyz"} gives the set {杆, 木塞} and the text "杆＋木塞". A selection
            // of only unknown tokens yields an empty set with empty text.
            HashSet<string> want = new HashSet<string>();
            text = "";
            bool none = false;
            bool any = false;
            if (sel != null)
            {
                foreach (string s in sel)
                {
                    string t = (s ?? "").Trim();
                    if (t.Length == 0) continue;
                    any = true;
                    if (t == KeyNone) { none = true; continue; }
                    foreach (string k in AllKeys)
                    {
                        if (k == t) { want.Add(k); break; }
                    }
                }
            }
            // When no token was supplied, everything is treated as wanted, so an unset selection
            // shows all hardware.
            if (!any)
            {
                foreach (string k in AllKeys) want.Add(k);
                text = "";
                return want;
            }
            // KeyNone is checked after the loop, so it beats any real keys that appeared in the
            // same selection.
            if (none)
            {
                want.Clear();
                text = KeyNone;
                return want;
            }
            List<string> ordered = new List<string>();
            foreach (string k in AllKeys) if (want.Contains(k)) ordered.Add(k);
            text = string.Join("＋", ordered.ToArray());
            return want;
        }

        // ---------------------------------------------------------------
        // 主入口：先扫模型空间的孔块造五金，再按板上的孔清单补齐
        // ---------------------------------------------------------------
        public static HwResult Build(
            Transaction tr,
            BlockTableRecord ms,
            List<StepAssembly.PanelInfo> panels,
            Dictionary<ObjectId, Matrix3d> placeOf,
            IEnumerable<string> sel,
            string layer,
            HashSet<string> usePts = null,
            double pullMm = 0,
            double faceOutMm = 0,
            ICurveLead curveLead = null,
            ICollection<int> pairAxes = null,
            int curNo = 0,
            HwPartLibrary.Pick pick = null,
            bool preStep = false,
            Dictionary<ObjectId, int> stepOfPanel = null,
            List<StepAssembly.PanelInfo> allPanels = null)
        {
            // A result object is returned even on early exits, so callers always get counters; a
            // null transaction or model space returns one with only PreStep set.
            HwResult hr = new HwResult();
            hr.PreStep = preStep;
            if (tr == null || ms == null) return hr;
            hr.PickText = pick != null ? pick.Text() : "";

            // Centres of hardware entities drawn on steps 1 to curNo−1. RodInstalledAt matches
            // them within 30 mm; for step 0 or below the list stays empty.
            List<Point3d> earlierHwPts = curNo > 0 ? EarlierHwPts(tr, ms, curNo) : new List<Point3d>();
            hr.CurNoSeen = curNo;
            hr.EarlierKeys = earlierHwPts.Count;

            HashSet<string> earlierRodKeys = null, earlierCamKeys = null;
            // Install points recorded on earlier steps' entities, keyed by PtKey at 0.1 mm. A
            // matching cam key makes that cam count as already installed, so it is not pulled out
            // and is not deferred by board order.
            if (curNo > 0) EarlierInstKeys(tr, ms, curNo, out earlierRodKeys, out earlierCamKeys);
            hr.RodInstRead = earlierRodKeys != null ? earlierRodKeys.Count : 0;
            hr.CamInstRead = earlierCamKeys != null ? earlierCamKeys.Count : 0;

            string selText;
            HashSet<string> want = WantSet(sel, out selText);
            hr.SelText = selText;

            HashSet<int> pairAxSet = new HashSet<int>();
            // Only axes 0 to 2 are kept and duplicates collapse in the set. pairFlags exists only
            // to print the axis text.
            if (pairAxes != null) foreach (int ax in pairAxes) if (ax >= 0 && ax <= 2) pairAxSet.Add(ax);
            hr.PairAxes = pairAxSet.Count;
            int[] pairFlags = new int[3];
            foreach (int pa in pairAxSet) if (pa >= 0 && pa <= 2) pairFlags[pa] = 1;
            hr.PairAxisText = AxText(pairFlags, false);
            // Histograms for the summary. plugAx slot 3 counts non-axis plug axes, and slot 6 of
            // the two direction arrays counts oblique or zero directions.
            int[] plugAx = new int[4];
            int[] camDirAx = new int[7];
            int[] plugDirAx = new int[7];
            hr.UseKeys = usePts != null ? usePts.Count : 0;
            hr.PullMm = pullMm > 0 ? pullMm : 0;
            // The pre-insert depth is fetched once. If it throws, pre-step rods get a shift of 0.
            try { hr.PreInsMm = StepAssembly.StepHwPreInsMm(0); }
            catch { hr.PreInsMm = 0; }
            // With no panels the block scan and the manifest pass are both skipped.
            if (panels == null || panels.Count == 0) return hr;
            // Panels.Count is at least 1 here, so SinglePanel means exactly one entry;
            // single-panel runs enable face rods and hide plugs.
            hr.SinglePanel = panels.Count <= 1;
            hr.FaceOutMm = faceOutMm > 0 ? faceOutMm : 0;
            Vector3d faceAxis = Vector3d.ZAxis;
            bool hasFaceAxis = false;

            // For a single panel, the face axis is the world axis of the panel's smallest box
            // extent. Rods whose block Z lies within about 10 degrees of it count as face rods.
            if (hr.SinglePanel)
            {
                StepAssembly.PanelInfo pan0 = null;
                foreach (StepAssembly.PanelInfo p0 in panels) { if (p0 != null) { pan0 = p0; break; } }
                if (pan0 != null)
                {
                    int thin0 = ThinAxis(pan0);
                    Vector3d thinN0 = thin0 == 0 ? Vector3d.XAxis : (thin0 == 1 ? Vector3d.YAxis : Vector3d.ZAxis);
                    faceAxis = thinN0;
                    hasFaceAxis = true;
                }
            }

            // An empty selection still builds all hardware, hidden, so a later Apply can switch it
            // on without redrawing.
            if (want.Count == 0)
                hr.Notes.Add("本步五金：三样都备好了，但按设置一样都不显示（无）。");

            // Keys of hole blocks handled in the block scan, built from the block name and a
            // position rounded to 0.1 mm. The manifest pass skips any hole record that produces
            // the same key.
            HashSet<string> madeByBlock = new HashSet<string>();
            foreach (ObjectId bid in ms)
            {
                if (bid.IsNull) continue;
                BlockReference br = null;
                try { br = tr.GetObject(bid, OpenMode.ForRead) as BlockReference; }
                catch { continue; }
                if (br == null || br.IsErased) continue;
                string nm = BlockNameOf(tr, br);
                // Non-hole blocks are ignored. The minifix name format is tried first, and the
                // wood-plug format only when that fails; a name that parses as neither is counted
                // and skipped.
                if (!HoleLibrary.IsHoleBlock(nm)) continue;
                double rodDia, rodDepth, lockDia, lockDepth, thick, riDia, riDep;
                bool mfOK = ShopDrawing.TryParseMinifix(nm, out rodDia, out rodDepth, out lockDia, out lockDepth, out thick, out riDia, out riDep);
                double wpDia = 0, wpNear = 0, wpFar = 0;
                bool wpOK = false;
                if (!mfOK) wpOK = ShopDrawing.TryParseWoodPlug(nm, out wpDia, out wpNear, out wpFar);
                if (!mfOK && !wpOK) { hr.NoParse++; continue; }
                hr.Scanned++;
                if (mfOK) hr.MfBlocks++; else hr.WpBlocks++;
                // Blocks more than PreScanReachMm outside every panel box belong to other parts of
                // the drawing and are left alone.
                if (!NearAnyPanel(panels, br.Position, PreScanReachMm)) { hr.NotMine++; if (mfOK) hr.NotMineMf++; else hr.NotMineWp++; continue; }
                // The key is recorded before host lookup, so a nearby block whose host later
                // cannot be found still stops the manifest pass from building the same hole.
                try { madeByBlock.Add(HwKey(nm, br.Position)); } catch { }
                hr.FromBlocks++;

                Matrix3d bm;
                try { bm = br.BlockTransform; }
                catch { hr.Failed++; continue; }
                // Local X of the block transform serves as the rod axis for the thickness-axis
                // tests. If reading the coordinate system throws, the Z default stays.
                Vector3d axL = new Vector3d(0, 0, 1);
                try { axL = bm.CoordinateSystem3d.Xaxis; } catch { }
                StepAssembly.PanelInfo host = null;
                if (mfOK)
                {
                    // 板归属先找安装端，再找杆孔端。
                    double bl = riDep > 0 ? riDep : (thick > 0 ? thick : 12);
                    host = HostInside(panels, L2W(bm, -bl * 0.5, 0, 0), axL);
                    if (host != null) hr.RodByInstall++;
                    else
                    {
                        // When the install end finds no panel, the rod end is tried at half the
                        // rod depth along local +X.
                        host = HostInside(panels, L2W(bm, rodDepth * 0.5, 0, 0), axL);
                        if (host != null) hr.RodByFace++; else hr.RodNotOnFace++;
                    }
                }
                else
                {
                    // Plugs probe halfway along the far depth on local +Z, then halfway along the
                    // near depth on −Z. These use plain box containment, with no thickness-axis
                    // test.
                    host = Host(panels, L2W(bm, 0, 0, wpFar * 0.5));
                    if (host == null) host = Host(panels, L2W(bm, 0, 0, -wpNear * 0.5));
                }
                // 装杆步：块在板包络外 ⇒ 按接近距离最近的板归属。
                if (host == null && preStep)
                {
                    double dMatch;
                    // Only on the rod-fitting step does a block outside every panel box take the
                    // nearest aligned panel within reach. The largest such outside distance is
                    // tracked for the report.
                    StepAssembly.PanelInfo hostNear = NearestPanel(panels, br.Position, PreScanReachMm, mfOK, axL, out dMatch);
                    if (hostNear != null) { host = hostNear; hr.PreHostFallback++; if (dMatch > hr.PreHostFallbackMaxMm) hr.PreHostFallbackMaxMm = dMatch; }
                }
                if (host == null && mfOK)
                {
                    // If either minifix probe falls inside some panel box while ignoring axis
                    // alignment, the block is counted as lying on another face and skipped,
                    // separately from Outside.
                    if (Host(panels, L2W(bm, rodDepth * 0.5, 0, 0)) != null || Host(panels, L2W(bm, -riDep * 0.5, 0, 0)) != null) { hr.RodOtherFace++; continue; }
                }
                if (host == null) { hr.Outside++; continue; }

                // Placement of the rod host, or identity when the host has no placement entry.
                Matrix3d place = PlaceOfPanel(placeOf, host.Id);
                // 锁扣落在自己的板上；找不到时兜底用杆板。
                StepAssembly.PanelInfo plugHost = HostOfCam(panels, bm, rodDepth, thick, lockDepth);
                bool plugAnchored = plugHost != null;
                if (plugHost == null) plugHost = host;
                Matrix3d placePlug = plugAnchored ? PlaceOfPanel(placeOf, plugHost.Id) : place;

                if (mfOK)
                {
                    double rodHitDist;
                    // The installed-earlier test only feeds counters here; rod visibility does not
                    // depend on it.
                    bool rodInInst = RodInstalledAt(earlierHwPts, br.Position, out rodHitDist);
                    if (rodInInst) hr.RodInstalledEarlier++;
                    if (rodInInst && rodHitDist > hr.RodHitMaxMm) hr.RodHitMaxMm = rodHitDist;
                    // Rod visibility depends on the selection alone. Passing null for the seam
                    // points means the seam filter never hides rods.
                    bool rodShow = ShowFor(want, KeyRod, null, P(br.Position, place), hr);
                    // Counts single-panel runs in which the rod ends up hidden. The expression
                    // reduces to SinglePanel && !rodShow and does not change rodShow.
                    if (!(hr.SinglePanel && rodShow) && hr.SinglePanel) hr.RodHiddenSingle++;
                    bool camInInst = earlierCamKeys != null && earlierCamKeys.Contains(PtKey(br.Position));
                    // A rod-fitting step never shows cams. A cam installed earlier shows whenever
                    // cams are wanted, without the seam filter. Any other cam needs both the
                    // selection and a matching seam point, unless no seam points were given.
                    bool camShow = preStep ? false
                        : (camInInst ? want.Contains(KeyCam) : ShowFor(want, KeyCam, usePts, P(br.Position, place), hr));
                    // In a combined step, an installed cam is drawn visible even when cams are
                    // deselected. CamShownInstalled counts those cases.
                    bool camShowAny = camShow || (!preStep && camInInst);
                    if (!preStep && camInInst) { hr.CamInstEarlier++; if (!camShow) hr.CamShownInstalled++; }
                    if (!preStep && !camInInst)
                    {
                        // For cams not yet installed, the later of the cam board's and rod board's
                        // steps decides. A later step hides the cam, while failed lookups, the
                        // same board, or missing steps leave the earlier decision as it was.
                        StepAssembly.PanelInfo rodH = RodHostOf(allPanels ?? panels, axL, br.Position, riDep, thick);
                        int camOwnerS; StepAssembly.PanelInfo camOwner;
                        if (!CamOwnerStep(stepOfPanel, curNo, plugHost, rodH, out camOwnerS, out camOwner)) hr.CamOwnerFallback++;
                        else if (camOwnerS <= curNo) hr.CamOwnerOk++;
                        else { hr.CamOwnerDeferred++; if (camShowAny) hr.CamShownDeferred++; camShowAny = false; }
                    }
                    // Face rods exist only for a single panel and are pushed out by FaceOutMm only
                    // in combined steps, so rodOut stays 0 otherwise.
                    bool rodFace = hasFaceAxis && IsFaceRodByBlock(br, faceAxis);
                    double rodOut = 0;
                    if (rodFace) hr.FaceRodHit++;
                    if (rodFace && hr.SinglePanel) { hr.FaceRods++; if (!preStep) rodOut = hr.FaceOutMm; }
                    HoleLibrary.LocalCyl lc = HoleLibrary.MfRodWhole(rodDia, rodDepth, riDia, riDep);
                    // Rod-fitting steps shift the rod by the pre-insert amount; combined steps use
                    // InsetMm, which is 0 in a fresh HwResult. Negative values clamp to 0.
                    double inset = preStep ? hr.PreInsMm : hr.InsetMm;
                    if (inset < 0) inset = 0;
                    bool resetEnd = !preStep;
                    // Any axial shift switches the leader from cap-to-cam-side to
                    // mouth-to-near-end.
                    bool poke = rodOut + inset > 1e-9;
                    // A rod whose position was recorded on an earlier step is tagged as old
                    // hardware right after it is built.
                    bool rodRemember = earlierRodKeys != null && earlierRodKeys.Contains(PtKey(br.Position));

                    if (AddOne(tr, ms, lc, bm, place, layer, hr, KeyRod, KeyRod,
                               rodShow, inset, rodOut, null, pick, host.Id))
                    {
                        hr.Rods++;
                        if (rodShow) hr.ShownRods++;
                        // MarkOldHw tags the last entity in hr.Made, which is the one AddOne just
                        // appended, so this call must stay directly after a successful AddOne.
                        if (rodRemember) MarkOldHw(hr);
                        // Install points use the unplaced block position (kind 1 for rods, 2 for
                        // cams). EarlierInstKeys on later steps compares them by PtKey against
                        // unplaced positions as well.
                        if (rodShow) hr.InstPts.Add(new StepLineArt.InstPt(1, br.Position));
                        if (rodOut > 0) hr.FaceOutRods++;
                        if (resetEnd) hr.RodReset++;
                        if (curveLead != null && rodShow)
                        {
                            if (poke)
                            {
                                // The leader runs from the placed hole mouth to the rod's shifted
                                // near end. It is pulled back by the rod radius plus LeadHwGapMm,
                                // so it stops short of the solid.
                                Point3d nearEnd = RodNearEnd(lc, bm, place, rodOut + inset);
                                Point3d mouthW = P(br.Position, place);
                                bool nearEdged;
                                nearEnd = LeadHwEdge(mouthW, nearEnd, lc.R, out nearEdged);
                                if (curveLead.Lead(mouthW, nearEnd)) { hr.CurveLeads++; if (nearEdged) hr.EdgeLeads++; }
                            }
                            else
                            {
                                Point3d capEnd = RodCapEnd(lc, bm, place, rodOut + inset);
                                Point3d camSide = P(br.Position, placePlug);
                                bool capEdged;
                                capEnd = LeadHwEdge(camSide, capEnd, lc.R, out capEdged);
                                // A cap leader is drawn only when the cam board's placement
                                // translation differs from the rod board's and the ends do not
                                // coincide. Lead is not called otherwise because of short-circuit
                                // order.
                                if ((TransOf(placePlug) - TransOf(place)).Length > 1e-9 && capEnd.DistanceTo(camSide) > 1e-6 && curveLead.Lead(capEnd, camSide))
                                {
                                    hr.RodCapLeads++;
                                    if (capEdged) hr.EdgeLeads++;
                                }
                            }
                        }
                    }

                    // The cam envelope comes from HoleLibrary. Its world face normal drives the
                    // direction histogram, the worst-cosine check against the cam panel's thin
                    // normal, and the pull direction.
                    HoleLibrary.LocalCyl lcCam = HoleLibrary.MfCam(lockDia, lockDepth, thick, rodDepth);
                    Vector3d camAxisW = FaceNormalWorld(lcCam, bm);
                    camDirAx[AxSignIndex(camAxisW)]++;
                    hr.CamDirCos = MinCos(hr.CamDirCos, DirCos(camAxisW, hr.ThinOfPanel(plugHost)));
                    if (camAxisW.Length < 1e-9) hr.CamDirDeg++;
                    // The mouth gap is diagnostic only; the largest value is kept, and −1 from a
                    // collapsed direction never raises the maximum.
                    double mouthGap = CamMouthGap(br.Position, rodDepth, thick, lcCam, bm, placePlug);
                    if (mouthGap > hr.CamMouthGapMax) hr.CamMouthGapMax = mouthGap;

                    // A cam is pulled along its face normal by PullMm only when that normal is
                    // non-zero and the cam was not installed earlier.
                    bool camPull = camAxisW.Length > 1e-9;
                    double camOut = camPull ? hr.PullMm : 0;
                    if (camInInst) camOut = 0;
                    if (camPull && camOut > 0) hr.FaceOutCams++;
                    // The cam is built in its own panel's placement and recorded against that
                    // panel's id, which can differ from the rod host.
                    if (AddOne(tr, ms, lcCam, bm, placePlug, layer, hr, KeyCam, KeyCam,
                               camShowAny, 0, camOut, camAxisW, pick, plugHost.Id))
                    {
                        hr.Cams++;
                        if (camShowAny) hr.ShownCams++;
                        if (camInInst) MarkOldHw(hr);
                        if (camShowAny) hr.InstPts.Add(new StepLineArt.InstPt(2, br.Position));
                        hr.Dump.Add("       [锁扣归属] " + (plugAnchored ? "按锁扣孔" : "兜底→杆板")
                            + " 板=" + (plugHost.Key.Length > 0 ? plugHost.Key : "(无编号)")
                            + " 位移=(" + TransOf(placePlug).X.ToString("F2") + "," + TransOf(placePlug).Y.ToString("F2") + "," + TransOf(placePlug).Z.ToString("F2") + ")"
                            + " 朝向=(" + camAxisW.X.ToString("F2") + "," + camAxisW.Y.ToString("F2") + "," + camAxisW.Z.ToString("F2") + ")"
                            + " 外移=" + camOut.ToString("F2"));
                        hr.Dump.Add("       [本步五金] 步=" + curNo + " 本步=" + (preStep ? "装杆步(只装杆)" : "组合步(杆归位)")
                            + " 杆 可见=" + (rodShow ? "是" : "否") + " 拉出=" + inset.ToString("F2") + " 外移=" + rodOut.ToString("F2")
                            + (poke ? " ⇒ 虚线「孔口→杆近端」" : " ⇒ 虚线「杆帽→杆孔口」")
                            + "；锁扣 可见=" + (camShowAny ? "是" : "否") + " 拉出=" + camOut.ToString("F2")
                            + (camOut > 0 ? " ⇒ 连线 1 条" : " ⇒ 不连线，拉出量为 0")
                        );
                        // The cam leader runs from the placed mouth to the mouth moved by camOut
                        // along the normal. It is drawn only for visible, pulled cams.
                        if (curveLead != null && camOut > 0 && camShowAny)
                        {
                            Point3d camMouthW = MouthWorld(lcCam, bm, placePlug);
                            Point3d camTip = camMouthW + camAxisW * camOut;
                            bool camEdged;
                            camTip = LeadHwEdge(camMouthW, camTip, lcCam.R, out camEdged);
                            if (curveLead.Lead(camMouthW, camTip)) { hr.CamLeads++; if (camEdged) hr.EdgeLeads++; }
                        }
                    }
                }
                else
                {
                    // The plug axis is the block's local Z in world space; oblique axes land in
                    // histogram slot 3.
                    Vector3d plugAxisW = PlugAxisOfBlock(br);
                    int pAx = AxisIndexOf(plugAxisW);
                    plugAx[pAx < 0 ? 3 : pAx]++;
                    // A plug counts as across a contact when its axis lies along one of the pair
                    // axes.
                    bool across = IsPlugAcrossContact(plugAxisW, pairAxSet);
                    if (across) hr.PlugAcross++;
                    Point3d mouth = P(br.Position, place);
                    // On-seam compares the placed mouth against the seam keys, so seam points must
                    // be given in placed coordinates.
                    bool onSeam = PlugOnSeamPoint(mouth, usePts);
                    if (onSeam) hr.PlugOnSeam++;

                    int plugOwnerS; StepAssembly.PanelInfo plugOwnerP, plugOtherP;
                    // Finds the panels at both plug ends across all panels. The owner is the one
                    // whose step comes later, and the other panel feeds the mid-pull.
                    bool plugBoardsOk = PlugOwnerStep(allPanels, stepOfPanel, curNo,
                        bm, wpNear, wpFar, out plugOwnerS, out plugOwnerP, out plugOtherP);
                    // A plug is shown only if plugs are wanted and at least one pair axis exists.
                    // It must also have its owner board in place by now, lie across a contact, or
                    // sit on a seam.
                    bool plugShow = preStep ? false
                        : PlugInUse(want, pairAxSet, ((plugBoardsOk && plugOwnerS <= curNo) || across || onSeam));
                    if (plugBoardsOk)
                    {
                        // A plug whose owner board comes in a later step is hidden even when
                        // across or on a seam.
                        if (plugOwnerS > curNo) { if (plugShow) hr.PlugDeferred++; plugShow = false; }
                        else hr.PlugOwnerHit++;
                    }
                    else hr.PlugOwnerFallback++;
                    // 木塞定位跟着归属板走。
                    Matrix3d placeSelf = place;
                    // A plug whose owner board is already in place uses that board's placement
                    // instead of the block host's.
                    if (plugBoardsOk && plugOwnerS <= curNo && plugOwnerP != null && placeOf != null
                        && placeOf.TryGetValue(plugOwnerP.Id, out Matrix3d plugOwnerPlaceM))
                        placeSelf = plugOwnerPlaceM;
                    // A single panel has no mating board, so plugs are hidden and counted.
                    if (hr.SinglePanel && plugShow) { plugShow = false; hr.PlugHiddenBySingle++; }
                    HoleLibrary.LocalCyl lcPlug = HoleLibrary.WpWhole(wpDia, wpNear, wpFar);
                    Vector3d plugW = AxisWorld(lcPlug.Axis, lcPlug.Center, bm);
                    // The deepest minifix hole parallel to the plug and within 5 mm of its seam
                    // plane decides the side. A negative result reverses the plug direction, and 0
                    // keeps it.
                    int plugSide = PlugRodSide(panels, br.Position, plugW);
                    if (plugSide < 0) { plugW = plugW.Negate(); hr.PlugRodFlips++; }
                    else if (plugSide == 0) hr.PlugRodFallback++;
                    plugDirAx[AxSignIndex(plugW)]++;
                    hr.PlugDirCos = MinCos(hr.PlugDirCos, DirCos(plugW, hr.ThinOf(panels, br.Position)));
                    if (plugW.Length < 1e-9) hr.PlugDirDeg++;
                    Vector3d plugDirS = plugW;
                    double plugGap = 0;
                    // Without resolved boards, or when PlugMidPull fails, the plug is not pushed
                    // out. Otherwise it moves to the midpoint between its two boards' placement
                    // offsets.
                    if (!plugBoardsOk || !PlugMidPull(placeOf, placeSelf, plugOwnerP, plugOtherP, plugW, out plugGap, out plugDirS))
                        plugGap = 0;
                    if (plugGap > 0) { hr.FaceOutPlugs++; if (plugGap > hr.PlugGapMax) hr.PlugGapMax = plugGap; }
                    // Plugs use no axial pull, only the out shift along plugDirS, which AddPiece
                    // maps through the plug placement.
                    if (AddOne(tr, ms, lcPlug, bm, placeSelf, layer, hr, KeyPlug, KeyPlug, plugShow, 0, plugGap, plugDirS, pick, host.Id))
                    {
                        hr.Plugs++;
                        if (plugShow) hr.ShownPlugs++;
                    }
                }
            }

            // 孔块已被收掉的板：按板上的孔清单补齐，孔块扫到过的跳过。
            {
                // Manifest candidates cover holes whose blocks were removed. Keys added here also
                // stop duplicates within the manifest itself, because two panels can list the same
                // hole.
                foreach (HwCand c in FromManifest(panels, hr))
                {
                    if (madeByBlock.Contains(HwKey(c.Name, c.O))) { hr.ManifestSkipped++; continue; }
                    madeByBlock.Add(HwKey(c.Name, c.O));
                    bool ezDeg = false;
                    Matrix3d place;
                    try
                    {
                        // Builds a right-handed frame from the candidate. When no cam face normal
                        // was found, Ez is guessed from the thin normal of the panel at the mouth.
                        // Example: Ex (1,0,0) with Ez (1,0,0.1) projects to (0,0,1), then Ey = Z×X
                        // = (0,1,0) and Ez = X×Y = (0,0,1).
                        Vector3d exN = c.Ex.GetNormal();
                        Vector3d ezIn = c.Ez;
                        if (!c.EzOk)
                        {
                            Vector3d thn = hr.ThinOf(panels, c.O);
                            ezIn = thn.Length > 1e-9 ? thn : Vector3d.ZAxis;
                            hr.EzGuessed++;
                        }
                        ezIn -= exN * ezIn.DotProduct(exN);
                        // When Ez runs parallel to Ex, PerpTo chooses a substitute, and ezDeg
                        // later hides the cam because its facing is unknown.
                        if (ezIn.IsZeroLength())
                        {
                            ezIn = PerpTo(exN, hr.ThinOf(panels, c.O));
                            if (ezIn.IsZeroLength()) { hr.ManifestNoPose++; continue; }
                            ezDeg = true; hr.EzDegenerate++;
                        }
                        ezIn = ezIn.GetNormal();
                        Vector3d eyN = ezIn.CrossProduct(exN).GetNormal();
                        ezIn = exN.CrossProduct(eyN).GetNormal();
                        place = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                            c.O, exN, eyN, ezIn);
                    }
                    catch { hr.ManifestNoPose++; continue; }
                    // Placement defaults to the listing panel's entry, or identity when that panel
                    // has none.
                    Matrix3d mPlace = Matrix3d.Identity;
                    if (placeOf != null && placeOf.TryGetValue(c.Host, out Matrix3d mpm)) mPlace = mpm;
                    int rodOwnerS = 0; StepAssembly.PanelInfo rodOwnerP = null;
                    bool rodCrossOk = true;
                    if (c.IsMf)
                    {
                        // The rod is hidden when the board it enters joins in a later step. The
                        // placement also switches to that board's, so the rod moves with it.
                        bool rodOwnerOk = RodOwnerStep(allPanels, stepOfPanel, curNo, c,
                            out rodOwnerS, out rodOwnerP);
                        rodCrossOk = !rodOwnerOk || rodOwnerS <= curNo;
                        if (!rodOwnerOk) hr.RodOwnerFallback++;
                        else if (rodCrossOk) hr.RodOwnerOk++;
                        else hr.RodOwnerDeferred++;
                        if (rodOwnerOk && rodOwnerP != null && placeOf != null && placeOf.TryGetValue(rodOwnerP.Id, out Matrix3d rodOwnerPlaceM))
                            mPlace = rodOwnerPlaceM;
                    }

                    // 孔口必须落在所归属板的包络里。
                    StepAssembly.PanelInfo pChk = null;
                    // The mouth is checked against the listing panel's box after placement.
                    // Anything beyond 1.5 mm is only counted and logged; the hardware is still
                    // built.
                    if (panels != null) foreach (StepAssembly.PanelInfo pp in panels) { if (pp != null && pp.Id == c.Host) { pChk = pp; break; } }
                    if (pChk == null) hr.OffFaceNoHost++;
                    else
                    {
                        double chkOut = -1;
                        try { chkOut = ShopDrawing.BoxOutsideDist(pChk.Min, pChk.Max, P(c.O, mPlace)); } catch { chkOut = -1; }
                        if (chkOut < 0) hr.OffFaceNoHost++;
                        else
                        {
                            hr.OffFaceChecked++;
                            if (chkOut > 1.5) { hr.OffFace++; if (chkOut > hr.OffFaceMax) hr.OffFaceMax = chkOut; }
                            try
                            {
                                Point3d chk = P(c.O, mPlace);
                                hr.Dump.Add("  [落位] " + (c.IsCb ? "沉孔" : (c.IsMf ? "三合一" : KeyPlug))
                                    + "  bm原点=(" + chk.X.ToString("F2") + "," + chk.Y.ToString("F2") + "," + chk.Z.ToString("F2") + ")"
                                    + "  离板面=" + chkOut.ToString("F2") + "mm"
                                    + "  板盒=(" + pChk.Min.X.ToString("F1") + "," + pChk.Min.Y.ToString("F1") + "," + pChk.Min.Z.ToString("F1")
                                    + ")-(" + pChk.Max.X.ToString("F1") + "," + pChk.Max.Y.ToString("F1") + "," + pChk.Max.Z.ToString("F1") + ")");
                            } catch { }
                        }
                    }
                    if (c.IsCb)
                    {
                        // A counterbore screw is shown when rods are wanted, the step is not
                        // rod-fitting, and either its boards could not be resolved or both the
                        // head and segment boards are already in place.
                        bool cbShow = ShowFor(want, KeyRod, null, P(c.O, mPlace), hr);
                        bool cbBothOk = CbBoardsReady(allPanels, stepOfPanel, curNo, c,
                            out bool boardReady, out StepAssembly.PanelInfo cbHead, out StepAssembly.PanelInfo cbSeg);
                        bool cbShow2 = cbShow && (!cbBothOk || boardReady) && !preStep;
                        double cbOut = hr.PullMm;
                        // The pull is capped by the distance between the head and segment boards'
                        // placements along the placed screw axis. A −1 from BoardGapBetween leaves
                        // PullMm.
                        double cbGap = BoardGapBetween(placeOf, cbHead, cbSeg, PlaceDir(c.Ez, mPlace));
                        if (cbGap >= 0 && cbGap < cbOut) cbOut = cbGap;
                        if (preStep && cbShow) hr.ScrewHiddenPre++;
                        if (cbBothOk && !boardReady && cbShow) hr.ScrewBoardHidden++;
                        // A screw role present in the pick lets HwShape add the part-specific
                        // pieces. The role name is also kept for the report.
                        string pCbRole = CbPickRole(pick);
                        if (!string.IsNullOrEmpty(pCbRole)) hr.CbPickRoleName = pCbRole;
                        bool hasProp = !string.IsNullOrEmpty(pCbRole);
                        // A screw with no pieces is counted as unposed, and the loop continues
                        // before FromManifest is counted.
                        List<HoleLibrary.LocalCyl> cbPieces = HwShape.Of((HoleLibrary.LocalCyl)null, c.Cb, hasProp);
                        if (cbPieces.Count == 0) { hr.CbNoPose++; continue; }
                        // The ByPart difference measures how many screw pieces came from library
                        // parts rather than plain cylinders.
                        int gatherBefore = hr.ByPart;
                        // Screws are seated by head, which in AddPiece reverses the pull direction
                        // and seats the part's lowest box face on the hole origin.
                        int placed = AddSet(tr, ms, cbPieces, place, mPlace, layer, hr,
                            "沉孔螺丝", KeyRod, cbShow2, cbOut, pick, c.Host, pCbRole, true);
                        if (placed > 0)
                        {
                            hr.Screws++;
                            if (cbShow2) hr.ShownScrews++;
                            if (hr.ByPart > gatherBefore) hr.CbByPart += hr.ByPart - gatherBefore;
                        }
                        if (placed > 0) hr.FromManifest++;
                        continue;
                    }
                    // Mirrors the block-scan minifix branch, with the candidate frame as the block
                    // transform and mPlace as the placement. Two rules are extra: a rod whose
                    // board comes later is hidden, and a cam with an unknown facing is hidden.
                    if (c.IsMf)
                    {
                        double riD;
                        // Unlike the block scan, which uses the unplaced position, this compares
                        // the placed mouth against earlier hardware centres.
                        bool rInInst = RodInstalledAt(earlierHwPts, P(c.O, mPlace), out riD);
                        // The cam host probe uses the candidate frame built above; without a hit
                        // the cam follows the rod placement.
                        StepAssembly.PanelInfo camHostMf = HostOfCam(panels, place, c.RodDepth, c.Thick, c.LockDepth);
                        bool camAnchored = camHostMf != null;
                        Matrix3d placeCam = camAnchored ? PlaceOfPanel(placeOf, camHostMf.Id) : mPlace;
                        if (rInInst) hr.RodInstalledEarlier++;
                        if (rInInst && riD > hr.RodHitMaxMm) hr.RodHitMaxMm = riD;
                        bool rodShow0 = ShowFor(want, KeyRod, null, P(c.O, mPlace), hr);
                        if (!rodCrossOk) rodShow0 = false;
                        if (!(hr.SinglePanel && rodShow0) && hr.SinglePanel) hr.RodHiddenSingle++;
                        bool camInInst = earlierCamKeys != null && earlierCamKeys.Contains(PtKey(c.O));
                        bool camShow = preStep ? false
                            : (camInInst ? want.Contains(KeyCam) : ShowFor(want, KeyCam, usePts, P(c.O, mPlace), hr));
                        bool camShowAny = camShow || (!preStep && camInInst);
                        if (!preStep && camInInst) { hr.CamInstEarlier++; if (!camShow) hr.CamShownInstalled++; }
                        if (!preStep && !camInInst)
                        {
                            StepAssembly.PanelInfo rodHMf = RodHostOf(allPanels ?? panels, c.Ex, c.O, c.RiDep, c.Thick);
                            int camOwnerS; StepAssembly.PanelInfo camOwner;
                            if (!CamOwnerStep(stepOfPanel, curNo, camHostMf, rodHMf, out camOwnerS, out camOwner)) hr.CamOwnerFallback++;
                            else if (camOwnerS <= curNo) hr.CamOwnerOk++;
                            else { hr.CamOwnerDeferred++; if (camShowAny) hr.CamShownDeferred++; camShowAny = false; }
                        }
                        // A frame built from PerpTo has an arbitrary cam direction, so the cam is
                        // never drawn in that case.
                        if (ezDeg) { if (camShowAny) hr.CamPoseUnknown++; camShowAny = false; }
                        // Face-rod detection here uses the candidate's cam face normal instead of
                        // the block's local Z.
                        bool rodFce = hasFaceAxis && !ezDeg && IsFaceRodByManifest(c.Ez, faceAxis);
                        if (rodFce) hr.FaceRodHit++;
                        double rodOut = 0;
                        if (rodFce && hr.SinglePanel) { hr.FaceRods++; if (!preStep) rodOut = hr.FaceOutMm; }
                        HoleLibrary.LocalCyl lcM = HoleLibrary.MfRodWhole(c.RodDia, c.RodDepth, c.RiDia, c.RiDep);
                        double inset = preStep ? hr.PreInsMm : hr.InsetMm;
                        if (inset < 0) inset = 0;
                        bool resetEnd = !preStep;
                        bool poke = rodOut + inset > 1e-9;
                        bool rodRemember = earlierRodKeys != null && earlierRodKeys.Contains(PtKey(c.O));
                        if (AddOne(tr, ms, lcM, place, mPlace, layer, hr, KeyRod, KeyRod, rodShow0, inset, rodOut, null, pick, c.Host))
                        {
                            hr.Rods++;
                            if (rodShow0) hr.ShownRods++;
                            if (rodRemember) MarkOldHw(hr);
                            if (rodShow0) hr.InstPts.Add(new StepLineArt.InstPt(1, c.O));
                            if (rodOut > 0) hr.FaceOutRods++;
                            if (resetEnd) hr.RodReset++;
                            if (curveLead != null && rodShow0)
                            {
                                if (poke)
                                {
                                    Point3d nearEnd = RodNearEnd(lcM, place, mPlace, rodOut + inset);
                                    Point3d mouthW = P(c.O, mPlace);
                                    bool nearEdged;
                                    nearEnd = LeadHwEdge(mouthW, nearEnd, lcM.R, out nearEdged);
                                    if (curveLead.Lead(mouthW, nearEnd)) { hr.CurveLeads++; if (nearEdged) hr.EdgeLeads++; }
                                }
                                else
                                {
                                    Point3d capEnd = RodCapEnd(lcM, place, mPlace, rodOut + inset);
                                    Point3d camSide = P(c.O, placeCam);
                                    bool capEdged;
                                    capEnd = LeadHwEdge(camSide, capEnd, lcM.R, out capEdged);
                                    if ((TransOf(placeCam) - TransOf(mPlace)).Length > 1e-9 && capEnd.DistanceTo(camSide) > 1e-6 && curveLead.Lead(capEnd, camSide))
                                    {
                                        hr.RodCapLeads++;
                                        if (capEdged) hr.EdgeLeads++;
                                    }
                                }
                            }
                        }

                        HoleLibrary.LocalCyl lcCam3 = HoleLibrary.MfCam(c.LockDia, c.LockDepth, c.Thick, c.RodDepth);
                        Vector3d camAxis3 = FaceNormalWorld(lcCam3, place);
                        camDirAx[AxSignIndex(camAxis3)]++;
                        // The thin-normal reference is the cam panel when the cam host was found,
                        // otherwise whichever panel contains the mouth.
                        hr.CamDirCos = MinCos(hr.CamDirCos, DirCos(camAxis3, camAnchored ? hr.ThinOfPanel(camHostMf) : hr.ThinOf(panels, c.O)));
                        if (camAxis3.Length < 1e-9) hr.CamDirDeg++;
                        double mouthGap3 = CamMouthGap(c.O, c.RodDepth, c.Thick, lcCam3, place, placeCam);
                        if (mouthGap3 > hr.CamMouthGapMax) hr.CamMouthGapMax = mouthGap3;
                        double camOut3 = 0;
                        if (camAxis3.Length > 1e-9) { camOut3 = hr.PullMm; if (camInInst) camOut3 = 0; if (camOut3 > 0) hr.FaceOutCams++; }
                        // The placement and host id fall back to the rod's when no cam panel was
                        // found.
                        if (AddOne(tr, ms, lcCam3, place, camAnchored ? placeCam : mPlace, layer,
                            hr, KeyCam, KeyCam, camShowAny, 0, camOut3, camAxis3, pick, camAnchored ? camHostMf.Id : c.Host))
                        {
                            hr.Cams++;
                            if (camShowAny) hr.ShownCams++;
                            if (camInInst) MarkOldHw(hr);
                            if (camShowAny) hr.InstPts.Add(new StepLineArt.InstPt(2, c.O));
                            hr.Dump.Add("       [锁扣归属] " + (camAnchored ? "按锁扣孔·腿二" : "兜底→杆板·腿二")
                                + " 板=" + (camHostMf != null && camHostMf.Key.Length > 0 ? camHostMf.Key : "(无编号)")
                                + " 位移=(" + TransOf(placeCam).X.ToString("F2") + "," + TransOf(placeCam).Y.ToString("F2") + "," + TransOf(placeCam).Z.ToString("F2") + ")"
                                + " 朝向=(" + camAxis3.X.ToString("F2") + "," + camAxis3.Y.ToString("F2") + "," + camAxis3.Z.ToString("F2") + ")"
                                + " 外移=" + camOut3.ToString("F2"));
                            hr.Dump.Add("       [本步五金] 步=" + curNo + " 本步=" + (preStep ? "装杆步(只装杆)" : "组合步(杆归位)")
                                + " 杆 可见=" + (rodShow0 ? "是" : "否") + " 拉出=" + inset.ToString("F2") + " 外移=" + rodOut.ToString("F2")
                                + (poke ? " ⇒ 虚线「孔口→杆近端」" : " ⇒ 虚线「杆帽→杆孔口」")
                                + "；锁扣 可见=" + (camShowAny ? "是" : "否") + " 拉出=" + camOut3.ToString("F2")
                                + " 姿态兜底=" + (ezDeg ? "是(锁扣不画)" : "否")
                                + (camOut3 > 0 ? " ⇒ 连线 1 条" : " ⇒ 不连线，拉出量为 0"));
                            if (curveLead != null && camOut3 > 0 && camShowAny)
                            {
                                Point3d camMouthW = MouthWorld(lcCam3, place, placeCam);
                                Point3d camTip = camMouthW + camAxis3 * camOut3;
                                bool camEdged;
                                camTip = LeadHwEdge(camMouthW, camTip, lcCam3.R, out camEdged);
                                if (curveLead.Lead(camMouthW, camTip)) { hr.CamLeads++; if (camEdged) hr.EdgeLeads++; }
                            }
                        }
                    }
                    else
                    {
                        // For manifest plugs the axis comes from the candidate's Ez, which
                        // FromManifest already oriented from the recorded depth.
                        int pAx = AxisIndexOf(c.Ez);
                        plugAx[pAx < 0 ? 3 : pAx]++;
                        bool across = IsPlugAcrossContact(c.Ez, pairAxSet);
                        if (across) hr.PlugAcross++;
                        Point3d mouth = P(c.O, mPlace);
                        bool onSeam = PlugOnSeamPoint(mouth, usePts);
                        if (onSeam) hr.PlugOnSeam++;

                        int plugOwnerS; StepAssembly.PanelInfo plugOwnerP, plugOtherP;
                        // The candidate frame stands in for the block transform when probing the
                        // near and far ends.
                        bool plugBoardsOk = PlugOwnerStep(allPanels, stepOfPanel, curNo,
                            place, c.WpNear, c.WpFar, out plugOwnerS, out plugOwnerP, out plugOtherP);
                        bool plugShow = preStep ? false
                            : PlugInUse(want, pairAxSet, ((plugBoardsOk && plugOwnerS <= curNo) || across || onSeam));
                        if (plugBoardsOk)
                        {
                            if (plugOwnerS > curNo) { if (plugShow) hr.PlugDeferred++; plugShow = false; }
                            else hr.PlugOwnerHit++;
                        }
                        else hr.PlugOwnerFallback++;
                        Matrix3d placeSelfM = mPlace;
                        if (plugBoardsOk && plugOwnerS <= curNo && plugOwnerP != null && placeOf != null
                            && placeOf.TryGetValue(plugOwnerP.Id, out Matrix3d plugOwnerPlaceMf))
                            placeSelfM = plugOwnerPlaceMf;
                        if (hr.SinglePanel && plugShow) { plugShow = false; hr.PlugHiddenBySingle++; }
                        HoleLibrary.LocalCyl lcP = HoleLibrary.WpWhole(c.WpDia, c.WpNear, c.WpFar);
                        // World plug direction from the candidate frame. It is then flipped toward
                        // the side of the deepest parallel minifix hole, as in the block branch.
                        Vector3d plugDir2 = AxisWorld(lcP.Axis, lcP.Center, place);
                        int plugSideM = PlugRodSide(panels, c.O, plugDir2);
                        if (plugSideM < 0) { plugDir2 = plugDir2.Negate(); hr.PlugRodFlips++; }
                        else if (plugSideM == 0) hr.PlugRodFallback++;
                        plugDirAx[AxSignIndex(plugDir2)]++;
                        hr.PlugDirCos = MinCos(hr.PlugDirCos, DirCos(plugDir2, hr.ThinOf(panels, c.O)));
                        if (plugDir2.Length < 1e-9) hr.PlugDirDeg++;
                        Vector3d plugDirM = plugDir2;
                        double plugGapM = 0;
                        if (!plugBoardsOk || !PlugMidPull(placeOf, placeSelfM, plugOwnerP, plugOtherP, plugDir2, out plugGapM, out plugDirM))
                            plugGapM = 0;
                        if (plugGapM > 0) { hr.FaceOutPlugs++; if (plugGapM > hr.PlugGapMax) hr.PlugGapMax = plugGapM; }
                        if (AddOne(tr, ms, lcP, place, placeSelfM, layer, hr, KeyPlug, KeyPlug, plugShow, 0, plugGapM, plugDirM, pick, c.Host))
                        {
                            hr.Plugs++;
                            if (plugShow) hr.ShownPlugs++;
                        }
                    }
                    // Reached by minifix and plug candidates; screws continue earlier and are
                    // counted separately.
                    hr.FromManifest++;
                }
            }

            // Histogram texts are built once after both passes, so they cover block-scanned and
            // manifest hardware together.
            hr.PlugAxisText = AxText(plugAx, true);
            hr.CamDirText = AxSignText(camDirAx);
            hr.PlugDirText = AxSignText(plugDirAx);
            return hr;
        }

        /// <summary>
        /// 读回第 no 步图上带五金标记的实体。
        /// </summary>
        public static List<HwItem> Read(Transaction tr, BlockTableRecord ms, int no, out int unknown)
        {
            // Returns the marked entities of step no whose kind is one of the three keys. Others
            // are only counted in unknown, so Apply never touches them.
            List<HwItem> r = new List<HwItem>();
            unknown = 0;
            if (tr == null || ms == null || no <= 0) return r;
            foreach (ObjectId id in ms)
            {
                if (id.IsNull) continue;
                Entity en = null;
                try { en = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                catch { continue; }
                if (en == null || en.IsErased) continue;
                // Both filters need to pass: the entity carries a hardware mark and its recorded
                // step equals no.
                if (!StepLineArt.HasHardwareMark(tr, id)) continue;
                if (StepLineArt.ReadStepNo(en) != no) continue;
                string kind = StepLineArt.ReadHardwareKind(en);
                bool known = IsKnownKind(kind);
                if (!known) { unknown++; continue; }  // 认不出是哪一样 ⇒ 这次不翻
                HwItem h = new HwItem();
                h.Id = id;
                h.Kind = kind;
                // If visibility cannot be read, the item counts as shown, so Apply hides it when
                // its kind is not wanted.
                try { h.Visible = en.Visible; }
                catch { h.Visible = true; }
                r.Add(h);
            }
            return r;
        }

        /// <summary>
        /// 按选择开关第 no 步五金的显示（不重画），回传给用户看的说明。
        /// </summary>
        public static string Apply(Transaction tr, BlockTableRecord ms, int no, string layer, IEnumerable<string> sel)
        {
            // Step numbers of 0 or below return an empty string, not the no-hardware explanation.
            if (tr == null || ms == null || no <= 0) return "";
            string selText;
            HashSet<string> want = WantSet(sel, out selText);
            // An empty selection text means all three kinds, which WantSet returns for an unset
            // selection.
            string wantText = selText.Length > 0 ? selText : "三样全要（" + string.Join("＋", AllKeys) + "）";
            int unknown;
            // Items come only from Read, so each Kind is a key already present in total and shown.
            List<HwItem> items = Read(tr, ms, no, out unknown);
            Dictionary<string, int> total = new Dictionary<string, int>();
            Dictionary<string, int> shown = new Dictionary<string, int>();
            foreach (string k in AllKeys) { total[k] = 0; shown[k] = 0; }
            int flipped = 0;
            foreach (HwItem it in items)
            {
                bool vis = want.Contains(it.Kind);
                try
                {
                    // Only items whose visibility differs from the wanted state are opened for
                    // write, so flipped counts actual changes.
                    if (it.Visible != vis)
                    {
                        Entity en = tr.GetObject(it.Id, OpenMode.ForRead) as Entity;
                        if (en != null && !en.IsErased)
                        {
                            // Read opened entities for read only, so write access must be
                            // requested before Visible can be set.
                            en.UpgradeOpen();
                            en.Visible = vis;
                            flipped++;
                        }
                    }
                }
                catch { }
                // Totals count every read item even if its flip threw and was swallowed, so shown
                // reports the wanted state, not the drawing.
                total[it.Kind]++;
                if (vis) shown[it.Kind]++;
            }
            // Only a step with no marked hardware at all, known or unknown, gets the no-hardware
            // explanation.
            if (items.Count == 0 && unknown == 0) return NoHwExplain(no, layer);

            // Example: 3 rods and 2 cams visible, selection {杆}. Two cams flip, and the summary
            // reads "杆 3/3 件显示；锁扣 0/2 件显示".
            StringBuilder sb = new StringBuilder();
            sb.Append("第 " + no.ToString() + " 步的五金显示已改成：" + wantText + "。");
            sb.Append("★ 证据 · 这一步图上共有五金 " + (items.Count + unknown).ToString() + " 件"
                + (unknown > 0 ? "，其中 " + unknown.ToString() + " 件是上一版画的、认不出是哪一样" : "") + "。");
            List<string> parts = new List<string>();
            foreach (string k in AllKeys)
            {
                if (total[k] > 0) parts.Add(k + " " + shown[k].ToString() + "/" + total[k].ToString() + " 件显示");
            }
            sb.Append("★ 结论 · 这次翻了 " + flipped.ToString() + " 件的显示开关（这一步共 " + items.Count.ToString() + " 件）："
                + (parts.Count > 0 ? string.Join("；", parts.ToArray()) : "一件都没有") + "。");
            sb.Append("★ 说明 · 三样仍然都留在图上（不显示的只是看不见），勾回去立刻出来 —— 不会重画成另一根。");
            // Unknown-kind items were skipped by Read, so they keep whatever visibility they had.
            if (unknown > 0)
            {
                sb.Append("★ 你要做的：那 " + unknown.ToString() + " 件认不出是哪一样的，这次没有动它们 —— 它们是上一版画的（那时还没记「是哪一样」）。要它们也听新设置，用同样这几块板重新生成一步，新画出来的就带记录了。");
            }
            return sb.ToString();
        }

        public static string NoHwExplain(int no, string layer)
        {
            // Fixed explanation for a step with no marked hardware, naming the step number and the
            // layer the caller passes.
            return "第 " + no.ToString() + " 步图上没有五金件 —— 没有什么可开关的。★ 证据：图层 " + layer + " 上没有「步号 = " + no.ToString() + " 且带五金标记」的实体。★ 最常见的原因：这一步是「早先的版本」生成的 —— 那时还没有五金件这个功能，所以它图上本来就不会有。想让它有：把顶部那三个勾照旧勾好，用这几块板重新生成一步，新画出来的那一步就带五金了。★ 另一种可能：这几块板上根本没有三合一 / 木塞的孔（五金是照着孔画的）。★ 注意：孔「打过」了不算没有 —— 打孔会把孔块收掉、把参数记到板上的孔清单里，插件照样认得出；认不出的只有「压根没打过孔」的板。";
        }

        private static string HwKey(string nm, Point3d o)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            return nm + "@" + Math.Round(o.X, 1).ToString("F1", ci) + "," + Math.Round(o.Y, 1).ToString("F1", ci) + "," + Math.Round(o.Z, 1).ToString("F1", ci);
        }

        private static bool DimEq(double a, double b)
        {
            // Both sizes must be above 0.01 and within 0.05 of each other, so two zeros never
            // match. Example: 8.0 and 8.04 match, while 8.0 and 8.06 do not.
            return a > 0.01 && b > 0.01 && Math.Abs(a - b) < 0.05;
        }

        private static Vector3d PerpTo(Vector3d ex, Vector3d prefer)
        {
            // Returns a unit vector perpendicular to ex, preferring the part of prefer that is
            // perpendicular to it, else the first world axis with a usable perpendicular part. The
            // zero vector comes back only when ex itself is zero.
            Vector3d n = ex;
            if (n.Length > 1e-9) n = n.GetNormal();
            if (n.Length < 1e-9) return new Vector3d(0, 0, 0);
            if (prefer.Length > 1e-9)
            {
                Vector3d p = prefer - n * prefer.DotProduct(n);
                if (p.Length > 1e-6) return p.GetNormal();
            }
            Vector3d[] axes = new Vector3d[] { Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis };
            for (int i = 0; i < axes.Length; i++)
            {
                Vector3d p = axes[i] - n * axes[i].DotProduct(n);
                if (p.Length > 1e-6) return p.GetNormal();
            }
            return new Vector3d(0, 0, 0);
        }

        public static string PtKey(Point3d o)
        {
            // An empty name makes point keys of the form "@x,y,z", comparable only with other
            // PtKey values.
            return HwKey("", o);
        }

        private static bool ShowFor(HashSet<string> want, string kind, HashSet<string> usePts, Point3d at, HwResult hr)
        {
            // A missing or empty seam-point set lets every position pass, so only the selection
            // matters. Hidden-because-unused counts only wanted kinds; the rod counters feed the
            // summary.
            bool wanted = want.Contains(kind);
            bool used = usePts == null || usePts.Count == 0 || usePts.Contains(PtKey(at));
            if (wanted && !used) hr.HidUnused++;
            if (kind == KeyRod)
            {
                if (wanted) hr.RodWantHit++;
                if (!used) hr.RodFiltered++;
            }
            return wanted && used;
        }

        private static double DirCos(Vector3d a, Vector3d b)
        {
            try
            {
                // Returns the absolute cosine between two directions, clamped to 1, so opposite
                // vectors count as aligned. −1 marks zero vectors or a failure.
                if (a.Length < 1e-9 || b.Length < 1e-9) return -1;
                double c = Math.Abs(a.GetNormal().DotProduct(b.GetNormal()));
                return c > 1 ? 1 : c;
            }
            catch { return -1; }
        }

        private static double MinCos(double cur, double v)
        {
            // Keeps the smallest valid cosine. The −1 sentinel is ignored on either side, so the
            // first real value replaces the starting −1.
            if (v < 0) return cur;
            if (cur < 0) return v;
            return Math.Min(cur, v);
        }

        private static bool PlugInUse(HashSet<string> want, HashSet<int> pairAxes, bool acrossContact)
        {
            // All three gates must pass: plugs are selected, at least one pair axis exists, and
            // the caller's placement condition is true.
            if (want == null || !want.Contains(KeyPlug)) return false;
            if (pairAxes == null || pairAxes.Count == 0) return false;
            if (!acrossContact) return false;
            return true;
        }

        private static bool PlugOwnerStep(List<StepAssembly.PanelInfo> allPanels, Dictionary<ObjectId, int> stepOf, int curNo,
            Matrix3d bm, double wpNear, double wpFar, out int ownerStep, out StepAssembly.PanelInfo ownerPanel, out StepAssembly.PanelInfo otherPanel)
        {
            ownerStep = 0;
            ownerPanel = null;
            otherPanel = null;
            // Returns false whenever boards or steps cannot be resolved, and Build then falls back
            // to the block or listing host.
            if (allPanels == null || allPanels.Count == 0) return false;
            if (stepOf == null || stepOf.Count == 0) return false;
            if (curNo <= 0) return false;
            // Probes halfway along the far depth on local +Z and halfway along the near depth on
            // −Z, one point inside each board.
            Point3d farPt = L2W(bm, 0, 0, wpFar * 0.5);
            Point3d nearPt = L2W(bm, 0, 0, -wpNear * 0.5);
            StepAssembly.PanelInfo farPan = Host(allPanels, farPt);
            StepAssembly.PanelInfo nearPan = Host(allPanels, nearPt);
            if (farPan == null || nearPan == null) return false;
            int farStep;
            if (!stepOf.TryGetValue(farPan.Id, out farStep)) return false;
            int nearStep;
            if (!stepOf.TryGetValue(nearPan.Id, out nearStep)) return false;
            // The owner is the board that arrives later. On equal steps the far-side board wins,
            // and the other board is returned for the mid-pull.
            ownerStep = Math.Max(farStep, nearStep);
            ownerPanel = farStep >= nearStep ? farPan : nearPan;
            otherPanel = farStep >= nearStep ? nearPan : farPan;
            return true;
        }

        private static bool PlugMidPull(Dictionary<ObjectId, Matrix3d> placeOf, Matrix3d placePlug, StepAssembly.PanelInfo a, StepAssembly.PanelInfo b,
            Vector3d axisPrePlace, out double mm, out Vector3d dirOut)
        {
            // dirOut starts as the given direction, so failures return it unchanged with mm 0.
            mm = 0;
            dirOut = axisPrePlace;
            if (placeOf == null || a == null || b == null) return false;
            if (axisPrePlace.Length < 1e-9) return false;
            Matrix3d placeA;
            if (!placeOf.TryGetValue(a.Id, out placeA)) return false;
            Matrix3d placeB;
            if (!placeOf.TryGetValue(b.Id, out placeB)) return false;
            // Offsets are taken relative to the plug's own placement, because the plug is already
            // drawn there.
            Vector3d offA = placeA.Translation - placePlug.Translation;
            Vector3d offB = placeB.Translation - placePlug.Translation;
            Vector3d mid = (offA + offB) * 0.5;
            Vector3d axW = PlaceDir(axisPrePlace, placePlug);
            if (axW.Length < 1e-9) return false;
            // Example: plug and board A both at the origin, board B at (0,0,40), axis +Z. The mid
            // offset is (0,0,20), so mm is 20 and the direction stays. With axis −Z, along is −20,
            // mm is still 20, and dirOut turns to +Z.
            double along = mid.DotProduct(axW.GetNormal());
            mm = Math.Abs(along);
            if (along < 0) dirOut = axisPrePlace.Negate();
            return true;
        }

        private static double BoardGapBetween(Dictionary<ObjectId, Matrix3d> placeOf, StepAssembly.PanelInfo a, StepAssembly.PanelInfo b, Vector3d axisWorld)
        {
            // −1 means the gap is unknown. Callers then keep their default pull.
            if (placeOf == null || a == null || b == null) return -1;
            if (axisWorld.Length < 1e-9) return -1;
            Matrix3d placeA;
            if (!placeOf.TryGetValue(a.Id, out placeA)) return -1;
            Matrix3d placeB;
            if (!placeOf.TryGetValue(b.Id, out placeB)) return -1;
            // Distance between the two boards' placement translations measured along the axis,
            // always non-negative.
            return Math.Abs((placeB.Translation - placeA.Translation).DotProduct(axisWorld.GetNormal()));
        }

        private static bool CbBoardsReady(List<StepAssembly.PanelInfo> allPanels, Dictionary<ObjectId, int> stepOf, int curNo, HwCand c,
            out bool ready, out StepAssembly.PanelInfo headPanel, out StepAssembly.PanelInfo segPanel)
        {
            ready = false;
            headPanel = null;
            segPanel = null;
            if (allPanels == null || allPanels.Count == 0) return false;
            if (stepOf == null || stepOf.Count == 0) return false;
            if (curNo <= 0) return false;
            // Head and segment points lie along Ez from the mouth. A zero axis or a missing inner
            // length means no decision.
            if (c == null || c.Ez.Length <= 1e-9) return false;
            Vector3d ez = c.Ez.GetNormal();
            double inner = c.Cb.InnerLen > 0.01 ? c.Cb.InnerLen : 0;
            double seg2 = c.Cb.Seg2 > 0.01 ? c.Cb.Seg2 : 0;
            if (inner <= 0.01) return false;
            // Example: inner 12 and seg2 20 put the head probe 6 mm and the segment probe 22 mm
            // along Ez from the mouth.
            Point3d headPt = new Point3d(c.O.X + ez.X * inner * 0.5, c.O.Y + ez.Y * inner * 0.5, c.O.Z + ez.Z * inner * 0.5);
            StepAssembly.PanelInfo head = Host(allPanels, headPt);
            if (head == null) return false;
            int headStep;
            if (!stepOf.TryGetValue(head.Id, out headStep)) return false;
            headPanel = head;
            // A resolved head board from a later step returns true with ready false, so the screw
            // is hidden rather than given a fallback.
            if (headStep > curNo) { ready = false; return true; }
            // Screws without a second segment need only the head board.
            if (seg2 > 0.01)
            {
                double along = inner + seg2 * 0.5;
                Point3d segPt = new Point3d(c.O.X + ez.X * along, c.O.Y + ez.Y * along, c.O.Z + ez.Z * along);
                StepAssembly.PanelInfo seg = Host(allPanels, segPt);
                if (seg == null) return false;
                int segStep;
                if (!stepOf.TryGetValue(seg.Id, out segStep)) return false;
                segPanel = seg;
                if (segStep > curNo) { ready = false; return true; }
            }
            ready = true;
            return true;
        }

        private static bool RodOwnerStep(List<StepAssembly.PanelInfo> allPanels, Dictionary<ObjectId, int> stepOf, int curNo, HwCand c,
            out int ownerStep, out StepAssembly.PanelInfo owner)
        {
            ownerStep = 0;
            owner = null;
            if (allPanels == null || allPanels.Count == 0) return false;
            if (stepOf == null || stepOf.Count == 0) return false;
            if (curNo <= 0) return false;
            if (c == null) return false;
            // A zero Ex leaves the rod direction undefined, so no owner board is sought.
            if (c.Ex.Length <= 1e-9) return false;
            Vector3d ex = c.Ex.GetNormal();
            // Build passes the install depth as rodDepth, so the probe lands inside the
            // install-side board.
            owner = RodHostOf(allPanels, ex, c.O, c.RiDep, c.Thick);
            if (owner == null) return false;
            int s;
            if (!stepOf.TryGetValue(owner.Id, out s)) { owner = null; return false; }
            ownerStep = s;
            return true;
        }

        private static StepAssembly.PanelInfo RodHostOf(List<StepAssembly.PanelInfo> panels, Vector3d ex, Point3d mouth, double rodDepth, double thick)
        {
            if (panels == null || panels.Count == 0) return null;
            if (ex.Length < 1e-9) return null;
            Vector3d n = ex.GetNormal();
            // Depth falls back to thickness, then 12 mm. The probe goes half that distance against
            // ex from the mouth and needs a panel whose thickness axis lines up with ex.
            double d = rodDepth > 0 ? rodDepth : (thick > 0 ? thick : 12);
            Point3d probe = new Point3d(mouth.X - n.X * d * 0.5, mouth.Y - n.Y * d * 0.5, mouth.Z - n.Z * d * 0.5);
            return HostInside(panels, probe, n);
        }

        private static bool CamOwnerStep(Dictionary<ObjectId, int> stepOf, int curNo, StepAssembly.PanelInfo camHost, StepAssembly.PanelInfo rodHost,
            out int ownerStep, out StepAssembly.PanelInfo owner)
        {
            ownerStep = 0;
            owner = null;
            if (stepOf == null || stepOf.Count == 0) return false;
            if (curNo <= 0) return false;
            // Both hosts must be known and differ, since a cam and rod in one board need no
            // cross-board order.
            if (camHost == null || rodHost == null) return false;
            if (camHost.Id == rodHost.Id) return false;
            int camStep;
            if (!stepOf.TryGetValue(camHost.Id, out camStep)) return false;
            int rodStep;
            if (!stepOf.TryGetValue(rodHost.Id, out rodStep)) return false;
            // Non-positive steps count as unassigned, leaving the cam to the earlier visibility
            // decision.
            if (camStep <= 0 || rodStep <= 0) return false;
            // The owner is the board that arrives later; on equal steps the cam board wins.
            owner = camStep >= rodStep ? camHost : rodHost;
            ownerStep = camStep >= rodStep ? camStep : rodStep;
            return true;
        }

        private static int PlugRodSide(List<StepAssembly.PanelInfo> panels, Point3d seam, Vector3d plugDirW)
        {
            if (panels == null || panels.Count == 0) return 0;
            if (plugDirW.Length < 1e-9) return 0;
            Vector3d dir = plugDirW.GetNormal();
            // Parallel test tolerance of 0.001 on both vectors and points, so only almost exactly
            // parallel minifix holes are considered.
            Tolerance tol = new Tolerance(0.001, 0.001);
            double bestDepth = -1;
            int side = 0;
            foreach (StepAssembly.PanelInfo pan in panels)
            {
                if (pan == null || pan.Holes == null) continue;
                foreach (HoleRec h in pan.Holes)
                {
                    if (h == null || h.Kind != HoleLibrary.HoleKind.Minifix || h.Axis.Length < 1e-9) continue;
                    Vector3d hAx = h.Axis.GetNormal();
                    if (!hAx.IsParallelTo(dir, tol)) continue;
                    // Only holes whose centre lies within 5 mm of the seam plane along the plug
                    // axis count.
                    if (Math.Abs((h.Center - seam).DotProduct(dir)) > 5) continue;
                    // The deepest matching hole decides. Result 1 means it points along the plug
                    // direction, −1 means against it, and 0 means none matched.
                    if (h.Depth > bestDepth)
                    {
                        bestDepth = h.Depth;
                        side = hAx.DotProduct(dir) > 0 ? 1 : -1;
                    }
                }
            }
            return side;
        }

        private static bool IsPlugAcrossContact(Vector3d plugAxis, HashSet<int> pairAxes)
        {
            if (pairAxes == null || pairAxes.Count == 0) return false;
            // Oblique axes give −1 and so never count as across a contact.
            int ax = AxisIndexOf(plugAxis);
            return ax >= 0 && pairAxes.Contains(ax);
        }

        private static int AxisIndexOf(Vector3d v)
        {
            if (v.Length < 1e-9) return -1;
            Vector3d n = v.GetNormal();
            // The first component reaching ParTol wins, so a unit vector matches at most one axis.
            // Example: (0, 0.99, 0.14) gives 1, while (0.7, 0.7, 0) gives −1.
            if (Math.Abs(n.X) >= ParTol) return 0;
            if (Math.Abs(n.Y) >= ParTol) return 1;
            if (Math.Abs(n.Z) >= ParTol) return 2;
            return -1;
        }

        private static int AxSignIndex(Vector3d v)
        {
            // Indices 0 to 5 are +X, −X, +Y, −Y, +Z, −Z; 6 covers zero and oblique vectors.
            // Example: (0, −1, 0) gives 3.
            if (v.Length < 1e-9) return 6;
            Vector3d n = v.GetNormal();
            if (Math.Abs(n.X) >= ParTol) return n.X > 0 ? 0 : 1;
            if (Math.Abs(n.Y) >= ParTol) return n.Y > 0 ? 2 : 3;
            if (Math.Abs(n.Z) >= ParTol) return n.Z > 0 ? 4 : 5;
            return 6;
        }

        private static string AxSignText(int[] n)
        {
            if (n == null) return "";
            StringBuilder sb = new StringBuilder();
            // Example: counts [2,0,0,1,0,0,3] print as "+X 2／-Y／斜向 3"; a count of 1 prints without
            // a number.
            for (int i = 0; i < 6; i++)
            {
                if (i >= n.Length || n[i] <= 0) continue;
                if (sb.Length > 0) sb.Append("／");
                sb.Append(AxSignName[i]);
                if (n[i] > 1) { sb.Append(" "); sb.Append(n[i]); }
            }
            if (n.Length > 6 && n[6] > 0)
            {
                if (sb.Length > 0) sb.Append("／");
                sb.Append("斜向 ");
                sb.Append(n[6]);
            }
            return sb.ToString();
        }

        private static string AxText(int[] n, bool withCount)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 3; i++)
            {
                bool has = n != null && i < n.Length && n[i] > 0;
                // Without counts, only axes with a non-zero flag print: [1,0,1] gives "X／Z". With
                // counts, all three print and the non-axis slot follows: [0,2,0,1] gives "X 0／Y
                // 2／Z 0／非轴 1".
                if (!withCount && !has) continue;
                if (sb.Length > 0) sb.Append("／");
                sb.Append(AxName[i]);
                if (withCount) { sb.Append(" "); sb.Append(n[i]); }
            }
            if (withCount && n != null && n.Length > 3 && n[3] > 0)
            {
                if (sb.Length > 0) sb.Append("／");
                sb.Append("非轴 ");
                sb.Append(n[3]);
            }
            return sb.ToString();
        }

        private static bool PlugOnSeamPoint(Point3d mouth, HashSet<string> usePts)
        {
            // Without seam points no plug counts as on a seam, which is the opposite of ShowFor,
            // where no points lets everything pass.
            if (usePts == null || usePts.Count == 0) return false;
            return usePts.Contains(PtKey(mouth));
        }

        private static Vector3d PlugAxisOfBlock(BlockReference br)
        {
            if (br == null) return new Vector3d(0, 0, 0);
            // A failure yields the zero vector, which AxisIndexOf and AxSignIndex file as
            // non-axis.
            try { return AxisWorld(Vector3d.ZAxis, Point3d.Origin, br.BlockTransform); }
            catch { return new Vector3d(0, 0, 0); }
        }

        private static Vector3d FaceNormalWorld(HoleLibrary.LocalCyl lc, Matrix3d bm)
        {
            // A zero vector signals a missing or axis-less envelope. Callers then skip pulling and
            // count it as degenerate.
            if (lc == null || lc.Axis.Length < 1e-9) return new Vector3d(0, 0, 0);
            return AxisWorld(lc.Axis, lc.Center, bm);
        }

        private static Point3d MouthWorld(HoleLibrary.LocalCyl lc, Matrix3d bm, Matrix3d place)
        {
            // The mouth is the cylinder end on the +axis side, moved into world and then into the
            // placement.
            return P((lc.Center + lc.Axis * (lc.Len / 2)).TransformBy(bm), place);
        }

        private static List<HwCand> FromManifest(List<StepAssembly.PanelInfo> panels, HwResult hr)
        {
            // Turns panel hole records into hardware candidates in three passes: minifix groups,
            // wood plugs and counterbore heads. Records are first bucketed by block name, and each
            // name parser also counts the records it accepts.
            List<HwCand> result = new List<HwCand>();
            if (panels == null || panels.Count == 0) return result;
            Dictionary<string, List<Tuple<StepAssembly.PanelInfo, HoleRec>>> mfByName = new Dictionary<string, List<Tuple<StepAssembly.PanelInfo, HoleRec>>>();
            Dictionary<string, List<Tuple<StepAssembly.PanelInfo, HoleRec>>> wpByName = new Dictionary<string, List<Tuple<StepAssembly.PanelInfo, HoleRec>>>();
            Dictionary<string, List<Tuple<StepAssembly.PanelInfo, HoleRec>>> cbByName = new Dictionary<string, List<Tuple<StepAssembly.PanelInfo, HoleRec>>>();
            foreach (StepAssembly.PanelInfo pan in panels)
            {
                if (pan == null || pan.Holes == null) continue;
                foreach (HoleRec h in pan.Holes)
                {
                    if (h == null) continue;
                    string nm = h.BlockName ?? "";
                    if (nm.Length == 0) continue;
                    double d1, d2, d3, d4, d5, d6, d7;
                    // A minifix name skips the other parsers. A wood-plug name is still tried as a
                    // counterbore, so a name matching both lands in two lists.
                    if (ShopDrawing.TryParseMinifix(nm, out d1, out d2, out d3, out d4, out d5, out d6, out d7))
                    {
                        hr.ManifestRecs++;
                        List<Tuple<StepAssembly.PanelInfo, HoleRec>> list;
                        if (!mfByName.TryGetValue(nm, out list)) { list = new List<Tuple<StepAssembly.PanelInfo, HoleRec>>(); mfByName[nm] = list; }
                        list.Add(Tuple.Create(pan, h));
                        continue;
                    }
                    double w1, w2, w3;
                    if (ShopDrawing.TryParseWoodPlug(nm, out w1, out w2, out w3))
                    {
                        hr.ManifestRecs++;
                        List<Tuple<StepAssembly.PanelInfo, HoleRec>> list;
                        if (!wpByName.TryGetValue(nm, out list)) { list = new List<Tuple<StepAssembly.PanelInfo, HoleRec>>(); wpByName[nm] = list; }
                        list.Add(Tuple.Create(pan, h));
                    }
                    double c1, c2, c3, c4, c5, c6;
                    if (ShopDrawing.TryParseCounterboreEx(nm, out c1, out c2, out c3, out c4, out c5, out c6))
                    {
                        hr.ManifestRecs++;
                        List<Tuple<StepAssembly.PanelInfo, HoleRec>> list;
                        if (!cbByName.TryGetValue(nm, out list)) { list = new List<Tuple<StepAssembly.PanelInfo, HoleRec>>(); cbByName[nm] = list; }
                        list.Add(Tuple.Create(pan, h));
                    }
                }
            }

            // 三合一：杆孔 / 安装孔按孔口位置成组，锁扣孔反推朝向。
            foreach (KeyValuePair<string, List<Tuple<StepAssembly.PanelInfo, HoleRec>>> kv in mfByName)
            {
                List<Tuple<StepAssembly.PanelInfo, HoleRec>> recs = kv.Value;
                double rodDia = 0, rodDepth = 0, lockDia = 0, lockDepth = 0, thick = 0, riDia = 0, riDep = 0;
                // Sizes come from the first record whose name parses; if none parses, every record
                // of that name counts as unposed.
                bool parsed = false;
                foreach (Tuple<StepAssembly.PanelInfo, HoleRec> t in recs)
                {
                    parsed = ShopDrawing.TryParseMinifix(t.Item2.BlockName, out rodDia, out rodDepth, out lockDia, out lockDepth, out thick, out riDia, out riDep);
                    if (parsed) break;
                }
                if (!parsed) { hr.ManifestNoPose += recs.Count; continue; }
                // Rod and install holes are told apart by diameter when the diameters differ, else
                // by depth, else not at all.
                bool diaDiffers = !DimEq(rodDia, riDia);
                bool depthDiffers = !DimEq(rodDepth, riDep);
                List<List<HoleRec>> groups = new List<List<HoleRec>>();
                List<StepAssembly.PanelInfo> groupPanels = new List<StepAssembly.PanelInfo>();
                foreach (Tuple<StepAssembly.PanelInfo, HoleRec> t in recs)
                {
                    HoleRec h = t.Item2;
                    // Cam holes are kept out of the groups and searched for separately below.
                    if (DimEq(h.OpenDia, lockDia)) continue;
                    int gi = -1;
                    for (int k = 0; k < groups.Count; k++)
                    {
                        // Records within 0.5 mm of a group's first centre join that group. The
                        // group takes the panel of its first record, and each later record adds to
                        // the dedup count.
                        if (groups[k][0].Center.DistanceTo(h.Center) <= 0.5) { gi = k; break; }
                    }
                    if (gi < 0)
                    {
                        groups.Add(new List<HoleRec>());
                        groupPanels.Add(t.Item1);
                        gi = groups.Count - 1;
                    }
                    else hr.MfDedup++;
                    groups[gi].Add(h);
                }
                for (int gi = 0; gi < groups.Count; gi++)
                {
                    List<HoleRec> grp = groups[gi];
                    HoleRec first = grp[0];
                    HwCand cand = new HwCand
                    {
                        Name = first.BlockName, IsMf = true, O = first.Center, Host = groupPanels[gi].Id, HostSet = true,
                        RodDia = rodDia, RodDepth = rodDepth, LockDia = lockDia, LockDepth = lockDepth, Thick = thick, RiDia = riDia, RiDep = riDep
                    };
                    bool exSet = false;
                    bool riFound = false;
                    Vector3d riAxis = Vector3d.ZAxis;
                    bool rodFound = false;
                    Vector3d rodAxis = Vector3d.ZAxis;
                    foreach (HoleRec h in grp)
                    {
                        // Depth matches within the larger of 0.5 mm and 8 %. Example: rodDepth 34
                        // allows 31.28 to 36.72.
                        bool depthRod = Math.Abs(h.Depth - rodDepth) <= Math.Max(0.5, rodDepth * 0.08);
                        bool depthRi = Math.Abs(h.Depth - riDep) <= Math.Max(0.5, riDep * 0.08);
                        bool isRod, isRi;
                        if (diaDiffers) { isRod = DimEq(h.OpenDia, rodDia); isRi = DimEq(h.OpenDia, riDia); }
                        else if (depthDiffers) { isRod = depthRod && !depthRi; isRi = depthRi && !depthRod; }
                        else { isRod = false; isRi = false; }
                        if (h.Axis.Length < 1e-9) continue;
                        if (isRod)
                        {
                            cand.Ex = h.Axis;
                            rodAxis = h.Axis;
                            rodFound = true;
                            exSet = true;
                            // A rod record sets Ex directly from its axis and ends the search. An
                            // install record only supplies a negated axis as a fallback.
                            break;
                        }
                        if (isRi) { riAxis = h.Axis; riFound = true; }
                    }
                    if (!exSet && riFound)
                    {
                        cand.Ex = riAxis.Negate();
                        exSet = true;
                    }

                    double bestErr = double.MaxValue;
                    Vector3d camDir = Vector3d.ZAxis;
                    Point3d camAt = Point3d.Origin;
                    // Expected distance from rod mouth to cam mouth is sqrt(rodDepth² +
                    // (thick/2)²). Example: 34 and 18 give sqrt(1237) ≈ 35.17, accepted within
                    // max(1, 5 %) ≈ 1.76.
                    double expect = Math.Sqrt(rodDepth * rodDepth + thick / 2 * (thick / 2));
                    foreach (Tuple<StepAssembly.PanelInfo, HoleRec> t in recs)
                    {
                        HoleRec h = t.Item2;
                        if (!DimEq(h.OpenDia, lockDia)) continue;
                        // Cam holes from any record of this name are considered, so the closest
                        // match may sit on another panel.
                        double err = Math.Abs(h.Center.DistanceTo(cand.O) - expect);
                        if (err < bestErr)
                        {
                            bestErr = err;
                            camAt = h.Center;
                            camDir = h.Axis.Negate();
                        }
                    }
                    if (bestErr <= Math.Max(1, expect * 0.05) && camDir.Length > 1e-9)
                    {
                        Vector3d w = camAt - cand.O;
                        double along = w.DotProduct(camDir);
                        // Ez is flipped so the cam mouth lies on its positive side; a flip is
                        // counted.
                        if (along < 0)
                        {
                            camDir = camDir.Negate();
                            along = -along;
                            hr.EzFlipped++;
                        }
                        double ezErr = Math.Abs(along - thick / 2);
                        if (ezErr > hr.SbEzErr) hr.SbEzErr = ezErr;
                        // Removing thick/2 along Ez leaves the in-plane vector from the rod mouth
                        // toward the cam. Its length needs to match rodDepth within max(1, 5 %)
                        // before it replaces Ex and sets a confirmed Ez.
                        w = new Vector3d(w.X - camDir.X * thick / 2, w.Y - camDir.Y * thick / 2, w.Z - camDir.Z * thick / 2);
                        double wLen = w.Length;
                        if (wLen > 0.01 && Math.Abs(wLen - rodDepth) <= Math.Max(1, rodDepth * 0.05))
                        {
                            cand.Ex = new Vector3d(w.X / wLen, w.Y / wLen, w.Z / wLen);
                            exSet = true;
                            cand.Ez = camDir;
                            cand.EzOk = true;
                        }
                    }
                    // Diagnostic only: flags an Ex from cam geometry that points almost opposite
                    // the rod hole's recorded axis.
                    if (cand.EzOk && rodFound && cand.Ex.Length > 1e-9 && cand.Ex.DotProduct(rodAxis) < -0.9) hr.ExVsRodMis++;
                    // A group with no rod direction from any source produces no candidate.
                    if (!exSet) continue;
                    // Counts frames whose Ex and Ez are more than about 3 degrees from
                    // perpendicular; the candidate is still kept.
                    if (cand.EzOk && Math.Abs(cand.Ex.GetNormal().DotProduct(cand.Ez.GetNormal())) > 0.05) hr.EzBad++;
                    try
                    {
                        hr.Dump.Add("  [MF] " + cand.Name + "  rd=" + rodDepth.ToString("F2") + " riD=" + riDep.ToString("F2") + " T=" + thick.ToString("F2") + " lk=" + lockDepth.ToString("F2"));
                        hr.Dump.Add("       O=(" + cand.O.X.ToString("F2") + "," + cand.O.Y.ToString("F2") + "," + cand.O.Z.ToString("F2") + ")   杆孔口");
                        hr.Dump.Add("       P=(" + camAt.X.ToString("F2") + "," + camAt.Y.ToString("F2") + "," + camAt.Z.ToString("F2") + ")   锁扣孔口   实距=" + camAt.DistanceTo(cand.O).ToString("F2") + " 理论=" + expect.ToString("F2"));
                        Vector3d exN = cand.Ex.GetNormal();
                        Vector3d ezN = cand.Ez.GetNormal();
                        hr.Dump.Add("       ex=(" + exN.X.ToString("F3") + "," + exN.Y.ToString("F3") + "," + exN.Z.ToString("F3") + ")   ez=(" + ezN.X.ToString("F3") + "," + ezN.Y.ToString("F3") + "," + ezN.Z.ToString("F3") + ")   EzOk=" + cand.EzOk.ToString());
                        hr.Dump.Add("       残差：|w|−rd=—  (P−O)·ez−T/2=" + hr.SbEzErr.ToString("F2") + "  rod·ex=" + (rodFound && cand.Ex.Length > 1e-9 ? cand.Ex.DotProduct(rodAxis).ToString("F3") : "—"));
                    }
                    catch { }
                    result.Add(cand);
                    hr.ManifestPose++;
                }
            }

            // 木塞：近端 / 远端深度不同则按实测深度定朝向。
            foreach (KeyValuePair<string, List<Tuple<StepAssembly.PanelInfo, HoleRec>>> kv in wpByName)
            {
                foreach (Tuple<StepAssembly.PanelInfo, HoleRec> t in kv.Value)
                {
                    StepAssembly.PanelInfo pan = t.Item1;
                    HoleRec h = t.Item2;
                    double dia, near, far;
                    if (!ShopDrawing.TryParseWoodPlug(h.BlockName, out dia, out near, out far)) continue;
                    HwCand cand = new HwCand { Name = h.BlockName, IsMf = false, O = h.Center, Host = pan.Id, HostSet = true, WpDia = dia, WpNear = near, WpFar = far };
                    Vector3d ax = h.Axis;
                    // When the near and far depths differ, the recorded depth shows which end the
                    // record describes. A record closer to the near depth gets the reversed axis.
                    if (near > 0.01 && far > 0.01 && Math.Abs(near - far) > 0.01)
                    {
                        bool atNear = Math.Abs(h.Depth - near) < Math.Abs(h.Depth - far);
                        cand.Ez = atNear ? ax.Negate() : ax;
                    }
                    else cand.Ez = ax;
                    if (cand.Ez.Length > 1e-9) cand.EzOk = true;
                    Vector3d ez = cand.Ez.Length > 1e-9 ? cand.Ez.GetNormal() : Vector3d.ZAxis;
                    // Ex is the up vector with its Ez component removed. Up is world Z unless Ez
                    // is within about 26 degrees of Z, then world Y. Example: Ez (0,0,1) uses Y
                    // and gives Ex (0,1,0).
                    Vector3d up = Math.Abs(ez.Z) < ThickAxisCosMin ? Vector3d.ZAxis : Vector3d.YAxis;
                    Vector3d ex = up - ez * up.DotProduct(ez);
                    cand.Ex = ex.Length > 1e-9 ? ex.GetNormal() : Vector3d.XAxis;
                    result.Add(cand);
                    hr.ManifestPose++;
                }
            }

            // 沉孔螺丝：只认沉头那一孔，同位置去重。
            foreach (KeyValuePair<string, List<Tuple<StepAssembly.PanelInfo, HoleRec>>> kv in cbByName)
            {
                List<Tuple<StepAssembly.PanelInfo, HoleRec>> recs = kv.Value;
                double largeDia = 0, cbDepth = 0, smallDia = 0, innerLen = 0, seg2 = 0, cbRest = 0;
                bool parsed = false;
                foreach (Tuple<StepAssembly.PanelInfo, HoleRec> t in recs)
                {
                    parsed = ShopDrawing.TryParseCounterboreEx(t.Item2.BlockName, out largeDia, out cbDepth, out smallDia, out innerLen, out seg2, out cbRest);
                    if (parsed) break;
                }
                // A counterbore name without usable large and small diameters counts all its
                // records as unposed.
                if (!parsed || largeDia <= 0.01 || smallDia <= 0.01) { hr.CbNoPose += recs.Count; continue; }
                List<Point3d> seen = new List<Point3d>();
                foreach (Tuple<StepAssembly.PanelInfo, HoleRec> t in recs)
                {
                    StepAssembly.PanelInfo pan = t.Item1;
                    HoleRec h = t.Item2;
                    // Only the head hole becomes a screw. When the large and small diameters
                    // match, depth decides: a record nearer the counterbore depth than the inner
                    // length is the head.
                    bool isHead = DimEq(h.OpenDia, largeDia);
                    if (isHead && DimEq(largeDia, smallDia))
                        isHead = Math.Abs(h.Depth - cbDepth) < Math.Abs(h.Depth - innerLen);
                    if (!isHead) continue;
                    if (h.Axis.Length < 1e-9) { hr.CbNoPose++; continue; }
                    hr.CbHoles++;
                    bool dup = false;
                    foreach (Point3d s in seen)
                    {
                        // Head records within 0.5 mm of one already taken under the same name are
                        // duplicates from another panel's list.
                        if (s.DistanceTo(h.Center) <= 0.5) { dup = true; break; }
                    }
                    if (dup) continue;
                    seen.Add(h.Center);
                    HwCand cand = new HwCand
                    {
                        Name = h.BlockName, IsMf = false, IsCb = true, O = h.Center, Host = pan.Id, HostSet = true,
                        Ez = h.Axis.GetNormal(), EzOk = true,
                        Cb = new HwShape.CbDims { LargeDia = largeDia, CbDepth = cbDepth, SmallDia = smallDia, InnerLen = innerLen, Seg2 = seg2 }
                    };
                    Vector3d ez = cand.Ez;
                    Vector3d up = Math.Abs(ez.Z) < ThickAxisCosMin ? Vector3d.ZAxis : Vector3d.YAxis;
                    Vector3d ex = up - ez * up.DotProduct(ez);
                    cand.Ex = ex.Length > 1e-9 ? ex.GetNormal() : Vector3d.XAxis;
                    result.Add(cand);
                    hr.ManifestPose++;
                }
            }
            return result;
        }

        private static bool IsKnownKind(string kind)
        {
            // Null, empty and any other string are unknown, so marks from older drawings without a
            // kind are excluded.
            if (string.IsNullOrEmpty(kind)) return false;
            foreach (string k in AllKeys) if (k == kind) return true;
            return false;
        }

        private static int ThinAxis(StepAssembly.PanelInfo pan)
        {
            // Null panels and zero normals default to Z. Because PanelThinNormal returns pure
            // axes, the 0.5 threshold just maps them to indices.
            if (pan == null) return 2;
            Vector3d n = PanelThinNormal(pan);
            if (n.Length < 1e-9) return 2;
            if (Math.Abs(n.X) >= 0.5) return 0;
            if (Math.Abs(n.Y) >= 0.5) return 1;
            return 2;
        }

        private static void EarlierInstKeys(Transaction tr, BlockTableRecord ms, int curNo, out HashSet<string> rodKeys, out HashSet<string> camKeys)
        {
            // Fresh sets are returned even on errors. Any exception ends the scan silently with
            // the keys collected so far.
            rodKeys = new HashSet<string>();
            camKeys = new HashSet<string>();
            if (tr == null || ms == null) return;
            try
            {
                foreach (ObjectId id in ms)
                {
                    if (id.IsNull) continue;
                    Entity en = null;
                    try { en = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                    catch { continue; }
                    if (en == null || en.IsErased) continue;
                    int no = StepLineArt.ReadStepNo(en);
                    // Only steps 1 to curNo−1 count, and pre-flat entities are skipped.
                    if (no <= 0 || no >= curNo || StepLineArt.IsPreFlat(en)) continue;
                    List<StepLineArt.InstPt> pts = StepLineArt.ReadInstPts(en);
                    if (pts.Count == 0) continue;
                    foreach (StepLineArt.InstPt ip in pts)
                    {
                        if (ip == null) continue;
                        if (ip.Kind == 1) rodKeys.Add(PtKey(ip.P));
                        else if (ip.Kind == 2) camKeys.Add(PtKey(ip.P));
                    }
                }
            }
            catch { }
        }

        private static List<Point3d> EarlierHwPts(Transaction tr, BlockTableRecord ms, int curNo)
        {
            // Collects the bounding-box centres of entities that carry a hardware kind on earlier
            // steps. An entity whose extents throw ends the whole scan, keeping the points
            // gathered so far.
            List<Point3d> r = new List<Point3d>();
            if (tr == null || ms == null) return r;
            try
            {
                foreach (ObjectId id in ms)
                {
                    if (id.IsNull) continue;
                    Entity en = null;
                    try { en = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                    catch { continue; }
                    if (en == null || en.IsErased) continue;
                    int no = StepLineArt.ReadStepNo(en);
                    if (no <= 0 || no >= curNo || StepLineArt.IsPreFlat(en) || string.IsNullOrEmpty(StepLineArt.ReadHardwareKind(en))) continue;
                    Extents3d ext = en.GeometricExtents;
                    r.Add(new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2, (ext.MinPoint.Z + ext.MaxPoint.Z) / 2));
                }
            }
            catch { }
            return r;
        }

        private static double CamMouthGap(Point3d blockOrigin, double rodDepth, double thick, HoleLibrary.LocalCyl lcCam, Matrix3d bm, Matrix3d place)
        {
            try
            {
                // Axis directions come from transforming unit points and normalising, so block
                // scaling does not change the expected offsets.
                Point3d o = Point3d.Origin.TransformBy(bm);
                Point3d xPt = (Point3d.Origin + Vector3d.XAxis).TransformBy(bm);
                Point3d zPt = (Point3d.Origin + Vector3d.ZAxis).TransformBy(bm);
                Vector3d xDir = xPt - o;
                Vector3d zDir = zPt - o;
                if (xDir.Length > 1e-9) xDir = xDir.GetNormal();
                if (zDir.Length > 1e-9) zDir = zDir.GetNormal();
                if (xDir.Length < 1e-9 || zDir.Length < 1e-9) return -1;
                // The expected cam mouth is built from blockOrigin, which is already in world
                // space. The gap is purely a diagnostic value; −1 means a direction collapsed.
                Point3d expect = blockOrigin + xDir * rodDepth + zDir * (thick / 2);
                // The expected mouth is rodDepth along block X and thick/2 along block Z from the
                // origin. It is compared with the cam cylinder's +axis end after the same
                // placement.
                expect = expect.TransformBy(place);
                Point3d mouth = (lcCam.Center + lcCam.Axis * (lcCam.Len / 2)).TransformBy(bm);
                mouth = mouth.TransformBy(place);
                return expect.DistanceTo(mouth);
            }
            catch { return -1; }
        }

        private static bool RodInstalledAt(List<Point3d> earlierPts, Point3d holePos, out double hitDist)
        {
            hitDist = -1;
            if (earlierPts == null || earlierPts.Count == 0) return false;
            // The nearest earlier hardware centre within 30 mm counts as an installation here.
            // hitDist stays −1 otherwise.
            double best = double.MaxValue;
            for (int i = 0; i < earlierPts.Count; i++)
            {
                double d = earlierPts[i].DistanceTo(holePos);
                if (d < best) best = d;
            }
            if (best <= 30)
            {
                hitDist = best;
                return true;
            }
            return false;
        }

        private static Vector3d PanelThinNormal(StepAssembly.PanelInfo pan)
        {
            try
            {
                if (pan == null) return new Vector3d(0, 0, 0);
                double sx = pan.Size(0);
                double sy = pan.Size(1);
                double sz = pan.Size(2);
                // The smallest box extent is the thickness; ties prefer X, then Y. Example: sizes
                // 600, 18, 400 give Y.
                int thin = (sx <= sy && sx <= sz) ? 0 : (sy <= sz ? 1 : 2);
                return thin == 0 ? Vector3d.XAxis : (thin == 1 ? Vector3d.YAxis : Vector3d.ZAxis);
            }
            catch { return new Vector3d(0, 0, 0); }
        }

        private static bool IsFaceRodByBlock(BlockReference br, Vector3d faceAxis)
        {
            if (br == null) return false;
            try
            {
                // The block's local Z is compared with the face axis. A failure or zero axis means
                // not a face rod.
                Vector3d ax = AxisWorld(Vector3d.ZAxis, Point3d.Origin, br.BlockTransform);
                if (ax.Length < 1e-9) return false;
                return IsFace(ax.GetNormal(), faceAxis);
            }
            catch { return false; }
        }

        private static bool IsFaceRodByManifest(Vector3d camFaceNormal, Vector3d faceAxis)
        {
            if (camFaceNormal.Length < 1e-9) return false;
            return IsFace(camFaceNormal.GetNormal(), faceAxis);
        }

        private static bool IsFace(Vector3d a, Vector3d b)
        {
            // Absolute cosine, so both facing directions count.
            try { return Math.Abs(a.DotProduct(b)) >= ParTol; }
            catch { return false; }
        }

        private static Point3d RodNearEnd(HoleLibrary.LocalCyl lc, Matrix3d bm, Matrix3d place, double shiftMm)
        {
            Point3d near, far;
            RodEnds(lc, bm, place, shiftMm, out near, out far);
            return near;
        }

        private static Point3d RodCapEnd(HoleLibrary.LocalCyl lc, Matrix3d bm, Matrix3d place, double shiftMm)
        {
            Point3d near, far;
            RodEnds(lc, bm, place, shiftMm, out near, out far);
            return far;
        }

        private static void RodEnds(HoleLibrary.LocalCyl lc, Matrix3d bm, Matrix3d place, double shiftMm, out Point3d near, out Point3d far)
        {
            // The two cylinder ends go into world space, then placement. Both move by shiftMm in
            // the direction from end A to end B.
            Point3d endA = (lc.Center - lc.Axis * (lc.Len / 2)).TransformBy(bm);
            Point3d endB = (lc.Center + lc.Axis * (lc.Len / 2)).TransformBy(bm);
            Point3d a = P(endA, place);
            Point3d b = P(endB, place);
            Vector3d ab = b - a;
            // Coincident ends fall back to +X so the shift still has a direction.
            Vector3d dir = ab.Length > 1e-9 ? ab.GetNormal() : new Vector3d(1, 0, 0);
            Point3d a2 = a + dir * shiftMm;
            Point3d b2 = b + dir * shiftMm;
            Point3d origin = P(Point3d.Origin.TransformBy(bm), place);
            // The near end is the one closer to the placed block origin. Example: ends at x=0 and
            // 40, origin at 0, shift 5 give near 5 and far 45.
            if (origin.DistanceTo(a2) <= origin.DistanceTo(b2))
            {
                near = a2;
                far = b2;
                return;
            }
            near = b2;
            far = a2;
        }

        private static Point3d LeadHwEdge(Point3d fixedEnd, Point3d hwEnd, double hwR, out bool moved)
        {
            moved = false;
            Vector3d v = hwEnd - fixedEnd;
            double len = v.Length;
            if (len < 1e-9) return hwEnd;
            // The pull-back is the radius plus LeadHwGapMm, capped at half the leader. Example:
            // length 30 and radius 4 end 24 from the fixed end; length 8 and radius 4 end at 4.
            double back = (hwR > 0 ? hwR : 0) + LeadHwGapMm;
            double half = len * 0.5;
            if (back > half) back = half;
            if (back < 1e-9) return hwEnd;
            // Leaders too short to pull back keep their end, and moved stays false.
            if (len - back <= 1e-9) return hwEnd;
            moved = true;
            return fixedEnd + v.GetNormal() * (len - back);
        }

        private static string BlockNameOf(Transaction tr, BlockReference br)
        {
            try
            {
                // Any failure returns an empty name, which IsHoleBlock is expected to reject.
                BlockTableRecord btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                return btr != null ? (btr.Name ?? "") : "";
            }
            catch { return ""; }
        }

        private static Point3d L2W(Matrix3d bm, double x, double y, double z)
        {
            return new Point3d(x, y, z).TransformBy(bm);
        }

        private static bool InPanel(StepAssembly.PanelInfo pan, Point3d p, double tol)
        {
            if (pan == null) return false;
            // Bounds are inclusive after widening each side by tol.
            if (p.X < pan.Min.X - tol || p.X > pan.Max.X + tol) return false;
            if (p.Y < pan.Min.Y - tol || p.Y > pan.Max.Y + tol) return false;
            if (p.Z < pan.Min.Z - tol || p.Z > pan.Max.Z + tol) return false;
            return true;
        }

        private static Point3d PanelCenter(StepAssembly.PanelInfo pan)
        {
            return new Point3d((pan.Min.X + pan.Max.X) * 0.5, (pan.Min.Y + pan.Max.Y) * 0.5, (pan.Min.Z + pan.Max.Z) * 0.5);
        }

        private static Point3d P(Point3d pt, Matrix3d m)
        {
            return pt.TransformBy(m);
        }

        private static Matrix3d PlaceOfPanel(Dictionary<ObjectId, Matrix3d> placeOf, ObjectId id)
        {
            // A missing dictionary or entry yields identity, so hardware stays where the block
            // puts it.
            if (placeOf == null) return Matrix3d.Identity;
            Matrix3d m;
            if (placeOf.TryGetValue(id, out m)) return m;
            return Matrix3d.Identity;
        }

        internal static Vector3d TransOf(Matrix3d m)
        {
            try
            {
                // Translation read as the image of the origin; failures give the zero vector.
                Point3d o = Point3d.Origin.TransformBy(m);
                return new Vector3d(o.X, o.Y, o.Z);
            }
            catch { return new Vector3d(0, 0, 0); }
        }

        public static void ProbeOwnRodAxis(Transaction tr, BlockTableRecord ms, List<StepAssembly.PanelInfo> panels,
            out Dictionary<ObjectId, Vector3d> axisOf, out Dictionary<ObjectId, int> countOf, out int seenMf, out int fallbackHit)
        {
            // Sums the block X axes of minifix blocks per host panel and counts them in countOf,
            // so a caller can average the rod direction. seenMf counts blocks that reached a host;
            // fallbackHit counts those placed by the nearest-panel fallback.
            axisOf = new Dictionary<ObjectId, Vector3d>();
            countOf = new Dictionary<ObjectId, int>();
            seenMf = 0;
            fallbackHit = 0;
            if (tr == null || ms == null || panels == null || panels.Count == 0) return;
            try
            {
                foreach (ObjectId id in ms)
                {
                    if (id.IsNull) continue;
                    BlockReference br = null;
                    try { br = tr.GetObject(id, OpenMode.ForRead) as BlockReference; }
                    catch { continue; }
                    if (br == null || br.IsErased) continue;
                    string nm = BlockNameOf(tr, br);
                    double rodDia, rodDepth, lockDia, lockDepth, thick, riDia, riDep;
                    if (!HoleLibrary.IsHoleBlock(nm)) continue;
                    if (!ShopDrawing.TryParseMinifix(nm, out rodDia, out rodDepth, out lockDia, out lockDepth, out thick, out riDia, out riDep)) continue;
                    if (!NearAnyPanel(panels, br.Position, PreScanReachMm)) continue;
                    Matrix3d bm;
                    try { bm = br.BlockTransform; }
                    catch { continue; }
                    Vector3d axL = new Vector3d(0, 0, 1);
                    try { axL = bm.CoordinateSystem3d.Xaxis; } catch { }
                    // Host search order here is rod end first, then install end, both requiring a
                    // face within FaceOnTolMm, then the nearest aligned panel.
                    StepAssembly.PanelInfo host = HostOnFace(panels, L2W(bm, rodDepth * 0.5, 0, 0), axL);
                    if (host == null) host = HostOnFace(panels, L2W(bm, -riDep * 0.5, 0, 0), axL);
                    if (host == null)
                    {
                        double dist;
                        host = NearestPanel(panels, br.Position, PreScanReachMm, true, axL, out dist);
                        if (host != null) fallbackHit++;
                    }
                    if (host == null) continue;
                    Vector3d x = bm.CoordinateSystem3d.Xaxis;
                    if (x.Length <= 1e-9) continue;
                    x = x.GetNormal();
                    seenMf++;
                    Vector3d sum;
                    if (!axisOf.TryGetValue(host.Id, out sum)) sum = new Vector3d(0, 0, 0);
                    // Axes are summed as unit vectors, so opposite rods on one panel cancel out.
                    axisOf[host.Id] = sum + x;
                    int cnt;
                    if (!countOf.TryGetValue(host.Id, out cnt)) cnt = 0;
                    countOf[host.Id] = cnt + 1;
                }
            }
            catch { }
        }

        private static StepAssembly.PanelInfo Host(List<StepAssembly.PanelInfo> panels, Point3d p)
        {
            if (panels == null) return null;
            foreach (StepAssembly.PanelInfo pan in panels)
            {
                // The first containing panel in list order wins, with no axis test. Overlapping
                // boxes resolve by list order.
                if (pan != null && InPanel(pan, p, Tol)) return pan;
            }
            return null;
        }

        private static int ThickAxis(StepAssembly.PanelInfo pan)
        {
            // Same smallest-extent rule as PanelThinNormal, returned as an index. There is no null
            // guard, so callers check the panel first.
            double sx = pan.Size(0);
            double sy = pan.Size(1);
            double sz = pan.Size(2);
            if (sx <= sy && sx <= sz) return 0;
            if (sy <= sz) return 1;
            return 2;
        }

        private static bool AxisIsThick(StepAssembly.PanelInfo pan, Vector3d ax)
        {
            if (pan == null) return false;
            if (ax.Length <= 1e-9) return false;
            Vector3d n = ax.GetNormal();
            int thick = ThickAxis(pan);
            double c = thick == 0 ? Math.Abs(n.X) : (thick == 1 ? Math.Abs(n.Y) : Math.Abs(n.Z));
            // Example: a thickness axis of Y and ax (0.3, 0.95, 0) gives |0.95| ≥ 0.9, so the axis
            // is thick.
            return c >= ThickAxisCosMin;
        }

        private static StepAssembly.PanelInfo HostOnFace(List<StepAssembly.PanelInfo> panels, Point3d p, Vector3d ax)
        {
            double faceDist;
            bool notOnFace;
            return HostOnFace(panels, p, ax, out faceDist, out notOnFace);
        }

        private static StepAssembly.PanelInfo HostInside(List<StepAssembly.PanelInfo> panels, Point3d p, Vector3d ax)
        {
            if (panels == null) return null;
            StepAssembly.PanelInfo best = null;
            double bestDist = double.MinValue;
            foreach (StepAssembly.PanelInfo pan in panels)
            {
                if (pan == null || !InPanel(pan, p, Tol) || !AxisIsThick(pan, ax)) continue;
                double d = FacePlaneDist(pan, p);
                // Prefers the panel where the point sits deepest from its nearer face, but a later
                // panel needs to beat the current best by more than 1 mm. Example: depths 5 and
                // then 5.8 keep the first; 6.5 takes the second.
                if (d > bestDist + 1) { bestDist = d; best = pan; }
                else if (best == null) { bestDist = d; best = pan; }
            }
            return best;
        }

        private static StepAssembly.PanelInfo HostOnFace(List<StepAssembly.PanelInfo> panels, Point3d p, Vector3d ax, out double faceDist, out bool notOnFace)
        {
            faceDist = double.MaxValue;
            notOnFace = false;
            if (panels == null) return null;
            StepAssembly.PanelInfo best = null;
            double bestDist = double.MaxValue;
            foreach (StepAssembly.PanelInfo pan in panels)
            {
                if (pan == null || !InPanel(pan, p, Tol) || !AxisIsThick(pan, ax)) continue;
                double d = FacePlaneDist(pan, p);
                // Picks the containing aligned panel whose nearer face is closest, then rejects it
                // beyond FaceOnTolMm and reports notOnFace.
                if (d < bestDist) { bestDist = d; best = pan; }
            }
            if (best == null) return null;
            faceDist = bestDist;
            if (bestDist > FaceOnTolMm)
            {
                notOnFace = true;
                return null;
            }
            return best;
        }

        private static double FacePlaneDist(StepAssembly.PanelInfo pan, Point3d p)
        {
            if (pan == null) return double.MaxValue;
            // Distance to the nearer of the two faces along the thickness axis only; other axes
            // are ignored.
            int thick = ThickAxis(pan);
            double lo = thick == 0 ? pan.Min.X : (thick == 1 ? pan.Min.Y : pan.Min.Z);
            double hi = thick == 0 ? pan.Max.X : (thick == 1 ? pan.Max.Y : pan.Max.Z);
            double v = thick == 0 ? p.X : (thick == 1 ? p.Y : p.Z);
            double dLo = Math.Abs(v - lo);
            double dHi = Math.Abs(v - hi);
            return dLo < dHi ? dLo : dHi;
        }

        private static double OutsideDist(StepAssembly.PanelInfo pan, Point3d p)
        {
            if (pan == null) return double.MaxValue;
            // Euclidean distance from the point to the box, 0 anywhere inside or on it.
            double dx = 0, dy = 0, dz = 0;
            if (p.X < pan.Min.X) dx = pan.Min.X - p.X;
            else if (p.X > pan.Max.X) dx = p.X - pan.Max.X;
            if (p.Y < pan.Min.Y) dy = pan.Min.Y - p.Y;
            else if (p.Y > pan.Max.Y) dy = p.Y - pan.Max.Y;
            if (p.Z < pan.Min.Z) dz = pan.Min.Z - p.Z;
            else if (p.Z > pan.Max.Z) dz = p.Z - pan.Max.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static bool NearAnyPanel(List<StepAssembly.PanelInfo> panels, Point3d p, double reach)
        {
            if (panels == null) return false;
            foreach (StepAssembly.PanelInfo pan in panels)
            {
                if (pan != null && OutsideDist(pan, p) <= reach) return true;
            }
            return false;
        }

        private static StepAssembly.PanelInfo NearestPanel(List<StepAssembly.PanelInfo> panels, Point3d p, double reach, out double outDist)
        {
            return NearestPanel(panels, p, reach, false, new Vector3d(0, 0, 0), out outDist);
        }

        private static StepAssembly.PanelInfo NearestPanel(List<StepAssembly.PanelInfo> panels, Point3d p, double reach, bool byAxis, Vector3d ax, out double outDist)
        {
            outDist = -1;
            if (panels == null) return null;
            StepAssembly.PanelInfo best = null;
            double bestCenter = double.MaxValue;
            double bestOut = -1;
            foreach (StepAssembly.PanelInfo pan in panels)
            {
                if (pan == null) continue;
                double centerDist, outside;
                try
                {
                    outside = OutsideDist(pan, p);
                    // Only panels within reach, and aligned ones when byAxis is set, compete. The
                    // nearest box centre wins, and outDist reports that panel's outside distance,
                    // −1 when none qualified.
                    if (outside > reach) continue;
                    if (byAxis && !AxisIsThick(pan, ax)) continue;
                    centerDist = PanelCenter(pan).DistanceTo(p);
                }
                catch { continue; }
                if (centerDist < bestCenter)
                {
                    bestCenter = centerDist;
                    best = pan;
                    bestOut = outside;
                }
            }
            if (best != null) outDist = bestOut;
            return best;
        }

        private static StepAssembly.PanelInfo HostOfCam(List<StepAssembly.PanelInfo> panels, Matrix3d bm, double rodDepth, double thick, double lockDepth)
        {
            if (panels == null || panels.Count == 0) return null;
            if (rodDepth <= 1e-9) return null;
            // Cam probe in block space: rodDepth along X and thick/2 − lockDepth/2 along Z, the
            // middle of the cam hole.
            Point3d camPt = L2W(bm, rodDepth, 0, thick * 0.5 - lockDepth * 0.5);
            // A strict pass with no slack comes first, then 1 mm. In each pass the containing
            // panel with the nearest centre wins.
            foreach (double tol in new double[] { 0, 1 })
            {
                StepAssembly.PanelInfo best = null;
                double bestDist = double.MaxValue;
                foreach (StepAssembly.PanelInfo pan in panels)
                {
                    if (!InPanel(pan, camPt, tol)) continue;
                    double d = PanelCenter(pan).DistanceTo(camPt);
                    if (d < bestDist) { bestDist = d; best = pan; }
                }
                if (best != null) return best;
            }
            return null;
        }

        private static Vector3d AxisWorld(Vector3d axis, Point3d o, Matrix3d bm)
        {
            if (axis.Length < 1e-9) return new Vector3d(0, 0, 0);
            try
            {
                Point3d ow = o.TransformBy(bm);
                // The direction is the difference of the transformed points o and o+axis,
                // normalised. Non-uniform transforms are therefore handled properly, and zero or
                // failed results come back as the zero vector.
                Vector3d v = (o + axis).TransformBy(bm) - ow;
                return v.Length > 1e-9 ? v.GetNormal() : new Vector3d(0, 0, 0);
            }
            catch { return new Vector3d(0, 0, 0); }
        }

        private static Vector3d PlaceDir(Vector3d worldDir, Matrix3d place)
        {
            if (worldDir.Length < 1e-9) return worldDir;
            try
            {
                // Vector transformation drops translation, so only the placement's rotation
                // applies. A zero result or a failure returns the input direction.
                Vector3d v = worldDir.TransformBy(place);
                return v.Length > 1e-9 ? v.GetNormal() : worldDir;
            }
            catch { return worldDir; }
        }

        private static Entity MakePart(Transaction tr, BlockTableRecord ms, HoleLibrary.LocalCyl lc, HwResult hr, string what, string kind,
            HwPartLibrary.Pick pick, out double seatMm, string pickRole = null)
        {
            // NaN seat means no shoulder value, which AddPiece reads as no shoulder anchoring.
            seatMm = double.NaN;
            string role = string.IsNullOrEmpty(pickRole) ? kind : pickRole;
            // A role-specific pick overrides the kind. Without a code the piece is drawn as a
            // plain cylinder.
            string code = pick != null ? pick.Get(role) : null;
            if (!string.IsNullOrEmpty(code))
            {
                HwPartLibrary.Part part = HwPartLibrary.ByCode(code);
                if (part == null)
                {
                    hr.PartMiss++;
                    hr.Notes.Add("有一处" + what + "找不到款「" + code + "」（款清单里没有这个编码）—— 这件按圆柱示意。");
                }
                else
                {
                    string err;
                    string blockName = HwPartLibrary.EnsureBlock(ms.Database, tr, part, out err);
                    seatMm = HwPartLibrary.SeatForPart(part, blockName);
                    // SeatNoted keys keep each block's base note to a single entry per run.
                    if (!string.IsNullOrEmpty(blockName) && hr.SeatNoted.Add("baseSeat:" + blockName))
                    {
                        string note = HwPartLibrary.BaseNoteOf(blockName, part);
                        if (!string.IsNullOrEmpty(note)) hr.Notes.Add(note);
                    }
                    ObjectId blockId = string.IsNullOrEmpty(blockName) ? ObjectId.Null : HwPartLibrary.FindBlockId(ms.Database, tr, blockName);
                    if (blockId != ObjectId.Null)
                    {
                        hr.ByPart++;
                        // The reference is created at the origin with no transform. AddPiece later
                        // applies rotation, seating, block transform and placement on top.
                        BlockReference partRef = new BlockReference(Point3d.Origin, blockId);
                        string autoPose = "";
                        try
                        {
                            int entCount = HwPartLibrary.CountEnts(tr, blockId);
                            autoPose = HwPartLibrary.AutoAxisPose(HwPartLibrary.BoxOf(partRef), entCount);
                            if (entCount > 1) hr.PartMultiEnt++;
                        }
                        catch { }
                        // Auto pose straightens parts whose long axis is not Z. The part's
                        // configured pose is applied after it, so the order matters.
                        if (!string.IsNullOrEmpty(autoPose))
                        {
                            partRef.TransformBy(HwPartLibrary.PoseMatrix(autoPose));
                            hr.AxisFixed++;
                        }
                        Matrix3d pose = HwPartLibrary.PoseMatrix(HwPartLibrary.PoseOf(part));
                        if (!pose.IsEqualTo(Matrix3d.Identity))
                        {
                            partRef.TransformBy(pose);
                            hr.PoseFixed++;
                        }
                        // Warns when auto pose and a shoulder seat are both active, because the
                        // seat value was measured before rotation.
                        if (!string.IsNullOrEmpty(autoPose) && !double.IsNaN(seatMm))
                        {
                            hr.SeatAxisRisk++;
                            hr.Notes.Add("款「" + code + "」长轴不在 Z（已自动归轴 " + autoPose + "）—— 归轴会把「贴板面/肩面」的朝向一起转走，锚定可能失准。★ 建议把这款 dwg 的长轴直接摆到 +Z 再存。");
                        }
                        return partRef;
                    }
                    hr.PartFallback++;
                    hr.Notes.Add("有一处" + what + "取款失败，这件按圆柱示意：" + err);
                }
            }
            hr.ByCyl++;
            // Fallback solid: a cylinder of length Len and radius R centred on the origin along Z.
            // AddPiece rotates it when the envelope axis is not Z.
            Solid3d cyl = new Solid3d();
            cyl.CreateFrustum(lc.Len, lc.R, lc.R, lc.R);
            return cyl;
        }

        private static void MarkOldHw(HwResult hr)
        {
            if (hr == null || hr.Made == null || hr.Made.Count == 0) return;
            // Marks the most recent entity in Made; an empty list is left alone.
            try { StepLineArt.WriteHwOld(hr.Made[hr.Made.Count - 1], true); }
            catch { }
        }

        private static bool AddOne(Transaction tr, BlockTableRecord ms, HoleLibrary.LocalCyl lc, Matrix3d bm, Matrix3d place, string layer, HwResult hr,
            string what, string kind, bool show, double pullMm, double outMm = 0, Vector3d? outDir = null, HwPartLibrary.Pick pick = null,
            ObjectId hostId = default(ObjectId))
        {
            // Single-piece wrapper with no pick role and no head seating.
            return AddPiece(tr, ms, lc, bm, place, layer, hr, what, kind, show, pullMm, outMm, outDir, pick, hostId, null, false);
        }

        private static string CbPickRole(HwPartLibrary.Pick pick)
        {
            if (pick == null) return null;
            foreach (string role in CbPickRoles)
            {
                try
                {
                    if (!string.IsNullOrEmpty(pick.Get(role))) return role;
                }
                catch { }
            }
            return null;
        }

        private static int AddSet(Transaction tr, BlockTableRecord ms, List<HoleLibrary.LocalCyl> pieces, Matrix3d bm, Matrix3d place, string layer, HwResult hr,
            string what, string kind, bool show, double pullMm, HwPartLibrary.Pick pick, ObjectId hostId, string pickRole = null, bool seatByHead = false)
        {
            // Library parts apply only to one-piece sets. Multi-piece sets draw plain cylinders
            // and count a skipped pick, since one part cannot stand for several pieces.
            int placed = 0;
            if (pieces == null || pieces.Count == 0) return 0;
            string role = string.IsNullOrEmpty(pickRole) ? kind : pickRole;
            bool single = pieces.Count == 1;
            if (!single && pick != null && !string.IsNullOrEmpty(pick.Get(role))) hr.CbPickSkipped++;
            foreach (HoleLibrary.LocalCyl piece in pieces)
            {
                if (AddPiece(tr, ms, piece, bm, place, layer, hr, what, kind, show, pullMm, 0, null, single ? pick : null, hostId, role, seatByHead))
                    placed++;
            }
            return placed;
        }

        private static string PickCodeOf(HwPartLibrary.Pick pick, string pickRole, string kind)
        {
            if (pick == null) return null;
            string role = string.IsNullOrEmpty(pickRole) ? kind : pickRole;
            // A throwing pick lookup is treated as no code.
            try { return pick.Get(role); }
            catch { return null; }
        }

        private static void NoteSeat(Transaction tr, HwResult hr, string what, HwPartLibrary.Pick pick, string pickRole, string kind,
            HoleLibrary.LocalCyl lc, HwPartLibrary.PartBox bx, BlockReference brk)
        {
            string code = PickCodeOf(pick, pickRole, kind);
            string label = string.IsNullOrEmpty(code) ? what : code;
            // One seating note per part code, or per label when no code exists, for each run.
            if (!hr.SeatNoted.Add("seat:" + label)) return;
            double partLen = bx.SizeZ;
            double holeLen = lc.Len;
            // Compares part length along Z with hole length. Example: part 40 and hole 38 give 2.0
            // mm poking out; a difference within 0.5 counts as flush.
            double diff = partLen - holeLen;
            string note = "平齐对账 · 款「" + label + "」实测轴向长 " + partLen.ToString("F1") + "mm（包围盒 " + bx.SizeText() + "）；本处孔包络 " + holeLen.ToString("F1") + "mm ⇒ 已按「头顶面贴板面」落座，";
            if (Math.Abs(diff) <= 0.5) note += "杆尖正好到底 ✓";
            else if (diff > 0) note += "杆尖穿出孔底 " + diff.ToString("F1") + "mm（真实装配就是这样，头仍与板面平齐）";
            else note += "杆尖离孔底还差 " + (-diff).ToString("F1") + "mm（头与板面平齐，杆短了一截）";
            hr.Notes.Add(note);
            // Cross-section is the larger of the X and Y box sizes, for comparison with the
            // counterbore diameter.
            double cross = Math.Max(bx.SizeX, bx.SizeY);
            hr.Notes.Add("     款横截面 " + cross.ToString("F1") + "mm（水平最大方向）—— 与孔块名给的沉孔大径比一比；差得多说明这款不是给这个孔配的（六角头的外接圆比对边距大约 15%，属正常）。");
            int entCount = HwPartLibrary.CountEnts(tr, brk.BlockTableRecord);
            if (entCount > 1)
                hr.Notes.Add("     ★ 这款 dwg 的模型空间有 " + entCount.ToString() + " 个实体（规范要求 1 个） —— 包围盒是它们合起来的，头/杆比例可能不像一枚螺丝。");
        }

        private static void NoteShoulder(Transaction tr, HwResult hr, string what, HwPartLibrary.Pick pick, string pickRole, string kind,
            HoleLibrary.LocalCyl lc, HwPartLibrary.PartBox bx, double seat)
        {
            string code = PickCodeOf(pick, pickRole, kind);
            string label = string.IsNullOrEmpty(code) ? what : code;
            if (!hr.SeatNoted.Add("shoulderNote:" + label)) return;
            CultureInfo ci = CultureInfo.InvariantCulture;
            // Part extent along the axis measured from the seat, which AddPiece places at axial 0.
            double partLo = bx.Min.Z - seat;
            double partHi = bx.Max.Z - seat;
            Vector3d ax = lc.Axis.GetNormal();
            // Hole extent along the axis from the envelope centre's projection, in the same
            // block-local frame.
            double centerAlong = ax.X * lc.Center.X + ax.Y * lc.Center.Y + ax.Z * lc.Center.Z;
            double holeLo = centerAlong - lc.Len / 2;
            double holeHi = centerAlong + lc.Len / 2;
            hr.Notes.Add("肩面对账 · 款「" + label + "」按**肩面锚定**落座：seat = " + seat.ToString("F2", ci) + "（＝块局部 z，**施加完朝向修正之后**） ⇒ 肩面落在接缝面（轴向 0）。");
            hr.Notes.Add("     款沿轴占 [" + partLo.ToString("F1", ci) + ", " + partHi.ToString("F1", ci) + "]（长 " + (partHi - partLo).ToString("F1", ci) + " mm）；孔包络 [" + holeLo.ToString("F1", ci) + ", " + holeHi.ToString("F1", ci) + "]（长 " + lc.Len.ToString("F1", ci) + " mm）");
            double spareLo = partLo - holeLo;
            double spareHi = holeHi - partHi;
            string verdict;
            // Equal spares within 0.5 mean centred. A negative spare means that end leaves the
            // hole. Otherwise the part fits off-centre, with the shoulder fixed.
            if (Math.Abs(spareLo - spareHi) <= 0.5 && spareLo > -0.5)
                verdict = "两头余量 " + spareLo.ToString("F1", ci) + " / " + spareHi.ToString("F1", ci) + " ⇒ 整根居中落在孔里 ✓";
            else if (spareLo < 0 || spareHi < 0)
                verdict = "★ 两头余量 " + spareLo.ToString("F1", ci) + " / " + spareHi.ToString("F1", ci) + " ⇒ **有一头越出孔包络**（负数那一头就是穿出去的量）：要么 seat 填错了，要么这款比孔长";
            else
                verdict = "两头余量 " + spareLo.ToString("F1", ci) + " / " + spareHi.ToString("F1", ci) + " ⇒ 整根都在孔包络内 ✓（不居中是正常的：肩面是硬约束，余量全给另一头）";
            hr.Notes.Add("     " + verdict);
            hr.Notes.Add("     肩面到两端：" + Math.Abs(holeLo).ToString("F1", ci) + " / " + Math.Abs(holeHi).ToString("F1", ci) + " —— 这两个数可以直接跟孔块名里的「安装孔深 / 杆孔深」对账。");
        }

        private static bool AddPiece(Transaction tr, BlockTableRecord ms, HoleLibrary.LocalCyl lc, Matrix3d bm, Matrix3d place, string layer, HwResult hr,
            string what, string kind, bool show, double pullMm, double outMm = 0, Vector3d? outDir = null, HwPartLibrary.Pick pick = null,
            ObjectId hostId = default(ObjectId), string pickRole = null, bool seatByHead = false)
        {
            // Zero-size envelopes are rejected before any entity is created.
            if (lc == null || lc.Len <= 1e-6 || lc.R <= 1e-6)
            {
                hr.Failed++;
                hr.Notes.Add("有一处" + what + "画不出来：尺寸读出来是 0（直径 / 长度）—— 已跳过。");
                return false;
            }
            try
            {
                // Rod block X axes are summed for every rod, including rods that fail later.
                if (what == KeyRod)
                {
                    try
                    {
                        Vector3d xAx = bm.CoordinateSystem3d.Xaxis;
                        if (xAx.Length > 1e-9)
                        {
                            hr.PreAxisSum = hr.PreAxisSum + xAx.GetNormal();
                            hr.PreAxisCount++;
                        }
                    }
                    catch { }
                }
                double seat;
                Entity en = MakePart(tr, ms, lc, hr, what, kind, pick, out seat, pickRole);
                if (en == null)
                {
                    hr.Failed++;
                    return false;
                }
                Matrix3d rot = Matrix3d.Identity;
                // Non-Z envelope axes get a 90 degree turn about Y, which maps the solid's Z onto
                // +X. Only X-axis envelopes then line up.
                if (Math.Abs(lc.Axis.Z) < 0.5) rot = Matrix3d.Rotation(Math.PI / 2, Vector3d.YAxis, Point3d.Origin);
                // The default translation puts the solid's centre on the envelope centre; the
                // branches below replace it for library parts.
                Point3d at = lc.Center;
                BlockReference partRef = en as BlockReference;
                if (partRef != null)
                {
                    HwPartLibrary.PartBox box = HwPartLibrary.BoxOf(partRef);
                    if (!box.Ok) hr.BoxNoMeasure++;
                    else if (seatByHead)
                    {
                        // Head seating needs Z to be the part's longest extent and no extra
                        // rotation. The box is centred on the local Z axis with its lowest face at
                        // the block origin.
                        if (box.SizeZ >= box.SizeX - 1e-6 && box.SizeZ >= box.SizeY - 1e-6 && rot.IsEqualTo(Matrix3d.Identity))
                        {
                            at = new Point3d(-box.CX, -box.CY, -box.Min.Z);
                            hr.Seated++;
                            NoteSeat(tr, hr, what, pick, pickRole, kind, lc, box, partRef);
                        }
                        else
                        {
                            hr.BoxBadAxis++;
                            string code = PickCodeOf(pick, pickRole, kind);
                            if (hr.SeatNoted.Add("axis:" + (code ?? what)))
                            {
                                hr.Notes.Add("有一款「" + (string.IsNullOrEmpty(code) ? what : code) + "」的**轴向不是 +Z**（包围盒 " + box.SizeText() + "） ⇒ 没敢按「头顶面贴板面」落座（落反了不报错）。 处置：在款库目录的 parts.ini 里给它配一行朝向修正（横躺的款一般是 `z90` 或 `y90`），存盘即生效、不用重启 CAD。");
                            }
                        }
                    }
                    else
                    {
                        Point3d boxCenter = new Point3d(box.CX, box.CY, box.CZ);
                        // Box centre after the same rotation that will be applied to the part.
                        Point3d boxCenterR = rot.IsEqualTo(Matrix3d.Identity) ? boxCenter : boxCenter.TransformBy(rot);
                        if (!double.IsNaN(seat))
                        {
                            bool longZ = box.SizeZ >= box.SizeX - 1e-6 && box.SizeZ >= box.SizeY - 1e-6;
                            Vector3d axN = lc.Axis.GetNormal();
                            Vector3d partZ = Vector3d.ZAxis.TransformBy(rot);
                            double cosZ = partZ.DotProduct(axN);
                            bool aligned = Math.Abs(cosZ) > 0.999;
                            // Shoulder seating moves the box centre onto the envelope centre, then
                            // slides along the axis so part z = seat lands at axial 0. Example:
                            // envelope centre z 10, box centre z 20, seat 8 give a shift of −10,
                            // then +2, so −8 in total, and z 8 maps to 0.
                            if (longZ && aligned)
                            {
                                Vector3d shift = new Vector3d(lc.Center.X - boxCenterR.X, lc.Center.Y - boxCenterR.Y, lc.Center.Z - boxCenterR.Z);
                                double centerAlong = axN.X * lc.Center.X + axN.Y * lc.Center.Y + axN.Z * lc.Center.Z;
                                double seatAlong = axN.X * boxCenterR.X + axN.Y * boxCenterR.Y + axN.Z * boxCenterR.Z - seat * cosZ;
                                shift += axN * (seatAlong - centerAlong);
                                at = new Point3d(shift.X, shift.Y, shift.Z);
                                hr.SeatByShoulder++;
                                NoteShoulder(tr, hr, what, pick, pickRole, kind, lc, box, seat);
                            }
                            else
                            {
                                // Without the right axis, shoulder seating is skipped and the
                                // default translation stays.
                                hr.SeatBadAxis++;
                                string code = PickCodeOf(pick, pickRole, kind);
                                if (hr.SeatNoted.Add("shoulder:" + (code ?? what)))
                                {
                                    CultureInfo ci = CultureInfo.InvariantCulture;
                                    hr.Notes.Add("有一款「" + (string.IsNullOrEmpty(code) ? what : code) + "」配了 `:seat`（" + seat.ToString("F2", ci)
                                        + "），但**前置条件不满足**：款长轴" + (longZ ? "在 Z ✓" : "**不在 Z** ✗（包围盒 " + box.SizeText() + "）")
                                        + "、孔轴" + (aligned ? "对齐 ✓" : "与件 +Z **对不上** ✗（系数 " + cosZ.ToString("F2", ci) + "，应≈ ±1）")
                                        + " ⇒ 没敢按肩面落座（落偏了不报错），这一步退回「包围盒中心对准孔中点」。 处置：横躺的款先在 parts.ini 给它配 `z90` / `y90`，配完再重测一次 `:seat`。");
                                }
                            }
                        }
                        else if (Math.Abs(boxCenterR.X) + Math.Abs(boxCenterR.Y) + Math.Abs(boxCenterR.Z) > 1e-6)
                        {
                            // Parts with an off-origin box are recentred onto the envelope centre.
                            // Near-zero centres keep the default.
                            at = new Point3d(lc.Center.X - boxCenterR.X, lc.Center.Y - boxCenterR.Y, lc.Center.Z - boxCenterR.Z);
                            hr.Recentered++;
                        }
                    }
                }
                // Transform order: rotate, move into the envelope, apply the block transform, then
                // the board placement. Pulls and out shifts are applied last in world space.
                Matrix3d xf = rot;
                xf = Matrix3d.Displacement(at - Point3d.Origin) * xf;
                xf = bm * xf;
                xf = place * xf;
                Vector3d pullDir = new Vector3d(0, 0, 0);
                if (pullMm > 0 || outMm > 0)
                {
                    if (lc.Axis.Length > 1e-9)
                    {
                        // The pull direction is the envelope axis in world space. A given out
                        // direction replaces it only when an out shift is requested. The result
                        // goes through the placement's rotation, with +X as a last fallback.
                        Vector3d dir = AxisWorld(lc.Axis, lc.Center, bm);
                        if (outMm > 0 && outDir.HasValue)
                        {
                            Vector3d od = outDir.Value;
                            if (od.Length > 1e-9) dir = od.GetNormal();
                        }
                        if (dir.Length > 1e-9) dir = PlaceDir(dir, place);
                        if (dir.Length < 1e-9) dir = new Vector3d(1, 0, 0);
                        pullDir = dir;
                        if (pullMm > 0)
                        {
                            // Head-seated pieces are pulled against the axis; the out shift always
                            // goes along the direction.
                            double sign = seatByHead ? -1 : 1;
                            xf = Matrix3d.Displacement(dir * (pullMm * sign)) * xf;
                            pullDir = dir * sign;
                        }
                        if (outMm > 0)
                        {
                            xf = Matrix3d.Displacement(dir * outMm) * xf;
                        }
                    }
                }
                en.TransformBy(xf);
                // Model space may be open for read, so it is upgraded before the append.
                if (!ms.IsWriteEnabled) ms.UpgradeOpen();
                ms.AppendEntity(en);
                tr.AddNewlyCreatedDBObject(en, true);
                // The layer is set after the entity joins the database.
                en.Layer = layer;
                try
                {
                    Extents3d ext = en.GeometricExtents;
                    hr.Dump.Add("       [件] " + what
                        + " 中心=(" + ((ext.MinPoint.X + ext.MaxPoint.X) / 2).ToString("F2") + "," + ((ext.MinPoint.Y + ext.MaxPoint.Y) / 2).ToString("F2") + "," + ((ext.MinPoint.Z + ext.MaxPoint.Z) / 2).ToString("F2") + ")"
                        + "  尺寸=" + (ext.MaxPoint.X - ext.MinPoint.X).ToString("F1") + "×" + (ext.MaxPoint.Y - ext.MinPoint.Y).ToString("F1") + "×" + (ext.MaxPoint.Z - ext.MinPoint.Z).ToString("F1")
                        + (pullMm > 0 || outMm > 0
                            ? "  拔=" + (pullMm + outMm).ToString("F2") + "×(" + pullDir.X.ToString("F3") + "," + pullDir.Y.ToString("F3") + "," + pullDir.Z.ToString("F3") + ")"
                            : ""));
                }
                catch { }
                // Hidden hardware is still drawn and marked, so Apply can show it later without
                // redrawing.
                en.Visible = show;
                StepLineArt.WriteHardwareMark(en, kind);
                // Made and MadeHost grow together, so the same index pairs an entity with its host
                // panel id.
                hr.Made.Add(en);
                hr.MadeHost.Add(hostId);
                return true;
            }
            catch (Exception ex)
            {
                hr.Failed++;
                hr.Notes.Add("有一处" + what + "造型失败：" + ex.Message + "（已跳过）");
                return false;
            }
        }

        /// <summary>生成步骤时建造的五金及其统计。</summary>
        public sealed class HwResult
        {
            /// <summary>
            /// Counters and diagnostics from one Build call; most feed only notes and dump lines.
            /// </summary>
            public int Scanned;      // 孔位块扫描总数(三合一+木塞)
            public int MfBlocks;
            public int WpBlocks;
            public int NoParse;      // 名字没解开
            public int Outside;      // 不在任何板范围内
            public int RodOtherFace;
            public int RodNotOnFace;
            public int RodByInstall; public int RodByFace;
            public int RodOwnerOk;
            public int RodOwnerDeferred;
            public int RodOwnerFallback;
            public int ScrewHiddenPre;
            public int ScrewBoardHidden;
            public int Failed;       // 造型异常
            public int Rods;
            public int Cams;
            public int Plugs;
            public int ShownRods;    public int ShownCams;  public int ShownPlugs;   // 按当前筛选显示的数
            public int FromBlocks;   public int FromManifest; public int ManifestRecs; public int ManifestPose; public int ManifestNoPose;
            public int ManifestSkipped;
            public int Screws;       public int ShownScrews; public int CbHoles;      public int CbNoPose;
            public int EzGuessed;    public int EzBad; public int EzDegenerate;
            public int CamPoseUnknown;
            public int RodInstRead; public int CamInstRead;
            public int CamInstEarlier; public int CamShownInstalled; public int CamOwnerOk; public int CamOwnerDeferred; public int CamOwnerFallback; public int CamShownDeferred;
            /// <summary>
            /// Sum of unit block X axes over all rods, with a count, so a caller can average them.
            /// </summary>
            public Vector3d PreAxisSum; public int PreAxisCount;
            public int MfDedup;
            public int OffFace; public double OffFaceMax;
            public int CbPickSkipped;
            public int CbByPart;
            public int Seated; public int Recentered; public int BoxNoMeasure; public int BoxBadAxis;
            public int SeatByShoulder; public int SeatBadAxis; public int SeatAxisRisk;
            public int OffFaceChecked; public int OffFaceNoHost;
            public int EzFlipped; public double SbEzErr; public int ExVsRodMis;
            public int HidUnused; public int UseKeys;
            /// <summary>
            /// Pull amounts in force for this build, clamped to be non-negative where Build assigns
            /// them.
            /// </summary>
            public double PullMm; public double PreInsMm; public bool SinglePanel; public double FaceOutMm;
            public int FaceOutRods; public int FaceRods; public int FaceOutCams; public int RodCapLeads; public int FaceOutPlugs;
            public double PlugGapMax;
            public int CamLeads;
            public int PairAxes;
            public int PlugOnSeam; public int PlugAcross; public int PlugHiddenBySingle; public int PlugDeferred; public int PlugOwnerFallback; public int PlugOwnerHit;
            public int PlugRodFlips; public int PlugRodFallback;
            public int CurveLeads; public int EdgeLeads;
            public int FaceRodHit; public int CamDirDeg; public int PlugDirDeg;
            public int RodWantHit; public int RodFiltered; public int RodHiddenSingle;
            public int RodPrevStep; public int RodPrevFound; public int RodInstalledEarlier; public int RodNotInstalled;
            /// <summary>
            /// Build reads this for combined-step rods but never sets it; the fresh object starts
            /// at 0.
            /// </summary>
            public double InsetMm;
            public bool PreStep;
            public int RodReset;
            public int PreHostFallback;
            public int NotMine; public int NotMineMf; public int NotMineWp;
            public int CurNoSeen; public int EarlierKeys;
            public int ByPart; public int ByCyl; public int PartFallback; public int PartMiss; public int PoseFixed; public int AxisFixed; public int PartMultiEnt;

            /// <summary>
            /// Thin normal of the first panel containing the point, or the zero vector when none
            /// does.
            /// </summary>
            public Vector3d ThinOf(List<StepAssembly.PanelInfo> panels, Point3d worldPos)
            {
                return PanelThinNormal(Host(panels, worldPos));
            }

            public Vector3d ThinOfPanel(StepAssembly.PanelInfo pan)
            {
                return PanelThinNormal(pan);
            }

            /// <summary>
            /// Screws are counted separately and are not part of these totals.
            /// </summary>
            public int TotalMade { get { return Rods + Cams + Plugs; } }
            public int TotalShown { get { return ShownRods + ShownCams + ShownPlugs; } }

            /// <summary>
            /// Rod and cam install points to record on this step, read back by EarlierInstKeys on
            /// later steps.
            /// </summary>
            internal List<StepLineArt.InstPt> InstPts = new List<StepLineArt.InstPt>();
            public string CbPickRoleName = "";
            /// <summary>
            /// Key set that limits each kind of note to one entry per part or block; keys carry
            /// prefixes such as "seat:" and "axis:".
            /// </summary>
            public HashSet<string> SeatNoted = new HashSet<string>();
            public List<string> Dump = new List<string>();
            public string PairAxisText = "";
            public string PlugAxisText = "";
            public string CamDirText = "";
            public string PlugDirText = "";
            /// <summary>
            /// Cosines and maximum distances start at −1, meaning nothing measured yet; MinCos and
            /// the max updates depend on that sentinel.
            /// </summary>
            public double CamDirCos = -1;
            public double PlugDirCos = -1;
            public double FaceRodCos = -1;
            public double PreHostFallbackMaxMm = -1;
            public double RodHitMaxMm = -1;
            public double CamMouthGapMax = -1;
            public string SelText = "";
            public string PickText = "";
            /// <summary>
            /// Every entity AddPiece appended, in order; MarkOldHw relies on the last entry being
            /// the newest.
            /// </summary>
            public List<Entity> Made = new List<Entity>();
            public List<ObjectId> MadeHost = new List<ObjectId>();
            public List<string> Notes = new List<string>();
        }

        public sealed class HwItem
        {
            /// <summary>
            /// Id and visibility as read when the item was found.
            /// </summary>
            public ObjectId Id;
            public bool Visible;
            /// <summary>"杆" / "锁扣" / "木塞"。</summary>
            public string Kind = "";
        }


        /// <summary>本步五金候选：按板上的孔清单标（孔块已收掉时兜底）。</summary>
        private sealed class HwCand
        {
            /// <summary>
            /// IsMf marks minifix candidates, IsCb marks screw heads, and anything else is a plug.
            /// O is the hole mouth position as listed on the panel.
            /// </summary>
            public bool IsMf;
            public Point3d O;
            public ObjectId Host;
            public bool HostSet;  // Host 已解析到板
            /// <summary>
            /// Minifix sizes: rod, lock and install diameters and depths, plus board thickness, all
            /// from the block name.
            /// </summary>
            public double RodDia, RodDepth, LockDia, LockDepth, Thick, RiDia, RiDep;
            public double WpDia, WpNear, WpFar;
            /// <summary>
            /// EzOk false means Ez is still the default Z, so Build guesses it from the panel's
            /// thin normal.
            /// </summary>
            public bool EzOk;
            public bool IsCb;
            public HwShape.CbDims Cb;
            public string Name = "";
            /// <summary>
            /// Ex is the rod direction for minifix candidates and an in-plane reference for plugs
            /// and screws. Ez is the cam face normal, plug axis or screw axis.
            /// </summary>
            public Vector3d Ex = Vector3d.XAxis;
            public Vector3d Ez = Vector3d.ZAxis;
        }

        /// <summary>
        /// Build calls Lead only when an implementation is supplied and the hardware is visible;
        /// the return value affects only the leader counters.
        /// </summary>
        public interface ICurveLead
        {
            /// <summary>画一根引线；返回 true=画上了。</summary>
            bool Lead(Point3d from, Point3d to);
        }
    }
}
