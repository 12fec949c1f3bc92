using System.Net;
using System.Security.Cryptography;
using System.Text;
using CylaNia.Core;
using CylaNia.Core.Updates;
using Xunit;

namespace CylaNia.Tests;

// One class: the feed is set for the whole process through CYLANIA_UPDATES.
public class UpdaterTests
{
  private static readonly byte[] Setup = Encoding.ASCII.GetBytes("a setup file");

  /// Serves the feed and the setup on loopback, as a folder served by any static file server would.
  private static string Serve(string version, string sha256)
  {
    var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
    free.Start();
    var port = ((IPEndPoint)free.LocalEndpoint).Port;
    free.Stop();
    var http = new HttpListener();
    http.Prefixes.Add($"http://127.0.0.1:{port}/");
    http.Start();
    _ = Task.Run(async () =>
    {
      while (http.IsListening)
      {
        var context = await http.GetContextAsync();
        var body = context.Request.Url!.AbsolutePath == "/latest.json"
          ? Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"notes\":\"Faster.\",\"url\":\"CylaNia-Setup.exe\",\"sha256\":\"{sha256}\"}}")
          : Setup;
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
      }
    });
    return $"http://127.0.0.1:{port}/latest.json";
  }

  [Fact]
  public async Task ANewerReleaseIsFoundAndDownloadedWithItsHashChecked()
  {
    Environment.SetEnvironmentVariable("CYLANIA_UPDATES", Serve("9.9.9", Convert.ToHexString(SHA256.HashData(Setup))));
    var update = await Updater.CheckAsync();
    Assert.Equal("Faster.", update!.Notes);
    var fractions = new List<double>();
    var path = await Updater.DownloadAsync(update, new SyncProgress(fractions.Add));
    Assert.Equal(Setup, File.ReadAllBytes(path));
    Assert.Equal(1.0, fractions.Last());

    update.Sha256 = new string('0', 64);
    await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(update, null));
    Assert.False(File.Exists(path));

    Environment.SetEnvironmentVariable("CYLANIA_UPDATES", Serve(AppInfo.Version, ""));
    Assert.Null(await Updater.CheckAsync());

    Environment.SetEnvironmentVariable("CYLANIA_UPDATES", "http://127.0.0.1:1/latest.json");
    await Assert.ThrowsAsync<HttpRequestException>(() => Updater.CheckAsync());
  }

  private sealed class SyncProgress(Action<double> report) : IProgress<double>
  {
    public void Report(double value) => report(value);
  }
}
