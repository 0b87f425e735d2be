/*
 * Supports a temporary on-drawing preview of assembly steps, drawn on its own layer. It resolves
 * the step distances (panel gap, step span, dash period, pull-out, face-out, first gap,
 * pre-insert) from an explicit row value or the plugin settings, and every result passes through
 * PluginSettings.StepMm. Small helpers add lines, texts, centred texts and ringed tags to model
 * space, count what they made, and can collect the new entities in a bag. ApplyPreFlat writes
 * Place and Center into the plan's MoveItems, and ApplyPreUpright later rotates the collected
 * entities and moves any text that sits on one of those centres. Results and counters are
 * collected in a shared DemoResult.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Peltaren.Services
{
    /// <summary>
    /// 安装顺序演示（流程：模型 + 表 + 临时演示图形 + 单步 NEXT + BACK + CLEAR）。
    ///
    ///  规则：
    ///   · 第一步的板 + 全部五金：建模型（Step=1 的板 + COMP），拼装位，在图纸上随便
    ///     摆开（不用阵列、也不用“我先接组成排队队形”）
    ///   · 第二步起：原模型板 + 它自己的五金：每步各平移 6cm（比“能拆开”的间隔大）
    ///   · 标签：圆环内写第几步（1、2、3…）；除第一步外，还把是哪块编号也写在圆点前面，
    ///     例如“15（01 02）”。
    ///
    /// 注意：这是“演示/预览”，把板从（可能已经错位的）原处再挪一次，
    /// 第一步挪到阵列位置，第二步起沿 +X 各挪 6cm。原来的板和五金都保留不动。
    /// </summary>
    public static partial class StepAssembly
    {
        /// <summary>
        /// Minimum agreement value handed to PreFlatLayout.SolveAt together with the probed rod
        /// axes.
        /// </summary>
        public const double UprightAgreeMin = 0.985;
        /// <summary>
        /// Default layer for every entity the add helpers create when no layer is passed.
        /// </summary>
        public const string PreviewLayer = "PELTAREN_STEP_PREVIEW";
        /// <summary>
        /// Factor applied to a group's height or largest size by AutoStepGap and AutoFirstGap.
        /// </summary>
        public const double StepSpanK = 0.12;


        /// 三个坐标：轴向一个值，垂直方向两个值。
        private static Point3d Pt(int ax, int o1, int o2, double vax, double vo1, double vo2)
        {
            // ax, o1 and o2 are expected to be a permutation of 0, 1 and 2. With a repeated index
            // the later write wins and the unused slot stays 0. For example, Pt(2, 0, 1, 5, 1, 2)
            // gives (1, 2, 5).
            double[] v = new double[3];
            v[ax] = vax; v[o1] = vo1; v[o2] = vo2;
            return new Point3d(v[0], v[1], v[2]);
        }

        /// <summary>把一根线画进去，顺便注明线型。</summary>
        private static int AddLine(Transaction tr, BlockTableRecord ms,
            Point3d a, Point3d b, string lt, double lts,
            string layer = null, List<Entity> bag = null)
        {
            // Returns 1 on success and 0 on any failure, so callers can add the results up as a
            // count of drawn lines.
            try
            {
                Line l = new Line(a, b);
                l.Layer = layer ?? PreviewLayer;
                // An empty linetype name leaves the line's default linetype, and a non-positive
                // scale leaves the default linetype scale.
                if (!string.IsNullOrEmpty(lt)) l.Linetype = lt;
                if (lts > 0) l.LinetypeScale = lts;
                ms.AppendEntity(l);
                tr.AddNewlyCreatedDBObject(l, true);
                // The bag lets a caller gather everything drawn for one step, for example so
                // GeomBox and ApplyPreUpright can work on it later.
                if (bag != null) bag.Add(l);
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>默认板缝 60 mm（设置→板缝宽）；<paramref name="overrideMm"/> &gt; 0 时（表的第一行输入 GAP）优先。</summary>
        public static double DefaultSep(double overrideMm = 0.0)
        {
            double s;
            // Any positive override wins outright. Zero or a negative value falls back to the
            // setting, and to 60 if reading the setting throws.
            if (overrideMm > 0.0) s = overrideMm;
            else
            {
                s = 60.0;
                try { s = PluginSettings.SepDistanceMm; } catch { s = 60.0; }
            }
            // The chosen value is passed to PluginSettings.StepMm with 60, 0.1 and 100000, the
            // same pattern each resolver below follows with its own numbers.
            return PluginSettings.StepMm(s, 60.0, 0.1, 100000.0);
        }

        /// <summary>步距（两步基准标记、导出图的第二步）。优先级：
        /// 【GAPPER】/【STEPSPAN】里的显式值 » <paramref name="overrideMm"/>（表的第一行输入）
        /// » 设置→基准标记步距（不含 40 起底；大于零随用户）。</summary>
        public static double StepSpanMm(double overrideMm = 0.0)
        {
            double s;
            // Follows the same order as DefaultSep, with 120 as the fallback when reading the
            // setting fails.
            if (overrideMm > 0.0) s = overrideMm;
            else
            {
                s = 120.0;
                try { s = PluginSettings.StepSpanMm; } catch { s = 120.0; }
            }
            return PluginSettings.StepMm(s, 120.0, 1.0, 100000.0);
        }

        /// <summary>自动位移（打印/PDF/导出图/取数论文件）：基准间隔 = max(组高×0.12, 设置里的保底)。</summary>
        public static double AutoStepGap(double userVal, double groupHeightMm)
        {
            // Takes the larger of the height-based value and userVal. For example, a 2000 mm group
            // gives 240, which beats a userVal of 120. A non-positive height leaves just userVal.
            double auto = groupHeightMm > 0.0 ? groupHeightMm * StepSpanK : 0.0;
            return PluginSettings.StepMm(auto > userVal ? auto : userVal, 120.0, 1.0, 100000.0);
        }

        /// <summary>自动第一步位移。基准 = max(本组最大边长×0.12, 设置里的保底第一步位移)。
        /// 例：本组最大边 5930 mm，5930×0.12 = 712 mm，保底 1500，取 1500 mm。</summary>
        public static double AutoFirstGap(double userVal, double groupSizeMm)
        {
            // Same max rule as AutoStepGap, but with 1500 handed to StepMm in place of 120.
            double auto = groupSizeMm > 0.0 ? groupSizeMm * StepSpanK : 0.0;
            return PluginSettings.StepMm(auto > userVal ? auto : userVal, 1500.0, 1.0, 100000.0);
        }

        /// <summary>预摆：让每一步里的“已上扣板”尽量地平（只求平，任一朝向），动在原地。</summary>
        private static void ApplyPreFlat(Transaction tr, BlockTableRecord ms,
            DemoPlan plan, List<PanelInfo> picked, DemoResult dr)
            => ApplyPreFlat(tr, ms, plan, picked, dr, double.NaN, double.NaN);

        /// <summary>同上；生成日模式把明细格起点传进来（让新摆位落在格子里）。</summary>
        private static void ApplyPreFlat(Transaction tr, BlockTableRecord ms,
            DemoPlan plan, List<PanelInfo> picked, DemoResult dr,
            double originX, double frontY)
        {
            // A missing or empty plan leaves dr untouched, including PreFlatApplied.
            if (plan == null || plan.Items == null || plan.Items.Count == 0) return;

            Dictionary<ObjectId, Vector3d> ax;
            Dictionary<ObjectId, int> sg;
            int prMf, prFb;
            // Probes the picked panels' own rod axes. The two counts are only recorded in dr for
            // reporting, while the axis and sign maps go straight into the solver.
            StepHardware.ProbeOwnRodAxis(tr, ms, picked, out ax, out sg, out prMf, out prFb);
            dr.PreFlatProbeMf = prMf; dr.PreFlatProbeFallback = prFb;

            List<PreFlatLayout.Board> boards = new List<PreFlatLayout.Board>();
            for (int i = 0; i < plan.Items.Count; i++)
            {
                MoveItem it = plan.Items[i];
                // Board.Index keeps the position in plan.Items, so the slots returned later can be
                // written back to the right item even when null items are skipped here.
                if (it == null || it.Panel == null) continue;
                PreFlatLayout.Board b = new PreFlatLayout.Board();
                b.Index = i; b.Id = it.Panel.Id; b.Key = it.Key;
                b.Min = it.Panel.Min; b.Max = it.Panel.Max; b.Move = it.Move;
                boards.Add(b);
            }
            if (boards.Count == 0) return;

            // A non-positive gap in the result falls back to 60 mm.
            double gap = dr.GapMm > 0.0 ? dr.GapMm : 60.0;
            List<PreFlatLayout.Slot> slots = PreFlatLayout.SolveAt(
                boards, ax, sg, gap, UprightAgreeMin, originX, frontY);
            dr.PreFlatBoards = slots.Count;

            foreach (PreFlatLayout.Slot s in slots)
            {
                // Guards against a slot index outside plan.Items before writing Place and Center
                // back.
                if (s.Index < 0 || s.Index >= plan.Items.Count) continue;
                MoveItem it = plan.Items[s.Index];
                it.Place = s.Place;
                it.Center = s.Center;
                string nm = (s.Key == null || s.Key.Length == 0) ? "(无编号)" : s.Key;
                // Each slot is counted in exactly one bucket, checked in this order: unsolved,
                // already flat, fallback, or turned.
                if (!s.Ok)
                {
                    dr.PreFlatUnknown++;
                    // Notes are capped at 20 entries shared between unsolved and fallback boards,
                    // so a large step cannot flood the report.
                    if (dr.PreFlatNotes.Count < 20) dr.PreFlatNotes.Add("板 " + nm + "：" + s.Why);
                }
                else if (s.Already) dr.PreFlatAlready++;
                else if (s.Fallback)
                {
                    dr.PreFlatFallback++;
                    if (dr.PreFlatNotes.Count < 20) dr.PreFlatNotes.Add("板 " + nm + "：" + s.Why);
                }
                else dr.PreFlatTurned++;
            }
            dr.PreFlatApplied = 1;
        }

        /// <summary>
        /// Rotates the step's non-text entities about their box centre so that the averaged axis
        /// points to +Z, then places the texts again by meaning rather than rotating them. axisSum
        /// is a plain sum of axes, so UprightAgree = |sum| / count. For example, two identical unit
        /// axes give 1.0, while two opposite ones cancel to 0 and stop the method at the length
        /// check.
        /// </summary>
        private static void ApplyPreUpright(List<Entity> made, List<MoveItem> items,
            Vector3d axisSum, int axisCount, DemoResult dr, Point3d tagAnchor)
        {
            if (made == null || dr == null) return;
            if (axisCount <= 0) return;

            Vector3d avg = axisSum;
            dr.UprightAgree = avg.Length / axisCount;
            if (avg.Length < 1e-6) return;
            Vector3d kIn = avg.GetNormal();

            Point3d mn, mx;
            // With no measurable non-text geometry there is no centre to rotate about, so nothing
            // is changed.
            if (!GeomBox(made, out mn, out mx)) return;
            Point3d c = new Point3d((mn.X + mx.X) / 2.0, (mn.Y + mx.Y) / 2.0, (mn.Z + mx.Z) / 2.0);

            Matrix3d R; double deg; bool already;
            if (!UprightMatrix(kIn, c, out R, out deg, out already)) return;
            dr.UprightAlready = already;
            // Returns before any transform when the axis is already within tolerance of +Z,
            // leaving UprightApplied unset.
            if (already) return;

            // 先把需要摆正的字记下来，等几何变完再放
            List<Entity> moved = new List<Entity>();
            foreach (Entity e in made)
            {
                if (e == null || e.IsErased) continue;
                // Texts are set aside before the geometry moves, because placing them afterwards
                // relies on the rotated box.
                if (IsTextEnt(e)) moved.Add(e);
            }
            int gm = 0;
            foreach (Entity e in made)
            {
                if (e == null || e.IsErased) continue;
                if (IsTextEnt(e)) continue;
                // An entity that refuses the transform is skipped and not counted in gm, and its
                // hole and slot manifests are not touched.
                try { e.TransformBy(R); gm++; } catch { continue; }
                Solid3d s3 = e as Solid3d;
                if (s3 != null)
                {
                    // The solid's hole and slot manifests are moved with the same matrix. A
                    // failure in either is ignored so that the rest of the loop goes on.
                    try { Commands3D.MoveHoleManifestWith(s3, R); } catch { }
                    try { Commands3D.MoveSlotManifestWith(s3, R); } catch { }
                }
            }
            dr.UprightGeom = gm; dr.UprightDeg = deg; dr.UprightApplied = 1;

            // —— 字总算带平了。不是跟着几何一起走，也不是算目标点再平移，
            //    而是按“意思”重放：步号圆环放在整体下方，其余字跟着各自的锚点走。
            Point3d bMn, bMx;
            // The box is measured again after rotation, so the step tag is placed against the new
            // extents.
            bool hasBox = GeomBox(made, out bMn, out bMx);
            int tm = 0;
            foreach (Entity e in moved)
            {
                try
                {
                    DBText t = e as DBText;
                    if (t != null)
                    {
                        // Step-number tags are moved below the rotated geometry. The offset is 40%
                        // of the Y span but at least 1.5 × text height. For example, a span of
                        // 1000 with height 20 gives 400 below, and a span of 50 gives 30 because
                        // 20 is under the minimum. This assumes the tag currently sits at
                        // tagAnchor.
                        if (StepIndexOf(t.TextString) > 0)
                        {
                            double minOff = t.Height * 1.5;
                            double tx = tagAnchor.X, ty = tagAnchor.Y, tz = tagAnchor.Z;
                            if (hasBox)
                            {
                                double span = bMx.Y - bMn.Y;
                                double off = span * 0.40;
                                if (off < minOff) off = minOff;
                                tx = (bMn.X + bMx.X) / 2.0;
                                ty = bMn.Y - off;
                                tz = (bMn.Z + bMx.Z) / 2.0;
                            }
                            e.TransformBy(Matrix3d.Displacement(new Point3d(tx, ty, tz) - tagAnchor));
                            tm++; continue;
                        }
                        // Left/baseline text is located by Position, and every other alignment by
                        // AlignmentPoint, because that is the point that carries its placement.
                        Point3d pt0 = t.HorizontalMode == TextHorizontalMode.TextLeft &&
                            t.VerticalMode == TextVerticalMode.TextBase ? t.Position : t.AlignmentPoint;
                        // Only text sitting exactly on a MoveItem centre follows it to the rotated
                        // centre. Any other text stays where it is and is not counted.
                        Point3d? o = AnchorOfPoint(pt0, items);
                        if (o != null)
                        {
                            e.TransformBy(Matrix3d.Displacement(o.Value.TransformBy(R) - o.Value));
                            tm++;
                        }
                        continue;
                    }
                    MText mt = e as MText;
                    if (mt != null)
                    {
                        Point3d? o = AnchorOfPoint(mt.Location, items);
                        if (o != null)
                        {
                            e.TransformBy(Matrix3d.Displacement(o.Value.TransformBy(R) - o.Value));
                            tm++;
                        }
                    }
                }
                catch { }
            }
            dr.UprightTexts = tm;
        }

        /// <summary>占用范围。字（DBText / MText）一律不算 —— 它们搬不搬、搬多少都不该把长短、居中扯歪。</summary>
        private static bool GeomBox(List<Entity> made, out Point3d min, out Point3d max)
        {
            // Starts from inverted extremes so the first measured entity sets every bound.
            double mnx = double.MaxValue, mny = double.MaxValue, mnz = double.MaxValue;
            double mxx = double.MinValue, mxy = double.MinValue, mxz = double.MinValue;
            bool any = false;
            min = Point3d.Origin; max = Point3d.Origin;
            if (made == null) return false;
            foreach (Entity e in made)
            {
                if (e == null || e.IsErased) continue;
                if (IsTextEnt(e)) continue;            // 数字不算进占用范围
                Extents3d ex;
                // Entities whose extents cannot be computed are skipped rather than failing the
                // whole box.
                try { ex = e.GeometricExtents; } catch { continue; }
                if (ex.MinPoint.X < mnx) mnx = ex.MinPoint.X;
                if (ex.MinPoint.Y < mny) mny = ex.MinPoint.Y;
                if (ex.MinPoint.Z < mnz) mnz = ex.MinPoint.Z;
                if (ex.MaxPoint.X > mxx) mxx = ex.MaxPoint.X;
                if (ex.MaxPoint.Y > mxy) mxy = ex.MaxPoint.Y;
                if (ex.MaxPoint.Z > mxz) mxz = ex.MaxPoint.Z;
                any = true;
            }
            // When nothing was measured, the method returns false and both outputs stay at the
            // origin.
            if (!any) return false;
            min = new Point3d(mnx, mny, mnz);
            max = new Point3d(mxx, mxy, mxz);
            return true;
        }

        /// <summary>字（单行/多行）。</summary>
        private static bool IsTextEnt(Entity e)
        {
            return e is DBText || e is MText;
        }

        /// <summary>这个点是不是某个移动项的中心。是就返回那点，不是返回 null。</summary>
        private static Point3d? AnchorOfPoint(Point3d p, List<MoveItem> items)
        {
            if (items == null) return null;
            for (int i = 0; i < items.Count; i++)
            {
                MoveItem mi = items[i];
                if (mi == null) continue;
                // The match uses a 1e-6 distance, so only a text placed at the stored centre
                // itself counts, and the first matching item wins.
                try { if (p.DistanceTo(mi.Center) < 1e-6) return mi.Center; }
                catch { }
            }
            return null;
        }

        /// <summary>把板摆正用的矩阵：绕 <paramref name="c"/> 把 <paramref name="kIn"/> 转到 +Z。</summary>
        internal static bool UprightMatrix(Vector3d kIn, Point3d c,
            out Matrix3d R, out double deg, out bool already)
        {
            R = Matrix3d.Identity; deg = 0.0; already = false;
            try
            {
                Vector3d k = kIn.GetNormal();
                double zk = k.Z;
                // Within 1e-9 of +Z the axis counts as upright: the identity matrix is kept and
                // already is set.
                if (zk > 0.999999999) { already = true; return true; }
                // A downward axis makes the cross product degenerate, so it is flipped by 180°
                // about X through c instead.
                if (zk < -0.999999999)
                {
                    R = Matrix3d.Rotation(Math.PI, Vector3d.XAxis, c);
                    deg = 180.0; return true;
                }
                // The rotation axis is k × Z and the angle is acos(k.Z), clamped against rounding.
                // For example, k = +X gives the axis −Y and 90°, which turns +X onto +Z.
                Vector3d axis = k.CrossProduct(Vector3d.ZAxis);
                if (axis.Length < 1e-9) { already = true; return true; }
                double ang = Math.Acos(Math.Max(-1.0, Math.Min(1.0, zk)));
                R = Matrix3d.Rotation(ang, axis.GetNormal(), c);
                deg = ang * 180.0 / Math.PI;
                return true;
            }
            catch { return false; }
        }

        /// <summary>每一段虚线的长度。优先级：
        /// 【DASHMM】@ » <paramref name="overrideMm"/>（表的第一行输入；仅这两个） » 设置→虚线段长。</summary>
        public static double StepDashPeriodMm(double overrideMm = 0.0)
        {
            double p;
            if (overrideMm > 0.0) p = overrideMm;
            else
            {
                p = 24.0;
                try { p = PluginSettings.StepDashPeriodMm; } catch { p = 24.0; }
            }
            // Same override-then-setting order, with 24 and the range 0.1 to 500 handed to StepMm.
            return PluginSettings.StepMm(p, 24.0, 0.1, 500.0);
        }


        /// <summary>出柜（基准走向的拔出距离）。优先级：【HWPULL】/【PULLMM】里的显式值
        /// » <paramref name="overrideMm"/>（表的第一行输入） » 设置→出柜距离（默认 0，主题 6）。
        /// 下限 0（可设 0：与【HWFACE】一起即“不移位，只附标记点”）。</summary>
        public static double StepHwPullMm(double overrideMm = 0.0)
        {
            // Starts at 0 so that a failed settings read means no pull-out.
            double p = 0.0;
            if (overrideMm > 0.0) p = overrideMm;
            else { try { p = PluginSettings.HwPullOutMm; } catch { p = 0.0; } }
            return PluginSettings.StepMm(p, 0.0, 0.1, 5000.0);
        }
        /// <summary>正面突出（基准连线副法线的突出距离）。优先级：【HWFACE】/【FACEMM】
        /// » <paramref name="overrideMm"/>（表的第一行输入） » 设置→正面突出（默认 0，主题 6）。
        /// 下限 0（可设 0：与【HWPULL】一起即“不移位，只附标记点”）。</summary>
        public static double StepHwFaceOutMm(double overrideMm = 0.0)
        {
            // Mirrors StepHwPullMm for the face-out distance.
            double p = 0.0;
            if (overrideMm > 0.0) p = overrideMm;
            else { try { p = PluginSettings.HwFaceOutMm; } catch { p = 0.0; } }
            return PluginSettings.StepMm(p, 0.0, 0.1, 5000.0);
        }
        /// <summary>图纸上第一条基准轨迹移离板原位的距离。优先级：【FIRSTGAP】/【POSFIRST】
        /// 里的显式值 » <paramref name="overrideMm"/>（表的第一行输入） »
        /// 设置→第一条轨迹移动距离。</summary>
        public static double StepHwFirstGapMm(double overrideMm = 0.0)
        {
            // A failed settings read gives 0 here, but StepMm receives 1500 alongside it.
            double p = 0.0;
            if (overrideMm > 0.0) p = overrideMm;
            else { try { p = PluginSettings.StepFirstGapMm; } catch { p = 0.0; } }
            return PluginSettings.StepMm(p, 1500.0, 1.0, 100000.0);
        }


        /// <summary>预排距离（板即将沿轨迹进柜时，第一个五金与板入口面的距离）。
        /// 优先级：【PREINS】/【PREMM】里的显式值 » <paramref name="overrideMm"/>（表的第一行输入） » 设置→预排距离。</summary>
        public static double StepHwPreInsMm(double overrideMm = 0.0)
        {
            // A failed read gives 0, which is handed to StepMm with 20 and the range 0.1 to 5000.
            double p = 0.0;
            if (overrideMm > 0.0) p = overrideMm;
            else { try { p = PluginSettings.HwPreInsMm; } catch { p = 0.0; } }
            return PluginSettings.StepMm(p, 20.0, 0.1, 5000.0);
        }

        /// <summary>找出入口编号对应的原模型板（板 id 列表；多张原模型板如有并线）。
        /// 只读：带前导 0 与不带前导 0 都能对上。</summary>
        public static List<ObjectId> ModelPanelIds(Database db, Editor ed,
            IEnumerable<string> keys, out string msg)
        {
            List<ObjectId> ids = new List<ObjectId>();
            msg = "";
            if (db == null) { msg = "没有打开的图纸。"; return ids; }
            if (keys == null) { msg = "这一步没有板号。"; return ids; }
            List<string> want = new List<string>();
            foreach (string k0 in keys)
            {
                // Blank keys are dropped, and the rest are compared with leading zeros stripped
                // and duplicates removed, so "07" and "7" ask for the same panel.
                string k = (k0 ?? "").Trim(); if (k.Length == 0) continue;
                string n = StripLeadZero(k);
                if (!want.Contains(n)) want.Add(n);
            }
            if (want.Count == 0) { msg = "这一步没有板号。"; return ids; }
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    ScanResult r = Scan(db, tr, ed);
                    // One panel id is returned only once even if several keys or scan entries lead
                    // to it.
                    HashSet<ObjectId> seen = new HashSet<ObjectId>();
                    if (r != null && r.Panels != null)
                        foreach (PanelInfo p in r.Panels)
                        {
                            if (p == null) continue;
                            string n = StripLeadZero((p.Seq ?? "").Trim());
                            if (n.Length == 0) continue;
                            if (!want.Contains(n)) continue;
                            if (seen.Add(p.Id)) ids.Add(p.Id);
                        }
                    // The transaction only reads objects, and committing it closes it normally.
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // Any read error discards partial matches, so callers get either a full result or
                // nothing.
                msg = "读原模型板时出错：" + ex.Message + "（一个都没选）"; ids.Clear(); return ids;
            }
            // An empty result always comes with an explanatory msg, whereas a non-empty result
            // leaves msg as "".
            if (ids.Count == 0)
                msg = "表里写的板号（" + string.Join(" ", want.ToArray()) +
                    "）在图上没找到对应的原模型板 —— 可能是编号带前缀、或那几块板还没定义过。";
            return ids;
        }

        /// <summary>
        /// "007" becomes "7", and an all-zero key such as "000" becomes "0" rather than empty. Null
        /// or empty input gives "".
        /// </summary>
        private static string StripLeadZero(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string t = s.TrimStart('0');
            return t.Length == 0 ? "0" : t;
        }

        /// <summary>按“下一步是第几步”，从表里取那一行（STEPSPAN / DASHMM / PREINS / PULLMM / FACEMM / DIGH / KEYNO / KEYNOZ）。</summary>
        public static StepRow RowForNextStep(Database db)
        {
            if (db == null) return null;
            try
            {
                StepPlanData plan = StepPlan.LoadStandalone(db);
                if (plan == null || plan.IsEmpty) return null;
                // The next step is one past the highest step already on the drawing. An empty
                // plan, a missing row or any error returns null.
                return plan.Find(MaxStepOnDrawing(db) + 1);
            }
            catch { return null; }
        }

        /// <summary>读虚线配置（只读；其它三个命令也用）。</summary>
        public static DashCfg ReadDashCfg(Database db, Transaction tr)
        {
            DashCfg cfg = new DashCfg();
            LinetypeTable lt = null;
            try { lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead); }
            catch { cfg.Diag = "拿不到线型表（事务/权限问题）→ 虚线退回实线"; return cfg; }

            if (!lt.Has("DASHED"))
            {
                string why = "";
                // Tries to load DASHED from acad.lin when the drawing lacks it. The load error is
                // kept only for the message, and the table is then read again.
                try { db.LoadLineTypeFile("DASHED", "acad.lin"); }
                catch (System.Exception e1) { why = e1.Message; }
                try { lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead); }
                catch { }
                if (lt == null || !lt.Has("DASHED"))
                {
                    cfg.Diag = "线型表里没有 DASHED，虚线已退回实线" +
                        (why.Length > 0 ? "（LoadLineTypeFile 报：" + why + "）" : "（LoadLineTypeFile 未报错，但表里依然没有）");
                    return cfg;
                }
            }
            double pat = PatternLen(tr, lt["DASHED"]);
            double lts = 1.0;
            try { lts = db.Ltscale; } catch { }
            // A zero or negative LTSCALE is treated as 1 so it cannot end up as a divisor of zero.
            if (lts <= 1e-9) lts = 1.0;
            cfg.Name = "DASHED";
            cfg.Pattern = pat;
            cfg.Ltscale = lts;
            // With no readable pattern length the config carries the name but not Ok, so
            // DashScaleFor returns 1.
            if (pat <= 1e-9)
            {
                cfg.Diag = "拿到 DASHED 但读不出图案长度 → 比例保持 1（可能看不到虚线，请告诉我还原情况）";
                return cfg;
            }
            cfg.Ok = true;
            cfg.Diag = "线型 DASHED，图案周期 " + F(pat) + " × 图纸 LTSCALE " + F(lts);
            return cfg;
        }

        /// <summary>一段设定长度的线型比例。</summary>
        public static double DashScaleFor(DashCfg c, double spanLen, double overrideMm = 0.0)
        {
            // A config that is not Ok yields scale 1.
            if (c == null || !c.Ok || c.Pattern <= 1e-9) return 1.0;
            double period = StepDashPeriodMm(overrideMm);   // 虚线密度（【DASHMM】»设置）
            // Spans shorter than two periods get a period of one third of the span, floored at
            // 0.1. For example, a 30 mm span with a 24 mm period gets 10.
            if (spanLen > 0 && spanLen < 2.0 * period)      // 极短缝：至少三划，别糊一个长条
            {
                period = spanLen / 3.0;
                if (period < 0.1) period = 0.1;
            }
            // Scale = wanted period / (pattern length × LTSCALE). For example, a 10 mm period on a
            // 10 mm pattern at LTSCALE 1 gives 1.0, and results below 1e-6 are replaced by 1.
            double es = period / (c.Pattern * c.Ltscale);
            return es < 1e-6 ? 1.0 : es;
        }

        private static string PrepareDashed(Database db, Transaction tr,
            double dashOv, out double lts, out string diag)
        {
            DashCfg cfg = ReadDashCfg(db, tr);
            diag = cfg.Diag;
            // Passing span 0 skips the short-span rule, so the scale comes from the period alone.
            lts = DashScaleFor(cfg, 0.0, dashOv);
            if (cfg.Ok)
                diag = diag + " → 实体比例 " + F(lts) +
                    "（每约 " + F(StepDashPeriodMm(dashOv)) + " mm 一个划）";
            // The name is returned even when the config is not Ok, and lts is 1 in that case.
            return cfg.Name;
        }

        /// <summary>线型图案总长（按 LTSCALE=1）：各段长度取绝对值相加（单位 mm）。</summary>
        private static double PatternLen(Transaction tr, ObjectId id)
        {
            try
            {
                LinetypeTableRecord rec = (LinetypeTableRecord)tr.GetObject(id, OpenMode.ForRead);
                int n = rec.NumDashes;
                if (n <= 0) return 0.0;
                double s = 0.0;
                // Gaps in a linetype are stored as negative lengths, so absolute values are summed
                // to get one full period.
                for (int i = 0; i < n; i++) s += Math.Abs(rec.DashLengthAt(i));
                return s;
            }
            catch { return 0.0; }
        }


        /// <summary>
        /// Places a 20-high text with its default alignment at p and returns 1 or 0, like AddLine.
        /// </summary>
        private static int AddText(Transaction tr, BlockTableRecord ms,
            Point3d p, string s, string layer = null, List<Entity> bag = null)
        {
            try
            {
                DBText t = new DBText { Position = p, Height = 20.0, TextString = s };
                t.Layer = layer ?? PreviewLayer;
                ms.AppendEntity(t);
                tr.AddNewlyCreatedDBObject(t, true);
                if (bag != null) bag.Add(t);
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>居中单行字。</summary>
        private static int AddTextCentered(Transaction tr, BlockTableRecord ms,
            Point3d center, string s, string layer = null, List<Entity> bag = null)
        {
            try
            {
                DBText t = new DBText { Position = center, Height = 20.0, TextString = s };
                t.Layer = layer ?? PreviewLayer;
                ms.AppendEntity(t);
                tr.AddNewlyCreatedDBObject(t, true);
                if (bag != null) bag.Add(t);
                try
                {
                    // Measures the text only once it is in the database, then shifts its start
                    // left by half its width so that the text is centred on X. The Y value is
                    // still the baseline. If measuring fails, the text is left at the given point.
                    Extents3d ex = t.GeometricExtents;
                    double w = ex.MaxPoint.X - ex.MinPoint.X;
                    if (w > 1e-6) t.Position = new Point3d(center.X - w / 2.0, center.Y, center.Z);
                }
                catch { }
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>按设置把五金编号整理成标签上的样子（补前导 0 或去掉前导 0）。</summary>
        public static string FormatKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return key ?? "";
            string t = key.Trim();
            if (t.Length == 0) return t;
            int n;
            // With padding on, single digits get a leading zero: "7" and "007" both become "07",
            // and "0" becomes "00". Other values are returned trimmed.
            if (PluginSettings.KeyPadZeros)
            {
                if (t.Length == 1 && t[0] >= '0' && t[0] <= '9') return "0" + t;
                if (int.TryParse(t, out n) && n > 0 && n < 10) return n.ToString("D2");
                return t;
            }
            // With padding off, non-negative integers lose their leading zeros, so "007" becomes
            // "7". Negative or non-numeric keys such as "A1" stay as trimmed text.
            if (int.TryParse(t, out n) && n >= 0) return n.ToString();
            return t;
        }

        /// <summary>把一组五金编号按设置的样子拼成一个标签（双入口等）。</summary>
        public static string FormatKeys(IEnumerable<string> keys, string sep)
        {
            if (keys == null) return "";
            List<string> outs = new List<string>();
            foreach (string k in keys) outs.Add(FormatKey(k));
            // A null separator joins with "+".
            return string.Join(sep ?? "+", outs.ToArray());
        }

        /// <summary>圆环内写字：单行 20 高、水平 + 垂直各居中
        /// （AlignmentPoint = 圆心，TextCenter + TextVerticalMid）；
        /// 环半径 = max(字框对角线的一半 + 2, 12)，保证字怎么转都装得下。</summary>
        private static int AddKeyTag(Transaction tr, BlockTableRecord ms, Point3d center,
            string s, DemoResult dr, string layer = null, List<Entity> bag = null)
        {
            string lay = layer ?? PreviewLayer;
            DBText t = null;
            try
            {
                t = new DBText { Height = 20.0, TextString = s };
                t.Layer = lay;
                // 中间对齐：对齐点就是字的中心
                t.HorizontalMode = TextHorizontalMode.TextCenter;
                t.VerticalMode = TextVerticalMode.TextVerticalMid;
                t.AlignmentPoint = center;
                ms.AppendEntity(t);
                tr.AddNewlyCreatedDBObject(t, true);
                // The alignment point is assigned again once the text belongs to model space and
                // the transaction.
                t.AlignmentPoint = center;
                if (bag != null) bag.Add(t);
            }
            catch { return 0; }

            // 环半径取字框对角线的一半 + 2：字转到任何角度都装得下
            double r = 12.0;
            try
            {
                Extents3d ex = t.GeometricExtents;
                double w = Math.Abs(ex.MaxPoint.X - ex.MinPoint.X);
                double h = Math.Abs(ex.MaxPoint.Y - ex.MinPoint.Y);
                // For example, extents of 30 × 20 give 0.5·√1300 + 2 ≈ 20.0, which replaces the
                // minimum of 12. If measuring fails, the ring keeps radius 12.
                double diag = 0.5 * Math.Sqrt(w * w + h * h) + 2.0;
                if (diag > r) r = diag;
            }
            catch { }
            // The ring is counted in dr.TagRings, while the method itself returns 1 for the text.
            dr.TagRings += AddCircle(tr, ms, center, Vector3d.ZAxis, r, dr, lay, bag);
            return 1;
        }
    }
}
