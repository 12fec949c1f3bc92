using System.Text;
using CylaNia.Core.Protocol;
using CylaNia.Core.Relay;
using CylaNia.Core.Security;

namespace CylaNia.Core.Session;

/// The helper's side: connects to a friend's PC and shows its screen.
public sealed class ViewerSession : PeerSession
{
  private ViewerSession(SecureChannel channel, Welcome welcome) : base(channel, welcome.Permissions)
  {
    Host = welcome.Host;
  }

  public PeerInfo Host { get; }

  public event Action<byte[]>? FrameReceived;
  public event Action? PermissionsChanged;
  public event Action<string>? Noticed;

  /// Relay, passkey proof, then the friend's answer; each failure throws the sentence to show.
  public static async Task<ViewerSession> ConnectAsync(string server, string id, string passkey, PeerInfo me,
    Action<string> progress, CancellationToken token)
  {
    progress("Connecting to the server…");
    var stream = await RelayProtocol.OpenAsync(server, $"VIEW {id}", token);
    var channel = (SecureChannel?)null;
    try
    {
      progress("Checking the passkey…");
      channel = new SecureChannel(stream, await Srp.ProveAsync(stream, id, passkey, token), host: false);
      await channel.SendAsync(MessageType.Hello, ToJson(me), token);
      progress("Waiting for your friend to accept…");
      var (type, body) = await channel.ReceiveAsync(token);
      if (type == MessageType.Bye) throw new IOException(Encoding.UTF8.GetString(body));
      var session = new ViewerSession(channel, Read<Welcome>(body));
      _ = session.ReceiveAsync();
      return session;
    }
    catch (Exception ex)
    {
      if (channel is null) stream.Dispose();
      else channel.Dispose();
      if (ex is EndOfStreamException) throw new IOException("Your friend's PC closed the connection.");
      throw;
    }
  }

  public Task SendInputAsync(InputEvent input) => Control ? SendJsonAsync(MessageType.Input, input) : Task.CompletedTask;

  public Task SetQualityAsync(QualityMode quality) => SendJsonAsync(MessageType.Quality, quality);

  public async Task SendFileAsync(string path)
  {
    // One file is one message, which must stay below the largest frame.
    if (new FileInfo(path).Length > RelayProtocol.MaxFrame - 4096) throw new IOException("Files over 256 MB can't be sent.");
    await SendAsync(MessageType.File, [.. Encoding.UTF8.GetBytes(Path.GetFileName(path)), 0, .. await File.ReadAllBytesAsync(path)]);
  }

  protected override void Handle(MessageType type, byte[] body)
  {
    switch (type)
    {
      case MessageType.Frame: FrameReceived?.Invoke(body); break;
      case MessageType.Notice: Noticed?.Invoke(Encoding.UTF8.GetString(body)); break;
      case MessageType.Permissions:
        (Control, Clipboard, Files) = Read<Permissions>(body);
        PermissionsChanged?.Invoke();
        break;
    }
  }
}
