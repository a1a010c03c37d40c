using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Guardian.Core;

/// <summary>The update artifact's checks: its SHA-256 and its detached Ed25519 signature.</summary>
public static class Ed25519Verifier
{
    public static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>False on a bad signature and on any unreadable input (base64, a key of the wrong size).</summary>
    public static bool Verify(byte[] data, string signatureB64, string publicKeyB64)
    {
        try
        {
            var key = Convert.FromBase64String(publicKeyB64);
            var sig = Convert.FromBase64String(signatureB64);
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(key, 0));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(sig);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
