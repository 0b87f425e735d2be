/*
 * Gives a WPF button one of three dark color schemes by kind. Primary gets a blue background with
 * white text, Tool a darker background with a 1-unit border, and any other kind the secondary
 * gray. All kinds share the secondary border color and a hand cursor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peltaren
{
/// <summary>对话框按钮统一配色（深色底），色值同 MyLibPackSkin。</summary>
public static class UiButton
{
    public static readonly Color SecondaryBg = Color.FromRgb(0x3A, 0x42, 0x50);
    public static readonly Color SecondaryFg = Color.FromRgb(0xE6, 0xED, 0xF3);

    public static void Skin(Button b, UiBtnKind kind)
    {
        if (b == null) return;
        Color bg = kind == UiBtnKind.Primary ? Color.FromRgb(0x3B, 0x82, 0xF6)
                 : kind == UiBtnKind.Tool ? Color.FromRgb(0x2C, 0x34, 0x40) : SecondaryBg;
        b.Background = new SolidColorBrush(bg);
        b.Foreground = kind == UiBtnKind.Primary ? Brushes.White : new SolidColorBrush(SecondaryFg);
        b.BorderBrush = new SolidColorBrush(SecondaryBg);
        // Only Tool buttons show a border; the others keep the border brush but at zero thickness.
        b.BorderThickness = new Thickness(kind == UiBtnKind.Tool ? 1 : 0);
        b.Cursor = System.Windows.Input.Cursors.Hand;
    }
}
}
