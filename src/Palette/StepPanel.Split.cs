/*
 * Builds the numeric parameter rows and the step-split page of the palette, and wires each button
 * to a drawing action. Parameter rows and hardware-letter radios write to PluginSettings. Every
 * box and button is then reloaded from settings while _sync is set, so the change handlers ignore
 * that programmatic refresh. Drawing actions pass through RunAction and RunEdit, which lock the
 * active document, run one delegate in a single transaction, commit or abort on its ok flag,
 * regenerate, and return the report text. Row dragging fills shared fields that the drop handlers
 * read. Line art is handed to the command line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Peltaren.Services;
using AppCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Db = Autodesk.AutoCAD.DatabaseServices;

namespace Peltaren.Palette
{
    /// <summary>
    /// 「参 数」页的数字行，「分 步」页（生成这一步 + 步骤清单 + 拖拽换序）与每一行的动作。
    /// 活儿都在 StepAssembly / StepPlan / StepLineArt / StepHardware 里，这里只管锁图、开事务、回执。
    /// </summary>
    public partial class StepPanel
    {
        /// <summary>
        /// The index of each entry equals the stored StepHwNo value, 0 to 2, used when saving and
        /// reloading.
        /// </summary>
        static readonly string[] HwNoText = { "不标", "逐件各一个字母", "同类合并 字母×数量" };
        readonly RadioButton[] _hwNoBtn = new RadioButton[3];

        /// <summary>
        /// One edit receives the database and the open transaction and returns report text. Setting
        /// ok to false makes RunEdit abort the whole transaction.
        /// </summary>
        delegate string StepEdit(Db.Database db, Db.Transaction tr, out bool ok);

        static string Num(double v) => ViewDim.Num(v);

        void SetParamState(string s)
        {
            // The status label is written only once it exists, and any UI exception is swallowed,
            // so a status update cannot break the action that reports it.
            try { if (_paramState != null) _paramState.Text = s ?? ""; } catch { }
        }

        /// <summary>
        /// Uses only the default constants, so it shows factory values whatever the current
        /// settings are.
        /// </summary>
        static string FactorySummary() =>
            "出厂值：分离距离 " + Num(PluginSettings.SepDefault) + " / 线稿行距 " + Num(PluginSettings.GapYDefault)
            + " / 线稿留白 " + Num(PluginSettings.LeadYDefault) + " / 步骤标记间距 " + Num(PluginSettings.TagDefault)
            + " / 虚线周期 " + Num(PluginSettings.DashDefault) + " / 步骤间距 " + Num(PluginSettings.SpanDefault)
            + " / 五金拉出 " + Num(PluginSettings.HwPullDefault) + " / 大面外移 " + Num(PluginSettings.HwFaceOutDefault)
            + " / 前置步杆未到位 " + Num(PluginSettings.HwPreInsDefault) + " / 第一步与模型间距 " + Num(PluginSettings.FirstGapDefault)
            + " mm；步骤往右排，编号补零。";

        /// <summary>一行数字参数：框里留空 = 出厂值（存 0）；超范围夹到边界，框里显示夹取后的实际值。回车或离开框即生效。</summary>
        void AddNumRow(StackPanel page, int idx, string label, double def, double min, double max, Action<double> save, string tip)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 4, 0, 0) };
            row.Children.Add(new TextBlock { Text = label, Width = 112, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText) });
            TextBox box = MakeInput(64, tip);
            // The box is kept at idx so LoadParamsFromSettings can refill it from
            // GlobalNow()[idx]. idx must match that array's order and stay below ParamCount.
            _pBox[idx] = box;
            row.Children.Add(box);
            _pHint[idx] = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim),
                Text = "mm（出厂 " + Num(def) + "，范围 " + Num(min) + " ~ " + Num(max) + "）" };
            row.Children.Add(_pHint[idx]);
            row.Children.Add(LorvitorPaletteKit.HelpIcon(tip));
            Action commit = () =>
            {
                // Ignores changes made while boxes are being refilled from settings.
                if (_sync) return;
                string t = (box.Text ?? "").Trim();
                // Text equal to the formatted current value counts as unchanged, so merely leaving
                // the box does not re-save.
                if (t == Num(GlobalNow()[idx])) return;
                double v = 0;
                // Empty text skips parsing and saves 0. Parsing uses invariant culture, so the
                // decimal separator must be a dot.
                if (t.Length > 0 && !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                { SetParamState("「" + label + "」填的不是数字（" + t + "）—— 没保存。"); return; }
                try
                {
                    // A non-empty value goes through PluginSettings.StepMm with this row's default
                    // and bounds before it is saved.
                    save(t.Length == 0 ? 0 : PluginSettings.StepMm(v, def, min, max));
                    // Reloading rewrites every box from settings, so this box shows the stored
                    // value, for example a clamped one. The status line then quotes box.Text after
                    // the reload.
                    LoadParamsFromSettings();
                    SetParamState("「" + label + "」= " + box.Text + " mm，已生效。");
                }
                catch (Exception ex) { SetParamState("★ 保存失败：" + ex.Message); }
            };
            box.LostFocus += (s, e) => commit();
            // Enter commits at once. The LostFocus that follows then finds the text equal to the
            // stored value and stops at the unchanged check.
            box.KeyDown += (s, e) => { if (e.Key == Key.Enter) commit(); };
            page.Children.Add(row);
        }

        /// <summary>出线稿时五金字母怎么标（PluginSettings.StepHwNo：0 不标 / 1 逐件 / 2 同类合并）。</summary>
        void AddHwNoRow(StackPanel page)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 6, 0, 0) };
            row.Children.Add(new TextBlock { Text = "五金字母", Width = 112, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText) });
            for (int i = 0; i < _hwNoBtn.Length; i++)
            {
                // A per-iteration copy, so each handler captures its own mode rather than the
                // final loop value.
                int mode = i;
                var rb = new RadioButton { Content = HwNoText[i], GroupName = "StepHwNo", FontSize = 12, Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center, Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText) };
                // Checked fires for the newly selected button only. The _sync guard stops
                // LoadParamsFromSettings from re-saving when it sets IsChecked.
                rb.Checked += (s, e) =>
                {
                    if (_sync) return;
                    try { PluginSettings.StepHwNo = mode; SetParamState("五金字母 = " + HwNoText[mode] + "，出线稿（-4）时生效。"); }
                    catch (Exception ex) { SetParamState("★ 保存失败：" + ex.Message); }
                };
                _hwNoBtn[i] = rb;
                row.Children.Add(rb);
            }
            row.Children.Add(LorvitorPaletteKit.HelpIcon("出线稿时给本步新装的五金标字母（图层 PELTAREN_STEP_HWNO，杆 / 锁扣 / 木塞各一个字母）。\n"
                + "「逐件」= 每件一个字母；「同类合并」= 同一样写成 字母×数量；「不标」= 不画。之前步骤装过的不标。"));
            page.Children.Add(row);
        }

        void LoadParamsFromSettings()
        {
            // _sync stays set for the whole refresh and is cleared in finally, so an exception
            // cannot leave the handlers disabled.
            _sync = true;
            try
            {
                double[] now = GlobalNow();
                for (int i = 0; i < ParamCount; i++) if (_pBox[i] != null) _pBox[i].Text = Num(now[i]);
                if (_cAxisX != null) _cAxisX.IsChecked = PluginSettings.StepLayoutX;
                if (_cPad != null) _cPad.IsChecked = PluginSettings.KeyPadZeros;
                // An out-of-range stored mode is clamped into 0 to 2, so exactly one button ends
                // up checked.
                int mode = Math.Max(0, Math.Min(2, PluginSettings.StepHwNo));
                for (int i = 0; i < _hwNoBtn.Length; i++) if (_hwNoBtn[i] != null) _hwNoBtn[i].IsChecked = i == mode;
            }
            finally { _sync = false; }
        }

        // 页 1：分步
        FrameworkElement BuildSplitPage()
        {
            var page = new StackPanel { Orientation = Orientation.Vertical };
            page.Children.Add(LorvitorPaletteKit.SectionHeader("分  步",
                "上面：敲这一步的板件编号（或在图上选板后按「点 选」），按「生 成」出这一步（= 命令行 -3）。\n"
              + "下面：图上已生成的和表里计划的步骤并成一张清单；点一行认出它，行末按钮出线稿 / 改板距 / 转 / 插入 / 删除。\n"
              + "拖行首的「≡」换顺序；每个动作都是一次可撤销操作，按 U 回去。", null, 12.5));
            var gen = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            gen.Children.Add(new TextBlock { Text = "编 号", Width = 44, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim) });
            _inKeys = MakeInput(160, "这一步要装的板件编号，空格分开（如 1 2 3）。");
            gen.Children.Add(_inKeys);
            gen.Children.Add(MakeActBtn("点 选", 56, PickKeysFromModel));
            gen.Children.Add(MakeActBtn("生 成", 62, DoGenerate));
            page.Children.Add(gen);

            var hw = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(26, 4, 0, 0) };
            hw.Children.Add(new TextBlock { Text = "五 金", FontSize = 11.5, Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center, Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim) });
            for (int i = 0; i < _hwNew.Length; i++)
            {
                // Checkbox i stands for StepHardware.AllKeys[i]. All start checked, which
                // ReadHwNew treats as no restriction.
                _hwNew[i] = new CheckBox { Content = StepHardware.AllKeys[i], IsChecked = true, FontSize = 11.5, Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center, Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText) };
                _hwNew[i].Click += (s, e) => RefreshHwNewState();
                hw.Children.Add(_hwNew[i]);
            }
            _hwNewState = new TextBlock { FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center, Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim) };
            hw.Children.Add(_hwNewState);
            // Runs once the boxes exist, so the state text is correct before the first click.
            RefreshHwNewState();
            page.Children.Add(hw);
            page.Children.Add(BuildHwPickNoteRow());
            page.Children.Add(BuildPreStepRow());
            page.Children.Add(BuildStepOrderBar());

            _tblState = new TextBlock { FontSize = 11.5, Margin = new Thickness(2, 6, 0, 6), TextWrapping = TextWrapping.Wrap,
                Foreground = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexText) };
            page.Children.Add(_tblState);
            // 清单上面叠一层透明画布：拖拽时的幽灵和落点缝都画在这层上
            _tblHost = new StackPanel { Orientation = Orientation.Vertical, AllowDrop = true, Background = Brushes.Transparent };
            _tblHost.DragOver += OnStepListDragOver;
            _tblHost.DragLeave += OnStepListDragLeave;
            _tblHost.Drop += OnStepListDrop;
            // The layer ignores hit testing, so drag events pass through to _tblHost underneath it
            // in the same Grid cell.
            _dragLayer = new Canvas { IsHitTestVisible = false };
            var list = new Grid();
            list.Children.Add(_tblHost);
            list.Children.Add(_dragLayer);
            page.Children.Add(list);
            return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = page };
        }

        /// <summary>新一步显示哪几样五金：三样全勾 = 空（不限）；一样不勾 = 「无」。</summary>
        List<string> ReadHwNew()
        {
            var on = new List<string>();
            // Before the page is built, the result is an empty list, the same as no restriction.
            if (_hwNew[0] == null) return on;
            for (int i = 0; i < _hwNew.Length; i++) if (_hwNew[i].IsChecked == true) on.Add(StepHardware.AllKeys[i]);
            if (on.Count == StepHardware.AllKeys.Length) return new List<string>();
            return on.Count == 0 ? new List<string> { StepHardware.KeyNone } : on;
        }

        void RefreshHwNewState()
        {
            if (_hwNewState == null) return;
            string text;
            StepHardware.WantSet(ReadHwNew(), out text);
            // An empty description from WantSet is shown as all hardware displayed.
            _hwNewState.Text = text.Length == 0 ? "三样全显示" : "只显示：" + text;
        }

        /// <summary>「点 选」：图上选中的板 → 编号框。</summary>
        void PickKeysFromModel()
        {
            Document doc = AppCore.DocumentManager.MdiActiveDocument;
            if (doc == null) { ShowReceiptPanel("点选", "需要先打开 DWG。"); return; }
            // With no implied selection an empty array is passed, and the report explains that
            // nothing was picked.
            Db.ObjectId[] ids = TryReadImpliedIds(doc) ?? new Db.ObjectId[0];
            int noKey, product, notSolid;
            List<string> keys;
            using (doc.LockDocument())
            using (Db.Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                keys = StepAssembly.KeysFromIds(doc.Database, tr, ids, out noKey, out product, out notSolid);
                tr.Commit();
            }
            // The key box is overwritten only when at least one key was found, so a failed pick
            // keeps what was typed.
            if (keys.Count > 0) _inKeys.Text = string.Join(" ", keys.ToArray());
            ShowReceiptPanel("点选", StepAssembly.PickedKeysReport(keys, noKey, product, notSolid));
        }

        /// <summary>「生 成」：按编号框生成下一步（表里有这一步就用那一行的参数与选件）。</summary>
        void DoGenerate()
        {
            // Separators are space, plus, comma and the Chinese enumeration comma, with empty
            // entries dropped. For example, "1+2, 3" becomes 1, 2, 3.
            string[] keys = (_inKeys == null ? "" : _inKeys.Text ?? "").Split(new[] { ' ', '+', ',', '、' }, StringSplitOptions.RemoveEmptyEntries);
            if (keys.Length == 0) { ShowReceipt("生成这一步", "编号框是空的 —— 先敲编号（如 1 2 3），或在图上选板后按「点 选」。"); return; }
            var hwSel = ReadHwNew();
            var hwPick = ReadHwPick();
            // Hardware choices and the pre-step flag are read here and captured by the lambda
            // below.
            bool pre = _chkPre != null && _chkPre.IsChecked == true;
            RunAction("生成这一步", doc => RunEdit(doc, (Db.Database db, Db.Transaction tr, out bool ok) =>
            {
                StepRow row = StepAssembly.RowForNextStep(db);
                // A planned row supplies its SepMm. Without one, 0 is passed and DefaultSep
                // decides the distance.
                double sep = StepAssembly.DefaultSep(row != null ? row.SepMm : 0);
                StepAssembly.DemoResult res = StepAssembly.BuildStepDemo(db, tr, StepAssembly.Scan(db, tr, doc.Editor), keys, sep, null, row,
                    hwSel, hwPick, pre);
                // When no step is found, ok is false and RunEdit aborts, so nothing partial is
                // left in the drawing.
                ok = res.Found;
                return StepAssembly.DemoReport(res, sep);
            }));
        }

        void DoPreview()
        {
            RunAction("预览到图上", doc => RunEdit(doc, (Db.Database db, Db.Transaction tr, out bool ok) =>
            {
                // A preview always commits.
                ok = true;
                return StepAssembly.Report(StepAssembly.Preview(db, tr, StepAssembly.Scan(db, tr, doc.Editor)));
            }));
        }

        /// <summary>锁图、一个事务跑一个动作；ok = false 时整批撤回。</summary>
        static string RunEdit(Document doc, StepEdit f)
        {
            using (doc.LockDocument())
            using (Db.Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                bool ok;
                string text = f(doc.Database, tr, out ok);
                if (ok) tr.Commit(); else tr.Abort();
                // A failed regen is ignored, so the report text is still returned after commit or
                // abort.
                try { doc.Editor.Regen(); } catch { }
                return text;
            }
        }

        /// <summary>空位行的虚线外框。</summary>
        static UIElement WrapDashed(StackPanel inner)
        {
            var g = new Grid();
            g.Children.Add(new System.Windows.Shapes.Rectangle { Stroke = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexDim), StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 3 }, RadiusX = 3, RadiusY = 3 });
            // The inset keeps the row content inside the dashed outline.
            inner.Margin = new Thickness(4, 2, 4, 2);
            g.Children.Add(inner);
            return g;
        }

        /// <summary>按住行首「≡」拖过最小拖动距离才算拖：量好各行中线与 Margin，原行变淡，幽灵跟手，松手由 OnStepListDrop 落位。</summary>
        void HookRowDrag(Border row, TextBlock handle, StepView v)
        {
            Point down = new Point();
            bool armed = false;
            // The press point is taken relative to the row. It later sets the ghost's grab offset
            // and the drag threshold.
            handle.MouseLeftButtonDown += (s, e) => { down = e.GetPosition(row); armed = true; };
            handle.MouseMove += (s, e) =>
            {
                // Releasing the button or a running action disarms the drag.
                if (!armed || _busy || e.LeftButton != MouseButtonState.Pressed) { armed = false; return; }
                Point p = e.GetPosition(row);
                // While movement stays under both system thresholds, it is still a click.
                if (Math.Abs(p.X - down.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(p.Y - down.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                armed = false;
                _spDragFrom = v.No;
                _spDragAt = Environment.TickCount;
                _dragMidY.Clear();
                _dragMargin.Clear();
                try
                {
                    foreach (Border b in _spRowBg)
                    {
                        _dragMargin.Add(b.Margin);
                        // Row midpoints are in drag-layer coordinates, which the drop logic
                        // compares with. A row that cannot be translated records -1.
                        try { _dragMidY.Add(b.TranslatePoint(new Point(0, b.ActualHeight / 2), _dragLayer).Y); } catch { _dragMidY.Add(-1); }
                    }
                    _dragRowW = row.ActualWidth; _dragRowH = row.ActualHeight;
                    _dragGrabX = down.X; _dragGrabY = down.Y;
                    _dragSrcRow = row;
                    row.Opacity = DragSourceOpacity;
                    _dragGhost = MakeDragGhost(row);
                    if (_dragGhost != null) _dragLayer.Children.Add(_dragGhost);
                    _dragSlot = new Border { Background = LorvitorPaletteKit.Br(LorvitorPaletteKit.HexAccent), Opacity = 0.5, CornerRadius = new CornerRadius(2),
                        Visibility = Visibility.Collapsed };
                    _dragLayer.Children.Add(_dragSlot);
                    _dragVisualsOk = true;
                    // DoDragDrop blocks until drop or cancel. The payload is the source step
                    // number under RowNoFormat.
                    DragDrop.DoDragDrop(handle, new DataObject(RowNoFormat, v.No), DragDropEffects.Move);
                }
                catch { }
                finally
                {
                    // Visuals are removed even if the drag threw, so the source row does not stay
                    // faded.
                    EndDragVisuals();
                    // 松手那一下的 MouseUp 算拖拽收尾，不算点击
                    _spDragAt = Environment.TickCount;
                }
            };
        }

        /// <summary>
        /// Returns the 1-based position in the list, or 0 when the number is absent. For example,
        /// with rows [3, 5, 7], step 5 gives 2.
        /// </summary>
        int PosOfNo(int no)
        {
            int i = _spRowNos.IndexOf(no);
            return i < 0 ? 0 : i + 1;
        }

        void MoveActiveStep(int delta)
        {
            int pos = PosOfNo(_spSel);
            if (pos <= 0) { SetTableState("先在下面清单里点一行（它会亮起来），再按「↑ 上移 / ↓ 下移」。"); return; }
            // For example, the first row with delta -1 gives 0 and is rejected as already at the
            // top.
            int to = pos + delta;
            if (to < 1 || to > _spRowNos.Count) { SetTableState("第 " + _spSel + " 步已经在" + (to < 1 ? "最上面" : "最下面") + "了。"); return; }
            // 换完序这一步落在第 to 位，步号随之变成 to：仍然亮着它
            _spKeepNo = to;
            // The focused boards are carried over so the moved step can be highlighted again after
            // the list rebuilds.
            _spKeepBoards = _spFocusBoards;
            DoMoveStep(pos, to);
        }

        void InsertAtActive()
        {
            int pos = PosOfNo(_spSel);
            if (pos <= 0) { SetTableState("先在下面清单里点一行（它会亮起来），再按「插 入」—— 空位插在那一行后面。"); return; }
            // The blank slot goes directly after the selected row.
            DoInsertStep(pos + 1);
        }

        void DoInsertStep(int atPos)
        {
            RunAction("插入空位", doc => RunEdit(doc, (Db.Database db, Db.Transaction tr, out bool ok) => StepAssembly.InsertStepAt(db, tr, atPos, out ok)));
        }

        void DoMoveStep(int from, int to)
        {
            // Invalid or no-op moves clear _spKeepNo, so no stale highlight survives.
            if (from <= 0 || to <= 0 || from == to) { _spKeepNo = 0; return; }
            RunAction("换序", doc => RunEdit(doc, (Db.Database db, Db.Transaction tr, out bool ok) => StepAssembly.MoveStepTo(db, tr, from, to, out ok)));
        }

        void DoDeleteStep(StepView v)
        {
            // A blank slot only changes the table. A done step also erases its drawing products.
            string body = v.Blank
                ? "把第 " + v.No + " 步这个空位收回？它后面的步骤编号各减 1（只改表，图上没有它的产物）。"
                : "删掉第 " + v.No + " 步？" + (v.Done ? "它图上的板副本 / 虚线 / 编号 / 五金 /「第N步」标记会一起擦掉；" : "")
                  + "它后面的步骤编号各减 1（表和图一起改）。按 U 能整批回来。";
            // Declining returns before any lock or transaction.
            if (!DeleteConfirm.Ask("第 " + v.No + " 步", body)) { SetTableState("已取消删除，一个字节都没改。"); return; }
            RunAction("删除第 " + v.No + " 步", doc => RunEdit(doc, (Db.Database db, Db.Transaction tr, out bool ok) => StepAssembly.DeleteStepAt(db, tr, v.No, out ok)));
        }

        /// <summary>
        /// Axis code 0, around Z.
        /// </summary>
        void DoRotateStep(int no, bool done) { TurnStep(no, done, 0); }

        /// <summary>
        /// Axis code 1 flips around X, and 2 around Y.
        /// </summary>
        void DoFlipStep(int no, bool done, bool aroundY) { TurnStep(no, done, aroundY ? 2 : 1); }

        /// <summary>axis 0 = 绕 Z 转，1 = 绕 X 翻，2 = 绕 Y 翻；转完把角度记进表（改板距重做时转回这个姿态）。</summary>
        void TurnStep(int no, bool done, int axis)
        {
            // Without drawing products nothing is sent, and the kept highlight is cleared.
            if (!done) { _spKeepNo = 0; SetTableState("图上还没有第 " + no + " 步的产物 —— 没什么可转的（没发命令、也没改任何东西）。"); return; }
            // Rotation around Z uses RotateStepDeg. Both flips use FlipStepDeg.
            double deg = axis == 0 ? StepLineArt.RotateStepDeg : StepLineArt.FlipStepDeg;
            // RememberRot runs after RunEdit has committed and released the lock, and its text is
            // appended to the turn report.
            RunAction((axis == 0 ? "转Z" : axis == 1 ? "转X" : "转Y") + " · 第 " + no + " 步", doc =>
                RunEdit(doc, (Db.Database db, Db.Transaction tr, out bool ok) =>
                {
                    ok = true;
                    return axis == 0 ? StepLineArt.RotateStep(db, tr, no, deg) : axis == 1 ? StepLineArt.FlipStepX(db, tr, no) : StepLineArt.FlipStepY(db, tr, no);
                }) + "\n" + RememberRot(doc.Database, no, axis, deg));
        }

        /// <summary>这一步显示哪几样五金：弹窗勾选，确定后只开关显示（不重画）。</summary>
        void DoHwStep(int no, bool done)
        {
            if (!done) { SetTableState("图上还没有第 " + no + " 步 —— 没有五金可开关。先「生成这一步」。"); return; }
            Document doc = AppCore.DocumentManager.MdiActiveDocument;
            if (doc == null) { SetTableState("需要先打开 DWG。"); return; }
            if (!ExpiryGuard.Allow()) { SetTableState("插件当前不可用（原因已写在命令行）。"); return; }
            List<StepHardware.HwItem> items;
            int unknown;
            using (doc.LockDocument())
            using (Db.Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Hardware is read in its own short transaction. The dialog opens only after the
                // lock is released.
                items = StepHardware.Read(tr, ModelSpace(doc.Database, tr), no, out unknown);
                tr.Commit();
            }
            List<string> sel = HwDialog.Ask(no, items, unknown);
            // A null selection means the dialog was cancelled, so nothing is changed.
            if (sel == null) { SetTableState("第 " + no + " 步的五金：已取消，一件都没改。"); return; }
            RunAction("五金 · 第 " + no + " 步", d => RunEdit(d, (Db.Database db, Db.Transaction tr, out bool ok) =>
            {
                ok = true;
                return StepHardware.Apply(tr, ModelSpace(db, tr), no, StepAssembly.StepLayer, sel);
            }));
        }

        /// <summary>
        /// Model space is opened read-only.
        /// </summary>
        static Db.BlockTableRecord ModelSpace(Db.Database db, Db.Transaction tr) =>
            (Db.BlockTableRecord)tr.GetObject(Db.SymbolUtilityServices.GetBlockModelSpaceId(db), Db.OpenMode.ForRead);

        /// <summary>出这一步的线稿：交给命令行（-4），完整回执在命令行。要在布局里、已进视口。</summary>
        void DoLineArtFor(int no, bool done)
        {
            if (!done) { SetTableState("图上还没有第 " + no + " 步 —— 出不了线稿（没发命令、也没改任何东西）。先「生成这一步」。"); return; }
            Document doc = AppCore.DocumentManager.MdiActiveDocument;
            if (doc == null) { SetTableState("需要先打开 DWG。"); return; }
            if (!ExpiryGuard.Allow()) { SetTableState("插件当前不可用（原因已写在命令行）。"); return; }
            string layout;
            bool inVp;
            // Line art needs a layout with an active viewport. layout and inVp say which condition
            // failed.
            if (!StepLineArt.SpaceAllowsLineArt(out layout, out inVp))
            {
                SetTableState(StepLineArt.IsModelSpace(layout)
                    ? "现在在【模型】空间 —— 出线稿要先切到一个布局、双击进视口，再点一次。"
                    : "已在布局【" + layout + "】，但还没进视口 —— 双击视口（状态栏出现 MSPACE）再点一次。");
                return;
            }
            // The queued flag and tick stamp are set before sending, for code that tracks the
            // pending command.
            _spQueued = true;
            _spQueuedAt = Environment.TickCount;
            // The command runs asynchronously after this handler returns, with the document
            // activated and the command echoed. Its full report appears on the command line.
            doc.SendStringToExecute("PELTAREN_3D_STEP -4 " + no + "\n", true, false, true);
            SetTableState("第 " + no + " 步的线稿已交给命令行（完整回执在命令行，按 F2 看全文）。");
        }
    }
}
