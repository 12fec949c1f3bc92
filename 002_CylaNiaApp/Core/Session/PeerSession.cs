using System.Text;
using System.Text.Json;
using CylaNia.Core.Protocol;
using CylaNia.Core.Security;

namespace CylaNia.Core.Session;

public sealed record PeerInfo(string Name, string Machine);

/// The screen and the input device of this PC, which the App gives the host.
public interface IDesktop
{
  /// The screen as an encoded image (JPEG) at this quality (1 to 100).
  byte[] Capture(int quality);

  void Apply(InputEvent input);
}

/// What both sides of a running session share: the channel, chat, clipboard and the end.
public abstract class PeerSession
{
  private readonly SecureChannel _channel;
  private readonly CancellationTokenSource _end = new();

  protected PeerSession(SecureChannel channel, Permissions permissions)
  {
    _channel = channel;
    (Control, Clipboard, Files) = permissions;
  }

  /// What the host allows: the helper may control it, clipboard text crosses, files are saved.
  public bool Control { get; protected set; }
  public bool Clipboard { get; protected set; }
  public bool Files { get; protected set; }

  /// Null while the session runs, then why it ended.
  public string? EndReason { get; private set; }

  public event Action<string>? ChatReceived;
  public event Action<string>? ClipboardReceived;
  public event Action<string>? Closed;

  protected CancellationToken Ending => _end.Token;

  public Task SendChatAsync(string text) => SendAsync(MessageType.Chat, Encoding.UTF8.GetBytes(text));

  public Task SendClipboardAsync(string text) =>
    Clipboard ? SendAsync(MessageType.Clipboard, Encoding.UTF8.GetBytes(text)) : Task.CompletedTask;

  /// Ends the session; with notify the other side is told the reason.
  public void Disconnect(string reason, bool notify)
  {
    if (notify && EndReason is null)
    {
      // Sent from the thread pool, so a caller on the UI thread can wait for it without a deadlock.
      try { Task.Run(() => _channel.SendAsync(MessageType.Bye, Encoding.UTF8.GetBytes(reason), Ending)).Wait(2000); }
      catch (Exception) { }
    }
    End("You ended the session.");
  }

  protected async Task SendAsync(MessageType type, byte[] body)
  {
    try { await _channel.SendAsync(type, body, Ending); }
    catch (Exception) when (EndReason is null) { End("The connection was lost."); }
    catch (Exception) { }
  }

  protected Task SendJsonAsync<T>(MessageType type, T value) => SendAsync(type, ToJson(value));

  internal static byte[] ToJson<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, AppInfo.Json);

  internal static T Read<T>(byte[] body) => JsonSerializer.Deserialize<T>(body, AppInfo.Json)!;

  /// Reads until the session ends.
  protected async Task ReceiveAsync()
  {
    try
    {
      while (true)
      {
        var (type, body) = await _channel.ReceiveAsync(Ending);
        switch (type)
        {
          case MessageType.Bye: End(Encoding.UTF8.GetString(body)); return;
          case MessageType.Chat: ChatReceived?.Invoke(Encoding.UTF8.GetString(body)); break;
          case MessageType.Clipboard when Clipboard: ClipboardReceived?.Invoke(Encoding.UTF8.GetString(body)); break;
          default: Handle(type, body); break;
        }
      }
    }
    catch (Exception)
    {
      End("The connection was lost.");
    }
  }

  protected abstract void Handle(MessageType type, byte[] body);

  private void End(string reason)
  {
    lock (_end)
    {
      if (EndReason is not null) return;
      EndReason = reason;
    }
    _end.Cancel();
    _channel.Dispose();
    Closed?.Invoke(reason);
  }
}
