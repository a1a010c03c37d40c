// PLACEHOLDER: signatures only, so the solution builds while the real file is written. Delete this file when the real classes land.
namespace Guardian.Core;
#pragma warning disable CS8618
public static class DomainNormalizer
{
    public static string? NormalizeUserEntry(string text) => throw new NotImplementedException();
    public static IEnumerable<string> NormalizeHostsLines(IEnumerable<string> lines) => throw new NotImplementedException();
}
public static class BlocklistMath
{
    public sealed record Layers(List<string> CustomContent, List<string> CustomFirewall);
    public static List<string> BuildMaster(IEnumerable<string> master, IEnumerable<string> additions, IEnumerable<string> curated, IEnumerable<string> exceptions, IEnumerable<string> retracted, ISet<string> userAdded) => throw new NotImplementedException();
    public static Layers ComputeLayers(IEnumerable<string> content, IEnumerable<string> exceptions, IEnumerable<string> adList, bool adListOn) => throw new NotImplementedException();
    public static List<string>? ParseRetracted(IEnumerable<string> lines, int cap) => throw new NotImplementedException();
}
public static class AppIdentity { public static BlockedApp FromExecutable(string path) => throw new NotImplementedException(); }
