/*
 * Turns BOM rows either into a drawn table of lines and single-line text in the current space, or
 * into a one-sheet xlsx file. Both outputs share HeaderLines, Cells, TotalCells and ColumnWidths,
 * so headings, totals and relative column widths agree. Every drawn entity carries XData made of
 * AppTag followed by the table title. RemoveExistingTables reads that XData back to erase earlier
 * tables with the same title, and it takes the ids just drawn as a keep set, so the new table can
 * be drawn first and the old one cleared afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Peltaren.Services
{
    /// <summary>
    /// BOM 导出：行画成图上的表（线 + 单行文字），或存成 xlsx。表头信息取本张图纸里的 BomHeaderData。
    /// 画出的每个图元都挂 XData（AppTag + 表名），下次导出同名的表时认得出旧表、顺手清掉。
    /// </summary>
    public static partial class BomExportService
    {
        public const string DefaultTitle = "板件清单";
        public const string AppTag = "LORVITOR_BOM";
        public const string TableLayer = "LORVITOR_BOM";
        /// <summary>
        /// Sizes are in drawing units: text height, row height, and padding on each side of a cell.
        /// ColumnWidths and every position in DrawTable depend on them.
        /// </summary>
        private const double TextH = 3.5, RowH = 8.0, Pad = 2.0;

        /// <summary>
        /// Cells and TotalCells always give nine values, so HeadsOf falls back to these headings
        /// whenever custom headings do not have exactly nine entries.
        /// </summary>
        private static readonly string[] DefaultHeads = { "序号", "名称", "材料", "封边", "规格", "数量", "单件面积(m²)", "总面积(m²)", "备注" };

        /// <summary>包材清单的列名：封边那一列放「所在层」。</summary>
        public static string[] PackHeaders() => new[] { "编号", "名称", "材质", "所在层", "规格", "数量", "单件面积(m²)", "总面积(m²)", "备注" };

        /// <summary>
        /// Uses the local clock, in the same fixed format on any culture.
        /// </summary>
        public static string TodayText() => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        public static int TotalPieces(List<BomRow> rows) => rows == null ? 0 : rows.Sum(r => r.Count);

        /// <summary>
        /// Adds up the row totals, which are already rounded, and rounds the sum again to three
        /// decimals.
        /// </summary>
        public static double TotalArea(List<BomRow> rows) => rows == null ? 0 : Math.Round(rows.Sum(r => r.AreaAll), 3);

        private static string[] Cells(BomRow r) => new[] { r.SeqText, r.NameText, r.MaterialText, r.EdgeBandText, r.SpecText, r.CountText, r.AreaOneText, r.AreaAllText, r.RemarkText };

        private static string[] TotalCells(List<BomRow> rows) =>
            new[] { "合计", "", "", "", "", TotalPieces(rows).ToString(CultureInfo.InvariantCulture), "", BomRow.A3(TotalArea(rows)), "" };

        private static string[] HeadsOf(string[] heads) => heads != null && heads.Length == DefaultHeads.Length ? heads : DefaultHeads;

        /// <summary>表头几行（公司 / 产品 / 人与日期），空的项不出、整行空就不出。</summary>
        private static List<string> HeaderLines(BomHeaderData h, string today)
        {
            // A null header leaves every field empty, so only the line carrying today's date can
            // appear.
            h = h ?? new BomHeaderData();
            var groups = new[]
            {
                new[] { "公司", h.CompanyName, "客户", h.CustomerName },
                new[] { "产品", h.ProductName, "产品编号", h.ProductCode, "系列", h.ProductSeries },
                new[] { "设计", h.Designer, "绘图", h.Drafter, "日期", today },
            };
            var lines = new List<string>();
            foreach (var g in groups)
            {
                var parts = new List<string>();
                for (int i = 0; i + 1 < g.Length; i += 2)
                    if (!string.IsNullOrWhiteSpace(g[i + 1])) parts.Add(g[i] + "：" + g[i + 1].Trim());
                if (parts.Count > 0) lines.Add(string.Join("　", parts));
            }
            return lines;
        }

        /// <summary>单行文字的估算宽度：中日韩字符按一个字高，其余按 0.6 个字高。</summary>
        private static double TextWidth(string s) => (s ?? "").Sum(c => c >= 0x2E80 ? 1.0 : 0.6) * TextH;

        private static double[] ColumnWidths(List<BomRow> rows, string[] heads)
        {
            // The heading row and the totals row are measured too, so no column is narrower than
            // its heading or its total.
            var all = new List<string[]> { HeadsOf(heads), TotalCells(rows) };
            if (rows != null) all.AddRange(rows.Select(Cells));
            var w = new double[DefaultHeads.Length];
            foreach (var line in all)
                for (int i = 0; i < w.Length; i++) w[i] = Math.Max(w[i], TextWidth(line[i]) + 2 * Pad);
            return w;
        }

        /// <summary>表格总宽（mm）：各列按内容自适应。</summary>
        public static double MeasureTableWidth(List<BomRow> rows, string[] heads) => ColumnWidths(rows, heads).Sum();

        /// <summary>
        /// 从左上角 topLeft 往下画：表名、表头几行、列名、每行一组、合计行。画在当前空间；返回画出的全部图元。
        /// </summary>
        public static HashSet<ObjectId> DrawTable(Database db, Point3d topLeft, List<BomRow> rows, BomHeaderData header, string today, string[] heads = null, string title = null)
        {
            rows = rows ?? new List<BomRow>();
            title = string.IsNullOrWhiteSpace(title) ? DefaultTitle : title.Trim();
            var made = new HashSet<ObjectId>();
            double[] w = ColumnWidths(rows, heads);
            double width = w.Sum(), x0 = topLeft.X, y = topLeft.Y, z = topLeft.Z;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The layer and the registered application must exist before new entities get that
                // layer and XData naming AppTag.
                BlockInsertService.EnsureLayer(db, tr, TableLayer);
                ShopDrawing.EnsureRegApp(db, AppTag);
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                Action<Entity> add = e =>
                {
                    // Each entity is appended and registered with the transaction before its layer
                    // and XData are set. The XData order (app name first, then title) is the order
                    // TableTitleOf expects.
                    made.Add(space.AppendEntity(e));
                    tr.AddNewlyCreatedDBObject(e, true);
                    e.Layer = TableLayer;
                    e.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppTag), new TypedValue((int)DxfCode.ExtendedDataAsciiString, title));
                };
                Action<string, double, double, double> text = (s, x, yMid, h) =>
                {
                    // Empty cells create no text entity at all.
                    if (string.IsNullOrEmpty(s)) return;
                    var p = new Point3d(x, yMid, z);
                    // With middle vertical mode, AlignmentPoint is the anchor, so the text's left
                    // edge sits at x and its middle at yMid.
                    add(new DBText { TextString = s, Height = h, Position = p, AlignmentPoint = p, HorizontalMode = TextHorizontalMode.TextLeft, VerticalMode = TextVerticalMode.TextVerticalMid });
                };

                // The title takes one and a half rows and is drawn at 1.6 times the text height.
                // Each header line then takes one row.
                text(title, x0, y - RowH * 0.75, TextH * 1.6);
                y -= RowH * 1.5;
                foreach (string line in HeaderLines(header, today)) { text(line, x0, y - RowH / 2, TextH); y -= RowH; }

                var grid = new List<string[]> { HeadsOf(heads) };
                grid.AddRange(rows.Select(Cells));
                grid.Add(TotalCells(rows));
                // The grid is the heading row, then one row per BomRow, then the totals row. yBot
                // is the bottom edge of the last row.
                double yTop = y, yBot = y - grid.Count * RowH;
                // The loop draws grid.Count + 1 horizontal lines. For example, two rows make a
                // grid of 4, which needs 5 lines.
                for (int r = 0; r <= grid.Count; r++)
                    add(new Line(new Point3d(x0, yTop - r * RowH, z), new Point3d(x0 + width, yTop - r * RowH, z)));
                double x = x0;
                // The loop draws w.Length + 1 vertical lines, and x advances only between them, so
                // the last line falls at x0 + width.
                for (int c = 0; c <= w.Length; c++)
                {
                    add(new Line(new Point3d(x, yTop, z), new Point3d(x, yBot, z)));
                    if (c < w.Length) x += w[c];
                }
                for (int r = 0; r < grid.Count; r++)
                {
                    x = x0;
                    // Each cell's text starts Pad inside the cell's left edge, centred on the
                    // middle of its row.
                    for (int c = 0; c < w.Length; c++) { text(grid[r][c], x + Pad, yTop - (r + 0.5) * RowH, TextH); x += w[c]; }
                }
                tr.Commit();
            }
            return made;
        }

        /// <summary>表名（XData 里记的），不是本插件画的表返回 null。</summary>
        private static string TableTitleOf(Entity e)
        {
            var vals = e?.XData?.AsArray();
            if (vals == null) return null;
            // Finds this plugin's registration entry; the ASCII string right after it is the
            // title. If the string is missing, the method returns "", and the entity still counts
            // as a table.
            int i = Array.FindIndex(vals, v => v.TypeCode == (int)DxfCode.ExtendedDataRegAppName && (v.Value as string) == AppTag);
            if (i < 0) return null;
            return i + 1 < vals.Length && vals[i + 1].TypeCode == (int)DxfCode.ExtendedDataAsciiString ? vals[i + 1].Value as string ?? "" : "";
        }

        /// <summary>
        /// 擦掉以前导出的表（模型空间与当前空间）：keep 里的不动；keep 不空时只擦与它同名的表（BOM 与包材清单互不相扰）。返回擦掉的图元数。
        /// </summary>
        public static int RemoveExistingTables(Database db, HashSet<ObjectId> keep)
        {
            keep = keep ?? new HashSet<ObjectId>();
            int n = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Titles come from the kept entities. If keep is empty or none of its entities is
                // tagged, titles stays empty, and then every tagged entity in both spaces is
                // erased.
                var titles = new HashSet<string>();
                foreach (var id in keep)
                {
                    string t = TableTitleOf(tr.GetObject(id, OpenMode.ForRead) as Entity);
                    if (t != null) titles.Add(t);
                }
                // The set removes the duplicate when the current space is model space, so that
                // space is scanned only once.
                var spaces = new HashSet<ObjectId> { SymbolUtilityServices.GetBlockModelSpaceId(db), db.CurrentSpaceId };
                foreach (var sid in spaces)
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(sid, OpenMode.ForRead))
                    {
                        // Skipping kept ids lets the table just drawn survive the sweep.
                        if (keep.Contains(id)) continue;
                        var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        string t = e == null || e.IsErased ? null : TableTitleOf(e);
                        if (t == null || (titles.Count > 0 && !titles.Contains(t))) continue;
                        // The entity was opened for read, so it must be upgraded before Erase.
                        e.UpgradeOpen();
                        e.Erase();
                        n++;
                    }
                tr.Commit();
            }
            return n;
        }

        /// <summary>存成 xlsx（一张表：表名、表头几行、空行、列名、每行一组、合计行）；已有同名文件就覆盖。</summary>
        public static void WriteXlsx(string path, List<BomRow> rows, BomHeaderData header, string today, string[] heads = null, string title = null)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("没有给出 Excel 文件路径。");
            rows = rows ?? new List<BomRow>();
            title = string.IsNullOrWhiteSpace(title) ? DefaultTitle : title.Trim();
            // Resolving the full path first gives a relative file name a real directory to create.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var data = new SheetData();
            uint r = 0;
            Action<object[]> row = vals =>
            {
                r++;
                var xr = new Row { RowIndex = r };
                for (int c = 0; c < vals.Length; c++)
                {
                    if (vals[c] == null || (vals[c] as string) == "") continue;
                    var cell = new Cell { CellReference = (char)('A' + c) + r.ToString(CultureInfo.InvariantCulture) };
                    if (vals[c] is string s) { cell.DataType = CellValues.InlineString; cell.InlineString = new InlineString(new Text(s)); }
                    else cell.CellValue = new CellValue(Convert.ToDouble(vals[c]).ToString("R", CultureInfo.InvariantCulture));
                    xr.Append(cell);
                }
                data.Append(xr);
            };
            row(new object[] { title });
            foreach (string line in HeaderLines(header, today)) row(new object[] { line });
            // An empty array still advances r, which leaves a blank row before the column
            // headings.
            row(new object[0]);
            row(HeadsOf(heads));
            foreach (var b in rows)
                row(new object[] { b.SeqText, b.NameText, b.MaterialText, b.EdgeBandText, b.SpecText, b.Count, b.AreaOne, b.AreaAll, b.RemarkText });
            row(new object[] { "合计", null, null, null, null, TotalPieces(rows), null, TotalArea(rows), null });

            var cols = new Columns();
            double[] w = ColumnWidths(rows, heads);
            for (int c = 0; c < w.Length; c++)
                cols.Append(new Column { Min = (uint)(c + 1), Max = (uint)(c + 1), Width = Math.Round(w[c] / TextH * 2 + 2, 1), CustomWidth = true });

            // Creating the package over an existing path replaces that file.
            using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                var wb = doc.AddWorkbookPart();
                wb.Workbook = new Workbook();
                var ws = wb.AddNewPart<WorksheetPart>();
                ws.Worksheet = new Worksheet(cols, data);
                wb.Workbook.AppendChild(new Sheets()).Append(new Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = SheetName(title) });
                wb.Workbook.Save();
            }
        }

        /// <summary>工作表名：去掉 Excel 不认的字符，最长 31 个字。</summary>
        private static string SheetName(string title)
        {
            // Strips the characters a sheet name may not hold, uses "BOM" if nothing is left, and
            // cuts the result to 31 characters.
            string s = new string(title.Where(c => "[]:*?/\\".IndexOf(c) < 0).ToArray()).Trim();
            if (s.Length == 0) s = "BOM";
            return s.Length > 31 ? s.Substring(0, 31) : s;
        }
    }
}
