/*
 * Turns the release feed's JSON into a ReleaseInfo, or into null when anything a verified install
 * needs is absent or malformed. Values are copied out as strings and ints before the JsonDocument
 * is disposed.
 */
using System.Text.Json;

namespace Guardian.Core;

/// <summary>
/// The release feed's latest entry:
/// {"version", "version_code", "min_supported_code"?, "notes"?, "download_url", "sha256", "ed25519_sig"}.
/// </summary>
public sealed class ReleaseInfo
{
    public string Version { get; init; } = "";
    public int VersionCode { get; init; }
    public int? MinSupportedCode { get; init; }
    public string? Notes { get; init; }
    public string DownloadUrl { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public string Ed25519Sig { get; init; } = "";

    /// <summary>Null when the feed can't drive a verified install: a field missing or malformed.</summary>
    public static ReleaseInfo? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // TryGetProperty throws InvalidOperationException on a non-object, and the
            // JsonException catch would not stop that. So an array or scalar root has to be turned
            // away here.
            if (root.ValueKind != JsonValueKind.Object) return null;

            var version = Text(root, "version");
            var url = Text(root, "download_url");
            var sha = Text(root, "sha256");
            var sig = Text(root, "ed25519_sig");
            if (version is null || url is null || sha is null || sig is null) return null;
            // version_code must be a JSON number that fits in an int32: "3" as a string, 3.5 or
            // 3000000000 each reject the whole feed.
            if (!root.TryGetProperty("version_code", out var vc) || vc.ValueKind != JsonValueKind.Number
                || !vc.TryGetInt32(out var code)) return null;

            int? min = null;
            // An explicit null counts as absent. A present value that is not an integer rejects
            // the feed instead of being dropped.
            if (root.TryGetProperty("min_supported_code", out var m) && m.ValueKind != JsonValueKind.Null)
            {
                if (m.ValueKind != JsonValueKind.Number || !m.TryGetInt32(out var mv)) return null;
                min = mv;
            }

            return new ReleaseInfo
            {
                Version = version,
                VersionCode = code,
                MinSupportedCode = min,
                Notes = Text(root, "notes"),
                DownloadUrl = url,
                Sha256 = sha,
                Ed25519Sig = sig,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing member, a non-string value and an empty string all give null, so "sha256": ""
    /// makes Parse fail.
    /// </summary>
    private static string? Text(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s
            ? s : null;
}
