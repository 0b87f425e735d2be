/*
 * Builds a borderless, topmost popup menu with a dim title and two clickable rows, each carrying
 * its command string in Tag. Clicking a row closes the window first, then passes that row's
 * command to the callback given at construction. The menu also closes on Escape or when it loses
 * activation. A deactivation close only happens after the window has been activated at least once,
 * which OnActivated records in a flag. Exceptions from closing and from the callback are swallowed
 * inside each handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Peltaren.Palette;

/// <summary>
/// 「板件定义」菜单：点选一项后关闭菜单，并把对应命令交给回调分发。
/// 失去焦点或按 Esc 时自动关闭。
/// </summary>
class BoardDefineMenuWindow : Window
{
    private readonly Action<string> _onPick;
    /// <summary>
    /// Set on first activation, so OnDeactivated ignores any deactivation that arrives before the
    /// menu ever had focus instead of closing it as it appears.
    /// </summary>
    private bool _activatedOnce;

    // 与板件圆按钮菜单同一套配色
    private static readonly Color ColBg       = Color.FromRgb(0x16, 0x1B, 0x22);
    private static readonly Color ColBorder   = Color.FromRgb(0x3A, 0x42, 0x50);
    private static readonly Color ColText     = Color.FromRgb(0xE6, 0xED, 0xF3);
    private static readonly Color ColDim      = Color.FromRgb(0x8B, 0x94, 0xA1);
    private static readonly Color ColHoverBg  = Color.FromRgb(0x1F, 0x29, 0x33);
    private static readonly Color ColAccent   = Color.FromRgb(0x2D, 0xD4, 0xBF);

    /// <summary>
    /// Returns a new brush on every call, so no two elements share a brush instance.
    /// </summary>
    private static SolidColorBrush Br(Color c) => new(c);

    public BoardDefineMenuWindow(Action<string> onPick)
    {
        _onPick = onPick;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        // Manual placement: the window opens at whatever Left and Top hold rather than centering
        // itself.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Topmost = true;
        ShowActivated = true;
        Background = Br(ColBg);

        var stack = new StackPanel { Margin = new Thickness(1) };
        stack.Children.Add(new TextBlock
        {
            Text = "板 件 定 义",
            FontSize = 11,
            Margin = new Thickness(12, 7, 12, 4),
            Foreground = Br(ColDim),
        });
        stack.Children.Add(MakeItem("定义板件", "LORVITOR_BOARD_DEFINE D "));
        stack.Children.Add(MakeItem("编辑已定义板件", "LORVITOR_BOARD_DEFINE E "));

        var border = new Border
        {
            BorderBrush = Br(ColBorder),
            BorderThickness = new Thickness(1),
            Child = stack,
        };
        Content = border;

        // Esc 只收菜单
        PreviewKeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape)
            {
                // Marking the key handled stops the tunnelling event from going on to the menu's
                // own elements.
                e.Handled = true;
                try { Close(); } catch { }
            }
        };
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        _activatedOnce = true;
    }

    private Border MakeItem(string text, string cmd)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Br(ColText),
        };
        // The command travels in Tag and is read back by the click handler.
        var item = new Border
        {
            Tag = cmd,
            MinWidth = 180,
            Height = 30,
            Padding = new Thickness(12, 0, 12, 0),
            Background = Br(ColBg),
            Cursor = Cursors.Hand,
            Child = label,
            ToolTip = "扫描整图已定义过的板件，按编号还原成表格；编号一律保留不重排，改完点「确定并写入」",
        };
        item.MouseEnter += (s, e) =>
        {
            try
            {
                item.Background = Br(ColHoverBg);
                label.Foreground = Br(ColAccent);
            }
            catch { }
        };
        item.MouseLeave += (s, e) =>
        {
            try
            {
                item.Background = Br(ColBg);
                label.Foreground = Br(ColText);
            }
            catch { }
        };
        item.MouseLeftButtonUp += (s, e) =>
        {
            try
            {
                var c = item.Tag as string;
                // Closing comes before the callback, so the menu is gone by the time the command
                // is dispatched.
                try { Close(); } catch { }
                try { _onPick?.Invoke(c); } catch { }
            }
            catch { }
        };
        return item;
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        // Without this guard, an early deactivation would close the menu before the user could
        // pick anything.
        if (!_activatedOnce) return;
        try { Close(); } catch { }
    }
}
