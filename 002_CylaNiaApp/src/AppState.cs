using System.Windows;
using CylaNia.Core;
using CylaNia.Core.Session;

namespace CylaNia.App;

/// What the windows share: the settings, the host service, the clipboard and the activity log.
public sealed class AppState
{
  private HostSession? _session;

  public AppState()
  {
    Settings = Settings.Load();
    Host = new HostService(Settings.HostId, Settings.HostToken, Settings.Server, new Desktop(), Consent)
    {
      DisplayName = Settings.DisplayName,
      AllowControl = Settings.AllowControl,
      AllowClipboard = Settings.AllowClipboard,
      AllowFiles = Settings.AllowFiles,
    };
    Host.Changed += () => OnUi(OnHostChanged);
    Host.Logged += (text, kind) => Write(text, kind);
  }

  public Settings Settings { get; }
  public HostService Host { get; }
  public ClipboardSync Clipboard { get; } = new();
  public List<LogEntry> Log { get; } = new();

  public event Action<LogEntry>? Logged;
  public event Action? HostChanged;

  public void Write(string text, LogKind kind = LogKind.Info) => OnUi(() =>
  {
    var entry = new LogEntry(text, kind, DateTime.Now);
    Log.Add(entry);
    Logged?.Invoke(entry);
  });

  public void OpenHostChat(HostSession session) => ChatWindow.Open(session, session.Helper.Name);

  public static void OnUi(Action action)
  {
    var dispatcher = Application.Current?.Dispatcher;
    if (dispatcher is null) return;
    if (dispatcher.CheckAccess()) action();
    else dispatcher.BeginInvoke(action);
  }

  private void OnHostChanged()
  {
    // A new helper: their chat opens a window, their clipboard text reaches this PC's.
    if (Host.Session is { } session && session != _session)
    {
      _session = session;
      ChatWindow.Attach(session, session.Helper.Name);
      Clipboard.Add(session);
    }
    HostChanged?.Invoke();
  }

  private bool Consent(PeerInfo helper) => Application.Current.Dispatcher.Invoke(() =>
    Dialog.Confirm(Application.Current.MainWindow, "Let your helper in?",
      $"{helper.Name} on {helper.Machine} wants to see your screen" +
      (Host.AllowControl ? " and use your mouse and keyboard." : ".") + " Allow this?"));
}
