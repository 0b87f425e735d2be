/*
 * Code-behind for the palette panel's quick-parameter controls, presets, button font scaling and
 * command buttons. Typing in a parameter box restarts a 200 ms debounce timer whose tick parses
 * the text and updates shared static state (PaletteView, LetterAssignments, the insert service)
 * and the ghost preview without rewriting the box. Enter or focus loss commits instead: it
 * normalizes the box text, pushes the value to the service or drawing, and saves last-used
 * preferences. Text written by the code goes through SetBoxText, whose _echoGuard flag keeps those
 * writes from restarting the timers. Command buttons first pass GatePassed (activation, expiry,
 * feature key in Tag), then queue a command string or delegate to PaletteHost.View.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Peltaren.Services;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

namespace Peltaren.Palette
{
    public partial class FunctionPanel : UserControl
    {
        // ---------------- 按钮字体放大缩小 ----------------
        private double _fontScale = 1.0;
        /// <summary>
        /// Unscaled font size of each Control or TextBlock, recorded the first time it is scaled.
        /// Every later pass multiplies from this base, so sizes do not compound: base 12 at scale
        /// 1.3 always gives 15.6, never 12 → 15.6 → 20.3.
        /// </summary>
        private readonly Dictionary<DependencyObject, double> _baseFontSizes = new Dictionary<DependencyObject, double>();

        private void BtnFontSizeDown_Click(object sender, RoutedEventArgs e)
        {
            // Rounding to one decimal keeps repeated 0.1 steps on exact tenths (1.0 → 0.9 → 0.8).
            // The floor 0.7 matches the clamp applied in the constructor.
            _fontScale = Math.Max(0.7, Math.Round(_fontScale - 0.1, 1));
            ApplyFontScale();
            SaveFontScale();
        }

        private void BtnFontSizeUp_Click(object sender, RoutedEventArgs e)
        {
            // Upper bound 1.8, the same ceiling the constructor enforces when it loads the saved
            // value.
            _fontScale = Math.Min(1.8, Math.Round(_fontScale + 0.1, 1));
            ApplyFontScale();
            SaveFontScale();
        }

        /// <summary>
        /// Walks the whole visual tree depth-first, children before the parent, and resizes every
        /// Control and every TextBlock from its stored base. An element whose size is not positive
        /// gets a base of 12. Only elements that exist in the tree at call time are affected, which
        /// is why this also runs on Loaded. Any exception ends the pass silently, so part of the
        /// tree may be left at the old scale.
        /// </summary>
        private void ApplyFontScale()
        {
            void Visit(DependencyObject d)
            {
                int childCount = VisualTreeHelper.GetChildrenCount(d);
                for (int i = 0; i < childCount; i++) Visit(VisualTreeHelper.GetChild(d, i));
                // TextBlock does not derive from Control, so each element matches at most one of
                // the two branches.
                var c = d as Control;
                if (c != null)
                {
                    if (!_baseFontSizes.ContainsKey(c)) _baseFontSizes[c] = c.FontSize > 0 ? c.FontSize : 12;
                    c.FontSize = Math.Round(_baseFontSizes[c] * _fontScale, 1);
                }
                else if (d is TextBlock tb)
                {
                    if (!_baseFontSizes.ContainsKey(tb)) _baseFontSizes[tb] = tb.FontSize > 0 ? tb.FontSize : 12;
                    tb.FontSize = Math.Round(_baseFontSizes[tb] * _fontScale, 1);
                }
            }
            try
            {
                Visit(this);
                // The label shows the scale as a percentage, e.g. 1.3 → Math.Round(130) → "130%".
                if (FontScaleText != null) FontScaleText.Text = (Math.Round(_fontScale * 100) + "%");
            }
            catch { }
        }

        private void SaveFontScale()
        {
            try
            {
                // A write failure is swallowed so a preference error cannot interrupt the click
                // handler. The in-memory scale stays applied either way.
                PreferencesService.Current.ButtonFontScale = _fontScale;
                PreferencesService.Save();
            }
            catch { }
        }

        // ---------------- UI → 参数（带回显防循环）----------------
        private bool _echoGuard;

        /// <summary>仅在文本真正变化时写回；写回期间 _echoGuard 屏蔽 TextChanged，防止回显循环。</summary>
        private void SetBoxText(TextBox box, string text)
        {
            // A null box or null text is a no-op.
            if (box == null || text == null) return;
            if (box.Text == text) return;          // 值不变：不触发 TextChanged
            // Assigning Text raises TextChanged synchronously, so the guard only needs to cover
            // the assignment itself. The finally clears it even if a handler throws.
            _echoGuard = true;
            try { box.Text = text; }
            finally { _echoGuard = false; }
        }

        /// <summary>
        /// One debounce timer per quick-parameter box. Each keystroke restarts it, so the box is
        /// read only after 200 ms without typing.
        /// </summary>
        private readonly DispatcherTimer _ltScaleTimer
            = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        private readonly DispatcherTimer _scaleTimer
            = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        private readonly DispatcherTimer _labelSizeTimer
            = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        private readonly DispatcherTimer _leaderLenTimer
            = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };

        /// <summary>
        /// Each tick stops its own timer so it fires once per pause. It then reads with commit:
        /// false: a valid value updates live state and the preview, but the box is not reformatted
        /// and nothing is saved, so the user's partial typing stays untouched.
        /// </summary>
        private void InitDebounceTimers()
        {
            _ltScaleTimer.Tick += (s, e) => { _ltScaleTimer.Stop(); ApplyLtScaleFromBox(commit: false); };
            _scaleTimer.Tick += (s, e) => { _scaleTimer.Stop(); ReadScaleFromBox(commit: false); };
            _labelSizeTimer.Tick += (s, e) => { _labelSizeTimer.Stop(); ReadLabelSizeFromBox(commit: false); };
            _leaderLenTimer.Tick += (s, e) => { _leaderLenTimer.Stop(); ReadLeaderLenFromBox(commit: false); };
        }

        private void LtScaleBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_echoGuard) return;               // 程序写回的文本不再防抖处理
            // Stop followed by Start restarts the full 200 ms interval rather than letting an
            // earlier countdown finish.
            _ltScaleTimer.Stop();
            _ltScaleTimer.Start();
        }
        private void ScaleBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_echoGuard) return;
            _scaleTimer.Stop();
            _scaleTimer.Start();
        }
        private void LabelSizeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_echoGuard) return;
            _labelSizeTimer.Stop();
            _labelSizeTimer.Start();
        }
        //    放置图块进行中拒绝改引线参数，只给状态提示，不触发重算。
        private bool RejectIfDragging()
        {
            // Returns true when the caller must abort. While a block placement drag is active,
            // leader length changes are refused and only a status hint is shown.
            if (!Services.BlockInsertService.InDrag) return false;
            ActionStatus.Text = "正在放置图块：先按 ESC 结束这一次，再改引线长度/角度";
            return true;
        }

        // ---------------- 引线长度（LeaderLen×k）----------------
        private void LeaderLenDown_Click(object sender, RoutedEventArgs e)
        {
            if (RejectIfDragging()) return;                  // 放置中暂停改
            // Step down by 0.1 with a floor of 1, rounded to two decimals. For example, 1.05 →
            // 0.95 → clamped to 1.
            PaletteView.LeaderLenK = Math.Max(1, Math.Round(PaletteView.LeaderLenK - 0.1, 2));
            UpdateLeaderLenDisplay();
            CommitLeaderLen();
        }
        private void LeaderLenUp_Click(object sender, RoutedEventArgs e)
        {
            if (RejectIfDragging()) return;
            // Upper bound 5000, the same range ReadLeaderLenFromBox accepts from typed text.
            PaletteView.LeaderLenK = Math.Min(5000, Math.Round(PaletteView.LeaderLenK + 0.1, 2));
            UpdateLeaderLenDisplay();
            CommitLeaderLen();
        }
        private void LeaderLenBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_echoGuard) return;
            _leaderLenTimer.Stop();
            _leaderLenTimer.Start();
        }
        private void LeaderLenBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ReadLeaderLenFromBox();
                // Focus goes back to the drawing after the value is committed. A focus failure is
                // ignored so it cannot undo the commit.
                try { Utils.SetFocusToDwgView(); } catch { }
            }
        }
        private void LeaderLenBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ReadLeaderLenFromBox();
        }
        /// <summary>
        /// Parses with the invariant culture, so "2.5" reads the same under any system locale, and
        /// accepts only 1 to 5000. Unparseable or out-of-range text leaves LeaderLenK unchanged. On
        /// commit the box is then rewritten from that unchanged value, so typing "0" reverts to the
        /// previous number.
        /// </summary>
        private void ReadLeaderLenFromBox(bool commit = true)
        {
            if (LeaderLenBox == null) return;
            if (RejectIfDragging())
            {
                UpdateLeaderLenDisplay();   // 放置中把框内容拉回服务内存里的值
                return;
            }
            bool ok = double.TryParse(LeaderLenBox.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double len)
                      && len >= 1 && len <= 5000;
            if (ok) PaletteView.LeaderLenK = len;

            // Debounce path: only the preview is refreshed. Nothing is pushed to the insert
            // service or saved until a commit.
            if (!commit)
            {
                if (ok)
                {
                    try { PaletteView.RefreshGhostPreview(); } catch { }
                }
                return;
            }

			// Commit path: rewriting with "0.##" normalizes the text, e.g. "12.50" → "12.5".
			UpdateLeaderLenDisplay();
            CommitLeaderLen();
        }
        private void UpdateLeaderLenDisplay()
        {
            if (LeaderLenBox == null) return;
            SetBoxText(LeaderLenBox, PaletteView.LeaderLenK.ToString("0.##"));
        }
        /// <summary>
        /// Pushes the leader settings into the insert service, saves last-used values, and reports
        /// both the multiplier and the effective length K × insert scale. Scale 1 is used when
        /// there is no service, so K 100 at scale 0.5 reports 50.
        /// </summary>
        private void CommitLeaderLen()
        {
            PaletteView.ApplyLeaderPrefsToService();
            SaveQuickPreferences();
            ActionStatus.Text = $"引线长度：{PaletteView.LeaderLenK:0.##}×比例（固定引线模式下实际长 {PaletteView.LeaderLenK * (PaletteView.InsertService?.Scale ?? 1.0):0.##}）";
        }

        // ---------------- 引线角度 ----------------
        private void BtnLeaderAngle_Click(object sender, RoutedEventArgs e)
        {
            PaletteView.OpenLeaderAngleDialog();
        }

        // ---------------- 快捷参数：线型比例/字号/比例 ----------------
        private void InitializeQuickAdjust()
        {
            try
            {
                var p = PreferencesService.Current.LastUsed;
                SetBoxText(ScaleBox, p.Scale.ToString("0.##"));
                SetBoxText(LabelSizeBox, LetterAssignments.LabelHeight.ToString("0.##"));
                SetBoxText(LtScaleBox, PaletteView.LtScaleValue.ToString("0.00"));
                SetBoxText(LeaderLenBox, PaletteView.LeaderLenK.ToString("0.##"));
                RefreshPresetList();
            }
            catch { }
        }

        private void LtScaleDown_Click(object sender, RoutedEventArgs e)
        {
            // Line-type scale range is 0.5 to 20, stepped by 0.1 and rounded to two decimals.
            PaletteView.LtScaleValue = Math.Max(0.5, Math.Round(PaletteView.LtScaleValue - 0.1, 2));
            UpdateLtScale();
        }

        private void LtScaleUp_Click(object sender, RoutedEventArgs e)
        {
            PaletteView.LtScaleValue = Math.Min(20, Math.Round(PaletteView.LtScaleValue + 0.1, 2));
            UpdateLtScale();
        }

        private void LtScaleBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ApplyLtScaleFromBox();
                try { Utils.SetFocusToDwgView(); } catch { }
            }
        }

        private void LtScaleBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyLtScaleFromBox();
        }

        /// <summary>
        /// Bad text on the debounce path returns silently so the user can keep typing. On the
        /// commit path it falls through to UpdateLtScale with the unchanged value, which re-applies
        /// it and rewrites the box, reverting the text.
        /// </summary>
        private void ApplyLtScaleFromBox(bool commit = true)
        {
            if (LtScaleBox == null) return;
            bool ok = double.TryParse(LtScaleBox.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double v)
                      && v >= 0.5 && v <= 20;
            if (ok) PaletteView.LtScaleValue = v;
            else if (!commit) return;
            UpdateLtScale(commit);
        }

        /// <summary>
        /// PaletteView.ApplyLtScale receives the commit flag, so debounced calls can preview
        /// without finalizing. Only a commit reformats the box to two decimals, and the status line
        /// is updated only when ApplyLtScale reports success.
        /// </summary>
        private void UpdateLtScale(bool commit = true)
        {
            if (LtScaleBox == null) return;
            bool applied = PaletteView.ApplyLtScale(PaletteView.LtScaleValue, commit);
            if (!commit) return;
            SetBoxText(LtScaleBox, PaletteView.LtScaleValue.ToString("0.00"));
            if (applied) ActionStatus.Text = $"线性比例 → {PaletteView.LtScaleValue:0.00}";
        }
        /// <summary>参数被外部改动后（QuickParamsChanged），把最新值刷回面板输入框。</summary>
        private void RefreshQuickParamBoxes()
        {
            // QuickParamsChanged may be raised off the UI thread. The refresh is posted through
            // BeginInvoke when CheckAccess fails and runs inline otherwise. Every write goes
            // through SetBoxText, so the refresh does not trigger the debounce timers.
            try
            {
                var dp = Dispatcher;
                Action refresh = () =>
                {
                    try
                    {
                        SetBoxText(ScaleBox, (PaletteView.InsertService?.Scale ?? 1.0).ToString("0.##"));
                        SetBoxText(LabelSizeBox, LetterAssignments.LabelHeight.ToString("0.##"));
                        SetBoxText(LtScaleBox, PaletteView.LtScaleValue.ToString("0.00"));
                        SetBoxText(LeaderLenBox, PaletteView.LeaderLenK.ToString("0.##"));
                    }
                    catch { }
                };
                if (dp != null && !dp.CheckAccess()) dp.BeginInvoke(refresh);
                else refresh();
            }
            catch { }
        }

        // ---------------- 插入比例 ----------------

        private void ScaleDown_Click(object sender, RoutedEventArgs e)
        {
            // Reads the box first so a typed but uncommitted value becomes the base for the step.
            // That read is itself a commit, which already applies the value to the selection and
            // saves it before the step does the same again.
            ReadScaleFromBox();
            var svc = PaletteView.InsertService;
            // Without an insert service the step is computed from 1.0 and shown in the box, but it
            // is not stored anywhere.
            double cur = svc?.Scale ?? 1.0;
            // Floor of 0.1. For example, a box holding "0.15" steps to 0.05 and is clamped to 0.1.
            double next = Math.Max(0.1, Math.Round(cur - 0.1, 2));
            if (svc != null) svc.Scale = next;
            SetBoxText(ScaleBox, next.ToString("0.##"));
            ApplyScaleToSelection();
            SaveQuickPreferences();
        }

        private void ScaleUp_Click(object sender, RoutedEventArgs e)
        {
            ReadScaleFromBox();
            var svc = PaletteView.InsertService;
            double cur = svc?.Scale ?? 1.0;
            double next = Math.Round(cur + 0.1, 2);
            if (svc != null) svc.Scale = next;
            SetBoxText(ScaleBox, next.ToString("0.##"));
            ApplyScaleToSelection();
            SaveQuickPreferences();
        }

        private void ScaleBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ReadScaleFromBox();
                try { Utils.SetFocusToDwgView(); } catch { }
            }
        }

        private void ScaleBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ReadScaleFromBox();
        }

        /// <summary>
        /// Needs both the box and the insert service; any positive number is accepted. On commit,
        /// invalid text is replaced with the service's current scale, and the value is then applied
        /// to the preselected blocks and saved.
        /// </summary>
        private void ReadScaleFromBox(bool commit = true)
        {
            if (ScaleBox == null || PaletteView.InsertService == null) return;
            bool ok = double.TryParse(ScaleBox.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double v)
                      && v > 0;
            if (ok) PaletteView.InsertService.Scale = v;

            if (!commit)
            {
                if (ok)
                {
                    try { PaletteView.RefreshGhostPreview(); } catch { }
                }
                return;
            }

            SetBoxText(ScaleBox, PaletteView.InsertService.Scale.ToString("0.##"));
            ApplyScaleToSelection();
            SaveQuickPreferences();
        }

        /// <summary>把当前插入比例应用到已预选的图块（标签块除外），并刷新预览。</summary>
        private void ApplyScaleToSelection()
        {
            // Acts only on the implied (preselected) selection and never prompts. The document
            // lock is needed because this runs from a palette event, not from a command.
            var doc = Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || PaletteView.InsertService == null) return;
            try
            {
                // 只处理已预选的对象
                var res = doc.Editor.SelectImplied();
                if (res.Status == PromptStatus.OK && res.Value.Count > 0)
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId oid in res.Value.GetObjectIds())
                    {
                        // Casting through Entity to BlockReference yields null for anything that
                        // is not a block reference, so lines, text and other objects are skipped.
                        var br = tr.GetObject(oid, OpenMode.ForRead) as Entity as BlockReference;
                        if (br == null) continue;
                        if (br.Layer == "PELTAREN_LABEL") continue;   // 标签块不跟随比例
                        // Only blocks that will actually change are upgraded to write. Everything
                        // else stays read-only in the transaction.
                        br.UpgradeOpen();
                        // The scale is uniform: the same factor goes to X, Y and Z, replacing any
                        // previous non-uniform scaling.
                        br.ScaleFactors = new Scale3d(
                            PaletteView.InsertService.Scale,
                            PaletteView.InsertService.Scale,
                            PaletteView.InsertService.Scale);
                    }
                    tr.Commit();
                    // Regen redraws the changed blocks. A regen failure is ignored because the
                    // transaction is already committed.
                    try { doc.Editor.Regen(); } catch { }
                }
            }
            catch { }
            // The preview refreshes whether or not anything was selected or the update failed.
            PaletteView.RefreshGhostPreview();
        }

        // ---------------- 标签字号 ----------------

        private void LabelSizeDown_Click(object sender, RoutedEventArgs e)
        {
            double cur = LetterAssignments.LabelHeight;
            // Label height range is 5 to 100, stepped by 0.1 and rounded to two decimals, e.g.
            // 5.05 → 4.95 → clamped to 5.
            double next = Math.Max(5.0, Math.Round(cur - 0.1, 2));
            LetterAssignments.LabelHeight = next;
            UpdateLabelSizeDisplay();
            RefreshGhostAfterLabelSizeChange();
            SaveQuickPreferences();
        }

        private void LabelSizeUp_Click(object sender, RoutedEventArgs e)
        {
            double cur = LetterAssignments.LabelHeight;
            double next = Math.Min(100.0, Math.Round(cur + 0.1, 2));
            LetterAssignments.LabelHeight = next;
            UpdateLabelSizeDisplay();
            RefreshGhostAfterLabelSizeChange();
            SaveQuickPreferences();
        }

        private void LabelSizeBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ReadLabelSizeFromBox();
                try { Utils.SetFocusToDwgView(); } catch { }
            }
        }

        private void LabelSizeBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ReadLabelSizeFromBox();
        }

        /// <summary>
        /// Same pattern as the other boxes: invalid text leaves LabelHeight unchanged, the debounce
        /// path only refreshes the preview, and a commit rewrites the box and saves.
        /// </summary>
        private void ReadLabelSizeFromBox(bool commit = true)
        {
            if (LabelSizeBox == null) return;
            bool ok = double.TryParse(LabelSizeBox.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double v)
                      && v >= 5 && v <= 100;
            if (ok) LetterAssignments.LabelHeight = v;

            if (!commit)
            {
                if (ok) RefreshGhostAfterLabelSizeChange();
                return;
            }

            UpdateLabelSizeDisplay();
            RefreshGhostAfterLabelSizeChange();
            SaveQuickPreferences();
        }

        private void UpdateLabelSizeDisplay()
        {
            if (LabelSizeBox == null) return;
            SetBoxText(LabelSizeBox, LetterAssignments.LabelHeight.ToString("0.##"));
        }

        private void RefreshGhostAfterLabelSizeChange()
        {
            try { PaletteView.RefreshGhostPreview(); } catch { }
        }

        // ---------------- 参数预设 ----------------

        private void PresetPrev_Click(object sender, RoutedEventArgs e)
        {
            var names = PreferencesService.Current.Presets.Select(p => p.Name).ToList();
            if (names.Count == 0) return;
            string cur = PreferencesService.Current.LastPresetName;
            // IndexOf returns -1 when the last preset name is missing or stale.
            int idx = names.IndexOf(cur);
            // Wraps backwards. With three presets, index 0 goes to 2, and a missing name (-1) also
            // goes to the last one, 2.
            idx = (idx <= 0 ? names.Count : idx) - 1;
            ApplyPresetByName(names[idx]);
        }

        private void PresetNext_Click(object sender, RoutedEventArgs e)
        {
            var names = PreferencesService.Current.Presets.Select(p => p.Name).ToList();
            if (names.Count == 0) return;
            string cur = PreferencesService.Current.LastPresetName;
            int idx = names.IndexOf(cur);
            // Wraps forwards. A missing name goes from -1 to index 0, and the last preset wraps to
            // 0.
            idx = (idx + 1) % names.Count;
            ApplyPresetByName(names[idx]);
        }

        private void PresetBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            BtnManagePresets_Click(sender, new RoutedEventArgs());
        }

        private void BtnManagePresets_Click(object sender, RoutedEventArgs e)
        {
            // The dialog receives the live preset list from PreferencesService.Current, not a copy
            // made here.
            var dlg = new PresetManagerDialog(
                PreferencesService.Current.Presets,
                PreferencesService.Current.LastPresetName)
            { Owner = Window.GetWindow(this) };
            ShowDialogSafe(dlg);
            // Runs after the dialog closes whatever its result: the preset name and the boxes are
            // resynced from current state, and UpdateLtScale re-applies the line-type scale.
            RefreshPresetList();
            if (PaletteView.InsertService != null)
            {
                SetBoxText(ScaleBox, PaletteView.InsertService.Scale.ToString("0.##"));
            }
            UpdateLabelSizeDisplay();
            UpdateLtScale();
        }

        private void ApplyPresetByName(string name)
        {
            // Uses the first preset whose name matches exactly; an unknown name does nothing.
            var preset = PreferencesService.Current.Presets.Find(p => p.Name == name);
            if (preset == null) return;

            LetterAssignments.LabelHeight = preset.LabelHeight;
            UpdateLabelSizeDisplay();
            if (PaletteView.InsertService != null)
            {
                PaletteView.InsertService.Scale = preset.Scale;
            }
            SetBoxText(ScaleBox, preset.Scale.ToString("0.##"));
            PaletteView.LtScaleValue = preset.LtScale;
            // UpdateLtScale commits, so applying a preset also applies its line-type scale through
            // PaletteView.ApplyLtScale.
            UpdateLtScale();

            // Leader values stored in the preset are sanitized before use: a mode outside 0 to 2
            // becomes 0, and a non-positive length multiplier becomes 100.
            PaletteView.LeaderMode = (preset.LeaderMode >= 0 && preset.LeaderMode <= 2) ? preset.LeaderMode : 0;
            PaletteView.LeaderLenK = preset.LeaderLenK > 0 ? preset.LeaderLenK : 100;
            // The angle table is cloned so later edits to PaletteView.LeaderAngles do not change
            // the stored preset. A null table is replaced with a new LeaderAngleTable.
            PaletteView.LeaderAngles = preset.LeaderAngles != null ? preset.LeaderAngles.Clone() : new LeaderAngleTable();
            LetterAssignments.AutoLabelEnabled = preset.AutoLabelEnabled;

            UpdateLeaderLenDisplay();
            // Leader settings are pushed to the insert service only after all of them are set, so
            // the service sees mode, length and angles together.
            PaletteView.ApplyLeaderPrefsToService();

            PreferencesService.Current.LastPresetName = name;
            // The preset name and the last-used values are saved separately:
            // PreferencesService.Save persists the name, and SaveQuickPreferences updates the
            // last-used snapshot.
            PreferencesService.Save();
            if (PresetBox != null) PresetBox.Text = name;
            SaveQuickPreferences();
            ActionStatus.Text = "已应用预设 [" + name + "]";
        }

        private void RefreshPresetList()
        {
            // Only displays a name; it does not apply the preset. It falls back to the first
            // preset when the remembered name is missing, and shows "(无)" when there are no
            // presets.
            if (PresetBox == null) return;
            var names = PreferencesService.Current.Presets.Select(p => p.Name).ToList();
            if (names.Count == 0) { PresetBox.Text = "(无)"; return; }
            string last = PreferencesService.Current.LastPresetName;
            if (!names.Contains(last)) last = names[0];
            PresetBox.Text = last;
        }

        private void SaveQuickPreferences()
        {
            try
            {
                // Snapshot of every quick parameter, including card mode and wipeout state that
                // this panel does not edit. Scale falls back to 1.0 when there is no insert
                // service.
                PreferencesService.UpdateLastUsed(
                    PaletteView.InsertService?.Scale ?? 1.0,
                    LetterAssignments.LabelHeight,
                    PaletteView.CardMode,
                    PaletteView.LtScaleValue,
                    PaletteView.WipeoutHidden,
                    PaletteView.LeaderMode,
                    PaletteView.LeaderLenK,
                    PaletteView.LeaderAngles,
                    LetterAssignments.AutoLabelEnabled);
            }
            catch { }
        }

        // ---------------- 对话框辅助 ----------------
        private bool? ShowDialogSafe(Window dlg)
        {
            // A null dialog returns null without showing anything.
            if (dlg == null) return null;
            // A window that already has an owner is shown with plain WPF ShowDialog. An unowned
            // one goes through Application.ShowModalWindow, which shows it modally over the CAD
            // application window.
            if (dlg.Owner != null) return dlg.ShowDialog();
            return Core.Application.ShowModalWindow(dlg);
        }

        // ---------------- 包装设置 ----------------

        /// <summary>
        /// 打开包装设置：保存五金包尺寸与摆放方向、护角/EVA 间隙和填充参数，并在命令行回显结果。
        /// </summary>
        private void PackHwSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new PackHwDialog();
                ShowDialogSafe(dlg);
                // Nothing is saved unless the dialog reports Accepted. The hardware pack, the gaps
                // and the fill settings are then saved by three separate calls.
                if (!dlg.Accepted) return;

                PreferencesService.SaveHwPack(dlg.HwOn, dlg.HwL, dlg.HwW, dlg.HwH, dlg.HwUpright);
                PreferencesService.SavePackGaps(
                    dlg.CornerThk, dlg.CornerArmW,
                    dlg.EvaThk, dlg.EvaLen1, dlg.EvaLen2);
                PreferencesService.SavePackFill(
                    dlg.FillOn,
                    dlg.FillCarton, dlg.FillCartonScale, dlg.FillCartonAngle,
                    dlg.FillCorner, dlg.FillCornerScale, dlg.FillCornerAngle,
                    dlg.FillEva, dlg.FillEvaScale, dlg.FillEvaAngle,
                    dlg.FillFoam, dlg.FillFoamScale, dlg.FillFoamAngle);

                string msg;
                if (!dlg.HwOn)
                {
                    msg = "五金包：不放置（下次包装出图不会带五金包）。";
                }
                else if (PackLayout.HwSizeOf(
                             new PackLayout.Options { HwOn = true, HwL = dlg.HwL, HwW = dlg.HwW, HwH = dlg.HwH, HwUpright = dlg.HwUpright },
                             out double fl, out double fw, out double fh))
                {
                    msg = $"五金包：{dlg.HwL:0.#} × {dlg.HwW:0.#} × {dlg.HwH:0.#} mm，{(dlg.HwUpright ? "竖放" : "横放")} ⇒ 排布占用 {fl:0.#} × {fw:0.#}、竖直高度 {fh:0.#} mm。";
                }
                else
                {
                    msg = "五金包：尺寸无效，本次不会放置。";
                }
                try
                {
                    var doc = Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null) doc.Editor.WriteMessage("\n" + msg);
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Any failure while opening or saving is reported on the command line of the
                // active document, if there is one, rather than in the panel.
                try
                {
                    var doc = Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null) doc.Editor.WriteMessage("\n包装设置没打开：" + ex.Message);
                }
                catch { }
            }
        }

        // ---------------- 统一命令发送 ----------------

        private void LaunchCmd_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag is both the feature key checked by GatePassed and the command
            // string sent, so a command button's permission key is its command text.
            var btn = sender as Button;
            if (!GatePassed(btn)) return;
            SendCmdSafe(btn?.Tag as string);
        }

        private void BtnSlotCut_Click(object sender, RoutedEventArgs e)
        {
            if (!GatePassed(sender)) return;
            try { Utils.SetFocusToDwgView(); } catch { }
            bool ok;
            // Starts slot cutting through a direct call rather than a command string. A false
            // return is reported as CAD being busy, and an exception is shown in the status line.
            try { ok = Commands3D.BeginSlotCut(); }
            catch (Exception ex) { ActionStatus.Text = "进入板件挖槽失败：" + ex.Message; return; }
            ActionStatus.Text = ok
                ? "已进入「板件挖槽」：去图上框选要嵌进去的板（抽底板 / 背板）。"
                : "CAD 正忙，本次未进入板件挖槽 —— 请等当前命令结束后再点。";
        }

        private void BtnStepPanel_Click(object sender, RoutedEventArgs e)
        {
            if (!GatePassed(sender)) return;
            SendCmdSafe("PELTAREN_3D_STEP -7 ");
        }

        private void BtnHwDefine_Click(object sender, RoutedEventArgs e)
        {
            if (!GatePassed(sender)) return;
            SendCmdSafe("PELTAREN_HW_DEFINE ");
        }

        private void BtnDetail_Click(object sender, RoutedEventArgs e)
        {
            if (!GatePassed(sender)) return;                 // 未激活/过期/无权限时拦截
            SendCmdSafe("PELTAREN_3D_DETAIL ");
        }

        /// <summary>右键：打开区域放大设置小窗（非模态，只开窗口，不调 CAD 命令）。</summary>
        private void DetailSettings_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops the right-click from bubbling to other handlers.
            e.Handled = true;
            if (!GatePassed(sender)) return;                 // 未激活/过期/无权限时拦截
            try
            {
                ShowDetailSettingsPanel();
                try { ActionStatus.Text = "区域放大设置已打开（改动实时保存，直接关掉即可）"; } catch { }
            }
            catch (Exception ex)
            {
                try { ActionStatus.Text = "打开设置失败: " + ex.Message; } catch { }
            }
        }

        /// <summary>非模态显示区域放大设置对话框，改动实时保存。</summary>
        private void ShowDetailSettingsPanel()
        {
            // The palette set is created once and kept in a static field, so later right-clicks
            // only show it again. The Saved handler saves the same settings object the dialog
            // edits.
            if (_detailPs == null)
            {
                var s = DetailSettings.Load();
                var dlg = new DetailSettingsDialog(s);
                dlg.Saved += () => { try { DetailSettings.Save(s); } catch { } };
                _detailPs = Peltaren.Palette.LorvitorPaletteKit.Create(
                    "区域放大设置", "PELTAREN_3D_DETAIL_SET", DetailPsGuid, dlg, 380, 560, 320, 300);
            }
            Peltaren.Palette.LorvitorPaletteKit.Show(_detailPs, true);
        }

        /// <summary>从按钮直接发送命令（不依赖 PaletteView 实例）</summary>
        private void SendCmdSafe(string cmd)
        {
            // Trimmed first; null or whitespace-only input is a no-op.
            cmd = cmd?.Trim();
            if (string.IsNullOrEmpty(cmd)) return;

            // The expiry check repeats here because some callers reach SendCmdSafe without
            // GatePassed, such as the board-define menu callback.
            if (IsExpiryBlocked()) { ActionStatus.Text = "授权已过期，续期后自动恢复。请联系小周续期"; return; }     // 过期双保险：不靠遮罩靠拦截
            try
            {
                var doc = Core.Application.DocumentManager.MdiActiveDocument;   // 防无 DWG 空指针
                if (doc == null) { ActionStatus.Text = "需要先打开 DWG"; return; }
                try { Utils.SetFocusToDwgView(); } catch { }
                // A trailing space acts as Enter, so the queued command runs instead of waiting at
                // the command line.
                if (!cmd.EndsWith(" ") && !cmd.EndsWith("\n") && !cmd.EndsWith("\r"))
                    cmd += " ";
                // SendStringToExecute arguments: activate the document, no wrap-up of inactive
                // documents, no echo. The string is queued, so "已执行命令" means queued, not finished.
                doc.SendStringToExecute(cmd, true, false, false);
                ActionStatus.Text = "已执行命令";
            }
            catch (Exception ex)
            {
                ActionStatus.Text = "失败: " + ex.Message;
            }
        }

        // ---------------- 板件定义右键菜单 ----------------
        private BoardDefineMenuWindow _defineMenu;

        /// <summary>板件定义右键：在按钮下方弹出快捷命令菜单，点选即发送命令。</summary>
        private void BoardDefine_RightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (!GatePassed(sender)) return;
            try
            {
                try
                {
                    // Any menu already open from this panel is closed first, so only one is shown
                    // at a time.
                    if (_defineMenu != null)
                    {
                        _defineMenu.Close();
                        _defineMenu = null;
                    }
                }
                catch { }

                var menu = new BoardDefineMenuWindow(cmd => SendCmdSafe(cmd));
                _defineMenu = menu;
                // The field is cleared only if it still holds this menu, so closing an older menu
                // does not drop the reference to a newer one.
                menu.Closed += (s, e2) => { if (_defineMenu == menu) _defineMenu = null; };

                try
                {
                    if (sender is Button btn)
                    {
                        // PointToScreen returns device pixels just below the button.
                        // TransformFromDevice converts them to WPF units so DPI scaling is
                        // respected before comparing with WorkArea.
                        Point pos = btn.PointToScreen(new Point(0, btn.ActualHeight + 2));
                        var source = PresentationSource.FromVisual(btn);
                        if (source != null && source.CompositionTarget != null)
                            pos = source.CompositionTarget.TransformFromDevice.Transform(pos);
                        Rect work = SystemParameters.WorkArea;
                        // Shifts the menu left when it would pass the right edge of the work area,
                        // keeping 4 units of margin.
                        if (pos.X + menu.Width > work.Right)
                            pos.X = Math.Max(work.Left, work.Right - menu.Width - 4);
                        // When the menu would pass the bottom edge it is moved above the button
                        // instead, and never placed above the top of the work area.
                        if (pos.Y + menu.Height > work.Bottom)
                            pos.Y = Math.Max(work.Top, pos.Y - btn.ActualHeight - menu.Height - 6);
                        menu.WindowStartupLocation = WindowStartupLocation.Manual;
                        menu.Left = pos.X;
                        menu.Top = pos.Y;
                    }
                }
                catch { }
                menu.Show();
                menu.Activate();
            }
            catch (Exception ex)
            {
                try { ActionStatus.Text = "右键菜单打开失败: " + ex.Message; } catch { }
            }
        }

        /// <summary>
        /// Fixed identities passed to LorvitorPaletteKit.Create for the two settings palettes.
        /// </summary>
        private static readonly System.Guid DetailPsGuid = new System.Guid("D5E6F7A8-B9C0-D1E2-F3A4-B5C6D7E8F9A0");
        private static readonly System.Guid ViewsFlatPsGuid = new System.Guid("C3D4E5F6-A7B8-9C0D-E1F2-A3B4C5D6E7F8");

        /// <summary>三视图右键：打开三视图设置小窗（非模态，只开窗口，不调 CAD 命令）。</summary>
        private void ViewsFlatSettings_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;                                   // 吞掉，不冒泡到按钮 Click
            if (!GatePassed(sender)) return;                 // 未激活/过期/无权限时拦截
            try
            {
                ShowViewsFlatSettingsPanel();
                try { ActionStatus.Text = "三视图设置已打开（改动实时保存，直接关掉即可）"; } catch { }
            }
            catch (Exception ex)
            {
                try { ActionStatus.Text = "打开设置失败: " + ex.Message; } catch { }
            }
        }

        /// <summary>当前的三视图设置对话框，用于回显预览状态。</summary>
        private static ViewsFlatSettingsDialog _viewsFlatPanel;

        /// <summary>预览状态变化时同步到三视图设置对话框。</summary>
        private void OnDimPreviewStatus(string s)
        {
            try { SyncDimPreviewStatus(); } catch { }
        }

        private void SyncDimPreviewStatus()
        {
            try { _viewsFlatPanel?.SetPreviewStatus(Peltaren.Services.DimPreview.LastStatus); }
            catch { }
        }

        private static LorvitorPalette _detailPs;
        private static LorvitorPalette _viewsFlatPs;

        private void ShowViewsFlatSettingsPanel()
        {
            // Built only once. Three Saved handlers save the settings, update the status line and
            // poke the dimension preview.
            if (_viewsFlatPs == null)
            {
                var s = ViewsFlatSettings.Load();
                var dlg = new ViewsFlatSettingsDialog(s);
                _viewsFlatPanel = dlg;
                dlg.Saved += () => { try { ViewsFlatSettings.Save(s); } catch { } };
                dlg.Saved += () => { try { ActionStatus.Text = "✓ 三视图设置已实时保存（改动即生效）"; } catch { } };
                dlg.Saved += () => { Services.DimPreview.Poke(); };
                // The settings are saved before RunNow so the preview reads the current edits.
                dlg.PreviewNow += () =>
                {
                    try { ViewsFlatSettings.Save(s); } catch { }   // 未保存的改动也要进预览
                    Services.DimPreview.RunNow();                   // 先写配置再预览
                    SyncDimPreviewStatus();
                };
                // Unsubscribing before subscribing keeps at most one OnDimPreviewStatus handler
                // from this panel attached to the static event.
                Services.DimPreview.StatusChanged -= OnDimPreviewStatus;
                Services.DimPreview.StatusChanged += OnDimPreviewStatus;
                _viewsFlatPs = Peltaren.Palette.LorvitorPaletteKit.Create(
                    "出三视图设置", "PELTAREN_3VIEWS_SET", ViewsFlatPsGuid, dlg, 620, 860, 430, 300);
            }
            SyncDimPreviewStatus();      // 面板重开也先显示上次的预览状态
            Peltaren.Palette.LorvitorPaletteKit.Show(_viewsFlatPs, true);
        }

        /// <summary>命令按钮门禁：未激活、已过期或授权档位不含该功能时拦截。</summary>
        private bool GatePassed(object sender)
        {
            // The order of checks sets which message the user sees: activation first (with a login
            // dialog), then expiry, then the feature key in the sender's Tag.
            if (!FeaturePermissions.IsActivatedNow)
            {
                ActionStatus.Text = "尚未激活，请登录云舟软件官网注册的账号密码。";
                // 未激活时补弹窗并给出登录入口
                try
                {
                    NotActivatedDialog.Show(Window.GetWindow(this),
                        () => { try { PaletteHost.View?.ReloginOrRelicense(); } catch { } });
                }
                catch { }
                return false;
            }
            if (IsExpiryBlocked()) { ActionStatus.Text = "授权已过期，续期后自动恢复。请联系小周续期"; return false; }
            // A sender without a string Tag passes null to FeaturePermissions.IsAllowed.
            if (FeaturePermissions.IsAllowed((sender as FrameworkElement)?.Tag as string)) return true;
            ActionStatus.Text = "当前授权档位不含此功能，如需开通请联系小周升级授权";
            return false;
        }

        private void BtnPlabel_Click(object sender, RoutedEventArgs e)
        {
            if (!GatePassed(sender)) return;
            // Delegates to the PaletteView handler of the same name with null sender and
            // arguments. Nothing happens if no view is registered.
            PaletteHost.View?.BtnPlabel_Click(null, null);
        }

        private void BtnCount_Click(object sender, RoutedEventArgs e)
        {
            if (!GatePassed(sender)) return;
            PaletteHost.View?.BtnCount_Click(null, null);
        }

        private void BtnCard_Click(object sender, RoutedEventArgs e)
        {
            if (!GatePassed(sender)) return;
            PaletteHost.View?.BtnCard_Click(null, null);
        }

        private void BtnCardUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (!GatePassed(sender)) return;
            PaletteHost.View?.BtnCardUpdate_Click(null, null);
        }

        /// <summary>打开批量重出三视图对话框。</summary>
        private void BtnRegenBatch_Click(object sender, RoutedEventArgs e)
        {
            // 不走 GatePassed：该按钮仅对管理员可见（见 ApplyFeatureGating）
            try { PaletteHost.View?.ShowBatchRegenDialog(); }
            catch (Exception ex) { try { ActionStatus.Text = "打开批量重出失败: " + ex.Message; } catch { } }
        }

        private void BtnExportModel_Click(object sender, RoutedEventArgs e)
        {
            if (!GatePassed(sender)) return;
            // Called before the export command is queued; any error from it is ignored and the
            // command is still sent.
            try { CommandsExport.FlagFromButton(); } catch { }
            SendCmdSafe("PELTAREN_EXPORT ");
        }

        /// <summary>右键：打开卡片选择（不调 CAD 命令）。</summary>
        private async void BtnCard_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Handled stops the right-click from bubbling further. The picker is awaited only when
            // a view exists.
            e.Handled = true;
            if (!GatePassed(sender)) return;
            if (PaletteHost.View != null) await PaletteHost.View.ShowCardPicker();
        }

        private void BtnCompanyInfo_Click(object sender, RoutedEventArgs e)
        {
            RunHeaderEdit(company: true);
        }

        private void BtnProductInfo_Click(object sender, RoutedEventArgs e)
        {
            RunHeaderEdit(company: false);
        }

        /// <summary>表框映射到图框。</summary>
        private void BtnFrameMap_Click(object sender, RoutedEventArgs e)
        {
            // Frame mapping checks expiry only, not activation or a feature key.
            if (IsExpiryBlocked()) { ActionStatus.Text = "授权已过期，续期后自动恢复。请联系小周续期"; return; }
            FrameMapDialog.StartFromPanel(s => ActionStatus.Text = s);
        }

        /// <summary>
        /// 图框模板入口。
        /// </summary>
        private void BtnFrameTpl_Click(object sender, RoutedEventArgs e)
        {
            if (IsExpiryBlocked()) { ActionStatus.Text = "授权已过期，续期后自动恢复。请联系小周续期"; return; }
            FrameTemplateDialog.StartFromPanel(s => ActionStatus.Text = s);
        }

        private void RunHeaderEdit(bool company)
        {
            if (IsExpiryBlocked()) { ActionStatus.Text = "授权已过期，续期后自动恢复。请联系小周续期"; return; }
            var doc = Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { ActionStatus.Text = "需要先打开一张图纸（DWG）"; return; }
            // The callback fills msg. An empty message after the editor returns is reported as a
            // cancel with no changes.
            string msg = "";
            try
            {
                if (company) BomHeaderEntry.EditCompanyInfo(doc.Database, s => msg = s);
                else BomHeaderEntry.EditProductInfo(doc.Database, s => msg = s);
                ActionStatus.Text = string.IsNullOrEmpty(msg) ? "已取消，未改动。" : msg;
            }
            catch (Exception ex)
            {
                ActionStatus.Text = "打开表头窗口失败：" + ex.Message;
            }
        }

        private void BtnBomExport_Click(object sender, RoutedEventArgs e)
        {
            if (IsExpiryBlocked()) { ActionStatus.Text = "授权已过期，续期后自动恢复。请联系小周续期"; return; }
            // The BOM flow: load rows and notes from the drawing, let the modal dialog build a
            // request, then produce the chosen outputs and report totals.
            var doc = Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { ActionStatus.Text = "需要先打开一张图纸（DWG）"; return; }
            var db = doc.Database;
            try
            {
                var rows = BomExportService.LoadFromDrawing(db, out var notes);
                var dlg = new BomExportDialog(db, rows, notes);
                // A false or null dialog result counts as a cancel, and so does a missing Request.
                if (!(Core.Application.ShowModalWindow(dlg) ?? false))
                {
                    ActionStatus.Text = "BOM 导出已取消。";
                    return;
                }
                var req = dlg.Request;
                if (req == null) { ActionStatus.Text = "BOM 导出已取消。"; return; }

                var done = new List<string>();
                // 画到图上
                if (req.DoCadTable)
                {
                    // The header is reloaded for each output so the table and the workbook use
                    // current header data.
                    var hdr = BomHeaderEntry.LoadFresh(db);
                    try { Utils.SetFocusToDwgView(); } catch { }
                    var opt = new PromptPointOptions("\n点一下 BOM 表的左上角位置（Esc = 这次不画表）: ")
                    { AllowNone = true };
                    var pr = doc.Editor.GetPoint(opt);
                    if (pr.Status == PromptStatus.OK)
                    {
                        var made = BomExportService.DrawTable(db, pr.Value, req.Rows, hdr,
                                                              BomExportService.TodayText());
                        int cleaned = 0;
                        if (req.CleanOldTable)
                        {
                            // 清掉上一次导出的表，保留刚画的
                            cleaned = BomExportService.RemoveExistingTables(db, made);
                        }
                        done.Add($"已画到图上：{req.Rows.Count} 行 + 合计行");
                        if (cleaned > 0) done.Add($"顺手清掉上一次导出的 {cleaned} 个图元");
                    }
                    else done.Add("画表已跳过（没点插入点）");
                }

                // 导出 Excel
                if (req.DoXlsx)
                {
                    var hdr = BomHeaderEntry.LoadFresh(db);
                    BomExportService.WriteXlsx(req.XlsxPath, req.Rows, hdr,
                                               BomExportService.TodayText());
                    done.Add("Excel 已存：" + req.XlsxPath);
                }

                // Totals are reported even when no output was produced; an empty done list gets a
                // reminder to choose at least one output.
                string summary =
                    $"[BOM 导出] 完成 —— {req.Rows.Count} 个编号组 / {BomExportService.TotalPieces(req.Rows)} 块板 / 合计 {BomRow.A3(BomExportService.TotalArea(req.Rows))} m²；" +
                    (done.Count > 0 ? string.Join("；", done) : "没有输出（请至少选一种输出方式）");
                ActionStatus.Text = summary;
                try { doc.Editor.WriteMessage("\n" + summary); } catch { }
            }
            catch (Exception ex)
            {
                ActionStatus.Text = "BOM 导出失败：" + ex.Message;
                try { doc.Editor.WriteMessage("\n[BOM 导出] 失败：" + ex.Message); } catch { }
            }
        }
    }
}
