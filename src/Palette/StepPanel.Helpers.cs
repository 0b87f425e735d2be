/*
 * Builds two small modal dialogs shown through AutoCAD's ShowModalWindow. HwDialog counts a step's
 * hardware items by kind, offers one checkbox per kind, and on OK turns the ticks into a list of
 * kinds to show, or null when the dialog ends any other way. DeleteConfirm shows text supplied by
 * the caller and reports true only when its delete button closed the window. Both read their
 * answer from fields that button handlers set before setting DialogResult.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace Peltaren.Palette {
    /// <summary>
    /// StepPanel 的辅助部分：五金小弹窗 / 删除确认。
    /// </summary>
    public partial class StepPanel : UserControl {
        // ═ 小弹窗 ═ 五金多选：勾上 = 显示，不勾 = 不显示；不点确定任何图都不会变。
        private sealed partial class HwDialog {
            /// <summary>
            /// One slot per kind, in the order of StepHardware.AllKeys; kinds past the third get no
            /// checkbox.
            /// </summary>
            private readonly CheckBox[] _cb = new CheckBox[3];
            private readonly bool[] _has = new bool[3];     // 这一步图上有没有这样的五金 —— 没有就灰掉
            private readonly Dictionary<string, int> _total = new Dictionary<string, int>();  // 这一步图上共有几件（不管现在显不显示）
            private readonly Dictionary<string, int> _shown = new Dictionary<string, int>();  // 其中几件现在是显示着的

            public static System.Collections.Generic.List<string> Ask(int no,
                System.Collections.Generic.List<Services.StepHardware.HwItem> items, int unknown) {
                HwDialog d = new HwDialog(no, items, unknown);
                // Any exception while showing counts as no answer.
                bool? ok; try { ok = Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d._w); }
                catch { ok = null; }
                // Only Accept sets DialogResult to true; cancel, closing from the title bar or a
                // failure returns null, meaning change nothing.
                return ok == true ? d._result : null;
            }

            private HwDialog(int no, System.Collections.Generic.List<Services.StepHardware.HwItem> items, int unknown) {
                _unknown = unknown;
                string[] kinds = Services.StepHardware.AllKeys;
                // Every known kind starts at zero, so later lookups by these keys always find an
                // entry, even for kinds with no items.
                foreach (string k in kinds) { _total[k] = 0; _shown[k] = 0; }
                // Items whose kind is not in AllKeys are not counted here; the separate unknown
                // count comes from the caller.
                if (items != null) foreach (Services.StepHardware.HwItem h in items) if (h != null && _total.ContainsKey(h.Kind)) {
                    _total[h.Kind]++;
                    if (h.Visible) _shown[h.Kind]++;
                }

                _w = new Window {
                    Title = "第 " + no + " 步 · 五  金", Width = 470, SizeToContent = SizeToContent.Height,
                    ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ShowInTaskbar = false, Background = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBg),
                    FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI, Arial")
                };
                StackPanel panel = new StackPanel { Margin = new Thickness(14, DragGapPx, 14, DragGapPx) };
                panel.Children.Add(new TextBlock { Text = "第 " + no + " 步 —— 显示哪几样五金。",
                    FontSize = 12.5, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
                    Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText) });
                panel.Children.Add(new TextBlock { Text = "三样本来就都画在这一步里（跟着板件一起转 / 翻 / 换序 / 删除），这里只决定哪几样看得见。勾回来立刻出来，不会重画成另一根。",
                    FontSize = 11, Margin = new Thickness(0, 4, 0, 8), TextWrapping = TextWrapping.Wrap,
                    Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim) });

                StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
                for (int i = 0; i < kinds.Length && i < _cb.Length; i++) {
                    string k = kinds[i];
                    // Example: a kind with 3 items, none shown, gets an enabled but unchecked box;
                    // a kind with no items gets a disabled, unchecked one.
                    _has[i] = _total[k] > 0;
                    // 初始态 = 这一样里有一件显示着就算显示：这一步曾被关掉过的，再点进来默认就是不显示
                    CheckBox cb = new CheckBox { Content = k + (_has[i] ? "" : "（图上没有）"),
                        FontSize = DragGapPx, Margin = new Thickness(0, 0, DragGapPx, 0),
                        IsChecked = _shown[k] > 0, IsEnabled = _has[i],
                        VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                        Foreground = LorvitorPaletteKit.Br(_has[i] ? "#E6EDF3" : "#9AA5B0") };
                    // Handlers are attached after IsChecked is set, so building the box raises no
                    // refresh.
                    cb.Checked += (s, e) => RefreshState();
                    cb.Unchecked += (s, e) => RefreshState();
                    _cb[i] = cb;
                    row.Children.Add(cb);
                }
                panel.Children.Add(row);
                _hint = new TextBlock { FontSize = 11, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap,
                    Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim) };
                panel.Children.Add(_hint);
                // Called by hand once because no check event fired during construction.
                RefreshState();

                StackPanel bar = new StackPanel { Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, DragGapPx, 0, 0) };
                bar.Children.Add(MakeBtn("全 显 示", 84, () => SetAll(true)));
                bar.Children.Add(MakeBtn("全 不 显 示", 96, () => SetAll(false)));
                bar.Children.Add(MakeBtn("取 消", 62, () => { try { _w.DialogResult = false; } catch { } }));
                bar.Children.Add(MakeBtn("确 定", 62, Accept));
                panel.Children.Add(bar);
                _w.Content = panel;
            }

            private void RefreshState() {
                if (_hint == null) return;
                // 汇总"这一步一共几件是显示着的" —— 让人清楚看见自己改的是一步还是一件。
                System.Collections.Generic.List<string> seg = new System.Collections.Generic.List<string>();
                // Kinds absent from the drawing are left out of the summary.
                for (int i = 0; i < _cb.Length; i++) if (_has[i]) {
                    string k = Services.StepHardware.AllKeys[i];
                    bool on = _cb[i] != null && _cb[i].IsChecked == true;
                    seg.Add(k + (on ? " 显示" : " 不显示") + "（" + _total[k] + " 件）");
                }
                string line = seg.Count == 0 ? "这一步图上没有五金件。" : "改完按「确 定」：" + string.Join("；", seg.ToArray()) + "。";
                if (_unknown > 0) line += "另有 " + _unknown + " 件是上一版画的、认不出是哪一样 —— 这次不会动它们。";
                _hint.Text = line;
            }

            private void SetAll(bool on) {
                // Disabled kinds stay as they are; the explicit refresh covers a click that
                // changes no box.
                for (int i = 0; i < _cb.Length; i++) if (_cb[i] != null && _has[i]) _cb[i].IsChecked = on;
                RefreshState();
            }

            private void Accept() {
                string[] kinds = Services.StepHardware.AllKeys;
                System.Collections.Generic.List<string> show = new System.Collections.Generic.List<string>();
                for (int i = 0; i < _cb.Length && i < kinds.Length; i++) if (_cb[i] != null && _cb[i].IsChecked == true) show.Add(kinds[i]);
                // 三样全显示 → 空（解除用户要求）；三样全不显示 → 写"无"；否则照实写要显示的那几样
                if (show.Count == kinds.Length) _result = new System.Collections.Generic.List<string>();
                else if (show.Count == 0) _result = new System.Collections.Generic.List<string>() { "无" };
                else _result = show;
                // Setting DialogResult closes the window and makes ShowModalWindow return true to
                // Ask.
                try { _w.DialogResult = true; } catch { }
            }
        }

        // ═ 删除确认 ═
        private sealed class DeleteConfirm {
            private Window _w;
            /// <summary>
            /// Set only in the delete handler, together with the true DialogResult.
            /// </summary>
            private bool _yes;

            public static bool Ask(string what, string body) {
                DeleteConfirm d = new DeleteConfirm(what, body);
                bool? ok; try { ok = Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d._w); }
                catch { ok = null; }
                return ok == true && d._yes;
            }

            private DeleteConfirm(string what, string body) {
                _w = new Window {
                    Title = "删除 " + what, Width = 430, SizeToContent = SizeToContent.Height,
                    ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ShowInTaskbar = false, Background = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexBg),
                    FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI, Arial")
                };
                StackPanel panel = new StackPanel { Margin = new Thickness(14, DragGapPx, 14, DragGapPx) };
                panel.Children.Add(new TextBlock { Text = body, FontSize = 12.5, LineHeight = 19,
                    TextWrapping = TextWrapping.Wrap, Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText) });
                StackPanel bar = new StackPanel { Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
                Button cancel = MakeBtn("取 消", 72, () => { try { _w.DialogResult = false; } catch { } });
                // Cancel is the default button, so pressing Enter cancels rather than deletes.
                cancel.IsDefault = true;
                bar.Children.Add(cancel);
                // The flag is raised before closing, so Ask sees it once ShowModalWindow returns.
                Button del = MakeBtn("删 除", 72, () => { _yes = true; try { _w.DialogResult = true; } catch { } });
                del.Margin = new Thickness(8, 0, 0, 0);
                bar.Children.Add(del);
                panel.Children.Add(bar);
                _w.Content = panel;
            }
        }
    }
}
