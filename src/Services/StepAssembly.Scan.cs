/*
 * Reads model space without changing it to find panels, the faces where two panels touch, and the
 * holes that line up across those faces, then formats the findings as text. Scan walks every 3D
 * solid and skips those on product layers. It keeps solids that carry a board definition or
 * metadata as panels, with extents, shape, face measures and holes. It then passes the panel list
 * to FindContacts, which runs PairHoles for each contact found. DoneSteps groups step-layer
 * entities by step number for the ordering actions, Preview draws the contacts onto the preview
 * layer, and the two Report overloads format scan and preview results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>扫板件、找贴合面与对应孔、读已生成的步骤（只读），以及 -2 的诊断预览。</summary>
    public static partial class StepAssembly
    {
        /// <summary>副本上记下源板句柄用的应用名（StepLineArt 读的字面值与此相同）。</summary>
        public const string SrcApp = "PELTAREN_SRC";
        /// <summary>背板整块移出时至少挪开这么远（mm）。</summary>
        public const double BackMinSpanMm = 100.0;
        /// <summary>两块板面与面的间隙不超过它就算贴合（mm）。</summary>
        public const double ContactTol = 1.0;
        /// <summary>贴合面两个方向上的重叠都至少这么长才算（mm）。</summary>
        public const double ContactMinOv = 5.0;
        /// <summary>对应孔：两孔心在贴合面内的偏差上限（mm）。</summary>
        public const double HolePairTol = 2.0;

        /// <summary>板件编号：板件定义的编号优先，没有就用元数据里的编码；都没有返回空串。</summary>
        public static string KeyOfEntity(Entity e)
        {
            // A null entity gives an empty key, the same as an entity with neither a definition
            // number nor a metadata code.
            if (e == null) return "";
            string seq, name, std;
            // The definition's sequence number wins here; the metadata code is used only when that
            // number is blank.
            CommandsBoardDefine.ParseRoleFromXData(e.XData?.AsArray(), out seq, out name, out std);
            if (!string.IsNullOrWhiteSpace(seq)) return seq.Trim();
            ModelMeta.PanelMeta? m = ModelMeta.ReadMeta(e);
            return m.HasValue && !string.IsNullOrWhiteSpace(m.Value.PanelCode) ? m.Value.PanelCode.Trim() : "";
        }

        /// <summary>按 KeyEq 去重追加。</summary>
        public static void AddKeyOnce(List<string> keys, string k)
        {
            if (keys == null || string.IsNullOrWhiteSpace(k)) return;
            // Duplicates are checked with KeyEq against existing entries, and the stored value is
            // trimmed. Null or blank keys are ignored.
            foreach (string e in keys) if (KeyEq(e, k)) return;
            keys.Add(k.Trim());
        }

        /// <summary>板的身份：工艺名、编码（元数据编码，没有就用编号）、规格、材料。带板件定义或元数据才算有身份。</summary>
        public static bool TryReadIdentity(Solid3d s, out string name, out string code, out string spec, out string material)
        {
            name = code = spec = material = "";
            if (s == null) return false;
            string seq, std;
            // Only the boolean is used from this call; name is overwritten by ReadDefineInfo
            // below.
            bool def = CommandsBoardDefine.ParseRoleFromXData(s.XData?.AsArray(), out seq, out name, out std);
            ModelMeta.PanelMeta? m = ModelMeta.ReadMeta(s);
            // A solid with neither a board definition nor metadata has no identity.
            if (!def && !m.HasValue) return false;
            CommandsBoardDefine.ReadDefineInfo(s, out seq, out name, out spec, out material);
            // Unlike KeyOfEntity, the metadata code takes priority here, and the definition number
            // is the fallback.
            code = m.HasValue && !string.IsNullOrWhiteSpace(m.Value.PanelCode) ? m.Value.PanelCode.Trim() : (seq ?? "").Trim();
            return true;
        }

        /// <summary>夹角余弦的读法：三位小数；-1（没量）写成「—」。</summary>
        public static string CosText(double c) => c < 0 ? "—" : c.ToString("0.000", CultureInfo.InvariantCulture);

        /// <summary>扫模型空间：产物层一律不算；带板件定义或元数据的 3D 实体是板，其余实体记作「不是板」。</summary>
        public static ScanResult Scan(Database db, Transaction tr, Editor ed)
        {
            var r = new ScanResult();
            if (db == null || tr == null) return r;
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                Solid3d s;
                // Entities that cannot be opened are skipped without being counted anywhere.
                try { s = tr.GetObject(id, OpenMode.ForRead) as Solid3d; } catch { continue; }
                if (s == null || s.IsErased) continue;
                // Solids on product layers are counted separately and never enter SolidTotal.
                if (IsProductLayer(s.Layer)) { r.ProductTotal++; continue; }
                r.SolidTotal++;
                string name, code, spec, mat;
                if (!TryReadIdentity(s, out name, out code, out spec, out mat)) { r.NotPanelTotal++; continue; }
                Extents3d ext;
                // A solid with an identity but no readable extents is still counted as not a
                // panel.
                try { ext = s.GeometricExtents; } catch { r.NotPanelTotal++; continue; }
                var p = new PanelInfo { Id = id, Min = ext.MinPoint, Max = ext.MaxPoint, Name = name ?? "", Material = mat ?? "" };
                string seq, std;
                // This is parsed again to get seq and std, which TryReadIdentity does not return.
                // The name it writes is not used afterwards, because p already holds its name.
                p.HasDefine = CommandsBoardDefine.ParseRoleFromXData(s.XData?.AsArray(), out seq, out name, out std);
                p.Seq = (seq ?? "").Trim();
                p.Resolved = std ?? "";
                ModelMeta.PanelMeta? m = ModelMeta.ReadMeta(s);
                if (m.HasValue) { p.PanelCode = m.Value.PanelCode ?? ""; p.Letter = m.Value.Letter ?? ""; p.Step = m.Value.Step; }
                if (p.Key.Length == 0) r.NoKeyTotal++;
                // This counter grows once per panel while deep probing is off, so the report only
                // checks whether it is above zero.
                if (!BoardShapeGeom.AcDeep) r.AcDeepOff++;
                double fill;
                p.Shape = BoardShapeGeom.Classify(s, p.Min, p.Max, out fill);
                p.Fill = fill;
                // A negative fill means it could not be measured. A fill counts as suspect from
                // SuspectFill inclusive up to BoxFill exclusive.
                if (fill < 0) r.FillUnknown++;
                else if (fill < BoardShapeGeom.BoxFill && fill >= BoardShapeGeom.SuspectFill) r.FillSuspect++;
                if (p.Shape == BoardShapeGeom.ShapeIrregular) { r.IrregularTotal++; r.IrregularList.Add(p); }
                BoardFace bf;
                bool measured = BoardFaceGeom.TryMeasure(s, out bf);
                p.Face = bf;
                if (bf != null) r.FaceMs += bf.Ms;
                // If the measurement failed or gave no face, the panel is counted in the unknown
                // family.
                int fam = measured && bf != null ? bf.Family : BoardFaceGeom.FamilyUnknown;
                if (fam == BoardFaceGeom.FamilyFlat) r.FaceFlatTotal++;
                else if (fam == BoardFaceGeom.FamilyCurved) r.FaceCurvedTotal++;
                else r.FaceUnknownTotal++;
                // 面片说「不是矩形平板」而体积比说「平板」（或反过来）：两条判据打架，记下来给人看
                if (fam != BoardFaceGeom.FamilyUnknown && p.Shape != BoardShapeGeom.ShapeUnknown
                    && (p.Shape == BoardShapeGeom.ShapeBox) != (BoardFaceGeom.ShapeText(bf) == "平板矩形"))
                    r.FaceDiffList.Add(p);
                // If hole extraction fails, the panel is still kept, with an empty hole list.
                try { p.Holes = ShopDrawing.UnionHoles(ShopDrawing.ExtractHolesFromManifest(s), ShopDrawing.ExtractHolesFromBlocks(db, tr, s), out _); }
                catch { p.Holes = new List<HoleRec>(); }
                r.Panels.Add(p);
            }
            // Contacts are searched only after every panel has been collected.
            r.Contacts = FindContacts(r.Panels);
            foreach (Contact c in r.Contacts)
            {
                r.HolePairsTotal += c.Holes.Count;
                if (c.Holes.Count > 0) r.ContactsWithHoles++;
            }
            return r;
        }

        /// <summary>两两找贴合面：某轴上一块的面贴着另一块的面（间隙 ≤ ContactTol），另两轴重叠都 ≥ ContactMinOv。
        /// DirA = 板A 在贴合面法向的 +1 / -1 侧（B 在 A 的正方向一侧时为 -1）。顺带把跨过这个面、同轴对齐的孔配成对。</summary>
        public static List<Contact> FindContacts(List<PanelInfo> panels)
        {
            var list = new List<Contact>();
            if (panels == null) return list;
            for (int i = 0; i < panels.Count; i++)
                for (int j = i + 1; j < panels.Count; j++)
                {
                    PanelInfo a = panels[i], b = panels[j];
                    if (a == null || b == null) continue;
                    for (int ax = 0; ax < 3; ax++)
                    {
                        // dir is -1 when A's high face meets B's low face, and +1 for the reverse;
                        // A's high face is checked first. For example, a.Hi = 600 and b.Lo = 600.5
                        // give a gap of 0.5 ≤ 1, so dir = -1.
                        int dir = Math.Abs(a.Hi(ax) - b.Lo(ax)) <= ContactTol ? -1 : Math.Abs(b.Hi(ax) - a.Lo(ax)) <= ContactTol ? 1 : 0;
                        if (dir == 0) continue;
                        // u and v are the other two axes in cyclic order: axis 0 gives 1 and 2,
                        // and axis 2 gives 0 and 1.
                        int u = (ax + 1) % 3, v = (ax + 2) % 3;
                        double ov1 = Math.Min(a.Hi(u), b.Hi(u)) - Math.Max(a.Lo(u), b.Lo(u));
                        double ov2 = Math.Min(a.Hi(v), b.Hi(v)) - Math.Max(a.Lo(v), b.Lo(v));
                        // Touching along a thin strip or only at an edge (less than 5 mm of
                        // overlap either way) is not a contact.
                        if (ov1 < ContactMinOv || ov2 < ContactMinOv) continue;
                        var c = new Contact { A = a, B = b, Axis = ax, DirA = dir, Ov1 = ov1, Ov2 = ov2,
                            PlaneAt = dir < 0 ? (a.Hi(ax) + b.Lo(ax)) / 2 : (a.Lo(ax) + b.Hi(ax)) / 2 };
                        PairHoles(c);
                        list.Add(c);
                        // Each pair of panels yields at most one contact, on the lowest axis that
                        // qualifies.
                        break;
                    }
                }
            return list;
        }

        /// <summary>对应孔：孔轴沿贴合面法向、孔口离贴合面不超过孔深 + 容差、两孔心在面内偏差 ≤ HolePairTol。</summary>
        private static void PairHoles(Contact c)
        {
            if (c.A.Holes == null || c.B.Holes == null) return;
            foreach (HoleRec ha in c.A.Holes)
            {
                if (!OnPlane(ha, c)) continue;
                // Starting bestD at the tolerance means only B holes within 2 mm can match. The
                // nearest one wins, and on a tie the later hole wins.
                HoleRec best = null; double bestD = HolePairTol;
                foreach (HoleRec hb in c.B.Holes)
                {
                    if (!OnPlane(hb, c)) continue;
                    double[] d = { hb.Center.X - ha.Center.X, hb.Center.Y - ha.Center.Y, hb.Center.Z - ha.Center.Z };
                    // The normal component is zeroed so that only the offset within the face plane
                    // is measured.
                    d[c.Axis] = 0;
                    double inPlane = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
                    if (inPlane <= bestD) { bestD = inPlane; best = hb; }
                }
                // A hole in B is not reserved once matched, so several A holes may pair with the
                // same B hole.
                if (best != null) c.Holes.Add(new HolePair { A = ha, B = best, InPlane = bestD });
            }
        }

        private static bool OnPlane(HoleRec h, Contact c)
        {
            // A zero-length hole axis cannot be oriented, so the hole is rejected.
            if (h == null || h.Axis.Length < 1e-9) return false;
            double[] ax = { h.Axis.X, h.Axis.Y, h.Axis.Z }, o = { h.Center.X, h.Center.Y, h.Center.Z };
            // The hole axis must be within about 10° of the contact normal (cosine 0.985). Either
            // direction along the normal is accepted.
            if (Math.Abs(ax[c.Axis]) / h.Axis.Length < 0.985) return false;
            // The hole centre may lie up to its depth plus 2 mm from the plane; depth 15 allows 17
            // mm. A negative depth counts as 0.
            return Math.Abs(o[c.Axis] - c.PlaneAt) <= Math.Max(h.Depth, 0) + HolePairTol;
        }

        /// <summary>-1 诊断的文字：几块板、几对贴合面、几对对应孔，以及为什么有的实体不算。</summary>
        public static string Report(ScanResult r)
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("════ 分步装配 · 诊断（只读，一个字节都没改）════");
            if (r == null) { sb.AppendLine("没有扫描结果。"); return sb.ToString(); }
            sb.AppendLine("证据 · 模型空间 3D 实体 " + r.SolidTotal + " 个：板件 " + r.Panels.Count + " 块（其中没编号 " + r.NoKeyTotal
                + " 块）；没有板件定义 / 元数据、不算板的 " + r.NotPanelTotal + " 个；产物层上的 " + r.ProductTotal + " 个已排除。");
            sb.AppendLine("        贴合面 " + r.Contacts.Count + " 对（带对应孔的 " + r.ContactsWithHoles + " 对）；对应孔 " + r.HolePairsTotal + " 对。");
            sb.AppendLine("        板形：异形 " + r.IrregularTotal + " 块，体积比可疑 " + r.FillSuspect + " 块，量不出 " + r.FillUnknown + " 块"
                + (r.AcDeepOff > 0 ? "（深探测关着：PELTAREN_AC_DEEP=1 才量体积）" : "")
                + "；面片：平板族 " + r.FaceFlatTotal + " / 曲面族 " + r.FaceCurvedTotal + " / 判不出 " + r.FaceUnknownTotal
                + "，耗时 " + F(r.FaceMs) + " ms；两种判据打架 " + r.FaceDiffList.Count + " 块。");
            int shown = 0;
            foreach (PanelInfo p in r.Panels)
            {
                // The counter increments after the test, so 30 panels are listed. The ellipsis
                // line appears only when a 31st panel exists.
                if (shown++ >= 30) { sb.AppendLine("    …（只列前 30 块）"); break; }
                sb.AppendLine("    板 " + p.Label + "：" + F(p.Size(0)) + "×" + F(p.Size(1)) + "×" + F(p.Size(2))
                    + (p.Material.Length > 0 ? " " + p.Material : "") + "，孔 " + (p.Holes == null ? 0 : p.Holes.Count) + " 个");
            }
            shown = 0;
            foreach (Contact c in r.Contacts)
            {
                // Contacts are capped at 30 in the same way as panels.
                if (shown++ >= 30) { sb.AppendLine("    …（只列前 30 对）"); break; }
                sb.AppendLine("    贴合 「" + c.A.Key + "」|「" + c.B.Key + "」 沿 " + c.AxisName + " = " + F(c.PlaneAt)
                    + "，重叠 " + F(c.Ov1) + "×" + F(c.Ov2) + "，对应孔 " + c.Holes.Count + " 对");
            }
            // The conclusion depends only on whether any panel was found, not on the number of
            // contacts.
            if (r.Panels.Count == 0)
                sb.AppendLine("结论 · 图上没有可用的板 —— 先在「板件定义」里给板编上号。");
            else
                sb.AppendLine("结论 · 可以生成步骤：-3 一步一步做，或 -5 编表后 -6 照表往下做。");
            sb.AppendLine("════════════════════════════════════════════════════");
            return sb.ToString();
        }

        /// <summary>图上已生成的步骤：按步号归组，记下标记文字里的编号、副本的源板句柄、是否前置步。按步号升序。</summary>
        public static List<DoneStep> DoneSteps(Database db, Transaction tr)
        {
            var byNo = new SortedDictionary<int, DoneStep>();
            if (db == null || tr == null) return new List<DoneStep>();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                // The layer must match exactly and with case, so preview and other PELTAREN_STEP_*
                // sublayers are not read as steps.
                if (e == null || e.IsErased || e.Layer != StepLayer) continue;
                var t = e as DBText;
                // A text whose own step index is positive supplies the number. Any other entity,
                // or a text without an index, falls back to the number StepLineArt reads from the
                // entity.
                int n = t != null && StepIndexOf(t.TextString) > 0 ? StepIndexOf(t.TextString) : StepLineArt.ReadStepNo(e);
                if (n <= 0) continue;
                DoneStep ds;
                if (!byNo.TryGetValue(n, out ds)) byNo[n] = ds = new DoneStep { No = n };
                if (StepLineArt.IsPreFlat(e)) ds.PreFlat = true;
                // Keys are taken only from texts whose index equals the group number. They are
                // split on plus signs, spaces, enumeration commas and commas.
                if (t != null && StepIndexOf(t.TextString) == n)
                    foreach (string k in KeysAfterStep(t.TextString).Split(new[] { '+', ' ', '、', ',' }, StringSplitOptions.RemoveEmptyEntries))
                        ds.AddKey(k);
                string src;
                // Source-panel handles are collected once each per step.
                if (HwBackfill.TryReadSeg(e, SrcApp, out src) && !string.IsNullOrEmpty(src) && !ds.SrcHandles.Contains(src))
                    ds.SrcHandles.Add(src);
            }
            // The SortedDictionary makes the result ascending by step number.
            return new List<DoneStep>(byNo.Values);
        }

        /// <summary>-2：把贴合面画到 PELTAREN_STEP_PREVIEW 层（先清该层）：面内重叠框、孔心圆、对应孔连线、编号。</summary>
        public static PreviewResult Preview(Database db, Transaction tr, ScanResult r)
        {
            var pr = new PreviewResult();
            EnsureLayer(db, tr, PreviewLayer, 4);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            // Old preview entities are removed before anything is drawn, so repeated runs do not
            // pile up; the count goes into RemovedOld.
            pr.RemovedOld = ClearLayer(tr, ms);
            var dr = new DemoResult();
            foreach (Contact c in r.Contacts)
            {
                int u = (c.Axis + 1) % 3, v = (c.Axis + 2) % 3;
                // This is the same overlap rectangle FindContacts measured as Ov1 by Ov2, now with
                // its corner coordinates.
                double u0 = Math.Max(c.A.Lo(u), c.B.Lo(u)), u1 = Math.Min(c.A.Hi(u), c.B.Hi(u));
                double v0 = Math.Max(c.A.Lo(v), c.B.Lo(v)), v1 = Math.Min(c.A.Hi(v), c.B.Hi(v));
                // The four corners lie in the contact plane, in order around the rectangle, so
                // joining neighbours closes the frame.
                var q = new[] { Pt(c.Axis, u, v, c.PlaneAt, u0, v0), Pt(c.Axis, u, v, c.PlaneAt, u1, v0),
                                Pt(c.Axis, u, v, c.PlaneAt, u1, v1), Pt(c.Axis, u, v, c.PlaneAt, u0, v1) };
                for (int k = 0; k < 4; k++) pr.RectLines += AddLine(tr, ms, q[k], q[(k + 1) % 4], null, 0);
                pr.Labels += AddTextCentered(tr, ms, Pt(c.Axis, u, v, c.PlaneAt, (u0 + u1) / 2, (v0 + v1) / 2), c.A.Key + "|" + c.B.Key);
                foreach (HolePair hp in c.Holes)
                {
                    // The marker radius is half the opening diameter but at least 4, so holes with
                    // no known diameter still show.
                    pr.HoleMarks += AddCircle(tr, ms, hp.A.Center, hp.A.Axis, Math.Max(hp.A.OpenDia / 2, 4), dr);
                    pr.HoleMarks += AddCircle(tr, ms, hp.B.Center, hp.B.Axis, Math.Max(hp.B.OpenDia / 2, 4), dr);
                    // No guide line is drawn when the two centres coincide.
                    if (hp.A.Center.DistanceTo(hp.B.Center) > 1e-6) pr.GuideLines += AddLine(tr, ms, hp.A.Center, hp.B.Center, null, 0);
                }
                pr.ContactsDrawn++;
            }
            // Problems collected by AddCircle through dr are passed on to the report.
            pr.Problems.AddRange(dr.Problems);
            pr.Note = r.Contacts.Count == 0 ? "图上没找到贴合面 —— 没东西可画。" : "";
            return pr;
        }

        /// <summary>-2 的回执。</summary>
        public static string Report(PreviewResult pr)
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("════ 分步装配 · 预览到图上（图层 " + PreviewLayer + "）════");
            sb.AppendLine("先清掉该层旧预览 " + pr.RemovedOld + " 个；画了贴合面 " + pr.ContactsDrawn + " 对（框线 " + pr.RectLines
                + " 条）、孔心圆 " + pr.HoleMarks + " 个、对应孔连线 " + pr.GuideLines + " 条、编号 " + pr.Labels + " 个。");
            // The note is empty when contacts were drawn, so this line appears only when there
            // were none.
            if (pr.Note.Length > 0) sb.AppendLine("★ " + pr.Note);
            foreach (string p in pr.Problems) sb.AppendLine("★ " + p);
            sb.AppendLine("已生成的步骤（图层 " + StepLayer + "）一个都没动；-8 清掉这层预览。");
            return sb.ToString();
        }
    }
}
