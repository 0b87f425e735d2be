/*
 * Starts an interactive command by sending its name to the active document's command line, shared
 * by the "take block" and "pack selection" buttons. Send refuses when no drawing is open or
 * another command is running, then returns focus to the drawing view and reports progress through
 * the status callback.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Internal;

namespace Peltaren.Services
{
    /// <summary>
    /// 「取块 / 框选」这两个按钮的共用启动器：<br/>
    /// 按下就往命令行送一条命令，从图形区点选 / 框选 → 入库。<br/>
    /// 区别只有命令名和提示语。
    /// </summary>
    internal static class MyLibCmdLauncher
    {
        // 送进状态栏的提示：
        // • Take 是点选 / 框选图形区
        // • Pack 是「在图纸里框选一批图形，整批打包成图库里的一条」
        public const string TakeDoing = "本图取块：请在图形区点选 / 框选要放进图库的东西（回车确认，ESC 取消）。";
        public const string PackDoing = "本图框选：请在图形区框选一批图形，整批打包成图库里的一条（回车确认，ESC 取消）。";

        /// <summary>
        /// 启动一条以 <paramref name="cmdName"/> 命名的交互命令（SendStringToExecute 送命令名）。
        /// </summary>
        public static bool Send(string cmdName, string doing, Action<string> status)
        {
            if (string.IsNullOrEmpty(cmdName)) return false;

            // 万一启动时建库没成功
            try { MyLibrary.EnsureLoaded(); } catch { }

            Document doc = null;
            try { doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } catch { }
            if (doc == null)
            {
                Say(status, "需要先打开一张图纸（DWG）");
                return false;
            }

            // CAD 当前正在跑别的命令时，送进去的命令名会被塞进正在进行的命令 ——
            // 宁可明确报错也不乱送。
            bool busy = false;
            // If the busy check throws, it counts as not busy.
            try { busy = CommandsFrame.IsCmdActive(); } catch { }
            if (busy)
            {
                Say(status, "CAD 正在执行另一条命令 —— 先按 ESC 结束它，再点这个按钮。");
                return false;
            }

            // 焦点还回 CAD 图形区，点图 / 框图才顺手
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

            try
            {
                // The trailing space acts as Enter to run the command name; the first true
                // activates the document, and the last false keeps the command from being echoed.
                doc.SendStringToExecute(cmdName + " ", true /*activate*/, false, false);
                Say(status, doing);
                return true;
            }
            catch (Exception ex)
            {
                Say(status, "没能启动命令：" + ex.Message);
                return false;
            }
        }

        /// <summary>防 null 和界面已关闭的 action 套壳。</summary>
        private static void Say(Action<string> status, string msg)
        {
            // A null callback or null text is ignored, and exceptions from the callback are
            // swallowed, so a closed panel cannot break the caller.
            if (status == null || msg == null) return;
            try { status(msg); }
            catch { /* 面板已经关了也好 */ }
        }
    }
}
