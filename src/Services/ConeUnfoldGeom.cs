using System;

namespace Peltaren.Services
{
    /// <summary>
    /// 圆台展开几何。
    /// R_big / R_small = 两端半径(按基准层偏移后)中的大/小 ; L = R_big − R_small ;
    /// 母线 H0 = sqrt(L² + H²) ;
    /// 展开大半径 ρ1 = H0·R_big / L ; 小半径 ρ2 = ρ1 − H0 ;
    /// 弧张角 θ = sweep·L / H0（sweep 为包角弧度，默认 2π；两半径共用），有搭接时 θ += lap/ρ1。
    /// L≈0 时按圆柱展开为矩形。
    /// </summary>
    public static class ConeUnfoldGeom
    {
        /// <summary>展开结果（纯几何，全部 double）。</summary>
        public struct Result
        {
            public bool Ok;
            public string Error;     // 非空 = 不可展开

            public double Busbar;    // H0 母线长
            public double RhoOuter;  // ρ 外缘（大圆边半径）
            public double RhoInner;  // ρ − H0 内缘（小圆边半径）
            public double AngleDeg;     // 弧张角 θ° (含搭接)
            public double AngleDegRaw;  // 弧张角 θ° (不含搭接 = sweep·L/H0)
            public double ArcOuter;  // 外弧 = ρ·θ
            public double ArcInner;  // 内弧 = (ρ−H0)·θ

            // 两端周长与半径（按基准层偏移后）
            public double CircBig;     // π·D_big
            public double CircSmall;   // π·D_small
            public double RBig;
            public double RSmall;

            public double SweepDeg;    // 包角 °（输入值，上限 360）
            public double ChordBig;    // 大端弦长 = 2·R_big·sin(sweep/2)
            public double ChordSmall;  // 小端弦长 = 2·R_small·sin(sweep/2)

            // 圆柱直通分支（ΔD≡0）：RhoOuter/RhoInner=∞,AngleDeg=0,ArcOuter/ArcInner=周长·(sweep/360),
            // RectWidth = π·D·(sweep/360)+搭接, RectHeight = H
            public bool IsCylinder;
            public double RectWidth;   // π·D·(sweepDeg/360) + 搭接余量（退化时）
            public double RectHeight;  // = H (母线长)
        }

        /// <summary>
        /// 计算扇形展开。D1/D2 为起止端直径、H 高、t 板厚、
        /// basis ∈ {0 板材中心线, 1 上尺寸/外层, 其他 下尺寸/内层}、lap 搭接余量、
        /// sweepDeg 包角（度，可选，默认 360 = 闭合整圆；范围 (0,360]）。
        /// </summary>
        public static Result Compute(double D1, double D2, double H, double t, int basis, double lap, double sweepDeg = 360)
        {
            var r = new Result();
            if (D1 <= 0 || D2 <= 0) { r.Error = "直径必须大于 0"; return r; }
            if (H <= 0) { r.Error = "高必须大于 0"; return r; }
            if (t < 0) { r.Error = "板厚不能为负"; return r; }
            if (lap < 0) { r.Error = "搭接余量不能为负"; return r; }
            if (sweepDeg <= 0) { r.Error = "包角必须大于 0°"; return r; }
            // Angles above 360 are clamped, not rejected.
            if (sweepDeg > 360) sweepDeg = 360;
            double sweepRad = sweepDeg * Math.PI / 180.0;
            r.SweepDeg = sweepDeg;

            double offs;
            switch (basis)
            {
                case 1: offs = t / 2.0; break;   // 上尺寸/外层：半径内缩半厚
                case 0: offs = 0.0; break;       // 板材中心线：不偏移
                default: offs = -t / 2.0; break; // 其他：下尺寸/内层：半径外扩半厚
            }
            // The offset is taken off both radii. Basis 1 moves in by t/2 and other values move out
            // by t/2; for example, D=200 and t=4 give r=98 for basis 1.
            double rB = D1 / 2.0 - offs, rS = D2 / 2.0 - offs;
            if (rB <= 0 || rS <= 0) { r.Error = "板厚/基准层过大，半径已非正"; return r; }

            // Order of D1 and D2 does not matter; big and small are sorted here.
            r.RBig = Math.Max(rB, rS);
            r.RSmall = Math.Min(rB, rS);
            r.CircBig = 2.0 * Math.PI * r.RBig;
            r.CircSmall = 2.0 * Math.PI * r.RSmall;
            r.ChordBig = 2.0 * r.RBig * Math.Sin(sweepRad / 2.0);
            r.ChordSmall = 2.0 * r.RSmall * Math.Sin(sweepRad / 2.0);

            double dR = r.RBig - r.RSmall;                 // Δr(中面半径差)
            const double cylinderTol = 1e-9;
            // Below 1e-9 the apex radius H0·R/ΔR would blow up, so the part is unrolled as a
            // rectangle. In that case the lap is added to the width instead of to the angle.
            if (dR < cylinderTol)
            {
                // 圆柱直通分支 —— unwrapped = π·D·(sweep/360)+搭接, stacked = H
                r.IsCylinder = true;
                r.Busbar = H;                              // H0 = H
                r.RectWidth = r.CircBig * (sweepDeg / 360.0) + lap;
                r.RectHeight = H;

                // 单侧放样半径退化：RhoOuter/RhoInner = ∞;角度 = 0
                r.RhoOuter = double.PositiveInfinity;
                r.RhoInner = double.PositiveInfinity;
                r.AngleDeg = 0;
                r.AngleDegRaw = 0;
                r.ArcOuter = r.CircBig * (sweepDeg / 360.0);
                r.ArcInner = r.CircSmall * (sweepDeg / 360.0);
                r.Ok = true;
                return r;
            }

            double H0 = Math.Sqrt(dR * dR + H * H);          // H0 = sqrt(L² + H²)
            // By similar triangles, for example R=100, r=50, H=120: ΔR=50, H0=130, ρ1=260, ρ2=130,
            // θ=2π·50/130 ≈ 138.5°.
            double rhoOuter = H0 * r.RBig / dR;              // ρ1 = H0·R_big / L
            double rhoInner = rhoOuter - H0;                 // ρ2 = ρ1 - H0
            double thetaRaw = sweepRad * dR / H0;            // 不含搭接 θ = sweepRad·L/H0
            double theta = thetaRaw;
            // 搭接扩弧 —— θ' = θ + lap/ρ1
            if (lap > 0) theta += lap / rhoOuter;

            r.Busbar = H0;
            r.RhoOuter = rhoOuter;
            r.RhoInner = rhoInner;
            r.AngleDegRaw = thetaRaw * 180.0 / Math.PI;
            r.AngleDeg = theta * 180.0 / Math.PI;
            r.ArcOuter = rhoOuter * theta;
            r.ArcInner = rhoInner * theta;
            r.Ok = true;
            return r;
        }
    }
}
