using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace CylaNia.Tests;

public class PackageTests
{
  [Fact]
  public void TheSetupBuildPacksTheAppAndTheUninstallerBehindTheSetup()
  {
    var root = new DirectoryInfo(AppContext.BaseDirectory);
    while (!File.Exists(Path.Combine(root.FullName, "CylaNia.slnx"))) root = root.Parent!;
    var output = Directory.CreateTempSubdirectory("cylania-package").FullName;
    var app = Path.Combine(output, "app.exe");
    File.WriteAllBytes(app, RandomNumberGenerator.GetBytes(5000));

    var build = Process.Start(new ProcessStartInfo("dotnet",
      ["build", Path.Combine(root.FullName, "001_CylaNiaSetup/src/CylaNia.Setup.csproj"), "-o", output, $"-p:AppExe={app}"])
      { RedirectStandardOutput = true })!;
    build.StandardOutput.ReadToEnd();
    build.WaitForExit();
    Assert.Equal(0, build.ExitCode);

    // Read back as Payload.Read reads it: the 20-byte trailer, then the table.
    var package = File.ReadAllBytes(Path.Combine(output, "package", "CylaNia-Setup.exe"));
    using var reader = new BinaryReader(new MemoryStream(package), Encoding.UTF8);
    reader.BaseStream.Seek(-20, SeekOrigin.End);
    var table = reader.ReadInt64();
    Assert.Equal(2, reader.ReadInt32());
    Assert.Equal("MELSETUP", Encoding.ASCII.GetString(reader.ReadBytes(8)));
    reader.BaseStream.Seek(table, SeekOrigin.Begin);
    var setup = File.ReadAllBytes(Path.Combine(output, "CylaNia-Setup.exe"));
    foreach (var (name, content) in new[] { ("CylaNia.exe", File.ReadAllBytes(app)), ("Uninstall.exe", setup) })
    {
      Assert.Equal(name, reader.ReadString());
      var entry = package.AsSpan((int)reader.ReadInt64(), (int)reader.ReadInt64());
      Assert.Equal(Convert.ToHexString(SHA256.HashData(entry)), reader.ReadString());
      Assert.True(entry.SequenceEqual(content));
    }
    Assert.True(package.AsSpan(0, setup.Length).SequenceEqual(setup));
  }
}
