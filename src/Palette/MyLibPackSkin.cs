using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Peltaren.Palette {
 /// WPF dark-theme primitives shared by the palette pages: buttons, dark-styled ComboBox,
 /// path boxes, progress bar — so every page matches and combo/button behaviour can never drift.
 static class MyLibPackSkin {
  // ─── palette: surface/card #212830, controls #161b22, borders/outlines #3a4250,
  // headline/button-text #e6edf3, secondary/placeholder #94a3b8, accent/active #2dd4bf,
  // hover on neutral #6b7280, disabled #4A5462, warn #f0b429.
  public static readonly Brush Bg        = new SolidColorBrush(Color.FromRgb(33, 40, 48));    // surface/card #212830
  public static readonly Brush CtrlBg    = new SolidColorBrush(Color.FromRgb(22, 27, 34));    // controls #161b22
  public static readonly Brush BorderClr = new SolidColorBrush(Color.FromRgb(58, 66, 80));    // borders/outlines #3a4250
  public static readonly Brush TextMain  = new SolidColorBrush(Color.FromRgb(230, 237, 243)); // headline/button-text #e6edf3
  public static readonly Brush TextDim   = new SolidColorBrush(Color.FromRgb(148, 163, 184)); // secondary/placeholder #94a3b8
  public static readonly Brush Accent    = new SolidColorBrush(Color.FromRgb(45, 212, 191));  // accent/active #2dd4bf (fill)
  public static readonly Brush AccentInk = new SolidColorBrush(Color.FromRgb(22, 27, 34));    // text drawn ON the teal fill
  public static readonly Brush Neutral   = new SolidColorBrush(Color.FromRgb(58, 66, 80));    // neutral button #3a4250
  public static readonly Brush Hover     = new SolidColorBrush(Color.FromRgb(107, 115, 128)); // hover on neutral #6b7280
  public static readonly Brush Warn      = new SolidColorBrush(Color.FromRgb(240, 180, 41)); // warn #f0b429
  public static readonly Brush DisabledInk = new SolidColorBrush(Color.FromRgb(74, 84, 98)); // disabled text #4A5462

  // The dark dropdown's template, parsed at runtime with XamlReader.Parse.
  // Popup > Border(brushes) > ScrollViewer > ItemsPresenter: the popup list is not styled
  // by the template itself, so item foregrounds use ItemContainerStyle — see DarkCombo below.
  private const string DARK_COMBO_XAML =
      "\n<ControlTemplate TargetType='{x:Type ComboBox}'\n"
    + "                xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\n"
    + "                xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>\n"
    + "  <Grid>\n"
    + "    <Border Background='#161B22' BorderBrush='#3A4250' BorderThickness='1' CornerRadius='3'/>\n"
    + "    <Grid Margin='3,0,1,0'>\n"
    + "      <Grid.ColumnDefinitions>\n"
    + "        <ColumnDefinition Width='*'/>\n"
    + "        <ColumnDefinition Width='18'/>\n"
    + "      </Grid.ColumnDefinitions>\n"
    + "      <ContentPresenter x:Name='ContentSite' Grid.Column='0' IsHitTestVisible='False'\n"
    + "                        VerticalAlignment='Center' HorizontalAlignment='Left'\n"
    + "                        TextElement.Foreground='#E6EDF3'\n"
    + "                        Content='{TemplateBinding SelectionBoxItem}'\n"
    + "                        ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'\n"
    + "                        ContentTemplateSelector='{TemplateBinding ItemTemplateSelector}'/>\n"
    + "      <TextBox x:Name='PART_EditableTextBox' Grid.Column='0' Visibility='Collapsed'\n"
    + "               Background='Transparent' Foreground='#E6EDF3' BorderThickness='0'\n"
    + "               Padding='0' VerticalContentAlignment='Center'\n"
    + "               CaretBrush='#E6EDF3' SelectionBrush='#3A4250' SelectionTextBrush='#161B22'/>\n"
    + "      <ToggleButton x:Name='PART_DropDownToggle' Grid.Column='1' Focusable='False'\n"
    + "                    ClickMode='Press'\n"
    + "                    IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, "
    +                     "RelativeSource={RelativeSource TemplatedParent}}'>\n"
    + "        <ToggleButton.Template>\n"
    + "          <ControlTemplate TargetType='{x:Type ToggleButton}'>\n"
    + "            <Border Background='Transparent'>\n"
    + "              <Path HorizontalAlignment='Center' VerticalAlignment='Center'\n"
    + "                    Data='M 0 0 L 4 4 L 8 0 Z' Fill='#94A3B8'/>\n"
    + "            </Border>\n"
    + "          </ControlTemplate>\n"
    + "        </ToggleButton.Template>\n"
    + "      </ToggleButton>\n"
    + "    </Grid>\n"
    + "    <Popup x:Name='PART_Popup' AllowsTransparency='True' Placement='Bottom' Focusable='False'\n"
    + "           PopupAnimation='None'\n"
    + "           IsOpen='{Binding IsDropDownOpen, Mode=TwoWay, "
    +            "RelativeSource={RelativeSource TemplatedParent}}'>\n"
    + "      <Border Background='#161B22' BorderBrush='#3A4250' BorderThickness='1'\n"
    + "              MaxHeight='{TemplateBinding MaxDropDownHeight}'>\n"
    + "        <ScrollViewer>\n"
    + "          <ItemsPresenter/>\n"
    + "        </ScrollViewer>\n"
    + "      </Border>\n"
    + "    </Popup>\n"
    + "  </Grid>\n"
    + "  <ControlTemplate.Triggers>\n"
    + "    <Trigger Property='IsEditable' Value='True'>\n"
    + "      <Setter TargetName='PART_EditableTextBox' Property='Visibility' Value='Visible'/>\n"
    + "      <Setter TargetName='ContentSite' Property='Visibility' Value='Hidden'/>\n"
    + "    </Trigger>\n"
    + "  </ControlTemplate.Triggers>\n"
    + "</ControlTemplate>";

  private static ControlTemplate _darkComboTpl;
  private static bool _darkComboTried;

  /// Dark ComboBox. Three layers:
  ///  1. a themed ControlTemplate — without it the box keeps the light default chrome;
  ///  2. an ItemContainerStyle — dark item background, light item text, border-coloured
  ///     highlight;
  ///  3. SystemColors overrides on the combo's own resource dictionary, so the system
  ///     window/control/highlight brushes used by the items are dark as well.
  public static void DarkCombo(ComboBox cb) {
   if (cb == null) return;
   ControlTemplate tpl = DarkComboTemplate();
   // A null template keeps the box's default chrome, but the item style and resource overrides
   // below are still applied.
   if (tpl != null) cb.Template = tpl;
   Style st = new Style(typeof(ComboBoxItem));
   st.Setters.Add(new Setter(Control.BackgroundProperty, CtrlBg));
   st.Setters.Add(new Setter(Control.ForegroundProperty, TextMain));
   st.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 2, 4, 2)));
   st.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
   st.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
   // The IsHighlighted trigger sets Foreground to TextMain again, so highlighted text stays light
   // on the border-coloured fill instead of picking up the system highlight text colour.
   Trigger hl = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
   hl.Setters.Add(new Setter(Control.BackgroundProperty, BorderClr));
   hl.Setters.Add(new Setter(Control.ForegroundProperty, TextMain));
   st.Triggers.Add(hl);
   cb.ItemContainerStyle = st;
   try {
    // Keys on the combo's own Resources take precedence over the system brushes for the items
    // inside it; any exception here is swallowed, so the template and item style already set are
    // kept.
    cb.Resources[SystemColors.WindowBrushKey] = CtrlBg;
    cb.Resources[SystemColors.ControlBrushKey] = Bg;
    cb.Resources[SystemColors.HighlightBrushKey] = BorderClr;
    cb.Resources[SystemColors.HighlightTextBrushKey] = TextMain;
   } catch {
   }
  }

  /// Safety net for combos built elsewhere: probes the item ink and only when it is
  /// LIGHT applies the full dark look; combos with dark ink are left completely alone.
  public static void FixCombo(ComboBox cb) {
   if (cb == null) return;
   Color? ink = ProbeComboInk(cb);
   // If no solid ink can be found anywhere (a gradient brush, or no foreground at all), the combo
   // is left untouched.
   if (ink == null) return;
   // Lum is a 0..1 luma with weights 0.299/0.587/0.114, so the cut-off at 0.55 puts pure white ink
   // at 1.0 (restyled) and pure black at 0.0 (left alone). For example, #94a3b8 works out to about
   // 0.62, so TextDim ink also counts as light.
   if (Lum(ink.Value) < 0.55) return; // dark ink — left alone
   DarkCombo(cb);
   // Also set the combo's own foreground/background directly.
   try {
    // This is set after DarkCombo, so a later probe reads light ink from cb.Foreground and the
    // combo is styled again, which keeps the same look.
    cb.Foreground = TextMain;
    cb.Background = CtrlBg;
   } catch {
   }
  }

  private static double Lum(Color c) {
   return (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
  }

  private static Color? SolidColor(Brush b) {
   SolidColorBrush s = b as SolidColorBrush;
   if (s != null) return s.Color;
   return null;
  }

  private static Color? ProbeComboInk(ComboBox cb) {
   // 1. a Foreground setter in the item container style:
   try {
    Style st = cb.ItemContainerStyle;
    if (st != null) foreach (SetterBase sb in st.Setters) {
     Setter sr = sb as Setter;
     if (sr != null && sr.Property == Control.ForegroundProperty) {
      Color? c = SolidColor(sr.Value as Brush);
      if (c != null) return c;
     }
    }
   } catch { }
   // 2. the combo's own foreground, then 3. the first TextBlock found in each item.
   Color? top = SolidColor(cb.Foreground);
   if (top != null) return top;
   try {
    foreach (object io in cb.Items) {
     TextBlock tb = FirstTextBlock(io);
     if (tb != null) {
      Color? c = SolidColor(tb.Foreground);
      if (c != null) return c;
     }
    }
   } catch { }
   return null;
  }

  private static TextBlock FirstTextBlock(object item) {
   DependencyObject d = item as DependencyObject;
   if (d == null) return null;
   TextBlock tb = d as TextBlock;
   if (tb != null) return tb;
   ContentControl cc = item as ContentControl;
   // Checking that Content is not the item itself stops the recursion from looping on a control
   // that holds itself as its content.
   if (cc != null && cc.Content != null && cc.Content != item) {
    TextBlock c = FirstTextBlock(cc.Content);
    if (c != null) return c;
   }
   Panel p = d as Panel;
   if (p != null) foreach (object c in p.Children) {
    // A child that is not a UIElement becomes null here and yields null, so the loop simply moves
    // on to the next child.
    TextBlock r = FirstTextBlock(c as UIElement);
    if (r != null) return r;
   }
   return null;
  }

  /// Parses the DARK_COMBO_XAML template on first use and caches the result; a failed
  /// parse is not retried and leaves the combos with their default template.
  private static ControlTemplate DarkComboTemplate() {
   // The tried flag is set before the parse, so a parse that throws is never attempted again and
   // every later call returns null.
   if (_darkComboTried) return _darkComboTpl;
   _darkComboTried = true;
   try {
    _darkComboTpl = (ControlTemplate)XamlReader.Parse(DARK_COMBO_XAML);
   } catch {
    _darkComboTpl = null;
   }
   return _darkComboTpl;
  }

  public static Button MakeButton(string text, double width, Brush bg, Brush fg) {
   // Button with hover feedback and a visible disabled state.
 Button b = new Button{Content=text, Width=width, Height=28, Background=bg, Foreground=fg, BorderThickness=new Thickness(0), Cursor=System.Windows.Input.Cursors.Hand, Padding=new Thickness(0), FontSize=12, HorizontalContentAlignment=HorizontalAlignment.Center, VerticalContentAlignment=VerticalAlignment.Center};
   // Enabled state restores the requested bg/fg; disabled state greys the button out.
   b.IsEnabledChanged += (s, e) => {
    if (b.IsEnabled) { b.Background = bg; b.Foreground = fg;
                       b.Cursor = System.Windows.Input.Cursors.Hand; }
    else { b.Background = Bg; b.Foreground = DisabledInk;
           b.Cursor = System.Windows.Input.Cursors.Arrow; }
   };
   // Only animate when enabled — disabled keeps its gray.
   b.MouseEnter += (s, e) => { if (b.IsEnabled) { b.Background = Hover; b.Foreground = TextMain; } };
   b.MouseLeave += (s, e) => { if (b.IsEnabled) { b.Background = bg; b.Foreground = fg; } };
   return b;
  }

  public static TextBlock Txt(string s, double size, Brush fg, bool wrap = false) {
   return new TextBlock{Text=s, FontSize=size, Foreground=fg, TextWrapping= wrap ? TextWrapping.Wrap : TextWrapping.NoWrap};
  }

  public static TextBox PathBox(string text) {
   return new TextBox{Text= text==null ? "" : text, Background=CtrlBg, Foreground=TextMain,
    BorderBrush=BorderClr, BorderThickness=new Thickness(1), Padding=new Thickness(5,3,5,3), FontSize=11,
    VerticalContentAlignment=VerticalAlignment.Center};
  }

  public static Button SmallButton(string text) {
   Button b = MakeButton(text, 78, Neutral, TextMain);
   // Height and FontSize are overridden after MakeButton has run. Its handlers only ever touch
   // colour and cursor, so these values stay in place.
   b.Height = 26; b.FontSize = 11; return b;
  }

  public static ProgressBar Bar() {
   // Value runs from 0 to 100, so callers pass a percentage rather than a byte count.
   return new ProgressBar{Height=6, Minimum=0, Maximum=100, Value=0, Background=CtrlBg, Foreground=Accent, BorderThickness=new Thickness(0)};
  }

  public static string SizeText(long bytes) {
   // Negative sizes also fall into this branch and come out as raw bytes, for example "-5 B".
   if (bytes < 1024) return bytes.ToString(CultureInfo.InvariantCulture) + " B";
   // For example, 1536 gives "1.5 KB" and 1048575 rounds to "1024 KB". InvariantCulture always
   // uses a dot as the decimal separator.
   if (bytes < 1048576) return (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB";
   if (bytes < 1073741824) return (bytes / 1048576.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB";
   // GB is shown with two decimals, so 1610612736 gives "1.5 GB".
   return (bytes / 1073741824.0).ToString("0.##", CultureInfo.InvariantCulture) + " GB";
  }

  public static Grid Row(string label, out TextBox box, string btnText, Action onClick) {
   Grid g = new Grid{Margin=new Thickness(0,0,0,6)};
   g.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
   // The middle column takes the default star width, so the path box stretches while the label and
   // button keep their natural sizes.
   g.ColumnDefinitions.Add(new ColumnDefinition());
   g.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
   TextBlock l = Txt(label, 12, TextMain, false); l.VerticalAlignment=VerticalAlignment.Center; l.Margin=new Thickness(0,0,6,0);
   Grid.SetColumn(l, 0); g.Children.Add(l);
   box = PathBox("");
   Grid.SetColumn(box, 1); g.Children.Add(box);
   Button b = SmallButton(btnText); b.Margin=new Thickness(6,0,0,0);
   // onClick is called without a null check, so a null Action throws when the button is clicked.
   b.Click += (s,e) => onClick();
   Grid.SetColumn(b, 2); g.Children.Add(b);
   return g;
  }

  public static StackPanel ButtonRow(params UIElement[] items) {
   StackPanel p = new StackPanel{Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right, Margin=new Thickness(0,4,0,0)};
   // Items appear right-aligned and in the order given. Passing an element that already has a
   // parent throws.
   foreach (UIElement u in items) p.Children.Add(u);
   return p;
  }
 }
}
