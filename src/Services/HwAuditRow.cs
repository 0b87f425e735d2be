/*
 * Holds one audit result row and turns its raw numbers into display strings, showing a dash where
 * a value was not measured or is not available.
 */
using System;
using System.Globalization;

namespace Peltaren.Services
{
    public class HwAuditRow
    {
        public int Ents { get; set; }
        public bool Measured { get; set; }
        public double SizeX { get; set; }
        public double SizeY { get; set; }
        public double SizeZ { get; set; }
        public double Cx { get; set; }
        public double Cy { get; set; }
        public double Cz { get; set; }
        public double Off { get; set; }
        public int BadLayer { get; set; }
        public bool HasXref { get; set; }
        public int Sev { get; set; }
        public string File { get; set; } = "";
        public string Types { get; set; } = "";
        public string Units { get; set; } = "";
        public string Verdict { get; set; } = "";
        public string Advice { get; set; } = "";

        public bool BaseOk { get; set; }
        public double BaseX { get; set; }
        public double BaseY { get; set; }
        public double BaseZ { get; set; }
        public bool BaseSet { get; set; }

        public int SeatState { get; set; }

        /// <summary>
        /// Shows a dash when the base is not available and 0 when it is not set. Otherwise it shows
        /// the base Z to two decimals and, for measured rows, appends the planar distance from the
        /// base to the center if that exceeds 0.01. Example: base (1,1) with center (0,0) appends
        /// 1.41.
        /// </summary>
        public string BaseText
        {
            get
            {
                if (!BaseOk) return "—";
                if (!BaseSet) return "0";
                string s = "z=" + BaseZ.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                if (Measured)
                {
                    double dx = BaseX - Cx, dy = BaseY - Cy;
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    if (d > 0.01) s += " 偏" + d.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                }
                return s;
            }
        }

        /// <summary>
        /// Maps SeatState 0, 1 and 2 to three labels and any other value to a dash.
        /// </summary>
        public string FaceText
        {
            get
            {
                switch (SeatState)
                {
                    case 0: return "端面 ✓";
                    case 1: return "老摆法";
                    case 2: return "中间 ✗";
                    default: return "—";
                }
            }
        }

        public string SizeText
        {
            get
            {
                if (!Measured) return "—";
                return SizeX.ToString("F2", CultureInfo.InvariantCulture)
                     + "×" + SizeY.ToString("F2", CultureInfo.InvariantCulture)
                     + "×" + SizeZ.ToString("F2", CultureInfo.InvariantCulture);
            }
        }
        public string OffText
        {
            get
            {
                if (!Measured) return "—";
                return Off.ToString("F2", CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Names the axis with the largest size. Z is tested first, so a tie with Z reports Z, and
        /// a tie between X and Y reports X. Example: sizes 2, 5, 5 give Z; all zero sizes give a
        /// dash.
        /// </summary>
        public string AxisText
        {
            get
            {
                if (!Measured) return "—";
                double m = Math.Max(SizeX, Math.Max(SizeY, SizeZ));
                if (m <= 1e-9) return "—";
                if (Math.Abs(SizeZ - m) <= 1e-9) return "Z ✓";
                if (Math.Abs(SizeX - m) <= 1e-9) return "X";
                return "Y";
            }
        }
    }
}
