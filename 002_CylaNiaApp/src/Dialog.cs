using System.Windows;

namespace CylaNia.App;

/// Small borderless message windows in the app's look.
public static class Dialog
{
  public static void Info(Window? owner, string title, string text) => Show(owner, title, text, ask: false);

  public static bool Confirm(Window? owner, string title, string text) => Show(owner, title, text, ask: true);

  private static bool Show(Window? owner, string title, string text, bool ask)
  {
    var window = new Window
    {
      Title = title,
      Width = 460,
      SizeToContent = SizeToContent.Height,
      Topmost = true,
      WindowStartupLocation = owner is { IsVisible: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
    };
    if (owner is { IsVisible: true }) window.Owner = owner;
    Ui.MakeBorderless(window);

    var result = false;
    var ok = Ui.Button(ask ? "Yes" : "OK", () => { result = true; window.Close(); }, "AccentButton");
    ok.IsDefault = true;
    ok.IsCancel = !ask;
    var no = ask ? Ui.Button("No", window.Close) : null;
    if (no is not null) no.IsCancel = true;
    var buttons = Ui.Row(ok, no);
    buttons.HorizontalAlignment = HorizontalAlignment.Right;
    buttons.Margin = new Thickness(0, 14, -8, -8);

    window.Content = Ui.WindowFrame(Ui.Stack(
      Ui.Text(title, 16, "Text", FontWeights.SemiBold),
      Ui.Space(8),
      Ui.Text(text, 13, "TextMuted", null, true),
      buttons));
    window.ShowDialog();
    return result;
  }
}
