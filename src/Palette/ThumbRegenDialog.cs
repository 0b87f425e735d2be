/*
 * Builds a dialog that lists the given blocks, one checkable row each, and regenerates six-view
 * thumbnails for the checked ones, one block after another. Each row starts from a remembered
 * local dwg path if ThumbRegen still has one whose file exists; otherwise it uses the server copy.
 * The per-row buttons change that choice and persist it through ThumbRegen. RunAsync snapshots the
 * checked rows and locks the run and close buttons, plus every row's buttons through the
 * Action<bool> kept in each row border's Tag. It then awaits ThumbRegen.RegenAsync per block,
 * reading the shared _stop flag only between blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Peltaren.Models;
using Peltaren.Services;

namespace Peltaren.Palette;

/// <summary>
/// 批量重出六视图缩略图：选图块，每件默认用服务器上自己那份 dwg 跑一遍。
/// </summary>
public class ThumbRegenDialog : Window
{
  // —— 配色 ——
  private static readonly Brush Bg          = new SolidColorBrush(Color.FromRgb(0x21, 0x28, 0x30));
  private static readonly Brush PanelBg     = new SolidColorBrush(Color.FromRgb(0x1e, 0x25, 0x30));
  private static readonly Brush CtrlBg      = new SolidColorBrush(Color.FromRgb(0x16, 0x1b, 0x22));
  private static readonly Brush BorderClr   = new SolidColorBrush(Color.FromRgb(0x3a, 0x42, 0x50));
  private static readonly Brush TextMain    = new SolidColorBrush(Color.FromRgb(0xe6, 0xed, 0xf3));
  private static readonly Brush TextDim     = new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8));
  private static readonly Brush Accent      = new SolidColorBrush(Color.FromRgb(0x2d, 0xd4, 0xbf));
  private static readonly Brush AccentInk   = new SolidColorBrush(Color.FromRgb(0x03, 0x20, 0x1c));
  private static readonly Brush Warn        = new SolidColorBrush(Color.FromRgb(0xf5, 0x9e, 0x0b));
  private static readonly Brush Err         = new SolidColorBrush(Color.FromRgb(0xf8, 0x71, 0x71));

  /// <summary>
  /// Holds one block together with the row widgets that RunAsync and UpdateSource write to; rows
  /// are created only in AddRow.
  /// </summary>
  private sealed class Row
  {
    public BlockInfo Block = null!;
    public CheckBox Check = null!;
    public TextBlock Source = null!;
    public TextBlock Result = null!;
    public string? LocalDwg;        // null = 用服务器上自己那份
  }

  private readonly PeltarenHttpClient _http;
  private readonly CacheService _cache;
  /// <summary>
  /// _rows and _list.Children are filled together in AddRow, so they hold the same rows in the same
  /// order; RunAsync reads checkboxes through _rows and finds the button toggles through _list.
  /// </summary>
  private readonly List<Row> _rows = new();
  private readonly StackPanel _list = new();
  private readonly TextBlock _status = new();
  private readonly TextBlock _counter = new();
  private readonly ProgressBar _bar = new();
  private Button _btnRun = null!;
  private Button _btnStop = null!;
  private Button _btnClose = null!;
  /// <summary>
  /// Set by Stop and Close, cleared at the start of each run, and tested only before each block
  /// starts.
  /// </summary>
  private volatile bool _stop;

  public ThumbRegenDialog(PeltarenHttpClient http, CacheService cache, List<BlockInfo> blocks)
  {
    _http = http;
    _cache = cache;
    Title = "批量重出六视图";
    Width = 720;
    Height = 520;
    Background = Bg;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    ResizeMode = ResizeMode.CanResize;

    var root = new DockPanel { Margin = new Thickness(14) };

    // 说明
    var help = new TextBlock
    {
      Text = "把整个图库的六视图缩略图重出一遍。\n"
           + "每件默认用**服务器上自己那份 dwg**；曾经选过本地 dwg 的件，优先用本地那份（一般是刚改过的）。",
      Foreground = TextDim, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
      Margin = new Thickness(0, 0, 0, 8),
    };
    DockPanel.SetDock(help, Dock.Top);
    root.Children.Add(help);

    // 列表区（带边框滚动）
    var frame = new Border
    {
      Background = PanelBg,
      BorderBrush = BorderClr,
      BorderThickness = new Thickness(1),
      CornerRadius = new CornerRadius(6),
      Padding = new Thickness(6),
      Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list },
    };
    root.Children.Add(frame);

    // 底栏
    var bottom = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
    DockPanel.SetDock(bottom, Dock.Bottom);

    var statusRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
    _status.Text = "就绪";
    _status.Foreground = TextDim;
    _status.FontSize = 12.5;
    _status.VerticalAlignment = VerticalAlignment.Center;
    _counter.Foreground = TextDim;
    _counter.FontSize = 12.5;
    _counter.Margin = new Thickness(10, 0, 0, 0);
    _counter.VerticalAlignment = VerticalAlignment.Center;
    // Docked right before _status is added, so the counter keeps the right edge and the status
    // text, as the last child, takes the remaining width.
    DockPanel.SetDock(_counter, Dock.Right);
    statusRow.Children.Add(_counter);
    statusRow.Children.Add(_status);
    bottom.Children.Add(statusRow);

    _bar.Height = 6;
    _bar.Minimum = 0;
    _bar.Foreground = Accent;
    _bar.Background = CtrlBg;
    _bar.BorderBrush = BorderClr;
    _bar.Margin = new Thickness(0, 0, 0, 10);
    bottom.Children.Add(_bar);

    var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

    var btnAll  = MkBtn("全选", false);
    // Select-all and select-none stay enabled during a run but only affect the next run, because
    // RunAsync works on a list taken at its start.
    btnAll.Click  += (_, _) => { foreach (var r in _rows) r.Check.IsChecked = true; };
    var btnNone = MkBtn("全不选", false);
    btnNone.Click += (_, _) => { foreach (var r in _rows) r.Check.IsChecked = false; };

    _btnRun = MkBtn("批量重出选中", true);
    _btnRun.Click += async (_, _) => await RunAsync();
    _btnStop = MkBtn("停止", false);
    _btnStop.IsEnabled = false;
    // Only raises the flag; the loop sees it before the next block, which is why the status says
    // it waits for the current block.
    _btnStop.Click += (_, _) => { _stop = true; _status.Text = "正在停止（等当前这一件跑完）…"; };
    _btnClose = MkBtn("关闭", false);
    _btnClose.Click += (_, _) => { _stop = true; Close(); };

    btnRow.Children.Add(btnAll);
    btnRow.Children.Add(btnNone);
    btnRow.Children.Add(_btnStop);
    btnRow.Children.Add(_btnRun);
    btnRow.Children.Add(_btnClose);
    bottom.Children.Add(btnRow);

    root.Children.Add(bottom);

    Content = root;

    // Rows are added after the layout is built, so the counter shows the total of the passed
    // blocks until a run replaces it with progress.
    foreach (var b in blocks) AddRow(b);
    _counter.Text = $"共 {_rows.Count} 件";
  }

  /// <summary>
  /// Shared button factory: primary buttons get the accent fill with dark text, the others the
  /// control background; AddRow shrinks its row buttons after calling it.
  /// </summary>
  private static Button MkBtn(string text, bool primary) => new()
  {
    Content = text,
    Height = 30,
    MinWidth = 76,
    Margin = new Thickness(6, 0, 0, 0),
    Padding = new Thickness(10, 0, 10, 0),
    Background = primary ? Accent : CtrlBg,
    Foreground = primary ? AccentInk : TextMain,
    BorderBrush = primary ? Accent : BorderClr,
    BorderThickness = new Thickness(1),
    Cursor = Cursors.Hand,
  };

  private void AddRow(BlockInfo b)
  {
    var row = new Row { Block = b };
    // 曾经选过本地 dwg 的件：记着那个路径
    var remembered = ThumbRegen.RememberedDwg(b.Code);
    // A remembered path is used only if the file still exists; otherwise LocalDwg stays null and
    // the row falls back to the server copy, while the remembered entry itself is left as it is.
    if (!string.IsNullOrEmpty(remembered) && File.Exists(remembered)) row.LocalDwg = remembered;

    var outer = new Border
    {
      Background = Brushes.Transparent,
      Padding = new Thickness(6, 5, 6, 5),
      BorderBrush = new SolidColorBrush(Color.FromRgb(0x2a, 0x32, 0x3e)),
      BorderThickness = new Thickness(0, 0, 0, 1),
    };

    var grid = new Grid();
    // Columns: checkbox, code at a fixed 170 width with ellipsis, source text taking the remaining
    // width, result label, then the two row buttons.
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

    row.Check = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    Grid.SetColumn(row.Check, 0);
    grid.Children.Add(row.Check);

    var code = new TextBlock
    {
      Text = b.Code, Foreground = TextMain, FontSize = 13, FontWeight = FontWeights.SemiBold,
      VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
    };
    Grid.SetColumn(code, 1);
    grid.Children.Add(code);

    row.Source = new TextBlock
    {
      Foreground = TextDim, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
      TextTrimming = TextTrimming.CharacterEllipsis,
    };
    Grid.SetColumn(row.Source, 2);
    grid.Children.Add(row.Source);

    row.Result = new TextBlock
    {
      Foreground = TextDim, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(8, 0, 0, 0), MinWidth = 52,
    };
    Grid.SetColumn(row.Result, 3);
    grid.Children.Add(row.Result);

    // 这一件的两个按钮：重选 dwg / 改回用服务器上的
    var bPick = MkBtn("换 dwg…", false);
    // Both per-row buttons start enabled. They are switched only through the toggle stored in the
    // row's Tag.
    bPick.FontSize = 11.5; bPick.Height = 24; bPick.MinWidth = 66; bPick.IsEnabled = true;
    bPick.Click += (_, _) =>
    {
      var dlg = new Microsoft.Win32.OpenFileDialog
      {
        Title = $"选 {b.Code} 的源 dwg",
        Filter = "AutoCAD 图形 (*.dwg)|*.dwg|所有文件 (*.*)|*.*",
        CheckFileExists = true,
      };
      // Cancelling the file dialog leaves both the row's source and the remembered path unchanged.
      if (dlg.ShowDialog() != true) return;
      row.LocalDwg = dlg.FileName;
      // Stored through ThumbRegen so that AddRow picks this file up again the next time the dialog
      // is opened.
      ThumbRegen.Remember(b.Code, dlg.FileName);
      UpdateSource(row);
    };
    var bReset = MkBtn("用服务器", false);
    bReset.FontSize = 11.5; bReset.Height = 24; bReset.MinWidth = 60; bReset.IsEnabled = true;
    // Clears both the row's choice and the remembered path, so reopening the dialog also starts
    // this block from the server copy.
    bReset.Click += (_, _) => { row.LocalDwg = null; ThumbRegen.Forget(b.Code); UpdateSource(row); };
    var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
    actions.Children.Add(bPick);
    actions.Children.Add(bReset);
    Grid.SetColumn(actions, 4);
    grid.Children.Add(actions);

    outer.Child = grid;
    // outer 挂起自己按钮的开关，便于运行中整体锁定
    outer.Tag = new Action<bool>(enabled => { bPick.IsEnabled = enabled; bReset.IsEnabled = enabled; });

    _list.Children.Add(outer);
    _rows.Add(row);
    // Sets the initial source label, which covers rows with and without a usable remembered file.
    UpdateSource(row);
  }

  private void UpdateSource(Row row)
  {
    // Empty and null both count as the server copy; a local path is shown in full in the warning
    // color, trimmed with an ellipsis by its column.
    if (string.IsNullOrEmpty(row.LocalDwg))
    {
      row.Source.Text = "服务器上的 dwg";
      row.Source.Foreground = TextDim;
    }
    else
    {
      row.Source.Text = $"本地：{row.LocalDwg}";
      row.Source.Foreground = Warn;
    }
  }

  // ---------------------------------------------------------------------
  // 跑批
  // ---------------------------------------------------------------------

  private async Task RunAsync()
  {
    // Snapshot of the rows checked at the moment Run is clicked; later check changes do not alter
    // this run.
    var run = _rows.Where(r => r.Check.IsChecked == true).ToList();
    if (run.Count == 0) { _status.Text = "一件都没勾。"; return; }

    _stop = false;
    _btnRun.IsEnabled = false;
    _btnClose.IsEnabled = false;
    _btnStop.IsEnabled = true;
    // Every child of _list is a row border carrying the toggle, so this disables the buttons of
    // all rows, including rows not in the run.
    foreach (var child in _list.Children)
      if (child is FrameworkElement fe && fe.Tag is Action<bool> toggle) toggle(false);

    _bar.Minimum = 0;
    // The bar counts blocks; with 10 checked rows it ends at 10 after a full run.
    _bar.Maximum = run.Count;
    _bar.Value = 0;

    int okCount = 0, failCount = 0;
    for (int i = 0; i < run.Count; i++)
    {
      // Checked only here, so a stop takes effect between blocks. Example: with 10 checked, Stop
      // pressed during block 4 lets block 4 finish; the loop exits at i = 4, with the bar at 4 and
      // ok plus fail totalling 4.
      if (_stop) break;
      var row = run[i];
      _counter.Text = $"{i + 1} / {run.Count}";
      row.Result.Text = "…";
      row.Result.Foreground = TextDim;

      var captured = row;
      // The progress callback writes each message to the status line, prefixed with this block's
      // code.
      var ok = await ThumbRegen.RegenAsync(_http, _cache, captured.Block.Id, captured.Block.Code,
        captured.LocalDwg, msg => _status.Text = $"{captured.Block.Code}：{msg}");
      // RegenAsync's bool decides the row's result label; a failure only marks the row, and the
      // loop carries on with the next block.
      if (ok) { okCount++; row.Result.Text = "完成"; row.Result.Foreground = Accent; }
      else    { failCount++; row.Result.Text = "失败"; row.Result.Foreground = Err; }
      _bar.Value = i + 1;
    }

    // The counts cover only blocks that ran; the stop note and the retry hint are appended only
    // when those cases apply.
    _status.Text = $"结束：成功 {okCount} 件、失败 {failCount} 件"
                 + (_stop ? "（被中途停止）" : "")
                 + (failCount > 0 ? "　— 失败的那几件可以取消勾选、单独重试" : "");
    // Restores the idle state set before the loop, with Stop disabled again and the row buttons
    // re-enabled below.
    _btnRun.IsEnabled = true;
    _btnClose.IsEnabled = true;
    _btnStop.IsEnabled = false;
    foreach (var child in _list.Children)
      if (child is FrameworkElement fe && fe.Tag is Action<bool> toggle) toggle(true);
  }
}
