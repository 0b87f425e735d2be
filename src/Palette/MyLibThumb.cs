/*
 * Renders square thumbnails of library entries into frozen bitmaps. ForEntry fetches a preview
 * only when the entry's file exists. It probes that preview by calling DrawPreviewInto with a null
 * context, then draws either the preview or centered placeholder text. ForPreview instead returns
 * null when there is nothing to draw. DrawPreviewInto prefers vector strokes and falls back to the
 * icon bitmap, which is converted through PNG and fitted inside a margin. Both public methods
 * catch every exception and return null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Peltaren.Services;

namespace Peltaren.Palette
{
    /// <summary>「我的库」条目的小图生成：有矢量笔画就画笔画，否则贴条目自带的图；
    /// 都没有时（ForEntry）画「无预览」字样。</summary>
    internal static class MyLibThumb
    {
        /// <summary>
        /// For example, at size 64 the placeholder would be 18 × 0.32 = 5.76 px, so it is raised to
        /// 9.
        /// </summary>
        private const double TextFloor = 9.0;   // 小于这个像素的字号直接略掉，免得糊成噪点
        private static readonly Color CLine = Color.FromRgb(0xC8, 0xD2, 0xDE);
        private static readonly Color CDim  = Color.FromRgb(0x6B, 0x72, 0x80);

        /// <summary>给「我的库」一个条目现取小图（文件存在时取它的预览），画不出东西就画「无预览」。</summary>
        public static ImageSource ForEntry(MyLibraryEntry e, int size)
        {
            try
            {
                if (e == null) return null;
                var pv = MyLibrary.FileExists(e) ? MyLibraryPreview.Get(e.Id) : null;
                // Passing a null context only probes for content; if pv is null, the &&
                // short-circuits and the probe is skipped.
                bool hasAnything = pv != null && DrawPreviewInto(null, pv, size);   // dc 为 null，只探一下有没有东西
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    if (hasAnything) DrawPreviewInto(dc, pv, size);
                    else
                    {
                        // The placeholder is scaled relative to a 200-pixel thumbnail, where it is
                        // 18 px.
                        double sc = size / 200.0;
                        var t = Text("无预览", "Microsoft YaHei UI", Math.Max(TextFloor, 18.0 * sc), CDim);
                        dc.DrawText(t, new Point((size - t.Width) / 2.0, (size - t.Height) / 2.0));
                    }
                }
                return Freeze(dv, size);
            }
            catch { return null; }
        }

        /// <summary>从一个 MyLibPreview 现画一张小图。没有可画的东西时返回 null，由调用方自己回退。</summary>
        public static ImageSource ForPreview(MyLibPreview pv, int size)
        {
            try
            {
                if (pv == null) return null;
                // Unlike ForEntry, no placeholder is drawn here; a null result leaves the fallback
                // to the caller.
                if (!HasAnything(pv)) return null;   // 点不出任何东西，就让调用方自己去画「无预览」
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen()) DrawPreviewInto(dc, pv, size);
                return Freeze(dv, size);
            }
            catch { return null; }
        }

        /// <summary>这个预览有没有东西可画 —— 有矢量笔画，或者有图。
        /// 取图时抛的异常吞掉，当作「没东西」。</summary>
        private static bool HasAnything(MyLibPreview pv)
        {
            if (pv.HasVector) return true;
            try { return pv.Icon != null; } catch { return false; }
        }

        /// <summary>把 pv 画进 dc（dc 为 null 时只做「画得出东西吗」的探测）—— 矢量笔画优先，没有就贴图。
        /// 返回是否画出/有东西可画。</summary>
        private static bool DrawPreviewInto(DrawingContext dc, MyLibPreview pv, int size)
        {
            if (pv == null) return false;
            if (pv.HasVector)
            {
                if (dc != null)
                {
                    // Stroke coordinates are multiplied by size/1000, so at size 100 the point
                    // (500, 500) lands at (50, 50).
                    double sc = size / 1000.0;
                    // The width grows with size but never drops below 0.8; size 60 gives 0.4,
                    // raised to 0.8, while size 300 gives 2.
                    var pen = new Pen(new SolidColorBrush(CLine), Math.Max(0.8, size / 150.0)); pen.Freeze();
                    foreach (var s in pv.Strokes)
                    {
                        // Each stroke is a flat x,y array; fewer than four numbers means fewer
                        // than two points, so the stroke is skipped.
                        if (s == null || s.Length < 4) continue;
                        var g = new StreamGeometry();
                        using (var gc = g.Open())
                        {
                            // Figures are open and unfilled, so each stroke draws as a polyline.
                            gc.BeginFigure(new Point(s[0] * sc, s[1] * sc), false, false);
                            // A trailing odd value that has no paired y is ignored.
                            for (int i = 2; i + 1 < s.Length; i += 2)
                                gc.LineTo(new Point(s[i] * sc, s[i + 1] * sc), true, false);
                        }
                        g.Freeze();
                        dc.DrawGeometry(null, pen, g);
                    }
                }
                // Reports true whenever vector data exists, even if the context is null or every
                // stroke was skipped.
                return true;
            }
            var bmp = SafeIcon(pv);
            if (bmp == null) return false;
            if (dc != null)
            {
                var src = ToImageSource(bmp);
                if (src == null) return false;
                // For example, at size 100 the margin is 6 and the box is 88; a 200×100 image
                // scales by 0.44 to 88×44 and is placed at (6, 28).
                double margin = size * 0.06;
                double box = size - 2 * margin;                 // 图等比缩放吃满这个框
                double scale = Math.Min(box / src.Width, box / src.Height);
                double dw = src.Width * scale, dh = src.Height * scale;
                dc.DrawImage(src, new Rect((size - dw) / 2.0, (size - dh) / 2.0, dw, dh));
            }
            return true;
        }

        /// <summary>安全地取 MyLibPreview.Icon —— 图解不出来就当没图。</summary>
        private static System.Drawing.Bitmap SafeIcon(MyLibPreview pv)
        {
            try { return pv.Icon; } catch { return null; }
        }

        /// <summary>System.Drawing.Bitmap → 冻结的 WPF ImageSource（靠 PNG 编码中转一次 —— 只做一次性的小图转换，走得通）。</summary>
        private static ImageSource ToImageSource(System.Drawing.Bitmap bmp)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    ms.Position = 0;
                    // OnLoad decodes the whole stream now, so the frame stays usable after the
                    // MemoryStream is disposed.
                    var bf = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    bf.Freeze();
                    return bf;
                }
            }
            catch { return null; }
        }

        private static FormattedText Text(string s, string family, double px, Color c)
            => new FormattedText(s ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(family), px, new SolidColorBrush(c), 96.0);

        private static ImageSource Freeze(DrawingVisual dv, int size)
        {
            // At 96 dpi, device-independent units equal pixels, so size is both the drawing extent
            // and the bitmap dimension.
            var rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }
    }
}
