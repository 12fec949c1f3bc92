using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace CylaNia.Core.Relay;

/// IDs, the host's token, the server address, length-prefixed frames and the relay hello:
/// host `HOST id token` -> `OK`, later `PAIR`; helper `VIEW id` -> `OK`; else `ERR sentence`.
public static class RelayProtocol
{
  public const int DefaultPort = 7290;
  public const int MaxFrame = 256 << 20;

  public static string FormatId(string id) => IsValidId(id) ? $"{id[..3]} {id[3..6]} {id[6..]}" : id;

  public static string NormalizeId(string text) => text.Replace(" ", "").Replace("-", "").Trim();

  public static bool IsValidId(string? id) => id is { Length: 9 } && id.All(char.IsAsciiDigit);

  public static string NewId() => RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();

  public static bool IsValidToken(string? token) => token is { Length: 32 } && token.All(char.IsAsciiHexDigit);

  public static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

  /// `host` or `host:port`.
  public static (string Host, int Port) ParseServer(string server)
  {
    var colon = server.LastIndexOf(':');
    return colon > 0 && int.TryParse(server[(colon + 1)..], out var port)
      ? (server[..colon].Trim(), port)
      : (server.Trim(), DefaultPort);
  }

  /// Connects, says the hello and returns the stream once the relay answers OK.
  public static async Task<NetworkStream> OpenAsync(string server, string hello, CancellationToken token)
  {
    var (host, port) = ParseServer(server);
    var client = new TcpClient { NoDelay = true };
    try
    {
      try { await client.ConnectAsync(host, port, token); }
      catch (SocketException) { throw new IOException($"Could not reach the CylaNia server {server}."); }
      var stream = client.GetStream();
      await WriteTextAsync(stream, hello, token);
      Expect(await ReadTextAsync(stream, token), "OK");
      return stream;
    }
    catch
    {
      client.Dispose();
      throw;
    }
  }

  /// The words after `word`; `ERR sentence` throws the sentence.
  public static string[] Expect(string line, string word)
  {
    if (line.StartsWith("ERR ")) throw new IOException(line[4..]);
    var words = line.Split(' ');
    if (words[0] != word) throw new IOException("The other side sent something unexpected.");
    return words[1..];
  }

  public static async Task WriteFrameAsync(Stream stream, byte[] data, CancellationToken token)
  {
    var frame = new byte[data.Length + 4];
    BinaryPrimitives.WriteInt32BigEndian(frame, data.Length);
    data.CopyTo(frame, 4);
    await stream.WriteAsync(frame, token);
  }

  public static async Task<byte[]> ReadFrameAsync(Stream stream, CancellationToken token)
  {
    var head = new byte[4];
    await stream.ReadExactlyAsync(head, token);
    var length = BinaryPrimitives.ReadInt32BigEndian(head);
    if (length is < 0 or > MaxFrame) throw new InvalidDataException("A message was too large.");
    var data = new byte[length];
    await stream.ReadExactlyAsync(data, token);
    return data;
  }

  public static Task WriteTextAsync(Stream stream, string text, CancellationToken token) =>
    WriteFrameAsync(stream, Encoding.UTF8.GetBytes(text), token);

  public static async Task<string> ReadTextAsync(Stream stream, CancellationToken token) =>
    Encoding.UTF8.GetString(await ReadFrameAsync(stream, token));
}
