/*
 * Holds a mutable angle in degrees for each of the six view keys, initialised from LeaderAngle's
 * defaults. TryGet and Set accept the same trimmed, case-insensitive letters as
 * LeaderAngle.DefaultTryGet. Reset and IsDefault compare against those defaults with a 1e-9
 * tolerance.
 */
using System;

namespace Peltaren.Services
{
    /// <summary>各视图（F/B/L/R/T/U）的引线角度表（°，X 轴为 0°）。</summary>
    public sealed class LeaderAngleTable
    {
        public double F { get; set; } = LeaderAngle.DefaultF;
        public double B { get; set; } = LeaderAngle.DefaultB;
        public double L { get; set; } = LeaderAngle.DefaultL;
        public double R { get; set; } = LeaderAngle.DefaultR;
        public double T { get; set; } = LeaderAngle.DefaultT;
        public double U { get; set; } = LeaderAngle.DefaultU;

        /// <summary>
        /// An unknown, null or empty key returns false with deg = 0.
        /// </summary>
        public bool TryGet(string view, out double deg)
        {
            deg = 0;
            if (string.IsNullOrEmpty(view)) return false;
            switch (view.Trim().ToUpperInvariant())
            {
                case "F": deg = F; return true;
                case "B": deg = B; return true;
                case "L": deg = L; return true;
                case "R": deg = R; return true;
                case "T": deg = T; return true;
                case "U": deg = U; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Stores the value as given, with no range check or normalisation, so 370 stays 370. An
        /// unknown key changes nothing and returns false.
        /// </summary>
        public bool Set(string view, double deg)
        {
            if (string.IsNullOrEmpty(view)) return false;
            switch (view.Trim().ToUpperInvariant())
            {
                case "F": F = deg; return true;
                case "B": B = deg; return true;
                case "L": L = deg; return true;
                case "R": R = deg; return true;
                case "T": T = deg; return true;
                case "U": U = deg; return true;
                default: return false;
            }
        }

        /// <summary>
        /// The copy is independent, because every property is a double.
        /// </summary>
        public LeaderAngleTable Clone() => new LeaderAngleTable { F = F, B = B, L = L, R = R, T = T, U = U };

        /// <summary>恢复出厂默认角。</summary>
        public void Reset()
        {
            F = LeaderAngle.DefaultF;
            B = LeaderAngle.DefaultB;
            L = LeaderAngle.DefaultL;
            R = LeaderAngle.DefaultR;
            T = LeaderAngle.DefaultT;
            U = LeaderAngle.DefaultU;
        }

        /// <summary>
        /// Values match exactly as stored, so 390 does not count as equal to the default 30, even
        /// though both point the same way.
        /// </summary>
        public bool IsDefault() =>
            Same(F, LeaderAngle.DefaultF) && Same(B, LeaderAngle.DefaultB) && Same(L, LeaderAngle.DefaultL)
            && Same(R, LeaderAngle.DefaultR) && Same(T, LeaderAngle.DefaultT) && Same(U, LeaderAngle.DefaultU);

        private static bool Same(double a, double b) => System.Math.Abs(a - b) < 1e-9;
    }
}
