/*
 * Opens a resizable WinForms window that hosts an `Hw3DWebHost` for the zoom page of the given id
 * and sends it the models JSON once, at construction. The window closes on Escape or on a
 * "zoomwinclose" message from the page. Its size is read from `PreferencesService.Current` when it
 * opens and written back on close, but only when both sides meet the minimums. If the host reports
 * failure, a label is laid over it showing the reason. Every preference access sits in a
 * catch-all, so a failure there falls back to the defaults.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Peltaren.Services;

namespace Peltaren.Palette
{
    /// <summary>
    /// 三维五金面板里「放大预览」开的独立窗口：里头再放一份三维五金页面，放大看。
    /// 打开那一刻把当前的底稿转交过去。
    /// Esc 或页面发来「zoomwinclose」就关窗。
    /// 窗口大小记得住：关窗时记在设置文件里，下次开时照原大小摆出来。
    /// </summary>
    public sealed class Hw3DZoomWindow : Form
    {
        public const int DefW = 1000;   // 第一次开时的窗口大小（以后记住上次打开的那大小）
        public const int DefH = 720;
        public const int MinW = 760;    // 再小就挤得没法摆东西了
        public const int MinH = 560;

        private readonly Hw3DWebHost _web;
        private Label _fallback;

        public Hw3DZoomWindow(int id, string modelsJson, string title)
        {
            // 窗口大小：上次关的时候量的大小，没有（没量过）就用默认
            int w = DefW, h = DefH;
            try
            {
                var p = PreferencesService.Current;
                if (p != null)
                {
                    // Each side is checked separately, so a stored 700×800 opens as 1000×800; a
                    // never-saved zero width likewise falls back.
                    if (p.Hw3DZoomW >= MinW) w = p.Hw3DZoomW;
                    if (p.Hw3DZoomH >= MinH) h = p.Hw3DZoomH;
                }
            }
            catch { }

            Text = string.IsNullOrEmpty(title) ? "三维五金 · 放大预览" : "三维五金 · " + title;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;   // 可以拉大 / 往全屏放（它就是来放大的）
            MinimumSize = new Size(MinW, MinH);
            Size = new Size(w, h);
            BackColor = Color.FromArgb(0x21, 0x28, 0x30);
            ShowIcon = true;
            KeyPreview = true;   // 点到窗口的按键先过来一份 —— Esc 没落在网页里照样认得关

            _web = new Hw3DWebHost { Dock = DockStyle.Fill };
            Controls.Add(_web);
            _web.MessageFromPage += OnPageMessage;
            _web.Failed += OnWebFailed;

            // The JSON below is sent right after navigation starts; a null or empty string sends
            // nothing, and a throw is swallowed.
            _web.NavigateZoom(id);

            // 把当前这份底稿马上转交过去
            try { if (!string.IsNullOrEmpty(modelsJson)) _web.SendToPage(modelsJson); }
            catch { }
        }

        // 页面发来「zoomwinclose」就把这个窗口关掉（跟 Esc 一样）
        private void OnPageMessage(Hw3DWebHost.PageMessage pm)
        {
            try
            {
                if (pm == null) return;
                if (pm.Type == "zoomwinclose")
                {
                    // `BeginInvoke` defers `Close` until this handler has returned; if it throws
                    // because no window handle exists yet, `Close` is called directly.
                    try { BeginInvoke(new Action(Close)); } catch { Close(); }
                }
            }
            catch { }
        }

        private void OnWebFailed(string why)
        {
            try
            {
                // The label is created on the first failure only, and later failures just replace
                // its text.
                if (_fallback == null)
                {
                    _fallback = new Label
                    {
                        Dock = DockStyle.Fill,
                        BackColor = Color.FromArgb(0x21, 0x28, 0x30),
                        ForeColor = Color.FromArgb(0xE6, 0xED, 0xF3),
                        Font = new Font("Microsoft YaHei UI", 9f),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Padding = new Padding(16)
                    };
                    Controls.Add(_fallback);
                }
                _fallback.Text = "放大预览现在用不了\r\n\r\n" + why + "\r\n\r\n右边面板「三 维 五 金」那一页上有完整说明。";
                _fallback.Visible = true;
                // Both controls are Fill-docked, so `BringToFront` is what puts the label over the
                // web host.
                _fallback.BringToFront();
            }
            catch { }
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Returning true marks Escape as handled so it goes no further.
            if (keyData == Keys.Escape) { Close(); return true; }   // Esc = 关
            return base.ProcessDialogKey(keyData);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // 量一下最后那大小记到设置文件（最大化 / 最小化时取还原后的大小）
            try
            {
                var p = PreferencesService.Current;
                if (p != null)
                {
                    // When maximized or minimized, `Bounds` reflects that state, so
                    // `RestoreBounds` is used; a maximized window saves its pre-maximize size.
                    var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                    // The same minimums as the constructor's check, so a saved size is always one
                    // the constructor will accept.
                    if (b.Width >= MinW && b.Height >= MinH)
                    {
                        p.Hw3DZoomW = b.Width;
                        p.Hw3DZoomH = b.Height;
                        PreferencesService.Save();
                    }
                }
            }
            catch { }
            // The host is shut down after the size is saved, and before the base call raises
            // `FormClosed`.
            try { if (_web != null) _web.Shutdown(); } catch { }
            base.OnFormClosed(e);
        }
    }
}
