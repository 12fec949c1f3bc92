using CylaNia.App;
using CylaNia.Core;
using CylaNia.Core.Relay;
using Xunit;

namespace CylaNia.Tests;

// One class, so these never run at the same time over the one settings file.
public class SettingsTests
{
  private static string FilePath => Path.Combine(AppInfo.DataFolder, "settings.json");

  [Fact]
  public void TheFirstLoadMakesAnIdentityThatTheNextKeeps_AndAMalformedFileGivesDefaults()
  {
    File.Delete(FilePath);
    var first = Settings.Load();
    Assert.True(RelayProtocol.IsValidId(first.HostId) && RelayProtocol.IsValidToken(first.HostToken));
    var second = Settings.Load();
    Assert.Equal((first.HostId, first.HostToken), (second.HostId, second.HostToken));

    File.WriteAllText(FilePath, "{ \"Server\": ");
    var broken = Settings.Load();
    Assert.Equal("relay.example", broken.Server);
    Assert.NotEqual(first.HostId, broken.HostId);
  }

  [Fact]
  public void RememberMovesARepeatPartnerToTheFrontAndKeepsEight()
  {
    var settings = Settings.Load();
    settings.Recent.Clear();
    for (var i = 1; i <= 9; i++) settings.Remember($"10000000{i}", $"Friend {i}");
    Assert.Equal(8, settings.Recent.Count);
    Assert.Equal("100000009", settings.Recent[0].Id);
    Assert.DoesNotContain(settings.Recent, r => r.Id == "100000001");

    settings.Remember("100000005", "Friend 5 again");
    Assert.Equal(8, settings.Recent.Count);
    Assert.Equal("Friend 5 again", settings.Recent[0].Name);
    Assert.Single(settings.Recent, r => r.Id == "100000005");
    Assert.Equal("Friend 5 again", Settings.Load().Recent[0].Name);
  }
}
