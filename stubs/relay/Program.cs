// A plain stand-in for the relay: the product's own server between a device and its guardians'
// circle, which cannot be had here. It holds everything in memory and does the relay's real work
// for the device's calls (enroll, report, alert, heartbeat, claim, settings, removal, partner
// secret), offers the few guardian-side calls that drive them, and serves block-list files from
// the --lists folder.
//   dotnet run --project stubs/relay -- --urls http://127.0.0.1:8787 --lists <folder>
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Guardian.Core;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
var listsDir = app.Configuration["lists"];

var devices = new List<Device>();
var gate = new object();   // one lock for all state; the load is a handful of devices

static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
static string NewId(string prefix) => prefix + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
static IResult Bad(string error, int status = 400) => Results.Json(new { error }, statusCode: status);
static IResult Ok() => Results.Json(new { ok = true });

static async Task<JsonObject?> Body(HttpRequest req)
{
    try { return await JsonNode.ParseAsync(req.Body) as JsonObject; }
    catch (JsonException) { return null; }
}
static string? Str(JsonObject b, string name)
    => b[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
static bool? Bool(JsonObject b, string name)
    => b[name] is JsonValue v && v.TryGetValue<bool>(out var x) ? x : null;
static int? Int(JsonObject b, string name)
    => b[name] is JsonValue v && v.TryGetValue<int>(out var x) ? x : null;
static List<string>? Strings(JsonObject b, string name)
    => b[name] is JsonArray a && a.All(e => e is JsonValue v && v.TryGetValue<string>(out _))
        ? a.Select(e => e!.GetValue<string>()).ToList() : null;

Device? Known(HttpRequest req)
{
    var auth = req.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
    var token = auth["Bearer ".Length..].Trim();
    return devices.FirstOrDefault(d => d.Token == token);
}

// Every device call except enroll: parse, authenticate, then act under the lock.
void MapDevice(string path, Func<Device, JsonObject, IResult> act)
    => app.MapPost(path, async (HttpRequest req) =>
    {
        var body = await Body(req);
        lock (gate)
        {
            var d = Known(req);
            if (d is null) return Bad("unknown device token", 401);
            if (body is null) return Bad("the body must be a JSON object");
            d.LastSeen = Now();
            return act(d, body);
        }
    });

// Guardian-side calls name their device in the body.
void MapGuardian(string path, Func<Device, JsonObject, IResult> act)
    => app.MapPost(path, async (HttpRequest req) =>
    {
        var body = await Body(req);
        if (body is null) return Bad("the body must be a JSON object");
        lock (gate)
        {
            var d = devices.FirstOrDefault(x => x.Id == Str(body, "device_id"));
            return d is null ? Bad("no such device", 404) : act(d, body);
        }
    });

app.MapPost("/enroll", async (HttpRequest req) =>
{
    var body = await Body(req);
    var emails = body is null ? null : Strings(body, "emails");
    var label = body is null ? null : Str(body, "label");
    if (body is null || emails is null || emails.Count == 0 || string.IsNullOrWhiteSpace(label))
        return Bad("expected {label, emails:[...]}");
    // Only the address goes to verification; a device may send "email:role".
    var addresses = emails.Select(e => e.Split(':')[0].Trim()).Where(e => e.Contains('@')).Distinct().ToList();
    if (addresses.Count == 0) return Bad("no valid email");
    lock (gate)
    {
        var token = Str(body, "device_token");
        var d = devices.FirstOrDefault(x => token is not null && x.Token == token);
        if (d is null)
        {
            d = new Device { Id = NewId("dev_"), Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)) };
            devices.Add(d);
        }
        d.Label = label;
        d.Emails = d.Emails.Union(addresses).ToList();
        d.UserToken = Str(body, "user_token") ?? d.UserToken;
        d.Enrollments.Add(new { at = Now(), label, emails, user_token = Str(body, "user_token") });
        return Results.Json(new { device_id = d.Id, device_token = d.Token, verification_sent_to = addresses });
    }
});

MapDevice("/report", (d, b) =>
{
    if (string.IsNullOrWhiteSpace(Str(b, "domain"))) return Bad("domain is required");
    d.Reports.Add(new { at = Now(), domain = Str(b, "domain"), note = Str(b, "note"), platform = Str(b, "platform") });
    return Ok();
});

MapDevice("/alert", (d, b) =>
{
    if (string.IsNullOrWhiteSpace(Str(b, "event"))) return Bad("event is required");
    d.Alerts.Add(new { at = Now(), @event = Str(b, "event"), message = Str(b, "message") });
    return Ok();
});

