/*
 * Turns user text into finite non-negative doubles, tells whether a value turns its parameter on,
 * and writes values back as invariant-culture text.
 */
using System;
using System.Globalization;

namespace Peltaren.Services
{
    /// <summary>同时涉及深度/角度/尖深的槽、退刀槽等：值≤0 时对应参数视为不启用。</summary>
    public static class HoleParamRules
    {
        public static bool Ok(double v) =>
            !double.IsNaN(v) && !double.IsInfinity(v) && v >= 0;

        /// <summary>
        /// NaN also counts as off, because the comparison with NaN is false.
        /// </summary>
        public static bool IsOff(double v) => !(v > 0);

        public static bool IsOn(double v) => v > 0;

        public static bool TryParse(string? text, out double v)
        {
            v = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var t = text.Trim();
            // Invariant culture is tried first. For example, "1,5" fails there and then parses as
            // 1.5 under a comma-decimal current culture.
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v) &&
                !double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
                return false;
            // Negative or infinite results return false, but v still holds the parsed number.
            return Ok(v);
        }

        public static string Format(double v) =>
            v.ToString("R", CultureInfo.InvariantCulture);
    }
}
