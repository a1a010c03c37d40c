using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using Guardian.Core;
using Guardian.Core.Ipc;
using Guardian.Service;
using Xunit;

namespace Guardian.Tests;

/// <summary>Alerts and relay calls, with a loopback listener standing for the webhook and the
/// relay. Heartbeat, settings pull and throttle run in this process on the fixture's state folder
/// (the service's heartbeat tick comes once per process, whichever test installs first).</summary>
[Collection("service")]
public sealed class NotifyTests(ServiceFixture fx) : IDisposable
{
    private readonly Endpoint _ep = new();

    public void Dispose() => _ep.Dispose();

    private void Enrolled(GuardianConfig c)
    {
        c.Notify.RelayUrl = _ep.Url;
        c.Notify.RelayDeviceId = "dev-1";
        c.Notify.RelayDeviceToken = "tok-1";
    }

    [Fact]
    public async Task SetNotifySendsTheAlertToTheWebhookAndLogsIt()
    {
        await fx.InstallFreshAsync(configure: c => c.Notify.RelayPartners.Add(new RelayPartner { Email = "pat@example.com" }));
        Assert.False((await fx.Send(IpcCommand.TestNotify, new PartnerPasswordRequest { PartnerPassword = ServiceFixture.Password })).Ok);
        var settings = new NotifySettings { WebhookUrl = _ep.Url + "/hook" };
        Assert.False((await fx.Send(IpcCommand.SetNotify, new SetNotifyRequest { Settings = settings, PartnerPassword = "wrong" })).Ok);
        Assert.True((await fx.Send(IpcCommand.SetNotify, new SetNotifyRequest { Settings = settings, PartnerPassword = ServiceFixture.Password })).Ok);
        // A plain channel save keeps the partners that enrollment stored.
        Assert.Equal(new[] { "pat@example.com" }, (await fx.Get<GuardianStatus>(IpcCommand.GetStatus)).RelayPartners.Select(p => p.Email));

        var (_, alert) = await _ep.Wait("hook", b => b.GetProperty("event").GetString() == "notify-configured");
        Assert.Contains("Notification channel configured", alert.GetProperty("message").GetString());
        var log = await fx.Get<MessageLogResult>(IpcCommand.ListMessages);
        Assert.Contains(log.Messages, m => m.Contains("Notification channel configured"));

        Assert.True((await fx.Send(IpcCommand.TestNotify, new PartnerPasswordRequest { PartnerPassword = ServiceFixture.Password })).Ok);
        await _ep.Wait("hook", b => b.GetProperty("event").GetString() == "test");
    }

    [Fact]
    public async Task FailingChannelKeepsTheAlertQueuedUntilALaterTick()
    {
        _ep.Reply = _ => (500, "{}");
        await fx.InstallFreshAsync(configure: c => c.Notify.WebhookUrl = _ep.Url + "/hook");
        Assert.True((await fx.Send(IpcCommand.TestNotify, new PartnerPasswordRequest { PartnerPassword = ServiceFixture.Password })).Ok);
        await _ep.Wait("hook", b => b.GetProperty("event").GetString() == "test");
        await Until(() => File.ReadAllText(GuardianPaths.Outbox).Contains("test alert"));

        _ep.Reply = _ => (200, "{}");
        await Until(() => !File.ReadAllText(GuardianPaths.Outbox).Contains("test alert"));
        Assert.True(_ep.Got.Count(g => g.Path == "hook") >= 2);
    }

    [Fact]
    public async Task EnrollRelayStoresTheDeviceAndNamesWhereVerificationWent()
    {
        await fx.InstallFreshAsync(configure: c => c.Notify.RelayUrl = _ep.Url);
        var request = new EnrollRelayRequest { Label = "Den PC", PartnerEmails = new() { "pat@example.com" }, PartnerPassword = ServiceFixture.Password };

        _ep.Reply = _ => (400, "{\"error\":\"bad address\"}");
        var failed = await fx.Send(IpcCommand.EnrollRelay, request);
        Assert.False(failed.Ok);
        Assert.Contains("bad address", failed.Error);

        _ep.Reply = p => (200, p == "enroll"
            ? "{\"device_id\":\"dev-9\",\"device_token\":\"tok-9\",\"verification_sent_to\":[\"pat@example.com\"]}"
            : "{\"ok\":true}");
        var result = await fx.Get<EnrollRelayResult>(IpcCommand.EnrollRelay, request);
        Assert.Equal(new[] { "pat@example.com" }, result.VerificationSentTo);
        Assert.Contains("pat@example.com", result.Message);

        var (auth, body) = await _ep.Wait("enroll");
        Assert.Null(auth);
        Assert.Equal("Den PC", body.GetProperty("label").GetString());
        Assert.Equal("pat@example.com", body.GetProperty("emails")[0].GetString());
        var notify = GuardianConfig.Load().Notify;
        Assert.Equal(("dev-9", "tok-9"), (notify.RelayDeviceId, notify.RelayDeviceToken));
        var status = await fx.Get<GuardianStatus>(IpcCommand.GetStatus);
        Assert.True(status.RelayEnrolled);
        Assert.Contains(status.RelayPartners, p => p.Email == "pat@example.com");
        // The enrollment alert goes out through the relay with the new token.
        var (alertAuth, _) = await _ep.Wait("alert", b => b.GetProperty("event").GetString() == "relay-enrolled");
        Assert.Equal("Bearer tok-9", alertAuth);
    }

