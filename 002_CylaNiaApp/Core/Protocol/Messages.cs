using CylaNia.Core.Session;

namespace CylaNia.Core.Protocol;

/// The picture the helper sees; the first is the default.
public enum QualityMode { Balanced, Sharp, Fast }

public static class Quality
{
  public static int JpegQuality(this QualityMode mode) => mode switch
  {
    QualityMode.Sharp => 90,
    QualityMode.Fast => 40,
    _ => 70,
  };
}

/// The first byte of every encrypted message.
public enum MessageType : byte
{
  Hello,        // helper -> host: PeerInfo
  Welcome,      // host -> helper: Welcome
  Permissions,  // host -> helper: Permissions
  Frame,        // host -> helper: an encoded image of the screen
  Input,        // helper -> host: InputEvent
  Quality,      // helper -> host: QualityMode
  Chat,         // both ways: text
  Clipboard,    // both ways: text
  File,         // helper -> host: UTF-8 name, a zero byte, the content
  Notice,       // host -> helper: text, what became of a file
  Bye,          // both ways: the reason the session ends
}

public sealed record Permissions(bool Control, bool Clipboard, bool Files);

public sealed record Welcome(PeerInfo Host, Permissions Permissions);

public enum InputKind { MouseMove, MouseDown, MouseUp, Wheel, KeyDown, KeyUp }

/// X and Y are fractions of the screen (0 to 1); Button 0 left, 1 right, 2 middle; Key a Windows
/// virtual-key code.
public sealed record InputEvent(InputKind Kind, double X = 0, double Y = 0, int Button = 0, int Delta = 0, int Key = 0);
