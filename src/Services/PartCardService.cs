/*
 * Places hardware label cards in the current space inside the caller's transaction. Each card is a
 * frame block reference with a centred letter and a quantity text, and optionally a scaled
 * reference of the part block. EnsureTemplateBlock must succeed first; for the built-in name it
 * creates the 60 by 30 frame. The card and the letter text carry xdata under CardApp with a role,
 * C or L, and the code found by reverse lookup of the letter.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 五金标签卡：模板块（外框）+ 字母 + 数量。卡和字母文字带 XData（PELTAREN_CARD），
    /// 字母随 BlockInsertService.SyncLetterBlocksEx 跟着编号表更新。
    /// </summary>
    public static class PartCardService
    {
        /// <summary>
        /// Xdata application name; it is the same string as the built-in template block name.
        /// </summary>
        public const string CardApp = "PELTAREN_CARD";
        /// <summary>内置模板：图里没有时自动画一个 60×30 的框（左字母、右数量）。</summary>
        public const string DefaultBlockName = "PELTAREN_CARD";

        public class Template
        {
            public string BlockName { get; set; } = DefaultBlockName;
            /// <summary>卡旁五金示意图的初始缩放。</summary>
            public double ThumbScale { get; set; } = 0.5;
        }

        /// <summary>模板块在不在本图；内置模板不在就现画一个。其他名字不在返回 false。</summary>
        public static bool EnsureTemplateBlock(Database db, Transaction tr, Template tmpl)
        {
            if (tmpl == null || string.IsNullOrEmpty(tmpl.BlockName)) return false;
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(tmpl.BlockName)) return true;
            if (!string.Equals(tmpl.BlockName, DefaultBlockName, StringComparison.OrdinalIgnoreCase)) return false;
            // The table was opened for read, so it must be upgraded before a record can be added.
            bt.UpgradeOpen();
            var def = new BlockTableRecord { Name = tmpl.BlockName, Origin = Point3d.Origin };
            bt.Add(def);
            tr.AddNewlyCreatedDBObject(def, true);
            var pts = new[] { new Point3d(0, 0, 0), new Point3d(60, 0, 0), new Point3d(60, 30, 0), new Point3d(0, 30, 0) };
            // Draws the four sides of the 60×30 rectangle, joining point i to point (i+1)%4.
            for (int i = 0; i < 4; i++) Append(def, tr, new Line(pts[i], pts[(i + 1) % 4]));
            // A divider at x=25 splits the frame into the letter area and the quantity area.
            Append(def, tr, new Line(new Point3d(25, 0, 0), new Point3d(25, 30, 0)));
            return true;
        }

        /// <summary>
        /// 在 at 放一张卡：模板块 + 字母（左三分之一居中）+ 数量（右侧，expected &gt; 0 时写「数量/应有」）。
        /// partDef 非空时把该五金块按模板的 ThumbScale 摆进卡的右半。返回卡（模板块引用）。
        /// </summary>
        public static BlockReference InsertCard(Database db, Transaction tr, Template tmpl, Point3d at, string letter, int count,
            ObjectId partDef, int expected)
        {
            if (!EnsureTemplateBlock(db, tr, tmpl)) return null;
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            // The application must be registered before xdata naming it can be attached.
            ShopDrawing.EnsureRegApp(db, CardApp);
            // 编码按字母反查编号表，编号同步时凭它找新字母
            string code = LetterAssignments.Map.FirstOrDefault(kv => kv.Value == letter).Key ?? "";
            var card = new BlockReference(at, bt[tmpl.BlockName]);
            Append(space, tr, card);
            card.XData = Tag("C", code);
            Extents3d e;
            // If extents cannot be read, a 60×30 box from at is assumed; a zero or negative size
            // also falls back to 60×30.
            try { e = card.GeometricExtents; }
            catch { e = new Extents3d(at, at + new Vector3d(60, 30, 0)); }
            double w = e.MaxPoint.X - e.MinPoint.X, h = e.MaxPoint.Y - e.MinPoint.Y;
            if (w <= 0 || h <= 0) { w = 60; h = 30; }
            double y = (e.MinPoint.Y + e.MaxPoint.Y) / 2;
            // For the default frame at (100,50), the letter is centred at x=110, y=65 with height
            // 15, inside the part left of the divider at x=125.
            var letterText = Text(new Point3d(e.MinPoint.X + w / 6, y, at.Z), letter ?? "", h * 0.5);
            Append(space, tr, letterText);
            letterText.XData = Tag("L", code);
            // With count 3 and expected 5 the text is 3/5; with expected 0 it is ×3.
            string n = expected > 0 ? count + "/" + expected : "×" + count;
            // 有五金示意图时数量挪到右上，图摆右下
            double ny = partDef.IsNull ? y : e.MaxPoint.Y - h / 4;
            Append(space, tr, Text(new Point3d(e.MinPoint.X + w * 2 / 3, ny, at.Z), n, h * 0.35));
            if (!partDef.IsNull)
            {
                var part = new BlockReference(new Point3d(e.MinPoint.X + w * 2 / 3, e.MinPoint.Y + h / 4, at.Z), partDef)
                { ScaleFactors = new Scale3d(tmpl.ThumbScale, tmpl.ThumbScale, tmpl.ThumbScale) };
                Append(space, tr, part);
            }
            // Only the card is returned; the texts and thumbnail are separate entities in the
            // space.
            return card;
        }

        /// <summary>
        /// Xdata layout: application name, then role, then code.
        /// </summary>
        private static ResultBuffer Tag(string role, string code) => new ResultBuffer(
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, CardApp),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, role),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, code));

        /// <summary>
        /// AlignmentPoint is set as well, because DBText with centre or middle justification is
        /// placed by that point.
        /// </summary>
        private static DBText Text(Point3d p, string s, double h) => new DBText
        {
            TextString = s, Height = h, Position = p, AlignmentPoint = p,
            HorizontalMode = TextHorizontalMode.TextCenter, VerticalMode = TextVerticalMode.TextVerticalMid,
        };

        private static void Append(BlockTableRecord owner, Transaction tr, Entity e)
        {
            owner.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }
    }
}
