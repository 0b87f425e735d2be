// == Peltaren 圆柱类 — 命令类实现（挖槽刀体、槽外形记账、孔块构建） ==
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadEd = Autodesk.AutoCAD.EditorInput.Editor;
using ADBC = Autodesk.AutoCAD.DatabaseServices.DBObjectCollection;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using ApplicationHost = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Peltaren.Services;
using Exception = System.Exception;
#pragma warning disable CS0618

namespace Peltaren
{
    public partial class Commands3D
    {
        // ============================================================
        // 挖槽 自检 / 失败兜底（防一条数据建成一堆碎块）
        //   挖坏就退回板本身
        // ============================================================

        /// <summary>取实体的体积；实体为空、已报废或量不出来时返回 -1</summary>
        private static double SlotVolOf(Solid3d s)
        {
            if (s == null) return -1;
            try
            {
                if (s.IsNull) return -1;
                double v = s.MassProperties.Volume;
                if (double.IsNaN(v) || double.IsInfinity(v)) return -1;
                return v;
            }
            catch { return -1; }
        }

        /// <summary>差集后确认目标确实少了一块，不只信函数返回成功</summary>
        private static bool SlotVolDropped(double before, double after)
        {
            // Any start value of zero or less, including the -1 sentinel from SlotVolOf, counts as
            // a drop, so a volume that cannot be measured never rejects a cut by itself.
            if (before <= 0) return true;           // 量体积没量出来 ⇒ 不凭空判死
            if (after < 0) return false;            // 拿不到 ⇒ 数不过来别算成功
            // The tolerance scales with the start volume. For before = 1,000,000 the threshold is
            // max(1e-6, 0.001) = 0.001, so after must fall below 999,999.999. For before = 100 the
            // fixed 1e-6 floor applies.
            return (before - after) > Math.Max(1e-6, Math.Abs(before) * 1e-9);
        }

        /// <summary>
        /// 【兜底核心】把「目标板 ⊖ 刀」先在克隆上做一次 —— 成了才有资格去碰目标板。
        /// <para>
        /// 判据（任何一个对不上都拦下）：
        /// ① 在克隆上先跑，原件一次都不动；
        /// ② 克隆上的差集抛了异常，或量不出体积，或切完成了空体 → 拦下；
        /// ③ 切完之后体积没变小 → 这一刀没切着料，拦下。
        /// </para>
        /// </summary>
        /// <returns>true = 这一刀切得到料（expectVol 为切后体积）；false = 拦下整条槽（why 写明原因）</returns>
        private static bool SlotPreflightCut(Solid3d tgt, Solid3d knife,
                                             out double expectVol, out string why)
        {
            // The outputs are set first so that every return, including the catch path, leaves
            // expectVol at -1 unless the trial cut passes all checks.
            expectVol = -1.0;
            why = "";
            // 不改 tgt — 克隆上切完看结果
            Solid3d tgtClone = null;
            Solid3d knifeClone = null;
            try
            {
                // Both solids are cloned because BooleanOperation changes the target and also
                // consumes the solid passed to it. Working on clones leaves the caller's plate and
                // knife exactly as they were.
                tgtClone = (Solid3d)tgt.Clone();
                knifeClone = (Solid3d)knife.Clone();
                // v0 may be -1 here. SlotVolDropped then lets the cut through, and only the checks
                // on v1 can reject it.
                double v0 = SlotVolOf(tgtClone);
                tgtClone.BooleanOperation(BooleanOperationType.BoolSubtract, knifeClone);
                double v1 = SlotVolOf(tgtClone);
                // The checks run in a fixed order: an unmeasurable result first, then a plate cut
                // away to under 1e-6 mm³, then a volume that did not shrink.
                if (v1 < 0) { why = "试刀后目标量不出体积（ACIS 把体报废了）"; return false; }
                if (v1 < 1e-6) { why = "试刀把整块板切没了（体积 " + v1.ToString("0.###") + " mm³）"; return false; }
                if (!SlotVolDropped(v0, v1))
                    { why = "试刀后体积没变小（这一刀切不到料，真落刀也没意义）"; return false; }
                // The caller gets the post-cut volume so it can compare it with the real cut on
                // the plate, or pass it to RestoreSolid as the value to check against.
                expectVol = v1;
                return true;
            }
            catch (Exception ex)
            {
                why = "试刀抛了异常：" + ex.Message;
                return false;
            }
            finally
            {
                // Each clone is disposed in its own try. A failure disposing the knife clone still
                // lets the target clone be disposed, on success, rejection and exception alike.
                try { if (knifeClone != null) knifeClone.Dispose(); } catch { }
                try { if (tgtClone  != null) tgtClone.Dispose();  } catch { }
            }
        }