MapDevice("/heartbeat", (d, _) =>
{
    d.Heartbeats++;
    return Results.Json(new
    {
        ok = true,
        removal = new { request = d.Current()?.View(), approved_waiting = d.Approved() is not null },
    });
});

MapDevice("/claim", (d, b) =>
{
    var user = Str(b, "user_token");
    if (string.IsNullOrWhiteSpace(user)) return Bad("user_token is required");
    if (Str(b, "device_id") is { } id && id != d.Id) return Bad("device_id does not match the token");
    d.UserToken = user;
    d.Claims.Add(new { at = Now(), user_token = user, emails = Strings(b, "emails") });
    return Ok();
});

MapDevice("/settings", (d, _) => Results.Json(new { settings = d.SettingsJson() }));

MapDevice("/removal", (d, b) =>
{
    switch (Str(b, "op"))
    {
        case "request":
            var kind = Str(b, "kind");
            if (kind is not ("disable" or "remove")) return Bad("kind must be disable or remove");
            // One request at a time: a new one takes the place of any still waiting.
            if (d.Current() is { Status: "pending" } old) old.Status = "cancelled";
            var r = new Removal
            {
                Id = NewId("req_"), Kind = kind, Reason = Str(b, "reason"),
                ExpiresAt = DateTimeOffset.UtcNow.AddHours(48), Status = "pending",
            };
            d.Requests.Add(r);
            return Results.Json(new { request = r.View() });
        case "cancel":
            if (d.Current() is { Status: "pending" or "approved" } c) c.Status = "cancelled";
            return Ok();
        case "status":
            return Results.Json(new { request = d.Current()?.View() });
        case "poll":
            return Results.Json(new
            {
                request = d.Approved() is { } a
                    ? new { id = a.Id, kind = a.Kind, proof = a.Proof, disable_hours = a.DisableHours, immediate = a.Immediate }
                    : null,
            });
        case "ack":
            var acked = d.Requests.FirstOrDefault(x => x.Id == Str(b, "request_id"));
            if (acked is null) return Bad("no such request", 404);
            acked.Status = Str(b, "result") ?? "applied";
            acked.Detail = Str(b, "detail");
            return Ok();
        default:
            return Bad("unknown op");
    }
});

MapDevice("/partner-secret", (d, b) =>
{
    switch (Str(b, "op"))
    {
        case "publish-salt":
            if (string.IsNullOrWhiteSpace(Str(b, "salt"))) return Bad("salt is required");
            d.Salt = Str(b, "salt");
            return Ok();
        case "pull":
            var pull = new Dictionary<string, object?> { ["ready"] = d.Digest is not null };
            if (d.Digest is not null) { pull["digest"] = d.Digest; pull["delay_hours"] = d.DelayHours; }
            if (d.LocalEntryUntil is not null) pull["local_entry_until"] = d.LocalEntryUntil;
            if (d.SettingsJson().Count > 0) pull["settings"] = d.SettingsJson();
            return Results.Json(pull);
        case "confirm":
            // The device holds the hash now; the relay keeps no copy.
            d.Digest = null;
            d.DelayHours = null;
            return Ok();
        case "key-request":
            if (string.IsNullOrWhiteSpace(Str(b, "public_key"))) return Bad("public_key is required");
            d.PublicKey = Str(b, "public_key");
            d.KeyRequestedAt = Now();
            return Ok();
        case "key-collect":
            if (d.Sealed is not { } s) return Results.Json(new { ready = false });
            var collect = new Dictionary<string, object?> { ["ready"] = true, ["request_id"] = s.RequestId, ["sealed"] = s.Box };
            if (s.DelayHours is not null) collect["delay_hours"] = s.DelayHours;
            return Results.Json(collect);
        case "key-confirm":
            if (d.Sealed is null) return Bad("nothing to confirm", 404);
            d.Sealed = null;
            d.KeyConfirmedAt = Now();
            return Ok();
        default:
            return Bad("unknown op");
    }
});

MapGuardian("/guardian/removal", (d, b) =>
{
    var r = d.Requests.FirstOrDefault(x => x.Id == Str(b, "request_id"));
    if (r is null) return Bad("no such request", 404);
    if (r.CurrentStatus() != "pending") return Bad("the request is " + r.CurrentStatus(), 409);
    if (Bool(b, "approve") != true) { r.Status = "denied"; return Ok(); }
    // The proof is made from the digest the guardian sent, with the device's own rule.
    if (string.IsNullOrWhiteSpace(Str(b, "digest"))) return Bad("digest is required to approve");
    r.Proof = RemovalProof.Make(r.Id, Str(b, "digest")!);
    r.DisableHours = r.Kind == "disable" ? Int(b, "disable_hours") : null;
    r.Immediate = Bool(b, "immediate") ?? false;
    r.Status = "approved";
    return Ok();
});

