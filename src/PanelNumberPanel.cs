/*
 * Shows a read-only list of assigned panel numbers that stays on top and keeps out of the way of
 * the host application's input. The static Current field tracks one instance: CloseCurrent clears
 * it before closing the window, and OnClosed clears it only if it still points to the closing
 * window. SetNumbers replaces the whole list, and when called from another thread it hands the
 * update to the window's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peltaren
{
    /// <summary>板件编号记录窗。
    /// 非模态、置顶、不抢焦点，实时列出已编编号清单。</summary>
    public class PanelNumberPanel : Window
    {
        /// <summary>
        /// Shared handle to the open window; CloseCurrent and OnClosed reset it to null.
        /// </summary>
        public static PanelNumberPanel Current;
        private readonly ItemsControl _list;

        public PanelNumberPanel()
        {
            Title = "板件编号记录";
            Width = 240;
            Height = 340;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            ShowActivated = false;      // 显示不抢 AutoCAD 的命令行焦点
            Focusable = false;
            // With hit testing off, the scroll viewer does not respond to the mouse either.
            IsHitTestVisible = false;   // 纯信息窗，不接收鼠标
            ShowInTaskbar = false;

            var root = new DockPanel();
            var title = new TextBlock
            {
                Text = "已编编号（实时更新）",
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(8, 8, 8, 4),
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(30, 36, 43))
            };
            _list = new ItemsControl { Margin = new Thickness(8, 0, 8, 8), Foreground = Brushes.White };
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list };
            DockPanel.SetDock(title, Dock.Top);
            root.Children.Add(title);
            root.Children.Add(scroll);
            root.Background = new SolidColorBrush(Color.FromRgb(30, 36, 43));
            Content = root;
        }

        /// <summary>关掉当前实例（若有）。</summary>
        public static void CloseCurrent()
        {
            try
            {
                if (Current != null)
                {
                    var w = Current;
                    // Current is cleared before Close, so OnClosed already finds it null, and the
                    // field never points to a window that is closing.
                    Current = null;
                    try { if (w.IsVisible) w.Close(); } catch { }
                }
            }
            catch { }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Clears the handle only if it still refers to this window, so a newer instance stored
            // in Current is not lost.
            if (Current == this) Current = null;
        }

        /// <summary>用新的编号清单替换显示内容（线程安全）。</summary>
        public void SetNumbers(IEnumerable<string> entries)
        {
            // entries is enumerated inside act, so after BeginInvoke it is read later on the UI
            // thread; a sequence changed in the meantime shows its later contents.
            Action act = () =>
            {
                _list.Items.Clear();
                foreach (var s in entries) _list.Items.Add(s);
            };
            if (_list.Dispatcher.CheckAccess()) act();
            else _list.Dispatcher.BeginInvoke(act);
        }
    }
}
