/*
 * Captures a new base point for one library entry through the insert service and writes it back to
 * the entry, changing only the Base fields and, when a leader comes back, the Lead fields. Capture
 * checks the entry, its source file and the service in that order, then builds an InsertSource
 * from the entry's current base and leader values and hands the interactive work to
 * CaptureBasePoint. On success the entry is changed in memory first and then passed to
 * MyLibrary.Update. If that save fails, the memory copy keeps the new values and the message warns
 * they are lost on panel restart.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    /// <summary>
    /// 专用的「只改基点」通道。
    ///
    /// 这里只改 Base*（以及顺手改的可选 Lead*），块内容一个字不动。
    /// 这里不碰任何 WPF，也不弹窗。
    /// </summary>
    internal static class MyLibBasePointCapture
    {
        /// <summary>结果。</summary>
        internal sealed class CaptureOutcome
        {
            public bool BaseOk;
            public bool LeadSet;
            public bool Saved;
            public string Message;
        }

        /// <summary>
        /// 抓基点并直接写回库（磁盘 + 内存）。
        /// </summary>
        public static CaptureOutcome Capture(MyLibraryEntry e, BlockInsertService svc, double displayScale,
                                             Point3d? placeAt = null)
        {
            CaptureOutcome r = new CaptureOutcome();
            if (e == null)
            {
                r.Message = "没有条目。";
                return r;
            }
            if (!MyLibrary.FileExists(e))
            {
                r.Message = "源文件找不到了，没法设基点：" + e.FilePath;
                return r;
            }
            if (svc == null)
            {
                r.Message = "插入服务还没起来，等一下再试。";
                return r;
            }

            // The key "PELTAREN_MY_" plus the entry Id is the same string InsertOne passes, so
            // capture and insertion address the block the same way.
            InsertSource src = InsertSource.FromLocalFile(
                e.FilePath, e.BlockName, "PELTAREN_MY_" + e.Id, e.LayerName,
                e.BaseSet, e.BaseX, e.BaseY, e.BaseZ,
                e.LeadSet, e.LeadDeg, e.LeadLenK,
                modelOnly: false, baseAutoBottomCenter: false);

            BaseCaptureResult c;
            try
            {
                c = svc.CaptureBasePoint(src, displayScale, placeAt);
            }
            catch (Exception ex)
            {
                // A thrown exception is folded into a failed result, so the single check below
                // handles both a throw and a refusal.
                c = new BaseCaptureResult { Ok = false, Message = "设置基点失败：" + ex.Message };
            }
            if (c == null || !c.Ok)
            {
                // A null result, or a failure without its own text, falls back to a generic "base
                // not changed" message.
                r.Message = (c == null || string.IsNullOrEmpty(c.Message)) ? "基点没改。" : c.Message;
                return r;
            }

            r.BaseOk = true;
            e.BaseSet = true;
            e.BaseX = c.LocalOffset.X;
            e.BaseY = c.LocalOffset.Y;
            e.BaseZ = c.LocalOffset.Z;
            // The "s" pattern with the invariant culture gives a sortable local timestamp that
            // does not depend on the UI language.
            e.BaseAdjustAt = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);

            // Leader fields are overwritten only when the capture reports a leader; otherwise the
            // earlier Lead values and their timestamp stay as they were.
            if (c.LeaderSet)
            {
                r.LeadSet = true;
                e.LeadSet = true;
                e.LeadDeg = c.LeaderDeg;
                e.LeadLenK = c.LeaderLenK;
                e.LeadAdjustAt = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
            }

            string err;
            if (!MyLibrary.Update(e, out err))
            {
                r.Message = "基点设好了，但存盘失败：" + err + "（重启面板后会丢，请重试）";
                return r;
            }

            r.Saved = true;
            r.Message = "基点已设：" + e.Id +
                        " 相对块自身 " + e.BasePointText +
                        (r.LeadSet ? "；引线 " + e.LeadText : "（引线这次没改）") +
                        "（以后插入时这个位置会对到你的落点上）";
            return r;
        }
    }
}
