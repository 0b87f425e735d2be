/*
 * A WPF element that draws a small preview of a named hatch pattern. OnRender draws a framed
 * background and clips to the bounds. DrawBody gets the pattern's rows from PatLib and draws each
 * row as parallel lines through the centre, scaled so the tightest spacing becomes about 6 pixels.
 * Unknown names get a dashed diagonal, and patterns with no rows get a solid fill.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Peltaren.Palette;

namespace Peltaren.Services
{
    /// <summary>图案填充缩略图：按 .pat 各线族的角度、间距与虚线段绘制示意平行线。</summary>
    internal sealed class PatSwatch : FrameworkElement
    {
        private readonly string _name;
        /// <summary>
        /// Not hit-testable, so mouse input goes to whatever contains it.
        /// </summary>
        internal PatSwatch(string name, double w, double h) { _name = name; Width = w; Height = h; IsHitTestVisible = false; }

        protected override void OnRender(DrawingContext dc)
        {
            // ActualWidth is 0 before layout, so it falls back to Width, then to 46 by 18.
            double w = ActualWidth > 2 ? ActualWidth : Width; if (w <= 2) w = 46;
            double h = ActualHeight > 2 ? ActualHeight : Height; if (h <= 2) h = 18;
            var bd = MyLibPackSkin.CtrlBg; var bd1 = MyLibPackSkin.BorderClr; var fg = MyLibPackSkin.TextMain;
            dc.DrawRectangle(bd, new Pen(bd1, 1), new Rect(0.5, 0.5, w - 1, h - 1));
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
            // Drawing errors are swallowed, and the finally block always pops the clip pushed
            // above.
            try { DrawBody(dc, w, h, bd1, fg); } catch { /* 绘制失败保持底框 */ }
            finally { dc.Pop(); }
        }

        private void DrawBody(DrawingContext dc, double w, double h, Brush bd, Brush fg)
        {
            var lines = PatLib.Get(_name);
            if (lines == null) { var d = new Pen(bd, 1) { DashStyle = DashStyles.Dash }; d.Freeze(); dc.DrawLine(d, new Point(3, h - 3), new Point(w - 3, 3)); return; }
            if (lines.Count == 0) { dc.DrawRectangle(fg, null, new Rect(1.5, 1.5, w - 3, h - 3)); return; }
            // Each row's spacing is |DY|, or |DX| when DY is near zero.
            double minSpacing = double.MaxValue; foreach (var l in lines) { double sp = Math.Abs(l.DY) > 1e-9 ? Math.Abs(l.DY) : (Math.Abs(l.DX) > 1e-9 ? Math.Abs(l.DX) : double.MaxValue); if (sp < minSpacing) minSpacing = sp; }
            if (minSpacing == double.MaxValue || minSpacing <= 0) minSpacing = 3.175;
            // For example, ANSI31 with DY 3.175 gives a scale of about 1.89, so its lines sit 6
            // pixels apart.
            double scale = 6.0 / minSpacing; if (scale > 30) scale = 30; if (scale < 0.02) scale = 0.02;
            // Three quarters of the diagonal on each side lets a line at any angle run past both
            // edges.
            double cx = w / 2, cy = h / 2, halfLen = Math.Sqrt(w * w + h * h) * 0.75;
            foreach (var ln in lines)
            {
                // Lines run along (dux, duy) and are stepped along the perpendicular (nux, nuy).
                double a = ln.Ang * Math.PI / 180.0, dux = Math.Cos(a), duy = Math.Sin(a), nux = -duy, nuy = dux;
                double spacing = (Math.Abs(ln.DY) > 1e-9 ? Math.Abs(ln.DY) : (Math.Abs(ln.DX) > 1e-9 ? Math.Abs(ln.DX) : minSpacing)) * scale;
                if (spacing < 1.5) spacing = 1.5;
                // For 46 by 18 with spacing 6, n is ceil(64/6)+1 = 12, giving 25 lines; n is
                // capped at 20.
                int n = (int)Math.Ceiling((w + h) / spacing) + 1; if (n > 20) n = 20;
                var pen = new Pen(fg, 0.9);
                if (ln.Dash != null && ln.Dash.Length > 0)
                {
                    // Negative gap values become positive lengths, and WPF multiplies dash lengths
                    // by the 0.9 pen thickness.
                    var segs = new List<double>(); foreach (var d in ln.Dash) segs.Add(Math.Max(0.4, Math.Abs(d) * scale));
                    pen.DashStyle = new DashStyle(segs, 0); pen.DashCap = PenLineCap.Flat;
                }
                pen.Freeze();
                for (int k = -n; k <= n; k++)
                {
                    double mx = cx + k * spacing * nux, my = cy + k * spacing * nuy;
                    dc.DrawLine(pen, new Point(mx - halfLen * dux, my - halfLen * duy), new Point(mx + halfLen * dux, my + halfLen * duy));
                }
            }
        }
    }
}
