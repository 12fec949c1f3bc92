using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using CylaNia.Core.Protocol;
using CylaNia.Core.Session;

namespace CylaNia.App;

/// This PC's primary screen for the host: captured through GDI, encoded with WPF's JPEG encoder;
/// the helper's input replayed through SendInput.
public sealed class Desktop : IDesktop
{
  public byte[] Capture(int quality)
  {
    int width = GetSystemMetrics(0), height = GetSystemMetrics(1); // SM_CXSCREEN, SM_CYSCREEN
    IntPtr screen = GetDC(IntPtr.Zero), memory = CreateCompatibleDC(screen), bitmap = CreateCompatibleBitmap(screen, width, height);
    try
    {
      var previous = SelectObject(memory, bitmap);
      BitBlt(memory, 0, 0, width, height, screen, 0, 0, 0x00CC0020 /* SRCCOPY */);
      SelectObject(memory, previous);
      var encoder = new JpegBitmapEncoder { QualityLevel = quality };
      encoder.Frames.Add(BitmapFrame.Create(Imaging.CreateBitmapSourceFromHBitmap(
        bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions())));
      using var stream = new MemoryStream();
      encoder.Save(stream);
      return stream.ToArray();
    }
    finally
    {
      DeleteObject(bitmap);
      DeleteDC(memory);
      ReleaseDC(IntPtr.Zero, screen);
    }
  }

  public void Apply(InputEvent input)
  {
    var sent = new Input();
    if (input.Kind is InputKind.KeyDown or InputKind.KeyUp)
    {
      sent.Type = 1; // INPUT_KEYBOARD
      sent.Union.Key.Vk = (ushort)input.Key;
      sent.Union.Key.Flags = input.Kind == InputKind.KeyUp ? 0x2u /* KEYEVENTF_KEYUP */ : 0;
    }
    else
    {
      // Absolute coordinates run from 0 to 65535 across the primary screen.
      sent.Union.Mouse.X = (int)(Math.Clamp(input.X, 0, 1) * 65535);
      sent.Union.Mouse.Y = (int)(Math.Clamp(input.Y, 0, 1) * 65535);
      sent.Union.Mouse.Flags = 0x8000 | 0x1; // MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_MOVE
      // LEFTDOWN 0x2, RIGHTDOWN 0x8, MIDDLEDOWN 0x20; each UP is its DOWN shifted left once.
      var down = 2u << (2 * Math.Clamp(input.Button, 0, 2));
      sent.Union.Mouse.Flags |= input.Kind switch
      {
        InputKind.MouseDown => down,
        InputKind.MouseUp => down << 1,
        InputKind.Wheel => 0x800u, // MOUSEEVENTF_WHEEL
        _ => 0,
      };
      if (input.Kind == InputKind.Wheel) sent.Union.Mouse.Data = input.Delta;
    }
    SendInput(1, [sent], Marshal.SizeOf<Input>());
  }

#pragma warning disable CS0649 // fields of the Win32 structures that stay zero
  private struct Input
  {
    public uint Type;
    public InputUnion Union;
  }

  [StructLayout(LayoutKind.Explicit)]
  private struct InputUnion
  {
    [FieldOffset(0)] public MouseInput Mouse;
    [FieldOffset(0)] public KeyInput Key;
  }

  private struct MouseInput
  {
    public int X, Y, Data;
    public uint Flags, Time;
    public IntPtr Extra;
  }

  private struct KeyInput
  {
    public ushort Vk, Scan;
    public uint Flags, Time;
    public IntPtr Extra;
  }
#pragma warning restore CS0649

  [DllImport("user32.dll")] private static extern uint SendInput(uint count, Input[] inputs, int size);
  [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
  [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
  [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
  [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
  [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
  [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr handle);
  [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr source, int sx, int sy, uint rop);
  [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);
  [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
}
