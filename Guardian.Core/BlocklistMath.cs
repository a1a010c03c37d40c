namespace Guardian.Core;

/// <summary>The set arithmetic behind the master list and the enforced layers.</summary>
public static class BlocklistMath
{
    public sealed record Layers(List<string> CustomContent, List<string> CustomFirewall);

    /// <summary>sorted (master ∪ additions ∪ curated) − exceptions − (retracted the user did not add).</summary>
    public static List<string> BuildMaster(IEnumerable<string> master, IEnumerable<string> additions, IEnumerable<string> curated,
        IEnumerable<string> exceptions, IEnumerable<string> retracted, ISet<string> userAdded)
    {
        var all = new SortedSet<string>(master, StringComparer.Ordinal);
        all.UnionWith(additions);
        all.UnionWith(curated);
        all.ExceptWith(exceptions);
        // A retraction undoes a curated entry, never one the person added.
        all.ExceptWith(retracted.Where(d => !userAdded.Contains(d)));
        return all.ToList();
    }

    /// <summary>Content less the exceptions; the ad list (when on) less the exceptions and what content already blocks.</summary>
    public static Layers ComputeLayers(IEnumerable<string> content, IEnumerable<string> exceptions, IEnumerable<string> adList, bool adListOn)
    {
        var except = new HashSet<string>(exceptions, StringComparer.Ordinal);
        var custom = content.Where(d => !except.Contains(d)).Distinct(StringComparer.Ordinal).ToList();
        if (!adListOn) return new Layers(custom, new List<string>());
        var blocked = new HashSet<string>(custom, StringComparer.Ordinal);
        var firewall = adList.Where(d => !except.Contains(d) && !blocked.Contains(d)).Distinct(StringComparer.Ordinal).ToList();
        return new Layers(custom, firewall);
    }

    /// <summary>The distinct retracted names, sorted; null when there are more than <paramref name="cap"/>.</summary>
    public static List<string>? ParseRetracted(IEnumerable<string> lines, int cap)
    {
        var set = new SortedSet<string>(lines, StringComparer.Ordinal);
        return set.Count > cap ? null : set.ToList();
    }
}
