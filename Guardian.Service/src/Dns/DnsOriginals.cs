using System.Net;

namespace Guardian.Service.Dns;

/// <summary>An adapter's DNS servers as they were before the filter took it over. Empty lists
/// mean the family's servers came from DHCP.</summary>
public sealed record DnsOriginal(string Id, string Name, IReadOnlyList<string> V4, IReadOnlyList<string> V6)
{
    /// <summary>No servers were set by hand.</summary>
    public bool WasAutomatic => V4.Count == 0 && V6.Count == 0;
}

/// <summary>
/// The remembered adapter settings and the address rules around them. The file holds one adapter a
/// line: id, name, IPv4 servers and IPv6 servers, tab-separated, each server list comma-separated.
/// </summary>
public static class DnsOriginals
{
    /// <summary>The filter's own addresses. Only these, so another loopback address can still be
    /// a real upstream.</summary>
    public static bool IsOurs(IPAddress ip) => ip.Equals(IPAddress.Loopback) || ip.Equals(IPAddress.IPv6Loopback);

    /// <summary>The addresses in a registry value such as "1.1.1.1,8.8.8.8" or "1.1.1.1 8.8.8.8";
    /// anything that is not an address is dropped.</summary>
    public static IReadOnlyList<string> Servers(string? text) =>
        (text ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => IPAddress.TryParse(s, out _))
            .ToList();

    public static List<DnsOriginal> Parse(string text)
    {
        var list = new List<DnsOriginal>();
        foreach (var line in text.Split('\n'))
        {
            var f = line.TrimEnd('\r').Split('\t');
            if (f.Length != 4) continue;
            list.Add(new DnsOriginal(f[0], f[1], Servers(f[2]), Servers(f[3])));
        }
        return list;
    }

    public static string Format(IEnumerable<DnsOriginal> items) =>
        string.Concat(items.Select(o => $"{o.Id}\t{o.Name}\t{string.Join(',', o.V4)}\t{string.Join(',', o.V6)}\n"));
}
