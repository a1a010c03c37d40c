// PLACEHOLDER: signatures only, so the solution builds while the real file is written. Delete this file when the real classes land.
namespace Guardian.Core;
#pragma warning disable CS8618
public enum UpdateDecision { None, Optional, Forced }
public static class UpdateChecker { public static UpdateDecision Decide(int? current, ReleaseInfo info) => throw new NotImplementedException(); }
public sealed class ReleaseInfo
{
    public string Version { get; init; } public int VersionCode { get; init; } public int? MinSupportedCode { get; init; }
    public string? Notes { get; init; } public string DownloadUrl { get; init; } public string Sha256 { get; init; } public string Ed25519Sig { get; init; }
    public static ReleaseInfo? Parse(string json) => throw new NotImplementedException();
}
public static class Ed25519Verifier
{
    public static string Sha256Hex(byte[] data) => throw new NotImplementedException();
    public static bool Verify(byte[] data, string signatureB64, string publicKeyB64) => throw new NotImplementedException();
}

