/*
 * Builds and shows the direction panel as a modeless WPF window, and uses the static _current
 * field to keep track of the one that is live. Open clears _current, closes any previous window
 * and then shows a new one. Each direction row holds one button per entry of ShopDrawPanel.Places,
 * wired to ShopDrawPanel.Choose with that row's direction. Closing the current window, by the done
 * button or otherwise, calls ShopDrawPanel.Finish, but a window closed because it was replaced
 * does not.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Peltaren
{
    /// <summary>单板工程图的方向面板：每个方向一行、四种放法，底部「完成」；非模态、置顶。关掉 = 完成。</summary>
    public class ShopDrawWindow : Window
    {
        /// <summary>
        /// This is the window whose closing ends the session. It is null when no window is open and
        /// while Open is replacing one.
        /// </summary>
        static ShopDrawWindow _current;

        public static void Open(List<string> dirs)
        {
            // The old window is let go first, so closing it does not end the session just started.
            ShopDrawWindow old = _current;
            _current = null;
            // Errors raised while closing the old window are swallowed, so the new window still
            // opens.
            if (old != null) { try { old.Close(); } catch { } }
            _current = new ShopDrawWindow(dirs);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_current);
        }

        ShopDrawWindow(List<string> dirs)
        {
            Title = "工程图 · 选方向";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowInTaskbar = false;
            var root = new StackPanel { Margin = new Thickness(8) };
            // An empty list gives a message in place of the rows, but the done button is still
            // added.
            if (dirs.Count == 0) root.Children.Add(new TextBlock { Text = "没有可用的投影方向，请重新选择板件。" });
            foreach (string dir in dirs)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                row.Children.Add(new TextBlock { Text = dir, Width = 28, VerticalAlignment = VerticalAlignment.Center });
                foreach (var p in ShopDrawPanel.Places)
                {
                    var b = new Button { Content = p.Text, Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(6, 2, 6, 2) };
                    // The command is copied into a local so that each handler keeps its own value.
                    // The foreach variable dir is captured per iteration, so every button passes
                    // its own row's direction.
                    string cmd = p.Command;
                    b.Click += (s, e) => ShopDrawPanel.Choose(dir, cmd);
                    row.Children.Add(b);
                }
                root.Children.Add(row);
            }
            var done = new Button { Content = "完成", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(6, 2, 6, 2) };
            // This button only closes the window. The session ends in OnClosed, so closing through
            // the title bar has the same effect.
            done.Click += (s, e) => Close();
            root.Children.Add(done);
            Content = root;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Comparing against _current tells a real close, which clears the field and runs
            // Finish, apart from a replacement in Open, where _current is already null or the new
            // window.
            if (_current == this) { _current = null; ShopDrawPanel.Finish(); }
        }
    }
}