MapGuardian("/guardian/password", (d, b) =>
{
    if (string.IsNullOrWhiteSpace(Str(b, "digest"))) return Bad("digest is required");
    d.Digest = Str(b, "digest");
    d.DelayHours = Int(b, "delay_hours");
    return Ok();
});

MapGuardian("/guardian/local-entry", (d, b) =>
{
    if (string.IsNullOrWhiteSpace(Str(b, "until"))) return Bad("until is required");
    d.LocalEntryUntil = Str(b, "until");
    return Ok();
});

MapGuardian("/guardian/settings", (d, b) =>
{
    if (Str(b, "engine_mode") is { } mode)
    {
        if (mode is not ("dns" or "hosts")) return Bad("engine_mode must be dns or hosts");
        d.EngineMode = mode;
    }
    if (Bool(b, "ai_agents") is { } ai) d.AiAgents = ai;
    return Ok();
});

MapGuardian("/guardian/sealed", (d, b) =>
{
    if (string.IsNullOrWhiteSpace(Str(b, "request_id")) || string.IsNullOrWhiteSpace(Str(b, "sealed")))
        return Bad("request_id and sealed are required");
    d.Sealed = new SealedBox(Str(b, "request_id")!, Str(b, "sealed")!, Int(b, "delay_hours"));
    return Ok();
});

app.MapGet("/guardian/devices", () =>
{
    lock (gate)
        return Results.Json(devices.Select(d => new
        {
            device_id = d.Id, label = d.Label, emails = d.Emails, user_token = d.UserToken, last_seen = d.LastSeen,
            enrollments = d.Enrollments, claims = d.Claims, reports = d.Reports, alerts = d.Alerts,
            heartbeats = d.Heartbeats, requests = d.Requests.Select(r => r.View()), published_salt = d.Salt,
            public_key = d.PublicKey, key_requested_at = d.KeyRequestedAt, key_confirmed_at = d.KeyConfirmedAt,
            settings = d.SettingsJson(), digest_held = d.Digest is not null, sealed_held = d.Sealed is not null,
            local_entry_until = d.LocalEntryUntil,
        }).ToList());
});

app.MapGet("/lists/{name}", (string name) =>
{
    // Only plain file names from the folder itself.
    if (string.IsNullOrEmpty(listsDir) || Path.GetFileName(name) != name) return Results.NotFound();
    var path = Path.Combine(listsDir, name);
    return File.Exists(path) ? Results.File(Path.GetFullPath(path), "text/plain") : Results.NotFound();
});

app.Run();

sealed class Device
{
    public string Id = "", Token = "";
    public string? Label, UserToken, LastSeen, Salt, Digest, LocalEntryUntil, PublicKey, KeyRequestedAt, KeyConfirmedAt, EngineMode;
    public int? DelayHours;
    public bool? AiAgents;
    public SealedBox? Sealed;
    public int Heartbeats;
    public List<string> Emails = new();
    public List<object> Enrollments = new(), Claims = new(), Reports = new(), Alerts = new();
    public List<Removal> Requests = new();

    /// <summary>The latest request, unless it was withdrawn.</summary>
    public Removal? Current() => Requests.LastOrDefault() is { Status: not "cancelled" } r ? r : null;
    public Removal? Approved() => Requests.LastOrDefault(r => r.Status == "approved");

    /// <summary>Only what the guardian set.</summary>
    public Dictionary<string, object> SettingsJson()
    {
        var s = new Dictionary<string, object>();
        if (EngineMode is not null) s["engine_mode"] = EngineMode;
        if (AiAgents is { } ai) s["ai_agents"] = ai;
        return s;
    }
}

sealed class Removal
{
    public string Id = "", Kind = "", Status = "";
    public string? Reason, Proof, Detail;
    public DateTimeOffset ExpiresAt;
    public int? DisableHours;
    public bool Immediate;

    // A request nobody answered in time lapses.
    public string CurrentStatus() => Status == "pending" && DateTimeOffset.UtcNow >= ExpiresAt ? "expired" : Status;

    public object View() => new
    {
        id = Id, kind = Kind, status = CurrentStatus(), reason = Reason,
        expires_at = ExpiresAt.ToString("yyyy-MM-ddTHH:mm:ssZ"), detail = Detail,
    };
}

sealed record SealedBox(string RequestId, string Box, int? DelayHours);
