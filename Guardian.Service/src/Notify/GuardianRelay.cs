using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Guardian.Core;

namespace Guardian.Service;

/// <summary>
/// The device's calls to the relay: JSON POSTs to NotifySettings.RelayUrl plus a path, with the
/// device token as Bearer (enrollment has none yet). Synchronous at heart; the async forms only
/// move the call off the caller's thread.
/// </summary>
public static class GuardianRelay
{
    public sealed class EnrollReply
    {
        public string? DeviceId { get; set; }
        public string? DeviceToken { get; set; }
        public List<string> VerificationSentTo { get; set; } = new();
        public string? Error { get; set; }
    }

    private static readonly HttpClient Http = MakeClient();

    // The relay speaks snake_case; EnrollReply's names map onto it.
    private static readonly JsonSerializerOptions Snake = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    public static Task<EnrollReply> EnrollAsync(string relayUrl, string label, List<string> emails, string? existingToken, string? userToken)
        => Task.Run(() =>
        {
            var (status, text) = Post(Url(relayUrl, "enroll"), null,
                new { label, emails, device_token = existingToken, user_token = userToken });
            if (!Ok(status)) return new EnrollReply { Error = ErrorOf(status, text) };
            try { return JsonSerializer.Deserialize<EnrollReply>(text!, Snake) ?? new EnrollReply { Error = "empty reply" }; }
            catch (JsonException) { return new EnrollReply { Error = "unreadable reply" }; }
        });

    public static Task<(bool ok, string? error)> ReportSiteAsync(NotifySettings notify, string domain, string note, string platform)
        => Task.Run<(bool ok, string? error)>(() =>
        {
            if (!notify.RelayEnrolled) return (false, "Invite a guardian first — reports go to them.");
            var (status, text) = Call(notify, "report", new { domain, note, platform });
            return Ok(status) ? (true, null) : (false, ErrorOf(status, text));
        });

    /// <summary>Removal-request ops (GateService builds the bodies); the raw reply, or null.</summary>
    public static string? TryRemoval(NotifySettings cfg, Dictionary<string, object?> body, out string? error)
    {
        if (!cfg.RelayEnrolled) { error = "this device is not enrolled with the relay"; return null; }
        var (status, text) = Call(cfg, "removal", body);
        error = Ok(status) ? null : ErrorOf(status, text);
        return error is null ? text : null;
    }

    public static string? TryPartnerSecret(NotifySettings cfg, Dictionary<string, object?> body)
        => TryPartnerSecret(cfg, body, out _);

    /// <summary>Partner-secret ops; the raw reply, or null with the HTTP status (0 when unsent).</summary>
    public static string? TryPartnerSecret(NotifySettings cfg, Dictionary<string, object?> body, out int status)
    {
        (status, var text) = Call(cfg, "partner-secret", body);
        return Ok(status) ? text : null;
    }

    /// <summary>A relay call with this device's token.</summary>
    internal static (int status, string? text) Call(NotifySettings cfg, string path, object body)
        => Post(Url(cfg.RelayUrl, path), cfg.RelayDeviceToken, body);

    /// <summary>The one HTTP helper: POSTs JSON and returns the status and body text; status 0
    /// and no text when nothing came back. Never throws.</summary>
    internal static (int status, string? text) Post(string url, string? bearer, object body)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(body, body.GetType()), Encoding.UTF8, "application/json"),
            };
            if (!string.IsNullOrEmpty(bearer)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            using var resp = Http.Send(req);
            using var reader = new StreamReader(resp.Content.ReadAsStream());
            return ((int)resp.StatusCode, reader.ReadToEnd());
        }
        catch (Exception) { return (0, null); }
    }

    internal static bool Ok(int status) => status is >= 200 and < 300;

    /// <summary>The reply's {error} text when it has one, else what happened.</summary>
    internal static string ErrorOf(int status, string? text)
    {
        if (status == 0) return "could not reach the relay";
        try
        {
            using var doc = JsonDocument.Parse(text ?? "");
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                return e.GetString()!;
        }
        catch (JsonException) { }
        return $"the relay answered {status}";
    }

    internal static string Url(string baseUrl, string path) => baseUrl.TrimEnd('/') + "/" + path;

    private static HttpClient MakeClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Guardian/1.0");
        return http;
    }
}
