/*
 * Converts an AutoCAD color index into an RGB byte triple for display. It prefers the host's own
 * color lookup, reached through reflection, and falls back to a built-in table.
 * EnsureLookupRgbMethod resolves that method once under a lock and caches it in static fields.
 * AciToRgb then invokes it on every conversion. Any failure during lookup or invocation drops to
 * the fallback table, so a conversion returns a triple instead of throwing.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace Peltaren.Palette
{
    /// <summary>ACI → RGB 转换，只用于显示。
    /// 实现：先用反射调 Autodesk.AutoCAD.Colors.Color.LookupRgb 取真色，失败再走本地表。</summary>
    internal static class ColorHelper
    {
        public static readonly Brush InkOnAccent = new SolidColorBrush(Color.FromRgb(0x03, 0x20, 0x1C));

        /// <summary>
        /// Stays null both before the lookup and when the lookup found no match, so _initTried, not
        /// this field, records whether resolution already ran.
        /// </summary>
        private static System.Reflection.MethodInfo _lookupRgbMethod;
        /// <summary>
        /// Set once the lookup attempt ends, whether it succeeded or failed, so a failed lookup is
        /// never retried.
        /// </summary>
        private static bool _initTried;
        private static readonly object _initLock = new object();

        /// <summary>ACI 数值（0-255）→ byte 级 RGB。负数和超出 255 的特殊值（如 256 = ByLayer）折到默认 ACI=7。</summary>
        public static (byte R, byte G, byte B) AciToRgb(int aci)
        {
            // Folding keeps the index inside the 0..255 range of the fallback table; for example,
            // 256 and -1 both become 7.
            if (aci < 0 || aci > 255) aci = 7; // ByBlock / ByLayer 兜底到默认 ACI=7
            try
            {
                EnsureLookupRgbMethod();
                if (_lookupRgbMethod != null)
                {
                    // 反射调 Color.LookupRgb(byte index, out byte r, out byte g, out byte b)
                    var args = new object[] { (byte)aci, (byte)0, (byte)0, (byte)0 };
                    // The method is static, so the target is null. Invoke writes the out values
                    // back into the args array, which is why the next line reads the results from
                    // args rather than from locals.
                    _lookupRgbMethod.Invoke(null, args);
                    return ((byte)args[1], (byte)args[2], (byte)args[3]);
                }
            }
            catch { /* 反射失败就走本地表 */ }

            // 兜底：本地 256 ACI 表（典型色）
            return AciFallbackTable[aci];
        }

        /// <summary>只查找一次 LookupRgb，cache 住 MethodInfo（反射 GetMethod 不便宜）。</summary>
        private static void EnsureLookupRgbMethod()
        {
            // Fast path without the lock once the lookup has run; together with the re-check
            // inside the lock, this is double-checked initialization.
            if (_initTried) return;
            lock (_initLock)
            {
                // Another thread may have finished the lookup while this one waited for the lock.
                if (_initTried) return;
                try
                {
                    // Any exception here or in GetMethod is caught below and leaves the cached
                    // method null.
                    var t = typeof(Autodesk.AutoCAD.Colors.Color);
                    // Matches only the exact signature of a byte followed by three by-reference
                    // bytes; GetMethod returns null when nothing matches, which also leads to the
                    // fallback.
                    _lookupRgbMethod = t.GetMethod(
                        "LookupRgb",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                        null,
                        new[] { typeof(byte), typeof(byte).MakeByRefType(), typeof(byte).MakeByRefType(), typeof(byte).MakeByRefType() },
                        null);
                }
                catch { _lookupRgbMethod = null; }
                // Marked after a failure as well, so later calls go straight to the table.
                _initTried = true;
            }
        }

        /// <summary>AutoCAD 标准 ACI 颜色表（前 10 项 = 基本色）—— 只在 LookupRgb 反射拿不到时用。</summary>
        private static readonly (byte R, byte G, byte B)[] AciFallbackTable = BuildAciTable();
        /// <summary>
        /// Index 0 and every index without an explicit entry, including 90 through 255, remain
        /// white; on the fallback path, AciToRgb(200) therefore returns (255, 255, 255).
        /// </summary>
        private static (byte, byte, byte)[] BuildAciTable()
        {
            var t = new (byte, byte, byte)[256];
            for (int i = 0; i < 256; i++) t[i] = (255, 255, 255);
            t[1] = (255, 0, 0);       t[2] = (255, 255, 0);   t[3] = (0, 255, 0);
            t[4] = (0, 255, 255);     t[5] = (0, 0, 255);     t[6] = (255, 0, 255);
            t[7] = (255, 255, 255);   t[8] = (128, 128, 128); t[9] = (192, 192, 192);
            t[10] = (255, 0, 0);      t[11] = (255, 127, 0);  t[12] = (255, 191, 0);
            t[13] = (255, 0, 0);      t[14] = (0, 191, 0);    t[15] = (0, 127, 127);
            t[16] = (0, 63, 191);     t[17] = (63, 63, 191);  t[18] = (63, 0, 191);
            t[19] = (127, 0, 127);    t[20] = (255, 191, 0);  t[21] = (255, 255, 0);
            t[22] = (255, 255, 63);   t[23] = (255, 255, 0);  t[24] = (191, 255, 0);
            t[25] = (63, 255, 127);   t[26] = (0, 127, 255);  t[27] = (63, 127, 255);
            t[28] = (127, 0, 255);    t[29] = (191, 0, 191);  t[30] = (191, 127, 63);
            t[31] = (255, 127, 63);   t[32] = (255, 191, 63); t[33] = (191, 255, 63);
            t[34] = (127, 255, 0);    t[35] = (0, 255, 127);  t[36] = (0, 191, 255);
            t[37] = (0, 63, 255);     t[38] = (127, 63, 255); t[39] = (255, 0, 191);
            t[40] = (255, 63, 63);    t[41] = (255, 95, 63);  t[42] = (255, 127, 63);
            t[43] = (63, 255, 63);    t[44] = (0, 255, 0);    t[45] = (0, 255, 191);
            t[46] = (0, 255, 255);    t[47] = (0, 0, 255);    t[48] = (127, 127, 255);
            t[49] = (255, 63, 191);   t[50] = (255, 0, 0);    t[51] = (255, 63, 0);
            t[52] = (255, 127, 0);    t[53] = (63, 191, 63);  t[54] = (0, 191, 0);
            t[55] = (0, 191, 127);    t[56] = (0, 191, 191);  t[57] = (0, 63, 127);
            t[58] = (63, 63, 191);    t[59] = (191, 63, 127); t[60] = (191, 63, 63);
            t[61] = (255, 95, 95);    t[62] = (255, 127, 127);t[63] = (63, 255, 127);
            t[64] = (0, 255, 63);     t[65] = (0, 255, 191);  t[66] = (63, 255, 255);
            t[67] = (0, 127, 255);    t[68] = (63, 63, 255);  t[69] = (191, 0, 255);
            t[70] = (127, 63, 63);    t[71] = (191, 95, 95);  t[72] = (255, 127, 127);
            t[73] = (63, 191, 127);   t[74] = (0, 191, 63);   t[75] = (0, 191, 191);
            t[76] = (63, 191, 255);   t[77] = (0, 63, 255);   t[78] = (63, 0, 255);
            t[79] = (127, 0, 191);    t[80] = (127, 0, 0);    t[81] = (191, 63, 63);
            t[82] = (255, 95, 95);    t[83] = (63, 127, 127); t[84] = (0, 127, 63);
            t[85] = (0, 127, 191);    t[86] = (63, 127, 255); t[87] = (0, 0, 191);
            t[88] = (63, 0, 191);     t[89] = (95, 0, 127);
            return t;
        }
    }
}
