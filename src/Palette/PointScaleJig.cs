/*
 * Scales a block reference uniformly while the user drags. Each new cursor point sets the scale to
 * the cursor's distance from the base point divided by the block's larger side at scale 1. Update
 * then writes that scale to all three axes. The constructor measures that side once. CurrentScale
 * starts at the initial value, or at 1 if that is not positive, and only Sampler changes it.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Palette
{
    /// <summary>
    /// 拖拽缩放：块绕 basePoint 按光标距离缩放，光标到基点的距离 = 块的宽（或高，取大的）。
    /// 取消时 CurrentScale 保持初始值。
    /// </summary>
    public class PointScaleJig : EntityJig
    {
        private readonly Point3d _base;
        private readonly double _unit;   // 比例 1 时块的大边长
        private Point3d _cursor;

        public double CurrentScale { get; private set; }

        public PointScaleJig(BlockReference br, Point3d basePoint, double initialScale) : base(br)
        {
            _base = basePoint;
            CurrentScale = initialScale > 0 ? initialScale : 1.0;
            double size = 0;
            try
            {
                Extents3d e = br.GeometricExtents;
                size = Math.Max(e.MaxPoint.X - e.MinPoint.X, e.MaxPoint.Y - e.MinPoint.Y);
            }
            catch { }
            double s = Math.Abs(br.ScaleFactors.X);
            // For example, extents 200 wide and 80 high at X scale 2 give a unit of 100, so a
            // cursor 150 away yields scale 1.5. If the extents throw or are zero, or the scale is
            // zero, the unit falls back to 1.
            _unit = size > 1e-9 && s > 1e-9 ? size / s : 1.0;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var r = prompts.AcquirePoint(new JigPromptPointOptions("\n拖动调整五金大小：") { BasePoint = _base, UseBasePoint = true });
            if (r.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            // A point equal to the last one returns NoChange, so the jig skips Update.
            if (r.Value.DistanceTo(_cursor) < 1e-9) return SamplerStatus.NoChange;
            _cursor = r.Value;
            double d = _cursor.DistanceTo(_base);
            // A cursor sitting on the base point would give scale 0, so it is ignored.
            if (d < 1e-9) return SamplerStatus.NoChange;
            CurrentScale = d / _unit;
            return SamplerStatus.OK;
        }

        protected override bool Update()
        {
            ((BlockReference)Entity).ScaleFactors = new Scale3d(CurrentScale, CurrentScale, CurrentScale);
            return true;
        }
    }
}
