/*
 * Tests the update path: ReleaseInfo.Parse turns a JSON feed into fields, UpdateChecker.Decide
 * compares the installed version code with the feed's version_code and min_supported_code, and
 * Ed25519Verifier hashes and checks installer bytes. The Decide and Parse tests share one fixed
 * feed, while the signature test makes fresh key pairs on each run.
 */
using System.Text;
using Guardian.Core;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace Guardian.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// The sha256 and ed25519_sig values here are never checked against any bytes, so their content
    /// only has to get past Parse.
    /// </summary>
    private const string Feed =
        """{"version":"1.4.0","version_code":14,"min_supported_code":10,"notes":"fixes","download_url":"https://updates.example/GuardianSetup.exe","sha256":"ab","ed25519_sig":"c2ln"}""";

    /// <summary>
    /// With version_code 14 and minimum 10, current 14 or 15 gives None, 10 to 13 gives Optional
    /// (10 shows the minimum itself still counts as supported), and 9 gives Forced.
    /// </summary>
    [Theory]
    [InlineData(14, UpdateDecision.None)]     // already current
    [InlineData(15, UpdateDecision.None)]     // newer than the feed
    [InlineData(12, UpdateDecision.Optional)] // older, still supported
    [InlineData(10, UpdateDecision.Optional)] // exactly the minimum
    [InlineData(9, UpdateDecision.Forced)]    // below the minimum
    public void DecideComparesTheVersionCodeWithTheFeed(int current, UpdateDecision expected)
    {
        var info = ReleaseInfo.Parse(Feed)!;
        Assert.Equal(expected, UpdateChecker.Decide(current, info));
    }

    [Fact]
    public void DecideWithoutAMinimumOrACurrentCodeNeverForces()
    {
        // With no MinSupportedCode set, code 1 is far behind 14 yet only Optional, and a null
        // current code yields None.
        var info = new ReleaseInfo { VersionCode = 14 };
        Assert.Equal(UpdateDecision.Optional, UpdateChecker.Decide(1, info));
        Assert.Equal(UpdateDecision.None, UpdateChecker.Decide(null, info));
    }

    [Fact]
    public void ParseReadsTheFeedsFields()
    {
        var info = ReleaseInfo.Parse(Feed)!;
        Assert.Equal(("1.4.0", 14, 10, "fixes"), (info.Version, info.VersionCode, info.MinSupportedCode, info.Notes));
        Assert.Equal(("https://updates.example/GuardianSetup.exe", "ab", "c2ln"), (info.DownloadUrl, info.Sha256, info.Ed25519Sig));
    }

    /// <summary>
    /// Each row lacks something Parse needs: valid JSON, an object at the root, a version, a
    /// numeric version_code, a sha256, or a non-empty signature.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("[1]")]
    [InlineData("""{"version_code":14,"download_url":"https://u.example/a.exe","sha256":"ab","ed25519_sig":"c2ln"}""")] // no version
    [InlineData("""{"version":"1","version_code":"14","download_url":"https://u.example/a.exe","sha256":"ab","ed25519_sig":"c2ln"}""")] // code as text
    [InlineData("""{"version":"1","version_code":14,"download_url":"https://u.example/a.exe","ed25519_sig":"c2ln"}""")] // no digest
    [InlineData("""{"version":"1","version_code":14,"download_url":"https://u.example/a.exe","sha256":"ab","ed25519_sig":""}""")] // no signature
    public void ParseRefusesUnusableFeeds(string json) => Assert.Null(ReleaseInfo.Parse(json));

    [Fact]
    public void Sha256HexIsTheLowercaseDigest() =>
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
            Ed25519Verifier.Sha256Hex(Encoding.ASCII.GetBytes("abc")));

    [Fact]
    public void VerifyAcceptsOnlyTheSignersKeyOverTheSameBytes()
    {
        var (priv, pub) = KeyPair();
        // The second key pair's public key shows that a valid signature is refused under the wrong
        // key.
        var (_, otherPub) = KeyPair();
        var data = Encoding.UTF8.GetBytes("installer bytes");
        var signer = new Ed25519Signer();
        signer.Init(true, priv);
        signer.BlockUpdate(data, 0, data.Length);
        var sig = Convert.ToBase64String(signer.GenerateSignature());

        Assert.True(Ed25519Verifier.Verify(data, sig, pub));
        var changed = (byte[])data.Clone();
        // Flipping one bit of the first byte is enough to make the signature fail.
        changed[0] ^= 1;
        Assert.False(Ed25519Verifier.Verify(changed, sig, pub));
        Assert.False(Ed25519Verifier.Verify(data, sig, otherPub));
        // Malformed base64 and a 5-byte key, too short for an Ed25519 public key, must give false
        // rather than throw.
        Assert.False(Ed25519Verifier.Verify(data, "not base64!", pub));
        Assert.False(Ed25519Verifier.Verify(data, sig, Convert.ToBase64String(new byte[5])));
    }

    /// <summary>
    /// Returns the private key for signing and the public key as base64, the form Verify takes.
    /// </summary>
    private static (Ed25519PrivateKeyParameters priv, string pubB64) KeyPair()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        return ((Ed25519PrivateKeyParameters)pair.Private,
            Convert.ToBase64String(((Ed25519PublicKeyParameters)pair.Public).GetEncoded()));
    }
}
