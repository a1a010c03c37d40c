namespace Guardian.Service.Dns;

/// <summary>
/// The names the filter blocks. A name matches when it or one of its parent domains is listed, so
/// listing example.com also covers www.example.com; an exception covers its subdomains the same
/// way and wins over both lists.
/// </summary>
public sealed class DnsBlockList
{
    public static readonly DnsBlockList Empty = new(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());

    readonly HashSet<string> _content, _ads, _exceptions;

    public DnsBlockList(IEnumerable<string> content, IEnumerable<string> ads, IEnumerable<string> exceptions)
    {
        _content = Set(content);
        _ads = Set(ads);
        _exceptions = Set(exceptions);
    }

    public int ContentCount => _content.Count;

    public int AdCount => _ads.Count;

    /// <summary>Blocked, Ad, or None for a lower-case name without a trailing dot.</summary>
    public BlockDecision Match(string name)
    {
        if (Listed(_exceptions, name)) return BlockDecision.None;
        if (Listed(_content, name)) return BlockDecision.Blocked;
        return Listed(_ads, name) ? BlockDecision.Ad : BlockDecision.None;
    }

    static bool Listed(HashSet<string> set, string name)
    {
        // The name itself, then each parent: a.b.c, b.c, c.
        for (var rest = name; ; rest = rest[(rest.IndexOf('.') + 1)..])
        {
            if (set.Contains(rest)) return true;
            if (!rest.Contains('.')) return false;
        }
    }

    static HashSet<string> Set(IEnumerable<string> names) =>
        new(names, StringComparer.Ordinal);
}
