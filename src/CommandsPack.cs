using Autodesk.AutoCAD.DatabaseServices;

namespace Peltaren
{
    public static partial class CommandsPack
    {
        /// <summary>
        /// 确保图里有 DASHED 线型（先 acad.lin，再 acadiso.lin）；返回线型名，建不成返回 null（调用方退回实线），不抛异常。
        /// </summary>
        public static string EnsureDashed(Database db, Transaction tr)
        {
            const string name = "DASHED";
            try
            {
                var lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                foreach (string lin in new[] { "acad.lin", "acadiso.lin" })
                {
                    if (lt.Has(name)) return name;
                    try { db.LoadLineTypeFile(name, lin); } catch { }
                }
                return lt.Has(name) ? name : null;
            }
            catch { return null; }
        }
    }
}
