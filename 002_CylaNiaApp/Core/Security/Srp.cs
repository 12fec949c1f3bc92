using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using static CylaNia.Core.Relay.RelayProtocol;

namespace CylaNia.Core.Security;

/// SRP-6a with SHA-256 over the 2048-bit group of RFC 3526 (g = 2); the ID is the user name and
/// the passkey the password, which never crosses the wire. Both sides end with the same key.
public static class Srp
{
  private static readonly BigInteger N = BigInteger.Parse("00" +
    "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
    "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
    "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F" +
    "83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
    "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA0510" +
    "15728E5A8AACAA68FFFFFFFFFFFFFFFF", NumberStyles.HexNumber);
  private static readonly BigInteger G = 2;
  private static readonly BigInteger K = Number(Hash(Pad(N), Pad(G)));

  /// The helper's side: proves the passkey and checks the host's proof; returns the session key.
  public static async Task<byte[]> ProveAsync(Stream stream, string id, string passkey, CancellationToken token)
  {
    var a = Secret();
    var A = BigInteger.ModPow(G, a, N);
    await WriteTextAsync(stream, $"SRP {id} {Hex(Pad(A))}", token);
    var reply = Expect(await ReadTextAsync(stream, token), "SRP");
    var salt = Convert.FromHexString(reply[0]);
    var B = Number(Convert.FromHexString(reply[1]));
    if (B % N == 0) throw new IOException("The other side sent something unexpected.");

    var u = Number(Hash(Pad(A), Pad(B)));
    var x = X(salt, id, passkey);
    var S = BigInteger.ModPow(((B - K * BigInteger.ModPow(G, x, N)) % N + N) % N, a + u * x, N);
    var key = Hash(Pad(S));
    var m1 = Hash(Pad(A), Pad(B), key);
    await WriteTextAsync(stream, "PROOF " + Hex(m1), token);
    var m2 = Convert.FromHexString(Expect(await ReadTextAsync(stream, token), "PROOF")[0]);
    if (!CryptographicOperations.FixedTimeEquals(m2, Hash(Pad(A), m1, key)))
      throw new IOException("The other PC could not prove that it knows the passkey.");
    return key;
  }

  /// The host's side: the session key, or null (and `ERR` to the helper) for a wrong passkey.
  public static async Task<byte[]?> VerifyAsync(Stream stream, string id, string passkey, CancellationToken token)
  {
    var hello = Expect(await ReadTextAsync(stream, token), "SRP");
    var A = Number(Convert.FromHexString(hello[1]));
    if (A % N == 0) throw new IOException("The other side sent something unexpected.");

    var salt = RandomNumberGenerator.GetBytes(16);
    var v = BigInteger.ModPow(G, X(salt, id, passkey), N);
    var b = Secret();
    var B = (K * v + BigInteger.ModPow(G, b, N)) % N;
    await WriteTextAsync(stream, $"SRP {Hex(salt)} {Hex(Pad(B))}", token);

    var u = Number(Hash(Pad(A), Pad(B)));
    var S = BigInteger.ModPow(A * BigInteger.ModPow(v, u, N) % N, b, N);
    var key = Hash(Pad(S));
    var m1 = Convert.FromHexString(Expect(await ReadTextAsync(stream, token), "PROOF")[0]);
    if (!CryptographicOperations.FixedTimeEquals(m1, Hash(Pad(A), Pad(B), key)))
    {
      await WriteTextAsync(stream, "ERR Wrong passkey. Ask your friend for the passkey again.", token);
      return null;
    }
    await WriteTextAsync(stream, "PROOF " + Hex(Hash(Pad(A), m1, key)), token);
    return key;
  }

  // Passkeys are compared without regard to case.
  private static BigInteger X(byte[] salt, string id, string passkey) =>
    Number(Hash(salt, Hash(Encoding.UTF8.GetBytes(id + ":" + passkey.ToUpperInvariant()))));

  private static BigInteger Secret() => Number(RandomNumberGenerator.GetBytes(32));

  private static BigInteger Number(byte[] bytes) => new(bytes, isUnsigned: true, isBigEndian: true);

  private static byte[] Pad(BigInteger value)
  {
    var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
    var padded = new byte[256];
    bytes.CopyTo(padded, padded.Length - bytes.Length);
    return padded;
  }

  private static byte[] Hash(params byte[][] parts) => SHA256.HashData(parts.SelectMany(p => p).ToArray());

  private static string Hex(byte[] bytes) => Convert.ToHexString(bytes);
}
