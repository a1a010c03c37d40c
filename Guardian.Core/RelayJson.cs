using System.Text.Json;

namespace Guardian.Core;

/// <summary>Reading the relay's replies: the pieces every parser of them needs.</summary>
internal static class RelayJson
{
    public static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>The reply's <c>request</c> object, when it is one.</summary>
    public static JsonElement? Request(JsonDocument doc)
        => doc.RootElement.ValueKind == JsonValueKind.Object
           && doc.RootElement.TryGetProperty("request", out var r) && r.ValueKind == JsonValueKind.Object
            ? r : null;
}
