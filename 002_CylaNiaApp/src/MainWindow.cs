/*
 * Builds and runs the app's main WPF window: a card for sharing this PC, a card for connecting to
 * a friend's PC, an activity log and an update bar that appears when a newer release is found. The
 * constructor creates every control, wires the switches to the shared AppState settings and host
 * service, and subscribes to host and log events. After the existing log entries are replayed, a
 * one-second timer keeps the session duration current. UpdateHost copies host state into the ID,
 * passkey, status dot, sharing switch, session box and header chip. It sets _updatingHost while it
 * does so, so the sharing switch's callback does not run again. Connect runs the viewer connection
 * on a worker task and turns its button into Cancel while _connecting is set; CheckForUpdatesAsync
 * and CaptureAndExitAsync are public entry points called from outside the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using CylaNia.Core;
using CylaNia.Core.Relay;
using CylaNia.Core.Security;
using CylaNia.Core.Session;
using CylaNia.Core.Updates;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using Grid = System.Windows.Controls.Grid;
using RowDefinition = System.Windows.Controls.RowDefinition;

namespace CylaNia.App;

/// <summary>
/// The main window: share your PC (left) and help someone else (right).
/// </summary>
public sealed class MainWindow : Window
{
    // Host card
    private readonly TextBlock _id, _passkey, _hostStatus;
    private readonly Ellipse _hostDot;
    private readonly ToggleButton _sharing, _control, _clipboard, _files;
    private readonly StackPanel _sessionBox;
    private readonly TextBlock _sessionText;

    // Connect card
    private readonly TextBox _partnerId, _partnerPasskey;
    private readonly Button _connect;
    private readonly TextBlock _connectStatus;
    private readonly WrapPanel _recent;
    /// <summary>
    /// Non-null only while a connection attempt is running. Connect checks it to turn a second
    /// click into a cancel, and Connect's finally block disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _connecting;

    // Update
    private readonly Border _updateBar;
    /// <summary>
    /// Result of the last update check; it stays null before any check and when no newer release
    /// was found.
    /// </summary>
    private UpdateInfo? _update;

    // Log
    private readonly StackPanel _activity;
    private readonly TextBlock _chip;
    private readonly Ellipse _chipDot;

    /// <summary>
    /// Every handler in this window reads settings, the host service and the log through this one
    /// application-wide object.
    /// </summary>
    private static AppState State => App.State;

    /// <summary>
    /// When true, UpdateHost shows a fixed label in the online header chip instead of the
    /// configured server name.
    /// </summary>
    public static bool ScreenshotMode { get; set; }

    /// <summary>
    /// The controls are created first because the Build methods place these fields into the layout.
    /// The event subscriptions come last, so the first UpdateHost call finds every control in
    /// place.
    /// </summary>
    public MainWindow()
    {
        _id = new TextBlock { FontSize = 30, FontWeight = FontWeights.Light };
        _passkey = new TextBlock { FontSize = 24, FontWeight = FontWeights.Light };
        _hostStatus = Ui.Text("", 12.5, "TextMuted", null, true);
        _hostDot = Ui.Dot("TextDim", 8);
        // Shown while a session is running
        _sessionBox = new StackPanel { Visibility = Visibility.Collapsed };
        _sessionText = Ui.Text("", 13.5, "Text", FontWeights.SemiBold, true);

        // The ID box allows 16 characters, which leaves room for spaces or dashes around the nine
        // digits that Connect asks for; the passkey box allows 24.
        _partnerId = new TextBox { FontSize = 20, Padding = new Thickness(10, 7, 10, 7), MaxLength = 16 };
        _partnerPasskey = new TextBox { FontSize = 20, Padding = new Thickness(10, 7, 10, 7), MaxLength = 24 };
        _connectStatus = Ui.Text("", 12.5, "TextMuted", null, true);
        _recent = new WrapPanel();
        _updateBar = new Border { Visibility = Visibility.Collapsed };
        _activity = new StackPanel();
        _chip = Ui.Text("", 12, "TextMuted", FontWeights.SemiBold, false);
        _chipDot = Ui.Dot("TextDim", 7);

        foreach (TextBlock t in new[] { _id, _passkey })
        {
            t.FontFamily = Ui.Font("MonoFont");
            t.Foreground = Ui.Brush("Text");
        }
        _partnerId.FontFamily = _partnerPasskey.FontFamily = Ui.Font("MonoFont");

        // Stable names in the UI tree for UI automation.
        AutomationProperties.SetAutomationId(_id, "HostId");
        AutomationProperties.SetAutomationId(_passkey, "HostPasskey");
        AutomationProperties.SetAutomationId(_partnerId, "PartnerId");
        AutomationProperties.SetName(_partnerId, "Friend's ID");
        AutomationProperties.SetAutomationId(_partnerPasskey, "PartnerPasskey");
        AutomationProperties.SetName(_partnerPasskey, "Passkey");

        // The choice is saved to ShareOnStart before the host is started or stopped, so it carries
        // over to the next launch. The early return skips all of this when UpdateHost is only
        // mirroring the host's real state.
        _sharing = Ui.Switch("Ready for a helper", State.Settings.ShareOnStart, on =>
        {
            if (_updatingHost) return;
            State.Settings.ShareOnStart = on;
            State.Settings.Save();
            if (on) State.Host.Start();
            else State.Host.Stop();
        });
        _sharing.Margin = new Thickness(0);
        // All three permission switches call PermissionsChanged, which reads every switch again,
        // so the value each callback receives is ignored.
        _control = Ui.Switch("Mouse and keyboard", State.Settings.AllowControl,
            _ => PermissionsChanged(), "Your helper can click and type. Off: they can only watch.");
        _clipboard = Ui.Switch("Clipboard", State.Settings.AllowClipboard,
            _ => PermissionsChanged(), "Copy text on one PC, paste on the other.");
        _files = Ui.Switch("Receive files", State.Settings.AllowFiles,
            _ => PermissionsChanged(), "Files from your helper go to Downloads\\CylaNia.");

        _connect = Ui.Button("Connect", Connect, "AccentButton");
        _connect.Padding = new Thickness(22, 9, 22, 9);
        // As the default button, Connect is pressed when Enter is hit in either text box.
        _connect.IsDefault = true;

        Title = "CylaNia";
        Width = 1180; Height = 720; MinWidth = 1000; MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.Brush("Bg");
        FontFamily = Ui.Font("UiFont");
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/assets/cylania.ico"));

        // Three rows: the header, the update bar and the body. The update bar starts collapsed, so
        // its Auto row takes no height until an update is shown.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        var header = BuildHeader();
        root.Children.Add(header);
        Grid.SetRow(_updateBar, 1);
        root.Children.Add(_updateBar);

        // The share and connect cards are star columns and split the leftover width equally. They
        // are separated by 16-pixel gaps, and the activity column has a fixed width of 300.
        var body = new Grid { Margin = new Thickness(20, 4, 20, 20) };
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        var share = BuildShareCard();
        var connect = BuildConnectCard();
        var activity = BuildActivity();
        Grid.SetColumn(connect, 2);
        Grid.SetColumn(activity, 4);
        body.Children.Add(share);
        body.Children.Add(connect);
        body.Children.Add(activity);
        Grid.SetRow(body, 2);
        root.Children.Add(body);

        Content = root;

        // Live updates
        State.HostChanged += UpdateHost;
        State.Logged += AddLog;
        // AddLog inserts each entry at index 0, so replaying State.Log in its stored order leaves
        // the last stored entry at the top.
        foreach (LogEntry e in State.Log) AddLog(e);
        UpdateHost();
        UpdateRecent();

        // The clipboard is attached on SourceInitialized, the WPF event raised once the window has
        // its native handle.
        SourceInitialized += (_, _) => State.Clipboard.Attach(this);

        // "Connected 4 min" ticker
        var tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The timer runs on the UI dispatcher, so Tick may touch controls. UpdateSessionText
        // returns at once when there is no session.
        tick.Tick += (_, _) => UpdateSessionText();
        tick.Start();

        Closing += (_, e) =>
        {
            // Closing is only questioned while a host session exists; if the user declines the
            // confirmation, the window stays open.
            if (State.Host.Session != null && !Dialog.Confirm(this, "Close CylaNia",
                    "Your helper is connected. Closing ends the session."))
                e.Cancel = true;
        };
    }

    // ---- Header ----

    private UIElement BuildHeader()
    {
        var logo = Ui.Picture("assets/Logo.png", 26);
        logo.Margin = new Thickness(0, 0, 12, 0);
        var wordmark = Ui.Row(
            logo,
            Ui.Text("Remote", 15, "TextMuted"));
        wordmark.VerticalAlignment = VerticalAlignment.Center;

        // The chip holds _chipDot and _chip, whose text and colour UpdateHost rewrites on every
        // host change.
        var chip = new Border
        {
            Background = Ui.Brush("Surface2"), BorderBrush = Ui.Brush("BorderBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 12, 6), Margin = new Thickness(0, 0, 10, 0),
            Child = Ui.Row(_chipDot, _chip), VerticalAlignment = VerticalAlignment.Center,
        };

        // Right side of the whole bar: status, settings, help.
        var help = Ui.Button("?", ShowHelp);
        help.Margin = new Thickness(0);
        help.Padding = new Thickness(12, 6, 12, 6);

        // Settings opens modally with this window as its owner.
        var settings = Ui.Button("Settings", () => new SettingsWindow { Owner = this }.ShowDialog());
        settings.Margin = new Thickness(0, 0, 10, 0);
        settings.Padding = new Thickness(12, 6, 12, 6);

        var controls = Ui.Row(chip, settings, help);
        controls.VerticalAlignment = VerticalAlignment.Center;

        var header = new DockPanel { Margin = new Thickness(24, 16, 20, 14) };
        // The controls are added before the wordmark because a DockPanel gives its last child the
        // remaining space. This keeps the controls on the right and lets the wordmark fill the
        // left.
        DockPanel.SetDock(controls, Dock.Right);
        header.Children.Add(controls);
        header.Children.Add(wordmark);
        return header;
    }

    // ---- Share card ----

    private UIElement BuildShareCard()
    {
        var header = new DockPanel();
        // The sharing switch uses the same DockPanel order, so it sits on the right and the card
        // title fills the rest of the line.
        DockPanel.SetDock(_sharing, Dock.Right);
        header.Children.Add(_sharing);
        header.Children.Add(Ui.Header("Share your PC"));

        var illustration = Ui.Picture("assets/images/share.png", 118);
        illustration.Margin = new Thickness(0, -4, 0, 4);

        // The ID is formatted with RelayProtocol.FormatId, so the copied text matches what _id
        // shows.
        var copyId = Ui.Link("Copy", () => Copy(RelayProtocol.FormatId(State.Host.Id), "ID"));
        var newKey = Ui.Link("New", () =>
        {
            // UpdateHost is called directly after the new passkey is set, so the displayed passkey
            // changes at once.
            State.Host.SetPasskey(Passkey.Generate(2));
            UpdateHost();
            State.Write("New passkey. Tell your helper the new one.");
        });
        var copyKey = Ui.Link("Copy", () => Copy(State.Host.Passkey, "Passkey"));

        // Copies one multi-line message with the formatted ID and the current passkey, so a helper
        // gets both values together.
        var copyBoth = Ui.Button("Copy ID and passkey", () =>
            Copy($"CylaNia ID: {RelayProtocol.FormatId(State.Host.Id)}\nPasskey: {State.Host.Passkey}\n(Get CylaNia: https://helpdesk.example/download/)", "ID and passkey"),
            "SoftAccentButton");
        copyBoth.Margin = new Thickness(0, 6, 0, 12);
        copyBoth.HorizontalAlignment = HorizontalAlignment.Left;

        // Both buttons read State.Host.Session at click time, so they act on whatever session is
        // current and do nothing when there is none.
        var chat = Ui.Button("Chat", () => { if (State.Host.Session is { } s) State.OpenHostChat(s); });
        var disconnect = Ui.Button("Disconnect", () => State.Host.Session?.Disconnect("Your friend ended the session.", true), "DangerButton");
        // The session box is filled once here. UpdateHost only toggles its visibility, and
        // UpdateSessionText rewrites _sessionText.
        _sessionBox.Children.Add(new Border
        {
            Background = Ui.Brush("AccentSoft"),
            BorderBrush = (Brush)new BrushConverter().ConvertFrom("#3B3275")!,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 4), Margin = new Thickness(0, 0, 0, 12),
            Child = Ui.Stack(_sessionText, Ui.Space(8), Ui.Row(chat, disconnect))
        });

        var inner = Ui.Stack(
            header, illustration,
            Ui.Text("Let a friend help you", 18, "Text", FontWeights.SemiBold),
            Ui.Text("Tell your helper this ID and passkey, by phone or chat.", 13, "TextMuted", null, true),
            Ui.Space(12),

            Ui.Row(Ui.Text("YOUR ID", 11, "TextDim", FontWeights.SemiBold),
                   new Border { Width = 8 }, copyId),
            _id,
            Ui.Space(6),
            Ui.Row(Ui.Text("PASSKEY", 11, "TextDim", FontWeights.SemiBold),
                   new Border { Width = 8 }, newKey, copyKey),
            _passkey,
            copyBoth,

            Ui.Row(_hostDot, _hostStatus),
            Ui.Space(12),

            _sessionBox,

            Ui.Header("Your helper may use"),
            _control, _clipboard, _files,
            Ui.Text("You are asked every time someone connects. The passkey changes each time CylaNia starts.", 11.5, "TextDim", null, true));

        // The scroll viewer keeps the lower switches reachable when the window is shorter than the
        // card's content.
        var scroll = new ScrollViewer { Content = inner, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return Ui.Card(scroll);
    }

    /// <summary>
    /// Reads all three switches at once and saves them. It then copies them onto the host service
    /// for later sessions and pushes them to a running session on a pool thread; that task is not
    /// awaited.
    /// </summary>
    private void PermissionsChanged()
    {
        Settings settings = State.Settings;
        settings.AllowControl = _control.IsChecked == true;
        settings.AllowClipboard = _clipboard.IsChecked == true;
        settings.AllowFiles = _files.IsChecked == true;
        settings.Save();

        State.Host.AllowControl = settings.AllowControl;
        State.Host.AllowClipboard = settings.AllowClipboard;
        State.Host.AllowFiles = settings.AllowFiles;
        if (State.Host.Session is { } session)
            _ = Task.Run(() => session.SetPermissionsAsync(
                settings.AllowControl, settings.AllowClipboard, settings.AllowFiles));
    }

    /// <summary>
    /// Called from the constructor, from every HostChanged event and after a new passkey is made;
    /// it redraws the whole host area from the host service.
    /// </summary>
    private void UpdateHost()
    {
        HostService host = State.Host;
        _id.Text = RelayProtocol.FormatId(host.Id);
        _passkey.Text = host.Passkey;
        _hostStatus.Text = host.StatusText;
        // Only these four states have their own colour; any other state shows the dim dot.
        string dot = host.State switch
        {
            HostState.WaitingForHelper => "Good",
            HostState.Relaying => "Accent",
            HostState.Connecting => "Warn",
            HostState.Failed => "Bad",
            _ => "TextDim",
        };
        _hostDot.Fill = Ui.Brush(dot);

        // Raise _updatingHost while IsChecked is set from code. Without it the switch callback would
        // treat the change as a user toggle and save settings and start or stop the host again.
        _updatingHost = true;
        _sharing.IsChecked = host.IsRunning;
        _updatingHost = false;

        // The session box is visible exactly while the host has a session, and the text is
        // refreshed here at once rather than on the next timer tick.
        _sessionBox.Visibility = host.Session != null ? Visibility.Visible : Visibility.Collapsed;
        UpdateSessionText();

        // Online means waiting or relaying. For example, Connecting shows "Connecting…" with a
        // Warn dot, while a running host in Failed shows "Offline" with a Bad dot. A stopped host
        // shows "Not sharing" with a dim dot.
        bool online = host.State is HostState.WaitingForHelper or HostState.Relaying;
        _chip.Text = online ? "Online · " + (ScreenshotMode ? "helpdesk.example" : State.Settings.Server)
                   : host.State == HostState.Connecting ? "Connecting…"
                   : host.IsRunning ? "Offline" : "Not sharing";
        _chipDot.Fill = Ui.Brush(online ? "Good" : host.State == HostState.Connecting ? "Warn"
                                                : host.IsRunning ? "Bad" : "TextDim");
    }

    private void UpdateSessionText()
    {
        if (State.Host.Session is not { } session) return;
        // The cast truncates toward zero, so a session that started 4 minutes 59 seconds ago reads
        // "4 min".
        int minutes = (int)(DateTime.Now - session.StartedAt).TotalMinutes;
        _sessionText.Text = $"{session.Helper.Name} is connected" +
                            (session.Control ? " and can control this PC" : " and can watch") +
                            $" · {minutes} min";
    }

    // ---- Connect card ----

    private UIElement BuildConnectCard()
    {
        var illustration = Ui.Picture("assets/images/connect.png", 118);
        illustration.Margin = new Thickness(0, -4, 0, 4);

        // All() checks every character of the input chunk, so a chunk like "12a" is rejected as a
        // whole.
        _partnerId.PreviewTextInput += (_, e) => // digits, spaces and dashes only
            e.Handled = !e.Text.All(c => char.IsAsciiDigit(c) || c == ' ' || c == '-');

        var inner = Ui.Stack(
            Ui.Header("Help a friend"),
            illustration,
            Ui.Text("Control a friend's PC", 18, "Text", FontWeights.SemiBold),
            Ui.Text("Enter the ID and passkey your friend tells you.", 13, "TextMuted", null, true),
            Ui.Space(12),

            Ui.Text("FRIEND'S ID", 11, "TextDim", FontWeights.SemiBold),
            Ui.Placeholder(_partnerId, "123 456 789"),
            Ui.Space(10),
            Ui.Text("PASSKEY", 11, "TextDim", FontWeights.SemiBold),
            Ui.Placeholder(_partnerPasskey, "XXXX-XXXX"),
            Ui.Space(14),

            Ui.Row(_connect),
            _connectStatus,
            Ui.Space(14),
            Ui.Header("Recent"),
            _recent);

        var scroll = new ScrollViewer { Content = inner, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return Ui.Card(scroll);
    }

    /// <summary>
    /// Rebuilds the list from State.Settings.Recent each time. It runs at startup and after each
    /// successful connect, so a newly remembered partner shows up at once.
    /// </summary>
    private void UpdateRecent()
    {
        _recent.Children.Clear();
        foreach (RecentPartner partner in State.Settings.Recent)
        {
            // Clicking fills in the formatted ID and moves focus to the passkey box, because the
            // passkey must still be typed.
            var button = Ui.Button(partner.Name + "  ·  " + RelayProtocol.FormatId(partner.Id), () =>
            {
                _partnerId.Text = RelayProtocol.FormatId(partner.Id);
                _partnerPasskey.Focus();
            });
            button.FontWeight = FontWeights.Normal;
            button.FontSize = 12;
            button.Padding = new Thickness(10, 5, 10, 5);
            _recent.Children.Add(button);
        }
        // With no recent partners, a hint line takes the place of the buttons.
        if (State.Settings.Recent.Count == 0)
            _recent.Children.Add(Ui.Text("Friends you help show up here.", 12, "TextDim"));
    }

    /// <summary>
    /// Async void because it is a button action. Validation runs on the UI thread in order (ID
    /// format, own ID, passkey), and the first problem found is shown and stops the attempt.
    /// </summary>
    private async void Connect()
    {
        if (_connecting != null) // acts as Cancel
        {
            _connecting.Cancel();
            return;
        }

        // The ID is normalised before it is checked and compared, so input typed with spaces or
        // dashes still matches the plain ID. The passkey is only trimmed.
        string id = RelayProtocol.NormalizeId(_partnerId.Text);
        string passkey = _partnerPasskey.Text.Trim();
        if (!RelayProtocol.IsValidId(id))
        {
            SetConnectStatus("Enter your friend's 9-digit ID.", "Bad");
            return;
        }
        // Compared after normalisation, so typing this PC's own ID in any spacing is caught here
        // rather than sent to the server.
        if (id == State.Host.Id)
        {
            SetConnectStatus("That is this PC's own ID.", "Bad");
            return;
        }
        // Passkey.Problem yields a message for an unusable passkey, and that message is shown as
        // is.
        if (Passkey.Problem(passkey) is { } why)
        {
            SetConnectStatus(why, "Bad");
            return;
        }

        // From here until the finally block, the same button shows Cancel in the danger style, and
        // a click reaches the cancel branch above.
        _connecting = new CancellationTokenSource();
        _connect.Content = "Cancel";
        _connect.Style = Ui.Style("DangerButton");

        // The display identity and server are read on the UI thread before the worker task starts.
        var me = HostService.Me(State.Settings.DisplayName);
        string server = State.Settings.Server;
        try
        {
            CancellationToken token = _connecting.Token;
            // ConnectAsync runs on a pool thread, so its progress callback goes through
            // AppState.OnUi before it touches the status text.
            ViewerSession session = await Task.Run(() => ViewerSession.ConnectAsync(
                server, id, passkey, me,
                text => AppState.OnUi(() => SetConnectStatus(text)), token));

            // Only a successful connect reaches this point. It remembers the partner, refreshes
            // the list, clears the typed passkey and opens a viewer window for the session.
            string remote = $"{session.Host.Name} ({session.Host.Machine})";
            State.Settings.Remember(id, remote);
            UpdateRecent();
            _partnerPasskey.Text = "";
            SetConnectStatus($"Connected to {remote}.", "Good");
            State.Write($"Connected to {remote}.", LogKind.Ok);
            new ViewerWindow(session, id).Show();
        }
        catch (OperationCanceledException)
        {
            // A cancelled attempt only updates the status line and writes nothing to the activity
            // log.
            SetConnectStatus("Cancelled.");
        }
        catch (Exception ex)
        {
            SetConnectStatus(ex.Message, "Bad");
            State.Write($"Connecting failed: {ex.Message}", LogKind.Error);
        }
        finally
        {
            // Runs on success, cancel and failure alike, so the button always returns to Connect
            // and a new attempt can start.
            _connecting?.Dispose();
            _connecting = null;
            _connect.Content = "Connect";
            _connect.Style = Ui.Style("AccentButton");
        }
    }

    /// <summary>
    /// The colour falls back to TextMuted when no brush name is given, as for progress messages.
    /// </summary>
    private void SetConnectStatus(string text, string brush = "TextMuted")
    {
        _connectStatus.Text = text;
        _connectStatus.Foreground = Ui.Brush(brush);
        _connectStatus.Margin = new Thickness(0, 2, 0, 0);
    }

    // ---- Activity ----

    private UIElement BuildActivity()
    {
        // The log sits in a star-sized grid row, so the scroll viewer gets a bounded height and
        // scrolls instead of growing with its content.
        var log = new ScrollViewer { Content = _activity, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.Children.Add(Ui.Header("Activity"));
        Grid.SetRow(log, 1);
        grid.Children.Add(log);

        return new Border { Style = Ui.Style("Card"), Child = grid };
    }

    private void AddLog(LogEntry entry)
    {
        // The dot colour comes from the entry's kind, so errors and successes stand out in the
        // list.
        var dot = Ui.Dot(Ui.KindBrush(entry.Kind), 6);
        dot.VerticalAlignment = VerticalAlignment.Top;
        dot.Margin = new Thickness(0, 6, 9, 0);

        // Info entries use the muted colour and every other kind uses the normal text colour. The
        // time is shown as a 24-hour clock with seconds.
        var text = Ui.Stack(
            Ui.Text(entry.Text, 12.5, entry.Kind == LogKind.Info ? "TextMuted" : "Text", null, true),
            Ui.Text(entry.Time.ToString("HH:mm:ss"), 10.5, "TextDim"));

        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // In a DockPanel the first child docks left by default, so the dot sits beside the text,
        // which fills the rest of the row.
        row.Children.Add(dot);
        row.Children.Add(text);

        // The newest entry goes on top, and at most 200 rows are kept: when the 201st arrives, the
        // bottom (oldest) row is removed.
        _activity.Children.Insert(0, row);
        while (_activity.Children.Count > 200) _activity.Children.RemoveAt(_activity.Children.Count - 1);
    }

    private void Copy(string text, string what)
    {
        // Writes to the activity log only when Ui.CopyToClipboard reports success.
        if (Ui.CopyToClipboard(text)) State.Write($"{what} copied.", LogKind.Ok);
    }

    // ---- Updates ----

    private bool _updatingHost;

    /// <summary>Looks for a newer release and offers it; <paramref name="quiet"/> is used at startup.</summary>
    public async Task CheckForUpdatesAsync(bool quiet)
    {
        if (quiet) await Task.Delay(2500); // let the window settle first
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the rest of the method needs to
            // show dialogs and build the update bar.
            _update = await Task.Run(() => Updater.CheckAsync()).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // In quiet mode, a failed check and a "no update" result both stay silent; only a
            // manual check reports them.
            if (!quiet)
                Dialog.Info(this, "Checking for updates", "Could not reach helpdesk.example: " + ex.Message);
            return;
        }

        if (_update == null)
        {
            if (!quiet)
                Dialog.Info(this, "Checking for updates", $"CylaNia {AppInfo.Version} is the newest version.");
            return;
        }
        // A found update is both logged and shown in the bar; _update keeps it after this method
        // returns.
        State.Write($"CylaNia {_update.Version} is available.", LogKind.Ok);
        ShowUpdateBar(_update);
    }

    /// <summary>
    /// Builds the bar's content again on each call and replaces the previous child.
    /// </summary>
    private void ShowUpdateBar(UpdateInfo update)
    {
        var status = Ui.Text("", 12.5, "TextMuted");
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Margin = new Thickness(0, 0, 12, 0);

        // The install button's own action is empty; its work is the async Click handler added
        // below. That handler uses both buttons and the status text.
        Button install = Ui.Button("Update now", () => { }, "AccentButton"), later = Ui.Button("Later", () => _updateBar.Visibility = Visibility.Collapsed);
        foreach (Button b in new[] { install, later }) { b.Margin = new Thickness(8, 0, 0, 0); b.Padding = new Thickness(14, 6, 14, 6); }

        install.Click += async (_, _) =>
        {
            // Installing is refused while this PC has a host session or any viewer window is open.
            if (State.Host.Session != null || System.Windows.Application.Current.Windows.OfType<ViewerWindow>().Any())
            {
                status.Text = "Finish the session first: updating restarts CylaNia.";
                return;
            }
            // Both buttons stay disabled during the download and install, and they are enabled
            // again only on failure.
            install.IsEnabled = later.IsEnabled = false;
            try
            {
                // Progress created on the UI thread posts its reports back to it. A reported
                // fraction of 0.42 shows "Downloading… 42 %".
                var progress = new Progress<double>(p => status.Text = $"Downloading… {p * 100:0} %");
                string package = await Updater.DownloadAsync(update, progress);
                status.Text = "Installing… CylaNia restarts by itself.";
                State.Write($"Installing CylaNia {update.Version}…");
                // The short pause lets the installing message paint before the installer starts
                // and the app shuts down.
                await Task.Delay(400);
                // The package is installed, then the host is stopped, then the application shuts
                // down.
                Updater.Install(package);
                State.Host.Stop();
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                status.Text = "Update failed: " + ex.Message;
                status.Foreground = Ui.Brush("Bad");
                State.Write("Update failed: " + ex.Message, LogKind.Error);
                install.IsEnabled = later.IsEnabled = true;
            }
        };

        var text = Ui.Row(Ui.Dot("Accent", 8), Ui.Text($"CylaNia {update.Version} is available", 13.5, "Text", FontWeights.SemiBold),
                          Ui.Text($"  ·  you have {AppInfo.Version}", 12.5, "TextMuted"));
        text.VerticalAlignment = VerticalAlignment.Center;
        // Release notes are shown when present; an empty Notes string falls back to a generic
        // line.
        var more = Ui.Link("What's new", () => Dialog.Info(this, $"CylaNia {update.Version}", update.Notes.Length > 0 ? update.Notes : "Improvements and fixes."));
        var row = Ui.Row(status, more, install, later);
        row.VerticalAlignment = VerticalAlignment.Center;
        var panel = new DockPanel();
        DockPanel.SetDock(row, Dock.Right);
        // The button row is added before the text, so it docks right and the version text fills
        // the rest of the bar.
        panel.Children.Add(row);
        panel.Children.Add(text);

        _updateBar.Child = panel;
        _updateBar.Background = Ui.Brush("AccentSoft");
        _updateBar.BorderBrush = Ui.Brush("Accent");
        _updateBar.BorderThickness = new Thickness(1);
        _updateBar.CornerRadius = new CornerRadius(10);
        _updateBar.Padding = new Thickness(14, 8, 10, 8);
        _updateBar.Margin = new Thickness(20, 0, 20, 10);
        _updateBar.Visibility = Visibility.Visible;
    }

    /// <summary>Saves the window as a PNG, then closes the app.</summary>
    public async Task CaptureAndExitAsync(string file)
    {
        // Let the host come online so the capture shows it.
        for (int i = 0; i < 40 && State.Host.State != HostState.WaitingForHelper; i++)
            await Task.Delay(100);
        // This runs after a wait of at most 40 × 100 ms = 4 seconds for the host to reach
        // WaitingForHelper; it continues even if the host never does.
        await Task.Delay(600);

        var content = (FrameworkElement)Content;
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        // The bitmap is sized in device pixels. For example, content 1000 DIPs wide at DpiScaleX
        // 1.5 gives a bitmap 1500 pixels wide.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)(content.ActualWidth * dpi.DpiScaleX), (int)(content.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
        // The root grid has no background of its own, so the Bg brush is drawn first; without it,
        // the gaps between cards would be transparent in the PNG.
        var background = new DrawingVisual();
        using (DrawingContext dc = background.RenderOpen())
            dc.DrawRectangle(Ui.Brush("Bg"), null, new Rect(0, 0, content.ActualWidth, content.ActualHeight));
        bitmap.Render(background);
        bitmap.Render(content);

        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        // File.Create overwrites an existing file, and the stream is disposed once the encoder has
        // written to it.
        await using (FileStream stream = File.Create(file))
            encoder.Save(stream);

        // The host is stopped before shutdown, as in the update path.
        State.Host.Stop();
        System.Windows.Application.Current.Shutdown();
    }

    // ---- Help ----

    private void ShowHelp() => Dialog.Info(this, "How CylaNia works",
        "Getting help: tell your helper the ID and passkey on the left. When they connect you are asked first, " +
        "and a bar at the top of your screen shows that someone is connected. Disconnect there at any time.\n\n" +
        "Helping: type your friend's ID and passkey on the right and press Connect. Click into their screen to use " +
        "mouse and keyboard. Drop files on their screen to send them.\n\n" +
        "Security: the passkey never leaves the PC; both sides prove they know it (SRP-6a) and everything is " +
        "encrypted end to end with AES-256-GCM. The CylaNia server only connects the two PCs and cannot see the " +
        "screen. 5 wrong passkeys block new connections for 2 minutes.");
}
