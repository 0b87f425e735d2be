/*
 * Keeps one text string per application name in an entity's XData, so a value such as a source
 * handle can be written once and read back later under the same name. WriteSeg registers the name
 * before it assigns the XData, and TryReadSeg returns the first string value in that name's
 * segment.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Peltaren.Services
{
    /// <summary>
    /// 回填用的 XData 小段：一个应用名下只挂一串文字（如副本记下源板句柄）。
    /// 写入只替换本应用那一段，别的应用的段原样保留。
    /// </summary>
    public static class HwBackfill
    {
        public static void WriteSeg(Entity ent, string app, string text)
        {
            if (ent == null || string.IsNullOrEmpty(app)) return;
            // 应用名要先登记进图纸的 RegApp 表，XData 才挂得上
            ShopDrawing.EnsureRegApp(ent.Database, app);
            // A null text is stored as an empty string, so a later read still finds the segment
            // and returns "".
            ent.XData = new ResultBuffer(new TypedValue(1001, app), new TypedValue(1000, text ?? ""));
        }

        /// <summary>读本应用那一段的第一串文字；没有这一段返回 false。</summary>
        public static bool TryReadSeg(Entity ent, string app, out string text)
        {
            text = null;
            if (ent == null || string.IsNullOrEmpty(app)) return false;
            ResultBuffer rb = ent.GetXDataForApplication(app);
            if (rb == null) return false;
            foreach (TypedValue tv in rb.AsArray())
                if (tv.TypeCode == 1000) { text = tv.Value as string ?? ""; return true; }
            return false;
        }
    }
}