        /// <summary>用留底实体还原目标板，并核对体积是否回到 expectVol</summary>
        private static string RestoreSolid(Solid3d tgt, Solid3d src, double expectVol,
                                           out bool ok)
        {
            // ok stays false on both early returns and on the exception path. Only a restore whose
            // volume matches sets it to true.
            ok = false;
            if (tgt == null) return "目标体为空，无从还原";
            if (src == null) return "没有留底可还原";
            try
            {
                // CopyFrom overwrites tgt with the geometry of src. The volume measured next is
                // what shows whether that worked.
                tgt.CopyFrom(src);
                double v = SlotVolOf(tgt);
                // This uses the same relative tolerance as SlotVolDropped. A -1 sentinel from
                // SlotVolOf always fails the check.
                ok = v >= 0 && Math.Abs(v - expectVol) <= Math.Max(1e-6, Math.Abs(expectVol) * 1e-9);
                return ok ? "已用留底还原，体积回到 " + v.ToString("0.###") + " mm³"
                          : "留底还原后体积仍对不上（" + v.ToString("0.###") + " mm³，应为 " + expectVol.ToString("0.###") + " mm³）";
            }
            catch (Exception ex) { return "留底还原本身抛异常（" + ex.Message + "）"; }
        }

        // ============================================================
        // 挖槽 · 真刀尺寸
        // ============================================================

        /// <summary>
        /// 建「真刀」—— 复制槽刀体(p.ToolId)，沿槽宽轴正负各平移 wm/2，沿槽深轴平移（白贴时正负各 wm/2，否则朝目标方向 dm），
        /// 通槽时再并入覆盖 lo..hi 范围的直盒，否则按需沿槽长轴正负各平移 dm。
        /// 复制刀体或造直盒失败返回 null（why 写明原因）；没做成的副本记入 soft。
        /// </summary>
        private static List<Solid3d> MakeRealSlotKnives(Autodesk.AutoCAD.DatabaseServices.Transaction tr, SlotPlan p,
            double wm, double dm, double[] lo, double[] hi, out string why, out List<string> soft)
        {
            why = "";
            soft  = new List<string>();
            Solid3d src;
            // The tool solid is opened read-only and cloned, so the drawing's own tool entity is
            // never moved. The clone becomes list[0], and every offset copy is taken from it.
            try { src = (Solid3d)((Solid3d)tr.GetObject(p.ToolId, OpenMode.ForRead)).Clone(); }
            catch (Exception ex) { why = "复制刀体失败（" + ex.Message + "）"; return null; }
            var list = new List<Solid3d> { src };
            // 槽宽轴上两侧各铺一半余量
            ShiftInto(list, p.WidthAxis,  wm/2.0, soft);
            ShiftInto(list, p.WidthAxis, -wm/2.0, soft);
            // In the neighbour-aligned mode the depth axis is padded on both sides by wm/2.
            // Otherwise a single copy moves dm toward the target only.
            if (p.AlignDepthWithNeighbor)
            {
                double shift = wm / 2.0;          // 「白贴」模式按槽宽一半铺开
                ShiftInto(list, p.DepthAxis,  shift, soft);
                ShiftInto(list, p.DepthAxis, -shift, soft);
            }
            else
            {
                // If the target centre is not below the tool centre on the depth axis, the copy
                // moves +dm, and a tie also gives +1. For example, tool at 10 and target at 0
                // gives -1, so the copy moves -dm.
                double dsign = p.TargetCenter[p.DepthAxis] >= p.ToolCenter[p.DepthAxis] ? +1 : -1;
                ShiftInto(list, p.DepthAxis,  dsign * dm, soft);
            }
            // A through slot adds a box over lo..hi and skips the length extension entirely. The
            // two branches never both apply.
            if (p.TurnThrough)
            {
                // 通槽：按 lo..hi 范围造直盒并入刀体
                Solid3d wide = MakeAxisBox(hi[0] - lo[0], hi[1] - lo[1], hi[2] - lo[2],
                                           lo[0], lo[1], lo[2]);
                if (wide == null)
                {
                    why = "通槽的直盒造不出来";
                    // On failure every solid built so far is disposed, including the base clone,
                    // so the caller receives null and owns nothing.
                    foreach (Solid3d t in list) { try { t.Dispose(); } catch { } }
                    return null;
                }
                list.Add(wide);
            }
            else if (p.ExtendLengthToNeighbor)
            {
                // 不通时才沿槽长轴两侧各伸 dm
                ShiftInto(list, p.LengthAxis,  dm, soft);
                ShiftInto(list, p.LengthAxis, -dm, soft);
            }
            // The caller owns and must dispose every solid in the list. Copies that failed are not
            // in it, only noted in soft.
            return list;                                  // 没做成的副本已记入 soft
        }

