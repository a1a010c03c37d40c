// PLACEHOLDER: signatures only, so the solution builds while the real file is written. Delete this file when the real classes land.
using System.Net;
namespace Guardian.Service.Dns
{
    public enum BlockDecision { None, Blocked, Ad, SafeSearch }
    public sealed class DnsBlockList
    {
        public static readonly DnsBlockList Empty = new(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
        public DnsBlockList(IEnumerable<string> content, IEnumerable<string> ads, IEnumerable<string> exceptions) { }
        public int ContentCount => 0; public int AdCount => 0;
    }
    public static class DnsAnswerer
    {
        public static readonly IPAddress HealthV4 = IPAddress.Parse("127.0.0.53");
        public sealed record Result(bool Forward, BlockDecision Decision, int Type, byte[]? Reply);
        public static Result Decide(byte[] query, DnsBlockList blockList, IReadOnlyDictionary<string, (IPAddress, IPAddress)> safeSearch, bool paused) => throw new NotImplementedException();
    }
    public static class DnsMessage
    {
        public static byte[] BuildServFail(byte[] query) => throw new NotImplementedException();
        public static bool Answers(byte[] reply, byte[] query) => throw new NotImplementedException();
    }
    public sealed record DnsOriginal(string Id, string Name, IReadOnlyList<string> V4, IReadOnlyList<string> V6) { public bool WasAutomatic => V4.Count == 0 && V6.Count == 0; }
    public static class DnsOriginals
    {
        public static bool IsOurs(IPAddress ip) => IPAddress.IsLoopback(ip);
        public static IReadOnlyList<string> Servers(string? text) => Array.Empty<string>();
        public static List<DnsOriginal> Parse(string text) => new();
        public static string Format(IEnumerable<DnsOriginal> items) => "";
    }
}
