/*
 * Gets or creates a Chinese text style in the caller's transaction by delegating to
 * ViewDim.EnsureDimTextStyle, and discards the userStyle flag it reports.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Peltaren.Services;

namespace Peltaren
{
    public static partial class CommandsAutoHole
    {
        /// <summary>
        /// 中文文字样式（宋体 / 黑体 / 微软雅黑…），在调用方的事务里取或建；取不到可用字体 ⇒ ObjectId.Null。
        /// 与 CommandsFrame.ResolveCnStyle 同一来源：ViewDim.EnsureDimTextStyle。
        /// </summary>
        public static ObjectId CreateCnStyle(Database db, Transaction tr)
        {
            bool userStyle;
            return ViewDim.EnsureDimTextStyle(db, tr, out userStyle);
        }
    }
}
