/*
 * Builds the local cylinders for a counterbored hole: a wider mouth cylinder plus a narrower hole
 * cylinder, or one enclosing cylinder for the whole part. Every cylinder runs along +Z from the
 * insertion point at the origin, so its center sits at half its length. Of chooses between these
 * shapes. It falls back to the given primary cylinder when the dimensions lack either diameter.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 五金孔几何的共用尺寸源（沉头木塞 / 木销）。
    ///
    /// 坐标：全部局部系（原点 = 插入点、零件长到 +Z）。
    /// </summary>
    public static class HwShape
    {
        /// <summary>两段孔的尺寸（单位 mm）。LargeDia / SmallDia 有一个缺 ⇒ 回落 primary 圆柱。</summary>
        public struct CbDims
        {
            /// <summary>口直径（大头）。</summary>
            public double LargeDia;
            /// <summary>大头孔深；0 ⇒ 不建大头孔。</summary>
            public double CbDepth;
            /// <summary>孔直径（小头）。</summary>
            public double SmallDia;
            /// <summary>小头孔的内段长，和 Seg2 相加为小头孔长。</summary>
            public double InnerLen;
            /// <summary>铁段长（0 = 不加）。</summary>
            public double Seg2;
            /// <summary>大头、小头直径都 > 0.01 才算有数据。</summary>
            public bool Ok { get { return LargeDia > 0.01 && SmallDia > 0.01; } }
        }

        /// <summary>两段孔：大头孔（CbDepth 深）+ 小头孔（InnerLen + Seg2 长，都没有时取 CbDepth）。</summary>
        public static List<HoleLibrary.LocalCyl> CbScrew(CbDims d)
        {
            var r = new List<HoleLibrary.LocalCyl>();
            if (!d.Ok) return r;
            // Values of 0.01 or less count as absent throughout these methods.
            double depth = d.CbDepth > 0.01 ? d.CbDepth : 0;
            // Example: LargeDia 10 and CbDepth 12 give radius 5, length 12 and center at z 6.
            if (depth > 0.01)
                r.Add(new HoleLibrary.LocalCyl
                {
                    R = d.LargeDia / 2, Len = depth, Axis = Vector3d.ZAxis,
                    Center = new Point3d(0, 0, depth / 2)
                });
            double str = d.Seg2 > 0.01 ? d.Seg2 : 0;
            double inner = (d.InnerLen > 0.01 ? d.InnerLen : 0) + str;
            // With neither an inner length nor Seg2, the small hole takes the mouth depth. If the
            // depth is also absent, the list stays empty.
            if (inner <= 0.01) inner = depth;
            // Both cylinders start at z 0 and overlap. For example, SmallDia 8 and InnerLen 30 add
            // a cylinder with radius 4, length 30 and center at z 15.
            if (inner > 0.01)
                r.Add(new HoleLibrary.LocalCyl
                {
                    R = d.SmallDia / 2, Len = inner, Axis = Vector3d.ZAxis,
                    Center = new Point3d(0, 0, inner / 2)
                });
            return r;
        }

        /// <summary>整件单一圆柱：长度取大头孔深和小头孔长中较长者，半径取两个直径中较大者的一半。
        /// 尺寸不够时返回 null。</summary>
        public static HoleLibrary.LocalCyl CbWholeSeg(CbDims d)
        {
            if (!d.Ok) return null;
            double wood = d.CbDepth > 0.01 ? d.CbDepth : 0;
            double str  = d.Seg2    > 0.01 ? d.Seg2    : 0;
            double inner = (d.InnerLen > 0.01 ? d.InnerLen : 0) + str;
            if (inner <= 0.01) inner = wood;
            // Example: depth 12, inner length 30 and diameters 10 and 8 give one cylinder of
            // length 30 and radius 5.
            double len = Math.Max(wood, inner);
            if (len <= 0.01) return null;
            double rad = Math.Max(d.LargeDia, d.SmallDia) / 2.0;
            return new HoleLibrary.LocalCyl
            {
                R = rad, Len = len, Axis = Vector3d.ZAxis,
                Center = new Point3d(0, 0, len / 2)
            };
        }

        /// <summary>孔几何：有尺寸数据就建两段孔（CbScrew；wholePart=true 时改为整件单一圆柱 CbWholeSeg），
        /// 否则只用 primary。</summary>
        public static List<HoleLibrary.LocalCyl> Of(HoleLibrary.LocalCyl primary, CbDims cb, bool wholePart)
        {
            if (cb.Ok)
            {
                if (wholePart)
                {
                    var whole = CbWholeSeg(cb);
                    // If no whole cylinder can be made, the two-part result is returned instead.
                    if (whole != null) return new List<HoleLibrary.LocalCyl> { whole };
                }
                return CbScrew(cb);
            }
            var r = new List<HoleLibrary.LocalCyl>();
            // With no usable dimensions and no primary, the list is empty.
            if (primary != null) r.Add(primary);
            return r;
        }

        public static List<HoleLibrary.LocalCyl> Of(HoleLibrary.LocalCyl primary, CbDims cb)
        {
            return Of(primary, cb, false);
        }
    }
}
