using System.Collections.Concurrent;
using CylaNia.Core.Protocol;
using CylaNia.Core.Session;
using Xunit;
using static CylaNia.Tests.Peers;

namespace CylaNia.Tests;

public class SessionTests
{
  [Fact]
  public async Task TheScreenReachesTheHelperAtTheChosenQuality()
  {
    var desktop = new ScreenAndInput();
    var host = Host(desktop);
    var viewer = await Connect(host);
    Thread.Sleep(300); // the first frame goes by before anyone listens
    var frames = new ConcurrentQueue<byte[]>();
    viewer.FrameReceived += frames.Enqueue;

    await viewer.SetQualityAsync(QualityMode.Sharp);
    Until(() => frames.Any(f => f.SequenceEqual(desktop.Screen)));
    Assert.Equal(QualityMode.Sharp.JpegQuality(), desktop.LastQuality);
    desktop.Screen = [9, 8, 7];
    Until(() => frames.Any(f => f.SequenceEqual(desktop.Screen)));
    host.Stop();
  }

  [Fact]
  public async Task InputIsAppliedOnlyWhileControlIsAllowed()
  {
    var desktop = new ScreenAndInput();
    var host = Host(desktop);
    host.AllowControl = false;
    var viewer = await Connect(host);
    Assert.False(viewer.Control);

    var click = new InputEvent(InputKind.MouseDown, 0.5, 0.25, Button: 1);
    await viewer.SendInputAsync(click);
    await host.Session!.SetPermissionsAsync(true, true, true);
    Until(() => viewer.Control);
    await viewer.SendInputAsync(new InputEvent(InputKind.KeyDown, Key: 0x41));
    Until(() => desktop.Applied.Count == 1);
    Assert.Equal(InputKind.KeyDown, desktop.Applied.Single().Kind);

    // The host refuses input it no longer allows, even from a helper that sends it anyway.
    await host.Session.SetPermissionsAsync(false, true, true);
    await viewer.SendInputAsync(click);
    Until(() => !viewer.Control);
    Thread.Sleep(200);
    Assert.Single(desktop.Applied);
    host.Stop();
  }

  [Fact]
  public async Task FilesAreSavedWhileAllowedAndRefusedOtherwise()
  {
    var host = Host(new ScreenAndInput());
    var viewer = await Connect(host);
    var notices = new ConcurrentQueue<string>();
    viewer.Noticed += notices.Enqueue;

    var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "notes.txt");
    File.WriteAllText(file, "hello");
    await viewer.SendFileAsync(file);
    Until(() => notices.Count == 1);
    Assert.Equal("hello", File.ReadAllText(Path.Combine(HostSession.DownloadFolder, "notes.txt")));

    await host.Session!.SetPermissionsAsync(true, true, false);
    File.WriteAllText(file, "again");
    await viewer.SendFileAsync(file);
    Until(() => notices.Count == 2);
    Assert.Contains("does not accept files", notices.Last());
    Assert.False(File.Exists(Path.Combine(HostSession.DownloadFolder, "notes (2).txt")));
    host.Stop();
  }

  [Fact]
  public async Task ChatAndClipboardCrossAndADisconnectEndsBothSides()
  {
    var host = Host(new ScreenAndInput());
    var viewer = await Connect(host);
    var session = host.Session!;
    var atHost = new ConcurrentQueue<string>();
    var atViewer = new ConcurrentQueue<string>();
    session.ChatReceived += atHost.Enqueue;
    session.ClipboardReceived += text => atHost.Enqueue("clip:" + text);
    viewer.ChatReceived += atViewer.Enqueue;

    await viewer.SendChatAsync("hi");
    await viewer.SendClipboardAsync("copied");
    await session.SendChatAsync("hello");
    Until(() => atHost.Count == 2 && atViewer.Count == 1);
    Assert.Equal(["hi", "clip:copied"], atHost);

    string? closed = null;
    viewer.Closed += reason => closed = reason;
    session.Disconnect("Your friend ended the session.", true);
    Until(() => closed is not null);
    Assert.Equal("Your friend ended the session.", closed);
    Assert.NotNull(session.EndReason);
    host.Stop();
  }
}
