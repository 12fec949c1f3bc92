using System.Windows;
using System.Windows.Controls;
using CylaNia.Core.Session;

namespace CylaNia.App;

/// The chat of one session, on either side; opened by the Chat button or a message that arrives.
public sealed class ChatWindow : Window
{
  private static readonly Dictionary<PeerSession, ChatWindow> Windows = new();
  private readonly PeerSession _session;
  private readonly StackPanel _messages = new();
  private readonly ScrollViewer _scroll;
  private readonly TextBox _box = new();

  private ChatWindow(PeerSession session, string partner)
  {
    _session = session;
    _scroll = new ScrollViewer { Content = _messages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    var send = Ui.Button("Send", Send, "AccentButton");
    send.IsDefault = true;
    send.Margin = new Thickness(8, 0, 0, 0);

    var input = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
    DockPanel.SetDock(send, Dock.Right);
    input.Children.Add(send);
    input.Children.Add(Ui.Placeholder(_box, "Write a message"));
    var root = new DockPanel { Margin = new Thickness(16) };
    DockPanel.SetDock(input, Dock.Bottom);
    root.Children.Add(input);
    root.Children.Add(_scroll);

    Title = "Chat with " + partner;
    Width = 380;
    Height = 480;
    Background = Ui.Brush("Bg");
    FontFamily = Ui.Font("UiFont");
    Content = root;
    session.Closed += reason => AppState.OnUi(() =>
    {
      Add("", reason);
      _box.IsEnabled = send.IsEnabled = false;
    });
    Closed += (_, _) => Windows.Remove(session);
  }

  /// Messages from the partner open the chat when it is not open.
  public static void Attach(PeerSession session, string partner) =>
    session.ChatReceived += text => AppState.OnUi(() => Open(session, partner).Add(partner, text));

  public static ChatWindow Open(PeerSession session, string partner)
  {
    if (!Windows.TryGetValue(session, out var window))
    {
      Windows[session] = window = new ChatWindow(session, partner);
      window.Show();
    }
    window.Activate();
    return window;
  }

  private void Send()
  {
    var text = _box.Text.Trim();
    if (text.Length == 0) return;
    _box.Clear();
    Add("You", text);
    _ = _session.SendChatAsync(text);
  }

  private void Add(string who, string text)
  {
    var message = Ui.Stack(
      who.Length > 0 ? Ui.Text(who, 11, "TextDim", FontWeights.SemiBold) : null,
      Ui.Text(text, 13, who.Length > 0 ? "Text" : "TextMuted", null, true));
    message.Margin = new Thickness(0, 0, 0, 10);
    _messages.Children.Add(message);
    _scroll.ScrollToEnd();
  }
}
