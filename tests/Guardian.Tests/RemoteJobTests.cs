/*
 * Tests the guardian's remote flow end to end. Each test reinstalls, enrolls against the relay
 * process that RelayStub launches, and then acts as the guardian by posting to the relay's
 * /guardian endpoints, or as the device over IPC. It then checks the outcome in status, the hosts
 * file, the config and the relay's device records. The service picks up relay changes on its own
 * timer, so outcomes are awaited with Until rather than asserted at once. The "service" collection
 * makes these tests run one after another with the other service tests, and RelayStub is created
 * once and shared by every test in this class.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Guardian.Core;
using Guardian.Core.Ipc;
using Guardian.Service;
using Xunit;

namespace Guardian.Tests;

/// <summary>The guardian's remote requests and password, through the service and the relay stand-in.
/// The service acts on its own timer (partner pull every 16 s while a password is pending, removal
/// poll at most every 30 s while a request is in flight), so the waits are real.</summary>
[Collection("service")]
public sealed class RemoteJobTests(ServiceFixture fx, RelayStub relay) : IClassFixture<RelayStub>
{
    /// <summary>
    /// Given to enrollment as the partner password when remote is false, and used by Verifies-style
    /// checks elsewhere.
    /// </summary>
    const string Pw = ServiceFixture.Password;

    /// <summary>
    /// When remote is false, the partner password is set at enrollment. When remote is true, an
    /// empty one is sent so the password stays pending for the guardian to set through the relay.
    /// Returns the device id that every relay call below needs.
    /// </summary>
    private async Task<string> EnrollAsync(bool remote = false)
    {
        // Points the fresh install at this class's relay port, so the service talks only to the
        // process started in RelayStub.InitializeAsync.
        await fx.InstallFreshAsync(s => s.RemoteGuardian = remote, c => c.Notify.RelayUrl = relay.Url);
        var reply = await fx.Send(IpcCommand.EnrollRelay, new EnrollRelayRequest { Label = "PC", PartnerEmails = ["pat@example.com"], PartnerPassword = remote ? "" : Pw });
        // Enrollment must succeed before anything else can run; on failure the reply's Error
        // becomes the failure message.
        Assert.True(reply.Ok, reply.Error);
        // The id is read back from the saved config rather than from the reply; the ! turns a
        // missing id into a null failure here.
        return GuardianConfig.Load().Notify.RelayDeviceId!;
    }

    private Task<GuardianStatus> Status() => fx.Get<GuardianStatus>(IpcCommand.GetStatus);
    /// <summary>
    /// Asks whether a plain password matches the stored partner secret and returns the reply's
    /// Value.
    /// </summary>
    private async Task<bool> Verifies(string pw) => (await fx.Get<BoolMessageResult>(IpcCommand.VerifyPartner, new PartnerPasswordRequest { PartnerPassword = pw })).Value;
    /// <summary>
    /// Tries to set the password on the device itself with a waiting period in hours. The service
    /// refuses this until the guardian opens a local-entry window.
    /// </summary>
    private Task<IpcResponse> SetHere(string pw, int hours) => fx.Send(IpcCommand.SetPasswordHere, new LocalPasswordRequest { Password = pw, DelayHours = hours });

    /// <summary>
    /// Files a removal request of the given kind and returns its id as read back from status, which
    /// Approve and relay.Request then use.
    /// </summary>
    private async Task<string> AskAsync(string kind)
    {
        // The reason is padded with spaces on purpose, because the relay later holds "exam week",
        // which shows that it is trimmed on the way.
        var reply = await fx.Send(IpcCommand.RequestRemoval, new RemovalAskRequest { Kind = kind, Reason = "  exam week  " });
        Assert.True(reply.Ok, reply.Error);
        var request = (await Status()).RemovalRequest!;
        // A fresh request must count as in flight; per RemoteRulesTests, that means pending or
        // approved and not yet expired.
        Assert.True(request.InFlight);
        return request.Id;
    }

    /// <summary>
    /// Plays the guardian approving through the relay. The service accepts the digest only if it
    /// matches its stored hash, so pass StoredHash() for success or any other digest for rejection;
    /// hours is the pause length for a disable request.
    /// </summary>
    private Task Approve(string device, string id, string digest, int hours = 0)
        => relay.Post("removal", new { device_id = device, request_id = id, approve = true, digest, disable_hours = hours, immediate = true });

    /// <summary>
    /// Reads the hash half of the partner secret file the service wrote, so the test can approve
    /// the way a guardian holding that hash would.
    /// </summary>
    private static string StoredHash() => PartnerSecret.FromFileContents(File.ReadAllText(GuardianPaths.PartnerHash))!.Hash;

    [Fact]
    public async Task RemovalRequestReachesTheRelayAndCanBeWithdrawn()
    {
        await fx.InstallFreshAsync(configure: c => c.Notify.RelayUrl = relay.Url);
        // Sent before any enrollment, so the request must be refused with the exact message
        // checked next.
        var unenrolled = await fx.Send(IpcCommand.RequestRemoval, new RemovalAskRequest { Kind = "disable" });
        Assert.Equal("Invite a guardian first — requests go to them.", unenrolled.Error);

        var device = await EnrollAsync();
        var id = await AskAsync("disable");
        // The relay record exists as soon as the ask returns, so no waiting is needed here.
        var held = await relay.Request(device, id);
        Assert.Equal(("disable", "pending", "exam week"), (Str(held, "kind"), Str(held, "status"), Str(held, "reason")));

        // Cancelling clears the local request, and the relay shows "cancelled" straight after the
        // reply, without Until, so the cancellation is pushed to the relay before the reply comes
        // back.
        Assert.True((await fx.Send(IpcCommand.CancelRemovalRequest)).Ok);
        Assert.Null((await Status()).RemovalRequest);
        Assert.Equal("cancelled", Str(await relay.Request(device, id), "status"));
    }

    [Fact]
    public async Task ApprovedPauseLiftsTheBlockUntilResumed()
    {
        var device = await EnrollAsync();
        // The added site gives a visible hosts entry whose disappearance proves that the pause
        // took effect.
        Assert.True((await fx.Send(IpcCommand.AddSite, new DomainRequest { Domain = "paused-site.example" })).Ok);
        Assert.Contains("paused-site.example", fx.Hosts());

        var id = await AskAsync("disable");
        await Approve(device, id, StoredHash(), hours: 2);
        // The service only notices the approval on its next poll (at most 30 s apart), so this
        // waits for both an active pause and the hosts line to be gone.
        await Until(async () => (await Status()).Pause is not null && !fx.Hosts().Contains("paused-site.example"));
        var acked = await relay.Request(device, id);
        // The service reports back to the relay: status "applied", with the detail built from the
        // 2 approved hours.
        Assert.Equal(("applied", "paused for 2h"), (Str(acked, "status"), Str(acked, "detail")));

        // Resuming ends the pause at once, so status and the hosts entry can be checked without
        // waiting.
        Assert.True((await fx.Send(IpcCommand.ResumeProtection)).Ok);
        Assert.Null((await Status()).Pause);
        Assert.Contains("paused-site.example", fx.Hosts());
    }

    [Theory]
    [InlineData(true, "applied", UnlockPhase.Cooling)]
    [InlineData(false, "rejected", UnlockPhase.None)]
    public async Task RemovalApprovalNeedsAProofFromTheStoredHash(bool rightDigest, string result, UnlockPhase phase)
    {
        var device = await EnrollAsync();
        var id = await AskAsync("remove");
        // The wrong case hashes an unrelated password and salt, so it cannot match the stored
        // hash.
        await Approve(device, id, rightDigest ? StoredHash() : PartnerSecret.Digest("guess", "salt"));
        // The relay record is awaited because a rejection shows only there; the local phase stays
        // None.
        await Until(async () => Str(await relay.Request(device, id), "status") == result);
        var status = await Status();
        Assert.Equal(phase, status.Unlock.Phase);
        // A "remove" request never opens a pause, whether it was applied or rejected.
        Assert.Null(status.Pause);
    }

    [Fact]
    public async Task GuardianSetsThePasswordAndSettingsFromTheCircle()
    {
        var device = await EnrollAsync(remote: true);
        var salt = File.ReadAllText(GuardianPaths.PartnerPending).Trim();
        // Only a digest of "circle-pass" crosses the relay, never the password itself; the 12-hour
        // delay rides along with it.
        await relay.Post("password", new { device_id = device, digest = PartnerSecret.Digest("circle-pass", salt), delay_hours = 12 });
        await relay.Post("settings", new { device_id = device, engine_mode = "dns", ai_agents = true });
        // The service pulls from the relay every 16 s while a password is pending, so this waits
        // for PasswordPending to clear.
        await Until(async () => !(await Status()).PasswordPending);
        // The plain password verifies, so the secret the service installed was built from the
        // posted digest and that salt.
        Assert.True(await Verifies("circle-pass"));
        Assert.Equal(12, GuardianConfig.Load().DelayHours);
        Assert.Equal(salt, Str(await relay.Device(device), "published_salt"));
        var status = await Status();
        Assert.Equal((EngineMode.Dns, true), (status.Mode, status.AiAgentsBlocked));
    }

    [Fact]
    public async Task LocalEntryOnlyOnceTheGuardianAllowsIt()
    {
        var device = await EnrollAsync(remote: true);
        // With no local-entry window open, setting the password on the device is refused even
        // though the input is valid.
        Assert.False((await SetHere("typed-here-1", 5)).Ok);

        // Opens a one-hour window, written as UTC with a Z suffix.
        await relay.Post("local-entry", new { device_id = device, until = DateTimeOffset.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ") });
        // The window arrives with the service's next pull, so the test waits until LocalEntryUntil
        // is set.
        await Until(async () => (await Status()).LocalEntryUntil is not null);
        Assert.Equal("use at least 8 characters", (await SetHere("short", 5)).Error);
        // The waiting period must lie in 1 to 168 hours, so 169 is refused with this message.
        Assert.Equal("the waiting period must be 1 to 168 hours", (await SetHere("typed-here-1", 169)).Error);
        Assert.True((await SetHere("typed-here-1", 5)).Ok);
        Assert.True(await Verifies("typed-here-1"));
        Assert.Equal(5, GuardianConfig.Load().DelayHours);
        // A password set on the device ends the pending state just as a guardian-set one does.
        Assert.False((await Status()).PasswordPending);
    }

    [Fact]
    public async Task SealedPasswordFromAnotherDeviceIsInstalledAndConfirmed()
    {
        var device = await EnrollAsync(remote: true);
        string? key = null;
        // The device publishes its public key some time after enrollment, so this polls until
        // public_key is non-null, capturing it inside the lambda.
        await Until(async () => (key = Str(await relay.Device(device), "public_key")) is not null);

        // Seals a full secret-file line to the device's key and binds it to "req-7", so the device
        // must open it with that same request id.
        var box = Seal(key!, PartnerSecret.Make("sealed-pass").FileContents, "req-7");
        // The @ is needed because sealed is a C# keyword; the JSON field is still "sealed".
        await relay.Post("sealed", new { device_id = device, request_id = "req-7", @sealed = box, delay_hours = 3 });
        // key_confirmed_at appears on the relay only after the device has opened and installed the
        // box, so it serves as the completion signal.
        await Until(async () => Str(await relay.Device(device), "key_confirmed_at") is not null);
        Assert.True(await Verifies("sealed-pass"));
        Assert.Equal(3, GuardianConfig.Load().DelayHours);
        Assert.False((await Status()).PasswordPending);
    }

    /// <summary>The sender's half of KeyTransfer's sealed form.</summary>
    private static string Seal(string publicKey, string line, string requestId)
    {
        // The default curve does not matter here, because importing the device's
        // SubjectPublicKeyInfo replaces the key along with its curve.
        using var device = ECDiffieHellman.Create();
        device.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        // A one-off P-256 key. Its public point travels inside the box so the device can derive
        // the same shared secret from its private key.
        using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var q = eph.ExportParameters(false).Q;
        // Uncompressed SEC1 point: byte 4, then X, then Y, which is 1 + 32 + 32 = 65 bytes on
        // P-256.
        byte[] point = [4, .. q.X!, .. q.Y!];
        // HKDF-SHA256 turns the raw ECDH secret into a 32-byte AES-256 key, using the point as
        // info, so each key is tied to this one ephemeral key.
        var aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, eph.DeriveRawSecretAgreement(device.PublicKey), 32, info: point);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plain = Encoding.UTF8.GetBytes(line);
        // GCM output is exactly as long as the input, plus a separate 16-byte tag.
        var (tag, cipher) = (new byte[16], new byte[plain.Length]);
        using var gcm = new AesGcm(aesKey, 16);
        // The request id is the associated data, so opening the box under a different request id
        // fails authentication.
        gcm.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(requestId));
        // Layout is point (65) | nonce (12) | tag (16) | ciphertext. For example, a 60-byte line
        // gives 153 bytes before base64; the device must read the parts back in this order.
        return Convert.ToBase64String([.. point, .. nonce, .. tag, .. cipher]);
    }

    /// <summary>
    /// Throws if the property is missing, and returns null when it holds JSON null; the public_key
    /// and key_confirmed_at waits rely on that null.
    /// </summary>
    private static string? Str(JsonElement e, string name) => e.GetProperty(name).GetString();

    /// <summary>
    /// Polls the condition every 500 ms and fails once the deadline passes. The 50 s default covers
    /// one 30 s removal poll or several 16 s pulls.
    /// </summary>
    private static async Task Until(Func<Task<bool>> done, int seconds = 50)
    {
        // The condition is checked before any delay, so one that already holds returns at once;
        // the deadline is only checked after a false result.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !await done(); await Task.Delay(500))
            Assert.True(DateTime.UtcNow < end, "timed out waiting on the service");
    }
}

/// <summary>Runs the built relay stand-in (stubs/relay) on a free loopback port.</summary>
public sealed class RelayStub : IAsyncLifetime
{
    /// <summary>
    /// One client serves the whole fixture lifetime and is disposed in DisposeAsync.
    /// </summary>
    private readonly HttpClient _http = new();
    private Process? _process;
    /// <summary>
    /// Stays empty until InitializeAsync has picked a port.
    /// </summary>
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Binding port 0 makes the OS choose a free loopback port. The listener is closed right
        // away so the relay process can bind that port itself.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}"; }

        // Built alongside the tests (a project reference), in the same configuration.
        var configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)));
        // The build configuration comes from the test output path. For example,
        // .../bin/Debug/net10.0/ loses its trailing separator, its parent is .../bin/Debug, and
        // the last part is "Debug"; the relay DLL is then looked up under the same configuration.
        var dll = Path.Combine(ServiceFixture.RepoRoot, "stubs", "relay", "bin", configuration!, "net10.0", "Relay.Stub.dll");
        // Quiet: only its warnings reach the test output.
        _process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", Url, "--Logging:LogLevel:Default=Warning"]))!;
        // Tries every 200 ms for up to 30 s. Until the relay listens, the GET fails with
        // HttpRequestException, which is swallowed so the loop goes on.
        for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end; await Task.Delay(200))
        {
            try { if ((await _http.GetAsync(Url + "/guardian/devices")).IsSuccessStatusCode) return; }
            catch (HttpRequestException) { }
        }
        // Reached only when no successful answer came within 30 s; the DLL path in the message
        // shows which build was expected.
        throw new InvalidOperationException("the relay stand-in did not start: " + dll);
    }

    public async Task Post(string path, object body)
    {
        // Every route sits under /guardian/, and any non-success status fails the test with the
        // response body as the message.
        var reply = await _http.PostAsJsonAsync(Url + "/guardian/" + path, body);
        Assert.True(reply.IsSuccessStatusCode, await reply.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Lists all devices and picks the one with this id; Single throws when there is none, or more
    /// than one.
    /// </summary>
    public async Task<JsonElement> Device(string id)
        => (await _http.GetFromJsonAsync<JsonElement>(Url + "/guardian/devices")).EnumerateArray().Single(d => d.GetProperty("device_id").GetString() == id);

    /// <summary>
    /// Looks in the device's "requests" array for the entry with this id, again requiring exactly
    /// one.
    /// </summary>
    public async Task<JsonElement> Request(string device, string id)
        => (await Device(device)).GetProperty("requests").EnumerateArray().Single(r => r.GetProperty("id").GetString() == id);

    public Task DisposeAsync()
    {
        // Kills the whole process tree so the dotnet host's children go too, then waits up to 5 s.
        // Errors, such as a process that has already exited, are ignored so disposal always goes
        // on to free the client.
        try { _process?.Kill(entireProcessTree: true); _process?.WaitForExit(5000); } catch { }
        _http.Dispose();
        return Task.CompletedTask;
    }
}
