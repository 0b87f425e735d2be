/*
 * Sets the current model viewport to the first visual style it finds, trying Realistic, then
 * Shaded, then Conceptual, each by English name and then by Chinese name, and refreshes the tiled
 * viewports only when a style was set.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren
{
    /// <summary>板件出图后的显示切换。</summary>
    public static class CommandsBoardTag
    {
        /// <summary>
        /// 依次找「真实 / 着色 / 概念」视觉样式，找到就设给当前模型视口；vis 返回所用的名字。都没有返回 false。
        /// </summary>
        public static bool SwitchToSolidStyle(Database db, out string vis)
        {
            vis = "";
            string[] names = { "Realistic", "真实", "Shaded", "着色", "Conceptual", "概念" };
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var dict = (DBDictionary)tr.GetObject(db.VisualStyleDictionaryId, OpenMode.ForRead);
                    // The order of the array sets the priority, and each English name is checked
                    // before its Chinese one.
                    string hit = Array.Find(names, n => dict.Contains(n));
                    if (hit != null)
                    {
                        var vp = (ViewportTableRecord)tr.GetObject(db.CurrentViewportTableRecordId, OpenMode.ForWrite);
                        vp.VisualStyleId = dict.GetAt(hit);
                    }
                    tr.Commit();
                    // If anything throws before this line, vis stays "" and the method returns
                    // false.
                    vis = hit ?? "";
                }
                if (vis.Length > 0) AcApp.DocumentManager.MdiActiveDocument?.Editor.UpdateTiledViewportsFromDatabase();
            }
            catch { }
            return vis.Length > 0;
        }
    }
}
