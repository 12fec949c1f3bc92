using System.Text;
using CylaNia.Core.Protocol;
using CylaNia.Core.Security;

namespace CylaNia.Core.Session;

/// This PC's side of a session: sends the screen, applies the helper's input while control is
/// allowed, saves the helper's files while files are allowed.
public sealed class HostSession : PeerSession
{
  private readonly IDesktop _desktop;
  private readonly Action<string, LogKind> _log;
  private QualityMode _quality;
  private byte[]? _last;

  internal HostSession(SecureChannel channel, PeerInfo helper, Permissions permissions, IDesktop desktop, Action<string, LogKind> log)
    : base(channel, permissions)
  {
    Helper = helper;
    _desktop = desktop;
    _log = log;
  }

  public PeerInfo Helper { get; }
  public DateTime StartedAt { get; } = DateTime.Now;

  public static string DownloadFolder => Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "CylaNia");

  public Task SetPermissionsAsync(bool control, bool clipboard, bool files)
  {
    (Control, Clipboard, Files) = (control, clipboard, files);
    return SendJsonAsync(MessageType.Permissions, new Permissions(control, clipboard, files));
  }

  /// Runs until the session ends.
  internal Task RunAsync() => Task.WhenAll(ReceiveAsync(), SendScreenAsync());

  private async Task SendScreenAsync()
  {
    while (!Ending.IsCancellationRequested)
    {
      byte[]? frame = null;
      // A screen that can't be read (a locked or secure desktop) sends nothing until it can.
      try { frame = _desktop.Capture(_quality.JpegQuality()); }
      catch (Exception) { }
      if (frame is not null && (_last is null || !frame.AsSpan().SequenceEqual(_last)))
      {
        await SendAsync(MessageType.Frame, frame);
        _last = frame;
      }
      try { await Task.Delay(100, Ending); }
      catch (OperationCanceledException) { }
    }
  }

  protected override void Handle(MessageType type, byte[] body)
  {
    switch (type)
    {
      case MessageType.Input when Control: _desktop.Apply(Read<InputEvent>(body)); break;
      // The helper asks for the quality once its window shows frames, so the screen is sent again.
      case MessageType.Quality: (_quality, _last) = (Read<QualityMode>(body), null); break;
      case MessageType.File: _ = SaveAsync(body); break;
    }
  }

  private async Task SaveAsync(byte[] body)
  {
    var split = Array.IndexOf(body, (byte)0);
    // Only the file name counts, so a name can't point outside the folder.
    var name = Path.GetFileName(Encoding.UTF8.GetString(body, 0, Math.Max(split, 0)));
    if (!Files)
    {
      await Notice($"{name} was not sent: your friend does not accept files right now.");
      return;
    }
    try
    {
      Directory.CreateDirectory(DownloadFolder);
      var path = Path.Combine(DownloadFolder, name);
      for (var i = 2; File.Exists(path); i++)
        path = Path.Combine(DownloadFolder, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
      await File.WriteAllBytesAsync(path, body.AsMemory(split + 1).ToArray());
      _log($"{Helper.Name} sent {Path.GetFileName(path)} to Downloads\\CylaNia.", LogKind.Ok);
      await Notice($"{name} was saved on your friend's PC.");
    }
    catch (Exception ex)
    {
      await Notice($"{name} could not be saved: {ex.Message}");
    }
  }

  private Task Notice(string text) => SendAsync(MessageType.Notice, Encoding.UTF8.GetBytes(text));
}
