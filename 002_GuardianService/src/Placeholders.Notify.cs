// PLACEHOLDER: signatures only, so the solution builds while the real file is written. Delete this file when the real classes land.
using System.Net;
using Guardian.Core;
#pragma warning disable CS8618
namespace Guardian.Service
{
    public static class Notifier
    {
        public static void Notify(string ev, string message) { }
        public static void NotifyThrottled(string key, string ev, string message) { }
        public static void NotifyTamperThrottled(string ev, string message) { }
        public static void NotifySync(string ev, string message) { }
        public static void FlushOutbox() { }
        public static void Heartbeat() { }
    }
    public static class MessageLog { public static List<string> Read() => new(); }
    public static class GuardianRelay
    {
        public sealed class EnrollReply { public string? DeviceId { get; set; } public string? DeviceToken { get; set; } public List<string> VerificationSentTo { get; set; } = new(); public string? Error { get; set; } }
        public static Task<EnrollReply> EnrollAsync(string relayUrl, string label, List<string> emails, string? existingToken, string? userToken) => throw new NotImplementedException();
        public static Task<(bool ok, string? error)> ReportSiteAsync(NotifySettings notify, string domain, string note, string platform) => throw new NotImplementedException();
        public static string? TryRemoval(NotifySettings cfg, Dictionary<string, object?> body, out string? error) => throw new NotImplementedException();
        public static string? TryPartnerSecret(NotifySettings cfg, Dictionary<string, object?> body) => throw new NotImplementedException();
        public static string? TryPartnerSecret(NotifySettings cfg, Dictionary<string, object?> body, out int status) => throw new NotImplementedException();
    }
    public static class GuardianSettingsSync { public static void PullNow() { } public static void Apply(string raw) { } }
}
namespace GuardianService.Notify
{
    public static class DeviceClaim
    {
        public static (bool ok, string? message) ClaimDevice(string relayUrl, List<string> partnerEmails, string? relayToken, string? deviceId, string? bearerJwt, string? serviceAccountJson, string userToken) => throw new NotImplementedException();
    }
}
