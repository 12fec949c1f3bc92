/*
 * Keeps user preferences as JSON in the app data folder and replaces a host id or token that fails
 * validation whenever settings are loaded. Load falls back to defaults when the file is missing,
 * unreadable or deserializes to null. Remember and Save write straight back to disk and ignore
 * write errors.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CylaNia.Core;
using CylaNia.Core.Protocol;
using CylaNia.Core.Relay;

namespace CylaNia.App;

public sealed class Settings
{
  public string HostId { get; set; } = "";
  public string HostToken { get; set; } = "";
  public string Server { get; set; } = "relay.example";
  public string DisplayName { get; set; } = "";
  public bool ShareOnStart { get; set; } = true;
  public bool CheckForUpdates { get; set; } = true;
  public bool AllowControl { get; set; } = true;
  public bool AllowClipboard { get; set; } = true;
  public bool AllowFiles { get; set; } = true;
  public QualityMode Quality { get; set; }
  public List<RecentPartner> Recent { get; set; } = new();

  private static string FilePath => Path.Combine(AppInfo.DataFolder, "settings.json");

  public static Settings Load()
  {
    Settings loaded;
    try
    {
      loaded = File.Exists(FilePath) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), AppInfo.Json) ?? new Settings() : new Settings();
    }
    catch (Exception) { loaded = new Settings(); }
    // Both values are regenerated even if only one is invalid, and they are saved at once so the
    // next launch reuses the same pair.
    if (!RelayProtocol.IsValidId(loaded.HostId) || !RelayProtocol.IsValidToken(loaded.HostToken))
    {
      loaded.HostId = RelayProtocol.NewId();
      loaded.HostToken = RelayProtocol.NewToken();
      loaded.Save();
    }
    return loaded;
  }

  public void Save()
  {
    try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this, AppInfo.Json)); }
    catch (Exception) { }
  }

  public void Remember(string id, string name)
  {
    // Dropping any existing entry for the id keeps ids unique and moves a returning partner to the
    // front; beyond eight entries, the oldest tail entries are cut.
    Recent.RemoveAll(r => r.Id == id);
    Recent.Insert(0, new RecentPartner { Id = id, Name = name, Last = DateTime.Now });
    if (Recent.Count > 8) Recent.RemoveRange(8, Recent.Count - 8);
    Save();
  }
}

public sealed class RecentPartner
{
  public string Id { get; set; } = "";
  public string Name { get; set; } = "";
  public DateTime Last { get; set; }
}
