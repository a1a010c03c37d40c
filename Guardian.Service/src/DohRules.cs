namespace Guardian.Service;

/// <summary>Which encrypted-DNS servers the firewall blocks, and how.</summary>
public static class DohRules
{
    /// <summary>EncryptedOnly: every resolver (HTTPS and DoT ports blocked). AllTraffic: those this PC
    /// does not itself use for plain DNS (blocked on every port). Signature: the same text for the same sets.</summary>
    public sealed record Plan(IReadOnlyCollection<string> EncryptedOnly, IReadOnlyCollection<string> AllTraffic, string Signature);

    public static Plan Make(IEnumerable<string> resolvers, IEnumerable<string> own)
    {
        var encrypted = new SortedSet<string>(resolvers.Select(r => r.Trim()).Where(r => r.Length > 0), StringComparer.Ordinal);
        var all = new SortedSet<string>(encrypted, StringComparer.Ordinal);
        all.ExceptWith(own.Select(o => o.Trim()));
        var signature = "doh:" + string.Join(",", encrypted) + ";all:" + string.Join(",", all);
        return new Plan(encrypted.ToList(), all.ToList(), signature);
    }
}
