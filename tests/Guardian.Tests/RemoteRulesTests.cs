/*
 * Unit tests of Guardian.Core rules behind the remote features, with no running service: the pause
 * window's bounds and arithmetic, the HMAC proof that authorizes a removal, and parsing of partner
 * pull replies, request state and poll JSON. They also cover the sealed-password format
 * KeyTransfer opens, and note cleaning. Times are Unix seconds around a fixed Now so results don't
 * depend on the clock. Only the in-flight check compares expiry against the real current time,
 * using expiries far in the past or future.
 */
using System.Security.Cryptography;
using System.Text;
using Guardian.Core;
using Xunit;

namespace Guardian.Tests;

public sealed class RemoteRulesTests
{
    /// <summary>
    /// A fixed instant in Unix seconds that the pause arithmetic is measured from.
    /// </summary>
    private const long Now = 1_700_000_000;

    /// <summary>
    /// Pause length is accepted from 1 to 720 hours inclusive; 0 and 721 give null.
    /// </summary>
    [Theory]
    [InlineData(0, false)]
    [InlineData(1, true)]
    [InlineData(720, true)]
    [InlineData(721, false)]
    public void PauseLastsOneTo720Hours(int hours, bool made)
        => Assert.Equal(made, PauseWindow.Make(Now, hours, 0) is not null);

    [Fact]
    public void PauseStartsAfterTheDelayAndEndsOnItsOwn()
    {
        // A 2-hour pause after a 3-hour delay gives Start = Now + 10800 and End = Now + 18000. It
        // is then read back from FileContents to test the round trip.
        var w = PauseWindow.Make(Now, 2, 3)!;
        var back = PauseWindow.Parse(w.FileContents)!;
        Assert.Equal((Now + 3 * 3600, Now + 5 * 3600), (back.Start, back.End));
        // Before Start the pause is neither running nor ended; at Now + 4h it runs.
        Assert.False(back.IsRunning(Now));
        Assert.False(back.HasEnded(Now));
        Assert.True(back.IsRunning(Now + 4 * 3600));
        // End is exclusive: at exactly Now + 5h it no longer runs and counts as ended.
        Assert.False(back.IsRunning(Now + 5 * 3600));
        Assert.True(back.HasEnded(Now + 5 * 3600));
    }

    [Theory]
    [InlineData("")]
    [InlineData("123")]
    [InlineData("abc 456")]
    public void PauseParseRejectsMalformedText(string text) => Assert.Null(PauseWindow.Parse(text));

