/*
 * Collects packing settings in a window: the hardware bag's box size and orientation, the paper
 * corner and EVA dimensions, and a hatch pattern, scale and angle for each packing material. The
 * constructor seeds every box from PreferencesService.Current or built-in fallbacks, builds the
 * layout, and only then wires the change handlers. The live checks, UpdatePreview and
 * UpdateGapNote, parse input through TryNum and TryAng, show warnings or summaries, and enable or
 * disable OK. Commit re-reads every box, fills the get-only public properties and sets Accepted;
 * callers read those properties once the window closes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Peltaren.Palette

{
    /// <summary>
    /// 包装设置窗口：五金包(一个整体box)尺寸 + 放法 + 纸护角/EVA尺寸，
    /// 再加一组「在步骤线稿上加填充 + 各包材分别用哪种图案(pat库)」。
    /// 包材用【图案】区分，不靠颜色。
    ///
    /// 这里只收集数值；点确定后由调用方读回这些属性再去重排/重画。
    /// </summary>
    public class PackHwDialog : Window
    {
 /// <summary>
 /// Set true only by Commit and false by the cancel button; every other public property keeps its
 /// default until Commit runs, so callers should check this first.
 /// </summary>
 public bool Accepted { get; private set; }
 public bool HwOn        { get; private set; }
 public double HwL { get; private set; }
 public double HwW { get; private set; }
 public double HwH { get; private set; }
 public bool HwUpright { get; private set; }
 public double CornerThk { get; private set; }
 public double CornerArmW { get; private set; }
 public double EvaThk     { get; private set; }
 public double EvaLen1 { get; private set; }
 public double EvaLen2 { get; private set; }

 /// <summary>
 /// Fill settings come as a pattern name plus scale and angle per material; after Commit, names are
 /// upper-cased by PatOf and every scale is above zero.
 /// </summary>
 public bool FillOn { get; private set; }
 public string FillCarton { get; private set; }
 public double FillCartonScale { get; private set; }
 public double FillCartonAngle { get; private set; }
 public string FillCorner { get; private set; }
 public double FillCornerScale { get; private set; }
 public double FillCornerAngle { get; private set; }
 public string FillEva { get; private set; }
 public double FillEvaScale { get; private set; }
 public double FillEvaAngle { get; private set; }
 public string FillFoam { get; private set; }
 public double FillFoamScale { get; private set; }
 public double FillFoamAngle { get; private set; }

 /// <summary>
 /// Controls read back by UpdatePreview, UpdateGapNote and Commit; _banner and _preview report the
 /// hardware size check, _gapNote the corner and EVA check.
 /// </summary>
 private readonly CheckBox    _on;
 private readonly TextBox _l, _w, _h;
 private readonly RadioButton _up, _flat;
 private readonly TextBlock   _banner;
 private readonly TextBlock   _preview;
 private readonly Button      _ok;
 private readonly TextBox _cThk, _cArm;
 private readonly TextBox _eThk, _eL1, _eL2;
 private readonly TextBlock   _gapNote;

 private readonly CheckBox    _fillOn;
 /// <summary>
 /// The carton combo and its scale and angle boxes are created and read by Commit even though their
 /// row is not placed in the visible panel.
 /// </summary>
 private readonly ComboBox    _fCarton, _fCorner, _fEva, _fFoam;
 private readonly TextBox _fCartonS, _fCartonA;
 private readonly TextBox _fCornerS, _fCornerA;
 private readonly TextBox _fEvaS, _fEvaA;
 private readonly TextBox _fFoamS, _fFoamA;

 public PackHwDialog()
 {
  Title = "\u5305\u88c5\u8bbe\u7f6e";
  Width  = 430; Height = 812;
  ResizeMode = ResizeMode.NoResize;
  WindowStartupLocation = WindowStartupLocation.CenterScreen;
  Background = MyLibPackSkin.Bg;
  FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI, Arial");
  ShowInTaskbar = false;

  // 默认尺寸
  double dL = 300, dW = 200, dH = 150;
  bool dUp = true;
  // 初值【跟随首选项】：上次怎么设的，下次打开就怎么起步；没有首选项才落回下面这组兜底。
  bool hwOn = false, fillOn = false;
  // Fallbacks used when there is no preferences object or reading it throws; Commit repeats the
  // same numbers as its last resort.
  double cThk = 5, cArm = 50, eThk = 10, eL1 = 50, eL2 = 50;
  string fCarton = "ANSI31";
  string fCorner = "ANSI37";
  string fEva    = "NET";
  string fFoam   = "HEX";
  const double dScale = 1, dAng = 0;
  double fCS = dScale, fCornerS = dScale, fEvaS = dScale, fFoamS = dScale;
  double fCA = dAng,   fCornerA = dAng,   fEvaA = dAng,   fFoamA = dAng;
  // Any exception while reading preferences is swallowed; values already copied before the throw
  // are kept and the rest stay at the fallbacks above.
  try
  {
   var pr = Peltaren.Services.PreferencesService.Current;
   if (pr != null)
   {
    hwOn = pr.PackHwOn;
    dL = pr.PackHwL; dW = pr.PackHwW; dH = pr.PackHwH; dUp = pr.PackHwUpright;
    cThk = pr.PackCornerThk; cArm = pr.PackCornerArmW;
    eThk = pr.PackEvaThk; eL1 = pr.PackEvaLen1; eL2 = pr.PackEvaLen2;

    fillOn  = pr.PackFillOn;
    fCarton = pr.PackFillCarton; fCS = pr.PackFillCartonScale; fCA = pr.PackFillCartonAngle;
    fCorner = pr.PackFillCorner; fCornerS = pr.PackFillCornerScale; fCornerA = pr.PackFillCornerAngle;
    fEva    = pr.PackFillEva;    fEvaS = pr.PackFillEvaScale;    fEvaA = pr.PackFillEvaAngle;
    fFoam   = pr.PackFillFoam;   fFoamS = pr.PackFillFoamScale;  fFoamA = pr.PackFillFoamAngle;
   }
  }
  catch { }

  var root = new StackPanel { Margin = new Thickness(16, 14, 16, 12) };

  root.Children.Add(MyLibPackSkin.Txt("\u5305 \u88c5 \u8bbe \u7f6e", 14, MyLibPackSkin.TextMain));
  var sub = MyLibPackSkin.Txt("五金包按一个整体放进包装：给三边尺寸、选竖放还是横放，它就跟着板件一起参与排包。落在第几层由算法自己定。", 10.5, MyLibPackSkin.TextDim, true);
  sub.Margin = new Thickness(0, 4, 0, 12);
  root.Children.Add(sub);

  // ---------------- 五金包 ----------------
  _on = new CheckBox {
   Content = "\u653e\u4e00\u4e2a\u4e94\u91d1\u5305\u5230\u5305\u88c5\u91cc",
   IsChecked = hwOn,
   Foreground = MyLibPackSkin.TextMain, FontSize = 12,
   VerticalContentAlignment = VerticalAlignment.Center,
   Margin = new Thickness(0, 0, 0, 12)
  };
  // Hooked after the initializer has already set IsChecked, so construction does not run a preview
  // before _banner, _preview and _ok exist.
  _on.Checked   += (s, e) => UpdatePreview();
  _on.Unchecked += (s, e) => UpdatePreview();
  root.Children.Add(_on);

  // Each row adds itself to root and returns its text box; values show with at most one decimal,
  // so a stored 12.34 appears as 12.3 and is read back that way if left untouched.
  _l = AddDimRow(root, "\u957f", dL);
  _w = AddDimRow(root, "\u5bbd", dW);
  _h = AddDimRow(root, "\u9ad8", dH);

  var posRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
  var posLbl = MyLibPackSkin.Txt("\u6446\u653e", 12, MyLibPackSkin.TextMain);
  posLbl.VerticalAlignment = VerticalAlignment.Center;
  posLbl.Margin = new Thickness(0, 0, 10, 0);
  posLbl.Width = 34;
  posRow.Children.Add(posLbl);
  // Exactly one radio starts checked because the two calls receive dUp and its negation.
  _up   = MakeRadio("\u7ad6\u653e\uff08\u9ad8\u671d\u4e0a\uff09", dUp);
  _flat = MakeRadio("\u6a2a\u653e\uff08\u6700\u6241\u90a3\u6761\u8fb9\u5f53\u539a\u5ea6\uff09", !dUp);
  posRow.Children.Add(_up);
  _flat.Margin = new Thickness(14, 0, 0, 0);
  posRow.Children.Add(_flat);
  root.Children.Add(posRow);

  // Stays empty until UpdatePreview finds a problem; it sits above _preview so either a warning or
  // the size summary is shown.
  _banner = MyLibPackSkin.Txt("", 10.5, MyLibPackSkin.Warn, true);
  _banner.Margin = new Thickness(0, 12, 0, 0);
  root.Children.Add(_banner);

  _preview = MyLibPackSkin.Txt("", 11, MyLibPackSkin.Accent, true);
  _preview.Margin = new Thickness(0, 4, 0, 0);
  root.Children.Add(_preview);

  // ---------------- 护角 / EVA ----------------
  var split = new Border { Height = 1, Background = MyLibPackSkin.BorderClr,
      Margin = new Thickness(0, 14, 0, 10) };
  root.Children.Add(split);
  root.Children.Add(MyLibPackSkin.Txt("\u7eb8 \u62a4 \u89d2 \u4e0e E V A", 12.5, MyLibPackSkin.TextMain));
  var sub2 = MyLibPackSkin.Txt("这几项决定箱内壁到板堆之间那一圈有多厚 —— 改了它，箱子的外形尺寸会跟着变。", 10.5, MyLibPackSkin.TextDim, true);
  sub2.Margin = new Thickness(0, 3, 0, 8);
  root.Children.Add(sub2);

  _cThk = AddDimRow(root, "\u62a4\u89d2\u539a", cThk);
  _cArm = AddDimRow(root, "\u62a4\u89d2\u5bbd", cArm);
  _eThk = AddDimRow(root, "EVA\u539a",     eThk);
  _eL1  = AddDimRow(root, "EVA\u957f1",    eL1);
  _eL2  = AddDimRow(root, "EVA\u957f2",    eL2);

  _gapNote = MyLibPackSkin.Txt("", 10.5, MyLibPackSkin.Accent, true);
  _gapNote.Margin = new Thickness(0, 6, 0, 0);
  root.Children.Add(_gapNote);

  // ---------------- 填充 ----------------
  var split2 = new Border { Height = 1, Background = MyLibPackSkin.BorderClr,
      Margin = new Thickness(0, 14, 0, 10) };
  root.Children.Add(split2);
  root.Children.Add(MyLibPackSkin.Txt("\u5305 \u6750 \u586b \u5145", 12.5, MyLibPackSkin.TextMain));
  var sub3 = MyLibPackSkin.Txt("在步骤线稿上给护角 / EVA / 泡沫加填充，靠图案区分（不靠颜色）。", 10.5, MyLibPackSkin.TextDim, true);
  sub3.Margin = new Thickness(0, 3, 0, 8);
  root.Children.Add(sub3);

  _fillOn = new CheckBox {
   Content = "\u5728\u7ebf\u7a3f\u4e0a\u52a0\u586b\u5145",
   IsChecked = fillOn,
   Foreground = MyLibPackSkin.TextMain, FontSize = 12,
   VerticalContentAlignment = VerticalAlignment.Center,
   Margin = new Thickness(0, 0, 0, 8)
  };
  root.Children.Add(_fillOn);

  // 列头：包材/名/比例/角度，跟它用的 ComboBox/TextBox 列宽一致
  var hdr = new Grid { Margin = new Thickness(0, 0, 0, 3) };
  hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
  hdr.ColumnDefinitions.Add(new ColumnDefinition());
  hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
  hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
  var hLab = MyLibPackSkin.Txt("包材", 10.5, MyLibPackSkin.TextDim, true);
  Grid.SetColumn(hLab, 0); hdr.Children.Add(hLab);
  var hPat = MyLibPackSkin.Txt("图案名", 10.5, MyLibPackSkin.TextDim, true);
  hPat.Margin = new Thickness(0, 0, 6, 0);
  Grid.SetColumn(hPat, 1); hdr.Children.Add(hPat);
  var hSc = MyLibPackSkin.Txt("比例", 10.5, MyLibPackSkin.TextDim, true);
  hSc.Margin = new Thickness(0, 0, 6, 0);
  Grid.SetColumn(hSc, 2); hdr.Children.Add(hSc);
  var hAn = MyLibPackSkin.Txt("角度", 10.5, MyLibPackSkin.TextDim, true);
  Grid.SetColumn(hAn, 3); hdr.Children.Add(hAn);
  root.Children.Add(hdr);

  // This row is built into a new Grid that is never added to root, so the carton controls are not
  // shown; Commit still reads them, so the carton fill comes out as the seeded values after
  // display formatting.
  AddFillRow(new Grid(), "\u7eb8\u7bb1", fCarton, fCS, fCA,
      out _fCarton, out _fCartonS, out _fCartonA);
  // 纸箱不默认填充：默认一铺会把箱壳盖住，里面装的板件反而看不见。
  var cNote = MyLibPackSkin.Txt("纸箱：不填（箱壳留白，免得图案压住里面的板件）",
                                 10.5, MyLibPackSkin.TextDim, true);
  cNote.Margin = new Thickness(0, 2, 0, 6);
  root.Children.Add(cNote);

  AddFillRow(root, "\u62a4\u89d2", fCorner, fCornerS, fCornerA,
      out _fCorner, out _fCornerS, out _fCornerA);
  AddFillRow(root, "EVA",  fEva,  fEvaS,  fEvaA,
      out _fEva, out _fEvaS, out _fEvaA);
  AddFillRow(root, "\u6ce1\u6cab", fFoam, fFoamS, fFoamA,
      out _fFoam, out _fFoamS, out _fFoamA);

  var patNote = MyLibPackSkin.Txt("图案名照 CAD 的 acad.pat 填：ANSI31 斜线 / ANSI37 交叉 / NET 网格 / HEX 六边形 / SOLID 实心",
      10, MyLibPackSkin.TextDim, true);
  patNote.Margin = new Thickness(0, 4, 0, 0);
  patNote.TextWrapping = TextWrapping.Wrap;
  root.Children.Add(patNote);

  // ---------------- 底栏 ----------------
  var cancel = MyLibPackSkin.MakeButton("\u53d6 \u6d88", 88, MyLibPackSkin.Neutral, MyLibPackSkin.TextMain);
  cancel.Margin = new Thickness(0, 0, 8, 0);
  // Cancel only clears Accepted and closes; DialogResult is left unset.
  cancel.Click += (s, e) => { Accepted = false; Close(); };
  _ok = MyLibPackSkin.MakeButton("\u786e \u5b9a", 96, MyLibPackSkin.Accent, MyLibPackSkin.AccentInk);
  _ok.Click += (s, e) => Commit();
  var foot = MyLibPackSkin.ButtonRow(cancel, _ok);
  foot.Margin = new Thickness(0, 14, 0, 0);
  root.Children.Add(foot);

  // The window has a fixed height and cannot be resized, so the panel sits in a vertical-only
  // ScrollViewer to keep the lower rows reachable.
  Content = new ScrollViewer {
   Content = root,
   VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
   HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
  };

  // Handlers are attached only after every control exists and its initial text is set, so building
  // the rows does not fire them against half-built state.
  _l.TextChanged += (s, e) => UpdatePreview();
  _w.TextChanged += (s, e) => UpdatePreview();
  _h.TextChanged += (s, e) => UpdatePreview();
  // Only Checked is hooked: the two radios share a group, so switching to one fires Checked on
  // that one.
  _up.Checked   += (s, e) => UpdatePreview();
  _flat.Checked += (s, e) => UpdatePreview();

  _cThk.TextChanged += (s, e) => UpdateGapNote();
  _cArm.TextChanged += (s, e) => UpdateGapNote();
  _eThk.TextChanged += (s, e) => UpdateGapNote();
  _eL1.TextChanged  += (s, e) => UpdateGapNote();
  _eL2.TextChanged  += (s, e) => UpdateGapNote();

  // Once the window is loaded, the length box gets focus with its text selected; any failure is
  // ignored.
  Loaded += (s, e) => { try { _l.Focus(); _l.SelectAll(); } catch { } };

  // Both checks run once so the banner, preview, gap note and OK state match the seeded values
  // before any typing.
  UpdatePreview();
  UpdateGapNote();
 }

 // ---------------- 护角/EVA 回读数字 ----------------
 // 几格都回读成大于 0 的数字时，提示每边让出的余量；有一格不对就给警告。
 private void UpdateGapNote()
 {
  // Guards against a call arriving before _gapNote has been assigned.
  if (_gapNote == null) return;
  double ct, ca, et, e1, e2;
  // All five boxes must pass TryNum, including arm width and both EVA lengths, even though only
  // the two thicknesses enter the sum below.
  if (!TryNum(_cThk.Text, out ct) || !TryNum(_cArm.Text, out ca)
      || !TryNum(_eThk.Text, out et) || !TryNum(_eL1.Text, out e1) || !TryNum(_eL2.Text, out e2))
  {
   _gapNote.Text = "\u26a0 \u62a4\u89d2 / EVA \u8fd9\u51e0\u683c\u90fd\u8981\u586b\u5927\u4e8e 0 \u7684\u6570\u5b57\uff08\u53ea\u586b\u6570\u5b57\uff0c\u5355\u4f4d mm\uff09";
   _gapNote.Foreground = MyLibPackSkin.Warn;
   return;
  }
  // The allowance per side is corner thickness plus EVA thickness, doubled per axis; for example 5
  // and 10 give 15 mm per side and 30 mm along each direction.
  _gapNote.Foreground = MyLibPackSkin.Accent;
  _gapNote.Text = string.Format(
      "\u2714 \u6bcf\u8fb9\u8ba9\u51fa \u62a4\u89d2 {0:0.#} \uff0b EVA {1:0.#} = {2:0.#} mm\u3000\u21d2\u3000\u7bb1\u5185\u6bd4\u677f\u5806\u6bcf\u8fb9\u5927 {2:0.#} mm\uff08\u4e24\u65b9\u5411\u5404\u591a {3:0.#} mm\uff09",
      ct, et, ct + et, (ct + et) * 2);
 }

 // ---------------- 小工具 ----------------
 private static TextBox AddDimRow(Panel root, string label, double val)
 {
  // Three columns: a 48-wide label, a stretching text box, and an auto-sized unit label.
  var g = new Grid { Margin = new Thickness(0, 0, 0, 6) };
  g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
  g.ColumnDefinitions.Add(new ColumnDefinition());
  g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
  var lb = MyLibPackSkin.Txt(label, 12, MyLibPackSkin.TextMain);
  lb.VerticalAlignment = VerticalAlignment.Center;
  Grid.SetColumn(lb, 0); g.Children.Add(lb);
  // Invariant culture keeps the decimal separator a dot, which is what TryAng parses back.
  var tb = MyLibPackSkin.PathBox(val.ToString("0.#", CultureInfo.InvariantCulture));
  Grid.SetColumn(tb, 1); g.Children.Add(tb);
  var un = MyLibPackSkin.Txt("mm", 11, MyLibPackSkin.TextDim);
  un.VerticalAlignment = VerticalAlignment.Center;
  un.Margin = new Thickness(6, 0, 0, 0);
  Grid.SetColumn(un, 2); g.Children.Add(un);
  root.Children.Add(g);
  return tb;
 }

 // 一行「包材 / 图案名(可编辑下拉) / 比例 / 角度」
 // 下拉项来自 PatLib.Names，每一项带一个图案缩略图。
 private static void AddFillRow(Panel root, string label, string pat, double scale, double ang,
                                 out ComboBox bp, out TextBox bs, out TextBox ba)
 {
  // Column widths match the header grid built in the constructor, so the header labels line up
  // over the pattern, scale and angle columns.
  var g = new Grid { Margin = new Thickness(0, 0, 0, 4) };
  g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
  g.ColumnDefinitions.Add(new ColumnDefinition());
  g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
  g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });

  var lab = MyLibPackSkin.Txt(label, 11.5, MyLibPackSkin.TextMain);
  lab.VerticalAlignment = VerticalAlignment.Center;
  Grid.SetColumn(lab, 0); g.Children.Add(lab);

  bp = PatCombo(pat);
  Grid.SetColumn(bp, 1); g.Children.Add(bp);

  // Scale shows up to two decimals and angle up to one, so a stored scale of 0.333 appears and is
  // committed as 0.33 unless edited.
  bs = MyLibPackSkin.PathBox(scale.ToString("0.##", CultureInfo.InvariantCulture));
  bs.FontSize = 11; bs.Margin = new Thickness(0, 0, 6, 0);
  Grid.SetColumn(bs, 2); g.Children.Add(bs);

  ba = MyLibPackSkin.PathBox(ang.ToString("0.#", CultureInfo.InvariantCulture));
  ba.FontSize = 11;
  Grid.SetColumn(ba, 3); g.Children.Add(ba);

  root.Children.Add(g);
 }

 /// <summary>
 /// 图案名下拉：展开时列出 PatLib.Names，每一项左边是那条图案的小缩略图；
 /// 可编辑，照样允许手输一个不在列表里的自定义名。
 /// </summary>
 private static ComboBox PatCombo(string cur)
 {
  // Editable, so a pattern name that is not in the list can still be typed and kept.
  var cb = new ComboBox {
   IsEditable = true,
   IsTextSearchEnabled = true,
   FontSize = 11,
   Height = 25,
   Margin = new Thickness(0, 0, 6, 0),
   Background = MyLibPackSkin.CtrlBg,
   Foreground = MyLibPackSkin.TextMain,
   BorderBrush = MyLibPackSkin.BorderClr,
   Padding = new Thickness(3, 1, 3, 1),
   VerticalContentAlignment = VerticalAlignment.Center
  };
  // 套用皮肤的下拉样式
  MyLibPackSkin.FixCombo(cb);
  // If the pattern library or a swatch throws, the list stays partly or fully empty, but the box
  // remains editable with the current name.
  try
  {
   // Each item shows a swatch next to the name and keeps the plain name in Tag for matching and
   // for the edit text.
   foreach (string name in Peltaren.Services.PatLib.Names)
   {
    var pn = new StackPanel { Orientation = Orientation.Horizontal };
    var sw = new Peltaren.Services.PatSwatch(name, 44, 18) { Margin = new Thickness(0, 0, 6, 0) };
    pn.Children.Add(sw);
    var tb = new TextBlock { Text = name, FontSize = 11.5,
        Foreground = MyLibPackSkin.TextMain, VerticalAlignment = VerticalAlignment.Center };
    pn.Children.Add(tb);
    cb.Items.Add(new ComboBoxItem { Content = pn, Tag = name, ToolTip = name });
   }
  }
  catch { }
  // 真正编辑框里填进去的是 Tag（纯文本图案名）—— Content 那条 StackPanel 只是展示给人看的
  cb.SelectionChanged += (s, e) =>
  {
   // Copies Tag into the edit text so a picked item shows the plain pattern name, not text derived
   // from its StackPanel content.
   if (cb.SelectedItem is ComboBoxItem it && it.Tag != null)
    cb.Text = it.Tag.ToString();
  };
  // Null becomes empty and surrounding spaces are dropped before the name is shown or matched.
  string p = (cur ?? "").Trim();
  cb.Text = p;
  // 当前名就在清单里的话直接把下拉对上
  foreach (var o in cb.Items)
   if (o is ComboBoxItem it && string.Equals(it.Tag as string, p, StringComparison.OrdinalIgnoreCase))
   {
    // The match ignores case, so a stored "ansi31" selects a listed ANSI31 item and the text takes
    // the listed spelling; with no match nothing is selected and the text stays as given.
    cb.SelectedItem = it;
    cb.Text = it.Tag as string;
    break;
   }
  return cb;
 }

 private static RadioButton MakeRadio(string text, bool check)
 {
  // The shared GroupName makes the two orientation radios mutually exclusive.
  var r = new RadioButton {
   Content = text, IsChecked = check,
   Foreground = MyLibPackSkin.TextMain, FontSize = 11.5,
   GroupName = "HwPos",
   VerticalContentAlignment = VerticalAlignment.Center,
   Cursor = System.Windows.Input.Cursors.Hand
  };
  return r;
 }

 /// <summary>
 /// Checks length, width and height in that order, stops at the first failure and puts that box's
 /// label in bad; the outputs are preset so every path assigns them.
 /// </summary>
 private bool ReadDims(out double l, out double w, out double h, out string bad)
 {
  l = w = h = 0; bad = null;
  if (!TryNum(_l.Text, out l)) { bad = "\u957f"; return false; }
  if (!TryNum(_w.Text, out w)) { bad = "\u5bbd"; return false; }
  if (!TryNum(_h.Text, out h)) { bad = "\u9ad8"; return false; }
  return true;
 }

 /// <summary>
 /// Trims and upper-cases the typed name, so " net " becomes NET; empty or whitespace-only text
 /// yields the fallback instead.
 /// </summary>
 private static string PatOf(string text, string fallback)
 {
  string s = (text ?? "").Trim().ToUpperInvariant();
  return s.Length > 0 ? s : fallback;
 }

 /// <summary>
 /// Runs TryAng and then rejects zero and negatives, so "-3" and "0" fail while "０.５" gives 0.5.
 /// </summary>
 private static bool TryNum(string s, out double v)
 {
  if (!TryAng(s, out v)) return false;
  // Every size and scale box must parse to a finite value above zero. Zero, negatives, NaN and infinity
  // all count as unreadable, so callers either show a warning or fall back to a stored value.
  if (v <= 0) return false;
  return true;
 }

 // Angles read like TryNum, but zero and negative values are allowed; only NaN and infinity are rejected.
 private static bool TryAng(string s, out double v)
 {
  v = 0;
  // Null, empty and whitespace-only text fail before any parsing.
  if (string.IsNullOrWhiteSpace(s)) return false;
  // Full-width and ideographic full stops become a decimal point, and the loop maps full-width
  // digits to ASCII, so "１２。５" parses as 12.5.
  s = s.Trim().Replace('．', '.').Replace('。', '.');
  var sb = new StringBuilder(s.Length);
  foreach (char c in s)
   sb.Append(c >= '\uff10' && c <= '\uff19' ? (char)('0' + (c - '\uff10')) : c);
  // NumberStyles.Float accepts a sign, a decimal point and an exponent but not thousands
  // separators, so "1e3" reads as 1000 and "1,000" fails.
  if (!double.TryParse(sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
   return false;
  // Overlarge input such as "1e400" ends up rejected whether the parse fails or yields infinity.
  return !double.IsNaN(v) && !double.IsInfinity(v);
 }

 private Peltaren.Services.PackLayout.Options Snapshot()
 {
  // Fills in only the hardware size and orientation; every other option keeps what the Options
  // constructor gives it, and the sizes also keep those defaults when ReadDims fails.
  var o = new Peltaren.Services.PackLayout.Options();
  double l, w, h; string bad;
  if (ReadDims(out l, out w, out h, out bad))
  {
   o.HwL = l; o.HwW = w; o.HwH = h;
  }
  o.HwUpright = _up.IsChecked == true;
  return o;
 }

 private void UpdatePreview()
 {
  // en says whether a bag will be placed; bad sizes block OK only then, so a switched-off bag
  // never stops the other settings from being saved.
  bool en = _on.IsChecked == true;
  double l, w, h; string bad;
  if (!ReadDims(out l, out w, out h, out bad))
  {
   _banner.Text = "⚠「" + (bad ?? "尺寸") + "」不是一个大于 0 的数字（只填数字，或先留空）";
   _preview.Text = "";
   _ok.IsEnabled = !en;
   return;
  }
  double sL, sW, sH;
  // HwSizeOf turns the snapshot into the layout footprint and vertical height; when it rejects the
  // size, the warning says the bag will be skipped, but OK stays enabled.
  if (!Peltaren.Services.PackLayout.HwSizeOf(Snapshot(), out sL, out sW, out sH))
  {
   _banner.Text = "⚠ 尺寸太小或无效，五金包将不会被放置";
   _preview.Text = "";
   _ok.IsEnabled = true;
   return;
  }
  _banner.Text = "";
  bool up = _up.IsChecked == true;
  // The three numbers come from HwSizeOf rather than straight from the boxes, so they reflect the
  // chosen orientation.
  _preview.Text = string.Format(
   "\u2714 排布占用 {0:0.#} × {1:0.#} mm，竖直高度 {2:0.#} mm\u3000——\u3000{3}",
   sL, sW, sH, up ? "竖放：高那条边朝上" : "横放：三条边里最扁的那条当厚度");
  _ok.IsEnabled = true;
 }

 private void Commit()
 {
  double l, w, h; string bad;
  // With the bag on, bad sizes stop the commit with a message naming the first bad box; with it
  // off, they fall back to fixed 300, 200 and 150 rather than to preferences.
  if (!ReadDims(out l, out w, out h, out bad))
  {
   if (_on.IsChecked == true)
   {
    MessageBox.Show(this, "\u300c" + bad + "\u300d\u8981\u586b\u4e00\u4e2a\u5927\u4e8e 0 \u7684\u6570\u5b57\u3002", "\u5305\u88c5\u8bbe\u7f6e",
     MessageBoxButton.OK, MessageBoxImage.Warning);
    return;
   }
   l = 300; w = 200; h = 150;
  }
  HwOn = _on.IsChecked == true;
  HwL = l; HwW = w; HwH = h;
  HwUpright = _up.IsChecked == true;

  double d;
  // 这几格没回读出来时，用首选项里上次存下来的那一版补。
  var pr = Peltaren.Services.PreferencesService.Current;
  // Each value resolves in order: the typed value, then the saved preference, then the hard-coded
  // default. A box left empty or unreadable therefore silently keeps the last saved setting.
  CornerThk = TryNum(_cThk.Text, out d) ? d : (pr != null ? pr.PackCornerThk : 5);
  CornerArmW= TryNum(_cArm.Text, out d) ? d : (pr != null ? pr.PackCornerArmW : 50);
  EvaThk    = TryNum(_eThk.Text, out d) ? d : (pr != null ? pr.PackEvaThk : 10);
  EvaLen1   = TryNum(_eL1.Text,  out d) ? d : (pr != null ? pr.PackEvaLen1 : 50);
  EvaLen2   = TryNum(_eL2.Text,  out d) ? d : (pr != null ? pr.PackEvaLen2 : 50);

  FillOn       = _fillOn.IsChecked == true;
  // Pattern names go through PatOf, scales through TryNum and angles through TryAng, so an angle
  // of 0 or below is kept while a scale must be above zero.
  FillCarton   = PatOf(_fCarton.Text, pr != null ? pr.PackFillCarton : "ANSI31");
  FillCartonScale = TryNum(_fCartonS.Text, out d) ? d : (pr != null ? pr.PackFillCartonScale : 1);
  FillCartonAngle = TryAng(_fCartonA.Text, out d) ? d : (pr != null ? pr.PackFillCartonAngle : 0);
  FillCorner   = PatOf(_fCorner.Text, pr != null ? pr.PackFillCorner : "ANSI37");
  FillCornerScale = TryNum(_fCornerS.Text, out d) ? d : (pr != null ? pr.PackFillCornerScale : 1);
  FillCornerAngle = TryAng(_fCornerA.Text, out d) ? d : (pr != null ? pr.PackFillCornerAngle : 0);
  FillEva      = PatOf(_fEva.Text, pr != null ? pr.PackFillEva : "NET");
  FillEvaScale = TryNum(_fEvaS.Text, out d) ? d : (pr != null ? pr.PackFillEvaScale : 1);
  FillEvaAngle = TryAng(_fEvaA.Text, out d) ? d : (pr != null ? pr.PackFillEvaAngle : 0);
  FillFoam     = PatOf(_fFoam.Text, pr != null ? pr.PackFillFoam : "HEX");
  FillFoamScale= TryNum(_fFoamS.Text, out d) ? d : (pr != null ? pr.PackFillFoamScale : 1);
  FillFoamAngle= TryAng(_fFoamA.Text, out d) ? d : (pr != null ? pr.PackFillFoamAngle : 0);

  // Accepted is set before DialogResult, and setting DialogResult is wrapped because WPF throws
  // when the window was not opened with ShowDialog; Accepted holds the outcome either way.
  Accepted = true;
  try { DialogResult = true; } catch { }
  Close();
 }
  }
}
