using System.Net;

namespace Guardian.Service.Dns;

public enum BlockDecision { None, Blocked, Ad, SafeSearch }

/// <summary>Decides, for one query, whether the filter answers it itself or forwards it.</summary>
public static class DnsAnswerer
{
    public const string HealthName = "health.guardian-dns.invalid";
    const int TypeA = 1, TypeAAAA = 28;
    // Short, so an unblocked or unpaused name comes back soon after the lists change.
    const int Ttl = 60;

    /// <summary>The health name's address: in 127/8, so it leads nowhere, and not 127.0.0.1, so a
    /// reply carrying it can only have come from this filter.</summary>
    public static readonly IPAddress HealthV4 = IPAddress.Parse("127.0.0.53");

    /// <summary>Forward: send the query upstream. Otherwise Reply is the answer, or null to drop a
    /// message that is not a readable query. Type is the query's type.</summary>
    public sealed record Result(bool Forward, BlockDecision Decision, int Type, byte[]? Reply);

    public static Result Decide(byte[] query, DnsBlockList blockList, IReadOnlyDictionary<string, (IPAddress, IPAddress)> safeSearch, bool paused)
    {
        if (DnsMessage.ReadQuestion(query) is not { } q) return new(false, BlockDecision.None, 0, null);

        // Answered even while paused: the health check asks whether the filter answers at all.
        if (q.Name == HealthName)
            return new(false, BlockDecision.None, q.Type, DnsMessage.Reply(query, q, q.Type == TypeA ? HealthV4.GetAddressBytes() : null, 0));

        if (paused) return new(true, BlockDecision.None, q.Type, null);

        var decision = blockList.Match(q.Name);
        (IPAddress? v4, IPAddress? v6) to = decision switch
        {
            BlockDecision.Blocked => (IPAddress.Loopback, IPAddress.IPv6Loopback),
            BlockDecision.Ad => (IPAddress.Any, IPAddress.IPv6Any),
            _ => (null, null),
        };
        if (decision == BlockDecision.None && safeSearch.TryGetValue(q.Name, out var mapped))
        {
            decision = BlockDecision.SafeSearch;
            to = mapped;
        }
        if (decision == BlockDecision.None) return new(true, decision, q.Type, null);

        // Other types (and a family the safe-search map has no address for) get an empty answer,
        // so nothing real leaks through them, e.g. HTTPS records' address hints.
        var address = q.Type switch { TypeA => to.v4, TypeAAAA => to.v6, _ => null };
        return new(false, decision, q.Type, DnsMessage.Reply(query, q, address?.GetAddressBytes(), Ttl));
    }
}
