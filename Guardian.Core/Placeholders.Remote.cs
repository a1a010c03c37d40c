// PLACEHOLDER: signatures only, so the solution builds while the real file is written. Delete this file when the real classes land.
namespace Guardian.Core;
#pragma warning disable CS8618
public sealed class PauseWindow
{
    public long Start { get; } public long End { get; }
    public string FileContents => throw new NotImplementedException();
    public static PauseWindow? Make(long now, int hours, int delayHours) => throw new NotImplementedException();
    public static PauseWindow? Parse(string text) => throw new NotImplementedException();
    public bool IsRunning(long now) => throw new NotImplementedException();
    public bool HasEnded(long now) => throw new NotImplementedException();
}
public sealed class RemovalRequestInfo
{
    public bool InFlight { get; set; }
    public static RemovalRequestInfo? FromState(string text, DateTimeOffset now) => throw new NotImplementedException();
}
public sealed class ApprovedRequest
{
    public string Id { get; init; } public string Kind { get; init; } public string Proof { get; init; }
    public int? DisableHours { get; init; } public bool Immediate { get; init; }
    public static ApprovedRequest? FromPoll(string raw) => throw new NotImplementedException();
}
public static class RemovalProof { public static bool Verify(string proof, string id, PartnerSecret? secret) => throw new NotImplementedException(); }
public sealed class PartnerPullReply
{
    public bool Ready { get; init; } public string? Digest { get; init; } public int? DelayHours { get; init; } public string? LocalEntryUntil { get; init; }
    public static PartnerPullReply Parse(string raw) => throw new NotImplementedException();
}
public static class KeyTransfer
{
    public static (string PublicKey, string PrivateKey) MakeKeyPair() => throw new NotImplementedException();
    public static string Open(string privateKey, string sealedBox, string requestId) => throw new NotImplementedException();
    public static (string Salt, string Hash)? ParseLine(string text) => throw new NotImplementedException();
}
public static class SiteReportGate { public static string CleanNote(string note) => throw new NotImplementedException(); }
