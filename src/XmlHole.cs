using Autodesk.AutoCAD.Geometry;

namespace Peltaren
{
    /// <summary>
    /// 表示识图小软件生成的 XML 中的一个孔信息
    /// </summary>
    public class XmlHole
    {
        // 图档坐标
        public XPoint XmlPos;   // 位置
        public XVec XmlDir;     // 方向

        // 孔信息
        public double Diameter; // 直径
        public double Depth;    // 深度
        /// <summary>
        /// Free-text face name from the source file; FaceWords sorts the hole to front, back or
        /// side by keywords found in it.
        /// </summary>
        public string FaceNote; // 面备注
        /// <summary>
        /// Defaults to 1 when the source gives no direction.
        /// </summary>
        public int Direction = 1; // 冲头方向
    }
}
