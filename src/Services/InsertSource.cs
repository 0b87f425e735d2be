/*
 * Describes where a block to insert comes from, either a cloud library entry or a local DWG file,
 * plus its layer, base offset and leader settings. The two factory methods fill in the defaults
 * for each kind of source. Placement code calls ToPosition so that the chosen base point, scaled
 * and rotated like the block, lands on the picked target. ResolveBlockName picks the block
 * definition name to use for each kind of source.
 */
using System;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    public sealed class InsertSource
    {
        // Cloud source
        public string CloudCode { get; set; }
        public string CloudType { get; set; }

        // Block name
        public string BlockName { get; set; }

        // Local file source (non-empty => local file).
        public string LocalPath { get; set; }

        public string WrapBlockName { get; set; }

        public string LayerName { get; set; }

        public bool ModelOnly { get; set; }

        // Insertion base offset in source coordinates.
        public bool BaseSet { get; set; }
        public double BaseX { get; set; }
        public double BaseY { get; set; }
        public double BaseZ { get; set; }

        // Leader direction: rotation + leader length.
        public bool LeadSet { get; set; }
        public double LeadDeg { get; set; }
        public double LeadLenK { get; set; }

        public bool BaseAutoBottomCenter { get; set; }

        /// <summary>
        /// A source counts as local whenever LocalPath is non-empty, even if cloud fields are also
        /// set.
        /// </summary>
        public bool IsLocal => !string.IsNullOrEmpty(LocalPath);

        /// <summary>
        /// A local file with no block name of its own must be wrapped, and it then goes by
        /// WrapBlockName.
        /// </summary>
        public bool WrapNeeded => IsLocal && string.IsNullOrEmpty(BlockName);

        public bool ViewSwitchable => !IsLocal;

        /// <summary>
        /// Cloud sources put the block on a layer named after the cloud code, so every code gets
        /// its own layer.
        /// </summary>
        public static InsertSource FromCloud(string code, string type, string blockName)
            => new InsertSource { CloudCode = code, CloudType = type, BlockName = blockName, LayerName = code };

        /// <param name="path">选中的 DWG 全路径</param>
        /// <param name="blockName">块名</param>
        /// <param name="wrapBlockName">包裹块名，为空时使用默认名</param>
        public static InsertSource FromLocalFile(
            string path,
            string blockName,
            string wrapBlockName,
            string layerName = null,
            bool baseSet = false,
            double baseX = 0,
            double baseY = 0,
            double baseZ = 0,
            bool leadSet = false,
            double leadDeg = 0,
            double leadLenK = 0,
            bool modelOnly = false,
            bool baseAutoBottomCenter = false)
            => new InsertSource
            {
                LocalPath = path,
                BlockName = blockName,
                WrapBlockName = string.IsNullOrEmpty(wrapBlockName)
                    ? "PELTAREN_MY_BLOCK"
                    : wrapBlockName,
                LayerName = string.IsNullOrEmpty(layerName) ? "HARDWARE" : layerName,
                BaseSet = baseSet,
                BaseX = baseX,
                BaseY = baseY,
                BaseZ = baseZ,
                LeadSet = leadSet,
                LeadDeg = leadDeg,
                LeadLenK = leadLenK,
                ModelOnly = modelOnly,
                BaseAutoBottomCenter = baseAutoBottomCenter
            };

        /// <summary>
        /// Returns the base offset, scaled and rotated about the Z axis, to subtract
        /// from the target point.
        /// </summary>
        public Vector3d BaseOffsetWorld(double scale, double rotationDeg)
        {
            // Without a base offset the target point is used unchanged, which ToPosition relies
            // on.
            if (!BaseSet) return new Vector3d(0, 0, 0);
            // A zero, NaN or infinite scale is treated as 1 so the offset never collapses or
            // becomes non-finite.
            var baseScale = scale == 0 || double.IsNaN(scale) || double.IsInfinity(scale) ? 1.0 : scale;
            var offset = new Vector3d(BaseX * baseScale, BaseY * baseScale, BaseZ * baseScale);
            // Near-zero angles skip the matrix step. For example, BaseX=10, BaseY=0 with scale 2
            // gives (20,0,0), and a 90° rotation turns it into (0,20,0).
            if (Math.Abs(rotationDeg) > 1e-9)
            {
                offset = offset.TransformBy(Matrix3d.Rotation(rotationDeg * Math.PI / 180.0, Vector3d.ZAxis, Point3d.Origin));
            }
            return offset;
        }

        // Position placed at the target such that the base lands there:
        // geom_world = target - base_offset.
        public Point3d ToPosition(Point3d target, double scale, double rotationDeg)
        {
            // Continuing the example, target (100,100,0) minus offset (0,20,0) gives the insertion
            // position (100,80,0).
            if (!BaseSet) return target;
            var off = BaseOffsetWorld(scale, rotationDeg);
            return new Point3d(target.X - off.X, target.Y - off.Y, target.Z - off.Z);
        }

        /// <summary>
        /// The view string only matters for cloud 2D sources that carry a block name. For example,
        /// code "A1" resolves to "A1-3D" for type "3d" (any case), to "A1-2D-Front" for view
        /// "Front" with a block name, and to plain "A1" without one.
        /// </summary>
        public string ResolveBlockName(string view)
        {
            if (IsLocal)
            {
                return string.IsNullOrEmpty(BlockName) ? WrapBlockName : BlockName;
            }

            if (string.Equals(CloudType, "3d", StringComparison.OrdinalIgnoreCase))
            {
                return CloudCode + "-3D";
            }

            if (!string.IsNullOrEmpty(BlockName))
            {
                return CloudCode + "-2D-" + view;
            }

            return CloudCode;
        }
    }
}
