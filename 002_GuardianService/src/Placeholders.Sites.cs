// PLACEHOLDER: signatures only, so the solution builds while the real file is written. Delete this file when the real classes land.
using System.Net;
using Guardian.Core;
#pragma warning disable CS8618
namespace Guardian.Service
{
    public static class AppBlockMath
    {
        public static string FormatLine(BlockedApp app) => throw new NotImplementedException();
        public static BlockedApp? ParseLine(string line) => throw new NotImplementedException();
        public static IEnumerable<BlockedApp> ParseLines(IEnumerable<string> lines) => throw new NotImplementedException();
        public static string KeyOf(BlockedApp app) => throw new NotImplementedException();
        public static List<BlockedApp> BuildEnforced(IEnumerable<BlockedApp> enforced, IEnumerable<BlockedApp> additions, IEnumerable<BlockedApp> exceptions) => throw new NotImplementedException();
    }
    public sealed class AppBlocker : IDisposable
    {
        public void Start() { }
        public void UpdateRules(List<BlockedApp> rules) { }
        public void Dispose() { }
    }
    public static class AiAgents { public static readonly IReadOnlyList<string> Domains = Array.Empty<string>(); public static readonly IReadOnlyList<BlockedApp> Apps = Array.Empty<BlockedApp>(); }
    public static class BypassTools { public static readonly IReadOnlyList<string> Domains = Array.Empty<string>(); public static readonly IReadOnlyList<BlockedApp> Apps = Array.Empty<BlockedApp>(); }
    public sealed record SafeSearchEntry(string Host, IPAddress? V4, IPAddress? V6);
    public static class SafeSearchMap { public static IReadOnlyList<SafeSearchEntry> Parse(string text) => throw new NotImplementedException(); }
    public static class DohRules
    {
        public sealed record Plan(IReadOnlyCollection<string> EncryptedOnly, IReadOnlyCollection<string> AllTraffic, string Signature);
        public static Plan Make(IEnumerable<string> resolvers, IEnumerable<string> own) => throw new NotImplementedException();
    }

}
