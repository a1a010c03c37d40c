using System.Text.Json;

namespace Guardian.Core;

/// <summary>A guardian's approved request, as the relay's removal poll hands it over:
/// <c>{"request": {"id","kind","proof","disable_hours","immediate"}}</c>.</summary>
public sealed class ApprovedRequest
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Proof { get; init; } = "";
    public int? DisableHours { get; init; }
    public bool Immediate { get; init; }

    /// <summary>Null when no request waits, or the reply is unreadable or has no id.</summary>
    public static ApprovedRequest? FromPoll(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (RelayJson.Request(doc) is not { } r) return null;
            var id = RelayJson.Str(r, "id");
            if (string.IsNullOrEmpty(id)) return null;
            return new ApprovedRequest
            {
                Id = id,
                Kind = RelayJson.Str(r, "kind") ?? "",
                Proof = RelayJson.Str(r, "proof") ?? "",
                DisableHours = r.TryGetProperty("disable_hours", out var h) && h.ValueKind == JsonValueKind.Number
                    && h.TryGetInt32(out var n) ? n : null,
                Immediate = r.TryGetProperty("immediate", out var i) && i.ValueKind == JsonValueKind.True,
            };
        }
        catch (JsonException) { return null; }
    }
}
