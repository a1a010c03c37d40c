using System.Net;

namespace Guardian.Service;

/// <summary>A search host and the address that enforces its safe mode.</summary>
public sealed record SafeSearchEntry(string Host, IPAddress? V4, IPAddress? V6);

public static class SafeSearchMap
{
    /// <summary>`host v4 [v6]` lines; comments, blank lines and lines without a usable address skipped.</summary>
    public static IReadOnlyList<SafeSearchEntry> Parse(string text)
    {
        var result = new List<SafeSearchEntry>();
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var hash = raw.IndexOf('#');
            var parts = (hash >= 0 ? raw[..hash] : raw).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            var v4 = IPAddress.TryParse(parts[1], out var a) && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? a : null;
            var v6 = parts.Length > 2 && IPAddress.TryParse(parts[2], out var b) && b.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? b : null;
            if (v4 is null && v6 is null) continue;
            result.Add(new SafeSearchEntry(parts[0].ToLowerInvariant().TrimEnd('.'), v4, v6));
        }
        return result;
    }
}
