/*
 * Plain data holders for the detail-magnify feature: one picked region's object id and shape, and
 * one run's counters and measured values. FrameMode and LeadMode start as "无" and keep it unless
 * assigned later.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Peltaren.Services;

namespace Peltaren
{
    /// <summary>区域放大：选中的区域（圆 / 矩形）及其外形。</summary>
    public sealed class DetailPick
    {
        public ObjectId Id;
        public DetailRegion.DetailShape Shape;
    }

    /// <summary>区域放大一次运行的计数与事实，命令结束时打成回执。</summary>
    public sealed class DetailStat
    {
        public int Scanned, Made, Blocks, BlockHit, BlockFail, WipeOn;
        public int CurveClip, CurveDrop, CurveFall, PolySplit;
        public int InnerOrder, OrderRead, OrderMiss, OrderFail, OrderFlip, MarkTop;
        public double CorrX, CorrY, DashK, DashPeriod, LtScale, Resid;
        public bool DashUsed, MsLtScale;
        // 回执里「连接线 / 边框」两栏：没走到画线那步就是「无」。
        public string FrameMode = "无", LeadMode = "无";
    }
}
