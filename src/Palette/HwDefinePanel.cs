/*
 * Hosts the hardware-definition palette, which holds two kinds of state: per-role part picks and
 * hole-layout plans. ShowPanel creates the single panel and palette the first time and afterwards
 * only shows it, calling RefreshAll each time. RefreshAll rebuilds one row per role from the
 * scanned local parts and the map saved in HwPickStore, then reloads the plan list from
 * HwPlanLibrary. The panel shares CommandsHwDefine.PlanToApply and LastPlan with the command side:
 * it reads LastPlan to save a plan and writes PlanToApply whenever the plan selection changes.
 * Every button and selection handler runs through Safe, so an exception turns into status-line
 * text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Peltaren.Services;

namespace Peltaren.Palette
{
    /// <summary>
    /// 五金定义面板：各角色选用哪一款（本机款库或三维图库，存进 HwPickStore，步骤五金按它生成）、导入款，
    /// 以及布孔方案（选方案后「选两块板布孔」发 PELTAREN_HW_DEFINE_HOLES；上一次布孔可存成方案）。
    /// </summary>
    public class HwDefinePanel : UserControl
    {
        /// <summary>
        /// _ps and _inst are static so that there is only one palette and one panel, however often
        /// ShowPanel is called.
        /// </summary>
        private static LorvitorPalette _ps;
        private static HwDefinePanel _inst;
        private static readonly Guid PanelGuid = new Guid("{3B9E2C41-7A5D-4E08-9C61-2F4D8A1B7E53}");
        /// <summary>
        /// Cylinder is the combo entry whose Tag is "", which means no part is picked for the role.
        /// ByRule always occupies index 0 of the plan combo.
        /// </summary>
        private const string Cylinder = "（圆柱示意）", ByRule = "（照规则）";

        private readonly StackPanel _roles = new StackPanel();
        /// <summary>
        /// Index 0 of this combo is ByRule, and index i+1 corresponds to _planList[i].
        /// </summary>
        private readonly ComboBox _plans = new ComboBox { Height = 26, Margin = new Thickness(0, 0, 0, 4) };
        private readonly TextBlock _planInfo = MyLibPackSkin.Txt("", 11, MyLibPackSkin.TextDim, true);
        private TextBox _planName;
        private readonly TextBlock _status = MyLibPackSkin.Txt("", 11, MyLibPackSkin.TextMain, true);
        private List<HwPlanData> _planList = new List<HwPlanData>();
        /// <summary>
        /// While true, OnPlanPicked ignores SelectionChanged. This stops the Items.Clear and the
        /// index reset during RefreshAll from writing an intermediate null into PlanToApply.
        /// </summary>
        private bool _quiet;

        /// <summary>开面板（第一次建，之后只显示并刷新）。出错抛给调用方报。</summary>
        public static void ShowPanel()
        {
            if (_ps == null)
            {
                _inst = new HwDefinePanel();
                _ps = LorvitorPaletteKit.Create("五金定义", "PELTAREN_HW_DEFINE", PanelGuid, _inst, 520, 680, 420, 360);
            }
            LorvitorPaletteKit.Show(_ps, true);
            // Refreshing on every show picks up parts, picks and plans changed since the panel was
            // last visible.
            _inst.RefreshAll();
        }

        public HwDefinePanel()
        {
            Background = MyLibPackSkin.Bg;
            var page = new StackPanel { Margin = new Thickness(12) };
            page.Children.Add(LorvitorPaletteKit.SectionHeader("选 款", "每个角色用哪一款：步骤五金按这里选的款插块，没选的按圆柱示意。\n★ 下拉里是本机款库（%LOCALAPPDATA%\\lorvitor\\hwp）的款；「图 库」从三维五金图库挑（没下到本地会先下载）。"));
            page.Children.Add(_roles);
            Button imp = MyLibPackSkin.MakeButton("导 入 款…", 96, MyLibPackSkin.Neutral, MyLibPackSkin.TextMain);
            imp.Click += (s, e) => Safe(ImportParts);
            page.Children.Add(MyLibPackSkin.ButtonRow(imp));

            page.Children.Add(LorvitorPaletteKit.SectionHeader("布 孔", "按两块板的角色（板件定义的工艺名）查五金规则，一次布好三合一孔位。\n★ 选了方案就按方案的首距 / 段距 / 末端距布；「照规则」= 规则本身。"));
            MyLibPackSkin.DarkCombo(_plans);
            _plans.SelectionChanged += (s, e) => Safe(OnPlanPicked);
            page.Children.Add(_plans);
            page.Children.Add(_planInfo);
            Button go = MyLibPackSkin.MakeButton("选两块板布孔", 110, MyLibPackSkin.Accent, MyLibPackSkin.AccentInk);
            go.Click += (s, e) => Safe(SendHoles);
            Button del = MyLibPackSkin.MakeButton("删 方 案", 80, MyLibPackSkin.Neutral, MyLibPackSkin.TextMain);
            del.Click += (s, e) => Safe(DeletePlan);
            page.Children.Add(MyLibPackSkin.ButtonRow(del, go));
            Grid save = MyLibPackSkin.Row("方案名：", out _planName, "存上次布孔", () => Safe(SaveLastPlan));
            save.Margin = new Thickness(0, 8, 0, 0);
            page.Children.Add(save);
            _status.Margin = new Thickness(0, 8, 0, 0);
            page.Children.Add(_status);
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = page };
        }

        public void RefreshAll()
        {
            _roles.Children.Clear();
            List<HwPartLibrary.Part> parts;
            // If scanning fails, the list is empty, so each role row still offers the cylinder
            // entry and any saved pick.
            try { parts = HwPartLibrary.ScanLocalParts(); } catch { parts = new List<HwPartLibrary.Part>(); }
            Dictionary<string, string> saved = HwPickStore.ReadMap();
            foreach (string role in HwPickStore.PickRoles) _roles.Children.Add(RoleRow(role, parts, saved));
            if (HwPartLibrary.LibraryDir() == null) Say("款库目录还没有（应为 " + HwPartLibrary.DefaultLibraryDir() + "）—— 点「导 入 款」放几个 dwg 进去。");

            _quiet = true;
            string err;
            _planList = HwPlanLibrary.Load(out err);
            _plans.Items.Clear();
            _plans.Items.Add(ByRule);
            foreach (HwPlanData p in _planList) _plans.Items.Add(p.Name);
            // at is -1 when no plan is set or its name is no longer in the list, which selects
            // ByRule at index 0. A plan found at _planList[2] selects index 3.
            int at = CommandsHwDefine.PlanToApply == null ? -1 : _planList.FindIndex(p => p.Name == CommandsHwDefine.PlanToApply.Name);
            _plans.SelectedIndex = at + 1;
            _quiet = false;
            // Running OnPlanPicked once after _quiet is cleared makes PlanToApply and the info
            // text match the final selection. A plan that vanished from the library is therefore
            // reset to null.
            OnPlanPicked();
            if (!string.IsNullOrEmpty(err)) Say(err);
        }

        // 一行：角色名 | 款下拉（本角色的款排前面）| 图库挑。
        private UIElement RoleRow(string role, List<HwPartLibrary.Part> parts, Dictionary<string, string> saved)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A role that RoleReady rejects gets a " *" suffix and an explanatory tooltip.
            TextBlock name = MyLibPackSkin.Txt(role + (HwPartLibrary.RoleReady(role) ? "" : " *"), 12, MyLibPackSkin.TextMain);
            name.VerticalAlignment = VerticalAlignment.Center;
            if (!HwPartLibrary.RoleReady(role)) name.ToolTip = "这版步骤五金还生成不了这个角色，先选着。";
            g.Children.Add(name);

            string cur;
            saved.TryGetValue(role, out cur);
            var cb = new ComboBox { Height = 26 };
            MyLibPackSkin.DarkCombo(cb);
            cb.Items.Add(new ComboBoxItem { Content = Cylinder, Tag = "" });
            // Parts of this role come first, then all others. FindAll keeps the scan order within
            // each half.
            var ordered = parts.FindAll(p => p.Role == role);
            ordered.AddRange(parts.FindAll(p => p.Role != role));
            foreach (HwPartLibrary.Part p in ordered) cb.Items.Add(new ComboBoxItem { Content = p.Label, Tag = HwPartLibrary.KeyOf(p) });
            int sel = 0;
            // Tags are compared case-insensitively. If several match, the last match wins, and
            // index 0 (cylinder) stays selected when none does.
            for (int i = 1; i < cb.Items.Count; i++)
                if (string.Equals((string)((ComboBoxItem)cb.Items[i]).Tag, cur, StringComparison.OrdinalIgnoreCase)) sel = i;
            // A saved key not found among the local parts gets an extra item named by
            // HwPickStore.NameOfSaved, so the current pick stays visible and selected.
            if (sel == 0 && !string.IsNullOrEmpty(cur)) { cb.Items.Add(new ComboBoxItem { Content = HwPickStore.NameOfSaved(cur), Tag = cur }); sel = cb.Items.Count - 1; }
            cb.SelectedIndex = sel;
            // This handler is attached after SelectedIndex is set, so building the row does not
            // save anything. Picking the cylinder entry, or having no selection, passes an empty
            // or null key, which removes the role.
            cb.SelectionChanged += (s, e) => Safe(() => SavePick(role, (string)((ComboBoxItem)cb.SelectedItem)?.Tag));
            Grid.SetColumn(cb, 1); g.Children.Add(cb);

            Button web = MyLibPackSkin.SmallButton("图 库");
            web.Width = 56; web.Margin = new Thickness(6, 0, 0, 0);
            web.Click += (s, e) => Safe(() =>
            {
                // cur is the pick from when this row was built. After a successful pick,
                // RefreshAll rebuilds every row so the combo shows the new key.
                HwPartLibrary.Part p = HwPartPickerWeb.ShowFor(Window.GetWindow(this), role, cur);
                if (p == null) return;
                SavePick(role, HwPartLibrary.KeyOf(p));
                RefreshAll();
            });
            Grid.SetColumn(web, 2); g.Children.Add(web);
            return g;
        }

        private void SavePick(string role, string key)
        {
            Dictionary<string, string> map = HwPickStore.ReadMap();
            // The whole map is read, changed and written back. An empty key deletes the role
            // entry, so that role falls back to the cylinder.
            if (string.IsNullOrEmpty(key)) map.Remove(role); else map[role] = key;
            HwPickStore.SaveMap(map);
            Say("选款：" + HwPickStore.Describe(HwPartLibrary.RoleReady));
        }

        private void ImportParts()
        {
            var dlg = new HwImportPartsDialog { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
            // The rows are rebuilt only when the import dialog reports at least one new part.
            if (dlg.ImportedCount > 0) RefreshAll();
        }

        private void OnPlanPicked()
        {
            if (_quiet) return;
            // The combo index is shifted back by one. ByRule becomes -1, and any out-of-range
            // index also maps to a null plan.
            int i = _plans.SelectedIndex - 1;
            CommandsHwDefine.PlanToApply = i >= 0 && i < _planList.Count ? _planList[i] : null;
            _planInfo.Text = CommandsHwDefine.PlanToApply == null ? "按两块板角色的规则布孔。" : HwPlanLibrary.Describe(CommandsHwDefine.PlanToApply);
        }

        private void SendHoles()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { Say("需要先打开一张图纸（DWG）"); return; }
            // Focus is moved to the drawing first so that the command string reaches it; any
            // failure here is ignored.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            // The trailing space ends the command name the same way Enter would.
            doc.SendStringToExecute("PELTAREN_HW_DEFINE_HOLES ", true, false, false);
            Say("到图上先后点两块板；回执在命令行，确认后落孔。");
        }

        private void SaveLastPlan()
        {
            HwPlanner.Plan last = CommandsHwDefine.LastPlan;
            // A plan can be saved only from a hole layout that succeeded.
            if (last == null || !last.Ok) { Say("还没有成功的布孔可存 —— 先「选两块板布孔」。"); return; }
            // The captured plan stores the rule, the span RunHi − RunLo, the lock diameter, and
            // the name typed in the box.
            HwPlanData plan = HwPlanLibrary.Capture(last.Rule, last.RunHi - last.RunLo, last.LockDia, _planName.Text);
            string name, err;
            if (!HwPlanLibrary.Add(_planList, plan, out name, out err)) { Say(err); return; }
            // The new plan becomes the active one, and RefreshAll then selects it by name.
            CommandsHwDefine.PlanToApply = plan;
            RefreshAll();
            Say("已存成方案「" + name + "」：" + HwPlanLibrary.Describe(plan));
        }

        private void DeletePlan()
        {
            HwPlanData plan = CommandsHwDefine.PlanToApply;
            if (plan == null) { Say("先在上面选一个方案。"); return; }
            string err;
            // PlanToApply is cleared even when Remove reports an error, so the combo returns to
            // ByRule in either case.
            if (!HwPlanLibrary.Remove(_planList, plan, out err)) Say(err);
            CommandsHwDefine.PlanToApply = null;
            RefreshAll();
        }

        private void Say(string s) { _status.Text = s ?? ""; }

        // 面板里的异常不许冒到 CAD：原因写在状态行。
        private void Safe(Action a)
        {
            // Exceptions from panel actions stop here and show as "出错：" plus the message.
            try { a(); } catch (Exception ex) { Say("出错：" + ex.Message); }
        }
    }
}
