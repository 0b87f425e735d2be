/*
 * Draws temporary preview lines while hole points are picked one by one. HoleMon runs on each
 * cursor move: it erases the previous lines, then draws a line from the base point to the cursor,
 * and in phase 2 also a fixed line to the picked rod-hole direction point. The phase, the picked
 * points and the preview list are static fields shared with the picking code, and a null list
 * turns drawing off. HoleClearPlacePreview erases and disposes each drawn line but keeps the list
 * for reuse.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Peltaren
{
    // PELTAREN_3D_HOLE 逐个择点时的状态与光标预览（PlaceHole 用）。
    public partial class Commands3D
    {
        // 0 = 取基点；1 = 取孔轴/杆孔方向（_holeG1Pt 为基点）；2 = 三合一取锁扣方向（_holeG2Pt 为杆孔方向点）
        static int _holePhase;
        static Point3d? _holeG1Pt, _holeG2Pt;
        static List<Drawable> _holePreview;

        /// <summary>光标移动时重画方向线：基点 → 光标；三合一第 ③ 步再留一条基点 → 杆孔方向点。</summary>
        static void HoleMon(object sender, PointMonitorEventArgs e)
        {
            // Clearing comes first so the old lines disappear even when the check below returns
            // without drawing.
            HoleClearPlacePreview();
            // Nothing is drawn in phase 0 or before the base point exists.
            if (_holePreview == null || _holePhase < 1 || !_holeG1Pt.HasValue) return;
            try
            {
                // The line that follows the cursor uses colour index 4 and the fixed line uses 3,
                // so the two can be told apart.
                HolePreviewLine(_holeG1Pt.Value, e.Context.ComputedPoint, 4);
                if (_holePhase >= 2 && _holeG2Pt.HasValue) HolePreviewLine(_holeG1Pt.Value, _holeG2Pt.Value, 3);
            }
            catch { }
        }

        static void HolePreviewLine(Point3d a, Point3d b, short aci)
        {
            // Zero-length lines are skipped, for example while the cursor sits exactly on the base
            // point.
            if (a.DistanceTo(b) < 1e-6) return;
            var ln = new Line(a, b) { ColorIndex = aci };
            TransientManager.CurrentTransientManager.AddTransient(ln, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
            // The line is recorded so the next clear can erase and dispose it; HoleMon has already
            // checked that the list is not null.
            _holePreview.Add(ln);
        }

        /// <summary>擦掉并释放择点预览（列表本身留着，下一次移动继续用）。</summary>
        static void HoleClearPlacePreview()
        {
            if (_holePreview == null || _holePreview.Count == 0) return;
            var tm = TransientManager.CurrentTransientManager;
            foreach (var d in _holePreview)
            {
                // Erase and dispose are guarded separately, so one failing line does not stop the
                // rest from being cleaned.
                try { tm.EraseTransient(d, new IntegerCollection()); } catch { }
                try { d.Dispose(); } catch { }
            }
            _holePreview.Clear();
        }
    }
}