        /// <summary>把 list[0] 复制一份沿 axis 平移 dist 后加入 list；复制或平移失败记入 soft，原件不动</summary>
        private static void ShiftInto(List<Solid3d> list, int axis, double dist, List<string> soft)
        {
            // A near-zero distance is skipped so list[0] is not duplicated in place.
            if (Math.Abs(dist) < 1e-9) return;
            if (list == null || list.Count == 0) return;
            Solid3d src;
            // The clone always comes from list[0], not the last copy, so offsets never accumulate.
            // Calls at +d and then -d give copies at +d and -d from the original.
            try { src = (Solid3d)((Solid3d)list[0]).Clone(); }
            catch (Exception ex)
                { soft.Add("沿 " + AxName(axis) + " 的余量副本复制失败（" + ex.Message + "）"); return; }
            try
            {
                // Any axis value other than 0 or 1 moves along Z.
                Vector3d step = (axis == 0 ? new Vector3d(dist, 0, 0)
                              : axis == 1 ? new Vector3d(0, dist, 0)
                              : new Vector3d(0, 0, dist));
                src.TransformBy(Matrix3d.Displacement(step));
                list.Add(src);
            }
            catch (Exception ex)
            {
                soft.Add("沿 " + AxName(axis) + " 平移 " + Mm(dist) + " 的余量副本没做成（" + ex.Message + "）");
                // A copy that failed to move is disposed and never added, so the list only ever
                // holds solids that were moved successfully.
                try { src.Dispose(); } catch { }
            }
        }

