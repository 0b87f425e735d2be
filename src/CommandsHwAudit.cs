/*
 * Runs HwPartAudit.Scan over the default library folder, saves the rows as a CSV in that folder,
 * and prints a count summary and one line per row to the command line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Peltaren.Services;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren
{
    /// <summary>款库体检（三维五金页的 🔍）：逐个查款库目录里的款 dwg，结论打到命令行，汇总另存 CSV。</summary>
    public static class CommandsHwAudit
    {
        public const string CsvName = "款库体检.csv";

        /// <summary>款库目录读不了时抛出原因（面板把它显示在提示栏）。</summary>
        public static void RunAudit()
        {
            string dir = HwPartLibrary.DefaultLibraryDir(), err;
            List<HwAuditRow> rows = HwPartAudit.Scan(dir, out err);
            // A read error from the scan is thrown before anything is written or printed.
            if (!string.IsNullOrEmpty(err)) throw new InvalidOperationException(err);
            // Severity 0 counts as passed and 1 as a warning; every other row goes into the third
            // count. For example, 10 rows with 6 passed and 3 warnings print 1.
            int ok = rows.FindAll(r => r.Sev == 0).Count, warn = rows.FindAll(r => r.Sev == 1).Count;
            string csv = Path.Combine(dir, CsvName);
            // A failed CSV write does not stop the report; the path text is replaced by the error
            // message, which the last line prints.
            try { HwPartAudit.WriteCsv(csv, rows, dir); } catch (Exception ex) { csv = "（没写成：" + ex.Message + "）"; }

            var ed = AcApp.DocumentManager.MdiActiveDocument?.Editor;
            // With no active document, the CSV is still written but nothing is printed.
            if (ed == null) return;
            ed.WriteMessage("\n[款库体检] " + dir + "：" + rows.Count + " 个 dwg｜✓ " + ok + "｜! " + warn + "｜✕ " + (rows.Count - ok - warn));
            foreach (HwAuditRow r in rows)
            {
                ed.WriteMessage("\n  " + r.File + "  " + r.SizeText + "  长轴 " + r.AxisText + "  基点 " + r.BaseText + "  " + r.Verdict);
                // Advice is printed only for rows with a warning or worse.
                if (r.Sev > 0) ed.WriteMessage("\n      怎么改：" + r.Advice);
            }
            ed.WriteMessage("\n  汇总表：" + csv);
        }
    }
}
