using Guardian.Core;

namespace Guardian.Service;

/// <summary>
/// Blocked-app rules as text lines: `path|publisher|name`. The key is the same line without the
/// name (`path|publisher`), so a key typed back by the partner parses to the same rule.
/// </summary>
public static class AppBlockMath
{
    public static string FormatLine(BlockedApp app) => KeyOf(app) + "|" + Clean(app.Name);

    /// <summary>Null when the line has neither a path nor a publisher.</summary>
    public static BlockedApp? ParseLine(string line)
    {
        var parts = (line ?? "").Split('|');
        var path = parts[0].Trim();
        var publisher = parts.Length > 1 ? parts[1].Trim() : "";
        var name = parts.Length > 2 ? string.Join("|", parts[2..]).Trim() : "";
        if (path.Length == 0 && publisher.Length == 0) return null;
        if (name.Length == 0)
            name = path.Length > 0 ? Path.GetFileNameWithoutExtension(path.Replace('\\', '/')) : publisher;
        return new BlockedApp { Name = name, Path = path, Publisher = publisher.Length > 0 ? publisher : null };
    }

    public static IEnumerable<BlockedApp> ParseLines(IEnumerable<string> lines)
    {
        foreach (var line in lines)
            if (ParseLine(line) is { } app) yield return app;
    }

    public static string KeyOf(BlockedApp app) => Clean(app.Path) + "|" + Clean(app.Publisher);

    /// <summary>(enforced ∪ additions) by key, less the exceptions; the first rule of a key wins.</summary>
    public static List<BlockedApp> BuildEnforced(IEnumerable<BlockedApp> enforced, IEnumerable<BlockedApp> additions, IEnumerable<BlockedApp> exceptions)
    {
        var except = exceptions.Select(KeyOf).ToHashSet(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return enforced.Concat(additions)
            .Where(a => !except.Contains(KeyOf(a)) && seen.Add(KeyOf(a)))
            .ToList();
    }

    // The separator and line breaks cannot be part of a field.
    private static string Clean(string? s) => (s ?? "").Replace("|", "").Replace("\r", "").Replace("\n", "").Trim();
}
