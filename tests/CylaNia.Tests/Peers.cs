using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using CylaNia.Core.Protocol;
using CylaNia.Core.Relay;
using CylaNia.Core.Security;
using CylaNia.Core.Session;
using CylaNia.Relay;
using Xunit;

namespace CylaNia.Tests;

/// A relay stand-in on loopback, hosts on it and helpers that connect to them.
public static class Peers
{
  public static readonly RelayServer Relay = new(0);
  public static string Server => $"127.0.0.1:{Relay.Port}";
  public static readonly PeerInfo Helper = new("Helper", "HELPER-PC");

  [ModuleInitializer]
  internal static void Start()
  {
    // Settings and received files land in a folder of the test run, not the user's.
    var home = Directory.CreateTempSubdirectory("cylania-tests").FullName;
    Environment.SetEnvironmentVariable("HOME", home);
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    _ = Relay.RunAsync();
  }

  public static HostService Host(ScreenAndInput desktop, bool allow = true, string? token = null)
  {
    var host = new HostService(RelayProtocol.NewId(), token ?? RelayProtocol.NewToken(), Server, desktop, _ => allow)
    {
      DisplayName = "Friend",
    };
    host.Start();
    Until(() => host.State == HostState.WaitingForHelper);
    return host;
  }

  /// Returns once both sides hold the session.
  public static async Task<ViewerSession> Connect(HostService host, string? passkey = null)
  {
    var viewer = await ViewerSession.ConnectAsync(Server, host.Id, passkey ?? host.Passkey, Helper, _ => { }, CancellationToken.None);
    Until(() => host.Session is not null);
    return viewer;
  }

  public static async Task<string> Refused(HostService host, string? passkey = null) =>
    (await Assert.ThrowsAsync<IOException>(() => Connect(host, passkey))).Message;

  public static void Until(Func<bool> condition)
  {
    for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
    Assert.True(condition());
  }
}

/// The host's screen and input device: a picture that changes on demand, and the input it got.
public sealed class ScreenAndInput : IDesktop
{
  public byte[] Screen = [1, 2, 3];
  public int LastQuality;
  public readonly ConcurrentQueue<InputEvent> Applied = new();

  public byte[] Capture(int quality)
  {
    LastQuality = quality;
    return Screen;
  }

  public void Apply(InputEvent input) => Applied.Enqueue(input);
}
