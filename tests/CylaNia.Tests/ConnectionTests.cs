using CylaNia.Core;
using CylaNia.Core.Relay;
using CylaNia.Core.Security;
using CylaNia.Core.Session;
using Xunit;
using static CylaNia.Tests.Peers;

namespace CylaNia.Tests;

public class ConnectionTests
{
  [Fact]
  public async Task TheRightPasskeyConnectsAndTheHostRegistersAgainAfterwards()
  {
    var host = Host(new ScreenAndInput());
    var log = new List<string>();
    host.Logged += (text, _) => log.Add(text);

    var viewer = await Connect(host, host.Passkey.ToLowerInvariant());
    Assert.Equal(new PeerInfo("Friend", Environment.MachineName), viewer.Host);
    Assert.Equal(Helper, host.Session!.Helper);
    Assert.Equal(HostState.Relaying, host.State);

    viewer.Disconnect("Bye for now.", true);
    Until(() => host.State == HostState.WaitingForHelper && host.Session is null);
    Assert.Contains(log, l => l.Contains("Bye for now."));
    (await Connect(host)).Disconnect("", false);
    host.Stop();
  }

  [Fact]
  public async Task AWrongPasskeyFailsOnBothSidesAndFiveBlockTheHost()
  {
    var host = Host(new ScreenAndInput());
    var log = new List<string>();
    host.Logged += (text, _) => log.Add(text);

    for (var i = 0; i < 5; i++)
    {
      Assert.StartsWith("Wrong passkey", await Refused(host, "AAAA-AAAA"));
      Until(() => host.State == HostState.WaitingForHelper);
    }
    Assert.Equal("Someone tried a wrong passkey.", log[0]);
    Assert.Contains("blocked for 2 minutes", log[4]);
    Assert.Contains("Too many wrong passkeys", await Refused(host));
    host.Stop();
  }

  [Fact]
  public async Task ADeclinedHelperIsToldAndNoSessionStarts()
  {
    var host = Host(new ScreenAndInput(), allow: false);
    Assert.Equal("Your friend declined the connection.", await Refused(host));
    Assert.Null(host.Session);
    host.Stop();
  }

  [Fact]
  public async Task AnUnknownIdIsNotOnlineAndAStoppedHostNeither()
  {
    Assert.Contains("not online", (await Assert.ThrowsAsync<IOException>(() => ViewerSession.ConnectAsync(
      Server, RelayProtocol.NewId(), "AAAA-AAAA", Helper, _ => { }, CancellationToken.None))).Message);

    var host = Host(new ScreenAndInput());
    host.Stop();
    Assert.Equal(HostState.Stopped, host.State);
    Thread.Sleep(300); // the relay sees the registration close
    Assert.Contains("not online", await Refused(host));
  }

  [Fact]
  public void AnIdTakenByAnotherTokenAndAnUnreachableRelayFail()
  {
    var owner = Host(new ScreenAndInput());
    var thief = new HostService(owner.Id, RelayProtocol.NewToken(), Server, new ScreenAndInput(), _ => true);
    thief.Start();
    Until(() => thief.State == HostState.Failed);
    Assert.Contains("another PC", thief.StatusText);
    thief.Stop();
    owner.Stop();

    var offline = new HostService(RelayProtocol.NewId(), RelayProtocol.NewToken(), "127.0.0.1:1", new ScreenAndInput(), _ => true);
    offline.Start();
    Until(() => offline.State == HostState.Failed);
    Assert.Contains("Trying again", offline.StatusText);
    offline.Stop();
  }

  [Fact]
  public async Task StopEndsTheSessionAndTellsTheHelper()
  {
    var host = Host(new ScreenAndInput());
    var viewer = await Connect(host);
    host.Stop();
    Until(() => viewer.EndReason is not null);
    Assert.Equal("Your friend stopped sharing.", viewer.EndReason);
    Assert.False(host.IsRunning);
  }

  [Fact]
  public void IdsAndPasskeysFollowTheirForms()
  {
    var id = RelayProtocol.NewId();
    Assert.True(RelayProtocol.IsValidId(id));
    Assert.Equal(id, RelayProtocol.NormalizeId(RelayProtocol.FormatId(id)));
    Assert.Equal("123 456 789", RelayProtocol.FormatId("123456789"));
    Assert.Equal("123456789", RelayProtocol.NormalizeId(" 123-456 789"));
    Assert.False(RelayProtocol.IsValidId("12345678"));
    Assert.False(RelayProtocol.IsValidId("12345678a"));
    Assert.True(RelayProtocol.IsValidToken(RelayProtocol.NewToken()));
    Assert.False(RelayProtocol.IsValidToken("xyz"));
    Assert.Equal(("relay.example", RelayProtocol.DefaultPort), RelayProtocol.ParseServer("relay.example"));
    Assert.Equal(("127.0.0.1", 5000), RelayProtocol.ParseServer("127.0.0.1:5000"));

    var passkey = Passkey.Generate(2);
    Assert.Matches("^[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}$", passkey);
    Assert.Null(Passkey.Problem(passkey));
    Assert.Null(Passkey.Problem("abcd-efgh"));
    Assert.Contains("Enter", Passkey.Problem(""));
    Assert.Contains("XXXX-XXXX", Passkey.Problem("ABCDEFGH"));
    Assert.Contains("XXXX-XXXX", Passkey.Problem("ABC-DEFG"));
  }
}
