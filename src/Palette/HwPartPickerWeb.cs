/*
 * Shows a modal picker window that hosts an Hw3DTabHost in part-picking mode and turns the model
 * confirmed there into an HwPartLibrary.Part. When the tab raises PickConfirmed, the handler first
 * makes sure the model has a local file, downloading it on a worker thread behind a full-window
 * overlay if not. It then converts the model and checks its key, and only then stores Selected and
 * closes with OK. Escape closes with Cancel, and closing the form always tries to shut the tab
 * down.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Peltaren.Services;

namespace Peltaren.Palette
{
    public sealed class HwPartPickerWeb : Form
    {
        /// <summary>
        /// Starting client size and the smallest size the user can resize to, in pixels.
        /// </summary>
        private const int DefW = 1100, DefH = 760, MinW = 860, MinH = 600;

        private readonly Hw3DTabHost _tab;
        private readonly string _role;
        /// <summary>
        /// True while a download is running; OnPickConfirmed ignores further confirmations until
        /// SetPickBusy clears it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Created on first use and then hidden or shown again, never removed.
        /// </summary>
        private Label _busyLayer;

        /// <summary>
        /// Set only on the success path, right before the OK result is set.
        /// </summary>
        public HwPartLibrary.Part Selected { get; private set; }

        /// <summary>
        /// Returns null on cancel and on any exception, so a caller cannot tell a failed pick from
        /// a cancelled one; the using block disposes the form either way.
        /// </summary>
        public static HwPartLibrary.Part ShowFor(System.Windows.Window owner, string role, string currentKey)
        {
            try
            {
                using (var form = new HwPartPickerWeb(role, currentKey))
                {
                    return form.ShowDialog() == DialogResult.OK ? form.Selected : null;
                }
            }
            catch { return null; }
        }

        public HwPartPickerWeb(string role, string currentKey)
        {
            // A null role becomes empty, so the Length checks in the title and hint never throw.
            _role = role ?? "";
            Text = "从三维五金图库挑一款" + (_role.Length > 0 ? " · 挑给「" + _role + "」" : "");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(DefW, DefH);
            MinimumSize = new Size(MinW, MinH);
            BackColor = Color.FromArgb(33, 40, 48);
            Font = new Font("Microsoft YaHei UI", 9f);

            ShowInTaskbar = false;
            KeyPreview = true;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.FromArgb(33, 40, 48),
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Row 0 is a fixed 34-pixel hint bar and row 1 takes all remaining height for the 3D
            // tab.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var hint = new Label
            {
                Dock = DockStyle.Fill,
                Text = "从 三 维 五 金 图 库 挑 一 款"
                     + (_role.Length > 0 ? "　挑给「" + _role + "」" : "")
                     + "　　（模型会自动慢慢转，也可以按住鼠标拖着转）",
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 8, 0),
                BackColor = Color.FromArgb(22, 27, 34),
                ForeColor = Color.FromArgb(230, 237, 243),
                Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold)
            };
            layout.Controls.Add(hint, 0, 0);

            _tab = new Hw3DTabHost { Dock = DockStyle.Fill };
            _tab.PickPartMode = true;
            _tab.PickPartRole = _role;
            _tab.PickConfirmed += OnPickConfirmed;
            layout.Controls.Add(_tab, 0, 1);

            Controls.Add(layout);

            // The tab's own startup runs once the window is first displayed; any failure there is
            // swallowed so the dialog still opens.
            Shown += (s, e) =>
            {
                try { _tab.OnShown(); } catch { }
            };

            GC.KeepAlive(currentKey);
        }

        private void SetPickBusy(bool on, string text)
        {
            try
            {
                _busy = on;
                if (on)
                {
                    if (_busyLayer == null)
                    {
                        _busyLayer = new Label
                        {
                            Dock = DockStyle.Fill,
                            BackColor = Color.FromArgb(22, 27, 34),
                            ForeColor = Color.FromArgb(230, 237, 243),
                            Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold),
                            TextAlign = ContentAlignment.MiddleCenter,
                            Padding = new Padding(20)
                        };
                        // Added straight to the form, beside the layout; with Dock Fill and
                        // BringToFront it covers the whole client area.
                        Controls.Add(_busyLayer);
                    }
                    // An empty or null text falls back to a generic processing message.
                    _busyLayer.Text = string.IsNullOrEmpty(text) ? "正在处理…" : text;
                    _busyLayer.Visible = true;
                    _busyLayer.BringToFront();
                }
                else if (_busyLayer != null)
                {
                    _busyLayer.Visible = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// As an async void handler, it keeps everything inside one try so no exception can escape;
        /// the outer catch hides the overlay and shows the error.
        /// </summary>
        private async void OnPickConfirmed(Hw3DLibrary.Model m)
        {
            try
            {
                if (m == null) return;

                // Stops a second confirmation from starting a parallel download while the first is
                // still running.
                try { if (_busy) return; } catch { }

                string path = null;
                // An empty or failed lookup is treated the same as no local copy.
                try { path = Hw3DLibrary.LocalPathOf(m); } catch { }

                if (string.IsNullOrEmpty(path))
                {
                    SetPickBusy(true, "这一款还没下到本地，正在下载…\r\n下完会自动填上，不用再点。");
                    string err = "";
                    string got = null;
                    try
                    {
                        // The download runs on the thread pool so the window keeps painting. err
                        // and got are captured by the lambda and read only after the await, which
                        // resumes on the UI thread.
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            got = Hw3DLibrary.EnsureLocalDwg(m, out err);
                        });
                    }
                    catch (Exception ex) { err = ex.Message; got = null; }

                    // The overlay is cleared before either outcome is handled, so the failure
                    // message box is not hidden behind it.
                    SetPickBusy(false, null);

                    // Only success is checked here; the part is built from the model, not from the
                    // returned path.
                    if (string.IsNullOrEmpty(got))
                    {
                        MessageBox.Show(this,
                            "这一款没下下来，挑款没有完成。\r\n\r\n"
                            + "原因：" + (string.IsNullOrEmpty(err) ? "站点没给原因" : err) + "\r\n\r\n"
                            + "可以换一款，或者点左栏「刷 新」重拉一次清单再试。",
                            "下载失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                var part = Hw3DLibrary.ToPart(m);
                if (part == null)
                {
                    MessageBox.Show(this,
                        "这一款拿不到可以存下来的身份键（站上既没给文件名、也没填款编码）。\r\n\r\n"
                        + "挑款没有完成 —— 请到站点后台给这款补一个 dwg 文件名或款编码。",
                        "这一款存不下", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string key = HwPartLibrary.KeyOf(part);
                // For example, an empty key or a key such as "A|B" is rejected and the picker
                // stays open so another part can be chosen.
                if (string.IsNullOrEmpty(key) || key.IndexOf('|') >= 0)
                {
                    MessageBox.Show(this,
                        "这一款的身份键是「" + key + "」，" + (string.IsNullOrEmpty(key) ? "是空的" : "里面含竖线 |") + "，存不下。\r\n\r\n"
                        + "挑款没有完成 —— 把款的标题或文件名改一下再挑。",
                        "这一款存不下", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Selected must be assigned before the OK result, because ShowFor reads it once
                // ShowDialog returns.
                Selected = part;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                try { SetPickBusy(false, null); } catch { }
                try { MessageBox.Show(this, "挑款时出错：" + ex.Message, "挑款没有完成", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
            }
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                // Returning true marks Escape as handled so base processing does not act on it
                // too.
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The tab is shut down before the base close handling, and any error there is ignored
            // so closing still completes.
            try { if (_tab != null) _tab.Shutdown(); } catch { }
            base.OnFormClosed(e);
        }
    }
}
