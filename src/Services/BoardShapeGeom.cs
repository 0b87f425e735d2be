/*
 * Scores how box-like a solid is by dividing its mass-property volume by the volume of the
 * bounding extents the caller passes, and classifies it against BoxFill. The AcDeep environment
 * switch gates this probe and also BoardFaceGeom.TryMeasure.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 板形判定：用 AutoCAD 的 Solid3d.MassProperties.Volume 算分。
    /// Fill = Volume / 包围盒体积。≥BoxFill 平板，否则异形；取不到为「板形未判出」。
    /// 只探测、不转角。深探测默认关闭，由环境开关打开。
    /// </summary>
    public static class BoardShapeGeom
    {
        /// <summary>
        /// Example: a 600×300×18 box has volume 3,240,000; a notch taking 5% gives fill 0.95, which
        /// counts as irregular.
        /// </summary>
        public const double BoxFill = 0.97;     // ≥ 此 → 平板
        public const double SuspectFill = 0.85;

        public const int ShapeUnknown = 0;      // Fill 取不到 → 报「板形未判出」
        public const int ShapeBox = 1;         // Fill ≥ BoxFill
        public const int ShapeIrregular = 2;    // Fill < BoxFill

        /// <summary>
        /// 返回 true 表示允许 AutoCAD 探测（PELTAREN_AC_DEEP=1）。
        /// 默认关闭。
        /// </summary>
        public static bool AcDeep
        {
            get
            {
                try
                {
                    // Only the exact string "1" turns the switch on. The variable is read again on
                    // each access, so a change takes effect on the next call.
                    return string.Equals(Environment.GetEnvironmentVariable("PELTAREN_AC_DEEP"), "1",
                        StringComparison.Ordinal);
                }
                catch
                {
                    // A failure to read the environment leaves the switch off.
                    return false;
                }
            }
        }

        /// <summary>
        /// Fill = Solid3d.MassProperties.Volume / (max-min 体积)。
        /// 空件、非实体、取不到体积或 Deep 关闭返回 false。
        /// </summary>
        public static bool TryFill(Entity ent, Point3d min, Point3d max, out double fill)
        {
            fill = -1;
            if (!AcDeep)
            {
                return false;
            }
            try
            {
                var solid = ent as Solid3d;
                if (solid == null)
                {
                    return false;
                }
                double dx = max.X - min.X;
                double dy = max.Y - min.Y;
                double dz = max.Z - min.Z;
                double box = dx * dy * dz;
                // Any zero or negative extent makes the box volume fail this test.
                if (box <= 1e-6)
                {
                    return false;
                }
                // A failure here is caught below and returns false.
                double vol = solid.MassProperties.Volume;
                if (vol <= 1e-9)
                {
                    return false;
                }
                double f = vol / box;
                // Guards against a ratio that cannot be used as a score.
                if (f <= 0 || double.IsNaN(f) || double.IsInfinity(f))
                {
                    return false;
                }
                fill = f;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static int Classify(Entity ent, Point3d min, Point3d max, out double fill)
        {
            if (!TryFill(ent, min, max, out fill))
            {
                // fill is still -1 here.
                return ShapeUnknown;
            }
            return fill >= BoxFill ? ShapeBox : ShapeIrregular;
        }

        public static string FillText(double fill)
        {
            // A negative fill shows the not-available text; 0.973 shows as "97.3%".
            return fill < 0 ? "取不到" : (fill * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        public static string ShapeText(int shape)
        {
            return shape == ShapeBox ? "平板" : shape == ShapeIrregular ? "异形" : "板形未判出";
        }
    }
}
