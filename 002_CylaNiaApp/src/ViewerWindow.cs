using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CylaNia.Core.Protocol;
using CylaNia.Core.Relay;
using CylaNia.Core.Session;

namespace CylaNia.App;

/// The friend's screen, scaled to the window; mouse and keyboard go to it while the friend allows.
public sealed class ViewerWindow : Window
{
  private readonly ViewerSession _session;
  private readonly Image _screen = new() { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
  private readonly TextBlock _status = Ui.Text("", 12.5, "TextMuted");
  private bool _leaving;

  private static AppState State => App.State;

  public ViewerWindow(ViewerSession session, string id)
  {
    _session = session;
    var name = session.Host.Name;
    var quality = Ui.Menu("Quality", Enum.GetValues<QualityMode>()
      .Select(mode => (mode.ToString(), (Action)(() => SetQuality(mode)))).ToList());
    var chat = Ui.Button("Chat", () => ChatWindow.Open(session, name));
    var disconnect = Ui.Button("Disconnect", Close, "DangerButton");
    foreach (var button in new[] { chat, disconnect }) button.Margin = new Thickness(0, 0, 6, 0);

    var title = Ui.Row(Ui.Dot("Accent"), Ui.Text($"{name} ({session.Host.Machine})  ·  {RelayProtocol.FormatId(id)}", 13.5, "Text", FontWeights.SemiBold), new Border { Width = 14 }, _status);
    title.VerticalAlignment = VerticalAlignment.Center;
    var tools = Ui.Row(quality, chat, disconnect);
    var bar = new DockPanel { Margin = new Thickness(14, 10, 8, 10) };
    DockPanel.SetDock(tools, Dock.Right);
    bar.Children.Add(tools);
    bar.Children.Add(title);

    var surface = new Border { Background = Brushes.Black, Child = _screen, AllowDrop = true };
    var root = new DockPanel();
    DockPanel.SetDock(bar, Dock.Top);
    root.Children.Add(bar);
    root.Children.Add(surface);

    Title = $"{name} · CylaNia";
    Width = 1280;
    Height = 800;
    Background = Ui.Brush("Bg");
    FontFamily = Ui.Font("UiFont");
    Content = root;
    ShowPermissions();

    _screen.MouseMove += (_, e) => Send(InputKind.MouseMove, e);
    _screen.MouseDown += (_, e) =>
    {
      _screen.CaptureMouse();
      Keyboard.Focus(this);
      Send(InputKind.MouseDown, e, e.ChangedButton);
    };
    _screen.MouseUp += (_, e) =>
    {
      Send(InputKind.MouseUp, e, e.ChangedButton);
      _screen.ReleaseMouseCapture();
    };
    _screen.MouseWheel += (_, e) => Send(InputKind.Wheel, e, delta: e.Delta);
    PreviewKeyDown += (_, e) => SendKey(InputKind.KeyDown, e);
    PreviewKeyUp += (_, e) => SendKey(InputKind.KeyUp, e);
    surface.Drop += (_, e) =>
    {
      if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        foreach (var file in files.Where(File.Exists)) SendFile(file);
    };

    session.FrameReceived += bytes =>
    {
      // Decoded on the receiving thread; frozen, the picture may then be shown on the UI thread.
      var picture = new BitmapImage();
      picture.BeginInit();
      picture.CacheOption = BitmapCacheOption.OnLoad;
      picture.StreamSource = new MemoryStream(bytes);
      picture.EndInit();
      picture.Freeze();
      AppState.OnUi(() => _screen.Source = picture);
    };
    session.PermissionsChanged += () => AppState.OnUi(ShowPermissions);
    session.Noticed += text => AppState.OnUi(() =>
    {
      _status.Text = text;
      State.Write(text);
    });
    session.Closed += reason => AppState.OnUi(() =>
    {
      State.Write($"Session with {name} ended: {reason}");
      if (_leaving) return;
      _leaving = true;
      Dialog.Info(this, "The session ended", reason);
      Close();
    });
    ChatWindow.Attach(session, name);
    State.Clipboard.Add(session);
    _ = session.SetQualityAsync(State.Settings.Quality);

    Closing += (_, _) =>
    {
      _leaving = true;
      if (session.EndReason is null) session.Disconnect("Your helper ended the session.", true);
    };
  }

  private void ShowPermissions()
  {
    _status.Text = _session.Control ? "You can use mouse and keyboard." : "View only: your friend has not allowed control.";
    _screen.Cursor = _session.Control ? Cursors.Arrow : Cursors.No;
  }

  private void SetQuality(QualityMode mode)
  {
    State.Settings.Quality = mode;
    State.Settings.Save();
    _ = _session.SetQualityAsync(mode);
  }

  private void Send(InputKind kind, MouseEventArgs e, MouseButton button = MouseButton.Left, int delta = 0)
  {
    if (_screen.ActualWidth == 0 || _screen.ActualHeight == 0) return;
    var at = e.GetPosition(_screen);
    var index = button switch { MouseButton.Right => 1, MouseButton.Middle => 2, _ => 0 };
    _ = _session.SendInputAsync(new InputEvent(kind, at.X / _screen.ActualWidth, at.Y / _screen.ActualHeight, index, delta));
    e.Handled = true;
  }

  private void SendKey(InputKind kind, KeyEventArgs e)
  {
    // While control is allowed every key goes to the friend's PC, Alt and Tab included.
    if (!_session.Control) return;
    var key = e.Key == Key.System ? e.SystemKey : e.Key;
    _ = _session.SendInputAsync(new InputEvent(kind, Key: KeyInterop.VirtualKeyFromKey(key)));
    e.Handled = true;
  }

  private async void SendFile(string file)
  {
    _status.Text = $"Sending {Path.GetFileName(file)}…";
    try { await _session.SendFileAsync(file); }
    catch (Exception ex) { _status.Text = ex.Message; }
  }
}
