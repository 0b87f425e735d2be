/*
 * Works out a text height for a group of projected board views and draws all annotation into model
 * space. It places overall size dimensions, hole position chains, hole and slot leaders, center
 * marks and a board table. Annotate is the entry point. It reloads the tunables, clears LeaderRows
 * and measures each view's box. It then derives the text height th and plans chains for a single
 * board. PlanSlots can add chains to the same plan. Annotate then sizes the overall-dimension
 * offsets to clear every planned chain, draws, and collects notes in DimResult.Skips. The paper
 * helpers (HaloK, BandK*, ThForPaper, PaperHeightOf) relate th to printed millimetres on a fixed
 * A4 fit width.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Internal;
using Exception = System.Exception;

namespace Peltaren.Services
{
    public static class ViewDim
    {
        /// <summary>
        /// Layers are looked up or created on demand, DimLayer and InfoLayer by EnsureLayer.
        /// CenterLayer is handled by EnsureCenterLayer, which also gives it a dash-dot linetype and
        /// a thin lineweight.
        /// </summary>
        public const string DimLayer = "LORVITOR_DIM";
        public const string InfoLayer = "LORVITOR_INFO";
        public const string CenterLayer = "LORVITOR_CENTER";

        /// <summary>
        /// These are the style names EnsureDimStyle falls back to when no user style resolves. The
        /// ISO name serves the aligned variant that AddIsoDims requests.
        /// </summary>
        public const string DimStyleName = "LORVITOR DIM";
        public const string IsoDimStyleName = "LORVITOR DIM ISO";

        /// <summary>
        /// Every factor ending in K is a multiple of the text height th, not an absolute length.
        /// ApplyTunables restores the Def values before it applies settings.
        /// </summary>
        public const double DefInnerClearK = 1.0;
        public const double DefDimGapK = 0.15625;
        public const double DefChainNearK = 2.0;
        public const double DefChainEdgePadK = 2.2;
        public const int DefMaxChainsPerAxis = 6;
        public const double DefTextFitClearK = 0.15;
        public const double DefTextEscapeK = 2.0;
        public const double DefTierStepK = 1.6;

        /// <summary>
        /// This is the per-character width factor used by DimTextWidth. For example, the text
        /// "12.3" has 4 characters, so its width is 4 × 0.7 × th = 2.8 th.
        /// </summary>
        private const double DimDigitWidthK = 0.7;

        public static double InnerClearK = DefInnerClearK;

        private static double DimGapK = DefDimGapK;
        /// <summary>
        /// One text block is a gap plus one text height. With the defaults, LayerStepK is 1.0 +
        /// 0.15625 + 1.0 = 2.15625 text heights, and it is the spacing most other offsets fall back
        /// to.
        /// </summary>
        private static double TextBlockK { get { return DimGapK + 1.0; } }
        public static double LayerStepK { get { return InnerClearK + TextBlockK; } }
        public static double DefLayerStepK { get { return DefInnerClearK + DefDimGapK + 1.0; } }

        /// <summary>
        /// Zero means not set. The getters below then return LayerStepK, so changing InnerClearK or
        /// DimGapK moves all these offsets together unless one is set explicitly.
        /// </summary>
        private static double _outerGapK = 0.0;
        private static double _chainGapK = 0.0;
        private static double _levelStepK = 0.0;
        private static double OuterGapK { get { return _outerGapK > 0 ? _outerGapK : LayerStepK; } }
        private static double ChainGapK { get { return _chainGapK > 0 ? _chainGapK : LayerStepK; } }
        private static double LevelStepK { get { return _levelStepK > 0 ? _levelStepK : LayerStepK; } }

        public static double ChainNearK = DefChainNearK;
        public static double ChainEdgePadK = DefChainEdgePadK;
        private static double _chainOutK = 0.0;
        private static double _chainStepK = 0.0;
        private static double _chainMinSepK = 0.0;
        private static double ChainOutK { get { return _chainOutK > 0 ? _chainOutK : LayerStepK; } }
        /// <summary>
        /// The step between successive outside chains is clamped to at least ChainMinSepK. A
        /// configured step of 1.0 with the default minimum becomes 2.15625, so stacked chains keep
        /// the minimum separation.
        /// </summary>
        private static double ChainStepK { get { double s = _chainStepK > 0 ? _chainStepK : LayerStepK; return s < ChainMinSepK ? ChainMinSepK : s; } }
        private static double ChainMinSepK { get { return _chainMinSepK > 0 ? _chainMinSepK : LayerStepK; } }

        /// <summary>
        /// PlanAxis uses this cap to decide when a direction falls back to one whole-board chain.
        /// AddSlotChain uses it to refuse further slot chains.
        /// </summary>
        public static int MaxChainsPerAxis = DefMaxChainsPerAxis;

        public static double TextFitClearK = DefTextFitClearK;
        public static double TextEscapeK = DefTextEscapeK;
        
        public static double TierStepK = DefTierStepK;

        /// <summary>
        /// EnsureDimStyle writes this to Dimscale while setting Dimtxt to textH / 3. The printed
        /// text height therefore comes out equal to th.
        /// </summary>
        private const double DimScaleK = 3.0;
        /// <summary>
        /// This is the default divisor from widest view width to text height. A view 550 units wide
        /// gives th = 550 / 27.5 = 20.
        /// </summary>
        public const double AutoTextDiv = 27.5;
        /// <summary>
        /// AnnotateOutline multiplies its divisor by this factor. With AutoTextDiv the product is
        /// 27.5 × 4.3636… = 120, so a 1200-wide outline gets th = 10 before the floor is applied.
        /// </summary>
        private const double DegradeDivK = 4.363636363636363;
        public const double DefInfoGapK = 2.5;
        private const double LeaderK = 2.6;
        /// <summary>
        /// Coordinates closer than this are treated as the same. The tolerance is used when banding
        /// hole rows, in DistinctSorted, in SameSet and in CollapseSymmetric.
        /// </summary>
        private const double DupeTol = 0.1;
        public const double DefIsoGapK = 1.8;
        /// <summary>
        /// Character width factors used by LeaderTextWidth. The Info* set below is used for table
        /// cells by InfoWidthK.
        /// </summary>
        private const double CjkWidthK = 1.35;
        private const double AsciiWidthK = 0.62;
        private const double InfoCjkWidthK = 1.35;
        private const double InfoAsciiWidthK = 0.68;
        private const double InfoSymbolWidthK = 1.0;
        /// <summary>
        /// DrawInfoBlock multiplies column text width by LeaderElbowK. LeaderStepK is both the cell
        /// padding there and the minimum rise of a leader above its tip.
        /// </summary>
        private const double LeaderElbowK = 1.1;
        private const double LeaderStepK = 0.7;
        
        private const double LeaderInnerK = 1.0;
        public const double DefLeaderRowK = 2.2;

        private const int MaxSkipLines = 8;

        /// <summary>
        /// Maps view name to the y values of leader text rows already placed in that view. Annotate
        /// clears it at the start. AddHoleLeaders runs before AddSlotLeaders and both read it, so
        /// slot leaders avoid the rows taken by hole leaders in the same view.
        /// </summary>
        private static readonly Dictionary<string, List<double>> LeaderRows = new Dictionary<string, List<double>>();

        /// <summary>
        /// EnsureDimTextStyle tries these font names in order when it must create the text style.
        /// ApplyLorvitorFont uses the first entry when no font is forced.
        /// </summary>
        private static readonly string[] LorvitorFontChain = new string[] { "SimSun", "宋体", "simsun.ttc", "simsun", "SimHei", "黑体", "Microsoft YaHei", "msyh.ttc", "FangSong", "仿宋", "simfang.ttf", "simfang" };

        public static double InfoGapK = DefInfoGapK;
        public static double IsoGapK = DefIsoGapK;
        public static double LeaderRowK = DefLeaderRowK;
        
        /// <summary>
        /// These set the text offsets on a leader shelf. LeaderTextK is the gap from the elbow to
        /// the text start, and LeaderTextUpK is how far the text sits above the shelf line.
        /// </summary>
        public const double DefLeaderTextK = 0.9, DefLeaderTextUpK = 0.15;
        public static double LeaderTextK = DefLeaderTextK;
        public static double LeaderTextUpK = DefLeaderTextUpK;
        
        /// <summary>
        /// ArrowK is the arrowhead length. ArrowGapK is the extra gap beyond the hole radius where
        /// the arrow tip stops, so the arrow does not touch the hole outline.
        /// </summary>
        public const double DefArrowK = 0.8, DefArrowGapK = 0.2;
        public static double ArrowK = DefArrowK;
        public static double ArrowGapK = DefArrowGapK;
        
        private const double GreekWidthK = 0.8;
        private const double FacingCos = 0.9;
        private const double SideCos = 0.1;

        /// <summary>
        /// The center mark extension is k × radius, clamped by CenterExt to the minimum and maximum
        /// in millimetres below.
        /// </summary>
        public const double CenterExtKDefault = 0.2;
        public const double DefCenterExtMinMM = 0.3;
        public const double DefCenterExtMaxMM = 5.0;
        private static double _centerExtMinMM = 0.0, _centerExtMaxMM = 0.0;
        
        private static double CenterExtMinMM { get { return _centerExtMinMM > 0 ? _centerExtMinMM : DefCenterExtMinMM; } }
        /// <summary>
        /// The maximum is raised to the minimum if it was configured below it, so CenterExt's clamp
        /// never inverts.
        /// </summary>
        private static double CenterExtMaxMM { get { double v = _centerExtMaxMM > 0 ? _centerExtMaxMM : DefCenterExtMaxMM; return v < CenterExtMinMM ? CenterExtMinMM : v; } }

        /// <summary>
        /// First resets every tunable to its default, so overrides from an earlier call never carry
        /// over. Then each settings value is copied only when it is positive. Zero or negative
        /// entries keep the default, and a null settings object leaves all defaults. The statics
        /// are shared by every method here, so any call changes spacing for later drawing.
        /// </summary>
        public static void ApplyTunables(ViewsFlatSettings.Settings s)
        {
            InnerClearK = DefInnerClearK;
            DimGapK = DefDimGapK;
            _outerGapK = 0.0; _chainGapK = 0.0; _levelStepK = 0.0;
            _chainOutK = 0.0; _chainStepK = 0.0; _chainMinSepK = 0.0;
            ChainNearK = DefChainNearK; ChainEdgePadK = DefChainEdgePadK; MaxChainsPerAxis = DefMaxChainsPerAxis;
            TextFitClearK = DefTextFitClearK; TextEscapeK = DefTextEscapeK; TierStepK = DefTierStepK;
            LeaderRowK = DefLeaderRowK; LeaderTextK = DefLeaderTextK; LeaderTextUpK = DefLeaderTextUpK;
            ArrowK = DefArrowK; ArrowGapK = DefArrowGapK;
            InfoGapK = DefInfoGapK; IsoGapK = DefIsoGapK;
            _centerExtMinMM = 0.0; _centerExtMaxMM = 0.0;
            if (s == null) return;
            if (s.TunInnerClearK > 0) InnerClearK = s.TunInnerClearK;
            if (s.TunDimGapK > 0) DimGapK = s.TunDimGapK;
            if (s.TunChainNearK > 0) ChainNearK = s.TunChainNearK;
            if (s.TunChainEdgePadK > 0) ChainEdgePadK = s.TunChainEdgePadK;
            if (s.TunChainOutK > 0) _chainOutK = s.TunChainOutK;
            if (s.TunChainStepK > 0) _chainStepK = s.TunChainStepK;
            if (s.TunChainMinSepK > 0) _chainMinSepK = s.TunChainMinSepK;
            if (s.TunLevelStepK > 0) _levelStepK = s.TunLevelStepK;
            if (s.TunOuterGapK > 0) _outerGapK = s.TunOuterGapK;
            if (s.TunTierStepK > 0) TierStepK = s.TunTierStepK;
            if (s.TunTextFitClearK > 0) TextFitClearK = s.TunTextFitClearK;
            if (s.TunTextEscapeK > 0) TextEscapeK = s.TunTextEscapeK;
            if (s.TunMaxChainsPerAxis > 0) MaxChainsPerAxis = s.TunMaxChainsPerAxis;
            if (s.TunLeaderRowK > 0) LeaderRowK = s.TunLeaderRowK;
            if (s.TunLeaderTextK > 0) LeaderTextK = s.TunLeaderTextK;
            if (s.TunLeaderTextUpK > 0) LeaderTextUpK = s.TunLeaderTextUpK;
            if (s.TunArrowK > 0) ArrowK = s.TunArrowK;
            if (s.TunArrowGapK > 0) ArrowGapK = s.TunArrowGapK;
            if (s.TunInfoGapK > 0) InfoGapK = s.TunInfoGapK;
            if (s.TunIsoGapK > 0) IsoGapK = s.TunIsoGapK;
            if (s.TunCenterExtMinMM > 0) _centerExtMinMM = s.TunCenterExtMinMM;
            if (s.TunCenterExtMaxMM > 0) _centerExtMaxMM = s.TunCenterExtMaxMM;
        }

        /// <summary>
        /// Annotate, AnnotateOutline and EstimateHalo call this overload. Each of them works with
        /// whatever settings Load returns at that moment.
        /// </summary>
        private static void ApplyTunables() { ApplyTunables(ViewsFlatSettings.Load()); }

        /// <summary>
        /// Applies s to the shared statics as a side effect, then reports the derived spacings. The
        /// Annotate path reloads settings anyway, so the report reflects what the next run will see
        /// for the same settings.
        /// </summary>
        public static string DescribeEffective(ViewsFlatSettings.Settings s)
        {
            ApplyTunables(s);
            StringBuilder b = new StringBuilder();
            b.Append("当前生效：层梯子 ").Append(LayerStepK.ToString("0.####")).Append(" 字高");
            b.Append("（净空 ").Append(InnerClearK.ToString("0.####")).Append(" + 间隙 ").Append(DimGapK.ToString("0.####")).Append(" + 1 字高）");
            b.Append(" · 板外第 1 层链 ").Append(ChainOutK.ToString("0.####"));
            b.Append(" · 每次外推 ").Append(ChainStepK.ToString("0.####"));
            b.Append(" · 两链最小间距 ").Append(ChainMinSepK.ToString("0.####"));
            b.Append(" · 外形再外一层 ").Append(LevelStepK.ToString("0.####"));
            b.Append(" · 每轴最多 ").Append(MaxChainsPerAxis).Append(" 条链");
            return b.ToString();
        }

        /// <summary>
        /// Returns how far annotation reaches outside a view box, in drawing units, for a given
        /// text height. A text height of 0.01 or less means no annotation and returns 0.
        /// </summary>
        public static double EstimateHalo(double th, double chainEstimate = 1.5)
        {
            if (th <= 0.01) return 0;
            ApplyTunables();
            return HaloK(chainEstimate) * th;
        }

        /// <summary>
        /// Follows the same fallback as Annotate's divisor path. For example, a widest view of 1000
        /// with no configured divisor gives 1000 / 27.5 ≈ 36.4. Any result below DefInfoGapK (2.5)
        /// is raised to 2.5.
        /// </summary>
        public static double EstimateTh(double maxViewW, double cfgDimTextDiv)
        {
            if (maxViewW <= 0.01) return DefInfoGapK;
            double div = cfgDimTextDiv > 0.01 ? cfgDimTextDiv : AutoTextDiv;
            double th = maxViewW / div;
            return th > DefInfoGapK ? th : DefInfoGapK;
        }

        /// <summary>
        /// The printable width is the smaller of A4 width minus both margins (277) and a fixed
        /// limit. With the constants shown, the fixed limit of about 268.71 is the result.
        /// </summary>
        public static double A4FitWidthMM { get { double l = PaperA4WidthMM - 2.0 * PaperMarginMM; double r = 268.7142857142857; return r < l ? r : l; } }
        public const double PaperA4WidthMM  = 297.0;
        public const double PaperA4HeightMM = 210.0;
        public const double PaperMarginMM   = 10.0;
        public const double MinPaperMM      = 3.0;

        /// <summary>
        /// Only pairs that overlap on exactly one axis count, meaning views side by side or
        /// stacked. For those, the clear distance across the other axis is the gap. Diagonal or
        /// overlapping pairs give no gap. Returns the smallest gap above 0.01, or 0 when no such
        /// pair exists.
        /// </summary>
        private static double MinAdjacentGap(Dictionary<string, Box2> boxes)
        {
            double min = 0;
            List<string> nn = new List<string>(boxes.Keys);
            for (int i = 0; i < nn.Count; i++)
                for (int j = i + 1; j < nn.Count; j++)
                {
                    Box2 a = boxes[nn[i]], c = boxes[nn[j]];
                    bool overX = a.MinX < c.MaxX && c.MinX < a.MaxX;
                    bool overY = a.MinY < c.MaxY && c.MinY < a.MaxY;
                    double gap = -1;
                    if (overY && !overX) gap = a.MaxX <= c.MinX ? c.MinX - a.MaxX : a.MinX - c.MaxX;
                    else if (overX && !overY) gap = a.MaxY <= c.MinY ? c.MinY - a.MaxY : a.MinY - c.MaxY;
                    if (gap > 0.01) { if (min <= 0.01 || gap < min) min = gap; }
                }
            return min;
        }

        /// <summary>
        /// Gives the reach beyond a view box, in text heights. It adds the first chain offset,
        /// further chain steps for chainEstimate − 1 extra chains, text escape, one more level for
        /// the overall dimension, and 0.5. With defaults and 1.5 chains: 2.15625 + 1.078125 + 2 +
        /// 2.15625 + 0.5 = 7.890625.
        /// </summary>
        public static double HaloK(double chainEstimate = 1.5)
        {
            double extraChains = Math.Max(1.0, chainEstimate);
            return ChainOutK + ChainStepK * (extraChains - 1.0) + TextEscapeK + LevelStepK + 0.5;
        }

        /// <summary>
        /// A halo plus margin is allowed on both sides of the group. With defaults this is 2 ×
        /// (7.890625 + 6) = 27.78125 text heights.
        /// </summary>
        public static double BandKOutOfViews(double chainEstimate = 1.5, double marginK = 6.0)
        {
            return 2.0 * (HaloK(chainEstimate) + marginK);
        }

        /// <summary>
        /// Each inner gap between views adds gapCoef text heights. A negative coefficient or count
        /// contributes nothing.
        /// </summary>
        public static double BandKForLayout(double gapCoef, int gapCount,
            double chainEstimate = 1.5, double marginK = 6.0)
        {
            double inner = gapCoef > 0 ? gapCoef : 0;
            return inner * Math.Max(0, gapCount) + BandKOutOfViews(chainEstimate, marginK);
        }

        /// <summary>
        /// The paper model is paper = lim·th / (groupW + bandK·th), solved here for th. For groupW
        /// 1000, paper 3 mm and bandK 27.78125: den = 268.71 − 83.34 ≈ 185.37, so th ≈ 16.18. A
        /// denominator at or below 2% of lim means the requested paper size cannot be reached, and
        /// the method returns 0.
        /// </summary>
        public static double ThForPaper(double groupW, double paperMM, double bandK)
        {
            if (groupW <= 0.01 || paperMM <= 0.01 || bandK <= 0.01) return 0;
            double lim = A4FitWidthMM;
            double den = lim - paperMM * bandK;
            if (den <= lim * 0.02) return 0;
            return paperMM * groupW / den;
        }

        /// <summary>
        /// This is the forward form of the same model. Checking the previous example: 268.71 ×
        /// 16.18 / (1000 + 27.78 × 16.18) ≈ 3.0 mm.
        /// </summary>
        public static double PaperHeightOf(double th, double groupW, double bandK)
        {
            if (th <= 0.01 || groupW <= 0.01) return 0;
            return A4FitWidthMM * th / (groupW + bandK * th);
        }

        /// <summary>
        /// This is the limit of PaperHeightOf as th grows without bound, the largest paper text
        /// size any text height can give.
        /// </summary>
        public static double MaxPaperMM(double bandK)
        {
            return bandK > 0.01 ? A4FitWidthMM / bandK : 0;
        }

        /// <summary>
        /// The text height is capped at one eighth of the group's smaller side. For example, boxMin
        /// 600 caps th at 75. When ThForPaper returns 0 because the paper size is unreachable, the
        /// cap itself is used. paperActual is recomputed from the final th, so it reports the
        /// printed size actually obtained.
        /// </summary>
        public static double ThFromPaperMM(double groupW, double boxMin, double paperMM,
            double bandK, out double paperActual)
        {
            paperActual = 0;
            if (groupW <= 0.01 || paperMM <= 0.01 || bandK <= 0.01) return 0;
            double th = ThForPaper(groupW, paperMM, bandK);
            double cap = boxMin > 0.01 ? boxMin / 8.0 : 0;
            if (cap > 0.01 && (th <= 0 || th > cap)) th = cap;
            if (th <= 0.01) return 0;
            paperActual = PaperHeightOf(th, groupW, bandK);
            return th;
        }

        /// <summary>
        /// Always returns a result object. When g is null it comes back empty. All entities are
        /// added through the caller's transaction into model space, and the caller still has to
        /// commit.
        /// </summary>
        public static DimResult Annotate(Database db, Transaction tr, ViewMarker.GroupSnap g, double textDiv,
            Vector3d? mainDir = null, bool skipInfoBlock = false)
        {
            DimResult r = new DimResult();
            // These resets must come first, so that chain offsets and leader row avoidance use the
            // current settings and never see rows from a previous drawing.
            LeaderRows.Clear();
            ApplyTunables();
            if (g == null) return r;

            r.BoardCount = g.Boards.Count;
            r.HoleCount = g.Holes.Count;
            r.PickCount = g.PickCount;
            if (g.HoleRepaired > 0)
                r.Skips.Add("清单里有 " + g.HoleRepaired + " 条孔的**轴写反了**（矮胖圆柱被当成横向），本次出图已按板件几何自动修正，**不用重做打孔**：" + g.RepairedSample);
            if (g.HoleFromGeometry == 0 && g.Holes.Count > 0)
                r.Skips.Add("本次**几何采孔 0 个**（" + (ShopDrawing.LastGeomHoleError.Length > 0 ? "抛异常：" + ShopDrawing.LastGeomHoleError : "Brep 里没有完整圆口边，认出 " + ShopDrawing.LastGeomCircleCount + " 个圆") + "）⇒ 孔的轴/深度只能信孔清单");
            // Hole chains, centers and slot dimensioning run only when one board is recognized or
            // exactly one entity was picked. Otherwise only overall sizes and the table are drawn.
            r.SingleBoard = g.Boards.Count == 1 || g.PickCount == 1;

            // With boards but no holes in the snapshot, holes are re-read from live solids.
            // HoleCount is refreshed so the summary reports what was refilled.
            if (g.Holes.Count == 0 && g.Boards.Count > 0)
            {
                int kept; int badH = ViewMarker.RefillHolesFromLiveSolids(db, tr, g, out kept);
                r.HoleCount = g.Holes.Count;
                if (badH > 0)
                    r.Skips.Add("标记里没有孔 → 已从图纸里还在的 3D 实体重新采到 " + badH + " 个孔（清单 " + g.HoleFromManifest
                        + "／孔块 " + g.HoleFromBlocks + "／几何识别 " + g.HoleFromGeometry + "）");
                else if (kept > 0)
                    r.Skips.Add(kept + " 块板找不到可自证的活实体（Handle 被复用或实体已删） → 孔位补不上，请重新出一次三视图");
            }

            BlockTableRecord btr = tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),
                OpenMode.ForWrite) as BlockTableRecord;
            if (btr == null)
            {
                r.Skips.Add("找不到模型空间块表记录");
                return r;
            }

            // Boxes are keyed by view name, so a later view with the same name replaces the
            // earlier box. The union in all still contains both.
            Dictionary<string, Box2> boxes = new Dictionary<string, Box2>();
            Box2 all = Box2.Empty();
            foreach (ViewMarker.ViewSnap v in g.Views)
            {
                Box2 b = ViewBox(tr, v, g);
                if (!b.Valid)
                {
                    r.Skips.Add("视图「" + v.Name + "」没有落位图形，也没法从板件投影推算，跳过");
                    continue;
                }
                boxes[v.Name] = b;
                all.Union(b);
            }

            if (!all.Valid) { r.Skips.Add("整组都没有可用包围盒，标注中止"); return r; }

            double maxViewW = 0;
            foreach (KeyValuePair<string, Box2> kv in boxes)
            {
                double iw = kv.Value.MaxX - kv.Value.MinX;
                if (iw > maxViewW) maxViewW = iw;
            }
            double allW = all.MaxX - all.MinX;
            double allH = all.MaxY - all.MinY;
            double boxMin = Math.Min(allW, allH);
            // The band uses the default 1.5 chain estimate and a margin of 6, the same figures
            // HaloK uses for the gap cap below.
            double bandK = ViewDim.BandKOutOfViews();
            double wantPaper = 0, paperActual = 0, th;
            // Text height is chosen in this order. An explicit textDiv gives width / textDiv.
            // Otherwise a configured paper size is solved through ThFromPaperMM. Otherwise the
            // configured divisor or AutoTextDiv is used. wantPaper is reset whenever the paper
            // path is not the one used, so the gap cap below applies only in paper mode.
            try
            {
                ViewsFlatSettings.Settings cfg = ViewsFlatSettings.Load();
                if (textDiv > 0.01)
                {
                    th = maxViewW > 0.01 ? maxViewW / textDiv : ViewDim.DefInfoGapK;
                }
                else
                {
                    wantPaper = cfg.DimTextPaperMM;
                    if (wantPaper > 0.01)
                        th = ThFromPaperMM(allW, boxMin, wantPaper, bandK, out paperActual);
                    else
                        th = 0;
                    if (th <= 0.01)
                    {
                        double div = cfg.DimTextDiv;
                        if (div <= 0.01) div = ViewDim.AutoTextDiv;
                        th = maxViewW > 0.01 ? maxViewW / div : ViewDim.DefInfoGapK;
                        wantPaper = 0;
                    }
                }
            }
            catch
            {
                th = maxViewW > 0.01 ? maxViewW / ViewDim.AutoTextDiv : ViewDim.DefInfoGapK;
                wantPaper = 0;
            }
            // The floor is the drawing's own Dimtxt when positive, else DefInfoGapK. For example,
            // a computed 1.8 in a drawing with Dimtxt 2.5 becomes 2.5.
            if (th <= 0.01) th = maxViewW > 0.01 ? maxViewW / ViewDim.AutoTextDiv : ViewDim.DefInfoGapK;
            {
                double floor = ViewDim.DefInfoGapK;
                try { double dimt = db.Dimtxt; if (dimt > 0.01) floor = dimt; } catch { }
                if (th < floor) th = floor;
            }
            // In paper mode with several views, th is limited so that 1.15 halos fit in the
            // smallest gap between adjacent views. A gap of 100 caps th at 100 / (1.15 × 7.890625)
            // ≈ 11.02, and the printed size is recomputed.
            if (wantPaper > 0.01 && th > 0.01 && boxes.Count > 1)
            {
                double minGap = MinAdjacentGap(boxes);
                if (minGap > 0.01)
                {
                    double capA = minGap / (1.15 * HaloK());
                    if (th > capA) { th = capA; paperActual = PaperHeightOf(th, allW, bandK); }
                }
            }
            r.TextH = th;
            r.TextPaperMM = paperActual;
            r.TextPaperWant = wantPaper;
            r.TextBandK = bandK;
            r.TextGroupW = allW;
            r.TextMaxPaperMM = MaxPaperMM(bandK);
            ObjectId layDim = EnsureLayer(db, tr, DimLayer);
            ObjectId layInfo = EnsureLayer(db, tr, InfoLayer);
            bool uFont;
            // A null text style ID means the style could not be found or created here, so another
            // style factory is tried.
            ObjectId cn = EnsureDimTextStyle(db, tr, out uFont);
            if (cn.IsNull)
                cn = CommandsAutoHole.CreateCnStyle(db, tr);
            bool uDim;
            // With a user dimension style, its own text height is read back and replaces th. Chain
            // offsets, leaders and the table then scale with the text the style actually draws.
            ObjectId dimStyle = EnsureDimStyle(db, tr, th, cn, out uDim);
            if (uDim)
            {
                double tn = LorvitorStyles.ReadDimTextHeight(db, tr, dimStyle);
                if (tn > 0.01 && Math.Abs(tn - th) > 0.01)
                {
                    th = tn;
                    r.Skips.Add("标注样式用你自己的「" + LorvitorStyles.CfgDimName() + "」→ 字高按它读出的 " + Num(th) + " 走（设置里的「标注字高比例」对这种情况不生效）");
                }
            }

            // The plan stays empty unless it is a single board with holes. PlanSlots may still add
            // plans for views that only carry slots.
            Dictionary<string, ChainPlan> plan = new Dictionary<string, ChainPlan>();
            if (r.SingleBoard && g.Holes.Count > 0 && g.Boards.Count > 0)
            {
                int offTotal;
                plan = PlanChains(g, th, mainDir, out offTotal);
                r.OffBoard = offTotal;
            }

            List<SlotHit> slotHits = new List<SlotHit>();
            PlanSlots(db, tr, g, th, mainDir, plan, slotHits, r);

            Dictionary<string, double[]> planOuter = new Dictionary<string, double[]>();
            // This is the default offset of the overall dimensions. It grows to the largest
            // per-view need and is passed to DrawInfoBlock, so the table starts below every
            // overall dimension.
            double dimOut = th * (OuterGapK + LevelStepK);
            foreach (KeyValuePair<string, ChainPlan> pr in plan)
            {
                ChainPlan cp = pr.Value;
                double fu = 0, fd = 0, fr = 0, fl = 0;
                foreach (DimChain ch in cp.Chains)
                {
                    if (ch.Inside) continue;
                    double reach = Math.Min(ch.LineAt, ChainReach(ch, th));
                    if (ch.Horizontal)
                    {
                        if (reach < cp.Bb.MinY)
                        {
                            double e = cp.Bb.MinY - reach;
                            if (e > fd) fd = e;
                            double need2 = ch.TextEscaped ? e + th * TextEscapeK : e;
                            if (need2 > fr) fr = need2;
                        }
                    }
                    else
                    {
                        if (reach < cp.Bb.MinX)
                        {
                            double e = cp.Bb.MinX - reach;
                            if (e > fl) fl = e;
                            double need2 = ch.TextEscaped ? e + th * TextEscapeK : e;
                            if (need2 > fu) fu = need2;
                        }
                    }
                }
                // A side with no outside chain below or left of the board gets the base offset. It
                // adds one level when the view has any chain.
                double baseOut = th * (OuterGapK + (cp.Chains.Count > 0 ? LevelStepK : ChainGapK));
                double needH = fd > 0 ? Math.Max(fd + th * LevelStepK, fr + th * InnerClearK) : baseOut;
                double needV = fl > 0 ? Math.Max(fl + th * LevelStepK, fu + th * InnerClearK) : baseOut;
                planOuter[pr.Key] = new double[] { needH, needV };
                if (needH > dimOut) dimOut = needH;
                if (needV > dimOut) dimOut = needV;
            }

            foreach (ViewMarker.ViewSnap v in g.Views)
            {
                if (!boxes.ContainsKey(v.Name)) continue;
                Box2 b = boxes[v.Name];
                // Views not drawn at scale 1 are treated as axonometric. They get only AddIsoDims
                // from the first board and are excluded from every other step.
                if (Math.Abs(v.Scale - 1.0) > 1e-6)
                {
                    if (g.Boards.Count > 0) AddIsoDims(db, btr, tr, layDim, v, g.Boards[0], th, cn, r);
                    continue;
                }
                // The dimension text is fixed to the box size formatted by Num, rounded to at most
                // two decimals.
                string dimOverH = Num(b.MaxX - b.MinX);
                string dimOverV = Num(b.MaxY - b.MinY);
                double outH, outV;
                double[] po;
                if (planOuter.TryGetValue(v.Name, out po)) { outH = po[0]; outV = po[1]; }
                else { outH = outV = th * (OuterGapK + (plan.Count > 0 ? LevelStepK : ChainGapK)); }

                // Draws the width along the bottom edge outH below it, and the height along the
                // left edge outV to its left.
                AddDim(db, btr, tr, dimStyle, layDim,
                    new Point2d(b.MinX, b.MinY), new Point2d(b.MaxX, b.MinY),
                    new Point2d(b.MinX, b.MinY - outH), 0, dimOverH, r);
                AddDim(db, btr, tr, dimStyle, layDim,
                    new Point2d(b.MinX, b.MinY), new Point2d(b.MinX, b.MaxY),
                    new Point2d(b.MinX - outV, b.MinY), Math.PI / 2.0, dimOverV, r);
            }

            // Order matters. Hole leaders are placed first inside AnnotateHoles, so their rows are
            // already in LeaderRows when AddSlotLeaders looks for free rows.
            if (plan.Count > 0) AnnotateHoles(db, btr, tr, plan, th, dimStyle, layDim, cn, r);
            if (plan.Count > 0) AnnotateCenters(db, btr, tr, g, th, r);
            if (slotHits.Count > 0) AddSlotLeaders(db, btr, tr, g, slotHits, th, layDim, cn, r);

            // skipInfoBlock callers draw board identity in a title block elsewhere, so only a note
            // is recorded.
            if (!skipInfoBlock)
                DrawInfoBlock(db, btr, tr, g, all, dimOut, th, layInfo, cn, r);
            else
                r.Skips.Add("本次走「一板一图框」：跳过左下角 6 列信息表（板名/板号改写在图框右下角标题栏）");

            if (g.PickCount > 0 && g.Boards.Count == 0)
                r.Skips.Add("框选 " + g.PickCount + " 个实体，但没有一个带板件身份或孔清单 → 明细表与孔位都标不出来。手工建模的板请先跑一次「板件定义」并「批量打孔」；XML 建模的板要用本版重新建模（孔清单写在 PELTAREN_3D_HOLES）");
            if (r.SingleBoard && g.Holes.Count == 0)
                r.Skips.Add("单板场景但一个孔都没收到 → 孔位尺寸链与孔径引线都标不出来。已试过：PELTAREN_3D_HOLES 清单、板件范围内的孔块引用、实体 Brep 几何实测 —— 三条都空说明这板上确实没有可识别的孔");
            if (!r.SingleBoard && g.Holes.Count > 0)
                r.Skips.Add("收到 " + g.Holes.Count + " 个孔，但认成 " + g.Boards.Count + " 块板 → 按整柜处理，只标外形总尺寸 + 明细表（孔位尺寸链只在单板时标）。如果这其实是单板，请**只框选那一块板**再出一次图");

            // A hole is reported as orphan when no scale-1 view faces its axis. Only the first
            // three are listed, with their axis and position.
            if (r.SingleBoard && g.Holes.Count > 0)
            {
                List<ViewMarker.HoleSnap> orphan = new List<ViewMarker.HoleSnap>();
                foreach (ViewMarker.HoleSnap h in g.Holes)
                {
                    bool seen = false;
                    foreach (ViewMarker.ViewSnap v in g.Views)
                    {
                        if (Math.Abs(v.Scale - 1.0) > 1e-6) continue;
                        if (v.IsFacing(h.Axis)) { seen = true; break; }
                    }
                    if (!seen) orphan.Add(h);
                }
                if (orphan.Count > 0)
                {
                    StringBuilder ob = new StringBuilder();
                    ob.Append("有 ").Append(orphan.Count).Append(" 个孔的轴向与三张正交视图的视线都不平行（夹角都大于 65°）→ 图上没有它的圆口，标不出来。已知有：");
                    for (int i = 0; i < Math.Min(orphan.Count, 3); i++)
                    {
                        ViewMarker.HoleSnap h = orphan[i];
                        ob.Append("\n      · ").Append(HoleLabel(h))
                          .Append(" 轴(").Append(Num(h.Axis.X)).Append(",").Append(Num(h.Axis.Y)).Append(",").Append(Num(h.Axis.Z)).Append(")")
                          .Append(" 位置(").Append(Num(h.P.X)).Append(",").Append(Num(h.P.Y)).Append(",").Append(Num(h.P.Z)).Append(")");
                    }
                    r.Skips.Add(ob.ToString());
                }
                {
                    // Counts blind holes with no measured depth. Their labels end in "×?", and the
                    // note tells the user why.
                    int blind = 0;
                    foreach (ViewMarker.HoleSnap h in g.Holes)
                        if (!h.Through && h.Depth <= 0.01) blind++;
                    if (blind > 0)
                        r.Skips.Add(blind + " 个盲孔的深度量不出来（孔底不是完整的圆口，比如钻尖），引线里显示成 Φ8×? —— 用本版重新跑一次「批量打孔」＋「出三视图」即可带上实测深度");
                    if (r.CenterSkipped > 0)
                        r.Skips.Add(r.CenterSkipped + " 处圆心标记/中心线没画：该孔的直径或深度没量出来，硬画会跟图上图形对不上，所以不猜。用本版重新跑一次「批量打孔」＋「出三视图」可补上");
                }
            }

            // Adds one note per plan listing row and column chain counts, shared rows or columns,
            // and whether the coarse fallback was used. Each chain is listed with its line
            // position and segment count.
            if (plan.Count > 0)
            {
                StringBuilder cs = new StringBuilder();
                cs.Append("孔位链（行链量 X、列链量 Y；每条只标属于它的那一排/列）：");
                foreach (KeyValuePair<string, ChainPlan> pr in plan)
                {
                    ChainPlan cp = pr.Value;
                    int nH = 0, nV = 0;
                    foreach (DimChain ch in cp.Chains) { if (ch.Horizontal) nH++; else nV++; }
                    cs.Append("\n   · ").Append(pr.Key).Append(" → 行链 ").Append(nH).Append(" 条、列链 ").Append(nV).Append(" 条");
                    if (cp.SavedRows > 0) cs.Append("（同 X 的另有 ").Append(cp.SavedRows).Append(" 排共用 → 没重复标）");
                    if (cp.SavedCols > 0) cs.Append("（同 Y 的另有 ").Append(cp.SavedCols).Append(" 列共用 → 没重复标）");
                    if (cp.CoarseFallback) cs.Append("；★ 链超过 ").Append(MaxChainsPerAxis).Append(" 条 → 这个轴向退回「整板一条链」");
                    foreach (DimChain ch in cp.Chains)
                        cs.Append("\n        ").Append(ch.Tag).Append(ch.Inside ? " → 板内 " : " → 板外 ").Append("尺寸线 ")
                          .Append(ch.Horizontal ? "y=" : "x=").Append(Num(ch.LineAt)).Append("（").Append(ch.Stations.Count - 1).Append(" 段）");
                }
                r.Skips.Add(cs.ToString());
            }

            return r;
        }

        /// <summary>
        /// Draws only two overall dimensions for a rectangle and returns how many were created. Any
        /// exception is swallowed and reports the count reached so far (0 if none). The local th
        /// first holds a divisor: textDiv, else the configured DimTextDiv, else AutoTextDiv. Only
        /// then does it become width / (divisor × DegradeDivK), floored at Dimtxt or 2.5. No text
        /// style is passed to EnsureDimStyle.
        /// </summary>
        public static int AnnotateOutline(Database db, Transaction tr,
            double minX, double minY, double maxX, double maxY, double textDiv)
        {
            int n = 0;
            try
            {
                ApplyTunables();
                BlockTableRecord btr = tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),
                    OpenMode.ForWrite) as BlockTableRecord;
                if (btr == null) return 0;

                double th = textDiv;
                if (th <= 0.01)
                {
                    try { double d = ViewsFlatSettings.Load().DimTextDiv; if (d > 0.01) th = d; } catch { }
                }
                if (th <= 0.01) th = AutoTextDiv;
                th = (maxX - minX) / (th * DegradeDivK);
                double floorO = DefInfoGapK;
                try { double dimt = db.Dimtxt; if (dimt > 0.01) floorO = dimt; } catch { }
                if (th < floorO) th = floorO;

                ObjectId layDim = EnsureLayer(db, tr, DimLayer);
                bool uDim;
                ObjectId dimStyle = EnsureDimStyle(db, tr, th, ObjectId.Null, out uDim);

                DimResult r = new DimResult { TextH = th };
                double outer = th * OuterGapK;
                AddDim(db, btr, tr, dimStyle, layDim,
                    new Point2d(minX, minY), new Point2d(maxX, minY),
                    new Point2d(minX, minY - outer), 0, null, r);
                AddDim(db, btr, tr, dimStyle, layDim,
                    new Point2d(minX, minY), new Point2d(minX, maxY),
                    new Point2d(minX - outer, minY), Math.PI / 2.0, null, r);
                n = r.Dims;
            }
            catch { }
            return n;
        }

        /// <summary>
        /// An empty box has Min above Max, so Valid is false. Union ignores invalid boxes, and From
        /// on no points returns an empty box. Box2 is a struct, so Union changes only the variable
        /// it is called on.
        /// </summary>
        private struct Box2
        {
            public double MinX, MinY, MaxX, MaxY;
            public bool Valid { get { return MaxX >= MinX && MaxY >= MinY; } }

            public static Box2 Empty() { return new Box2 { MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue }; }

            public static Box2 From(IEnumerable<Point2d> pts)
            {
                Box2 b = Empty();
                foreach (Point2d p in pts)
                {
                    if (p.X < b.MinX) b.MinX = p.X;
                    if (p.Y < b.MinY) b.MinY = p.Y;
                    if (p.X > b.MaxX) b.MaxX = p.X;
                    if (p.Y > b.MaxY) b.MaxY = p.Y;
                }
                return b;
            }

            public void Union(Box2 o)
            {
                if (!o.Valid) return;
                if (o.MinX < MinX) MinX = o.MinX;
                if (o.MinY < MinY) MinY = o.MinY;
                if (o.MaxX > MaxX) MaxX = o.MaxX;
                if (o.MaxY > MaxY) MaxY = o.MaxY;
            }
        }

        /// <summary>
        /// Collects counters and notes for one Annotate run. Summary turns them into the report
        /// text.
        /// </summary>
        public class DimResult
        {
            public int Dims;
            public int Leaders;
            public int CenterMarks, CenterLines, CenterSkipped;
            public int InfoRows;
            public bool SingleBoard;
            public int BoardCount;
            public int HoleCount;
            public int PickCount;
            public double TextH;
            public double TextPaperMM;
            public double TextPaperWant;
            public double TextBandK;
            public double TextGroupW;
            public double TextMaxPaperMM;
            public int OffBoard;
            public int Staggered;
            public int SymmetricCollapsed;
            public int SlotOnBoard;
            public int SlotLegacy;
            public int SlotNoChain;
            public int SlotLeaders;
            public int SlotDims;
            public int SlotNotVisible;
            public int SlotWholeCabinet;
            public int SlotStale;
            public int SlotNoChainTilt;
            public int SlotNoChainEdge;
            public int SlotNoChainDup;
            public int SlotNoChainCap;
            public string SlotStaleWhy = "";
            public string SlotPickSample = "";
            public List<string> Skips = new List<string>();

            /// <summary>
            /// Only the first eight Skips are printed, with the rest counted. The extra warning
            /// counts notes that start with the hole prefix, excluding the chain summary note that
            /// starts with the longer chain prefix.
            /// </summary>
            public string Summary()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("自动标注：").Append(Dims).Append(" 条尺寸");
                if (Leaders > 0) sb.Append("、").Append(Leaders).Append(" 条孔引线");
                if (CenterMarks > 0 || CenterLines > 0)
                    sb.Append("、圆心标记 ").Append(CenterMarks).Append(" 个、直孔中心线 ").Append(CenterLines).Append(" 条");
                if (InfoRows > 0) sb.Append("、信息块 ").Append(InfoRows).Append(" 行");
                if (SlotLeaders > 0 || SlotDims > 0)
                    sb.Append("、槽标注 ").Append(SlotDims).Append(" 段定位尺寸 + ").Append(SlotLeaders).Append(" 条槽引线");
                sb.Append("（字高 ").Append(Num(TextH)).Append("；");
                sb.Append(SingleBoard ? "单板场景 → 该标孔位尺寸链 + 标题栏）" : "整柜场景 → 只标外形总尺寸 + 明细表）");
                sb.Append("\n   采集：框选 ").Append(PickCount).Append(" 个实体 → 认成 ").Append(BoardCount).Append(" 块板、").Append(HoleCount).Append(" 个孔");
                if (OffBoard > 0)
                    sb.Append("\n   ⚠ 有 ").Append(OffBoard).Append(" 个孔投影后落到板框之外（孔清单是板被移动前的旧坐标）" +
                        "→ 已跳过不标，免得拉出横穿整图的尺寸界线");
                if (Staggered > 0)
                    sb.Append("\n   ℹ 有 ").Append(Staggered).Append(" 段短尺寸按「隔段错层」摆的（每段都短到放不下文字，直接排会两两重叠）" +
                        "—— 尺寸值不变，只是隔一段往外挪一层");
                if (SymmetricCollapsed > 0)
                    sb.Append("\n   ℹ 有 ").Append(SymmetricCollapsed).Append(" 处「孔在板件正中的对称尺寸」**只标了一半**")
                      .Append("（如孔心到两边的「7.5 + 7.5」只标一个 7.5）")
                      .Append("—— 尺寸不缺：另一半可由同方向的外形总尺寸减出来（15 − 7.5 = 7.5）");
                if (SlotNoChain > 0)
                {
                    sb.Append("\n   ℹ 有 ").Append(SlotNoChain).Append(" 条槽「只给了引线、没给定位尺寸链」。分因：");
                    if (SlotNoChainTilt > 0)
                        sb.Append("\n      · ").Append(SlotNoChainTilt).Append(" 条：开口矩形的两条边在图上都不沿视图轴（斜槽 / 任意方向槽）")
                          .Append("—— 量出来的不是真尺寸，所以不标。");
                    if (SlotNoChainEdge > 0)
                        sb.Append("\n      · ").Append(SlotNoChainEdge).Append(" 条：槽的两条边都在板外或紧贴板边（槽长≈板长，或槽跑出板了）")
                          .Append("—— 建出来会有长度为 0 的段，不建。");
                    if (SlotNoChainDup > 0)
                        sb.Append("\n      · ").Append(SlotNoChainDup).Append(" 条：与已有的同方向尺寸链站点完全相同（同一位置的两条平行槽）")
                          .Append("—— 照孔链同一口径去重。");
                    if (SlotNoChainCap > 0)
                        sb.Append("\n      · ").Append(SlotNoChainCap).Append(" 条：该方向尺寸链已达上限（面板「每轴最多链数」= ")
                          .Append(ViewDim.MaxChainsPerAxis).Append("）—— 把它调大就能标出来。");
                    if (SlotPickSample.Length > 0)
                        sb.Append("\n      槽挑中的视图（抽样）：").Append(SlotPickSample);
                }
                if (SlotNotVisible > 0)
                    sb.Append("\n   ⚠ 有 ").Append(SlotNotVisible).Append(" 条槽**没有任何正交视图看得见**（开口朝向背对所有视图）→ 既没引线也没尺寸。");
                if (SlotWholeCabinet > 0)
                    sb.Append("\n   ℹ 板上有 ").Append(SlotWholeCabinet).Append(" 条槽，但本次是**整柜**场景 → 按与孔位链相同的规则只标外形总尺寸，槽不标。")
                      .Append("（要标槽请框选单块板出图）");
                if (SlotStale > 0)
                {
                    sb.Append("\n   ⚠ 有 ").Append(SlotStale).Append(" 条槽的记录跟这块板对不上（是平铺/翻转/复位之前留下的旧位置、旧朝向）")
                      .Append("→ 已全部跳过不标（硬标会画到板外、还会挑错视图）");
                    if (SlotStaleWhy.Length > 0)
                        sb.Append("\n      病根就一条：板被搬动时槽清单没跟着搬（现已修好）。补救分两种：")
                          .Append("\n       ① 这块板是平铺副本 ⇒ 对它重跑一次「板件平铺」，记录就与新位置对齐了；")
                          .Append("\n       ② 这块板没平铺过（源板）⇒ 那是记录本身写坏了，请把下面这句实测原文发我。")
                          .Append("\n      本次实测：").Append(SlotStaleWhy);
                }
                if (SlotLegacy > 0)
                    sb.Append("\n   ⚠ 有 ").Append(SlotLegacy).Append(" 条槽记录是**老格式**（`SLOT1`），本版记录格式已升到 `SLOT2`（多了「通槽」标志）→ 已全部忽略不标。")
                      .Append("\n      补救：把那批槽**重挖一遍**即可自动补成新格式（同一把刀、同一套余量 ⇒ 几何一模一样，不会重复记）。");
                int skipped = 0;
                foreach (string s in Skips) if (s.StartsWith("孔", StringComparison.Ordinal) && !s.StartsWith("孔位链", StringComparison.Ordinal)) skipped++;
                if (skipped > 0) sb.Append("\n   ⚠ 有 ").Append(skipped).Append(" 个孔没进任何视图（没有正对它的正交视图），孔位没标");
                if (Skips.Count > 0)
                {
                    sb.Append("\n   ⚠ 共 ").Append(Skips.Count).Append(" 处跳过：");
                    for (int i = 0; i < Math.Min(Skips.Count, 8); i++) sb.Append("\n      · ").Append(Skips[i]);
                    if (Skips.Count > 8) sb.Append("\n      · …（其余 ").Append(Skips.Count - 8).Append(" 处略）");
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Stations are sorted coordinates along the chain, including both board edges. LineAt is
        /// the cross-axis position of the dimension line. AnchorAt is the cross-axis position where
        /// extension lines start. Outward is ±1 for the side that staggered segments move to.
        /// ShortSeg turns on alternating staggering. TextEscaped marks a segment too short for its
        /// text.
        /// </summary>
        private sealed class DimChain
        {
            public string Tag = "";
            public bool Horizontal;
            public double LineAt;
            public double AnchorAt;
            public List<double> Stations = new List<double>();
            public bool Inside;
            public double Outward = 1.0;
            public bool ShortSeg;
            public bool TextEscaped;
            public bool SymmetricCollapsed;
        }

        /// <summary>
        /// Holds one view's plan: its projected board box, the holes projected into it, and the
        /// chains. SavedRows and SavedCols count rows or columns merged into an identical chain.
        /// </summary>
        private sealed class ChainPlan
        {
            public ViewMarker.ViewSnap View;
            public ViewMarker.BoardSnap Board;
            public Box2 Bb;
            public List<KeyValuePair<ViewMarker.HoleSnap, Point2d>> Pairs = new List<KeyValuePair<ViewMarker.HoleSnap, Point2d>>();
            public List<DimChain> Chains = new List<DimChain>();
            public int SavedRows, SavedCols;
            public bool CoarseFallback;
        }

        /// <summary>
        /// SpanX and SpanY are the slot's projected extents along the view's right and up
        /// directions. AxisAligned means one slot edge runs exactly along the view's right
        /// direction.
        /// </summary>
        private sealed class SlotHit
        {
            public string View = "";
            public Point2d Center;
            public double W, L, D;
            public double SpanX, SpanY;
            public bool AxisAligned;
            public bool Through;
        }

        /// <summary>
        /// A slot is seen by a view only when its normal is within 60° of the view direction (dot ≥
        /// 0.5). Board extents must match within SlotFitTol. An empty string from AddSlotChain
        /// means the chain was added.
        /// </summary>
        private const double SlotFaceDot = 0.5;
        private const double SlotFitTol = 1.0;
        private const string SlotChainOk = "";
        /// <summary>
        /// In the whole-cabinet case this only counts slots on all boards and returns. On a single
        /// board each slot is placed on at most one view. Pass 0 accepts only the main view
        /// direction, and pass 1 accepts any facing scale-1 view. Every placed slot yields a leader
        /// hit. Axis-aligned slots also get location chains in that view's plan, creating the plan
        /// when holes produced none.
        /// </summary>
        private static void PlanSlots(Database db, Transaction tr, ViewMarker.GroupSnap g, double th,
            Vector3d? mainDir, Dictionary<string, ChainPlan> plan, List<SlotHit> hits, DimResult r)
        {
            if (g.Boards.Count == 0 || g.Views.Count == 0) return;
            ViewMarker.BoardSnap b = g.Boards[0];
            List<ShopDrawing.SlotMeta> slots = ReadLiveSlots(db, tr, b);
            if (!r.SingleBoard)
            {
                int tot = slots.Count;
                for (int i = 1; i < g.Boards.Count; i++)
                    tot += ReadLiveSlots(db, tr, g.Boards[i]).Count;
                if (tot > 0) r.SlotWholeCabinet = tot;
                return;
            }
            if (slots.Count == 0) return;
            r.SlotOnBoard = slots.Count;
            try
            {
                Entity beSt = ResolveBoardEntity(db, tr, b);
                if (beSt != null)
                {
                    int legacy = ShopDrawing.CountLegacySlotRecords(beSt);
                    if (legacy > 0) r.SlotLegacy += legacy;
                }
            }
            catch { }
            for (int k = 0; k < slots.Count; k++)
            {
                ShopDrawing.SlotMeta s = slots[k];
                Vector3d n, u, vDir;
                try { n = s.Normal.GetNormal(); u = s.U.GetNormal(); vDir = s.V.GetNormal(); }
                catch { continue; }
                string why;
                if (!ShopDrawing.SlotFitsBoard(s, b.Min, b.Max, SlotFitTol, out why))
                {
                    r.SlotStale++;
                    if (string.IsNullOrEmpty(r.SlotStaleWhy)) r.SlotStaleWhy = why;
                    continue;
                }
                bool placed = false;
                for (int pass = 0; pass < 2 && !placed; pass++)
                {
                    foreach (ViewMarker.ViewSnap v in g.Views)
                    {
                        if (pass == 0 && !IsMainViewDir(v, mainDir)) continue;
                        if (Math.Abs(v.Scale - 1.0) > 1e-6) continue;
                        if (v.Dir.Length < 1e-9) continue;
                        if (n.DotProduct(v.Dir.GetNormal()) < SlotFaceDot) continue;
                        Box2 bb = BoardBoxProjected(v, b);
                        if (!bb.Valid) continue;
                        Point2d c = v.Project(s.Center);
                        // Two tests are combined here. Projections onto Right near ±1 (within
                        // 0.001) mark an edge as horizontal on screen. The slot counts as
                        // axis-aligned only when exactly one of u and v is horizontal, so a slot
                        // parallel to the view plane with edges along the view axes qualifies.
                        double uxy = u.DotProduct(v.Right), uvy = u.DotProduct(v.Up);
                        double vxy = vDir.DotProduct(v.Right), vvy = vDir.DotProduct(v.Up);
                        const double axOn = 0.001;
                        bool uAx = Math.Abs(Math.Abs(uxy) - 1.0) < axOn;
                        bool vAx = Math.Abs(Math.Abs(vxy) - 1.0) < axOn;
                        bool axisAligned = (uAx != vAx);
                        SlotHit hIt = new SlotHit { View = v.Name, Center = c, W = s.Width, L = s.Length, D = s.Depth, AxisAligned = axisAligned, Through = s.Through };
                        if (axisAligned)
                        {
                            hIt.SpanX = uAx ? s.Width : s.Length;
                            hIt.SpanY = uAx ? s.Length  : s.Width;
                        }
                        else
                        {
                            // For a tilted slot the span is the extent of the rotated rectangle.
                            // For example, u along Right gives SpanX = Width and SpanY = Length,
                            // matching the aligned case.
                            hIt.SpanX = Math.Abs(uxy) * s.Width + Math.Abs(vxy) * s.Length;
                            hIt.SpanY = Math.Abs(uvy) * s.Width + Math.Abs(vvy) * s.Length;
                        }
                        hits.Add(hIt);
                        try
                        {
                            r.SlotPickSample = "槽心(" + Num(s.Center.X) + "," + Num(s.Center.Y) + "," + Num(s.Center.Z) + ") 法线(" + Num(n.X) + "," + Num(n.Y) + "," + Num(n.Z) + ") → " + v.Name
                                + "；Dir(" + Num(v.Dir.X) + "," + Num(v.Dir.Y) + "," + Num(v.Dir.Z) + ") Right(" + Num(v.Right.X) + "," + Num(v.Right.Y) + "," + Num(v.Right.Z) + ") Up(" + Num(v.Up.X) + "," + Num(v.Up.Y) + "," + Num(v.Up.Z) + ")"
                                + " uIsX=" + (uAx ? "1" : "0") + " vIsX=" + (vAx ? "1" : "0")
                                + " SpanX=" + Num(hIt.SpanX) + " SpanY=" + Num(hIt.SpanY)
                                + " 板框X[" + Num(bb.MinX) + "," + Num(bb.MaxX) + "] 板框Y[" + Num(bb.MinY) + "," + Num(bb.MaxY) + "]";
                        }
                        catch { }
                        if (axisAligned)
                        {
                            ChainPlan cPlan;
                            if (!plan.TryGetValue(v.Name, out cPlan))
                            {
                                cPlan = new ChainPlan { View = v, Board = b, Bb = bb };
                                plan[v.Name] = cPlan;
                            }
                            // X and Y chains are tried separately. One failing reason is enough to
                            // count the slot as lacking chains, and each reason also increments
                            // its own counter.
                            string whyX = AddSlotChain(cPlan, true, c.X, hIt.SpanX, bb.MinX, bb.MaxX, c.Y, th, r);
                            string whyY = AddSlotChain(cPlan, false, c.Y, hIt.SpanY, bb.MinY, bb.MaxY, c.X, th, r);
                            if (whyX.Length > 0 || whyY.Length > 0)
                            {
                                r.SlotNoChain++;
                                CountSlotNoChain(r, whyX); CountSlotNoChain(r, whyY);
                            }
                        }
                        else
                        {
                            r.SlotNoChain++; r.SlotNoChainTilt++;
                        }
                        placed = true;
                        break;
                    }
                }
                if (!placed) r.SlotNotVisible++;
            }
        }

        /// <summary>
        /// The stored handle is parsed as hexadecimal. Any parse or lookup failure, or an erased
        /// entity, yields null.
        /// </summary>
        private static Entity ResolveBoardEntity(Database db, Transaction tr, ViewMarker.BoardSnap b)
        {
            if (db == null || tr == null || b == null || string.IsNullOrEmpty(b.Handle)) return null;
            try
            {
                ObjectId oid;
                if (!db.TryGetObjectId(new Handle(Convert.ToInt64(b.Handle, 16)), out oid) || oid.IsNull) return null;
                Entity e = tr.GetObject(oid, OpenMode.ForRead, false) as Entity;
                if (e == null) return null;
                if (e.IsErased) return null;
                return e;
            }
            catch { return null; }
        }

        /// <summary>
        /// Slots are trusted only when the live entity's extents match the snapshot's board box
        /// within SlotFitTol on all six coordinates. A moved or replaced board, or any failure,
        /// gives an empty list, so stale slot data is not drawn.
        /// </summary>
        private static List<ShopDrawing.SlotMeta> ReadLiveSlots(Database db, Transaction tr, ViewMarker.BoardSnap b)
        {
            List<ShopDrawing.SlotMeta> none = new List<ShopDrawing.SlotMeta>();
            if (db == null || tr == null || b == null || string.IsNullOrEmpty(b.Handle)) return none;
            ObjectId oid;
            try
            {
                if (!db.TryGetObjectId(new Handle(Convert.ToInt64(b.Handle, 16)), out oid)) return none;
            }
            catch { return none; }
            if (oid.IsNull) return none;
            Entity beSt = null;
            try { beSt = tr.GetObject(oid, OpenMode.ForRead, false) as Entity; } catch { }
            if (beSt == null) return none;
            try { if (beSt.IsErased) return none; } catch { }
            try
            {
                Extents3d b2 = beSt.GeometricExtents;
                if (Math.Abs(b2.MinPoint.X - b.Min.X) > SlotFitTol
                    || Math.Abs(b2.MinPoint.Y - b.Min.Y) > SlotFitTol
                    || Math.Abs(b2.MinPoint.Z - b.Min.Z) > SlotFitTol
                    || Math.Abs(b2.MaxPoint.X - b.Max.X) > SlotFitTol
                    || Math.Abs(b2.MaxPoint.Y - b.Max.Y) > SlotFitTol
                    || Math.Abs(b2.MaxPoint.Z - b.Max.Z) > SlotFitTol)
                    return none;
            }
            catch { return none; }
            try
            {
                return ShopDrawing.ExtractSlotsFromManifest(beSt);
            }
            catch { return new List<ShopDrawing.SlotMeta>(); }
        }

        /// <summary>
        /// Maps the leading word of an AddSlotChain reason to a counter. Both the edge reason and
        /// the degenerate reason count as edge cases. A missing plan reason matches no prefix and
        /// is not counted.
        /// </summary>
        private static void CountSlotNoChain(DimResult r, string why)
        {
            if (r == null || string.IsNullOrEmpty(why)) return;
            if (why.StartsWith("斜槽", StringComparison.Ordinal)) r.SlotNoChainTilt++;
            else if (why.StartsWith("贴边", StringComparison.Ordinal)) r.SlotNoChainEdge++;
            else if (why.StartsWith("退化", StringComparison.Ordinal)) r.SlotNoChainEdge++;
            else if (why.StartsWith("重复", StringComparison.Ordinal)) r.SlotNoChainDup++;
            else if (why.StartsWith("上限", StringComparison.Ordinal)) r.SlotNoChainCap++;
        }

        /// <summary>
        /// The slot's two edges become stations only if they lie more than 0.1 inside the board
        /// range. For example, board 0..600 with a slot centre at 300 and span 20 gives stations 0,
        /// 290, 310, 600. A same-axis chain with identical stations or the per-axis cap rejects it.
        /// The returned reason strings must keep their leading words, because CountSlotNoChain
        /// matches on them.
        /// </summary>
        private static string AddSlotChain(ChainPlan cp, bool horizontal, double c, double span,
            double lo, double hi, double anchorAt, double th, DimResult r)
        {
            if (cp == null) return "无视图计划";
            if (span <= 0.1) return "退化（槽跨 " + Num(span) + " ≤ " + Num(0.1) + "，量不出尺寸）";
            double s1 = c - span * 0.5, s2 = c + span * 0.5;
            List<double> inner = new List<double>();
            if (s1 > lo + 0.1 && s1 < hi - 0.1) inner.Add(s1);
            if (s2 > lo + 0.1 && s2 < hi - 0.1) inner.Add(s2);
            if (inner.Count == 0) return "贴边（槽两边 " + Num(s1) + "/" + Num(s2) + " 都不在板内 [" + Num(lo) + "," + Num(hi) + "]，槽心 " + Num(c) + " 跨 " + Num(span) + "）";
            inner = DistinctSorted(inner);
            List<double> sts = new List<double> { lo };
            sts.AddRange(inner);
            sts.Add(hi);
            int same = 0;
            for (int i = 0; i < cp.Chains.Count; i++)
            {
                DimChain ch = cp.Chains[i];
                if (ch.Horizontal != horizontal) continue;
                if (SameSet(ch.Stations, sts)) return "重复（同站点集合的同轴链已存在）";
                same++;
            }
            if (same >= MaxChainsPerAxis)
                return "上限（该轴已有 " + same + " 条链，面板设定上限 " + MaxChainsPerAxis + "）";
            DimChain dc = new DimChain { Horizontal = horizontal, AnchorAt = anchorAt, Tag = (horizontal ? "槽 横 x=" : "槽 纵 y=") + Num(c) };
            dc.Stations.Add(lo);
            dc.Stations.AddRange(inner);
            dc.Stations.Add(hi);
            PickChainLine(cp, horizontal, anchorAt, th, false, out dc.LineAt, out dc.Inside);
            // FinishChain may collapse a symmetric three-station chain. SlotDims therefore counts
            // segments after it runs.
            FinishChain(dc, cp, horizontal, th);
            cp.Chains.Add(dc);
            r.SlotDims += Math.Max(0, dc.Stations.Count - 1);
            return SlotChainOk;
        }

        /// <summary>
        /// Angle and reach come from settings only inside 10–80° and 1–40 text heights, else 45°
        /// and 8. Hits are grouped by view, width, depth and through flag, so equal slots in one
        /// view share a leader labelled with their count. The arrow tip sits on the edge of the
        /// outermost slot on the chosen side.
        /// </summary>
        private static void AddSlotLeaders(Database db, BlockTableRecord btr, Transaction tr, ViewMarker.GroupSnap g,
            List<SlotHit> hits, double th, ObjectId layDim, ObjectId cn, DimResult r)
        {
            if (hits == null || hits.Count == 0 || g.Boards.Count == 0) return;
            double angleDeg = 45.0, reachK = 8.0;
            string sideMode = "自动";
            bool useML = false;
            try
            {
                ViewsFlatSettings.Settings cfg = ViewsFlatSettings.Load();
                if (cfg != null)
                {
                    if (cfg.LeaderAngleDeg >= 10.0 && cfg.LeaderAngleDeg <= 80.0) angleDeg = cfg.LeaderAngleDeg;
                    if (cfg.LeaderExtK >= 1.0 && cfg.LeaderExtK <= 40.0) reachK = cfg.LeaderExtK;
                    if (!string.IsNullOrEmpty(cfg.LeaderSide)) sideMode = cfg.LeaderSide;
                    useML = cfg.UseMLeader;
                }
            }
            catch { }
            double tan = Math.Tan(angleDeg * Math.PI / 180.0);
            double reachGap = th * reachK;
            double rowK = th * LeaderRowK, sepK = th * 1.5;
            ObjectId mlStyle = ObjectId.Null;
            if (useML)
            {
                bool uStyle; string want = LorvitorStyles.ResolveLeaderName(db, out uStyle);
                mlStyle = MLeaderUtil.EnsureStyle(db, tr, th, cn, want);
                if (mlStyle.IsNull)
                {
                    useML = false;
                    r.Skips.Add("多重引线样式 " + want + (uStyle ? "（你在设置里选的）" : "") + " 建不出来 → 本次槽引线改用与孔引线相同的手画版（位置与形状一致）");
                }
            }
            int mlFail = 0;
            Dictionary<string, Box2> views = new Dictionary<string, Box2>();
            foreach (ViewMarker.ViewSnap v in g.Views)
                if (!views.ContainsKey(v.Name)) views[v.Name] = BoardBoxProjected(v, g.Boards[0]);
            Dictionary<string, List<SlotHit>> bySlot = new Dictionary<string, List<SlotHit>>();
            List<string> order = new List<string>();
            foreach (SlotHit h in hits)
            {
                string sk = h.View + "@" + Num(h.W) + "x" + Num(h.D) + (h.Through ? "通槽" : "");
                if (!bySlot.ContainsKey(sk)) { bySlot[sk] = new List<SlotHit>(); order.Add(sk); }
                bySlot[sk].Add(h);
            }
            foreach (string sk in order)
            {
                List<SlotHit> grp = bySlot[sk];
                if (grp.Count == 0) continue;
                Box2 b;
                if (!views.TryGetValue(grp[0].View, out b) || !b.Valid) continue;
                double midX = (b.MinX + b.MaxX) * 0.5, midY = (b.MinY + b.MaxY) * 0.5;
                double avg = 0;
                for (int i = 0; i < grp.Count; i++) avg += grp[i].Center.X;
                bool toRight = LeaderToRight(sideMode, avg / Math.Max(grp.Count, 1), midX);
                double dir = toRight ? 1.0 : -1.0;
                SlotHit pick = grp[0];
                for (int i = 0; i < grp.Count; i++)
                    if (toRight ? (grp[i].Center.X > pick.Center.X) : (grp[i].Center.X < pick.Center.X)) pick = grp[i];
                // The elbow starts reachGap beyond the board edge on the chosen side. Example with
                // th 2: board MaxX 500 gives an elbow at 516, and a tip at x 480 gives a rise of
                // 36 at 45°.
                double xb = (toRight ? b.MaxX : b.MinX) + dir * reachGap;
                Point2d tip = new Point2d(pick.Center.X + dir * pick.SpanX * 0.5, pick.Center.Y);
                // Leaders for slots in the upper half rise and those in the lower half drop, so
                // text moves away from the board's centre line.
                double sg = pick.Center.Y >= midY ? 1 : -1;
                List<double> rows = LeaderRowsFor(pick.View);
                double yText = 0;
                // Up to eight tries. Whenever the text row lies within LeaderRowK·th of a row
                // already used in this view, the elbow moves outward by 1.5 th and the rise is
                // recomputed. After the last try the final position is used anyway.
                for (int t = 0; t < 8; t++)
                {
                    double horiz = Math.Abs(xb - tip.X);
                    yText = tip.Y + sg * Math.Max(horiz * tan, th * LeaderStepK);
                    bool conflict = false;
                    for (int i = 0; i < rows.Count; i++) if (Math.Abs(rows[i] - yText) < rowK) { conflict = true; break; }
                    if (!conflict) break;
                    xb += dir * sepK;
                }
                rows.Add(yText);
                string label = (grp.Count > 1 ? grp.Count + "-" : "") + "槽 " + Num(pick.W) + "×" + Num(pick.D) + (pick.Through ? "×通槽" : "");
                bool done = false;
                if (useML) { done = AddMLeaderLeader(btr, tr, db, mlStyle, tip, 0, yText, xb, toRight, label, th, layDim, cn); if (!done) mlFail++; }
                // AddLeader increments r.Leaders. The count is restored so a slot leader appears
                // only in SlotLeaders and not among the hole leaders.
                if (!done) { int bef = r.Leaders; AddLeader(btr, tr, tip, 0, yText, xb, toRight, label, th, layDim, cn, r); if (r.Leaders > bef) { r.Leaders = bef; done = true; } }
                if (done) r.SlotLeaders++;
            }
            if (mlFail > 0)
                r.Skips.Add(mlFail + " 条**槽**引线改用多重引线失败 → 已退回手画版（位置与形状一致，但不能双击编辑文字）");
        }

        /// <summary>
        /// A null view name maps to the empty key. The list is created on first use and returned by
        /// reference, so adding to it updates LeaderRows.
        /// </summary>
        private static List<double> LeaderRowsFor(string view)
        {
            string k = view ?? "";
            List<double> rs;
            if (!LeaderRows.TryGetValue(k, out rs)) { rs = new List<double>(); LeaderRows[k] = rs; }
            return rs;
        }

        /// <summary>
        /// Builds one leader per group of equal holes on the same side of the board. A first pass
        /// counts counterbore pairs whose diameter matches the parsed through diameter within 0.51,
        /// and that count becomes the quantity. The last match becomes the representative. Plain
        /// holes group by front or back and HoleKey. Counterbore groups use the representative's
        /// side.
        /// </summary>
        private static void AddHoleLeaders(Database db, BlockTableRecord btr, Transaction tr, ChainPlan cp,
            double th, ObjectId layDim, ObjectId cn, DimResult r)
        {
            if (cp.Pairs.Count == 0) return;
            Box2 bb = cp.Bb;
            Dictionary<string, List<KeyValuePair<ViewMarker.HoleSnap, Point2d>>> groups = new Dictionary<string, List<KeyValuePair<ViewMarker.HoleSnap, Point2d>>>();
            List<string> order = new List<string>();
            Dictionary<string, bool> backOf = new Dictionary<string, bool>();
            Dictionary<string, KeyValuePair<ViewMarker.HoleSnap, Point2d>> repOf = new Dictionary<string, KeyValuePair<ViewMarker.HoleSnap, Point2d>>();
            Dictionary<string, int> qtyOf = new Dictionary<string, int>();
            Dictionary<string, int> cbCount = new Dictionary<string, int>();
            Dictionary<string, KeyValuePair<ViewMarker.HoleSnap, Point2d>> cbRep = new Dictionary<string, KeyValuePair<ViewMarker.HoleSnap, Point2d>>();

            foreach (KeyValuePair<ViewMarker.HoleSnap, Point2d> pr in cp.Pairs)
            {
                double d, depth, pcb, pcdep;
                if (!ShopDrawing.TryParseCounterbore(pr.Key.Block, out d, out depth, out pcb, out pcdep)) continue;
                string hk = HoleKey(pr.Key);
                if (!cbCount.ContainsKey(hk)) { cbCount[hk] = 0; cbRep[hk] = pr; }
                if (Math.Abs(pr.Key.Dia - d) <= 0.51) { cbCount[hk] = cbCount[hk] + 1; cbRep[hk] = pr; }
            }

            foreach (KeyValuePair<ViewMarker.HoleSnap, Point2d> pr in cp.Pairs)
            {
                double d, depth, pcb, pcdep;
                if (ShopDrawing.TryParseCounterbore(pr.Key.Block, out d, out depth, out pcb, out pcdep))
                {
                    string hk = HoleKey(pr.Key);
                    KeyValuePair<ViewMarker.HoleSnap, Point2d> rep = cbRep.ContainsKey(hk) ? cbRep[hk] : pr;
                    bool isBack = IsBackFacing(rep.Key, cp.Board, cp.View);
                    string gk = "CB|" + hk + (isBack ? "|B" : "|F");
                    if (!groups.ContainsKey(gk))
                    {
                        groups[gk] = new List<KeyValuePair<ViewMarker.HoleSnap, Point2d>>();
                        order.Add(gk);
                        repOf[gk] = rep;
                        backOf[gk] = isBack;
                        qtyOf[gk] = cbCount.ContainsKey(hk) ? cbCount[hk] : 0;
                    }
                    groups[gk].Add(pr);
                }
                else
                {
                    bool isBack = IsBackFacing(pr.Key, cp.Board, cp.View);
                    string gk = (isBack ? "B|" : "F|") + HoleKey(pr.Key);
                    if (!groups.ContainsKey(gk))
                    {
                        groups[gk] = new List<KeyValuePair<ViewMarker.HoleSnap, Point2d>>();
                        order.Add(gk);
                        backOf[gk] = isBack;
                    }
                    groups[gk].Add(pr);
                }
            }

            // Groups without a counted quantity fall back to their size. Counterbore groups use
            // half rounded up, for example 5 entries give 3, and never less than 1.
            foreach (string gk in order)
            {
                if (!qtyOf.ContainsKey(gk)) qtyOf[gk] = 0;
                if (qtyOf[gk] <= 0)
                {
                    int cnt = groups[gk].Count;
                    qtyOf[gk] = gk.StartsWith("CB|", StringComparison.Ordinal) ? Math.Max(1, (cnt + 1) / 2) : cnt;
                }
            }

            double midX = (bb.MinX + bb.MaxX) * 0.5, midY = (bb.MinY + bb.MaxY) * 0.5;
            double angleDeg = 45.0, reachK = 8.0;
            string sideMode = "自动";
            try
            {
                ViewsFlatSettings.Settings cfg = ViewsFlatSettings.Load();
                if (cfg != null)
                {
                    if (cfg.LeaderAngleDeg >= 10.0 && cfg.LeaderAngleDeg <= 80.0) angleDeg = cfg.LeaderAngleDeg;
                    if (cfg.LeaderExtK >= 1.0 && cfg.LeaderExtK <= 40.0) reachK = cfg.LeaderExtK;
                    if (!string.IsNullOrEmpty(cfg.LeaderSide)) sideMode = cfg.LeaderSide;
                }
            }
            catch { }
            double tan = Math.Tan(angleDeg * Math.PI / 180.0);
            double reachGap = th * reachK;
            double rowK = th * LeaderRowK, sepK = th * 1.5;

            List<Tuple<Point2d, string, double, bool>> items = new List<Tuple<Point2d, string, double, bool>>();
            foreach (string gk in order)
            {
                List<KeyValuePair<ViewMarker.HoleSnap, Point2d>> grp = groups[gk];
                double sumX = 0;
                foreach (KeyValuePair<ViewMarker.HoleSnap, Point2d> pr in grp) sumX += pr.Value.X;
                bool toRight = LeaderToRight(sideMode, sumX / Math.Max(grp.Count, 1), midX);
                // The anchor is the group's hole farthest toward the leader side, so the leader
                // line does not cross the other holes in the group.
                Point2d anchor = grp[0].Value;
                foreach (KeyValuePair<ViewMarker.HoleSnap, Point2d> pr in grp)
                    if (toRight ? (pr.Value.X > anchor.X) : (pr.Value.X < anchor.X)) anchor = pr.Value;
                KeyValuePair<ViewMarker.HoleSnap, Point2d> rep = repOf.ContainsKey(gk) ? repOf[gk] : grp[0];
                int qty = qtyOf.ContainsKey(gk) && qtyOf[gk] > 0 ? qtyOf[gk] : grp.Count;
                string label = qty + "-" + (backOf[gk] ? "反面" : "") + HoleLabel(rep.Key);
                double halfDia;
                double d, depth, pcb, pcdep;
                // halfDia is the radius where the arrow stops. Counterbores use the parsed through
                // diameter. Zero means the arrow reaches the hole centre offset only by ArrowGapK.
                if (ShopDrawing.TryParseCounterbore(rep.Key.Block, out d, out depth, out pcb, out pcdep))
                    halfDia = d > 0.01 ? d * 0.5 : 0;
                else
                    halfDia = rep.Key.Dia > 0.01 ? rep.Key.Dia * 0.5 : 0;
                items.Add(Tuple.Create(anchor, label, halfDia, toRight));
            }
            // Leaders are placed from the highest anchor down, so upper holes claim text rows
            // first and lower ones are pushed outward.
            items.Sort((p, q) => q.Item1.Y.CompareTo(p.Item1.Y));

            bool useML = false;
            ObjectId mlStyle = ObjectId.Null;
            try { useML = ViewsFlatSettings.Load().UseMLeader; } catch { }
            if (useML)
            {
                bool uStyle; string want = LorvitorStyles.ResolveLeaderName(db, out uStyle);
                mlStyle = MLeaderUtil.EnsureStyle(db, tr, th, cn, want);
                if (mlStyle.IsNull)
                {
                    useML = false;
                    r.Skips.Add("多重引线样式 " + want + (uStyle ? "（你在设置里选的）" : "") + " 建不出来（CAD 不支持或样式表被锁） → 本次 " + items.Count + " 条孔引线全部退回手画版；在「出三视图 → 设置」里取消勾选「孔引线用多重引线」可去掉本提示");
                }
            }
            int mlFail = 0;
            // Rows are shared with slot leaders of the same view through LeaderRows, using the
            // same eight-try outward search as AddSlotLeaders.
            List<double> rows = LeaderRowsFor(cp.View == null ? "" : cp.View.Name);
            for (int i = 0; i < items.Count; i++)
            {
                Point2d anchor = items[i].Item1;
                bool toRight = items[i].Item4;
                double dir = toRight ? 1.0 : -1.0;
                double xb = (toRight ? bb.MaxX : bb.MinX) + dir * reachGap;
                double sg = anchor.Y >= midY ? 1 : -1;
                double yText = 0;
                for (int t = 0; t < 8; t++)
                {
                    double horiz = Math.Abs(xb - anchor.X);
                    yText = anchor.Y + sg * Math.Max(horiz * tan, th * LeaderStepK);
                    bool conflict = false;
                    foreach (double y in rows) if (Math.Abs(y - yText) < rowK) { conflict = true; break; }
                    if (!conflict) break;
                    xb += dir * sepK;
                }
                rows.Add(yText);
                if (useML && AddMLeaderLeader(btr, tr, db, mlStyle, anchor, items[i].Item3, yText, xb, toRight, items[i].Item2, th, layDim, cn))
                    r.Leaders++;
                else
                {
                    if (useML) mlFail++;
                    AddLeader(btr, tr, anchor, items[i].Item3, yText, xb, toRight, items[i].Item2, th, layDim, cn, r);
                }
            }
            if (mlFail > 0)
                r.Skips.Add(mlFail + " 条孔引线改用多重引线失败 → 已退回手画版（位置与形状一致，但不能双击编辑文字）");
        }

        /// <summary>
        /// The two fixed modes force a side. In auto mode, holes left of the board's middle get a
        /// leader to the right and the others to the left.
        /// </summary>
        private static bool LeaderToRight(string sideMode, double x, double midX)
        {
            if (sideMode == "一律左侧") return false;
            if (sideMode == "一律右侧") return true;
            return x < midX;
        }

        /// <summary>
        /// The tip is moved from the hole centre toward the elbow by radius plus ArrowGapK·th. When
        /// the elbow coincides with the anchor, a horizontal direction away from the text side is
        /// used. Any exception returns false so the caller can draw the manual leader.
        /// </summary>
        private static bool AddMLeaderLeader(BlockTableRecord btr, Transaction tr, Database db, ObjectId mlStyle,
            Point2d anchor, double halfDia, double yText, double xElbow, bool toRight, string text, double th,
            ObjectId layer, ObjectId cn)
        {
            try
            {
                Vector2d d = new Vector2d(xElbow - anchor.X, yText - anchor.Y);
                if (d.Length < 1e-9) d = new Vector2d(toRight ? -1.0 : +1.0, 0.0);
                d = d.GetNormal();
                Point2d tip = new Point2d(anchor.X + d.X * (halfDia + th * ArrowGapK),
                                          anchor.Y + d.Y * (halfDia + th * ArrowGapK));
                return MLeaderUtil.Add(btr, tr, db, mlStyle, tip, new Point2d(xElbow, yText), toRight,
                    th * LeaderTextK, text, th, layer, cn);
            }
            catch { return false; }
        }

        /// <summary>
        /// Segments of 0.1 or less are skipped. In outside chains with short segments, every odd
        /// segment moves outward by TierStepK·th. For example, stations 0, 10, 15, 20, 600 stagger
        /// the 10–15 and 20–600 segments. Leaders for the plan follow its chains.
        /// </summary>
        private static void AnnotateHoles(Database db, BlockTableRecord btr, Transaction tr,
            Dictionary<string, ChainPlan> plan, double th, ObjectId dimStyle, ObjectId layDim, ObjectId cn, DimResult r)
        {
            foreach (ChainPlan cp in plan.Values)
            {
                foreach (DimChain ch in cp.Chains)
                {
                    if (ch.SymmetricCollapsed) r.SymmetricCollapsed++;
                    for (int j = 0; j + 1 < ch.Stations.Count; j++)
                    {
                        double a = ch.Stations[j], c = ch.Stations[j + 1];
                        if (c - a <= 0.1) continue;
                        double lineAt = ch.LineAt;
                        if (ch.ShortSeg && !ch.Inside && (j % 2) == 1)
                        {
                            lineAt += ch.Outward * th * TierStepK;
                            r.Staggered++;
                        }
                        if (ch.Horizontal)
                            AddDim(db, btr, tr, dimStyle, layDim,
                                new Point2d(a, ch.AnchorAt), new Point2d(c, ch.AnchorAt),
                                new Point2d(a, lineAt), 0, null, r);
                        else
                            AddDim(db, btr, tr, dimStyle, layDim,
                                new Point2d(ch.AnchorAt, a), new Point2d(ch.AnchorAt, c),
                                new Point2d(lineAt, a), Math.PI / 2.0, null, r);
                    }
                }
                AddHoleLeaders(db, btr, tr, cp, th, layDim, cn, r);
            }
        }

        /// <summary>
        /// Only the same direction qualifies (dot &gt; 0.99). PlanChains uses the absolute value,
        /// so there an opposite view also counts as main.
        /// </summary>
        private static bool IsMainViewDir(ViewMarker.ViewSnap v, Vector3d? mainDir)
        {
            if (v == null || !mainDir.HasValue) return false;
            if (v.Dir.Length < 1e-9) return false;
            Vector3d ud = v.Dir.GetNormal();
            return ud.DotProduct(mainDir.Value.GetNormal()) > 0.99;
        }

        /// <summary>
        /// Only scale-1 views take part, and only the first board is used. A hole is kept when the
        /// view faces its axis. A blind back-face hole is kept only in the main view. Its
        /// projection must also fall within max(2, 4·th) of the board box. Holes outside that
        /// margin are counted in offBoardTotal instead of being dimensioned.
        /// </summary>
        private static Dictionary<string, ChainPlan> PlanChains(ViewMarker.GroupSnap g, double th,
            Vector3d? mainDir,
            out int offBoardTotal)
        {
            Dictionary<string, ChainPlan> plan = new Dictionary<string, ChainPlan>();
            offBoardTotal = 0;
            if (g.Boards.Count == 0) return plan;
            ViewMarker.BoardSnap b = g.Boards[0];
            foreach (ViewMarker.ViewSnap v in g.Views)
            {
                if (Math.Abs(v.Scale - 1.0) > 1e-6) continue;

                bool isMainView = mainDir.HasValue
                    && Math.Abs(v.Dir.DotProduct(mainDir.Value.GetNormal())) > 0.99;

                Box2 bb = BoardBoxProjected(v, b);
                if (!bb.Valid) continue;

                double halo = Math.Max(2.0, th * 4.0);
                bool hasFoot = bb.MaxX - bb.MinX > 1e-6 && bb.MaxY - bb.MinY > 1e-6;
                List<KeyValuePair<ViewMarker.HoleSnap, Point2d>> pairs =
                new List<KeyValuePair<ViewMarker.HoleSnap, Point2d>>();
                    int offHere = 0;
                foreach (ViewMarker.HoleSnap h in g.Holes)
                {
                    if (!v.IsFacing(h.Axis)) continue;

                    if (!isMainView && IsBackFacing(h, b, v)) continue;

                    Point2d p = v.Project(h.P);
                    if (hasFoot &&
                    (p.X < bb.MinX - halo || p.X > bb.MaxX + halo ||
                     p.Y < bb.MinY - halo || p.Y > bb.MaxY + halo))
                    {
                        offHere++;
                    continue;
                    }
                    pairs.Add(new KeyValuePair<ViewMarker.HoleSnap, Point2d>(h, p));
                }
                if (offHere > 0) offBoardTotal += offHere;
                if (pairs.Count == 0) continue;

                ChainPlan cp = new ChainPlan { View = v, Board = b, Bb = bb, Pairs = pairs };
                int savedRows, savedCols;
                // Rows (horizontal chains measuring X) are planned before columns. The column
                // chains' line positions then see the row chains already in cp.Chains when
                // PickChainLine counts crowding.
                PlanAxis(cp, true, th, out savedRows);
                PlanAxis(cp, false, th, out savedCols);
                cp.SavedRows = savedRows; cp.SavedCols = savedCols;
                if (cp.Chains.Count > 0) plan[v.Name] = cp;
            }
            return plan;
        }

        /// <summary>
        /// For horizontal chains, holes are banded by y within DupeTol of the first y in each band.
        /// Each band's distinct x values strictly inside the board become stations. Bands with
        /// identical station sets share one chain anchored at the topmost band. Example: holes at x
        /// 100 and 200 on rows y 50 and y 300, board 0..600, give one chain 0, 100, 200, 600
        /// anchored at y 300, with saved = 1.
        /// </summary>
        private static void PlanAxis(ChainPlan cp, bool horizontal, double th, out int saved)
        {
            saved = 0;
            if (cp.Pairs.Count == 0) return;
            Box2 bb = cp.Bb;
            Func<Point2d, double> along = p => horizontal ? p.X : p.Y;
            Func<Point2d, double> rep = p => horizontal ? p.Y : p.X;
            double lo = horizontal ? bb.MinX : bb.MinY, hi = horizontal ? bb.MaxX : bb.MaxY;
            double crossMin = horizontal ? bb.MinY : bb.MinX, crossMax = horizontal ? bb.MaxY : bb.MaxX;
            List<KeyValuePair<double, List<Point2d>>> bands = new List<KeyValuePair<double, List<Point2d>>>();
            foreach (KeyValuePair<ViewMarker.HoleSnap, Point2d> pr in cp.Pairs)
            {
                double rp = rep(pr.Value);
                int bi = -1;
                for (int i = 0; i < bands.Count; i++)
                    if (Math.Abs(bands[i].Key - rp) <= DupeTol) { bi = i; break; }
                if (bi < 0) { bands.Add(new KeyValuePair<double, List<Point2d>>(rp, new List<Point2d>())); bi = bands.Count - 1; }
                bands[bi].Value.Add(pr.Value);
            }
            if (bands.Count == 0) return;

            List<KeyValuePair<double, List<double>>> rows = new List<KeyValuePair<double, List<double>>>();
            foreach (KeyValuePair<double, List<Point2d>> b in bands)
            {
                List<double> ss = new List<double>();
                foreach (double s in DistinctSorted(b.Value.Select(along)))
                    if (s > lo + DupeTol && s < hi - DupeTol) ss.Add(s);
                if (ss.Count > 0) rows.Add(new KeyValuePair<double, List<double>>(b.Key, ss));
            }
            if (rows.Count == 0) return;

            List<KeyValuePair<double, List<double>>> cols = new List<KeyValuePair<double, List<double>>>();
            List<int> colRows = new List<int>();
            foreach (KeyValuePair<double, List<double>> row in rows.OrderByDescending(x => x.Key))
            {
                int hit = -1;
                for (int c = 0; c < cols.Count; c++)
                    if (SameSet(cols[c].Value, row.Value)) { hit = c; break; }
                if (hit < 0) { cols.Add(row); colRows.Add(1); }
                else { colRows[hit]++; saved++; }
            }
            // When more distinct chains than the cap remain, the whole direction is replaced by
            // one chain. It holds every distinct hole position and is anchored at the board's
            // middle. Saved is reset because nothing was merged.
            if (cols.Count > MaxChainsPerAxis)
            {

                List<double> all = new List<double> { lo };
                foreach (double s in DistinctSorted(cp.Pairs.Select(pr => along(pr.Value))))
                    if (s > lo + DupeTol && s < hi - DupeTol) all.Add(s);
                all.Add(hi);
                DimChain ch = new DimChain
                {
                    Horizontal = horizontal,
                    Stations = all,
                    AnchorAt = (crossMin + crossMax) * 0.5,
                    Tag = (horizontal ? "行" : "列") + "（整板合并）"
                };
                PickChainLine(cp, horizontal, ch.AnchorAt, th, false, out ch.LineAt, out ch.Inside);
                FinishChain(ch, cp, horizontal, th);
                cp.Chains.Add(ch);
                cp.CoarseFallback = true;
                saved = 0;
                return;
            }
            for (int c = 0; c < cols.Count; c++)
            {
                KeyValuePair<double, List<double>> pair = cols[c];
                DimChain ch = new DimChain { Horizontal = horizontal, AnchorAt = pair.Key };
                string ord = horizontal ? "行 y=" : "列 x=";
                string valT = Num(pair.Key);
                string multT = colRows[c] <= 1 ? "" : "（" + colRows[c] + (horizontal ? " 排" : " 列") + "共用）";
                ch.Tag = ord + valT + multT;
                ch.Stations.Add(lo);
                ch.Stations.AddRange(pair.Value);
                ch.Stations.Add(hi);
                PickChainLine(cp, horizontal, pair.Key, th, false, out ch.LineAt, out ch.Inside);
                FinishChain(ch, cp, horizontal, th);
                cp.Chains.Add(ch);
            }
        }

        /// <summary>
        /// Values are rounded to one decimal away from zero, and anything under 0.05 prints as "0".
        /// DimTextWidth uses the character count of this string. For example, 12.34 becomes "12.3",
        /// which is 2.8 text heights wide.
        /// </summary>
        private static string DimValueText(double v)
        {
            double nv = Math.Round(v, 1, MidpointRounding.AwayFromZero);
            if (Math.Abs(nv) < 0.05) return "0";
            return nv.ToString("0.#", CultureInfo.InvariantCulture);
        }
        private static double DimTextWidth(double segLen, double th)
        {
            return DimValueText(segLen).Length * DimDigitWidthK * th;
        }

        /// <summary>
        /// After the symmetric collapse, the chain counts as escaped when any segment is shorter
        /// than its estimated text plus TextFitClearK·th. Example with th 2: segment 1.5 prints
        /// "1.5", 4.2 + 0.3 &gt; 1.5, so it escapes. Staggering needs more than one segment.
        /// Outward points away from the board's middle on the side of the dimension line.
        /// </summary>
        private static void FinishChain(DimChain ch, ChainPlan cp, bool horizontal, double th)
        {
            CollapseSymmetric(ch);
            ch.TextEscaped = false;
            for (int i = 0; i + 1 < ch.Stations.Count; i++)
            {
                double len = Math.Abs(ch.Stations[i + 1] - ch.Stations[i]);
                if (DimTextWidth(len, th) + th * TextFitClearK > len)
                {
                    ch.TextEscaped = true;
                    break;
                }
            }
            ch.ShortSeg = ch.TextEscaped && ch.Stations.Count > 2;
            double mid = horizontal ? (cp.Bb.MinY + cp.Bb.MaxY) * 0.5 : (cp.Bb.MinX + cp.Bb.MaxX) * 0.5;
            ch.Outward = ch.LineAt >= mid ? +1.0 : -1.0;
        }

        /// <summary>
        /// Applies only to a chain with one interior point equidistant from both ends within
        /// DupeTol. For example, 0, 7.5, 15 drops the last station and keeps 0, 7.5. The other half
        /// follows from the overall dimension.
        /// </summary>
        private static void CollapseSymmetric(DimChain ch)
        {
            if (ch == null || ch.Stations == null || ch.Stations.Count != 3) return;
            double dMid = Math.Abs(ch.Stations[1] - ch.Stations[0]);
            double dEnd = Math.Abs(ch.Stations[2] - ch.Stations[1]);
            if (dMid <= DupeTol || dEnd <= DupeTol) return;
            if (Math.Abs(dMid - dEnd) > DupeTol) return;
            ch.Stations.RemoveAt(2);
            ch.SymmetricCollapsed = true;
        }

        /// <summary>
        /// Returns the position of the outermost line the chain draws, including the staggered
        /// tier, for Annotate's offset calculation.
        /// </summary>
        private static double ChainReach(DimChain ch, double th)
        {
            double lineAt = ch.LineAt;
            if (ch.ShortSeg && !ch.Inside) lineAt += ch.Outward * th * TierStepK;
            return lineAt;
        }

        /// <summary>
        /// Outside candidates sit beyond the board edge, one ChainStepK further for each outside
        /// chain already on that side. Example with th 2 and no chains: 400 + 4.3125 = 404.3125.
        /// Without preferInside, the side with fewer outside chains is tried first. On a tie, the
        /// side nearer the anchor is tried first. Inside candidates lie ChainNearK·th from the
        /// anchor and must keep ChainEdgePadK·th from both edges. Outside candidates are nudged but
        /// never rejected.
        /// </summary>
        private static bool PickChainLine(ChainPlan cp, bool horizontal, double rep, double th,
            bool preferInside, out double lineAt, out bool inside)
        {
            Box2 b = cp.Bb;
            double lo = horizontal ? b.MinY : b.MinX;
            double hi = horizontal ? b.MaxY : b.MaxX;
            double near = th * ChainNearK;
            double pad = th * ChainEdgePadK;
            double sep = th * ChainMinSepK;

            int outerNear = 0, outerFar = 0;
            double mid = (lo + hi) * 0.5;
            foreach (DimChain o in cp.Chains)
            {
                if (o.Horizontal != horizontal || o.Inside) continue;
                if (o.LineAt >= mid) outerNear++; else outerFar++;
            }
            double farOut = hi + th * (ChainOutK + ChainStepK * outerNear);
            double nearOut = lo - th * (ChainOutK + ChainStepK * outerFar);
            bool rightHeavy = (hi - rep) < (rep - lo);

            List<KeyValuePair<double, bool>> cand = new List<KeyValuePair<double, bool>>();
            if (preferInside)
            {
                cand.Add(new KeyValuePair<double, bool>(rep + near, true));
                cand.Add(new KeyValuePair<double, bool>(rep - near, true));
                cand.Add(new KeyValuePair<double, bool>(farOut, false));
                cand.Add(new KeyValuePair<double, bool>(nearOut, false));
            }
            else
            {
                bool firstIsNear = rightHeavy;
                if (outerNear != outerFar) firstIsNear = outerNear < outerFar;
                cand.Add(new KeyValuePair<double, bool>(firstIsNear ? farOut : nearOut, false));
                cand.Add(new KeyValuePair<double, bool>(firstIsNear ? nearOut : farOut, false));
                cand.Add(new KeyValuePair<double, bool>(rep + near, true));
                cand.Add(new KeyValuePair<double, bool>(rep - near, true));
            }

            foreach (KeyValuePair<double, bool> pr in cand)
            {
                double v = pr.Key;
                if (pr.Value)
                {
                    if (v + pad > hi || v - pad < lo) continue;
                    if (!Nudge(ref v, cp, horizontal, sep, (pr.Key >= rep) ? +1 : -1, lo + pad, hi - pad)) continue;
                }
                else
                {
                    Nudge(ref v, cp, horizontal, sep, (pr.Key >= hi) ? +1 : -1, double.MinValue, double.MaxValue);
                }
                lineAt = v; inside = pr.Value;
                return true;
            }
            lineAt = farOut; inside = false;
            return false;
        }

        /// <summary>
        /// Moves v by sep in dir until no same-axis chain line lies within sep. Returns false as
        /// soon as v leaves the limits. After eight moves it returns true even if still crowded.
        /// </summary>
        private static bool Nudge(ref double v, ChainPlan cp, bool horizontal, double sep, int dir, double loLim, double hiLim)
        {
            for (int t = 0; t < 8; t++)
            {
                bool crowded = false;
                foreach (DimChain o in cp.Chains)
                {
                    if (o.Horizontal != horizontal) continue;
                    if (Math.Abs(o.LineAt - v) < sep) { crowded = true; break; }
                }
                if (!crowded) return true;
                v = v + dir * sep;
                if (v < loLim || v > hiLim) return false;
            }
            return true;
        }

        /// <summary>
        /// Compares element by element within DupeTol. This only makes sense for lists sorted the
        /// same way, as DistinctSorted and the station lists produce.
        /// </summary>
        private static bool SameSet(List<double> a, List<double> b)
        {
            if (a == null || b == null || a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (Math.Abs(a[i] - b[i]) > DupeTol) return false;
            return true;
        }

        /// <summary>
        /// The extension factor comes from settings only within 0 to 5. Holes projecting outside
        /// the board box by more than max(2, 5% of its larger side) are skipped. A hole seen end-on
        /// (|axis·dir| &gt; 0.9) gets a cross. A hole seen side-on (&lt; 0.1) gets one centre line
        /// along its axis. Holes in between get nothing.
        /// </summary>
        private static void AnnotateCenters(Database db, BlockTableRecord btr, Transaction tr,
            ViewMarker.GroupSnap g, double th, DimResult r)
        {
            if (g.Boards.Count == 0 || g.Holes.Count == 0) return;
            ObjectId lay = EnsureCenterLayer(db, tr);
            if (lay.IsNull) { r.Skips.Add("圆心标记/中心线没标：建不出 " + CenterLayer + " 图层"); return; }
            ViewMarker.BoardSnap b = g.Boards[0];
            double k = CenterExtKDefault;
            try { double cfg = ViewsFlatSettings.Load().CenterExtK; if (cfg >= 0 && cfg <= 5) k = cfg; } catch { }
            bool skipNote = false;
            foreach (ViewMarker.ViewSnap v in g.Views)
            {
                if (Math.Abs(v.Scale - 1.0) > 1e-6) continue;
                Box2 vb = Box2.Empty();
                try { if (g.Boards.Count > 0) vb = BoardBoxProjected(v, g.Boards[0]); } catch { }
                bool vbOk = vb.MaxX - vb.MinX > 1e-6 && vb.MaxY - vb.MinY > 1e-6;
                double offTol = Math.Max(2.0, 0.05 * Math.Max(vb.MaxX - vb.MinX, vb.MaxY - vb.MinY));
                foreach (ViewMarker.HoleSnap h in g.Holes)
                {
                    double d = Math.Abs(h.Axis.DotProduct(v.Dir));
                    Point2d c = v.Project(h.P);
                    if (vbOk && (c.X < vb.MinX - offTol || c.X > vb.MaxX + offTol ||
                                 c.Y < vb.MinY - offTol || c.Y > vb.MaxY + offTol)) continue;
                    if (d > 0.9)
                    {
                        // A missing diameter means the cross cannot match the drawn circle, so the
                        // hole is counted as skipped. Example: Dia 8 gives radius 4, and ext = 0.2
                        // × 4 = 0.8, so each arm spans ±4.8.
                        if (h.Dia <= 0.01) { r.CenterSkipped++; continue; }
                        double half = h.Dia * 0.5 * v.Scale;
                        if (half <= 1e-6) { r.CenterSkipped++; continue; }
                        double ext = CenterExt(k, half);
                        AddLine(btr, tr, lay, new Point2d(c.X - half - ext, c.Y), new Point2d(c.X + half + ext, c.Y));
                        AddLine(btr, tr, lay, new Point2d(c.X, c.Y - half - ext), new Point2d(c.X, c.Y + half + ext));
                        r.CenterMarks++; NoteNonNativeCenter(ref skipNote, r);
                    }
                    else if (d < 0.1)
                    {
                        double rx = h.Axis.DotProduct(v.Right), ry = h.Axis.DotProduct(v.Up);
                        double al = Math.Sqrt(rx * rx + ry * ry);
                        if (al < 1e-6) { r.CenterSkipped++; continue; }
                        rx /= al; ry /= al;
                        // Without a measured depth, the hole's length is taken as the board's span
                        // along its axis. The centre line is centred at half that depth from the
                        // hole point and extended by the clamped extension at both ends.
                        double de = h.Depth > 0.01 ? h.Depth : BoardSpanAlong(b, h.Axis);
                        if (de <= 0.01) { r.CenterSkipped++; continue; }
                        Point3d mid3 = h.P + h.Axis * (de * 0.5);
                        Point2d m2 = v.Project(mid3);
                        double half = de * 0.5;
                        double ext = CenterExt(k, h.Dia > 0.01 ? h.Dia * 0.5 : half);
                        half += ext;
                        AddLine(btr, tr, lay, new Point2d(m2.X - rx * half, m2.Y - ry * half), new Point2d(m2.X + rx * half, m2.Y + ry * half));
                        r.CenterLines++; NoteNonNativeCenter(ref skipNote, r);
                    }
                }
            }
        }

        /// <summary>
        /// Example: k 0.2 and radius 40 give 8, clamped to the default maximum of 5 mm. Radius 1
        /// gives 0.2, raised to the 0.3 minimum.
        /// </summary>
        private static double CenterExt(double k, double halfRef)
        {
            double ext = k * Math.Abs(halfRef);
            if (ext < CenterExtMinMM) ext = CenterExtMinMM;
            if (ext > CenterExtMaxMM) ext = CenterExtMaxMM;
            return ext;
        }

        /// <summary>
        /// The explanation note is added at most once per AnnotateCenters call, through the
        /// caller's flag.
        /// </summary>
        private static void NoteNonNativeCenter(ref bool already, DimResult r)
        {
            if (already) return;
            already = true;
            r.Skips.Add("圆心标记 / 中心线是按 CAD 原生命令的**几何口径手画**的（十字臂长 = 半径 + 20%×半径，与 CENTERMARKEXTO 默认一致；点划线线型同 CENTERLTYPE） —— 形状与 CAD 一致，但不是可双击编辑的**关联对象**。原因：CAD 的 CENTERMARK / CENTERLINE 只能对**当前空间里的圆/线**发命令，而三视图的孔圆在 SOLPROF 线稿**块内部**，命令选不中；托管 API 里也没有对应的类可以直接建。");
        }

        /// <summary>
        /// Projects the eight box corners onto the axis and returns the spread. For example, axis Z
        /// with board Z from 0 to 18 gives 18. Any failure returns 0, which the caller treats as
        /// unknown.
        /// </summary>
        private static double BoardSpanAlong(ViewMarker.BoardSnap b, Vector3d axis)
        {
            try
            {
                Vector3d a = axis.GetNormal();
                double mn = double.MaxValue, mx = double.MinValue;
                for (int k = 0; k < 8; k++)
                {
                    double x = (k & 1) == 0 ? b.Min.X : b.Max.X;
                    double y = (k & 2) == 0 ? b.Min.Y : b.Max.Y;
                    double z = (k & 4) == 0 ? b.Min.Z : b.Max.Z;
                    double t = x * a.X + y * a.Y + z * a.Z;
                    if (t < mn) mn = t; if (t > mx) mx = t;
                }
                return mx - mn;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Finds the face the hole opens from. Within 0.6 of either face along the axis, that
        /// face's outward direction is used. Otherwise, with a depth, the hole point is taken as
        /// the middle of the bore, and whichever end reaches a face within 0.6 decides. Through
        /// holes, interior holes and holes with no depth return false. The hole is back-facing when
        /// that outward direction has a negative dot product with the view direction.
        /// </summary>
        private static bool IsBackFacing(ViewMarker.HoleSnap h, ViewMarker.BoardSnap b, ViewMarker.ViewSnap v)
        {
            try
            {
                if (h == null || b == null || v == null) return false;
                if (h.Through) return false;
                if (h.Axis.Length < 1e-9 || v.Dir.Length < 1e-9) return false;
                Vector3d axis = h.Axis.GetNormal();
                double mn = double.MaxValue, mx = double.MinValue;
                for (int k = 0; k < 8; k++)
                {
                    double x = (k & 1) == 0 ? b.Min.X : b.Max.X;
                    double y = (k & 2) == 0 ? b.Min.Y : b.Max.Y;
                    double z = (k & 4) == 0 ? b.Min.Z : b.Max.Z;
                    double t = x * axis.X + y * axis.Y + z * axis.Z;
                    if (t < mn) mn = t; if (t > mx) mx = t;
                }
                double p = h.P.X * axis.X + h.P.Y * axis.Y + h.P.Z * axis.Z;
                double dMin = Math.Abs(p - mn), dMax = Math.Abs(p - mx);
                Vector3d drill;
                if (Math.Min(dMin, dMax) <= 0.6)
                {
                    drill = dMin < dMax ? new Vector3d(-axis.X, -axis.Y, -axis.Z) : axis;
                }
                else if (h.Depth > 0.01)
                {
                    double top = p - h.Depth * 0.5;
                    if (p + h.Depth * 0.5 >= mx - 0.6) drill = axis;
                    else if (top <= mn + 0.6) drill = new Vector3d(-axis.X, -axis.Y, -axis.Z);
                    else return false;
                }
                else return false;
                return drill.DotProduct(v.Dir) < 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Counterbores are keyed by through diameter, depth and counterbore diameter. Plain holes
        /// are keyed by diameter plus through, depth or "?". Holes with equal keys share one
        /// leader.
        /// </summary>
        private static string HoleKey(ViewMarker.HoleSnap h)
        {
            double d, depth, pcb, pcdep;
            if (ShopDrawing.TryParseCounterbore(h.Block, out d, out depth, out pcb, out pcdep))
                return "CB" + Num(d) + "/" + Num(depth) + "/" + Num(pcb);
            return Num(h.Dia) + (h.Through ? "|通" : "|" + (h.Depth > 0.01 ? Num(h.Depth) : "?"));
        }

        /// <summary>
        /// Examples: Dia 8 with depth 12 gives "Φ8×12", and a through Dia 8 gives "Φ8 通". An
        /// unknown diameter or depth prints "?".
        /// </summary>
        private static string HoleLabel(ViewMarker.HoleSnap h)
        {
            if (h == null) return "?";
            double d, depth, pcb, pcdep;
            if (ShopDrawing.TryParseCounterbore(h.Block, out d, out depth, out pcb, out pcdep))
                return "Φ" + Num(d) + "沉" + Num(depth) + "-Φ" + Num(pcb) + (pcdep > 0.01 ? "×" + Num(pcdep) : "×?");
            string s = h.Dia > 0.01 ? "Φ" + Num(h.Dia) : "Φ?";
            if (h.Through) return s + " 通";
            if (h.Depth > 0.01) return s + "×" + Num(h.Depth);
            return s + "×?";
        }

        /// <summary>
        /// Draws the shelf from the elbow over the estimated text width, text above the shelf, a
        /// slanted line to the tip and an arrow. The tip is placed as in AddMLeaderLeader, so both
        /// forms point to the same spot. Only a completed leader increments Leaders. Failures
        /// become a note.
        /// </summary>
        private static void AddLeader(BlockTableRecord btr, Transaction tr, Point2d anchor, double halfDia,
            double yText, double xElbow, bool toRight, string text, double th, ObjectId layer, ObjectId cn, DimResult r)
        {
            try
            {
                double tw = LeaderTextWidth(text, th);
                double flatEnd = toRight
                    ? xElbow + th * LeaderTextK + tw
                    : xElbow - th * LeaderTextK - tw;
                AddLine(btr, tr, layer, new Point2d(xElbow, yText), new Point2d(flatEnd, yText));
                double tx = toRight ? xElbow + th * LeaderTextK : xElbow - th * LeaderTextK - tw;
                AddText(btr, tr, layer, cn, text, new Point2d(tx, yText + th * LeaderTextUpK), th);
                Vector2d d = new Vector2d(xElbow - anchor.X, yText - anchor.Y);
                if (d.Length < 1e-9) d = new Vector2d(toRight ? -1.0 : +1.0, 0.0);
                d = d.GetNormal();
                Point2d tip = new Point2d(anchor.X + d.X * (halfDia + th * ArrowGapK),
                                          anchor.Y + d.Y * (halfDia + th * ArrowGapK));
                if (Math.Sqrt((tip.X - xElbow) * (tip.X - xElbow) + (tip.Y - yText) * (tip.Y - yText)) > 1e-9)
                    AddLine(btr, tr, layer, new Point2d(xElbow, yText), tip);
                AddArrow(btr, tr, layer, tip, anchor, th);
                r.Leaders++;
            }
            catch (Exception ex)
            {
                r.Skips.Add("引线失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Greek letters, × and Ø count 0.8, other characters below 256 count 0.62, and the rest
        /// count 1.35. For example, "Φ8×12" is 0.8 + 0.62 + 0.8 + 0.62 + 0.62 = 3.46 text heights.
        /// </summary>
        private static double LeaderTextWidth(string s, double th)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            double units = 0;
            foreach (char c in s)
            {
                if (c >= '\u0391' && c <= '\u03C9') units += GreekWidthK;
                else if (c == '\u00D7' || c == '\u00D8') units += GreekWidthK;
                else if (c < 256) units += AsciiWidthK;
                else units += CjkWidthK;
            }
            return units * th;
        }

        /// <summary>
        /// The arrowhead is a filled three-sided Solid with its fourth point repeating the third.
        /// It is ArrowK·th long and 0.3 of that to each side, pointing toward the anchor. If the
        /// Solid cannot be created, two lines are drawn instead.
        /// </summary>
        private static void AddArrow(BlockTableRecord btr, Transaction tr, ObjectId layer,
            Point2d tip, Point2d toward, double th)
        {
            double L = th * ArrowK;
            if (L <= 1e-9) return;
            Vector2d dir = new Vector2d(toward.X - tip.X, toward.Y - tip.Y);
            if (dir.Length < 1e-9) return;
            dir = dir.GetNormal();
            Point2d baseC = new Point2d(tip.X - dir.X * L, tip.Y - dir.Y * L);
            const double HW = 0.3;
            Vector2d wing = new Vector2d(-dir.Y, dir.X) * (L * HW);
            Point2d w1 = new Point2d(baseC.X + wing.X, baseC.Y + wing.Y);
            Point2d w2 = new Point2d(baseC.X - wing.X, baseC.Y - wing.Y);
            try
            {
                Solid s = new Solid(new Point3d(tip.X, tip.Y, 0),
                                    new Point3d(w1.X,  w1.Y,  0),
                                    new Point3d(w2.X,  w2.Y,  0),
                                    new Point3d(w2.X,  w2.Y,  0));
                try { s.LayerId = layer; } catch { }
                btr.AppendEntity(s);
                tr.AddNewlyCreatedDBObject(s, true);
            }
            catch
            {
                AddLine(btr, tr, layer, tip, w1);
                AddLine(btr, tr, layer, tip, w2);
            }
        }

        /// <summary>
        /// Boards are merged by BoardKey in first-seen order, and the first board with each key
        /// supplies the row's fields and count. Column width is the widest text × LeaderElbowK plus
        /// padding on both sides. The table hangs below and left of the whole group, by outerPad
        /// plus InfoGapK·th, clear of the overall dimensions.
        /// </summary>
        private static void DrawInfoBlock(Database db, BlockTableRecord btr, Transaction tr,
            ViewMarker.GroupSnap g, Box2 all, double outerPad, double th, ObjectId layer, ObjectId cn, DimResult r)
        {
            Dictionary<string, int> qty = new Dictionary<string, int>();
            List<string> order = new List<string>();
            foreach (ViewMarker.BoardSnap x in g.Boards)
            {
                string k = BoardKey(x);
                if (!qty.ContainsKey(k)) { qty[k] = 0; order.Add(k); }
                qty[k]++;
            }
            string[] cols = new string[] { "编号", "名称", "材料", "规格", "数量", "封边" };
            List<string[]> rows = new List<string[]>();
            int noIdent = 0;
            foreach (string k in order)
            {
                ViewMarker.BoardSnap x = g.Boards.First(s => BoardKey(s) == k);
                if (!x.HasIdentity && string.IsNullOrEmpty(x.Name)) noIdent++;
                rows.Add(new[] { Txt(x.Seq), Txt(x.Name), Txt(x.Material), Txt(x.Spec), qty[k].ToString(), Txt(x.EdgeBand) });
            }
            if (noIdent > 0 && !r.SingleBoard)
                r.Skips.Add(noIdent + " 块板没有任何身份信息（编号/名称/板号全空），明细表里只能显示为空行");
            r.InfoRows = rows.Count;
            if (rows.Count == 0) return;

            int n = cols.Length;
            double[] w = new double[n];
            for (int i = 0; i < n; i++) w[i] = TextWidth(cols[i], th);
            foreach (string[] rw in rows)
                for (int i = 0; i < n; i++) if (i < rw.Length) w[i] = Math.Max(w[i], TextWidth(Txt(rw[i]), th));
            double pad = th * LeaderStepK;
            // Example with th 2: a header of two CJK characters is 5.4 wide, × 1.1 = 5.94, plus 2
            // × 1.4 padding gives 8.74.
            for (int i = 0; i < n; i++) w[i] = w[i] * LeaderElbowK + pad * 2.0;
            double rowH = th * 1.9;
            double totalW = 0; for (int i = 0; i < n; i++) totalW += w[i];
            double totalH = rowH * (rows.Count + 1);

            double gapK = outerPad + th * InfoGapK;
            double x0 = all.MinX - gapK;
            double y0 = all.MinY - gapK - totalH;

            try
            {
                // rows.Count + 2 horizontal lines close the header, each data row, and the top and
                // bottom edges.
                for (int k = 0; k <= rows.Count + 1; k++)
                {
                    double y = y0 + totalH - k * rowH;
                    AddLine(btr, tr, layer, new Point2d(x0, y), new Point2d(x0 + totalW, y));
                }
                double x = x0;
                AddLine(btr, tr, layer, new Point2d(x, y0), new Point2d(x, y0 + totalH));
                for (int i = 0; i < n; i++)
                {
                    x += w[i];
                    AddLine(btr, tr, layer, new Point2d(x, y0), new Point2d(x, y0 + totalH));
                }
                x = x0;
                for (int i = 0; i < n; i++)
                {
                    AddTextMid(btr, tr, layer, cn, cols[i], new Point2d(x + w[i] * 0.5, y0 + totalH - rowH * 0.5), th);
                    x += w[i];
                }
                for (int r2 = 0; r2 < rows.Count; r2++)
                {
                    double y = y0 + totalH - (r2 + 1.5) * rowH;
                    x = x0;
                    for (int i = 0; i < n; i++)
                    {
                        string cell = i < rows[r2].Length ? Txt(rows[r2][i]) : "";
                        if (!string.IsNullOrEmpty(cell)) AddTextMid(btr, tr, layer, cn, cell, new Point2d(x + w[i] * 0.5, y), th);
                        x += w[i];
                    }
                }
            }
            catch (Exception ex)
            {
                r.Skips.Add("信息块绘制失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Uses the XY extents of the view's own entities when any can be read. Otherwise it uses
        /// the union of the boards' projected boxes, and an empty box when neither works.
        /// </summary>
        private static Box2 ViewBox(Transaction tr, ViewMarker.ViewSnap v, ViewMarker.GroupSnap g)
        {
            Box2 b = Box2.Empty();
            bool got = false;
            if (v.Ids != null)
                foreach (ObjectId id in v.Ids)
                {
                    try
                    {
                        Entity e = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                        if (e == null || e.IsErased) continue;
                        Extents3d ext = e.GeometricExtents;
                        b.Union(Box2.From(new[] {
                            new Point2d(ext.MinPoint.X, ext.MinPoint.Y),
                            new Point2d(ext.MaxPoint.X, ext.MaxPoint.Y) }));
                        got = true;
                    }
                    catch { }
                }
            if (got) return b;
            foreach (ViewMarker.BoardSnap board in g.Boards)
            {
                Box2 sb = BoardBoxProjected(v, board);
                if (sb.Valid) { b.Union(sb); got = true; }
            }
            return got ? b : Box2.Empty();
        }

        /// <summary>
        /// Projects all eight corners of the board's axis-aligned box, so a rotated view gets the
        /// box around the full silhouette.
        /// </summary>
        private static Box2 BoardBoxProjected(ViewMarker.ViewSnap v, ViewMarker.BoardSnap b)
        {
            List<Point2d> pts = new List<Point2d>(8);
            double[] xs = new double[] { b.Min.X, b.Max.X }, ys = new double[] { b.Min.Y, b.Max.Y }, zs = new double[] { b.Min.Z, b.Max.Z };
            foreach (double x in xs)
                foreach (double y in ys)
                    foreach (double z in zs)
                        pts.Add(v.Project(new Point3d(x, y, z)));
            return Box2.From(pts);
        }

        /// <summary>
        /// The style is assigned after the points and text override, and failures setting style or
        /// layer are ignored. suppressExtLines sets per-dimension overrides for AddIsoDims, which
        /// draws its own extension lines. Each success increments Dims, and a failure becomes a
        /// note.
        /// </summary>
        private static void AddDim(Database db, BlockTableRecord btr, Transaction tr, ObjectId dimStyle,
            ObjectId layer, Point2d p1, Point2d p2, Point2d dimLine, double rotation, string overrideText,
            DimResult r, bool suppressExtLines = false)
        {
            try
            {
                RotatedDimension dim = new RotatedDimension();
                dim.SetDatabaseDefaults(db);
                dim.Rotation = rotation;
                dim.XLine1Point = new Point3d(p1.X, p1.Y, 0);
                dim.XLine2Point = new Point3d(p2.X, p2.Y, 0);
                dim.DimLinePoint = new Point3d(dimLine.X, dimLine.Y, 0);
                if (!string.IsNullOrEmpty(overrideText)) dim.DimensionText = overrideText;
                if (suppressExtLines)
                {
                    try { dim.Dimse1 = true; } catch { }
                    try { dim.Dimse2 = true; } catch { }
                }
                try { if (!dimStyle.IsNull) dim.DimensionStyle = dimStyle; } catch { }
                try { dim.LayerId = layer; } catch { }
                btr.AppendEntity(dim);
                tr.AddNewlyCreatedDBObject(dim, true);
                r.Dims++;
            }
            catch (Exception ex)
            {
                r.Skips.Add("尺寸创建失败：" + ex.Message);
            }
        }

        /// <summary>
        /// For each 3D axis, the corners on its low and high faces are averaged on screen, giving
        /// the axis's projected direction and length. The two longest projected axes are
        /// dimensioned. Each gets a dimension line pushed outward from the box centre and extension
        /// lines running along the other dimensioned axis. The dimension's own extension lines are
        /// suppressed, and the text is overridden with the true 3D length.
        /// </summary>
        private static void AddIsoDims(Database db, BlockTableRecord btr, Transaction tr, ObjectId layer,
            ViewMarker.ViewSnap v, ViewMarker.BoardSnap board, double th, ObjectId cn, DimResult r)
        {
            if (board == null) return;
            try
            {
                ObjectId isoStyle = EnsureDimStyle(db, tr, th, cn, true, out bool uStyle);

                Point2d[] scr = new Point2d[8];
                for (int i = 0; i < 8; i++)
                {
                    double x = (i & 1) == 0 ? board.Min.X : board.Max.X;
                    double y = (i & 2) == 0 ? board.Min.Y : board.Max.Y;
                    double z = (i & 4) == 0 ? board.Min.Z : board.Max.Z;
                    scr[i] = v.Project(new Point3d(x, y, z));
                }
                Point2d C = v.Project(new Point3d(
                    (board.Min.X + board.Max.X) * 0.5,
                    (board.Min.Y + board.Max.Y) * 0.5,
                    (board.Min.Z + board.Max.Z) * 0.5));

                double[] dx = { board.Max.X - board.Min.X, board.Max.Y - board.Min.Y, board.Max.Z - board.Min.Z };

                double[] L = new double[3];
                Point2d[] loC = new Point2d[3], hiC = new Point2d[3];
                for (int a = 0; a < 3; a++)
                {
                    int bit = 1 << a;
                    double lx = 0, ly = 0, hx = 0, hy = 0;
                    int ln = 0, hn = 0;
                    for (int i = 0; i < 8; i++)
                    {
                        if ((i & bit) == 0) { lx += scr[i].X; ly += scr[i].Y; ln++; }
                        else { hx += scr[i].X; hy += scr[i].Y; hn++; }
                    }
                    loC[a] = new Point2d(lx / ln, ly / ln);
                    hiC[a] = new Point2d(hx / hn, hy / hn);
                    double sx = hiC[a].X - loC[a].X, sy = hiC[a].Y - loC[a].Y;
                    L[a] = Math.Sqrt(sx * sx + sy * sy);
                }

                int p1 = 0;
                for (int a = 1; a < 3; a++) if (L[a] > L[p1]) p1 = a;
                int p2 = p1 == 0 ? 1 : 0;
                for (int a = 0; a < 3; a++) if (a != p1 && L[a] > L[p2]) p2 = a;
                double gap = th * IsoGapK;
                int added = 0;
                foreach (int ax in new[] { p1, p2 })
                {
                    if (L[ax] < 1e-6 || dx[ax] <= 0.01) continue;

                    double ux = (hiC[ax].X - loC[ax].X) / L[ax];
                    double uy = (hiC[ax].Y - loC[ax].Y) / L[ax];
                    double nx = -uy, ny = ux;
                    int bit = 1 << ax;

                    // Picks, on each face, the corner farthest along the normal to the projected
                    // axis. These two corners span the silhouette edge the dimension is drawn
                    // beside.
                    int iMin = -1, iMax = -1;
                    double tLo = double.MinValue, tHi = double.MinValue;
                    for (int i = 0; i < 8; i++)
                    {
                        double t = (scr[i].X - C.X) * nx + (scr[i].Y - C.Y) * ny;
                        if ((i & bit) == 0) { if (t > tLo) { tLo = t; iMin = i; } }
                        else { if (t > tHi) { tHi = t; iMax = i; } }
                    }
                    if (iMin < 0 || iMax < 0) continue;

                    Point2d q = scr[iMin], w = scr[iMax];
                    double mx = (q.X + w.X) * 0.5, my = (q.Y + w.Y) * 0.5;
                    if ((mx - C.X) * nx + (my - C.Y) * ny < 0) { nx = -nx; ny = -ny; }

                    int oAx = ax == p1 ? p2 : p1;
                    double bx = hiC[oAx].X - loC[oAx].X, by = hiC[oAx].Y - loC[oAx].Y;
                    double bl = Math.Sqrt(bx * bx + by * by);
                    if (bl < 1e-9) continue;
                    double jx = bx / bl, jy = by / bl;
                    // The extension direction is the other axis's projected direction, flipped to
                    // point outward. A direction nearly parallel to the dimension line cannot
                    // reach it, so that axis is skipped.
                    if (jx * nx + jy * ny < 0) { jx = -jx; jy = -jy; }
                    double den = jx * nx + jy * ny;
                    if (Math.Abs(den) < 1e-6) continue;

                    // The second dimension sits 1.35 gaps out instead of one, so the two
                    // dimensions do not share a line.
                    double offset = gap * (added == 0 ? 1.0 : 1.35);
                    Point2d dimLoc = new Point2d((q.X + w.X) * 0.5 + nx * offset, (q.Y + w.Y) * 0.5 + ny * offset);

                    Point2d p1m = CrossOnDimLine(q, dimLoc, nx, ny, jx, jy, den);
                    Point2d p2m = CrossOnDimLine(w, dimLoc, nx, ny, jx, jy, den);

                    double ovg = th * 0.5, ovxe = th * 0.6;
                    AddLine(btr, tr, layer, new Point2d(q.X + jx * ovg, q.Y + jy * ovg),
                                            new Point2d(p1m.X + jx * ovxe, p1m.Y + jy * ovxe));
                    AddLine(btr, tr, layer, new Point2d(w.X + jx * ovg, w.Y + jy * ovg),
                                            new Point2d(p2m.X + jx * ovxe, p2m.Y + jy * ovxe));

                    AddDim(db, btr, tr, isoStyle, layer, p1m, p2m, dimLoc,
                           Math.Atan2(w.Y - q.Y, w.X - q.X), Num(dx[ax]), r, true);
                    added++;
                }
            }
            catch (Exception ex)
            {
                r.Skips.Add("轴测图尺寸失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Intersects the ray q + t·e with the line through m perpendicular to n: t = ((m − q)·n) /
        /// (e·n). The caller has already rejected a near-zero den.
        /// </summary>
        private static Point2d CrossOnDimLine(Point2d q, Point2d m, double nx, double ny,
            double ex, double ey, double den)
        {
            double t = ((m.X - q.X) * nx + (m.Y - q.Y) * ny) / den;
            return new Point2d(q.X + ex * t, q.Y + ey * t);
        }

        private static void AddLine(BlockTableRecord btr, Transaction tr, ObjectId layer, Point2d a, Point2d b)
        {
            Line ln = new Line(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0));
            try { ln.LayerId = layer; } catch { }
            btr.AppendEntity(ln);
            tr.AddNewlyCreatedDBObject(ln, true);
        }

        /// <summary>
        /// Without a text style, text containing any non-ASCII character is not drawn at all. Text
        /// is left and bottom aligned, and ApplyTextStyle runs before the entity is added.
        /// </summary>
        private static void AddText(BlockTableRecord btr, Transaction tr, ObjectId layer, ObjectId cnStyle, string text, Point2d at, double h)
        {

            if (cnStyle.IsNull && HasNonAscii(text)) return;
            DBText t = new DBText();
            t.SetDatabaseDefaults(btr.Database);
            if (!cnStyle.IsNull) t.TextStyleId = cnStyle;
            t.Height = h;
            t.TextString = text ?? "";
            t.HorizontalMode = TextHorizontalMode.TextLeft;
            t.VerticalMode = TextVerticalMode.TextBottom;
            Point3d p3 = new Point3d(at.X, at.Y, 0);
            t.Position = p3;
            t.AlignmentPoint = p3;
            try { t.LayerId = layer; } catch { }

            LorvitorStyles.ApplyTextStyle(btr.Database, tr, t);
            btr.AppendEntity(t);
            tr.AddNewlyCreatedDBObject(t, true);
        }

        /// <summary>
        /// With centre and middle justification the text is placed by its alignment point, so only
        /// AlignmentPoint is set.
        /// </summary>
        private static void AddTextMid(BlockTableRecord btr, Transaction tr, ObjectId layer, ObjectId cnStyle, string text, Point2d center, double h)
        {
            if (cnStyle.IsNull && HasNonAscii(text)) return;
            DBText t = new DBText();
            t.SetDatabaseDefaults(btr.Database);
            if (!cnStyle.IsNull) t.TextStyleId = cnStyle;
            t.Height = h;
            t.TextString = text ?? "";
            t.HorizontalMode = TextHorizontalMode.TextCenter;
            t.VerticalMode = TextVerticalMode.TextVerticalMid;
            t.AlignmentPoint = new Point3d(center.X, center.Y, 0);
            try { t.LayerId = layer; } catch { }

            LorvitorStyles.ApplyTextStyle(btr.Database, tr, t);
            btr.AppendEntity(t);
            tr.AddNewlyCreatedDBObject(t, true);
        }

        /// <summary>
        /// The table is upgraded for write only when the layer is missing. An existing layer is
        /// returned unchanged.
        /// </summary>
        private static ObjectId EnsureLayer(Database db, Transaction tr, string name)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (lt.Has(name)) return lt[name];
            lt.UpgradeOpen();
            LayerTableRecord ltr = new LayerTableRecord();
            ltr.Name = name;
            lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
            return ltr.Id;
        }

        /// <summary>
        /// An existing centre layer is opened for write and gets the linetype and lineweight again
        /// on every call. Any failure returns a null ID, which AnnotateCenters reports.
        /// </summary>
        private static ObjectId EnsureCenterLayer(Database db, Transaction tr)
        {
            try
            {
                ObjectId lt = EnsureLinetype(db, tr, "CENTER", "DASHDOT");
                LayerTable table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                LayerTableRecord rec;
                if (table.Has(CenterLayer))
                {
                    rec = (LayerTableRecord)tr.GetObject(table[CenterLayer], OpenMode.ForWrite);
                }
                else
                {
                    table.UpgradeOpen();
                    rec = new LayerTableRecord();
                    rec.Name = CenterLayer;
                    table.Add(rec);
                    tr.AddNewlyCreatedDBObject(rec, true);
                }
                if (!lt.IsNull) { try { rec.LinetypeObjectId = lt; } catch { } }
                try { rec.LineWeight = LineWeight.LineWeight009; } catch { }
                return rec.Id;
            }
            catch { return ObjectId.Null; }
        }

        /// <summary>
        /// Tries the wanted name, its uppercase form, the fallback and Continuous, without repeats.
        /// Each is checked first in the drawing, then after loading from acad.lin and acadiso.lin.
        /// Returns null only when none can be found.
        /// </summary>
        private static ObjectId EnsureLinetype(Database db, Transaction tr, string want, string fallback)
        {
            List<string> names = new List<string>();
            if (!string.IsNullOrWhiteSpace(want)) { names.Add(want.Trim()); names.Add(want.Trim().ToUpperInvariant()); }
            if (!string.IsNullOrEmpty(fallback)) names.Add(fallback);
            names.Add("Continuous");
            foreach (string nm in names.Distinct())
            {
                if (HasLinetype(db, tr, nm)) return LinetypeId(db, tr, nm);
                foreach (string lin in new[] { "acad.lin", "acadiso.lin" })
                {
                    try { db.LoadLineTypeFile(nm, lin); } catch { }
                    if (HasLinetype(db, tr, nm)) return LinetypeId(db, tr, nm);
                }
            }
            return ObjectId.Null;
        }
        private static bool HasLinetype(Database db, Transaction tr, string name)
        {
            try { return ((LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead)).Has(name); } catch { return false; }
        }
        private static ObjectId LinetypeId(Database db, Transaction tr, string name)
        {
            try { LinetypeTable lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead); return lt.Has(name) ? lt[name] : ObjectId.Null; }
            catch { return ObjectId.Null; }
        }

        private static ObjectId EnsureDimStyle(Database db, Transaction tr, double textH, ObjectId cnStyle, out bool isUserStyle)
        {
            return EnsureDimStyle(db, tr, textH, cnStyle, false, out isUserStyle);
        }

        /// <summary>
        /// A resolved user style is returned untouched. Otherwise an existing style of that name is
        /// reset to the first chain font. A missing style is created with the first chain font that
        /// ApplyLorvitorFont accepts. Any failure returns a null ID.
        /// </summary>
        internal static ObjectId EnsureDimTextStyle(Database db, Transaction tr, out bool isUserStyle)
        {
            string name = LorvitorStyles.ResolveFontName(db, out isUserStyle);
            try
            {
                TextStyleTable st = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);

                // A user style is used as is; if it is missing, "LORVITOR FONT" is used.
                if (isUserStyle)
                {
                    if (st.Has(name)) return st[name];
                    isUserStyle = false;
                    name = "LORVITOR FONT";
                }
                if (st.Has(name))
                {
                    st.UpgradeOpen();
                    ObjectId id = st[name];
                    TextStyleTableRecord rec = tr.GetObject(id, OpenMode.ForWrite) as TextStyleTableRecord;
                    if (rec != null) ApplyLorvitorFont(rec, null);
                    return id;
                }
                st.UpgradeOpen();

                for (int k = 0; k < LorvitorFontChain.Length; k++)
                {
                    try
                    {
                        TextStyleTableRecord rec = new TextStyleTableRecord();
                        rec.Name = name;
                        if (!ApplyLorvitorFont(rec, LorvitorFontChain[k])) continue;
                        st.Add(rec);
                        tr.AddNewlyCreatedDBObject(rec, true);
                        return rec.Id;
                    }
                    catch { }
                }
                return ObjectId.Null;
            }
            catch { return ObjectId.Null; }
        }

        /// <summary>
        /// With a forced font, a failure returns false so the caller moves to the next font in the
        /// chain. Without one, the failure is ignored. Both paths then set a 0.7 width factor, a
        /// 10° oblique angle and no big font.
        /// </summary>
        private static bool ApplyLorvitorFont(TextStyleTableRecord rec, string forceFont)
        {
            if (rec == null) return false;
            try
            {
                string f = (forceFont != null) ? forceFont : LorvitorFontChain[0];
                // The font descriptor uses a fixed character set value and no bold or italic.
                rec.Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(f, false, false,
                    134, 0);
            }
            catch
            {
                if (forceFont != null) return false;
            }
            try { rec.XScale = 0.7; } catch { }
            try { rec.ObliquingAngle = 10.0 * Math.PI / 180.0; } catch { }
            try { rec.BigFontFileName = ""; } catch { }
            return true;
        }

        /// <summary>
        /// A resolved user style is returned unchanged with isUserStyle true. Otherwise the style
        /// is created if missing and fully rewritten. Sizes are based on a = textH / 3, and with
        /// Dimscale 3 they print at textH. Example with textH 6: Dimtxt 2, arrows 1.25, extension
        /// offsets 0.33, gap 0.3125. Any exception returns the drawing's current style.
        /// </summary>
        private static ObjectId EnsureDimStyle(Database db, Transaction tr, double textH,
            ObjectId cnStyle, bool alignWithDimLine, out bool isUserStyle)
        {
            isUserStyle = false;
            string name = LorvitorStyles.ResolveDimName(db, alignWithDimLine, out isUserStyle);
            try
            {
                DimStyleTable ds = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);

                if (isUserStyle)
                {
                    if (ds.Has(name)) return ds[name];
                    isUserStyle = false;
                    name = alignWithDimLine ? IsoDimStyleName : DimStyleName;
                }

                if (!ds.Has(name))
                {
                    ds.UpgradeOpen();
                    DimStyleTableRecord rec0 = new DimStyleTableRecord();
                    rec0.Name = name;
                    ds.Add(rec0);
                    tr.AddNewlyCreatedDBObject(rec0, true);
                }
                DimStyleTableRecord rec = tr.GetObject(ds[name], OpenMode.ForWrite) as DimStyleTableRecord;
                if (rec == null) return db.Dimstyle;
                double a = textH / 3.0;
                rec.Dimtxt  = a;
                rec.Dimasz  = a * 0.625;
                rec.Dimexe  = a * 0.165;
                rec.Dimexo  = a * 0.165;
                try { rec.Dimfxlen = a * 0.4125; rec.DimfxlenOn = true; } catch { }

                try
                {
                    short ac = LorvitorStyles.CfgDimColor();
                    // Colour 256 leaves the style's colours untouched. Any other value is applied
                    // to dimension lines, extension lines and text.
                    if (ac != 256)                    {
                        Color col = LorvitorStyles.MakeAciColor(ac);
                        try { rec.Dimclrd = col; } catch { }
                        try { rec.Dimclre = col; } catch { }
                        try { rec.Dimclrt = col; } catch { }
                    }
                }
                catch { }

                try
                {
                    string lt = LorvitorStyles.CfgDimLinetype();
                    if (!LorvitorStyles.IsByLayerName(lt))
                    {
                        ObjectId ltId = LorvitorStyles.LinetypeIdOrNull(db, tr, lt);
                        if (!ltId.IsNull)
                        {
                            try { rec.Dimltype = ltId; } catch { }
                            try { rec.Dimltex1 = ltId; } catch { }
                            try { rec.Dimltex2 = ltId; } catch { }
                        }
                    }
                }
                catch { }
                rec.Dimgap  = a * DimGapK;
                rec.Dimscale = DimScaleK;
                rec.Dimdec  = 1;
                // Dimzin 8 suppresses trailing zeros. With one decimal, 12.0 prints as 12. Dimtih
                // is on only for the aligned variant used by AddIsoDims.
                rec.Dimzin  = 8;
                rec.Dimtad  = 1;
                rec.Dimtih  = alignWithDimLine;
                rec.Dimtoh  = true;
                rec.Dimtmove = 1;
                rec.Dimatfit = 3;
                if (!cnStyle.IsNull) { try { rec.Dimtxsty = cnStyle; } catch { } }
                return rec.Id;
            }
            catch
            {
                try { return db.Dimstyle; } catch { return ObjectId.Null; }
            }
        }

        /// <summary>
        /// Sorts, then keeps a value only when it lies more than DupeTol beyond the last kept one.
        /// For example, 1.0, 1.05, 1.2 gives 1.0, 1.2.
        /// </summary>
        private static List<double> DistinctSorted(IEnumerable<double> src)
        {
            List<double> s = new List<double>(src);
            s.Sort();
            List<double> o = new List<double>(s.Count);
            foreach (double v in s)
                if (o.Count == 0 || Math.Abs(v - o[o.Count - 1]) > DupeTol) o.Add(v);
            return o;
        }

        /// <summary>
        /// Invariant culture keeps the decimal point regardless of system locale, and at most two
        /// decimals are shown.
        /// </summary>
        public static string Num(double v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Empty table cells show a dash instead of leaving the cell blank.
        /// </summary>
        private static string Txt(string s) { return string.IsNullOrEmpty(s) ? "—" : s; }

        /// <summary>
        /// Boards with the same sequence, else the same panel code, else the same handle, share one
        /// table row. Their count becomes the quantity.
        /// </summary>
        private static string BoardKey(ViewMarker.BoardSnap b)
        {
            if (!string.IsNullOrEmpty(b.Seq)) return "S:" + b.Seq;
            if (!string.IsNullOrEmpty(b.PanelCode)) return "P:" + b.PanelCode;
            return "H:" + b.Handle;
        }

        /// <summary>
        /// Sums per-character factors from InfoWidthK, used only to size table columns.
        /// </summary>
        private static double TextWidth(string s, double h)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            double w = 0;
            foreach (char c in s)
                w += h * InfoWidthK(c);
            return w;
        }

        /// <summary>
        /// Characters above 0x2E80 count as CJK width. The listed symbols count one full text
        /// height, and everything else counts 0.68.
        /// </summary>
        private static double InfoWidthK(char c)
        {
            if (c > 0x2E80) return InfoCjkWidthK;
            switch (c)
            {
                case '°': case '×': case 'Ø': case 'Φ': case 'ϕ':
                case '—': case '−':
                    return InfoSymbolWidthK;
                default:
                    return InfoAsciiWidthK;
            }
        }

        /// <summary>
        /// Used by the text helpers to skip text the default style may not render when no text
        /// style is available.
        /// </summary>
        private static bool HasNonAscii(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (c > 127) return true;
            return false;
        }
    }
}
