using System.Text.Json;

namespace Guardian.Core;

/// <summary>The relay's answer to a partner-secret pull: the digest the guardian computed for
/// this device's pending salt, the waiting period and any local-entry allowance.</summary>
public sealed class PartnerPullReply
{
    /// <summary>True only when the relay says ready and the digest has the hash's form.</summary>
    public bool Ready { get; init; }
    /// <summary>Set only when Ready.</summary>
    public string? Digest { get; init; }
    /// <summary>1 to 168, else null.</summary>
    public int? DelayHours { get; init; }
    public string? LocalEntryUntil { get; init; }

    /// <summary>Never null: an unreadable reply is simply not ready.</summary>
    public static PartnerPullReply Parse(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return new PartnerPullReply();
            var digest = RelayJson.Str(root, "digest");
            var wellFormed = PartnerSecret.IsHash(digest);
            int? delay = root.TryGetProperty("delay_hours", out var d) && d.ValueKind == JsonValueKind.Number
                && d.TryGetInt32(out var n) && n is >= 1 and <= 168 ? n : null;
            var ready = root.TryGetProperty("ready", out var r) && r.ValueKind == JsonValueKind.True && wellFormed;
            return new PartnerPullReply
            {
                Ready = ready,
                Digest = ready ? digest : null,
                DelayHours = delay,
                LocalEntryUntil = RelayJson.Str(root, "local_entry_until") is { Length: > 0 } u ? u : null,
            };
        }
        catch (JsonException) { return new PartnerPullReply(); }
    }
}
