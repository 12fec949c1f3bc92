using System.Text;
using CylaNia.Core.Protocol;
using CylaNia.Core.Relay;
using CylaNia.Core.Security;

namespace CylaNia.Core.Session;

public enum HostState { Stopped, Connecting, WaitingForHelper, Relaying, Failed }

/// Shares this PC: registers its ID at the relay, checks each helper's passkey, asks the user and
/// runs the session; then registers again for the next helper.
public sealed class HostService
{
  private const int MaxWrongPasskeys = 5;
  private static readonly TimeSpan BlockTime = TimeSpan.FromMinutes(2);
  private static readonly TimeSpan RetryTime = TimeSpan.FromSeconds(10);
  private const string NotSharing = "Not sharing. Turn on \"Ready for a helper\" to get help.";

  private readonly string _token;
  private readonly IDesktop _desktop;
  private readonly Func<PeerInfo, bool> _consent;
  private CancellationTokenSource? _running;
  private int _wrongPasskeys;
  private DateTime _blockedUntil;

  /// The consent callback asks this PC's user whether the helper may connect.
  public HostService(string id, string token, string server, IDesktop desktop, Func<PeerInfo, bool> consent)
  {
    Id = id;
    _token = token;
    Server = server;
    _desktop = desktop;
    _consent = consent;
  }

  public string Id { get; }
  public string Passkey { get; private set; } = Security.Passkey.Generate(2);
  public string Server { get; set; }
  public string DisplayName { get; set; } = "";
  public HostState State { get; private set; }
  public string StatusText { get; private set; } = NotSharing;
  public bool IsRunning => _running is not null;
  public HostSession? Session { get; private set; }
  public bool AllowControl { get; set; } = true;
  public bool AllowClipboard { get; set; } = true;
  public bool AllowFiles { get; set; } = true;

  public event Action? Changed;
  public event Action<string, LogKind>? Logged;

  public static PeerInfo Me(string displayName) =>
    new(string.IsNullOrWhiteSpace(displayName) ? Environment.UserName : displayName.Trim(), Environment.MachineName);

  /// The next helper needs this passkey; one who is already in stays.
  public void SetPasskey(string passkey) => Passkey = passkey;

  public void Start()
  {
    if (_running is not null) return;
    _running = new CancellationTokenSource();
    var token = _running.Token;
    // On the thread pool, so neither the passkey check nor the screen capture runs on the caller's UI thread.
    _ = Task.Run(() => RunAsync(token));
  }

  /// Ends the loop and any session.
  public void Stop()
  {
    if (_running is not { } running) return;
    _running = null;
    running.Cancel();
    Session?.Disconnect("Your friend stopped sharing.", true);
    Set(HostState.Stopped, NotSharing);
  }

  private async Task RunAsync(CancellationToken token)
  {
    while (!token.IsCancellationRequested)
    {
      Stream? relay = null;
      try
      {
        Set(HostState.Connecting, "Connecting to the server…");
        relay = await RelayProtocol.OpenAsync(Server, $"HOST {Id} {_token}", token);
        Set(HostState.WaitingForHelper, "Ready. Tell your helper the ID and passkey.");
        RelayProtocol.Expect(await RelayProtocol.ReadTextAsync(relay, token), "PAIR");
        Set(HostState.Relaying, "A helper is connecting…");
      }
      catch (Exception ex)
      {
        // Closing the registration is what takes this PC off the relay.
        relay?.Dispose();
        if (token.IsCancellationRequested) return;
        Set(HostState.Failed, $"Offline: {ex.Message} Trying again in {RetryTime.TotalSeconds:0} seconds.");
        try { await Task.Delay(RetryTime, token); } catch (OperationCanceledException) { return; }
        continue;
      }
      await ServeAsync(relay, token);
    }
  }

  /// One helper: the passkey check, the user's answer and the session.
  private async Task ServeAsync(Stream relay, CancellationToken token)
  {
    SecureChannel? channel = null;
    try
    {
      if (DateTime.UtcNow < _blockedUntil)
      {
        await RelayProtocol.WriteTextAsync(relay, "ERR Too many wrong passkeys: your friend's PC accepts no connections for 2 minutes.", token);
        Log("A connection was refused: too many wrong passkeys.", LogKind.Note);
        return;
      }
      var key = await Srp.VerifyAsync(relay, Id, Passkey, token);
      if (key is null)
      {
        if (++_wrongPasskeys < MaxWrongPasskeys)
          Log("Someone tried a wrong passkey.", LogKind.Note);
        else
        {
          _wrongPasskeys = 0;
          _blockedUntil = DateTime.UtcNow + BlockTime;
          Log($"{MaxWrongPasskeys} wrong passkeys: new connections are blocked for 2 minutes.", LogKind.Error);
        }
        return;
      }
      _wrongPasskeys = 0;

      channel = new SecureChannel(relay, key, host: true);
      var (type, body) = await channel.ReceiveAsync(token);
      if (type != MessageType.Hello) return;
      var helper = PeerSession.Read<PeerInfo>(body);
      Set(HostState.Relaying, $"{helper.Name} ({helper.Machine}) wants to connect…");
      if (!_consent(helper))
      {
        await channel.SendAsync(MessageType.Bye, Encoding.UTF8.GetBytes("Your friend declined the connection."), token);
        Log($"You declined {helper.Name}.", LogKind.Note);
        return;
      }

      var permissions = new Permissions(AllowControl, AllowClipboard, AllowFiles);
      await channel.SendAsync(MessageType.Welcome, PeerSession.ToJson(new Welcome(Me(DisplayName), permissions)), token);
      var session = new HostSession(channel, helper, permissions, _desktop, Log);
      channel = null;
      Session = session;
      Set(HostState.Relaying, $"{helper.Name} is connected.");
      Log($"{helper.Name} ({helper.Machine}) connected.", LogKind.Ok);
      await session.RunAsync();
      Session = null;
      Changed?.Invoke();
      Log($"{helper.Name} left: {session.EndReason}", LogKind.Info);
    }
    catch (Exception ex) when (!token.IsCancellationRequested)
    {
      Log("A helper could not connect: " + ex.Message, LogKind.Note);
    }
    catch (Exception) { }
    finally
    {
      if (channel is null) relay.Dispose();
      else channel.Dispose();
    }
  }

  private void Set(HostState state, string status)
  {
    (State, StatusText) = (state, status);
    Changed?.Invoke();
  }

  private void Log(string text, LogKind kind) => Logged?.Invoke(text, kind);
}
