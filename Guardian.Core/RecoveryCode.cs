using System.Security.Cryptography;

namespace Guardian.Core;

/// <summary>The one-time emergency code: groups of letters and digits, no look-alikes.</summary>
public static class RecoveryCode
{
    // No 0/O, 1/I/L.
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    public static string Generate(int groups, int length)
        => string.Join("-", Enumerable.Range(0, groups).Select(_ =>
            new string(Enumerable.Range(0, length).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray())));

    /// <summary>Upper case, dashes and spaces gone, so a typed code matches however it is written.</summary>
    public static string Normalize(string text)
        => new string((text ?? "").Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
}