    [Fact]
    public void ProofVerifiesOnlyForTheRightSecretAndRequest()
    {
        var secret = PartnerSecret.Make("correct horse");
        // The proof is lowercase hex of HMAC-SHA256, keyed by the UTF-8 stored hash over the UTF-8
        // request id. It therefore holds only for one request and one secret, and a null secret
        // never verifies.
        var proof = Convert.ToHexStringLower(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(secret.Hash), Encoding.UTF8.GetBytes("req-1")));
        Assert.True(RemovalProof.Verify(proof, "req-1", secret));
        Assert.False(RemovalProof.Verify(proof, "req-2", secret));
        Assert.False(RemovalProof.Verify(proof, "req-1", PartnerSecret.Make("other")));
        Assert.False(RemovalProof.Verify(proof, "req-1", null));
    }

    /// <summary>
    /// 64 hex characters, the length of a hex SHA-256 digest, used to build well-formed digests.
    /// </summary>
    private static readonly string Hex64 = new('a', 64);

    /// <summary>
    /// A pull is ready only when ready is true and the digest is exactly 64 hex characters, so
    /// "abc" and a digest with an extra Z fail. delay_hours outside 1 to 168 becomes null without
    /// clearing readiness.
    /// </summary>
    [Theory]
    [InlineData("{\"ready\":true,\"digest\":\"HEX\",\"delay_hours\":24}", true, 24)]
    [InlineData("{\"ready\":true,\"digest\":\"HEX\",\"delay_hours\":0}", true, null)]
    [InlineData("{\"ready\":true,\"digest\":\"HEX\",\"delay_hours\":169}", true, null)]
    [InlineData("{\"ready\":true,\"digest\":\"abc\"}", false, null)]
    [InlineData("{\"ready\":true,\"digest\":\"HEXZ\"}", false, null)]
    [InlineData("{\"ready\":false,\"digest\":\"HEX\"}", false, null)]
    [InlineData("not json", false, null)]
    public void PullIsReadyOnlyWithAWellFormedDigest(string raw, bool ready, int? delay)
    {
        var reply = PartnerPullReply.Parse(raw.Replace("HEX", Hex64));
        Assert.Equal(ready, reply.Ready);
        Assert.Equal(ready ? Hex64 : null, reply.Digest);
        Assert.Equal(delay, reply.DelayHours);
    }

    [Fact]
    public void PullCarriesLocalEntryEvenWhenNotReady()
        => Assert.Equal("2030-01-01T00:00:00Z",
            PartnerPullReply.Parse("{\"ready\":false,\"local_entry_until\":\"2030-01-01T00:00:00Z\"}").LocalEntryUntil);

    /// <summary>
    /// A request counts as in flight only while it is pending or approved and its expiry lies after
    /// now; an expired pending request is not in flight.
    /// </summary>
    [Theory]
    [InlineData("pending", "2100-01-01T00:00:00Z", true)]
    [InlineData("approved", "2100-01-01T00:00:00Z", true)]
    [InlineData("pending", "2000-01-01T00:00:00Z", false)]
    [InlineData("denied", "2100-01-01T00:00:00Z", false)]
    [InlineData("expired", "2100-01-01T00:00:00Z", false)]
    public void RequestIsInFlightWhilePendingOrApprovedAndNotExpired(string status, string expires, bool inFlight)
    {
        var info = RemovalRequestInfo.FromState(
            $"{{\"request\":{{\"id\":\"r1\",\"kind\":\"disable\",\"status\":\"{status}\",\"expires_at\":\"{expires}\"}}}}",
            DateTimeOffset.UtcNow)!;
        Assert.Equal(inFlight, info.InFlight);
        Assert.Equal("r1", info.Id);
    }

    /// <summary>
    /// Both a null request and empty text give null rather than a request.
    /// </summary>
    [Theory]
    [InlineData("{\"request\":null}")]
    [InlineData("")]
    public void NoRequestGivesNull(string text) => Assert.Null(RemovalRequestInfo.FromState(text, DateTimeOffset.UtcNow));

    [Fact]
    public void ApprovedRequestIsReadFromThePoll()
    {
        var a = ApprovedRequest.FromPoll(
            "{\"request\":{\"id\":\"r9\",\"kind\":\"disable\",\"proof\":\"p\",\"disable_hours\":4,\"immediate\":true}}")!;
        // The poll fields id, kind, proof, disable_hours and immediate are copied straight
        // through.
        Assert.Equal(("r9", "disable", "p", (int?)4, true), (a.Id, a.Kind, a.Proof, a.DisableHours, a.Immediate));
        Assert.Null(ApprovedRequest.FromPoll("{\"request\":null}"));
    }

    // The sending side, with the steps written at the top of KeyTransfer.
    private static string Seal(string publicKey, string line, string requestId)
    {
        using var recipient = ECDiffieHellman.Create();
        recipient.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var q = eph.ExportParameters(false).Q;
        // Same construction as in RemoteJobTests, written with Concat; it yields the same 65-byte
        // point.
        var point = new byte[] { 4 }.Concat(q.X!).Concat(q.Y!).ToArray();
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, eph.DeriveRawSecretAgreement(recipient.PublicKey), 32, info: point);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plain = Encoding.UTF8.GetBytes(line);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(requestId));
        // Output is point, nonce, tag and ciphertext in that order, base64-encoded.
        return Convert.ToBase64String(point.Concat(nonce).Concat(tag).Concat(cipher).ToArray());
    }

    [Fact]
    public void SealedPasswordOpensOnlyWithTheRightKeyAndRequest()
    {
        var line = PartnerSecret.Make("pw").FileContents;
        var (pub, priv) = KeyTransfer.MakeKeyPair();
        var box = Seal(pub, line, "req-1");
        // The right private key and request id recover the exact line.
        Assert.Equal(line, KeyTransfer.Open(priv, box, "req-1"));

        // A different private key gives a different shared secret, so the GCM tag check throws.
        Assert.ThrowsAny<CryptographicException>(() => KeyTransfer.Open(KeyTransfer.MakeKeyPair().PrivateKey, box, "req-1"));
        // A different request id changes the associated data, so authentication fails.
        Assert.ThrowsAny<CryptographicException>(() => KeyTransfer.Open(priv, box, "req-2"));
        var edited = Convert.FromBase64String(box);
        // Flipping the lowest bit of the last byte changes the ciphertext, so the tag no longer
        // matches.
        edited[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => KeyTransfer.Open(priv, Convert.ToBase64String(edited), "req-1"));
    }

    [Fact]
    public void ParseLineTakesOnlyASaltHashLine()
    {
        var s = PartnerSecret.Make("pw");
        Assert.Equal((s.Salt, s.Hash), KeyTransfer.ParseLine(s.FileContents));
        // A hash that is not hex, or text of the wrong shape, gives null instead of a salt and
        // hash.
        Assert.Null(KeyTransfer.ParseLine("salt:nothex"));
        Assert.Null(KeyTransfer.ParseLine("just text"));
    }

    [Fact]
    public void NoteIsTrimmedStrippedAndCapped()
    {
        // Leading and trailing whitespace is trimmed and the NUL character is removed, so "  bad\0
        // site\r\n " becomes "bad site".
        Assert.Equal("bad site", SiteReportGate.CleanNote("  bad\u0000 site\r\n "));
        // Notes are cut to 500 characters, so 900 x's come back as 500.
        Assert.Equal(500, SiteReportGate.CleanNote(new string('x', 900)).Length);
    }
}
