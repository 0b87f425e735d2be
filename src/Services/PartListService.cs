/*
 * Counts hardware block references by base code and turns the counts into a lettered list.
 * ExtractBaseCode reduces block names and discards plugin and anonymous blocks. Count tallies over
 * object ids taken from all of model space or from a user selection. ScanModelspace carries over
 * letters already in LetterAssignments.Map, while AutoAssignLetters replaces them with fresh
 * letters in code order. InsertPartListTable draws the groups as a grid of lines and centred text
 * in its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren.Services
{
    /// <summary>五金清单：按基础编码统计图上的五金块、分配字母、画清单表。</summary>
    public class PartListService
    {
        public class BlockGroup
        {
            public string BaseCode { get; set; }
            public string Letter { get; set; }
            public int Quantity { get; set; }
        }

        /// <summary>
        /// 块名 → 五金基础编码：去掉视图后缀（"-2D-F"、"-F"）和 "-2D"/"-3D"。
        /// 插件自己的块（PELTAREN_ 开头：字母标签、五金卡、我的图库包装块）和匿名块不算五金，返回 ""。
        /// </summary>
        public static string ExtractBaseCode(string blockName)
        {
            string s = (blockName ?? "").Trim();
            // Anonymous block names start with * and plugin blocks with PELTAREN_; both count as
            // not hardware.
            if (s.Length == 0 || s.StartsWith("*") || s.StartsWith("PELTAREN_", StringComparison.OrdinalIgnoreCase)) return "";
            // Strips one view letter, optionally preceded by 2D: HINGE-2D-F and HINGE_F both
            // become HINGE. For HINGE-3D-F only -F goes here.
            s = Regex.Replace(s, @"(?:[-_]?2D)?[-_][FBLRTU]$", "", RegexOptions.IgnoreCase);
            // Then a trailing 2D or 3D tag goes, so HINGE-3D-F ends as HINGE.
            s = Regex.Replace(s, @"[-_](?:2D|3D)$", "", RegexOptions.IgnoreCase);
            return s.Trim();
        }

        /// <summary>第 i 个字母：0 → A … 25 → Z，26 → AA，27 → AB …</summary>
        internal static string LetterAt(int i)
        {
            string s = "";
            // Bijective base 26. For i=27 the loop starts at 28: (27%26) gives B, then i becomes 1
            // and gives A, so the result is AB.
            for (i++; i > 0; i = (i - 1) / 26) s = (char)('A' + (i - 1) % 26) + s;
            return s;
        }

        /// <summary>按编码 A→Z 排序（就地），再依次分配 A、B、C…</summary>
        public static void AutoAssignLetters(List<BlockGroup> groups)
        {
            if (groups == null) return;
            // List.Sort is not stable, so codes differing only in case may come out in either
            // order.
            groups.Sort((a, b) => string.Compare(a.BaseCode, b.BaseCode, StringComparison.OrdinalIgnoreCase));
            // Existing letters are overwritten unconditionally.
            for (int i = 0; i < groups.Count; i++) groups[i].Letter = LetterAt(i);
        }

        /// <summary>模型空间里的五金块按基础编码分组计数（字母先带上已分配的）。</summary>
        public List<BlockGroup> ScanModelspace(Database db, Transaction tr)
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            var ids = new List<ObjectId>();
            foreach (ObjectId id in ms) ids.Add(id);
            return Count(tr, ids).Select(kv => new BlockGroup
            {
                BaseCode = kv.Key,
                Quantity = kv.Value,
                Letter = LetterAssignments.Map.TryGetValue(kv.Key, out string l) ? l : null,
            }).OrderBy(g => g.BaseCode, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>让用户框选，按基础编码计数（取消 = 空表）。</summary>
        public Dictionary<string, int> CountInSelection(Database db, Transaction tr)
        {
            var ed = AcApp.DocumentManager.MdiActiveDocument.Editor;
            var r = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n框选要计数的五金 (Esc 取消)" },
                new SelectionFilter(new[] { new TypedValue(0, "INSERT") }));
            // Cancel or any other non-OK status gives an empty table instead of an exception.
            if (r.Status != PromptStatus.OK) return new Dictionary<string, int>();
            return Count(tr, r.Value.GetObjectIds());
        }

        private static Dictionary<string, int> Count(Transaction tr, IEnumerable<ObjectId> ids)
        {
            var counts = new Dictionary<string, int>();
            foreach (ObjectId id in ids)
            {
                var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                // Erased references and anything on the label layer are skipped.
                if (br == null || br.IsErased || br.Layer == BlockInsertService.LabelLayer) continue;
                string code = ExtractBaseCode(br.Name);
                if (code.Length == 0) continue;
                counts[code] = (counts.TryGetValue(code, out int n) ? n : 0) + 1;
            }
            return counts;
        }

        /// <summary>在 pt（左上角）画「字母 | 五金编码 | 数量」清单表：线 + 文字，图层 PELTAREN_PARTLIST。</summary>
        public void InsertPartListTable(Database db, Point3d pt, List<BlockGroup> groups)
        {
            // Every size derives from LabelHeight. With 10 the text is 4 and the rows are 8; the
            // columns are 16, 64 and 20, for a total width of 100.
            double h = LetterAssignments.LabelHeight * 0.4, rowH = h * 2;
            double[] colW = { h * 4, h * 16, h * 5 };
            double w = colW.Sum();
            // One header row plus one row per group. Both loops below draw one more line than
            // there are rows or columns, to close the grid.
            int rows = groups.Count + 1;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                string layer = BlockInsertService.EnsureLayer(db, tr, "PELTAREN_PARTLIST");
                void Add(Entity e) { e.Layer = layer; space.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }
                for (int i = 0; i <= rows; i++) Add(new Line(pt + new Vector3d(0, -i * rowH, 0), pt + new Vector3d(w, -i * rowH, 0)));
                for (int c = 0; c <= colW.Length; c++)
                {
                    // A column's x is the sum of the widths before it: 0, 16, 80 and 100 in the
                    // example.
                    double cx = colW.Take(c).Sum();
                    Add(new Line(pt + new Vector3d(cx, 0, 0), pt + new Vector3d(cx, -rows * rowH, 0)));
                }
                for (int i = 0; i < rows; i++)
                {
                    string[] cells = i == 0 ? new[] { "字母", "五金编码", "数量" }
                        : new[] { groups[i - 1].Letter ?? "", groups[i - 1].BaseCode ?? "", groups[i - 1].Quantity.ToString() };
                    for (int c = 0; c < cells.Length; c++)
                    {
                        // Cell centre: column start plus half its width, and half a row below the
                        // row's top line.
                        var p = pt + new Vector3d(colW.Take(c).Sum() + colW[c] / 2, -(i + 0.5) * rowH, 0);
                        Add(new DBText
                        {
                            TextString = cells[c], Height = h, Position = p, AlignmentPoint = p,
                            HorizontalMode = TextHorizontalMode.TextCenter, VerticalMode = TextVerticalMode.TextVerticalMid,
                        });
                    }
                }
                tr.Commit();
            }
        }
    }
}
