using CylaNia.Setup;
using Xunit;

namespace CylaNia.Tests;

public class SetupArgsTests
{
  [Fact]
  public void SwitchesIgnoreCaseAndPrefix()
  {
    var args = SetupArgs.Parse(["--Silent", "/UNINSTALL", "-no-desktop", "launch", "/remove-data", "/unknown"]);
    Assert.True(args.Silent && args.Uninstall && args.NoDesktop && args.Launch && args.RemoveData);
    Assert.Null(args.Folder);
    Assert.True(SetupArgs.Parse(["/q"]).Silent);
  }

  [Fact]
  public void DirTakesTheNextArgumentAsAFullPath()
  {
    var args = SetupArgs.Parse(["/dir", "apps/CylaNia", "/silent"]);
    Assert.Equal(Path.GetFullPath("apps/CylaNia"), args.Folder);
    Assert.True(args.Silent);
    Assert.Null(SetupArgs.Parse(["/dir"]).Folder);
  }
}
