using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaNia.Core;

public static class AppInfo
{
  public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version!.ToString(3);

  /// %LocalAppData%\CylaNia, where the setup's "remove settings and saved reports" looks.
  public static string DataFolder => Directory.CreateDirectory(Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CylaNia")).FullName;

  public static JsonSerializerOptions Json { get; } = new()
  {
    WriteIndented = true,
    PropertyNameCaseInsensitive = true,
    Converters = { new JsonStringEnumConverter() },
  };
}

public enum LogKind { Info, Ok, Note, Error }

public sealed record LogEntry(string Text, LogKind Kind, DateTime Time);
