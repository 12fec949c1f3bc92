using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace CylaNia.Core.Updates;

/// A release as the feed describes it; Url may be relative to the feed.
public sealed class UpdateInfo
{
  public string Version { get; set; } = "";
  public string Notes { get; set; } = "";
  public string Url { get; set; } = "";
  public string Sha256 { get; set; } = "";
}

public static class Updater
{
  private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

  /// The JSON feed; the environment variable CYLANIA_UPDATES points it elsewhere.
  public static Uri Feed => new(Environment.GetEnvironmentVariable("CYLANIA_UPDATES") ?? "https://helpdesk.example/updates/latest.json");

  /// The release when it is newer than this copy, else null; a feed that can't be read throws.
  public static async Task<UpdateInfo?> CheckAsync()
  {
    var update = JsonSerializer.Deserialize<UpdateInfo>(await Http.GetStringAsync(Feed), AppInfo.Json)
      ?? throw new InvalidDataException("The update feed is empty.");
    return Version.Parse(update.Version) > Version.Parse(AppInfo.Version) ? update : null;
  }

  /// Saves the setup to a temp file, reporting the fraction done, and checks its SHA-256.
  public static async Task<string> DownloadAsync(UpdateInfo update, IProgress<double>? progress)
  {
    var path = Path.Combine(Path.GetTempPath(), $"CylaNia-Setup-{update.Version}.exe");
    using var response = await Http.GetAsync(new Uri(Feed, update.Url), HttpCompletionOption.ResponseHeadersRead);
    response.EnsureSuccessStatusCode();
    var total = response.Content.Headers.ContentLength ?? 0;
    string digest;
    await using (var source = await response.Content.ReadAsStreamAsync())
    await using (var target = File.Create(path))
    using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
    {
      var buffer = new byte[81920];
      long done = 0;
      for (int read; (read = await source.ReadAsync(buffer)) > 0;)
      {
        await target.WriteAsync(buffer.AsMemory(0, read));
        sha.AppendData(buffer, 0, read);
        done += read;
        if (total > 0) progress?.Report(done / (double)total);
      }
      digest = Convert.ToHexString(sha.GetHashAndReset());
    }
    if (!digest.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
    {
      File.Delete(path);
      throw new InvalidDataException("The download was damaged or changed on the way. Try again later.");
    }
    return path;
  }

  /// Starts the downloaded setup with the switches that install quietly and start CylaNia again.
  public static void Install(string path) =>
    Process.Start(new ProcessStartInfo(path, "/silent /launch") { UseShellExecute = true })?.Dispose();
}
