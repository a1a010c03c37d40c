using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Guardian.Core;

/// <summary>
/// The partner password as stored on disk: <c>salt:hash</c>, where the hash is lowercase hex
/// PBKDF2-SHA256 of the password over the salt text. The guardian's side computes the same digest
/// for a pending salt, so the iteration count is fixed.
/// </summary>
public sealed class PartnerSecret
{
    public const int Iterations = 100_000;

    public string Salt { get; }
    public string Hash { get; }
    public string FileContents => Salt + ":" + Hash;

    private PartnerSecret(string salt, string hash) { Salt = salt; Hash = hash; }

    /// <summary>32 lowercase hex characters.</summary>
    public static string RandomSalt() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    public static PartnerSecret Make(string password, string? salt = null)
    {
        salt ??= RandomSalt();
        return new PartnerSecret(salt, Digest(password, salt));
    }

    public static string Digest(string password, string salt)
        => Convert.ToHexStringLower(Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(salt), Iterations, HashAlgorithmName.SHA256, 32));

    /// <summary>Null when the text is not <c>salt:hash</c> with a 64-hex hash.</summary>
    public static PartnerSecret? FromFileContents(string text)
    {
        var parts = text.Trim().Split(':');
        if (parts.Length != 2 || parts[0].Length == 0 || !IsHash(parts[1])) return null;
        return new PartnerSecret(parts[0], parts[1]);
    }

    /// <summary>The hash's form: 64 lowercase hex characters.</summary>
    public static bool IsHash(string? text) => text is not null && Regex.IsMatch(text, "^[0-9a-f]{64}$");

    public bool Verify(string attempt)
        => CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Digest(attempt ?? "", Salt)), Encoding.ASCII.GetBytes(Hash));
}
