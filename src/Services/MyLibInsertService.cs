/*
 * Inserts library entries into the active drawing through a BlockInsertService that the caller
 * supplies, and coordinates repeated button clicks through two static fields. Run is the button
 * entry point: when idle it loops, inserting the current selection each round. If Run is called
 * again while that loop is still inside an insert and a different entry is selected, it sets the
 * switch flag and requests an abort, and the loop then reads the selection again and inserts it.
 * InsertOne checks the source file, resets rotation and target layer on the service, and turns the
 * outcome into a status sentence. A finally block returns both fields to idle.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Internal;

namespace Peltaren.Services
{
    /// <summary>
    /// 把一条图库条目拉进当前图纸。<br/>
    /// • 静态工具类，要用插入服务时由调用方把现成的 BlockInsertService 实例传进来。
    /// </summary>
    internal static class MyLibInsertService
    {
        // 正在插的是哪条
        private static MyLibraryEntry _busyWith;
        // 正在切换（不再接着插旧的）
        private static bool _switchRequested;

        /// <summary>
        /// 有没有一条插入正在进行（还没插完）：这时再点别的，就把当前这条*中断*、立刻插新点的那条。
        /// </summary>
        public static bool IsBusy
        {
            get { return _busyWith != null; }
        }

        /// <summary>当前正在插的是哪条（可能是 null）。</summary>
        public static MyLibraryEntry BusyWith
        {
            get { return _busyWith; }
        }

        /// <summary>
        /// 立刻中断当前的插入（放块那边会检查中断标记）。
        /// </summary>
        public static void AbortCurrent()
        {
            try
            {
                // Only sets the service's abort request; the running insert has to notice it, and
                // Run clears it again before the next insert.
                BlockInsertService.RequestAbort();
            }
            catch
            {
                // 忽略：万一服务那边没起来
            }
        }

        /// <summary>
        /// 把这一条放进当前图纸。<br/>
        /// 内部调 BlockInsertService.InsertFromLocalFile。
        /// <para>
        /// ★ 文件不在就<b>弹窗说一声</b>，并告诉用户该怎么办（从我的图库移除 → 重新添加）。
        /// </para>
        /// </summary>
        /// <returns>给界面看的一句话结果；返回 null 表示静默（没有条目）。</returns>
        public static string InsertOne(MyLibraryEntry e, BlockInsertService svc,
                                       bool modelOnly = false, bool baseBottomCenter = false)
        {
            // A null entry returns null, which Say ignores, so nothing is shown.
            if (e == null) return null;

            try
            {
                // If the file check itself throws, the outer catch swallows it and insertion goes
                // ahead as if the file existed.
                if (!MyLibrary.FileExists(e))
                {
                    // ★ 只弹一次窗就够 —— 不要在命令行再重复回一句，免得双重提示。
                    try
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(
                            "这个图块的源文件找不到了：\n" + e.FilePath +
                            "\n\n文件可能被移动、改名或删掉了。\n" +
                            "请在卡片上点右键选「从我的图库移除」，再重新添加一次。");
                    }
                    catch { }
                    // Only the dialog informs the user here; the returned sentence is for the
                    // status line.
                    return "源文件找不到了，没法插入。";
                }
            }
            catch { }

            // The service must be non-null from here on, because its Rotation and TargetLayer are
            // set before the insert call.
            if (svc == null) return "插入服务没就绪，稍后再试。";

            // 焦点还原到 CAD 主窗口，方便后续鼠标点位
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

            // 重置旋转，避免被上一次束缚
            svc.Rotation = 0;
            // 目标图层：优先用登记的图层（没登记就是 HARDWARE）。
            svc.TargetLayer = string.IsNullOrEmpty(e.LayerName) ? "HARDWARE" : e.LayerName;

            // 如实知道调用是成功还是失败。
            bool ok;
            try
            {
                // An empty LayerName is still passed through as-is here, even though TargetLayer
                // above substituted "HARDWARE" for it.
                ok = svc.InsertFromLocalFile(e.FilePath, e.BlockName, "PELTAREN_MY_" + e.Id, e.LayerName,
                                             e.BaseSet, e.BaseX, e.BaseY, e.BaseZ, e.LeadSet, e.LeadDeg, e.LeadLenK,
                                             modelOnly, baseBottomCenter);
            }
            catch (Exception ex)
            {
                return "插入失败：" + ex.Message;
            }
            // A plain false return gets a generic message and leaves the details to the command
            // line.
            if (!ok) return "插入没成功（看命令行提示）";

            return "已插入：" + e.DisplayName;
        }

        /// <summary>
        /// ★ 按钮入口。
        /// <para>正在插入时再点：选中的是另一条就中断当前的、改插新的；同一条则不动。</para>
        /// <para>空闲时：按当前选中的条目插入，插入途中被要求切换就接着插新选中的那条。</para>
        /// </summary>
        /// <returns>没有选中条目时返回 false。</returns>
        public static bool Run(Func<MyLibraryEntry> pickSelected, BlockInsertService svc,
                               Action<string> status, Func<bool> gate = null,
                               bool modelOnly = false, bool baseBottomCenter = false)
        {
            MyLibraryEntry first = SafePick(pickSelected);
            // A call that arrives while a run is active returns true without inserting anything
            // itself; it only marks a switch when the selection is a different object (reference
            // comparison), and the active loop does the new insert.
            if (IsBusy)
            {
                // 上次还在插：这次点的是另一条就*中断*它、马上插新的。
                // 选回的还是同一条时不动，只等它插完。
                if (first != null && !ReferenceEquals(first, _busyWith))
                {
                    _switchRequested = true;
                    AbortCurrent();
                    Say(status, "正在切换到「" + first.DisplayName + "」…");
                }
                return true;
            }

            // When idle with nothing selected, it returns false without touching state.
            if (first == null) return false;
            // Marking busy before the loop makes a Run call during the insert take the switch
            // branch above.
            _busyWith = first;

            try
            {
                // The loop repeats only when a switch was requested during the insert and
                // something is still selected.
                do
                {
                    _switchRequested = false;
                    // The selection is read again each round, so after a switch the loop inserts
                    // whatever is selected now, not the entry clicked first.
                    MyLibraryEntry e = SafePick(pickSelected);
                    if (e == null) break;
                    // A false or throwing gate ends the loop before anything is inserted.
                    if (!SafeGate(gate)) break;
                    // _busyWith follows the entry actually being inserted, so a later click is
                    // compared against it; the abort request is then cleared so a request aimed at
                    // the previous entry cannot cancel this one.
                    _busyWith = e;
                    // 新的一轮开始：先清掉上一轮留下的中断请求
                    try { BlockInsertService.ClearAbort(); } catch { }
                    Say(status, InsertOne(e, svc, modelOnly, baseBottomCenter));
                }
                while (_switchRequested && SafePick(pickSelected) != null);
            }
            finally
            {
                // Runs even when something inside the loop throws, so IsBusy never stays stuck on
                // true.
                _busyWith = null;
                _switchRequested = false;
            }
            return true;
        }

        /// <summary>包一层门禁：出错当作「没通过」，绝不能把按钮处理器带死。</summary>
        private static bool SafeGate(Func<bool> gate)
        {
            if (gate == null) return true;
            try { return gate(); }
            catch { return false; }
        }

        private static MyLibraryEntry SafePick(Func<MyLibraryEntry> pick)
        {
            if (pick == null) return null;
            try { return pick(); }
            catch { return null; }
        }

        /// <summary>防 null 和界面已关闭的 action 套壳。</summary>
        private static void Say(Action<string> status, string msg)
        {
            if (status == null || msg == null) return;
            try { status(msg); }
            catch { /* 面板已经关了也好 */ }
        }
    }
}
