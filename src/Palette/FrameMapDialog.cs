/*
 * Lets the user pick one title-block field at a time and hands it to CommandsFrame for placement.
 * StartFromPanel resolves the active document and calls AskOnce. AskOnce counts the field marks
 * already in model space, then shows the window with Application.ShowModalWindow. Each field
 * button records its key in WantsField and closes with true; the close button closes with false.
 * Failures at each step are reported through the caller's talk callback instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Peltaren.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren.Palette
{
    /// <summary>
    /// 图框映射（模态小窗）：字段目录里每一项一个按钮，点哪个就回去在图上放它的占位文字；
    /// 放完 CommandsFrame 会再开本窗（AskOnce），直到用户关窗。
    /// </summary>
    public class FrameMapDialog : Window
    {
        /// <summary>用户点的字段键；关窗 = 空。</summary>
        public string WantsField = "";

        private static readonly Color Bg = Color.FromRgb(0x21, 0x28, 0x30);
        private static readonly Color Fg = Color.FromRgb(0xe6, 0xed, 0xf3);
        private static readonly Color Dim = Color.FromRgb(0x9a, 0xa5, 0xb0);

        /// <summary>面板入口：开一次窗，点了字段就交给 CommandsFrame 去放（放完它会再开窗）。</summary>
        public static void StartFromPanel(Action<string> talk)
        {
            Document doc;
            // Reading MdiActiveDocument is wrapped because an exception here should become a
            // message rather than escape to the panel.
            try { doc = Application.DocumentManager.MdiActiveDocument; }
            catch (Exception ex) { Talk(talk, "[图框映射] 打不开：" + ex.Message); return; }
            if (doc == null) { Talk(talk, "需要先打开一张图纸（DWG）"); return; }
            string key = AskOnce(doc.Database, talk);
            // An empty key means the window was closed or failed to open, so nothing is queued.
            if (string.IsNullOrEmpty(key)) { Talk(talk, "[图框映射] 已关闭，没放点。"); return; }
            // The placement hint is shown only when PlaceOrQueue returns true.
            if (CommandsFrame.PlaceOrQueue(key, "map"))
                Talk(talk, "[图框映射] 在图上点位置放「" + FrameFields.Placeholder(key) + "」，回车结束（放完会回到映射窗）。");
        }

        /// <summary>开一次窗，返回用户点的字段键；关窗 / 出错返回空串。</summary>
        public static string AskOnce(Database db, Action<string> talk)
        {
            try
            {
                var dlg = new FrameMapDialog(CountMarks(db));
                // Only a true dialog result yields the key. Closing through the title bar or the
                // close button gives false or null, which maps to "".
                return Application.ShowModalWindow(dlg) == true ? dlg.WantsField ?? "" : "";
            }
            catch (Exception ex) { Talk(talk, "[图框映射] 窗口打不开：" + ex.Message); return ""; }
        }

        private static Dictionary<string, int> CountMarks(Database db)
        {
            try
            {
                // Marks are scanned inside a read transaction that is committed before the counts
                // are returned.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var by = FrameFieldMark.CountByKey(FrameFieldMark.ScanModelSpace(db, tr));
                    tr.Commit();
                    return by;
                }
            }
            catch { return new Dictionary<string, int>(); }
        }

        /// <summary>
        /// This tolerates a null callback and swallows exceptions the callback throws, so reporting
        /// can never break the caller.
        /// </summary>
        private static void Talk(Action<string> talk, string msg) { try { talk?.Invoke(msg); } catch { } }

        public FrameMapDialog(Dictionary<string, int> placed)
        {
            // A null map is treated as "nothing placed yet".
            placed = placed ?? new Dictionary<string, int>();
            Title = "图框映射";
            Width = 560; SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Bg);
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = "点一个字段 → 在图上点位置放它的占位文字（" + FrameFields.Summary() + "）。把占位挪进你图框标题栏的格子里，"
                     + "连图框一起存成模板；出图时自动填真实内容。括号里是图上已放的个数。",
                Foreground = new SolidColorBrush(Dim), FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
            });
            // A heading and a new WrapPanel are added whenever a field's Group differs from the
            // previous field's. Fields of one group therefore share a heading only if they are
            // contiguous in FrameFields.All.
            string group = null;
            WrapPanel row = null;
            foreach (FrameField f in FrameFields.All)
            {
                if (f.Group != group)
                {
                    group = f.Group;
                    panel.Children.Add(new TextBlock { Text = "── " + group + " ──", Foreground = new SolidColorBrush(Fg), Margin = new Thickness(0, 6, 0, 4) });
                    row = new WrapPanel();
                    panel.Children.Add(row);
                }
                int n;
                // For keys absent from the map, TryGetValue leaves n at 0. A field placed 3 times
                // shows as its label followed by "（3）", and an unplaced one shows the bare label.
                placed.TryGetValue(f.Key, out n);
                var b = new Button
                {
                    Content = f.Label + (n > 0 ? "（" + n.ToString(CultureInfo.InvariantCulture) + "）" : ""),
                    MinWidth = 96, Height = 28, Margin = new Thickness(0, 0, 6, 6), ToolTip = FrameFields.Placeholder(f.Key) + "　" + f.Why,
                };
                // The Tool skin marks fields that already have marks on the drawing, and the
                // Secondary skin marks the rest.
                UiButton.Skin(b, n > 0 ? UiBtnKind.Tool : UiBtnKind.Secondary);
                // Each button's handler captures its own copy of the key.
                string key = f.Key;
                b.Click += (s, e) => { WantsField = key; DialogResult = true; };
                row.Children.Add(b);
            }
            var close = new Button { Content = "关 闭", Width = 80, Height = 30, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            UiButton.Skin(close, UiBtnKind.Secondary);
            close.Click += (s, e) => DialogResult = false;
            panel.Children.Add(close);
            Content = panel;
        }
    }
}