        /// <summary>自检里把「槽宽/槽深/槽长」轴判定各抄成一行，最多列 6 行</summary>
        private static string AxDiagText(List<double[]> ax)
        {
            // Each entry holds the width, depth and length axis indices in a[0..2], then the span
            // along the length axis in a[3] and along the width axis in a[4].
            if (ax == null || ax.Count == 0) return "";
            var sb = new StringBuilder();
            sb.Append("\n   · 轴判定留痕（槽宽/槽深/槽长 = 相交区实测，**不再按刀体外形反推**）：");
            int n = 0;
            foreach (double[] a in ax)
            {
                // n is tested before it increments, so six entries are written and the seventh
                // adds the ellipsis line and stops.
                if (n++ >= 6) { sb.Append("\n     …（其余同型，略）"); break; }
                sb.Append("\n     槽宽轴 " + (int)a[0] + " / 槽深轴 " + (int)a[1] + " / **槽长轴 " + (int)a[2] + "**"
                        + "（槽长轴相交跨度 " + a[3].ToString("0.##")
                        + "，槽宽轴 " + a[4].ToString("0.##") + "）");
                // A length span shorter than the width span means the long direction was probably
                // assigned to the wrong axis, so the line is flagged.
                if (a[3] < a[4]) sb.Append("  ⚠ 跨度反了 ⇒ **槽长轴疑似判错**");
            }
            return sb.ToString();
        }

        /// <summary>
        /// 按槽规划算出槽的外形（中心、法向、宽/长/深），交给 `Services.ShopDrawing` 记账。
        /// <para>
        /// 法向 = 被挖的那块板往外：`ToolCenter[DepthAxis] > TargetCenter[DepthAxis]` ⇒ 沿槽深轴正向。
        /// 宽/深/长都按带余量的尺寸算，并且不超过目标板在对应轴上的尺寸。
        /// 槽口对不上板面或尺寸退化时返回 null。
        /// </para>
        /// </summary>
        private static Peltaren.Services.ShopDrawing.SlotMeta BuildSlotMeta(SlotPlan p,
            double[] lo, double[] hi, double wm, double dm)
        {
            int axD = p.DepthAxis, axW = p.WidthAxis, axL = p.LengthAxis;
            // sgn is true when the tool lies on the + side of the target along depth. faceD0 is
            // then the target's + face. For example, target centre 0 and size 18 give faceD0 = 9,
            // or -9 when sgn is false.
            bool sgn = p.ToolCenter[axD] > p.TargetCenter[axD];     // 哪头向 +方向
            double faceD0 = sgn ? (p.TargetCenter[axD] + p.TargetSize[axD] / 2.0)
                                 : (p.TargetCenter[axD] - p.TargetSize[axD] / 2.0);
            if (p.AlignDepthWithNeighbor)
            {
                // 白贴：看内壁或外壁哪一面贴到板面，据此反算刀头朝向
                double edge = sgn ? p.Hi[axD] : p.Lo[axD];
                // inner holds when the tool's edge on the tool side reaches the near plate face
                // within 0.05. outer holds when its opposite edge reaches the far face.
                bool inner = sgn ? (edge >= faceD0 - 0.05)
                                  : (edge <= faceD0 + 0.05);
                bool outer = sgn ? (p.Lo[axD] <= p.TargetCenter[axD] - p.TargetSize[axD]/2.0 + 0.05)
                                  : (p.Hi[axD] >= p.TargetCenter[axD] + p.TargetSize[axD]/2.0 - 0.05);
                if (!inner && !outer) return null;                  // 两面都够不着 = 没推进去
                // When only the far face is touched, the slot opens on the other side. The sign
                // flips and the face is recomputed from the new sign.
                if (!inner) sgn = !sgn;                             // 只有外壁相切 = 刀头反向
                faceD0 = sgn ? (p.TargetCenter[axD] + p.TargetSize[axD]/2.0)
                              : (p.TargetCenter[axD] - p.TargetSize[axD]/2.0);
            }
            // 非白贴：槽口必须落在靠刀的那一面板面上
            else if (Math.Abs((sgn ? p.Hi[axD] : p.Lo[axD]) - faceD0) > 0.05) return null;
            // 槽深/槽宽/槽长都不超过目标板在对应轴上的尺寸
            double dep = p.AlignDepthWithNeighbor
                ? Math.Min(p.BaseDepth + wm, p.TargetSize[axD])
                : Math.Min(p.BaseDepth + dm, p.TargetSize[axD]);
            // Depth (computed just above) adds wm in neighbour-aligned mode and dm otherwise,
            // capped by the plate. Width adds wm, so BaseWidth 6, wm 0.4 and a plate of 18 give
            // 6.4.
            double wid = Math.Min(p.BaseWidth + wm, p.TargetSize[axW]);
            // A through slot takes the full plate length. With the extension, Length 100, dm 2 and
            // a plate of 90 give min(104, 90) = 90. Otherwise the slot takes Length capped by the
            // plate.
            double len = p.TurnThrough           ? p.TargetSize[axL]
                         : p.ExtendLengthToNeighbor ? Math.Min(p.Length + 2.0 * dm, p.TargetSize[axL])
                         :                              Math.Min(p.Length, p.TargetSize[axL]);
            // Any dimension at or below 1e-6 yields null, the same as a slot mouth that misses the
            // plate face.
            if (wid <= 1e-6 || dep <= 1e-6 || len <= 1e-6) return null;
            double[] c = new double[3];
            // The centre along width and length is the midpoint of the lo..hi range. Along depth
            // it is that midpoint only in neighbour-aligned mode; otherwise it sits on the plate
            // face.
            c[axW] = (lo[axW] + hi[axW]) / 2.0;                     // 槽宽方向居中
            c[axL] = (lo[axL] + hi[axL]) / 2.0;                     // 槽长方向居中
            c[axD] = p.AlignDepthWithNeighbor ? (lo[axD] + hi[axD]) / 2.0 : faceD0;   // 非白贴时槽深轴钉在板面上
            var meta = new Peltaren.Services.ShopDrawing.SlotMeta
            {
                Center      = new Point3d(c[0], c[1], c[2]),
                Normal      = UnitAxis(axD) * (sgn ? 1.0 : -1.0),   // ±槽深轴单位向量 = 被挖那块板 → 往外
                U           = UnitAxis(axW),                        // 槽宽方向
                V           = UnitAxis(axL),                        // 槽长方向
                Width       = wid, Length = len, Depth = dep,
            };
            return meta;
        }

