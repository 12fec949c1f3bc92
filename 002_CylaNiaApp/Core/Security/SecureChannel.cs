using System.Buffers.Binary;
using System.Security.Cryptography;
using CylaNia.Core.Protocol;
using CylaNia.Core.Relay;

namespace CylaNia.Core.Security;

/// AES-256-GCM over the relayed stream: one key per direction, derived from the SRP key, and a
/// counter as the nonce, so a message can't be replayed, reordered or altered unnoticed.
public sealed class SecureChannel : IDisposable
{
  private readonly Stream _stream;
  private readonly AesGcm _send, _receive;
  private readonly SemaphoreSlim _writing = new(1, 1);
  private long _sent, _received;

  public SecureChannel(Stream stream, byte[] key, bool host)
  {
    _stream = stream;
    var toHelper = new AesGcm(HMACSHA256.HashData(key, "host to helper"u8), 16);
    var toHost = new AesGcm(HMACSHA256.HashData(key, "helper to host"u8), 16);
    (_send, _receive) = host ? (toHelper, toHost) : (toHost, toHelper);
  }

  public async Task SendAsync(MessageType type, byte[] body, CancellationToken token)
  {
    await _writing.WaitAsync(token);
    try
    {
      var plain = new byte[body.Length + 1];
      plain[0] = (byte)type;
      body.CopyTo(plain, 1);
      var frame = new byte[plain.Length + 16];
      _send.Encrypt(Nonce(_sent++), plain, frame.AsSpan(0, plain.Length), frame.AsSpan(plain.Length));
      await RelayProtocol.WriteFrameAsync(_stream, frame, token);
    }
    finally
    {
      _writing.Release();
    }
  }

  public async Task<(MessageType Type, byte[] Body)> ReceiveAsync(CancellationToken token)
  {
    var frame = await RelayProtocol.ReadFrameAsync(_stream, token);
    if (frame.Length < 17) throw new CryptographicException("A message was cut short.");
    var plain = new byte[frame.Length - 16];
    _receive.Decrypt(Nonce(_received++), frame.AsSpan(0, plain.Length), frame.AsSpan(plain.Length), plain);
    return ((MessageType)plain[0], plain[1..]);
  }

  private static byte[] Nonce(long counter)
  {
    var nonce = new byte[12];
    BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), counter);
    return nonce;
  }

  public void Dispose()
  {
    _stream.Dispose();
    _send.Dispose();
    _receive.Dispose();
  }
}
