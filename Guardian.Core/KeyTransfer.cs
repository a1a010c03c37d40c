using System.Security.Cryptography;
using System.Text;

namespace Guardian.Core;

/// <summary>
/// Receives the protection password from another of the account's devices without the relay
/// being able to read it. The sealed form, all from the BCL:
/// <list type="bullet">
/// <item>This device's key pair is ECDH P-256: PublicKey is base64 SubjectPublicKeyInfo (DER),
/// PrivateKey base64 PKCS#8 (DER).</item>
/// <item>The sender makes an ephemeral ECDH P-256 key and takes the raw shared secret with this
/// device's public key (DeriveRawSecretAgreement).</item>
/// <item>AES key = HKDF-SHA256(shared secret, 32 bytes, no salt, info = the ephemeral public
/// point).</item>
/// <item>AES-GCM with a random 12-byte nonce, a 16-byte tag and the UTF-8 request id as
/// associated data, over the UTF-8 line <c>salt:hash</c>.</item>
/// <item>sealed = base64(ephemeral point, uncompressed 65 bytes 0x04|X|Y ‖ nonce ‖ tag ‖
/// ciphertext).</item>
/// </list>
/// </summary>
public static class KeyTransfer
{
    private const int PointLen = 65, NonceLen = 12, TagLen = 16;

    public static (string PublicKey, string PrivateKey) MakeKeyPair()
    {
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
                Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
    }

    /// <summary>Throws on a wrong key, an edited box, or another request id.</summary>
    public static string Open(string privateKey, string sealedBox, string requestId)
    {
        var box = Convert.FromBase64String(sealedBox);
        var point = box[..PointLen];

        using var mine = ECDiffieHellman.Create();
        mine.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKey), out _);
        using var theirs = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = point[1..33], Y = point[33..] },
        });
        var shared = mine.DeriveRawSecretAgreement(theirs.PublicKey);
        var aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, info: point);

        var nonce = box[PointLen..(PointLen + NonceLen)];
        var tag = box[(PointLen + NonceLen)..(PointLen + NonceLen + TagLen)];
        var cipher = box[(PointLen + NonceLen + TagLen)..];
        var plain = new byte[cipher.Length];
        using var gcm = new AesGcm(aesKey, TagLen);
        gcm.Decrypt(nonce, cipher, tag, plain, Encoding.UTF8.GetBytes(requestId));
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>A <c>salt:hash</c> password line, or null when it isn't one.</summary>
    public static (string Salt, string Hash)? ParseLine(string text)
        => PartnerSecret.FromFileContents(text ?? "") is { } s ? (s.Salt, s.Hash) : null;
}
