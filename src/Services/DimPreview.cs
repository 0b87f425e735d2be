/*
 * Debounces the live redraw of the last dimension group. Each Poke pushes the due time 400 ms
 * ahead and hooks the application Idle event only once. The first idle tick past the due time
 * unhooks the event and calls RunNow. RunNow locks the active document, asks
 * CommandsViewsFlat.RedrawDimsForPreview to redraw, and stores a timestamped result that is also
 * raised through StatusChanged.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren.Services
{
    /// <summary>
    /// 三视图设置面板的「标注实时预览」：改一处参数就 Poke，手指停下 400ms 后按新参数重画最后一组标注；
    /// 「立刻重画一次」走 RunNow。图上正跑着别的命令时本次让路。结果写进 LastStatus 并广播 StatusChanged。
    /// </summary>
    public static class DimPreview
    {
        public static string LastStatus = "";
        public static event Action<string> StatusChanged;

        const int DelayMs = 400;
        /// <summary>
        /// _due is overwritten by every Poke, so a quick run of changes ends in a single redraw.
        /// _hooked keeps the Idle handler subscribed at most once.
        /// </summary>
        static DateTime _due;
        static bool _hooked;

        /// <summary>参数变了：关了「实时预览标注」就什么都不做，否则（重新）计时 400ms，空闲时重画。</summary>
        public static void Poke()
        {
            // If the settings cannot be loaded, live preview is treated as switched off.
            try { if (!ViewsFlatSettings.Load().LivePreviewDim) return; } catch { return; }
            _due = DateTime.UtcNow.AddMilliseconds(DelayMs);
            if (_hooked) return;
            AcApp.Idle += OnIdle;
            _hooked = true;
        }

        static void OnIdle(object sender, EventArgs e)
        {
            if (DateTime.UtcNow < _due) return;
            // The handler unhooks before redrawing, so a Poke that arrives during the redraw sets
            // up a new wait.
            AcApp.Idle -= OnIdle;
            _hooked = false;
            RunNow();
        }

        /// <summary>现在就按当前参数重画一次（不看「实时预览标注」勾选）。</summary>
        public static void RunNow()
        {
            string s;
            try
            {
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) s = "没有打开的图纸 ⇒ 预览跳过";
                else if (Convert.ToInt32(AcApp.GetSystemVariable("CMDACTIVE")) != 0) s = "图上正在跑命令 ⇒ 本次预览让路（命令结束后再改一次参数即可）";
                else
                {
                    string detail;
                    bool ok;
                    using (doc.LockDocument())
                        ok = CommandsViewsFlat.RedrawDimsForPreview(doc, out detail);
                    s = (ok ? "✓ 已重画：" : "未重画：") + detail;
                }
            }
            catch (Exception ex) { s = "预览失败：" + ex.Message; }
            LastStatus = DateTime.Now.ToString("HH:mm:ss") + " " + s;
            // Exceptions thrown by subscribers are swallowed, so status reporting cannot break the
            // redraw path.
            try { StatusChanged?.Invoke(LastStatus); } catch { }
        }
    }
}
