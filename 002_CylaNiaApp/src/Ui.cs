/*
 * Builds WPF controls in code from theme resources registered in the application, so screens share
 * one look without their own markup. Brush, Style and Font fetch resources by key and cast them,
 * and most builders go through them, so a missing key or wrong resource type throws when a control
 * is built. Text underlies most other builders, and Stack and Row compose them. WindowFrame and
 * MakeBorderless together turn a Window into the rounded, draggable shell.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CylaNia.Core;

namespace CylaNia.App;

/// Small builders shared by every screen so they all look like one app.
public static class Ui
{
  /// <summary>
  /// FindResource searches the application resources and throws if the key is absent; the cast
  /// throws if the resource is of a different type.
  /// </summary>
  public static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);
  public static Style Style(string key) => (Style)Application.Current.FindResource(key);
  public static FontFamily Font(string key) => (FontFamily)Application.Current.FindResource(key);

  /// <summary>
  /// Unwrapped text is trimmed with an ellipsis and wrapped text is never trimmed, so long labels
  /// either shorten on one line or grow downward.
  /// </summary>
  public static TextBlock Text(string text, double size = 13, string brush = "Text", FontWeight? weight = null, bool wrap = false)
    => new()
    {
      Text = text,
      FontSize = size,
      Foreground = Brush(brush),
      FontWeight = weight ?? FontWeights.Normal,
      TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
      TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
    };

  public static TextBlock Header(string text) => new() { Text = text.ToUpperInvariant(), Style = Style("SectionHeader") };

  public static Button Button(string text, Action onClick, string? style = null)
  {
    var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 8) };
    if (style is not null) button.Style = Style(style);
    button.Click += (_, _) => onClick();
    return button;
  }

  public static Button Link(string text, Action onClick)
  {
    var button = new Button { Content = text, Style = Style("LinkButton"), VerticalAlignment = VerticalAlignment.Center };
    button.Click += (_, _) => onClick();
    return button;
  }

  public static StackPanel Stack(params UIElement?[] children) => Panel(Orientation.Vertical, children);
  public static StackPanel Row(params UIElement?[] children) => Panel(Orientation.Horizontal, children);

  private static StackPanel Panel(Orientation orientation, UIElement?[] children)
  {
    var stack = new StackPanel { Orientation = orientation };
    // Null children are skipped, so callers can pass a conditional element inline, such as flag ?
    // element : null, without breaking the panel.
    foreach (var child in children)
      if (child is not null) stack.Children.Add(child);
    return stack;
  }

  public static Border Space(double height = 8) => new() { Height = height };

  public static Image Picture(string path, double height)
  {
    var image = new Image
    {
      Source = new BitmapImage(new Uri("pack://application:,,,/" + path)),
      Height = height,
      Stretch = Stretch.Uniform,
    };
    RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
    return image;
  }

  /// A labelled on/off switch; XAML supplies the style and track/knob draw.
  public static ToggleButton Switch(string label, bool isChecked, Action<bool>? changed = null, string? detail = null)
  {
    // Without a detail, the label alone is shown in the muted brush; with a detail, the label
    // switches to the normal text brush above a smaller wrapped line.
    object content = detail is null
      ? Text(label, 13, "TextMuted", FontWeights.SemiBold)
      : Stack(Text(label, 13, "Text", FontWeights.SemiBold), Text(detail, 11.5, "TextDim", wrap: true));
    var toggle = new ToggleButton
    {
      Style = Style("Switch"),
      IsChecked = isChecked,
      Margin = new Thickness(0, 0, 0, 10),
      Content = content,
    };
    // The IsChecked value set above does not reach changed, because these handlers are attached
    // after the toggle is built.
    if (changed is not null)
    {
      toggle.Checked += (_, _) => changed(true);
      toggle.Unchecked += (_, _) => changed(false);
    }
    return toggle;
  }

  /// Wraps a textbox with a hint that hides while the box has text, since WPF
  /// textboxes have no native placeholder.
  public static Grid Placeholder(TextBox box, string placeholder)
  {
    var hint = Text(placeholder, box.FontSize, "TextDim");
    // Hit testing is off so clicks on the hint fall through to the textbox beneath it.
    hint.IsHitTestVisible = false;
    hint.Margin = new Thickness(11, 0, 0, 0);
    hint.VerticalAlignment = VerticalAlignment.Center;
    hint.FontFamily = box.FontFamily;
    void UpdateHintVisibility() => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    box.TextChanged += (_, _) => UpdateHintVisibility();
    // Calling this once here sets the starting visibility for a box that already has text, since
    // TextChanged has not fired yet.
    UpdateHintVisibility();

    var wrap = new Grid();
    wrap.Children.Add(box);
    // The hint is added after the box, so it draws on top of it in the same grid cell.
    wrap.Children.Add(hint);
    return wrap;
  }

  public static Ellipse Dot(string brush, double size = 8)
  {
    return new Ellipse
    {
      Width = size,
      Height = size,
      Fill = Brush(brush),
      Margin = new Thickness(0, 0, 8, 0),
      VerticalAlignment = VerticalAlignment.Center,
    };
  }

  public static Border Card(UIElement child)
  {
    return new Border
    {
      Style = Style("Card"),
      Child = child,
      Padding = new Thickness(22, 18, 22, 20),
    };
  }

  /// A stock-style dropdown button that opens a popup list of text items.
  public static Button Menu(string label, IReadOnlyList<(string Text, Action Pick)> items)
  {
    var button = new Button { Padding = new Thickness(10, 5, 8, 5), Margin = new Thickness(0, 0, 6, 0) };
    button.Content = Row(Text(label, 12, "Text", FontWeights.SemiBold), new Border { Width = 8 }, Text("▾", 11, "TextMuted"));

    var panel = new StackPanel();
    // StaysOpen false closes the popup on any click outside it, and AllowsTransparency lets the
    // rounded border corners show without a square backdrop.
    var popup = new Popup
    {
      PlacementTarget = button,
      Placement = PlacementMode.Bottom,
      StaysOpen = false,
      AllowsTransparency = true,
      Child = new Border
      {
        Background = Brush("Surface2"),
        BorderBrush = Brush("BorderHover"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(4),
        MinWidth = 180,
        Child = panel,
      },
    };
    foreach (var (text, pick) in items)
    {
      var item = new Border
      {
        Child = Text(text, 12.5, "TextMuted"),
        Padding = new Thickness(10, 6, 10, 6),
        CornerRadius = new CornerRadius(6),
        Cursor = Cursors.Hand,
        Background = Brushes.Transparent,
      };
      item.MouseEnter += (_, _) => item.Background = Brush("Surface3");
      item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
      // The popup is closed before pick runs, so whatever pick opens or changes happens with the
      // list already dismissed.
      item.MouseLeftButtonUp += (_, _) => { popup.IsOpen = false; pick(); };
      panel.Children.Add(item);
    }
    button.Click += (_, _) => popup.IsOpen = true;
    return button;
  }

  public static string KindBrush(LogKind kind) => kind switch
  {
    LogKind.Ok => "Good",
    LogKind.Note => "Warn",
    LogKind.Error => "Bad",
    _ => "TextDim",
  };

  /// The shared shell for every standalone window: rounded corners, a hairline
  /// border and a soft shadow.
  public static Border WindowFrame(UIElement content, double padding = 22)
  {
    return new Border
    {
      Background = Brush("Surface"),
      BorderBrush = Brush("BorderHover"),
      BorderThickness = new Thickness(1),
      CornerRadius = new CornerRadius(14),
      Padding = new Thickness(padding),
      Margin = new Thickness(14),
      Effect = new DropShadowEffect { BlurRadius = 26, ShadowDepth = 0, Opacity = 0.6 },
      Child = content,
    };
  }

  public static void MakeBorderless(Window window)
  {
    // AllowsTransparency requires WindowStyle None and can only be set before the window is shown,
    // so this must run before Show.
    window.WindowStyle = WindowStyle.None;
    window.AllowsTransparency = true;
    window.Background = Brushes.Transparent;
    window.ResizeMode = ResizeMode.NoResize;
    window.FontFamily = Font("UiFont");
    window.MouseLeftButtonDown += (_, _) =>
    {
      // DragMove throws InvalidOperationException when the left button is no longer pressed, so
      // that case is ignored rather than crashing.
      try { window.DragMove(); } catch (InvalidOperationException) { }
    };
  }

  /// WPF clipboard throws if another app holds it; report instead of crashing.
  public static bool CopyToClipboard(string text)
  {
    try { Clipboard.SetText(text); return true; }
    catch (Exception) { return false; }
  }
}
