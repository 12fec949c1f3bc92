using System.Windows;
using System.Windows.Markup;

namespace CylaNia.App;

public sealed class App : Application
{
  public static AppState State { get; private set; } = null!;

  /// `CylaNia.exe`, or `CylaNia.exe --screenshot FILE` to save the main window as a PNG and exit.
  [STAThread]
  public static void Main(string[] args)
  {
    var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
    using (var stream = typeof(App).Assembly.GetManifestResourceStream("Dark.xaml")!)
      app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(stream));

    State = new AppState();
    var screenshot = args is ["--screenshot", var file] ? file : null;
    global::CylaNia.App.MainWindow.ScreenshotMode = screenshot is not null;
    var window = new global::CylaNia.App.MainWindow();
    if (State.Settings.ShareOnStart) State.Host.Start();
    window.Loaded += async (_, _) =>
    {
      if (screenshot is not null) await window.CaptureAndExitAsync(screenshot);
      else if (State.Settings.CheckForUpdates) await window.CheckForUpdatesAsync(quiet: true);
    };
    // Leaving ends a session in progress and takes this PC off the relay.
    app.Exit += (_, _) => State.Host.Stop();
    app.Run(window);
  }
}
