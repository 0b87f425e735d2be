/*
 * Shows a modal prompt telling the user the software is not activated and offering a login or a
 * close button. The window is built in code, sized to its content and run with ShowDialog. onLogin
 * is invoked only after the window closes with a true result, which only the login button sets.
 * Every failure is swallowed, so callers get no error back.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Peltaren.Services
{
    internal static class NotActivatedDialog
    {
        internal static void Show(Window owner, Action onLogin)
        {
            try
            {
                // IsDefault lets Enter trigger login, and the close button's IsCancel lets Escape
                // close the window.
                var loginBtn = new Button
                {
                    Content = "登录",
                    MinWidth = 96,
                    Height = 30,
                    Margin = new Thickness(0, 0, 8, 0),
                    IsDefault = true,
                };
                var closeBtn = new Button
                {
                    Content = "关闭",
                    MinWidth = 96,
                    Height = 30,
                    IsCancel = true,
                };

                var btnRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                btnRow.Children.Add(loginBtn);
                btnRow.Children.Add(closeBtn);

                var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
                panel.Children.Add(new TextBlock
                {
                    Text = "尚未激活，请登录蓝鲸软件官网注册的账号密码。",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    MaxWidth = 380,
                    Margin = new Thickness(0, 0, 0, 16),
                });
                panel.Children.Add(btnRow);

                // Centering on the owner is used only when the owner exists and is loaded;
                // otherwise the window centers on the screen.
                var win = new Window
                {
                    Title = "尚未激活",
                    Content = panel,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = (owner != null && owner.IsLoaded)
                        ? WindowStartupLocation.CenterOwner
                        : WindowStartupLocation.CenterScreen,
                    ShowInTaskbar = false,
                };
                if (owner != null && owner.IsLoaded)
                {
                    // If assigning Owner throws, the window is still shown, just without an owner.
                    try { win.Owner = owner; } catch { }
                }

                // Setting DialogResult closes the modal window, so ShowDialog returns.
                loginBtn.Click += (s, e) => { try { win.DialogResult = true; } catch { } };
                closeBtn.Click += (s, e) => { try { win.DialogResult = false; } catch { } };

                win.ShowDialog();

                if (win.DialogResult == true)
                {
                    // The callback runs after the dialog has closed, and any exception it throws
                    // is ignored.
                    try { if (onLogin != null) onLogin(); } catch { }
                }
            }
            catch { }
        }
    }
}
