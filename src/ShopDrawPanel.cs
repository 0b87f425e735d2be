/*
 * Connects the shop-drawing session to a direction panel. A static constructor of CommandsDraw
 * subscribes Show to ProfilesExtracted, so each time that event is raised Show gathers the
 * directions and opens the window. Directions fills CommandsDraw's cached frame and profiles for
 * the selected solid when none are cached yet, then returns the profile keys. Each panel button
 * calls Choose, which stores the direction in CommandsDraw.PendingPlaceDir and only then queues
 * the placement command. Finish ends the session through CommandsDraw.EndSession.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Peltaren.Services;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Peltaren
{
    public partial class CommandsDraw
    {
        // PELTAREN_3D_DRAW 记下板件后弹出方向面板
        static CommandsDraw() { ProfilesExtracted += ShopDrawPanel.Show; }
    }

    /// <summary>
    /// 单板工程图的方向面板（逻辑；窗口是 ShopDrawWindow）：列出所选板件的各个方向，每个方向四种放法——
    /// 点哪个就记下方向（CommandsDraw.PendingPlaceDir）并发出对应的放置命令；「完成」结束会话。
    /// </summary>
    public static class ShopDrawPanel
    {
        /// <summary>放法：按钮文字与命令。</summary>
        public static readonly (string Text, string Command)[] Places =
        {
            ("投影放置", "PELTAREN_3D_PLACE"), ("FLATSHOT", "PELTAREN_FLATSHOT"), ("布局视图", "PELTAREN_VIEWBASE"), ("SOLPROF", "PELTAREN_SOLPROF"),
        };

        /// <summary>所选板件有投影数据的方向（上/下/前/后/左/右）；这块板还没提取就先提取。</summary>
        public static List<string> Directions()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            // Extraction runs only when nothing is cached, a session is active, a panel is
            // selected and a document is open; otherwise the existing cache is returned as it is.
            if (CommandsDraw.CachedProfiles == null && CommandsDraw.ShopDrawActive && !CommandsDraw.SelectedPanelId.IsNull && doc != null)
            {
                // A failure is written to the command line rather than thrown, so Show still goes
                // on to open the window, with an empty list if the profiles stayed null.
                try
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // If the id opens to anything other than a Solid3d, nothing is extracted
                        // and the cache stays null, giving an empty list.
                        if (tr.GetObject(CommandsDraw.SelectedPanelId, OpenMode.ForRead) is Solid3d sol)
                        {
                            // The frame is extracted and stored first, because the profile
                            // extraction takes it as an argument.
                            CommandsDraw.CachedFrame = ShopDrawing.ExtractFrame(sol);
                            CommandsDraw.CachedProfiles = ShopDrawing.ExtractSixProfiles(doc.Database, tr, doc.Editor, sol, CommandsDraw.CachedFrame);
                        }
                        tr.Commit();
                    }
                }
                catch (Exception ex) { doc.Editor.WriteMessage("\n提取投影失败: " + ex.Message); }
            }
            return CommandsDraw.CachedProfiles == null ? new List<string>() : CommandsDraw.CachedProfiles.Keys.ToList();
        }

        /// <summary>选定方向与放法：记下方向，发出放置命令。</summary>
        public static void Choose(string dir, string command)
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            // With no active document, no direction is recorded and no command is sent.
            if (doc == null) return;
            CommandsDraw.PendingPlaceDir = dir;
            // The trailing space acts as Enter, so the queued command starts by itself, and
            // PendingPlaceDir is already set when it does.
            doc.SendStringToExecute(command + " ", true, false, false);
        }

        /// <summary>「完成」：结束工程图会话。</summary>
        public static void Finish() => CommandsDraw.EndSession();

        internal static void Show()
        {
            List<string> dirs = Directions();
            try { ShowWindow(dirs); }
            catch (Exception ex) { AcApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n方向面板打不开（" + ex.Message + "）。"); }
        }

        /// <summary>
        /// Keeping this call in its own non-inlined method means ShopDrawWindow and the WPF types
        /// are loaded only when ShowWindow is compiled, inside Show's try, so a load failure is
        /// reported instead of escaping from Show.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ShowWindow(List<string> dirs) => ShopDrawWindow.Open(dirs);
    }
}
