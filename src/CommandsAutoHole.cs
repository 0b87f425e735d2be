using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Peltaren
{
    /// <summary>自动孔位一族留给别的命令用的两样：板件 → 标签、中文文字样式（CommandsAutoHole.CnStyle.cs）。</summary>
    public static partial class CommandsAutoHole
    {
        /// <summary>板件 → 它的标签文字；爆炸时标签跟着板件一起移动。</summary>
        public static readonly Dictionary<ObjectId, ObjectId> BoardToLabel = new Dictionary<ObjectId, ObjectId>();
    }
}
