/*
 * Groups every board that CommandsBoardDefine.CollectDefinedBoards returns into BOM rows. Boards
 * share a row when code, name, spec text, material and edge band all match, and each row counts
 * its pieces and keeps their ids. Single-piece area comes from the two largest of the three sizes,
 * and total area is worked out only after all pieces are counted. Rows are then sorted by the
 * number at the end of their code. Notes for the export window report an empty result, unnumbered
 * boards, and codes that were split over several rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Peltaren.Services
{
    public static partial class BomExportService
    {
        /// <summary>
        /// 本图做过板件定义的板（模型空间），按 编码 + 名称 + 规格 + 材料 + 封边 分成编号组，一组一行；
        /// 面积按最大面（长×宽）算，m²。notes 写给导出窗看：没编号的板、同一编号几种规格之类。
        /// </summary>
        public static List<BomRow> LoadFromDrawing(Database db, out List<string> notes)
        {
            notes = new List<string>();
            var rows = new List<BomRow>();
            var byKey = new Dictionary<string, BomRow>();
            int noSeq = 0;
            foreach (var b in CommandsBoardDefine.CollectDefinedBoards(db, null))
            {
                // An empty PanelCode falls back to Seq. If both are empty the board is unnumbered,
                // but it still shares a row with boards whose other key parts match.
                string code = b.PanelCode.Length > 0 ? b.PanelCode : b.Seq;
                string spec = ViewMarker.SpecText(b.Dx, b.Dy, b.Dz);
                if (code.Length == 0) noSeq++;
                string key = code + "|" + b.Name + "|" + spec + "|" + b.Material + "|" + b.EdgeBand;
                if (!byKey.TryGetValue(key, out BomRow r))
                {
                    // Sorting the three sizes finds the largest face whichever axis is the
                    // thickness. For example, 600×18×400 sorts to 18, 400, 600, giving 600×400/1e6
                    // = 0.24 m².
                    double[] d = { b.Dx, b.Dy, b.Dz };
                    Array.Sort(d);
                    r = new BomRow { Seq = code, Name = b.Name, Material = b.Material, EdgeBand = b.EdgeBand, Spec = spec, AreaOne = Math.Round(d[2] * d[1] / 1e6, 3) };
                    byKey[key] = r;
                    rows.Add(r);
                }
                r.Count++;
                r.Ids.Add(b.Id);
            }
            // This runs after grouping so that Count is final. It rounds the product of the
            // already rounded AreaOne.
            foreach (var r in rows) r.AreaAll = Math.Round(r.AreaOne * r.Count, 3);
            // 编号按数字大小排（2 在 10 前），没编号的排最后。
            rows = rows.OrderBy(r => r.Seq.Length == 0).ThenBy(r => SeqNumber(r.Seq)).ThenBy(r => r.Seq, StringComparer.Ordinal).ToList();

            if (rows.Count == 0) notes.Add("图上没有做过板件定义的板 —— 先用〔板件定义〕给板编号、填材料封边，再来导出。");
            if (noSeq > 0) notes.Add(noSeq.ToString(CultureInfo.InvariantCulture) + " 块板没有编号（归在最后几行）。");
            // A code that appears in more than one row means its boards differ in name, spec,
            // material or edge band.
            foreach (var g in rows.Where(r => r.Seq.Length > 0).GroupBy(r => r.Seq).Where(g => g.Count() > 1))
                notes.Add("编号 " + g.Key + " 分成了 " + g.Count().ToString(CultureInfo.InvariantCulture) + " 行（名称 / 规格 / 材料 / 封边不全一样）。");
            return rows;
        }

        private static double SeqNumber(string seq)
        {
            // Only the trailing run of digits counts: "A12" sorts as 12 and "12B" has none. A code
            // with no trailing digits gets MaxValue, so it follows the numbered codes and is then
            // ordered by ordinal text.
            string digits = new string((seq ?? "").Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
            return digits.Length > 0 && double.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out double v) ? v : double.MaxValue;
        }
    }
}
