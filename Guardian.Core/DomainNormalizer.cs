using System.Net;

namespace Guardian.Core;

/// <summary>Turns what a person types, and block-list lines, into bare lower-case host names.</summary>
public static class DomainNormalizer
{
    /// <summary>`https://Www.Example.com:8080/path?q` -> `example.com`; null unless a host name with a dot.</summary>
    public static string? NormalizeUserEntry(string text)
    {
        var s = (text ?? "").Trim().ToLowerInvariant();
        var scheme = s.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) s = s[(scheme + 3)..];
        var end = s.IndexOfAny(new[] { '/', '?', '#' });
        if (end >= 0) s = s[..end];
        var colon = s.LastIndexOf(':');
        if (colon >= 0 && s[(colon + 1)..].All(char.IsAsciiDigit)) s = s[..colon];
        s = s.TrimEnd('.');
        if (s.StartsWith("www.", StringComparison.Ordinal)) s = s[4..];
        return IsHostName(s) ? s : null;
    }

    /// <summary>Hosts-file (`0.0.0.0 a.com b.com`) and plain-list lines; comments, addresses,
    /// invalid names and localhost dropped.</summary>
    public static IEnumerable<string> NormalizeHostsLines(IEnumerable<string> lines)
    {
        foreach (var raw in lines)
        {
            var line = raw;
            var hash = line.IndexOf('#');
            if (hash >= 0) line = line[..hash];
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var start = parts.Length > 1 && IPAddress.TryParse(parts[0], out _) ? 1 : 0;
            for (var i = start; i < parts.Length; i++)
            {
                var name = NormalizeUserEntry(parts[i]);
                if (name is null || name.StartsWith("localhost.", StringComparison.Ordinal)) continue;
                yield return name;
            }
        }
    }

    private static bool IsHostName(string s)
    {
        if (s.Length is 0 or > 253) return false;
        var labels = s.Split('.');
        if (labels.Length < 2) return false;
        foreach (var label in labels)
        {
            if (label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-') return false;
            // Underscores occur in real block lists, so they are let through.
            if (!label.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-' || c == '_')) return false;
        }
        // An all-digit last label is an address, not a name.
        return !labels[^1].All(char.IsAsciiDigit);
    }
}
