using System.Windows;
using System.Windows.Controls;
using CylaNia.Core.Session;

namespace CylaNia.App;

public sealed class SettingsWindow : Window
{
  public SettingsWindow()
  {
    Settings settings = App.State.Settings;
    var name = new TextBox { Text = settings.DisplayName };
    var server = new TextBox { Text = settings.Server };
    var share = Ui.Switch("Ready for a helper when CylaNia starts", settings.ShareOnStart);
    var updates = Ui.Switch("Look for updates when CylaNia starts", settings.CheckForUpdates);
    var checkNow = Ui.Link("Check now", () => _ = ((MainWindow)Owner).CheckForUpdatesAsync(quiet: false));

    var save = Ui.Button("Save", () =>
    {
      settings.DisplayName = name.Text.Trim();
      settings.ShareOnStart = share.IsChecked == true;
      settings.CheckForUpdates = updates.IsChecked == true;
      App.State.Host.DisplayName = settings.DisplayName;
      // A new server takes effect at once: a running host registers there instead.
      if (server.Text.Trim() is { Length: > 0 } address && address != settings.Server)
      {
        settings.Server = App.State.Host.Server = address;
        if (App.State.Host.IsRunning)
        {
          App.State.Host.Stop();
          App.State.Host.Start();
        }
      }
      settings.Save();
      Close();
    }, "AccentButton");
    save.IsDefault = true;
    var cancel = Ui.Button("Cancel", Close);
    cancel.IsCancel = true;
    var buttons = Ui.Row(save, cancel);
    buttons.HorizontalAlignment = HorizontalAlignment.Right;

    Title = "Settings";
    Width = 460;
    SizeToContent = SizeToContent.Height;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    Ui.MakeBorderless(this);
    Content = Ui.WindowFrame(Ui.Stack(
      Ui.Text("Settings", 18, "Text", FontWeights.SemiBold),
      Ui.Space(14),
      Ui.Header("Your name"),
      Ui.Placeholder(name, HostService.Me("").Name),
      Ui.Text("Your friends see this name when you connect.", 11.5, "TextDim"),
      Ui.Space(14),
      Ui.Header("Server"),
      Ui.Placeholder(server, "relay.example"),
      Ui.Text("host or host:port of the CylaNia server.", 11.5, "TextDim"),
      Ui.Space(14),
      share,
      Ui.Row(updates, checkNow),
      Ui.Space(8),
      buttons));
  }
}
