using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace CylaNia.Core.Security;

public static partial class Passkey
{
  // No 0/O, 1/I/L: nothing that reads as another character over the phone.
  private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

  /// Groups of four, for 2 `XXXX-XXXX`.
  public static string Generate(int groups) =>
    string.Join("-", Enumerable.Range(0, groups).Select(_ => RandomNumberGenerator.GetString(Alphabet, 4)));

  /// Null for a passkey of the right form, else the sentence to show.
  public static string? Problem(string passkey) =>
    passkey.Length == 0 ? "Enter the passkey your friend tells you."
    : !Form().IsMatch(passkey) ? "A passkey looks like XXXX-XXXX: letters and digits in groups of four."
    : null;

  [GeneratedRegex("^[A-Za-z0-9]{4}(-[A-Za-z0-9]{4})+$")]
  private static partial Regex Form();
}
