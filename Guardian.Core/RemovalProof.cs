using System.Security.Cryptography;
using System.Text;

namespace Guardian.Core;

/// <summary>Shows that a guardian who knows the password approved a request: lowercase hex
/// HMAC-SHA256 over the UTF-8 request id, keyed with the UTF-8 bytes of the stored hash's hex
/// text. The relay alone can't make one, since it never keeps the hash.</summary>
public static class RemovalProof
{
    public static string Make(string requestId, string hash)
        => Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(hash), Encoding.UTF8.GetBytes(requestId)));

    /// <summary>False without a secret.</summary>
    public static bool Verify(string proof, string id, PartnerSecret? secret)
    {
        if (secret is null) return false;
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(proof), Encoding.UTF8.GetBytes(Make(id, secret.Hash)));
    }
}
