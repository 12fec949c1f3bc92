using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using CylaNia.Core.Session;

namespace CylaNia.App;

/// Text copied on this PC goes to the running sessions that allow it; text received is pasted here.
public sealed class ClipboardSync
{
  private const int WM_CLIPBOARDUPDATE = 0x031D;
  private readonly List<PeerSession> _sessions = new();
  private string? _received;

  /// Listens for clipboard changes on the window's handle.
  public void Attach(Window window)
  {
    var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
    source.AddHook(Hook);
    AddClipboardFormatListener(source.Handle);
  }

  public void Add(PeerSession session)
  {
    lock (_sessions) _sessions.Add(session);
    session.ClipboardReceived += text => AppState.OnUi(() =>
    {
      _received = text;
      Ui.CopyToClipboard(text);
    });
    session.Closed += _ => { lock (_sessions) _sessions.Remove(session); };
  }

  private IntPtr Hook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
  {
    if (message == WM_CLIPBOARDUPDATE) Changed();
    return IntPtr.Zero;
  }

  private void Changed()
  {
    string text;
    try
    {
      if (!Clipboard.ContainsText()) return;
      text = Clipboard.GetText();
    }
    catch (Exception) { return; }
    // Text that just came from the other side is not sent back.
    if (text == _received) return;
    lock (_sessions)
      foreach (var session in _sessions)
        _ = session.SendClipboardAsync(text);
  }

  [DllImport("user32.dll", SetLastError = true)]
  private static extern bool AddClipboardFormatListener(IntPtr hwnd);
}
