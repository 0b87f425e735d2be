/*
 * Draws a page frame around a set of views and a title block for one panel. The views' box is
 * padded by a dimension halo and a margin, then widened or heightened to the A4 landscape ratio.
 * Outer and inner borders are drawn, and a title block in the lower right lists only the fields
 * that have values. PredictReserveOneSide runs the same sizing without drawing, so layout can
 * reserve room beforehand.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 「插件自带（A4 横）」图框：出图时按内容现画 —— 视图外留标注光环与页边，再补齐 A4 横的长宽比；
    /// 右下角标题栏写这块板件的信息。画在 LORVITOR_FRAME（框线）/ LORVITOR_INFO（文字）。
    /// </summary>
    public static class ViewFrame
    {
        /// <summary>一张板件页的取值：图纸那组走 Header，其余是这块板自己的。</summary>
        public class FrameInfo
        {
            public BomHeaderData Header;
            public string BoardName = "", BoardCode = "", Spec = "", Material = "", Qty = "", EdgeBand = "", ViewCount = "";
        }

        /// <summary>
        /// These are A4 landscape in millimetres, a width-to-height ratio of about 1.414.
        /// </summary>
        public const double PaperW = 297.0, PaperH = 210.0;

        /// <summary>视图盒四周一圈标注光环（与出图排版同一口径）。</summary>
        public static double Halo(double th) { return ViewDim.EstimateHalo(th, 3.5) + 0.5 * th; }

        /// <summary>内容盒（已含光环）四周各留 th × marginK，再补到 A4 横的长宽比。内容盒非法给 false。</summary>
        public static bool FrameSize(double cw, double ch, double th, double marginK, out double fw, out double fh)
        {
            fw = fh = 0;
            // The negated comparisons also reject NaN, which fails every test.
            if (!(cw > 0) || !(ch > 0) || double.IsInfinity(cw) || double.IsInfinity(ch)) return false;
            double m = Math.Max(0, th) * Math.Max(0, marginK);
            fw = cw + 2 * m;
            fh = ch + 2 * m;
            // For example, content 200×200 with th 3 and marginK 2 gives m = 6 and 212×212. The
            // ratio 1 is below 1.414, so fw becomes 212 × 297 / 210 ≈ 299.8.
            if (fw / fh < PaperW / PaperH) fw = fh * PaperW / PaperH;
            else fh = fw * PaperH / PaperW;
            return true;
        }

        /// <summary>
        /// 预估一块板的图框在视图盒单侧要占多宽：光环 + 图框外扩（留边 + 补比例）+ 半格净间隙（一个字高）。
        /// 视图盒非法时返回 0（调用方自己估）。
        /// </summary>
        public static double PredictReserveOneSide(double w, double h, double th, double marginK, out double halo, out double frameOut)
        {
            halo = Halo(th);
            frameOut = 0;
            double cw = w + 2 * halo, ch = h + 2 * halo;
            if (!FrameSize(cw, ch, th, marginK, out double fw, out double fh)) return 0;
            // frameOut is the extra width added per side by the margin and ratio padding; only the
            // horizontal side is predicted.
            frameOut = (fw - cw) * 0.5;
            // The text height th adds a gap between neighbouring frames. A result of 0 tells the
            // caller the box was invalid.
            return halo + frameOut + th;
        }

        /// <summary>围着视图盒画框与标题栏；返回新画的实体。</summary>
        public static List<ObjectId> Draw(Database db, Transaction tr, Extents3d views, double th, double marginK, FrameInfo info)
        {
            var ids = new List<ObjectId>();
            double halo = Halo(th);
            double cw = views.MaxPoint.X - views.MinPoint.X + 2 * halo, ch = views.MaxPoint.Y - views.MinPoint.Y + 2 * halo;
            if (!FrameSize(cw, ch, th, marginK, out double fw, out double fh)) return ids;
            double cx = (views.MinPoint.X + views.MaxPoint.X) * 0.5, cy = (views.MinPoint.Y + views.MaxPoint.Y) * 0.5;
            // pad scales a real sheet's 10 mm margin to this frame's width. For example, fw = 594
            // gives pad = 20.
            double x0 = cx - fw * 0.5, y0 = cy - fh * 0.5, pad = fw * 10.0 / PaperW;   // 内框：A4 的 10mm 页边
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            string frameLay = BlockInsertService.EnsureLayer(db, tr, "LORVITOR_FRAME"), infoLay = BlockInsertService.EnsureLayer(db, tr, "LORVITOR_INFO");
            ObjectId style = ObjectId.Null;
            // If the text style cannot be ensured it stays null, and the texts keep their default
            // style.
            try { style = ViewDim.EnsureDimTextStyle(db, tr, out _); } catch { }
            // Every created entity goes through add, so it is appended, registered with the
            // transaction and returned to the caller.
            Action<Entity> add = e => { ids.Add(ms.AppendEntity(e)); tr.AddNewlyCreatedDBObject(e, true); };

            add(Rect(x0, y0, fw, fh, frameLay));
            add(Rect(x0 + pad, y0 + pad, fw - 2 * pad, fh - 2 * pad, frameLay));

            var h = info?.Header;
            var rows = new List<string[]>
            {
                new[] { "公司", h?.CompanyName }, new[] { "产品", h?.ProductName },
                new[] { "板件", info?.BoardName }, new[] { "板号", info?.BoardCode }, new[] { "规格", info?.Spec },
                new[] { "材料", info?.Material }, new[] { "封边", info?.EdgeBand }, new[] { "数量", info?.Qty }, new[] { "视图", info?.ViewCount },
            };
            // Blank fields are dropped. If none remain, the frame is returned without a title
            // block.
            rows.RemoveAll(r => string.IsNullOrWhiteSpace(r[1]));
            if (rows.Count == 0) return ids;
            // The block text is 80% of th. Each row is twice that tall, the label column four text
            // heights wide, and the value column fourteen.
            double th2 = th * 0.8, rowH = th2 * 2.0, c1 = th2 * 4.0, c2 = th2 * 14.0;
            // The block is anchored to the inner border's lower-right corner.
            double bx = x0 + fw - pad - c1 - c2, by = y0 + pad;
            add(Rect(bx, by, c1 + c2, rowH * rows.Count, frameLay));
            for (int i = 0; i < rows.Count; i++)
            {
                // Rows are laid out top-down, so i = 0 gets the highest ry and the last row sits
                // on the bottom edge.
                double ry = by + rowH * (rows.Count - 1 - i);
                // A separator is drawn above every row except the first, whose top edge comes from
                // the block's rectangle.
                if (i > 0) add(new Line(new Point3d(bx, ry + rowH, 0), new Point3d(bx + c1 + c2, ry + rowH, 0)) { Layer = frameLay });
                add(Text(rows[i][0], bx + th2 * 0.5, ry + th2 * 0.5, th2, style, infoLay));
                add(Text(rows[i][1].Trim(), bx + c1 + th2 * 0.5, ry + th2 * 0.5, th2, style, infoLay));
            }
            // This vertical line divides the label column from the value column over the full
            // block height.
            add(new Line(new Point3d(bx + c1, by, 0), new Point3d(bx + c1, by + rowH * rows.Count, 0)) { Layer = frameLay });
            return ids;
        }

        private static Polyline Rect(double x, double y, double w, double h, string layer)
        {
            // The polyline has four vertices anticlockwise from (x, y); Closed adds the fourth
            // edge.
            var p = new Polyline { Layer = layer };
            p.AddVertexAt(0, new Point2d(x, y), 0, 0, 0);
            p.AddVertexAt(1, new Point2d(x + w, y), 0, 0, 0);
            p.AddVertexAt(2, new Point2d(x + w, y + h), 0, 0, 0);
            p.AddVertexAt(3, new Point2d(x, y + h), 0, 0, 0);
            p.Closed = true;
            return p;
        }

        private static DBText Text(string s, double x, double y, double h, ObjectId style, string layer)
        {
            var t = new DBText { TextString = s, Height = h, Position = new Point3d(x, y, 0), Layer = layer };
            if (!style.IsNull) t.TextStyleId = style;
            return t;
        }
    }
}
