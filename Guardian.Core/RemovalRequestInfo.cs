using System.Text.Json;

namespace Guardian.Core;

/// <summary>This device's removal request as the relay last reported it
/// (<c>{"request": {...} | null}</c>); also shown on the page through GuardianStatus.</summary>
public sealed class RemovalRequestInfo
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Reason { get; set; }
    public string? ExpiresAt { get; set; }
    /// <summary>Still waiting on a guardian, or approved and not yet acted on: worth polling.</summary>
    public bool InFlight { get; set; }

    /// <summary>Null without a request, or when the text is not the stored status.</summary>
    public static RemovalRequestInfo? FromState(string text, DateTimeOffset now)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (RelayJson.Request(doc) is not { } r) return null;
            var info = new RemovalRequestInfo
            {
                Id = RelayJson.Str(r, "id") ?? "",
                Kind = RelayJson.Str(r, "kind") ?? "",
                Status = RelayJson.Str(r, "status") ?? "",
                Reason = RelayJson.Str(r, "reason"),
                ExpiresAt = RelayJson.Str(r, "expires_at"),
            };
            // An unreadable expiry counts as not expired: the relay's status is what decides.
            var expired = DateTimeOffset.TryParse(info.ExpiresAt, out var exp) && exp <= now;
            info.InFlight = info.Status is "pending" or "approved" && !expired;
            return info;
        }
        catch (JsonException) { return null; }
    }
}