    [Fact]
    public async Task ReportSiteReachesTheRelayWithTheCleanedDomainAndNote()
    {
        fx.Reset(Enrolled);
        Assert.True((await fx.Send(IpcCommand.ReportSite, new ReportSiteRequest { Domain = "https://www.Bad-Site.com/page", Note = "  slips\u0007 through " })).Ok);
        var (auth, body) = await _ep.Wait("report");
        Assert.Equal("Bearer tok-1", auth);
        Assert.Equal("bad-site.com", body.GetProperty("domain").GetString());
        Assert.Equal("slips through", body.GetProperty("note").GetString());
    }

    [Fact]
    public async Task ClaimDeviceSendsTheUserTokenAndReportsTheRelaysRefusal()
    {
        fx.Reset(Enrolled);
        Assert.True((await fx.Get<BoolMessageResult>(IpcCommand.ClaimDevice, new ClaimDeviceRequest { UserToken = "user-1" })).Value);
        var (auth, body) = await _ep.Wait("claim");
        Assert.Equal("Bearer tok-1", auth);
        Assert.Equal(("user-1", "dev-1"), (body.GetProperty("user_token").GetString(), body.GetProperty("device_id").GetString()));

        _ep.Reply = _ => (403, "{\"error\":\"not your device\"}");
        var refused = await fx.Send(IpcCommand.ClaimDevice, new ClaimDeviceRequest { UserToken = "user-1" });
        Assert.Equal((false, "not your device"), (refused.Ok, refused.Error));
    }

    [Fact]
    public async Task HeartbeatReachesTheRelayAndStoresTheRemovalStatus()
    {
        fx.Reset(Enrolled);
        _ep.Reply = _ => (200, "{\"ok\":true,\"removal\":{\"request\":{\"id\":\"r1\",\"status\":\"pending\"},\"approved_waiting\":false}}");
        Notifier.Heartbeat();
        var (auth, _) = await _ep.Wait("heartbeat");
        Assert.Equal("Bearer tok-1", auth);
        await Until(() => File.Exists(GuardianPaths.RemovalState) && File.ReadAllText(GuardianPaths.RemovalState).Contains("r1"));
    }

    [Theory]
    [InlineData("{\"settings\":{\"engine_mode\":\"dns\",\"ai_agents\":true}}", "dns", "on")]
    [InlineData("{\"settings\":{\"engine_mode\":\"hosts\",\"ai_agents\":false}}", "hosts", "off")]
    [InlineData("{\"settings\":{\"engine_mode\":\"fast\"}}", "hosts", "off")]   // unknown values change nothing
    [InlineData("{\"ready\":false}", "hosts", "off")]                           // a reply without settings
    public void SettingsPullWritesTheGuardiansSwitches(string reply, string mode, string agents)
    {
        fx.Reset(Enrolled);
        File.WriteAllText(GuardianPaths.EngineModeRemote, "hosts\n");
        File.WriteAllText(GuardianPaths.AiAgentsState, "off\n");
        _ep.Reply = _ => (200, reply);
        GuardianSettingsSync.PullNow();
        Assert.Equal(mode, File.ReadAllText(GuardianPaths.EngineModeRemote).Trim());
        Assert.Equal(agents, File.ReadAllText(GuardianPaths.AiAgentsState).Trim());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ThrottledAlertsGoOutOnceAnHourPerKey(bool tamper)
    {
        fx.Reset(c => c.Notify.WebhookUrl = _ep.Url + "/hook");
        void Send(string key, string message)
        {
            if (tamper) Notifier.NotifyTamperThrottled(key, message);
            else Notifier.NotifyThrottled(key, "ev", message);
        }
        Send("k1", "first");
        Send("k1", "second");
        Send("k2", "third");
        var log = string.Join("\n", MessageLog.Read());
        Assert.Contains("first", log);
        Assert.DoesNotContain("second", log);
        Assert.Contains("third", log);
    }

    private static async Task Until(Func<bool> condition, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(200))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    /// <summary>A loopback listener that records each POST (path, Authorization, JSON body) and
    /// answers with <see cref="Reply"/> for its path.</summary>
    private sealed class Endpoint : IDisposable
    {
        private readonly HttpListener _listener = null!;
        public string Url { get; } = "";
        public ConcurrentQueue<(string Path, string? Auth, JsonElement Body)> Got { get; } = new();
        public Func<string, (int status, string body)> Reply { get; set; } = _ => (200, "{\"ok\":true}");

        public Endpoint()
        {
            for (var port = 18300; ; port++)
            {
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                try { listener.Start(); }
                catch (HttpListenerException) { continue; }
                (_listener, Url) = (listener, $"http://127.0.0.1:{port}/relay");
                break;
            }
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var path = ctx.Request.Url!.AbsolutePath.Replace("/relay/", "");
                var text = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                Got.Enqueue((path, ctx.Request.Headers["Authorization"], JsonDocument.Parse(text).RootElement.Clone()));
                var (status, body) = Reply(path);
                ctx.Response.StatusCode = status;
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                ctx.Response.Close();
            }
        }

        public async Task<(string? Auth, JsonElement Body)> Wait(string path, Func<JsonElement, bool>? match = null)
        {
            (string Path, string? Auth, JsonElement Body)? hit = null;
            await Until(() => (hit = Got.FirstOrDefault(g => g.Path == path && (match is null || match(g.Body)))) is { Path: not null });
            return (hit!.Value.Auth, hit.Value.Body);
        }

        public void Dispose() => _listener.Close();
    }
}