        /// <summary>canonical 单位方向向量（0=X 1=Y 其余=Z）</summary>
        private static Vector3d UnitAxis(int axis)
        {
            // Any value other than 0 or 1 maps to Z, matching the axis choice in ShiftInto.
            if (axis == 0) return new Vector3d(1, 0, 0);
            if (axis == 1) return new Vector3d(0, 1, 0);
            return new Vector3d(0, 0, 1);
        }

        /// <summary>
        /// Builds an axis-aligned box of dx by dy by dz whose minimum corner is at (minX, minY,
        /// minZ). It returns null when either the region or the extrusion fails.
        /// </summary>
        internal static Solid3d MakeAxisBox(double dx, double dy, double dz,
            double minX, double minY, double minZ)
        {
            // 1) Polyline → (Closed) → Region
            var pl = new Polyline(4);
            // The rectangle is drawn in the XY plane at Z = 0, and the Z offset is applied after
            // extrusion.
            pl.AddVertexAt(0, new Point2d(minX,      minY),      0, 0, 0);
            pl.AddVertexAt(1, new Point2d(minX + dx, minY),      0, 0, 0);
            pl.AddVertexAt(2, new Point2d(minX + dx, minY + dy), 0, 0, 0);
            pl.AddVertexAt(3, new Point2d(minX,      minY + dy), 0, 0, 0);
            pl.Closed = true;
            var curves = new DBObjectCollection();
            curves.Add(pl);
            DBObjectCollection regs = null;
            try { regs = Autodesk.AutoCAD.DatabaseServices.Region.CreateFromCurves(curves); }
            catch { regs = null; }
            finally { curves.Dispose(); try { pl.Dispose(); } catch { } }
            // The curve collection and the polyline have already been disposed at this point. A
            // failed or empty region build ends here with null.
            if (regs == null || regs.Count == 0) return null;

            // 2) Region → Solid3d.Extrude 挤出
            Solid3d box = null;
            try
            {
                var reg = (Autodesk.AutoCAD.DatabaseServices.Region)regs[0];
                box = new Solid3d();
                // The region is extruded by dz along Z with zero taper, and the base is then moved
                // from Z = 0 up to minZ.
                box.Extrude(reg, dz, 0.0);
                // 沿 Z 把底面移到 minZ
                box.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, minZ)));
            }
            catch
            {
                // A half-built box is disposed, so the method returns null rather than a partial
                // solid.
                if (box != null) { try { box.Dispose(); } catch { } box = null; }
            }
            finally
            {
                // Every region is disposed whether or not extrusion succeeded. The returned box is
                // a separate object.
                for (int i = 0; i < regs.Count; i++)
                { try { regs[i].Dispose(); } catch { } }
            }
            return box;
        }

        /// <summary>按孔类型确保孔块存在并返回块名；同时给出半径、宽度和孔总长</summary>
        /// <param name="rd">将被更新为孔的半径(用于计算偏移)</param>
        private static string BuildHoleBlock(AcadEd ed, Database db,
            Transaction tr, Dictionary<string, object> cp,
            Peltaren.Services.HoleLibrary.HoleKind kind, out double rd, out double wd,
            out double totalLen)
        {
            // These defaults survive for kinds that do not overwrite them. Counterbore and the
            // last branch set none of the three outputs, and Minifix sets only rd.
            rd = 8.0;  // 默认半径
            wd = 8.0;  // 宽度沿槽宽方向的尺寸
            totalLen = 30.0; // 默认孔总长
            string blk = null;
            if (kind == Peltaren.Services.HoleLibrary.HoleKind.Counterbore)
            {
                // Each parameter comes from cp when its key is present and falls back to the
                // default otherwise. A stored value is unboxed as double, so a value of another
                // type throws InvalidCastException.
                double ld = cp.ContainsKey("LargeDia") ? (double)cp["LargeDia"] : 8.0;
                double cd = cp.ContainsKey("CbDepth") ? (double)cp["CbDepth"] : 2.0;
                double sd = cp.ContainsKey("SmallDia") ? (double)cp["SmallDia"] : 6.0;
                double id = cp.ContainsKey("InnerDepth") ? (double)cp["InnerDepth"] : LabelMinH;
                double d2 = cp.ContainsKey("SecondDepth") ? (double)cp["SecondDepth"] : LabelMinH;
                double sd2 = cp.ContainsKey("SecondDia") ? (double)cp["SecondDia"] : 0.0;
                blk = Peltaren.Services.HoleLibrary.EnsureHoleBlockCb(db, tr, ld, cd, sd, id, d2, sd2);
            }
            else if (kind == Peltaren.Services.HoleLibrary.HoleKind.Minifix)
            {
                double rodDia = cp.ContainsKey("RodDia") ? (double)cp["RodDia"] : 8.0;
                double rodDepth = cp.ContainsKey("RodDepth") ? (double)cp["RodDepth"] : 33.0;
                double lockDia = cp.ContainsKey("LockDia") ? (double)cp["LockDia"] : 15.0;
                double lockDepth = cp.ContainsKey("LockDepth") ? (double)cp["LockDepth"] : 13.0;
                double boardThick = cp.ContainsKey("BoardThick") ? (double)cp["BoardThick"] : LabelMinH;
                double rodInstallDia = cp.ContainsKey("RodInstallDia") ? (double)cp["RodInstallDia"] : 8.0;
                double rodInstallDepth = cp.ContainsKey("RodInstallDepth") ? (double)cp["RodInstallDepth"] : 10.0;
                // rd takes the rod diameter as given. wd and totalLen keep their defaults.
                rd = rodDia;
                blk = Peltaren.Services.HoleLibrary.EnsureHoleBlockMf(db, tr, rodDia, rodDepth,
                    lockDia, lockDepth, boardThick, rodInstallDia, rodInstallDepth);
            }
            else if (kind == Peltaren.Services.HoleLibrary.HoleKind.WoodPlug)
            {
                wd = cp.ContainsKey("WpDia") ? (double)cp["WpDia"] : 8.0;
                double nearDepth = cp.ContainsKey("WpNearDepth") ? (double)cp["WpNearDepth"] : 10.0;
                double farDepth = cp.ContainsKey("WpFarDepth") ? (double)cp["WpFarDepth"] : 20.0;
                // With the defaults this gives 10 + 20 = 30. A warning follows when either depth
                // lies in the range (0, 2]; zero or negative depths are not warned about. rd stays
                // at its default.
                totalLen = nearDepth + farDepth;  // 双向孔的总长
                // 木塞/圆棒：默认近板10 + 远端20（两边不相等）
                if (nearDepth > 0 && nearDepth <= 2.0 || farDepth > 0 && farDepth <= 2.0)
                    ed.WriteMessage($"\n提示：木塞近板深度 {nearDepth:F0}mm 或远端板深度 {farDepth:F0}mm 偏小。");
                blk = Peltaren.Services.HoleLibrary.EnsureHoleBlockWp(db, tr, wd, nearDepth, farDepth);
            }
            else if (kind == Peltaren.Services.HoleLibrary.HoleKind.HingeCup)
            {
                double cd = cp.ContainsKey("CupDia") ? (double)cp["CupDia"] : 35.0;
                double cdp = cp.ContainsKey("CupDepth") ? (double)cp["CupDepth"] : LabelHardMinH;
                double scd = cp.ContainsKey("ScrewDia") ? (double)cp["ScrewDia"] : 5.0;
                double sdp = cp.ContainsKey("ScrewDepth") ? (double)cp["ScrewDepth"] : LabelHardMinH;
                double gap = cp.ContainsKey("ScrewGap") ? (double)cp["ScrewGap"] : 48.0;
                double cts = cp.ContainsKey("CupToScrew") ? (double)cp["CupToScrew"] : 9.5;
                // The hinge cup is the only kind that sets all three outputs: rd is half the cup
                // diameter, wd is the screw diameter, and totalLen is the cup depth.
                rd = cd / 2.0;     // 杯半径
                wd = scd;          // 木螺钉直径
                totalLen = cdp;    // 杯深
                blk = Peltaren.Services.HoleLibrary.EnsureHoleBlockHg(db, tr, cd, cdp, scd, sdp, gap, cts);
            }
            else if (kind == Peltaren.Services.HoleLibrary.HoleKind.Dowel)
            {
                double dwDia = cp.ContainsKey("Diam") ? (double)cp["Diam"] : 8.0;
                double dwDepth = cp.ContainsKey("Depth") ? (double)cp["Depth"] : 25.0;
                // rd is half the dowel diameter and totalLen is the hole depth. wd keeps its
                // default of 8.
                rd = dwDia / 2.0;     // 木销半径
                totalLen = dwDepth;   // 孔深
                blk = Peltaren.Services.HoleLibrary.EnsureHoleBlockDw(db, tr, dwDia, dwDepth);
            }
            else
            {
                double diam = cp.ContainsKey("Diam") ? (double)cp["Diam"] : 8.0;
                double depth = cp.ContainsKey("Depth") ? (double)cp["Depth"] : LabelMinH;
                // Every kind not matched above falls through to here. A plug is requested for all
                // of them except Blind and ShelfPinBlind.
                bool hasPlug = kind != Peltaren.Services.HoleLibrary.HoleKind.Blind &&
                               kind != Peltaren.Services.HoleLibrary.HoleKind.ShelfPinBlind;
                blk = Peltaren.Services.HoleLibrary.EnsureHoleBlock(db, tr, diam, hasPlug, depth);
            }
            // The returned name is whatever the matching Ensure call returned. The out values were
            // set independently of it.
            return blk;
        }
    }
}
